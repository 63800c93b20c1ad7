/*
 * Freezes imported task groups into self-contained runs and executes a list of them one after
 * another in a desktop session. Freeze deep-copies the group's task spec, applies any in-memory
 * passwords and builds the batch inputs. RunAsync first checks every run: failure limit, request
 * bounds, optional preflight, authorization, storage policy, and that no planned output lands on
 * any run's source file. Only then does it convert each run in order. Each run's reports are
 * written and appended to history, and the loop stops early on a failure limit, cancellation or a
 * stop-after-current request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

public sealed record DesktopMixedTaskRun(
    ConversionRequest Request,
    IReadOnlyList<BatchConversionInput> Inputs,
    bool UseWorker,
    int MaxConcurrency,
    int TransientRetries)
{
    /// <summary>
    /// Left out of JSON so passwords stay in memory only; Freeze builds it with case-insensitive
    /// keys so path lookups ignore case.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyDictionary<string, string> InputPasswords { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// RunAsync rejects any value below 0 or above 10000 before starting.
    /// </summary>
    public int ConsecutiveFailureLimit { get; init; } = 0;

    public static DesktopMixedTaskRun Freeze(
        DesktopTaskImportGroup group,
        string? inputPassword = null,
        string? ownerPassword = null,
        string? userPassword = null,
        IReadOnlyDictionary<string, string>? inputPasswords = null)
    {
        // A serialize-then-deserialize round trip gives the run its own copy of the spec, so later
        // edits to the group's task object do not reach this run.
        var copy = System.Text.Json.JsonSerializer.Deserialize<ConversionTaskSpec>(
            System.Text.Json.JsonSerializer.Serialize(group.Task, DesktopTaskImport.JsonOptions),
            DesktopTaskImport.JsonOptions)!;
        var request = copy.ToRequest(group.Items.Select(i => i.Path).ToArray());
        // The three passwords go in as one anonymous JSON object, and any omitted password is
        // serialized as null.
        request = BridgeJson.ApplySecrets(
            request,
            System.Text.Json.JsonSerializer.Serialize(new { InputPassword = inputPassword, OwnerPassword = ownerPassword, UserPassword = userPassword }));
        // Combining operations get a single input holding every file. Otherwise each file gets its
        // own absolute output folder, e.g. output C:\out with relative directory a\b gives
        // C:\out\a\b.
        var inputs = request.Operation.CombinesInputs()
            ? new[] { new BatchConversionInput(request.InputFiles, request.OutputDirectory) }
            : group.Items.Select(
                i => new BatchConversionInput(
                    [i.Path],
                    Path.GetFullPath(Path.Combine(request.OutputDirectory, i.OutputRelativeDirectory)),
                    i.SourceRoot,
                    i.RelativeInputPath is null ? null : [i.RelativeInputPath])).ToArray();
        // The worker is forced on when the operation needs Office. A missing concurrency becomes
        // 1, and missing retries or failure limit become 0. Passwords whose keys differ only by
        // case make the case-insensitive dictionary constructor throw.
        return new DesktopMixedTaskRun(
            request,
            BatchConversionInputMapper.Resolve(request, inputs),
            copy.UseWorker == true || request.Operation.RequiresOffice(),
            copy.MaxConcurrency ?? 1,
            copy.TransientRetries ?? 0)
        { ConsecutiveFailureLimit = copy.ConsecutiveFailureLimit ?? 0, InputPasswords = new Dictionary<string, string>((inputPasswords ?? new Dictionary<string, string>()).ToDictionary(p => p.Key, p => p.Value), StringComparer.OrdinalIgnoreCase) };
    }

    /// <summary>
    /// Produces one task spec per batch input, so a per-file run exports one spec per file.
    /// </summary>
    public IReadOnlyList<ConversionTaskSpec> ExportTasks()
    {
        return Inputs
            .Select(input => ConversionTaskSpec.FromRequest(DesktopCopy(input), UseWorker, MaxConcurrency, false, false, false, null, true, true, TransientRetries, ConsecutiveFailureLimit))
            .ToArray();
    }

    /// <summary>
    /// Rebuilds the run's request through a spec with the run's settings, then points it at just
    /// this input's files and output directory.
    /// </summary>
    private ConversionRequest DesktopCopy(BatchConversionInput input)
    {
        return ConversionTaskSpec.FromRequest(
                Request,
                UseWorker,
                MaxConcurrency,
                false,
                false,
                false,
                null,
                true,
                true,
                TransientRetries,
                ConsecutiveFailureLimit)
            .ToRequest(input.InputFiles, input.OutputDirectory);
    }
}

/// <summary>
/// Sequence is the 1-based position of the run in the queue.
/// </summary>
public sealed record DesktopMixedTaskResult(int Sequence, BatchConversionResult Batch, BatchReportPaths Reports);

public static class DesktopMixedTaskQueue
{
    /// <summary>
    /// 独立冻结的任务队列：每项定义、性能模式均独立，仅桌面会话连续执行。
    /// 密码绝不持久化；队列冻结后在内存中重用同一凭据。
    /// </summary>
    public static async Task<IReadOnlyList<DesktopMixedTaskResult>> RunAsync(
        IReadOnlyList<DesktopMixedTaskRun> runs,
        Func<DesktopMixedTaskRun, ConversionExecutor> executor,
        Func<DesktopMixedTaskRun, CancellationToken, Task>? preflight = null,
        Action<ConversionRequest>? authorize = null,
        Action<int, string>? status = null,
        Action<DesktopMixedTaskResult>? completed = null,
        IProgress<string>? progress = null,
        BatchRunControl? control = null,
        CancellationToken cancellationToken = default)
    {
        // Sources from all runs are pooled, so no run's output may overwrite an input of any other
        // run, compared by full path ignoring case.
        var sourcePaths = new HashSet<string>(
            runs.SelectMany(run => run.Request.InputFiles).Select(Path.GetFullPath),
            StringComparer.OrdinalIgnoreCase);
        // The whole queue is validated before anything converts, so one bad run aborts the queue
        // with no partial output.
        foreach (var run in runs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var limit = run.ConsecutiveFailureLimit;
            if (limit < 0 || limit > 10000)
            {
                throw new InvalidDataException(UiText.T("连续失败阈值须为0～10000。"));
            }
            ConversionRequestBoundaryValidator.Validate(run.Request);
            if (preflight is not null)
            {
                await preflight(run, cancellationToken).ConfigureAwait(false);
            }
            (authorize ?? ProductPermissionService.DemandCurrent)(run.Request);
            var plan = ConversionPlanBuilder.Build(run.Request, run.Inputs);
            // Every planned output path is normalized and checked against the pooled sources.
            if (plan.Items.SelectMany(item => item.Outputs).Any(output => sourcePaths.Contains(Path.GetFullPath(output.Path))))
            {
                throw new InvalidOperationException(UiText.T("混合队列输出不能覆盖任意组的原始输入。"));
            }
            ConversionStoragePolicy.Demand(plan.Storage);
        }
        // Runs execute strictly one at a time; concurrency applies only inside a run's own batch.
        var results = new List<DesktopMixedTaskResult>();
        for (var index = 0; index < runs.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Pausing blocks here between runs, and a stop request seen after the pause ends the
            // queue before the next run starts.
            if (control is not null)
            {
                await control.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                if (control.StopAfterCurrentRequested)
                {
                    break;
                }
            }
            var run = runs[index];
            status?.Invoke(index + 1, "Running");
            // Wraps the executor so every request is authorized again at execution time, and
            // executor(run) is called anew for each request.
            var governed = new ConversionExecutor((request, itemProgress, token) =>
            {
                (authorize ?? ProductPermissionService.DemandCurrent)(request);
                return executor(run)(request, itemProgress, token);
            });
            var batch = await new BatchConversionRunner().RunAsync(
                    run.Request,
                    governed,
                    progress,
                    usedWorkerProcess: run.UseWorker,
                    maxConcurrency: run.MaxConcurrency,
                    control: control,
                    inputPasswordResolver: files =>
                    {
                        // A password is supplied only when an input has exactly one file and that
                        // path is in the run's password map; multi-file inputs get null.
                        string? inputPassword;
                        return files.Count == 1
                            && run.InputPasswords.TryGetValue(files[0], out inputPassword)
                            ? inputPassword
                            : null;
                    },
                    batchInputs: run.Inputs,
                    transientRetries: run.TransientRetries,
                    consecutiveFailureLimit: run.ConsecutiveFailureLimit,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // Reports go into the run's own output directory before the history entry is added.
            var reports = BatchReportWriter.Write(run.Request.OutputDirectory, batch);
            ConversionHistoryStore.Append(batch, reports);
            var one = new DesktopMixedTaskResult(index + 1, batch, reports);
            results.Add(one);
            completed?.Invoke(one);
            status?.Invoke(index + 1, batch.Status);
            // The result is recorded and reported before stopping, so the returned list includes
            // the run that hit the limit or saw cancellation.
            if (batch.FailureLimitReached || cancellationToken.IsCancellationRequested)
            {
                break;
            }
            if (control?.StopAfterCurrentRequested == true)
            {
                break;
            }
        }
        // May hold fewer entries than runs when the queue stopped early.
        return results;
    }
}
