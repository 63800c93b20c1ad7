/*
 * Enforces a JPEG byte budget for ImageToJpg and flattens alpha for JPEG output. ValidateRequest
 * runs first and requires JpegQuality to lie between the target's minimum quality and 100. Save
 * then encodes in memory only and writes the single chosen encoding, and ValidateOutput rechecks
 * the written sizes. ImageJpegBackground is separate and stateless: it turns any source into an
 * opaque, frozen BGRA bitmap over a parsed colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Office3Convert.Core;

/// <summary>
/// Encodes one JPEG frame under a byte target. The requested quality is the ceiling and is tried
/// first; then the minimum quality, which settles whether the target can be met at all; then a
/// bisection between them. The highest quality that met the target is written.
/// </summary>
public static class ImageJpegTargetEncoder
{
    public const long MinimumTargetBytes = 1024;
    public const long MaximumTargetBytes = 128L * 1024 * 1024;

    public static void ValidateOptions(ImageJpegTargetOptions options)
    {
        if (options is null) throw new ArgumentException(UiText.T("JPEG目标参数为空。"));
        if (options.TargetBytes is < MinimumTargetBytes or > MaximumTargetBytes)
            throw new ArgumentException(UiText.T("JPEG目标体积须为1024字节～128MiB。"));
        // MaximumAttempts counts every encode, including the ceiling and floor tries, so a minimum
        // of 2 leaves room for both.
        if (options.MinimumQuality is < 1 or > 100 || options.MaximumAttempts is < 2 or > 12)
            throw new ArgumentException(UiText.T("JPEG最低质量须为1～100，尝试次数须为2～12。"));
    }

    public static void ValidateRequest(ConversionRequest request)
    {
        var options = request.ImageJpegTargetOptions;
        if (options is null) return;
        if (request.Operation != ConversionOperation.ImageToJpg) throw new ArgumentException(UiText.T("目标体积只用于图片转JPEG。"));
        ValidateOptions(options);
        if (request.JpegQuality < options.MinimumQuality || request.JpegQuality > 100)
            throw new ArgumentException(UiText.T("JPEG质量上限须不低于目标最低质量且不超过100。"));
    }

    public static void Save(BitmapFrame frame, string path, int quality, ImageJpegTargetOptions options,
        Action<string> log, CancellationToken token)
    {
        ValidateOptions(options);
        // The caller's quality is clamped, so 0 or 150 become 1 or 100. The floor never exceeds
        // it, so a floor of 80 with quality 60 only ever tries 60.
        int ceiling = PlatformCompatibility.Clamp(quality, 1, 100);
        int floor = Math.Min(options.MinimumQuality, ceiling);
        int attempts = 0;
        byte[]? best = null;
        int bestQuality = 0;
        var tried = new List<string>();
        // Each call counts against MaximumAttempts and records "q<quality>=<bytes>" for the error
        // and log. A passing encoding's bytes are kept only when its quality beats the best so
        // far.
        bool Fits(int candidate)
        {
            token.ThrowIfCancellationRequested();
            attempts++;
            var encoder = new JpegBitmapEncoder { QualityLevel = candidate };
            encoder.Frames.Add(frame);
            using var buffer = new MemoryStream();
            encoder.Save(buffer);
            tried.Add(string.Format(CultureInfo.InvariantCulture, "q{0}={1}", candidate, buffer.Length));
            if (buffer.Length > options.TargetBytes) return false;
            if (candidate > bestQuality) { best = buffer.ToArray(); bestQuality = candidate; }
            return true;
        }
        // If the ceiling passes, the floor is never encoded and the loop below does not run. When
        // floor equals ceiling, a failed ceiling throws at once instead of encoding the same
        // quality twice.
        if (!Fits(ceiling) && (floor == ceiling || !Fits(floor)))
            throw new InvalidDataException(UiText.F($"JPEG在最低质量{floor}仍超过目标{options.TargetBytes}字节（{string.Join(", ", tried)}）。"));
        // The target lies between a failing high and a passing low quality.
        int low = bestQuality, high = ceiling;
        // Example: ceiling 90, floor 30, six attempts. 90 fails and 30 passes; then 60 passes, 75
        // fails, 67 passes and 71 fails on the sixth attempt, so quality 67 is written. The loop
        // also stops once low and high are adjacent.
        while (best is not null && bestQuality < ceiling && high - low > 1 && attempts < options.MaximumAttempts)
        {
            int middle = low + (high - low) / 2;
            if (Fits(middle)) low = middle; else high = middle;
        }
        token.ThrowIfCancellationRequested();
        // The file is created only after the search ends, so a cancel or an unreachable target
        // leaves no partial output.
        using (var stream = File.Create(path)) stream.Write(best!, 0, best!.Length);
        log(string.Format(CultureInfo.InvariantCulture, "JPEG target {0}: quality {1}, {2} bytes, {3} attempt(s) ({4}).",
            Path.GetFileName(path), bestQuality, best.Length, attempts, string.Join(", ", tried)));
    }

    /// <summary>Every delivered JPEG must meet the byte target.</summary>
    public static void ValidateOutput(ConversionRequest request, IReadOnlyList<string> outputPaths)
    {
        var options = request.ImageJpegTargetOptions;
        if (options is null || request.Operation != ConversionOperation.ImageToJpg) return;
        foreach (var path in outputPaths)
            if (new FileInfo(path).Length > options.TargetBytes)
                throw new InvalidDataException(UiText.F($"JPEG输出{Path.GetFileName(path)}超过目标{options.TargetBytes}字节。"));
    }
}

/// <summary>
/// JPEG has no alpha: transparent and translucent pixels are composited in sRGB over an explicit
/// #RRGGBB background.
/// </summary>
public static class ImageJpegBackground
{
    public static void Validate(string? color) => Parse(color);

    public static BitmapSource Composite(BitmapSource source, string color, CancellationToken token)
    {
        var (red, green, blue) = Parse(color);
        // Non-BGRA sources are converted first, so every pixel is four bytes in B, G, R, A order,
        // which the loop's offsets rely on.
        var converted = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int stride = checked(source.PixelWidth * 4);
        var pixels = new byte[checked(stride * source.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        for (int y = 0; y < source.PixelHeight; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int offset = y * stride, end = offset + stride; offset < end; offset += 4)
            {
                int alpha = pixels[offset + 3];
                pixels[offset] = Blend(pixels[offset], blue, alpha);
                pixels[offset + 1] = Blend(pixels[offset + 1], green, alpha);
                pixels[offset + 2] = Blend(pixels[offset + 2], red, alpha);
                pixels[offset + 3] = 255;
            }
        }
        var result = BitmapSource.Create(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// This is a straight-alpha mix rounded to nearest. Value 200 over background 255 at alpha 128
    /// gives (25600 + 32385 + 127) / 255 = 227. Alpha 255 returns the value unchanged, and alpha 0
    /// returns the background.
    /// </summary>
    private static byte Blend(byte value, byte background, int alpha) =>
        (byte)((value * alpha + background * (255 - alpha) + 127) / 255);

    private static (byte Red, byte Green, byte Blue) Parse(string? color)
    {
        if (color is null || color.Length != 7 || color[0] != '#' ||
            !int.TryParse(color.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException(UiText.T("JPEG背景颜色须为#RRGGBB。"));
        // The colour must be '#' plus exactly six hex digits, with no sign or spaces. '#FF8000'
        // gives red 255, green 128, blue 0.
        return ((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }
}
