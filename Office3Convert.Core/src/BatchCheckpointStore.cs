using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>
/// A checkpoint could not be read, leased or written. The batch stops rather than run items that
/// a later resume would not know about.
/// </summary>
public sealed class BatchCheckpointException : IOException
{
    public BatchCheckpointException(string message, Exception? innerException = null) : base(message, innerException) { }
}

/// <summary>
/// Item states in a checkpoint: Pending until started, Running while converting, then the
/// item's final status.
/// </summary>
public static class BatchCheckpointItemStatus
{
    public const string Pending = "Pending";
    public const string Running = "Running";
    public const string Succeeded = "Succeeded";
    public const string Failed = "Failed";
    public const string Canceled = "Canceled";
    public const string Skipped = "Skipped";
}

/// <summary>
/// One batch item as saved in a checkpoint: its inputs, its settings without passwords (only
/// whether each was present), and what its last run produced.
/// </summary>
public sealed class BatchCheckpointItem
{
    public int OriginalSequence { get; set; }
    public BatchConversionInput Input { get; set; } = null!;
    public ConversionTaskSpec TaskSpec { get; set; } = null!;
    public SecretPresenceOverride Presence { get; set; } = new(false, false, false);
    public string SettingsFingerprint { get; set; } = string.Empty;
    public string Status { get; set; } = BatchCheckpointItemStatus.Pending;
    public IReadOnlyList<ConversionInputFingerprint> InputFingerprints { get; set; } = [];
    public string? RequestFingerprint { get; set; }
    public IReadOnlyList<string> OutputFiles { get; set; } = [];
    public IReadOnlyList<PipelineStoredOutput> Outputs { get; set; } = [];
    public IReadOnlyList<OcrQualityMetrics> OcrQualityMetrics { get; set; } = [];
    public string? FailureCategory { get; set; }
    public string? ErrorMessage { get; set; }
    public int Attempts { get; set; }
}

public sealed class BatchCheckpoint
{
    public int SchemaVersion { get; set; } = 1;
    public Guid CheckpointId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// Pending before the first run, Running during one, then the last run's batch status.
    /// </summary>
    public string Status { get; set; } = BatchCheckpointItemStatus.Pending;
    public ConversionTaskSpec TaskSpec { get; set; } = null!;
    public bool UseWorker { get; set; }
    public int MaxConcurrency { get; set; } = 1;
    public bool StopOnError { get; set; }
    public int ConsecutiveFailureLimit { get; set; }
    public bool RetryFailed { get; set; }
    public int MaxRetryAttempts { get; set; }
    public List<Guid> BatchIds { get; set; } = [];
    public Guid? LastBatchId { get; set; }
    public List<BatchCheckpointItem> Items { get; set; } = [];
}

/// <summary>
/// Batch checkpoints are JSON files (batch-&lt;id&gt;.json) in the checkpoint folder. A run holds
/// the file's lease (a locked ".lease" file beside it) for as long as it writes the checkpoint.
/// </summary>
public sealed class BatchCheckpointStore
{
    private const long MaxBytes = 64L * 1024 * 1024;
    private readonly string _path;
    private readonly IReadOnlyList<int> _sequences;

    internal BatchCheckpointStore(string path, IReadOnlyList<int> sequences)
    {
        _path = path;
        _sequences = sequences;
    }

    public static string DefaultDirectory => Path.Combine(Office3ConvertPaths.AppDataDirectory, "checkpoints");

    internal static string FileName(Guid checkpointId) => "batch-" + checkpointId.ToString("N") + ".json";

    public static bool PathsEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        return string.Equals(
            PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);
    }

    public static IEnumerable<string> List(string directory) =>
        Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "batch-*.json").OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            : Enumerable.Empty<string>();

    /// <summary>
    /// Takes the lease of a checkpoint (batch or pipeline); dispose the stream to release it. A
    /// lease held elsewhere, or a folder that cannot be written, throws BatchCheckpointException.
    /// </summary>
    public static FileStream AcquireLease(string path)
    {
        var leasePath = Path.GetFullPath(path) + ".lease";
        try
        {
            return new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new BatchCheckpointException("The checkpoint is in use by another run or cannot be written: " + path, ex);
        }
    }

    /// <summary>
    /// Only looks: a checkpoint that never had a lease file is not leased.
    /// </summary>
    public static bool IsLeased(string path)
    {
        var leasePath = Path.GetFullPath(path) + ".lease";
        if (!File.Exists(leasePath)) return false;
        try
        {
            using var probe = new FileStream(leasePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    public static BatchCheckpoint Load(string path)
    {
        var full = Path.GetFullPath(path);
        if (new FileInfo(full).Length > MaxBytes) throw new InvalidDataException("The batch checkpoint exceeds 64 MiB.");
        var checkpoint = JsonSerializer.Deserialize<BatchCheckpoint>(File.ReadAllText(full), DesktopTaskImport.JsonOptions)
                         ?? throw new InvalidDataException("The batch checkpoint is empty.");
        if (checkpoint.SchemaVersion != 1 || checkpoint.CheckpointId == Guid.Empty || checkpoint.TaskSpec is null ||
            checkpoint.Items is null || checkpoint.BatchIds is null || string.IsNullOrWhiteSpace(checkpoint.Status) ||
            checkpoint.MaxConcurrency is < 1 or > 16 || checkpoint.ConsecutiveFailureLimit < 0 ||
            checkpoint.Items.Select((item, index) => item is not null && item.OriginalSequence == index + 1 && item.Input?.InputFiles is { Count: > 0 } &&
                                                     !string.IsNullOrWhiteSpace(item.Input.OutputDirectory) && item.TaskSpec is not null &&
                                                     item.Presence is not null && !string.IsNullOrWhiteSpace(item.Status) &&
                                                     item.InputFingerprints is not null && item.OutputFiles is not null && item.Outputs is not null &&
                                                     item.OcrQualityMetrics is not null).Any(valid => !valid))
            throw new InvalidDataException("The batch checkpoint structure is invalid: " + full);
        return checkpoint;
    }

    public static BatchRecoverySelection SelectForRecovery(string path, string? workerPath) => BatchRecoverySource.Load(path, workerPath);

    internal static void Save(string path, BatchCheckpoint checkpoint)
    {
        try
        {
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(checkpoint, DesktopTaskImport.JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new BatchCheckpointException("The batch checkpoint could not be written: " + path, ex);
        }
    }

    /// <summary>
    /// Leases the checkpoint for one run and records the run's batch id. The plan must list the
    /// run's items in the order of the selected checkpoint items.
    /// </summary>
    public BatchCheckpointSession OpenSession(Guid batchId, DateTimeOffset startedAt, bool usedWorkerProcess, ConversionPlan plan)
    {
        var lease = AcquireLease(_path);
        try
        {
            var checkpoint = Load(_path);
            if (plan.Items.Count != _sequences.Count || _sequences.Any(sequence => sequence < 1 || sequence > checkpoint.Items.Count) ||
                plan.Items.Where((item, index) => !item.InputFiles.SequenceEqual(checkpoint.Items[_sequences[index] - 1].Input.InputFiles, StringComparer.OrdinalIgnoreCase)).Any())
                throw new BatchCheckpointException("The batch no longer matches its checkpoint items.");
            checkpoint.BatchIds.Add(batchId);
            checkpoint.LastBatchId = batchId;
            checkpoint.Status = BatchCheckpointItemStatus.Running;
            checkpoint.UseWorker = usedWorkerProcess;
            checkpoint.UpdatedAt = startedAt;
            Save(_path, checkpoint);
            return new BatchCheckpointSession(_path, checkpoint, _sequences, lease);
        }
        catch (Exception ex)
        {
            lease.Dispose();
            if (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException && ex is not BatchCheckpointException)
                throw new BatchCheckpointException("The batch checkpoint could not be opened: " + ex.Message, ex);
            throw;
        }
    }
}

/// <summary>
/// Records one run's progress in its checkpoint, item by item, while holding the lease.
/// </summary>
public sealed class BatchCheckpointSession
{
    private readonly object _gate = new();
    private readonly string _path;
    private readonly BatchCheckpoint _checkpoint;
    private readonly IReadOnlyList<int> _sequences;
    private readonly FileStream _lease;

    internal BatchCheckpointSession(string path, BatchCheckpoint checkpoint, IReadOnlyList<int> sequences, FileStream lease)
    {
        _path = path;
        _checkpoint = checkpoint;
        _sequences = sequences;
        _lease = lease;
    }

    public Guid RequestId => _checkpoint.CheckpointId;

    public void ItemStarted(int sequence, ConversionRequest request) => Update(sequence, item =>
    {
        item.Status = BatchCheckpointItemStatus.Running;
        item.Presence = SecretPresenceOverride.Capture(request);
        item.Attempts++;
    });

    /// <summary>
    /// Outputs are fingerprinted only on success, so a resume can tell whether they changed.
    /// </summary>
    public void ItemCompleted(BatchConversionItemResult result) => Update(result.Sequence, item =>
    {
        var succeeded = result.Status == BatchCheckpointItemStatus.Succeeded;
        item.Status = result.Status;
        item.InputFingerprints = result.InputFingerprints.ToArray();
        item.RequestFingerprint = result.RequestFingerprint;
        item.OutputFiles = result.OutputFiles.ToArray();
        item.Outputs = succeeded
            ? result.OutputFiles.Select(path => new PipelineStoredOutput(Path.GetFullPath(path), ConversionOutputFingerprintFactory.Create(path))).ToArray()
            : [];
        item.OcrQualityMetrics = result.OcrQualityMetrics.ToArray();
        item.FailureCategory = result.Status == BatchCheckpointItemStatus.Failed ? FailureCategoryClassifier.ClassifyItem(result) : null;
        item.ErrorMessage = result.ErrorMessage;
    });

    public void Complete(string status)
    {
        try
        {
            lock (_gate)
            {
                _checkpoint.Status = status;
                _checkpoint.UpdatedAt = DateTimeOffset.Now;
                BatchCheckpointStore.Save(_path, _checkpoint);
            }
        }
        finally
        {
            _lease.Dispose();
        }
    }

    private void Update(int sequence, Action<BatchCheckpointItem> change)
    {
        if (sequence < 1 || sequence > _sequences.Count)
            throw new BatchCheckpointException("Batch item " + sequence + " is not part of this checkpoint run.");
        lock (_gate)
        {
            try
            {
                change(_checkpoint.Items[_sequences[sequence - 1] - 1]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && ex is not BatchCheckpointException)
            {
                throw new BatchCheckpointException("Batch item " + sequence + " could not be recorded: " + ex.Message, ex);
            }
            _checkpoint.UpdatedAt = DateTimeOffset.Now;
            BatchCheckpointStore.Save(_path, _checkpoint);
        }
    }
}

/// <summary>
/// Binds one run to a checkpoint: which checkpoint items it runs (by original sequence, in run
/// order) and the settings each was saved with.
/// </summary>
public sealed class BatchCheckpointRunOptions
{
    private static readonly SecretPresenceOverride NoSecrets = new(false, false, false);
    private readonly BatchCheckpoint _checkpoint;

    internal BatchCheckpointRunOptions(string path, BatchCheckpoint checkpoint, IReadOnlyList<int> sequences)
    {
        CheckpointPath = path;
        _checkpoint = checkpoint;
        Sequences = sequences;
        Store = new BatchCheckpointStore(path, sequences);
    }

    public string CheckpointPath { get; }

    public IReadOnlyList<int> Sequences { get; }

    public BatchCheckpointStore Store { get; }

    /// <summary>
    /// Saves a new checkpoint with every input pending. Passwords are not saved.
    /// </summary>
    public static BatchCheckpointRunOptions CreateNew(
        ConversionRequest request,
        IReadOnlyList<BatchConversionInput> inputs,
        string? checkpointDirectory = null,
        bool useWorkerProcess = false,
        int maxConcurrency = 1,
        bool stopOnError = false,
        int consecutiveFailureLimit = 0,
        bool retryFailed = false,
        int maxRetryAttempts = 0)
    {
        if (inputs.Count == 0) throw new InvalidOperationException("At least one batch input is required.");
        var now = DateTimeOffset.Now;
        var checkpoint = new BatchCheckpoint
        {
            CheckpointId = Guid.NewGuid(),
            CreatedAt = now,
            UpdatedAt = now,
            TaskSpec = ConversionTaskSpec.FromRequest(request, useWorkerProcess, maxConcurrency, stopOnError, consecutiveFailureLimit: consecutiveFailureLimit),
            UseWorker = useWorkerProcess,
            MaxConcurrency = maxConcurrency,
            StopOnError = stopOnError,
            ConsecutiveFailureLimit = consecutiveFailureLimit,
            RetryFailed = retryFailed,
            MaxRetryAttempts = maxRetryAttempts,
            Items = inputs.Select((input, index) =>
            {
                var itemRequest = BatchConversionRunner.CopyForInputFiles(request, input.InputFiles, input.OutputDirectory);
                var spec = ConversionTaskSpec.FromRequest(itemRequest, useWorkerProcess, maxConcurrency);
                return new BatchCheckpointItem
                {
                    OriginalSequence = index + 1,
                    Input = input with { InputFiles = input.InputFiles.ToArray(), Discovery = null },
                    TaskSpec = spec,
                    Presence = SecretPresenceOverride.Capture(itemRequest),
                    SettingsFingerprint = SettingsFingerprint(spec, input)
                };
            }).ToList()
        };
        var directory = Path.GetFullPath(checkpointDirectory ?? BatchCheckpointStore.DefaultDirectory);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, BatchCheckpointStore.FileName(checkpoint.CheckpointId));
        BatchCheckpointStore.Save(path, checkpoint);
        return new BatchCheckpointRunOptions(path, checkpoint, Enumerable.Range(1, inputs.Count).ToArray());
    }

    /// <summary>
    /// Returns the request for the run's item at index after checking that the input is the
    /// checkpoint item's and that the settings (passwords aside) are the ones it was saved with.
    /// </summary>
    public ConversionRequest ResolveRequest(int index, ConversionRequest request, BatchConversionInput input)
    {
        if (index < 0 || index >= Sequences.Count)
            throw new BatchCheckpointException("The batch has more items than the checkpoint run.");
        var item = _checkpoint.Items[Sequences[index] - 1];
        if (!item.Input.InputFiles.SequenceEqual(input.InputFiles, StringComparer.OrdinalIgnoreCase) ||
            !BatchCheckpointStore.PathsEqual(item.Input.OutputDirectory, input.OutputDirectory))
            throw new BatchCheckpointException("Batch item " + (index + 1) + " does not match checkpoint item " + item.OriginalSequence + ".");
        var current = ConversionTaskSpec.FromRequest(BatchConversionRunner.CopyForInputFiles(request, input.InputFiles, input.OutputDirectory), false, 1);
        if (SettingsFingerprint(current, input) != item.SettingsFingerprint)
            throw new BatchCheckpointException("The settings differ from those saved with checkpoint item " + item.OriginalSequence + ".");
        return request;
    }

    /// <summary>
    /// Both sides go through the saved-task form, so values it normalizes (blank text, relative
    /// folders) compare equal.
    /// </summary>
    private static string SettingsFingerprint(ConversionTaskSpec spec, BatchConversionInput input) =>
        ConversionRequestFingerprint.Compute(spec.ToRequest(input.InputFiles, input.OutputDirectory), NoSecrets);
}

/// <summary>
/// A checkpoint item as seen by a resume. Request is the item's saved request without passwords.
/// </summary>
public sealed record BatchRecoveryItem(
    int OriginalSequence,
    BatchConversionInput Input,
    string Status,
    SecretPresenceOverride Presence,
    IReadOnlyList<string> OutputFiles,
    IReadOnlyList<OcrQualityMetrics> OcrQualityMetrics,
    string? FailureCategory,
    string? ErrorMessage,
    ConversionRequest Request)
{
    public string Path => Input.InputFiles[0];
}

/// <summary>
/// What a checkpoint still has to run. An item is completed only when it succeeded and its inputs
/// and outputs still match their fingerprints; every other item is pending.
/// </summary>
public sealed class BatchRecoverySelection
{
    internal BatchRecoverySelection(string path, BatchCheckpoint checkpoint, IReadOnlyList<BatchRecoveryItem> items, IReadOnlyCollection<int> completed, string? busyReason)
    {
        CheckpointPath = path;
        Checkpoint = checkpoint;
        AllItems = items;
        CompletedItems = items.Where(item => completed.Contains(item.OriginalSequence)).ToArray();
        PendingItems = items.Where(item => !completed.Contains(item.OriginalSequence)).ToArray();
        BusyReason = busyReason;
        PendingRequest = checkpoint.TaskSpec.ToRequest(PendingItems.SelectMany(item => item.Input.InputFiles).ToArray());
    }

    public string CheckpointPath { get; }
    public BatchCheckpoint Checkpoint { get; }
    public IReadOnlyList<BatchRecoveryItem> AllItems { get; }
    public IReadOnlyList<BatchRecoveryItem> CompletedItems { get; }
    public IReadOnlyList<BatchRecoveryItem> PendingItems { get; }
    /// <summary>
    /// The saved batch request over the pending inputs, without passwords.
    /// </summary>
    public ConversionRequest PendingRequest { get; }
    public string? BusyReason { get; }
    public bool IsBusy => BusyReason is not null;
    public bool UseWorker => Checkpoint.UseWorker;
    public int MaxConcurrency => Checkpoint.MaxConcurrency;
    public bool StopOnError => Checkpoint.StopOnError;
    public int ConsecutiveFailureLimit => Checkpoint.ConsecutiveFailureLimit;

    /// <summary>
    /// Runs the chosen pending items again, in their original order.
    /// </summary>
    public BatchCheckpointRunOptions CreateRunOptions(IReadOnlyList<int> originalSequences)
    {
        if (IsBusy) throw new BatchCheckpointException(BusyReason!);
        var selected = originalSequences.Distinct().OrderBy(sequence => sequence).ToArray();
        if (selected.Length == 0 || selected.Any(sequence => PendingItems.All(item => item.OriginalSequence != sequence)))
            throw new InvalidOperationException("Only pending checkpoint items can be run again.");
        return new BatchCheckpointRunOptions(CheckpointPath, Checkpoint, selected);
    }

    public BatchFailureRetryItem BuildFailureRetryItem(BatchRecoveryItem item) =>
        new(item.OriginalSequence, BatchFailureRetryFilter.Category(item.FailureCategory, item.ErrorMessage), item.Input);
}

public static class BatchRecoverySource
{
    /// <summary>
    /// Reads a checkpoint for resuming. It is busy while another run holds it, while one of its
    /// output folders has an unfinished output transaction, or, for a worker batch, while a
    /// worker process is still running.
    /// </summary>
    public static BatchRecoverySelection Load(string path, string? workerPath)
    {
        var full = Path.GetFullPath(path);
        var checkpoint = BatchCheckpointStore.Load(full);
        var items = checkpoint.Items.Select(item => new BatchRecoveryItem(
            item.OriginalSequence, item.Input, item.Status, item.Presence, item.OutputFiles, item.OcrQualityMetrics,
            item.FailureCategory, item.ErrorMessage, item.TaskSpec.ToRequest(item.Input.InputFiles, item.Input.OutputDirectory))).ToArray();
        var completed = checkpoint.Items.Where(IsVerifiedComplete).Select(item => item.OriginalSequence).ToHashSet();
        var busy = BatchCheckpointStore.IsLeased(full)
            ? "The batch is still running."
            : GetTransactionBusyReason(checkpoint.Items.Select(item => item.Input.OutputDirectory))
              ?? (checkpoint.UseWorker && WorkerRunning(workerPath) ? "A worker process is still running." : null);
        return new BatchRecoverySelection(full, checkpoint, items, completed, busy);
    }

    /// <summary>
    /// Returns why the output folders are not safe to write into yet, or null when none of them
    /// holds an unfinished output transaction.
    /// </summary>
    public static string? GetTransactionBusyReason(IEnumerable<string> outputDirectories)
    {
        foreach (var directory in outputDirectories.Where(path => !string.IsNullOrWhiteSpace(path)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(directory)) continue;
            var inspection = ConversionTransactionRecovery.Inspect(directory);
            if (inspection.Transactions.Count > 0)
                return "An output folder has an unfinished output transaction; recover it first: " + directory;
        }
        return null;
    }

    private static bool IsVerifiedComplete(BatchCheckpointItem item)
    {
        if (item.Status != BatchCheckpointItemStatus.Succeeded || item.Outputs.Count == 0 ||
            item.InputFingerprints.Count != item.Input.InputFiles.Count)
            return false;
        try
        {
            return item.InputFingerprints.All(fingerprint => fingerprint.MatchesCurrent()) &&
                   item.Outputs.All(output => ConversionOutputFingerprintFactory.Matches(output.Path, output.Fingerprint));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool WorkerRunning(string? workerPath)
    {
        if (string.IsNullOrWhiteSpace(workerPath)) return false;
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(workerPath));
        try { return processes.Length > 0; }
        finally { foreach (var process in processes) process.Dispose(); }
    }
}
