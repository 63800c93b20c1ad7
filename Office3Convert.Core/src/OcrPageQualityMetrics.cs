using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

/// <summary>OCR figures for one physical page; MeanConfidence is 0..1 over the page's recognised words.</summary>
public sealed record OcrPageQualityMetrics(
    int PageNumber,
    bool PreservedExistingText,
    bool OcrPerformed,
    int WordCount,
    double MeanConfidence,
    int LowConfidenceWordCount,
    int AppliedRotationDegrees,
    double AppliedDeskewDegrees,
    bool BlankCandidate,
    bool Removed,
    int ExtractableWordCount)
{
    /// <summary>Preprocessing's blank guess, kept only when recognition found no words: a page with printed words is not blank, however few its dark pixels.</summary>
    public bool BlankCandidate { get; init; } = BlankCandidate && WordCount == 0;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ManualRotationOverrideDegrees { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RotationReviewReason { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OcrRecognitionRegion? RecognitionRegion { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OcrRegionSegmentationMode? SegmentationMode { get; init; }
}

/// <summary>Per-page OCR overrides, and the earlier workspace whose unselected pages are kept.</summary>
public sealed class PerPageOcrOptions
{
    public IReadOnlyList<OcrPageParameters> Pages { get; init; } = Array.Empty<OcrPageParameters>();
    public string? PreviousWorkspaceDirectory { get; init; }
}

/// <summary>A recognised word in source-raster pixels; Index runs across the whole page, Line groups words.</summary>
public sealed record OcrLocatedWord(int Line, int Index, string Text, double X, double Y, double Width, double Height, double? Confidence);

/// <summary>The word boxes of one recognised page, kept in pages.json and bound to the source and attempt.</summary>
public sealed class OcrWordGeometry
{
    public int Page { get; init; }
    public string SourceSha256 { get; init; } = "";
    public string AttemptId { get; init; } = "";
    public int RasterWidth { get; init; }
    public int RasterHeight { get; init; }
    public int Dpi { get; init; }
    public int AppliedRotationDegrees { get; init; }
    public double AppliedDeskewDegrees { get; init; }
    public bool ConfidenceAvailable { get; init; }
    public IReadOnlyList<OcrLocatedWord> Words { get; init; } = Array.Empty<OcrLocatedWord>();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OcrRecognitionRegion? RecognitionRegion { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OcrRegionSegmentationMode? SegmentationMode { get; init; }

    /// <summary>Boxes are mapped back to the unrotated full-page render, so they are in its pixels.</summary>
    [JsonIgnore]
    public string CoordinateSystem => "source-raster-pixels-top-left";

    /// <summary>Refuses geometry that does not belong to this page, source and attempt, or whose boxes leave the raster.</summary>
    public void Validate(PdfPerPageOcrDocument document, PdfPerPageOcrPage page)
    {
        bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        if (Page != page.Page || SourceSha256 != document.SourceSha256 || page.Quality is null ||
            AttemptId != page.Quality.AttemptId || !Guid.TryParseExact(AttemptId, "N", out _) ||
            RasterWidth is < 1 or > 100000 || RasterHeight is < 1 or > 100000 || Dpi is < 36 or > 1200 ||
            Words is null || Words.Count > 200_000 ||
            RecognitionRegion != page.Parameters.RecognitionRegion || SegmentationMode != page.Parameters.SegmentationMode)
            throw new InvalidDataException(UiText.T("OCR词坐标与源页、识别批次或区域不一致。"));
        for (var index = 0; index < Words.Count; index++)
        {
            var word = Words[index];
            if (word is null || word.Index != index || word.Line < 0 || string.IsNullOrEmpty(word.Text) ||
                !Finite(word.X) || !Finite(word.Y) || !Finite(word.Width) || !Finite(word.Height) ||
                word.X < 0 || word.Y < 0 || word.Width <= 0 || word.Height <= 0 ||
                word.X + word.Width > RasterWidth || word.Y + word.Height > RasterHeight ||
                word.Confidence.HasValue != ConfidenceAvailable ||
                word.Confidence is { } confidence && (!Finite(confidence) || confidence < 0 || confidence > 1))
                throw new InvalidDataException(UiText.T("OCR词坐标无效或超出页面光栅。"));
        }
    }
}
