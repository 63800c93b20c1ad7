/*
 * Holds the settings a user saves under a name and reuses, plus the types around them:
 * PresetConflictAction settles a name clash on import, and PresetApplicationPreview with its
 * PresetParameterChange rows describes what applying a preset would change before it is applied.
 * Property initializers run whenever a preset is built, including by a JSON deserializer that uses
 * the parameterless constructor, so a stored preset that omits a scalar gets the default shown
 * here rather than zero.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>
/// A named set of conversion parameters. Apart from Name and UseWorkerProcess (the task's
/// useWorker), every property carries the name it has on ConversionTaskSpec, so a preset converts
/// into a task through JSON; scalars take ConversionRequest's types and defaults.
/// </summary>
public sealed class ConversionPreset
{
    /// <summary>
    /// Empty unless set; this is the value an import compares with stored presets when deciding
    /// whether PresetConflictAction applies.
    /// </summary>
    public string Name { get; init; } = "";
    public ConversionOperation Operation { get; init; }
    public string? ToolsDirectory { get; init; }
    public string? OutputDirectory { get; init; }
    public string? OutputFileName { get; init; }
    public string? PageRange { get; init; }
    /// <summary>
    /// Defaults to 85 when omitted; nothing here checks its range, so a stored value is carried
    /// through exactly as written.
    /// </summary>
    public int JpegQuality { get; init; } = 85;
    public PowerPointPdfExportOptions? PowerPointPdfOptions { get; init; }
    public WordPdfExportOptions? WordPdfOptions { get; init; }
    public ExcelPdfExportOptions? ExcelPdfOptions { get; init; }
    public ImageTransformOptions? ImageTransformOptions { get; init; }
    public PerPageOcrOptions? PerPageOcrOptions { get; init; }
    public PdfManualTableOptions? PdfManualTableOptions { get; init; }
    public PdfDocxReadingOptions? PdfDocxReadingOptions { get; init; }
    public DocxFormattingOptions? DocxFormattingOptions { get; init; }
    public DocxImageOptions? DocxImageOptions { get; init; }
    /// <summary>
    /// Visual is the default layout when a preset names none.
    /// </summary>
    public DocxLayoutMode DocxLayoutMode { get; init; } = DocxLayoutMode.Visual;
    public string? OutputNamingTemplate { get; init; }
    /// <summary>
    /// Defaults to 90 even for operations that rotate nothing, so two presets can differ here
    /// without the difference mattering to their job.
    /// </summary>
    public int PdfRotationDegrees { get; init; } = 90;
    public string? WatermarkText { get; init; }
    public PdfWatermarkOptions? PdfWatermarkOptions { get; init; }
    public PdfSplitOptions? PdfSplitOptions { get; init; }
    public PdfNUpOptions? PdfNUpOptions { get; init; }
    public PdfCropOptions? PdfCropOptions { get; init; }
    public PdfBookmarkOptions? PdfBookmarkOptions { get; init; }
    public PdfMetadataOptions? PdfMetadataOptions { get; init; }
    public PdfRasterRedactionOptions? PdfRasterRedactionOptions { get; init; }
    public PdfFormFillOptions? PdfFormFillOptions { get; init; }
    public PdfAnnotationOptions? PdfAnnotationOptions { get; init; }
    public PdfFormFlattenOptions? PdfFormFlattenOptions { get; init; }
    /// <summary>
    /// Named for the PDF-to-TIFF job but typed as the image TIFF options, so both jobs share one
    /// options shape.
    /// </summary>
    public ImageTiffOptions? PdfTiffOptions { get; init; }
    public PdfRegionImageOptions? PdfRegionImageOptions { get; init; }
    public PdfAttachmentImportOptions? PdfAttachmentImportOptions { get; init; }
    public ImageContactSheetOptions? ImageContactSheetOptions { get; init; }
    public ImageStitchOptions? ImageStitchOptions { get; init; }
    public ImageJpegTargetOptions? ImageJpegTargetOptions { get; init; }
    public PdfAttachmentOptions? PdfAttachmentOptions { get; init; }
    public PdfPageLabelOptions? PdfPageLabelOptions { get; init; }
    public PdfTocOptions? PdfTocOptions { get; init; }
    /// <summary>
    /// 144 is used when a preset leaves the resolution out.
    /// </summary>
    public int PdfImageDpi { get; init; } = 144;
    public bool ImageGrayscale { get; init; }
    public string? ImageFileNamePattern { get; init; }
    public string? ImageFrameOrder { get; init; }
    public ImagePdfPaperSize ImagePdfPaperSize { get; init; } = ImagePdfPaperSize.FitImage;
    public ImagePdfOrientation ImagePdfOrientation { get; init; } = ImagePdfOrientation.Portrait;
    /// <summary>
    /// A 10 mm margin is the default alongside FitImage paper and Portrait orientation.
    /// </summary>
    public double ImagePdfMarginMillimeters { get; init; } = 10;
    public bool UseWorkerProcess { get; init; }
    /// <summary>
    /// TransientRetries and ConsecutiveFailureLimit both default to 0, while MaxConcurrency starts
    /// at 1, not 0.
    /// </summary>
    public int TransientRetries { get; init; }
    public int ConsecutiveFailureLimit { get; init; }
    public int MaxConcurrency { get; init; } = 1;
    public string? OcrLanguage { get; init; }
    public string? OcrUserWordsFile { get; init; }
    public OcrEnginePreference OcrEnginePreference { get; init; } = OcrEnginePreference.Auto;
    public OcrPreprocessingMode OcrPreprocessingMode { get; init; } = OcrPreprocessingMode.Archive;
    public OcrPdfMode OcrPdfMode { get; init; } = OcrPdfMode.PreserveOriginal;
    public OcrBlankPagePolicy OcrBlankPagePolicy { get; init; } = OcrBlankPagePolicy.Keep;
    public OcrQualityPolicy OcrQualityPolicy { get; init; } = OcrQualityPolicy.ReportOnly;
    /// <summary>
    /// Default 0.6, read together with OcrQualityPolicy, whose default is ReportOnly.
    /// </summary>
    public double OcrMinimumMeanConfidence { get; init; } = 0.6;
    /// <summary>
    /// 300 seconds, five minutes, when a preset sets no worker timeout.
    /// </summary>
    public int WorkerTimeoutSeconds { get; init; } = 300;
}

/// <summary>How an imported preset that shares a stored preset's name is resolved.</summary>
public enum PresetConflictAction
{
    KeepExisting,
    ReplaceExisting,
    Rename
}

/// <summary>The preset that applying would give, the fingerprint of the settings it was built from, and each changed field.</summary>
public sealed record PresetApplicationPreview(
    ConversionPreset EffectivePreset,
    string CurrentFingerprint,
    IReadOnlyList<PresetParameterChange> Changes);

/// <summary>
/// One row of a preview: the field name with its current and applied values, both held as strings
/// so properties of any type can be shown side by side.
/// </summary>
public sealed record PresetParameterChange(string Field, string CurrentValue, string AppliedValue);
