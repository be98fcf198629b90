/*
 * Computes widths and labels for a three-block diagram of one trial: prepulse, interval and pulse.
 * It reads the current values of up to four input descriptors and keeps no copies of them. When
 * any of them reports a change, it re-announces every computed property so bindings re-read them.
 */
using System;
using System.Globalization;

namespace ScratchNet
{
    /// <summary>
    /// Proportional timeline of one trial: PP, IPI and P drawn as blocks whose
    /// widths are proportional to the values of the fields passed in.
    /// </summary>
    public class PpiTimelineDescriptor : ItemDescriptor
    {
        // Never shrink a block below this share, so tiny values (or a tiny PP
        // while IPI and P are huge) stay visible instead of collapsing away.
        private const double MinShare = 0.14;

        private readonly ItemDescriptor _pp;
        private readonly ItemDescriptor _ipiMin;
        private readonly ItemDescriptor _ipiMax;
        private readonly ItemDescriptor _p;

        public PpiTimelineDescriptor(object source, ItemDescriptor pp, ItemDescriptor ipiMin, ItemDescriptor ipiMax, ItemDescriptor pulse)
        {
            Source = source;
            _pp = pp;
            _ipiMin = ipiMin;
            _ipiMax = ipiMax;
            _p = pulse;
            // Any input may be null; it is then not watched and reads as 0.
            foreach (ItemDescriptor d in new[] { pp, ipiMin, ipiMax, pulse })
            {
                if (d != null)
                {
                    d.PropertyChanged += (s, e) => Refresh();
                }
            }
        }

        private static double Ms(ItemDescriptor d)
        {
            // Values are read as text in invariant culture, so "12.5" parses the same on any
            // locale. Unparsable, null, zero or negative values all become 0.
            double ms;
            return d != null
                && double.TryParse(Convert.ToString(d.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out ms)
                && ms > 0 ? ms : 0;
        }

        private double Pp => Ms(_pp);

        private double IpiMin => Ms(_ipiMin);

        /// <summary>
        /// A Max below Min is raised to Min, so Min 100 and Max 50 reads as 100 to 100.
        /// </summary>
        private double IpiMax => Math.Max(Ms(_ipiMax), IpiMin);

        private double P => Ms(_p);

        // IPI min/max collapse to a single block at their mean.
        private double Share(int index)
        {
            // Example: PP 20, IPI 50 to 100 (mean 75), P 25 gives a total of 120 and shares 0.167,
            // 0.625 and 0.208. PP 5, IPI 100, P 100 gives 0.024 for PP, raised to 0.14, so shares
            // can add up to more than 1 and act as relative weights.
            double[] values = { Pp, (IpiMin + IpiMax) / 2, P };
            double total = values[0] + values[1] + values[2];
            // When all three values are 0, every share is 1, so the blocks come out equal instead
            // of dividing by zero.
            return total <= 0 ? 1 : Math.Max(values[index] / total, MinShare);
        }

        public double PpStar => Share(0);

        public double IpiStar => Share(1);

        public double PStar => Share(2);

        /// <summary>
        /// The "0" format rounds to a whole number, so 12.5 shows as "PP 13 ms".
        /// </summary>
        public string PpLabel => string.Format(CultureInfo.InvariantCulture, "PP {0:0} ms", Pp);

        public string IpiLabel
        {
            get
            {
                // Equal bounds give one number, such as "IPI 100 ms"; otherwise it shows a range,
                // such as "IPI 50-100 ms".
                return IpiMin == IpiMax
                    ? string.Format(CultureInfo.InvariantCulture, "IPI {0:0} ms", IpiMin)
                    : string.Format(CultureInfo.InvariantCulture, "IPI {0:0}-{1:0} ms", IpiMin, IpiMax);
            }
        }

        public string PLabel => string.Format(CultureInfo.InvariantCulture, "P {0:0} ms", P);

        private void Refresh()
        {
            // Any single input change can move every share, since all three divide by the same
            // total, so all six properties are announced each time.
            OnPropertyChanged(nameof(PpStar));
            OnPropertyChanged(nameof(IpiStar));
            OnPropertyChanged(nameof(PStar));
            OnPropertyChanged(nameof(PpLabel));
            OnPropertyChanged(nameof(IpiLabel));
            OnPropertyChanged(nameof(PLabel));
        }
    }
}
