/*
 * Runs several CLI modes on a partial Program class: creating and applying a PDF auto-crop review,
 * running a list of tasks from a batch JSON file, exporting a PDF's bookmarks as an editable plan,
 * and the top-level entry. The long-running modes hook Ctrl+C to a CancellationTokenSource and
 * unhook it in a finally block. Each mode compares full paths without regard to case so that no
 * output overwrites an input. RunAsync sets up startup and a run-scoped logger that hides password
 * and search values, then hands the arguments to RunCoreAsync.
 */
using Office3Convert.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

internal static partial class Program
{
    private static async Task<int> RunAutoCropAsync(CliOptions options)
    {
        // The `is null ==` test is true when both the review path and the apply path are null or
        // both are set, so exactly one of the two phases must be chosen.
        if ((options.RequestJsonPath is null) || (options.AutoCropReviewPath is null == (options.ApplyAutoCropReviewPath is null)))
            throw new ArgumentException("Choose creation or application with one --request-json crop task.");
        var request = LoadTaskSpec(options.RequestJsonPath).ToRequest(); if (request.Operation != ConversionOperation.CropPdfMargins || request.InputFiles.Count != 1) throw new ArgumentException("Select one PDF crop task.");
        // A password given on the command line takes the place of the one in the request. Setting
        // eventArgs.Cancel keeps the process alive after Ctrl+C and cancels the token instead.
        request = BridgeJson.ApplySecrets(request, JsonSerializer.Serialize(new { InputPassword = options.InputPassword ?? request.InputPassword })); using var cancellation = new CancellationTokenSource(); ConsoleCancelEventHandler cancel = (_, eventArgs) => { eventArgs.Cancel = true; cancellation.Cancel(); }; Console.CancelKeyPress += cancel;
        try
        {
            if (options.AutoCropReviewPath is not null)
            {
                // The case-insensitive full-path comparison blocks writing the review over the
                // source PDF, including through a relative path or a path that differs only in
                // case.
                if (Path.GetFullPath(options.AutoCropReviewPath).Equals(Path.GetFullPath(request.InputFiles.Single()), StringComparison.OrdinalIgnoreCase)) throw new IOException("Review cannot overwrite source.");
                var detected = await PdfAutoCropDetector.DetectAsync(request, options.AutoCropSafeMargin, cancellation.Token).ConfigureAwait(false); PdfAutoCropDetector.Save(options.AutoCropReviewPath, detected);
                // confirmedPages is always reported as 0 because this phase only saves detected
                // margins, and they stay unconfirmed until the apply phase.
                if (options.JsonOutput) WriteJson(new { resultType = "autoCropReviewCreated", review = Path.GetFullPath(options.AutoCropReviewPath), pages = detected.Pages.Count, confirmedPages = 0 }); else Console.WriteLine("Saved unconfirmed review: " + options.AutoCropReviewPath); return 0;
            }
            if (options.ExportAutoCropTaskPath is null) throw new ArgumentException("Application requires --export-auto-crop-task; conversion remains a separate request run.");
            // The exported task may not resolve to the source PDF or to the review being applied.
            if (new[] { request.InputFiles.Single(), options.ApplyAutoCropReviewPath! }.Any(p => Path.GetFullPath(options.ExportAutoCropTaskPath).Equals(Path.GetFullPath(p), StringComparison.OrdinalIgnoreCase))) throw new IOException("Task cannot overwrite source or review.");
            // Confirm runs on the thread pool. The token passed to Task.Run only stops the work if
            // it has not started yet.
            var reviewForApply = PdfAutoCropDetector.Load(options.ApplyAutoCropReviewPath!); var applied = await Task.Run(() => PdfAutoCropDetector.Confirm(reviewForApply, request.InputFiles.Single(), request.InputPassword), cancellation.Token).ConfigureAwait(false);
            // The spec is turned into a JsonObject, its pdfCropOptions node is replaced with the
            // confirmed crop, and it is read back as a ConversionTaskSpec, so the file is written
            // through the spec type.
            var task = JsonSerializer.SerializeToNode(ConversionTaskSpec.FromRequest(request, options.UseWorker, options.MaxConcurrency), DesktopTaskImport.JsonOptions)!.AsObject(); task["pdfCropOptions"] = JsonSerializer.SerializeToNode(applied, DesktopTaskImport.JsonOptions); WriteJsonFile(options.ExportAutoCropTaskPath, JsonSerializer.Deserialize<ConversionTaskSpec>(task.ToJsonString(), DesktopTaskImport.JsonOptions)!);
            if (options.JsonOutput) WriteJson(new { resultType = "autoCropTaskConfirmed", task = Path.GetFullPath(options.ExportAutoCropTaskPath), pages = applied.Pages.Count }); else Console.WriteLine("Saved explicitly confirmed task: " + options.ExportAutoCropTaskPath); return 0;
        }
        finally { Console.CancelKeyPress -= cancel; }
    }
    private static async Task<int> RunBatchJsonAsync(CliOptions options, AppJsonlLogger logger)
    {
        var specs = LoadBatchTaskSpecs(options.BatchJsonPath!);
        if (specs.Count == 0) throw new InvalidOperationException("--batch-json did not contain any task records.");
        var results = new List<object>(); var exitCode = 0;
        for (var index = 0; index < specs.Count; index++)
        {
            // Each task works on its own clone of the options, so settings from one task spec
            // never carry over into the next.
            var taskOptions = options.CloneForTask();
            // Each task runs in JSON mode so that it returns a payload. When the batch itself is
            // not in JSON mode, that payload is printed as text below.
            taskOptions.ApplyTaskSpec(specs[index], jsonOutput: true);
            var taskResult = await RunSingleTaskAsync(taskOptions, logger, index + 1, specs.Count).ConfigureAwait(false);
            results.Add(taskResult.Payload);
            if (!options.JsonOutput) WriteBatchTaskText(taskResult.Payload, index + 1, specs.Count);
            // Only the first nonzero code is kept. For example, task codes 0, 3 and 1 give a batch
            // exit code of 3.
            if ((taskResult.ExitCode != 0) && (exitCode == 0)) exitCode = taskResult.ExitCode;
            // The loop stops when a task reports its failure limit, or on any failed task whose
            // options set StopOnError.
            if (taskResult.FailureLimitReached || ((taskResult.ExitCode != 0) && taskOptions.StopOnError)) break;
        }
        if (options.JsonOutput)
            WriteJson(new { schemaVersion = 1, resultType = "batchJsonResult", taskCount = specs.Count, completedCount = results.Count, skippedCount = specs.Count - results.Count, results });
        return exitCode;
    }
    /// <summary>
    /// Text form of one --batch-json task, as the single-task run shows it: its plan or dry run, its
    /// batch line, or its error (on stderr).
    /// </summary>
    private static void WriteBatchTaskText(object payload, int index, int count)
    {
        // The payload is typed as object, so properties are read by name through reflection, and a
        // missing property yields null.
        object? Value(string name) => payload.GetType().GetProperty(name)?.GetValue(payload);
        // The order of checks matters: a dry run comes first, then a payload that has a plan, then
        // an error message, and anything else is treated as a batch summary.
        if (payload is CliDryRunPayload) WriteDryRunPayload(payload);
        else if (Value("plan") is not null) WritePlanPayload(payload);
        else if (Value("message") is string message) Console.Error.WriteLine($"[{index}/{count}] ERROR: {message}");
        else Console.WriteLine($"[{index}/{count}] Batch: {Value("Status")}. {Value("SucceededCount")}/{Value("TotalCount")} succeeded.");
    }
    private static async Task<int> ExportBookmarkPlanAsync(CliOptions options)
    {
        if ((options.BookmarksFromPdfPath is null) || (options.ExportBookmarksPath is null)) throw new ArgumentException("Use --bookmarks-from-pdf and --export-bookmarks together.");
        // The export path may not resolve to the PDF being read.
        if (Path.GetFullPath(options.BookmarksFromPdfPath).Equals(Path.GetFullPath(options.ExportBookmarksPath), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Bookmark export cannot overwrite the source PDF.");
        using var cancellation = new CancellationTokenSource(); ConsoleCancelEventHandler cancel = (_, eventArgs) => { eventArgs.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += cancel;
        PdfInspectionResult result;
        // Inspection reads bookmarks only and is capped at 10,000 pages. The Ctrl+C handler is
        // removed as soon as inspection ends.
        try { result = await PdfInspectionWorker.InspectAsync(options.BookmarksFromPdfPath, options.InputPassword, new PdfInspectionOptions { Mode = PdfInspectionMode.Bookmarks, MaxPages = 10_000 }, cancellation.Token); }
        finally { Console.CancelKeyPress -= cancel; }
        // A partial, unreadable or missing bookmark result stops the export with an exception
        // instead of writing an incomplete plan.
        if (result.Partial || !result.Readable || result.Bookmarks is null) throw new InvalidDataException("Bookmark inspection failed or exceeded supported limits.");
        if (result.Bookmarks.HasUnsupportedTargets)
        {
            // JSON output lists every target, while text output lists only the targets that have
            // no physical page. In both cases nothing is written and the method returns 2.
            if (options.JsonOutput) WriteJson(new { resultType = "unsupportedBookmarkTargets", targets = result.Bookmarks.Targets });
            else foreach (var item in result.Bookmarks.Targets.Where(target => target.PhysicalPage is null)) Console.WriteLine($"{item.Sequence}: {item.Title}; {item.TargetKind}; not exported.");
            return 2;
        }
        PdfBookmarkInterchange.Write(options.ExportBookmarksPath, result.Bookmarks.ToEditablePlan());
        if (options.JsonOutput) WriteJson(new { resultType = "bookmarkPlanExported", path = Path.GetFullPath(options.ExportBookmarksPath), count = result.Bookmarks.Targets.Count });
        else Console.WriteLine($"Exported {result.Bookmarks.Targets.Count} local bookmark(s).");
        return 0;
    }
    internal static async Task<int> RunAsync(string[] args)
    {
        try
        {
            // Startup configuration may rewrite args. If it fails, no logger exists yet, so the
            // error goes straight to stdout as JSON when --json is present, and to stderr
            // otherwise.
            args = PortableDataDirectory.ConfigureStartup(args);
            UiText.Configure();
        }
        catch (Exception ex)
        {
            if (args.Contains("--json", StringComparer.OrdinalIgnoreCase)) WriteJson(new { schemaVersion = 1, resultType = "cliError", message = ex.Message, exceptionType = ex.GetType().FullName });
            else Console.Error.WriteLine(ex.Message);
            return 1;
        }
        using var logger = new AppJsonlLogger(
            null,
            "cli",
            5242880L,
            30,
            100,
            2000);
        logger.WriteFailed += error => Console.Error.WriteLine($"Warning: program logging encountered an error: {error}");
        var redactionValues = new List<string>();
        // The bound index + 1 < args.Length makes sure a value follows the flag, so a flag given
        // last with no value is ignored.
        for (var index = 0; index + 1 < args.Length; index++)
        {
            if (args[index].Equals("--input-password", StringComparison.OrdinalIgnoreCase) ||
                args[index].Equals("--password", StringComparison.OrdinalIgnoreCase) ||
                args[index].Equals("--owner-password", StringComparison.OrdinalIgnoreCase) ||
                args[index].Equals("--user-password", StringComparison.OrdinalIgnoreCase) ||
                args[index].Equals("--search-query", StringComparison.OrdinalIgnoreCase))
            {
                // The pre-increment takes the value and also skips past it, so a value is never
                // read as a flag itself.
                redactionValues.Add(args[++index]);
            }
        }
        // The collected values are passed to the run scope as redaction values, together with a
        // new run id.
        using var logRun = logger.BeginRun(Guid.NewGuid(), redactionValues);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        logger.Info("cli_started", new Dictionary<string, object?>
        {
            ["jsonOutput"] = args.Contains("--json", StringComparer.OrdinalIgnoreCase)
        });
        var exitCode = await RunCoreAsync(args, logger).ConfigureAwait(false);
        // Exit code 0 is logged at Info level, 64 at Warning level and any other code at Error
        // level, along with the elapsed milliseconds.
        logger.WriteEvent("cli_finished", exitCode == 0 ? "Info" : exitCode == 64 ? "Warning" : "Error", new Dictionary<string, object?>
        {
            ["exitCode"] = exitCode,
            ["durationMs"] = stopwatch.ElapsedMilliseconds
        });
        return exitCode;
    }
}
