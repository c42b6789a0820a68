using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZallaRex
{
    /// <summary>
    /// Reads and writes an INI file in managed code. Sections and keys match without regard to
    /// case, values are trimmed and lose one pair of enclosing quotes, and lines that are neither a section nor a key=value pair are
    /// kept but not read. Every read loads the file anew, so a write by another reader is seen.
    /// The file is read and written in Encoding.Default, ANSI on Windows as the profile functions.
    /// </summary>
    public class IniFile
    {
        public string FileName { get; private set; }

        /// <summary>
        /// The longest value in characters that a read returns, less one, as a fixed read buffer
        /// would hold it.
        /// </summary>
        public int BufferSize { get; set; } = 4096;

        public IniFile(string fileName)
        {
            FileName = fileName;
        }

        public string Read(string section, string key, string defaultValue)
        {
            var lines = ReadLines();
            var index = FindKey(lines, section, key);
            if (index < 0)
                return defaultValue;
            var line = lines[index];
            var value = line.Substring(line.IndexOf('=') + 1).Trim();
            // One pair of enclosing quotes is dropped, so a value can keep its outer spaces.
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                value = value.Substring(1, value.Length - 2);
            if (value.Length >= BufferSize)
                value = value.Substring(0, Math.Max(BufferSize - 1, 0));
            return value;
        }

        /// <summary>
        /// The keys of a section in file order; an empty array for a missing section or file.
        /// </summary>
        public string[] Read(string section)
        {
            var keys = new List<string>();
            var lines = ReadLines();
            for (var i = FindSection(lines, section) + 1; i > 0 && i < lines.Count && !IsSection(lines[i]); i++)
            {
                var key = KeyOf(lines[i]);
                if (key != null)
                    keys.Add(key);
            }
            return keys.ToArray();
        }

        public int ReadInt32(string section, string key, int defaultValue)
        {
            int value;
            return Int32.TryParse(Read(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public double ReadDouble(string section, string key, double defaultValue)
        {
            double value;
            return Double.TryParse(Read(section, key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Updates the key, or adds it at the end of its section, adding the section at the end of
        /// the file when it is missing; then saves the file. Like the profile functions it reports
        /// a file that can't be written by returning false, and throws nothing.
        /// </summary>
        public bool Write(string section, string key, string value)
        {
            var lines = ReadLines();
            var entry = key + "=" + value;
            var index = FindKey(lines, section, key);
            if (index >= 0)
                lines[index] = entry;
            else
            {
                index = FindSection(lines, section);
                if (index < 0)
                {
                    lines.Add("[" + section + "]");
                    lines.Add(entry);
                }
                else
                {
                    var end = index + 1;
                    while (end < lines.Count && !IsSection(lines[end]))
                        end++;
                    while (end > index + 1 && lines[end - 1].Trim().Length == 0)
                        end--;
                    lines.Insert(end, entry);
                }
            }
            try
            {
                File.WriteAllLines(FileName, lines, Encoding.Default);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
            return true;
        }

        private List<string> ReadLines()
        {
            return File.Exists(FileName) ? new List<string>(File.ReadAllLines(FileName, Encoding.Default)) : new List<string>();
        }

        private static bool IsSection(string line)
        {
            line = line.Trim();
            return line.StartsWith("[") && line.EndsWith("]");
        }

        private static string KeyOf(string line)
        {
            var index = line.IndexOf('=');
            if (index <= 0 || line.TrimStart().StartsWith(";"))
                return null;
            return line.Substring(0, index).Trim();
        }

        private static int FindSection(List<string> lines, string section)
        {
            for (var i = 0; i < lines.Count; i++)
                if (IsSection(lines[i]) && String.Equals(lines[i].Trim().Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        private static int FindKey(List<string> lines, string section, string key)
        {
            var start = FindSection(lines, section);
            for (var i = start + 1; start >= 0 && i < lines.Count && !IsSection(lines[i]); i++)
                if (String.Equals(KeyOf(lines[i]), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }
    }
}
