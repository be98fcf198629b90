using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace StartlePPI.Classes
{
    /// <summary>
    /// Calibration tables of the four cubicles. Each chamber's tables live in one file per serial
    /// number under FilePath.LastCalibrationFolder: "serial_PPI.cal" maps dB (index dB-1, 1..120)
    /// to the two potentiometer values of white noise and sound, "serial_FC.cal" maps percent
    /// (0..100) to them. A file's first line is the calibration date (DateTime.ToBinary), then one
    /// line per step: WNPot0;WNPot1;SNDPot0;SNDPot1.
    /// </summary>
    public static class CalibrationData
    {
        public static readonly DateTime[] CalFileDateTimeUTC_PPI = Enumerable.Repeat(DateTime.FromBinary(0), 4).ToArray();
        public static readonly DateTime[] CalFileDateTimeUTC_FC = Enumerable.Repeat(DateTime.FromBinary(0), 4).ToArray();

        public static readonly ushort[,] WNdBPot0_PPI = new ushort[4, 120], WNdBPot1_PPI = new ushort[4, 120];
        public static readonly ushort[,] SNDdBPot0_PPI = new ushort[4, 120], SNDdBPot1_PPI = new ushort[4, 120];
        public static readonly ushort[,] WNPercPot0_FC = new ushort[4, 101], WNPercPot1_FC = new ushort[4, 101];
        public static readonly ushort[,] SNDPercPot0_FC = new ushort[4, 101], SNDPercPot1_FC = new ushort[4, 101];

        private static string CalFile(string serial, string kind) =>
            Path.Combine(FilePath.LastCalibrationFolder, serial + "_" + kind + ".cal");

        /// <summary>Writes the PPI tables of a chamber; the date is renewed when blnNewDate is true or no file exists yet.</summary>
        public static void SaveCalData(string serial, ushort[] wnPot0, ushort[] wnPot1, ushort[] sndPot0, ushort[] sndPot1, bool blnNewDate = true) =>
            Save(CalFile(serial, "PPI"), wnPot0, wnPot1, sndPot0, sndPot1, blnNewDate);

        /// <summary>Writes the FC tables of a chamber; the date is renewed when blnNewDate is true or no file exists yet.</summary>
        public static void SaveCalDataFC(string serial, ushort[] wnPot0, ushort[] wnPot1, ushort[] sndPot0, ushort[] sndPot1, bool blnNewDate = true) =>
            Save(CalFile(serial, "FC"), wnPot0, wnPot1, sndPot0, sndPot1, blnNewDate);

        private static void Save(string file, ushort[] wn0, ushort[] wn1, ushort[] snd0, ushort[] snd1, bool blnNewDate)
        {
            long date = DateTime.UtcNow.ToBinary();
            if (!blnNewDate && File.Exists(file)) date = long.Parse(File.ReadLines(file).First(), CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var lines = new[] { date.ToString(CultureInfo.InvariantCulture) }
                .Concat(wn0.Select((v, i) => v + ";" + wn1[i] + ";" + snd0[i] + ";" + snd1[i]));
            File.WriteAllLines(file, lines);
        }

        /// <summary>Loads the PPI tables of the chamber at this cubicle; 0 when loaded, 1 when its file is missing (tables cleared, date zero).</summary>
        public static int InitDecibelToWordArraysPPI(int cubicle, string serial) =>
            Load(CalFile(serial, "PPI"), cubicle, CalFileDateTimeUTC_PPI, WNdBPot0_PPI, WNdBPot1_PPI, SNDdBPot0_PPI, SNDdBPot1_PPI);

        /// <summary>Loads the FC tables of the chamber at this cubicle; 0 when loaded, 1 when its file is missing (tables cleared, date zero).</summary>
        public static int InitDecibelToWordArraysFC(int cubicle, string serial) =>
            Load(CalFile(serial, "FC"), cubicle, CalFileDateTimeUTC_FC, WNPercPot0_FC, WNPercPot1_FC, SNDPercPot0_FC, SNDPercPot1_FC);

        private static int Load(string file, int cubicle, DateTime[] dates, params ushort[][,] tables)
        {
            foreach (var table in tables)
                for (int i = 0; i < table.GetLength(1); i++) table[cubicle, i] = 0;
            dates[cubicle] = DateTime.FromBinary(0);
            if (!File.Exists(file)) return 1;

            var lines = File.ReadAllLines(file);
            dates[cubicle] = DateTime.FromBinary(long.Parse(lines[0], CultureInfo.InvariantCulture));
            for (int i = 1; i < lines.Length && i <= tables[0].GetLength(1); i++)
            {
                var values = lines[i].Split(';');
                for (int t = 0; t < tables.Length; t++) tables[t][cubicle, i - 1] = ushort.Parse(values[t], CultureInfo.InvariantCulture);
            }
            return 0;
        }

        /// <summary>
        /// The word sent to the controller for a level in dB: pot 1 in the high byte and pot 0 in
        /// the low byte, from the PPI table of cubicle (0-3, the first unless given), white noise
        /// when freq is 0 and sound otherwise. tol is added to dB; the level is kept inside 1..120.
        /// </summary>
        public static ushort ConvertDecibelToWord(int tol, int dB, int freq, int cubicle = 0)
        {
            int index = Math.Max(1, Math.Min(120, dB + tol)) - 1;
            return freq == 0
                ? (ushort)((WNdBPot1_PPI[cubicle, index] << 8) | (WNdBPot0_PPI[cubicle, index] & 0xFF))
                : (ushort)((SNDdBPot1_PPI[cubicle, index] << 8) | (SNDdBPot0_PPI[cubicle, index] & 0xFF));
        }
    }
}
