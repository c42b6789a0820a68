// Compile-only stand-in for SciChart (the WPF chart library): just the types and members this program uses,
// with trivial bodies, so that the program compiles here. The real SciChart assemblies replace it on Windows.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core;
using SciChart.Core.Framework;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.Axes")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.ChartModifiers")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Model.ChartData")]

namespace SciChart.Charting.Visuals
{
    public enum RenderPriority { Immediate, Normal }

    public class SciChartSurface : Control
    {
        // Validates nothing: the stand-in needs no licence.
        public static void SetRuntimeLicenseKey(string key) { }

        public IAxis XAxis { get; set; }
        public AxisCollection YAxes { get; } = new AxisCollection();
        public ObservableCollection<IRenderableSeries> RenderableSeries { get; } = new ObservableCollection<IRenderableSeries>();
        public AnnotationCollection Annotations { get; } = new AnnotationCollection();
        public IChartModifier ChartModifier { get; set; }
        public RenderPriority RenderPriority { get; set; }

        public IUpdateSuspender SuspendUpdates() { return new UpdateSuspender(); }
        public void InvalidateElement() { }
        public void Print() { }
        public void ExportToFile(string fileName, ExportType exportType, bool useXamlRenderSurface) { }
    }

    public class SciChartScrollbar : Control { }
}

namespace SciChart.Charting.Visuals.Events
{
    public class AnnotationDragDeltaEventArgs : System.EventArgs { }
}

namespace SciChart.Charting.Model.ChartData
{
    // Named only by the rollover tooltip templates that MainWindow and Window1 build from XAML text.
    public class SeriesInfo
    {
        public string SeriesName { get; set; }
        public System.IComparable Value { get; set; }
    }
}
