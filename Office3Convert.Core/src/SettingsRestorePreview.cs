using System;

namespace Office3Convert.Core;

/// <summary>
/// A checked restore: both hashes are taken at preview time so Apply can refuse if either file
/// changed; a missing destination has a null hash.
/// </summary>
public sealed record SettingsRestorePreview(
    string SourcePath,
    string DestinationPath,
    string SourceHash,
    string? DestinationHash,
    int SourceVersion,
    int RemovedSecretCount,
    string UpdatedJson);

/// <summary>A settings backup beside the settings file; only a readable, known-version one can be restored.</summary>
public sealed record SettingsBackupEntry(
    string Path,
    DateTime LastWriteTimeUtc,
    bool CanRestore,
    int? Version,
    string Status);
