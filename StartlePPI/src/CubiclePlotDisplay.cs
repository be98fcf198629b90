/*
 * Draws a cubicle's status panel itself in OnRender: a framed rectangle whose fill shows the
 * connection state, with a few lines of text on top. The public values are plain auto-properties
 * with no change notification, so setting them does not redraw; the caller sets them and then
 * invalidates the visual. The panel's text uses the serial number, version, CBOARD01 flag, bank,
 * the three accelerometer bytes and the two calibration-file strings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace StartlePPI
{
    /// <summary>
    /// Run-tab panel of one cubicle: shows its connection, board identity, accelerometer settings
    /// and the state of its PPI and FC calibration tables. The main window sets the values while
    /// polling the cubicles and calls InvalidateVisual to redraw.
    /// </summary>
    public class CubiclePlotDisplay : FrameworkElement
    {
        public bool IsConnected { get; set; }
        public bool IsPPI2Disconnected { get; set; }
        public bool IsCBOARD01 { get; set; }
        public string SerialNumber { get; set; } = "";
        public string CubicleVersion { get; set; } = "";
        public string ActiveBank { get; set; } = "";
        public byte AccGain { get; set; }
        public byte AccOffset { get; set; }
        public byte AccSource { get; set; }
        public bool PPI_IsSNDTableLoaded { get; set; }
        public bool PPI_IsWNTableLoaded { get; set; }
        public string PPI_WNTableDateTime { get; set; } = "";
        public string PPI_SNDTableDateTime { get; set; } = "";
        public string PPI_CalibrationFileInfo { get; set; } = "";
        public bool FC_IsSNDTableLoaded { get; set; }
        public bool FC_IsWNTableLoaded { get; set; }
        public string FC_WNTableDateTime { get; set; } = "";
        public string FC_SNDTableDateTime { get; set; } = "";
        public string FC_CalibrationFileInfo { get; set; } = "";

        protected override void OnRender(DrawingContext dc)
        {
            // The fill is gray when not connected; when connected, it is orange if
            // IsPPI2Disconnected is set and light green otherwise. The 1-unit dim gray pen frames
            // the full ActualWidth by ActualHeight area.
            var back = IsConnected ? (IsPPI2Disconnected ? Brushes.Orange : Brushes.LightGreen) : Brushes.LightGray;
            dc.DrawRectangle(back, new Pen(Brushes.DimGray, 1), new Rect(0, 0, ActualWidth, ActualHeight));
            // A connected panel shows four lines. For example, serial "A1", version "2.1" and
            // CBOARD01 set give "S/N A1  v2.1  CBOARD01". The byte values are concatenated as
            // decimal numbers, so a gain of 3 prints as "3".
            string text = IsConnected
                ? string.Join(Environment.NewLine,
                    "S/N " + SerialNumber + "  v" + CubicleVersion + (IsCBOARD01 ? "  CBOARD01" : ""),
                    "Bank " + ActiveBank + "  Acc gain " + AccGain + " offset " + AccOffset + " source " + AccSource,
                    "PPI: " + PPI_CalibrationFileInfo,
                    "FC: " + FC_CalibrationFileInfo)
                : "Not connected";
            // The text is 11-unit black Segoe UI, inset 4 units from the top-left corner. The
            // pixels-per-dip value is fixed at 1.0 rather than read from the display.
            dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, Brushes.Black, 1.0), new Point(4, 4));
        }
    }
}
