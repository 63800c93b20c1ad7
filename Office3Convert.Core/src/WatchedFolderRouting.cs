/*
 * Routes a file to the first profile of an ordered watched-folder group whose rules accept it. The
 * constructor resolves the group against the current directory and builds one predicate per
 * profile, kept in the same order as the profiles. Select tests those predicates in order and
 * returns the first hit, or null. Preview gathers candidate files from the inputs, then runs each
 * one through all of the same predicates to report how it would be routed.
 */
namespace Office3Convert.Core;

public sealed class WatchedFolderRouting
{
    private readonly WatchedFolderProfile[] _profiles;
    private readonly Func<string, long, DateTimeOffset, bool>[] _matches;
    public WatchedFolderRouting(WatchedFolderGroupSpec spec)
    {
        var group = WatchedFolderGroupStore.Resolve(spec, Directory.GetCurrentDirectory());
        // Select depends on first-match order, so a group not set to ordered routing is rejected
        // outright.
        if (!group.OrderedRouting) throw new InvalidDataException(UiText.T("请先明确选择有序规则分流模式。"));
        _profiles = group.Profiles.ToArray();
        // _matches[i] always belongs to _profiles[i], and each predicate holds its own filter and
        // operation check.
        _matches = _profiles.Select(profile =>
        {
            var filter = WatchedFolderFilterPolicy.Create(profile.Spec.Filters);
            // The request has an empty input list and is built only to learn which operation the
            // profile runs.
            var request = profile.Spec.Task.ToRequest([], profile.Spec.OutputDirectory);
            var accepts = Office3Convert.Core.OperationInputFilters.CreateFilePredicate(request.Operation);
            return new Func<string, long, DateTimeOffset, bool>((path, bytes, modified) =>
            {
                var fullPath = Path.GetFullPath(path);
                // The trailing separator stops a sibling from matching as a prefix: root "C:\in\"
                // does not match "C:\input\a.docx".
                var root = profile.Spec.InputDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
                // Without recursion, the file's parent directory must equal InputDirectory itself,
                // ignoring case.
                if (!profile.Spec.Recursive && !string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), profile.Spec.InputDirectory, StringComparison.OrdinalIgnoreCase)) return false;
                // The filter's out value is discarded, so only its yes or no answer counts.
                return accepts(path) && filter.Matches(Path.GetFileName(path), bytes, modified, out _);
            });
        }).ToArray();
    }
    public WatchedFolderProfile? Select(string path, long bytes, DateTimeOffset modified)
    {
        path = Path.GetFullPath(path);
        for (var i = 0; i < _profiles.Length; i++) if (_matches[i](path, bytes, modified)) return _profiles[i];
        return null;
    }
    public static WatchedFolderRoutingPreview Preview(WatchedFolderGroupSpec spec, CancellationToken token = default)
    {
        var routing = new WatchedFolderRouting(spec);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Profiles whose operations share the same sorted search patterns are grouped, and only
        // the first profile of each group is scanned.
        foreach (var profile in routing._profiles
                     .GroupBy(p => string.Join("|", Office3Convert.Core.OperationInputFilters.GetFolderSearchPatterns(p.Spec.Task.ToRequest([], p.Spec.OutputDirectory).Operation).OrderBy(s => s, StringComparer.Ordinal)))
                     .Select(group => group.First()))
        {
            token.ThrowIfCancellationRequested();
            var request = profile.Spec.Task.ToRequest([], profile.Spec.OutputDirectory);
            // Subfolders are searched if any profile in the group is recursive.
            var options = new QueueInputDiscoveryOptions(routing._profiles.Any(p => p.Spec.Recursive), true);
            foreach (var item in QueueInputDiscovery.Discover(request.Operation, profile.Spec.OutputDirectory, new[] { profile.Spec.InputDirectory }, options, null, token).Items)
            {
                token.ThrowIfCancellationRequested();
                paths.Add(item.InputFile);
                // The set removes duplicate paths that several scans find, and more than 10000
                // distinct candidates aborts the preview.
                if (paths.Count > 10000) throw new InvalidDataException(UiText.T("分流预览最多10000个候选，请缩小输入目录。"));
            }
        }
        var items = new List<WatchedFolderRoutingPreviewItem>();
        var matched = 0;
        foreach (var path in paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            var info = new FileInfo(path);
            // A file that is gone since discovery still counts in the total but gets no item.
            if (!info.Exists) continue;
            // Every profile is tested, not just the first, so each item reports how many rules
            // matched.
            var matches = Enumerable.Range(0, routing._profiles.Length).Where(index => routing._matches[index](path, info.Length, new(info.LastWriteTimeUtc))).ToArray();
            var selected = matches.Length == 0 ? null : routing._profiles[matches[0]];
            if (selected != null) matched++;
            // Only 500 items are listed, but matched keeps counting past that limit.
            if (items.Count >= 500) continue;
            // The output folder mirrors the subfolder: a file at C:\in\a\b.docx with input C:\in
            // goes to OutputDirectory\a, and a file in C:\in itself gets "." and goes straight to
            // OutputDirectory.
            var relative = selected == null ? null : PlatformCompatibility.GetRelativePath(selected.Spec.InputDirectory, Path.GetDirectoryName(path));
            items.Add(new WatchedFolderRoutingPreviewItem(path, matches.Length, selected == null ? null : matches[0] + 1, selected?.Name, selected?.Spec.Task.Operation,
                selected == null ? null : relative == "." ? selected.Spec.OutputDirectory : Path.Combine(selected.Spec.OutputDirectory, relative!)));
        }
        return new(paths.Count, matched, items.AsReadOnly());
    }
}
