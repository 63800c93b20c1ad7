using System.Text;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>
/// The desktop program's saved preferences (settings.json). Conversion values carry the names and
/// defaults of <see cref="ConversionRequest"/>; SettingsRecovery validates every field.
/// </summary>
public sealed record Office3ConvertSettings
{
    private static readonly ConversionRequest Request = new()
    { Operation = default, InputFiles = [], OutputDirectory = string.Empty, ToolsDirectory = string.Empty };

    public int SchemaVersion { get; init; } = SettingsRecovery.CurrentVersion;
    public int PreviewCacheMegabytes { get; init; } = 64;
    public string? OutputDirectory { get; init; }
    public string? ToolsDirectory { get; init; }
    public bool UseWorkerProcess { get; init; }
    public int JpegQuality { get; init; } = Request.JpegQuality;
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
    public PdfWatermarkOptions? PdfWatermarkOptions { get; init; }
    public PdfSplitOptions? PdfSplitOptions { get; init; }
    public PdfAttachmentOptions? PdfAttachmentOptions { get; init; }
    public PdfPageLabelOptions? PdfPageLabelOptions { get; init; }
    public PdfTocOptions? PdfTocOptions { get; init; }
    public int PdfImageDpi { get; init; } = Request.PdfImageDpi;
    public bool ImageGrayscale { get; init; }
    public string? ImageFileNamePattern { get; init; }
    public ImagePdfPaperSize ImagePdfPaperSize { get; init; } = Request.ImagePdfPaperSize;
    public ImagePdfOrientation ImagePdfOrientation { get; init; } = Request.ImagePdfOrientation;
    public double ImagePdfMarginMillimeters { get; init; } = Request.ImagePdfMarginMillimeters;
    public int TransientRetries { get; init; }
    /// <summary>0 turns the consecutive-failure stop off.</summary>
    public int ConsecutiveFailureLimit { get; init; }
    public int MaxConcurrency { get; init; } = 1;
    public int PdfRotationDegrees { get; init; } = Request.PdfRotationDegrees;
    public string? WatermarkText { get; init; }
    public string? OcrLanguage { get; init; }
    public string? OcrUserWordsFile { get; init; }
    public OcrEnginePreference OcrEnginePreference { get; init; } = Request.OcrEnginePreference;
    public OcrPreprocessingMode OcrPreprocessingMode { get; init; } = Request.OcrPreprocessingMode;
    public OcrPdfMode OcrPdfMode { get; init; } = Request.OcrPdfMode;
    public OcrBlankPagePolicy OcrBlankPagePolicy { get; init; } = Request.OcrBlankPagePolicy;
    public OcrQualityPolicy OcrQualityPolicy { get; init; } = Request.OcrQualityPolicy;
    public double OcrMinimumMeanConfidence { get; init; } = Request.OcrMinimumMeanConfidence;
    public DocxLayoutMode DocxLayoutMode { get; init; } = Request.DocxLayoutMode;
    public int WorkerTimeoutSeconds { get; init; } = Request.WorkerTimeoutSeconds;
    public int ShutdownGracePeriodSeconds { get; init; } = 30;
    public bool IncludeSubfolders { get; init; }
    public bool PreserveDirectoryStructure { get; init; }
}

/// <summary>Loaded settings, and the reason defaults were used instead when the file could not be.</summary>
public sealed record Office3ConvertSettingsLoadResult(Office3ConvertSettings Settings, string? Warning);

/// <summary>A settings file written by a newer version of the program; it is left untouched.</summary>
public sealed class UnsupportedSettingsVersionException(int version)
    : NotSupportedException(UiText.F($"设置文件版本{version}高于本程序支持的版本{SettingsRecovery.CurrentVersion}。"));

/// <summary>
/// Reads and writes settings.json. Loading never fails the program: a missing file gives defaults,
/// a damaged one is moved aside (CorruptFileQuarantine) and a newer-version one is left in place,
/// each with a warning. Saving refuses to replace a newer-version file.
/// </summary>
public static class Office3ConvertSettingsStore
{
    /// <summary>OFFICE3_SETTINGS_PATH overrides the settings file for this process.</summary>
    public static string DefaultPath =>
        Office3ConvertPaths.Override("OFFICE3_SETTINGS_PATH") ?? Path.Combine(Office3ConvertPaths.AppDataDirectory, "settings.json");

    public static Office3ConvertSettingsLoadResult LoadWithStatus(string? path)
    {
        path = Path.GetFullPath(path ?? DefaultPath);
        try
        {
            var bytes = SettingsRecovery.Read(path);
            if (bytes is null) return new(new Office3ConvertSettings(), null);
            var node = SettingsRecovery.Normalize(bytes, out _, out _);
            return new(JsonSerializer.Deserialize<Office3ConvertSettings>(node.ToJsonString(), SettingsRecovery.Json)!, null);
        }
        catch (UnsupportedSettingsVersionException error)
        {
            return new(new Office3ConvertSettings(), error.Message + UiText.T(" 本次使用默认设置，原文件保持不变。"));
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            var moved = CorruptFileQuarantine.TryMove(path);
            return new(new Office3ConvertSettings(), UiText.T("设置文件已损坏，本次使用默认设置。") +
                (moved is null ? string.Empty : UiText.T(" 原文件已移至：") + moved));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new(new Office3ConvertSettings(), UiText.T("设置文件无法读取，本次使用默认设置：") + error.Message);
        }
    }

    public static Office3ConvertSettings LoadOrDefault(string? path = null) => LoadWithStatus(path).Settings;

    public static void Save(Office3ConvertSettings settings, string? path = null)
    {
        path = Path.GetFullPath(path ?? DefaultPath);
        using var exclusive = SettingsRecovery.Lock(path);
        DemandNotNewer(path);
        var json = JsonSerializer.Serialize(settings with { SchemaVersion = SettingsRecovery.CurrentVersion }, SettingsRecovery.Json);
        // Validated as a restore would be, and written with secrets stripped.
        var node = SettingsRecovery.Normalize(Encoding.UTF8.GetBytes(json), out _, out _);
        AtomicFile.WriteAllText(path, node.ToJsonString(SettingsRecovery.Json));
    }

    /// <summary>Changes only the preview cache budget, keeping every other stored value.</summary>
    public static void SavePreviewCacheBudget(int megabytes, string? path = null)
    {
        if (megabytes is < 8 or > 256) throw new ArgumentOutOfRangeException(nameof(megabytes));
        Save(LoadOrDefault(path) with { PreviewCacheMegabytes = megabytes }, path);
    }

    private static void DemandNotNewer(string path)
    {
        var bytes = SettingsRecovery.Read(path);
        if (bytes is null) return;
        // A damaged file may be replaced; only a newer version is protected.
        try { SettingsRecovery.DemandVersion(bytes); }
        catch (Exception error) when (error is JsonException or InvalidDataException) { }
    }
}
