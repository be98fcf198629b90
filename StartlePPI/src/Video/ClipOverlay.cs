/*
 * Builds a static analysis panel once, when the object is constructed, from a stimulus timing
 * description and an optional load-cell trace. For each frame it then copies that panel, adds a
 * time cursor and places it under or over a grayscale video frame. The constructor fixes the time
 * window and calls DrawStatic, which paints the recording span, the stimulus blocks, the recording
 * boundaries, the decimated trace, optional thresholds and detection marker, the title and a 500
 * ms axis. Every drawing step maps milliseconds to columns through X, which clamps to the panel.
 * Compose reuses a lazily created work buffer so the static panel is never altered, and Dispose
 * releases both buffers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using OpenCvSharp;

namespace StartlePPI.Video
{
    /// <summary>
    /// Renders an analysis-overlay clip: a wide strip PANEL (below the video, with
    /// stimulus bars and the rectified load-cell trace on a baseline-aligned time
    /// axis), plus a live cursor that can be composited onto the video frame.
    ///
    /// Columns are relative to windowStartMs (tMinMs):
    /// col = round((t - tMin) / (tMax - tMin) * (W-1)), clamped to the panel width.
    /// </summary>
    public sealed class ClipOverlay : IDisposable
    {
        /// <summary>
        /// In DrawStatic the plot occupies rows 18 to 116 (PanelHeight - 14), leaving room for the
        /// title above and axis labels below. Compose needs output sized for this many extra rows
        /// when the panel goes below the video.
        /// </summary>
        public const int PanelHeight = 130;

        static readonly Scalar BgOutside    = new Scalar(28, 28, 28);
        static readonly Scalar BgWindow     = new Scalar(52, 52, 52);
        static readonly Scalar ColPrePulse  = new Scalar(200, 140, 40);   // BGR: pre-pulse
        static readonly Scalar ColPulse     = new Scalar(0, 130, 255);    // BGR: orange pulse
        static readonly Scalar ColNoStim    = new Scalar(110, 110, 110);  // gray: quiet period
        static readonly Scalar ColRecStart  = new Scalar(80, 220, 80);
        static readonly Scalar ColTrace     = new Scalar(60, 240, 240);   // yellow-cyan (BGR)
        static readonly Scalar ColThreshold = new Scalar(80, 80, 220);    // red-ish threshold line
        static readonly Scalar ColDetection = new Scalar(0, 0, 255);      // red detection marker
        static readonly Scalar ColText      = new Scalar(235, 235, 235);
        static readonly Scalar ColCursor    = new Scalar(255, 255, 255);

        /// <summary>
        /// Painted once in the constructor and only read afterwards, so it can be copied for every
        /// frame.
        /// </summary>
        readonly Mat _panel;
        /// <summary>
        /// Per-frame copy that carries the cursor. It is allocated on the first Compose call using
        /// the frame width, then reused.
        /// </summary>
        Mat _work;
        readonly int _width;
        readonly double _tMin;     // ms (windowStart)
        readonly double _tMax;     // ms (windowEnd)
        readonly string _title;
        readonly double _adcOffsetMs; // session-t (ms) corresponding to load-cell sample index 0
        readonly bool _showThresholds; // whether to draw the peak-detection threshold lines
        readonly bool _showDetection; // whether to mark the LC_detection rising edge

        public ClipOverlay(int width, double tMinMs, double tMaxMs, string title, ClipTiming timing,
                           ClipTrace trace, double adcOffsetMs, bool showThresholds = false, bool showDetection = false)
        {
            _width  = width;
            _tMin   = tMinMs;
            // Guarantees a span of at least 1 ms so X never divides by zero; e.g. tMin = tMax =
            // 200 gives tMax = 201.
            _tMax   = Math.Max(tMaxMs, tMinMs + 1);
            _title  = title;
            _adcOffsetMs = adcOffsetMs;
            _showThresholds = showThresholds;
            _showDetection = showDetection;
            // DrawStatic has to run after the fields are assigned, because X reads _tMin, _tMax
            // and _width.
            _panel  = new Mat(PanelHeight, width, MatType.CV_8UC3, BgOutside);
            DrawStatic(timing, trace);
        }

        /// <summary>
        /// Example: width 800, tMin -500, tMax 1500, t = 0 gives 500/2000*799 = 199.75, which
        /// rounds to column 200. Times outside the window clamp to column 0 or 799, so off-screen
        /// spans collapse onto the edge.
        /// </summary>
        int X(double tMs)
        {
            double x = (tMs - _tMin) / (_tMax - _tMin) * (_width - 1);
            if (x < 0) x = 0;
            if (x > _width - 1) x = _width - 1;
            return (int)Math.Round(x);
        }

        void FillSpan(double t0, double t1, int y0, int y1, Scalar c)
        {
            int a = X(t0), b = X(t1);
            // Forces a width of at least one pixel, so very short spans or spans clamped onto an
            // edge stay visible.
            if (b <= a) b = a + 1;
            Cv2.Rectangle(_panel, new Rect(a, y0, b - a, y1 - y0), c, -1);
        }

        void Label(string text, int x, int y, Scalar c, double scale = 0.4)
        {
            Cv2.PutText(_panel, text, new Point(x, y), HersheyFonts.HersheySimplex, scale, c, 1, LineTypes.AntiAlias);
        }

        void DrawStatic(ClipTiming timing, ClipTrace trace)
        {
            int plotTop = 18, plotBot = PanelHeight - 14, plotH = plotBot - plotTop;
            double recStart = _adcOffsetMs;
            // The end is the sample count times the sample period; e.g. 500 samples at 1 ms end
            // 500 ms after the offset. Without raw samples it falls back to timing.WindowMs, which
            // dereferences timing.
            double recEnd = _adcOffsetMs + ((trace != null && trace.Raw != null) ? trace.Raw.Length * trace.SampleMs : timing.WindowMs);

            // Recording-window frame (backdrop between recording start and end).
            FillSpan(recStart, recEnd, plotTop, plotBot, BgWindow);

            // Stimulus blocks: prefer the per-sample codes; fall back to the stim timing,
            // which assumes stimulus onset ~= load-cell onset (t = recording start).
            // Codes (low 3 bits): 1 = pre-pulse, 4 = pulse, 5 = no stimulus.
            bool drew = false;
            if (trace != null && trace.Codes != null && trace.Codes.Length > 0)
            {
                // Run-length scan: j advances over consecutive samples whose low three bits match,
                // so each run becomes one block from sample i to j. Example: codes 5,5,1,1,1 at 1
                // ms per sample give NS over 0-2 ms and PP over 2-5 ms after the offset.
                int n = trace.Codes.Length, i = 0;
                while (i < n)
                {
                    int code = trace.Codes[i] & 0x7;
                    int j = i;
                    while (j < n && (trace.Codes[j] & 0x7) == code) j++;
                    // Runs with any other code are left undrawn, but i still skips past them.
                    if (code == 1 || code == 4 || code == 5)
                    {
                        Scalar fill = code == 4 ? ColPulse : (code == 1 ? ColPrePulse : ColNoStim);
                        double a = _adcOffsetMs + i * trace.SampleMs;
                        double b = _adcOffsetMs + j * trace.SampleMs;
                        FillSpan(a, b, plotTop, plotBot, fill);
                        Label(code == 4 ? "PULSE" : (code == 1 ? "PP" : "NS"), X(a) + 2, plotTop + 12, ColText, 0.35);
                        drew = true;
                    }
                    i = j;
                }
            }
            // Used only when no run with code 1, 4 or 5 was drawn. The pre-pulse starts PreRecMs
            // after the offset. The pulse follows after the pre-pulse plus IpiMs, or at PreRecMs
            // when there is no pre-pulse.
            if (!drew && timing != null)
            {
                double stimStart = _adcOffsetMs + timing.PreRecMs;
                if (timing.PrePulseMs > 0)
                {
                    FillSpan(stimStart, stimStart + timing.PrePulseMs, plotTop, plotBot, ColPrePulse);
                    Label("PP", X(stimStart) + 2, plotTop + 12, ColText, 0.35);
                    stimStart += timing.PrePulseMs + timing.IpiMs;
                }
                if (timing.PulseMs > 0)
                {
                    FillSpan(stimStart, stimStart + timing.PulseMs, plotTop, plotBot, ColPulse);
                    Label("PULSE", X(stimStart) + 2, plotTop + 12, ColText, 0.35);
                }
            }

            // Recording boundaries
            int rx0 = X(recStart);
            // Green line at the recording start; a matching line at the recording end follows.
            Cv2.Line(_panel, new Point(rx0, plotTop), new Point(rx0, plotBot), ColRecStart, 1, LineTypes.Link8);
            Label("REC", rx0 + 2, plotBot - 4, ColRecStart, 0.35);
            int rx1 = X(recEnd);
            Cv2.Line(_panel, new Point(rx1, plotTop), new Point(rx1, plotBot), ColRecStart, 1, LineTypes.Link8);

            // Rectified load-cell trace (yellow) drawn over the recording span; ADC range 0..4095.
            if (trace != null && trace.Raw != null && trace.Raw.Length > 1)
            {
                // Maps an ADC value to a row. With plotH = 98, a value of 0 sits at row 114, 4095
                // at row 20, and 2047 gives 116 - 2 - 47 = row 67.
                Func<double, int> yOf = v => plotBot - 2 - (int)Math.Round(v / 4095.0 * (plotH - 4));
                // Peak-detection thresholds (drawn as horizontal lines across the recording span).
                if (_showThresholds && !double.IsNaN(trace.ThUpRaw) && trace.ThUpRaw > 0 && trace.ThUpRaw < 4095)
                    Cv2.Line(_panel, new Point(X(recStart), yOf(trace.ThUpRaw)), new Point(X(recEnd), yOf(trace.ThUpRaw)), ColThreshold, 1, LineTypes.Link8);
                if (_showThresholds && !double.IsNaN(trace.ThDownRaw) && trace.ThDownRaw > 0 && trace.ThDownRaw < 4095)
                    Cv2.Line(_panel, new Point(X(recStart), yOf(trace.ThDownRaw)), new Point(X(recEnd), yOf(trace.ThDownRaw)), ColThreshold, 1, LineTypes.Link8);

                // Decimation: samples that fall into the same column collapse into their min and
                // max. Each column adds a max point then a min point, so the polyline draws one
                // vertical stroke per column and joins neighbouring columns. The capacity allows
                // one pair per column.
                var pts = new List<Point>(_width * 2);
                int lastCol = -1, segMin = 0, segMax = 0;
                for (int i = 0; i < trace.Raw.Length; i++)
                {
                    double t = _adcOffsetMs + i * trace.SampleMs;
                    int col = X(t);
                    int v = trace.Raw[i];
                    if (col != lastCol)
                    {
                        if (lastCol >= 0) { pts.Add(new Point(lastCol, yOf(segMax))); pts.Add(new Point(lastCol, yOf(segMin))); }
                        lastCol = col; segMin = v; segMax = v;
                    }
                    else
                    {
                        if (v < segMin) segMin = v;
                        if (v > segMax) segMax = v;
                    }
                }
                // Flushes the last column, which the loop never closes.
                if (lastCol >= 0) { pts.Add(new Point(lastCol, yOf(segMax))); pts.Add(new Point(lastCol, yOf(segMin))); }
                // Drawn as an open polyline (isClosed false), so the last point is not joined back
                // to the first.
                Cv2.Polylines(_panel, new[] { pts }, false, ColTrace, 1, LineTypes.AntiAlias);

                // Mark the first sample flagged as a peak (LC_detection bit 8) with a vertical red line.
                if (_showDetection && trace.Codes != null)
                {
                    // Only the first sample whose value-8 bit is set gets a marker; the break
                    // stops the scan there.
                    for (int i = 0; i < trace.Codes.Length; i++)
                    {
                        if ((trace.Codes[i] & 8) == 0) continue;
                        int dcol = X(_adcOffsetMs + i * trace.SampleMs);
                        Cv2.Line(_panel, new Point(dcol, plotTop), new Point(dcol, plotBot), ColDetection, 2, LineTypes.Link8);
                        Label("DET", dcol + 3, plotBot - 4, ColDetection, 0.35);
                        break;
                    }
                }
            }
            else
            {
                // Shown when the trace or its samples are missing, or when there are fewer than
                // two samples.
                Label("no load cell data", X(recStart) + 4, plotTop + plotH / 2, ColText, 0.4);
            }

            // Title
            Label(_title, 4, 13, ColText, 0.42);

            // Time axis (every 500 ms)
            for (double t = Math.Ceiling(_tMin / 500.0) * 500.0; t <= _tMax; t += 500.0)
            {
                // Ticks fall on multiples of 500 ms from the first one at or after tMin up to
                // tMax; e.g. tMin = -300 puts the first tick at 0.
                int col = X(t);
                Cv2.Line(_panel, new Point(col, plotBot), new Point(col, plotBot + 3), ColText, 1, LineTypes.Link8);
                // The label is shifted 10 px left to sit near the tick, and clamped at 0 so it
                // stays inside the panel.
                Label(t.ToString("0", CultureInfo.InvariantCulture), Math.Max(0, col - 10), PanelHeight - 2, ColText, 0.32);
            }
        }

        /// <summary>
        /// Compose the overlay onto an output frame.
        /// grayFrame: recording-window frame (grayscale, H_v x W).
        /// output:    preallocated (H_v [+ PanelHeight if !inside]) x W BGR mat.
        /// </summary>
        public void Compose(Mat grayFrame, Mat output, double tMs, bool inside, double opacity)
        {
            // The frame size defines the video region. Output needs w columns and hv rows, plus
            // PanelHeight rows when inside is false.
            int w = grayFrame.Cols, hv = grayFrame.Rows;

            // 1) grayscale frame -> monochrome BGR into the video region.
            using (var vidRegion = new Mat(output, new Rect(0, 0, w, hv)))
            {
                // vidRegion is a view into output, so the conversion writes straight into the
                // output frame.
                Cv2.CvtColor(grayFrame, vidRegion, ColorConversionCodes.GRAY2BGR);
                // Live time readout (top-left).
                string readout = "t = " + (tMs >= 0 ? "+" : "") + tMs.ToString("0", CultureInfo.InvariantCulture) + " ms";
                // A black box behind the readout. The text reads e.g. "t = +250 ms" for 250.4,
                // while negative times keep their own minus sign.
                Cv2.Rectangle(vidRegion, new Rect(4, 4, 118, 20), new Scalar(0, 0, 0), -1);
                Cv2.PutText(vidRegion, readout, new Point(8, 19), HersheyFonts.HersheySimplex, 0.5, ColText, 1, LineTypes.AntiAlias);
            }

            // 2) build panel-with-cursor
            if (_work == null) _work = new Mat(PanelHeight, w, MatType.CV_8UC3);
            // Copying into _work each frame keeps the previous frame's cursor from building up on
            // _panel.
            _panel.CopyTo(_work);
            int cx = X(tMs);
            // The cursor spans the plot rows; X clamps it to the panel edges when tMs lies outside
            // the window.
            Cv2.Line(_work, new Point(cx, 16), new Point(cx, PanelHeight - 14), ColCursor, 2, LineTypes.Link8);

            // With inside set, the panel covers the bottom PanelHeight rows of the video, so hv
            // must be at least PanelHeight; otherwise it starts just below the video.
            int panelY0 = inside ? (hv - PanelHeight) : hv;
            using (var dst = new Mat(output, new Rect(0, panelY0, w, PanelHeight)))
            {
                if (inside)
                {
                    // Opacity is clamped to 0.2..1.0; e.g. 0.05 becomes 0.2, blending 20% panel
                    // with 80% video.
                    double o = Math.Max(0.2, Math.Min(1.0, opacity));
                    // dst is a view into output, so the blend writes its result back into the
                    // output frame.
                    Cv2.AddWeighted(_work, o, dst, 1.0 - o, 0.0, dst);
                }
                else
                {
                    _work.CopyTo(dst);
                }
            }
        }

        public void Dispose()
        {
            // _work exists only if Compose was called, hence the null check.
            _panel.Dispose();
            if (_work != null) _work.Dispose();
        }
    }
}
