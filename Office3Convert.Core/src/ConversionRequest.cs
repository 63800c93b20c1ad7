using System.Diagnostics.CodeAnalysis;

namespace Office3Convert.Core;

/// <summary>
/// Required members must be set in every object initializer; all others fall back to the defaults
/// assigned below.
/// </summary>
public sealed class ConversionRequest
{
    public required ConversionOperation Operation { get; init; }
    /// <summary>
    /// Order carries through to operations that merge or sequence their inputs.
    /// </summary>
    public required IReadOnlyList<string> InputFiles { get; init; }
    public required string OutputDirectory { get; init; }
    public required string ToolsDirectory { get; init; }
    public string? OutputFileName { get; init; }
    public string? PageRange { get; init; }
    /// <summary>
    /// InputPassword opens a protected source, while OwnerPassword and UserPassword are kept apart
    /// for operations that set output protection.
    /// </summary>
    public string? InputPassword { get; init; }
    public string? OwnerPassword { get; init; }
    public string? UserPassword { get; init; }
    /// <summary>
    /// Each options object is only read by its matching operation and may stay null otherwise.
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
    public string? OutputNamingTemplate { get; init; }
    public PdfNUpOptions? PdfNUpOptions { get; init; }
    public PdfCropOptions? PdfCropOptions { get; init; }
    public PdfBookmarkOptions? PdfBookmarkOptions { get; init; }
    public PdfMetadataOptions? PdfMetadataOptions { get; init; }
    public PdfRasterRedactionOptions? PdfRasterRedactionOptions { get; init; }
    public PdfFormFillOptions? PdfFormFillOptions { get; init; }
    public PdfAnnotationOptions? PdfAnnotationOptions { get; init; }
    public PdfFormFlattenOptions? PdfFormFlattenOptions { get; init; }
    /// <summary>
    /// Uses the image TIFF options type even though the property serves PDF-to-TIFF output.
    /// </summary>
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
    /// JPEG quality on the usual 1 to 100 scale, defaulting to 85.
    /// </summary>
    public int JpegQuality { get; init; } = 85;
    /// <summary>
    /// At 144 DPI a 612-point US Letter width renders 612 / 72 * 144 = 1224 pixels.
    /// </summary>
    public int PdfImageDpi { get; init; } = 144;
    /// <summary>
    /// A 10 mm margin is about 28.35 points per side, since 1 mm = 72 / 25.4 points.
    /// </summary>
    public double ImagePdfMarginMillimeters { get; init; } = 10;
    /// <summary>
    /// Applied when the request asks for a PDF rotation; defaults to a quarter turn.
    /// </summary>
    public int PdfRotationDegrees { get; init; } = 90;
    public OcrPreprocessingMode OcrPreprocessingMode { get; init; } = OcrPreprocessingMode.Archive;
    /// <summary>
    /// Same 0 to 1 scale as OcrQualityMetrics.MeanWordConfidence, so the default 0.6 is compared
    /// with that measured mean.
    /// </summary>
    public double OcrMinimumMeanConfidence { get; init; } = 0.6;
    /// <summary>
    /// Gives each worker five minutes by default.
    /// </summary>
    public int WorkerTimeoutSeconds { get; init; } = 300;

    /// <summary>When true, image outputs are written in grayscale.</summary>
    public bool ImageGrayscale { get; init; }

    /// <summary>File-name pattern for page/frame image outputs.</summary>
    public string? ImageFileNamePattern { get; init; }

    /// <summary>Image-to-PDF multi-frame ordering.</summary>
    public string? ImageFrameOrder { get; init; }

    /// <summary>Paper size for image-to-PDF. Defaults to <see cref="ImagePdfPaperSize.FitImage"/>.</summary>
    public ImagePdfPaperSize ImagePdfPaperSize { get; init; } = ImagePdfPaperSize.FitImage;

    /// <summary>Image-to-PDF orientation policy.</summary>
    public ImagePdfOrientation ImagePdfOrientation { get; init; } = ImagePdfOrientation.Portrait;

    /// <summary>Watermark text.</summary>
    public string? WatermarkText { get; init; }

    /// <summary>OCR language list (comma-separated, e.g. <c>"en,de"</c>). Null = use the engine's default.</summary>
    public string? OcrLanguage { get; init; }

    /// <summary>User-word list file path (one word per line). Null = no user words.</summary>
    public string? OcrUserWordsFile { get; init; }

    /// <summary>Selects the OCR engine path.</summary>
    public OcrEnginePreference OcrEnginePreference { get; init; } = OcrEnginePreference.Auto;

    /// <summary>Selects which text-layer shape to emit.</summary>
    public OcrPdfMode OcrPdfMode { get; init; } = OcrPdfMode.PreserveOriginal;

    /// <summary>Decides how blank input pages are handled when the selected output mode emits a text layer.</summary>
    public OcrBlankPagePolicy OcrBlankPagePolicy { get; init; } = OcrBlankPagePolicy.Keep;

    /// <summary>Decides how visual quality is maintained when a smaller profile is selected. Defaults to preserving quality first.</summary>
    public OcrQualityPolicy OcrQualityPolicy { get; init; } = OcrQualityPolicy.ReportOnly;

    /// <summary>Selects whether high-risk Word and LibreOffice PDF objects are preserved. Defaults to verified visual output.</summary>
    public DocxLayoutMode DocxLayoutMode { get; init; } = DocxLayoutMode.Visual;

    /// <summary>Policy for an existing destination. Defaults to <see cref="OutputPathPolicy.Reject"/>.</summary>
    public OutputPathPolicy OutputPolicy { get; init; } = OutputPathPolicy.Reject;
}

/// <summary>Optional animated-GIF page policy used by operations that consume an animated GIF as the source.</summary>
public enum GifPagePolicy
{
    /// <summary>Consume the first frame in the GIF deterministically.</summary>
    FirstFrame,
    /// <summary>Consume the last frame in the GIF deterministically.</summary>
    LastFrame,
    /// <summary>Consume a specific 1-based frame number.</summary>
    Frame
}
