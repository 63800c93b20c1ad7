namespace Office3Convert.Core;

/// <summary>Output-layer validation for one produced file; carries an optional fingerprint and byte/count claims.</summary>
public sealed record ConversionOutputValidationResult(
    string Path,
    string Kind,
    long? Bytes,
    int? Count,
    string? Summary,
    ConversionOutputFingerprint? Fingerprint = null);
