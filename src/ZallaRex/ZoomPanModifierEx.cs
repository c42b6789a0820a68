/*
 * The chart pans only on a left-button press with Ctrl held, and this modifier ignores every other
 * mouse-down.
 */
namespace ZallaRex
{
    using SciChart.Charting.ChartModifiers;
    using SciChart.Core.Utility.Mouse;

    public class ZoomPanModifierEx : ZoomPanModifier
    {
        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            if ((e.MouseButtons == MouseButtons.Left) && (e.Modifier == MouseModifier.Ctrl))
            {
                base.OnModifierMouseDown(e);
            }
        }
    }
}
