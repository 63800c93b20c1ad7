using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Office3Convert.Core;

/// <summary>
/// Decides whether the legacy ptj.exe raster fallback may run: every file it runs with must match
/// its pinned SHA-256, as office.exe does for the legacy DOC fallback.
/// </summary>
public static class LegacyPdfRasterSupport
{
    /// <summary>
    /// File name in the tools folder mapped to its certified SHA-256 (uppercase hex). The certified
    /// values are not part of this source, so nothing is listed and no tools folder passes.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CertifiedAssets { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Returns null when every certified asset is present and unchanged; otherwise the reason the fallback is disabled.</summary>
    public static string? CheckAssets(string toolsDirectory)
    {
        if (!File.Exists(Path.Combine(toolsDirectory, "ptj.exe")))
            return "Legacy PDF raster fallback requires the certified Tools/ptj.exe.";
        if (!CertifiedAssets.ContainsKey("ptj.exe"))
            return "No certified ptj.exe hash is available in this build; legacy PDF raster fallback is disabled.";
        try
        {
            foreach (var asset in CertifiedAssets)
            {
                string path = Path.Combine(toolsDirectory, asset.Key);
                if (!File.Exists(path)) return "Legacy PDF raster fallback is missing the certified " + asset.Key + ".";
                using var stream = File.OpenRead(path);
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), asset.Value, StringComparison.OrdinalIgnoreCase))
                    return asset.Key + " differs from the validated original; legacy PDF raster fallback is disabled.";
            }
        }
        catch (IOException) { return "The legacy PDF raster assets could not be read."; }
        catch (UnauthorizedAccessException) { return "The legacy PDF raster assets could not be read."; }
        return null;
    }

    public static LegacyPdfRasterStatus GetStatus(string toolsDirectory)
    {
        string? reason = CheckAssets(toolsDirectory);
        return new LegacyPdfRasterStatus(reason is null, reason);
    }
}

public sealed record LegacyPdfRasterStatus(bool IsAvailable, string? Reason);
