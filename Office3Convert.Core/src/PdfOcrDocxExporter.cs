/*
 * Converts selected PDF pages into a DOCX whose text is real, positioned words. Layout analysis
 * supplies each page's size and native text lines. Pages whose native text passes a reliability
 * check are kept unchanged. The remaining pages are rendered to bitmaps, preprocessed, OCRed,
 * mapped back to render pixel coordinates and converted into text lines in PDF points. Kept pages
 * and per-page quality records are built in the same loop, so metrics are complete before the DOCX
 * is written and the quality policy is applied. The OCR adapter comes from a factory that defaults
 * to OcrEngineSelector.Create and receives the shared tool runner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using PDFtoImage;
using SkiaSharp;
using UglyToad.PdfPig;

namespace Office3Convert.Core;

/// <summary>
/// Converts a PDF to DOCX by OCRing each page render and placing real, selectable words in Word.
/// </summary>
public sealed class PdfOcrDocxExporter
{
    private readonly IToolRunner _toolRunner;
    /// <summary>
    /// Called with (toolsDirectory, languageTag, enginePreference, toolRunner), in that order, once
    /// per export.
    /// </summary>
    private readonly Func<string, string, OcrEnginePreference, IToolRunner, IOcrEngineAdapter> _engineFactory;
    /// <summary>
    /// One analyzer per exporter instance, reused by every ExportAsync call on it.
    /// </summary>
    private readonly PdfDocxLayoutAnalyzer _layoutAnalyzer = new();

    public PdfOcrDocxExporter() : this(new ToolRunner())
    {
    }

    public PdfOcrDocxExporter(IToolRunner toolRunner)
        : this(toolRunner, OcrEngineSelector.Create)
    {
    }

    internal PdfOcrDocxExporter(
        IToolRunner toolRunner,
        Func<string, string, OcrEnginePreference, IToolRunner, IOcrEngineAdapter> engineFactory)
    {
        _toolRunner = toolRunner;
        _engineFactory = engineFactory;
    }

    public async Task<PdfOcrDocxOutput> ExportAsync(
        string inputFile,
        string outputPath,
        string pageRange,
        string inputPassword,
        DocxLayoutMode layoutMode,
        string languageTag,
        string toolsDirectory,
        int dpi,
        OcrEnginePreference enginePreference,
        OcrPreprocessingMode preprocessingMode,
        OcrBlankPagePolicy blankPagePolicy,
        OcrQualityPolicy qualityPolicy,
        double minimumMeanConfidence,
        Action<string> log,
        CancellationToken cancellationToken,
        DocxFormattingOptions? formatting = null,
        DocxImageOptions imageOptions = null)
    {
        // The image engine is checked before any analysis or file reading, so an unusable renderer
        // fails before other work starts.
        var status = PdfImageEngineSupport.GetStatus();
        if (!status.IsAvailable)
        {
            throw new InvalidOperationException(
                $"PDF OCR to DOCX requires the PDF image engine: {status.Details}");
        }

        IOcrEngineAdapter engine = _engineFactory(toolsDirectory, languageTag, enginePreference, _toolRunner);
        // A zero or negative dpi falls back to 144; other values are clamped, so 20 becomes 36 and
        // 2000 becomes 1200.
        int safeDpi = dpi <= 0 ? 144 : PlatformCompatibility.Clamp(dpi, 36, 1200);
        // A word counts as low-confidence when it is below this value, for example 0.5; a
        // requested 1.5 is clamped to 1.
        double threshold = PlatformCompatibility.Clamp(minimumMeanConfidence, 0d, 1d);
        log($"Building {layoutMode} OCR DOCX with {engine.DisplayName}: {Path.GetFileName(inputFile)} at {safeDpi} DPI.");

        // The final argument only tells the analyzer whether image options were supplied.
        PdfDocxLayoutDocument analyzed = _layoutAnalyzer.Analyze(inputFile, pageRange, inputPassword, log, cancellationToken, null, imageOptions != null);
        // The whole PDF is read into memory once and reused for every page render.
        byte[] pdfBytes = await PlatformCompatibility.ReadAllBytesAsync(inputFile, cancellationToken).ConfigureAwait(false);
        var renderOptions = new RenderOptions { Dpi = safeDpi, UseTiling = true };
        List<PdfDocxLayoutPage> pages = new();
        List<OcrPageQualityMetrics> detailed = new();
        foreach (PdfDocxLayoutPage page in analyzed.Pages)
        {
            // Progress is reported before each page with the count finished so far, and again
            // after it, so the count advances by one per page.
            ConversionProgressContext.Report("Ocr", detailed.Count, analyzed.Pages.Count, page.PageNumber);
            cancellationToken.ThrowIfCancellationRequested();
            string nativeText = string.Join(" ", page.Lines.Select(line => line.Text));
            // Words are counted per line and summed, so a line break separates words even where
            // the joined text would too.
            int nativeWordCount = page.Lines.Sum(line => CountWords(line.Text));
            if (PdfSearchableOcrBuilder.HasReliableText(nativeText, nativeWordCount))
            {
                pages.Add(page);
                // Native pages are recorded with zero OCR words and a confidence of 1.0, so they
                // never add low-confidence words.
                detailed.Add(new OcrPageQualityMetrics(page.PageNumber, true, false, 0, 1.0, 0, 0, 0d, false, false, nativeWordCount));
                log($"OCR DOCX page {page.PageNumber}: preserved reliable native text ({nativeWordCount} word(s)).");
                ConversionProgressContext.Report("Ocr", detailed.Count, analyzed.Pages.Count, page.PageNumber);
                continue;
            }

            using SKBitmap rendered = Conversion.ToImage(
                pdfBytes,
                page.PageNumber - 1,
                string.IsNullOrWhiteSpace(inputPassword) ? null : inputPassword,
                renderOptions);
            using OcrPreparedPage prepared = await OcrPagePreprocessor.PrepareAsync(rendered, preprocessingMode, engine, cancellationToken).ConfigureAwait(false);
            // OCR runs on the preprocessed bitmap, whose orientation or skew may differ from the
            // render. MapToSource brings word boxes back to render coordinates, so they line up
            // with the page.
            OcrPageResult unmapped = await engine.RecognizeAsync(prepared.Bitmap, safeDpi, cancellationToken).ConfigureAwait(false);
            OcrPageResult result = MapToSource(unmapped, prepared);
            OcrWordResult[] words = result.Lines
                .SelectMany(line => line.Words)
                .Where(word => !string.IsNullOrWhiteSpace(word.Text))
                .ToArray();
            // An empty page scores 0 here; this also avoids Average, which throws on an empty
            // sequence.
            double confidence = words.Length == 0 ? 0 : words.Average(word => word.Confidence);
            // All three conditions are needed: a blank candidate on which OCR still finds one word
            // is kept.
            bool isBlank = blankPagePolicy == OcrBlankPagePolicy.RemoveConfirmed && prepared.BlankCandidate && words.Length == 0;
            if (!isBlank)
            {
                IReadOnlyList<PdfDocxTextLine> lines = BuildLayoutLines(result, prepared, page);
                // In Visual mode the full render is added as an image covering the page, with the
                // OCR text lines placed over it.
                PdfDocxImage[] images = layoutMode == DocxLayoutMode.Visual
                    ? new[] { BuildPageImage(rendered, page) }
                    : Array.Empty<PdfDocxImage>();
                // Native lines and images are replaced entirely, and the vector path count is
                // cleared.
                pages.Add(page with { Lines = lines, Images = images, VectorPathCount = 0 });
            }
            // A record is added even for removed pages, so detailed can hold more entries than
            // pages.
            detailed.Add(new OcrPageQualityMetrics(
                page.PageNumber, false, true, words.Length, confidence,
                words.Count(word => word.Confidence < threshold),
                prepared.OrientationDegrees, prepared.DeskewDegrees, prepared.BlankCandidate, isBlank, words.Length));
            string confidenceText = engine.ProvidesConfidenceScores ? confidence.ToString("0.000") : "n/a";
            log($"OCR DOCX page {page.PageNumber}: {words.Length} word(s), confidence={confidenceText}, removed={isBlank}.");
            ConversionProgressContext.Report("Ocr", detailed.Count, analyzed.Pages.Count, page.PageNumber);
        }

        // This is also reached when the analysis returns no pages at all.
        if (pages.Count == 0)
            throw new InvalidOperationException("OCR blank-page policy would remove every DOCX page.");

        var document = new PdfDocxLayoutDocument(pages, 0);
        if (formatting is not null)
        {
            // Formatting overrides are accepted only in Compatibility layout; any other mode
            // throws before the DOCX is created.
            if (layoutMode != DocxLayoutMode.Compatibility)
                throw new ArgumentException(UiText.T("字体/段落覆盖只用于Editable OCR DOCX。"));
            DocxFormattingPolicy.ValidateOptions(formatting);
        }
        PdfEditableDocumentExporter.CreateDocx(outputPath, document, layoutMode, cancellationToken, null, formatting, imageOptions);
        OcrQualityMetrics metrics = PdfOcrTextExtractor.CreateQualityMetrics(inputFile, engine, safeDpi, detailed, threshold);
        PdfOcrTextExtractor.EnforceQualityPolicy(metrics, qualityPolicy, threshold);
        PdfOcrTextExtractor.LogQuality(metrics, log);
        log($"Created {Path.GetFileName(outputPath)} with editable OCR text.");
        return new PdfOcrDocxOutput(outputPath, metrics);
    }

    /// <summary>
    /// Line grouping and word order are kept; only each word's box is passed through the prepared
    /// page's mapping.
    /// </summary>
    private static OcrPageResult MapToSource(OcrPageResult result, OcrPreparedPage prepared)
    {
        return new OcrPageResult(result.Lines
            .Select(line => new OcrLineResult(line.Words.Select(prepared.MapWordToSource).ToArray()))
            .ToArray());
    }

    /// <summary>
    /// Converts pixel boxes with a top-down Y axis into points with a bottom-up Y axis. Example: a
    /// 1224-pixel-wide and 1584-pixel-high render of a 612×792 page gives scale 0.5. A word at
    /// Y=100 with height 40 gives bottom = 792 − 50 = 742 and top = 792 − 70 = 722. The font size
    /// is then 20 × 0.82 = 16.4.
    /// </summary>
    internal static IReadOnlyList<PdfDocxTextLine> BuildLayoutLines(
        OcrPageResult result, int sourceWidth, int sourceHeight, double pageWidthPoints, double pageHeightPoints)
    {
        // Math.Max(1, …) keeps a zero source size from dividing by zero.
        double scaleX = pageWidthPoints / Math.Max(1, sourceWidth);
        double scaleY = pageHeightPoints / Math.Max(1, sourceHeight);
        var lines = new List<PdfDocxTextLine>();
        foreach (OcrLineResult line in result.Lines)
        {
            OcrWordResult[] words = line.Words.Where(word => !string.IsNullOrWhiteSpace(word.Text)).ToArray();
            // Lines with only whitespace words are dropped, so Min and Max below always have
            // input.
            if (words.Length == 0) continue;
            double left = words.Min(word => word.X) * scaleX;
            double right = words.Max(word => word.X + word.Width) * scaleX;
            double bottom = pageHeightPoints - words.Min(word => word.Y) * scaleY;
            double top = pageHeightPoints - words.Max(word => word.Y + word.Height) * scaleY;
            // The font size is clamped to 6–72 points, so a tiny or very tall box still yields a
            // usable size.
            double estimatedFont = PlatformCompatibility.Clamp((bottom - top) * 0.82, 6d, 72d);
            lines.Add(new PdfDocxTextLine(
                string.Join(" ", words.Select(word => word.Text)),
                Math.Max(0, left),
                Math.Max(0, top),
                Math.Max(left + 1, right),
                Math.Max(top + 1, bottom),
                "Arial",
                estimatedFont,
                false,
                false,
                "000000")
            { IsOcrText = true });
        }

        // Lines are ordered by descending Top, which in this bottom-up space puts lines higher on
        // the page first. Lines at the same height are ordered left to right.
        return lines
            .OrderByDescending(line => line.Top)
            .ThenBy(line => line.Left)
            .ToArray();
    }

    private static IReadOnlyList<PdfDocxTextLine> BuildLayoutLines(
        OcrPageResult result,
        OcrPreparedPage prepared,
        PdfDocxLayoutPage page)
    {
        return BuildLayoutLines(
            result,
            prepared.SourceWidth,
            prepared.SourceHeight,
            page.WidthPoints,
            page.HeightPoints);
    }

    /// <summary>
    /// The render is PNG-encoded and sized to the full page from the origin; a failed encode throws
    /// IOException.
    /// </summary>
    private static PdfDocxImage BuildPageImage(SKBitmap bitmap, PdfDocxLayoutPage page)
    {
        using SKData encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new IOException("Could not encode the source PDF page for fixed-layout OCR DOCX.");
        return new PdfDocxImage(
            encoded.ToArray(), ".png", "image/png", 0, 0,
            page.WidthPoints, page.HeightPoints);
    }

    private static int CountWords(string text)
    {
        // An empty separator array splits on whitespace, so "a  b\n c" counts 3 words and an empty
        // string counts 0.
        return text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).Length;
    }
}
