// Stand-in for ScottPlot's WPF control (only ScottPlot's core is served here): an empty plot area
// that holds the spectrogram's place in the main window.
using System.Windows.Controls;

namespace ScottPlot
{
    public class WpfPlot : UserControl
    {
    }
}
