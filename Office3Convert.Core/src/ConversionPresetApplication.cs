/*
 * Builds a preview of applying one preset over another by working on their JSON trees. Preview
 * validates the selected preset, then merges its non-null fields over a copy of the current
 * preset's tree, descending into nested objects and taking the selected root name. Compare then
 * walks the merged tree against the original and records each differing leaf as a dotted path with
 * old and new JSON text. Fingerprint hashes the compact JSON with the root name removed, so
 * presets differing only in name share a fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Office3Convert.Core;

public static class ConversionPresetApplication
{
    /// <summary>
    /// Copies the shared task-import options but forces compact output, so the text that
    /// Fingerprint hashes and Compare compares has no indentation whitespace.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(DesktopTaskImport.JsonOptions) { WriteIndented = false };

    private static JsonObject Node(ConversionPreset preset) => JsonSerializer.SerializeToNode(preset, Options)!.AsObject();

    public static string Fingerprint(ConversionPreset preset)
    {
        var node = Node(preset);
        // Only the root name is dropped; a nested "name" key still counts toward the hash.
        node.Remove("name");
        using var sha = SHA256.Create();
        // Hex of the 32-byte digest with dashes stripped gives a 64-character uppercase string.
        return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(node.ToJsonString(Options)))).Replace("-", "");
    }

    public static PresetApplicationPreview Preview(ConversionPreset current, ConversionPreset selected)
    {
        ConversionPresetTransfer.Validate(selected);
        var before = Node(current);
        // The clone keeps the untouched tree for Compare; merging into before itself would leave
        // nothing to diff against.
        var after = before.DeepClone().AsObject();
        Merge(after, Node(selected));
        // Merge skips the root name, so it is copied from the selected preset here.
        after["name"] = selected.Name;
        var changes = new List<PresetParameterChange>();
        Compare(before, after, "", changes);
        return new PresetApplicationPreview(JsonSerializer.Deserialize<ConversionPreset>(after.ToJsonString(), Options)!, Fingerprint(current), changes);
    }

    private static void Merge(JsonObject current, JsonObject selected, bool root = true)
    {
        foreach (var item in selected)
            if (!root || item.Key != "name")
            {
                // A null in the selected preset keeps the current value: selected {"a":null} over
                // current {"a":5} leaves 5.
                if (item.Value is null) continue;
                // Nested objects merge key by key; any other value replaces the current one as a
                // clone, because a JsonNode can only have one parent.
                if (item.Value is JsonObject child && current[item.Key] is JsonObject currentChild) Merge(currentChild, child, false);
                else current[item.Key] = item.Value.DeepClone();
            }
    }

    private static void Compare(JsonObject before, JsonObject after, string prefix, List<PresetParameterChange> changes)
    {
        foreach (var item in after)
            if (prefix.Length != 0 || item.Key != "name")
            {
                var path = string.IsNullOrEmpty(prefix) ? item.Key : prefix + "." + item.Key;
                // Only the merged tree's keys are walked; Merge never removes keys, so every key
                // of before is visited too.
                if (before[item.Key] is JsonObject a && item.Value is JsonObject b) Compare(a, b, path, changes);
                else
                {
                    // A missing or null value is shown as a placeholder string; values compare as
                    // ordinal JSON text, so "a.b" changing 1 to 2 gives one change entry.
                    var current = before[item.Key]?.ToJsonString(Options) ?? "未设置";
                    var incoming = item.Value?.ToJsonString(Options) ?? "未设置";
                    if (!string.Equals(current, incoming, StringComparison.Ordinal)) changes.Add(new(path, current, incoming));
                }
            }
    }
}
