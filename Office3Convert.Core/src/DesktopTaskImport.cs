/*
 * Loads a desktop task file, either one JSON task or a .jsonl file with one task per non-blank
 * line, and turns it into a queue preview without running anything. Each task is checked and has
 * its relative paths anchored to the task file's folder. Its inputs are then found and checked,
 * and the caller's authorize callback can reject the final request. Matching tasks are merged into
 * one queue, with each item's output rebased under a shared output root. When tasks differ and
 * allowMixed is set, they are instead returned as separate groups in file order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

/// <summary>Parsed desktop task ready to replace the queue (without executing it).</summary>
public sealed record DesktopTaskImportPreview(ConversionTaskSpec Task,
    IReadOnlyList<QueueSnapshotItem> Items,
    string Description)
{
    /// <summary>Separate task groups, set only when a mixed import was allowed.</summary>
    public IReadOnlyList<DesktopTaskImportGroup>? MixedGroups { get; init; }
}

public static class DesktopTaskImport
{
    /// <summary>
    /// Unknown JSON members throw instead of being ignored, so a misspelled field fails the import.
    /// The camelCase policy sets the node keys that Read rewrites later, such as "outputDirectory".
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Throws InvalidDataException or NotSupportedException on the first bad task, so a file is
    /// imported whole or not at all. The token is checked before each task and each input file.
    /// </summary>
    public static DesktopTaskImportPreview Read(string path, CancellationToken token = default, Action<ConversionRequest>? authorize = null, bool allowMixed = false)
    {
        path = Path.GetFullPath(path);
        // The size limit (10 × 1024 × 1024 = 10,485,760 bytes) is checked before any content is
        // read.
        if (new FileInfo(path).Length > 10 * 1024 * 1024) throw new InvalidDataException("Task file exceeds 10 MiB.");
        // Only a .jsonl extension (any letter case) splits the file into lines. Any other file is
        // parsed as a single task document.
        string[] lines = string.Equals(Path.GetExtension(path), ".jsonl", StringComparison.OrdinalIgnoreCase) ? File.ReadLines(path).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray() : [File.ReadAllText(path)];
        // A non-.jsonl file always yields exactly one entry. For .jsonl, a file of only blank
        // lines yields zero and is rejected here.
        if (lines.Length is < 1 or > 10000) throw new InvalidDataException("Task file must contain 1..10000 tasks.");
        string? baseDirectory = Path.GetDirectoryName(path);
        // Rooted values are only normalized; relative ones are joined to the task file's folder.
        // For example, "out" in C:\jobs\t.jsonl becomes C:\jobs\out, whatever the current
        // directory is.
        string Anchor(string value) => Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(baseDirectory!, value));
        var parsed = new List<(ConversionTaskSpec Task, ConversionRequest Request, IReadOnlyList<QueueInputDiscoveryItem> Inputs)>(lines.Length);
        foreach (string line in lines)
        {
            token.ThrowIfCancellationRequested();
            ConversionTaskSpec task = JsonSerializer.Deserialize<ConversionTaskSpec>(line, JsonOptions)
                ?? throw new InvalidDataException("Empty task.");
            // Password fields are rejected rather than silently dropped, so a file that carries
            // secrets never loads.
            if (!string.IsNullOrEmpty(task.InputPassword) || !string.IsNullOrEmpty(task.OwnerPassword) || !string.IsNullOrEmpty(task.UserPassword))
                throw new InvalidDataException(UiText.T("任务文件含密码字段值，请移除密码并在界面重新输入。"));
            if (task.PresetName is not null || task.RetryFailedSource is not null || task.RetryLowQualitySource is not null || task.ResumeSource is not null)
                throw new NotSupportedException(UiText.T("桌面导入要求已解析任务；预设/报告引用请先用CLI导出为普通任务。"));
            if (task.DryRun == true || task.StopOnError == true) throw new NotSupportedException(UiText.T("当前桌面队列不支持导入dryRun/stopOnError；请使用CLI执行该配置。"));
            // A missing value counts as 0 retries here and, on the next line, as a concurrency of
            // 1.
            if ((task.TransientRetries ?? 0) is < 0 or > 3) throw new InvalidDataException(UiText.T("任务瞬态重试数应为0..3。 "));
            if ((task.MaxConcurrency ?? 1) is < 1 or > 16) throw new InvalidDataException(UiText.T("任务并发数应为1..16。"));
            // The spec is round-tripped through a JsonObject so its path properties can be
            // rewritten by name and then read back as a new spec.
            var obj = JsonSerializer.SerializeToNode(task, JsonOptions)!.AsObject();
            if (string.IsNullOrWhiteSpace(task.OutputDirectory))
                throw new InvalidDataException(UiText.T("任务缺少输出目录。"));
            obj["outputDirectory"] = Anchor(task.OutputDirectory);
            if (!string.IsNullOrWhiteSpace(task.ToolsDirectory)) obj["toolsDirectory"] = Anchor(task.ToolsDirectory);
            if (obj["pdfWatermarkOptions"] is JsonObject watermarkOptions && task.PdfWatermarkOptions?.ImagePath is { } imagePath && !string.IsNullOrWhiteSpace(imagePath))
                watermarkOptions["imagePath"] = Anchor(imagePath);
            // Anchor the previous-workspace reference relative to the task file's own
            // directory so a hand-edited task keeps resolving regardless of CWD.
            if (obj["perPageOcrOptions"] is JsonObject perPageOcrOptions
                && task.PerPageOcrOptions?.PreviousWorkspaceDirectory is { } previousWorkspaceDirectory
                && !string.IsNullOrWhiteSpace(previousWorkspaceDirectory))
                perPageOcrOptions["previousWorkspaceDirectory"] = Anchor(previousWorkspaceDirectory);
            // Same anchoring for the manual-table review reference.
            if (obj["pdfManualTableOptions"] is JsonObject manualTableOptions
                && manualTableOptions["review"] is JsonObject reviewObject
                && task.PdfManualTableOptions?.Review is { } reviewReference)
                reviewObject["path"] = Anchor(reviewReference.Path);
            // The rewritten JSON goes through the same strict options, so anchoring cannot bring
            // in fields the original spec lacked.
            var anchoredSpec = JsonSerializer.Deserialize<ConversionTaskSpec>(obj.ToJsonString(), JsonOptions)!;
            // A request with no inputs is built first so that its boundaries, image-PDF layout and
            // enum values are checked before any folder is scanned.
            var request = anchoredSpec.ToRequest([], anchoredSpec.OutputDirectory);
            ConversionRequestBoundaryValidator.Validate(request);
            ConversionRequestValidator.ValidateImagePdfLayout(request);
            // Enum/range validation must happen for ALL JSON record/content paths before enqueue.
            foreach (System.Reflection.PropertyInfo enumProperty in typeof(ConversionRequest).GetProperties().Where(p => p.PropertyType.IsEnum))
            {
                // JsonStringEnumConverter also accepts integer values, so a number that maps to no
                // defined member gets this far and is caught here.
                if (!Enum.IsDefined(enumProperty.PropertyType, enumProperty.GetValue(request)!))
                    throw new InvalidDataException(UiText.T("任务枚举参数无效。"));
            }
            // NaN needs its own check because every comparison with NaN is false, so the range
            // pattern alone would let it through.
            if (request.OcrMinimumMeanConfidence is < 0 or > 1 || double.IsNaN(request.OcrMinimumMeanConfidence)) throw new InvalidDataException(UiText.T("OCR质量阈值无效。"));
            // Each input entry is anchored to the task file's directory.
            IReadOnlyList<QueueInputDiscoveryItem> inputs;
            // A folder source is scanned recursively and keeps its directory structure unless the
            // task turns either off. Giving explicit files at the same time is an error.
            if (!string.IsNullOrWhiteSpace(task.InputFolder))
            {
                if (task.InputFiles?.Count > 0) throw new InvalidDataException(UiText.T("inputFolder与inputFiles不能同时指定。"));
                var discovered = QueueInputDiscovery.Discover(request.Operation, request.OutputDirectory, [Anchor(task.InputFolder)], new(Recursive: task.Recursive ?? true, PreserveDirectoryStructure: task.PreserveDirectoryStructure ?? true), null, token);
                // A failed folder must not import a truncated, anchored task as if the operation succeeded.
                if (discovered.Issues.Count > 0) throw new InvalidDataException(UiText.T("目录扫描存在无效/无法访问项，未导入任务。"));
                inputs = discovered.Items;
            }
            else inputs = (task.InputFiles ?? []).Select(value => new QueueInputDiscoveryItem(Anchor(value), null, null, "")).ToArray();
            if (inputs.Count == 0) throw new InvalidDataException(UiText.T("任务没有可转换输入。"));
            var typedFilter = OperationInputFilters.CreateFilePredicate(request.Operation);
            foreach (var input in inputs)
            {
                token.ThrowIfCancellationRequested();
                // Every input must exist and pass the operation's file-type filter. One bad file
                // rejects the whole import.
                if (!File.Exists(input.InputFile) || !typedFilter(input.InputFile)) throw new InvalidDataException(UiText.T("输入文件不存在或类型与操作不匹配。"));
            }
            // The request is rebuilt from the anchored spec, now with the concrete input paths.
            request = anchoredSpec.ToRequest(inputs.Select(i => i.InputFile).ToArray(), null);
            // Let the caller authorize the final request before it is queued.
            authorize?.Invoke(request);
            parsed.Add((anchoredSpec, request, inputs));
        }
        // parsed holds at least one entry here, because the line count is at least 1 and each line
        // either adds a task or throws.
        var first = parsed[0];
        if (parsed.Count > 1)
        {
            // The reasons gathered here only matter when allowMixed is set. Otherwise the strict
            // checks below throw for combining operations and setting mismatches, and
            // CommonOutputRoot throws for different drives.
            var reasons = new List<string>();
            if (parsed.Any(t => t.Request.Operation.CombinesInputs())) reasons.Add("合并操作");
            if (parsed.Select(t => Path.GetPathRoot(t.Request.OutputDirectory)).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1) reasons.Add("不同盘符输出根");
            // Unlike the strict check below, this one also compares ConsecutiveFailureLimit and
            // TransientRetries. Tasks that differ only in those pass the strict check and run with
            // the first task's values.
            if (parsed.Any(t => ConversionRequestFingerprint.Compute(t.Request) != ConversionRequestFingerprint.Compute(first.Request) || !string.Equals(t.Request.ToolsDirectory, first.Request.ToolsDirectory, StringComparison.OrdinalIgnoreCase)
                                || t.Task.UseWorker != first.Task.UseWorker || t.Task.MaxConcurrency != first.Task.MaxConcurrency
                                || t.Request.WorkerTimeoutSeconds != first.Request.WorkerTimeoutSeconds
                                || (t.Task.ConsecutiveFailureLimit ?? 0) != (first.Task.ConsecutiveFailureLimit ?? 0) || t.Task.TransientRetries != first.Task.TransientRetries))
                reasons.Add("配置不一致");
            if (reasons.Count > 0 && allowMixed)
            {
                // User explicitly requested a mixed import. Stage separate groups in file order;
                // all per-task concurrency/retry options stay attached.
                var mixedGroups = parsed.Select(t => new DesktopTaskImportGroup(
                    ConversionTaskSpec.FromRequest(t.Request, useWorker: t.Task.UseWorker ?? false,
                        maxConcurrency: t.Task.MaxConcurrency ?? 1,
                        stopOnError: false,
                        dryRun: false,
                        includeSecrets: false,
                        inputFolder: null,
                        recursive: true,
                        preserveDirectoryStructure: true,
                        transientRetries: t.Task.TransientRetries ?? 0,
                        consecutiveFailureLimit: t.Task.ConsecutiveFailureLimit ?? 0),
                    t.Inputs.Select(i => new QueueSnapshotItem(i.InputFile, i.SourceRoot, i.RelativeInputPath, i.OutputRelativeDirectory, false)).ToArray())).ToArray();
                // The top-level Task is the first group's spec, and Items joins every group's
                // items in file order. Groups keep their own output directories and are not
                // rebased or checked for duplicate inputs.
                return new DesktopTaskImportPreview(
                    mixedGroups[0].Task,
                    mixedGroups.SelectMany(g => g.Items).ToArray(),
                    $"混合配置将载入独立任务队列，确认后仍需点击开始。普通文件队列保持。\n每组保留操作、参数、输出、Worker及并发选项；按组顺序运行；密码只在内存中重新填写。\n\n{string.Join("\n", mixedGroups.Select((g, i) => $"{i + 1}. {g.Task.Operation} / {g.Items.Count}个输入 → {g.Task.OutputDirectory}"))}")
                { MixedGroups = mixedGroups };
            }
        }
        // Several tasks whose operation combines inputs cannot share one queue, because each task
        // would need its own combined output.
        if (parsed.Count > 1 && first.Request.Operation.CombinesInputs())
            throw new NotSupportedException(UiText.T("多组合并任务请用CLI批次执行；桌面导入仅接受一个合并组。"));
        if (parsed.Any(t => ConversionRequestFingerprint.Compute(t.Request) != ConversionRequestFingerprint.Compute(first.Request) || !string.Equals(t.Request.ToolsDirectory, first.Request.ToolsDirectory, StringComparison.OrdinalIgnoreCase)
            || t.Task.UseWorker != first.Task.UseWorker || t.Task.MaxConcurrency != first.Task.MaxConcurrency
            || t.Request.WorkerTimeoutSeconds != first.Request.WorkerTimeoutSeconds))
            throw new NotSupportedException(UiText.T("JSONL包含不同操作或不同参数；请拆为一致任务，或使用CLI批次执行。"));
        // Throws NotSupportedException when the outputs sit on different drives.
        string outputRoot = CommonOutputRoot(parsed.Select(t => t.Request.OutputDirectory));
        var items = new List<QueueSnapshotItem>();
        // The set holds input paths compared without regard to case. The same source file in two
        // tasks would be ambiguous in a single queue.
        var outputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, request, discoveredInputs) in parsed)
            // Every imported item is rebased under the common output root.
            foreach (var input in discoveredInputs)
            {
                if (!outputs.Add(input.InputFile)) throw new InvalidDataException(UiText.T("任务重复引用同一输入；请分开导入避免队列歧义。"));
                string outputDirectory = Path.GetFullPath(Path.Combine(request.OutputDirectory, input.OutputRelativeDirectory));
                // For example, root C:\out with task output C:\out\a and relative directory "x"
                // gives C:\out\a\x, stored as "a\x".
                string outputRelative = Relative(outputRoot, outputDirectory);
                items.Add(new(input.InputFile, input.SourceRoot, input.RelativeInputPath,
                    outputRelative, false));
            }
        string compatibleOutputRoot = outputRoot;
        // The merged request takes the first task's settings, every item path and the common root.
        // The rebuilt spec forces stopOnError and dryRun off and leaves secrets out.
        var request2 = first.Task.ToRequest(items.Select(i => i.Path).ToArray(), outputRoot);
        // Preserve task's worker options after reconstruction.
        var task2 = ConversionTaskSpec.FromRequest(request2, useWorker: first.Task.UseWorker ?? false,
            maxConcurrency: first.Task.MaxConcurrency ?? 1,
            stopOnError: false, dryRun: false,
            includeSecrets: false, inputFolder: null, recursive: true,
            preserveDirectoryStructure: true,
            transientRetries: first.Task.TransientRetries ?? 0,
            consecutiveFailureLimit: first.Task.ConsecutiveFailureLimit ?? 0);
        // The description lists each item's file name and its output folder under the common root.
        return new(task2, items,
            $"将替换当前队列（不会自动执行）。\n操作：{task2.Operation}\n输入数：{items.Count}\n输出根目录：{compatibleOutputRoot}\n密码：不从任务文件载入\n{string.Join("\n", items.Select(i => Path.GetFileName(i.Path) + " → " + Path.Combine(compatibleOutputRoot, i.OutputRelativeDirectory)))}");
    }

    /// <summary>
    /// Returns a root that is the common ancestor of every per-task output, derived from
    /// actual path components (not a plain string prefix). Throws when the candidates
    /// live on different drives.
    /// </summary>
    private static string CommonOutputRoot(IEnumerable<string> paths)
    {
        // files[0] assumes at least one path, which Read always supplies. For example, C:\out\a
        // and C:\out\b start from C:\out\a and climb once to C:\out, which contains both.
        string[] files = paths.Select(Path.GetFullPath).ToArray();
        string root = files[0];
        while (files.Any(p => !IsUnder(root, p)))
        {
            // Walk one step up until every output is under the root.
            var parent = Directory.GetParent(root)?.FullName;
            // Climbing from a drive root such as C:\ gives no parent, so outputs on different
            // drives end up here.
            if (parent is null) throw new NotSupportedException(UiText.T("不同盘符输出不能载入同一个桌面队列，请用CLI批次执行。"));
            root = parent;
        }
        return root;
    }

    /// <summary>
    /// Trailing separators are trimmed before comparing, and a separator is required after the root
    /// prefix. That way C:\out contains C:\out\x but not C:\output.
    /// </summary>
    private static bool IsUnder(string root, string path) =>
        string.Equals(root.TrimEnd('\\', '/'), path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns a path relative to a known root; "" when the candidate equals the root.</summary>
    private static string Relative(string root, string path) =>
        string.Equals(root.TrimEnd('\\', '/'), path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
            ? ""
            : path[(root.TrimEnd('\\', '/').Length + 1)..];
}
