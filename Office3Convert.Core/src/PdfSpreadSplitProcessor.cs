/*
 * Splits one PDF into several files, ending each part after a fixed page count, before the next
 * top-level bookmark's page, or at the largest size under a byte target. Split walks the source
 * from page 0, asks Build for each candidate part's bytes, writes the chosen bytes to disk and
 * continues from the part's exclusive end, so the parts cover every page once and in order.
 */
namespace Office3Convert.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

public sealed record PdfSpreadSplitPage(
    int OutputPage,
    int SourcePage,
    string Side,
    double Left,
    double Right,
    double Width,
    double Height,
    int Rotation);

public static class PdfSplitProcessor
{
    public static IReadOnlyList<string> Split(string input, string outputDirectory, string? password, PdfSplitOptions? options, Action<string> log, CancellationToken cancellationToken)
    {
        options ??= new PdfSplitOptions();
        PdfSplitPolicy.Validate(options);
        using var source = string.IsNullOrEmpty(password) ? PdfReader.Open(input, PdfDocumentOpenMode.Import) : PdfReader.Open(input, password, PdfDocumentOpenMode.Import);
        if (source.PageCount == 0) throw new InvalidDataException("Cannot split a PDF with no pages.");
        var boundaries = options.Mode == PdfSplitMode.Bookmark ? BookmarkStarts(source) : null;
        Directory.CreateDirectory(outputDirectory);
        var outputs = new List<string>();
        var start = 0;
        while (start < source.PageCount)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int endExclusive; byte[] bytes;
            if (options.Mode == PdfSplitMode.Size)
            {
                endExclusive = start + 1; bytes = Build(source, start, endExclusive, cancellationToken);
                // A single page above the target throws, since no part could hold it. Otherwise
                // the part grows one page at a time, rebuilding the whole range at each step, and
                // stops before the first size above the target. With a 100 KB target, if pages 1-3
                // come to 90 KB and pages 1-4 to 120 KB, the part is pages 1-3 and the next part
                // starts at page 4.
                if (bytes.Length > options.TargetBytes) throw new InvalidDataException($"Page {start + 1} requires {bytes.Length} bytes, exceeding target {options.TargetBytes}; no complete split can satisfy this limit.");
                while (endExclusive < source.PageCount) { cancellationToken.ThrowIfCancellationRequested(); var extended = Build(source, start, endExclusive + 1, cancellationToken); if (extended.Length > options.TargetBytes) break; bytes = extended; endExclusive++; }
            }
            else
            {
                // The part ends at the first sorted bookmark start above start. FirstOrDefault
                // yields 0 when none remains, and 0 is never above start, so 0 is read as the end
                // of the document. For example, starts 0, 3 and 7 on 10 pages give parts 0-3, 3-7
                // and 7-10.
                endExclusive = boundaries is null
                    ? Math.Min(source.PageCount, start + options.PagesPerPart)
                    : boundaries.FirstOrDefault(value => value > start);
                if (boundaries is not null && endExclusive == 0) endExclusive = source.PageCount;
                bytes = Build(source, start, endExclusive, cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The exclusive zero-based end equals the inclusive one-based last page, so a part
            // holding indexes 0-2 is named part_0001_pages_0001-0003.pdf.
            var name = options.Mode == PdfSplitMode.PerPage && options.PagesPerPart == 1 ? $"page_{start + 1:0000}.pdf" : $"part_{outputs.Count + 1:0000}_pages_{start + 1:0000}-{endExclusive:0000}.pdf";
            var output = Path.Combine(outputDirectory, name); File.WriteAllBytes(output, bytes); outputs.Add(output);
            log($"Split pages {start + 1}-{endExclusive}/{source.PageCount}: {bytes.LongLength} bytes.");
            ConversionProgressContext.Report("Building", endExclusive, source.PageCount, endExclusive);
            start = endExclusive;
        }
        return outputs;
    }
    /// <summary>
    /// Each call creates and serializes a new document holding pages start to end - 1, so the byte
    /// length is the size of that part as it is written.
    /// </summary>
    private static byte[] Build(PdfDocument source, int start, int end, CancellationToken cancellationToken)
    {
        using var part = new PdfDocument();
        for (var index = start; index < end; index++) { cancellationToken.ThrowIfCancellationRequested(); part.AddPage(source.Pages[index]); }
        using var stream = new MemoryStream(); part.Save(stream, closeStream: false); return stream.ToArray();
    }
    /// <summary>
    /// Only top-level outlines are used, and each is matched to a page by comparing the object IDs
    /// of the page references. Index 0 is always included, so the first part starts at the
    /// beginning of the document, and repeated targets collapse in the set. A bookmark that matches
    /// no page aborts the whole split.
    /// </summary>
    private static int[] BookmarkStarts(PdfDocument source)
    {
        if (source.Outlines.Count == 0) throw new InvalidDataException("PDF has no top-level bookmarks; select a different split rule.");
        var starts = new SortedSet<int> { 0 };
        foreach (PdfOutline outline in source.Outlines)
        {
            var destination = outline.DestinationPage;
            var index = -1;
            if (destination is not null)
            {
                for (var pageIndex = 0; pageIndex < source.PageCount; pageIndex++) if (source.Pages[pageIndex].Reference?.ObjectID == destination.Reference?.ObjectID) { index = pageIndex; break; }
            }
            if (index < 0) throw new NotSupportedException("A top-level bookmark has no resolvable local page destination; no split was produced.");
            starts.Add(index);
        }
        return starts.ToArray();
    }
}
