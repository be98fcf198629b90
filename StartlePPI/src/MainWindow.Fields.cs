/*
 * The main window's shared state (devices, polling, run and verification state) and its start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FTD2XX_NET;
using MahApps.Metro.Controls;
using ScratchNet;
using StartlePPI.Classes;
using StartlePPI.ViewModel;
using StartlePPI.Video;
using ToastNotifications;

namespace StartlePPI
{
    public partial class MainWindow : MetroWindow
    {
        // Protocol verification and run
        private ProtocolAnalyzer Analyzer = new ProtocolAnalyzer();
        private ExecutionEnvironment engine;
        private ExecutionEnvironment RunEngine;
        /// <summary>
        /// This field is static, so all MainWindow instances share one view model; the constructor
        /// also makes it the window's DataContext.
        /// </summary>
        internal static readonly ProgramInfoViewModel myViewModel = new ProgramInfoViewModel();
        private Session ExperimentSession = new Session();
        private RunManager runManager = new RunManager();
        private readonly Notifier toast = new Notifier();
        private readonly Stack<Node> stackTrace = new Stack<Node>();
        private readonly int[] intTemporaryRepetitions = new int[64];
        private readonly long[] lngTemporaryMinValue = new long[64];
        private readonly long[] lngTemporaryMaxValue = new long[64];
        private readonly Random _rng = new Random();
        private readonly Stopwatch sW = new Stopwatch();
        private bool IsStackMonitored = true;
        private bool IsHighlightStep = true;
        private int intStackDepth;
        private int intNumActualPulses;
        private bool blnProtocolHandlerEnabled;
        /// <summary>
        /// The field is volatile so that reads from other threads see the latest value without a
        /// lock. PrepareAndSendPacketToMicro checks it before starting video clips, and
        /// SendPendingIdleLights checks it to skip idle lights during a run.
        /// </summary>
        private volatile bool _protocolRunning;
        private bool _runFanSetByProtocol, _runIrSetByProtocol, _runVisSetByProtocol;
        private System.Threading.Timer tmrUpdateTime;
        private readonly AutoResetEvent autoEventUpdateDate = new AutoResetEvent(false);
        private bool blnExperimentChanged;
        private bool blnCreateExperimentCanceled;
        private bool _blnShowNeutralZone;
        private int _count;
        private string _lastMessage = "";

        internal bool IsProtocolRunning => _protocolRunning;

        // Cubicles on FTDI
        private readonly string[] strSupportedDevices = { "StartlePPI", "USB <-> Serial Cable", "FT232R USB UART" };
        private readonly FTDI ftdiMaster = new FTDI();
        /// <summary>
        /// There is one FTDI handle per cubicle slot, indexed 0-3. FindDeviceIndex maps a unit's
        /// serial number to its slot through FTDIdeviceMappings.
        /// </summary>
        private readonly FTDI[] ftdi = { new FTDI(), new FTDI(), new FTDI(), new FTDI() };
        private readonly FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTDI.FT_DEVICE_INFO_NODE[16];
        private uint uintFTDIdevCount;
        /// <summary>
        /// This holds the saved serial number for each slot, where an empty string means none.
        /// LoadMappingsFromFile fills it from FTDIMappings.txt and blanks the slots that have no
        /// line.
        /// </summary>
        private string[] FTDIdeviceMappings = { "", "", "", "" };
        private readonly int[] intFTDIDeviceIndex = { -1, -1, -1, -1 };
        private readonly bool[] blnFoundDevice = new bool[4];
        private readonly bool[] blnDeviceIsConnected = new bool[4];
        private readonly bool[] blnCubicleconnected = new bool[4];
        private readonly double[] dblFwVersion = new double[4];
        private readonly int[] intFwVariant = new int[4];
        private readonly EventWaitHandle[] evHandle = new EventWaitHandle[4];
        private readonly Thread[] _listenerThreads = new Thread[4];
        private readonly bool[] _FTDIdone = new bool[4];
        private readonly object _listenerLock = new object();
        /// <summary>
        /// rxBufPtr[i] is the write position in cubicle i's 16384-byte buffer. FTDI_DataReceived
        /// appends at that position and restarts at 0 when the next chunk would run past the end.
        /// Request and StoreTrialResults reset it to 0.
        /// </summary>
        private readonly int[] rxBufPtr = new int[4];
        private byte[] rxBuffer0 = new byte[16384], rxBuffer1 = new byte[16384], rxBuffer2 = new byte[16384], rxBuffer3 = new byte[16384];
        private readonly byte[] LastSent_pkt = new byte[64];
        private bool blnFTDIInitialized;
        private bool blnCommsEnabled;
        private int _comInitRunning;

        private event EventHandler FTDIDataReceived0, FTDIDataReceived1, FTDIDataReceived2, FTDIDataReceived3;

        // Polling of the cubicles
        private System.Threading.Timer tmrCheckCubiclesConnection;
        /// <summary>
        /// This lock serializes the request-reply exchanges in Request and WriteBoardSetup.
        /// StopCubiclesPoll takes the same lock, so it cannot change the timer while an exchange
        /// holds it.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// The poll period in milliseconds is used as both the due time and the period of the
        /// polling timer.
        /// </summary>
        private long lngTimerInterval_ms = 250;
        private bool blnCheckCubiclesActive;
        private bool blnPerformingPolling;
        private bool blnPolledAll;
        private int intPolledCubicle;
        private readonly byte[] CheckSet_pkt = new byte[6];
        private readonly byte[] BroadCastTest_pkt = new byte[35];
        private readonly byte[] BroadCastFC_pkt = new byte[15];

        // Idle lights of each cubicle, in percent; -1 until the board's IR default is read.
        private readonly int[] _boardIrDefaultPct = { -1, -1, -1, -1 };
        /// <summary>
        /// _idleLightsPending[i] queues slot i for SendPendingIdleLights, which clears the flag
        /// before sending. RestoreDefaultLightsAfterRun sets the flag for all four slots and takes
        /// the IR level from _boardIrDefaultPct clamped at 0, so an unread -1 becomes off.
        /// </summary>
        private readonly int[] _idleIrPct = new int[4];
        private readonly int[] _idleVisPct = new int[4];
        private readonly bool[] _idleLightsPending = new bool[4];

        public MainWindow()
        {
            // cbTreatments is assigned after InitializeComponent because the named XAML element
            // exists only once the markup is loaded.
            InitializeComponent();
            cbTreatments = TreatmentDgccAnimals;
            ConnectLayoutEvents();
            DataContext = myViewModel;
            lstMessages.ItemsSource = myViewModel.ListRunLogMessages;
            LstFWlog.ItemsSource = myViewModel.ListFwUpdMessages;
            // Subscribing here means the static view model keeps a reference to this window for as
            // long as these handlers stay attached.
            myViewModel.CalibrationBroadcastRequested += FillCalibrationTestPacket;
            myViewModel.FCCalibrationBroadcastRequested += FillFCCalibrationPacket;
            VideoManager.Init(new CubicleLightsAdapter(this));
        }
    }
}
