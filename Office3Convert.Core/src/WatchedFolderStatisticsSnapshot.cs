using System;
using System.Collections.Generic;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>
/// Status counts compare exact, case-sensitive strings, so a null or unrecognised status falls in
/// no total. Unknown durations count as zero in KnownDurationMs. Partial is also true when
/// UnlinkedReceipts is null, because null never equals zero.
/// </summary>
public sealed record WatchedFolderStatisticsSnapshot(
    string? ReceiptPath,
    string? IndexPath,
    IReadOnlyList<WatchedFolderExecutionTrace> Records,
    int? LatestSucceededReceipts,
    int? LatestFailedReceipts,
    int? UnlinkedReceipts,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// Returns the count of succeeded receipts.
    /// </summary>
    public int Succeeded => Records.Count(r => r.Status == "Succeeded");

    /// <summary>
    /// Returns the count of failed receipts.
    /// </summary>
    public int Failed => Records.Count(r => r.Status == "Failed");

    /// <summary>
    /// Returns the count of canceled receipts.
    /// </summary>
    public int Canceled => Records.Count(r => r.Status == "Canceled");

    /// <summary>
    /// Returns the count of skipped receipts.
    /// </summary>
    public int Skipped => Records.Count(r => r.Status == "Skipped");

    /// <summary>
    /// Returns the sum of known execution durations in milliseconds.
    /// </summary>
    public long KnownDurationMs => Records.Sum(r => r.DurationMs ?? 0L);

    /// <summary>
    /// True if any ledger inconsistencies or per-record issues were found.
    /// </summary>
    public bool Partial => Issues.Count > 0 || Records.Any(r => r.Issue is not null) || UnlinkedReceipts != 0;
}
