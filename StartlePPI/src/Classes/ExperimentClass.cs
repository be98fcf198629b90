/*
 * Holds every measurement, stimulus setting and scale-calibration value of one trial as settable
 * properties. Most properties have the same names as the column entries in ExperimentDb, which
 * lets a value be paired with its column or "@" parameter by name. RawDataDC, TareVoutDC and
 * Clipped have no such column entry. A few types are narrower than the declared column type, such
 * as float for the REAL thresholds and byte for the INT scale settings.
 */
namespace StartlePPI.Classes
{
    class ExperimentClass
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
        public float Thr_down { get; set; }
        public float Thr_up { get; set; }
        public string RawData { get; set; }
        public string StartleData { get; set; }
        /// <summary>
        /// Starts as an empty string, unlike RawData and StartleData, which stay null until set.
        /// </summary>
        public string RawDataDC { get; set; } = "";
        public int AnimalWeight { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// These four scale settings are bytes, so each holds 0 to 255 even though its column is
        /// declared INT.
        /// </summary>
        public byte ScaleGain { get; set; }
        public byte ScaleOffset { get; set; }
        public byte ADCResolution { get; set; }
        public byte ScaleInputOffset { get; set; }
        public double StepPerGramDC { get; set; }
        public double CAL_GRAM { get; set; }
        public int TotalWeight { get; set; }
        /// <summary>
        /// Has the same name as ExperimentDb's TAREVOUTDC_COLUMN constant but matches no entry in
        /// that class's column list.
        /// </summary>
        public int TareVoutDC { get; set; }

        /// <summary>
        /// Has no column in ExperimentDb, so the generated insert strings carry no value for it.
        /// </summary>
        public bool Clipped { get; set; }
    }
}
