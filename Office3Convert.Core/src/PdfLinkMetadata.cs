/*
 * Immutable records describing a PDF's links: each item carries page, position, target and
 * visibility details, and a listing groups items with a schema version and source hash.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;

public sealed record PdfLinkItem(
    int Page,
    int Index,
    string Kind,
    string ActionType,
    string Target,
    int? DestinationPage,
    string TargetReason,
    PdfAnnotationBounds VisibleBounds,
    double PageWidth,
    double PageHeight,
    bool Hidden,
    string LocationReason)
{
    /// <summary>
    /// Outside the positional constructor, so it is set only through an initializer and stays null
    /// otherwise.
    /// </summary>
    public string? ResolvedUri { get; init; }
}

public sealed record PdfLinkListing(
    int SchemaVersion,
    string SourceSha256,
    IReadOnlyList<PdfLinkItem> Items);
