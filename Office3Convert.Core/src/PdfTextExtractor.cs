/*
 * Reads text from a PDF with PdfPig page by page, writes it to one text file with a header per
 * page, and returns per-page text and counts together with the path. Pages come from the optional
 * range or from the whole document and are processed in that order. Progress is reported before
 * and after each page, and cancellation is checked at the start of every page. The records below
 * carry the extraction results and the search-hit data, with Context left out of JSON when null.
 */
using System.Text.Json.Serialization;
using Office3Convert.Contracts;
using DocumentLayoutTextExtractor = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor;
using PdfDocument = UglyToad.PdfPig.PdfDocument;

namespace Office3Convert.Core;

public sealed class PdfTextExtractor
{
    /// <summary>
    /// Convenience wrapper that discards the statistics and returns only the written path.
    /// </summary>
    public string ExtractToTextFile(
        string inputFile, string outputPath, string? pageRange, string? inputPassword,
        Action<string> log, CancellationToken cancellationToken)
    {
        var result = ExtractToTextFileWithStats(inputFile, outputPath, pageRange, inputPassword, log, cancellationToken);
        return result.OutputPath;
    }
    public PdfTextExtractionResult ExtractToTextFileWithStats(
        string inputFile, string outputPath, string? pageRange, string? inputPassword,
        Action<string> log, CancellationToken cancellationToken)
    {
        log($"Extracting PDF text with PdfPig: {Path.GetFileName(inputFile)}.");
        using var document = OpenDocument(inputFile, inputPassword);
        // Indexes are zero-based; a blank or null range selects every page.
        var pageIndexes = string.IsNullOrWhiteSpace(pageRange)
            ? PdfPageRangeParser.AllPageIndexes(document.NumberOfPages)
            : PdfPageRangeParser.ParsePageIndexes(pageRange ?? string.Empty, document.NumberOfPages);
        var builder = new System.Text.StringBuilder();
        int characters = 0;
        var pages = new List<PdfExtractedTextPage>();
        for (int order = 0; order < pageIndexes.Count; order++)
        {
            int pageIndex = pageIndexes[order];
            cancellationToken.ThrowIfCancellationRequested();
            // PdfPig numbers pages from 1, so index 0 becomes page 1 for GetPage, the header and
            // progress.
            int pageNumber = pageIndex + 1;
            ConversionProgressContext.Report("Extracting", order, pageIndexes.Count, pageNumber);
            log(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Extracting text page {0}/{1}.",
                order + 1,
                pageIndexes.Count));
            var page = document.GetPage(pageNumber);
            // Layout-ordered text is preferred; when it is blank, the page's raw Text is used
            // instead.
            string text = DocumentLayoutTextExtractor.GetText(page);
            if (string.IsNullOrWhiteSpace(text))
            {
                text = page.Text;
            }
            string trimmed = text.Trim();
            // Counting trimmed lengths means a whitespace-only page adds nothing to the total that
            // drives HasText.
            characters += trimmed.Length;
            // WordCount counts only words with non-whitespace text, whichever extractor supplied
            // the page text.
            pages.Add(new PdfExtractedTextPage(
                pageNumber,
                trimmed,
                page.GetWords().Count(word => !string.IsNullOrWhiteSpace(word.Text))));
            // Each page after the first is preceded by two blank lines, since the prior AppendLine
            // already ended the previous page's last line.
            if (builder.Length > 0)
            {
                builder.AppendLine().AppendLine();
            }
            builder.AppendLine($"--- Page {pageNumber} ---");
            builder.AppendLine(trimmed);
            ConversionProgressContext.Report("Extracting", order + 1, pageIndexes.Count, pageNumber);
        }
        // The file is written only after every page is done, so cancellation midway writes
        // nothing.
        File.WriteAllText(outputPath, builder.ToString(), System.Text.Encoding.UTF8);
        return new PdfTextExtractionResult(outputPath, characters) { Pages = pages };
    }
    private static PdfDocument OpenDocument(string inputFile, string? inputPassword)
    {
        // A blank password opens with default options; otherwise the password is passed through
        // ParsingOptions.
        return string.IsNullOrWhiteSpace(inputPassword)
            ? PdfDocument.Open(inputFile)
            : PdfDocument.Open(inputFile, new UglyToad.PdfPig.ParsingOptions { Password = inputPassword ?? string.Empty });
    }
}

public sealed record PdfTextExtractionResult(string OutputPath, int ExtractedCharacterCount)
{
    public string OutputPath { get; init; } = OutputPath;
    public int ExtractedCharacterCount { get; init; } = ExtractedCharacterCount;
    public bool HasText => ExtractedCharacterCount > 0;
    public IReadOnlyList<PdfExtractedTextPage> Pages { get; init; }
        = Array.Empty<PdfExtractedTextPage>();
    /// <summary>
    /// True when any page's trimmed text is blank; false for an empty Pages list.
    /// </summary>
    public bool HasPagesWithoutText => Pages.Any(static page => !page.HasText);
};

public sealed record PdfExtractedTextPage(int PageNumber, string Text, int WordCount)
{
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
}

public sealed record PdfSearchHit(
    int Sequence,
    int Page,
    int Offset,
    IReadOnlyList<PdfAnnotationBounds> Bounds,
    double PageWidth,
    double PageHeight)
{
    /// <summary>
    /// Omitted from serialized JSON when null, so hits without context produce no Context field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Context { get; init; }
}

public sealed record PdfSearchListing(
    int SchemaVersion,
    string SourceSha256,
    IReadOnlyList<PdfSearchHit> Hits,
    IReadOnlyList<int> NoNativeTextPages);
