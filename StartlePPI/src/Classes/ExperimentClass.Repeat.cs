/*
 * Holds one experiment record as plain auto-properties with no logic of its own. Its 58 property
 * names are exactly the column names listed by ExperimentDb. The CLR types follow those columns'
 * declared SQL types: int for INT, double for DOUBLE, bool for BOOLEAN, string for TEXT and float
 * for REAL.
 */
namespace StartlePPI.Classes
{
    internal class ExperimentClass
    {
        public int Number { get; set; }
        public int Cubicle { get; set; }
        public double Timer { get; set; }
        public string StepName { get; set; }
        public string Stimulus { get; set; }
        public string SessionId { get; set; }
        public string ProtocolName { get; set; }
        public string ExperimentName { get; set; }
        public string TreatmentId { get; set; }
        public string StageId { get; set; }
        public int Trial { get; set; }
        public string AnimalId { get; set; }
        public string AnimalGender { get; set; }
        public string AnimalColor { get; set; }
        public bool Detection { get; set; }
        public double Amplitude { get; set; }
        public double StartlePercent { get; set; }
        public double Duration { get; set; }
        public double Latency { get; set; }
        public bool EnvFanActive { get; set; }
        public bool EnvIRLightActive { get; set; }
        public int EnvIRLightIntensity { get; set; }
        public bool EnvVisLightActive { get; set; }
        public int EnvVisLightIntensity { get; set; }
        public bool EnvWhiteNoiseActive { get; set; }
        public double EnvWNIntensity { get; set; }
        public bool EnvAuxActive { get; set; }
        /// <summary>
        /// The declaration order here is not the table order. PreRecording is followed by
        /// DetectionTimeout and PeakToPeak, whose DbColumnIndex values in ExperimentDb are 54 and
        /// 53, so pairing properties with columns by declaration position would misalign them.
        /// </summary>
        public double PreRecording { get; set; }
        public double DetectionTimeout { get; set; }
        public double PeakToPeak { get; set; }
        public double PrePulseDuration { get; set; }
        public bool PrePulseWN { get; set; }
        public bool PrePulseSound { get; set; }
        public bool PrePulseLight { get; set; }
        public bool PrePulseAirPuff { get; set; }
        public bool PrePulseOut1 { get; set; }
        public double PrePulseWNIntensity { get; set; }
        public double PrePulseSoundIntensity { get; set; }
        public double PrePulseSoundFrequency { get; set; }
        public double IPI { get; set; }
        public double PulseDuration { get; set; }
        public bool PulseWN { get; set; }
        public bool PulseSound { get; set; }
        public bool PulseLight { get; set; }
        public bool PulseAirPuff { get; set; }
        public bool PulseOut1 { get; set; }
        public double PulseWNIntensity { get; set; }
        public double PulseSoundIntensity { get; set; }
        public double PulseSoundFrequency { get; set; }
        /// <summary>
        /// These are single precision, unlike the other fractional properties, matching the REAL
        /// type that ExperimentDb gives to Thr_down and Thr_up.
        /// </summary>
        public float Thr_down { get; set; }
        public float Thr_up { get; set; }
        /// <summary>
        /// RawData and StartleData are kept as strings and stored in TEXT columns whose positions
        /// ExperimentDb names DB_RAWDATA_INDEX (49) and DB_STARTLEDATA_INDEX (50).
        /// </summary>
        public string RawData { get; set; }
        public string StartleData { get; set; }
        public int AnimalWeight { get; set; }
        public bool Enabled { get; set; }
        public int ScaleGain { get; set; }
        public int ScaleOffset { get; set; }
        public int ADCResolution { get; set; }
    }
}
