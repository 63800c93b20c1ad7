using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>
/// The previewed history cleanup: every batch record with its status and reports. Issues lists
/// lines and checkpoints that were kept; Partial means more records existed than were previewed.
/// </summary>
public sealed record HistoryCleanupPlan(
    int SchemaVersion,
    string DataDirectory,
    string CheckpointDirectory,
    DateTimeOffset Before,
    ConversionInputFingerprint? HistoryFingerprint,
    IReadOnlyList<HistoryCleanupBatch> Batches,
    IReadOnlyList<string> Issues,
    bool Partial);

/// <summary>
/// Status is Eligible, NotBeforeDate, ProtectedActive, ProtectedDuplicateBatch or
/// ProtectedUnverifiedCheckpointScope.
/// </summary>
public sealed record HistoryCleanupBatch(
    Guid BatchId,
    int LineIndex,
    DateTimeOffset Timestamp,
    string Status,
    IReadOnlyList<HistoryCleanupReport> Reports,
    IReadOnlyList<string> Checkpoints);

public sealed record HistoryCleanupReport(
    string Path,
    string Root,
    string Status,
    ConversionInputFingerprint? Fingerprint);

public sealed record HistoryCleanupResult(
    string Status,
    int RemovedRecords,
    int RemovedReports,
    string BackupManifestPath);

public sealed record HistoryRestorePlan(
    string ManifestPath,
    ConversionInputFingerprint ManifestFingerprint,
    string DataDirectory,
    int Records,
    int Reports);

/// <summary>
/// cleanup.json in a cleanup backup folder. State is Started until the cleanup ends as Completed,
/// RolledBack or RollbackIncomplete, and becomes Restored after a restore.
/// </summary>
internal sealed class HistoryCleanupBackup
{
    public int SchemaVersion { get; set; } = 1;
    public string DataDirectory { get; set; } = string.Empty;
    public string HistoryPath { get; set; } = string.Empty;
    public string HistoryBeforeSha256 { get; set; } = string.Empty;
    public string HistoryAfterSha256 { get; set; } = string.Empty;
    public IReadOnlyList<Guid> RemovedBatchIds { get; set; } = [];
    public IReadOnlyList<HistoryCleanupBackupReport> Reports { get; set; } = [];
    public string State { get; set; } = "Started";
}

internal sealed record HistoryCleanupBackupReport(
    string Path,
    string Root,
    ConversionInputFingerprint Fingerprint,
    string BackupName);
