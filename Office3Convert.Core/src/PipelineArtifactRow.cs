namespace Office3Convert.Core;

/// <summary>Plochý řádek jednoho artefaktu v trace.</summary>
public sealed record PipelineArtifactRow(
    int Step,
    int? Item,
    string Operation,
    string Status,
    bool Reused,
    string Kind,
    string Path,
    int? SourceStep,
    string? ParentOutput,
    ConversionOutputFingerprint Fingerprint);
