/*
 * CreateFrame reads a frame's colour contexts and metadata from ImageFrameReader by index and
 * applies the ICC and EXIF policies. It passes the pixels on to ImageWatermark and
 * ImageJpegBackground, then returns a frozen BitmapFrame for an encoder. The sRGB conversion it
 * applies is the public PreviewDisplay, so previews use the same conversion. Read and Copy turn
 * the listed exception types into "absent", so a field that cannot be read or written only lowers
 * the kept count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Office3Convert.Core;

/// <summary>
/// Builds the encoded frame of the metadata-aware path, in a fixed order: colour (keep one RGB
/// profile, or convert to sRGB and drop it), watermark, JPEG background, then the EXIF fields the
/// policy keeps. Old thumbnails, MakerNote, XMP and unknown metadata are never copied, and the
/// orientation tag is not, because the pixels are already upright.
/// </summary>
public static class ImageMetadataPolicy
{
    /// <summary>
    /// These are allow-lists of tag numbers: MainTags are copied from the top-level IFD and
    /// ExifTags from its exif sub-block. Main and exif fields outside these lists are not carried
    /// over.
    /// </summary>
    private static readonly ushort[] MainTags = [270, 271, 272, 305, 306, 315, 33432];
    private static readonly ushort[] ExifTags = [33434, 33437, 34850, 34855, 36864, 36867, 36868, 37377, 37378, 37380, 37381, 37383, 37385, 37386, 41486, 41487, 41488, 41985, 41986, 41987, 41988, 41989, 41990, 42033, 42034, 42035, 42036];

    public static BitmapFrame CreateFrame(ImageFrameReader source, int index, BitmapSource transformed, ImageOutputFormat format,
        ImageMetadataOptions options, Action<string> log, CancellationToken token, string? jpegBackgroundColor = null,
        ImageWatermarkOptions? watermark = null)
    {
        // Enum.IsDefined rejects out-of-range casts, such as (ImageExifPolicy)99, before any work
        // starts.
        if (!Enum.IsDefined(typeof(ImageExifPolicy), options.Exif) || !Enum.IsDefined(typeof(ImageIccPolicy), options.Icc))
            throw new ArgumentException(UiText.T("图片EXIF/ICC策略无效。"));
        bool keepExif = options.Exif == ImageExifPolicy.PreserveSupported;
        if (keepExif && format is not (ImageOutputFormat.Jpeg or ImageOutputFormat.Tiff))
            throw new ArgumentException(UiText.T("EXIF保留仅用于JPEG/TIFF输出。"));
        token.ThrowIfCancellationRequested();
        // Only RGB profiles count. Profiles for other colour spaces are neither kept nor used for
        // conversion.
        var profiles = RgbProfiles(source.ColorContexts(index));
        ReadOnlyCollection<ColorContext>? kept = null;
        BitmapSource pixels = transformed;
        if (options.Icc == ImageIccPolicy.Preserve)
        {
            // With two RGB profiles it is unclear which one to keep, so Preserve fails rather than
            // pick one. With none, nothing is kept and the pixels pass through unconverted.
            if (profiles.Count > 1) throw new InvalidDataException(UiText.T("来源含多个RGB ICC配置，无法明确保留。"));
            if (profiles.Count == 1 && format == ImageOutputFormat.Bmp) throw new ArgumentException(UiText.T("BMP不保留ICC；请选择转换sRGB后清除。"));
            if (profiles.Count == 1) kept = new ReadOnlyCollection<ColorContext>(profiles);
        }
        else pixels = PreviewDisplay(transformed, profiles);
        if (watermark is not null) pixels = ImageWatermark.Apply(pixels, watermark, token);
        if (jpegBackgroundColor is not null && format == ImageOutputFormat.Jpeg) pixels = ImageJpegBackground.Composite(pixels, jpegBackgroundColor, token);
        token.ThrowIfCancellationRequested();
        int copied = 0;
        BitmapMetadata? metadata = null;
        if (keepExif && source.Metadata(index) is { } original)
        {
            metadata = new BitmapMetadata(format == ImageOutputFormat.Jpeg ? "jpg" : "tiff");
            string target = format == ImageOutputFormat.Jpeg ? "/app1/ifd" : "/ifd";
            // Finds where the source keeps its IFD. The JPEG layout is probed before the TIFF one,
            // and the first prefix holding any of the three probe tags wins. If neither prefix
            // matches, nothing is copied.
            string? from = new[] { "/app1/ifd", "/ifd" }.FirstOrDefault(prefix => Read(original, prefix + "/{ushort=271}") is not null ||
                Read(original, prefix + "/{ushort=34665}") is not null || Read(original, prefix + "/{ushort=34853}") is not null);
            if (from is not null)
            {
                foreach (var tag in MainTags) copied += Copy(original, metadata, $"{from}/{{ushort={tag}}}", $"{target}/{{ushort={tag}}}");
                foreach (var tag in ExifTags) copied += Copy(original, metadata, $"{from}/exif/{{ushort={tag}}}", $"{target}/exif/{{ushort={tag}}}");
                // GPS fields are copied by number, 0 through 31, each only when it is present.
                for (ushort tag = 0; tag <= 31; tag++) copied += Copy(original, metadata, $"{from}/gps/{{ushort={tag}}}", $"{target}/gps/{{ushort={tag}}}");
            }
        }
        // Metadata is attached only if at least one field was copied, so an empty block is never
        // written. kept stays null unless a single profile was preserved.
        var frame = BitmapFrame.Create(pixels, null, copied > 0 ? metadata : null, kept);
        frame.Freeze();
        // The log suffix is ", profile kept" for a preserved profile and ", converted to sRGB"
        // only when one RGB profile was actually converted.
        log(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Frame {0}: EXIF {1} ({2} field(s) kept), ICC {3}{4}{5}.", index + 1, options.Exif, copied, options.Icc,
            kept is null ? (profiles.Count == 1 ? ", converted to sRGB" : "") : ", profile kept", watermark is null ? "" : ", watermarked"));
        return frame;
    }

    /// <summary>
    /// Display form in sRGB: a frame with exactly one RGB profile is colour-converted; any other
    /// frame is returned unchanged.
    /// </summary>
    public static BitmapSource PreviewDisplay(BitmapSource bitmap, IReadOnlyList<ColorContext>? contexts)
    {
        var profiles = RgbProfiles(contexts);
        if (profiles.Count != 1) return bitmap;
        var input = bitmap.Format == PixelFormats.Bgra32 ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        // The target ColorContext built from the Bgra32 format is the default sRGB context, so the
        // one embedded profile is converted to sRGB.
        var converted = new ColorConvertedBitmap(input, profiles[0], new ColorContext(PixelFormats.Bgra32), PixelFormats.Bgra32);
        int stride = checked(bitmap.PixelWidth * 4);
        var pixels = new byte[checked(stride * bitmap.PixelHeight)];
        // Copying into a new frozen bitmap runs the conversion once and leaves a result that other
        // threads can use.
        converted.CopyPixels(pixels, stride, 0);
        var result = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, bitmap.DpiX, bitmap.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    /// <summary>Profiles whose ICC header names the RGB colour space (bytes 16-19 "RGB ").</summary>
    private static List<ColorContext> RgbProfiles(IReadOnlyList<ColorContext>? contexts)
    {
        var result = new List<ColorContext>();
        foreach (var context in contexts ?? Array.Empty<ColorContext>())
        {
            using var stream = context.OpenProfileStream();
            var header = new byte[20];
            int total = 0, read;
            while (total < header.Length && (read = stream.Read(header, total, header.Length - total)) > 0) total += read;
            // The read loop tolerates short reads; a profile shorter than 20 bytes is skipped.
            if (total == header.Length && header[16] == 'R' && header[17] == 'G' && header[18] == 'B' && header[19] == ' ') result.Add(context);
        }
        return result;
    }

    private static int Copy(BitmapMetadata source, BitmapMetadata target, string from, string to)
    {
        var value = Read(source, from);
        // Nested blocks come back as BitmapMetadata and are skipped, so only leaf values are
        // copied. A failed SetQuery counts as not copied.
        if (value is null or BitmapMetadata) return 0;
        try { target.SetQuery(to, value); return 1; }
        catch (Exception exception) when (exception is NotSupportedException or ArgumentException or COMException or InvalidOperationException) { return 0; }
    }

    private static object? Read(BitmapMetadata metadata, string query)
    {
        try { return metadata.GetQuery(query); }
        catch (Exception exception) when (exception is NotSupportedException or ArgumentException or COMException or InvalidOperationException) { return null; }
    }
}
