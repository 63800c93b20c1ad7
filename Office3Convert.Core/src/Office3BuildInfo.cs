/*
 * Reads build metadata from a build-info.json beside the application or in its parent directory,
 * and otherwise rebuilds a minimal record from the entry assembly. Load takes the first candidate
 * file that exists and deserializes. After loading, it overrides the base directory and entry
 * assembly with live runtime values. FormatText renders every field as one labelled line, with
 * empty strings shown as "(not recorded)".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>Build metadata.</summary>
public sealed record Office3BuildInfo
{
    /// <summary>
    /// These initial values stand in for any field the JSON omits.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string Version { get; init; } = "dev";
    public string BuildTime { get; init; } = "";
    public string GitCommit { get; init; } = "";
    public string GitCommitFull { get; init; } = "";
    public bool GitDirty { get; init; }
    public string Configuration { get; init; } = "";
    public string Edition { get; init; } = "";
    public string AppTargetFramework { get; init; } = "";
    public string WorkerTargetFramework { get; init; } = "";
    public string Windows7Support { get; init; } = "";
    public string RuntimeIdentifier { get; init; } = "";
    public bool SelfContained { get; init; }
    public bool SwfIncluded { get; init; }
    /// <summary>
    /// Runtime-derived defaults apply only when the JSON lacks the field. Load resets BaseDirectory
    /// and EntryAssembly afterwards, but a ProcessArchitecture read from the file is kept.
    /// </summary>
    public string ProcessArchitecture { get; init; } = RuntimeInformation.ProcessArchitecture.ToString();
    public string BaseDirectory { get; init; } = AppContext.BaseDirectory;
    public string EntryAssembly { get; init; } = Assembly.GetEntryAssembly()?.GetName().Name ?? "";

    public static Office3BuildInfo Load()
    {
        // Any exception while reading or parsing a candidate skips it, and the search moves to the
        // next path.
        foreach (var path in CandidatePaths())
        {
            try
            {
                if (!File.Exists(path)) continue;
                // Case-insensitive matching lets lower-camel keys such as "gitCommit" bind to
                // these properties.
                var loaded = JsonSerializer.Deserialize<Office3BuildInfo>(
                    File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // The with-expression copies the loaded record, so the runtime location and
                // assembly name always describe the running process.
                if (loaded is not null) return loaded with
                {
                    BaseDirectory = AppContext.BaseDirectory,
                    EntryAssembly = Assembly.GetEntryAssembly()?.GetName().Name ?? ""
                };
            }
            catch
            {
                // A missing or unreadable metadata file must not break startup.
            }
        }
        // The version comes from the informational version attribute, then the assembly version,
        // then "dev". SwfIncluded is true when p2s.exe exists under Tools in the base directory or
        // in its parent.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(Office3BuildInfo).Assembly;
        return new Office3BuildInfo
        {
            Version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString() ?? "dev",
            BuildTime = "",
            GitCommit = "",
            Configuration = "",
            RuntimeIdentifier = "",
            SelfContained = false,
            SwfIncluded = File.Exists(Path.Combine(AppContext.BaseDirectory, "Tools", "p2s.exe"))
                          || File.Exists(Path.Combine(AppContext.BaseDirectory, "..", "Tools", "p2s.exe"))
        };
    }

    /// <summary>
    /// GitDirty, SelfContained and SwfIncluded print as True or False. The other string fields
    /// except Version, ProcessArchitecture, EntryAssembly and BaseDirectory go through Blank.
    /// </summary>
    public string FormatText()
    {
        var lines = new List<string>
        {
            "Version: " + Version,
            "Build time: " + Blank(BuildTime),
            "Git commit: " + Blank(GitCommit),
            "Git commit (full): " + Blank(GitCommitFull),
            $"Git working tree dirty: {GitDirty}",
            "Configuration: " + Blank(Configuration),
            "Edition: " + Blank(Edition),
            "Application target framework: " + Blank(AppTargetFramework),
            "Worker target framework: " + Blank(WorkerTargetFramework),
            "Windows 7 support: " + Blank(Windows7Support),
            "Runtime identifier: " + Blank(RuntimeIdentifier),
            $"Self-contained: {SelfContained}",
            $"SWF tool included: {SwfIncluded}",
            "Process architecture: " + ProcessArchitecture,
            "Entry assembly: " + EntryAssembly,
            "Base directory: " + BaseDirectory
        };
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Candidates are yielded in order, so a file in the base directory takes precedence over one
    /// in its parent.
    /// </summary>
    private static IEnumerable<string> CandidatePaths()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "build-info.json");
        var parent = Directory.GetParent(baseDir);
        if (parent is not null) yield return Path.Combine(parent.FullName, "build-info.json");
    }

    /// <summary>
    /// Whitespace-only values count as missing, so "  " prints as "(not recorded)".
    /// </summary>
    private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? "(not recorded)" : value;
}
