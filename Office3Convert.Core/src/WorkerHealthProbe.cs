using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>
/// Starts the Worker in its health mode (--health-response) and returns the report it writes:
/// the Worker's process architecture, framework and the capabilities it detects itself.
/// </summary>
public sealed class WorkerHealthProbe
{
    /// <summary>
    /// Runs the Worker inside a fresh temporary directory, so the report path belongs to this probe
    /// only. The directory and the report in it are removed when the method returns.
    /// </summary>
    public async Task<JsonDocument> ProbeAsync(string workerPath, string toolsDirectory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var temp = SecureTemporaryDirectory.Create("worker-health");
        var healthPath = temp.GetPath("health.json");
        var info = new ProcessStartInfo(workerPath) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = temp.Path };
        // ArgumentList passes each value as a separate argument, so paths containing spaces need
        // no quoting.
        foreach (var argument in new[] { "--health-response", healthPath, "--tools", toolsDirectory })
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Worker did not start.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The 30-second limit is linked to the caller's token, so either one ends the wait.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            PlatformCompatibility.Kill(process);
            // The exit is awaited without a token after the kill, so the process has ended before
            // its handle and the temporary directory are disposed.
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            // Caller cancellation surfaces as cancellation. Only the internal limit becomes a
            // TimeoutException.
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException("Worker health check did not finish within 30 seconds.");
        }
        // Exit code 1 still writes the report, with the capability error in it.
        if (!File.Exists(healthPath))
            throw new InvalidOperationException("Worker health check failed with exit code " + process.ExitCode + " and wrote no report.");
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(File.ReadAllText(healthPath));
    }

    public async Task<WorkerHealthReport> ProbeTypedAsync(string? workerPath, string toolsDirectory, CancellationToken cancellationToken)
    {
        // A null worker path falls back to the default location. If none is found, nothing is
        // started.
        workerPath ??= LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException("Worker not found.");
        using var document = await ProbeAsync(workerPath, toolsDirectory, cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        // Missing or non-string properties become null instead of throwing, so a partial report
        // still yields a record. Succeeded is true only for a JSON true.
        string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return new WorkerHealthReport(
            root.TryGetProperty("capabilitiesCheckSucceeded", out var succeeded) && succeeded.ValueKind == JsonValueKind.True,
            root.TryGetProperty("capabilities", out var capabilities) && capabilities.ValueKind == JsonValueKind.Object
                ? capabilities.Deserialize<CapabilityReport>() : null,
            Text("capabilitiesError"),
            Text("processArchitecture"),
            Text("frameworkDescription"));
    }
}

public sealed record WorkerHealthReport(
    bool Succeeded,
    CapabilityReport? Capabilities,
    string? CapabilityError,
    string? ProcessArchitecture,
    string? FrameworkDescription);
