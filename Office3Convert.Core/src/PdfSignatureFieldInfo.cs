using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>A single signature field summary as reported by the PDF analyzer.</summary>
public sealed record PdfSignatureFieldInfo(
    int Index,
    string Name,
    bool? HasValue,
    string ValueStructure,
    bool ReadOnly,
    IReadOnlyList<PdfFormLocation> Locations,
    string LocationState,
    string VerificationStatus);

/// <summary>The complete `pdf signatures` report.</summary>
public sealed record PdfSignatureListing(
    int SchemaVersion,
    string SourceSha256,
    bool HasXfa,
    IReadOnlyList<PdfSignatureFieldInfo> Fields,
    IReadOnlyList<string> Warnings,
    string VerificationStatus);
