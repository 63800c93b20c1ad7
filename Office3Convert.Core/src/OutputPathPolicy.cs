namespace Office3Convert.Core;

/// <summary>
/// What happens when an output path already exists. UniqueName is the default (the CLI's
/// --unique-name); the names are also the status strings the plan and the desktop show.
/// </summary>
public enum OutputPathPolicy
{
    /// <summary>Picks a free numbered name beside the existing one, e.g. "report_001.pdf".</summary>
    UniqueName,
    /// <summary>Replaces the existing output; the transaction backs it up until the commit succeeds.</summary>
    Overwrite,
    /// <summary>Leaves the existing output alone and skips the item.</summary>
    SkipExisting,
    /// <summary>Fails when the output already exists.</summary>
    Reject
}

/// <summary>What a workspace path preview found at a rebound path.</summary>
public enum WorkspacePathState
{
    AvailableFile,
    AvailableDirectory,
    Missing,
    RemoteNotChecked,
    UnsafeOrUnavailable
}
