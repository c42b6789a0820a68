// Compile-only stand-in for SciChart (the WPF chart library): just the types and members this program uses,
// with trivial bodies, so that the program compiles here. The real SciChart assemblies replace it on Windows.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Utility.Mouse;

namespace SciChart.Charting.ChartModifiers
{
    public enum ActionType { Zoom, Pan }

    public interface IChartModifier { }

    public abstract class ChartModifierBase : ContentControl, IChartModifier
    {
        public virtual void OnModifierMouseDown(ModifierMouseArgs e) { }
    }

    [ContentProperty("ChildModifiers")]
    public class ModifierGroup : ChartModifierBase
    {
        public ObservableCollection<IChartModifier> ChildModifiers { get; } = new ObservableCollection<IChartModifier>();
    }

    public class RolloverModifier : ChartModifierBase
    {
        /// <summary>
        /// This stub ignores both arguments and stores nothing. SciChart keeps the template as the
        /// RolloverModifier.TooltipTemplate attached property on the element.
        /// </summary>
        public static void SetTooltipTemplate(DependencyObject element, DataTemplate value) { }
    }

    public class ZoomPanModifier : ChartModifierBase { }

    public class LegendModifier : ChartModifierBase
    {
        public bool ShowLegend { get; set; }
    }

    public class SeriesSelectionModifier : ChartModifierBase
    {
        protected virtual void OnSelectedSeriesChanged(IEnumerable<IRenderableSeries> oldSeries, IEnumerable<IRenderableSeries> newSeries) { }
    }

    public class RubberBandXyZoomModifier : ChartModifierBase { }

    public class XAxisDragModifier : ChartModifierBase { }

    public class YAxisDragModifier : ChartModifierBase { }

    public class MouseWheelZoomModifier : ChartModifierBase
    {
        public static readonly DependencyProperty ActionTypeProperty =
            DependencyProperty.Register("ActionType", typeof(ActionType), typeof(MouseWheelZoomModifier));
        public static readonly DependencyProperty XyDirectionProperty =
            DependencyProperty.Register("XyDirection", typeof(XyDirection), typeof(MouseWheelZoomModifier));

        protected virtual void OverrideKeyboardAction(MouseModifier modifier) { }
    }
}
