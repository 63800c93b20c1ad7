using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>
/// One group of a batch: the files converted together and the folder their outputs go to.
/// SourceRoot and RelativeInputPaths are kept when the group came from a folder scan.
/// </summary>
public sealed record BatchConversionInput(
    IReadOnlyList<string> InputFiles,
    string OutputDirectory,
    string? SourceRoot = null,
    IReadOnlyList<string>? RelativeInputPaths = null,
    FolderInputDiscoverySummary? Discovery = null);

/// <summary>
/// Runs one conversion request; the batch runner calls it once per item (and attempt).
/// </summary>
public delegate Task<ConversionResult> ConversionExecutor(
    ConversionRequest request,
    IProgress<string>? progress,
    CancellationToken cancellationToken);

/// <summary>
/// The terminal statuses a batch item can end with, as written in reports.
/// </summary>
public enum BatchItemStatus
{
    Succeeded,
    Failed,
    Canceled,
    Skipped
}

/// <summary>
/// A structured progress event. Sequence 0 is a batch-level event; other sequences are items.
/// </summary>
public sealed record BatchProgress(
    Guid BatchId,
    int Sequence,
    int TotalCount,
    IReadOnlyList<string> InputFiles,
    string State,
    ConversionProgress? Conversion = null,
    long? DurationMs = null,
    int MaxConcurrency = 1);

public sealed record BatchProgressSnapshot(
    Guid? BatchId,
    int TotalCount,
    int FinishedCount,
    int RunningCount,
    int QueuedCount,
    TimeSpan Elapsed,
    TimeSpan? EstimatedRemaining,
    string? EstimateScope,
    bool SchedulingPaused,
    bool StopRequested,
    bool CancelRequested,
    bool Finished,
    IReadOnlyList<BatchProgressWorkSnapshot> Items)
{
    public bool FailureLimitReached { get; init; }
}

/// <summary>
/// Pause and stop-after-current switch shared between the window and the runner. Pausing only
/// holds back new items; items already running finish.
/// </summary>
public sealed class BatchRunControl
{
    private readonly object _gate = new();
    private TaskCompletionSource<bool>? _resumed;
    private volatile bool _stopAfterCurrent;

    public bool IsPaused
    {
        get { lock (_gate) return _resumed is not null; }
    }

    public bool StopAfterCurrentRequested => _stopAfterCurrent;

    public void Pause()
    {
        lock (_gate) _resumed ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        TaskCompletionSource<bool>? resumed;
        lock (_gate) { resumed = _resumed; _resumed = null; }
        resumed?.TrySetResult(true);
    }

    /// <summary>
    /// A stop request also ends a pause, so the scheduler wakes up and stops.
    /// </summary>
    public void RequestStopAfterCurrent()
    {
        _stopAfterCurrent = true;
        Resume();
    }

    /// <summary>
    /// Completes at once unless paused; while paused, completes on resume, on a stop request or,
    /// by throwing, on cancellation.
    /// </summary>
    public Task WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        Task? wait;
        lock (_gate) wait = _resumed?.Task;
        return wait is null ? Task.CompletedTask : wait.WaitAsync(cancellationToken);
    }
}

/// <summary>
/// Stops scheduling after a number of consecutive failed items. A limit of 0 never stops. A
/// success resets the count; canceled and skipped items leave it as it is.
/// </summary>
public sealed class BatchFailureStopPolicy
{
    private readonly object _gate = new();
    private readonly int _limit;
    private int _consecutiveFailures;
    private bool _reached;

    public BatchFailureStopPolicy(int limit)
    {
        if (limit < 0) throw new ArgumentOutOfRangeException(nameof(limit));
        _limit = limit;
    }

    public bool Reached
    {
        get { lock (_gate) return _reached; }
    }

    /// <summary>
    /// Runs the scheduling action unless the limit has been reached; false means nothing was
    /// scheduled.
    /// </summary>
    public bool TrySchedule(Action schedule)
    {
        lock (_gate)
        {
            if (_reached) return false;
            schedule();
            return true;
        }
    }

    /// <summary>
    /// Returns true only for the result that reaches the limit.
    /// </summary>
    public bool Observe(string status)
    {
        lock (_gate)
        {
            if (string.Equals(status, nameof(BatchItemStatus.Succeeded), StringComparison.Ordinal))
            {
                _consecutiveFailures = 0;
                return false;
            }
            if (!string.Equals(status, nameof(BatchItemStatus.Failed), StringComparison.Ordinal) || _limit == 0 || _reached)
                return false;
            _consecutiveFailures++;
            _reached = _consecutiveFailures >= _limit;
            return _reached;
        }
    }
}
