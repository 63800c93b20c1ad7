using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>
/// One model that would be inserted or replaced by an import.
/// </summary>
public sealed record OcrModelChange(
    OcrLocalModel Model,
    string? PreviousSha256,
    string? PreviousVersion);

/// <summary>
/// Dry-run plan of a local-model catalog import.
/// </summary>
public sealed record OcrModelImportPreview(
    int SchemaVersion,
    string PackagePath,
    string PackageSha256,
    string Executable,
    string ExecutableSha256,
    string StoreDirectory,
    string CatalogSha256,
    IReadOnlyList<OcrModelChange> Changes);

/// <summary>
/// One stored catalog entry, keeping the model together with its object id, the engine SHA-256
/// recorded with it and the time it was imported.
/// </summary>
internal sealed record OcrStoredModel(
    string ObjectId,
    string EngineSha256,
    OcrLocalModel Model,
    DateTimeOffset ImportedAt);

/// <summary>
/// The persisted catalog carries its own schema version next to the stored models.
/// </summary>
internal sealed record OcrModelCatalog(
    int SchemaVersion,
    IReadOnlyList<OcrStoredModel> Models);
