/*
 * Converts between a saved conversion task and a live ConversionRequest, in both directions.
 * FromRequest flattens a request plus run settings (worker use, concurrency, stop-on-error, dry
 * run, retry limits) into nullable properties. It keeps passwords only when asked and stores
 * either an explicit file list or a folder. ToRequest rebuilds a request: it fills unset scalars
 * from a freshly constructed request, turns paths into absolute paths, and runs range checks and
 * each feature's validator, throwing InvalidDataException on bad data. Inputs that come from a
 * folder, preset, retry or resume source must be resolved by the caller and passed to ToRequest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

/// <summary>
/// Apart from Operation, every property is nullable, and null means "not saved". For scalar
/// settings, ToRequest replaces null with the value a new ConversionRequest carries. Option objects
/// and free-text strings are passed through unchanged, null included.
/// </summary>
public sealed class ConversionTaskSpec
{
    /// <summary>
    /// Holds the enum member name as text, for example what request.Operation.ToString() produces.
    /// ToRequest parses it case-insensitively and rejects anything that is not a defined member.
    /// </summary>
    public string Operation { get; init; }
    public string? PresetName { get; init; }
    /// <summary>
    /// A non-blank value here, in RetryLowQualitySource, in ResumeSource, in PresetName or in
    /// InputFolder means ToRequest throws unless the caller supplies resolvedInputs.
    /// </summary>
    public string? RetryFailedSource { get; init; }
    public string? RetryLowQualitySource { get; init; }
    public string? ResumeSource { get; init; }
    /// <summary>
    /// Null when the task was saved with an input folder; FromRequest stores one or the other,
    /// never both.
    /// </summary>
    public IReadOnlyList<string>? InputFiles { get; init; }
    public string? InputFolder { get; init; }
    public PowerPointPdfExportOptions? PowerPointPdfOptions { get; init; }
    public WordPdfExportOptions? WordPdfOptions { get; init; }
    public ExcelPdfExportOptions? ExcelPdfOptions { get; init; }
    public ImageTransformOptions? ImageTransformOptions { get; init; }
    public PerPageOcrOptions? PerPageOcrOptions { get; init; }
    public PdfManualTableOptions? PdfManualTableOptions { get; init; }
    public PdfDocxReadingOptions? PdfDocxReadingOptions { get; init; }
    public DocxFormattingOptions? DocxFormattingOptions { get; init; }
    public DocxImageOptions? DocxImageOptions { get; init; }
    public string? OutputNamingTemplate { get; init; }
    public PdfNUpOptions? PdfNUpOptions { get; init; }
    public PdfCropOptions? PdfCropOptions { get; init; }
    public PdfBookmarkOptions? PdfBookmarkOptions { get; init; }
    public PdfMetadataOptions? PdfMetadataOptions { get; init; }
    public PdfRasterRedactionOptions? PdfRasterRedactionOptions { get; init; }
    public PdfFormFillOptions? PdfFormFillOptions { get; init; }
    public PdfAnnotationOptions? PdfAnnotationOptions { get; init; }
    public PdfFormFlattenOptions? PdfFormFlattenOptions { get; init; }
    public ImageTiffOptions? PdfTiffOptions { get; init; }
    public PdfRegionImageOptions? PdfRegionImageOptions { get; init; }
    public PdfAttachmentImportOptions? PdfAttachmentImportOptions { get; init; }
    public ImageContactSheetOptions? ImageContactSheetOptions { get; init; }
    public ImageStitchOptions? ImageStitchOptions { get; init; }
    public ImageJpegTargetOptions? ImageJpegTargetOptions { get; init; }
    public PdfWatermarkOptions? PdfWatermarkOptions { get; init; }
    public PdfSplitOptions? PdfSplitOptions { get; init; }
    public PdfAttachmentOptions? PdfAttachmentOptions { get; init; }
    public PdfPageLabelOptions? PdfPageLabelOptions { get; init; }
    public PdfTocOptions? PdfTocOptions { get; init; }
    /// <summary>
    /// Recursive and PreserveDirectoryStructure are set only when FromRequest was given an input
    /// folder; otherwise they are null.
    /// </summary>
    public bool? Recursive { get; init; }
    public bool? PreserveDirectoryStructure { get; init; }
    public string? OutputDirectory { get; init; }
    /// <summary>
    /// A blank value makes ToRequest fall back to LegacyProjectLocator.DefaultToolsDirectory.
    /// </summary>
    public string? ToolsDirectory { get; init; }
    public string? OutputFileName { get; init; }
    public string? PageRange { get; init; }
    /// <summary>
    /// The three passwords stay null unless FromRequest was called with includeSecrets set to true.
    /// </summary>
    public string? InputPassword { get; init; }
    public string? OwnerPassword { get; init; }
    public string? UserPassword { get; init; }
    public int? JpegQuality { get; init; }
    public int? PdfImageDpi { get; init; }
    public bool? ImageGrayscale { get; init; }
    public string? ImageFileNamePattern { get; init; }
    public string? ImageFrameOrder { get; init; }
    public ImagePdfPaperSize? ImagePdfPaperSize { get; init; }
    public ImagePdfOrientation? ImagePdfOrientation { get; init; }
    public double? ImagePdfMarginMillimeters { get; init; }
    public int? PdfRotationDegrees { get; init; }
    public string? WatermarkText { get; init; }
    public string? OcrLanguage { get; init; }
    public string? OcrUserWordsFile { get; init; }
    public OcrEnginePreference? OcrEnginePreference { get; init; }
    public OcrPreprocessingMode? OcrPreprocessingMode { get; init; }
    public OcrPdfMode? OcrPdfMode { get; init; }
    public OcrBlankPagePolicy? OcrBlankPagePolicy { get; init; }
    public OcrQualityPolicy? OcrQualityPolicy { get; init; }
    public double? OcrMinimumMeanConfidence { get; init; }
    public DocxLayoutMode? DocxLayoutMode { get; init; }
    /// <summary>
    /// TransientRetries, ConsecutiveFailureLimit, MaxConcurrency, UseWorker, StopOnError and DryRun
    /// are not copied into the request. ToRequest only range-checks the first three; a null value
    /// passes those checks.
    /// </summary>
    public int? TransientRetries { get; init; }
    public int? ConsecutiveFailureLimit { get; init; }
    public int? MaxConcurrency { get; init; }
    public int? WorkerTimeoutSeconds { get; init; }
    public bool? UseWorker { get; init; }
    public bool? StopOnError { get; init; }
    public bool? DryRun { get; init; }
    /// <summary>
    /// The outputPolicy argument of ToRequest takes precedence over this value, and the request
    /// default applies only when both are null.
    /// </summary>
    public OutputPathPolicy? OutputPolicy { get; init; }

    /// <summary>
    /// Arguments override saved values: resolvedInputs replaces InputFiles, outputDirectory
    /// replaces OutputDirectory, and outputPolicy replaces OutputPolicy. Validation runs in stages:
    /// task-level limits, the operation name, input resolution, then the merged request. The first
    /// failure throws, so the caller learns of only one problem at a time.
    /// </summary>
    public ConversionRequest ToRequest(
        IReadOnlyList<string>? resolvedInputs = null,
        string? outputDirectory = null,
        OutputPathPolicy? outputPolicy = null)
    {
        // A relational pattern on an int? does not match null, so an unset limit passes. For
        // example, 5 passes and 20000 throws.
        if (ConsecutiveFailureLimit is < 0 or > 10000)
            throw new InvalidDataException("Consecutive failure limit must be 0..10000.");
        if (TransientRetries is < 0 or > 3)
            throw new InvalidDataException("Transient retries must be 0..3.");
        // TryParse also accepts numeric text such as "999" and returns that number cast to the
        // enum. The IsDefined check rejects such values, and a number that matches a member is
        // accepted.
        if (!Enum.TryParse<ConversionOperation>(Operation, true, out var operation) ||
            !Enum.IsDefined(typeof(ConversionOperation), operation))
        {
            throw new InvalidDataException("The saved task operation is invalid.");
        }
        // Without resolvedInputs, the saved list must exist and no indirect source may be set. For
        // example, a spec with InputFolder "C:\in" and resolvedInputs null throws here. An empty
        // InputFiles list passes this check.
        if (resolvedInputs is null &&
            (InputFiles is null ||
             !string.IsNullOrWhiteSpace(InputFolder) ||
             !string.IsNullOrWhiteSpace(PresetName) ||
             !string.IsNullOrWhiteSpace(RetryFailedSource) ||
             !string.IsNullOrWhiteSpace(RetryLowQualitySource) ||
             !string.IsNullOrWhiteSpace(ResumeSource)))
        {
            throw new InvalidDataException("The task inputs must be explicitly resolved before restoring the request.");
        }
        // A null argument falls back to the saved directory, and a blank result throws before any
        // path is resolved.
        var output = outputDirectory ?? OutputDirectory;
        if (string.IsNullOrWhiteSpace(output))
            throw new InvalidDataException("The saved task output directory is required.");
        var tools = string.IsNullOrWhiteSpace(ToolsDirectory)
            ? LegacyProjectLocator.DefaultToolsDirectory
            : ToolsDirectory;
        // This request is built only to read the values ConversionRequest gives to members left
        // unset. Those values fill in every nullable scalar below, and the request itself is never
        // returned.
        var defaults = new ConversionRequest
        {
            Operation = operation,
            InputFiles = [],
            OutputDirectory = output,
            ToolsDirectory = tools
        };
        // Path.GetFullPath resolves relative paths against the process's current directory, so a
        // relative saved path can point elsewhere when the process runs from another directory.
        // The null-forgiving operators only silence the compiler: a missing options object stays
        // null in the request, and the checks further down test for it with "is { }". Strings such
        // as PageRange and WatermarkText are copied as they are, without trimming.
        var request = new ConversionRequest
        {
            Operation = operation,
            InputFiles = (resolvedInputs ?? InputFiles)!
                .Select(Path.GetFullPath).ToArray(),
            OutputDirectory = Path.GetFullPath(output),
            ToolsDirectory = Path.GetFullPath(tools),
            OutputFileName = OutputFileName,
            PageRange = PageRange,
            InputPassword = InputPassword,
            OwnerPassword = OwnerPassword,
            UserPassword = UserPassword,
            JpegQuality = JpegQuality ?? defaults.JpegQuality,
            PowerPointPdfOptions = PowerPointPdfOptions!,
            WordPdfOptions = WordPdfOptions!,
            ExcelPdfOptions = ExcelPdfOptions!,
            ImageTransformOptions = ImageTransformOptions!,
            PerPageOcrOptions = PerPageOcrOptions!,
            PdfManualTableOptions = PdfManualTableOptions!,
            PdfDocxReadingOptions = PdfDocxReadingOptions!,
            DocxFormattingOptions = DocxFormattingOptions!,
            DocxImageOptions = DocxImageOptions!,
            OutputNamingTemplate = OutputNamingTemplate,
            PdfNUpOptions = PdfNUpOptions!,
            PdfCropOptions = PdfCropOptions!,
            PdfBookmarkOptions = PdfBookmarkOptions!,
            PdfMetadataOptions = PdfMetadataOptions!,
            PdfRasterRedactionOptions = PdfRasterRedactionOptions!,
            PdfFormFillOptions = PdfFormFillOptions!,
            PdfAnnotationOptions = PdfAnnotationOptions!,
            PdfFormFlattenOptions = PdfFormFlattenOptions!,
            PdfTiffOptions = PdfTiffOptions!,
            PdfRegionImageOptions = PdfRegionImageOptions!,
            PdfAttachmentImportOptions = PdfAttachmentImportOptions!,
            ImageContactSheetOptions = ImageContactSheetOptions!,
            ImageStitchOptions = ImageStitchOptions!,
            ImageJpegTargetOptions = ImageJpegTargetOptions!,
            PdfWatermarkOptions = PdfWatermarkOptions!,
            PdfSplitOptions = PdfSplitOptions!,
            PdfAttachmentOptions = PdfAttachmentOptions!,
            PdfPageLabelOptions = PdfPageLabelOptions!,
            PdfTocOptions = PdfTocOptions!,
            PdfImageDpi = PdfImageDpi ?? defaults.PdfImageDpi,
            ImageGrayscale = ImageGrayscale ?? defaults.ImageGrayscale,
            ImageFileNamePattern = ImageFileNamePattern,
            ImageFrameOrder = ImageFrameOrder,
            ImagePdfPaperSize = ImagePdfPaperSize ?? defaults.ImagePdfPaperSize,
            ImagePdfOrientation = ImagePdfOrientation ?? defaults.ImagePdfOrientation,
            ImagePdfMarginMillimeters = ImagePdfMarginMillimeters ?? defaults.ImagePdfMarginMillimeters,
            PdfRotationDegrees = PdfRotationDegrees ?? defaults.PdfRotationDegrees,
            WatermarkText = WatermarkText,
            OcrLanguage = OcrLanguage,
            OcrUserWordsFile = OcrUserWordsFile,
            OcrEnginePreference = OcrEnginePreference ?? defaults.OcrEnginePreference,
            OcrPreprocessingMode = OcrPreprocessingMode ?? defaults.OcrPreprocessingMode,
            OcrPdfMode = OcrPdfMode ?? defaults.OcrPdfMode,
            OcrBlankPagePolicy = OcrBlankPagePolicy ?? defaults.OcrBlankPagePolicy,
            OcrQualityPolicy = OcrQualityPolicy ?? defaults.OcrQualityPolicy,
            OcrMinimumMeanConfidence = OcrMinimumMeanConfidence ?? defaults.OcrMinimumMeanConfidence,
            DocxLayoutMode = DocxLayoutMode ?? defaults.DocxLayoutMode,
            WorkerTimeoutSeconds = WorkerTimeoutSeconds ?? defaults.WorkerTimeoutSeconds,
            OutputPolicy = outputPolicy ?? OutputPolicy ?? defaults.OutputPolicy
        };
        // Enum fields read from stored data can hold numbers with no matching member. Boxing each
        // value as Enum lets one loop check it against its own runtime type. For example, an
        // OcrPdfMode stored as 42 fails here.
        foreach (var value in new Enum[]
        {
            request.ImagePdfPaperSize,
            request.ImagePdfOrientation,
            request.OcrEnginePreference,
            request.OcrPreprocessingMode,
            request.OcrPdfMode,
            request.OcrBlankPagePolicy,
            request.OcrQualityPolicy,
            request.DocxLayoutMode,
            request.OutputPolicy
        })
        {
            if (!Enum.IsDefined(value.GetType(), value))
                throw new InvalidDataException("The saved task contains an invalid option.");
        }
        // Each validator receives the whole merged request, defaults included. They run in this
        // order, and the first exception stops the restore.
        PdfToTiffWriter.ValidateRequest(request);
        ImageTiffAssemblyBuilder.ValidateRequest(request);
        PdfRegionImageExporter.ValidateRequest(request);
        PdfAttachmentImporter.ValidateRequest(request);
        PdfFormFlattener.ValidateRequest(request);
        PdfFormFiller.ValidateRequest(request);
        PdfRasterRedactor.ValidateRequest(request);
        PowerPointPdfExportPolicy.Validate(request);
        WordPdfExportPolicy.Validate(request);
        ExcelPdfExportPolicy.Validate(request);
        PdfSplitPolicy.Validate(request);
        ImageTransform.Validate(request);
        // Unlike its neighbours, this check receives only the naming template, which may be null.
        OutputNamingPolicy.Validate(request.OutputNamingTemplate);
        PdfManualTableExtractor.Validate(request);
        PdfDocxReadingPolicy.Validate(request);
        DocxFormattingPolicy.Validate(request);
        DocxImagePolicy.Validate(request);
        PerPageOcrPolicy.Validate(request);
        OcrUserWordsPolicy.Validate(request);
        PdfAttachmentProcessor.ValidateOptions(request);
        PdfTocProcessor.ValidateRequest(request);
        PdfPageLabelProcessor.ValidateRequest(request);
        // These policies take the options object itself, so they run only when that object is
        // present. The return value of PdfNUpPolicy.Layout is unused; any exception it raises
        // still stops the restore.
        if (request.PdfNUpOptions is { } nUpOptions)
            PdfNUpPolicy.Layout(nUpOptions);
        if (request.PdfCropOptions is { } cropOptions)
            PdfCropPolicy.Validate(cropOptions);
        if (request.PdfBookmarkOptions is { } bookmarkOptions)
            PdfBookmarkPolicy.Validate(bookmarkOptions);
        if (request.PdfMetadataOptions is { } metadataOptions)
            PdfMetadataProcessor.Validate(metadataOptions);
        if (request.PdfWatermarkOptions is { } watermarkOptions)
            PdfWatermarkPolicy.Validate(watermarkOptions);
        // Runs after the enum check above, so it only sees defined paper size and orientation
        // values.
        ConversionRequestValidator.ValidateImagePdfLayout(request);
        // The checks run on the merged request, so default values are checked as well. The
        // explicit NaN tests are needed because every comparison with NaN is false, so "is < 0 or
        // > 1" would let NaN through. For example, a 12.5 mm margin passes, 60 throws, and a
        // rotation of 45 throws. MaxConcurrency is read from the spec and not the request, so null
        // passes.
        if (double.IsNaN(request.OcrMinimumMeanConfidence) ||
            double.IsInfinity(request.OcrMinimumMeanConfidence) ||
            request.OcrMinimumMeanConfidence is < 0 or > 1 ||
            request.JpegQuality is < 0 or > 100 ||
            request.PdfImageDpi is < 36 or > 1200 ||
            request.WorkerTimeoutSeconds is < 0 or > 86400 ||
            MaxConcurrency is < 1 or > 16 ||
            request.PdfRotationDegrees is not (0 or 90 or 180 or 270) ||
            double.IsNaN(request.ImagePdfMarginMillimeters) ||
            double.IsInfinity(request.ImagePdfMarginMillimeters) ||
            request.ImagePdfMarginMillimeters is < 0 or > 50)
            throw new InvalidDataException("The saved task contains invalid numeric settings.");
        // The request returned has absolute paths and has passed every check above.
        return request;
    }

    /// <summary>
    /// With a non-blank inputFolder, the file list is dropped and the folder, recursive and
    /// preserveDirectoryStructure values are saved instead; otherwise the last two are saved as
    /// null. Blank strings are saved as null, so ToRequest restores null rather than whitespace.
    /// With the default arguments (retries 0, limit 0, concurrency 1), the spec passes the
    /// task-level checks in ToRequest. Restoring a folder-based spec then requires the caller to
    /// pass resolvedInputs.
    /// </summary>
    public static ConversionTaskSpec FromRequest(
        ConversionRequest request,
        bool useWorker = false,
        int maxConcurrency = 1,
        bool stopOnError = false,
        bool dryRun = false,
        bool includeSecrets = false,
        string? inputFolder = null,
        bool recursive = true,
        bool preserveDirectoryStructure = true,
        int transientRetries = 0,
        int consecutiveFailureLimit = 0) =>
        new()
        {
            TransientRetries = transientRetries,
            ConsecutiveFailureLimit = consecutiveFailureLimit,
            Operation = request.Operation.ToString(),
            InputFiles = string.IsNullOrWhiteSpace(inputFolder)
                ? request.InputFiles.ToArray() : null,
            InputFolder = string.IsNullOrWhiteSpace(inputFolder) ? null : inputFolder,
            Recursive = string.IsNullOrWhiteSpace(inputFolder) ? null : recursive,
            PreserveDirectoryStructure = string.IsNullOrWhiteSpace(inputFolder)
                ? null : preserveDirectoryStructure,
            OutputDirectory = request.OutputDirectory,
            ToolsDirectory = request.ToolsDirectory,
            OutputFileName = string.IsNullOrWhiteSpace(request.OutputFileName)
                ? null : request.OutputFileName,
            PageRange = string.IsNullOrWhiteSpace(request.PageRange) ? null : request.PageRange,
            InputPassword = includeSecrets ? request.InputPassword : null,
            OwnerPassword = includeSecrets ? request.OwnerPassword : null,
            UserPassword = includeSecrets ? request.UserPassword : null,
            JpegQuality = request.JpegQuality,
            PowerPointPdfOptions = request.PowerPointPdfOptions,
            WordPdfOptions = request.WordPdfOptions,
            ExcelPdfOptions = request.ExcelPdfOptions,
            ImageTransformOptions = request.ImageTransformOptions,
            PerPageOcrOptions = request.PerPageOcrOptions,
            PdfManualTableOptions = request.PdfManualTableOptions,
            PdfDocxReadingOptions = request.PdfDocxReadingOptions,
            DocxFormattingOptions = request.DocxFormattingOptions,
            DocxImageOptions = request.DocxImageOptions,
            OutputNamingTemplate = request.OutputNamingTemplate,
            PdfNUpOptions = request.PdfNUpOptions,
            PdfCropOptions = request.PdfCropOptions,
            PdfBookmarkOptions = request.PdfBookmarkOptions,
            PdfMetadataOptions = request.PdfMetadataOptions,
            PdfRasterRedactionOptions = request.PdfRasterRedactionOptions,
            PdfFormFillOptions = request.PdfFormFillOptions,
            PdfAnnotationOptions = request.PdfAnnotationOptions,
            PdfFormFlattenOptions = request.PdfFormFlattenOptions,
            PdfTiffOptions = request.PdfTiffOptions,
            PdfRegionImageOptions = request.PdfRegionImageOptions,
            PdfAttachmentImportOptions = request.PdfAttachmentImportOptions,
            ImageContactSheetOptions = request.ImageContactSheetOptions,
            ImageStitchOptions = request.ImageStitchOptions,
            ImageJpegTargetOptions = request.ImageJpegTargetOptions,
            PdfWatermarkOptions = request.PdfWatermarkOptions,
            PdfSplitOptions = request.PdfSplitOptions,
            PdfAttachmentOptions = request.PdfAttachmentOptions,
            PdfPageLabelOptions = request.PdfPageLabelOptions,
            PdfTocOptions = request.PdfTocOptions,
            PdfImageDpi = request.PdfImageDpi,
            ImageGrayscale = request.ImageGrayscale,
            ImageFileNamePattern = string.IsNullOrWhiteSpace(request.ImageFileNamePattern)
                ? null : request.ImageFileNamePattern,
            ImageFrameOrder = string.IsNullOrWhiteSpace(request.ImageFrameOrder)
                ? null : request.ImageFrameOrder,
            ImagePdfPaperSize = request.ImagePdfPaperSize,
            ImagePdfOrientation = request.ImagePdfOrientation,
            ImagePdfMarginMillimeters = request.ImagePdfMarginMillimeters,
            PdfRotationDegrees = request.PdfRotationDegrees,
            WatermarkText = string.IsNullOrWhiteSpace(request.WatermarkText)
                ? null : request.WatermarkText,
            OcrLanguage = string.IsNullOrWhiteSpace(request.OcrLanguage)
                ? null : request.OcrLanguage,
            OcrUserWordsFile = string.IsNullOrWhiteSpace(request.OcrUserWordsFile)
                ? null : request.OcrUserWordsFile,
            OcrEnginePreference = request.OcrEnginePreference,
            OcrPreprocessingMode = request.OcrPreprocessingMode,
            OcrPdfMode = request.OcrPdfMode,
            OcrBlankPagePolicy = request.OcrBlankPagePolicy,
            OcrQualityPolicy = request.OcrQualityPolicy,
            OcrMinimumMeanConfidence = request.OcrMinimumMeanConfidence,
            DocxLayoutMode = request.DocxLayoutMode,
            MaxConcurrency = maxConcurrency,
            WorkerTimeoutSeconds = request.WorkerTimeoutSeconds,
            UseWorker = useWorker,
            StopOnError = stopOnError,
            DryRun = dryRun,
            OutputPolicy = request.OutputPolicy
        };
}

/// <summary>
/// Pairs a saved task with the queue snapshot items that belong to it, so the two can be kept
/// together during an import.
/// </summary>
public sealed record DesktopTaskImportGroup(
    ConversionTaskSpec Task,
    IReadOnlyList<QueueSnapshotItem> Items);
