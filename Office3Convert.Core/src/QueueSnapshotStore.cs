using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>
/// One queued input. OutputRelativeDirectory is relative to the task's output folder;
/// RequiresInputPassword records that the file needs a password, which itself is never saved.
/// </summary>
public sealed record QueueSnapshotItem(
    string Path,
    string? SourceRoot,
    string? RelativeInputPath,
    string OutputRelativeDirectory,
    bool RequiresInputPassword);

/// <summary>
/// The saved desktop queue: its task settings, its inputs in order, and the checkpoint of the
/// batch last started from it.
/// </summary>
public sealed record QueueSnapshot(
    ConversionTaskSpec? Task,
    IReadOnlyList<QueueSnapshotItem> Items,
    string? CheckpointPath = null)
{
    public int SchemaVersion { get; init; } = 1;
}

public static class QueueSnapshotStore
{
    private const long MaxBytes = 64L * 1024 * 1024;

    public static string DefaultPath => Path.Combine(Office3ConvertPaths.AppDataDirectory, "queue.json");

    /// <summary>
    /// Passwords are never written: a task that still carries one is refused.
    /// </summary>
    public static void Save(QueueSnapshot snapshot, string? path = null)
    {
        if (snapshot.Task is { } task && (task.InputPassword ?? task.OwnerPassword ?? task.UserPassword) is not null)
            throw new InvalidOperationException("A queue snapshot must not contain passwords.");
        var target = string.IsNullOrWhiteSpace(path) ? DefaultPath : path!;
        var directory = Path.GetDirectoryName(Path.GetFullPath(target));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        AtomicFile.WriteAllText(target, JsonSerializer.Serialize(snapshot, DesktopTaskImport.JsonOptions));
    }

    /// <summary>
    /// Returns null when no snapshot was saved at the path.
    /// </summary>
    public static QueueSnapshot? Load(string? path = null)
    {
        var target = string.IsNullOrWhiteSpace(path) ? DefaultPath : path!;
        if (!File.Exists(target)) return null;
        if (new FileInfo(target).Length > MaxBytes) throw new InvalidDataException("The queue snapshot exceeds 64 MiB.");
        var snapshot = JsonSerializer.Deserialize<QueueSnapshot>(File.ReadAllText(target), DesktopTaskImport.JsonOptions)
                       ?? throw new InvalidDataException("The queue snapshot is empty.");
        if (snapshot.SchemaVersion != 1 || snapshot.Items is null || snapshot.Items.Any(item => item is null || string.IsNullOrWhiteSpace(item.Path)))
            throw new InvalidDataException("The queue snapshot is not valid.");
        return snapshot;
    }
}
