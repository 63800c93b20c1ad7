/*
 * Keeps up to 100 desktop schedule entries keyed by id; it validates saved or new definitions and
 * arms an entry only after its task file has been imported, authorized and fingerprinted.
 * PumpAsync is called with the current time and walks the entries in due order under an exclusive
 * gate. Late occurrences are marked missed, and authorization is re-checked before and after a run
 * slot is acquired. Each occurrence is claimed and persisted before the supplied execute delegate
 * runs, and the outcome is reported through Notice. Save and Read move records through a
 * size-capped JSON store, and ExecuteAsync is a ready-made execute delegate that runs the batch
 * and writes its reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace Office3Convert.Core;

/// <summary>直接消费既有任务，不执行Office COM；单线程时间轮只排入已声明的配置。</summary>
public sealed class DesktopScheduler
{
    /// <summary>
    /// Entries sorts by NextDueAt and copies into an array on every read, so PumpAsync can change
    /// entries while it iterates that copy.
    /// </summary>
    private readonly Dictionary<string, DesktopScheduleEntry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets only one PumpAsync pass run at a time; IsRunning reports whether that gate is held.
    /// </summary>
    private readonly ExclusiveRunGate _pump = new();
    /// <summary>
    /// Set only while execute is running for _activeId, so that Disable can cancel that run.
    /// </summary>
    private CancellationTokenSource? _activeCancellation;
    private string? _activeId;
    /// <summary>
    /// Receives the full Snapshot after each claim, status change or addition; when null, nothing
    /// is stored.
    /// </summary>
    private readonly Action<IReadOnlyList<DesktopScheduleSaved>>? _persist;
    public IReadOnlyList<DesktopScheduleEntry> Entries => _entries.Values.OrderBy(e => e.NextDueAt).ToArray();
    public bool IsRunning => _pump.IsBusy;
    public event Action<DesktopScheduleNotice>? Notice;

    public DesktopScheduler(Action<IReadOnlyList<DesktopScheduleSaved>>? persist = null) => _persist = persist;
    public void Load(IEnumerable<DesktopScheduleSaved> saved)
    {
        if (IsRunning) throw new InvalidOperationException(UiText.T("计划正在执行，不能载入配置。"));
        // Every incoming record is validated before any state changes, so a bad set leaves the
        // current entries in place. DisableAll drops the prepared data from entries being
        // replaced. Loading does not call Persist.
        var incoming = saved.ToArray(); ValidateRecords(incoming); DisableAll(); _entries.Clear();
        foreach (var record in incoming) _entries.Add(record.Definition.Id, new(record));
    }
    public DesktopScheduleEntry Add(DesktopScheduleDefinition definition)
    {
        ValidateDefinition(definition);
        // The limit of 100 matches the count that ValidateRecords accepts when a configuration is
        // loaded or saved.
        if (_entries.Count >= 100 || _entries.ContainsKey(definition.Id))
            throw new ArgumentException(UiText.T("计划最多100项且编号不能重复。"));
        var entry = new DesktopScheduleEntry(new(definition, null, "Disabled"));
        _entries.Add(definition.Id, entry);
        // If persisting throws, the new entry is removed again so memory matches the stored
        // configuration.
        try { Persist(); }
        catch { _entries.Remove(definition.Id); throw; }
        return entry;
    }
    public void Enable(string id, Action<ConversionRequest>? authorize = null)
    {
        var entry = Get(id);
        // A one-shot schedule that has already been claimed cannot be re-armed.
        if (entry.Definition.Recurrence is null && entry.ConsumedAt is not null)
            throw new InvalidOperationException(UiText.T("该一次性计划已结束；再次执行请新建时间计划。"));
        // Arming checks the licence; armed schedules re-check before every run.
        if (authorize is null) new ProductPermissionService().DemandFeature(ProductFeature.DesktopSchedules);
        // With no authorize callback, the feature check runs first and Prepare falls back to
        // DemandCurrent. Authorization stays null, so CheckAuthorization repeats the same checks
        // later.
        var prepared = Prepare(entry.Definition.TaskFile, authorize ?? ProductPermissionService.DemandCurrent);
        entry.Authorization = authorize;
        // State changes only after Prepare succeeds. Enable does not persist; Prepared data lives
        // in memory only.
        entry.Prepared = prepared; entry.Enabled = true; entry.Status = "Armed";
    }
    public void Disable(string id)
    {
        var entry = Get(id); entry.Enabled = false; entry.Prepared = null; entry.Authorization = null;
        // A consumed one-shot keeps its final status, such as Succeeded or Missed. A recurring
        // entry that is running right now keeps Running until the pump records the outcome.
        if (entry.ConsumedAt is null || (entry.Definition.Recurrence is not null && _activeId != id)) entry.Status = "Disabled";
        // Cancelling the linked source ends the run as Canceled in PumpAsync.
        if (_activeId == id) _activeCancellation?.Cancel();
    }
    public void DisableAll() { foreach (var id in _entries.Keys.ToArray()) Disable(id); }
    /// <summary>
    /// One-shot records store null occurrence fields; their ConsumedAt alone marks completion.
    /// </summary>
    public IReadOnlyList<DesktopScheduleSaved> Snapshot()
        => Entries.Select(e => new DesktopScheduleSaved(e.Definition, e.ConsumedAt, e.Status,
            e.Definition.Recurrence is null ? null : e.LastOccurrence,
            e.Definition.Recurrence is null ? null : e.NextDueAt)).ToArray();
    private DesktopScheduleEntry Get(string id) => _entries.TryGetValue(id, out var e) ? e : throw new ArgumentException(UiText.T("计划编号不存在。"));
    private void Persist() => _persist?.Invoke(Snapshot());

    public async Task PumpAsync(DateTimeOffset now, Func<IDisposable?> acquireRun,
        Func<DesktopScheduleEntry, DesktopTaskImportPreview, CancellationToken, Task<IReadOnlyList<string>>> execute,
        CancellationToken token = default)
    {
        // A second caller returns at once instead of waiting while a pass is in progress.
        using var pulse = _pump.TryEnter(); if (pulse is null) return;
        foreach (var entry in Entries)
        {
            if (token.IsCancellationRequested) break;
            var recurring = entry.Definition.Recurrence is not null;
            if (!entry.Enabled || (!recurring && entry.ConsumedAt is not null)) continue;
            var dueAt = entry.NextDueAt;
            if (now < dueAt) continue;
            // For example, with a due time of 09:00:00, a grace of 60 and now at 09:01:30, the
            // 90-second gap exceeds the grace. One-shots have no MissedPolicy, so they are always
            // skipped. A recurring RunOnce entry falls through and runs once, late.
            if (now - dueAt > TimeSpan.FromSeconds(entry.Definition.GraceSeconds))
            {
                if (entry.Definition.Recurrence?.MissedPolicy != "RunOnce")
                {
                // The missed instant is claimed and persisted, so it is not reconsidered. A
                // one-shot is also disarmed.
                Claim(entry, dueAt, now);
                entry.Status = "Missed"; if (!recurring) { entry.Enabled = false; entry.Prepared = null; entry.Authorization = null; }
                Persist(); Notice?.Invoke(new(entry.Definition.Id, dueAt, "Missed", [], recurring ? "执行时间已超过宽限；本次跳过，下次时刻已更新。" : "执行时间已超过宽限；不会补跑。"));
                continue;
                }
            }
            // When acquireRun returns null, the entry is not claimed or persisted and is tried
            // again on a later pump. Authorization is checked again once the slot is held, right
            // before the claim.
            if (!CheckAuthorization(entry, ref dueAt)) continue;
            using var run = acquireRun(); if (run is null) { entry.Status = "WaitingForIdle"; continue; }
            if (!CheckAuthorization(entry, ref dueAt)) continue;
            var prepared = entry.Prepared ?? throw new InvalidOperationException(UiText.T("计划尚未明确启用。"));
            // The claim is persisted before the conversion starts, so a crash mid-run cannot
            // replay this instant.
            Claim(entry, dueAt, now);
            if (!recurring) entry.Enabled = false;
            entry.Status = "Running"; Persist(); _activeId = entry.Definition.Id;
            // Either the caller's token or Disable can cancel the run.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token); _activeCancellation = cancellation;
            IReadOnlyList<string> reports = [];
            string? reason = null;
            // The stream stays open with FileShare.Read for the whole try block, including the
            // execute await, so other writers are refused while the hash is compared and the task
            // runs.
            try { using var input = new FileStream(entry.Definition.TaskFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The file's SHA-256 is compared with the hash taken at Enable. A changed task
                // file fails the run instead of executing different content.
                if (ConversionInputFingerprint.Capture(entry.Definition.TaskFile).Sha256 != prepared.TaskSha256) throw new InvalidDataException(UiText.T("启用后任务文件已变化；未执行，请重新建立计划。"));
                cancellation.Token.ThrowIfCancellationRequested(); reports = await execute(entry, prepared.Preview, cancellation.Token);
                // execute can return normally after cancellation; that still counts as Canceled
                // and disarms the entry.
                entry.Status = cancellation.IsCancellationRequested ? "Canceled" : "Succeeded";
                if (cancellation.IsCancellationRequested) entry.Enabled = false;
            } catch (OperationCanceledException) { entry.Enabled = false; entry.Status = "Canceled"; reason = "计划已停用或关闭，转换已取消。";
            } catch (ScheduledBatchFailure batchFailure) {
                // A partial batch keeps the report paths from the exception so Notice can point to
                // them.
                entry.Enabled = false; entry.Status = cancellation.IsCancellationRequested ? "Canceled" : "Failed"; reports = batchFailure.Reports;
                reason = "批次未全部成功，周期计划已停用；请查看实际报告。";
            } catch (Exception) { entry.Enabled = false; entry.Status = "Failed"; reason = "计划执行失败并已停用；任务配置可能变化或转换失败，请查看批次报告。";
            }
            finally { _activeId = null; _activeCancellation = null; if (!entry.Enabled) { entry.Prepared = null; entry.Authorization = null; } Persist(); }
            Notice?.Invoke(new(entry.Definition.Id, dueAt, entry.Status, reports, reason));
        }
    }
    // Occurrence claim and recurrence are one configuration transaction: callers must persist
    // immediately. A duplicate pump must never run the same scheduled instant twice.
    private static void Claim(DesktopScheduleEntry entry, DateTimeOffset dueAt, DateTimeOffset now)
    {
        // Next is computed before any assignment, so if the calendar throws the entry stays
        // unchanged. The next due time is counted from now, not dueAt, so several missed instants
        // fold into one run.
        if (entry.Definition.Recurrence is not null)
        {
            // An instant at or before the last consumed one is refused, so a duplicate pump cannot
            // run it again.
            if (entry.LastOccurrence is { } consumed && dueAt <= consumed) throw new InvalidDataException(UiText.T("周期发生时刻已消耗，拒绝重复执行。"));
            var next = DesktopScheduleCalendar.Next(entry.Definition, now);
            entry.LastOccurrence = dueAt;
            entry.NextDueAt = next;
        }
        entry.ConsumedAt = now;
    }
    /// <summary>
    /// Only InvalidOperationException counts as a denial; other exceptions propagate out of
    /// PumpAsync. A denied entry is disarmed and persisted but not claimed.
    /// </summary>
    private bool CheckAuthorization(DesktopScheduleEntry entry, ref DateTimeOffset dueAt)
    {
        try {
            if (entry.Authorization is null) new ProductPermissionService().DemandFeature(ProductFeature.DesktopSchedules);
            var authorize = entry.Authorization ?? ProductPermissionService.DemandCurrent;
            // The request is rebuilt from the prepared preview, so it matches what was authorized
            // at Enable.
            authorize((entry.Prepared ?? throw new InvalidOperationException(UiText.T("计划尚未明确启用。"))).Preview.Task.ToRequest(null, null, null));
            return true;
        } catch (InvalidOperationException) {
            entry.Enabled = false; entry.Prepared = null; entry.Authorization = null; entry.Status = "PermissionDenied";
            Persist(); Notice?.Invoke(new(entry.Definition.Id, dueAt, "PermissionDenied", [], "收费定时任务授权无法验证；未消耗计划，恢复有效注册后需明确重新启用。"));
            return false;
        }
    }
    public static ScheduledTaskPreparation Prepare(string path, Action<ConversionRequest>? authorize = null)
    {
        path = Path.GetFullPath(path);
        // Holds the task file open for reading while it is checked and imported.
        using var guard = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The 10 MiB cap is checked on the file already held open, before it is imported.
        if (guard.Length > 10 * 1024 * 1024) throw new InvalidDataException(UiText.T("定时任务文件最多10MiB。"));
        // Each imported request must pass ValidateEligible before the caller's authorize callback
        // runs.
        var preview = DesktopTaskImport.Read(path, authorize: request => { ValidateEligible(request); authorize?.Invoke(request); });
        // This hash is what PumpAsync compares against before every run.
        return new(preview, ConversionInputFingerprint.Capture(path).Sha256);
    }

    public static void ValidateEligible(ConversionRequest request)
    {
        var operation = OperationCatalog.Get(request.Operation);
        // An operation is rejected if it needs Office or if any folder pattern is outside the
        // PDF/image list. An operation with no patterns passes the pattern check.
        if (operation.RequiresOffice || operation.FolderSearchPatterns.Any(p => p is not ("*.pdf" or "*.png" or "*.jpg" or "*.bmp" or "*.tif" or "*.gif" or "*.jpeg" or "*.tiff" or "*.webp")))
            throw new NotSupportedException(UiText.T("桌面定时任务只接受PDF/图片输入，不执行Office COM转换。"));
    }
    private static void ValidateDefinition(DesktopScheduleDefinition spec)
    {
        DesktopScheduleCalendar.Validate(spec);
        // The id must be a 32-digit GUID in N format. The name must be 1 to 80 characters, not
        // blank and without control characters. The path must be rooted and not start with a
        // double backslash. DueAt must be set, and grace must be 0 to 3600 seconds.
        if (!Guid.TryParseExact(spec.Id, "N", out _) || string.IsNullOrWhiteSpace(spec.Name) || spec.Name.Length > 80 || spec.Name.Any(char.IsControl) || !Path.IsPathRooted(spec.TaskFile) || spec.TaskFile.StartsWith(@"\\", StringComparison.Ordinal) || spec.DueAt == DateTimeOffset.MinValue || spec.GraceSeconds is < 0 or > 3600)
            throw new InvalidDataException(UiText.T("计划需要有效编号、名称、本地任务路径及带时区的执行时间；宽限0～3600秒。"));
    }
    private static void ValidateRecords(IReadOnlyList<DesktopScheduleSaved> records)
    {
        if (records.Count > 100 || records.Select(r => r.Definition.Id).Distinct().Count() != records.Count) throw new InvalidDataException(UiText.T("计划过多或编号重复。"));
        // For recurring plans, ConsumedAt and LastOccurrence must be both set or both null, and a
        // consumed plan needs NextDueAt. NextDueAt may not precede DueAt and must be later than
        // LastOccurrence; for example, a NextDueAt equal to LastOccurrence is rejected.
        foreach (var record in records) { ValidateDefinition(record.Definition); if (record.Definition.Recurrence is not null && (record.ConsumedAt is null != (record.LastOccurrence is null) || (record.ConsumedAt is not null && record.NextDueAt is null) || (record.NextDueAt is { } next && (next < record.Definition.DueAt || (record.LastOccurrence is { } last && next <= last))))) throw new InvalidDataException(UiText.T("周期计划的发生时刻记录不一致，原配置保持。")); }
    }
    public static void Save(string path, IReadOnlyList<DesktopScheduleSaved> records)
    {
        ValidateRecords(records);
        // Version 2 is written only when some plan recurs; Read refuses recurring plans under
        // version 1.
        var store = new Store(records.Any(r => r.Definition.Recurrence is not null) ? 2 : 1, records);
        var json = JsonSerializer.Serialize(store, DesktopTaskImport.JsonOptions);
        // The limit is measured in UTF-8 bytes of the serialized text, before anything is written.
        if (Encoding.UTF8.GetByteCount(json) > 1024 * 1024) throw new InvalidDataException(UiText.T("计划配置最多1MiB。"));
        AtomicFile.WriteAllText(Path.GetFullPath(path), json);
    }

    public static IReadOnlyList<DesktopScheduleSaved> Read(string path)
    {
        // The size is checked before the file is read into memory.
        if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException(UiText.T("计划配置最多1MiB。"));
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), DesktopTaskImport.JsonOptions) ?? throw new InvalidDataException(UiText.T("计划配置为空。"));
        if (store.SchemaVersion is not (1 or 2) || store.Plans is null || store.SchemaVersion == 1 && store.Plans.Any(p => p.Definition.Recurrence is not null)) throw new InvalidDataException(UiText.T("计划配置版本不支持，原文件保持不变。"));
        ValidateRecords(store.Plans); return store.Plans;
    }

    public static async Task<IReadOnlyList<string>> ExecuteAsync(DesktopTaskImportPreview preview, CancellationToken token)
    {
        // Eligibility and both permission checks are repeated at run time, independent of the
        // checks at arming.
        var request = preview.Task.ToRequest(); ValidateEligible(request);
        new ProductPermissionService().DemandFeature(ProductFeature.DesktopSchedules); ProductPermissionService.DemandCurrent(request);
        var worker = LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。"));
        // Operations that combine inputs get no per-item inputs. Otherwise each preview item
        // becomes one input whose output folder is its relative directory under the request's
        // output directory.
        var batchInputs = request.Operation.CombinesInputs() ? null : preview.Items.Select(item => new BatchConversionInput(
            [item.Path], Path.Combine(request.OutputDirectory, item.OutputRelativeDirectory), item.SourceRoot,
            item.RelativeInputPath is null ? null : [item.RelativeInputPath])).ToArray();
        // Permissions are demanded again before each item conversion. Missing task settings
        // default to a concurrency of 1 and zero retries and failure limit.
        var result = await new BatchConversionRunner().RunAsync(request, new((item, progress, cancellation) => { new ProductPermissionService().DemandFeature(ProductFeature.DesktopSchedules); ProductPermissionService.DemandCurrent(item); return new LegacyBridgeClient().ConvertAsync(item, worker!, progress, cancellation); }), cancellationToken: token, maxConcurrency: preview.Task.MaxConcurrency ?? 1, batchInputs: batchInputs, transientRetries: preview.Task.TransientRetries ?? 0, consecutiveFailureLimit: preview.Task.ConsecutiveFailureLimit ?? 0);
        // Reports and history are written whether or not the batch succeeded.
        var reports = BatchReportWriter.Write(request.OutputDirectory, result); ConversionHistoryStore.Append(result, reports);
        return result.Succeeded ? [reports.JsonLinesPath] : throw new ScheduledBatchFailure([reports.JsonLinesPath]);
    }
    private sealed record Store(int SchemaVersion, IReadOnlyList<DesktopScheduleSaved> Plans);
}
/// <summary>
/// Only MissedPolicy "RunOnce" changes behaviour; any other value, including the default, skips
/// late occurrences.
/// </summary>
public sealed record DesktopScheduleRecurrence(string Frequency, string TimeZoneId, string MissedPolicy = "Skip");
/// <summary>
/// Carries the written report paths so the scheduler can report them after a failed batch.
/// </summary>
public sealed class ScheduledBatchFailure(IReadOnlyList<string> reports) : Exception(UiText.T("定时批次转换未全部成功。")) { public IReadOnlyList<string> Reports { get; } = reports; }
