/*
 * Probes the serial ports for a sound level meter and then calibrates a cage's two test outputs,
 * white noise and a tone. For each volume percentage from 1 to 100, it finds the attenuator pair
 * (Pot0, Pot1) whose measured level lies near a linear dB target. WindowLoaded starts a background
 * port scan; once a meter answers, BtnCalibrate_Click runs on the UI thread through a levels check
 * at full volume, a SearchFC_SortedTable pass for white noise and one for the tone. Every
 * measurement sets pots on the shared view model, forces a broadcast, pumps DoEvents until the
 * view model reports it sent, waits the meter's integration time and parses serial frames in
 * ReadCurrent_dB. Progress goes to the cell grid, list boxes and difference plots, and the shared
 * _blnCancelLoop flag is checked by the search and wait loops.
 */
using MahApps.Metro.Controls;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using StartlePPI.Classes;
using StartlePPI.ViewModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace StartlePPI
{
    public partial class AutoCalibrationFC : MetroWindow
    {
        /// <summary>
        /// Empty while no meter has been found; FindSLM sets it to the first port whose data looked
        /// like a meter frame, and OpenSLM reopens that port for the calibration run.
        /// </summary>
        private string _strPort;                                        // Port name for serial communication
        /// <summary>
        /// Reassigned often: FindSLM creates and disposes one instance per probed port, then
        /// OpenSLM replaces it with the port kept open for the whole run and read by
        /// ReadCurrent_dB.
        /// </summary>
        private SerialPort _SerialDevice = null;                        // Store the found SLM
        /// <summary>
        /// Raised by CANCEL or CLOSE and by a refused levels check, cleared at each calibration
        /// start; the DoEvents wait loops and the search loops test it, so a click during a run is
        /// seen between readings.
        /// </summary>
        private bool _blnCancelLoop = false;                            // Variable to stop the search

        /// <summary>
        /// Shared with MainWindow; its Test*Cal properties and BlnBroadCastTestSentFC flag are how
        /// this window sets output levels and waits for them to be sent.
        /// </summary>
        private readonly ProgramInfoViewModel _myViewModel;

        /// <summary>
        /// Indexed by percentage 0..100; the searches only fill 1..100, and a 0/0 pair across Pot0
        /// and Pot1 marks a percentage as not found yet. WNdBReal keeps the reading saved with each
        /// pair.
        /// </summary>
        public ushort[] WNpercPot0_FC = new ushort[101];
        public ushort[] WNpercPot1_FC = new ushort[101];
        public double[] WNdBReal = new double[101];

        /// <summary>
        /// 101 columns by 2 rows of cells: column is the percentage, row 0 shows white noise and
        /// row 1 the tone.
        /// </summary>
        private CellCollectionFC _cc;

        /// <summary>
        /// Same layout and 0/0 rule as the white-noise arrays, for the tone channel.
        /// </summary>
        public ushort[] SNDpercPot0_FC = new ushort[101];
        public ushort[] SNDpercPot1_FC = new ushort[101];
        public double[] SNDdBReal = new double[101];

        /// <summary>
        /// Indexed [pot0, pot1]; 0 means not read yet, which matches ReadCurrent_dB returning 0
        /// when no frame parses. Cleared before each channel's search so one channel's readings are
        /// never reused for the other.
        /// </summary>
        private double[,] dbValues = new double[256, 256];                       // Store the read value for a given Pot value
        /// <summary>
        /// Pair under test, kept as fields shared by the search methods rather than as locals.
        /// </summary>
        private int pot1;
        private int pot0;
        /// <summary>
        /// Time of the last StartSLM call; the search loops call StartSLM again once this is more
        /// than 60 s old.
        /// </summary>
        private DateTime startSLMTime;

        /// <summary>
        /// Latest reading, shared between the bisection searches and SearchFC_SortedTable.
        /// </summary>
        private double dblLastValue;
        private double dblCurrentdBreading;

        /// <summary>
        /// Bounds of the Pot1 bisection in SearchWN_FC and SearchSND_FC; as fields, minIndex
        /// carries over from one percentage to the next within a call.
        /// </summary>
        private int minIndex;
        private int maxIndex = 255;

        /// <summary>
        /// Difference plots for each channel; their models are bound to plotWN and plotSND in the
        /// constructor.
        /// </summary>
        private CalibrationDiffPlot _plotWN;
        private CalibrationDiffPlot _plotSND;

        private double _plotX = double.NaN;                    // percentage of the current reading, NaN until the first one
        private double _plotTargetDb = double.NaN;             // target dB matching _plotX

        /// <summary>
        /// Replaced at each CALIBRATE click by the owner MainWindow's choice and written to
        /// TestSoundFrequencyCal before every tone reading.
        /// </summary>
        private int _fcToneFreq = 3000;                        // Hz, selected for the simultaneous FC tone calibration

        /// <summary>
        /// Accepted distance between a reading and its target in dB; also the stability limit
        /// between consecutive white-noise readings and the tolerance passed to both plots.
        /// </summary>
        private const double FC_TOLERANCE_DB = 0.2;

        /// <summary>
        /// Builds the cell collection before InitializeGrid places its cells, then scans the serial
        /// ports on a separate thread so the window stays responsive while each port is probed. The
        /// thread is created with default settings, so it is a foreground thread.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            _cc = new CellCollectionFC(101, 2);

            InitializeGrid();
            Thread TdSearchSLM = new Thread(FindSLM);
            TdSearchSLM.Start();

        }
        /// <summary>
        /// Clears any earlier layout and places the 202 cells in 101 columns (percentage 0..100)
        /// and 2 rows; Cells is indexed [column, row], and the loops only fix the order in which
        /// children are added.
        /// </summary>
        private void InitializeGrid()
        {
            CellsGridFC.Children.Clear();
            CellsGridFC.ColumnDefinitions.Clear();
            CellsGridFC.RowDefinitions.Clear();

            int totalCol = 101;

            for (int i = 0; i < totalCol; i++)
            {
                ColumnDefinition colDef1 = new ColumnDefinition { };
                CellsGridFC.ColumnDefinitions.Add(colDef1);
            }

            RowDefinition rowDef1 = new RowDefinition { };
            RowDefinition rowDef2 = new RowDefinition { };

            CellsGridFC.RowDefinitions.Add(rowDef1);
            CellsGridFC.RowDefinitions.Add(rowDef2);

            for (int rowCount = 0; rowCount < 2; rowCount++)
            {
                for (int columnCount = 0; columnCount < totalCol; columnCount++)
                {
                    Grid.SetColumn(_cc.Cells[columnCount, rowCount], columnCount);
                    Grid.SetRow(_cc.Cells[columnCount, rowCount], rowCount);
                    CellsGridFC.Children.Add(_cc.Cells[columnCount, rowCount]);
                }
            }
        }
        /// <summary>
        /// Both plots take x from 1 to 100 % with FC_TOLERANCE_DB as tolerance; the view model is
        /// MainWindow's static instance, so this window and the main window share the same state.
        /// </summary>
        public AutoCalibrationFC()
        {
            InitializeComponent();

            _plotWN = new CalibrationDiffPlot("White Noise", "Target (%)", 1, 100, FC_TOLERANCE_DB);
            _plotSND = new CalibrationDiffPlot("Sound", "Target (%)", 1, 100, FC_TOLERANCE_DB);
            plotWN.Model = _plotWN.Model;
            plotSND.Model = _plotSND.Model;
            _myViewModel = MainWindow.myViewModel;
            DataContext = _myViewModel;

            txbMessageBar.Text = "";
        }
        /// <summary>
        /// Runs on the background thread started by WindowLoaded, so every UI change goes through a
        /// Dispatcher. Ports are tried from the last name returned by GetPortNames to the first,
        /// each at 115200 baud 8N1; open or read exceptions are swallowed and the port is closed
        /// and disposed before the next one. On a match _strPort is set and the CALIBRATE button is
        /// shown, otherwise the message bar asks for the meter to be connected.
        /// </summary>
        private void FindSLM()
        {
            string[] ports = SerialPort.GetPortNames();

            _strPort = "";

            foreach (var port in ports.Reverse())
            {
                txbMessageBar.Dispatcher.Invoke(new System.Action(() => txbMessageBar.Text = "Searching Sound Level Meter on port " + port));

                _SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
                {
                    BaudRate = 115200,
                    Handshake = Handshake.None,
                    WriteTimeout = 500
                };
                _SerialDevice.RtsEnable = false;

                try
                {
                    _SerialDevice.Open();
                    // Drop bytes queued before the probe so only fresh data is judged.
                    _SerialDevice.DiscardInBuffer();
                    var message = string.Empty;
                    long time = DateTime.Now.Ticks;
                    // Probe window: it ends 2 s after it began, or on a match.
                    while ((DateTime.Now.Ticks - time) / TimeSpan.TicksPerMillisecond < 2000)
                    {
                        if (_SerialDevice.BytesToRead > 0)
                        {
                            message += _SerialDevice.ReadExisting();
                            // A meter frame is recognised only by containing both characters; the
                            // first port whose accumulated text holds them wins.
                            if (message.Contains('[') && message.Contains(';'))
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
                    {
                        _SerialDevice.Close();
                    }
                }
                // Disposed whether the probe matched or not; OpenSLM creates a new instance on the
                // chosen port later.
                _SerialDevice.Dispose();
                if (_strPort != string.Empty)
                {
                    break;
                }
            }

            if (_strPort == string.Empty)
            {
                txbMessageBar.Dispatcher.Invoke(new System.Action(() => txbMessageBar.Text = "Sound level Meter not found. Please connect the device and retry."));
                return;
            }
            // The CALIBRATE button starts hidden in the XAML and appears only after a meter has
            // been found.
            Application.Current.Dispatcher.Invoke(new System.Action(() => BtnCalibrate.Visibility = Visibility.Visible));  // Display "Read current value" button
        }
        /// <summary>
        /// Acts on the button's current caption, which BtnCalibrate_Click switches between CLOSE,
        /// CANCEL and SAVE. CANCEL only raises the cancel flag, so running loops stop at their next
        /// check; CLOSE also raises it and closes the dialog with a false result; any other caption
        /// (SAVE) saves and prints the tables and closes with true.
        /// </summary>
        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            Button TempButton = (Button)sender;
            if ((string)TempButton.Content == "CANCEL")
            {
                _blnCancelLoop = true;  // Stop the loop
                e.Handled = false;
                return;
            }
            if ((string)TempButton.Content == "CLOSE")
            {
                _blnCancelLoop = true;  // Stop the loop
                e.Handled = true;
                this.DialogResult = false;
                return;
            }
            // Reached only when the caption is SAVE, after a run that was not cancelled.
            PrintCalibrationDataToConsole();
            this.DialogResult = true;
        }
        /// <summary>
        /// Saves the four tables for the SerialNumberCage1 value through CalibrationData with last
        /// argument false and calls InitDecibelToWordArraysFC with 0 and that serial number. It
        /// then writes entries 1..100 of each table to the console as C# array initialisers; index
        /// 0 is never printed.
        /// </summary>
        private void PrintCalibrationDataToConsole()
        {
            Console.WriteLine("WHITE-NOISE");
            CalibrationData.SaveCalDataFC(_myViewModel.SerialNumberCage1, WNpercPot0_FC, WNpercPot1_FC, SNDpercPot0_FC, SNDpercPot1_FC, false);
            CalibrationData.InitDecibelToWordArraysFC(0, _myViewModel.SerialNumberCage1);

            Console.WriteLine("// Custom arrays for cage SN " + _myViewModel.SerialNumberCage1);
            Console.Write("WNdBPot0 = new ushort[101] { ");
            for (int i = 1; i <= 100; i++)
            {
                if (i % 10 == 0)
                    Console.WriteLine();
                Console.Write(WNpercPot0_FC[i]);
                if (i != 100)
                    Console.Write(", ");
            }
            Console.WriteLine("};");

            Console.Write("WNdBPot1 = new ushort[101] { ");
            for (int i = 1; i <= 100; i++)
            {
                if ((i + 1) % 10 == 0)
                    Console.WriteLine();
                Console.Write(WNpercPot1_FC[i]);
                if (i != 100)
                    Console.Write(", ");
            }
            Console.WriteLine("};");

            Console.Write("SNDdBPot0 = new ushort[101] { ");
            for (int i = 1; i <= 100; i++)
            {
                if ((i + 1) % 10 == 0)
                    Console.WriteLine();
                Console.Write(SNDpercPot0_FC[i]);
                if (i != 100)
                    Console.Write(", ");
            }
            Console.WriteLine("};");

            Console.Write("SNDdBPot1 = new ushort[101] { ");
            for (int i = 1; i <= 100; i++)
            {
                if ((i + 1) % 10 == 0)
                    Console.WriteLine();
                Console.Write(SNDpercPot1_FC[i]);
                if (i != 100)
                    Console.Write(", ");
            }
            Console.WriteLine("};");

        }

        /// <summary>
        /// Resets all 101 pot entries of both channels to 0/0, the not-found marker, before a new
        /// run; the dB arrays are only overwritten where a pair is saved.
        /// </summary>
        private void ClearAllValueArrays()
        {
            for (int index = 0; index <= 100; index++)
            {
                WNpercPot0_FC[index] = 0;
                WNpercPot1_FC[index] = 0;
            }
            for (int index = 0; index <= 100; index++)
            {
                SNDpercPot0_FC[index] = 0;
                SNDpercPot1_FC[index] = 0;
            }
        }
        /// <summary>
        /// Prefixes console traces with local time to the millisecond.
        /// </summary>
        private void WriteToConsole(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }
        /// <summary>
        /// Runs the whole calibration on the UI thread; the DoEvents loops and the LogMessage and
        /// DisplayMessage calls keep the window painting and let a CANCEL click set _blnCancelLoop.
        /// Order: clear results, open the meter, zero the white-noise pots, levels check,
        /// white-noise search, silence, tone search, silence, close the meter, save, then offer
        /// SAVE or CLOSE. After a cancel the remaining steps still run but their loops exit at
        /// once, so the silencing broadcasts are still requested and the tables still saved.
        /// </summary>
        private void BtnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            var calibrationStart = DateTime.UtcNow;
            lstDataWN.Items.Clear();
            lstDataSND.Items.Clear();
            _cc.ClearCellCollectionFC();
            ClearAllValueArrays();
          
            // Calibrate the FC tone at a predefined frequency at the same time as the amplitudes
            MainWindow mainWindow = Owner as MainWindow;
            // Falls back to 3000 Hz when the owner is not a MainWindow, for example when no owner
            // was set.
            _fcToneFreq = mainWindow != null ? mainWindow.FcToneCalibrationFrequency() : 3000;
            WriteToConsole("[FCFREQ] FC tone calibration at " + _fcToneFreq + " Hz");
            LogMessageSND("FC tone calibrated at " + _fcToneFreq + " Hz");

            // Reset for this run; a flag left from an earlier cancel would otherwise end every
            // loop at once.
            _blnCancelLoop = false;
            Application.Current.Dispatcher.Invoke(new System.Action(() => BtnCalibrate.Visibility = Visibility.Collapsed));
            Application.Current.Dispatcher.Invoke(new System.Action(() => BtnCloseCancel.Content = "CANCEL"));
            // Opens _strPort for the whole run; an exception thrown by Open here leaves this
            // handler before any output is changed.
            OpenSLM(_strPort);

            _myViewModel.IsRunningCalibration = true;
            _myViewModel.EnableCalibrationBroadcast = false;

            // The flag is cleared before the forced broadcast so the wait below ends on this
            // broadcast's report, not on an earlier one.
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.IsVerify = false;
            _myViewModel.TestFCWNoiseAmplitudePot1Cal = 0;
            _myViewModel.TestFCWNoiseAmplitudePot0Cal = 0;
            _myViewModel.ForceFCCalibrationBroadcast();

            WriteToConsole("[BtnCalibrate_Click] Start WN, waiting clear output");
            // Pump UI events until the view model reports the broadcast as sent or cancel is
            // clicked.
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);
            WriteToConsole("[BtnCalibrate_Click] _myViewModel.BlnBroadCastTestSentFC is " + _myViewModel.BlnBroadCastTestSentFC + " and _blnCancelLoop is " + _blnCancelLoop);
            WriteToConsole("[BtnCalibrate_Click] Waiting 3s...");
            // Fixed 3 s pause before measuring; Thread.Sleep blocks the UI thread, so the window
            // does not repaint during it.
            Thread.Sleep(3000);
            WriteToConsole("[BtnCalibrate_Click] done, Start the loop");

            // Check whether the background noise is low enough and whether the full-scale
            // levels can actually reach the white-noise/sound targets
            if (!_blnCancelLoop && !CheckFCLevelsBeforeCalibration())
            {
                // A refused levels check is handled like a cancel: both searches exit immediately
                // but the shutdown steps below still run.
                _blnCancelLoop = true;
            }

            _myViewModel.TestFCWNoiseAmplitudePot0Cal = 0;
            _myViewModel.TestFCWNoiseAmplitudePot1Cal = 0;
            // White-noise test output on with zero pots; the search sets real pot values for each
            // reading.
            _myViewModel.TestFCWNoiseActive = true;

            Array.Clear(dbValues, 0, dbValues.Length); // Clear all the dB array before starting

            // Prefill row 0 with each percentage's target, e.g. 40% -> 55 + 40 / 4 = 65.0 dB, so
            // unfilled cells still show the aim.
            for (int i = 0; i <= 100; i++)
            {
                _cc.ChangeToSnakeStyleFC(i, 0, Brushes.White, "Target " + i + "% " + GetTargetWNdB_FC(i).ToString("F1") + "dB");
            }

            // Clear plots
            _plotWN.Clear();

            // One action table search for the whole curve
            SearchFC_SortedTable(true);

            // Stop white noise and zero its pots, then wait for that broadcast before the tone
            // channel starts.
            _myViewModel.TestFCWNoiseActive = false;
            _myViewModel.TestFCWNoiseAmplitudePot1Cal = 0;
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.TestFCWNoiseAmplitudePot0Cal = 0;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("[BtnCalibrate_Click] WN Completed, waiting stopping sound output...");
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);

            WriteToConsole("[BtnCalibrate_Click] Starting with SND...");
            // Another fixed 3 s pause between the two channels.
            Thread.Sleep(3000);

            _myViewModel.TestFCSoundAmplitudePot0Cal = 0;
            _myViewModel.TestFCSoundAmplitudePot1Cal = 0;
            _myViewModel.TestFCSoundActive = true;

            Array.Clear(dbValues, 0, dbValues.Length); // Clear all the dB array before starting

            _plotSND.Clear();

            // One action table search for the whole curve
            SearchFC_SortedTable(false);

            // Counted from the CALIBRATE click and rounded up to whole minutes, e.g. 12.1 minutes
            // shows as 13.
            TimeSpan time = DateTime.UtcNow - calibrationStart;
            DisplayMessage("Calibration total time: " + Math.Ceiling(time.TotalMinutes).ToString() + " minutes.");

            _myViewModel.TestFCSoundActive = false;
            _myViewModel.TestFCSoundAmplitudePot1Cal = 0;
            // Restore the 3000 Hz default after the tone search had set _fcToneFreq.
            _myViewModel.TestSoundFrequencyCal = 3000;
            _myViewModel.TestFCSoundAmplitudePot0Cal = 0;
            _myViewModel.BlnBroadCastTestSentFC = false;

            _myViewModel.IsRunningCalibration = false;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("[BtnCalibrate_Click] SND Completed, waiting stopping sound output...");
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);

            // StopSLM, then close the port opened by OpenSLM; the probe ports were already
            // disposed by FindSLM.
            StopSLM();
            _SerialDevice.Close();

            // Saved with last argument true on both the completed and the cancelled path, so
            // partly filled tables, with missing entries at 0/0, are written too.
            CalibrationData.SaveCalDataFC(_myViewModel.SerialNumberCage1, WNpercPot0_FC, WNpercPot1_FC, SNDpercPot0_FC, SNDpercPot1_FC, true);

            Application.Current.Dispatcher.Invoke(new System.Action(() => BtnCalibrate.Visibility = Visibility.Visible));
            // The caption becomes CLOSE after a cancel or SAVE after a complete run;
            // BtnDialogOk_Click reads it to decide what to do.
            if (_blnCancelLoop)
            {
                txbMessageBar.Dispatcher.Invoke(new System.Action(() => txbMessageBar.Text = "Canceled by user"));
                Application.Current.Dispatcher.Invoke(new System.Action(() => BtnCloseCancel.Content = "CLOSE"));
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() => BtnCloseCancel.Content = "SAVE"));
            }
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Counts percentages 1..100 still at 0/0 in the white-noise tables; e.g. 97 filled entries
        /// give 3.
        /// </summary>
        private int CountMissingWNValues()
        {
            int missing = 0;
            for (int i = 1; i <= 100; i++)
                if (WNpercPot0_FC[i] == 0 && WNpercPot1_FC[i] == 0)
                    missing++;
            return missing;
        }

        /// <summary>
        /// Same count for the tone tables.
        /// </summary>
        private int CountMissingSNDValues()
        {
            int missing = 0;
            for (int i = 1; i <= 100; i++)
                if (SNDpercPot0_FC[i] == 0 && SNDpercPot1_FC[i] == 0)
                    missing++;
            return missing;
        }
        /// <summary>
        /// Bisection over Pot1 with Pot0 fixed at pot0value, for each percentage from from_Perc to
        /// to_Perc that is still 0/0 and whose target is above 50 dB. A pair with a nonzero cached
        /// reading is not measured again, and each reading may fill the first empty percentage
        /// whose target it matches, not only the current one. maxIndex restarts at 255 for every
        /// percentage but minIndex only once per call, so no percentage bisects below where the
        /// previous one ended.
        /// </summary>
        private void SearchWN_FC(int pot0value, int from_Perc, int to_Perc)
        {
            StartSLM();
            minIndex = 0;
            startSLMTime = DateTime.UtcNow;

            for (int percent = from_Perc; percent <= to_Perc; percent++)
            {
                double newWNLevel = GetTargetWNdB_FC(percent);
                DisplayMessage("Searching WN at " + percent + "% (" + newWNLevel.ToString("F2") + "dB)");
                if (newWNLevel > 50)
                {
                    if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60)
                    {
                        StartSLM();
                        startSLMTime = DateTime.UtcNow;
                    }

                    if (WNpercPot0_FC[percent] == 0 && WNpercPot1_FC[percent] == 0)
                    {
                        if (_blnCancelLoop)
                            break;

                        DisplayMessage("Searching WN at " + percent + "% (" + newWNLevel.ToString("F2") + "dB) with Pot0 at " + pot0value);

                        maxIndex = 255;
                        // Midpoint rounded half up: with minIndex 2 and maxIndex 255 the mean
                        // 128.5 becomes 128.6 and so 129, where Convert.ToInt32 alone would round
                        // to even and give 128.
                        pot1 = Convert.ToInt32((minIndex + maxIndex) / 2.0 + 0.1);
                        pot0 = pot0value;

                        bool found = false;
                        while (!found)
                        {
                            if (_blnCancelLoop)
                            {
                                break;
                            }

                            // Nonzero cache entry: reuse the reading instead of driving the output
                            // again.
                            if (dbValues[pot0, pot1] != 0)
                            {
                                dblLastValue = dbValues[pot0, pot1];
                                WriteToConsole("[SearchWNWithPot0] dbValue(" + pot0 + ", " + pot1 + ") already read = " + dblLastValue.ToString("F2"));
                            }
                            else
                            {
                                dblLastValue = SetFCWNAmpliAndRead_db(pot0, pot1, newWNLevel, percent);
                                dbValues[pot0, pot1] = dblLastValue;
                                AddValueToChartWN(pot0, pot1, dblLastValue);
                                WriteToConsole("[SearchWNWithPot0] dbValue(" + pot0 + ", " + pot1 + ") = " + dblLastValue.ToString("F2"));
                            }

                            dblCurrentdBreading = dblLastValue;

                            // Check if read value exact match an array entry and if that array entry is empty
                            for (int index = 1; index <= 100; index++)
                            {
                                // The first empty percentage whose target lies within tolerance
                                // takes the current pair, so a 70.1 dB reading fills 60% (70.0 dB)
                                // before 61% (70.25 dB), whichever percentage is being searched.
                                double check = GetTargetWNdB_FC(index);
                                if (Math.Abs(check - dblCurrentdBreading) <= FC_TOLERANCE_DB && WNpercPot0_FC[index] == 0 && WNpercPot1_FC[index] == 0)
                                {
                                    WNpercPot0_FC[index] = (ushort)pot0;
                                    WNpercPot1_FC[index] = (ushort)pot1;

                                    WNdBReal[index] = dblLastValue;

                                    double check1 = Math.Abs(check - dblCurrentdBreading);
                                    // Colour encodes the error on a 0..1 dB scale through
                                    // HeatMapColor, from green at 0 to red at 1 dB or more.
                                    Brush color = new SolidColorBrush(HeatMapColor(check1, 0, 1));
                                    _cc.ChangeToSnakeStyleFC(index, 0, color, "Target " + index + "% " + dblCurrentdBreading.ToString("F2") + "dB (" + pot0value.ToString() + "): " + check1.ToString("F2") + " (" + pot0 + ", " + pot1 + ")");

                                    // The current percentage is logged by the check below, so only
                                    // fills of other percentages are logged here.
                                    if (index == percent)
                                        break;

                                    LogMessageWN("| Target found at " + index + "% with dbValue(" + pot0 + ", " + pot1 + ") = " + dblLastValue.ToString("F2"));
                                    break;
                                }
                            }

                            // Only a match for the current percentage ends this bisection; filling
                            // another index does not.
                            if (Math.Abs(newWNLevel - dblCurrentdBreading) <= FC_TOLERANCE_DB)
                            {
                                LogMessageWN("| Target found at " + percent + "% (" + newWNLevel.ToString("F2") + "dB) with dbValue(" + pot0 + ", " + pot1 + ") = " + dblLastValue.ToString("F2"));
                                found = true;
                            }

                            // Bounds one step apart: no Pot1 value lies between them, so the
                            // percentage is marked yellow and the search moves on.
                            if (Math.Abs(minIndex - maxIndex) <= 1 && !found)
                            {
                                LogMessageWN("| Target not found for " + percent + "% (" + newWNLevel.ToString("F2") + "dB)");
                                _cc.ChangeToSnakeStyleFC(percent, 0, Brushes.Yellow, "NotFound " + percent + "% " + newWNLevel.ToString("F2") + "dB (" + pot0value.ToString() + "): Not found changing pot1");
                                found = true;
                                break;
                            }
                            else
                            {
                                // The bisection relies on the reading rising with Pot1: below
                                // target moves the lower bound up, otherwise the upper bound comes
                                // down.
                                if (dblLastValue < newWNLevel)
                                {
                                    WriteToConsole("[SearchWNWithPot0] Value is lower, go to upper half");
                                    minIndex = pot1;
                                    pot1 = Convert.ToInt32((minIndex + maxIndex) / 2.0 + 0.1);
                                }
                                else
                                {
                                    WriteToConsole("[SearchWNWithPot0] Value is greater, go to lower half");
                                    maxIndex = pot1;
                                    pot1 = Convert.ToInt32((minIndex + maxIndex) / 2.0 + 0.1);
                                }
                            }
                        }

                    }
                }
                else
                {
                    // Targets at or below 50 dB are skipped and their entries stay 0/0.
                    WriteToConsole("[SearchWNWithPot0] Target dB lower than background noise");
                }
            }
        }
        /// <summary>
        /// Same bisection as SearchWN_FC for the tone channel, with tone targets, row 1 of the grid
        /// and each new reading also plotted. Both bounds are reset at the start of the call;
        /// within it minIndex again carries over between percentages.
        /// </summary>
        private void SearchSND_FC(int pot0value, int from_Perc, int to_Perc)
        {
            StartSLM();

            minIndex = 0;
            maxIndex = 255;
            startSLMTime = DateTime.UtcNow;

            for (int percent = from_Perc; percent <= to_Perc; percent++)
            {
                double newSNDLevel = GetTargetSNDdB_FC(percent);
                DisplayMessage("Searching SND at " + percent + "% (" + newSNDLevel.ToString("F2") + "dB)");
                if (newSNDLevel > 50)
                {
                    if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60)
                    {
                        StartSLM();
                        startSLMTime = DateTime.UtcNow;
                    }

                    if (SNDpercPot0_FC[percent] == 0 && SNDpercPot1_FC[percent] == 0)
                    {
                        if (_blnCancelLoop)
                            break;

                        DisplayMessage("Searching SND at " + percent + "% (" + newSNDLevel.ToString("F2") + "dB) with Pot0 at " + pot0value);

                        maxIndex = 255;
                        pot1 = Convert.ToInt32((minIndex + maxIndex) / 2.0 + 0.1);
                        pot0 = pot0value;

                        bool found = false;
                        while (!found)
                        {
                            if (_blnCancelLoop)
                            {
                                break;
                            }

                            if (dbValues[pot0, pot1] != 0)
                            {
                                dblLastValue = dbValues[pot0, pot1];
                                WriteToConsole("[SearchSNDWithPot0] dbValue(" + pot0 + ", " + pot1 + ") already read = " + dblLastValue.ToString("F2"));
                            }
                            else
                            {
                                dblLastValue = SetFCSNDAmpliAndRead_db(pot0, pot1, newSNDLevel, percent);
                                dbValues[pot0, pot1] = dblLastValue;
                                // Plotted against the x and target last given to SetPlotTarget;
                                // both are NaN until SetPlotTarget has been called.
                                AddValueToChartSND(pot0, pot1, dblLastValue);
                                WriteToConsole("[SearchSNDWithPot0] dbValue(" + pot0 + ", " + pot1 + ") = " + dblLastValue.ToString("F2"));
                            }

                            dblCurrentdBreading = dblLastValue;

                            // Check if read value exact match an array entry and if that array entry is empty
                            for (int index = 1; index <= 100; index++)
                            {
                                // Tone target example: 42% -> 55 + 42 / 2.380952... = 55 + 17.64 =
                                // 72.64 dB.
                                double check = GetTargetSNDdB_FC(index);
                                if (Math.Abs(check - dblCurrentdBreading) <= FC_TOLERANCE_DB && SNDpercPot0_FC[index] == 0 && SNDpercPot1_FC[index] == 0)
                                {
                                    SNDpercPot0_FC[index] = (ushort)pot0;
                                    SNDpercPot1_FC[index] = (ushort)pot1;

                                    SNDdBReal[index] = dblLastValue;

                                    double check1 = Math.Abs(check - dblCurrentdBreading);
                                    Brush color = new SolidColorBrush(HeatMapColor(check1, 0, 1));
                                    _cc.ChangeToSnakeStyleFC(index, 1, color, "Target " + index + "% " + dblCurrentdBreading.ToString("F2") + "dB (" + pot0value.ToString() + "): " + check1.ToString("F2") + " (" + pot0 + ", " + pot1 + ")");

                                    if (index == percent)
                                        break;

                                    LogMessageWN("| Target found at " + index + "% with dbValue(" + pot0 + ", " + pot1 + ") = " + dblLastValue.ToString("F2"));
                                    break;
                                }
                            }

                            if (Math.Abs(newSNDLevel - dblCurrentdBreading) <= FC_TOLERANCE_DB)
                            {
                                LogMessageWN("| Target found at " + percent + "% (" + newSNDLevel.ToString("F2") + "dB) with dbValue(" + pot0 + ", " + pot1 + ") = " + dblLastValue.ToString("F2"));
                                found = true;
                            }

                            if (Math.Abs(minIndex - maxIndex) <= 1 && !found)
                            {
                                LogMessageWN("| Target not found for " + percent + "% (" + newSNDLevel.ToString("F2") + "dB)");
                                _cc.ChangeToSnakeStyleFC(percent, 1, Brushes.Yellow, "NotFound " + percent + "% " + newSNDLevel.ToString("F2") + "dB (" + pot0value.ToString() + "): Not found changing pot1");
                                found = true;
                                break;
                            }
                            else
                            {
                                if (dblLastValue < newSNDLevel)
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

        // Loudest conditions at the start of each run: background noise, white noise and
        // sound at full volume (pot 255/255). Warns if the background noise is too close
        // to the 1% levels or if the two high targets cannot be measured properly
        private double _fcMaxWN, _fcMaxSND;

        /// <summary>
        /// Takes three measurements in order: the background (two readings after one integration
        /// time), white noise at pots 255/255, then the tone at 255/255. Each channel is silenced
        /// and given 2 s before the next measurement. It stores both full-volume readings for
        /// SearchFC_SortedTable and returns true when all three limits pass or the user answers
        /// Yes; a cancel during a wait returns false. With the current targets white noise must
        /// reach 79.8 dB (80 - 0.2), the tone 96.8 dB (97 - 0.2), and the background stay at or
        /// below 49.25 dB.
        /// </summary>
        private bool CheckFCLevelsBeforeCalibration()
        {
            // Reset first, so a check cancelled before the end leaves 0, which
            // SearchFC_SortedTable treats as no known full-volume point.
            _fcMaxWN = 0;
            _fcMaxSND = 0;
            StartSLM();
            startSLMTime = DateTime.UtcNow;

            DisplayMessage("Checking levels: background noise...");
            Thread.Sleep(_myViewModel.SlmIntegrationTime);
            // Two readings averaged, e.g. 42.0 and 43.0 give 42.5 dB.
            double background = (ReadCurrent_dB() + ReadCurrent_dB()) / 2;

            double wnTarget = GetTargetWNdB_FC(100);
            DisplayMessage("Checking levels: White Noise at full volume...");
            _myViewModel.TestFCWNoiseActive = true;
            // Uses the regular measuring routine, so it also waits for the broadcast, the
            // integration time and two stable readings.
            double fullWN = SetFCWNAmpliAndRead_db(255, 255, wnTarget, 100);
            _myViewModel.TestFCWNoiseActive = false;
            _myViewModel.TestFCWNoiseAmplitudePot1Cal = 0;
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.TestFCWNoiseAmplitudePot0Cal = 0;
            _myViewModel.ForceFCCalibrationBroadcast();
            do { MainWindow.DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);
            if (_blnCancelLoop)
                return false;
            Thread.Sleep(2000);

            double sndTarget = GetTargetSNDdB_FC(100);
            DisplayMessage("Checking levels: sound at full volume...");
            _myViewModel.TestFCSoundActive = true;
            double fullSND = SetFCSNDAmpliAndRead_db(255, 255, sndTarget, 100);
            _myViewModel.TestFCSoundActive = false;
            _myViewModel.TestFCSoundAmplitudePot1Cal = 0;
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.TestFCSoundAmplitudePot0Cal = 0;
            _myViewModel.ForceFCCalibrationBroadcast();
            do { MainWindow.DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);
            if (_blnCancelLoop)
                return false;
            Thread.Sleep(2000);
            _fcMaxWN = fullWN;
            _fcMaxSND = fullSND;

            bool wnReached = fullWN >= wnTarget - FC_TOLERANCE_DB;
            bool sndReached = fullSND >= sndTarget - FC_TOLERANCE_DB;
            // Lowest 1% target across both channels: min(55.25, 55.42) = 55.25 dB; the background
            // must sit at least 6 dB below it.
            double lowestTarget = Math.Min(GetTargetWNdB_FC(1), GetTargetSNDdB_FC(1));
            bool backgroundOk = background <= lowestTarget - 6.0;

            string summary = "Background noise: " + background.ToString("F1") + "dB (lowest target " + lowestTarget.ToString("F1") + "dB)" + (backgroundOk ? "" : "  <-- TOO HIGH") +
                "\nWhite Noise at full volume: " + fullWN.ToString("F1") + "dB (100% target " + wnTarget.ToString("F1") + "dB)" + (wnReached ? "" : "  <-- NOT REACHED") +
                "\nSound at full volume: " + fullSND.ToString("F1") + "dB (100% target " + sndTarget.ToString("F1") + "dB)" + (sndReached ? "" : "  <-- NOT REACHED");

            LogMessageWN("- Levels check: " + summary.Replace("\n", " | "));
            LogMessageSND("- Levels check: " + summary.Replace("\n", " | "));

            if (wnReached && sndReached && backgroundOk)
                return true;

            string message = summary + "\n\n";
            if (!wnReached || !sndReached)
                message += "The highest percentages cannot be reached: move the sound level meter closer to the speaker.\n";
            if (!backgroundOk)
                message += "The lowest percentages are too close to the background noise and cannot be measured correctly.\n";
            message += "\nDo you want to continue anyway?";

            // Blocking dialog on the UI thread; Yes continues despite failed limits, while No
            // makes the caller treat the check as a cancel.
            return MessageBox.Show(message, "FC calibration - levels check", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Stores the x position and target that AddValueToChartWN and AddValueToChartSND use to
        /// plot reading minus target.
        /// </summary>
        private void SetPlotTarget(double x, double targetDb)
        {
            _plotX = x;
            _plotTargetDb = targetDb;
        }

        /// <summary>
        /// Readings of 0, which ReadCurrent_dB returns when no frame parses, are not plotted.
        /// </summary>
        private void AddValueToChartWN(int pot0, int pot1, double dB)
        {
            if (dB != 0)
                _plotWN?.AddReading(_plotX, dB - _plotTargetDb);
        }

        private void AddValueToChartSND(int pot0, int pot1, double dB)
        {
            if (dB != 0)
                _plotSND?.AddReading(_plotX, dB - _plotTargetDb);
        }
        /// <summary>
        /// Marks the value saved for percentage x on the chosen channel's plot, with its difference
        /// and whether it is within tolerance.
        /// </summary>
        private void PlotSaved(bool isWN, int x, double diff, bool inTolerance)
        {
            CalibrationDiffPlot plot = isWN ? _plotWN : _plotSND;
            plot?.SetSaved(x, diff, inTolerance);
        }

        /// <summary>
        /// White-noise target rises 0.25 dB per percent: 1% -&gt; 55.25 dB, 50% -&gt; 67.5 dB, 100%
        /// -&gt; 80 dB.
        /// </summary>
        private double GetTargetWNdB_FC(int percent)
        {
            return 55 + (percent / 4.0);
        }
        /// <summary>
        /// Tone target rises 0.42 dB per percent (1 / 2.380952...): 1% -&gt; 55.42 dB, 50% -&gt; 76
        /// dB, 100% -&gt; 97 dB.
        /// </summary>
        private double GetTargetSNDdB_FC(int percent)
        {
            return 55 + (percent / 2.380952380952381);
        }
        /// <summary>
        /// Maps value within [min, max] to a green-yellow-red ramp: below alpha 0.5 red rises with
        /// green full, from 0.5 green falls with red full. With min 0 and max 1 as called here: 0.1
        /// -&gt; (51, 255, 0), 0.5 -&gt; (255, 255, 0), 0.75 -&gt; (255, 128, 0), 1 or more -&gt;
        /// (255, 0, 0).
        /// </summary>
        public Color HeatMapColor(double value, double min, double max)
        {
            byte r, g, b;
            double alpha;
            // Compute alpha, it's between 0 and 1, and represents our percent max
            alpha = (value - min) / (max - min);

            // Clamp so large errors stay pure red; the bound used is max, which is 1 in every call
            // made in this class.
            if (alpha > max)
                alpha = max;

            if (alpha < 0.5)
            {
                r = System.Convert.ToByte(255 * ((alpha) * 2.0));
                g = 255;
                b = 0;
            }
            else
            {
                r = 255;
                g = System.Convert.ToByte(255 * (1.0 - alpha) * 2.0);
                b = 0;
            }

            return Color.FromArgb(255, r, g, b);
        }
        /// <summary>
        /// Appends to the white-noise list and scrolls to the last item; the casts require the
        /// template's first child to be a Border whose first child is a ScrollViewer. Before the
        /// list has rendered it has no visual children and the scroll is skipped. DoEvents lets the
        /// line paint while the calibration holds the UI thread.
        /// </summary>
        private void LogMessageWN(string strmsg)
        {
            WriteToConsole("[LogMessage] " + strmsg);

            lstDataWN.Dispatcher.Invoke(new System.Action(() => lstDataWN.Items.Add(strmsg)));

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
        /// Tone-channel counterpart writing to lstDataSND.
        /// </summary>
        private void LogMessageSND(string strmsg)
        {
            WriteToConsole("[LogMessage] " + strmsg);

            lstDataSND.Dispatcher.Invoke(new System.Action(() => lstDataSND.Items.Add(strmsg)));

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
        /// Shows a status line and pumps events so it appears at once, although the caller keeps
        /// the UI thread busy.
        /// </summary>
        private void DisplayMessage(string strmsg)
        {
            WriteToConsole("[DisplayMessage] " + strmsg);

            txbMessageBar.Dispatcher.Invoke(new System.Action(() => txbMessageBar.Text = strmsg));
            txbMessageBar.InvalidateVisual();
            MainWindow.DoEvents();
        }
        /// <summary>
        /// Sets both white-noise pots, forces a broadcast and pumps events until it is reported
        /// sent, waits one meter integration time, then reads until two consecutive readings differ
        /// by less than FC_TOLERANCE_DB and returns their mean. Example: 70.1 then 70.5 differ by
        /// 0.4, so the pair restarts at 70.5; a next 70.4 is within 0.2, giving (70.5 + 70.4) / 2 =
        /// 70.45. curIndex appears in the log only when a caller passes a value other than 999999.
        /// </summary>
        private double SetFCWNAmpliAndRead_db(int Pot0, int Pot1, double findingDB, int percent, int curIndex = 999999)
        {
            _myViewModel.TestFCWNoiseAmplitudePot1Cal = Pot1;
            _myViewModel.TestFCWNoiseAmplitudePot0Cal = Pot0;
            _myViewModel.UseAmpliValuesPercent = false;
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Setting Ampli(" + Pot0 + ", " + Pot1 + ")");

            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);
            WriteToConsole("[SetWNAmpliAndRead_db] Waiting " + (_myViewModel.SlmIntegrationTime / 1000).ToString("F0") + "s...");

            // wait for the slm average stabilization
            Thread.Sleep(_myViewModel.SlmIntegrationTime);

            // The loop ends only once two consecutive readings agree within the tolerance.
            int nTimesIdentical = 2;
            double currentReading = 0;
            double last = 0;
            double mean = 0;
            for (int cycles = 0; cycles < nTimesIdentical; cycles++)
            {
                currentReading = ReadCurrent_dB();
                mean += currentReading;
                // Start a new pair with the newest reading; cycles set to 0 plus the loop
                // increment make the next reading the second of the pair.
                if (cycles != 0 && Math.Abs(currentReading - last) >= FC_TOLERANCE_DB)
                {
                    // Readings differ: restart the mean
                    cycles = 0;
                    mean = currentReading;
                }
                last = currentReading;
            }
            currentReading = mean / nTimesIdentical;

            string logMsg = "Read dB searching WN at " + percent + "% (" + findingDB.ToString("F2") + "dB)  -> Ampli(" + _myViewModel.TestFCWNoiseAmplitudePot0Cal + ", " + _myViewModel.TestFCWNoiseAmplitudePot1Cal + ") actual reading: " + currentReading.ToString("F2") + "dB";
            if (curIndex != 999999)
                logMsg += " - curIndex[" + curIndex + "]";
            LogMessageWN(logMsg);

            return currentReading;
        }
        // Cool-down pauses are bounded so the program can never stall for minutes
        private const double COOL_THRESHOLD_DB = 105;     // pause after targets at or above this dB
        /// <summary>
        /// Upper limit in seconds of one CoolDownPauseFC pause.
        /// </summary>
        private const double COOL_MAX_SECONDS = 30;

        /// <summary>
        /// Tone counterpart of SetFCWNAmpliAndRead_db: it also sets the tone frequency to
        /// _fcToneFreq and waits the integration time minus 2000 ms, e.g. 8000 ms for a 10000 ms
        /// integration time. It requires two consecutive readings within 0.1 dB rather than
        /// FC_TOLERANCE_DB.
        /// </summary>
        private double SetFCSNDAmpliAndRead_db(int Pot0, int Pot1, double findingDB, int percent, int curIndex = 999999)
        {
            _myViewModel.TestSoundFrequencyCal = _fcToneFreq;
            _myViewModel.TestFCSoundAmplitudePot0Cal = Pot0;
            _myViewModel.TestFCSoundAmplitudePot1Cal = Pot1;
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.UseAmpliValuesPercent = false;
            _myViewModel.ForceFCCalibrationBroadcast();
            WriteToConsole("\n\r[SetSNDAmpliAndRead_db] -------------> Setting Ampli(" + Pot0 + ", " + Pot1 + ")");
            do
            {
                MainWindow.DoEvents();
            } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting " + ((_myViewModel.SlmIntegrationTime / 1000) - 2).ToString("F0") + "s...");

            // wait for the slm average stabilization
            int integrationTimeReduced = _myViewModel.SlmIntegrationTime;
            // We need to substract 2s at least for Pot0=255 to reach target in time
            integrationTimeReduced -= 2000;
            Thread.Sleep(integrationTimeReduced);

            int nTimesIdentical = 2;
            double currentReading = 0;
            double last = 0;
            double mean = 0;
            WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting " + nTimesIdentical.ToString() + " identical results...");
            for (int cycles = 0; cycles < nTimesIdentical; cycles++)
            {
                currentReading = ReadCurrent_dB();
                mean += currentReading;
                if (cycles != 0 && Math.Abs(currentReading - last) >= 0.1)
                {
                    // Readings differ: restart the mean
                    cycles = 0;
                    mean = currentReading;
                }
                last = currentReading;
            }
            currentReading = mean / nTimesIdentical;
            string logMsg = "Read dB searching SND at " + percent + "% (" + findingDB.ToString("F2") + "dB)  -> Ampli(" + _myViewModel.TestFCSoundAmplitudePot0Cal + ", " + _myViewModel.TestFCSoundAmplitudePot1Cal + ") actual reading: " + currentReading.ToString("F2") + "dB";
            if (curIndex != 999999)
                logMsg += " - curIndex[" + curIndex + "]";
            LogMessageSND(logMsg);

            return currentReading;
        }
        /// <summary>
        /// Reopens the port found by FindSLM with the same line settings and a 1 s write timeout;
        /// it stays open until the end of BtnCalibrate_Click.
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
        /// Discards queued input, waits byte by byte for the next '[', then gathers text until a
        /// chunk ends with a newline or 2 s pass without new data. The wait for '[' has no time
        /// limit, ends on Cancel and reopens the port when a read throws with the port closed.
        /// Only the last frame in the gathered text is parsed; with exactly four ';' fields the
        /// first is the level, e.g. '63.20;a;b;c' gives 63.2. Any other shape returns 0, which
        /// callers treat as no reading.
        /// </summary>
        private double ReadCurrent_dB()
        {
            double dB = 0;
            _SerialDevice.DiscardInBuffer();
            while (true)
            {
                if (_blnCancelLoop)
                    break;
                try
                {
                    if (_SerialDevice.BytesToRead > 0)
                    {
                        // ReadByte consumes the '[' itself, so the text gathered below starts
                        // inside that frame.
                        var response = Convert.ToChar(_SerialDevice.ReadByte());
                        if (response == '[')
                        {
                            break;
                        }
                    }
                    else
                    {
                        MainWindow.DoEvents();
                        Thread.Sleep(10);
                    }
                }
                catch
                {
                    if (!_SerialDevice.IsOpen)
                    {
                        _SerialDevice.Open();
                    }
                    MainWindow.DoEvents();
                    Thread.Sleep(10);
                    continue;
                }
            }

            var message = string.Empty;
            long time = DateTime.Now.Ticks;
            while ((DateTime.Now.Ticks - time) / TimeSpan.TicksPerMillisecond < 2000)
            {
                if (!_SerialDevice.IsOpen)
                {
                    _SerialDevice.Open();
                }
                if (_SerialDevice.BytesToRead > 0)
                {
                    message += _SerialDevice.ReadExisting();
                    time = DateTime.Now.Ticks;
                    // A newline-terminated chunk ends the gather early; otherwise the 2 s window,
                    // restarted on each chunk, ends it.
                    if (message.EndsWith("\n"))
                    {
                        break;
                    }
                }
                Thread.Sleep(10);
            }
            // Only the most recent frame between '[' and ']' is parsed
            int frameStart = message.LastIndexOf('[');
            // With no later '[' the text is parsed from its start, since the first frame's '[' was
            // already consumed.
            string latestMessage = frameStart >= 0 ? message.Substring(frameStart + 1) : message;
            int frameEnd = latestMessage.IndexOf(']');
            if (frameEnd >= 0)
                latestMessage = latestMessage.Substring(0, frameEnd);
            string normalized = latestMessage.Trim();
            string[] split = normalized.Split(';');
            if (split.Length == 4)
            {
                WriteToConsole("                                                                [ReadESP32_dB] received: " + normalized);
                // NumberStyles.Number with the invariant culture accepts a sign, thousands
                // separators and a '.' decimal point; a failed parse leaves dB at 0.
                double.TryParse(split[0].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out dB);
            }
            else
            {
                WriteToConsole("                                                                [ReadESP32_dB] Error, received: " + message);
            }
            // Writes tbkReading directly, so this method needs the UI thread, as it has when
            // called from the calibration handler.
            tbkReading.Text = dB.ToString("F2") + "dB";
            tbkReading.InvalidateVisual();
            MainWindow.DoEvents();
            return dB;
        }

        /// <summary>
        /// Added to each pot step in the expected-level model of BuildFCSortedTable.
        /// </summary>
        private const double FC_POT_OFFSET_STEPS = 0.3;

        // All (Pot0, Pot1) pairs are enumerated once with their expected dB and sorted
        // by it, so the dB target of each percentage can be located in that table
        // reading only a few candidates per percentage
        private static List<(int Pot0, int Pot1, double ExpectedDb)> BuildFCSortedTable()
        {
            // When MainWindow.PcmSoundGenerator[0] is set, the table comes from
            // MainWindow.BuildPcmSortedTable and nothing below runs.
            if (MainWindow.PcmSoundGenerator[0])
            {
                Console.WriteLine("[PCMSOUND] FC calibration with PCM5102A level codes");
                return MainWindow.BuildPcmSortedTable();
            }

            // Every pair with both pots in 1..255 (pot 0 is never listed) gets 20 * log10(5 * (p0
            // + 0.3) / 256 * (p1 + 0.3) / 256) + 120 dB: pair 1/1 gives about 42.2 dB and pair
            // 255/255 about 133.9 dB.
            var table = new List<(int Pot0, int Pot1, double ExpectedDb)>();
            var seen = new HashSet<int>();  // residual duplicates (quantization) removed
            for (int perc = 1; perc < 256; perc++)
                for (int P1 = 1; P1 < 256; P1++)
                {
                    double level = 5.0 * ((perc + FC_POT_OFFSET_STEPS) / 256.0) * ((P1 + FC_POT_OFFSET_STEPS) / 256.0);
                    double db = 20.0 * Math.Log10(level) + 120.0;
                    // Deduplicate in 0.05dB steps
                    int key = (int)Math.Round(db * 20);
                    // Only the first pair in enumeration order (lower Pot0, then lower Pot1) is
                    // kept per 0.05 dB bucket; e.g. 63.21 and 63.22 dB both round to key 1264.
                    if (seen.Add(key))
                        table.Add((perc, P1, db));
                }
            // Ascending expected dB, so table index order is also expected loudness order, which
            // the index bounds of the search rely on.
            table.Sort((a, b) => a.ExpectedDb.CompareTo(b.ExpectedDb));
            return table;
        }

        // Searches the calibration data of a whole curve (WN when isWN, otherwise sound)
        // over the sorted table, with only a few measured readings per target. The full
        // volume levels measured by the levels check (_fcMaxWN, _fcMaxSND) are used as a
        // known point of the search.
        private const double FC_MAX_JUMP_DB = 10;       // largest gap used for interpolation
        private const double FC_MAX_OVER_TARGET_DB = 1; // largest accepted reading above target
        /// <summary>
        /// New readings taken while the target is bracketed by measured points, after which the
        /// closest cached pair is accepted.
        /// </summary>
        private const int FC_MAX_READINGS_PER_TARGET = 5;
        /// <summary>
        /// New readings per target after which the closest cached pair is accepted; with no cached
        /// pair and zero readings the target is given up.
        /// </summary>
        private const int FC_MAX_ATTEMPTS = 15;

        /// <summary>
        /// Fills one channel's 100 entries from the sorted table. Each target is searched only
        /// between the table indices of the nearest matched lower and higher percentages. A reading
        /// already taken in that range is reused, otherwise the unmeasured pair nearest an index
        /// estimated from known readings is measured. A pair is saved when in tolerance, or the
        /// nearest once the budget is spent, but never one reading more than 1 dB above target;
        /// out-of-tolerance saves show red and unfound targets yellow.
        /// </summary>
        private void SearchFC_SortedTable(bool isWN)
        {
            var table = BuildFCSortedTable();
            int tableCount = table.Count;

            // Local helpers route logging and targets to the channel chosen by isWN.
            void Log(string msg) { if (isWN) LogMessageWN(msg); else LogMessageSND(msg); }
            double Target(int percent) => isWN ? GetTargetWNdB_FC(percent) : GetTargetSNDdB_FC(percent);

            // Lower-bound binary search for estDb, then one step back when the previous entry is
            // closer. Example: expected 60.0, 60.1, 60.2 and estDb 60.14 -> lower bound 2 (60.2),
            // but 60.1 is 0.04 away against 0.06, so 1 is returned.
            int IndexOfEstimated(double estDb)
            {
                int it_lo = 0, it_hi = tableCount - 1;
                while (it_lo < it_hi)
                {
                    int it_mid = (it_lo + it_hi) / 2;
                    if (table[it_mid].ExpectedDb < estDb) it_lo = it_mid + 1;
                    else it_hi = it_mid;
                }
                if (it_lo > 0 && Math.Abs(table[it_lo - 1].ExpectedDb - estDb) < Math.Abs(table[it_lo].ExpectedDb - estDb)) it_lo--;
                return it_lo;
            }

            // Writes go straight into the chosen channel's field arrays.
            ushort[] p0 = isWN ? WNpercPot0_FC : SNDpercPot0_FC;
            ushort[] p1 = isWN ? WNpercPot1_FC : SNDpercPot1_FC;
            double[] realdB = isWN ? WNdBReal : SNDdBReal;
            // Grid row: 0 for white noise, 1 for the tone.
            int snd = isWN ? 0 : 1;
            string section = isWN ? "WN" : "SND";

            // table index -> measured dB, serves both as cache and as set of known points
            SortedDictionary<int, double> measured = new SortedDictionary<int, double>();
            // Index 255/255 = full volume, already measured by the levels check
            double fullDb = isWN ? _fcMaxWN : _fcMaxSND;
            // Seeded only when the levels check produced a reading and the loudest table entry is
            // the 255/255 pair that check measured; otherwise the search starts with no known
            // point.
            if (fullDb > 0 && table[tableCount - 1].Pot0 == 255 && table[tableCount - 1].Pot1 == 255)
                measured[tableCount - 1] = fullDb;

            StartSLM();
            startSLMTime = DateTime.UtcNow;
            DateTime startTimeSearch = DateTime.UtcNow;
            int totalReadings = 0;

            Log("- Searching FC " + section + " values on the sorted table (" + tableCount + " pairs)");

            // Pair index of each matched target (-1 when still missing) keeps the search
            // bounds monotonic along the curve. Percentages are visited alternately from
            // both ends (1, 100, 2, 99...)
            int[] matchedPair = new int[101];
            for (int i = 0; i <= 100; i++) matchedPair[i] = -1;
            List<int> cycleOrder = new List<int>();
            // p = 1, q = 100 adds 1 and 100; p = 50, q = 51 adds 50 and 51; then p passes q, so
            // every percentage appears once.
            for (int p = 1, q = 100; p <= q; p++)
            {
                cycleOrder.Add(p);
                if (p != q) cycleOrder.Add(q);
                q--;
            }

            foreach (int percent in cycleOrder)
            {
                if (_blnCancelLoop) break;

                double findingDB = Target(percent);
                DateTime targetStart = DateTime.UtcNow;
                // Defaults cover the whole table; e.g. with 1% matched at index 40 and 100% at
                // index 900, percentage 2 searches indices 40..900.
                int previousMatch = 0;
                int nextMatch = tableCount - 1;
                for (int i = percent - 1; i >= 1; i--)
                    if (matchedPair[i] >= 0) { previousMatch = matchedPair[i]; break; }
                for (int i = percent + 1; i <= 100; i++)
                    if (matchedPair[i] >= 0) { nextMatch = matchedPair[i]; break; }

                // Targets at or below 50 dB are skipped and their entries left unchanged.
                if (findingDB <= 50)
                {
                    WriteToConsole("[SearchFC_SortedTable] Target dB lower than background noise");
                    continue;
                }

                int readsForTarget = 0;    // new measurements spent on this target
                int jumpsCovered = 0;      // readings taken between a measured point below and one above the target
                int bestIndex = -1;        // pair chosen for this target
                // Each pass either accepts a cached reading or measures one more pair; leaving
                // with bestIndex still -1 marks the target not found.
                while (bestIndex < 0 && !_blnCancelLoop)
                {
                    // Targets measured by neighbouring percentages may already lie inside this bound
                    int cached = -1;
                    double cachedGap = double.MaxValue;
                    // Closest earlier reading inside the bounds, taken for any percentage of this
                    // channel's run.
                    foreach (var m in measured)
                        if (m.Key >= previousMatch && m.Key <= nextMatch && Math.Abs(m.Value - findingDB) < cachedGap)
                        {
                            cachedGap = Math.Abs(m.Value - findingDB);
                            cached = m.Key;
                        }
                    // Take the nearest cached point when it is in tolerance or the reading budget is spent
                    if (cached >= 0 && (cachedGap <= FC_TOLERANCE_DB || jumpsCovered >= FC_MAX_READINGS_PER_TARGET || readsForTarget >= FC_MAX_ATTEMPTS))
                    {
                        bestIndex = cached;
                        break;
                    }

                    // Interpolate between a measured point below and one above the target
                    int lowPoint = -1, highPoint = -1;
                    double lowDb = double.MinValue, highDb = double.MaxValue;
                    // Walk known readings in index order: low becomes the last reading below
                    // target and high the first reading above target after it; a later reading
                    // below target resets high. Readings equal to the target are neither.
                    foreach (var m in measured)
                    {
                        if (m.Value < findingDB)
                        {
                            lowPoint = m.Key;
                            lowDb = m.Value;
                            highPoint = -1;
                            highDb = double.MaxValue;
                        }
                        else if (m.Value > findingDB && highPoint < 0)
                        {
                            highPoint = m.Key;
                            highDb = m.Value;
                        }
                    }
                    double estDb;
                    // Example: low expected 70.0 read 68.0, high expected 80.0 read 79.0, target
                    // 72.0 -> 70 + 4 / 11 * 10 = 73.64. With only a low point at expected 60.0
                    // read 58.0 and target 75.0, the step is capped: 60 + min(17, 10) = 70.
                    if (lowPoint >= 0 && highPoint >= 0 && highDb > lowDb)
                        estDb = table[lowPoint].ExpectedDb + (findingDB - lowDb) / (highDb - lowDb) * (table[highPoint].ExpectedDb - table[lowPoint].ExpectedDb);
                    else if (lowPoint >= 0)
                        estDb = table[lowPoint].ExpectedDb + Math.Min(findingDB - lowDb, FC_MAX_JUMP_DB);
                    else if (highPoint >= 0)
                        estDb = table[highPoint].ExpectedDb - (highDb - findingDB);
                    else
                        estDb = findingDB;

                    // Candidates lie strictly between the bracketing points and inside the
                    // matched-neighbour bounds.
                    int lo = Math.Max(previousMatch, lowPoint >= 0 ? lowPoint + 1 : 0);
                    int hi = Math.Min(nextMatch, highPoint >= 0 ? highPoint - 1 : tableCount - 1);

                    // Nearest unmeasured pair to the estimate inside the allowed bound;
                    // all candidates measured (plateau) leaves the cached pair in place
                    int midpoint = -1;
                    if (lo <= hi)
                    {
                        // Clamp the estimated index into lo..hi, then search outward, upward first
                        // at each distance, for a pair not yet measured.
                        int start = Math.Min(Math.Max(IndexOfEstimated(estDb), lo), hi);
                        for (int offset = 0; offset <= hi - lo && midpoint < 0; offset++)
                        {
                            if (start + offset <= hi && !measured.ContainsKey(start + offset)) midpoint = start + offset;
                            else if (start - offset >= lo && !measured.ContainsKey(start - offset)) midpoint = start - offset;
                        }
                    }
                    // Empty range or every candidate measured: accept the cached pair, which is -1
                    // when none exists.
                    if (midpoint < 0)
                    {
                        bestIndex = cached;
                        break;
                    }

                    if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60) { StartSLM(); startSLMTime = DateTime.UtcNow; }
                    pot0 = table[midpoint].Pot0;
                    pot1 = table[midpoint].Pot1;
                    SetPlotTarget(percent, findingDB);
                    DisplayMessage("Searching " + section + " at " + percent + "% (" + findingDB.ToString("F2") + "dB) Index: " + midpoint);
                    double measuredDb = isWN ? SetFCWNAmpliAndRead_db(pot0, pot1, findingDB, percent, midpoint) : SetFCSNDAmpliAndRead_db(pot0, pot1, findingDB, percent, midpoint);
                    readsForTarget++;
                    totalReadings++;
                    // Only readings taken with the target bracketed count toward
                    // FC_MAX_READINGS_PER_TARGET.
                    if (lowPoint >= 0 && highPoint >= 0) jumpsCovered++;
                    if (_blnCancelLoop) break;
                    // A zero reading is not cached, so the same pair can be measured again on the
                    // next pass.
                    if (measuredDb == 0)
                    {
                        // No reading available: give up if there is no cached pair to fall back on
                        if (readsForTarget >= FC_MAX_ATTEMPTS && cached < 0) break;
                        continue;
                    }
                    (isWN ? _plotWN : _plotSND).AddReading(percent, measuredDb - findingDB);
                    measured[midpoint] = measuredDb;
                    // Mirrored into dbValues and dblLastValue, the state shared with the bisection
                    // searches.
                    dbValues[pot0, pot1] = measuredDb;
                    dblLastValue = measuredDb;
                }
                if (_blnCancelLoop) break;

                // A pair reading more than FC_MAX_OVER_TARGET_DB above the target is not saved
                if (bestIndex >= 0 && measured[bestIndex] - findingDB > FC_MAX_OVER_TARGET_DB)
                    bestIndex = -1;
                // Readings below target are saved at any distance, readings above only up to
                // FC_MAX_OVER_TARGET_DB. For target 70.00, a best reading of 70.15 is saved green,
                // 69.40 is saved red, and 71.30 is dropped as not found.
                if (bestIndex >= 0)
                {
                    double bestDb = measured[bestIndex];
                    double bestDiff = bestDb - findingDB;
                    p0[percent] = (ushort)table[bestIndex].Pot0;
                    p1[percent] = (ushort)table[bestIndex].Pot1;
                    realdB[percent] = bestDb;
                    // Recorded so later percentages keep their search bounds on the correct side
                    // of this pair.
                    matchedPair[percent] = bestIndex;
                    bool inTol = Math.Abs(bestDiff) <= FC_TOLERANCE_DB;
                    Brush color = inTol ? new SolidColorBrush(HeatMapColor(Math.Abs(bestDiff), 0, 1)) : Brushes.Red;
                    // Cell text shows the signed error, e.g. +0.15 or -0.60.
                    _cc.ChangeToSnakeStyleFC(percent, snd, color, bestDiff.ToString("+0.00;-0.00;0.00"));
                    PlotSaved(isWN, percent, bestDiff, inTol);
                    Log("| " + percent + "% (" + findingDB.ToString("F2") + "dB) " + (inTol ? "found" : "NOT in tolerance, nearest pair saved") + ": index " + bestIndex + " Ampli(" + table[bestIndex].Pot0 + ", " + table[bestIndex].Pot1 + ") = " + bestDb.ToString("F2") + "dB (" + bestDiff.ToString("+0.00;-0.00;0.00") + ") readings: " + readsForTarget);
                }
                else
                {
                    Log("| Target not found for " + percent + "% (" + findingDB.ToString("F2") + "dB)");
                    _cc.ChangeToSnakeStyleFC(percent, snd, Brushes.Yellow, "Not found");
                }

                // Cool down the speaker after loud targets
                if (findingDB >= COOL_THRESHOLD_DB && !_blnCancelLoop)
                    CoolDownPauseFC(isWN, (DateTime.UtcNow - targetStart).TotalSeconds);
            }

            // Reports the number of new readings and the elapsed search time rounded up to whole
            // minutes.
            Log("- FC " + section + " search completed: " + totalReadings + " readings in " + Math.Ceiling((DateTime.UtcNow - startTimeSearch).TotalMinutes) + " minutes");
        }

        // Silence/cool-down pause between targets, bounded so the program can never
        // stall for minutes. isWN selects the channel to silence
        private void CoolDownPauseFC(bool isWN, double seconds)
        {
            // The pause equals the time the last target took, capped at COOL_MAX_SECONDS: 45 s
            // gives 30 s, and 0.6 s gives no pause.
            seconds = Math.Min(seconds, COOL_MAX_SECONDS);
            if (seconds < 1.0 || _blnCancelLoop)
                return;
            WriteToConsole("[ALTCAL] FC silence for " + seconds.ToString("F0") + "s (cool down)");
            // Only the calibrated channel's pots are zeroed; its test-active flag is left as it
            // is.
            if (isWN)
            {
                // Silence white noise
                _myViewModel.TestFCWNoiseAmplitudePot1Cal = 0;
                _myViewModel.TestFCWNoiseAmplitudePot0Cal = 0;
            }
            else
            {
                // Silence sound
                _myViewModel.TestFCSoundAmplitudePot0Cal = 0;
                _myViewModel.TestFCSoundAmplitudePot1Cal = 0;
            }
            _myViewModel.BlnBroadCastTestSentFC = false;
            _myViewModel.ForceFCCalibrationBroadcast();
            do { MainWindow.DoEvents(); } while (!_myViewModel.BlnBroadCastTestSentFC && !_blnCancelLoop);
            // Sleep in 100 ms slices with DoEvents so a CANCEL click ends the pause within about a
            // tenth of a second.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end && !_blnCancelLoop)
            {
                MainWindow.DoEvents();
                Thread.Sleep(100);
            }
            // Restart the sound level meter if it has been running for more than a minute
            if ((DateTime.UtcNow - startSLMTime).TotalSeconds > 60)
            {
                StartSLM();
                startSLMTime = DateTime.UtcNow;
            }
        }

    }

}
