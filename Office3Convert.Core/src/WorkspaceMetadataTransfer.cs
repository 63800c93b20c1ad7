/*
 * Immutable records that carry workspace metadata between export and import: a package of
 * JSON-valued settings and per-report metadata, an export summary, path rebinding previews,
 * setting before/after pairs, and an import receipt.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Office3Convert.Core;

public sealed record WorkspaceMetadataExport(string PackagePath, int SettingCount, int ReportCount, int SourceCount, bool Skipped);
public sealed record WorkspacePathPreview(string Role, string OriginalPath, string ReboundPath, WorkspacePathState State);
public sealed record WorkspaceSettingChange(string Property, string Before, string After);
/// <summary>
/// Bundles an imported package with its SHA-256 text, its import time and its path previews in one
/// value.
/// </summary>
public sealed record WorkspaceMetadataReceipt(
    int SchemaVersion,
    DateTimeOffset ImportedAt,
    string PackageSha256,
    WorkspaceMetadataPackage Package,
    IReadOnlyList<WorkspacePathPreview> Paths);

public sealed record WorkspaceReportMetadata(string PipelineId, string OriginalReportPath, string ReportSha256, long ReportBytes, bool MappingIncomplete, IReadOnlyList<WorkspaceSourceMetadata> Sources);
/// <summary>
/// Settings hold raw JsonElement values, so each setting's type is decided by whoever reads it.
/// </summary>
public sealed record WorkspaceMetadataPackage(int SchemaVersion, DateTimeOffset ExportedAt, IReadOnlyDictionary<string, JsonElement> Settings, IReadOnlyList<WorkspaceReportMetadata> Reports);
