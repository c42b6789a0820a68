/*
 * Loads a measurement recording into one SciChart surface and lets the user explore it with
 * keyboard and menu commands. Loading tries the Til reader first and falls back to the MDF3/MDF4
 * reader. Each measured signal gets its own Y axis and line series, and every signal shares one X
 * axis. In both load paths Global.Signals[0] describes that shared X axis, and signal i (i ≥ 1)
 * owns RenderableSeries[i - 1] and the axis with Id YAxis{i - 1}, so handlers map a list-box slot
 * to a signal through Global and subtract one to reach the series or axis. State is shared through
 * static Global members, the isLoaded flag and ini settings, and CloseFile must run before each
 * Load so the surface, annotations and slot lists start empty. UiServices shows a wait cursor that
 * clears itself once the dispatcher is idle, and Global.dispatcherTimer re-fits the list-box row
 * height after slot changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using MathNet.Numerics.IntegralTransforms;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Common.AttachedProperties;
using SciChart.Charting.Common.Extensions;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using SciChart.Drawing.DirectX.Context.D3D11;
using ZallaRex.Properties;

namespace ZallaRex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Path of the currently open recording. OpenFile sets it, CloseFile clears it, and
        /// ExportGps uses its file name without extension for the %TMSNAME% placeholder in the KML
        /// template.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Set only when ExportGps writes its KML into the temp folder, so that Window_OnUnloaded
        /// knows which file to delete; it stays null when the export goes to the registry data
        /// directory.
        /// </summary>
        private string tempKmlFileName;
        /// <summary>
        /// True after Load has filled the chart from either reader. Statistics, FFT, extrema,
        /// legend and cursor handlers check it first and return (or uncheck their menu item) while
        /// no file is loaded.
        /// </summary>
        private bool isLoaded;
        /// <summary>
        /// Path handed to both readers inside Load. OpenFile assigns it before calling Load,
        /// because Load takes no file argument.
        /// </summary>
        private string loadFileName;
        /// <summary>
        /// Main window handle taken from the current process in Window_OnLoaded; it is passed to
        /// TaskbarProgress and UiServices, and it stays IntPtr.Zero until the window has loaded.
        /// </summary>
        private IntPtr Handle;

        /// <summary>
        /// Builds the rollover tooltip template from a XAML string and parses it at runtime. The
        /// template binds SeriesName twice through StringListConverter, with parameter '0' above
        /// and parameter '1' after the value. Load builds SeriesName as the name and the unit
        /// separated by a newline, so the two parameters select those two parts. The namespace
        /// prefixes local and s must match the converter's assembly and the SciChart schema, or
        /// XamlReader throws.
        /// </summary>
        public static DataTemplate CreateDataTemplate()
        {
            StringBuilder xamlString = new StringBuilder();

            xamlString.Append("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:local=\"clr-namespace:ZallaRex;assembly=ZallaRex\" xmlns:s=\"http://schemas.abtsoftware.co.uk/scichart\" DataType=\"s:SeriesInfo\">");
            xamlString.Append(
                "<DataTemplate.Resources>" +
                    "<local:StringListConverter x:Key=\"StringListConverter\"/>" +
                "</DataTemplate.Resources>");
            xamlString.Append(
                "<StackPanel>" +
                    "<TextBlock Text=\"{Binding SeriesName, Converter={StaticResource StringListConverter}, ConverterParameter='0'}\"/>" +
                    "<StackPanel Orientation=\"Horizontal\">" +
                        "<TextBlock Text=\"{Binding Value, StringFormat='{}{0}'}\"/>" +
                        "<TextBlock Text=\" \" />" +
                        "<TextBlock Text=\"{Binding SeriesName, Converter={StaticResource StringListConverter}, ConverterParameter='1'}\"/>" +
                    "</StackPanel>" +
                "</StackPanel>");
            xamlString.Append("</DataTemplate>");

            // Each call parses the string again and returns a fresh DataTemplate; Load calls it
            // once per series it creates.
            return (DataTemplate)XamlReader.Load(XmlReader.Create(new StringReader(xamlString.ToString())));
        }

        /// <summary>
        /// P/Invoke into the Win32 memory query. SetLastError lets a caller read the error code
        /// through Marshal.GetLastWin32Error if the call returns false.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GlobalMemoryStatusEx([In][Out] ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Managed mirror of the Win32 MEMORYSTATUSEX structure. Field order and sizes must stay as
        /// they are, because the OS writes into it by position; CheckAvailMemory sets dwLength to
        /// the marshalled size before each call.
        /// </summary>
        public struct MEMORYSTATUSEX
        {
            public int dwLength;
            public int dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// The three cursor states reported by ChartCursorProperty: no cursor, a single probe
        /// cursor, or a difference cursor with two positions.
        /// </summary>
        public enum ChartCursor
        {
            None,
            Single,
            Double,
        }

        /// <summary>
        /// Derives the cursor state from the static cursor flags. A valid cursor without a valid
        /// difference cursor gives Single, and both flags give Double.
        /// </summary>
        public static ChartCursor ChartCursorProperty
        {
            get
            {
                if (!MainWindow.IsCursor) return ChartCursor.None;
                else if (!MainWindow.IsDifferenceCursor) return ChartCursor.Single;
                else return ChartCursor.Double;
            }
        }

        public static bool IsCursor
        {
            get
            {
                return Global.IsCursorValid;
            }
        }

        /// <summary>
        /// True when a cursor exists and Global.IsDifferenceCursor is off. This reads the mode
        /// flag, while IsDifferenceCursor below reads the validity flag.
        /// </summary>
        public static bool IsSingleCursor
        {
            get
            {
                return MainWindow.IsCursor && !Global.IsDifferenceCursor;
            }
        }

        public static bool IsDifferenceCursor
        {
            get
            {
                return MainWindow.IsCursor && Global.IsDifferenceCursorValid;
            }
        }

        /// <summary>
        /// Shared theme instance, registered under the name MyCustomTheme in the constructor.
        /// Brushes such as GridBorderBrush are read from it by key for axis borders and annotation
        /// lines.
        /// </summary>
        public static MyCustomTheme customTheme = new MyCustomTheme();

        /// <summary>
        /// Static routed command object; ExecutedCursorCommand and CanExecuteCursorCommand are the
        /// handlers in this class that toggle the cursor menu for it.
        /// </summary>
        public static RoutedCommand CursorRoutedCommand = new RoutedCommand();

        /// <summary>
        /// One Timestamps instance reused across loads. Each Load replaces its Items array and
        /// factors, then publishes it through Global.Timestamps for timestamp strings.
        /// </summary>
        private Timestamps timestamps = new Timestamps();

        /// <summary>
        /// Settings file beside the executable, with the same base name: the assembly code base is
        /// turned into a local path and its extension is changed to .ini, so ZallaRex.exe reads
        /// ZallaRex.ini.
        /// </summary>
        public static IniFile iniFile =
            new IniFile(Path.ChangeExtension(new Uri(typeof(MainWindow).Assembly.CodeBase).LocalPath, ".ini"));

        /// <summary>
        /// The theme must be registered before InitializeComponent so that markup and the later
        /// SetTheme call can find it by name. Ini values and the global annotation lines are then
        /// prepared, and the last window bounds are restored.
        /// </summary>
        public MainWindow()
        {
            // own theme
            ThemeManager.AddTheme("MyCustomTheme", customTheme);

            // init app
            InitializeComponent();

            // read parameters
            iniFile.BufferSize = iniFile.ReadInt32("Settings", "IniFileBufferSize", 4096);
            iniFile.BufferSize = iniFile.ReadInt32("Settings", "IniFileSectionBufferSize", 32768);
            // Slot width and chart height come from the ini as integers and are converted to
            // double, because WPF layout sizes are doubles; 120 and 200 are the defaults when the
            // keys are missing.
            var slotWidth = Convert.ToDouble(iniFile.ReadInt32("Settings", "SlotWidth", 120));
            // Stored as window resources under the keys slotWidth and minHeight so that markup
            // looking those keys up gets the configured values.
            Resources["slotWidth"] = slotWidth;
            var chartHeight = Convert.ToDouble(iniFile.ReadInt32("Settings", "ChartHeight", 200));
            Resources["minHeight"] = chartHeight;
            // Delay in milliseconds for the timer that re-fits the list-box height; the default 0
            // stops GridSplitter_MouseDoubleClick from creating the timer.
            Global.AccurateSlotHeightDelay = iniFile.ReadInt32("Settings", "AccurateSlotHeightDelay", 0);

            // globals
            Global.MainWindow = this;
            // Global keeps a reference to the slot list box so static helpers can read and set the
            // selection without access to the window.
            Global.ListBox = listBox;
            // Line for the difference cursor's second position, created hidden at X 0. CloseFile
            // re-adds it to the annotations after every clear, so it survives between files.
            Global.DifferenceCursorLine = new VerticalLineAnnotation()
            {
                X1 = 0,
                Stroke = (Brush)customTheme["GridBorderBrush"],
                StrokeThickness = 2,
                IsHidden = true,
            };
            // Draggable probe line for the single cursor. It is hidden until Menu_OnCursor enables
            // the cursor, and editable so the user can drag it along X.
            Global.ProbeLine = new VerticalLineAnnotation()
            {
                X1 = 0,
                Stroke = Brushes.LightGray,
                StrokeThickness = 2,
                IsHidden = true,
                IsEditable = true,
            };
            Global.ProbeLine.Cursor = Cursors.SizeWE;
            // While the user drags the probe line, its new X1 is pushed into Global.UpdateXValue
            // so the slot values follow the line.
            Global.ProbeLine.DragDelta += ProbeLine_DragDelta;

            // Context d3d11
            DirectXHelper.SetTryApplyDirectXRenderer(sciChartSurface, true);
            // If DirectX 11 rendering cannot be applied, SciChart falls back to the high-quality
            // software rasterizer surface type given here.
            DirectXHelper.SetFallbackType(sciChartSurface, typeof(SciChart.Drawing.HighQualityRasterizer.HighQualityRenderSurface));

            // PerformanceHelper.EnableExtremeResamplers
            PerformanceHelper.SetEnableExtremeResamplers(sciChartSurface, true);

            // global theme
            ThemeManager.SetTheme(sciChartSurface, "MyCustomTheme");

            // read last window state
            Left = Settings.Default.WindowLeft;
            Top = Settings.Default.WindowTop;
            Width = Settings.Default.WindowWidth;
            Height = Settings.Default.WindowHeight;
            // Maximized state is applied after the saved bounds, so the restored bounds become the
            // size the window returns to when un-maximized.
            if (Settings.Default.WindowMaximized)
            {
                WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Handler for dragging the probe line. It forwards the line's current X1 to
        /// Global.UpdateXValue with false; Menu_OnCursor passes true when it places the cursor
        /// itself.
        /// </summary>
        public void ProbeLine_DragDelta(object sender, SciChart.Charting.Visuals.Events.AnnotationDragDeltaEventArgs args)
        {
            Global.UpdateXValue((double)Global.ProbeLine.X1, false);
        }

        /// <summary>
        /// Resets the window to the empty state. Cursor and legend are switched off through their
        /// own handlers, the surface is emptied inside one suspended update, Global is cleared, and
        /// the file name, title and isLoaded flag are reset. OpenFile, Window_OnLoaded and
        /// Window_OnClosing call it, and Load calls it when it gives up.
        /// </summary>
        public void CloseFile()
        {
            // Lets the slot list row size to its content again, undoing any pixel height set by
            // Window_SizeChanged.
            row3.Height = new GridLength(1, GridUnitType.Auto);

            // Unchecking the menu item before calling Menu_OnCursor makes that handler take its
            // disable branch, which turns off the selection and rollover modifiers and hides the
            // probe line.
            if (CursorMenu.IsChecked)
            {
                CursorMenu.IsChecked = false;
                Menu_OnCursor(null, null);
            }

            // Suspending updates makes the surface redraw once after all the removals below, not
            // once per change.
            using (sciChartSurface.SuspendUpdates())
            {
                // Unchecking the legend and calling its handler sets legendModifier.ShowLegend to
                // false before the series it would list are removed.
                if (Legend.IsChecked)
                {
                    Legend.IsChecked = false;
                    Menu_OnLegend(null, null);
                }

                if (CursorMenu.IsChecked)
                {
                    Menu_OnCursor(null, null);
                }

                // Clearing removes extrema markers and section lines too. The two global cursor
                // lines are added straight back so that later loads and cursor code can keep using
                // the same annotation objects.
                sciChartSurface.Annotations.Clear();
                sciChartSurface.Annotations.Add(Global.DifferenceCursorLine);
                sciChartSurface.Annotations.Add(Global.ProbeLine);
                sciChartSurface.RenderableSeries.Clear();
                // All Y axes go. Load recreates one axis per slot with Ids YAxis0, YAxis1 and so
                // on, which the series and annotations refer to by that Id.
                sciChartSurface.YAxes.Clear();

                sciChartSurface.XAxis.Visibility = Visibility.Collapsed;

                // Global.Clear empties the shared signal and slot state; it runs inside the
                // suspended block so bound views refresh once.
                Global.Clear();
            }

            this.fileName = null;
            Title = Properties.Resources.AppTitle;
            // isLoaded is reset last, so menu handlers refuse to act until the next Load succeeds.
            this.isLoaded = false;
        }

        /// <summary>
        /// Reads loadFileName into the chart. It tries the Til reader first and falls back to the
        /// MDF reader only when the Til path did not set isLoaded. Both paths estimate the memory
        /// they need, add signal 0 for the X axis, create one hidden axis and series per slot, fill
        /// the data, and publish everything through Global. Afterwards the shared tail applies
        /// DeleteOnLoad, ViewAll and the resize timer. viewNo selects a stored Til view; -1 or an
        /// index out of range means no view.
        /// </summary>
        private void Load(int viewNo = 0)
        {
            Zendatia.Til.Til.ViewItem[] viewItems;
            int refSignalSlot;
            int viewSlot;
            FileInfo fileInfo;
            ulong requiredMemBlockSize;

            // Global helpers reach the surface through this static reference, so it must be set
            // before any Global call below.
            Global.SciChartSurface = sciChartSurface;
            Global.SetAxisVisible(-1, true);
            // -----------------------------------------------------------------
            // til
            // -----------------------------------------------------------------
            using (var til = new Zendatia.Til.Til())
            {
                // Til.Load returns false for files it cannot read, and control then falls through
                // to the MDF reader further down.
                if (til.Load(loadFileName))
                {
                    // version check
                    if (viewNo >= til.Views.Length) viewNo = -1;
                    // Files below this version threshold get viewNo = -1, so their stored views
                    // are ignored even when present. Newer files publish their views and the
                    // chosen index to Global.
                    if (til.Version >= 0x01030400)
                    {
                        // available?
                        Global.Views = til.Views;
                        Global.ViewIndex = viewNo;
                    }
                    else viewNo = -1;
                    // viewItems stays null when no view is used. Every later view lookup checks
                    // for null or for a slot of -1 first.
                    viewItems = viewNo < 0 ? null : til.Views[viewNo].Items;
                    refSignalSlot = -1;
                    viewSlot = -1;

                    // --- check available memory ----------------------------------------------------

                    const ulong memRsrv = 0x06400000;                           // memory reserve 100MB

                    // The raw data of group 0, signal 1 lives in this storage file.
                    // File.ReadAllBytes later loads it into one byte array, which cannot exceed
                    // int.MaxValue bytes, so larger files close the window state instead of
                    // loading.
                    fileInfo = new FileInfo(til.Groups[0].Signals[1].Raw.Storage.FileName);

                    if (fileInfo.Length > int.MaxValue)
                    {
                        CloseFile();
                        return;
                    }

                    // Estimated memory = reserve + file size + (ulong)(22.4 × signals in group) ×
                    // item count for each group + 16 bytes per time section. For a group of 5
                    // signals with 1000 items: (ulong)(112.0) × 1000 = 112000 bytes for that
                    // group.
                    requiredMemBlockSize = memRsrv;
                    requiredMemBlockSize += (ulong)fileInfo.Length;

                    foreach (var group in til.Groups)
                    {
                        requiredMemBlockSize += (ulong)(22.4 * group.Signals.Length) * group.Signals[0].Iterator.ItemCount;
                    }

                    requiredMemBlockSize += (ulong)(16 * til.Groups[0].Time.Sections.Length);

                    // When the estimate exceeds free physical memory and the user does not answer
                    // Yes, everything is reset and Load returns before any data is read.
                    if (!CheckAvailMemory(requiredMemBlockSize))
                    {
                        CloseFile();
                        return;
                    }

                    // slots, signal 0
                    int slotX = 0;
                    // In each group, signal 0 is that group's X values and is not plotted, so the
                    // slot count is the total signal count minus one per group. Two groups of 4
                    // and 3 signals give 3 + 2 = 5 slots.
                    foreach (var group in til.Groups)
                    {
                        slotX += group.Signals.Length - 1;
                    }

                    // Builds signal 0 from the X signal of group 0. It has no series of its own
                    // and its Axis is the shared X axis.
                    Global.Signal globalSignal = new Global.Signal();
                    globalSignal.SignalGroup = 0;
                    globalSignal.SampleRate = til.Groups[0].SampleRate;
                    globalSignal.Name = til.Groups[0].Signals[0].Name;
                    globalSignal.Unit = til.Groups[0].Signals[0].Unit;
                    globalSignal.Factor = til.Groups[0].Signals[0].Raw.Factor;
                    globalSignal.Offset = til.Groups[0].Signals[0].Raw.Offset;
                    globalSignal.Range0 = til.Groups[0].Signals[0].Raw.Offset;
                    // The full X range follows from the raw scaling: Range100 = Factor ×
                    // (ItemCount − 1) + Offset. With Factor 0.01, Offset 0 and 1001 items the X
                    // axis spans 0 to 10.
                    globalSignal.Range100 = (til.Groups[0].Signals[0].Raw.Factor * (til.Groups[0].Signals[0].Iterator.ItemCount - 1)) + globalSignal.Range0;
                    globalSignal.Min = globalSignal.Range0;
                    globalSignal.Max = globalSignal.Range100;
                    globalSignal.ViewIndex = -1;

                    // Looks for the view item flagged as reference signal. The loop ends with
                    // refSignalSlot == viewItems.Length when none is flagged, and that value is
                    // mapped to -1.
                    if (viewItems != null)
                    {
                        // display name exists?
                        for (refSignalSlot = 0; refSignalSlot < viewItems.Length; refSignalSlot++)
                        {
                            var info = viewItems[refSignalSlot].Info;
                            if (info.IsRefSignal)
                                break;
                        }
                        if (refSignalSlot >= viewItems.Length)
                            refSignalSlot = -1;
                        if (refSignalSlot >= 0)
                        {
                            globalSignal.ViewIndex = refSignalSlot;
                            globalSignal.Name = viewItems[refSignalSlot].Name;
                            globalSignal.Unit = viewItems[refSignalSlot].Unit;
                            // The view scaling is applied on top of the raw scaling: x =
                            // vf·(rf·raw + ro) + vo = (vf·rf)·raw + (vf·ro + vo). With rf 0.01, ro
                            // 0, vf 1000 and vo 5, Factor becomes 10 and Offset 5.
                            globalSignal.Factor *= viewItems[refSignalSlot].Factor;
                            globalSignal.Offset = (viewItems[refSignalSlot].Factor * globalSignal.Offset) + viewItems[refSignalSlot].Offset;
                            globalSignal.Range0 = viewItems[refSignalSlot].AxisMin;
                            globalSignal.Range100 = viewItems[refSignalSlot].AxisMax;
                        }
                    }

                    // Signal 0 points at the X axis and has no series; code that reaches series
                    // must start at signal 1.
                    globalSignal.Axis = sciChartSurface.XAxis;
                    globalSignal.Series = null;

                    Global.Signals.Add(globalSignal);
                    // Marks Global's slot-to-signal mapping as stale, then adds a placeholder
                    // SlotItem. Global.Slots holds one placeholder per shown slot, and slot 0 is
                    // the overview.
                    Global.SlotItemsValid = false;
                    Global.Slots.Add(new Global.SlotItem());
                    // The window binds to the slot collection, so slots added later in this method
                    // appear in the list box as they are added.
                    DataContext = Global.Slots;

                    // renderableseries
                    Color[] colors =
                    {
                        Color.FromArgb(0xFF, 0xFF, 0x00, 0x00),
                        Color.FromArgb(0xFF, 0x00, 0x00, 0xFF),
                        Color.FromArgb(0xFF, 0x00, 0xFF, 0x00),
                        Color.FromArgb(0xFF, 0x00, 0x80, 0x80),
                        Color.FromArgb(0xFF, 0x80, 0x80, 0x00),
                        Color.FromArgb(0xFF, 0x80, 0x80, 0x80),
                        Color.FromArgb(0xFF, 0x00, 0x80, 0xFF),
                        Color.FromArgb(0xFF, 0x00, 0xFF, 0x80),
                        Color.FromArgb(0xFF, 0x80, 0x00, 0xFF),
                        Color.FromArgb(0xFF, 0x80, 0xFF, 0x00),
                        Color.FromArgb(0xFF, 0xFF, 0x00, 0x80),
                        Color.FromArgb(0xFF, 0xFF, 0x80, 0x00),
                        Color.FromArgb(0xFF, 0x40, 0x40, 0x40)
                    };
                    // Thickness is a struct, so each axis below gets a copy of its current Left
                    // and Right values.
                    Thickness thickness = new Thickness();

                    // For each slot, axis i and series i are created together and linked by the Id
                    // YAxis{i}. Both start hidden; visibility comes from the view or from the
                    // show-all rules near the end of Load.
                    for (int i = 0; i < slotX; i++)
                    {
                        // Only the first axis sits on the left, with a border on its right; every
                        // other axis is right-aligned with a border on its left.
                        if (i == 0)
                        {
                            thickness.Left = 0;
                            thickness.Right = 1;
                        }
                        else
                        {
                            thickness.Left = 1;
                            thickness.Right = 0;
                        }

                        // AutoRange.Never keeps each axis at the VisibleRange assigned later, so
                        // loading data does not rescale it.
                        NumericAxis axis = new NumericAxis()
                        {
                            AutoRange = AutoRange.Never,
                            AxisAlignment = i == 0 ? AxisAlignment.Left : AxisAlignment.Right,
                            DrawMajorBands = false,
                            Id = $"YAxis{i}",
                            BorderThickness = thickness,
                            BorderBrush = (Brush)customTheme["GridBorderBrush"],
                            Visibility = Visibility.Collapsed,
                        };
                        sciChartSurface.YAxes.Add(axis);

                        // Colours cycle through the 13-entry palette by slot index, so slot 13
                        // gets the same red as slot 0 unless a view overrides the stroke.
                        FastLineRenderableSeries series = new FastLineRenderableSeries()
                        {
                            YAxisId = $"YAxis{i}",
                            Stroke = colors[i % colors.Length],
                            AntiAliasing = true,
                            IsVisible = false,
                        };
                        sciChartSurface.RenderableSeries.Add(series);

                        // Each series gets its own tooltip template instance from
                        // CreateDataTemplate for the rollover cursor.
                        RolloverModifier.SetTooltipTemplate(series, CreateDataTemplate());
                    }

                    // iSignal counts plotted signals across all groups. It is both the axis/series
                    // index and, plus one, the slot index passed to Global.
                    int iSignal = 0;
                    // The whole storage file is read once, and every GetValues call below decodes
                    // its signal from this shared buffer.
                    var binaryFileData = File.ReadAllBytes(til.Groups[0].Signals[1].Raw.Storage.FileName);
                    var xValues = new double[2] {globalSignal.Offset , globalSignal.Offset + (globalSignal.Factor * (til.Groups[0].Signals[0].Iterator.ItemCount - 1))};
                    var xyDataSeriesValues = new XyDataSeries<double, double>();
                    xyDataSeriesValues.Append(xValues, xValues);

                    for (uint gi = 0; gi < til.Groups.Length; gi++)
                    {
                        var group = til.Groups[gi];

                        // X values for this group come from its signal 0 and have one entry per
                        // item; every signal in the group uses the same item count.
                        var xValue = new double[group.Signals[0].Iterator.ItemCount];
                        group.Signals[0].Raw.GetValues(ref binaryFileData, ref xValue);

                        // A reference signal's view scaling is applied to the X values of every
                        // group, so all curves share the X units shown on the axis. Identity
                        // scaling (factor 1, offset 0) skips the loop.
                        if (refSignalSlot >= 0)
                        {
                            if(viewItems[refSignalSlot].Factor != 1 || viewItems[refSignalSlot].Offset != 0)
                            {
                                var factor = viewItems[refSignalSlot].Factor;
                                var offset = viewItems[refSignalSlot].Offset;
                                for (int i = 0; i < xValue.Length; i++)
                                {
                                    xValue[i] = (factor * xValue[i]) + offset;
                                }
                            }
                        }

                        // gsi starts at 1 because signal 0 of each group supplies the X values.
                        for (var gsi = 1; gsi < group.Signals.Length; gsi++)
                        {
                            globalSignal = new Global.Signal();
                            if (viewItems == null) viewSlot = -1;
                            else
                            {
                                // A view item matches a signal only when group index, name and
                                // unit are all equal. Without a match viewSlot becomes -1 and the
                                // file's defaults are used.
                                for (viewSlot = 0; viewSlot < viewItems.Length; viewSlot++)
                                {
                                    if (viewItems[viewSlot].Info.GroupIndex == gi &&
                                        viewItems[viewSlot].Info.Signal.Name.Equals(group.Signals[gsi].Name) &&
                                        viewItems[viewSlot].Info.Signal.Unit.Equals(group.Signals[gsi].Unit))
                                        break;
                                }
                                if (viewSlot >= viewItems.Length)
                                    viewSlot = -1;
                            }

                            // Each signal gets its own copy of the group's X values, so a
                            // per-signal RefOffset shift does not move the other curves of the
                            // group.
                            var signalXValue = (double[])xValue.Clone();
                            var yValue = new double[group.Signals[0].Iterator.ItemCount];
                            group.Signals[gsi].Raw.GetValues(ref binaryFileData, ref yValue);

                            // A view item can shift this curve along X by RefOffset and rescale
                            // its Y values as factor·y + offset; each step runs only when it
                            // changes something.
                            if (viewSlot >= 0)
                            {
                                if (viewItems[viewSlot].RefOffset != 0)
                                {
                                    var offset = viewItems[viewSlot].RefOffset;
                                    for (int i = 0; i < signalXValue.Length; i++)
                                    {
                                        signalXValue[i] += offset;
                                    }
                                }
                                if (viewItems[viewSlot].Factor != 1 || viewItems[viewSlot].Offset != 0)
                                {
                                    var factor = viewItems[viewSlot].Factor;
                                    var offset = viewItems[viewSlot].Offset;
                                    for (int i = 0; i < yValue.Length; i++)
                                    {
                                        yValue[i] = (factor * yValue[i]) + offset;
                                    }
                                }
                            }

                            var xyDataSeries = new XyDataSeries<double, double>();
                            xyDataSeries.Append(signalXValue, yValue);
                            // The axis title is the name alone when the unit is blank, otherwise
                            // "name [unit]".
                            sciChartSurface.YAxes[iSignal].AxisTitle = string.IsNullOrWhiteSpace(group.Signals[gsi].Unit)
                                ? group.Signals[gsi].Name :
                                $"{group.Signals[gsi].Name} [{group.Signals[gsi].Unit}]";

                            // The file's ViewDefaults set the starting Y range; a matching view
                            // item overrides it just below.
                            sciChartSurface.YAxes[iSignal].VisibleRange = new DoubleRange(group.Signals[gsi].ViewDefaults.Min,
                                group.Signals[gsi].ViewDefaults.Max);

                            if (viewSlot >= 0)
                            {
                                var axis = (NumericAxis)sciChartSurface.YAxes[iSignal];
                                // The view's curve thickness maps to three stroke widths: 25 or
                                // less keeps the default, 26–35 gives 2, and above 35 gives 3. A
                                // view value of 30 therefore draws with thickness 2.
                                if (viewItems[viewSlot].CurveThickness > 25)
                                {
                                    if (viewItems[viewSlot].CurveThickness <= 35)
                                        sciChartSurface.RenderableSeries[iSignal].StrokeThickness = 2;
                                    else
                                        sciChartSurface.RenderableSeries[iSignal].StrokeThickness = 3;
                                }
                                // CurveColor holds red in its low byte, then green, then blue. A
                                // value of 0x00FF8000 gives R 0x00, G 0x80 and B 0xFF, a light
                                // blue.
                                sciChartSurface.RenderableSeries[iSignal].Stroke = Color.FromRgb((byte)(viewItems[viewSlot].CurveColor & 0xff), (byte)((viewItems[viewSlot].CurveColor >> 8) & 0xff), (byte)((viewItems[viewSlot].CurveColor >> 16) & 0xff));
                                axis.VisibleRange = new DoubleRange(viewItems[viewSlot].AxisMin, viewItems[viewSlot].AxisMax);
                            }

                            var signalName = viewSlot < 0 ? group.Signals[gsi].Name : viewItems[viewSlot].Name;
                            var signalUnit = viewSlot < 0 ? group.Signals[gsi].Unit : viewItems[viewSlot].Unit;
                            // Name and unit joined by a newline; the tooltip template and other
                            // code split SeriesName back into these two parts.
                            xyDataSeries.SeriesName = signalName + "\n" + signalUnit;

                            globalSignal.SignalGroup = gi;
                            globalSignal.SampleRate = group.SampleRate;
                            globalSignal.ViewIndex = viewSlot;
                            globalSignal.Name = signalName;
                            globalSignal.Unit = signalUnit;
                            // The same raw-then-view scaling composition as for signal 0, applied
                            // to this signal's Y values. Range0 and Range100 give the reset range
                            // used by the D key.
                            globalSignal.Factor = group.Signals[gsi].Raw.Factor;
                            globalSignal.Offset = group.Signals[gsi].Raw.Offset;
                            globalSignal.Range0 = group.Signals[gsi].ViewDefaults.Min;
                            globalSignal.Range100 = group.Signals[gsi].ViewDefaults.Max;
                            if (viewSlot >= 0)
                            {
                                globalSignal.Factor *= viewItems[viewSlot].Factor;
                                globalSignal.Offset = (viewItems[viewSlot].Factor * globalSignal.Offset) + viewItems[viewSlot].Offset;
                                globalSignal.Range0 = viewItems[viewSlot].AxisMin;
                                globalSignal.Range100 = viewItems[viewSlot].AxisMax;
                            }

                            // Min and Max are scanned from the decoded values, not the range,
                            // because the T key zooms to them. An empty group gets 0 for both so
                            // the range stays finite.
                            if (group.Signals[0].Iterator.ItemCount > 0)
                            {
                                globalSignal.Min = globalSignal.Max = yValue[0];

                                // The loop runs from the last index down to 1, because index 0
                                // already seeded Min and Max.
                                for (var i = yValue.Length; --i > 0;)
                                {
                                    var v = yValue[i];
                                    if (v < globalSignal.Min) globalSignal.Min = v;
                                    if (v > globalSignal.Max) globalSignal.Max = v;
                                }
                            }
                            else
                            {
                                globalSignal.Min = globalSignal.Max = 0;
                            }
                            globalSignal.Axis = sciChartSurface.XAxis;
                            // Linking the Global entry to RenderableSeries[iSignal] is what lets
                            // later handlers reach a slot's data from its signal index.
                            globalSignal.Series = sciChartSurface.RenderableSeries[iSignal];
                            Global.Signals.Add(globalSignal);
                            Global.SlotItemsValid = false;
                            Global.Slots.Add(new Global.SlotItem());
                            // View settings for visibility and axis position are applied by slot
                            // number, which is the series index plus one because slot 0 is the
                            // overview.
                            if (viewSlot >= 0)
                            {
                                Global.SetSeriesVisible(iSignal + 1, viewItems[viewSlot].IsCurveVisible);
                                Global.SetAxis(iSignal + 1, viewItems[viewSlot].AxisPosition);
                            }
                            // The data is attached last, and the post-increment moves iSignal to
                            // the next axis/series pair.
                            sciChartSurface.RenderableSeries[iSignal++].DataSeries = xyDataSeries;

                            if (iSignal == 0)
                            {
                                TaskbarProgress.SetState(Handle, TaskbarProgress.State.Normal);
                            }

                            // Taskbar progress shows plotted slots out of the total slot count.
                            TaskbarProgress.SetValue(Handle, iSignal, slotX);
                        }
                    }

                    TaskbarProgress.SetState(Handle, TaskbarProgress.State.Indeterminate);

                    // Global.UpdateAdditionals runs once all signals exist, before the cursor and
                    // slot values are refreshed.
                    Global.UpdateAdditionals();
                    // If the rollover modifier is still enabled from earlier use, the cursor
                    // handler runs again so the probe line and cursor position match the new data.
                    if (RolloverModifier.IsEnabled) // Initialize
                    {
                        Menu_OnCursor(null, null);
                    }
                    // Slot values are refreshed for X 0 with false, and the overview slot is
                    // selected.
                    Global.UpdateXValue(0, false);
                    listBox.SelectedIndex = 0;
                    sciChartSurface.XAxis.AxisTitle = til.Groups[0].Signals[0].Name + " [" + til.Groups[0].Signals[0].Unit + "]";
                    // The X axis starts at the full range of signal 0, including any
                    // reference-signal view scaling applied above.
                    sciChartSurface.XAxis.VisibleRange = new DoubleRange(Global.Signals[0].Range0, Global.Signals[0].Range100);

                    thickness.Right = 0;
                    thickness.Left = 0;
                    thickness.Bottom = 1;
                    thickness.Top = 1;
                    // The surface gets top and bottom borders only; the Y axes draw the side
                    // borders.
                    sciChartSurface.BorderThickness = thickness;

                    // One timestamp item per recording section of group 0, so timestamp strings
                    // can be found for any X position.
                    timestamps.Items = new Timestamps.Item[til.Groups[0].Time.Sections.Length];

                    // Without a reference signal the view transform is identity (factor 1, offset
                    // 0). Otherwise it is composed with the raw X scaling, as was done for signal
                    // 0.
                    double xViewFactor = refSignalSlot < 0 ? 1.0 : viewItems[refSignalSlot].Factor;
                    double xViewOffset = refSignalSlot < 0 ? 0.0 : viewItems[refSignalSlot].Offset;
                    var xFactor = til.Groups[0].Signals[0].Raw.Factor;
                    var xOffset = til.Groups[0].Signals[0].Raw.Offset;

                    // Example: raw factor 0.01, offset 0 and view factor 1000 give xFactor 10, so
                    // a section starting at sample 500 gets X = 5000.
                    if (xViewFactor != 1.0 || xViewOffset != 0.0)
                    {
                        xFactor *= xViewFactor;
                        xOffset = (xViewFactor * xOffset) + xViewOffset;
                    }

                    for (int i0 = 0; i0 < timestamps.Items.Length; i0++)
                    {
                        timestamps.Items[i0].Start = til.Groups[0].Time.Sections[i0].Start;
                        timestamps.Items[i0].X = (xFactor * til.Groups[0].Time.Sections[i0].SampleOffset) + xOffset;
                    }

                    // The view factor and offset are kept separately on Global.Timestamps because
                    // the marker X positions below apply them on top of the raw scaling.
                    Global.Timestamps = timestamps;
                    Global.Timestamps.xFactor = xViewFactor;
                    Global.Timestamps.xOffset = xViewOffset;

                    // Markers
                    var itemBrush = (Brush)customTheme["GridBorderBrush"];
                    // Each section start gets a thick vertical line below the chart. When the
                    // section has a start time, it also gets two rotated labels: one placed at the
                    // axis and one to the left of the line.
                    foreach (var section in til.Groups[0].Time.Sections)
                    {
                        // X1 takes the section's sample offset through the raw X scaling and then
                        // the view scaling, so the line lands where the curves place that sample.
                        VerticalLineAnnotation sectionLineAnnotation = new VerticalLineAnnotation
                        {
                            X1 = Global.Timestamps.xFactor * (til.Groups[0].Signals[0].Raw.Factor * section.SampleOffset + til.Groups[0].Signals[0].Raw.Offset) + Global.Timestamps.xOffset,
                            Stroke = itemBrush,
                            StrokeThickness = 2,
                            AnnotationCanvas = AnnotationCanvas.BelowChart,
                        };
                        if (section.Start.IsAvailable)
                        {
                            // Zero-padded year-month-day hour:minute:second built from the
                            // section's start fields.
                            var value = string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", section.Start.Year, section.Start.Month, section.Start.Day, section.Start.Hour, section.Start.Minute, section.Start.Second);
                            var annotationLabel = new AnnotationLabel()
                            {
                                Text = value,
                                Foreground = itemBrush,
                                RotationAngle = -90,
                                LabelPlacement = LabelPlacement.Axis
                            };
                            sectionLineAnnotation.AnnotationLabels.Add(annotationLabel);

                            annotationLabel = new AnnotationLabel()
                            {
                                Text = value,
                                Foreground = itemBrush,
                                RotationAngle = -90,
                                LabelPlacement = LabelPlacement.Left
                            };
                            sectionLineAnnotation.AnnotationLabels.Add(annotationLabel);
                        }
                        sciChartSurface.Annotations.Add(sectionLineAnnotation);
                    }

                    // With no view and at most four plotted signals, every curve is made visible
                    // through the overview slot 0.
                    if (viewItems == null && iSignal <= 4)
                    {
                        Global.SetSeriesVisible(0, true);
                    }

                    // Setting isLoaded here stops the MDF reader below from running for this file.
                    isLoaded = true;
                }
            }

            // -----------------------------------------------------------------
            // mdf
            // -----------------------------------------------------------------

            if (!isLoaded)
            {
                // Fallback reader for files the Til path did not load. Its settings come from the
                // ini: the time correction in minutes (default 60), the maximum text signal size
                // (default 40), and an optional comma-separated list of display names.
                using (var mdf = new Zendatia.Mdf4.Mdf4Reader())
                {
                    mdf.TimeCorrectionInMinutes = iniFile.ReadInt32("Settings", "TimeCorrectionInMinutes", 60);
                    mdf.MaxTextSignalSize = iniFile.ReadInt32("Settings", "MaxTextSignalSize", 40);
                    var displayNames = iniFile.Read("Settings", "DisplayNames", null);
                    if (!string.IsNullOrEmpty(displayNames))
                        mdf.DisplayNames = displayNames.Split(new char[] { ',' });

                    if (mdf.Load(loadFileName))
                    {
                        // Only the MDF3 and MDF4 formats are plotted. Views do not exist here, so
                        // viewNo becomes -1.
                        if (mdf.Format == Zendatia.Mdf4.Mdf4Reader.FormatType.Mdf3 ||
                            mdf.Format == Zendatia.Mdf4.Mdf4Reader.FormatType.Mdf4)
                        {
                            // mdf group
                            viewNo = -1;

                            // --- check available memory ----------------------------------------------------

                            const ulong memRsrv = 0x06400000;                           // memory reserve 100MB

                            fileInfo = new FileInfo(mdf.FileName);

                            requiredMemBlockSize = memRsrv;
                            requiredMemBlockSize += (ulong)fileInfo.Length;

                            // Same memory estimate as the Til path but without the time-section
                            // term; every signal of a group uses the group's SampleCount.
                            foreach (var group in mdf.Groups)
                            {
                                requiredMemBlockSize += (ulong)(22.4 * group.Signals.Length) * group.SampleCount;
                            }

                            if (!CheckAvailMemory(requiredMemBlockSize))
                            {
                                CloseFile();
                                return;
                            }

                            // slots
                            int iChannel;
                            int slotX = 0;
                            // MDF groups hold no separate X signal, so every signal becomes a
                            // slot.
                            foreach (var group in mdf.Groups)
                            {
                                slotX += group.Signals.Length;
                            }

                            // Sentinels that the first signal's minX/maxX replace; the shared X
                            // range is then widened as each signal is read.
                            double xMin = 1e99;
                            double xMax = -1e99;

                            // first signal zero
                            var globalSignal = new Global.Signal();
                            // Signal 0 stores the group's SampleRate as its Factor, with offset 0.
                            // Its range starts at the sentinels and is corrected after all signals
                            // are read.
                            globalSignal.SignalGroup = 0;
                            globalSignal.SampleRate = mdf.Groups[0].SampleRate;
                            globalSignal.Name = mdf.Groups[0].TimeSignalName;
                            globalSignal.Unit = mdf.Groups[0].TimeSignalUnit;
                            globalSignal.Factor = mdf.Groups[0].SampleRate;
                            globalSignal.Offset = 0;
                            globalSignal.Range0 = xMin;
                            globalSignal.Range100 = xMax;
                            globalSignal.Min = globalSignal.Range0;
                            globalSignal.Max = globalSignal.Range100;
                            globalSignal.ViewIndex = -1;

                            globalSignal.Axis = sciChartSurface.XAxis;
                            globalSignal.Series = null;

                            Global.Signals.Add(globalSignal);
                            Global.SlotItemsValid = false;
                            Global.Slots.Add(new Global.SlotItem());
                            DataContext = Global.Slots;

                            // renderableseries
                            Color[] colors =
                            {
                            Color.FromArgb(0xFF, 0xFF, 0x00, 0x00),
                            Color.FromArgb(0xFF, 0x00, 0x00, 0xFF),
                            Color.FromArgb(0xFF, 0x00, 0xFF, 0x00),
                            Color.FromArgb(0xFF, 0x00, 0x80, 0x80),
                            Color.FromArgb(0xFF, 0x80, 0x80, 0x00),
                            Color.FromArgb(0xFF, 0x80, 0x80, 0x80),
                            Color.FromArgb(0xFF, 0x00, 0x80, 0xFF),
                            Color.FromArgb(0xFF, 0x00, 0xFF, 0x80),
                            Color.FromArgb(0xFF, 0x80, 0x00, 0xFF),
                            Color.FromArgb(0xFF, 0x80, 0xFF, 0x00),
                            Color.FromArgb(0xFF, 0xFF, 0x00, 0x80),
                            Color.FromArgb(0xFF, 0xFF, 0x80, 0x00),
                            Color.FromArgb(0xFF, 0x40, 0x40, 0x40)
                        };
                            Thickness thickness = new Thickness();

                            // Axis and series creation matches the Til path, including left/right
                            // alignment and colour cycling.
                            for (iChannel = 0; iChannel < slotX; iChannel++)
                            {
                                if (iChannel == 0)
                                {
                                    thickness.Left = 0;
                                    thickness.Right = 1;
                                }
                                else
                                {
                                    thickness.Left = 1;
                                    thickness.Right = 0;
                                }

                                NumericAxis axis = new NumericAxis()
                                {
                                    AutoRange = AutoRange.Never,
                                    AxisAlignment = iChannel == 0 ? AxisAlignment.Left : AxisAlignment.Right,
                                    DrawMajorBands = false,
                                    Id = $"YAxis{iChannel}",
                                    BorderThickness = thickness,
                                    BorderBrush = (Brush)customTheme["GridBorderBrush"],
                                    Visibility = Visibility.Collapsed,
                                };
                                sciChartSurface.YAxes.Add(axis);

                                FastLineRenderableSeries series = new FastLineRenderableSeries()
                                {
                                    YAxisId = $"YAxis{iChannel}",
                                    Stroke = colors[iChannel % colors.Length],
                                    AntiAliasing = true,
                                    IsVisible = false,
                                };
                                sciChartSurface.RenderableSeries.Add(series);

                                RolloverModifier.SetTooltipTemplate(series, CreateDataTemplate());
                            }

                            // channels parsing, assign and create RenderableSeries
                            iChannel = 0;

                            // Set again before filling data, because the Global calls in the loop
                            // use this reference.
                            Global.SciChartSurface = sciChartSurface;
                            for (uint iGroup = 0; iGroup < mdf.Groups.Length; iGroup++)
                            {
                                var group = mdf.Groups[iGroup];
                                int signalChannels = group.Signals.Length;

                                for (int iSignal = 0; iSignal < signalChannels; iSignal++)
                                {
                                    globalSignal = new Global.Signal();

                                    var signal = group.Signals[iSignal];
                                    // If any signal fails to deliver data, Load returns at once
                                    // and isLoaded stays false for this attempt.
                                    if (!signal.GetData(out double[] pointsX, out double[] pointsY, out double minX, out double maxX, out double minY, out double maxY))
                                        return;
                                    if (minX < xMin) xMin = minX;
                                    if (maxX > xMax) xMax = maxX;

                                    XyDataSeries<double, double> xyDataSeries = new XyDataSeries<double, double>();
                                    xyDataSeries.Append(pointsX, pointsY);

                                    // UseShortNames (default 1) chooses the short channel name. A
                                    // non-empty display name from the DisplayNames setting
                                    // replaces either one.
                                    string signalName = iniFile.ReadInt32("Settings", "UseShortNames", 1) != 0 ? signal.ShortName : signal.Name;
                                    if (!string.IsNullOrEmpty(signal.DisplayName))
                                        signalName = signal.DisplayName;
                                    // The unit falls back to CommentUnit, then to an empty string,
                                    // so it is never null when titles and SeriesName are built.
                                    string signalUnit = signal.Unit != null && signal.Unit.Length != 0 ? signal.Unit : (signal.CommentUnit != null ? signal.CommentUnit : "");
                                    // The tooltip text is the full channel name, prefixed by the
                                    // source path and followed by a blank line and the channel
                                    // comment when those exist.
                                    string signalComment = signal.Name != null ? signal.Name : "";
                                    if (!string.IsNullOrEmpty(signal.ChannelSiPath))
                                        signalComment = signal.ChannelSiPath + ": " + signalComment;
                                    if (!string.IsNullOrEmpty(signal.Comment))
                                        signalComment += "\n\n" + signal.Comment;

                                    sciChartSurface.YAxes[iChannel].AxisTitle = string.IsNullOrWhiteSpace(signalUnit)
                                        ? signalName : $"{signalName} [{signalUnit}]";
                                    sciChartSurface.YAxes[iChannel].VisibleRange = new DoubleRange(minY, maxY);
                                    xyDataSeries.SeriesName = signalName + "\n" + signalUnit;

                                    globalSignal.SignalGroup = iGroup;
                                    globalSignal.SampleRate = group.SampleRate;
                                    globalSignal.ViewIndex = -1;
                                    globalSignal.Name = signalName;
                                    globalSignal.Unit = signalUnit;
                                    globalSignal.Enum = signal.Enum;
                                    globalSignal.ToolTip = signalComment;
                                    globalSignal.Comment = signal.Name;
                                    globalSignal.AdditionalComment = signal.Comment;
                                    // A factor of 0 is replaced by the identity scaling (factor 1,
                                    // offset 0).
                                    globalSignal.Factor = signal.Factor != 0 ? signal.Factor : 1;
                                    globalSignal.Offset = signal.Factor != 0 ? signal.Offset : 0;
                                    // For MDF signals both the reset range and Min/Max are the
                                    // data extremes returned by GetData.
                                    globalSignal.Range0 = minY;
                                    globalSignal.Range100 = maxY;
                                    globalSignal.Min = minY;
                                    globalSignal.Max = maxY;
                                    globalSignal.Axis = sciChartSurface.XAxis;
                                    globalSignal.Series = sciChartSurface.RenderableSeries[iChannel];
                                    Global.Signals.Add(globalSignal);
                                    Global.SlotItemsValid = false;
                                    Global.Slots.Add(new Global.SlotItem());

                                    // The series index advances after each signal, so the next
                                    // channel uses the next axis/series pair.
                                    sciChartSurface.RenderableSeries[iChannel++].DataSeries = xyDataSeries;

                                    if (iChannel == 0)
                                    {
                                        TaskbarProgress.SetState(Handle, TaskbarProgress.State.Normal);
                                    }

                                    TaskbarProgress.SetValue(Handle, iChannel, slotX);
                                }
                            }

                            TaskbarProgress.SetState(Handle, TaskbarProgress.State.Indeterminate);

                            Global.UpdateAdditionals();
                            if (RolloverModifier.IsEnabled) // Initialize
                            {
                                Menu_OnCursor(null, null);
                            }
                            Global.UpdateXValue(0, false);
                            listBox.SelectedIndex = 0;
                            // Signal 0 is read, given the X extremes found across all channels,
                            // and stored back into the list, so the D and T keys reset to the full
                            // data span.
                            globalSignal = Global.Signals[0];
                            globalSignal.Min = xMin;
                            globalSignal.Range0 = xMin;
                            globalSignal.Max = xMax;
                            globalSignal.Range100 = xMax;
                            Global.Signals[0] = globalSignal;
                            sciChartSurface.XAxis.AxisTitle = mdf.Groups[0].TimeSignalName + " [" + mdf.Groups[0].TimeSignalUnit + "]";
                            sciChartSurface.XAxis.VisibleRange = new DoubleRange(xMin, xMax);

                            thickness.Right = 0;
                            thickness.Left = 0;
                            thickness.Bottom = 1;
                            thickness.Top = 1;
                            sciChartSurface.BorderThickness = thickness;

                            // MDF files have a single timestamp, built from the file time, with
                            // identity X scaling.
                            timestamps.Items = new Timestamps.Item[1];
                            timestamps.Items[0].Start = new Zendatia.Til.Til.Timestamp(mdf.FileTime);
                            timestamps.xFactor = 1;
                            timestamps.xOffset = 0;
                            Global.Timestamps = timestamps;

                            isLoaded = true;

                            // Slots are sorted unless the ini sets UnsortedSignals to a non-zero
                            // value.
                            if (iniFile.ReadInt32("Settings", "UnsortedSignals", 0) == 0)
                            {
                                SortSlots();
                            }
                        }
                    }
                }
            }

            // -----------------------------------------------------------------
            //
            // -----------------------------------------------------------------

            if (isLoaded)
            {
                // DeleteOnLoad holds a regular expression matched against each plotted signal
                // name; slot indices of matching signals are collected and removed in one
                // DeleteSlots call.
                string deleteOnLoad = iniFile.Read("Settings", "DeleteOnLoad", null);
                if (deleteOnLoad != null)
                {
                    Regex regex = new Regex(deleteOnLoad);
                    List<int> deleteSignalSlots = new List<int>();
                    // Starts at 1 so the X signal is never a candidate.
                    for (int i = 1; i < Global.Signals.Count; i++)
                    {
                        var match = regex.Match(Global.Signals[i].Name);
                        // Groups.Count above 1 needs a capturing group in the pattern, so a
                        // pattern without parentheses removes nothing.
                        if (match.Groups.Count > 1)
                        {
                            deleteSignalSlots.Add(Global.GetSlotIndexBySignal(i));
                        }
                    }
                    if (deleteSignalSlots.Count != 0)
                    {
                        // noDispatcher is true so the height timer is not started here; the code
                        // below enables it once at the end.
                        DeleteSlots(deleteSignalSlots.ToArray(), true);
                    }
                }

                // Fewer than five slots including the overview, or ViewAll set in the ini, makes
                // every curve visible.
                if (Global.Slots.Count <= 5 || iniFile.ReadInt32("Settings", "ViewAll", 0) != 0)
                {
                    Global.SetSeriesVisible(0, true);
                }

                // An existing height timer is enabled so the list-box height is re-fitted once the
                // new slots are laid out.
                if (Global.dispatcherTimer != null)
                {
                    Global.dispatcherTimer.IsEnabled = true;
                }
            }
            else
            {
                // When neither reader succeeded, the axes made visible at the start are hidden
                // again.
                Global.SetAxisVisible(-1, false);
            }
        }

        /// <summary>
        /// Wait-cursor helper. SetBusyState sets Mouse.OverrideCursor and starts a zero-interval
        /// timer at ApplicationIdle priority; when that timer ticks after the queued work is done,
        /// the cursor is cleared, the taskbar progress is removed and the timer stops.
        /// </summary>
        public static class UiServices
        {
            /// <summary>
            /// Stores the window handle so the idle callback can reset that window's taskbar
            /// progress, then switches to busy.
            /// </summary>
            public static void SetBusyState(IntPtr handle)
            {
                Handle = handle;
                SetBusyState(true);
            }

            private static IntPtr Handle;
            private static bool IsBusy;

            /// <summary>
            /// A call with the current state does nothing, so repeated busy requests during one
            /// operation create only one timer.
            /// </summary>
            private static void SetBusyState(bool busy)
            {
                if (busy != IsBusy)
                {
                    IsBusy = busy;
                    Mouse.OverrideCursor = busy ? Cursors.Wait : null;

                    if (IsBusy)
                    {
                        // The constructor that takes a callback starts the timer immediately; no
                        // reference is kept, and the timer stops itself in dispatcherTimer_Tick.
                        new DispatcherTimer(TimeSpan.FromSeconds(0), DispatcherPriority.ApplicationIdle, dispatcherTimer_Tick, Application.Current.Dispatcher);
                    }
                    else
                    {
                        TaskbarProgress.SetState(Handle, TaskbarProgress.State.NoProgress);
                    }
                }
            }

            /// <summary>
            /// Runs once the dispatcher is idle. It clears the busy state and stops the timer that
            /// raised the tick.
            /// </summary>
            private static void dispatcherTimer_Tick(object sender, EventArgs e)
            {
                DispatcherTimer timer = sender as DispatcherTimer;
                if (timer != null)
                {
                    SetBusyState(false);
                    timer.Stop();
                }
            }
        }

        /// <summary>
        /// Opens a file by resetting the window, showing indeterminate taskbar progress and the
        /// wait cursor, and running Load with surface updates suspended. The return value reports
        /// whether either reader loaded the file.
        /// </summary>
        public bool OpenFile(string fName)
        {
            CloseFile();

            // Progress is indeterminate until Load reaches the per-signal loop.
            TaskbarProgress.SetState(Handle, TaskbarProgress.State.Indeterminate);

            loadFileName = fName;
            fileName = loadFileName;
            Title = Properties.Resources.AppTitle + " - [" + loadFileName + "]";

            // Busy state is set before the suspended block, so the wait cursor shows for the whole
            // load and clears once the dispatcher is idle.
            UiServices.SetBusyState(Handle);
            using (sciChartSurface.SuspendUpdates())
            {
                Load();
            }
            return isLoaded;
        }

        /// <summary>
        /// Exports the chart to an image file. Only .png and .xps extensions, compared without
        /// regard to case, produce a file; any other extension chosen in the dialog writes nothing.
        /// </summary>
        private void Menu_OnExportClick(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = Properties.Resources.AppSfdTitle,
                Filter = Properties.Resources.AppSfdFilter,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                FileName = "*.*"
            };

            var res = saveFileDialog.ShowDialog();
            if (res == true)
            {
                // The third argument false is passed to ExportToFile for both formats.
                if (string.Equals(Path.GetExtension(saveFileDialog.FileName), ".png", StringComparison.InvariantCultureIgnoreCase))
                {
                    sciChartSurface.ExportToFile(saveFileDialog.FileName, SciChart.Core.ExportType.Png, false);
                }
                else if (string.Equals(Path.GetExtension(saveFileDialog.FileName), ".xps", StringComparison.InvariantCultureIgnoreCase))
                {
                    sciChartSurface.ExportToFile(saveFileDialog.FileName, SciChart.Core.ExportType.Xps, false);
                }
            }
        }

        private void Menu_OnPrintClick(object sender, RoutedEventArgs e)
        {
            sciChartSurface.Print();
        }

        /// <summary>
        /// Opens a file through a dialog. The starting folder is the measurement directory from
        /// Weltetix when one is set, and the stored path from the ini wins when UseStoredPath is
        /// on.
        /// </summary>
        private void Menu_OnOpenClick(object sender, RoutedEventArgs e)
        {
            bool useStoredPath = iniFile.ReadInt32("Settings", "UseStoredPath", 0) != 0;
            string storedPath = iniFile.Read("Settings", "StoredPath", null);

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Properties.Resources.AppOfdTitle,
                Filter = Properties.Resources.AppOfdFilter,
                FilterIndex = 0
            };
            string directoryName = Weltetix.WeltetixMeasurementDirectoryName;
            if (!string.IsNullOrEmpty(directoryName))
                openFileDialog.InitialDirectory = directoryName;
            // Placed after the directory check so the stored path overrides it.
            if (useStoredPath && !string.IsNullOrWhiteSpace(storedPath))
                openFileDialog.InitialDirectory = storedPath;

            if (openFileDialog.ShowDialog() == true)
            {
                string dirName = Path.GetDirectoryName(openFileDialog.FileName);
                // The chosen folder is written back when UseStoredPath is on or when it differs
                // from the stored value.
                if (useStoredPath || storedPath != dirName)
                    iniFile.Write("Settings", "StoredPath", dirName);

                OpenFile(openFileDialog.FileName);
            }
        }

        private void Menu_OnCloseClick(object sender, RoutedEventArgs e)
        {
            CloseFile();
        }

        /// <summary>
        /// The legend can only be shown while a file is loaded; otherwise the menu check is undone.
        /// </summary>
        private void Menu_OnLegend(object sender, RoutedEventArgs e)
        {
            if (!isLoaded)
            {
                Legend.IsChecked = false;
                return;
            }
            legendModifier.ShowLegend = Legend.IsChecked;
        }

        /// <summary>
        /// Runs an FFT over the selected signal's samples inside the visible X range and opens the
        /// result in a new Window1. The overview slot (index 0) and an empty selection do nothing.
        /// </summary>
        private void Menu_OnFft(object sender, RoutedEventArgs e)
        {
            if (!isLoaded) return;

            int index = Global.ListBox.SelectedIndex;
            if (index <= 0) return;
            index = Global.GetSignalIndexBySlot(index);

            Global.Signal signal = Global.Signals[index];
            // RoundDown/RoundUp widen the index range to include the samples at or just outside
            // both visible edges.
            IndexRange indexRange = signal.Series.DataSeries.GetIndicesRange(Global.XAxis.VisibleRange, SearchMode.RoundDown, SearchMode.RoundUp);
            int length = indexRange.Max - indexRange.Min + 1;
            // An odd count drops its last sample; indices 10..20 give 11 samples, which become 10.
            // Fewer than two samples abort.
            length -= length % 2; // cut if odd numbers
            if (length < 2)
                return;

            UiServices.SetBusyState(Handle);
            var real = new double[length];
            var imaginary = new double[length];
            for (int i = 0; i < length; i++)
            {
                real[i] = (double)signal.Series.DataSeries.YValues[indexRange.Min + i];
            }

            try
            {
                // The transform works in place on the two arrays. With MathNet's AsymmetricScaling
                // the forward direction is not scaled. Any exception is shown as a message box,
                // and no window opens.
                Fourier.Forward(real, imaginary, FourierOptions.AsymmetricScaling);
            }
            catch
            {
                MessageBox.Show(Properties.Resources.ErrFft,
                    Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // The title shows the signal name and the sample count actually transformed.
            Window1 win = new Window1()
            {
                Title = "FFT(" + signal.Name + "), N=" + length.ToString()
            };
            win.Init(this, real, imaginary, signal.SampleRate, signal.Name, signal.Unit);
            win.Show();
        }

        /// <summary>
        /// Adds a text annotation only if no existing text annotation has the same text, X1 and Y1.
        /// The return value tells ExtremaSet whether to add the matching dashed line, so repeated
        /// extrema requests do not stack markers.
        /// </summary>
        bool AddUniqueAnnotation(TextAnnotation annotation)
        {
            TextAnnotation a;

            for (int i = 0; i < sciChartSurface.Annotations.Count; i++)
            {
                if (sciChartSurface.Annotations[i] is TextAnnotation)
                {
                    a = (TextAnnotation)sciChartSurface.Annotations[i];
                    // X1 and Y1 are object-typed, so both sides are cast to double for a value
                    // comparison.
                    if (a.Text == annotation.Text && (double)a.X1 == (double)annotation.X1 && (double)a.Y1 == (double)annotation.Y1)
                    {
                        return false;
                    }
                }
            }
            sciChartSurface.Annotations.Add(annotation);
            return true;
        }

        /// <summary>
        /// Choices for ExtremaSet. None clears the extrema markers; Min, Max and MinMax search the
        /// visible range of the selected signal.
        /// </summary>
        private enum ExtremaKind
        {
            None,
            Min,
            Max,
            MinMax,
        }

        /// <summary>
        /// Adds markers for the smallest and/or largest value of the selected visible signal in the
        /// visible X range, or with None removes all such markers. Each marker is a text label plus
        /// a dashed vertical line of thickness 1.
        /// </summary>
        private void ExtremaSet(ExtremaKind kind)
        {
            if (!isLoaded)
                return;

            if(kind == ExtremaKind.None)
            {
                UiServices.SetBusyState(Handle);
                // Removes every text annotation and every vertical line of thickness 1. Section
                // lines and cursor lines use thickness 2 and stay. RemoveAt(i--) keeps the index
                // on the element that moved down.
                for (int i = 0; i < sciChartSurface.Annotations.Count; i++)
                {
                    if (sciChartSurface.Annotations[i] is TextAnnotation)
                    {
                        sciChartSurface.Annotations.RemoveAt(i--);
                    }
                    else if ((sciChartSurface.Annotations[i] is VerticalLineAnnotation) &&
                        ((VerticalLineAnnotation)sciChartSurface.Annotations[i]).StrokeThickness == 1)
                    {
                        sciChartSurface.Annotations.RemoveAt(i--);
                    }
                }
            }
            else
            {
                int index;

                index = Global.ListBox.SelectedIndex;
                if (index <= 0) return;
                index = Global.GetSignalIndexBySlot(index);
                // Series and axes are numbered one below their signal index, and a hidden curve
                // gets no markers.
                if (!sciChartSurface.RenderableSeries[index - 1].IsVisible)
                    return;

                var signal = Global.Signals[index];
                var indexRange = signal.Series.DataSeries.GetIndicesRange(Global.XAxis.VisibleRange, SearchMode.RoundDown, SearchMode.RoundUp);
                var length = indexRange.Max - indexRange.Min + 1;

                UiServices.SetBusyState(Handle);
                var pt = new Point();

                using (sciChartSurface.SuspendUpdates())
                {
                    if (kind == ExtremaKind.Max || kind == ExtremaKind.MinMax)
                    {
                        pt.X = (double)signal.Series.DataSeries.XValues[indexRange.Min];
                        pt.Y = (double)signal.Series.DataSeries.YValues[indexRange.Min];

                        // Strict comparison keeps the first sample on ties; values 3, 7, 7 mark
                        // the first 7.
                        for (int i = 1; i < length; i++)
                        {
                            var value = (double)signal.Series.DataSeries.YValues[indexRange.Min + i];
                            if (value > pt.Y)
                            {
                                pt.X = (double)signal.Series.DataSeries.XValues[indexRange.Min + i];
                                pt.Y = value;
                            }
                        }

                        // Text marker
                        var text = signal.Name + " = " + Global.DoubleString(pt.Y, Global.AddSignals[index].Precision);
                        // The unit is appended only when it is not blank; the value uses the
                        // signal's precision from Global.AddSignals.
                        if (!string.IsNullOrWhiteSpace(signal.Unit))
                            text += " " + signal.Unit;

                        // Anchored at its bottom centre so the text sits above the maximum, on the
                        // signal's own Y axis.
                        var textAnnotation = new TextAnnotation()
                        {
                            Text = text,
                            HorizontalAnchorPoint = HorizontalAnchorPoint.Center,
                            VerticalAnchorPoint = VerticalAnchorPoint.Bottom,
                            X1 = pt.X,
                            Y1 = pt.Y,
                            YAxisId = $"YAxis{index - 1}",
                        };
                        // The dashed line is added only with a new label, so a repeated press adds
                        // nothing.
                        if (AddUniqueAnnotation(textAnnotation))
                        {
                            var dashes = new DoubleCollection();
                            dashes.Add(5);
                            dashes.Add(5);
                            sciChartSurface.Annotations.Add(new VerticalLineAnnotation()
                            {
                                Stroke = (Brush)customTheme["GridBorderBrush"],
                                StrokeDashArray = dashes,
                                StrokeThickness = 1,
                                X1 = pt.X,
                                YAxisId = $"YAxis{index - 1}",
                            });
                        }
                    }

                    if (kind == ExtremaKind.Min || kind == ExtremaKind.MinMax)
                    {
                        pt.X = (double)signal.Series.DataSeries.XValues[indexRange.Min];
                        pt.Y = (double)signal.Series.DataSeries.YValues[indexRange.Min];

                        for (int i = 1; i < length; i++)
                        {
                            var value = (double)signal.Series.DataSeries.YValues[indexRange.Min + i];
                            if (value < pt.Y)
                            {
                                pt.X = (double)signal.Series.DataSeries.XValues[indexRange.Min + i];
                                pt.Y = value;
                            }
                        }

                        // Text marker
                        var text = signal.Name + " = " + Global.DoubleString(pt.Y, Global.AddSignals[index].Precision);
                        if (!string.IsNullOrWhiteSpace(signal.Unit))
                            text += " " + signal.Unit;

                        // Anchored at the top for minima, so the text hangs below the lowest
                        // point.
                        var textAnnotation = new TextAnnotation()
                        {
                            Text = text,
                            HorizontalAnchorPoint = HorizontalAnchorPoint.Center,
                            VerticalAnchorPoint = VerticalAnchorPoint.Top,
                            X1 = pt.X,
                            Y1 = pt.Y,
                            YAxisId = $"YAxis{index - 1}",
                        };
                        if (AddUniqueAnnotation(textAnnotation))
                        {
                            var dashes = new DoubleCollection();
                            dashes.Add(5);
                            dashes.Add(5);
                            sciChartSurface.Annotations.Add(new VerticalLineAnnotation()
                            {
                                Stroke = (Brush)customTheme["GridBorderBrush"],
                                StrokeDashArray = dashes,
                                StrokeThickness = 1,
                                X1 = pt.X,
                                YAxisId = $"YAxis{index - 1}",
                            });
                        }
                    }
                }
                // Forces an immediate repaint so the new markers show without waiting for the next
                // render pass.
                RedrawChart();
            }
        }

        /// <summary>
        /// Raises the render priority to Immediate for one invalidation, repaints the probe line,
        /// and restores the previous priority so normal rendering is unchanged afterwards.
        /// </summary>
        public void RedrawChart()
        {
            RenderPriority renderPriority = sciChartSurface.RenderPriority;
            sciChartSurface.RenderPriority = RenderPriority.Immediate;
            sciChartSurface.InvalidateElement();

            Global.ProbeLine.InvalidateVisual();

            sciChartSurface.RenderPriority = renderPriority;
        }

        /// <summary>
        /// Shows or hides the X axis together with its scrollbar.
        /// </summary>
        public void XAxisVisibility(bool visible)
        {
            XAxis.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            XAxis.Scrollbar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Fixed en-US culture so coordinates in the KML are written with a dot as decimal
        /// separator on any system locale.
        /// </summary>
        private static CultureInfo cultureInfo = new CultureInfo("en-US");

        // kml maker
        private void ExportGps()
        {
            // Builds a KML track from the visible range of an east/north coordinate pair and opens
            // it. template.kml is looked up beside the executable, then beside the Weltetix
            // executable when that is installed; without a template nothing happens.
            var fullName = Path.GetDirectoryName(new Uri(typeof(MainWindow).Assembly.CodeBase).LocalPath)
                + "\\template.kml";
            if (!File.Exists(fullName))
            {
                if (!Weltetix.IsInstalled) return;
                fullName = Path.GetDirectoryName(Weltetix.ExeFileName)
                    + "\\template.kml";
                if (!File.Exists(fullName)) return;
            }
            // The same template file serves as ini settings (marker names, Rate) and, after the
            // [Template] tag, as the KML body.
            IniFile templateSettings = new IniFile(fullName);
            var kmlTemplate = File.ReadAllBytes(fullName);
            var kml = Encoding.UTF8.GetString(kmlTemplate);
            // Text markers
            var index = kml.IndexOf("[Template]");
            // Without the [Template] tag the export stops.
            if (index < 0) return;
            // Skips the 10-character tag plus one more character, and one further character when
            // that is not '<'. For "[Template]\r\n<kml" this skips both \r and \n and starts at
            // '<'.
            index += 11;
            if (kml[index] != '<') index++;
            kml = kml.Substring(index);
            //
            // Gps Sensors
            //
            int numberX;
            int numberEast = -1;
            int numberNorth = -1;
            // Pairs each slot's signal with unit °E or °N with a later signal of the same group
            // whose precision differs by at most one and whose unit is the other one. The loop
            // ends with j == Signals.Count when there is no partner.
            for (int i = 0; i < Global.SignalBySlot.Count; i++)
            {
                numberX = Global.SignalBySlot[i];
                if (numberX > 0)
                {
                    if (Global.Signals[numberX].Unit == "°E" ||
                        Global.Signals[numberX].Unit == "°N")
                    {
                        int j;
                        for (j = numberX + 1; j < Global.Signals.Count; j++)
                        {
                            if (Global.Signals[numberX].SignalGroup == Global.Signals[j].SignalGroup &&
                                Math.Abs(Global.AddSignals[numberX].Precision - Global.AddSignals[j].Precision) <= 1)
                            {
                                if (Global.Signals[numberX].Unit == "°E")
                                {
                                    if (Global.Signals[j].Unit == "°N") break;
                                }
                                else if (Global.Signals[j].Unit == "°E")
                                {
                                    break;
                                }
                            }
                        }
                        if (j < Global.Signals.Count)
                        {
                            int east, north;
                            if (Global.Signals[numberX].Unit == "°E")
                            {
                                east = numberX;
                                north = j;
                            }
                            else
                            {
                                east = j;
                                north = numberX;
                            }
                            // The first pair found is kept. A later pair replaces it when its east
                            // sample rate is not higher and both its precisions are at least as
                            // high.
                            if (numberEast < 0)
                            {
                                // First East/North
                                numberEast = east;
                                numberNorth = north;
                            }
                            else if (Global.Signals[east].SampleRate <= Global.Signals[numberEast].SampleRate &&
                                Global.AddSignals[east].Precision >= Global.AddSignals[numberEast].Precision &&
                                Global.AddSignals[north].Precision >= Global.AddSignals[numberNorth].Precision)
                            {
                                // Current East/North is below last one -> replace with current
                                numberEast = east;
                                numberNorth = north;
                            }
                        }
                    }
                }
            }
            // No complete east/north pair means nothing is exported.
            if (numberEast < 0) return;
            var signalN = Global.Signals[numberNorth];
            var signalE = Global.Signals[numberEast];

            // Read view range
            IndexRange indexRange = signalN.Series.DataSeries.GetIndicesRange(Global.XAxis.VisibleRange, SearchMode.RoundDown, SearchMode.RoundUp);
            // Unlike the statistics code, this count leaves out the +1; it is later divided by the
            // decimation interval.
            int length = indexRange.Max - indexRange.Min;

            // cursor
            double eastStart = 0;
            double northStart = 0;
            double eastCursor = 0;
            double northCursor = 0;
            string sectionNameStart = null;
            string sectionNameEnd = null;
            string sectionDescStart = null;
            string sectionDescEnd = null;

            if (IsCursor)
            {
                // signal 0
                if (!IsDifferenceCursor)
                {
                    // For a single cursor, the marker name comes from the template's Cursor
                    // setting with * replaced by "name = unit" from the selected slot text, or
                    // "Marker" when that text does not split into two lines.
                    sectionNameStart = templateSettings.Read("Settings", "Cursor", "*");
                    var items = listBox.Items[listBox.SelectedIndex].ToString().Split(new[] { '\n' });
                    var text = items.Length == 2 ? items[0] + " = " + items[1] : "Marker";
                    sectionNameStart = sectionNameStart.Replace("*", text);

                    sectionDescStart = "";
                    // The nearest sample to the cursor gives the marker's timestamp and
                    // coordinates. Coordinates stay 0 when no index is found, and zero coordinates
                    // skip the marker further down.
                    var index0 = signalN.Series.DataSeries.XValues.FindIndex(true, Global.XCursor, SearchMode.Nearest);
                    if (index0 >= 0)
                    {
                        sectionDescStart = Global.Timestamps.GetTimestampString((double)signalN.Series.DataSeries.XValues[index0]);
                        // MarkerString takes north first.
                        eastStart = (double)signalE.Series.DataSeries.YValues[index0];
                        northStart = (double)signalN.Series.DataSeries.YValues[index0];
                    }
                }
                else
                {
                    // For a difference cursor, X0 and XCursor give the section begin and end
                    // markers, each with its own name setting and timestamp.
                    sectionNameStart = templateSettings.Read("Settings", "SectionBegin", "Begin of Section");
                    sectionNameEnd = templateSettings.Read("Settings", "SectionEnd", "End of Section");

                    sectionDescEnd = sectionDescStart = "";
                    var index0 = signalN.Series.DataSeries.XValues.FindIndex(true, Global.X0, SearchMode.Nearest);
                    if (index0 >= 0)
                    {
                        sectionDescStart = Global.Timestamps.GetTimestampString((double)signalN.Series.DataSeries.XValues[index0]);
                        eastStart = (double)signalE.Series.DataSeries.YValues[index0];
                        northStart = (double)signalN.Series.DataSeries.YValues[index0];
                    }
                    var index1 = signalN.Series.DataSeries.XValues.FindIndex(true, Global.XCursor, SearchMode.Nearest);
                    if (index1 >= 0)
                    {
                        sectionDescEnd = Global.Timestamps.GetTimestampString((double)signalN.Series.DataSeries.XValues[index1]);
                        eastCursor = (double)signalE.Series.DataSeries.YValues[index1];
                        northCursor = (double)signalN.Series.DataSeries.YValues[index1];
                    }
                }
            }

            // normal e/n export
            var xRate = templateSettings.ReadDouble("Settings", "Rate", 1);
            // The template's Rate divided by the north signal's SampleRate gives the decimation
            // step, at least 1. Rate 1 with SampleRate 0.1 takes every 10th sample; Rate 1 with
            // SampleRate 2 takes every sample.
            var xInterval = (int)Math.Floor(xRate / signalN.SampleRate);
            if (xInterval < 1) xInterval = 1;
            length /= xInterval;
            // Two or fewer decimated points make no track.
            if (length <= 2) return;
            var e = new double[length];
            var n = new double[length];
            var startValue = templateSettings.Read("Settings", "Begin", "Begin");
            var endValue = templateSettings.Read("Settings", "End", "End");

            // Begin and end markers are named with the timestamps at the edges of the visible
            // index range.
            var startName = Global.Timestamps.GetTimestampString((double)signalN.Series.DataSeries.XValues[indexRange.Min]);
            var endName = Global.Timestamps.GetTimestampString((double)signalN.Series.DataSeries.XValues[indexRange.Max]);
            for (int i0 = 0; i0 < length; i0++)
            {
                // Samples are taken every xInterval indices starting at the first visible index.
                e[i0] = (double)signalE.Series.DataSeries.YValues[indexRange.Min + i0 * xInterval];
                n[i0] = (double)signalN.Series.DataSeries.YValues[indexRange.Min + i0 * xInterval];
            }

            for (int i0 = 0; i0 < length; i0++)
            {
                // Drops a point that repeats the previous one, or that is exactly 0,0, by shifting
                // the rest down one place. i0-- re-checks the element that moved in, so runs of
                // duplicates all go.
                if (i0 > 0 && e[i0] == e[i0 - 1] && n[i0] == n[i0 - 1] || e[i0] == 0 && n[i0] == 0)
                {
                    length--;
                    for (int i1 = i0; i1 < length; i1++)
                    {
                        e[i1] = e[i1 + 1];
                        n[i1] = n[i1 + 1];
                    }
                    i0--;
                }
            }
            if (length == 0) return;

            // After removals the arrays are cut to the remaining count, which EastNorthString and
            // the end marker rely on.
            if (length < e.Length)
            {
                var _e = new double[length];
                var _n = new double[length];
                for (int i = 0; i < length; i++)
                {
                    _e[i] = e[i];
                    _n[i] = n[i];
                }
                e = _e;
                n = _n;
            }

            // Markers are written in order: begin, cursor or section markers, then end.
            // MarkerString takes north before east.
            var markers = MarkerString(n[0], e[0], "#pnt-begin", startValue, startName);
            if (IsCursor)
            {
                // cursor
                if (!IsDifferenceCursor)
                {
                    // signal 0
                    if (northStart != 0 || eastStart != 0)
                    {
                        markers += MarkerString(northStart, eastStart, "#pnt-cur", sectionNameStart, sectionDescStart);
                    }
                }
                else
                {
                    // signal 0
                    if (northStart != 0 || eastStart != 0)
                    {
                        markers += MarkerString(northStart, eastStart, "#pnt-sec-begin", sectionNameStart, sectionDescStart);
                    }
                    if (northCursor != 0 || eastCursor != 0)
                    {
                        markers += MarkerString(northCursor, eastCursor, "#pnt-sec-end", sectionNameEnd, sectionDescEnd);
                    }
                }
            }
            markers += MarkerString(n[length - 1], e[length - 1], "#pnt-end", endValue, endName);

            // Template placeholders are filled in. The file name and the marker texts are
            // XML-escaped; the coordinates are plain numbers.
            var newkml = kml.Replace("%KMLNAME%", "WELTETIX");
            var tmsName = Path.GetFileNameWithoutExtension(fileName);
            newkml = newkml.Replace("%TMSNAME%", SecurityElement.Escape(tmsName));
            newkml = newkml.Replace("%COORDINATES%", EastNorthString(0, e, n, length));
            newkml = newkml.Replace("%MARKERS%", markers);

            var fileData = Encoding.UTF8.GetBytes(newkml);
            string path = null;

            // Output goes to the data directory from the registry when Weltetix is installed,
            // otherwise to the temp folder, where it is remembered for deletion on unload.
            if (Weltetix.IsInstalled)
            {
                path = Weltetix.GetRegDirectoryName("Data") + "\\weltetix.kml";
            }
            else
            {
                path = tempKmlFileName = Path.GetTempPath() + "\\weltetix.kml";
            }
            // Process.Start with a file path hands the file to the shell, which opens it with the
            // program associated with .kml.
            File.WriteAllBytes(path, fileData);
            Process.Start(path);
        }

        /// <summary>
        /// Writes n points as newline-prefixed "east,north" pairs with six decimals in en-US
        /// format, matching KML's longitude,latitude order. east 8.5 and north 48.1 give
        /// "\n8.500000,48.100000".
        /// </summary>
        private static string EastNorthString(int offset, double[] ee, double[] nn, int n)
        {
            string result = "";

            for (int i = 0; i < n; i++)
                result += string.Format(cultureInfo, "\n{0:F6},{1:F6}",
                    ee[offset + i], nn[offset + i]);

            return result;
        }

        /// <summary>
        /// Builds one KML Placemark with an escaped name and description, a style reference id and
        /// a single point. The parameters take north first, while the coordinates are written east
        /// first through EastNorthString.
        /// </summary>
        private static string MarkerString(double nn, double ee, string id, string name, string desc)
        {
            var n = new double[1] { nn };
            var e = new double[1] { ee };

            return "<Placemark>\n" +
            "<name>" + SecurityElement.Escape(name) + "</name>\n" +
            "<description>" + SecurityElement.Escape(desc) + "</description>\n" +
            "<styleUrl>" + id + "</styleUrl>\n" +
            "<Point>\n" +
            "<coordinates>" + EastNorthString(0, e, n, 1) + "\n" +
            "</coordinates>\n" +
            "</Point>\n" +
            "</Placemark>\n";
        }

        /// <summary>
        /// Shows statistics for the selected signal over the visible X range: min, max, mean, mean
        /// of non-zero values, counts, standard deviation, mean absolute deviation, and a
        /// least-squares line against X. The overview slot and an empty selection do nothing.
        /// </summary>
        private void DisplayStatistics()
        {
            if (!isLoaded)
                return;

            int index = Global.ListBox.SelectedIndex;
            if (index <= 0) return;
            index = Global.GetSignalIndexBySlot(index);

            var signal = Global.Signals[index];

            IndexRange indexRange = signal.Series.DataSeries.GetIndicesRange(Global.XAxis.VisibleRange, SearchMode.RoundDown, SearchMode.RoundUp);
            var length = indexRange.Max - indexRange.Min + 1;

            UiServices.SetBusyState(Handle);

            double minimum = 1e99;
            double maximum = -1e99;
            double sum = 0;
            double sumX = 0;
            uint countNotZero = 0;
            // The first pass collects extremes, the sums of Y and X, and the count of non-zero
            // samples; the means from it are needed before the second pass.
            for (int i = 0; i < length; i++)
            {
                var x = (double)signal.Series.DataSeries.XValues[indexRange.Min + i];
                var y = (double)signal.Series.DataSeries.YValues[indexRange.Min + i];

                // min, max
                if (y < minimum) minimum = y;
                if (y > maximum) maximum = y;

                // Avg
                sum += y;
                sumX += x;

                // number of elements not zero
                if (y != 0) countNotZero++;
            }

            // average
            double average = sum / length;
            // The mean X is the centre point for the regression sums.
            double averageX = sumX / length;

            double lrsum1 = 0;
            double lrsum2 = 0;
            double lrsumx = 0;

            double pnSum = 0;
            for (int i = 0; i < length; i++)
            {
                var x = (double)signal.Series.DataSeries.XValues[indexRange.Min + i];
                var y = (double)signal.Series.DataSeries.YValues[indexRange.Min + i];

                // Sk
                var d = y - average;
                // lrsum1 sums squared deviations for the standard deviation. pnSum sums | |y| −
                // |mean| |, which differs from the usual absolute deviation when signs mix.
                lrsum1 += d * d;
                d = Math.Abs(y) - Math.Abs(average);
                pnSum += Math.Abs(d);

                // Lr
                d = (x - averageX) * (y - average);
                lrsumx += d;
                d = x - averageX;
                lrsum2 += d * d;
            }

            // standard deviation
            var sd = length <= 1 ? 0 : Math.Sqrt(lrsum1 / (length - 1));
            // absolute deviation
            var pn = pnSum / length;

            // linear regression
            double b = Math.Abs(lrsum2) > 1e-12 ? lrsumx / lrsum2 : 0;
            // b is the slope Σ(dx·dy)/Σdx², or 0 when X barely varies, and a is the intercept. In
            // the message the slope is printed as "a" with unit per X unit and the intercept as
            // "b". For points (0,1),(1,3),(2,5) the slope is 2 and the intercept 1.
            double a = average - b * averageX;
            int precision = Global.AddSignals[index].Precision;

            // Avg0 divides the sum by the non-zero count, or shows 0 when all samples are zero.
            // The regression values are formatted by String.Format without the signal precision.
            string message = String.Format(
                "Min: {1} {0}\r\n" +
                "Max: {2} {0}\r\n" +
                "Avg: {3} {0} (Avg0: {4} {0})\r\n\r\n" +
                "N: {5} (N0: {6})\r\n" +
                "SD: {7} {0}\r\n" +
                "AD: {8} {0}\r\n\r\n" +
                "Linear Regression: y(x) = a·x + b\r\n" +
                "a: {9} {0}/{10}\r\n" +
                "b: {11} {0}",

                signal.Unit,
                Global.DoubleString(minimum, precision),
                Global.DoubleString(maximum, precision),
                Global.DoubleString(average, precision),
                Global.DoubleString(countNotZero != 0 ? sum / countNotZero : 0, precision),
                length,
                countNotZero,
                Global.DoubleString(sd, precision),
                Global.DoubleString(pn, precision),
                b,
                Global.Signals[0].Unit,
                a
            );

            MessageBox.Show(message, signal.Name, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Stacks the visible curves vertically by giving each Y axis a range that places its curve
        /// in its own horizontal band. Items are filled by the W key, Calculate works out
        /// normalized band positions and value ranges, and Process writes the resulting axis
        /// ranges.
        /// </summary>
        public static class Stacking
        {
            public enum SignalType
            {
                TotalRange,
                VisibleRange,
                Manual,
            }

            /// <summary>
            /// One stacking entry per visible signal. Row, TopMargin, Height and BottomMargin set
            /// to -1 mean "use the default": the slot order, height 100, and 5 % of the height as
            /// each margin. The Calculated fields hold the results.
            /// </summary>
            public class Item
            {
                public int SignalNumber;
                public SignalType SignalType;
                public double SignalMinimum;
                public double SignalMaximum;

                public int Row;
                public double TopMargin;
                public double Height;
                public double BottomMargin;

                public double CalculatedSignalMinimum;
                public double CalculatedSignalMaximum;
                public int CalculatedRow;
                public double CalculatedTopMargin;
                public double CalculatedHeight;
                public double CalculatedBottomMargin;
                public double CalculatedTop;
                public double CalculatedBottom;

                public double AxisMinimum;
                public double AxisMaximum;

                public Item()
                {
                    Row = -1;
                    TopMargin = -1;
                    Height = -1;
                    BottomMargin = -1;
                }
            }

            /// <summary>
            /// Shared list that Calculate and Process read; the W key clears and refills it before
            /// each use.
            /// </summary>
            public static List<Item> items = new List<Item>();

            /// <summary>
            /// Three passes. First, defaults are resolved and all band heights are summed. Second,
            /// heights are normalized to fractions of the chart and each item's value range is
            /// chosen. Third, bands are laid out from the top (y = 1) down in row order. Two
            /// default items give a total of 220, so each band is 100/220 ≈ 0.455 with margins ≈
            /// 0.023.
            /// </summary>
            public static bool Calculate()
            {
                double y = 0;

                for (var iSlot = 0; iSlot < items.Count; iSlot++)
                {
                    Item item = items[iSlot];

                    // Zeilen
                    item.CalculatedRow = item.Row < 0 ? iSlot : item.Row;

                    // Hoehen
                    item.CalculatedHeight = item.Height < 0 ? 100 : item.Height;

                    // Margine
                    item.CalculatedTopMargin = item.TopMargin < 0 ? 0.05 * item.CalculatedHeight : item.TopMargin;
                    // Default margins scale with the item's own height, so a band of 100 gets 5
                    // above and 5 below before normalization.
                    item.CalculatedBottomMargin = item.BottomMargin < 0 ? 0.05 * item.CalculatedHeight : item.BottomMargin;

                    // AchsenHoehe
                    y += item.CalculatedTopMargin;
                    y += item.CalculatedHeight;
                    y += item.CalculatedBottomMargin;
                }

                // Normieren
                for (var iSlot = 0; iSlot < items.Count; iSlot++)
                {
                    Item item = items[iSlot];
                    // Dividing by the total makes all bands and margins add up to 1, the full
                    // chart height.
                    item.CalculatedTopMargin /= y;
                    item.CalculatedHeight /= y;
                    item.CalculatedBottomMargin /= y;

                    // TotalRange uses the signal's reset range, VisibleRange scans the data in the
                    // visible X window, and Manual uses the item's own limits.
                    switch (item.SignalType)
                    {
                        case SignalType.TotalRange:
                            item.CalculatedSignalMinimum = Global.Signals[item.SignalNumber].Range0;  // Min
                            item.CalculatedSignalMaximum = Global.Signals[item.SignalNumber].Range100;  // Max
                            break;

                        case SignalType.VisibleRange:

                            // The VisibleRange case sets the busy cursor through the process main
                            // window handle, because this static class holds no window reference.
                            var windowHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

                            Global.Signal signal = Global.Signals[item.SignalNumber];
                            IndexRange range = signal.Series.DataSeries.GetIndicesRange(Global.XAxis.VisibleRange, SearchMode.RoundDown, SearchMode.RoundUp);
                            int length = range.Max - range.Min + 1;

                            UiServices.SetBusyState(windowHandle);

                            var min = 1e99;
                            var max = -1e99;
                            for (int i = 0; i < length; i++)
                            {
                                var value = (double)signal.Series.DataSeries.YValues[range.Min + i];
                                if (value < min)
                                    min = value;
                                if (value > max)
                                    max = value;
                            }
                            item.CalculatedSignalMinimum = min;
                            item.CalculatedSignalMaximum = max;
                            break;

                        case SignalType.Manual:
                            item.CalculatedSignalMinimum = item.SignalMinimum;
                            item.CalculatedSignalMaximum = item.SignalMaximum;
                            break;
                    }

                    // An empty value range, such as a constant signal, is widened by 1 on each
                    // side so the scaling in Process does not divide by zero.
                    if (item.CalculatedSignalMinimum == item.CalculatedSignalMaximum)
                    {
                        item.CalculatedSignalMinimum -= 1;
                        item.CalculatedSignalMaximum += 1;
                    }
                }

                // Positions berechnen
                y = 1;
                // For each position iSlot0, the item whose index equals that position's
                // CalculatedRow is placed next. With default rows this is simply top to bottom in
                // list order.
                for (var iSlot0 = 0; iSlot0 < items.Count; iSlot0++)
                {
                    for (var iSlot = 0; iSlot < items.Count; iSlot++)
                    {
                        if (iSlot == items[iSlot0].CalculatedRow)
                        {
                            Item item = items[iSlot];
                            item.CalculatedTop = y - item.CalculatedTopMargin;
                            item.CalculatedBottom = item.CalculatedTop - item.CalculatedHeight;
                            y -= item.CalculatedTopMargin;
                            y -= item.CalculatedHeight;
                            y -= item.CalculatedBottomMargin;
                            break;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Runs Calculate, then sets each item's Y axis range in one suspended update so the
            /// chosen value range fills exactly its band.
            /// </summary>
            public static void Process()
            {
                // Erstellen
                Calculate();

                using (Global.SciChartSurface.SuspendUpdates())
                {
                    for (var iSlot = 0; iSlot < items.Count; iSlot++)
                    {
                        Item item = items[iSlot];

                        // Axis index is signal number minus one, as everywhere on this surface.
                        NumericAxis yAxis = (NumericAxis)Global.SciChartSurface.YAxes[item.SignalNumber - 1];

                        // factorY is the value per unit of chart height, and the axis is set to
                        // the values at height 0 and 1. With min 0, max 10, top 0.977 and bottom
                        // 0.523: factorY ≈ 22.0, offset ≈ −11.5, so the axis spans −11.5..10.5 and
                        // 0 lands at the band bottom.
                        double factorY = (item.CalculatedSignalMaximum - item.CalculatedSignalMinimum) / (item.CalculatedTop - item.CalculatedBottom);
                        double factorOffsetY = item.CalculatedSignalMinimum - factorY * item.CalculatedBottom;

                        double maximum = factorY + factorOffsetY;
                        double minimum = factorOffsetY;
                        yAxis.VisibleRange = new DoubleRange(minimum, maximum);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the user before loading when the estimate exceeds available physical memory. Only
        /// Yes continues; No, Cancel or closing the box abort. If the OS query fails, the check
        /// passes.
        /// </summary>
        public bool CheckAvailMemory(ulong reqMemBlockSize)
        {
            MEMORYSTATUSEX memStatus = new MEMORYSTATUSEX();

            // The Win32 call requires dwLength to hold the structure size before it fills the
            // rest.
            memStatus.dwLength = Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            if (GlobalMemoryStatusEx(ref memStatus))
            {
                if (reqMemBlockSize > memStatus.ullAvailPhys)
                {
                    if (MessageBox.Show(string.Format(Properties.Resources.AppMem, GetMemString(reqMemBlockSize), GetMemString(memStatus.ullAvailPhys)), Properties.Resources.AppTitle, MessageBoxButton.YesNoCancel) !=
                        MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Formats a byte count with integer division into the largest whole unit of 1024.
        /// 3,500,000,000 gives "3 GiB", 1536 gives "1 KiB", 1 gives "1 Byte", and 0 gives "0
        /// Bytes".
        /// </summary>
        public static string GetMemString(ulong bytes)
        {
            if (bytes > 0)
            {
                if (bytes / 1024 > 0)
                {
                    if (bytes / (1024 * 1024) > 0)
                    {
                        if (bytes / (1024 * 1024 * 1024) > 0)
                        {
                            return (bytes / (1024 * 1024 * 1024)).ToString() + " GiB";
                        }
                        else
                        {
                            return (bytes / (1024 * 1024)).ToString() + " MiB";
                        }
                    }
                    else
                    {
                        return (bytes / (1024)).ToString() + " KiB";
                    }
                }
                else
                {
                    if (bytes > 1)
                    {
                        return bytes.ToString() + " Bytes";
                    }
                    else
                    {
                        return "1 Byte";
                    }
                }
            }
            else
            {
                return "0 Bytes";
            }
        }

        /// <summary>
        /// Applies the cursor menu state. When checked, it enables the selection and rollover
        /// modifiers, shows the probe line on the X axis and YAxis0, and makes sure the cursor lies
        /// inside the visible range; when unchecked, it disables them and hides the line. Without a
        /// loaded file the menu check is undone.
        /// </summary>
        private void Menu_OnCursor(object sender, RoutedEventArgs e)
        {
            int index = listBox.SelectedIndex;
            bool viewAll = index == 0;
            // No selection is treated as the overview slot.
            if (index < 0) index = 0;
            var signalIndex = Global.GetSignalIndexBySlot(index);

            if (!isLoaded)
            {
                CursorMenu.IsChecked = false;
                return;
            }

            if (CursorMenu.IsChecked)
            {
                selectionModifier.IsEnabled = true;
                RolloverModifier.IsEnabled = true;
                Global.ProbeLine.IsHidden = false;
                Global.ProbeLine.XAxisId = Global.XAxis.Id;
                Global.ProbeLine.YAxisId = "YAxis0";

                var visibleRange = (DoubleRange)Global.XAxis.VisibleRange;
                // A cursor outside the visible range moves to its centre and snaps to the nearest
                // sample. A visible range of 10..20 places it at 15, then at the closest X value
                // of the chosen signal.
                if (Global.XCursor < visibleRange.Min || Global.XCursor > visibleRange.Max)
                {
                    Global.XCursor = (visibleRange.Min + visibleRange.Max) / 2;

                    if (viewAll)
                        signalIndex = 0;

                    // The overview and signal 0 have no series, so signal 1's samples are used for
                    // snapping.
                    if (signalIndex == 0) signalIndex = 1;

                    Global.Signal signal = Global.Signals[signalIndex];
                    int indexX = signal.Series.DataSeries.FindIndex(Global.XCursor, SearchMode.Nearest);
                    Global.XCursor = (double)signal.Series.DataSeries.XValues[indexX];
                }
                // true is passed when the cursor is on; the disable branch refreshes with false.
                Global.UpdateXValue(Global.XCursor, true);
            }
            else
            {
                selectionModifier.IsEnabled = false;
                RolloverModifier.IsEnabled = false;
                Global.ProbeLine.IsHidden = true;
                Global.UpdateXValue(Global.XCursor, false);
            }
        }

        private void Menu_OnInfo(object sender, RoutedEventArgs e)
        {
            new Window2() { Title = Properties.Resources.AppTitle }.ShowDialog();
        }

        /// <summary>
        /// Opens the first help file found: ZallaRex.chm beside the executable, then weltetix.chm
        /// one and two folders up. If none exists, nothing happens.
        /// </summary>
        private void Menu_OnHelp(object sender, RoutedEventArgs e)
        {
            var assemblyDir = Path.GetDirectoryName(new Uri(typeof(MainWindow).Assembly.CodeBase).LocalPath);
            var helpFile = assemblyDir + "\\ZallaRex.chm";
            if (File.Exists(helpFile))
            {
                Process.Start(helpFile);
                return;
            }
            helpFile = assemblyDir + "\\..\\weltetix.chm";
            if (File.Exists(helpFile))
            {
                Process.Start(helpFile);
                return;
            }
            helpFile = assemblyDir + "\\..\\..\\weltetix.chm";
            if (File.Exists(helpFile))
            {
                Process.Start(helpFile);
            }
        }

        /// <summary>
        /// Opens weltetix.pdf from the doc folder one or two levels above the executable, whichever
        /// exists first.
        /// </summary>
        private void Menu_OnWeltetixPdf(object sender, RoutedEventArgs e)
        {
            var assemblyDir = Path.GetDirectoryName(new Uri(typeof(MainWindow).Assembly.CodeBase).LocalPath);
            var pdfFile = assemblyDir + "\\..\\doc\\weltetix.pdf";
            if (File.Exists(pdfFile))
            {
                Process.Start(pdfFile);
                return;
            }
            pdfFile = assemblyDir + "\\..\\..\\doc\\weltetix.pdf";
            if (File.Exists(pdfFile))
            {
                Process.Start(pdfFile);
            }
        }

        /// <summary>
        /// Shuts the whole application down, not just this window.
        /// </summary>
        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Toggles the cursor menu check and applies it; the N key calls this with null arguments.
        /// </summary>
        void ExecutedCursorCommand(object sender, ExecutedRoutedEventArgs e)
        {
            CursorMenu.IsChecked = !CursorMenu.IsChecked;
            Menu_OnCursor(sender, null);
        }

        /// <summary>
        /// The cursor command can run only when its routed source is a Control.
        /// </summary>
        void CanExecuteCursorCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Set the CanExecute property to true if the 
            // source of the RoutedCommand is a Control.
            if (e.Source is Control)
            {
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// Runs once the window is loaded. It hooks key handling, captures the window handle, hides
        /// help menus whose files are missing, resets the window, opens a file given as the last
        /// command-line argument, and sets up the list-box layout.
        /// </summary>
        private void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).PreviewKeyDown += new KeyEventHandler(HandleKeyPress);
            listBox.PreviewKeyDown += new KeyEventHandler(HandleKeyPress);
            // The handle becomes available only after the window exists, which is why it is read
            // here and not in the constructor.
            Handle = Process.GetCurrentProcess().MainWindowHandle;
            var assemblyDir = Path.GetDirectoryName(new Uri(typeof(MainWindow).Assembly.CodeBase).LocalPath);
            // Help is hidden when none of the three locations that Menu_OnHelp checks has a file.
            if (!File.Exists(assemblyDir + "\\zallarex.chm") &&
                !File.Exists(assemblyDir + "\\..\\weltetix.chm") &&
                !File.Exists(assemblyDir + "\\..\\..\\weltetix.chm"))
                HelpMenu.Visibility = Visibility.Collapsed;

            if (!File.Exists(assemblyDir + "\\..\\doc\\weltetix.pdf") &&
                !File.Exists(assemblyDir + "\\..\\..\\doc\\weltetix.pdf"))
                WeltetixPdfMenu.Visibility = Visibility.Collapsed;
            CloseFile();

            string[] args = Environment.GetCommandLineArgs();
            // The last argument is opened as a file unless it starts with '-'; args[0] is the
            // executable itself.
            if (args.Length > 1 && args[args.Length - 1].Substring(0, 1) != "-" &&
                OpenFile(args[args.Length - 1]))
            {
                if (args.Length > 2)
                {
                    // With more than one argument after the executable and a successful open, the
                    // three Open menu items are hidden.
                    Open1.Visibility = Open2.Visibility = Open3.Visibility = Visibility.Collapsed;
                }
            }
            // Calling the double-click handler with nulls creates the height timer when configured
            // and applies the initial row layout.
            GridSplitter_MouseDoubleClick(null, null);
        }

        /// <summary>
        /// Height timer tick: one re-fit of the list-box height, after which the timer disables
        /// itself until another slot change enables it again.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            Window_SizeChanged(null, null);
            Global.dispatcherTimer.IsEnabled = false;
        }

        /// <summary>
        /// The file is closed first, then the window bounds and maximized state are saved to user
        /// settings for the constructor to restore.
        /// </summary>
        private void Window_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CloseFile();

            // put window position to registry and flush settings
            Settings.Default.WindowLeft = Left;
            Settings.Default.WindowTop = Top;
            Settings.Default.WindowWidth = Width;
            Settings.Default.WindowHeight = Height;
            Settings.Default.WindowMaximized = WindowState == WindowState.Maximized;
            Settings.Default.Save();
        }

        /// <summary>
        /// Removing handlers with new delegate instances works because delegates with the same
        /// target and method compare equal. The temp KML file is deleted if one was written, and a
        /// failed delete is ignored.
        /// </summary>
        private void Window_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).PreviewKeyDown -= new KeyEventHandler(HandleKeyPress);
            listBox.PreviewKeyDown -= new KeyEventHandler(HandleKeyPress);
            if (tempKmlFileName != null)
            {
                try
                {
                    File.Delete(tempKmlFileName);
                    tempKmlFileName = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Only a drop of exactly one file opens it; dropping several files does nothing.
        /// </summary>
        private void SciChartSurface_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] fileNames = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (fileNames.Length == 1)
                {
                    OpenFile(fileNames[0]);
                }
            }
        }

        private void GridSplitter_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Double-clicking the splitter restores automatic list sizing. It creates the height timer
        /// when a delay is configured and none exists, resets the chart and list rows, and re-fits
        /// the list height at once.
        /// </summary>
        private void GridSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e != null)
                e.Handled = true;

            // The timer is created disabled; slot changes and Load enable it, and its tick
            // disables it again.
            if (Global.AccurateSlotHeightDelay != 0 && Global.dispatcherTimer == null)
            {
                Global.dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
                Global.dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                Global.dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, Global.AccurateSlotHeightDelay);
                Global.dispatcherTimer.IsEnabled = false;
                Global.dispatcherTimer.Start();
            }

            // The chart row takes the remaining space and the list row returns to auto height
            // before the fit.
            row1.Height = new GridLength(1, GridUnitType.Star);
            row3.Height = new GridLength(1, GridUnitType.Auto);
            Window_SizeChanged(null, null);
        }

        /// <summary>
        /// Fits the slot list's row height to whole rows of items, keeping at least row1.MinHeight
        /// for the chart. It does nothing while the height timer is null, for example after the
        /// user has dragged the splitter.
        /// </summary>
        public void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Global.dispatcherTimer != null)
            {
                var fixedHeight = row0.ActualHeight + row2.ActualHeight;
                var freeHeight = border.ActualHeight - fixedHeight;
                var listHeight = listBox.ActualHeight;
                double itemWidth = 0;
                int n = 0;
                int rows = 0;
                double b = 0;
                double sp = 4;
                double itemHeight = 0;

                if (Global.ListBoxItem != null && Global.SignalBySlot.Count != 0)
                {
                    itemWidth = Global.ListBoxItem.ActualWidth;
                    itemHeight = Global.ListBoxItem.ActualHeight;
                    // Columns = floor(list width / item width), and rows = ceiling(slots /
                    // columns). Width 500 with items 120 wide gives 4 columns, so 10 slots need 3
                    // rows; with items 30 high the list needs 3·30 + 4 = 94.
                    n = (int)Math.Floor(listBox.ActualWidth / itemWidth);
                    if (n == 0) n = 1;
                    rows = (Global.SignalBySlot.Count + n - 1) / n;
                    listHeight = (itemHeight + b) * rows + sp;
                }

                // With no slots, or too little room for the chart's minimum, listHeight becomes 0
                // and the row height is left unchanged.
                if (Global.SignalBySlot.Count == 0 || freeHeight < row1.MinHeight)
                {
                    // select all image
                    listHeight = 0;
                }
                else if (listHeight + row1.MinHeight > freeHeight)
                {
                    var maxListHeight = freeHeight - row1.MinHeight;
                    if (rows != 0)
                    {
                        // When the list would crowd the chart, only whole rows that fit are kept.
                        // 100 free pixels with 30-pixel items give (96 / 30 + 0.01) → 3 rows = 94
                        // pixels; if that is not fewer than all rows, the full remaining height is
                        // used.
                        int fittingRows = (int)((maxListHeight - sp) / (itemHeight - b) + 0.01);
                        if (fittingRows != 0 && fittingRows < rows)
                            listHeight = (itemHeight + b) * fittingRows + sp;
                        else
                            listHeight = maxListHeight;
                    }
                    else
                    {
                        listHeight = maxListHeight;
                    }
                }
                // Only a positive result sets a fixed pixel height on the list row.
                if (listHeight > 0)
                {
                    row3.Height = new GridLength(listHeight, GridUnitType.Pixel);
                }
            }
        }

        /// <summary>
        /// Dragging the splitter discards the height timer, so Window_SizeChanged stops overriding
        /// the user's split until a double-click creates the timer again.
        /// </summary>
        private void Splitter_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            if (Global.dispatcherTimer != null)
            {
                Global.dispatcherTimer.IsEnabled = false;
                Global.dispatcherTimer = null;
            }
        }

        /// <summary>
        /// Re-sorts the slots while keeping the selection on the same signal. The selected slot is
        /// turned into a signal index before the order changes, then into its new slot afterwards.
        /// </summary>
        private void SortSlots()
        {
            var index = listBox.SelectedIndex;
            if (index < 0) index = 0;
            var signalSlot = Global.GetSignalIndexBySlot(index);

            // Constructing SortedItemsClass performs the sorting as a side effect; its argument is
            // true when Global.SortedSignalBySignal is still null.
            new Global.SortedItemsClass(Global.SortedSignalBySignal == null);
            Global.SlotItemsValid = false;
            Global.UpdateSlots();
            Global.UpdateXValue(Global.XCursor, false);

            var slotIndex = Global.GetSlotIndexBySignal(signalSlot);
            if (slotIndex >= 0)
            {
                Global.ListBox.SelectedIndex = slotIndex;
            }
        }

        /// <summary>
        /// Removes the given slots. Their curves are hidden and each signal is flagged with
        /// HideSlot, then as many placeholder SlotItems are removed from the end. Global rebuilds
        /// the slot mapping, and the old selection index is restored, clamped to the last slot.
        /// Null or empty input does nothing.
        /// </summary>
        public void DeleteSlots(int[] slots, bool noDispatcher = false)
        {
            if (slots == null || slots.Length < 1) return;

            // select view slot
            var index = Global.ListBox.SelectedIndex;

            // hide curve
            using (Global.SciChartSurface.SuspendUpdates())
            {
                foreach (var slot in slots)
                {
                    var seriesIndex = Global.GetSeriesIndexBySlot(slot);
                    var signalIndex = Global.GetSignalIndexBySlot(slot);

                    // A slot without a series (negative index) skips the visibility change but is
                    // still flagged as hidden.
                    if (seriesIndex >= 0)
                        if (sciChartSurface.RenderableSeries[seriesIndex].IsVisible)
                        {
                            sciChartSurface.RenderableSeries[seriesIndex].IsVisible = false;
                        }
                    Global.Signals[signalIndex].HideSlot(true);
                }
            }

            // remove slot(s)
            for (int i = 0; i < slots.Length; i++)
            {
                // SlotItems only act as placeholders, so removing from the end is enough;
                // UpdateSlots rebuilds which signal each remaining slot shows.
                Global.Slots.RemoveAt(Global.Slots.Count - 1);
            }
            Global.SlotItemsValid = false;
            Global.UpdateXValue(Global.XCursor, false);
            Global.UpdateSlots();

            // Setting -1 first forces a selection change even when the final index equals the old
            // one, so bound views refresh.
            Global.ListBox.SelectedIndex = -1;
            Global.ListBox.SelectedIndex = index < Global.Slots.Count ? index : Global.Slots.Count - 1;

            // The height timer re-fits the list unless the caller (Load) passes noDispatcher to
            // defer it.
            if (!noDispatcher && Global.dispatcherTimer != null)
            {
                Global.dispatcherTimer.IsEnabled = true;
            }
        }

        /// <summary>
        /// Central keyboard handler for the window and the slot list. It first resolves the
        /// selected slot to a signal index and series index, where the overview slot 0 gives series
        /// index -1. With a multi-selection it builds views, the list of selected slot indices.
        /// Each key then acts on the overview, on one slot, or on all slots in views.
        /// </summary>
        private void HandleKeyPress(object sender, KeyEventArgs e)
        {
            int index = listBox.SelectedIndex;
            bool viewAll = index == 0;
            if (index < 0) index = 0;
            var signalIndex = Global.GetSignalIndexBySlot(index);
            var seriesIndex = signalIndex - 1;

            int[] views = null;

            // multiply views
            if (listBox.SelectedItems.Count >= 2)
            {
                // Slot indices are read from the selected SlotItems in the list's selection order.
                views = new int[listBox.SelectedItems.Count];
                for (int i = 0; i < views.Length; i++)
                {
                    views[i] = ((Global.SlotItem)listBox.SelectedItems[i]).Index;
                }
                // When the first selected index repeats as the second or last entry, the first
                // entry is dropped by shifting left. With only two entries the multi-selection
                // then collapses to null and single-slot handling applies.
                if (views[0] == views[1] || views[0] == views[views.Length - 1])
                {
                    for (int i = 1; i < views.Length; i++)
                    {
                        views[i - 1] = views[i];
                    }
                    if (views.Length > 2)
                        Array.Resize(ref views, views.Length - 1);
                    else views = null;
                }

                // A multi-selection that includes the overview slot is handled as the overview.
                if (views != null && views.Contains(0))
                {
                    index = 0;
                    viewAll = true;
                    signalIndex = Global.GetSignalIndexBySlot(0);
                    seriesIndex = -1;
                }
            }

            // Focus moves to the chart so keys after this one are not consumed by list navigation.
            sciChartSurface.Focus();

            switch (e.Key)
            {
            // PageDown moves the cursor to the next sample of the selected signal, or 10 samples
            // with Shift. Steps are clamped at the last sample, and the overview uses signal 1.
            // Nothing moves without a valid cursor.
            case Key.Next:
                if (viewAll)
                    signalIndex = 0;

                if (signalIndex == 0) signalIndex = 1;
                {
                    Global.Signal signal = Global.Signals[signalIndex];
                    int indexX = signal.Series.DataSeries.FindIndex(Global.XCursor, SearchMode.Nearest);

                    if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (Global.IsCursorValid)
                        {
                            // Near the end the start index is pulled back so the step lands on the
                            // last sample: with 100 samples at index 99, indexX becomes 98 and the
                            // cursor goes to 99.
                            if (indexX + 1 >= signal.Series.DataSeries.Count) indexX = signal.Series.DataSeries.Count - 1 - 1;
                            Global.XCursor = (double)signal.Series.DataSeries.XValues[indexX + 1];
                            Global.UpdateXValue(Global.XCursor, true);
                        }
                    }
                    else
                    {
                        if (Global.IsCursorValid)
                        {
                            if (indexX + 10 >= signal.Series.DataSeries.Count) indexX = signal.Series.DataSeries.Count - 10 - 1;
                            Global.XCursor = (double)signal.Series.DataSeries.XValues[indexX + 10];
                            Global.UpdateXValue(Global.XCursor, true);
                        }
                    }
                }
                e.Handled = true;
                break;

            // PageUp steps the cursor back one sample, or 10 with Shift, clamped at the first
            // sample in the same way.
            case Key.Prior:
                if (viewAll)
                    signalIndex = 0;

                if (signalIndex == 0) signalIndex = 1;
                {
                    Global.Signal signal = Global.Signals[signalIndex];
                    int indexX = signal.Series.DataSeries.FindIndex(Global.XCursor, SearchMode.Nearest);

                    if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (Global.IsCursorValid)
                        {
                            if (indexX - 1 < 0) indexX = 1;
                            Global.XCursor = (double)signal.Series.DataSeries.XValues[indexX - 1];
                            Global.UpdateXValue(Global.XCursor, true);
                        }
                    }
                    else
                    {
                        if (Global.IsCursorValid)
                        {
                            if (indexX - 10 < 0) indexX = 10;
                            Global.XCursor = (double)signal.Series.DataSeries.XValues[indexX - 10];
                            Global.UpdateXValue(Global.XCursor, true);
                        }
                    }
                }
                e.Handled = true;
                break;

            // Home without Shift moves the list's current item to the first slot. With Shift and a
            // valid cursor it puts the cursor on the first sample at the visible left edge.
            case Key.Home:
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    listBox.Items.MoveCurrentToFirst();
                }
                else
                {
                    if (viewAll)
                        signalIndex = 0;

                    if (signalIndex == 0) signalIndex = 1;
                    {
                        Global.Signal signal = Global.Signals[signalIndex];
                        IndexRange indexRange = signal.Series.DataSeries.GetIndicesRange(Global.XAxis.VisibleRange, SearchMode.RoundDown, SearchMode.RoundUp);

                        if (Global.IsCursorValid)
                        {
                            Global.XCursor = (double)signal.Series.DataSeries.XValues[indexRange.Min];
                            Global.UpdateXValue(Global.XCursor, true);
                        }
                    }
                }
                e.Handled = true;
                break;

            // End mirrors Home: the last slot, or with Shift the sample at the visible right edge.
            case Key.End:
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    listBox.Items.MoveCurrentToLast();
                }
                else
                {
                    if (viewAll)
                        signalIndex = 0;

                    if (signalIndex == 0) signalIndex = 1;
                    {
                        Global.Signal signal = Global.Signals[signalIndex];
                        IndexRange indexRange = signal.Series.DataSeries.GetIndicesRange(Global.XAxis.VisibleRange, SearchMode.RoundDown, SearchMode.RoundUp);

                        if (Global.IsCursorValid)
                        {
                            Global.XCursor = (double)signal.Series.DataSeries.XValues[indexRange.Max];
                            Global.UpdateXValue(Global.XCursor, true);
                        }
                    }
                }
                e.Handled = true;
                break;

            // V toggles curve visibility. On the overview, all curves are shown when none is
            // visible and hidden otherwise. For a single slot or a multi-selection, each curve's
            // visibility is inverted.
            case Key.V:
                if (viewAll)
                {
                    int visibleIndex = 0;
                    for (; visibleIndex < sciChartSurface.RenderableSeries.Count; visibleIndex++)
                    {
                        if (sciChartSurface.RenderableSeries[visibleIndex].IsVisible)
                            break;
                    }
                    // visibleIndex reaches Count only when the search found no visible series,
                    // which means "show all".
                    Global.SetSeriesVisible(0, visibleIndex == sciChartSurface.RenderableSeries.Count);
                    Global.UpdateSlots();
                }
                else
                {
                    if (views == null)
                    {
                        Global.SetSeriesVisible(index, !sciChartSurface.RenderableSeries[seriesIndex].IsVisible);
                        Global.UpdateSlots();
                    }
                    else
                    {
                        using (Global.SciChartSurface.SuspendUpdates())
                        {
                            foreach (var slot in views)
                            {
                                var slotSeriesIndex = Global.GetSeriesIndexBySlot(slot);
                                Global.SetSeriesVisible(slot, !sciChartSurface.RenderableSeries[slotSeriesIndex].IsVisible);
                            }
                        }
                        Global.UpdateSlots();
                    }
                }
                e.Handled = true;
                break;

            // W stacks all visible curves into bands. Plain W uses each signal's total range;
            // Shift+W uses the range of the data inside the visible X window.
            case Key.W:
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    Stacking.items.Clear();
                    // The list is sized for all non-overview slots, visible signals are packed to
                    // the front, and the list is then trimmed to the visible count.
                    Stacking.items.Resize(Global.Slots.Count - 1);
                    var visibleCount = 0;
                    for (var i = 0; i < Stacking.items.Count; i++)
                    {
                        var signalNumber = Global.GetSignalIndexBySlot(i + 1);
                        if (Global.Signals[signalNumber].Series.IsVisible)
                        {
                            Stacking.items[visibleCount++].SignalNumber = signalNumber;
                        }
                    }
                    Stacking.items.Resize(visibleCount);

                    Stacking.Process();
                }
                else
                {
                    Stacking.items.Clear();
                    Stacking.items.Resize(Global.Slots.Count - 1);
                    var visibleCount = 0;
                    for (var i = 0; i < Stacking.items.Count; i++)
                    {
                        var signalNumber = Global.GetSignalIndexBySlot(i + 1);
                        if (Global.Signals[signalNumber].Series.IsVisible)
                        {
                            var item = Stacking.items[visibleCount++];
                            item.SignalNumber = signalNumber;
                            item.SignalType = Stacking.SignalType.VisibleRange;
                        }
                    }
                    Stacking.items.Resize(visibleCount);

                    Stacking.Process();
                }
                e.Handled = true;
                break;

            // Q toggles point markers on the overview, on the selected slot, or on each slot of
            // the multi-selection, then forces a redraw.
            case Key.Q:
                if (viewAll)
                {
                    Global.SetSeriesPointMarker(0, !Global.GetSeriesPointMarker(0));
                }
                else
                {
                    if (views == null)
                    {
                        Global.SetSeriesPointMarker(index, !Global.GetSeriesPointMarker(index));
                    }
                    else
                    {
                        foreach (var slot in views)
                        {
                            Global.SetSeriesPointMarker(slot, !Global.GetSeriesPointMarker(slot));
                        }
                    }
                }
                RedrawChart();
                e.Handled = true;
                break;

            // H toggles between hiding and restoring slots. If any slot's curve is invisible or
            // has no series, all such slots are flagged hidden and removed; otherwise every signal
            // gets a slot again.
            case Key.H:
                {
                    int i = 1;
                    for (; i < Global.Slots.Count; i++)
                    {
                        int slotSeriesIndex = Global.GetSeriesIndexBySlot(i);
                        if (slotSeriesIndex >= 0)
                            if (!Global.SciChartSurface.RenderableSeries[slotSeriesIndex].IsVisible)
                                break;
                    }

                    // i below the slot count means an invisible curve was found, so the hide
                    // branch runs.
                    if (i < Global.Slots.Count)
                    {
                        using (Global.SciChartSurface.SuspendUpdates())
                        {
                            int hiddenCount = 0;
                            for (i = 1; i < Global.Slots.Count; i++)
                            {
                                int slotSeriesIndex = Global.GetSeriesIndexBySlot(i);
                                int slotSignalIndex = Global.GetSignalIndexBySlot(i);
                                if (slotSeriesIndex < 0 || !sciChartSurface.RenderableSeries[slotSeriesIndex].IsVisible)
                                {
                                    hiddenCount++;
                                    Global.Signals[slotSignalIndex].HideSlot(true);
                                }
                            }
                            for (i = 0; i < hiddenCount; i++)
                            {
                                Global.Slots.RemoveAt(Global.Slots.Count - 1);
                            }
                        }
                    }
                    else
                    {
                        // The restore branch adds placeholders until there is one slot per signal,
                        // and then clears the hidden flag on every signal.
                        for (i = Global.Slots.Count; i < Global.Signals.Count; i++)
                        {
                            Global.Slots.Add(new Global.SlotItem());
                        }
                        foreach (var signal in Global.Signals)
                        {
                            signal.HideSlot(false);
                        }
                    }
                    Global.SlotItemsValid = false;
                    Global.UpdateXValue(Global.XCursor, false);
                    Global.UpdateSlots();

                    // Selection returns to the previously selected signal's new slot, or the
                    // overview if that signal no longer has a slot.
                    i = Global.GetSlotIndexBySignal(signalIndex);
                    if (i < 0) i = 0;
                    Global.ListBox.SelectedIndex = -1;
                    Global.ListBox.SelectedIndex = i;
                    if (Global.dispatcherTimer != null)
                    {
                        Global.dispatcherTimer.IsEnabled = true;
                    }

                    e.Handled = true;
                }
                break;

            // Delete removes the selected slots. The overview slot cannot be deleted, and a single
            // selection is wrapped into a one-element array for DeleteSlots.
            case Key.Delete:
                if (!viewAll)
                {
                    if (views != null || index > 0)
                    {
                        if (views == null)
                        {
                            views = new int[1];
                            views[0] = index;
                        }

                        DeleteSlots(views);
                    }
                }
                e.Handled = true;
                break;

            // Insert restores every signal's slot, like the restore branch of H, and keeps the
            // selection on the same signal.
            case Key.Insert:
                {
                    for (int i = Global.Slots.Count; i < Global.Signals.Count; i++)
                    {
                        Global.Slots.Add(new Global.SlotItem());
                    }
                    foreach (var signal in Global.Signals)
                    {
                        signal.HideSlot(false);
                    }
                    Global.SlotItemsValid = false;
                    Global.UpdateXValue(Global.XCursor, false);
                    Global.UpdateSlots();

                    int slotIndex = Global.GetSlotIndexBySignal(signalIndex);
                    if (slotIndex < 0) slotIndex = 0;
                    Global.ListBox.SelectedIndex = -1;
                    Global.ListBox.SelectedIndex = slotIndex;
                    if (Global.dispatcherTimer != null)
                    {
                        Global.dispatcherTimer.IsEnabled = true;
                    }
                    e.Handled = true;
                }
                break;

            // Ctrl+A selects all slots. Plain A toggles Y axes: on the overview, all axes are
            // shown when none is visible and hidden otherwise; for selected slots each axis is
            // inverted.
            case Key.A:
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    listBox.SelectAll();
                    e.Handled = true;
                }
                else
                {
                    if (viewAll)
                    {
                        int visibleAxes = 0;
                        for (var i = 0; i < sciChartSurface.YAxes.Count; i++)
                        {
                            if (sciChartSurface.YAxes[i].Visibility == Visibility.Visible)
                            {
                                visibleAxes = 1;
                                break;
                            }
                        }
                        Global.SetAxisVisible(0, visibleAxes == 0);
                    }
                    else
                    {
                        if (views == null)
                            Global.SetAxisVisible(index, !(sciChartSurface.YAxes[seriesIndex].Visibility == Visibility.Visible));
                        else
                        {
                            foreach (var slot in views)
                            {
                                var slotSeriesIndex = Global.GetSeriesIndexBySlot(slot);
                                Global.SetAxisVisible(slot, !(sciChartSurface.YAxes[slotSeriesIndex].Visibility == Visibility.Visible));
                            }
                        }
                    }
                    e.Handled = true;
                }
                break;

            // B re-sorts the slots and keeps the selected signal.
            case Key.B:
                SortSlots();
                e.Handled = true;
                break;

            // Shift+Left pans the X range back by half its width over 300 ms, so 0..10 becomes
            // −5..5. Plain Left moves to the previous slot and wraps to the last one.
            case Key.Left:
                // time
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    double min = (double)sciChartSurface.XAxis.VisibleRange.Min;
                    double max = (double)sciChartSurface.XAxis.VisibleRange.Max;
                    double delta = (max - min) / 2;
                    sciChartSurface.XAxis.AnimateVisibleRangeTo(new DoubleRange(min - delta, max - delta), new TimeSpan(0, 0, 0, 0, 300));
                    e.Handled = true;
                }
                else
                {
                    // prev signal
                    if (!listBox.Items.MoveCurrentToPrevious())
                    {
                        listBox.Items.MoveCurrentToLast();
                    }
                }
                break;

            // Shift+Right pans forward by half a width; plain Right moves to the next slot and
            // wraps to the first.
            case Key.Right:
                // time
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    double min = (double)sciChartSurface.XAxis.VisibleRange.Min;
                    double max = (double)sciChartSurface.XAxis.VisibleRange.Max;
                    double delta = (max - min) / 2;
                    sciChartSurface.XAxis.AnimateVisibleRangeTo(new DoubleRange(min + delta, max + delta), new TimeSpan(0, 0, 0, 0, 300));
                    e.Handled = true;
                }
                else
                {
                    // next signal
                    if (!listBox.Items.MoveCurrentToNext())
                    {
                        listBox.Items.MoveCurrentToFirst();
                    }
                }
                break;

            // Shift+Up shifts every Y axis up by half its span. Plain Up moves one row up in the
            // wrapped grid of slot items, wrapping from the top row to the same column in the
            // bottom row.
            case Key.Up:
                // levels
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    using (sciChartSurface.SuspendUpdates())
                    {
                        // levels
                        foreach (var yAxis in sciChartSurface.YAxes)
                        {
                            double min = (double)yAxis.VisibleRange.Min;
                            double max = (double)yAxis.VisibleRange.Max;
                            double delta = (max - min) / 2;
                            yAxis.VisibleRange = new DoubleRange(min + delta, max + delta);
                        }
                        e.Handled = true;
                    }
                }
                else
                {
                    // prev signal
                    if (Global.ListBoxItem == null && Global.Slots.Count > 1)
                    {
                        // Without a known item container, the list's current item is moved away
                        // and back, which leaves the selection where it was.
                        if (listBox.SelectedIndex > 0)
                        {
                            listBox.Items.MoveCurrentToPrevious();
                            listBox.Items.MoveCurrentToNext();
                        }
                        else if (listBox.SelectedIndex == 0)
                        {
                            listBox.Items.MoveCurrentToNext();
                            listBox.Items.MoveCurrentToPrevious();
                        }
                    }
                    if (Global.ListBoxItem != null)
                    {
                        // Columns come from list width over item width, at least 1, as in
                        // Window_SizeChanged.
                        int columns = (int)Math.Floor(listBox.ActualWidth / Global.ListBoxItem.ActualWidth);
                        if (columns == 0) columns = 1;
                        int position = listBox.SelectedIndex;
                        if (position >= 0)
                        {
                            // Steps back one position per column and wraps below 0 to the last
                            // row. With 10 slots, 4 columns and position 1: 1→0, then wrap to 7,
                            // which is bumped to 11 because 7 − 2 + 4 < 10, then 10 and finally 9,
                            // the same column in the last row.
                            for (int i = columns; --i >= 0;)
                            {
                                if (--position < 0)
                                {
                                    position = Global.Slots.Count - Global.Slots.Count % columns - 1;
                                    if (position - i + columns < Global.Slots.Count)
                                        position += columns;
                                }
                            }
                            listBox.Items.MoveCurrentToPosition(position);
                        }
                    }
                }
                break;

            // Shift+Down shifts every Y axis down by half its span. Plain Down moves one row down,
            // wrapping to the same column in the top row.
            case Key.Down:
                // levels
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    using (sciChartSurface.SuspendUpdates())
                    {
                        // levels
                        foreach (var yAxis in sciChartSurface.YAxes)
                        {
                            double min = (double)yAxis.VisibleRange.Min;
                            double max = (double)yAxis.VisibleRange.Max;
                            double delta = (max - min) / 2;
                            yAxis.VisibleRange = new DoubleRange(min - delta, max - delta);
                        }
                        e.Handled = true;
                    }
                }
                else
                {
                    // next signal
                    if (Global.ListBoxItem == null && Global.Slots.Count > 1)
                    {
                        if (listBox.SelectedIndex > 0)
                        {
                            listBox.Items.MoveCurrentToPrevious();
                            listBox.Items.MoveCurrentToNext();
                        }
                        else if (listBox.SelectedIndex == 0)
                        {
                            listBox.Items.MoveCurrentToNext();
                            listBox.Items.MoveCurrentToPrevious();
                        }
                    }
                    if (Global.ListBoxItem != null)
                    {
                        int columns = (int)Math.Floor(listBox.ActualWidth / Global.ListBoxItem.ActualWidth);
                        if (columns == 0) columns = 1;
                        int position = listBox.SelectedIndex;
                        if (position >= 0)
                        {
                            // Moving below the last row wraps to the column index: with 10 slots
                            // and 4 columns, position 9 goes to 13, which does not exist, so it
                            // wraps to 1.
                            int below = position + columns;
                            if (below >= Global.Slots.Count)
                                below = position % columns;
                            listBox.Items.MoveCurrentToPosition(below);
                        }
                    }
                }
                break;

            // Z zooms in by a quarter on each side: on the X axis over 300 ms, or with Shift on
            // every Y axis at once. 0..8 becomes 2..6.
            case Key.Z:
                // time
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    // coarse
                    double min = (double)sciChartSurface.XAxis.VisibleRange.Min;
                    double max = (double)sciChartSurface.XAxis.VisibleRange.Max;
                    double delta = (max - min) / 4;
                    sciChartSurface.XAxis.AnimateVisibleRangeTo(new DoubleRange(min + delta, max - delta), new TimeSpan(0, 0, 0, 0, 300));
                }
                else
                {
                    // fine
                    using (sciChartSurface.SuspendUpdates())
                    {
                        // levels
                        foreach (var yAxis in sciChartSurface.YAxes)
                        {
                            double min = (double)yAxis.VisibleRange.Min;
                            double max = (double)yAxis.VisibleRange.Max;
                            double delta = (max - min) / 4;
                            yAxis.VisibleRange = new DoubleRange(min + delta, max - delta);
                        }
                    }
                }
                e.Handled = true;
                break;

            // U zooms out by half a span on each side: on X, or with Shift on every Y axis. 0..8
            // becomes −4..12.
            case Key.U:
                // time
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    double min = (double)sciChartSurface.XAxis.VisibleRange.Min;
                    double max = (double)sciChartSurface.XAxis.VisibleRange.Max;
                    double delta = (max - min) / 2;
                    sciChartSurface.XAxis.AnimateVisibleRangeTo(new DoubleRange(min - delta, max + delta), new TimeSpan(0, 0, 0, 0, 300));
                }
                else
                {
                    // levels
                    foreach (var yAxis in sciChartSurface.YAxes)
                    {
                        double min = (double)yAxis.VisibleRange.Min;
                        double max = (double)yAxis.VisibleRange.Max;
                        double delta = (max - min) / 2;
                        yAxis.VisibleRange = new DoubleRange(min - delta, max + delta);
                    }
                }
                e.Handled = true;
                break;

            // C centres the view on the cursor. With a difference cursor it zooms to the span
            // between X0 and XCursor, in ascending order and only when they differ. With a single
            // cursor it keeps the current width and centres it on the cursor.
            case Key.C:
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    if (Global.IsCursorValid)
                    {
                        if (Global.IsDifferenceCursorValid)
                        {
                            double x1 = Global.X0;
                            double x2 = Global.XCursor;
                            if (x1 != x2)
                            {
                                if (x1 > x2)
                                {
                                    double temp = x1;
                                    x1 = x2;
                                    x2 = temp;
                                }
                                sciChartSurface.XAxis.AnimateVisibleRangeTo(new DoubleRange(x1, x2), new TimeSpan(0, 0, 0, 0, 300));
                            }
                        }
                        else
                        {
                            double min = (double)sciChartSurface.XAxis.VisibleRange.Min;
                            double delta = ((double)sciChartSurface.XAxis.VisibleRange.Max - min) / 2;
                            sciChartSurface.XAxis.AnimateVisibleRangeTo(new DoubleRange(Global.XCursor - delta, Global.XCursor + delta), new TimeSpan(0, 0, 0, 0, 300));
                        }
                    }
                }
                e.Handled = true;
                break;

                // >reset view<
            case Key.D:
                // D resets ranges. Plain D sets X to signal 0's Range0..Range100. Shift+D sets Y
                // axes to their signals' reset ranges: all slots on the overview, otherwise the
                // selected slot or slots.
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    // reset time
                    sciChartSurface.XAxis.AnimateVisibleRangeTo(
                        new DoubleRange(
                            Global.Signals[0].Range0,
                            Global.Signals[0].Range100),
                            new TimeSpan(0, 0, 0, 0, 300));
                }
                else if (viewAll)
                {
                    // On the overview the ranges are set directly inside one suspended update
                    // instead of animated axis by axis.
                    using (sciChartSurface.SuspendUpdates())
                    {
                        // reset levels
                        for (int i = 1; i < Global.Slots.Count; i++)
                        {
                            seriesIndex = Global.GetSeriesIndexBySlot(i);
                            signalIndex = Global.GetSignalIndexBySlot(i);
                            sciChartSurface.YAxes[seriesIndex].VisibleRange = new DoubleRange(Global.Signals[signalIndex].Range0, Global.Signals[signalIndex].Range100);
                        }
                    }
                }
                else if (views == null)
                {
                    // reset levels
                    sciChartSurface.YAxes[seriesIndex].AnimateVisibleRangeTo(
                        new DoubleRange(
                            Global.Signals[signalIndex].Range0,
                            Global.Signals[signalIndex].Range100),
                            new TimeSpan(0, 0, 0, 0, 300));
                }
                else
                {
                    // reset levels
                    foreach (var slot in views)
                    {
                        var slotSignalIndex = Global.GetSignalIndexBySlot(slot);
                        var slotSeriesIndex = Global.GetSeriesIndexBySlot(slot);
                        sciChartSurface.YAxes[slotSeriesIndex].AnimateVisibleRangeTo(
                            new DoubleRange(
                                Global.Signals[slotSignalIndex].Range0,
                                Global.Signals[slotSignalIndex].Range100),
                                new TimeSpan(0, 0, 0, 0, 300)
                            );
                    }
                }
                e.Handled = true;
                break;

            // T zooms to the data extremes (Min/Max) instead of the reset range: the X axis
            // without Shift, and Y axes with Shift, scoped like D.
            case Key.T:
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    sciChartSurface.XAxis.AnimateVisibleRangeTo(new DoubleRange(Global.Signals[0].Min, Global.Signals[0].Max), new TimeSpan(0, 0, 0, 0, 300));
                }
                else if (viewAll)
                {
                    using (sciChartSurface.SuspendUpdates())
                    {
                        // reset levels
                        for (int i = 1; i < Global.Slots.Count; i++)
                        {
                            seriesIndex = Global.GetSeriesIndexBySlot(i);
                            signalIndex = Global.GetSignalIndexBySlot(i);
                            sciChartSurface.YAxes[seriesIndex].VisibleRange = new DoubleRange(Global.Signals[signalIndex].Min, Global.Signals[signalIndex].Max);
                        }
                    }
                }
                else if (views == null)
                {
                    sciChartSurface.YAxes[seriesIndex].AnimateVisibleRangeTo(
                        new DoubleRange(
                            Global.Signals[signalIndex].Min,
                            Global.Signals[signalIndex].Max),
                            new TimeSpan(0, 0, 0, 0, 300)
                        );
                }
                else
                {
                    foreach (var slot in views)
                    {
                        var slotSignalIndex = Global.GetSignalIndexBySlot(slot);
                        var slotSeriesIndex = Global.GetSeriesIndexBySlot(slot);
                        sciChartSurface.YAxes[slotSeriesIndex].AnimateVisibleRangeTo(
                            new DoubleRange(
                                Global.Signals[slotSignalIndex].Min,
                                Global.Signals[slotSignalIndex].Max),
                                new TimeSpan(0, 0, 0, 0, 300)
                            );
                    }
                }
                e.Handled = true;
                break;

            // N manages the cursor. When the cursor is off, N turns it on. When it is on, the
            // first N switches on difference mode, and a later N with a valid cursor makes the
            // current position the new reference X0.
            case Key.N:
                if (!CursorMenu.IsChecked)
                {
                    ExecutedCursorCommand(null, null);
                }
                else
                {
                    if (!Global.IsDifferenceCursor)
                    {
                        Global.IsDifferenceCursor = true;
                        if (Global.IsCursorValid)
                        {
                            Global.UpdateXValue(Global.XCursor, false);
                        }
                    }
                    else if (Global.IsCursorValid)
                    {
                        // To restart difference mode, the reference is set to the cursor and
                        // difference mode is switched off, the grid is refreshed, and the mode is
                        // switched on again, so both states are pushed through UpdateXValue.
                        Global.X0 = Global.XCursor;
                        Global.IsDifferenceCursor = false;
                        Global.UpdateXValue(Global.XCursor, false);

                        MainGrid.Refresh();
                        Global.IsDifferenceCursor = true;
                        Global.UpdateXValue(Global.XCursor, false);
                    }
                    RedrawChart();
                }
                e.Handled = true;
                break;

            // G toggles the chart grid; Shift+G exports the visible coordinate track as KML.
            case Key.G:
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    Global.ToggleGrid();
                }
                else
                {
                    ExportGps();
                }
                e.Handled = true;
                break;

            // Shift+E marks the maximum, Ctrl+E the minimum of the selected signal; plain E opens
            // the image export dialog.
            case Key.E:
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    ExtremaSet(ExtremaKind.Max);
                }
                else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    ExtremaSet(ExtremaKind.Min);
                }
                else
                {
                    Menu_OnExportClick(null, null);
                }
                e.Handled = true;
                break;

            // R removes all extrema markers and their dashed lines.
            case Key.R:
                ExtremaSet(ExtremaKind.None);
                e.Handled = true;
                break;

            case Key.S:
                DisplayStatistics();
                e.Handled = true;
                break;

                // previous/next signal
            case Key.Tab:
                // Tab moves the selection one slot forward and Shift+Tab one slot back, without
                // wrapping at either end.
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    if (listBox.SelectedIndex < Global.Slots.Count - 1) listBox.SelectedIndex++;
                }
                else
                {
                    if (listBox.SelectedIndex > 0) listBox.SelectedIndex--;
                }
                e.Handled = true;
                break;

            default:
                // F5 forces an immediate chart redraw. Other keys are not marked handled and reach
                // the focused control.
                if (e.Key == Key.F5)
                {
                    RedrawChart();
                    e.Handled = true;
                    break;
                }
                break;

            }
        }
    }
}
