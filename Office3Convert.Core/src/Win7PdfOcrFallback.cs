/*
 * Converts selected PDF pages to text or a searchable PDF on Windows 7. It rasterizes one page at
 * a time with the legacy raster backend and recognizes each image with Tesseract. Options are
 * checked first, and pages that already carry usable text are passed through without OCR. One loop
 * fills three shared accumulators: the text builder, the per-page quality metrics and the output
 * PdfSharp document. After the loop the quality policy is applied, the requested output is
 * written, and for PDFs the saved file is reopened so each page's extractable word count reflects
 * what was actually written.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;

namespace Office3Convert.Core;

/// <summary>
/// Retains the established legacy raster + Tesseract image pipeline for Windows 7. It is a
/// capability fallback, not a way to make the deliberately inert modern image pipeline execute.
/// Every unsupported option is rejected before processing begins.
/// </summary>
internal sealed class Win7PdfOcrFallback(IToolRunner runner)
{
    internal static bool SupportsOperation(ConversionOperation operation) =>
        operation is ConversionOperation.PdfOcrText or ConversionOperation.PdfOcrSearchablePdf;

    /// <summary>
    /// Both parts must be present: the legacy rasterizer in the tools directory and Tesseract with
    /// the requested language models.
    /// </summary>
    internal static bool IsAvailable(ConversionRequest request) =>
        LegacyPdfRasterSupport.GetStatus(request.ToolsDirectory).IsAvailable &&
        TesseractOcrEngineAdapter.GetAvailability(request.ToolsDirectory, request.OcrLanguage).Available;

    /// <summary>
    /// ConvertAsync calls this before opening any file, so an unsupported option fails before
    /// temporary directories or documents are created.
    /// </summary>
    internal static void ValidateOptions(ConversionRequest request)
    {
        // The region and rotation overrides come from ambient contexts rather than the request, so
        // they are checked separately from the request fields below.
        if (OcrRecognitionRegionContext.Region is not null)
            throw new NotSupportedException(UiText.T("Win7 OCR不支持手工区域识别。"));
        if (OcrManualRotationContext.Degrees.HasValue)
            throw new NotSupportedException(UiText.T("Win7 OCR不支持手动方向覆盖；现有None/Keep路径未解禁此预处理。"));

        // Auto and Tesseract preferences both pass, because this path only ever uses Tesseract.
        if (request.OcrEnginePreference == OcrEnginePreference.Windows)
            throw new InvalidOperationException("Windows OCR is unavailable on Win7; select Tesseract or Auto.");
        if (request.OcrPreprocessingMode != OcrPreprocessingMode.None)
            throw new InvalidOperationException("Win7 OCR supports preprocessing=None only; automatic orientation/deskew requires the modern image engine.");
        if (request.OcrBlankPagePolicy != OcrBlankPagePolicy.Keep)
            throw new InvalidOperationException("Win7 OCR supports blank-page policy=Keep only; automatic blank-page removal requires the modern image engine.");
    }

    /// <summary>
    /// When nativePages is supplied it replaces the request's page range, and its entries are read
    /// by position in the selection, one per selected page.
    /// </summary>
    internal async Task<OcrConversionOutput> ConvertAsync(
        ConversionRequest request,
        string input,
        string output,
        Action<string> log,
        CancellationToken cancellationToken,
        IReadOnlyList<PdfExtractedTextPage>? nativePages = null)
    {
        ValidateOptions(request);
        // TryCreate yields null when Tesseract or the language models are missing, and that
        // becomes an InvalidOperationException.
        var ocr = TesseractOcrEngineAdapter.TryCreate(request.ToolsDirectory, request.OcrLanguage, runner)
                  ?? throw new InvalidOperationException("Win7 OCR requires Tesseract and the selected language models.");
        // A DPI of zero or less falls back to 144, and other values are clamped: 20 becomes 36 and
        // 2000 becomes 1200.
        var dpi = request.PdfImageDpi <= 0 ? 144 : PlatformCompatibility.Clamp(request.PdfImageDpi, 36, 1200);
        var threshold = PlatformCompatibility.Clamp(request.OcrMinimumMeanConfidence, 0.0, 1.0);
        var createsSearchablePdf = request.Operation == ConversionOperation.PdfOcrSearchablePdf;
        using var tempDirectory = SecureTemporaryDirectory.Create("win7-ocr");
        // PdfSharp opens the file in Import mode so its pages can be copied into the output
        // document, while PdfPig opens it separately to count native words per page.
        using var sourcePdf = string.IsNullOrWhiteSpace(request.InputPassword)
            ? PdfReader.Open(input, PdfDocumentOpenMode.Import)
            : PdfReader.Open(input, request.InputPassword ?? "", PdfDocumentOpenMode.Import);
        using var pigDocument = string.IsNullOrWhiteSpace(request.InputPassword)
            ? UglyToad.PdfPig.PdfDocument.Open(input)
            : UglyToad.PdfPig.PdfDocument.Open(input, new ParsingOptions { Password = request.InputPassword ?? "" });
        using var sourceForOutput = new PdfSharp.Pdf.PdfDocument();
        // Indexes are zero-based; native pages carry one-based page numbers, so PageNumber 3 maps
        // to index 2.
        var pageIndexes = nativePages is null
            ? (string.IsNullOrWhiteSpace(request.PageRange)
                ? PdfPageRangeParser.AllPageIndexes(sourcePdf.PageCount)
                : PdfPageRangeParser.ParsePageIndexes(request.PageRange ?? "", sourcePdf.PageCount))
            : nativePages.Select(page => page.PageNumber - 1).ToArray();
        var text = new StringBuilder();
        var pageMetrics = new List<OcrPageQualityMetrics>();
        if (createsSearchablePdf)
            Office3PdfFontResolver.EnsureInitialized();

        log($"Win7 OCR: isolated legacy raster + Tesseract, language={ocr.Language}, dpi={dpi}; preprocessing=None, blank pages retained.");
        for (var pageNumberInSelection = 0; pageNumberInSelection < pageIndexes.Count; pageNumberInSelection++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sourcePageIndex = pageIndexes[pageNumberInSelection];
            var pigPage = pigDocument.GetPage(sourcePageIndex + 1);
            // The PdfPig word count is needed for every page: it feeds the reliability check and
            // is the fallback ExtractableWordCount when no native page is given.
            var nativeWordCount = pigPage.GetWords().Count();
            var nativePage = nativePages?[pageNumberInSelection];
            // A page that native extraction already found text on is always kept. A page that only
            // PdfPig finds reliable text on is kept only when building a PreserveOriginal
            // searchable PDF, because there the original page is copied as it is.
            var preserveNativePage = nativePage?.HasText == true || (createsSearchablePdf &&
                request.OcrPdfMode == OcrPdfMode.PreserveOriginal &&
                PdfSearchableOcrBuilder.HasReliableText(pigPage.Text, nativeWordCount));
            text.AppendLine($"--- Page {sourcePageIndex + 1} ---");
            if (preserveNativePage)
            {
                // In text mode preserveNativePage can only be true through nativePage.HasText, so
                // nativePage is non-null when the native text is appended.
                if (createsSearchablePdf)
                    sourceForOutput.AddPage(sourcePdf.Pages[sourcePageIndex]);
                else
                    text.AppendLine(nativePage!.Text);
                // Preserved pages record zero OCR words and confidence, since no recognition ran
                // on them.
                pageMetrics.Add(new OcrPageQualityMetrics(
                    sourcePageIndex + 1, PreservedExistingText: true, OcrPerformed: false,
                    WordCount: 0, MeanConfidence: 0, LowConfidenceWordCount: 0,
                    AppliedRotationDegrees: 0,
                    AppliedDeskewDegrees: 0, BlankCandidate: false,
                    Removed: false,
                    ExtractableWordCount: nativePage?.WordCount ?? nativeWordCount));
                log($"Win7 OCR page {sourcePageIndex + 1}: preserved native text.");
                text.AppendLine();
                // Progress is reported before continue so skipped pages still advance the page
                // counter.
                ConversionProgressContext.Report("Ocr", pageNumberInSelection + 1, pageIndexes.Count,
                    sourcePageIndex + 1);
                continue;
            }

            // Render one page at a time. This bounds OCR memory and allows page-level progress
            // during a long job instead of first materializing the entire document as PNGs.
            var pageRange = (sourcePageIndex + 1).ToString(CultureInfo.InvariantCulture);
            // A single-page PdfToPng request reuses the raster backend, with the page range set to
            // just this one-based page number.
            var pageRequest = new ConversionRequest
            {
                Operation = ConversionOperation.PdfToPng,
                InputFiles = new[] { input },
                OutputDirectory = tempDirectory.Path,
                ToolsDirectory = request.ToolsDirectory,
                InputPassword = request.InputPassword,
                PageRange = pageRange,
                PdfImageDpi = dpi,
                JpegQuality = request.JpegQuality,
                WorkerTimeoutSeconds = request.WorkerTimeoutSeconds
            };
            // Each page renders into its own subdirectory so the Single call below sees only this
            // page's images; zero or several files make Single throw.
            var pageImagesDirectory = tempDirectory.GetPath($"page-{pageNumberInSelection}");
            Directory.CreateDirectory(pageImagesDirectory);
            var pageImages = await new LegacyPdfRasterBackend(runner)
                .RenderAsync(pageRequest, input, pageImagesDirectory, PdfImageFormat.Png, log, cancellationToken)
                .ConfigureAwait(false);
            var pageImage = pageImages.Single();
            // The per-page timeout is linked to the caller's token and defaults to 300 seconds
            // when none is configured.
            using var pageOcrTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            pageOcrTimeout.CancelAfter(TimeSpan.FromSeconds(request.WorkerTimeoutSeconds > 0
                ? request.WorkerTimeoutSeconds
                : 300));
            OcrPageResult page;
            try
            {
                page = await ocr.RecognizeFileAsync(pageImage, dpi, pageOcrTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("Tesseract OCR exceeded the configured timeout.");
            }

            var pageWords = page.Lines.SelectMany(line => line.Words).ToArray();
            // Word capture needs the rendered image's pixel size, read from its first frame.
            // Rotation and deskew are reported as 0 because no preprocessing runs here.
            if (OcrWordCapture.IsActive)
            {
                using var pageStream = File.OpenRead(pageImage);
                var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    pageStream, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                    System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
                OcrWordCapture.Report(sourcePageIndex + 1, page, ocr, frame.PixelWidth, frame.PixelHeight, dpi, 0, 0);
            }
            foreach (var line in page.Lines) text.AppendLine(line.Text);
            if (createsSearchablePdf)
            {
                using var image = PdfSharp.Drawing.XImage.FromFile(pageImage);
                // PreserveOriginal draws the invisible text over a copy of the source page. The
                // other modes start from a blank page.
                var pdfPage = request.OcrPdfMode == OcrPdfMode.PreserveOriginal
                    ? sourceForOutput.AddPage(sourcePdf.Pages[sourcePageIndex])
                    : sourceForOutput.AddPage();
                // RasterizeAll sizes the page from the image at 72 points per inch: 1224 pixels at
                // 144 DPI gives 612 points.
                if (request.OcrPdfMode == OcrPdfMode.RasterizeAll)
                {
                    pdfPage.Width = PdfSharp.Drawing.XUnit.FromPoint(image.PixelWidth * 72.0 / dpi);
                    pdfPage.Height = PdfSharp.Drawing.XUnit.FromPoint(image.PixelHeight * 72.0 / dpi);
                }
                using var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(pdfPage);
                // Only RasterizeAll draws the raster. PreserveOriginal already shows the copied
                // source content, and the remaining modes leave the page blank under the text
                // layer.
                if (request.OcrPdfMode == OcrPdfMode.RasterizeAll)
                    graphics.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
                // The text layer maps OCR pixel coordinates onto the page's point size.
                PdfSearchableOcrBuilder.DrawOcrTextLayer(
                    graphics, page, image.PixelWidth, image.PixelHeight, pdfPage.Width.Point,
                    pdfPage.Height.Point);
            }
            // This is recognition visibility, not a promise that every page clears the gate.
            pageMetrics.Add(new OcrPageQualityMetrics(sourcePageIndex + 1, PreservedExistingText: false,
                OcrPerformed: true, pageWords.Length,
                pageWords.Length == 0 ? 0 : pageWords.Average(word => word.Confidence),
                pageWords.Count(word => word.Confidence < threshold), AppliedRotationDegrees: 0,
                AppliedDeskewDegrees: 0, BlankCandidate: false,
                Removed: false, ExtractableWordCount: pageWords.Length));
            // Last() is the metrics entry added just above for this page.
            log($"Win7 OCR page {sourcePageIndex + 1}: words={pageWords.Length}, lowConfidenceWords={pageMetrics.Last().LowConfidenceWordCount}.");

            text.AppendLine();
            ConversionProgressContext.Report("Ocr", pageNumberInSelection + 1, pageIndexes.Count,
                sourcePageIndex + 1);
        }

        // The policy is applied before any output is written, so if it throws, this method creates
        // no output file.
        var quality = PdfOcrTextExtractor.CreateQualityMetrics(input, ocr, dpi, pageMetrics, threshold);
        PdfOcrTextExtractor.EnforceQualityPolicy(quality, request.OcrQualityPolicy, threshold);
        if (createsSearchablePdf)
        {
            // The write stream is closed before PdfPig reopens the same file for validation.
            using (var pdfStream = File.Create(output))
                sourceForOutput.Save(pdfStream, false);

            // Exactly one output page is added per selected page in selection order, so metrics
            // entry i matches saved page i + 1.
            using var validated = UglyToad.PdfPig.PdfDocument.Open(output);
            for (var validatedPage = 0; validatedPage < pageMetrics.Count; validatedPage++)
                pageMetrics[validatedPage] = pageMetrics[validatedPage] with
                {
                    ExtractableWordCount = validated.GetPage(validatedPage + 1).GetWords().Count()
                };
            // Quality is rebuilt with the validated counts for logging and the result; the policy
            // is not applied again.
            quality = PdfOcrTextExtractor.CreateQualityMetrics(input, ocr, dpi, pageMetrics, threshold);
        }
        else
        {
            // Text output is the page headers plus each page's native or OCR lines, written as
            // UTF-8.
            await PlatformCompatibility.WriteAllTextAsync(output, text.ToString(), Encoding.UTF8, cancellationToken)
                .ConfigureAwait(false);
        }
        PdfOcrTextExtractor.LogQuality(quality, log);
        return new OcrConversionOutput(output, quality);
    }
}
