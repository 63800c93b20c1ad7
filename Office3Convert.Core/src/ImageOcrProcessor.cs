/*
 * Runs OCR over the selected frames of one image file and writes either a UTF-8 text file with one
 * block per frame or a searchable PDF with a text layer drawn over each frame image. After
 * validating the policies and choosing an engine, it resolves the page range against the frame
 * count. Each frame is then read, flattened onto white, preprocessed, recognized and mapped back
 * to source coordinates, and it yields one quality metrics entry. Quality is computed and the
 * policy enforced before anything is written. For PDF output the saved file is reopened to count
 * extractable words, and the metrics are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Office3Convert.Contracts;
using SkiaSharp;

namespace Office3Convert.Core;

public sealed class ImageOcrProcessor
{
    private readonly IToolRunner _toolRunner;
    /// <summary>
    /// The injected runner is kept only so it can be passed to OcrEngineSelector.Create on each
    /// conversion.
    /// </summary>
    public ImageOcrProcessor(IToolRunner toolRunner) => _toolRunner = toolRunner;

    public async Task<OcrConversionOutput> ConvertAsync(
        string inputFile, string outputPath, ConversionRequest request,
        Action<string> log, CancellationToken token)
    {
        // A C# enum field can hold any integer, so Enum.IsDefined rejects values outside the
        // declared members before an engine is created.
        if (!Enum.IsDefined(typeof(OcrPreprocessingMode), request.OcrPreprocessingMode) ||
            !Enum.IsDefined(typeof(OcrBlankPagePolicy), request.OcrBlankPagePolicy) ||
            !Enum.IsDefined(typeof(OcrQualityPolicy), request.OcrQualityPolicy))
            throw new InvalidOperationException("The image OCR policy is invalid.");
        var engine = OcrEngineSelector.Create(
            request.ToolsDirectory,
            request.OcrLanguage,
            request.OcrEnginePreference,
            _toolRunner);
        // Only the two image OCR operations are accepted, and the pdf flag picks between PDF
        // output and text output for the rest of the method.
        bool pdf = request.Operation == ConversionOperation.ImageOcrSearchablePdf;
        if (!pdf && request.Operation != ConversionOperation.ImageOcrText)
            throw new InvalidOperationException("This processor requires an image OCR operation.");
        // A short-lived reader takes the frame count so the page range can be resolved, and it is
        // disposed before recognition starts.
        int frameCount;
        using (var reader = ImageFrameReader.Open(inputFile))
            frameCount = reader.FrameCount;
        var indexes = string.IsNullOrWhiteSpace(request.PageRange)
            ? PdfPageRangeParser.AllPageIndexes(frameCount)
            : PdfPageRangeParser.ParsePageIndexes(request.PageRange, frameCount);
        var pages = new List<OcrPageQualityMetrics>();
        var text = new StringBuilder();
        using var document = new PdfDocument();
        if (pdf) Office3PdfFontResolver.EnsureInitialized();
        // The default of 96 is replaced by the first processed frame's clamped DPI, which feeds
        // the overall quality metrics.
        int sourceDpi = 96;
        log($"Recognizing image frames with {engine.DisplayName}: {Path.GetFileName(inputFile)}, language={engine.Language}, preprocessing={request.OcrPreprocessingMode}.");
        for (int position = 0; position < indexes.Count; position++)
        {
            token.ThrowIfCancellationRequested();
            ImageSourceFrame frame;
            // The file is reopened for every frame, so no reader stays open across the awaits
            // below, and a count that differs from the first reading stops the run instead of
            // reading frames from a changed file.
            using (var reader = ImageFrameReader.Open(inputFile))
            {
                if (reader.FrameCount != frameCount)
                    throw new IOException("The input image frame count changed during OCR.");
                frame = reader.ReadFrame(indexes[position], token);
            }
            // The DPI is rounded and clamped to 1..1200 for recognition, so 72.4 becomes 72, 0
            // becomes 1 and 2400 becomes 1200; page geometry below uses the raw DpiX and DpiY.
            int dpi = (int)Math.Round(PlatformCompatibility.Clamp(
                frame.Bitmap.DpiX, 1, 1200));
            if (position == 0) sourceDpi = dpi;
            // The unprocessed bitmap is kept for the PDF page image, while only the recognition
            // copy goes through preprocessing.
            using var original = DecodeOnWhite(frame.Bitmap);
            using var recognition = ResizeForWindows(original, engine.Kind, log);
            using var preprocessed = await OcrPagePreprocessor
                .PrepareAsync(recognition, request.OcrPreprocessingMode, engine, token).ConfigureAwait(false);
            // Progress is reported at position before recognition and position + 1 after it, so
            // the third of five frames reports 2/5 and then 3/5.
            ConversionProgressContext.Report("Ocr", position, indexes.Count, frame.PageNumber);
            var recognized = await engine.RecognizeAsync(preprocessed.Bitmap, dpi, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The mapped words drive the metrics and the PDF text layer, while text output appends
            // the raw recognized lines.
            var source = PdfSearchableOcrBuilder.MapToSource(recognized, preprocessed);
            var words = source.Lines.SelectMany(line => line.Words).ToArray();
            // The mean is 0 when the engine gives no confidence scores or no words were found;
            // scores of 80, 90 and 100 give 90.
            double mean = engine.ProvidesConfidenceScores && words.Length > 0 ? words.Average(word => word.Confidence) : 0;
            // A page is dropped only for PDF output under RemoveConfirmed, and only when the
            // preprocessor flagged it as blank and no words were recognized.
            bool removed = pdf && request.OcrBlankPagePolicy == OcrBlankPagePolicy.RemoveConfirmed &&
                preprocessed.BlankCandidate && words.Length == 0;
            var metrics = new OcrPageQualityMetrics(frame.PageNumber, false, true,
                words.Length, mean, engine.ProvidesConfidenceScores
                    ? words.Count(word => word.Confidence < request.OcrMinimumMeanConfidence) : 0,
                preprocessed.OrientationDegrees, preprocessed.DeskewDegrees, preprocessed.BlankCandidate, removed,
                pdf ? 0 : words.Length);
            pages.Add(metrics);
            if (!pdf)
            {
                text.AppendLine($"--- Frame {frame.PageNumber} ---");
                foreach (var line in recognized.Lines) text.AppendLine(line.Text);
                text.AppendLine();
            }
            else if (!removed)
            {
                var page = document.AddPage();
                // Page size comes from pixels and DPI at 72 points per inch, so a 2480-pixel-wide
                // frame at 300 DPI gives a 595.2-point page.
                page.Width = XUnit.FromPoint(frame.Bitmap.PixelWidth * 72.0 / frame.Bitmap.DpiX);
                page.Height = XUnit.FromPoint(frame.Bitmap.PixelHeight * 72.0 / frame.Bitmap.DpiY);
                using var encoded = original.Encode(SKEncodedImageFormat.Png, 100) ??
                    throw new IOException("Could not encode the image PDF page.");
                using var jpegStream = new MemoryStream(encoded.ToArray());
                using var image = XImage.FromStream(jpegStream);
                using var graphics = XGraphics.FromPdfPage(page);
                // The image fills the whole page, and the text layer is scaled from the
                // preprocessed source size to the page size in points.
                graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                PdfSearchableOcrBuilder.DrawOcrTextLayer(graphics, source,
                    preprocessed.SourceWidth, preprocessed.SourceHeight,
                    page.Width.Point, page.Height.Point);
            }
            log($"Image OCR frame {position + 1}/{indexes.Count}: source frame {frame.PageNumber}, {words.Length} word(s), removed={removed}.");
            ConversionProgressContext.Report("Ocr", position + 1, indexes.Count, frame.PageNumber);
        }
        var quality = PdfOcrTextExtractor.CreateQualityMetrics(
            inputFile, engine, sourceDpi, pages, request.OcrMinimumMeanConfidence);
        PdfOcrTextExtractor.EnforceQualityPolicy(quality, request.OcrQualityPolicy, request.OcrMinimumMeanConfidence);
        token.ThrowIfCancellationRequested();
        if (pdf)
        {
            // If every frame was removed as blank, the method fails instead of saving a PDF with
            // no pages.
            if (document.PageCount == 0)
                throw new InvalidDataException("All selected image frames were removed as blank; no PDF was produced.");
            document.Save(outputPath);
            // The saved PDF is reopened with PdfPig to count the words that can actually be
            // extracted from each page.
            using var output = UglyToad.PdfPig.PdfDocument.Open(outputPath);
            int[] extractable = output.GetPages().Select(page => page.GetWords().Count(word => !string.IsNullOrWhiteSpace(word.Text))).ToArray();
            int e = 0;
            // PDF pages exist only for frames that were not removed, in order, so e walks the
            // extractable array in step with the kept entries.
            for (int a = 0; a < pages.Count; a++)
                if (!pages[a].Removed) pages[a] = pages[a] with { ExtractableWordCount = extractable[e++] };
            // The metrics are rebuilt because the page entries were replaced with updated word
            // counts.
            quality = PdfOcrTextExtractor.CreateQualityMetrics(
                inputFile, engine, sourceDpi, pages, request.OcrMinimumMeanConfidence);
        }
        else await PlatformCompatibility.WriteAllTextAsync(outputPath, text.ToString(), new UTF8Encoding(false), token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        PdfOcrTextExtractor.LogQuality(quality, log);
        return new OcrConversionOutput(outputPath, quality);
    }

    private static SKBitmap DecodeOnWhite(BitmapSource source)
    {
        using var memory = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        encoder.Save(memory);
        memory.Position = 0;
        using var decoded = SKBitmap.Decode(memory) ?? throw new IOException("Could not decode image pixels for OCR.");
        var output = new SKBitmap(decoded.Width, decoded.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(decoded, 0, 0);
        return output;
    }
    private static SKBitmap ResizeForWindows(
        SKBitmap source, OcrEngineKind engine, Action<string> log)
        => source.Copy();
}
