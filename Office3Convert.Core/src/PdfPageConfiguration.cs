/*
 * Reads a comma-separated page plan, optionally prefixed with a SHA-256 of the source file, into
 * an ordered list of output pages with added rotations and blank pages. Write opens the source,
 * checks that hash when present, builds a new PDF page by page and then remaps bookmarks and page
 * labels onto the new order. A separate parser turns range text such as "1-3,end" into zero-based
 * page indexes, and two records describe a poster tiling plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;
public static class PdfPageOrganization
{
    public static IReadOnlyList<PdfOrganizedPage> Parse(string plan, int pageCount)
    {
        // Rejects blank or oversized plans and source page counts outside 1 to 10000 before any
        // parsing.
        if (string.IsNullOrWhiteSpace(plan) || plan.Length > 1_000_000 || pageCount is < 1 or > 10_000) throw new ArgumentException(UiText.T("PDF页面计划不能为空、超过限制或源页数无效。"));
        // Strips the optional hash binding; Parse discards the hash, and only Write checks it.
        plan = Unbind(plan, out _);
        List<PdfOrganizedPage> pages = [];
        HashSet<int> usedPages = [];
        string[] items = plan.Split(',');
        for (int index = 0; index < items.Length; index++)
        {
            string item = items[index].Trim();
            // pad-even must be the last item of a non-empty plan and adds at most one blank page,
            // so 3 pages become 4 while 4 stay 4.
            if (PdfBlankPageNode.TryParse(item, "pad-even", out var padding)) { if (index != items.Length - 1 || pages.Count == 0) throw new ArgumentException(UiText.T("pad-even只能在非空页面计划末尾使用。")); if (pages.Count % 2 != 0) pages.Add(new(0, 0) { Blank = padding }); if (pages.Count > 10_000) throw new ArgumentException(UiText.T("输出页面最多10000页。")); continue; }
            var parts = item.Split('@');
            bool blank = PdfBlankPageNode.TryParse(parts[0], "blank", out var size);
            int source = 0;
            // An item is either a blank node or a source number in 1..pageCount, with at most one
            // "@rotation" suffix; NumberStyles.None rejects signs, so "5@90" gives page 5 turned
            // 90 degrees.
            if (parts.Length > 2 || !blank && (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out source) || source is < 1 || source > pageCount)) throw new ArgumentException(UiText.T("PDF页面计划包含非法或超出范围的源页。"));
            int rotation = 0;
            if (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out rotation) || rotation is not 0 and not 90 and not 180 and not 270)) throw new ArgumentException(UiText.T("页面旋转只支持0、90、180、270度。"));
            // Each source page may appear only once, while blank pages may repeat.
            if (!blank && !usedPages.Add(source)) throw new ArgumentException(UiText.T("页面计划包含重复源页，请明确调整页序。"));
            pages.Add(new(source, rotation) { Blank = size });
            if (pages.Count > 10_000) throw new ArgumentException(UiText.T("输出页面最多10000页。"));
        }
        return pages;
    }
    internal static string Unbind(string plan, out string? hash)
    {
        hash = null;
        if (!plan.StartsWith("sha256:", StringComparison.Ordinal)) return plan;
        // The prefix is "sha256:" plus 64 hex digits at positions 7 to 70, then '|' at 71, and at
        // least one plan character must follow.
        if (plan.Length <= 72 || plan[71] != '|' || plan[7..71].Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException(UiText.T("页面计划源绑定格式无效。"));
        hash = plan[7..71];
        return plan[72..];
    }
    public static void Write(string input, string output, string? plan, string? password, Action<string> log, CancellationToken cancellationToken)
    {
        using FileStream source = PdfBlankPageNode.OpenSource(input);
        using PdfDocument document = PdfReader.Open(source, password ?? "", PdfDocumentOpenMode.Import);
        // The hash is checked against the input file before the plan is parsed, and Parse then
        // unbinds the plan again.
        Unbind(plan ?? "", out string? expectedHash);
        // The file's hash is compared ignoring case, so upper- and lower-case hex digits both
        // match.
        if (expectedHash is not null && !ConversionInputFingerprint.Capture(input).Sha256.Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("确认删除计划的源PDF已变化，请重新复核。"));
        var organized = Parse(plan!, document.PageCount);
        var bookmarkOptions = PdfBookmarkProcessor.Read(document, cancellationToken);
        using PdfDocument result = new();
        foreach (var item in organized)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For an imported page, the plan's rotation is added to the page's own rotation and
            // folded into 0..359, so 270 plus 180 gives 90.
            if (item.Blank is { } blank) {PdfBlankPageNode.Add(result, blank, item.RotationDegrees); log("Inserted explicit blank page.");}
            else {var page = result.AddPage(document.Pages[item.SourcePage - 1]); page.Rotate = ((page.Rotate + item.RotationDegrees) % 360 + 360) % 360; log($"Organized source page {item.SourcePage}, rotation +{item.RotationDegrees}.");}
            // Blank pages report source page 0.
            ConversionProgressContext.Report("Building", result.PageCount, organized.Count, item.SourcePage);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Bookmarks are remapped through a dictionary from each source page to its 1-based output
        // position, with blank pages left out; the key set has no duplicates because Parse rejects
        // repeated source pages.
        PdfBookmarkProcessor.Apply(result, PdfBookmarkProcessor.Remap(bookmarkOptions, organized.Select((item, index) => (item.SourcePage, Output: index + 1, item.IsBlank)).Where(item => !item.IsBlank).ToDictionary(item => item.SourcePage, item => item.Output)), cancellationToken);
        // Blank pages appear in this array as index -1, since their source page is 0.
        PdfPageLabelProcessor.CopyMapped(document, result, organized.Select(item => item.SourcePage - 1).ToArray(), cancellationToken);
        using FileStream file = File.Create(output);
        result.Save(file, false);
    }
}
public static class PdfPageRangeParser
{
    public static IReadOnlyList<int> ParsePageIndexes(string pageRange, int pageCount)
    {
        if (pageCount <= 0) throw new InvalidOperationException("PDF has no pages.");
        var parsedPages = new List<int>();
        // Commas and semicolons both separate tokens, and empty tokens are dropped; unlike Parse,
        // repeated pages are kept.
        foreach (var token in pageRange.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries).Select(token => token.Trim()).ToArray())
        {
            // A leading dash leaves an empty start token, so "-3" is rejected as invalid.
            int dashIndex = token.IndexOf('-');
            if (dashIndex < 0)
            {
                parsedPages.Add(ParsePageToken(token, pageCount) - 1);
            }
            else
            {
                int start = ParsePageToken(token[..dashIndex], pageCount);
                int end = ParsePageToken(token[(dashIndex + 1)..], pageCount);
                // Descending ranges are allowed, so "5-3" yields indexes 4, 3 and 2.
                int step = start <= end ? 1 : -1;
                for (int page = start; page != end + step; page += step)
                    parsedPages.Add(page - 1);
            }
        }
        // Text made up only of separators selects nothing and is rejected here.
        if (parsedPages.Count == 0) throw new InvalidOperationException("Page range did not select any pages.");
        return parsedPages;
    }

    public static IReadOnlyList<int> AllPageIndexes(int pageCount)
    {
        if (pageCount <= 0) throw new InvalidOperationException("PDF has no pages.");
        return Enumerable.Range(0, pageCount).ToArray();
    }
    private static int ParsePageToken(string token, int pageCount)
    {
        token = token.Trim();
        // "end" matches in any letter case and stands for the last page.
        if (token.Equals("end", StringComparison.OrdinalIgnoreCase)) return pageCount;
        if (!int.TryParse(token, out int page)) throw new InvalidOperationException("Invalid page token: " + token);
        if (page < 1 || page > pageCount) throw new InvalidOperationException($"Page {page} is outside the valid range 1-{pageCount}.");
        return page;
    }
}
public sealed record PdfPosterTile(int OutputPage, int SourcePage, int Row, int Column, double Left, double Bottom, double Right, double Top, double SourceWidth, double SourceHeight, double Scale, double OffsetX, double OffsetY, double DrawWidth, double DrawHeight);
public sealed record PdfPosterPlan(string SourceSha256, int OriginalPageCount, int SelectedPageCount, double PaperWidth, double PaperHeight, IReadOnlyList<PdfPosterTile> Tiles);
