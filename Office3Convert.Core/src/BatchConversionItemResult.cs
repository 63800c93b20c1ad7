/*
 * Holds the outcome of a batch conversion: one BatchConversionItemResult per processed input
 * group, and a BatchConversionResult that wraps those items with batch timing and stop flags.
 * Counts, Succeeded and Status are computed again on each read from the items' Status strings.
 * They use ordinal comparison, so only the exact spellings "Succeeded", "Failed", "Canceled" and
 * "Skipped" are counted.
 */
namespace Office3Convert.Core;

public sealed class BatchConversionItemResult
{
    public required Guid BatchId { get; init; }

    public required int Sequence { get; init; }

    public required ConversionOperation Operation { get; init; }

    public required IReadOnlyList<string> InputFiles { get; init; }

    public required string InputName { get; init; }

    public required string OutputDirectory { get; init; }

    public required string Status { get; init; }

    public required DateTimeOffset StartedAt { get; init; }

    public required DateTimeOffset FinishedAt { get; init; }

    public required long DurationMs { get; init; }

    public required IReadOnlyList<string> OutputFiles { get; init; }

    public IReadOnlyList<ConversionInputFingerprint> InputFingerprints { get; init; } = Array.Empty<ConversionInputFingerprint>();

    public string? RequestFingerprint { get; init; }

    public string? ResumeDecisionReason { get; init; }

    /// <summary>
    /// Compares counts only. For example, two output files with one validation result give false,
    /// whatever that result holds.
    /// </summary>
    public bool OutputValid =>
        string.Equals(Status, "Succeeded", StringComparison.Ordinal)
        && OutputFiles.Count > 0
        && OutputValidationResults.Count == OutputFiles.Count;

    public IReadOnlyList<ConversionOutputValidationResult> OutputValidationResults { get; init; } = Array.Empty<ConversionOutputValidationResult>();

    public IReadOnlyList<OcrQualityMetrics> OcrQualityMetrics { get; init; } = Array.Empty<OcrQualityMetrics>();

    public IReadOnlyList<GifAnimationInfo> GifAnimations { get; init; } = Array.Empty<GifAnimationInfo>();

    public IReadOnlyList<TransientConversionAttempt> ConversionAttempts { get; init; } = Array.Empty<TransientConversionAttempt>();

    public string? ErrorMessage { get; init; }

    public string? ErrorCategory { get; init; }

    public string? DiagnosticPackagePath { get; init; }

    public bool UsedWorkerProcess { get; init; }
}

public sealed class BatchConversionResult
{
    public BatchConversionResult(
        Guid batchId,
        ConversionOperation operation,
        DateTimeOffset startedAt,
        DateTimeOffset finishedAt,
        IReadOnlyList<BatchConversionItemResult> items,
        bool usedWorkerProcess,
        bool stoppedEarly = false)
    {
        BatchId = batchId;
        Operation = operation;
        StartedAt = startedAt;
        FinishedAt = finishedAt;
        Items = items;
        UsedWorkerProcess = usedWorkerProcess;
        StoppedEarly = stoppedEarly;
    }

    public Guid BatchId { get; }

    public ConversionOperation Operation { get; }

    public DateTimeOffset StartedAt { get; }

    public DateTimeOffset FinishedAt { get; }

    /// <summary>
    /// A finish time before the start time is clamped to 0, and the cast drops fractional
    /// milliseconds.
    /// </summary>
    public long DurationMs => Math.Max(0, (long)(FinishedAt - StartedAt).TotalMilliseconds);

    public IReadOnlyList<BatchConversionItemResult> Items { get; }

    public int TotalCount => Items.Count;

    /// <summary>
    /// Each count scans Items in full on every access.
    /// </summary>
    public int SucceededCount => Items.Count(item => string.Equals(item.Status, "Succeeded", StringComparison.Ordinal));

    public int FailedCount => Items.Count(item => string.Equals(item.Status, "Failed", StringComparison.Ordinal));

    public int CanceledCount => Items.Count(item => string.Equals(item.Status, "Canceled", StringComparison.Ordinal));

    public int SkippedCount => Items.Count(item => string.Equals(item.Status, "Skipped", StringComparison.Ordinal));

    public bool UsedWorkerProcess { get; }

    /// <summary>
    /// Skipped items do not prevent success, so a batch where every item was skipped still succeeds
    /// if it has at least one item.
    /// </summary>
    public bool Succeeded => TotalCount > 0 && FailedCount == 0 && CanceledCount == 0 && StoppedEarly is false;

    public bool StoppedEarly { get; }

    public int ConsecutiveFailureLimit { get; init; }

    public Guid RequestId { get; init; }

    /// <summary>
    /// Defaults to 1 when the creator does not set it.
    /// </summary>
    public int MaxConcurrency { get; init; } = 1;

    public bool FailureLimitReached { get; init; }

    /// <summary>
    /// FailureLimitReached takes precedence, so a batch that stopped because of the limit reports
    /// ConsecutiveFailureLimit even when StoppedEarly is also set.
    /// </summary>
    public string? StopReason => FailureLimitReached
        ? "ConsecutiveFailureLimit"
        : StoppedEarly
            ? "StopAfterCurrent"
            : null;

    /// <summary>
    /// Cancellation outranks failure, and failure outranks an early stop. For example, one failed
    /// item with StoppedEarly set gives "CompletedWithErrors". An empty batch yields "Succeeded"
    /// here even though the Succeeded property is false.
    /// </summary>
    public string Status => CanceledCount > 0
        ? "Canceled"
        : FailedCount > 0
            ? "CompletedWithErrors"
            : StoppedEarly
                ? "Stopped"
                : "Succeeded";
}
