using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>A single AcroForm field as reported by the PDF analyzer.</summary>
public sealed record PdfFormFieldInfo(
    int Index,
    string Name,
    string Type,
    string? SourceType,
    bool Supported,
    IReadOnlyList<string> Values,
    string ValueState,
    bool ReadOnly,
    IReadOnlyList<PdfFormLocation> Locations,
    string LocationState);
