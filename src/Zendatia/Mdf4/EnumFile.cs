/*
 * Loads an INI file that maps signal and display names to groups, and groups to versioned
 * enumeration tables, then finds the table for one signal. Load tries several file locations in
 * turn and keeps the first that exists and carries the expected Settings/Id value. LoadFile parses
 * the sections into the NameGroup, Version and Enum arrays. FindEnum resolves a name to its group,
 * then walks the versions newest first to the first one named after that group and not dated after
 * FileTime, and returns that version's table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZallaRex;

namespace Zendatia.Mdf4
{
    public class EnumFile
    {
        public string FileName { get; private set; }
        /// <summary>
        /// Cut-off for FindEnum: versions with a later time are skipped.
        /// </summary>
        public DateTime FileTime { get; private set; }

        /// <summary>
        /// LoadFile sorts this with VersionComparer, newest time first, and FindEnum relies on that
        /// order.
        /// </summary>
        private Version[] versions;
        private NameGroup[] displayGroups;
        private NameGroup[] signalGroups;
        /// <summary>
        /// Holds one entry per distinct version string, in first-seen order, so several Version
        /// entries can share one table.
        /// </summary>
        private Enum[] enums;

        public static EnumFile Load(string fileName)
        {
            // DateTime.MaxValue as the cut-off lets every version qualify in FindEnum.
            return Load(fileName, DateTime.MaxValue);
        }

        /// <summary>
        /// For a measurement "d/run.mf4" the candidates are "d/run.mf4.enum.ini", "d/run.enum.ini",
        /// "d/enum.ini", a fixed-name file in the same folder, and finally "enum.ini" beside this
        /// assembly. A file that exists but has the wrong Id is passed over and the search goes on.
        /// Returns null when no candidate fits.
        /// </summary>
        public static EnumFile Load(string fileName, DateTime startTimestamp)
        {
            var e = LoadFile(fileName + ".enum.ini", startTimestamp);
            if (e != null)
                return e;
            e = LoadFile(Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".enum.ini"), startTimestamp);
            if (e != null)
                return e;
            e = LoadFile(Path.Combine(Path.GetDirectoryName(fileName), "enum.ini"), startTimestamp);
            if (e != null)
                return e;
            e = LoadFile(Path.Combine(Path.GetDirectoryName(fileName), "{A5CF05C2-E423-487B-AC39-235720F01E96}.enum.ini"), startTimestamp);
            if (e != null)
                return e;
            e = LoadFile(Path.Combine(Path.GetDirectoryName(new Uri(typeof(EnumFile).Assembly.CodeBase).LocalPath), "enum.ini"), startTimestamp);
            if (e != null)
                return e;
            return null;
        }

        private static EnumFile LoadFile(string fileName, DateTime startTime)
        {
            if (!File.Exists(fileName))
                return null;
            var iniFile = new IniFile(fileName);
            // The Id is trimmed and upper-cased before the compare, so case and surrounding blanks
            // don't matter.
            if (iniFile.Read("Settings", "Id", "").Trim().ToUpper() != "{D1191CE9-6FD2-4050-8E5E-330620BA37A6}")
                return null;
            var result = new EnumFile();
            result.FileName = fileName;
            result.FileTime = startTime;
            // Each key of SignalNames names a group, and its value is a comma list of signal names
            // trimmed by SplitNames. DisplayNames below has the same layout.
            var groupNames = iniFile.Read("SignalNames");
            if ((groupNames != null) && groupNames.Length > 0)
            {
                result.signalGroups = new NameGroup[groupNames.Length];
                for (var i = 0; i < groupNames.Length; i++)
                {
                    var nameGroup = new NameGroup();
                    nameGroup.groupName = groupNames[i];
                    nameGroup.signalNames = iniFile.Read("SignalNames", nameGroup.groupName, "").SplitNames(',');
                    result.signalGroups[i] = nameGroup;
                }
            }
            groupNames = iniFile.Read("DisplayNames");
            if ((groupNames != null) && groupNames.Length > 0)
            {
                result.displayGroups = new NameGroup[groupNames.Length];
                for (var i = 0; i < groupNames.Length; i++)
                {
                    var nameGroup = new NameGroup();
                    nameGroup.groupName = groupNames[i];
                    nameGroup.signalNames = iniFile.Read("DisplayNames", nameGroup.groupName, "").SplitNames(',');
                    result.displayGroups[i] = nameGroup;
                }
            }
            var names = iniFile.Read("Versions");
            if ((names != null) && names.Length > 0)
            {
                result.versions = new Version[names.Length];
                for (var i = 0; i < names.Length; i++)
                {
                    var version = new Version();
                    version.id = names[i];
                    // A Versions value reads "time,name,version". With fewer than three fields the
                    // entry keeps its default time, name and version. A parsed time is converted
                    // to UTC, and an unparsable time becomes DateTime.MinValue, so that version is
                    // never skipped as too new.
                    var strings = iniFile.Read("Versions", version.id, "").Split(',').Trim();
                    if (strings.Length >= 3)
                    {
                        if (DateTime.TryParse(strings[0], out version.time))
                            version.time = version.time.ToUniversalTime();
                        else
                            version.time = DateTime.MinValue;
                        version.name = strings[1];
                        version.version = strings[2];
                    }
                    result.versions[i] = version;
                }
                // Deduplicates by version string. With versions A, B, A the inner loop finds A at
                // j=0 for the third entry, so only two tables are read and the array shrinks from
                // 3 to 2.
                var count = 0;
                result.enums = new Enum[names.Length];
                for (var i = 0; i < names.Length; i++)
                {
                    var j = 0;
                    for (; j < count; j++)
                        if (result.enums[j].version == result.versions[i].version)
                            break;
                    if (j >= count)
                    {
                        var enm = new Enum();
                        enm.version = result.versions[i].version;
                        // The section named after the version holds the table. Each key must parse
                        // as an integer id, and its value is "text" or "text,second text", split
                        // at the first comma only. Keys that don't parse are skipped, and a
                        // repeated id keeps its first value.
                        var values = iniFile.Read(enm.version);
                        enm.enums = new SortedList<int, string[]>();
                        for (var k = 0; k < values.Length; k++)
                        {
                            var val = iniFile.Read(enm.version, values[k], null);
                            int id;
                            if ((val != null) && Int32.TryParse(values[k], out id))
                            {
                                var pair = new string[2];
                                var idx = val.IndexOf(',');
                                if (idx < 0)
                                    pair[0] = val.Trim();
                                else
                                {
                                    pair[0] = val.Substring(0, idx).Trim();
                                    pair[1] = val.Substring(idx + 1).Trim();
                                }
                                if (!enm.enums.ContainsKey(id))
                                    enm.enums.Add(id, pair);
                            }
                        }
                        result.enums[count++] = enm;
                    }
                }
                if (count < result.enums.Length)
                    Array.Resize(ref result.enums, count);
                Array.Sort(result.versions, new VersionComparer());
            }
            return result;
        }

        /// <summary>
        /// When displayName is given, only the display groups are searched and signalName is
        /// ignored; otherwise only the signal groups are searched. The first group whose list
        /// contains the name wins. Returns null when no group or version matches.
        /// </summary>
        public SortedList<int, string[]> FindEnum(string signalName, string displayName = null)
        {
            string groupName = null;
            if (displayName != null)
            {
                if (displayGroups != null)
                    for (var i = 0; i < displayGroups.Length; i++)
                        if (displayGroups[i].signalNames.Contains(displayName))
                        {
                            groupName = displayGroups[i].groupName;
                            break;
                        }
            }
            else
            {
                if (signalGroups != null)
                    for (var i = 0; i < signalGroups.Length; i++)
                        if (signalGroups[i].signalNames.Contains(signalName))
                        {
                            groupName = signalGroups[i].groupName;
                            break;
                        }
            }
            if ((groupName != null) && (versions != null))
            {
                // Because versions is sorted newest first, the first entry passing both checks is
                // the latest one at or before FileTime. With a group's versions at t1 < t2 and
                // FileTime between them, t2 is skipped and t1's table is returned.
                for (var i = 0; i < versions.Length; i++)
                {
                    var version = versions[i];
                    if (version.time > FileTime)
                        continue;
                    if (version.name != groupName)
                        continue;
                    for (var j = 0; j < enums.Length; j++)
                        if (version.version == enums[j].version)
                            return enums[j].enums;
                }
            }
            return null;
        }

        public class Version
        {
            public string id;
            public DateTime time;
            public string name;
            public string version;
        }

        /// <summary>
        /// Orders by time descending, then by name and id ascending using culture-aware
        /// String.Compare.
        /// </summary>
        public struct VersionComparer : IComparer<Version>
        {
            public int Compare(Version a, Version b)
            {
                var compare = DateTime.Compare(b.time, a.time);
                if (compare == 0)
                {
                    compare = String.Compare(a.name, b.name);
                    if (compare == 0)
                        compare = String.Compare(a.id, b.id);
                }
                return compare;
            }
        }

        private class NameGroup
        {
            public string groupName;
            public string[] signalNames;
        }

        /// <summary>
        /// Table for one version string, mapping an integer id to a pair: the text, and the part
        /// after the first comma or null.
        /// </summary>
        private class Enum
        {
            public string version;
            public SortedList<int, string[]> enums = new SortedList<int, string[]>();
        }
    }
}
