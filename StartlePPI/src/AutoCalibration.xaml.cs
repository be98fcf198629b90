/*
 * Finds a sound level meter on a serial port, then searches for amplifier pairs (ampli1, ampli2)
 * that give each whole dB level from 62 to 120, once for white noise and once for a tone.
 * WindowLoaded builds a 59 by 2 cell grid and probes the ports on a worker thread, showing
 * CALIBRATE only when one answers. BtnCalibrate_Click then runs four search phases per sound. Each
 * probe sets amplitudes through the shared view model, waits for the broadcast flag, reads the
 * meter and caches the reading in _dbValues, which later phases scan. Pairs land at index dB minus
 * one, with zeros meaning not yet found, and SAVE passes them to CalibrationData.
 */
using MahApps.Metro.Controls;
using StartlePPI.ViewModel;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for AutoCalibration.xaml
    /// 
    /// This version of AutoCalibration uses a binary search assuming that the dB reading is monotonous in each amplifier value,
    /// so that the search continues in the upper half or the lower half of the range depending on whether the dB reading
    /// is below or above the target dB value, seeking for a dB reading closest to the target dB value.
    /// 
    /// </summary>
    public partial class AutoCalibration : MetroWindow
    {
        /// <summary>
        /// Name of the port whose reply to the probe began with "#2". FindSLM leaves it empty when
        /// no port answered, and BtnCalibrate_Click passes it to OpenSLM.
        /// </summary>
        private string _strPort;
        /// <summary>
        /// One field serves two lifetimes. FindSLM creates, closes and disposes a port object for
        /// each probed name. OpenSLM then replaces it with the one kept open for the whole
        /// calibration, which StartSLM, StopSLM and ReadCurrent_dB write to and BtnCalibrate_Click
        /// closes at the end.
        /// </summary>
        private SerialPort _SerialDevice;

        /// <summary>
        /// The pair arrays hold 120 entries indexed by dB minus one, so the pair for 85 dB sits at
        /// index 84. The searches fill only indices 61 to 119 (62 to 120 dB), and every phase
        /// treats an entry whose ampli1 and ampli2 are both zero as not yet found.
        /// </summary>
        public ushort[] WNdBAmpli1 = new ushort[120];
        public ushort[] WNdBAmpli2 = new ushort[120];
        /// <summary>
        /// The reading the meter actually gave for the pair stored at the same index, for example
        /// 84.87 in the 85 dB slot. ClearAllValueArrays leaves it untouched, so it can still hold
        /// values from an earlier run.
        /// </summary>
        public double[] WNdBReal = new double[120];
        /// <summary>
        /// Same layout as the white-noise arrays, filled by the tone phases and shown in row 1 of
        /// the cell grid instead of row 0.
        /// </summary>
        public ushort[] SNDdBAmpli1 = new ushort[120];
        public ushort[] SNDdBAmpli2 = new ushort[120];
        /// <summary>
        /// Tone counterpart of WNdBReal, written with each stored tone pair.
        /// </summary>
        public double[] SNDdBReal = new double[120];

        /// <summary>
        /// Set by the CANCEL and CLOSE labels of the dialog button and checked by every wait loop
        /// and search loop, which then break out. BtnCalibrate_Click resets it before a run.
        /// </summary>
        private bool _blnCancelLoop = false;

        /// <summary>
        /// Taken from MainWindow.myViewModel when a run starts, and every amplitude change and
        /// broadcast wait goes through it. PrintCalibrationDataToConsole reads the cage serial
        /// number from it, which works because the SAVE label only appears after a run has assigned
        /// it.
        /// </summary>
        private ProgramInfoViewModel _myViewModel;
        /// <summary>
        /// 59 columns by 2 rows. Each search colors the cell for a dB level with
        /// ChangeToSnakeStyle, row 0 for white noise and row 1 for the tone.
        /// </summary>
        private CellCollectionFC _cc;

        /// <summary>
        /// Probe position and bisection bounds are fields shared by all search methods rather than
        /// locals, so each method resets minIndex and maxIndex before using them. ampli1 and ampli2
        /// also index the cache as _dbValues[ampli1, ampli2].
        /// </summary>
        private int ampli2;
        private int ampli1;
        /// <summary>
        /// Time of the last StartSLM call. Each dB step of every search calls StartSLM again once
        /// more than 60 seconds have passed since then.
        /// </summary>
        private DateTime startSLMTime;
        /// <summary>
        /// Reading of the current probe, taken from the cache or the meter. Every bisection step
        /// compares it with the target to choose a half.
        /// </summary>
        private double dblLastValue;
        /// <summary>
        /// In phases 1 and 2 this is the reading rounded to a whole dB, which picks the slot to
        /// fill. In the missing-value phases it is set to the target itself.
        /// </summary>
        private int intCurrentdBreading;
        private int minIndex;

        /// <summary>
        /// Largest distance between a reading and the whole dB it stands for that still counts as a
        /// hit in phases 1 to 3. For example, 84.83 is 0.17 from 85 and fills the 85 dB slot, while
        /// 84.70 is 0.30 away and does not.
        /// </summary>
        private readonly double _dblMaxGap = 0.2;
        /// <summary>
        /// Looser tolerance used only by phase 4. A reading of 84.30 is 0.70 from 85 and passes
        /// there, after failing the 0.2 test in phase 3.
        /// </summary>
        private readonly double _dblExtraGap = 0.8;

        // This array stores the read dB values obtained using ampli1 and ampli2
        private readonly double[,] _dbValues = new double[256, 256];

        /// <summary>
        /// Upper bisection bound. 255 is the highest amplifier index, matching the 256 by 256
        /// cache.
        /// </summary>
        private int maxIndex = 255;

        public AutoCalibration()
        {
            InitializeComponent();
            txbMessageBar.Text = "";
        }

        /// <summary>
        /// Creates the cell collection before InitializeGrid, which reads _cc.Cells. FindSLM then
        /// starts on its own thread, so probing, up to 2 seconds per port, does not block the
        /// window; FindSLM reaches controls only through Dispatcher.Invoke.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // 120 - 62 + 1 = 59 columns, one per whole dB level from 62 to 120, by two rows.
            _cc = new CellCollectionFC(120 - 62 + 1, 2);

            InitializeGrid();

            Thread t = new Thread(new ThreadStart(this.FindSLM));
            t.Start();
        }

        /// <summary>
        /// Rebuilds CellsGrid from an emptied state: it clears the old children and definitions,
        /// adds 59 columns and 2 rows, then places cell [column, row] at that grid position.
        /// </summary>
        private void InitializeGrid()
        {
            CellsGrid.Children.Clear();
            CellsGrid.ColumnDefinitions.Clear();
            CellsGrid.RowDefinitions.Clear();
            // Must match the column count given to CellCollectionFC in WindowLoaded, or Cells
            // lookups fall outside the collection.
            int iCells = 120 - 62 + 1;
            for (int iCol = 0; iCol < iCells; iCol++)
            {
                CellsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            CellsGrid.RowDefinitions.Add(new RowDefinition());
            CellsGrid.RowDefinitions.Add(new RowDefinition());
            for (int iRow = 0; iRow < 2; iRow++)
            {
                for (int iCol = 0; iCol < iCells; iCol++)
                {
                    // _cc.Cells is indexed [column, row], so the dB column comes first and the
                    // sound row second.
                    System.Windows.Controls.Grid.SetColumn(_cc.Cells[iCol, iRow], iCol);
                    System.Windows.Controls.Grid.SetRow(_cc.Cells[iCol, iRow], iRow);
                    CellsGrid.Children.Add(_cc.Cells[iCol, iRow]);
                }
            }
        }

        /// <summary>
        /// Tries each port name in turn: opens it, sends the query, and gathers the reply until it
        /// ends with ';' or 2 seconds pass. The port is accepted when the reply is longer than four
        /// characters and starts with "#2". A failing open or write is caught and the next port is
        /// tried, and every UI change goes through a dispatcher because this runs on the worker
        /// thread.
        /// </summary>
        private void FindSLM()
        {
            // With no port names the loop is skipped, and the not-found message is shown below.
            string[] ports = SerialPort.GetPortNames();

            // Cleared before the scan so the empty check after the loop reflects only this scan.
            _strPort = "";
            foreach (string port in ports)
            {
                txbMessageBar.Dispatcher.Invoke(() =>
                {
                    txbMessageBar.Text = "Searching Sound Level Meter on port " + port;
                });
                // Uses the same 115200 baud, 8 data bits, no parity and one stop bit as OpenSLM,
                // with a 500 ms write timeout so a port that will not take the probe ends up in
                // the catch.
                _SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One);
                _SerialDevice.BaudRate = 115200;
                _SerialDevice.Handshake = Handshake.None;
                _SerialDevice.RtsEnable = true;
                _SerialDevice.WriteTimeout = 500;
                try
                {
                    _SerialDevice.Open();
                    // Drops bytes already waiting so only the answer to this probe is collected.
                    _SerialDevice.DiscardInBuffer();
                    string strMessage = "#2,i,1,S?;";
                    Console.WriteLine("Send: " + strMessage + " to port " + port.ToString());
                    _SerialDevice.Write(strMessage);
                    // DateTime ticks are 100 ns each, so dividing the elapsed ticks by 10000 gives
                    // milliseconds.
                    long startTicks = DateTime.Now.Ticks;
                    string strResp = string.Empty;
                    // The probe ends 2000 ms after it began, so a port that keeps sending without
                    // a ';' is given up.
                    while (((DateTime.Now.Ticks - startTicks) / 10000) < 2000)
                    {
                        if (_SerialDevice.BytesToRead > 0)
                        {
                            strResp += _SerialDevice.ReadExisting();
                            // Only the last character of the text gathered so far is checked, so
                            // the wait ends when a chunk ends with ';'.
                            if (strResp.Substring(strResp.Length - 1, 1) == ";")
                                break;
                        }
                        System.Threading.Thread.Sleep(10);
                    }

                    // A reply of four characters or fewer, including no reply at all, is treated
                    // as a timeout and the port is skipped.
                    if (strResp.Length > 4)
                    {
                        Console.WriteLine("Received " + strResp);
                        if (strResp.Substring(0, 2) == "#2")
                        {
                            txbMessageBar.Dispatcher.Invoke(() =>
                            {
                                txbMessageBar.Text = "Sound Level Meter Found on port " + port;
                            });
                            // Closed here because the break leaves the foreach before the Close
                            // and Dispose further down. OpenSLM later builds a new SerialPort for
                            // this name.
                            _strPort = port;
                            _SerialDevice.Close();
                            break;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Timeout!");
                    }
                    _SerialDevice.Close();
                }
                catch (Exception)
                {
                    // An exception on this port only closes it if it had opened, and the loop
                    // moves on to the next name.
                    if (_SerialDevice.IsOpen)
                    {
                        _SerialDevice.Close();
                    }
                }
                // Released before the next name is probed, since _SerialDevice is reassigned on
                // each pass.
                _SerialDevice.Dispose();
            }
            // No port answered, so the message is shown and CALIBRATE stays hidden.
            if (_strPort == string.Empty)
            {
                txbMessageBar.Dispatcher.Invoke(() =>
                {
                    txbMessageBar.Text = "Sound level Meter not found. Please connect the device and retry.";
                });
                return;
            }

            // Application.Current.Dispatcher runs the change on the UI thread; CALIBRATE stays
            // hidden until this point.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                BtnCalibrate.Visibility = Visibility.Visible;
            }));
        }

        /// <summary>
        /// One dialog button does three jobs, chosen by its current label. CANCEL, set while a run
        /// is going, raises _blnCancelLoop so the loops stop at their next check. CLOSE, set after
        /// a cancelled run, also closes the window with DialogResult false. The other label set in
        /// this class, SAVE after a finished run, stores and prints the data and closes with
        /// DialogResult true.
        /// </summary>
        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button) sender;

            if ((string)btn.Content == "CANCEL")
            {
                _blnCancelLoop = true;
                // Left unhandled, and no DialogResult is set, so the window stays open and
                // BtnCalibrate_Click relabels the button once its loops have unwound.
                e.Handled = false;
            }
            else if ((string)btn.Content == "CLOSE")
            {
                _blnCancelLoop = true;
                e.Handled = true;
                this.DialogResult = false;
            }
            else
            {
                // PrintCalibrationDataToConsole also saves the arrays, so this branch both stores
                // and prints before closing.
                PrintCalibrationDataToConsole();
                this.DialogResult = true;
            }
        }

        /// <summary>
        /// Saves the four pair arrays under cage 1's serial number and calls
        /// InitDecibelToWordArraysPPI with 0 and the same serial number. It then prints the arrays
        /// to the console as C# array initializer text. The Real arrays are not passed on.
        /// </summary>
        private void PrintCalibrationDataToConsole()
        {
            Console.WriteLine("WHITE-NOISE");
            Classes.CalibrationData.SaveCalData(_myViewModel.SerialNumberCage1, WNdBAmpli1, WNdBAmpli2, SNDdBAmpli1, SNDdBAmpli2);
            Classes.CalibrationData.InitDecibelToWordArraysPPI(0, _myViewModel.SerialNumberCage1);

            Console.WriteLine("// Custom arrays for cage SN " + _myViewModel.SerialNumberCage1); 
            Console.Write("WNdBAmpli1 = new ushort[LimitsParameters.MAX_WN_DB] { ");
            for (int iCol = 1; iCol <= 120; iCol++)
            {
                if (((iCol + 1) % 10) == 0)
                    Console.WriteLine("");
                Console.Write(WNdBAmpli1[iCol-1]);
                if (iCol != 120)
                    Console.Write(", ");
            }
            Console.WriteLine("};");
            Console.Write("WNdBAmpli2 = new ushort[LimitsParameters.MAX_WN_DB] { ");
            for (int iCol = 1; iCol <= 120; iCol++)
            {
                if (((iCol + 1) % 10) == 0)
                    Console.WriteLine("");
                Console.Write(WNdBAmpli2[iCol-1]);
                if (iCol != 120)
                    Console.Write(", ");
            }
            Console.WriteLine("};");

            // The tone arrays are labelled with MAX_SND_DB but printed with the same 120-entry
            // loop and line breaks.
            Console.Write("SNDdBAmpli1 = new ushort[LimitsParameters.MAX_SND_DB] { ");
            for (int iCol = 1; iCol <= 120; iCol++)
            {
                if (((iCol + 1) % 10) == 0)
                    Console.WriteLine("");
                Console.Write(SNDdBAmpli1[iCol-1]);
                if (iCol != 120)
                    Console.Write(", ");
            }
            Console.WriteLine("};");

            Console.Write("SNDdBAmpli2 = new ushort[LimitsParameters.MAX_SND_DB] { ");
            for (int iCol = 1; iCol <= 120; iCol++)
            {
                if (((iCol + 1) % 10) == 0)
                    Console.WriteLine("");
                Console.Write(SNDdBAmpli2[iCol-1]);
                if (iCol != 120)
                    Console.Write(", ");
            }
            Console.WriteLine("};");
        }

        /// <summary>
        /// Zeroes indices 61 to 119, the 62 to 120 dB slots, of the four pair arrays, so every
        /// level counts as missing again and all phases search it. Lower indices and the Real
        /// arrays keep their values.
        /// </summary>
        private void ClearAllValueArrays()
        {
            for (int iampli1 = 62; iampli1 <= 120; iampli1++)
            {
                WNdBAmpli1[iampli1 - 1] = 0;
                WNdBAmpli2[iampli1 - 1] = 0;
            }
            for (int iampli1 = 62; iampli1 <= 120; iampli1++)
            {
                SNDdBAmpli1[iampli1 - 1] = 0;
                SNDdBAmpli2[iampli1 - 1] = 0;
            }
        }

        /// <summary>
        /// Prefixes each console line with the local time in hours, minutes, seconds and
        /// milliseconds, which shows how long each wait and reading took.
        /// </summary>
        private void WriteToConsole(string message)
        {
            Console.WriteLine(System.DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }

        /// <summary>
        /// Runs the whole calibration on the UI thread. It resets the display and arrays, opens the
        /// meter port, clears every test output, and runs the four white-noise phases. It then
        /// silences the noise, runs the four tone phases, silences the tone and sends the meter to
        /// sleep. Each wait loop calls MainWindow.DoEvents until the view model reports the
        /// broadcast as sent or the run is cancelled. The button ends up labelled CLOSE after a
        /// cancel and SAVE otherwise.
        /// </summary>
        private void BtnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            var calibrationStart = DateTime.UtcNow;
            // A second run starts from an empty log, blank cells and zeroed pair arrays.
            lstData.Items.Clear();
            _cc.ClearCellCollection();
            ClearAllValueArrays();

            // Cleared here so a CANCEL from an earlier run does not stop this one.
            _blnCancelLoop = false;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                BtnCalibrate.Visibility = Visibility.Collapsed;
            }));
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                BtnCloseCancel.Content = "CANCEL";
            }));
            // Fetched at each run rather than in the constructor. Every search method and the SAVE
            // path use this reference.
            _myViewModel = MainWindow.myViewModel;

            // Open SLM
            OpenSLM(_strPort);

            // IsRunningCalibration is set true here and false just before the last broadcast of
            // the run.
            _myViewModel.IsRunningCalibration = true;
            // Stop program execution
            _myViewModel.EnableCalibrationBroadcast = false;
            _myViewModel.BlnBroadCastTestSent = false;

            // Every test output flag is cleared before calibration turns on only the ones it uses.
            // BlnBroadCastTestSent was set false just above, so the wait below passes only once
            // the view model sets it true again.
            _myViewModel.IsVerify = false;
            // Stop program execution
            _myViewModel.TestFanActive = false;
            _myViewModel.TestAuxOut2Active = false;
            _myViewModel.TestVisLightActive = false;
            _myViewModel.TestIrLightActive = false;
            _myViewModel.TestSoundActiveInPulse = false;
            _myViewModel.TestWNActiveInPulse = false;
            _myViewModel.TestEnvWNoiseActiveAmpli2 = false;
            _myViewModel.TestEnvWNoiseActiveAmpli1 = false;
            _myViewModel.TestAirPuffActive = false;
            _myViewModel.TestAuxOut1Active = false;
            _myViewModel.TestLightActive = false;

            // Start WN Calibration 
            _myViewModel.TestWNAmplitudeAmpli2Cal = 0;
            // Both calibration amplitudes start at 0, and ForceCalibrationBroadcast is called with
            // this cleared state before the noise is enabled.
            _myViewModel.TestWNAmplitudeAmpli1Cal = 0;
            _myViewModel.ForceCalibrationBroadcast();

            WriteToConsole("[BtnCalibrate_Click] Start WN, waiting clear output");
            // The loop has no timeout; only the sent flag or a cancel ends it.
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSent && _blnCancelLoop == false);
            WriteToConsole("[BtnCalibrate_Click] _myViewModel.BlnBroadCastTestSent is " + _myViewModel.BlnBroadCastTestSent.ToString () + " and _blnCancelLoop is " + _blnCancelLoop.ToString());
            WriteToConsole("[BtnCalibrate_Click] Waiting 3s...");
            // Fixed 3 second pause after the broadcast is confirmed, before the first reading.
            System.Threading.Thread.Sleep(3000);
            WriteToConsole("[BtnCalibrate_Click] done, Start the loop");

            // White-Noise Calibration 
            _myViewModel.TestEnvWNoiseAmplitudeAmpli2Cal = 0;
            // Noise amplitudes start at 0 on both amplifiers and both noise outputs are enabled.
            // From here on, SetWNAmpliAndRead_db changes only the amplitudes.
            _myViewModel.TestEnvWNoiseAmplitudeAmpli1Cal = 0;
            _myViewModel.TestEnvWNoiseActiveAmpli2 = true;
            _myViewModel.TestEnvWNoiseActiveAmpli1 = true;

            // A zero entry means not read yet, so clearing makes every pair be measured afresh.
            // White noise and tone share this cache, which is why it is cleared again before the
            // tone phases.
            Array.Clear(_dbValues, 0, _dbValues.Length);
            // Phase order matters. Phase 1 bisects ampli1 with ampli2 at 0, and phase 2 bisects
            // ampli2 with ampli1 at 0 for levels still empty. Phases 3 and 4 combine the two,
            // scanning the cache row and column that phases 1 and 2 filled, and every later phase
            // skips levels that already hold a pair.
            SearchWNWithAmpli1();
            SearchWNWithAmpli2();
            // Phase 3 uses the 0.2 tolerance, and phase 4 repeats the same search with 0.8 for
            // whatever is still empty. Pairs that phase 3 already measured come from the cache in
            // phase 4 without a new reading.
            SearchWNMissingValues("3", _dblMaxGap);
            SearchWNMissingValues("4", _dblExtraGap); // Last try for missing values with the extra gap

            // Noise is turned off and its amplitudes go back to 0. The sent flag is cleared before
            // the broadcast so the wait below sees the new one.
            _myViewModel.TestEnvWNoiseActiveAmpli1 = false;
            _myViewModel.TestEnvWNoiseActiveAmpli2 = false;
            _myViewModel.TestEnvWNoiseAmplitudeAmpli2Cal = 0;
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.TestEnvWNoiseAmplitudeAmpli1Cal = 0;
            _myViewModel.ForceCalibrationBroadcast();
            WriteToConsole("[BtnCalibrate_Click] WN Completed, waiting stopping sound output...");
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop);
            WriteToConsole("[BtnCalibrate_Click] Starting with SND...");
            // Same 3 second settling pause as before the noise phases.
            System.Threading.Thread.Sleep(3000);

            // Pure Tone Calibration 
            Array.Clear(_dbValues, 0, _dbValues.Length);
            // The tone phases run in the same order and with the same tolerances as the noise
            // phases, on a freshly cleared cache. Each meter reading in them is followed by a 4
            // second pause.
            SearchSNDWithAmpli1();
            SearchSNDWithAmpli2();
            SearchSNDMissingValues("3", _dblMaxGap);
            SearchSNDMissingValues("4", _dblExtraGap); // Last try for missing values with the extra gap

            // calibrationStart is set when CALIBRATE is pressed, so this total covers only this run.
            TimeSpan result = DateTime.UtcNow - calibrationStart;
            // Minutes are rounded up, so a run of 41.2 minutes reports 42.
            DisplayMessage("Calibration total time: " + Math.Ceiling(result.TotalMinutes).ToString() + " minutes.");

            // Tone, pulse and amplitudes are reset. IsRunningCalibration goes false before the
            // final broadcast, whose confirmation the loop below waits for.
            _myViewModel.TestSoundAmplitudeAmpli2Cal = 0;
            _myViewModel.TestSoundActiveInPulse = false;
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.TestPulseEnabled = false;

            _myViewModel.TestSoundAmplitudeAmpli1Cal = 0;
            _myViewModel.BlnBroadCastTestSent = false;

            _myViewModel.IsRunningCalibration = false;
            _myViewModel.ForceCalibrationBroadcast();
            WriteToConsole("[BtnCalibrate_Click] SND Completed, waiting stopping sound output...");
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop);

            // Stop SLM and Close Port
            StopSLM();
            // The meter is sent to sleep through the port before the port is closed.
            _SerialDevice.Close();

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                BtnCalibrate.Visibility = Visibility.Visible;
            }));
            // After a cancel the arrays hold only what the phases found before stopping, and the
            // button becomes CLOSE, which closes without saving them. Otherwise SAVE routes the
            // next click to PrintCalibrationDataToConsole.
            if (_blnCancelLoop == true)
            {
                txbMessageBar.Dispatcher.Invoke(() =>
                {
                    txbMessageBar.Text = "Canceled by user";
                });
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    BtnCloseCancel.Content = "CLOSE";
                }));
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    BtnCloseCancel.Content = "SAVE";
                }));
            }
            // One second pause before the handler returns.
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Phase 1 for white noise. For each level from 62 to 120 still without a pair, it bisects
        /// ampli1 over 0 to 255 with ampli2 held at 0. A probe whose reading lies within 0.2 of any
        /// whole dB in range fills that dB's slot if it is empty, so one probe can fill a level
        /// other than the target. A target's search ends when its own level is hit or the bounds
        /// meet; misses are marked yellow and left for later phases.
        /// </summary>
        private void SearchWNWithAmpli1()
        {
            // Bounds are set once, before the target loop.
            minIndex = 0;
            maxIndex = 255;

            // Wake up SLM and set dB scale
            StartSLM();
            // Starts the 60 second window checked at each target. Phases 2 to 4 continue from this
            // timestamp without a StartSLM call of their own at the start.
            startSLMTime = DateTime.UtcNow;

            for (int targetdB = 62; targetdB <= 120; targetdB++)
            {
                // SLM auto sleep
                if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60)
                {
                    StartSLM();
                    startSLMTime = DateTime.UtcNow;
                }
                // Skips levels that already hold a pair, including levels filled in advance by a
                // probe made for an earlier target.
                if (WNdBAmpli1[targetdB - 1] == 0 && WNdBAmpli2[targetdB - 1] == 0)
                {
                    // Cancel is checked only for levels that still need searching, and break
                    // leaves the target loop entirely.
                    if (_blnCancelLoop)
                        break;
                    DisplayMessage("Phase 1: Searching WN at " + targetdB.ToString() + "dB with Ampli1");

                    maxIndex = 255;
                    // The phase starts with bounds 0 and 255, so its first probe is (0 + 255) / 2 =
                    // 127; later targets keep the lower bound that the previous one reached. Ampli2
                    // is held at 0, so all probes of this phase lie on the ampli2 = 0 row of the
                    // cache.
                    ampli1 = (minIndex + maxIndex) / 2;
                    ampli2 = 0;
                    bool satisfiesTarget = false;
                    while (!satisfiesTarget)
                    {
                        if (_blnCancelLoop)
                            break;
                        // A nonzero cache entry is reused without touching the hardware. A probe
                        // whose reading was 0, which ReadCurrent_dB returns for an unreadable
                        // reply, looks unread and is measured again.
                        if (_dbValues[ampli1, ampli2] != 0)
                        {
                            dblLastValue = _dbValues[ampli1, ampli2];
                            WriteToConsole("[SearchWNWithAmpli1] Phase 1 - dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") already read = " + dblLastValue.ToString("F2"));
                        }
                        else
                        {
                            // Measured only on a cache miss, then stored under the same [ampli1,
                            // ampli2] key.
                            dblLastValue = SetWNAmpliAndRead_db(ampli1, ampli2, targetdB);
                            _dbValues[ampli1, ampli2] = dblLastValue;
                            WriteToConsole("[SearchWNWithAmpli1] Phase 1 - dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                        }
                        // Rounds to the nearest whole dB, so 84.83 becomes 85. Math.Round with no
                        // mode rounds halves to even, so 84.5 gives 84; a reading 0.5 away fails
                        // the 0.2 test below anyway.
                        intCurrentdBreading = (int)Math.Round(dblLastValue, 0);

                        // Readings outside 62 to 120 are never stored, but they still steer the
                        // bisection below.
                        if (intCurrentdBreading <= 120 && intCurrentdBreading >= 62)
                        {
                            if (Math.Abs(dblLastValue - intCurrentdBreading) <= _dblMaxGap) // If dB reading and Current db is within .2 of each other we got something
                            {
                                // The first pair found for a level wins, and later hits at the
                                // same level do not replace it.
                                if (WNdBAmpli1[intCurrentdBreading - 1] == 0 && WNdBAmpli2[intCurrentdBreading - 1] == 0)
                                {
                                    WNdBAmpli1[intCurrentdBreading - 1] = (ushort)ampli1;
                                    WNdBAmpli2[intCurrentdBreading - 1] = (ushort)ampli2;
                                    WNdBReal[intCurrentdBreading - 1] = dblLastValue;
                                    LogMessage("- Phase 1 - Saving current value in advance at " + intCurrentdBreading.ToString() + "dB with real dB: " + dblLastValue.ToString("F2"));

                                    // dblDiff is the gap just tested, so here it lies between 0
                                    // and 0.2. HeatMapColor with min 0 and max 1 turns 0.2 into
                                    // red 102 and green 255.
                                    double dblDiff = Math.Abs(dblLastValue - intCurrentdBreading);
                                    Brush bc = System.Windows.Media.Brushes.Green;
                                    if (dblDiff > 1)
                                    {
                                        bc = System.Windows.Media.Brushes.Red;
                                    }
                                    else
                                        if (dblDiff > 0.2)
                                    {
                                        bc = System.Windows.Media.Brushes.Goldenrod;
                                    }
                                    //Color heatmap
                                    bc = new SolidColorBrush(HeatMapColor(dblDiff, min: 0, max: 1));

                                    // Colors the cell of the level actually reached, which may
                                    // differ from the target, and labels it with the phase, the
                                    // gap and the pair.
                                    _cc.ChangeToSnakeStyle(intCurrentdBreading, 0, bc, "Phase 1: " + dblDiff.ToString("F2") + " (" + ampli1.ToString() + ", " + ampli2.ToString() + ")");
                                }

                                // Only a hit on the target's own level ends its search. A hit on
                                // another level is stored and the bisection continues.
                                if (intCurrentdBreading == targetdB)
                                {
                                    LogMessage("- Phase 1 - Target found at " + targetdB.ToString() + " with dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                                    satisfiesTarget = true;
                                }
                            }
                        }
                        // Ends the search once the bounds are adjacent or equal. With integer
                        // halving, bounds 254 and 255 give a probe of 254, so 255 itself is never
                        // read by this bisection. The target is marked yellow and stays empty for
                        // phase 2.
                        if (Math.Abs(minIndex - maxIndex) <= 1 && satisfiesTarget == false)
                        {
                            LogMessage("Phase 1 - Target not found for " + targetdB.ToString() + "dB");
                            _cc.ChangeToSnakeStyle(targetdB, 0, System.Windows.Media.Brushes.Yellow, "Phase 1: Not found changing Ampli1");
                            satisfiesTarget = true;
                        }
                        else
                        {
                            // Assumes a larger amplitude gives a louder reading. For target 70
                            // from bounds 0 and 255: probe 127 reads 90, so maxIndex becomes 127
                            // and the next probe is 63. If 63 reads 66, minIndex becomes 63 and
                            // the next probe is (63 + 127) / 2 = 95.
                            if (dblLastValue < targetdB)
                            {
                                WriteToConsole("[SearchWNWithAmpli1] Phase 1 - Value is lower, go to upper half");
                                minIndex = ampli1;
                                ampli1 = (minIndex + maxIndex) / 2;
                            }
                            else
                            {
                                WriteToConsole("[SearchWNWithAmpli1] Phase 1 - Value is greater, go to lower half");
                                maxIndex = ampli1;
                                ampli1 = (minIndex + maxIndex) / 2;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Phase 2 for white noise runs the same search as phase 1, but bisects ampli2 with ampli1
        /// at 0 and only for levels phase 1 left empty. Unlike phase 1, a hit on the target resets
        /// both bounds to 0 and 255, so the next target starts from the full range. A miss leaves
        /// minIndex where the bisection stopped.
        /// </summary>
        private void SearchWNWithAmpli2()
        {
            minIndex = 0;
            maxIndex = 255;

            for (int targetdB = 62; targetdB <= 120; targetdB++) //Go from the lower one to the higher one
            {
                // The 60 second check uses the timestamp from phase 1 or from the last re-wake.
                if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60)
                {
                    StartSLM();
                    startSLMTime = DateTime.UtcNow;
                }
                if (WNdBAmpli1[targetdB - 1] == 0 && WNdBAmpli2[targetdB - 1] == 0)
                {
                    if (_blnCancelLoop)
                        break;

                    DisplayMessage("Phase 2: Searching WN at " + targetdB.ToString() + "dB with Ampli2");

                    maxIndex = 255;
                    // These probes fill the [0, ampli2] column of the cache, separate from phase
                    // 1's [ampli1, 0] row except for the shared [0, 0] entry.
                    ampli2 = (minIndex + maxIndex) / 2;
                    ampli1 = 0;

                    bool satisfiesTarget = false;
                    while (!satisfiesTarget)
                    {
                        if (_blnCancelLoop)
                            break;
                        if (_dbValues[ampli1, ampli2] != 0)
                        {
                            dblLastValue = _dbValues[ampli1, ampli2];
                            WriteToConsole("[SearchWNWithAmpli2] Phase 2 - dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") already read = " + dblLastValue.ToString("F2"));
                        }
                        else
                        {
                            dblLastValue = SetWNAmpliAndRead_db(ampli1, ampli2, targetdB);
                            _dbValues[ampli1, ampli2] = dblLastValue;
                            WriteToConsole("[SearchWNWithAmpli2] Phase 2 - dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                        }
                        intCurrentdBreading = (int)Math.Round(dblLastValue, 0);

                        if (intCurrentdBreading <= 120 && intCurrentdBreading >= 62)
                        {
                            if (Math.Abs(dblLastValue - intCurrentdBreading) <= _dblMaxGap) // If dB reading and Current db is within .2 of each other we got something
                            {
                                if (WNdBAmpli1[intCurrentdBreading - 1] == 0 && WNdBAmpli2[intCurrentdBreading - 1] == 0)
                                {
                                    WNdBAmpli1[intCurrentdBreading - 1] = (ushort)ampli1;
                                    WNdBAmpli2[intCurrentdBreading - 1] = (ushort)ampli2;
                                    WNdBReal[intCurrentdBreading - 1] = dblLastValue;
                                    LogMessage("- Phase 2 - Saving current value in advance at " + intCurrentdBreading.ToString() + "dB with real dB: " + dblLastValue.ToString("F2"));

                                    double dblDiff = Math.Abs(dblLastValue - intCurrentdBreading);
                                    Brush bc = System.Windows.Media.Brushes.Green;
                                    if (dblDiff > 1)
                                    {
                                        bc = System.Windows.Media.Brushes.Red;
                                    }
                                    else
                                        if (dblDiff > 0.2)
                                    {
                                        bc = System.Windows.Media.Brushes.Goldenrod;
                                    }
                                    //Color heatmap
                                    bc = new SolidColorBrush(HeatMapColor(dblDiff, min: 0, max: 1));

                                    _cc.ChangeToSnakeStyle(intCurrentdBreading, 0, bc, "Phase 2: " + dblDiff.ToString("F2") + " (" + ampli1.ToString() + ", " + ampli2.ToString() + ")");
                                }

                                if (intCurrentdBreading == targetdB)
                                {
                                    LogMessage("- Phase 2 - Target found at " + targetdB.ToString() + " with dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                                    satisfiesTarget = true;
                                    // Full range for the next target.
                                    minIndex = 0;
                                    maxIndex = 255;
                                }
                            }
                        }
                        // Same adjacent-bounds stop as phase 1; the yellow mark leaves the level
                        // for phases 3 and 4.
                        if (Math.Abs(minIndex - maxIndex) <= 1 && satisfiesTarget == false)
                        {
                            LogMessage("Phase 2 - Target not found for " + targetdB.ToString() + "dB");
                            _cc.ChangeToSnakeStyle(targetdB, 0, System.Windows.Media.Brushes.Yellow, "Phase 2: Not found changing Ampli2");
                            satisfiesTarget = true;
                        }
                        else
                        {
                            if (dblLastValue < targetdB)
                            {
                                WriteToConsole("[SearchWNWithAmpli2] Phase 2 - Value is lower, go to upper half");
                                minIndex = ampli2;
                                ampli2 = (minIndex + maxIndex) / 2;
                            }
                            else
                            {
                                WriteToConsole("[SearchWNWithAmpli2] Phase 2 - Value is greater, go to lower half");
                                maxIndex = ampli2;
                                ampli2 = (minIndex + maxIndex) / 2;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Phases 3 and 4 for white noise walk the levels from 120 down to 62 and skip filled ones.
        /// Part A scans the phase 1 readings [ampli1, 0] for the one below the target and closest
        /// to it, keeps that ampli1 and bisects ampli2. If nothing is cached or that bisection ends
        /// without a hit, part B scans the phase 2 readings [0, ampli2] the same way, keeps that
        /// ampli2 and bisects ampli1. A hit needs the reading to lie within maxGap of the target
        /// itself.
        /// </summary>
        private void SearchWNMissingValues(string strPhase, double maxGap)
        {
            for (int targetdB = 120; targetdB >= 62; targetdB--) //Go from the highest one to the lower one
            {
                if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60)
                {
                    StartSLM();
                    startSLMTime = DateTime.UtcNow;
                }
                // Zeroed for every level so that part A's scan below reads the ampli2 = 0 row.
                ampli1 = 0;
                ampli2 = 0;

                if (_blnCancelLoop)
                    break;

                if (WNdBAmpli1[targetdB - 1] == 0 && WNdBAmpli2[targetdB - 1] == 0)
                {
                    DisplayMessage("Phase" + strPhase + "A: Searching pair for " + targetdB.ToString() + "dB incrementing ampli2");

                    int closestAmpli1 = -1;
                    // Larger than any real gap, so the first qualifying reading always replaces
                    // it.
                    double dblClosestDif = 999;
                    bool found = false;
                    ampli1 = 0;

                    while (ampli1 <= 255)
                    {
                        if (_blnCancelLoop)
                            break;
                        // Only nonzero readings strictly below the target qualify. For target 100
                        // with cached 97.4 at ampli1 200, 99.1 at ampli1 230 and nothing else
                        // below 100, the scan keeps 230 with a gap of 0.9.
                        if (_dbValues[ampli1, ampli2] != 0 && _dbValues[ampli1, ampli2] < targetdB && Math.Abs(_dbValues[ampli1, ampli2] - targetdB) < dblClosestDif)
                        {
                            dblClosestDif = Math.Abs(_dbValues[ampli1, ampli2] - targetdB);
                            closestAmpli1 = ampli1;
                            found = true;
                        }
                        ampli1++;
                    }
                    // A cached reading below the target exists, so ampli1 is fixed there and
                    // ampli2 is added on top by bisection, starting at 127.
                    if (found == true)
                    {
                        ampli1 = closestAmpli1;
                        LogMessage("Phase" + strPhase + "A - Found closest " + _dbValues[ampli1, ampli2].ToString("F2") + "dB with ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ")");

                        minIndex = 0;
                        maxIndex = 255;
                        ampli2 = (minIndex + maxIndex) / 2;
                        bool satisfiesTarget = false;
                        while (satisfiesTarget == false)
                        {
                            if (_blnCancelLoop)
                                break;
                            // Readings for these combined pairs go into the same cache, so phase 4
                            // reuses phase 3's probes without measuring them again.
                            if (_dbValues[ampli1, ampli2] != 0)
                            {
                                dblLastValue = _dbValues[ampli1, ampli2];
                                WriteToConsole("[SearchWNMissingValues] Phase" + strPhase + "A - ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") already read = " + dblLastValue.ToString("F2"));
                            }
                            else
                            {
                                dblLastValue = SetWNAmpliAndRead_db(ampli1, ampli2, targetdB);
                                _dbValues[ampli1, ampli2] = dblLastValue;
                                WriteToConsole("[SearchWNMissingValues] Phase" + strPhase + "A - ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                            }
                            // The slot is the target itself rather than the rounded reading, so
                            // acceptance measures the distance from the target. With maxGap 0.8 a
                            // reading of 99.3 fills the 100 dB slot, while phase 3's 0.2 would
                            // reject it.
                            intCurrentdBreading = targetdB;

                            if (intCurrentdBreading <= 120 && intCurrentdBreading >= 62)
                            {
                                if (Math.Abs(dblLastValue - intCurrentdBreading) <= maxGap) // If dB reading and Current db is within the extended max gap of each other we got something
                                {
                                    WriteToConsole("[SearchWNMissingValues] Phase" + strPhase + "A - ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") Current Target of " + intCurrentdBreading.ToString() + "dB is within the max gap as the reading is " + dblLastValue.ToString("F2"));

                                    if (WNdBAmpli1[intCurrentdBreading - 1] == 0 && WNdBAmpli2[intCurrentdBreading - 1] == 0)
                                    {
                                        WNdBAmpli1[intCurrentdBreading - 1] = (ushort)ampli1;
                                        WNdBAmpli2[intCurrentdBreading - 1] = (ushort)ampli2;
                                        WNdBReal[intCurrentdBreading - 1] = dblLastValue;
                                        LogMessage("- Phase" + strPhase + "A - Saving current value in advance at " + intCurrentdBreading.ToString() + "dB with real dB: " + dblLastValue.ToString("F2"));

                                        double dblDiff = Math.Abs(dblLastValue - intCurrentdBreading);
                                        Brush bc = System.Windows.Media.Brushes.Green;
                                        if (dblDiff > 1)
                                        {
                                            bc = System.Windows.Media.Brushes.Red;
                                        }
                                        else
                                            if (dblDiff > 0.2)
                                        {
                                            bc = System.Windows.Media.Brushes.Goldenrod;
                                        }
                                        //Color heatmap
                                        bc = new SolidColorBrush(HeatMapColor(dblDiff, min: 0, max: 1));

                                        _cc.ChangeToSnakeStyle(intCurrentdBreading, 0, bc, "Phase" + strPhase + "A: " + dblDiff.ToString("F2") + " (" + ampli1.ToString() + ", " + ampli2.ToString() + ")");
                                    }

                                    if (intCurrentdBreading == targetdB) // We got the target
                                    {
                                        LogMessage("- Phase" + strPhase + "A - Target found at " + targetdB.ToString() + " with dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                                        satisfiesTarget = true;
                                        minIndex = 0;
                                        maxIndex = 255;
                                    }
                                }
                                else  // else we keep searching
                                {
                                    WriteToConsole("[SearchWNMissingValues] Phase" + strPhase + "A - ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") Current Target of " + intCurrentdBreading.ToString() + "dB is OVER the max gap as the reading is " + dblLastValue.ToString("F2"));
                                }
                                // A failed bisection clears found so part B runs for this level.
                                if (Math.Abs(minIndex - maxIndex) <= 1 && satisfiesTarget == false)
                                {
                                    LogMessage("Phase" + strPhase + "A - Target not found for " + targetdB.ToString() + "dB");
                                    _cc.ChangeToSnakeStyle(targetdB, 0, System.Windows.Media.Brushes.Yellow, "Phase" + strPhase + "A: Not found incrementing ampli2");
                                    found = false;
                                    satisfiesTarget = true;
                                }
                                else
                                {
                                    // Bisects ampli2 on the same assumption as phases 1 and 2,
                                    // that more amplitude reads louder.
                                    if (dblLastValue < targetdB)
                                    {
                                        WriteToConsole("[SearchWNMissingValues] Phase" + strPhase + "A - Value is lower, go to upper half");
                                        minIndex = ampli2;
                                        ampli2 = (minIndex + maxIndex) / 2;
                                    }
                                    else
                                    {
                                        WriteToConsole("[SearchWNMissingValues] Phase" + strPhase + "A - Value is greater, go to lower half");
                                        maxIndex = ampli2;
                                        ampli2 = (minIndex + maxIndex) / 2;
                                    }
                                }
                            }
                        }
                    }
                    // Reached when part A had no cached candidate or its bisection missed. A level
                    // filled in part A keeps found true and skips this part.
                    if (!found)
                    {
                        int closestAmpli2 = -1;
                        dblClosestDif = 999;
                        found = false;
                        // ampli1 is at 0 so the scan reads the [0, ampli2] cells filled in phase
                        // 2.
                        ampli1 = 0;
                        DisplayMessage("Phase " + strPhase + "B: Searching pair for " + targetdB.ToString() + "dB incrementing ampli1");

                        ampli2 = 0;
                        while (ampli2 <= 255)
                        {
                            if (_blnCancelLoop)
                                break;
                            if (_dbValues[ampli1, ampli2] != 0 && _dbValues[ampli1, ampli2] < targetdB && Math.Abs(_dbValues[ampli1, ampli2] - targetdB) < dblClosestDif)
                            {
                                dblClosestDif = Math.Abs(_dbValues[ampli1, ampli2] - targetdB);
                                closestAmpli2 = ampli2;
                                found = true;
                            }
                            ampli2++;
                        }

                        if (found)
                        {
                            ampli2 = closestAmpli2;
                            LogMessage("Phase" + strPhase + "B - Found closest " + _dbValues[ampli1, ampli2].ToString("F2") + "dB with ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ")");

                            // ampli2 stays at the chosen cached value, and ampli1 is bisected from
                            // 127 over the full range.
                            ampli1 = 0;
                            minIndex = 0;
                            maxIndex = 255;
                            ampli1 = (minIndex + maxIndex) / 2;
                            bool satisfiesTarget = false;
                            while (!satisfiesTarget)
                            {
                                if (_blnCancelLoop)
                                    break;
                                if (_dbValues[ampli1, ampli2] != 0)
                                {
                                    dblLastValue = _dbValues[ampli1, ampli2];
                                    WriteToConsole("[SearchWNMissingValues] Phase" + strPhase + "B - ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") already read = " + dblLastValue.ToString("F2"));
                                }
                                else
                                {
                                    dblLastValue = SetWNAmpliAndRead_db(ampli1, ampli2, targetdB);
                                    _dbValues[ampli1, ampli2] = dblLastValue;
                                    WriteToConsole("[SearchWNMissingValues] Phase" + strPhase + "B - ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                                }
                                intCurrentdBreading = targetdB;

                                if (intCurrentdBreading <= 120 && intCurrentdBreading >= 62)
                                {
                                    if (Math.Abs(dblLastValue - intCurrentdBreading) <= maxGap) // If dB reading and Current db is within the extended max gap of each other we got something
                                    {
                                        WriteToConsole("[SearchWNMissingValues] Phase" + strPhase + "B - ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") Current Target of " + intCurrentdBreading.ToString() + "dB is within the max gap as the reading is " + dblLastValue.ToString("F2"));

                                        if (WNdBAmpli1[intCurrentdBreading - 1] == 0 && WNdBAmpli2[intCurrentdBreading - 1] == 0)
                                        {
                                            WNdBAmpli1[intCurrentdBreading - 1] = (ushort)ampli1;
                                            WNdBAmpli2[intCurrentdBreading - 1] = (ushort)ampli2;
                                            WNdBReal[intCurrentdBreading - 1] = dblLastValue;
                                            LogMessage("- Phase" + strPhase + "B - Saving current value in advance at " + intCurrentdBreading.ToString() + "dB with real dB: " + dblLastValue.ToString("F2"));

                                            double dblDiff = Math.Abs(dblLastValue - intCurrentdBreading);
                                            Brush bc = System.Windows.Media.Brushes.Green;
                                            if (dblDiff > 1)
                                            {
                                                bc = System.Windows.Media.Brushes.Red;
                                            }
                                            else
                                            if (dblDiff > 0.2)
                                            {
                                                bc = System.Windows.Media.Brushes.Goldenrod;
                                            }
                                            //Color heatmap
                                            bc = new SolidColorBrush(HeatMapColor(dblDiff, min: 0, max: 1));

                                            _cc.ChangeToSnakeStyle(intCurrentdBreading, 0, bc, "Phase" + strPhase + "B: " + dblDiff.ToString("F2") + " (" + ampli1.ToString() + ", " + ampli2.ToString() + ")");
                                        }

                                        if (intCurrentdBreading == targetdB) // We got the target
                                        {
                                            LogMessage("- Phase" + strPhase + "B - Target found at " + targetdB.ToString() + " with ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                                            satisfiesTarget = true;
                                            minIndex = 0;
                                            maxIndex = 255;
                                        }
                                    }
                                    else  // else we keep searching
                                    {
                                        WriteToConsole("[SearchWNMissingValues] Phase" + strPhase + "B - ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") Current Target of " + intCurrentdBreading.ToString() + "dB is OVER the max gap as the reading is " + dblLastValue.ToString("F2") + " Diff is: " + Math.Abs(dblLastValue - intCurrentdBreading).ToString() + " maxGap: " + maxGap.ToString()) ;
                                    }
                                    // A miss marks the level orange in phase 3 and red in phase 4,
                                    // the last attempt.
                                    if (Math.Abs(minIndex - maxIndex) <= 1 && satisfiesTarget == false)
                                    {
                                        LogMessage("Phase" + strPhase + "B - Target not found for " + targetdB.ToString() + "dB");
                                        Brush bc = System.Windows.Media.Brushes.Orange;
                                        if (strPhase == "4")  // Last try
                                        {
                                            bc = System.Windows.Media.Brushes.Red;
                                        }
                                        _cc.ChangeToSnakeStyle(targetdB, 0, bc, "Phase" + strPhase + "B: NOT FOUND incrementing Ampli1.");
                                        satisfiesTarget = true;
                                    }
                                    else
                                    {
                                        if (dblLastValue < targetdB)
                                        {
                                            WriteToConsole("[SearchWNMissingValues] Phase " + strPhase + "B - Value is lower, go to upper half");
                                            minIndex = ampli1;
                                            ampli1 = (minIndex + maxIndex) / 2;
                                        }
                                        else
                                        {
                                            WriteToConsole("[SearchWNMissingValues] Phase " + strPhase + "B - Value is greater, go to lower half");
                                            maxIndex = ampli1;
                                            ampli1 = (minIndex + maxIndex) / 2;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // No phase 2 reading below the target is cached, so nothing is probed.
                            // The cell is marked red with the Phase 3 label in both phase 3 and
                            // phase 4.
                            _cc.ChangeToSnakeStyle(targetdB, 0, System.Windows.Media.Brushes.Red, "Phase 3: NOT FOUND");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Phase 1 for the tone runs the same search as SearchWNWithAmpli1, with
        /// SetSNDAmpliAndRead_db as the reading, the SND arrays as results and row 1 of the grid.
        /// It wakes the meter again and restarts the 60 second window before the first target.
        /// After each measured probe it pauses 4 seconds before the next one.
        /// </summary>
        private void SearchSNDWithAmpli1()
        {
            minIndex = 0;
            maxIndex = 255;

            // Wake up SLM and set dB scale
            StartSLM();
            startSLMTime = DateTime.UtcNow;

            for (int targetdB = 62; targetdB <= 120; targetdB++) //Go from the lower one to the higher one
            {
                if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60)
                {
                    StartSLM();
                    startSLMTime = DateTime.UtcNow;
                }
                if (SNDdBAmpli1[targetdB - 1] == 0 && SNDdBAmpli2[targetdB - 1] == 0)
                {
                    if (_blnCancelLoop)
                        break;

                    DisplayMessage("Phase 1: Searching SND at " + targetdB.ToString() + "dB with Ampli1");

                    maxIndex = 255;
                    ampli1 = (minIndex + maxIndex) / 2;
                    ampli2 = 0;

                    bool satisfiesTarget = false;
                    while (!satisfiesTarget)
                    {
                        // Set only when the probe was measured, so cache hits add no pause.
                        bool waitSlm = false;
                        if (_blnCancelLoop)
                            break;
                        if (_dbValues[ampli1, ampli2] != 0)
                        {
                            dblLastValue = _dbValues[ampli1, ampli2];
                            WriteToConsole("[SearchSNDWithAmpli1] Phase1 - dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") already read = " + dblLastValue.ToString("F2"));
                        }
                        else
                        {
                            dblLastValue = SetSNDAmpliAndRead_db(ampli1, ampli2, targetdB);
                            waitSlm = true;
                            _dbValues[ampli1, ampli2] = dblLastValue;
                            WriteToConsole("[SearchSNDWithAmpli1] Phase1 - dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                        }
                        intCurrentdBreading = (int)Math.Round(dblLastValue, 0);
                        
                        if (intCurrentdBreading <= 120 && intCurrentdBreading >= 62)
                        {
                            if (Math.Abs(dblLastValue - intCurrentdBreading) <= _dblMaxGap) // If dB reading and Current db is within the max gap of each other we got something
                            {
                                if (SNDdBAmpli1[intCurrentdBreading - 1] == 0 && SNDdBAmpli2[intCurrentdBreading - 1] == 0)
                                {
                                    SNDdBAmpli1[intCurrentdBreading - 1] = (ushort)ampli1;
                                    SNDdBAmpli2[intCurrentdBreading - 1] = (ushort)ampli2;
                                    SNDdBReal[intCurrentdBreading - 1] = dblLastValue;
                                    LogMessage("- Phase1 - Saving current value in advance at " + intCurrentdBreading.ToString() + "dB with real dB: " + dblLastValue.ToString("F2"));

                                    double dblDiff = Math.Abs(dblLastValue - intCurrentdBreading);
                                    Brush bc = System.Windows.Media.Brushes.Green;
                                    if (dblDiff > 1)
                                    {
                                        bc = System.Windows.Media.Brushes.Red;
                                    }
                                    else
                                            if (dblDiff > 0.2)
                                    {
                                        bc = System.Windows.Media.Brushes.Goldenrod;
                                    }
                                    //Color heatmap
                                    bc = new SolidColorBrush(HeatMapColor(dblDiff, min: 0, max: 1));

                                    // Row 1 of the cell grid holds the tone results.
                                    _cc.ChangeToSnakeStyle(intCurrentdBreading, 1, bc, "Phase 1: " + dblDiff.ToString("F2") + " (" + ampli1.ToString() + ", " + ampli2.ToString() + ")");
                                }

                                if (intCurrentdBreading == targetdB)
                                {
                                    LogMessage("- Phase1 - Target found at " + targetdB.ToString() + " with dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                                    satisfiesTarget = true;
                                }
                            }
                        }
                        if (Math.Abs(minIndex - maxIndex) <= 1 && satisfiesTarget == false)
                        {
                            LogMessage("Phase1 - Target not found for " + targetdB.ToString() + "dB");
                            _cc.ChangeToSnakeStyle(targetdB, 1, System.Windows.Media.Brushes.Yellow, "Phase 1: Not found changing Ampli1");
                            satisfiesTarget = true;
                        }
                        else
                        {
                            if (dblLastValue < targetdB)
                            {
                                WriteToConsole("[SearchSNDWithAmpli1] Phase1 - Value is lower, go to upper half");
                                minIndex = ampli1;
                                ampli1 = (minIndex + maxIndex) / 2;
                            }
                            else
                            {
                                WriteToConsole("[SearchSNDWithAmpli1] Phase1 - Value is greater, go to lower half");
                                maxIndex = ampli1;
                                ampli1 = (minIndex + maxIndex) / 2;
                            }
                        }
                        // Four second pause after a measured probe, taken after the bisection step
                        // and also after the final probe of a target.
                        if (waitSlm)
                        {
                            WriteToConsole("[SearchSNDWithAmpli1] Waiting 4s...");
                            System.Threading.Thread.Sleep(4000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Phase 2 for the tone, matching SearchWNWithAmpli2. It bisects ampli2 with ampli1 at 0
        /// for levels phase 1 left empty, resets both bounds after a hit, and pauses 4 seconds
        /// after each measured probe.
        /// </summary>
        private void SearchSNDWithAmpli2()
        {
            minIndex = 0;
            maxIndex = 255;

            for (int targetdB = 62; targetdB <= 120; targetdB++) //Go from the lower one to the higher one
            {
                if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60)
                {
                    StartSLM();
                    startSLMTime = DateTime.UtcNow;
                }
                if (SNDdBAmpli1[targetdB - 1] == 0 && SNDdBAmpli2[targetdB - 1] == 0)
                {
                    if (_blnCancelLoop)
                        break;

                    DisplayMessage("Phase 2: Searching SND at " + targetdB.ToString() + "dB with Ampli2");

                    maxIndex = 255;
                    ampli2 = (minIndex + maxIndex) / 2;
                    ampli1 = 0;

                    bool satisfiesTarget = false;
                    while (!satisfiesTarget)
                    {
                        bool waitSlm = false;
                        if (_blnCancelLoop)
                            break;
                        if (_dbValues[ampli1, ampli2] != 0)
                        {
                            dblLastValue = _dbValues[ampli1, ampli2];
                            WriteToConsole("[SearchSNDWithAmpli2] Phase 2 - dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") already read = " + dblLastValue.ToString("F2"));
                        }
                        else
                        {
                            dblLastValue = SetSNDAmpliAndRead_db(ampli1, ampli2, targetdB);
                            waitSlm = true;
                            _dbValues[ampli1, ampli2] = dblLastValue;
                            WriteToConsole("[SearchSNDWithAmpli2] Phase 2 - dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                        }
                        intCurrentdBreading = (int)Math.Round(dblLastValue, 0);

                        if (intCurrentdBreading <= 120 && intCurrentdBreading >= 62)
                        {
                            if (Math.Abs(dblLastValue - intCurrentdBreading) <= _dblMaxGap) // If dB reading and Current db is within the max gap of each other we got something
                            {
                                if (SNDdBAmpli1[intCurrentdBreading - 1] == 0 && SNDdBAmpli2[intCurrentdBreading - 1] == 0)
                                {
                                    SNDdBAmpli1[intCurrentdBreading - 1] = (ushort)ampli1;
                                    SNDdBAmpli2[intCurrentdBreading - 1] = (ushort)ampli2;
                                    SNDdBReal[intCurrentdBreading - 1] = dblLastValue;
                                    LogMessage("- Phase 2 - Saving current value in advance at " + intCurrentdBreading.ToString() + "dB with real dB: " + dblLastValue.ToString("F2"));

                                    double dblDiff = Math.Abs(dblLastValue - intCurrentdBreading);
                                    Brush bc = System.Windows.Media.Brushes.Green;
                                    if (dblDiff > 1)
                                    {
                                        bc = System.Windows.Media.Brushes.Red;
                                    }
                                    else
                                            if (dblDiff > 0.2)
                                    {
                                        bc = System.Windows.Media.Brushes.Goldenrod;
                                    }
                                    //Color heatmap
                                    bc = new SolidColorBrush(HeatMapColor(dblDiff, min: 0, max: 1));

                                    _cc.ChangeToSnakeStyle(intCurrentdBreading, 1, bc, "Phase 2: " + dblDiff.ToString("F2") + " (" + ampli1.ToString() + ", " + ampli2.ToString() + ")");
                                }

                                if (intCurrentdBreading == targetdB)
                                {
                                    LogMessage("- Phase 2 - Target found at " + targetdB.ToString() + " with dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                                    satisfiesTarget = true;
                                    minIndex = 0;
                                    maxIndex = 255;
                                }
                            }
                        }
                        if (Math.Abs(minIndex - maxIndex) <= 1 && satisfiesTarget == false)
                        {
                            LogMessage("Phase 2 - Target not found for " + targetdB.ToString() + "dB");
                            _cc.ChangeToSnakeStyle(targetdB, 1, System.Windows.Media.Brushes.Yellow, "Phase 2: Not found changing Ampli2");
                            satisfiesTarget = true;
                        }
                        else
                        {
                            if (dblLastValue < targetdB)
                            {
                                WriteToConsole("[SearchSNDWithAmpli2] Phase 2 - Value is lower, go to upper half");
                                minIndex = ampli2;
                                ampli2 = (minIndex + maxIndex) / 2;
                            }
                            else
                            {
                                WriteToConsole("[SearchSNDWithAmpli2] Phase 2 - Value is greater, go to lower half");
                                maxIndex = ampli2;
                                ampli2 = (minIndex + maxIndex) / 2;
                            }
                        }
                        if (waitSlm)
                        {
                            WriteToConsole("[SearchSNDWithAmpli2] Waiting 4s...");
                            System.Threading.Thread.Sleep(4000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Phases 3 and 4 for the tone follow SearchWNMissingValues step for step, using the SND
        /// arrays and grid row 1. Both parts pause 4 seconds after each measured probe.
        /// </summary>
        private void SearchSNDMissingValues(string strPhase, double maxGap)
        {
            for (int targetdB = 120; targetdB >= 62; targetdB--) //Go from the highest one to the lower one
            {
                if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60)
                {
                    StartSLM();
                    startSLMTime = DateTime.UtcNow;
                }
                // Row zero for part A's scan, reset for each level.
                ampli1 = 0;
                ampli2 = 0;

                if (_blnCancelLoop)
                    break;

                if (SNDdBAmpli1[targetdB - 1] == 0 && SNDdBAmpli2[targetdB - 1] == 0)
                {
                    DisplayMessage("Phase"+ strPhase + "A: Searching pair for " + targetdB.ToString() + "dB");

                    int closestAmpli1 = -1;
                    double dblClosestDif = 999;
                    bool found = false;
                    ampli1 = 0;

                    while (ampli1 <= 255)
                    {
                        if (_blnCancelLoop)
                            break;
                        // Same choice as for noise: the nearest cached reading strictly below the
                        // target, taken from the phase 1 row.
                        if (_dbValues[ampli1, ampli2] != 0 && _dbValues[ampli1, ampli2] < targetdB && Math.Abs(_dbValues[ampli1, ampli2] - targetdB) < dblClosestDif)
                        {
                            dblClosestDif = Math.Abs(_dbValues[ampli1, ampli2] - targetdB);
                            closestAmpli1 = ampli1;
                            found = true;
                        }
                        ampli1++;
                    }
                    if (found == true)
                    {
                        ampli1 = closestAmpli1;
                        LogMessage("Phase" + strPhase + "A - Found closest " + _dbValues[ampli1, ampli2].ToString("F2") + "dB with ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ")");

                        minIndex = 0;
                        maxIndex = 255;
                        ampli2 = (minIndex + maxIndex) / 2;
                        bool satisfiesTarget = false;
                        while (satisfiesTarget == false)
                        {
                            bool waitSlm = false;
                            if (_blnCancelLoop)
                                break;
                            if (_dbValues[ampli1, ampli2] != 0)
                            {
                                dblLastValue = _dbValues[ampli1, ampli2];
                                WriteToConsole("[SearchSNDMissingValues] Phase" + strPhase + "A - dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") already read = " + dblLastValue.ToString("F2"));
                            }
                            else
                            {
                                dblLastValue = SetSNDAmpliAndRead_db(ampli1, ampli2, targetdB);
                                waitSlm = true;
                                _dbValues[ampli1, ampli2] = dblLastValue;
                                WriteToConsole("[SearchSNDMissingValues] Phase" + strPhase + "A - dbValue(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                            }
                            // As in the noise version, the slot is the target, and maxGap decides
                            // acceptance against it.
                            intCurrentdBreading = targetdB;

                            if (intCurrentdBreading <= 120 && intCurrentdBreading >= 62)
                            {
                                if (Math.Abs(dblLastValue - intCurrentdBreading) <= maxGap) // If reading and Current target key within extended gap of each other
                                {
                                    if (SNDdBAmpli1[intCurrentdBreading - 1] == 0 && SNDdBAmpli2[intCurrentdBreading - 1] == 0)
                                    {
                                        SNDdBAmpli1[intCurrentdBreading - 1] = (ushort)ampli1;
                                        SNDdBAmpli2[intCurrentdBreading - 1] = (ushort)ampli2;
                                        SNDdBReal[intCurrentdBreading - 1] = dblLastValue;
                                        LogMessage("- Phase" + strPhase + "A - Saving current value in advance at " + intCurrentdBreading.ToString() + "dB with real dB: " + dblLastValue.ToString("F1"));

                                        double dblDiff = Math.Abs(dblLastValue - intCurrentdBreading);
                                        Brush bc = System.Windows.Media.Brushes.Green;
                                        if (dblDiff > 1)
                                        {
                                            bc = System.Windows.Media.Brushes.Red;
                                        }
                                        else
                                                if (dblDiff > 0.2)
                                        {
                                            bc = System.Windows.Media.Brushes.Goldenrod;
                                        }
                                        //Color heatmap
                                        bc = new SolidColorBrush(HeatMapColor(dblDiff, min: 0, max: 1));

                                        _cc.ChangeToSnakeStyle(intCurrentdBreading, 1, bc, "Phase " + strPhase + "A: " + dblDiff.ToString("F2") + " (" + ampli1.ToString() + ", " + ampli2.ToString() + ")");
                                    }

                                    if (intCurrentdBreading == targetdB)
                                    {
                                        LogMessage("- Phase" + strPhase + "A - Target found at " + targetdB.ToString() + " with ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                                        satisfiesTarget = true;
                                        minIndex = 0;
                                        maxIndex = 255;
                                    }
                                }
                                // A miss clears found so part B gets a turn.
                                if (Math.Abs(minIndex - maxIndex) <= 1 && satisfiesTarget == false)
                                {
                                    LogMessage("Phase" + strPhase + "A - Target not found for " + targetdB.ToString() + "dB");
                                    _cc.ChangeToSnakeStyle(targetdB, 1, System.Windows.Media.Brushes.Yellow, "Phase " + strPhase + "A: Not found");
                                    found = false;
                                    satisfiesTarget = true;
                                }
                                else
                                {
                                    if (dblLastValue < targetdB)
                                    {
                                        WriteToConsole("[SearchSNDMissingValues] Phase" + strPhase + "A - Value is lower, go to upper half");
                                        minIndex = ampli2;
                                        ampli2 = (minIndex + maxIndex) / 2;
                                    }
                                    else
                                    {
                                        WriteToConsole("[SearchSNDMissingValues] Phase" + strPhase + "A - Value is greater, go to lower half");
                                        maxIndex = ampli2;
                                        ampli2 = (minIndex + maxIndex) / 2;
                                    }
                                }
                            }
                            // The pause follows each measured probe, including the last one of a
                            // level.
                            if (waitSlm)
                            {
                                WriteToConsole("[SearchSNDMissingValues] Waiting 4s...");
                                System.Threading.Thread.Sleep(4000);
                            }
                        }
                    }
                    // Part B uses the phase 2 column [0, ampli2].
                    if (!found)
                    {
                        int closestAmpli2 = -1;
                        dblClosestDif = 999;
                        found = false;
                        ampli1 = 0;
                        DisplayMessage("Phase" + strPhase + "B: Searching pair for " + targetdB.ToString() + "dB");

                        ampli2 = 0;
                        while (ampli2 <= 255)
                        {
                            if (_blnCancelLoop)
                                break;
                            if (_dbValues[ampli1, ampli2] != 0 && _dbValues[ampli1, ampli2] < targetdB && Math.Abs(_dbValues[ampli1, ampli2] - targetdB) < dblClosestDif)
                            {
                                dblClosestDif = Math.Abs(_dbValues[ampli1, ampli2] - targetdB);
                                closestAmpli2 = ampli2;
                                found = true;
                            }
                            ampli2++;
                        }

                        if (found)
                        {
                            ampli2 = closestAmpli2;
                            LogMessage("Phase" + strPhase + "B - Found closest " + _dbValues[ampli1, ampli2].ToString("F2") + "dB with ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ")");

                            ampli1 = 0;
                            minIndex = 0;
                            maxIndex = 255;
                            // ampli1 is bisected from 127 with ampli2 held at the chosen cached
                            // value.
                            ampli1 = (minIndex + maxIndex) / 2;
                            bool satisfiesTarget = false;
                            while (!satisfiesTarget)
                            {
                                bool waitSlm = false;
                                if (_blnCancelLoop)
                                    break;
                                if (_dbValues[ampli1, ampli2] != 0)
                                {
                                    dblLastValue = _dbValues[ampli1, ampli2];
                                    WriteToConsole("[SearchSNDMissingValues] Phase" + strPhase + "B - ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") already read = " + dblLastValue.ToString("F2"));
                                }
                                else
                                {
                                    dblLastValue = SetSNDAmpliAndRead_db(ampli1, ampli2, targetdB);
                                    waitSlm = true;
                                    _dbValues[ampli1, ampli2] = dblLastValue;
                                    WriteToConsole("[SearchSNDMissingValues] Phase" + strPhase + "B - ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                                }
                                intCurrentdBreading = targetdB;

                                if (intCurrentdBreading <= 120 && intCurrentdBreading >= 62)
                                {
                                    if (Math.Abs(dblLastValue - intCurrentdBreading) <= maxGap) // If dB reading and Current db is within the max gap of each other we got something
                                    {
                                        if (SNDdBAmpli1[intCurrentdBreading - 1] == 0 && SNDdBAmpli2[intCurrentdBreading - 1] == 0)
                                        {
                                            SNDdBAmpli1[intCurrentdBreading - 1] = (ushort)ampli1;
                                            SNDdBAmpli2[intCurrentdBreading - 1] = (ushort)ampli2;
                                            SNDdBReal[intCurrentdBreading - 1] = dblLastValue;
                                            LogMessage("- Phase" + strPhase + "B - Saving current value in advance at " + intCurrentdBreading.ToString() + "dB with real dB: " + dblLastValue.ToString("F1"));

                                            double dblDiff = Math.Abs(dblLastValue - intCurrentdBreading);
                                            Brush bc = System.Windows.Media.Brushes.Green;
                                            if (dblDiff > 1)
                                            {
                                                bc = System.Windows.Media.Brushes.Red;
                                            }
                                            else
                                                    if (dblDiff > 0.2)
                                            {
                                                bc = System.Windows.Media.Brushes.Goldenrod;
                                            }
                                            //Color heatmap
                                            bc = new SolidColorBrush(HeatMapColor(dblDiff, min: 0, max: 1));

                                            _cc.ChangeToSnakeStyle(intCurrentdBreading, 1, bc, "Phase " + strPhase + "B: " + dblDiff.ToString("F2") + " (" + ampli1.ToString() + ", " + ampli2.ToString() + ")");
                                        }

                                        if (intCurrentdBreading == targetdB)
                                        {
                                            LogMessage("- Phase" + strPhase + "B - Target found at " + targetdB.ToString() + " with ampli(" + ampli1.ToString() + ", " + ampli2.ToString() + ") = " + dblLastValue.ToString("F2"));
                                            satisfiesTarget = true;
                                            minIndex = 0;
                                            maxIndex = 255;
                                        }
                                    }
                                    if (Math.Abs(minIndex - maxIndex) <= 1 && satisfiesTarget == false)
                                    {
                                        LogMessage("Phase" + strPhase + "B - Target not found for " + targetdB.ToString() + "dB");
                                        // Orange for phase 3, red for phase 4.
                                        Brush bc = System.Windows.Media.Brushes.Orange;
                                        if (strPhase == "4") // Last try
                                        {
                                            bc = System.Windows.Media.Brushes.Red;
                                        }

                                        _cc.ChangeToSnakeStyle(targetdB, 1, bc, "Phase " + strPhase + "B: NOT FOUND");
                                        satisfiesTarget = true;
                                    }
                                    else
                                    {
                                        if (dblLastValue < targetdB)
                                        {
                                            WriteToConsole("[SearchSNDMissingValues] Phase" + strPhase + "B - Value is lower, go to upper half");
                                            minIndex = ampli1;
                                            ampli1 = (minIndex + maxIndex) / 2;
                                        }
                                        else
                                        {
                                            WriteToConsole("[SearchSNDMissingValues] Phase" + strPhase + "B - Value is greater, go to lower half");
                                            maxIndex = ampli1;
                                            ampli1 = (minIndex + maxIndex) / 2;
                                        }
                                    }
                                }
                                if (waitSlm)
                                {
                                    WriteToConsole("[SearchSNDMissingValues] Waiting 4s...");
                                    System.Threading.Thread.Sleep(4000);
                                }
                            }
                        }
                        else
                        {
                            // No candidate in the phase 2 column, so the cell gets a red mark
                            // without any probing.
                            _cc.ChangeToSnakeStyle(targetdB, 1, System.Windows.Media.Brushes.Red, "Phase 3: NOT FOUND");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a value between min and max onto a green-yellow-red scale with alpha 255. A ratio
        /// of 0 gives green (0, 255, 0), 0.5 gives yellow (255, 255, 0) and 1 gives red (255, 0,
        /// 0). Every call in this class passes a non-negative gap with min 0 and max 1.
        /// </summary>
        public System.Windows.Media.Color HeatMapColor(double value, double min, double max)
        {
            byte red;
            byte green;
            byte blue;

            double ratio = (value - min) / (max - min);
            // Clamps the ratio to max, which with max 1 caps it at 1, so green bottoms out at 0.
            if (ratio > max)
                ratio = max;
            if (ratio < 0.5)
            {
                // Convert.ToByte rounds to the nearest integer, with halves going to even. A ratio
                // of 0.25 gives 255 * 0.5 = 127.5, which rounds to 128.
                red = Convert.ToByte(255.0 * (ratio * 2)); //Red grows from 0 to 255
                green = 255; //Green is always fully saturated
                blue = 0; //Blue is always zero.
            }
            else
            {
                red = 255;  //Red is always fully saturated
                // A ratio of 0.75 gives 255 * 0.25 * 2 = 127.5, which also rounds to 128.
                green = Convert.ToByte(255.0 * (1.0 - ratio) * 2); // Green decreases from 255 to 0
                blue = 0;
            }

            return Color.FromArgb(255, red, green, blue);
        }

        /// <summary>
        /// Writes the message to the console, appends it to lstData, scrolls the list to its end
        /// and calls MainWindow.DoEvents. Items.Add goes through the dispatcher, but the visual
        /// tree walk and the scroll run on the calling thread. So the method has to be called on
        /// the UI thread, as the calibration methods do.
        /// </summary>
        private void LogMessage(string strmsg)
        {
            WriteToConsole("[LogMessage] " + strmsg);
            lstData.Dispatcher.Invoke(() =>
            {
                lstData.Items.Add(strmsg);
            });
            // Before its template is applied the list has no visual children, so scrolling is
            // skipped.
            if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(lstData) > 0)
            {
                // Relies on the list's template having a Border as its first child and a
                // ScrollViewer as the Border's first child; any other layout makes these casts
                // throw InvalidCastException.
                Border border = (Border)System.Windows.Media.VisualTreeHelper.GetChild(lstData, 0);
                ScrollViewer scrollViewer = (ScrollViewer)System.Windows.Media.VisualTreeHelper.GetChild(border, 0);
                scrollViewer.ScrollToBottom();
            }
            lstData.InvalidateVisual();
            MainWindow.DoEvents();
        }

        /// <summary>
        /// Shows one status line in the message bar, replacing the previous one, logs it to the
        /// console with a timestamp, then calls MainWindow.DoEvents.
        /// </summary>
        private void DisplayMessage(string strmsg)
        {
            WriteToConsole("[DisplayMessage] " + strmsg);
            txbMessageBar.Dispatcher.Invoke(() =>
            {
                txbMessageBar.Text = strmsg;
            });
            txbMessageBar.InvalidateVisual();
            MainWindow.DoEvents();
        }

        /// <summary>
        /// Sets both noise amplitudes, clears the sent flag and forces a broadcast, then waits
        /// until the view model reports it sent or the run is cancelled. It sleeps for
        /// SlmIntegrationTime milliseconds, reads the meter until five readings in a row are
        /// identical, and returns their value. The reading loop has no limit of its own, so a meter
        /// whose value keeps changing keeps it reading.
        /// </summary>
        private double SetWNAmpliAndRead_db(int Ampli1, int Ampli2, int findingDB)
        {
            // Set new Ampli1, Ampli2
            _myViewModel.TestEnvWNoiseAmplitudeAmpli2Cal = Ampli2;
            _myViewModel.TestEnvWNoiseAmplitudeAmpli1Cal = Ampli1;
            // Cleared before the broadcast so the loop below passes only once the view model sets
            // it true again.
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.ForceCalibrationBroadcast();

            // Wait for this command to arrive
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Setting Ampli(" + Ampli1.ToString() + ", " + Ampli2.ToString() + ")");
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop);
            WriteToConsole("[SetWNAmpliAndRead_db] Waiting " + (_myViewModel.SlmIntegrationTime / 1000).ToString("F0") + "s...");
            // SlmIntegrationTime is taken as milliseconds here, while the log above divides it by
            // 1000 to print seconds.
            System.Threading.Thread.Sleep((int) _myViewModel.SlmIntegrationTime);

            double dblTemp;
            double last_dblTemp = 0;
            double dblValues = 0;
            // Any change from the previous reading sets i back to 0 and restarts the sum with the
            // new value; the loop's i++ then makes it 1, so the sum always holds consecutive equal
            // readings. Readings 84.9, 85.1, 85.1, 85.1, 85.1, 85.1 reset at the second one, sum
            // 85.1 five times and return 85.1.
            for (int i = 0; i < 5; i++)
            {
                dblTemp = ReadCurrent_dB();
                dblValues += dblTemp;
                // check five value are the same spaced by 1 second
                if (i != 0 && dblTemp != last_dblTemp)
                {
                    i = 0;
                    dblValues = dblTemp;
                }
                last_dblTemp = dblTemp;
            }
            // Dividing the sum of five equal readings returns that reading, up to floating-point
            // rounding; five zero replies give 0.
            dblTemp = dblValues / 5;

            // Logs the amplitudes read back from the view model next to the averaged reading.
            string strmsg = findingDB.ToString() + " - WN Db  -> Ampli(" + _myViewModel.TestEnvWNoiseAmplitudeAmpli1Cal.ToString() + ", " + _myViewModel.TestEnvWNoiseAmplitudeAmpli2Cal.ToString() + ") actual reading: " + dblTemp.ToString("F2") + "dB";
            LogMessage(strmsg);

            return dblTemp;
        }

        /// <summary>
        /// Tone version of SetWNAmpliAndRead_db. It sets both tone amplitudes, frequency setting
        /// 3000, pulse enabled and tone active, waits for the broadcast, and sleeps
        /// SlmIntegrationTime minus 2000 ms; for example, 5000 gives a 3000 ms sleep. It then uses
        /// the same five-identical-readings loop. SlmIntegrationTime must be at least 2000 here,
        /// because Thread.Sleep rejects negative values other than -1, which it takes as waiting
        /// forever.
        /// </summary>
        private double SetSNDAmpliAndRead_db(int Ampli1, int Ampli2, int findingDB)
        {
            // Enable Tone and Pulse to get actual reading from SLM
            _myViewModel.TestSoundAmplitudeAmpli1Cal = Ampli1;
            _myViewModel.TestSoundAmplitudeAmpli2Cal = Ampli2;
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.TestPulseEnabled = true;
            // The sent flag is cleared between setting the values and the broadcast, as in the
            // noise version.
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.TestSoundActiveInPulse = true;
            _myViewModel.ForceCalibrationBroadcast();

            // Wait for this command to arrive
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting broadcast sent...");
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop);

            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting " + ((_myViewModel.SlmIntegrationTime / 1000) - 2).ToString() + "s...");
            // Wait to get actual reading of current db
            System.Threading.Thread.Sleep(_myViewModel.SlmIntegrationTime - 2000);

            // Default reading rate is once per second. Get 5 values to average. 0.1 resolution

            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting 5 identical results...");
            double dblTemp;
            double last_dblTemp = 0;
            double dblValues = 0;
            // Same consecutive-equal loop as in the noise version: a change restarts the count,
            // and the result is the repeated value.
            for (int i = 0; i < 5; i++)
            {
                dblTemp = ReadCurrent_dB();
                dblValues += dblTemp;
                // check five value are the same spaced by 1 second
                if (i != 0 && dblTemp != last_dblTemp)
                {
                    i = 0;
                    dblValues = dblTemp;
                }
                last_dblTemp = dblTemp;
            }
            dblTemp = dblValues / 5;

            string strmsg = findingDB.ToString() + " - SND Db  -> Ampli(" + _myViewModel.TestSoundAmplitudeAmpli1Cal.ToString() + ", " + _myViewModel.TestSoundAmplitudeAmpli2Cal.ToString() + ") actual reading " + dblTemp.ToString("F2") + "dB";
            LogMessage(strmsg);

            return dblTemp;
        }

        /// <summary>
        /// Opens the meter port found by FindSLM with the same line settings and a 1000 ms write
        /// timeout, and it stays open until the end of BtnCalibrate_Click. An exception from Open
        /// is not caught in this method.
        /// </summary>
        private void OpenSLM(string port)
        {
            _SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One);
            _SerialDevice.BaudRate = 115200;
            _SerialDevice.Handshake = Handshake.None;
            _SerialDevice.RtsEnable = true;
            _SerialDevice.WriteTimeout = 1000;
            _SerialDevice.Open();

        }

        /// <summary>
        /// Writes the wake command, then waits 1000 ms in 10 ms sleeps. millis is a double, but
        /// 1000 minus multiples of 10 is exact, so it reaches exactly 0 after 100 steps and the
        /// loop ends.
        /// </summary>
        private void StartSLM()
        {
            string message = "#1,S1,M1,Y0,T0;";  // Wake up SLM and set to dBA SPL and 1 second refresh rate
            _SerialDevice.Write(message);
            double millis = 1000;
            WriteToConsole("[StartSLM] Awake SLM and Wait 1 second");
            while (millis != 0)
            {
                System.Threading.Thread.Sleep(10);
                millis -= 10;
            }
        }

        /// <summary>
        /// Writes the sleep command and waits 200 ms before the caller closes the port.
        /// </summary>
        private void StopSLM()
        {
            string message = "#1,S0;";  // Sleep SLM
            _SerialDevice.Write(message);
            System.Threading.Thread.Sleep(200);
        }

        /// <summary>
        /// Empties the input buffer, sends "#1;", collects the reply until it ends with ';' and
        /// logs it. The 2000 ms limit restarts whenever data arrives, so it measures silence rather
        /// than total time.
        /// </summary>
        private void ReadSLMConfig()
        {
            string strMessage = "#1;";
            // Discards repeatedly, with 10 ms pauses, until nothing is waiting, so bytes still
            // arriving after the first discard are dropped too.
            while (_SerialDevice.BytesToRead != 0)
            {
                _SerialDevice.DiscardInBuffer();
                System.Threading.Thread.Sleep(10);
            }
            string strResp = string.Empty;
            _SerialDevice.Write(strMessage);
            Console.Write("Wait reply... ");
            long startTicks = DateTime.Now.Ticks;
            System.Threading.Thread.Sleep(10);
            while (((DateTime.Now.Ticks - startTicks) / 10000) < 2000)
            {
                if (_SerialDevice.BytesToRead > 0)
                {
                    strResp += _SerialDevice.ReadExisting();
                    startTicks = DateTime.Now.Ticks;
                    if (strResp.Substring(strResp.Length - 1, 1) == ";")
                        break;
                }
                System.Threading.Thread.Sleep(10);
            }
            WriteToConsole("[ReadSLMConfig] Received: " + strResp);

        }

        /// <summary>
        /// Sends the same query FindSLM uses and parses the level from the reply. The fourth
        /// comma-separated field must begin with "S", and the rest of it, without a trailing ';',
        /// is parsed with the invariant culture, so a decimal point is expected whatever the system
        /// locale. A fourth field of "S85.3;" gives 85.3. The result is 0 when the reply is empty,
        /// has fewer than four fields, starts that field with another letter, or does not parse.
        /// </summary>
        private double ReadCurrent_dB()
        {
            //&& Weighting=>"A" && T0 = 1 second
            double dBReading = 0;

            string strMessage = "#2,i,1,S?;";
            // Stale bytes are drained first so the reply read below answers this query.
            while (_SerialDevice.BytesToRead != 0)
            {
                _SerialDevice.DiscardInBuffer();
                System.Threading.Thread.Sleep(10);
            }
            string strResp = string.Empty;
            _SerialDevice.Write(strMessage);
            WriteToConsole("[ReadCurrent_dB] Wait reply... ");
            long startTicks = DateTime.Now.Ticks;
            while (((DateTime.Now.Ticks - startTicks) / 10000) < 2000)
            {
                if (_SerialDevice.BytesToRead > 0)
                {
                    strResp += _SerialDevice.ReadExisting();
                    // Each chunk restarts the 2000 ms limit, so a reply arriving in pieces gets 2
                    // seconds after its last piece, unlike the fixed limit in FindSLM.
                    startTicks = DateTime.Now.Ticks;
                    if (strResp.Substring(strResp.Length - 1, 1) == ";")
                        break;
                }
                System.Threading.Thread.Sleep(10);
            }
            WriteToConsole("[ReadCurrent_dB] Received: " + strResp);
            string[] strData = strResp.Split(',');
            if (strData.Length > 3 && strData[3].Substring(0, 1) == "S")
            {
                string strdb = strData[3].Substring(1);
                // The ';' is present when the level is the last field; when more fields follow,
                // the fourth field has no ';' and is used as it is.
                if (strdb.Substring(strdb.Length - 1) == ";")
                {
                    strdb = strdb.Substring(0, strdb.Length -1);
                }
                // TryParse sets dblValue to 0 when the text does not parse, so a garbled level
                // reads as 0, which the search methods then treat as an unread cache entry.
                // NumberStyles.Number also admits a leading sign and thousands separators.
                double.TryParse(strdb, NumberStyles.Number, CultureInfo.InvariantCulture, out double dblValue);
                dBReading = dblValue;
            }
            return dBReading;
        }
    }
}
