/*
 * Immutable record holding per-step workspace source details: status, kind, origin paths and
 * output fingerprint.
 */
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public sealed record WorkspaceSourceMetadata(int Step, int? Item, ConversionOperation Operation, string Status, bool Reused, string Kind, string? OriginalPath, int? SourceStep, string? ParentOutput, ConversionOutputFingerprint? Fingerprint);
