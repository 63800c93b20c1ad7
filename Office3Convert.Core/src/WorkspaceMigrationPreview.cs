/*
 * Carries the result of WorkspaceMetadataMigration.Preview into Apply and reports what Apply
 * wrote. The constructor is internal, so previews come only from Preview; the hashes and updated
 * file texts are internal as well and are read by Apply to detect changes and write the files,
 * while the public members serve display.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>
/// Paths written by Apply; BackupPaths is empty when neither destination file existed before.
/// </summary>
public sealed record WorkspaceMetadataApplied(string SettingsPath, string MetadataPath, IReadOnlyList<string> BackupPaths);
public sealed class WorkspaceMigrationPreview
{
    internal WorkspaceMigrationPreview(string source, string destination, string metadata, string sourceHash, string settingsHash, string metadataHash, string updatedSettings, string updatedMetadata, IReadOnlyList<WorkspaceSettingChange> changes, IReadOnlyList<WorkspacePathPreview> paths, IReadOnlyList<WorkspaceReportMetadata> reports)
    {
        PackagePath = source;
        SettingsPath = destination;
        MetadataPath = metadata;
        SourceHash = sourceHash;
        SettingsHash = settingsHash;
        MetadataHash = metadataHash;
        UpdatedSettings = updatedSettings;
        UpdatedMetadata = updatedMetadata;
        Settings = changes;
        Paths = paths;
        Reports = reports;
        ReportCount = reports.Count;
        SourceCount = reports.Sum(report => report.Sources.Count);
        // Fingerprints the preview from its paths, hashes, settings text and path rows; the
        // per-setting changes, reports and receipt text are left out.
        PreviewHash = WorkspaceMetadataMigration.Hash(System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { source, destination, metadata, sourceHash, settingsHash, metadataHash, updatedSettings, paths }, DesktopTaskImport.JsonOptions)));
    }
    public string PackagePath { get; }
    public string SettingsPath { get; }
    public string MetadataPath { get; }
    public string PreviewHash { get; }
    public IReadOnlyList<WorkspaceSettingChange> Settings { get; }
    public IReadOnlyList<WorkspacePathPreview> Paths { get; }
    public IReadOnlyList<WorkspaceReportMetadata> Reports { get; }
    public int ReportCount { get; }
    public int SourceCount { get; }
    internal string SourceHash { get; }
    internal string SettingsHash { get; }
    internal string MetadataHash { get; }
    internal string UpdatedSettings { get; }
    internal string UpdatedMetadata { get; }
}
