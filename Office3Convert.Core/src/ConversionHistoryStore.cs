/*
 * Each finished batch is appended as one compact JSON line to a history file, which is the default
 * path or one the caller gives, and LoadRecent reads the lines back newest first. Append builds a
 * ConversionHistoryRecord from the batch counts, the first item's output directory, the report
 * paths, size-capped report fingerprints and at most five error messages. It writes only while
 * holding HistoryStoreGate for that path. Both directions share JsonOptions, so the enums written
 * as strings read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Office3Convert.Core;

public static class ConversionHistoryStore
{
    /// <summary>
    /// Append and LoadRecent must keep the same camelCase naming and string enum converter, or
    /// lines already written stop deserializing; case-insensitive names also accept lines with
    /// other property casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public static string DefaultPath => Office3ConvertPaths.HistoryPath;

    public static string Append(
        BatchConversionResult batch,
        BatchReportPaths? reports = null,
        string? path = null)
    {
        // A blank or whitespace path falls back to DefaultPath, the same rule LoadRecent uses, so
        // both address one file.
        var targetPath = !string.IsNullOrWhiteSpace(path) ? path! : DefaultPath;
        var directory = Path.GetDirectoryName(targetPath);
        // A bare file name has no directory part, so nothing is created and the file is resolved
        // against the current directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // ErrorSummary keeps only the first five qualifying items, joined as "a.doc: msg | b.xls:
        // msg".
        var record = new ConversionHistoryRecord
        {
            SchemaVersion = 1,
            BatchId = batch.BatchId,
            Timestamp = batch.FinishedAt,
            Operation = batch.Operation,
            Status = batch.Status,
            TotalCount = batch.TotalCount,
            SucceededCount = batch.SucceededCount,
            FailedCount = batch.FailedCount,
            CanceledCount = batch.CanceledCount,
            SkippedCount = batch.SkippedCount,
            DurationMs = batch.DurationMs,
            OutputDirectory = batch.Items.FirstOrDefault()?.OutputDirectory ?? string.Empty,
            JsonLinesReport = reports?.JsonLinesPath,
            CsvReport = reports?.CsvPath,
            MarkdownReport = reports?.MarkdownPath,
            UsedWorkerProcess = batch.UsedWorkerProcess,
            HistoryDataDirectory = TryOwnershipDirectory(targetPath),
            ReportFingerprints = CaptureReportOwnership(reports),
            ErrorSummary = string.Join(" | ", batch.Items
                .Where(item => ShouldIncludeInErrorSummary(batch, item)
                               && !string.IsNullOrWhiteSpace(item.ErrorMessage))
                .Select(item => $"{item.InputName}: {item.ErrorMessage}")
                .Take(5))
        };

        // The gate is held across opening and writing, and the writer is disposed before the gate
        // is released, so appends to one path do not interleave.
        using (HistoryStoreGate.Enter(targetPath))
        using (var writer = new StreamWriter(targetPath, append: true, new UTF8Encoding(false)))
        {
            writer.WriteLine(JsonSerializer.Serialize(record, JsonOptions));
            return targetPath;
        }
    }

    private static IReadOnlyList<ConversionInputFingerprint> CaptureReportOwnership(
        BatchReportPaths? reports)
    {
        if (reports is null)
        {
            return Array.Empty<ConversionInputFingerprint>();
        }

        var captured = new List<ConversionInputFingerprint>();
        long aggregateBytes = 0;
        // Blank paths are dropped and duplicates are compared case-insensitively, so a report
        // listed twice is fingerprinted once.
        foreach (var path in new[]
        {
            reports.JsonLinesPath,
            reports.CsvPath,
            reports.MarkdownPath,
            reports.FailureIndexJsonLinesPath,
            reports.FailureIndexMarkdownPath
        }.Where(path => !string.IsNullOrWhiteSpace(path))
         .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var size = new FileInfo(path).Length;
                // A report over 33,554,432 bytes is skipped, as is one that would push the running
                // total past 67,108,864. Skipped files add nothing to the total. Example: two 30
                // MiB reports reach 60 MiB, a third of 10 MiB would make 70 MiB and is skipped,
                // but a later 2 MiB one still fits.
                if (size > 33_554_432L
                    || aggregateBytes + size > 67_108_864L)
                {
                    continue;
                }

                aggregateBytes += size;
                captured.Add(ConversionInputFingerprint.Capture(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Continue hashing the other retained reports.
            }
        }

        return captured.AsReadOnly();
    }

    /// <summary>
    /// Returns the canonical directory of the history file, or null when resolving it throws an
    /// I/O, access or invalid-data error, so the append still proceeds.
    /// </summary>
    private static string? TryOwnershipDirectory(string path)
    {
        try
        {
            return WatchedFolderGroupStore.CanonicalDirectory(
                Path.GetDirectoryName(Path.GetFullPath(path)));
        }
        catch (Exception ex) when (ex is IOException
                                     or UnauthorizedAccessException
                                     or InvalidDataException)
        {
            return null;
        }
    }

    private static bool ShouldIncludeInErrorSummary(
        BatchConversionResult batch,
        BatchConversionItemResult item)
    {
        // Failed and Canceled items always qualify; Skipped items qualify only when the batch
        // StoppedEarly. Statuses are compared case-insensitively.
        return string.Equals(item.Status, "Failed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Status, "Canceled", StringComparison.OrdinalIgnoreCase)
            || (batch.StoppedEarly && string.Equals(item.Status, "Skipped", StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<ConversionHistoryRecord> LoadRecent(
        int maxCount = 50,
        string? path = null)
    {
        var targetPath = !string.IsNullOrWhiteSpace(path) ? path! : DefaultPath;
        // A missing file gives an empty list and creates nothing.
        if (!File.Exists(targetPath))
        {
            return Array.Empty<ConversionHistoryRecord>();
        }

        var records = new List<ConversionHistoryRecord>();
        foreach (var line in File.ReadLines(targetPath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // A line that is not valid JSON is ignored, so one corrupt line does not hide the rest
            // of the history.
            try
            {
                var record = JsonSerializer.Deserialize<ConversionHistoryRecord>(line, JsonOptions);
                if (record is not null)
                {
                    records.Add(record);
                }
            }
            catch (JsonException)
            {
            }
        }

        // Order comes from Timestamp, not file position, and the whole file is read first;
        // Math.Max makes a zero or negative maxCount return one record.
        return records
            .OrderByDescending(record => record.Timestamp)
            .Take(Math.Max(1, maxCount))
            .ToArray();
    }
}
