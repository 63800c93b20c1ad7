/*
 * Writes an indented JSON health report about the process and OS architecture, the runtime, the
 * base directory, the tools directory and the result of capability detection. Detection runs
 * through reflection: it picks the first public CapabilityDetector method with a usable signature.
 * A failure during detection is recorded in the report instead of being raised. Exit codes are 2
 * when no report path is given, 1 when detection threw and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Office3Convert.Core;

internal static class WorkerHealthCommand
{
    public static Task<int> RunAsync(string[] args)
    {
        var outputPath = GetOption(args, "--health-response");
        // Without a path nothing is written and the command exits with 2.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            Console.Error.WriteLine("--health-response requires a path.");
            return Task.FromResult(2);
        }

        var toolsDirectory = GetOption(args, "--tools");
        if (string.IsNullOrWhiteSpace(toolsDirectory))
        {
            // A missing or blank --tools value falls back to the default tools directory.
            toolsDirectory = LegacyProjectLocator.DefaultToolsDirectory;
        }

        object? capabilities = null;
        string? capabilityError = null;
        try
        {
            capabilities = DetectCapabilities(toolsDirectory ?? LegacyProjectLocator.DefaultToolsDirectory);
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps the TargetInvocationException that reflection puts around
            // the detector's own exception, so the inner message is reported.
            capabilityError = exception.GetBaseException().Message;
        }

        // The anonymous object serializes with its property names as written. Capabilities is null
        // when detection failed.
        var report = new
        {
            accountability = 2,
            capabilitiesCheckSucceeded = capabilityError is null,
            processArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            osArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            frameworkDescription = RuntimeInformation.FrameworkDescription,
            appBaseDirectory = AppContext.BaseDirectory,
            toolsDirectory = Path.GetFullPath(toolsDirectory ?? LegacyProjectLocator.DefaultToolsDirectory),
            capabilities,
            capabilitiesError = capabilityError
        };
        var fullOutputPath = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullOutputPath)!);
        File.WriteAllText(fullOutputPath, JsonSerializer.Serialize(report, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
        // The report file is written in both cases. Only the exit code signals a detection
        // failure.
        return Task.FromResult(capabilityError is null ? 0 : 1);
    }

    /// <summary>
    /// Finds public methods whose names contain "Detect" in any case and orders them so names
    /// containing "All" come first, then by fewer parameters. For example, DetectAll(string)
    /// precedes Detect(), and Detect() precedes Detect(string). The first method with a supported
    /// signature is invoked and its result returned. If none fits, MissingMethodException is
    /// thrown.
    /// </summary>
    private static object? DetectCapabilities(string toolsDirectory)
    {
        var detectorType = typeof(CapabilityDetector);
        // The instance is created first through a parameterless constructor, even if the chosen
        // method turns out to be static.
        var detector = Activator.CreateInstance(detectorType)!;
        var candidates = detectorType.GetMethods(System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Static)
            .Where(method => method.Name.AsSpan().Contains("Detect".AsSpan(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(method => method.Name.AsSpan().Contains("All".AsSpan(), StringComparison.OrdinalIgnoreCase))
            .ThenBy(method => method.GetParameters().Length)
            .ToArray();

        foreach (var candidate in candidates)
        {
            object?[] arguments;
            var parameters = candidate.GetParameters();
            if (parameters.Length == 0)
            {
                arguments = [];
            }
            else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
            {
                arguments = [toolsDirectory];
            }
            else if (parameters.Length == 2 && parameters.All(parameter => parameter.ParameterType == typeof(string)))
            {
                arguments = [AppContext.BaseDirectory, toolsDirectory];
            }
            else
            {
                // Methods with any other signature are skipped.
                continue;
            }

            // Static methods are invoked with a null target.
            return candidate.Invoke(candidate.IsStatic ? null : detector, arguments);
        }

        throw new MissingMethodException(detectorType.FullName, "Detect*");
    }

    /// <summary>
    /// Same lookup rule as the request path: the first case-insensitive match wins, and a trailing
    /// flag yields null.
    /// </summary>
    private static string? GetOption(IReadOnlyList<string> args, string name)
    {
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }

        return null;
    }
}
