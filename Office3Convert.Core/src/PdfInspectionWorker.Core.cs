/*
 * Runs PDF inspection in a separate helper process and relays its results to the caller.
 * InspectAsync checks the file size, then writes a request JSON holding the path and options into
 * a temporary directory. It starts the helper with the request and response paths, sends the
 * password and search query over standard input, and closes that stream. While the helper runs,
 * the parent polls the response file every 50 ms, adopts each valid snapshot and reports it as
 * progress, and kills the helper on cancellation, time limit or working-set limit. RunCommand is
 * the helper side: it reads both inputs, runs PdfInspector.Inspect and rewrites the response file
 * as pages complete and at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>Runs untrusted PDF analysis in a disposable sandboxed helper process.</summary>
public static class PdfInspectionWorker
{
    /// <summary>
    /// Enums travel as names, and both the parent and the helper use these options, so request and
    /// response files round-trip between the two sides.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() }};

    private sealed record Request(string Path, PdfInspectionOptions Options);

    /// <summary>
    /// Carried only over the helper's standard input, never in the request file or the arguments.
    /// </summary>
    private sealed record Secret(string? Password, string? Query);

    /// <summary>Inspects a PDF in a sandboxed Worker subject to time and memory limits.</summary>
    public static async Task<PdfInspectionResult> InspectAsync(
        string path,
        string? password = null,
        PdfInspectionOptions? options = null,
        CancellationToken cancellationToken = default,
        IProgress<PdfInspectionResult>? progress = null,
        string? workerPath = null)
    {
        options ??= new();
        options.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        // Initial throws for a blank path or a missing file, so these fail before any process is
        // started; an oversized file returns without a helper.
        var snapshot = PdfInspector.Initial(path, options);
        if (snapshot.Bytes > options.MaxFileBytes)
            return snapshot with { StopReason = "FileSizeLimit" };
        workerPath ??= LegacyBridgeLocator.FindDefault();
        if (workerPath is null || !File.Exists(workerPath))
            throw new FileNotFoundException("PDF inspection Worker is unavailable.", workerPath);
        using var temp = SecureTemporaryDirectory.Create("pdf-inspection");
        var request = Path.Combine(temp.Path, "request.json");
        var response = Path.Combine(temp.Path, "response.json");
        // Validation secrets are never placed on the command line, where they might be visible through local process inspection.
        AtomicFile.WriteAllText(request, JsonSerializer.Serialize(new Request(snapshot.Path, options), Json));
        var info = new ProcessStartInfo(workerPath,
            PlatformCompatibility.JoinArguments(new[] { "--inspect-pdf-worker", request, response }))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, WorkingDirectory = temp.Path
        };
        var process = new Process { StartInfo = info };
        try
        {
            var clock = Stopwatch.StartNew();
            if (!process.Start())
                throw new InvalidOperationException("PDF inspection Worker did not start.");
            using var resources = ProcessJob.TryAttach(process);
            long responseStamp = -1;
            void Poll(bool force = false)
            {
                try
                {
                    var file = new FileInfo(response);
                    // A response is skipped while missing, larger than 4L*1024*1024 = 4,194,304
                    // bytes, or unchanged since the last adopted write, unless forced.
                    if (!file.Exists || file.Length > 4L * 1024 * 1024 || (!force && file.LastWriteTimeUtc.Ticks == responseStamp))
                        return;
                    var latest = JsonSerializer.Deserialize<PdfInspectionResult>(File.ReadAllText(response), Json);
                    // A snapshot for another path or with more pages than MaxPages is ignored and
                    // the previous one stays; read or JSON errors are swallowed so the next poll
                    // retries.
                    if (latest is not null && latest.Path == snapshot.Path && latest.Pages.Count <= options.MaxPages)
                    {
                        snapshot = latest;
                        responseStamp = file.LastWriteTimeUtc.Ticks;
                        progress?.Report(latest);
                    }
                }
                catch (Exception ex) when (ex is IOException or JsonException) { }
            }
            // Waits with CancellationToken.None so cleanup completes even after the caller
            // cancels; a second call on an exited process only waits.
            async Task KillAsync()
            {
                if (!process.HasExited)
                    PlatformCompatibility.Kill(process);
                await PlatformCompatibility.WaitForExitAsync(process, CancellationToken.None).ConfigureAwait(false);
            }
            try
            {
                var secretBytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                    new Secret(password, options.Mode == PdfInspectionMode.Search ? options.SearchQuery : null)));
                await process.StandardInput.BaseStream.WriteAsync(secretBytes, 0, secretBytes.Length).ConfigureAwait(false);
                // Wipes the encoded copy of the secrets once written.
                Array.Clear(secretBytes, 0, secretBytes.Length);
                // Closing standard input gives the helper end of stream, which ends its read loop;
                // without this the helper would wait indefinitely.
                process.StandardInput.Close();
                while (!process.HasExited)
                {
                    Poll();
                    // Refresh updates the cached process data, so WorkingSet64 and HasExited
                    // reflect the current state.
                    process.Refresh();
                    if (process.HasExited) break;
                    // Checked in order: cancellation first, then elapsed time, then memory, so a
                    // canceled call reports Canceled even if a limit is also exceeded.
                    var stop = cancellationToken.IsCancellationRequested ? "Canceled" :
                        clock.ElapsedMilliseconds >= options.TimeoutMilliseconds ? "TimeLimit" :
                        process.WorkingSet64 > options.MaxWorkingSetBytes ? "MemoryLimit" : null;
                    if (stop is not null)
                    {
                        await KillAsync().ConfigureAwait(false);
                        // Picks up any snapshot the helper wrote before it was killed.
                        Poll();
                        return snapshot with { Partial = true, StopReason = stop, ElapsedMilliseconds = clock.ElapsedMilliseconds };
                    }
                    await Task.Delay(50).ConfigureAwait(false);
                }
                // Forced so the final response is read even if its write time equals the one
                // already adopted.
                Poll(force: true);
                // A nonzero exit counts as failure only when no finished snapshot arrived; for
                // example exit 1 with the last snapshot "InProgress" becomes WorkerFailed, while a
                // snapshot stopped at "TextLimit" is kept.
                var failed = process.ExitCode != 0 && snapshot.StopReason is "NotStarted" or "InProgress";
                if (failed)
                    snapshot = snapshot with { Partial = true, StopReason = "WorkerFailed", ErrorMessage = "PDF inspection Worker failed." };
                return snapshot with { ElapsedMilliseconds = clock.ElapsedMilliseconds };
            }
            finally
            {
                await KillAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>Process entry point for an isolated inspection run.</summary>
    public static int RunCommand(string requestPath, string responsePath)
    {
        try
        {
            // A request file over 64 KiB (65,536 bytes) ends with exit code 64 before parsing.
            if (new FileInfo(requestPath).Length > 64 * 1024)
                return 64;
            var request = JsonSerializer.Deserialize<Request>(File.ReadAllText(requestPath), Json)
                ?? throw new InvalidDataException();
            // The secret is delayed until after the Job Object has been attached.
            var inputBuilder = new System.Text.StringBuilder();
            var buffer = new char[1024];
            // Reads standard input to end of stream in 1024-character chunks; more than 65,536
            // characters in total ends with exit code 64.
            for (int read; (read = Console.In.Read(buffer, 0, buffer.Length)) > 0;)
            {
                if (inputBuilder.Length + read > 64 * 1024) return 64;
                inputBuilder.Append(buffer, 0, read);
            }
            using var inputDocument = JsonDocument.Parse(inputBuilder.ToString());
            // Input may be a JSON object with password and query, or a bare JSON string taken as
            // the password alone; unparsable or empty input throws and exits with 1.
            var secret = inputDocument.RootElement.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<Secret>(inputBuilder.ToString(), Json)
                : new Secret(JsonSerializer.Deserialize<string>(inputBuilder.ToString()), null);
            var password = secret?.Password;
            // The query from standard input replaces whatever the request options held, and the
            // merged options are validated again.
            var options = request.Options with { SearchQuery = secret?.Query };
            options.Validate();
            var progress = new CallbackProgress(value =>
            {
                // Writes only when the inspected count is a multiple of ten, which includes the
                // zero-page report made right after opening.
                if (value.InspectedPageCount % 10 == 0)
                    AtomicFile.WriteAllText(responsePath, JsonSerializer.Serialize(value, Json));
            });
            var final = PdfInspector.Inspect(request.Path, password, options, progress: progress);
            // The final result overwrites any progress snapshot; any exception skips it and
            // returns exit code 1.
            AtomicFile.WriteAllText(responsePath, JsonSerializer.Serialize(final, Json));
            return 0;
        }
        catch { return 1; }
    }

    /// <summary>
    /// Adapts a lambda to IProgress; Report calls it directly on the inspecting thread.
    /// </summary>
    private sealed class CallbackProgress(Action<PdfInspectionResult> callback) : IProgress<PdfInspectionResult>
    {
        public void Report(PdfInspectionResult value) => callback(value);
    }
}
