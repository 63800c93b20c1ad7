using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>The complete `pdf forms` report.</summary>
public sealed record PdfFormListing(
    int SchemaVersion,
    string SourceSha256,
    bool HasXfa,
    IReadOnlyList<PdfFormFieldInfo> Fields,
    IReadOnlyList<string> Warnings);
