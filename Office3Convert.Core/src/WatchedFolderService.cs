/*
 * Defines a watched folder's settings and the records it produces: per-file notices, receipts that
 * tie a source hash to fingerprinted outputs, and an index of statistics references.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Office3Convert.Core;

public sealed class WatchedFolderSpec
{
    /// <summary>
    /// Filters is left out of the JSON when it is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public WatchedFolderFilters? Filters { get; set; }
    public int SchemaVersion { get; init; } = 1;
    public string InputDirectory { get; init; } = "";
    public string OutputDirectory { get; init; } = "";
    public ConversionTaskSpec Task { get; init; } = new();
    /// <summary>
    /// Recursive defaults to true, so subfolders are included unless the setting is turned off.
    /// </summary>
    public bool Recursive { get; init; } = true;
    public int PollMilliseconds { get; init; } = 500;
    public int StableMilliseconds { get; init; } = 1500;
}

public sealed record WatchedFolderNotice(string InputFile, string Status, IReadOnlyList<string> OutputFiles, string ReportPath, string? Error);
public sealed record WatchedFolderOutput(string Path, ConversionOutputFingerprint Fingerprint);
/// <summary>
/// The receipt links an input's SHA-256 to the outputs it produced, each with its own fingerprint.
/// </summary>
public sealed record WatchedFolderReceipt(string InputFile, string SourceSha256, string Status, IReadOnlyList<WatchedFolderOutput> Outputs);
/// <summary>
/// Each reference records the report's path together with its SHA-256.
/// </summary>
public sealed record WatchedFolderStatisticsReference(Guid BatchId, string InputFile, string SourceSha256, string ReportPath, string ReportSha256);
public sealed record WatchedFolderStatisticsIndex(int SchemaVersion, IReadOnlyList<WatchedFolderStatisticsReference> Records);
