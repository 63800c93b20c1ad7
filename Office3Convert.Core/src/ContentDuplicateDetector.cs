using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>Progress reported while hashing candidate inputs.</summary>
public sealed record ContentDuplicateProgress(int CompletedFiles, int TotalFiles, long ReadBytes);

/// <summary>One group of inputs sharing length and full-content hash.</summary>
public sealed record ContentDuplicateGroup(string Sha256, IReadOnlyList<ConversionInputFingerprint> Files);

/// <summary>Fingerprints for every input plus the groups of inputs with identical content.</summary>
public sealed record ContentDuplicateScan(IReadOnlyList<ConversionInputFingerprint> Files, IReadOnlyList<ContentDuplicateGroup> Groups);

public static class ContentDuplicateDetector
{
    /// <summary>
    /// Fingerprints every queued path exactly once with a full-content SHA-256, then groups the inputs by length and hash.
    /// No path/head/distribution sample can install files into an equivalence class.
    /// </summary>
    public static async Task<ContentDuplicateScan> ScanAsync(IEnumerable<string> paths, CancellationToken token = default, IProgress<ContentDuplicateProgress>? progress = null)
    {
        // Progress snapshots while reading a file are throttled to at most once per 100ms.
        string[] inputs = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The limit applies after full-path normalisation and case-insensitive de-duplication.
        if (inputs.Length > 100_000) throw new ArgumentException(UiText.T("内容查重最多10万个队列项。"));
        List<ConversionInputFingerprint> results = new();
        long read = 0;
        var clock = Stopwatch.StartNew();
        long lastProgress = 0;
        foreach (string item in inputs)
        {
            token.ThrowIfCancellationRequested();
            var fingerprint = await HashAsync(item, token, bytes =>
            {
                // This runs once per buffer read on the scan's own loop, so the shared counters
                // need no locking.
                read += bytes;
                if (clock.ElapsedMilliseconds - lastProgress >= 100)
                {
                    lastProgress = clock.ElapsedMilliseconds;
                    // The completed count here excludes the file still being read.
                    progress?.Report(new ContentDuplicateProgress(results.Count, inputs.Length, read));
                }
            }).ConfigureAwait(false);
            results.Add(fingerprint);
            // One report always follows each finished file, so the final count reaches the total
            // regardless of throttling.
            progress?.Report(new ContentDuplicateProgress(results.Count, inputs.Length, read));
        }
        token.ThrowIfCancellationRequested();
        // Grouping uses length as well as hash, so equal hashes with different lengths never share
        // a group.
        ContentDuplicateGroup[] groups = results.GroupBy(file => (file.Length, file.Sha256))
            .Where(group => group.Count() > 1)
            .Select(group => new ContentDuplicateGroup(group.Key.Sha256, group.ToArray()))
            .ToArray();
        return new(results, groups);
    }

    /// <summary>Revalidate the exact snapshot while holding read guards, then release them.</summary>
    public static async Task ValidateRemovalAsync(ContentDuplicateScan scan, IReadOnlyCollection<string> paths, CancellationToken token = default)
    {
        // Leases are disposed as soon as validation ends, so this only proves the snapshot held at
        // that moment.
        using var leases = await AcquireRemovalLeaseAsync(scan, paths, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Acquire leases, validate the exact snapshot, and keep them alive for the caller's removal critical
    /// section. Members of groups without a selected path are not rehashed.
    /// </summary>
    public static async Task<IDisposable> AcquireRemovalLeaseAsync(ContentDuplicateScan scan, IReadOnlyCollection<string> paths, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var remove = paths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A smaller set than the input means two entries resolved to the same full path, which is
        // refused rather than silently merged.
        if (remove.Count != paths.Count) throw new ArgumentException(UiText.T("移除选择含重复路径。"));
        var members = scan.Groups.SelectMany(group => group.Files).Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (remove.Any(path => !members.Contains(path))) throw new ArgumentException(UiText.T("只能选择已检测到的重复组成员。"));
        var affected = scan.Groups.Where(group => group.Files.Any(file => remove.Contains(file.Path))).ToArray();
        // This counts every member of an affected group, not just the selected paths, because each
        // member gets its own open handle.
        if (affected.Sum(group => group.Files.Count) > 10_000) throw new ArgumentException(UiText.T("一次移除复核最多锁定1万个组成员，请分批选择。"));
        List<FileStream> guards = new();
        try
        {
            foreach (var group in affected)
            {
                // This is checked before any guard is opened for the group; removing every member
                // would drop that content from the queue.
                if (group.Files.All(file => remove.Contains(file.Path))) throw new ArgumentException(UiText.T("每个重复组至少保留一个队列项。"));
                foreach (var before in group.Files)
                {
                    token.ThrowIfCancellationRequested();
                    // The guard is opened before rehashing, so with FileShare.Read no writer can
                    // open the file between the check and the caller's removal while the lease is
                    // held.
                    guards.Add(new FileStream(before.Path, FileMode.Open, FileAccess.Read, FileShare.Read));
                    // The record compares path, length, write time and hash, so any change since
                    // the scan rejects the whole selection.
                    if (await HashAsync(before.Path, token, static _ => { }).ConfigureAwait(false) != before)
                        throw new IOException(UiText.T("重复组文件已变化，请重新检测；未移除任何队列项。"));
                }
            }
            token.ThrowIfCancellationRequested();
            // The lease owns the handles from here on; the caller must dispose it to release the
            // files.
            return new ReadLease(guards);
        }
        catch
        {
            // On any failure, including cancellation, every handle opened so far is closed, so no
            // partial lock outlives the call.
            foreach (var guard in guards) guard.Dispose();
            throw;
        }
    }

    // Open-time length and write time are compared with the final values, so a file changed while hashing is rejected.
    private static async Task<ConversionInputFingerprint> HashAsync(string path, CancellationToken token, Action<int> progress)
    {
        token.ThrowIfCancellationRequested();
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Length and write time are sampled after the stream is open, so a later size or
        // write-time change is caught.
        var info = new FileInfo(path);
        long length = stream.Length;
        var modified = new DateTimeOffset(info.LastWriteTimeUtc);
        using var hash = SHA256.Create();
        var buffer = new byte[64 * 1024];
        long read = 0; int bytes;
        while ((bytes = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
        {
            token.ThrowIfCancellationRequested();
            hash.TransformBlock(buffer, 0, bytes, null, 0);
            read += bytes;
            progress(bytes);
        }
        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        token.ThrowIfCancellationRequested();
        info.Refresh();
        // A short read, a changed length or a new write time all mean the bytes hashed may not
        // match the recorded metadata.
        if (read != length || info.Length != length || new DateTimeOffset(info.LastWriteTimeUtc) != modified)
            throw new IOException(UiText.T("哈希期间文件已变化，请重新检测。"));
        // Lowercase hex matches the format Capture produces, so fingerprints from either path
        // compare equal.
        return new(path, length, modified, string.Concat(hash.Hash!.Select(value => value.ToString("x2"))));
    }

    private sealed class ReadLease : IDisposable
    {
        private readonly IReadOnlyList<FileStream> locks;
        public ReadLease(IReadOnlyList<FileStream> guards) => locks = guards;
        public void Dispose()
        {
            foreach (var item in locks) item.Dispose();
        }
    }
}

/// <summary>Immutable content snapshot. Every path has length plus a full-content SHA-256; hash equality alone is not identity.</summary>
public sealed record ConversionInputFingerprint(string Path, long Length, DateTimeOffset LastWriteTimeUtc, string Sha256)
{
    /// <summary>Best-effort capture of a queue snapshot; missing files are skipped.</summary>
    public static IReadOnlyList<ConversionInputFingerprint> Capture(IEnumerable<string> paths)
    {
        List<ConversionInputFingerprint> files = new();
        foreach (var path in paths)
        {
            // Only missing files or folders are skipped; access and other IO errors still
            // propagate.
            try { files.Add(Capture(path)); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        return files;
    }

    /// <summary>Reads the bytes themselves (not sampled metadata) and stores content identity.</summary>
    public static ConversionInputFingerprint Capture(string path)
    {
        string full = System.IO.Path.GetFullPath(path);
        var info = new FileInfo(full);
        if (!info.Exists) throw new FileNotFoundException("Input file was not found.", full);

        using var stream = File.OpenRead(full);
        using var sha256 = SHA256.Create();
        byte[] digest = sha256.ComputeHash(stream);
        return new(full, info.Length, info.LastWriteTimeUtc, ToLowerHex(digest));
    }

    public bool MatchesCurrent()
    {
        // Equality includes write time, so a file touched without any content change no longer
        // matches.
        try { return Equals(Capture(Path)); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static string ToLowerHex(IEnumerable<byte> bytes) => string.Concat(bytes.Select(value => value.ToString("x2")));
}

/// <summary>Bridges synchronous converter progress callbacks into optional scalar view-model updates without letting UI failure affect conversion.</summary>
public sealed class ConversionProgressReporter : IProgress<string>, IProgress<ConversionProgress>
{
    private readonly Action<string>? log;
    private readonly Action<ConversionProgress>? progress;

    public ConversionProgressReporter(Action<string>? log, Action<ConversionProgress>? progress = null)
    {
        this.log = log;
        this.progress = progress;
    }

    public void Report(string value) => log?.Invoke(value);
    public void Report(ConversionProgress value)
    {
        // Invalid snapshots are dropped silently instead of throwing into the converter.
        if (!IsValid(value)) return;
        try { progress?.Invoke(value); }
        catch { /* scalar progress cannot change conversion outcome or terminal result text */ }
    }

    /// <summary>
    /// Stage and unit must be non-blank and at most 64 and 32 characters; completed units may not
    /// exceed the total when one is given, and pages count from 1.
    /// </summary>
    internal static bool IsValid(ConversionProgress? value) => value is { }
        && !string.IsNullOrWhiteSpace(value.Stage) && value.Stage.Length <= 64
        && !string.IsNullOrWhiteSpace(value.Unit) && value.Unit.Length <= 32
        && value.CompletedUnits >= 0
        && (!value.TotalUnits.HasValue || (value.TotalUnits.Value >= 0 && value.CompletedUnits <= value.TotalUnits.Value))
        && (!value.PageNumber.HasValue || value.PageNumber.Value > 0);
}

public static class OrderedSelectionMover
{
    /// <summary>
    /// Move a contiguous or non-contiguous selected subset by one adjacent step while preserving the selection members
    /// and their relative order. A selected item blocked by the list edge or by another selected item stays in place.
    /// </summary>
    public static IReadOnlyList<T> Move<T>(IReadOnlyList<T> items, IEnumerable<int> selectedIndices, int direction)
    {
        if (items is null) throw new ArgumentNullException(nameof(items));
        if (selectedIndices is null) throw new ArgumentNullException(nameof(selectedIndices));
        if (direction is not (-1 or 1)) throw new ArgumentOutOfRangeException(nameof(direction), "Direction must be -1 or 1.");

        var indices = selectedIndices.Distinct().OrderBy(index => index).ToArray();
        if (indices.Any(index => index < 0 || index >= items.Count)) throw new ArgumentOutOfRangeException(nameof(selectedIndices));

        var destination = items.ToArray();
        var selected = indices.ToHashSet();
        // Walking upward moves the lowest index first and walking downward the highest, so a run
        // like {2,3} moving up frees slot 2 before 3 looks at it; the other order would leave the
        // whole run stuck.
        foreach (int index in direction < 0 ? indices : indices.Reverse())
        {
            int target = index + direction;
            // A target still in the selected set holds an item that could not move, so this one
            // stays behind it and relative order is kept. For [a,b,c] with {0,1} moving up, both
            // stay put.
            if (target < 0 || target >= destination.Length || selected.Contains(target)) continue;
            (destination[index], destination[target]) = (destination[target], destination[index]);
            // The set tracks where selected items now sit, so later checks in this pass see moved
            // items at their new positions.
            selected.Remove(index);
            selected.Add(target);
        }

        return destination;
    }
}
