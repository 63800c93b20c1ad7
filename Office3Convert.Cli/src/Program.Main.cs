/*
 * Holds the command-line entry point, the workspace metadata command, shared JSON settings, small
 * result records and the parsed option properties of the partial Program class. Main switches the
 * console to UTF-8 without a byte-order mark and hands the arguments to RunAsync.
 * RunWorkspaceMetadataAsync accepts exactly one of export, inspect, preview or apply and rejects
 * options that do not belong to that mode. It runs the matching WorkspaceMetadataMigration call on
 * the thread pool with a Ctrl+C-driven cancellation token and prints either JSON or plain lines.
 * Apply is a two-step flow: the preview is recomputed and its hash must match the one the user
 * reviewed before Apply runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Office3Convert.Core;
using PDFtoImage;

internal static partial class Program
{
    /// <summary>
    /// Returns 0 for every successful mode; invalid option combinations surface as
    /// ArgumentException, not as a nonzero return value.
    /// </summary>
    private static async Task<int> RunWorkspaceMetadataAsync(CliOptions options)
    {
        // Counts how many of the four mode paths were given. Zero, or two or more (say both export
        // and apply), give a count other than 1 and throw. Later branches rely on this to know
        // that exactly one mode is set.
        if (new[] { options.ExportWorkspaceMetadata, options.PreviewWorkspaceMetadata, options.ApplyWorkspaceMetadata, options.InspectWorkspaceMetadata }.Count(value => value is not null) != 1)
        {
            throw new ArgumentException("Choose one workspace metadata export, preview, apply or inspect command.");
        }

        using var cancellation = new CancellationTokenSource();
        // Setting Cancel to true keeps Ctrl+C from ending the process, so the running migration
        // sees the token cancelled instead and can stop through it.
        ConsoleCancelEventHandler cancel = (_, args) =>
        {
            args.Cancel = true;
            cancellation.Cancel();
        };

        // The handler is detached in the finally block, before the using declaration disposes the
        // source. Otherwise a later Ctrl+C would call Cancel on a disposed
        // CancellationTokenSource.
        Console.CancelKeyPress += cancel;
        try
        {
            if (options.ExportWorkspaceMetadata is not null)
            {
                // Export only reads sources, so target settings, root rebinding and a preview hash
                // are refused rather than silently ignored.
                if (options.WorkspaceTargetSettings is not null ||
                    options.WorkspaceOldRoot is not null ||
                    options.WorkspaceNewRoot is not null ||
                    options.WorkspacePreviewHash is not null)
                {
                    throw new ArgumentException("Export cannot apply destination or rebinding options.");
                }

                // With CancellationToken.None, Task.Run never skips the work because of an early
                // cancel. Ctrl+C reaches the export only through the cancellation.Token passed to
                // Export.
                var exported = await Task.Run(
                    () => WorkspaceMetadataMigration.Export(
                        options.WorkspaceSettings,
                        options.WorkspaceReports,
                        options.ExportWorkspaceMetadata,
                        options.OutputPolicy,
                        cancellation.Token),
                    CancellationToken.None).ConfigureAwait(false);
                if (options.JsonOutput)
                {
                    WriteJson(new { workspaceMetadataExport = exported });
                }
                else
                {
                    // Skipped changes only the leading word; the three counts are printed either
                    // way.
                    Console.WriteLine($"{(exported.Skipped ? "Skipped" : "Exported")}: {exported.PackagePath}; settings={exported.SettingCount}, reports={exported.ReportCount}, sources={exported.SourceCount}");
                }

                return 0;
            }

            // Past the export branch, only inspect, preview or apply remain, so export-only
            // sources are an error here.
            if (options.WorkspaceSettings is not null || options.WorkspaceReports.Count > 0)
            {
                throw new ArgumentException("Settings/report sources are only used during workspace export.");
            }

            if (options.InspectWorkspaceMetadata is not null)
            {
                // Inspect only reads the imported record, so any destination, rebinding or hash
                // option is rejected.
                if (options.WorkspaceTargetSettings is not null || options.WorkspaceOldRoot is not null ||
                    options.WorkspaceNewRoot is not null || options.WorkspacePreviewHash is not null)
                {
                    throw new ArgumentException("Inspect reads an imported metadata record without changing settings or bindings.");
                }

                var inspection = await Task.Run(
                    () => WorkspaceMetadataMigration.LoadImported(
                        options.InspectWorkspaceMetadata!,
                        cancellation.Token),
                    CancellationToken.None).ConfigureAwait(false);
                if (options.JsonOutput)
                {
                    WriteJson(new { workspaceMetadataInspection = inspection });
                }
                else
                {
                    // Text mode prints one line per recorded path with its state and rebound
                    // location; an empty Paths list prints nothing.
                    foreach (var path in inspection.Paths)
                    {
                        Console.WriteLine($"{path.State}: {path.OriginalPath} -> {path.ReboundPath}");
                    }
                }

                return 0;
            }

            // Preview and apply share this step. Export and inspect have returned and the count
            // check allowed only one mode, so exactly one of these two paths is set; the ?? picks
            // it and the ! cannot hide a null. Apply recomputes the preview from the current
            // target and rebinding options instead of relying on earlier output.
            var preview = await Task.Run(
                () => WorkspaceMetadataMigration.Preview(
                    options.PreviewWorkspaceMetadata ?? options.ApplyWorkspaceMetadata!,
                    options.WorkspaceTargetSettings,
                    options.WorkspaceOldRoot,
                    options.WorkspaceNewRoot,
                    cancellation.Token),
                CancellationToken.None).ConfigureAwait(false);

            if (options.ApplyWorkspaceMetadata is not null)
            {
                // OrdinalIgnoreCase lets the hash be pasted in either letter case. A missing
                // --workspace-preview-hash is null, which compares unequal to any non-null
                // PreviewHash, so apply without a hash is refused.
                if (!string.Equals(
                    options.WorkspacePreviewHash, preview.PreviewHash,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Apply requires --workspace-preview-hash matching the reviewed preview with the same target and rebinding options. Run preview again after any changes.");
                }

                // confirmed: true is passed only after the hash match above, which acts as
                // confirmation that this exact preview was reviewed.
                var applied = await Task.Run(
                    () => WorkspaceMetadataMigration.Apply(preview, confirmed: true, cancellation.Token),
                    CancellationToken.None).ConfigureAwait(false);
                if (options.JsonOutput)
                {
                    WriteJson(new { workspaceMetadataApplied = applied });
                }
                else
                {
                    // Only the number of backups is printed here; JSON mode serializes the whole
                    // applied result instead.
                    Console.WriteLine($"Imported settings: {applied.SettingsPath}\nSource mappings: {applied.MetadataPath}\nBackups: {applied.BackupPaths.Count}. Reopen the desktop window to use imported settings.");
                }

                return 0;
            }

            // Reaching here means preview mode, so a hash is accepted only where it is actually
            // compared.
            if (options.WorkspacePreviewHash is not null)
            {
                throw new ArgumentException("The reviewed preview hash is only accepted by apply.");
            }

            if (options.JsonOutput)
            {
                WriteJson(new { workspaceMetadataPreview = preview });
            }
            else
            {
                foreach (var change in preview.Settings)
                {
                    Console.WriteLine($"{change.Property}: {change.Before} -> {change.After}");
                }

                foreach (var path in preview.Paths)
                {
                    Console.WriteLine($"{path.State}: {path.OriginalPath} -> {path.ReboundPath}");
                }

                // The printed hash is the value apply expects in --workspace-preview-hash.
                Console.WriteLine($"Preview SHA256: {preview.PreviewHash}; no files written.");
            }

            return 0;
        }
        finally
        {
            Console.CancelKeyPress -= cancel;
        }
    }

    /// <summary>
    /// Wraps a single logger write so callers can log without their own try/catch.
    /// </summary>
    private static void TryWriteLogLine(AppJsonlLogger logger, string line)
    {
        try
        {
            logger.WriteLogLine(line);
        }
        catch
        {
            // CLI conversion must not fail because the optional log file is unavailable.
        }
    }

    /// <summary>
    /// The returned task's result becomes the process exit code. The console is configured first so
    /// everything RunAsync writes uses the same encoding.
    /// </summary>
    private static Task<int> Main(string[] args)
    {
        TryConfigureUtf8Console();
        return RunAsync(args);
    }

    private static void TryConfigureUtf8Console()
    {
        try
        {
            // Passing false omits the byte-order mark, so redirected or piped output, such as JSON
            // results, does not begin with BOM bytes.
            var utf8NoBom = new System.Text.UTF8Encoding(false);
            // Input is set as well so text piped into the process is decoded as UTF-8.
            Console.InputEncoding = utf8NoBom;
            Console.OutputEncoding = utf8NoBom;
        }
        catch
        {
            // A redirected or unavailable console encoding must not prevent conversion.
        }
    }

    /// <summary>
    /// Produces indented output with camelCase property names and writes enum values as their
    /// member names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts reports to the synchronization context captured at
    /// construction, this calls the handler inline on the reporting thread. Reports therefore
    /// arrive in order, and each finishes before Report returns.
    /// </summary>
    private sealed class SynchronousProgress<T>(Action<T> handler) : IProgress<T>
    {
        private readonly Action<T> _handler = handler;

        public void Report(T value)
        {
            _handler(value);
        }
    }

    /// <summary>
    /// FailureLimitReached defaults to false, so construction sites can omit it.
    /// </summary>
    private sealed record CliTaskRunResult(int ExitCode, object Payload, bool FailureLimitReached = false);

    private sealed record WorkerLaunchHealth(bool Started, int? ExitCode, string Message);

    private sealed partial class CliOptions
    {
        public string? ImportBatchFolioLicensePath { get; private set; }

        public bool ImportBatchFolioLicenseStdin { get; private set; }

        public string? PresetName { get; private set; }

        public string? ConfigPath { get; private set; }

        public string? RetryFailedSource { get; private set; }

        /// <summary>
        /// Both retry lists start empty rather than null.
        /// </summary>
        public IReadOnlyList<string> RetryCategories { get; private set; } = [];

        public IReadOnlyList<int> RetrySequences { get; private set; } = [];

        /// <summary>
        /// Builds a new BatchFailureRetryFilter on every read from the two lists, so it reflects
        /// their values at the time of the read.
        /// </summary>
        public BatchFailureRetryFilter RetryFilter => new()
        {
            Categories = RetryCategories,
            Sequences = RetrySequences
        };

        public string? RetryLowQualitySource { get; private set; }

        public string? ResumeSource { get; private set; }

        public string? PageDuplicateReviewPath { get; private set; }

        public string? ApplyPageDuplicateReviewPath { get; private set; }

        public string? ExportPageDuplicateTaskPath { get; private set; }

        public string? AutoCropReviewPath { get; private set; }

        public string? ApplyAutoCropReviewPath { get; private set; }

        public string? ExportAutoCropTaskPath { get; private set; }

        public string? PipelineReportPath { get; private set; }

        public string? PipelineJsonPath { get; private set; }

        public bool PipelineSecretsStdin { get; private set; }

        public bool PipelineResume { get; private set; }

        public string? RequestJsonPath { get; private set; }

        public string? BatchJsonPath { get; private set; }

        public string? ExportRequestPath { get; private set; }

        public string? InitConfigPath { get; private set; }

        public string? InitTaskPath { get; private set; }

        public string? InitBatchPath { get; private set; }

        public string? SummarizeReportPath { get; private set; }

        public string? SaveTableTemplatePath { get; private set; }

        public string? CreateCellReviewPath { get; private set; }

        public string? ApplyCellReviewPath { get; private set; }

        public string? ExportCellReviewTask { get; private set; }

        public string? PreviewTableTemplatePath { get; private set; }

        public string? ExportTemplateTask { get; private set; }

        public string? TemplatePages { get; private set; }

        public string? DeliveryReport { get; private set; }

        public bool ShowDataPaths { get; private set; }

        /// <summary>
        /// At most one of these four mode paths may be set when the workspace metadata command
        /// runs; RunWorkspaceMetadataAsync throws on zero or several.
        /// </summary>
        public string? ExportWorkspaceMetadata { get; private set; }

        public string? PreviewWorkspaceMetadata { get; private set; }

        public string? ApplyWorkspaceMetadata { get; private set; }

        public string? InspectWorkspaceMetadata { get; private set; }

        /// <summary>
        /// Accepted only with export; inspect, preview and apply reject it.
        /// </summary>
        public string? WorkspaceSettings { get; private set; }

        /// <summary>
        /// Target settings, the two roots and the preview hash feed preview and apply only; export
        /// and inspect refuse them.
        /// </summary>
        public string? WorkspaceTargetSettings { get; private set; }

        public string? WorkspaceOldRoot { get; private set; }

        public string? WorkspaceNewRoot { get; private set; }

        /// <summary>
        /// Compared case-insensitively against the recomputed preview hash. Only apply accepts it;
        /// preview alone throws if it is set.
        /// </summary>
        public string? WorkspacePreviewHash { get; private set; }

        public string? DeliveryRoot { get; private set; }

        public string? ExportDeliveryManifest { get; private set; }

        public string? VerifyDeliveryManifest { get; private set; }

        public string? CreateDeliveryKey { get; private set; }

        public string? SignDeliveryManifest { get; private set; }

        public string? VerifySignedDeliveryManifest { get; private set; }

        public string? DeliveryPrivateKey { get; private set; }

        public string? DeliveryPublicKey { get; private set; }

        public string? DeliverySignature { get; private set; }

        public string? DeliveryKeyFingerprint { get; private set; }

        public string? OcrLayoutWorkspace { get; private set; }

        public string? OcrLayoutOutput { get; private set; }

        /// <summary>
        /// Starts as Hocr unless changed during parsing.
        /// </summary>
        public OcrLayoutFormat OcrLayoutFormat { get; private set; } = OcrLayoutFormat.Hocr;

        public string? OcrLayoutPages { get; private set; }

        public string? OcrLayoutAttempt { get; private set; }

        public string? OcrReadingOrderPath { get; private set; }

        public string? OcrReadingOrderOutput { get; private set; }

        public string? CompareOcrInput { get; private set; }

        public string? BookmarksFromPdfPath { get; private set; }

        public string? ExportBookmarksPath { get; private set; }

        public string? CleanupCheckpointPath { get; private set; }

        public string? ApplyCleanupPlanPath { get; private set; }

        public bool CleanupEnabled { get; private set; }

        public string? AlignComparisonPath { get; private set; }

        public string? SearchPdfPath { get; private set; }

        public bool SearchPdfsStdin { get; private set; }

        public string? SearchQuery { get; private set; }

        public bool SearchQueryStdin { get; private set; }

        public bool SearchMatchCase { get; private set; }

        public string? InspectPdfPath { get; private set; }

        public string? CreateSupportPackagePath { get; private set; }

        /// <summary>
        /// Exposes _inputFiles through a read-only interface; unlike the neighbouring members, it
        /// has no setter at all.
        /// </summary>
        public IReadOnlyList<string> InputFiles => _inputFiles;

        public string? InputFolder { get; private set; }

        public IReadOnlyList<BatchConversionInput>? BatchInputs { get; private set; }

        public FolderInputDiscoveryResult? FolderDiscovery { get; private set; }

        public string? ToolsDirectory { get; private set; }

        public string? OutputFileName { get; private set; }

        public string? PageRange { get; private set; }

        public string? InputPassword { get; private set; }

        public string? OwnerPassword { get; private set; }

        public string? UserPassword { get; private set; }

        public PowerPointPdfExportOptions PowerPointPdfOptions { get; private set; } = new();

        public WordPdfExportOptions WordPdfOptions { get; private set; } = new();

        public ExcelPdfExportOptions ExcelPdfOptions { get; private set; } = new();

        public ImageTransformOptions ImageTransformOptions { get; private set; } = new();

        public PerPageOcrOptions PerPageOcrOptions { get; private set; } = new();

        public PdfManualTableOptions PdfManualTableOptions { get; private set; } = new();

        public PdfDocxReadingOptions PdfDocxReadingOptions { get; private set; } = new();

        public DocxFormattingOptions DocxFormattingOptions { get; private set; } = new();

        public DocxImageOptions DocxImageOptions { get; private set; } = new();

        public string? OutputNamingTemplate { get; private set; }

        public PdfNUpOptions PdfNUpOptions { get; private set; } = new();

        public PdfCropOptions PdfCropOptions { get; private set; } = new();

        public PdfBookmarkOptions PdfBookmarkOptions { get; private set; } = new();

        public PdfMetadataOptions PdfMetadataOptions { get; private set; } = new();

        public PdfRasterRedactionOptions PdfRasterRedactionOptions { get; private set; } = new();

        public PdfFormFillOptions PdfFormFillOptions { get; private set; } = new();

        public PdfAnnotationOptions PdfAnnotationOptions { get; private set; } = new();

        public PdfFormFlattenOptions PdfFormFlattenOptions { get; private set; } = new();

        public ImageTiffOptions PdfTiffOptions { get; private set; } = new();

        public PdfRegionImageOptions PdfRegionImageOptions { get; private set; } = new();

        public PdfAttachmentImportOptions PdfAttachmentImportOptions { get; private set; } = new();

        public ImageContactSheetOptions ImageContactSheetOptions { get; private set; } = new();

        public ImageStitchOptions ImageStitchOptions { get; private set; } = new();

        public ImageJpegTargetOptions ImageJpegTargetOptions { get; private set; } = new();

        public PdfWatermarkOptions PdfWatermarkOptions { get; private set; } = new();

        public PdfSplitOptions PdfSplitOptions { get; private set; } = new();

        public PdfAttachmentOptions PdfAttachmentOptions { get; private set; } = new();

        public PdfPageLabelOptions PdfPageLabelOptions { get; private set; } = new();

        public PdfTocOptions PdfTocOptions { get; private set; } = new();

        public bool ImageGrayscale { get; private set; }

        public string? ImageFileNamePattern { get; private set; }

        public string? ImageFrameOrder { get; private set; }

        /// <summary>
        /// Images start as fit-to-image paper in portrait orientation unless changed.
        /// </summary>
        public ImagePdfPaperSize ImagePdfPaperSize { get; private set; } = ImagePdfPaperSize.FitImage;

        public ImagePdfOrientation ImagePdfOrientation { get; private set; } = ImagePdfOrientation.Portrait;

        public string? WatermarkText { get; private set; }

        public string? OcrLanguage { get; private set; }

        public string? OcrUserWordsFile { get; private set; }

        /// <summary>
        /// The OCR and layout enums start at Auto, PreserveOriginal, Keep, ReportOnly and
        /// Compatibility respectively unless changed.
        /// </summary>
        public OcrEnginePreference OcrEnginePreference { get; private set; } = OcrEnginePreference.Auto;

        public OcrPdfMode OcrPdfMode { get; private set; } = OcrPdfMode.PreserveOriginal;

        public OcrBlankPagePolicy OcrBlankPagePolicy { get; private set; } = OcrBlankPagePolicy.Keep;

        public OcrQualityPolicy OcrQualityPolicy { get; private set; } = OcrQualityPolicy.ReportOnly;

        public DocxLayoutMode DocxLayoutMode { get; private set; } = DocxLayoutMode.Compatibility;

        /// <summary>
        /// Starts at zero, so no transient retries happen unless one is set.
        /// </summary>
        public int TransientRetries { get; private set; }

        /// <summary>
        /// Starts at the runner's default limit rather than zero.
        /// </summary>
        public int ConsecutiveFailureLimit { get; private set; } = BatchConversionRunner.DefaultConsecutiveFailureLimit;

        public bool UseWorker { get; private set; }

        public bool StopOnError { get; private set; }

        public bool DryRun { get; private set; }

        public bool PlanOnly { get; private set; }

        public bool ListOperations { get; private set; }

        public bool ListCapabilities { get; private set; }

        public bool CheckWorker { get; private set; }

        public bool VersionInfo { get; private set; }

        public bool LicenseStatus { get; private set; }

        public bool EditionStatus { get; private set; }

        public bool ListLegacyProducts { get; private set; }

        public string? ImportLegacyRegistrationPath { get; private set; }

        public string? LegacyProduct { get; private set; }

        /// <summary>
        /// Switches the workspace metadata command from plain lines to a single JSON object wrapped
        /// under a mode-specific property name.
        /// </summary>
        public bool JsonOutput { get; private set; }

        /// <summary>
        /// Passed to the export call to govern how the package path is written.
        /// </summary>
        public OutputPathPolicy OutputPolicy { get; private set; }
    }
}
