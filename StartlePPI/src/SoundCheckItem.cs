/*
 * Models one row of the sound check and turns a meter reading into a verdict. A row is built
 * either from expected tone and white-noise levels or, through the second constructor, from two
 * pot positions with no expected level. SetMeasured stores the raw A-weighted value, removes the
 * weighting for a lone tone, compares the result with ExpectedDb and picks a status text and
 * brush. SetSecond, SetStatus, MarkNotStable and Reset then adjust that state. Each of these
 * raises PropertyChanged with an empty name so a bound grid refreshes every column, while
 * SetMeterInfo only stores its values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace StartlePPI
{
    /// <summary>
    /// One row of the sound check (Sound Verification). Also holds the result:
    /// the sound level meter reading, what was expected, and the pass/fail status.
    /// </summary>
    public class SoundCheckItem : INotifyPropertyChanged
    {
        // A sound level meter reading within OK_LIMIT_DB of the expected level
        // counts as OK, within FAR_LIMIT_DB as Slightly quiet / Slightly loud,
        // further out as Too quiet / Too loud.
        public const double OK_LIMIT_DB = 1.0;
        public const double FAR_LIMIT_DB = 2.0;
        // Levels this close to the ambient noise are flagged. 10 dB is the usual
        // rule of thumb for a usable margin.
        public const double AMBIENT_MARGIN_DB = 10;

        /// <summary>
        /// Kept in the order first added; AddRole drops repeats and Roles joins them with commas.
        /// </summary>
        private readonly List<string> _roles = new List<string>();

        /// <summary>
        /// Level after the lone-tone unweighting, in the row's Unit. It stays NaN until
        /// SetMeasured, which keeps DifferenceDb and the text properties empty.
        /// </summary>
        private double _measured = double.NaN;
        /// <summary>
        /// Raw meter value, kept apart from _measured so MeterGapDb and the near-ambient check use
        /// the reading before any unweighting.
        /// </summary>
        private double _meterDbA = double.NaN;
        private string _status = "";
        private Brush _brush = Brushes.Transparent;

        // What the meter reports with the reading (-1 / NaN when not measured).
        private int _meterFreqCode = -1;
        private double _meterFlatness = double.NaN;

        // A second reading of the same level step, shown beside the first.
        // NaN = not measured.
        private double _secondDbA = double.NaN;

        /// <summary>
        /// A 0 for toneDb or wnDb means that part is absent; with both 0, ExpectedDb comes out as
        /// 0.
        /// </summary>
        public SoundCheckItem(bool isBackground, int toneFrequency, int toneDb, int wnDb)
        {
            IsBackground = isBackground;
            ToneFrequency = toneFrequency;
            ToneDb = toneDb;
            WnDb = wnDb;
        }

        // A row for the UI's pot settings: a tone or white noise at the given
        // pot positions, with no expected level.
        public SoundCheckItem(int toneFrequency, int pot0, int pot1, bool whiteNoise)
        {
            // Pot rows carry no dB levels, so HasTone and HasWhiteNoise follow the white-noise
            // flag instead, and a noise row's frequency is forced to 0.
            IsBackground = false;
            ToneFrequency = whiteNoise ? 0 : toneFrequency;
            ToneDb = 0;
            WnDb = 0;
            IsPotLevel = true;
            IsPotWhiteNoise = whiteNoise;
            Pot0 = pot0;
            Pot1 = pot1;
        }

        public bool IsPotLevel { get; }
        public bool IsPotWhiteNoise { get; }
        public int Pot0 { get; }
        public int Pot1 { get; }
        public string PotText => "pots " + Pot0 + "/" + Pot1;
        /// <summary>
        /// Level rows follow their dB values, while a pot row is exactly one of tone or noise.
        /// </summary>
        public bool HasTone => ToneDb > 0 || (IsPotLevel && !IsPotWhiteNoise);
        public bool HasWhiteNoise => WnDb > 0 || (IsPotLevel && IsPotWhiteNoise);

        // A background (ambient) row.
        public bool IsBackground { get; }

        // 0 = white noise; otherwise the test tone frequency in Hz
        public int ToneFrequency { get; }

        // The expected level of the tone and of the white noise, in dB (0 = not
        // present). With both, the expected level is their power sum.
        public int ToneDb { get; }
        public int WnDb { get; }

        // A-weighting correction in dB at frequency f.
        public static double AWeighting(double f)
        {
            // Standard A-weighting curve R_A(f); the added 2.00 dB brings it to about 0 dB at 1
            // kHz, and at 100 Hz it gives about -19.1 dB.
            double f2 = f * f;
            double ra = (148693636.0 * f2 * f2) / 
                        ((f2 + 424.36) * Math.Sqrt((f2 + 11599.29) * (f2 + 544496.41)) * (f2 + 148693636.0));
            return 20.0 * Math.Log10(ra) + 2.00;
        }

        /// <summary>
        /// Only a tone with no noise is shown unweighted; any row with white noise stays in dBA, as
        /// the meter reports.
        /// </summary>
        public bool IsUnweighted => HasTone && !HasWhiteNoise;
        public string Unit { get { return IsUnweighted ? "dB" : "dBA"; } }

        public double MeterDbA => _meterDbA;

        public string MeterDbAText => double.IsNaN(_meterDbA) ? "" : _meterDbA.ToString("F1", CultureInfo.InvariantCulture);

        public void AddRole(string role)
        {
            if (!_roles.Contains(role)) _roles.Add(role);
        }

        public string Roles => string.Join(", ", _roles);

        public string Description
        {
            get
            {
                // Example: a 1000 Hz pot row at 40/60 reads "Tone 1000 Hz at pots 40/60".
                if (IsPotLevel)
                {
                    return IsPotWhiteNoise
                        ? "White noise at " + PotText
                        : "Tone " + ToneFrequency.ToString(CultureInfo.InvariantCulture) + " Hz at " + PotText;
                }
                string desc = "";
                // Present parts are joined with " + ", e.g. "Tone 1000 Hz at 70 dB + White noise
                // at 70 dB"; a row with neither gives an empty string.
                if (ToneDb > 0) desc = "Tone " + ToneFrequency.ToString(CultureInfo.InvariantCulture) + " Hz at " + ToneDb + " dB";
                if (WnDb > 0) desc += (desc.Length > 0 ? " + " : "") + "White noise at " + WnDb + " dB";
                return desc;
            }
        }

        // What this level step should measure: the tone and noise levels
        // combined as powers (two equal levels give about 3 dB more, not the max).
        public double ExpectedDb
        {
            get
            {
                // NaN here also makes DifferenceDb, ExpectedText and DifferenceText empty for pot
                // rows.
                if (IsPotLevel) return double.NaN;
                // AMBIENT_MARGIN_DB serves here as the 10 in 10*log10(10^(T/10) + 10^(W/10)).
                // Example: 70 dB tone plus 70 dB noise gives 10*log10(2*10^7), about 73.0 dB; 70
                // plus 60 gives about 70.4 dB.
                if (ToneDb > 0 && WnDb > 0)
                    return AMBIENT_MARGIN_DB * Math.Log10(
                        Math.Pow(AMBIENT_MARGIN_DB, ToneDb / AMBIENT_MARGIN_DB) +
                        Math.Pow(AMBIENT_MARGIN_DB, WnDb / AMBIENT_MARGIN_DB));
                return ToneDb > 0 ? ToneDb : WnDb;
            }
        }

        public double MeasuredDb => _measured;

        /// <summary>
        /// NaN propagates, so this is NaN while unmeasured or for pot rows; a positive value means
        /// louder than expected.
        /// </summary>
        public double DifferenceDb => _measured - ExpectedDb;

        public string ExpectedText => double.IsNaN(ExpectedDb) ? "" : ExpectedDb.ToString("F1", CultureInfo.InvariantCulture);
        public string MeasuredText => double.IsNaN(_measured) ? "" : _measured.ToString("F1", CultureInfo.InvariantCulture);
        public string DifferenceText => double.IsNaN(DifferenceDb) ? "" : DifferenceDb.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);

        public string Status => _status;
        public Brush ResultBrush => _brush;
        public int MeterFreqCode => _meterFreqCode;
        public double MeterFlatness => _meterFlatness;
        public double SecondDbA => _secondDbA;

        /// <summary>
        /// Unweighted the same way as the first reading, so both columns share the row's Unit.
        /// </summary>
        public string SecondText => double.IsNaN(_secondDbA) ? "" : (IsUnweighted ? _secondDbA - AWeighting(ToneFrequency) : _secondDbA).ToString("F1", CultureInfo.InvariantCulture);

        /// <summary>
        /// Second minus first, both raw dBA; NaN unless both readings are set.
        /// </summary>
        public double MeterGapDb => _secondDbA - _meterDbA;

        public string MeterGapText => double.IsNaN(MeterGapDb) ? "" : MeterGapDb.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);

        public event PropertyChangedEventHandler PropertyChanged;

        public void SetSecond(double secondDbA)
        {
            _secondDbA = secondDbA;
            RaiseAll();
        }

        // Stores the frequency code and flatness reported with the reading.
        public void SetMeterInfo(int freqCode, double flatness)
        {
            // No PropertyChanged is raised here, so bound views show these values after the next
            // call that raises it, such as SetMeasured.
            _meterFreqCode = freqCode;
            _meterFlatness = flatness;
        }

        // Back to "no result yet".
        public void Reset()
        {
            // Roles and the constructor values stay; only the measurement state goes back to the
            // field defaults.
            _measured = double.NaN;
            _meterDbA = double.NaN;
            _status = "";
            _brush = Brushes.Transparent;
            _meterFreqCode = -1;
            _meterFlatness = double.NaN;
            _secondDbA = double.NaN;
            RaiseAll();
        }

        public void SetStatus(string status)
        {
            // Replaces the text only; the brush keeps its colour.
            _status = status;
            RaiseAll();
        }

        // raise every property
        private void RaiseAll()
        {
            // An empty property name tells WPF bindings that every property of the object changed.
            if (PropertyChanged != null) PropertyChanged(this,
                new PropertyChangedEventArgs(string.Empty));
        }

        // Report the sound level meter's reading (A-weighted). A tone alone is
        // shown unweighted (the A-weighting is taken back out); the difference
        // from the expected level decides the status. Meter overload, or a level
        // within AMBIENT_MARGIN_DB of the ambient reading, is noted.
        public void SetMeasured(double meterDbA, double ambientDb, bool clipped)
        {
            _meterDbA = meterDbA;
            // Example: a lone 100 Hz tone read as 70 dBA is stored as about 89.1 dB, since
            // AWeighting(100) is about -19.1.
            _measured = IsUnweighted ? meterDbA - AWeighting(ToneFrequency) : meterDbA;

            // Pot rows give NaN here, which is why they are tested first: NaN fails every
            // comparison and would otherwise fall through to "Too quiet".
            double diff = Math.Abs(DifferenceDb);
            if (IsPotLevel)
            {
                // pot rows have no expected level
                _brush = Brushes.Transparent;
                _status = "Measured";
            }
            else if (diff <= OK_LIMIT_DB)
            {
                // The limits are inclusive, so a difference of exactly 1.0 dB is still OK.
                _brush = Brushes.LightGreen;
                _status = "OK";
            }
            else if (diff <= FAR_LIMIT_DB)
            {
                // Example: expected 70, measured 71.5 gives 1.5, past OK_LIMIT_DB but within
                // FAR_LIMIT_DB, so Khaki and "Slightly loud".
                _brush = Brushes.Khaki;
                _status = DifferenceDb > 0 ? "Slightly loud" : "Slightly quiet";
            }
            else
            {
                _brush = Brushes.LightCoral;
                _status = DifferenceDb > 0 ? "Too loud" : "Too quiet";
            }

            // Overload takes precedence over the ambient note, so at most one suffix is added.
            // Example: a meter value of 71.5 with ambient 62 leaves 9.5 dB, under the 10 dB
            // margin, so "(near ambient)" is appended. A NaN ambient skips the test.
            if (clipped)
            {
                _status += " (meter overload)";
            }
            else if (!double.IsNaN(ambientDb) && meterDbA - ambientDb < AMBIENT_MARGIN_DB)
            {
                _status += " (near ambient)";
            }

            RaiseAll();
        }

        /// <summary>
        /// Appends to the current status, so it belongs after SetMeasured, which rebuilds the
        /// status from scratch; a second call repeats the suffix.
        /// </summary>
        public void MarkNotStable() { _status += " (not stable)"; RaiseAll(); }
    }
}
