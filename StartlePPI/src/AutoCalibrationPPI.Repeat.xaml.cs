/*
 * Runs a sound-level calibration window that finds a serial sound level meter, then drives the
 * cage's white-noise and sound outputs through Pot0/Pot1 pairs and records, for each whole level
 * from 62 to 120 dB, the first pair whose reading rounds to that level within 0.2 dB. Loading the
 * window probes the serial ports on a worker thread. The Calibrate button then runs the
 * white-noise phase and after it the sound phase, both on the UI thread. Each phase sweeps Pot0
 * and binary-searches Pot1, caching readings in a 256 by 256 table, drawing each reading as a 3D
 * bar and each stored level as a grid cell. Output settings are written to the shared view model
 * and sent by clearing BlnBroadCastTestSent, calling ForceCalibrationBroadcast and polling until
 * the flag is set again or Cancel is pressed.
 */
using HelixToolkit.Wpf;
using StartlePPI.Classes;
using StartlePPI.ViewModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace StartlePPI
{
	
	public partial class AutoCalibrationPPI : MahApps.Metro.Controls.MetroWindow, IComponentConnector
	{
		/// <summary>
		/// Port name of the meter chosen by FindSLM. It stays empty when no port answered with a
		/// frame, and BtnCalibrate_Click opens this port.
		/// </summary>
		private string _strPort;
		/// <summary>
		/// Holds each probe port during FindSLM, which disposes it after every port, and then the
		/// port opened by OpenSLM for a run; ReadCurrent_dB reads from whatever is held here.
		/// </summary>
		private SerialPort _SerialDevice;
		/// <summary>
		/// Raised by the CANCEL and CLOSE button states and polled by every wait loop, both
		/// searches and ReadCurrent_dB so that a run can stop; BtnCalibrate_Click lowers it at the
		/// start of each run.
		/// </summary>
		private bool _blnCancelLoop;
		/// <summary>
		/// Shared view model taken from MainWindow.myViewModel when a run starts; its test
		/// properties carry the amplitudes and output switches, and BlnBroadCastTestSent reports
		/// that a broadcast went out.
		/// </summary>
		private ProgramInfoViewModel _myViewModel;
		/// <summary>
		/// Grid of cells with 59 columns, matching the 59 levels from 62 to 120 dB, and 2 rows: row
		/// 0 for white noise and row 1 for sound.
		/// </summary>
		private CellCollection _cc;
		/// <summary>
		/// Pot1 value being tried by the current binary search; it is always the rounded midpoint
		/// of minIndex and maxIndex and indexes the reading cache.
		/// </summary>
		private int pot1;
		/// <summary>
		/// Pot0 value of the current search, fixed for a whole SearchWN_PPI or SearchSND_PPI call.
		/// </summary>
		private int pot0;
		/// <summary>
		/// Time StartSLM was last called; the searches call it again once more than 60 s have
		/// passed.
		/// </summary>
		private DateTime startSLMTime;
		/// <summary>
		/// Latest reading in dB, either measured or taken from the _dbValues cache.
		/// </summary>
		private double dblLastValue;
		/// <summary>
		/// dblLastValue rounded to the nearest whole dB; this is the level whose table slot a
		/// reading can fill.
		/// </summary>
		private int intCurrentdBreading;
		/// <summary>
		/// Lower bound of the Pot1 binary search, set back to 0 only when a search call starts.
		/// </summary>
		private int minIndex;
		/// <summary>
		/// Largest distance in dB between a reading and its rounded level for the pot pair to be
		/// stored, e.g. 75.18 is stored at 75 dB while 75.3 is not.
		/// </summary>
		private readonly double _dblMaxGap = 0.2;
		/// <summary>
		/// Result tables indexed by level minus 1, so index 61 holds 62 dB. A level counts as
		/// missing while both its Pot0 and Pot1 entries are 0, so a stored pair (0, 0) still counts
		/// as missing.
		/// </summary>
		public ushort[] WNdBPot0_PPI = new ushort[120];
		public ushort[] WNdBPot1_PPI = new ushort[120];
		/// <summary>
		/// Actual reading behind each stored white-noise pair, at the same index;
		/// ClearAllValueArrays leaves it untouched and SaveCalData is not given it.
		/// </summary>
		public double[] WNdBReal = new double[120];
		/// <summary>
		/// Sound-phase counterparts of the white-noise tables, with the same level-minus-1 indexing
		/// and (0, 0) meaning missing.
		/// </summary>
		public ushort[] SNDdBPot0_PPI = new ushort[120];
		public ushort[] SNDdBPot1_PPI = new ushort[120];
		public double[] SNDdBReal = new double[120];
		/// <summary>
		/// Cache of readings indexed [Pot0, Pot1], where 0.0 means not yet read, so a search reuses
		/// a value instead of measuring again. It is cleared before each phase, so the coarse and
		/// fine Pot0 passes of one phase share it: the fine pass at Pot0 20 reuses the coarse pass
		/// readings at 20.
		/// </summary>
		private readonly double[,] _dbValues = new double[256, 256];
		/// <summary>
		/// Upper bound of the Pot1 binary search; it is set back to 255 for every level searched.
		/// </summary>
		private int maxIndex = 255;
		/// <summary>
		/// 3D scenes for the white-noise and sound readings; each phase replaces its scene with
		/// fresh axes before any bars are added.
		/// </summary>
		private Model3DGroup myModelWN = new Model3DGroup();
		private Model3DGroup myModelSND = new Model3DGroup();
		
		public AutoCalibrationPPI()
		{
			this.InitializeComponent();
			this.txbMessageBar.Text = "";
		}

		/// <summary>
		/// Builds the cell grid, then probes for the meter on a separate thread so the window stays
		/// responsive; FindSLM reaches controls only through their dispatchers.
		/// </summary>
		private void WindowLoaded(object sender, RoutedEventArgs e)
		{
            this._cc = new CellCollection(59, 2);
            this.InitializeGrid();
            Thread thread = new Thread(new ThreadStart(this.FindSLM));
            thread.Start();
        }

		/// <summary>
		/// Rebuilds CellsGrid as 59 columns by 2 rows and places each cell of _cc at its column and
		/// row; the cells are indexed [column, row].
		/// </summary>
		private void InitializeGrid()
		{
            this.CellsGrid.Children.Clear();
            this.CellsGrid.ColumnDefinitions.Clear();
            this.CellsGrid.RowDefinitions.Clear();
            int num = 59;
			for (int i = 0; i < num; i++)
			{
				this.CellsGrid.ColumnDefinitions.Add(new ColumnDefinition());
			}
			this.CellsGrid.RowDefinitions.Add(new RowDefinition());
			this.CellsGrid.RowDefinitions.Add(new RowDefinition());
			for (int j = 0; j < 2; j++)
			{
				for (int k = 0; k < num; k++)
				{
					Grid.SetColumn(this._cc.Cells[k, j], k);
					Grid.SetRow(this._cc.Cells[k, j], j);
                    this.CellsGrid.Children.Add(this._cc.Cells[k, j]);
				}
			}
		}

		/// <summary>
		/// Looks for the meter by opening each serial port at 115200 baud, 8 data bits, no parity
		/// and one stop bit, then listening for up to 2 s for text that holds both '[' and ';', the
		/// characters that open and close a meter frame. The first port that answers is kept in
		/// _strPort and the Calibrate button is shown; otherwise the message bar asks for the
		/// device. Because it runs on a worker thread, each control update goes through a
		/// dispatcher.
		/// </summary>
		private void FindSLM()
        {
            string[] portNames = SerialPort.GetPortNames();
            this._strPort = "";
            // Ports are tried in the reverse of the order GetPortNames returns, e.g. COM1, COM3,
            // COM5 are tried as COM5, COM3, COM1.
            using (IEnumerator<string> enumerator = portNames.Reverse<string>().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    string port = enumerator.Current;
                    this.txbMessageBar.Dispatcher.Invoke(new Action(() =>
                    {
                        this.txbMessageBar.Text = "Searching Sound Level Meter on port " + port;
                    }));
                    // A new port object is made for each candidate, because each one is disposed
                    // after its probe.
                    this._SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
                    {
                        BaudRate = 115200,
                        Handshake = Handshake.None,
                        WriteTimeout = 500
                    };
                    this._SerialDevice.RtsEnable = false;
                    try
                    {
                        // Open throws for a port that is missing or in use; the catch swallows it,
                        // closes the port if it got open, and the loop moves on to the next name.
                        this._SerialDevice.Open();
                        // Old bytes are dropped so only data arriving during this probe counts.
                        this._SerialDevice.DiscardInBuffer();
                        string text = string.Empty;
                        long num = DateTime.Now.Ticks;
                        // Ticks / 10000 gives milliseconds, so the probe ends 2000 ms after it
                        // began, and a chatty port without a full frame is given up.
                        while ((DateTime.Now.Ticks - num)/10000L < 2000L)
                        {
                            if (this._SerialDevice.BytesToRead > 0)
                            {
                                string s = this._SerialDevice.ReadExisting();
                                text += s;
                                // The two characters may arrive in different chunks, so the test
                                // runs on all text gathered so far, e.g. "[7" followed by "2.4;"
                                // matches on the second chunk.
                                if (text.Contains('[') && text.Contains(';'))
                                {
                                    this._strPort = port;
                                    break;
                                }
                            }
                            Thread.Sleep(10);
                        }
                        this._SerialDevice.Close();
                    }
                    catch
                    {
                        if (this._SerialDevice.IsOpen)
                        {
                            this._SerialDevice.Close();
                        }
                    }
                    // The probe port is disposed on every pass; BtnCalibrate_Click opens a new one
                    // through OpenSLM.
                    this._SerialDevice.Dispose();
                    // Stops at the first port that answered.
                    if (this._strPort != string.Empty)
                    {
                        break;
                    }
                }
            }
            if (_strPort == string.Empty)
            {
                this.txbMessageBar.Dispatcher.Invoke(new Action(() =>
                {
                    txbMessageBar.Text = "Sound level Meter not found. Please connect the device and retry.";
                }));
            }
            else
            {
                // The Calibrate button is shown here only once a port has answered.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.BtnCalibrate.Visibility = Visibility.Visible;
                }));
            }



        }

		/// <summary>
		/// One button serves three states set by BtnCalibrate_Click. CANCEL during a run only
		/// raises the cancel flag for the running loops, and CLOSE raises it and closes with a
		/// false result. Any other label, which after an uncancelled run is SAVE, saves and prints
		/// the tables and closes with a true result. Setting DialogResult closes a window opened
		/// with ShowDialog.
		/// </summary>
		private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
		{
            Button button = (Button)sender;
            if ((string)button.Content == "CANCEL")
            {
                this._blnCancelLoop = true;
                e.Handled = false;
                return;
            }
            if ((string)button.Content == "CLOSE")
            {
                this._blnCancelLoop = true;
                e.Handled = true;
                base.DialogResult = new bool?(false);
                return;
            }
			// This path reads _myViewModel, which is assigned only in BtnCalibrate_Click, so a run
			// must have started first.
			PrintCalibrationDataToConsole();
			base.DialogResult = new bool?(true);
		}
		/// <summary>
		/// Stores the four pot tables under the serial number of cage 1 through CalibrationData and
		/// calls InitDecibelToWordArraysPPI with 0 and that serial number. It then writes each
		/// table to the console as a C# array initializer that can be pasted as custom arrays. The
		/// real dB readings are not part of the output.
		/// </summary>
		private void PrintCalibrationDataToConsole()
		{
			Console.WriteLine("WHITE-NOISE");
			CalibrationData.SaveCalData(this._myViewModel.SerialNumberCage1, WNdBPot0_PPI, WNdBPot1_PPI, SNDdBPot0_PPI, SNDdBPot1_PPI);
			CalibrationData.InitDecibelToWordArraysPPI(0, this._myViewModel.SerialNumberCage1);
			Console.WriteLine($"// Custom arrays for cage SN {this._myViewModel.SerialNumberCage1}");
			Console.Write("WNdBPot0 = new ushort[LimitsParameters.MAX_WN_DB] { ");
			// A line break comes before each value whose 1-based position i has i + 1 divisible by
			// 10, i.e. positions 9, 19, ... 119. The values therefore split as 8 on the header
			// line, eleven lines of 10 and a last line of 2, and all four tables use this pattern.
			for (int i = 1; i <= 120; i++)
			{
				if ((i + 1) % 10 == 0)
				{
					Console.WriteLine("");
				}
				Console.Write(WNdBPot0_PPI[i - 1]);

				// No separator follows the last of the 120 values.
				if (i != 120)
				{
					Console.Write(", ");
				}
			}
			Console.WriteLine("};");
			Console.Write("WNdBPot1 = new ushort[LimitsParameters.MAX_WN_DB] { ");
			for (int i = 1; i <= 120; i++)
			{
				if ((i + 1) % 10 == 0)
				{
					Console.WriteLine("");
				}
				Console.Write(WNdBPot1_PPI[i - 1]);
				if (i != 120)
				{
					Console.Write(", ");
				}
			}
			Console.WriteLine("};");
			Console.Write("SNDdBPot0 = new ushort[LimitsParameters.MAX_SND_DB] { ");
			for (int i = 1; i <= 120; i++)
			{
				if ((i + 1) % 10 == 0)
				{
					Console.WriteLine("");
				}
				Console.Write(SNDdBPot0_PPI[i - 1]);
				if (i != 120)
				{
					Console.Write(", ");
				}
			}
			Console.WriteLine("};");
			Console.Write("SNDdBPot1 = new ushort[LimitsParameters.MAX_SND_DB] { ");
			for (int i = 1; i <= 120; i++)
			{
				if ((i + 1) % 10 == 0)
				{
					Console.WriteLine("");
				}
				Console.Write(SNDdBPot1_PPI[i - 1]);
				if (i != 120)
				{
					Console.Write(", ");
				}
			}
			Console.WriteLine("};");
		}

		/// <summary>
		/// Zeroes the pot entries for 62 to 120 dB, indices 61 to 119, in all four tables, which
		/// marks every level missing for the next run; lower indices and the real-dB arrays are
		/// left as they are.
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
        /// Every trace from the searches and reads goes through here, so the millisecond time
        /// stamps show how long each broadcast wait and reading took.
        /// </summary>
        private void WriteToConsole(string message)
        {
			Console.WriteLine($"{DateTime.Now.ToString("HH:mm:ss.fff")} {message}");
        }

        /// <summary>
        /// Runs the whole calibration on the UI thread. It resets results, opens the meter port,
        /// turns the test outputs off and waits for that broadcast, then runs the white-noise
        /// phase, turns white noise off, runs the sound phase and turns sound off. Finally it
        /// closes the port and relabels the button CLOSE after a cancel or SAVE otherwise. Each
        /// phase first sweeps Pot0 in steps of 10 and, if levels are still missing, again in steps
        /// of 1 from 1 to 200, stopping once all 59 levels are filled or Cancel is pressed.
        /// </summary>
        private void BtnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            DateTime runStartTime = DateTime.UtcNow;
            this.lstDataWN.Items.Clear();
            this.lstDataSND.Items.Clear();
            this._cc.ClearCellCollection();
            this.ClearAllValueArrays();
			this._blnCancelLoop = false;
			// This handler already runs on the UI thread, so these Invoke calls run their actions
			// right away.
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				this.BtnCalibrate.Visibility = Visibility.Hidden;
			}));
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				this.BtnCloseCancel.Content = "CANCEL";
			}));
			// The view model is taken fresh on each run, so later broadcasts use whatever
			// MainWindow holds at this moment.
			this._myViewModel = MainWindow.myViewModel;
            // The port is opened here and closed only at the end of the run; an exception from
            // Open leaves this handler before any output setting has changed.
            this.OpenSLM(this._strPort);
            this._myViewModel.IsRunningCalibration = true;

			// The test outputs and both white-noise amplitudes are switched off, and
			// BlnBroadCastTestSent is cleared so that the wait below sees only the confirmation of
			// this broadcast.
			this._myViewModel.EnableCalibrationBroadcast = false;
			this._myViewModel.BlnBroadCastTestSent = false;
			this._myViewModel.IsVerify = false;
			this._myViewModel.TestFanActive = false;
			this._myViewModel.TestAuxOut2Active = false;
			this._myViewModel.TestVisLightActive = false;
			this._myViewModel.TestIrLightActive = false;
			this._myViewModel.TestSoundActiveInPulse = false;
			this._myViewModel.TestWNActiveInPulse = false;
			this._myViewModel.TestEnvWNoiseActive = false;
			this._myViewModel.TestAirPuffActive = false;
			this._myViewModel.TestAuxOut1Active = false;
			this._myViewModel.TestLightActive = false;
			this._myViewModel.TestWNAmplitudePot1Cal = 0;
			this._myViewModel.TestWNAmplitudePot0Cal = 0;

            this._myViewModel.ForceCalibrationBroadcast();

            this.WriteToConsole("[BtnCalibrate_Click] Start WN, waiting clear output");
            // Busy wait that calls MainWindow.DoEvents on each pass and ends only when
            // BlnBroadCastTestSent is set or Cancel is pressed.
            do { MainWindow.DoEvents(); } while (!this._myViewModel.BlnBroadCastTestSent && !this._blnCancelLoop);
            this.WriteToConsole($"[BtnCalibrate_Click] _myViewModel.BlnBroadCastTestSent is {this._myViewModel.BlnBroadCastTestSent} and _blnCancelLoop is {this._blnCancelLoop}");

            this.WriteToConsole("[BtnCalibrate_Click] Waiting 3s...");
            // This 3 s pause blocks the UI thread while the outputs go quiet before the first
            // reading.
            System.Threading.Thread.Sleep(3000);
            this.WriteToConsole("[BtnCalibrate_Click] done, Start the loop");

			// Start loop
			this._myViewModel.TestEnvWNoiseAmplitudePot1Cal = 0;
			this._myViewModel.TestEnvWNoiseAmplitudePot0Cal = 0;
			// White noise is switched on with both pots at 0, but this setting goes out only with
			// the first broadcast inside SetWNAmpliAndRead_db.
			this._myViewModel.TestEnvWNoiseActive = true;
			// Readings cached by an earlier phase or run are dropped, since a cached value would
			// stand in for a real measurement.
			Array.Clear(this._dbValues, 0, this._dbValues.Length);

			// A fresh scene holding only axes replaces the previous white-noise chart, and
			// ZoomExtents fits the camera to it before any bars exist.
			myModelWN = Create3DBarGraphWN();
			ModelContainerWN.Content = myModelWN;
			viewportWN.ZoomExtents();
			// Coarse pass: Pot0 takes the 26 values 0, 10, ... 250 and stops early once
			// CountMissingWNValues returns 0 or Cancel is pressed.
			for (int searchWN_LoopCounter = 0; searchWN_LoopCounter <= 255; searchWN_LoopCounter += 10)
			{
                int num_from_dB, num2_to_dB;
                // Low Pot0 values search the lower band and higher ones the upper band, e.g. Pot0
                // 60 searches 62 to 100 dB while Pot0 70 searches 95 to 120 dB; the two bands
                // overlap from 95 to 100.
                num_from_dB = (searchWN_LoopCounter <= 60)? 62: 95;
                num2_to_dB = (searchWN_LoopCounter <= 60)? 100: 120;
                
				this.SearchWN_PPI(searchWN_LoopCounter, num_from_dB, num2_to_dB);
				if (CountMissingWNValues() == 0 || this._blnCancelLoop)
				{
					break;
				}
			}
			if (CountMissingWNValues() != 0 && !this._blnCancelLoop)
			{
				// Fine pass: Pot0 steps by 1 from 1 to 200 with the same band rule, which also
				// revisits the multiples of 10 from the coarse pass; stored levels are skipped and
				// cached readings are reused.
				for (int searchWN_LoopCounter = 1; searchWN_LoopCounter <= 200; searchWN_LoopCounter++)
				{
                    int num_from_dB, num2_to_dB;
                    num_from_dB = (searchWN_LoopCounter <= 60) ? 62 : 95;
                    num2_to_dB = (searchWN_LoopCounter <= 60) ? 100 : 120;
                    
					this.SearchWN_PPI(searchWN_LoopCounter, num_from_dB, num2_to_dB);
					if (CountMissingWNValues() == 0 || this._blnCancelLoop)
					{
						break;
					}
				}
			}

            // White noise is switched off and the flag cleared before the broadcast, so the wait
            // below ends on this broadcast's confirmation.
            this._myViewModel.TestEnvWNoiseActive = false;
			this._myViewModel.TestEnvWNoiseAmplitudePot1Cal = 0;
			this._myViewModel.BlnBroadCastTestSent = false;
            this._myViewModel.TestEnvWNoiseAmplitudePot0Cal = 0;

			this._myViewModel.ForceCalibrationBroadcast();
            this.WriteToConsole("[BtnCalibrate_Click] WN Completed, waiting stopping sound output...");
            // After a cancel the code still goes on into the sound phase, whose loops then make a
            // single search call that takes its two end-point readings, sees the flag and returns.
            do { MainWindow.DoEvents(); } while (!this._myViewModel.BlnBroadCastTestSent && !this._blnCancelLoop);
			this.WriteToConsole("[BtnCalibrate_Click] Starting with SND...");
			System.Threading.Thread.Sleep(3000);

			// The sound phase starts with an empty cache, since white-noise readings at the same
			// pot pair do not apply to the sound output.
			Array.Clear(this._dbValues, 0, this._dbValues.Length);
			// Create3DBarGraphWN draws the same axes as Create3DBarGraphSND, so the sound chart
			// gets identical geometry.
			myModelSND = Create3DBarGraphWN();
			ModelContainerSND.Content = myModelSND;
			viewportSND.ZoomExtents();
			// Sound coarse pass: Pot0 takes the 21 values 0, 10, ... 200, with the same band rule
			// and early exit as the white-noise pass.
			for (int searchSND_LoopCounter = 0; searchSND_LoopCounter <= 200; searchSND_LoopCounter += 10)
			{
                int num_from_dB, num2_to_dB;
                num_from_dB = (searchSND_LoopCounter <= 60) ? 62 : 95;
                num2_to_dB = (searchSND_LoopCounter <= 60) ? 100 : 120;

                this.SearchSND_PPI(searchSND_LoopCounter, num_from_dB, num2_to_dB);
				if (CountMissingSNDValues() == 0 || this._blnCancelLoop)
				{
					break;
				}
			}
			if (CountMissingSNDValues() != 0 && !this._blnCancelLoop)
			{
				for (int searchSND_LoopCounter = 1; searchSND_LoopCounter <= 200; searchSND_LoopCounter++)
				{
                    int num_from_dB, num2_to_dB;
                    num_from_dB = (searchSND_LoopCounter <= 60) ? 62 : 95;
                    num2_to_dB = (searchSND_LoopCounter <= 60) ? 100 : 120;

                    this.SearchSND_PPI(searchSND_LoopCounter, num_from_dB, num2_to_dB);
					if (CountMissingSNDValues() == 0 || this._blnCancelLoop)
					{
						break;
					}
				}
			}
			// The total is measured from the moment the button was pressed for this run.
			TimeSpan dt = DateTime.UtcNow - runStartTime;
            // Minutes are rounded up, e.g. a run of 12.2 minutes shows as 13.
            this.DisplayMessage("Calibration total time: " + Math.Ceiling(dt.TotalMinutes).ToString() + " minutes.");
            // Sound amplitudes, pulse and sound output are switched off, the frequency goes back
            // to 3000 and IsRunningCalibration is cleared, all in the one broadcast below.
            this._myViewModel.TestSoundAmplitudePot1Cal = 0;
			this._myViewModel.TestSoundActiveInPulse = false;
			this._myViewModel.TestSoundFrequencyCal = 3000;
			this._myViewModel.TestPulseEnabled = false;
            this._myViewModel.TestSoundAmplitudePot0Cal = 0;
			this._myViewModel.BlnBroadCastTestSent = false;
			this._myViewModel.IsRunningCalibration = false;
			this._myViewModel.ForceCalibrationBroadcast();
            this.WriteToConsole("[BtnCalibrate_Click] SND Completed, waiting stopping sound output...");
            do { MainWindow.DoEvents(); } while (!this._myViewModel.BlnBroadCastTestSent && !this._blnCancelLoop);

            this.StopSLM();
            // The next run opens a new port through OpenSLM.
            this._SerialDevice.Close();
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				this.BtnCalibrate.Visibility = Visibility.Visible;
			}));
			// A cancelled run leaves partial results, so the button becomes CLOSE, which closes
			// without saving; an uncancelled run offers SAVE even if some levels are still
			// missing.
			if (this._blnCancelLoop)
			{
				this.txbMessageBar.Dispatcher.Invoke(new Action(() =>
				{
					this.txbMessageBar.Text = "Canceled by user";
				}));
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					this.BtnCloseCancel.Content = "CLOSE";
				}));
			}
			else
			{
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.BtnCloseCancel.Content = "SAVE";
                }));
            }
            System.Threading.Thread.Sleep(1000);
		}

		/// <summary>
		/// Counts the levels from 62 to 120 dB whose white-noise Pot0 and Pot1 entries are both 0:
		/// 59 means nothing has been found and 0 means the table is complete.
		/// </summary>
		private int CountMissingWNValues()
		{
			int num = 0;
            for (int i = 62; i <= 120; i++)
            {
				if (this.WNdBPot0_PPI[i - 1] == 0 && this.WNdBPot1_PPI[i - 1] == 0)
				{
					num++;
				}
			}
			return num;
		}

		/// <summary>
		/// Same count over the sound tables.
		/// </summary>
		private int CountMissingSNDValues()
		{
			int num = 0;
            for (int i = 62; i <= 120; i++)
            {
                if (this.SNDdBPot0_PPI[i - 1] == 0 && this.SNDdBPot1_PPI[i - 1] == 0)
                {
                    num++;
                }
            }
            return num;
		}

        /// <summary>
        /// For one Pot0 value of the sound output, searches a Pot1 value for each still-missing
        /// level from from_dB to to_dB. It first reads Pot1 at 0 and at 255 and searches only the
        /// levels between those two readings. Each such level gets a binary search over Pot1 that
        /// reuses cached readings and stores any reading within 0.2 dB of a whole level from 62 to
        /// 120. The search stops on the target level or when the bounds meet, and each fresh
        /// measurement is followed by a 4 s wait.
        /// </summary>
        private void SearchSND_PPI(int pot0value, int from_dB, int to_dB)
        {
            // minIndex is reset only here, so within one call the lower bound reached for one
            // level carries into the next, higher level; maxIndex is reset per level below.
            this.minIndex = 0;
            this.maxIndex = 255;
            this.StartSLM();
            this.startSLMTime = DateTime.UtcNow;

            // Retrieve the extreme dB values for pot0value (pot1 at 0 and at 255)
            double dBValue = this.SetSNDAmpliAndRead_db(pot0value, 0,0, 999999);
            // The two end-point readings are drawn but neither cached nor stored, so every call
            // measures them again.
            this.AddValueToChartSND(myModelSND, pot0value, 0, dBValue);
            double dBValuePot1 = this.SetSNDAmpliAndRead_db(pot0value, 255, 0, 999999);
            this.AddValueToChartSND(myModelSND, pot0value, 255, dBValuePot1);
            LogMessageSND("- Searching Sound values between  " + dBValue.ToString("F2") + "dB and " + dBValuePot1.ToString("F2") + "dB");
            for (int i= from_dB; i <= to_dB; i++)
            {
                // Once more than 60 s have passed since the last StartSLM it is called again and
                // the clock restarts; this check runs only before each level, not inside a search.
                if ((DateTime.UtcNow - this.startSLMTime).TotalSeconds > 60)
                {
                    this.StartSLM();
                    this.startSLMTime = DateTime.UtcNow;
                }

                // Search only if not been found previously
                if (this.SNDdBPot0_PPI[i - 1] == 0 && this.SNDdBPot1_PPI[i - 1] == 0)
                {
                    // Sentinel to avoid loop
                    if (this._blnCancelLoop)
                    {
                        // Cancel ends the level loop; the flag is checked here only for levels
                        // that are still missing.
                        break; // exit i for
                    }

                    // Search only those within an accepted value
                    double num4 = dBValue; // min
                    // The range test treats the Pot1 0 reading as the low end and the Pot1 255
                    // reading as the high end, e.g. readings of 70.4 and 98.1 let levels 71 to 98
                    // be searched. If the 0 reading were the higher one, no level would pass.
                    double num5 = dBValuePot1; // max
                    if (i >= num4 && i <= num5)
                    {
                        this.DisplayMessage("Searching SND at " + i.ToString() + "dB with Pot0 at " + pot0value.ToString());
                        this.maxIndex = 255;
                        // The midpoint gets 0.1 added because Convert.ToInt32 rounds halves to
                        // even, e.g. bounds 0 and 255 give 127.6, so Pot1 starts at 128 and not
                        // 128 by chance of evenness alone.
                        this.pot1 = Convert.ToInt32((double)(this.minIndex + this.maxIndex) / 2.0 + 0.1);
                        this.pot0 = pot0value;
                        bool foundFlag = false;
                        // Each pass reads at Pot1, stores the reading if it is close to a whole
                        // level, then halves the Pot1 range; the loop ends when the target level
                        // is hit, when the bounds are 1 or less apart, or on Cancel.
                        while (!foundFlag)
                        {
                            bool apllyDelayFlag = false;
                            // Sentinel to avoid loop
                            if (this._blnCancelLoop)
                            {
                                break; // exit while
                            }

                            // Check if this pot0 / pot1 is already read
                            if (this._dbValues[this.pot0, this.pot1] != 0.0)
                            {
                                // A cached value needs no output change and causes no 4 s wait.
                                this.dblLastValue = this._dbValues[this.pot0, this.pot1];
                                this.WriteToConsole("[SearchSNDWithPot0] dbValue(" + this.pot0.ToString() + ", " + this.pot1.ToString() + ") already read = " + this.dblLastValue.ToString("F2"));
                            }
                            else
                            {
                                // A fresh measurement sets the outputs, waits and reads; the
                                // result is cached and drawn as a bar, and the 4 s wait becomes
                                // due.
                                this.dblLastValue = this.SetSNDAmpliAndRead_db(this.pot0, this.pot1, i);
                                apllyDelayFlag = true;
                                this._dbValues[this.pot0, this.pot1] = this.dblLastValue;
                                this.AddValueToChartSND(myModelSND, this.pot0, this.pot1, this.dblLastValue);
                                WriteToConsole("[SearchSNDWithPot0] dbValue(" + this.pot0.ToString() + ", " + this.pot1.ToString() + ") = " + this.dblLastValue.ToString("F2"));
                            }

                            // Save decibel if not reached target BUT equal to reading
                            this.intCurrentdBreading = (int)Math.Round(dblLastValue);
                            // Only readings whose rounded level lies within the table range 62 to
                            // 120 can be stored, e.g. 58.9 rounds to 59 and is dropped.
                            if (this.intCurrentdBreading <= 120 && this.intCurrentdBreading >= 62)
                            {
                                // Gap bettween values for interpolation 
                                if ((Math.Abs(this.dblLastValue - this.intCurrentdBreading) <= this._dblMaxGap))
                                {
                                    // If current pot0/pot1 not equal to target (i) might saved for other decibel level
                                    if (this.SNDdBPot0_PPI[intCurrentdBreading - 1] == 0 && this.SNDdBPot1_PPI[intCurrentdBreading - 1] == 0)
                                    {
                                        // A reading can fill a level other than the one being
                                        // searched, e.g. while looking for 80 dB a reading of
                                        // 85.12 fills 85 dB, which the loop later skips. The first
                                        // pair stored for a level is never replaced during a run.
                                        this.SNDdBPot0_PPI[intCurrentdBreading - 1] = (ushort)this.pot0;
                                        this.SNDdBPot1_PPI[intCurrentdBreading - 1] = (ushort)this.pot1;
                                        this.SNDdBReal[intCurrentdBreading - 1] = dblLastValue;
                                        LogMessageSND("| Saving current value in advance at " + intCurrentdBreading.ToString() + "dB with real dB: " + this.dblLastValue.ToString("F2"));
                                        // The cell color shows how close the reading was; the gap
                                        // is at most 0.2, so HeatMapColor stays in its green half,
                                        // e.g. a gap of 0.1 gives red 51 with full green.
                                        double num6 = Math.Abs(this.dblLastValue - this.intCurrentdBreading);
                                        Brush Cobrush = new SolidColorBrush(this.HeatMapColor(num6, 0, 1));
                                        this._cc.ChangeToSnakeStyle(intCurrentdBreading, 1, Cobrush, "Pot0 (" + pot0value.ToString() + "): "+num6.ToString("F2") +" ("+pot0.ToString()+", "+pot1.ToString() + ")");
                                    }

                                    // Only a rounded level equal to the target ends the search
                                    // successfully; storing a reading for another level does not.
                                    if (this.intCurrentdBreading == i)
                                    {
                                        LogMessageSND("| Target found at " + i.ToString() + " with dbValue(" + this.pot0.ToString() + ", " + this.pot1.ToString() + ") = " + this.dblLastValue.ToString("F2"));
                                        foundFlag = true;
                                    }
                                }
                            }
                            // Invalid cell to call next...
                            if (Math.Abs(this.minIndex - this.maxIndex) <= 1 && !foundFlag)
                            {
                                // When the bounds are 1 or less apart, e.g. 254 and 255, no Pot1
                                // is left between them, so the level turns yellow as not found for
                                // this Pot0 and the next level is taken; a later Pot0 value may
                                // still fill it.
                                LogMessageSND("| Target not found for " + i.ToString() + "dB");
                                this._cc.ChangeToSnakeStyle(i, 1, Brushes.Yellow, "Pot0 (" + pot0value.ToString() + "): Not found changing Pot0");
                                foundFlag = true;
                            }
                            else if (this.dblLastValue < i)
                            {
                                this.WriteToConsole("[SearchSNDWithPot0] Value is lower, go to upper half");
                                // A reading below the target makes the current Pot1 the lower
                                // bound, e.g. bounds 0 to 255 at Pot1 128 become 128 to 255 and
                                // the next try is 192.
                                this.minIndex = this.pot1;
                                this.pot1 = Convert.ToInt32((double)(this.minIndex + this.maxIndex) / 2.0 + 0.1);
                            }
                            else
                            {
                                this.WriteToConsole("[SearchSNDWithPot0] Value is greater, go to lower half");
                                // A reading at or above the target makes the current Pot1 the
                                // upper bound, e.g. bounds 0 to 255 at Pot1 128 become 0 to 128
                                // and the next try is 64.
                                this.maxIndex = this.pot1;
                                this.pot1 = Convert.ToInt32((double)(this.minIndex + this.maxIndex) / 2.0 + 0.1);
                            }
                            // The 4 s wait follows only fresh sound measurements; cached values
                            // get no wait.
                            if (apllyDelayFlag)
                            {
                                WriteToConsole("[SearchSNDWithPot0] Waiting 4s...");
                                System.Threading.Thread.Sleep(4000);
                            }

                        } // End of while between pot1 (0-255)
                    }else
                    {
                        // Levels outside the span of the two end-point readings are logged and
                        // left for another Pot0 value.
                        this.WriteToConsole("[SearchSNDWithPot0] Skip searching " + i.ToString() + "dB with pot0 at " + pot0value.ToString() + " as its out of limits...");
                        this.LogMessageSND("| Skip Sound searching " + i.ToString() + "dB with pot0 at " + pot0value.ToString()+"...");
                    }
                } // End not searched this i
            } // End for loop between from_dB and to_dB for pot 0
        }

        /// <summary>
        /// White-noise counterpart of SearchSND_PPI, with the same end-point readings, range test,
        /// Pot1 binary search and storing rules. It writes to the white-noise tables, row 0 of the
        /// cell grid and the white-noise chart, and it has no pause after each measurement.
        /// </summary>
        private void SearchWN_PPI(int pot0value, int from_dB, int to_dB)
        {
            // As in the sound search, minIndex is reset once per call while maxIndex is reset per
            // level.
            this.StartSLM(); this.minIndex= 0;
            this.startSLMTime = DateTime.UtcNow;

            double dBValue = this.SetWNAmpliAndRead_db(pot0value, 0, 0, 999999);
            this.AddValueToChartWN(myModelWN, pot0value, 0, dBValue);
            double dBValuePot1 = this.SetWNAmpliAndRead_db(pot0value, 255, 0, 999999);
            this.AddValueToChartWN(myModelWN, pot0value, 255, dBValuePot1);
            LogMessageWN("- Searching WN values between  " + dBValue.ToString("F2") + "dB and " + dBValuePot1.ToString("F2") + "dB");
            for (int i= from_dB; i <= to_dB; i++)
            {
                if ((DateTime.UtcNow - this.startSLMTime).TotalSeconds > 60)
                {
                    this.StartSLM();
                    this.startSLMTime = DateTime.UtcNow;
                }

                // Search only if not been found previously
                if (this.WNdBPot0_PPI[i - 1] == 0 && this.WNdBPot1_PPI[i - 1] == 0)
                {
                    // Sentinel to avoid loop
                    if (this._blnCancelLoop)
                    {
                        break; //exit i for
                    }

                    // Search only those within an acceptable value
                    double num4 = dBValue; // min
                    double num5 = dBValuePot1; // max
                    // Levels outside the span of the Pot1 0 and 255 readings are skipped for this
                    // Pot0.
                    if (i >= num4 && i <= num5)
                    {
                        this.DisplayMessage("Searching WN at " + i.ToString() + "dB with Pot0 at " + pot0value.ToString());
                        this.maxIndex = 255;
                        this.pot1 = Convert.ToInt32((double)(this.minIndex + this.maxIndex) / 2.0 + 0.1);
                        this.pot0 = pot0value;
                        bool foundFlag = false;
                        while (!foundFlag)
                        {
                            // Sentinel to avoid loop
                            if (this._blnCancelLoop)
                            {
                                break; // exit while
                            }

                            // Check if this pot0 / pot1 is already read
                            if (this._dbValues[this.pot0, this.pot1] != 0.0)
                            {
                                this.dblLastValue = this._dbValues[this.pot0, this.pot1];
                                this.WriteToConsole("[SearchWNWithPot0] dbValue(" + this.pot0.ToString() + ", " + this.pot1.ToString() + ") already read = " + this.dblLastValue.ToString("F2"));
                            }
                            else
                            {
                                // Fresh white-noise readings are cached at [Pot0, Pot1] and drawn;
                                // with no pause after them, the next Pot1 try follows as soon as
                                // the broadcast wait and integration time inside
                                // SetWNAmpliAndRead_db have passed.
                                this.dblLastValue = this.SetWNAmpliAndRead_db(this.pot0, this.pot1, i);
                                this._dbValues[this.pot0, this.pot1] = this.dblLastValue;
                                this.AddValueToChartWN(myModelWN, this.pot0, this.pot1, this.dblLastValue);
                                WriteToConsole("[SearchWNWithPot0] - dbValue(" + this.pot0.ToString()+", "+this.pot1.ToString() + ") = " + this.dblLastValue.ToString("F2"));
                            }

                            // Save decibel if not reached target BUT equal to reading
                            this.intCurrentdBreading = (int)Math.Round(dblLastValue);
                            if (this.intCurrentdBreading <= 120 && this.intCurrentdBreading >= 62)
                            {
                                // Gap bettween values for interpolation 
                                if ((Math.Abs(this.dblLastValue - this.intCurrentdBreading) <= this._dblMaxGap))
                                {
                                    // If current pot0/pot1 not equal to target (i) might saved for other decibel level
                                    if (this.WNdBPot0_PPI[this.intCurrentdBreading - 1] == 0 && this.WNdBPot1_PPI[this.intCurrentdBreading - 1] == 0)
                                    {
                                        // The first pair that lands within 0.2 dB of a level fills
                                        // that level in the white-noise tables and in row 0 of the
                                        // grid, even while another level is the target.
                                        this.WNdBPot0_PPI[this.intCurrentdBreading - 1] = (ushort)this.pot0;
                                        this.WNdBPot1_PPI[this.intCurrentdBreading - 1] = (ushort)this.pot1;
                                        this.WNdBReal[this.intCurrentdBreading - 1] = dblLastValue;
                                        this.LogMessageWN("| Saving current value in advance at " + this.intCurrentdBreading.ToString() + "dB with real dB: " + this.dblLastValue.ToString("F2"));
                                        double num6 = Math.Abs(this.dblLastValue - this.intCurrentdBreading);
                                        Brush Cobrush = new SolidColorBrush(this.HeatMapColor(num6, 0, 1));
                                        this._cc.ChangeToSnakeStyle(this.intCurrentdBreading, 0, Cobrush, "Pot0 ("+pot0value.ToString() + "): "+ num6.ToString("F2")+ " (" + this.pot0.ToString() + ", " + this.pot1.ToString() + ")");
                                    }

                                    if (this.intCurrentdBreading == i)
                                    {
                                        this.LogMessageWN("| Target found at " + i.ToString() + " with dbValue(" + this.pot0.ToString() + ", " + this.pot1.ToString() + ") = " + this.dblLastValue.ToString("F2"));
                                        foundFlag = true;
                                    }
                                }
                            }
                            // Invalid cell to call next...
                            if (Math.Abs(this.minIndex - this.maxIndex) <= 1 && !foundFlag)
                            {
                                // The bounds met without hitting the target, so the level turns
                                // yellow in row 0 and stays missing for later Pot0 values.
                                LogMessageWN("| Target not found for " + i.ToString() + "dB");
                                this._cc.ChangeToSnakeStyle(i, 0, Brushes.Yellow, "Pot0 (" + pot0value.ToString() + "): Not found changing pot1");
                                foundFlag = true;
                            }
                            else if (this.dblLastValue < i)
                            {
                                this.WriteToConsole("[SearchWNWithPot0] Value is lower, go to upper half");
                                // A lower reading raises the lower bound and a higher or equal one
                                // lowers the upper bound, so each pass halves the Pot1 range that
                                // is left.
                                this.minIndex = this.pot1;
                                this.pot1 = Convert.ToInt32(((double)(this.minIndex + this.maxIndex)) / 2.0 + 0.1);
                            }
                            else
                            {
                                this.WriteToConsole("[SearchWNWithPot0] Value is greater, go to lower half");
                                this.maxIndex = this.pot1;
                                this.pot1 = Convert.ToInt32((double)(this.minIndex + this.maxIndex) / 2.0 + 0.1);
                            }
                        } // End while for pot1 range from 0 to 255
                    }
                    else
                    {
                        this.WriteToConsole("[SearchWNWithPot0] Skip searching " + i.ToString() + "dB with pot0 at " + pot0value.ToString() + " as its out of limits...");
                        this.LogMessageWN("| Skip WN searching " + i.ToString() + "dB with pot0 at " + pot0value.ToString() + "...");
                    }
                } // End not searched this i
            } // End for loop between from_dB and to_dB for pot 0

        }

        /// <summary>
        /// Adds one bar per reading at x = Pot0 × 4 and y = Pot1 × 4, with height (dB − 50) × 4 and
        /// its center at half that height so it stands on the z = 0 plane; e.g. 80 dB gives a bar
        /// 120 tall centered at z = 60. The color is half transparent, with red = Pot0, green =
        /// Pot1 and blue fixed at 165.
        /// </summary>
        private void AddValueToChartWN(Model3DGroup modelGroup, int pot0, int pot1, double dB)
		{
			int heigth = 3; // ancho de los cubos
            int areaHeigth = 4; // escala multilicada por la medida de dB para que se vean mejor
			double space = 1;
            int lowestValue = 50;
			DiffuseMaterial material = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(128, (byte)pot0, (byte)pot1, 165)));
			BoxVisual3D boxVisual3D = new BoxVisual3D
			{
                Center = new Point3D(pot0 * (space + heigth), pot1 * (space + heigth), (dB - lowestValue) * (areaHeigth) / 2),
				Width = (double)heigth,
				Length = (double)heigth,
				Height = (dB - lowestValue) * (areaHeigth),
				Material = material
			};
			// Only the box's Content model joins the group shown by the viewport, and the viewport
			// is invalidated so it redraws.
			modelGroup.Children.Add(boxVisual3D.Content);
			this.viewportWN.InvalidateVisual();
		}

		/// <summary>
		/// Builds the empty chart the bars are drawn into. It has red Pot0 and green Pot1 axes 1020
		/// units long (255 × 4, the bar scale) and a blue dB axis 320 units tall for 50 to 130 dB,
		/// plus axis titles. Ticks with labels come every 10 pot steps from 0 to 250, and gray grid
		/// lines with labels every 10 dB from 50 to 130. Only the visuals' Content models go into
		/// the returned group.
		/// </summary>
		public static Model3DGroup Create3DBarGraphWN()
        {
            Model3DGroup modelGroup = new Model3DGroup();
            int areaWidth = 5; // espacio de la cuadricula
            int numPoints = 20; // para los ejes numerados
            int heigth = 3; // ancho de los cubos
            int areaHeigth = 4; // escala multilicada por la medida de dB para que se vean mejor
            int colorsThickness = 10;
            double space = 1;
            int lowestValue = 50;
            int tallestPoint = 130;

            DiffuseMaterial material = new DiffuseMaterial(new SolidColorBrush(Colors.Black));
            // Crear eje X color rojo
            LinesVisual3D axisXHelix = new LinesVisual3D
            {
                Color = Colors.Red,
                Thickness = 4,
                Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, 0), new Point3D(255* (heigth+space), -areaWidth, 0) }
            };

			// Create a vertical line of lines as axis Y with color green
			LinesVisual3D axisYHelix = new LinesVisual3D
            {
                Color = Colors.Green,
                Thickness = 4,
                Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, 0), new Point3D(-areaWidth, 255 * (heigth + space), 0) }
            };
			// Create a vertical line of lines as axis Z with color blue
			LinesVisual3D axisZHelix = new LinesVisual3D
			{
				Color = Colors.Blue,
				Thickness = 4,
				Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, 0), new Point3D(-areaWidth, -areaWidth, (tallestPoint - lowestValue) * areaHeigth) }
			};

			modelGroup.Children.Add(axisXHelix.Content);
            modelGroup.Children.Add(axisYHelix.Content);
            modelGroup.Children.Add(axisZHelix.Content);

			// Agregar títulos a los ejes
			var orange = MaterialHelper.CreateMaterial(Colors.Orange);
			// Axis titles sit just past the axis ends, at 260 × 4 = 1040 units.
			TextVisual3D titleTextXHelix = new TextVisual3D
			{
				Text = "Pot 0",
                Position = new Point3D(260 * (heigth + space), -numPoints, 0),
				Foreground = Brushes.Red,
				Height = 20,
			};

			TextVisual3D titleTextYHelix = new TextVisual3D
			{
				Text = "Pot 1",
				Position = new Point3D(-numPoints, 260 * (heigth + space), 0),
				Foreground = Brushes.Green,
				Height = 20,
			};
			TextVisual3D titleTextZHelix = new TextVisual3D
			{
				Text = "dB (Fonometro)",
				Position = new Point3D(0, 0, (tallestPoint - lowestValue) * areaHeigth + numPoints),
				Foreground = Brushes.Blue,
				Height = 20,
			};

			modelGroup.Children.Add(titleTextXHelix.Content);
			modelGroup.Children.Add(titleTextYHelix.Content);
			modelGroup.Children.Add(titleTextZHelix.Content);

			// Crear puntos numerados y líneas correspondientes en ambos ejes
			for (int i = 0; i <= 255; i += colorsThickness)
            {
                // Each tick is a line from 5 to 15 units below the axis with its label 30 units
                // out, at the same x = i × 4 as a bar with Pot0 i.
                LinesVisual3D pointXLine = new LinesVisual3D
                {
                    Color = Colors.Red,
					Thickness = 1,
					Points = new Point3DCollection { new Point3D(i * (heigth + space), -areaWidth, 0), new Point3D(i * (heigth + space), -(colorsThickness+areaWidth), 0) }
				};
                TextVisual3D pointXText = new TextVisual3D
                {
                    Text = i.ToString(),
                    Position = new Point3D(i * (heigth+space), -(colorsThickness + numPoints), 0),
                    Foreground = Brushes.Red,
					Height = 10,
				};

				LinesVisual3D pointYLine = new LinesVisual3D
				{
					Color = Colors.Green,
					Thickness = 1,
					Points = new Point3DCollection { new Point3D(-areaWidth, i * (heigth + space), 0), new Point3D(-(colorsThickness + areaWidth), i * (heigth + space), 0) }
				};
				TextVisual3D pointYText = new TextVisual3D
				{
					Text = i.ToString(),
					Position = new Point3D(-(colorsThickness + numPoints), i * (heigth + space), 0),
					Foreground = Brushes.Green,
					Height = 10,
				};

                modelGroup.Children.Add(pointXLine.Content);
				modelGroup.Children.Add(pointXText.Content);

				modelGroup.Children.Add(pointYLine.Content);
				modelGroup.Children.Add(pointYText.Content);
            }
            for (int i = lowestValue; i <= tallestPoint; i += colorsThickness)
            {
                // The grid line for dB value i lies at z = (i − 50) × 4, matching the bar heights,
                // e.g. 80 dB at z = 120, and it is drawn along both the Pot0 and the Pot1 side.
                LinesVisual3D pointZLineXY = new LinesVisual3D
                {
                    Color = Colors.Gray,
                    Thickness = 1,
                    Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, (i-lowestValue)*areaHeigth), new Point3D(255 * (heigth + space), -areaWidth, (i - lowestValue) * areaHeigth) }
                };
                LinesVisual3D pointZLineXZ = new LinesVisual3D
                {
                    Color = Colors.Gray,
                    Thickness = 1,
                    Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, (i - lowestValue) * areaHeigth), new Point3D(-areaWidth, 255 * (heigth + space), (i - lowestValue) * areaHeigth) }
                };
                
				TextVisual3D pointZText = new TextVisual3D
				{
					Text = i.ToString(),
					Position = new Point3D(-(colorsThickness + numPoints), -areaWidth, (i - lowestValue) * areaHeigth),
					Foreground = Brushes.Blue,
					Height = 10,
				};

				modelGroup.Children.Add(pointZLineXY.Content);
                modelGroup.Children.Add(pointZLineXZ.Content);
				modelGroup.Children.Add(pointZText.Content);
			}
            return modelGroup;
        }

        /// <summary>
        /// Variant of the chart builder whose Pot0 axis is elementCount × 4 units long with ticks
        /// every 10 up to elementCount, while the Pot1 axis line is only 4 units long. The Pot1
        /// ticks from 0 to 250 and the dB grid lines spanning 1020 units stay as in the full chart.
        /// For example, elementCount 40 gives a red axis 160 long with ticks at 0, 10, 20, 30 and
        /// 40.
        /// </summary>
        public static Model3DGroup Create3DBarGraphWNSorted(int elementCount)
        {
            Model3DGroup modelGroup = new Model3DGroup();
            int areaWidth = 5; // espacio de la cuadricula
            int numPoints = 20; // para los ejes numerados
            int heigth = 3; // ancho de los cubos
            int areaHeigth = 4; // escala multilicada por la medida de dB para que se vean mejor
            int colorsThickness = 10;
            double space = 1;
            int lowestValue = 50;
            int tallestPoint = 130;

            DiffuseMaterial material = new DiffuseMaterial(new SolidColorBrush(Colors.Black));
            // Crear eje X color rojo
            LinesVisual3D axisXHelix = new LinesVisual3D
            {
                Color = Colors.Red,
                Thickness = 4,
                Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, 0), new Point3D(elementCount * (heigth + space), -areaWidth, 0) }
            };

            // Create a vertical line of lines as axis Y with color green
            LinesVisual3D axisYHelix = new LinesVisual3D
            {
                Color = Colors.Green,
                Thickness = 4,
                Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, 0), new Point3D(-areaWidth, 1 * (heigth + space), 0) }
            };
            // Create a vertical line of lines as axis Z with color blue
            LinesVisual3D axisZHelix = new LinesVisual3D
            {
                Color = Colors.Blue,
                Thickness = 4,
                Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, 0), new Point3D(-areaWidth, -areaWidth, (tallestPoint - lowestValue) * areaHeigth) }
            };

            modelGroup.Children.Add(axisXHelix.Content);
            modelGroup.Children.Add(axisYHelix.Content);
            modelGroup.Children.Add(axisZHelix.Content);

            // Agregar títulos a los ejes
            var orange = MaterialHelper.CreateMaterial(Colors.Orange);
            // The Pot0 title sits 10 steps past the axis end and the Pot1 title at 11 steps, i.e.
            // 44 units.
            TextVisual3D titleTextXHelix = new TextVisual3D
            {
                Text = "Pot 0",
                Position = new Point3D((elementCount + 10) * (heigth + space), -numPoints, 0),
                Foreground = Brushes.Red,
                Height = 20,
            };

            TextVisual3D titleTextYHelix = new TextVisual3D
            {
                Text = "Pot 1",
                Position = new Point3D(-numPoints, (10+1) * (heigth + space), 0),
                Foreground = Brushes.Green,
                Height = 20,
            };
            TextVisual3D titleTextZHelix = new TextVisual3D
            {
                Text = "dB (Fonometro)",
                Position = new Point3D(0, 0, (tallestPoint - lowestValue) * areaHeigth + numPoints),
                Foreground = Brushes.Blue,
                Height = 20,
            };

            modelGroup.Children.Add(titleTextXHelix.Content);
            modelGroup.Children.Add(titleTextYHelix.Content);
            modelGroup.Children.Add(titleTextZHelix.Content);

            // Crear puntos numerados y líneas correspondientes en ambos ejes
            for (int i = 0; i <= elementCount; i += colorsThickness)
            {
                LinesVisual3D pointXLine = new LinesVisual3D
                {
                    Color = Colors.Red,
                    Thickness = 1,
                    Points = new Point3DCollection { new Point3D(i * (heigth + space), -areaWidth, 0), new Point3D(i * (heigth + space), -(colorsThickness + areaWidth), 0) }
                };
                TextVisual3D pointXText = new TextVisual3D
                {
                    Text = i.ToString(),
                    Position = new Point3D(i * (heigth + space), -(colorsThickness + numPoints), 0),
                    Foreground = Brushes.Red,
                    Height = 10,
                };
                modelGroup.Children.Add(pointXLine.Content);
                modelGroup.Children.Add(pointXText.Content);
            }
            for (int i = 0; i <= 255; i += colorsThickness)
            {
                LinesVisual3D pointYLine = new LinesVisual3D
                {
                    Color = Colors.Green,
                    Thickness = 1,
                    Points = new Point3DCollection { new Point3D(-areaWidth, i * (heigth + space), 0), new Point3D(-(colorsThickness + areaWidth), i * (heigth + space), 0) }
                };
                TextVisual3D pointYText = new TextVisual3D
                {
                    Text = i.ToString(),
                    Position = new Point3D(-(colorsThickness + numPoints), i * (heigth + space), 0),
                    Foreground = Brushes.Green,
                    Height = 10,
                };                

                modelGroup.Children.Add(pointYLine.Content);
                modelGroup.Children.Add(pointYText.Content);
            }
            for (int i = lowestValue; i <= tallestPoint; i += colorsThickness)
            {
                LinesVisual3D pointZLineXY = new LinesVisual3D
                {
                    Color = Colors.Gray,
                    Thickness = 1,
                    Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, (i - lowestValue) * areaHeigth), new Point3D(255 * (heigth + space), -areaWidth, (i - lowestValue) * areaHeigth) }
                };
                LinesVisual3D pointZLineXZ = new LinesVisual3D
                {
                    Color = Colors.Gray,
                    Thickness = 1,
                    Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, (i - lowestValue) * areaHeigth), new Point3D(-areaWidth, 255 * (heigth + space), (i - lowestValue) * areaHeigth) }
                };

                TextVisual3D pointZText = new TextVisual3D
                {
                    Text = i.ToString(),
                    Position = new Point3D(-(colorsThickness + numPoints), -areaWidth, (i - lowestValue) * areaHeigth),
                    Foreground = Brushes.Blue,
                    Height = 10,
                };

                modelGroup.Children.Add(pointZLineXY.Content);
                modelGroup.Children.Add(pointZLineXZ.Content);
                modelGroup.Children.Add(pointZText.Content);
            }
            return modelGroup;
        }

        /// <summary>
        /// Same bar as AddValueToChartWN, added to the given scene, with the sound viewport
        /// redrawn.
        /// </summary>
        private void AddValueToChartSND(Model3DGroup modelGroup, int pot0, int pot1, double dB)
		{
			int heigth = 3; // ancho de los cubos
			int areaHeigth = 4; // escala multilicada por la medida de dB para que se vean mejor
			double space = 1;
			int lowestValue = 50;
			DiffuseMaterial material = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(128, (byte)pot0, (byte)pot1, 165)));
			BoxVisual3D boxVisual3D = new BoxVisual3D
			{
				Center = new Point3D(pot0 * (space + heigth), pot1 * (space + heigth), (dB - lowestValue) * (areaHeigth) / 2),
				Width = (double)heigth,
				Length = (double)heigth,
				Height = (dB - lowestValue) * (areaHeigth),
				Material = material
			};
			modelGroup.Children.Add(boxVisual3D.Content);
			this.viewportSND.InvalidateVisual();
		}

		/// <summary>
		/// Builds the same axes, titles, ticks and grid as Create3DBarGraphWN, point for point.
		/// </summary>
		public static Model3DGroup Create3DBarGraphSND()
        {
            Model3DGroup modelGroup = new Model3DGroup();
            int areaWidth = 5; // espacio de la cuadricula
            int numPoints = 20; // para los ejes numerados
            int heigth = 3; // ancho de los cubos
            int areaHeigth = 4; // escala multilicada por la medida de dB para que se vean mejor
            int colorsThickness = 10;
            double space = 1;
            int lowestValue = 50;
            int tallestPoint = 130;

            DiffuseMaterial material = new DiffuseMaterial(new SolidColorBrush(Colors.Black));
            // Crear eje X color rojo
            LinesVisual3D axisXHelix = new LinesVisual3D
            {
                Color = Colors.Red,
                Thickness = 4,
                Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, 0), new Point3D(255 * (heigth + space), -areaWidth, 0) }
            };

            // Create a vertical line of lines as axis Y with color green
            LinesVisual3D axisYHelix = new LinesVisual3D
            {
                Color = Colors.Green,
                Thickness = 4,
                Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, 0), new Point3D(-areaWidth, 255 * (heigth + space), 0) }
            };
            // Create a vertical line of lines as axis Z with color blue
            LinesVisual3D axisZHelix = new LinesVisual3D
            {
                Color = Colors.Blue,
                Thickness = 4,
                Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, 0), new Point3D(-areaWidth, -areaWidth, (tallestPoint - lowestValue) * areaHeigth) }
            };

            modelGroup.Children.Add(axisXHelix.Content);
            modelGroup.Children.Add(axisYHelix.Content);
            modelGroup.Children.Add(axisZHelix.Content);

            // Agregar títulos a los ejes
            var orange = MaterialHelper.CreateMaterial(Colors.Orange);
            TextVisual3D titleTextXHelix = new TextVisual3D
            {
                Text = "Pot 0",
                Position = new Point3D(260 * (heigth + space), -numPoints, 0),
                Foreground = Brushes.Red,
                Height = 20,
            };

            TextVisual3D titleTextYHelix = new TextVisual3D
            {
                Text = "Pot 1",
                Position = new Point3D(-numPoints, 260 * (heigth + space), 0),
                Foreground = Brushes.Green,
                Height = 20,
            };
            TextVisual3D titleTextZHelix = new TextVisual3D
            {
                Text = "dB (Fonometro)",
                Position = new Point3D(0, 0, (tallestPoint - lowestValue) * areaHeigth + numPoints),
                Foreground = Brushes.Blue,
                Height = 20,
            };

            modelGroup.Children.Add(titleTextXHelix.Content);
            modelGroup.Children.Add(titleTextYHelix.Content);
            modelGroup.Children.Add(titleTextZHelix.Content);

            // Crear puntos numerados y líneas correspondientes en ambos ejes
            for (int i = 0; i <= 255; i += colorsThickness)
            {
                LinesVisual3D pointXLine = new LinesVisual3D
                {
                    Color = Colors.Red,
                    Thickness = 1,
                    Points = new Point3DCollection { new Point3D(i * (heigth + space), -areaWidth, 0), new Point3D(i * (heigth + space), -(colorsThickness + areaWidth), 0) }
                };
                TextVisual3D pointXText = new TextVisual3D
                {
                    Text = i.ToString(),
                    Position = new Point3D(i * (heigth + space), -(colorsThickness + numPoints), 0),
                    Foreground = Brushes.Red,
                    Height = 10,
                };

                LinesVisual3D pointYLine = new LinesVisual3D
                {
                    Color = Colors.Green,
                    Thickness = 1,
                    Points = new Point3DCollection { new Point3D(-areaWidth, i * (heigth + space), 0), new Point3D(-(colorsThickness + areaWidth), i * (heigth + space), 0) }
                };
                TextVisual3D pointYText = new TextVisual3D
                {
                    Text = i.ToString(),
                    Position = new Point3D(-(colorsThickness + numPoints), i * (heigth + space), 0),
                    Foreground = Brushes.Green,
                    Height = 10,
                };

                modelGroup.Children.Add(pointXLine.Content);
                modelGroup.Children.Add(pointXText.Content);
                modelGroup.Children.Add(pointYLine.Content);
                modelGroup.Children.Add(pointYText.Content);
            }
            for (int i = lowestValue; i <= tallestPoint; i += colorsThickness)
            {
                LinesVisual3D pointZLineXY = new LinesVisual3D
                {
                    Color = Colors.Gray,
                    Thickness = 1,
                    Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, (i - lowestValue) * areaHeigth), new Point3D(255 * (heigth + space), -areaWidth, (i - lowestValue) * areaHeigth) }
                };
                LinesVisual3D pointZLineXZ = new LinesVisual3D
                {
                    Color = Colors.Gray,
                    Thickness = 1,
                    Points = new Point3DCollection { new Point3D(-areaWidth, -areaWidth, (i - lowestValue) * areaHeigth), new Point3D(-areaWidth, 255 * (heigth + space), (i - lowestValue) * areaHeigth) }
                };

                TextVisual3D pointZText = new TextVisual3D
                {
                    Text = i.ToString(),
                    Position = new Point3D(-(colorsThickness + numPoints), -areaWidth, (i - lowestValue) * areaHeigth),
                    Foreground = Brushes.Blue,
                    Height = 10,
                };

                modelGroup.Children.Add(pointZLineXY.Content);
                modelGroup.Children.Add(pointZLineXZ.Content);
                modelGroup.Children.Add(pointZText.Content);
            }
            return modelGroup;
        }

        /// <summary>
        /// Maps value to a green-to-red color. It is scaled to 0..1 over min..max and capped at
        /// max, which is 1 for the callers here. Below 0.5 red rises from 0 to 255 with green at
        /// 255, going from green to yellow; from 0.5 on, green falls back to 0 with red at 255,
        /// going from yellow to red. For example, 0.1 gives (51, 255, 0) and 0.75 gives (255, 128,
        /// 0), since Convert.ToByte rounds 127.5 to the even 128.
        /// </summary>
        public Color HeatMapColor(double value, double min, double max)
        {
            // Normalize the value between 0 and 1
            double normalizedValue = (value - min) / (max - min);

            // Clamp the normalized value to max
            if (normalizedValue > max)
            {
                normalizedValue = max;
            }
            byte r, g, b;

            if (normalizedValue < 0.5)
            {
                r = Convert.ToByte(255 * normalizedValue * 2);
                g = 255;
                b = 0;
            }
            else
            {
                r = 255;
                g = Convert.ToByte(255 * (1 - normalizedValue) * 2);
                b = 0;
            }

            return Color.FromArgb(255, r, g, b);
        }

        /// <summary>
        /// Writes a white-noise log line to the console and the list, then scrolls the list to its
        /// end. The scroll reaches into the list's template and takes its first visual child as a
        /// Border whose first child is a ScrollViewer; the casts throw if the template differs, and
        /// before the template is applied there are no children, so there is no scroll.
        /// </summary>
        private void LogMessageWN(string strmsg)
        {
            this.WriteToConsole("[LogMessage] " + strmsg);
            this.lstDataWN.Dispatcher.Invoke(new Action(() =>
            {
                this.lstDataWN.Items.Add(strmsg);
            }));
            if (VisualTreeHelper.GetChildrenCount(this.lstDataWN) > 0)
            {
                ((ScrollViewer)VisualTreeHelper.GetChild((Border)VisualTreeHelper.GetChild(this.lstDataWN, 0), 0)).ScrollToBottom();
            }
            this.lstDataWN.InvalidateVisual();
            MainWindow.DoEvents();
        }

        /// <summary>
        /// Sound-phase counterpart of LogMessageWN, writing to lstDataSND.
        /// </summary>
        private void LogMessageSND(string strmsg)
        {
            this.WriteToConsole("[LogMessage] " + strmsg);
            this.lstDataSND.Dispatcher.Invoke(new Action(() =>
            {
                this.lstDataSND.Items.Add(strmsg);
            }));
            if (VisualTreeHelper.GetChildrenCount(this.lstDataSND) > 0)
            {
                ((ScrollViewer)VisualTreeHelper.GetChild((Border)VisualTreeHelper.GetChild(this.lstDataSND, 0), 0)).ScrollToBottom();
            }
            this.lstDataSND.InvalidateVisual();
            MainWindow.DoEvents();
        }

        /// <summary>
        /// Shows the current step in the message bar and on the console; during a run it is called
        /// on the UI thread, so the Invoke runs at once.
        /// </summary>
        private void DisplayMessage(string strmsg)
		{
            this.WriteToConsole("[DisplayMessage] " + strmsg);
            this.txbMessageBar.Dispatcher.Invoke(new Action(() =>
			{
				this.txbMessageBar.Text = strmsg;
			}));
			this.txbMessageBar.InvalidateVisual();
			MainWindow.DoEvents();
		}

		/// <summary>
		/// Sets both white-noise amplitudes, broadcasts them, waits for confirmation and then waits
		/// SlmIntegrationTime milliseconds. It then reads the meter until two consecutive readings
		/// agree within 0.2 dB and returns their average, or returns a single reading below 50 dB
		/// at once. findingDB and curIndex only label the log line, and curIndex is left out when
		/// it is 999999.
		/// </summary>
		private double SetWNAmpliAndRead_db(int Pot0, int Pot1, int findingDB, int curIndex = 999999)
		{
			double dBval;
            int num = 2; // make 2 the analysis
			this._myViewModel.TestEnvWNoiseAmplitudePot1Cal = Pot1;
			this._myViewModel.TestEnvWNoiseAmplitudePot0Cal = Pot0;
			// send main broadcast
			this._myViewModel.BlnBroadCastTestSent = false;
            this._myViewModel.ForceCalibrationBroadcast();
            WriteToConsole("\n\r[SetWNAmpliAndRead_db] -------------> Setting Ampli(" + Pot0 + ", " + Pot1 + ")");
            // Busy-waits for BlnBroadCastTestSent, cleared just before the broadcast, or for
            // Cancel.
            do { MainWindow.DoEvents(); } while (!this._myViewModel.BlnBroadCastTestSent && !this._blnCancelLoop);

            // Wait defined time for broadcast to ack
            this.WriteToConsole("[SetWNAmpliAndRead_db] Waiting " + (this._myViewModel.SlmIntegrationTime / 1000).ToString("F0") + "s...");
            // SlmIntegrationTime is in milliseconds, as the log line divides it by 1000 to show
            // seconds; this sleep blocks the UI thread.
            System.Threading.Thread.Sleep(this._myViewModel.SlmIntegrationTime);

            // Read
			double _sdblpoint = 0;
			// Holds the previous reading; only indices 0 and 1 are used, because num is at most 2.
			double[] _adbl = new double[10];
			for (int i = 0; i < num; i++)
			{
				dBval = this.ReadCurrent_dB();
				// If greater than 115 decay higher values
				double num2 = 0.65;
				if (dBval > 115.0)
				{
					// Readings above 115 dB are pushed further up by 0.65 of the excess, e.g. 117
					// becomes 117 + 2 × 0.65 = 118.3.
					dBval += (dBval - 115.0) * num2;
				}
				// if minimum reading is lower than 50, stop and get it!!!!, no much precission needed
				if (dBval < 50.0)
				{
					// A reading under 50 dB replaces the sum and sets the divisor to 1, so it is
					// returned as is even when it is the second reading, e.g. 80.1 then 45.0
					// returns 45.0.
					_sdblpoint = dBval;
					num = 1;
					break;
				}
				_sdblpoint += dBval;
                // After first dismiss values with big variations is mostly sound bleeding 
				if (i != 0) {
                    // When two readings differ by 0.2 dB or more, i goes back to 0 and the sum
                    // restarts from the newer reading, which the loop step then treats as the
                    // first of a new pair; e.g. 80.1, 80.5, 80.6 gives (80.5 + 80.6) / 2 = 80.55.
                    if (Math.Abs(dBval - _adbl[i - 1]) >= Convert.ToDouble(0.2))
                    {
						i = 0;
						_sdblpoint = dBval;
                    }
                }
				// After a restart this puts the newer reading at index 0, the value the next
				// reading is compared with.
				_adbl[i] = dBval;
			}
            // average of agreement readings
			double dBReading = _sdblpoint / num;
			string msg = findingDB.ToString() + " - WN Db  -> Ampli(" + this._myViewModel.TestEnvWNoiseAmplitudePot0Cal + ", " + this._myViewModel.TestEnvWNoiseAmplitudePot1Cal + ") actual reading: " + dBReading.ToString("F2") + "dB";
            if (curIndex != 999999) { msg += " - curIndex["+curIndex+"]"; };
            LogMessageWN(msg);
			return dBReading;
		}

		/// <summary>
		/// Sound counterpart of SetWNAmpliAndRead_db. It sets both sound amplitudes, a frequency of
		/// 3000 and pulsed sound output with streaming prevented, then broadcasts and waits for
		/// confirmation. After sleeping SlmIntegrationTime minus 2000 ms, it reads until two
		/// consecutive readings agree within 0.2 dB and returns their average. It has no early
		/// return for low readings.
		/// </summary>
		private double SetSNDAmpliAndRead_db(int Pot0, int Pot1, int findingDB, int curIndex = 999999)
        {
            this._myViewModel.TestSoundAmplitudePot0Cal = Pot0;
            this._myViewModel.TestSoundAmplitudePot1Cal = Pot1;
            this._myViewModel.TestSoundFrequencyCal = 3000;
            this._myViewModel.TestPulseEnabled = true;
            this._myViewModel.BlnBroadCastTestSent = false;
            this._myViewModel.TestSoundActiveInPulse = true;
            this._myViewModel.TestPreventStreaming = true;
            this._myViewModel.ForceCalibrationBroadcast();
            this.WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting broadcast sent...");
            do { MainWindow.DoEvents(); } while (!this._myViewModel.BlnBroadCastTestSent && !this._blnCancelLoop);
			
            // Wait defined time for broadcast to ack, less 2 seconds cause we read fast at the end...
            this.WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting " + (this._myViewModel.SlmIntegrationTime/1000-2) + "s...");
            // SlmIntegrationTime must be at least 2000 here, because Thread.Sleep throws for
            // negative values other than -1, and -1 waits forever.
            System.Threading.Thread.Sleep(this._myViewModel.SlmIntegrationTime - 2000);
            // Read
            this.WriteToConsole("[SetSNDAmpliAndRead_db] -------------> Waiting 5 identical results...");
			double dBval;
            double dBvalprev = 0;
            double dBreading = 0;
            // Same agreement rule as the white-noise read, e.g. 90.0, 90.3, 90.2 returns (90.3 +
            // 90.2) / 2 = 90.25; the divisor is always 2.
            for (int i = 0; i < 2; i++)
			{
				dBval = this.ReadCurrent_dB();
				// If greater than 115 decay higher values
				double num2 = 0.65;
				if (dBval > 115.0)
				{
					// The same above-115 dB adjustment as for white noise is applied before the
					// reading is summed or compared.
					dBval += (dBval - 115.0) * num2;
				}
				dBreading += dBval;
                // After first dismiss values with big variations is mostly sound bleeding 
                if (i != 0)
                {
                    if (Math.Abs(dBval - dBvalprev) >= Convert.ToDouble(0.2))
                    {
                        i = 0;
                        dBreading = dBval;
                    }
                }

                dBvalprev = dBval;
			}
            // average of agreement readings
            dBval = dBreading / 2;
            string msg = findingDB.ToString() + " - SND Db  -> Ampli(" + this._myViewModel.TestSoundAmplitudePot0Cal + ", " + this._myViewModel.TestSoundAmplitudePot1Cal + ") actual reading " + dBval.ToString("F2") + "dB";
            if (curIndex != 999999) { msg += " - curIndex[" + curIndex + "]"; };

            // Show dB Reading in messages
            LogMessageSND(msg);
			return dBval;
		}


		/// <summary>
		/// Opens the meter port for a run with the same line settings as the probe but a 1000 ms
		/// write timeout; Open is not wrapped here, so a missing or busy port throws out of
		/// BtnCalibrate_Click.
		/// </summary>
		private void OpenSLM(string port)
		{
            this._SerialDevice = new SerialPort(port, 115200, Parity.None, 8, StopBits.One)
            {
                BaudRate = 115200,
                Handshake = Handshake.None,
                WriteTimeout = 1000
            };
            this._SerialDevice.RtsEnable = false;
            this._SerialDevice.Open();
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
		/// Returns one meter value taken from a "[value;" frame. Text that fails to parse is read
		/// again, and 0.0 is returned only after Cancel.
		/// </summary>
		private double ReadCurrent_dB()
		{
			double _dblFmValue = 0.0;
			// Clean input buffer
            this._SerialDevice.DiscardInBuffer();
			// Wait until get measuring start character
            do { MainWindow.DoEvents(); } while (!this._blnCancelLoop && (this._SerialDevice.BytesToRead == 0 || Convert.ToChar(this._SerialDevice.ReadByte()) != '['));

			// The wait above consumes bytes one at a time, up to and including '[', so the text
			// gathered here starts right after it; on Cancel that wait ends at once.
			string acLvALine = string.Empty;
            WriteToConsole("[ReadCurrent_dB] Wait reply... ");
            // The 2 s window is an idle timeout: it restarts with every chunk received, so a slow
            // but steady stream keeps the read going until a chunk ends with ';'.
            long idletime = DateTime.Now.Ticks;
            while ((DateTime.Now.Ticks - idletime) / 10000L < 2000L)
            {
                if (this._SerialDevice.BytesToRead > 0)
                {
                    acLvALine += this._SerialDevice.ReadExisting();
                    idletime = DateTime.Now.Ticks;
                    // break when the semicolon end character is found
                    if (acLvALine.Substring(acLvALine.Length - 1, 1) == ";") break;
                }
                System.Threading.Thread.Sleep(10);
            }
            WriteToConsole("[ReadCurrent_Esp32 dB] >>>>>>>>>>>>>>>>>>>>>> Received: " + acLvALine);
            // Remove Value
            string val = acLvALine;
			// Nothing may have arrived within the idle window, so the text can be empty.
			if (val.Length > 0 && val.Substring(val.Length - 1) == ";") { val = val.Substring(0, val.Length - 1);}
			// Only the first frame of a chunk is kept.
			if (val.IndexOf(';') >= 0) { val = val.Substring(0, val.IndexOf(';')); }

			// Trimming keeps the text up to the first ';', e.g. text ending "81.37;[81.40;" gives
			// "81.37". Parsing uses the invariant culture, so a '.' decimal point is expected
			// whatever the system culture.
			if (!double.TryParse(val, NumberStyles.Number, (IFormatProvider)CultureInfo.InvariantCulture, out _dblFmValue) && !this._blnCancelLoop)
			{
				// A failed parse starts a whole new read from a freshly discarded buffer, so the
				// text received so far is lost.
				return this.ReadCurrent_dB();
			}
			// tbkReading is updated directly, so this method must run on the UI thread, as it does
			// during a run.
			this.tbkReading.Text = _dblFmValue.ToString("F2") + "dB";
            this.tbkReading.InvalidateVisual();
            MainWindow.DoEvents();
            return _dblFmValue;
		}
	}
}
