/*
 * Renders chosen PDF pages to PNG or JPEG files with PDFtoImage and SkiaSharp. RenderToImages
 * reads the PDF once, resolves the page indexes, and builds every output name, rejecting
 * collisions before writing anything. For each page it then checks cancellation, reports progress
 * before and after, renders, optionally converts to grayscale, and encodes. Grayscale conversion
 * round-trips the bitmap through PNG and WPF imaging to get 8-bit gray. RenderBoundPage renders
 * one page at an explicit pixel size for internal callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PDFtoImage;
using SkiaSharp;

namespace Office3Convert.Core;

public sealed class PdfImageRenderer
{
    const int DefaultDpi = 144;
    static readonly HashSet<char> InvalidFileNameChars = new(Path.GetInvalidFileNameChars());

    internal static SKBitmap RenderBoundPage(byte[] pdf, int pageIndex, int dpi, int width, int height, string? password, bool grayscale)
    {
        var color = Conversion.ToImage(pdf, pageIndex, NormalizePassword(password), new RenderOptions { Dpi = dpi, Width = width, Height = height, UseTiling = true });
        if (!grayscale) return color;
        // The colour bitmap is disposed once the grayscale copy exists; the caller owns whichever
        // bitmap is returned.
        using (color) return CreateGrayscaleBitmap(color);
    }

    public IReadOnlyList<string> RenderToImages(
        string inputFile,
        string outputDirectory,
        PdfImageFormat format,
        string? pageRange,
        string? inputPassword,
        int jpegQuality,
        int dpi,
        bool grayscale,
        string? fileNamePattern,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outputDirectory);
        var normalizedDpi = NormalizeDpi(dpi);

        log($"Rendering PDF pages with PDFtoImage: {Path.GetFileName(inputFile)} at {normalizedDpi} DPI.");
        var pdf = File.ReadAllBytes(inputFile);
        var pageCount = Conversion.GetPageCount(pdf, NormalizePassword(inputPassword));
        // A blank range selects every page.
        var pageIndexes = string.IsNullOrWhiteSpace(pageRange)
            ? PdfPageRangeParser.AllPageIndexes(pageCount)
            : PdfPageRangeParser.ParsePageIndexes(pageRange ?? string.Empty, pageCount);

        var outputs = new List<string>();
        var options = new RenderOptions { Dpi = normalizedDpi, UseTiling = true };
        var inputStem = PathHelpers.SafeFileStem(inputFile);
        var extension = format == PdfImageFormat.Png ? ".png" : ".jpg";
        var outputFiles = pageIndexes.Select(pageIndex => Path.Combine(outputDirectory, BuildPageFileName(
                fileNamePattern, inputStem, pageIndex + 1, extension))).ToArray();
        // Full paths are compared ignoring case. A pattern without {page}, such as "scan", maps
        // every page to scan.png, so the collision is caught here before any file is written.
        var duplicate = outputFiles.GroupBy(Path.GetFullPath, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null) throw new InvalidOperationException("Image file name pattern produces duplicate output '" + Path.GetFileName(duplicate.Key) + "'. Include {page} in the pattern.");

        for (var position = 0; position < pageIndexes.Count; position++)
        {
            var pageIndex = pageIndexes[position];
            cancellationToken.ThrowIfCancellationRequested();
            // Reports the page as started; the matching call after encoding reports it as done.
            ConversionProgressContext.Report("Rendering", position, pageIndexes.Count, pageIndex + 1);
            var outputFile = outputFiles[position];
            using var color = Conversion.ToImage(pdf, pageIndex, NormalizePassword(inputPassword), options);
            // This is null when colour output is wanted, and the encoding target then falls back
            // to the colour bitmap.
            using var prepared = grayscale ? CreateGrayscaleBitmap(color) : null;
            using var output = File.Create(outputFile);
            var target = prepared ?? color;
            // PNG ignores the quality value. JPEG quality is clamped to 1-100 only for the Jpeg
            // format, and any other non-PNG format is encoded as JPEG at 100.
            var encoded = format == PdfImageFormat.Png
                ? target.Encode(output, SKEncodedImageFormat.Png, 100)
                : target.Encode(output, SKEncodedImageFormat.Jpeg, format == PdfImageFormat.Jpeg ? PlatformCompatibility.Clamp(jpegQuality, 1, 100) : 100);
            if (!encoded) throw new IOException("Could not encode image output: " + outputFile);
            outputs.Add(outputFile);
            log($"Rendered page {position + 1}/{pageIndexes.Count}: {Path.GetFileName(outputFile)}.");
            ConversionProgressContext.Report("Rendering", position + 1, pageIndexes.Count, pageIndex + 1);
        }

        return outputs;
    }

    static string? NormalizePassword(string? password) => string.IsNullOrWhiteSpace(password) ? null : password;

    static int NormalizeDpi(int dpi)
    {
        // Zero or a negative value selects 144; otherwise 10 becomes 36 and 2000 becomes 1200.
        return dpi > 0 ? PlatformCompatibility.Clamp(dpi, 36, 1200) : DefaultDpi;
    }

    internal static string BuildPageFileName(string? pattern, string inputStem, int pageNumber, string extension)
    {
        // The template loses any directory and extension, then its tokens are replaced ignoring
        // case. Example: stem "report", page 7, pattern "{stem}-{page:0000}.png" and extension
        // .jpg give report-0007.jpg.
        var template = string.IsNullOrWhiteSpace(pattern) ? "page_{page:0000}" : pattern!.Trim();
        var fileName = Path.GetFileNameWithoutExtension(template).Replace("{stem}", inputStem, StringComparison.OrdinalIgnoreCase)
            .Replace("{page:0000}", pageNumber.ToString("0000"), StringComparison.OrdinalIgnoreCase)
            .Replace("{page}", pageNumber.ToString(), StringComparison.OrdinalIgnoreCase);
        fileName = SanitizeFileName(fileName);
        // Falls back to the default name when substitution and sanitizing leave nothing but
        // whitespace.
        if (string.IsNullOrWhiteSpace(fileName)) fileName = $"page_{pageNumber:0000}";
        return fileName + extension;
    }

    static string SanitizeFileName(string fileName) => new(fileName.Select(character => InvalidFileNameChars.Contains(character) ? '_' : character).ToArray());

    static SKBitmap CreateGrayscaleBitmap(SKBitmap source)
    {
        // The Skia bitmap is handed to WPF as PNG bytes, and OnLoad caching reads the whole frame
        // up front. The Gray8 result is encoded back to PNG and decoded into a new SKBitmap.
        using var data = source.Encode(SKEncodedImageFormat.Png, 100) ?? throw new IOException("Could not encode the rendered page for grayscale conversion.");
        using var stream = new MemoryStream(data.ToArray(), false);
        var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(decoder.Frames[0], System.Windows.Media.PixelFormats.Gray8, null, 0);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(converted));
        using var output = new MemoryStream();
        encoder.Save(output);
        // Rewinds the stream so decoding starts at the first byte.
        output.Position = 0;
        return SKBitmap.Decode(output) ?? throw new IOException("Could not decode the grayscale page image.");
    }
}
