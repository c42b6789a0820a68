/*
 * Tests IniFile by writing ini text to a temporary file and reading it back. The reads cover
 * trimming, section and key case, quotes, comment lines and key lists, along with defaults for
 * unparsable or missing entries and a size limit on values. A second test checks several things
 * about Write: it replaces a value in place, adds new keys to their section and new sections at
 * the end, creates a missing file, and returns false when the file cannot be written.
 */
using System;
using System.IO;
using Xunit;
using ZallaRex;

namespace Zendatia.Tests
{
    public class IniFileTests : IDisposable
    {
        /// <summary>
        /// The GUID makes the name unique. xUnit creates a class instance per test, so each test
        /// gets its own file and Dispose removes it.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "zr-ini-" + Guid.NewGuid().ToString("N") + ".ini");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void ReadsSettingsAsTheProgramDoes()
        {
            // A second [settings] section repeats SlotWidth with the value 1, yet the reads below
            // still give 150 from the first section.
            File.WriteAllLines(path, new[] {
                "; comment=skipped",
                "[Settings]",
                " SlotWidth = 150 ",
                "TimeCorrectionInMinutes=-30",
                "DeleteOnLoad=A, B",
                "DisplayNames=\"Ecu.,Engine \"",
                "Rate=0.5",
                "Bad=12x",
                "[Template]",
                "<kml>",
                "[settings]",
                "SlotWidth=1" });
            var ini = new IniFile(path);
            Assert.Equal(150, ini.ReadInt32("Settings", "SlotWidth", 120));
            Assert.Equal(-30, ini.ReadInt32("settings", "timecorrectioninminutes", 60));
            Assert.Equal("A, B", ini.Read("Settings", "DeleteOnLoad", null));
            // The surrounding quotes are removed, but the trailing space inside them stays.
            Assert.Equal("Ecu.,Engine ", ini.Read("Settings", "DisplayNames", null));
            Assert.Equal(0.5, ini.ReadDouble("Settings", "Rate", 1));
            // Keys come back in file order, Bad included, and the repeated section adds no second
            // SlotWidth.
            Assert.Equal(new[] { "SlotWidth", "TimeCorrectionInMinutes", "DeleteOnLoad", "DisplayNames", "Rate", "Bad" }, ini.Read("Settings"));
            // The <kml> line has no equals sign, so it gives no key.
            Assert.Empty(ini.Read("Template"));

            // defaults: an unparsable value, a missing key, section and file
            Assert.Equal(7, ini.ReadInt32("Settings", "Bad", 7));
            Assert.Null(ini.Read("Settings", "ViewAll", null));
            Assert.Equal(2.5, ini.ReadDouble("Versions", "Rate", 2.5));
            Assert.Empty(ini.Read("Versions"));
            // A file that does not exist gives the defaults and an empty key list, not an error.
            var missing = new IniFile(path + ".missing");
            Assert.Equal(4096, missing.ReadInt32("Settings", "IniFileBufferSize", 4096));
            Assert.Empty(missing.Read("Settings"));

            // a value is cut to the buffer, less its terminator
            ini.BufferSize = 3;
            // With BufferSize 3 there is room for two characters of "A, B": the A and the comma.
            Assert.Equal("A,", ini.Read("Settings", "DeleteOnLoad", null));
        }

        [Fact]
        public void WriteUpdatesOrAddsAndIsReadBack()
        {
            File.WriteAllLines(path, new[] { "[Settings]", "StoredPath=C:\\old", "", "[Other]", "X=1" });
            var ini = new IniFile(path);
            ini.Write("Settings", "StoredPath", "C:\\new");
            ini.Write("Settings", "UseStoredPath", "1");
            ini.Write("Added", "Key", "v");
            // StoredPath is replaced in place. UseStoredPath goes after the last key of
            // [Settings], ahead of the blank line, and [Added] is appended at the end.
            Assert.Equal(new[] { "[Settings]", "StoredPath=C:\\new", "UseStoredPath=1", "", "[Other]", "X=1", "[Added]", "Key=v" }, File.ReadAllLines(path));
            // A new IniFile over the same path sees the value, which shows that Write reached the
            // file.
            Assert.Equal(1, new IniFile(path).ReadInt32("Settings", "UseStoredPath", 0));

            var created = new IniFile(path + ".new");
            // Write creates the file when it is missing and returns true.
            Assert.True(created.Write("Settings", "StoredPath", "D:\\data"));
            Assert.Equal("D:\\data", created.Read("Settings", "StoredPath", null));
            // Dispose deletes only path, so this extra file is removed here.
            File.Delete(path + ".new");

            // a file that can't be written gives false, as the profile functions do
            Assert.False(new IniFile(Path.Combine(path + ".missing", "ZallaRex.ini")).Write("Settings", "StoredPath", "D:\\data"));
        }
    }
}
