using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Office3Convert.Core;

/// <summary>Nine anchor positions on the page; all distinct (the desktop keys a dictionary by them).</summary>
public enum PdfWatermarkPosition
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    Center,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}

/// <summary>Rules and side inputs of configured PDF watermarks and page numbers.</summary>
public static class PdfWatermarkPolicy
{
    /// <summary>Image types the PDF writer can place.</summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"];

    /// <summary>Page-number style: small black numbers centred at the bottom, counted from 1.</summary>
    public static PdfWatermarkOptions NumberingDefaults() => new()
    {
        Position = PdfWatermarkPosition.BottomCenter,
        FontSizePoints = 10,
        Color = "#000000",
        Opacity = 1,
        AngleDegrees = 0,
        MarginPoints = 18,
        StartNumber = 1,
        IncludePageCount = true
    };

    public static void Validate(PdfWatermarkOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (!Enum.IsDefined(typeof(PdfWatermarkPosition), options.Position))
            throw new ArgumentException(UiText.T("请选择水印位置。"));
        if (!InRange(options.FontSizePoints, 4, 400)) throw new ArgumentException(UiText.T("水印字号须为4～400点。"));
        ParseColor(options.Color, out _, out _, out _);
        if (!InRange(options.Opacity, 0, 1)) throw new ArgumentException(UiText.T("水印透明度须为0～1。"));
        if (!InRange(options.AngleDegrees, -180, 180)) throw new ArgumentException(UiText.T("水印角度须为-180～180度。"));
        if (!InRange(options.MarginPoints, 0, 1440)) throw new ArgumentException(UiText.T("水印页边距须为0～1440点。"));
        if (!InRange(options.ImageWidthPoints, 1, 14400)) throw new ArgumentException(UiText.T("水印图片宽度须为1～14400点。"));
        if (options.StartNumber is < 0 or > 1000000) throw new ArgumentException(UiText.T("页码起始编号须为0～1000000。"));
        if (options.ImagePath is { } path &&
            (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || Array.IndexOf(ImageExtensions, Path.GetExtension(path).ToLowerInvariant()) < 0))
            throw new ArgumentException(UiText.T("水印图片须为PNG、JPEG、BMP、GIF或WebP文件的完整路径。"));
    }

    /// <summary>The watermark image is a side input of the watermark job, fingerprinted with the inputs.</summary>
    public static IEnumerable<string> Inputs(ConversionRequest request) =>
        request.PdfWatermarkOptions?.ImagePath is { } path && !string.IsNullOrWhiteSpace(path) &&
        request.Operation == ConversionOperation.WatermarkPdf
            ? new[] { path }
            : Array.Empty<string>();

    /// <summary>SHA-256 of the watermark image, or an empty string when there is none.</summary>
    public static string ImageFingerprint(PdfWatermarkOptions? options) =>
        options?.ImagePath is { } path && !string.IsNullOrWhiteSpace(path)
            ? ConversionInputFingerprint.Capture(path).Sha256
            : string.Empty;

    internal static void ParseColor(string color, out byte red, out byte green, out byte blue)
    {
        if (color is null || color.Length != 7 || color[0] != '#' ||
            !int.TryParse(color.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException(UiText.T("水印颜色须为#RRGGBB。"));
        red = (byte)(value >> 16); green = (byte)(value >> 8); blue = (byte)value;
    }

    private static bool InRange(double value, double minimum, double maximum) =>
        !double.IsNaN(value) && value >= minimum && value <= maximum;
}
