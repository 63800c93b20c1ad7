/*
 * Holds optional command-line defaults read from JSON: single settings, plus whole option objects
 * for each operation family. Load chooses the file, caps its size and turns JSON errors into
 * InvalidDataException with the file path. It parses with DesktopTaskImport.JsonOptions, so the
 * rules for property names and enum values are whatever that shared options object defines.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>
/// Command-line defaults read from --config or the per-user file. Every member is nullable: null
/// leaves the command's own default, and options typed on the command line always win.
/// </summary>
public sealed class CliDefaultConfig
{
    /// <summary>
    /// This is the file Load falls back to when it is given no path. It is also the only file that
    /// may be absent.
    /// </summary>
    public static string UserConfigPath => Path.Combine(Office3ConvertPaths.AppDataDirectory, "cli-defaults.json");

    public string? OutputDirectory { get; init; }
    public string? ToolsDirectory { get; init; }
    /// <summary>
    /// Numeric values are kept as written: Load applies no range check to quality, DPI, limits or
    /// timeouts.
    /// </summary>
    public int? JpegQuality { get; init; }
    public int? PdfImageDpi { get; init; }
    public bool? ImageGrayscale { get; init; }
    public string? ImageFileNamePattern { get; init; }
    public string? ImageFrameOrder { get; init; }
    public ImagePdfPaperSize? ImagePdfPaperSize { get; init; }
    public ImagePdfOrientation? ImagePdfOrientation { get; init; }
    public double? ImagePdfMarginMillimeters { get; init; }
    public int? ConsecutiveFailureLimit { get; init; }
    public int? TransientRetries { get; init; }
    public int? MaxConcurrency { get; init; }
    public int? WorkerTimeoutSeconds { get; init; }
    public bool? UseWorker { get; init; }
    public bool? StopOnError { get; init; }
    public string? OcrLanguage { get; init; }
    public string? OcrUserWordsFile { get; init; }
    public OcrEnginePreference? OcrEnginePreference { get; init; }
    public OcrPreprocessingMode? OcrPreprocessingMode { get; init; }
    public OcrPdfMode? OcrPdfMode { get; init; }
    public OcrBlankPagePolicy? OcrBlankPagePolicy { get; init; }
    public OcrQualityPolicy? OcrQualityPolicy { get; init; }
    public double? OcrMinimumMeanConfidence { get; init; }
    public DocxLayoutMode? DocxLayoutMode { get; init; }
    public OutputPathPolicy? OutputPolicy { get; init; }
    public string? OutputNamingTemplate { get; init; }
    /// <summary>
    /// Each option object is read as a whole from its JSON property. Load does not merge it with
    /// anything, and a property that is absent leaves it null.
    /// </summary>
    public PowerPointPdfExportOptions? PowerPointPdfOptions { get; init; }
    public WordPdfExportOptions? WordPdfOptions { get; init; }
    public ExcelPdfExportOptions? ExcelPdfOptions { get; init; }
    public ImageTransformOptions? ImageTransformOptions { get; init; }
    public PerPageOcrOptions? PerPageOcrOptions { get; init; }
    public PdfManualTableOptions? PdfManualTableOptions { get; init; }
    public PdfDocxReadingOptions? PdfDocxReadingOptions { get; init; }
    public DocxFormattingOptions? DocxFormattingOptions { get; init; }
    public DocxImageOptions? DocxImageOptions { get; init; }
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
    /// Reads the given file, or the per-user file when path is blank. A missing per-user file
    /// gives empty defaults; a missing explicit file, an unknown property or bad JSON throws.
    /// </summary>
    public static CliDefaultConfig Load(string? path = null)
    {
        // An explicit relative path resolves against the current directory. A path that is only
        // whitespace counts as blank and selects the per-user file.
        var file = string.IsNullOrWhiteSpace(path) ? UserConfigPath : Path.GetFullPath(path);
        // An explicit path skips this check, so a missing explicit file makes the FileInfo length
        // read below throw FileNotFoundException instead of returning empty defaults.
        if (string.IsNullOrWhiteSpace(path) && !File.Exists(file)) return new CliDefaultConfig();
        // The size is checked before any text is read. Example: a file of 1,048,576 bytes is
        // accepted, and one of 1,048,577 bytes is refused.
        if (new FileInfo(file).Length > 1024 * 1024) throw new InvalidDataException("CLI config exceeds 1 MiB: " + file);
        // A file holding only the JSON literal null gives empty defaults instead of null. A
        // JsonException is wrapped with the file path and kept as the inner exception.
        try { return JsonSerializer.Deserialize<CliDefaultConfig>(File.ReadAllText(file), DesktopTaskImport.JsonOptions) ?? new CliDefaultConfig(); }
        catch (JsonException error) { throw new InvalidDataException("CLI config is not valid: " + file + ". " + error.Message, error); }
    }
}
