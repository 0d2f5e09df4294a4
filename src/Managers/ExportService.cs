/*
 * Turns a query result into the bytes of an Excel workbook with one sheet named Data: a header row
 * of column display names, then one row per result row, built in memory.
 */
using PriveRex.Models;
using PriveRex.Models.Utilities;
using System.Linq;
using ClosedXML.Excel;

namespace PriveRex.Managers
{
    public class ExportService
    {
        public byte[] ExportToExcel(QueryResultModel queryResults)
        {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Data");

            int columnIndex = 1; // ClosedXML uses 1-based indexing

            // Add headers
            foreach (var column in queryResults.Columns)
            {
                worksheet.Cell(1, columnIndex).Value = column.DisplayName;
                columnIndex++;
            }

            // Add data
            for (int rowIndex = 0; rowIndex < queryResults.Rows.Count; rowIndex++)
            {
                columnIndex = 1;
                foreach (var column in queryResults.Columns)
                {
                    var row = queryResults.Rows[rowIndex];
                    // Cells are matched to columns by Name; a missing entry leaves the cell blank,
                    // and SingleOrDefault throws if a row holds two entries for one column.
                    var dataValue = row.Data.SingleOrDefault(d => d.Column.Name == column.Name);
                    if (dataValue != null)
                    {
                        // Data row 0 goes to sheet row 2 below the header; 32767 is Excel's
                        // per-cell character limit.
                        worksheet.Cell(rowIndex + 2, columnIndex).Value = dataValue.Value.CutText(32767);
                    }
                    columnIndex++;
                }
            }

            // Save to stream
            using var stream = new System.IO.MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }
    }
}
