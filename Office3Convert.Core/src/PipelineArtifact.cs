namespace Office3Convert.Core;

/// <summary>Záznam jednoho artefaktu vzniklého během operace.</summary>
public sealed record PipelineArtifact(string Path, ConversionOutputFingerprint Fingerprint);
