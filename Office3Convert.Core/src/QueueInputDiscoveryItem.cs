namespace Office3Convert.Core;

/// <summary>
/// Both flags default to true, so a scan recurses and mirrors the folder layout unless told
/// otherwise.
/// </summary>
public sealed record QueueInputDiscoveryOptions(
    bool Recursive = true,
    bool PreserveDirectoryStructure = true);

/// <summary>
/// A discovered input and its relation to the selected scan root.
/// </summary>
public sealed record QueueInputDiscoveryItem(
    string InputFile,
    string? SourceRoot,
    string? RelativeInputPath,
    string? OutputRelativeDirectory);

/// <summary>
/// A limitation discovered during queue scanning.
/// </summary>
public sealed record QueueInputDiscoveryIssue(string Path, string Code, string Message);
