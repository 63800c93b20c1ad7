namespace Office3Convert.Core;

/// <summary>
/// Per-image transform for the image conversions: EXIF correction, clockwise rotation, flips, crop
/// (in the rotated and flipped frame), resize, colour, watermark, TIFF, JPEG background and
/// metadata. Null blocks leave the old behaviour.
/// </summary>
public sealed class ImageTransformOptions
{
    public ImageResizeMode Mode { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public int CropLeft { get; init; }
    public int CropTop { get; init; }
    public int? CropWidth { get; init; }
    public int? CropHeight { get; init; }
    public int RotationDegrees { get; init; }
    public bool FlipHorizontal { get; init; }
    public bool FlipVertical { get; init; }
    public ImageColorAdjustmentOptions? ColorAdjustment { get; init; }
    public ImageWatermarkOptions? Watermark { get; init; }
    public ImageTiffOptions? Tiff { get; init; }
    /// <summary>#RRGGBB behind transparent pixels of JPEG output; null keeps the old behaviour.</summary>
    public string? JpegBackgroundColor { get; init; }
    public ImageMetadataOptions? Metadata { get; init; }
}

/// <summary>
/// Fit keeps the aspect ratio inside the Width/Height box; Exact stretches to exactly Width x
/// Height.
/// </summary>
public enum ImageResizeMode
{
    Fit,
    Exact
}

/// <summary>Each value is -100 to 100; 0 keeps the channel as it is.</summary>
public sealed class ImageColorAdjustmentOptions
{
    public double Brightness { get; init; }
    public double Contrast { get; init; }
}

/// <summary>Null DPI keeps each frame's own resolution.</summary>
public sealed class ImageTiffOptions
{
    public ImageTiffCompression Compression { get; init; }
    public double? DpiX { get; init; }
    public double? DpiY { get; init; }
}

/// <summary>None, Lzw and Zip keep pixels; Ccitt3, Ccitt4 and Rle accept only opaque black and white.</summary>
public enum ImageTiffCompression
{
    None,
    Ccitt3,
    Ccitt4,
    Lzw,
    Rle,
    Zip
}

public enum ImageOutputFormat
{
    Png,
    Jpeg,
    Bmp,
    Tiff
}

/// <summary>
/// Explicit EXIF/ICC policy. A new instance (used when only a watermark or JPEG background asks for
/// it) removes EXIF and converts to sRGB before removing the profile.
/// </summary>
public sealed class ImageMetadataOptions
{
    public ImageExifPolicy Exif { get; init; } = ImageExifPolicy.Remove;
    public ImageIccPolicy Icc { get; init; } = ImageIccPolicy.ConvertToSrgbAndRemove;
}

/// <summary>PreserveSupported copies the representable EXIF and GPS fields; JPEG and TIFF output only.</summary>
public enum ImageExifPolicy
{
    Remove,
    PreserveSupported
}

/// <summary>Preserve keeps a single RGB profile; ConvertToSrgbAndRemove converts the pixels to sRGB and drops it.</summary>
public enum ImageIccPolicy
{
    Preserve,
    ConvertToSrgbAndRemove
}

/// <summary>
/// Text or a single-frame image (absolute path), placed inside the margin and scaled down to fit
/// the usable area.
/// </summary>
public sealed class ImageWatermarkOptions
{
    public string? Text { get; init; }
    public string? ImagePath { get; init; }
    public string FontFamily { get; init; } = "Microsoft YaHei";
    public double FontSizePixels { get; init; } = 36;
    public string Color { get; init; } = "#A0A0A0";
    public double Opacity { get; init; } = .35;
    public int MarginPixels { get; init; } = 18;
    public int ImageWidthPixels { get; init; } = 144;
    public PdfWatermarkPosition Position { get; init; } = PdfWatermarkPosition.BottomRight;
}

public sealed class ImageContactSheetOptions
{
    public int Columns { get; init; } = 4;
    /// <summary>Null computes the rows from the frame count.</summary>
    public int? Rows { get; init; }
    public int ThumbnailWidth { get; init; } = 200;
    public int ThumbnailHeight { get; init; } = 200;
    public int Padding { get; init; } = 10;
    public bool ShowFileNames { get; init; }
    public string? JpegBackgroundColor { get; init; } = "#FFFFFF";
}

public sealed class ImageStitchOptions
{
    public ImageStitchDirection Direction { get; init; }
    public ImageStitchAlignment Alignment { get; init; }
    /// <summary>Horizontal height or vertical width; null keeps each frame's native size.</summary>
    public int? CrossSize { get; init; }
    public int Spacing { get; init; }
    public string? JpegBackgroundColor { get; init; } = "#FFFFFF";
}

public enum ImageStitchDirection
{
    Horizontal,
    Vertical
}

public enum ImageStitchAlignment
{
    Start,
    Center,
    End
}

/// <summary>FitImage sizes each page to the image at its DPI plus the margins.</summary>
public enum ImagePdfPaperSize
{
    A4,
    A3,
    Letter,
    Legal,
    FitImage
}

/// <summary>Automatic turns the page landscape only for images wider than tall.</summary>
public enum ImagePdfOrientation
{
    Portrait,
    Landscape,
    Automatic
}

/// <summary>
/// Byte target for each JPEG output. --jpeg-quality stays the ceiling; the encoder tries at most
/// MaximumAttempts qualities down to MinimumQuality.
/// </summary>
public sealed class ImageJpegTargetOptions
{
    public long TargetBytes { get; init; }
    public int MinimumQuality { get; init; } = 1;
    public int MaximumAttempts { get; init; } = 8;
}
