/*
 * Verifies a sound output against a serial sound level meter by stepping white noise and then a 3
 * kHz tone through every level from 62 to 120 dB, recording how far each reading lands from the
 * level set. On load, a background thread probes the serial ports until one sends text containing
 * '[' and ';', and then reveals the Verify button. The click handler opens that port and drives
 * the shared MainWindow view model through ForceCalibrationBroadcast for each level, then reads
 * one framed value back. Each difference is stored in WNdBdiff or SNDdBdiff, drawn on an OxyPlot
 * chart, coloured into a 59-by-2 cell grid and logged. At the end the logs are written to a .ver
 * file, and _blnCancelLoop, set by the Cancel button, lets the waiting loops stop early.
 */
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StartlePPI
{
    public partial class AutoVerificationPPI : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Port name found by FindSLM; an empty string means no meter answered. OpenSLM later opens
        /// whatever value is held here.
        /// </summary>
        private string strPort;
        /// <summary>
        /// Shared by the probe and the measurement run: FindSLM creates, closes and disposes one
        /// instance per port. OpenSLM then replaces it with a port that stays open until
        /// BtnVerify_Click closes it.
        /// </summary>
        private SerialPort SerialDevice;
        /// <summary>
        /// Set to true by the Cancel or Close label of the button and reset to false at the start
        /// of each run. The broadcast waits, the two sweep loops and the frame-start wait in
        /// ReadCurrent_dB stop when it is true.
        /// </summary>
        private bool _blnCancelLoop;
        /// <summary>
        /// Taken from MainWindow.myViewModel when a run starts and null until then, so
        /// PrintResultValuesToConsole and SaveVerificationResults depend on a run having begun.
        /// </summary>
        private ViewModel.ProgramInfoViewModel _myViewModel;

        /// <summary>
        /// 59 columns by 2 rows of result cells, one column per level from 62 to 120; the
        /// white-noise sweep writes row 0 and the tone sweep row 1.
        /// </summary>
        private CellCollection _cc;
        /// <summary>
        /// Static and replaced by every new window in the constructor; the plot, log and queue
        /// helpers all go through this field rather than through DataContext.
        /// </summary>
        public static VerifyViewModelPPI logViewModel; // ViewModel

        /// <summary>
        /// Reading minus set level, indexed by level - 1. A sweep of 62..120 fills indices 61..119
        /// and the lower entries stay 0. Example: set 80, read 80.6 gives WNdBdiff[79] = 0.6.
        /// </summary>
        public double[] WNdBdiff = new double[120];
        public double[] SNDdBdiff = new double[120];

        /// <summary>
        /// Builds a fresh view model with empty point queues and plot models before binding it, so
        /// that the chart series ClearPlot creates later have collections to point at.
        /// </summary>
        public AutoVerificationPPI()
        {
            InitializeComponent();
            logViewModel = new VerifyViewModelPPI();
            logViewModel.RealPointsSND = new Queue<OxyPlot.DataPoint>();
            logViewModel.RealPointsWN = new Queue<OxyPlot.DataPoint>();
            logViewModel.ExpectedPointsSND = new Queue<OxyPlot.DataPoint>();
            logViewModel.ExpectedPointsWN = new Queue<OxyPlot.DataPoint>();
            logViewModel.VerWNdB = new OxyPlot.PlotModel();
            logViewModel.VerSNDdB = new OxyPlot.PlotModel();
            logViewModel.ListLogMessagesSND.Clear();
            logViewModel.ListLogMessagesWN.Clear();
            this.DataContext = logViewModel;
            txbMessageBar.Text = "";
        }

        /// <summary>
        /// Builds the cell grid first, then probes for the meter on a separate thread because each
        /// port can block for about two seconds; FindSLM reaches the UI only through Dispatcher
        /// calls.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            _cc = new CellCollection(59, 2);
            InitializeGrid();
            // search SLM
            Thread thread = new Thread(FindSLM);
            thread.Start();
        }

        /// <summary>
        /// Rebuilds the grid from scratch so a repeat call does not stack duplicate definitions or
        /// children; each Cells[col, row] is placed at the matching grid column and row.
        /// </summary>
        private void InitializeGrid()
        {
            CellsGrid.Children.Clear();
            CellsGrid.ColumnDefinitions.Clear();
            CellsGrid.RowDefinitions.Clear();
            // Same count as the CellCollection built in WindowLoaded, one column per level from 62
            // to 120.
            int numCols = 59;
            for (var col = 0; col < numCols; col++)
            {
                CellsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            CellsGrid.RowDefinitions.Add(new RowDefinition());
            CellsGrid.RowDefinitions.Add(new RowDefinition());
            for (var row = 0; row < 2; row++)
            {
                for (var col = 0; col < numCols; col++)
                {
                    Grid.SetColumn(_cc.Cells[col, row], col);
                    Grid.SetRow(_cc.Cells[col, row], row);
                    CellsGrid.Children.Add(_cc.Cells[col, row]);
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread, so every UI change goes through a Dispatcher. Nothing is
        /// written to the port: a port counts as the meter only if, within 2000 ms of opening, it
        /// sends text containing both '[' and ';'.
        /// </summary>
        private void FindSLM()
        {
            var ports = SerialPort.GetPortNames();
            strPort = "";
            // Ports are tried in the reverse of the order GetPortNames returns, and the first
            // match wins, so with two answering devices the one listed last is chosen.
            foreach (string port in ports.Reverse())
            {
                txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = "Searching Sound Level Meter on port " + port; });
                SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
                {
                    BaudRate = 115200,
                    Handshake = Handshake.None,
                    WriteTimeout = 500
                };
                SerialDevice.RtsEnable = false;
                try
                {
                    SerialDevice.Open();
                    // The short pause and the discard drop whatever arrived while the port was
                    // opening, so only fresh output is tested.
                    Thread.Sleep(10);
                    SerialDevice.DiscardInBuffer();
                    String readBuffer = string.Empty;
                    // Ticks are 100 ns units, so dividing by TicksPerMillisecond gives elapsed
                    // milliseconds; this limit runs from here and is not extended when data
                    // arrives.
                    long start = DateTime.Now.Ticks;
                    // Read reply, for at most 2000 ms after the probe began
                    while ((DateTime.Now.Ticks - start) / TimeSpan.TicksPerMillisecond < 2000)
                    {
                        if (SerialDevice.BytesToRead > 0)
                        {
                            readBuffer = readBuffer + SerialDevice.ReadExisting();
                            // The test runs on the accumulated buffer, so a '[' in one chunk and a
                            // ';' in a later chunk still count; both marks anywhere in the buffer
                            // are enough.
                            if (readBuffer.Contains("[") && readBuffer.Contains(";"))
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
                    // An exception while opening or reading, such as a port already in use, is
                    // swallowed and the next port is tried; the port is closed only if it got as
                    // far as opening.
                    if (SerialDevice.IsOpen) { SerialDevice.Close(); }
                }
                // Disposed on every path, so after the loop SerialDevice refers to a disposed
                // object until OpenSLM creates a new one.
                SerialDevice.Dispose();
                if (strPort != string.Empty)
                {
                    break;
                }
            }
            // With no match the method returns before the line that shows the Verify button.
            if (strPort == string.Empty)
            {
                txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = "Sound level Meter not found. Please connect the device and retry."; });
                return;
            }
            // show verify button
            Application.Current.Dispatcher.Invoke(new Action(() => { BtnVerify.Visibility = System.Windows.Visibility.Visible; }));
        }

        /// <summary>
        /// One handler serves the CANCEL, CLOSE and EXIT labels that BtnVerify_Click sets. CANCEL
        /// only raises the flag, so the loops stop and the window stays open. CLOSE raises the flag
        /// and closes the dialog. Any other label, such as EXIT after a completed run, prints the
        /// stored differences to the console and closes.
        /// </summary>
        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            Button b = (Button)sender;
            if ((string)b.Content == "CANCEL")
            {
                this._blnCancelLoop = true;
                e.Handled = false;
                return;
            }
            if ((string)b.Content == "CLOSE")
            {
                this._blnCancelLoop = true;
                e.Handled = true;
                DialogResult = true;
                return;
            }
            PrintResultValuesToConsole();
            DialogResult = true;
        }

        // Print result values
        private void PrintResultValuesToConsole()
        {
            // Uses _myViewModel, which only BtnVerify_Click assigns, so at least one run must have
            // started before this is called.
            WriteToConsole("WN Result values for cage SN " + this._myViewModel.SerialNumberCage1);
            // Index i holds level i + 1, so this prints levels 62..120.
            for (int i = 61; i < 120; i++)
            {
                WriteToConsole("WN dB " + ((i + 1)).ToString() + " Diff: " + WNdBdiff[i].ToString());
            }
            WriteToConsole("SND Result values for cage SN " + this._myViewModel.SerialNumberCage1);
            for (int i = 61; i < 120; i++)
            {
                WriteToConsole("SND dB " + ((i + 1)).ToString() + " Diff: " + SNDdBdiff[i].ToString());
            }
        }

        // BTN VERIFY: Click Evt
        private void BtnVerify_Click(object sender, RoutedEventArgs e)
        {
            // strmsg is captured by the Dispatcher.Invoke lambdas below; Invoke runs them before
            // returning, so each message shown is the one just built.
            string strmsg;
            // Reset results log
            logViewModel.ListLogMessagesSND.Clear();
            logViewModel.ListLogMessagesWN.Clear();
            _cc.ClearCellCollection();
            // Reset delta
            for (int i = 62; i <= 120; i++)
            {
                WNdBdiff[i - 1] = 0;
                SNDdBdiff[i - 1] = 0;
            }            
            // Cleared before the button becomes CANCEL, so a click during this run can stop it.
            this._blnCancelLoop = false;
            Application.Current.Dispatcher.Invoke(new Action(() => { BtnVerify.Visibility = System.Windows.Visibility.Hidden; }));
            Application.Current.Dispatcher.Invoke(new Action(() => { BtnCloseCancel.Content = "CANCEL"; }));
            // The run works on the main window's shared view model: each step sets its Test
            // properties and calls ForceCalibrationBroadcast to send them.
            _myViewModel = MainWindow.myViewModel;
            _myViewModel = MainWindow.myViewModel;
            _myViewModel.IsVerify = true;
            // Attiva Rumore bianco ambientale
            _myViewModel.TestEnvWNoiseActive_dB = true;
            // Apri SLM            
            OpenSLM(strPort);
            // All other outputs are switched off before the first broadcast, so that only the
            // source under test is active.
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
            // Start testing
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.ForceCalibrationBroadcast();
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSent && _blnCancelLoop == false);

            double dbAssessment = 0;

            // Start timer            
            StartSLM();
            ReadSLMConfig();
            // start is shared by both sweeps: StartSLM is called again whenever more than 60 s
            // have passed since the last call, checked once per level.
            DateTime start = DateTime.UtcNow;

            ((System.Windows.Threading.DispatcherObject)this).Dispatcher.BeginInvoke((Action)(() => { tabVerification.SelectedIndex = 0; }));
            ClearPlot(true, "White noise dB");
            _myViewModel.TestEnvWNoiseAmplitudePot1Cal = 0;
            _myViewModel.TestEnvWNoiseAmplitudePot0Cal = 0;
            // White noise is enabled with both calibration values at 0; after this, each step sets
            // only TestEnvWNoiseAmplitude_dB.
            _myViewModel.TestEnvWNoiseActive = true;
            // Sweeps 62..120 inclusive, 59 levels, one per grid column. The cancel check follows
            // the timer check, so a cancel is seen at the start of the next level.
            for (int i = 62; i <= 120; i++)
            {
                TimeSpan span = DateTime.UtcNow - start;
                if (span.TotalSeconds > 60)
                {
                    StartSLM();
                    start = DateTime.UtcNow;
                }

                if (_blnCancelLoop == true)
                {
                    break;
                }
                // The line is placed at the current plot position before the reading, so the point
                // added by SetWNAmpliAndRead_db lands on the line labelled with its level.
                AddAnnotationToPlot(true, i.ToString());
                dbAssessment = SetWNAmpliAndRead_db(i);
                // Positive when the meter reads above the set level. Example: set 90, adjusted
                // reading 89.4 gives -0.6.
                WNdBdiff[i - 1] = (dbAssessment - i);

                // This text is also the log entry that SaveVerificationResults writes, so it is
                // what the .ver file holds for this level.
                strmsg = "WN Set " + i.ToString() + " dB, read " + dbAssessment.ToString("F2") + " dB  - Difference = " + ((dbAssessment - i).ToString("F2"));
                WriteToConsole("[BtnVerify_Click] " + strmsg);
                txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = strmsg; });
                double g = dbAssessment - i;
                AddToLog(true, strmsg, g);

                double gap = dbAssessment - i;
                Brush foreColor = Brushes.Green;
                if (Math.Abs(gap) > 1)
                {
                    foreColor = Brushes.Red;
                }
                else if (Math.Abs(gap) > 0.2)
                {
                    foreColor = Brushes.Goldenrod;
                }
                // The brush the cell receives comes from HeatMapColor on the absolute gap scaled
                // 0..1: 0 dB gives green, 0.5 gives yellow, and 1 or more gives red.
                foreColor = new SolidColorBrush(HeatMapColor(Math.Abs(gap), 0, 1));
                // ChangeToSnakeStyle maps levels 62..120 to the columns 0..58 built in
                // InitializeGrid.
                this._cc.ChangeToSnakeStyle(i, 0, foreColor, gap.ToString("F2"));
                
                MainWindow.DoEvents();
            }
            // White noise is switched off and its values are reset before the tone sweep, and the
            // _dB flag set at the start of the run is cleared.
            _myViewModel.TestEnvWNoiseActive = false;
            _myViewModel.TestEnvWNoiseAmplitudePot1Cal = 0;
            _myViewModel.TestEnvWNoiseAmplitudePot0Cal = 0;
            _myViewModel.TestEnvWNoiseActive_dB = false;
            WriteToConsole("");

            ((System.Windows.Threading.DispatcherObject)this).Dispatcher.BeginInvoke((Action)(() => { tabVerification.SelectedIndex = 1; }));
            ClearPlot(false, "3kHz Sound dB");
            // Also entered after a cancel during the white-noise sweep, but it then breaks on its
            // first pass, leaving the tone chart cleared and empty.
            for (int i = 62; i <= 120; i++)
            {
                TimeSpan span = DateTime.UtcNow - start;
                if (span.TotalSeconds > 60)
                {
                    StartSLM();
                    start = DateTime.UtcNow;
                }
                if (this._blnCancelLoop == true)
                {
                    break;
                }
                AddAnnotationToPlot(false, i.ToString());
                dbAssessment = SetSNDAmpliAndRead_db(i);
                SNDdBdiff[i - 1] = (dbAssessment - i);

                strmsg =  "SND Set " + i.ToString() + " dB read " + dbAssessment.ToString("F2") + " dB  - Difference = " + ((dbAssessment - i).ToString("F2"));
                WriteToConsole("[BtnVerify_Click] " + strmsg);
                txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = strmsg; });
                var g = dbAssessment - i;
                AddToLog(false, strmsg, g);
                MainWindow.DoEvents();

                var gap = dbAssessment - i;
                Brush foreColor = Brushes.Green;
                if (Math.Abs(gap) > 1)
                {
                    foreColor = Brushes.Red;
                }
                else if (Math.Abs(gap) > 0.2)
                {
                    foreColor = Brushes.Goldenrod;
                }
                foreColor = new SolidColorBrush(HeatMapColor(Math.Abs(gap), 0, 1));
                this._cc.ChangeToSnakeStyle(i, 1, foreColor, gap.ToString("F2"));
                // Each tone level is followed by a fixed 4000 ms pause on the calling thread, on
                // top of the settle wait inside SetSNDAmpliAndRead_db.
                System.Threading.Thread.Sleep(4000);
            }
            // Tone settings used by the sweep are reset: amplitude values to 0, pulse off and
            // frequency back to 3000.
            this._myViewModel.TestSoundAmplitudePot1Cal = 0;
            this._myViewModel.TestSoundActiveInPulse = false;
            this._myViewModel.TestSoundFrequencyCal = 3000;
            this._myViewModel.TestPulseEnabled = false;
            this._myViewModel.TestSoundAmplitudePot0Cal = 0;
            
            this._myViewModel.IsVerify = false;

            // close SLM            
            StopSLM();
            // Closes the port opened by OpenSLM; the next click on Verify opens a fresh one.
            SerialDevice.Close();

            // Saved whether the run completed or was cancelled, so a cancelled run writes a
            // partial report.
            SaveVerificationResults();
            Application.Current.Dispatcher.Invoke(new Action(() => { BtnVerify.Visibility = System.Windows.Visibility.Visible; }));
            // The label chosen here decides what the next click does in BtnDialogOk_Click: CLOSE
            // closes without printing, EXIT prints the differences and then closes.
            if (_blnCancelLoop == true)
            {
                txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = "Canceled by user"; });
                Application.Current.Dispatcher.Invoke(new Action(() => { BtnCloseCancel.Content = "CLOSE"; }));
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(() => { BtnCloseCancel.Content = "EXIT"; }));
            }
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Writes a text report: the serial number and a timestamp, then the message of each
        /// white-noise entry and each tone entry in list order. The file is named after the cage
        /// serial number with a .ver extension in LastCalibrationFolder, and WriteAllText replaces
        /// any earlier report for the same serial.
        /// </summary>
        private void SaveVerificationResults()
        {
            var sb = new StringBuilder();
            string serialacquired = _myViewModel.SerialNumberCage1;
            sb.AppendLine("SERIAL NUMBER: " + serialacquired);
            sb.AppendLine("DATE: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("");
            sb.AppendLine("WHITE NOISE");
            // Reads the displayed list items, so only entries that AddToLog's queued dispatcher
            // calls have already added are saved; each item must be a LogMessageWN or the cast
            // throws.
            foreach (VerifyViewModelPPI.LogMessageWN item in lstDataWN.Items)
            {
                sb.AppendLine(item.Message);
            }
            sb.AppendLine("");
            sb.AppendLine("SOUND AT 3kHz");
            foreach (VerifyViewModelPPI.LogMessageSND item in lstDataSND.Items)
            {
                sb.AppendLine(item.Message);
            }
           System.IO.File.WriteAllText(Classes.FilePath.LastCalibrationFolder + @"\" + serialacquired + ".ver", sb.ToString());
           sb.Clear();
        }

        /// <summary>
        /// Maps a value to green, yellow or red: the value is scaled between min and max, red rises
        /// over the first half and green falls over the second. Example with min 0, max 1: 0.25
        /// gives r 128, g 255; 0.75 gives r 255, g 128; 1.4 is capped at 1 and gives pure red.
        /// </summary>
        public Color HeatMapColor(double value, double min, double max)
        {
            double val = (value - min) / (max - min);
            if (val > max) { val = max; }
            byte r, g, b;
            // Values below min are not raised, and Convert.ToByte throws on a negative result; the
            // callers pass the absolute gap with min 0.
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
        /// Queues the entry with InvokeAsync, so it is added after the caller has moved on. The
        /// thresholds here differ from the grid colours: more than 0.5 dB off is red, more than 0.2
        /// is goldenrod, otherwise green. Example: a gap of -0.3 is goldenrod.
        /// </summary>
        private void AddToLog(bool isWN, string msg, double gap)
        {
            Dispatcher.InvokeAsync(() =>
            {
                
                Color foreColor = default(Color);
                if (Math.Abs(gap) > 0.5)
                {
                    foreColor = Colors.Red;
                }
                else if (Math.Abs(gap) > 0.2)
                {
                    foreColor = Colors.Goldenrod;
                }
                else
                {
                    foreColor = Colors.Green;
                }
                if (isWN == true)
                {
                    logViewModel.ListLogMessagesWN.Add(new VerifyViewModelPPI.LogMessageWN { Message = msg, ForeColor = new System.Windows.Media.SolidColorBrush(foreColor) });
                    // The scroll lookup expects the list template's first child to be a Decorator
                    // that wraps a ScrollViewer, or the casts throw; the count check only skips a
                    // list that has not been templated yet.
                    if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(lstDataWN) > 0)
                    {
                        Decorator border = (Decorator)System.Windows.Media.VisualTreeHelper.GetChild(lstDataWN, 0);
                        ScrollViewer scrollViewer = (ScrollViewer)System.Windows.Media.VisualTreeHelper.GetChild(border, 0);
                        scrollViewer.ScrollToBottom();
                    }
                    this.lstDataWN.InvalidateVisual();
                }
                else
                {
                    logViewModel.ListLogMessagesSND.Add(new VerifyViewModelPPI.LogMessageSND { Message = msg, ForeColor = new System.Windows.Media.SolidColorBrush(foreColor) });
                    if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(lstDataSND) > 0)
                    {
                        Decorator border = (Decorator)System.Windows.Media.VisualTreeHelper.GetChild(lstDataSND, 0);
                        ScrollViewer scrollViewer = (ScrollViewer)System.Windows.Media.VisualTreeHelper.GetChild(border, 0);
                        scrollViewer.ScrollToBottom();
                    }
                    this.lstDataSND.InvalidateVisual();
                }
               
            });
        }

        /// <summary>
        /// Sets the white-noise level, forces a broadcast and waits until it has been sent. It then
        /// waits SlmIntegrationTime milliseconds before taking one reading, and returns that
        /// reading after adjustment.
        /// </summary>
        private double SetWNAmpliAndRead_db(int dB)
        {
            
            _myViewModel.IsVerify = true;
            _myViewModel.BlnBroadCastTestSent = false;
            
            _myViewModel.TestEnvWNoiseAmplitude_dB = dB;
            _myViewModel.ForceCalibrationBroadcast();
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Setting Pot0 and Pot1 to " + dB.ToString() + " dB ");
            do
            {
                MainWindow.DoEvents();

            } while (!_myViewModel.BlnBroadCastTestSent && _blnCancelLoop == false);

            Thread.Sleep((int)_myViewModel.SlmIntegrationTime);
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Delay Elapsed, measuring dB... ");
            double dbAssessment = 0;
            double dbNew = 0;
            double sum = 0;
            
            // The loop makes one pass with counter 0, so the value returned is that single
            // adjusted reading.
            for (int counter = 0; counter < 1; counter++)
            {
                dbAssessment = ReadCurrent_dB();
                double sommamento = 0.65;
                // Readings above 115 dB are raised further by 0.65 of the excess. Example: 118
                // becomes 118 + 3 × 0.65 = 119.95; a reading of 115 or below is unchanged.
                if (dbAssessment > 115)
                {
                    dbAssessment = dbAssessment + ((dbAssessment - 115) * sommamento);
                }
                // The adjusted reading, not the raw one, is plotted against the set level.
                AddDataToPlot(true, dbAssessment, dB);
                sum = sum + dbAssessment;
                if (counter != 0 && Math.Abs(dbAssessment - dbNew) >= 0.2)
                {
                    counter = 0;
                    sum = dbAssessment;
                }
                dbNew = dbAssessment;
                Thread.Sleep(1);
            }
            dbAssessment = sum / 1;
            string strmsg = "WN Expected " + dB.ToString() + "Db  -> read dB: " + ((dbAssessment).ToString("F1"));
            WNdBdiff[dB - 1] = (dbAssessment - (double)dB);
            txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = strmsg; });
            
            MainWindow.DoEvents();
            WriteToConsole("[SetWNAmpliAndRead_db] -------------> exiting " + strmsg + " dB");
            
            return dbAssessment;
        }

        /// <summary>
        /// Returns 0 at once if a cancel is pending, without changing any setting. Otherwise it
        /// switches to a 3000 Hz pulsed tone at the requested level with the environment white
        /// noise at 0. It then forces a broadcast, waits until it is sent, and waits again before
        /// taking one adjusted reading.
        /// </summary>
        private double SetSNDAmpliAndRead_db(int dB)
        {
            if (_blnCancelLoop == true) { return 0; }
            
            _myViewModel.IsVerify = true;
            this._myViewModel.TestEnvWNoiseAmplitude_dB = 0;
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.TestPulseEnabled = true;
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.TestSoundActiveInPulse = true;
            _myViewModel.TestSoundAmplitude_dB = dB;
            _myViewModel.ForceCalibrationBroadcast();
            WriteToConsole("\n\r[SetSNDAmpliAndRead_db] -------------> Calling MyViewModel_TestDataHasChanged(,) Setting Pot0 and Ampli 2 to " + dB.ToString() + " dB");
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting broadcast sent...");
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSent && _blnCancelLoop == false);
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting 3s...");
            // SlmIntegrationTime must be at least 2000 here: Thread.Sleep throws for negative
            // values other than -1, and exactly -1 waits forever.
            Thread.Sleep(_myViewModel.SlmIntegrationTime - 2000);
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting n identical results...");
            double dbAssessment = 0;
            double dbNew = 0;
            double sum = 0;
            for (int counter = 0; counter < 1; counter++)
            {
                dbAssessment = ReadCurrent_dB();
                double sommamento = 0.65;
                if (dbAssessment > 115)
                {
                    dbAssessment = dbAssessment + ((dbAssessment - 115) * sommamento);
                }
                // Same adjustment and plotting as the white-noise reading, on the tone chart.
                AddDataToPlot(false, dbAssessment, dB);
                sum = sum + dbAssessment;
                if (counter != 0 && Math.Abs(dbAssessment - dbNew) >= 0.1)
                {
                    counter = 0;
                    sum = dbAssessment;
                }
                dbNew = dbAssessment;
            }
            dbAssessment = sum / 1;
            string strmsg =  "SND Expected " + dB.ToString() + "dB  -> read dB: " + dbAssessment.ToString("F2") + "dB";
            SNDdBdiff[dB - 1] = (dbAssessment - (double)dB);
            txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = strmsg; });
            
            MainWindow.DoEvents();
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Exiting " + strmsg);
            return dbAssessment;
        }

        /// <summary>
        /// Opens the port with the same settings FindSLM probed with: 115200 baud, 8 data bits, no
        /// parity, one stop bit and no handshake. Open throws if the port is missing or busy, and
        /// nothing here catches that exception.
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
        /// Reads one frame of the form '[' value ';'. After the '[' it collects text until the last
        /// received character is ';', and returns 0 on cancel or when the text does not parse,
        /// because TryParse then leaves 0. Example: bytes '[72.4;' give 72.4.
        /// </summary>
        private double ReadCurrent_dB()
        {
            double db = 0;
            SerialDevice.DiscardInBuffer();
            // Waits with no timeout, pumping UI messages and dropping bytes until a '[' arrives
            // or the run is cancelled.
            do
            {
                MainWindow.DoEvents();
            } while (_blnCancelLoop == false && (SerialDevice.BytesToRead == 0 || Convert.ToChar(SerialDevice.ReadByte()) != '['));
            // Checked after the wait because that loop also exits on cancel; in that case no frame
            // is read.
            if (_blnCancelLoop == true) { return 0; }
            string data = string.Empty;


            WriteToConsole("[ReadCurrent_dB] Wait reply... ");
            long start = DateTime.Now.Ticks;
            // Read reply
            while ((DateTime.Now.Ticks - start) / TimeSpan.TicksPerMillisecond < 2000)
            {
                if (SerialDevice.BytesToRead > 0)
                {
                    data = data + SerialDevice.ReadExisting();
                    // The 2000 ms window restarts on each chunk, so it limits the silence between
                    // chunks, not the length of the whole frame.
                    start = DateTime.Now.Ticks;
                    if (data.Substring(data.Length - 1, 1) == ";")
                    {
                        break;
                    }
                }
                Thread.Sleep(10);
            }
            WriteToConsole("[ReadCurrent_Esp32 dB] >>>>>>>>>>>>>>>>>>>>>> Received: " + data);
            var s = data;
            if (s.Substring(s.Length-1) == ";") { s = s.Substring(0, s.Length - 1); }
            // InvariantCulture makes '.' the decimal separator whatever the regional settings; the
            // ';' is removed first because it is not part of the number.
            double.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out db);
            // Sets tbkReading directly, so this must run on the UI thread, as it does when called
            // from the click handler.
            tbkReading.Text = db.ToString("F2") + "dB";
            tbkReading.InvalidateVisual();
            MainWindow.DoEvents();
            return db;
        }

        private void WriteToConsole(string message)
        {
            // Each line is stamped to the millisecond so that the steps of a run can be timed from
            // the console.
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }

        /* Rumore Bianco e Sound Plot */
        public void ClearPlot(bool isWN, string strTitle = "dB")
        {
            // Resets one chart completely: points, annotations, axes and series are removed and
            // rebuilt, and the X position restarts at 0, so nothing from an earlier sweep carries
            // over. The Y axis spans 60..125 dB in 5 dB steps, covering levels 62..120, and the
            // top axis keyed NoAxis counts readings. The brown series draws expected levels and
            // the black one adjusted readings, each bound to a view model queue.
            if(isWN == true)
            {
                logViewModel.RealPointsWN.Clear();
                logViewModel.ExpectedPointsWN.Clear();
                logViewModel.VerWNdB.Annotations.Clear();
                logViewModel.VerWNdB.Axes.Clear();
                logViewModel.VerWNdB.Series.Clear();
                // The point limit is shared by both charts; AddDataToPlot keeps at most this many
                // points per series.
                logViewModel.IntMaxGraphPoints = 500;
                logViewModel.IntCurrentPositionWN = 0;
                logViewModel.VerWNdB.Axes.Add(
                        new LinearAxis
                        {
                            Key = "Yaxis",
                            Maximum = 125,
                            Minimum = 60,
                            AxisDistance = 1,
                            AxislineStyle = LineStyle.DashDot,
                            AxisTickToLabelDistance = 1,
                            MajorGridlineColor = OxyColors.LightGray,
                            MajorGridlineStyle = LineStyle.Dash,
                            FontSize = 10,
                            IntervalLength = 75,
                            MajorStep = 5,
                            AxisTitleDistance = 1,
                            Title = strTitle,
                            TitleFontSize = 12,
                            TitleFontWeight = 700,
                            IsZoomEnabled = true
                        });
                logViewModel.VerWNdB.Axes.Add(new LinearAxis
                {
                    Key = "NoAxis",
                    Position = AxisPosition.Top,
                    TickStyle = TickStyle.Inside,
                    TicklineColor = OxyColors.Black,
                    AxislineColor = OxyColors.Black,
                    FontSize = 8,
                    AxisTitleDistance = 0,
                    AxisDistance = 0,
                    AxisTickToLabelDistance = 0,
                    IsZoomEnabled = true
                });
                logViewModel.VerWNdB.Series.Add(
                    new LineSeries
                    {
                        StrokeThickness = 1,
                        MinimumSegmentLength = 2,
                        ItemsSource = logViewModel.ExpectedPointsWN,
                        YAxisKey = "Yaxis",
                        XAxisKey = "NoAxis",
                        MarkerType = MarkerType.Plus,
                        MarkerFill = OxyColors.Brown,
                        Color = OxyColors.Brown,
                        CanTrackerInterpolatePoints = false
                    });
                logViewModel.VerWNdB.Series.Add(
                    new LineSeries
                    {
                        StrokeThickness = 1,
                        MinimumSegmentLength = 2,
                        ItemsSource = logViewModel.RealPointsWN,
                        YAxisKey = "Yaxis",
                        XAxisKey = "NoAxis",
                        MarkerType = MarkerType.Plus,
                        MarkerFill = OxyColors.Black,
                        Color = OxyColors.Black,
                        CanTrackerInterpolatePoints = false
                    });
                // InvalidatePlot(true) makes OxyPlot read the queues again, so the cleared data
                // shows at once.
                logViewModel.VerWNdB.InvalidatePlot(true);
            }
            else 
            {
                logViewModel.RealPointsSND.Clear();
                logViewModel.ExpectedPointsSND.Clear();
                logViewModel.VerSNDdB.Annotations.Clear();
                logViewModel.VerSNDdB.Axes.Clear();
                logViewModel.VerSNDdB.Series.Clear();
                logViewModel.IntMaxGraphPoints = 500;
                logViewModel.IntCurrentPositionSND = 0;
                logViewModel.VerSNDdB.Axes.Add(
                        new LinearAxis
                        {
                            Key = "Yaxis",
                            Maximum = 125,
                            Minimum = 60,
                            AxisDistance = 1,
                            AxislineStyle = LineStyle.DashDot,
                            AxisTickToLabelDistance = 1,
                            MajorGridlineColor = OxyColors.LightGray,
                            MajorGridlineStyle = LineStyle.Dash,
                            FontSize = 10,
                            IntervalLength = 75,
                            MajorStep = 5,
                            AxisTitleDistance = 1,
                            Title = strTitle,
                            TitleFontSize = 12,
                            TitleFontWeight = 700,
                            IsZoomEnabled = true
                        });
                logViewModel.VerSNDdB.Axes.Add(new LinearAxis
                {
                    Key = "NoAxis",
                    Position = AxisPosition.Top,
                    TickStyle = TickStyle.Inside,
                    TicklineColor = OxyColors.Black,
                    AxislineColor = OxyColors.Black,
                    FontSize = 8,
                    AxisTitleDistance = 0,
                    AxisDistance = 0,
                    AxisTickToLabelDistance = 0,
                    IsZoomEnabled = true
                });
                logViewModel.VerSNDdB.Series.Add(
                    new LineSeries
                    {
                        StrokeThickness = 1,
                        MinimumSegmentLength = 2,
                        ItemsSource = logViewModel.ExpectedPointsSND,
                        YAxisKey = "Yaxis",
                        XAxisKey = "NoAxis",
                        Color = OxyColors.Brown,
                        MarkerType = MarkerType.Plus,
                        MarkerFill = OxyColors.Brown,
                        CanTrackerInterpolatePoints = false
                    });
                logViewModel.VerSNDdB.Series.Add(
                    new LineSeries
                    {
                        StrokeThickness = 1,
                        MinimumSegmentLength = 2,
                        ItemsSource = logViewModel.RealPointsSND,
                        YAxisKey = "Yaxis",
                        XAxisKey = "NoAxis",
                        Color = OxyColors.Black,
                        MarkerType = MarkerType.Plus,
                        MarkerFill = OxyColors.Black,
                        CanTrackerInterpolatePoints = false
                    });
                logViewModel.VerSNDdB.InvalidatePlot(true);
            }
            
        }

        /// <summary>
        /// Appends a measured and an expected point at the same X, the next reading index, then
        /// advances that index. At IntMaxGraphPoints the oldest pair leaves both queues together so
        /// they stay aligned. Example: with 500 points at X 0..499, adding X 500 removes X 0. A
        /// sweep of 59 levels stays far below that limit.
        /// </summary>
        public void AddDataToPlot(bool isWN, double realValue, double expectedValue)
        {
            double currPos;
            if(isWN == true)
            {
                currPos = logViewModel.IntCurrentPositionWN;
                if (logViewModel.RealPointsWN.Count >= logViewModel.IntMaxGraphPoints)
                {
                    logViewModel.RealPointsWN.Dequeue();
                    logViewModel.ExpectedPointsWN.Dequeue();
                }
                logViewModel.RealPointsWN.Enqueue(new OxyPlot.DataPoint(currPos, realValue));
                logViewModel.ExpectedPointsWN.Enqueue(new OxyPlot.DataPoint(currPos, expectedValue));
                logViewModel.IntCurrentPositionWN = logViewModel.IntCurrentPositionWN + 1;
                logViewModel.VerWNdB.InvalidatePlot(true);
            }
            else
            {
                currPos = logViewModel.IntCurrentPositionSND;
                if (logViewModel.RealPointsSND.Count >= logViewModel.IntMaxGraphPoints)
                {
                    logViewModel.RealPointsSND.Dequeue();
                    logViewModel.ExpectedPointsSND.Dequeue();
                }
                logViewModel.RealPointsSND.Enqueue(new OxyPlot.DataPoint(currPos, realValue));
                logViewModel.ExpectedPointsSND.Enqueue(new OxyPlot.DataPoint(currPos, expectedValue));
                logViewModel.IntCurrentPositionSND = logViewModel.IntCurrentPositionSND + 1;
                logViewModel.VerSNDdB.InvalidatePlot(true);
            }
            
        }

        /// <summary>
        /// Adds a labelled vertical line below the series at the X the next point will take;
        /// calling it before AddDataToPlot for the same level makes the line and the point
        /// coincide.
        /// </summary>
        public void AddAnnotationToPlot(bool isWN, string Testo)
        {
            LineAnnotation line;
            if (isWN == true)
            {
                line = new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    LineStyle = LineStyle.Solid,
                    StrokeThickness = 1,
                    Layer = AnnotationLayer.BelowSeries,
                    Color = OxyColors.LightGray,
                    TextColor = OxyColors.Red,
                    Text = Testo,
                    FontSize = 10,
                    X = (double)logViewModel.IntCurrentPositionWN
                };
                logViewModel.VerWNdB.Annotations.Add(line);
                logViewModel.VerWNdB.InvalidatePlot(true);
            }
            else
            {
                line = new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    LineStyle = LineStyle.Solid,
                    StrokeThickness = 1,
                    Layer = AnnotationLayer.BelowSeries,
                    Color = OxyColors.LightGray,
                    TextColor = OxyColors.Red,
                    Text = Testo,
                    FontSize = 10,
                    X = (double)logViewModel.IntCurrentPositionSND
                };
                logViewModel.VerSNDdB.Annotations.Add(line);
                logViewModel.VerSNDdB.InvalidatePlot(true);
            }
                
        }
    }
}
