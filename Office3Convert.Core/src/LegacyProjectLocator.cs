namespace Office3Convert.Core;

/// <summary>
/// Where the program looks for outside tools when none is given: the "Tools" folder beside the
/// program, or the one above it (the two places the build info probes).
/// </summary>
public static class LegacyProjectLocator
{
    public static string DefaultToolsDirectory
    {
        get
        {
            var beside = Path.Combine(AppContext.BaseDirectory, "Tools");
            var above = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Tools"));
            return !Directory.Exists(beside) && Directory.Exists(above) ? above : beside;
        }
    }
}
