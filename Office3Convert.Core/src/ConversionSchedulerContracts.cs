/*
 * Turns an ordered list of chosen files and folders into a deduplicated queue of conversion
 * inputs, plus one issue entry per path that could not be used, so one bad path does not stop the
 * rest. Single files are checked against the operation's file filter. Folders are passed to
 * FolderInputDiscovery, and each item it returns becomes a queue item carrying the scan root and
 * relative paths. One case-insensitive set of full paths, seeded with files already queued,
 * decides which items are kept and which only raise the duplicate count. SafeTransientIOException
 * is an IOException limited to two HResult values that callers can test for.
 */
namespace Office3Convert.Core;

/// <summary>
/// Items keep the order in which paths were given. DuplicateCount counts inputs dropped because the
/// same full path was already queued or was already found earlier in the same call.
/// </summary>
public sealed record QueueInputDiscoveryResult(
    IReadOnlyList<QueueInputDiscoveryItem> Items,
    IReadOnlyList<QueueInputDiscoveryIssue> Issues,
    int DuplicateCount);

public static class QueueInputDiscovery
{
    /// <summary>
    /// Cancellation is checked between steps and is never recorded as an issue:
    /// OperationCanceledException is not among the caught types, so it reaches the caller.
    /// </summary>
    public static QueueInputDiscoveryResult Discover(
        ConversionOperation operation,
        string outputDirectory,
        IEnumerable<string> orderedPaths,
        QueueInputDiscoveryOptions options,
        IEnumerable<string>? existingInputFiles = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (orderedPaths is null) throw new ArgumentNullException(nameof(orderedPaths));
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (string.IsNullOrWhiteSpace(outputDirectory)) throw new InvalidOperationException("An output directory is required.");
        // The output directory is normalized once, so each folder input is compared against it in
        // the same trailing-separator form.
        var normalizedOutput = NormalizeDirectory(outputDirectory); var filePredicate = OperationInputFilters.CreateFilePredicate(operation);
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Files already in the queue are stored as full paths, so adding the same file again, even
        // with different letter case, counts as a duplicate rather than a new item.
        foreach (var input in existingInputFiles ?? [])
        {
            cancellationToken.ThrowIfCancellationRequested();
            existing.Add(Path.GetFullPath(input));
        }
        var items = new List<QueueInputDiscoveryItem>(); var issues = new List<QueueInputDiscoveryIssue>(); var duplicateCount = 0;
        // The file branch and the folder branch both use this, so they dedupe against one set. The
        // first occurrence wins and later ones only increase duplicateCount.
        void Add(QueueInputDiscoveryItem item)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (existing.Add(item.InputFile)) items.Add(item);
            else duplicateCount++;
        }
        foreach (var sourcePath in orderedPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This try covers the whole step for one path, so an invalid path, an IO error or
            // denied access becomes one issue keyed by the path as given. ArgumentException and
            // NotSupportedException map to InvalidPath and the rest map to ReadFailed.
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath)) { issues.Add(new QueueInputDiscoveryIssue(sourcePath ?? string.Empty, "InvalidPath", "An input path is required.")); continue; }
                var path = Path.GetFullPath(sourcePath); FileAttributes attributes;
                // Only a missing file or directory becomes MissingPath here; other read errors
                // fall through to the outer catch as ReadFailed.
                try { attributes = File.GetAttributes(path); }
                catch (Exception scan_error) when (scan_error is FileNotFoundException or DirectoryNotFoundException) { issues.Add(new(path, "MissingPath", "The input file or directory was not found.")); continue; }
                // Reparse points are rejected before the directory test, so a linked folder is
                // never scanned through.
                if ((attributes & FileAttributes.ReparsePoint) != 0) { issues.Add(new(path, "ReparsePoint", "Reparse point inputs are excluded.")); continue; }
                if ((attributes & FileAttributes.Directory) == 0)
                {
                    if (!filePredicate(path)) { issues.Add(new(path, "UnsupportedExtension", "The file extension is not supported by the selected operation.")); continue; }
                    // A single file has no scan root or relative path, so it is queued with nulls
                    // and an empty relative directory.
                    Add(new(path, null, null, string.Empty)); continue;
                }
                var sourceFolder = NormalizeDirectory(path);
                // Example: with output C:\out, scanning C:\out\sub is rejected, while C:\output is
                // allowed because the child test needs a separator after the root.
                if (IsSameOrChild(sourceFolder, normalizedOutput)) { issues.Add(new(sourceFolder, "OutputDirectory", "Input folder scanning cannot include the output directory.")); continue; }
                FolderInputDiscoveryResult folder;
                // An InvalidOperationException from the folder scan is recorded as NoMatches with
                // its message, and the loop moves on to the next path.
                try { folder = FolderInputDiscovery.Discover(operation, normalizedOutput, new FolderInputOptions(sourceFolder, options.Recursive, options.PreserveDirectoryStructure), cancellationToken); }
                catch (InvalidOperationException error) { issues.Add(new(sourceFolder, "NoMatches", error.Message)); continue; }
                // The relative directory is kept only when structure is preserved; otherwise every
                // item from the folder is queued flat.
                foreach (var item in folder.Items) Add(new QueueInputDiscoveryItem(item.InputFile, folder.Summary.RootDirectory, item.RelativePath, options.PreserveDirectoryStructure ? item.RelativeDirectory : string.Empty));
                // Each directory the folder scan left out is reported as its own issue, alongside
                // the items it did return.
                foreach (var skipped in folder.Summary.ExcludedDirectories) { cancellationToken.ThrowIfCancellationRequested(); issues.Add(new(skipped, "ExcludedDirectory", "The output subtree or a reparse point directory was excluded.")); }
            }
            catch (Exception scan_error) when (scan_error is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException or System.Security.SecurityException) { issues.Add(new(sourcePath ?? string.Empty, scan_error is ArgumentException or NotSupportedException ? "InvalidPath" : "ReadFailed", scan_error.Message)); }
        }
        cancellationToken.ThrowIfCancellationRequested();
        return new QueueInputDiscoveryResult(items.ToArray(), issues.ToArray(), duplicateCount);
    }

    private static string NormalizeDirectory(string path) => PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Compares case-insensitively. A root that already ends in a separator, such as a drive root,
    /// is used as it is, so the prefix test never needs a doubled separator.
    /// </summary>
    private static bool IsSameOrChild(string candidate, string root)
        => string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The constructor accepts only two fixed HResult values and throws ArgumentOutOfRangeException for
/// any other, so every instance carries one of them.
/// </summary>
public sealed class SafeTransientIOException : IOException
{
    public SafeTransientIOException(string message, int errorHResult, Exception? inner = null) : base(message, inner)
    {
        if (errorHResult is not (unchecked((int)0x80070020) or unchecked((int)0x80070021))) throw new ArgumentOutOfRangeException(nameof(errorHResult));
        HResult = errorHResult;
    }
    /// <summary>
    /// Tests any IOException for those two HResult values, not only instances of this class.
    /// </summary>
    internal static bool IsSharingViolation(Exception error) => error is IOException && error.HResult is unchecked((int)0x80070020) or unchecked((int)0x80070021);
}
