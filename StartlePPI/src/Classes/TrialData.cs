/*
 * A recorded trial, from the bytes a cubicle board sends back to the Results row stored for it.
 *
 * Trial data packet, command 0x0D, sent by a board after the capture window of each stimulus
 * that it recorded (output packet with the 0x80 stimulus bit):
 *   [0] 0x01   [1] 0x0D   [2] progressive number (low byte, as sent in byte 33 of the output
 *   packet)   [3-4] sample count n   [5 .. 4+2n] the load-cell samples, one a millisecond from the
 *   start of the pre-recording, signed words high byte first   [5+2n] XOR checksum of the bytes
 *   before it.
 *
 * The pre-recording gives the baseline and the band around it (Thr_down, Thr_up: four standard
 * deviations, at least one step). From the pulse onset on, for the detection timeout, the samples
 * are the startle data: the trial is a detection when one leaves the band, the amplitude is the
 * largest distance from the baseline, the latency the time to that peak and the duration the time
 * from the first to the last sample outside the band.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using StartlePPI.ViewModel;

namespace StartlePPI.Classes
{
    internal static class TrialData
    {
        internal const byte TRIAL_DATA_CMD = 0x0D;

        /// <summary>Names of the stimulus types 0–4, as the run log shows them and the Stimulus column stores them.</summary>
        internal static readonly string[] StimulusNames = { "Not a stimulus", "PREPULSE ALONE", "PULSE ALONE", "PREPULSE-PULSE", "NO-STIMULUS" };

        /// <summary>The name of a stimulus type, "undefined" outside 0–4.</summary>
        internal static string StimulusName(int type) => type >= 0 && type < StimulusNames.Length ? StimulusNames[type] : "undefined";

        /// <summary>
        /// Reads the trial data packet at the start of buffer[0..length). Returns null while it has
        /// not all arrived; throws InvalidDataException for another command or a wrong checksum.
        /// </summary>
        internal static short[] Parse(byte[] buffer, int length, out int progressive)
        {
            progressive = 0;
            if (length < 6) return null;
            if (buffer[1] != TRIAL_DATA_CMD) throw new InvalidDataException("Not trial data: command 0x" + buffer[1].ToString("X2"));
            int count = buffer[3] << 8 | buffer[4];
            int end = 5 + 2 * count;
            if (length <= end) return null;
            byte crc = 0;
            for (int i = 0; i < end; i++) crc ^= buffer[i];
            if (crc != buffer[end]) throw new InvalidDataException("Trial data checksum is wrong");
            progressive = buffer[2];
            var samples = new short[count];
            for (int i = 0; i < count; i++) samples[i] = (short)(buffer[5 + 2 * i] << 8 | buffer[6 + 2 * i]);
            return samples;
        }

        /// <summary>
        /// The samples of the trial data in buffer when the packet is the one of stimulus s (its
        /// progressive number's low byte, as sent); null for an incomplete or stale packet.
        /// </summary>
        internal static short[] ParseFor(StartleStimuli s, byte[] buffer, int length)
        {
            var samples = Parse(buffer, length, out int progressive);
            return progressive == (byte)s.Progressive ? samples : null;
        }

        /// <summary>Milliseconds from the start of the recording to the pulse.</summary>
        internal static int PulseOnset(StartleStimuli s, int preRecordingMs) => preRecordingMs + s.PrePulseDuration + s.IPIduration;

        /// <summary>A trial is a detection when any startle sample leaves the band between its thresholds.</summary>
        internal static bool DetectByThresholds(double[] samples, double thrDown, double thrUp) =>
            samples.Any(v => v < thrDown || v > thrUp);

        /// <summary>Fills the startle values of row from the samples of its trial.</summary>
        internal static void Compute(ExperimentClass row, short[] samples, int preRecordingMs, int pulseOnsetMs, int detectionTimeoutMs)
        {
            var baseline = samples.Take(Math.Max(1, Math.Min(preRecordingMs, samples.Length))).Select(v => (double)v).ToArray();
            double mean = baseline.Average();
            double band = Math.Max(1, 4 * Math.Sqrt(baseline.Average(v => (v - mean) * (v - mean))));
            var startle = samples.Skip(pulseOnsetMs).Take(detectionTimeoutMs).Select(v => (double)v).ToArray();

            row.Thr_down = (float)(mean - band);
            row.Thr_up = (float)(mean + band);
            row.RawData = string.Join(";", samples);
            row.StartleData = string.Join(";", startle.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            row.Detection = DetectByThresholds(startle, row.Thr_down, row.Thr_up);
            if (startle.Length == 0) return;
            int peak = Array.IndexOf(startle, startle.OrderByDescending(v => Math.Abs(v - mean)).First());
            row.Amplitude = Math.Abs(startle[peak] - mean);
            row.Latency = peak;
            var outside = Enumerable.Range(0, startle.Length).Where(i => startle[i] < row.Thr_down || startle[i] > row.Thr_up).ToArray();
            row.Duration = outside.Length == 0 ? 0 : outside.Last() - outside.First() + 1;
        }

        /// <summary>A Results row with the stimulus columns of s.</summary>
        internal static ExperimentClass FromStimulus(StartleStimuli s) => new ExperimentClass
        {
            Number = s.Progressive,
            Timer = s.StartleStart_ms / 1000.0,
            Stimulus = StimulusName(s.StimulusType),
            PrePulseDuration = s.PrePulseDuration,
            PrePulseWN = s.PrePulseWNoiseActive,
            PrePulseSound = s.PrePulseSoundActive,
            PrePulseLight = s.PrePulseLightActive,
            PrePulseAirPuff = s.PrePulseAirPuffActive,
            PrePulseOut1 = s.PrePulseOut1Active,
            PrePulseWNIntensity = s.PrePulseWNoiseAmplitude_dB,
            PrePulseSoundIntensity = s.PrePulseSoundAmplitude_dB,
            PrePulseSoundFrequency = s.PrePulseSoundFrequency,
            IPI = s.IPIduration,
            PulseDuration = s.PulseDuration,
            PulseWN = s.PulseWNoiseActive,
            PulseSound = s.PulseSoundActive,
            PulseLight = s.PulseLightActive,
            PulseAirPuff = s.PulseAirPuffActive,
            PulseOut1 = s.PulseOut1Active,
            PulseWNIntensity = s.PulseWNoiseAmplitude_dB,
            PulseSoundIntensity = s.PulseSoundAmplitude_dB,
            PulseSoundFrequency = s.PulseSoundFrequency,
            Enabled = true,
        };

        /// <summary>Inserts row into Results, each column taking the row's property of the same name.</summary>
        internal static void Insert(SQLiteConnection con, ExperimentClass row)
        {
            var db = new ExperimentDb();
            using (var cmd = new SQLiteCommand("INSERT INTO Results " + db.InsertColumnsAndValues(), con))
            {
                foreach (var column in db.DbFields)
                    cmd.Parameters.AddWithValue("@" + column.ColumnName, typeof(ExperimentClass).GetProperty(column.ColumnName)?.GetValue(row));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets StartlePercent of every trial of a session: its amplitude as a percent of the mean
        /// amplitude of the same cubicle's pulse-alone trials. Left alone without pulse-alone trials.
        /// </summary>
        internal static void UpdateStartlePercent(SQLiteConnection con, string experimentName)
        {
            using (var cmd = new SQLiteCommand(
                "UPDATE Results SET StartlePercent = 100.0 * Amplitude / (SELECT AVG(p.Amplitude) FROM Results p " +
                "WHERE p.ExperimentName = @name AND p.Cubicle = Results.Cubicle AND p.Stimulus = @pulse) " +
                "WHERE ExperimentName = @name AND (SELECT AVG(p.Amplitude) FROM Results p " +
                "WHERE p.ExperimentName = @name AND p.Cubicle = Results.Cubicle AND p.Stimulus = @pulse) > 0", con))
            {
                cmd.Parameters.AddWithValue("@name", experimentName);
                cmd.Parameters.AddWithValue("@pulse", StimulusNames[2]);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
