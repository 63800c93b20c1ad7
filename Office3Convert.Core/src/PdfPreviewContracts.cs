/*
 * Defines immutable, init-only option types that carry the parameters for PDF operations: posters,
 * reading-region export, form filling and flattening, manual tables, metadata, n-up and booklet
 * layout, page labels, raster redaction, region images, splitting, tables of contents, watermarks
 * and per-page OCR. The types hold data only and have no behavior. Many of them pair a source hash
 * string and a Confirmed flag with their parameters. Optional members marked with System.Text.Json
 * ignore conditions are left out of the JSON when null.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;
/// <summary>
/// Because this is a record, two instances with equal property values compare equal. With the
/// defaults, the poster is a 2 by 2 grid with 10 mm margins, 5 mm overlap and marks shown.
/// PaperSize and ReadingOrder start at their enums' zero values.
/// </summary>
public sealed record PdfPosterOptions
{
    /// <summary>
    /// This defaults to an empty string and is not nullable, unlike the nullable SourceSha256 on
    /// the form, table, label and TOC options.
    /// </summary>
    public string SourceSha256 { get; init; } = "";
    public bool Confirmed { get; init; }
    public int Columns { get; init; } = 2;
    public int Rows { get; init; } = 2;
    public ImagePdfPaperSize PaperSize { get; init; }
    public ImagePdfOrientation Orientation { get; init; } = ImagePdfOrientation.Portrait;
    public double MarginMillimeters { get; init; } = 10;
    public double OverlapMillimeters { get; init; } = 5;
    public bool ShowMarks { get; init; } = true;
    public PdfNUpReadingOrder ReadingOrder { get; init; }
}

public sealed class PdfDocxReadingOptions
{
    public string SourceSha256 { get; init; } = "";
    public bool Confirmed { get; init; }
    /// <summary>
    /// This defaults to an empty collection, so a caller that never sets it gets zero regions
    /// rather than null.
    /// </summary>
    public IReadOnlyList<PdfDocxReadingRegion> Regions { get; init; } = [];
}

public sealed class PdfDocxReadingRegion
{
    /// <summary>
    /// The page defaults to 1, while PdfRasterRedactionRegion leaves Page at 0.
    /// </summary>
    public int Page { get; init; } = 1;
    public double Left { get; init; }
    public double Bottom { get; init; }
    public double Right { get; init; }
    public double Top { get; init; }
}

public sealed class PdfFormFillOptions
{
    public string? SourceSha256 { get; init; }
    public bool Confirmed { get; init; }
    public IReadOnlyList<PdfFormFieldUpdate> Fields { get; init; } = [];
}

public sealed class PdfFormFieldUpdate
{
    public string Name { get; init; } = "";
    public string? Text { get; init; }
    /// <summary>
    /// Text and Checked are both nullable, so an update can carry a text value, a checked state,
    /// both or neither.
    /// </summary>
    public bool? Checked { get; init; }
}

public sealed class PdfFormFlattenOptions
{
    public string? SourceSha256 { get; init; }
    public bool Confirmed { get; init; }
}

/// <summary>
/// A positional record that holds a path and its hash as one value with value equality.
/// </summary>
public sealed record PdfManualTableReviewReference(string Path, string Sha256);

public sealed record PdfManualTableOcrReference(string Directory, string Fingerprint);

public sealed class PdfTableRegion
{
    public int Page { get; init; } = 1;
    public double Left { get; init; }
    public double Bottom { get; init; }
    public double Right { get; init; }
    public double Top { get; init; }
    /// <summary>
    /// ColumnBoundaries defaults to empty. RowBoundaries has no default and is dropped from the
    /// JSON when null, so an unset value reads back as null, not as an empty list.
    /// </summary>
    public IReadOnlyList<double> ColumnBoundaries { get; init; } = [];
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<double>? RowBoundaries { get; init; }
}

public sealed class PdfManualTableOptions
{
    public string? SourceSha256 { get; init; }
    /// <summary>
    /// These three optional references are written to JSON only when set.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public PdfManualTableCoordinateSpace? CoordinateSpace { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public PdfManualTableReviewReference? Review { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public PdfManualTableOcrReference? OcrSource { get; init; }
    public IReadOnlyList<PdfTableRegion> Regions { get; init; } = [];
}

public sealed class PdfMetadataOptions
{
    public string? Title { get; init; }
    public string? Author { get; init; }
    public string? Subject { get; init; }
    public string? Keywords { get; init; }
    /// <summary>
    /// The hash here is named ExpectedSourceSha256, unlike the SourceSha256 used by the other
    /// option types.
    /// </summary>
    public string? ExpectedSourceSha256 { get; init; }
}

public sealed class PdfNUpOptions
{
    public int Columns { get; init; } = 2;
    public int Rows { get; init; } = 2;
    public ImagePdfPaperSize PaperSize { get; init; }
    public ImagePdfOrientation Orientation { get; init; }
    public double MarginMillimeters { get; init; } = 10;
    public double GapMillimeters { get; init; } = 5;
    /// <summary>
    /// Booklet settings are optional and are omitted from the serialized n-up options when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public PdfBookletOptions? Booklet { get; init; }
    public PdfNUpReadingOrder ReadingOrder { get; init; }
}

public sealed class PdfBookletOptions
{
    public bool RightToLeft { get; init; }
    /// <summary>
    /// The rotation is a plain integer with no range enforced in this type.
    /// </summary>
    public int BackSideRotationDegrees { get; init; }
}

/// <summary>
/// The parameters have defaults, so PdfPageLabelRange(5) describes decimal labels with no prefix,
/// counting from 1 and starting at physical page 5.
/// </summary>
public sealed record PdfPageLabelRange(int PhysicalPage, PdfPageLabelStyle Style = PdfPageLabelStyle.Decimal, string Prefix = "", int StartNumber = 1);

public sealed class PdfPageLabelOptions
{
    public string? SourceSha256 { get; init; }
    public IReadOnlyList<PdfPageLabelRange> Ranges { get; init; } = [];
}

public sealed class PdfRasterRedactionOptions
{
    public string? SourceSha256 { get; init; }
    public bool Confirmed { get; init; }
    public IReadOnlyList<PdfRasterRedactionRegion> Regions { get; init; } = [];
}

public sealed class PdfRasterRedactionRegion
{
    public int Page { get; init; }
    public double Left { get; init; }
    public double Bottom { get; init; }
    public double Right { get; init; }
    public double Top { get; init; }
}

public sealed class PdfRegionImageOptions
{
    public string SourceSha256 { get; init; } = "";
    public bool Confirmed { get; init; }
    /// <summary>
    /// Regions reuse the redaction region type, so its Page default of 0 applies here too.
    /// </summary>
    public IReadOnlyList<PdfRasterRedactionRegion> Regions { get; init; } = [];
}

public sealed class PdfSplitOptions
{
    public PdfSplitMode Mode { get; init; }
    public int PagesPerPart { get; init; } = 1;
    /// <summary>
    /// The default target is 1024 × 1024 = 1,048,576 bytes; the long literals keep the product in
    /// 64-bit arithmetic.
    /// </summary>
    public long TargetBytes { get; init; } = 1024L * 1024L;
}

public sealed class PdfTocOptions
{
    public string? SourceSha256 { get; init; }
    public bool UseSourceBookmarks { get; init; } = true;
    /// <summary>
    /// The default title is the Chinese literal "目录", meaning table of contents.
    /// </summary>
    public string Title { get; init; } = "目录";
    public IReadOnlyList<PdfBookmarkEntry> Entries { get; init; } = [];
}

public sealed class PdfWatermarkOptions
{
    public PdfWatermarkPosition Position { get; init; } = PdfWatermarkPosition.Center;
    public double FontSizePoints { get; init; } = 36;
    public string Color { get; init; } = "#A0A0A0";
    /// <summary>
    /// Opacity is a fraction (.35), and Color is a hex RGB string.
    /// </summary>
    public double Opacity { get; init; } = .35;
    public double AngleDegrees { get; init; } = -35;
    public double MarginPoints { get; init; } = 18;
    public string? ImagePath { get; init; }
    public double ImageWidthPoints { get; init; } = 144;
    public int StartNumber { get; init; } = 1;
    public bool IncludePageCount { get; init; } = true;
}

public sealed class OcrPageParameters
{
    public int Page { get; init; }
    public string? Language { get; init; }
    /// <summary>
    /// Language, Dpi and Preprocessing are nullable, but unlike the three members below them they
    /// are still written to JSON as null.
    /// </summary>
    public int? Dpi { get; init; }
    public OcrPreprocessingMode? Preprocessing { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public int? ManualRotationDegrees { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public OcrRecognitionRegion? RecognitionRegion { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public OcrRegionSegmentationMode? SegmentationMode { get; init; }
}
