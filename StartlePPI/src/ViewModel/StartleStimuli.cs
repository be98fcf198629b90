namespace StartlePPI.ViewModel
{
    /// <summary>
    /// One startle trial as the run sends it to a cubicle: type (1 prepulse alone, 2 pulse alone,
    /// 3 prepulse + pulse, 4 no stimulus), prepulse and pulse outputs, the interval between them
    /// and when it started. A copy is queued per trial.
    /// </summary>
    public class StartleStimuli
    {
        public StartleStimuli()
        {
        }

        public StartleStimuli(StartleStimuli other)
        {
            if (other == null) return;
            foreach (var p in typeof(StartleStimuli).GetProperties())
                p.SetValue(this, p.GetValue(other));
        }

        public int StimulusType { get; set; }
        public int Progressive { get; set; }
        public long StartleStart_ms { get; set; }
        public ushort IPIduration { get; set; }
        public ushort PrePulseDuration { get; set; }
        public bool PrePulseSoundActive { get; set; }
        public ushort PrePulseSoundAmplitude { get; set; }
        public int PrePulseSoundAmplitude_dB { get; set; }
        public ushort PrePulseSoundFrequency { get; set; }
        public bool PrePulseWNoiseActive { get; set; }
        public ushort PrePulseWNoiseAmplitude { get; set; }
        public int PrePulseWNoiseAmplitude_dB { get; set; }
        public bool PrePulseLightActive { get; set; }
        public bool PrePulseAirPuffActive { get; set; }
        public bool PrePulseOut1Active { get; set; }
        public ushort PulseDuration { get; set; }
        public bool PulseSoundActive { get; set; }
        public ushort PulseSoundAmplitude { get; set; }
        public int PulseSoundAmplitude_dB { get; set; }
        public ushort PulseSoundFrequency { get; set; }
        public bool PulseWNoiseActive { get; set; }
        public ushort PulseWNoiseAmplitude { get; set; }
        public int PulseWNoiseAmplitude_dB { get; set; }
        public bool PulseLightActive { get; set; }
        public bool PulseAirPuffActive { get; set; }
        public bool PulseOut1Active { get; set; }
    }
}
