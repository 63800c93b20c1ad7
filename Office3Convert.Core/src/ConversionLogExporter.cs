/*
 * Plain log text is turned into a JSON Lines file with one object per non-blank line. Each line is
 * checked for a leading "[HH:mm:ss]" stamp, which is placed on the date of a single timestamp
 * captured for the export. The line is then given a level by prefix matching and written with its
 * 1-based sequence and raw text. ConversionLogEntry's ToString writes the same bracketed form the
 * parser reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Office3Convert.Core;

public sealed record ConversionLogEntry(DateTime Timestamp, string Message)
{
    /// <summary>
    /// This format is what TimestampedLinePattern matches, so entries rendered here parse back to
    /// their time and message.
    /// </summary>
    public override string ToString() => $"[{Timestamp:HH:mm:ss}] {Message}";
}

public static class ConversionLogExporter
{
    private static readonly Regex TimestampedLinePattern = new(
        @"^\[(?<time>\d{2}:\d{2}:\d{2})\]\s*(?<message>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string ExportJsonLinesLog(
        string outputDirectory,
        string logText,
        string? fileName = null)
    {
        Directory.CreateDirectory(outputDirectory);
        // The default name uses local time to the second.
        var desiredFileName = !string.IsNullOrWhiteSpace(fileName)
            ? fileName!
            : $"conversion-log-{DateTime.Now:yyyyMMdd-HHmmss}.jsonl";
        // The .jsonl extension is added before reserving, so the reserved path is the final name.
        var targetPath = PathHelpers.ReserveUniqueFilePath(
            outputDirectory,
            EnsureExtension(desiredFileName, ".jsonl"));
        // Captured once, so every unstamped line gets the same time, and every stamped line gets
        // today's date even if the log crossed midnight.
        var fallbackTimestamp = DateTimeOffset.Now;
        var lines = SplitLines(logText);

        using var writer = new StreamWriter(targetPath, append: false, new UTF8Encoding(false));
        // Sequence numbers count only non-blank lines, because SplitLines has already dropped the
        // blank ones.
        for (var i = 0; i < lines.Count; i++)
        {
            var originalLine = lines[i];
            var parsed = ParseLine(originalLine, fallbackTimestamp);
            var entry = new JsonLogEntry(
                SchemaVersion: 1,
                Sequence: i + 1,
                Timestamp: parsed.Timestamp,
                Level: InferLevel(parsed.Message),
                Message: parsed.Message,
                Raw: originalLine);
            writer.WriteLine(JsonSerializer.Serialize(entry, JsonOptions));
        }

        return targetPath;
    }

    private static IReadOnlyList<string> SplitLines(string text)
    {
        using var reader = new StringReader(text);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            lines.Add(line);
        }

        return lines;
    }

    private static ParsedLogLine ParseLine(string rawLine, DateTimeOffset fallbackTimestamp)
    {
        var match = TimestampedLinePattern.Match(rawLine);
        // Example: "[09:15:02] Done" becomes today at 09:15:02 with the local offset and message
        // "Done". A line without a stamp, or whose time fails to parse, keeps the fallback time
        // and its trimmed text.
        if (!match.Success || !TimeSpan.TryParse(match.Groups["time"].Value, out var timeOfDay))
        {
            return new ParsedLogLine(fallbackTimestamp, rawLine.Trim());
        }

        return new ParsedLogLine(
            new DateTimeOffset(fallbackTimestamp.Date.Add(timeOfDay), fallbackTimestamp.Offset),
            match.Groups["message"].Value.Trim());
    }

    private static string InferLevel(string message)
    {
        // Error checks run before warning checks, so a message with both " error:" and " warning:"
        // is Error. The Contains tests need a leading space, so a bare "error:" at the start
        // matches only through the case-insensitive "ERROR:" prefix.
        if (message.StartsWith("错误：", StringComparison.Ordinal)
            || message.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase)
            || message.Contains(" error:", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("Bridge error:", StringComparison.OrdinalIgnoreCase))
        {
            return "Error";
        }

        if (message.StartsWith("警告：", StringComparison.Ordinal)
            || message.StartsWith("Warning:", StringComparison.OrdinalIgnoreCase)
            || message.Contains(" warning:", StringComparison.OrdinalIgnoreCase))
        {
            return "Warning";
        }

        return "Info";
    }

    private static string EnsureExtension(string fileName, string extension)
    {
        // "log.JSONL" is kept as is, while "log.txt" becomes "log.txt.jsonl".
        return string.Equals(Path.GetExtension(fileName), extension, StringComparison.OrdinalIgnoreCase)
            ? fileName
            : fileName + extension;
    }

    private sealed record ParsedLogLine(DateTimeOffset Timestamp, string Message);

    private sealed record JsonLogEntry(
        int SchemaVersion,
        int Sequence,
        DateTimeOffset Timestamp,
        string Level,
        string Message,
        string Raw);
}
