using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>Runs an outside program (tesseract.exe, p2s.exe, ptj.exe, office.exe, pwsh.exe) to its end.</summary>
public interface IToolRunner
{
    /// <summary>
    /// Cancelling the token ends the program and surfaces as <see cref="OperationCanceledException"/>.
    /// The optional variables are added to the program's inherited environment.
    /// </summary>
    Task<ToolProcessResult> RunAsync(string fileName, IEnumerable<string> arguments, string workingDirectory,
        CancellationToken cancellationToken, IReadOnlyDictionary<string, string?>? environment = null);
}

/// <summary>Exit code and both captured streams of one finished run; never null strings.</summary>
public sealed record ToolProcessResult(int ExitCode, string StandardOutput, string StandardError)
{
    public bool Succeeded => ExitCode == 0;
}

public sealed class ToolRunner : IToolRunner
{
    public async Task<ToolProcessResult> RunAsync(string fileName, IEnumerable<string> arguments, string workingDirectory,
        CancellationToken cancellationToken, IReadOnlyDictionary<string, string?>? environment = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // No shell: each argument reaches the program as one item, whatever spaces or quotes it holds.
        var info = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workingDirectory,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        if (environment is not null)
            foreach (var variable in environment) info.Environment[variable.Key] = variable.Value;
        using var process = new Process { StartInfo = info };
        if (!process.Start())
            throw new InvalidOperationException(Path.GetFileName(fileName) + " did not start.");
        // Standard input is closed at once, so a tool that asks a question ends instead of waiting.
        process.StandardInput.Close();
        // Both streams are read at the same time, so a tool that fills one pipe never blocks.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole tree is ended and awaited, so no child keeps writing into the scratch
            // folder the caller is about to delete.
            PlatformCompatibility.Kill(process);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        return new ToolProcessResult(process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
    }
}
