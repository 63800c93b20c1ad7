/*
 * Declares immutable records for a batch's resource state at one sampling moment: item counts by
 * outcome, elapsed time, throughput and per-process details.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public sealed record BatchResourceProcess(
    string Role,
    int? ProcessId,
    string Name,
    DateTime? StartedUtc,
    string State,
    long? WorkingSetBytes,
    long? PrivateBytes);

public sealed record BatchResourceSnapshot(
    DateTimeOffset SampledUtc,
    string SchedulingState,
    int RunningCount,
    int WaitingCount,
    int SuccessfulCount,
    int FailedCount,
    int SkippedCount,
    int CanceledCount,
    TimeSpan Elapsed,
    double? SuccessfulItemsPerMinute,
    IReadOnlyList<BatchResourceProcess> Processes,
    bool ScopeLimited);

/// <summary>
/// Record value equality compares all three fields, so two processes with the same id but different
/// start times are unequal.
/// </summary>
internal sealed record BatchResourceProcessIdentity(
    int ProcessId,
    string Name,
    DateTime StartedUtc);
