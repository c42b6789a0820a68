using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static Zendatia.Til.Til;



using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Common.Extensions;
using SciChart.Charting.Visuals.PointMarkers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading;
using SciChart.Core.Framework;
using System.Windows.Threading;

namespace ZallaRex
{
	public static class Global
	{
		public static MainWindow MainWindow = null;
		public static SciChartSurface SciChartSurface = null;
		public static VerticalLineAnnotation ProbeLine = null;
		/// <summary>
		/// true if grid is switched on
		/// </summary>
		public static bool isGrid = true;
		public static Timestamps Timestamps = null;
		public static VerticalLineAnnotation DifferenceCursorLine = null;

		public static ListBox ListBox = null;
		public static ListBoxItem ListBoxItem = null;

		public class Signal
		{
			// important fields
			public uint SignalGroup;
			public double SampleRate;
			public int ViewIndex;       // Index into the view's slot list or -1 if not in it
			public string Name;					// signal name
			public string Unit;					// physical unit
			public string Comment;				// signal description
			public string AdditionalComment;	// additional description
			public string ToolTip;				// complete description for floating tool tip
			public double Factor;				// multiply value with Factor
			public double Offset;				// add Offset
			public double Range0;				// range only used with dynamic i2d view
			public double Range100;
			public double Min;					// real minimum value of signal
			public double Max;					// real maximum value of signal
			public bool IsSlotHidden;           // true if slot shall be masked in the chart
			public IAxis Axis;					// current Axis
			public IRenderableSeries Series;	// current Series
			public SortedList<int, string[]> Enum;	// for enumeration types

			/// <summary>
			/// Sets IsSlotHidden
			/// </summary>
			public void HideSlot(bool b = true) { 
				IsSlotHidden = b; 
			}
		};
		public static List<Signal> Signals = new List<Signal>();

		public struct AddSignal
		{
			public int Precision;
		};
		public static List<AddSignal> AddSignals = new List<AddSignal>();

		/// <summary>
		/// the number of entries in the ListView Slots is borrowed from ListBox.
		/// Important: the content of an item should not be bound to a property of the
		/// Slot class, because content update after resize will not be done: 
		/// - do not use {Binding Index} or{Binding Text}
		/// - use {Binding}
		/// 
		///	example (see MainWindow.Xaml):
		///     <DataTemplate>
		///             <TextBlock x:Name="TB1" Text="{Binding}" PreviewMouseDoubleClick="TB1_PreviewMouseDoubleClick"  />
		///     </DataTemplate>
		/// instead of
		///     <DataTemplate>
		///             <TextBlock x:Name="TB1" Text="{Binding Text}" PreviewMouseDoubleClick="TB1_PreviewMouseDoubleClick"  />
		///     </DataTemplate>
		/// </summary>
		public struct SlotItem : INotifyPropertyChanged
		{
			private int index;
			/// <summary>
			/// slot index
			/// </summary>
			public int Index 
			{
				get { return index; }
				set 
				{
					index = value;
					onPropertyChanged(this, "Index");
				}
			}

			private string text;
			/// <summary>
			/// content of the slot
			/// </summary>
			public string Text 
			{
				get { return text; }
				set
				{
					text = value;
					onPropertyChanged(this, "Text");
				}
			}

			private string toolTip;
			/// <summary>
			/// tool tip, e.g. signal description
			/// </summary>
			public string ToolTip
			{
				get { return toolTip; }
				set
				{
					toolTip = value;
					onPropertyChanged(this, "ToolTip");
				}
			}

			private bool isMarked;

			public bool IsMarked
			{
				get { return isMarked; }
				set
				{
					isMarked = value;
					onPropertyChanged(this, "IsMarked");
				}
			}

			/// <summary>
			/// sets IsMarked true (actually not necessary, more for not forgetting it)
			/// </summary>
			/// <param name="b"></param>
			public void Mark(bool b = true)
			{
				// This writes the field directly, so no PropertyChanged is raised. Since SlotItem
				// is a struct, calling it on a copy does not change the item stored in Slots.
				isMarked = b;
			}

			public SlotItem(int index, string text)
			{
				isMarked = false;
				this.index = index;
				this.text = text;
				// Without a given tool tip, the tool tip is the next slot number, counted one past
				// the current SignalBySlot length.
				this.toolTip = (Global.SignalBySlot.Count + 1).ToString();
				PropertyChanged = null;
			}

			public SlotItem(int index, string text, string toolTip)
			{
				isMarked = false;
				this.index = index;
				this.text = text;
				// An empty tool tip is stored as null, so WPF shows no tool tip at all.
				this.toolTip = (string.IsNullOrEmpty(toolTip) ? null : toolTip);
				PropertyChanged = null;
			}

			public static implicit operator string(SlotItem s)
			{
				return s.Text;
			}

			/// <summary>
			/// string representation uses slot name
			/// </summary>
			/// <returns></returns>
			public override string ToString()
			{
				return Text ?? "";
			}

			public event PropertyChangedEventHandler PropertyChanged;
			void onPropertyChanged(object sender, string propertyName)
			{
				if (PropertyChanged != null)
					PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
			}
		}
		public static ObservableCollection<SlotItem> Slots = new ObservableCollection<SlotItem>();

		// SignalBySlot has as much entries as Slots have.
		public static List<int> SignalBySlot = new List<int>();
		// SlotBySignal has as much entries as Signals have.
		public static List<int> SlotBySignal = new List<int>();
		/// <summary>
		/// returns the slot number of an signal or -1
		/// </summary>
		/// <param name="signal"></param>
		/// <returns></returns>
		public static int GetSlotIndexBySignal(int signal)
		{
			if (SlotBySignal != null && signal >= 0 && signal < SlotBySignal.Count)
				return SlotBySignal[signal];
			return -1;
		}

		/// <summary>
		/// returns the signal number of a slot number
		/// </summary>
		/// <param name="slot"></param>
		/// <returns></returns>
		public static int GetSignalIndexBySlot(int slot)
		{
			if (SignalBySlot != null && slot >= 0 && slot < SignalBySlot.Count)
				return SignalBySlot[slot];
			return -1;
		}

		/// <summary>
		/// Returns 
		/// - -1 for slot 0
		/// - -1 for non-existing slot
		/// - else the series index
		/// </summary>
		/// <param name="slot"></param>
		/// <returns>the series index </returns>
		public static int GetSeriesIndexBySlot(int slot)
		{
			// Signal s is drawn by series s - 1, because signal 0 is the x axis and has no series.
			// Slot 0 therefore gives -1, as does a slot mapped to signal 0.
			if (SignalBySlot != null && slot >= 0 && slot < SignalBySlot.Count)
				return SignalBySlot[slot] - 1;
			return -1;
		}

		public static IAxis XAxis
		{
			get
			{
				if (SciChartSurface == null)
					return null;
				return SciChartSurface.XAxis;
			}
		}

		public static View[] Views = null;
		public static int ViewIndex = -1;
		/// <summary>
		/// This resets all shared state to its startup values, including the grid switch, so a
		/// newly loaded file starts from defaults.
		/// </summary>
		public static void Clear()
		{
			Signals.Clear();
			AddSignals.Clear();
			Slots.Clear();
			Views = null;
			ViewIndex = -1;
			XCursor = 0;
			X0 = 0;
			SignalBySlot.Clear();
			SlotBySignal.Clear();
			IsDifferenceCursorValid = IsDifferenceCursor = IsCursorValid = false;
			SlotItemsValid = false;
			SortedSignalBySignal = null;
			isGrid = true;
			ListBoxItem = null;
		}

		public static string DoubleString(double val, int precision)
		{
			// The number is formatted with the current culture, so the decimal separator follows
			// the thread culture.
			return String.Format("{0:f" + precision.ToString() + "}", val);
		}

		public static bool SlotItemsValid = false;

		public class SortedItemsClass
		{
			public class Item
			{
				public int Index;
				public int InvertedIndex;
				public string Name;
			};
			public struct NameComparer : IComparer<Item>
			{
				public int Compare(Item a, Item b)
				{
					return String.Compare(a.Name, b.Name);
				}
			}
			public struct IndexComparer : IComparer<Item>
			{
				public int Compare(Item a, Item b)
				{
					// Subtraction can overflow only for extreme values. Index values here are
					// signal numbers, so they are small and non-negative.
					return a.Index - b.Index;
				}
			}
			public List<Item> items;
			public SortedItemsClass(bool sorted)
			{
				if (sorted)
				{
					items = new List<Item>();
					// Signal 0 is the x signal. It is left out of sorting and pinned at position 0
					// below, so the sorted order always starts with 0 and covers every signal.
					for (int i = 1; i < Signals.Count; i++)
					{
						Item item = new Item();
						item.Index = i;
						item.Name = Signals[i].Name;
						items.Add(item);
					}
					if (items.Count > 1)
						items.Sort(new NameComparer());
					SortedSignalBySignal = new List<int>();
					SortedSignalBySignal.Add(0);
					for (int i = 0; i < items.Count; i++)
						SortedSignalBySignal.Add(items[i].Index);
				}
				else
				{
					SortedSignalBySignal = null;
				}
			}
		}
		public static List<int> SortedSignalBySignal = null;

		/// <summary>
		/// Updates XCursor, if the chart is NOT rolled over, which sets the probe line to hidden.
		/// Generates slot names. If ProbeLine is hidden and updateProbeLine is true, the probe line is
		/// unhidden, the rollover feature is switched off, and the chart is redrawn. 
		/// </summary>
		/// <param name="x">position of probe line.</param>
		/// <param name="updateProbeLine">true if probe line shall be shown and posision updated</param>
		public static void UpdateXValue(double x, bool updateProbeLine = false)
		{
			UpdateSlotItems();
			// With rollover off and the probe line hidden there is no cursor position. Slots show
			// plain names and all cursor state is reset.
			if ((!MainWindow.RolloverModifier.IsEnabled) && ProbeLine.IsHidden)
			{
				IsDifferenceCursor = false;
				IsDifferenceCursorValid = false;
				IsCursorValid = false;
				DifferenceCursorLine.IsHidden = true;
				// Replacing Slots items resets the ListBox selection, so the selected index is
				// saved here and restored afterwards. The same is done in the branches below.
				int n = ListBox.SelectedIndex;
				for (int i = 0; i < Slots.Count; i++)
				{
					int s = GetSignalIndexBySlot(i);
					Slots[i] = new SlotItem(i, Signals[s].Name, Signals[s].ToolTip);
				}
				if (n >= 0)
					ListBox.SelectedIndex = n;
			}
			else
			{
				if (!IsDifferenceCursor)
				{
					// Signal 0 is the x signal. Its precision formats x and the differences in x.
					string xstr = DoubleString(x, AddSignals[0].Precision);
					int n = ListBox.SelectedIndex;
					String dateTimeString = "";
					if (Timestamps != null)
					{
						Timestamp tt = Timestamps.GetTimestamp(x);
						if (tt.IsAvailable)
						{
							dateTimeString = String.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", tt.Year, tt.Month, tt.Day, tt.Hour, tt.Minute, tt.Second);
						}
					}
					// A unit of "s" means x is a time in seconds, so an elapsed-time text is added
					// to the tool tip below any absolute date.
					if (Signals[0].Unit == "s")
					{
						if (dateTimeString.Length > 0)
							dateTimeString += "\n";
						dateTimeString += SecondsAsString(x, AddSignals[0].Precision);
					}
					Slots[0] = new SlotItem(0, Signals[0].Name + "\n" + xstr + " " + Signals[0].Unit, dateTimeString);
					for (int q = 1; q < Slots.Count; q++)
					{
						int s = SignalBySlot[q];
						IDataSeries dataSeries = Signals[s].Series.DataSeries;
						// Each series is sampled at its nearest point to x. The values shown are
						// recorded samples, not interpolated. An empty data series has no valid
						// index here.
						int p = dataSeries.FindIndex(x, SearchMode.Nearest);
						double y = (double)dataSeries.YValues[p];
						string ystr = DoubleString(y, AddSignals[s].Precision);
						string enumText = null;
						string enumvaluetooltip = Signals[s].ToolTip;
						if (Signals[s].Enum != null)
						{
							// The enum lookup truncates y to int. texts[0] is the display name and
							// texts[1] is an optional description. Each entry must have at least
							// two elements.
							int index = Signals[s].Enum.IndexOfKey((int)y);
							if (index >= 0)
							{
								string[] texts = Signals[s].Enum.Values[index];
								enumText = texts[0];
								if (texts[1] != null)
									enumvaluetooltip += "\n\n" + enumText + " ‒ " + texts[1];
							}
						}
						Slots[q] = new SlotItem(q, Signals[s].Name + "\n" +
							(enumText != null ? enumText : ystr + " " + Signals[s].Unit),
							enumvaluetooltip);
					}
					if (n >= 0)
						ListBox.SelectedIndex = n;
					XCursor = x;
					IsCursorValid = true;
				}
				else
				{
					XCursor = x;
					IsCursorValid = true;
					// The first update after difference mode is switched on fixes the reference
					// position X0 at the current cursor. Later updates only move the end position.
					if (IsDifferenceCursorValid == false)
					{
						X0 = XCursor;
						IsDifferenceCursorValid = true;
					}
					DifferenceCursorLine.X1 = X0;
					DifferenceCursorLine.IsHidden = false;

					string x0str = DoubleString(X0, AddSignals[0].Precision);
					string dXstr = DoubleString(x - X0, AddSignals[0].Precision);
					string dateTimeString = "";
					int n;
					if (Timestamps != null)
					{
						Timestamp tt = Timestamps.GetTimestamp(XCursor);
						if (tt.IsAvailable)
						{
							dateTimeString = String.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", tt.Year, tt.Month, tt.Day, tt.Hour, tt.Minute, tt.Second);
						}
					}
					if (Signals[0].Unit == "s")
					{
						if (dateTimeString.Length > 0)
							dateTimeString += "\n";
						dateTimeString += "@ " + SecondsAsString(X0, AddSignals[0].Precision) + "\n";
						dateTimeString += "Δ " + SecondsAsString(x - X0, AddSignals[0].Precision);
					}
					n = ListBox.SelectedIndex;
					Slots[0] = new SlotItem(0, Signals[0].Name + "\n@ " + x0str + " " + Signals[0].Unit + "\nΔ " + dXstr + " " + Signals[0].Unit, dateTimeString);
					for (int q = 1; q < Slots.Count; q++)
					{
						int s = SignalBySlot[q];
						IDataSeries dataSeries = Signals[s].Series.DataSeries;
						// In difference mode each slot shows the value at X0 on its "@" line and
						// the change to the cursor on its "Δ" line.
						int p = dataSeries.FindIndex(X0, SearchMode.Nearest);
						double yx0 = (double)dataSeries.YValues[p];
						string yx0Str = DoubleString(yx0, AddSignals[s].Precision);
						int q1 = dataSeries.FindIndex(x, SearchMode.Nearest);
						double yx1 = (double)dataSeries.YValues[q1];
						string dyStr = "Δ " + DoubleString(yx1 - yx0, AddSignals[s].Precision);

						string enumTextStart = null;
						string enumvaluetooltipStart = "";
						if (Signals[s].Enum != null)
						{
							int index = Signals[s].Enum.IndexOfKey((int)yx0);
							if (index >= 0)
							{
								string[] texts = Signals[s].Enum.Values[index];
								enumTextStart = texts[0];
								if (texts[1] != null)
									enumvaluetooltipStart += "\n\n@ " + enumTextStart + " ‒ " + texts[1];
							}
						}

						string enumTextEnd = null;
						string enumvaluetooltipEnd = "";
						if (Signals[s].Enum != null)
						{
							// For enum signals a difference between codes is meaningless, so the
							// second line shows the raw end value instead of the delta.
							dyStr = DoubleString(yx1, AddSignals[s].Precision);
							int index = Signals[s].Enum.IndexOfKey((int)yx1);
							if (index >= 0)
							{
								string[] texts = Signals[s].Enum.Values[index];
								enumTextEnd = texts[0];
								if (texts[1] != null)
									enumvaluetooltipEnd += "\n\n" + enumTextEnd + " ‒ " + texts[1];
							}
						}

						Slots[q] = new SlotItem(q, Signals[s].Name + "\n@ " + (enumTextStart != null ? enumTextStart : yx0Str + " " + Signals[s].Unit) +
							"\n" + (enumTextEnd != null ? enumTextEnd : dyStr + " " + Signals[s].Unit),
							Signals[s].ToolTip + enumvaluetooltipStart + enumvaluetooltipEnd);
					}
					if (n >= 0)
						ListBox.SelectedIndex = n;
				}
				// upade probe line and set redraw needed 
				if (updateProbeLine)
				{
					ProbeLine.X1 = XCursor;

					if (ProbeLine.IsHidden)
					{
						// Showing the probe line switches rollover off, so the two cursors are
						// never shown together. The line is placed on the main x axis and on
						// "YAxis0".
						MainWindow.RolloverModifier.IsEnabled = false;
						ProbeLine.IsHidden = false;
						ProbeLine.XAxisId = XAxis.Id;
						ProbeLine.YAxisId = "YAxis0";
					}
					MainWindow.RedrawChart();
				}
			}
			// Every update re-arms the timer, whatever branch ran.
			if (dispatcherTimer != null)
				dispatcherTimer.IsEnabled = true;
		}



		/// <summary>
		/// accurate manner of calculating SlotHeight
		/// </summary>
		public static int AccurateSlotHeightDelay = 0;

		// This ListView manages the slots:
		// - by the number of items
		// - by the selected items
		public static void UpdateSlots()
		{
			ListBox.Items.Refresh();
		}

		public static DispatcherTimer dispatcherTimer = null;

		// update signals AddSignals list and the SlotItemsValid flag
		public static void UpdateAdditionals()
		{
			AddSignals.Clear();
			AddSignals.Capacity = Signals.Count;
			for (int i = 0; i < Signals.Count; i++)
			{
				AddSignal a;
				try
				{
					// Precision is the number of decimals needed to resolve one step of Factor,
					// with a margin from the division by 9. Example: Factor 0.01 gives
					// -log10(0.00111) = 2.95, truncated to 2. It is clamped to 0..15. A Factor of
					// 0 gives log10(0) = -infinity; that cast yields no exception, so the clamp
					// has to cover it.
					a.Precision = (int)(-Math.Log10(Math.Abs(Signals[i].Factor / 9)));
					if (a.Precision < 0)
						a.Precision = 0;
					else if (a.Precision > 15)
						a.Precision = 15;
				}
				catch
				{
					a.Precision = 0;
				}
				AddSignals.Add(a);
				// Any change to precision invalidates the slot mapping, so the next
				// UpdateSlotItems rebuilds SignalBySlot and SlotBySignal.
				SlotItemsValid = false;
			}
		}

		// this method 
		// - extends the SignalBySlot list if necessary 
		// - sorts entries, if specified
		static public void UpdateSlotItems()
		{
			if (!SlotItemsValid)
			{
				// The sorted order is used only while SortedSignalBySignal matches Signals in
				// length. A stale or missing order falls back to signal order.
				if (SortedSignalBySignal == null || SortedSignalBySignal.Count != Signals.Count)
				{
					// When every signal has a slot, the mapping is a one-to-one identity, and
					// hidden flags are ignored.
					if (Slots.Count == Signals.Count)
					{
						SignalBySlot.Clear();
						SlotBySignal.Clear();
						for (int i = 0; i < Slots.Count; i++)
						{
							SignalBySlot.Add(i);
							SlotBySignal.Add(i);
						}
					}
					else
					{
						SignalBySlot.Clear();
						// Slot 0 always holds signal 0, the x signal. The remaining slots take
						// visible signals in order until Slots is full. Signals left without a
						// slot keep the value Resize gave them in SlotBySignal.
						SignalBySlot.Add(0);
						SlotBySignal.Clear();
						SlotBySignal.Resize(Signals.Count);
						int k = 1;
						for (int i = 1; i < Signals.Count; i++)
						{
							// The limit on SignalBySlot.Count keeps SignalBySlot no longer than
							// Slots, which UpdateXValue indexes by slot.
							if (!Signals[i].IsSlotHidden && SignalBySlot.Count < Slots.Count)
							{
								SignalBySlot.Add(i);
								SlotBySignal[i] = k++;
							}
						}
					}
				}
				else
				{
					if (Slots.Count == Signals.Count)
					{
						SignalBySlot.Clear();
						SlotBySignal.Clear();
						SlotBySignal.Resize(Signals.Count);
						for (int i = 0; i < Slots.Count; i++)
						{
							// SortedSignalBySignal[0] is 0, so slot 0 still maps to signal 0 in
							// sorted order.
							SignalBySlot.Add(SortedSignalBySignal[i]);
							SlotBySignal[SortedSignalBySignal[i]] = i;
						}
					}
					else
					{
						SignalBySlot.Clear();
						SignalBySlot.Add(0);
						SlotBySignal.Clear();
						SlotBySignal.Resize(Signals.Count);
						int k = 1;
						for (int i = 1; i < Signals.Count; i++)
						{
							if (!Signals[SortedSignalBySignal[i]].IsSlotHidden && SignalBySlot.Count < Slots.Count)
							{
								SignalBySlot.Add(SortedSignalBySignal[i]);
								SlotBySignal[SortedSignalBySignal[i]] = k++;
							}
						}
					}
				}
				SlotItemsValid = true;
			}
		}

		public static bool IsCursorValid = false;
		public static double XCursor = 0;

		public static bool IsDifferenceCursor = false;
		public static bool IsDifferenceCursorValid = false;
		public static double X0 = 0;

		/// <summary>
		/// returns a string representing the event time in seconds (`t`) 
		/// formatted as `[-][[d^ ]hh:mm:]ss.ss`
		/// </summary>
		/// <param name="t">time in seconds</param>
		/// <param name="precision">precision if the decimal style of seconds</param>
		/// <returns></returns>
		public static string SecondsAsString(double t, int precision)
		{
			string ss = "";
			if (t < 0)
			{
				ss = "-";
				t = -t;
			}
			// The time is split into days, hours, minutes and seconds. Example: 90061.5 gives 1
			// day, 01:01:01.5. Hours never exceed 23 because whole days are taken out first.
			int d = (int)(t / 24 / 60 / 60);
			if (d > 0)
			{
				if (d == 1)
					ss += d + " " + Properties.Resources.Day + " ";
				else
					ss += d + " " + Properties.Resources.Days + " ";
				t -= d * 24 * 60 * 60;
			}
			int h = (int)(t / 60 / 60);
			t -= h * 60 * 60;

			int m = (int)(t / 60);
			t -= m * 60;

			// Seconds shown below 10 at the given precision get a leading zero, so the seconds field
			// has at least two integer digits, as in 00:00:05.00.
			if (Double.Parse(String.Format("{0:f" + precision.ToString() + "}", t)) < 10)
			{
				ss += String.Format("{0:D2}:{1:D2}:0{2:f" + precision.ToString() + "}", h, m, t);
			}
			else
			{
				ss += String.Format("{0:D2}:{1:D2}:{2:f" + precision.ToString() + "}", h, m, t);
			}
			return ss;
		}

		/// <summary>
		/// enables or disables the series for this slot depending of the visibility value .
		/// if slotNo=0 all series (excluding the scaling slot) are set visible or hidden.
		/// The method ignores the Signals.Slot.IsHidden property.
		/// When a scaling slot series is hidden, the axis is hidden automatically and vice versa.
		/// </summary>
		/// <param name="slotNo"></param>
		/// <param name="isVisible"></param>
		public static void SetSeriesVisible(int slotNo, bool isVisible)
		{
			UpdateSlotItems();
			if (slotNo == 0)
			{
				using (Global.SciChartSurface.SuspendUpdates())
				{
					// Slot 0 stands for all slots. Updates are suspended so the chart redraws once
					// instead of once per series.
					for (int i = 1; i < Slots.Count; i++)
					{
						SetSeriesVisible(i, isVisible);
					}
				}
				UpdateGrid();
				return;
			}
			int serie = GetSeriesIndexBySlot(slotNo);
			if (serie < 0)
				return;

			if (!isVisible)
			{
				// YAxes and RenderableSeries share indices: axis i belongs to series i.
				Global.SciChartSurface.RenderableSeries[serie].IsVisible = false;
				Global.SciChartSurface.YAxes[serie].Visibility = Visibility.Collapsed;
				UpdateGrid();
				return;
			}

			// now let's set the series visible
			int numLeft = 0;
			int numRight = 0;
			// Visible axes are counted by side, not counting this series' own axis. A newly shown
			// axis goes left if the left side is empty, otherwise right if the right side is
			// empty. If both sides are in use, the series is shown without an axis.
			for (int i = 0; i < Global.SciChartSurface.YAxes.Count; i++)
			{
				if (i != serie)
					if (Global.SciChartSurface.YAxes[i].Visibility == Visibility.Visible)
						if (Global.SciChartSurface.YAxes[i].AxisAlignment == AxisAlignment.Left)
							numLeft++;
						else
							numRight++;
			}

			NumericAxis axis = (NumericAxis)Global.SciChartSurface.YAxes[serie];
			Thickness thickness = new Thickness();
			using (Global.SciChartSurface.SuspendUpdates())
			{
				if (numLeft == 0)
				{
					// The border is drawn on the side facing the plot area: right for a left axis,
					// left for a right axis.
					thickness.Left = 0;
					thickness.Right = 1;
					axis.BorderThickness = thickness;
					axis.AxisAlignment = AxisAlignment.Left;
					axis.Visibility = Visibility.Visible;
				}
				else if (numRight == 0)
				{
					thickness.Left = 1;
					thickness.Right = 0;
					axis.BorderThickness = thickness;
					axis.AxisAlignment = AxisAlignment.Right;
					axis.Visibility = Visibility.Visible;
				}
				else
				{
					Global.SciChartSurface.YAxes[serie].Visibility = Visibility.Collapsed;
				}
				Global.SciChartSurface.RenderableSeries[serie].IsVisible = true;
				UpdateGrid();
			}
		}

		public static bool GetSeriesPointMarker(int slotNo)
		{
			UpdateSlotItems();
			if (slotNo == 0)
			{
				bool b = true;
				for (int i = 1; i < Slots.Count; i++)
				{
					if (!GetSeriesPointMarker(i))
					{
						b = false;
						break;
					}
				}
				return b;
			}
			int serie = GetSeriesIndexBySlot(slotNo);
			if (serie < 0)
				return false;
			// Point markers only apply to FastLineRenderableSeries. Other series types report
			// false.
			FastLineRenderableSeries r = SciChartSurface.RenderableSeries[serie] as FastLineRenderableSeries;
			return r != null && r.PointMarker != null;
		}
		public static void SetSeriesPointMarker(int slotNo, bool isVisible)
		{
			UpdateSlotItems();
			if (slotNo == 0)
			{
				using (SciChartSurface.SuspendUpdates())
				{
					for (int i = 1; i < Slots.Count; i++)
					{
						SetSeriesPointMarker(i, isVisible);
					}
				}
				return;
			}
			int serie = GetSeriesIndexBySlot(slotNo);
			if (serie < 0)
				return;

			FastLineRenderableSeries r = SciChartSurface.RenderableSeries[serie] as FastLineRenderableSeries;
			if (r == null)
				return;

			if (!isVisible)
			{
				r.PointMarker = null;
				return;
			}
			// The marker takes the series' stroke colour, so the dots match the line.
			r.PointMarker = new EllipsePointMarker()
			{
				Fill = r.Stroke,
				Stroke = r.Stroke,
				StrokeThickness = 1,
				Width = 5,
				Height = 5
			};
		}


		/// <summary>
		/// sets y axis either to none, right, or left pos
		/// </summary>
		/// <param name="slotNo"></param>
		/// <param name="yAxisPos"> 0 : none, -1 : left, +1 : right</param>
		public static void SetAxis(int slotNo, int yAxisPos)
		{
			UpdateSlotItems();
			// Slot 0 is the x slot and has no y axis to place.
			if (slotNo <= 0)
				return;
			int serie = GetSeriesIndexBySlot(slotNo);
			if (serie < 0)
				return;

			// hide axis 
			if (yAxisPos == 0)
			{
				Global.SciChartSurface.YAxes[serie].Visibility = Visibility.Collapsed;
				UpdateGrid();
				return;
			}
			int numLeft = 0;
			int numRight = 0;
			for (int i = 0; i < Global.SciChartSurface.YAxes.Count; i++)
			{
				if (i != serie)
					if (Global.SciChartSurface.YAxes[i].Visibility == Visibility.Visible)
						if (Global.SciChartSurface.YAxes[i].AxisAlignment == AxisAlignment.Left)
							numLeft++;
						else
							numRight++;
			}

			NumericAxis axis = (NumericAxis)Global.SciChartSurface.YAxes[serie];
			Thickness thickness = new Thickness();
			// Unlike SetSeriesVisible, an explicit side is honoured even if axes are already on
			// that side.
			if (yAxisPos < 0)
			{
				thickness.Left = 0;
				thickness.Right = 1;
				axis.BorderThickness = thickness;
				axis.AxisAlignment = AxisAlignment.Left;
				axis.Visibility = Visibility.Visible;
			}
			else
			{
				thickness.Left = 1;
				thickness.Right = 0;
				axis.BorderThickness = thickness;
				axis.AxisAlignment = AxisAlignment.Right;
				axis.Visibility = Visibility.Visible;
			}
			UpdateGrid();
		}

		// updates grid. We should avoid that more then two grid are active.
		// 1. choose to be selected grid.
		//    - if main x axis grid : just set it true and switch all other off
		//    - if left y axis grid : choose first left y axis
		//      if right y axis grid : choose first right y axis
		// 2. switch unselected off, without redraw
		public static void UpdateGrid()
		{
			using (SciChartSurface.SuspendUpdates())
			{
				if (isGrid)
				{
					Global.XAxis.DrawMajorGridLines = true;
					Global.XAxis.DrawMinorGridLines = true;
					bool b = false;
					// At most one y axis draws grid lines: the first visible left axis whose
					// series is visible, or else the first such right axis. All y grids are
					// cleared first so no earlier choice stays.
					for (int i = 0; i < SciChartSurface.YAxes.Count; i++)
					{
						SciChartSurface.YAxes[i].DrawMajorGridLines = false;
						SciChartSurface.YAxes[i].DrawMinorGridLines = false;
					}
					for (int i = 0; i < SciChartSurface.YAxes.Count; i++)
					{
						if (SciChartSurface.YAxes[i].Visibility == Visibility.Visible && SciChartSurface.RenderableSeries[i].IsVisible &&
							SciChartSurface.YAxes[i].AxisAlignment == AxisAlignment.Left && !b)
						{
							SciChartSurface.YAxes[i].DrawMajorGridLines = true;
							SciChartSurface.YAxes[i].DrawMinorGridLines = true;
							b = true;
						}
					}
					for (int i = 0; i < SciChartSurface.YAxes.Count; i++)
					{
						if (SciChartSurface.YAxes[i].Visibility == Visibility.Visible && SciChartSurface.RenderableSeries[i].IsVisible &&
							SciChartSurface.YAxes[i].AxisAlignment == AxisAlignment.Right && !b)
						{
							SciChartSurface.YAxes[i].DrawMajorGridLines = true;
							SciChartSurface.YAxes[i].DrawMinorGridLines = true;
							b = true;
							break;
						}
					}
				}
				else
				{
					Global.XAxis.DrawMajorGridLines = false;
					Global.XAxis.DrawMinorGridLines = false;
					for (int i = 0; i < SciChartSurface.YAxes.Count; i++)
					{
						SciChartSurface.YAxes[i].DrawMajorGridLines = false;
						SciChartSurface.YAxes[i].DrawMinorGridLines = false;
					}
				}
			}
		}

		public static void UpdateGrid(bool val)
		{
			isGrid = val;
			UpdateGrid();
		}

		public static void ToggleGrid()
		{
			UpdateGrid(!isGrid);
			MainWindow.RedrawChart();
		}

		/// <summary>
		/// updates the x and y axis. If slot = 0 the visibilty of all axis are set as in isVisible. 
		/// If slot >= 1 only the axis to the associated slot is set as in isVisible.
		/// </summary>
		/// <param name="slotNo"></param>
		/// <param name="isVisible"></param>
		public static void SetAxisVisible(int slotNo, bool isVisible)
		{
			UpdateSlotItems();
			// A negative slot number addresses the x axis.
			if (slotNo < 0)
			{
				using (SciChartSurface.SuspendUpdates())
				{
					MainWindow.XAxisVisibility(isVisible);
				}
				return;
			}
			if (slotNo == 0)
			{
				using (Global.SciChartSurface.SuspendUpdates())
				{
					for (int i = 1; i < Slots.Count; i++)
					{
						SetAxisVisible(i, isVisible);
					}
				}
				UpdateGrid();
				return;
			}
			int serie = GetSeriesIndexBySlot(slotNo);
			if (serie < 0)
				return;
			// A hidden series keeps its axis hidden, so axis visibility is only changed for
			// visible series.
			if (!Global.SciChartSurface.RenderableSeries[serie].IsVisible)
				return;

			if (!isVisible)
			{
				SciChartSurface.YAxes[serie].Visibility = Visibility.Collapsed;
				UpdateGrid();
				return;
			}

			// now let's set the axis visible
			int numLeft = 0;
			int numRight = 0;
			for (int i = 0; i < Global.SciChartSurface.YAxes.Count; i++)
			{
				if (i != serie)
					if (Global.SciChartSurface.YAxes[i].Visibility == Visibility.Visible)
						if (Global.SciChartSurface.YAxes[i].AxisAlignment == AxisAlignment.Left)
							numLeft++;
						else
							numRight++;
			}
			NumericAxis axis = (NumericAxis)Global.SciChartSurface.YAxes[serie];
			Thickness thickness = new Thickness();
			using (Global.SciChartSurface.SuspendUpdates())
			{
				if (numLeft == 0)
				{
					thickness.Left = 0;
					thickness.Right = 1;
					axis.BorderThickness = thickness;
					axis.AxisAlignment = AxisAlignment.Left;
					axis.Visibility = Visibility.Visible;
				}
				else
				{
					thickness.Left = 1;
					thickness.Right = 0;
					axis.BorderThickness = thickness;
					axis.AxisAlignment = AxisAlignment.Right;
					axis.Visibility = Visibility.Visible;
				}
				// Collapsed axes must not keep grid lines, because their grid would still be drawn
				// without any visible scale.
				for (int i = 0; i < Global.SciChartSurface.YAxes.Count; i++)
				{
					if (Global.SciChartSurface.YAxes[i].Visibility != Visibility.Visible)
					{
						SciChartSurface.YAxes[i].DrawMajorGridLines = false;
						SciChartSurface.YAxes[i].DrawMinorGridLines = false;
					}
				}
			}
			UpdateGrid();
		}

	}
}
