using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>
/// Metadata filters for a watched folder. Empty name lists and null bounds do not filter; bounds
/// are inclusive.
/// </summary>
public sealed class WatchedFolderFilters
{
    public IReadOnlyList<string> IncludeNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExcludeNames { get; init; } = Array.Empty<string>();
    public long? MinimumBytes { get; init; }
    public long? MaximumBytes { get; init; }
    public DateTimeOffset? ModifiedNotBefore { get; init; }
    public DateTimeOffset? ModifiedNotAfter { get; init; }
}

public sealed record WatchedFolderFilterItem(
    string InputFile,
    string RelativePath,
    long Bytes,
    DateTimeOffset ModifiedAt,
    bool Matches,
    string Reason);

/// <summary>What the filters would take from the watched folder now; Partial means only the first rows are listed.</summary>
public sealed record WatchedFolderFilterPreview(
    int CandidateCount,
    bool Partial,
    IReadOnlyList<WatchedFolderFilterItem> Items,
    IReadOnlyList<QueueInputDiscoveryIssue> Issues);

/// <summary>
/// Matches file names against the include and exclude rules (* any characters, ? one character,
/// ignoring case; exclusion wins), then size and modification time.
/// </summary>
public sealed class WatchedFolderFilterPolicy
{
    private const int MaximumPreviewItems = 500;
    private readonly WatchedFolderFilters? _filters;
    private readonly Regex[] _include;
    private readonly Regex[] _exclude;

    private WatchedFolderFilterPolicy(WatchedFolderFilters? filters)
    {
        _filters = filters;
        _include = (filters?.IncludeNames ?? Array.Empty<string>()).Select(Pattern).ToArray();
        _exclude = (filters?.ExcludeNames ?? Array.Empty<string>()).Select(Pattern).ToArray();
    }

    public static void Validate(WatchedFolderFilters? filters)
    {
        if (filters is null) return;
        if (filters.IncludeNames is null || filters.ExcludeNames is null)
            throw new InvalidDataException(UiText.T("筛选规则列表不能为null。"));
        foreach (var rule in filters.IncludeNames.Concat(filters.ExcludeNames))
        {
            if (string.IsNullOrWhiteSpace(rule) || rule != rule.Trim() || rule.Any(char.IsControl)
                || rule.IndexOfAny(new[] { '\\', '/', ':' }) >= 0)
                throw new InvalidDataException(UiText.T("文件名规则不能为空、含首尾空白、控制字符或目录路径。"));
        }
        if (filters.MinimumBytes < 0 || filters.MaximumBytes < 0 || filters.MinimumBytes > filters.MaximumBytes)
            throw new InvalidDataException(UiText.T("文件大小范围须为非负且下界不大于上界。"));
        if (filters.ModifiedNotBefore > filters.ModifiedNotAfter)
            throw new InvalidDataException(UiText.T("修改时间下界不能晚于上界。"));
    }

    /// <summary>Blank text means no bound; otherwise an ISO time with an explicit offset or Z is required.</summary>
    public static DateTimeOffset? ParseTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            || parsed.Kind == DateTimeKind.Unspecified
            || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
            throw new ArgumentException(UiText.T("时间须为含时区的ISO格式，如2026-10-10T12:00:00+08:00。"));
        return result;
    }

    public static WatchedFolderFilterPolicy Create(WatchedFolderFilters? filters)
    {
        Validate(filters);
        return new WatchedFolderFilterPolicy(filters);
    }

    public bool Matches(string fileName, long bytes, DateTimeOffset modified, out string reason)
    {
        if (_exclude.Any(rule => rule.IsMatch(fileName))) reason = "排除规则命中";
        else if (_include.Length > 0 && !_include.Any(rule => rule.IsMatch(fileName))) reason = "未命中包含规则";
        else if (bytes < _filters?.MinimumBytes) reason = "小于最小字节数";
        else if (bytes > _filters?.MaximumBytes) reason = "大于最大字节数";
        else if (modified < _filters?.ModifiedNotBefore) reason = "早于修改时间下界";
        else if (modified > _filters?.ModifiedNotAfter) reason = "晚于修改时间上界";
        else { reason = "匹配"; return true; }
        return false;
    }

    /// <summary>Lists the operation's candidates in the input folder with each filter decision; nothing is converted.</summary>
    public static WatchedFolderFilterPreview Preview(WatchedFolderSpec spec, CancellationToken token = default)
    {
        var policy = Create(spec.Filters);
        var inputRoot = Path.GetFullPath(spec.InputDirectory);
        var operation = spec.Task.ToRequest(Array.Empty<string>(), spec.OutputDirectory).Operation;
        var discovery = QueueInputDiscovery.Discover(operation, spec.OutputDirectory, new[] { inputRoot },
            new QueueInputDiscoveryOptions(spec.Recursive, true), null, token);
        var items = new List<WatchedFolderFilterItem>();
        foreach (var candidate in discovery.Items.Take(MaximumPreviewItems))
        {
            token.ThrowIfCancellationRequested();
            var info = new FileInfo(candidate.InputFile);
            // A file removed since discovery is left out of the rows.
            if (!info.Exists) continue;
            var modified = new DateTimeOffset(info.LastWriteTimeUtc);
            var matches = policy.Matches(info.Name, info.Length, modified, out var reason);
            items.Add(new WatchedFolderFilterItem(info.FullName,
                candidate.RelativeInputPath ?? Path.GetRelativePath(inputRoot, info.FullName),
                info.Length, modified, matches, reason));
        }
        return new WatchedFolderFilterPreview(discovery.Items.Count, discovery.Items.Count > MaximumPreviewItems,
            items.AsReadOnly(), discovery.Issues);
    }

    private static Regex Pattern(string rule)
        => new("^" + Regex.Escape(rule).Replace(@"\*", ".*").Replace(@"\?", @"(?:[\uD800-\uDBFF][\uDC00-\uDFFF]|.)") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
}

/// <summary>A watched-folder notice tagged with the profile that raised it.</summary>
public sealed record WatchedFolderGroupNotice(Guid ProfileId, string Name, WatchedFolderNotice Notice);

/// <summary>A profile's state: Idle, Monitoring, Paused, Waiting, Converting, Stopping or Stopped, with its last error.</summary>
public sealed record WatchedFolderProfileState(Guid Id, string State, string? Error = null);
