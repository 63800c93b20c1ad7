/*
 * Extracts plain text from a PDF page by page and writes it to a UTF-8 file. Each page is either
 * OCR'd or, on the native-text fallback path, given its existing text if it has any. For OCR, a
 * page is rendered to a bitmap, passed through OcrPagePreprocessor, and then run through an engine
 * built by the injected factory. All entry points end in ExtractCoreAsync, which collects per-page
 * metrics and then runs CreateQualityMetrics, then EnforceQualityPolicy, and only then writes the
 * file. As a result, a failed quality check leaves no output file. LogQuality reports the
 * aggregate after the write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PDFtoImage;
using SkiaSharp;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public sealed class PdfOcrTextExtractor
{
    /// <summary>
    /// Used by NormalizeDpi whenever the requested dpi is zero or negative.
    /// </summary>
    private const int DefaultDpi = 144;

    private readonly IToolRunner _toolRunner;
    /// <summary>
    /// Arguments are tools directory, language tag, engine preference and runner, in that order;
    /// the same runner instance is passed to every engine this extractor creates.
    /// </summary>
    private readonly Func<string, string, OcrEnginePreference, IToolRunner, IOcrEngineAdapter> _engineFactory;

    /// <summary>
    /// Chains down to the internal constructor with a new ToolRunner and OcrEngineSelector.Create
    /// as the engine factory.
    /// </summary>
    public PdfOcrTextExtractor()
        : this(new ToolRunner())
    {
    }

    public PdfOcrTextExtractor(IToolRunner toolRunner)
        : this(toolRunner, OcrEngineSelector.Create)
    {
    }

    /// <summary>
    /// Lets callers inside the assembly substitute the engine factory; no null checks are made on
    /// either argument.
    /// </summary>
    internal PdfOcrTextExtractor(
        IToolRunner toolRunner,
        Func<string, string, OcrEnginePreference, IToolRunner, IOcrEngineAdapter> engineFactory)
    {
        _toolRunner = toolRunner;
        _engineFactory = engineFactory;
    }

    /// <summary>
    /// Note the argument swap: the selector takes toolsDirectory first, the language tag second.
    /// </summary>
    public static bool IsAvailable(string languageTag, string toolsDirectory = "")
    {
        return OcrEngineSelector.IsAvailable(toolsDirectory, languageTag);
    }

    /// <summary>
    /// Uses Auto engine, Archive preprocessing, ReportOnly policy and a 0.6 threshold, so low
    /// confidence is reported but never fails the call.
    /// </summary>
    public async Task<string> ExtractToTextFileAsync(
        string inputFile,
        string outputPath,
        string pageRange,
        string inputPassword,
        string languageTag,
        string toolsDirectory,
        int dpi,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        var output = await ExtractWithQualityAsync(
                inputFile,
                outputPath,
                pageRange,
                inputPassword,
                languageTag,
                toolsDirectory,
                dpi,
                OcrEnginePreference.Auto,
                OcrPreprocessingMode.Archive,
                OcrQualityPolicy.ReportOnly,
                0.6,
                log,
                cancellationToken)
            .ConfigureAwait(false);
        // Only the path is returned; the quality metrics have already been logged and are
        // otherwise dropped.
        return output.OutputPath;
    }

    public Task<OcrConversionOutput> ExtractWithQualityAsync(
        string inputFile,
        string outputPath,
        string pageRange,
        string inputPassword,
        string languageTag,
        string toolsDirectory,
        int dpi,
        OcrEnginePreference enginePreference,
        OcrPreprocessingMode preprocessingMode,
        OcrQualityPolicy qualityPolicy,
        double minimumMeanConfidence,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        // No native pages are supplied, so every selected page is OCR'd and pageRange decides the
        // selection.
        return ExtractCoreAsync(
            inputFile,
            outputPath,
            pageRange,
            inputPassword,
            languageTag,
            toolsDirectory,
            dpi,
            enginePreference,
            preprocessingMode,
            qualityPolicy,
            minimumMeanConfidence,
            log,
            cancellationToken,
            null);
    }

    /// <summary>
    /// pageRange is null here, so the page set comes entirely from nativePages, and pages with text
    /// skip OCR.
    /// </summary>
    internal Task<OcrConversionOutput> ExtractWithNativeTextFallbackAsync(
        string inputFile,
        string outputPath,
        IReadOnlyList<PdfExtractedTextPage> nativePages,
        string inputPassword,
        string languageTag,
        string toolsDirectory,
        int dpi,
        OcrEnginePreference enginePreference,
        OcrPreprocessingMode preprocessingMode,
        OcrQualityPolicy qualityPolicy,
        double minimumMeanConfidence,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        return ExtractCoreAsync(
            inputFile,
            outputPath,
            null,
            inputPassword,
            languageTag,
            toolsDirectory,
            dpi,
            enginePreference,
            preprocessingMode,
            qualityPolicy,
            minimumMeanConfidence,
            log,
            cancellationToken,
            nativePages);
    }

    private async Task<OcrConversionOutput> ExtractCoreAsync(
        string inputFile,
        string outputPath,
        string pageRange,
        string inputPassword,
        string languageTag,
        string toolsDirectory,
        int dpi,
        OcrEnginePreference enginePreference,
        OcrPreprocessingMode preprocessingMode,
        OcrQualityPolicy qualityPolicy,
        double minimumMeanConfidence,
        Action<string> log,
        CancellationToken cancellationToken,
        IReadOnlyList<PdfExtractedTextPage>? nativePages)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The engine is created per call, so each extraction can use a different language or tools
        // directory.
        var engine = _engineFactory(toolsDirectory, languageTag, enginePreference, _toolRunner);
        OcrRegionSegmentationPolicy.DemandEngine(engine);
        var renderDpi = NormalizeDpi(dpi);
        // Out-of-range thresholds are clamped to 0..1 before use in word counts, page checks and
        // the policy check.
        var threshold = PlatformCompatibility.Clamp(minimumMeanConfidence, 0, 1);
        log($"Running {engine.DisplayName} for PDF: {Path.GetFileName(inputFile)} at {renderDpi} DPI, language={engine.Language}, preprocessing={preprocessingMode}.");
        var bytes = await PlatformCompatibility.ReadAllBytesAsync(inputFile, cancellationToken)
            .ConfigureAwait(false);
        // The page count is read from the whole file so the range parser can resolve open-ended or
        // all-pages selections.
        var pageCount = Conversion.GetPageCount(bytes, NormalizePassword(inputPassword));
        IReadOnlyList<int> pageIndexes;
        if (nativePages == null)
        {
            // An empty or whitespace range means every page; otherwise the parser turns the range
            // text into zero-based indexes.
            pageIndexes = string.IsNullOrWhiteSpace(pageRange)
                ? PdfPageRangeParser.AllPageIndexes(pageCount)
                : PdfPageRangeParser.ParsePageIndexes(pageRange ?? string.Empty, pageCount);
        }
        else
        {
            // Converts one-based page numbers to zero-based indexes, e.g. native pages 1 and 3
            // become indexes 0 and 2; position i here lines up with nativePages[i] below.
            pageIndexes = nativePages.Select(page => page.PageNumber - 1).ToArray();
        }

        var outputText = new StringBuilder();
        var pages = new List<OcrPageQualityMetrics>();
        for (var i = 0; i < pageIndexes.Count; i++)
        {
            ConversionProgressContext.Report("Ocr", i, pageIndexes.Count, pageIndexes[i] + 1);
            cancellationToken.ThrowIfCancellationRequested();
            var pageIndex = pageIndexes[i];
            // Before every page but the first, two extra line breaks are added, so page blocks are
            // separated by blank lines.
            if (outputText.Length > 0)
            {
                outputText.AppendLine().AppendLine();
            }

            outputText.AppendLine($"--- Page {pageIndex + 1} ---");
            // Relies on nativePages and pageIndexes having the same order and length.
            var nativePage = nativePages?[i];
            if (nativePage?.HasText == true)
            {
                outputText.AppendLine(nativePage.Text);
                // Preserved pages get zero OCR statistics and OcrPerformed false, so
                // CreateQualityMetrics leaves them out of the confidence average;
                // ExtractableWordCount still counts their native words.
                pages.Add(new OcrPageQualityMetrics(
                    nativePage.PageNumber,
                    PreservedExistingText: true,
                    OcrPerformed: false,
                    0,
                    0,
                    0,
                    0,
                    0,
                    false,
                    false,
                    ExtractableWordCount: nativePage.WordCount));
                log($"OCR fallback page {i + 1}/{pageIndexes.Count}: preserved native text on page {nativePage.PageNumber} ({nativePage.WordCount} word(s)).");
                ConversionProgressContext.Report("Ocr", i + 1, pageIndexes.Count, nativePage.PageNumber);
                continue;
            }
            // Rendering uses the normalized dpi, and the password is normalized again so that a
            // blank password becomes null.
            SKBitmap? bitmap = OcrRecognitionRegionContext.Render(bytes, pageIndex, renderDpi, NormalizePassword(inputPassword));
            // Nested usings dispose the prepared page first, then the rendered bitmap it was built
            // from.
            using (bitmap)
            using (OcrPreparedPage? prepared = await OcrPagePreprocessor
                       .PrepareAsync(bitmap, preprocessingMode, engine, cancellationToken)
                       .ConfigureAwait(false))
            {
                // Recognition runs on the preprocessed bitmap, not the raw render.
                OcrPageResult page = await engine.RecognizeAsync(prepared.Bitmap, renderDpi, cancellationToken)
                    .ConfigureAwait(false);
                if (OcrWordCapture.IsActive)
                {
                    OcrWordCapture.Report(pageIndex + 1, PdfSearchableOcrBuilder.MapToSource(page, prepared),
                                          engine, prepared.SourceWidth, prepared.SourceHeight,
                                          renderDpi, prepared.OrientationDegrees, prepared.DeskewDegrees);
                }

                var words = page.Lines.SelectMany(line => line.Words).ToArray();
                // A page with no recognized words gets mean confidence 0; the threshold then
                // decides how many words count as low.
                var meanConfidence = words.Length == 0 ? 0 : words.Average(word => word.Confidence);
                var lowConfidenceWordCount = words.Count(word => word.Confidence < threshold);
                foreach (var line in page.Lines)
                {
                    outputText.AppendLine(line.Text);
                }

                pages.Add(new OcrPageQualityMetrics(
                    pageIndex + 1,
                    PreservedExistingText: false,
                    OcrPerformed: true,
                    words.Length,
                    meanConfidence,
                    lowConfidenceWordCount,
                    prepared.OrientationDegrees,
                    prepared.DeskewDegrees,
                    prepared.BlankCandidate,
                    Removed: false,
                    ExtractableWordCount: words.Length));

                // Engines without confidence scores log n/a instead of the mean, which would not
                // be meaningful.
                var confidenceText = engine.ProvidesConfidenceScores
                    ? meanConfidence.ToString("0.000")
                    : "n/a";
                log($"OCR page {i + 1}/{pageIndexes.Count}: {words.Length} word(s), confidence={confidenceText}, rotation={prepared.OrientationDegrees}, deskew={prepared.DeskewDegrees:0.00}.");
                ConversionProgressContext.Report("Ocr", i + 1, pageIndexes.Count, pageIndexes[i] + 1);
            }
        }

        var quality = CreateQualityMetrics(inputFile, engine, renderDpi, pages, threshold);
        // The policy check comes before the write, so a RequireConfidence failure throws and
        // leaves outputPath unwritten.
        EnforceQualityPolicy(quality, qualityPolicy, threshold);

        await PlatformCompatibility.WriteAllTextAsync(outputPath, outputText.ToString(), Encoding.UTF8, cancellationToken)
            .ConfigureAwait(false);
        LogQuality(quality, log);
        return new OcrConversionOutput(outputPath, quality);
    }

    internal static OcrQualityMetrics CreateQualityMetrics(
        string inputFile,
        IOcrEngineAdapter engine,
        int dpi,
        IReadOnlyList<OcrPageQualityMetrics> pages,
        double minimumMeanConfidence)
    {
        // Only OCR'd pages count; e.g. 100 words at 0.9 and 50 at 0.6 give (90 + 30) / 150 = 0.8.
        var recognizedWordCount = pages.Where(page => page.OcrPerformed).Sum(page => page.WordCount);
        var meanConfidence = recognizedWordCount == 0
            ? 0
            : pages.Where(page => page.OcrPerformed).Sum(page => page.MeanConfidence * page.WordCount) / recognizedWordCount;
        // The low-confidence page count skips blank candidates and is forced to 0 when the engine
        // gives no scores. A deskew counts as applied only at an absolute value of 0.01 degrees or
        // more.
        return new OcrQualityMetrics(
            inputFile,
            engine.Kind,
            engine.Version,
            engine.Language,
            dpi,
            engine.ProvidesConfidenceScores,
            pages.Count,
            pages.Count(page => page.PreservedExistingText),
            pages.Count(page => page.OcrPerformed),
            pages.Count(page => page.AppliedRotationDegrees != 0),
            pages.Count(page => Math.Abs(page.AppliedDeskewDegrees) >= 0.01),
            pages.Count(page => page.BlankCandidate),
            pages.Count(page => page.Removed),
            recognizedWordCount,
            meanConfidence,
            engine.ProvidesConfidenceScores
                ? pages.Count(page => page.OcrPerformed && !page.BlankCandidate && page.MeanConfidence < minimumMeanConfidence)
                : 0,
            pages.Sum(page => page.ExtractableWordCount),
            pages);
    }

    internal static void EnforceQualityPolicy(OcrQualityMetrics quality, OcrQualityPolicy policy, double minimumMeanConfidence)
    {
        // Only RequireConfidence enforces anything; ReportOnly and other policies return without
        // checking.
        if (policy != OcrQualityPolicy.RequireConfidence)
        {
            return;
        }

        if (!quality.ConfidenceAvailable)
        {
            // A confidence requirement cannot be met without scores, so this fails even if every
            // page would otherwise pass.
            throw new InvalidOperationException($"{quality.Engine} OCR does not provide confidence scores. Use Tesseract or the ReportOnly quality policy.");
        }

        // Uses the same rule as the low-confidence count: OCR'd, not a blank candidate, and mean
        // strictly below the threshold.
        var failedPages = quality.Pages
            .Where(page => page.OcrPerformed && !page.BlankCandidate && page.MeanConfidence < minimumMeanConfidence)
            .Select(page => page.PageNumber)
            .ToArray();
        if (failedPages.Length > 0)
        {
            throw new InvalidDataException($"OCR quality was below {minimumMeanConfidence:0.00} on page(s): {string.Join(",", failedPages)}.");
        }
    }

    internal static void LogQuality(OcrQualityMetrics quality, Action<string> log)
    {
        var confidence = quality.ConfidenceAvailable ? quality.MeanConfidence.ToString("0.000") : "n/a";
        log($"OCR quality: pages={quality.PageCount}, preserved={quality.PreservedPageCount}, ocrPages={quality.OcrPageCount}, blankCandidates={quality.BlankCandidatePageCount}, removed={quality.RemovedPageCount}, words={quality.WordCount}, confidence={confidence}, extractedWords={quality.ExtractableWordCount}, engine={quality.Engine}, engineVersion={quality.EngineVersion}, language={quality.Language}, dpi={quality.Dpi}.");
    }

    private static string? NormalizePassword(string password)
    {
        // Whitespace-only passwords are treated as no password.
        return string.IsNullOrWhiteSpace(password) ? null : password;
    }

    private static int NormalizeDpi(int dpi)
    {
        // A positive dpi is passed through PlatformCompatibility.Clamp with bounds 36 and 1200,
        // e.g. 300 stays 300; 0 or -5 becomes 144.
        return dpi > 0 ? PlatformCompatibility.Clamp(dpi, 36, 1200) : DefaultDpi;
    }
}
