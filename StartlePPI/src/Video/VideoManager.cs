/*
 * The run's video: one camera channel per cubicle, the settings they share and the log of what
 * they report. Init reads the settings from the [Video] section of the options file (IniFile) and
 * makes the channels when the main window starts (Available stays false, with
 * InitError, when OpenCV cannot be loaded). BeginSession names the session folder at the start of
 * each run; StartClips has every streaming camera record a clip around a stimulus, and
 * SubmitTrace hands a cubicle's load-cell trace to its clip's overlay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;
using StartlePPI.Classes;
using StartlePPI.ViewModel;

namespace StartlePPI.Video
{
    public static class VideoManager
    {
        private static readonly List<string> _recent = new List<string>();

        public static VideoSettings Settings { get; } = new VideoSettings();
        public static CameraChannel[] Channels { get; private set; } = new CameraChannel[0];
        public static bool Available { get; private set; }
        public static string InitError { get; private set; }
        public static ICubicleLights Lights { get; private set; }
        public static string SessionName { get; private set; }
        public static string SessionFolder { get; private set; }

        /// <summary>A timestamped line for the camera monitor's log.</summary>
        public static event Action<string> Message;

        /// <summary>The last 300 lines of the log, oldest first.</summary>
        public static IEnumerable<string> RecentMessages
        {
            get { lock (_recent) return _recent.ToList(); }
        }

        private static void Log(string text)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + text;
            lock (_recent)
            {
                _recent.Add(line);
                if (_recent.Count > 300) _recent.RemoveAt(0);
            }
            Message?.Invoke(line);
        }

        public static void Init(ICubicleLights lights)
        {
            Lights = lights;
            LoadSettings();
            try
            {
                Log("OpenCV " + Cv2.GetVersionString());
                Channels = Enumerable.Range(0, 4).Select(i => new CameraChannel(i, Settings)).ToArray();
                foreach (var channel in Channels)
                {
                    channel.StatusMessage += (ch, text) => Log(ch.DisplayName + ": " + text);
                    channel.ClipSaved += (ch, clip) => Log(ch.DisplayName + ": " + (clip.Error ?? "clip E" + clip.EventNumber.ToString("0000") + " saved, " + clip.Frames + " frames"));
                }
                Available = true;
            }
            catch (Exception e)
            {
                InitError = (e.InnerException ?? e).Message;
            }
        }

        /// <summary>Each field of Settings that the [Video] section of the options file names, as "Field=value".</summary>
        internal static void LoadSettings()
        {
            foreach (var field in typeof(VideoSettings).GetFields())
            {
                string value = IniFile.ReadValue("Video", field.Name)?.Trim();
                if (string.IsNullOrEmpty(value)) continue;
                try
                {
                    // Flags are written "1"/"0" as in the camera monitor's own section.
                    object v = field.FieldType == typeof(bool) ? value == "1" || value != "0" && bool.Parse(value)
                        : Convert.ChangeType(value, field.FieldType, System.Globalization.CultureInfo.InvariantCulture);
                    field.SetValue(Settings, v);
                }
                catch (FormatException) { Log("[Video] " + field.Name + ": not a value, default kept: " + value); }
            }
        }

        public static string StimulusTypeName(int stimulusType) => TrialData.StimulusName(stimulusType);

        public static void AssignCamera(int cubicle, CameraDevice device)
        {
            Channels[cubicle].Start(device, new CameraProps());
            Log(Channels[cubicle].DisplayName + ": camera " + device.Name);
        }

        public static void RemoveCamera(int cubicle)
        {
            Channels[cubicle].Stop();
            Log(Channels[cubicle].DisplayName + ": camera removed");
        }

        /// <summary>The cubicle (0–3) whose channel records from device, or -1.</summary>
        public static int FindCubicleOf(CameraDevice device) =>
            Array.FindIndex(Channels, ch => ch.IsOpen && ch.DevicePath == device.Path);

        public static void BeginSession(string sessionName)
        {
            SessionName = sessionName;
            SessionFolder = Path.Combine(Settings.OutputFolder, sessionName);
        }

        /// <summary>Has each streaming camera record a clip of stimulus s, named after its cubicle and event number.</summary>
        public static void StartClips(StartleStimuli s, int preRecordingMs, int windowMs)
        {
            var timing = new ClipTiming { PreRecMs = preRecordingMs, PrePulseMs = s.PrePulseDuration, IpiMs = s.IPIduration, PulseMs = s.PulseDuration, WindowMs = windowMs };
            foreach (var ch in Channels.Where(c => c.IsStreaming && SessionFolder != null))
                ch.StartClip(Path.Combine(SessionFolder, "C" + (ch.Index + 1) + "_E" + s.Progressive.ToString("0000") + ".avi"), s.Progressive, s.StimulusType, windowMs, timing);
        }

        /// <summary>Hands the load-cell samples of a trial to the clip of that cubicle's camera.</summary>
        public static void SubmitTrace(int cubicle, int eventNumber, short[] samples, double thrDown, double thrUp)
        {
            if (cubicle < Channels.Length)
                Channels[cubicle].SubmitTrace(eventNumber, new ClipTrace { Raw = samples.Select(v => (int)v).ToArray(), ThDownRaw = thrDown, ThUpRaw = thrUp });
        }
    }
}
