/*
 * Keeps a journal that lets an interrupted output transaction be found and undone after a crash.
 * Initialize writes manifest.json in the Staging phase, Save rewrites the whole journal at each
 * later phase, and WriteReservation claims a final path with a marker that can only be created
 * once. Inspect lists up to 1000 entries under the output folder's .o3tx directory, giving each
 * one the state NeedsReview, Active or Recoverable. RecoverSelected passes each chosen id through
 * the same InspectOne check again and only then calls Recover, which rolls back or discards
 * according to the journaled phase, deletes the markers this transaction still owns, and removes
 * its folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>
/// Staging: converter output is still being written. Prepared: every path the commit may touch is
/// journaled. Committing: backups and moves are under way. Committed: outputs are published and
/// only cleanup remains.
/// </summary>
public enum ConversionTransactionPhase
{
    Staging,
    Prepared,
    Committing,
    Committed
}

public sealed class ConversionTransactionManifestItem
{
    public string StagedPath { get; set; } = string.Empty;
    public string FinalPath { get; set; } = string.Empty;
    public string BackupPath { get; set; } = string.Empty;
    public bool HadOriginal { get; set; }
}

/// <summary>
/// The journal of one output transaction, kept as manifest.json in its transaction folder.
/// </summary>
public sealed class ConversionTransactionManifest
{
    public int SchemaVersion { get; set; } = 1;
    public Guid TransactionId { get; set; }
    public string OutputDirectory { get; set; } = string.Empty;
    public string TransactionDirectory { get; set; } = string.Empty;
    public string StagingDirectory { get; set; } = string.Empty;
    public int OwnerProcessId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public ConversionTransactionPhase Phase { get; set; }
    public List<ConversionTransactionManifestItem> Items { get; set; } = [];
    public List<string> ReservationMarkers { get; set; } = [];
}

/// <summary>
/// Writes the journal of ConversionOutputTransaction and, after a crash, inspects and recovers the
/// transactions left under an output folder's ".o3tx" directory.
/// </summary>
public static class ConversionTransactionRecovery
{
    /// <summary>
    /// Each transaction folder sits here, named by its id in "N" format: 32 hex digits with no
    /// dashes.
    /// </summary>
    private const string TransactionRoot = ".o3tx";
    private const string ManifestName = "manifest.json";
    /// <summary>
    /// Inspect stops at this many entries and marks the result as truncated instead of listing the
    /// rest.
    /// </summary>
    private const int InspectLimit = 1000;

    /// <summary>
    /// Property names are camel-case when written and matched without regard to case when read, and
    /// enums are stored as names such as "Committing". The same options read and write both
    /// journals and reservation markers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The content of a reservation marker. OwnedMarker reads back only TransactionId, to decide
    /// whether recovery may delete the marker.
    /// </summary>
    private sealed record Reservation(Guid TransactionId, string FinalPath, int ProcessId);

    /// <summary>
    /// Creating the staging folder also creates any missing parent, including the transaction
    /// folder. The journal is saved before returning, so a crash right after still leaves a Staging
    /// journal that recovery can discard. IsConsistent later requires staging to be the transaction
    /// folder's "s" child and the manifest to sit in the transaction folder, so callers must keep
    /// that layout.
    /// </summary>
    public static ConversionTransactionManifest Initialize(Guid transactionId, string outputDirectory, string transactionDirectory, string stagingDirectory)
    {
        Directory.CreateDirectory(stagingDirectory);
        var manifest = new ConversionTransactionManifest
        {
            TransactionId = transactionId,
            OutputDirectory = Path.GetFullPath(outputDirectory),
            TransactionDirectory = Path.GetFullPath(transactionDirectory),
            StagingDirectory = Path.GetFullPath(stagingDirectory),
            OwnerProcessId = Environment.ProcessId,
            CreatedAt = DateTimeOffset.UtcNow,
            Phase = ConversionTransactionPhase.Staging
        };
        Save(manifest);
        return manifest;
    }

    /// <summary>
    /// The whole manifest, items and markers included, is serialized again on every save, so
    /// callers save after each phase or item change they need to survive a crash.
    /// </summary>
    public static void Save(ConversionTransactionManifest manifest) =>
        AtomicFile.WriteAllText(Path.Combine(manifest.TransactionDirectory, ManifestName), JsonSerializer.Serialize(manifest, Json));

    /// <summary>
    /// Creates the marker only when no marker exists, so a path reserved by another transaction
    /// throws an IOException.
    /// </summary>
    public static void WriteReservation(string markerPath, Guid transactionId, string finalPath)
    {
        // FileMode.CreateNew makes the existence check and the create one step, and FileShare.None
        // keeps other openers out while the marker records the full final path and this process
        // id.
        using var stream = new FileStream(markerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Reservation(transactionId, Path.GetFullPath(finalPath), Environment.ProcessId), Json));
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Entries are sorted ignoring case, so both the listing and the point where truncation cuts it
    /// stay stable between calls. Plain files are enumerated too and come back as NeedsReview. A
    /// missing .o3tx folder yields an empty list, not an error.
    /// </summary>
    public static OutputTransactionInspection Inspect(string outputDirectory)
    {
        var output = Path.GetFullPath(outputDirectory);
        var root = Path.Combine(output, TransactionRoot);
        var states = new List<OutputTransactionState>();
        var truncated = false;
        if (Directory.Exists(root))
        {
            foreach (var directory in Directory.EnumerateFileSystemEntries(root).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                // The count is checked before adding, so exactly 1000 entries are kept and
                // truncated becomes true only when a 1001st entry exists.
                if (states.Count == InspectLimit) { truncated = true; break; }
                states.Add(InspectOne(output, directory).State);
            }
        }
        return new OutputTransactionInspection(output, DateTimeOffset.Now, truncated, states);
    }

    /// <summary>
    /// Duplicate ids are handled once, and each id yields one item: AlreadyAbsent, Protected,
    /// Recovered or Failed. Cancellation is checked between transactions, never inside one. Only IO
    /// and access errors become Failed; any other exception propagates and ends the whole call.
    /// </summary>
    public static OutputTransactionRecoveryResult RecoverSelected(string outputDirectory, IReadOnlyList<Guid> transactionIds, CancellationToken cancellationToken)
    {
        var output = Path.GetFullPath(outputDirectory);
        var items = new List<OutputTransactionRecoveryItem>();
        foreach (var id in transactionIds.Distinct())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The folder path is rebuilt from the id, so an id can only ever address a direct
            // child of .o3tx.
            var directory = Path.Combine(output, TransactionRoot, id.ToString("N"));
            if (!Directory.Exists(directory))
            {
                items.Add(new(id, "AlreadyAbsent", "The transaction folder no longer exists."));
                continue;
            }
            // Inspected again right before acting, so a transaction that became active or changed
            // since the caller's listing is left alone.
            var (state, manifest) = InspectOne(output, directory);
            if (!state.CanRecover || manifest is null)
            {
                items.Add(new(id, "Protected", state.Reason));
                continue;
            }
            try
            {
                items.Add(new(id, "Recovered", Recover(manifest)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                items.Add(new(id, "Failed", ex.Message));
            }
        }
        return new OutputTransactionRecoveryResult(output, items);
    }

    private static string Recover(ConversionTransactionManifest manifest)
    {
        string reason;
        // Only Committing undoes file moves. Committed, Prepared and Staging journals fall through
        // to marker cleanup and deletion of the transaction folder.
        if (manifest.Phase == ConversionTransactionPhase.Committing)
        {
            // Undo in reverse order: an entry whose staged path is gone was moved to its final
            // path, so that output is removed; a backup that still exists goes back in place.
            for (var index = manifest.Items.Count - 1; index >= 0; index--)
            {
                var item = manifest.Items[index];
                // Example: items A, B and C, with a crash after A and B were moved. C's staged
                // file still exists, so its final path is left alone and only a backup that was
                // already made goes back. B's staged file is gone, so its published output is
                // deleted and its backup is restored. A is then handled the same way as B.
                if (!Exists(item.StagedPath) && Exists(item.FinalPath)) DeletePath(item.FinalPath);
                if (Exists(item.BackupPath))
                {
                    // A final path that still exists after the step above holds something this
                    // transaction did not publish. The IOException becomes a Failed item before
                    // the folder is deleted, so the journal stays for a later attempt, though
                    // items at higher indexes have already been undone.
                    if (Exists(item.FinalPath)) throw new IOException("Cannot restore the original over an unexpected file: " + item.FinalPath);
                    Move(item.BackupPath, item.FinalPath);
                }
            }
            reason = "The interrupted publish was rolled back and the originals restored.";
        }
        else if (manifest.Phase == ConversionTransactionPhase.Committed)
            reason = "The outputs were already published; leftover transaction files were removed.";
        else
            reason = "Nothing was published; the staged output was discarded.";
        // A marker is deleted only if its content names this transaction, so a marker another
        // transaction wrote later at the same path survives. A missing marker is skipped.
        foreach (var marker in manifest.ReservationMarkers)
            if (OwnedMarker(marker, manifest.TransactionId)) File.Delete(marker);
        // The folder, holding the journal, staging and backups, is removed last, so a failure
        // above leaves everything needed to retry.
        DeletePath(manifest.TransactionDirectory);
        return reason;
    }

    /// <summary>
    /// Checks run in a fixed order: folder name and existence, link, journal readability,
    /// consistency, then owner liveness. Only the Recoverable outcome returns the manifest, so the
    /// caller has nothing to act on in any other state.
    /// </summary>
    private static (OutputTransactionState State, ConversionTransactionManifest? Manifest) InspectOne(string output, string directory)
    {
        // CanRecover is true exactly when the state string is "Recoverable".
        OutputTransactionState State(Guid? id, string state, string phase, int? owner, int count, string reason) =>
            new(directory, id, state, phase, owner, count, state == "Recoverable", reason);
        if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out var id) || !Directory.Exists(directory))
            return (State(null, "NeedsReview", "Unknown", null, 0, "Not a transaction folder; it was left unchanged."), null);
        // A folder that is a reparse point is refused before its journal is even read.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            return (State(id, "NeedsReview", "Unknown", null, 0, "The transaction folder is a link; it was left unchanged."), null);
        ConversionTransactionManifest? manifest;
        try
        {
            var path = Path.Combine(directory, ManifestName);
            // A journal over 16 MiB is treated like a missing one and is never read into memory.
            manifest = File.Exists(path) && new FileInfo(path).Length <= 16L * 1024 * 1024
                ? JsonSerializer.Deserialize<ConversionTransactionManifest>(File.ReadAllText(path), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            manifest = null;
        }
        if (manifest is null)
            return (State(id, "NeedsReview", "Unknown", null, 0, "The transaction journal is missing or unreadable."), null);
        var phase = manifest.Phase.ToString();
        // JsonStringEnumConverter also accepts integers, so Enum.IsDefined catches a phase number
        // outside the four defined phases.
        if (!Enum.IsDefined(manifest.Phase) || !IsConsistent(manifest, id, output, directory))
            return (State(id, "NeedsReview", phase, manifest.OwnerProcessId, manifest.Items.Count, "The journal does not match its folder; it was left unchanged."), null);
        // Liveness is checked only after consistency, so an Active state always refers to a
        // journal that matches its folder.
        if (OwnerAlive(manifest))
            return (State(id, "Active", phase, manifest.OwnerProcessId, manifest.Items.Count, "The owning process is still running."), null);
        return (State(id, "Recoverable", phase, manifest.OwnerProcessId, manifest.Items.Count, manifest.Phase switch
        {
            ConversionTransactionPhase.Committing => "Interrupted publish; outputs will be rolled back and originals restored.",
            ConversionTransactionPhase.Committed => "Published; leftover transaction files will be removed.",
            _ => "Not published; the staged output will be discarded."
        }), manifest);
    }

    /// <summary>
    /// Every journaled path must stay inside this output folder and this transaction, so a forged
    /// or moved journal cannot make recovery touch anything else.
    /// </summary>
    private static bool IsConsistent(ConversionTransactionManifest manifest, Guid id, string output, string directory)
    {
        // Example: a FinalPath of out\sub\a.pdf fails, because a final path's parent must be the
        // output folder itself and not a subfolder of it. Backups must sit directly in the
        // transaction's "b" folder, and markers directly in the output folder with the
        // .office3convert.lock suffix.
        if (manifest.SchemaVersion != 1 || manifest.TransactionId != id || manifest.Items is null || manifest.ReservationMarkers is null ||
            !SamePath(manifest.OutputDirectory, output) || !SamePath(manifest.TransactionDirectory, directory) ||
            !SamePath(manifest.StagingDirectory, Path.Combine(directory, "s")))
            return false;
        var backups = Path.Combine(directory, "b");
        return manifest.Items.All(item => item is not null && IsWithin(manifest.StagingDirectory, item.StagedPath) &&
                                          SamePath(Path.GetDirectoryName(Path.GetFullPath(item.FinalPath)) ?? "", output) &&
                                          SamePath(Path.GetDirectoryName(Path.GetFullPath(item.BackupPath)) ?? "", backups))
               && manifest.ReservationMarkers.All(marker => marker is not null &&
                                                           SamePath(Path.GetDirectoryName(Path.GetFullPath(marker)) ?? "", output) &&
                                                           marker.EndsWith(".office3convert.lock", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A process with the owner's id counts only if it started before the transaction, so a
    /// reused process id does not keep a dead transaction active.
    /// </summary>
    private static bool OwnerAlive(ConversionTransactionManifest manifest)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has the id, and that is read
            // as a dead owner.
            using var process = Process.GetProcessById(manifest.OwnerProcessId);
            if (process.HasExited) return false;
            // The one-second slack absorbs rounding between the two clocks. A process started 0.5
            // s after CreatedAt still counts as the owner; one started 2 s after it holds a reused
            // id.
            try { return process.StartTime.ToUniversalTime() <= manifest.CreatedAt.UtcDateTime.AddSeconds(1); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { return true; }
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool OwnedMarker(string marker, Guid transactionId)
    {
        try
        {
            if (!File.Exists(marker)) return false;
            // A marker that is not valid JSON is reported as not owned and left in place; IO
            // errors propagate and become a Failed item.
            var reservation = JsonSerializer.Deserialize<Reservation>(File.ReadAllText(marker), Json);
            return reservation?.TransactionId == transactionId;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A journaled entry may be a file or a directory, so every helper here handles both.
    /// </summary>
    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    private static void Move(string source, string destination)
    {
        if (Directory.Exists(source)) Directory.Move(source, destination);
        else File.Move(source, destination);
    }

    private static void DeletePath(string path)
    {
        if (File.Exists(path)) File.Delete(path);
        else if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    /// <summary>
    /// Paths are compared as full paths without a trailing separator and ignoring case, so C:\out\
    /// and c:\OUT are the same path.
    /// </summary>
    private static bool SamePath(string left, string right) =>
        string.Equals(PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The appended separator keeps C:\tx\s2\file from counting as inside C:\tx\s, and it means the
    /// parent folder itself is not inside itself.
    /// </summary>
    private static bool IsWithin(string parent, string candidate) =>
        Path.GetFullPath(candidate).StartsWith(PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(parent)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
