/*
 * Runs a sound-output check of one chamber from a dialog window. A background scan finds the
 * serial port on which the meter sends frames. The VERIFY handler then steps white noise and then
 * a 3 kHz tone through every level from 62 to 120 dB, reading the meter after each step. Each
 * level goes through a set-and-read method that drives the cage through the main window's shared
 * view model, waits for its broadcast flag, reads the meter and stores read minus set at index dB
 * − 1. Each result then becomes a log line, a plot point pair and a coloured grid cell, and the
 * log lines are saved to a results file.
 */
using MahApps.Metro.Controls;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using StartlePPI.Classes;
using StartlePPI.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for AutoVerificationPPI.xaml
    /// </summary>
    public partial class AutoVerificationPPI : MetroWindow
    {
        /// <summary>
        /// Name of the port FindSLM matched. It stays empty when no port answered, and the VERIFY
        /// button is only made visible once it is set.
        /// </summary>
        string strPort = "";
        /// <summary>
        /// One field reused for every port object: FindSLM creates and disposes one per probed
        /// port, then OpenSLM creates the one that stays open for the whole run and is closed at
        /// its end.
        /// </summary>
        SerialPort SerialDevice;
        /// <summary>
        /// Set by the CANCEL or CLOSE click and cleared at the start of each run. It is checked
        /// before each level, in the broadcast wait loops and in ReadStable_dB.
        /// </summary>
        bool _blnCancelLoop = false;
        private ProgramInfoViewModel _myViewModel;
        /// <summary>
        /// Result cells, 59 columns by 2 rows: one column per level from 62 to 120, row 0 for white
        /// noise and row 1 for the 3 kHz tone.
        /// </summary>
        CellCollectionFC _cc = null;

        /// <summary>
        /// Static, so creating another window replaces the instance held here. It is also this
        /// window's DataContext, which the log lists and plots bind to.
        /// </summary>
        public static VerifyViewModelPPI logViewModel;
        /// <summary>
        /// Read minus set per level, stored at index dB − 1, so levels 62–120 fill indices 61–119
        /// of the 120 slots. E.g. set 80 and read 80.4 leaves 0.4 at index 79.
        /// </summary>
        public double[] WNdBdiff = new double[120];
        public double[] SNDdBdiff = new double[120];

        /// <summary>
        /// True once the cage confirmed a continuous tone. It skips the 4 s pause after each tone
        /// level and makes the run send a stop tone after the sweep.
        /// </summary>
        bool _sndContinuous = false;

        // Continuous-tone verification timing: CONT_SETTLE_MS waits for the tone to settle before
        // reading, CONT_MAX_READ_MS bounds the wait for a stable reading.
        const int CONT_SETTLE_MS = 1500;
        const int CONT_MAX_READ_MS = 20000;

        public AutoVerificationPPI()
        {
            InitializeComponent();
            // The queues and plot models are created once here. ClearPlot and AddDataToPlot only
            // empty and refill these same objects, which the plot series use as ItemsSource.
            logViewModel = new VerifyViewModelPPI()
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
            DataContext = logViewModel;
            txbMessageBar.Text = "";
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // 59 columns cover the levels 62 through 120 inclusive.
            _cc = new CellCollectionFC(59, 2);
            InitializeGrid();

            // The scan can block for about 2 s per port, so it runs on its own thread and reaches
            // the controls only through Dispatcher.Invoke.
            Thread thrStartVer = new Thread(FindSLM);
            thrStartVer.Start();
        }

        /// <summary>
        /// Rebuilds the grid from nothing, so a second call does not duplicate columns, rows or
        /// children. Cells are indexed [column, row] in the collection.
        /// </summary>
        private void InitializeGrid()
        {
            CellsGrid.Children.Clear();
            CellsGrid.ColumnDefinitions.Clear();
            CellsGrid.RowDefinitions.Clear();

            int columns = 59;
            for (int col = 0; col < columns; col++)
            {
                CellsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            }

            CellsGrid.RowDefinitions.Add(new RowDefinition());
            CellsGrid.RowDefinitions.Add(new RowDefinition());

            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    Grid.SetColumn(_cc.Cells[j, i], j);
                    Grid.SetRow(_cc.Cells[j, i], i);
                    CellsGrid.Children.Add(_cc.Cells[j, i]);
                }
            }
        }

        /// <summary>
        /// Probes each serial port, last name first, for meter output and stores the first match in
        /// strPort. When nothing matches, it only posts a message and leaves VERIFY hidden. It runs
        /// only from WindowLoaded, so the window must be reopened to scan again.
        /// </summary>
        private void FindSLM()
        {
            string[] ports = SerialPort.GetPortNames();
            strPort = "";

            foreach (string port in ports.Reverse())
            {
                txbMessageBar.Dispatcher.Invoke(() =>
                {
                    txbMessageBar.Text = "Searching Sound Level Meter on port " + port;
                });

                // Same 8N1 settings at 115200 baud as OpenSLM, with a shorter write timeout.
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
                 System.Threading.Thread.Sleep(10);
                 // Drops bytes that arrived before the port was opened, so the match only sees
                 // fresh output.
                 SerialDevice.DiscardInBuffer();
                 string strDevReceived = string.Empty;
                 long iTick = System.DateTime.Now.Ticks;
                 // The loop ends 2 s after the probe began, or once '[' and ';' have both appeared
                 // anywhere in the gathered text.
                 while ((System.DateTime.Now.Ticks - iTick) / TimeSpan.TicksPerMillisecond < 2000)
                 {
                     if (SerialDevice.BytesToRead > 0)
                     {
                         strDevReceived += SerialDevice.ReadExisting();
                         if (strDevReceived.Contains('[') && strDevReceived.Contains(';'))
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
                    // A failure to open or read this port skips it. The object is still closed and
                    // then disposed below.
                    if (SerialDevice.IsOpen)
                        SerialDevice.Close();
                }
                SerialDevice.Dispose();
                // The first matching port ends the scan; later names are not probed.
                if (strPort != string.Empty)
                    break;
            }

            if (strPort == string.Empty)
            {
                txbMessageBar.Dispatcher.Invoke(() =>
                {
                    txbMessageBar.Text = "Sound level Meter not found. Please connect the device and retry.";
                });
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                BtnVerify.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// One handler serves three button texts. CANCEL, shown during a run, only raises the
        /// cancel flag and leaves the window open. CLOSE also sets DialogResult, which closes a
        /// window shown with ShowDialog. Any other text, which is EXIT after a completed run,
        /// prints the results first.
        /// </summary>
        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button btnSender = (System.Windows.Controls.Button)sender;
            if ((string)btnSender.Content == "CANCEL")
            {
                _blnCancelLoop = true;
                e.Handled = false;
            }
            else if ((string)btnSender.Content == "CLOSE")
            {
                _blnCancelLoop = true;
                e.Handled = true;
                this.DialogResult = true;
            }
            else
            {
                // _myViewModel is set only by BtnVerify_Click, and the EXIT text only appears
                // after that handler has finished, so it is set by the time this runs.
                PrintResultValuesToConsole();
                this.DialogResult = true;
            }
        }

        /// <summary>
        /// Writes both deviation arrays to the console, labelling each entry with index + 1, the
        /// inverse of the dB − 1 storage.
        /// </summary>
        private void PrintResultValuesToConsole()
        {
            // WN
            WriteToConsole("WN Result values for cage SN " + _myViewModel.SerialNumberCage1);

            for (int index = 61; index < 120; index ++)
            {
                WriteToConsole("WN dB " + (index + 1).ToString() + " Diff: " + WNdBdiff[index]);
            }

            // SND
            WriteToConsole("SND Result values for cage SN " + _myViewModel.SerialNumberCage1);
           
            for (int index = 61; index < 120; index++)
            {
                WriteToConsole("SND dB " + (index + 1).ToString() + " Diff: " + SNDdBdiff[index]);
            }
        }


        /// <summary>
        /// Runs the whole verification synchronously on the UI thread in this order: reset, open
        /// the meter, silence the cage, the white-noise sweep, the tone sweep, restore the cage
        /// settings, close the port and save. Because it holds the UI thread, a CANCEL click is
        /// handled only while it calls MainWindow.DoEvents, and the flag takes effect at the next
        /// check.
        /// </summary>
        private void BtnVerify_Click(object sender, RoutedEventArgs e)
        {
            logViewModel.ListLogMessagesSND.Clear();
            logViewModel.ListLogMessagesWN.Clear();
            _cc.ClearCellCollection();
            // Clears slots 61–119 (levels 62–120). A cancelled run then leaves zeros, not the
            // previous run's values, for the levels it never reached.
            for (int idx = 62; idx <= 120; idx++)
            {
                WNdBdiff[idx - 1] = 0;
                SNDdBdiff[idx - 1] = 0;
            }
            _blnCancelLoop = false;

            // The handler is already on the UI thread, so these Invoke calls run their lambdas at
            // once.
            Application.Current.Dispatcher.Invoke(() =>
            {
                BtnVerify.Visibility = Visibility.Collapsed;
            });
            Application.Current.Dispatcher.Invoke(() =>
            {
                BtnCloseCancel.Content = "CANCEL";
            });

            // All cage settings live on the main window's shared view model. Every Test* property
            // written here and in the set-and-read methods goes through it.
            _myViewModel = MainWindow.myViewModel;
            _myViewModel = MainWindow.myViewModel;

            _myViewModel.IsVerify = true;
            _myViewModel.TestEnvWNoiseActive_dB = true;

            // Open SLM
            OpenSLM(this.strPort);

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
            // The sent flag is cleared before the broadcast is forced. The loop below spins until
            // the flag is true again or the run is cancelled.
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.ForceCalibrationBroadcast();

            do
            {
                // This wait has no time limit.
                MainWindow.DoEvents();
            } while (_myViewModel.BlnBroadCastTestSent == false && _blnCancelLoop == false);

 
            double fltdB = 0;

            // Me aseguro de que idle en TODAS las salidas - eliminando cualquier test previo que pudiera sonar y enmascarar las medidas
            StartSLM();
            ReadSLMConfig();

            // Marks the start of a 60 s window. Both sweeps call StartSLM again before a level
            // once the window has passed.
            DateTime tTimer = DateTime.UtcNow;

            // BeginInvoke only queues the tab switch. It runs when the dispatcher next processes
            // its queue.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                tabVerification.SelectedIndex = 0;
            }));

            //
            // dB WN
            //

            // LIMPIO EL PLOT
            ClearPlot(true,"White noise dB");
            // Starts with both noise pot calibrations at zero. The per-level amplitude is set
            // through TestEnvWNoiseAmplitude_dB in SetWNAmpliAndRead_db.
            _myViewModel.TestEnvWNoiseAmplitudePot1Cal = 0;
            _myViewModel.TestEnvWNoiseAmplitudePot0Cal = 0;
            _myViewModel.TestEnvWNoiseActive = true;

            // 59 levels from 62 to 120 inclusive. A cancel leaves the remaining levels unmeasured,
            // with their array slots and cells still cleared.
            for (int intdB = 62; intdB <= 120; intdB++)
            {
                // tTimer carries over from this sweep into the tone sweep.
                if ((DateTime.UtcNow - tTimer).TotalSeconds > 60)
                {
                    StartSLM();
                    tTimer = DateTime.UtcNow;
                }

                // Checked after the timer, so a cancel still stops before a new level is set.
                if (_blnCancelLoop)
                    break;

                // Added before the reading, so its X equals the counter value the level's first
                // plot point will get.
                AddAnnotationToPlot(true,intdB.ToString());

                fltdB = SetWNAmpliAndRead_db(intdB);
                // E.g. set 90 and read 89.35 stores −0.65 in WNdBdiff[89].
                WNdBdiff[intdB - 1] = fltdB - intdB;

                string strmsg = "WN Set " + intdB.ToString() + " dB, read " + fltdB.ToString("F2") + " dB  - Difference = " + ((fltdB - intdB).ToString("F2"));
                WriteToConsole("[BtnVerify_Click] " + strmsg);

                this.txbMessageBar.Dispatcher.Invoke(() =>
                {
                    txbMessageBar.Text = strmsg;
                });
               
                double gap = fltdB - intdB;

              
                // gap keeps its sign in the log text; only its size sets the colour.
                AddToLog(true,strmsg, gap);

                System.Windows.Media.Brush clrText = System.Windows.Media.Brushes.Green;
                if (Math.Abs(gap) > 1)
                    clrText = System.Windows.Media.Brushes.Red;
                else if (Math.Abs(gap) > 0.2)
                {
                    clrText = System.Windows.Media.Brushes.Goldenrod;
                }
                // The cell colour is a green→yellow→red ramp over |gap| from 0 to 1 dB. E.g. 0.1
                // dB gives RGB (51, 255, 0), 0.6 dB gives (255, 204, 0), and 1 dB or more gives
                // pure red.
                clrText = new SolidColorBrush(HeatMapColor(Math.Abs(gap), 0, 1));
                // Row 0 holds the white-noise results.
                _cc.ChangeToSnakeStyle(intdB, 0, clrText, gap.ToString("F2"));
                MainWindow.DoEvents();
            }

            // Switches the noise off and zeroes its calibration, and sends that before the tone
            // sweep, so the noise cannot add to the 3 kHz readings.
            _myViewModel.TestEnvWNoiseActive = false;
            _myViewModel.TestEnvWNoiseAmplitudePot1Cal = 0;
            _myViewModel.TestEnvWNoiseAmplitudePot0Cal = 0;
            _myViewModel.TestEnvWNoiseActive_dB = false;
            _myViewModel.ForceCalibrationBroadcast();
            do
            {
                MainWindow.DoEvents();
            } while (_myViewModel.BlnBroadCastTestSent == false && _blnCancelLoop == false);
            WriteToConsole("");

            Dispatcher.BeginInvoke(new Action(() =>
            {
                tabVerification.SelectedIndex = 1;
            }));

            //
            // dB 3Kz
            //
            ClearPlot(false,"3kHz Sound dB");
            for (int intdB = 62; intdB <= 120; intdB++)
            {
                if ((DateTime.UtcNow - tTimer).TotalSeconds > 60)
                {
                    StartSLM();
                    tTimer = DateTime.UtcNow;
                }

                if (_blnCancelLoop)
                    break;

                AddAnnotationToPlot(false, intdB.ToString());

                // Tries the continuous tone first and falls back to the pulsed tone. It returns 0
                // when cancelled before starting.
                fltdB = SetSNDAmpliAndRead_db(intdB);
                SNDdBdiff[intdB - 1] = fltdB - intdB;

                string strmsg = "SND Set " + intdB.ToString() + " dB read " + fltdB.ToString("F2") + " dB  - Difference = " + ((fltdB - intdB).ToString("F2"));
                WriteToConsole("[BtnVerify_Click] " + strmsg);

                this.txbMessageBar.Dispatcher.Invoke(() =>
                {
                    txbMessageBar.Text = strmsg;
                });

                double gap = fltdB - intdB;
                AddToLog(false,strmsg, gap);
                MainWindow.DoEvents();

                System.Windows.Media.Brush clrText = System.Windows.Media.Brushes.Green;
                if (Math.Abs(gap) > 1)
                    clrText = System.Windows.Media.Brushes.Red;
                else if (Math.Abs(gap) > 0.2)
                {
                    clrText = System.Windows.Media.Brushes.Goldenrod;
                }
                clrText = new SolidColorBrush(HeatMapColor(Math.Abs(gap), 0, 1));
                // Row 1 holds the tone results.
                _cc.ChangeToSnakeStyle(intdB, 1, clrText, gap.ToString("F2"));
                if (_sndContinuous == false)
                    System.Threading.Thread.Sleep(4000); // legacy pulsed tone needs time to settle
            }

            // End of the SND loop: drain the possible continuous tone / measurement session.
            if (_sndContinuous)
            {
                // Sent once after the sweep, with mode 0 and both pots at 0, and only when the
                // last level used the continuous tone.
                SendContinuousTone(0, 0, 0);
                _sndContinuous = false;
            }

            // Returns the pulsed-tone settings to idle, with the frequency back at 3000, and
            // leaves verify mode.
            _myViewModel.TestSoundAmplitudePot1Cal = 0;
            _myViewModel.TestSoundActiveInPulse = false;
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.TestPulseEnabled = false;
            _myViewModel.TestSoundAmplitudePot0Cal = 0;

            _myViewModel.IsVerify = false;

            StopSLM();
            SerialDevice.Close();

            // Also runs after a cancel, so the file then holds only the levels that were reached.
            SaveVerificationResults();

            Application.Current.Dispatcher.Invoke(() =>
            {
                BtnVerify.Visibility = Visibility.Visible;
            });

            // A cancelled run goes back to CLOSE. A completed run shows EXIT, whose click prints
            // the arrays before closing.
            if (_blnCancelLoop)
            {
                this.txbMessageBar.Dispatcher.Invoke(() =>
                {
                    txbMessageBar.Text =  "Canceled by user";
                });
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
            System.Threading.Thread.Sleep(100);


        }

        /// <summary>
        /// Writes a header and every log line from both lists to a file named after the cage serial
        /// number plus a fixed suffix, in LastCalibrationFolder. File.WriteAllText replaces any
        /// earlier file for the same serial.
        /// </summary>
        private void SaveVerificationResults()
        {
            StringBuilder result = new StringBuilder();

            // Encabezado
            string serialNumber = _myViewModel.SerialNumberCage1;
            result.AppendLine("SERIAL NUMBER: " + serialNumber);
            result.AppendLine("DATE: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            result.AppendLine("");

            // WHITE NOISE
            result.AppendLine("WHITE NOISE");
            // The lines come from the ListBox items, which mirror the bound log collections. The
            // cast matches the LogMessageWN items that AddToLog adds.
            foreach (VerifyViewModelPPI.LogMessageWN msg in lstDataWN.Items)
            {
                result.AppendLine(msg.Message);
            }

            result.AppendLine("");

            // SOUND AT 3kHz
            result.AppendLine("SOUND AT 3kHz");
            foreach (VerifyViewModelPPI.LogMessageSND msg in lstDataSND.Items)
            {
                result.AppendLine(msg.Message);
            }

            // Guardar en archivo, sobrescribiendo si existe
            string currentESP32 = "ESP32";
            string filePath = FilePath.LastCalibrationFolder + "\\" + serialNumber + "_" + currentESP32 + ".ver";
            File.WriteAllText(filePath, result.ToString());
            result.Clear();

        }

        /// <summary>
        /// Maps value onto a ramp from min to max: position 0 is green, 0.5 is yellow and 1 is red.
        /// Red rises over the first half, then green falls over the second. A position above max is
        /// clamped to max, which is 1 for the calls here. Callers pass |gap|, so the position never
        /// drops below zero, which Convert.ToByte would reject.
        /// </summary>
        public System.Windows.Media.Color HeatMapColor(double value, double min, double max)
        {
            const byte alpha = 255;
            byte red, green, blue;
            var position = (value - min) / (max - min);
            if (position > max)
                position = max;

            if (position < 0.5)
            {
                red = Convert.ToByte(255 * position * 2);
                green = 255;
                blue = 0;
            }
            else
            {
                red = 255;
                green = Convert.ToByte(255 * (1 - position) * 2);
                blue = 0;
            }
            return System.Windows.Media.Color.FromArgb(alpha, red, green, blue);
        }

        /// <summary>
        /// Queues the append on the dispatcher and returns at once. The line appears when the
        /// dispatcher next runs queued work. The text colour uses tighter bounds than the grid:
        /// above 0.5 dB red, above 0.2 goldenrod, otherwise green. E.g. a gap of −0.3 is goldenrod
        /// and 0.6 is red.
        /// </summary>
        private void AddToLog(bool isWN,string msg, double gap)
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                
                System.Windows.Media.Color theColor = new System.Windows.Media.Color();

                if (Math.Abs(gap) > 0.5)
                    theColor = System.Windows.Media.Colors.Red;
                else if (Math.Abs(gap) > 0.2)
                    theColor = System.Windows.Media.Colors.Goldenrod;
                else
                    theColor = System.Windows.Media.Colors.Green;


                if(isWN)
                {
                    logViewModel.ListLogMessagesWN.Add(new VerifyViewModelPPI.LogMessageWN { Message = msg, ForeColor = new SolidColorBrush(theColor) });

                    // The ListBox's first visual child is taken as a Decorator wrapping its
                    // ScrollViewer. Before the template is applied the count is 0, so scrolling is
                    // skipped.
                    if (VisualTreeHelper.GetChildrenCount(lstDataWN) > 0)
                    {
                        Object border = VisualTreeHelper.GetChild(lstDataWN, 0);
                        var scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border as Decorator, 0);
                        scrollViewer.ScrollToBottom();
                    }
           
                lstDataWN.InvalidateVisual();
                } else
                {
                    logViewModel.ListLogMessagesSND.Add(new VerifyViewModelPPI.LogMessageSND { Message = msg, ForeColor = new SolidColorBrush(theColor) });

                    if (VisualTreeHelper.GetChildrenCount(lstDataSND) > 0)
                    {
                        Object border = VisualTreeHelper.GetChild(lstDataSND, 0);
                        var scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border as Decorator, 0);
                        scrollViewer.ScrollToBottom();
                    }

                    
                    lstDataSND.InvalidateVisual();
              
                }

            });

        }


        /// <summary>
        /// Sets the white-noise level, waits for the cage to confirm the broadcast, then sleeps
        /// SlmIntegrationTime milliseconds before reading, so the meter integrates over the new
        /// level. It returns the reading and also stores its deviation in WNdBdiff, which the
        /// caller then writes again with the same value.
        /// </summary>
        private double SetWNAmpliAndRead_db(int dB)
        {
            _myViewModel.IsVerify = true;
            _myViewModel.BlnBroadCastTestSent = false;

            /* SET POT 1 - 0*/
            _myViewModel.TestEnvWNoiseAmplitude_dB = dB;
            _myViewModel.ForceCalibrationBroadcast();
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Setting Pot0 and Pot1 to " + dB.ToString() + " dB ");

            // Wait untill broadcast is sent and pots are set, and also then a little while

            do
            {
                // This wait also ends on cancel, in which case the meter is read without a
                // confirmed broadcast.
                MainWindow.DoEvents();
            } while(_myViewModel.BlnBroadCastTestSent == false && this._blnCancelLoop == false);

            System.Threading.Thread.Sleep(_myViewModel.SlmIntegrationTime);
         
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Delay Elapsed, measuring dB... ");

            // Read n-times and check consistency of values
            double lastReading = 0, prevReading = 0, sumdB = 0;
            // With a count of 1 the loop reads once and the comparison branch never runs. With a
            // larger count, a reading 0.2 dB or more away from the previous one restarts the sum
            // from that reading. E.g. with a count of 3, readings 80.0, 80.5, 80.6 and 80.5
            // restart at 80.5, then sum to 241.6, giving 241.6 / 3 = 80.53.
            int numberOfVerifications = 1;
            for (int index = 0; index < numberOfVerifications; index++)
            {
                lastReading = this.ReadCurrent_dB();
                AddDataToPlot(true,lastReading, dB);
                sumdB += lastReading;

                if (index != 0)
                {
                    // Last reading is too different from the first one? reset all and start again.
                    double gap = Math.Abs(lastReading - prevReading);
                    if (gap >= 0.2)
                    {
                        index = 0;
                        sumdB = lastReading;
                    }

                }
                prevReading = lastReading;
                System.Threading.Thread.Sleep(1);
            }

            lastReading = sumdB / numberOfVerifications;

            // PRINT result in messagebar
            string strmsg = "WN Expected " + dB + "Db  -> read dB: " + lastReading.ToString("F1");
            WNdBdiff[dB-1] = lastReading - dB;

            this.txbMessageBar.Dispatcher.Invoke(() =>
            {
                txbMessageBar.Text = strmsg;
            });

            MainWindow.DoEvents();

            WriteToConsole("[SetWNAmpliAndRead_db] -------------> exiting " + strmsg + " dB");
            return lastReading;
        }

        /// <summary>
        /// Sends a continuous tone of the given mode to the cages and waits up to 8s for its confirmation.
        /// Returns true once the confirmation has arrived.
        /// </summary>
        private bool SendContinuousTone(byte toneMode, int pot0, int pot1)
        {
            // Returns false at once when no owning MainWindow exists or PrepareContinuousSound
            // refuses the tone, and the caller then uses the pulsed tone. Otherwise it polls
            // BlnBroadCastTestSentFC every 5 ms for up to 8 s.
            MainWindow mw = this.Owner as MainWindow;
            if (mw == null || !mw.PrepareContinuousSound(1, toneMode, (byte)pot0, (byte)pot1, 3000, 0, 0, 0))
                return false;

            DateTime tStart = DateTime.UtcNow;
            do
            {
                MainWindow.DoEvents();
                System.Threading.Thread.Sleep(5);
                if (_myViewModel.BlnBroadCastTestSentFC)
                    break;
            } while ((DateTime.UtcNow - tStart).TotalMilliseconds < 8000);
            return _myViewModel.BlnBroadCastTestSentFC;
        }

        /// <summary>
        /// Reads the meter continuously until 3 readings agree (span <= 0.5 dB) or CONT_MAX_READ_MS
        /// elapses. onReading draws every attempt on the live plot.
        /// </summary>
        private double ReadStable_dB(out bool stable, Action<double> onReading = null)
        {
            stable = false;
            List<double> lastReadings = new List<double>();
            DateTime t0 = DateTime.UtcNow;
            while (!_blnCancelLoop && (DateTime.UtcNow - t0).TotalMilliseconds < CONT_MAX_READ_MS)
            {
                double v = ReadCurrent_dB();
                // ReadCurrent_dB returns 0 for a frame it could not parse, so a 0 is neither
                // plotted nor counted.
                if (v != 0)
                {
                    if (onReading != null)
                        onReading(v);
                    lastReadings.Add(v);
                    // Keeps a sliding window of the last 3 readings. E.g. 85.1, 85.9, 85.4 spans
                    // 0.8 and reading continues. Adding 85.5 gives 85.9, 85.4, 85.5, which spans
                    // 0.5, so it is stable with an average of 85.6.
                    if (lastReadings.Count > 3)
                        lastReadings.RemoveAt(0);
                    if (lastReadings.Count == 3 && lastReadings.Max() - lastReadings.Min() <= 0.5)
                    {
                        stable = true;
                        break;
                    }
                }
            }
            // On timeout or cancel, returns the average of up to the last 3 readings with stable
            // false, or 0 when no reading was valid.
            return lastReadings.Count > 0 ? lastReadings.Average() : 0;
        }

        /// <summary>
        /// Measures one tone level. It first tries the continuous-tone command and, when that is
        /// not confirmed, uses the pulsed tone driven through view-model properties. Both paths
        /// store the deviation in SNDdBdiff and return the reading.
        /// </summary>
        private double SetSNDAmpliAndRead_db(int dB)
        {
            if (_blnCancelLoop)
                return 0;

            // ESP32 agents use the continuous pure tone (no 300ms ON/OFF pulse pattern).
            if (SendContinuousTone((byte)dB, 0, 0))
            {
                _sndContinuous = true;
                WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Continuous tone at " + dB + " dB, waiting a stable reading...");
                // Let the tone settle before reading.
                System.Threading.Thread.Sleep(CONT_SETTLE_MS);

                bool cstable;
                // Every attempt is plotted against the set level, so one level can add several
                // plot points.
                double g_db = ReadStable_dB(out cstable, x => AddDataToPlot(false, x, dB));
                string strmsgCont = "SND Expected " + dB + "dB  -> read dB: " + g_db.ToString("F2") + "dB" + (cstable ? "" : " (not stable)");
                // Stored even when the reading never settled; the message then ends with "(not
                // stable)".
                SNDdBdiff[dB - 1] = g_db - dB;

                this.txbMessageBar.Dispatcher.Invoke(() =>
                {
                    txbMessageBar.Text = strmsgCont;
                });
                MainWindow.DoEvents();
                WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Exiting " + strmsgCont);
                return g_db;
            }

            // Agents that don't handle the continuous command: keep the legacy pulsed tone.
            _sndContinuous = false;
            _myViewModel.IsVerify = true;
            // Zeroes the noise level and enables the 3 kHz pulse at the requested level, then
            // broadcasts and waits for the sent flag as the noise path does.
            _myViewModel.TestEnvWNoiseAmplitude_dB = 0;
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.TestPulseEnabled = true;
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.TestSoundActiveInPulse = true;
            _myViewModel.TestSoundAmplitude_dB = dB;

            _myViewModel.ForceCalibrationBroadcast();
            WriteToConsole("\n\r[SetSNDAmpliAndRead_db] -------------> Calling MyViewModel_TestDataHasChanged(,) Setting Pot0 and Ampli 2 to " + dB.ToString() + " dB");

            // Wait until broadcast is sent completing a pules 300ms
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting broadcast sent...");
            do
            {
                MainWindow.DoEvents();
            } while (_myViewModel.BlnBroadCastTestSent == false && this._blnCancelLoop == false);

            // SlmIntegrationTime must be at least 2000 here, because Thread.Sleep throws for
            // negative values other than −1.
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting 3s...");
            // Minus 2 seconds because the calibration command is longer than a normal command, and also the Pulse train
            System.Threading.Thread.Sleep(_myViewModel.SlmIntegrationTime - 2000);

            // Wait until two results are identical
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting n identical results...");
            double lastReading = 0, prevReading = 0, sumdB = 0;
            // Same loop as the noise path, with a 0.1 dB restart threshold if the count is raised,
            // and no pause between reads.
            int numberOfVerifications = 1;
            for (int index = 0; index < numberOfVerifications; index++)
            {
                lastReading = this.ReadCurrent_dB();
                AddDataToPlot(false,lastReading, dB);
                sumdB += lastReading;

                if (index != 0)
                {
                    // Last reading is too different from the first one? reset all and start again.
                    double gap = Math.Abs(lastReading - prevReading);
                    if (gap >= 0.1)
                    {
                        index = 0;
                        sumdB = lastReading;
                    }

                }
                prevReading = lastReading;
            }

            lastReading = sumdB / numberOfVerifications;


            // PRINT result in messagebar
            string strmsg = "SND Expected " + dB + "dB  -> read dB: " + lastReading.ToString("F2") + "dB";
            SNDdBdiff[dB - 1] = lastReading - dB;

            this.txbMessageBar.Dispatcher.Invoke(() =>
            {
                txbMessageBar.Text = strmsg;
            });

            MainWindow.DoEvents();
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Exiting " + strmsg);
            return lastReading;

        }

        /// <summary>
        /// Reopens the port that FindSLM matched, with the probe's serial settings and a 1 s write
        /// timeout. It stays open through both sweeps until BtnVerify_Click closes it.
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
        /// Reads the current dB value from the sound level meter.
        /// </summary>
        /// <returns></returns>
        private double ReadCurrent_dB()
        {
            double dbValue = 0;
            // Drops stale bytes, so the reading comes from a frame that starts after this call.
            SerialDevice.DiscardInBuffer();

            // ESPERO ECUALIZACION: Hasta que no recibe "[" no comienzo la lectura.
            while (true)
            {
                // This wait has no timeout: it returns once a '[' byte arrives or the run is
                // cancelled. A read error reopens the port if it is closed, and the wait goes on.
                try
                {
                    if (SerialDevice.BytesToRead != 0)
                        if (Convert.ToChar(SerialDevice.ReadByte()) == '[')
                            break;
                }
                catch
                {
                    if (!SerialDevice.IsOpen)
                        SerialDevice.Open();
                }
                // Lets a CANCEL click through while waiting; a cancel returns 0 as for an unparsed frame.
                MainWindow.DoEvents();
                if (_blnCancelLoop)
                    return 0;
            }


            string strDevReceived = string.Empty;
            long iTick = System.DateTime.Now.Ticks;

            // After the '[', text is gathered until it ends with a newline, or until 2 s pass
            // without new bytes.
            while ((System.DateTime.Now.Ticks - iTick) / TimeSpan.TicksPerMillisecond < 2000)
            {
                if (!SerialDevice.IsOpen)
                    SerialDevice.Open();
                if (SerialDevice.BytesToRead > 0)
                {
                    strDevReceived += SerialDevice.ReadExisting();
                    iTick = System.DateTime.Now.Ticks;
					// ESP32 keepalive heartbeats (";...;\n") may also arrive on a USB-CDC port —
					// only a full ";db;db;db;db;" frame is a valid loudness reading.
					if (strDevReceived.EndsWith("\n"))
                        break;
                }
                System.Threading.Thread.Sleep(10);
            }

            // Use the LAST complete frame: heartbeats or OK-echoes may precede the real reading.
            int startIdx = strDevReceived.LastIndexOf('[');
            string allValues = startIdx >= 0 ? strDevReceived.Substring(startIdx + 1) : strDevReceived;
            // The '[' that ended the wait was already consumed. When no later '[' arrives, the
            // text is used from its start up to the first ']'. E.g. "72.35;72.1;71.9;72.0]\n"
            // becomes "72.35;72.1;71.9;72.0".
            int endIdx = allValues.IndexOf(']');
            if (endIdx >= 0)
                allValues = allValues.Substring(0, endIdx);
            string stringValues = allValues.Trim();

			string[] dev_values = stringValues.Split(';');
			// Exactly four ';'-separated fields count as a reading. The first field is the level,
			// parsed with invariant culture so '.' is the decimal mark. Any other shape, or a
			// failed parse, leaves 0.
			if (dev_values.Length == 4)
			{
				WriteToConsole("                                                                [ReadESP32_dB] received: " + stringValues);
				double.TryParse(dev_values[0].Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out dbValue);
			}
			else
			{
				WriteToConsole("                                                                [ReadESP32_dB] Error, received: " + strDevReceived);
			}

			// Writes the control directly, so this must run on the UI thread, as it does when
			// called from BtnVerify_Click.
			tbkReading.Text = dbValue.ToString("F2") + "dB";
            tbkReading.InvalidateVisual();
            MainWindow.DoEvents();
            return dbValue;
        }

        private void WriteToConsole(string message)
        {
            Console.WriteLine(System.DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }

        /// <summary>
        /// Clear graph series first.
        /// </summary>
        public void ClearPlot(bool isWN, string strTitle = "dB")
        {
            // Rebuilds one plot from nothing. It empties the two point queues, annotations, axes
            // and series, and resets the X counter. It then adds a 60–125 dB left axis keyed
            // "Yaxis", a bottom counter axis keyed "NoAxis", and two series bound to the queues:
            // expected in brown, measured in black. AddDataToPlot fills these same queue objects,
            // so they must not be replaced.
            if (isWN)
            {
                // Limpiar la colección de puntos
                logViewModel.RealPointsWN.Clear();
                logViewModel.ExpectedPointsWN.Clear();

                // Limpiar las series de datos
                // Limpiar anotaciones
                logViewModel.VerWNdB.Annotations.Clear();
                logViewModel.VerWNdB.Axes.Clear();
                logViewModel.VerWNdB.Series.Clear();

                // Set Max y Current Graph points
                logViewModel.IntMaxGraphPoints = 1000;
                logViewModel.IntCurrentPositionWN = 0;

                // Set Axis

                logViewModel.VerWNdB.Axes.Add(new OxyPlot.Axes.LinearAxis
                {
                    Key = "Yaxis",
                    Maximum = 125,
                    Minimum = 60, //Low_range
                    AxisDistance = 1,
                    AxislineStyle = OxyPlot.LineStyle.LongDash,
                    AxisTickToLabelDistance = 1,
                    MajorGridlineColor = OxyPlot.OxyColors.LightGray,
                    MajorGridlineStyle = OxyPlot.LineStyle.Dot,
                    FontSize = 10,
                    IntervalLength = 75,
                    MajorStep = 5,
                    AxisTitleDistance = 1,
                    Title = strTitle,
                    TitleFontSize = 12,
                    TitleFontWeight = OxyPlot.FontWeights.Bold,
                    IsZoomEnabled = true

                });

                logViewModel.VerWNdB.Axes.Add(new OxyPlot.Axes.LinearAxis
                {
                    Key = "NoAxis",
                    Position = OxyPlot.Axes.AxisPosition.Bottom,
                    TickStyle = OxyPlot.Axes.TickStyle.Inside,
                    TicklineColor = OxyPlot.OxyColors.Black,
                    AxislineColor = OxyPlot.OxyColors.Black,
                    FontSize = 8,
                    AxisTitleDistance = 0,
                    AxisDistance = 0,
                    AxisTickToLabelDistance = 0,
                    IsZoomEnabled = true
                });


                logViewModel.VerWNdB.Series.Add(new OxyPlot.Series.LineSeries
                {
                    StrokeThickness = 1,
                    MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.ExpectedPointsWN,
                    YAxisKey = "Yaxis",
                    XAxisKey = "NoAxis",
                    MarkerType = OxyPlot.MarkerType.Circle,
                    MarkerFill = OxyPlot.OxyColors.Brown,
                    Color = OxyPlot.OxyColors.Brown,
                    CanTrackerInterpolatePoints = false

                });
                logViewModel.VerWNdB.Series.Add(new OxyPlot.Series.LineSeries
                {
                    StrokeThickness = 1,
                    MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.RealPointsWN,
                    YAxisKey = "Yaxis",
                    XAxisKey = "NoAxis",
                    MarkerType = OxyPlot.MarkerType.Circle,
                    MarkerFill = OxyPlot.OxyColors.Black,
                    Color = OxyPlot.OxyColors.Black,
                    CanTrackerInterpolatePoints = false

                });
                logViewModel.VerWNdB.InvalidatePlot(true);



            }
            else
            {

                // Limpiar la colección de puntos
                logViewModel.RealPointsSND.Clear();
                logViewModel.ExpectedPointsSND.Clear();

                // Limpiar las series de datos
                // Limpiar anotaciones
                logViewModel.VerSNDdB.Annotations.Clear();
                logViewModel.VerSNDdB.Axes.Clear();
                logViewModel.VerSNDdB.Series.Clear();

                // Set Max y Current Graph points
                logViewModel.IntMaxGraphPoints = 1000;
                logViewModel.IntCurrentPositionSND = 0;

                // Set Axis
                logViewModel.VerSNDdB.Axes.Add(new OxyPlot.Axes.LinearAxis
                {
                    Key = "Yaxis",
                    Maximum = 125,
                    Minimum = 60, //Low_range
                    AxisDistance = 1,
                    AxislineStyle = OxyPlot.LineStyle.LongDash,
                    AxisTickToLabelDistance = 1,
                    MajorGridlineColor = OxyPlot.OxyColors.LightGray,
                    MajorGridlineStyle = OxyPlot.LineStyle.Dot,
                    FontSize = 10,
                    IntervalLength = 75,
                    MajorStep = 5,
                    AxisTitleDistance = 1,
                    Title = strTitle,
                    TitleFontSize = 12,
                    TitleFontWeight = OxyPlot.FontWeights.Bold,
                    IsZoomEnabled = true

                });

                logViewModel.VerSNDdB.Axes.Add(new OxyPlot.Axes.LinearAxis
                {
                    Key = "NoAxis",
                    Position = OxyPlot.Axes.AxisPosition.Bottom,
                    TickStyle = OxyPlot.Axes.TickStyle.Inside,
                    TicklineColor = OxyPlot.OxyColors.Black,
                    AxislineColor = OxyPlot.OxyColors.Black,
                    FontSize = 8,
                    AxisTitleDistance = 0,
                    AxisDistance = 0,
                    AxisTickToLabelDistance = 0,
                    IsZoomEnabled = true
                });


                logViewModel.VerSNDdB.Series.Add(new OxyPlot.Series.LineSeries
                {
                    StrokeThickness = 1,
                    MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.ExpectedPointsSND,
                    YAxisKey = "Yaxis",
                    XAxisKey = "NoAxis",
                    Color = OxyPlot.OxyColors.Brown,
                    MarkerType = OxyPlot.MarkerType.Circle,
                    MarkerFill = OxyPlot.OxyColors.Brown,
                    CanTrackerInterpolatePoints = false

                });
                logViewModel.VerSNDdB.Series.Add(new OxyPlot.Series.LineSeries
                {
                    StrokeThickness = 1,
                    MinimumSegmentLength = 2,
                    ItemsSource = logViewModel.RealPointsSND,
                    YAxisKey = "Yaxis",
                    XAxisKey = "NoAxis",
                    Color = OxyPlot.OxyColors.Black,
                    MarkerType = OxyPlot.MarkerType.Circle,
                    MarkerFill = OxyPlot.OxyColors.Black,
                    CanTrackerInterpolatePoints = false
                });
                logViewModel.VerSNDdB.InvalidatePlot(true);
            }
        }

     
        /// <summary>
        /// Add readed data to the X(s) and Y(s) graph series.
        /// </summary>
        public void AddDataToPlot(bool isWN, double realValue, double expectedValue)
        {

            // X is the plot's sample counter, not time, and each call adds one measured and one
            // expected point at the same X. With the cap at 1000, the 1001st call drops the points
            // at X 0 before adding X 1000.
            if (isWN)
            {
                double dTime = logViewModel.IntCurrentPositionWN;

                // Check the limit of points and remove the first one if necessary
                if (logViewModel.RealPointsWN.Count >= logViewModel.IntMaxGraphPoints)
                {
                    // Both queues are dequeued together, so measured and expected points stay
                    // paired at the same X.
                    logViewModel.RealPointsWN.Dequeue();
                    logViewModel.ExpectedPointsWN.Dequeue();
                }
                logViewModel.RealPointsWN.Enqueue(new DataPoint(dTime, realValue));
                logViewModel.ExpectedPointsWN.Enqueue(new DataPoint(dTime, expectedValue));

                logViewModel.IntCurrentPositionWN++;

                // InvalidatePlot(true) makes OxyPlot read the bound queues again.
                logViewModel.VerWNdB.InvalidatePlot(true);

            }
            else
            {
                double dTime = logViewModel.IntCurrentPositionSND;

                // Check the limit of points and remove the first one if necessary
                if (logViewModel.RealPointsSND.Count >= logViewModel.IntMaxGraphPoints)
                {
                    logViewModel.RealPointsSND.Dequeue();
                    logViewModel.ExpectedPointsSND.Dequeue();
                }
                logViewModel.RealPointsSND.Enqueue(new DataPoint(dTime, realValue));
                logViewModel.ExpectedPointsSND.Enqueue(new DataPoint(dTime, expectedValue));

                logViewModel.IntCurrentPositionSND++;

                logViewModel.VerSNDdB.InvalidatePlot(true);
            }


        }

        /// <summary>
        /// Adds a grey line annotation with red text, drawn beneath the series. Its X is the
        /// counter value the next AddDataToPlot call for that plot will use.
        /// </summary>
        public void AddAnnotationToPlot(bool isWN, string Testo)
        {
            if (isWN)
            {
                OxyPlot.Annotations.LineAnnotation annotation;
                annotation = new LineAnnotation()
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Horizontal,
                    LineStyle = OxyPlot.LineStyle.Solid,
                    StrokeThickness = 1,
                    Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                    Color = OxyPlot.OxyColors.LightGray,
                    TextColor = OxyPlot.OxyColors.Red,
                    Text = Testo,
                    FontSize = 10,
                    X = logViewModel.IntCurrentPositionWN
                };
                logViewModel.VerWNdB.Annotations.Add(annotation);
                logViewModel.VerWNdB.InvalidatePlot(true);
            }
            else
            {
                OxyPlot.Annotations.LineAnnotation annotation;
                annotation = new LineAnnotation()
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Horizontal,
                    LineStyle = OxyPlot.LineStyle.Solid,
                    StrokeThickness = 1,
                    Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                    Color = OxyPlot.OxyColors.LightGray,
                    TextColor = OxyPlot.OxyColors.Red,
                    Text = Testo,
                    FontSize = 10,
                    X = logViewModel.IntCurrentPositionSND
                };
                logViewModel.VerSNDdB.Annotations.Add(annotation);
                logViewModel.VerSNDdB.InvalidatePlot(true);
            }
        }
    }
}
