/*
 * Checks Mdf4Reader against MDF4 and MDF3 files that MdfWriter builds in a temporary folder, which
 * Dispose deletes. Each test writes a file, loads it and compares header fields, time stamps,
 * groups, signal names, units and comments with what was written. It then reads samples through
 * GetData, which returns x and y arrays with their bounds, and fails when signals are read out of
 * order or have no values. Further tests cover scaling and enum tables parsed from channel
 * comments, enum ini files beside the recording, display names, and files that do not load.
 */
using System;
using System.IO;
using Xunit;
using Zendatia.Mdf4;

namespace Zendatia.Tests
{
    public class Mdf4ReaderTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("zr-mdf-").FullName;
        /// <summary>
        /// Nanoseconds from the Unix epoch to 1 March 2024 12:00 UTC. A tick is 100 ns, so the tick
        /// count is multiplied by 100.
        /// </summary>
        static readonly long ns2024 = (new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc) - DateTime.UnixEpoch).Ticks * 100;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string PathOf(string name) => Path.Combine(dir, name);

        /// <summary>
        /// Factor 1 and Offset 0 stay at their defaults, so Write4 adds no conversion block for
        /// these channels.
        /// </summary>
        static MdfChannel Ch(string name, int dataType, int bits, string comment, params double[] raw) =>
            new MdfChannel { Name = name, DataType = dataType, Bits = bits, Comment = comment, Raw = raw };

        static MdfGroup Group(double[] times, params MdfChannel[] channels) => new MdfGroup { Times = times, Channels = channels };

        /// <summary>
        /// Writes an MDF4 file with no offsets, flags or header texts, then loads it. The 40 is the
        /// length at which the comment test expects long enum texts to be cut.
        /// </summary>
        static Mdf4Reader Load4(string path, params MdfGroup[] groups)
        {
            MdfWriter.Write4(path, ns2024, 0, 0, 0, null, null, groups);
            var mdf = new Mdf4Reader { MaxTextSignalSize = 40 };
            Assert.True(mdf.Load(path));
            return mdf;
        }

        /// <summary>
        /// Asserts that GetData succeeds and returns y, with x through the out parameter. The four
        /// bounds are dropped.
        /// </summary>
        static double[] Y(Mdf4Reader.Signal signal, out double[] x)
        {
            Assert.True(signal.GetData(out x, out var y, out _, out _, out _, out _));
            return y;
        }

        [Fact]
        public void Mdf4_LoadReadsHeaderGroupsSignalsAndData()
        {
            var path = PathOf("drive.mf4");
            // Unsigned 16 bit by default, with a linear conversion. Raw 0, 100 and 65535 become 0
            // × 0.5 + 10 = 10, then 60 and 32777.5.
            var speed = new MdfChannel { Name = "Ecu.Bus.speed", Unit = "km/h", Comment = "vehicle speed", Factor = 0.5, Offset = 10, Raw = new double[] { 0, 100, 65535 } };
            // The comment is MD XML. Comment shows the decoded TX text, while ChannelComment keeps
            // the XML as written.
            var temp = Ch("temp", 2, 16, "<CNcomment><TX>coolant &amp; oil</TX></CNcomment>", -40, 0, 125);
            temp.Unit = "°C";
            // Volt has no comment link and an empty unit text, so both read back as empty strings.
            var volt = Ch("volt", 4, 32, null, 1.5, -2.25, 12);
            var group = new MdfGroup
            {
                AcqName = "CAN1", Comment = "<DGcomment><TX>dg</TX></DGcomment>", CgComment = "<CGcomment><TX>cg</TX></CGcomment>",
                SiName = "Bus", SiPath = "Vehicle/CAN1", SiComment = "<SIcomment><TX>si</TX></SIcomment>",
                Times = new[] { 0, 0.1, 0.2 }, Channels = new[] { speed, temp, volt }
            };
            // The start time is 250,000,000 ns, that is 0.25 s, after noon.
            MdfWriter.Write4(path, ns2024 + 250000000, 60, 60, 2, "<HDcomment><TX>Test drive</TX></HDcomment>", "<FHcomment><TX>written</TX></FHcomment>", group);
            // The 30 minute correction moves 12:00:00.250 UTC to the 12:30:00.250 asserted below.
            using var mdf = new Mdf4Reader { TimeCorrectionInMinutes = 30 };

            Assert.True(mdf.Load(path));

            Assert.Equal(Mdf4Reader.FormatType.Mdf4, mdf.Format);
            Assert.Equal(410u, mdf.Version);
            Assert.Equal("<HDcomment><TX>Test drive</TX></HDcomment>", mdf.Header);
            Assert.Equal("<FHcomment><TX>written</TX></FHcomment>", mdf.FileHistory);
            Assert.Equal(Path.GetFullPath(path), mdf.FileName);
            // Flag 0x02: the time zone and DST offsets (60 + 60 minutes) give the local FileTime.
            // The tests run in Europe/Berlin (tests.runsettings): the UTC time takes no local offset.
            var utc = new DateTime(2024, 3, 1, 12, 30, 0, 250);
            Assert.True(mdf.IsTimeOffsetValid);
            Assert.False(mdf.IsLocalTime);
            Assert.Equal(utc, mdf.FileTimeUtc);
            Assert.Equal(utc.AddMinutes(120), mdf.FileTime);

            // Both names read CAN1, the CG acquisition name. The DG that was written has no name
            // of its own.
            var g = Assert.Single(mdf.Groups);
            Assert.Equal(new[] { "CAN1", "<DGcomment><TX>dg</TX></DGcomment>", "CAN1", "<CGcomment><TX>cg</TX></CGcomment>" },
                new[] { g.Name, g.Comment, g.ChannelGroupName, g.ChannelGroupComment });
            Assert.Equal(new[] { "Bus", "Vehicle/CAN1", "<SIcomment><TX>si</TX></SIcomment>" },
                new[] { g.ChannelGroupSIName, g.ChannelGroupSIPath, g.ChannelGroupSIComment });
            // The master channel t [s] is not among Signals. SampleCount is the CG cycle count of
            // 3.
            Assert.Equal(("t", "s", 3UL), (g.TimeSignalName, g.TimeSignalUnit, g.SampleCount));
            Assert.Equal((0.0, 0.2), (g.XMin, g.XMax));
            // The spacing is 0.1 s, compared to 12 decimal places because 0.1 has no exact binary
            // value.
            Assert.Equal(0.1, g.SampleRate, 12);
            Assert.Equal(Mdf4Reader.MonotonyType.StrictIncrease, g.Monotony);

            Assert.Equal(new[] { "Ecu.Bus.speed", "temp", "volt" }, Array.ConvertAll(g.Signals, s => s.Name));
            Assert.Equal(new[] { "km/h", "°C", "" }, Array.ConvertAll(g.Signals, s => s.Unit));
            Assert.Equal(new[] { "vehicle speed", "coolant & oil", "" }, Array.ConvertAll(g.Signals, s => s.Comment));
            Assert.Equal("<CNcomment><TX>coolant &amp; oil</TX></CNcomment>", g.Signals[1].ChannelComment);
            // Without a DisplayNames map, Ecu.Bus.speed shortens to speed. The names test below
            // gives a different result with a map set.
            Assert.Equal("speed", g.Signals[0].ShortName);

            Assert.True(g.Signals[0].GetData(out var x, out var y, out var minX, out var maxX, out var minY, out var maxY));
            Assert.Equal(new[] { 0, 0.1, 0.2 }, x);
            Assert.Equal(new[] { 10, 60, 32777.5 }, y);
            Assert.Equal((0.0, 0.2, 10.0, 32777.5), (minX, maxX, minY, maxY));
            Assert.Equal((0.0, 0.2), (g.TimeMin, g.TimeMax));
            // Temp is signed 16 bit, so −40 comes back negative from its two's complement bits.
            Assert.True(g.Signals[1].GetData(out _, out y, out _, out _, out minY, out maxY));
            Assert.Equal(new double[] { -40, 0, 125 }, y);
            Assert.Equal((-40.0, 125.0), (minY, maxY));
            Assert.Equal(new[] { 1.5, -2.25, 12 }, Y(g.Signals[2], out _));
        }

        [Fact]
        public void Mdf3_LoadReadsHeaderTextsTimeAndRecordsOfEachGroup()
        {
            var path = PathOf("old.dat");
            // Unsigned 8 bit with factor 25, so raw 0, 40 and 255 give 0, 1000 and 6375.
            var rpm = new MdfChannel { Name = "rpm", Unit = "1/min", Comment = "engine speed", Bits = 8, Factor = 25, Raw = new double[] { 0, 40, 255 } };
            // This name has 39 characters, too long for the 32 byte name field, so it must come
            // back whole from the long name TX.
            var brake = new MdfChannel { Name = "Vehicle.Chassis.Brake.PressureFrontLeft", Unit = "bar", DataType = 4, Bits = 64, Raw = new[] { 1.25, -0.5 } };
            var gear = Ch("gear", 2, 8, null, -1, 3);
            // The four texts fill author, organisation, project and subject in that order.
            MdfWriter.Write3(path, "06:05:2024", "07:08:09", new[] { "Ann", "Org", "Proj", "Subj" },
                Group(new[] { 0, 0.01, 0.02 }, rpm), Group(new[] { 5, 5.5 }, brake, gear));
            // With 60 minutes added, 07:08:09 on 6 May 2024 becomes the 08:08:09 asserted below.
            using var mdf = new Mdf4Reader { TimeCorrectionInMinutes = 60 };

            Assert.True(mdf.Load(path));

            Assert.Equal((Mdf4Reader.FormatType.Mdf3, 330u), (mdf.Format, mdf.Version));
            Assert.Equal(new[] { "Ann", "Org", "Proj", "Subj", "06:05:2024", "07:08:09" },
                new[] { mdf.Author, mdf.Organisation, mdf.Project, mdf.Subject, mdf.Date, mdf.Time });
            // The MDF3 HD that was written has no comment link, so Header stays null.
            Assert.Null(mdf.Header);
            // No time flags in MDF3: FileTime is the UTC time from the seconds, corrected by 60 minutes.
            Assert.Equal(new DateTime(2024, 5, 6, 8, 8, 9), mdf.FileTimeUtc);
            Assert.Equal(mdf.FileTimeUtc, mdf.FileTime);

            Assert.Equal(2, mdf.Groups.Length);
            // The MDF3 CG that was written carries no name, so Name is null.
            Assert.Null(mdf.Groups[0].Name);
            // The second group's range comes from its own time stamps, 5 and 5.5.
            Assert.Equal((5.0, 5.5), (mdf.Groups[1].XMin, mdf.Groups[1].XMax));
            var rpmSignal = mdf.Groups[0].Signals[0];
            Assert.Equal(("rpm", "1/min", "engine speed"), (rpmSignal.Name, rpmSignal.Unit, rpmSignal.Comment));
            Assert.Equal(new[] { "Vehicle.Chassis.Brake.PressureFrontLeft", "gear" }, Array.ConvertAll(mdf.Groups[1].Signals, s => s.Name));
            Assert.Equal("bar", mdf.Groups[1].Signals[0].Unit);

            Assert.Equal(new double[] { 0, 1000, 6375 }, Y(rpmSignal, out var x));
            Assert.Equal(new[] { 0, 0.01, 0.02 }, x);
            Assert.Equal(new[] { 1.25, -0.5 }, Y(mdf.Groups[1].Signals[0], out x));
            Assert.Equal(new double[] { 5, 5.5 }, x);
            // Gear is signed 8 bit: raw −1 is stored as 0xFF and read back as −1.
            Assert.Equal(new double[] { -1, 3 }, Y(mdf.Groups[1].Signals[1], out _));
        }

        [Fact]
        public void GetData_DecodesBitFieldsAndLeavesOutInvalidSamples()
        {
            // The second and fourth samples carry the invalidation bit. Channel index 3 picks bit
            // 3 of each record's invalidation byte.
            var flag = Ch("flag", 0, 1, null, 1, 0, 1, 1);
            flag.Invalid = new[] { false, true, false, true };
            // Values sit at both ends of the signed 12 bit range, −2048 and 2047. The third sample
            // is marked invalid.
            var s12 = Ch("s12", 2, 12, null, -2048, 2047, -1, 5);
            s12.Invalid = new[] { false, false, true, false };
            // The bits fall as follows: master 0 to 63, nibble 64 to 67, s12 68 to 79, d 80 to
            // 143, flag 144, wide 145 to 177. Several fields therefore start or end inside a byte.
            using var mdf = Load4(PathOf("bits.mf4"), Group(new[] { 1, 2, 3, 4.0 },
                Ch("nibble", 0, 4, null, 3, 15, 0, 9), s12, Ch("d", 4, 64, null, Math.PI, -1e300, 0, 2), flag,
                Ch("wide", 0, 33, null, 0x1FFFFFFFF, 1, 0, 7)));
            var s = mdf.Groups[0].Signals;

            Assert.Equal(new double[] { 3, 15, 0, 9 }, Y(s[0], out _));
            // The invalid third sample, at time 3, is left out of both arrays.
            Assert.Equal(new double[] { -2048, 2047, 5 }, Y(s[1], out var x));
            Assert.Equal(new double[] { 1, 2, 4 }, x);
            Assert.Equal(new[] { Math.PI, -1e300, 0, 2 }, Y(s[2], out _));
            // Only the samples at times 1 and 3 remain, and all four bounds cover just those.
            Assert.True(s[3].GetData(out x, out var y, out var minX, out var maxX, out var minY, out var maxY));
            Assert.Equal(new double[] { 1, 3 }, x);
            Assert.Equal(new double[] { 1, 1 }, y);
            Assert.Equal((1.0, 3.0, 1.0, 1.0), (minX, maxX, minY, maxY));
            // 33 bits from bit 145: five bytes, starting mid-byte.
            Assert.Equal(new double[] { 0x1FFFFFFFF, 1, 0, 7 }, Y(s[4], out _));
        }

        [Fact]
        public void Select_ReadsOnlyInOrderAndGetDataFailsOtherwiseOrWithoutValues()
        {
            var path = PathOf("order.mf4");
            // NoValues sets the CN flag that marks all values invalid.
            var empty = Ch("empty", 0, 8, null, 1, 2);
            empty.NoValues = true;
            // The middle group holds only its master channel.
            var groups = new[] { Group(new[] { 0, 1.0 }, Ch("a", 0, 8, null, 1, 2), Ch("b", 0, 8, null, 3, 4)), Group(new[] { 0, 1.0 }),
                Group(new[] { 0, 1.0 }, Ch("c", 0, 8, null, 5, 6), Ch("d", 0, 8, null, 7, 8), Ch("e", 0, 8, null, 9, 10), empty) };
            using (var mdf = Load4(path, groups))
            {
                var g = mdf.Groups;
                Assert.Equal(new double[] { 1, 2 }, Y(g[0].Signals[0], out _));
                Assert.Equal(new double[] { 3, 4 }, Y(g[0].Signals[1], out _));
                // Going back to a signal that was already read fails.
                Assert.False(g[0].Signals[0].GetData(out _, out _, out _, out _, out _, out _));
                // A group with only its master channel has no signals and is passed. Moving on to
                // the next group makes its first signal current: the second is next, the third is not.
                Assert.Empty(g[1].Signals);
                Assert.False(g[2].Signals[2].GetData(out _, out _, out _, out _, out _, out _));
                Assert.Equal(new double[] { 7, 8 }, Y(g[2].Signals[1], out _));
                Assert.Equal(new double[] { 9, 10 }, Y(g[2].Signals[2], out _));
                // This signal is next in order but has no values, so GetData still fails.
                Assert.False(g[2].Signals[3].GetData(out _, out _, out _, out _, out _, out _));
            }
            // A second reader has read nothing yet. Asking it first for the third group's first
            // signal fails, although the reader above reached that group after reading the first.
            using (var mdf = Load4(path, groups))
                Assert.False(mdf.Groups[2].Signals[0].GetData(out _, out _, out _, out _, out _, out _));
        }

        [Fact]
        public void CommentRules_ScaleWithUnitRangeAndEnumTable()
        {
            // Factor 2 and offset 4 come from the conversion block. The braces in the comment add
            // a further 1/10 and the unit km/h.
            var scaled = Ch("scaled", 0, 16, "{1/10*km/h} speed", 100, 250);
            scaled.Factor = 2;
            scaled.Offset = 4;
            using var mdf = Load4(PathOf("comments.mf4"), Group(new[] { 0, 1.0 }, scaled,
                Ch("accel", 0, 8, "accel {10*m/s^2}", 1, 2), Ch("range", 0, 8, "{-40 ... 215}", 1, 2),
                Ch("current", 0, 8, "current 2,4 [mA]", 1, 2), Ch("vel", 0, 8, "Speed in 0.5 km/h", 1, 2),
                Ch("state", 0, 8, "0 = Off\n1 = On\n'A' : Automatic mode with a rather long description", 1, 2),
                Ch("single", 0, 8, "5 = Only", 1, 2), Ch("twice", 0, 8, "1 = a\n1 = b", 1, 2),
                Ch("span", 0, 8, "{10...200}", 1, 2), Ch("crlf", 0, 8, "0 = Off\r\n1 = On", 1, 2)));
            var s = mdf.Groups[0].Signals;

            // The comment's 1/10 scales the whole physical value: (raw * 2 + 4) / 10.
            Assert.Equal(("km/h", 0.2, 0.4), (s[0].CommentUnit, s[0].Factor, s[0].Offset));
            // Raw 100 gives 100 × 0.2 + 0.4 = 20.4, and raw 250 gives 50.4. Rounding to 9 places
            // absorbs the binary error of 0.2 and 0.4.
            Assert.Equal(new[] { 20.4, 50.4 }, Array.ConvertAll(Y(s[0], out _), v => Math.Round(v, 9)));
            // ^2 becomes the superscript ² in the unit, and the 10 becomes the factor.
            Assert.Equal(("m/s²", 10.0), (s[1].CommentUnit, s[1].Factor));
            // A range in braces sets CommentMin and CommentMax, but neither a factor nor a unit.
            Assert.Equal((-40.0, 215.0, 1.0, (string)null), (s[2].CommentMin, s[2].CommentMax, s[2].Factor, s[2].CommentUnit));
            // Text outside braces sets Unit rather than CommentUnit, and a factor of 0.5 for both
            // of these comments.
            Assert.Equal(("mA", 0.5), (s[3].Unit, s[3].Factor));
            Assert.Equal(("km/h", 0.5), (s[4].Unit, s[4].Factor));

            var e = s[5].Enum;
            // Keys come from lines of the form key = text. The quoted character 'A' with a colon
            // takes its character code, 65.
            Assert.Equal(new[] { 0, 1, 65 }, e.Keys);
            // An entry holds the label with its key in brackets, then the full text. The full text
            // is null when the label needed no cut.
            Assert.Equal(new[] { "Off (0)", null }, e[0]);
            // The text is cut after 40 characters and marked with three dots before the key.
            Assert.Equal(new[] { "Automatic mode with a rather long descri... (65)", "Automatic mode with a rather long description" }, e[65]);
            // A single entry gives no table, and neither does a key that appears twice.
            Assert.Null(s[6].Enum);
            Assert.Null(s[7].Enum);
            // The range needs no spaces around the dots.
            Assert.Equal((10.0, 200.0), (s[8].CommentMin, s[8].CommentMax));
            // CR LF line ends split the entries just as LF does.
            Assert.Equal(new[] { "Off (0)", "On (1)" }, new[] { s[9].Enum[0][0], s[9].Enum[1][0] });
        }

        [Fact]
        public void EnumFile_BesideTheRecording_ChecksIdAndTakesTheVersionByDate()
        {
            var path = PathOf("enum.mf4");
            // Each Versions entry gives a date, a table name and the section that holds its
            // values. Gear is tied to signal names under SignalNames.
            var ini = new[] {
                "[Settings]", "Id={d1191ce9-6fd2-4050-8e5e-330620ba37a6}",
                "[SignalNames]", "Gear=x, gear", "[DisplayNames]", "Mode=Modus",
                "[Versions]", "1=2010-01-01, Gear, g0", "2=2020-01-01, Gear, g1", "3=2030-01-01, Gear, g2", "4=2015-01-01, Mode, m1",
                "[g0]", "0=Old", "1=Older", "[g1]", "0=Park, parked", "1=Drive", "[g2]", "0=Future", "1=Later", "[m1]", "0=Eco", "1=Sport" };
            // The first file tried is the recording's full name plus .enum.ini.
            File.WriteAllLines(path + ".enum.ini", ini);
            var groups = new[] { Group(new[] { 0, 1.0 },
                Ch("gear", 0, 8, "<CNcomment><TX>gear position</TX></CNcomment>", 0, 1),
                Ch("mode", 0, 8, "<CNcomment><TX>0 = a\n1 = b</TX><names><display>Modus</display></names></CNcomment>", 0, 1)) };
            using (var mdf = Load4(path, groups))
            {
                var s = mdf.Groups[0].Signals;
                // The 2024 recording takes g1: the newest version not dated after it.
                Assert.Equal(new[] { "Park", "parked" }, s[0].Enum[0]);
                Assert.Equal("Drive", s[0].Enum[1][0]);
                Assert.Equal("Modus", s[1].DisplayName);
                // The file's m1 table replaces the table in the mode comment.
                Assert.Equal(new[] { "Eco", "Sport" }, new[] { s[1].Enum[0][0], s[1].Enum[1][0] });
            }
            // With this Id the file no longer matches and is skipped, so gear has no table and
            // mode falls back to its comment table.
            ini[1] = "Id={00000000-0000-0000-0000-000000000000}";
            File.WriteAllLines(path + ".enum.ini", ini);
            using (var mdf = Load4(path, groups))
            {
                Assert.Null(mdf.Groups[0].Signals[0].Enum);
                Assert.Equal("a (0)", mdf.Groups[0].Signals[1].Enum[0][0]);
            }
            // The skipped file lets enum.ini in the recording's folder be tried, after the
            // recording's name without its extension in that folder.
            ini[1] = "Id={D1191CE9-6FD2-4050-8E5E-330620BA37A6}";
            // This Id differs from the first only in letter case, and it is accepted.
            File.WriteAllLines(PathOf("enum.ini"), ini);
            using (var mdf = Load4(path, groups))
                Assert.Equal("Drive", mdf.Groups[0].Signals[0].Enum[1][0]);
            ini[16] = "1=Reverse";
            File.WriteAllLines(PathOf("enum.enum.ini"), ini);
            // Reverse shows that enum.enum.ini is read ahead of enum.ini.
            using (var mdf = Load4(path, groups))
                Assert.Equal("Reverse", mdf.Groups[0].Signals[0].Enum[1][0]);
            // Loaded without a start time, no version is too new.
            Assert.Equal("Future", EnumFile.Load(path).FindEnum("gear")[0][0]);
        }

        [Fact]
        public void DisplayNamesFromMapOrTag_AndShortNames()
        {
            var path = PathOf("names.mf4");
            MdfWriter.Write4(path, ns2024, 0, 0, 0, null, null, Group(new[] { 0, 1.0 },
                Ch("Ecu.rpm", 0, 8, "<CNcomment><TX/><names><display>Tag</display></names></CNcomment>", 1, 2),
                Ch("Ecu.Bus.speed", 0, 8, "<CNcomment><TX/><names><display> Shown speed </display></names></CNcomment>", 1, 2),
                Ch("Other.speed", 0, 8, null, 1, 2), Ch(" _Gw_ ._temp_", 0, 8, null, 1, 2)));
            // Entries pair a name prefix with its replacement: Ecu. becomes "Engine ", and Ecu.B
            // becomes "Never ".
            using var mdf = new Mdf4Reader { DisplayNames = new[] { "Ecu.", "Engine ", "Ecu.B", "Never " } };

            Assert.True(mdf.Load(path));

            var s = mdf.Groups[0].Signals;
            // Ecu.rpm takes the map's name over its names tag. Ecu.Bus.speed takes the first pair
            // that matches, not the longer Ecu.B. The last two match no prefix and get null.
            Assert.Equal(new[] { "Engine rpm", "Engine Bus.speed", null, null }, Array.ConvertAll(s, x => x.DisplayName));
            // With this map, Ecu.Bus.speed shortens only to Bus.speed and Other.speed stays whole.
            // The spaces, underscores and the Gw part of the last name are dropped.
            Assert.Equal(new[] { "rpm", "Bus.speed", "Other.speed", "temp" }, Array.ConvertAll(s, x => x.ShortName));
            mdf.DisplayNames = new[] { "Ecu." };
            // A prefix left without a replacement gives no display name.
            Assert.Null(mdf.GetDisplayName("Ecu.rpm"));
            mdf.DisplayNames = new[] { "Other.", "O " };
            // The file is loaded again under the new map. Where no prefix matches, the names tag
            // gives the display name, trimmed of spaces.
            Assert.True(mdf.Load(path));
            Assert.Equal(new[] { "Tag", "Shown speed", "O speed", null }, Array.ConvertAll(mdf.Groups[0].Signals, x => x.DisplayName));
        }

        [Fact]
        public void Load_FileThatIsNotMdfOrMissingReturnsFalse()
        {
            var path = PathOf("notes.txt");
            // A hundred x characters: longer than a 64 byte ID block, but with no MDF file id.
            File.WriteAllText(path, new string('x', 100));
            using var mdf = new Mdf4Reader();

            Assert.False(mdf.Load(path));
            Assert.Null(mdf.Groups);
            // A missing file fails the same way and leaves no groups.
            Assert.False(mdf.Load(PathOf("missing.mf4")));
            Assert.Null(mdf.Groups);
        }
    }
}
