/*
 * Checks TIFF export options, reshapes frames before encoding, and re-reads the written file to
 * confirm the encoder applied those options. Validate range-checks the options, Compression maps
 * them to the WPF encoder setting, and PrepareFrame turns frames into one-bit form for the fax and
 * RLE modes. ValidateEncoded runs after writing: it decodes the file and compares frame count,
 * stored compression tag, DPI and bit depth against the same options.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public static class ImageTiffPolicy
{
    public static void Validate(ImageTiffOptions options)
    {
        if (!Enum.IsDefined(typeof(ImageTiffCompression), options.Compression)) throw new ArgumentException(UiText.T("TIFF压缩模式无效。"));
        // A null DPI is allowed and means the frame's own value is kept; set values must lie in 1
        // to 2400 inclusive. NaN needs its own test because both range comparisons are false for
        // it.
        foreach (var resolution in new[] { options.DpiX, options.DpiY })
            if (resolution.HasValue && (double.IsNaN(resolution.Value) || double.IsInfinity(resolution.Value) || resolution.Value < 1 || resolution.Value > 2400))
                throw new ArgumentException(UiText.T("TIFF DPI须为1～2400，留空保留各帧原值。"));
    }

    public static TiffCompressOption Compression(ImageTiffOptions options)
    {
        return options.Compression switch
        {
            ImageTiffCompression.None => TiffCompressOption.None,
            ImageTiffCompression.Ccitt3 => TiffCompressOption.Ccitt3,
            ImageTiffCompression.Ccitt4 => TiffCompressOption.Ccitt4,
            ImageTiffCompression.Lzw => TiffCompressOption.Lzw,
            ImageTiffCompression.Rle => TiffCompressOption.Rle,
            ImageTiffCompression.Zip => TiffCompressOption.Zip,
            _ => throw new ArgumentException(UiText.T("TIFF压缩模式无效。"))
        };
    }

    /// <summary>
    /// For None, Lzw and Zip the frame is frozen and returned unchanged; only the fax and RLE modes
    /// build a new frame.
    /// </summary>
    public static BitmapFrame PrepareFrame(BitmapFrame frame, ImageTiffOptions options, CancellationToken token = default)
    {
        Validate(options);
        token.ThrowIfCancellationRequested();
        if (options.Compression is ImageTiffCompression.Ccitt3 or ImageTiffCompression.Ccitt4 or ImageTiffCompression.Rle)
        {
            // Checked arithmetic makes an oversized frame throw OverflowException instead of
            // allocating a wrapped length; the stride is four bytes per pixel to match Bgra32.
            var pixels = new byte[checked(frame.PixelWidth * frame.PixelHeight * 4)];
            new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, frame.PixelWidth * 4, 0);
            for (int y = 0; y < frame.PixelHeight; y++)
            {
                token.ThrowIfCancellationRequested();
                for (int x = 0; x < frame.PixelWidth; x++)
                {
                    int offset = (y * frame.PixelWidth + x) * 4;
                    byte value = pixels[offset];
                    // Bytes are B, G, R, A: a pixel passes only with alpha 255 and all three
                    // channels equal to 0 or all equal to 255. For example, (0,0,0,255) and
                    // (255,255,255,255) pass, while (128,128,128,255) or (0,0,0,254) throw.
                    if (pixels[offset + 3] != 255 || (value != 0 && value != 255) || pixels[offset + 1] != value || pixels[offset + 2] != value)
                        throw new ArgumentException(UiText.T("CCITT3/CCITT4/RLE只接受不透明纯黑白像素；彩色、灰度或透明内容须选择None/Lzw/Zip，不会静默降色。"));
                }
            }
            // A one-bit fax/RLE image carries no RGB profile; refuse frames
            // that still hold one rather than silently dropping it.
            if (frame.ColorContexts?.Count > 0)
                throw new ArgumentException(UiText.T("一位传真/RLE不保留RGB ICC；请明确选择转换sRGB后清除。"));
            // Every pixel is already pure black or white, so converting to BlackWhite loses
            // nothing; freezing makes the result usable across threads.
            var converted = new FormatConvertedBitmap(frame, PixelFormats.BlackWhite, null, 0);
            converted.Freeze();
            var prepared = BitmapFrame.Create(converted, null, frame.Metadata as BitmapMetadata, null);
            prepared.Freeze();
            return prepared;
        }
        frame.Freeze();
        return frame;
    }

    public static void ValidateEncoded(string path, ImageTiffOptions options, int count, CancellationToken token = default)
    {
        using var stream = File.OpenRead(path);
        // OnLoad decodes everything now, so the stream can close at method end.
        // PreservePixelFormat keeps the stored bit depth for the one-bit check.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != count) throw new InvalidDataException(UiText.T("TIFF编码后帧数不符。"));
        // The actual IFD compression tag below is the authoritative check.
        int tag = options.Compression switch
        {
            ImageTiffCompression.None => 1,
            ImageTiffCompression.Ccitt3 => 3,
            ImageTiffCompression.Ccitt4 => 4,
            ImageTiffCompression.Lzw => 5,
            ImageTiffCompression.Rle => 32773,
            ImageTiffCompression.Zip => 8,
            _ => 0
        };
        foreach (var frame in decoder.Frames)
        {
            token.ThrowIfCancellationRequested();
            object? value = (frame.Metadata as BitmapMetadata)?.GetQuery("/ifd/{ushort=259}");
            // A missing tag reads as 0.
            int actual = value is null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            // Zip also accepts a stored tag value of 32946 besides 8.
            if (actual != tag && !(options.Compression == ImageTiffCompression.Zip && actual == 32946))
                throw new InvalidDataException(UiText.F($"TIFF编码后压缩标记不符（{options.Compression}：{actual}），拒绝编码器静默回退。"));
            // DPI may differ from the request by at most 0.001 to allow for rounding in the stored
            // value.
            if ((options.DpiX.HasValue && Math.Abs(frame.DpiX - options.DpiX.Value) > .001) ||
                (options.DpiY.HasValue && Math.Abs(frame.DpiY - options.DpiY.Value) > .001))
                throw new InvalidDataException(UiText.T("TIFF编码后DPI不符。"));
            if (options.Compression is ImageTiffCompression.Ccitt3 or ImageTiffCompression.Ccitt4 or ImageTiffCompression.Rle && frame.Format.BitsPerPixel != 1)
                throw new InvalidDataException(UiText.T("传真/RLE输出不是一位像素。"));
        }
    }
}
