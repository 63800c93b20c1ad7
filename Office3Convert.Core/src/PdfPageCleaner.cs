/*
 * Copies a PDF into a new document while leaving out pages judged blank. The same file is opened
 * twice: PdfPig reads each page's text, letters, images and paths to decide blankness, and
 * PdfSharp in import mode supplies the page objects that are copied. Pages outside the optional
 * range are always kept, and the result is written only if at least one page remains.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;

public sealed class PdfPageCleaner
{
    public string RemoveBlankPages(
        string inputFile,
        string outputPath,
        string pageRange,
        string inputPassword,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        log($"Cleaning blank PDF pages: {Path.GetFileName(inputFile)}.");

        // Two readers over one file: PdfPig only for inspection, PdfSharp only for copying; both
        // are disposed when the method returns.
        using var analysis = OpenAnalysisDocument(inputFile, inputPassword);
        using var source = OpenImportDocument(inputFile, inputPassword);
        // An empty range inspects every page; otherwise only parsed zero-based indexes are
        // checked, and all other pages pass through unchanged.
        var pagesToInspect = string.IsNullOrWhiteSpace(pageRange)
            ? Enumerable.Range(0, source.PageCount).ToHashSet()
            : PdfPageRangeParser.ParsePageIndexes(pageRange ?? string.Empty, source.PageCount).ToHashSet();

        using var output = new PdfSharp.Pdf.PdfDocument();
        var removed = 0;

        for (var index = 0; index < source.PageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ConversionProgressContext.Report("Building", index, source.PageCount, index + 1);
            if (pagesToInspect.Contains(index))
            {
                // PdfPig pages are one-based, hence index + 1.
                var analysisPage = analysis.GetPage(index + 1);
                if (IsBlank(analysisPage))
                {
                    removed++;
                    log($"Removed blank page {index + 1}/{source.PageCount}.");
                    ConversionProgressContext.Report("Building", index + 1, source.PageCount, index + 1);
                    continue;
                }
            }

            // PdfSharp pages are zero-based; order is kept because pages are appended in source
            // order.
            output.AddPage(source.Pages[index]);
            ConversionProgressContext.Report("Building", index + 1, source.PageCount, index + 1);
        }

        // Checked before the output file is opened, so removing every page throws without creating
        // or truncating outputPath.
        if (output.PageCount == 0)
        {
            throw new InvalidOperationException("PDF clean pages would remove every page.");
        }

        using var outputStream = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        output.Save(outputStream, false);
        log($"PDF clean pages removed {removed} blank page(s).");
        return outputPath;
    }

    /// <summary>
    /// A page is blank only when all four checks hold, so a single drawn path or image keeps it.
    /// </summary>
    private static bool IsBlank(UglyToad.PdfPig.Content.Page page)
    {
        return string.IsNullOrWhiteSpace(page.Text) &&
               page.Letters.Count == 0 &&
               page.NumberOfImages == 0 &&
               page.Paths.Count == 0;
    }

    private static UglyToad.PdfPig.PdfDocument OpenAnalysisDocument(string inputFile, string? inputPassword)
    {
        if (string.IsNullOrWhiteSpace(inputPassword))
        {
            return UglyToad.PdfPig.PdfDocument.Open(inputFile);
        }

        var options = new UglyToad.PdfPig.ParsingOptions
        {
            Password = inputPassword ?? string.Empty,
        };
        return UglyToad.PdfPig.PdfDocument.Open(inputFile, options);
    }

    private static PdfSharp.Pdf.PdfDocument OpenImportDocument(string path, string? password)
    {
        return string.IsNullOrWhiteSpace(password)
            ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
            : PdfReader.Open(path, password ?? string.Empty, PdfDocumentOpenMode.Import);
    }
}
