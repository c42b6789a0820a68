// Compile-only stand-in for SciChart (the WPF chart library): just the types and members this program uses,
// with trivial bodies, so that the program compiles here. The real SciChart assemblies replace it on Windows.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Visuals.Events;

namespace SciChart.Charting.Visuals.Annotations
{
    public enum AnnotationCanvas { AboveChart, BelowChart }

    public enum HorizontalAnchorPoint { Center }

    public enum VerticalAnchorPoint { Top, Bottom }

    public enum LabelPlacement { Axis, Left }

    public interface IAnnotation { }

    public class AnnotationCollection : ObservableCollection<IAnnotation> { }

    public abstract class AnnotationBase : ContentControl, IAnnotation
    {
        public string XAxisId { get; set; }
        public string YAxisId { get; set; }
        public bool IsHidden { get; set; }
        public bool IsEditable { get; set; }
        public AnnotationCanvas AnnotationCanvas { get; set; }
        public IComparable X1 { get; set; }
        public IComparable Y1 { get; set; }

        /// <summary>
        /// The accessors are empty in this stub, so handlers are dropped and never called, unlike
        /// SciChart, which raises DragDelta while an editable annotation is dragged.
        /// </summary>
        public event EventHandler<AnnotationDragDeltaEventArgs> DragDelta { add { } remove { } }
    }

    public class TextAnnotation : AnnotationBase
    {
        public string Text { get; set; }
        public HorizontalAnchorPoint HorizontalAnchorPoint { get; set; }
        public VerticalAnchorPoint VerticalAnchorPoint { get; set; }
    }

    public class VerticalLineAnnotation : AnnotationBase
    {
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public DoubleCollection StrokeDashArray { get; set; }
        public ObservableCollection<AnnotationLabel> AnnotationLabels { get; } = new ObservableCollection<AnnotationLabel>();
    }

    public class AnnotationLabel : Control
    {
        public string Text { get; set; }
        public double RotationAngle { get; set; }
        public LabelPlacement LabelPlacement { get; set; }
    }
}
