/*
 * Immutable records for a delivery manifest of files with sizes, SHA-256 hashes and optional page
 * counts, the per-file results of checking it, and a summary of exporting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Office3Convert.Core;

public sealed record DeliveryManifest(
    int SchemaVersion,
    DateTimeOffset CreatedAt,
    IReadOnlyList<DeliveryFile> Files);

public sealed record DeliveryFile(
    string RelativePath,
    long Bytes,
    string Sha256,
    int? PageCount,
    IReadOnlyList<DeliveryOperationRef> Operations);

public sealed record DeliveryFileCheck(
    string RelativePath,
    DeliveryFileStatus Status,
    long ExpectedBytes,
    long? ActualBytes,
    int? PageCount);

public sealed record DeliveryVerification(
    IReadOnlyList<DeliveryFileCheck> Files)
{
    /// <summary>
    /// An empty file list counts as failure, and any status other than Matched on any file fails
    /// the whole verification.
    /// </summary>
    public bool Succeeded => Files.Count > 0 && Files.All(static file => file.Status == DeliveryFileStatus.Matched);
}

public sealed record DeliveryManifestExport(
    string ManifestPath,
    int FileCount,
    long Bytes,
    bool Skipped);
