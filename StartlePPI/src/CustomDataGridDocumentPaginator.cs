/*
 * Prints the rows of a DataGrid as a table over as many pages as they need: a header text at the
 * top of each page, then the column names and the rows. Only the named columns are printed, or
 * every column when none are named.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace StartlePPI
{
    /// <summary>
    /// The grid is read once, in the constructor: the column list and every row's cell strings are
    /// copied out there, so later changes to the grid do not reach the printout. GetPage builds
    /// each page's visual on demand from those copies.
    /// </summary>
    public class CustomDataGridDocumentPaginator : DocumentPaginator
    {
        private const double FontSize = 10;
        private readonly string _header;
        private readonly Thickness _pageMargin, _cellMargin;
        private readonly double _headerSpacing, _rowSpacing;
        private readonly List<string> _columns;
        private readonly List<string[]> _rows;
        private Size _pageSize;

        public CustomDataGridDocumentPaginator(DataGrid dataGrid, string header, Size pageSize, Thickness pageMargin,
            double headerSpacing, double rowSpacing, Thickness cellMargin, IList<string> columns)
        {
            _header = header;
            _pageSize = pageSize;
            _pageMargin = pageMargin;
            _headerSpacing = headerSpacing;
            _rowSpacing = rowSpacing;
            _cellMargin = cellMargin;
            var items = dataGrid.Items.OfType<DataRowView>().ToList();
            // Column names come from the DataTable behind the first row. An empty grid, or one
            // whose items are not DataRowView, yields no columns and no rows.
            var all = items.Count > 0 ? items[0].Row.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList() : new List<string>();
            // Requested names that are not in the table are dropped, and the printed order follows
            // the requested list rather than the table. A null list prints every column.
            _columns = columns == null ? all : columns.Where(all.Contains).ToList();
            _rows = items.Select(r => _columns.Select(c => Convert.ToString(r[c])).ToArray()).ToList();
        }

        private double RowHeight => FontSize * 1.4 + _rowSpacing;

        /// <summary>
        /// The usable height, minus the header line and the column-name row (the two RowHeights)
        /// and the header spacing, is divided by the row height, with at least 1. For example, a
        /// height of 1122.5 with margins of 48 and a rowSpacing of 2 gives a RowHeight of 16; with
        /// a headerSpacing of 10, (1122.5-96-32-10)/16 = 61.5, so 61 rows fit.
        /// </summary>
        private int RowsPerPage => Math.Max(1, (int)((_pageSize.Height - _pageMargin.Top - _pageMargin.Bottom - 2 * RowHeight - _headerSpacing) / RowHeight));

        public override bool IsPageCountValid => true;

        /// <summary>
        /// This is ceiling division with a minimum of one page, so an empty grid still prints a
        /// page with its header. For example, 130 rows at 61 per page gives (130+60)/61 = 3 pages.
        /// </summary>
        public override int PageCount => Math.Max(1, (_rows.Count + RowsPerPage - 1) / RowsPerPage);

        public override Size PageSize { get => _pageSize; set => _pageSize = value; }

        public override IDocumentPaginatorSource Source => null;

        public override DocumentPage GetPage(int pageNumber)
        {
            var table = new Grid();
            foreach (var _ in _columns) table.ColumnDefinitions.Add(new ColumnDefinition());
            var lines = new[] { _columns.ToArray() }.Concat(_rows.Skip(pageNumber * RowsPerPage).Take(RowsPerPage)).ToList();
            for (int r = 0; r < lines.Count; r++)
            {
                table.RowDefinitions.Add(new RowDefinition { Height = new GridLength(RowHeight) });
                for (int c = 0; c < _columns.Count; c++)
                {
                    var cell = new TextBlock { Text = lines[r][c], FontSize = FontSize, Margin = _cellMargin, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = r == 0 ? FontWeights.Bold : FontWeights.Normal };
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    table.Children.Add(cell);
                }
            }
            // The page is never placed in a window, so it is measured and arranged here before
            // being wrapped in a DocumentPage.
            var page = new StackPanel { Margin = _pageMargin, Width = _pageSize.Width - _pageMargin.Left - _pageMargin.Right };
            page.Children.Add(new TextBlock { Text = _header + "   (" + (pageNumber + 1) + "/" + PageCount + ")", FontSize = FontSize * 1.4, Margin = new Thickness(0, 0, 0, _headerSpacing) });
            page.Children.Add(table);
            page.Measure(_pageSize);
            page.Arrange(new Rect(_pageSize));
            return new DocumentPage(page, _pageSize, new Rect(_pageSize), new Rect(_pageSize));
        }
    }
}
