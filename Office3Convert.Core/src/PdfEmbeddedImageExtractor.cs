/*
 * Extracts the embedded images from the chosen pages of a PDF with PdfPig and writes each one to
 * its own file in the output directory. ExtractImages opens the document, with a password if one
 * is given, and turns the page range into zero-based page indexes. It then walks each page's
 * images. GetImageBytes picks the bytes and extension for each image, and DetectRawExtension
 * sniffs the format when the image is not turned into PNG. Cancellation is checked before each
 * page and each image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Office3Convert.Core;

public sealed class PdfEmbeddedImageExtractor
{
    public IReadOnlyList<string> ExtractImages(string inputFile, string outputDirectory, string? pageRange, string? inputPassword, Action<string> log, System.Threading.CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outputDirectory);
        log("Extracting embedded PDF images with PdfPig: " + Path.GetFileName(inputFile) + ".");
        // The document is disposed when the method exits, even if cancellation or a write throws;
        // files already written stay on disk.
        using var document = OpenDocument(inputFile, inputPassword);
        var pageIndexes = string.IsNullOrWhiteSpace(pageRange)
            ? PdfPageRangeParser.AllPageIndexes(document.NumberOfPages)
            : PdfPageRangeParser.ParsePageIndexes(pageRange ?? string.Empty, document.NumberOfPages);
        var outputFiles = new List<string>();
        var processedPages = 0;
        foreach (var pageIndex in pageIndexes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Indexes are zero-based, but GetPage and file names use one-based numbers, e.g. index
            // 0 gives page 1 and page_0001_image_0001.png.
            var pageNumber = pageIndex + 1;
            // Progress is reported before the page with the count done so far, and again after the
            // increment, so each page is bracketed.
            ConversionProgressContext.Report("Extracting", processedPages, pageIndexes.Count, pageNumber);
            var page = document.GetPage(pageNumber);
            var imageIndex = 0;
            foreach (var image in page.GetImages())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The image counter restarts on each page, so only the page and image numbers
                // together make a name unique, and WriteAllBytes overwrites any existing file.
                imageIndex++;
                var (bytes, extension) = GetImageBytes(image);
                var path = Path.Combine(outputDirectory, string.Format(CultureInfo.InvariantCulture, "page_{0:0000}_image_{1:0000}{2}", pageNumber, imageIndex, extension));
                File.WriteAllBytes(path, bytes);
                outputFiles.Add(path);
                log(string.Format(CultureInfo.InvariantCulture, "Extracted image {0} from page {1}: {2}.", imageIndex, pageNumber, Path.GetFileName(path)));
            }
            if (imageIndex == 0)
            {
                log(string.Format(CultureInfo.InvariantCulture, "No embedded images found on page {0}.", pageNumber));
            }
            processedPages++;
            ConversionProgressContext.Report("Extracting", processedPages, pageIndexes.Count, pageNumber);
        }
        // Callers get an exception, not an empty list, when the selected pages hold no images.
        if (outputFiles.Count == 0)
        {
            throw new InvalidOperationException("No embedded images were found in the selected PDF pages.");
        }
        return outputFiles;
    }

    private static PdfDocument OpenDocument(string inputFile, string? inputPassword)
    {
        if (!string.IsNullOrWhiteSpace(inputPassword))
        {
            return PdfDocument.Open(inputFile, new ParsingOptions { Password = inputPassword ?? string.Empty });
        }
        return PdfDocument.Open(inputFile);
    }

    private static (byte[] Bytes, string Extension) GetImageBytes(IPdfImage image)
    {
        // PNG conversion is tried first, then decoded bytes, and the raw stream saved as .bin is
        // the last resort.
        if (image.TryGetPng(out var pngBytes))
        {
            return (pngBytes, ".png");
        }
        if (image.TryGetBytesAsMemory(out var rawBytes))
        {
            var bytes = rawBytes.ToArray();
            return (bytes, DetectRawExtension(bytes));
        }
        return (image.RawMemory.ToArray(), ".bin");
    }

    private static string DetectRawExtension(byte[] bytes)
    {
        // Only the leading signature bytes are compared, and unrecognised data keeps .bin; the PNG
        // test needs eight bytes but checks four.
        if (bytes.Length >= 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff)
        {
            return ".jpg";
        }
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4e && bytes[3] == 0x47)
        {
            return ".png";
        }
        if (bytes.Length >= 4 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
        {
            return ".gif";
        }
        return ".bin";
    }
}
