// Writes small MDF4 and MDF3 files for the tests, in the public ASAM MDF layout: one sorted data
// group per group, a float64 master channel "t" [s] first, then the channels packed bit by bit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zendatia.Tests
{
    /// <summary>
    /// One channel to write. Raw holds the stored values before conversion, one per time stamp.
    /// Invalid marks samples by index. Only Write4 uses NoValues.
    /// </summary>
    class MdfChannel
    {
        /// <summary>
        /// Unit defaults to the empty string, so a unit text block is written even when none is
        /// given. A null Comment writes no link.
        /// </summary>
        public string Name, Unit = "", Comment;   // Comment: MD xml when it starts with '<', else TX
        public int DataType, Bits = 16;            // 0 uint, 2 sint, 4 float (LE)
        /// <summary>
        /// Factor 1 with Offset 0 means Write4 writes no conversion block. Write3 always writes
        /// one.
        /// </summary>
        public double Factor = 1, Offset;
        public double[] Raw;
        public bool[] Invalid;
        public bool NoValues;
    }

    /// <summary>
    /// The source block fields are written only when SiName is set. Times holds the master values
    /// and sets the record count.
    /// </summary>
    class MdfGroup
    {
        public string AcqName, Comment, CgComment, SiName, SiPath, SiComment;
        public double[] Times;
        public MdfChannel[] Channels;
    }

    static class MdfWriter
    {
        /// <summary>
        /// Blocks are only ever appended, so Pos is both the stream length and the file offset the
        /// next block will get.
        /// </summary>
        class Out
        {
            public readonly MemoryStream S = new MemoryStream();
            public long Pos => S.Length;
            public void Put(byte[] b) { S.Write(b, 0, b.Length); }
        }

        /// <summary>
        /// BinaryWriter writes little-endian. ToArray still works after disposing the writer has
        /// closed the stream.
        /// </summary>
        static byte[] Bytes(Action<BinaryWriter> write)
        {
            var m = new MemoryStream();
            using (var w = new BinaryWriter(m))
                write(w);
            return m.ToArray();
        }

        /// <summary>
        /// Zero-filled, with at most length − 1 characters so that a terminating zero remains.
        /// Chars("07:08:09", 9) gives eight characters and one zero; null gives all zeros.
        /// </summary>
        static byte[] Chars(string s, int length)
        {
            var b = new byte[length];
            Encoding.ASCII.GetBytes(s ?? "", 0, Math.Min((s ?? "").Length, length - 1), b, 0);
            return b;
        }

        // Records: master float64 at bit 0, channels from bit 64, then one invalidation byte.
        static byte[] Records(MdfGroup g, out int dataBytes, out int invalBytes, out int[] firstBits)
        {
            firstBits = new int[g.Channels.Length];
            var bit = 64;
            for (var c = 0; c < g.Channels.Length; c++)
            {
                firstBits[c] = bit;
                bit += g.Channels[c].Bits;
            }
            dataBytes = (bit + 7) / 8;
            invalBytes = Array.Exists(g.Channels, ch => ch.Invalid != null) ? 1 : 0;
            var size = dataBytes + invalBytes;
            var records = new byte[g.Times.Length * size];
            for (var i = 0; i < g.Times.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(g.Times[i]), 0, records, i * size, 8);
                for (var c = 0; c < g.Channels.Length; c++)
                {
                    var ch = g.Channels[c];
                    var v = ch.Raw[i];
                    // Floats keep their IEEE bit pattern. Integers pass through long, so a
                    // negative value becomes two's complement and only its low Bits bits survive:
                    // −1 in 8 bits is 0xFF.
                    var pattern = ch.DataType == 4 ? (ch.Bits == 32 ? BitConverter.ToUInt32(BitConverter.GetBytes((float)v), 0) : (ulong)BitConverter.DoubleToInt64Bits(v)) : (ulong)(long)v;
                    // Bit b of the value goes to byte (first + b) / 8, at bit (first + b) % 8,
                    // least significant first.
                    for (var b = 0; b < ch.Bits; b++)
                        if (((pattern >> b) & 1) != 0)
                            records[i * size + (firstBits[c] + b) / 8] |= (byte)(1 << ((firstBits[c] + b) % 8));
                    // Index c is also the invalidation bit position that Write4 stores in the
                    // channel's CN block.
                    if (ch.Invalid != null && ch.Invalid[i])
                        records[i * size + dataBytes] |= (byte)(1 << c);
                }
            }
            return records;
        }

        // MDF4 block: "##XX", reserved, length, link count, links, data (8 byte aligned).
        static long Block4(Out o, string id, long[] links, byte[] data)
        {
            var at = o.Pos;
            var length = 24 + 8 * links.Length + data.Length;
            o.Put(Bytes(w =>
            {
                w.Write(Encoding.ASCII.GetBytes(id)); w.Write(0); w.Write((long)length); w.Write((long)links.Length);
                foreach (var l in links) w.Write(l);
                w.Write(data);
                w.Write(new byte[(8 - length % 8) % 8]);
            }));
            return at;
        }

        /// <summary>
        /// A null text gives link 0. Otherwise the text is written as zero-terminated UTF-8.
        /// </summary>
        static long Text4(Out o, string text)
        {
            if (text == null)
                return 0;
            var b = Encoding.UTF8.GetBytes(text + "\0");
            return Block4(o, text.StartsWith("<") ? "##MD" : "##TX", new long[0], b);
        }

        /// <summary>
        /// The HD links to the first DG and FH, so it is built last into the space kept at offset
        /// 64. tz and dst are minutes, and flags is the HD time flags byte, copied into the FH as
        /// well.
        /// </summary>
        public static void Write4(string path, long startNs, short tz, short dst, byte flags, string hdComment, string fhComment, params MdfGroup[] groups)
        {
            var o = new Out();
            o.Put(Bytes(w =>
            {
                // 24 characters, four zero bytes, version 410 and 34 zero bytes make the 64 byte
                // ID block.
                w.Write(Encoding.ASCII.GetBytes("MDF     4.10    ZTest   ")); w.Write(0); w.Write((ushort)410);
                w.Write(new byte[34]);
            }));
            // 104 bytes: a 24 byte header, six links and 32 data bytes, the exact size of the HD.
            o.Put(new byte[104]); // HD, written last
            long nextDg = 0;
            // Groups are written last to first so that each DG can link to the one after it, which
            // leaves the chain in array order. Channels are written the same way, and the master
            // at c = −1 comes last, so it heads the CN chain.
            for (var gi = groups.Length - 1; gi >= 0; gi--)
            {
                var g = groups[gi];
                var records = Records(g, out var dataBytes, out var invalBytes, out var firstBits);
                var dt = Block4(o, "##DT", new long[0], records);
                long nextCn = 0;
                for (var c = g.Channels.Length - 1; c >= -1; c--)
                {
                    var ch = c >= 0 ? g.Channels[c] : new MdfChannel { Name = "t", Unit = "s", DataType = 4, Bits = 64 };
                    // A linear conversion (type 1, two values: offset then factor), written only
                    // when the scaling is not identity.
                    var cc = ch.Factor != 1 || ch.Offset != 0 ? Block4(o, "##CC", new long[4], Bytes(w =>
                    {
                        w.Write((byte)1); w.Write((byte)0); w.Write((short)0); w.Write((short)0); w.Write((short)2);
                        w.Write(0.0); w.Write(0.0); w.Write(ch.Offset); w.Write(ch.Factor);
                    })) : 0;
                    // Bit 0 marks all values invalid. Bit 1 says the invalidation bit is used.
                    var cnFlags = (ch.NoValues ? 1 : 0) | (ch.Invalid != null ? 2 : 0);
                    // The links are, in order: next channel, composition, name, source,
                    // conversion, data, unit and comment.
                    var links = new[] { nextCn, 0, Text4(o, ch.Name), 0, cc, 0, Text4(o, ch.Unit), Text4(o, ch.Comment) };
                    nextCn = Block4(o, "##CN", links, Bytes(w =>
                    {
                        // The master has channel type 2 and sync type 1 (time), and data channels
                        // have 0 for both. A start bit of 145 gives byte 18, bit 1.
                        var first = c >= 0 ? firstBits[c] : 0;
                        w.Write((byte)(c >= 0 ? 0 : 2)); w.Write((byte)(c >= 0 ? 0 : 1)); w.Write((byte)ch.DataType);
                        w.Write((byte)(first % 8)); w.Write(first / 8); w.Write(ch.Bits); w.Write(cnFlags); w.Write(c >= 0 ? c : 0);
                        // Four bytes of precision, reserved and attachment count, then six zero
                        // doubles for ranges and limits.
                        w.Write(new byte[4]); w.Write(new byte[48]);
                    }));
                }
                var si = g.SiName == null ? 0 : Block4(o, "##SI", new[] { Text4(o, g.SiName), Text4(o, g.SiPath), Text4(o, g.SiComment) }, new byte[8]);
                // CG data: record id 0, cycle count, eight zero bytes, then the data bytes and
                // invalidation bytes per record.
                var cg = Block4(o, "##CG", new[] { 0, nextCn, Text4(o, g.AcqName), si, 0, Text4(o, g.CgComment) }, Bytes(w =>
                {
                    w.Write(0L); w.Write((long)g.Times.Length); w.Write(0); w.Write(0); w.Write(dataBytes); w.Write(invalBytes);
                }));
                // The zero data bytes give a record id size of 0, so records carry no ids.
                nextDg = Block4(o, "##DG", new[] { nextDg, cg, dt, Text4(o, g.Comment) }, new byte[8]);
            }
            // The FH carries the same start time, offsets and flags as the HD.
            var fh = Block4(o, "##FH", new[] { 0, Text4(o, fhComment) }, Bytes(w => { w.Write(startNs); w.Write(tz); w.Write(dst); w.Write(flags); w.Write(new byte[3]); }));
            var hdComment4 = Text4(o, hdComment);
            var bytes = o.S.ToArray();
            var hd = new Out();
            // The HD is built in a stream of its own, so its returned offset 0 is unused. Only its
            // bytes matter.
            Block4(hd, "##HD", new[] { nextDg, fh, 0, 0, 0, hdComment4 }, Bytes(w =>
            {
                w.Write(startNs); w.Write(tz); w.Write(dst); w.Write(flags); w.Write(new byte[3]); w.Write(new byte[16]);
            }));
            hd.S.ToArray().CopyTo(bytes, 64);
            File.WriteAllBytes(path, bytes);
        }

        // MDF3: links are 4 bytes; blocks start with "XX" and a 16 bit size.
        static uint Block3(Out o, string id, byte[] body)
        {
            var at = (uint)o.Pos;
            o.Put(Bytes(w => { w.Write(Encoding.ASCII.GetBytes(id)); w.Write((ushort)(4 + body.Length)); w.Write(body); }));
            return at;
        }

        static uint Text3(Out o, string text) => text == null ? 0 : Block3(o, "TX", Encoding.ASCII.GetBytes(text + "\0"));

        /// <summary>
        /// As in Write4, groups and channels are written backwards so that every link points to a
        /// block already written.
        /// </summary>
        public static void Write3(string path, string date, string time, string[] texts, params MdfGroup[] groups)
        {
            var o = new Out();
            o.Put(Bytes(w =>
            {
                w.Write(Encoding.ASCII.GetBytes("MDF     3.30    ZTest   ")); w.Write(0); w.Write((ushort)330);
                w.Write(new byte[34]);
            }));
            // 208 bytes, the size of the HD written at the end.
            o.Put(new byte[208]);
            uint nextDg = 0;
            for (var gi = groups.Length - 1; gi >= 0; gi--)
            {
                var g = groups[gi];
                // The records go straight into the file with no block header, and the DG links to
                // their start offset.
                var records = Records(g, out var dataBytes, out _, out var firstBits);
                var data = (uint)o.Pos;
                o.Put(records);
                uint nextCn = 0;
                for (var c = g.Channels.Length - 1; c >= -1; c--)
                {
                    var ch = c >= 0 ? g.Channels[c] : new MdfChannel { Name = "t", Unit = "s", DataType = 4, Bits = 64 };
                    // Every channel gets a conversion: no physical range, the unit in 20
                    // characters, formula 0 with two parameters, offset then factor.
                    var cc = Block3(o, "CC", Bytes(w =>
                    {
                        w.Write((ushort)0); w.Write(0.0); w.Write(0.0); w.Write(Chars(ch.Unit, 20)); w.Write((ushort)0); w.Write((ushort)2);
                        w.Write(ch.Offset); w.Write(ch.Factor);
                    }));
                    // The MDF3 type codes are 0 unsigned, 1 signed, 2 for a 32 bit float and 3 for
                    // a 64 bit float.
                    var dt = ch.DataType == 2 ? 1 : ch.DataType == 4 ? (ch.Bits == 32 ? 2 : 3) : 0;
                    // Names longer than the 32 byte field go to the long name TX.
                    var longName = ch.Name.Length > 31 ? Text3(o, ch.Name) : 0;
                    var comment = Text3(o, ch.Comment);
                    // The CN holds: next channel, conversion, two empty links, comment, type (1
                    // for the master, else 0), the name in 32 bytes and 128 description bytes.
                    // Then come start bit, bit count, data type, zeroed range and rate fields, and
                    // the long name link.
                    nextCn = Block3(o, "CN", Bytes(w =>
                    {
                        w.Write(nextCn); w.Write(cc); w.Write(0); w.Write(0); w.Write(comment); w.Write((ushort)(c >= 0 ? 0 : 1));
                        w.Write(Chars(ch.Name, 32)); w.Write(new byte[128]);
                        w.Write((ushort)(c >= 0 ? firstBits[c] : 0)); w.Write((ushort)ch.Bits); w.Write((ushort)dt);
                        w.Write((ushort)0); w.Write(0.0); w.Write(0.0); w.Write(0.0); w.Write(longName); w.Write(0); w.Write((ushort)0);
                    }));
                }
                // CG: no next group, the first channel, no comment, record id 0, the channel count
                // including the master, record size and record count.
                var cg = Block3(o, "CG", Bytes(w =>
                {
                    w.Write(0); w.Write(nextCn); w.Write(0); w.Write((ushort)0); w.Write((ushort)(g.Channels.Length + 1));
                    w.Write((ushort)dataBytes); w.Write(g.Times.Length);
                }));
                // DG: next group, its CG, no trigger, data offset, one CG and record ids of size
                // 0.
                nextDg = Block3(o, "DG", Bytes(w => { w.Write(nextDg); w.Write(cg); w.Write(0); w.Write(data); w.Write((ushort)1); w.Write((ushort)0); w.Write(0); }));
            }
            var bytes = o.S.ToArray();
            var hd = new Out();
            Block3(hd, "HD", Bytes(w =>
            {
                // Date and time drop their terminating zeros, so 10 and 8 bytes are taken from
                // fields of 11 and 9.
                w.Write(nextDg); w.Write(0); w.Write(0); w.Write((ushort)groups.Length); w.Write(Chars(date, 11), 0, 10); w.Write(Chars(time, 9), 0, 8);
                foreach (var t in texts) w.Write(Chars(t, 32));
                w.Write(0L); w.Write((short)0); w.Write((ushort)0); w.Write(new byte[32]);
            }));
            // The 208 byte HD overwrites the placeholder right after the 64 byte ID block.
            hd.S.ToArray().CopyTo(bytes, 64);
            File.WriteAllBytes(path, bytes);
        }
    }
}
