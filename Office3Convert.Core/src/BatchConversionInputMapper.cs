/*
 * Turns a conversion request into ordered groups of input files, each with an output directory,
 * and keeps every group's directory inside the request's output root. Resolve either builds the
 * groups itself or takes groups from the caller, and then passes them through Validate.
 * RemapOutputRoot moves resolved groups from one root to another and keeps their relative layout.
 * ResolveReportedOutputRoot recovers a single root from the directories listed in a report. All
 * containment checks go through NormalizeDirectory and IsContained, so paths are compared as full
 * paths, without a trailing separator and ignoring case.
 */
namespace Office3Convert.Core;

public static class BatchConversionInputMapper
{
    public static IReadOnlyList<BatchConversionInput> Resolve(
        ConversionRequest request,
        IReadOnlyList<BatchConversionInput>? inputs = null
    )
    {
        // ToArray copies the caller's list, so later changes to that list do not alter the
        // returned groups.
        var resolved = inputs is null ? CreateFlatInputs(request) : inputs.ToArray();
        // Validation also covers the groups built here, so a request with no input files still
        // throws.
        Validate(request, resolved);
        return resolved;
    }

    public static IReadOnlyList<BatchConversionInput> RemapOutputRoot(
        IReadOnlyList<BatchConversionInput> inputs,
        string sourceOutputRoot,
        string targetOutputRoot
    )
    {
        if (string.IsNullOrWhiteSpace(sourceOutputRoot))
        {
            throw new InvalidOperationException("The source output root is required for output remapping.");
        }

        if (string.IsNullOrWhiteSpace(targetOutputRoot))
        {
            throw new InvalidOperationException("The target output root is required for output remapping.");
        }

        var sourceRoot = NormalizeDirectory(sourceOutputRoot);
        var targetRoot = NormalizeDirectory(targetOutputRoot);
        return inputs.Select(input =>
        {
            // Each reported directory must already lie under the source root, or there would be no
            // relative path to carry over.
            var sourceDirectory = NormalizeDirectory(input.OutputDirectory);
            EnsureContained(sourceRoot, sourceDirectory, "Reported output directory");
            var relativeDirectory = PlatformCompatibility.GetRelativePath(sourceRoot, sourceDirectory);
            // Example: source C:\out, directory C:\out\a\b, target D:\new gives relative a\b and
            // D:\new\a\b. When the directory is the root itself, the relative path is ".", and the
            // target root is used as is.
            var targetDirectory = relativeDirectory == "."
                ? targetRoot
                : Path.GetFullPath(Path.Combine(targetRoot, relativeDirectory));
            EnsureContained(targetRoot, targetDirectory, "Remapped output directory");
            // Only OutputDirectory changes; the input files and other members of the group carry
            // over unchanged.
            return input with { OutputDirectory = targetDirectory };
        }).ToArray();
    }

    /// <summary>
    /// Prefers the report's own directory when every listed directory lies inside it; otherwise it
    /// climbs from the first distinct directory until one ancestor contains them all. Example: a
    /// report in C:\r with outputs C:\a\x and C:\a\y climbs from C:\a\x to C:\a. With no usable
    /// directories, it returns the report directory unnormalized, or an empty string when that
    /// directory is null.
    /// </summary>
    public static string ResolveReportedOutputRoot(string reportPath, IEnumerable<string> outputDirectories)
    {
        var reportDirectory = Path.GetDirectoryName(Path.GetFullPath(reportPath)) ?? string.Empty;
        var normalized = outputDirectories
            .Where(directory => !string.IsNullOrWhiteSpace(directory))
            .Select(NormalizeDirectory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalized.Length == 0)
        {
            return reportDirectory;
        }

        var normalizedReportDirectory = NormalizeDirectory(reportDirectory);
        if (normalized.All(directory => IsContained(normalizedReportDirectory, directory)))
        {
            return normalizedReportDirectory;
        }

        var commonRoot = normalized[0];
        while (normalized.Any(directory => !IsContained(commonRoot, directory)))
        {
            // GetDirectoryName returns null once a filesystem root is passed, so directories on
            // different drives end in this exception.
            commonRoot = Path.GetDirectoryName(commonRoot)
                         ?? throw new InvalidDataException("Reported output directories do not share a common root.");
        }

        return commonRoot;
    }

    private static IReadOnlyList<BatchConversionInput> CreateFlatInputs(ConversionRequest request)
    {
        // One group holds every file in request order, which is the shape Validate demands for
        // combining operations.
        if (request.Operation.CombinesInputs())
        {
            return
            [
                new BatchConversionInput(request.InputFiles.ToArray(), request.OutputDirectory)
            ];
        }

        return request.InputFiles.Select(input => new BatchConversionInput(
            [input],
            request.OutputDirectory
        )).ToArray();
    }

    private static void Validate(ConversionRequest request, IReadOnlyList<BatchConversionInput> inputs)
    {
        if (inputs.Count == 0)
        {
            throw new InvalidOperationException("At least one batch input is required.");
        }

        // Together with the next check, this fixes the group shape: exactly one group for
        // combining operations, and one file per group otherwise.
        if (request.Operation.CombinesInputs() && inputs.Count != 1)
        {
            throw new InvalidOperationException("An operation that combines inputs requires exactly one ordered batch input group.");
        }

        if (!request.Operation.CombinesInputs() && inputs.Any(input => input.InputFiles.Count != 1))
        {
            throw new InvalidOperationException("Independent operations require one file per batch input group.");
        }

        // This is reached only by a combining operation whose single group has no files.
        if (inputs.Any(input => input.InputFiles.Count == 0))
        {
            throw new InvalidOperationException("Batch input groups cannot be empty.");
        }

        var mappedInputs = inputs.SelectMany(input => input.InputFiles).ToArray();
        // Files are compared in sequence and ignoring case, so paths that differ only in letter
        // case still match.
        if (!mappedInputs.SequenceEqual(request.InputFiles, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Batch input mappings must match the request inputs in the same order.");
        }

        var normalizedRoot = NormalizeDirectory(request.OutputDirectory);
        foreach (var input in inputs)
        {
            if (string.IsNullOrWhiteSpace(input.OutputDirectory))
            {
                throw new InvalidOperationException("Every batch input requires an output directory.");
            }

            // A group may write to the request's output root itself or to any directory below it.
            EnsureContained(normalizedRoot, NormalizeDirectory(input.OutputDirectory), "Batch output directory");

            // RelativeInputPaths is optional, but when present it needs exactly one entry per
            // input file.
            if (input.RelativeInputPaths is not null && input.RelativeInputPaths.Count != input.InputFiles.Count)
            {
                throw new InvalidOperationException("Relative input paths must align with the mapped input files.");
            }
        }
    }

    /// <summary>
    /// Trimming the separator makes C:\out\ and C:\out compare equal in IsContained.
    /// </summary>
    private static string NormalizeDirectory(string path) =>
        PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static void EnsureContained(string root, string candidate, string description)
    {
        if (!IsContained(root, candidate))
        {
            throw new IOException($"{description} escapes the requested output root: {candidate}");
        }
    }

    /// <summary>
    /// The separator is appended before StartsWith so that C:\out2 is not taken as inside C:\out,
    /// unless the root already ends in one, as a drive root does.
    /// </summary>
    private static bool IsContained(string root, string candidate) =>
        string.Equals(root, candidate, StringComparison.OrdinalIgnoreCase)
        || candidate.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
}
