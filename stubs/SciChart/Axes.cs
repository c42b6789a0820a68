// Compile-only stand-in for SciChart (the WPF chart library): just the types and members this program uses,
// with trivial bodies, so that the program compiles here. The real SciChart assemblies replace it on Windows.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals.Axes
{
    public enum AxisAlignment { Left, Right, Bottom }

    public enum AutoRange { Always, Never }

    public interface IAxis
    {
        string Id { get; set; }
        IRange VisibleRange { get; set; }
        AxisAlignment AxisAlignment { get; set; }
        string AxisTitle { get; set; }
        bool DrawMajorGridLines { get; set; }
        bool DrawMinorGridLines { get; set; }
        bool IsLogarithmicAxis { get; }
        Visibility Visibility { get; set; }
        void AnimateVisibleRangeTo(IRange range, TimeSpan duration);
    }

    public class AxisCollection : ObservableCollection<IAxis> { }

    public abstract class AxisBase : Control, IAxis
    {
        public string Id { get; set; }
        public IRange VisibleRange { get; set; }
        public AxisAlignment AxisAlignment { get; set; }
        public AutoRange AutoRange { get; set; }
        public string AxisTitle { get; set; }
        public bool DrawMajorBands { get; set; }
        public bool DrawMajorGridLines { get; set; }
        public bool DrawMinorGridLines { get; set; }
        public int MinorsPerMajor { get; set; }
        public int MaxAutoTicks { get; set; }
        public virtual bool IsLogarithmicAxis { get { return false; } }
        public SciChartScrollbar Scrollbar { get; set; }
        public ILabelProvider LabelProvider { get; set; }

        /// <summary>
        /// The body is empty in this stub, so VisibleRange stays unchanged, unlike SciChart, which
        /// moves VisibleRange to the given range over the given duration.
        /// </summary>
        public void AnimateVisibleRangeTo(IRange range, TimeSpan duration) { }
    }

    public class NumericAxis : AxisBase { }

    public class LogarithmicNumericAxis : NumericAxis
    {
        public LogarithmicAxis.ScientificNotation ScientificNotation { get; set; }
        public override bool IsLogarithmicAxis { get { return true; } }
    }
}

namespace SciChart.Charting.Visuals.Axes.LogarithmicAxis
{
    public enum ScientificNotation { None, LogarithmicBase }
}

namespace SciChart.Charting.Visuals.Axes.LabelProviders
{
    public interface ILabelProvider { }

    public class NumericLabelProvider : ILabelProvider
    {
        public virtual string FormatLabel(IComparable dataValue) { return dataValue.ToString(); }
        public virtual string FormatCursorLabel(IComparable dataValue) { return dataValue.ToString(); }
    }
}
