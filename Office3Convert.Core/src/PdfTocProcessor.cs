/*
 * Builds clickable contents pages and inserts them in front of a PDF's existing pages. Validate
 * and ValidateRequest check options before any work. Write reads the source bookmarks and page
 * labels, lays out wrapped entry rows with Wrap, inserts blank pages at the front, draws the rows
 * and links onto them, relabels the pages and saves. It then reopens the saved file and throws
 * unless every original bookmark and label has moved by exactly the number of inserted pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Office3Convert.Contracts;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;

public static class PdfTocProcessor
{
    /// <summary>
    /// Point values shared by layout and drawing. RowHeight is the vertical step for each wrapped
    /// row.
    /// </summary>
    private const double Margin = 42, RowHeight = 19, PageWidth = 595.276, PageHeight = 841.89;

    /// <summary>
    /// Throws ArgumentException for a blank title, a title over 80 characters or with control
    /// characters, or a hash that is not 64 hex digits. It also throws when the entry mode
    /// conflicts: source-bookmark mode needs an empty list and explicit mode a non-empty one.
    /// pageCount is passed on to PdfBookmarkPolicy.Validate.
    /// </summary>
    public static void Validate(PdfTocOptions options, int? pageCount = null)
    {
        if (options.Title is null || string.IsNullOrWhiteSpace(options.Title) || options.Title.Length > 80 ||
            options.Title.Any(char.IsControl) ||
            (options.SourceSha256 is { } hash && (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)))) ||
            options.Entries is null ||
            (options.UseSourceBookmarks ? options.Entries.Count != 0 : options.Entries.Count == 0))
        {
            throw new ArgumentException(UiText.T("目录标题、来源绑定或条目模式无效；原书签模式不能同时指定条目。"));
        }

        PdfBookmarkPolicy.Validate(new PdfBookmarkOptions { Entries = options.Entries }, pageCount);
        // CR and LF are allowed in entry titles because Wrap splits on them. Lengths are summed as
        // long so the total cannot overflow int.
        if (options.Entries.Sum(entry => (long)entry.Title.Length) > 2_000_000 ||
            options.Entries.Any(entry => entry.Title.Any(c => char.IsControl(c) && c is not '\n' and not '\r')))
        {
            throw new ArgumentException(UiText.T("目录标题文字超过200万字符或含不支持的控制字符。"));
        }
    }

    /// <summary>
    /// Requests for other operations must not carry contents options. A contents request with no
    /// options is validated against a default-constructed object.
    /// </summary>
    public static void ValidateRequest(ConversionRequest request)
    {
        if (request.Operation != ConversionOperation.CreatePdfTableOfContents)
        {
            if (request.PdfTocOptions is not null)
            {
                throw new ArgumentException(UiText.T("目录选项只用于PDF目录页生成。"));
            }
            return;
        }

        Validate(request.PdfTocOptions ?? new PdfTocOptions());
        // Page ranges are refused because entry pages refer to source physical pages before
        // insertion.
        if (!string.IsNullOrWhiteSpace(request.PageRange))
        {
            throw new ArgumentException(UiText.T("目录生成处理整份PDF；条目中的页号为插入前源物理页。"));
        }
        // A bound hash identifies a single file, so more than one input is refused.
        if (request.PdfTocOptions?.SourceSha256 is not null && request.InputFiles.Count > 1)
        {
            throw new ArgumentException(UiText.T("绑定源指纹的目录任务只对应一份PDF。"));
        }
    }

    public static void Write(string input, string output, PdfTocOptions options, string? password, Action<string> log, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Validate(options);
        using var stream = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 256L * 1024 * 1024) throw new InvalidDataException(UiText.T("目录源PDF最多256MiB。"));
        // The hash is compared case-insensitively against a fresh fingerprint of the input path.
        if (options.SourceSha256 is not null &&
            !options.SourceSha256.Equals(ConversionInputFingerprint.Capture(input).Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(UiText.T("目录条目绑定的源PDF已变化。"));
        }

        var inspection = PdfBookmarkProcessor.Inspect(input, password, token);
        if (inspection.HasUnsupportedTargets)
        {
            throw new NotSupportedException(UiText.T("源书签含不支持的目标，未猜测跳转或改写原目标。"));
        }
        var sourcePlan = inspection.ToEditablePlan();
        var entries = options.UseSourceBookmarks ? sourcePlan.Entries : options.Entries;
        if (entries.Count == 0) throw new ArgumentException(UiText.T("源PDF没有可用书签，请明确填写目录条目。"));
        // UseSourceBookmarks is forced off so that entries taken from the outline must also be
        // non-empty and fit inspection.PageCount.
        Validate(new PdfTocOptions { UseSourceBookmarks = false, Title = options.Title, Entries = entries }, inspection.PageCount);
        using var source = PdfReader.Open(stream, password ?? "", PdfDocumentOpenMode.Modify);
        int sourcePages = source.PageCount;
        // Labels are captured before insertion so they can be compared with the saved output.
        var sourceLabels = PdfPageLabelProcessor.Preview(PdfPageLabelProcessor.Read(source, token), sourcePages);
        Office3PdfFontResolver.EnsureInitialized();
        var bodyFont = new XFont("Office3ConvertWatermark", 12);
        var titleFont = new XFont("Office3ConvertWatermark", 20);
        using var measure = XGraphics.CreateMeasureContext(new XSize(PageWidth, PageHeight), XGraphicsUnit.Point, XPageDirection.Downwards);
        string[] titleLines = Wrap(options.Title, PageWidth - Margin * 2, titleFont, measure, token).ToArray();
        // Y where entry rows start on every contents page. With one title line, 42 + 26 + 28 = 96.
        double top = Margin + titleLines.Length * 26 + 28;
        double y = top;
        var lines = new List<Line>();
        int tocPages = 0;
        foreach (var entry in entries)
        {
            bool first = true;
            // Each depth level narrows the wrap width by 10 and indents the row by 10. At depth 2:
            // 595.276 - 84 - 20 - 58 = 433.276.
            foreach (var part in Wrap(entry.Title, PageWidth - Margin * 2 - entry.Depth * 10 - 58, bodyFont, measure, token))
            {
                // A row that would pass PageHeight - 42 moves to the next contents page at top.
                // With one title line and no entry gaps, 37 rows fit on a page.
                if (y + RowHeight > PageHeight - 42) { tocPages++; y = top; }
                // tocPages is zero-based here, so the check stops at the 501st page.
                if (tocPages >= 500) throw new InvalidDataException(UiText.T("目录超过500页，未生成输出。"));
                lines.Add(new(tocPages, y, part, entry.Depth, entry.Page, first));
                y += RowHeight;
                first = false;
            }
            y += 4;
        }
        // tocPages is the last zero-based contents page index, so the page count is one more.
        int inserted = tocPages + 1;
        if (sourcePages + inserted > 10000) throw new InvalidDataException(UiText.T("插入目录后最多10000物理页。"));
        for (int i = 0; i < inserted; i++)
        {
            token.ThrowIfCancellationRequested();
            // Inserting at 0, 1, 2… keeps the new pages in order and pushes every source page back
            // by inserted.
            source.InsertPage(i).Size = PdfSharp.PageSize.A4;
        }
        for (int index = 0; index < inserted; index++)
        {
            token.ThrowIfCancellationRequested();
            var page = source.Pages[index];
            using var graphics = XGraphics.FromPdfPage(page);
            for (int i = 0; i < titleLines.Length; i++)
                graphics.DrawString(titleLines[i], titleFont, XBrushes.Black, new XPoint(Margin, 62 + i * 26));
            graphics.DrawString("物理页", bodyFont, XBrushes.Black, new XPoint(PageWidth - Margin * 2 - 6, top - 10));
            foreach (var line in lines.Where(line => line.TocPage == index))
            {
                token.ThrowIfCancellationRequested();
                double x = Margin + line.Depth * 10;
                if (line.Text.Length > 0) graphics.DrawString(line.Text, bodyFont, XBrushes.Black, new XPoint(x, line.Y + 13));
                // Entry pages are shifted past the contents pages. For example, page 3 with 2
                // inserted pages links to 5.
                int targetPage = line.SourcePage + inserted;
                // The number is drawn only on an entry's first wrapped row, but every row gets a
                // link.
                if (line.FirstLine) graphics.DrawString(targetPage.ToString(System.Globalization.CultureInfo.InvariantCulture), bodyFont, XBrushes.Black, new XPoint(PageWidth - Margin * 2, line.Y + 13));
                // PDF rectangles are measured from the bottom, so the row's top-down Y is flipped.
                // The link spans from the indent to the right margin.
                page.AddDocumentLink(new PdfRectangle(new XRect(x, page.Height.Point - line.Y - RowHeight, PageWidth - Margin - x, RowHeight)), targetPage);
            }
        }
        // Contents pages get the prefixed labels -1, -2 and so on. Source labels keep their text
        // and move by inserted.
        var ranges = Enumerable.Range(1, inserted).Select(page => new PdfPageLabelRange(page, PdfPageLabelStyle.None, "目录-" + page, 1))
            .Concat(sourceLabels.Select(label => new PdfPageLabelRange(label.PhysicalPage + inserted, PdfPageLabelStyle.None, label.LogicalLabel, 1))).ToArray();
        PdfPageLabelProcessor.Apply(source, new PdfPageLabelOptions { Ranges = ranges });
        token.ThrowIfCancellationRequested();
        using (var saved = File.Create(output)) source.Save(saved);
        token.ThrowIfCancellationRequested();
        // The saved outline must equal the source outline with each page shifted by inserted,
        // otherwise the output is rejected.
        var bookmarks = PdfBookmarkProcessor.Inspect(output, password, token).ToEditablePlan().Entries.ToArray();
        if (!bookmarks.SequenceEqual(sourcePlan.Entries.Select(entry => entry with { Page = entry.Page + inserted })))
            throw new InvalidDataException(UiText.T("插页后原书签目标不匹配，未交付输出。"));
        // After skipping the contents pages, the remaining labels must match the originals in
        // order.
        var labels = PdfPageLabelProcessor.Read(output, password, token).Pages.Skip(inserted).Select(label => label.LogicalLabel).ToArray();
        if (!labels.SequenceEqual(sourceLabels.Select(label => label.LogicalLabel)))
            throw new InvalidDataException(UiText.T("插页后原逻辑标签不匹配。"));
        log($"Inserted {inserted} clickable contents page(s) for {entries.Count} entries; retained {sourcePages} source pages.");
    }

    /// <summary>
    /// Splits on any line ending, and an empty paragraph yields one empty row. Each row is found by
    /// binary search for the most whole text elements whose measured width fits, ignoring word
    /// boundaries. A single element wider than the limit throws instead of being cut.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, double width, XFont font, XGraphics measure, CancellationToken token)
    {
        foreach (string paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            int[] positions = StringInfo.ParseCombiningCharacters(paragraph);
            int cursor = 0; if (positions.Length == 0) { yield return ""; continue; }
            while (cursor < positions.Length)
            {
                token.ThrowIfCancellationRequested();
                int low = 1, high = positions.Length - cursor, best = 0;
                // Covers count text elements from cursor. The last element runs to the end of the
                // paragraph.
                string Cluster(int count) => paragraph.Substring(positions[cursor], (cursor + count < positions.Length ? positions[cursor + count] : paragraph.Length) - positions[cursor]);
                while (low <= high)
                {
                    int count = low + (high - low) / 2;
                    if (measure.MeasureString(Cluster(count), font).Width <= width) { best = count; low = count + 1; } else high = count - 1;
                }
                if (best == 0) throw new InvalidDataException(UiText.T("目录包含无法容纳的文字单元，未截断标题。"));
                yield return Cluster(best);
                cursor += best;
            }
        }
    }

    /// <summary>
    /// One drawn row. FirstLine marks the row that carries the page number.
    /// </summary>
    private sealed record Line(int TocPage, double Y, string Text, int Depth, int SourcePage, bool FirstLine);
}
