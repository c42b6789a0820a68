// Stands in for the MDF4Reader COM server's interop assembly MDF4ReaderWrapper. It reads real MDF
// files, MDF3 (ID, HD, DG, CG, CN, CC, TX and records) and MDF4 (ID, HD, FH, DG, CG, CN, CC, TX,
// MD, SI and DT blocks, sorted data groups), as the public ASAM MDF layout defines them. Like the
// COM server it keeps one current group and one current signal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MDF4ReaderWrapper
{
    public class MDF4Reader
    {
        class Channel
        {
            public int Block, Type, DataType, FirstBit, Bits, InvalidPos, NoValues, Discrete;
            public double Factor = 1, Offset, RawMin, RawMax;
            public string Name, Display = "", Alias = "", Unit, Comment;
        }

        byte[] file = new byte[0];
        bool mdf4;
        int hd;
        readonly List<int[]> groups = new List<int[]>(); // {DG, CG} per data group
        int dg, cg, recordSkip, stride, dataPos;
        Channel master, current;
        readonly List<Channel> channels = new List<Channel>();
        double[] times = new double[0];

        public int Version { get; private set; }
        public int NGroups => groups.Count;
        public int time_flags => mdf4 ? file[hd + 84] : 0;
        public int tz_offset_min => mdf4 ? BitConverter.ToInt16(file, hd + 80) : 0;
        public int dst_offset_min => mdf4 ? BitConverter.ToInt16(file, hd + 82) : 0;
        public long NanoTimeUTC { get; private set; }
        public long FileTime { get; private set; }
        public double TimeFraction { get; private set; }
        public double FirstTimestamp => times.Length > 0 ? times[0] : 0;
        public double LastTimestamp => times.Length > 0 ? times[times.Length - 1] : 0;
        public ulong NSamples64 { get; private set; }
        public int RecordSize { get; private set; }
        public int NSignals => channels.Count;

        public void OpenMDF4(string fileName)
        {
            groups.Clear();
            Version = 0;
            // Like the COM server, a file that can't be read leaves Version at 0 and throws nothing.
            try
            {
                file = File.ReadAllBytes(fileName);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return;
            }
            if (file.Length < 64 || Encoding.ASCII.GetString(file, 0, 8) != "MDF     ")
                return;
            Version = U16(28);
            mdf4 = Version >= 400;
            hd = 64;
            if (mdf4)
            {
                NanoTimeUTC = (long)BitConverter.ToUInt64(file, hd + 72);
                FileTime = NanoTimeUTC / 1000000000;
                TimeFraction = NanoTimeUTC % 1000000000 / 1e9;
            }
            else
            {
                // "DD:MM:YYYY" and "HH:MM:SS"; the 3.2 time stamp is local time with a UTC offset in hours.
                var date = Str(hd + 18, 10).Split(':');
                var time = Str(hd + 28, 8).Split(':');
                var t = new DateTime(int.Parse(date[2]), int.Parse(date[1]), int.Parse(date[0]), int.Parse(time[0]), int.Parse(time[1]), int.Parse(time[2]), DateTimeKind.Utc);
                FileTime = (long)(t - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                TimeFraction = 0;
                var stamp = U16(hd + 2) >= 208 ? (long)BitConverter.ToUInt64(file, hd + 164) : 0;
                NanoTimeUTC = stamp == 0 ? 0 : stamp - BitConverter.ToInt16(file, hd + 172) * 3600000000000L;
            }
            for (var d = Link(hd, 0); d != 0; d = Link(d, 0))
                if (Link(d, 1) != 0)
                    groups.Add(new[] { d, Link(d, 1) });
        }

        /// <summary>
        /// The text of the TX or MD block at link index of the current block of that kind (1 HD,
        /// 2 FH, 3 DG, 4 CG, 5 CN, 6 SI of the CG, 7 SI of the CN); an MD block gives its XML.
        /// MDF3 gives the header's author, organisation, project, subject, date and time.
        /// </summary>
        public string get_Comment(int block, int index)
        {
            if (!mdf4)
                return block == 1 && index >= 0 && index < 6 ? Str(hd + new[] { 36, 68, 100, 132, 18, 28 }[index], index < 4 ? 32 : index == 4 ? 10 : 8) : null;
            int at;
            switch (block)
            {
                case 1: at = hd; break;
                case 2: at = Link(hd, 1); break;
                case 3: at = dg; break;
                case 4: at = cg; break;
                case 5: at = current != null ? current.Block : 0; break;
                case 6: at = cg != 0 ? Link(cg, 3) : 0; break;
                case 7: at = current != null ? Link(current.Block, 3) : 0; break;
                default: at = 0; break;
            }
            if (at == 0 || index < 0 || index >= (int)BitConverter.ToUInt64(file, at + 16))
                return null;
            return Text(Link(at, index));
        }

        /// <summary>
        /// The group's acquisition name (MDF4), or "" when it has none.
        /// </summary>
        public void GetGroupName(out string name, int index)
        {
            name = mdf4 ? Text(Link(groups[index][1], 2)) ?? "" : "";
        }

        /// <summary>
        /// Makes the group current: its channels, its master channel and its time values.
        /// </summary>
        public void LoadGroup(int index)
        {
            dg = groups[index][0];
            cg = groups[index][1];
            channels.Clear();
            master = current = null;
            int count, data;
            if (mdf4)
            {
                var d = Data(cg);
                count = (int)BitConverter.ToUInt64(file, d + 8);
                RecordSize = (int)(U32(d + 24) + U32(d + 28));
                recordSkip = file[Data(dg)];
                stride = recordSkip + RecordSize;
                data = Link(dg, 2);
                dataPos = data != 0 && Id(data) == "##DT" ? data + 24 : 0;
                for (var c = Link(cg, 1); c != 0; c = Link(c, 0))
                {
                    var ch = ReadChannel4(c, (int)U32(d + 24));
                    if (ch.Type == 2 || ch.Type == 3)
                        master = master ?? ch;
                    else
                        channels.Add(ch);
                }
            }
            else
            {
                count = (int)U32(cg + 22);
                RecordSize = U16(cg + 20);
                var ids = U16(dg + 22);
                recordSkip = ids > 0 ? 1 : 0;
                stride = RecordSize + ids;
                dataPos = Link(dg, 3);
                for (var c = Link(cg, 1); c != 0; c = Link(c, 0))
                {
                    var ch = ReadChannel3(c);
                    if (ch.Type == 1)
                        master = master ?? ch;
                    else
                        channels.Add(ch);
                }
            }
            NSamples64 = (ulong)count;
            if (dataPos == 0)
                count = 0;
            times = new double[count];
            for (var i = 0; i < count; i++)
                times[i] = master == null ? i : (master.Type == 3 ? i : Raw(dataPos + i * stride + recordSkip, master)) * master.Factor + master.Offset;
        }

        public void LoadTimeSignal(out string name)
        {
            current = master;
            name = master != null ? master.Name : "";
        }

        /// <summary>
        /// monotony follows Mdf4Reader's MonotonyType: 4 strictly increasing, 2 increasing, 0 else.
        /// The raster is the mean spacing of the time values.
        /// </summary>
        public void GetTimeSignal(out string unit, out int monotony, out double rMin, out double rMax, out double raster, out int isVirtual)
        {
            unit = master != null ? master.Unit : "";
            monotony = 4;
            for (var i = 1; i < times.Length; i++)
                if (times[i] <= times[i - 1])
                    monotony = times[i] < times[i - 1] ? 0 : Math.Min(monotony, 2);
            rMin = FirstTimestamp;
            rMax = LastTimestamp;
            raster = times.Length > 1 ? (LastTimestamp - FirstTimestamp) / (times.Length - 1) : 0;
            isVirtual = master != null && master.Type == 3 ? 1 : 0;
        }

        /// <summary>
        /// The first index from start whose time is not below time; the last index if none is.
        /// </summary>
        public void TimeToIndex(double time, int start, out int index)
        {
            for (index = Math.Max(start, 0); index < times.Length - 1 && times[index] < time; index++) ;
        }

        public void LoadSignal(out string name, int index)
        {
            current = channels[index];
            name = current.Name;
        }

        public void GetSignal(out string display, out string alias, out string unit, out string comment, out int isDiscrete)
        {
            display = current.Display;
            alias = current.Alias;
            unit = current.Unit;
            comment = current.Comment;
            isDiscrete = current.Discrete;
        }

        /// <summary>
        /// firstBit and invalidPos count bits from the start of a record as ReadRecords gives it
        /// (without record id); invalidPos is -1 when the channel has no invalidation bit.
        /// </summary>
        public void GetSignalDetail(out int dataType, out int firstBit, out int bits, out double factor, out double offset, out double rawMin, out double rawMax, out int hasNoValues, out int invalidPos)
        {
            dataType = current.DataType;
            firstBit = current.FirstBit;
            bits = current.Bits;
            factor = current.Factor;
            offset = current.Offset;
            rawMin = current.RawMin;
            rawMax = current.RawMax;
            hasNoValues = current.NoValues;
            invalidPos = current.InvalidPos;
        }

        /// <summary>
        /// The current group's records, RecordSize bytes each, without their record ids.
        /// </summary>
        public void ReadRecords(out byte[] records)
        {
            records = new byte[times.Length * RecordSize];
            for (var i = 0; i < times.Length; i++)
                Array.Copy(file, dataPos + i * stride + recordSkip, records, i * RecordSize, RecordSize);
        }

        /// <summary>
        /// The current group's master channel values, one per record (the record index if it has none).
        /// </summary>
        public void ReadTimes(out double[] times)
        {
            times = (double[])this.times.Clone();
        }

        Channel ReadChannel4(int c, int dataBytes)
        {
            var d = Data(c);
            var flags = U32(d + 12);
            var ch = new Channel
            {
                Block = c,
                Type = file[d],
                DataType = file[d + 2],
                FirstBit = (int)U32(d + 4) * 8 + file[d + 3],
                Bits = (int)U32(d + 8),
                InvalidPos = (flags & 2) != 0 ? dataBytes * 8 + (int)U32(d + 16) : -1,
                NoValues = (int)(flags & 1),
                Discrete = (flags & 0x40) != 0 ? 1 : 0,
                RawMin = BitConverter.ToDouble(file, d + 24),
                RawMax = BitConverter.ToDouble(file, d + 32),
                Name = Text(Link(c, 2)) ?? "",
                Unit = Plain(Link(c, 6)),
                Comment = Plain(Link(c, 7)) ?? ""
            };
            var cc = Link(c, 4);
            if (cc != 0)
            {
                var p = Data(cc);
                // cc_type 1 is linear: phys = p2 * raw + p1.
                if (file[p] == 1)
                {
                    ch.Offset = BitConverter.ToDouble(file, p + 24);
                    ch.Factor = BitConverter.ToDouble(file, p + 32);
                }
                ch.Unit = ch.Unit ?? Plain(Link(cc, 1));
            }
            ch.Unit = ch.Unit ?? "";
            return ch;
        }

        Channel ReadChannel3(int c)
        {
            var size = U16(c + 2);
            var dt = U16(c + 190);
            var ch = new Channel
            {
                Block = c,
                Type = U16(c + 24),
                // 0 and 13 unsigned, 1 and 14 signed, 2, 3, 15 and 16 float, as MDF4's 0, 2 and 4.
                DataType = dt == 1 || dt == 14 ? 2 : dt == 2 || dt == 3 || dt == 15 || dt == 16 ? 4 : 0,
                FirstBit = U16(c + 186) + (size >= 228 ? U16(c + 226) * 8 : 0),
                Bits = U16(c + 188),
                InvalidPos = -1,
                RawMin = BitConverter.ToDouble(file, c + 194),
                RawMax = BitConverter.ToDouble(file, c + 202),
                Name = (size >= 222 ? Text((int)U32(c + 218)) : null) ?? Str(c + 26, 32),
                Display = (size >= 226 ? Text((int)U32(c + 222)) : null) ?? "",
                Comment = Text(Link(c, 4)) ?? Str(c + 58, 128),
                Unit = ""
            };
            var cc = Link(c, 1);
            if (cc != 0)
            {
                ch.Unit = Str(cc + 22, 20);
                // Conversion type 0 is linear: phys = P2 * raw + P1.
                if (U16(cc + 42) == 0)
                {
                    ch.Offset = BitConverter.ToDouble(file, cc + 46);
                    ch.Factor = BitConverter.ToDouble(file, cc + 54);
                }
            }
            return ch;
        }

        /// <summary>
        /// The channel's raw value in the record at pos, by data type, first bit and bit count.
        /// </summary>
        double Raw(int pos, Channel ch)
        {
            ulong raw = 0;
            pos += ch.FirstBit >> 3;
            for (var k = ((ch.FirstBit & 7) + ch.Bits + 7) / 8 - 1; k >= 0; k--)
                raw = (raw << 8) | file[pos + k];
            raw >>= ch.FirstBit & 7;
            if (ch.Bits < 64)
                raw &= (1UL << ch.Bits) - 1;
            if (ch.DataType == 2)
                return (long)(raw << (64 - ch.Bits)) >> (64 - ch.Bits);
            if (ch.DataType == 4)
                return ch.Bits == 32 ? BitConverter.ToSingle(BitConverter.GetBytes(raw), 0) : BitConverter.Int64BitsToDouble((long)raw);
            return raw;
        }

        string Id(int at) => Encoding.ASCII.GetString(file, at, mdf4 ? 4 : 2);

        // MDF4 links are 8 bytes after a 24 byte header; MDF3 links are 4 bytes after "XX" and the size.
        int Link(int at, int index) => mdf4 ? (int)BitConverter.ToInt64(file, at + 24 + 8 * index) : (int)U32(at + 4 + 4 * index);

        int Data(int at) => at + 24 + 8 * (int)BitConverter.ToUInt64(file, at + 16);

        int U16(int at) => BitConverter.ToUInt16(file, at);

        uint U32(int at) => BitConverter.ToUInt32(file, at);

        string Str(int at, int length)
        {
            var s = (mdf4 ? Encoding.UTF8 : Encoding.GetEncoding("iso-8859-1")).GetString(file, at, length);
            var end = s.IndexOf('\0');
            return (end >= 0 ? s.Substring(0, end) : s).Trim();
        }

        /// <summary>
        /// The text of a TX block, or the XML of an MD block; null for no or another block.
        /// </summary>
        string Text(int at)
        {
            if (at == 0)
                return null;
            var id = Id(at);
            if (id == "##TX" || id == "##MD")
                return Str(at + 24, (int)BitConverter.ToUInt64(file, at + 8) - 24);
            if (id == "TX")
                return Str(at + 4, U16(at + 2) - 4);
            return null;
        }

        /// <summary>
        /// Plain text: a TX block's text or the &lt;TX&gt; element of an MD block.
        /// </summary>
        string Plain(int at)
        {
            var s = Text(at);
            if (s == null || at == 0 || Id(at) != "##MD")
                return s;
            var match = Regex.Match(s, "<TX>(.*?)</TX>", RegexOptions.Singleline);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : "";
        }
    }
}
