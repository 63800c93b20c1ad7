/*
 * Builds the task center's view of past conversions from three on-disk sources: the conversion
 * history (one JSON record per line), the batch checkpoint files and the program logs (JSON
 * lines). QueryTasks reads every history record and every checkpoint, links each batch id to the
 * checkpoint that ran it, and adds a checkpoint-only entry for any checkpoint none of whose batch
 * ids appears in the history. It then filters, sorts newest first and pages the result.
 * ReadDetails loads the entry's checkpoint and report rows. CreateRecoverySnapshot turns a
 * checkpoint into a queue snapshot that the desktop queue can reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>
/// Filters for QueryTasks; a null or empty field does not filter. Page treats a negative Offset as
/// 0 and a Limit below 1 as 1.
/// </summary>
public sealed record TaskCenterQuery
{
    /// <summary>
    /// Matched as a case-insensitive substring of the batch id, operation name, output directory,
    /// error summary or checkpoint path.
    /// </summary>
    public string? Text { get; init; }
    public ConversionOperation? Operation { get; init; }
    /// <summary>
    /// Compared with the whole status, ignoring case, not as a substring.
    /// </summary>
    public string? Status { get; init; }
    public DateTimeOffset? FromUtc { get; init; }
    /// <summary>
    /// FromUtc is inclusive and ToUtcExclusive is exclusive, so an entry stamped exactly at
    /// ToUtcExclusive is left out.
    /// </summary>
    public DateTimeOffset? ToUtcExclusive { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; } = 100;
}

/// <summary>
/// Filters for QueryLogs: Level must match whole, Module and Event match as substrings, and Text
/// searches the message and the raw data JSON, all ignoring case.
/// </summary>
public sealed record TaskCenterLogQuery
{
    public string? Text { get; init; }
    public string? Level { get; init; }
    public string? Module { get; init; }
    public string? Event { get; init; }
    public Guid? BatchId { get; init; }
    public DateTimeOffset? FromUtc { get; init; }
    public DateTimeOffset? ToUtcExclusive { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; } = 100;
}

/// <summary>A file or record that could not be read; the rest of the result still stands.</summary>
public sealed record TaskCenterIssue(string Source, string Message);

/// <summary>
/// One page of a query. SkippedRecordCount counts lines that were not valid records.
/// </summary>
public sealed record TaskCenterPage<T>(IReadOnlyList<T> Items, int TotalCount, int SkippedRecordCount, IReadOnlyList<TaskCenterIssue> Issues);

/// <summary>
/// One batch from the history, or a checkpoint with no history record (IsCheckpointOnly).
/// CheckpointPath names the checkpoint holding its saved settings, when one exists.
/// </summary>
public sealed record TaskCenterEntry
{
    /// <summary>
    /// A history entry always has a non-empty id, because such records are dropped while reading; a
    /// checkpoint-only entry takes the checkpoint's last batch id.
    /// </summary>
    public Guid? BatchId { get; init; }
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
    public string? ErrorSummary { get; init; }
    public string? JsonLinesReport { get; init; }
    public string? CsvReport { get; init; }
    public string? MarkdownReport { get; init; }
    /// <summary>
    /// Set for a history entry only when some loaded checkpoint lists its batch id.
    /// </summary>
    public string? CheckpointPath { get; init; }
    public bool IsCheckpointOnly { get; init; }
}

/// <summary>
/// LineNumber is the 1-based line in SourceFile, counting blank lines, so it points at the real
/// line in the file.
/// </summary>
public sealed record TaskCenterLogEntry(
    DateTimeOffset Timestamp,
    string Level,
    string Module,
    string Event,
    string Message,
    Guid? BatchId,
    string? RunId,
    string DataJson,
    int LineNumber,
    string SourceFile);

/// <summary>
/// Rows from a report leave OriginalSequence and SecretPresence null. Rows from a checkpoint use
/// OriginalSequence for both sequence fields and have a DurationMs of 0.
/// </summary>
public sealed record TaskCenterItemDetails(
    int Sequence,
    int? OriginalSequence,
    string Status,
    IReadOnlyList<string> InputFiles,
    IReadOnlyList<string> OutputFiles,
    string OutputDirectory,
    long DurationMs,
    string? ErrorCategory,
    string? ErrorMessage,
    string? DiagnosticPackagePath,
    SecretPresenceOverride? SecretPresence);

/// <summary>
/// Items are the entry's own report rows (the checkpoint's items for a checkpoint-only entry);
/// CurrentCheckpointItems is the latest state of the same checkpoint.
/// </summary>
public sealed record TaskCenterDetails(
    TaskCenterEntry Entry,
    IReadOnlyList<TaskCenterItemDetails> Items,
    IReadOnlyList<TaskCenterItemDetails> CurrentCheckpointItems,
    ConversionTaskSpec? SavedTask,
    IReadOnlyList<TaskCenterIssue> Issues);

/// <summary>
/// Reads the conversion history, the batch checkpoints and the program logs for the task center.
/// Unreadable lines are counted and unreadable files reported as issues, never thrown.
/// </summary>
public static class TaskCenterDataSource
{
    /// <summary>
    /// Reads camelCase names without regard to case and takes enum values as their names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Problems never abort the query: a bad history line is counted as skipped, and an unreadable
    /// file or checkpoint is added to Issues.
    /// </summary>
    public static TaskCenterPage<TaskCenterEntry> QueryTasks(TaskCenterQuery query, string? historyPath, string? checkpointDirectory, CancellationToken cancellationToken)
    {
        var issues = new List<TaskCenterIssue>();
        var skipped = 0;
        var history = new List<ConversionHistoryRecord>();
        // A blank path falls back to the default history file. A missing file simply yields no
        // history records.
        var path = string.IsNullOrWhiteSpace(historyPath) ? ConversionHistoryStore.DefaultPath : historyPath!;
        if (File.Exists(path))
        {
            try
            {
                // Lines are streamed. An I/O error partway through keeps the records already read
                // and adds one issue for the file.
                foreach (var line in File.ReadLines(path))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        // A line that deserializes to null or carries an empty batch id is counted
                        // as skipped rather than reported as an issue.
                        if (JsonSerializer.Deserialize<ConversionHistoryRecord>(line, Json) is { BatchId: var id } record && id != Guid.Empty) history.Add(record);
                        else skipped++;
                    }
                    catch (JsonException) { skipped++; }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { issues.Add(new(path, ex.Message)); }
        }

        // Each batch id maps to the checkpoint that ran it, so its saved settings can be reopened.
        var checkpoints = new List<(string Path, BatchCheckpoint Checkpoint)>();
        // A checkpoint that fails to load is reported as an issue and left out, so none of its
        // batch ids gets a CheckpointPath.
        foreach (var checkpointPath in BatchCheckpointStore.List(string.IsNullOrWhiteSpace(checkpointDirectory) ? BatchCheckpointStore.DefaultDirectory : checkpointDirectory!))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { checkpoints.Add((checkpointPath, BatchCheckpointStore.Load(checkpointPath))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { issues.Add(new(checkpointPath, ex.Message)); }
        }
        // When two checkpoints list the same batch id, the one listed later replaces the earlier
        // mapping.
        var checkpointByBatch = new Dictionary<Guid, string>();
        foreach (var (checkpointPath, checkpoint) in checkpoints)
            foreach (var id in checkpoint.BatchIds) checkpointByBatch[id] = checkpointPath;
        // Used to find checkpoints that have no history record. A checkpoint with an empty
        // BatchIds list always becomes a checkpoint-only entry.
        var recorded = history.Select(record => record.BatchId).ToHashSet();

        var entries = history.Select(record => new TaskCenterEntry
        {
            BatchId = record.BatchId,
            Timestamp = record.Timestamp,
            Operation = record.Operation,
            Status = record.Status,
            TotalCount = record.TotalCount,
            SucceededCount = record.SucceededCount,
            FailedCount = record.FailedCount,
            CanceledCount = record.CanceledCount,
            SkippedCount = record.SkippedCount,
            DurationMs = record.DurationMs,
            OutputDirectory = record.OutputDirectory,
            ErrorSummary = record.ErrorSummary,
            JsonLinesReport = record.JsonLinesReport,
            CsvReport = record.CsvReport,
            MarkdownReport = record.MarkdownReport,
            CheckpointPath = checkpointByBatch.TryGetValue(record.BatchId, out var checkpointPath) ? checkpointPath : null
        }).Concat(checkpoints
            .Where(item => !item.Checkpoint.BatchIds.Any(recorded.Contains))
            .Select(item => CheckpointEntry(item.Path, item.Checkpoint)));

        // TotalCount is the number of matches before paging. For example, with 250 matches, Offset
        // 200 and Limit 100, the page holds 50 items and TotalCount is 250.
        var matching = entries.Where(entry => Matches(entry, query)).OrderByDescending(entry => entry.Timestamp).ToArray();
        return new(Page(matching, query.Offset, query.Limit), matching.Length, skipped, issues);
    }

    /// <summary>
    /// Report rows come from the entry's JSON-lines report, while CurrentCheckpointItems reflect
    /// the checkpoint file as it is now. A checkpoint that fails to load leaves both the checkpoint
    /// items and SavedTask empty and adds an issue.
    /// </summary>
    public static TaskCenterDetails ReadDetails(TaskCenterEntry entry, CancellationToken cancellationToken)
    {
        var issues = new List<TaskCenterIssue>();
        BatchCheckpoint? checkpoint = null;
        if (entry.CheckpointPath is not null)
        {
            try { checkpoint = BatchCheckpointStore.Load(entry.CheckpointPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { issues.Add(new(entry.CheckpointPath, ex.Message)); }
        }
        // Checked after the checkpoint load, which itself cannot be interrupted.
        cancellationToken.ThrowIfCancellationRequested();
        var checkpointItems = checkpoint?.Items.Select(item => new TaskCenterItemDetails(
            item.OriginalSequence, item.OriginalSequence, item.Status, item.Input.InputFiles, item.OutputFiles,
            item.Input.OutputDirectory, 0, item.FailureCategory, item.ErrorMessage, null, item.Presence)).ToArray()
            ?? Array.Empty<TaskCenterItemDetails>();
        // A checkpoint-only entry has no report, so its own items are the checkpoint's items.
        IReadOnlyList<TaskCenterItemDetails> items = entry.IsCheckpointOnly ? checkpointItems : ReadReport(entry.JsonLinesReport, issues, cancellationToken);
        return new(entry, items, checkpointItems, checkpoint?.TaskSpec, issues);
    }

    /// <summary>
    /// Only *.jsonl files directly inside the folder are read. A missing folder gives an empty page
    /// with no issue.
    /// </summary>
    public static TaskCenterPage<TaskCenterLogEntry> QueryLogs(TaskCenterLogQuery query, string? logsDirectory, CancellationToken cancellationToken)
    {
        var directory = string.IsNullOrWhiteSpace(logsDirectory) ? Office3ConvertPaths.LogsDirectory : logsDirectory!;
        var issues = new List<TaskCenterIssue>();
        var skipped = 0;
        var entries = new List<TaskCenterLogEntry>();
        var files = Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*.jsonl").ToArray() : Array.Empty<string>();
        foreach (var file in files)
        {
            try
            {
                // Counts every line, including blank ones, so LineNumber matches the position in
                // the file.
                var number = 0;
                foreach (var line in File.ReadLines(file))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    number++;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Lines ParseLog rejects are counted as skipped, not reported as issues.
                    if (ParseLog(line, number, file) is { } entry) entries.Add(entry);
                    else skipped++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { issues.Add(new(file, ex.Message)); }
        }
        var matching = entries.Where(entry => Matches(entry, query)).OrderByDescending(entry => entry.Timestamp).ToArray();
        return new(Page(matching, query.Offset, query.Limit), matching.Length, skipped, issues);
    }

    /// <summary>
    /// The queue a checkpoint ran, as a queue snapshot: its saved settings without passwords, its
    /// inputs in order with their output subfolders, and the checkpoint itself. A checkpoint still
    /// held by a run is refused.
    /// </summary>
    public static QueueSnapshot CreateRecoverySnapshot(string checkpointPath, string? workerPath, CancellationToken cancellationToken)
    {
        // A checkpoint still held by a running batch is refused with the busy reason as the
        // message.
        var recovery = BatchRecoverySource.Load(checkpointPath, workerPath);
        if (recovery.IsBusy) throw new InvalidOperationException(recovery.BusyReason);
        cancellationToken.ThrowIfCancellationRequested();
        var task = recovery.Checkpoint.TaskSpec;
        var output = task.ToRequest().OutputDirectory;
        // Gives one snapshot item per input file, ordered by the checkpoint item's
        // OriginalSequence and then by file order. A missing or shorter RelativeInputPaths list
        // gives null. The output folder is stored relative to the task's: with C:\out as the task
        // folder and C:\out\a\b as the item's, the result is a\b. An equal or blank task folder
        // gives an empty string. Only the fact that a password was needed is copied.
        var items = recovery.Checkpoint.Items.OrderBy(item => item.OriginalSequence).SelectMany(item => item.Input.InputFiles.Select((input, index) =>
            new QueueSnapshotItem(
                input,
                item.Input.SourceRoot,
                item.Input.RelativeInputPaths is { } relative && index < relative.Count ? relative[index] : null,
                string.IsNullOrWhiteSpace(output) || BatchCheckpointStore.PathsEqual(output, item.Input.OutputDirectory) ? string.Empty : Path.GetRelativePath(output, item.Input.OutputDirectory),
                item.Presence.HasInputPassword))).ToArray();
        // The full path lets the reloaded queue point back at this same checkpoint wherever the
        // caller's working folder is.
        return new QueueSnapshot(task, items, Path.GetFullPath(checkpointPath));
    }

    /// <summary>
    /// Counts come from the checkpoint items' statuses. DurationMs and the report paths stay unset
    /// because a checkpoint has no history record.
    /// </summary>
    private static TaskCenterEntry CheckpointEntry(string path, BatchCheckpoint checkpoint) => new()
    {
        BatchId = checkpoint.LastBatchId,
        Timestamp = checkpoint.UpdatedAt,
        Operation = checkpoint.TaskSpec.ToRequest().Operation,
        Status = checkpoint.Status,
        TotalCount = checkpoint.Items.Count,
        SucceededCount = checkpoint.Items.Count(item => item.Status == BatchCheckpointItemStatus.Succeeded),
        FailedCount = checkpoint.Items.Count(item => item.Status == BatchCheckpointItemStatus.Failed),
        CanceledCount = checkpoint.Items.Count(item => item.Status == BatchCheckpointItemStatus.Canceled),
        SkippedCount = checkpoint.Items.Count(item => item.Status == BatchCheckpointItemStatus.Skipped),
        OutputDirectory = checkpoint.TaskSpec.ToRequest().OutputDirectory,
        CheckpointPath = path,
        IsCheckpointOnly = true
    };

    /// <summary>
    /// An entry with a null error summary or checkpoint path is simply not searched on that field.
    /// </summary>
    private static bool Matches(TaskCenterEntry entry, TaskCenterQuery query) =>
        (query.Operation is null || entry.Operation == query.Operation)
        && (string.IsNullOrEmpty(query.Status) || string.Equals(entry.Status, query.Status, StringComparison.OrdinalIgnoreCase))
        && (query.FromUtc is null || entry.Timestamp >= query.FromUtc)
        && (query.ToUtcExclusive is null || entry.Timestamp < query.ToUtcExclusive)
        && (string.IsNullOrEmpty(query.Text) || new[] { entry.BatchId?.ToString(), entry.Operation.ToString(), entry.OutputDirectory, entry.ErrorSummary, entry.CheckpointPath }
            .Any(value => value?.Contains(query.Text, StringComparison.OrdinalIgnoreCase) == true));

    private static bool Matches(TaskCenterLogEntry entry, TaskCenterLogQuery query) =>
        (string.IsNullOrEmpty(query.Level) || string.Equals(entry.Level, query.Level, StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrEmpty(query.Module) || entry.Module.Contains(query.Module, StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrEmpty(query.Event) || entry.Event.Contains(query.Event, StringComparison.OrdinalIgnoreCase))
        && (query.BatchId is null || entry.BatchId == query.BatchId)
        && (query.FromUtc is null || entry.Timestamp >= query.FromUtc)
        && (query.ToUtcExclusive is null || entry.Timestamp < query.ToUtcExclusive)
        && (string.IsNullOrEmpty(query.Text) || entry.Message.Contains(query.Text, StringComparison.OrdinalIgnoreCase)
            || entry.DataJson.Contains(query.Text, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Offset -5 with Limit 0 becomes skip 0 and take 1, so a page holds at least one item whenever
    /// there are matches.
    /// </summary>
    private static IReadOnlyList<T> Page<T>(IReadOnlyList<T> items, int offset, int limit) =>
        items.Skip(Math.Max(0, offset)).Take(Math.Max(1, limit)).ToArray();

    /// <summary>
    /// A program-log line: timestamp, level, source (the module), event and data. The message is
    /// the data's "message" field, else the event name; a batch id is read from "batchId".
    /// </summary>
    private static TaskCenterLogEntry? ParseLog(string line, int number, string file)
    {
        // Returns null for a line that is not a JSON object with a parsable timestamp, or for
        // malformed JSON, so the caller counts it as skipped.
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("timestamp", out var timestamp)
                || !DateTimeOffset.TryParse(timestamp.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time))
                return null;
            // A missing or non-string top-level field reads as an empty string.
            string Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;
            // When "data" is absent, the default element has the Undefined kind, and DataText then
            // finds nothing.
            var data = root.TryGetProperty("data", out var dataValue) ? dataValue : default;
            // A string value is returned unwrapped, while any other value comes back as raw JSON
            // text; for example, the number 42 becomes "42".
            string? DataText(string name) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var value)
                ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()
                : null;
            var eventName = Text("event");
            return new TaskCenterLogEntry(
                time,
                Text("level"),
                Text("source"),
                eventName,
                DataText("message") ?? eventName,
                Guid.TryParse(DataText("batchId"), out var batch) ? batch : null,
                root.TryGetProperty("runId", out var run) && run.ValueKind == JsonValueKind.String ? run.GetString() : null,
                data.ValueKind == JsonValueKind.Undefined ? "{}" : data.GetRawText(),
                number,
                file);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The shape of one report line. Fields missing from a line keep these defaults, and extra
    /// properties are ignored.
    /// </summary>
    private sealed class ReportRow
    {
        public int Sequence { get; set; }
        public string Status { get; set; } = string.Empty;
        public List<string> InputFiles { get; set; } = [];
        public List<string> OutputFiles { get; set; } = [];
        public string OutputDirectory { get; set; } = string.Empty;
        public long DurationMs { get; set; }
        public string? ErrorCategory { get; set; }
        public string? ErrorMessage { get; set; }
        public string? DiagnosticPackagePath { get; set; }
    }

    /// <summary>
    /// A blank path gives no rows and no issue, but a path whose file is gone is reported. Unlike
    /// history lines, a bad report line is added as an issue rather than counted.
    /// </summary>
    private static IReadOnlyList<TaskCenterItemDetails> ReadReport(string? path, List<TaskCenterIssue> issues, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path)) return Array.Empty<TaskCenterItemDetails>();
        if (!File.Exists(path))
        {
            issues.Add(new(path!, "The batch report no longer exists."));
            return Array.Empty<TaskCenterItemDetails>();
        }
        var items = new List<TaskCenterItemDetails>();
        try
        {
            foreach (var line in File.ReadLines(path!))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    // A line holding the JSON null literal is skipped without an issue.
                    if (JsonSerializer.Deserialize<ReportRow>(line, Json) is not { } row) continue;
                    items.Add(new(row.Sequence, null, row.Status, row.InputFiles, row.OutputFiles, row.OutputDirectory, row.DurationMs,
                        row.ErrorCategory, row.ErrorMessage, row.DiagnosticPackagePath, null));
                }
                catch (JsonException ex) { issues.Add(new(path!, ex.Message)); }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { issues.Add(new(path!, ex.Message)); }
        // Rows are put into sequence order whatever their order in the file.
        return items.OrderBy(item => item.Sequence).ToArray();
    }
}
