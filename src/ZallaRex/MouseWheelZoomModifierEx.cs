/*
 * Remaps the mouse wheel by modifier key: the wheel alone pans along X, Ctrl+wheel zooms both
 * axes, and Shift+wheel zooms X only.
 */
namespace ZallaRex
{
    using SciChart.Charting.ChartModifiers;
    using SciChart.Charting;
    using SciChart.Core.Utility.Mouse;

    public class MouseWheelZoomModifierEx : MouseWheelZoomModifier
    {
        /// <summary>
        /// Any other modifier, such as Alt or Ctrl+Shift, matches no branch, so the action and
        /// direction set by an earlier wheel event stay in effect.
        /// </summary>
        protected override void OverrideKeyboardAction(MouseModifier modifier)
        {
            if(modifier == MouseModifier.None)  //マウスホイールのみ
            {
            	SetCurrentValue(ActionTypeProperty, ActionType.Pan);
                SetCurrentValue(XyDirectionProperty, XyDirection.XDirection);
            }
            else if( modifier == MouseModifier.Ctrl) //ctrl+ウィール
            {
                SetCurrentValue(ActionTypeProperty, ActionType.Zoom);
                SetCurrentValue(XyDirectionProperty, XyDirection.XYDirection);
            }
            else if( modifier == MouseModifier.Shift) //shift+ウィール
            {
                SetCurrentValue(ActionTypeProperty, ActionType.Zoom);
                SetCurrentValue(XyDirectionProperty, XyDirection.XDirection);
            }
        }
    }
}
