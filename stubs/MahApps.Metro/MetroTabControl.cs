// Stand-in for MahApps.Metro's tab controls: plain WPF tabs.
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class MetroTabControl : TabControl
    {
    }

    public class MetroTabItem : TabItem
    {
    }
}
