/*
 * Writes an experiment's tables to an Excel workbook with ClosedXML: one worksheet a table, named
 * after it, with the column names as a header row.
 */
using System.Data;
using ClosedXML.Excel;

namespace StartlePPI.Classes
{
    internal static class ExcelFunctions
    {
        internal static void ExportDataSet(DataSet data, string path)
        {
            using (var workbook = new XLWorkbook())
            {
                foreach (DataTable table in data.Tables)
                    workbook.Worksheets.Add(table, table.TableName);
                workbook.SaveAs(path);
            }
        }
    }
}
