using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace StartlePPI.ViewModel
{
    /// <summary>
    /// State that the main window shares with its run, control and calibration views: the running
    /// step's outputs, the remaining time, the cubicles' calibration state and the run log.
    /// </summary>
    public class ProgramInfoViewModel : INotifyPropertyChanged
    {
        public enum StimulusType
        {
            NOTHING,
            PREPULSE_ALONE,
            PULSE_ALONE,
            PREPULSE_PULSE,
            NO_STIMULUS
        }

        /// <summary>One line of a run or firmware-update log.</summary>
        public class RunLogMessage
        {
            public string Message { get; set; }
            public Brush ForeColor { get; set; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private readonly List<StartleStimuli>[] _queueStartleStimuli =
        {
            new List<StartleStimuli>(), new List<StartleStimuli>(), new List<StartleStimuli>(), new List<StartleStimuli>()
        };

        private long _lngRemainingMinimumTime, _lngRemainingMaximumTime, _lngTotalRunTime;
        private string _runCurrentStepName = "";

        public ObservableCollection<RunLogMessage> ListRunLogMessages { get; } = new ObservableCollection<RunLogMessage>();
        public ObservableCollection<RunLogMessage> ListFwUpdMessages { get; } = new ObservableCollection<RunLogMessage>();
        public List<StartleStimuli> ListRandomizedStimuli { get; } = new List<StartleStimuli>();
        public StartleStimuli CurrentStimulus { get; set; } = new StartleStimuli();

        /// <summary>Stimuli queued for cubicle 0–3 during a run.</summary>
        public List<StartleStimuli> GetQueueStartleStimuli(int cubicle) => _queueStartleStimuli[cubicle];

        public string CurrentSection { get; set; } = "";
        public bool IsInControlPage { get; set; }
        public bool IsCalibratingScale { get; set; }
        public bool UseGainOffsetControl { get; set; }
        public bool UseAmpliValuesIn_dB { get; set; }
        public bool ValidProtocolToRunLoaded { get; set; }
        public string StartTrialDateTime { get; set; } = "";
        public string[] Treatment { get; } = new string[4];
        public string[] Stage { get; } = new string[4];
        public string[] Trial { get; } = new string[4];
        public byte[] AccGain { get; } = new byte[4];
        public byte[] AccOffset { get; } = new byte[4];

        public long LngTotalMinimumTime { get; set; }
        public long LngTotalMaximumTime { get; set; }
        public long LngRemainingMinimumTime { get => _lngRemainingMinimumTime; set => Set(ref _lngRemainingMinimumTime, value); }
        public long LngRemainingMaximumTime { get => _lngRemainingMaximumTime; set => Set(ref _lngRemainingMaximumTime, value); }
        public long LngTotalRunTime { get => _lngTotalRunTime; set => Set(ref _lngTotalRunTime, value); }

        public string RunProtocolName { get; set; } = "";
        public string RunCurrentStepName { get => _runCurrentStepName; set => Set(ref _runCurrentStepName, value); }
        public StimulusType RunStimulusType { get; set; }
        public int RunRepetitionsCounter { get; set; }
        public int RunRandomizeDelayMin { get; set; }
        public int RunRandomizeDelayMax { get; set; }
        public bool RunFanActive { get; set; }
        public bool RunAuxActive { get; set; }
        public bool RunIrLightActive { get; set; }
        public int RunIrLightIntensity { get; set; }
        public bool RunVisLightActive { get; set; }
        public int RunVisLightIntensity { get; set; }
        public bool RunWNoiseActive { get; set; }
        public ushort RunWNoiseAmplitude { get; set; }
        public int RunWNoiseAmplitude_dB { get; set; }
        public bool RunToneActive { get; set; }
        public ushort RunToneAmplitude { get; set; }
        public int RunToneAmplitude_dB { get; set; }
        public int RunToneFrequency { get; set; }
        public bool RunRecordingActive { get; set; }
        public int RunCaptureWindow { get; set; }
        public int RunPreRecording { get; set; }
        public int RunPeak2PeakDistance { get; set; }
        public int RunDetectionTimeout { get; set; }

        public string SerialNumberCage1 { get; set; } = "";
        public string SerialNumberCage2 { get; set; } = "";
        public string SerialNumberCage3 { get; set; } = "";
        public string SerialNumberCage4 { get; set; } = "";
        /// <summary>How long the sound level meter integrates a reading, in ms.</summary>
        public ushort SlmIntegrationTime { get; set; } = 5000;
        public bool FC_IsSNDTableLoaded1 { get; set; }
        public bool FC_IsSNDTableLoaded2 { get; set; }
        public bool FC_IsSNDTableLoaded3 { get; set; }
        public bool FC_IsSNDTableLoaded4 { get; set; }
        public bool FC_IsWNTableLoaded1 { get; set; }
        public bool FC_IsWNTableLoaded2 { get; set; }
        public bool FC_IsWNTableLoaded3 { get; set; }
        public bool FC_IsWNTableLoaded4 { get; set; }
        public string FC_WNTableDateTime1 { get; set; }
        public string FC_WNTableDateTime2 { get; set; }
        public string FC_WNTableDateTime3 { get; set; }
        public string FC_WNTableDateTime4 { get; set; }
        public string FC_SNDTableDateTime1 { get; set; }
        public string FC_SNDTableDateTime2 { get; set; }
        public string FC_SNDTableDateTime3 { get; set; }
        public string FC_SNDTableDateTime4 { get; set; }
        public string FC_CalibrationFileInfo1 { get; set; }
        public string FC_CalibrationFileInfo2 { get; set; }
        public string FC_CalibrationFileInfo3 { get; set; }
        public string FC_CalibrationFileInfo4 { get; set; }
        public bool BlnBroadCastTestSent { get; set; }
        public bool BlnBroadCastTestSentFC { get; set; }

        // What the calibration and verification windows play. ForceCalibrationBroadcast and
        // ForceFCCalibrationBroadcast ask the main window to turn these values into the test
        // packet and the continuous sound packet, which its connection poll then sends.
        public event Action CalibrationBroadcastRequested, FCCalibrationBroadcastRequested;
        public void ForceCalibrationBroadcast()
        {
            BlnBroadCastTestSent = false;
            CalibrationBroadcastRequested?.Invoke();
        }
        public void ForceFCCalibrationBroadcast()
        {
            BlnBroadCastTestSentFC = false;
            FCCalibrationBroadcastRequested?.Invoke();
        }
        public bool EnableCalibrationBroadcast { get; set; }
        public bool IsRunningCalibration { get; set; }
        public bool IsVerify { get; set; }
        public bool UseAmpliValuesPercent { get; set; }
        public bool TestPreventStreaming { get; set; }
        public bool TestFanActive { get; set; }
        public bool TestIrLightActive { get; set; }
        public bool TestVisLightActive { get; set; }
        public bool TestAuxOut1Active { get; set; }
        public bool TestAuxOut2Active { get; set; }
        public bool TestEnvWNoiseActive { get; set; }
        public bool TestEnvWNoiseActiveAmpli1 { get; set; }
        public bool TestEnvWNoiseActiveAmpli2 { get; set; }
        public bool TestEnvWNoiseActive_dB { get; set; }
        public int TestEnvWNoiseAmplitudePot0Cal { get; set; }
        public int TestEnvWNoiseAmplitudePot1Cal { get; set; }
        public int TestEnvWNoiseAmplitudeAmpli1Cal { get; set; }
        public int TestEnvWNoiseAmplitudeAmpli2Cal { get; set; }
        public int TestEnvWNoiseAmplitude_dB { get; set; }
        public bool TestPulseEnabled { get; set; }
        public bool TestSoundActiveInPulse { get; set; }
        public bool TestWNActiveInPulse { get; set; }
        public bool TestLightActive { get; set; }
        public bool TestAirPuffActive { get; set; }
        public int TestSoundFrequencyCal { get; set; } = 3000;
        public int TestSoundAmplitudePot0Cal { get; set; }
        public int TestSoundAmplitudePot1Cal { get; set; }
        public int TestSoundAmplitudeAmpli1Cal { get; set; }
        public int TestSoundAmplitudeAmpli2Cal { get; set; }
        public int TestSoundAmplitude_dB { get; set; }
        public int TestWNAmplitudePot0Cal { get; set; }
        public int TestWNAmplitudePot1Cal { get; set; }
        public int TestWNAmplitudeAmpli1Cal { get; set; }
        public int TestWNAmplitudeAmpli2Cal { get; set; }
        public bool TestFCSoundActive { get; set; }
        public int TestFCSoundAmplitudePot0Cal { get; set; }
        public int TestFCSoundAmplitudePot1Cal { get; set; }
        public int TestFCSoundAmplitudePercentCal { get; set; }
        public bool TestFCWNoiseActive { get; set; }
        public int TestFCWNoiseAmplitudePot0Cal { get; set; }
        public int TestFCWNoiseAmplitudePot1Cal { get; set; }
        public int TestFCWNoiseAmplitudePercentCal { get; set; }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
