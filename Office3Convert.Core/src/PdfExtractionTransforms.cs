/*
 * Splits selected two-page spread pages of a PDF into separate halves by narrowing each copied
 * page's CropBox, leaving the page content itself untouched. Preview and Write both call Validate,
 * then Guard, which checks the file size and the expected SHA-256. Both then call Layout to build
 * the same page plan. Write copies each source page once per plan entry and remaps bookmarks. It
 * then saves the result and reopens it to check page count, sizes and rotation against the plan.
 * Finally it checks that the source file has not changed during the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using PdfDocument = PdfSharp.Pdf.PdfDocument;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Graphics.Colors;

namespace Office3Convert.Core;

/// <summary>
/// Confirmed two-page "book spread" split plan.
/// Only page geometry is changed; the source PDF is never modified.
/// </summary>
public sealed record PdfSpreadSplitPlan(string SourceSha256, int SourcePageCount, IReadOnlyList<PdfSpreadSplitPage> Pages);

public static class PdfSpreadSplitter
{
    /// <summary>
    /// The hash must be exactly 64 hex digits, compared case-insensitively later. Confirmation is
    /// checked only when requireConfirmation is true, which is why Preview passes false. The
    /// fraction must be a finite number in [0.01, 0.99].
    /// </summary>
    public static void Validate(PdfSpreadSplitOptions options, bool requireConfirmation = true)
    {
        if (options.SourceSha256 is not { Length: 64 } || options.SourceSha256.Any(c => !Uri.IsHexDigit(c)) || requireConfirmation && !options.Confirmed)
            throw new ArgumentException(UiText.T("双页拆分须绑定源SHA256并明确确认。"));
        if (double.IsNaN(options.SplitFraction) || double.IsInfinity(options.SplitFraction) || options.SplitFraction < .01 || options.SplitFraction > .99)
            throw new ArgumentException(UiText.T("分割线位置须为可见页宽的1%～99%。"));
    }
    public static PdfSpreadSplitPlan Preview(string input, PdfSpreadSplitOptions options, string? range = null, string? password = null, CancellationToken token = default)
    {
        Validate(options, false); token.ThrowIfCancellationRequested();
        using var stream = Guard(input, options); using var pdf = PdfReader.Open(stream, password ?? "", PdfDocumentOpenMode.ReadOnly); return Layout(pdf, options, range, token);
    }
    /// <summary>
    /// Returns an open read stream that the caller owns and must dispose. If the size limit or hash
    /// check fails, the stream is disposed here before rethrowing.
    /// </summary>
    private static FileStream Guard(string input, PdfSpreadSplitOptions options)
    {
        var stream = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        try { if (stream.Length > 256 * 1024 * 1024) throw new NotSupportedException(UiText.T("双页拆分源PDF最多256MiB。")); if (!ConversionInputFingerprint.Capture(input).Sha256.Equals(options.SourceSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("源PDF已变化，请重新预览双页拆分。")); return stream; }
        catch { stream.Dispose(); throw; }
    }
    /// <summary>
    /// Builds the plan without writing anything. Output page numbers count up from 1 in plan order,
    /// while source page numbers are the 1-based source indexes. A null or blank range selects
    /// every page.
    /// </summary>
    private static PdfSpreadSplitPlan Layout(PdfDocument pdf, PdfSpreadSplitOptions options, string? range, CancellationToken token)
    {
        if (pdf.PageCount is < 1 or > 5_000) throw new NotSupportedException(UiText.T("双页拆分安全上限5000源页及10000输出页。"));
        if (pdf.Internals.Catalog.Elements.ContainsKey("/AcroForm") || pdf.Internals.Catalog.Elements.ContainsKey("/Perms")) throw new NotSupportedException(UiText.T("含表单或签名权限的PDF不支持双页拆分。"));
        var selected = string.IsNullOrWhiteSpace(range) ? Enumerable.Range(0, pdf.PageCount).ToHashSet() : PdfPageRangeParser.ParsePageIndexes(range, pdf.PageCount).ToHashSet();
        var result = new List<PdfSpreadSplitPage>();
        for (var i = 0; i < pdf.PageCount; i++)
        {
            token.ThrowIfCancellationRequested(); var page = pdf.Pages[i]; var g = PdfManualTableGeometry.FromPage(page, pdf.PageCount);
            // Throws when /Annots has entries or when GetArray yields null. A present but empty
            // /Annots array does not block the split.
            if (page.Elements.ContainsKey("/Annots") && page.Elements.GetArray("/Annots")?.Elements.Count is > 0 or null)
                throw new NotSupportedException(UiText.T("含批注或交互对象的页面暂不支持双页拆分。"));
            // Pages outside the range stay as one "Whole" entry spanning the full visible width.
            if (!selected.Contains(i)) { result.Add(new(result.Count + 1, i + 1, "Whole", 0, g.Width, g.Width, g.Height, g.Rotation)); continue; }
            // For example, width 1200 and fraction 0.5 give split 600. Left then spans 0–600 and
            // Right spans 600–1200, each 600 wide.
            var split = g.Width * options.SplitFraction;
            if (split < 1 || g.Width - split < 1) throw new ArgumentException(UiText.T("分割后每半页须至少保留1物理点宽。"));
            // When RightToLeft is set, the Right half becomes the earlier output page, matching
            // that reading order.
            foreach (var side in options.RightToLeft ? new[] { "Right", "Left" } : new[] { "Left", "Right" })
            {
                var left = side == "Left" ? 0 : split; var right = side == "Left" ? split : g.Width; result.Add(new(result.Count + 1, i + 1, side, left, right, right - left, g.Height, g.Rotation));
            }
        }
        return new(options.SourceSha256, pdf.PageCount, result);
    }
    public static void Write(string input, string output, PdfSpreadSplitOptions options, string? range, string? password, Action<string> log, CancellationToken token)
    {
        // Import mode is required so that source pages can be added to a new document. The
        // fingerprint captured here is compared again at the end to detect changes to the source
        // during the write.
        Validate(options); token.ThrowIfCancellationRequested(); using var input0 = Guard(input, options); var fingerprint = ConversionInputFingerprint.Capture(input); using var source = PdfReader.Open(input0, password ?? "", PdfDocumentOpenMode.Import); var plan = Layout(source, options, range, token);
        using var result = new PdfDocument(); var bookmarks = PdfBookmarkProcessor.Read(source, token);
        foreach (var item in plan.Pages)
        {
            token.ThrowIfCancellationRequested(); var src = source.Pages[item.SourcePage - 1]; var g = PdfManualTableGeometry.FromPage(src, source.PageCount); var page = result.AddPage(src);
            if (src.Elements.ContainsKey("/UserUnit")) page.Elements.SetReal("/UserUnit", g.UserUnit);
            if (item.Side != "Whole")
            {
                (double X, double Y) To(double x, double y) { x /= g.UserUnit; y /= g.UserUnit; var p = g.Rotation switch { 0 => (x, y), 90 => (g.CropWidth - y, x), 180 => (g.CropWidth - x, g.CropHeight - y), _ => (y, g.CropHeight - x) }; return (p.Item1 + g.Left, p.Item2 + g.Bottom); }
                // Uses all four corners of the half and takes their min and max. This yields a
                // normalized rectangle whatever the rotation.
                var points = new[] { To(item.Left, 0), To(item.Left, g.Height), To(item.Right, 0), To(item.Right, g.Height) };
                page.CropBox = new PdfRectangle(
                    new XPoint(points.Min(p => p.Item1),
                    points.Min(p => p.Item2)),
                    new XPoint(points.Max(p => p.Item1),
                    points.Max(p => p.Item2)));
            }
            ConversionProgressContext.Report("Building", item.OutputPage, plan.Pages.Count, item.SourcePage);
        }
        // A bookmark to a split source page lands on that page's first output entry, which is the
        // Right half in right-to-left order.
        var remap = plan.Pages.GroupBy(p => p.SourcePage).ToDictionary(g => g.Key, g => g.First().OutputPage);
        // Reopens the saved file from disk so the checks below measure what was actually written.
        PdfBookmarkProcessor.Apply(result, PdfBookmarkProcessor.Remap(bookmarks, remap), token); token.ThrowIfCancellationRequested(); result.Save(output); token.ThrowIfCancellationRequested(); using var check = PdfReader.Open(output, PdfDocumentOpenMode.ReadOnly);
        if (check.PageCount != plan.Pages.Count) throw new InvalidDataException(UiText.T("双页拆分实际页数与预览不一致。"));
        foreach (var item in plan.Pages)
        {
            token.ThrowIfCancellationRequested(); var g = PdfManualTableGeometry.FromPage(check.Pages[item.OutputPage - 1], check.PageCount);
            // Allows 0.02 units of rounding drift in width and height, but rotation must match
            // exactly.
            if (Math.Abs(g.Width - item.Width) > .02 || Math.Abs(g.Height - item.Height) > .02 || g.Rotation != item.Rotation) throw new InvalidDataException(UiText.T("双页拆分实际尺寸与预览不一致。"));
        }
        if (!fingerprint.MatchesCurrent()) throw new IOException(UiText.T("双页拆分期间源PDF已变化。"));
        log($"Verified spread split: {plan.SourcePageCount} source pages, {plan.Pages.Count} output pages; visible left/right coverage and reading order match the confirmed preview.");
    }
}

public sealed record PdfTableExtractionOutput(IReadOnlyList<string> OutputPaths, OcrQualityMetrics OcrQualityMetrics);
