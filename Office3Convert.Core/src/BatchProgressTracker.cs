/*
 * Folds a stream of progress events for one conversion batch into per-item records, and reports
 * point-in-time snapshots with counts and an estimated time remaining. Apply handles each event,
 * Snapshot reads the result, and the pause, stop and cancel setters write the same flags that
 * batch-level events set. All of them share one lock. Times come from an injectable clock and are
 * measured from its first reading. A set pause, stop or cancel flag, or a finished batch,
 * suppresses the estimate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Office3Convert.Core;

public sealed class BatchProgressTracker
{
    /// <summary>
    /// Apply, Snapshot and the setters all lock on this object, so each one sees a consistent set
    /// of fields.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<TimeSpan> _clock;
    /// <summary>
    /// This is the clock reading taken at construction. Elapsed subtracts it, so tracked times
    /// start near zero.
    /// </summary>
    private readonly TimeSpan _origin;
    private readonly Dictionary<int, Work> _items = [];
    /// <summary>
    /// The first accepted event fixes this value, and later events carrying a different batch id
    /// are rejected.
    /// </summary>
    private Guid? _batchId;
    private int _totalCount;
    private int _maxConcurrency = 1;
    private bool _paused;
    private bool _stopRequested;
    private bool _cancelRequested;
    private bool _failureLimitReached;
    /// <summary>
    /// BatchFinished sets this once. After that, Apply rejects every event and Snapshot freezes its
    /// current time at this value.
    /// </summary>
    private TimeSpan? _finishedAt;

    public BatchProgressTracker(int totalCount = 0)
        : this(Stopwatch.StartNew(), totalCount)
    {
    }

    private BatchProgressTracker(Stopwatch watch, int totalCount)
        : this(() => watch.Elapsed, totalCount)
    {
    }

    internal BatchProgressTracker(Func<TimeSpan> clock, int totalCount = 0)
    {
        _clock = clock;
        _origin = clock();
        // A negative total becomes 0, and later events can only raise the total.
        _totalCount = Math.Max(0, totalCount);
    }

    public bool Apply(BatchProgress progress)
    {
        lock (_gate)
        {
            if (_batchId is not null && _batchId != progress.BatchId)
            {
                return false;
            }
            if (_finishedAt is not null)
            {
                return false;
            }
            // Sequence must lie between 0 and TotalCount; for example, sequence 5 with a total of
            // 4 is rejected before any state changes.
            if (progress.Sequence < 0 || progress.TotalCount < 0 || progress.Sequence > progress.TotalCount)
            {
                return false;
            }

            _batchId ??= progress.BatchId;
            // The total only grows: an event reporting 3 after one reporting 5 leaves it at 5.
            // Concurrency is replaced by each event and kept at least 1.
            _totalCount = Math.Max(_totalCount, progress.TotalCount);
            _maxConcurrency = Math.Max(1, progress.MaxConcurrency);
            var now = Elapsed();
            // Sequence 0 carries batch-level states. Unknown states are still accepted without
            // effect, and only pause can be undone by an event.
            if (progress.Sequence == 0)
            {
                switch (progress.State)
                {
                    case "Paused":
                        _paused = true;
                        break;
                    case "SchedulingResumed":
                        _paused = false;
                        break;
                    case "StopRequested":
                        _stopRequested = true;
                        break;
                    case "ConsecutiveFailureLimitReached":
                        _failureLimitReached = true;
                        _stopRequested = true;
                        break;
                    case "CancelRequested":
                        _cancelRequested = true;
                        break;
                    case "BatchFinished":
                        _finishedAt ??= now;
                        break;
                }
                return true;
            }

            // The first event for a sequence creates its record with a copy of its files. Later
            // events must list the same files in the same order, ignoring case.
            if (!_items.TryGetValue(progress.Sequence, out var work))
            {
                work = new Work(progress.Sequence, progress.InputFiles.ToArray());
                _items.Add(progress.Sequence, work);
            }
            else if (!work.InputFiles.SequenceEqual(progress.InputFiles, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            // Once an item reaches a terminal state, every further event for it is refused.
            if (IsTerminal(work.State))
            {
                return false;
            }

            if (progress.State == "Queued")
            {
                // A Queued event changes nothing; it is accepted only while the item has not
                // started.
                return work.State == "Queued";
            }
            if (progress.State is "Running" or "Progress")
            {
                work.State = "Running";
                work.StartedAt ??= now;
                if (progress.Conversion is not null)
                {
                    // The stage clock restarts whenever the stage or unit differs from the last
                    // stored report.
                    if (work.Conversion?.Stage != progress.Conversion.Stage ||
                        work.Conversion?.Unit != progress.Conversion.Unit)
                    {
                        work.StageStartedAt = now;
                    }
                    else
                    {
                        work.StageStartedAt ??= work.StartedAt;
                    }
                    // A total of zero or less is stored as unknown, and completed units are
                    // clamped, so 12 of 10 is stored as 10.
                    var totalUnits = progress.Conversion.TotalUnits is > 0 ? progress.Conversion.TotalUnits : null;
                    var completedUnits = Math.Max(0, progress.Conversion.CompletedUnits);
                    if (totalUnits is not null)
                    {
                        completedUnits = Math.Min(completedUnits, totalUnits.Value);
                    }
                    work.Conversion = progress.Conversion with
                    {
                        CompletedUnits = completedUnits,
                        TotalUnits = totalUnits
                    };
                }
                return true;
            }
            // Any other non-terminal state is rejected.
            if (!IsTerminal(progress.State))
            {
                return false;
            }

            work.State = progress.State;
            // A reported duration is preferred, with negatives becoming 0. Otherwise the time
            // since start is used, or zero if the item never ran.
            work.Duration = progress.DurationMs is null
                ? work.StartedAt is null ? TimeSpan.Zero : now - work.StartedAt.Value
                : TimeSpan.FromMilliseconds(Math.Max(0, progress.DurationMs.Value));
            return true;
        }
    }

    public BatchProgressSnapshot Snapshot()
    {
        lock (_gate)
        {
            var now = _finishedAt ?? Elapsed();
            var work = _items.Values
                .OrderBy(item => item.Sequence)
                .Select(item => new BatchProgressWorkSnapshot(
                    item.Sequence,
                    item.InputFiles,
                    item.State,
                    item.Conversion,
                    item.Duration ?? (item.StartedAt is null ? TimeSpan.Zero : now - item.StartedAt.Value)))
                .ToArray();
            var completed = work.Count(item => IsTerminal(item.State));
            var running = work.Count(item => item.State == "Running");
            // Items never reported count as queued; e.g. total 10, 3 completed, 2 running gives 5
            // queued.
            var queued = Math.Max(0, _totalCount - completed - running);
            TimeSpan? eta = null;
            string? source = null;
            if (!_paused && !_stopRequested && !_cancelRequested && _finishedAt is null && completed < _totalCount)
            {
                // The average uses only Succeeded and Failed items with a positive elapsed time;
                // Canceled and Skipped items are excluded.
                var completedDurations = work
                    .Where(item => item.State is "Succeeded" or "Failed")
                    .Where(item => item.Elapsed > TimeSpan.Zero)
                    .ToArray();
                if (completedDurations.Length > 0)
                {
                    var averageMs = completedDurations.Average(item => item.Elapsed.TotalMilliseconds);
                    var runningItems = work.Where(item => item.State == "Running").ToArray();
                    // The batch estimate is used only if no running item has outlived the average.
                    // Example: average 10 s, 4 queued, runners at 3 s and 6 s gives 40 + 7 + 4 =
                    // 51 s. Dividing by min(concurrency 2, 6 items) gives 25.5 s.
                    if (runningItems.All(item => item.Elapsed.TotalMilliseconds < averageMs))
                    {
                        var remainingMs = queued * averageMs +
                            runningItems.Sum(item => averageMs - item.Elapsed.TotalMilliseconds);
                        eta = TimeSpan.FromMilliseconds(remainingMs / Math.Min(_maxConcurrency, Math.Max(1, queued + running)));
                        source = "batch";
                    }
                }
                // For a lone final item, the estimate extrapolates the current stage's rate: 30 of
                // 120 units in 15 s gives 15 × 90 / 30 = 45 s.
                if (eta is null && queued == 0 && running == 1)
                {
                    // Single cannot throw here, because running equals 1 counts exactly one
                    // Running record.
                    var runningCandidate = _items.Values.Single(item => item.State == "Running");
                    if (runningCandidate.Conversion is { CompletedUnits: > 0, TotalUnits: > 0 } conversion &&
                        conversion.CompletedUnits < conversion.TotalUnits &&
                        runningCandidate.StageStartedAt is { } stageStartedAt &&
                        now > stageStartedAt)
                    {
                        var elapsedMs = (now - stageStartedAt).TotalMilliseconds;
                        eta = TimeSpan.FromMilliseconds(
                            elapsedMs * (conversion.TotalUnits.Value - conversion.CompletedUnits) / conversion.CompletedUnits);
                        source = "stage";
                    }
                }
            }
            return new BatchProgressSnapshot(
                _batchId,
                _totalCount,
                completed,
                running,
                queued,
                now,
                eta,
                source,
                _paused,
                _stopRequested,
                _cancelRequested,
                _finishedAt is not null,
                work)
            {
                FailureLimitReached = _failureLimitReached
            };
        }
    }

    /// <summary>
    /// This sets or clears the pause flag directly, just as Paused and SchedulingResumed events do.
    /// </summary>
    public void SetSchedulingPaused(bool paused)
    {
        lock (_gate)
        {
            _paused = paused;
        }
    }

    /// <summary>
    /// The stop flag can be set but never cleared.
    /// </summary>
    public void SetStopRequested()
    {
        lock (_gate)
        {
            _stopRequested = true;
        }
    }

    /// <summary>
    /// Cancellation is likewise one-way.
    /// </summary>
    public void SetCancellationRequested()
    {
        lock (_gate)
        {
            _cancelRequested = true;
        }
    }

    private TimeSpan Elapsed()
    {
        var value = _clock();
        // A clock reading earlier than the origin yields zero rather than a negative time.
        return value > _origin ? value - _origin : TimeSpan.Zero;
    }

    /// <summary>
    /// These four states count as completed in snapshots and freeze an item against further events.
    /// </summary>
    private static bool IsTerminal(string state)
        => state is "Succeeded" or "Failed" or "Canceled" or "Skipped";

    /// <summary>
    /// This is the mutable record for one sequence number, read and written only under the
    /// tracker's lock.
    /// </summary>
    private sealed class Work(int sequence, IReadOnlyList<string> inputFiles)
    {
        public int Sequence { get; } = sequence;
        public IReadOnlyList<string> InputFiles { get; } = inputFiles;
        public string State { get; set; } = "Queued";
        public TimeSpan? StartedAt { get; set; }
        public TimeSpan? StageStartedAt { get; set; }
        public TimeSpan? Duration { get; set; }
        public ConversionProgress? Conversion { get; set; }
    }
}

/// <summary>
/// This is an immutable per-item view. Elapsed is the item's final duration once set, otherwise the
/// live time since it started.
/// </summary>
public sealed record BatchProgressWorkSnapshot(
    int Sequence,
    IReadOnlyList<string> InputFiles,
    string State,
    ConversionProgress? Conversion,
    TimeSpan Elapsed);
