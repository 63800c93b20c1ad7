/*
 * Watches an input folder and converts each PDF or image file once its size and write time have
 * stayed the same for a set interval. It writes per-file receipts so that unchanged sources are
 * not converted again. RunAsync drives the work: it validates the spec, authorizes, and loads and
 * checks the receipts kept in the output folder. Each poll it discovers inputs, tracks stability
 * per file, hashes stable files and skips those whose receipt still holds, runs the rest through
 * BatchConversionRunner and saves new receipts. A concurrent backlog dictionary mirrors per-file
 * progress for CaptureBacklog, and Pause, Resume and RetryFailed reach the running loop only
 * through interlocked flags. Load, ResolvePaths, Validate and Save handle the JSON configuration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>
/// One instance runs at most one RunAsync at a time; BeginBacklog enforces this and CaptureBacklog
/// may be called from other threads meanwhile.
/// </summary>
public sealed class WatchedFolderRunner
{
    /// <summary>
    /// Keyed by full path, case-insensitive; written by the run loop and read concurrently by
    /// CaptureBacklog.
    /// </summary>
    private readonly ConcurrentDictionary<string, BacklogEntry> _backlog =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 0 means stopped, 2 means a run is resetting state inside BeginBacklog, and 1 means running;
    /// CaptureBacklog treats only 1 as running.
    /// </summary>
    private int _backlogActive;
    /// <summary>
    /// UTC ticks of the last completed backlog scan; 0 means no scan yet and is reported as a null
    /// time.
    /// </summary>
    private long _backlogScanTicks;
    /// <summary>
    /// UTC ticks recorded by EndBacklog, used to freeze item ages once the run stops.
    /// </summary>
    private long _backlogStoppedTicks;
    private int _paused;
    /// <summary>
    /// One-shot request consumed by the loop with Interlocked.Exchange, so several calls between
    /// polls collapse into a single retry.
    /// </summary>
    private int _retryFailed;
    /// <summary>
    /// Assigned by RunAsync; until then it is null, so Resume and RetryFailed skip the permission
    /// check. It stays set after the run ends.
    /// </summary>
    private Action _authorizeControl;

    /// <summary>
    /// Entries are ordered by first sighting, then by path, and cut to limit (1 to 1000). When
    /// stopped, each item reads "Stopped" and the per-state counts are 0, but the total still
    /// counts entries left from the last run because EndBacklog does not clear them. A Processing
    /// item's age runs only up to when it entered that state. Others age up to now, or up to the
    /// stop time: first seen at 10:00:00 and stopped at 10:00:05 gives 5000 ms whenever captured.
    /// </summary>
    public WatchedFolderBacklogSnapshot CaptureBacklog(int limit = 500)
    {
        if (limit < 1 || limit > 1000)
            throw new ArgumentOutOfRangeException(nameof(limit));
        var now = DateTimeOffset.UtcNow;
        var running = Volatile.Read(ref _backlogActive) == 1;
        // Copying once gives a point-in-time set, so the total, the counts and the items all
        // describe the same entries.
        var entries = _backlog.ToArray().Select(pair => pair.Value).ToArray();
        var stopped = Interlocked.Read(ref _backlogStoppedTicks);
        var elapsedAt = !running && stopped > 0
            ? new DateTimeOffset(stopped, TimeSpan.Zero) : now;
        var scan = Interlocked.Read(ref _backlogScanTicks);
        var items = entries.OrderBy(entry => entry.FirstObservedUtc)
            .ThenBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase).Take(limit)
            .Select(entry => new WatchedFolderBacklogItem(entry.Path, running ? entry.State : "Stopped",
                entry.FirstObservedUtc, entry.StateChangedUtc,
                Math.Max(0L, (long)((entry.State == "Processing" ? entry.StateChangedUtc : elapsedAt)
                - entry.FirstObservedUtc).TotalMilliseconds))).ToArray();
        return new(running, IsPaused, now, scan == 0 ? null : new(scan, TimeSpan.Zero),
            entries.Length, running ? entries.Count(e => e.State == "WaitingForStable") : 0,
            running ? entries.Count(e => e.State == "WaitingForDispatch") : 0,
            running ? entries.Count(e => e.State == "Processing") : 0, Array.AsReadOnly(items));
    }

    /// <summary>
    /// The 0-to-2 compare-exchange rejects a second concurrent run; while the state is 2, snapshots
    /// report not running as the backlog and timestamps are reset, and only then is 1 published.
    /// </summary>
    private void BeginBacklog()
    {
        if (Interlocked.CompareExchange(ref _backlogActive, 2, 0) != 0)
            throw new InvalidOperationException(UiText.T("同一个监视器不能重复启动。"));
        _backlog.Clear();
        Interlocked.Exchange(ref _backlogScanTicks, 0);
        Interlocked.Exchange(ref _backlogStoppedTicks, 0);
        Volatile.Write(ref _backlogActive, 1);
    }

    private void EndBacklog()
    {
        // The stop time is written before the flag drops, so a reader that sees the flag at 0 also
        // finds the stop time.
        Interlocked.Exchange(ref _backlogStoppedTicks, DateTimeOffset.UtcNow.Ticks);
        Volatile.Write(ref _backlogActive, 0);
    }

    /// <summary>
    /// A new entry gets both timestamps set to now. Marking the same state again keeps the old
    /// record, so StateChangedUtc marks the last real transition and repeated WaitingForStable
    /// marks across polls do not reset it.
    /// </summary>
    internal void MarkBacklogState(string path, string state)
    {
        path = Path.GetFullPath(path);
        var now = DateTimeOffset.UtcNow;
        _backlog.AddOrUpdate(path, _ => new(path, state, now, now),
            (_, old) => old.State == state ? old : old with { State = state,
                StateChangedUtc = now });
    }

    private void RemoveBacklog(string path) =>
        _backlog.TryRemove(Path.GetFullPath(path), out _);

    /// <summary>
    /// Reconciles the backlog with this poll's candidate files. It drops entries no longer present
    /// and processed files with no pending change event. A file is marked WaitingForDispatch only
    /// when it is tracked, unprocessed, has no pending event, has a nonzero length and has been
    /// stable long enough. Example: with 2000 ms, stable since 10:00:00 and now 10:00:02.5, the
    /// 2500 ms difference qualifies. It runs before the processing pass of the same poll, so a file
    /// seen for the first time shows as WaitingForStable.
    /// </summary>
    private void ObserveBacklog(IEnumerable<string> paths,
        Dictionary<string, Observed> observed, ConcurrentDictionary<string, byte> changes,
        int stableMilliseconds)
    {
        var stableUtc = DateTime.UtcNow;
        var present = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        foreach (var path in _backlog.Keys.Where(path => !present.Contains(path)))
            RemoveBacklog(path);
        foreach (var path in present)
        {
            var changed = changes.ContainsKey(path);
            observed.TryGetValue(path, out var state);
            if (state is { Processed: true } && !changed)
            {
                RemoveBacklog(path);
                continue;
            }
            var dispatchable = state is { Processed: false } && !changed
                && state.Stamp.Item1 > 0
                && (stableUtc - state.StableSince).TotalMilliseconds >= stableMilliseconds;
            MarkBacklogState(path, dispatchable ? "WaitingForDispatch" : "WaitingForStable");
        }
        Interlocked.Exchange(ref _backlogScanTicks, DateTimeOffset.UtcNow.Ticks);
    }

    public bool IsPaused => Volatile.Read(ref _paused) != 0;

    /// <summary>
    /// Pausing needs no permission; Resume and RetryFailed call the authorization closure first, so
    /// a failed demand throws before the flag changes.
    /// </summary>
    public void Pause() => Interlocked.Exchange(ref _paused, 1);

    public void Resume()
    {
        _authorizeControl?.Invoke();
        Interlocked.Exchange(ref _paused, 0);
    }

    public void RetryFailed()
    {
        _authorizeControl?.Invoke();
        Interlocked.Exchange(ref _retryFailed, 1);
    }

    /// <summary>
    /// Validates before writing, so a rejected spec never reaches disk; the shared JSON options are
    /// copied to add indentation without altering them.
    /// </summary>
    public static void Save(string path, WatchedFolderSpec spec)
    {
        Validate(spec);
        AtomicFile.WriteAllText(Path.GetFullPath(path), JsonSerializer.Serialize(spec,
            new JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true }));
    }

    /// <summary>
    /// Size is checked before reading, and relative paths are resolved against the configuration
    /// file's own folder.
    /// </summary>
    public static WatchedFolderSpec Load(string path)
    {
        path = Path.GetFullPath(path);
        if (new FileInfo(path).Length > 1024L * 1024)
            throw new InvalidDataException("Watch configuration exceeds 1 MiB.");
        return ResolvePaths(JsonSerializer.Deserialize<WatchedFolderSpec>(File.ReadAllText(path),
                DesktopTaskImport.JsonOptions) ?? throw new InvalidDataException("Empty watch configuration."),
            Path.GetDirectoryName(path));
    }

    /// <summary>
    /// Example: with folder C:\cfg and InputDirectory "in", the result is C:\cfg\in. Task and
    /// Filters are rebuilt through JSON round trips, so the returned spec shares no mutable objects
    /// with the input, and only toolsDirectory is replaced on the task node.
    /// </summary>
    internal static WatchedFolderSpec ResolvePaths(WatchedFolderSpec spec, string folder)
    {
        string Resolve(string value) => Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(folder, value));
        var taskNode = JsonSerializer.SerializeToNode(spec.Task, DesktopTaskImport.JsonOptions)!.AsObject();
        if (!string.IsNullOrEmpty(spec.Task.ToolsDirectory))
            taskNode["toolsDirectory"] = Resolve(spec.Task.ToolsDirectory!);
        var resolved = new WatchedFolderSpec
        {
            SchemaVersion = spec.SchemaVersion,
            InputDirectory = Resolve(spec.InputDirectory),
            OutputDirectory = Resolve(spec.OutputDirectory),
            Task = JsonSerializer.Deserialize<ConversionTaskSpec>(taskNode.ToJsonString(), DesktopTaskImport.JsonOptions)!,
            Recursive = spec.Recursive,
            PollMilliseconds = spec.PollMilliseconds,
            StableMilliseconds = spec.StableMilliseconds,
        };
        resolved.Filters = spec.Filters is null ? null
            : JsonSerializer.Deserialize<WatchedFolderFilters>(JsonSerializer.Serialize(spec.Filters, DesktopTaskImport.JsonOptions),
                DesktopTaskImport.JsonOptions);
        Validate(resolved);
        return resolved;
    }

    /// <summary>
    /// Requires schema version 1, a task, an existing input folder, a non-blank output folder, a
    /// poll interval of 100 to 10000 ms, and a stable interval between the poll interval and 60000
    /// ms. For example, poll 500 with stable 300 is rejected. The input folder may not equal or sit
    /// inside the output folder.
    /// </summary>
    public static void Validate(WatchedFolderSpec spec)
    {
        WatchedFolderFilterPolicy.Validate(spec.Filters);
        if (spec.SchemaVersion != 1 || spec.Task is null || !Directory.Exists(spec.InputDirectory)
            || string.IsNullOrWhiteSpace(spec.OutputDirectory) || spec.PollMilliseconds is < 100 or > 10000
            || spec.StableMilliseconds < spec.PollMilliseconds || spec.StableMilliseconds > 60000)
            throw new InvalidDataException("Watch configuration requires an existing input folder, output folder and supported stability interval.");
        if (IsWithin(Path.GetFullPath(spec.InputDirectory), Path.GetFullPath(spec.OutputDirectory)))
            throw new InvalidDataException(UiText.T("监视目录不能等于输出目录或位于输出目录里面。"));
        if (spec.Task.ConsecutiveFailureLimit is > 0)
            throw new NotSupportedException(UiText.T("连续失败停止只适用于有限批次；监视目录不跨文件累计此阈值。"));
        // The task must not carry its own inputs, output, preset or retry and resume sources,
        // dry-run or stop-on-error, because RunAsync supplies each discovered file and the
        // configured output itself.
        if (spec.Task.InputFiles?.Count > 0 || spec.Task.InputFolder is not null
            || spec.Task.OutputDirectory is not null || spec.Task.PresetName is not null
            || spec.Task.RetryFailedSource is not null || spec.Task.RetryLowQualitySource is not null
            || spec.Task.ResumeSource is not null || spec.Task.DryRun == true || spec.Task.StopOnError == true)
            throw new InvalidDataException("Watch template uses discovered input and configured output; remove task input/output or execution references.");
        if (!string.IsNullOrEmpty(spec.Task.InputPassword)
            || !string.IsNullOrEmpty(spec.Task.OwnerPassword)
            || !string.IsNullOrEmpty(spec.Task.UserPassword))
            throw new InvalidDataException(UiText.T("监视配置不接受密码；加密文件请在普通队列手动处理。"));
        // The request is built with no inputs purely to check the operation and its parameters.
        var request = spec.Task.ToRequest(Array.Empty<string>(), spec.OutputDirectory);
        ConversionRequestBoundaryValidator.Validate(request);
        if (OperationCatalog.Get(request.Operation).RequiresOffice)
            throw new NotSupportedException(UiText.T("监视目录不运行Office COM转换；此操作请使用普通队列。"));
        if (request.Operation.CombinesInputs())
            throw new NotSupportedException(UiText.T("监视目录只支持单文件转换，不支持合并组。"));
        // These sample names probe the operation's file predicate; at least one must be accepted,
        // so operations taking no PDF or image input are refused.
        var samples = new[] { "sample.pdf", "sample.png", "sample.jpg", "sample.bmp",
            "sample.tif", "sample.gif" };
        if (!samples.Any(OperationInputFilters.CreateFilePredicate(request.Operation)))
            throw new NotSupportedException(UiText.T("监视目录仅处理PDF/图片操作，不运行Office自动化服务。"));
        // Every enum-typed public property must hold a defined value, catching numbers
        // deserialized into enums.
        foreach (var p in typeof(ConversionRequest).GetProperties().Where(p => p.PropertyType.IsEnum))
            if (!Enum.IsDefined(p.PropertyType, p.GetValue(request)!))
                throw new InvalidDataException("Invalid watch enum parameter.");
    }

    public async Task RunAsync(WatchedFolderSpec spec, IProgress<WatchedFolderNotice>? notice = null,
        CancellationToken token = default, ConversionExecutor? executor = null,
        Action<ConversionRequest>? authorize = null,
        Func<string, long, DateTimeOffset, bool>? inputFilter = null)
    {
        // Kept outside the try so a duplicate start throws without running EndBacklog, which would
        // mark the active run as stopped.
        BeginBacklog();
        try
        {
        Validate(spec);
        var inputRoot = Path.GetFullPath(spec.InputDirectory);
        var outputRoot = Path.GetFullPath(spec.OutputDirectory);
        var matcher = WatchedFolderFilterPolicy.Create(spec.Filters);
        var template = spec.Task.ToRequest(Array.Empty<string>(), outputRoot);
        // Missing tools end the run before any watching starts, with the detector's reason as the
        // message.
        var capabilities = new CapabilityDetector().Detect(tools: template.ToolsDirectory);
        var preflightReason = capabilities.GetUnavailableReason(template.Operation);
        if (preflightReason is not null) throw new NotSupportedException(preflightReason);
        // A fictitious input, named with the operation's first search extension, lets
        // authorization run before any real file is seen.
        var probe = spec.Task.ToRequest(new[] { Path.Combine(inputRoot,
            "authorization-probe" + OperationInputFilters.GetFolderSearchPatterns(template.Operation).Select(Path.GetExtension).First()) },
            outputRoot);
        // Without an authorize callback, the closure demands the watched-folder feature and then
        // the current-permission check on the probe; with a callback, only the callback runs. It
        // is called at start, each poll, around each conversion, and by Resume and RetryFailed.
        _authorizeControl = () =>
        {
            if (authorize is null)
                new ProductPermissionService((LegacyLicenseService?)null).DemandFeature(ProductFeature.WatchedFolders);
            (authorize ?? ProductPermissionService.DemandCurrent)(probe);
        };
        _authorizeControl();
        Directory.CreateDirectory(outputRoot);
        // Receipts sit in the output folder under a name derived from the configuration; files
        // over 10 MiB are refused before reading.
        var receiptPath = GetReceiptPath(spec);
        if (File.Exists(receiptPath) && new FileInfo(receiptPath).Length > 10L * 1024 * 1024)
            throw new InvalidDataException("Watch receipts exceed 10 MiB; existing history was retained.");
        var persisted = File.Exists(receiptPath)
            ? JsonSerializer.Deserialize<List<WatchedFolderReceipt>>(File.ReadAllText(receiptPath), DesktopTaskImport.JsonOptions)
              ?? throw new InvalidDataException("Empty watch receipts.")
            : new List<WatchedFolderReceipt>();
        // Any invalid receipt aborts the run without rewriting the file. The rules are at most
        // 10000 receipts, a 64-character lowercase hex hash (matching the x2 formatting used when
        // hashing), an input under the input root but not under the output root, outputs under the
        // output root with fingerprints, and status Succeeded or Failed only.
        if (persisted.Count > 10000 || persisted.Any(r =>
            r is null || r.Outputs is null || r.SourceSha256 is null || r.SourceSha256.Length != 64
            || !r.SourceSha256.All("0123456789abcdef".Contains) || !IsWithin(r.InputFile, inputRoot)
            || IsWithin(r.InputFile, outputRoot) || r.Outputs.Any(output => output is null
            || output.Fingerprint is null || !IsWithin(output.Path, outputRoot))
            || r.Status is not ("Succeeded" or "Failed")))
            throw new InvalidDataException("Invalid watch receipts; existing file was retained.");
        // Two receipts for the same path (case-insensitive) make ToDictionary throw.
        var saved = persisted.ToDictionary(r => r.InputFile, StringComparer.OrdinalIgnoreCase);

        // Paths touched by watcher events, written on watcher threads; the byte value is unused.
        var changes = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        // Loop-only state per file: its (length, last-write ticks) stamp, when that stamp was
        // first seen, and whether it was handled.
        var observed = new Dictionary<string, Observed>(StringComparer.OrdinalIgnoreCase);
        // Set by the watcher's Error event; the loop then clears observed, so every file restarts
        // stability tracking and is rehashed, since events may have been lost.
        var overflow = 0;
        void Enqueue(object s, FileSystemEventArgs args)
        {
            // Events under the output root or with unsupported extensions are ignored.
            if (!IsWithin(args.FullPath, outputRoot) && Allowed(args.FullPath, template.Operation)) changes[args.FullPath] = 0;
        }
        using var watcher = new FileSystemWatcher(inputRoot)
        {
            IncludeSubdirectories = spec.Recursive,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = false,
        };
        watcher.Created += Enqueue;
        watcher.Changed += Enqueue;
        watcher.Renamed += (_, args) => Enqueue(null!, args);
        watcher.Error += (_, _) => Interlocked.Exchange(ref overflow, 1);
        // Raising starts only after all handlers are attached.
        watcher.EnableRaisingEvents = true;
        var worker = spec.Task.UseWorker == true;
        executor ??= worker
            ? (item, progress, cancellation) => new LegacyBridgeClient().ConvertAsync(item,
                LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException("Worker not found."),
                progress, cancellation)
            : (item, progress, cancellation) => new ConversionEngine().ConvertAsync(item,
                progress, cancellation);
        // Rewrites the whole receipt set atomically each time.
        void SaveReceipts() => AtomicFile.WriteAllText(receiptPath,
            JsonSerializer.Serialize(saved.Values.ToArray(), DesktopTaskImport.JsonOptions));

        while (!token.IsCancellationRequested)
        {
            // A failed permission check here ends the run.
            _authorizeControl();
            if (Interlocked.Exchange(ref _retryFailed, 0) != 0)
            {
                // Dropping failed receipts and their observed state sends those files back through
                // stability, hashing and conversion.
                foreach (var key in saved.Where(pair => pair.Value.Status == "Failed").Select(pair => pair.Key).ToArray())
                {
                    saved.Remove(key);
                    observed.Remove(key);
                }
                SaveReceipts();
            }
            if (Interlocked.Exchange(ref overflow, 0) != 0) observed.Clear();
            // While paused nothing is discovered, but the flags above and the delay still run each
            // poll.
            if (!IsPaused)
            {
                QueueInputDiscoveryResult result;
                try
                {
                    result = QueueInputDiscovery.Discover(template.Operation, outputRoot,
                        new[] { inputRoot }, new QueueInputDiscoveryOptions(spec.Recursive, true), cancellationToken: token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                // Remaining issues are reported again on every poll in which discovery finds them.
                foreach (var issue in result.Issues.Where(
                    i => i.Code != "NoMatches" && i.Code != "ExcludedDirectory"))
                    notice?.Report(new WatchedFolderNotice(issue.Path, "ScanWarning",
                        Array.Empty<string>(), null, issue.Message));
                var present = new HashSet<string>(result.Items.Select(i => i.InputFile),
                    StringComparer.OrdinalIgnoreCase);
                // Files no longer discovered are forgotten, so a file that reappears starts over.
                foreach (var path in observed.Keys.Where(path => !present.Contains(path)).ToArray())
                    observed.Remove(path);
                ObserveBacklog(result.Items.Where(
                    i => Allowed(i.InputFile, template.Operation)).Select(i => i.InputFile)
                    .Where(path =>
                    {
                        // Files that vanish or deny access between discovery and this check are
                        // left out of the backlog.
                        try
                        {
                            var info = new FileInfo(path);
                            return info.Exists
                                && matcher.Matches(info.Name, info.Length, new DateTimeOffset(info.LastWriteTimeUtc), out _)
                                && (inputFilter?.Invoke(path, info.Length,
                                    new DateTimeOffset(info.LastWriteTimeUtc)) ?? true);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            return false;
                        }
                    }), observed, changes, spec.StableMilliseconds);
                foreach (var input in result.Items.Where(i => Allowed(i.InputFile, template.Operation)))
                {
                    if (IsPaused || token.IsCancellationRequested) break;
                    // Separates I/O errors during conversion, which end the run, from errors while
                    // reading or hashing, which are retried.
                    var processing = false;
                    try
                    {
                    var info = new FileInfo(input.InputFile);
                    var stamp = (info.Length, info.LastWriteTimeUtc.Ticks);
                    // Consumes the pending event; a changed file restarts its stability clock
                    // below.
                    var changed = changes.TryRemove(input.InputFile, out _);
                    if (!matcher.Matches(info.Name, info.Length, new DateTimeOffset(info.LastWriteTimeUtc), out _)
                        || inputFilter?.Invoke(input.InputFile, info.Length,
                            new DateTimeOffset(info.LastWriteTimeUtc)) == false)
                    {
                        // Files rejected by the filters are forgotten and leave the backlog.
                        observed.Remove(input.InputFile);
                        RemoveBacklog(input.InputFile);
                        continue;
                    }
                    // A new or changed stamp restarts the clock, and the file is never converted
                    // on the poll that first sees it. Example: with poll 1000 and stable 3000, a
                    // file seen at t=0 that stays unchanged becomes eligible at the first poll
                    // from t=3000 on.
                    if (!observed.TryGetValue(input.InputFile, out var state) || state.Stamp != stamp || changed)
                    {
                        observed[input.InputFile] = new(stamp, DateTime.UtcNow, false);
                        MarkBacklogState(input.InputFile, "WaitingForStable");
                        continue;
                    }
                    // Empty files are skipped on every poll and wait until they gain content.
                    if (state.Processed || info.Length == 0
                        || (DateTime.UtcNow - state.StableSince).TotalMilliseconds < spec.StableMilliseconds) continue;
                    string sourceHash;
                    // Opening with FileShare.Read fails while another process holds write access;
                    // that IOException falls into the non-processing branch, and the file is
                    // retried later.
                    using (var stream = new FileStream(input.InputFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var sha = SHA256.Create())
                        sourceHash = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
                    // Same content with a Failed receipt is skipped until RetryFailed. Same
                    // content with a Succeeded receipt is skipped only while every recorded output
                    // still matches its fingerprint, so a deleted or altered output triggers
                    // reconversion.
                    if (saved.TryGetValue(input.InputFile, out var receipt)
                        && receipt.SourceSha256 == sourceHash
                        && (receipt.Status == "Failed" || receipt.Outputs.All(Matches)))
                    {
                        observed[input.InputFile] = state with { Processed = true };
                        RemoveBacklog(input.InputFile);
                        continue;
                    }
                    token.ThrowIfCancellationRequested();
                    if (IsPaused) break;
                    // From here on, an IOException is rethrown and ends the run.
                    processing = true;
                    MarkBacklogState(input.InputFile, "WaitingForDispatch");
                    // Output mirrors the file's relative subdirectory under the output root.
                    var request = spec.Task.ToRequest(new[] { input.InputFile },
                        Path.Combine(outputRoot, input.OutputRelativeDirectory));
                    _authorizeControl();
                    (authorize ?? ProductPermissionService.DemandCurrent)(request);
                    notice?.Report(new WatchedFolderNotice(input.InputFile, "Running",
                        Array.Empty<string>(), null, null));
                    // Each item is authorized again and marked Processing right before the
                    // executor runs.
                    var item = await new BatchConversionRunner().RunAsync(request, (item, progress, cancellation) =>
                    {
                        _authorizeControl();
                        (authorize ?? ProductPermissionService.DemandCurrent)(item);
                        MarkBacklogState(input.InputFile, "Processing");
                        return executor(item, progress, cancellation);
                    }, usedWorkerProcess: worker, cancellationToken: token).ConfigureAwait(false);
                    _authorizeControl();
                    var reports = BatchReportWriter.Write(request.OutputDirectory, item);
                    // A history failure is reported but does not stop receipt handling.
                    try { ConversionHistoryStore.Append(item, reports); }
                    catch (Exception csv)
                    { notice?.Report(new(input.InputFile, "HistoryWarning", Array.Empty<string>(),
                        reports.JsonLinesPath, csv.Message)); }
                    var statisticsWarning = WatchedFolderStatistics.TryRecord(
                        spec, input.InputFile, sourceHash, item.BatchId, reports.JsonLinesPath);
                    if (statisticsWarning is not null)
                        notice?.Report(new(input.InputFile, "StatisticsWarning",
                            Array.Empty<string>(), reports.JsonLinesPath, statisticsWarning));
                    var outputs = item.Items.SelectMany(item => item.OutputFiles).ToArray();
                    // Skipped items count as failure, and a failure while cancellation is pending
                    // is labelled Canceled, which is never stored.
                    var finalStatus = item.Succeeded && item.SkippedCount == 0
                        ? "Succeeded" : token.IsCancellationRequested ? "Canceled" : "Failed";
                    notice?.Report(new WatchedFolderNotice(input.InputFile, finalStatus,
                        outputs, reports.JsonLinesPath,
                        finalStatus == "Succeeded" ? null : item.Items.FirstOrDefault(item => item.ErrorMessage is not null)?.ErrorMessage
                        ?? "Skipped or failed input; see batch report."));
                    var source = new FileInfo(input.InputFile);
                    // A receipt is stored only when the run was not canceled and the source still
                    // exists with the hash taken before conversion. A failed source must also
                    // still pass the matcher. Every stored source must pass inputFilter. Otherwise
                    // the file is forgotten and observed afresh.
                    if (finalStatus != "Canceled" && source.Exists
                        && (finalStatus == "Succeeded" || matcher.Matches(source.Name, source.Length, new DateTimeOffset(source.LastWriteTimeUtc), out _))
                        && (inputFilter?.Invoke(input.InputFile, source.Length,
                            new DateTimeOffset(source.LastWriteTimeUtc)) ?? true)
                        && ConversionInputFingerprint.Capture(input.InputFile).Sha256 == sourceHash)
                    {
                        // Same cap the loader accepts; exceeding it ends the run rather than
                        // writing a file that could not be loaded again.
                        if (saved.Count >= 10000 && !saved.ContainsKey(input.InputFile))
                            throw new InvalidDataException("Watch receipt limit reached; archive receipts before continuing.");
                        saved[input.InputFile] = new(input.InputFile, sourceHash, finalStatus,
                            outputs.Select(path => new WatchedFolderOutput(path,
                                ConversionOutputFingerprintFactory.Create(path))).ToArray());
                        SaveReceipts();
                        // Keeps the stamp taken before conversion, so a later edit shows as a new
                        // stamp.
                        observed[input.InputFile] = state with { Processed = true };
                    }
                    else observed.Remove(input.InputFile);
                    RemoveBacklog(input.InputFile);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // Leaves the file loop; the outer while then exits on the cancelled token.
                        break;
                    }
                    catch (IOException ex)
                    {
                        if (processing)
                        {
                            notice?.Report(new WatchedFolderNotice(input.InputFile, "StorageError",
                                Array.Empty<string>(), null, ex.Message));
                            throw;
                        }
                        // Read or hash errors send the file back to waiting for stability.
                        observed.Remove(input.InputFile);
                        MarkBacklogState(input.InputFile, "WaitingForStable");
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        notice?.Report(new WatchedFolderNotice(input.InputFile, "AccessDenied",
                            Array.Empty<string>(), null, ex.Message));
                        // The zero stamp differs from any real stamp of a file with content, so
                        // the next poll restarts stability tracking and the file is tried again
                        // after the interval.
                        observed[input.InputFile] = new(new(0, 0),
                            DateTime.UtcNow, true);
                        RemoveBacklog(input.InputFile);
                    }
                }
            }
            // Cancellation during the wait ends the run normally.
            try { await Task.Delay(spec.PollMilliseconds, token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        }
        }
        finally { EndBacklog(); }
    }

    /// <summary>
    /// Combines the request fingerprint, the upper-cased input path, the tools folder and the
    /// worker flag, and keeps the first 24 hex digits of the SHA-256 hash. Configurations sharing
    /// an output folder therefore keep separate receipt files, and changing task settings starts a
    /// fresh history.
    /// </summary>
    public static string GetReceiptPath(WatchedFolderSpec spec)
    {
        var input = Path.GetFullPath(spec.InputDirectory);
        var output = Path.GetFullPath(spec.OutputDirectory);
        var request = spec.Task.ToRequest(Array.Empty<string>(), output);
        var identity = $"{ConversionRequestFingerprint.Compute(request)}|{input.ToUpperInvariant()}|{request.ToolsDirectory.ToUpperInvariant()}|{spec.Task.UseWorker}";
        using var sha = SHA256.Create();
        var fingerprint = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(identity)).Select(value => value.ToString("x2"))).Substring(0, 24);
        return Path.Combine(output, ".office3-watch-receipts-" + fingerprint + ".json");
    }

    /// <summary>
    /// A file must have one of these extensions and also pass the operation's own predicate.
    /// </summary>
    private static bool Allowed(string path, ConversionOperation operation)
    {
        var extension = Path.GetExtension(path);
        return new[] { ".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif", ".webp" }
            .Contains(extension, StringComparer.OrdinalIgnoreCase)
            && OperationInputFilters.CreateFilePredicate(operation)(path);
    }

    /// <summary>
    /// Compares full paths case-insensitively after trimming trailing separators. Example: under
    /// root C:\out, the path C:\out\a.pdf is within it, while C:\output\a.pdf is not, because a
    /// separator must follow the root.
    /// </summary>
    private static bool IsWithin(string path, string root) =>
        string.Equals(Path.GetFullPath(path).TrimEnd('\\', '/'), Path.GetFullPath(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
        || Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An output that cannot be read counts as changed, which leads to reconversion.
    /// </summary>
    private static bool Matches(WatchedFolderOutput output)
    {
        try { return ConversionOutputFingerprintFactory.Matches(output.Path, output.Fingerprint); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private sealed record BacklogEntry(string Path, string State, DateTimeOffset FirstObservedUtc,
        DateTimeOffset StateChangedUtc);

    /// <summary>
    /// Stamp holds (length, last-write UTC ticks); StableSince is when that stamp was first seen.
    /// </summary>
    private sealed record Observed((long, long) Stamp, DateTime StableSince, bool Processed);
}
