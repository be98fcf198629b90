/*
 * Runs an automatic check of sound output levels against a sound level meter on a serial port, and
 * shows the results in lists, plots and a colored grid. On load, a background thread probes the
 * serial ports for a device that sends text containing '[' and ';'. If one is found, the Verify
 * button is shown. Verify sweeps white noise and then 1 kHz sound from 1% to 100%. For each step
 * it pushes the settings through the main window's shared view model, waits for its broadcast
 * flag, reads one dB value and compares it with a linear target. The button handler and the sweep
 * loops share a cancel flag; the loops keep the UI responsive through MainWindow.DoEvents. The
 * per-percent differences are kept in two 101-slot arrays, written to a .ver file, and can be
 * printed to the console on exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.Controls;
using StartlePPI.Classes;
using StartlePPI.ViewModel;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;



namespace StartlePPI
{
    /// <summary>
    /// Logica di interazione per AutoVerificationFC.xaml
    /// </summary>
    public partial class AutoVerificationFC : MetroWindow
    {
        /// <summary>
        /// Name of the port the meter was found on, set by FindSLM on its probe thread. It stays
        /// empty when no port answered, and OpenSLM later opens this name.
        /// </summary>
        string strPort;
        /// <summary>
        /// Holds each probe port in turn during FindSLM, then the port opened by OpenSLM for the
        /// whole run. ReadCurrent_dB reads from it, and BtnVerify_Click closes it at the end.
        /// </summary>
        SerialPort SerialDevice;
        /// <summary>
        /// Set by the CANCEL/CLOSE button handler. That handler can run in the middle of a run
        /// because the loops pump UI messages. Every wait loop and both percentage loops stop once
        /// this is true.
        /// </summary>
        private bool _blnCancelLoop;
        /// <summary>
        /// Reading minus target, in dB, for each white noise percentage; the index equals the
        /// percent. Only slots 1..100 are filled, so slot 0 stays 0 after the reset in
        /// BtnVerify_Click.
        /// </summary>
        public double[] WNdBdiff = new double[101];
        /// <summary>
        /// Same layout for the 1 kHz sound phase, also filled at indexes 1..100.
        /// </summary>
        public double[] SNDdBdiff = new double[101];

        /// <summary>
        /// Main window's view model, fetched at the start of each run. Setting its Test* properties
        /// and calling ForceFCCalibrationBroadcast is how this window drives the outputs.
        /// </summary>
        private ProgramInfoViewModel _myViewModel;
        /// <summary>
        /// A 101-by-2 collection of result cells: the column is the percentage, row 0 is white
        /// noise and row 1 is sound.
        /// </summary>
        private CellCollection _cc;
        /// <summary>
        /// Static, and set as DataContext, so the XAML lists and plots bind to the log lists, point
        /// queues and plot models held here.
        /// </summary>
        public static VerifyViewModelFC logViewModel;

        public AutoVerificationFC()
        {
            InitializeComponent();

            // The point queues start empty; ClearPlot later binds them as series sources and
            // AddDataToPlot fills them.
            logViewModel = new VerifyViewModelFC
            {
                RealPointsSND = new Queue<DataPoint>(),
                RealPointsWN = new Queue<DataPoint>(),
                ExpectedPointsSND = new Queue<DataPoint>(),
                ExpectedPointsWN = new Queue<DataPoint>(),
                VerWNdB = new PlotModel(),
                VerSNDdB = new PlotModel()

            };
            logViewModel.ListLogMessagesSND.Clear();
            logViewModel.ListLogMessagesWN.Clear();

            this.DataContext = logViewModel;
 
            txbMessageBar.Text = "";


        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // 101 columns make the column index match percentages 0 to 100, with one row per
            // phase. The collection must exist before InitializeGrid places its cells.
            _cc = new CellCollection(101, 2);
            InitializeGrid();

            // Probing blocks for at least 2 s per port, so it runs off the UI thread and reports
            // back only through dispatcher calls.
            Thread t = new Thread(FindSLM);
            t.Start();

        }

        private void InitializeGrid()
        {
            // Clears columns, rows and children first, so a repeated call rebuilds the grid
            // instead of adding duplicates.
            CellsGrid.Children.Clear();
            CellsGrid.ColumnDefinitions.Clear();
            CellsGrid.RowDefinitions.Clear();

            int NumCols = 101;

            for (int k = 0; k < NumCols; k++)
            {
                CellsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            CellsGrid.RowDefinitions.Add(new RowDefinition());
            CellsGrid.RowDefinitions.Add(new RowDefinition());

            //add all cells to the grid
            for (int j = 0; j < CellsGrid.RowDefinitions.Count; j++)
            {
                for (int i = 0; i < NumCols; i++)
                {
                    // Cell [i, j] goes to column i and row j, so ChangeToSnakeStyleFC(percent,
                    // row, ...) in the sweep lands on the column for that percentage.
                    Grid.SetColumn(_cc.Cells[i, j], i);
                    Grid.SetRow(_cc.Cells[i, j], j);
                    CellsGrid.Children.Add(_cc.Cells[i, j]);
                }
            }
        }

        /// <summary>
        /// Probes the ports one at a time. The first port whose received text contains both '[' and
        /// ';' becomes strPort and stops the search. If none matches, a not-found message is left
        /// in the message bar and the Verify button stays as it was.
        /// </summary>
        private void FindSLM()
        {

            string[] ports = SerialPort.GetPortNames();
            strPort = "";
            // Ports are tried in the reverse of the order GetPortNames returns them.
            foreach (string port in ports.Reverse())

            {
                // This runs on the background thread, so UI text is changed only through the
                // control's Dispatcher.
                txbMessageBar.Dispatcher.Invoke(new Action(() => txbMessageBar.Text = "Searching Sound Level Meter on port " + port));
                SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
                {
                    BaudRate = 115200,
                    Handshake = Handshake.None,
                    WriteTimeout = 500
                };
                SerialDevice.RtsEnable = false;

                // Any failure while opening or reading a port, such as a port already in use,
                // lands in the catch, and the search moves on to the next port.
                try
                {
                    SerialDevice.Open();
                    Thread.Sleep(10);
                    // Drops bytes already buffered, so only data arriving after the open is
                    // judged.
                    SerialDevice.DiscardInBuffer();
                    string strIn = string.Empty;
                    // Need to wait until nothing was received for at least 2000 ms (EOL)
                    long startTime = DateTime.Now.Ticks;
                    // The 2 s window restarts whenever data arrives, so a probe ends on a match or
                    // after 2 s with no new data; a silent port costs about 2 s.
                    while (((DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond) < 2000)
                    {
                        if (SerialDevice.BytesToRead > 0)
                        {
                            strIn += SerialDevice.ReadExisting();
                            startTime = DateTime.Now.Ticks;
                            // The two markers may arrive in separate chunks. strIn accumulates the
                            // data, so this check sees everything received so far.
                            if (strIn.Contains('[') && strIn.Contains(';'))
                            {
                                strPort = port;
                                break;
                            }
                        }
                        Thread.Sleep(10);

                    }
                    SerialDevice.Close();

                }
                catch
                {
                    if (SerialDevice.IsOpen)
                    {
                        SerialDevice.Close();
                    }
                }
                // Each probe instance is disposed here; OpenSLM later creates a new SerialPort for
                // the chosen name.
                SerialDevice.Dispose();

                if (strPort != string.Empty)
                {
                    break;
                }
            }
            if (strPort == string.Empty)
            {
                txbMessageBar.Dispatcher.Invoke(new Action(() => txbMessageBar.Text = "Sound level Meter not found. Please connect the device and retry."));

            }
            else
            {
                // The button is shown only after a port was found, which is what lets
                // BtnVerify_Click rely on strPort.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    BtnVerify.Visibility = Visibility.Visible;
                });
            }
        }

        /// <summary>
        /// One handler serves the close/cancel button and decides what to do from its caption,
        /// which BtnVerify_Click changes during and after a run.
        /// </summary>
        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            // Only raises the flag and leaves the window open. The running sweep sees the flag at
            // its next check and still runs its closing broadcasts, save and caption change.
            if ((string)btn.Content == "CANCEL")
            {
                _blnCancelLoop = true;
                e.Handled = false;
                return;
            }
            // This caption is set after a canceled run; it closes the window without printing
            // results.
            if ((string)btn.Content == "CLOSE")
            {
                _blnCancelLoop = true;
                e.Handled = true;
                DialogResult = true;
                return;
            }
            // Any other caption, such as EXIT after a completed run, prints both diff arrays
            // before closing.
            PrintResultValuesToConsole();
            DialogResult = true;
        }

        /// <summary>
        /// Reads _myViewModel, which only BtnVerify_Click assigns, so this is meant to run after a
        /// verification. It prints all 101 slots, including slot 0, which the sweep never fills.
        /// </summary>
        private void PrintResultValuesToConsole()
        {
            WriteToConsole("FC WN Result values for cage SN " + _myViewModel.SerialNumberCage1);
            for (int i = 0; i <= 100; i++)
            {
                WriteToConsole("WN % " + i.ToString() + " Diff: " + WNdBdiff[i].ToString());
            }


            WriteToConsole("FC SND Result values for cage SN " + _myViewModel.SerialNumberCage1);

            for (int i = 0; i <= 100; i++)
            {
                WriteToConsole("SND % " + i.ToString() + " Diff: " + SNDdBdiff[i].ToString());
            }
        }

        /// <summary>
        /// Runs the whole verification inside the click handler. Responsiveness and cancel come
        /// from MainWindow.DoEvents in the waits. Steps: reset the results, turn off all test
        /// outputs, open the meter, sweep white noise, reset it, sweep sound, reset everything,
        /// close the meter, save, then restore the buttons.
        /// </summary>
        private void BtnVerify_Click(object sender, RoutedEventArgs e)
        {
            string strmsg;

            logViewModel.ListLogMessagesSND.Clear();
            logViewModel.ListLogMessagesWN.Clear();

            // Grid cells and both diff arrays are reset, so a canceled run does not keep values
            // from an earlier run in the unvisited slots.
            _cc.ClearCellCollectionFC();

            for (int i = 0; i <= 100; i++)
            {
                WNdBdiff[i] = 0;
                SNDdBdiff[i] = 0;
            }

            _blnCancelLoop = false;

            Application.Current.Dispatcher.Invoke(() =>
            {
                BtnVerify.Visibility = Visibility.Collapsed;
                BtnCloseCancel.Content = "CANCEL";

            });

            //GET THE CURRENT VIEWMODEL INSTANCE
            _myViewModel = MainWindow.myViewModel;

            // Verification mode stays on in the shared view model until it is set false just
            // before the final broadcast.
            _myViewModel.IsVerify = true;


            _myViewModel.TestEnvWNoiseActive_dB = false;
            // Opens the port found by FindSLM. If that port has since disappeared, SerialPort.Open
            // throws here.
            OpenSLM(strPort);

            // Every other test output is switched off, so only the source under test reaches the
            // meter.
            _myViewModel.TestFanActive = false;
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
            // This pattern is used throughout: send the settings, then pump UI messages until the
            // view model reports BlnBroadCastTestSentFC or the user cancels. There is no timeout.
            do { MainWindow.DoEvents(); } while (_myViewModel.BlnBroadCastTestSentFC == false && !_blnCancelLoop);

            double received_dB = 0;

            // BeginInvoke queues the tab switch, so it takes effect the next time messages are
            // pumped.
            Dispatcher.BeginInvoke((Action)(() => tabVerification.SelectedIndex = 0));


            ClearPlot(true, "White noise %");

            StartSLM();
            ReadSLMConfig();


            // One timer serves both sweeps: whenever more than 60 s have passed, StartSLM is
            // called and the timer restarts. It is not reset between the two phases.
            DateTime StartTime = DateTime.UtcNow;
            for (int i = 1; i <= 100; i++)
            {

                double target_dB = GetTargetWNdB_FC(i);

                double elapsedTime = (DateTime.UtcNow - StartTime).TotalSeconds;

                if (elapsedTime > 60)
                {
                    StartSLM();
                    StartTime = DateTime.UtcNow;
                }

                // Checked before changing the output, so a cancel seen during the previous step's
                // reading ends the loop without another setting change.
                if (_blnCancelLoop == true)
                {
                    break;
                }

                // The marker is placed at the current plot position before this step's samples are
                // added, so its label sits where the step's samples begin.
                AddAnnotationToPlot(true, i.ToString());

                received_dB = SetWNAmpliAndRead_db(i);
                // A positive value means the meter read louder than the target.
                // SetWNAmpliAndRead_db has already stored the same value in this slot.
                WNdBdiff[i] = received_dB - target_dB;
                strmsg = "WN Set " + i.ToString() + "% at " + target_dB.ToString() + " dB, read " + received_dB.ToString("F2") + " dB  - Difference = " + (received_dB - target_dB).ToString("F2");
                WriteToConsole("[BtnVerify_Click] " + strmsg);
                txbMessageBar.Dispatcher.Invoke(() => txbMessageBar.Text = strmsg);

                double gap = received_dB - target_dB;
                AddToLog(true, strmsg, gap);

                SolidColorBrush backColor = Brushes.Green;
                if (Math.Abs(gap) > 1)
                {
                    backColor = Brushes.Red;
                }
                else if (Math.Abs(gap) > 0.2)
                {
                    backColor = Brushes.Goldenrod;
                }

                // The cell color comes from HeatMapColor applied to |gap| over 0..1 dB: green at
                // 0, yellow at 0.5 and red from 1 dB up.
                backColor = new SolidColorBrush(HeatMapColor(Math.Abs(gap), 0, 1));

                // Row 0 is white noise and the column is the percent; the cell text is the signed
                // gap with two decimals.
                _cc.ChangeToSnakeStyleFC(i, 0, backColor, gap.ToString("F2"));

                MainWindow.DoEvents();

            }

            // White noise output and its percent and calibration values are cleared before the
            // sound phase; the next broadcast sends them.
            _myViewModel.TestFCWNoiseActive = false;

            _myViewModel.TestFCWNoiseAmplitudePot1Cal = 0;
            _myViewModel.TestFCWNoiseAmplitudePot0Cal = 0;
            _myViewModel.TestFCWNoiseAmplitudePercentCal = 0;
            _myViewModel.TestEnvWNoiseActive_dB = false;
            _myViewModel.UseAmpliValuesPercent = false;


            _myViewModel.ForceFCCalibrationBroadcast();
            // After a cancel this wait ends at once, so the reset is sent but not awaited.
            do { MainWindow.DoEvents(); } while (_myViewModel.BlnBroadCastTestSentFC == false && !_blnCancelLoop);

            WriteToConsole("");

            Dispatcher.BeginInvoke((Action)(() => tabVerification.SelectedIndex = 1));

            ClearPlot(false, "1kHz Sound %");

            for (int i = 1; i <= 100; i++)
            {

                double target_dB = GetTargetSNDdB_FC(i);

                if ((DateTime.UtcNow - StartTime).TotalSeconds > 60)
                {
                    StartSLM();
                    StartTime = DateTime.UtcNow;
                }

                if (_blnCancelLoop == true)
                {
                    break;
                }

                AddAnnotationToPlot(false, i.ToString());

                received_dB = SetSNDAmpliAndRead_db(i);
                SNDdBdiff[i] = received_dB - target_dB;

                strmsg = "SND Set " + i.ToString() + "% (" + target_dB.ToString() + "dB) read " + received_dB.ToString("F2") + " dB  - Diff = " + (received_dB - target_dB).ToString("F2");
                WriteToConsole("[BtnVerify_Click] " + strmsg);
                txbMessageBar.Dispatcher.Invoke(() => txbMessageBar.Text = strmsg);

                double gap = received_dB - target_dB;
                AddToLog(false, strmsg, gap);
                MainWindow.DoEvents();

                SolidColorBrush backColor = Brushes.Green;
                if (Math.Abs(gap) > 1)
                {
                    backColor = Brushes.Red;
                }
                else if (Math.Abs(gap) > 0.2)
                {
                    backColor = Brushes.Goldenrod;
                }
                backColor = new SolidColorBrush(HeatMapColor(Math.Abs(gap), 0, 1));

                // Row 1 holds the sound results, in the same column per percent as the white noise
                // row.
                _cc.ChangeToSnakeStyleFC(i, 1, backColor, gap.ToString("F2"));
                // A fixed 2 s pause ends every sound step, without pumping messages.
                Thread.Sleep(2000);
            }

            // Resets all sound and pulse test values, sets the frequency back to 3000, turns off
            // percent mode and leaves verify mode before the last broadcast.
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
            do { MainWindow.DoEvents(); } while (_myViewModel.BlnBroadCastTestSentFC == false && !_blnCancelLoop);
            StopSLM();
            // Closes the port opened by OpenSLM; the next run opens a new instance.
            SerialDevice.Close();

            // Results are saved even after a cancel, holding only the steps logged so far.
            SaveVerificationResults();

            Application.Current.Dispatcher.Invoke(() =>
            {
                BtnVerify.Visibility = Visibility.Visible;

            });


            // The caption chosen here drives BtnDialogOk_Click: CLOSE just closes, while EXIT also
            // prints the results.
            if (_blnCancelLoop == true)
            {
                txbMessageBar.Dispatcher.Invoke(() => txbMessageBar.Text = "Canceled by user");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    BtnCloseCancel.Content = "CLOSE";
                });
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    BtnCloseCancel.Content = "EXIT";
                });
            }

            Thread.Sleep(100);
        }

        private double GetTargetWNdB_FC(int percent)
        {
            // Linear target rising 0.25 dB per percent: 1% gives 55.25 dB, 40% gives 65 dB and
            // 100% gives 80 dB.
            return 55 + ((double)percent / 4);
        }

        private double GetTargetSNDdB_FC(int percent)
        {
            // Linear target rising 105/250 = 0.42 dB per percent: 50% gives 76 dB and 100% gives
            // 97 dB.
            return 55 + ((double)percent / (250.0 / 105.0));
        }

        private void SaveVerificationResults()
        {

            StringBuilder tmpSB = new StringBuilder();
            // The cage serial number is both the first line of the file and its file name.
            string strCelleSerialNumber = _myViewModel.SerialNumberCage1;
            tmpSB.AppendLine("SERIAL NUMBER: " + strCelleSerialNumber);
            tmpSB.AppendLine("DATE: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            tmpSB.AppendLine("");

            tmpSB.AppendLine("WHITE NOISE");

            // Reads the entries as held by the list controls, which AddToLog fills through queued
            // dispatcher calls. Each item must be a LogMessageWN, or the cast throws.
            foreach (var msg in lstDataWN.Items)
            {
                tmpSB.AppendLine(((VerifyViewModelFC.LogMessageWN)msg).Message);

            }
            tmpSB.AppendLine("");

            tmpSB.AppendLine("SOUND AT 3kHz");
            foreach (var msg in lstDataSND.Items)
            {
                tmpSB.AppendLine(((VerifyViewModelFC.LogMessageSND)msg).Message);

            }
            // Written as <serial>_FC.ver in LastCalibrationFolder. File.WriteAllText replaces any
            // earlier file for the same serial.
            System.IO.File.WriteAllText(FilePath.LastCalibrationFolder + "\\" + strCelleSerialNumber + "_FC.ver", tmpSB.ToString());
            tmpSB.Clear();
        }

        /// <summary>
        /// Maps a value onto green, then yellow, then red. It normalizes to val = (value - min) /
        /// (max - min). Below 0.5, red rises while green stays full; from 0.5, red stays full while
        /// green falls. With min 0 and max 1 as the callers pass: 0.2 gives (102, 255, 0), 0.5
        /// gives (255, 255, 0), 0.8 gives (255, 102, 0), and 1 or more gives (255, 0, 0).
        /// </summary>
        public System.Windows.Media.Color HeatMapColor(double value, double min, double max)
        {
            byte r, g, b;
            double val = (value - min) / (max - min);
            // With max 1, as the callers pass, this caps val at 1, which keeps the green channel
            // from going below 0 before Convert.ToByte.
            if (val > max)
            {
                val = max;
            }
            if (val < 0.5)
            {
                r = Convert.ToByte(255 * val * 2);
                g = 255;
                b = 0;
            }
            else
            {
                r = 255;
                g = Convert.ToByte(255 * (1 - val) * 2);
                b = 0;
            }
            return Color.FromArgb(255, r, g, b);
        }


        /// <summary>
        /// Adds one colored line to the white noise or sound log. The thresholds on |gap| are above
        /// 0.5 dB red, above 0.2 dB goldenrod and otherwise green, which are stricter than the
        /// grid's heat map scale.
        /// </summary>
        private void AddToLog(bool isWN, string msg, double gap)
        {
            // need this to communicate back to main ui thread
            this.Dispatcher.InvokeAsync(() =>
            {
                // The work is queued with InvokeAsync, so the entry appears when the dispatcher
                // next processes messages, such as in the sweep's DoEvents calls.
                Color myColor = new Color();

                if (Math.Abs(gap) > 0.5)
                {
                    myColor = Colors.Red;
                }
                else if (Math.Abs(gap) > 0.2)
                {
                    myColor = Colors.Goldenrod;
                }
                else
                {
                    myColor = Colors.Green;
                }

                if (((bool)isWN) == true)
                {
                    logViewModel.ListLogMessagesWN.Add(new VerifyViewModelFC.LogMessageWN { Message = msg, ForeColor = new SolidColorBrush(myColor) });

                    // Scrolls to the newest entry. This assumes the list's first visual child is a
                    // Border holding a ScrollViewer. Before the template is applied there are no
                    // children, and the scroll is skipped.
                    if (VisualTreeHelper.GetChildrenCount(lstDataWN) > 0)
                    {
                        Border border = (Border)VisualTreeHelper.GetChild(lstDataWN, 0);
                        ScrollViewer scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);
                        scrollViewer.ScrollToBottom();
                    }
                    lstDataWN.InvalidateVisual();

                }
                else
                {
                    logViewModel.ListLogMessagesSND.Add(new VerifyViewModelFC.LogMessageSND { Message = msg, ForeColor = new SolidColorBrush(myColor) });

                    if (VisualTreeHelper.GetChildrenCount(lstDataSND) > 0)
                    {
                        Border border = (Border)VisualTreeHelper.GetChild(lstDataSND, 0);
                        ScrollViewer scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);
                        scrollViewer.ScrollToBottom();
                    }
                    lstDataSND.InvalidateVisual();

                }

            });

        }

        /// <summary>
        /// Switches white noise on in percent mode at the given level and waits for the broadcast.
        /// After the settle time it reads the meter, adjusts readings above 115 dB, plots each
        /// sample, stores the difference and returns the final value.
        /// </summary>
        private double SetWNAmpliAndRead_db(int percent)
        {

            _myViewModel.IsVerify = true;
            // Cleared before the broadcast is forced, so the wait below sees only the confirmation
            // of this setting.
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.TestFCWNoiseActive = true;
            _myViewModel.UseAmpliValuesPercent = true;
            _myViewModel.TestFCWNoiseAmplitudePercentCal = percent;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Setting WN percentage to " + percent.ToString() + " % ");

            do { MainWindow.DoEvents(); } while (_myViewModel.BlnBroadCastTestSentFC == false && !_blnCancelLoop);

            // Blocks for SlmIntegrationTime milliseconds without pumping messages, so a cancel
            // click is seen only after this sleep.
            Thread.Sleep((int)_myViewModel.SlmIntegrationTime);
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Delay Elapsed, measuring dB... ");
            double result = 0;
            double previous = 0;
            double sum = 0;
            int n = 1;

            // Each reading is added to sum. When a later reading differs from the previous one by
            // 0.2 dB or more, i goes back to 0 and sum restarts from that reading, so the loop
            // ends only after n readings in a row. With n = 1 a single reading is taken and
            // returned as it is.
            for (int i = 0; i < n; i++)
            {
                result = ReadCurrent_dB();

                //SLM is deaf under 55dB and above 120dB, add compensation
                double deazy = 0.65;
                // Above 115 dB the excess is raised by 65%: 120 dB becomes 120 + 5 × 0.65 = 123.25
                // dB. Values of 115 or less are unchanged.
                if (result > 115)
                {
                    result = result + ((result - 115) * deazy);

                }

                // Every sample is plotted next to its target, so the plot's x position advances
                // once per sample rather than once per percent.
                AddDataToPlot(true, result, GetTargetWNdB_FC(percent));
                sum = sum + result;

                if (i > 0)
                {
                    if (Math.Abs(result - previous) >= 0.2)
                    {
                        i = 0;
                        sum = result;
                    }
                }
                previous = result;
                Thread.Sleep(1);
            }
            result = sum / (double)n;

            string strmsg = "WN Expected " + GetTargetWNdB_FC(percent).ToString("F1") + "Db  -> read dB: " + result.ToString("F1");
            WNdBdiff[percent] = result - GetTargetWNdB_FC(percent);
            txbMessageBar.Dispatcher.Invoke(() => txbMessageBar.Text = strmsg);
            MainWindow.DoEvents();
            WriteToConsole("[SetWNAmpliAndRead_db] -------------> exiting " + strmsg + " dB");
            return result;
        }

        /// <summary>
        /// Works like SetWNAmpliAndRead_db for the sound output, with four differences. It returns
        /// 0 at once on cancel, sets 1000 Hz, waits SlmIntegrationTime minus 2000 ms, and requires
        /// readings within 0.1 dB of each other.
        /// </summary>
        private double SetSNDAmpliAndRead_db(int percent)
        {
            if (_blnCancelLoop == true) return 0;

            _myViewModel.IsVerify = true;
            _myViewModel.TestFCSoundActive = true;
            _myViewModel.TestFCSoundAmplitudePercentCal = percent;
            // Cleared before forcing the broadcast, so the wait below ends only on the
            // confirmation of this setting.
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.UseAmpliValuesPercent = true;
            _myViewModel.TestSoundFrequencyCal = 1000;
            _myViewModel.ForceFCCalibrationBroadcast();

            WriteToConsole("\n\r[SetSNDAmpliAndRead_db] -------------> Calling MyViewModel_TestDataHasChanged(,) Setting FC ampli to " + percent.ToString() + "%");

            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting broadcast sent...");
            do { MainWindow.DoEvents(); } while (_myViewModel.BlnBroadCastTestSentFC == false && !_blnCancelLoop);

            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting 3s...");
            // For example, an integration time of 5000 ms gives a 3000 ms sleep, as the log line
            // above says. This blocks without pumping messages.
            Thread.Sleep((int)_myViewModel.SlmIntegrationTime - 2000);

            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting n identical results...");
            double result = 0;
            double previous = 0;
            double sum = 0;
            int n = 1;

            for (int i = 0; i < n; i++)
            {
                result = ReadCurrent_dB();
                //SLM is deaf under 55dB and above 120dB, add compensation
                double deazy = 0.65;
                if (result > 115)
                {
                    result = result + ((result - 115) * deazy);

                }
                AddDataToPlot(false, result, GetTargetSNDdB_FC(percent));
                sum = sum + result;

                if (i > 0)
                {
                    // Stricter 0.1 dB stability tolerance than the white noise reading; with n = 1
                    // this branch is not reached.
                    if (Math.Abs(result - previous) >= 0.1)
                    {
                        i = 0;
                        sum = result;
                    }
                }
                previous = result;
            }
            result = sum / (double)n;
            string strmsg = "SND Expected " + GetTargetSNDdB_FC(percent).ToString("F1") + "dB  -> read dB: " + result.ToString("F2") + "dB";

            // Also stored again by the caller with the same value.
            SNDdBdiff[percent] = result - GetTargetSNDdB_FC(percent);

            txbMessageBar.Dispatcher.Invoke(() => txbMessageBar.Text = strmsg);
            MainWindow.DoEvents();
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Exiting " + strmsg);
            return result;
        }
        /// <summary>
        /// Opens the port chosen by FindSLM with the probe's settings: 115200 baud, 8 data bits, no
        /// parity, one stop bit, no handshake and RTS off. The only difference is a 1 s write
        /// timeout.
        /// </summary>
        private void OpenSLM(string port)
        {
            SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
            {
                BaudRate = 115200,
                Handshake = Handshake.None,
                WriteTimeout = 1000
            };
            SerialDevice.RtsEnable = false;

            SerialDevice.Open();
        }

        private void StartSLM()
        {
        }

        private void StopSLM()
        {
        }

        private void ReadSLMConfig()
        {
        }


        /// <summary>
        /// Returns one meter value. It waits for a '[' byte, collects text until a chunk ends with
        /// ';', removes the ';' and parses the number. For example, the bytes "[72.35;" give 72.35.
        /// Empty or unparsable text gives 0, because TryParse sets 0 on failure.
        /// </summary>
        private double ReadCurrent_dB()
        {
            double result = 0;

            // Drops buffered bytes, so the value comes from a frame whose '[' arrives after this
            // call.
            SerialDevice.DiscardInBuffer();
            // Reading starts only after a '[' byte arrives, so the text parsed later holds just
            // what follows the bracket. This loop has no timeout but pumps UI messages while it
            // waits, so a silent meter holds the caller here until a byte arrives or the user cancels.
            do
            {
                MainWindow.DoEvents();
                Thread.Sleep(10);
            }

            while (!_blnCancelLoop && !(SerialDevice.BytesToRead > 0 && Convert.ToChar(SerialDevice.ReadByte()) == '['));

            string strIn = string.Empty;

            WriteToConsole("[ReadCurrent_dB] Wait reply... ");
            long startTime = DateTime.Now.Ticks;
            while (((DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond) < 2000)
            {
                if (SerialDevice.BytesToRead > 0)
                {
                    strIn += SerialDevice.ReadExisting();
                    startTime = DateTime.Now.Ticks;
                    // If nothing arrives within 2 s, strIn stays empty and the reading below is
                    // reported as 0 dB.
                    if (strIn.Substring(strIn.Length - 1, 1) == ";")
                    {
                        break;
                    }
                }
                Thread.Sleep(10);

            }
            
			WriteToConsole("[ReadCurrent_Esp32 dB] >>>>>>>>>>>>>>>>>>>>>> Received: "  + strIn);


            string strDetectVal = strIn;
            // The length check keeps Substring from failing on empty text; only one trailing ';'
            // is removed.
            if (strDetectVal.Length > 0 && strDetectVal.Substring(strDetectVal.Length - 1) == ";")
            {
                strDetectVal = strDetectVal.Substring(0, strDetectVal.Length - 1);
            }

            Double double_dB;
            // InvariantCulture makes '.' the decimal separator whatever the PC's regional
            // settings. NumberStyles.Number also accepts leading or trailing whitespace.
            Double.TryParse(strDetectVal, NumberStyles.Number, CultureInfo.InvariantCulture, out double_dB);
            result = double_dB;

            // The control is written directly, so this method must run on the UI thread, as it
            // does when called from the BtnVerify_Click sweep.
            tbkReading.Text = result.ToString("F2") + "dB";
            tbkReading.InvalidateVisual();
            MainWindow.DoEvents();

            return result;
        }
        /// <summary>
        /// Each console line is prefixed with the local time to the millisecond, which shows the
        /// timing between steps in the log.
        /// </summary>
        private void WriteToConsole(string message)
        {
            // Write the string to the Console.
            System.Console.WriteLine((DateTime.Now.ToString("HH:mm:ss.fff") + " " + message));
        }

        /// <summary>
        /// Rebuilds one plot from scratch. It empties the point queues and annotations, replaces
        /// the axes and series, and resets that phase's x counter. Because the series are bound to
        /// the queues, later Enqueue calls plus InvalidatePlot are enough to draw; strTitle labels
        /// the y axis.
        /// </summary>
        public void ClearPlot(bool isWN, string strTitle = "dB")
        {
            if (isWN == true)
            {
                logViewModel.RealPointsWN.Clear();
                logViewModel.ExpectedPointsWN.Clear();
                logViewModel.VerWNdB.Annotations.Clear();

                logViewModel.VerWNdB.Axes.Clear();
                logViewModel.VerWNdB.Series.Clear();
                // The point limit is shared by both plots; AddDataToPlot drops the oldest pair
                // once a queue reaches it.
                logViewModel.IntMaxGraphPoints = 500;
                logViewModel.IntCurrentPositionWN = 0;

                // The y axis is fixed at 40 to 125 dB in 5 dB steps. Its Key must match the
                // YAxisKey of both series, or the series cannot find their axis.
                logViewModel.VerWNdB.Axes.Add(new LinearAxis
                {
                    Key = "Yaxis",
                    Maximum = 125,
                    Minimum = 40,
                    AxisDistance = 1,
                    AxislineStyle = LineStyle.LongDash,
                    AxisTickToLabelDistance = 1,
                    MajorGridlineColor = OxyColors.LightGray,
                    MajorGridlineStyle = LineStyle.Dot,
                    FontSize = 10,
                    IntervalLength = 75,
                    MajorStep = 5,
                    AxisTitleDistance = 1,
                    Title = strTitle,
                    TitleFontSize = 12,
                    TitleFontWeight = OxyPlot.FontWeights.Bold,
                    IsZoomEnabled = true
                });
                // The bottom axis counts sample positions from the phase's counter, not
                // percentages.
                logViewModel.VerWNdB.Axes.Add(new LinearAxis
                {
                    Key = "NoAxis",
                    Position = AxisPosition.Bottom,
                    TickStyle = TickStyle.Inside,
                    TicklineColor = OxyColors.Black,
                    AxislineColor = OxyColors.Black,
                    FontSize = 8,
                    AxisTitleDistance = 0,
                    AxisDistance = 0,
                    AxisTickToLabelDistance = 0,
                    IsZoomEnabled = true
                });



                // Expected values are brown and measured values black. The measured series is
                // added second, so OxyPlot draws it on top.
                logViewModel.VerWNdB.Series.Add(new LineSeries
                {
                    StrokeThickness = 1,
                    MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.ExpectedPointsWN,
                    YAxisKey = "Yaxis",
                    XAxisKey = "NoAxis",
                    MarkerType = MarkerType.Circle,
                    MarkerFill = OxyColors.Brown,
                    Color = OxyColors.Brown,
                    CanTrackerInterpolatePoints = false
                });
                logViewModel.VerWNdB.Series.Add(new LineSeries
                {
                    StrokeThickness = 1,
                    MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.RealPointsWN,
                    YAxisKey = "Yaxis",
                    XAxisKey = "NoAxis",
                    MarkerType = MarkerType.Circle,
                    MarkerFill = OxyColors.Black,
                    Color = OxyColors.Black,
                    CanTrackerInterpolatePoints = false
                });

                // InvalidatePlot(true) makes OxyPlot re-read the now empty sources and redraw.
                logViewModel.VerWNdB.InvalidatePlot(true);
            }
            else
            {
                logViewModel.RealPointsSND.Clear();
                logViewModel.ExpectedPointsSND.Clear();
                logViewModel.VerSNDdB.Annotations.Clear();

                logViewModel.VerSNDdB.Axes.Clear();
                logViewModel.VerSNDdB.Series.Clear();
                // The same 500-point limit as the white noise plot, since both use
                // IntMaxGraphPoints.
                logViewModel.IntMaxGraphPoints = 500;
                logViewModel.IntCurrentPositionSND = 0;

                logViewModel.VerSNDdB.Axes.Add(new LinearAxis
                {
                    Key = "Yaxis",
                    Maximum = 125,
                    Minimum = 40,
                    AxisDistance = 1,
                    AxislineStyle = LineStyle.LongDash,
                    AxisTickToLabelDistance = 1,
                    MajorGridlineColor = OxyColors.LightGray,
                    MajorGridlineStyle = LineStyle.Dot,
                    FontSize = 10,
                    IntervalLength = 75,
                    MajorStep = 5,
                    AxisTitleDistance = 1,
                    Title = strTitle,
                    TitleFontSize = 12,
                    TitleFontWeight = OxyPlot.FontWeights.Bold,
                    IsZoomEnabled = true
                });
                logViewModel.VerSNDdB.Axes.Add(new LinearAxis
                {
                    Key = "NoAxis",
                    Position = AxisPosition.Bottom,
                    TickStyle = TickStyle.Inside,
                    TicklineColor = OxyColors.Black,
                    AxislineColor = OxyColors.Black,
                    FontSize = 8,
                    AxisTitleDistance = 0,
                    AxisDistance = 0,
                    AxisTickToLabelDistance = 0,
                    IsZoomEnabled = true
                });

                logViewModel.VerSNDdB.Series.Add(new LineSeries
                {
                    StrokeThickness = 1,
                    MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.ExpectedPointsSND,
                    YAxisKey = "Yaxis",
                    XAxisKey = "NoAxis",
                    Color = OxyColors.Brown,
                    MarkerType = MarkerType.Circle,
                    MarkerFill = OxyColors.Brown,
                    CanTrackerInterpolatePoints = false
                });

                logViewModel.VerSNDdB.Series.Add(new LineSeries
                {
                    StrokeThickness = 1,
                    MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.RealPointsSND,
                    YAxisKey = "Yaxis",
                    XAxisKey = "NoAxis",
                    Color = OxyColors.Black,
                    MarkerType = MarkerType.Circle,
                    MarkerFill = OxyColors.Black,
                    CanTrackerInterpolatePoints = false
                });

                logViewModel.VerSNDdB.InvalidatePlot(true);
            }


        }

        /// <summary>
        /// Adds one measured/expected pair at x = the phase's position counter, then advances the
        /// counter. At IntMaxGraphPoints (500 after ClearPlot) the oldest pair leaves both queues
        /// together, keeping them aligned. A 100-step phase with one sample per step adds 100
        /// points, below that limit.
        /// </summary>
        public void AddDataToPlot(bool isWN, double realValue, double expectedValue)
        {
            double longPos;
            if (isWN == true)
            {
                longPos = logViewModel.IntCurrentPositionWN;
                if (logViewModel.RealPointsWN.Count >= logViewModel.IntMaxGraphPoints)
                {
                    logViewModel.RealPointsWN.Dequeue();
                    logViewModel.ExpectedPointsWN.Dequeue();
                }
                logViewModel.RealPointsWN.Enqueue(new DataPoint(longPos, realValue));
                logViewModel.ExpectedPointsWN.Enqueue(new DataPoint(longPos, expectedValue));

                logViewModel.IntCurrentPositionWN++;
                logViewModel.VerWNdB.InvalidatePlot(true);
            }
            else
            {
                longPos = logViewModel.IntCurrentPositionSND;
                if (logViewModel.RealPointsSND.Count >= logViewModel.IntMaxGraphPoints)
                {
                    logViewModel.RealPointsSND.Dequeue();
                    logViewModel.ExpectedPointsSND.Dequeue();
                }
                logViewModel.RealPointsSND.Enqueue(new DataPoint(longPos, realValue));
                logViewModel.ExpectedPointsSND.Enqueue(new DataPoint(longPos, expectedValue));

                logViewModel.IntCurrentPositionSND++;
                logViewModel.VerSNDdB.InvalidatePlot(true);
            }

        }

        /// <summary>
        /// Draws a light gray vertical line labelled Testo at the current x counter, below the
        /// series. The sweep calls this before adding a step's samples, so each label marks where
        /// that step begins.
        /// </summary>
        public void AddAnnotationToPlot(bool isWN, string Testo)
        {
            if (isWN == true)
            {
                LineAnnotation lineAnnotation = new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    LineStyle = LineStyle.Solid,
                    StrokeThickness = 1,
                    Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                    Color = OxyColors.LightGray,
                    TextColor = OxyColors.Red,
                    Text = Testo,
                    FontSize = 10,
                    X = logViewModel.IntCurrentPositionWN
                };

                logViewModel.VerWNdB.Annotations.Add(lineAnnotation);

                logViewModel.VerWNdB.InvalidatePlot(true);
            }
            else
            {
                LineAnnotation lineAnnotation = new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    LineStyle = LineStyle.Solid,
                    StrokeThickness = 1,
                    Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                    Color = OxyColors.LightGray,
                    TextColor = OxyColors.Red,
                    Text = Testo,
                    FontSize = 10,
                    X = logViewModel.IntCurrentPositionSND
                };

                logViewModel.VerSNDdB.Annotations.Add(lineAnnotation);

                logViewModel.VerSNDdB.InvalidatePlot(true);
            }
        }





    }
}
