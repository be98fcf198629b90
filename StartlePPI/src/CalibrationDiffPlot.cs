/*
 * Builds an OxyPlot model that plots measured-minus-target differences against an x position, with
 * the y axis fixed at ±3 dB and a shaded band of ±toleranceDb around zero. The constructor creates
 * the axes, the band, a zero line and three scatter series. AddReading appends to the grey series,
 * and SetSaved keeps one value per integer step in one of two dictionaries, then rebuilds the
 * green and red series from them. Clear empties everything. Each of these calls changes points
 * under Model.SyncRoot and then calls InvalidatePlot(true) outside the lock, so the view redraws
 * once per call.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Collections.Generic;
using System.Linq;

namespace StartlePPI
{
    /// <summary>
    /// Scatter plot of the measured-minus-target difference for one calibration axis.
    /// Each dialog owns its own instance, so each window draws its own curves.
    ///
    ///   - grey  : every reading taken during the run
    ///   - green : the reading chosen for each saved step, inside the tolerance band
    ///   - red   : the chosen reading when 'save anyway' was used, outside the band
    ///
    /// Points are added through the series' Points collection under the model's sync
    /// root, and the whole plot is invalidated once per change.
    /// </summary>
    internal class CalibrationDiffPlot
    {
        /// <summary>
        /// Fixed vertical scale on the calibration difference plot . the y axis always
        /// spans exactly +/- 3 dB, independent of the step tolerance. The step tolerance
        /// only drives the green band drawn on the plot.
        /// </summary>
        private const double Y_RANGE_DB = 3.0;

        // Points keyed by step so a step that was first recorded as out of tolerance
        // and later re-saved as in tolerance moves between the two saved series instead of
        // appearing twice.
        private readonly Dictionary<int, double> _savedOk = new Dictionary<int, double>();
        /// <summary>
        /// After any SetSaved returns, a step key is in at most one of the two dictionaries.
        /// </summary>
        private readonly Dictionary<int, double> _savedOut = new Dictionary<int, double>();

        public PlotModel Model { get; }

        private readonly ScatterSeries _readings;
        private readonly ScatterSeries _saved;
        private readonly ScatterSeries _notSaved;

        /// <summary>
        /// Only the band uses toleranceDb, so a tolerance above 3 dB shades the whole visible
        /// range.
        /// </summary>
        public CalibrationDiffPlot(string title, string xTitle, double xMin, double xMax, double toleranceDb)
        {
            Model = new PlotModel { Title = title, TitleFontSize = 12 };
            // Each end is padded by one unit so edge points don't sit on the axis border; for
            // example, steps 0 to 10 give an axis from -1 to 11.
            Model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = xTitle,
                Minimum = xMin - 1,
                Maximum = xMax + 1,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColors.LightGray
            });
            Model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "Measured - target (dB)",
                Minimum = -Y_RANGE_DB,
                Maximum = Y_RANGE_DB,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColors.LightGray
            });
            // With no X limits set, the band spans the full width, and BelowSeries keeps the
            // markers drawn over the shading.
            Model.Annotations.Add(new RectangleAnnotation
            {
                MinimumY = -toleranceDb,
                MaximumY = toleranceDb,
                Fill = OxyColor.FromAColor(40, OxyColors.Green),
                Layer = AnnotationLayer.BelowSeries
            });
            // Dashed zero line marks an exact match with the target.
            Model.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = 0,
                Color = OxyColors.Gray,
                LineStyle = LineStyle.Dash
            });

            // Series are drawn in the order added, so the larger saved markers (size 4) land on
            // top of the small translucent grey readings.
            _readings = new ScatterSeries { Title = "Readings", MarkerType = MarkerType.Circle, MarkerSize = 2, MarkerFill = OxyColor.FromAColor(110, OxyColors.Gray) };
            _saved = new ScatterSeries { Title = "Saved", MarkerType = MarkerType.Circle, MarkerSize = 4, MarkerFill = OxyColors.Green };
            _notSaved = new ScatterSeries { Title = "Out of tolerance", MarkerType = MarkerType.Circle, MarkerSize = 4, MarkerFill = OxyColors.Red };
            Model.Series.Add(_readings);
            Model.Series.Add(_saved);
            Model.Series.Add(_notSaved);
        }

        /// <summary>
        /// Clamps a reading's difference into the plot's constant +/- 3 dB range, so an
        /// "off the scale" reading pins to the edge instead of disappearing. The tolerance
        /// band is drawn separately, so this only affects where an out-of-range point sits.
        /// </summary>
        private static double Clamp(double diff)
        {
            // For example, 4.2 becomes 3.0, -5 becomes -3.0 and 1.1 is unchanged.
            return System.Math.Max(-Y_RANGE_DB, System.Math.Min(Y_RANGE_DB, diff));
        }

        public void Clear()
        {
            // The plot view renders under this same lock, so points are not cleared while being
            // drawn.
            lock (Model.SyncRoot)
            {
                _readings.Points.Clear();
                _saved.Points.Clear();
                _notSaved.Points.Clear();
                // The dictionaries must be emptied too, or the next SetSaved would rebuild old
                // steps back into the series.
                _savedOk.Clear();
                _savedOut.Clear();
            }
            Model.InvalidatePlot(true);
        }

        /// <summary>
        /// Plots one reading at its x position.
        /// </summary>
        public void AddReading(double x, double diff)
        {
            // A NaN in either coordinate is dropped without a redraw, while an infinite diff
            // passes and is pinned to ±3 by Clamp.
            if (double.IsNaN(x) || double.IsNaN(diff))
                return;
            lock (Model.SyncRoot)
            {
                // A NaN size and value make the point use the series' MarkerSize and MarkerFill.
                _readings.Points.Add(new ScatterPoint(x, Clamp(diff), double.NaN, double.NaN, null));
            }
            // Readings accumulate with no limit until Clear is called.
            Model.InvalidatePlot(true);
        }

        /// <summary>
        /// Marks a saved step: its chosen reading, coloured by whether it was inside the
        /// tolerance band. Re-rendering the saved series from the dictionary keeps a step
        /// that moves between the two series from being plotted twice.
        /// </summary>
        public void SetSaved(int x, double diff, bool inTolerance)
        {
            lock (Model.SyncRoot)
            {
                // A step is in exactly one of the two saved series, keyed by x.
                _savedOk.Remove(x);
                _savedOut.Remove(x);
                // For example, step 5 saved at 2.5 out of tolerance and later at 0.4 in tolerance
                // leaves _savedOut and enters _savedOk, so the red point disappears and a green
                // one appears on rebuild.
                if (inTolerance)
                    _savedOk[x] = diff;
                else
                    _savedOut[x] = diff;

                // Both series are rebuilt in full on every call, sorted by step. The raw diff is
                // stored and only clamped here.
                _saved.Points.Clear();
                _saved.Points.AddRange(_savedOk.OrderBy(p => p.Key)
                    .Select(p => new ScatterPoint(p.Key, Clamp(p.Value), double.NaN, double.NaN, null)));
                _notSaved.Points.Clear();
                _notSaved.Points.AddRange(_savedOut.OrderBy(p => p.Key)
                    .Select(p => new ScatterPoint(p.Key, Clamp(p.Value), double.NaN, double.NaN, null)));
            }
            // One redraw covers both rebuilt series.
            Model.InvalidatePlot(true);
        }
    }
}
