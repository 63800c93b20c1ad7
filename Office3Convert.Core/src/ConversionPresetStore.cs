/*
 * Keeps the preset list in one JSON file, by default presets.json in the app data directory. Load
 * returns an empty list when the file is missing, and quarantines the file on a parse or
 * unsupported-type error before returning empty. Save creates the directory, sorts presets by name
 * ignoring case and writes atomically. SaveOrUpdate chains both, replacing a preset with the same
 * name ignoring case or appending a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

public static class ConversionPresetStore
{
    /// <summary>
    /// Property names match case-insensitively and enums are written as their names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string DefaultPath => Path.Combine(Office3ConvertPaths.AppDataDirectory, "presets.json");

    public static IReadOnlyList<ConversionPreset> Load(string? path = null)
    {
        var file = string.IsNullOrWhiteSpace(path) ? DefaultPath : path!;
        if (!File.Exists(file)) return Array.Empty<ConversionPreset>();
        // A file containing the JSON literal null yields an empty list, not an exception.
        try { return JsonSerializer.Deserialize<List<ConversionPreset>>(File.ReadAllText(file), Options) ?? new List<ConversionPreset>(); }
        catch (JsonException) { CorruptFileQuarantine.TryMove(file); return Array.Empty<ConversionPreset>(); }
        catch (NotSupportedException) { CorruptFileQuarantine.TryMove(file); return Array.Empty<ConversionPreset>(); }
    }

    public static string Save(IReadOnlyList<ConversionPreset> presets, string? path = null)
    {
        var file = string.IsNullOrWhiteSpace(path) ? DefaultPath : path!;
        var directory = Path.GetDirectoryName(file);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // Sorting makes the file order independent of the order in which presets were added.
        var ordered = presets.OrderBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        AtomicFile.WriteAllText(file, JsonSerializer.Serialize(ordered, Options));
        return file;
    }

    public static string SaveOrUpdate(ConversionPreset preset, string? path = null)
    {
        var presets = Load(path).ToList();
        // "Report" and "report" share a slot; the stored entry takes the new preset's casing.
        var index = presets.FindIndex(item => string.Equals(item.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) presets[index] = preset;
        else presets.Add(preset);
        // When Load has quarantined a corrupt file, the saved file holds only this preset.
        return Save(presets, path);
    }
}
