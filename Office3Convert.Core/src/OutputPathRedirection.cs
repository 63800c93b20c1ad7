namespace Office3Convert.Core;

/// <summary>
/// While a scope is active, paths under the output directory map into the staging directory, and
/// generated names map to the names the transaction preallocated, so handlers write as if to the
/// destination. Scopes nest and follow the async flow; Dispose restores the previous one.
/// </summary>
public static class OutputPathRedirection
{
    private sealed record State(string OutputDirectory, string StagingDirectory, IReadOnlyDictionary<string, string> Names);

    private static readonly AsyncLocal<State?> Current = new();

    public static IDisposable Begin(string outputDirectory, string stagingDirectory,
        IReadOnlyDictionary<string, string>? preallocatedNames = null)
    {
        var previous = Current.Value;
        Current.Value = new(Normalize(outputDirectory), Path.GetFullPath(stagingDirectory),
            preallocatedNames ?? new Dictionary<string, string>());
        return new Scope(previous);
    }

    /// <summary>The staged folder for <paramref name="directory"/>, or the folder itself outside a scope.</summary>
    public static string MapDirectory(string directory)
    {
        var state = Current.Value;
        if (state is null) return directory;
        var full = Normalize(directory);
        if (string.Equals(full, state.OutputDirectory, StringComparison.OrdinalIgnoreCase)) return state.StagingDirectory;
        // A folder already in staging (staging lies below the output) stays where it is.
        if ((full + Path.DirectorySeparatorChar).StartsWith(state.StagingDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return directory;
        // A subfolder of the output keeps its place below staging. A drive root already ends in
        // its separator, so none is appended to it.
        var outputPrefix = Path.EndsInDirectorySeparator(state.OutputDirectory)
            ? state.OutputDirectory : state.OutputDirectory + Path.DirectorySeparatorChar;
        return full.StartsWith(outputPrefix, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(state.StagingDirectory, full.Substring(outputPrefix.Length))
            : directory;
    }

    /// <summary>A generated name the transaction preallocated under another name, e.g. "a.html" to "a_001.html".</summary>
    public static string MapName(string name)
    {
        var state = Current.Value;
        return state is not null && state.Names.TryGetValue(name, out var mapped) ? mapped : name;
    }

    private static string Normalize(string path) => PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>Repeated Dispose does nothing, so a scope can be closed early and again by its using.</summary>
    private sealed class Scope(State? previous) : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            Current.Value = previous;
            _disposed = true;
        }
    }
}

/// <summary>One staged output handed to a transaction commit as a list of one.</summary>
public sealed class StagedArtifact<T>(T item) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));
    public int Count => 1;
    public IEnumerator<T> GetEnumerator() { yield return item; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
