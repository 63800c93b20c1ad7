/*
 * Holds the OCR outcome for one PDF page as an immutable record, with optional init-only fields
 * for the source hash, attempt chain, manual review and retry data. The Display properties are
 * computed from the record's own values on each read and are excluded from JSON, so they are never
 * written when the record is serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Office3Convert.Core;

/// <summary>
/// Summarizes OCR processing for one PDF page and the bounded interpretation
/// applied to obvious page-scan content. Text and word candidates are never
/// stored in this result; OCR PDF text remains in the selected output file.
/// </summary>
public sealed record OcrReviewEntry(
    string InputFile,
    IReadOnlyList<string> OutputFiles,
    int PageNumber,
    OcrEngineKind Engine,
    string EngineVersion,
    string Language,
    int Dpi,
    bool ConfidenceAvailable,
    double MeanConfidence = 0,
    int WordCount = 0,
    int LowConfidenceWordCount = 0,
    int AppliedRotationDegrees = 0,
    double AppliedDeskewDegrees = 0,
    bool PreservedExistingText = false,
    bool OcrPerformed = false,
    bool BlankCandidate = false,
    bool Removed = false,
    int ExtractableWordCount = 0,
    double ReviewThreshold = 0,
    OcrReviewState ReviewState = OcrReviewState.Accepted,
    bool NeedsReview = false)
{
    public string? SourceSha256 { get; init; }
    public string? AttemptId { get; init; }
    public int? ManualRotationOverrideDegrees { get; init; }
    public string? RotationReviewReason { get; init; }

    /// <summary>
    /// Unlike the other nullable init properties, which serialize as explicit nulls, this and
    /// SegmentationMode are left out of the JSON entirely when unset.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public OcrRecognitionRegion? RecognitionRegion { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public OcrRegionSegmentationMode? SegmentationMode { get; init; }

    public string? PreviousAttemptId { get; init; }
    public OcrManualReviewState? ManualReviewState { get; init; }
    public string? ReviewNote { get; init; }
    public bool? SourceMatches { get; init; }
    public string? RetryStatus { get; init; }
    public IReadOnlyList<string> RetryAttemptIds { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string FileName => Path.GetFileName(InputFile);

    /// <summary>
    /// Trim drops the trailing space when EngineVersion is empty or whitespace, so only the engine
    /// name shows.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string EngineDisplay => $"{Engine} {EngineVersion}".Trim();

    /// <summary>
    /// A score is shown only when one exists and OCR actually ran; "P0" rounds to a whole percent
    /// in the current culture, so 0.874 shows as about 87%.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ConfidenceDisplay =>
        !ConfidenceAvailable || !OcrPerformed
            ? "n/a"
            : MeanConfidence.ToString("P0");

    /// <summary>
    /// Any state not listed here, including Accepted itself, falls through to "Accepted".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ReviewStateDisplay => ReviewState switch
    {
        OcrReviewState.PreservedText => "Preserved text",
        OcrReviewState.LowConfidence => "Low confidence",
        OcrReviewState.ConfidenceUnavailable => "Review (no score)",
        OcrReviewState.BlankCandidate => "Blank candidate",
        OcrReviewState.Removed => "Removed blank",
        OcrReviewState.NotProcessed => "Not processed",
        _ => "Accepted"
    };

    [System.Text.Json.Serialization.JsonIgnore]
    public string CorrectionDisplay
    {
        get
        {
            // Corrections are appended in a fixed order: region, manual override, automatic
            // rotation, then deskew.
            List<string> corrections = [];
            if (RecognitionRegion is { } region)
            {
                corrections.Add($"region {region.Left},{region.Top} {region.Width}x{region.Height} pixels");
            }
            if (ManualRotationOverrideDegrees is { } manualDegrees)
            {
                // The reason is inserted as stored, so a null reason leaves empty parentheses.
                corrections.Add($"manual override {manualDegrees}° ({RotationReviewReason})");
            }
            if (AppliedRotationDegrees != 0)
            {
                corrections.Add($"rotate {AppliedRotationDegrees}°");
            }
            // Deskew smaller than 0.01 degrees in magnitude counts as none; 0.004 is skipped,
            // while -0.25 shows as "deskew -0.25°".
            if (Math.Abs(AppliedDeskewDegrees) >= 0.01)
            {
                corrections.Add($"deskew {AppliedDeskewDegrees:0.00}°");
            }

            // A single dash marks a page with no corrections of any kind.
            return corrections.Count == 0
                ? "-"
                : string.Join(", ", corrections);
        }
    }
}
