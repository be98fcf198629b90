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
        public void ResultsRowIsStoredWithTheRunsTablesAndReadBack()
        {
            var db = new ExperimentDb();
            var headers = new HeadersDb();
            using (var con = new SQLiteConnection("Data Source=" + Path.Combine(TempDir(), "results.db")))
            {
                con.Open();
                new SQLiteCommand("CREATE TABLE IF NOT EXISTS Results " + db.CreateTableFields(), con).ExecuteNonQuery();
                new SQLiteCommand("CREATE TABLE IF NOT EXISTS Headers " + headers.CreateTableFields(), con).ExecuteNonQuery();
                var insert = new SQLiteCommand("INSERT INTO Results " + db.InsertColumnsAndValues(), con);
                foreach (var field in db.DbFields)
                    insert.Parameters.AddWithValue("@" + field.ColumnName,
                        field.ColumnName == "ExperimentName" ? "PPI_20261225_120000" : field.ColumnName == "Amplitude" ? 12.5 : field.ColumnType == "TEXT" ? (object)"x" : 1);
                Assert.Equal(1, insert.ExecuteNonQuery());

                var read = new SQLiteCommand("SELECT Amplitude, Cubicle FROM Results WHERE ExperimentName = @n", con);
                read.Parameters.AddWithValue("@n", "PPI_20261225_120000");
                using (var reader = read.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(12.5, reader.GetDouble(0));
                    Assert.Equal(1, reader.GetInt32(1));
                }
                Assert.Equal(62, db.DbFields.Count);
            }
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
