/*
 * Runs one conversion as a separate worker process: it reads a JSON request file, optionally
 * merges secrets from standard input, checks permission, runs the conversion engine and writes a
 * JSON response file. Two other modes are checked first: PDF inspection, when there are exactly
 * three arguments with the flag first, and the health report. On success the exit code follows the
 * engine's result. Any exception still produces a failure response holding the classified error,
 * an optional error report path and the log lines gathered so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Office3Convert.Core;

internal static class Program
{
    /// <summary>
    /// Calls the handler inline on whichever thread reports. Unlike Progress&lt;T&gt;, it captures
    /// no synchronization context.
    /// </summary>
    private sealed class SynchronousProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;

        public SynchronousProgress(Action<T> handler)
        {
            _handler = handler;
        }

        public void Report(T value)
        {
            _handler(value);
        }
    }

    private static async Task<int> Main(string[] args)
    {
        // Runs before anything is written, so error output and secrets read from standard input
        // use UTF-8 without a byte order mark.
        TryConfigureUtf8Console();
        UiText.Configure(
            requested: null,
            preferencePath: null);
        // The inspection mode is tested before the process is marked as a worker or any other
        // option is parsed.
        if (args.Length == 3 && args[0] == "--inspect-pdf-worker")
        {
            return PdfInspectionWorker.RunCommand(args[1], args[2]);
        }

        // Receives null when the option is absent.
        WorkerProcessContext.MarkCurrentProcessAsWorker(GetOption(args, "--office-process"));
        if (args.Contains("--health-response", StringComparer.OrdinalIgnoreCase))
        {
            return await WorkerHealthCommand.RunAsync(args).ConfigureAwait(false);
        }

        var requestPath = GetOption(args, "--request");
        var responsePath = GetOption(args, "--response");
        // Declared outside the try block so the catch can pass it to the error report. It stays
        // null if reading or deserializing fails, and then no report is written.
        ConversionRequest? request = null;
        var logs = new List<string>();
        // Checked before the try block, so a missing path exits with 64 and writes no response
        // file.
        if (string.IsNullOrWhiteSpace(requestPath) || string.IsNullOrWhiteSpace(responsePath))
        {
            Console.Error.WriteLine("Usage: Office3Convert.LegacyBridge --request request.json --response response.json");
            return 64;
        }

        try
        {
            var requestJson = File.ReadAllText(requestPath);
            request = BridgeJson.DeserializeRequest(requestJson);
            if (args.Contains("--secrets-stdin", StringComparer.OrdinalIgnoreCase))
            {
                // Secrets are merged after deserialization and before the permission check, so the
                // check sees the completed request.
                request = BridgeJson.ApplySecrets(request, Console.In.ReadToEnd());
            }
            ProductPermissionService.DemandCurrent(request);
            var engine = new ConversionEngine();
            // The using disposes the journal writer whenever the try block exits, including on an
            // exception. The progress path may be null.
            using var workerProgressWriter = new WorkerProgressJournalWriter(GetOption(args, "--progress"));
            // Each log line goes to the local list and the journal writer gets the progress
            // reports, so the catch path still has the lines logged before the failure.
            var reporter = new ConversionProgressReporter(
                line => logs.Add(line),
                workerProgressWriter.Report);
            var result = await engine.ConvertAsync(
                request,
                reporter).ConfigureAwait(false);

            var response = new BridgeConversionResponse
            {
                Succeeded = result.Succeeded,
                OutputFiles = result.OutputFiles.ToList(),
                LogLines = result.LogLines.ToList(),
                OutputValidationResults = result.OutputValidationResults.ToList(),
                OcrQualityMetrics = result.OcrQualityMetrics.ToList(),
                GifAnimations = result.GifAnimations.ToList()
            };
            // The path is known to be non-blank from the check above, so the fallback only
            // satisfies nullable analysis.
            await WriteResponseAsync(responsePath ?? string.Empty, response).ConfigureAwait(false);
            // An engine-reported failure still writes a full response but exits with 1.
            return result.Succeeded ? 0 : 1;
        }
        catch (Exception exception)
        {
            logs.Add($"[{DateTime.Now:HH:mm:ss}] Bridge error: {exception.Message}");
            // No error report is written for an existing output file.
            var reportPath = exception is OutputAlreadyExistsException
                ? null
                : TryWriteErrorReport(request, exception, logs);
            if (reportPath is not null)
            {
                logs.Add($"[{DateTime.Now:HH:mm:ss}] Error report: {reportPath}");
            }
            var response = new BridgeConversionResponse
            {
                Succeeded = false,
                ErrorMessage = exception.Message,
                ErrorCategory = FailureCategoryClassifier.ClassifyException(exception),
                ErrorReportPath = reportPath,
                RetrySafeSharingHResult = exception is SafeTransientIOException ? exception.HResult : null,
                LogLines = logs
            };
            await WriteResponseAsync(responsePath ?? string.Empty, response).ConfigureAwait(false);
            // The full exception, including its stack trace, goes to standard error after the
            // response file is written.
            Console.Error.WriteLine(exception);
            return 1;
        }
    }

    private static void TryConfigureUtf8Console()
    {
        try
        {
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            Console.InputEncoding = utf8;
            Console.OutputEncoding = utf8;
        }
        catch
        {
            // Hosts that do not expose a console keep their default encoding.
        }
    }

    /// <summary>
    /// The loop stops before the last argument, so a flag given last with no value yields null. The
    /// first match wins and names compare case-insensitively. Example: ["--request", "a.json",
    /// "--response"] gives null for --response.
    /// </summary>
    private static string? GetOption(string[] args, string name)
    {
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }
        return null;
    }

    /// <summary>
    /// The write is synchronous and wrapped in a completed task. A bare file name has an empty
    /// directory part, so no directory is created and the file lands in the working directory. An
    /// existing file is overwritten.
    /// </summary>
    private static Task WriteResponseAsync(string responsePath, BridgeConversionResponse response)
    {
        var directory = Path.GetDirectoryName(responsePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(responsePath, BridgeJson.SerializeResponse(response));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when there is no request or when the writer throws. The report is placed in the
    /// request's output directory.
    /// </summary>
    private static string? TryWriteErrorReport(
        ConversionRequest? request,
        Exception exception,
        IEnumerable<string> logLines)
    {
        if (request is null)
        {
            return null;
        }

        try
        {
            return ErrorReportWriter.Write(
                request.OutputDirectory,
                request,
                exception,
                logLines);
        }
        catch
        {
            return null;
        }
    }
}
