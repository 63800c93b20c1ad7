/*
 * Exercises Core pieces the desktop program relies on. The first is a byte-weighted
 * least-recently-used cache that evicts only unprotected entries and calls each entry's release
 * action when it leaves. The second is the task-center queries, which read a JSON-lines history
 * with a damaged line and filter AppJsonlLogger's log files by batch id. Each test works in its
 * own temporary folder.
 */
using System.Text.Json;
using Office3Convert.Core;

namespace Office3Convert.Tests;

/// <summary>The Core rules the desktop program rests on; the WPF code itself cannot run here.</summary>
public class DesktopTests
{
    /// <summary>
    /// A GUID in "N" format is 32 hex digits, so every call gets a new folder.
    /// </summary>
    private static string Temp()
    {
        var path = Path.Combine(Path.GetTempPath(), "o3c-desk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    [Fact]
    public void PreviewBudgetEvictsOnlyLeastRecentUnprotectedEntriesAndRefusesWhatCannotFit()
    {
        var released = new List<string>();
        var cache = new WeightedLruCache<string>(100);
        // The capacity is 100 bytes. After the first three entries (40 + 30 + 30), the cache is
        // exactly full.
        Assert.True(cache.TryAdd("pinned", 40, () => released.Add("pinned"), pinned: true));
        Assert.True(cache.TryAdd("old", 30, () => released.Add("old")));
        Assert.True(cache.TryAdd("selected", 30, () => released.Add("selected")));
        // Touching "selected" with true protects it, which leaves "old" as the only entry that may
        // be evicted.
        cache.Touch("selected", true);

        // Adding 30 more needs 30 free bytes, so only "old" is released and the total goes back to
        // 40 + 30 + 30 = 100.
        Assert.True(cache.TryAdd("new", 30, () => released.Add("new")));
        Assert.Equal(["old"], released);
        Assert.Equal(1, cache.Evictions);

        // Pinned and selected entries stay, so 40 more bytes cannot be made free.
        Assert.False(cache.TryAdd("big", 70, () => released.Add("big")));
        // A refused add leaves the cache unchanged and never calls the rejected entry's release
        // action.
        Assert.Equal(3, cache.Count);
        Assert.Equal(100, cache.Bytes);

        // Shrinking to 50 evicts "new", the one unprotected entry. That leaves 70 bytes, still
        // above the new limit, because protected entries stay.
        cache.Configure(50);
        Assert.Equal(["old", "new"], released);
        // An explicit Remove releases even a selected entry, bringing the total down to the pinned
        // 40.
        cache.Remove("selected");
        Assert.Equal(["old", "new", "selected"], released);
        Assert.Equal(40, cache.Bytes);
    }

    [Fact]
    public void TaskCenterListsHistoryNewestFirstCountsBadLinesAndFiltersLogsByBatch()
    {
        var dir = Temp();
        var history = Path.Combine(dir, "history.jsonl");
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
        var first = new ConversionHistoryRecord { BatchId = Guid.NewGuid(), Timestamp = DateTimeOffset.UtcNow.AddHours(-1), Status = "Succeeded", TotalCount = 1, SucceededCount = 1, OutputDirectory = dir };
        var second = new ConversionHistoryRecord { BatchId = Guid.NewGuid(), Timestamp = DateTimeOffset.UtcNow, Status = "CompletedWithErrors", TotalCount = 2, FailedCount = 1, OutputDirectory = dir };
        // The damaged middle line must be skipped and counted, not fail the whole query.
        File.WriteAllLines(history, [JsonSerializer.Serialize(first, options), "{not json", JsonSerializer.Serialize(second, options)]);

        var page = TaskCenterDataSource.QueryTasks(new TaskCenterQuery(), history, Path.Combine(dir, "checkpoints"), CancellationToken.None);
        // Items come newest first by timestamp, even though the older record is written first in
        // the file.
        Assert.Equal([second.BatchId, first.BatchId], page.Items.Select(entry => entry.BatchId!.Value));
        Assert.Equal(1, page.SkippedRecordCount);
        // The checkpoints folder was never created, so no entry points to a checkpoint.
        Assert.Null(page.Items[0].CheckpointPath);
        var failed = TaskCenterDataSource.QueryTasks(new TaskCenterQuery { Status = "CompletedWithErrors" }, history, Path.Combine(dir, "checkpoints"), CancellationToken.None);
        Assert.Equal(second.BatchId, Assert.Single(failed.Items).BatchId);

        var logs = Path.Combine(dir, "logs");
        // The block disposes the logger before the logs are read back.
        using (var logger = new AppJsonlLogger(logs, "desktop", 1 << 20, 30, 10, 2000))
        {
            logger.Info("batch_started", new Dictionary<string, object?> { ["batchId"] = second.BatchId.ToString(), ["message"] = "started" });
            logger.Warning("other", new Dictionary<string, object?> { ["message"] = "unrelated" });
        }
        // Only the record whose batchId field matches is returned; the warning has no batchId at
        // all.
        var found = TaskCenterDataSource.QueryLogs(new TaskCenterLogQuery { BatchId = second.BatchId }, logs, CancellationToken.None);
        var entry = Assert.Single(found.Items);
        // The level, the module given to the constructor, the event name and the message field all
        // come back from the stored line.
        Assert.Equal(("Info", "desktop", "batch_started", "started"), (entry.Level, entry.Module, entry.Event, entry.Message));
    }
}
