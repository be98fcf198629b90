/*
 * Plays a list of sounds in one cubicle while reading one or two serial sound level meters, and
 * fills the grid and CSV files with the results. The list is either the protocol's own items or a
 * generated full scan, made of tones over frequencies and levels or of tones at fixed pot values.
 * The UI thread builds the list and then runs RunCheck on a worker task. RunCheck opens the
 * meters, averages the ambient noise, and for each item asks MainWindow to play it, reads the
 * meter(s) and posts values back through the Dispatcher. SaveResults reads the shared fields set
 * along the way (_items, _isScan, _readBoth, _meterLabel, _ambientCsv, _usedContinuous). _running
 * and _cts allow one run at a time and let START and the window's close stop it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using StartlePPI.Classes;

namespace StartlePPI
{
    /// <summary>Check Sound - quick check that the sounds of a protocol play at their target level.</summary>
    public partial class SoundCheckWindow : MetroWindow
    {
        private readonly MainWindow _main;
        /// <summary>
        /// The list currently shown in the grid and played by START; it is replaced by each list
        /// button and points at _protocolItems again after PROTOCOL LIST.
        /// </summary>
        private List<SoundCheckItem> _items;
        /// <summary>
        /// The list handed in by the caller, kept so PROTOCOL LIST can switch back after a full
        /// scan list has replaced _items.
        /// </summary>
        private readonly List<SoundCheckItem> _protocolItems;
        /// <summary>
        /// True while _items is a generated scan list; it selects the button text, the file name
        /// pattern, the partial saves and the matrix files.
        /// </summary>
        private bool _isScan;
        private bool _readBoth;          // main window meter + ESP32
        private const double SECONDS_PER_SOUND = 8.0;   // play + meter average
        private const int AMBIENT_AVERAGE_MS = 10000;   // ambient noise is averaged over 10 s
        private const int CONT_SETTLE_MS = 1500;        // wait after a new continuous emission starts
        private const int CONT_MAX_READ_MS = 20000;     // longest wait for a stable reading
        private bool _usedContinuous;

        private readonly string _protocolName;
        /// <summary>
        /// Length of a fixed-duration stimulus in ms, set once in the constructor and never below
        /// 3000.
        /// </summary>
        private readonly ushort _durationMs;
        /// <summary>
        /// Meter name written into the CSV header and into scan file names; RunCheck overwrites it
        /// with the meter(s) actually used.
        /// </summary>
        private string _meterLabel = SoundCheckMeter.KindName(SoundCheckMeterKind.Esp32);
        /// <summary>
        /// Extra ambient lines (one per meter) built by RunCheck and appended to the CSV header by
        /// SaveResults; empty until a run has measured the ambient noise.
        /// </summary>
        private string _ambientCsv = "";

        /// <summary>
        /// Created per run and disposed when the run returns; cancelling it is how STOP and the
        /// window's close end RunCheck.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set only on the UI thread, around the awaited RunCheck; it turns START into STOP and
        /// blocks list changes and closing.
        /// </summary>
        private bool _running;

        public SoundCheckWindow(MainWindow main, List<SoundCheckItem> items,
            List<KeyValuePair<int, string>> cubicles, string protocolName, ushort slmIntegrationTimeMs,
            bool allowFullScan)
        {
            InitializeComponent();
            _main = main;
            _items = items;
            _protocolItems = items;
            // Without allowFullScan the scan panel, and with it the FULL SCAN LIST button, is
            // hidden, so only the protocol list can be run.
            pnlScan.Visibility = allowFullScan ? Visibility.Visible : Visibility.Collapsed;
            _protocolName = protocolName ?? "";
            // A short integration time is raised to 3000 ms: 1000 becomes 3000 and 5000 stays
            // 5000. RunCheck reads the meter at _durationMs - 2000, so with 3000 that is 1000 ms
            // into the sound.
            _durationMs = Math.Max((ushort)3000, slmIntegrationTimeMs);

            // The combo keeps the cubicle number as the value and shows a label; key 2 with value
            // "A1" shows "Cubicle 2  (S/N A1)". SaveResults later parses the serial back out of
            // this label.
            cmbCubicle.ItemsSource = cubicles.Select(c => new KeyValuePair<int, string>(c.Key,
                "Cubicle " + c.Key + (string.IsNullOrWhiteSpace(c.Value) ? "" : "  (S/N " + c.Value + ")"))).ToList();
            cmbCubicle.SelectedIndex = 0;
            grdItems.ItemsSource = _items;

            txbProtocol.Text = "Protocol: " + _protocolName;
            // With no protocol sounds, _items becomes an empty list, so ShowListInfo disables
            // START. PROTOCOL LIST is disabled, so _items can never be set back to a null
            // _protocolItems.
            if (_protocolItems == null || _protocolItems.Count == 0)
            {
                _items = new List<SoundCheckItem>();
                txbProtocol.Text = (_protocolName.Length == 0
                    ? "No protocol loaded" : "Protocol " + _protocolName + " has no sounds") + ": full scan only";
                btnProtocolList.IsEnabled = false;
            }
            ShowListInfo();
        }

        /// <summary>
        /// Shows the item count and a run-time estimate of 8 s per item, and enables START only
        /// when there is something to play.
        /// </summary>
        private void ShowListInfo()
        {
            if (_items.Count == 0)
            {
                txbMessage.Text = "Set the full scan and press FULL SCAN LIST.";
                btnStart.Content = "START";
                btnStart.IsEnabled = false;
                return;
            }
            btnStart.IsEnabled = true;
            // Example: the default scan of 180 frequencies times 59 levels is 10620 tones, or
            // 84960 s, which shows as "23 h 36 min". TotalHours is cast rather than Hours used, so
            // runs longer than a day do not wrap to zero hours.
            TimeSpan total = TimeSpan.FromSeconds(Math.Ceiling(_items.Count * SECONDS_PER_SOUND));
            string when = total.TotalHours >= 1
                ? ((int)total.TotalHours) + " h " + total.Minutes + " min"
                : total.TotalMinutes >= 1 ? total.Minutes + " min " + total.Seconds + " s" : total.Seconds + " s";
            txbMessage.Text = _items.Count + (_isScan ? " tones in the full scan" : " sounds to check") + ", about " + when + ".";
            btnStart.Content = _isScan ? "START FULL SCAN" : "START";
        }

        private static bool ParseInt(TextBox box, out int value)
        {
            // Uses the invariant culture, so the fields take plain digits with an optional sign
            // and no group separators, whatever the PC's locale.
            return int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Builds the whole sound list - every tone frequency from From to To at every level from
        /// From to To - and shows how long it will take. This is the sound map of the cubicle.</summary>
        private void BtnScanList_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("[SOUNDMAP] FULL SCAN LIST clicked: Hz " + txtFreqFrom.Text + "-" + txtFreqTo.Text +
                " step " + txtFreqStep.Text + ", dB " + txtDbFrom.Text + "-" + txtDbTo.Text +
                " step " + txtDbStep.Text + ", running=" + _running);
            // The list cannot change during a run, because RunCheck enumerates _items on the
            // worker thread.
            if (_running) return;

            int f0, f1, step, db0, db1, dbStep;
            if (!ParseInt(txtFreqFrom, out f0) || !ParseInt(txtFreqTo, out f1) || !ParseInt(txtFreqStep, out step)
                || !ParseInt(txtDbFrom, out db0) || !ParseInt(txtDbTo, out db1) || !ParseInt(txtDbStep, out dbStep))
            { ScanError("Full scan: please enter whole numbers."); return; }

            // The from value and the step must be multiples of 100, so every generated frequency
            // is a multiple of 100. The to value is only an upper bound: 100 to 250 step 100 gives
            // 100 and 200.
            if (f0 < 100 || f1 > 18000 || f0 > f1 || step < 100 || f0 % 100 != 0 || step % 100 != 0)
            { ScanError("Full scan: frequency from " + 100 +
                " to " + 18000 + " Hz, in multiples of 100 Hz."); return; }

            // The pot branch runs before the dB checks, so the dB fields, which are disabled in
            // this mode, are not validated.
            if (chkScanPots.IsChecked == true)
            {
                // Pot scan: every frequency once, at a fixed pot value per channel.
                int pot0, pot1;
                if (!ParseInt(txtScanPot0, out pot0) || !ParseInt(txtScanPot1, out pot1) ||
                    pot0 < 0 || pot0 > 255 || pot1 < 0 || pot1 > 255 || (pot0 == 0 && pot1 == 0))
                { ScanError("Full scan: pot values from 0 to 255 (not both 0)."); return; }
                var pots = new List<SoundCheckItem>();
                // White noise at the same pots.
                if (chkScanPotsWN.IsChecked == true)
                {
                    SoundCheckItem wn = new SoundCheckItem(0, pot0, pot1, true);
                    wn.AddRole("Scan");
                    pots.Add(wn);
                }
                for (int f = f0; f <= f1; f += step)
                {
                    SoundCheckItem item = new SoundCheckItem(f, pot0, pot1, false);
                    item.AddRole("Scan");
                    pots.Add(item);
                }
                _items = pots;
                _isScan = true;
                // Clearing the binding first makes the grid rebuild its rows, since a plain List
                // raises no change notifications.
                grdItems.ItemsSource = null;
                grdItems.ItemsSource = _items;
                txbAmbient.Text = "";
                ShowListInfo();
                Console.WriteLine("[SCANPOTS] full scan list ready: " + _items.Count + " sounds at pots " +
                    pot0 + "/" + pot1);
                return;
            }

            // Validated only for the tone-level scan: levels 62 to 120 dB and a step of at least
            // 1, which keeps the inner loop from running forever.
            if (db0 < 62 || db1 > 120 || db0 > db1 || dbStep < 1)
            { ScanError("Full scan: level from " + 62 + " to " + 120 + " dB, step 1 dB or more."); return; }

            List<SoundCheckItem> scan = new List<SoundCheckItem>();
            for (int f = f0; f <= f1; f += step)
            {
                // Steps from the lowest level up to the highest - the highest level is always included.
                for (int level = db0; level <= db1; level += dbStep)
                {
                    SoundCheckItem item = new SoundCheckItem(false, f, level, 0);
                    item.AddRole("Scan");
                    scan.Add(item);
                }
                // Adds the top level when the step does not land on it. Example: 62 to 120 step 5
                // ends the loop at 117, and (120 - 62) % 5 = 3, so 120 is added as well.
                if ((db1 - db0) % dbStep != 0)
                {
                    SoundCheckItem item = new SoundCheckItem(false, f, db1, 0);
                    item.AddRole("Scan");
                    scan.Add(item);
                }
            }
            _items = scan;
            _isScan = true;
            grdItems.ItemsSource = null;
            grdItems.ItemsSource = _items;
            txbAmbient.Text = "";
            ShowListInfo();
            Console.WriteLine("[SOUNDMAP] full scan list ready: " + _items.Count + " tones");
        }

        /// <summary>
        /// In pot mode the pot fields and the white noise option are editable and the dB range is
        /// not; BtnScanList_Click follows the same choice.
        /// </summary>
        private void ChkScanPots_Changed(object sender, RoutedEventArgs e)
        {
            bool pots = chkScanPots.IsChecked == true;
            txtScanPot0.IsEnabled = pots;
            txtScanPot1.IsEnabled = pots;
            chkScanPotsWN.IsEnabled = pots;
            txtDbFrom.IsEnabled = !pots;
            txtDbTo.IsEnabled = !pots;
            txtDbStep.IsEnabled = !pots;
        }

        /// <summary>
        /// Logs the text to the console, shows it below the grid, and blocks on a warning box; it
        /// is also used for errors that are not about the scan.
        /// </summary>
        private void ScanError(string text)
        {
            Console.WriteLine("[SOUNDMAP] " + text);
            txbMessage.Text = text;
            MessageBox.Show(this, text, "Check Sound", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void BtnProtocolList_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            // The same instance is assigned again after a previous protocol run, which is why the
            // grid binding is cleared before it is set.
            _items = _protocolItems;
            _isScan = false;
            grdItems.ItemsSource = null;
            grdItems.ItemsSource = _items;
            txbAmbient.Text = "";
            ShowListInfo();
        }

        /// <summary>
        /// Dispatcher.Invoke lets RunCheck, which runs on a worker thread, update the text; the
        /// call waits until the UI thread has applied it.
        /// </summary>
        private void SetMessage(string text)
        {
            Dispatcher.Invoke(() => txbMessage.Text = text);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // During a run the close is refused and only cancellation is requested. The window
            // stays open, and the user can close it once RunCheck has returned and CLOSE is
            // enabled again.
            if (_running)
            {
                _cts?.Cancel();
                e.Cancel = true;
                txbMessage.Text = "Stopping, please wait...";
            }
        }

        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // Pressing during a run only cancels. The button stays disabled until the run returns,
            // so a second press cannot start a new run.
            if (_running)
            {
                // Already running -> this button stops it.
                _cts?.Cancel();
                btnStart.IsEnabled = false;
                txbMessage.Text = "Stopping, please wait...";
                return;
            }
            if (cmbCubicle.SelectedValue == null) return;

            // SelectedValue is the cubicle number key. The label comes from SelectedItem and is
            // used for the file name and header.
            int cubicle = (int)cmbCubicle.SelectedValue;
            string cubicleText = ((KeyValuePair<int, string>)cmbCubicle.SelectedItem).Value;

            // HasContinuousSound gets the cubicle number minus one, while the SoundCheck calls in
            // RunCheck get it unchanged. Pot items can only be played through the continuous
            // sound, so the run is refused before any meter is opened.
            if (_items.Any(x => x.IsPotLevel) && !_main.HasContinuousSound(cubicle - 1))
            {
                ScanError("Pot values need the continuous sound (function 25, firmware 1.25 or later) on the selected cubicle.");
                return;
            }

            _running = true;
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            btnStart.Content = "STOP";
            btnClose.IsEnabled = false;
            cmbCubicle.IsEnabled = false;
            pnlScan.IsEnabled = false;
            txbAmbient.Text = "";
            // Read once here on the UI thread; RunCheck and SaveResults use the copy, so toggling
            // the box mid-run changes nothing.
            _readBoth = chkBothMeters.IsChecked == true;
            // The second meter's columns are only shown when both meters are read.
            colSecond.Visibility = _readBoth ? Visibility.Visible : Visibility.Collapsed;
            colGap.Visibility = colSecond.Visibility;
            // Clears the previous results of every item, so the grid and the CSV show only this
            // run.
            foreach (SoundCheckItem i in _items) i.Reset();

            string result;
            try
            {
                // RunCheck blocks on serial reads and waits, so it runs off the UI thread. The
                // await resumes on the UI thread, where the controls below can be touched.
                result = await System.Threading.Tasks.Task.Run(() => RunCheck(cubicle, cubicleText, token));
            }
            catch (Exception ex)
            {
                // Any exception from RunCheck ends the run with its message shown, and the
                // controls are still restored below.
                result = "Error: " + ex.Message;
            }

            _running = false;
            _cts.Dispose();
            _cts = null;
            btnStart.Content = _isScan ? "START FULL SCAN" : "START";
            btnStart.IsEnabled = true;
            btnClose.IsEnabled = true;
            cmbCubicle.IsEnabled = true;
            pnlScan.IsEnabled = true;
            txbMessage.Text = result;
        }

        /// <summary>
        /// Returns true when the full time passed and false when cancellation came first. A zero or
        /// negative time returns at once, reporting only whether cancellation was already
        /// requested.
        /// </summary>
        private static bool Wait(int ms, CancellationToken token)
        {
            if (ms <= 0) return !token.IsCancellationRequested;
            return !token.WaitHandle.WaitOne(ms);
        }

        /// <summary>Plays every sound of the list one at a time and reads the cubicle's meter.
        /// Runs on a background thread.</summary>
        private string RunCheck(int cubicle, string cubicleText, CancellationToken token)
        {
            // The meter(s) to read. With two meters, the main window meter is the reference
            // and the ESP32 reads the same sounds.
            bool twoMeters = _readBoth;
            // One meter means the ESP32 alone; two means the SV971 (Svantek) as the reference
            // meter plus the ESP32 as the second meter.
            SoundCheckMeterKind kind = twoMeters ? SoundCheckMeterKind.Svantek : SoundCheckMeterKind.Esp32;
            string port = null;
            string secondPort = null;
            if (twoMeters)
            {
                // The ESP32 is found first, and its port is passed in the list argument of the
                // SV971 search.
                secondPort = SoundCheckMeter.Find(SoundCheckMeterKind.Esp32, SetMessage, token, null);
                if (token.IsCancellationRequested) return "Stopped.";
                if (secondPort == null)
                    return "ESP32 Sound Level Meter not found. Please connect it, switch it on and retry.";
                port = SoundCheckMeter.Find(SoundCheckMeterKind.Svantek, SetMessage, token,
                    new List<string> { secondPort });
            }
            else
            {
                port = SoundCheckMeter.Find(kind, SetMessage, token, null);
            }
            if (token.IsCancellationRequested) return "Stopped.";
            if (port == null)
                return SoundCheckMeter.KindName(kind) + " Sound Level Meter not found. Please connect it, switch it on and retry.";

            // The label goes into the CSV and into scan file names, for example "SV971+ESP32".
            _meterLabel = twoMeters ? "SV971+ESP32" : SoundCheckMeter.KindName(kind);
            double gridAmbient = double.NaN;   // ambient level written with the results
            _usedContinuous = false;

            int measured = 0;      // sounds that gave a reading
            bool noCubicle = false;

            // Both meters are disposed when the block exits, including on the early returns. The
            // using statement accepts the null second meter.
            using (SoundCheckMeter meter = new SoundCheckMeter(kind))
            using (SoundCheckMeter meter2 = twoMeters ? new SoundCheckMeter(SoundCheckMeterKind.Esp32) : null)
            {
                try
                {
                    meter.Open(port);
                    if (meter2 != null) meter2.Open(secondPort);
                    // Silences the cubicle before the ambient reading. If it gets no answer the
                    // run ends, and the finally block still tries to silence the cubicle.
                    if (!_main.SoundCheckSilence(cubicle)) return "The cubicle does not answer. Please check the connection and retry.";

                    // The ambient noise, averaged over AMBIENT_AVERAGE_MS.
                    SetMessage("Measuring the ambient noise (" + (AMBIENT_AVERAGE_MS / 1000) + " s average)...");
                    if (!Wait(CONT_SETTLE_MS, token)) return "Stopped.";
                    // Read up to three times, so a single short hiccup at the start does not end the run.
                    SoundCheckAverage ambientSv971 = new SoundCheckAverage { Db = double.NaN };
                    SoundCheckAverage ambientEsp32 = new SoundCheckAverage { Db = double.NaN };
                    // Both meters average for the same 10 s: the second reads on a pool task while
                    // the first reads here, and Result waits for it. The loop stops at the first
                    // try in which each meter used gave at least one sample.
                    for (int tries = 0; tries < 3 && !token.IsCancellationRequested; tries++)
                    {
                        SoundCheckMeter secondTry = meter2;
                        System.Threading.Tasks.Task<SoundCheckAverage> second = secondTry == null ? null
                            : System.Threading.Tasks.Task.Run(() => secondTry.ReadAverage(AMBIENT_AVERAGE_MS, token));
                        ambientSv971 = meter.ReadAverage(AMBIENT_AVERAGE_MS, token);
                        if (second != null) ambientEsp32 = second.Result;
                        if (ambientSv971.Count > 0 && (meter2 == null || ambientEsp32.Count > 0)) break;
                    }
                    if (token.IsCancellationRequested) return "Stopped.";
                    // Despite its name, ambientSv971 holds the reading of meter, which is the
                    // ESP32 when only one meter is used.
                    double ambient = ambientSv971.Db;
                    if (double.IsNaN(ambient))
                        return "The " + meter.Name + " Sound Level Meter on " + port + " does not send readings. Please check it and retry.";
                    double ambient2 = ambientEsp32.Db;
                    if (meter2 != null && double.IsNaN(ambient2))
                        return "The ESP32 Sound Level Meter on " + secondPort + " does not send readings. Please check it and retry.";
                    string ambientText = "Ambient noise: " + ambientSv971.Describe() +
                        (meter2 == null ? "" : "   ESP32: " + ambientEsp32.Describe());
                    _ambientCsv = "Ambient detail;" + meter.Name + ";" + ambientSv971.Describe() + "\r\n" +
                        (meter2 == null ? "" : "Ambient detail;ESP32;" + ambientEsp32.Describe() + "\r\n");
                    Console.WriteLine("[SOUNDCHECK] " + ambientText);
                    Dispatcher.Invoke(() => txbAmbient.Text = ambientText);

                    // Kept apart from ambient so SaveResults writes NaN (an empty cell) when the
                    // run ends before the ambient noise was measured.
                    gridAmbient = ambient;

                    foreach (SoundCheckItem item in _items)
                    {
                        // Checked per item, so a stop takes effect after the current sound rather
                        // than in the middle of it.
                        if (token.IsCancellationRequested) break;
                        // Each closure posted to the Dispatcher gets its own copy of the item.
                        SoundCheckItem current = item;
                        Dispatcher.Invoke(() =>
                        {
                            current.SetStatus("Measuring...");
                            grdItems.ScrollIntoView(current);
                        });
                        SetMessage("Playing: " + item.Description);

                        // Keep the meter(s) awake before the sound plays.
                        meter.KeepAwake(false);
                        if (meter2 != null) meter2.KeepAwake(false);

                        // MainWindow decides per item whether the continuous emission is used;
                        // otherwise a fixed-duration stimulus of _durationMs is played.
                        bool continuous = _main.SoundCheckCanPlayContinuous(cubicle, item);
                        bool played = continuous
                            ? _main.SoundCheckPlayContinuous(cubicle, item)
                            : _main.SoundCheckPlay(cubicle, item, _durationMs);
                        // A failed send is treated as a lost cubicle: the item shows "Not sent"
                        // and no further sounds are played.
                        if (!played)
                        {
                            noCubicle = true;
                            Dispatcher.Invoke(() => current.SetStatus("Not sent"));
                            break;
                        }

                        // Start time of the sound, used below to wait out whatever remains of its
                        // duration after the reading.
                        DateTime soundStart = DateTime.UtcNow;
                        bool played2;
                        SoundCheckReading r = SoundCheckReading.None;
                        SoundCheckReading r2 = SoundCheckReading.None;
                        if (continuous)
                        {
                            // Function 25 changes the level on the spot - the reading is taken once it is stable.
                            // When a second meter is to be read, both meters measure at the same time.
                            _usedContinuous = true;
                            // Waits 1.5 s for the new level, then each meter reads until it is
                            // stable or 20 s pass; with two meters both read in parallel.
                            played2 = Wait(CONT_SETTLE_MS, token);
                            if (played2)
                            {
                                if (meter2 != null)
                                {
                                    var second = System.Threading.Tasks.Task.Run(() => meter2.ReadStable(CONT_MAX_READ_MS, token));
                                    r = meter.ReadStable(CONT_MAX_READ_MS, token);
                                    r2 = second.Result;
                                }
                                else r = meter.ReadStable(CONT_MAX_READ_MS, token);
                                // A read cut short by cancellation counts as not played, so the
                                // item is neither scored nor counted.
                                played2 = !token.IsCancellationRequested;
                            }
                        }
                        else
                        {
                            // Read the meter 2 s before the sound ends.
                            played2 = Wait(_durationMs - 2000, token);
                            if (played2)
                            {
                                if (meter2 != null)
                                {
                                    var second = System.Threading.Tasks.Task.Run(() => meter2.Read());
                                    r = meter.Read();
                                    r2 = second.Result;
                                }
                                else r = meter.Read();
                            }
                            // A background sound is silenced right after the reading.
                            if (item.IsBackground)
                            {
                                _main.SoundCheckSilence(cubicle);
                                Wait(500, CancellationToken.None);
                            }
                            else if (played2)
                            {
                                // Wait until the sound has finished.
                                Wait(_durationMs + 500 - (int)(DateTime.UtcNow - soundStart).TotalMilliseconds, token);
                            }
                        }
                        // A cancelled sound clears its "Measuring..." status and ends the loop
                        // without a result.
                        if (!played2)
                        {
                            Dispatcher.Invoke(() => current.SetStatus(""));
                            break;
                        }

                        // The readings are copied into locals, so the Dispatcher lambda uses this
                        // iteration's values.
                        double measuredDb = r.Db;
                        bool clipped = r.Clipped;
                        double ambientForGrid = ambient;
                        double second2 = r2.Db;
                        // An item is marked unstable when either meter reported an unstable
                        // reading, but only once it has a measured value.
                        bool notStable = r.Unstable || (meter2 != null && r2.Unstable);

                        // Meter details come from the second meter when there is one.
                        SoundCheckReading info = meter2 != null ? r2 : r;
                        // Frequency code and flatness are stored from the second meter's reading
                        // when there is one, otherwise from the only meter's.
                        current.SetMeterInfo(info.FreqCode, info.Flatness);

                        Dispatcher.Invoke(() =>
                        {
                            // A NaN reading shows "No reading"; otherwise the item scores its
                            // value against the ambient level and the clip flag.
                            if (double.IsNaN(measuredDb)) current.SetStatus("No reading");
                            else current.SetMeasured(measuredDb, ambientForGrid, clipped);
                            current.SetSecond(second2);
                            if (notStable && !double.IsNaN(measuredDb)) current.MarkNotStable();
                        });
                        // Counts every item that got this far, including those with "No reading";
                        // the stop messages report it as the number done.
                        measured++;

                        // A full scan is saved every 25 sounds, so a crash costs at most 25 sounds of work.
                        if (_isScan && measured % 25 == 0)
                        {
                            // A partial save writes the same _partial file each time, so a run
                            // interrupted by a crash keeps everything up to the last multiple of
                            // 25.
                            SaveResults(cubicle, cubicleText, gridAmbient, partial: true);
                            SetMessage("Full scan: " + measured + " of " + _items.Count + " tones done.");
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the block, including errors and early returns, so no
                    // emission is left playing.
                    _main.SoundCheckSilence(cubicle);  // make sure the cubicle is silent when the check ends
                }
            }

            // The results are saved even after a stop or a lost cubicle, and the file name is
            // added to whichever message is returned.
            string saved = SaveResults(cubicle, cubicleText, gridAmbient, partial: false);
            if (noCubicle) return "The cubicle does not answer. Check stopped after " + measured + " of " + _items.Count + " sounds.";
            if (token.IsCancellationRequested) return "Stopped after " + measured + " of " + _items.Count + " sounds.";

            if (_items.Any(x => x.IsPotLevel))
            {
                // For pot runs the summary is the measured range of the tones. Example: 78.2 dB at
                // 100 Hz and 95.6 dB at 3000 Hz give "from 78.2 dB (100 Hz) to 95.6 dB (3000 Hz)".
                List<SoundCheckItem> measuredPots = _items.Where(x => x.HasTone && !double.IsNaN(x.MeasuredDb)).ToList();
                SoundCheckItem whitePots = _items.FirstOrDefault(x => x.HasWhiteNoise && !double.IsNaN(x.MeasuredDb));
                string potText = measuredPots.Count == 0 ? "No tone measured."
                    : "Tones at " + measuredPots[0].PotText + ": from " +
                      measuredPots.Min(x => x.MeasuredDb).ToString("F1", CultureInfo.InvariantCulture) + " dB (" +
                      measuredPots.OrderBy(x => x.MeasuredDb).First().ToneFrequency + " Hz) to " +
                      measuredPots.Max(x => x.MeasuredDb).ToString("F1", CultureInfo.InvariantCulture) + " dB (" +
                      measuredPots.OrderBy(x => x.MeasuredDb).Last().ToneFrequency + " Hz).";
                if (whitePots != null)
                    potText += " White noise " + whitePots.MeasuredDb.ToString("F1", CultureInfo.InvariantCulture) + " dBA.";
                return potText + saved;
            }

            // Only a measured level further than 1 dB from the protocol level is reported - a smaller one is a normal
            // measurement difference, not something to worry about.
            int tooFar = _items.Count(x => !double.IsNaN(x.MeasuredDb) && Math.Abs(x.DifferenceDb) > 2);
            int slightly = _items.Count(x => !double.IsNaN(x.MeasuredDb) && Math.Abs(x.DifferenceDb) > 1 && Math.Abs(x.DifferenceDb) <= 2);
            int noReading = _items.Count(x => double.IsNaN(x.MeasuredDb));

            string summary;
            if (tooFar == 0 && slightly == 0 && noReading == 0)
                summary = "All " + _items.Count + " sounds are within " + 1.ToString("F0", CultureInfo.InvariantCulture) + " dB.";
            else
                summary = tooFar + " too far, " + slightly + " slightly off" +
                          (noReading > 0 ? ", " + noReading + " not read" : "") + " of " + _items.Count + " sounds.";

            // With two meters the summary of meter differences replaces the tolerance summary.
            if (twoMeters)
            {
                // How much the ESP32 reads more or less than the SV971, on the sounds
                // that were read by both.
                List<double> gaps = _items.Where(x => !double.IsNaN(x.MeterGapDb)).Select(x => x.MeterGapDb).ToList();
                if (gaps.Count > 0)
                    summary = "ESP32 minus SV971: from " + gaps.Min().ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) +
                        " to " + gaps.Max().ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) +
                        " dB, mean " + gaps.Average().ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " dB on " + gaps.Count + " sounds.";
            }

            return summary + saved;
        }

        /// <summary>Writes a frequency (rows) x level (columns) matrix of one measured value.
        /// Columns are ordered by tone level; pot columns keep their scan order.</summary>
        private void WriteMatrix(string file, Func<SoundCheckItem, string> value)
        {
            // A column is keyed by the tone level as text, or by the pot text for pot items, so
            // each cell is found by the same key that built the header.
            Func<SoundCheckItem, string> levelKey = x => x.IsPotLevel
                ? x.PotText
                : x.ToneDb.ToString(CultureInfo.InvariantCulture);

            var rows = _items.Where(x => x.HasTone).ToList();
            // Only tone items are used, so white noise is left out. Columns follow ascending
            // ToneDb, each distinct key once.
            var levels = rows.OrderBy(x => x.ToneDb).Select(levelKey).Distinct().ToList();
            var sb = new StringBuilder();
            sb.AppendLine("Hz;" + string.Join(";", levels));
            // One row per frequency in ascending order. Each cell takes the first item at that
            // level and is empty when there is none. Example: 100 and 200 Hz at 62 and 63 dB give
            // the header "Hz;62;63" and the rows "100;…;…" and "200;…;…".
            foreach (var g in rows.GroupBy(x => x.ToneFrequency).OrderBy(x => x.Key))
                sb.AppendLine(g.Key.ToString(CultureInfo.InvariantCulture) + ";" +
                    string.Join(";", levels.Select(lv =>
                    {
                        var item = g.FirstOrDefault(x => levelKey(x) == lv);
                        return item != null ? value(item) : "";
                    })));
            // Any existing file of that name is overwritten; an error here reaches the catch in
            // SaveResults.
            File.WriteAllText(file, sb.ToString());
        }

        /// <summary>Saves the grid as a CSV file in the calibration folder. Every partial save overwrites the same
        /// scan file, so one run leaves one file plus its finished matrices rather than one file per 25 tones.</summary>
        private string SaveResults(int cubicle, string cubicleText, double ambient, bool partial)
        {
            try
            {
                // Keep only the cubicle serial number in the file name - drop the "Cubicle N" prefix and the "S/N" label.
                string number = "";
                int sn = cubicleText.IndexOf("S/N ");
                // Example: "Cubicle 3  (S/N 12345)" gives "12345" once the trailing ")" is
                // trimmed. A label without a serial falls back to "Cubicle3".
                if (sn >= 0) number = cubicleText.Substring(sn + 4).TrimEnd(')').Trim();
                if (number.Length == 0) number = "Cubicle" + cubicle;
                // Characters the file system does not allow are replaced by "_", so a serial
                // containing "/" still gives a valid name.
                foreach (char c in Path.GetInvalidFileNameChars()) number = number.Replace(c, '_');

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(_isScan ? "Sound Map" : "Check Sound");
                // Local time, with a fixed pattern so the header reads the same on every PC.
                sb.AppendLine("Date;" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Protocol;" + _protocolName);
                sb.AppendLine("Cubicle;" + cubicleText);
                sb.AppendLine("Meter;" + _meterLabel + (_readBoth ? " (Measured = SV971, second meter = ESP32)" : ""));
                sb.AppendLine("Weighting;meter reads dBA - tones shown unweighted (dBA reading minus A-weighting at the tone frequency) - white noise in dBA");
                sb.AppendLine("Emission;" + (_usedContinuous
                    ? "continuous sound (function 25), read when the meter is stable"
                    : "stimulus of fixed duration"));
                sb.AppendLine("Ambient dBA;" + (double.IsNaN(ambient) ? "" : ambient.ToString("F1", CultureInfo.InvariantCulture)));
                sb.Append(_ambientCsv);
                sb.AppendLine("");
                // Semicolon separated, with a header block above this column row. Each item below
                // fills the columns in this order.
                sb.AppendLine("Used as;Sound;Tone Hz;Tone dB;White noise dB;Expected;Measured;Unit;Difference dB;Result;Meter dBA;Meter freq code;Meter flatness;ESP32;ESP32 dBA;ESP32 minus SV971 dB");
                foreach (SoundCheckItem item in _items)
                    sb.AppendLine(string.Join(";", new string[]
                    {
                        item.Roles,
                        item.Description,
                        item.HasTone ? item.ToneFrequency.ToString(CultureInfo.InvariantCulture) : "",
                        item.ToneDb > 0 ? item.ToneDb.ToString(CultureInfo.InvariantCulture) : (item.HasTone ? item.PotText : ""),
                        item.WnDb > 0 ? item.WnDb.ToString(CultureInfo.InvariantCulture) : (item.HasWhiteNoise ? item.PotText : ""),
                        item.ExpectedText,
                        item.MeasuredText,
                        item.Unit,
                        item.DifferenceText,
                        item.Status,
                        item.MeterDbAText,
                        item.MeterFreqCode < 0 ? "" : item.MeterFreqCode.ToString(CultureInfo.InvariantCulture),
                        double.IsNaN(item.MeterFlatness) ? "" : item.MeterFlatness.ToString("F3", CultureInfo.InvariantCulture),
                        item.SecondText,
                        double.IsNaN(item.SecondDbA) ? "" : item.SecondDbA.ToString("F1", CultureInfo.InvariantCulture),
                        item.MeterGapText
                    }));

                // One file per scan - a finished scan (partial = false) gets a timestamp; in progress it takes
                // the meter name only, so the periodic saves overwrite one file.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Example: a scan in progress writes "12345_SoundMap_ESP32_partial.csv", the
                // finished scan "12345_SoundMap_ESP32_<stamp>.csv", and a protocol check
                // "12345_SoundCheck_<stamp>.csv".
                string fileName = _isScan
                    ? number + "_SoundMap_" + _meterLabel + (partial ? "_partial" : "_" + stamp)
                    : number + "_SoundCheck_" + stamp;
                string file = Path.Combine(FilePath.LastCalibrationFolder, fileName + ".csv");
                File.WriteAllText(file, sb.ToString());

                // The same measurements as matrices. Written only at the end of a full scan.
                if (_isScan && !partial)
                {
                    // The matrices share the final file's name plus a suffix, so they sit next to
                    // it: the measured value, and with two meters also the ESP32 value and the
                    // difference.
                    WriteMatrix(Path.Combine(FilePath.LastCalibrationFolder, fileName + "_matrix.csv"),
                        x => x.MeasuredText);
                    if (_readBoth)
                    {
                        WriteMatrix(Path.Combine(FilePath.LastCalibrationFolder, fileName + "_matrix_ESP32.csv"),
                            x => x.SecondText);
                        WriteMatrix(Path.Combine(FilePath.LastCalibrationFolder, fileName + "_matrix_diff.csv"),
                            x => x.MeterGapText);
                    }
                }

                return "  Saved: " + Path.GetFileName(file);
            }
            catch (Exception ex)
            {
                // Never throws: a failed write becomes a note that RunCheck adds to its message,
                // so the run's result text is still shown.
                return "  (results not saved: " + ex.Message + ")";
            }
        }
    }
}
