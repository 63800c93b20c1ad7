using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

/// <summary>
/// Top-level report for one PDF. The nullable counts stay null when the file could not be opened or
/// read; Pages then holds whatever per-page entries were produced.
/// </summary>
public sealed record PdfInspectionResult(int SchemaVersion, string Path, bool Exists, bool Readable, bool EncryptedOrPasswordRequired, long Bytes, int? PageCount, int? TextCharacters, int? WordCount, int? ImageCount, IReadOnlyList<PdfPageInspection> Pages, string? ErrorMessage)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] // omit from JSON when not requested
    public PdfSearchListing? Search { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] // omit from JSON when not requested
    public PdfAnnotationListing? Annotations { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] // omit from JSON when not requested
    public PdfFormListing? Forms { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] // omit from JSON when not requested
    public PdfLinkListing? Links { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] // omit from JSON when not requested
    public PdfSignatureListing? Signatures { get; init; }

    // Additive report sections — always emitted, unlike the omit-when-null sections above.
    public PdfBookmarkInspection? Bookmarks { get; init; }
    public PdfPageLabelListing? PageLabels { get; init; }
    public PdfAttachmentListing? Attachments { get; init; }

    // Page-cap report fields. Always serialized, so that a complete document can be told apart
    // from one that was only partly inspected.
    public PdfInspectionMode Mode { get; init; }
    /// <summary>
    /// True when fewer pages were inspected than the document holds. StopReason then carries the
    /// cause.
    /// </summary>
    public bool Partial { get; init; }
    public string? StopReason { get; init; }
    /// <summary>
    /// One-based. With page capping, inspection starts here and covers InspectedPageCount pages.
    /// For example, FirstPage 3 with InspectedPageCount 5 covers pages 3 to 7.
    /// </summary>
    public int FirstPage { get; init; } = 1;
    public int InspectedPageCount { get; init; }
    public long ElapsedMilliseconds { get; init; }
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }
}

/// <summary>
/// Rotation is kept as text, exactly as reported, rather than as degrees.
/// </summary>
public sealed record PdfPageInspection(int PageNumber, double Width, double Height, string Rotation, int TextCharacters, int WordCount, int ImageCount);
