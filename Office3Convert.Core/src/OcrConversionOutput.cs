/*
 * Pairs the path of a written OCR output with its quality metrics.
 */
namespace Office3Convert.Core;

public sealed record OcrConversionOutput(string OutputPath, OcrQualityMetrics QualityMetrics);
