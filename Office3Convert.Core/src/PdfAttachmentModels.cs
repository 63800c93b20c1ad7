using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>
/// One entry found in a PDF's `EmbeddedFiles` name tree.
/// </summary>
/// <param name="Exportable">
/// False when the entry cannot be exported; the Reason text explains why.
/// </param>
public sealed record PdfAttachmentInfo(
    int Index,
    string Name,
    long? DeclaredBytes,
    string Type,
    string OutputName,
    bool Exportable,
    string Reason);

/// <summary>
/// Listing-only result for a PDF's attachments (no bytes written).
/// </summary>
public sealed record PdfAttachmentListing(
    string SourceSha256,
    IReadOnlyList<PdfAttachmentInfo> Items);

/// <summary>
/// Per-file output of an attachment export. One per embedded file, including the
/// SHA-256 of the bytes actually written.
/// </summary>
public sealed record PdfAttachmentExport(
    int Index,
    string OriginalName,
    string OutputName,
    long Bytes,
    string Sha256,
    string Type);

/// <summary>
/// Manifest written alongside the exported files.
/// </summary>
public sealed record PdfAttachmentManifest(
    int SchemaVersion,
    string SourceSha256,
    IReadOnlyList<PdfAttachmentExport> Items);
