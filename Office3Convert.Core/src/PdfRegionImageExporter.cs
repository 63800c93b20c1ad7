/*
 * Exports chosen rectangles of one PDF as separate PNG or JPEG files. Each region names its own
 * physical page, so Write renders that page in full from an in-memory snapshot of the source,
 * flattens it onto white and crops it with PdfRasterRedactor.PixelRect. Each crop is encoded, and
 * the written file is decoded again to confirm its size. As with redaction, the plan is bound to
 * the source by SHA256, and all page, DPI and pixel limits are checked before the output directory
 * is created. The fingerprint is rechecked after the last file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PDFtoImage;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace Office3Convert.Core;

/// <summary>Reads a bounded source snapshot and exports exact visible-page rectangles.</summary>
public static class PdfRegionImageExporter
{
    /// <summary>
    /// Only the two region operations count. ValidateRequest uses this test to reject region
    /// options on any other operation.
    /// </summary>
    public static bool Supports(ConversionOperation operation) =>
        operation is ConversionOperation.PdfRegionToPng or ConversionOperation.PdfRegionToJpg;

    /// <summary>
    /// Returns the whole-page operation with the same image format. Any other operation throws.
    /// </summary>
    public static ConversionOperation PreviewOperation(ConversionOperation operation) => operation switch
    {
        ConversionOperation.PdfRegionToPng => ConversionOperation.PdfToPng,
        ConversionOperation.PdfRegionToJpg => ConversionOperation.PdfToJpg,
        _ => throw new ArgumentException(UiText.T("不支持的区域图片操作。"))
    };

    /// <summary>
    /// Applies the same rules as the redaction plan: a 64-hex-character hash, 1 to 1000 regions,
    /// and finite, non-negative rectangles with positive width and height on pages 1..10000.
    /// Passing false skips only the Confirmed check.
    /// </summary>
    public static void ValidateOptions(PdfRegionImageOptions options, bool requireConfirmation = true)
    {
        if (options.SourceSha256 is not { Length: 64 } || options.SourceSha256.Any(c => !Uri.IsHexDigit(c)))
            throw new ArgumentException(UiText.T("区域图片须绑定源PDF的SHA256。"));
        if (requireConfirmation && !options.Confirmed)
            throw new ArgumentException(UiText.T("请复核并确认导出矩形。"));
        if (options.Regions is not { Count: >= 1 and <= 1000 })
            throw new ArgumentException(UiText.T("区域图片须有1～1000个明确矩形。"));
        foreach (var region in options.Regions)
        {
            if (region is null || region.Page < 1 || region.Page > 10000 ||
                new[] { region.Left, region.Bottom, region.Right, region.Top }.Any(v => double.IsNaN(v) || double.IsInfinity(v)) ||
                region.Left < 0 || region.Bottom < 0 || region.Right <= region.Left || region.Top <= region.Bottom)
                throw new ArgumentException(UiText.T("导出矩形须使用可见页左下原点的物理PDF点。"));
        }
    }

    /// <summary>
    /// Region options are refused on other operations and required on region operations. Only one
    /// input and no page range are allowed because the rectangles name the pages. DPI may be
    /// 36..600, twice the redaction ceiling.
    /// </summary>
    public static void ValidateRequest(ConversionRequest request)
    {
        if (request.PdfRegionImageOptions is not null && !Supports(request.Operation))
            throw new ArgumentException(UiText.T("区域图片参数只用于PDF区域PNG/JPEG。"));
        if (!Supports(request.Operation)) return;
        ValidateOptions(request.PdfRegionImageOptions ?? throw new ArgumentException(UiText.T("请先框选并确认导出区域。")));
        if (request.InputFiles.Count > 1 || !string.IsNullOrWhiteSpace(request.PageRange))
            throw new ArgumentException(UiText.T("源绑定区域图片只接受一份PDF，页号由矩形指定。"));
        if (request.PdfImageDpi is < 36 or > 600)
            throw new ArgumentException(UiText.T("区域图片渲染DPI须为36～600。"));
    }

    /// <summary>
    /// Appends a format suffix to the input's stem. For example, a stem of report gives
    /// report_png_regions for PNG; any operation other than PdfRegionToPng gets the JPEG suffix.
    /// </summary>
    public static string FolderName(ConversionRequest request) =>
        PathHelpers.SafeFileStem(request.InputFiles[0]) +
        (request.Operation == ConversionOperation.PdfRegionToPng ? "_png_regions" : "_jpg_regions");

    /// <summary>Writes encoded regions to the given directory, then decodes every output as final evidence.</summary>
    public static IReadOnlyList<string> Write(
        ConversionRequest request,
        string directory,
        Action<string> log,
        CancellationToken token)
    {
        ValidateRequest(request);
        token.ThrowIfCancellationRequested();
        if (request.InputFiles.Count != 1) throw new ArgumentException(UiText.T("请选择一份源PDF。"));
        if (!PdfImageEngineSupport.GetStatus().IsAvailable)
            throw new NotSupportedException(UiText.T("PDF区域图片需要可用Modern PDFium/Skia；Win7未认证。"));
        var input = request.InputFiles[0];
        var options = request.PdfRegionImageOptions!;
        // Uses the same binding as redaction: the file is opened read-shared, capped at 256 MiB,
        // and its hash must equal the confirmed one.
        using var inputStream = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (inputStream.Length > 268435456L) throw new NotSupportedException(UiText.T("区域图片源安全上限256MiB。"));
        var fingerprint = ConversionInputFingerprint.Capture(input);
        if (!string.Equals(options.SourceSha256, fingerprint.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException(UiText.T("源PDF与确认的选区不一致，请重新框选。"));
        using PdfDocument document = PdfReader.Open(inputStream, request.InputPassword ?? "", PdfDocumentOpenMode.Import);
        if (document.PageCount < 1 || document.PageCount > 10000)
            throw new NotSupportedException(UiText.T("区域图片源页数无效或超过10000页。"));
        // Geometry is built per region, not per page, so geometry[i] and sizes[i] line up with
        // Regions[i]. A page named by several regions is measured once for each of them. A page
        // number beyond the document throws here.
        var geometry = options.Regions.Select(region =>
        {
            if (region.Page > document.PageCount) throw new ArgumentException(UiText.T("导出矩形的物理页不存在。"));
            return PdfManualTableGeometry.FromPage(document.Pages[region.Page - 1], document.PageCount);
        }).ToArray();
        // Two budgets are kept. pixels counts a full-page render for every region, because each
        // region renders its page again, and outputPixels counts only the cropped areas. For
        // example, three regions on one 1275x1650 page add 6,311,250 to pixels however small the
        // crops are.
        long pixels = 0;
        var sizes = geometry.Select(g => ((int)Math.Ceiling(g.Width * request.PdfImageDpi / 72.0),
            (int)Math.Ceiling(g.Height * request.PdfImageDpi / 72.0))).ToArray();
        long outputPixels = 0;
        for (int index = 0; index < sizes.Length; index++)
        {
            var (sourceWidth, sourceHeight) = sizes[index];
            var region = options.Regions[index];
            var g = geometry[index];
            // These per-render limits are the same ones PdfRasterRedactor.PixelSize enforces, but
            // they are checked inline here.
            if (sourceWidth is < 1 or > 16384 || sourceHeight is < 1 or > 16384 ||
                (long)sourceWidth * sourceHeight > 16_000_000)
                throw new NotSupportedException(UiText.T("区域图片每次渲染限1600万像素，宽高不超过16384。"));
            if (region.Right > g.Width || region.Top > g.Height)
                throw new ArgumentException(UiText.T("导出矩形超出可见页边界。"));
            var rect = PdfRasterRedactor.PixelRect(
                region, g, sourceWidth, sourceHeight);
            pixels += (long)sourceWidth * sourceHeight;
            outputPixels += (long)(rect.RightPixel - rect.LeftPixel) * (rect.BottomPixel - rect.TopPixel);
            if (pixels > 128_000_000 || outputPixels > 128_000_000)
                throw new NotSupportedException(UiText.T("区域图片累计渲染或输出超过1.28亿像素安全预算，请降低DPI或减少重复选区。"));
        }
        // The bytes read after the hash check are copied into memory, and rendering uses them
        // rather than reopening the path.
        inputStream.Position = 0;
        byte[] verifiedBytes = new byte[checked((int)inputStream.Length)];
        for (int copiedTotal = 0; copiedTotal < verifiedBytes.Length;)
        {
            token.ThrowIfCancellationRequested();
            int copied = inputStream.Read(verifiedBytes, copiedTotal, verifiedBytes.Length - copiedTotal);
            if (copied == 0) throw new EndOfStreamException();
            copiedTotal += copied;
        }
        // The directory is created only after every check above has passed.
        Directory.CreateDirectory(directory);
        var outputs = new List<string>();
        bool png = request.Operation == ConversionOperation.PdfRegionToPng;
        for (int i = 0; i < options.Regions.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var region = options.Regions[i];
            var (sourceWidth, sourceHeight) = sizes[i];
            ConversionProgressContext.Report("PdfRegionRendering", i, options.Regions.Count, region.Page);
            // The page is rendered at the precomputed size with the grayscale setting. A
            // mismatched size throws rather than cropping a scaled image.
            using var full = PdfImageRenderer.RenderBoundPage(
                verifiedBytes, region.Page - 1, request.PdfImageDpi, sourceWidth, sourceHeight,
                request.InputPassword, request.ImageGrayscale);
            if (full.Width != sourceWidth || full.Height != sourceHeight)
                throw new InvalidDataException(UiText.T("渲染尺寸与选区的可见页几何不一致。"));
            // Compositing onto an opaque white bitmap removes transparency, so PNG and JPEG
            // outputs get the same opaque pixels.
            using var complete = new SKBitmap(sourceWidth, sourceHeight, SKColorType.Bgra8888, SKAlphaType.Opaque);
            using (var canvas = new SKCanvas(complete))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(full, 0, 0);
            }
            var rect = PdfRasterRedactor.PixelRect(
                region, geometry[i], sourceWidth, sourceHeight);
            // Crops to the rectangle from PixelRect. A false return from ExtractSubset aborts the
            // export.
            using var cropped = new SKBitmap();
            if (!complete.ExtractSubset(
                cropped,
                new SKRectI(rect.LeftPixel, rect.TopPixel, rect.RightPixel, rect.BottomPixel)))
                throw new InvalidDataException(UiText.T("无法提取选区像素。"));
            // Files are named by physical page and the 1-based position of the region in the plan.
            // For example, the second region, on page 3, becomes page_0003_region_0002.png. The
            // position keeps names distinct when regions repeat a page.
            string output = Path.Combine(directory,
                string.Format("page_{0:0000}_region_{1:0000}", region.Page, i + 1) + (png ? ".png" : ".jpg"));
            token.ThrowIfCancellationRequested();
            using (var stream = File.Create(output))
            {
                // PNG is written at quality 100, and JPEG quality is clamped to 1..100. A failed
                // encode throws.
                if (!cropped.Encode(stream, png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg,
                    png ? 100 : PlatformCompatibility.Clamp(request.JpegQuality, 1, 100)))
                    throw new IOException(UiText.T("无法编码选区图片。"));
            }
            token.ThrowIfCancellationRequested();
            // Decoding the written file independently confirms that it is readable and has the
            // cropped size before its path is recorded.
            using var reopened = SKBitmap.Decode(output) ?? throw new InvalidDataException(UiText.T("选区图片无法独立解码。"));
            if (reopened.Width != cropped.Width || reopened.Height != cropped.Height)
                throw new InvalidDataException(UiText.T("选区图片重开后的像素尺寸不符。"));
            outputs.Add(output);
            log(string.Format("Exported region {0}/{1} from physical page {2}; {3}x{4} pixels.",
                i + 1, options.Regions.Count, region.Page, reopened.Width, reopened.Height));
        }
        token.ThrowIfCancellationRequested();
        // Once all files are written, a source change during the run throws instead of returning
        // the paths, which are listed in plan order.
        if (!fingerprint.MatchesCurrent())
            throw new IOException(UiText.T("区域导出期间源PDF已变化。"));
        return outputs;
    }
}
