/*
 * Immutable records describe a PDF annotation listing: a schema version, a source SHA-256 string,
 * and one item per annotation.
 */
using System.Collections.Generic;
using DocumentFormat.OpenXml;

namespace Office3Convert.Core;

public sealed record PdfAnnotationListing(int SchemaVersion, string SourceSha256, IReadOnlyList<PdfAnnotationItem> Items);
/// <summary>
/// VisibleBounds and HighlightPoints may be null, so an item can carry neither region; records
/// compare by value, so items with equal fields are equal.
/// </summary>
public sealed record PdfAnnotationItem(
    int Page,
    int Index,
    string Type,
    string SourceType,
    bool Supported,
    string Contents,
    PdfAnnotationBounds? VisibleBounds,
    IReadOnlyList<PdfAnnotationPoint>? HighlightPoints,
    double PageWidth,
    double PageHeight,
    bool Hidden,
    string LocationReason);
public sealed record PdfAnnotationBounds(double Left, double Bottom, double Right, double Top);
