/*
 * Plain row types, one per trial kind, each holding stimulus levels, startle values and the
 * counters Count, Det and Total as settable properties that suit data binding.
 */
namespace StartlePPI
{
    public class PulseAloneRow
    {
        public double Pulse { get; set; }
        public double StartlePA { get; set; }
        public int Count { get; set; }
        public int Det { get; set; }
        public int Total { get; set; }
    }

    /// <summary>
    /// Keeps the prepulse-pulse startle and the pulse-alone startle beside the PPI value, so all
    /// three appear in one row.
    /// </summary>
    public class PpiRow
    {
        public double Prepulse { get; set; }
        public double Pulse { get; set; }
        public double StartlePP { get; set; }
        public double StartlePA { get; set; }
        public double PPI { get; set; }
        public int Count { get; set; }
        public int Det { get; set; }
        public int Total { get; set; }
    }

    public class PrepulseAloneRow
    {
        public double Prepulse { get; set; }
        public double Startle { get; set; }
        public int Count { get; set; }
        public int Det { get; set; }
        public int Total { get; set; }
    }

    public class NoStimulusRow
    {
        public double Startle { get; set; }
        public int Count { get; set; }
        public int Det { get; set; }
        public int Total { get; set; }
    }

}
