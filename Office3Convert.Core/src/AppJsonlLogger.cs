using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Office3Convert.Core;

/// <summary>
/// The program's own event log: one JSON object per line in "&lt;source&gt;-yyyyMMdd[-NNN].jsonl"
/// under the logs folder. A file is continued until it reaches the size limit; files older than
/// the retention days, and beyond the file count, are deleted at start. Text longer than the
/// field limit is cut. Secrets of the current run are replaced by "&lt;redacted&gt;", longest first. Logging never
/// throws: a failed write sets <see cref="LastError"/> and raises <see cref="WriteFailed"/>.
/// </summary>
public sealed class AppJsonlLogger : IDisposable
{
    private static readonly AsyncLocal<RunScope?> CurrentRun = new();
    // Chinese text and "<redacted>" stay readable in the file.
    private static readonly JsonSerializerOptions LineFormat = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object _gate = new();
    private readonly string _directory;
    private readonly string _source;
    private readonly long _maximumFileBytes;
    private readonly int _maximumFieldLength;
    private bool _disposed;

    public AppJsonlLogger(string? directory, string source, long maximumFileBytes, int retentionDays, int maximumFiles, int maximumFieldLength)
    {
        _directory = Path.GetFullPath(directory ?? Office3ConvertPaths.LogsDirectory);
        _source = string.IsNullOrWhiteSpace(source) ? "app" : source;
        _maximumFileBytes = Math.Max(1024, maximumFileBytes);
        _maximumFieldLength = Math.Max(16, maximumFieldLength);
        CurrentLogPath = Path.Combine(_directory, $"{_source}-{DateTime.Now:yyyyMMdd}.jsonl");
        try
        {
            Directory.CreateDirectory(_directory);
            Prune(retentionDays, maximumFiles);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Fail(exception);
        }
    }

    /// <summary>Raised with the error message when a line could not be written.</summary>
    public event Action<string>? WriteFailed;

    public string? LastError { get; private set; }

    public string CurrentLogPath { get; private set; }

    /// <summary>
    /// Tags the events of this async flow with the run id and redacts the given secrets until
    /// disposed. Runs nest; an inner run also redacts the outer run's secrets.
    /// </summary>
    public IDisposable BeginRun(Guid runId, IEnumerable<string> secrets)
    {
        var previous = CurrentRun.Value;
        var all = (previous?.Secrets ?? []).Concat(secrets.Where(secret => !string.IsNullOrEmpty(secret)))
            .Distinct(StringComparer.Ordinal).OrderByDescending(secret => secret.Length).ToArray();
        CurrentRun.Value = new RunScope(runId, all);
        return new Restore(previous);
    }

    public void Info(string eventName, Dictionary<string, object?> fields) => WriteEvent(eventName, "Info", fields);

    public void Warning(string eventName, Dictionary<string, object?> fields) => WriteEvent(eventName, "Warning", fields);

    public void Error(string eventName, Dictionary<string, object?> fields) => WriteEvent(eventName, "Error", fields);

    /// <summary>A plain log line, kept as the message of a "log_line" event.</summary>
    public void WriteLogLine(string line) =>
        WriteEvent("log_line", "Info", new Dictionary<string, object?> { ["message"] = line });

    public void WriteEvent(string eventName, string level, Dictionary<string, object?> fields)
    {
        try
        {
            var run = CurrentRun.Value;
            var entry = new JsonObject
            {
                ["timestamp"] = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
                ["level"] = level,
                ["source"] = _source,
                ["event"] = eventName,
                ["processId"] = Environment.ProcessId,
                ["runId"] = run?.RunId.ToString("D"),
                ["data"] = Clean(JsonSerializer.SerializeToNode(fields), run?.Secrets ?? []),
            };
            Append(entry.ToJsonString(LineFormat) + "\n");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or JsonException or ArgumentException or InvalidOperationException)
        {
            Fail(exception);
        }
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
    }

    private void Append(string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line);
        lock (_gate)
        {
            if (_disposed) return;
            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, $"{_source}-{DateTime.Now:yyyyMMdd}.jsonl");
            // A full file is continued in the next numbered one, e.g. cli-20260101-001.jsonl.
            for (var number = 1; File.Exists(path) && new FileInfo(path).Length + bytes.Length > _maximumFileBytes; number++)
                path = Path.Combine(_directory, $"{_source}-{DateTime.Now:yyyyMMdd}-{number:000}.jsonl");
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                stream.Write(bytes, 0, bytes.Length);
            CurrentLogPath = path;
        }
    }

    private void Prune(int retentionDays, int maximumFiles)
    {
        var files = new DirectoryInfo(_directory).EnumerateFiles(_source + "-*.jsonl")
            .OrderByDescending(file => file.LastWriteTimeUtc).ToArray();
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, retentionDays));
        foreach (var file in files.Where((file, index) => index >= Math.Max(1, maximumFiles) || file.LastWriteTimeUtc < cutoff))
            file.Delete();
    }

    private JsonNode? Clean(JsonNode? node, IReadOnlyList<string> secrets)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var pair in obj.ToArray()) obj[pair.Key] = Clean(pair.Value?.DeepClone(), secrets);
                return obj;
            case JsonArray array:
                return new JsonArray(array.Select(item => Clean(item?.DeepClone(), secrets)).ToArray());
            case JsonValue value when value.TryGetValue(out string? text):
                foreach (var secret in secrets.OrderByDescending(secret => secret.Length)) text = text.Replace(secret, "<redacted>", StringComparison.Ordinal);
                return text.Length > _maximumFieldLength ? text.Substring(0, _maximumFieldLength) + "…" : text;
            default:
                return node;
        }
    }

    private void Fail(Exception exception)
    {
        LastError = exception.Message;
        try { WriteFailed?.Invoke(exception.Message); } catch { /* a failing listener must not break logging */ }
    }

    private sealed record RunScope(Guid RunId, IReadOnlyList<string> Secrets);

    private sealed class Restore(RunScope? previous) : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            CurrentRun.Value = previous;
            _disposed = true;
        }
    }
}
