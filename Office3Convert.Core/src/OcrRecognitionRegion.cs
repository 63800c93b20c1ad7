using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PDFtoImage;
using SkiaSharp;

namespace Office3Convert.Core;

/// <summary>
/// A user-confirmed pixel rectangle on one page rendered at Dpi; RasterWidth and RasterHeight are
/// the full render size, so the region binds to the exact page geometry of SourceSha256.
/// </summary>
public sealed record OcrRecognitionRegion
{
    public string SourceSha256 { get; init; } = "";
    public bool Confirmed { get; init; }
    public int Page { get; init; }
    public int Dpi { get; init; }
    public int RasterWidth { get; init; }
    public int RasterHeight { get; init; }
    public int Left { get; init; }
    public int Top { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}

/// <summary>Tesseract page-segmentation modes usable on a region; the value is passed as --psm.</summary>
public enum OcrRegionSegmentationMode
{
    SingleColumn = 4,
    SingleBlock = 6,
    SingleLine = 7,
    SingleWord = 8,
    SparseText = 11
}

public static class OcrRecognitionRegionPolicy
{
    /// <summary>Refuses an unconfirmed region or one whose rectangle leaves its raster.</summary>
    public static void Validate(OcrRecognitionRegion region)
    {
        if (region is null || !region.Confirmed)
            throw new ArgumentException(UiText.T("OCR选区须明确确认。"));
        if (!Regex.IsMatch(region.SourceSha256 ?? "", "^[0-9a-fA-F]{64}$") || region.Page is < 1 or > 500 ||
            region.Dpi is < 36 or > 1200 || region.RasterWidth is < 1 or > 100000 || region.RasterHeight is < 1 or > 100000 ||
            region.Left < 0 || region.Top < 0 || region.Width < 1 || region.Height < 1 ||
            (long)region.Left + region.Width > region.RasterWidth || (long)region.Top + region.Height > region.RasterHeight)
            throw new ArgumentException(UiText.T("OCR选区须绑定源指纹、页和DPI，且完整位于页面光栅内。"));
    }

    /// <summary>Region OCR crops a Modern render, so a runtime without it refuses any region.</summary>
    internal static void ValidateRuntime(ConversionRequest request, bool modernRasterAvailable)
    {
        if (!modernRasterAvailable && request.PerPageOcrOptions?.Pages.Any(page => page.RecognitionRegion != null) == true)
            throw new NotSupportedException(UiText.T("区域OCR需要可用的现代图像引擎；Win7路径不支持此参数。"));
    }
}

/// <summary>
/// The region of the page now being recognised, flowing with async calls. Dispose restores the
/// enclosing value, so contexts must be disposed in reverse order of creation.
/// </summary>
internal sealed class OcrRecognitionRegionContext : IDisposable
{
    private static readonly AsyncLocal<OcrRecognitionRegionContext?> Current = new();
    private readonly OcrRecognitionRegionContext? _previous;
    private readonly OcrRecognitionRegion? _region;

    internal static OcrRecognitionRegion? Region => Current.Value?._region;

    internal OcrRecognitionRegionContext(OcrRecognitionRegion? region)
    {
        if (region != null) OcrRecognitionRegionPolicy.Validate(region);
        _previous = Current.Value;
        _region = region;
        Current.Value = this;
    }

    public void Dispose() => Current.Value = _previous;

    /// <summary>
    /// Renders the page; with an active region the page is rendered at the region's raster size
    /// (the size its preview had) and only the region's rectangle is returned.
    /// </summary>
    internal static SKBitmap Render(byte[] pdf, int pageIndex, int dpi, string? password)
    {
        if (Region is not { } region) return Conversion.ToImage(pdf, pageIndex, password, new RenderOptions { Dpi = dpi });
        if (region.Page != pageIndex + 1 || region.Dpi != dpi)
            throw new IOException(UiText.T("选区与当前页几何或DPI不一致，请重新选择区域。"));
        using (var page = PdfImageRenderer.RenderBoundPage(pdf, pageIndex, dpi, region.RasterWidth, region.RasterHeight, password, false))
        {
            if (page.Width != region.RasterWidth || page.Height != region.RasterHeight)
                throw new IOException(UiText.T("选区与当前页几何或DPI不一致，请重新选择区域。"));
            var crop = new SKBitmap(region.Width, region.Height, page.ColorType, page.AlphaType);
            using var canvas = new SKCanvas(crop);
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(page, SKRect.Create(region.Left, region.Top, region.Width, region.Height),
                SKRect.Create(0, 0, region.Width, region.Height));
            return crop;
        }
    }
}

public static class OcrRegionSegmentationPolicy
{
    /// <summary>Only Tesseract takes a segmentation mode; another engine is refused rather than ignoring it.</summary>
    internal static void DemandEngine(IOcrEngineAdapter engine)
    {
        if (OcrRegionSegmentationContext.Mode.HasValue && engine.Kind != OcrEngineKind.Tesseract)
            throw new NotSupportedException(UiText.T("区域分段只支持Tesseract。"));
    }

    internal static void ValidateRuntime(ConversionRequest request)
    {
        if (request.PerPageOcrOptions?.Pages.Any(page => page.SegmentationMode.HasValue) != true) return;
        if (request.OcrEnginePreference == OcrEnginePreference.Windows ||
            TesseractOcrEngineAdapter.FindExecutable(request.ToolsDirectory) is null)
            throw new NotSupportedException(UiText.T("区域分段需要可用的Tesseract，不能使用或回退到Windows OCR。"));
    }
}

/// <summary>The segmentation mode of the region now being recognised; null leaves the engine's own layout analysis.</summary>
internal sealed class OcrRegionSegmentationContext : IDisposable
{
    private static readonly AsyncLocal<OcrRegionSegmentationContext?> Current = new();
    private readonly OcrRegionSegmentationContext? _previous;
    private readonly OcrRegionSegmentationMode? _mode;

    internal static OcrRegionSegmentationMode? Mode => Current.Value?._mode;

    internal OcrRegionSegmentationContext(OcrRegionSegmentationMode? mode)
    {
        if (mode is { } value && !Enum.IsDefined(value))
            throw new ArgumentException(UiText.T("分段模式须为支持的枚举值。"));
        _previous = Current.Value;
        _mode = mode;
        Current.Value = this;
    }

    public void Dispose() => Current.Value = _previous;
}
