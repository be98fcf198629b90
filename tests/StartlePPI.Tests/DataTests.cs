using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using StartlePPI.Classes;
using Xunit;

namespace StartlePPI.Tests
{
    public class DataTests
    {
        private static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void CalibrationTableDecidesTheWordSentForALevel()
        {
            FilePath.LastCalibrationFolder = TempDir();
            ushort[] Table(int start) => Enumerable.Range(start, 120).Select(v => (ushort)(v % 256)).ToArray();
            CalibrationData.SaveCalData("FT01", Table(0), Table(10), Table(20), Table(30));

            Assert.Equal(0, CalibrationData.InitDecibelToWordArraysPPI(0, "FT01"));
            Assert.Equal((ushort)((30 + 89) << 8 | (20 + 89)), CalibrationData.ConvertDecibelToWord(0, 90, 1000));
            Assert.Equal((ushort)((10 + 89) << 8 | 89), CalibrationData.ConvertDecibelToWord(0, 90, 0));
            // Levels outside 1..120 dB use the nearest end of the table.
            Assert.Equal((ushort)((10 + 119) << 8 | 119), CalibrationData.ConvertDecibelToWord(5, 118, 0));

            Assert.Equal(1, CalibrationData.InitDecibelToWordArraysPPI(1, "missing"));
        }
    }
}
