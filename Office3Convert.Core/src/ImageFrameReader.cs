/*
 * Opens one image file and decodes its frames into upright Bgra32 bitmaps. The constructor creates
 * a decoder over a FileStream that the reader owns and keeps open until Dispose. GIF files are
 * handed to GifFrameComposer. For all other formats, ReadFrame converts the frame's pixels and
 * rearranges them according to the EXIF Orientation tag. The dimension and DPI helpers apply the
 * same orientation rule, so their results match the bitmaps that ReadFrame returns. Every public
 * member throws once the reader has been disposed.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

/// <summary>
/// One decoded image frame. Page numbers are one-based; a GIF animation
/// frame may carry playback delay and disposal values.
/// </summary>
public sealed record ImageSourceFrame(int PageNumber, BitmapSource Bitmap)
{
    public int? DelayMilliseconds { get; init; }

    public int? Disposal { get; init; }
}

public sealed class ImageFrameReader : IDisposable
{
    /// <summary>
    /// Owned by the reader; the decoder may read from it after construction, so it stays open until
    /// Dispose.
    /// </summary>
    private readonly FileStream _stream;
    private readonly BitmapDecoder _decoder;
    /// <summary>
    /// Set only when the decoder is a GifBitmapDecoder; every frame read and frame size then goes
    /// through it.
    /// </summary>
    private readonly GifFrameComposer? _gif;
    private bool _disposed;

    private ImageFrameReader(string inputFile, bool ignoreColorProfile)
    {
        // Called before the file is opened, so the policy check runs ahead of any file access.
        WebpInputPolicy.DemandInput(inputFile);
        _stream = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // PreservePixelFormat keeps the file's own format until ReadFrame converts it;
            // IgnoreColorProfile is added only on request.
            _decoder = BitmapDecoder.Create(
                _stream,
                BitmapCreateOptions.PreservePixelFormat |
                (ignoreColorProfile ? BitmapCreateOptions.IgnoreColorProfile : BitmapCreateOptions.None),
                BitmapCacheOption.Default);
            if (_decoder.Frames.Count is 0)
            {
                throw new InvalidDataException("The image has no decodable frames.");
            }

            if (_decoder is GifBitmapDecoder)
            {
                _gif = new GifFrameComposer(_decoder, inputFile);
            }
        }
        catch
        {
            // On any failure the stream is closed before rethrowing, since no reader object exists
            // to dispose it later.
            _stream.Dispose();
            throw;
        }
    }

    public static ImageFrameReader Open(string inputFile) => new(inputFile, ignoreColorProfile: false);

    public static ImageFrameReader Open(string inputFile, bool ignoreColorProfile) => new(inputFile, ignoreColorProfile);

    /// <summary>
    /// Returns null for anything that is not a GIF.
    /// </summary>
    public GifAnimationInfo? AnimationInfo
    {
        get
        {
            ThrowIfDisposed();
            return _gif?.Info;
        }
    }

    internal BitmapMetadata? Metadata(int index)
    {
        ThrowIfDisposed();
        return _decoder.Frames[index].Metadata as BitmapMetadata;
    }

    /// <summary>
    /// Returns the same decoder collection as ColorContexts; the two differ only in accessibility.
    /// </summary>
    public ReadOnlyCollection<ColorContext>? ColorContextsForPreview(int index)
    {
        ThrowIfDisposed();
        return _decoder.Frames[index].ColorContexts;
    }

    internal ReadOnlyCollection<ColorContext>? ColorContexts(int index)
    {
        ThrowIfDisposed();
        return _decoder.Frames[index].ColorContexts;
    }

    public int FrameCount
    {
        get
        {
            ThrowIfDisposed();
            return _decoder.Frames.Count;
        }
    }

    /// <summary>
    /// Returns the frame at a zero-based index, with the one-based page number set in the result.
    /// </summary>
    public ImageSourceFrame ReadFrame(int zeroBasedIndex, CancellationToken cancellationToken = default, long? maximumPixels = null)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        if (zeroBasedIndex < 0 || zeroBasedIndex >= _decoder.Frames.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(zeroBasedIndex));
        }
        // For GIFs the pixel limit is passed to the composer unchecked here.
        if (_gif is not null)
        {
            return _gif.ReadFrame(zeroBasedIndex, cancellationToken, maximumPixels);
        }
        var frame = _decoder.Frames[zeroBasedIndex];
        // A limit below 1 rejects every frame; otherwise width times height is compared in long so
        // that it cannot overflow.
        if (maximumPixels is { } limit && (limit < 1 || (long)frame.PixelWidth * frame.PixelHeight > limit))
        {
            throw new ArgumentException("The image frame exceeds the configured pixel limit.");
        }
        var orientation = GetOrientation(frame);
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var sourceStride = checked(width * 4);
        var source = new byte[checked(sourceStride * height)];
        converted.CopyPixels(source, sourceStride, 0);
        cancellationToken.ThrowIfCancellationRequested();
        // Orientations 5–8 transpose the image, so output width and height swap.
        var rotates = orientation >= 5;
        var outWidth = rotates ? height : width;
        var outHeight = rotates ? width : height;
        var outStride = checked(outWidth * 4);
        // Orientation 1 needs no remapping, so the converted bytes are reused as they are.
        var destination = orientation is 1 ? source : new byte[checked(outStride * outHeight)];
        if (orientation is not 1)
        {
            for (var y = 0; y < height; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var x = 0; x < width; x++)
                {
                    // Maps each source pixel to its target position: for orientation 6 on a 4×3
                    // image, pixel (0,0) goes to (2,0), the top-right of the 3×4 output.
                    var (tx, ty) = orientation switch
                    {
                        2 => (width - 1 - x, y),
                        3 => (width - 1 - x, height - 1 - y),
                        4 => (x, height - 1 - y),
                        5 => (y, x),
                        6 => (height - 1 - y, x),
                        7 => (height - 1 - y, width - 1 - x),
                        8 => (y, width - 1 - x),
                        _ => (x, y)
                    };
                    Buffer.BlockCopy(source, y * sourceStride + x * 4, destination, ty * outStride + tx * 4, 4);
                }
            }
        }
        // DPI values swap along with the axes when the image is transposed.
        var dpiX = NormalizeDpi(rotates ? frame.DpiY : frame.DpiX);
        var dpiY = NormalizeDpi(rotates ? frame.DpiX : frame.DpiY);
        var result = BitmapSource.Create(outWidth, outHeight, dpiX, dpiY, PixelFormats.Bgra32, null, destination, outStride);
        result.Freeze();
        cancellationToken.ThrowIfCancellationRequested();
        return new ImageSourceFrame(zeroBasedIndex + 1, result);
    }

    internal long FramePixelCount(int index)
    {
        var (width, height) = FrameDimensions(index);
        return (long)width * height;
    }

    /// <summary>
    /// For GIFs the composed canvas size is used; otherwise the size is swapped for orientations
    /// 5–8, which matches ReadFrame's output.
    /// </summary>
    internal (int Width, int Height) FrameDimensions(int index)
    {
        ThrowIfDisposed();
        if (index < 0 || index >= FrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        if (_gif is not null)
        {
            return (_gif.Info.CanvasWidth, _gif.Info.CanvasHeight);
        }
        var frame = _decoder.Frames[index];
        return GetOrientation(frame) is >= 1 and <= 4 ? (frame.PixelWidth, frame.PixelHeight) : (frame.PixelHeight, frame.PixelWidth);
    }

    internal (double X, double Y) FrameDpi(int index)
    {
        ThrowIfDisposed();
        if (_gif is not null)
        {
            // GIF frames are always reported at 96 dpi.
            return (96, 96);
        }
        var frame = _decoder.Frames[index];
        return GetOrientation(frame) is >= 1 and <= 4 ? (NormalizeDpi(frame.DpiX), NormalizeDpi(frame.DpiY)) : (NormalizeDpi(frame.DpiY), NormalizeDpi(frame.DpiX));
    }

    /// <summary>
    /// NaN, infinite, zero and negative values all become the 96-dpi default.
    /// </summary>
    internal static double NormalizeDpi(double dpi) =>
        double.IsNaN(dpi) || double.IsInfinity(dpi) || dpi <= 0 ? 96 : dpi;

    /// <summary>
    /// Reads EXIF tag 274 (Orientation), and returns 1 when there is no metadata or no usable
    /// value.
    /// </summary>
    private static int GetOrientation(BitmapFrame frame)
    {
        if (frame.Metadata is not BitmapMetadata metadata)
        {
            return 1;
        }
        // Tries the JPEG APP1 path first and then the TIFF IFD path; a value outside 1–8 falls
        // through to the next query.
        foreach (var query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
        {
            try
            {
                var raw = metadata.GetQuery(query);
                if (raw is null)
                {
                    continue;
                }
                var value = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                if (value is >= 1 and <= 8)
                {
                    return value;
                }
            }
            catch (Exception exception) when (exception is NotSupportedException or ArgumentException or COMException or FormatException or OverflowException)
            {
                // A malformed orientation tag is ignored.
            }
        }
        return 1;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ImageFrameReader));
        }
    }

    /// <summary>
    /// Only closes the stream and sets the flag; any later call throws ObjectDisposedException, and
    /// repeated Dispose calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _stream.Dispose();
        _disposed = true;
    }
}
