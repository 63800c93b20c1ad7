/*
 * Defines groups of watched-folder profiles, checks that their directories cannot feed one
 * another, stores a group as JSON of at most 1 MiB, and runs each profile as its own monitoring
 * session. Load and the runner's constructor both go through Resolve, which rebases relative
 * paths, rewrites each directory into one canonical long-path spelling and then validates, so the
 * overlap checks compare like with like. The runner keeps one Session per profile under a shared
 * lock, and a one-slot semaphore lets only one conversion in the whole group run at a time. With
 * ordered routing all profiles share one input, and a conversion goes ahead only for the profile
 * that the routing selects for the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;
/// <summary>
/// Validate requires Id to be non-empty and unique in its group, and Name to be non-blank, at most
/// 80 characters long and free of control characters.
/// </summary>
public sealed record WatchedFolderProfile(Guid Id, string Name, WatchedFolderSpec Spec);
public sealed class WatchedFolderGroupSpec
{
    /// <summary>
    /// Must be 1 or 2, and 2 exactly when OrderedRouting is true; Validate and ValidateShape reject
    /// any other pairing.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public IReadOnlyList<WatchedFolderProfile> Profiles { get; init; } = Array.Empty<WatchedFolderProfile>();
    /// <summary>
    /// Left out of the JSON while false, so an unordered group is written without this property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OrderedRouting { get; init; }
}
public static class WatchedFolderGroupStore
{
    /// <summary>Schema of a group spec: 2 marks ordered routing, 1 every other group.</summary>
    public const int SchemaVersion = 1;
    public const int OrderedSchemaVersion = 2;
    public const int MaxProfiles = 16;
    /// <summary>
    /// Checked against the UTF-8 size of the JSON on save and against the file length on load,
    /// before any parsing.
    /// </summary>
    public const int MaxBytes = 1024 * 1024;
    [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string shortPath, System.Text.StringBuilder longPath, int length);
    /// <summary>
    /// Throws InvalidDataException on the first broken rule; it checks the group's fields, then
    /// each profile's own spec, then each profile's directories against the profiles before it.
    /// </summary>
    public static void Validate(WatchedFolderGroupSpec spec)
    {
        // The comparison parses as (SchemaVersion == 2) != OrderedRouting, so version 2 without
        // ordered routing fails, and so does version 1 with it.
        if (spec.SchemaVersion is not 1 and not 2 || spec.SchemaVersion == 2 != spec.OrderedRouting || spec.Profiles == null || spec.Profiles.Count > MaxProfiles ||
            spec.Profiles.Any(profile => profile == null || profile.Id == Guid.Empty || string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 80 || profile.Name.Any(char.IsControl) || profile.Spec == null) ||
            spec.Profiles.Select(profile => profile.Id).Distinct().Count() != spec.Profiles.Count)
            throw new InvalidDataException(UiText.T("监视组版本、配置标识或名称无效，最多16项。"));
        // Canonical directory pairs of the profiles checked so far, so each pair of profiles is
        // compared once.
        List<(string In, string Out)> normalized = new();
        foreach (WatchedFolderProfile profile in spec.Profiles)
        {
            WatchedFolderRunner.Validate(profile.Spec);
            // Canonical forms depend on the disk as it is now: reparse points and files in the
            // path are rejected here.
            string inputPath = CanonicalDirectory(profile.Spec.InputDirectory), outputPath = CanonicalDirectory(profile.Spec.OutputDirectory);
            if (Within(inputPath, outputPath))
                throw new InvalidDataException(UiText.T("输入不能在输出目录内或与输出相同。"));
            if (spec.OrderedRouting && Within(outputPath, inputPath))
                throw new InvalidDataException(UiText.T("规则分流的输出须在共享输入目录之外，防止输出循环。"));
            foreach ((string otherInput, string otherOutput) in normalized)
            {
                if (spec.OrderedRouting)
                {
                    // Ordered routing picks among profiles for the same files, so every profile
                    // must name the same input directory, compared without regard to case.
                    if (!inputPath.Equals(otherInput, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(UiText.T("有序分流规则须明确使用同一个输入目录。"));
                    if (Within(outputPath, otherOutput) || Within(otherOutput, outputPath)) throw new InvalidDataException(UiText.T("各规则需要互不交叉的独立输出目录。"));
                    continue;
                }
                // Unordered profiles need fully separate trees: no input or output may equal,
                // contain or lie under any input or output of an earlier profile, in either
                // direction.
                if (Within(inputPath, otherInput) || Within(otherInput, inputPath) || Within(outputPath, otherOutput) || Within(otherOutput, outputPath) ||
                    Within(outputPath, otherInput) || Within(otherInput, outputPath) || Within(otherOutput, inputPath) || Within(inputPath, otherOutput))
                    throw new InvalidDataException(UiText.T("监视配置的输入/输出目录交叉，可能重复转换或形成循环，请使用独立目录。"));
            }
            normalized.Add((inputPath, outputPath));
        }
    }
    /// <summary>
    /// Saves paths as given in the spec; Validate checks them against the current directory, while
    /// Load later resolves them against the file's own folder.
    /// </summary>
    public static void Save(string path, WatchedFolderGroupSpec spec)
    {
        Validate(spec);
        // Builds a copy of the shared options so that turning on indentation leaves
        // DesktopTaskImport.JsonOptions as it was.
        string serialized = JsonSerializer.Serialize(spec, new JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true });
        if (System.Text.Encoding.UTF8.GetByteCount(serialized) > MaxBytes) throw new InvalidDataException(UiText.T("监视组超过1MiB。"));
        AtomicFile.WriteAllText(path, serialized);
    }
    public static WatchedFolderGroupSpec Load(string path)
    {
        // FileShare.Read lets other readers open the file but blocks writers while it is parsed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaxBytes) throw new InvalidDataException(UiText.T("监视组超过1MiB。"));
        WatchedFolderGroupSpec spec = JsonSerializer.Deserialize<WatchedFolderGroupSpec>(stream, DesktopTaskImport.JsonOptions)
            ?? throw new InvalidDataException(UiText.T("监视组为空。"));
        // The folder of the group file is the base passed to ResolvePaths, not the process's
        // current directory.
        return Resolve(spec, Path.GetDirectoryName(Path.GetFullPath(path))!);
    }
    internal static WatchedFolderGroupSpec Resolve(WatchedFolderGroupSpec spec, string folder)
    {
        // Runs first so the projection below never dereferences a null profile, Spec or Task.
        ValidateShape(spec);
        var profiles = spec.Profiles.Select(profile =>
        {
            WatchedFolderSpec raw = WatchedFolderRunner.ResolvePaths(profile.Spec, folder);
            // The with expression keeps Id and Name; only the two directories are canonicalized,
            // and every other setting is copied over unchanged.
            return profile with { Spec = new WatchedFolderSpec
            {
                SchemaVersion = raw.SchemaVersion, InputDirectory = CanonicalDirectory(raw.InputDirectory), OutputDirectory = CanonicalDirectory(raw.OutputDirectory),
                Task = raw.Task, Recursive = raw.Recursive, PollMilliseconds = raw.PollMilliseconds, StableMilliseconds = raw.StableMilliseconds, Filters = raw.Filters
            } };
        }).ToArray();
        var resolved = new WatchedFolderGroupSpec { SchemaVersion = spec.SchemaVersion, Profiles = profiles, OrderedRouting = spec.OrderedRouting };
        // The full rules run on the resolved copy, which is returned instead of the input spec.
        Validate(resolved);
        return resolved;
    }
    private static void ValidateShape(WatchedFolderGroupSpec spec)
    {
        if (spec.SchemaVersion is not 1 and not 2 || spec.SchemaVersion == 2 != spec.OrderedRouting ||
            spec.Profiles == null || spec.Profiles.Count > MaxProfiles || spec.Profiles.Any(profile => profile == null || profile.Spec == null || profile.Spec.Task == null))
            throw new InvalidDataException(UiText.T("监视组结构或版本无效。"));
    }
    /// <summary>
    /// Case-insensitive containment check: with root C:\Data, C:\Data\x and C:\Data match, but
    /// C:\Data2 does not, because the separator is appended before the prefix test.
    /// </summary>
    private static bool Within(string path, string root) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the full path in one spelling per folder, with no trailing separator except on a
    /// drive root; it throws if any existing part is a reparse point or a file.
    /// </summary>
    internal static string CanonicalDirectory(string path)
    {
        string full = Path.GetFullPath(path).TrimEnd('\\', '/');
        // A bare C: means that drive's current directory, so the root separator is put back.
        if (full.Length == 2 && full[1] == ':') full += Path.DirectorySeparatorChar;
        // Walks from the path up to its root; Path.GetDirectoryName returns null at the root,
        // which ends the loop.
        for (string? part = full; part != null; part = Path.GetDirectoryName(part))
            if (Directory.Exists(part) || File.Exists(part))
            {
                if (((File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0))
                    throw new InvalidDataException(UiText.T("监视根路径不能包含重解析目录。"));
            }
        string existing = full;
        var missing = new Stack<string>();
        // Parts that do not exist yet are set aside so that only the existing prefix goes to
        // GetLongPathName.
        while (!Directory.Exists(existing))
        {
            if (File.Exists(existing)) throw new InvalidDataException(UiText.T("监视目录路径指向文件。"));
            missing.Push(Path.GetFileName(existing));
            existing = Path.GetDirectoryName(existing) ?? throw new InvalidDataException(UiText.T("无法解析监视目录根。"));
        }
        var longPath = new System.Text.StringBuilder(32_768);
        // Expands 8.3 short names so that comparisons see one spelling per folder. A return of 0
        // is failure, and a value not below capacity means the buffer was too small. Other systems
        // have no short names, so the path is already the long one there.
        uint length = OperatingSystem.IsWindows() ? GetLongPathName(existing, longPath, longPath.Capacity) : (uint)longPath.Append(existing).Length;
        if (length == 0 || length >= (uint)longPath.Capacity) throw new IOException(UiText.T("无法解析监视目录的真实长路径。"));
        string result = longPath.ToString();
        // Stack enumerates the last push first: for C:\a\b\c where only C:\a exists, c then b are
        // pushed, and the result is rebuilt as C:\a\b\c.
        foreach (string part in missing) result = Path.Combine(result, part);
        result = result.TrimEnd('\\', '/');
        return result.Length == 2 && result[1] == ':' ? result + Path.DirectorySeparatorChar : result;
    }
}
/// <summary>
/// Runs the profiles of a resolved group, one Session each; members that change session state take
/// _sync, and Dispose requires every session to be stopped first.
/// </summary>
public sealed class WatchedFolderGroupRunner : IDisposable
{
    private readonly object _sync = new();
    private readonly Dictionary<Guid, Session> _sessions;
    private readonly IProgress<WatchedFolderGroupNotice>? _notice;
    private readonly ConversionExecutor? _executor;
    private readonly Action<ConversionRequest>? _authorize;
    /// <summary>
    /// One slot shared by all sessions, so at most one conversion in the group is in progress at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _execution = new(1, 1);
    private bool _disposed;
    private readonly WatchedFolderRouting? _routing;
    public WatchedFolderGroupRunner(WatchedFolderGroupSpec spec, IProgress<WatchedFolderGroupNotice>? notice = null, ConversionExecutor? executor = null, Action<ConversionRequest>? authorize = null)
    {
        // Relative directories in the spec are resolved against the current directory at
        // construction time.
        WatchedFolderGroupSpec resolved = WatchedFolderGroupStore.Resolve(spec, Directory.GetCurrentDirectory());
        _sessions = resolved.Profiles.ToDictionary(profile => profile.Id, profile => new Session(profile));
        _notice = notice;
        _executor = executor;
        _authorize = authorize;
        _routing = resolved.OrderedRouting ? new WatchedFolderRouting(resolved) : null;
    }
    public bool IsRunning { get { lock (_sync) return _sessions.Values.Any(session => session.Task is { IsCompleted: false }); } }
    public IReadOnlyList<WatchedFolderProfileState> States { get { lock (_sync) return _sessions.Values.Select(session => new WatchedFolderProfileState(session.Profile.Id, session.State, session.Error)).ToArray(); } }
    /// <summary>
    /// Reads the runner under the lock but captures outside it; gives null once disposed or for an
    /// unknown id.
    /// </summary>
    public WatchedFolderBacklogSnapshot? CaptureBacklog(Guid id, int limit = 500) { WatchedFolderRunner? runner; lock (_sync) runner = !_disposed && _sessions.TryGetValue(id, out Session? session) ? session.Runner : null; return runner?.CaptureBacklog(limit); }
    public Task Start(Guid id, CancellationToken parentToken = default)
    {
        Session session; Task task;
        lock (_sync)
        {
            // An unknown id throws KeyNotFoundException from the indexer; a session that never
            // started has a null Task, which the check below treats as not running.
            DemandAlive(); session = _sessions[id]; task = session.Task!;
            if (task is { IsCompleted: false }) throw new InvalidOperationException(UiText.T("该配置已在监视。"));
            // Revalidates the whole group against the disk as it is now, since directories may
            // have changed since construction.
            WatchedFolderGroupStore.Validate(new WatchedFolderGroupSpec { SchemaVersion = _routing is null ? 1 : 2, OrderedRouting = _routing != null, Profiles = _sessions.Values.Select(value => value.Profile).ToArray() });
            if (_authorize is null) new ProductPermissionService().DemandFeature(ProductFeature.WatchedFolders);
            // The old token source is disposed before a new one is linked to the caller's token,
            // so Stop(id) and the parent token both end this run.
            session.Stop?.Dispose(); session.Stop = CancellationTokenSource.CreateLinkedTokenSource(parentToken);
            // A fresh runner per start means pause state and backlog from an earlier run are not
            // carried over.
            session.Runner = new WatchedFolderRunner(); session.Error = null; session.State = "Monitoring";
            session.Task = Run(session, session.Stop.Token); task = session.Task;
        }
        return task;
    }
    public void Pause(Guid id)
    {
        lock (_sync)
        {
            DemandAlive();
            Session session = _sessions[id];
            // Pauses the runner even when the session is not running; the displayed state only
            // changes for a live task.
            session.Runner.Pause();
            if (session.Task is { IsCompleted: false }) session.State = "Paused";
        }
    }
    public void Resume(Guid id)
    {
        lock (_sync)
        {
            DemandAlive();
            if (_authorize is null) new ProductPermissionService().DemandFeature(ProductFeature.WatchedFolders);
            Session session = _sessions[id];
            session.Runner.Resume();
            if (session.Task is { IsCompleted: false }) session.State = "Monitoring";
        }
    }
    public void RetryFailed(Guid id) { lock (_sync) { DemandAlive(); if (_authorize is null) new ProductPermissionService().DemandFeature(ProductFeature.WatchedFolders); _sessions[id].Runner.RetryFailed(); } }
    public void Stop(Guid id)
    {
        lock (_sync)
        {
            DemandAlive();
            Session session = _sessions[id];
            if (session.Task is { IsCompleted: false }) session.State = "Stopping";
            // Only requests cancellation; Run moves the state to Stopped once the task ends.
            session.Stop?.Cancel();
        }
    }
    /// <summary>
    /// Run catches its own exceptions, so awaiting these tasks outside the lock returns once every
    /// session has wound down.
    /// </summary>
    public async Task StopAllAsync() { Task[] tasks; lock (_sync) { if (_disposed) return; foreach (var session in _sessions.Values) session.Stop?.Cancel(); tasks = _sessions.Values.Where(session => session.Task != null).Select(session => session.Task!).ToArray(); } await Task.WhenAll(tasks).ConfigureAwait(false); }
    private async Task Run(Session session, CancellationToken token)
    {
        WatchedFolderProfile profile = session.Profile;
        // An injected executor wins; otherwise the worker bridge or the in-process engine is
        // chosen, and a missing worker only fails when a file is converted.
        ConversionExecutor actual = _executor ?? (profile.Spec.Task.UseWorker == true
            ? (request, progress, cancellation) => new LegacyBridgeClient().ConvertAsync(request, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")), progress, cancellation)
            : (request, progress, cancellation) => new ConversionEngine().ConvertAsync(request, progress, cancellation));
        try
        {
            // Notices are tagged with this profile's id and name; with ordered routing, the filter
            // passed last accepts a file only when routing selects this profile.
            await session.Runner.RunAsync(profile.Spec, new InlineProgress<WatchedFolderNotice>(notice => _notice?.Report(new WatchedFolderGroupNotice(profile.Id, profile.Name, notice))), token, async (request, progress, cancellation) =>
            {
                session.Runner.MarkBacklogState(request.InputFiles.Single(), "WaitingForDispatch");
                // Fingerprints the source now so that a change while waiting for the shared slot
                // can be detected; Single throws unless there is exactly one input.
                var source = ConversionInputFingerprint.Capture(request.InputFiles.Single());
                lock (_sync) session.State = session.Runner.IsPaused ? "Paused" : "Waiting";
                // A paused session gives the slot back and polls every 100 ms, so it never blocks
                // other profiles while paused.
                while (true)
                {
                    await _execution.WaitAsync(cancellation).ConfigureAwait(false);
                    if (!session.Runner.IsPaused) break;
                    _execution.Release();
                    await Task.Delay(100, cancellation).ConfigureAwait(false);
                }
                try
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (_authorize is null) new ProductPermissionService().DemandFeature(ProductFeature.WatchedFolders);
                    (_authorize ?? ProductPermissionService.DemandCurrent)(request);
                    // The file may have been rewritten while queued; throwing here keeps a stale
                    // fingerprint from being converted.
                    if (!source.MatchesCurrent()) throw new IOException(UiText.T("等待转换期间源文件已变化，将重新检查稳定来源。"));
                    // Routing is asked again with the file's current size and time, and the
                    // conversion is refused if another profile now wins.
                    if (_routing != null) { var file = new FileInfo(request.InputFiles.Single()); if (_routing.Select(file.FullName, file.Length, new DateTimeOffset(file.LastWriteTimeUtc))?.Id != profile.Id) throw new IOException(UiText.T("等待期间规则匹配变化，将重新检查。")); }
                    lock (_sync) session.State = "Converting";
                    session.Runner.MarkBacklogState(request.InputFiles.Single(), "Processing");
                    return await actual(request, progress, cancellation).ConfigureAwait(false);
                }
                finally
                {
                    // Runs only after the slot was taken, so each Release here matches one
                    // successful WaitAsync.
                    lock (_sync) session.State = token.IsCancellationRequested ? "Stopping" : session.Runner.IsPaused ? "Paused" : "Monitoring";
                    _execution.Release();
                }
            }, _authorize, _routing == null ? null : (path, bytes, modified) => _routing.Select(path, bytes, modified)?.Id == profile.Id).ConfigureAwait(false);
            lock (_sync) session.State = "Stopped";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { lock (_sync) session.State = "Stopped"; }
        catch (Exception ex) { lock (_sync) { session.State = "Failed"; session.Error = ex.Message; } }
    }
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Throws while any session is still running; call StopAllAsync first.
            if (_sessions.Values.Any(session => session.Task is { IsCompleted: false })) throw new InvalidOperationException(UiText.T("请先停止所有监视。"));
            _disposed = true;
            foreach (var session in _sessions.Values) session.Stop?.Dispose();
            _execution.Dispose();
        }
    }
    private void DemandAlive() { if (_disposed) throw new ObjectDisposedException(nameof(WatchedFolderGroupRunner)); }
    /// <summary>
    /// Mutable fields are read and written under the runner's _sync; Runner is replaced on each
    /// Start.
    /// </summary>
    private sealed class Session { public readonly WatchedFolderProfile Profile; public WatchedFolderRunner Runner; public CancellationTokenSource? Stop; public Task? Task; public string State; public string? Error; public Session(WatchedFolderProfile profile) { Profile = profile; Runner = new WatchedFolderRunner(); State = "Idle"; } }
    /// <summary>
    /// Calls the action on the reporting thread at once, unlike Progress&lt;T&gt;, which posts to a
    /// captured synchronization context.
    /// </summary>
    private sealed class InlineProgress<T> : IProgress<T> { private readonly Action<T> action; public InlineProgress(Action<T> action) => this.action = action; public void Report(T value) => action(value); }
}
