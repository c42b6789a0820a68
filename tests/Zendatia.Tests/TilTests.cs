/*
 * Tests the Til reader end to end: the constructor uses TilWriter to write a measurement file and
 * its raw data file into a fresh temporary directory, with two groups of signals, their
 * properties, markers, time sections and two views, and each test loads that file and checks what
 * the reader returns. The static value arrays serve twice, first as the raw items written into the
 * records and then as the expected results, so scaled values are checked as Factor * raw + Offset.
 * Groups, signals, sections, markers and view items are addressed by numeric paths whose indices
 * count from zero. Timestamp and Timestamps are also tested directly, without a file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using ZallaRex;
using DataType = Zendatia.Til.Til.DataType;
using Sig = Zendatia.Tests.TilWriter.Sig;

namespace Zendatia.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so the constructor writes the files again and
    /// Dispose removes them around each test.
    /// </summary>
    public class TilTests : IDisposable
    {
        /// <summary>
        /// A new directory per instance, so tests run in parallel do not share files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "zr-til-" + Guid.NewGuid().ToString("N"));
        private readonly string file;
        private readonly string rawFile;

        /// <summary>
        /// Raw items per stored signal, taken at the edges of their types: force holds the int16
        /// minimum and maximum, step the int8 ones, code and word the uint8 and uint16 maxima,
        /// count a value above int.MaxValue and delta the int32 extremes.
        /// </summary>
        private static readonly double[] force = { -4, 0, 100, -32768, 32767 };
        /// <summary>
        /// Every value here is exact in float32, so the (float) casts in the iterator test compare
        /// equal.
        /// </summary>
        private static readonly double[] temp = { 1.5, -2.25, 3, 4.75, 1e6 };
        private static readonly double[] step = { -128, -1, 0, 1, 127 };
        private static readonly double[] code = { 0, 1, 2, 200, 255 };
        private static readonly double[] count = { 0, 4000000000, 7 };
        private static readonly double[] level = { 0.125, -1e10, 3 };
        /// <summary>
        /// 1L &lt;&lt; 40 lies beyond the int32 range, so only the int64 storage holds it.
        /// </summary>
        private static readonly double[] ticks = { -5, 1L << 40, 0 };
        /// <summary>
        /// The largest double below 2^64 (2^64 - 2048), so it converts to ulong without overflow
        /// and back exactly.
        /// </summary>
        private static readonly double[] ids = { 1, 2, 18446744073709549568 };
        private static readonly double[] delta = { -7, int.MaxValue, int.MinValue };
        private static readonly double[] word = { 65535, 0, 1 };

        /// <summary>
        /// A day count from 1899-12-30, as TimestampConversions shows; the .5 is noon.
        /// </summary>
        private const double Start = 45366.5;   // 2024-03-15 12:00:00

        public TilTests()
        {
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, "rec.til");
            rawFile = Path.Combine(dir, "rec.dat");
            var w = new TilWriter(rawFile);
            // Name-value pairs: the int value of Axles and the second Mass are what the asserts
            // show being left out.
            w.Variables(TilWriter.Meas + "/1/3", "Vehicle", "X1", "Mass", 1250.5, "Axles", 2, "Mass", 9.0);
            // These two lines form one name-value entry, Driver = Änne, one written as a wide
            // string and one as an ANSI string.
            w.Line(TilWriter.Meas + "/1/3/4/1", "widestring", "Driver");
            w.Line(TilWriter.Meas + "/1/3/4/2", "ansistring", "Änne");

            // Five samples at 100 per second; the stored signals give 2 + 4 + 1 + 1 = 8 bytes per
            // record, Time has no values and no bytes, and the returned path prefix addresses the
            // group's own properties.
            string g0 = w.Group(0, "Fast", 5, 100,
                new Sig { Name = "Time", Unit = "s", Type = DataType.SampleNumber, Factor = 0.01, Offset = 2 },
                new Sig { Name = "Force", Unit = "N", Type = DataType.LeInt16, Factor = 0.5, Offset = -1, Values = force },
                new Sig { Name = "Temp", Unit = "°C", Type = DataType.LeFloat32, Values = temp },
                new Sig { Name = "Step", Type = DataType.LeInt8, Values = step },
                new Sig { Name = "Code", Type = DataType.LeUInt8, Values = code });
            w.Line(g0 + "/1/2", "widestring", "front axle");
            w.Variables(g0 + "/1/3", "Channel", "A");
            // Device setup, start and read-out times; setup is a quarter day before Start, so
            // 06:00.
            w.Line(g0 + "/4/1/1", "time64", Start - 0.25);
            w.Line(g0 + "/4/1/2", "time64", Start);
            w.Line(g0 + "/4/1/3", "time64", Start + 1);
            // Section vector: each entry holds a sample offset and a start time, and the third
            // entry has no time.
            w.Line(g0 + "/4/1/4", "vector");
            w.Line(g0 + "/4/1/4/0/1", "uint64", 0);
            w.Line(g0 + "/4/1/4/0/2", "time64", Start);
            w.Line(g0 + "/4/1/4/1/1", "uint64", 3);
            // 600 / 86400 of a day is ten minutes, so this section starts at 12:10:00.
            w.Line(g0 + "/4/1/4/1/2", "time64", Start + 600 / 86400.0);
            w.Line(g0 + "/4/1/4/2/1", "uint64", 4);
            // Index 1 under /5 addresses the second signal, Force.
            string s1 = g0 + "/5/1";
            w.Line(s1 + "/1/2", "widestring", "load cell");
            w.Variables(s1 + "/1/3", "Sensor", "S1", "Gain", 0.25);
            // Read back as Attributes.Quantized; the two float64 lines below are the view default
            // minimum and maximum.
            w.Line(s1 + "/4/4/1", "uint32", 1);
            w.Line(s1 + "/6/1", "float64", -100);
            w.Line(s1 + "/6/2", "float64", 100);
            // Marker vector: name, sample index, visible flag, type, text, text angle and text
            // distance.
            w.Line(s1 + "/7", "vector");
            w.Line(s1 + "/7/0/1", "widestring", "Peak");
            w.Line(s1 + "/7/0/2", "int64", 3);
            w.Line(s1 + "/7/0/3", "uint32", 1);
            w.Line(s1 + "/7/0/4", "uint32", 2);
            w.Line(s1 + "/7/0/5", "widestring", "max");
            w.Line(s1 + "/7/0/6", "int32", 90);
            w.Line(s1 + "/7/0/7", "int32", 0);
            // A marker with only a name and a visible flag, for the defaults checked in
            // SectionsMarkersAndTimes.
            w.Line(s1 + "/7/1/1", "widestring", "Lost");
            w.Line(s1 + "/7/1/3", "uint32", 1);

            // Three samples at 1 per second; the asserted gap of 26 for the 8-byte Level means
            // 34-byte records, the sum 4 + 8 + 8 + 8 + 4 + 2 of Count to Word, and Legacy has no
            // values.
            w.Group(1, "Slow", 3, 1,
                new Sig { Name = "Index", Type = DataType.SampleNumber },
                new Sig { Name = "Count", Type = DataType.LeUInt32, Values = count },
                new Sig { Name = "Level", Unit = "m", Type = DataType.LeFloat64, Factor = 2, Offset = 1, Values = level },
                new Sig { Name = "Ticks", Type = DataType.LeInt64, Values = ticks },
                new Sig { Name = "Id", Type = DataType.LeUInt64, Values = ids },
                new Sig { Name = "Delta", Type = DataType.LeInt32, Values = delta },
                new Sig { Name = "Word", Type = DataType.LeUInt16, Factor = -1, Values = word },
                new Sig { Name = "Legacy", Type = DataType.RsvdBeInt16 });

            // View 0 gets a name and an item vector that ViewItem fills one item at a time.
            w.Line("4/4/0/1/1", "widestring", "Overview");
            w.Line("4/4/0/2", "vector");
            ViewItem(w, 0, "t", 0, 0, 0, "/3 widestring ms", "/4 float64 1000", "/18 float64 0", "/19 float64 50");
            // Extra properties as "path type value"; /4 and /5 become Factor and Offset and /7
            // RefOffset, while RefFactor keeps its default 1.
            ViewItem(w, 1, "F", 0, 0, 1, "/3 widestring kN", "/4 float64 2", "/5 float64 1", "/7 float64 0.5",
                "/8 uint32 1", "/9 int32 3", "/10 uint32 0", "/11 uint32 255", "/12 uint32 30", "/13 uint32 2",
                "/14 float64 0.1", "/15 float64 0.9", "/16 int32 1", "/17 int32 -1", "/18 float64 -10",
                "/19 float64 10", "/20 widestring ax", "/21 widestring Force", "/22 float64 -5", "/23 float64 5");
            // /6 alone sets RefFactor to 0.5 and leaves the other scaling at defaults.
            ViewItem(w, 2, "L", 0, 1, 2, "/6 float64 0.5");
            // Group 5 lies past the two groups, measurement 1 names another measurement and signal
            // 9 lies past group 1's eight signals.
            ViewItem(w, 3, "no group", 0, 5, 0);
            ViewItem(w, 4, "other meas", 1, 0, 1);
            ViewItem(w, 5, "no signal", 0, 1, 9);
            // A second view whose item vector stays empty.
            w.Line("4/4/1/1/1", "widestring", "Empty");
            w.Line("4/4/1/2", "vector");
            // Writes the file only after all lines are added; Load reads this path.
            w.Write(file);
        }

        /// <summary>
        /// Writes view item i of view 0: its name, then measurement, group and signal index, then
        /// any extra properties.
        /// </summary>
        private static void ViewItem(TilWriter w, int i, string name, int meas, int group, int signal, params string[] more)
        {
            string p = "4/4/0/2/" + i;
            w.Line(p + "/1/1", "widestring", name);
            w.Line(p + "/2/1", "uint32", meas);
            w.Line(p + "/2/2", "uint32", group);
            w.Line(p + "/2/3", "uint32", signal);
            foreach (string m in more)
            {
                // A count of 3 keeps any spaces in the value part; the value reaches Line as a
                // string even for float64 and uint32 entries.
                string[] parts = m.Split(' ', 3);
                w.Line(p + parts[0], parts[1], parts[2]);
            }
        }

        public void Dispose()
        {
            // Recursive, so the .til file and the raw data file go too.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Asserts success, so every test starts from a loaded file.
        /// </summary>
        private Til.Til Load()
        {
            var til = new Til.Til();
            Assert.True(til.Load(file));
            return til;
        }

        [Fact]
        public void LoadsGroupsAndSignalsOfTwoGroups()
        {
            using (var til = Load())
            {
                Assert.Equal(file, til.FileName);
                // Only a lower bound is checked, so later versions still pass.
                Assert.True(til.Version >= 0x01030400);
                // sorted keys, the first of a repeated key, ints left out, both string kinds
                Assert.Equal(new[] { "Driver", "Mass", "Vehicle" }, til.Variables.Keys);
                Assert.Equal(1250.5, til.Variables["Mass"]);
                Assert.Equal("X1", til.Variables["Vehicle"]);
                Assert.Equal("Änne", til.Variables["Driver"]);

                Assert.Equal(2, til.Groups.Length);
                var g0 = til.Groups[0];
                Assert.Equal(("Fast", "front axle", 5UL, 100.0), (g0.Name, g0.Comment, g0.SampleCount, g0.SampleRate));
                Assert.Equal("A", g0.Variables["Channel"]);
                Assert.Equal(new[] { "Time", "Force", "Temp", "Step", "Code" }, g0.Signals.Select(s => s.Name));
                Assert.Equal(new[] { "Index", "Count", "Level", "Ticks", "Id", "Delta", "Word", "Legacy" }, til.Groups[1].Signals.Select(s => s.Name));
                // Each signal's Group refers back to the very group object that lists it.
                Assert.All(til.Groups.SelectMany(g => g.Signals, (g, s) => (g, s)), x => Assert.Same(x.g, x.s.Group));

                var force = g0.Signals[1];
                Assert.Equal(("N", "load cell", true), (force.Unit, force.Comment, force.Attributes.Quantized));
                Assert.Equal(new[] { "Gain", "Sensor" }, force.Variables.Keys);
                Assert.Equal((-100.0, 100.0), (force.ViewDefaults.Min, force.ViewDefaults.Max));
                Assert.Equal((DataType.LeInt16, 0.5, -1.0), (force.Raw.DataType, force.Raw.Factor, force.Raw.Offset));
                // records of 2 + 4 + 1 + 1 bytes: the storage offset is the place in the record
                Assert.Equal((rawFile, 0UL, 2U, 6U), (force.Raw.Storage.FileName, force.Raw.Storage.Offset, force.Raw.Storage.DataSize, force.Raw.Storage.Gap));
                // Temp follows Force's 2 bytes and skips 8 - 4 = 4 bytes.
                Assert.Equal((2UL, 4U), (g0.Signals[2].Raw.Storage.Offset, g0.Signals[2].Raw.Storage.Gap));
                Assert.Equal(new[] { 0U, 2U, 4U, 1U, 1U }, g0.Signals.Select(s => s.Raw.Iterator.ItemSize));
                // The scaled iterator yields 8-byte doubles for every signal, the Time signal
                // included.
                Assert.All(g0.Signals, s => Assert.Equal((5UL, 5UL, 8U), (s.Iterator.ItemCount, s.Raw.Iterator.ItemCount, s.Iterator.ItemSize)));

                // the second group's block follows the first's 5 records of 8 bytes
                var level = til.Groups[1].Signals[2];
                Assert.Equal(("m", DataType.LeFloat64, 2.0, 1.0), (level.Unit, level.Raw.DataType, level.Raw.Factor, level.Raw.Offset));
                // 40 bytes of group 0's block plus Count's 4 bytes put Level at 44.
                Assert.Equal((44UL, 26U), (level.Raw.Storage.Offset, level.Raw.Storage.Gap));
                // missing properties: defaults
                var time = g0.Signals[0];
                // The Time signal has none of its properties written.
                Assert.Equal(("", "", 0, false, 0.0), (time.Comment, time.Raw.Storage.FileName, time.Variables.Count, time.Attributes.Quantized, time.ViewDefaults.Max));
                Assert.Empty(time.Markers);
                // Index was written with no factor, so Factor defaults to 1.
                Assert.Equal(1.0, til.Groups[1].Signals[0].Raw.Factor);

                // Clear drops the loaded state back to null.
                til.Clear();
                Assert.Null(til.FileName);
                Assert.Null(til.Groups);
            }
        }

        [Fact]
        public void ViewItemsResolveToTheirSignalsAndTheRefSignal()
        {
            using (var til = Load())
            {
                // Views keep the order they were written in.
                Assert.Equal(new[] { "Overview", "Empty" }, til.Views.Select(v => v.Name));
                Assert.Empty(til.Views[1].Items);
                var items = til.Views[0].Items;
                Assert.Equal(new[] { "t", "F", "L", "no group", "other meas", "no signal" }, items.Select(i => i.Name));
                var g = til.Groups;

                // Item t points at group 0's SampleNumber signal, so it is the reference signal
                // itself.
                Assert.True(items[0].Info.IsRefSignal);
                Assert.Same(g[0].Signals[0], items[0].Info.Signal);
                Assert.Equal(("ms", 1000.0, 0.0, 50.0), (items[0].Unit, items[0].Factor, items[0].AxisMin, items[0].AxisMax));

                var f = items[1];
                Assert.False(f.Info.IsRefSignal);
                Assert.Same(g[0].Signals[1], f.Info.Signal);
                // The reference signal is the group's first signal, Time.
                Assert.Same(g[0].Signals[0], f.Info.RefSignal);
                Assert.Equal(("kN", 2.0, 1.0, 1.0, 0.5), (f.Unit, f.Factor, f.Offset, f.RefFactor, f.RefOffset));
                Assert.Equal((true, false, 3, 255U, 30U, 2U), (f.IsSlotVisible, f.IsCurveVisible, f.Digits, f.CurveColor, f.CurveThickness, f.CurveLinePattern));
                Assert.Equal((0.1, 0.9, 1, -1, -10.0, 10.0), (f.Begin, f.End, f.AxisPosition, f.XAxisPosition, f.AxisMin, f.AxisMax));
                Assert.Equal(("ax", "Force", -5.0, 5.0), (f.AxisName, f.AxisTitle, f.AxisDefaultMin, f.AxisDefaultMax));

                // the program's lookup: group index, signal name and unit
                var l = items[2];
                Assert.Equal(1U, l.Info.GroupIndex);
                Assert.Same(g[1].Signals[2], l.Info.Signal);
                Assert.Same(g[1].Signals[0], l.Info.RefSignal);
                // Unit, Factor and Offset keep their defaults; only RefFactor was written.
                Assert.Equal(("", 1.0, 0.0, 0.5, 0.0), (l.Unit, l.Factor, l.Offset, l.RefFactor, l.RefOffset));

                // a group past the groups and another measurement resolve nothing; a signal past
                // the group's signals keeps only the reference signal
                Assert.Equal((5U, 1U), (items[3].Info.GroupIndex, items[4].Info.MeasIndex));
                Assert.All(items.Skip(3).Take(2), i => Assert.True(i.Info.Signal == null && i.Info.RefSignal == null));
                // Group 1 exists, so its reference signal resolves although signal 9 does not.
                Assert.Null(items[5].Info.Signal);
                Assert.Same(g[1].Signals[0], items[5].Info.RefSignal);
            }
        }

        [Fact]
        public void SectionsMarkersAndTimes()
        {
            using (var til = Load())
            {
                var time = til.Groups[0].Time;
                // The three times from the group's time properties, with the same day values as
                // written.
                Assert.Equal((Start - 0.25, Start, Start + 1), (time.DeviceSetup.Time64, time.Start.Time64, time.DeviceReadOut.Time64));
                Assert.Equal((2024, 3, 15, 6), (time.DeviceSetup.Year, time.DeviceSetup.Month, time.DeviceSetup.Day, time.DeviceSetup.Hour));
                Assert.Equal(new[] { 0UL, 3UL, 4UL }, time.Sections.Select(s => s.SampleOffset));
                // Start + 600 / 86400 days traces to 12:10:00.
                Assert.Equal((12, 10, 0), (time.Sections[1].Start.Hour, time.Sections[1].Start.Minute, time.Sections[1].Start.Second));
                Assert.False(time.Sections[2].Start.IsAvailable);
                Assert.Empty(til.Groups[1].Time.Sections);
                Assert.False(til.Groups[1].Time.Start.IsAvailable);

                var m = til.Groups[0].Signals[1].Markers;
                Assert.Equal(2, m.Length);
                // Each value traces to the marker lines /7/0/1 to /7/0/7.
                Assert.Equal(("Peak", 3L, 2U, "max", 90, 0), (m[0].Name, m[0].SampleIndex, m[0].Type, m[0].Text, m[0].TextAngle, m[0].TextDistance));
                Assert.True(m[0].IsVisible && m[0].IsTextAngleValid && m[0].IsTextDistanceValid);
                // no sample index: not visible though marked visible; no angle or distance: -1
                Assert.Equal(("Lost", -1L, true, false), (m[1].Name, m[1].SampleIndex, m[1].VisibleAttribute, m[1].IsVisible));
                Assert.Equal((-1, -1, false, false), (m[1].TextAngle, m[1].TextDistance, m[1].IsTextAngleValid, m[1].IsTextDistanceValid));
            }
        }

        [Fact]
        public void GetValuesScalesTheImageAsTheProgramReadsIt()
        {
            using (var til = Load())
            {
                // Both groups' blocks sit in the one raw file, so a single image serves every
                // signal.
                byte[] image = File.ReadAllBytes(til.Groups[0].Signals[1].Raw.Storage.FileName);
                // Lined up with the signals read below; null stands for a SampleNumber signal.
                double[][] written = { null, force, temp, step, code, null, count, level, ticks, ids, delta, word };
                int k = 0;
                foreach (var group in til.Groups)
                    foreach (var s in group.Signals.Take(group == til.Groups[0] ? 5 : 7))
                    {
                        // Five values for group 0 and three for group 1, from the first signal's
                        // item count.
                        var values = new double[group.Signals[0].Iterator.ItemCount];
                        Assert.True(s.Raw.GetValues(ref image, ref values));
                        // A SampleNumber signal's raw values are the sample indices 0 to n - 1.
                        double[] raw = written[k++] ?? Enumerable.Range(0, values.Length).Select(i => (double)i).ToArray();
                        Assert.Equal(raw.Select(v => s.Raw.Factor * v + s.Raw.Offset), values);
                    }
                // Time is 0.01 * i + 2; decimal literals such as 2.01 need not match that to the
                // last bit, so the comparer allows a small error.
                Assert.Equal(new[] { 2.0, 2.01, 2.02, 2.03, 2.04 }, Get(til.Groups[0].Signals[0], image, 5), new Tolerance());
                // Force as 0.5 * raw - 1: -4 gives -3, 100 gives 49, -32768 gives -16385 and 32767
                // gives 16382.5.
                Assert.Equal(new[] { -3.0, -1, 49, -16385, 16382.5 }, Get(til.Groups[0].Signals[1], image, 5));
                // Level as 2 * raw + 1: 0.125 gives 1.25, -1e10 gives -2e10 + 1 and 3 gives 7.
                Assert.Equal(new[] { 1.25, -2e10 + 1, 7 }, Get(til.Groups[1].Signals[2], image, 3));

                // a type without a case leaves the values as they are; only null arguments fail
                var legacy = til.Groups[1].Signals[7].Raw;
                var kept = new[] { 9.0, 9, 9 };
                Assert.True(legacy.GetValues(ref image, ref kept));
                // Filled with 9 first, so the unchanged values show nothing was written.
                Assert.Equal(new[] { 9.0, 9, 9 }, kept);
                byte[] none = null;
                Assert.False(legacy.GetValues(ref none, ref kept));
                double[] noValues = null;
                Assert.False(legacy.GetValues(ref image, ref noValues));
            }
        }

        /// <summary>
        /// Ignores the result, so on failure the caller sees the zeros of a new array.
        /// </summary>
        private static double[] Get(Til.Til.Signal s, byte[] image, int n)
        {
            var values = new double[n];
            s.Raw.GetValues(ref image, ref values);
            return values;
        }

        /// <summary>
        /// Compares doubles within 1e-12; GetHashCode is constant so that values equal under this
        /// test never hash apart.
        /// </summary>
        private class Tolerance : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) { return Math.Abs(a - b) < 1e-12; }
            public int GetHashCode(double d) { return 0; }
        }

        [Fact]
        public void IteratorCopyToReadsTheRawAndScaledItems()
        {
            using (var til = Load())
            {
                var g0 = til.Groups[0].Signals;
                var g1 = til.Groups[1].Signals;
                // the signal's iterator gives scaled doubles, the raw one the stored items
                Assert.True(g0[1].Iterator.CopyTo(out double[] scaled));
                Assert.Equal(force.Select(v => 0.5 * v - 1), scaled);
                Assert.True(g0[0].Iterator.CopyTo(out double[] times));
                Assert.Equal(new[] { 2.0, 2.01, 2.02, 2.03, 2.04 }, times, new Tolerance());
                // Each raw iterator is read with the element type that matches its stored item
                // size.
                AssertRaw(g0[1], force.Select(v => (short)v));
                AssertRaw(g0[2], temp.Select(v => (float)v));
                AssertRaw(g0[3], step.Select(v => (sbyte)v));
                AssertRaw(g0[4], code.Select(v => (byte)v));
                AssertRaw(g1[1], count.Select(v => (uint)v));
                AssertRaw(g1[2], level);
                AssertRaw(g1[3], ticks.Select(v => (long)v));
                AssertRaw(g1[4], ids.Select(v => (ulong)v));
                AssertRaw(g1[5], delta.Select(v => (int)v));
                AssertRaw(g1[6], word.Select(v => (ushort)v));

                // CopyTo rewinds after partial reads
                var first = new short[2];
                Assert.True(g0[1].Raw.Iterator.Rewind());
                Assert.True(g0[1].Raw.Iterator.CopyNextItemsTo(ref first));
                Assert.True(g0[1].Raw.Iterator.CopyNextItemsTo(ref first));
                Assert.Equal(new short[] { 100, -32768 }, first);
                Assert.True(g0[1].Raw.Iterator.CopyTo(out short[] again));
                // -4 is item 0, so CopyTo started from the first item again.
                Assert.Equal((short)-4, again[0]);

                // an item size other than T's, a T with no case, and a sample number without iterator
                Assert.False(g0[1].Raw.Iterator.CopyTo(out int[] wrongSize));
                Assert.Null(wrongSize);
                Assert.False(g0[3].Raw.Iterator.CopyTo(out char[] noCase));
                Assert.Null(noCase);
                // Time has no stored items, so its raw iterator is not available.
                Assert.False(g0[0].Raw.Iterator.IsAvailable);
                Assert.False(g0[0].Raw.Iterator.CopyTo(out double[] noIterator));
                Assert.Null(noIterator);
            }
        }

        /// <summary>
        /// T must match the signal's stored item type; CopyTo creates the array.
        /// </summary>
        private static void AssertRaw<T>(Til.Til.Signal s, System.Collections.Generic.IEnumerable<T> expected)
        {
            Assert.True(s.Raw.Iterator.CopyTo(out T[] values));
            Assert.Equal(expected, values);
        }

        [Fact]
        public void MissingFileLoadsNothing()
        {
            using (var til = Load())
            {
                // A failed load leaves nothing from the earlier successful one.
                Assert.False(til.Load(Path.Combine(dir, "missing.til")));
                Assert.True(til.FileName == null && til.Variables == null && til.Groups == null && til.Views == null);
                // A null name fails the same way and also leaves the state at null.
                Assert.False(til.Load(null));
                Assert.True(til.FileName == null && til.Variables == null && til.Groups == null && til.Views == null);
                // the same object loads again
                Assert.True(til.Load(file));
                Assert.Equal(2, til.Groups.Length);
            }
        }

        [Fact]
        public void TimestampConversions()
        {
            // a date before 1928 keeps Time64 * TicksPerDay below 2^53, exact to the tick
            var date = new DateTime(1920, 6, 1, 12, 30, 45).AddTicks(1234570);
            var t = new Til.Til.Timestamp(date);
            // Time64 counts days since 1899-12-30, checked to nine decimal places.
            Assert.Equal((date - new DateTime(1899, 12, 30)).TotalDays, t.Time64, 9);
            // microseconds come out even: 123457 becomes 123456
            Assert.Equal((1920, 6, 1, 12, 30, 45, 123456), (t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, t.Microsecond));
            // A round trip through the day-count constructor gives the same fields.
            var d = new Til.Til.Timestamp(t.Time64);
            Assert.Equal((t.Year, t.Second, t.Microsecond), (d.Year, d.Second, d.Microsecond));

            // -693593 days before 1899-12-30 is the first day of year 1.
            Assert.Equal((1, 1, 1), (new Til.Til.Timestamp(-693593).Year, new Til.Til.Timestamp(-693593).Month, new Til.Til.Timestamp(-693593).Day));
            // 0 is the epoch itself, -693593.5 lies half a day before year 1 and 2958466 one day
            // past 9999-12-31; none of them is a time.
            foreach (double none in new[] { 0, -693593.5, 2958466 })
            {
                var n = new Til.Til.Timestamp(none);
                Assert.False(n.IsAvailable);
                // An unavailable timestamp keeps the day count it was given but reports zero
                // fields.
                Assert.Equal((none, 0, 0), (n.Time64, n.Day, n.Second));
                Assert.Equal("", n.ToString());
            }
            // A DateTime at the epoch maps to 0 and so to no time.
            Assert.False(new Til.Til.Timestamp(new DateTime(1899, 12, 30)).IsAvailable);

            var culture = CultureInfo.CurrentCulture;
            try
            {
                var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                // Only the percent decimal separator changes; the asserted text shows ToString
                // puts that separator before the microseconds.
                comma.NumberFormat.PercentDecimalSeparator = ",";
                CultureInfo.CurrentCulture = comma;
                Assert.Equal("1920-06-01 12:30:45,123456", t.ToString());
            }
            finally
            {
                // Restores the culture so later tests on this thread are not affected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TimestampsMapXToTheSectionBelow()
        {
            var ts = new Timestamps();
            ts.Items = new Timestamps.Item[0];
            // With no items there is no section to count from.
            Assert.False(ts.GetTimestamp(5).IsAvailable);

            // With the default scale the asserts show X counting seconds: each item anchors a
            // start time at its X, and the third anchor has no time.
            ts.Items = new[] {
                new Timestamps.Item { X = 0, Start = new Til.Til.Timestamp(Start) },
                new Timestamps.Item { X = 10, Start = new Til.Til.Timestamp(Start + 1) },
                new Timestamps.Item { X = 20, Start = new Til.Til.Timestamp(0) } };
            // 5 is at or above X = 0 and below 10, so 5 seconds after Start.
            Assert.Equal("2024-03-15 12:00:05", ts.GetTimestampString(5));
            Assert.Equal("2024-03-16 12:00:00", ts.GetTimestampString(10));
            // The second anchor plus 19 - 10 = 9 seconds.
            Assert.Equal("2024-03-16 12:00:09", ts.GetTimestampString(19));
            // below the first item it counts back from the first
            Assert.Equal("2024-03-15 11:59:57", ts.GetTimestampString(-3));
            // an anchor without a start gives no time, also past the end
            Assert.False(ts.GetTimestamp(20).IsAvailable);
            Assert.False(ts.GetTimestamp(100).IsAvailable);

            ts.Items = ts.Items.Take(2).ToArray();
            // Only two anchors remain, so 40 counts 30 seconds from the second.
            Assert.Equal("2024-03-16 12:00:30", ts.GetTimestampString(40));
            // X is xFactor * seconds + xOffset (a reference item in ms): the offset cancels
            ts.xFactor = 1000;
            ts.xOffset = 250;
            ts.Items = new[] { new Timestamps.Item { X = 250, Start = new Til.Til.Timestamp(Start) } };
            Assert.Equal(Start, ts.GetTimestamp(250).Time64, 9);
            // (1500 - 250) / 1000 = 1.25 seconds after Start, so second 1 and 250000 microseconds.
            var later = ts.GetTimestamp(250 + 1250);
            Assert.Equal((0, 1, 250000), (later.Minute, later.Second, later.Microsecond));
        }
    }
}
