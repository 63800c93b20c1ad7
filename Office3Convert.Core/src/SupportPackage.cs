using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Office3Convert.Core;

/// <summary>
/// One entry of the preview, grouped by section name.
/// </summary>
public sealed record SupportPackagePreviewItem(string Section, string Name, string Detail);

/// <summary>The contents of a support package as they would be captured, with no file written.</summary>
public sealed class SupportPackagePreview
{
    internal SupportPackagePreview(string manifest, string logText, int logLines, int capabilityCount,
        DateTimeOffset capturedAt, IReadOnlyList<SupportPackagePreviewItem> items)
    {
        Manifest = manifest;
        LogText = logText;
        IncludedLogLines = logLines;
        CapabilityCount = capabilityCount;
        CapturedAt = capturedAt;
        // Copies the items into a read-only wrapper, so later changes to the caller's list do not
        // change the preview.
        Items = Array.AsReadOnly(items.ToArray());
    }

    internal string Manifest { get; }
    internal string LogText { get; }
    public int IncludedLogLines { get; }
    public int CapabilityCount { get; }
    public DateTimeOffset CapturedAt { get; }

    /// <summary>The manifest report as named items, so a caller can walk the bundle field by field.</summary>
    public IReadOnlyList<SupportPackagePreviewItem> Items { get; }

    /// <summary>
    /// Counts UTF-8 bytes of manifest plus log text, not characters; "é" is two bytes, so a
    /// one-character manifest "é" plus log "ab" gives 4. The two counts are int and are added as
    /// int before widening to long.
    /// </summary>
    public long UncompressedBytes => Encoding.UTF8.GetByteCount(Manifest) + Encoding.UTF8.GetByteCount(LogText);
}

/// <summary>A written support package: its path and size, with the number of log lines and capabilities it holds.</summary>
public sealed record SupportPackageResult(string PackagePath, long PackageBytes, int IncludedLogLines, int CapabilityCount);
