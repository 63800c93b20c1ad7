/*
 * Turns a batch progress snapshot into a resource snapshot: a state label, per-status item counts,
 * a successes-per-minute rate and one memory sample of the current process. Capture is the only
 * method that reads data. Dispose only sets a flag under the lock, and every later Capture throws.
 * EffectiveConcurrency is independent of both and clamps a requested degree of parallelism.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>
/// Samples the batch's progress counts and this program's own memory for the resource panel, and
/// caps the batch concurrency at the machine's processor count.
/// </summary>
public sealed class BatchResourceMonitor : IDisposable
{
    /// <summary>
    /// The lock covers only the disposed flag; counting and process sampling run outside it.
    /// </summary>
    private readonly object _gate = new();
    private bool _disposed;

    /// <summary>
    /// More parallel items than logical processors only slow each other down.
    /// </summary>
    public int EffectiveConcurrency(int requested) => Math.Max(1, Math.Min(requested, Environment.ProcessorCount));

    public BatchResourceSnapshot Capture(BatchProgressSnapshot progress)
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(BatchResourceMonitor));
        }
        // The checks run in this order, so a finished batch reads "Finished" even if a cancel was
        // also requested. "Waiting" is left only when no flag holds and nothing is running.
        var state = progress.Finished ? "Finished"
            : progress.CancelRequested ? "CancelRequested"
            : progress.FailureLimitReached ? "FailureLimitReached"
            : progress.StopRequested ? "StopRequested"
            : progress.SchedulingPaused ? "Paused"
            : progress.RunningCount > 0 ? "Running"
            : "Waiting";
        // Items are counted by comparing their State string to the enum member's name, so a state
        // spelled any other way falls into none of the four counts.
        int Count(string status) => progress.Items.Count(item => item.State == status);
        var succeeded = Count(nameof(BatchItemStatus.Succeeded));
        // Example: 30 succeeded in 2.5 minutes gives 12 per minute. No successes or zero elapsed
        // time gives null instead of a division.
        double? perMinute = succeeded > 0 && progress.Elapsed > TimeSpan.Zero ? succeeded / progress.Elapsed.TotalMinutes : null;
        return new BatchResourceSnapshot(
            DateTimeOffset.UtcNow,
            state,
            progress.RunningCount,
            progress.QueuedCount,
            succeeded,
            Count(nameof(BatchItemStatus.Failed)),
            Count(nameof(BatchItemStatus.Skipped)),
            Count(nameof(BatchItemStatus.Canceled)),
            progress.Elapsed,
            perMinute,
            [SampleHost()],
            false);
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
    }

    private static BatchResourceProcess SampleHost()
    {
        using var process = Process.GetCurrentProcess();
        try
        {
            process.Refresh();
            return new BatchResourceProcess("Host", process.Id, process.ProcessName, process.StartTime.ToUniversalTime(), "Observed",
                process.WorkingSet64, process.PrivateMemorySize64);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            // A sample whose start time or memory cannot be read still carries the process id and
            // name, but is marked "Unavailable" with null times and sizes.
            return new BatchResourceProcess("Host", process.Id, process.ProcessName, null, "Unavailable", null, null);
        }
    }
}
