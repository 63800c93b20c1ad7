using System;
using System.IO;

namespace Office3Convert.Core;

/// <summary>Finds the Worker (Office3Convert.LegacyBridge) that the build places beside the running program.</summary>
public static class LegacyBridgeLocator
{
    /// <summary>The Worker's full path, or null when it is not there.</summary>
    public static string? FindDefault()
    {
        // Off Windows the SDK's program host has no extension.
        var path = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "Office3Convert.LegacyBridge.exe" : "Office3Convert.LegacyBridge");
        return File.Exists(path) ? path : null;
    }
}
