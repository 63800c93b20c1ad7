using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>The automatic verdict on one OCR page; Pending marks work still waiting for review.</summary>
public enum OcrReviewState
{
    Accepted,
    PreservedText,
    LowConfidence,
    ConfidenceUnavailable,
    BlankCandidate,
    Removed,
    NotProcessed,
    Pending
}

/// <summary>The reviewer's decision on one page of one recognition attempt.</summary>
public enum OcrManualReviewState
{
    Pending,
    Approved,
    RerunRequired
}

/// <summary>One recognition attempt registered in the review history, with the outputs it produced.</summary>
public sealed record OcrReviewAttempt(
    string InputFile, string SourceSha256, string AttemptId, string? PreviousAttemptId,
    DateTimeOffset RegisteredUtc, OcrQualityMetrics Metrics, IReadOnlyList<string> OutputFiles);

public sealed record OcrReviewDecision(
    string InputFile, string SourceSha256, int PageNumber, string AttemptId,
    OcrManualReviewState State, string Note, DateTimeOffset DecidedUtc);

public sealed record OcrReviewTarget(string InputFile, string SourceSha256, string AttemptId, int PageNumber);

/// <summary>How a review-centre item was settled; Open is what items without a stored entry show.</summary>
public enum ReviewDisposition
{
    Open,
    Resolved,
    Dismissed
}
