/*
 * Builds a recording description and its raw sample file in memory so tests can write both to
 * disk. The constructor emits the root vector lines, then Variables and Group add "path type
 * value" lines. Each Group also appends its interleaved sample records to one shared byte image,
 * so its storage offsets are absolute positions in the raw file. Write should be called after all
 * groups, because it saves both the lines and the image collected so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DataType = Zendatia.Til.Til.DataType;

namespace Zendatia.Tests
{
    /// <summary>
    /// Writes a recording as the til_tms stand-in reads it: the text description of the property
    /// tree ("path type value" lines, see stubs/til_tms/til_tms.c) and the binary file of raw
    /// samples that the signals' storage names.
    /// </summary>
    internal sealed class TilWriter
    {
        /// <summary>
        /// Each group path nests under this prefix as Meas/2/g.
        /// </summary>
        public const string Meas = "4/3/0";

        public sealed class Sig
        {
            public string Name, Unit = "";
            public DataType Type;
            /// <summary>
            /// Factor defaults to 1 and Offset to 0, and both are emitted as float64 lines.
            /// </summary>
            public double Factor = 1, Offset;
            public double[] Values;
        }

        private readonly List<string> lines = new List<string>();
        private readonly MemoryStream image = new MemoryStream();
        public readonly string RawFile;

        public TilWriter(string rawFile)
        {
            RawFile = rawFile;
            Line("4/3", "vector");
            Line(Meas + "/2", "vector");
            Line("4/4", "vector");
        }

        public void Line(string path, string type, object value = null)
        {
            // The invariant culture keeps decimal points as "." whatever the machine's locale;
            // with no value, the line has only path and type.
            lines.Add(path + " " + type + (value == null ? "" : " " + Convert.ToString(value, CultureInfo.InvariantCulture)));
        }

        /// <summary>Key/value pairs: strings, doubles, and ints (which Til leaves out).</summary>
        public void Variables(string path, params object[] keyValues)
        {
            Line(path, "vector");
            // Integer division drops an odd trailing key. Variables("v", "a", 1.5) gives "v/0/1
            // widestring a" and "v/0/2 float64 1.5".
            for (int i = 0; i < keyValues.Length / 2; i++)
            {
                object v = keyValues[2 * i + 1];
                Line($"{path}/{i}/1", "widestring", keyValues[2 * i]);
                Line($"{path}/{i}/2", v is string ? "widestring" : v is double ? "float64" : "int32", v);
            }
        }

        /// <summary>
        /// Byte width of each stored type; any other type gives 0, which Group treats as having no
        /// storage and no bytes.
        /// </summary>
        public static int Size(DataType t)
        {
            switch (t)
            {
                case DataType.LeUInt8: case DataType.LeInt8: return 1;
                case DataType.LeUInt16: case DataType.LeInt16: return 2;
                case DataType.LeUInt32: case DataType.LeInt32: case DataType.LeFloat32: return 4;
                case DataType.LeUInt64: case DataType.LeInt64: case DataType.LeFloat64: return 8;
            }
            return 0;
        }

        /// <summary>
        /// A group whose stored signals lie interleaved in records appended to the image, so each
        /// has its place in the record as storage offset and the rest of the record as gap.
        /// </summary>
        public string Group(int g, string name, int sampleCount, double rate, params Sig[] signals)
        {
            string p = $"{Meas}/2/{g}";
            Line(p + "/1/1", "widestring", name);
            Line(p + "/2", "uint64", sampleCount);
            Line(p + "/3", "float64", rate);
            Line(p + "/5", "vector");
            // Earlier groups' records already fill the image, so this group's offsets begin where
            // they end.
            long start = image.Length;
            // For Int16, Float64 and Int8, record is 2+8+1 = 11, offsets are start+0, start+2 and
            // start+10, and gaps are 9, 3 and 10.
            int record = signals.Sum(s => Size(s.Type)), at = 0;
            for (int i = 0; i < signals.Length; i++)
            {
                Sig s = signals[i];
                string sp = $"{p}/5/{i}";
                Line(sp + "/1/1", "widestring", s.Name);
                Line(sp + "/3", "widestring", s.Unit);
                // The type is written as the enum's numeric value.
                Line(sp + "/4/1/1", "uint32", (int)s.Type);
                Line(sp + "/4/1/2", "float64", s.Factor);
                Line(sp + "/4/1/3", "float64", s.Offset);
                Line(sp + "/4/3", "iterator", "value");
                int size = Size(s.Type);
                // A zero-size signal keeps its scaling lines but gets no file, offset or raw
                // iterator.
                if (size == 0) continue;
                Line(sp + "/4/1/4/1", "widestring", RawFile);
                Line(sp + "/4/1/4/2", "uint64", start + at);
                Line(sp + "/4/1/4/3", "uint32", size);
                Line(sp + "/4/1/4/4", "uint32", record - size);
                Line(sp + "/4/1/5", "iterator", "raw");
                at += size;
            }
            // BinaryWriter always writes little-endian, matching the Le types.
            var w = new BinaryWriter(image);
            // Records go out sample by sample, with signals in argument order, so Values needs at
            // least sampleCount entries for each sized signal.
            for (int r = 0; r < sampleCount; r++)
                foreach (Sig s in signals)
                {
                    // Zero-size types match no case below and add no bytes.
                    double v = Size(s.Type) == 0 ? 0 : s.Values[r];
                    switch (s.Type)
                    {
                        case DataType.LeUInt8: w.Write((byte)v); break;
                        case DataType.LeInt8: w.Write((sbyte)v); break;
                        case DataType.LeUInt16: w.Write((ushort)v); break;
                        case DataType.LeInt16: w.Write((short)v); break;
                        case DataType.LeUInt32: w.Write((uint)v); break;
                        case DataType.LeInt32: w.Write((int)v); break;
                        case DataType.LeUInt64: w.Write((ulong)v); break;
                        case DataType.LeInt64: w.Write((long)v); break;
                        case DataType.LeFloat32: w.Write((float)v); break;
                        case DataType.LeFloat64: w.Write(v); break;
                    }
                }
            // The group path lets callers add more lines under it.
            return p;
        }

        public void Write(string descriptionFile)
        {
            File.WriteAllLines(descriptionFile, lines);
            // This replaces RawFile with the whole image, including every group written so far.
            File.WriteAllBytes(RawFile, image.ToArray());
        }
    }
}
