/*
 * Captures a watched-folder filter preview as a report record and writes it as indented JSON
 * without running the folder action. Capture validates the spec, takes a separate copy of its
 * filters, resolves both directories to full paths and counts matched and excluded items. Export
 * then checks the target path and writes through AtomicFile. The routing preview records at the
 * end are data carriers that these methods do not use.
 */
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>
/// Redactable preview evidence exported without invoking the filesystem action.
/// </summary>
public sealed record WatchedFolderPreviewReport(int SchemaVersion, DateTimeOffset ExportedAt, string InputDirectory,
    string OutputDirectory, ConversionOperation Operation, bool Recursive, WatchedFolderFilters? Filters,
    int CandidateCount, bool Partial, int DisplayedMatchedCount, int DisplayedExcludedCount,
    IReadOnlyList<WatchedFolderFilterItem> Items, IReadOnlyList<QueueInputDiscoveryIssue> Issues);

public static class WatchedFolderPreviewReportWriter
{
    /// <summary>
    /// Starts from DesktopTaskImport.JsonOptions and only adds indentation, so reports use the same
    /// naming and converters as task imports.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(DesktopTaskImport.JsonOptions)
    {
        WriteIndented = true,
    };

    public static WatchedFolderPreviewReport Capture(WatchedFolderSpec spec, WatchedFolderFilterPreview preview)
    {
        WatchedFolderRunner.Validate(spec);
        // The serialize-then-deserialize round trip builds a new filters object, so later edits to
        // spec.Filters do not change a captured report.
        WatchedFolderFilters? filters = spec.Filters is null
            ? null
            : JsonSerializer.Deserialize<WatchedFolderFilters>(
                JsonSerializer.Serialize(spec.Filters, Options), Options);
        // The operation comes from building a request with an empty file list. The two counts
        // split Items on Matches, so matched plus excluded always equals Items.Count.
        return new WatchedFolderPreviewReport(1, DateTimeOffset.UtcNow, Path.GetFullPath(spec.InputDirectory),
            Path.GetFullPath(spec.OutputDirectory), spec.Task.ToRequest([], spec.OutputDirectory).Operation,
            spec.Recursive, filters, preview.CandidateCount, preview.Partial,
            preview.Items.Count(item => item.Matches), preview.Items.Count(item => !item.Matches),
            [.. preview.Items], [.. preview.Issues]);
    }

    /// <summary>Writes atomically after rejecting source/output-tree overwrites and action-path escape.</summary>
    public static string Export(WatchedFolderPreviewReport report, string path)
    {
        path = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(UiText.T("预览报告导出为JSON文件。"));
        // With input C:\in and output C:\in\out, C:\in\out\r.json passes but C:\in\r.json fails. A
        // path equal to any previewed input file, or a name starting with ".office3-", also fails.
        if ((Contains(path, report.InputDirectory) && !Contains(path, report.OutputDirectory))
            || report.Items.Any(item => string.Equals(Path.GetFullPath(item.InputFile), path,
                StringComparison.OrdinalIgnoreCase))
            || Path.GetFileName(path).StartsWith(".office3-", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(UiText.T(
                "报告不能覆盖来源、写入活动输入目录或替换Office3运行文件；请选择输入目录之外或已排除的输出子树。"));
        }
        // Walks from the file itself up to the drive root. Missing entries are skipped, so a file
        // or folder not yet created passes.
        for (string? directory = path; directory is not null; directory = Path.GetDirectoryName(directory))
        {
            try
            {
                if ((File.GetAttributes(directory) & System.IO.FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException(UiText.T("报告路径不能经过重解析文件或目录，请选择普通目录。"));
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        // ExportedAt is stamped again at export time, replacing the capture time.
        string json = JsonSerializer.Serialize(report with { ExportedAt = DateTimeOffset.UtcNow }, Options);
        AtomicFile.WriteAllText(path, json);
        return path;
    }

    private static bool Contains(string path, string root)
    {
        // Trailing separators are trimmed and one separator is added back. The root itself
        // therefore does not count as inside, and C:\input2 is not treated as under C:\in.
        string normalizedRoot = Path.GetFullPath(root).TrimEnd('\\', '/');
        return path.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Stable per-item routing evidence. Missing diagnostics are explicit null fields.</summary>
public sealed record WatchedFolderRoutingPreviewItem(string InputFile, int MatchCount, int? RuleNumber,
    string? RuleName, string? Operation, string? OutputDirectory);

/// <summary>Audited exact preview evidence, independent of stale UI summary counters.</summary>
public sealed record WatchedFolderRoutingPreview(int CandidateCount, int MatchedCount,
    IReadOnlyList<WatchedFolderRoutingPreviewItem> Items);
