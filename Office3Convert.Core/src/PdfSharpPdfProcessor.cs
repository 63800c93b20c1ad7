/*
 * Performs whole-document PDF edits with PDFsharp: merging, filtering pages, splitting into single
 * pages, extracting, deleting, rotating, watermarking, and encrypting or decrypting. Each public
 * operation follows the same path. It opens each source through OpenImportDocument, copies the
 * wanted pages into a fresh PdfDocument with AddPage, optionally changes the copied pages or
 * document settings, then writes the result through SaveDocument. Page ranges arrive as text, and
 * PdfPageRangeParser turns them into zero-based page indexes, either directly or through
 * ResolveOptionalPageIndexes. Cancellation is checked inside every page loop, and progress is
 * reported under the "Building" stage as pages are processed.
 */
namespace Office3Convert.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

public sealed class PdfSharpPdfProcessor
{
    /// <summary>
    /// Concatenates the pages of the inputs, in list order, into one document, and opens every
    /// input with the same password. While pages are appended, the progress total passed is null,
    /// because the final count is known only after the last file is read; the closing report passes
    /// the finished page count in both positions.
    /// </summary>
    public void Merge(IReadOnlyList<string> inputFiles, string outputPath, string? inputPassword, Action<string> log, CancellationToken cancellationToken)
    {
        using var output = new PdfDocument();
        ConversionProgressContext.Report("Building", 0, null, null);
        foreach (var inputFile in inputFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            log($"Reading PDF with PDFsharp: {Path.GetFileName(inputFile)}.");
            using var input = OpenImportDocument(inputFile, inputPassword);
            log($"Adding {input.PageCount} page(s) from {Path.GetFileName(inputFile)}.");
            for (var pageIndex = 0; pageIndex < input.PageCount; pageIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                output.AddPage(input.Pages[pageIndex]);
                ConversionProgressContext.Report("Building", output.PageCount, null, pageIndex + 1);
            }
        }

        ConversionProgressContext.Report("Building", output.PageCount, output.PageCount, null);
        SaveDocument(output, outputPath);
    }

    /// <summary>
    /// Pages are copied in source order, because the loop walks the source and only consults the
    /// selection set; a range naming page 5 and then page 2 still yields page 2 first. With no
    /// range, every page is kept.
    /// </summary>
    public void Optimize(string inputFile, string outputPath, string? pageRange, string? inputPassword, Action<string> log, CancellationToken cancellationToken)
    {
        log($"Optimizing PDF by rewriting pages with PDFsharp: {Path.GetFileName(inputFile)}.");
        using var input = OpenImportDocument(inputFile, inputPassword);
        var selectedPages = ResolveOptionalPageIndexes(pageRange, input.PageCount);
        using var output = new PdfDocument();
        ConversionProgressContext.Report("Building", 0, selectedPages.Count, null);
        for (var pageIndex = 0; pageIndex < input.PageCount; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!selectedPages.Contains(pageIndex))
            {
                continue;
            }

            output.AddPage(input.Pages[pageIndex]);
            log($"Optimized page {pageIndex + 1}/{input.PageCount}.");
            ConversionProgressContext.Report("Building", output.PageCount, selectedPages.Count, pageIndex + 1);
        }

        SaveDocument(output, outputPath);
    }

    /// <summary>
    /// Writes each page to its own file, named by its one-based number padded to four digits, so
    /// page 7 becomes page_0007.pdf, and returns the paths in page order. Files that already exist
    /// with those names are replaced, because SaveDocument opens with FileMode.Create.
    /// </summary>
    public IReadOnlyList<string> Burst(string inputFile, string outputDirectory, string? inputPassword, Action<string> log, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outputDirectory);
        var outputs = new List<string>();

        log($"Splitting PDF with PDFsharp: {Path.GetFileName(inputFile)}.");
        using var input = OpenImportDocument(inputFile, inputPassword);
        ConversionProgressContext.Report("Building", 0, input.PageCount, null);
        for (var index = 0; index < input.PageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var output = new PdfDocument();
            output.AddPage(input.Pages[index]);
            var target = Path.Combine(outputDirectory, $"page_{index + 1:0000}.pdf");
            SaveDocument(output, target);
            outputs.Add(target);
            log($"Split page {index + 1}/{input.PageCount}.");
            ConversionProgressContext.Report("Building", index + 1, input.PageCount, index + 1);
        }

        return outputs;
    }

    /// <summary>
    /// The output follows the order of the parsed index list rather than source order, so the range
    /// decides page order. Page labels are copied afterwards with the same list, which maps each
    /// output position back to its source page.
    /// </summary>
    public void ExtractPages(string inputFile, string outputPath, string pageRange, string? inputPassword, Action<string> log, CancellationToken cancellationToken)
    {
        log($"Extracting PDF pages with PDFsharp: {Path.GetFileName(inputFile)}.");
        using var input = OpenImportDocument(inputFile, inputPassword);
        var pageIndexes = PdfPageRangeParser.ParsePageIndexes(pageRange, input.PageCount);
        using var output = new PdfDocument();
        ConversionProgressContext.Report("Building", 0, pageIndexes.Count, null);
        for (var outputIndex = 0; outputIndex < pageIndexes.Count; outputIndex++)
        {
            var pageIndex = pageIndexes[outputIndex];
            cancellationToken.ThrowIfCancellationRequested();
            output.AddPage(input.Pages[pageIndex]);
            log($"Extracted page {outputIndex + 1}/{pageIndexes.Count}.");
            ConversionProgressContext.Report("Building", outputIndex + 1, pageIndexes.Count, pageIndex + 1);
        }

        PdfPageLabelProcessor.CopyMapped(input, output, pageIndexes, cancellationToken);
        SaveDocument(output, outputPath);
    }

    /// <summary>
    /// inputPassword only opens the source. ownerPassword and userPassword are applied to the new
    /// document after every page has been copied, and before it is saved.
    /// </summary>
    public void Encrypt(string inputFile, string outputPath, string? inputPassword, string? ownerPassword, string? userPassword, Action<string> log, CancellationToken cancellationToken)
    {
        log($"Encrypting PDF with PDFsharp: {Path.GetFileName(inputFile)}.");
        using var input = OpenImportDocument(inputFile, inputPassword);
        using var output = new PdfDocument();
        ConversionProgressContext.Report("Building", 0, input.PageCount, null);
        for (var index = 0; index < input.PageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            output.AddPage(input.Pages[index]);
            log($"Copied page {index + 1}/{input.PageCount} for encryption.");
            ConversionProgressContext.Report("Building", index + 1, input.PageCount, index + 1);
        }

        ApplySecurity(output, ownerPassword, userPassword);
        SaveDocument(output, outputPath);
    }

    /// <summary>
    /// Pages are copied into a new document on which no security settings are set, so the source's
    /// password is needed only for reading.
    /// </summary>
    public void Decrypt(string inputFile, string outputPath, string? inputPassword, Action<string> log, CancellationToken cancellationToken)
    {
        log($"Decrypting PDF with PDFsharp: {Path.GetFileName(inputFile)}.");
        using var input = OpenImportDocument(inputFile, inputPassword);
        using var output = new PdfDocument();
        ConversionProgressContext.Report("Building", 0, input.PageCount, null);
        for (var index = 0; index < input.PageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            output.AddPage(input.Pages[index]);
            log($"Copied page {index + 1}/{input.PageCount} without PDF security.");
            ConversionProgressContext.Report("Building", index + 1, input.PageCount, index + 1);
        }

        SaveDocument(output, outputPath);
    }

    /// <summary>
    /// Every page is copied, but only selected pages are turned: the requested angle is added to
    /// the page's existing Rotate value and the sum is normalized again. For example, a page at 270
    /// rotated by 180 gives 450, which normalizes to 90. The angle is validated before the file is
    /// opened, so a bad angle fails without reading the input.
    /// </summary>
    public void RotatePages(string inputFile, string outputPath, string? pageRange, int degrees, string? inputPassword, Action<string> log, CancellationToken cancellationToken)
    {
        var normalizedDegrees = NormalizeRotationDegrees(degrees);
        log($"Rotating PDF pages with PDFsharp: {Path.GetFileName(inputFile)} by {normalizedDegrees} degrees.");
        using var input = OpenImportDocument(inputFile, inputPassword);
        var selectedPages = ResolveOptionalPageIndexes(pageRange, input.PageCount);
        using var output = new PdfDocument();

        ConversionProgressContext.Report("Building", 0, input.PageCount, null);
        for (var index = 0; index < input.PageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = output.AddPage(input.Pages[index]);
            if (selectedPages.Contains(index))
            {
                page.Rotate = NormalizeRotationDegrees(page.Rotate + normalizedDegrees);
                log($"Rotated page {index + 1}/{input.PageCount}.");
            }

            ConversionProgressContext.Report("Building", index + 1, input.PageCount, index + 1);
        }

        SaveDocument(output, outputPath);
    }

    public void DeletePages(string inputFile, string outputPath, string? pageRange, string? inputPassword, Action<string> log, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(pageRange))
        {
            throw new InvalidOperationException("Page range is required for PDF delete pages.");
        }

        log($"Deleting PDF pages with PDFsharp: {Path.GetFileName(inputFile)}.");
        using var input = OpenImportDocument(inputFile, inputPassword);
        // The indexes become a set, so a page named twice counts once. With 5 pages, a range
        // covering all five gives a count of 5 and throws, while a range repeating page 2 gives a
        // count of 1.
        var deletedPageIndexes = PdfPageRangeParser.ParsePageIndexes(pageRange, input.PageCount).ToHashSet();
        if (deletedPageIndexes.Count >= input.PageCount)
        {
            throw new InvalidOperationException("PDF delete pages cannot remove every page.");
        }

        using var output = new PdfDocument();
        for (var index = 0; index < input.PageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (deletedPageIndexes.Contains(index))
            {
                log($"Deleted page {index + 1}/{input.PageCount}.");
                ConversionProgressContext.Report("Building", index + 1, input.PageCount, index + 1);
                continue;
            }

            output.AddPage(input.Pages[index]);
            ConversionProgressContext.Report("Building", index + 1, input.PageCount, index + 1);
        }

        // The kept source indexes, in ascending order, match the output positions one to one,
        // which lets page labels follow the kept pages. With 5 pages and index 1 (page 2) deleted,
        // the map is 0, 2, 3, 4.
        PdfPageLabelProcessor.CopyMapped(
            input,
            output,
            Enumerable.Range(0, input.PageCount).Where(index => !deletedPageIndexes.Contains(index)).ToArray(),
            cancellationToken);

        SaveDocument(output, outputPath);
    }

    /// <summary>
    /// Draws the text diagonally across the centre of each selected page's copy in the output;
    /// pages that are not selected are copied unchanged.
    /// </summary>
    public void AddWatermark(string inputFile, string outputPath, string? pageRange, string watermarkText, string? inputPassword, Action<string> log, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(watermarkText))
        {
            throw new InvalidOperationException("Watermark text is required for PDF watermark.");
        }

        log($"Adding PDF watermark with PDFsharp: {Path.GetFileName(inputFile)}.");
        using var input = OpenImportDocument(inputFile, inputPassword);
        var selectedPages = ResolveOptionalPageIndexes(pageRange, input.PageCount);
        using var output = new PdfDocument();
        // Runs before the loop creates any XFont, because the watermark font is looked up by the
        // family name Office3ConvertWatermark through PDFsharp's font resolving.
        Office3PdfFontResolver.EnsureInitialized();

        ConversionProgressContext.Report("Building", 0, input.PageCount, null);
        for (var index = 0; index < input.PageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = output.AddPage(input.Pages[index]);
            if (!selectedPages.Contains(index))
            {
                ConversionProgressContext.Report("Building", index + 1, input.PageCount, index + 1);
                continue;
            }

            // The graphics object draws over the page's existing content and is disposed at the
            // end of each iteration.
            using var gfx = XGraphics.FromPdfPage(page);
            // Font size scales with page width but never drops below 18 points. An A4 page 595
            // points wide gives 595 / 14 = 42.5, while any page narrower than 252 points uses 18.
            var font = new XFont("Office3ConvertWatermark", Math.Max(18, page.Width.Point / 14), XFontStyleEx.Bold);
            var brush = new XSolidBrush(XColor.FromArgb(90, 160, 160, 160));
            var centerX = page.Width.Point / 2;
            var centerY = page.Height.Point / 2;
            // Moving the origin to the page centre before rotating makes the text turn about the
            // centre. The layout box then spans the full page width around the new origin and is
            // 80 points tall, so the centred text lands on the page centre.
            gfx.TranslateTransform(centerX, centerY);
            gfx.RotateTransform(-35);
            gfx.DrawString(
                watermarkText,
                font,
                brush,
                new XRect(-centerX, -40, page.Width.Point, 80),
                XStringFormats.Center);
            gfx.RotateTransform(35);
            gfx.TranslateTransform(-centerX, -centerY);

            log($"Watermarked page {index + 1}/{input.PageCount}.");
            ConversionProgressContext.Report("Building", index + 1, input.PageCount, index + 1);
        }

        SaveDocument(output, outputPath);
    }

    /// <summary>
    /// Import mode is what lets other documents take pages from this one through AddPage. A blank
    /// or whitespace password opens the file without one. An ArgumentNullException for a parameter
    /// named value is rethrown as InvalidDataException, so callers see a data error; other
    /// exceptions pass through unchanged.
    /// </summary>
    private static PdfDocument OpenImportDocument(string path, string? password)
    {
        try
        {
            return string.IsNullOrWhiteSpace(password)
                ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
                : PdfReader.Open(path, password ?? string.Empty, PdfDocumentOpenMode.Import);
        }
        catch (ArgumentNullException exception) when (exception.ParamName == "value")
        {
            throw new InvalidDataException("Invalid PDF document structure: a required object is missing.", exception);
        }
    }

    /// <summary>
    /// FileMode.Create replaces an existing file, and FileShare.None keeps other handles off it
    /// while writing. Save leaves the stream open, and the using declaration closes it.
    /// </summary>
    private static void SaveDocument(PdfDocument document, string outputPath)
    {
        using var stream = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        document.Save(stream, closeStream: false);
    }

    /// <summary>
    /// Blank or whitespace passwords are ignored. When only a user password is given, a random
    /// owner password is set, made of owner- followed by 32 hex digits, so the owner password is
    /// not left unset. When neither is given, no password is assigned.
    /// </summary>
    private static void ApplySecurity(PdfDocument document, string? ownerPassword, string? userPassword)
    {
        var security = document.SecuritySettings;
        if (!string.IsNullOrWhiteSpace(userPassword))
        {
            security.UserPassword = userPassword ?? string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(ownerPassword))
        {
            security.OwnerPassword = ownerPassword ?? string.Empty;
        }
        else if (!string.IsNullOrWhiteSpace(userPassword))
        {
            security.OwnerPassword = $"owner-{Guid.NewGuid():N}";
        }
    }

    /// <summary>
    /// A blank range selects every page; otherwise the parser's indexes are put into a set, which
    /// gives fast lookups and drops duplicates.
    /// </summary>
    private static HashSet<int> ResolveOptionalPageIndexes(string? pageRange, int pageCount)
    {
        return string.IsNullOrWhiteSpace(pageRange)
            ? Enumerable.Range(0, pageCount).ToHashSet()
            : PdfPageRangeParser.ParsePageIndexes(pageRange!, pageCount).ToHashSet();
    }

    /// <summary>
    /// Maps any angle into 0 to 359, then checks that it is a multiple of 90. The C# remainder
    /// keeps the sign of the dividend, so -90 % 360 is -90, and adding 360 gives 270. An angle of
    /// 450 gives 90, and 45 throws.
    /// </summary>
    private static int NormalizeRotationDegrees(int degrees)
    {
        var normalized = degrees % 360;
        if (normalized < 0)
        {
            normalized += 360;
        }

        if (normalized % 90 != 0)
        {
            throw new InvalidOperationException("PDF rotation must be 0, 90, 180, or 270 degrees.");
        }

        return normalized;
    }
}
