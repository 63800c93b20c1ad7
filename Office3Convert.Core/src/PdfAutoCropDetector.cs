/*
 * Builds a reviewable crop suggestion for one PDF by rendering each selected page through the
 * worker, finding the bounding box of non-white pixels, widening it with PdfPig word boxes and
 * annotation rectangles, then subtracting a safe margin from each edge. DetectAsync produces a
 * PdfAutoCropReview bound to the source SHA-256; Save and Load store it as JSON; Confirm turns
 * only the pages the user marked as confirmed into PdfCropOptions. All three paths run the same
 * Validate. Confirm also re-checks the source hash and the page sizes, so a review is never
 * applied to a changed file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Text.Json;
using System.Windows.Media.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using UglyToad.PdfPig;
using static System.Text.Encoding;

namespace Office3Convert.Core;

/// <summary>在渲染后的白底页面图中检测可见墨迹，并合并可提取文字与批注的边界，加上安全留边后作为候选裁切边距，供用户先复核。</summary>
public static class PdfAutoCropDetector
{
    /// <summary>
    /// MaxPixels is the rendering budget shared by the DPI search in DetectCoreAsync, ReadBounds
    /// and PixelBounds; MaxPages also caps the page count that Validate accepts.
    /// </summary>
    public const int MaxPages = 50, MaxPixels = 2000000;
    public static async Task<PdfAutoCropReview> DetectAsync(ConversionRequest request, double safeMarginMillimeters = 3, CancellationToken token = default)
    {
        // Cancellation and argument errors pass through unchanged; every other failure, including
        // the size, page-count and source-changed errors raised below, surfaces as one
        // InvalidDataException with a generic message.
        try { return await DetectCoreAsync(request, safeMarginMillimeters, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; } catch (ArgumentException) { throw; }
        catch { throw new InvalidDataException(UiText.T("白边分析无法确认，源PDF和已有复核保持；请检查文件、当前运行时能力及所选范围。")); }
    }
    private static async Task<PdfAutoCropReview> DetectCoreAsync(ConversionRequest request, double safeMarginMillimeters, CancellationToken token)
    {
        if (request.Operation != ConversionOperation.CropPdfMargins || request.InputFiles.Count != 1) throw new ArgumentException(UiText.T("白边建议接受一份PDF裁切任务。"));
        // 50 mm is the cap; in points it is about 141.7, which Validate rounds up to 142.
        if (double.IsNaN(safeMarginMillimeters) || double.IsInfinity(safeMarginMillimeters) || safeMarginMillimeters is < 0 or > 50) throw new ArgumentException(UiText.T("安全留边须为0～50毫米。"));
        // The read-only FileShare handle stays open for the whole method, so no other process can
        // write the file while it is analysed; the fingerprint taken here is compared again once
        // all pages are done.
        var input = request.InputFiles.Single(); using var stableSource = new System.IO.FileStream(input, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read); if (stableSource.Length > 268435456) throw new InvalidDataException(UiText.T("白边建议源PDF最多256MiB。")); var source = await Task.Run(() => ConversionInputFingerprint.Capture(input), token);
        using var pdf = await Task.Run(() => PdfReader.Open(input, request.InputPassword ?? "", PdfDocumentOpenMode.Import), token);
        if (pdf.PageCount > 10000) throw new InvalidDataException(UiText.T("白边建议文档最多10000页。"));
        var selected = string.IsNullOrWhiteSpace(request.PageRange) ? Enumerable.Range(0, pdf.PageCount).ToArray() : PdfPageRangeParser.ParsePageIndexes(request.PageRange, pdf.PageCount).ToArray();
        if (selected.Length > MaxPages) throw new InvalidDataException(UiText.T("每次白边建议最多50个选定页，请缩小页范围。"));
        // A non-null reason means PNG rendering can't run; every page then becomes an uncertain
        // Review entry and no text source is opened.
        var unavailable = await Task.Run(() => new CapabilityDetector().Detect(AppContext.BaseDirectory, request.ToolsDirectory).GetUnavailableReason(ConversionOperation.PdfToPng), token);
        // Converts millimetres to PDF points: 3 mm gives 3 × 72 / 25.4 ≈ 8.50 points.
        var candidates = new List<PdfAutoCropCandidate>(); double margin = safeMarginMillimeters * 72 / 25.4;
        using var scratch = SecureTemporaryDirectory.Create("auto-crop-analysis");
        using var parsing = unavailable == null ? await Task.Run(() => new PdfManualTableParsingSource(input, request.InputPassword, token), token) : null;
        // text is null exactly when unavailable is set, so the text! dereference below is reached
        // only after a successful render.
        using var text = parsing == null ? null : await Task.Run(() => UglyToad.PdfPig.PdfDocument.Open(parsing.Path, new ParsingOptions { Password = request.InputPassword ?? "" }), token);
        foreach (var index in selected)
        {
            token.ThrowIfCancellationRequested();
            var geometry = PdfManualTableGeometry.FromPage(pdf.Pages[index], pdf.PageCount);
            if (unavailable != null) { candidates.Add(Review(index + 1, geometry, "RenderingUnavailable")); continue; }
            // Starts from the DPI whose pixel area fits the budget, never above 72. For A4 (595 ×
            // 842) the formula gives 143, so 72 is used; for a 2000 × 2000 page it gives 50, and
            // 1389² = 1,929,321 pixels fits.
            int dpi = Math.Min(72, (int)Math.Floor(72 * Math.Sqrt(2_000_000d / (geometry.Width * geometry.Height))));
            while (dpi >= 36 && Math.Ceiling(geometry.Width * dpi / 72) * Math.Ceiling(geometry.Height * dpi / 72) > 2_000_000) dpi--;
            // Pages too large even at 36 DPI are left for manual review; for example, 3000 × 3000
            // points yields 33.
            if (dpi < 36) { candidates.Add(Review(index + 1, geometry, "PageGeometryLimit")); continue; }
            // Renders just this page into its own scratch folder, so the single output file can be
            // picked up without guessing.
            var image = new ConversionRequest { Operation = ConversionOperation.PdfToPng, InputFiles = [input], InputPassword = request.InputPassword, ToolsDirectory = request.ToolsDirectory, OutputDirectory = scratch.GetPath("page" + (index + 1)), PageRange = (index + 1).ToString(), PdfImageDpi = dpi, OutputPolicy = OutputPathPolicy.Reject, WorkerTimeoutSeconds = 30 };
            var result = await new LegacyBridgeClient().ConvertAsync(image, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")), token: token);
            // A page with no non-white pixel gets no suggestion rather than a crop down to
            // nothing.
            var renderedBounds = await Task.Run(() => ReadBounds(result.OutputFiles.Single(), geometry, token), token); if (renderedBounds == null) { candidates.Add(Review(index + 1, geometry, "BlankOrNoVisibleInk")); continue; }
            PdfAnnotationBounds? box = renderedBounds; bool uncertain = false; int words = 0; var page = text!.GetPage(index + 1);
            foreach (var word in page.GetWords())
            {
                // More than 100000 words marks the page uncertain, and the words read so far stay
                // in the box.
                token.ThrowIfCancellationRequested(); if (++words > 100000) { uncertain = true; break; } var rect = word.BoundingBox;
                // All four corners are mapped and reduced to a min/max box, so the union stays
                // axis-aligned whatever rotation or offset the mapping applies.
                var corners = new[] { rect.BottomLeft, rect.BottomRight, rect.TopLeft, rect.TopRight }.Select(point => geometry.FromPdfPig(page, point.X, point.Y)).ToArray();
                box = Union(box, Clip(new(corners.Min(point => point.Item1), corners.Min(point => point.Item2), corners.Max(point => point.Item1), corners.Max(point => point.Item2)), geometry));
            }
            // Over 2000 annotations, or the first malformed one, marks the page uncertain instead
            // of risking a crop that cuts an annotation off.
            var annots = pdf.Pages[index].Elements.GetArray("/Annots"); if (annots?.Elements.Count > 2000) uncertain = true; else for (int annotationIndex = 0; annotationIndex < (annots?.Elements.Count ?? 0); annotationIndex++)
            {
                token.ThrowIfCancellationRequested(); PdfItem item = annots!.Elements[annotationIndex]; if (item is PdfReference reference) item = reference.Value;
                if (item is not PdfDictionary dictionary) { uncertain = true; break; } var rect = dictionary.Elements.GetArray("/Rect"); if (rect == null || rect.Elements.Count != 4) { uncertain = true; break; }
                double left = rect.Elements.GetReal(0), bottom = rect.Elements.GetReal(1), right = rect.Elements.GetReal(2), top = rect.Elements.GetReal(3);
                // Rejects non-finite or inverted rectangles; a zero-width rectangle also counts as
                // malformed.
                if (new[] { left, bottom, right, top }.Any(value => double.IsNaN(value) || double.IsInfinity(value)) || left >= right || bottom >= top) { uncertain = true; break; }
                var corners = new[] { geometry.FromRaw(left, bottom), geometry.FromRaw(left, top), geometry.FromRaw(right, bottom), geometry.FromRaw(right, top) };
                box = Union(box, Clip(new(corners.Min(point => point.Item1), corners.Min(point => point.Item2), corners.Max(point => point.Item1), corners.Max(point => point.Item2)), geometry));
            }
            // box is non-null here because it starts from the non-null rendered bounds and Union
            // never drops a non-null side.
            candidates.Add(uncertain ? Review(index + 1, geometry, "ContentOrAnnotationUncertain") : Suggest(index + 1, geometry.Width, geometry.Height, box!, margin));
        }
        // A source that changed during analysis invalidates every candidate, because the review is
        // bound to the hash taken at the start.
        token.ThrowIfCancellationRequested(); if (!source.MatchesCurrent()) throw new IOException(UiText.T("源PDF已变化，请重新检测。"));
        return new(1, source.Sha256, margin, candidates);
    }
    /// <summary>
    /// An uncertain entry has zero margins and is unconfirmed; Validate never lets it be confirmed.
    /// </summary>
    private static PdfAutoCropCandidate Review(int page, PdfManualTableGeometry geometry, string reason) => new(page, geometry.Width, geometry.Height, 0, 0, 0, 0, true, reason, false);
    /// <summary>
    /// Returns the ink box in pixel units with the y axis flipped to bottom-up, matching PDF
    /// orientation, or null when every pixel is pure white.
    /// </summary>
    internal static PdfAnnotationBounds? PixelBounds(byte[] pixels, int width, int height, CancellationToken token = default)
    {
        // The buffer must hold exactly four bytes per pixel, as the Bgra32 conversion in
        // ReadBounds produces.
        if (width < 1 || height < 1 || (long)width * height > MaxPixels || pixels.Length != (long)width * height * 4) throw new InvalidDataException(UiText.T("白边图像超过像素预算或不完整。"));
        int left = width, right = -1, top = height, bottom = -1;
        for (int y = 0; y < height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
            int offset = (y * width + x) * 4; if (pixels[offset + 3] != 255) throw new InvalidDataException(UiText.T("白边图像须为不透明白底。"));
            // Any channel below 255 counts as ink, so even faint off-white pixels widen the box,
            // which keeps the crop conservative.
            if (pixels[offset] != 255 || pixels[offset + 1] != 255 || pixels[offset + 2] != 255) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
            }
        }
        // Example: a 100 × 50 image with ink in x 10..89 and y 5..44 gives left 10, bottom 50−44−1
        // = 5, right 90, top 50−5 = 45; the edges are exclusive.
        return right < 0 ? null : new(left, height - bottom - 1, right + 1, height - top);
    }
    private static PdfAnnotationBounds? ReadBounds(string path, PdfManualTableGeometry geometry, CancellationToken token)
    {
        using System.IO.FileStream stream = System.IO.File.OpenRead(path);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // The image aspect must match the page geometry within 0.01, so scaling pixels back to
        // points stays consistent.
        if ((long)frame.PixelWidth * frame.PixelHeight > MaxPixels || Math.Abs(frame.PixelWidth / (double)frame.PixelHeight - geometry.Width / geometry.Height) > .01) throw new InvalidDataException(UiText.T("白边图像预算或可见几何不一致。"));
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0); var pixels = new byte[checked(frame.PixelWidth * frame.PixelHeight * 4)]; converted.CopyPixels(pixels, frame.PixelWidth * 4, 0);
        var pixel = PixelBounds(pixels, frame.PixelWidth, frame.PixelHeight, token);
        // Scales each pixel edge linearly into page points using the image-to-page ratio.
        return pixel == null ? null : new(pixel.Left * geometry.Width / frame.PixelWidth, pixel.Bottom * geometry.Height / frame.PixelHeight, pixel.Right * geometry.Width / frame.PixelWidth, pixel.Top * geometry.Height / frame.PixelHeight);
    }
    /// <summary>
    /// Margins are measured inward from each page edge and floored at 0. Example: width 595, box
    /// right 500 and margin 8.5 give a right crop of 86.5.
    /// </summary>
    internal static PdfAutoCropCandidate Suggest(int page, double width, double height, PdfAnnotationBounds box, double margin) => new(page, width, height, Math.Max(0, box.Left - margin), Math.Max(0, height - box.Top - margin), Math.Max(0, width - box.Right - margin), Math.Max(0, box.Bottom - margin), false, "ConservativePixelTextAnnotationUnion", false);
    /// <summary>
    /// Returns null when the box lies entirely outside the page or has no area, and Union then
    /// ignores it.
    /// </summary>
    private static PdfAnnotationBounds? Clip(PdfAnnotationBounds box, PdfManualTableGeometry geometry)
    { var left = Math.Max(0, box.Left); var bottom = Math.Max(0, box.Bottom); var right = Math.Min(geometry.Width, box.Right); var top = Math.Min(geometry.Height, box.Top); return left < right && bottom < top ? new(left, bottom, right, top) : null; }
    private static PdfAnnotationBounds? Union(PdfAnnotationBounds? first, PdfAnnotationBounds? second) => first == null ? second : second == null ? first : new(Math.Min(first.Left, second.Left), Math.Min(first.Bottom, second.Bottom), Math.Max(first.Right, second.Right), Math.Max(first.Top, second.Top));
    /// <summary>
    /// Validates before writing, limits the JSON to 1 MiB and writes it atomically, so any file it
    /// produced passes Load's checks.
    /// </summary>
    public static void Save(string path, PdfAutoCropReview review)
    { Validate(review); if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(UiText.T("白边复核使用.json文件。")); var json = JsonSerializer.Serialize(review, DesktopTaskImport.JsonOptions); if (UTF8.GetByteCount(json) > 1048576) throw new InvalidDataException(UiText.T("白边复核超过1MiB。")); AtomicFile.WriteAllText(path, json); }
    /// <summary>
    /// Checks the stream length before deserializing, so an oversized file is never parsed.
    /// </summary>
    public static PdfAutoCropReview Load(string path)
    { using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read); if (stream.Length > 1048576) throw new InvalidDataException(UiText.T("白边复核超过1MiB。")); var review = JsonSerializer.Deserialize<PdfAutoCropReview>(stream, DesktopTaskImport.JsonOptions) ?? throw new InvalidDataException(UiText.T("白边复核为空。")); Validate(review); return review; }
    public static PdfCropOptions Confirm(PdfAutoCropReview review, string input, string? password = null)
    {
        // The hash comparison ignores case, so a review holding uppercase hex still matches.
        Validate(review); if (!ConversionInputFingerprint.Capture(input).Sha256.Equals(review.SourceSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("白边复核的源PDF已变化。"));
        using var pdf = PdfReader.Open(input, password ?? "", PdfDocumentOpenMode.ReadOnly);
        // Every page in the review is checked, confirmed or not, so a page resized since detection
        // rejects the whole review.
        foreach (var page in review.Pages) { if (page.Page > pdf.PageCount) throw new InvalidDataException(UiText.T("白边复核页不存在。")); var geometry = PdfManualTableGeometry.FromPage(pdf.Pages[page.Page - 1], pdf.PageCount); if (Math.Abs(geometry.Width - page.PageWidth) > .01 || Math.Abs(geometry.Height - page.PageHeight) > .01) throw new InvalidDataException(UiText.T("白边复核可见尺寸不符，请重新检测。")); }
        var pages = review.Pages.Where(page => page.Confirmed).ToArray(); if (pages.Length == 0) throw new ArgumentException(UiText.T("请明确确认至少一页可用建议。"));
        var result = new PdfCropOptions { SourceSha256 = review.SourceSha256, Pages = pages.Select(page => new PdfPageCropMargins(page.Page, page.LeftPoints, page.TopPoints, page.RightPoints, page.BottomPoints)).ToArray() };
        PdfCropPolicy.Validate(result); return result;
    }
    private static void Validate(PdfAutoCropReview review)
    {
        // Keeps schema version 1, a 64-hex-digit hash, a margin within the 50 mm cap, between 1
        // and MaxPages entries and unique page numbers.
        if (review.SchemaVersion != 1 || review.SourceSha256 is not { Length: 64 } || review.SourceSha256.Any(c => !Uri.IsHexDigit(c)) || double.IsNaN(review.SafeMarginPoints) || double.IsInfinity(review.SafeMarginPoints) || review.SafeMarginPoints is < 0 or > 142 || review.Pages is not { Count: >= 1 and <= MaxPages } || review.Pages.Any(page => page == null) || review.Pages.Select(page => page.Page).Distinct().Count() != review.Pages.Count) throw new InvalidDataException(UiText.T("白边复核版本、源绑定或页面无效。"));
        // At least one point of width and height must remain after cropping, and an uncertain page
        // can never be confirmed.
        foreach (var page in review.Pages) if (page.Page is < 1 or > 10000 || new[] { page.PageWidth, page.PageHeight, page.LeftPoints, page.TopPoints, page.RightPoints, page.BottomPoints }.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0) || page.PageWidth < 1 || page.PageHeight < 1 || page.PageWidth - page.LeftPoints - page.RightPoints < 1 || page.PageHeight - page.TopPoints - page.BottomPoints < 1 || (page.Uncertain && page.Confirmed) || string.IsNullOrWhiteSpace(page.Reason) || page.Reason.Length > 100) throw new InvalidDataException(UiText.T("白边建议范围或确认状态无效，不确定页保持原边界。"));
    }
}

/// <summary>空白PDF页的宽度与高度。</summary>
public sealed record PdfBlankPageSize(double Width, double Height);
