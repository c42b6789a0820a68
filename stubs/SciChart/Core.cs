// Compile-only stand-in for SciChart (the WPF chart library): just the types and members this program uses,
// with trivial bodies, so that the program compiles here. The real SciChart assemblies replace it on Windows.
using System;
using System.Collections;
using System.Windows;

namespace SciChart.Core
{
    public enum ExportType { Png, Xps }
}

namespace SciChart.Core.Framework
{
    public interface IUpdateSuspender : IDisposable { }

    public class UpdateSuspender : IUpdateSuspender
    {
        /// <summary>
        /// Dispose does nothing in this stub. In SciChart, disposing the suspender resumes updates
        /// and redraws the surface.
        /// </summary>
        public void Dispose() { }
    }
}

namespace SciChart.Core.Utility.Mouse
{
    public enum MouseButtons { None, Left }

    public enum MouseModifier { None, Shift, Ctrl }

    public class ModifierMouseArgs : EventArgs
    {
        public MouseButtons MouseButtons { get; set; }
        public MouseModifier Modifier { get; set; }
    }
}

namespace SciChart.Data.Model
{
    public interface IRange
    {
        IComparable Min { get; set; }
        IComparable Max { get; set; }
    }

    public class DoubleRange : IRange
    {
        public DoubleRange(double min, double max) { Min = min; Max = max; }

        public double Min { get; set; }
        public double Max { get; set; }

        IComparable IRange.Min { get { return Min; } set { Min = (double)value; } }
        IComparable IRange.Max { get { return Max; } set { Max = (double)value; } }
    }

    public class IndexRange
    {
        public int Min { get; set; }
        public int Max { get; set; }
    }
}

namespace SciChart.Charting
{
    public enum XyDirection { XDirection, XYDirection }

    public static class ThemeManager
    {
        public static void AddTheme(string themeName, ResourceDictionary theme) { }
        public static void SetTheme(DependencyObject element, string themeName) { }
    }
}

namespace SciChart.Charting.Common.AttachedProperties
{
    public static class PerformanceHelper
    {
        public static void SetEnableExtremeResamplers(DependencyObject element, bool value) { }
    }
}

namespace SciChart.Charting.Common.Extensions
{
    public enum SearchMode { Nearest, RoundDown, RoundUp }

    public static class ListExtensions
    {
        /// <summary>
        /// This stub always returns -1, whatever the list, value and search mode. SciChart's
        /// FindIndex searches the list and returns the index it finds.
        /// </summary>
        public static int FindIndex(this IList list, bool isSorted, IComparable value, SearchMode searchMode) { return -1; }
    }
}

namespace SciChart.Drawing.DirectX.Context.D3D11
{
    public static class DirectXHelper
    {
        public static void SetTryApplyDirectXRenderer(DependencyObject element, bool value) { }
        public static void SetFallbackType(DependencyObject element, Type value) { }
    }
}

namespace SciChart.Drawing.HighQualityRasterizer
{
    public class HighQualityRenderSurface { }
}

namespace SciChart.Drawing.Utility
{
    // App.xaml.cs names this namespace but uses none of its types.
    internal static class NamespacePlaceholder { }
}
