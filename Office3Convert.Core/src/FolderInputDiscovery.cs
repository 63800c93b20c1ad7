/*
 * Builds the list of input files for a folder conversion and decides where each file's output
 * goes. After the paths are checked, the input folder is walked with an explicit stack,
 * recursively only when asked. Files whose extension fits the operation are kept. Reparse points
 * are dropped, and so are subfolders that are the output directory or lie inside it. The kept
 * files are de-duplicated and sorted by relative path. Each file then gets either its mirrored
 * subfolder under the output root or the output root itself. The result carries the rows and a
 * summary that lists the skipped folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public static class FolderInputDiscovery
{
    public static FolderInputDiscoveryResult Discover(ConversionOperation operation, string outputDirectory, FolderInputOptions options, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before any file system access, and again at each stage below.
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(options.RootDirectory))
        {
            throw new InvalidOperationException("An input folder is required.");
        }

        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new InvalidOperationException("An output directory is required.");
        }

        // Both paths are made absolute and lose any trailing separator, so "C:\in\" and "C:\in"
        // compare equal in the checks that follow.
        var root = NormalizeDirectory(options.RootDirectory);
        var outputRoot = NormalizeDirectory(outputDirectory);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("Input folder was not found: " + root);
        }

        if (IsReparsePoint(root))
        {
            throw new IOException("Input folder cannot be a reparse point: " + root);
        }

        // This rejects only exact equality, ignoring case. An output folder nested inside the
        // input is instead skipped during the walk.
        if (string.Equals(root, outputRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("The output directory cannot be the same as the input folder.");
        }

        var predicate = OperationInputFilters.CreateFilePredicate(operation);
        var skipped = new List<string>();
        var candidates = new List<string>();
        // The explicit stack keeps deep folder trees off the call stack. The final order comes
        // from the sort after the walk, not from the walk itself.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directoryPath = stack.Pop();
            FileInfo[] files;
            DirectoryInfo[] directories;
            // A failure to list any one folder ends the whole discovery, with the original error
            // kept as the inner exception.
            try
            {
                var info = new DirectoryInfo(directoryPath);
                files = info.GetFiles();
                // When the walk is not recursive, no subfolders are listed, so the loop runs once,
                // for the root only.
                directories = options.Recursive ? info.GetDirectories() : Array.Empty<DirectoryInfo>();
            }
            catch (Exception error) when (error is UnauthorizedAccessException or IOException)
            {
                throw new IOException("Could not enumerate input folder: " + directoryPath, error);
            }

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // File reparse points are left out silently and are not added to the skipped list.
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0 || !predicate(file.FullName))
                {
                    continue;
                }

                candidates.Add(file.FullName);
            }

            // Subfolders are pushed in descending order so that they pop in ascending order. For
            // example, "a", "b" and "c" are pushed as c, b, a, and "a" is visited first.
            foreach (var directory in directories.OrderByDescending(item => item.FullName, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A folder that is the output root or lies under it is skipped, so files written
                // there are not read back as inputs. Skipped folders are not descended into, and
                // they are reported in the summary.
                if (IsSameOrChild(directory.FullName, outputRoot) || (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    skipped.Add(directory.FullName);
                    continue;
                }

                stack.Push(directory.FullName);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Duplicates are removed ignoring case. Rows are then sorted by relative path ignoring
        // case, with an ordinal comparison as the second key.
        var selected = candidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => (FullPath: Path.GetFullPath(path), RelativePath: PlatformCompatibility.GetRelativePath(root, path)))
            .OrderBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.RelativePath, StringComparer.Ordinal)
            .ToArray();
        cancellationToken.ThrowIfCancellationRequested();
        // An empty result is an error rather than an empty list.
        if (selected.Length == 0)
        {
            throw new InvalidOperationException("No matching input files were found in folder: " + root);
        }

        // Select is lazy, so validation failures and cancellation inside it surface at the ToArray
        // call.
        var rows = selected.Select(item =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            ValidateRelativePath(item.RelativePath);
            // For "sub\x.docx" under an output root of "D:\out", the directory is "sub", and with
            // structure preserved the output is "D:\out\sub". A file directly in the root has an
            // empty directory and maps to the output root.
            var directory = Path.GetDirectoryName(item.RelativePath) ?? string.Empty;
            var mappedOutput = options.PreserveDirectoryStructure && !string.IsNullOrWhiteSpace(directory)
                ? Path.GetFullPath(Path.Combine(outputRoot, directory))
                : outputRoot;
            // This checks again that the combined path did not leave the output root.
            EnsureContained(outputRoot, mappedOutput);
            return new FolderInputDiscoveryItem(item.FullPath, item.RelativePath, directory, mappedOutput);
        }).ToArray();
        cancellationToken.ThrowIfCancellationRequested();
        return new FolderInputDiscoveryResult(outputRoot, new FolderInputDiscoverySummary(
            root,
            options.Recursive,
            options.PreserveDirectoryStructure,
            rows.Length,
            skipped.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray()), rows);
    }

    private static bool IsReparsePoint(string path)
    {
        // File.GetAttributes works on directories as well, which is how the root folder is
        // checked.
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    private static string NormalizeDirectory(string path)
    {
        // GetFullPath makes the path absolute and resolves any "." and ".." segments.
        return PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    private static bool IsSameOrChild(string candidate, string possibleParent)
    {
        var normalizedCandidate = NormalizeDirectory(candidate);
        var normalizedParent = NormalizeDirectory(possibleParent);
        // The parent gets a trailing separator before the prefix test, so "D:\out2" does not count
        // as inside "D:\out", while "D:\out\sub" does.
        return string.Equals(normalizedCandidate, normalizedParent, StringComparison.OrdinalIgnoreCase)
            || normalizedCandidate.StartsWith(normalizedParent.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? normalizedParent : normalizedParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static void ValidateRelativePath(string relativePath)
    {
        // A path is rejected if it is empty, rooted, exactly "..", or starts with ".." followed by
        // either separator. A name such as "..notes" still passes.
        if (string.IsNullOrWhiteSpace(relativePath)
            || Path.IsPathRooted(relativePath)
            || relativePath.Equals("..", StringComparison.Ordinal)
            || relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new IOException("Input path escapes the selected input folder: " + relativePath);
        }
    }

    private static void EnsureContained(string root, string candidate)
    {
        // The candidate goes first and the root second, matching IsSameOrChild's order of
        // arguments.
        if (!IsSameOrChild(candidate, root))
        {
            throw new IOException("Mapped output directory escapes the output root: " + candidate);
        }
    }

}
