/*
 * Estimates the disk space a conversion needs on each volume and compares it with a snapshot of
 * free space. Assess sums the input sizes, merges output and temporary needs by volume root and
 * reads free space for each root. Demand throws only for volumes with no free space. Test hooks
 * swap readers through AsyncLocal scopes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Office3Convert.Core;

public static class ConversionStoragePolicy
{
    private const long Megabyte = 1024L * 1024;
    /// <summary>
    /// This is scoped to each async flow, so a test override does not leak into concurrent flows.
    /// When it is null, the real drive is queried.
    /// </summary>
    private static readonly AsyncLocal<Func<string, long?>?> FreeSpaceOverride = new();
    internal static readonly AsyncLocal<Action<string>?> CommitProbe = new();

    public static ConversionStorageAssessment Assess(ConversionRequest request, IEnumerable<string>? outputDirectories = null)
    {
        long inputBytes = 0;
        var sizeComplete = true;
        // Paths that differ only by case are counted once. An unreadable input marks the sizes as
        // incomplete instead of failing, and its bytes are left out of the total.
        foreach (var input in request.InputFiles.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try { inputBytes = Add(inputBytes, new FileInfo(input).Length); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { sizeComplete = false; }
        }
        var outputs = (outputDirectories ?? new[] { request.OutputDirectory })
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Heuristic only: output and intermediates are estimated at double the input plus one MiB.
        // Image expansion can legitimately exceed this, so the estimate is never a guarantee.
        var requirements = new Dictionary<string, (HashSet<string> Roles, long Bytes)>(StringComparer.OrdinalIgnoreCase);
        void AddRequirement(string path, string role, long bytes)
        {
            // Requirements are keyed by volume root, so an output directory and the temp path on
            // the same drive add up into one entry; for example, C:\out and C:\Users\x\tmp both
            // map to C:\.
            var root = Path.GetPathRoot(Path.GetFullPath(path)) ?? path;
            if (requirements.TryGetValue(root, out var value))
            {
                value.Roles.Add(role);
                requirements[root] = (value.Roles, Add(value.Bytes, bytes));
            }
            else
            {
                requirements.Add(root, (new HashSet<string> { role }, bytes));
            }
        }
        // Example: a 10 MiB input gives 21 MiB of output in total. Split over two directories,
        // that is 10.5 MiB each plus one more MiB, so 11.5 MiB per directory.
        var output = Add(Add(inputBytes, inputBytes), Megabyte);
        foreach (var directory in outputs) AddRequirement(directory, "输出", Add(output / Math.Max(1, outputs.Length), Megabyte));
        AddRequirement(SecureTemporaryDirectory.ProjectPath("storage-probe"), "临时", Add(Add(inputBytes, inputBytes), Megabyte));

        var volumes = requirements.Select(pair =>
        {
            var free = ReadFreeSpace(pair.Key);
            // ReadFreeSpace turns negative values into null, so NoSpace means exactly zero. Free
            // space equal to the estimate still counts as Available.
            var status = free is null ? "Unknown" : free <= 0 ? "NoSpace" : free < pair.Value.Bytes ? "EstimateExceedsAvailable" : "Available";
            return new ConversionStorageVolume(pair.Key, pair.Value.Roles.OrderBy(role => role, StringComparer.Ordinal).ToArray(), pair.Value.Bytes, free, status);
        }).ToArray();
        return new ConversionStorageAssessment(
            DateTimeOffset.UtcNow,
            inputBytes,
            sizeComplete,
            true,
            volumes.Any(volume => volume.Status == "NoSpace"),
            "启发式估算不是上限；图片展开及中间结果可能更大。相同卷需求合并，未知空间不伪造为充足。" +
            "估算超出可用空间只提示；明确零可用空间拒绝执行。",
            volumes);
    }

    public static void Demand(ConversionStorageAssessment assessment)
    {
        // A null assessment passes without throwing. Unknown volumes and estimates that exceed the
        // available space are never rejected here.
        var volume = assessment?.Volumes.FirstOrDefault(volume => volume.Status == "NoSpace");
        if (volume is not null)
            throw new IOException("Disk full: no available space on " + volume.Root + " for conversion output or temporary files.");
    }

    private static long? ReadFreeSpace(string root)
    {
        try
        {
            var value = FreeSpaceOverride.Value is { } reader ? reader(root) : new DriveInfo(root).AvailableFreeSpace;
            return value < 0 ? null : value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return null; }
    }

    /// <summary>
    /// The sum saturates at long.MaxValue instead of wrapping. This relies on both operands being
    /// non-negative.
    /// </summary>
    private static long Add(long first, long second) => long.MaxValue - first >= second ? first + second : long.MaxValue;

    internal static IDisposable OverrideFreeSpaceForTests(Func<string, long?> reader)
    {
        var previous = FreeSpaceOverride.Value;
        FreeSpaceOverride.Value = reader;
        return new Scope(() => FreeSpaceOverride.Value = previous);
    }

    internal static IDisposable ProbeCommitForTests(Action<string> probe)
    {
        var previous = CommitProbe.Value;
        CommitProbe.Value = probe;
        return new Scope(() => CommitProbe.Value = previous);
    }

    /// <summary>
    /// Dispose restores the value captured when the scope was created, and only once; later calls
    /// do nothing, so nested scopes unwind to their own previous values.
    /// </summary>
    private sealed class Scope(Action restore) : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            restore();
            _disposed = true;
        }
    }
}
