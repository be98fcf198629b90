global using static StartlePPI.GlobalConstants;

namespace StartlePPI
{
    /// <summary>
    /// Limits that the protocol checks and the run use (times in milliseconds, frequencies in Hz).
    /// </summary>
    public static class GlobalConstants
    {
        public const int MAX_PULSE_DURATION = 1000;
        public const int MIN_PEAK_TO_PEAK = 5;
        public const int MAX_SND_FREQ = 20000;
        public const int MAX_IPI = 1000;
        public const int MAX_DETECTION_TIMEOUT = 1000;
        public const int POLL_ALL_TIMEOUT_MS = 6000;
    }
}
