/*
 * Applies a text or image watermark to a bitmap and reports the mark image as a conversion side
 * input and fingerprint. Apply runs Validate itself. It draws the mark onto a transparent 96-DPI
 * premultiplied layer, clipped to the margin box and faded by the opacity. It then blends that
 * layer, pixel by pixel, over a straight-alpha Bgra32 copy of the frame and returns a new frozen
 * bitmap. Inputs only lists the path when the request's operation supports image transforms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Office3Convert.Core;

/// <summary>
/// Text or image watermark on transformed image frames. The mark is drawn on its own layer, scaled
/// down uniformly when it does not fit inside the margins, and blended over the straight-alpha
/// frame, so pixels outside the mark stay exactly as they were.
/// </summary>
public static class ImageWatermark
{
    /// <summary>
    /// Compared against the lower-cased extension, so ".PNG" passes; only the name is checked here,
    /// not the file's content.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif", ".webp"];

    public static void Validate(ImageWatermarkOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        // Exactly one of text and image.
        if (string.IsNullOrEmpty(options.Text) == string.IsNullOrWhiteSpace(options.ImagePath))
            throw new ArgumentException(UiText.T("图片水印须在文字和图片中二选一。"));
        // Text of only spaces counts as text in the exactly-one test above, because that test uses
        // IsNullOrEmpty for text but IsNullOrWhiteSpace for the path.
        if (options.Text is { } text && (text.Length > 1000 || text.Any(char.IsControl)))
            throw new ArgumentException(UiText.T("水印文字限1000字符且不含控制字符。"));
        // A relative path is refused, so the mark never depends on the current directory.
        if (options.ImagePath is { } path && (!Path.IsPathRooted(path) || Array.IndexOf(ImageExtensions, Path.GetExtension(path).ToLowerInvariant()) < 0))
            throw new ArgumentException(UiText.T("水印图片须为PNG、JPEG、BMP、TIFF、GIF或WebP文件的完整路径。"));
        if (string.IsNullOrWhiteSpace(options.FontFamily) || options.FontFamily.Length > 200)
            throw new ArgumentException(UiText.T("请填写水印字体。"));
        // InRange is inclusive and rejects NaN, so 4 and 2000 are both accepted.
        if (!InRange(options.FontSizePixels, 4, 2000)) throw new ArgumentException(UiText.T("水印字号须为4～2000像素。"));
        // Called only to check the colour string; the parsed components are discarded.
        PdfWatermarkPolicy.ParseColor(options.Color, out _, out _, out _);
        if (!InRange(options.Opacity, 0, 1)) throw new ArgumentException(UiText.T("水印透明度须为0～1。"));
        if (options.MarginPixels is < 0 or > 16384 || options.ImageWidthPixels is < 1 or > 16384)
            throw new ArgumentException(UiText.T("水印边距须为0～16384像素，水印图片宽须为1～16384像素。"));
        // Enum.IsDefined rejects integers cast to PdfWatermarkPosition that name no member.
        if (!Enum.IsDefined(typeof(PdfWatermarkPosition), options.Position)) throw new ArgumentException(UiText.T("请选择水印位置。"));
    }

    /// <summary>The watermark image is a side input of the image conversion.</summary>
    public static IEnumerable<string> Inputs(ConversionRequest request) =>
        request.ImageTransformOptions?.Watermark?.ImagePath is { } path && !string.IsNullOrWhiteSpace(path) &&
        ImageTransform.Supports(request.Operation)
            ? new[] { path }
            : Array.Empty<string>();

    /// <summary>SHA-256 of the watermark image, or an empty string for a text mark or none.</summary>
    public static string Fingerprint(ImageWatermarkOptions? options) =>
        options?.ImagePath is { } path && !string.IsNullOrWhiteSpace(path)
            ? ConversionInputFingerprint.Capture(path).Sha256
            : string.Empty;

    /// <summary>
    /// The source is only read; the result has the source's size and DPI but always Bgra32 format.
    /// </summary>
    public static BitmapSource Apply(BitmapSource source, ImageWatermarkOptions options, CancellationToken token = default)
    {
        Validate(options);
        token.ThrowIfCancellationRequested();
        int width = source.PixelWidth, height = source.PixelHeight;
        // Example: a 100x60 image with margin 18 leaves 64x24; with margin 30 the height leaves 0
        // and the call throws.
        double availableWidth = width - 2.0 * options.MarginPixels, availableHeight = height - 2.0 * options.MarginPixels;
        if (availableWidth < 1 || availableHeight < 1) throw new ArgumentException(UiText.T("水印边距超出图片尺寸。"));
        // The layer is drawn at 96 DPI, so one device-independent unit is one pixel.
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            // The clip keeps any part of the mark from landing in the margins.
            drawing.PushClip(new RectangleGeometry(new Rect(options.MarginPixels, options.MarginPixels, availableWidth, availableHeight)));
            // The opacity applies to the whole layer, so a mark image's own alpha is multiplied by
            // it.
            drawing.PushOpacity(options.Opacity);
            if (options.Text is { Length: > 0 } text)
            {
                PdfWatermarkPolicy.ParseColor(options.Color, out var red, out var green, out var blue);
                var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
                brush.Freeze();
                var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(options.FontFamily), options.FontSizePixels, brush, 1);
                // Max(1, …) avoids dividing by zero for text that measures empty. Example: text
                // 200x40 in a 64x24 box gives min(1, 0.32, 0.6) = 0.32. The mark is never
                // enlarged.
                double scale = Math.Min(1, Math.Min(availableWidth / Math.Max(1, formatted.WidthIncludingTrailingWhitespace), availableHeight / Math.Max(1, formatted.Height)));
                // Anchor gets the scaled size, so right and bottom alignment use the size actually
                // drawn.
                var (x, y) = Anchor(options, width, height, formatted.WidthIncludingTrailingWhitespace * scale, formatted.Height * scale);
                drawing.PushTransform(new MatrixTransform(scale, 0, 0, scale, x, y));
                drawing.DrawText(formatted, new Point(0, 0));
                drawing.Pop();
            }
            else
            {
                var mark = LoadImage(options.ImagePath!, token);
                // The height follows the image's aspect ratio; a 400x200 image at width 144
                // becomes 144x72 before fitting.
                double markWidth = options.ImageWidthPixels, markHeight = options.ImageWidthPixels * (double)mark.PixelHeight / mark.PixelWidth;
                double scale = Math.Min(1, Math.Min(availableWidth / markWidth, availableHeight / markHeight));
                markWidth *= scale; markHeight *= scale;
                var (x, y) = Anchor(options, width, height, markWidth, markHeight);
                drawing.DrawImage(mark, new Rect(x, y, markWidth, markHeight));
            }
            // These two pops close the opacity and then the clip, in reverse order of the pushes.
            drawing.Pop();
            drawing.Pop();
        }
        // At 96 DPI the layer's pixels match the frame's pixels one to one; Pbgra32 stores the
        // colour already multiplied by alpha.
        var layer = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        layer.Render(visual);
        // Checked arithmetic turns an oversized image into an OverflowException instead of a
        // wrapped buffer size.
        int stride = checked(width * 4);
        var marks = new byte[checked(stride * height)];
        layer.CopyPixels(marks, stride, 0);
        var pixels = new byte[marks.Length];
        (source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0)).CopyPixels(pixels, stride, 0);
        for (int row = 0; row < height; row++)
        {
            token.ThrowIfCancellationRequested();
            for (int offset = row * stride, end = offset + stride; offset < end; offset += 4)
            {
                int markAlpha = marks[offset + 3];
                // Pixels the mark does not touch are skipped, so they stay byte-for-byte
                // unchanged.
                if (markAlpha == 0) continue;
                // Premultiplied mark over straight-alpha frame: out = mark + frame * (1 - markAlpha).
                double below = pixels[offset + 3] / 255.0 * (1 - markAlpha / 255.0);
                // Example: mark alpha 128 over an opaque frame gives below ≈ 0.498 and alpha ≈
                // 1.0, so the pixel stays opaque.
                double alpha = markAlpha / 255.0 + below;
                for (int channel = 0; channel < 3; channel++)
                    pixels[offset + channel] = (byte)Math.Round(Math.Min(255, (marks[offset + channel] + pixels[offset + channel] * below) / alpha));
                pixels[offset + 3] = (byte)Math.Round(alpha * 255);
            }
        }
        // The source's DPI is kept, so later steps see the same resolution.
        var result = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Returns the mark's top-left corner; the centre positions fall to the default branch and use
    /// the midpoint between the two margin-bound edges.
    /// </summary>
    private static (double X, double Y) Anchor(ImageWatermarkOptions options, int width, int height, double markWidth, double markHeight)
    {
        double left = options.MarginPixels, top = options.MarginPixels;
        double right = width - options.MarginPixels - markWidth, bottom = height - options.MarginPixels - markHeight;
        double x = options.Position switch
        {
            PdfWatermarkPosition.TopLeft or PdfWatermarkPosition.MiddleLeft or PdfWatermarkPosition.BottomLeft => left,
            PdfWatermarkPosition.TopRight or PdfWatermarkPosition.MiddleRight or PdfWatermarkPosition.BottomRight => right,
            _ => (left + right) / 2
        };
        double y = options.Position switch
        {
            PdfWatermarkPosition.TopLeft or PdfWatermarkPosition.TopCenter or PdfWatermarkPosition.TopRight => top,
            PdfWatermarkPosition.BottomLeft or PdfWatermarkPosition.BottomCenter or PdfWatermarkPosition.BottomRight => bottom,
            _ => (top + bottom) / 2
        };
        return (x, y);
    }

    /// <summary>The mark image must be a single frame; EXIF orientation applies and RGB profiles become sRGB.</summary>
    private static BitmapSource LoadImage(string path, CancellationToken token)
    {
        using var reader = ImageFrameReader.Open(path, true);
        // Animated or multi-page files are refused, since only one frame could be drawn.
        if (reader.FrameCount != 1) throw new ArgumentException(UiText.T("水印图片须为单帧文件。"));
        // Frame 0 is passed to PreviewDisplay together with that frame's colour contexts.
        return ImageMetadataPolicy.PreviewDisplay(reader.ReadFrame(0, token, 16_000_000L).Bitmap, reader.ColorContextsForPreview(0));
    }

    /// <summary>
    /// NaN fails every comparison, so it is tested first and rejected explicitly.
    /// </summary>
    private static bool InRange(double value, double minimum, double maximum) =>
        !double.IsNaN(value) && value >= minimum && value <= maximum;
}
