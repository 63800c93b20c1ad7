/*
 * Parses a comma-separated page plan into a list of composed pages, then builds one output PDF
 * from 1 to 100 source PDFs. Parse checks each token ("input:page", an optional "@rotation", blank
 * nodes and a trailing pad-even) against the source page counts, unless the duplex parser accepts
 * the whole plan first. Write opens every source in import mode and calls Parse with their page
 * counts. It then copies or inserts each planned page in order and remaps each source's bookmarks
 * onto the output. When the plan has blank pages it also rewrites the page labels, and it disposes
 * the sources and their streams in finally.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfPig = UglyToad.PdfPig.PdfDocument;
using PdfPigLetter = UglyToad.PdfPig.Content.Letter;
using PdfPigPage = UglyToad.PdfPig.Content.Page;
using PdfPigRectangle = UglyToad.PdfPig.Core.PdfRectangle;
using PdfSharp.Fonts;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace Office3Convert.Core;

/// <summary>
/// InputIndex and SourcePage are 1-based; blank entries use 0 for both and carry their size in
/// Blank instead.
/// </summary>
public sealed record PdfComposedPage(int InputIndex, int SourcePage, int RotationDegrees)
{
    public PdfBlankPageSize? Blank { get; init; }
    public bool IsBlank => Blank is not null;
}

public static class PdfPageComposition
{
    public static IReadOnlyList<PdfComposedPage> Parse(
        string plan,
        IReadOnlyList<int> pageCounts)
    {
        // Limits are checked before any parsing: at most 1,000,000 plan characters, 1–100 inputs,
        // and 1–10000 pages per input.
        if (string.IsNullOrWhiteSpace(plan) || plan.Length > 1_000_000 ||
            pageCounts.Count < 1 || pageCounts.Count > 100 ||
            pageCounts.Any(count => count < 1 || count > 10000))
        {
            throw new ArgumentException(UiText.T("跨PDF页计划不能为空或过长，例如1:2@90,2:1。"));
        }
        // An accepted duplex plan is returned as is, so the token rules and the 10000-page cap
        // below do not apply to it.
        if (PdfDuplexInterleave.TryParse(plan, pageCounts, out var duplex))
        {
            return duplex;
        }
        var pages = new List<PdfComposedPage>();
        var tokens = plan.Split(',');
        for (var tokenIndex = 0; tokenIndex < tokens.Length; tokenIndex++)
        {
            var token = tokens[tokenIndex].Trim();
            // pad-even must be the last token and follow at least one page; it adds a blank only
            // on an odd count, so 3 pages become 4 and 4 stay 4.
            if (PdfBlankPageNode.TryParse(token, "pad-even", out var evenBlank))
            {
                if (tokenIndex != tokens.Length - 1 || pages.Count == 0)
                {
                    throw new ArgumentException(UiText.T("pad-even只能在非空页面计划末尾使用。"));
                }
                if (pages.Count % 2 != 0)
                {
                    pages.Add(new PdfComposedPage(0, 0, 0) { Blank = evenBlank });
                }
                if (pages.Count > 10000)
                {
                    throw new ArgumentException(UiText.T("输出页面最多10000页。"));
                }
                continue;
            }
            // For "2:5@90" this gives input 2, page 5 and rotation 90; a token with more than one
            // '@' is rejected, and blank tokens skip the input and page checks, leaving both at 0.
            var parts = token.Split('@');
            var isBlank = PdfBlankPageNode.TryParse(parts[0], "blank", out var blankSize);
            var source = parts[0].Split(':');
            var input = 0;
            var page = 0;
            // NumberStyles.None rejects signs and inner spaces, so "+1" or "1: 2" fail even though
            // the whole token was trimmed.
            if (parts.Length > 2 || (!isBlank && (source.Length != 2 ||
                !int.TryParse(source[0], NumberStyles.None,
                    CultureInfo.InvariantCulture, out input) ||
                input is < 1 || input > pageCounts.Count ||
                !int.TryParse(source[1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out page) ||
                page is < 1 || page > pageCounts[input - 1])))
            {
                throw new ArgumentException(UiText.T("跨PDF页计划包含非法文件编号或超出范围的源页。"));
            }
            var rotation = 0;
            // A token without '@' keeps rotation 0.
            if (parts.Length == 2 &&
                (!int.TryParse(parts[1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out rotation) ||
                rotation is not (0 or 90 or 180 or 270)))
            {
                throw new ArgumentException(UiText.T("页面旋转只支持0、90、180、270度。"));
            }
            pages.Add(new PdfComposedPage(input, page, rotation) { Blank = blankSize });
            if (pages.Count > 10000)
            {
                throw new ArgumentException(UiText.T("输出页面最多10000页。"));
            }
        }
        return pages;
    }

    public static void Write(
        IReadOnlyList<string> inputs,
        string output,
        string plan,
        string? password,
        Action<string> log,
        CancellationToken token)
    {
        // Both lists are filled as each input opens, so finally disposes whatever was opened even
        // when a later input fails.
        var sources = new List<PdfDocument>();
        var files = new List<FileStream>();
        try
        {
            if (inputs.Count is < 1 or > 100)
            {
                throw new ArgumentException(
                    UiText.T("跨文件编排须选择1～100份PDF。"));
            }
            foreach (var input in inputs)
            {
                token.ThrowIfCancellationRequested();
                var file = PdfBlankPageNode.OpenSource(input);
                files.Add(file);
                // The running total of opened stream lengths is checked after each open, so an
                // oversized set fails before the next PDF is parsed.
                if (files.Sum(file => file.Length) > 512L * 1024 * 1024)
                {
                    throw new InvalidDataException(
                        UiText.T("跨文件编排源总量最多512MiB。"));
                }
                // A null password is passed as an empty string; Import mode is what lets AddPage
                // copy these pages into the new document.
                sources.Add(PdfReader.Open(file, password ?? "",
                    PdfDocumentOpenMode.Import));
            }
            var pages = Parse(plan, sources.Select(source => source.PageCount)
                .ToArray());
            // A duplex plan needs exactly two distinct SHA-256 fingerprints, compared
            // case-insensitively, so passing the same file twice is rejected.
            if (PdfDuplexInterleave.IsPlan(plan) &&
                inputs.Select(input =>
                        ConversionInputFingerprint.Capture(input).Sha256)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2)
            {
                throw new ArgumentException(
                    UiText.T("正反面输入内容相同，不能作为两组交错；如确需重复请使用明确的普通页面编排。"));
            }
            // Bookmarks are read from every source up front, before any page is composed.
            var sourceBookmarks = sources.Select(source =>
                PdfBookmarkProcessor.Read(source, token)).ToArray();
            using var composed = new PdfDocument();
            foreach (var page in pages)
            {
                token.ThrowIfCancellationRequested();
                if (page.Blank is { } size)
                {
                    PdfBlankPageNode.Add(composed, size, page.RotationDegrees);
                    log("Inserted explicit blank page.");
                }
                else
                {
                    var added = composed.AddPage(
                        sources[page.InputIndex - 1].Pages[page.SourcePage - 1]);
                    // The sum is normalized into 0–359, e.g. an existing 270 plus 180 gives 450,
                    // which becomes 90.
                    added.Rotate = ((added.Rotate + page.RotationDegrees) % 360
                        + 360) % 360;
                    log($"Composed input {page.InputIndex}, page {page.SourcePage}, rotation +{page.RotationDegrees}.");
                }
                // For blank pages the reported source page is 0.
                ConversionProgressContext.Report("Building", composed.PageCount,
                    pages.Count, page.SourcePage);
            }
            token.ThrowIfCancellationRequested();
            for (var sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
            {
                // This maps each source page to its first output position, e.g. the plan
                // 1:3,1:1,1:3 gives {3→1, 1→2}, so a repeated page's bookmarks point at its first
                // copy.
                var mapping = pages
                    .Select((item, index) => new { Item = item, Output = index + 1 })
                    .Where(item => item.Item.InputIndex == sourceIndex + 1)
                    .GroupBy(item => item.Item.SourcePage)
                    .ToDictionary(group => group.Key, group => group.First().Output);
                PdfBookmarkProcessor.Apply(composed,
                    PdfBookmarkProcessor.Remap(sourceBookmarks[sourceIndex], mapping),
                    token);
            }
            // Labels are rewritten only when blanks exist; each output page gets its own one-page
            // range, with blanks labelled by a fixed prefix plus their output number and other
            // pages reusing their source's logical label.
            if (pages.Any(page => page.IsBlank))
            {
                var labels = sources
                    .Select(source => PdfPageLabelProcessor.Preview(
                        PdfPageLabelProcessor.Read(source, token), source.PageCount))
                    .ToArray();
                PdfPageLabelProcessor.Apply(composed, new PdfPageLabelOptions {
                    Ranges = pages.Select((page, index) => new PdfPageLabelRange(
                        index + 1, PdfPageLabelStyle.None,
                        page.IsBlank ? "空白-" + (index + 1)
                            : labels[page.InputIndex - 1][page.SourcePage - 1].LogicalLabel,
                        1)).ToArray()
                });
            }
            // The output file is created only after every step has succeeded, and File.Create
            // overwrites any existing file.
            using var final = File.Create(output);
            composed.Save(final);
        }
        finally
        {
            // Documents are disposed before the streams they were read from.
            foreach (var source in sources)
            {
                source.Dispose();
            }
            foreach (var file in files)
            {
                file.Dispose();
            }
        }
    }
}
