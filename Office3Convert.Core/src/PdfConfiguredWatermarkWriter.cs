using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace Office3Convert.Core;

/// <summary>
/// Draws a configured text or image watermark, or running page numbers, on the selected pages.
/// The document is edited in place in memory, so bookmarks, labels and metadata are kept.
/// </summary>
public static class PdfConfiguredWatermarkWriter
{
    public static void Write(ConversionRequest request, string input, string output, Action<string> log, CancellationToken token)
    {
        var numbering = request.Operation == ConversionOperation.NumberPdfPages;
        var options = request.PdfWatermarkOptions ?? (numbering
            ? PdfWatermarkPolicy.NumberingDefaults()
            : throw new ArgumentException(UiText.T("请设置水印样式。")));
        PdfWatermarkPolicy.Validate(options);
        // An image takes precedence over text for watermarks; page numbers are always text, with
        // the watermark text as their prefix.
        var useImage = !numbering && !string.IsNullOrWhiteSpace(options.ImagePath);
        if (!numbering && !useImage && string.IsNullOrWhiteSpace(request.WatermarkText))
            throw new InvalidOperationException("Watermark text is required for PDF watermark.");
        PdfWatermarkPolicy.ParseColor(options.Color, out var red, out var green, out var blue);
        token.ThrowIfCancellationRequested();
        using var document = string.IsNullOrWhiteSpace(request.InputPassword)
            ? PdfReader.Open(input, PdfDocumentOpenMode.Modify)
            : PdfReader.Open(input, request.InputPassword!, PdfDocumentOpenMode.Modify);
        var selected = string.IsNullOrWhiteSpace(request.PageRange)
            ? PdfPageRangeParser.AllPageIndexes(document.PageCount)
            : PdfPageRangeParser.ParsePageIndexes(request.PageRange!, document.PageCount);
        var pages = selected.Distinct().OrderBy(index => index).ToArray();
        using var image = useImage ? LoadImage(options.ImagePath!, options.Opacity) : null;
        Office3PdfFontResolver.EnsureInitialized();
        var font = new XFont("Office3ConvertWatermark", options.FontSizePoints, numbering ? XFontStyleEx.Regular : XFontStyleEx.Bold);
        var brush = new XSolidBrush(XColor.FromArgb((int)Math.Round(options.Opacity * 255), red, green, blue));
        for (var position = 0; position < pages.Length; position++)
        {
            token.ThrowIfCancellationRequested();
            var page = document.Pages[pages[position]];
            using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            string? text = null;
            XSize size;
            if (image is not null)
                size = new XSize(options.ImageWidthPoints, options.ImageWidthPoints * image.PixelHeight / image.PixelWidth);
            else
            {
                // Numbers run on over the selected pages only; the total is the selected page count.
                text = numbering
                    ? (request.WatermarkText ?? string.Empty) + (options.StartNumber + position).ToString(CultureInfo.InvariantCulture) +
                      (options.IncludePageCount ? " / " + pages.Length.ToString(CultureInfo.InvariantCulture) : string.Empty)
                    : request.WatermarkText!;
                size = graphics.MeasureString(text, font);
            }
            var (x, y) = Anchor(options.Position, graphics.PageSize, size, options.MarginPoints);
            // Turns about the centre of the mark, so the anchor stays where the position puts it.
            graphics.TranslateTransform(x, y);
            graphics.RotateTransform(options.AngleDegrees);
            var box = new XRect(-size.Width / 2, -size.Height / 2, size.Width, size.Height);
            if (image is not null) graphics.DrawImage(image, box);
            else graphics.DrawString(text!, font, brush, box, XStringFormats.Center);
            log($"{(numbering ? "Numbered" : "Watermarked")} page {pages[position] + 1}/{document.PageCount}.");
            ConversionProgressContext.Report("Building", position + 1, pages.Length, pages[position] + 1);
        }
        token.ThrowIfCancellationRequested();
        using var stream = File.Create(output);
        document.Save(stream, false);
    }

    /// <summary>Centre of a mark of the given size at one of the nine positions, margin from the edges.</summary>
    private static (double X, double Y) Anchor(PdfWatermarkPosition position, XSize page, XSize mark, double margin)
    {
        var column = position switch
        {
            PdfWatermarkPosition.TopLeft or PdfWatermarkPosition.MiddleLeft or PdfWatermarkPosition.BottomLeft => 0,
            PdfWatermarkPosition.TopRight or PdfWatermarkPosition.MiddleRight or PdfWatermarkPosition.BottomRight => 2,
            _ => 1
        };
        var row = position switch
        {
            PdfWatermarkPosition.TopLeft or PdfWatermarkPosition.TopCenter or PdfWatermarkPosition.TopRight => 0,
            PdfWatermarkPosition.BottomLeft or PdfWatermarkPosition.BottomCenter or PdfWatermarkPosition.BottomRight => 2,
            _ => 1
        };
        double Place(int slot, double length, double extent) => slot switch
        {
            0 => margin + extent / 2,
            2 => length - margin - extent / 2,
            _ => length / 2
        };
        return (Place(column, page.Width, mark.Width), Place(row, page.Height, mark.Height));
    }

    /// <summary>Decodes the image and bakes the opacity into its alpha, since PDF images carry no opacity of their own.</summary>
    private static XImage LoadImage(string path, double opacity)
    {
        using var decoded = SKBitmap.Decode(path) ?? throw new InvalidDataException(UiText.T("无法读取水印图片。"));
        using var faded = new SKBitmap(new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(faded))
        using (var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(opacity * 255)) })
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(decoded, 0, 0, paint);
        }
        using var encoded = faded.Encode(SKEncodedImageFormat.Png, 100);
        return XImage.FromStream(new MemoryStream(encoded.ToArray()));
    }
}
