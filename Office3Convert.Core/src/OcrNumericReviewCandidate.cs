using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>Why a number in the recognised text needs a human check.</summary>
public enum OcrNumericReviewRule
{
    Amount,
    AmbiguousDecimal,
    InvalidDate,
    ConfusableDigit,
    LowConfidenceNumber
}

/// <summary>Which rules run; the threshold (0..1) is the word confidence below which a number is flagged.</summary>
public sealed class OcrNumericReviewOptions
{
    public bool Amounts { get; init; } = true;
    public bool Decimals { get; init; } = true;
    public bool Dates { get; init; } = true;
    public bool ConfusableDigits { get; init; } = true;
    public bool LowConfidenceNumbers { get; init; } = true;
    public double ConfidenceThreshold { get; init; } = 0.6;
}

/// <summary>A text span of one page's original OCR text, bound by Id to source, attempt and offsets.</summary>
public sealed record OcrNumericReviewCandidate(
    string Id, int Page, int Start, int Length, string Fragment, string? AutomaticAttemptId,
    IReadOnlyList<OcrNumericReviewRule> Rules, double? Confidence)
{
    public string RuleDisplay => string.Join(", ", Rules);

    /// <summary>"n/a" when no word score covers the span.</summary>
    public string ConfidenceDisplay => Confidence?.ToString("0.000", CultureInfo.InvariantCulture) ?? "n/a";
}

/// <summary>A reviewer's accepted replacement, recorded by hashes rather than the texts themselves.</summary>
public sealed class OcrNumericReviewDecision
{
    public string DecisionId { get; init; } = "";
    public string CandidateId { get; init; } = "";
    public int Page { get; init; }
    public int Start { get; init; }
    public int OriginalLength { get; init; }
    public string? AutomaticAttemptId { get; init; }
    public string OriginalFragmentSha256 { get; init; } = "";
    public string ReplacementSha256 { get; init; } = "";
    public string ResultingPageSha256 { get; init; } = "";
    public DateTimeOffset AcceptedAtUtc { get; init; }
    public IReadOnlyList<OcrNumericReviewRule> Rules { get; init; } = Array.Empty<OcrNumericReviewRule>();
}
