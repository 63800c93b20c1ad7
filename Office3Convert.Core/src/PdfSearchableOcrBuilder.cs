/*
 * Builds a searchable PDF by rendering the selected pages, running OCR on them, and drawing the
 * recognized words as a nearly transparent text layer. That layer goes either over the imported
 * original page or over a JPEG of the rendered page. BuildWithQualityAsync drives a per-page loop.
 * It reads the input through PdfPig for text analysis and through PdfSharp for page import. It
 * skips OCR on pages that already carry readable text, but only when the original is preserved and
 * no recognition region is set. After saving, it reopens the output to recount extractable words
 * per kept page, folds those counts into the per-page metrics, and then applies the quality
 * policy. Temporary JPEGs live in a per-call directory that a finally block removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PDFtoImage;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Office3Convert.Core
{
    // Creates a searchable PDF by keeping the original page visible and placing an almost invisible layer of recognized text over it.
    public sealed class PdfSearchableOcrBuilder
    {
        /// <summary>
        /// Used by NormalizeDpi whenever the caller passes zero or a negative DPI.
        /// </summary>
        private const int DefaultDpi = 144;
        private readonly IToolRunner _toolRunner;

        public PdfSearchableOcrBuilder() : this(new ToolRunner()) { }

        public PdfSearchableOcrBuilder(IToolRunner toolRunner)
        {
            _toolRunner = toolRunner;
        }

        public async Task<string> BuildAsync(
            string inputFile,
            string outputPath,
            string pageRange,
            string inputPassword,
            string languageTag,
            string toolsDirectory,
            int dpi,
            int jpegQuality,
            Action<string> log,
            CancellationToken cancellationToken)
        {
            // Runs the full pipeline with fixed choices: Windows engine, Archive preprocessing,
            // original pages kept, blank pages kept, quality only reported, and a 0.6 confidence
            // threshold. Only the output path is returned, and the quality data is discarded.
            return (await BuildWithQualityAsync(inputFile, outputPath, pageRange, inputPassword, languageTag, toolsDirectory, dpi, jpegQuality,
                OcrEnginePreference.Windows, OcrPreprocessingMode.Archive, OcrPdfMode.PreserveOriginal,
                OcrBlankPagePolicy.Keep, OcrQualityPolicy.ReportOnly, 0.6, log, cancellationToken).ConfigureAwait(false)).OutputPath;
        }

        public async Task<OcrConversionOutput> BuildWithQualityAsync(
            string inputFile,
            string outputPath,
            string pageRange,
            string inputPassword,
            string languageTag,
            string toolsDirectory,
            int dpi,
            int jpegQuality,
            OcrEnginePreference enginePreference,
            OcrPreprocessingMode preprocessingMode,
            OcrPdfMode pdfMode,
            OcrBlankPagePolicy blankPagePolicy,
            OcrQualityPolicy qualityPolicy,
            double minimumMeanConfidence,
            Action<string> log,
            CancellationToken cancellationToken)
        {
            var recognizer = OcrEngineSelector.Create(toolsDirectory, languageTag, enginePreference, _toolRunner);
            // This engine check runs before any file is read or any temporary directory is
            // created.
            OcrRegionSegmentationPolicy.DemandEngine(recognizer);
            var effectiveDpi = NormalizeDpi(dpi);
            // Out-of-range settings are pulled into range rather than rejected, so a threshold of
            // 1.5 becomes 1 and a JPEG quality of 0 becomes 1.
            var qualityThreshold = PlatformCompatibility.Clamp(minimumMeanConfidence, 0, 1);
            var effectiveJpegQuality = PlatformCompatibility.Clamp(jpegQuality, 1, 100);
            Office3PdfFontResolver.EnsureInitialized();
            log($"Building searchable OCR PDF with {recognizer.DisplayName}: {Path.GetFileName(inputFile)} at {effectiveDpi} DPI, language={recognizer.Language}, preprocessing={preprocessingMode}, pdfMode={pdfMode}.");

            var bytes = await PlatformCompatibility.ReadAllBytesAsync(inputFile, cancellationToken).ConfigureAwait(false);
            // Page indexes are zero-based from here on, and one is added wherever a page number is
            // reported or PdfPig is asked for a page.
            var totalPages = Conversion.GetPageCount(bytes, NormalizePassword(inputPassword));
            var indexes = string.IsNullOrWhiteSpace(pageRange)
                ? PdfPageRangeParser.AllPageIndexes(totalPages)
                : PdfPageRangeParser.ParsePageIndexes(pageRange ?? string.Empty, totalPages);
            var renderOptions = new RenderOptions { Dpi = effectiveDpi, UseTiling = true };
            var metrics = new List<OcrPageQualityMetrics>();
            // A GUID in "N" form gives each call its own directory, so concurrent builds never
            // share page image files.
            var jpegDirectory = Path.Combine(Path.GetTempPath(), "Office3ConvertSearchablePdf", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(jpegDirectory);
            try
            {
                // Both readers get the raw password, and their helpers treat a blank one as no
                // password, just as NormalizePassword does for the rendering calls.
                using var analysisDocument = OpenAnalysisDocument(inputFile, inputPassword);
                using var sourceDocument = OpenImportDocument(inputFile, inputPassword);
                using var outputDocument = new PdfSharp.Pdf.PdfDocument();
                for (var selectedIndex = 0; selectedIndex < indexes.Count; selectedIndex++)
                {
                    // Progress is reported before and after each page, with the 1-based source
                    // page number, so a page that is being processed is visible.
                    ConversionProgressContext.Report("Ocr", selectedIndex, indexes.Count, indexes[selectedIndex] + 1);
                    cancellationToken.ThrowIfCancellationRequested();
                    var pageIndex = indexes[selectedIndex];
                    var analysisPage = analysisDocument.GetPage(pageIndex + 1);
                    var extractableWordCount = analysisPage.GetWords().Count(word => !string.IsNullOrWhiteSpace(word.Text));
                    // This fast path is taken only without a recognition region, in
                    // PreserveOriginal mode, and when the page's own text passes HasReliableText.
                    // The page is copied unchanged and never rendered.
                    if (OcrRecognitionRegionContext.Region is null &&
                        pdfMode == OcrPdfMode.PreserveOriginal &&
                        HasReliableText(analysisPage.Text, extractableWordCount))
                    {
                        outputDocument.AddPage(sourceDocument.Pages[pageIndex]);
                        // A preserved page is recorded as not OCR'd, with confidence 1 and zero
                        // OCR words. Its extractable word count is replaced after saving.
                        metrics.Add(new OcrPageQualityMetrics(pageIndex + 1, true, false, 0, 1, 0, 0, 0, false, false, extractableWordCount));
                        log($"Searchable OCR page {selectedIndex + 1}/{indexes.Count}: preserved existing text ({extractableWordCount} word(s)).");
                        ConversionProgressContext.Report("Ocr", selectedIndex + 1, indexes.Count, indexes[selectedIndex] + 1);
                        continue;
                    }

                    // Rendering starts from the original file bytes each time, so earlier pages'
                    // preprocessing never affects this page.
                    using var sourceBitmap = OcrRecognitionRegionContext.Render(bytes, pageIndex, effectiveDpi, NormalizePassword(inputPassword));
                    using var prepared = await OcrPagePreprocessor.PrepareAsync(sourceBitmap, preprocessingMode, recognizer, cancellationToken).ConfigureAwait(false);
                    var raw = await recognizer.RecognizeAsync(prepared.Bitmap, effectiveDpi, cancellationToken).ConfigureAwait(false);
                    // Recognition runs on the preprocessed bitmap, which may be rotated or
                    // deskewed. Mapping moves each word back into source-bitmap coordinates for
                    // reporting, confidence, and the default text layer.
                    var ocrResult = MapToSource(raw, prepared);
                    OcrWordCapture.Report(pageIndex + 1, ocrResult, recognizer, prepared.SourceWidth, prepared.SourceHeight, effectiveDpi, prepared.OrientationDegrees, prepared.DeskewDegrees);
                    var words = ocrResult.Lines.SelectMany(line => line.Words).ToArray();
                    // A page with no words gets confidence 0, so it also counts toward the quality
                    // statistics as an empty result.
                    var confidence = words.Length == 0 ? 0 : words.Average(word => word.Confidence);
                    // A page is dropped only when all three conditions hold: the RemoveConfirmed
                    // policy is set, the preprocessor flagged the page as blank, and OCR found no
                    // words. A dropped page still gets a metrics entry, marked as removed.
                    var removed = blankPagePolicy == OcrBlankPagePolicy.RemoveConfirmed && prepared.BlankCandidate && words.Length == 0;
                    if (!removed)
                    {
                        if (pdfMode == OcrPdfMode.PreserveOriginal)
                        {
                            // Append mode draws after the page's existing content, so the text
                            // layer sits on top of the original drawing.
                            var page = outputDocument.AddPage(sourceDocument.Pages[pageIndex]);
                            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                            DrawPreparedOrMappedTextLayer(gfx, raw, ocrResult, prepared, page.Width.Point, page.Height.Point);
                        }
                        else
                        {
                            // The zero-padded name uses the selected position, so the third
                            // selected page becomes page_0003.jpg. The unpreprocessed source
                            // bitmap is saved, so the image shows the page as rendered.
                            var jpegPath = Path.Combine(jpegDirectory, $"page_{selectedIndex + 1:0000}.jpg");
                            SaveJpeg(sourceBitmap, jpegPath, effectiveJpegQuality);
                            var page = outputDocument.AddPage();
                            // Pixels are converted to points at the effective DPI. For example,
                            // 1224 px at 144 DPI gives 612 pt.
                            page.Width = XUnit.FromPoint(prepared.SourceWidth * 72.0 / effectiveDpi);
                            page.Height = XUnit.FromPoint(prepared.SourceHeight * 72.0 / effectiveDpi);
                            using var gfx = XGraphics.FromPdfPage(page);
                            using var img = XImage.FromFile(jpegPath);
                            gfx.DrawImage(img, 0, 0, page.Width.Point, page.Height.Point);
                            DrawPreparedOrMappedTextLayer(gfx, raw, ocrResult, prepared, page.Width.Point, page.Height.Point);
                        }
                    }
                    // Words below the clamped threshold are counted here as low-confidence words.
                    metrics.Add(new OcrPageQualityMetrics(pageIndex + 1, false, true, words.Length, confidence, words.Count(word => word.Confidence < qualityThreshold), prepared.OrientationDegrees, prepared.DeskewDegrees, prepared.BlankCandidate, removed, words.Length));
                    var conf = recognizer.ProvidesConfidenceScores ? confidence.ToString("0.000") : "n/a";
                    log($"Searchable OCR page {selectedIndex + 1}/{indexes.Count}: {words.Length} word(s), confidence={conf}, rotation={prepared.OrientationDegrees}, deskew={prepared.DeskewDegrees:0.00}, removed={removed}.");
                    ConversionProgressContext.Report("Ocr", selectedIndex + 1, indexes.Count, indexes[selectedIndex] + 1);
                }

                // This is reached when no page was added, for example when the blank-page policy
                // removed every selected page. In that case no output file is written.
                if (outputDocument.PageCount == 0)
                {
                    throw new InvalidOperationException("OCR blank-page policy would remove every page.");
                }
                using (var file = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    outputDocument.Save(file, false);
                }
                // Words are recounted from the saved file, so the metrics reflect text that is
                // actually extractable, including the layer that was just drawn.
                var retainedWordCounts = CountExtractableWordsByPage(outputPath);
                var retainedIndex = 0;
                // Saved pages appear in the same order as the non-removed metrics, so
                // retainedIndex advances only on kept entries. For kept, removed, kept, the counts
                // taken are [0], skipped, [1].
                for (var i = 0; i < metrics.Count; i++)
                {
                    var metric = metrics[i];
                    if (!metric.Removed)
                    {
                        metrics[i] = metric with { ExtractableWordCount = retainedWordCounts[retainedIndex++] };
                    }
                }
                // Quality is summarised, then enforced, then logged. Under a stricter policy,
                // enforcement can throw after the file has already been written.
                var quality = PdfOcrTextExtractor.CreateQualityMetrics(inputFile, recognizer, effectiveDpi, metrics, qualityThreshold);
                PdfOcrTextExtractor.EnforceQualityPolicy(quality, qualityPolicy, qualityThreshold);
                PdfOcrTextExtractor.LogQuality(quality, log);
                return new OcrConversionOutput(outputPath, quality);
            }
            finally
            {
                // Runs on success, failure, and cancellation alike.
                TryDeleteDirectory(jpegDirectory);
            }
        }

        /// <summary>
        /// Text counts as reliable when at least 85% of its non-whitespace characters are neither
        /// control characters nor U+FFFD, and there are at least 20 such characters or at least 5
        /// words. For example, 17 readable out of 20 gives exactly 0.85 and passes, while 10
        /// characters with 4 words fails whatever the ratio.
        /// </summary>
        internal static bool HasReliableText(string? text, int wordCount)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            var characters = text.Where(character => !char.IsWhiteSpace(character)).ToArray();
            if (characters.Length == 0)
            {
                return false;
            }
            var readable = characters.Count(character => !char.IsControl(character) && character != '\uFFFD');
            return (double)readable / characters.Length >= 0.85 &&
                   (characters.Length >= 20 || wordCount >= 5);
        }

        /// <summary>
        /// Keeps the line and word structure and replaces each word with its source-space position
        /// from the prepared page.
        /// </summary>
        internal static OcrPageResult MapToSource(OcrPageResult result, OcrPreparedPage prepared) =>
            new(result.Lines.Select(line => new OcrLineResult(line.Words.Select(prepared.MapWordToSource).ToArray())).ToArray());

        /// <summary>
        /// Without a manual rotation, the mapped words are drawn with a simple axis-aligned scale.
        /// With a manual rotation, the raw words stay in prepared-image coordinates and one matrix
        /// carries them onto the page.
        /// </summary>
        private static void DrawPreparedOrMappedTextLayer(
            XGraphics gfx,
            OcrPageResult raw,
            OcrPageResult mapped,
            OcrPreparedPage prepared,
            double pageWidth,
            double pageHeight)
        {
            if (!OcrManualRotationContext.Degrees.HasValue)
            {
                DrawOcrTextLayer(gfx, mapped, prepared.SourceWidth, prepared.SourceHeight, pageWidth, pageHeight);
                return;
            }

            Office3PdfFontResolver.EnsureInitialized();
            var scaleX = pageWidth / prepared.SourceWidth;
            var scaleY = pageHeight / prepared.SourceHeight;
            // Orientation and deskew are combined, then converted from degrees to radians. For
            // example, 90 plus 1.5 degrees gives about 1.597 radians.
            var angle = (prepared.OrientationDegrees + prepared.DeskewDegrees) * Math.PI / 180;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            // Rotates by the angle and scales by the page-to-source ratios. The offsets are chosen
            // so that the prepared image centre (PreparedWidth/2, PreparedHeight/2) lands on
            // (SourceCenterX * scaleX, SourceCenterY * scaleY).
            var matrix = new XMatrix(
                cos * scaleX,
                -sin * scaleY,
                sin * scaleX,
                cos * scaleY,
                (prepared.SourceCenterX - cos * prepared.PreparedWidth / 2 - sin * prepared.PreparedHeight / 2) * scaleX,
                (prepared.SourceCenterY + sin * prepared.PreparedWidth / 2 - cos * prepared.PreparedHeight / 2) * scaleY);
            // Restoring the saved state keeps the rotation matrix from leaking into later drawing
            // on the same graphics object.
            var state = gfx.Save();
            try
            {
                gfx.MultiplyTransform(matrix);
                var font = new XFont("Office3ConvertOcr", 12, XFontStyleEx.Regular);
                // An alpha of 3 out of 255 keeps the words extractable while they stay close to
                // invisible over the page.
                var brush = new XSolidBrush(XColor.FromArgb(3, 0, 0, 0));
                foreach (var word in raw.Lines.SelectMany(line => line.Words))
                {
                    // Words with no text or with a non-positive width or height are skipped, which
                    // prevents a zero or negative scale below.
                    if (string.IsNullOrWhiteSpace(word.Text) || word.Width <= 0 || word.Height <= 0)
                    {
                        continue;
                    }
                    // Each word is measured at 12 pt and then scaled independently in x and y, so
                    // its glyph box exactly fills the recognised word box.
                    var glyphSize = gfx.MeasureString(word.Text, font);
                    if (glyphSize.Width <= 0 || glyphSize.Height <= 0)
                    {
                        // This throws instead of dividing by a zero glyph size, which would give
                        // an infinite scale.
                        throw new InvalidDataException(UiText.T("OCR文字层无法测量识别词的字形。"));
                    }

                    var wordState = gfx.Save();
                    try
                    {
                        gfx.TranslateTransform(word.X, word.Y);
                        gfx.ScaleTransform(word.Width / glyphSize.Width, word.Height / glyphSize.Height);
                        gfx.DrawString(word.Text, font, brush, new XRect(0, 0, glyphSize.Width, glyphSize.Height), XStringFormats.TopLeft);
                    }
                    finally
                    {
                        gfx.Restore(wordState);
                    }
                }
            }
            finally
            {
                gfx.Restore(state);
            }
        }

        /// <summary>
        /// Scales image pixels to page points separately on each axis. For example, with a 1224 px
        /// image on a 612 pt page, the scale is 0.5, so a 40 px word becomes 20 pt tall and gets a
        /// font size of about 16.4.
        /// </summary>
        internal static void DrawOcrTextLayer(XGraphics gfx, OcrPageResult ocrResult, int imageWidth, int imageHeight,
            double pageWidth, double pageHeight)
        {
            var scaleX = pageWidth / imageWidth;
            var scaleY = pageHeight / imageHeight;
            // Alpha 1 out of 255, which is fainter than the rotated path's alpha of 3.
            var invisibleBrush = new XSolidBrush(XColor.FromArgb(1, 0, 0, 0));
            foreach (var word in ocrResult.Lines.SelectMany(line => line.Words))
            {
                if (string.IsNullOrWhiteSpace(word.Text)) continue;
                var x = word.X * scaleX;
                var y = word.Y * scaleY;
                // Tiny words are raised to at least 1 pt wide and 4 pt tall, and the font is then
                // held between 4 and 72 pt.
                var width = Math.Max(1, word.Width * scaleX);
                var height = Math.Max(4, word.Height * scaleY);
                var fontSize = PlatformCompatibility.Clamp(height * 0.82, 4, 72);
                var font = new XFont("Office3ConvertOcr", fontSize, XFontStyleEx.Regular);
                gfx.DrawString(word.Text, font, invisibleBrush, new XRect(x, y, width, height), XStringFormats.TopLeft);
            }
        }

        /// <summary>
        /// The file is created before encoding, so a failed encode can leave a partial file in the
        /// temporary directory before the IOException is raised.
        /// </summary>
        private static void SaveJpeg(SKBitmap bitmap, string outputPath, int quality)
        {
            using var stream = File.Create(outputPath);
            if (!bitmap.Encode(stream, SKEncodedImageFormat.Jpeg, quality))
                throw new IOException("Could not encode searchable PDF page image: " + outputPath);
        }

        /// <summary>
        /// A blank or whitespace password opens the file with no parsing options at all.
        /// </summary>
        private static UglyToad.PdfPig.PdfDocument OpenAnalysisDocument(string path, string? password)
        {
            return string.IsNullOrWhiteSpace(password)
                ? UglyToad.PdfPig.PdfDocument.Open(path, null)
                : UglyToad.PdfPig.PdfDocument.Open(path, new ParsingOptions { Password = password ?? string.Empty });
        }

        /// <summary>
        /// Import mode is what lets pages from this document be added to the separate output
        /// document.
        /// </summary>
        private static PdfSharp.Pdf.PdfDocument OpenImportDocument(string path, string? password)
        {
            return string.IsNullOrWhiteSpace(password)
                ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
                : PdfReader.Open(path, password ?? string.Empty, PdfDocumentOpenMode.Import);
        }

        /// <summary>
        /// Returns one non-blank word count per output page, in page order, which the metrics
        /// realignment loop relies on.
        /// </summary>
        private static IReadOnlyList<int> CountExtractableWordsByPage(string pdfPath)
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(pdfPath, null);
            return document.GetPages()
                .Select(page => page.GetWords().Count(word => !string.IsNullOrWhiteSpace(word.Text)))
                .ToArray();
        }

        private static string? NormalizePassword(string? password) => string.IsNullOrWhiteSpace(password) ? null : password;

        /// <summary>
        /// Zero or negative values fall back to 144, and any other value is clamped to 36–1200, so
        /// 2000 becomes 1200.
        /// </summary>
        private static int NormalizeDpi(int dpi) => dpi <= 0 ? DefaultDpi : PlatformCompatibility.Clamp(dpi, 36, 1200);

        /// <summary>
        /// Deletes the temporary directory and everything in it, if it still exists.
        /// </summary>
        private static void TryDeleteDirectory(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch
            {
                // A temporary page-image cleanup failure must not invalidate a completed conversion.
            }
        }
    }
}
