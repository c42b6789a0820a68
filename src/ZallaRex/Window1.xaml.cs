/*
 * Shows the one-sided spectrum of a transform result in a SciChart surface. Init turns the real
 * and imaginary arrays into magnitude, phase and frequency arrays, builds a left magnitude axis, a
 * right phase axis and two line series, and fills them. The key handler then works on the same
 * surface and reaches the axes as YAxes[0] and YAxes[1] and the series as RenderableSeries[0] and
 * [1], so it relies on the order in which Init adds them. Init writes sampleRate, magMax and
 * magMax0, and the handler reads them back to reset ranges, so Init must run before keys are used.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LogarithmicAxis;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Drawing.DirectX.Context.D3D11;
using SciChart.Charting.Common.AttachedProperties;
using System.Windows.Markup;
using System.Xml;
using System.IO;
using SciChart.Drawing.HighQualityRasterizer;
using SciChart.Core;
using SciChart.Data.Model;
using SciChart.Charting.Visuals;
using Microsoft.Win32;
using ZallaRex.Properties;

namespace ZallaRex
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1
    {
        /// <summary>
        /// Parses an inline XAML template for the magnitude rollover tooltip, bound to the hovered
        /// point's Value. The leading {} escapes the braces, so {0} prints the bare value with no
        /// added text. A new template is parsed on each call.
        /// </summary>
        public static DataTemplate CreateDataTemplate()
        {
            return (DataTemplate)XamlReader.Load(XmlReader.Create(new StringReader("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:local=\"clr-namespace:ZallaRex;assembly=ZallaRex\" xmlns:s=\"http://schemas.abtsoftware.co.uk/scichart\" DataType=\"s:SeriesInfo\"><TextBlock Text=\"{Binding Value, StringFormat='{}{0}'}\"/></DataTemplate>")));
        }

        /// <summary>
        /// sampleRate is used as the spacing between samples: Init divides by N times it to get the
        /// bin spacing, and the handler uses 1/(2*sampleRate) as the top frequency. scale keeps
        /// that bin spacing.
        /// </summary>
        public double sampleRate, scale;
        /// <summary>
        /// magMax is the largest scaled magnitude above 0 Hz and magMax0 the largest including the
        /// 0 Hz bin. Shift+D resets the magnitude axis to the first and Shift+T to the second.
        /// </summary>
        public double magMax, magMax0;

        /// <summary>
        /// Asks SciChart to draw with DirectX and to fall back to the high-quality software
        /// rasterizer where that fails. It also enables the faster resamplers for large series,
        /// applies the custom theme and opens maximized.
        /// </summary>
        public Window1()
        {
            InitializeComponent();
            DirectXHelper.SetTryApplyDirectXRenderer(sciChartSurface, true);
            DirectXHelper.SetFallbackType(sciChartSurface, typeof(HighQualityRenderSurface));
            PerformanceHelper.SetEnableExtremeResamplers(sciChartSurface, true);
            ThemeManager.SetTheme(sciChartSurface, "MyCustomTheme");
            WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Adds axes and series rather than replacing them, and the handler reaches them at fixed
        /// indexes 0 and 1, so it relies on running once on a fresh window. re must not be empty,
        /// since bin 0 is always read. im must hold at least re.Length/2+1 values.
        /// </summary>
        public void Init(MainWindow main, double[] re, double[] im, double sampleRate, string name, string unit)
        {
            // The phase curve and its axis start hidden; the P key shows them.
            var phase = false;
            // Only bins 0..N/2 are kept, with the phase in degrees.
            var magnitudes = new double[re.Length / 2 + 1];
            var phases = new double[magnitudes.Length];
            var frequencies = new double[magnitudes.Length];
            // Bin spacing is 1/(N*sampleRate). For example, N=8 and sampleRate=0.001 give 125, so
            // the bins 0..4 sit at 0, 125, 250, 375 and 500.
            var fStep = 1 / (re.Length * sampleRate);
            scale = fStep;
            for (int i = 0; i < magnitudes.Length; i++)
            {
                frequencies[i] = i * fStep;
                magnitudes[i] = Math.Sqrt(re[i] * re[i] + im[i] * im[i]);
                // Atan2 gives radians in -π..π, so the phase lands in -180..180 degrees, matching
                // the phase axis range.
                phases[i] = Math.Atan2(im[i], re[i]) * 180 / Math.PI;
            }
            double mag = 0;
            // fStep is reused here as the 2/N one-sided amplitude factor. A sine of amplitude A
            // that falls exactly on bin k gives |X[k]| = A*N/2, and multiplying by 2/N brings it
            // back to A. The 0 Hz bin has no mirrored half, so it is only divided by N.
            fStep = 2.0 / re.Length;
            magnitudes[0] /= re.Length;
            for (int i = 1; i < magnitudes.Length; i++)
            {
                magnitudes[i] *= fStep;
                // The peak search starts at bin 1, so mag ignores the 0 Hz value. This lets the
                // default magnitude range fit the other peaks even when a large offset dominates
                // bin 0.
                if (magnitudes[i] > mag) mag = magnitudes[i];
            }
            var spec = "|FFT{" + name + "}";
            var specScale = "|";
            magMax0 = magMax = mag;
            // magMax0 also considers bin 0, giving the range that Shift+T uses.
            if (magnitudes[0] > magMax0) magMax0 = magnitudes[0];
            this.sampleRate = sampleRate;
            // Suspending updates batches all the axis and series changes into one redraw when the
            // block is disposed.
            using (sciChartSurface.SuspendUpdates())
            {
                Thickness borders = new Thickness();
                // Thickness is a struct, so each axis gets its own copy and the later changes to
                // borders do not alter axes already set up.
                borders.Left = 0; borders.Right = 1;
                // The title shows the divisors applied above. For name "x" and N=1024 it reads
                // "|FFT{x}(f)|/512, |FFT{x}(0 Hz)|/1024".
                var unitName = spec + "(f)" + specScale + "/" + (re.Length / 2) + ", " + spec + "(0 Hz)" + specScale + "/" + re.Length;
                // A unit that is null, empty or whitespace adds no bracket.
                if (!String.IsNullOrWhiteSpace(unit)) unitName += " [" + unit + "]";
                var magnitudeAxis = new NumericAxis()
                {
                    AutoRange = AutoRange.Always,
                    AxisAlignment = AxisAlignment.Left,
                    DrawMajorBands = false,
                    Id = "YAxis0",
                    BorderThickness = borders,
                    BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                    VisibleRange = new DoubleRange(0, mag),
                    AxisTitle = unitName,
                };
                sciChartSurface.YAxes.Add(magnitudeAxis);
                // The phase axis sits on the right, so its border is drawn on its left edge,
                // facing the plot.
                borders.Left = 1; borders.Right = 0;
                var phaseAxis = new NumericAxis()
                {
                    AutoRange = AutoRange.Always,
                    AxisAlignment = AxisAlignment.Right,
                    DrawMajorBands = false,
                    Id = "YAxis1",
                    BorderThickness = borders,
                    BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                    VisibleRange = new DoubleRange(-180, 180),
                    AxisTitle = "Phase [°]",
                    Visibility = phase ? Visibility.Visible : Visibility.Collapsed,
                };
                sciChartSurface.YAxes.Add(phaseAxis);
                // The phase curve is drawn on the right axis YAxis1 and starts hidden. It must stay
                // at RenderableSeries index 0 because the P key and the data set below address it
                // by that index.
                var rendSeriesPhase = new FastLineRenderableSeries()
                {
                    YAxisId = "YAxis1",
                    Stroke = Color.FromArgb(0xFF, 0xFF, 0x0, 0x0),
                    AntiAliasing = true,
                    IsVisible = phase,
                };
                sciChartSurface.RenderableSeries.Add(rendSeriesPhase);
                // The magnitude curve is drawn on YAxis0. It must stay at index 1 for the M key and
                // the data set below.
                var rendSeriesMag = new FastLineRenderableSeries()
                {
                    YAxisId = "YAxis0",
                    Stroke = Color.FromArgb(0xFF, 0x00, 0x0, 0xFF), 
                    AntiAliasing = true,
                };
                sciChartSurface.RenderableSeries.Add(rendSeriesMag);
                // Only the magnitude series gets the value tooltip.
                RolloverModifier.SetTooltipTemplate(rendSeriesMag, CreateDataTemplate());
                var dataSeries = new XyDataSeries<double, double>();
                dataSeries.Append(frequencies, magnitudes);
                // Data is set through the index, so magnitudes go to the series at index 1 and
                // phases to index 0.
                sciChartSurface.RenderableSeries[1].DataSeries = dataSeries;
                dataSeries = new XyDataSeries<double, double>();
                dataSeries.Append(frequencies, phases);
                sciChartSurface.RenderableSeries[0].DataSeries = dataSeries;
                // The as-cast yields null unless the surface's current x-axis is a NumericAxis,
                // and the next lines rely on it being one.
                var xAxis = sciChartSurface.XAxis as NumericAxis;
                // Left and Right are cleared because the struct still carries the phase axis
                // values; only the top border is kept.
                borders.Left = borders.Right = 0; borders.Top = 1;
                xAxis.BorderThickness = borders;
                xAxis.BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"];
                // The top of the range, 1/(2*sampleRate), equals the frequency of the last bin,
                // (N/2)/(N*sampleRate). With sampleRate=0.001 this is 500.
                xAxis.VisibleRange = new DoubleRange(0, 1 / (2 * sampleRate));
                xAxis.AxisTitle = "f [Hz]";
                sciChartSurface.XAxis = xAxis;
            }
        }

        private void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The handler is attached to the hosting window, so keys reach it wherever focus sits
            // inside that window.
            var wnd = Window.GetWindow(this); // listen for key presses
            wnd.KeyDown += HandleKeyPress;
        }

        /// <summary>
        /// Every key this switch uses is marked handled at the end. Other keys return early and
        /// pass on unhandled.
        /// </summary>
        private void HandleKeyPress(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Keyboard Shortcuts: http://www.scichart.com/en/support/wpf-chart/user-guide/feature-index
                case Key.E: // Export
                    var sfd = new SaveFileDialog
                    {
                        Title = Properties.Resources.AppSfdTitle,
                        Filter = Properties.Resources.AppSfdFilter,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        FileName = "*.*",
                    };
                    // ShowDialog returns a nullable bool, so only an explicit OK counts.
                    if (true == sfd.ShowDialog())
                    {
                        // The extension is compared case-insensitively. Only .png and .xps are
                        // written; any other name does nothing.
                        if (String.Equals(Path.GetExtension(sfd.FileName), ".png", StringComparison.InvariantCultureIgnoreCase))
                            sciChartSurface.ExportToFile(sfd.FileName, ExportType.Png, false);
                        else if (String.Equals(Path.GetExtension(sfd.FileName), ".xps", StringComparison.InvariantCultureIgnoreCase))
                            sciChartSurface.ExportToFile(sfd.FileName, ExportType.Xps, false);
                    }
                    break;
                case Key.D:
                    // Without Shift, D resets the frequency range to the full span.
                    if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (!sciChartSurface.XAxis.IsLogarithmicAxis)
                            sciChartSurface.XAxis.VisibleRange = new DoubleRange(0, 1.0 / (2 * sampleRate));
                        else
                            sciChartSurface.XAxis.VisibleRange = new DoubleRange(1.0 / (2 * sampleRate * 1e4), 1.0 / (2 * sampleRate));
                    }
                    else
                    {
                        // With Shift, D fits the magnitude axis to the peak without 0 Hz, using a
                        // four-decade floor on a log axis, and resets phase to its full range.
                        if (!sciChartSurface.YAxes[0].IsLogarithmicAxis)
                            sciChartSurface.YAxes[0].VisibleRange = new DoubleRange(0, magMax);
                        else
                            sciChartSurface.YAxes[0].VisibleRange = new DoubleRange(magMax/1e4, magMax);
                        sciChartSurface.YAxes[1].VisibleRange = new DoubleRange(-180, 180);
                    }
                    break;
                case Key.P: // Hide/Show Phase
                    // The phase axis and its curve are toggled together, keyed off the axis
                    // visibility.
                    if (sciChartSurface.YAxes[1].Visibility == Visibility.Visible)
                    {
                        sciChartSurface.YAxes[1].Visibility = Visibility.Collapsed;
                        sciChartSurface.RenderableSeries[0].IsVisible = false;
                    }
                    else
                    {
                        sciChartSurface.YAxes[1].Visibility = Visibility.Visible;
                        sciChartSurface.RenderableSeries[0].IsVisible = true;
                    }
                    break;
                case Key.M: // Hide/Show Magnitude
                    // The magnitude axis and its curve are toggled together in the same way.
                    if (sciChartSurface.YAxes[0].Visibility == Visibility.Visible)
                    {
                        sciChartSurface.YAxes[0].Visibility = Visibility.Collapsed;
                        sciChartSurface.RenderableSeries[1].IsVisible = false;
                    }
                    else
                    {
                        sciChartSurface.YAxes[0].Visibility = Visibility.Visible;
                        sciChartSurface.RenderableSeries[1].IsVisible = true;
                    }
                    break;
                case Key.F9:
                    // The selection modifier follows the rollover state, so both are switched on
                    // or off together.
                    if (RolloverModifier.IsEnabled)
                    {
                        selectionModifier.IsEnabled = false;
                        RolloverModifier.IsEnabled = false;
                    }
                    else
                    {
                        selectionModifier.IsEnabled = true;
                        RolloverModifier.IsEnabled = true;
                    }
                    break;
                case Key.L: // Lin/Log
                    if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                    {
                        // Both new x-axes get only a top border, as Init set up.
                        var borders = new Thickness();
                        borders.Top = 1;
                        // Without Shift, L swaps the x-axis between linear and logarithmic. The
                        // title is carried over from the current axis, and the range is reset
                        // rather than kept.
                        if (!sciChartSurface.XAxis.IsLogarithmicAxis)
                        {
                            var logXAxis = new LogarithmicNumericAxis()
                            {
                                AutoRange = AutoRange.Always,
                                AxisAlignment = AxisAlignment.Bottom,
                                DrawMajorBands = false,
                                BorderThickness = borders,
                                BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                                AxisTitle = sciChartSurface.XAxis.AxisTitle,
                                // Set the labels to scientific powers with 0.x precision - formats 'Power' Axis in the form 10 ^ Log10 where Log10 is Log(value,10)
                                ScientificNotation = ScientificNotation.LogarithmicBase,
                                MinorsPerMajor = 10,
                                MaxAutoTicks = 4,
                                VisibleRange = new DoubleRange(1.0 / (2 * sampleRate * 1e4), 1.0 / (2 * sampleRate)),
                            };
                            // Assigning a new XAxis replaces the old one. The log axis gets no
                            // scrollbar, while the linear one below gets a 16-pixel one.
                            sciChartSurface.XAxis = logXAxis;
                        }
                        else
                        {
                            var linearXAxis = new NumericAxis()
                            {
                                AutoRange = AutoRange.Always,
                                AxisAlignment = AxisAlignment.Bottom,
                                DrawMajorBands = false,
                                BorderThickness = borders,
                                BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                                AxisTitle = sciChartSurface.XAxis.AxisTitle,
                                VisibleRange = new DoubleRange(0, 1.0 / (2 * sampleRate)),
                                Scrollbar = new SciChartScrollbar() { Height = 16 },
                            };
                            sciChartSurface.XAxis = linearXAxis;
                        }
                    }
                    else
                    {
                        var borders = new Thickness();
                        // The right border matches the one Init gave the magnitude axis.
                        borders.Right = 1;
                        // With Shift, L swaps the magnitude axis between linear and log. For
                        // magMax=2 the log range is 0.0002 to 2.
                        if (!sciChartSurface.YAxes[0].IsLogarithmicAxis)
                        {
                            // Id stays "YAxis0", so the magnitude series, bound by that Id, stays
                            // on the new axis.
                            var logYAxis = new LogarithmicNumericAxis()
                            {
                                Id = "YAxis0",
                                AutoRange = AutoRange.Always,
                                AxisAlignment = AxisAlignment.Left,
                                DrawMajorBands = false,
                                BorderThickness = borders,
                                BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                                AxisTitle = sciChartSurface.YAxes[0].AxisTitle,
                                ScientificNotation = ScientificNotation.LogarithmicBase,
                                MinorsPerMajor = 10,
                                MaxAutoTicks = 4,
                                VisibleRange = new DoubleRange(magMax/1e4, magMax),
                            };
                            // The new axis replaces slot 0, so the index-based lookups in the
                            // other keys still find the magnitude axis.
                            sciChartSurface.YAxes[0] = logYAxis;
                        }
                        else
                        {
                            var linearYAxis = new NumericAxis()
                            {
                                Id = "YAxis0",
                                AutoRange = AutoRange.Always,
                                AxisAlignment = AxisAlignment.Left,
                                DrawMajorBands = false,
                                BorderThickness = borders,
                                BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                                AxisTitle = sciChartSurface.YAxes[0].AxisTitle,
                                VisibleRange = new DoubleRange(0, magMax),
                            };
                            sciChartSurface.YAxes[0] = linearYAxis;
                        }
                    }
                    break;
                case Key.T:
                    // T resets the frequency range exactly as D does. With Shift it differs only
                    // in using magMax0, so the 0 Hz bin fits on screen.
                    if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (!sciChartSurface.XAxis.IsLogarithmicAxis)
                            sciChartSurface.XAxis.VisibleRange = new DoubleRange(0, 1.0 / (2 * sampleRate));
                        else
                            sciChartSurface.XAxis.VisibleRange = new DoubleRange(1.0 / (2 * sampleRate * 1e4), 1.0 / (2 * sampleRate));
                    }
                    else
                    {
                        if (!sciChartSurface.YAxes[0].IsLogarithmicAxis)
                            sciChartSurface.YAxes[0].VisibleRange = new DoubleRange(0, magMax0);
                        else
                            sciChartSurface.YAxes[0].VisibleRange = new DoubleRange(magMax0/1e4, magMax0);
                        sciChartSurface.YAxes[1].VisibleRange = new DoubleRange(-180, 180);
                    }
                    break;
                default:
                    // Keys not listed leave the event unhandled for any other listener.
                    return;
            }
            // Marking the event handled stops it from reaching further handlers.
            e.Handled = true;
        }
    }
}
