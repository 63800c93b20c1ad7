using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>How the desktop chose the files of a batch it starts.</summary>
internal enum BatchStartMode
{
    All,
    Selected,
    Searched,
    Retry,
    ReturnQueue,
    FixedQueue
}

/// <summary>
/// The desktop's record of how its last batch was started: the mode, the output folder, the
/// search used, and where that batch's queue state and checkpoint were written. It holds no
/// passwords.
/// </summary>
internal sealed class BatchStartSession
{
    public const string FileName = "batch-session.json";

    public string Path { get; init; } = string.Empty;
    public BatchStartMode Mode { get; set; }
    public string OutputDirectory { get; set; } = string.Empty;
    public DateTimeOffset UpdatedUtc { get; set; }
    public string? SearchKeyword { get; set; }
    public string? QueueSnapshotPath { get; set; }
    public string? QueueCheckpointPath { get; set; }

    /// <summary>
    /// Reads the session saved in the folder; without one (or with an unreadable one) a new
    /// session for this mode and output folder is returned.
    /// </summary>
    public static BatchStartSession Load(string directory, BatchStartMode mode, string outputDirectory)
    {
        var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, FileName));
        BatchStartSession? saved = null;
        try
        {
            if (File.Exists(path)) saved = JsonSerializer.Deserialize<BatchStartSession>(File.ReadAllText(path), DesktopTaskImport.JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        return new BatchStartSession
        {
            Path = path,
            Mode = saved?.Mode ?? mode,
            OutputDirectory = saved?.OutputDirectory ?? outputDirectory,
            UpdatedUtc = saved?.UpdatedUtc ?? DateTimeOffset.UtcNow,
            SearchKeyword = saved?.SearchKeyword,
            QueueSnapshotPath = saved?.QueueSnapshotPath,
            QueueCheckpointPath = saved?.QueueCheckpointPath
        };
    }

    public void Save()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(this, DesktopTaskImport.JsonOptions));
    }
}

/// <summary>Writes the files a batch was started with into its recovery folder.</summary>
internal static class BatchQueueStateStore
{
    /// <summary>
    /// The state is a queue snapshot without task settings: each file with its source root and
    /// its output subfolder; passwords are never written, only whether a file needs one.
    /// </summary>
    public static void Save(string path, IReadOnlyList<FileQueueItem> files) =>
        QueueSnapshotStore.Save(new QueueSnapshot(null, files.Select(ToSnapshotItem).ToArray()), path);

    public static QueueSnapshotItem ToSnapshotItem(FileQueueItem file) => new(
        file.Path, file.SourceRoot, file.RelativeInputPath, file.OutputRelativeDirectory,
        file.RequiresInputPassword || file.HasInputPassword);
}

/// <summary>Names of the files a batch keeps in its recovery folder.</summary>
internal static class BatchRunLock
{
    /// <summary>The queue state of the run that holds the folder.</summary>
    public const string FileName = "queue-state.json";
}

/// <summary>Batch states the desktop compares with or shows: BatchConversionResult.Status values, and Failed for a run that ended in an error.</summary>
internal static class BatchConversionStatus
{
    public const string Canceled = "Canceled";
    public const string Stopped = "Stopped";
    public const string Failed = "Failed";
}

internal static class QueueItemStatus
{
    public const string Failed = "Failed";
}

/// <summary>Maps batch outputs back onto queue rows for display.</summary>
internal static class QueueResultMapper
{
    /// <summary>One output shows as its path; several as the first path and the count.</summary>
    public static string FormatOutputSummary(IReadOnlyList<string> outputFiles) => outputFiles.Count switch
    {
        0 => string.Empty,
        1 => outputFiles[0],
        _ => outputFiles[0] + UiText.F($" 等 {outputFiles.Count} 个输出")
    };

    /// <summary>
    /// With one input every output is its own; with several, an output belongs to each input
    /// whose file name (without extension) begins the output's file name.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> MatchOutputsToInputs(ConversionRequest request, IReadOnlyList<string> outputFiles)
    {
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in request.InputFiles)
        {
            var stem = System.IO.Path.GetFileNameWithoutExtension(input);
            map[input] = request.InputFiles.Count == 1
                ? outputFiles.ToArray()
                : outputFiles.Where(output => System.IO.Path.GetFileName(output).StartsWith(stem, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
        return map;
    }
}

internal static class RetryStrategyResolver
{
    /// <summary>The category a succeeded row carries when its OCR found low-confidence pages.</summary>
    public const string LowOcrQuality = "LowOcrQuality";

    public static bool HasLowOcrQuality(string? category) => string.Equals(category, LowOcrQuality, StringComparison.Ordinal);
}

internal static class ExceptionText
{
    /// <summary>The innermost message, so wrapped task failures show what actually went wrong.</summary>
    public static string UserMessage(Exception exception) => exception.GetBaseException().Message;
}
