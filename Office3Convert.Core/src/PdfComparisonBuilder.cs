/*
 * Compares two PDFs page by page and writes the results into an output directory: per-page text
 * reports, rendered before and after images, red-marked difference images, a camelCase JSON report
 * and an HTML index. WriteAsync copies both inputs into a temporary directory, opens them with
 * PdfPig and walks the selected physical pages. For each page it compares extracted text and
 * positional word lists, then optionally calls the supplied renderer and compares the two bitmaps
 * pixel by pixel. Each page's PdfPageDifference is filled in step by step and then fed to
 * TextReport. The collected pages then feed the JSON and Html outputs.
 */
namespace Office3Convert.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Office3Convert.Contracts;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

public static class PdfComparisonBuilder
{
    public static async Task<PdfComparisonReport> WriteAsync(ConversionRequest request, string directory,
        Func<string, int, string, CancellationToken, Task<string>>? render, string? renderingIssue, Action<string> log, CancellationToken token)
    {
        if (request.InputFiles.Count != 2) throw new ArgumentException(UiText.T("PDF比较须恰好两份PDF，按队列顺序作为旧版和新版。"));
        Directory.CreateDirectory(directory);
        // Both inputs are copied into this private temporary directory, so PdfPig and the renderer
        // read the copies. The copies are removed when the using scope ends after the reports are
        // written.
        using var level = SecureTemporaryDirectory.Create("pdf-comparison");
        var files = new[] { level.GetPath("a.pdf"), level.GetPath("b.pdf") };
        for (var index = 0; index < 2; index++)
        {
            token.ThrowIfCancellationRequested();
            using var input = File.OpenRead(request.InputFiles[index]);
            using var output = File.Create(files[index]);
            await input.CopyToAsync(output, 81920, token).ConfigureAwait(false);
        }
        // The same password is tried on both documents, and the role label only marks which one
        // failed to open.
        using var before = Open(files[0], request.InputPassword, "旧版");
        using var after = Open(files[1], request.InputPassword, "新版");
        // Page selection spans the longer document, so pages that exist on only one side are still
        // compared.
        var count = Math.Max(before.NumberOfPages, after.NumberOfPages);
        var pages = string.IsNullOrWhiteSpace(request.PageRange)
            ? PdfPageRangeParser.AllPageIndexes(count)
            : PdfPageRangeParser.ParsePageIndexes(request.PageRange, count);
        // The 500 cap is checked against the parsed selection before duplicates are removed in the
        // loop below.
        if (pages.Count > 500) throw new ArgumentException(UiText.T("一次比较最多500个选页，请指定较小页范围。"));
        var items = new List<PdfPageDifference>();
        long extractedCharacters = 0;
        foreach (var index in pages.Distinct())
        {
            token.ThrowIfCancellationRequested();
            var pageNumber = index + 1;
            // A page number past a document's end yields null, which makes that side empty text
            // and forces TextChanged to true.
            var beforePage = pageNumber <= before.NumberOfPages ? ReadPage(before, pageNumber) : null;
            var afterPage = pageNumber <= after.NumberOfPages ? ReadPage(after, pageNumber) : null;
            var beforeText = beforePage?.Text ?? "";
            var afterText = afterPage?.Text ?? "";
            extractedCharacters += beforeText.Length + afterText.Length;
            // The 8,000,000-character budget is cumulative across every page and both documents,
            // not per page.
            if (extractedCharacters > 8000000) throw new InvalidDataException(UiText.T("比较文字总量过大，请指定较小页范围。"));
            var item = new PdfPageDifference { Page = pageNumber, BeforeExists = beforePage is not null, AfterExists = afterPage is not null, BeforeText = beforeText, AfterText = afterText, TextChanged = beforePage is null || afterPage is null || !string.Equals(beforeText, afterText, StringComparison.Ordinal) };
            // Word lists are materialised once per side; a missing page contributes an empty
            // array, so every word on the other side is reported.
            item.Words = WordChanges(beforePage?.GetWords().ToArray() ?? [], afterPage?.GetWords().ToArray() ?? []);
            if (render is null)
            {
                // Legacy callers without a renderer still keep the pdfPig word comparison;
                // they are told that no pixel verdict was produced.
                item.VisualIssue = renderingIssue ?? "页面渲染器不可用，未进行图像比较。";
            }
            else
            {
                try
                {
                    string? beforePath = null;
                    string? afterPath = null;
                    if (beforePage is not null)
                        beforePath = await render(files[0], pageNumber, Path.Combine(directory, "a" + pageNumber.ToString("D4")), token).ConfigureAwait(false);
                    if (afterPage is not null)
                        afterPath = await render(files[1], pageNumber, Path.Combine(directory, "b" + pageNumber.ToString("D4")), token).ConfigureAwait(false);
                    // Both bitmaps are decoded before anything is copied, so a decode or size
                    // failure skips the image copies and falls into the Unavailable branch.
                    var beforePixels = beforePath is null ? null : ReadPixels(beforePath);
                    var afterPixels = afterPath is null ? null : ReadPixels(afterPath);
                    if (beforePath is not null)
                    {
                        item.BeforeImage = $"before-{pageNumber:D4}.png";
                        File.Copy(beforePath, Path.Combine(directory, item.BeforeImage));
                    }
                    if (afterPath is not null)
                    {
                        item.AfterImage = $"after-{pageNumber:D4}.png";
                        File.Copy(afterPath, Path.Combine(directory, item.AfterImage));
                    }
                    ComparePixels(item, beforePixels, afterPixels, directory, token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    item.VisualStatus = "Unavailable";
                    item.VisualIssue = "图像比较未完成（" + exception.GetType().Name + "），不能据此判定页面相同。";
                }
            }
            // The per-page text report carries the final visual status of the page.
            File.WriteAllText(Path.Combine(directory, $"page-{pageNumber:D4}.txt"), TextReport(item), Encoding.UTF8);
            items.Add(item);
            log($"Compared physical page {pageNumber}: text changed={item.TextChanged}, visual={item.VisualStatus}.");
            // Progress reports the number of pages finished so far against the size of the parsed
            // selection.
            ConversionProgressContext.Report("Comparing", items.Count, pages.Count, pageNumber);
        }
        // RenderingIssue is kept at report level only when no renderer was supplied; renderer
        // failures are recorded per page instead.
        var report = new PdfComparisonReport { BeforeName = Path.GetFileName(request.InputFiles[0]), AfterName = Path.GetFileName(request.InputFiles[1]), BeforePages = before.NumberOfPages, AfterPages = after.NumberOfPages, Dpi = request.PdfImageDpi, RenderingIssue = render is null ? renderingIssue : null, Pages = items };
        token.ThrowIfCancellationRequested();
        // The final cancellation check comes before comparison.json and report.html are written.
        File.WriteAllText(Path.Combine(directory, "comparison.json"), JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase }), Encoding.UTF8);
        File.WriteAllText(Path.Combine(directory, "report.html"), Html(report), Encoding.UTF8);
        return report;
    }
    private static PdfDocument Open(string path, string? password, string role)
    {
        // Any parse failure is rewrapped with the role label and only the exception type name, so
        // the original message is not shown.
        try { return string.IsNullOrWhiteSpace(password) ? PdfDocument.Open(path) : PdfDocument.Open(path, new ParsingOptions { Password = password }); }
        catch (Exception exception) { throw new InvalidDataException(role + UiText.T("PDF读取失败（") + exception.GetType().Name + UiText.T("），请检查文件、密码或格式。")); }
    }
    // PdfPig can throw when a specific physical page is damaged. Report the page number
    // and the internal exception type only; extracted text is never written to the run log.
    private static Page ReadPage(PdfDocument document, int page)
    {
        try
        {
            return document.GetPage(page);
        }
        catch (Exception exception)
        {
            throw new InvalidDataException(UiText.F($"第{page}页读取失败（{exception.GetType().Name}），未将解析内容写入运行日志。"));
        }
    }
    /// <summary>
    /// Words are matched purely by index, so one inserted word early on makes every later position
    /// differ. Only the first 2000 positions are examined. For example, 3 words against 5 gives
    /// positions 3 and 4 with a null Before.
    /// </summary>
    private static IReadOnlyList<PdfWordDifference> WordChanges(Word[] before, Word[] after)
    {
        var result = new List<PdfWordDifference>();
        for (var index = 0; index < Math.Min(Math.Max(before.Length, after.Length), 2000); index++)
        {
            var left = index < before.Length ? before[index] : null;
            var right = index < after.Length ? after[index] : null;
            if (left?.Text != right?.Text) result.Add(new PdfWordDifference { Before = left?.Text, After = right?.Text, BeforeBounds = Bounds(left), AfterBounds = Bounds(right) });
        }
        return result;
    }
    /// <summary>
    /// Converts a PdfPig bounding box to left, bottom, right, top in PDF points; a null word gives
    /// null bounds, which TextReport prints as empty brackets.
    /// </summary>
    internal static PdfComparisonBounds? Bounds(Word? word) => word is null ? null : new(word.BoundingBox.Left, word.BoundingBox.Bottom, word.BoundingBox.Right, word.BoundingBox.Top);
    private sealed record Pixels(int Width, int Height, byte[] Data);
    /// <summary>
    /// Only the first frame is decoded. Every format is converted to Bgra32, so comparisons always
    /// work on four bytes per pixel.
    /// </summary>
    private static Pixels ReadPixels(string path)
    {
        using var file = File.OpenRead(path);
        var source = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // The 8,000,000-pixel cap is checked in long arithmetic first, so the checked int product
        // below cannot overflow.
        if ((long)source.PixelWidth * source.PixelHeight > 8000000)
            throw new InvalidDataException(UiText.T("图像尺寸过大，请降低DPI。"));
        var pixels = new byte[checked(source.PixelWidth * source.PixelHeight * 4)];
        new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, source.PixelWidth * 4, 0);
        return new(source.PixelWidth, source.PixelHeight, pixels);
    }
    /// <summary>Marks every pixel whose RGBA channels differ by more than 16 in red and writes the difference image; areas outside the smaller page count as changed.</summary>
    private static void ComparePixels(PdfPageDifference item, Pixels? before, Pixels? after, string directory, CancellationToken token)
    {
        // A missing page is an explicit whole-page difference, not a renderer failure.
        var width = Math.Max(before?.Width ?? 0, after?.Width ?? 0);
        var height = Math.Max(before?.Height ?? 0, after?.Height ?? 0);
        // The canvas is the larger width and larger height of the two images; at most 8,000,000
        // pixels means at most 32,000,000 bytes.
        if ((long)width * height > 8000000)
            throw new InvalidDataException(UiText.T("差异图像过大，请降低DPI。"));
        var result = new byte[checked(width * height * 4)];
        int x0 = width, y0 = height, x1 = 0, y1 = 0; long changed = 0;
        for (var y = 0; y < height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                // Any pixel outside either bitmap, or any pixel when one side is missing, counts
                // as changed without reading data.
                var difference = before is null || after is null || x >= before.Width || y >= before.Height || x >= after.Width || y >= after.Height;
                if (!difference)
                {
                    // Each side is indexed with its own width, because the two bitmaps may have
                    // different strides.
                    var left = 4 * (y * before!.Width + x); var right = 4 * (y * after!.Width + x);
                    // The test is strictly greater than 16 on any of B, G, R or A. For example,
                    // 200 against 216 passes as equal, while 200 against 217 is marked.
                    for (var channel = 0; channel < 4; channel++) difference |= Math.Abs(before.Data[left + channel] - after.Data[right + channel]) > 16;
                }
                var offset = 4 * (y * width + x);
                // x1 and y1 are exclusive edges. If only pixel (3,5) differs, the bounds become
                // (3,5,4,6). Writing index 2 sets the red channel in Bgra32.
                if (difference) { changed++; x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x + 1); y1 = Math.Max(y1, y + 1); result[offset + 2] = 255; }
                else result[offset] = result[offset + 1] = result[offset + 2] = 220;
                result[offset + 3] = 255;
            }
        }
        item.ComparedPixels = (long)width * height; item.ChangedPixels = changed;
        // Added or Removed takes precedence over the pixel count, so a missing side never reads as
        // Equal even if the count were zero.
        item.PixelBounds = changed == 0 ? null : new(x0, y0, x1, y1); item.VisualStatus = before is null ? "Added" : after is null ? "Removed" : changed == 0 ? "Equal" : "Different"; item.DifferenceImage = $"difference-{item.Page:D4}.png";
        // The difference PNG is tagged at 96 DPI regardless of the render DPI; only the pixel grid
        // matters for comparison.
        var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, result, width * 4);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image)); using (var output = File.Create(Path.Combine(directory, item.DifferenceImage))) encoder.Save(output);
    }
    /// <summary>
    /// The per-page text report lists the header status, any visual issue, each positional word
    /// change with bounds, then both full extracted texts.
    /// </summary>
    private static string TextReport(PdfPageDifference item)
    {
        var value = new StringBuilder().AppendLine($"物理页 {item.Page}，文字变化：{item.TextChanged}；图像状态：{item.VisualStatus}")
            .AppendLine("文字按抽取词顺序定位，坐标为PDF点（左下原点）。");
        if (item.VisualIssue is not null) value.AppendLine(item.VisualIssue);
        foreach (var word in item.Words) value.AppendLine($"旧：{word.Before} [{word.BeforeBounds}] → 新：{word.After} [{word.AfterBounds}]");
        return value.AppendLine("--- 旧版可抽取文字 ---").AppendLine(item.BeforeText).AppendLine("--- 新版可抽取文字 ---").AppendLine(item.AfterText).ToString();
    }
    /// <summary>
    /// Builds a single HTML page with a header summary, an anchor list of compared pages, then one
    /// section per page linking its text report and showing whichever images exist.
    /// </summary>
    private static string Html(PdfComparisonReport report)
    {
        var value = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><title>PDF差异比较</title><style>body{font-family:Arial,sans-serif;margin:24px}img{max-width:31%;border:1px solid #ccc;margin:4px}section{border-top:1px solid #aaa;padding:16px 0}</style></head><body>")
            .Append("<h1>PDF文字与视觉差异比较</h1><p>").Append(H(report.BeforeName)).Append(" → ").Append(H(report.AfterName)).Append("；页数 ").Append(report.BeforePages).Append(" → ").Append(report.AfterPages).Append("；DPI ").Append(report.Dpi).Append("</p><p>按相同物理页和DPI比较；任一RGBA通道差值超过16的像素标红，Equal表示在该阈值内。无可抽取文字不等于内容相同；Unavailable表示图像未完成比较。</p>");
        // Report-level notes and file names go through H, so markup characters in them are encoded
        // before insertion.
        if (report.RenderingIssue is not null) value.Append("<p>").Append(H(report.RenderingIssue)).Append("</p>");
        value.Append("<p>");
        foreach (var page in report.Pages) value.Append($"<a href=\"#page-{page.Page:D4}\">第{page.Page}页</a> ");
        value.Append("</p>");
        foreach (var page in report.Pages)
        {
            value.Append($"<section id=\"page-{page.Page:D4}\"><h2>第{page.Page}页</h2><p>文字变化：{page.TextChanged}；图像：{page.VisualStatus}；变化像素：{page.ChangedPixels}/{page.ComparedPixels}。</p><a href=\"page-{page.Page:D4}.txt\">文字差异与定位（TXT）</a>");
            if (page.VisualIssue is not null) value.Append("<p>").Append(H(page.VisualIssue)).Append("</p>");
            // The before, after and difference images are shown in that fixed order, and any image
            // that is null is skipped.
            foreach (var image in new[] { page.BeforeImage, page.AfterImage, page.DifferenceImage }) if (image is not null) value.Append("<img src=\"").Append(H(image)).Append("\" alt=\"页面比较\">");
            value.Append("</section>");
        }
        return value.Append("</body></html>").ToString();
    }
    /// <summary>
    /// A null value is encoded as an empty string, so callers may pass optional fields directly.
    /// </summary>
    internal static string H(string? value) => WebUtility.HtmlEncode(value ?? "");
}
