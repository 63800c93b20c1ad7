/*
 * Declares immutable data shapes for OCR quality metrics and for PDF crop, spread-split,
 * attachment, bookmark and annotation options. They hold values only and contain no behavior. All
 * properties are init-only, so values are fixed when the instance is built. Several shapes carry a
 * SourceSha256 string, some alongside a Confirmed flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

public sealed record OcrQualityMetrics(string InputFile, OcrEngineKind Engine, string EngineVersion, string Language, int Dpi, bool ConfidenceAvailable, int PageCount, int PreservedPageCount, int OcrPageCount, int RotatedPageCount, int DeskewedPageCount, int BlankCandidatePageCount, int RemovedPageCount, int WordCount, double MeanConfidence, int LowConfidencePageCount, int ExtractableWordCount, IReadOnlyList<OcrPageQualityMetrics> Pages)
{
    /// <summary>
    /// These two properties are not constructor parameters, so they stay null unless set with an
    /// object initializer or a with expression.
    /// </summary>
    public string SourceSha256 { get; init; }
    public string AttemptId { get; init; }
}

public sealed class PdfCropOptions
{
    /// <summary>
    /// Under System.Text.Json, each nullable property marked this way is left out of the output
    /// when null. The four margin doubles below have no such attribute, so they are always written,
    /// even when zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PdfPosterOptions? Poster { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PdfSpreadSplitOptions? SpreadSplit { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PdfPageCropMargins>? Pages { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceSha256 { get; init; }
    public double LeftPoints { get; init; }
    public double TopPoints { get; init; }
    public double RightPoints { get; init; }
    public double BottomPoints { get; init; }
}

public sealed record PdfPageCropMargins(int Page, double LeftPoints, double TopPoints, double RightPoints, double BottomPoints);

public sealed class PdfSpreadSplitOptions
{
    public bool Confirmed { get; init; }
    public string SourceSha256 { get; init; } = "";
    /// <summary>
    /// When the initializer omits it, SplitFraction is 0.5 and RightToLeft is false.
    /// </summary>
    public double SplitFraction { get; init; } = 0.5;
    public bool RightToLeft { get; init; }
}

public sealed class PdfAttachmentOptions
{
    public string? SourceSha256 { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a caller that never sets Indices can enumerate it without a
    /// null check.
    /// </summary>
    public IReadOnlyList<int> Indices { get; init; } = Array.Empty<int>();
}

public sealed class PdfAttachmentImportOptions
{
    public bool Confirmed { get; init; }
    public string SourceSha256 { get; init; } = "";
    public IReadOnlyList<PdfAttachmentImportFile> Files { get; init; } = Array.Empty<PdfAttachmentImportFile>();
}

public sealed class PdfAttachmentImportFile
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public string Sha256 { get; init; } = "";
}

/// <summary>
/// Depth defaults to 0 and Opened to true, so a construction may pass only Title and Page.
/// </summary>
public sealed record PdfBookmarkEntry(string Title, int Page, int Depth = 0, bool Opened = true);

public sealed class PdfBookmarkOptions
{
    public IReadOnlyList<PdfBookmarkEntry> Entries { get; init; } = Array.Empty<PdfBookmarkEntry>();
}

public sealed class PdfAnnotationOptions
{
    public bool Confirmed { get; init; }
    public string SourceSha256 { get; init; } = "";
    public IReadOnlyList<PdfAnnotationUpdate> Items { get; init; } = Array.Empty<PdfAnnotationUpdate>();
}

public sealed class PdfAnnotationUpdate
{
    /// <summary>
    /// Page defaults to 1, not 0, while the rectangle coordinates default to 0.
    /// </summary>
    public int Page { get; init; } = 1;
    public PdfAnnotationKind Kind { get; init; }
    public string Text { get; init; } = "";
    public double Left { get; init; }
    public double Bottom { get; init; }
    public double Right { get; init; }
    public double Top { get; init; }
}
