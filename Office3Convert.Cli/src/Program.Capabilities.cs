/*
 * Runs the CLI's license and edition commands, capability and worker health reports, support
 * package creation, manual PDF table cell review, dual OCR engine comparison, OCR layout export
 * and local OCR model management. Each handler reads parsed CliOptions (the model commands parse
 * raw args themselves), calls a Core service, then either writes one JSON object through WriteJson
 * or prints plain console lines, depending on a JSON flag. The long-running handlers share a
 * pattern: Ctrl+C cancels a CancellationTokenSource instead of killing the process, and the
 * handler is detached in a finally block. Operation reports merge a CapabilityDetector report with
 * ProductPermissionService edition status through BuildOperationPermissionPayload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    /// <summary>
    /// Returns false when no license command was selected, so the caller can go on to other
    /// commands. Otherwise it runs exactly one license command, returns true and sets exitCode,
    /// where 3 means the resulting status is not registered. Dispatch order matters: edition status
    /// first, then BatchFolio import or status, then the legacy commands, which are refused while
    /// the BatchFolio policy is enabled.
    /// </summary>
    private static bool TryRunLicenseCommand(CliOptions options, out int exitCode)
    {
        exitCode = 0;
        // Counts the license commands selected on the command line. For example, --license-status
        // together with the legacy product listing gives 2, which is rejected below; 0 hands
        // control back to the caller.
        int commandCount = (options.LicenseStatus ? 1 : 0)
            + (options.EditionStatus ? 1 : 0)
            + (options.ListLegacyProducts ? 1 : 0)
            + (options.ImportLegacyRegistrationPath is null ? 0 : 1)
            + (options.ImportBatchFolioLicensePath is null ? 0 : 1)
            + (options.ImportBatchFolioLicenseStdin ? 1 : 0);
        if (commandCount == 0)
        {
            return false;
        }
        if (commandCount != 1)
        {
            throw new InvalidOperationException("Use one license command at a time.");
        }
        // Edition status reports permissions only and reads no document; the platform string and
        // its caveat are fixed text, not detected values.
        if (options.EditionStatus)
        {
            ProductEditionStatus edition = new ProductPermissionService().GetEditionStatus();
            if (options.JsonOutput)
            {
                // billingMode is chosen by a nested conditional: registered with the BatchFolio
                // policy on gives BatchFolioProfessional, registered with it off gives
                // LegacyRegistered, and unregistered gives Free.
                WriteJson(new
                {
                    schemaVersion = CliJsonContract.SchemaVersion,
                    command = "editionStatus",
                    platform = "Net48Preview",
                    platformCaveat = "Windows 7 SP1 compatibility preview; existing runtime gates apply.",
                    billingMode = edition.Product.Registered
                        ? BatchFolioProductPolicy.Enabled ? "BatchFolioProfessional" : "LegacyRegistered"
                        : "Free",
                    productEdition = edition.Product,
                    operationPermissions = edition.Operations,
                    proFeaturePermissions = edition.AdvancedFeatures,
                    permissionOnly = true,
                    contentDependent = true,
                    caveat = "Permissions depend on each actual input extension and may change; execution rechecks registration and environment. No document content is read."
                });
            }
            else
            {
                Console.WriteLine(edition.Product.Summary);
                Console.WriteLine(edition.Product.Explanation);
                Console.WriteLine("Platform: Net48Preview | Windows 7 SP1 compatibility preview; existing runtime gates apply.");
                foreach (ProductOperationPermission item in edition.Operations)
                {
                    // Prints the operation name, a free or paid label, and either the allowed
                    // input extensions or a not-permitted note. The null-forgiving operator is
                    // only reached when PermissionAllowed is true.
                    Console.WriteLine(item.Name + ": " + (item.IsFree ? "免费" : "收费") + " | "
                        + (item.PermissionAllowed ? "权限允许：" + string.Join(",", item.AllowedInputExtensions!) : "当前权限不允许"));
                }
                Console.WriteLine("实际执行仍按所有输入类型重新核对购买范围，并另外检查工具与系统能力。");
            }
            return true;
        }
        // A plain license status request only takes the BatchFolio path while the BatchFolio
        // policy is enabled; otherwise it falls through to the legacy status below.
        if (options.ImportBatchFolioLicensePath is not null || options.ImportBatchFolioLicenseStdin
            || (BatchFolioProductPolicy.Enabled && options.LicenseStatus))
        {
            BatchFolioLicenseService service = new();
            // A file import wins over stdin, and status is read when neither import was given.
            // Because exactly one command is selected, at most one import source is set here.
            BatchFolioLicenseStatus status = options.ImportBatchFolioLicensePath is not null
                ? service.ImportFile(options.ImportBatchFolioLicensePath)
                : options.ImportBatchFolioLicenseStdin
                    ? service.ImportText(ReadBatchFolioLicenseStdin())
                    : service.GetStatus();
            if (options.JsonOutput)
            {
                WriteJson(new
                {
                    schemaVersion = CliJsonContract.SchemaVersion,
                    command = "BatchFolio",
                    status.Registered,
                    State = status.State.ToString(),
                    status.Message,
                    Seats = status.Grant?.Seats,
                    Perpetual = status.Grant?.Perpetual,
                    UpgradeVersionMax = status.Grant?.UpgradeVersionMax,
                    Protection = "OfflineSigned"
                });
            }
            else
            {
                Console.WriteLine(status.Message);
            }
            // The exit code follows the resulting Registered flag, so an import that leaves the
            // product unregistered still returns 3.
            exitCode = status.Registered ? 0 : 3;
            return true;
        }
        // The only commands left here are the legacy product list and the legacy registration
        // import, and neither applies under BatchFolio.
        if (BatchFolioProductPolicy.Enabled)
        {
            throw new InvalidOperationException("Legacy registration commands do not apply to BatchFolio. Import your independent BatchFolio license file.");
        }
        LegacyLicenseCatalog catalog = LegacyLicenseCatalog.LoadEmbedded();
        if (options.ListLegacyProducts)
        {
            var products = catalog.Products.Select(product => new
            {
                product.Id,
                product.Name,
                product.Aliases
            }).ToArray();
            if (options.JsonOutput)
            {
                WriteJson(new { schemaVersion = CliJsonContract.SchemaVersion, products });
            }
            else
            {
                foreach (var product in products)
                {
                    Console.WriteLine(product.Id + "  " + product.Name);
                }
            }
            return true;
        }

        LegacyLicenseService legacyService = new(catalog);
        // The product id or name is demanded only on the import path; a plain status read never
        // evaluates the throw expression.
        LegacyLicenseStatus legacyStatus = options.ImportLegacyRegistrationPath is null
            ? legacyService.GetStatus()
            : legacyService.ImportIni(
                options.ImportLegacyRegistrationPath,
                options.LegacyProduct ?? throw new InvalidOperationException("--import-legacy-registration requires --legacy-product <id or name>."));
        if (options.JsonOutput)
        {
            WriteJson(new
            {
                schemaVersion = CliJsonContract.SchemaVersion,
                legacyStatus.Registered,
                ProductId = legacyStatus.ProductId,
                ProductName = legacyStatus.ProductName,
                legacyStatus.Message
            });
        }
        else
        {
            Console.WriteLine(legacyStatus.Message);
        }
        exitCode = legacyStatus.Registered ? 0 : 3;
        return true;
    }

    /// <summary>
    /// Requires redirected stdin so that license text never appears as a command argument. Input is
    /// read in 4096-character chunks until Read returns 0, and the limit is checked before each
    /// append against builder.Length, which counts characters. For example, 16 full chunks reach
    /// exactly 65536 and are accepted, while any further character throws.
    /// </summary>
    private static string ReadBatchFolioLicenseStdin()
    {
        if (!Console.IsInputRedirected)
        {
            throw new InvalidOperationException("Redirect a BatchFolio license file to stdin; license text is not accepted as a command argument.");
        }
        const int maxBytes = 64 * 1024;
        StringBuilder builder = new();
        char[] buffer = new char[4096];
        int count;
        while ((count = Console.In.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (builder.Length + count > maxBytes)
            {
                throw new InvalidOperationException("The BatchFolio license input exceeds the supported size.");
            }
            builder.Append(buffer, 0, count);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Runs one of two exclusive modes on a single PDF with explicit manual regions: create a
    /// cell-review snapshot file, or apply a saved review by writing a task file that references
    /// it. Conversion itself is a separate run.
    /// </summary>
    private static async Task<int> RunManualTableReviewAsync(CliOptions options)
    {
        if (options.RequestJsonPath is null)
        {
            throw new ArgumentException("Cell review requires --request-json with explicit manual regions.");
        }
        // Both paths null or both set compare as equal, so this throws unless exactly one mode is
        // chosen.
        if ((options.CreateCellReviewPath is null) == (options.ApplyCellReviewPath is null))
        {
            throw new ArgumentException("Choose --create-cell-review or --apply-cell-review.");
        }
        ConversionRequest request = LoadTaskSpec(options.RequestJsonPath)
            .ToRequest();
        if (request.PdfManualTableOptions is null || request.InputFiles.Count != 1)
        {
            throw new ArgumentException("Select one PDF and explicit manual regions.");
        }
        using CancellationTokenSource cancellation = new();
        // Setting args.Cancel keeps Ctrl+C from ending the process, so the token can stop the work
        // instead; the handler is removed in finally so it does not outlive this command.
        ConsoleCancelEventHandler cancelHandler = (_, args) =>
        {
            args.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;
        try
        {
            if (options.CreateCellReviewPath is not null)
            {
                // Full paths are compared case-insensitively, so a relative or differently cased
                // path to the source PDF is still refused.
                if (Path.GetFullPath(options.CreateCellReviewPath).Equals(Path.GetFullPath(request.InputFiles.Single()), StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Review cannot overwrite its source PDF.");
                }
                // The permission demand covers the source PDF and the directory that will receive
                // the review, and it runs before any snapshot work starts.
                IndependentContentPermissions.DemandCurrent(
                    IndependentContentKind.PdfToTableReview,
                    request.InputFiles.Single(),
                    Path.GetDirectoryName(Path.GetFullPath(options.CreateCellReviewPath)));
                // Snapshot creation runs on the thread pool with the cancellation token; Save then
                // writes the file and returns the reference that is reported.
                ManualTableReviewDocument document = await Task.Run(
                    () => ManualTableReviewStore.Create(request, cancellation.Token)).ConfigureAwait(false);
                PdfManualTableReviewReference reference = ManualTableReviewStore.Save(
                    options.CreateCellReviewPath,
                    document);
                if (options.JsonOutput)
                {
                    WriteJson(new
                    {
                        command = "manualCellReviewCreated",
                        review = reference,
                        cells = document.OriginalCells.Count,
                        corrections = 0
                    });
                }
                else
                {
                    Console.WriteLine("Saved explicit cell-review snapshot: " + options.CreateCellReviewPath);
                }
                return 0;
            }

            // Apply mode never converts; it needs a task output path and fails otherwise.
            string taskPath = options.ExportCellReviewTask
                ?? throw new ArgumentException("Applying requires --export-cell-review-task; conversion is a separate --request-json run.");
            // The task file must differ from both the source PDF and the review file, again
            // compared as case-insensitive full paths.
            if (Path.GetFullPath(taskPath).Equals(Path.GetFullPath(request.InputFiles.Single()), StringComparison.OrdinalIgnoreCase)
                || Path.GetFullPath(taskPath).Equals(Path.GetFullPath(options.ApplyCellReviewPath!), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Task cannot overwrite source or review.");
            }
            // The reference pairs the review's full path with a fingerprint of its current
            // contents, and that reference is what Load reads and what the task will carry.
            PdfManualTableReviewReference referenceForFile = new(
                Path.GetFullPath(options.ApplyCellReviewPath!),
                ManualTableReviewStore.Fingerprint(options.ApplyCellReviewPath!));
            ManualTableReviewDocument reviewed = ManualTableReviewStore.Load(referenceForFile);
            // ConfirmSource checks the loaded review against the request's source on the thread
            // pool before any task file is written.
            await Task.Run(() => ManualTableReviewStore.ConfirmSource(reviewed, request, cancellation.Token)).ConfigureAwait(false);
            // The task spec is turned into a mutable JSON object so the review reference can be
            // set under pdfManualTableOptions.review. It is then deserialized back into a typed
            // spec before WriteJsonFile writes it. The indexer relies on the earlier
            // PdfManualTableOptions check.
            JsonObject task = JsonSerializer
                .SerializeToNode(ConversionTaskSpec.FromRequest(request, options.UseWorker, options.MaxConcurrency), DesktopTaskImport.JsonOptions)!
                .AsObject();
            task["pdfManualTableOptions"]!["review"] = JsonSerializer.SerializeToNode(referenceForFile, DesktopTaskImport.JsonOptions);
            WriteJsonFile(taskPath, JsonSerializer.Deserialize<ConversionTaskSpec>(task.ToJsonString(), DesktopTaskImport.JsonOptions)!);
            if (options.JsonOutput)
            {
                WriteJson(new { command = "manualCellReviewApplied", task = Path.GetFullPath(taskPath), review = referenceForFile, corrections = reviewed.Corrections.Count });
            }
            else
            {
                Console.WriteLine("Saved task with explicit cell-review reference: " + taskPath);
            }
            return 0;
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>
    /// Builds one entry per OperationCatalog descriptor by pairing it with the edition permission
    /// of the same name; Single throws if the edition has no entry or more than one entry for that
    /// name. isPremium and requiresRegistration are both the negation of IsFree, and
    /// executableNowForAllowedInputs is true only when permission is allowed and no environment
    /// reason exists.
    /// </summary>
    private static object[] BuildOperationPermissionPayload(
        ProductEditionStatus edition,
        CapabilityReport report)
    {
        return OperationCatalog.All.Select(descriptor =>
        {
            ProductOperationPermission permission = edition.Operations.Single(item => item.Name == descriptor.Operation.ToString());
            string? unavailable = report.GetUnavailableReason(descriptor.Operation);
            return (object)new
            {
                name = descriptor.Operation.ToString(),
                displayName = descriptor.Operation.DisplayName(),
                supportsParallelBatch = descriptor.Operation.SupportsParallelBatch(),
                requiresOffice = descriptor.Operation.RequiresOffice(),
                requiresSwfTool = descriptor.Operation.RequiresSwfTool(),
                isFree = permission.IsFree,
                isPremium = !permission.IsFree,
                requiresRegistration = !permission.IsFree,
                permissionAllowed = permission.PermissionAllowed,
                supportedInputExtensions = permission.SupportedInputExtensions,
                allowedInputExtensions = permission.AllowedInputExtensions,
                environmentAvailable = unavailable is null,
                environmentReason = unavailable,
                executableNowForAllowedInputs = permission.PermissionAllowed && unavailable is null,
                chargeEnforced = true
            };
        }).ToArray();
    }

    /// <summary>
    /// A blank tools directory falls back to the default tools directory. JSON output uses the
    /// catalog-driven payload, while text output walks the edition's operation list.
    /// </summary>
    private static void WriteOperations(bool jsonOutput, string? toolsDirectory)
    {
        string resolvedTools = string.IsNullOrWhiteSpace(toolsDirectory) ? LegacyProjectLocator.DefaultToolsDirectory : toolsDirectory;
        CapabilityReport report = new CapabilityDetector().Detect(
            AppContext.BaseDirectory,
            resolvedTools);
        ProductEditionStatus edition = new ProductPermissionService().GetEditionStatus();
        object[] data = BuildOperationPermissionPayload(edition, report);
        if (jsonOutput)
        {
            WriteJson(new { schemaVersion = CliJsonContract.SchemaVersion, operations = data, productEdition = edition.Product, permissionOnly = true });
            return;
        }
        foreach (ProductOperationPermission item in edition.Operations)
        {
            // Enum.Parse turns each permission name back into a ConversionOperation and throws if
            // a name has no matching enum member.
            ConversionOperation operation = (ConversionOperation)Enum.Parse(typeof(ConversionOperation), item.Name);
            // The name is left-aligned in 24 columns, followed by the display name, a free or paid
            // label, an allowed or unauthorized label, and the environment reason or a ready
            // label.
            Console.WriteLine($"{item.Name,-24} {operation.DisplayName()} | {(item.IsFree ? "免费" : "收费")} | {(item.PermissionAllowed ? "权限允许" : "未授权")} | {report.GetUnavailableReason(operation) ?? "环境就绪"}");
        }
    }

    /// <summary>
    /// The asset root is always the application base directory; only the tools root can be
    /// overridden, and a blank value falls back to the default.
    /// </summary>
    private static void WriteCapabilities(bool jsonOutput, string? toolsDirectory)
    {
        string resolvedAssets = AppContext.BaseDirectory;
        string resolvedTools = string.IsNullOrWhiteSpace(toolsDirectory)
            ? LegacyProjectLocator.DefaultToolsDirectory
            : toolsDirectory!;
        CapabilityReport report = new CapabilityDetector().Detect(resolvedAssets, resolvedTools);
        ProductEditionStatus edition = new ProductPermissionService().GetEditionStatus();
        if (jsonOutput)
        {
            WriteJson(new
            {
                schemaVersion = CliJsonContract.SchemaVersion,
                assetRoot = resolvedAssets,
                toolsRoot = resolvedTools,
                capabilities = report.Items,
                operations = BuildOperationPermissionPayload(edition, report),
                productEdition = edition.Product,
                permissionOnly = true
            });
            return;
        }

        foreach (var item in report.Items)
        {
            // State is left-aligned in 9 columns so that names line up across capability rows.
            Console.WriteLine($"{item.State,-9} {item.Name}: {item.Details}");
        }
        // Reminds the user that tools being available does not grant purchase permission and that
        // each run rechecks by input type.
        Console.WriteLine(edition.Product.Summary + "；工具可用不代表购买权限，实际执行仍按输入类型重新检查。");
    }

    /// <summary>
    /// Reports whether the worker and its payload exist, probes the worker when present, and marks
    /// the status Available only when the probe confirms its capabilities check.
    /// </summary>
    private static void WriteWorkerHealth(bool jsonOutput, string? toolsDirectory)
    {
        string resolvedTools = string.IsNullOrWhiteSpace(toolsDirectory) ? LegacyProjectLocator.DefaultToolsDirectory : toolsDirectory;
        string? worker = LegacyBridgeLocator.FindDefault();
        // The worker's payload is expected next to the executable, with the same name and a .dll
        // extension (off Windows the executable has none, so it is appended).
        string? payload = string.IsNullOrWhiteSpace(worker) ? null : OperatingSystem.IsWindows() ? Path.ChangeExtension(worker, ".dll") : worker + ".dll";
        bool workerExists = !string.IsNullOrWhiteSpace(worker) && File.Exists(worker);
        bool payloadExists = !string.IsNullOrWhiteSpace(payload) && File.Exists(payload);
        // p2s.exe is only checked for existence under the resolved tools directory; it does not
        // affect the worker status.
        string p2s = Path.Combine(resolvedTools, "p2s.exe");
        JsonElement? health = null;
        WorkerLaunchHealth launch;
        if (workerExists)
        {
            try
            {
                using JsonDocument document = new WorkerHealthProbe().ProbeAsync(worker!, resolvedTools, default).GetAwaiter().GetResult();
                // Clone is needed because the JsonDocument is disposed at the end of this using
                // scope, and the element is read after that.
                health = document.RootElement.Clone();
                launch = new WorkerLaunchHealth(true, 0, "Worker health response received.");
            }
            catch (Exception ex)
            {
                launch = new WorkerLaunchHealth(false, null, ex.GetBaseException().Message);
            }
        }
        else
        {
            launch = new WorkerLaunchHealth(false, null, "Worker executable was not found.");
        }
        // A health response only counts when its "capabilitiesCheckSucceeded" property is JSON true. A missing
        // property, false, or any other kind gives Missing.
        bool responded = health is { } item && item.TryGetProperty("capabilitiesCheckSucceeded", out JsonElement success) && success.ValueKind == JsonValueKind.True;
        // Available requires all three: the worker file exists, the probe returned, and the
        // response reports success; every other combination gives Missing.
        string status = workerExists && launch.Started && responded ? "Available" : "Missing";
        var data = new
        {
            schemaVersion = CliJsonContract.SchemaVersion,
            command = "workerHealth",
            status,
            worker,
            workerExists,
            payload,
            payloadExists,
            toolsRoot = resolvedTools,
            p2sPath = p2s,
            p2sExists = File.Exists(p2s),
            launch,
            health
        };
        if (jsonOutput)
        {
            WriteJson(data);
            return;
        }

        Console.WriteLine("Worker status: " + status);
        Console.WriteLine("Worker: " + (worker ?? "(not found)"));
        Console.WriteLine("Worker DLL: " + (payload ?? "(not found)"));
        Console.WriteLine("Launch: " + (launch.Started ? "started" : "failed") + " " + launch.Message);
        Console.WriteLine("Tools: " + resolvedTools);
        Console.WriteLine("p2s.exe: " + (File.Exists(p2s) ? p2s : "missing"));
        if (health is not null)
        {
            // The probe response is printed as indented JSON after the summary lines, and only
            // when a probe succeeded.
            Console.WriteLine(JsonSerializer.Serialize(health.Value, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Delegates package creation to SupportPackageWriter with the output path and optional tools
    /// directory, then reports the path, log line count and size; JSON output also includes the
    /// capability count.
    /// </summary>
    private static void WriteSupportPackage(
        string outputPath,
        string? toolsDirectory,
        bool jsonOutput)
    {
        SupportPackageResult result = SupportPackageWriter.Create(new SupportPackageOptions
        {
            OutputPath = outputPath,
            ToolsDirectory = toolsDirectory
        });
        if (jsonOutput)
        {
            WriteJson(new
            {
                schemaVersion = CliJsonContract.SchemaVersion,
                command = "supportPackageCreated",
                packagePath = result.PackagePath,
                packageBytes = result.PackageBytes,
                includedLogLines = result.IncludedLogLines,
                capabilityCount = result.CapabilityCount,
            });
            return;
        }
        Console.WriteLine("Support package: " + result.PackagePath);
        Console.WriteLine("Included log lines: " + result.IncludedLogLines);
        Console.WriteLine("Package bytes: " + result.PackageBytes);
    }

    /// <summary>
    /// Starts the worker with no arguments and waits up to 5000 ms. On timeout it kills the process
    /// and reports failure with no exit code. On exit it reports the exit code with trimmed stderr,
    /// or a default message when stderr is blank. Any exception becomes a failed result carrying
    /// its message.
    /// </summary>
    private static WorkerLaunchHealth TryLaunchWorkerForHealth(string workerPath)
    {
        try
        {
            using Process process = new();
            process.StartInfo.FileName = workerPath;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            if (!process.WaitForExit(5000))
            {
                process.Kill();
                return new WorkerLaunchHealth(false, null, "Timed out while starting Worker.");
            }
            string standardError = process.StandardError.ReadToEnd().Trim();
            return new WorkerLaunchHealth(
                true,
                process.ExitCode,
                string.IsNullOrWhiteSpace(standardError)
                    ? "Worker process started."
                    : standardError);
        }
        catch (Exception ex)
        {
            return new WorkerLaunchHealth(false, null, ex.Message);
        }
    }

    /// <summary>
    /// Dry-run and plan-only modes report only whether the comparison can run for the language and
    /// tools, and run no OCR. Without a tools option, this command uses a Tools folder under the
    /// base directory rather than the default tools directory used by the other reports.
    /// </summary>
    private static async Task<int> CompareOcrEnginesAsync(CliOptions options)
    {
        string tools = options.ToolsDirectory ?? Path.Combine(AppContext.BaseDirectory, "Tools");
        if (options.DryRun || options.PlanOnly)
        {
            OcrEngineComparisonAvailability preview = PdfOcrEngineComparison.GetAvailability(
                options.CompareOcrLanguage,
                tools);
            if (options.JsonOutput)
            {
                WriteJson(new
                {
                    command = "ocrEngineComparisonPreview",
                    preview,
                    permissionOnly = true
                });
            }
            else
            {
                Console.WriteLine(preview.Reason);
            }
            return 0;
        }
        // A real run needs an explicit output directory, because the comparison index is saved
        // there as ocr-engines-index.json.
        if (string.IsNullOrWhiteSpace(options.OutputDirectory))
        {
            throw new ArgumentException("Dual OCR requires an explicit output directory.");
        }

        using CancellationTokenSource cancellation = new();
        ConsoleCancelEventHandler cancelHandler = (_, args) =>
        {
            args.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;
        try
        {
            OcrEngineComparisonResult result = await PdfOcrEngineComparison.RunAsync(
                options.CompareOcrInput,
                options.CompareOcrPage,
                options.CompareOcrDpi,
                options.CompareOcrLanguage,
                tools,
                options.OutputDirectory,
                LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException("Worker unavailable."),
                options.InputPassword,
                cancellation.Token).ConfigureAwait(false);
            string index = PdfOcrEngineComparison.Save(
                result,
                Path.Combine(options.OutputDirectory, "ocr-engines-index.json"),
                cancellation.Token);
            if (options.JsonOutput)
            {
                WriteJson(new
                {
                    command = "ocrEngineComparison",
                    index,
                    result
                });
            }
            else
            {
                Console.WriteLine("Independent dual OCR index: " + index);
            }
            return 0;
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>
    /// Exports OCR layout from a workspace to an output file, optionally limited to selected pages
    /// and, for one page, pinned to a specific OCR attempt.
    /// </summary>
    private static async Task<int> ExportOcrLayoutAsync(CliOptions options)
    {
        if (options.OcrLayoutWorkspace is null || options.OcrLayoutOutput is null)
        {
            throw new ArgumentException("Use --ocr-layout-workspace and --export-ocr-layout together.");
        }
        // Page indexes from the parser are zero-based, with 500 passed to it, and are shifted to
        // one-based page numbers; for example, indexes 0 and 1 become pages 1 and 2. With no page
        // option, null is passed on.
        int[]? selectedPages = options.OcrLayoutPages is null
            ? null
            : PdfPageRangeParser
                .ParsePageIndexes(options.OcrLayoutPages, 500)
                .Select(index => index + 1)
                .ToArray();
        IReadOnlyDictionary<int, string>? acceptedAttempts = null;
        if (options.OcrLayoutAttempt is { } attempt)
        {
            // An attempt id is only accepted with exactly one selected page and a GUID in N
            // format, meaning 32 hex digits with no hyphens. A null page list also fails because
            // its length compares as not equal to 1.
            if (selectedPages?.Length != 1 || !Guid.TryParseExact(attempt, "N", out _))
            {
                throw new ArgumentException("--ocr-layout-attempt requires exactly one selected page and a GUID in N format.");
            }
            // The dictionary maps that single page number to the accepted attempt id.
            acceptedAttempts = new Dictionary<int, string> { [selectedPages[0]] = attempt };
        }

        using CancellationTokenSource cancellation = new();
        ConsoleCancelEventHandler cancelHandler = (_, args) =>
        {
            args.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;
        try
        {
            // Permission is checked for the workspace and the output directory before the export
            // is started.
            IndependentContentPermissions.DemandOcrWorkspace(
                options.OcrLayoutWorkspace,
                Path.GetDirectoryName(Path.GetFullPath(options.OcrLayoutOutput)));
            OcrLayoutExportResult result = await Task.Run(() => OcrLayoutExporter.Export(
                options.OcrLayoutWorkspace,
                options.OcrLayoutOutput,
                options.OcrLayoutFormat,
                options.OutputPolicy,
                selectedPages,
                acceptedAttempts,
                cancellation.Token)).ConfigureAwait(false);
            if (options.JsonOutput)
            {
                WriteJson(new
                {
                    command = "ocrLayoutExport",
                    result
                });
            }
            else
            {
                // The text summary reads Skipped existing when the exporter left an existing
                // output in place, otherwise Exported, followed by format, page count, word count
                // and path.
                Console.WriteLine($"{(result.Skipped ? "Skipped existing" : "Exported")} {result.Format}: {result.PageCount} page(s), {result.WordCount} word(s); {result.OutputPath}");
            }
            return 0;
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>
    /// Parses its own arguments, and the model command must be the first argument. List takes no
    /// path, while preview and apply take a path as the second argument. After that, --json may
    /// appear once, and each of --tools, --languages and --save-preview may appear once with one
    /// value.
    /// </summary>
    private static async Task<int> RunOcrModelCommand(string[] args)
    {
        string[] ownerCommands = ["--list-ocr-models", "--preview-ocr-models", "--apply-ocr-models"];
        if (args.Length == 0 || !ownerCommands.Contains(args[0]))
        {
            throw new ArgumentException("模型管理命令须独立使用。");
        }
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        bool json = false;
        int index = 1;
        string command = args[0];
        string? packagePath = null;
        if (command != "--list-ocr-models")
        {
            if (args.Length < 2)
            {
                throw new ArgumentException("模型管理命令缺少文件路径。");
            }
            packagePath = args[index++];
        }
        while (index < args.Length)
        {
            string option = args[index++];
            if (option == "--json")
            {
                if (json)
                {
                    throw new ArgumentException("重复--json。");
                }
                json = true;
                continue;
            }
            // Throws for an unknown option, a value option at the end with nothing after it, or a
            // repeated value option.
            if (option is not ("--tools" or "--languages" or "--save-preview") || index >= args.Length || values.ContainsKey(option))
            {
                throw new ArgumentException("模型管理参数无效或重复。");
            }
            values.Add(option, args[index++]);
        }

        using CancellationTokenSource cancellation = new();
        ConsoleCancelEventHandler cancelHandler = (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;
        try
        {
            OcrLocalModelManager manager = new();
            object data;
            // Apply accepts no value options and reads the saved preview from the path argument,
            // so the preview must have been saved first by the preview command.
            if (command == "--apply-ocr-models")
            {
                if (values.Count != 0)
                {
                    throw new ArgumentException("应用模型只接收已保存的预览路径。");
                }
                data = await manager.ApplyAsync(
                    OcrLocalModelManager.ReadPreview(packagePath!),
                    cancellation.Token).ConfigureAwait(false);
            }
            else
            {
                if (!values.TryGetValue("--tools", out string? tools))
                {
                    throw new ArgumentException("须用--tools明确指定现有Tesseract目录。");
                }
                // List takes only --tools. Preview needs all three value options, and its
                // languages are split on commas and trimmed; for example, "eng, chi_sim" becomes
                // eng and chi_sim.
                if (command == "--list-ocr-models")
                {
                    if (values.Count != 1)
                    {
                        throw new ArgumentException("查看模型只接收--tools和可选--json。");
                    }
                    data = manager.List(tools);
                }
                else
                {
                    if (!values.TryGetValue("--languages", out string? languages)
                        || !values.TryGetValue("--save-preview", out string? preview)
                        || values.Count != 3)
                    {
                        throw new ArgumentException("预览模型须明确--languages及全新--save-preview路径。");
                    }
                    OcrModelImportPreview package = manager.Preview(
                        packagePath!,
                        languages.Split(',').Select(item => item.Trim()).ToArray(),
                        tools);
                    // The preview is saved to the --save-preview path before it is reported, so a
                    // later apply can read it back.
                    OcrLocalModelManager.SavePreview(preview, package);
                    data = package;
                }
            }
            if (json)
            {
                WriteJson(new
                {
                    schemaVersion = CliJsonContract.SchemaVersion,
                    command = "ocrLocalModels",
                    data
                });
            }
            else
            {
                // Without --json the result is still printed as indented JSON, only without the
                // schema and command wrapper.
                Console.WriteLine(JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            }
            return 0;
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }
}
