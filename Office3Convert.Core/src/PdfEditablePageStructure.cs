/*
 * Turns a PDF layout page into an ordered list of blocks for editable output. Build groups lines
 * into physical rows by bottom edge, then scans runs of nearby multi-line rows and emits each run
 * as a table, as separate prose lines, or falls back to emitting one row's lines. Images are
 * added, OrderColumns puts everything into reading order for three flowed columns or two-column
 * bands, and vertical regions are spliced in last by their top edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Office3Convert.Core;

internal static class PdfEditablePageStructure
{
    /// <summary>
    /// Build sets one payload per block: Line, Image, Rows together with ColumnAnchors and
    /// ReviewNotes, or VerticalColumns.
    /// </summary>
    internal sealed record Block(
        double Left,
        double Bottom,
        double Right,
        double Top,
        PdfDocxTextLine? Line = null,
        PdfDocxImage? Image = null,
        IReadOnlyList<IReadOnlyList<PdfDocxTextLine>>? Rows = null,
        IReadOnlyList<double>? ColumnAnchors = null,
        IReadOnlyList<string>? ReviewNotes = null,
        IReadOnlyList<PdfDocxTextLine>? VerticalColumns = null);

    public static IReadOnlyList<Block> Build(PdfDocxLayoutPage page, bool joinWrappedCells = false)
    {
        var lines = page.Lines.OrderByDescending(line => line.Top).ThenBy(line => line.Left).ToArray();
        var physicalRows = new List<List<PdfDocxTextLine>>();
        foreach (var line in lines)
        {
            var row = physicalRows.LastOrDefault();
            // A line joins the last row when its bottom is within max(3, 0.35 × font size) of that
            // row's first line; at 12 pt the tolerance is 4.2 pt.
            if (row is null || Math.Abs(row[0].Bottom - line.Bottom) > Math.Max(3, line.FontSizePoints * 0.35))
            {
                row = [];
                physicalRows.Add(row);
            }
            row.Add(line);
        }
        // After sorting, row[0] is the leftmost line, and later code uses it as the row's
        // reference bottom and font size.
        foreach (var row in physicalRows) row.Sort((a, b) => a.Left.CompareTo(b.Left));
        var blocks = new List<Block>();
        for (var rowIndex = 0; rowIndex < physicalRows.Count;)
        {
            var end = rowIndex + 1;
            // A run starts only from a row with two or more lines; each next row must lie within
            // max(36, 3 × the first row's font size) and have two or more lines, unless joining
            // allows a single line spaced within 1.4 × its font size.
            while (end < physicalRows.Count
                && physicalRows[end - 1][0].Bottom - physicalRows[end][0].Bottom <= Math.Max(36, physicalRows[rowIndex][0].FontSizePoints * 3)
                && (physicalRows[end].Count >= 2 || (joinWrappedCells && physicalRows[end - 1][0].Bottom - physicalRows[end][0].Bottom <= physicalRows[end][0].FontSizePoints * 1.4))
                && physicalRows[rowIndex].Count >= 2)
                end++;
            var rows = physicalRows.Skip(rowIndex).Take(end - rowIndex).ToArray();
            var tableRows = joinWrappedCells ? rows.Where(row => row.Count >= 2) : rows.AsEnumerable();
            // A new anchor starts when a sorted left edge is more than 18 pt right of the last
            // anchor, so lefts 50, 60, 72 give anchors 50 and 72.
            var anchors = tableRows.SelectMany(row => row).Select(line => line.Left).OrderBy(x => x)
                .Aggregate(new List<double>(), (values, x) => { if (values.Count == 0 || x - values[^1] > 18) values.Add(x); return values; });
            // Widely spaced prose columns would otherwise pass as a three-column table, so each
            // line of the run becomes its own block.
            if (!joinWrappedCells && LooksLikeThreeColumnProse(rows, anchors, page.WidthPoints))
            {
                blocks.AddRange(rows.SelectMany(row => row).Select(line => new Block(line.Left, line.Bottom, line.Right, line.Top, line)));
                rowIndex = end; continue;
            }
            // With only two anchors a table also needs a number in a non-first cell of a later
            // row, which separates label/value tables from two-column text.
            if (rows.Length >= 2 && anchors.Count is >= 2 and <= 12
                && (anchors.Count >= 3 || rows.Skip(1).Any(row => row.Skip(1).Any(line => decimal.TryParse(line.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _)))))
            {
                // Two lines sharing a nearest anchor would overwrite one cell, so such runs are
                // not tables.
                if (rows.All(row => row.Select(line => Nearest(anchors, line.Left)).Distinct().Count() == row.Count))
                {
                    var cells = new List<IReadOnlyList<PdfDocxTextLine>>();
                    var notes = new List<string>();
                    for (var rowSequence = 0; rowSequence < rows.Length; rowSequence++)
                    {
                        var row = rows[rowSequence];
                        var cellRow = new PdfDocxTextLine[anchors.Count];
                        foreach (var line in row) cellRow[Nearest(anchors, line.Left)] = line;
                        var previous = cells.LastOrDefault();
                        // A wrapped row is tightly spaced, has fewer lines than columns, puts
                        // every line within 18 pt of its anchor over a filled cell above, and
                        // holds no number.
                        if (joinWrappedCells && previous is not null && rowSequence > 0 && row.Count < anchors.Count && rows[rowSequence - 1][0].Bottom - row[0].Bottom <= row[0].FontSizePoints * 1.4
                            && row.All(line => Math.Abs(anchors[Nearest(anchors, line.Left)] - line.Left) <= 18 && previous[Nearest(anchors, line.Left)] is not null
                                && !PdfEditableWorkbookExporter.TryNumber(line.Text, out _)))
                        {
                            // The copy replaces the last entry in cells; each merged cell takes
                            // the lower Bottom and wider Right.
                            var merged = previous.ToArray();
                            foreach (var line in row)
                            {
                                var index = Nearest(anchors, line.Left);
                                var old = merged[index];
                                merged[index] = old with { Text = old.Text + "\n" + line.Text, Bottom = Math.Min(old.Bottom, line.Bottom), Right = Math.Max(old.Right, line.Right) };
                            }
                            cells[^1] = merged;
                            notes.Add("Wrapped cell lines joined by alignment and short line spacing; review row boundaries.");
                        }
                        else cells.Add(cellRow);
                        if (joinWrappedCells && row.Any(line => Nearest(anchors, line.Left) + 1 < anchors.Count && line.Right > anchors[Nearest(anchors, line.Left) + 1] - 6))
                            notes.Add("Possible merged/overlapping cell: text retained in its start column; merge range is not inferred. Review against PDF Text.");
                    }
                    blocks.Add(new Block(rows.SelectMany(row => row).Min(line => line.Left), rows[^1].Min(line => line.Bottom), rows.SelectMany(row => row).Max(line => line.Right), rows[0].Max(line => line.Top), Rows: cells, ColumnAnchors: anchors, ReviewNotes: notes.Distinct().ToArray()));
                    rowIndex = end;
                    continue;
                }
            }
            // Only the first row is emitted here; the scan restarts at the next row, which may
            // start its own run.
            foreach (var line in physicalRows[rowIndex])
                blocks.Add(new Block(line.Left, line.Bottom, line.Right, line.Top, line));
            rowIndex++;
        }
        blocks.AddRange(page.Images.Select(image => new Block(image.Left, image.Bottom, image.Right, image.Top, Image: image)));
        var ordered = OrderColumns(blocks, page.WidthPoints).ToList();
        // Each region goes before the first ordered block whose Top is at most 2 pt above the
        // region's Top, or at the end when none is.
        foreach (var region in (page.UseVerticalFlow ? page.VerticalRegions : []).OrderByDescending(region => region.Top))
        {
            var block = new Block(region.Left, region.Bottom, region.Right, region.Top, VerticalColumns: region.Columns);
            var before = ordered.FindIndex(block => block.Top <= region.Top + 2);
            if (before < 0) ordered.Add(block); else ordered.Insert(before, block);
        }
        return ordered;
    }

    /// <summary>
    /// Ties go to the lower index because OrderBy is stable.
    /// </summary>
    private static int Nearest(IReadOnlyList<double> anchors, double x)
        => Enumerable.Range(0, anchors.Count).OrderBy(index => Math.Abs(anchors[index] - x)).First();

    /// <summary>
    /// All must hold: three anchors at least 20% of the page width apart, four or more rows, three
    /// lines near each anchor, 80% of lines long, no numbers, enough height, and a 12 pt gap before
    /// each next anchor.
    /// </summary>
    private static bool LooksLikeThreeColumnProse(IReadOnlyList<List<PdfDocxTextLine>> rows, IReadOnlyList<double> anchors, double width)
    {
        if (anchors.Count != 3 || rows.Count < 4 || anchors[1] - anchors[0] < width * .2 || anchors[2] - anchors[1] < width * .2) return false;
        var lines = rows.SelectMany(row => row).ToArray();
        return anchors.All(anchor => lines.Count(line => Math.Abs(line.Left - anchor) <= 18) >= 3)
            && lines.Count(line => line.Text.Length >= 20) >= lines.Length * .8
            && !lines.Any(line => PdfEditableWorkbookExporter.TryNumber(line.Text, out _))
            && lines.Max(line => line.Top) - lines.Min(line => line.Bottom) >= lines.Average(line => line.FontSizePoints) * 5
            && Enumerable.Range(0, 2).All(index => lines.Where(line => Nearest(anchors, line.Left) == index).Max(line => line.Right) + 12 < anchors[index + 1]);
    }

    /// <summary>Order a document as flowed reading columns instead of interleaving by raw X.</summary>
    private static IReadOnlyList<Block> OrderColumns(IReadOnlyList<Block> blocks, double pageWidth)
    {
        // Only lines of 20 or more characters and at most 34% of the page wide count as column
        // prose.
        var prose = blocks.Where(block => block.Line?.Text?.Length >= 20 && block.Right - block.Left <= pageWidth * .34).OrderBy(block => block.Left).ToArray();
        var groups = new List<List<Block>>();
        foreach (var block in prose)
        {
            if (groups.Count == 0 || block.Left - groups[^1][0].Left > 30) groups.Add([]);
            groups[^1].Add(block);
        }
        bool ColumnBoundary(int index)
            => groups[index].Max(block => block.Right) + 12
            < groups[index + 1].Min(block => block.Left);
        if (groups.Count == 3
            && groups.All(group => group.Count >= 3)
            && Enumerable.Range(0, 2).All(ColumnBoundary))
        {
            // A column right edge of 180 and a next left edge of 200 give a gutter at 190.
            var gutters = Enumerable.Range(0, 2).Select(index => (groups[index].Max(block => block.Right) + groups[index + 1].Min(block => block.Left)) / 2).ToArray();
            var sizes = prose.Select(block => block.Line!.FontSizePoints).OrderBy(value => value).ToArray();
            // Upper median: sizes 9, 10, 10, 12 take index 2, giving 10.
            var bodySize = sizes[sizes.Length / 2];
            var bottom = prose.Where(block => block.Line!.FontSizePoints >= bodySize * .85).Min(block => block.Bottom);
            var ordered = new List<Block>();
            var columns = new List<Block>[] { [], [], [] };
            void FlushColumns()
            {
                foreach (var column in columns)
                {
                    ordered.AddRange(column);
                    column.Clear();
                }
            }
            // Column blocks are buffered and written column 0, then 1, then 2 whenever a
            // full-width block appears, so each section reads column by column.
            foreach (var block in blocks.OrderByDescending(block => block.Top).ThenBy(block => block.Left))
            {
                var spansGutter = gutters.Any(gutter => block.Left < gutter && block.Right > gutter);
                // Title, banner, page furniture and footers are whole-page content.
                if (spansGutter || (block.Top < bottom && block.Line?.FontSizePoints < bodySize * .85))
                {
                    FlushColumns();
                    ordered.Add(block);
                }
                else columns[block.Right <= gutters[0] ? 0 : block.Left >= gutters[1] ? 2 : 1].Add(block);
            }
            FlushColumns();
            return ordered;
        }

        var middle = pageWidth / 2;
        var raw = blocks.OrderByDescending(block => block.Top).ThenBy(block => block.Left).ToArray();
        var result = new List<Block>();
        var band = new List<Block>();
        void FlushBand()
        {
            var left = band.Where(block => block.Right <= middle - 10).ToArray();
            var right = band.Where(block => block.Left >= middle + 10).ToArray();
            // A band is read left side then right side only when each side holds two or more text
            // lines; otherwise it keeps top-down order.
            if (left.Count(block => block.Line is not null) >= 2 && right.Count(block => block.Line is not null) >= 2)
            { result.AddRange(left); result.AddRange(right); }
            else result.AddRange(band);
            band.Clear();
        }
        foreach (var block in raw)
        {
            if (block.Right > middle - 10 && block.Left < middle + 10) { FlushBand(); result.Add(block); }
            else band.Add(block);
        }
        FlushBand();
        return result;
    }
}
