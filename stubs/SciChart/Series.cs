// Compile-only stand-in for SciChart (the WPF chart library): just the types and members this program uses,
// with trivial bodies, so that the program compiles here. The real SciChart assemblies replace it on Windows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Common.Extensions;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public interface IRenderableSeries
    {
        IDataSeries DataSeries { get; set; }
        bool IsVisible { get; set; }
        Color Stroke { get; set; }
        int StrokeThickness { get; set; }
    }

    public class FastLineRenderableSeries : Control, IRenderableSeries
    {
        public IDataSeries DataSeries { get; set; }
        public new bool IsVisible { get; set; }
        public string YAxisId { get; set; }
        public Color Stroke { get; set; }
        public int StrokeThickness { get; set; }
        public bool AntiAliasing { get; set; }
        public IPointMarker PointMarker { get; set; }
    }
}

namespace SciChart.Charting.Visuals.PointMarkers
{
    public interface IPointMarker { }

    public class EllipsePointMarker : Control, IPointMarker
    {
        public Color Stroke { get; set; }
        public Color Fill { get; set; }
        public double StrokeThickness { get; set; }
    }
}

namespace SciChart.Charting.Model.DataSeries
{
    public interface IDataSeries
    {
        int Count { get; }
        IList XValues { get; }
        IList YValues { get; }
        int FindIndex(IComparable x, SearchMode searchMode);
        IndexRange GetIndicesRange(IRange visibleRange, SearchMode downSearchMode, SearchMode upSearchMode);
    }

    public class XyDataSeries<TX, TY> : IDataSeries
        where TX : IComparable where TY : IComparable
    {
        public string SeriesName { get; set; }
        public int Count { get { return XValues.Count; } }
        public IList XValues { get; } = new List<TX>();
        public IList YValues { get; } = new List<TY>();

        /// <summary>
        /// This stub ignores both sequences, so Count stays 0. SciChart's Append adds the points to
        /// XValues and YValues.
        /// </summary>
        public void Append(IEnumerable<TX> x, IEnumerable<TY> y) { }
        /// <summary>
        /// This stub returns -1 here, and an empty range from GetIndicesRange below, whatever the
        /// input. SciChart searches the X values for both.
        /// </summary>
        public int FindIndex(IComparable x, SearchMode searchMode) { return -1; }
        public IndexRange GetIndicesRange(IRange visibleRange, SearchMode downSearchMode, SearchMode upSearchMode) { return new IndexRange(); }
    }
}
