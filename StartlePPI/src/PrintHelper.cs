/*
 * Print preview of a visual: GetFixedDocument lays the visual on one page of the chosen printer's
 * size, and ShowPrintPreview shows that document in a viewer from which it can be printed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace StartlePPI
{
    public static class PrintHelper
    {
        public static FixedDocument GetFixedDocument(FrameworkElement toPrint, PrintDialog printDialog)
        {
            var pageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
            var page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
            // The visual stays in its window, so the page shows a picture of it.
            page.Children.Add(new Border { Width = toPrint.ActualWidth, Height = toPrint.ActualHeight, Background = new VisualBrush(toPrint) });
            page.Measure(pageSize);
            page.Arrange(new Rect(pageSize));
            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = pageSize;
            document.Pages.Add(new PageContent { Child = page });
            return document;
        }

        public static void ShowPrintPreview(FixedDocument fixedDocument)
        {
            new Window
            {
                Title = "Print preview",
                Owner = Application.Current?.MainWindow,
                Content = new DocumentViewer { Document = fixedDocument },
                Width = 800,
                Height = 900
            }.ShowDialog();
        }
    }
}
