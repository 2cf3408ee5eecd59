/*
 * Tests run IniFile against a real file in a fresh temporary directory. They check that a second
 * instance reads what the first wrote, that rewriting a key replaces only its line, and that
 * missing data reads as empty. xUnit creates a new instance per test and calls Dispose afterward,
 * which deletes the directory.
 */
using System;
using System.IO;
using BatchCompressor.Utils;
using Xunit;

namespace BatchCompressor.Tests
{
    public class IniFileTests : IDisposable
    {
        /// <summary>
        /// A random name per instance keeps each test's file apart from the others.
        /// </summary>
        private String dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private String path;

        public IniFileTests()
        {
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "BatchCompressor.ini");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SettingsSavedOnCloseAreReadOnNextStart()
        {
            IniFile ini = new IniFile(path);
            ini.IniWriteValue("rar", "CompressionLevel", "3");
            ini.IniWriteValue("rar", "VolumeSplitKb", "1024");
            ini.IniWriteValue("rar", "path", "C:\\Program Files (x86)\\WinRAR\\RAR.exe");

            IniFile next = new IniFile(path);
            Assert.Equal("3", next.IniReadValue("rar", "CompressionLevel"));
            Assert.Equal("1024", next.IniReadValue("rar", "VolumeSplitKb"));
            Assert.Equal("C:\\Program Files (x86)\\WinRAR\\RAR.exe", next.IniReadValue("rar", "path"));
        }

        [Fact]
        public void SecondWriteChangesOnlyThatValue()
        {
            IniFile ini = new IniFile(path);
            ini.IniWriteValue("rar", "CompressionLevel", "3");
            ini.IniWriteValue("rar", "VolumeSplitKb", "1024");
            ini.IniWriteValue("rar", "CompressionLevel", "5");

            Assert.Equal("5", ini.IniReadValue("rar", "CompressionLevel"));
            Assert.Equal("1024", ini.IniReadValue("rar", "VolumeSplitKb"));
            // One "[rar]" header plus two keys; a fourth line would mean the rewrite appended.
            Assert.Equal(3, File.ReadAllLines(path).Length);
        }

        [Fact]
        public void MissingFileOrKeyReadsAsEmpty()
        {
            IniFile ini = new IniFile(path);
            // No file exists yet; the later read covers a present section lacking the key.
            Assert.Equal("", ini.IniReadValue("rar", "path"));

            ini.IniWriteValue("rar", "CompressionLevel", "3");
            Assert.Equal("", ini.IniReadValue("rar", "path"));
        }
    }
}
