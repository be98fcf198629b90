/*
 * Checks one cage's speaker calibration against a sound level meter on a serial port. When the
 * window loads, a background thread tries each serial port in reverse of the order GetPortNames
 * returns them. The first port that sends text containing '[' and ';' is kept, and VERIFY is
 * shown. The VERIFY click runs the whole check on the UI thread. It turns off the other outputs
 * through the shared MainWindow view model, then steps white noise and then the tone from 1 to 100
 * percent. At each step it sends the settings, waits for BlnBroadCastTestSentFC or the shared
 * cancel flag, reads one dB value and compares it with a linear target. Each step feeds the plot
 * queues, a coloured log line and a cell in the 101 by 2 grid, and the log lines end up in a .ver
 * file.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using StartlePPI.Classes;
using StartlePPI.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using static StartlePPI.MainWindow;
using LogMsg = StartlePPI.VerifyViewModelFC;  // per riutilizzare LogMessageWN/SND

namespace StartlePPI
{
    public partial class AutoVerificationFC : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Holds measured minus target dB for each percent. Index 0 is never written by the loops
        /// and stays 0; indices 1..100 are zeroed at the start of each run and filled step by step.
        /// After a cancel, the remaining entries stay 0.
        /// </summary>
        public double[] WNdBdiff  = new double[101];
        public double[] SNDdBdiff = new double[101];

        /// <summary>
        /// Set by FindSLM to the port that answered, or left empty when none did. OpenSLM opens
        /// this same port again for the run.
        /// </summary>
        private string strPort;
        /// <summary>
        /// FindSLM creates and disposes one instance per probed port. OpenSLM then creates the
        /// instance that ReadCurrent_dB reads from.
        /// </summary>
        private SerialPort SerialDevice;
        /// <summary>
        /// Reset to false when VERIFY starts. It is set by both CANCEL and CLOSE, and every wait
        /// loop and step loop in BtnVerify_Click checks it.
        /// </summary>
        private bool _blnCancelLoop;
        /// <summary>
        /// Taken from MainWindow.myViewModel when VERIFY is clicked, so it is null until a run has
        /// started.
        /// </summary>
        private ProgramInfoViewModel _myViewModel;
        private CellCollectionFC _cc;
        /// <summary>
        /// Static, so each new window replaces the instance that earlier windows bound to.
        /// </summary>
        public static VerifyViewModelFC logViewModel;
        /// <summary>
        /// Used when the window's Owner is not a MainWindow.
        /// </summary>
        private int _fcToneFreq = 3000;

        public AutoVerificationFC()
        {
            InitializeComponent();

            // The four queues are the ItemsSource of the plot series set up in ClearPlot. The two
            // PlotModels are bound to the PlotViews in XAML.
            logViewModel = new VerifyViewModelFC
            {
                RealPointsSND     = new Queue<DataPoint>(),
                RealPointsWN      = new Queue<DataPoint>(),
                ExpectedPointsSND = new Queue<DataPoint>(),
                ExpectedPointsWN  = new Queue<DataPoint>(),
                VerWNdB           = new PlotModel(),
                VerSNDdB          = new PlotModel()
            };
            logViewModel.ListLogMessagesSND.Clear();
            logViewModel.ListLogMessagesWN.Clear();
            // Makes the XAML bindings ListLogMessagesWN/SND and VerWNdB/VerSNDdB resolve against
            // logViewModel.
            this.DataContext = logViewModel;
            txbMessageBar.Text = "";
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // 101 columns let percent j map directly to column j (0..100). Row 0 is white noise
            // and row 1 is the tone.
            _cc = new CellCollectionFC(101, 2);
            InitializeGrid();
            // Probing waits at least 2 s of silence per port, so it runs off the UI thread.
            // FindSLM reaches the UI only through Dispatcher.Invoke.
            System.Threading.Thread thread = new System.Threading.Thread(FindSLM);
            thread.Start();
        }

        private void InitializeGrid()
        {
            // Clearing first lets this method run again without the same cell elements being added
            // twice.
            CellsGrid.Children.Clear();
            CellsGrid.ColumnDefinitions.Clear();
            CellsGrid.RowDefinitions.Clear();

            int columnCount = 101;
            for (int i = 0; i < columnCount; i++)
            {
                CellsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            }
            CellsGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            CellsGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());

            for (int j = 0; j < 2; j++)
            {
                for (int i = 0; i < columnCount; i++)
                {
                    System.Windows.Controls.Grid.SetColumn(_cc.Cells[i, j], i);
                    System.Windows.Controls.Grid.SetRow(_cc.Cells[i, j], j);
                    // The cell objects held by _cc are added themselves, so later changes made to
                    // them through _cc show in this grid.
                    CellsGrid.Children.Add(_cc.Cells[i, j]);
                }
            }
        }

        private void FindSLM()
        {
            string[] portNames = SerialPort.GetPortNames();
            strPort = "";

            // The ports are tried one at a time, and the loop stops at the first match.
            foreach (string port in portNames.Reverse())
            {
                txbMessageBar.Dispatcher.Invoke(new Action(() =>
                {
                    txbMessageBar.Text = "Searching Sound Level Meter on port " + port;
                }));

                SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
                {
                    BaudRate = 115200,
                    Handshake = Handshake.None,
                    WriteTimeout = 500
                };
                // The probe uses 115200 baud, 8N1, no handshake and RTS off, the same settings
                // OpenSLM uses later.
                SerialDevice.RtsEnable = false;

                try
                {
                    SerialDevice.Open();
                    System.Threading.Thread.Sleep(10);
                    // The short pause and the discard mean that only bytes arriving after the port
                    // is opened are checked.
                    SerialDevice.DiscardInBuffer();

                    string strResult = string.Empty;
                    long startTime = DateTime.Now.Ticks;
                    // The loop ends on a match or 2000 ms after the probe began, so a port that
                    // keeps sending unmatched text is given up after that time.
                    while ((DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond < 2000)
                    {
                        if (SerialDevice.BytesToRead > 0)
                        {
                            strResult += SerialDevice.ReadExisting();
                            // The accumulated text matches as soon as it holds both characters
                            // anywhere, even across separate reads.
                            if (strResult.Contains('[') && strResult.Contains(';'))
                            {
                                strPort = port;
                                break;
                            }
                        }
                        System.Threading.Thread.Sleep(10);
                    }
                    SerialDevice.Close();
                }
                catch
                {
                    // Open and read failures, such as a busy or missing port, are swallowed: the
                    // port is closed if it is open, and the next port is tried.
                    if (SerialDevice.IsOpen) SerialDevice.Close();
                }
                // Disposing each probe port frees it, so OpenSLM can open it again.
                SerialDevice.Dispose();

                if (strPort != string.Empty) break;
            }

            // When no port matched, only the message changes and VERIFY stays hidden, so no run
            // can start.
            if (strPort == string.Empty)
            {
                // Nessun SLM trovato: uscita senza errori
                txbMessageBar.Dispatcher.Invoke(new Action(() =>
                {
                    txbMessageBar.Text = "Sound level Meter not found. Please connect the device and retry.";
                }));
                return;
            }

            // SLM trovato - mostra il pulsante Verify
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                BtnVerify.Visibility = Visibility.Visible;
            }));
        }

        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button btn = (System.Windows.Controls.Button)sender;
            // The button's label selects the action. CANCEL, shown during a run, only sets the
            // flag and leaves the window open.
            if ((string)btn.Content == "CANCEL")
            {
                _blnCancelLoop = true;
                e.Handled = false;
            }
            else if ((string)btn.Content == "CLOSE")
            {
                // CLOSE stops any loop and sets DialogResult, which closes a window shown with
                // ShowDialog.
                _blnCancelLoop = true;
                e.Handled = true;
                this.DialogResult = true;
            }
            else
            {
                // Any other label is the EXIT shown after a completed run: the per-percent diffs
                // are printed, then the window closes.
                PrintResultValuesToConsole();
                this.DialogResult = true;
            }
        }

        private void PrintResultValuesToConsole()
        {
            WriteToConsole("FC WN Result values for cage SN " + _myViewModel.SerialNumberCage1);
            // Prints indices 0..100; index 0 is always 0.0 because the verify loops start at 1.
            for (int i = 0; i <= 100; i++)
                WriteToConsole("WN % " + i.ToString() + " Diff: " + WNdBdiff[i].ToString());

            WriteToConsole("FC SND Result values for cage SN " + _myViewModel.SerialNumberCage1);
            for (int j = 0; j <= 100; j++)
                WriteToConsole("SND % " + j.ToString() + " Diff: " + SNDdBdiff[j].ToString());
        }

        private void BtnVerify_Click(object sender, RoutedEventArgs e)
        {
            // Leggere la frequenza del tono FC dalla MainWindow
            var mainWin = this.Owner as MainWindow;
            // Uses the owner's tone frequency when one is available, otherwise 3000 Hz.
            _fcToneFreq = mainWin != null ? mainWin.FcToneCalibrationFrequency() : 3000;
            WriteToConsole($"[FCFREQ] FC tone verification at {_fcToneFreq} Hz");

            // Pulisci log
            logViewModel.ListLogMessagesSND.Clear();
            logViewModel.ListLogMessagesWN.Clear();
            // The grid cells and the diff arrays are cleared so that a run cancelled partway
            // leaves later steps at their reset state.
            _cc.ClearCellCollectionFC();

            double dbWN = 0.0;
            double dbSND = 0.0;
            for (int i = 0; i <= 100; i++)
            {
                WNdBdiff[i] = 0.0;
                SNDdBdiff[i] = 0.0;
            }

            _blnCancelLoop = false;

            // Nascondi Verify, mostra Cancel
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { BtnVerify.Visibility = Visibility.Hidden; }));
            // The same button now takes the CANCEL branch of BtnDialogOk_Click.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { BtnCloseCancel.Content = "CANCEL"; }));

            _myViewModel = MainWindow.myViewModel;
            _myViewModel.IsVerify = true;
            _myViewModel.TestEnvWNoiseActive_dB = false;

            // Apri porta SLM
            OpenSLM(strPort);

            // Disabilita tutti i test
            _myViewModel.TestFanActive = false;
            // Every other output is turned off so the meter hears only the source being tested.
            _myViewModel.TestAuxOut2Active = false;
            _myViewModel.TestVisLightActive = false;
            _myViewModel.TestIrLightActive = false;
            _myViewModel.TestSoundActiveInPulse = false;
            _myViewModel.TestWNActiveInPulse = false;
            _myViewModel.TestEnvWNoiseActive = false;
            _myViewModel.TestAirPuffActive = false;
            _myViewModel.TestAuxOut1Active = false;
            _myViewModel.TestLightActive = false;
            _myViewModel.TestWNAmplitudePot1Cal = 0;
            _myViewModel.TestWNAmplitudePot0Cal = 0;
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.ForceFCCalibrationBroadcast();
            // Spins until BlnBroadCastTestSentFC becomes true or cancel is requested. If neither
            // happens, the loop does not end.
            do { DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);

            dbWN = 0.0;

            // ========== WN PERCENTAGE VERIFICATION ==========
            Dispatcher.BeginInvoke((Action)(() => { tabVerification.SelectedIndex = 0; }));
            // Rebuilds the white noise plot's axes and series and empties its point queues before
            // the first reading.
            ClearPlot(true, "White noise %");
            StartSLM();
            ReadSLMConfig();

            // lastResetDT carries over from the WN loop into the SND loop, so the 60 s interval
            // for StartSLM spans both phases.
            DateTime lastResetDT = DateTime.UtcNow;
            for (int j = 1; j <= 100; j++)
            {
                dbWN = GetTargetWNdB_FC(j);
                TimeSpan tSpan = DateTime.UtcNow - lastResetDT;
                if (tSpan.TotalSeconds > 60.0)
                {
                    StartSLM();
                    lastResetDT = DateTime.UtcNow;
                }
                // Cancel is checked once per step, before anything is sent, so a step that has
                // started always finishes its reading.
                if (_blnCancelLoop) break;

                // The annotation's x is the plot position the coming reading will take, so label j
                // sits on step j's point.
                AddAnnotationToPlot(true, j.ToString());

                dbWN = SetWNAmpliAndRead_db(j);
                // Worked example: j = 1 gives a target of 55.25 dB and intExpected 55 (truncated).
                // j = 40 gives 65.0 dB; a reading of 65.8 stores a diff of 0.8.
                int intExpected = (int)GetTargetWNdB_FC(j);
                WNdBdiff[j] = dbWN - GetTargetWNdB_FC(j);
                string msg = "WN Set " + j.ToString() + "% at " + GetTargetWNdB_FC(j).ToString() +
                             " dB, read " + dbWN.ToString("F2") +
                             " dB - Expected: " + intExpected.ToString() +
                             " dB - Difference = " + (dbWN - GetTargetWNdB_FC(j)).ToString("F2");
                WriteToConsole("[BtnVerify_Click] " + msg);
                txbMessageBar.Dispatcher.Invoke(new Action(() => { txbMessageBar.Text = msg; }));

                double gap = dbWN - GetTargetWNdB_FC(j);
                AddToLog(true, msg, gap);
                Brush colorCell = System.Windows.Media.Brushes.Green;
                if (Math.Abs(gap) > 1) { colorCell = System.Windows.Media.Brushes.Red; }
                else if (Math.Abs(gap) > 0.2) { colorCell = System.Windows.Media.Brushes.Goldenrod; }
                // The cell's colour comes from HeatMapColor of |gap| over 0..1 dB. For example, a
                // gap of 0.25 gives (128, 255, 0), a yellow-green, and any gap of 1 dB or more
                // gives pure red.
                colorCell = new SolidColorBrush(HeatMapColor(Math.Abs(gap), 0, 1));
                // Writes to column j, row 0, with the gap printed to two decimals.
                _cc.ChangeToSnakeStyleFC(j, 0, colorCell, gap.ToString("F2"));
                DoEvents();
            }

            // Reset parameters between tests
            _myViewModel.TestFCWNoiseActive = false;
            _myViewModel.TestFCWNoiseAmplitudePot1Cal = 0;
            _myViewModel.TestFCWNoiseAmplitudePot0Cal = 0;
            _myViewModel.TestFCWNoiseAmplitudePercentCal = 0;
            _myViewModel.TestEnvWNoiseActive_dB = false;
            _myViewModel.UseAmpliValuesPercent = true;
            _myViewModel.ForceFCCalibrationBroadcast();
            do { DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);

            // ========== SND PERCENTAGE VERIFICATION ==========
            WriteToConsole("");
            Dispatcher.BeginInvoke((Action)(() => { tabVerification.SelectedIndex = 1; }));
            ClearPlot(false, "1kHz Sound %");
            for (int j = 1; j <= 100; j++)
            {
                // In this loop dbWN holds the tone's target, so gap below is the reading minus
                // GetTargetSNDdB_FC(j).
                dbWN = GetTargetSNDdB_FC(j);
                TimeSpan ts = DateTime.UtcNow - lastResetDT;
                if (ts.TotalSeconds > 60.0)
                {
                    StartSLM();
                    lastResetDT = DateTime.UtcNow;
                }
                if (_blnCancelLoop) break;

                AddAnnotationToPlot(false, j.ToString());

                dbSND = SetSNDAmpliAndRead_db(j);
                // Worked example: j = 50 gives a target of 76.0 dB; a reading of 75.6 stores -0.4,
                // which gets Goldenrod text in the log and a cell colour of (204, 255, 0).
                SNDdBdiff[j] = dbSND - dbWN;
                int intExpected = (int)GetTargetSNDdB_FC(j);
                string msg = "SND Set " + j.ToString() + "% (" + dbWN.ToString() + "dB) read " + dbSND.ToString("F2") +
                             " dB - Expected = " + intExpected.ToString() + " dB  - Diff = " + (dbSND - dbWN).ToString("F2");
                WriteToConsole("[BtnVerify_Click] " + msg);
                txbMessageBar.Dispatcher.Invoke(new Action(() => { txbMessageBar.Text = msg; }));

                double gap = dbSND - dbWN;
                AddToLog(false, msg, gap);
                DoEvents();
                Brush colorCell = System.Windows.Media.Brushes.Green;
                if (Math.Abs(gap) > 1) { colorCell = System.Windows.Media.Brushes.Red; }
                else if (Math.Abs(gap) > 0.2) { colorCell = System.Windows.Media.Brushes.Goldenrod; }
                colorCell = new SolidColorBrush(HeatMapColor(Math.Abs(gap), 0, 1));
                _cc.ChangeToSnakeStyleFC(j, 1, colorCell, gap.ToString("F2"));
                // Blocks the UI thread for 2 s after each tone step, in addition to the wait
                // inside SetSNDAmpliAndRead_db.
                System.Threading.Thread.Sleep(2000);
            }

            // Reset
            _myViewModel.TestFCSoundAmplitudePot1Cal = 0;
            _myViewModel.TestFCSoundAmplitudePot0Cal = 0;
            _myViewModel.TestFCSoundAmplitudePercentCal = 0;
            _myViewModel.TestSoundActiveInPulse = false;
            _myViewModel.TestFCWNoiseActive = false;
            _myViewModel.TestFCSoundActive = false;
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.TestPulseEnabled = false;
            _myViewModel.TestSoundAmplitudePot0Cal = 0;
            _myViewModel.UseAmpliValuesPercent = false;
            _myViewModel.IsVerify = false;
            _myViewModel.ForceFCCalibrationBroadcast();
            do { DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);
            // The port is closed before the report is written. The report is saved even after a
            // cancel, holding only the steps that were run.
            StopSLM();
            SerialDevice.Close();

            // Save verification file
            SaveVerificationResults();

            // Final buttons state
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { BtnVerify.Visibility = Visibility.Visible; }));
            // VERIFY reappears either way. A cancelled run leaves CLOSE; a completed run shows
            // EXIT, which prints the diffs when clicked.
            if (_blnCancelLoop)
            {
                txbMessageBar.Dispatcher.Invoke(new Action(() => { txbMessageBar.Text = "Canceled by user"; }));
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { BtnCloseCancel.Content = "CLOSE"; }));
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { BtnCloseCancel.Content = "EXIT"; }));
            }
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Each 4 percent adds 1 dB: 1% gives 55.25 dB, 40% gives 65 dB and 100% gives 80 dB.
        /// </summary>
        private double GetTargetWNdB_FC(int percent)
        {
            // FC WN: 55 + percent/4 (da 55dB a 80dB)
            return 55.0 + percent / 4.0;
        }

        /// <summary>
        /// Each percent adds 0.42 dB: 50% gives 76.0 dB and 100% gives 97.0 dB.
        /// </summary>
        private double GetTargetSNDdB_FC(int percent)
        {
            // FC SND: 55 + percent/2.38 (da 55dB a 97dB)
            return 55.0 + percent / 2.380952380952381;
        }

        private void SaveVerificationResults()
        {
            // The report is built from the ListBox items, which mirror the log collections through
            // ItemsSource, so it holds exactly the log lines shown.
            StringBuilder sb = new StringBuilder();
            string serialCage = _myViewModel.SerialNumberCage1;
            sb.AppendLine("SERIAL NUMBER: " + serialCage);
            sb.AppendLine("DATE: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("");
            sb.AppendLine("WHITE NOISE");
            foreach (LogMsg.LogMessageWN item in lstDataWN.Items)
                sb.AppendLine(item.Message);
            sb.AppendLine("");
            sb.AppendLine("SOUND AT 3kHz");
            foreach (LogMsg.LogMessageSND item in lstDataSND.Items)
                sb.AppendLine(item.Message);
            string suffixFC = "ESP32";
            // The file name is the serial number plus "_FC_ESP32.ver" in LastCalibrationFolder.
            // WriteAllText replaces an existing file with the same name.
            System.IO.File.WriteAllText(FilePath.LastCalibrationFolder + "\\" + serialCage + "_FC_" + suffixFC + ".ver", sb.ToString());
            sb.Clear();
        }

        public System.Windows.Media.Color HeatMapColor(double value, double min, double max)
        {
            // Scales value to 0..1 and caps it at max; with the 0..1 range used here, that caps it
            // at 1. Below 0.5 red rises with green full; from 0.5 up green falls with red full.
            // Example: 0.5 gives (255, 255, 0), yellow, and 0.75 gives (255, 128, 0).
            double value1 = (value - min) / (max - min);
            if (value1 > max) { value1 = max; }
            byte r, g, b;
            if (value1 < 0.5)
            {
                r = Convert.ToByte(255 * value1 * 2);
                g = 255;
                b = 0;
            }
            else
            {
                r = 255;
                g = Convert.ToByte(255 * (1 - value1) * 2);
                b = 0;
            }
            return System.Windows.Media.Color.FromArgb(255, r, g, b);
        }

        private void AddToLog(bool isWN, string msg, double gap)
        {
            // InvokeAsync queues the work, so the line appears only once the dispatcher processes
            // it, not when this method returns.
            Dispatcher.InvokeAsync(() =>
            {
                System.Windows.Media.Color colorText = new System.Windows.Media.Color();
                // The text thresholds differ from the grid cells: more than 0.5 dB is red, more
                // than 0.2 is Goldenrod, and anything else is green.
                if (Math.Abs(gap) > 0.5) { colorText = System.Windows.Media.Colors.Red; }
                else if (Math.Abs(gap) > 0.2) { colorText = System.Windows.Media.Colors.Goldenrod; }
                else { colorText = System.Windows.Media.Colors.Green; }

                if (isWN)
                {
                    logViewModel.ListLogMessagesWN.Add(new LogMsg.LogMessageWN() { Message = msg, ForeColor = new SolidColorBrush(colorText) });
                    // Auto-scrolling assumes the ListBox template's first child is a Border
                    // wrapping a ScrollViewer. Before the template is applied there are no
                    // children, so scrolling is skipped.
                    if (VisualTreeHelper.GetChildrenCount(lstDataWN) > 0)
                    {
                        var border = (System.Windows.Controls.Border)VisualTreeHelper.GetChild(lstDataWN, 0);
                        var scrollViewer = (System.Windows.Controls.ScrollViewer)VisualTreeHelper.GetChild(border, 0);
                        scrollViewer.ScrollToBottom();
                    }
                    lstDataWN.InvalidateVisual();
                }
                else
                {
                    logViewModel.ListLogMessagesSND.Add(new LogMsg.LogMessageSND() { Message = msg, ForeColor = new SolidColorBrush(colorText) });
                    if (VisualTreeHelper.GetChildrenCount(lstDataSND) > 0)
                    {
                        var border = (System.Windows.Controls.Border)VisualTreeHelper.GetChild(lstDataSND, 0);
                        var scrollViewer = (System.Windows.Controls.ScrollViewer)VisualTreeHelper.GetChild(border, 0);
                        scrollViewer.ScrollToBottom();
                    }
                    lstDataSND.InvalidateVisual();
                }
            });
        }

        private double SetWNAmpliAndRead_db(int percent)
        {
            _myViewModel.IsVerify = true;
            // The flag is cleared before the broadcast, so the wait below can end only on a fresh
            // confirmation or a cancel.
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.TestFCWNoiseActive = true;
            _myViewModel.UseAmpliValuesPercent = true;
            _myViewModel.TestFCWNoiseAmplitudePercentCal = percent;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Setting WN percentage to " + percent.ToString() + " % ");
            do { DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);
            // SlmIntegrationTime is used as milliseconds of settling time before the reading.
            System.Threading.Thread.Sleep(_myViewModel.SlmIntegrationTime);
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Delay Elapsed, measuring dB... ");

            double val = 0, prevVal = 0, tot = 0;
            // With a bound of 1 the loop takes a single reading, and tot / 1 equals that reading.
            for (int i = 0; i < 1; i++)
            {
                // FC: read via ESP32 fc-tone dB estimate
                val = ReadCurrent_dB();
                // Each reading adds one measured point and one expected point at the same plot x.
                AddDataToPlot(true, val, GetTargetWNdB_FC(percent));
                tot += val;
                if (i != 0 && Math.Abs(val - prevVal) >= 0.2) { i = 0; tot = val; }
                prevVal = val;
                System.Threading.Thread.Sleep(1);
            }
            val = tot / 1;

            string strmsg = "WN Expected " + GetTargetWNdB_FC(percent).ToString("F1") + "Db  -> read dB: " + val.ToString("F1");
            WNdBdiff[percent] = val - percent;
            txbMessageBar.Dispatcher.Invoke(new Action(() => { txbMessageBar.Text = strmsg; }));
            DoEvents();
            WriteToConsole("[SetWNAmpliAndRead_db] -------------> exiting " + strmsg + " dB");
            return val;
        }

        private double SetSNDAmpliAndRead_db(int percent)
        {
            // Returns 0 without changing any output when cancel was requested before this step.
            if (_blnCancelLoop) return 0;
            _myViewModel.TestSoundFrequencyCal = _fcToneFreq;
            _myViewModel.IsVerify = true;
            _myViewModel.TestFCSoundActive = true;
            _myViewModel.TestFCSoundAmplitudePercentCal = percent;
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.UseAmpliValuesPercent = true;
            // The tone frequency is set both before and after the other fields, always to
            // _fcToneFreq, before the broadcast.
            _myViewModel.TestSoundFrequencyCal = _fcToneFreq;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("\n\r[SetSNDAmpliAndRead_db] -------------> Calling MyViewModel_TestDataHasChanged(,) Setting FC ampli to " + percent.ToString() + "%");
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting broadcast sent...");
            do { DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting 3s...");
            // The settling wait is 2000 ms shorter than the white noise wait; the caller then
            // sleeps 2 s after the step.
            System.Threading.Thread.Sleep(_myViewModel.SlmIntegrationTime - 2000); // FC: ridotto delay
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting n identical results...");

            double val = 0, prevVal = 0, tot = 0;
            for (int i = 0; i < 1; i++)
            {
                // FC: read via ESP32 fc-tone dB estimate
                val = ReadCurrent_dB();
                AddDataToPlot(false, val, GetTargetSNDdB_FC(percent));
                tot += val;
                if (i != 0 && Math.Abs(val - prevVal) >= 0.1) { i = 0; tot = val; }
                prevVal = val;
            }
            val = tot / 1;

            string strmsg = "SND Expected " + GetTargetSNDdB_FC(percent).ToString("F1") + "dB  -> read dB: " + val.ToString("F2") + "dB";
            // Stores reading minus target, the same value BtnVerify_Click then writes to this
            // index.
            SNDdBdiff[percent] = val - GetTargetSNDdB_FC(percent);
            txbMessageBar.Dispatcher.Invoke(new Action(() => { txbMessageBar.Text = strmsg; }));
            DoEvents();
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Exiting " + strmsg);
            return val;
        }

        private void OpenSLM(string port)
        {
            SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
            {
                BaudRate = 115200,
                Handshake = Handshake.None,
                WriteTimeout = 1000
            };
            SerialDevice.RtsEnable = false;
            // If Open throws here, nothing in this method catches it, so the exception leaves
            // BtnVerify_Click.
            SerialDevice.Open();
        }

        /// <summary>
        /// StartSLM is also called every 60 s during the loops; with an empty body these calls
        /// change nothing.
        /// </summary>
        private void StartSLM() { /* ESP32 FC: nessun comando seriale richiesto */ }

        private void StopSLM() { /* ESP32 FC: nessun comando seriale richiesto */ }

        private void ReadSLMConfig() { /* ESP32 FC: nessun comando seriale richiesto */ }

        // Legge dB da ESP32 FC via seriale: frame atteso "[v1;v2;v3;v4]", usa il primo valore
        private double ReadCurrent_dB()
        {
            double resultVal = 0;
            // Discarding buffered bytes makes the value come from a frame that starts after this
            // call, not from stale data.
            SerialDevice.DiscardInBuffer();
            // Reads one byte at a time, with no timeout, until a '[' arrives or cancel is
            // requested; on cancel it returns 0. If the read fails and the port has closed, it is
            // reopened.
            while (true)
            {
                DoEvents();
                if (_blnCancelLoop) return resultVal;
                try
                {
                    if (SerialDevice.BytesToRead != 0 && Convert.ToChar(SerialDevice.ReadByte()) == '[')
                        break;
                }
                catch
                {
                    if (!SerialDevice.IsOpen) SerialDevice.Open();
                }
            }

            string strResult = string.Empty;
            long startTime = DateTime.Now.Ticks;
            // Collects the rest of the frame until a chunk ends with a newline or 2 s pass with no
            // new bytes.
            while ((DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond < 2000)
            {
                if (!SerialDevice.IsOpen) SerialDevice.Open();
                if (SerialDevice.BytesToRead > 0)
                {
                    strResult += SerialDevice.ReadExisting();
                    startTime = DateTime.Now.Ticks;
                    if (strResult.EndsWith("\n")) break;
                }
                System.Threading.Thread.Sleep(10);
            }

            // Find the last complete frame [...] in the buffer (may contain multiple messages)
            int lastOpen = strResult.LastIndexOf('[');
            // The '[' that opens the first frame was already consumed above, so a single frame has
            // none. Example: "62.10;0.5;1;2]\r\n" has no '[', so the cut at ']' gives
            // "62.10;0.5;1;2", which splits into four parts and returns 62.10.
            string frame = lastOpen >= 0 ? strResult.Substring(lastOpen + 1) : strResult;
            int closeBracket = frame.IndexOf(']');
            if (closeBracket >= 0) frame = frame.Substring(0, closeBracket);

            string trimmed = frame.Trim();
            string[] parts = trimmed.Split(';');
            // Only exactly four fields are accepted. Any other count, or a first field that
            // TryParse rejects, returns 0.
            if (parts.Length == 4)
            {
                WriteToConsole("                                                                [ReadESP32_dB] received: " + trimmed);
                // The invariant culture makes '.' the decimal separator whatever the system's
                // locale is.
                double.TryParse(parts[0].Trim(),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out resultVal);
            }
            else
            {
                WriteToConsole("                                                                [ReadESP32_dB] Error, received: " + strResult);
            }
            // Sets the control directly, which works because this method is reached only from the
            // VERIFY click on the UI thread.
            tbkReading.Text = resultVal.ToString("F2") + "dB";
            tbkReading.InvalidateVisual();
            DoEvents();
            return resultVal;
        }

        private void WriteToConsole(string message)
        {
            // Each line is prefixed with local time to the millisecond.
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }

        // --- Plot methods ---
        public void ClearPlot(bool isWN, string strTitle = "dB")
        {
            if (isWN)
            {
                logViewModel.RealPointsWN.Clear();
                logViewModel.ExpectedPointsWN.Clear();
                logViewModel.VerWNdB.Annotations.Clear();
                logViewModel.VerWNdB.Axes.Clear();
                logViewModel.VerWNdB.Series.Clear();
                // IntMaxGraphPoints is shared by both plots, so clearing either one resets the cap
                // to 1000.
                logViewModel.IntMaxGraphPoints = 1000;
                logViewModel.IntCurrentPositionWN = 0;
                // The y axis runs from 40 to 125 dB in 5 dB steps, which covers both target ranges
                // of 55 to 80 dB and 55 to 97 dB.
                logViewModel.VerWNdB.Axes.Add(new LinearAxis { Key = "Yaxis", Maximum = 125, Minimum = 40,
                    AxisDistance = 1, AxislineStyle = LineStyle.Solid, AxisTickToLabelDistance = 1,
                    MajorGridlineColor = OxyColors.LightGray, MajorGridlineStyle = LineStyle.Dash,
                    FontSize = 10, IntervalLength = 75, MajorStep = 5, AxisTitleDistance = 1,
                    Title = strTitle, TitleFontSize = 12, TitleFontWeight = 700, IsZoomEnabled = true });
                logViewModel.VerWNdB.Axes.Add(new LinearAxis { Key = "NoAxis", Position = AxisPosition.Right,
                    TickStyle = TickStyle.Inside, TicklineColor = OxyColors.Black, AxislineColor = OxyColors.Black,
                    FontSize = 8, AxisTitleDistance = 0, AxisDistance = 0, AxisTickToLabelDistance = 0, IsZoomEnabled = true });
                // Expected points are drawn in brown and readings in black. Both series bind to
                // the queues, so AddDataToPlot only has to enqueue points and redraw.
                logViewModel.VerWNdB.Series.Add(new LineSeries { StrokeThickness = 1, MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.ExpectedPointsWN, YAxisKey = "Yaxis", XAxisKey = "NoAxis",
                    MarkerType = MarkerType.Square, MarkerFill = OxyColors.Brown, Color = OxyColors.Brown, CanTrackerInterpolatePoints = false });
                logViewModel.VerWNdB.Series.Add(new LineSeries { StrokeThickness = 1, MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.RealPointsWN, YAxisKey = "Yaxis", XAxisKey = "NoAxis",
                    MarkerType = MarkerType.Square, MarkerFill = OxyColors.Black, Color = OxyColors.Black, CanTrackerInterpolatePoints = false });
                logViewModel.VerWNdB.InvalidatePlot(true);
            }
            else
            {
                logViewModel.RealPointsSND.Clear();
                logViewModel.ExpectedPointsSND.Clear();
                logViewModel.VerSNDdB.Annotations.Clear();
                logViewModel.VerSNDdB.Axes.Clear();
                logViewModel.VerSNDdB.Series.Clear();
                logViewModel.IntMaxGraphPoints = 1000;
                logViewModel.IntCurrentPositionSND = 0;
                logViewModel.VerSNDdB.Axes.Add(new LinearAxis { Key = "Yaxis", Maximum = 125, Minimum = 40,
                    AxisDistance = 1, AxislineStyle = LineStyle.Solid, AxisTickToLabelDistance = 1,
                    MajorGridlineColor = OxyColors.LightGray, MajorGridlineStyle = LineStyle.Dash,
                    FontSize = 10, IntervalLength = 75, MajorStep = 5, AxisTitleDistance = 1,
                    Title = strTitle, TitleFontSize = 12, TitleFontWeight = 700, IsZoomEnabled = true });
                logViewModel.VerSNDdB.Axes.Add(new LinearAxis { Key = "NoAxis", Position = AxisPosition.Right,
                    TickStyle = TickStyle.Inside, TicklineColor = OxyColors.Black, AxislineColor = OxyColors.Black,
                    FontSize = 8, AxisTitleDistance = 0, AxisDistance = 0, AxisTickToLabelDistance = 0, IsZoomEnabled = true });
                logViewModel.VerSNDdB.Series.Add(new LineSeries { StrokeThickness = 1, MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.ExpectedPointsSND, YAxisKey = "Yaxis", XAxisKey = "NoAxis",
                    Color = OxyColors.Brown, MarkerType = MarkerType.Square, MarkerFill = OxyColors.Brown, CanTrackerInterpolatePoints = false });
                logViewModel.VerSNDdB.Series.Add(new LineSeries { StrokeThickness = 1, MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.RealPointsSND, YAxisKey = "Yaxis", XAxisKey = "NoAxis",
                    Color = OxyColors.Black, MarkerType = MarkerType.Square, MarkerFill = OxyColors.Black, CanTrackerInterpolatePoints = false });
                logViewModel.VerSNDdB.InvalidatePlot(true);
            }
        }

        public void AddDataToPlot(bool isWN, double realValue, double expectedValue)
        {
            double nextItemValue;
            if (isWN)
            {
                nextItemValue = logViewModel.IntCurrentPositionWN;
                // Once the cap is reached, the oldest point is dropped from both queues together,
                // keeping measured and expected values paired at the same x.
                if (logViewModel.RealPointsWN.Count >= logViewModel.IntMaxGraphPoints)
                { logViewModel.RealPointsWN.Dequeue(); logViewModel.ExpectedPointsWN.Dequeue(); }
                logViewModel.RealPointsWN.Enqueue(new DataPoint(nextItemValue, realValue));
                logViewModel.ExpectedPointsWN.Enqueue(new DataPoint(nextItemValue, expectedValue));
                // x is a running counter that ClearPlot alone resets. With one reading per step,
                // 100 steps use x values 0 to 99 and never reach the 1000 cap.
                logViewModel.IntCurrentPositionWN++;
                logViewModel.VerWNdB.InvalidatePlot(true);
            }
            else
            {
                nextItemValue = logViewModel.IntCurrentPositionSND;
                if (logViewModel.RealPointsSND.Count >= logViewModel.IntMaxGraphPoints)
                { logViewModel.RealPointsSND.Dequeue(); logViewModel.ExpectedPointsSND.Dequeue(); }
                logViewModel.RealPointsSND.Enqueue(new DataPoint(nextItemValue, realValue));
                logViewModel.ExpectedPointsSND.Enqueue(new DataPoint(nextItemValue, expectedValue));
                logViewModel.IntCurrentPositionSND++;
                logViewModel.VerSNDdB.InvalidatePlot(true);
            }
        }

        public void AddAnnotationToPlot(bool isWN, string Testo)
        {
            if (isWN)
            {
                var annot = new OxyPlot.Annotations.LineAnnotation
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Vertical,
                    LineStyle = LineStyle.Solid,
                    StrokeThickness = 1,
                    Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                    Color = OxyColors.LightGray,
                    TextColor = OxyColors.Red,
                    Text = Testo,
                    FontSize = 10,
                    X = logViewModel.IntCurrentPositionWN
                };
                logViewModel.VerWNdB.Annotations.Add(annot);
                logViewModel.VerWNdB.InvalidatePlot(true);
            }
            else
            {
                var annot = new OxyPlot.Annotations.LineAnnotation
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Vertical,
                    LineStyle = LineStyle.Solid,
                    StrokeThickness = 1,
                    Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                    Color = OxyColors.LightGray,
                    TextColor = OxyColors.Red,
                    Text = Testo,
                    FontSize = 10,
                    X = logViewModel.IntCurrentPositionSND
                };
                logViewModel.VerSNDdB.Annotations.Add(annot);
                logViewModel.VerSNDdB.InvalidatePlot(true);
            }
        }
    }
}
