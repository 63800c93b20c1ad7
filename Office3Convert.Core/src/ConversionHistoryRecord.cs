using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>
/// One line of history.jsonl: the outcome of one batch and where its reports were written.
/// </summary>
public sealed class ConversionHistoryRecord
{
    public int SchemaVersion { get; init; }
    public Guid BatchId { get; init; }
    public DateTimeOffset Timestamp { get; init; }
    public ConversionOperation Operation { get; init; }
    public string Status { get; init; } = string.Empty;
    public int TotalCount { get; init; }
    public int SucceededCount { get; init; }
    public int FailedCount { get; init; }
    public int CanceledCount { get; init; }
    public int SkippedCount { get; init; }
    public long DurationMs { get; init; }
    public string OutputDirectory { get; init; } = string.Empty;
    public string? JsonLinesReport { get; init; }
    public string? CsvReport { get; init; }
    public string? MarkdownReport { get; init; }
    public bool UsedWorkerProcess { get; init; }
    /// <summary>
    /// The data folder whose history.jsonl received this record; null in records written before
    /// the field existed.
    /// </summary>
    public string? HistoryDataDirectory { get; init; }
    public IReadOnlyList<ConversionInputFingerprint>? ReportFingerprints { get; init; }
    public string ErrorSummary { get; init; } = string.Empty;
}

