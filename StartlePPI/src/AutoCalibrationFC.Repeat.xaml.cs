/*
 * Calibrates a cage's white-noise and tone outputs against a sound level meter that sends text
 * readings over a serial port. When the window loads it builds a 2 by 101 result grid and, on a
 * background thread, looks for a port that sends text containing '[' and ';'; only then does the
 * calibrate button appear. Calibration sets pot0/pot1 pairs through the shared view model and
 * waits for the broadcast to be acknowledged. For each pot0 value it binary-searches pot1 for
 * every percent target, caching each averaged reading in a 256x256 table and drawing it as a 3D
 * bar. Found pairs fill the per-percent arrays, which a SAVE press stores and prints, and every
 * loop polls the cancel flag.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using StartlePPI.Classes;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using StartlePPI.ViewModel;

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for AutoCalibrationFC.xaml
    /// </summary>
    public partial class AutoCalibrationFC : MetroWindow
    {
        /// <summary>
        /// Stays empty until FindSLM sees a meter frame on a port; OpenSLM later opens this port,
        /// and the calibrate button is only shown once it is set.
        /// </summary>
        private string _strPort;              // Auto detected sound level meter serial port
        /// <summary>
        /// Reassigned in two places: FindSLM creates and disposes one instance per probed port, and
        /// OpenSLM creates the one that ReadCurrent_dB reads from during calibration, which
        /// BtnCalibrate_Click closes at the end.
        /// </summary>
        private SerialPort _SerialDevice;     // Serial port definition for communication with sound meter

        /// <summary>
        /// CANCEL and CLOSE set it and BtnCalibrate_Click clears it at the start. Every wait loop,
        /// search loop and read loop checks it, so a cancel makes them return early instead of
        /// waiting for the cage or the meter.
        /// </summary>
        private bool _blnCancelLoop;          // flag to cancel calibration
        private readonly ProgramInfoViewModel _myViewModel;
        /// <summary>
        /// Row 0 shows white-noise results and row 1 shows tone results, with one column per
        /// percent from 0 to 100.
        /// </summary>
        private CellCollectionFC _cc;
        /// <summary>
        /// The pot1/pot0 pair currently being measured, shared by SearchWN_FC and SearchSND_FC.
        /// </summary>
        private int pot1;
        private int pot0;

        /// <summary>
        /// Time of the last StartSLM call inside a search, used to call it again once more than 60
        /// seconds have passed.
        /// </summary>
        private DateTime startSLMTime;

        /// <summary>
        /// Reading for the current pair, either taken from the cache or newly measured.
        /// </summary>
        private double dblLastValue;
        private double dblCurrentdBreading;  // The value in the last reading

        /// <summary>
        /// Indexed by percent 0..100, and entry 0 is never searched. A percent counts as missing
        /// while both of its pot entries are 0, and CountMissingWNValues and the searches rely on
        /// that.
        /// </summary>
        public ushort[] WNpercPot0_FC = new ushort[101];
        public ushort[] WNpercPot1_FC = new ushort[101];
        /// <summary>
        /// The measured dB for each found percent, kept beside the pots. Only the pot arrays are
        /// passed to SaveCalDataFC.
        /// </summary>
        public double[] WNdBReal = new double[101];

        public ushort[] SNDpercPot0_FC = new ushort[101];
        public ushort[] SNDpercPot1_FC = new ushort[101];
        public double[] SNDdBReal = new double[101];

        /// <summary>
        /// Cache of averaged readings indexed [pot0, pot1], where 0 means not yet read. Both
        /// dimensions cover the full 0..255 pot range. It is cleared before each phase so
        /// white-noise readings are never reused for the tone.
        /// </summary>
        private readonly double[,] _dbValues = new double[256, 256];

        /// <summary>
        /// Bisection bounds on pot1. maxIndex is reset to 255 for every percent, but SearchWN_FC
        /// resets minIndex to 0 only once per call. The lower bound reached for one percent
        /// therefore carries into the next, which relies on readings rising with pot1 and targets
        /// rising with percent.
        /// </summary>
        private int minIndex = 0;
        private int maxIndex = 255;
        /// <summary>
        /// Scenes for the white-noise and tone 3D views. Both are rebuilt at the start of each
        /// phase, and each new reading adds one bar.
        /// </summary>
        private Model3DGroup myModelWN = new Model3DGroup();
        private Model3DGroup myModelSND = new Model3DGroup();

        /// <summary>
        /// Takes the shared view model from MainWindow and binds it as DataContext, so this window
        /// and the broadcasts it triggers work on the same state.
        /// </summary>
        public AutoCalibrationFC()
        {
            InitializeComponent();
            _myViewModel = MainWindow.myViewModel;
            DataContext = _myViewModel;
            txbMessageBar.Text = "";
        }

        /// <summary>
        /// FindSLM runs on its own thread so the window stays responsive during the probe, which
        /// can take up to 2 seconds per port. It writes to the UI only through dispatcher calls.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // 101 columns (percent 0..100) by 2 rows (white noise and tone), matching the grid
            // built below.
            _cc = new CellCollectionFC(101, 2);
            InitializeGrid();
            var foundSLMthread = new Thread(FindSLM);
            foundSLMthread.Start();
        }

        /// <summary>
        /// Rebuilds the grid from scratch, adding cell [col, row] of the collection at grid column
        /// col and row row, so repeated calls do not pile up children.
        /// </summary>
        private void InitializeGrid()
        {
            CellsGridFC.Children.Clear();
            CellsGridFC.ColumnDefinitions.Clear();
            CellsGridFC.RowDefinitions.Clear();
            var columns = 101;

            for (var col = 0; col < columns; col++)
            {
                CellsGridFC.ColumnDefinitions.Add(new ColumnDefinition());
            }

            CellsGridFC.RowDefinitions.Add(new RowDefinition());

            CellsGridFC.RowDefinitions.Add(new RowDefinition());

            for (var row = 0; row < 2; row++)
            {
                for (var col = 0; col < columns; col++)
                {
                    Grid.SetColumn(_cc.Cells[col, row], col);
                    Grid.SetRow(_cc.Cells[col, row], row);
                    CellsGridFC.Children.Add(_cc.Cells[col, row]);
                }
            }
        }

        /// <summary>
        /// Probes the ports in reverse of the order GetPortNames returns them, each at 115200 baud
        /// 8N1, listening up to 2000 ms for text that contains both '[' and ';' anywhere. The first
        /// port that matches wins. Any exception while opening or reading skips that port, and if
        /// none match only the message bar changes.
        /// </summary>
        private void FindSLM()
        {
            var ports = SerialPort.GetPortNames();
            _strPort = "";

            foreach (var port in ports.Reverse())
            {
                // This runs on the worker thread, so the text box must be updated through its
                // dispatcher.
                txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = "Searching Sound Level Meter on port " + port; });
                // try to open sound meter on port
                _SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
                {
                    BaudRate = 115200,
                    Handshake = Handshake.None,
                    WriteTimeout = 500
                };

                // Keeps RTS low while probing.
                _SerialDevice.RtsEnable = false;

                try
                {
                    _SerialDevice.Open();
                    // Drops anything buffered before the probe so only bytes sent during this
                    // window are checked.
                    _SerialDevice.DiscardInBuffer();
                    var strValue = string.Empty;


                    // wait for reply
                    var startTime = DateTime.Now.Ticks;
                    // The probe ends 2000 ms after it began, so a port that keeps sending without
                    // a frame is given up.
                    while ((DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond < 2000)
                    {
                        // Polls with 10 ms sleeps instead of a blocking read, so a silent port
                        // just lets the time limit run out and no read timeout is needed.
                        if (_SerialDevice.BytesToRead > 0)
                        {
                            // Keep reading available characters
                            strValue += _SerialDevice.ReadExisting();

                            // Check for complete response
                            if (strValue.Contains('[') && strValue.Contains(';') ) //Find initial and end char.
                            {
                                _strPort = port;
                                break;
                            }
                        }
                        Thread.Sleep(10);
                    }

                    // Closes the probe port in every case; if this port matched, OpenSLM opens it
                    // again later.
                    _SerialDevice.Close();
                }
                catch
                {
                    // Reached when opening or reading throws, for example when another program
                    // holds the port; the port is closed only if it actually got opened.
                    if (_SerialDevice.IsOpen)
                    {
                        _SerialDevice.Close();
                    }
                }

                // Each probe instance is disposed, so after the loop the field refers to a
                // disposed port until OpenSLM replaces it.
                _SerialDevice.Dispose();

                if (_strPort != string.Empty)
                {
                    break;
                }
            }

            // No port sent a frame, so the calibrate button stays hidden and the user must reopen
            // or retry.
            if (_strPort == string.Empty)
            {
                txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = "Sound level Meter not found. Please connect the device and retry."; });
                return;
            }

            // Reveals the calibrate button on the UI thread; only this path makes calibration
            // possible.
            Application.Current.Dispatcher.Invoke(() => { BtnCalibrate.Visibility = Visibility.Visible; });
        }

        /// <summary>
        /// Behaves by button caption. CANCEL only raises the flag and leaves the window open, so
        /// the running calibration can stop its loops, silence the cage and switch the caption to
        /// CLOSE. CLOSE closes with a false result. Any other caption, such as SAVE, stores the
        /// calibration and closes with a true result.
        /// </summary>
        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            var senderBtn = (Button)sender;

            if ((string)senderBtn.Content == "CANCEL")
            {
                _blnCancelLoop = true;
                e.Handled = false;
                return;
            }

            if ((string)senderBtn.Content == "CLOSE")
            {
                _blnCancelLoop = true;
                e.Handled = true;
                DialogResult = false;
                return;
            }

            // Saving happens inside the print routine, so it must run before DialogResult closes
            // the window.
            PrintCalibrationDataToConsole();
            DialogResult = true;
        }

        /// <summary>
        /// Stores the four pot arrays under the cage 1 serial number and rebuilds the
        /// decibel-to-word arrays. It then writes each array to the console as a C# initializer,
        /// printing only entries 1 through 100.
        /// </summary>
        private void PrintCalibrationDataToConsole()
        {
            // CALIBRATION DATA TO WRITE ON .h FILE
            Console.WriteLine("WHITE-NOISE");


            // Only the pot arrays are saved; the measured dB arrays are not passed.
            CalibrationData.SaveCalDataFC(_myViewModel.SerialNumberCage1, WNpercPot0_FC, WNpercPot1_FC, SNDpercPot0_FC, SNDpercPot1_FC);
            CalibrationData.InitDecibelToWordArraysFC(0, _myViewModel.SerialNumberCage1); //Init along Sound Calibration as well

            Console.WriteLine("// Custom arrays for cage SN " + _myViewModel.SerialNumberCage1);
            Console.Write("WNdBPot0 = new ushort[101] { ");
            for (int i = 1; i <= 100; i++)
            {
                if (i % 10 == 0) Console.WriteLine("");
                Console.Write(WNpercPot0_FC[i]);
                if (i != 100) Console.Write(", ");
            }
            Console.WriteLine("};");
            Console.Write("WNdBPot1 = new ushort[101] { ");
            for (int i = 1; i <= 100; i++)
            {
                if ((i + 1) % 10 == 0) Console.WriteLine("");
                Console.Write(WNpercPot1_FC[i]);
                if (i != 100) Console.Write(", ");
            }
            Console.WriteLine("};");
            Console.Write("SNDdBPot0 = new ushort[101] { ");
            for (int i = 1; i <= 100; i++)
            {
                if ((i + 1) % 10 == 0) Console.WriteLine("");
                Console.Write(SNDpercPot0_FC[i]);
                if (i != 100) Console.Write(", ");
            }
            Console.WriteLine("};");
            Console.Write("SNDdBPot1 = new ushort[101] { ");
            for (int i = 1; i <= 100; i++)
            {
                if ((i + 1) % 10 == 0) Console.WriteLine("");
                Console.Write(SNDpercPot1_FC[i]);
                if (i != 100) Console.Write(", ");
            }
            Console.WriteLine("};");

        }
        /// <summary>
        /// Zeroes the four pot arrays so that every percent counts as missing at the start of a
        /// run. The dB arrays are left as they are.
        /// </summary>
        private void ClearAllValueArrays()
        {
            for (var i = 0; i <= 100; i++)
            {
                WNpercPot0_FC[i] = 0;
                WNpercPot1_FC[i] = 0;
            }
            for (var i = 0; i <= 100; i++)
            {
                SNDpercPot0_FC[i] = 0;
                SNDpercPot1_FC[i] = 0;
            }
        }

        #region Calibrate
        /// <summary>
        /// Prefixes each console line with the local time to the millisecond, for example
        /// "14:03:07.125 message".
        /// </summary>
        private void WriteToConsole(string message)
        {
            string s = DateTime.Now.ToString("HH:mm:ss.fff") + " " + message;
            Console.WriteLine(s);
        }

        /// <summary>
        /// Runs the whole calibration on the UI thread and keeps the window responsive only through
        /// DoEvents in its wait loops. The order is: reset results, open the meter, silence the
        /// cage and wait for the acknowledgment plus 3 s, run the white-noise phase, silence, run
        /// the tone phase, silence again, close the meter and set the button caption.
        /// </summary>
        private void BtnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            var calibrationStart = DateTime.UtcNow;
            lstDataWN.Items.Clear();
            lstDataSND.Items.Clear();
            _cc.ClearCellCollectionFC();
            ClearAllValueArrays();
            _blnCancelLoop = false;

            Application.Current.Dispatcher.Invoke(() => { BtnCalibrate.Visibility = Visibility.Hidden; });
            Application.Current.Dispatcher.Invoke(() => { BtnCloseCancel.Content = "CANCEL"; });

            // The meter must be open before the first ReadCurrent_dB. _strPort is set here because
            // the button is only visible after FindSLM found a port.
            OpenSLM(_strPort);  //this needs to be here 

            //START WN
            _myViewModel.IsRunningCalibration = true;  //Disable Pause/Show Phase... assures it does not recalibrate within limits while here
            // Broadcasts are turned off and both pots zeroed before forcing one broadcast, so the
            // cage starts silent.
            _myViewModel.EnableCalibrationBroadcast = false;   //First stop cage from reading anything around. (if it does reads an example a burst it will refine calibration in only that point.. that is useless)
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.IsVerify = false;
            _myViewModel.TestFCWNoiseAmplitudePot1Cal = 0;  //First stop cage from reading anything around. (if it does reads an example a burst it will refine calibration in only that point.. that is useless)
            _myViewModel.TestFCWNoiseAmplitudePot0Cal = 0;
            _myViewModel.ForceFCCalibrationBroadcast();

            WriteToConsole("[BtnCalibrate_Click] Start WN, waiting clear output");
            // Busy-waits, pumping UI messages, until BlnBroadCastTestSentFC becomes true (the cage
            // acknowledged the forced broadcast) or the user cancels. The same pattern follows
            // every ForceFCCalibrationBroadcast below.
            do { MainWindow.DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC & !_blnCancelLoop);
            WriteToConsole("[BtnCalibrate_Click] _myViewModel.BlnBroadCastTestSentFC is " + _myViewModel.BlnBroadCastTestSentFC.ToString() + " and _blnCancelLoop is " + _blnCancelLoop.ToString());
            WriteToConsole("[BtnCalibrate_Click] Waiting 3s...");
            // Blocks the UI thread for 3 s so the meter settles on silence before the first
            // measured pair.
            Thread.Sleep(3000);  //just to assure no reading of not cleared sound
            WriteToConsole("[BtnCalibrate_Click] done, Start the loop");            

            _myViewModel.TestFCWNoiseAmplitudePot0Cal = 0;  // And define both as 0
            _myViewModel.TestFCWNoiseAmplitudePot1Cal = 0;
            // Only after this flag is set do the pot values given by SetFCWNAmpliAndRead_db make
            // the cage produce white noise.
            _myViewModel.TestFCWNoiseActive = true;

            // Clear values
            Array.Clear(_dbValues, 0, _dbValues.Length);

            for (int i = 0; i <= 100; i++)
            {
                // Paints row 0 white with each target, for example i = 20 gives 55 + 20/4 = 60.0
                // dB.
                _cc.ChangeToSnakeStyleFC(i, 0, Brushes.White, "Target " + i.ToString() + "% " + GetTargetWNdB_FC(i).ToString("F1") + "dB");
            }

            // A fresh scene with axes only; AddValueToChartWN adds a bar to it for each new
            // reading.
            myModelWN = Create3DBarGraphWN();
            ModelContainerWN.Content = myModelWN;
            viewportWN.ZoomExtents();

            // Try to find the values inside the range of known pot0
            for (int curPot0 = 0; curPot0 <= 120; curPot0 += 5)
            {
                // Coarse pass over pot0 = 0, 5, ..., 120 (25 values). Each call tries every
                // still-missing percent, and the pass stops early once nothing is missing or the
                // user cancels.
                SearchWN_FC(curPot0, 1, 100);
                if (CountMissingWNValues() == 0 || _blnCancelLoop)
                    break;
            }

            // Fill the missing values
            if (CountMissingWNValues() != 0 && !_blnCancelLoop)
            {
                // Fine pass over every pot0 from 1 to 255, used only if the coarse pass left gaps.
                // Pairs already measured come from _dbValues instead of being played and read
                // again.
                for (int curPot0 = 1; curPot0 <= 255; curPot0++)
                {
                    SearchWN_FC(curPot0, 1, 100);
                    if (CountMissingWNValues() == 0 || _blnCancelLoop)
                        break;
                }
            }
            //END WN

            _myViewModel.TestFCWNoiseActive = false;  
            // Turns the white noise off and zeroes both pots, then forces a broadcast and waits
            // for it, so the tone phase starts from silence.
            _myViewModel.TestFCWNoiseAmplitudePot1Cal = 0;  //First stop cage from clearing noise around
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.TestFCWNoiseAmplitudePot0Cal = 0;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("[BtnCalibrate_Click] WN Completed, waiting stopping sound output...");
            do { MainWindow.DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC & !_blnCancelLoop);

            //START SOUND
            WriteToConsole("[BtnCalibrate_Click] Starting with SND...");
            // Another 3 s of silence so leftover noise is not read as the first tone value.
            Thread.Sleep(3000);  //just to assure no reading of not cleared sound
            _myViewModel.TestFCSoundAmplitudePot0Cal = 0;  // And define both as 0
            _myViewModel.TestFCSoundAmplitudePot1Cal = 0;
            // Tone output is enabled with both pots at zero; SetFCSNDAmpliAndRead_db supplies the
            // pots and the frequency for each measurement.
            _myViewModel.TestFCSoundActive = true;

            // Clear values
            Array.Clear(_dbValues, 0, _dbValues.Length);

            myModelSND = Create3DBarGraphSND();
            ModelContainerSND.Content = myModelSND;
            viewportSND.ZoomExtents();

            // Try to find the values inside the range of known pot0
            for (int curPot0 = 0; curPot0 <= 255; curPot0 += 5)
            {
                // Coarse tone pass over pot0 = 0, 5, ..., 255 (52 values), stopping once nothing
                // is missing or on cancel.
                SearchSND_FC(curPot0, 1, 100);
                if (CountMissingSNDValues() == 0 || _blnCancelLoop)
                    break;
            }

            // Fill the missing values
            if (CountMissingSNDValues() != 0 && !_blnCancelLoop)
            {
                for (int curPot0 = 1; curPot0 <= 120; curPot0++)
                {
                    // Fine tone pass over pot0 = 1..120, run only if gaps remain. Cached pairs are
                    // reused here as well.
                    SearchSND_FC(curPot0, 1, 100);
                    if (CountMissingSNDValues() == 0 || _blnCancelLoop)
                        break;
                }
            }

            // calibrationStart is set when CALIBRATE is pressed, so this total covers only this run.
            var elapsedTime = DateTime.UtcNow - calibrationStart;
            // Rounds up to whole minutes, so 61 seconds is shown as 2 minutes.
            DisplayMessage("Calibration total time: " + Math.Ceiling(elapsedTime.TotalMinutes) + " minutes.");

            // Final shutdown: tone off, pots zeroed and frequency back to 3000.
            // IsRunningCalibration is cleared only here, just before the last broadcast.
            _myViewModel.TestFCSoundActive = false;  
            _myViewModel.TestFCSoundAmplitudePot1Cal = 0;  //First stop cage from clearing noise around
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.TestFCSoundAmplitudePot0Cal = 0;
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.IsRunningCalibration = false;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("[BtnCalibrate_Click] SND Completed, waiting stopping sound output...");
            // After a cancel this wait ends at once, so the cage may not have acknowledged the
            // silence yet.
            do { MainWindow.DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC & !_blnCancelLoop);
 
            StopSLM();
            // Closes the port that OpenSLM opened; a later calibration opens a new instance.
            _SerialDevice.Close();
            Application.Current.Dispatcher.Invoke(() => { BtnCalibrate.Visibility = Visibility.Visible; });

            // The caption decides what the next press of that button does in BtnDialogOk_Click:
            // CLOSE discards the run, SAVE stores it.
            if (_blnCancelLoop)
            {
                txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = "Canceled by user"; });
                Application.Current.Dispatcher.Invoke(() => { BtnCloseCancel.Content = "CLOSE"; });
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => { BtnCloseCancel.Content = "SAVE"; });
            }

            // Blocks the UI thread for a further second before the handler returns.
            Thread.Sleep(1000);  // time to allow positioning of the collection
        }

        /// <summary>
        /// Counts percents 1..100 whose pots are both 0. After ClearAllValueArrays this returns
        /// 100, and it returns 0 once every percent has a pair.
        /// </summary>
        private int CountMissingWNValues()
        {
            var missingValues = 0;
            for (int i = 1; i <= 100; i++)  //Only those between 1 and 100%
                if (WNpercPot0_FC[i] == 0 && WNpercPot1_FC[i] == 0)
                    missingValues++;
            return missingValues;
        }
        /// <summary>
        /// Same count for the tone arrays; percent 0 is never included.
        /// </summary>
        private int CountMissingSNDValues()
        {
            var missingValues = 0;
            for (int i = 1; i <= 100; i++)  //Only those between 1 and 100%
                if (SNDpercPot0_FC[i] == 0 && SNDpercPot1_FC[i] == 0)
                    missingValues++;
            return missingValues;
        }

        /// <summary>
        /// With pot0 fixed, binary-searches pot1 for each still-missing percent from from_Perc to
        /// to_Perc. Each measured reading is also checked against all unfound targets, so a reading
        /// aimed at one percent can fill another. A percent's search ends when a reading is within
        /// 0.2 dB of its own target or when the bounds come within 1 of each other.
        /// </summary>
        private void SearchWN_FC(int pot0value, int from_Perc, int to_Perc)
        {
            StartSLM();
            minIndex = 0;
            startSLMTime = DateTime.UtcNow;
            for (int curPerc = from_Perc; curPerc <= to_Perc; curPerc++)
            {
                double TargetdB = GetTargetWNdB_FC(curPerc);
                DisplayMessage("Searching WN at " + curPerc.ToString() + "% (" + TargetdB.ToString("F2") + "dB)");
                // For percents 1..100 the white-noise targets run from 55.25 to 80 dB, so this
                // check never skips one of them.
                if (TargetdB > 50)
                {
                    var elapsedTime = DateTime.UtcNow - startSLMTime;
                    // StartSLM is called again once more than 60 s have passed since the last call
                    // in this search.
                    if (elapsedTime.TotalSeconds > 60)
                    {
                        StartSLM();
                        startSLMTime = DateTime.UtcNow;
                    }
                    // Percents already filled by an earlier pot0, or by an incidental match, are
                    // not searched again.
                    if (WNpercPot0_FC[curPerc] == 0 & WNpercPot1_FC[curPerc] == 0)  // If we already have the value don't look for it
                    {
                        if (_blnCancelLoop) break;
                        DisplayMessage("Searching WN at " + curPerc.ToString() + "% (" + TargetdB.ToString("F2") + "dB) with Pot0 at " + pot0value.ToString());
                        maxIndex = 255;
                        // The first guess is the midpoint; with min 0 and max 255, 127.5 + 0.1 =
                        // 127.6 rounds to 128. Convert.ToInt32 rounds halves to even, and the +0.1
                        // makes them round up instead: min 0 and max 253 gives 126.6, which rounds
                        // to 127 rather than 126.
                        pot1 = Convert.ToInt32((minIndex + maxIndex) / 2.0 + 0.1);
                        pot0 = pot0value;

                        var bln2Finish = false;

                        while (!bln2Finish)
                        {
                            if (_blnCancelLoop) break;
                            // A cached nonzero reading is reused at no cost. A cached 0, which is
                            // what a failed parse or a cancel returns, is measured again.
                            if (_dbValues[pot0, pot1] != 0)
                            {
                                dblLastValue = _dbValues[pot0, pot1];
                                WriteToConsole("[SearchWNWithPot0] dbValue(" + pot0.ToString() + ", " + pot1.ToString() + ") already read = " + dblLastValue.ToString("F2"));
                            }
                            else
                            {
                                dblLastValue = SetFCWNAmpliAndRead_db(pot0, pot1, TargetdB, curPerc);
                                _dbValues[pot0, pot1] = dblLastValue;
                                // Only newly measured pairs are drawn, so each pair gets a single
                                // bar.
                                AddValueToChartWN(myModelWN, pot0, pot1, dblLastValue);
                                WriteToConsole("[SearchWNWithPot0] dbValue(" + pot0.ToString() + ", " + pot1.ToString() + ") = " + dblLastValue.ToString("F2"));
                            }

                            dblCurrentdBreading = dblLastValue;

                            //Find out if is close enough to any target value to save it as a finding
                            for (int curTarget = 1; curTarget <= 100; curTarget++)
                            {
                                if (Math.Abs(GetTargetWNdB_FC(curTarget) - dblCurrentdBreading) <= 0.2 && WNpercPot0_FC[curTarget] == 0 && WNpercPot1_FC[curTarget] == 0)
                                {
                                    WNpercPot0_FC[curTarget] = (ushort) pot0;
                                    WNpercPot1_FC[curTarget] = (ushort) pot1;
                                    WNdBReal[curTarget] = dblLastValue;
                                    var deltaTemp = Math.Abs(GetTargetWNdB_FC(curTarget) - dblCurrentdBreading);
                                    // Colour by error on a 0..1 dB scale. The 0.2 dB limit keeps
                                    // these green to yellow-green; a delta of 0.1 gives red 51 and
                                    // green 255.
                                    Brush myBrush = new SolidColorBrush(HeatMapColor(deltaTemp, 0, 1));

                                    _cc.ChangeToSnakeStyleFC(curTarget, 0, myBrush, "Target " + curTarget.ToString() + "% " + dblCurrentdBreading.ToString("F2") +
                                                                                  "dB (" + pot0value.ToString() + "): " + deltaTemp.ToString("F2") + " (" + pot0.ToString() + ", " + pot1.ToString() + ")");
                                    // Both branches stop the scan after the first claim. A match
                                    // on the current percent is not logged here because the check
                                    // below logs it.
                                    if (curTarget == curPerc) break;

                                    LogMessageWN("| Target found at " + curTarget.ToString() + "% with dbValue(" + pot0.ToString() + ", " + pot1.ToString() + ") = " + dblLastValue.ToString("F2"));
                                    break;
                                }
                            }
                            // Only a hit on the current percent's own target ends its search; hits
                            // on other percents keep the bisection going.
                            if (Math.Abs(TargetdB - dblCurrentdBreading) <= 0.2)
                            {
                                LogMessageWN("| Target found at " + curPerc.ToString() + "% (" + TargetdB.ToString("F2") + "dB) with dbValue(" + pot0.ToString() + ", " + pot1.ToString() + ") = " + dblLastValue.ToString("F2"));
                                bln2Finish = true;
                            }
                            // The bounds have met with no hit, so the cell is marked yellow. The
                            // percent stays missing and is retried with later pot0 values.
                            if (Math.Abs(minIndex - maxIndex) <= 1 && !bln2Finish)
                            {
                                LogMessageWN("| Target not found for " + curPerc.ToString() + "% (" + TargetdB.ToString("F2") + "dB)");
                                _cc.ChangeToSnakeStyleFC(curPerc, 0, Brushes.Yellow, "NotFound " + curPerc.ToString() + "% " + TargetdB.ToString("F2") +
                                "dB (" + pot0value.ToString() + "): Not found changing pot1");
                                bln2Finish = true;
                            }
                            else
                            {
                                // Even after a hit this branch still narrows the bounds, so
                                // minIndex can move up to the hit's pot1 before the next percent
                                // begins.
                                if (dblLastValue < TargetdB)
                                {
                                    WriteToConsole("[SearchWNWithPot0] Value is lower, go to upper half");
                                    // Too quiet, so search above. For example, min 0, max 255,
                                    // pot1 128 gives min 128 and next pot1 = round(191.6) = 192.
                                    minIndex = pot1;
                                    pot1 = Convert.ToInt32((minIndex + maxIndex) / 2.0 + 0.1);
                                }
                                else
                                {
                                    WriteToConsole("[SearchWNWithPot0] Value is greater, go to lower half");
                                    // Too loud, so search below. For example, min 0, max 255, pot1
                                    // 128 gives max 128 and next pot1 = round(64.1) = 64.
                                    maxIndex = pot1;
                                    pot1 = Convert.ToInt32((minIndex + maxIndex) / 2.0 + 0.1);
                                }
                            }
                        }
                    }
                }
                else
                {
                    WriteToConsole("[SearchWNWithPot0] Target dB lower than background noise");
                }
            }
        }

        /// <summary>
        /// Tone counterpart of SearchWN_FC, working on row 1 and the SND arrays. It also resets
        /// maxIndex once per call. Tone targets are 0.42 dB apart, so with the 0.2 dB limit a
        /// reading can match at most one target.
        /// </summary>
        private void SearchSND_FC(int pot0value, int from_Perc, int to_Perc)
        {
            StartSLM();
            minIndex = 0;
            maxIndex = 255;
            startSLMTime = DateTime.UtcNow;
            for (int curPerc = from_Perc; curPerc <= to_Perc; curPerc++)
            {
                double TargetdB = GetTargetSNDdB_FC(curPerc);
                DisplayMessage("Searching SND at " + curPerc.ToString() + "% (" + TargetdB.ToString("F2") + "dB)");
                // Tone targets for percents 1..100 run from 55.42 to 97 dB, so none of them is
                // skipped by this check.
                if (TargetdB > 50)
                {
                    var elapsedTime = DateTime.UtcNow - startSLMTime;
                    if (elapsedTime.TotalSeconds > 60)
                    {
                        StartSLM();
                        startSLMTime = DateTime.UtcNow;
                    }
                    if (SNDpercPot0_FC[curPerc] == 0 & SNDpercPot1_FC[curPerc] == 0)  // If we already have the value don't look for it
                    {
                        if (_blnCancelLoop) break;
                        DisplayMessage("Searching SND at " + curPerc.ToString() + "% (" + TargetdB.ToString("F2") + "dB) with Pot0 at " + pot0value.ToString());
                        maxIndex = 255;
                        // Because minIndex carries over between percents, each search starts at
                        // the midpoint of what is left of the range rather than at 128.
                        pot1 = Convert.ToInt32((minIndex + maxIndex) / 2.0 + 0.1);
                        pot0 = pot0value;

                        var bln2Finish = false;

                        while (!bln2Finish)
                        {
                            if (_blnCancelLoop) break;
                            if (_dbValues[pot0, pot1] != 0)
                            {
                                dblLastValue = _dbValues[pot0, pot1];
                                WriteToConsole("[SearchSNDWithPot0] dbValue(" + pot0.ToString() + ", " + pot1.ToString() + ") already read = " + dblLastValue.ToString("F2"));
                            }
                            else
                            {
                                dblLastValue = SetFCSNDAmpliAndRead_db(pot0, pot1, TargetdB, curPerc);
                                _dbValues[pot0, pot1] = dblLastValue;
                                AddValueToChartSND(myModelSND, pot0, pot1, dblLastValue);
                                WriteToConsole("[SearchSNDWithPot0] dbValue(" + pot0.ToString() + ", " + pot1.ToString() + ") = " + dblLastValue.ToString("F2"));
                            }

                            dblCurrentdBreading = dblLastValue;

                            //Find out if is close enough to any target value to save it as a finding or is reading is between min and max
                            for (int curTarget = 1; curTarget <= 100; curTarget++)
                            {
                                // The single & evaluates both sides, but the result is the same as
                                // with &&.
                                if (Math.Abs(GetTargetSNDdB_FC(curTarget) - dblCurrentdBreading) <= 0.2 & SNDpercPot0_FC[curTarget] == 0 && SNDpercPot1_FC[curTarget] == 0)
                                {
                                    SNDpercPot0_FC[curTarget] = (ushort)pot0;
                                    SNDpercPot1_FC[curTarget] = (ushort)pot1;
                                    SNDdBReal[curTarget] = dblLastValue;
                                    var deltaTemp = Math.Abs(GetTargetSNDdB_FC(curTarget) - dblCurrentdBreading);
                                    Brush myBrush = new SolidColorBrush(HeatMapColor(deltaTemp, 0, 1));

                                    _cc.ChangeToSnakeStyleFC(curTarget, 1, myBrush, "Target " + curTarget.ToString() + "% " + dblCurrentdBreading.ToString("F2") +
                                                                                  "dB (" + pot0value.ToString() + "): " + deltaTemp.ToString("F2") + " (" + pot0.ToString() + ", " + pot1.ToString() + ")");
                                    if (curTarget == curPerc) break;

                                    LogMessageSND("| Target found at " + curTarget.ToString() + "% with dbValue(" + pot0.ToString() + ", " + pot1.ToString() + ") = " + dblLastValue.ToString("F2"));
                                    break;
                                }
                            }
                            if (Math.Abs(TargetdB - dblCurrentdBreading) <= 0.2)
                            {
                                LogMessageSND("| Target found at " + curPerc.ToString() + "% (" + TargetdB.ToString("F2") + "dB) with dbValue(" + pot0.ToString() + ", " + pot1.ToString() + ") = " + dblLastValue.ToString("F2"));
                                bln2Finish = true;
                            }
                            // When the bounds meet without a hit the tone cell is marked yellow,
                            // and the percent is left for later pot0 values.
                            if (Math.Abs(minIndex - maxIndex) <= 1 && !bln2Finish)
                            {
                                LogMessageSND("| Target not found for " + curPerc.ToString() + "% (" + TargetdB.ToString("F2") + "dB)");
                                _cc.ChangeToSnakeStyleFC(curPerc, 1, Brushes.Yellow, "NotFound " + curPerc.ToString() + "% " + TargetdB.ToString("F2") +
                                "dB (" + pot0value.ToString() + "): Not found changing pot1");
                                bln2Finish = true;
                            }
                            else
                            {
                                if (dblLastValue < TargetdB)
                                {
                                    WriteToConsole("[SearchSNDWithPot0] Value is lower, go to upper half");
                                    minIndex = pot1;
                                    pot1 = Convert.ToInt32((minIndex + maxIndex) / 2.0 + 0.1);
                                }
                                else
                                {
                                    WriteToConsole("[SearchSNDWithPot0] Value is greater, go to lower half");
                                    maxIndex = pot1;
                                    pot1 = Convert.ToInt32((minIndex + maxIndex) / 2.0 + 0.1);
                                }
                            }
                        }
                    }
                }
                else
                {
                    WriteToConsole("[SearchSNDWithPot0] Target dB lower than background noise");
                }
            }
        }

        /// <summary>
        /// Adds one semi-transparent bar per measured pair. Each pot step spans 4 units on X and Y,
        /// and the height is (dB - 50) * 4, centred at half the height so the base sits at z = 0.
        /// For example, pot0 10, pot1 128 at 70 dB gives centre (40, 512, 40) and height 80. The
        /// red and green channels encode pot0 and pot1.
        /// </summary>
        private void AddValueToChartWN(Model3DGroup modelGroup, int pot0, int pot1, double dB)
        {
            const int CELL = 3;
            const int DBSCALE = 4;
            const double GRID = 1; //cm
            const int MINDB = 50;

            // Create a SolidColorBrush for the bar material
            var material = new DiffuseMaterial(new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, (byte)pot0, (byte)pot1, 165)));

            // Create the box visual for the bar
            var box = new BoxVisual3D
            {
                Center = new Point3D(pot0 * (GRID + CELL), pot1 * (GRID + CELL), (dB - MINDB) * DBSCALE / 2.0),
                Width = CELL,
                Length = CELL,
                Height = (dB - MINDB) * DBSCALE,
                Material = material
            };

            // Add the bar to the 3D visual container
            modelGroup.Children.Add(box.Content);
            // Asks the white-noise viewport to redraw, since the bar was added to a scene it
            // already shows.
            viewportWN.InvalidateVisual();  // Refresh the viewport
        }

        /// <summary>
        /// Builds the empty white-noise scene: red X axis for pot0, green Y axis for pot1, blue Z
        /// axis for dB. It adds tick labels every 10 pot steps and grey level lines every 10 dB
        /// from 50 to 130. CELL, GRID, DBSCALE and MINDB must match AddValueToChartWN or the bars
        /// will not line up with the grid.
        /// </summary>
        public static Model3DGroup Create3DBarGraphWN()
        {
            var modelGroup = new Model3DGroup();

            // Define constants
            const int MARGIN = 5;
            // AXISMARGIN sets how far the labels sit outside the axes.
            const int AXISMARGIN = 20;
            const int CELL = 3;
            const int DBSCALE = 4;
            const int TICK = 10;
            const double GRID = 1; // Space between bars
            const int MINDB = 50;
            const int MAXDB = 130;

            var whiteMaterial = new DiffuseMaterial(new SolidColorBrush(System.Windows.Media.Colors.Black));

            // Create Red X axis using LinesVisual3D
            var xAxis = new LinesVisual3D
            {
                Color = System.Windows.Media.Colors.Red,
                Thickness = 4.0,
                Points = new Point3DCollection
                            {
                                new Point3D(-MARGIN, -MARGIN, 0),
                                new Point3D(255 * (CELL + GRID), -MARGIN, 0)
                            }
            };

            // Create Green Y axis using LinesVisual3D
            var yAxis = new LinesVisual3D
            {
                Color = System.Windows.Media.Colors.Green,
                Thickness = 4.0,
                Points = new Point3DCollection
                            {
                                new Point3D(-MARGIN, -MARGIN, 0),
                                new Point3D(-MARGIN, 255 * (CELL + GRID), 0)
                            }
            };

            // Create Blue Z axis using LinesVisual3D
            var zAxis = new LinesVisual3D
            {
                Color = System.Windows.Media.Colors.Blue,
                Thickness = 4.0,
                Points = new Point3DCollection
                            {
                                new Point3D(-MARGIN, -MARGIN, 0),
                                new Point3D(-MARGIN, -MARGIN, (MAXDB - MINDB) * DBSCALE)
                            }
            };

            // Add axes to the model group      
            modelGroup.Children.Add(xAxis.Content);
            // The Z axis rises to (130 - 50) * 4 = 320 units, which is the top of the scale for an
            // 130 dB bar.
            modelGroup.Children.Add(yAxis.Content);
            modelGroup.Children.Add(zAxis.Content);

            // Create material for axis labels
            var labelMaterial = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Orange);

            // Add labels for axes using TextVisual3D
            var xLabel = new TextVisual3D
            {
                Text = "Pot 0",
                Position = new Point3D(260 * (CELL + GRID), -AXISMARGIN, 0),
                Foreground = System.Windows.Media.Brushes.Red,
                Height = 20
            };
            // The axis title is placed just past pot 255, at 260 * 4 = 1040 units.
            modelGroup.Children.Add(xLabel.Content);

            var yLabel = new TextVisual3D
            {
                Text = "Pot 1",
                Position = new Point3D(-AXISMARGIN, 260 * (CELL + GRID), 0),
                Foreground = System.Windows.Media.Brushes.Green,
                Height = 20
            };
            modelGroup.Children.Add(yLabel.Content);

            var zLabel = new TextVisual3D
            {
                Text = "dB (Fonometro)",
                Position = new Point3D(0, 0, (MAXDB - MINDB) * DBSCALE + AXISMARGIN),
                Foreground = System.Windows.Media.Brushes.Blue,
                Height = 20
            };
            modelGroup.Children.Add(zLabel.Content);

            // Create grid lines and labels for X and Y axes
            for (var x = 0; x <= 255; x += TICK)
            {
                // X axis grid line and label
                var xGridLine = new LinesVisual3D
                {
                    Color = System.Windows.Media.Colors.Red,
                    Thickness = 1.0,
                    Points = new Point3DCollection { new Point3D(x * (CELL + GRID), -MARGIN, 0), new Point3D(x * (CELL + GRID), -(TICK + MARGIN), 0) }
                };
                // Ticks are at 0, 10, ..., 250 (26 per axis), each a short line from -5 to -15
                // just outside the axis.
                var xGridLabel = new TextVisual3D
                {
                    Text = x.ToString(),
                    Position = new Point3D(x * (CELL + GRID), -(TICK + AXISMARGIN), 0),
                    Foreground = System.Windows.Media.Brushes.Red, Height = 10
                };
                modelGroup.Children.Add(xGridLine.Content);
                modelGroup.Children.Add(xGridLabel.Content);

                // Y axis grid line and label
                var yGridLine = new LinesVisual3D
                {
                    Color = System.Windows.Media.Colors.Green,
                    Thickness = 1.0,
                    Points = new Point3DCollection { new Point3D(-MARGIN, x * (CELL + GRID), 0), new Point3D(-(TICK + MARGIN), x * (CELL + GRID), 0) }
                };
                var yGridLabel = new TextVisual3D
                {
                    Text = x.ToString(),
                    Position = new Point3D(-(TICK +AXISMARGIN), x * (CELL + GRID), 0),
                    Foreground = System.Windows.Media.Brushes.Green,
                    Height = 10
                };
                modelGroup.Children.Add(yGridLine.Content);
                modelGroup.Children.Add(yGridLabel.Content);
            }

            // Nine levels, 50 to 130 dB, each drawn along both back edges so bar heights can be
            // read from either side.
            for (var dB = MINDB; dB <= MAXDB; dB += TICK)
            {

                // Z axis grid line and label
                var zGridLine = new LinesVisual3D
                {
                    Color = System.Windows.Media.Colors.Gray,
                    Thickness = 1.0,
                    Points = new Point3DCollection { new Point3D(-MARGIN, -MARGIN, (dB - MINDB) * DBSCALE), new Point3D(255 * (CELL + GRID), -MARGIN, (dB - MINDB) * DBSCALE) }
                };
                var zGridLine2 = new LinesVisual3D
                {
                    Color = System.Windows.Media.Colors.Gray,
                    Thickness = 1.0,
                    Points = new Point3DCollection { new Point3D(-MARGIN, -MARGIN, (dB - MINDB) * DBSCALE), new Point3D(-MARGIN, 255 * (CELL + GRID), (dB - MINDB) * DBSCALE) }
                };

                var zGridLabel = new TextVisual3D
                {
                    Text = dB.ToString(),
                    Position = new Point3D(-(TICK + AXISMARGIN), -MARGIN, (dB - MINDB) * DBSCALE),
                    Foreground = System.Windows.Media.Brushes.Blue,
                    Height = 10,     
                };
                modelGroup.Children.Add(zGridLine.Content);
                modelGroup.Children.Add(zGridLine2.Content);
                modelGroup.Children.Add(zGridLabel.Content);
            }

            return modelGroup;
        }

        /// <summary>
        /// Same bar geometry as AddValueToChartWN, added to the tone scene and redrawing the tone
        /// viewport.
        /// </summary>
        private void AddValueToChartSND(Model3DGroup modelGroup, int pot0, int pot1, double dB)
        {
            const int CELL = 3;
            const int DBSCALE = 4;
            const double GRID = 1; //cm
            const int MINDB = 50;

            // Create a SolidColorBrush for the bar material
            var material = new DiffuseMaterial(new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, (byte)pot0, (byte)pot1, 165)));

            // Create the box visual for the bar
            var box = new BoxVisual3D
            {
                Center = new Point3D(pot0 * (GRID + CELL), pot1 * (GRID + CELL), (dB - MINDB) * DBSCALE / 2.0),
                Width = CELL,
                Length = CELL,
                Height = (dB - MINDB) * DBSCALE,
                Material = material
            };

            // Add the bar to the 3D visual container
            modelGroup.Children.Add(box.Content);
            viewportSND.InvalidateVisual();  // Refresh the viewport
        }

        /// <summary>
        /// Same scene as Create3DBarGraphWN, used for the tone view; the constants must match
        /// AddValueToChartSND.
        /// </summary>
        public static Model3DGroup Create3DBarGraphSND()
        {
            var modelGroup = new Model3DGroup();

            // Define constants
            const int MARGIN = 5;
            const int AXISMARGIN = 20;
            const int CELL = 3;
            const int DBSCALE = 4;
            const int TICK = 10;
            const double GRID = 1; // Space between bars
            const int MINDB = 50;
            const int MAXDB = 130;

            var whiteMaterial = new DiffuseMaterial(new SolidColorBrush(System.Windows.Media.Colors.Black));

            // Create Red X axis using LinesVisual3D
            var xAxis = new LinesVisual3D
            {
                Color = System.Windows.Media.Colors.Red,
                Thickness = 4.0,
                Points = new Point3DCollection
                            {
                                new Point3D(-MARGIN, -MARGIN, 0),
                                new Point3D(255 * (CELL + GRID), -MARGIN, 0)
                            }
            };

            // Create Green Y axis using LinesVisual3D
            var yAxis = new LinesVisual3D
            {
                Color = System.Windows.Media.Colors.Green,
                Thickness = 4.0,
                Points = new Point3DCollection
                            {
                                new Point3D(-MARGIN, -MARGIN, 0),
                                new Point3D(-MARGIN, 255 * (CELL + GRID), 0)
                            }
            };

            // Create Blue Z axis using LinesVisual3D
            var zAxis = new LinesVisual3D
            {
                Color = System.Windows.Media.Colors.Blue,
                Thickness = 4.0,
                Points = new Point3DCollection
                            {
                                new Point3D(-MARGIN, -MARGIN, 0),
                                new Point3D(-MARGIN, -MARGIN, (MAXDB - MINDB) * DBSCALE)
                            }
            };

            // Add axes to the model group      
            modelGroup.Children.Add(xAxis.Content);
            modelGroup.Children.Add(yAxis.Content);
            modelGroup.Children.Add(zAxis.Content);

            // Create material for axis labels
            var labelMaterial = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Orange);

            // Add labels for axes using TextVisual3D
            var xLabel = new TextVisual3D
            {
                Text = "Pot 0",
                Position = new Point3D(260 * (CELL + GRID), -AXISMARGIN, 0),
                Foreground = System.Windows.Media.Brushes.Red,
                Height = 20
            };
            modelGroup.Children.Add(xLabel.Content);

            var yLabel = new TextVisual3D
            {
                Text = "Pot 1",
                Position = new Point3D(-AXISMARGIN, 260 * (CELL + GRID), 0),
                Foreground = System.Windows.Media.Brushes.Green,
                Height = 20
            };
            modelGroup.Children.Add(yLabel.Content);

            var zLabel = new TextVisual3D
            {
                Text = "dB (Fonometro)",
                Position = new Point3D(0, 0, (MAXDB - MINDB) * DBSCALE + AXISMARGIN),
                Foreground = System.Windows.Media.Brushes.Blue,
                Height = 20
            };
            modelGroup.Children.Add(zLabel.Content);

            // Create grid lines and labels for X and Y axes
            for (var x = 0; x <= 255; x += TICK)
            {
                // X axis grid line and label
                var xGridLine = new LinesVisual3D
                {
                    Color = System.Windows.Media.Colors.Red,
                    Thickness = 1.0,
                    Points = new Point3DCollection { new Point3D(x * (CELL + GRID), -MARGIN, 0), new Point3D(x * (CELL + GRID), -(TICK + MARGIN), 0) }
                };
                var xGridLabel = new TextVisual3D
                {
                    Text = x.ToString(),
                    Position = new Point3D(x * (CELL + GRID), -(TICK + AXISMARGIN), 0),
                    Foreground = System.Windows.Media.Brushes.Red,
                    Height = 10
                };
                modelGroup.Children.Add(xGridLine.Content);
                modelGroup.Children.Add(xGridLabel.Content);

                // Y axis grid line and label
                LinesVisual3D yGridLine = new LinesVisual3D
                {
                    Color = System.Windows.Media.Colors.Green,
                    Thickness = 1.0,
                    Points = new Point3DCollection { new Point3D(-MARGIN, x * (CELL + GRID), 0), new Point3D(-(TICK + MARGIN), x * (CELL + GRID), 0) }
                };
                var yGridLabel = new TextVisual3D
                {
                    Text = x.ToString(),
                    Position = new Point3D(-(TICK + AXISMARGIN), x * (CELL + GRID), 0),
                    Foreground = System.Windows.Media.Brushes.Green,
                    Height = 10
                };
                modelGroup.Children.Add(yGridLine.Content);
                modelGroup.Children.Add(yGridLabel.Content);
            }

            for (var dB = MINDB; dB <= MAXDB; dB += TICK)
            {

                // Z axis grid line and label
                LinesVisual3D zGridLine = new LinesVisual3D
                {
                    Color = System.Windows.Media.Colors.Gray,
                    Thickness = 1.0,
                    Points = new Point3DCollection { new Point3D(-MARGIN, -MARGIN, (dB - MINDB) * DBSCALE), new Point3D(255 * (CELL + GRID), -MARGIN, (dB - MINDB) * DBSCALE) }
                };
                LinesVisual3D zGridLine2 = new LinesVisual3D
                {
                    Color = System.Windows.Media.Colors.Gray,
                    Thickness = 1.0,
                    Points = new Point3DCollection { new Point3D(-MARGIN, -MARGIN, (dB - MINDB) * DBSCALE), new Point3D(-MARGIN, 255 * (CELL + GRID), (dB - MINDB) * DBSCALE) }
                };

                var zGridLabel = new TextVisual3D
                {
                    Text = dB.ToString(),
                    Position = new Point3D(-(TICK + AXISMARGIN), -MARGIN, (dB - MINDB) * DBSCALE),
                    Foreground = System.Windows.Media.Brushes.Blue,
                    Height = 10
                };
                modelGroup.Children.Add(zGridLine.Content);
                modelGroup.Children.Add(zGridLine2.Content);
                modelGroup.Children.Add(zGridLabel.Content);
            }

            return modelGroup;
        }

        /// <summary>
        /// White-noise target rises 0.25 dB per percent: 0% is 55 dB, 20% is 60 dB and 100% is 80
        /// dB.
        /// </summary>
        private double GetTargetWNdB_FC(int percent)
        { return 55 + ((double)percent / 4); }

        /// <summary>
        /// Tone target rises 0.42 dB per percent: 50% is 55 + 21 = 76 dB and 100% is 97 dB.
        /// </summary>
        private double GetTargetSNDdB_FC(int percent)
        { return 55 + ((double)percent / (100.0 / 42)); }

        /// <summary>
        /// Maps value onto green-to-yellow-to-red. Below the halfway point of the range, red rises
        /// with green full; from halfway on, red is full and green falls. For example, val 0.75
        /// gives green 255 * 0.5 = 127.5, which Convert.ToByte rounds to 128. The callers here pass
        /// deltas of at most 0.2 on a 0..1 range.
        /// </summary>
        public Color HeatMapColor(double value, double min, double max)
        {
            byte r, g, b;
            double val = (value - min) / (max - min);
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
        /// Logs to the console and to the white-noise list and scrolls to the bottom. The scrolling
        /// reaches into the list template, whose first child must be a Border wrapping a
        /// ScrollViewer for the casts to work. It then pumps UI messages so the entry shows while
        /// the UI thread is busy calibrating.
        /// </summary>
        private void LogMessageWN(string strmsg)
        {

            WriteToConsole("[LogMessage] " + strmsg);
            lstDataWN.Dispatcher.Invoke(() => { lstDataWN.Items.Add(strmsg); });
            if (VisualTreeHelper.GetChildrenCount(lstDataWN) > 0)
            {
                var border = (Border)(VisualTreeHelper.GetChild(lstDataWN, 0));
                var scrollViewer = (ScrollViewer)(VisualTreeHelper.GetChild(border, 0));
                scrollViewer.ScrollToBottom();
            }
            lstDataWN.InvalidateVisual();
            MainWindow.DoEvents();
        }

        /// <summary>
        /// Tone counterpart of LogMessageWN, using the same template assumptions.
        /// </summary>
        private void LogMessageSND(string strmsg)
        {
            WriteToConsole("[LogMessage] " + strmsg);
            lstDataSND.Dispatcher.Invoke(() => { lstDataSND.Items.Add(strmsg); });
            if (VisualTreeHelper.GetChildrenCount(lstDataSND) > 0)
            {
                var border = (Border)(VisualTreeHelper.GetChild(lstDataSND, 0));
                var scrollViewer = (ScrollViewer)(VisualTreeHelper.GetChild(border, 0));
                scrollViewer.ScrollToBottom();
            }
            lstDataSND.InvalidateVisual();
            MainWindow.DoEvents();
        }

        /// <summary>
        /// Logs and shows a status line, then pumps UI messages so it appears during the long
        /// UI-thread calibration.
        /// </summary>
        private void DisplayMessage(string strmsg)
        {
            WriteToConsole("[DisplayMessage] " + strmsg);
            txbMessageBar.Dispatcher.Invoke(() => { txbMessageBar.Text = strmsg; });
            txbMessageBar.InvalidateVisual();
            MainWindow.DoEvents();
        }

        #region SLM
        /// <summary>
        /// Sends the pot pair to the cage and waits for the broadcast to be acknowledged. It then
        /// waits the meter integration time and reads until two consecutive readings differ by less
        /// than 0.2 dB, returning their mean. curIndex only adds a suffix to the log line, and
        /// 999999 means none.
        /// </summary>
        private double SetFCWNAmpliAndRead_db(int Pot0, int Pot1, double findingDB, int percent, int curIndex = 999999)
        {
            _myViewModel.TestFCWNoiseAmplitudePot1Cal = Pot1;
            _myViewModel.TestFCWNoiseAmplitudePot0Cal = Pot0;
            _myViewModel.UseAmpliValuesPercent = false;
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Setting Ampli(" + Pot0.ToString() + ", " + Pot1.ToString() + ")");
            do { MainWindow.DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC & !_blnCancelLoop);
            WriteToConsole("[SetWNAmpliAndRead_db] Waiting " + (_myViewModel.SlmIntegrationTime / 1000).ToString("F0") + "s...");
            // SlmIntegrationTime is taken in milliseconds here, matching the division by 1000 used
            // to show seconds.
            Thread.Sleep((int)_myViewModel.SlmIntegrationTime);

            double currentResult;  // The new reading
            var lastReading = 0.0;
            var finalReading = 0.0;
            string strMsg;
            // Setting the counter back to 0 inside the loop restarts the pair. For readings 70.0,
            // 70.5 and 70.6, the 0.5 jump drops 70.0, and the result is (70.5 + 70.6) / 2 = 70.55.
            for (var intSignalConsistent = 0; intSignalConsistent < 2; intSignalConsistent++)
                {
                currentResult = ReadCurrent_dB();
                double percentaMasDB = 0.65;   //In electroacoustics human hearing aproximation (never should surpass 140db)
                // Readings above 115 dB are raised by 0.65 dB for each dB over 115, so a reading
                // of 120 becomes 123.25.
                if (currentResult > 115) { currentResult += (currentResult - 115) * percentaMasDB; }
                finalReading = finalReading + currentResult;
                if (intSignalConsistent != 0 && Math.Abs(currentResult - lastReading) >= 0.2)
                    { intSignalConsistent = 0; finalReading = currentResult; }
                lastReading = currentResult;
                }
            currentResult = finalReading / 2;
            strMsg = "Read dB searching WN at " + percent.ToString() + "% (" + findingDB.ToString("F2") + "dB)  -> Ampli(" + _myViewModel.TestFCWNoiseAmplitudePot0Cal.ToString() +
                            ", " + _myViewModel.TestFCWNoiseAmplitudePot1Cal.ToString() + ") actual reading: " + currentResult.ToString("F2") + "dB";
            if (curIndex != 999999) strMsg += " - curIndex[" + curIndex.ToString() + "]";
            LogMessageWN(strMsg);
            return currentResult;
        }

        /// <summary>
        /// Same as SetFCWNAmpliAndRead_db but for the tone, also fixing the frequency at 3000. It
        /// waits 2000 ms less than the integration time and needs consecutive readings within 0.10
        /// dB. It requires SlmIntegrationTime of at least 2000 ms, because Thread.Sleep rejects
        /// negative times other than -1, which waits forever.
        /// </summary>
        private double SetFCSNDAmpliAndRead_db(int Pot0, int Pot1, double findingDB, int percent, int curIndex = 999999)
        {
            _myViewModel.TestFCSoundAmplitudePot0Cal = Pot0;
            _myViewModel.TestFCSoundAmplitudePot1Cal = Pot1;
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.UseAmpliValuesPercent = false;
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("\n\r[SetSNDAmpliAndRead_db] -------------> Setting Ampli(" + Pot0.ToString() + ", " + Pot1.ToString() + ")");
            do { MainWindow.DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC & !_blnCancelLoop);
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting " + (_myViewModel.SlmIntegrationTime / 1000 - 2).ToString("F0") + "s...");
            Thread.Sleep(_myViewModel.SlmIntegrationTime - 2000);
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting " + 2.ToString() + " identical results...");
            double currentResult;  // The new reading
            var lastReading = 0.0;
            var finalReading = 0.0;
            string strMsg;
            for (var intSignalConsistent = 0; intSignalConsistent < 2; intSignalConsistent++)
                {
                currentResult = ReadCurrent_dB();
                double percentaMasDB = 0.65;   //In electroacoustics human hearing aproximation (never should surpass 140db)
                if (currentResult > 115) { currentResult += (currentResult - 115) * percentaMasDB; }
                finalReading = finalReading + currentResult;
                if (intSignalConsistent != 0 && Math.Abs(currentResult - lastReading) >= 0.10) // slightly tighter tolerance for SND 
                        { intSignalConsistent = 0; finalReading = currentResult; }
                lastReading = currentResult;
                }
            currentResult = finalReading / 2;
            strMsg = "Read dB searching SND at " + percent.ToString() + "% (" + findingDB.ToString("F2") + "dB)  -> Ampli(" + _myViewModel.TestFCSoundAmplitudePot0Cal.ToString() + ", " + _myViewModel.TestFCSoundAmplitudePot1Cal.ToString() + ") actual reading: " + currentResult.ToString("F2") + "dB";
            if (curIndex != 999999) strMsg += " - curIndex[" + curIndex.ToString() + "]";
            LogMessageSND(strMsg);
            return currentResult;
        }

        /// <summary>
        /// Opens the detected port with the same settings as the probe but a 1000 ms write timeout.
        /// It stays open for the whole run until BtnCalibrate_Click closes it.
        /// </summary>
        private void OpenSLM(string port)
        {
            _SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
            {
                BaudRate = 115200,
                Handshake = Handshake.None,
                WriteTimeout = 1000
            };

            _SerialDevice.RtsEnable = false;
            _SerialDevice.Open();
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
        /// Reads one fresh frame. It drops buffered bytes, skips bytes until a '[' arrives, then
        /// collects text until it ends in ';' or 2000 ms pass with no new data. Finally it strips
        /// the ';' and parses the rest with invariant culture. For example, bytes "...[72.31;"
        /// return 72.31. It returns 0 on cancel or if the text does not parse.
        /// </summary>
        private double ReadCurrent_dB()
        {
            // Read current value
            var dblResult = 0.0;
            var strValue = string.Empty;

            // Discarding first ensures the frame returned starts after the pots changed, not one
            // already buffered.
            _SerialDevice.DiscardInBuffer();
            do
            {
                // wait for answer start
                if (_blnCancelLoop) return dblResult;
                // This wait has no time limit; only a '[' byte or a cancel ends it, and UI
                // messages keep being pumped meanwhile.
                if (_SerialDevice.BytesToRead == 0) { MainWindow.DoEvents(); Thread.Sleep(10); }
            } while (_SerialDevice.BytesToRead == 0 || Convert.ToChar(_SerialDevice.ReadByte()) != '[');

            strValue = string.Empty;

            // Wait for reply
            WriteToConsole("[ReadCurrent_dB] Wait reply... ");
            var startTime = DateTime.Now.Ticks;
            while ((DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond < 2000)
            {
                if (_SerialDevice.BytesToRead > 0)
                {
                    // Keep reading available characters
                    strValue += _SerialDevice.ReadExisting();
                    // The 2000 ms limit restarts on every chunk, so it measures silence on the
                    // port rather than total reading time.
                    startTime = DateTime.Now.Ticks;

                    // Check if the last character is ';'
                    if (strValue.Substring(strValue.Length - 1, 1) == ";")
                    {
                        break;
                    }
                }
                Thread.Sleep(10);
            }



            WriteToConsole("[ReadCurrent_Esp32 dB] >>>>>>>>>>>>>>>>>>>>>> Received: " + strValue);

            // Remove ';' character
            var reading = strValue;
            if (reading.Substring(reading.Length - 1) == ";")
            {
                reading = reading.Substring(0, reading.Length - 1);
            }

            // A parse failure leaves dblResult at 0. NumberStyles.Number also accepts a sign,
            // surrounding whitespace and thousands separators.
            double.TryParse(reading, NumberStyles.Number, CultureInfo.InvariantCulture, out dblResult);

            // The label is set directly, which works because this method is only called from the
            // calibration code running on the UI thread.
            tbkReading.Text = dblResult.ToString("F2") + "dB";  // let the interface know
            tbkReading.InvalidateVisual();
            MainWindow.DoEvents();
            return dblResult;
        }

        
        #endregion

        #endregion

    }
}
