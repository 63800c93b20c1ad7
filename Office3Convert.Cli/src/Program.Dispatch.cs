/*
 * Routes command-line arguments to exactly one command and returns its process exit code. Help and
 * a few raw-argument commands are handled first, then the arguments are parsed into CliOptions and
 * tested against each command's option family in a fixed order, where the first match wins. When
 * no command matches, the options become a validated conversion request that runs as a batch,
 * whose reports and history entry are then written. In the code here, 0 means success, 64 means no
 * arguments, 2 means a completed batch or verification that did not succeed, and 1 means any
 * exception. The two delivery handlers check flag combinations, tie Ctrl+C to a cancellation
 * token, and run the store work on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Office3Convert.Core;

internal static partial class Program
{
    /// <summary>
    /// Order decides meaning. For example, arguments holding both --pipeline-json and --batch-json
    /// reach the pipeline branch and never see the batch checks below, because the pipeline test
    /// comes earlier.
    /// </summary>
    private static async Task<int> RunCoreAsync(string[] args, AppJsonlLogger logger)
    {
        // This check sits outside the try, so a failure in PrintUsage is not turned into exit code
        // 1. Help flags match case-insensitively, so "-H" also prints usage.
        if (args.Contains("--help", StringComparer.OrdinalIgnoreCase)
            || args.Contains("-h", StringComparer.OrdinalIgnoreCase)
            || args.Length == 0)
        {
            PrintUsage();
            // Empty arguments are treated as a usage error (64), while an explicit help request is
            // a success (0).
            return args.Length == 0 ? 64 : 0;
        }

        // This is read from the raw arguments before parsing, so the catch block can still answer
        // in JSON when CliOptions.Parse itself throws.
        var jsonRequested = args.Contains("--json", StringComparer.OrdinalIgnoreCase);

        try
        {
            // These flags are matched anywhere in the arguments with exact, case-sensitive
            // equality, unlike the help flags, and they bypass CliOptions.Parse entirely.
            if (args.Any(argument => argument == "--inspect-transactions"
                || argument == "--recover-transactions"))
            {
                return RunTransactionCommand(args);
            }
            // The OCR model and table-form commands are recognised only as the first argument, and
            // they are also dispatched before option parsing.
            if (args.Length != 0 && args[0] is "--list-ocr-models" or "--preview-ocr-models" or "--apply-ocr-models")
            {
                return await RunOcrModelCommand(args).ConfigureAwait(false);
            }
            if (args.Length != 0 && args[0] is "--preview-table-form" or "--fill-table-form")
            {
                return await RunPdfFormTableCommand(args).ConfigureAwait(false);
            }
            var options = CliOptions.Parse(args);
            if (options.SearchPdfsStdin)
            {
                return await SearchPdfsAsync(options).ConfigureAwait(false);
            }
            // Both output modes print the paths as JSON. Only --json wraps them in a typed
            // envelope; plain mode serializes them with JsonOptions.
            if (options.ShowDataPaths)
            {
                var paths = PortableDataDirectory.GetPaths();
                if (options.JsonOutput)
                    WriteJson(new { type = "applicationDataPaths", data = paths });
                else
                    Console.WriteLine(JsonSerializer.Serialize(paths, JsonOptions));
                return 0;
            }
            // Cleanup runs when a checkpoint or plan path is given. The check after it rejects
            // cleanup flags that arrive without either path.
            if (options.CleanupCheckpointPath is not null || options.ApplyCleanupPlanPath is not null)
            {
                return await CleanupPipelineAsync(options).ConfigureAwait(false);
            }
            if (options.CleanupEnabled || args.Contains("--cleanup-days", StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Cleanup options require --pipeline-cleanup-preview.");
            }
            if (options.AlignComparisonPath is not null)
            {
                return await AlignComparisonAsync(options).ConfigureAwait(false);
            }
            if (options.SearchPdfPath is not null)
            {
                return await SearchPdfAsync(options).ConfigureAwait(false);
            }
            if (options.PageDuplicateReviewPath is not null || options.ApplyPageDuplicateReviewPath is not null)
            {
                return await RunPageDuplicatesAsync(options).ConfigureAwait(false);
            }
            if (options.AutoCropReviewPath is not null || options.ApplyAutoCropReviewPath is not null)
            {
                return await RunAutoCropAsync(options).ConfigureAwait(false);
            }
            if (options.PipelineReportPath is not null)
            {
                return ReadPipelineReport(options, args);
            }
            // The pipeline branch is the only consumer of the secrets-stdin and resume flags, so
            // the next two checks reject those flags when they appear alone instead of ignoring
            // them.
            if (options.PipelineJsonPath is not null)
            {
                return await RunPipelineCommandAsync(options, args, logger).ConfigureAwait(false);
            }
            if (options.PipelineSecretsStdin)
            {
                throw new ArgumentException("--pipeline-secrets-stdin requires --pipeline-json.");
            }
            if (options.PipelineResume)
            {
                throw new ArgumentException("--pipeline-resume requires --pipeline-json.");
            }
            // Config defaults are applied only here, so every command dispatched above runs
            // without them, while the license command and everything below sees them.
            options.ApplyDefaultConfig(CliDefaultConfig.Load(options.ConfigPath));
            if (TryRunLicenseCommand(options, out var licenseResult))
                return licenseResult;
            // These exclusivity checks run before the version and listing commands. A mixed
            // request is therefore rejected even when it also asks for --version.
            if (!string.IsNullOrWhiteSpace(options.RequestJsonPath)
                && !string.IsNullOrWhiteSpace(options.BatchJsonPath))
            {
                throw new InvalidOperationException(
                    "--request-json cannot be used with --batch-json.");
            }
            if (!string.IsNullOrWhiteSpace(options.ExportRequestPath)
                && !string.IsNullOrWhiteSpace(options.BatchJsonPath))
            {
                throw new InvalidOperationException(
                    "--export-request cannot be used with --batch-json.");
            }
            // The informational and template commands below each write their output and return 0
            // without building a conversion request.
            if (options.VersionInfo)
            {
                WriteVersion(options.JsonOutput);
                return 0;
            }
            if (options.ListOperations)
            {
                WriteOperations(options.JsonOutput, options.ToolsDirectory);
                return 0;
            }
            if (options.ListCapabilities)
            {
                WriteCapabilities(options.JsonOutput, options.ToolsDirectory);
                return 0;
            }
            if (options.CheckWorker)
            {
                WriteWorkerHealth(options.JsonOutput, options.ToolsDirectory);
                return 0;
            }
            if (!string.IsNullOrWhiteSpace(options.CreateSupportPackagePath))
            {
                WriteSupportPackage(
                    options.CreateSupportPackagePath!,
                    options.ToolsDirectory,
                    options.JsonOutput);
                return 0;
            }
            if (!string.IsNullOrWhiteSpace(options.InitConfigPath))
            {
                WriteConfigTemplate(options.InitConfigPath!, options.JsonOutput);
                return 0;
            }
            if (!string.IsNullOrWhiteSpace(options.InitTaskPath))
            {
                WriteTaskTemplate(options.InitTaskPath!, options.JsonOutput);
                return 0;
            }
            if (!string.IsNullOrWhiteSpace(options.InitBatchPath))
            {
                WriteBatchTemplate(options.InitBatchPath!, options.JsonOutput);
                return 0;
            }
            if (!string.IsNullOrWhiteSpace(options.SummarizeReportPath))
            {
                WriteReportSummary(options.SummarizeReportPath!, options.JsonOutput);
                return 0;
            }
            // Each family below is routed when any one of its options is set, and the handler
            // decides whether the combination is valid.
            if (options.CreateCellReviewPath is not null
                || options.ApplyCellReviewPath is not null
                || options.ExportCellReviewTask is not null)
            {
                return await RunManualTableReviewAsync(options).ConfigureAwait(false);
            }
            if (options.SaveTableTemplatePath is not null
                || options.PreviewTableTemplatePath is not null
                || options.ExportTemplateTask is not null)
            {
                return await RunTableTemplateAsync(options).ConfigureAwait(false);
            }
            if (options.ExportWorkspaceMetadata is not null
                || options.PreviewWorkspaceMetadata is not null
                || options.ApplyWorkspaceMetadata is not null
                || options.InspectWorkspaceMetadata is not null
                || options.WorkspaceSettings is not null
                || options.WorkspaceReports.Count > 0
                || options.WorkspaceTargetSettings is not null
                || options.WorkspaceOldRoot is not null
                || options.WorkspaceNewRoot is not null
                || options.WorkspacePreviewHash is not null)
            {
                return await RunWorkspaceMetadataAsync(options).ConfigureAwait(false);
            }
            // The signed-delivery family is tested before the unsigned one. Adding a key,
            // signature or fingerprint option to an unsigned export or verify therefore lands in
            // RunDeliverySignatureAsync, which rejects the mix.
            if (options.CreateDeliveryKey is not null
                || options.SignDeliveryManifest is not null
                || options.VerifySignedDeliveryManifest is not null
                || options.DeliveryPrivateKey is not null
                || options.DeliveryPublicKey is not null
                || options.DeliverySignature is not null
                || options.DeliveryKeyFingerprint is not null)
            {
                return await RunDeliverySignatureAsync(options).ConfigureAwait(false);
            }
            if (options.ExportDeliveryManifest is not null
                || options.VerifyDeliveryManifest is not null
                || options.DeliveryReport is not null
                || options.DeliveryRoot is not null)
            {
                return await RunDeliveryAsync(options).ConfigureAwait(false);
            }
            if (options.OcrReadingOrderPath is not null
                || options.OcrReadingOrderOutput is not null)
            {
                return await ExportOcrReadingOrderAsync(options).ConfigureAwait(false);
            }
            if (options.CompareOcrInput is not null)
            {
                return await CompareOcrEnginesAsync(options).ConfigureAwait(false);
            }
            if (options.OcrLayoutWorkspace is not null
                || options.OcrLayoutOutput is not null)
            {
                return await ExportOcrLayoutAsync(options).ConfigureAwait(false);
            }
            if (options.BookmarksFromPdfPath is not null
                || options.ExportBookmarksPath is not null)
            {
                return await ExportBookmarkPlanAsync(options).ConfigureAwait(false);
            }
            if (!string.IsNullOrWhiteSpace(options.InspectPdfPath))
            {
                return await WritePdfInspectionAsync(
                    options.InspectPdfPath!,
                    options.InputPassword,
                    options.JsonOutput,
                    options.InspectionOptions).ConfigureAwait(false);
            }
            // A request file is merged into the options before the batch, preset, retry and resume
            // steps, so those steps act on the merged values. Combining it with --batch-json was
            // already rejected above.
            if (!string.IsNullOrWhiteSpace(options.RequestJsonPath))
            {
                var requestJsonPath = options.RequestJsonPath!;
                var taskSpec = LoadTaskSpec(requestJsonPath);
                options.ApplyTaskSpec(taskSpec, overrideSpecified: true);
            }
            if (!string.IsNullOrWhiteSpace(options.BatchJsonPath))
            {
                // Low-quality retry builds its selection in the single-request path further down,
                // so it is refused when a batch JSON task is given.
                if (!string.IsNullOrWhiteSpace(options.RetryLowQualitySource))
                {
                    throw new InvalidOperationException(
                        "--retry-low-quality cannot be combined with --batch-json.");
                }
                return await RunBatchJsonAsync(options, logger).ConfigureAwait(false);
            }
            if (!string.IsNullOrWhiteSpace(options.PresetName))
            {
                // The preset is the first stored entry whose name matches case-insensitively. A
                // missing name aborts the run before any request is built.
                var preset = ConversionPresetStore.Load()
                    .FirstOrDefault(item => string.Equals(
                        item.Name,
                        options.PresetName,
                        StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException(
                        "Preset was not found: " + options.PresetName);
                options.ApplyPreset(preset);
            }
            // Failed-item retry, low-quality retry and resume are applied in this order, each onto
            // the options as left by the previous step.
            if (!string.IsNullOrWhiteSpace(options.RetryFailedSource))
            {
                var retrySelection = BatchRetrySource.LoadFailedItems(
                    options.RetryFailedSource!,
                    options.RetryFilter);
                options.ApplyRetryFailed(retrySelection);
            }
            BatchLowQualityRetrySelection? lowQualitySelection = null;
            if (!string.IsNullOrWhiteSpace(options.RetryLowQualitySource))
            {
                lowQualitySelection = BatchLowQualityRetrySource.LoadItems(
                    options.RetryLowQualitySource!);
                options.ApplyRetryLowQuality(lowQualitySelection);
            }
            BatchResumeSelection? resumeSelection = null;
            if (!string.IsNullOrWhiteSpace(options.ResumeSource))
            {
                resumeSelection = BatchResumeSource.LoadPendingItems(options.ResumeSource!);
                options.ApplyResume(resumeSelection);
            }
            // The resume selection is passed by reference because BuildValidatedRequest may
            // replace it with a narrowed one. The narrowed selection is the one whose
            // DecisionReason reaches the batch runner.
            var request = BuildValidatedRequest(options, ref resumeSelection);
            // Export, plan and dry-run all return before the permission and tool-path checks, so
            // they never start a conversion; the dry run reaches its verdict through the validators
            // the engine runs (tool paths included).
            if (!string.IsNullOrWhiteSpace(options.ExportRequestPath))
            {
                WriteExportedTaskSpec(
                    options.ExportRequestPath!,
                    request,
                    options);
                return 0;
            }
            if (options.PlanOnly)
            {
                WritePlan(request, options);
                return 0;
            }
            if (options.DryRun)
            {
                WriteDryRun(request, options);
                return 0;
            }
            // The permission check covers the whole request before anything is logged or created.
            // The executor checks again for each item it converts.
            ProductPermissionService.DemandCurrent(request);
            logger.Info("cli_conversion_started", new Dictionary<string, object?>
            {
                ["operation"] = request.Operation.ToString(),
                ["inputCount"] = request.InputFiles.Count,
                ["outputDirectory"] = request.OutputDirectory,
                ["retryFailedSource"] = options.RetryFailedSource,
                ["retryLowQualitySource"] = options.RetryLowQualitySource,
                ["useWorker"] = options.UseWorker
            });
            ToolPathPolicy.DemandCompatible(request);

            // The output directory must exist before the batch runs, because BatchReportWriter
            // writes the reports into it afterwards.
            Directory.CreateDirectory(request.OutputDirectory);
            // In JSON mode, progress lines go to standard error so that standard output carries
            // only the final JSON payload. Every line is also offered to the log.
            var progress = new SynchronousProgress<string>(line =>
            {
                if (options.JsonOutput)
                    Console.Error.WriteLine(line);
                else
                    Console.WriteLine(line);
                TryWriteLogLine(logger, line);
            });
            var engine = new ConversionEngine();
            var bridgeClient = new LegacyBridgeClient();
            // The executor decides per item whether to convert in process or through the worker.
            // The worker executable is looked up on each worker-mode item, and the lookup throws
            // when no executable is found.
            var executor = new ConversionExecutor(async (itemRequest, itemProgress, cancellationToken) =>
            {
                ProductPermissionService.DemandCurrent(itemRequest);
                if (!options.UseWorker)
                {
                    return await engine.ConvertAsync(
                        itemRequest,
                        itemProgress,
                        cancellationToken);
                }
                var workerPath = LegacyBridgeLocator.FindDefault()
                    ?? throw new InvalidOperationException(
                        "Worker executable was not found.");
                return await bridgeClient.ConvertAsync(
                    itemRequest,
                    workerPath,
                    itemProgress,
                    cancellationToken);
            });
            // resumeDecisionReason takes the resume selection's reason first. If that is absent, a
            // low-quality retry yields "Low-quality OCR retry from " followed by its report path.
            // With neither, it is null.
            var batchResult = await new BatchConversionRunner().RunAsync(
                request,
                executor,
                progress,
                item =>
                {
                    if (options.JsonOutput)
                        Console.Error.WriteLine(item.Status + ": " + item.InputName);
                    else
                        Console.WriteLine(item.Status + ": " + item.InputName);
                },
                continueOnError: !options.StopOnError,
                usedWorkerProcess: options.UseWorker,
                maxConcurrency: options.MaxConcurrency,
                logger: logger,
                resumeDecisionReason: resumeSelection?.DecisionReason
                    ?? (lowQualitySelection is null
                        ? null
                        : "Low-quality OCR retry from " + lowQualitySelection.SourceReportPath),
                batchInputs: options.BatchInputs,
                transientRetries: options.TransientRetries,
                consecutiveFailureLimit: options.ConsecutiveFailureLimit);
            // The history entry is appended after the reports exist, and it receives the report
            // paths along with the batch result.
            var reports = BatchReportWriter.Write(
                request.OutputDirectory,
                batchResult);
            var historyPath = ConversionHistoryStore.Append(batchResult, reports);
            if (options.JsonOutput)
            {
                WriteJson(BatchResultPayload(batchResult, reports, historyPath));
            }
            else
            {
                Console.WriteLine(
                    $"Batch: {batchResult.Status}. {batchResult.SucceededCount}/{batchResult.TotalCount} succeeded.");
                // When the consecutive-failure limit stopped scheduling, the text summary says so,
                // which explains a total larger than the succeeded count.
                if (batchResult.FailureLimitReached)
                {
                    Console.WriteLine(
                        $"Consecutive failure limit {batchResult.ConsecutiveFailureLimit} reached; new items were not scheduled.");
                }
                Console.WriteLine("JSONL: " + reports.JsonLinesPath);
                Console.WriteLine("CSV:   " + reports.CsvPath);
                Console.WriteLine("MD:    " + reports.MarkdownPath);
                Console.WriteLine("History: " + historyPath);
            }
            logger.Info("cli_batch_report_written", new Dictionary<string, object?>
            {
                ["batchId"] = batchResult.BatchId,
                ["status"] = batchResult.Status,
                ["totalCount"] = batchResult.TotalCount,
                ["succeededCount"] = batchResult.SucceededCount,
                ["failedCount"] = batchResult.FailedCount,
                ["canceledCount"] = batchResult.CanceledCount
            });
            // Any outcome other than full success, including partial failure or cancellation as
            // judged by Succeeded, yields exit code 2 rather than 1.
            return batchResult.Succeeded ? 0 : 2;
        }
        catch (Exception exception)
        {
            // jsonRequested is used instead of options.JsonOutput because the exception may have
            // come from parsing, before any options existed.
            if (jsonRequested)
            {
                WriteJson(new
                {
                    code = 1,
                    type = "cliError",
                    message = exception.Message,
                    exceptionType = exception.GetType().FullName
                });
            }
            else
            {
                Console.Error.WriteLine("ERROR: " + exception.Message);
            }
            // A failure while logging the error is swallowed, so the method still returns 1 and
            // does not replace the original error.
            try
            {
                logger.Error("cli_failed", new Dictionary<string, object?>
                {
                    ["message"] = exception.Message,
                    ["type"] = exception.GetType().FullName
                });
            }
            catch
            {
            }
            return 1;
        }
    }

    /// <summary>
    /// Validates the options and builds the request of a conversion command or a --batch-json task;
    /// a resume selection is narrowed to the pending items that match the request.
    /// </summary>
    private static ConversionRequest BuildValidatedRequest(CliOptions options, ref BatchResumeSelection? resumeSelection)
    {
        // Validation and operation parsing run before the input source is resolved, because
        // resolving depends on the parsed operation.
        options.Validate();
        if (!CliOperationParser.TryParse(options.Operation, out var operation))
        {
            throw new InvalidOperationException("Unknown operation: " + options.Operation);
        }
        options.ResolveInputSource(operation);
        var request = BuildRequest(options, operation);
        // The request is built twice when resuming. Matching pending items needs a built request,
        // and the rebuilt request reflects the narrowed selection applied back onto the options.
        if (resumeSelection is not null)
        {
            resumeSelection = BatchResumeSource.MatchCurrentRequest(
                resumeSelection,
                request);
            options.ApplyResume(resumeSelection);
            request = BuildRequest(options, operation);
        }
        return request;
    }

    /// <summary>
    /// Handles unsigned delivery manifests: either an export from a batch report or an offline
    /// verification against the delivery root.
    /// </summary>
    private static async Task<int> RunDeliveryAsync(CliOptions options)
    {
        // The check "export is null == verify is null" is true when both options are missing or
        // both are set. For example, giving both --export-delivery-manifest and
        // --verify-delivery-manifest makes both sides false, which are equal, so the run is
        // rejected. A missing delivery root is rejected in every case.
        if (options.DeliveryRoot is null
            || options.ExportDeliveryManifest is null == (options.VerifyDeliveryManifest is null))
        {
            throw new ArgumentException(
                "Choose --export-delivery-manifest or --verify-delivery-manifest, with --delivery-root.");
        }
        // Setting args.Cancel keeps the process alive on Ctrl+C and only cancels the token,
        // letting the store stop cooperatively. The finally block unhooks the handler before the
        // using declaration disposes the source at method exit.
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler cancel = (_, args) =>
        {
            args.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += cancel;
        try
        {
            if (options.ExportDeliveryManifest is not null)
            {
                if (options.DeliveryReport is null)
                {
                    throw new ArgumentException(
                        "Manifest export requires --delivery-report <version 3 batch JSONL>.");
                }
                // The export runs on the thread pool with the cancellation token, and the export
                // options come from OutputPolicy.
                var exported = await Task.Run(() => DeliveryManifestStore.ExportFromReport(
                    options.DeliveryReport,
                    options.DeliveryRoot,
                    options.ExportDeliveryManifest,
                    options.OutputPolicy,
                    cancellation.Token)).ConfigureAwait(false);
                // The text output reports either Skipped or Exported, depending on the result's
                // Skipped flag, together with the file count and byte total.
                if (options.JsonOutput)
                    WriteJson(new { type = "deliveryManifestExport", data = exported });
                else
                    Console.WriteLine(
                        $"{(exported.Skipped ? "Skipped" : "Exported")} {exported.FileCount} file(s), {exported.Bytes} bytes: {exported.ManifestPath}");
                return 0;
            }
            // Verification uses only the manifest and the root, so a batch report passed alongside
            // it is rejected rather than ignored.
            if (options.DeliveryReport is not null)
            {
                throw new ArgumentException(
                    "Offline verification uses only the manifest and delivery root.");
            }
            var result = await Task.Run(() => DeliveryManifestStore.Verify(
                options.VerifyDeliveryManifest!,
                options.DeliveryRoot,
                cancellation.Token)).ConfigureAwait(false);
            if (options.JsonOutput)
                WriteJson(new { type = "deliveryManifestVerification", data = result });
            else
                foreach (var file in result.Files)
                    Console.WriteLine($"{file.Status}: {file.RelativePath}");
            // A completed verification with any failing file returns 2. In plain mode each file's
            // status was already printed.
            return result.Succeeded ? 0 : 2;
        }
        finally
        {
            Console.CancelKeyPress -= cancel;
        }
    }

    /// <summary>
    /// Handles signed delivery: creating a key pair, signing a manifest, or verifying a signed
    /// manifest. Exactly one of these is allowed per run.
    /// </summary>
    private static async Task<int> RunDeliverySignatureAsync(CliOptions options)
    {
        // Counting the non-null command options enforces exactly one. For example, passing
        // --create-delivery-key together with --sign-delivery-manifest gives a count of 2 and is
        // rejected. Any unsigned delivery option is refused here too.
        if (options.DeliveryRoot is null
            || new[] { options.CreateDeliveryKey, options.SignDeliveryManifest, options.VerifySignedDeliveryManifest }
                .Count(value => value is not null) != 1
            || options.ExportDeliveryManifest is not null
            || options.VerifyDeliveryManifest is not null
            || options.DeliveryReport is not null)
        {
            throw new ArgumentException(
                "Choose exactly one delivery key/sign/signed-verify command with --delivery-root; do not mix with unsigned commands.");
        }
        using var cancellation = new CancellationTokenSource();
        // Ctrl+C handling follows the same pattern as RunDeliveryAsync: cancel the token, keep the
        // process running, and unhook in finally.
        ConsoleCancelEventHandler cancel = (_, args) =>
        {
            args.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += cancel;
        try
        {
            if (options.CreateDeliveryKey is not null)
            {
                // Key generation takes only the new key directory and the root, so any key,
                // signature or fingerprint option is refused.
                if (options.DeliveryPrivateKey is not null
                    || options.DeliveryPublicKey is not null
                    || options.DeliverySignature is not null
                    || options.DeliveryKeyFingerprint is not null)
                {
                    throw new ArgumentException(
                        "New key generation accepts only a new key directory and delivery root.");
                }
                var pair = await Task.Run(() => DeliveryManifestSignature.CreateKeyPair(
                    options.CreateDeliveryKey,
                    options.DeliveryRoot,
                    cancellation.Token)).ConfigureAwait(false);
                if (options.JsonOutput)
                    WriteJson(new { type = "deliveryKeyCreated", data = pair });
                else
                    Console.WriteLine(
                        $"Public key: {pair.PublicKeyPath}\nSHA256 fingerprint: {pair.KeyFingerprint}\nPrivate key (current Windows account only; keep outside delivery): {pair.PrivateKeyPath}");
                return 0;
            }
            if (options.SignDeliveryManifest is not null)
            {
                // Signing needs the private key and a signature output path. Public-key and
                // fingerprint options belong to verification and are rejected here.
                if (options.DeliveryPrivateKey is null
                    || options.DeliverySignature is null
                    || options.DeliveryPublicKey is not null
                    || options.DeliveryKeyFingerprint is not null)
                {
                    throw new ArgumentException(
                        "Signing requires --delivery-private-key and --delivery-signature; public-key options are for verification.");
                }
                var signed = await Task.Run(() => DeliveryManifestSignature.Sign(
                    options.SignDeliveryManifest,
                    options.DeliveryRoot,
                    options.DeliveryPrivateKey,
                    options.DeliverySignature,
                    token: cancellation.Token)).ConfigureAwait(false);
                // A skipped signing reuses an existing signature file and, as the message states,
                // does not verify it.
                if (options.JsonOutput)
                    WriteJson(new { type = "deliveryManifestSigned", data = signed });
                else
                    Console.WriteLine(
                        $"{(signed.Skipped ? "Skipped existing signature (not verified)" : "Signed")}: {signed.SignaturePath}\nSHA256 public-key fingerprint: {signed.KeyFingerprint}");
                return 0;
            }
            // This point is reached only for signed verification, since exactly one command was
            // enforced above. Verification needs the signature, the public key and an expected
            // fingerprint, and it refuses a private key.
            if (options.DeliverySignature is null
                || options.DeliveryPublicKey is null
                || options.DeliveryKeyFingerprint is null
                || options.DeliveryPrivateKey is not null)
            {
                throw new ArgumentException(
                    "Signed verification requires --delivery-signature, --delivery-public-key and an independently trusted --delivery-key-fingerprint; no private key is needed.");
            }
            var result = await Task.Run(() => DeliveryManifestSignature.Verify(
                options.VerifySignedDeliveryManifest!,
                options.DeliveryRoot,
                options.DeliverySignature,
                options.DeliveryPublicKey,
                options.DeliveryKeyFingerprint,
                cancellation.Token)).ConfigureAwait(false);
            if (options.JsonOutput)
                WriteJson(new { type = "signedDeliveryVerification", data = result });
            else
            {
                Console.WriteLine(
                    $"Signature: {result.SignatureStatus}; all delivery checks passed: {result.Succeeded}");
                // Delivery may be null in the result, in which case no per-file lines are printed,
                // only the signature summary.
                foreach (var file in result.Delivery?.Files
                    ?? Array.Empty<DeliveryFileCheck>())
                {
                    Console.WriteLine($"{file.Status}: {file.RelativePath}");
                }
            }
            // The exit code is 2 unless Succeeded is true, which the summary line labels as all
            // delivery checks passed.
            return result.Succeeded ? 0 : 2;
        }
        finally
        {
            Console.CancelKeyPress -= cancel;
        }
    }
}
