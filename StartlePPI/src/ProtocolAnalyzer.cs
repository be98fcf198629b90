using System.Collections.Generic;

namespace StartlePPI
{
    /// <summary>
    /// State of one protocol verification: the problems found, the open Repeat and Randomize
    /// blocks, which outputs are switched on, the recording windows and the protocol's minimum and
    /// maximum duration in milliseconds. The main window makes a new one for each verification.
    /// </summary>
    public class ProtocolAnalyzer
    {
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public Stack<string> NodeStack { get; } = new Stack<string>();
        public Stack<int> RepetitionsStack { get; } = new Stack<int>();

        public bool MainExists { get; set; }
        public bool EndExists { get; set; }
        public bool EnvFanActive { get; set; }
        public bool EnvAuxActive { get; set; }
        public bool EnvVisActive { get; set; }
        public bool EnvIRActive { get; set; }
        public bool EnvWNActive { get; set; }
        public int EnvWNAmplitude { get; set; }
        public bool EnvSNDActive { get; set; }
        public int EnvSNDAmplitude { get; set; }
        public int EnvSNDFrequency { get; set; }

        public bool RecordingActive { get; set; }
        public bool RecordingHasBeenUsed { get; set; }
        public int RecCaptureWindow { get; set; }
        public int RecPreRecordingWindow { get; set; }
        public int RecPeak2PeakWindow { get; set; }
        public int RecDetectionTimeout { get; set; }

        public long TotalMinimumTime { get; set; }
        public long TotalMaximumTime { get; set; }
        public int RandomMinTime { get; set; }
        public int RandomMaxTime { get; set; }
        public int TotalRandEventsQuantity { get; set; }
    }
}
