namespace Office3Convert.Core;

/// <summary>
/// The comparison.json a PDF comparison writes beside its images (camel-case); the alignment check
/// reads it back and accepts schema 1 only.
/// </summary>
public sealed class PdfComparisonReport
{
    public int SchemaVersion { get; init; } = 1;
    public string BeforeName { get; init; } = "";
    public string AfterName { get; init; } = "";
    public int BeforePages { get; init; }
    public int AfterPages { get; init; }
    public int Dpi { get; init; }
    public string? RenderingIssue { get; init; }
    public IReadOnlyList<PdfPageDifference> Pages { get; init; } = [];
}

/// <summary>
/// One physical page of the comparison. Image names are relative to the report folder;
/// VisualStatus is Added, Removed, Equal, Different or Unavailable, or null when no renderer ran.
/// </summary>
public sealed class PdfPageDifference
{
    public int Page { get; set; }
    public bool BeforeExists { get; set; }
    public bool AfterExists { get; set; }
    public string BeforeText { get; set; } = "";
    public string AfterText { get; set; } = "";
    public bool TextChanged { get; set; }
    public IReadOnlyList<PdfWordDifference> Words { get; set; } = [];
    public string? VisualIssue { get; set; }
    public string? BeforeImage { get; set; }
    public string? AfterImage { get; set; }
    public string? VisualStatus { get; set; }
    public long ComparedPixels { get; set; }
    public long ChangedPixels { get; set; }
    public PdfComparisonPixelBounds? PixelBounds { get; set; }
    public string? DifferenceImage { get; set; }
}

/// <summary>A word that differs at the same position of the extracted word order; null where one side has none.</summary>
public sealed class PdfWordDifference
{
    public string? Before { get; init; }
    public string? After { get; init; }
    public PdfComparisonBounds? BeforeBounds { get; init; }
    public PdfComparisonBounds? AfterBounds { get; init; }
}

/// <summary>A word box in PDF points, origin at the bottom left.</summary>
public sealed record PdfComparisonBounds(double Left, double Bottom, double Right, double Top);

/// <summary>Changed pixels' box in image pixels; Right and Bottom are exclusive.</summary>
public sealed record PdfComparisonPixelBounds(int Left, int Top, int Right, int Bottom);

/// <summary>
/// One old/new page pair of the alignment check, with the text match score, the preview shift it
/// found and the review images it wrote (null when a side had no preview).
/// </summary>
public sealed record PdfAlignedPair(
    int Sequence,
    int? BeforePage,
    int? AfterPage,
    string MatchingStatus,
    double MatchScore,
    bool TextChanged,
    string AlignmentStatus,
    int ShiftX,
    int ShiftY,
    long OriginalChangedPixels,
    long AlignedChangedPixels,
    PdfComparisonPixelBounds? AlignedChangeBounds,
    string? BeforeImage,
    string? OriginalAfterImage,
    string? AlignedAfterImage,
    string? OverlayImage,
    string? DifferenceImage);
