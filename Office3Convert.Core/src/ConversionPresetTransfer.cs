/*
 * Moves presets between the store file and versioned exchange files. Export validates the chosen
 * presets, wraps them in a schema-1 document, checks the result by reading it back and writes it
 * atomically. Preview reads the exchange file and the store file with a size cap, parses and
 * validates both, and records the SHA-256 of each file's bytes. Apply must receive that preview:
 * it rereads both files, refuses to continue if either hash changed, resolves name clashes through
 * the caller's decisions and saves through ConversionPresetStore. Validate is shared by all paths
 * and also runs each preset through the task boundary validator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace Office3Convert.Core;

/// <summary>Validated preset exchange and conflict-aware atomic import.</summary>
public static class ConversionPresetTransfer
{
    private static readonly JsonSerializerOptions Options = new(DesktopTaskImport.JsonOptions) { WriteIndented = true };
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes, shared by reads and export.
    /// </summary>
    private const int MaximumBytes = 10 * 1024 * 1024;

    private static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    private static byte[] ReadBytes(string path)
    {
        // FileShare.Read lets others read but not write the file while it is copied.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (source.Length > MaximumBytes)
            throw new InvalidDataException(UiText.T("预设交换文件最多10MiB。"));
        using var memory = new MemoryStream();
        source.CopyTo(memory);
        // Checked again after copying, since the file may grow between the length check and the
        // read.
        if (memory.Length > MaximumBytes) throw new InvalidDataException(UiText.T("预设文件过大。"));
        return memory.ToArray();
    }

    private static ConversionPreset[] ReadPresets(byte[] bytes, bool exchange)
    {
        // The strict decoder throws on invalid UTF-8; a byte order mark survives decoding as
        // U+FEFF, so it is trimmed.
        var text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        using var document = JsonDocument.Parse(text);
        // Runs on the raw document before deserialization; keys differing only in case, such as
        // "Name" and "name" in one object, also count as duplicates.
        CheckDuplicateKeys(document.RootElement);
        IReadOnlyList<ConversionPreset>? values;
        // The store holds a bare array, while an exchange file wraps the presets in an object
        // whose schemaVersion must be 1.
        if (!exchange)
            values = JsonSerializer.Deserialize<ConversionPreset[]>(text, Options);
        else
        {
            var exchanged = JsonSerializer.Deserialize<PresetTransferDocument>(text, Options);
            if (exchanged is null || exchanged.SchemaVersion != 1)
                throw new InvalidDataException(UiText.T("不支持的预设交换版本。"));
            values = exchanged.Presets;
        }
        // A store may be empty, but an exchange file needs 1 to 10000 presets.
        if (values is null || values.Count > 10000 || (exchange && values.Count == 0))
            throw new InvalidDataException(UiText.T("预设文件须包含1～10000项。"));
        var presets = values.ToArray();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var preset in presets)
        {
            Validate(preset);
            // Names must be unique ignoring case across the whole file.
            if (!names.Add(preset.Name)) throw new InvalidDataException(UiText.T("预设文件含重复名称。"));
        }
        return presets;
    }
    private static void CheckDuplicateKeys(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in node.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException(UiText.T("预设JSON存在重复字段。"));
                CheckDuplicateKeys(property.Value);
            }
        }
        else if (node.ValueKind == JsonValueKind.Array)
            foreach (var item in node.EnumerateArray()) CheckDuplicateKeys(item);
    }

    public static void Validate(ConversionPreset preset)
    {
        // A name must have 1 to 128 characters, with no leading or trailing whitespace and no
        // control characters; " Report" fails because trimming changes it.
        if (preset is null || string.IsNullOrWhiteSpace(preset.Name) || preset.Name.Length > 128 || preset.Name != preset.Name.Trim() || preset.Name.Any(char.IsControl))
            throw new InvalidDataException(UiText.T("预设名称须为1～128字符，不能含首尾空白或控制字符。"));
        OperationCatalog.Get(preset.Operation);
        // Both ranges are inclusive.
        if (preset.ConsecutiveFailureLimit is < 0 or > 10000) throw new InvalidDataException(UiText.T("连续失败阈值须为0～10000。"));
        if (preset.TransientRetries is < 0 or > 3)
            throw new InvalidDataException(UiText.T("预设重试数须为0～3。"));

        // Exercise the complete task validation boundary against a non-destructive
        // reference: a temporary input file and default directories where missing.
        var fixture = JsonSerializer.SerializeToNode(preset, Options)!.AsObject();
        fixture.Remove("name");
        // The preset's useWorkerProcess value is moved to the useWorker key of the task fixture.
        fixture["useWorker"] = fixture["useWorkerProcess"]?.DeepClone();
        fixture.Remove("useWorkerProcess");
        // ??= fills the directory only when the key is missing or null.
        fixture["outputDirectory"] ??= ".";
        fixture["toolsDirectory"] ??= ".";
        // Only a path under the temp directory is built; no file is written here.
        fixture["inputFiles"] = new JsonArray(JsonValue.Create(Path.Combine(Path.GetTempPath(), "office3-preset-parameter-check.pdf")));
        var task = JsonSerializer.Deserialize<ConversionTaskSpec>(fixture.ToJsonString(), Options)!;
        ConversionRequestBoundaryValidator.Validate(task.ToRequest(outputDirectory: null));
    }

    public static string Export(
        IReadOnlyList<ConversionPreset> presets,
        string path,
        string? storePath = null)
    {
        // Full paths compare ignoring case, so a relative path that resolves to the store is
        // rejected too.
        if (string.Equals(Path.GetFullPath(path),
                          Path.GetFullPath(storePath ?? ConversionPresetStore.DefaultPath),
                          StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiText.T("交换导出不能覆盖当前预设存储文件。"));
        if (presets.Count is < 1 or > 10000) throw new InvalidDataException(UiText.T("请选择需要导出的预设。"));
        foreach (var preset in presets) Validate(preset);
        var json = JsonSerializer.Serialize(new PresetTransferDocument(1, presets), Options);
        // Keeps an export within the size that ReadBytes accepts on import.
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidDataException(UiText.T("预设导出超过10MiB。"));
        // Reading the JSON back with exchange rules rejects, before writing, anything Preview
        // would later refuse, such as duplicate names.
        ReadPresets(Encoding.UTF8.GetBytes(json), true);
        AtomicFile.WriteAllText(path, json);
        return Path.GetFullPath(path);
    }
    public static PresetImportPreview Preview(string sourcePath, string? storePath = null)
    {
        // The normalized paths are stored in the preview, so Apply rereads the same files.
        sourcePath = Path.GetFullPath(sourcePath);
        storePath = Path.GetFullPath(storePath ?? ConversionPresetStore.DefaultPath);
        if (string.Equals(sourcePath, storePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiText.T("交换文件不能使用当前预设存储路径。"));
        var incomingBytes = ReadBytes(sourcePath);
        // An absent store is recorded as the hash "Missing", which Apply compares the same way.
        var storeBytes = File.Exists(storePath) ? ReadBytes(storePath) : null;
        var existing = storeBytes is null ? Array.Empty<ConversionPreset>() : ReadPresets(storeBytes, false);
        var incoming = ReadPresets(incomingBytes, true);
        return new PresetImportPreview(sourcePath, storePath, Hash(incomingBytes),
            storeBytes is null ? "Missing" : Hash(storeBytes), incoming, existing);
    }
    public static string Apply(PresetImportPreview preview, IReadOnlyList<PresetImportDecision> decisions)
    {
        // Presets are parsed again from the bytes just hashed; preview.Incoming is used only to
        // check decision names.
        var incomingBytes = ReadBytes(preview.SourcePath);
        var storeBytes = File.Exists(preview.StorePath) ? ReadBytes(preview.StorePath) : null;
        if (Hash(incomingBytes) != preview.SourceHash || (storeBytes is null ? "Missing" : Hash(storeBytes)) != preview.StoreHash)
            throw new InvalidDataException(UiText.T("预设文件在预览后发生变化，请重新预览。"));
        var current = storeBytes is null ? Array.Empty<ConversionPreset>() : ReadPresets(storeBytes, false);
        var result = current.ToList();
        // ToDictionary throws when two decisions name the same preset ignoring case.
        var byImport = decisions.ToDictionary(d => d.ImportedName, StringComparer.OrdinalIgnoreCase);
        if (byImport.Keys.Any(name => !preview.Incoming.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException(UiText.T("冲突选择引用未知预设。"));
        // Result grows as the loop runs; renaming "A" to "B" makes a later incoming "B" with no
        // decision fail as a clash.
        foreach (var incoming in ReadPresets(incomingBytes, true))
        {
            var existingIndex = result.FindIndex(p => string.Equals(p.Name, incoming.Name, StringComparison.OrdinalIgnoreCase));
            if (!byImport.TryGetValue(incoming.Name, out var decision))
            {
                // An incoming preset with no decision is added only when no stored preset shares
                // its name.
                if (existingIndex >= 0) throw new InvalidDataException(UiText.T("同名预设必须明确选择保留、替换或改名。"));
                result.Add(incoming);
                continue;
            }
            // Rejects integer values cast to the enum that have no named member.
            if (!Enum.IsDefined(typeof(PresetConflictAction), decision.Action))
                throw new InvalidDataException(UiText.T("未知冲突处理方式。"));
            if (decision.Action == PresetConflictAction.KeepExisting)
            {
                // Keeping the existing preset leaves result unchanged, so the incoming one is
                // dropped.
                if (existingIndex < 0) throw new InvalidDataException(UiText.T("不存在可保留的同名预设。"));
            }
            else if (decision.Action == PresetConflictAction.ReplaceExisting)
            {
                if (existingIndex < 0) throw new InvalidDataException(UiText.T("不存在可替换的同名预设。"));
                result[existingIndex] = incoming;
            }
            else
            {
                // Renaming goes through a JSON round trip so every other field is carried over; a
                // null NewName fails Validate.
                var renamedNode = JsonSerializer.SerializeToNode(incoming, Options)!.AsObject();
                renamedNode["name"] = decision.NewName;
                var renamed = JsonSerializer.Deserialize<ConversionPreset>(renamedNode.ToJsonString(), Options)!;
                Validate(renamed);
                if (result.Any(p => string.Equals(p.Name, renamed.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException(UiText.T("新名称仍与已有预设冲突。"));
                result.Add(renamed);
            }
        }
        // The store sorts and writes atomically; the returned path is the store file.
        return ConversionPresetStore.Save(result, preview.StorePath);
    }
}
