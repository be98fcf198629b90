// Stand-in for the FilterDataGrid library (not served by the registry here): a plain WPF DataGrid
// without the column filter pop-ups.
using System.Windows.Controls;

namespace FilterDataGrid
{
    public class FilterDataGrid : DataGrid
    {
    }
}
