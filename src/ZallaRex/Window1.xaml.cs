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
using System.Text;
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
        /// Builds the rollover tooltip template from XAML text so that it shows only the raw Value
        /// of the hovered point.
        /// </summary>
        public static DataTemplate CreateDataTemplate()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:local=\"clr-namespace:ZallaRex;assembly=ZallaRex\" xmlns:s=\"http://schemas.abtsoftware.co.uk/scichart\" DataType=\"s:SeriesInfo\"><TextBlock Text=\"{Binding Value, StringFormat='{}{0}'}\"/></DataTemplate>");
            return (DataTemplate)XamlReader.Load(XmlReader.Create(new StringReader(sb.ToString())));
        }

        public double sampleRate, scale;
        public double magMax, magMax0;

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
        /// Takes the complex spectrum in re/im, which must hold at least re.Length / 2 + 1 entries
        /// each. An empty re throws on the first index. The value passed as sampleRate is used as
        /// the spacing between samples, so bin i lies at i / (N * sampleRate) Hz. For example, N =
        /// 1024 and sampleRate = 0.001 gives about 0.977 Hz per bin and 500 Hz at the top bin.
        /// </summary>
        public void Init(MainWindow main, double[] re, double[] im, double sampleRate, string name, string unit)
        {
            var phase = false;
            // Despite the names, XValues holds magnitudes, YValues2 holds frequencies and YValues1
            // holds phase in degrees. Only bins 0..N/2 are kept.
            var XValues = new double[re.Length / 2 + 1];
            var YValues1 = new double[XValues.Length];
            var YValues2 = new double[XValues.Length];
            // scale keeps this per-bin frequency step before fStep is reused below as the
            // amplitude factor.
            var fStep = 1 / (re.Length * sampleRate);
            scale = fStep;
            for (int i = 0; i < XValues.Length; i++)
            {
                YValues2[i] = i * fStep;
                XValues[i] = Math.Sqrt(re[i] * re[i] + im[i] * im[i]);
                YValues1[i] = Math.Atan2(im[i], re[i]) * 180 / Math.PI;
            }
            double mag = 0;
            // This is the single-sided amplitude scaling. DC is divided by N and every other bin
            // is multiplied by 2/N, the top bin included. For N = 1024, a DC bin of 512 becomes
            // 0.5 and any other bin of 512 becomes 1.0.
            fStep = 2.0 / re.Length;
            XValues[0] /= re.Length;
            for (int i = 1; i < XValues.Length; i++)
            {
                XValues[i] *= fStep;
                // mag starts at 0 and skips the DC bin, so magMax is the largest non-DC amplitude.
                // If there is only a DC bin, it stays 0.
                if (XValues[i] > mag) mag = XValues[i];
            }
            var spec = "|FFT{" + name + "}";
            var specScale = "|";
            // magMax is used by the Shift+D reset and excludes DC. magMax0 is used by the Shift+T
            // reset and includes DC.
            magMax0 = magMax = mag;
            if (XValues[0] > magMax0) magMax0 = XValues[0];
            this.sampleRate = sampleRate;
            using (sciChartSurface.SuspendUpdates())
            {
                Thickness YBorders = new Thickness();
                // Thickness is a struct, so each axis gets its own copy and the later changes to
                // YBorders do not alter axes already set up.
                YBorders.Left = 0; YBorders.Right = 1;
                // The axis title records the divisors applied above, N/2 for the spectrum and N
                // for the 0 Hz bin.
                var unitName = spec + "(f)" + specScale + "/" + (re.Length / 2) + ", " + spec + "(0 Hz)" + specScale + "/" + re.Length;
                if (!String.IsNullOrWhiteSpace(unit)) unitName += " [" + unit + "]";
                var yAxis1 = new NumericAxis()
                {
                    AutoRange = AutoRange.Always,
                    AxisAlignment = AxisAlignment.Left,
                    DrawMajorBands = false,
                    Id = "YAxis0",
                    BorderThickness = YBorders,
                    BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                    VisibleRange = new DoubleRange(0, mag),
                    AxisTitle = unitName,
                };
                sciChartSurface.YAxes.Add(yAxis1);
                YBorders.Left = 1; YBorders.Right = 0;
                var yAxis2 = new NumericAxis()
                {
                    AutoRange = AutoRange.Always,
                    AxisAlignment = AxisAlignment.Right,
                    DrawMajorBands = false,
                    Id = "YAxis1",
                    BorderThickness = YBorders,
                    BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                    VisibleRange = new DoubleRange(-180, 180),
                    AxisTitle = "Phase [°]",
                    Visibility = phase ? Visibility.Visible : Visibility.Collapsed,
                };
                sciChartSurface.YAxes.Add(yAxis2);
                // rendSeriesMag actually draws the phase curve on the right axis YAxis1 and starts
                // hidden. It must stay at RenderableSeries index 0 because the P key and line 160
                // address it by that index.
                var rendSeriesMag = new FastLineRenderableSeries()
                {
                    YAxisId = "YAxis1",
                    Stroke = Color.FromArgb(0xFF, 0xFF, 0x0, 0x0),
                    AntiAliasing = true,
                    IsVisible = phase,
                };
                sciChartSurface.RenderableSeries.Add(rendSeriesMag);
                // rendSeriesPhase actually draws the magnitude curve on YAxis0. It must stay at
                // index 1 for the M key and line 157.
                var rendSeriesPhase = new FastLineRenderableSeries()
                {
                    YAxisId = "YAxis0",
                    Stroke = Color.FromArgb(0xFF, 0x00, 0x0, 0xFF), 
                    AntiAliasing = true,
                };
                sciChartSurface.RenderableSeries.Add(rendSeriesPhase);
                RolloverModifier.SetTooltipTemplate(rendSeriesPhase, CreateDataTemplate());
                var dataSeriesPhase = new XyDataSeries<double, double>();
                dataSeriesPhase.Append(YValues2, XValues);
                sciChartSurface.RenderableSeries[1].DataSeries = dataSeriesPhase;
                dataSeriesPhase = new XyDataSeries<double, double>();
                dataSeriesPhase.Append(YValues2, YValues1);
                sciChartSurface.RenderableSeries[0].DataSeries = dataSeriesPhase;
                var xAxis = sciChartSurface.XAxis as NumericAxis;
                YBorders.Left = YBorders.Right = 0; YBorders.Top = 1;
                xAxis.BorderThickness = YBorders;
                xAxis.BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"];
                // The upper bound 1 / (2 * sampleRate) is the frequency of the last kept bin, for
                // example 500 Hz in the 0.001 case.
                xAxis.VisibleRange = new DoubleRange(0, 1 / (2 * sampleRate));
                xAxis.AxisTitle = "f [Hz]";
                sciChartSurface.XAxis = xAxis;
            }
        }

        private void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Keys are subscribed on the hosting window, so presses are caught wherever focus is
            // inside it.
            var wnd = Window.GetWindow(this); // listen for key presses
            wnd.KeyDown += HandleKeyPress;
        }

        private void HandleKeyPress(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Keyboard Shortcuts: http://www.scichart.com/en/support/wpf-chart/user-guide/feature-index
                case Key.E: // Export
                    // The filter comes from resources, but only .png and .xps extensions are
                    // exported. Any other name is accepted by the dialog and nothing is written.
                    var sfd = new SaveFileDialog
                    {
                        Title = Properties.Resources.AppSfdTitle,
                        Filter = Properties.Resources.AppSfdFilter,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        FileName = "*.*",
                    };
                    if (true == sfd.ShowDialog())
                    {
                        if (String.Equals(Path.GetExtension(sfd.FileName), ".png", StringComparison.InvariantCultureIgnoreCase))
                            sciChartSurface.ExportToFile(sfd.FileName, ExportType.Png, false);
                        else if (String.Equals(Path.GetExtension(sfd.FileName), ".xps", StringComparison.InvariantCultureIgnoreCase))
                            sciChartSurface.ExportToFile(sfd.FileName, ExportType.Xps, false);
                    }
                    break;
                case Key.D:
                    // D without Shift resets the frequency range. A log axis cannot start at 0, so
                    // it shows four decades below the top frequency instead.
                    if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (!sciChartSurface.XAxis.IsLogarithmicAxis)
                            sciChartSurface.XAxis.VisibleRange = new DoubleRange(0, 1.0 / (2 * sampleRate));
                        else
                            sciChartSurface.XAxis.VisibleRange = new DoubleRange(1.0 / (2 * sampleRate * 1e4), 1.0 / (2 * sampleRate));
                    }
                    else
                    {
                        // Shift+D resets the magnitude axis to the non-DC peak and the phase axis
                        // to the full ±180°.
                        if (!sciChartSurface.YAxes[0].IsLogarithmicAxis)
                            sciChartSurface.YAxes[0].VisibleRange = new DoubleRange(0, magMax);
                        else
                            sciChartSurface.YAxes[0].VisibleRange = new DoubleRange(magMax/1e4, magMax);
                        sciChartSurface.YAxes[1].VisibleRange = new DoubleRange(-180, 180);
                    }
                    break;
                case Key.P: // Hide/Show Phase
                    // The axis visibility is the toggle state, and the phase series is kept in
                    // step with it.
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
                    // Tooltips and series selection are switched together, keyed off the rollover
                    // state. If they ever got out of step, the selection modifier would follow the
                    // rollover.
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
                    // L swaps the X axis between linear and logarithmic by building a new axis,
                    // carrying over only the title. Any zoom is lost, and the range resets as for
                    // D.
                    if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                    {
                        var YBorders = new Thickness();
                        YBorders.Top = 1;
                        if (!sciChartSurface.XAxis.IsLogarithmicAxis)
                        {
                            // The log axis has no Id, matching the default X axis that the series
                            // use.
                            var xAxis3 = new LogarithmicNumericAxis()
                            {
                                AutoRange = AutoRange.Always,
                                AxisAlignment = AxisAlignment.Bottom,
                                DrawMajorBands = false,
                                BorderThickness = YBorders,
                                BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                                AxisTitle = sciChartSurface.XAxis.AxisTitle,
                                // Set the labels to scientific powers with 0.x precision - formats 'Power' Axis in the form 10 ^ Log10 where Log10 is Log(value,10)
                                ScientificNotation = ScientificNotation.LogarithmicBase,
                                MinorsPerMajor = 10,
                                MaxAutoTicks = 4,
                                VisibleRange = new DoubleRange(1.0 / (2 * sampleRate * 1e4), 1.0 / (2 * sampleRate)),
                            };
                            sciChartSurface.XAxis = xAxis3;
                        }
                        else
                        {
                            // The linear X axis created here adds a scrollbar, which the XAML axis
                            // has none of.
                            var xAxis2 = new NumericAxis()
                            {
                                AutoRange = AutoRange.Always,
                                AxisAlignment = AxisAlignment.Bottom,
                                DrawMajorBands = false,
                                BorderThickness = YBorders,
                                BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                                AxisTitle = sciChartSurface.XAxis.AxisTitle,
                                VisibleRange = new DoubleRange(0, 1.0 / (2 * sampleRate)),
                                Scrollbar = new SciChartScrollbar() { Height = 16 },
                            };
                            sciChartSurface.XAxis = xAxis2;
                        }
                    }
                    else
                    {
                        // Shift+L swaps the magnitude axis. The replacement must keep Id "YAxis0"
                        // or the magnitude series loses its axis. The phase axis at YAxes[1] is
                        // left alone.
                        var YBorders = new Thickness();
                        YBorders.Right = 1;
                        if (!sciChartSurface.YAxes[0].IsLogarithmicAxis)
                        {
                            // Log scaling shows four decades below the non-DC peak, since zero
                            // cannot appear on a log axis.
                            var yAxis0 = new LogarithmicNumericAxis()
                            {
                                Id = "YAxis0",
                                AutoRange = AutoRange.Always,
                                AxisAlignment = AxisAlignment.Left,
                                DrawMajorBands = false,
                                BorderThickness = YBorders,
                                BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                                AxisTitle = sciChartSurface.YAxes[0].AxisTitle,
                                ScientificNotation = ScientificNotation.LogarithmicBase,
                                MinorsPerMajor = 10,
                                MaxAutoTicks = 4,
                                VisibleRange = new DoubleRange(magMax/1e4, magMax),
                            };
                            sciChartSurface.YAxes[0] = yAxis0;
                        }
                        else
                        {
                            var yAxis1 = new NumericAxis()
                            {
                                Id = "YAxis0",
                                AutoRange = AutoRange.Always,
                                AxisAlignment = AxisAlignment.Left,
                                DrawMajorBands = false,
                                BorderThickness = YBorders,
                                BorderBrush = (Brush)MainWindow.customTheme["GridBorderBrush"],
                                AxisTitle = sciChartSurface.YAxes[0].AxisTitle,
                                VisibleRange = new DoubleRange(0, magMax),
                            };
                            sciChartSurface.YAxes[0] = yAxis1;
                        }
                    }
                    break;
                case Key.T:
                    // T without Shift resets the frequency range in the same way as D. With Shift
                    // it uses magMax0, so the DC bin stays in view even when it exceeds the rest
                    // of the spectrum.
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
                    // Unhandled keys return before Handled is set, so SciChart's own shortcuts
                    // still receive them.
                    return;
            }
            e.Handled = true;
        }
    }
}
