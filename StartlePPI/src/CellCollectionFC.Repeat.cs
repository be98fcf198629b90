/*
 * Builds and restyles a grid of WPF buttons held in a two-dimensional array indexed [column, row].
 * The constructor creates every button with a neutral AliceBlue look. The Clear methods reset
 * content, background and tooltips so cells can be marked again. The ChangeToSnakeStyle methods
 * mark a single cell with a colour and append a line of text to its tooltip and content. The plain
 * variants label columns as dB levels offset by 62, while the FC variants use the raw column index
 * with a percent tooltip.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StartlePPI
{
    public class CellCollectionFC
    {
        /// <summary>
        /// Row and column counts are fixed at construction, and both Clear methods loop over these
        /// bounds.
        /// </summary>
        private readonly int _rows;
        private readonly int _columns;
        private Button[,] _cells;

        
        /// <summary>
        /// Parameters come columns first, then rows, matching the [column, row] layout of the
        /// array. Each Tag is written as "row,col", the reverse of the index order, so column 3 of
        /// row 1 gets Tag "1,3".
        /// </summary>
        public CellCollectionFC(int columns,int rows)
        {
            _rows = rows;
            _columns = columns;

            _cells = new Button[_columns, _rows];

            for (int rowIndex = 0; rowIndex < _rows; rowIndex++)
            {
                for (int colIndex = 0; colIndex < _columns; colIndex++)
                {
                    // Content starts as the bare column index; the Clear methods later replace it
                    // with their own labels.
                    _cells[colIndex, rowIndex] = new Button()
                    {
                        FocusVisualStyle = null,
                        Tag = rowIndex.ToString() + "," + colIndex.ToString(),
                        Background = Brushes.AliceBlue,
                        Foreground = Brushes.Black,
                        BorderThickness = new Thickness(0, 1, 0, 1),
                        Content = colIndex.ToString(),
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        FontSize = 7,
                        Padding = new Thickness(0, 0, 0, 0),
                        Margin = new Thickness(0, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                }
            }
        }

        /// <summary>
        /// Returns the array itself rather than a copy, so styling changes made through this class
        /// show up on any button obtained from it.
        /// </summary>
        public Button[,] Cells
        {
            get { return _cells; }
            set { _cells = value; }
        }

        /// <summary>
        /// Takes the column as a dB level, with index = new_Col - 62, so level 65 marks array
        /// column 3; a level below 62 gives a negative index and throws IndexOutOfRangeException.
        /// The tooltip grows by one line per call, and a null tooltip gives an empty first part, so
        /// the text then starts with a newline. Content shows the level and only the latest tooltip
        /// text.
        /// </summary>
        public void ChangeToSnakeStyle(int new_Col, int new_Row, Brush color, string tooltip)
        {
            _cells[new_Col - 62, new_Row].Background = color;
            _cells[new_Col - 62, new_Row].BorderThickness = new Thickness(0, 1, 0, 1);
            _cells[new_Col - 62, new_Row].ToolTip = _cells[new_Col - 62, new_Row].ToolTip?.ToString() + Environment.NewLine + tooltip;
            _cells[new_Col - 62, new_Row].Content = new_Col.ToString() + Environment.NewLine + tooltip;
        }

       

        /// <summary>
        /// Same marking as above, but new_Col is used directly as the array index and shown as is.
        /// </summary>
        public void ChangeToSnakeStyleFC(int new_Col, int new_Row, Brush color, string tooltip)
        {
            _cells[new_Col, new_Row].Background = color;
            _cells[new_Col, new_Row].BorderThickness = new Thickness(0, 1, 0, 1);
            _cells[new_Col, new_Row].ToolTip = _cells[new_Col, new_Row].ToolTip?.ToString() + Environment.NewLine + tooltip;
            _cells[new_Col, new_Row].Content = new_Col.ToString() + Environment.NewLine + tooltip;
        }

        //寫入色碼清除[Matrix_Editable_Compact]
        public void ClearCellCollection() 
        {
            // Resets each cell for the dB layout: column 0 shows 62, column 5 shows 67, and row 0
            // column 0 gets tooltip "WN 62dB". Rows beyond 1 get no prefix, so their tooltip
            // starts with a space.
            for (int rowIndex = 0; rowIndex < _rows; rowIndex++)
            {
                for (int colIndex = 0; colIndex < _columns; colIndex++)
                {
                    string tmp_Tag = "";

                    switch (rowIndex)
                    {
                        case 0:
                            tmp_Tag += "WN";
                            break;
                        case 1:
                            tmp_Tag += "SND";
                            break;
                    }

                    tmp_Tag += " " + (colIndex + 62).ToString() + "dB";
                    
                    _cells[colIndex, rowIndex].Content = (colIndex + 62).ToString();
                    _cells[colIndex, rowIndex].FocusVisualStyle = null;
                    // Drops any DataContext set on the button along with the visual reset.
                    _cells[colIndex, rowIndex].DataContext = null;
                    _cells[colIndex, rowIndex].Background = Brushes.AliceBlue;
                    _cells[colIndex, rowIndex].BorderThickness = new Thickness(0, 1, 0, 1);
                    // Assigning a fresh string here discards the lines that ChangeToSnakeStyle
                    // appended.
                    _cells[colIndex, rowIndex].ToolTip = tmp_Tag;
                }
            }
        }

        public void ClearCellCollectionFC()
        {
            // Same reset for the percent layout: content is the raw column index, and row 1,
            // column 4 gets tooltip "SND 4%".
            for (int rowIndex = 0; rowIndex < _rows; rowIndex++)
            {
                for (int colIndex = 0; colIndex < _columns; colIndex++)
                {
                    string tmp_Tag = "";

                    switch (rowIndex)
                    {
                        case 0:
                            tmp_Tag += "WN";
                            break;
                        case 1:
                            tmp_Tag += "SND";
                            break;
                    }

                    tmp_Tag += " " + (colIndex).ToString() + "%";

                    _cells[colIndex, rowIndex].Content = (colIndex).ToString();
                    _cells[colIndex, rowIndex].FocusVisualStyle = null;
                    _cells[colIndex, rowIndex].DataContext = null;
                    _cells[colIndex, rowIndex].Background = Brushes.AliceBlue;
                    _cells[colIndex, rowIndex].BorderThickness = new Thickness(0, 1, 0, 1);
                    _cells[colIndex, rowIndex].ToolTip = tmp_Tag;
                }
            }
        }
    }
}
