/*
 * The Ctrl key divides X-axis dragging: the Ex variant drags the axis unless exactly Ctrl is held,
 * and the Ctrl variant drags only on a left-button press with Ctrl.
 */
namespace ZallaRex
{
    using System.Windows.Input;
    using SciChart.Charting.ChartModifiers;
    using SciChart.Core.Utility.Mouse;

    public class XAxisDragModifierEx : XAxisDragModifier
    {
        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            // This reads live keyboard state rather than the event's modifier, so Ctrl+Shift still
            // drags.
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                base.OnModifierMouseDown(e);
            }
        }
    }

    public class XAxisDragModifierCtrl : XAxisDragModifier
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
