/*
 * Defines the saved OCR review history: a versioned root holding lists of attempts, decisions and
 * retry events, where each retry event carries a status, its target pages and its result attempt
 * IDs.
 */
namespace Office3Convert.Core;

using System;
using System.Collections.Generic;

public sealed record OcrReviewRetryEvent(
    string RetryId, string Status, DateTimeOffset RecordedUtc,
    IReadOnlyList<OcrReviewTarget> Targets, IReadOnlyList<string> ResultAttemptIds);

public sealed class OcrReviewData
{
    public int SchemaVersion { get; init; } = 1;
    public List<OcrReviewAttempt> Attempts { get; init; } = new();
    public List<OcrReviewDecision> Decisions { get; init; } = new();
    public List<OcrReviewRetryEvent> Retries { get; init; } = new();
}
