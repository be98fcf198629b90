/*
 * Calibrates the speaker by searching, for each target from 62 to 120 dB, a pot pair or PCM level
 * code whose meter reading lies within 0.4 dB, first for white noise and then for a 3 kHz tone. A
 * worker thread started on load scans the serial ports for the meter and reveals CALIBRATE when
 * one answers. Calibration runs inside the click handler on the UI thread: settings go out through
 * the shared view model, each broadcast is awaited, readings are cached per list position, and
 * results fill tables indexed by dB minus one. Cancelling sets _blnCancelLoop, which the search
 * and wait loops test between steps.
 */
using MahApps.Metro.Controls;
using StartlePPI.Classes;
using StartlePPI.ViewModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for AutoCalibrationPPI.xaml
    /// </summary>
    public partial class AutoCalibrationPPI : MetroWindow
    {
        /// <summary>
        /// Name of the port where FindSLM saw meter output; it stays empty when no port answered,
        /// and OpenSLM uses it when calibration starts.
        /// </summary>
        private string _strPort;
        /// <summary>
        /// FindSLM creates and disposes one instance per port it probes; OpenSLM then replaces it
        /// with the instance used for every reading, which is closed at the end of
        /// BtnCalibrate_Click.
        /// </summary>
        private SerialPort _SerialDevice; //serial port connected to the ESP32 with the sound level meter connection

        /// <summary>
        /// Set by CANCEL or CLOSE, or when the user declines to continue after PreCheckMaxLevels;
        /// cleared at the start of each calibration. The search loops and the broadcast waits stop
        /// once it is true.
        /// </summary>
        private bool _blnCancelLoop; //user canceled flag
        /// <summary>
        /// Tolerance in dB: a reading is saved only if it lies within this distance of the nearest
        /// whole dB, so 87.3 saves 87 dB but 87.45 saves nothing. The max-level check, the
        /// nearby-pair stop rule and the plots use the same value.
        /// </summary>
        private readonly double _dblMaxGap = 0.4; //maximum acceptable distance between the found value and the target db value
        /// <summary>
        /// The four pot tables are indexed by dB minus one (entry 99 holds 100 dB), and only
        /// entries 61 to 119 are ever filled. Zero in both pots of an entry means that target has
        /// not been saved yet.
        /// </summary>
        public ushort[] WNdBPot0_PPI = new ushort[120]; //array with the saved values of Pot0 for (WN, 120 dB)
        public ushort[] WNdBPot1_PPI = new ushort[120]; //array with the saved values of Pot1 for (WN, 120 dB)
        /// <summary>
        /// Measured level stored with each saved pair: either the in-tolerance reading or the
        /// nearest reading written out of tolerance.
        /// </summary>
        public double[] WNdBReal = new double[120]; //array with the saved real readed values of(WN, 120 dB)
        public ushort[] SNDdBPot0_PPI = new ushort[120]; //array with Pot0 for (SND, 120 dB)
        public ushort[] SNDdBPot1_PPI = new ushort[120]; //array with Pot1 for (SND, 120 dB)
        public double[] SNDdBReal = new double[120]; //array with the saved real readed values of(SND, 120 dB)
        /// <summary>
        /// Reading cache indexed by position in the sorted pair list, not by dB; 0 means not read
        /// yet. It is cleared before each pass, so all targets of one sound type share their
        /// readings.
        /// </summary>
        private readonly double[] _dbValues = new double[20000]; //dBValues temporany storage while reading

        /// <summary>
        /// Taken from MainWindow.myViewModel when CALIBRATE is pressed; the SAVE path reads the
        /// cage serial number from it.
        /// </summary>
        private ProgramInfoViewModel _myViewModel;
        private CellCollectionFC _cc;
        /// <summary>
        /// Pair most recently sent by readPair: pot0 takes the list entry's Pot1 and pot1 takes its
        /// Pot2.
        /// </summary>
        private int pot1, pot0;
        /// <summary>
        /// Time of the last StartSLM call; readPair and CoolDownPause call it again once more than
        /// 60 s have passed.
        /// </summary>
        private DateTime startSLMTime;
        private double dblLastValue;

        /// <summary>
        /// Bounds of the binary search over the sorted list for the current target; both are reset
        /// for every target.
        /// </summary>
        private int minIndex;
        private int maxIndex = 255;
        private CalibrationDiffPlot _plotWN;
        private CalibrationDiffPlot _plotSND;
        /// <summary>
        /// Pairs whose truncated estimate is below this value or above 140 are left out of the
        /// search list.
        /// </summary>
        private const int TABLE_MIN_ESTIMATED_DB = 45;   // off-scale below this is ignored
        /// <summary>
        /// Added to every nonzero pot position before the voltage model, while pot 0 stays at 0;
        /// with it, pot 1 counts as 1.3 steps.
        /// </summary>
        private const double POT_OFFSET_STEPS = 0.3;     // analog of ((pot*255/50k)+0.3)/255
        /// <summary>
        /// Step counts for the nearby-pair scan after the binary search: up to 8 list positions
        /// toward the target, then up to 3 the other way.
        /// </summary>
        private const int NEAR_PAIRS_TOWARDS_TARGET = 8; // tried first, on the side the expected adjustment points to
        private const int NEAR_PAIRS_OPPOSITE_SIDE = 3;  // then a few on the opposite side (model correction)
        private const int PCM_SEARCH_MAX_READINGS = 4;   // max readings wasted hunting a target: jump + nearby pairs
        /// <summary>
        /// Targets of at least 105 dB are followed by a silence as long as their search took,
        /// capped by COOL_MAX_SECONDS; a 45 s search gives 30 s of silence.
        /// </summary>
        private const int COOL_THRESHOLD_DB = 105;       // cool down pause for targets from this level
        private const double COOL_MAX_SECONDS = 30.0;    // longest silence paid per reading (trimmed readings)
        /// <summary>
        /// Widens the tolerance to 0.6 dB for one re-read of the nearest pair; it is also the jump
        /// size that restarts the paired white-noise readings.
        /// </summary>
        private const double BORDERLINE_EXTRA_DB = 0.2;  // extra allowance for corner/far-sensor readings
        /// <summary>
        /// Set true once a continuous-tone packet has been confirmed; the silence step, the
        /// precheck and the end of the run then stop the tone with SendContinuousTone(0, 0, 0).
        /// </summary>
        private bool _sndContinuous = false; // the 3 kHz tone is played continuously
        /// <summary>
        /// Settle delay after starting a continuous tone, and the time limit of ReadStable_dB.
        /// </summary>
        private const int CONT_SETTLE_MS = 1500; // tone settling wait when the level changes
        private const int CONT_MAX_READ_MS = 20000; // max wait for a stable reading
        private double[,] _dbCouples = new double[256, 256];

        /// <summary>
        /// Builds the two deviation plots over the 62 to 120 dB axis with the 0.4 dB band and binds
        /// their models to the PlotViews of the layout.
        /// </summary>
        public AutoCalibrationPPI()
        {
            InitializeComponent();
            _plotWN = new CalibrationDiffPlot("White Noise", "Target (dB)", 62, 120, _dblMaxGap);
            _plotSND = new CalibrationDiffPlot("Sound 3 kHz", "Target (dB)", 62, 120, _dblMaxGap);
            plotWN.Model = _plotWN.Model;
            plotSND.Model = _plotSND.Model;
            txbMessageBar.Text = "";
        }

        /// <summary>
        /// Creates the CellCollectionFC (59, 2) that InitializeGrid places, then probes the serial
        /// ports on a separate thread so the window is not held during the two-second listen on
        /// each silent port.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            _cc = new CellCollectionFC(59, 2);
            InitializeGrid();
            var slm = new Thread(FindSLM); 
            slm.Start();
        }

        /// <summary>
        /// Places every cell into CellsGrid: the first index of Cells is the target column (0 for
        /// 62 dB, 58 for 120 dB) and the second picks the row, 0 for white noise and 1 for the
        /// tone. Clearing first lets it run again without duplicate children.
        /// </summary>
        private void InitializeGrid()
        {
            CellsGrid.Children.Clear(); //Clears all previous cells if exists
            CellsGrid.ColumnDefinitions.Clear();
            CellsGrid.RowDefinitions.Clear();

            int totalCols = 59; // one column for each dB target (62..120)

            for (int i = 0; i < totalCols; i++)
            {
                CellsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            }

            CellsGrid.RowDefinitions.Add(new RowDefinition()); // White-noise
            CellsGrid.RowDefinitions.Add(new RowDefinition()); // Oscillator

            // Here col walks the two sound rows and row walks the 59 target columns, matching the
            // Cells[target, sound] order.
            for (int col = 0; col < 2; col++)
            {
                for (int row = 0; row < totalCols; row++)
                {
                    Grid.SetColumn(_cc.Cells[row, col], row); //add col in the index position
                    Grid.SetRow(_cc.Cells[row, col], col); // add row to see if ws white-noise or oscillator
                    CellsGrid.Children.Add(_cc.Cells[row, col]);
                }
            }

        }

        /// <summary>
        /// Runs on the worker thread started in WindowLoaded, so every UI change goes through a
        /// Dispatcher. Ports are probed from the end of the GetPortNames list, and a port is
        /// accepted once its accumulated text contains both '[' and ';', the same markers
        /// ReadCurrent_dB parses. Each probed port is closed and disposed whether or not it
        /// matched, and the first match ends the scan.
        /// </summary>
        private void FindSLM()
        {
            string[] ArrayComPortsNames = SerialPort.GetPortNames(); 

            _strPort = "";
            foreach (var port in ArrayComPortsNames.Reverse())
            {
                txbMessageBar.Dispatcher.Invoke(new Action(() => { txbMessageBar.Text = "Searching Sound Level Meter on port " + port; }));
                _SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
                {BaudRate = 115200, Handshake = Handshake.None, WriteTimeout = 500};
                _SerialDevice.RtsEnable = false;
                try
                {
                    _SerialDevice.Open();
                    _SerialDevice.DiscardInBuffer();

                    string received = string.Empty;
                    long startTime = System.DateTime.Now.Ticks;
                    // The probe ends two seconds after it began, so a port that keeps sending
                    // without a frame is given up; ticks divided by 10000 give milliseconds.
                    while ((System.DateTime.Now.Ticks - startTime) / 10000 < 2000)
                    {
                        if (_SerialDevice.BytesToRead > 0)
                        {
                            received = received + _SerialDevice.ReadExisting();
                            if (received.Contains('[')  && received.Contains(';'))
                            {
                                _strPort = port;
                                break;
                            }
                        }

                        Thread.Sleep(10);
                    }
                    _SerialDevice.Close();
                }
                catch
                {
                    if (_SerialDevice.IsOpen)
                        _SerialDevice.Close();
                }
                _SerialDevice.Dispose();
                if (_strPort != string.Empty)
                    break;
            }

            // FindSLM runs only from WindowLoaded, so a meter connected later is not picked up by
            // this window.
            if (_strPort == string.Empty)
                txbMessageBar.Dispatcher.Invoke(new Action(() => { txbMessageBar.Text = "Sound level Meter not found. Please connect the device and retry."; }));
            else
                // Dispatch to the UI thread
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    BtnCalibrate.Visibility = Visibility.Visible;
                }));
        }

        /// <summary>
        /// The same button acts as CLOSE, CANCEL or SAVE depending on its Content, which
        /// BtnCalibrate_Click switches. CANCEL only raises the flag and leaves the running
        /// calibration to notice it; CLOSE also closes the dialog with a false result; any other
        /// text, which is SAVE after a finished run, stores and prints the tables and closes with
        /// true.
        /// </summary>
        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;

            if ((string)btn.Content == "CANCEL")
            {
                _blnCancelLoop = true;
                e.Handled = false;
                return;
            }
            if ((string)btn.Content == "CLOSE")
            {
                _blnCancelLoop = true;
                e.Handled = true;
                DialogResult = false;
                return;
            }
            PrintCalibrationDataToConsole();

            DialogResult = true;
        }
        
        /// <summary>
        /// save calibration data in the local satabase
        /// and generates the file to copy in the CalibrationDataPPI.cs file
        /// </summary>
        private void PrintCalibrationDataToConsole()
        {
            // Saves the tables with the last argument false, calls InitDecibelToWordArraysPPI for
            // the cage serial number, then writes each of the four tables as a C# array
            // initializer. Entry i-1 is printed for i from 1 to 120, so the output covers every dB
            // from 1 to 120, with zeros below 62.
            Console.WriteLine("WHITE-NOISE");
            CalibrationData.SaveCalData(_myViewModel.SerialNumberCage1, WNdBPot0_PPI, WNdBPot1_PPI, SNDdBPot0_PPI, SNDdBPot1_PPI, false);

            CalibrationData.InitDecibelToWordArraysPPI(0, _myViewModel.SerialNumberCage1);

            // worddB values generation to stdconsole
            Console.WriteLine($"// Custom arrays for cage SN {_myViewModel.SerialNumberCage1}");
            Console.Write($"WNdBPot0 = new ushort[LimitsParameters.MAX_WN_DB] {{ ");
            for (int i = 1; i <= 120; i++)
            {
                // The break comes before i = 9, 19, ... 119, so the first line holds eight values
                // and each later line ten.
                if ((i + 1) % 10 == 0) //line wrap every 10 values
                    Console.WriteLine("");
                Console.Write(WNdBPot0_PPI[i-1]);
                if (i != 120)
                    Console.Write(", ");
            }
            Console.WriteLine("};");

            Console.Write($"WNdBPot1 = new ushort[LimitsParameters.MAX_WN_DB] {{ ");
            for (int i = 1; i <= 120; i++)
            {
                if ((i + 1) % 10 == 0) //line wrap every 10 values
                    Console.WriteLine("");
                Console.Write(WNdBPot1_PPI[i-1]);
                if (i != 120)
                    Console.Write(", ");
            }
            Console.WriteLine("};");

            Console.Write($"SNDdBPot0 = new ushort[LimitsParameters.MAX_SND_DB] {{ ");
            for (int i = 1; i <= 120; i++)
            {
                if ((i + 1) % 10 == 0) //line wrap every 10 values
                    Console.WriteLine("");
                Console.Write(SNDdBPot0_PPI[i-1]);
                if (i != 120)
                    Console.Write(", ");
            }
            Console.WriteLine("};");

            Console.Write($"SNDdBPot1 = new ushort[LimitsParameters.MAX_SND_DB] {{ ");
            for (int i = 1; i <= 120; i++)
            {
                if ((i + 1) % 10 == 0) //line wrap every 10 values
                    Console.WriteLine("");
                Console.Write(SNDdBPot1_PPI[i-1]);
                if (i != 120)
                    Console.Write(", ");
            }
            Console.WriteLine("};");
        }

        /// <summary>
        /// Resets only the 62 to 120 dB entries of the pot tables, which is what marks every target
        /// as not yet saved for the next run.
        /// </summary>
        private void ClearAllValueArrays()
        {
            for (int i = 62; i <= 120; i++)
            {
                this.WNdBPot0_PPI[i - 1] = 0;
                this.WNdBPot1_PPI[i - 1] = 0;
            }

            for (int i = 62; i <= 120; i++)
            {
                this.SNDdBPot0_PPI[i - 1] = 0;
                this.SNDdBPot1_PPI[i - 1] = 0;
            }
        }
        
        /// <summary>
        /// messages ot the standard debug console with leading time
        /// </summary>
        private void WriteToConsole(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }

        /// <summary>
        /// button calibrate click event handler
        /// includes the white noise and sound 3kHz calibrations
        /// </summary>
        private void BtnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            // The whole calibration runs synchronously in this handler; between steps its loops
            // call MainWindow.DoEvents and test _blnCancelLoop.
            var calibrationStart = DateTime.UtcNow;
            lstDataWN.Items.Clear();
            lstDataSND.Items.Clear();
            _cc.ClearCellCollection();

            ClearAllValueArrays();
          

            // Cleared before the button turns into CANCEL, so a cancel left from a previous run
            // cannot stop this one.
            _blnCancelLoop = false;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                BtnCalibrate.Visibility = Visibility.Collapsed;
            }));

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                BtnCloseCancel.Content = "CANCEL";
            }));

            _myViewModel = MainWindow.myViewModel;

            OpenSLM(_strPort); //oppen ESP32 serial port where the sound level meter in cennected

            _myViewModel.IsRunningCalibration = true;
            _myViewModel.EnableCalibrationBroadcast = false; //avoid sending automatic packets
            // BlnBroadCastTestSent is cleared before each ForceCalibrationBroadcast so the
            // following wait loop sees the confirmation of that packet and not an older one.
            _myViewModel.BlnBroadCastTestSent = false;

            //send a packet without tone notes, to be sure the stretch pauses are executed
            _myViewModel.IsVerify = false;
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
            _myViewModel.TestWNAmplitudePot1Cal = 0; // no amplification
            _myViewModel.TestWNAmplitudePot0Cal = 0; // no amplification

            // Sends the all-off state and waits for its confirmation, then three more seconds,
            // before any measurement.
            _myViewModel.ForceCalibrationBroadcast();
            WriteToConsole("[BtnCalibrate_Click] Start WN, waiting clear output");
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop);

            WriteToConsole($"[BtnCalibrate_Click] _myViewModel.BlnBroadCastTestSent is {_myViewModel.BlnBroadCastTestSent} and _blnCancelLoop is {_blnCancelLoop}");
            WriteToConsole("[BtnCalibrate_Click] Waiting 3s...");
            Thread.Sleep(3000); //wait 3s
            WriteToConsole("[BtnCalibrate_Click] done, Start the loop");

            //check that the highest levels can be reached before the calibration
            if (!_blnCancelLoop && !PreCheckMaxLevels())
            {
                _blnCancelLoop = true; // the bound levels cannot be reached: calibration cancelled
                DisplayMessage("Calibration cancelled: the maximum level cannot be reached.");
            }

            // White noise stays enabled for the whole WN pass; each reading only changes the two
            // pot values, starting here from zero.
            _myViewModel.TestEnvWNoiseAmplitudePot1Cal = 0;
            _myViewModel.TestEnvWNoiseAmplitudePot0Cal = 0;
            _myViewModel.TestEnvWNoiseActive = true;

            Array.Clear(_dbValues, 0, _dbValues.Length);
            _plotWN.Clear();
            // A cancel during the precheck skips the WN pass; the SND pass below is still entered,
            // but its target loop stops at its first step.
            if (!_blnCancelLoop)
                SearchWN_PPI_SortedList(62, 120); //search for Db values between 62 and 120 inclusive 


            // White noise is switched off and confirmed, then three seconds pass, before the first
            // tone reading.
            _myViewModel.TestEnvWNoiseActive = false;
            _myViewModel.TestEnvWNoiseAmplitudePot1Cal = 0;
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.TestEnvWNoiseAmplitudePot0Cal = 0;

            //send a packet without tone notes, to be sure the stretch pauses are executed
            _myViewModel.ForceCalibrationBroadcast();
            WriteToConsole( $"[BtnCalibrate_Click] WN Completed, waiting stopping sound output...");
            do {MainWindow.DoEvents();} while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop );
            WriteToConsole( $"[BtnCalibrate_Click] Starting with SND...");
            Thread.Sleep(3000);

            // The cache is emptied between passes because both sound types index it by the same
            // list positions.
            Array.Clear(_dbValues, 0, _dbValues.Length);
            _plotSND.Clear();
            SearchSND_PPI_SortedList(62, 120);  //search for Db values between 62 and 120 inclusive 

            // calibrationStart is set when CALIBRATE is pressed, so the reported total, rounded up
            // to whole minutes, covers only this run.
            var runtime = DateTime.UtcNow - calibrationStart;
            DisplayMessage("Calibration total time: " + Math.Ceiling(runtime.TotalMinutes) + " minutes.");

            // Runs only when the last tone readings used continuous mode; the pulse-mode fields
            // below are reset in either case.
            if (_sndContinuous) { SendContinuousTone(0, 0, 0); _sndContinuous = false; } // stop the tone

            _myViewModel.TestSoundAmplitudePot1Cal = 0;
            _myViewModel.TestSoundActiveInPulse = false;
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.TestPulseEnabled = false;
            _myViewModel.TestSoundAmplitudePot0Cal = 0;
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.IsRunningCalibration = false;
          
            //send a packet without tone notes, to be sure the stretch pauses are executed

            _myViewModel.ForceCalibrationBroadcast();
            WriteToConsole( $"[BtnCalibrate_Click] SND Completed, waiting stopping sound output...");
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop);

            StopSLM();

            _SerialDevice.Close();
            
            // This save runs before the cancel branch below, so a cancelled run also stores the
            // tables it filled so far.
            CalibrationData.SaveCalData(
                _myViewModel.SerialNumberCage1,
                WNdBPot0_PPI,
                WNdBPot1_PPI,
                SNDdBPot0_PPI,
                SNDdBPot1_PPI,
                true
            );

            // Dispatch to the UI thread
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                BtnCalibrate.Visibility = Visibility.Visible;
            }));

            // After a full run the button becomes SAVE, whose click saves again and prints the
            // tables; after a cancel it becomes CLOSE.
            if (_blnCancelLoop)
            {
                txbMessageBar.Dispatcher.Invoke(new Action(() => { txbMessageBar.Text = "Canceled by user"; }));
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

            Thread.Sleep(1000);
        }

        private static void SalvaCSV(string filePath, List<(int Pot1, int Pot2, double dB)> coppie)
        {
            var ordinate = coppie
                .OrderBy(c => c.Pot1)
                .ThenBy(c => c.Pot2)
                .ToList();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Pot1,Pot2,dB");

            foreach (var c in ordinate)
            {
                sb.AppendLine($"{c.Pot1},{c.Pot2},{c.dB}");
            }

            File.WriteAllText(filePath, sb.ToString(), System.Text.Encoding.UTF8);
        }

        private static List<(int Pot1, int Pot2)> GeneraCoppie(int step)
        {
            var lista = new List<(int, int)>();

            for (int p1 = 0; p1 <= 256; p1 += step)
                for (int p2 = 0; p2 <= 256; p2 += step)
                    lista.Add((Math.Min(255, p1), Math.Min(255, p2)));

            return lista;
        }

        /// <summary>
        /// construct a sorted dictionary with all possible dB pot values from 0 to 255
        /// </summary>
        /// <returns></returns>
        private SortedDictionary<int, (int Pot1, int Pot2)> GetUniquePairs()
        {
            var result = new SortedDictionary<int, (int, int)>();

            for (int p1 = 0; p1 <= 255; p1++)
            {
                for (int p2 = p1; p2 <= 255; p2++) // p2 >= p1 to avoid double pairs
                {
                    int dB = p1 + p2;
                    result[dB] = (p1, p2);
                }
            }

            return result;
        }

        /// <summary>
        /// generates all possible unique pot combinations with their estimated dB values
        /// </summary>
        private List<(int index, int Pot1, int Pot2, double est_dB)> GetUniqueCombinationsWaterFall()
        {
            // Builds the list the searches walk. In pot mode it models both pots as voltage
            // dividers, V/50000 = (pot + 0.3)/256, with level 20·log10(5·v1·v2 + 0.00001) + 120,
            // and sorts by that estimate: pots 255, 255 give about 133.9 dB, pots 128, 128 about
            // 122.0 dB, pots 0, 0 give 20 dB and are left out. With the PCM generator flag set,
            // the list keeps the order MainWindow.BuildPcmSortedTable returns; the searches assume
            // it ascends.
            if (MainWindow.PcmSoundGenerator[0])
            {
                var listPCM = new List<(int index, int Pot1, int Pot2, double est_dB)>();
                // PCM level codes: one entry per level
                foreach (var level in MainWindow.BuildPcmSortedTable())
                {
                    // The index field packs Item1 shifted left by eight bits with Item2, since <<
                    // binds tighter than |; the searches use list positions, not this field.
                    listPCM.Add((level.Item1 << 8 | level.Item2, level.Item1, level.Item2, level.Item3));
                }
                Console.WriteLine("[PCMSOUND] PPI calibration with PCM5102A level codes: " + listPCM.Count + " levels");
                return listPCM;
            }

            var list = new List<(int, int, int, double)>();               // (index, Pot1, Pot2, est_dB)
            // Keys are the estimate times ten, truncated, so at most one pair per 0.1 dB step is
            // kept: the first pair met in pot1-then-pot2 order claims the step.
            var seenDb = new HashSet<int>();             // dB*10 values already inserted

            double max_SoundPressure = 120; //estimated max possible SPl dB at 5mm with attenuation curve.
            for (int pot1 = 0; pot1 < 256; pot1++)
            {
                for (int pot2 = 0; pot2 < 256; pot2++)
                {
                    double V1 = 195.3125 * (pot1 > 0 ? pot1 + POT_OFFSET_STEPS : 0); // Volts
                    double V2 = 195.3125 * (pot2 > 0 ? pot2 + POT_OFFSET_STEPS : 0); // Volts
                    // The tuple keeps only the integer part of this attenuation product, which
                    // lies between 0 and 4.
                    double index = 5 * V1 / 50000 * V2 / 50000 + 0.00001; //attenuation index
                    double sp = 20 * Math.Log10(index) + max_SoundPressure; // Maximum estimated dB SPL programmed in the ppi at 5 mm
                    _dbCouples[pot1, pot2] = sp; //keep the estimated value also for pairs excluded from the table

                    // one representative pair per 0.1 dB of estimated value
                    if (seenDb.Add((int)(sp * 10)) && (int)sp >= TABLE_MIN_ESTIMATED_DB && (int)sp <= 140)
                        list.Add(((int)index, pot1, pot2, sp));
                }
            }
            list.Sort((a, b) => a.Item4.CompareTo(b.Item4));
            return list;
        }

        /// <summary>
        /// order of the db targets for the table calibration: alternates the lowest and the
        /// highest remaining targets, so the loud targets are spaced out by quiet ones.
        /// </summary>
        private static List<int> CalTargetOrder(int fromValue, int toValue)
        {
            // For 62..120 the order is 62, 120, 63, 119, ..., 90, 92, 91: the count is odd, so the
            // middle target 91 comes last on its own. Each loud target, with its cool-down, thus
            // sits between quiet ones.
            var order = new List<int>();
            int lo = fromValue, hi = toValue;
            while (lo <= hi)
            {
                order.Add(lo++);
                if (lo <= hi) order.Add(hi--);
            }
            return order;
        }

        /// <summary>
        /// pause playing silence between calibration targets, so the sound level meter and
        /// the speaker do not warm up. The pause duration is
        /// proportional to how slow the readings are.
        /// </summary>
        private void CoolDownPause(bool isWN, double seconds)
        {
            seconds = Math.Min(seconds, COOL_MAX_SECONDS); // longer silence adds little: excess readings get trimmed
            // Below one second there is nothing to pause. White noise is silenced by zero pots and
            // a confirmed broadcast; the tone is silenced only when it runs continuously, since a
            // pulse-mode tone gets no new packet here. The next reading sets the sound again.
            if (seconds < 1.0 || _blnCancelLoop) return;
            WriteToConsole("[ALTCAL] silence for " + seconds.ToString("F0") + "s (cool down)");
            if (isWN)
            {
                _myViewModel.TestEnvWNoiseAmplitudePot1Cal = 0;
                _myViewModel.TestEnvWNoiseAmplitudePot0Cal = 0;
                _myViewModel.BlnBroadCastTestSent = false;
                _myViewModel.ForceCalibrationBroadcast(); //packet without tone notes: stretch pauses executed
                do { MainWindow.DoEvents(); } while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop);
            }
            else if (_sndContinuous)
                SendContinuousTone(0, 0, 0);
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end && !_blnCancelLoop)
            {
                MainWindow.DoEvents();
                Thread.Sleep(100);
            }
            if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60) //restart the SLM every minute
            {
                StartSLM();
                startSLMTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// before the table calibration: plays the loudest combination of pots 255 and measures it,
        /// once with white noise and once with the 3 kHz tone. If the highest targets (120 dB)
        /// cannot be reached, the user decides whether to continue.
        /// </summary>
        /// <returns>true calibration can continue, false cancelled by the user</returns>
        private bool PreCheckMaxLevels()
        {
            // Both pots at 255 give the highest model estimate, and a level passes at 119.6 dB or
            // more, the target minus the tolerance. Cancelling during either reading returns true,
            // and the caller then skips the WN pass through _blnCancelLoop.
            const int targetWN = 120, target3kHz = 120;
            StartSLM();
            startSLMTime = DateTime.UtcNow;

            // white noise first: a continuous tone keeps playing meanwhile and contaminates the reading
            DisplayMessage("Checking the maximum white noise level...");
            _myViewModel.TestEnvWNoiseActive = true;
            double wn = SetWNAmpliAndRead_db(255, 255, targetWN);
            _myViewModel.TestEnvWNoiseActive = false;
            _myViewModel.TestEnvWNoiseAmplitudePot1Cal = 0; //silence for the cool down
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.TestEnvWNoiseAmplitudePot0Cal = 0;
            _myViewModel.ForceCalibrationBroadcast();
            do { MainWindow.DoEvents(); } while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop);
            if (_blnCancelLoop) return true;

            DisplayMessage("Checking the maximum 3 kHz tone level...");
            // SetSNDAmpliAndRead_db may start the continuous tone, which is stopped right after;
            // in pulse mode the code waits four seconds instead, as readPair does after each
            // pulse-mode tone reading.
            double tone = SetSNDAmpliAndRead_db(255, 255, target3kHz);

            if (_sndContinuous) { SendContinuousTone(0, 0, 0); _sndContinuous = false; }
            else Thread.Sleep(4000);
            _myViewModel.TestSoundActiveInPulse = false;
            _myViewModel.TestPulseEnabled = false;
            if (_blnCancelLoop) return true;

            string msg = "Maximum level (pots 255, 255): white noise " + wn.ToString("F1", CultureInfo.InvariantCulture) +
                         " dB, 3 kHz tone " + tone.ToString("F1", CultureInfo.InvariantCulture) + " dB";
            LogMessageWN(msg);
            LogMessageSND(msg);
            WriteToConsole("[PreCheckMaxLevels] " + msg);

            bool wnOk = wn >= targetWN - _dblMaxGap;
            bool toneOk = tone >= target3kHz - _dblMaxGap;
            if (wnOk && toneOk) return true;

            string what = "";
            if (!wnOk)
                what += "\n- White noise: maximum " + wn.ToString("F1", CultureInfo.InvariantCulture) + " dB, target " + targetWN + " dB";
            if (!toneOk)
                what += "\n- 3 kHz tone: maximum " + tone.ToString("F1", CultureInfo.InvariantCulture) + " dB, target " + target3kHz + " dB";
            // Yes continues; No makes the caller cancel the whole calibration.
            return MessageBox.Show(
                "The highest targets cannot be reached:" + what +
                "\n\nThe levels above the maximum would be saved out of tolerance (red)." +
                "\nPlease check the speaker, the amplifier and the position of the sound level meter." +
                "\n\nContinue the calibration anyway?",
                "Auto Calibration", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
        private void SearchWN_PPI_SortedList(int from_dB, int to_dB)
        {
            SearchSortedListCore(true, from_dB, to_dB);
        }

        private void SearchSND_PPI_SortedList(int from_dB, int to_dB)
        {
            SearchSortedListCore(false, from_dB, to_dB);
        }

        private void SearchSortedListCore(bool isWN, int from_dB, int to_dB)
        {

            // Fills one pass of the tables. For each target, in CalTargetOrder order, it jumps
            // with the PCM model when an offset is known, otherwise runs a binary search over the
            // sorted list and then scans nearby pairs; next it re-reads a borderline nearest pair,
            // and finally saves the nearest pair in red if nothing landed within tolerance. Any
            // reading can save the target it actually hit, so later targets are often already
            // filled and skipped.
            var uniqueList = GetUniqueCombinationsWaterFall(); // pot pairs (or PCM level codes) sorted by estimated dB values
            int listCount = uniqueList.Count;

            // select arrays and display based on isWN parameter
            ushort[] tabPot0 = isWN ? WNdBPot0_PPI : SNDdBPot0_PPI;
            ushort[] tabPot1 = isWN ? WNdBPot1_PPI : SNDdBPot1_PPI;
            double[] tabReal = isWN ? WNdBReal : SNDdBReal;
            int row = isWN ? 0 : 1;
            int minValidDb = isWN ? 62 : 62;
            int maxValidDb = isWN ? 120 : 120;
            string what = isWN ? "WN" : "SND";
            // Marks targets saved with the nearest out-of-tolerance pair; such a target is not
            // searched again in this pass, but a later reading that hits it within tolerance still
            // replaces it.
            bool[] outOfTolerance = new bool[tabPot0.Length]; //dB targets already saved out of tolerance in a previous attempt

            StartSLM(); //restart SLM every minute
            startSLMTime = DateTime.UtcNow;
            void log(string msg) { if (isWN) LogMessageWN(msg); else LogMessageSND(msg); }

            // true while the target is still empty or saved out of tolerance
            bool isToSave(int dBtarget)
            {
                // && binds tighter than ||: a target is open when both pots are zero, or when its
                // stored pair is out of tolerance.
                return tabPot0[dBtarget - 1] == 0 && tabPot1[dBtarget - 1] == 0 || outOfTolerance[dBtarget - 1];
            }

            // saves the pair under the dB value it was read at, when that value is within tolerance
            void saveIfInTolerance(int idx, double readValue, int searchingDb)
            {
                // Math.Round sends halves to the even value, 87.5 to 88, but a half-dB distance
                // exceeds the 0.4 tolerance anyway, so such readings are never saved. A reading of
                // 87.3 is stored under 87 with diff +0.30 even while 95 dB is being searched.
                int rounded = (int)Math.Round(readValue);
                if (rounded > maxValidDb || rounded < minValidDb || Math.Abs(readValue - rounded) > _dblMaxGap || !isToSave(rounded))
                    return;
                var pair = uniqueList[idx];
                tabPot0[rounded - 1] = (ushort)pair.Pot1;
                tabPot1[rounded - 1] = (ushort)pair.Pot2;
                tabReal[rounded - 1] = readValue;
                outOfTolerance[rounded - 1] = false;
                double diff = readValue - rounded;
                if (rounded == searchingDb)
                    log("| Target found at " + rounded + " with curIndex[" + idx + "] dbValue(" + pair.Pot1 + ", " + pair.Pot2 + ") = " + readValue.ToString("F2"));
                else
                    log("| Saving current value in advance at " + rounded + "dB with real dB: " + readValue.ToString("F2"));
                // The cell colour is the heat map of |diff| over 0 to 1 dB; saved diffs are at
                // most 0.4, so only the green-to-yellow half appears.
                Brush brush = new SolidColorBrush(HeatMapColor(Math.Abs(diff), 0, 1));
                _cc.ChangeToSnakeStyle(rounded, row, brush, diff.ToString("+0.00;-0.00;0.00"));
                PlotSaved(isWN, rounded, diff, true);
            }

            // reads the pair at the list index, or reuses its previous reading
            double readPair(int idx, int searchingDb, bool forceNewReading)
            {
                // A cached reading is reused unless a fresh one is forced, so binary searches for
                // different targets that pass through the same middle positions pay for those
                // readings once.
                if (!forceNewReading && _dbValues[idx] != 0)
                {
                    WriteToConsole("[SearchSortedList] " + what + " curIndex[" + idx + "] already read = " + _dbValues[idx].ToString("F2"));
                    return _dbValues[idx];
                }
                if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60)
                {
                    StartSLM();
                    startSLMTime = DateTime.UtcNow;
                }
                var pair = uniqueList[idx];
                pot0 = pair.Pot1;
                pot1 = pair.Pot2;
                // Plot x and target are the searched dB, so a reading that saves another target is
                // still plotted as a deviation from the searched one.
                SetPlotTarget(searchingDb, searchingDb);
                DisplayMessage("Searching " + what + " at " + searchingDb + "dB Index: " + idx);
                double measured;
                if (isWN)
                {
                    measured = SetWNAmpliAndRead_db(pot0, pot1, searchingDb, idx);
                    AddValueToChartWN(pot0, pot1, measured);
                }
                else
                {
                    measured = SetSNDAmpliAndRead_db(pot0, pot1, searchingDb, idx);
                    AddValueToChartSND(pot0, pot1, measured);
                    // Pulse-mode tone readings are followed by a four-second wait; continuous-tone
                    // readings are not.
                    if (!_sndContinuous)
                    {
                        WriteToConsole("[SearchSortedList] Waiting 4s...");
                        Thread.Sleep(4000);
                    }
                }
                // A forced re-read is averaged with the cached value: 100.5 then 100.2 gives
                // 100.35, which falls within tolerance for 100 dB.
                if (forceNewReading && _dbValues[idx] != 0)
                    measured = (measured + _dbValues[idx]) / 2; //average with the previous reading
                _dbValues[idx] = measured;
                dblLastValue = measured;
                WriteToConsole("[SearchSortedList] " + what + " curIndex[" + idx + "] dbValue(" + pot0 + ", " + pot1 + ") = " + measured.ToString("F2"));
                // After a cancel, the last reading is still cached and returned but never saved.
                if (!_blnCancelLoop)
                    saveIfInTolerance(idx, measured, searchingDb);
                return measured;
            }

            // list index with the estimated dB value nearest to estDb
            int findListIndex(double estDb)
            {
                // Lower-bound binary search for the first entry whose estimate is at least estDb,
                // then one step back if the previous entry is strictly closer; ties keep the
                // higher entry. Example: estimates 60.0, 60.1, 60.4 and estDb 60.2 first land on
                // 60.4, then move back to 60.1.
                int lo = 0;
                int hi = listCount - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (uniqueList[mid].est_dB < estDb) lo = mid + 1;
                    else hi = mid;
                }
                if (lo > 0 && Math.Abs(uniqueList[lo - 1].est_dB - estDb) < Math.Abs(uniqueList[lo].est_dB - estDb))
                    lo--;
                return lo;
            }

            log("- Searching " + what + " values between  " + from_dB.ToString("F2") + "dB and " + to_dB.ToString("F2") + "dB");

            // PCM mode switches to the jump search once a finished target has given a
            // measured-minus-model offset; until then, the first target is searched as in pot
            // mode.
            bool usePcmGain = MainWindow.PcmSoundGenerator[0]; //PCM5102A: level codes, no pots to compensate
            double pcmOffset = double.NaN;                         //PCM search: measured dB minus model dB

            foreach (int dB in CalTargetOrder(from_dB, to_dB))
            {
                if (_blnCancelLoop) break;
                if (tabPot0[dB - 1] != 0 || tabPot1[dB - 1] != 0) continue; //already found and saved
                if (outOfTolerance[dB - 1]) continue; //cannot be improved: already saved out of tolerance

                var targetTime = DateTime.UtcNow; //duration of the cool down silence proportional to how slow the readings were
                int bestIndex = -1;
                double bestDiff = double.MaxValue; //diff of the reading closest to the target
                bool found = false;

                // reads a pair for the current target, keeps the closest reading; true when the target got saved
                bool tryPair(int idx, bool forceNewReading, out double reading)
                {
                    // Keeps the reading nearest to dB in bestIndex and bestDiff; a re-read of the
                    // current best index always replaces bestDiff, because that reading is the
                    // averaged one. A zero reading, meaning no value, changes nothing. Returns
                    // true once the target holds an in-tolerance pair.
                    reading = readPair(idx, dB, forceNewReading);
                    if (_blnCancelLoop || reading == 0) return false;
                    if (idx == bestIndex || Math.Abs(reading - dB) < Math.Abs(bestDiff))
                    {
                        bestIndex = idx;
                        bestDiff = reading - dB;
                    }
                    return !isToSave(dB);
                }

                // PCM sound source: once the offset between measured and model dB is known, jump to the
                // list position of the target corrected by that offset and update the offset after each reading.
                bool usePcmModel = usePcmGain && !double.IsNaN(pcmOffset);
                // Up to four jumps: each looks up the position whose estimate equals the target
                // minus the offset, reads it and recomputes the offset from that reading, and
                // landing on the same position twice forces a fresh averaged reading. Example:
                // offset +2.0 and target 90 look up 88.0; a reading of 89.7 sets the offset to
                // +1.7, so the next jump looks up 88.3.
                if (usePcmModel)
                {
                    int prevIdx = -1;
                    for (int shift = 0; shift < 4 && !found && !_blnCancelLoop; shift++)
                    {                        
                        int idx = findListIndex(dB - pcmOffset);
                        found = tryPair(idx, idx == prevIdx, out double pcmValue);
                        if (_blnCancelLoop || pcmValue == 0) break;
                        pcmOffset = _dbValues[idx] - uniqueList[idx].est_dB; //compensate the model error for the next target
                        prevIdx = idx;
                    }
                    if (!found && !_blnCancelLoop)
                        log("| " + dB.ToString() + "dB not reached with the PCM model (nearest: " + bestDiff.ToString("+0.00;-0.00;0.00") + ")");
                }
                // binary search on the list sorted by estimated dB: a target is saved only when a reading falls within tolerance
                minIndex = 0;
                maxIndex = listCount - 1;

                // Relies on readings rising with list position; each miss halves the range toward
                // the target. Example with 800 entries and target 100: position 399 reads 95, so
                // the range becomes 400..799; position 599 reads 104, so it narrows to 400..598.
                // Readings along the way that hit other targets save them too.
                while (!usePcmModel && minIndex <= maxIndex && !found && !_blnCancelLoop)
                {
                    int lowIndex = (minIndex + maxIndex) / 2;
                    found = tryPair(lowIndex, false, out double value);
                    if (found || _blnCancelLoop) break;
                    if (value < dB) minIndex = lowIndex + 1; //target is above the reading: search to the right
                    else maxIndex = lowIndex - 1;            //target is below the reading: search to the left

                }

                // nearby pairs around the closest known reading
                if (!usePcmModel && !found && !_blnCancelLoop && bestIndex >= 0)
                {
                    // Scans from the nearest reading, first up to eight positions in the direction
                    // that moves the level toward the target, then up to three the other way,
                    // ending a side once a reading overshoots the band. Example: target 100 with
                    // best 99.2 at position 300 tries 301, 302, ... and stops if 302 reads 100.6;
                    // it then tries 299, 298, 297 unless one reads below 99.6.
                    log("| " + dB.ToString() + "dB not found by the binary search (nearest: " + bestDiff.ToString("+0.00;-0.00;0.00") + "), trying the pairs nearby");
                    int closestIndex = bestIndex;
                    int towards = bestDiff < 0 ? 1 : -1; //the nearest reading is below the target: next pairs go upwards
                    for (int side = 0; side < 2 && !found && !_blnCancelLoop; side++)
                    {
                        int dir = side == 0 ? towards : -towards;
                        int range = side == 0 ? NEAR_PAIRS_TOWARDS_TARGET : NEAR_PAIRS_OPPOSITE_SIDE;
                        for (int step = 1; step <= range && !found && !_blnCancelLoop; step++)  //pairs nearby ordered by dB
                        {
                            int idx = closestIndex + dir * step;
                            if (idx < 0 || idx >= listCount) break;
                            found = tryPair(idx, false, out double v);
                            if (found || _blnCancelLoop || v == 0) break;
                            if (dir > 0 && v > dB + _dblMaxGap) break; //going further towards the target only gets worse
                            if (dir < 0 && v < dB - _dblMaxGap) break;
                        }
                    }
                }

                // borderline re-check: off-axis and far sensor positions read a bit higher,
                // outside the tolerance at the very edge. Re-read once before falling back.
                if (!found && !_blnCancelLoop && bestIndex >= 0 && Math.Abs(bestDiff) <= _dblMaxGap + BORDERLINE_EXTRA_DB)
                {
                    // Applies when the nearest reading is off by more than 0.4 but at most 0.6 dB:
                    // the pair is read again and averaged with the cached value, which may bring
                    // it within tolerance.
                    log("| " + dB.ToString() + "dB: nearest value just out of tolerance (" + bestDiff.ToString("+0.00;-0.00;0.00") + "), reading it again");
                    found = tryPair(bestIndex, true, out _);
                }

                // In PCM mode the offset comes from the best reading of the target just finished,
                // which enables the jump search for the following targets.
                if (usePcmGain && bestIndex >= 0 && _dbValues[bestIndex] != 0) //carry the model error to the next target
                    pcmOffset = _dbValues[bestIndex] - uniqueList[bestIndex].est_dB; 

                if (!found && !_blnCancelLoop)
                {
                    // The nearest pair is saved with its real level, dB + bestDiff, and marked out
                    // of tolerance so that a later in-tolerance hit may still replace it.
                    if (bestIndex >= 0)
                    {
                        // Nothing within tolerance: save the closest measured pot pair anyway, with its
                        // real dB value and the difference shown in red.
                        var bestPair = uniqueList[bestIndex];
                        tabPot0[dB - 1] = (ushort)bestPair.Pot1;
                        tabPot1[dB - 1] = (ushort)bestPair.Pot2;
                        tabReal[dB - 1] = dB + bestDiff;
                        outOfTolerance[dB - 1] = true;
                        log("| Target NOT reached for " + dB.ToString() + "dB: saved the nearest pair (" +
                            bestPair.Pot1 + ", " + bestPair.Pot2 + ") = " + (dB + bestDiff).ToString("F2") +
                            " (" + bestDiff.ToString("+0.00;-0.00;0.00") + ")");
                        _cc.ChangeToSnakeStyle(dB, row, Brushes.Red, bestDiff.ToString("+0.00;-0.00;0.00"));
                        PlotSaved(isWN, dB, bestDiff, false);
                    }
                    else
                    {
                        // No reading at all for this target, for example when every read returned
                        // 0: the entry stays empty and is marked yellow.
                        log("| Target not found for " + dB.ToString() + "dB");
                        _cc.ChangeToSnakeStyle(dB, row, Brushes.Yellow, "Not found");
                    }
                }

                // cool down between slow readings at the loud targets
                if (dB >= COOL_THRESHOLD_DB && !_blnCancelLoop)
                    CoolDownPause(isWN, (DateTime.UtcNow - targetTime).TotalSeconds);
            }
        }

        /// <summary>
        /// Stores the x position and target used by the next AddValueToChartWN or
        /// AddValueToChartSND call; both start as NaN.
        /// </summary>
        private void SetPlotTarget(double x, double targetDb)
        {
            _plotX = x;
            _plotTargetDb = targetDb;
        }
        private double _plotX = double.NaN;
        private double _plotTargetDb = double.NaN;

        /// <summary>
        /// Adds the deviation measured minus target at the stored x, so target 100 read at 100.3
        /// adds (100, +0.3); a zero reading means no value and is not plotted.
        /// </summary>
        private void AddValueToChartWN(int pot0, int pot1, double dB)
        {
            if (dB == 0) return;
            _plotWN?.AddReading(_plotX, dB - _plotTargetDb);
        }

        private void AddValueToChartSND(int pot0, int pot1, double dB)
        {
            if (dB == 0) return;
            _plotSND?.AddReading(_plotX, dB - _plotTargetDb);
        }

        /// <summary>
        /// Passes a target's saved deviation to the plot of its sound type, with the in-tolerance
        /// flag false for the red fallback saves.
        /// </summary>
        private void PlotSaved(bool isWN, int x, double diff, bool inTolerance)
        {
            var plot = isWN ? _plotWN : _plotSND;
            if (plot == null) return;
            plot.SetSaved(x, diff, inTolerance);
        }
        /// <summary>
        /// Maps value linearly over min..max to green at 0, yellow at 0.5 and red at 1. Example
        /// with 0..1: 0.2 gives R 102, G 255; 0.75 gives R 255, G 128, since Convert.ToByte rounds
        /// 127.5 to the even value.
        /// </summary>
        public Color HeatMapColor(double value, double min, double max)
        {
            Byte R, G, B;
            double OperationValue = (value - min) / (max - min);

            if (OperationValue > max)
                OperationValue = max;

            if (OperationValue < 0.5)
            {
                R = Convert.ToByte(255 * OperationValue * 2);
                G = (255);
                B = 0;
            }
            else
            {
                R = (255);
                G = Convert.ToByte(255 * (1-OperationValue) * 2);
                B = 0;
            }
            return Color.FromArgb(255, R, G, B);
        }
        /// <summary>
        /// Writes to the console and to the WN list, then scrolls to the last item by taking the
        /// ListBox's first visual child as a Border and that Border's child as the ScrollViewer, so
        /// the casts need a template of that shape.
        /// </summary>
        private void LogMessageWN(string strmsg)
        {
            WriteToConsole( "[LogMessage] " + strmsg);
            lstDataWN.Dispatcher.Invoke(new Action(() => { lstDataWN.Items.Add(strmsg); }));
            if (VisualTreeHelper.GetChildrenCount(lstDataWN) > 0)
            {
                Border border = (Border)VisualTreeHelper.GetChild(lstDataWN, 0);
                ScrollViewer scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);
                scrollViewer.ScrollToBottom();
            }
            lstDataWN.InvalidateVisual();
            MainWindow.DoEvents();
        }

        /// <summary>
        /// Same steps as LogMessageWN, for the tone list.
        /// </summary>
        private void LogMessageSND(string strmsg)
        {
            WriteToConsole( "[LogMessage] " + strmsg);
            lstDataSND.Dispatcher.Invoke(new Action(() => { lstDataSND.Items.Add(strmsg); }));
            if (VisualTreeHelper.GetChildrenCount(lstDataSND) > 0)
            {
                Border border = (Border)VisualTreeHelper.GetChild(lstDataSND, 0);
                ScrollViewer scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);
                scrollViewer.ScrollToBottom();
            }
            lstDataSND.InvalidateVisual();
            MainWindow.DoEvents();
        }

        /// <summary>
        /// Replaces the status line with the message and mirrors it to the console with a
        /// timestamp.
        /// </summary>
        private void DisplayMessage(string strmsg)
        {
            WriteToConsole("[DisplayMessage] " + strmsg);
            txbMessageBar.Dispatcher.Invoke(new Action(() => { txbMessageBar.Text = strmsg; }));
            txbMessageBar.InvalidateVisual();
            MainWindow.DoEvents();
        }

        /// <summary>
        /// Sends the pots, waits for the broadcast confirmation and SlmIntegrationTime
        /// milliseconds, then reads until two consecutive readings differ by less than 0.2 dB and
        /// returns their mean. Example: 99.0 then 99.5 is a jump, so counting restarts from 99.5; a
        /// following 99.6 returns 99.55. curIndex 999999 means there is no list position to log.
        /// </summary>
        private double SetWNAmpliAndRead_db(int Pot0, int Pot1, int findingDB, int curIndex = 999999)
        {
            const int numberReads = 2;
            _myViewModel.TestEnvWNoiseAmplitudePot1Cal = Pot1;
            _myViewModel.TestEnvWNoiseAmplitudePot0Cal = Pot0;
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.ForceCalibrationBroadcast();
            WriteToConsole($"\n\r[SetWNAmpliAndRead_db] -------------> Setting Ampli({Pot0}, {Pot1})");
            do  {MainWindow.DoEvents();}
            while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop);
            WriteToConsole($"[SetWNAmpliAndRead_db] Waiting {(_myViewModel.SlmIntegrationTime / 1000).ToString("F0")}s...");
            Thread.Sleep(_myViewModel.SlmIntegrationTime); //wait sound stabilize
            double curr_db = 0, last_db = 0, lastRead = 0;
            for (int i = 0; i < numberReads; i++)
            {
                curr_db = ReadCurrent_dB();
                lastRead += curr_db;
                if (i != 0 && Math.Abs(curr_db - last_db) >= BORDERLINE_EXTRA_DB)     // jump between consecutive readings
                {
                    i = 0;
                    lastRead = curr_db;
                }  
                last_db = curr_db;
            }
            curr_db = lastRead / numberReads;
            string strdBResult = findingDB  + " - WN Db  -> Ampli(" +
                                 _myViewModel.TestEnvWNoiseAmplitudePot0Cal + ", " +
                                 _myViewModel.TestEnvWNoiseAmplitudePot1Cal + ") actual reading: " + curr_db.ToString("F2") + "dB";
            if (curIndex != 999999) strdBResult += " - curIndex[" + curIndex + "]";
            LogMessageWN(strdBResult);
            return curr_db;
        }

        // starts (tone mode 255) or stops (tone mode 0) the continuous 3 kHz tone.
        // Returns if the packet was sent.
        private bool SendContinuousTone(byte toneMode, int pot0, int pot1)
        {
            // Proceeds only when the owner is a MainWindow whose PrepareContinuousSound returns
            // true; otherwise it returns false at once and SetSNDAmpliAndRead_db falls back to
            // pulse mode. It then waits up to eight seconds for BlnBroadCastTestSentFC and returns
            // that flag.
            if (((this.Owner as MainWindow)?.PrepareContinuousSound(1, toneMode, (byte)pot0, (byte)pot1, 3000) != true))
                return false;
            var t0 = DateTime.UtcNow;
            do
            {
                MainWindow.DoEvents();
                Thread.Sleep(5);
                if (_myViewModel.BlnBroadCastTestSentFC) break;
            } while ((DateTime.UtcNow - t0).TotalMilliseconds < 8000);
            return _myViewModel.BlnBroadCastTestSentFC;
        }

        // polls the SLM until three consecutive readings agree within 0.5 dB or the timeout expires
        private double ReadStable_dB(out bool stable, Action<double> onReading = null)
        {
            // Zero readings are skipped; the last three nonzero readings form a window, and stable
            // is set when their spread is at most 0.5 dB. Example: 100.1, 100.4, 100.3 spread 0.3
            // and return 100.27. On timeout or cancel it returns the mean of the last readings, up
            // to three, with stable false, or 0 if none arrived.
            stable = false;
            var recent = new List<double>();
            DateTime start = DateTime.UtcNow;
            while (!_blnCancelLoop && (DateTime.UtcNow - start).TotalMilliseconds < CONT_MAX_READ_MS)
            {
                double dB = ReadCurrent_dB();
                if (dB == 0) continue;
                onReading?.Invoke(dB);
                recent.Add(dB);
                if (recent.Count > 3) recent.RemoveAt(0);
                if (recent.Count == 3 && recent.Max() - recent.Min() <= 0.5)
                {
                    stable = true;
                    break;
                }
            }
            return recent.Count > 0 ? recent.Average() : 0;
        }

        private double SetSNDAmpliAndRead_db(int Pot0, int Pot1, int findingDB, int curIndex = 999999)
        {
            // With numberReads at 1 the pulse-mode loop takes a single reading.
            const int numberReads = 1;
            // After a cancel with the tone running, no reading is taken and 0 is returned, which
            // callers treat as no value.
            if (_blnCancelLoop && _sndContinuous)
            {
                return 0;
            }   
            // Continuous mode is tried first: the tone starts at the given pots, settles for 1.5 s
            // and is read with ReadStable_dB, and _sndContinuous records that the tone must be
            // stopped later.
            if (!_blnCancelLoop &&  SendContinuousTone(255, Pot0, Pot1))
            {
                _sndContinuous = true;
                WriteToConsole($"[SetSNDAmpliAndRead_db] -------------> Continuous tone ({Pot0}, {Pot1}), waiting a stable reading...");
                Thread.Sleep(CONT_SETTLE_MS); //wait for tone to settle
                double dB = ReadStable_dB(out bool stable);
                string strdBResultCont = findingDB + " - SND Db  -> Ampli(" + Pot0 + ", " + Pot1 + ") actual reading " +
                                     dB.ToString("F2") + "dB" + (stable ? "" : " (not stable)");
                if (curIndex != 999999) strdBResultCont += " - curIndex[" + curIndex + "]";
                LogMessageSND(strdBResultCont);
                return dB;
            }

            //fallback: tone played in pulse mode
            _sndContinuous = false;
            // Pulse mode: the pots, the 3 kHz frequency and the pulse flags go out in one
            // broadcast, and the wait before the reading is SlmIntegrationTime minus two seconds.
            _myViewModel.TestSoundAmplitudePot0Cal = Pot0;
            _myViewModel.TestSoundAmplitudePot1Cal = Pot1;
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.TestPulseEnabled = true;
            _myViewModel.BlnBroadCastTestSent = false;
            _myViewModel.TestSoundActiveInPulse = true;
            _myViewModel.TestPreventStreaming = true;
            _myViewModel.ForceCalibrationBroadcast();

            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting broadcast sent...");
            do {MainWindow.DoEvents();} while (!_myViewModel.BlnBroadCastTestSent && !_blnCancelLoop);
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting " + (_myViewModel.SlmIntegrationTime / 1000 - 2) + "s...");
            Thread.Sleep(_myViewModel.SlmIntegrationTime - 2000); //wait sound stabilize

            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting 5 identical results...");
            double curr_db = 0, last_db = 0, lastRead = 0;
            for (int i = 0; i < numberReads; i++)
            {
                curr_db = ReadCurrent_dB(); //immediately read SLM values
                lastRead += curr_db;
                if (i != 0 && Math.Abs(curr_db - last_db) >= BORDERLINE_EXTRA_DB)     // jump between consecutive readings
                {
                    i = 0;
                    lastRead = curr_db;
                }
                last_db = curr_db;
            }
            curr_db = lastRead / numberReads;
            string strdBResult = findingDB  + " - SND Db  -> Ampli(" +
                                 _myViewModel.TestSoundAmplitudePot0Cal + ", " +
                                 _myViewModel.TestSoundAmplitudePot1Cal + ") actual reading " + curr_db.ToString("F2")  + "dB";
            if (curIndex != 999999) strdBResult += " - curIndex[" + curIndex + "]";
            LogMessageSND(strdBResult);
            return curr_db;

        }

        private void OpenSLM(string port)
        {
            // Same line settings as the FindSLM probe (115200 baud, 8 data bits, no parity, one
            // stop bit, no handshake, RTS off), with a longer write timeout.
            _SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
            {BaudRate = 115200, Handshake = Handshake.None, WriteTimeout = 1000};
            _SerialDevice.RtsEnable = false;
            _SerialDevice.Open();
        }

        private void StartSLM()
        {
        }

        private void StopSLM()
        {
        }

        /// <summary>
        /// Configures SLM device
        /// </summary>
        private void ReadSLMConfig()
        {
        }

        /// <summary>
        /// Discards buffered bytes so the value comes from a frame begun after the call, waits for
        /// a '[' byte (returning 0 on Cancel), then collects text until it ends with a newline or
        /// two seconds pass without new data. The text after the last '[' and before ']' must
        /// split on ';' into exactly four fields; the first, parsed with the invariant culture, is
        /// returned. Any other shape returns 0, which callers treat as no reading.
        /// </summary>
        private double ReadCurrent_dB()
        {
            double laeq_dB = 0;
            _SerialDevice.DiscardInBuffer();
            while (true)
            {
                if (_blnCancelLoop) return 0;
                try
                {
                    // The first '[' is consumed here, so the collected text starts inside the
                    // frame; LastIndexOf below finds a '[' only if a later frame also arrived.
                    if (_SerialDevice.BytesToRead > 0 && (Convert.ToChar(_SerialDevice.ReadByte()) == '['))
                        break;
                }
                catch
                {
                    // A read failure reopens the port if it is closed and keeps waiting for a
                    // frame start.
                    if (!_SerialDevice.IsOpen) _SerialDevice.Open();
                }
                MainWindow.DoEvents();
            }

            string received = string.Empty;
            long startTime = System.DateTime.Now.Ticks;
            while ((System.DateTime.Now.Ticks - startTime) / 10000 < 2000)
            {
                if (!_SerialDevice.IsOpen) _SerialDevice.Open();
                if (_SerialDevice.BytesToRead > 0)
                {
                    received = received + _SerialDevice.ReadExisting();
                    startTime = System.DateTime.Now.Ticks;
                    if (received.EndsWith("\n"))
                        break;
                }
                Thread.Sleep(10);
            }

            // take the data only after the last '[' separator, so that any stray
            // bytes before it do not shift the parsed value fields
            int separatorPos = received.LastIndexOf('[');
            string message = separatorPos >= 0 ? received.Substring(separatorPos + 1) : received;
            int endPos = message.IndexOf(']');
            if (endPos >= 0) message = message.Substring(0, endPos);

            message = message.Trim();
            string[] fields = message.Split(';');
            if (fields.Length == 4)
            {
                WriteToConsole("                                                                [ReadESP32_dB] received: " + message);
                double.TryParse(fields[0].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out laeq_dB);
            }
            else
            {
                // error: malformed packet or timeout
                WriteToConsole("                                                                [ReadESP32_dB] Error, received: " + received);
            }

            // The footer text is set directly, so this method must run on the UI thread, as it
            // does inside BtnCalibrate_Click.
            tbkReading.Text = laeq_dB.ToString("F2") + "dB";
            tbkReading.InvalidateVisual();
            MainWindow.DoEvents();
       
            return laeq_dB;
        }
    }
}
