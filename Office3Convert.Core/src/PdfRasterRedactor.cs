/*
 * Builds a redacted copy of one PDF by rendering every physical page to a bitmap, painting the
 * planned rectangles opaque black, and rebuilding a new PDF that holds only those page images.
 * ValidateOptions and ValidateRequest check the shape of the plan before any file is read. Write
 * then binds the plan to the source by SHA256, checks page and pixel budgets, reads the source
 * once into memory, and renders from that snapshot. PixelSize and PixelRect convert point geometry
 * to pixels for both the budget checks and the painting, so the counted pixels are the painted
 * ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PDFtoImage;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace Office3Convert.Core;

/// <summary>Explicit, source-bound final rasterization with independent verification.</summary>
public static partial class PdfRasterRedactor
{
    /// <summary>
    /// Checks the plan without page geometry: the hash must be exactly 64 hex characters, and there
    /// must be 1 to 1000 regions. Each region needs a page in 1..10000, finite coordinates, a
    /// non-negative left and bottom, and a strictly positive width and height. The right and top
    /// edges are compared with the real page size only later, in Write. Passing false for
    /// requireConfirmation skips only the Confirmed check.
    /// </summary>
    public static void ValidateOptions(PdfRasterRedactionOptions options, bool requireConfirmation = true)
    {
        if (options.SourceSha256 is not { Length: 64 } || options.SourceSha256.Any(c => !Uri.IsHexDigit(c)))
            throw new ArgumentException(UiText.T("遮盖计划必须绑定源PDF的SHA256。"));
        if (requireConfirmation && !options.Confirmed)
            throw new ArgumentException(UiText.T("请明确确认栅格遮盖及文字、矢量、附件和交互内容丢失。"));
        if (options.Regions is not { Count: >= 1 and <= 1000 })
            throw new ArgumentException(UiText.T("遮盖计划须有1～1000个明确矩形。"));
        foreach (var region in options.Regions)
        {
            if (region is null || region.Page < 1 || region.Page > 10000 ||
                new[] { region.Left, region.Bottom, region.Right, region.Top }.Any(v => double.IsNaN(v) || double.IsInfinity(v)) ||
                region.Left < 0 || region.Bottom < 0 || region.Right <= region.Left || region.Top <= region.Bottom)
                throw new ArgumentException(UiText.T("遮盖区域须为有效物理页和正矩形，坐标使用可见页PDF点。"));
        }
    }

    /// <summary>
    /// Redaction options attached to any other operation are an error. For the redaction operation
    /// the options are mandatory, only one input and no page range are allowed because every
    /// physical page is rebuilt, and DPI must be 36..300.
    /// </summary>
    public static void ValidateRequest(ConversionRequest request)
    {
        if (request.PdfRasterRedactionOptions is not null && request.Operation != ConversionOperation.RasterRedactPdf)
            throw new ArgumentException(UiText.T("栅格遮盖参数只用于PdfRasterRedact。"));
        if (request.Operation != ConversionOperation.RasterRedactPdf) return;
        ValidateOptions(request.PdfRasterRedactionOptions ?? throw new ArgumentException(UiText.T("请先框选并确认遮盖计划。")));
        if (request.InputFiles.Count > 1 || !string.IsNullOrWhiteSpace(request.PageRange))
            throw new ArgumentException(UiText.T("源绑定遮盖只接受一份PDF，重建全部物理页，不接受页范围。"));
        if (request.PdfImageDpi is < 36 or > 300)
            throw new ArgumentException(UiText.T("遮盖DPI须为36～300。"));
    }

    /// <summary>
    /// The hash comparison, page count and both pixel budgets all run before any rendering or
    /// saving, so a mismatched or oversized source fails before output is written. Zero inputs pass
    /// ValidateRequest but are rejected here.
    /// </summary>
    public static void Write(ConversionRequest request, string output, Action<string> log, CancellationToken token)
    {
        ValidateRequest(request);
        token.ThrowIfCancellationRequested();
        if (request.InputFiles.Count != 1) throw new ArgumentException(UiText.T("请选择一份源PDF。"));
        if (!PdfImageEngineSupport.GetStatus().IsAvailable) throw new NotSupportedException(UiText.T("栅格遮盖需要Modern可用PDFium/Skia渲染器，Win7未认证。"));
        var input = request.InputFiles[0];
        var options = request.PdfRasterRedactionOptions!;
        // FileShare.Read stops other handles from opening the file for writing while this stream
        // is open. The same handle later supplies the bytes that are rendered.
        using var inputStream = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (inputStream.Length > 268435456L) throw new NotSupportedException(UiText.T("遮盖源PDF安全上限256MiB。"));
        // The fingerprint is compared case-insensitively with the confirmed hash. It is checked
        // again at the end, after Verify succeeds.
        var fingerprint = ConversionInputFingerprint.Capture(input);
        if (!string.Equals(options.SourceSha256, fingerprint.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException(UiText.T("源PDF与确认的遮盖计划不一致，请重新框选。"));
        using PdfDocument source = PdfReader.Open(inputStream, request.InputPassword ?? "", PdfDocumentOpenMode.Import);
        if (source.PageCount < 1 || source.PageCount > 10000) throw new NotSupportedException(UiText.T("源PDF页数无效或超过安全上限10000。"));
        // Geometry is built for every physical page in page order, so geometry[i] describes page
        // i+1, and both loops below index it that way.
        var geometry = source.Pages.Cast<PdfPage>().Select(p => PdfManualTableGeometry.FromPage(p, source.PageCount)).ToArray();
        // Sums full-page pixel counts over the whole document. For example, ten 612x792 pt pages
        // at 150 DPI are 1275x1650 = 2,103,750 pixels each, 21,037,500 in total, under the
        // 128,000,000 limit. PixelSize also enforces its per-page limit here.
        long pixels = 0;
        foreach (var physicalPage in geometry)
        {
            var (width, height) = PixelSize(physicalPage, request.PdfImageDpi);
            pixels += (long)width * height;
            if (pixels > 128_000_000) throw new NotSupportedException(UiText.T("整份遮盖PDF渲染超过1.28亿像素安全预算，请使用较低DPI。"));
        }
        // Sums the pixel area of every rectangle, counting overlapping and repeated rectangles
        // again, so a plan that would paint more than 128,000,000 pixels is refused before
        // rendering.
        long marks = 0;
        foreach (var region in options.Regions)
        {
            if (region.Page > geometry.Length) throw new ArgumentException(UiText.T("遮盖物理页不存在。"));
            var physicalPage = geometry[region.Page - 1];
            // The rectangle can be checked against the visible page width and height only here,
            // because ValidateOptions has no geometry.
            if (region.Right > physicalPage.Width || region.Top > physicalPage.Height) throw new ArgumentException(UiText.T("遮盖区域超出可见页边界。"));
            var (width, height) = PixelSize(physicalPage, request.PdfImageDpi);
            var rect = PixelRect(region, physicalPage, width, height);
            marks += (long)(rect.RightPixel - rect.LeftPixel) * (rect.BottomPixel - rect.TopPixel);
            if (marks > 128_000_000) throw new NotSupportedException(UiText.T("遮盖矩形校验超过1.28亿像素安全预算，请减少重复矩形或降低DPI。"));
        }

        // PdfReader has consumed the stream, so it is rewound and the whole file is copied into
        // memory. The checked cast cannot overflow because the length is capped at 256 MiB. A Read
        // that returns 0 before the buffer is full throws.
        inputStream.Position = 0;
        byte[] verifiedBytes = new byte[checked((int)inputStream.Length)];
        for (int verifiedRead = 0; verifiedRead < verifiedBytes.Length;)
        {
            token.ThrowIfCancellationRequested();
            int copied = inputStream.Read(verifiedBytes, verifiedRead, verifiedBytes.Length - verifiedRead);
            if (copied == 0) throw new EndOfStreamException();
            verifiedRead += copied;
        }
        using var redacted = new PdfDocument();
        for (int index = 0; index < geometry.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            ConversionProgressContext.Report("RasterRedaction", index, geometry.Length, index + 1);
            var g = geometry[index];
            (int width, int height) = PixelSize(g, request.PdfImageDpi);
            // Rendering uses the in-memory snapshot, not the path, with an explicit pixel size. A
            // result of any other size aborts rather than having rectangles placed on a scaled
            // image.
            using var rendered = PDFtoImage.Conversion.ToImage(verifiedBytes, index, request.InputPassword, new RenderOptions
            {
                Dpi = request.PdfImageDpi,
                Width = width,
                Height = height,
                UseTiling = true
            });
            if (rendered.Width != width || rendered.Height != height)
                throw new InvalidDataException(UiText.T("渲染尺寸与可见页几何不一致，未猜测遮盖位置。"));
            // Drawing onto an opaque canvas cleared to white flattens any transparency in the
            // render. The black paint uses Src blending without antialiasing, so each covered
            // pixel is replaced by pure black with no blended edge pixels.
            using var masked = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            using (var canvas = new SKCanvas(masked))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(rendered, 0, 0);
                using var black = new SKPaint { Color = SKColors.Black, IsAntialias = false, BlendMode = SKBlendMode.Src };
                foreach (var region in options.Regions.Where(r => r.Page == index + 1))
                {
                    var rect = PixelRect(region, g, width, height);
                    canvas.DrawRect(new SKRect(rect.LeftPixel, rect.TopPixel, rect.RightPixel, rect.BottomPixel), black);
                }
            }
            token.ThrowIfCancellationRequested();
            // The masked bitmap is encoded as PNG and becomes the only content of a page in a
            // fresh document. That page is sized to the visible page in points, so no objects from
            // the source document are carried over.
            using var encoded = masked.Encode(SKEncodedImageFormat.Png, 100) ?? throw new IOException(UiText.T("无法编码遮盖后的页面。"));
            using var encodedStream = new MemoryStream(encoded.ToArray(), writable: false);
            using var image = PdfSharp.Drawing.XImage.FromStream(encodedStream);
            var page = redacted.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(g.Width);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(g.Height);
            using var painter = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            painter.DrawImage(image, 0, 0, g.Width, g.Height);
            log(string.Format("Rasterized redaction page {0}/{1}; {2} rectangle(s).", index + 1, geometry.Length, options.Regions.Count(r => r.Page == index + 1)));
        }
        token.ThrowIfCancellationRequested();
        redacted.Save(output);
        token.ThrowIfCancellationRequested();
        // Verify reads back the saved file using the same geometry, plan and DPI. The source
        // fingerprint is rechecked only after Verify succeeds.
        Verify(output, geometry, options, request.PdfImageDpi, token);
        if (!fingerprint.MatchesCurrent())
            throw new IOException(UiText.T("遮盖期间源PDF已变化。"));
        log("Verified independent lossless raster PDF: no native text, original attachments, forms, annotations or metadata; selected pixels are opaque black. Rasterization discards vector and interactive content.");
    }

    /// <summary>
    /// Converts points to pixels at 72 points per inch, rounding up. For example, 612 pt gives
    /// ceil(1275.0) = 1275 at 150 DPI and 850 at 100 DPI. Each side must be 1..16384, and the
    /// product may be at most 16,000,000.
    /// </summary>
    private static (int Width, int Height) PixelSize(PdfManualTableGeometry geometry, int dpi)
    {
        int width = (int)Math.Ceiling(geometry.Width * dpi / 72.0);
        int height = (int)Math.Ceiling(geometry.Height * dpi / 72.0);
        if (width is < 1 or > 16384 || height is < 1 or > 16384 || (long)width * height > 16_000_000)
            throw new NotSupportedException(UiText.T("遮盖每页限1600万像素，宽高不超过16384，请降低DPI。"));
        return (width, height);
    }

    /// <summary>
    /// Maps a region from PDF points with a bottom-left origin to pixel edges with a top-left
    /// origin, flipping Y against the page height. Floor on left and top and Ceiling on right and
    /// bottom make the pixel rectangle cover the whole point rectangle. For example, on a 612x792
    /// page rendered at 1275x1650, region 72,72 to 144,144 gives left 150, top floor(648*1650/792)
    /// = 1350, right 300 and bottom ceil(720*1650/792) = 1500.
    /// </summary>
    internal static (int LeftPixel, int TopPixel, int RightPixel, int BottomPixel) PixelRect(
        PdfRasterRedactionRegion region,
        PdfManualTableGeometry geometry,
        int width,
        int height) => (
            (int)Math.Floor(region.Left * width / geometry.Width),
            (int)Math.Floor((geometry.Height - region.Top) * height / geometry.Height),
            (int)Math.Ceiling(region.Right * width / geometry.Width),
            (int)Math.Ceiling((geometry.Height - region.Bottom) * height / geometry.Height));
}
