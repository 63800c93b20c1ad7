/*
 * Gives generated output names a user template inside a per-conversion scope. Begin stores the
 * request, its output root and an optional staging directory in an AsyncLocal slot, so awaited
 * work that flows from the caller sees them. Map then renames only names placed directly in those
 * directories, and remembers each result so repeated calls agree. Disposing the scope from Begin
 * restores the state that was there before, so nested scopes should be disposed innermost first.
 */
namespace Office3Convert.Core;

internal static class OutputNamingContext
{
    sealed class State
    {
        /// <summary>
        /// Names maps a kind-prefixed generated name to its final name; the comparer makes
        /// "F:Report.pdf" and "F:report.pdf" one entry.
        /// </summary>
        public State(ConversionRequest request, string root, string staging)
        { Request = request; Root = root; Staging = staging; Names = new(StringComparer.OrdinalIgnoreCase); }
        public ConversionRequest Request { get; }
        public string Root { get; }
        public string? Staging { get; }
        public Dictionary<string, string> Names { get; }
        /// <summary>
        /// Counts names formatted in this scope and feeds the template's index token; it is a field
        /// so it can be incremented in place.
        /// </summary>
        public int Ordinal;
    }

    sealed class Scope(State? previous) : IDisposable
    {
        bool _disposed;
        public void Dispose()
        {
            // Dispose runs at most once, so a second call cannot overwrite a newer scope's state.
            if (_disposed) return;
            Current.Value = previous;
            _disposed = true;
        }
    }

    static readonly AsyncLocal<State?> Current = new();

    public static IDisposable Begin(ConversionRequest request, string? staging = null)
    {
        var previous = Current.Value;
        // Both paths are normalized once here so Map can compare them with plain string equality.
        Current.Value = new(request, Normalize(request.OutputDirectory),
            staging is null ? null : Normalize(staging));
        return new Scope(previous);
    }

    public static string Map(string directory, string name, bool folder)
    {
        var state = Current.Value;
        if (state is null || string.IsNullOrWhiteSpace(state.Request.OutputNamingTemplate)) return name;
        var normalized = Normalize(directory);
        // Names bound for any other directory, including subfolders of the root, keep their
        // generated form.
        if (normalized != state.Root && normalized != state.Staging) return name;
        // Names is shared by every caller in the scope, so lookup, numbering and insertion happen
        // under one lock.
        lock (state.Names)
        {
            // The prefix keeps a folder and a file with the same generated name as separate
            // entries.
            var key = (folder ? "D:" : "F:") + name;
            if (state.Names.TryGetValue(key, out var existing)) return existing;
            // A name that is already a final result of this scope is returned as is rather than
            // formatted a second time.
            if (state.Names.Values.Contains(name, StringComparer.OrdinalIgnoreCase)) return name;
            var formatted = OutputPathRedirection.MapName(OutputNamingPolicy.Format(
                state.Request, name, folder, ++state.Ordinal));
            existing = formatted;
            // Distinct generated names must not share one final name; a clash is numbered as
            // UniqueName numbers, e.g. "report_001.pdf".
            for (var n = 1; state.Names.Values.Contains(existing, StringComparer.OrdinalIgnoreCase); n++)
                existing = folder ? $"{formatted}_{n:000}"
                    : $"{Path.GetFileNameWithoutExtension(formatted)}_{n:000}{Path.GetExtension(formatted)}";
            state.Names.Add(key, existing);
            return existing;
        }
    }

    /// <summary>
    /// Upper-casing the full path makes the directory match ignore case, e.g. "c:\Out\" and
    /// "C:\out" both become "C:\OUT".
    /// </summary>
    static string Normalize(string path) =>
        PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(path)).ToUpperInvariant();
}
