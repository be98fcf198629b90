/*
 * Builds and restyles a grid of WPF buttons addressed as [column, row], which serves as a level
 * chart in two scales. ClearCellCollection labels column c as c + 62 dB, and ChangeToSnakeStyle
 * takes that dB value. The FC variants use the column number itself as a percentage. Rows 0 and 1
 * get WN and SND tooltip prefixes. Marking calls append to the tooltips, so a clear call is what
 * resets the cells before a new set of marks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StartlePPI;

public class CellCollectionFC
{
    private readonly int _rows;
    private readonly int _columns;
    private Button[,] _cells;

    /// <summary>
    /// Columns come first, matching the [columns, rows] array. Each button's Tag holds "row,col",
    /// for example "1,5", and its content shows the bare column number until a clear call relabels
    /// it.
    /// </summary>
    public CellCollectionFC(int columns, int rows)
    {
        _rows = rows;
        _columns = columns;
        _cells = new Button[_columns, _rows];
        for (var _row = 0; _row < _rows; _row++)
        {
            for (var _col = 0; _col < _columns; _col++)
            {
                _cells[_col, _row] = new Button
                {
                    FocusVisualStyle = null,
                    Tag = _row + "," + _col,
                    Background = Brushes.AliceBlue,
                    Foreground = Brushes.Black,
                    BorderThickness = new Thickness(0.0, 1, 0.0, 1),
                    Content = _col.ToString(),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    FontSize = 7.0,
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        }
    }
    /// <summary>
    /// Replacing the array does not change the stored row and column counts that the clear methods
    /// loop over.
    /// </summary>
    public Button[,] Cells
    {
        get => _cells;
        set => _cells = value;
    }

    /// <summary>
    /// new_Col is a dB value, and subtracting 62 gives the column: 70 dB maps to column 8. Values
    /// below 62, or at 62 plus the column count and above, throw. The content shows the dB value
    /// above the tooltip text, and the tooltip gains one more line on each call.
    /// </summary>
    public void ChangeToSnakeStyle(int new_Col, int new_Row, Brush color, string tooltip)
    {
        _cells[new_Col - 62, new_Row].Background = color;
        _cells[new_Col - 62, new_Row].BorderThickness = new Thickness(0.0, 1, 0.0, 1);
        _cells[new_Col - 62, new_Row].ToolTip += Environment.NewLine + tooltip;
        _cells[new_Col - 62, new_Row].Content = new_Col + Environment.NewLine + tooltip;
    }

    /// <summary>
    /// Works like ChangeToSnakeStyle, except that new_Col is the column index itself.
    /// </summary>
    public void ChangeToSnakeStyleFC(int new_Col, int new_Row, Brush color, string tooltip)
    {
        _cells[new_Col, new_Row].Background = color;
        _cells[new_Col, new_Row].BorderThickness = new Thickness(0.0, 1, 0.0, 1);
        _cells[new_Col, new_Row].ToolTip += Environment.NewLine + tooltip;
        _cells[new_Col, new_Row].Content = new_Col + Environment.NewLine + tooltip;
    }

    public void ClearCellCollection()
    {
        for (var _row = 0; _row < _rows; _row++)
        {
            for (var _col = 0; _col < _columns; _col++)
            {
                var tooltip = "";
                // Rows past 1 get no prefix, so their tooltip starts with a space. For example,
                // row 1, column 3 becomes "SND 65dB" with content "65".
                switch (_row)
                {
                    case 0:
                        tooltip += "WN";
                        break;
                    case 1:
                        tooltip += "SND";
                        break;
                }
                tooltip = tooltip + " " + (_col + 62) + "dB";
                _cells[_col, _row].Content = (_col + 62).ToString();
                _cells[_col, _row].FocusVisualStyle = null;
                _cells[_col, _row].DataContext = null;
                _cells[_col, _row].Background = Brushes.AliceBlue;
                _cells[_col, _row].BorderThickness = new Thickness(0.0, 1, 0.0, 1);
                _cells[_col, _row].ToolTip = tooltip;
            }
        }
    }
    public void ClearCellCollectionFC()
    {
        for (var _row = 0; _row < _rows; _row++)
        {
            for (var _col = 0; _col < _columns; _col++)
            {
                var tooltip = "";
                switch (_row)
                {
                    case 0:
                        tooltip += "WN";
                        break;
                    case 1:
                        tooltip += "SND";
                        break;
                }
                // Uses percent labels instead: row 0, column 3 becomes "WN 3%" with content "3".
                tooltip = tooltip + " " + _col + "%";
                _cells[_col, _row].Content = _col.ToString();
                _cells[_col, _row].FocusVisualStyle = null;
                _cells[_col, _row].DataContext = null;
                _cells[_col, _row].Background = Brushes.AliceBlue;
                _cells[_col, _row].BorderThickness = new Thickness(0.0, 1, 0.0, 1);
                _cells[_col, _row].ToolTip = tooltip;
            }
        }
    }
}
