/*
 * Builds a PDF with one page per frame, taking frames in input-file order. A first pass over the
 * inputs only counts frames, giving the progress total. A second pass reads each frame, lays it
 * out with GetPageLayout, paints the page white and draws the frame re-encoded as PNG. The file is
 * written only after every page is built, and cancellation is checked between frames and around
 * the save.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public sealed class ImagePdfBuilder
{
    /// <summary>
    /// 72 points per inch divided by 25.4 millimetres per inch.
    /// </summary>
    private const double PointsPerMillimeter = 2.834645669291339;

    public string Build(ConversionRequest request, string outputPath, Action<string> log, CancellationToken cancellationToken)
    {
        // Options are validated before any input file is opened.
        ValidateOptions(request);
        if (request.InputFiles.Count == 0) throw new InvalidOperationException("Images to PDF needs at least one input image.");
        string fullOutput = Path.GetFullPath(outputPath);
        // Comparing full paths without regard to case also catches the output named through a
        // relative path or with different casing.
        if (request.InputFiles.Any(input => string.Equals(Path.GetFullPath(input), fullOutput, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("The PDF output cannot overwrite an input image.");
        int total = 0;
        foreach (string file in request.InputFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var reader = ImageFrameReader.Open(file);
            // The checked addition throws OverflowException instead of wrapping the progress
            // total.
            total = checked(total + reader.FrameCount);
        }
        using var pdf = new PdfDocument();
        int processed = 0;
        ConversionProgressContext.Report("Building", processed, total);
        foreach (string file in request.InputFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var reader = ImageFrameReader.Open(file);
            for (int frameIndex = 0; frameIndex < reader.FrameCount; frameIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var frame = reader.ReadFrame(frameIndex, cancellationToken);
                var layout = GetPageLayout(frame.Bitmap, request.ImagePdfPaperSize,
                    request.ImagePdfOrientation, request.ImagePdfMarginMillimeters);
                var page = pdf.AddPage();
                // Keep the logical width x height tuple. Swapping here would turn
                // a portrait image on a portrait page into an invalid landscape page.
                page.Width = XUnit.FromPoint(layout.PageWidthPoints);
                page.Height = XUnit.FromPoint(layout.PageHeightPoints);
                using var graphics = XGraphics.FromPdfPage(page);
                using var encoded = new MemoryStream();
                // The white fill is the background for the margins and for any transparent pixels
                // in the drawn frame.
                graphics.DrawRectangle(XBrushes.White, 0, 0, layout.PageWidthPoints, layout.PageHeightPoints);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(frame.Bitmap));
                encoder.Save(encoded);
                // The stream must be rewound after encoding, or XImage would read from its end.
                encoded.Position = 0;
                using var image = XImage.FromStream(encoded);
                graphics.DrawImage(image, layout.ImageXPoints, layout.ImageYPoints,
                    layout.ImageWidthPoints, layout.ImageHeightPoints);
                processed++;
                log.Invoke($"Added image page {processed}/{total}: {Path.GetFileName(file)}, frame {frame.PageNumber}/{reader.FrameCount}.");
                ConversionProgressContext.Report("Building", processed, total);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // FileMode.Create truncates an existing file, and closeStream is false because the using
        // block owns the stream.
        using (var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            pdf.Save(output, closeStream: false);
        log.Invoke($"Created {Path.GetFileName(outputPath)} ({processed} image page(s)).");
        cancellationToken.ThrowIfCancellationRequested();
        return outputPath;
    }

    /// <summary>
    /// Without a name, the first input's stem gets "_images.pdf". A given name is kept if it
    /// already ends in .pdf in any case, so "scan.PDF" stays and "report" becomes "report.pdf".
    /// </summary>
    internal static string GetOutputFileName(ConversionRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputFileName))
            return PathHelpers.SafeFileStem(request.InputFiles[0]) + "_images.pdf";
        string name = request.OutputFileName;
        return string.Equals(Path.GetExtension(name), ".pdf", StringComparison.OrdinalIgnoreCase)
            ? name : name + ".pdf";
    }

    internal static ImagePdfPageLayout GetPageLayout(
        System.Windows.Media.Imaging.BitmapSource bitmap,
        ImagePdfPaperSize paperSize,
        ImagePdfOrientation orientation,
        double marginMillimeters)
    {
        ValidateOptions(paperSize, orientation, marginMillimeters);
        // Image size is in points, so 1200 pixels at 300 DPI gives 288 points.
        double imageWidth = bitmap.PixelWidth * 72.0 / ImageFrameReader.NormalizeDpi(bitmap.DpiX);
        double imageHeight = bitmap.PixelHeight * 72.0 / ImageFrameReader.NormalizeDpi(bitmap.DpiY);
        // Margins are converted from millimetres to points, so 10 mm becomes about 28.35 points.
        double margin = marginMillimeters * PointsPerMillimeter;

        (double pageWidth, double pageHeight) = paperSize switch
        {
            ImagePdfPaperSize.A4 => (595.2755905511812, 841.8897637795277),
            ImagePdfPaperSize.A3 => (841.8897637795277, 1190.5511811023623),
            ImagePdfPaperSize.Letter => (612, 792),
            ImagePdfPaperSize.Legal => (612, 1008),
            ImagePdfPaperSize.FitImage => (imageWidth + margin * 2, imageHeight + margin * 2),
            _ => throw new InvalidOperationException("Unsupported image PDF paper size.")
        };
        // Paper sizes are portrait width by height, with FitImage adding the margin on both sides
        // of the image. Automatic chooses landscape only for images strictly wider than tall, so a
        // square image stays portrait.
        bool landscape = orientation == ImagePdfOrientation.Landscape ||
            (orientation == ImagePdfOrientation.Automatic && imageWidth > imageHeight);
        // The page is swapped when its shape disagrees with the chosen orientation; a FitImage
        // page can be swapped too, and the scale below then shrinks the image to fit.
        if ((landscape && pageWidth < pageHeight) || (!landscape && pageWidth > pageHeight))
            (pageWidth, pageHeight) = (pageHeight, pageWidth);

        double availableWidth = pageWidth - margin * 2;
        double availableHeight = pageHeight - margin * 2;
        // Zero-sized images fail here, and so do margins that leave no drawing area.
        if (!IsPositiveFinite(imageWidth) || !IsPositiveFinite(imageHeight) ||
            !IsPositiveFinite(availableWidth) || !IsPositiveFinite(availableHeight))
            throw new InvalidOperationException("The image PDF page and margins must leave a positive drawing area.");

        // A single uniform ratio guarantees the drawn rectangle is contained by
        // the margined content box, including extreme panoramic/tall images.
        // Fit-image pages are the only exact case.
        double scale = Math.Min(availableWidth / imageWidth, availableHeight / imageHeight);
        // An 800 x 600 point image on A4 with 10 mm margins goes landscape, giving 785.2 x 538.6
        // available; the scale is min(0.98, 0.898) = 0.898, so it is drawn at 718.1 x 538.6.
        double drawnWidth = imageWidth * scale;
        double drawnHeight = imageHeight * scale;
        // Centring on both axes leaves the limiting side exactly at the margin, so the example is
        // drawn at x 61.9 and y 28.35.
        return new ImagePdfPageLayout(pageWidth, pageHeight,
            (pageWidth - drawnWidth) / 2, (pageHeight - drawnHeight) / 2,
            drawnWidth, drawnHeight);
    }

    /// <summary>
    /// NaN already fails the &gt; 0 test, and the infinity test rejects overflowing sizes.
    /// </summary>
    private static bool IsPositiveFinite(double value) =>
        value > 0 && !double.IsInfinity(value) && !double.IsNaN(value);

    private static void ValidateOptions(ConversionRequest request) =>
        ValidateOptions(request.ImagePdfPaperSize, request.ImagePdfOrientation,
            request.ImagePdfMarginMillimeters);

    private static void ValidateOptions(
        ImagePdfPaperSize paperSize,
        ImagePdfOrientation orientation,
        double margin)
    {
        if (!Enum.IsDefined(typeof(ImagePdfPaperSize), paperSize) ||
            !Enum.IsDefined(typeof(ImagePdfOrientation), orientation))
            throw new InvalidOperationException("Unsupported image PDF paper size or orientation.");
        // NaN fails every comparison, so it needs its own test; the range 0 to 50 millimetres is
        // inclusive.
        if (double.IsNaN(margin) || double.IsInfinity(margin) || margin < 0 || margin > 50)
            throw new InvalidOperationException("Image PDF margin must be between 0 and 50 millimeters.");
    }
}

/// <summary>
/// Geometry is expressed in PDF points with a top-left origin. Every rectangle
/// remains inside the declared page bounds and uses one uniform scale ratio, so
/// impossible paper/orientation/margin combinations fail before PDFsharp can
/// create an invalid page.
/// </summary>
internal sealed record ImagePdfPageLayout(
    double PageWidthPoints,
    double PageHeightPoints,
    double ImageXPoints,
    double ImageYPoints,
    double ImageWidthPoints,
    double ImageHeightPoints);
