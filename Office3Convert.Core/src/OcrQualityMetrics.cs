namespace Office3Convert.Core;

/// <summary>
/// Per-output OCR quality measurements recorded alongside any documented
/// OCR fallback.
/// </summary>
public sealed record OcrQualityMetrics
{
    /// <summary>The original source the OCR pass read from.</summary>
    public required string SourceInputPath { get; init; }

    /// <summary>The OCR output file produced.</summary>
    public required string OutputPath { get; init; }

    /// <summary>OCR'ed pages ÷ total pages, 0..1.</summary>
    public required double CoverageRatio { get; init; }

    /// <summary>Mean word confidence (0..1).</summary>
    public required double? MeanWordConfidence { get; init; }

    /// <summary>The animated-GIF page policy applied (<c>FirstFrame</c> / <c>Frame</c> / <c>LastFrame</c>).</summary>
    public required string? GifPagePolicy { get; init; }

    /// <summary>Pages that were skipped under <see cref="OcrBlankPagePolicy.Keep"/>.</summary>
    public required int SkippedBlankPageCount { get; init; }

    /// <summary>
    /// Per-component byte sizes. Required members are <c>Pdf</c> and <c>ComponentStreams</c>;
    /// <c>PerPageJson</c> is omitted when the OCR pipeline did not write a sidecar; <c>Images</c>
    /// and <c>Fonts</c> are optional.
    /// </summary>
    public required OcrComponentBytes ComponentBytes { get; init; }

    /// <summary>Selected compression profile.</summary>
    public required string CompressionProfile { get; init; }

    /// <summary>Output bytes ÷ source bytes.</summary>
    public required double OriginalToOutputBytesRatio { get; init; }

    /// <summary>Ratio of original bytes to OCR bytes (or 0 when the OCR run produced no PDF).</summary>
    public required double OriginalToOcrBytesRatio { get; init; }

    /// <summary>Reason the on-disk fallback fired, or null when the final PDF was produced without the fallback.</summary>
    public required string? OnDiskTempFallbackReason { get; init; }

    /// <summary>The configured preprocessing mode.</summary>
    public required OcrPreprocessingMode PreprocessingMode { get; init; }

    /// <summary>The configured engine preference.</summary>
    public required OcrEnginePreference EnginePreference { get; init; }

    /// <summary>The configured output mode.</summary>
    public required OcrPdfMode OcrPdfMode { get; init; }
}

/// <summary>
/// Per-component byte sizes for an OCR receipt. Required members <c>Pdf</c> and
/// <c>ComponentStreams</c> always populate; <c>PerPageJson</c> is omitted when the OCR pipeline
/// did not write a sidecar.
/// </summary>
public sealed record OcrComponentBytes
{
    /// <summary>Total bytes for the OCR-emitted PDF.</summary>
    public required long? Pdf { get; init; }

    /// <summary>Total bytes for the sum of embedded content-stream components (text + images + JBIG2 + JPX).</summary>
    public required long? ComponentStreams { get; init; }

    /// <summary>Bytes for the per-page JSON sidecar when one is produced.</summary>
    public long? PerPageJson { get; init; }

    /// <summary>Bytes for the embedded text content stream when the OCR pipeline attributes them.</summary>
    public long? Text { get; init; }

    /// <summary>Bytes for embedded image streams when the OCR pipeline attributes them.</summary>
    public long? Images { get; init; }

    /// <summary>Bytes for embedded JBIG2 streams when the OCR pipeline attributes them.</summary>
    public long? Jbig2 { get; init; }

    /// <summary>Bytes for embedded JPX (JPEG2000) streams when the OCR pipeline attributes them.</summary>
    public long? Jpx { get; init; }

    /// <summary>Bytes for embedded font programmes when the OCR pipeline attributes them.</summary>
    public long? Fonts { get; init; }

    /// <summary>Merged page-content stream bytes.</summary>
    public long? MergedContentStreams { get; init; }
}
