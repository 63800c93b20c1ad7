/*
 * Immutable records holding a PDF alignment report's settings and pairs, and bundling that report
 * with a directory string.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>
/// Record equality compares Pairs by list reference, not by the elements in the list.
/// </summary>
public sealed record PdfAlignmentReport(
    int SchemaVersion,
    string SourceReportSha256,
    int PreviewMaximumSide,
    int MaximumShift,
    IReadOnlyList<PdfAlignedPair> Pairs);

public sealed record PdfAlignmentResult(
    string Directory,
    PdfAlignmentReport Report);
