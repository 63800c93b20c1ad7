using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Content;

namespace Office3Convert.Core;

/// <summary>
/// Finds upright vertical writing (one glyph per line, stacked top to bottom) among a page's
/// letters. Columns of three or more stacked glyphs that have no horizontal neighbour are taken as
/// vertical text; two-glyph stacks are only counted as uncertain and left to line grouping.
/// </summary>
internal static class PdfVerticalTextAnalyzer
{
    public static PdfVerticalAnalysis Analyze(IReadOnlyList<Letter> letters)
    {
        var glyphs = letters.Where(letter => !string.IsNullOrWhiteSpace(letter.Value)).Select(letter => new Glyph(letter))
            .OrderBy(glyph => glyph.CenterY).ToArray();
        var isolated = Enumerable.Range(0, glyphs.Length).Where(index => !HasHorizontalNeighbour(glyphs, index))
            .Select(index => glyphs[index]).OrderByDescending(glyph => glyph.CenterY).ToArray();
        var runs = new List<List<Glyph>>();
        foreach (var glyph in isolated)
        {
            // A glyph continues a run when it sits under the run's last glyph, centred on the same
            // x and no more than 0.8 of its size below.
            var run = runs.FirstOrDefault(candidate =>
            {
                var last = candidate[^1];
                var gap = last.Bottom - glyph.Top;
                return Math.Abs(last.CenterX - glyph.CenterX) <= 0.35 * Math.Max(last.Size, glyph.Size) && gap >= -0.3 * glyph.Size && gap <= 0.8 * glyph.Size;
            });
            if (run is null) runs.Add(run = []);
            run.Add(glyph);
        }
        var columns = runs.Where(run => run.Count >= 3).ToArray();
        var uncertain = runs.Count(run => run.Count == 2);
        var consumed = new HashSet<Letter>(columns.SelectMany(run => run.Select(glyph => glyph.Letter)));
        // Neighbouring columns that overlap vertically form one region, read right to left.
        var regions = new List<List<List<Glyph>>>();
        foreach (var column in columns.OrderByDescending(run => run.Max(glyph => glyph.Right)))
        {
            var size = column.Max(glyph => glyph.Size);
            var region = regions.FirstOrDefault(candidate => candidate.Any(other =>
                other.Min(glyph => glyph.Left) - column.Max(glyph => glyph.Right) <= 1.5 * size &&
                column.Min(glyph => glyph.Left) - other.Max(glyph => glyph.Right) <= 1.5 * size &&
                Math.Min(other.Max(glyph => glyph.Top), column.Max(glyph => glyph.Top)) > Math.Max(other.Min(glyph => glyph.Bottom), column.Min(glyph => glyph.Bottom))));
            if (region is null) regions.Add(region = []);
            region.Add(column);
        }
        return new PdfVerticalAnalysis(regions.Select(region =>
        {
            var lines = region.OrderByDescending(column => column.Max(glyph => glyph.Right))
                .Select(column => PdfDocxLayoutAnalyzer.BuildVerticalColumn(column.Select(glyph => glyph.Letter).ToArray())).ToArray();
            return new PdfDocxVerticalRegion(lines.Min(line => line.Left), lines.Min(line => line.Bottom), lines.Max(line => line.Right), lines.Max(line => line.Top), lines);
        }).ToArray(), consumed, uncertain);
    }

    /// <summary>
    /// Another glyph on the same line within half a glyph to the left or right. The glyphs are
    /// sorted by centre height, so only the neighbours within the line tolerance are scanned.
    /// </summary>
    private static bool HasHorizontalNeighbour(Glyph[] glyphs, int index)
    {
        var glyph = glyphs[index];
        bool Beside(Glyph other) => Math.Max(other.Left - glyph.Right, glyph.Left - other.Right) <= 0.5 * glyph.Size;
        for (var other = index - 1; other >= 0 && glyph.CenterY - glyphs[other].CenterY <= 0.3 * glyph.Size; other--)
            if (Beside(glyphs[other])) return true;
        for (var other = index + 1; other < glyphs.Length && glyphs[other].CenterY - glyph.CenterY <= 0.3 * glyph.Size; other++)
            if (Beside(glyphs[other])) return true;
        return false;
    }

    private sealed class Glyph
    {
        public Glyph(Letter letter)
        {
            Letter = letter;
            var box = letter.BoundingBox;
            Left = box.Left; Right = box.Right; Bottom = box.Bottom; Top = box.Top;
            Size = Math.Max(1, Math.Max(Right - Left, Top - Bottom));
        }

        public Letter Letter { get; }
        public double Left { get; }
        public double Right { get; }
        public double Bottom { get; }
        public double Top { get; }
        public double Size { get; }
        public double CenterX => (Left + Right) / 2;
        public double CenterY => (Bottom + Top) / 2;
    }
}
