/*
 * Immutable record of one batch run, where every field except BatchId may be null, and a non-null
 * Issue makes the statistics snapshot Partial.
 */
using System;

namespace Office3Convert.Core;

public sealed record WatchedFolderExecutionTrace(
    Guid BatchId,
    string? InputFile,
    string? SourceSha256,
    string? ReportPath,
    string? Status,
    long? DurationMs,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    string? Issue);
