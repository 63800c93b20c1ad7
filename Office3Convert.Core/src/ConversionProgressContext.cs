/*
 * Carries the progress sink for the current async flow, so conversion code can report page
 * progress without passing a reporter through every call. Begin installs a sink and returns a
 * scope that restores the previous one. Report builds a pages-unit update, drops it when invalid
 * and swallows any exception the sink throws.
 */
using System;
using System.Threading;

namespace Office3Convert.Core;

internal static class ConversionProgressContext
{
    private static readonly AsyncLocal<IProgress<ConversionProgress>?> Current = new();

    public static IDisposable Begin(IProgress<ConversionProgress> progress)
    {
        var previous = Current.Value;
        Current.Value = progress;
        return new Scope(previous);
    }

    public static void Report(string stage, int completed = 0, int? total = null, int? pageNumber = null)
    {
        var progress = new ConversionProgress(
            stage,
            completed,
            total,
            "pages",
            pageNumber);
        if (!ConversionProgressReporter.IsValid(progress))
        {
            return;
        }

        try
        {
            Current.Value?.Report(progress);
        }
        catch
        {
            // Progress reporting must never change conversion behavior.
        }
    }

    private sealed class Scope(IProgress<ConversionProgress>? previous) : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// A second Dispose is ignored, so the previous sink is restored at most once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Current.Value = previous;
            _disposed = true;
        }
    }
}
