/*
 * Records that describe files found under a root folder and turn them into batch conversion
 * inputs. ToBatchInputs builds one batch of every file, written to the shared output root, when
 * the operation combines inputs; otherwise it builds one batch per file aimed at that file's own
 * output directory.
 */
using System.Collections.Generic;
using System.Linq;

namespace Office3Convert.Core;

public sealed record FolderInputOptions(
    string RootDirectory,
    bool Recursive = true,
    bool PreserveDirectoryStructure = true);

public sealed record FolderInputDiscoveryItem(
    string InputFile,
    string RelativePath,
    string RelativeDirectory,
    string OutputDirectory);

public sealed record FolderInputDiscoverySummary(
    string RootDirectory,
    bool Recursive,
    bool PreserveDirectoryStructure,
    int MatchedCount,
    IReadOnlyList<string> ExcludedDirectories);

public sealed record FolderInputDiscoveryResult(
    string OutputRoot,
    FolderInputDiscoverySummary Summary,
    IReadOnlyList<FolderInputDiscoveryItem> Items)
{
    /// <summary>
    /// A new array is built on each access, in Items order.
    /// </summary>
    public IReadOnlyList<string> InputFiles => Items.Select(item => item.InputFile).ToArray();

    public IReadOnlyList<BatchConversionInput> ToBatchInputs(ConversionOperation operation)
    {
        if (operation.CombinesInputs())
        {
            return new[]
            {
                new BatchConversionInput(
                    InputFiles,
                    OutputRoot,
                    Summary.RootDirectory,
                    Items.Select(item => item.RelativePath).ToArray(),
                    Summary)
            };
        }

        // Every per-file batch still carries the root directory, its relative path and the shared
        // summary.
        return Items.Select(item => new BatchConversionInput(
            new[] { item.InputFile },
            item.OutputDirectory,
            Summary.RootDirectory,
            new[] { item.RelativePath },
            Summary)).ToArray();
    }
}
