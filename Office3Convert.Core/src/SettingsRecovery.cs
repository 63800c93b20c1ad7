/*
 * Reads settings files under a 1 MiB cap, normalizes them to schema version 1, removes secret-like
 * keys and checks numeric ranges and enum values. Preview records SHA-256 hashes of the source and
 * destination bytes together with the normalized JSON. Apply must follow it: under a named
 * per-path mutex it rejects the preview if either hash has changed, then calls Replace. Replace
 * writes through a temp file and keeps the replaced file as a timestamped backup. List finds those
 * backups beside the settings file and marks each as restorable or not by running it through
 * Normalize.
 */
using Office3Convert.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>Validated settings migration, backup listing and atomic restore with a backup of the replaced file.</summary>
public static class SettingsRecovery
{
    public const int CurrentVersion = 1;
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private const int MaxBytes = 1_048_576;
    public static SettingsRestorePreview Preview(string sourcePath, string? destinationPath = null)
    {
        var source = Path.GetFullPath(sourcePath);
        var destination = Path.GetFullPath(destinationPath ?? Office3ConvertSettingsStore.DefaultPath);
        var sourceBytes = Read(source) ?? throw new FileNotFoundException(UiText.T("未找到选定的设置文件。"), source);
        var normalized = Normalize(sourceBytes, out var version, out var removed);
        var currentBytes = Read(destination);
        // JSON and data errors in the current file are ignored, so a damaged file can still be
        // replaced; other exceptions from the version check propagate.
        if (currentBytes is not null) { try { DemandVersion(currentBytes); } catch (Exception error) when (error is JsonException or InvalidDataException) { } }
        // A missing destination hashes to null, and Apply compares against that null.
        return new(source, destination, Hash(sourceBytes), Hash(currentBytes), version, removed, normalized.ToJsonString(Json));
    }
    public static string? Apply(SettingsRestorePreview preview, CancellationToken token = default)
    {
        // The mutex is held across the hash check and the replace, and is released when the lease
        // is disposed.
        using var exclusive = Lock(preview.DestinationPath);
        token.ThrowIfCancellationRequested();
        // If the destination was absent at preview and is still absent, both hashes are null and
        // the check passes.
        if (Hash(Read(preview.SourcePath)) != preview.SourceHash || Hash(Read(preview.DestinationPath)) != preview.DestinationHash) throw new IOException(UiText.T("预览后源配置或当前设置已变化，请重新预览。"));
        // UpdatedJson goes through Normalize again, so a value that fails the checks throws before
        // anything is written.
        Normalize(Encoding.UTF8.GetBytes(preview.UpdatedJson), out _, out _);
        token.ThrowIfCancellationRequested();
        // Returns the backup path, or null when no settings file existed to back up.
        return Replace(preview.DestinationPath, preview.UpdatedJson, ".before-restore-");
    }
    /// <summary>List bounded backup files beside the settings file; damaged, unknown-version, and oversized entries are never selectable.</summary>
    public static IReadOnlyList<SettingsBackupEntry> List(string? settingsPath = null)
    {
        var current = Path.GetFullPath(settingsPath ?? Office3ConvertSettingsStore.DefaultPath);
        var directory = Path.GetDirectoryName(current)!; if (!Directory.Exists(directory)) return [];
        var prefix = Path.GetFileName(current);
        var result = new List<SettingsBackupEntry>();
        // Names must match one of four backup prefixes. The first 1000 matches in enumeration
        // order are taken, and the 100 most recently written are kept, newest first.
        foreach (var file in Directory.EnumerateFiles(directory, prefix + ".*.json").Where(file => Path.GetFileName(file).StartsWith(prefix + ".valid-", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).StartsWith(prefix + ".before-restore-", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).StartsWith(prefix + ".before-workspace-", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).StartsWith(prefix + ".before-migration-", StringComparison.OrdinalIgnoreCase)).Take(1000).Select(file => new FileInfo(file)).OrderByDescending(file => file.LastWriteTimeUtc).Take(100))
        {
            // The reported version is the file's own schema version, which is 0 when it has no
            // SchemaVersion key.
            try { Normalize(Read(file.FullName)!, out var version, out _); result.Add(new(file.FullName, file.LastWriteTimeUtc, true, version, "可预览/恢复")); }
            catch (UnsupportedSettingsVersionException) { result.Add(new(file.FullName, file.LastWriteTimeUtc, false, null, "未知版本，拒绝恢复")); }
            catch (Exception error) when (error is IOException or JsonException or InvalidDataException or ArgumentException or InvalidOperationException or UnauthorizedAccessException) { result.Add(new(file.FullName, file.LastWriteTimeUtc, false, null, "损坏、超限或无法读取，保留原文件")); }
        }
        return result;
    }
    internal static JsonObject Normalize(byte[] bytes, out int version, out int removed)
    {
        if (bytes.Length > MaxBytes) throw new InvalidDataException(UiText.T("设置文件超出1MiB读取限额。"));
        var node = JsonNode.Parse(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')) as JsonObject ?? throw new InvalidDataException(UiText.T("设置必须是JSON对象。"));
        // Duplicate keys are rejected before the version is read, so two case-variant
        // SchemaVersion keys cannot conflict.
        ValidateKeys(node); version = Version(node); removed = 0; StripSecrets(node, ref removed);
        // Every case variant is removed first, so "schemaversion" and "SchemaVersion" cannot both
        // remain.
        foreach (var key in node.Select(pair => pair.Key).Where(key => key.Equals("SchemaVersion", StringComparison.OrdinalIgnoreCase)).ToArray()) node.Remove(key);
        node["SchemaVersion"] = 1;
        // Deserialization uses the already stripped and re-versioned node.
        var settings = JsonSerializer.Deserialize<Office3ConvertSettings>(node.ToJsonString(), Json) ?? throw new InvalidDataException(UiText.T("设置为空。"));
        // Bounds are inclusive. For example, PdfRotationDegrees of 180 passes, while 45 fails the
        // multiple-of-90 test.
        if (settings.ConsecutiveFailureLimit is < 0 or > 10_000
            || settings.TransientRetries is < 0 or > 3 || settings.JpegQuality is < 0 or > 100
            || settings.PdfImageDpi is < 36 or > 1_200 || settings.MaxConcurrency is < 1 or > 16
            || settings.WorkerTimeoutSeconds is < 0 or > 86_400
            || settings.ShutdownGracePeriodSeconds is < 5 or > 300 || settings.PreviewCacheMegabytes is < 8 or > 256
            || settings.PdfRotationDegrees is < 0 or > 270 || settings.PdfRotationDegrees % 90 != 0
            || double.IsNaN(settings.ImagePdfMarginMillimeters) || double.IsInfinity(settings.ImagePdfMarginMillimeters) || settings.ImagePdfMarginMillimeters < 0 || settings.OcrMinimumMeanConfidence is < 0 or > 1)
            throw new InvalidDataException(UiText.T("设置的数值超出产品允许范围。"));
        // This catches numbers that fall outside an enum, such as 99 in an enum-typed property,
        // which deserialization accepts.
        foreach (var property in typeof(Office3ConvertSettings).GetProperties().Where(property => property.PropertyType.IsEnum)) { if (!Enum.IsDefined(property.PropertyType, property.GetValue(settings)!)) throw new InvalidDataException(UiText.T("设置包含未知枚举值。")); }
        return node;
    }
    internal static void DemandVersion(byte[] bytes) => Version(JsonNode.Parse(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')) as JsonObject ?? throw new JsonException(UiText.T("设置必须是JSON对象。")));
    private static int Version(JsonObject node)
    {
        // A missing key leaves result at 0.
        var pair = node.FirstOrDefault(pair => pair.Key.Equals("SchemaVersion", StringComparison.OrdinalIgnoreCase)); int result = 0;
        if (pair.Key is not null && (pair.Value is not JsonValue value || !value.TryGetValue(out result))) throw new JsonException(UiText.T("版本必须是整数。"));
        // The unsigned cast turns negatives into large values, so only 0 and 1 pass; -1 and 2 are
        // both rejected.
        if ((uint)result > 1) throw new UnsupportedSettingsVersionException(result);
        return result;
    }
    private static void ValidateKeys(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in obj)
            {
                // The comparison ignores case, so "Theme" and "theme" in one object count as
                // duplicates. Nested objects and arrays are checked recursively.
                if (!seen.Add(pair.Key)) throw new InvalidDataException(UiText.T("设置包含重复字段。"));
                ValidateKeys(pair.Value);
            }
        }
        else if (node is JsonArray array) foreach (var child in array) ValidateKeys(child);
    }
    private static void StripSecrets(JsonNode? node, ref int removed)
    {
        if (node is JsonObject obj)
            foreach (var pair in obj.ToArray())
            {
                // Non-alphanumerics are dropped before matching, so "API_Key" becomes "apikey" and
                // "accessToken" contains "token".
                var key = new string(pair.Key.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                // A matched key is removed with its whole value, and it adds one to removed
                // however much it held.
                if (key.Contains("password") || key.Contains("token") || key.Contains("secret") || key.Contains("credential") || key.Contains("apikey") || key == "authorization" || key == "registrationcode" || key == "licensecode") { obj.Remove(pair.Key); removed++; }
                else StripSecrets(pair.Value, ref removed);
            }
        else if (node is JsonArray array) foreach (var child in array) StripSecrets(child, ref removed);
    }
    /// <summary>Read a finite file through one shared-read handle, proving the bound to the exact opened length.</summary>
    internal static byte[]? Read(string path)
    {
        if (!File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before copying, and the copied buffer is checked again afterwards
        // in case the file grew during the read.
        if (stream.Length > MaxBytes) throw new InvalidDataException(UiText.T("设置文件超出1MiB读取限额。"));
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        if (buffer.Length > MaxBytes) throw new InvalidDataException(UiText.T("设置超限。"));
        return buffer.ToArray();
    }
    /// <summary>
    /// Null input gives null. Otherwise the result is the Base64 SHA-256 digest, so equal bytes
    /// give equal strings.
    /// </summary>
    internal static string? Hash(byte[]? bytes) { if (bytes is null) return null; using var sha = SHA256.Create(); return Convert.ToBase64String(sha.ComputeHash(bytes)); }
    internal static IDisposable Lock(string path)
    {
        // The full path is uppercased before hashing, so paths that differ only in case share one
        // mutex. In the Base64 name, '/' and '+' are replaced with '_' and '-'.
        var mutex = new Mutex(false, "Local\\Office3Settings-" + Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))!.Replace('/', '_').Replace('+', '-'));
        // Waits up to 2 seconds. An abandoned mutex still grants ownership, so it is treated as
        // acquired. The mutex is disposed on any failure.
        try { try { if (!mutex.WaitOne(TimeSpan.FromSeconds(2))) throw new IOException(UiText.T("设置写入正在进行，请稍后重试。")); } catch (AbandonedMutexException) { } return new Lease(mutex); }
        catch { mutex.Dispose(); throw; }
    }
    /// <summary>
    /// ReleaseMutex requires the thread that acquired the mutex, so the lease must be disposed on
    /// that thread.
    /// </summary>
    private sealed class Lease(Mutex mutex) : IDisposable { public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); } }
    internal static string? Replace(string path, string json, string suffix)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!; Directory.CreateDirectory(directory);
        // The temp file sits in the target directory, so the later move or replace stays on the
        // same volume.
        var temp = Path.Combine(directory, ".settings-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            AtomicFile.WriteAllText(temp, json, null);
            // The written temp file is read back and validated before it can take the place of
            // path.
            Normalize(Read(temp)!, out _, out _);
            if (!File.Exists(path)) { File.Move(temp, path); return null; }
            // The name is the path, then the suffix, a 17-digit UTC timestamp, "-", a 32-hex GUID
            // and ".json", which matches the pattern List searches for.
            var backup = path + suffix + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".json";
            File.Replace(temp, path, backup);
            return backup;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
