/*
 * Command handlers for the PDF and pipeline tools of the command line: page-duplicate review and
 * apply, comparison alignment, table form filling, single- and multi-PDF text search, pipeline
 * cleanup, running a pipeline, reading its report, and plan or dry-run output. Each long-running
 * handler creates its own CancellationTokenSource and attaches a Ctrl+C handler that cancels the
 * token instead of ending the process. The handler is detached in a finally block, so it cannot
 * outlive the command. Results go to WriteJson when JsonOutput is set, otherwise to short console
 * lines. The exit code is 0 on full success and 2 for partial or failed work.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Office3Convert.Core;

internal static partial class Program
{
    private static async Task<int> RunPageDuplicatesAsync(CliOptions options)
    {
        // Exactly one of the review-creation and review-application paths must be given. The null
        // comparison is true when both are null or both are set, and either case throws.
        if (options.RequestJsonPath is null || (options.PageDuplicateReviewPath is null) == (options.ApplyPageDuplicateReviewPath is null))
        {
            throw new ArgumentException("Choose page-duplicate creation or application with --request-json.");
        }
        ConversionRequest source = LoadTaskSpec(options.RequestJsonPath).ToRequest(null, null, null);
        // Only a single-input OrganizePdfPages task is accepted, because both modes bind the
        // review to that one source file through InputFiles.Single().
        if (source.InputFiles.Count != 1 || source.Operation != ConversionOperation.OrganizePdfPages) throw new ArgumentException("Select one PdfOrganizePages source task.");
        // A password from the command line replaces the task's own password. It reaches
        // ApplySecrets as a small JSON object rather than as a property on the request.
        source = BridgeJson.ApplySecrets(source, JsonSerializer.Serialize(new { inputPassword = options.InputPassword ?? source.InputPassword }));
        using var cancellation = new CancellationTokenSource();
        // Setting args.Cancel keeps the process alive after Ctrl+C, so the running scan or confirm
        // step sees the cancelled token and the finally block still runs.
        ConsoleCancelEventHandler cancel = (_, args) => { args.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += cancel;
        try
        {
            var path = options.PageDuplicateReviewPath;
            if (path is not null)
            {
                // Full paths are compared case-insensitively, so "./A.PDF" and "a.pdf" in the same
                // folder count as the same file and the review cannot be written over the source.
                if (Path.GetFullPath(path).Equals(Path.GetFullPath(source.InputFiles.Single()), StringComparison.OrdinalIgnoreCase)) throw new IOException("Review cannot overwrite source.");
                PdfPageDuplicateReview review = await PdfPageDuplicateDetector.ScanAsync(source, cancellation.Token).ConfigureAwait(false);
                PdfPageDuplicateDetector.Save(path, review);
                if (options.JsonOutput) WriteJson(new { event_ = "pageDuplicateReviewCreated", path = Path.GetFullPath(path), pages = review.Pages.Count, candidates = review.Pairs.Count, retained = 0 });
                else Console.WriteLine($"Saved review; all source pages retained: {path}");
                return 0;
            }
            var task = options.ExportPageDuplicateTaskPath;
            // Apply mode only writes a task file with a confirmed page range; it never converts
            // anything itself.
            if (task is null) throw new ArgumentException("Applying requires --export-page-duplicate-task; conversion is a separate run.");
            if (new[] { source.InputFiles.Single(), options.ApplyPageDuplicateReviewPath }.Any(p => Path.GetFullPath(task).Equals(Path.GetFullPath(p!), StringComparison.OrdinalIgnoreCase))) throw new IOException("Task cannot overwrite source or review.");
            var reviewed = PdfPageDuplicateDetector.Load(options.ApplyPageDuplicateReviewPath);
            // Task.Run moves the synchronous Confirm off the caller. Its token only stops the work
            // from starting if cancellation came first; it does not interrupt Confirm once it
            // runs.
            var pageRange = await Task.Run(() => PdfPageDuplicateDetector.Confirm(reviewed, source.InputFiles.Single()), cancellation.Token).ConfigureAwait(false);
            // The request is turned into a task spec and then into a mutable JsonObject, so the
            // page range from Confirm can be written under its JSON name. The result is
            // deserialized back into a typed spec before it is saved.
            var node = JsonSerializer.SerializeToNode(ConversionTaskSpec.FromRequest(source, options.UseWorker, options.MaxConcurrency, false, false, false, null, true, true, 0, 0), DesktopTaskImport.JsonOptions)!.AsObject();
            node["pageRange"] = pageRange;
            WriteJsonFile(task, JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(), DesktopTaskImport.JsonOptions)!);
            if (options.JsonOutput) WriteJson(new { event_ = "pageDuplicatePlanConfirmed", path = Path.GetFullPath(task), deletedPages = reviewed.DeletePages.Count });
            else Console.WriteLine($"Saved source-bound confirmed task: {task}");
            return 0;
        }
        finally { Console.CancelKeyPress -= cancel; }
    }

    private static async Task<int> AlignComparisonAsync(CliOptions options)
    {
        // Alignment output needs its own root directory. It is checked before the permission
        // demand and before any file is read.
        if (string.IsNullOrWhiteSpace(options.OutputDirectory)) throw new ArgumentException("对齐报告需要独立--output根目录。");
        IndependentContentPermissions.DemandPdfAlignment(options.OutputDirectory);
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler handler = (_, args) => { args.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += handler;
        try
        {
            // Create is synchronous, so it runs on the thread pool and receives the token itself
            // to observe Ctrl+C.
            PdfAlignmentResult result = await Task.Run(() => PdfComparisonAlignment.Create(options.AlignComparisonPath, options.OutputDirectory, cancellation.Token)).ConfigureAwait(false);
            if (options.JsonOutput) WriteJson(new { schemaVersion = 1, event_ = "pdfComparisonAlignment", result });
            else Console.WriteLine($"Alignment review: {result.Report.Pairs.Count} page pairs; {result.Directory}. Candidates require review; original comparison retained.");
            return 0;
        }
        finally { Console.CancelKeyPress -= handler; }
    }

    private static async Task<int> RunPdfFormTableCommand(string[] args)
    {
        if (args.Length < 2) throw new ArgumentException("请指定表格填表映射JSON。");
        // args[0] picks the mode: "--fill-table-form" generates files, and any other command only
        // previews. args[1] is the mapping spec path, and options start at index 2.
        bool apply = args[0] == "--fill-table-form";
        string? confirmation = null;
        string tools = AppDomain.CurrentDomain.BaseDirectory; bool passwordStdin = false, json = false, toolsSeen = false;
        // Each flag may appear once. "--confirm" is valid only when generating, and "--confirm"
        // and "--tools" take the next argument. A repeated or unknown flag, or a missing value,
        // throws; "--json --json" fails on the second one.
        for (int i = 2; i < args.Length; i++)
        {
            if (args[i] == "--json" && !json) json = true;
            else if (args[i] == "--password-stdin" && !passwordStdin) passwordStdin = true;
            else if (args[i] == "--confirm" && apply && confirmation is null && i + 1 < args.Length) confirmation = args[++i];
            else if (args[i] == "--tools" && !toolsSeen && i + 1 < args.Length) { tools = args[++i]; toolsSeen = true; }
            else throw new ArgumentException("表格填表命令参数无效或重复。");
        }
        // Generating requires the confirmation hash printed by an earlier preview, which RunAsync
        // then checks against the freshly computed preview.
        if (apply && confirmation is null) throw new ArgumentException("生成须用--confirm传入已检查预览的confirmationSha256。");
        string? password = null;
        if (passwordStdin)
        {
            var builder = new System.Text.StringBuilder();
            int value;
            // One line is read from stdin, one character at a time, until a newline or end of
            // input. More than 1024 characters throws before the password is complete.
            while ((value = Console.In.Read()) >= 0 && value != '\n')
            {
                if (builder.Length >= 1024) throw new ArgumentException("口令超过安全长度。");
                builder.Append((char)value);
            }
            // Only a trailing carriage return is removed, so CRLF input "pw\r\n" yields "pw" and
            // other whitespace stays part of the password.
            password = builder.ToString().TrimEnd('\r');
        }
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler handler = (_, e) => { e.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += handler;
        try
        {
            // The preview is built in both modes. In generate mode it is passed on with the
            // confirmation, so the run uses the data as it reads now.
            var preview = await PdfFormTableBatch.PreviewAsync(PdfFormTableBatch.ReadSpec(args[1]), password, cancellation.Token).ConfigureAwait(false);
            if (!apply)
            {
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    schemaVersion = 1, preview.ConfirmationSha256, templateSha256 = preview.TemplateSha256,
                    workbookSha256 = preview.Data.Sha256, sheet = preview.Data.SheetName, mappings = preview.Spec.Mappings, rows = preview.Rows
                }, PdfFormTableBatch.Json));
                return 0;
            }
            var result = await PdfFormTableBatch.RunAsync(preview, confirmation!, tools, password, cancellation.Token).ConfigureAwait(false);
            Console.WriteLine(JsonSerializer.Serialize(result, PdfFormTableBatch.Json));
            // A failed run maps to 3 when Ctrl+C was requested and to 2 otherwise; success is 0.
            return result.Succeeded ? 0 : cancellation.IsCancellationRequested ? 3 : 2;
        }
        finally { Console.CancelKeyPress -= handler; }
    }

    private static async Task<int> SearchPdfsAsync(CliOptions options)
    {
        // The request, including any secrets, comes only from redirected stdin, never from
        // arguments or an interactive prompt.
        if (!Console.IsInputRedirected) throw new ArgumentException("--search-pdfs-stdin requires redirected schema-1 JSON; no files are scanned automatically.");
        var chars = new char[4096];
        var raw = new System.Text.StringBuilder();
        PdfMultiSearchRequest? request = null;
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler handler = (_, args) => { args.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += handler;
        try
        {
            int n;
            while ((n = await Console.In.ReadAsync(chars, 0, chars.Length).ConfigureAwait(false)) > 0)
            {
                // The size is checked before appending, so the buffer never holds more than
                // 131,072 characters; the chunk that would pass that limit throws instead.
                if (raw.Length + n > 128 * 1024) throw new ArgumentException("Multi-PDF search stdin exceeds 128 Ki characters.");
                raw.Append(chars, 0, n);
            }
            request = PdfMultiSearchRequest.ReadStdinJson(raw.ToString());
            // The raw text and the read buffer are wiped as soon as parsing ends. The finally
            // block repeats this and clears the request's secrets when an exception skips this
            // line.
            raw.Clear(); Array.Clear(chars, 0, chars.Length);
            var result = await new PdfMultiSearchService().SearchAsync(request.Inputs, request.Query, request.MatchCase, request.Options, cancellation.Token).ConfigureAwait(false);
            if (options.JsonOutput) WriteJson(new { schemaVersion = 1, event_ = "pdfMultiSearch", result });
            else
            {
                Console.WriteLine($"Selected PDFs: {result.Files.Count}; hits: {result.HitCount}; partial: {result.Partial}; reason: {result.StopReason ?? "complete"}.");
                foreach (var file in result.Files) Console.WriteLine($"{file.Path}: {file.Status}; hits {file.Hits.Count}; {file.StopReason ?? "complete"}");
                Console.WriteLine("Use --json for physical pages and explicit native-text excerpts. No OCR was run.");
            }
            // Partial results return 2 even when some files produced hits.
            return result.Partial ? 2 : 0;
        }
        finally { Console.CancelKeyPress -= handler; request?.ClearSecrets(); raw.Clear(); Array.Clear(chars, 0, chars.Length); }
    }

    private static async Task<int> SearchPdfAsync(CliOptions options)
    {
        string? text = options.SearchQuery; int read;
        if (options.SearchQueryStdin)
        {
            // The buffer holds 513 characters, one more than allowed, so overflow can be seen. A
            // 512-character query fills it to 512 and passes, while a longer one stops at 513 and
            // throws.
            char[] buffer = new char[513]; int count = 0;
            while (count < buffer.Length && (read = await Console.In.ReadAsync(buffer, count, buffer.Length - count).ConfigureAwait(false)) > 0) count += read;
            if (count > 512) throw new ArgumentException("查找内容超过512字符；不回显内容。");
            text = new string(buffer, 0, count);
            Array.Clear(buffer, 0, buffer.Length);
        }
        PdfTextSearchInspector.ValidateQuery(text);
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler handler = (_, args) => { args.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += handler;
        // The "with" expression builds a copy of the inspection options in Search mode with this
        // query and case setting, leaving options.InspectionOptions unchanged.
        PdfInspectionResult result; try { result = await PdfInspectionWorker.InspectAsync(options.SearchPdfPath!, options.InputPassword,
            options.InspectionOptions with { Mode = PdfInspectionMode.Search, SearchQuery = text, SearchMatchCase = options.SearchMatchCase },
            cancellation.Token).ConfigureAwait(false); }
        finally { Console.CancelKeyPress -= handler; text = null; }
        if (options.JsonOutput) WriteJson(new { schemaVersion = 1, event_ = "pdfTextSearch", result });
        else
        {
            Console.WriteLine($"Native search: {result.Search?.Hits.Count ?? 0} hits; {result.InspectedPageCount} inspected pages; Partial {result.Partial}; Reason {result.StopReason ?? "complete"}.");
            foreach (var hit in result.Search?.Hits ?? []) Console.WriteLine($"Hit {hit.Sequence}: physical page {hit.Page}, {hit.Bounds.Count} location boxes.");
            if (result.Search?.NoNativeTextPages.Count > 0) Console.WriteLine("Pages without native text require explicitly selected OCR; no OCR was run.");
        }
        // Success needs both a readable file and a complete scan; an unreadable or partial
        // inspection returns 2.
        return result.Readable && !result.Partial ? 0 : 2;
    }

    private static async Task<int> CleanupPipelineAsync(CliOptions options)
    {
        // Preview and apply are mutually exclusive, and each handles its own cleanup plan.
        if (options.CleanupCheckpointPath is not null && options.ApplyCleanupPlanPath is not null) throw new ArgumentException("Choose preview or apply cleanup.");
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler handler = (_, args) => { args.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += handler;
        try
        {
            if (options.CleanupCheckpointPath is not null)
            {
                // A preview lists candidates under the enabled flag and day policy without
                // deleting anything. Its JSON is the plan that apply mode later loads.
                var plan = await Task.Run(() => PipelineIntermediateCleanup.Preview(options.CleanupCheckpointPath,
                    new PipelineCleanupPolicy(options.CleanupEnabled, options.CleanupDays), cancellation.Token));
                if (options.JsonOutput) WriteJson(plan);
                else Console.WriteLine($"Cleanup preview: {plan.Status}; {plan.Candidates.Count(candidate => candidate.Status == "Eligible")} eligible files; no deletion. Use --json for the explicit plan.");
                return 0;
            }
            var result = await Task.Run(() => PipelineIntermediateCleanup.Apply(
                PipelineIntermediateCleanup.LoadPlan(options.ApplyCleanupPlanPath!), cancellation.Token));
            if (options.JsonOutput) WriteJson(result);
            else Console.WriteLine($"Cleanup {result.Status}; deleted {result.Items.Count(item => item.Status == "Deleted")} files; audit {result.AuditPath}.");
            // Only the "Completed" status counts as success; any other status returns 2.
            return result.Status == "Completed" ? 0 : 2;
        }
        finally { Console.CancelKeyPress -= handler; }
    }

    private static async Task<int> RunPipelineCommandAsync(CliOptions options, string[] args, AppJsonlLogger logger)
    {
        // Any argument starting with "--" must be one of the five pipeline flags. Values such as
        // file paths pass, so all other settings have to come from the saved pipeline steps.
        if (args.Any(arg => arg.StartsWith("--", StringComparison.Ordinal) && arg is not ("--pipeline-json" or "--json" or "--plan" or "--pipeline-secrets-stdin" or "--pipeline-resume")))
            throw new ArgumentException("Pipeline command accepts --pipeline-json, --plan, --json, --pipeline-resume and --pipeline-secrets-stdin; parameters belong to saved steps.");
        // Secrets are read from stdin only for a real run with redirected input; plan-only mode
        // never reads them.
        if (options.PipelineSecretsStdin && (options.PlanOnly || !Console.IsInputRedirected))
            throw new ArgumentException("--pipeline-secrets-stdin requires redirected standard input and cannot be used with --plan.");
        var spec = ConversionPipeline.Load(options.PipelineJsonPath!);
        if (options.PlanOnly)
        {
            // Plan mode validates the pipeline and prints its warnings without running any step.
            var warnings = ConversionPipeline.Validate(spec);
            if (options.JsonOutput) WriteJson(new { schemaVersion = 1, warnings });
            else foreach (string warning in warnings) Console.WriteLine(warning);
            return 0;
        }
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler handler = (_, eventArgs) => { eventArgs.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += handler;
        try
        {
            // One secrets entry per step is read from stdin. Without that flag the collection is
            // empty, so every step gets null below.
            var secrets = options.PipelineSecretsStdin
                ? PipelineStepSecrets.Read(Console.In, spec.Steps.Count)
                : [];
            try
            {
                // Every secret value of every step is passed to the run scope the logger opens
                // under a fresh run id.
                using var runScope = logger.BeginRun(Guid.NewGuid(), secrets.SelectMany(secret => secret.Values).ToArray());
                var result = await ConversionPipeline.RunAsync(spec, new Progress<string>(message =>
                {
                    // Progress goes to stderr so stdout carries only the final result, which
                    // matters when --json output is parsed.
                    Console.Error.WriteLine(message);
                }), cancellation.Token,
                    index => index < secrets.Count ? secrets[index].Serialize() : null,
                    resume: options.PipelineResume).ConfigureAwait(false);
                if (options.JsonOutput) WriteJson(result);
                else { Console.WriteLine($"Pipeline: {result.Status}"); Console.WriteLine($"Report: {result.ReportPath}"); }
                return result.Status == "Succeeded" ? 0 : 2;
            }
            finally
            {
                // Secrets are disposed even when the run throws, and before the Ctrl+C handler is
                // removed by the outer finally.
                foreach (PipelineStepSecrets secret in secrets) secret.Dispose();
            }
        }
        finally
        {
            Console.CancelKeyPress -= handler;
        }
    }

    private static int ReadPipelineReport(CliOptions options, string[] args)
    {
        // Report viewing takes only its two flags, and any other "--" argument is rejected.
        if (args.Any(arg => arg.StartsWith("--", StringComparison.Ordinal) && arg is not ("--pipeline-report" or "--json")))
            throw new ArgumentException("Pipeline report viewing accepts --pipeline-report and --json only.");
        var result = PipelineResultTrace.Load(options.PipelineReportPath);
        var rows = PipelineResultTrace.Rows(result);
        if (options.JsonOutput) WriteJson(new { schemaVersion = 1, basis = "ActualAttempt", result, artifacts = rows });
        else
        {
            Console.WriteLine($"Actual pipeline attempt: {result.PipelineId}; {result.Status}");
            // Steps without trace data print "LegacyTraceUnavailable" as their reason.
            foreach (var step in result.Steps) Console.WriteLine($"{step.Sequence}. {step.Operation}: {step.Status}; reused={step.Reused}; reason={step.Trace?.DecisionReason ?? "LegacyTraceUnavailable"}");
            foreach (var row in rows) Console.WriteLine($"Step {row.Step}, item {row.Item?.ToString() ?? "unknown"}: {row.Kind} {row.Path}; source step {row.SourceStep?.ToString() ?? "unknown"}");
        }
        return 0;
    }

    private static void WriteJsonFile(string path, object value)
    {
        // The parent folder is created first, so a task path in a folder that does not yet exist
        // can still be written.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // The file is written as UTF-8 with no byte-order mark.
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false));
    }

    private static void WriteDryRun(ConversionRequest request, CliOptions options)
    {
        // The dry-run payload is built once, then printed as JSON or handed to the text writer.
        object payload = BuildDryRunPayload(request, options);
        if (options.JsonOutput)
        {
            WriteJson(payload);
            return;
        }
        WriteDryRunPayload(payload);
    }

    private static void WritePlan(ConversionRequest request, CliOptions options)
    {
        object payload = BuildPlanPayload(request, options);
        if (options.JsonOutput) WriteJson(payload); else WritePlanPayload(payload);
    }

    private static object BuildPlanPayload(ConversionRequest request, CliOptions options)
    {
        // Each feature preview below is null unless the request asks for it. Spread split and
        // poster previews read the single input file with the request's page range and password.
        var plan = ConversionPlanBuilder.Build(request, options.BatchInputs);
        return new
        {
            schemaVersion = 1,
            kind = "plan",
            spreadSplit = request.PdfCropOptions?.SpreadSplit is { } split ? PdfSpreadSplitter.Preview(request.InputFiles.Single(), split, request.PageRange, request.InputPassword) : null,
            booklet = request.PdfNUpOptions?.Booklet is not null ? PdfBookletPlanner.Preview(request) : null,
            poster = request.PdfCropOptions?.Poster is { } poster ? PdfPosterBuilder.Preview(request.InputFiles.Single(), poster, request.PageRange, request.InputPassword) : null,
            tiffAssembly = request.Operation == ConversionOperation.ImageTiffAssembly ? ImageTiffAssemblyBuilder.Layout(request) : null,
            usesWorker = options.UseWorker,
            stopOnError = options.StopOnError,
            consecutiveFailureLimit = options.ConsecutiveFailureLimit,
            maxConcurrency = options.MaxConcurrency,
            plan
        };
    }
}
