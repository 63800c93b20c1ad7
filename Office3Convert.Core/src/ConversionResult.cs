/*
 * Defines the in-process conversion result and the bridge response. Both carry the same lists of
 * outputs, log lines, validation, OCR and GIF records, and the response adds error fields.
 */
namespace Office3Convert.Core;

/// <summary>Result containing output paths, log lines, validation and OCR records.</summary>
public sealed class ConversionResult
{
    public ConversionResult(
        bool succeeded,
        IReadOnlyList<string> outputFiles,
        IReadOnlyList<string> logLines,
        IReadOnlyList<ConversionOutputValidationResult>? outputValidationResults = null,
        IReadOnlyList<OcrQualityMetrics>? ocrQualityMetrics = null,
        IReadOnlyList<GifAnimationInfo>? gifAnimations = null)
    {
        Succeeded = succeeded;
        OutputFiles = outputFiles;
        LogLines = logLines;
        // Null optional lists become empty collections, so readers of these three properties need
        // no null check. outputFiles and logLines are stored as passed, without this substitution.
        OutputValidationResults = outputValidationResults ?? [];
        OcrQualityMetrics = ocrQualityMetrics ?? [];
        GifAnimations = gifAnimations ?? [];
    }

    public bool Succeeded { get; }
    public IReadOnlyList<string> OutputFiles { get; }
    public IReadOnlyList<string> LogLines { get; }
    public IReadOnlyList<ConversionOutputValidationResult> OutputValidationResults { get; }
    public IReadOnlyList<OcrQualityMetrics> OcrQualityMetrics { get; }
    public IReadOnlyList<GifAnimationInfo> GifAnimations { get; }
}

/// <summary>Response returned by the conversion bridge.</summary>
public sealed class BridgeConversionResponse
{
    public bool Succeeded { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorCategory { get; init; }
    public string? ErrorReportPath { get; init; }
    public int? RetrySafeSharingHResult { get; init; }
    /// <summary>
    /// These lists start empty and can be changed, so a response built without them yields empty
    /// lists unless a member is set to null explicitly.
    /// </summary>
    public List<string> OutputFiles { get; init; } = [];
    public List<string> LogLines { get; init; } = [];
    public List<ConversionOutputValidationResult> OutputValidationResults { get; init; } = [];
    public List<OcrQualityMetrics> OcrQualityMetrics { get; init; } = [];
    public List<GifAnimationInfo> GifAnimations { get; init; } = [];
}
