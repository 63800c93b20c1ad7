using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>
/// Runs one conversion request in a Worker process: the request file holds no passwords (they go
/// on standard input), progress is read from the Worker's journal while it runs, and the Worker is
/// killed, then awaited, on cancellation, on timeout and on every other way out, together with the
/// Office processes it recorded as started.
/// </summary>
public sealed class LegacyBridgeClient
{
    public Task<ConversionResult> ConvertAsync(ConversionRequest request, string workerPath, CancellationToken token)
        => ConvertAsync(request, workerPath, null, token);

    public async Task<ConversionResult> ConvertAsync(
        ConversionRequest request,
        string workerPath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(workerPath))
            throw new FileNotFoundException("Worker not found.", workerPath);
        using var temp = SecureTemporaryDirectory.Create("worker-bridge");
        var requestPath = temp.GetPath("request.json");
        var responsePath = temp.GetPath("response.json");
        var journalPath = temp.GetPath("progress.jsonl");
        var officeProcessPath = temp.GetPath("office-process.json");
        AtomicFile.WriteAllText(requestPath, BridgeJson.SerializeRequest(request));
        var info = new ProcessStartInfo(workerPath)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = temp.Path,
            RedirectStandardInput = true, RedirectStandardError = true
        };
        foreach (var argument in new[] { "--request", requestPath, "--response", responsePath, "--progress", journalPath,
                     "--office-process", officeProcessPath, "--secrets-stdin" })
            info.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = info };
        if (!process.Start())
            throw new InvalidOperationException("Worker did not start.");
        using var resources = ProcessJob.TryAttach(process);
        var standardError = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var journal = new WorkerProgressJournalReader(journalPath, progress as IProgress<ConversionProgress>);
        async Task StopAsync()
        {
            var killed = !process.HasExited;
            if (killed) PlatformCompatibility.Kill(process);
            // Waits without the caller's token so the Worker has fully exited before the
            // temporary directory is removed.
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            if (killed) KillRecordedOfficeProcesses(officeProcessPath);
        }
        try
        {
            try
            {
                await process.StandardInput.WriteAsync(BridgeJson.SerializeSecrets(request)).ConfigureAwait(false);
                // Closing standard input ends the Worker's read of the secrets.
                process.StandardInput.Close();
            }
            catch (IOException) { /* the Worker already ended; its response or exit code tells why */ }
            var clock = Stopwatch.StartNew();
            while (!process.HasExited)
            {
                journal.Poll();
                if (cancellationToken.IsCancellationRequested)
                {
                    await StopAsync().ConfigureAwait(false);
                    throw new OperationCanceledException(cancellationToken);
                }
                // WorkerTimeoutSeconds 0 means no limit.
                if (request.WorkerTimeoutSeconds > 0 && clock.Elapsed.TotalSeconds >= request.WorkerTimeoutSeconds)
                {
                    await StopAsync().ConfigureAwait(false);
                    throw new TimeoutException("Worker exceeded the configured timeout of " + request.WorkerTimeoutSeconds + " seconds.");
                }
                await Task.Delay(50).ConfigureAwait(false);
            }
            journal.Poll();
        }
        finally
        {
            await StopAsync().ConfigureAwait(false);
        }

        var secrets = ExternalToolLogHelper.GetRequestSecrets(request);
        if (!File.Exists(responsePath))
        {
            var detail = ExternalToolLogHelper.SplitLines(await standardError.ConfigureAwait(false)).FirstOrDefault();
            throw new InvalidOperationException("Worker failed with exit code " + process.ExitCode + " and wrote no response."
                + (detail is null ? "" : " " + ExternalToolLogHelper.RedactSecrets(detail, secrets)));
        }
        BridgeConversionResponse response;
        try { response = BridgeJson.DeserializeResponse(File.ReadAllText(responsePath)); }
        catch (JsonException exception) { throw new InvalidDataException("Worker wrote an unreadable response.", exception); }
        // The Worker's log lines reach the caller as the in-process engine's would.
        foreach (var line in response.LogLines) progress?.Report(line);
        if (response.Succeeded || response.ErrorMessage is null)
            return new ConversionResult(response.Succeeded, response.OutputFiles, response.LogLines,
                response.OutputValidationResults, response.OcrQualityMetrics, response.GifAnimations);
        // A sharing violation from which nothing was published stays retryable across the process boundary.
        if (response.RetrySafeSharingHResult is int hresult)
            throw new SafeTransientIOException(response.ErrorMessage, hresult);
        throw new WorkerConversionException(response.ErrorMessage, response.ErrorCategory ?? FailureCategoryClassifier.Unknown);
    }

    /// <summary>
    /// An Office COM server is no child of the Worker, so the ones in its ownership record are stopped
    /// here; an id whose name or start time no longer matches belongs to another process and is left alone.
    /// </summary>
    private static void KillRecordedOfficeProcesses(string path)
    {
        List<BatchResourceProcessIdentity>? owned;
        try { owned = JsonSerializer.Deserialize<List<BatchResourceProcessIdentity>>(File.ReadAllText(path)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return; }
        foreach (var record in owned ?? [])
        {
            try
            {
                using var office = Process.GetProcessById(record.ProcessId);
                // Start times read in two processes may differ slightly, so they match within a second.
                if (string.Equals(office.ProcessName, record.Name, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs((office.StartTime.ToUniversalTime() - record.StartedUtc).TotalSeconds) < 1)
                    office.Kill();
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
    }

    /// <summary>Reads the journal's complete lines added since the last poll.</summary>
    private sealed class WorkerProgressJournalReader(string path, IProgress<ConversionProgress>? progress)
    {
        private long _offset;

        public void Poll()
        {
            if (progress is null || !File.Exists(path)) return;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                stream.Seek(_offset, SeekOrigin.Begin);
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                var bytes = buffer.ToArray();
                int start = 0;
                for (int end; (end = Array.IndexOf(bytes, (byte)'\n', start)) >= 0; start = end + 1)
                {
                    // A half-written last line stays for the next poll; a damaged line is skipped.
                    try
                    {
                        var value = JsonSerializer.Deserialize<ConversionProgress>(Encoding.UTF8.GetString(bytes, start, end - start));
                        if (value is not null) progress.Report(value);
                    }
                    catch (JsonException) { }
                }
                _offset += start;
            }
            catch (IOException) { }
        }
    }
}

/// <summary>
/// The Worker's side of the progress journal: one JSON line per progress snapshot, flushed at once
/// so the host can read it while the conversion runs. A null path writes nothing.
/// </summary>
public sealed class WorkerProgressJournalWriter : IDisposable
{
    private readonly StreamWriter? _writer;

    public WorkerProgressJournalWriter(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete),
            new UTF8Encoding(false));
    }

    public void Report(ConversionProgress progress)
    {
        if (_writer is null) return;
        lock (_writer)
        {
            _writer.Write(JsonSerializer.Serialize(progress) + "\n");
            _writer.Flush();
        }
    }

    public void Dispose() => _writer?.Dispose();
}
