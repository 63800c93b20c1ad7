/*
 * Records for the exchange file, one import choice per name, and the preview snapshot of paths and
 * hashes that Apply rechecks.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;

public sealed record PresetTransferDocument(int SchemaVersion, IReadOnlyList<ConversionPreset> Presets);
public sealed record PresetImportDecision(string ImportedName, PresetConflictAction Action, string? NewName = null);
public sealed record PresetImportPreview(string SourcePath, string StorePath, string SourceHash, string StoreHash, IReadOnlyList<ConversionPreset> Incoming, IReadOnlyList<ConversionPreset> Existing);
