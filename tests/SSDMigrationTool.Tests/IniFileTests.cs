/*
 * Writes a Config.ini into a temp file, changes or adds keys through IniFile, then checks the
 * result by reading it back through a fresh instance and through the raw lines. It also checks
 * that reading an absent key, section or file gives empty text.
 */
using SSDMigrationTool.Helpers;
using System;
using System.IO;
using Xunit;

namespace SSDMigrationTool.Tests
{
    /// <summary>
    /// Config.ini as the Setting page writes it and App reads it.
    /// </summary>
    public class IniFileTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the Guid gives every test its own file,
        /// which Dispose deletes afterwards.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "Config" + Guid.NewGuid().ToString("N") + ".ini");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void SavedLanguageIsReadBackAndOtherLinesStay()
        {
            File.WriteAllLines(path, new[] { "[Other]", "Lang=xx", "[UI]", "Theme=dark", "Lang=en-US", "", "[Last]", "Key=1" });

            new IniFile(path).IniWriteValue("UI", "Lang", "ja-JP");

            var ini = new IniFile(path);
            Assert.Equal("ja-JP", ini.IniReadValue("UI", "Lang"));
            Assert.Equal("xx", ini.IniReadValue("Other", "Lang"));
            // Lower-case section and key names still find Theme in [UI], so lookups ignore case.
            Assert.Equal("dark", ini.IniReadValue("ui", "theme"));
            Assert.Equal("1", ini.IniReadValue("Last", "Key"));
        }

        [Fact]
        public void MissingKeySectionOrFileReadsEmptyAndWriteAddsThem()
        {
            var ini = new IniFile(path);
            Assert.Equal("", ini.IniReadValue("UI", "Lang"));

            ini.IniWriteValue("UI", "Lang", "ko-KR");
            ini.IniWriteValue("UI", "Theme", "dark");

            Assert.Equal(new[] { "[UI]", "Lang=ko-KR", "Theme=dark" }, File.ReadAllLines(path));
            Assert.Equal("", ini.IniReadValue("UI", "Missing"));
            Assert.Equal("", ini.IniReadValue("Other", "Lang"));
        }
    }
}
