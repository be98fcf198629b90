/*
 * Covers data handling that needs no chamber. It exports a DataSet to an Excel workbook and
 * removes an animal from an experiment's Animals table. It also turns sound levels into words
 * through saved calibration tables, saves and reloads platform gains from XML, and checks the
 * points kept by the calibration difference plot. Tests that write files point FilePath's folders
 * or their output at a new directory from TempDir, so runs do not share files.
 */
using System;
using System.Data;
using ClosedXML.Excel;
using OxyPlot.Series;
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
        public void ExperimentTablesAreExportedToAWorkbook()
        {
            var data = new DataSet();
            var treatments = data.Tables.Add("Treatments");
            treatments.Columns.Add("TreatmentID");
            // This ulong column is read back below as the number 2, so numeric values must be
            // written as numbers, not as text.
            treatments.Columns.Add("Animals", typeof(ulong));
            treatments.Rows.Add("Saline", 2UL);
            data.Tables.Add("Animals").Columns.Add("AnimalID");
            data.Tables["Animals"].Rows.Add("M1");
            string path = Path.Combine(TempDir(), "experiment.xlsx");

            ExcelFunctions.ExportDataSet(data, path);

            using (var book = new XLWorkbook(path))
            {
                // Worksheets follow table order and take the table names; row 1 holds the column
                // names and data starts on row 2.
                Assert.Equal(new[] { "Treatments", "Animals" }, book.Worksheets.Select(w => w.Name));
                var sheet = book.Worksheet("Treatments");
                Assert.Equal("Animals", sheet.Cell(1, 2).GetString());
                Assert.Equal("Saline", sheet.Cell(2, 1).GetString());
                Assert.Equal(2, sheet.Cell(2, 2).GetDouble());
                Assert.Equal("M1", book.Worksheet("Animals").Cell(2, 1).GetString());
            }
        }

        [Fact]
        public void AnAnimalRemovedFromAnOpenedExperimentLeavesItsTable()
        {
            // Experiment's constructor adds its first stage through a WPF message box path, which
            // Mono cannot load; the Animals table is made as the constructor makes it.
            var experiment = (Experiment)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Experiment));
            experiment.ExperimentDS = new DataSet();
            experiment.InitAnimalsTable();
            var animals = experiment.ExperimentDS.Tables["Animals"];
            animals.Rows.Add("1", "M1");
            animals.Rows.Add("2", "M2");
            // AcceptChanges leaves both rows Unchanged. DataRow.Delete on an Unchanged row keeps
            // it in Rows, marked Deleted, so Assert.Single below passes only if the row is
            // actually gone from the table.
            experiment.ExperimentDS.AcceptChanges();

            experiment.RemoveAnimal(0);

            Assert.Equal("2", Assert.Single(animals.Rows.Cast<DataRow>())["AnimalID"]);
        }

        [Fact]
        public void CalibrationTableDecidesTheWordSentForALevel()
        {
            FilePath.LastCalibrationFolder = TempDir();
            // Each table holds 120 values counting up from start and wrapped at 256, so entry i of
            // Table(s) is s + i for the small starts used here.
            ushort[] Table(int start) => Enumerable.Range(start, 120).Select(v => (ushort)(v % 256)).ToArray();
            CalibrationData.SaveCalData("FT01", Table(0), Table(10), Table(20), Table(30));

            // Returns 0 once the tables for this serial are loaded into cubicle 0.
            Assert.Equal(0, CalibrationData.InitDecibelToWordArraysPPI(0, "FT01"));
            // Level 90 reads index 89 of two tables, one for each byte. With 1000, the fourth
            // table (start 30) gives the high byte and the third (start 20) the low byte: 119 << 8
            // | 109.
            Assert.Equal((ushort)((30 + 89) << 8 | (20 + 89)), CalibrationData.ConvertDecibelToWord(0, 90, 1000));
            // With 0, the second and first tables are used instead: 99 << 8 | 89.
            Assert.Equal((ushort)((10 + 89) << 8 | 89), CalibrationData.ConvertDecibelToWord(0, 90, 0));
            // Levels outside 1..120 dB use the nearest end of the table.
            Assert.Equal((ushort)((10 + 119) << 8 | 119), CalibrationData.ConvertDecibelToWord(5, 118, 0));

            // Each cubicle's level comes from its own table.
            CalibrationData.SaveCalData("FT02", Table(40), Table(50), Table(60), Table(70));
            Assert.Equal(0, CalibrationData.InitDecibelToWordArraysPPI(2, "FT02"));
            // The fourth argument selects cubicle 2, whose first two tables start at 40 and 50:
            // 139 << 8 | 129.
            Assert.Equal((ushort)((50 + 89) << 8 | (40 + 89)), CalibrationData.ConvertDecibelToWord(0, 90, 0, 2));
            // Loading cubicle 2 leaves the words for cubicle 0 unchanged.
            Assert.Equal((ushort)((10 + 89) << 8 | 89), CalibrationData.ConvertDecibelToWord(0, 90, 0));

            // A serial with no saved file returns 1.
            Assert.Equal(1, CalibrationData.InitDecibelToWordArraysPPI(1, "missing"));
        }

        [Fact]
        public void PlatformGainsAreSavedAndAMalformedValueLoadsAsZero()
        {
            FilePath.LastDBFolder = TempDir();
            // The folder is new, so this first load gives the default 3.2 for RegularMice.
            var config = ScaleGainConfigManager.LoadConfig();
            Assert.Equal(3.2, config.RegularMice);
            config.RegularMice = 2.95;
            config.GainTolerance = 120;
            ScaleGainConfigManager.SaveConfig(config);
            Assert.Equal(2.95, ScaleGainConfigManager.LoadConfig().RegularMice);

            string file = FilePath.LastDBFolder + "\\PlatformGain.xml";
            // Replaces the saved tolerance with text that is not a number; the load still succeeds
            // and gives 0 for that field.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<GainTolerance>120</GainTolerance>", "<GainTolerance>1,2x</GainTolerance>"));
            Assert.Equal(0, ScaleGainConfigManager.LoadConfig().GainTolerance);
        }

        [Fact]
        public void CalibrationPlotPinsReadingsToItsScaleAndKeepsOneSavedPointAStep()
        {
            var plot = new CalibrationDiffPlot("White Noise", "Target (dB)", 62, 120, 0.5);
            var readings = (ScatterSeries)plot.Model.Series[0];
            var saved = (ScatterSeries)plot.Model.Series[1];
            var outside = (ScatterSeries)plot.Model.Series[2];

            // A difference of 4.2 is drawn at 3.0, the edge of the scale, and a NaN reading adds
            // no point.
            plot.AddReading(70, 4.2);
            plot.AddReading(71, double.NaN);
            Assert.Equal(new[] { (70.0, 3.0) }, readings.Points.Select(p => (p.X, p.Y)));

            // These calls keep one point per X value: the last value at 70 replaces the earlier
            // one, and points flagged true stay in the saved series.
            plot.SetSaved(70, 2.5, false);
            plot.SetSaved(80, -0.2, true);
            plot.SetSaved(70, 0.4, true);
            Assert.Equal(new[] { (70.0, 0.4), (80.0, -0.2) }, saved.Points.Select(p => (p.X, p.Y)));
            // The false-flagged point at 70 was replaced, so nothing is left in the outside
            // series.
            Assert.Empty(outside.Points);

            plot.Clear();
            // After Clear, a false-flagged point goes to the outside series instead, with -5
            // pinned to -3.
            plot.SetSaved(90, -5, false);
            Assert.Empty(saved.Points);
            Assert.Equal(new[] { (90.0, -3.0) }, outside.Points.Select(p => (p.X, p.Y)));
        }
    }
}
