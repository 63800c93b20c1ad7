/*
 * Runs multi-step conversion pipelines in which each step converts the files produced by earlier
 * steps, and also loads, saves and preflights pipeline definitions. RunAsync and
 * RunWithPermissionsAsync both enter RunCoreAsync. It hands specs with Routes to the routed
 * executor and runs the rest as a linear chain. Both executors follow the same per-step order:
 * authorize, try checkpoint reuse, run the batch, write the batch report, record the step, and
 * rewrite the pipeline JSON report. They share StepDirectory for output locations and
 * ExpandOutputs for turning a step's outputs into the next step's inputs. ValidateStructure is the
 * common gate used by Load, Save, Validate and both executors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

public static class ConversionPipeline
{
    /// <summary>
    /// Holds a read-only FileStream open on each pinned file with FileShare.Read until disposal.
    /// While the guard lives, any other open that asks for write access fails. Files are keyed by
    /// full path, compared case-insensitively.
    /// </summary>
    private sealed class PipelineReadGuards : IDisposable
    {
        private readonly Dictionary<string, FileStream> _files = new(StringComparer.OrdinalIgnoreCase);
        public void Pin(IEnumerable<string> paths, CancellationToken token)
        {
            foreach (var source in paths)
            {
                // Cancellation is checked before each file, so a long input list stops part way
                // instead of pinning everything first.
                token.ThrowIfCancellationRequested();
                var full = Path.GetFullPath(source);
                // A path already pinned is skipped. Without this, Dictionary.Add would throw on
                // the duplicate key.
                if (_files.ContainsKey(full)) continue;
                // The reparse check runs before the stream is opened. If it throws, that path is
                // never added, and streams already pinned stay owned by the guard.
                OwnedIntermediateFile.RejectReparse(full);
                // FileMode.Open throws when the file is missing. The exception stops Pin, and any
                // streams opened so far are closed later by Dispose.
                _files.Add(full, new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
        }
        /// <summary>
        /// Closes every pinned stream at once. The using declarations in the routed executor tie
        /// this to the end of the run.
        /// </summary>
        public void Dispose() { foreach (var stream in _files.Values) stream.Dispose(); }
    }

    /// <summary>
    /// Routed executor. Each step index has a route whose SourceStep is 0 for the pipeline inputs
    /// or n for step n's outputs. The sources dictionary maps step numbers to their usable files. A
    /// step whose source has no entry is skipped, and so are its dependents. PipelineRouting
    /// decides which steps sharing a source actually run.
    /// </summary>
    private static async Task<ConversionPipelineResult> RunConditionalCoreAsync(
        ConversionPipelineSpec supplied, IProgress<string>? progress, CancellationToken token,
        Func<int, string?>? secrets, ConversionExecutor? executor, Action<ConversionRequest>? authorize,
        bool resume, ProductPermissionService? permissions)
    {
        // A host callback and a permission service are mutually exclusive. Passing neither falls
        // back to a fresh ProductPermissionService below.
        if (authorize is not null && permissions is not null)
            throw new ArgumentException("Choose one authorization policy.");
        // Serializing and then deserializing with the same options builds a separate object graph.
        // The run therefore reads its own spec objects rather than the caller's instance.
        var spec = System.Text.Json.JsonSerializer.Deserialize<ConversionPipelineSpec>(
            System.Text.Json.JsonSerializer.Serialize(supplied, DesktopTaskImport.JsonOptions), DesktopTaskImport.JsonOptions)!;
        var policy = permissions ?? new ProductPermissionService();
        var demand = authorize ?? policy.Demand;
        token.ThrowIfCancellationRequested();
        ValidateStructure(spec);
        // The pipeline feature check applies only under the permission service. A host callback
        // replaces both the feature and the per-request checks.
        if (authorize is null) policy.DemandFeature(ProductFeature.Pipeline);
        Validate(spec, demand);
        using var guards = new PipelineReadGuards();
        // ForkSources is non-null only for schema 3, as enforced by ValidateStructure. The
        // original inputs are pinned so that several fork branches read the same unchanged files.
        if (spec.ForkSources is not null) guards.Pin(spec.InputFiles, token);
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(spec.OutputDirectory);
        var id = Guid.NewGuid().ToString("N");
        var report = Path.Combine(spec.OutputDirectory, "pipeline-" + id + ".json");
        // Task.Run's token only prevents the open from starting when cancellation has already been
        // requested. Once Open is running it completes, and the store is disposed when the method
        // exits.
        using var safe = await Task.Run(() => PipelineCheckpointStore.Open(spec, resume), token).ConfigureAwait(false);
        var final = new List<PipelineStepResult>();
        // Key 0 holds the pipeline inputs. Later keys are added only for steps whose outputs may
        // feed other steps.
        var sources = new Dictionary<int, string[]> { [0] = spec.InputFiles.ToArray() };
        // Rewrites the whole report each time from the full result list. After any step, the file
        // on disk therefore reflects every step decided so far.
        static void Save(ConversionPipelineSpec s, string p, string i, string state,
            IReadOnlyList<PipelineStepResult> r)
            => AtomicFile.WriteAllText(p, System.Text.Json.JsonSerializer.Serialize(new ConversionPipelineResult(i, state, r, p),
                new System.Text.Json.JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true }));
        // Intermediate saves carry "Running". The real outcome is computed only after the loop.
        string state = "Running";
        for (var index = 0; index < spec.Steps.Count; index++)
        {
            var step = spec.Steps[index];
            var route = spec.Routes![index];
            // available is meaningful only when hasSource is true. Otherwise no step is selected
            // and the step is skipped below.
            var hasSource = sources.TryGetValue(route.SourceStep, out var available);
            var selected = hasSource ? PipelineRouting.SelectedSteps(spec, route.SourceStep, available!) : Array.Empty<int>();
            var thisStepSelected = selected.Contains(index + 1);
            var fork = PipelineRouting.IsFork(spec, route.SourceStep);
            // Example: steps 2 and 3 both route from step 1, there is no fork, and only step 3
            // matches, so selected = [3]. For index 1, thisStepSelected is false and selectedStep
            // becomes 3, traced as OtherBranchSelected. Under a fork, a non-selected step records
            // no selected step.
            int? selectedStep = thisStepSelected ? index + 1 : fork ? null : selected.Count > 0 ? selected[0] : null;
            var trace = new PipelineRouteTrace(route.SourceStep, selectedStep,
                !hasSource ? "SourceUnavailable" : thisStepSelected ? fork ? "ForkSelected" : "FirstMatchingBranch"
                : fork || selected.Count == 0 ? "ConditionNotMatched" : "OtherBranchSelected");
            // Skipped steps add no sources entry, so any step routed from them becomes
            // SkippedDependency. The status precedence is cancellation, then missing source, then
            // branch.
            if (!hasSource || !thisStepSelected || token.IsCancellationRequested)
            {
                var skipped = new PipelineStepResult(index + 1, step.Operation,
                    token.IsCancellationRequested ? "SkippedCanceled" : !hasSource ? "SkippedDependency" : "SkippedBranch",
                    Array.Empty<string>(), null, null, null) { Route = trace };
                final.Add(skipped);
                // The skip is recorded in the checkpoint store before the report is rewritten,
                // which keeps the two in step for a later resume.
                safe.RecordSkip(index, skipped);
                Save(spec, report, id, state, final);
                continue;
            }
            try
            {
            // Permissions are re-checked before each executed step. Anything thrown here or below
            // lands in the catch and yields a Failed or Canceled result for this step.
            if (authorize is null) policy.DemandFeature(ProductFeature.Pipeline);
            var inputs = available!;
            var request = step.ToRequest(inputs, StepDirectory(spec, index));
            // The last argument tells the validator whether this request consumes the original
            // pipeline inputs (source 0) rather than another step's outputs.
            PipelineRouting.ValidateRequest(request, index + 1, route.SourceStep == 0);
            // Demand runs before Reuse, so outputs restored from a checkpoint are authorized just
            // like freshly produced ones.
            demand(request);
            var reused = safe.Reuse(index, inputs);
            if (reused is not null)
            {
                final.Add(reused with { Route = trace });
                // Reused outputs become a source exactly as fresh ones do. When this step feeds a
                // fork, its outputs are pinned too.
                sources[index + 1] = ExpandOutputs(reused.OutputFiles, step.PerPageOcrOptions);
                if (PipelineRouting.IsFork(spec, index + 1)) guards.Pin(sources[index + 1], token);
                Save(spec, report, id, state, final);
                continue;
            }
            // On resume, earlier partial outputs may already exist. Switching to unique names
            // keeps Reject from failing the retry.
            if (resume && request.OutputPolicy == OutputPathPolicy.Reject)
                request = step.ToRequest(inputs, StepDirectory(spec, index), OutputPathPolicy.UniqueName);
            // Secrets are supplied per step index and applied after the output-policy choice. The
            // request is demanded again because the secrets change it.
            var memory = secrets?.Invoke(index);
            if (memory is not null) request = BridgeJson.ApplySecrets(request, memory);
            demand(request);
            // Routed sources can disappear between steps, so existence is rechecked right before
            // the run rather than relying on preflight.
            if (request.InputFiles.Any(path => !File.Exists(path))) throw new FileNotFoundException(UiText.T("所选路线来源不存在。"));
            // Begin marks the step as in progress in the checkpoint store. End below closes it
            // with the final result, even in the catch.
            safe.Begin(index, request);
            // Operations that need Office always use the worker process, whatever the step's
            // UseWorker says.
            var useWorker = step.UseWorker is true || request.Operation.RequiresOffice();
            // A supplied executor overrides both built-in choices. The worker locator is resolved
            // lazily, on the first item conversion.
            var actual = executor ?? (useWorker
                ? new ConversionExecutor((r, p, t) => new LegacyBridgeClient().ConvertAsync(r,
                    LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")),
                    p, t))
                : (r, p, t) => new ConversionEngine().ConvertAsync(r, p, t));
            // Wraps the executor so the feature and request checks run again on every call the
            // batch runner makes, not only once per step.
            ConversionExecutor guarded = (r, p, t) =>
            {
                if (authorize is null) policy.DemandFeature(ProductFeature.Pipeline);
                demand(r);
                return actual(r, p, t);
            };
            progress?.Report(UiText.F($"步骤{index + 1}命中来源{route.SourceStep}：{request.Operation}"));
            var batch = await new BatchConversionRunner().RunAsync(request, guarded, progress,
                usedWorkerProcess: useWorker, maxConcurrency: step.MaxConcurrency ?? 1,
                cancellationToken: token,
                transientRetries: step.TransientRetries ?? 0,
                consecutiveFailureLimit: step.ConsecutiveFailureLimit ?? 0).ConfigureAwait(false);
            // Reports are written before history. A history failure surfaces only as a progress
            // warning with the exception type and leaves the step's outcome unchanged.
            var reports = BatchReportWriter.Write(request.OutputDirectory, batch);
            try { ConversionHistoryStore.Append(batch, reports); }
            catch (Exception exception) { progress?.Report(UiText.T("流程历史写入警告：") + exception.GetType().Name); }
            var outputs = batch.Items.SelectMany(item => item.OutputFiles).ToArray();
            // Cancellation wins over everything else. Succeeded additionally requires zero skipped
            // items, so a batch with skipped items counts as Failed.
            var terminal = token.IsCancellationRequested || batch.Status == "Canceled" ? "Canceled"
                : batch.Succeeded && batch.SkippedCount == 0 ? "Succeeded" : "Failed";
            var consumed = new PipelineStepResult(index + 1, step.Operation, terminal, outputs, batch.BatchId,
                    reports.JsonLinesPath, terminal == "Succeeded" ? null : UiText.T("所选步骤失败或取消，请查看原批次报告。"))
                {
                    Route = trace,
                    Trace = PipelineResultTrace.Capture(inputs,
                        route.SourceStep != 0 ? final[route.SourceStep - 1].OutputFiles : Array.Empty<string>(),
                        route.SourceStep, batch, safe.DecisionReason)
                };
            final.Add(consumed);
            safe.End(index, consumed);
            // Only a succeeded step becomes a source. After a failure, steps routed from it see no
            // source and are skipped as dependencies.
            if (terminal == "Succeeded")
            {
                sources[index + 1] = ExpandOutputs(outputs, step.PerPageOcrOptions);
                if (PipelineRouting.IsFork(spec, index + 1)) guards.Pin(sources[index + 1], token);
            }
            }
            catch (Exception exception)
            {
                // Removes any source set before the failure, such as when pinning the outputs
                // threw.
                sources.Remove(index + 1);
                // Drops a result this step already added, so each step keeps exactly one entry and
                // the failure replaces it. Only the exception type is kept, never its message.
                if (final.LastOrDefault()?.Sequence == index + 1) final.RemoveAt(final.Count - 1);
                var failed = new PipelineStepResult(index + 1, step.Operation,
                    token.IsCancellationRequested || exception is OperationCanceledException ? "Canceled" : "Failed",
                    Array.Empty<string>(), null, null,
                    UiText.F($"所选步骤失败（{exception.GetType().Name}），请核对日志和诊断。")) { Route = trace };
                final.Add(failed);
                safe.End(index, failed);
            }
            // The report is rewritten after every executed step, still marked Running.
            Save(spec, report, id, state, final);
        }
        // Skipped statuses do not affect the outcome. A run in which untaken branches were all
        // skipped and the rest succeeded ends Succeeded.
        state = final.Any(result => result.Status == "Canceled") || token.IsCancellationRequested ? "Canceled"
            : final.Any(result => result.Status == "Failed") ? "Failed" : "Succeeded";
        Save(spec, report, id, state, final);
        // Finish runs after the final report is written and receives that report's path.
        safe.Finish(state, report);
        return new ConversionPipelineResult(id, state, final, report);
    }

    /// <summary>
    /// Reads a pipeline file of at most 10 MiB. FileInfo.Length throws when the file is missing.
    /// Relative paths are resolved against the file's own folder: input "in/a.pdf" next to the
    /// pipeline file becomes that folder's in/a.pdf. Steps are rewritten through a JsonNode so that
    /// only the tools directory and the previous OCR workspace change.
    /// </summary>
    public static ConversionPipelineSpec Load(string path)
    {
        path = Path.GetFullPath(path);
        if (new FileInfo(path).Length > 10L * 1024 * 1024) throw new InvalidDataException("Pipeline file exceeds 10 MiB.");
        var spec = System.Text.Json.JsonSerializer.Deserialize<ConversionPipelineSpec>(File.ReadAllText(path),
            DesktopTaskImport.JsonOptions) ?? throw new InvalidDataException("Empty pipeline.");
        var folder = Path.GetDirectoryName(path)!;
        string Resolve(string value) => Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(folder, value));
        var steps = spec.Steps.Select(step =>
        {
            var json = System.Text.Json.JsonSerializer.SerializeToNode(step, DesktopTaskImport.JsonOptions)!.AsObject();
            // Blank tools directories are left untouched and keep their default meaning.
            if (!string.IsNullOrWhiteSpace(step.ToolsDirectory))
                json["toolsDirectory"] = Resolve(step.ToolsDirectory);
            // The previous workspace is rewritten only when per-page OCR options exist in the JSON
            // and the path is non-blank.
            if (json["perPageOcrOptions"] is JsonObject perPage &&
                step.PerPageOcrOptions?.PreviousWorkspaceDirectory is { } previousWorkspace &&
                !string.IsNullOrWhiteSpace(previousWorkspace))
                perPage["previousWorkspaceDirectory"] = Resolve(previousWorkspace);
            return System.Text.Json.JsonSerializer.Deserialize<ConversionTaskSpec>(json.ToJsonString(), DesktopTaskImport.JsonOptions)!;
        }).ToArray();
        // Routes and ForkSources carry over unchanged because they refer to step numbers, not
        // paths.
        var result = new ConversionPipelineSpec
        {
            SchemaVersion = spec.SchemaVersion,
            InputFiles = spec.InputFiles.Select(Resolve).ToArray(),
            OutputDirectory = Resolve(spec.OutputDirectory), Steps = steps, Routes = spec.Routes, ForkSources = spec.ForkSources
        };
        // Only the structure is validated here. Input existence and capabilities are left to
        // Validate.
        ValidateStructure(result);
        return result;
    }

    /// <summary>
    /// Validates before writing, so an invalid spec never replaces an existing file. AtomicFile
    /// does the write, with indented JSON.
    /// </summary>
    public static void Save(string path, ConversionPipelineSpec spec)
    {
        ValidateStructure(spec);
        AtomicFile.WriteAllText(Path.GetFullPath(path), System.Text.Json.JsonSerializer.Serialize(spec, new System.Text.Json.JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true }));
    }

    /// <summary>
    /// Preflight for both pipeline shapes. Routed specs delegate to PipelineRouting.Plan and return
    /// formatted plan rows. Linear specs are simulated step by step: each later step receives
    /// planned placeholder files built from OutputExtensions, so type compatibility, tools, Office
    /// registration and authorization are all checked without converting anything.
    /// </summary>
    public static IReadOnlyList<string> Validate(ConversionPipelineSpec spec, Action<ConversionRequest>? authorize = null)
    {
        ValidateStructure(spec);
        if (spec.InputFiles.Any(path => !File.Exists(path))) throw new FileNotFoundException("Pipeline input was not found.");
        // Each row lists the step number, status, operation, source, selected step (or "none") and
        // the step's output directory.
        if (spec.Routes is not null) return PipelineRouting.Plan(spec, authorize).Select(row => $"{row.Step}. {row.Status}: {spec.Steps[row.Step - 1].Operation}; source={row.SourceStep}; selected={row.SelectedStep?.ToString() ?? "none"} → {StepDirectory(spec, row.Step - 1)}").ToArray();
        var warnings = new List<string>();
        // Within this method, inputs holds placeholder paths after the first step, not real files.
        var inputs = spec.InputFiles.Select(Path.GetFullPath).ToArray();
        for (var index = 0; index < spec.Steps.Count; index++)
        {
            var step = spec.Steps[index];
            var request = step.ToRequest(inputs, StepDirectory(spec, index));
            ConversionRequestBoundaryValidator.Validate(request);
            ConversionRequestValidator.ValidateImagePdfLayout(request);
            // Every input must pass the operation's file filter. A single incompatible planned
            // type rejects the whole chain.
            if (inputs.Any(path => !OperationInputFilters.CreateFilePredicate(request.Operation)(path)))
                throw new InvalidDataException($"Step {index + 1} cannot accept the preceding output types.");
            // Only the first step's input count is real. Later steps see planned files, so the
            // merge count is enforced only at index 0.
            if (request.Operation is ConversionOperation.MergePdf && inputs.Length < 2 && index == 0)
                throw new InvalidDataException("PDF merge needs at least two inputs.");
            authorize?.Invoke(request);
            // Capabilities are detected per step, because each step can name its own tools
            // directory.
            var capability = new CapabilityDetector().Detect(AppContext.BaseDirectory, request.ToolsDirectory);
            var missing = capability.GetUnavailableReason(request.Operation);
            if (missing is not null) throw new NotSupportedException($"Step {index + 1}: {missing}");
            var office = request.Operation.RequiredOfficeProgramId();
            // Type.GetTypeFromProgID with throwOnError false returns null when the ProgID is not
            // registered, which is reported as a missing Office program.
            if (office is not null && Type.GetTypeFromProgID(office, false) is null)
                throw new NotSupportedException($"Step {index + 1} requires installed {office}.");
            if (request.Operation.RequiresSwfTool() && !File.Exists(Path.Combine(request.ToolsDirectory, "p2s.exe")))
                throw new NotSupportedException("SWF tool is unavailable.");
            // Despite the name, warnings collects one plan line per step.
            warnings.Add($"{index + 1}. {request.Operation} → {request.OutputDirectory}");
            // The last step skips this projection. A final operation that OutputExtensions rejects
            // is therefore still allowed. Example: WordToPdf yields a single planned-0.pdf in the
            // step directory.
            if (index + 1 < spec.Steps.Count)
                inputs = OutputExtensions(request.Operation)
                    .Select((extension, n) => Path.Combine(request.OutputDirectory, $"planned-{n}{extension}")).ToArray();
        }
        return warnings;
    }

    /// <summary>
    /// Authorizes through an optional host callback. With no callback, a new permission service is
    /// created for this run.
    /// </summary>
    public static Task<ConversionPipelineResult> RunAsync(ConversionPipelineSpec spec, IProgress<string>? progress = null,
        CancellationToken token = default, Func<int, string?>? inMemorySecrets = null,
        ConversionExecutor? executor = null, Action<ConversionRequest>? authorize = null,
        bool resume = false)
        => RunCoreAsync(spec, progress, token, inMemorySecrets, executor, authorize, resume, null);

    /// <summary>
    /// Uses a caller-owned permission service, which must not be null.
    /// </summary>
    public static Task<ConversionPipelineResult> RunWithPermissionsAsync(
        ConversionPipelineSpec spec, ProductPermissionService permissions, IProgress<string>? progress = null,
        CancellationToken token = default, Func<int, string?>? inMemorySecrets = null,
        ConversionExecutor? executor = null, bool resume = false)
        => RunCoreAsync(spec, progress, token, inMemorySecrets, executor, null, resume,
            permissions ?? throw new ArgumentNullException(nameof(permissions)));

    /// <summary>
    /// Linear executor. Each step consumes every output of the previous step. Once terminal leaves
    /// Succeeded, the remaining steps are recorded as SkippedDependency.
    /// </summary>
    private static async Task<ConversionPipelineResult> RunCoreAsync(
        ConversionPipelineSpec spec, IProgress<string>? progress, CancellationToken token,
        Func<int, string?>? inMemorySecrets, ConversionExecutor? executor,
        Action<ConversionRequest>? authorize, bool resume, ProductPermissionService? permissions)
    {
        // Routed specs have their own authorization and validation, so the checks below never run
        // for them.
        if (spec.Routes is not null) return await RunConditionalCoreAsync(spec, progress, token, inMemorySecrets, executor, authorize, resume, permissions).ConfigureAwait(false);
        if (authorize is not null && permissions is not null)
            throw new ArgumentException("Choose a trusted host authorization callback or the shared permission service.");
        var activePermissions = permissions ?? new ProductPermissionService();
        Action<ConversionRequest> demand = authorize ?? activePermissions.Demand;
        ValidateStructure(spec);
        if (authorize is null) activePermissions.DemandFeature(ProductFeature.Pipeline);
        // All steps are preflighted before the output directory is created or any conversion
        // starts.
        Validate(spec, demand);
        Directory.CreateDirectory(spec.OutputDirectory);
        var id = Guid.NewGuid().ToString("N");
        var reportPath = Path.Combine(spec.OutputDirectory, "pipeline-" + id + ".json");
        var results = new List<PipelineStepResult>();
        token.ThrowIfCancellationRequested();
        using var safe = await Task.Run(() => PipelineCheckpointStore.Open(spec, resume), token).ConfigureAwait(false);
        // stepInputs is replaced after each successful non-final step.
        var stepInputs = spec.InputFiles.ToArray();
        var terminal = "Succeeded";
        void Save() => AtomicFile.WriteAllText(reportPath, System.Text.Json.JsonSerializer.Serialize(
            new ConversionPipelineResult(id, terminal, results, reportPath),
            new System.Text.Json.JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true }));
        for (var index = 0; index < spec.Steps.Count; index++)
        {
            var step = spec.Steps[index];
            // A non-final step always has descendants; never orphan dependent work.
            if (terminal != "Succeeded" || token.IsCancellationRequested)
            {
                // Only cancellation changes terminal here. A Failed outcome stays Failed, and both
                // make later steps skip. Skipped entries go to results but not to the checkpoint
                // store.
                if (terminal == "Succeeded") terminal = "Canceled";
                results.Add(new PipelineStepResult(index + 1, step.Operation, "SkippedDependency",
                    Array.Empty<string>(), null, null, null));
                continue;
            }
            try
            {
                token.ThrowIfCancellationRequested();
                if (authorize is null) activePermissions.DemandFeature(ProductFeature.Pipeline);
                // Demand runs before Reuse, so cached outputs are also authorized.
                demand(step.ToRequest(stepInputs, StepDirectory(spec, index)));
                var reused = safe.Reuse(index, stepInputs);
                if (reused is not null)
                {
                    results.Add(reused);
                    progress?.Report($"Pipeline step {index + 1}: verified completed outputs reused.");
                    // Expansion is needed only when another step will consume these outputs.
                    if (index + 1 < spec.Steps.Count) stepInputs = ExpandOutputs(reused.OutputFiles, step.PerPageOcrOptions);
                    Save();
                    continue;
                }
                var request = step.ToRequest(stepInputs, StepDirectory(spec, index));
                if (resume && request.OutputPolicy == OutputPathPolicy.Reject)
                {
                    // Setting outputPolicy through the step's JSON and rebuilding the request lets
                    // a resumed run write unique names next to leftover partial outputs instead of
                    // failing.
                    var json = System.Text.Json.JsonSerializer.SerializeToNode(step, DesktopTaskImport.JsonOptions)!.AsObject();
                    json["outputPolicy"] = "UniqueName";
                    request = System.Text.Json.JsonSerializer.Deserialize<ConversionTaskSpec>(json.ToJsonString(), DesktopTaskImport.JsonOptions)!.ToRequest(stepInputs, StepDirectory(spec, index));
                }
                var secrets = inMemorySecrets?.Invoke(index);
                if (secrets is not null) request = BridgeJson.ApplySecrets(request, secrets);
                demand(request);
                // Existence and type compatibility are both checked against the real previous
                // outputs, since preflight only saw placeholders.
                if (stepInputs.Any(path => !File.Exists(path) || !OperationInputFilters.CreateFilePredicate(request.Operation)(path)))
                    throw new InvalidDataException("Prior step produced no compatible input.");
                safe.Begin(index, request);
                var useWorker = step.UseWorker is true || request.Operation.RequiresOffice();
                var stepExecutor = executor ?? (useWorker
                    ? new ConversionExecutor((r, p, t) => new LegacyBridgeClient().ConvertAsync(r,
                        LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException("Worker not found."), p, t))
                    : (r, p, t) => new ConversionEngine().ConvertAsync(r, p, t));
                progress?.Report($"Pipeline step {index + 1}/{spec.Steps.Count}: {request.Operation}.");
                var batch = await new BatchConversionRunner().RunAsync(request, stepExecutor, progress,
                    usedWorkerProcess: useWorker, maxConcurrency: step.MaxConcurrency ?? 1,
                    cancellationToken: token,
                    transientRetries: step.TransientRetries ?? 0,
                    consecutiveFailureLimit: step.ConsecutiveFailureLimit ?? 0).ConfigureAwait(false);
                var reports = BatchReportWriter.Write(request.OutputDirectory, batch);
                try { ConversionHistoryStore.Append(batch, reports); }
                catch (Exception exception) { progress?.Report("Pipeline history warning: " + exception.Message); }
                var outputs = batch.Items.SelectMany(item => item.OutputFiles).ToArray();
                // Here success is tested first, then cancellation. Skipped items still prevent
                // Succeeded.
                terminal = batch.Succeeded && batch.SkippedCount == 0 ? "Succeeded"
                    : token.IsCancellationRequested || batch.Status == "Canceled" ? "Canceled" : "Failed";
                results.Add(new PipelineStepResult(index + 1, request.Operation.ToString(), terminal, outputs,
                    batch.BatchId, reports.JsonLinesPath,
                    terminal == "Succeeded" ? null : "Failed/canceled/skipped items stop dependent steps; see batch report.")
                {
                    Trace = PipelineResultTrace.Capture(stepInputs,
                        index != 0 ? results[index - 1].OutputFiles : Array.Empty<string>(),
                        index, batch, safe.DecisionReason)
                });
                safe.End(index, results.Last());
                if (terminal == "Succeeded" && index + 1 < spec.Steps.Count)
                {
                    stepInputs = ExpandOutputs(outputs, step.PerPageOcrOptions);
                    // An empty output list throws into the catch. That replaces this step's
                    // Succeeded entry with Failed and stops the later steps.
                    if (stepInputs.Length == 0) throw new InvalidDataException("Prior step produced no files.");
                }
            }
            catch (Exception exception)
            {
                // Setting terminal here makes every remaining step skip.
                terminal = exception is OperationCanceledException || token.IsCancellationRequested ? "Canceled" : "Failed";
                // Removes this step's entry if it was already added, keeping one entry per step.
                if (results.LastOrDefault()?.Sequence == index + 1) results.RemoveAt(results.Count - 1);
                // Exception text can include private paths or diagnostics; retain only type.
                results.Add(new PipelineStepResult(index + 1, step.Operation, terminal, Array.Empty<string>(),
                    null, null, "Step failed (" + exception.GetType().Name + "); see conversion diagnostics."));
            }
            // The report is rewritten after each step, carrying the current terminal value.
            Save();
        }
        // The final save happens even when every step was skipped or the list ended normally.
        Save();
        safe.Finish(terminal, reportPath);
        return new ConversionPipelineResult(id, terminal, results, reportPath);
    }

    /// <summary>
    /// Turns step outputs into next-step inputs. With per-page OCR options, each output is treated
    /// as a workspace folder: its manifest is loaded and the input becomes document.txt for
    /// PdfOcrText, otherwise document.pdf. Without those options, a directory expands to all files
    /// beneath it, sorted case-insensitively (b.png and A.png become A.png, b.png), and a plain
    /// file passes through.
    /// </summary>
    private static string[] ExpandOutputs(IReadOnlyList<string> outputs, PerPageOcrOptions? perPage)
        => outputs.SelectMany(path => perPage is not null
            ? new[] { Path.Combine(path, PdfPerPageOcrRunner.Load(path).Operation == ConversionOperation.PdfOcrText ? "document.txt" : "document.pdf") }
            : Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray()
            : new[] { path }).ToArray();

    /// <summary>
    /// Step index 0 running WordToPdf maps to step-01-WordToPdf under the full output root. The 00
    /// format pads to two digits, which covers the limit of 20 steps.
    /// </summary>
    internal static string StepDirectory(ConversionPipelineSpec spec, int index)
        => Path.Combine(Path.GetFullPath(spec.OutputDirectory), $"step-{index + 1:00}-{spec.Steps[index].Operation}");

    public static void ValidateDefinition(ConversionPipelineSpec spec) => ValidateStructure(spec);

    /// <summary>
    /// Checks shape only, without touching the file system beyond reflection on the spec. Schema 1
    /// has neither routes nor forks, schema 2 has routes only, and schema 3 has both, so schema 2
    /// with ForkSources throws. Duplicate inputs are compared case-insensitively. Per-step input
    /// overrides, saved passwords and step output directories are all rejected.
    /// </summary>
    internal static void ValidateStructure(ConversionPipelineSpec spec)
    {
        if ((spec.SchemaVersion is < 1 or > 3) ||
            (spec.SchemaVersion >= 2) != (spec.Routes is not null) ||
            (spec.SchemaVersion == 3) != (spec.ForkSources is not null) ||
            spec.InputFiles is null || spec.InputFiles.Count is < 1 or > 10000 || spec.Steps is null ||
            spec.Steps.Count is < 1 or > 20 || string.IsNullOrWhiteSpace(spec.OutputDirectory))
            throw new InvalidDataException("Pipeline requires schema 1 (linear), 2 (exclusive routes) or 3 (explicit forks), 1..10000 inputs and 1..20 steps.");
        if (spec.Routes is not null) PipelineRouting.ValidateRoutes(spec);
        if (spec.InputFiles.Distinct(StringComparer.OrdinalIgnoreCase).Count() != spec.InputFiles.Count)
            throw new InvalidDataException("Duplicate pipeline inputs.");
        foreach (var step in spec.Steps)
        {
            // A step cannot bring its own inputs, preset or retry or resume source, and cannot
            // request dry-run or stop-on-error. Its inputs always come from the preceding output.
            if (step is null || step.InputFiles?.Count > 0 || step.InputFolder is not null ||
                step.PresetName is not null || step.RetryFailedSource is not null ||
                step.RetryLowQualitySource is not null || step.ResumeSource is not null ||
                step.DryRun is true || step.StopOnError is true)
                throw new InvalidDataException("Steps accept preceding outputs; input overrides and unresolved execution directives are not supported.");
            // A null MaxConcurrency counts as 1, matching the default used by both executors.
            var concurrency = step.MaxConcurrency ?? 1;
            if (concurrency is < 1 or > 16) throw new InvalidDataException("Step concurrency must be 1..16.");
            if (!string.IsNullOrEmpty(step.OutputDirectory))
                throw new InvalidDataException("Step output directories are derived from the pipeline output root; remove the step override.");
            if (!string.IsNullOrEmpty(step.InputPassword) || !string.IsNullOrEmpty(step.OwnerPassword) ||
                !string.IsNullOrEmpty(step.UserPassword))
                throw new InvalidDataException("Pipeline files must not contain passwords; supply secrets in memory.");
            // Parsing is case-insensitive. IsDefined then rejects numeric strings such as "999",
            // which TryParse accepts as undefined enum values.
            if (!Enum.TryParse<ConversionOperation>(step.Operation, true, out var operation) ||
                !Enum.IsDefined(typeof(ConversionOperation), operation))
                throw new InvalidDataException("Unknown pipeline operation.");
            // Reflection checks every property of the step, including nullable enums through their
            // underlying type. Any out-of-range enum value, wherever it appears, rejects the spec.
            foreach (var property in typeof(ConversionTaskSpec).GetProperties())
            {
                var value = property.GetValue(step);
                if (value is not null)
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    if (type.IsEnum && !Enum.IsDefined(type, value)) throw new InvalidDataException("Invalid step enum value.");
                }
            }
        }
    }

    /// <summary>
    /// Maps an operation to the output extensions it can produce, for chaining preflight. The list
    /// order fixes the planned names: ComparePdf yields planned-0.json through planned-3.png.
    /// Operations outside the table throw, so they may appear only as the final step.
    /// </summary>
    internal static string[] OutputExtensions(ConversionOperation operation) => operation switch
    {
        ConversionOperation.ComparePdf => [".json", ".html", ".txt", ".png"],
        ConversionOperation.MergePdf
            or ConversionOperation.ImagesToPdf or ConversionOperation.BurstPdf
            or ConversionOperation.ExtractPages or ConversionOperation.NUpPdf
            or ConversionOperation.WordToPdf or ConversionOperation.CropPdfMargins
            or ConversionOperation.ExcelToPdf or ConversionOperation.EditPdfBookmarks
            or ConversionOperation.PowerPointToPdf
            or ConversionOperation.EditPdfMetadata or ConversionOperation.ImportPdfAttachments
            or ConversionOperation.FlattenPdfForms
            or ConversionOperation.AddPdfAnnotations or ConversionOperation.FillPdfForm
            or ConversionOperation.RasterRedactPdf or ConversionOperation.NumberPdfPages
            or ConversionOperation.ComposePdfPages or ConversionOperation.OrganizePdfPages
            or ConversionOperation.EncryptPdf or ConversionOperation.DecryptPdf
            or ConversionOperation.CompressPdf or ConversionOperation.OptimizePdf
            or ConversionOperation.CleanPdfPages or ConversionOperation.CreatePdfTableOfContents
            or ConversionOperation.EditPdfPageLabels or ConversionOperation.RotatePdfPages
            or ConversionOperation.DeletePdfPages or ConversionOperation.WatermarkPdf
            or ConversionOperation.PdfOcrSearchablePdf
            or ConversionOperation.ImageOcrSearchablePdf => [".pdf"],
        ConversionOperation.PdfToPng or ConversionOperation.PdfRegionToPng or
            ConversionOperation.ImageToPng or ConversionOperation.ImagesStitchPng or
            ConversionOperation.ImagesContactSheetPng or ConversionOperation.DocToPng or
            ConversionOperation.XlsToPng
            or ConversionOperation.PptToPng => [".png"],
        ConversionOperation.PdfToJpg or ConversionOperation.PdfRegionToJpg or
            ConversionOperation.ImageToJpg or ConversionOperation.PptToJpg
            or ConversionOperation.ImagesStitchJpeg
            or ConversionOperation.ImagesContactSheetJpeg or ConversionOperation.DocToJpg or ConversionOperation.XlsToJpg => [".jpg"],
        ConversionOperation.ImageToBmp or ConversionOperation.DocToBmp or
            ConversionOperation.XlsToBmp
            or ConversionOperation.PptToBmp => [".bmp"],
        ConversionOperation.PdfToTiff or ConversionOperation.ImageToTiff
            or ConversionOperation.ImageTiffAssembly =>
            [".tif"],
        ConversionOperation.PdfToText or ConversionOperation.PdfOcrText
            or ConversionOperation.ImageOcrText or ConversionOperation.WordToTxt or ConversionOperation.ExcelToText
            or ConversionOperation.PowerPointToText or ConversionOperation.PowerPointNotesToText => [".txt"],
        ConversionOperation.PdfToDocx or ConversionOperation.PdfOcrDocx =>
            [".docx"],
        ConversionOperation.PdfToLegacyDoc or ConversionOperation.PdfToDoc => [".doc"],
        ConversionOperation.PdfToXlsx => [".xlsx"],
        ConversionOperation.PdfToXls => [".xls"],
        ConversionOperation.ExtractPdfTables => [".csv", ".xlsx"],
        ConversionOperation.WordToRtf or ConversionOperation.ExcelToRtf
            or ConversionOperation.PowerPointToRtf => [".rtf"],
        _ => throw new NotSupportedException($"{operation} can be a final step, but its output types cannot be preflighted for chaining.")
    };
}
