/*
 * Wraps a COM-style MDF reader object to expose an MDF3 or MDF4 measurement file as Groups of
 * Signals, with header texts, time stamps, units, scaling and enumeration tables. The wrapped
 * reader keeps a current group and a current signal, mirrored here in groupIndex and signalIndex.
 * The Select methods of Group and Signal can only stay put or step forward by one, so signals must
 * be read in file order. Load opens the file twice: the first pass builds every Group and Signal
 * and loads the enum file, and the second reopens a fresh reader positioned before the first
 * group. GetShortSignalNames then derives short names that are unique across the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.IO;
#pragma warning disable 1591

namespace Zendatia.Mdf4
{
    class Mdf4Reader : IDisposable
    {
        #region Enums

        /// <summary>
        /// Numeric selectors passed as the first argument of get_Comment. The enums that follow
        /// supply the second argument for each kind of block.
        /// </summary>
        enum BlockType : int
        {
            Header = 0x1,
            FileHistory,
            DataGroup,
            ChannelGroup,
            Channel,
            SiGroup,
            SiChannel,
            TextBlock
        }

        enum ChannelGroupType : int
        {
            TxAcqName = 2,
            MdComment = 5
        }

        enum ChannelSiBlockType : int
        {
            TxName,
            TxPath,
            MdComment
        }

        enum ChannelType : int
        {
            TxName = 2,
            MdComment = 7,
        }

        enum DataGroupType : int
        {
            MdComment = 3
        }

        /// <summary>
        /// Compared with Signal.DataType in GetData. Any other value is decoded as an unsigned
        /// integer.
        /// </summary>
        public enum DataType : int
        {
            UintLe = 0, // Unsigned Integer little endian
            SintLe = 2, // Signed Integer little endian
            FloatLe = 4, // Float little endian
        }

        enum FileHistoryType : int
        {
            MdComment = 1
        }

        public enum FormatType
        {
            Unknown = 0,
            Mdf3 = 1,
            Mdf4 = 2
        }

        enum HeaderType : int
        {
            MdComment = 5
        }

        enum Mdf3HeaderType : int
        {
            Author = 0,
            Organisation,
            Project,
            Subject,
            Date,
            Time
        }

        /// <summary>
        /// Filled by casting the integer that GetTimeSignal returns.
        /// </summary>
        public enum MonotonyType : int
        {
            NotDefined, // no monotony
            Decrease, // monotonously decreasing
            Increase, // monotonously increasing
            StrictDecrease, // strictly monotonously decreasing
            StrictIncrease, // strictly monotonously increasing
            Monotonous, // monotony => increase or decrease
            StrictMonotonous, // strict monotony => strict increase or strict decrease
            NotMonotonous
        }
        #endregion

        /// <summary>
        /// Turns the file start time into a UTC DateTime, from whole seconds plus a fraction or
        /// from nanoseconds since the Unix epoch, and adds the caller's correction in minutes.
        /// </summary>
        public class MdfTime
        {
            public DateTime DateTime { get; private set; }

            public MdfTime(long unixTimeInSeconds, double fraction = 0, int timeCorrectionInMinutes = 0)
            {
                var timeOrigin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime = timeOrigin.AddSeconds(unixTimeInSeconds);
                // The fraction is in seconds, e.g. 0.25 adds 2,500,000 ticks.
                DateTime = DateTime.AddTicks((long)(fraction * TimeSpan.TicksPerSecond));
                DateTime = DateTime.AddMinutes(timeCorrectionInMinutes);
            }

            public MdfTime(long unixTimeInNanoSeconds, int timeCorrectionInMinutes = 0) // Mdf4 Nano Time Stamp
            {
                var timeOrigin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // One tick is 100 ns, so the count is divided by 100 and anything below 100 ns is
                // dropped. For example, 1,000,000,150 ns becomes 10,000,001 ticks.
                DateTime = timeOrigin.AddTicks(unixTimeInNanoSeconds / 100);
                DateTime = DateTime.AddMinutes(timeCorrectionInMinutes);
            }
        }
        
        #region Structures

        /// <summary>
        /// Holds one data group and its channel group: names and comments, time signal metadata,
        /// index range and all its Signals. records and times stay null until Signal.GetData fills
        /// them, and all signals of the group then share them.
        /// </summary>
        public class Group
        {
            public readonly string Name;
            public readonly string Comment;
            public readonly string ChannelGroupName;
            public readonly string ChannelGroupComment;
            public readonly string ChannelGroupSIName;
            public readonly string ChannelGroupSIPath;
            public readonly string ChannelGroupSIComment;
            public readonly string TimeSignalName;
            public readonly string TimeSignalUnit;
            public readonly MonotonyType Monotony;
            public readonly double XMin;
            public readonly double XMax;
            public readonly double RMin;
            public readonly double RMax;
            public readonly double Raster;
            public readonly bool IsVirtual;
            public readonly long MinIndex;
            public readonly long MaxIndex;
            public readonly Signal[] Signals;
            public readonly UInt64 SampleCount;
            public readonly double SampleRate;
            public int RecordSize;
            public byte[] records;
            public double[] times;
            public double TimeMin, TimeMax;
            Mdf4Reader reader;
            int groupIndex;

            /// <summary>
            /// Moves the wrapped reader to group index and records it as the current group, leaving
            /// the reader on the last signal built. With exitOnFirstSignal only signal 0 is built,
            /// which Select uses to reposition the reader.
            /// </summary>
            public Group(Mdf4Reader reader, int index, bool exitOnFirstSignal = false)
            {
                var mdf4Reader = reader.mdf4Reader;
                this.reader = reader;
                reader.groupIndex = index;
                this.groupIndex = index;
                // The name and comments exist only for MDF4 and stay null for MDF3.
                if (reader.Format == FormatType.Mdf4)
                    mdf4Reader.GetGroupName(out this.Name, index);
                mdf4Reader.LoadGroup(index);
                if (reader.Format == FormatType.Mdf4)
                {
                    this.Comment = mdf4Reader.get_Comment((int)BlockType.DataGroup, (int)DataGroupType.MdComment);
                    this.ChannelGroupName = mdf4Reader.get_Comment((int)BlockType.ChannelGroup, (int)ChannelGroupType.TxAcqName);
                    this.ChannelGroupComment = mdf4Reader.get_Comment((int)BlockType.ChannelGroup, (int)ChannelGroupType.MdComment);
                    this.ChannelGroupSIName = mdf4Reader.get_Comment((int)BlockType.SiGroup, (int)ChannelSiBlockType.TxName);
                    this.ChannelGroupSIPath = mdf4Reader.get_Comment((int)BlockType.SiGroup, (int)ChannelSiBlockType.TxPath);
                    this.ChannelGroupSIComment = mdf4Reader.get_Comment((int)BlockType.SiGroup, (int)ChannelSiBlockType.MdComment);
                }
                // Time signal name, unit, monotony, range, raster and virtual flag all come from
                // the group just loaded. XMin and XMax are its first and last time stamps.
                mdf4Reader.LoadTimeSignal(out this.TimeSignalName);
                int monotony, isvirtual;
                mdf4Reader.GetTimeSignal(out TimeSignalUnit, out monotony, out this.RMin, out this.RMax, out this.Raster, out isvirtual);
                this.Monotony = (MonotonyType)monotony;
                this.IsVirtual = isvirtual != 0;
                this.XMin = mdf4Reader.FirstTimestamp;
                this.XMax = mdf4Reader.LastTimestamp;
                int index1, index2;
                // Converts the first and last time stamps into sample indexes for MinIndex and
                // MaxIndex.
                mdf4Reader.TimeToIndex(this.XMin, 0, out index1);
                mdf4Reader.TimeToIndex(this.XMax, (int)this.MinIndex, out index2);
                this.MinIndex = index1;
                this.MaxIndex = index2;
                this.SampleCount = mdf4Reader.NSamples64;
                // Mean time step when there are at least two samples and the time unit is "s",
                // otherwise the raster. For example, XMin 0, XMax 10 and 101 samples give 0.1.
                this.SampleRate = this.SampleCount > 1 && this.TimeSignalUnit == "s" ? (this.XMax - this.XMin) / (this.SampleCount - 1) : this.Raster;
                // A failure reading the record size leaves RecordSize at 0.
                try
                {
                    this.RecordSize = mdf4Reader.RecordSize;
                }
                catch { }
                var count = mdf4Reader.NSignals;
                this.Signals = new Signal[count];
                if (count > 0)
                {
                    if (exitOnFirstSignal)
                    {
                        // Only the first signal is built and the rest of the array stays null, so
                        // such an object serves only to move the reader.
                        this.Signals[0] = new Signal(reader, index, 0);
                        return;
                    }
                    for (var i = 0; i < count; i++)
                        this.Signals[i] = new Signal(reader, index, i);
                }
            }

            /// <summary>
            /// Only the current group or the one right after it can be reached, passing groups
            /// without signals; any other index returns false. Moving on reloads the next group,
            /// which also sets the current signal to 0.
            /// </summary>
            public bool Select()
            {
                if (reader.groupIndex != groupIndex)
                {
                    // A group further ahead can be reached only through groups without signals.
                    // With the reader on group 1, group 3 is allowed when group 2 is empty, since
                    // group 2's own Select steps to it first. Any backward move fails.
                    if ((groupIndex != reader.groupIndex + 1) &&
                        !((groupIndex > 0) && (reader.Groups[groupIndex - 1].Signals.Length == 0) && reader.Groups[groupIndex - 1].Select()))
                        return false;
                    // The new Group is discarded. It is built only for its effect: loading the
                    // group and its first signal in the wrapped reader and updating groupIndex and
                    // signalIndex.
                    new Group(reader, groupIndex, true);
                }
                return true;
            }
        }

        /// <summary>
        /// Metadata and scaling of one channel. Constructing it moves the wrapped reader to that
        /// signal, and GetData decodes its samples from the group's records.
        /// </summary>
        public class Signal
        {
            public string ShortName;
            public readonly string Name;
            public readonly bool IsDiscrete;
            public readonly string DisplayName;
            public readonly string AliasName;
            public readonly string Unit;
            public readonly string Comment;
            public readonly string ChannelName;
            public readonly string ChannelComment;
            public readonly string ChannelSiName;
            public readonly string ChannelSiPath;
            public readonly string ChannelSiComment;
            public readonly int DataType;
            public readonly int FirstBit;
            public readonly int Bits;
            public readonly double Factor;
            public readonly double Offset;
            public readonly double RawMin;
            public readonly double RawMax;
            public readonly bool HasNoValues;
            public readonly int InvalidPos;
            public readonly string CommentUnit;
            public readonly double CommentMin;
            public readonly double CommentMax;
            /// <summary>
            /// Maps an id to a text pair. It is kept only when it has at least two entries.
            /// </summary>
            public readonly SortedList<int, string[]> Enum;
            
            /// <summary>
            /// Factor taken from the comment; Factor and Offset already include it.
            /// </summary>
            readonly double InternalFactor;
            readonly double InternalOffset;
            Mdf4Reader reader;
            int groupIndex, signalIndex;

            /// <summary>
            /// Records index as the reader's current signal. With loadOnly only the native data is
            /// read, as Select needs to advance the reader. Comment texts, display name, enum table
            /// and comment-derived scaling are then skipped.
            /// </summary>
            public Signal(Mdf4Reader reader, int groupIndex, int index, bool loadOnly = false)
            {
                var mdf4Reader = reader.mdf4Reader;
                this.reader = reader;
                this.groupIndex = groupIndex;
                reader.signalIndex = index;
                this.signalIndex = index;
                mdf4Reader.LoadSignal(out this.Name, index);
                int isDiscrete;
                mdf4Reader.GetSignal(out this.DisplayName, out this.AliasName, out this.Unit, out this.Comment, out isDiscrete);
                this.IsDiscrete = isDiscrete != 0;
                // If the details can't be read, Factor stays 1 and the other details keep their
                // zero defaults.
                try
                {
                    int hasNoValues;
                    mdf4Reader.GetSignalDetail(out this.DataType, out this.FirstBit, out this.Bits, out this.Factor, out this.Offset, out this.RawMin, out this.RawMax, out hasNoValues, out this.InvalidPos);
                    this.HasNoValues = hasNoValues != 0;
                }
                catch
                {
                    this.Factor = 1;
                }
                if (!loadOnly)
                {
                    this.InternalFactor = 1;
                    this.InternalOffset = 0;
                    this.ChannelName = mdf4Reader.get_Comment((int)BlockType.Channel, (int)ChannelType.TxName);
                    this.ChannelComment = mdf4Reader.get_Comment((int)BlockType.Channel, (int)ChannelType.MdComment);
                    this.ChannelSiName = mdf4Reader.get_Comment((int)BlockType.SiChannel, (int)ChannelSiBlockType.TxName);
                    this.ChannelSiPath = mdf4Reader.get_Comment((int)BlockType.SiChannel, (int)ChannelSiBlockType.TxPath);
                    this.ChannelSiComment = mdf4Reader.get_Comment((int)BlockType.SiChannel, (int)ChannelSiBlockType.MdComment);
                    // Display name fallback order: the wrapped reader's value, then the caller's
                    // DisplayNames prefix map, then a <display> tag in the channel comment.
                    if (string.IsNullOrEmpty(this.DisplayName))
                        this.DisplayName = reader.GetDisplayName(Name);
                    if ((this.ChannelComment != null) && string.IsNullOrEmpty(this.DisplayName))
                    {
                        var regex = new Regex("<display>(.*)</display>");
                        var match = regex.Match(this.ChannelComment);
                        if (match.Groups.Count > 1)
                            this.DisplayName = match.Groups[1].Value.Trim();
                    }
                    // The enum file is asked first, by display name when one is set and otherwise
                    // by signal name. The comment itself is parsed for a table only when this
                    // gives null.
                    if (reader.enumFile != null)
                        this.Enum = reader.enumFile.FindEnum(this.Name, this.DisplayName);
                    if (this.Comment != null)
                    {
                        // Each {...} section of the comment is examined on its own. A section with
                        // "..." after its first character is a range, e.g. "{-40...150}" gives
                        // CommentMin -40 and CommentMax 150. Any other section is a unit text with
                        // an optional leading factor.
                        var regex = new Regex(@"[^\{]*\{([^\}]*)\}[^\{]*");
                        var matches = regex.Matches(this.Comment);
                        foreach (Match match in matches)
                            if (match.Groups.Count > 1)
                            {
                                var s = match.Groups[1].Value;
                                var rangeIdx = s.IndexOf("...");
                                if (rangeIdx < 0)
                                {
                                    // A leading "n/d*" sets the factor. For example,
                                    // "{1/10*m/s^2}" gives InternalFactor 0.1, multiplies Factor
                                    // and Offset by 0.1 and keeps "m/s^2" as the unit text. A zero
                                    // numerator or denominator leaves the scaling unchanged.
                                    regex = new Regex(@"([+-]?\d+)/(\d+)(?:\*)([^$]*)");
                                    var factorMatch = regex.Match(s);
                                    if (factorMatch.Groups.Count > 3)
                                    {
                                        int nominator, denominator;
                                        int.TryParse(factorMatch.Groups[1].Value, out nominator);
                                        int.TryParse(factorMatch.Groups[2].Value, out denominator);
                                        if ((nominator != 0) && (denominator != 0))
                                        {
                                            s = factorMatch.Groups[3].Value;
                                            var f = (double)nominator / denominator;
                                            this.InternalFactor = f;
                                            this.Factor *= f;
                                            this.Offset *= f;
                                        }
                                    }
                                    else
                                    {
                                        // Same as above for a bare integer factor "n*".
                                        regex = new Regex(@"([+-]?\d+)(?:\*)([^$]*)");
                                        factorMatch = regex.Match(s);
                                        if (factorMatch.Groups.Count > 2)
                                        {
                                            int nominator;
                                            int.TryParse(factorMatch.Groups[1].Value, out nominator);
                                            if (nominator != 0)
                                            {
                                                s = factorMatch.Groups[2].Value;
                                                double f = nominator;
                                                this.InternalFactor = f;
                                                this.Factor *= f;
                                                this.Offset *= f;
                                            }
                                        }
                                    }
                                    // ^2 and ^3 become superscript characters, so the example's
                                    // unit reads "m/s²". With several unit sections, the last one
                                    // wins.
                                    s = s.Replace("^2", "²");
                                    s = s.Replace("^3", "³");
                                    this.CommentUnit = s;
                                }
                                else if (rangeIdx > 0)
                                {
                                    double.TryParse(s.Substring(0, rangeIdx), out this.CommentMin);
                                    double.TryParse(s.Substring(rangeIdx + 3), out this.CommentMax);
                                }
                            }
                        // Tried only while InternalFactor is still 1, InternalOffset is 0 and no
                        // comment unit was found. A number followed by a bracketed unit, e.g. "10
                        // [mV]", sets Unit to "mV" and multiplies Factor and Offset by 10. A zero
                        // number changes nothing.
                        if ((this.InternalFactor == 1) && (this.InternalOffset == 0) && string.IsNullOrEmpty(this.CommentUnit))
                        {
                            var regex1 = new Regex(@"([+-]?\d+)([,.]\d+)?\s*\[(.+)\]");
                            var match1 = regex1.Match(this.Comment);
                            if (match1.Groups.Count >= 4)
                            {
                                if (match1.Groups[2].Value.Length > 0)
                                {
                                    int nominator;
                                    int.TryParse(match1.Groups[1].Value, out nominator);
                                    uint denominator;
                                    uint.TryParse(match1.Groups[2].Value.Substring(1), out denominator);
                                    if (nominator != 0)
                                    {
                                        this.Unit = match1.Groups[3].Value;
                                        this.InternalFactor = (denominator == 0) ? nominator : (double)nominator / denominator;
                                        this.Factor *= this.InternalFactor;
                                        this.Offset *= this.InternalFactor;
                                    }
                                }
                                else
                                {
                                    int nominator;
                                    int.TryParse(match1.Groups[1].Value, out nominator);
                                    if (nominator != 0)
                                    {
                                        this.Unit = match1.Groups[3].Value;
                                        this.InternalFactor = nominator;
                                        this.Factor *= this.InternalFactor;
                                        this.Offset *= this.InternalFactor;
                                    }
                                }
                            }
                            else
                            {
                                // Reads a phrase of the form "word in number unit", e.g. "speed in
                                // 2 km/h" gives Unit "km/h" and factor 2. A first word "if", in
                                // any case, is refused.
                                match1 = new Regex(@"\s*(\w+)\s+in\s+([+-]?\d+)([,.]\d+)?\s*([^\s]+)(?:\s|$)").Match(this.Comment);
                                if (match1.Groups.Count >= 5 && match1.Groups[1].Value.ToLower() != "if")
                                {
                                    if (match1.Groups[3].Value.Length > 0)
                                    {
                                        double nominator;
                                        // Joins the integer and fractional digits with the current
                                        // culture's decimal separator, so "0.5" and "0,5" both
                                        // parse as 0.5 in any locale.
                                        double.TryParse(match1.Groups[2].Value + NumberFormatInfo.CurrentInfo.NumberDecimalSeparator + match1.Groups[3].Value.Substring(1), NumberStyles.AllowDecimalPoint, null, out nominator);
                                        if (nominator != 0)
                                        {
                                            this.Unit = match1.Groups[4].Value;
                                            this.InternalFactor = nominator;
                                            this.Factor *= this.InternalFactor;
                                            this.Offset *= this.InternalFactor;
                                        }
                                    }
                                    else
                                    {
                                        double nominator;
                                        double.TryParse(match1.Groups[2].Value, out nominator);
                                        if (nominator != 0)
                                        {
                                            this.Unit = match1.Groups[4].Value;
                                            this.InternalFactor = nominator;
                                            this.Factor *= this.InternalFactor;
                                            this.Offset *= this.InternalFactor;
                                        }
                                    }
                                }
                            }
                        }
                        if (this.Enum == null)
                            this.Enum = reader.FindEnum(this.Comment);
                    }
                    // A table with fewer than two entries is dropped, whichever source it came
                    // from.
                    if ((this.Enum != null) && (this.Enum.Count < 2))
                        this.Enum = null;
                }
            }

            /// <summary>
            /// Succeeds when the group can be selected and this signal is the current one or the
            /// next. After signal 3 was read, signal 4 can be selected but signal 2 or 5 cannot.
            /// Selecting a group anew makes its signal 0 current.
            /// </summary>
            public bool Select()
            {
                if (!reader.Groups[groupIndex].Select())
                    return false;
                if (reader.signalIndex != signalIndex)
                {
                    if (signalIndex != reader.signalIndex + 1)
                        return false;
                    new Signal(reader, groupIndex, signalIndex, true);
                }
                return true;
            }

            /// <summary>
            /// Selects the signal first, so signals must be read in order. The group's records and
            /// time values are read once and kept in the group. Samples whose invalidation bit is
            /// set are left out; the rest are scaled with Factor and Offset. Returns false when the
            /// signal can't be selected or has no values.
            /// </summary>
            public bool GetData(out double[] x, out double[] y, out double minX, out double maxX, out double minY, out double maxY)
            {
                x = y = null;
                minX = maxX = minY = maxY = 0;
                if (!Select() || this.HasNoValues)
                    return false;
                var group = reader.Groups[groupIndex];
                // Only the first GetData call in a group reads the records and times; later
                // signals of the group reuse them.
                if (group.records == null)
                {
                    reader.mdf4Reader.ReadRecords(out group.records);
                    reader.mdf4Reader.ReadTimes(out group.times);
                    group.TimeMin = group.times.Length > 0 ? group.times.Min() : 0;
                    group.TimeMax = group.times.Length > 0 ? group.times.Max() : 0;
                }
                var xs = new List<double>();
                var ys = new List<double>();
                for (var i = 0; i < group.times.Length; i++)
                {
                    // Record i starts at i * RecordSize, one record per time value.
                    var pos = i * group.RecordSize;
                    // InvalidPos is a bit number within the record: byte InvalidPos >> 3, bit
                    // InvalidPos & 7. A negative value means there is no invalidation bit.
                    if ((this.InvalidPos >= 0) && ((group.records[pos + (this.InvalidPos >> 3)] & (1 << (this.InvalidPos & 7))) != 0))
                        continue;
                    // Little-endian: the bytes holding the bits are gathered from the last one down.
                    ulong raw = 0;
                    // Reads just the bytes covering the value. For example, FirstBit 12 and Bits 8
                    // start at byte 1 with a shift of 4 and need (4 + 8 + 7) / 8 = 2 bytes. So raw
                    // = record[pos+2] << 8 | record[pos+1], which is then shifted right by 4 and
                    // masked to 8 bits.
                    for (var k = ((this.FirstBit & 7) + this.Bits + 7) / 8 - 1; k >= 0; k--)
                        raw = (raw << 8) | group.records[pos + (this.FirstBit >> 3) + k];
                    raw >>= this.FirstBit & 7;
                    if (this.Bits < 64)
                        raw &= (1UL << this.Bits) - 1;
                    double value;
                    // Signed values are sign-extended by moving their top bit to bit 63 and
                    // shifting back arithmetically, so 8 bits of 0xFF give -1.
                    if (this.DataType == (int)Mdf4Reader.DataType.SintLe)
                        value = (long)(raw << (64 - this.Bits)) >> (64 - this.Bits);
                    else if (this.DataType == (int)Mdf4Reader.DataType.FloatLe)
                        value = this.Bits == 32 ? BitConverter.ToSingle(BitConverter.GetBytes(raw), 0) : BitConverter.Int64BitsToDouble((long)raw);
                    else
                        value = raw;
                    xs.Add(group.times[i]);
                    // Physical value is raw * Factor + Offset, where both already carry any factor
                    // taken from the comment.
                    ys.Add(value * this.Factor + this.Offset);
                }
                x = xs.ToArray();
                y = ys.ToArray();
                // When every sample is invalid the arrays are empty, the min and max outputs stay
                // 0, and the method still returns true.
                if (x.Length > 0)
                {
                    minX = x.Min();
                    maxX = x.Max();
                    minY = y.Min();
                    maxY = y.Max();
                }
                return true;
            }
        }

        #endregion

        #region Properties 

        /// <summary>
        /// Null before Load, after a failed start and after Dispose, which is what IsGood reports.
        /// </summary>
        internal MDF4ReaderWrapper.MDF4Reader mdf4Reader;
        internal EnumFile enumFile;
        /// <summary>
        /// Added to the file start time on each Load, so it must be set before Load. Like
        /// DisplayNames and MaxTextSignalSize, Clear does not reset it.
        /// </summary>
        public int TimeCorrectionInMinutes = 0;
        /// <summary>
        /// Flat list of prefix and replacement pairs read by GetDisplayName while signals are built
        /// in Load.
        /// </summary>
        public string[] DisplayNames;
        /// <summary>
        /// Longest enumeration text kept whole by FindEnum(string).
        /// </summary>
        public int MaxTextSignalSize;
        MdfTime MdfFileTimeUtc;

        public string FileName { get; private set; }

        public Group[] Groups { get; private set; }

        public UInt32 Version { get; private set; }

        /// <summary>
        /// Derived from Version: 300 to 399 is MDF3 and 400 to 499 is MDF4, so 410 gives Mdf4.
        /// Anything else is Unknown.
        /// </summary>
        public FormatType Format
        {
            get
            {
                if ((this.Version >= 300) && (this.Version <= 399))
                    return FormatType.Mdf3;
                if ((this.Version >= 400) && (this.Version <= 499))
                    return FormatType.Mdf4;
                return FormatType.Unknown;
            }
            private set { this.Format = value; }
        }

        /// <summary>
        /// The time-zone and daylight-saving offsets are added only when bit 1 of TimeFlags marks
        /// them valid. Otherwise this equals FileTimeUtc.
        /// </summary>
        public DateTime FileTime
        {
            get
            {
                if (!IsTimeOffsetValid)
                    return MdfFileTimeUtc.DateTime;
                return MdfFileTimeUtc.DateTime.AddMinutes(TimeOffsetInMinutes);
            }
        }

        public int TimeOffsetInMinutes { get { return TimeZoneOffsetInMinutes + DstOffsetInMinutes; } }

        public DateTime FileTimeUtc { get { return MdfFileTimeUtc.DateTime; } }

        public int TimeZoneOffsetInMinutes { get; private set; }

        public int DstOffsetInMinutes { get; private set; }

        public int TimeFlags { get; private set; }

        public bool IsTimeOffsetValid { get { return (TimeFlags & 0x02) != 0; } }

        public bool IsLocalTime { get { return (TimeFlags & 0x01) != 0; } }

        public string Author { get; private set; }

        public string Organisation { get; private set; }

        public string Project { get; private set; }

        public string Subject { get; private set; }

        public string Date { get; private set; }

        public string Time { get; private set; }

        public string Header { get; private set; }

        public string FileHistory { get; private set; }

        #endregion

        ~Mdf4Reader()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The COM reader is released, except from the finalizer, and the reference is dropped;
        /// IsGood then returns false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && (this.mdf4Reader != null) && Marshal.IsComObject(this.mdf4Reader))
                Marshal.ReleaseComObject(this.mdf4Reader);
            this.mdf4Reader = null;
        }

        /// <summary>
        /// Group and signal the wrapped reader is positioned on, -1 after Load. The Group and
        /// Signal constructors update them.
        /// </summary>
        int groupIndex, signalIndex;

        /// <summary>
        /// Releases the reader and resets all file data, including Groups.
        /// </summary>
        public void Clear()
        {
            Dispose(true);
            this.enumFile = null;
            this.FileName = null;
            this.MdfFileTimeUtc = null;
            this.Groups = null;
            this.Version = 0;
            this.TimeZoneOffsetInMinutes = 0;
            this.DstOffsetInMinutes = 0;
            this.TimeFlags = 0;
            this.Author = null;
            this.Organisation = null;
            this.Project = null;
            this.Subject = null;
            this.Date = null;
            this.Time = null;
            this.Header = null;
            this.FileHistory = null;
        }

        public bool IsGood()
        {
            return this.mdf4Reader != null;
        }

        /// <summary>
        /// The first pass fills Groups, the enum file and the header fields, but leaves the wrapped
        /// reader on the last group. The second pass reopens the file with a new reader and stops
        /// after the header. Groups keeps the first pass's objects while reading can start again
        /// from group 0.
        /// </summary>
        public bool Load(string fileName)
        {
            this.Clear();
            var type = Marshal.GetTypeFromCLSID(new Guid("A5D406EA-0508-415E-B5E2-E868370D3721")) ?? typeof(MDF4ReaderWrapper.MDF4Reader);
            // Without a registered COM class the MDF4ReaderWrapper type itself is created.
            this.mdf4Reader = (MDF4ReaderWrapper.MDF4Reader)Activator.CreateInstance(type);
            if (!this.Load(fileName, false))
                return false;
            this.Dispose(true);
            this.mdf4Reader = (MDF4ReaderWrapper.MDF4Reader)Activator.CreateInstance(type);
            if (!this.Load(fileName, true))
                return false;
            // -1 means "before the first group", so the first move Group.Select allows is to group
            // 0 (0 == -1 + 1).
            this.groupIndex = -1;
            this.signalIndex = -1;
            return true;
        }

        /// <summary>
        /// exitOnGroups stops after the header texts, before any Group is built. The enum file is
        /// loaded only when it is false.
        /// </summary>
        private bool Load(string fileName, bool exitOnGroups)
        {
            if (!this.IsGood())
            {
                this.Clear();
                return false;
            }
            if (fileName != null)
                fileName = Path.GetFullPath(fileName);
            this.mdf4Reader.OpenMDF4(fileName);
            // A version of zero or less, or a file without groups, ends the load with false before
            // any header field is set.
            if ((mdf4Reader.Version <= 0) || (mdf4Reader.NGroups == 0))
                return false;
            this.Version = (UInt32)mdf4Reader.Version;
            this.TimeFlags = mdf4Reader.time_flags;
            this.TimeZoneOffsetInMinutes = mdf4Reader.tz_offset_min;
            this.DstOffsetInMinutes = mdf4Reader.dst_offset_min;
            // The nanosecond stamp is preferred. When it is 0, the time is rebuilt from the
            // seconds field and its fraction.
            var ns = mdf4Reader.NanoTimeUTC;
            this.MdfFileTimeUtc = new MdfTime(ns, TimeCorrectionInMinutes);
            if (ns == 0)
                this.MdfFileTimeUtc = new MdfTime(mdf4Reader.FileTime, mdf4Reader.TimeFraction, TimeCorrectionInMinutes);
            if (!exitOnGroups)
                this.enumFile = EnumFile.Load(fileName, this.FileTimeUtc);
            // MDF3 gives separate author, organisation, project, subject, date and time texts,
            // while MDF4 gives a header and a file history comment. An unknown format leaves all
            // of them null.
            switch (this.Format)
            {
                case FormatType.Mdf3:
                    this.Author = mdf4Reader.get_Comment((int)BlockType.Header, (int)Mdf3HeaderType.Author);
                    this.Organisation = mdf4Reader.get_Comment((int)BlockType.Header, (int)Mdf3HeaderType.Organisation);
                    this.Project = mdf4Reader.get_Comment((int)BlockType.Header, (int)Mdf3HeaderType.Project);
                    this.Subject = mdf4Reader.get_Comment((int)BlockType.Header, (int)Mdf3HeaderType.Subject);
                    this.Date = mdf4Reader.get_Comment((int)BlockType.Header, (int)Mdf3HeaderType.Date);
                    this.Time = mdf4Reader.get_Comment((int)BlockType.Header, (int)Mdf3HeaderType.Time);
                    break;
                case FormatType.Mdf4:
                    this.Header = mdf4Reader.get_Comment((int)BlockType.Header, (int)HeaderType.MdComment);
                    this.FileHistory = mdf4Reader.get_Comment((int)BlockType.FileHistory, (int)FileHistoryType.MdComment);
                    break;
            }
            var count = mdf4Reader.NGroups;
            if (exitOnGroups)
                return true;
            if (count != 0)
            {
                this.Groups = new Group[count];
                // Groups are built in ascending order, and each constructor moves the wrapped
                // reader to its group.
                for (var i = 0; i < count; i++)
                    this.Groups[i] = new Group(this, i);
            }
            else
            {
                this.Clear();
                return false;
            }
            this.FileName = fileName;
            // Runs after every group exists, because uniqueness is checked across all of them.
            this.GetShortSignalNames();
            return true;
        }

        /// <summary>
        /// Plain character prefix test, ordinal and case-sensitive: "Eng" is a beginning of
        /// "Engine.Speed" as well as of "Eng.Speed".
        /// </summary>
        bool AreBeginningsIdentical(string reference, string additional)
        {
            if (reference.Length > additional.Length)
                return false;
            var part = additional.Substring(0, reference.Length);
            return reference == part;
        }

        /// <summary>
        /// Counts the time signal names and current ShortName values across all groups that start
        /// with name. The signal being shortened counts too, so 1 means no other name shares the
        /// prefix.
        /// </summary>
        int CountSignalNameStart(string name)
        {
            var count = 0;
            foreach (var group in this.Groups)
            {
                if (AreBeginningsIdentical(name, group.TimeSignalName))
                    count++;
                foreach (var signal in group.Signals)
                    if (AreBeginningsIdentical(name, signal.ShortName))
                        count++;
            }
            return count;
        }

        /// <summary>
        /// Builds ShortName in three passes over all signals. First each name is reversed by dotted
        /// segment, with leading and trailing underscores and blanks removed from each segment and
        /// empty segments dropped, so "Model._Sub_.Speed" becomes "Speed.Sub.Model". Next each is
        /// cut to its shortest run of leading segments that is unique. Finally the segments go back
        /// into their original order.
        /// </summary>
        public void GetShortSignalNames()
        {
            foreach (var group in this.Groups)
                foreach (var signal in group.Signals)
                    signal.ShortName = signal.Name;
            foreach (var group in this.Groups)
            {
                foreach (var signal in group.Signals)
                {
                    var shortName = signal.ShortName;
                    var parts = shortName.Split('.');
                    shortName = "";
                    for (var i = parts.Length - 1; i >= 0; i--)
                    {
                        if (parts[i] != null)
                        {
                            var part = parts[i].Trim();
                            var start = 0;
                            var end = part.Length;
                            // Strips leading underscores, then trailing ones. The end > 0 check
                            // keeps an empty segment from being indexed.
                            for (; (start < end) && (part[start] == '_'); start++) ;
                            if (end > 0)
                                for (; (part[end - 1] == '_') && (end > start); end--) ;
                            parts[i] = part.Substring(start, end - start).Trim();
                        }
                        if (!string.IsNullOrEmpty(parts[i].Trim()))
                        {
                            shortName += parts[i];
                            if (i != 0)
                                shortName += ".";
                        }
                    }
                    signal.ShortName = shortName;
                }
            }
            // Tries "Speed", then "Speed.Sub", and so on, keeping the first prefix that only one
            // name starts with. If another signal reads "Speed.Other", "Speed" matches two names,
            // so "Speed.Sub" is kept. Signals processed earlier are compared by their shortened
            // names, and a name with no unique prefix stays whole.
            foreach (var group in this.Groups)
                foreach (var signal in group.Signals)
                {
                    var shortName = signal.ShortName;
                    var idx = shortName.IndexOf('.');
                    while (idx >= 0)
                    {
                        if (CountSignalNameStart(shortName.Substring(0, idx)) == 1)
                        {
                            shortName = shortName.Substring(0, idx);
                            break;
                        }
                        var additionalIdx = shortName.Substring(idx + 1).IndexOf('.');
                        if (additionalIdx < 0)
                            break;
                        idx += additionalIdx + 1;
                    }
                    signal.ShortName = shortName;
                }
            // Reverses the segments back, so "Speed.Sub" ends as "Sub.Speed".
            foreach (var group in this.Groups)
                foreach (var signal in group.Signals)
                {
                    var shortName = signal.ShortName;
                    var parts = shortName.Split('.');
                    shortName = "";
                    for (var i = parts.Length - 1; i >= 0; i--)
                    {
                        if (!string.IsNullOrEmpty(parts[i].Trim()))
                        {
                            shortName += parts[i];
                            if (i != 0)
                                shortName += ".";
                        }
                    }
                    signal.ShortName = shortName;
                }
        }

        /// <summary>
        /// An odd DisplayNames length disables the map. The first prefix the signal name starts
        /// with is replaced, so the pair "Eng." and "Engine " turns "Eng.Speed" into "Engine
        /// Speed". Returns null when no prefix matches.
        /// </summary>
        public string GetDisplayName(string signalName)
        {
            string displayName = null;
            if ((this.DisplayNames != null) && ((this.DisplayNames.Length % 2) == 0))
                for (var i = 0; i < this.DisplayNames.Length; i += 2)
                    if ((signalName.Length >= this.DisplayNames[i].Length) && (this.DisplayNames[i] == signalName.Substring(0, this.DisplayNames[i].Length)))
                    {
                        displayName = this.DisplayNames[i + 1] + signalName.Substring(this.DisplayNames[i].Length);
                        break;
                    }
            return displayName;
        }

        /// <summary>
        /// Reads one entry per comment line of the form "id = text" or "id: text". The id is an
        /// integer, or a quoted single character whose character code is used, so 'A' gives 65.
        /// Lines "0 = Off" and "1 = On" give the texts "Off (0)" and "On (1)". A repeated id or an
        /// empty text makes the whole result null, as do fewer than two entries.
        /// </summary>
        public SortedList<int, string[]> FindEnum(string comment)
        {
            var enums = new SortedList<int, string[]>();
            var regex = new Regex(@"^\s*(-?\d+|'.')\s*(?:=|:)(?: |\t)*([^\n\r]+)\r?$", RegexOptions.Multiline);
            var matches = regex.Matches(comment);
            foreach (Match match in matches)
            {
                int id;
                var strings = new string[2];
                if (match.Groups.Count == 3)
                {
                    if (match.Groups[1].Value[0] == '\'')
                        id = match.Groups[1].Value[1];
                    else if (!int.TryParse(match.Groups[1].Value, out id))
                        continue;
                    if (enums.ContainsKey(id))
                        return null;
                    strings[0] = match.Groups[2].Value.Trim();
                    if (strings[0].Length == 0)
                        return null;
                    // A text longer than MaxTextSignalSize is cut to that length plus "...", and
                    // the full text goes to the second element. With a limit of 5, "Standby" for
                    // id 2 becomes "Stand... (2)".
                    if (strings[0].Length > MaxTextSignalSize)
                    {
                        strings[1] = strings[0];
                        strings[0] = strings[0].Substring(0, MaxTextSignalSize) + "...";
                    }
                    strings[0] += " (" + id.ToString() + ")";
                    enums.Add(id, strings);
                }
            }
            if (enums.Count < 2)
                return null;
            return enums;
        }
    }

}
