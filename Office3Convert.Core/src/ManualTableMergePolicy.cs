/*
 * Proposes, checks and applies rectangular cell merges for tables whose cells come from positioned
 * word boxes. Candidates flags words that overlap more than one column or row as uncertain
 * suggestions. Validate checks a review document's merge plans and candidates against its original
 * cells and corrections. Apply folds each planned range into its top-left cell, and AnchorKinds
 * picks the kind that merged cell keeps. Apply and AnchorKinds index cells directly, so they
 * depend on ranges that pass Validate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>
/// Rows and columns are 1-based and inclusive at both ends; Candidates adds 1 to zero-based indices
/// and Apply subtracts 1. Value equality lets equal ranges share one dictionary key.
/// </summary>
public sealed record ManualTableMergeRange(
    int Region,
    int FirstRow,
    int FirstColumn,
    int LastRow,
    int LastColumn);

public sealed record ManualTableMergeCandidate(
    ManualTableMergeRange Range,
    bool Uncertain,
    string Reason);

public static class ManualTableMergePolicy
{
    /// <summary>
    /// A word yields at most one column-spanning range on its own row and one row-spanning range in
    /// its own column; a range found again replaces the earlier entry.
    /// </summary>
    internal static IReadOnlyList<ManualTableMergeCandidate> Candidates(
        IReadOnlyList<PdfManualTable> tables)
    {
        var result = new Dictionary<ManualTableMergeRange, ManualTableMergeCandidate>();

        foreach (var table in tables)
        {
            foreach (var word in table.WordBoxes)
            {
                if (result.Count >= 1000)
                {
                    return [.. result.Values];
                }

                // Column i runs from Edges[i] to Edges[i+1] and counts only with more than 1 unit
                // of horizontal overlap. Example: with Edges [0, 50, 100, 150], a word from 40 to
                // 120 overlaps columns 0, 1 and 2 by 10, 50 and 20, which gives range columns 1 to
                // 3.
                var spanned = Enumerable.Range(0, table.Edges.Count - 1)
                    .Where(column =>
                        Math.Min(word.Right, table.Edges[column + 1])
                        - Math.Max(word.Left, table.Edges[column]) > 1)
                    .ToArray();
                if (spanned.Length > 1)
                {
                    Add(new ManualTableMergeRange(
                        table.Region,
                        word.Row,
                        spanned.First() + 1,
                        word.Row,
                        spanned.Last() + 1), "文字框跨列，需比对原页确认");
                }

                // Only rows within 32 of the word's row are tested: word.Row 40 (index 39) checks
                // indices 7 through 71, clamped to the rows that exist.
                var firstRow = Math.Max(0, word.Row - 33);
                var lastRow = Math.Min(table.RowGeometry.Count, word.Row + 32);
                // Overlap is the smaller Top minus the larger Bottom and must exceed 1; the range
                // runs from the first to the last matching row.
                var vertical = Enumerable.Range(firstRow, lastRow - firstRow)
                    .Where(row =>
                        Math.Min(word.Top, table.RowGeometry[row].Top)
                        - Math.Max(word.Bottom, table.RowGeometry[row].Bottom) > 1)
                    .ToArray();
                if (vertical.Length > 1)
                {
                    Add(new ManualTableMergeRange(
                        table.Region,
                        vertical.First() + 1,
                        word.Column,
                        vertical.Last() + 1,
                        word.Column), "文字框跨行，可能为重叠，需比对原页确认");
                }

                // Reads the table's original Rows, hence the -1 offsets; the reason text differs
                // by whether more than one cell in the range is non-empty.
                void Add(ManualTableMergeRange range, string reason)
                {
                    var multiple = Enumerable.Range(range.FirstRow - 1, range.LastRow - range.FirstRow + 1)
                        .SelectMany(row => Enumerable.Range(
                            range.FirstColumn - 1,
                            range.LastColumn - range.FirstColumn + 1)
                            .Select(column => table.Rows[row][column]))
                        .Count(value => value.Length > 0) > 1;
                    result[range] = new ManualTableMergeCandidate(range, true,
                        multiple ? $"{reason}；含多个原值，不自动合并"
                        : $"{reason}；邻格空白也不代表已确认合并");
                }
            }
        }

        return [.. result.Values.Take(1000)];
    }

    public static void Validate(ManualTableReviewDocument document)
    {
        var merges = document.Merges ?? [];
        var candidates = document.MergeCandidates ?? [];
        if (merges.Count > 1000
            || candidates.Count > 1000)
        {
            throw new InvalidDataException(UiText.T("合并计划/候选最多1000项。"));
        }
        // ToDictionary throws when two corrections or two original cells share the same region,
        // row and column.
        var edits = document.Corrections.ToDictionary(edit =>
            (edit.Region, edit.Row, edit.Column));
        var cells = document.OriginalCells.ToDictionary(cell => (cell.Region, cell.Row, cell.Column));
        var used = new HashSet<(int Region, int Row, int Column)>();
        foreach (var range in merges)
        {
            CheckRange(range);
            for (var row = range.FirstRow; row <= range.LastRow; row++)
            {
                for (var column = range.FirstColumn; column <= range.LastColumn; column++)
                {
                    // The used set spans all earlier merges, so this one check catches both a
                    // missing cell and a cell claimed twice.
                    if (!cells.ContainsKey((range.Region, row, column))
                        || !used.Add((range.Region, row, column)))
                    {
                        throw new InvalidDataException(UiText.T("合并范围包含不存在的格或与另一计划重叠，请调整。"));
                    }
                }
            }

            var values = Enumerable.Range(range.FirstRow, range.LastRow - range.FirstRow + 1)
                .SelectMany(row => Enumerable.Range(range.FirstColumn,
                    range.LastColumn - range.FirstColumn + 1)
                    .Select(column => edits.TryGetValue((range.Region, row, column),
                        out var edit) ? ManualTableReviewStore.OutputValue(edit)
                    : cells[(range.Region, row, column)].Value))
                .Where(value => value.Length > 0)
                .ToArray();
            // One separator is counted between each pair of values, because Apply joins with a
            // newline. Example: three 10,000-character values need 30,002 characters and pass,
            // while a fourth makes 40,003 and fails. Summing as long avoids overflow.
            if (values.Sum(value => (long)value.Length) + Math.Max(0, values.Length - 1) > 32767)
            {
                throw new InvalidDataException(
                    UiText.T("合并后的文字超过Excel单元格32767字符，未截断原值，请缩小范围。"));
            }
        }

        foreach (var candidate in candidates)
        {
            if (candidate is null || string.IsNullOrWhiteSpace(candidate.Reason) || candidate.Reason.Length > 300)
            {
                throw new InvalidDataException(UiText.T("合并候选无效。"));
            }

            CheckRange(candidate.Range);
            // Only the two corner cells are looked up, unlike merge plans, where every cell is
            // checked.
            if (!cells.ContainsKey((candidate.Range.Region, candidate.Range.FirstRow,
                    candidate.Range.FirstColumn))
                || !cells.ContainsKey((candidate.Range.Region, candidate.Range.LastRow,
                    candidate.Range.LastColumn)))
            {
                throw new InvalidDataException(UiText.T("候选范围不在原始单元格内。"));
            }
        }
    }

    /// <summary>
    /// Example: rows 1 to 1,000 across columns 1 to 60 cover 60,000 cells and fail the 50,000-cell
    /// limit, and row 5 with columns 5 to 5 fails the two-cell rule. The area is computed as long.
    /// </summary>
    private static void CheckRange(ManualTableMergeRange range)
    {
        if (range is null || range.Region is < 1 or > 100 || range.FirstRow < 1
            || range.LastRow < range.FirstRow || range.LastRow > 50000
            || range.FirstColumn < 1 || range.LastColumn < range.FirstColumn
            || range.LastColumn > 100
            || (range.FirstRow == range.LastRow && range.FirstColumn == range.LastColumn)
            || ((long)range.LastRow - range.FirstRow + 1)
                * (range.LastColumn - range.FirstColumn + 1)
                > 50000)
        {
            throw new InvalidDataException(
                UiText.T("合并须为同区域至少2格的明确矩形，范围无效或过大。"));
        }
    }

    /// <summary>
    /// Moves each range's non-empty values, row by row, into its top-left cell joined by newlines
    /// and blanks the rest, so a 1×3 range of "A", "", "B" becomes "A\nB", "", "". Rows are copied
    /// first, which leaves the input tables unchanged.
    /// </summary>
    internal static IReadOnlyList<PdfManualTable> Apply(
        IReadOnlyList<PdfManualTable> tables,
        IReadOnlyList<ManualTableMergeRange> merges)
    {
        return tables.Select(table =>
        {
            var rows = table.Rows.Select(row => row.ToArray()).ToArray();
            foreach (var range in merges.Where(range => range.Region == table.Region))
            {
                var parts = new List<string>();
                for (var row = range.FirstRow - 1; row < range.LastRow; row++)
                {
                    for (var column = range.FirstColumn - 1; column < range.LastColumn; column++)
                    {
                        if (rows[row][column].Length > 0)
                        {
                            parts.Add(rows[row][column]);
                        }
                        rows[row][column] = "";
                    }
                }
                rows[range.FirstRow - 1][range.FirstColumn - 1] = string.Join("\n", parts);
            }

            return table with { Rows = rows.Select(row => (IReadOnlyList<string>)row).ToArray() };
        }).ToArray();
    }

    /// <summary>
    /// When exactly one cell in a merge is non-empty, that cell's kind is kept: the correction's
    /// output kind, or Automatic if the cell is uncorrected. No filled cells, or several, give
    /// Automatic; for example, two filled cells give Automatic even if both were corrected.
    /// </summary>
    internal static IReadOnlyDictionary<ManualTableMergeRange, ManualTableCellKind> AnchorKinds(
        ManualTableReviewDocument document)
    {
        var edits = document.Corrections.ToDictionary(edit => (edit.Region, edit.Row, edit.Column));
        var cells = document.OriginalCells.ToDictionary(cell => (cell.Region, cell.Row, cell.Column));
        var result = new Dictionary<ManualTableMergeRange, ManualTableCellKind>();
        foreach (var range in document.Merges ?? [])
        {
            var fillers = 0;
            var kind = ManualTableCellKind.Automatic;
            for (var row = range.FirstRow; row <= range.LastRow; row++)
            {
                for (var column = range.FirstColumn; column <= range.LastColumn; column++)
                {
                    var key = (range.Region, row, column);
                    var edit = edits.TryGetValue(key, out var value) ? value : null;
                    if ((edit?.Value ?? cells[key].Value).Length > 0)
                    {
                        fillers++;
                        kind = edit is null
                            ? ManualTableCellKind.Automatic
                            : ManualTableReviewStore.OutputKind(edit);
                    }
                }
            }

            result[range] = fillers == 1 ? kind : ManualTableCellKind.Automatic;
        }
        return result;
    }
}
