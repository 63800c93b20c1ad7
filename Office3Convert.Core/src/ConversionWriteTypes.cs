using System.Text.Json.Serialization;

namespace Office3Convert.Core;

/// <summary>Controls how quality is maintained when selecting a searchable-PDF compression profile.</summary>
public enum OcrQualityPolicy
{
    /// <summary>Preserve visual quality even when the selected profile leaves a larger archive.</summary>
    PreserveQualityFirst,
    /// <summary>Use the smallest-readable profile that passes the OCR quality preflight.</summary>
    SizeAware,
    /// <summary>Use the most aggressive OCR compression profile that remains readable.</summary>
    MaximumSizeReduction,
    /// <summary>Report the quality figures only; low pages never fail the run.</summary>
    ReportOnly,
    /// <summary>Fail the run, before writing output, when scores are missing or a page is below the threshold.</summary>
    RequireConfidence
}

/// <summary>Chooses whether Word and LibreOffice PDF output keeps higher-risk layout objects or uses stronger compatibility.</summary>
public enum DocxLayoutMode
{
    /// <summary>Preserve wraps, shapes and similar layout objects when PDF creation remains verified.</summary>
    Visual = 0,
    /// <summary>Preserve text but avoid crashing isolated layout/note elements in PDF creation.</summary>
    Compatibility,
    /// <summary>Prefer plain input text for compatibility while preserving layout where possible.</summary>
    TextPriority = Compatibility
}

/// <summary>
/// Null members leave the matching formatting unchanged.
/// </summary>
public sealed class DocxFormattingOptions
{
    public string? FontFamily { get; init; }
    public double? FontSizePoints { get; init; }
    public double? ParagraphBeforePoints { get; init; }
    public double? ParagraphAfterPoints { get; init; }
    public double? LineSpacingMultiplier { get; init; }
    public DocxParagraphAlignment? Alignment { get; init; }
}

public sealed class DocxImageOptions
{
    public double? MaximumWidthPoints { get; init; }
    public double? MaximumHeightPoints { get; init; }
    public int? MaximumDpi { get; init; }
    /// <summary>
    /// PNG is the default; JpegQuality and JpegBackgroundColor only matter once Jpeg is selected.
    /// </summary>
    public DocxImageEncoding Encoding { get; init; } = DocxImageEncoding.Png;
    public int? JpegQuality { get; init; }
    /// <summary>
    /// Defaults to white, since JPEG has no alpha channel to keep transparent pixels.
    /// </summary>
    public string? JpegBackgroundColor { get; init; } = "#FFFFFF";
}

/// <summary>
/// Record appended to the conversion or bridge response for each GIF input that
/// had animation metadata extracted. Consumers identify the source input through the adjacent
/// <c>InputFile</c> path.
/// </summary>
public sealed class GifAnimationInfo
{
    /// <summary>
    /// Empty by default, so a record without a source path still serializes with a string rather
    /// than null.
    /// </summary>
    public string InputFile { get; init; } = "";
    public int CanvasWidth { get; init; }
    public int CanvasHeight { get; init; }
    public string BackgroundPolicy { get; init; } = "Transparent";
    public IReadOnlyList<GifFrameInfo> Frames { get; init; } = [];
    /// <summary>1-based frame numbers emitted after applying frame selectors. Null when all frames were exported.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? ExportedFrameNumbers { get; init; }
}

/// <summary>Per-frame metadata captured from a GIF.</summary>
public sealed class GifFrameInfo
{
    /// <summary>
    /// 1-based frame number, matching the numbering used by ExportedFrameNumbers.
    /// </summary>
    public int FrameNumber { get; init; }
    public int Left { get; init; }
    public int Top { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Raw disposal method value, copied as an int rather than mapped to an enum.
    /// </summary>
    public int Disposal { get; init; }
    public int DelayMilliseconds { get; init; }
    public bool HasTransparency { get; init; }
    public bool UserInputExpected { get; init; }
}

/// <summary>
/// Explicit values keep serialized numbers stable if members are reordered.
/// </summary>
public enum DocxImageEncoding
{
    Png = 0,
    Jpeg = 1,
    /// <summary>Keep each image's own bytes unless it has to be downsampled.</summary>
    Preserve = 2
}

/// <summary>
/// Explicit values keep serialized numbers stable if members are reordered.
/// </summary>
public enum DocxParagraphAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
    Justified = 3
}
