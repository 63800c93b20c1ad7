/*
 * Builds an .xlsx workbook from a laid-out PDF, with one sheet per detected or manually supplied
 * table, a sheet of every page line, and index, review, audit and OCR-provenance sheets. Write
 * first collects Table records: either straight from manual regions (after applying review
 * corrections) or from automatically detected row blocks, folding a table into the previous one
 * when it looks like a header repeated on the next page. It then creates the package and styles,
 * and appends sheets through AddSheet with an increasing id that serves as both sheet id and
 * table-part id. AddSheet relies on TryNumber and ColumnName to type cells and build A1
 * references. The finished package is validated against Office 2010 and rejected if any error is
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;

namespace Office3Convert.Core;

internal static class PdfEditableWorkbookExporter
{
    /// <summary>
    /// Passing manualTables bypasses automatic detection entirely; manualReview only has effect
    /// together with manualTables for the table sheets, but still drives date styling and the audit
    /// sheets.
    /// </summary>
    public static void Write(string path, PdfDocxLayoutDocument layout, Action<string> log, CancellationToken cancellationToken, IReadOnlyList<PdfManualTable>? manualTables = null, ManualTableReviewDocument? manualReview = null)
    {
        // Kept before corrections are applied so the "Original Table" and "OCR Source" sheets can
        // show the unedited extraction.
        var originalManualTables = manualTables;
        if (manualReview is not null && manualTables is not null) manualTables = ManualTableReviewStore.Apply(manualTables, manualReview);
        // Keyed by (region, row, column); ToDictionary throws if the review holds two corrections
        // for the same cell.
        var edits = manualReview?.Corrections.ToDictionary(edit => (edit.Region, edit.Row, edit.Column));
        var anchorKinds = manualReview is null ? null : ManualTableMergePolicy.AnchorKinds(manualReview);
        var tables = new List<Table>();
        foreach (var page in layout.Pages)
        {
            if (manualTables is not null)
            {
                var regions = manualTables.Where(table => table.Page == page.PageNumber).ToArray();
                // Each manual region becomes its own table with no caption and no notes; the final
                // edge is dropped so the anchors number one fewer than the edges.
                tables.AddRange(regions.Select(region => new Table(new() { page.PageNumber }, region.Rows.ToList(), region.Edges.Take(region.Edges.Count - 1).ToArray(), null, regions.Length, new()) { ManualRegion = region.Region }));
                continue;
            }
            // Only blocks with Rows are table candidates; the blocks with a Line are kept in
            // `blocks` so a caption can be searched among them below.
            var blocks = PdfEditablePageStructure.Build(page, true);
            var lines = blocks.Where(block => block.Rows is not null).ToArray();
            for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var cells = lines[lineIndex].Rows!.Select(row => (IReadOnlyList<string>)row.Select(cell => cell?.Text ?? "").ToArray()).ToList();
                var previous = tables.LastOrDefault();
                var current = lines[lineIndex];
                // Text lines whose bottom lies above the table's top, nearest first, which is
                // where a caption would sit.
                var candidates = blocks.Where(b => b.Line is not null && b.Bottom > current.Top).OrderBy(b => b.Bottom).Select(b => b.Line!.Text.Trim()).ToArray();
                var chineseCaption = candidates.FirstOrDefault(text => text.StartsWith("Table:", StringComparison.OrdinalIgnoreCase) || text.StartsWith("表:", StringComparison.Ordinal));
                var notes = (lines[lineIndex].ReviewNotes ?? Array.Empty<string>()).ToList();
                var merged = false;
                // Continuation is only considered for a table on the page right after the previous
                // table's last page with the same header row; a page gap or a different header
                // always starts a new table.
                if (previous is not null && previous.Pages.Last() + 1 == page.PageNumber && Enumerable.SequenceEqual(previous.Rows[0], cells[0]))
                {
                    // All of these must hold to merge: first table on this page, at least two
                    // header cells all non-blank, the page has exactly one table and so did the
                    // source of the previous one, identical captions (both null counts as equal),
                    // and the same number of column anchors each within 18 units of its
                    // counterpart.
                    if (lineIndex == 0
                        && cells[0].Count > 1
                        && cells[0].All(cell => !string.IsNullOrWhiteSpace(cell))
                        && previous.Rows[0].SequenceEqual(cells[0], StringComparer.Ordinal)
                        && previous.SourceTableCount == 1
                        && lines.Length == 1
                        && string.Equals(previous.Caption, chineseCaption, StringComparison.Ordinal)
                        && previous.Anchors.Count == lines[lineIndex].ColumnAnchors.Count
                        && previous.Anchors.Zip(lines[lineIndex].ColumnAnchors, (a, b) => Math.Abs(a - b)).All(distance => distance <= 18))
                    {
                        previous.Pages.Add(page.PageNumber);
                        // The repeated header row is skipped so the merged table keeps a single
                        // header.
                        previous.Rows.AddRange(cells.Skip(1));
                        previous.Notes.AddRange(notes);
                        log($"Merged a repeated-header table candidate across pages {string.Join(",", previous.Pages)}; review independently repeated tables.");
                        merged = true;
                    }
                    else notes.Add("Same header kept separate: caption, region count or column geometry does not identify a reliable continuation.");
                }
                if (!merged) tables.Add(new(new() { page.PageNumber }, cells, lines[lineIndex].ColumnAnchors, chineseCaption, lines.Length, notes));
                // Notes are logged per page candidate, including ones for a candidate that was
                // merged into the previous table.
                foreach (var note in notes) log($"Warning: page {page.PageNumber} table candidate: {note}");
            }
        }
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook();
        // Date cells are written as serial numbers, so the 1900 date system is set explicitly
        // whenever any correction is a date.
        var hasDate = manualReview?.Corrections.Any(edit => edit.Kind == ManualTableCellKind.Date) == true;
        if (hasDate) workbook.Workbook.PrependChild(new WorkbookProperties { Date1904 = false });
        var styles = workbook.AddNewPart<WorkbookStylesPart>();
        // Excel requires the first two fills to be None and Gray125; CellFormats index 0 is
        // General and index 1 uses built-in format 2 (two decimals), matching the StyleIndex
        // values AddSheet assigns.
        styles.Stylesheet = new Stylesheet(
            new Fonts(new Font()),
            new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
            new Borders(new Border()),
            new CellStyleFormats(new CellFormat()),
            new CellFormats(new CellFormat(), new CellFormat { NumberFormatId = 2, ApplyNumberFormat = true }),
            new CellStyles(new CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }));
        if (hasDate)
        {
            // The custom format 164 becomes CellFormats index 2, the StyleIndex AddSheet gives to
            // date cells, so it only exists when hasDate is true.
            styles.Stylesheet.PrependChild(new NumberingFormats(new NumberingFormat { NumberFormatId = 164, FormatCode = "yyyy-mm-dd" }) { Count = 1 });
            styles.Stylesheet.CellFormats!.Append(new CellFormat { NumberFormatId = 164, ApplyNumberFormat = true });
        }
        styles.Stylesheet.Save();
        var sheets = workbook.Workbook.AppendChild(new Sheets());
        uint id = 0;
        foreach (var table in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var manualRegion = table.ManualRegion;
            // Automatic tables have no region; 0 is only a placeholder key and is never used for
            // lookups because CellKind is not passed for them.
            var region = manualRegion ?? 0;
            var sourceMerges = manualReview?.Merges?.Where(range => range.Region == table.ManualRegion).ToArray() ?? Array.Empty<ManualTableMergeRange>();
            var columns = manualReview is null || manualRegion is null ? null : ManualTableColumnPolicy.Columns(manualReview, region);
            // Maps a sheet cell to a kind: the 1-based export column is translated to its source
            // column, a merge anchored at that source cell takes its precomputed anchor kind,
            // otherwise an explicit correction's output kind, otherwise null. The null-forgiving
            // accesses hold because this is passed only when both a review and a region exist.
            ManualTableCellKind? CellKind(int row, int column)
            {
                var sourceColumn = columns![column - 1];
                var anchor = sourceMerges.FirstOrDefault(range => range.FirstRow == row && range.FirstColumn == sourceColumn);
                if (anchor is null) return edits!.TryGetValue((region, row, sourceColumn), out var correction) ? ManualTableReviewStore.OutputKind(correction) : null;
                return anchorKinds![anchor];
            }
            // Merge ranges already remapped to export columns, so the MergeCell references in
            // AddSheet match the sheet layout rather than the source grid.
            var sourceMergeRows = manualReview is null || manualRegion is null ? Array.Empty<ManualTableMergeRange>() : ManualTableColumnPolicy.MapMerges(manualReview, region).ToArray();
            // Table sheets are the only ones created with numeric typing enabled, so their cells
            // may become numbers or dates.
            AddSheet(workbook, sheets, ++id, $"Table {id}", table.Rows, true, cancellationToken, manualRegion is null || edits is null ? null : CellKind, sourceMergeRows);
            // The row count excludes the header row.
            log($"Editable table {id}: pages {string.Join(",", table.Pages)}, {table.Rows.Count - 1} data/total rows, {table.Rows[0].Count} columns.");
        }
        // One row per text line of every page with a 1-based line number, so the text is present
        // even when no table was found.
        var pageText = new List<IReadOnlyList<string>> { new[] { "Page", "Line", "Text" } };
        foreach (var page in layout.Pages)
            for (var line = 0; line < page.Lines.Count; line++) pageText.Add(new[] { page.PageNumber.ToString(CultureInfo.InvariantCulture), (line + 1).ToString(CultureInfo.InvariantCulture), page.Lines[line].Text });
        AddSheet(workbook, sheets, ++id, "PDF Text", pageText, false, cancellationToken);
        if (tables.Count > 0)
        {
            var index = new List<IReadOnlyList<string>> { new[] { "Table", "Source pages", "Data/total rows", "Columns" } };
            // "Table n" numbering follows list order and matches the sheet names given above,
            // since table sheets were added first.
            index.AddRange(tables.Select((table, tableIndex) => (IReadOnlyList<string>)new[] { "Table " + (tableIndex + 1), string.Join(",", table.Pages), (table.Rows.Count - 1).ToString(CultureInfo.InvariantCulture), table.Rows[0].Count.ToString(CultureInfo.InvariantCulture) }));
            AddSheet(workbook, sheets, ++id, "Table Index", index, false, cancellationToken);
        }
        else log("Warning: no reliable native table structure was detected; this workbook contains only the explicitly named PDF Text sheet.");
        var reviewNotes = new List<IReadOnlyList<string>> { new[] { "Table", "Source pages", "Review note" } };
        // Duplicate notes, such as one repeated on merged pages, are listed once per table.
        for (var tableIndex = 0; tableIndex < tables.Count; tableIndex++)
            foreach (var note in tables[tableIndex].Notes.Distinct())
                reviewNotes.Add(new[] { "Table " + (tableIndex + 1), string.Join(",", tables[tableIndex].Pages), note });
        if (reviewNotes.Count > 1) AddSheet(workbook, sheets, ++id, "Table Review", reviewNotes, false, cancellationToken);
        if (manualReview is not null && originalManualTables is not null)
        {
            for (var index = 0; index < tables.Count; index++)
            {
                // Single throws unless exactly one original table has the region, so duplicate or
                // missing regions abort the export.
                var source = originalManualTables.Single(table => table.Region == tables[index].ManualRegion);
                AddSheet(workbook, sheets, ++id, $"Original Table {index + 1}", source.Rows, true, cancellationToken);
            }
            var originalCells = manualReview.OriginalCells.ToDictionary(cell => (cell.Region, cell.Row, cell.Column));
            var numberColumns = manualReview.Corrections.Any(edit => edit.NumberRule.HasValue) | hasDate;
            // The header grows with the data: the number-rule columns appear when any correction
            // has a rule or any is a date, and the date-format column only when a date correction
            // exists; each change row below adds values under the same conditions so the columns
            // stay aligned.
            string[] changeColumns = ["Page", "Region", "Row", "Column", "Left", "Bottom", "Right", "Top", "Original", "Corrected", "Type", .. numberColumns ? ["Explicit number rule", "Effective type", "Canonical output"] : Array.Empty<string>(), .. hasDate ? ["Explicit date format"] : Array.Empty<string>(), "Automatic confidence"];
            var changes = new List<IReadOnlyList<string>> { changeColumns };
            foreach (var correction in manualReview.Corrections)
            {
                // Every correction must have a matching original cell, or the dictionary lookup
                // throws.
                var source = originalCells[(correction.Region, correction.Row, correction.Column)];
                // Coordinates use the "R" round-trip format so the exact source values can be read
                // back.
                var row = new[] { source.Page.ToString(CultureInfo.InvariantCulture), source.Region.ToString(CultureInfo.InvariantCulture), source.Row.ToString(CultureInfo.InvariantCulture), source.Column.ToString(CultureInfo.InvariantCulture), source.Left.ToString("R", CultureInfo.InvariantCulture), source.Bottom.ToString("R", CultureInfo.InvariantCulture), source.Right.ToString("R", CultureInfo.InvariantCulture), source.Top.ToString("R", CultureInfo.InvariantCulture), source.Value, correction.Value, correction.Kind.ToString() };
                changes.Add([.. row, .. numberColumns ? [correction.NumberRule?.ToString() ?? (correction.Kind == ManualTableCellKind.Number ? "LegacyInvariant" : "Not applicable"), ManualTableReviewStore.OutputKind(correction).ToString(), ManualTableReviewStore.OutputValue(correction)] : Array.Empty<string>(), .. hasDate ? [correction.Kind == ManualTableCellKind.Date ? "yyyy-MM-dd" : "Not applicable"] : Array.Empty<string>(), "Unavailable (manual extraction)"]);
            }
            AddSheet(workbook, sheets, ++id, "Manual Changes", changes, false, cancellationToken);
            if (manualReview.ColumnPlans is { Count: > 0 })
            {
                var plans = new List<IReadOnlyList<string>> { new[] { "Region", "Source column", "Source header", "Included", "Export column" } };
                foreach (var region in manualReview.OriginalCells.Select(cell => cell.Region).Distinct())
                {
                    var included = ManualTableColumnPolicy.Columns(manualReview, region).ToArray();
                    foreach (var cell in manualReview.OriginalCells.Where(c => c.Region == region && c.Row == 1).OrderBy(c => c.Column))
                    {
                        // IndexOf gives -1 for an excluded column, so position 0 marks exclusion
                        // and any other value is the 1-based export column.
                        var position = Array.IndexOf(included, cell.Column) + 1;
                        plans.Add(new[] { region.ToString(CultureInfo.InvariantCulture), cell.Column.ToString(CultureInfo.InvariantCulture), cell.Value, position > 0 ? "Yes" : "No", position > 0 ? position.ToString(CultureInfo.InvariantCulture) : "Excluded; retained in Original Table" });
                    }
                }
                AddSheet(workbook, sheets, ++id, "Manual Columns", plans, false, cancellationToken);
            }
            if (manualReview.Merges is { Count: > 0 })
            {
                var ranges = new List<IReadOnlyList<string>> { new[] { "Region", "First row", "First column", "Last row", "Last column", "Action" } };
                ranges.AddRange(manualReview.Merges.Select(range => (IReadOnlyList<string>)new[] { range.Region.ToString(CultureInfo.InvariantCulture), range.FirstRow.ToString(CultureInfo.InvariantCulture), range.FirstColumn.ToString(CultureInfo.InvariantCulture), range.LastRow.ToString(CultureInfo.InvariantCulture), range.LastColumn.ToString(CultureInfo.InvariantCulture), "Explicitly confirmed; all nonempty values joined in source row/column order; originals retained" }));
                AddSheet(workbook, sheets, ++id, "Manual Merges", ranges, false, cancellationToken);
            }
            log($"Applied {manualReview.Corrections.Count} explicit cell correction(s); original tables retained, automatic confidence unchanged.");
        }
        // Provenance comes from the uncorrected manual tables, one row per recognised word.
        if (originalManualTables?.Any(table => table.OcrWords.Count > 0) == true)
        {
            var ocr = new List<IReadOnlyList<string>> { new[] { "Source SHA256", "Page", "Region", "Grid row", "Grid column", "Attempt", "Engine", "Language", "DPI", "Raster width", "Raster height", "Original line", "Original word index", "Original recognized text", "Original pixel X", "Original pixel Y", "Original pixel width", "Original pixel height", "Original confidence" } };
            foreach (var table in originalManualTables)
                foreach (var source in table.OcrWords)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var word = source.Word;
                    ocr.Add(new[] { source.SourceSha256, source.Page.ToString(CultureInfo.InvariantCulture), table.Region.ToString(CultureInfo.InvariantCulture), source.GridRow.ToString(CultureInfo.InvariantCulture), source.GridColumn.ToString(CultureInfo.InvariantCulture), source.AttemptId, source.Engine.ToString(), source.Language, source.Dpi.ToString(CultureInfo.InvariantCulture), source.RasterWidth.ToString(CultureInfo.InvariantCulture), source.RasterHeight.ToString(CultureInfo.InvariantCulture), word.Line.ToString(CultureInfo.InvariantCulture), word.Index.ToString(CultureInfo.InvariantCulture), word.Text, word.X.ToString("R", CultureInfo.InvariantCulture), word.Y.ToString("R", CultureInfo.InvariantCulture), word.Width.ToString("R", CultureInfo.InvariantCulture), word.Height.ToString("R", CultureInfo.InvariantCulture), (word.Confidence?.ToString("R", CultureInfo.InvariantCulture) ?? "Unavailable") });
                }
            AddSheet(workbook, sheets, ++id, "OCR Source", ocr, false, cancellationToken);
        }
        workbook.Workbook.Save();
        // Only the first ten validation messages are kept in the exception text; the file at path
        // has already been written when this check runs.
        var errors = new OpenXmlValidator(FileFormatVersions.Office2010).Validate(document).Take(10).Select(error => error.Description).ToArray();
        if (errors.Length > 0) throw new InvalidDataException("XLSX Office 2010 validation failed: " + string.Join(" | ", errors));
    }

    private static void AddSheet(WorkbookPart workbook, Sheets sheets, uint id, string name, IReadOnlyList<IReadOnlyList<string>> rows, bool numeric, CancellationToken cancellationToken, Func<int, int, ManualTableCellKind?>? cellKind = null, IReadOnlyList<ManualTableMergeRange>? merges = null)
    {
        var worksheetPart = workbook.AddNewPart<WorksheetPart>();
        var data = new SheetData();
        // The pane freezes row 1 so the header stays visible while scrolling.
        worksheetPart.Worksheet = new Worksheet(
            new SheetViews(new SheetView(new Pane { VerticalSplit = 1, TopLeftCell = "A2", ActivePane = PaneValues.BottomLeft, State = PaneStateValues.Frozen }) { WorkbookViewId = 0 }),
            data);
        for (var r = 0; r < rows.Count; r++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = new Row { RowIndex = (uint)(r + 1) };
            for (var c = 0; c < rows[r].Count; c++)
            {
                var text = rows[r][c];
                var cell = new Cell { CellReference = ColumnName(c + 1) + (r + 1) };
                // Without a cellKind function every cell falls back to the enum's default value,
                // so automatic tables type cells by content alone.
                var kind = cellKind?.Invoke(r + 1, c + 1) ?? default;
                // The header row (r = 0) and sheets created with numeric false always stay text; a
                // Date kind becomes a number only if TryDate gives a serial, otherwise it falls
                // through to text.
                if (numeric && r > 0 && kind == ManualTableCellKind.Date && ManualTableDateRules.TryDate(text, out var serial))
                {
                    cell.DataType = CellValues.Number;
                    cell.CellValue = new CellValue(serial);
                    cell.StyleIndex = 2;
                }
                else if (numeric && r > 0 && kind is not ManualTableCellKind.Text and not ManualTableCellKind.Date && TryNumber(text, out var number))
                {
                    cell.DataType = CellValues.Number;
                    cell.CellValue = new CellValue(number);
                    // Style 1 (two decimals) applies only to inferred decimals; cells explicitly
                    // of Number kind keep General format, e.g. "12.5" inferred shows 12.50 but as
                    // Number stays 12.5.
                    cell.StyleIndex = (uint)(kind != ManualTableCellKind.Number && number.Contains('.') ? 1 : 0);
                }
                else
                {
                    cell.DataType = CellValues.InlineString;
                    // Inline strings avoid a shared-string table; Preserve keeps leading and
                    // trailing spaces.
                    cell.InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
                }
                row.Append(cell);
            }
            data.Append(row);
        }
        // Every caller passes at least a header row, so rows[0] exists.
        var headers = rows[0];
        if (merges is { Count: > 0 }) worksheetPart.Worksheet.Append(new MergeCells(merges.Select(range => (OpenXmlElement)new MergeCell { Reference = ColumnName(range.FirstColumn) + range.FirstRow + ":" + ColumnName(range.LastColumn) + range.LastRow })));
        // An Excel table is added only on table sheets without merges and when header names are
        // all non-blank and unique ignoring case, because table column names must be unique and
        // non-empty.
        if (numeric && (merges is null || merges.Count == 0) && headers.All(value => !string.IsNullOrWhiteSpace(value)) && headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() == headers.Count)
        {
            // The range spans the header width and every row, e.g. 3 headers and 10 rows give
            // A1:C10.
            var reference = $"A1:{ColumnName(headers.Count)}{rows.Count}";
            var tablePart = worksheetPart.AddNewPart<TableDefinitionPart>();
            tablePart.Table = new DocumentFormat.OpenXml.Spreadsheet.Table
            {
                Id = id,
                Name = "PdfTable" + id,
                DisplayName = "PdfTable" + id,
                Reference = reference,
                TotalsRowShown = false
            };
            tablePart.Table.Append(
                new AutoFilter { Reference = reference },
                new TableColumns(headers.Select((header, index) => new TableColumn { Id = (uint)(index + 1), Name = header })) { Count = (uint)headers.Count },
                new TableStyleInfo { Name = "TableStyleMedium2", ShowFirstColumn = false, ShowLastColumn = false, ShowRowStripes = true, ShowColumnStripes = false }
            );
            tablePart.Table.Save();
            worksheetPart.Worksheet.Append(new OpenXmlElement[]
            {
                new TableParts(new TablePart { Id = worksheetPart.GetIdOfPart(tablePart) }) { Count = 1 }
            });
        }
        worksheetPart.Worksheet.Save();
        sheets.Append(new Sheet { Id = workbook.GetIdOfPart(worksheetPart), SheetId = id, Name = name });
    }

    /// <summary>
    /// Accepts a plain decimal, optionally with comma thousands groups, and returns it without
    /// commas or a leading plus, e.g. " +1,234.50 " becomes "1234.50" and "-0.5" stays "-0.5".
    /// </summary>
    internal static bool TryNumber(string text, out string number)
    {
        number = text.Trim();
        // Commas are removed only when they form valid groups of three after a nonzero leading
        // group, so "1,23" keeps its comma and fails below.
        if (Regex.IsMatch(number, @"^[+-]?[1-9]\d{0,2}(,\d{3})+(\.\d+)?$")) number = number.Replace(",", "");
        // Preserve canonical identifiers such as check digits, part numbers and long reference codes as text.
        if (!Regex.IsMatch(number, @"^[+-]?(0|[1-9]\d*)(\.\d+)?$") || number.Count(char.IsDigit) > 15) return false;
        if (!decimal.TryParse(number, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _)) return false;
        if (number.StartsWith("+", StringComparison.Ordinal)) number = number.Substring(1);
        return true;
    }

    /// <summary>
    /// Converts a 1-based column index to bijective base-26 letters, e.g. 27: decrement to 26, 26 %
    /// 26 = 0 gives "A", 26 / 26 = 1; decrement to 0 gives "A", so "AA". Indexes of 0 or less yield
    /// an empty string.
    /// </summary>
    private static string ColumnName(int index)
    {
        var text = "";
        for (; index > 0; index /= 26)
        {
            index--;
            text = (char)('A' + index % 26) + text;
        }
        return text;
    }

    /// <summary>
    /// Pages, Rows and Notes are mutable lists so a continuation can extend them in place;
    /// ManualRegion is set only for tables built from manual regions.
    /// </summary>
    private sealed record Table(List<int> Pages, List<IReadOnlyList<string>> Rows, IReadOnlyList<double> Anchors, string? Caption, int SourceTableCount, List<string> Notes) { public int? ManualRegion { get; init; } }
}
