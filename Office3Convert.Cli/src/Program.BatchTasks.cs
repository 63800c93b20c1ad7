/*
 * Runs the CLI commands that each end in one result rather than streaming output. A --batch-json
 * task passes through the preset, the retry and resume sources, validation, permission, the
 * conversion executor and the report writers, and comes back as an exit code with a JSON payload,
 * so the caller can judge every task. Table-template saving and preview, and the OCR reading-order
 * export, are separate commands. The two interactive commands route Ctrl+C to a cancellation token
 * during their long step and unhook the handler in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Office3Convert.Core;

internal static partial class Program
{
    /// <summary>
    /// Runs one --batch-json task through the same steps as a single conversion command (preset,
    /// report sources, validation, plan or dry run, permission, run, reports) and returns its
    /// payload instead of printing it. A failure becomes exit code 1 with a cliError payload, so
    /// the remaining tasks can still be judged by the caller.
    /// </summary>
    private static async Task<CliTaskRunResult> RunSingleTaskAsync(CliOptions options, AppJsonlLogger logger, int index, int count)
    {
        try
        {
            // The preset lookup ignores case. A name with no match throws, and the catch below
            // turns that into exit code 1 for this task only.
            if (!string.IsNullOrWhiteSpace(options.PresetName))
            {
                options.ApplyPreset(ConversionPresetStore.Load().FirstOrDefault(item => string.Equals(item.Name, options.PresetName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("Preset was not found: " + options.PresetName));
            }
            // The failed-item and low-quality retry sources can both be set; each Apply call runs
            // in turn on the same options, after the preset.
            if (!string.IsNullOrWhiteSpace(options.RetryFailedSource))
                options.ApplyRetryFailed(BatchRetrySource.LoadFailedItems(options.RetryFailedSource!, options.RetryFilter));
            if (!string.IsNullOrWhiteSpace(options.RetryLowQualitySource))
                options.ApplyRetryLowQuality(BatchLowQualityRetrySource.LoadItems(options.RetryLowQualitySource!));
            // The selection is kept as well as applied, because BuildValidatedRequest takes it by
            // ref and its DecisionReason is passed on to the runner.
            BatchResumeSelection? resumeSelection = null;
            if (!string.IsNullOrWhiteSpace(options.ResumeSource))
            {
                resumeSelection = BatchResumeSource.LoadPendingItems(options.ResumeSource!);
                options.ApplyResume(resumeSelection);
            }
            var request = BuildValidatedRequest(options, ref resumeSelection);
            // A plan is checked before a dry run, so when both are set the plan wins. Both return
            // before the permission demand and before the output directory is created.
            if (options.PlanOnly) return new CliTaskRunResult(0, BuildPlanPayload(request, options));
            if (options.DryRun) return new CliTaskRunResult(0, BuildDryRunPayload(request, options));

            // Permission is demanded here for the whole request and again for each item inside the
            // executor.
            ProductPermissionService.DemandCurrent(request);
            logger.Info("cli_task_started", new Dictionary<string, object?>
            {
                ["task"] = index,
                ["taskCount"] = count,
                ["operation"] = request.Operation.ToString(),
                ["inputCount"] = request.InputFiles.Count,
                ["outputDirectory"] = request.OutputDirectory
            });
            // This check comes before CreateDirectory, so a refused tool setup throws before any
            // output folder exists.
            ToolPathPolicy.DemandCompatible(request);
            Directory.CreateDirectory(request.OutputDirectory);
            // Task output is JSON, so progress and item lines go to stderr.
            var progress = new SynchronousProgress<string>(line =>
            {
                // Each line is prefixed with the task's position, for example "[2/5] " for the
                // second of five tasks.
                Console.Error.WriteLine($"[{index}/{count}] {line}");
                TryWriteLogLine(logger, line);
            });
            var engine = new ConversionEngine();
            var bridgeClient = new LegacyBridgeClient();
            // The engine and bridge client are created once and shared by every item. Each item
            // runs in-process unless --worker is set; in that case a worker that cannot be found
            // throws for that item.
            var executor = new ConversionExecutor(async (itemRequest, itemProgress, cancellationToken) =>
            {
                ProductPermissionService.DemandCurrent(itemRequest);
                if (!options.UseWorker) return await engine.ConvertAsync(itemRequest, itemProgress, cancellationToken);
                var workerPath = LegacyBridgeLocator.FindDefault() ?? throw new InvalidOperationException("Worker executable was not found.");
                return await bridgeClient.ConvertAsync(itemRequest, workerPath, itemProgress, cancellationToken);
            });
            // continueOnError is the inverse of --stop-on-error, so by default the runner keeps
            // going after a failed item.
            var batchResult = await new BatchConversionRunner().RunAsync(
                request,
                executor,
                progress,
                item => Console.Error.WriteLine($"[{index}/{count}] {item.Status}: {item.InputName}"),
                continueOnError: !options.StopOnError,
                usedWorkerProcess: options.UseWorker,
                maxConcurrency: options.MaxConcurrency,
                logger: logger,
                resumeDecisionReason: resumeSelection?.DecisionReason,
                batchInputs: options.BatchInputs,
                transientRetries: options.TransientRetries,
                consecutiveFailureLimit: options.ConsecutiveFailureLimit).ConfigureAwait(false);
            // Reports are written first because the history entry records their paths.
            var reports = BatchReportWriter.Write(request.OutputDirectory, batchResult);
            var historyPath = ConversionHistoryStore.Append(batchResult, reports);
            // Exit code 0 means the batch succeeded, 2 means it ran but did not succeed, and 1
            // (below) means the task threw. FailureLimitReached is passed along for the caller.
            return new CliTaskRunResult(batchResult.Succeeded ? 0 : 2, BatchResultPayload(batchResult, reports, historyPath), batchResult.FailureLimitReached);
        }
        catch (Exception exception)
        {
            // The logging call is wrapped so that an exception from it cannot replace the task's
            // error result.
            try
            {
                logger.Error("cli_task_failed", new Dictionary<string, object?>
                {
                    ["task"] = index,
                    ["message"] = exception.Message,
                    ["type"] = exception.GetType().FullName
                });
            }
            catch
            {
            }
            // The error payload carries the task index, so a failed task can be matched to its
            // position in the batch.
            return new CliTaskRunResult(1, new { code = 1, type = "cliError", task = index, message = exception.Message, exceptionType = exception.GetType().FullName });
        }
    }

    /// <summary>The JSON document of a finished batch, for a conversion command and each --batch-json task.</summary>
    private static object BatchResultPayload(BatchConversionResult batchResult, BatchReportPaths reports, string historyPath) => new
    {
        schemaVersion = 1,
        type = "batchResult",
        batchResult.BatchId,
        batchResult.Status,
        batchResult.TotalCount,
        batchResult.SucceededCount,
        batchResult.FailedCount,
        batchResult.CanceledCount,
        batchResult.SkippedCount,
        batchResult.ConsecutiveFailureLimit,
        batchResult.FailureLimitReached,
        batchResult.StopReason,
        reports,
        historyPath,
        Items = batchResult.Items
    };

    /// <summary>
    /// Saves one page's manual table regions as a template, or lays a template over chosen pages
    /// of a PDF. With --export-template-task a matching preview is written as a task for a later
    /// --request-json run; nothing is converted here.
    /// </summary>
    private static async Task<int> RunTableTemplateAsync(CliOptions options)
    {
        // The two null tests are equal when both paths are missing or both are given, so exactly
        // one of them must be set.
        if ((options.SaveTableTemplatePath is null) == (options.PreviewTableTemplatePath is null))
            throw new ArgumentException("Choose --save-table-template or --preview-table-template.");
        if (options.SaveTableTemplatePath is not null)
        {
            // Saving needs a manual task file and a page of 1 or higher, and cannot be combined
            // with --export-template-task.
            if (options.RequestJsonPath is null || options.TemplatePage < 1 || options.ExportTemplateTask is not null)
                throw new ArgumentException("Saving a template requires --request-json <manual task> and --template-page <page>.");
            var request = LoadTaskSpec(options.RequestJsonPath).ToRequest();
            // A template comes from exactly one PDF, and the task must carry manual table regions.
            if (request.PdfManualTableOptions is null || request.InputFiles.Count != 1)
                throw new ArgumentException("Select one PDF and explicit manual regions.");
            var template = ManualTableTemplateStore.Create(
                request.InputFiles.Single(),
                options.TemplatePage,
                options.TemplateName ?? Path.GetFileNameWithoutExtension(options.SaveTableTemplatePath),
                request.PdfManualTableOptions,
                options.InputPassword ?? request.InputPassword);
            ManualTableTemplateStore.Save(options.SaveTableTemplatePath, template);
            if (options.JsonOutput) WriteJson(new { command = "tableTemplateSaved", path = Path.GetFullPath(options.SaveTableTemplatePath), template.Name, regions = template.Regions.Count });
            else Console.WriteLine($"Saved table template \"{template.Name}\" ({template.Regions.Count} region(s)): {options.SaveTableTemplatePath}");
            return 0;
        }

        // Preview needs exactly one input and a page range.
        if (options.InputFiles.Count != 1 || options.TemplatePages is null)
            throw new ArgumentException("Template preview requires one --input PDF and --template-pages <range>.");
        var input = Path.GetFullPath(options.InputFiles.Single());
        // Physical pages: the parser gives zero-based indexes; the store takes page numbers.
        var pages = PdfPageRangeParser.ParsePageIndexes(options.TemplatePages, 10_000).Select(page => page + 1).ToArray();
        var loaded = ManualTableTemplateStore.Load(options.PreviewTableTemplatePath!);
        using var cancellation = new CancellationTokenSource();
        // Setting args.Cancel keeps the process alive, so Ctrl+C cancels the preview through the
        // token instead of ending the program.
        ConsoleCancelEventHandler cancel = (_, args) => { args.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += cancel;
        try
        {
            // Preview is synchronous, so Task.Run moves it off the calling thread; the token is
            // passed both to the preview and to Task.Run.
            var preview = await Task.Run(() => ManualTableTemplateStore.Preview(loaded, input, pages, options.InputPassword, cancellation.Token), cancellation.Token).ConfigureAwait(false);
            string? taskPath = null;
            if (options.ExportTemplateTask is not null)
            {
                // An output folder is required only when a task is being exported.
                if (string.IsNullOrWhiteSpace(options.OutputDirectory))
                    throw new ArgumentException("Exporting a template task requires --output.");
                ManualTableTemplateStore.ConfirmSource(preview, input);
                // PdfToXlsx is the default. A given --operation must parse and must be an
                // operation the manual table extractor supports.
                var operation = ConversionOperation.PdfToXlsx;
                if (options.Operation is not null && (!CliOperationParser.TryParse(options.Operation, out operation) || !PdfManualTableExtractor.Supports(operation)))
                    throw new ArgumentException("A table template task is a PdfToXlsx or ExtractPdfTables task.");
                var request = new ConversionRequest
                {
                    Operation = operation,
                    InputFiles = [input],
                    OutputDirectory = Path.GetFullPath(options.OutputDirectory),
                    ToolsDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(options.ToolsDirectory) ? LegacyProjectLocator.DefaultToolsDirectory : options.ToolsDirectory),
                    PdfManualTableOptions = preview.Plan,
                    OutputPolicy = options.OutputPolicy
                };
                taskPath = Path.GetFullPath(options.ExportTemplateTask);
                // Full paths are compared ignoring case, so the task file cannot replace the input
                // PDF or the template it came from.
                if (taskPath.Equals(input, StringComparison.OrdinalIgnoreCase) || taskPath.Equals(Path.GetFullPath(options.PreviewTableTemplatePath!), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Task cannot overwrite source or template.");
                WriteJsonFile(taskPath, ConversionTaskSpec.FromRequest(request, options.UseWorker, options.MaxConcurrency));
            }
            if (options.JsonOutput) WriteJson(new { command = "tableTemplatePreview", preview, task = taskPath });
            else
            {
                foreach (var page in preview.Pages) Console.WriteLine($"Page {page.Page}: {page.Width:0.##} x {page.Height:0.##} pt; {page.Reason}");
                Console.WriteLine(preview.CanApply ? "Every selected page matches the template." : "Not every page matches; the template cannot be applied.");
                if (taskPath is not null) Console.WriteLine("Saved task; run it separately with --request-json: " + taskPath);
            }
            // The task file is written whether or not the preview can be applied; exit code 2
            // signals that the pages do not match.
            return preview.CanApply ? 0 : 2;
        }
        finally { Console.CancelKeyPress -= cancel; }
    }

    /// <summary>
    /// Writes the text of a confirmed reading-order review in its reviewed block order, behind
    /// the permission of the OCR that made the workspace.
    /// </summary>
    private static async Task<int> ExportOcrReadingOrderAsync(CliOptions options)
    {
        // Both the review file and the text output path are required.
        if (options.OcrReadingOrderPath is null || options.OcrReadingOrderOutput is null)
            throw new ArgumentException("Use --ocr-reading-order and --export-ocr-reading-text together.");
        var document = OcrReadingOrderStore.Load(options.OcrReadingOrderPath);
        // Permission is checked against the workspace and the output's folder before anything is
        // written.
        IndependentContentPermissions.DemandOcrWorkspace(document.WorkspaceDirectory, Path.GetDirectoryName(Path.GetFullPath(options.OcrReadingOrderOutput)));
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler cancel = (_, args) => { args.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += cancel;
        try
        {
            // The path that ExportTextAsync returns is the one reported, not the path that was
            // asked for.
            var written = await OcrReadingOrderStore.ExportTextAsync(document, options.OcrReadingOrderOutput, options.OutputPolicy, cancellation.Token).ConfigureAwait(false);
            if (options.JsonOutput) WriteJson(new { command = "ocrReadingOrderText", path = written, pages = document.Pages.Count });
            else Console.WriteLine($"Exported {document.Pages.Count} page(s) in reviewed reading order: {written}");
            return 0;
        }
        finally { Console.CancelKeyPress -= cancel; }
    }
}
