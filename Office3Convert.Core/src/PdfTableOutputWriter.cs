using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Office3Convert.Core;

/// <summary>One extracted table row: page, table number on the page, 1-based row in the table, cells and a 0–1 confidence.</summary>
public sealed record PdfTableRow(int Page, int TableNumber, int RowNumber, IReadOnlyList<string> Cells, double Confidence);

/// <summary>
/// Writes extracted rows as one flat table: page, table, row and confidence, then the cells in
/// columns Column 1, Column 2, ... as wide as the widest row.
/// </summary>
public static class PdfTableOutputWriter
{
    public static void WriteCsv(string path, IReadOnlyList<PdfTableRow> rows)
    {
        var builder = new StringBuilder();
        foreach (var line in Lines(rows)) builder.Append(string.Join(",", line.Select(Quote))).Append("\r\n");
        // The byte-order mark lets spreadsheet programs read non-ASCII cells as UTF-8.
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(true));
    }

    public static void WriteXlsx(string path, IReadOnlyList<PdfTableRow> rows)
    {
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook();
        var worksheet = workbook.AddNewPart<WorksheetPart>();
        var data = new SheetData();
        worksheet.Worksheet = new Worksheet(data);
        var lines = Lines(rows);
        for (var r = 0; r < lines.Count; r++)
        {
            var row = new Row { RowIndex = (uint)(r + 1) };
            for (var c = 0; c < lines[r].Count; c++)
            {
                var text = lines[r][c];
                var cell = new Cell { CellReference = ColumnName(c + 1) + (r + 1).ToString(CultureInfo.InvariantCulture) };
                // The four leading columns are numbers; cell text stays text, so codes such as
                // 007 keep their zeros.
                if (r > 0 && c < 4) { cell.DataType = CellValues.Number; cell.CellValue = new CellValue(text); }
                else { cell.DataType = CellValues.InlineString; cell.InlineString = new InlineString(new Text(Clean(text)) { Space = SpaceProcessingModeValues.Preserve }); }
                row.Append(cell);
            }
            data.Append(row);
        }
        workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(worksheet), SheetId = 1U, Name = "Tables" }));
        workbook.Workbook.Save();
    }

    private static IReadOnlyList<IReadOnlyList<string>> Lines(IReadOnlyList<PdfTableRow> rows)
    {
        var width = rows.Select(row => row.Cells.Count).DefaultIfEmpty(0).Max();
        var lines = new List<IReadOnlyList<string>>
        {
            new[] { "Page", "Table", "Row", "Confidence" }.Concat(Enumerable.Range(1, width).Select(column => "Column " + column.ToString(CultureInfo.InvariantCulture))).ToArray()
        };
        foreach (var row in rows)
            lines.Add(new[]
            {
                row.Page.ToString(CultureInfo.InvariantCulture), row.TableNumber.ToString(CultureInfo.InvariantCulture),
                row.RowNumber.ToString(CultureInfo.InvariantCulture), Math.Round(row.Confidence, 3).ToString("0.###", CultureInfo.InvariantCulture)
            }.Concat(row.Cells.Select(cell => cell ?? string.Empty)).Concat(Enumerable.Repeat(string.Empty, width - row.Cells.Count)).ToArray());
        return lines;
    }

    private static string Quote(string value) =>
        value.IndexOfAny([',', '"', '\r', '\n']) >= 0 || value.Length > 0 && (value[0] == ' ' || value[^1] == ' ')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    private static string Clean(string text) => new(text.Where(c => c >= ' ' || c is '\t' or '\n' or '\r').ToArray());

    private static string ColumnName(int column)
    {
        var name = string.Empty;
        for (; column > 0; column = (column - 1) / 26) name = (char)('A' + (column - 1) % 26) + name;
        return name;
    }
}

/// <summary>Row and word statistics of table inference.</summary>
internal static class PdfTableStatistics
{
    /// <summary>Middle value, or the mean of the two middle values; 0 for no values.</summary>
    public static double Median(this IEnumerable<double> values)
    {
        var ordered = values.OrderBy(value => value).ToArray();
        if (ordered.Length == 0) return 0;
        var middle = ordered.Length / 2;
        return ordered.Length % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2;
    }
}
