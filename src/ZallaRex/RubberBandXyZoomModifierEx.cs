/*
 * Two rubber-band zoom variants split the left-drag gesture by modifier key: the Ex variant draws
 * a zoom box unless Ctrl alone or Shift alone is held, and the Shift variant draws one only on a
 * left-button press with Shift.
 */
namespace ZallaRex
{
    using System.Windows.Input;
    using SciChart.Charting.ChartModifiers;
    using SciChart.Core.Utility.Mouse;

    public class RubberBandXyZoomModifierEx : RubberBandXyZoomModifier
    {
        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            ModifierKeys key = Keyboard.Modifiers;
            // The check compares the whole live modifier set, so Ctrl+Shift together still reaches
            // the base zoom.
            if ((key != ModifierKeys.Control) && (key != ModifierKeys.Shift))
            {
                base.OnModifierMouseDown(e);
            }
        }
    }

    public class RubberBandXyZoomModifierShift : RubberBandXyZoomModifier
    {
        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            if ((e.MouseButtons == MouseButtons.Left) && (e.Modifier == MouseModifier.Shift))
            {
                base.OnModifierMouseDown(e);
            }
        }
    }
}
