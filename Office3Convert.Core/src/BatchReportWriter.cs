/*
 * Writes the reports for one finished batch conversion into an output directory: a JSON Lines
 * summary, a CSV summary and a Markdown report, each with one entry per item, plus a failure index
 * in JSON Lines and Markdown when any item counts as a failure. Write builds every file name from
 * the batch id, then calls the per-format writers, each of which walks batch.Items in their stored
 * order. FailureCategoryClassifier.ClassifyItem supplies the error category in every format.
 * ShouldIncludeInFailureIndex decides which items count as failures, both for the index files and
 * for the Markdown category table. Csv and Markdown escape cell text for their formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

public static class BatchReportWriter
{
    /// <summary>
    /// Shared by every JSON write, including the JSON embedded in CSV cells. Indenting must stay
    /// off, because JSON Lines needs each record on one physical line. Property names come out
    /// camelCase and enums as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public static BatchReportPaths Write(
        string outputDirectory,
        BatchConversionResult batch)
    {
        // CreateDirectory does nothing when the directory already exists, so repeated batches can
        // share one output directory.
        Directory.CreateDirectory(outputDirectory);
        // Format "N" gives 32 hex digits with no hyphens, so every file from one batch carries the
        // same suffix.
        var suffix = batch.BatchId.ToString("N");
        // Each name passes through PathHelpers.ReserveUniqueFilePath, and the path it returns is
        // the one both written and reported back.
        var jsonlPath = PathHelpers.ReserveUniqueFilePath(outputDirectory, "batch-summary-" + suffix + ".jsonl");
        var csvPath = PathHelpers.ReserveUniqueFilePath(outputDirectory, "batch-summary-" + suffix + ".csv");
        var markdownPath = PathHelpers.ReserveUniqueFilePath(outputDirectory, "batch-report-" + suffix + ".md");
        WriteJsonLines(jsonlPath, batch);
        WriteCsv(csvPath, batch);
        WriteMarkdown(markdownPath, batch);
        string? failureIndexJsonlPath = null;
        string? failureIndexMarkdownPath = null;
        // Uses the same predicate as the index writers, so index files are created only when they
        // will hold at least one row. Otherwise both paths stay null in the returned value.
        if (batch.Items.Any(item => ShouldIncludeInFailureIndex(batch, item)))
        {
            failureIndexJsonlPath = PathHelpers.ReserveUniqueFilePath(outputDirectory, "failure-index-" + suffix + ".jsonl");
            failureIndexMarkdownPath = PathHelpers.ReserveUniqueFilePath(outputDirectory, "failure-index-" + suffix + ".md");
            WriteFailureIndexJsonLines(failureIndexJsonlPath, batch);
            WriteFailureIndexMarkdown(failureIndexMarkdownPath, batch);
        }

        // Arguments are positional: summary JSONL, CSV, Markdown, then the two failure-index
        // paths.
        return new BatchReportPaths(jsonlPath, csvPath, markdownPath, failureIndexJsonlPath, failureIndexMarkdownPath);
    }

    /// <summary>
    /// One line of the JSONL summary, tagged with schema version 3. ErrorCategory is the
    /// classifier's result rather than a raw item field. The last three properties repeat
    /// batch-wide values on every line, so each line can be read on its own.
    /// </summary>
    private sealed record BatchSummaryRecord(
        int SchemaVersion,
        Guid BatchId,
        int Sequence,
        ConversionOperation Operation,
        string Status,
        DateTimeOffset StartedAt,
        DateTimeOffset FinishedAt,
        long DurationMs,
        IReadOnlyList<string> InputFiles,
        IReadOnlyList<ConversionInputFingerprint> InputFingerprints,
        string? RequestFingerprint,
        string? ResumeDecisionReason,
        string OutputDirectory,
        IReadOnlyList<string> OutputFiles,
        bool OutputValid,
        IReadOnlyList<ConversionOutputValidationResult> OutputValidationResults,
        IReadOnlyList<OcrQualityMetrics> OcrQualityMetrics,
        IReadOnlyList<GifAnimationInfo> GifAnimations,
        string? ErrorCategory,
        string? ErrorMessage,
        string? DiagnosticPackagePath,
        bool UsedWorkerProcess,
        IReadOnlyList<TransientConversionAttempt> ConversionAttempts,
        int ConsecutiveFailureLimit,
        bool FailureLimitReached,
        string? StopReason);

    /// <summary>
    /// One line of the failure-index JSONL, tagged with schema version 1; it is a slimmer view than
    /// the summary record.
    /// </summary>
    private sealed record FailureIndexRecord(
        int SchemaVersion,
        Guid BatchId,
        int Sequence,
        ConversionOperation Operation,
        string Status,
        string ErrorCategory,
        IReadOnlyList<string> InputFiles,
        string OutputDirectory,
        string? ErrorMessage,
        string? DiagnosticPackagePath);

    private static void WriteJsonLines(string path, BatchConversionResult batch)
    {
        // Passing false overwrites any existing file, and UTF8Encoding(false) writes no byte-order
        // mark.
        using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        foreach (var item in batch.Items)
        {
            var error = FailureCategoryClassifier.ClassifyItem(item);
            // Arguments are positional and must stay in the record's parameter order. Types that
            // share a type, such as the several string fields, would not be caught by the compiler
            // if swapped.
            var record = new BatchSummaryRecord(
                3,
                batch.BatchId,
                item.Sequence,
                item.Operation,
                item.Status,
                item.StartedAt,
                item.FinishedAt,
                item.DurationMs,
                item.InputFiles,
                item.InputFingerprints,
                item.RequestFingerprint,
                item.ResumeDecisionReason,
                item.OutputDirectory,
                item.OutputFiles,
                item.OutputValid,
                item.OutputValidationResults,
                item.OcrQualityMetrics,
                item.GifAnimations,
                error,
                item.ErrorMessage,
                item.DiagnosticPackagePath,
                item.UsedWorkerProcess,
                item.ConversionAttempts,
                batch.ConsecutiveFailureLimit,
                batch.FailureLimitReached,
                batch.StopReason);
            // One serialized record per line; because JsonOptions has indentation off, no record
            // spans two lines.
            writer.WriteLine(JsonSerializer.Serialize(record, JsonOptions));
        }
    }

    private static void WriteCsv(string path, BatchConversionResult batch)
    {
        // The header has 24 columns, and each data row below must supply exactly the same 24
        // values in the same order.
        var lines = new List<string>
        {
            string.Join(
                ",",
                "batch_id",
                "sequence",
                "operation",
                "status",
                "started_at",
                "finished_at",
                "duration_ms",
                "input_files",
                "input_fingerprints",
                "request_fingerprint",
                "resume_decision_reason",
                "output_directory",
                "output_files",
                "output_valid",
                "output_validation",
                "ocr_quality",
                "error_category",
                "error_message",
                "diagnostic_package",
                "used_worker_process",
                "conversion_attempts",
                "consecutive_failure_limit",
                "failure_limit_reached",
                "stop_reason")
        };
        foreach (var item in batch.Items)
        {
            // Lists of plain strings are joined with "|". Structured lists (fingerprints, OCR
            // metrics, attempts) become compact JSON inside one cell. Numbers use the invariant
            // culture, timestamps the round-trip "O" format, booleans lowercase literals, and null
            // strings empty cells.
            lines.Add(string.Join(
                ",",
                Csv(batch.BatchId.ToString()),
                Csv(item.Sequence.ToString(CultureInfo.InvariantCulture)),
                Csv(item.Operation.ToString()),
                Csv(item.Status),
                Csv(item.StartedAt.ToString("O", CultureInfo.InvariantCulture)),
                Csv(item.FinishedAt.ToString("O", CultureInfo.InvariantCulture)),
                Csv(item.DurationMs.ToString(CultureInfo.InvariantCulture)),
                Csv(string.Join("|", item.InputFiles)),
                Csv(JsonSerializer.Serialize(item.InputFingerprints, JsonOptions)),
                Csv(item.RequestFingerprint ?? string.Empty),
                Csv(item.ResumeDecisionReason ?? string.Empty),
                Csv(item.OutputDirectory),
                Csv(string.Join("|", item.OutputFiles)),
                Csv(item.OutputValid ? "true" : "false"),
                Csv(string.Join("|", item.OutputValidationResults.Select(result => result.Summary))),
                Csv(JsonSerializer.Serialize(item.OcrQualityMetrics, JsonOptions)),
                Csv(FailureCategoryClassifier.ClassifyItem(item)),
                Csv(item.ErrorMessage ?? string.Empty),
                Csv(item.DiagnosticPackagePath ?? string.Empty),
                Csv(item.UsedWorkerProcess ? "true" : "false"),
                Csv(JsonSerializer.Serialize(item.ConversionAttempts, JsonOptions)),
                Csv(batch.ConsecutiveFailureLimit.ToString(CultureInfo.InvariantCulture)),
                Csv(batch.FailureLimitReached ? "true" : "false"),
                Csv(batch.StopReason ?? "")));
        }
        // The whole file is built in memory and written in one call, again without a byte-order
        // mark.
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }

    private static void WriteFailureIndexJsonLines(string path, BatchConversionResult batch)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        // Rows follow batch.Items order, filtered by the same predicate Write used to decide
        // whether this file exists.
        foreach (var item in batch.Items.Where(item => ShouldIncludeInFailureIndex(batch, item)))
        {
            var record = new FailureIndexRecord(
                1,
                batch.BatchId,
                item.Sequence,
                item.Operation,
                item.Status,
                FailureCategoryClassifier.ClassifyItem(item),
                item.InputFiles,
                item.OutputDirectory,
                item.ErrorMessage,
                item.DiagnosticPackagePath);
            writer.WriteLine(JsonSerializer.Serialize(record, JsonOptions));
        }
    }

    /// <summary>
    /// Produces a header of batch counts, then one table row per failure-index item. Input files
    /// and the diagnostic package appear by file name only, and several inputs are separated with
    /// &lt;br&gt; inside one cell.
    /// </summary>
    private static void WriteFailureIndexMarkdown(string path, BatchConversionResult batch)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Office3 Convert Failure Index");
        builder.AppendLine();
        builder.AppendLine($"- Batch ID: `{batch.BatchId}`");
        builder.AppendLine($"- Operation: `{batch.Operation}`");
        builder.AppendLine($"- Failed: `{batch.FailedCount}`");
        builder.AppendLine($"- Canceled: `{batch.CanceledCount}`");
        builder.AppendLine($"- Skipped: `{batch.SkippedCount}`");
        // The "(0 disables)" note is fixed report text printed beside whatever limit value the
        // batch holds.
        builder.AppendLine($"- Consecutive failure limit: `{batch.ConsecutiveFailureLimit}` (0 disables)");
        builder.AppendLine($"- Failure limit reached: `{batch.FailureLimitReached}`; stop reason: `{batch.StopReason ?? "none"}`");
        builder.AppendLine();
        builder.AppendLine("| # | Status | Category | Input | Diagnostic | Error |");
        builder.AppendLine("|---:|---|---|---|---|---|");
        foreach (var item in batch.Items.Where(item => ShouldIncludeInFailureIndex(batch, item)))
        {
            // The null-forgiving operator is sound here: Path.GetFileName returns null only for
            // null input, and the IsNullOrWhiteSpace check has already sent that case to the empty
            // string.
            builder.AppendLine(
                "| " + string.Join(" | ",
                    item.Sequence.ToString(CultureInfo.InvariantCulture), Markdown(item.Status), Markdown(FailureCategoryClassifier.ClassifyItem(item)), Markdown(string.Join("<br>", item.InputFiles.Select(Path.GetFileName))), Markdown(string.IsNullOrWhiteSpace(item.DiagnosticPackagePath) ? string.Empty : Path.GetFileName(item.DiagnosticPackagePath)!), Markdown(item.ErrorMessage ?? string.Empty)) + " |");
        }
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Lists every item, not only failures, after the batch summary and an optional
    /// failure-category table.
    /// </summary>
    private static void WriteMarkdown(string path, BatchConversionResult batch)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Office3 Convert Batch Report");
        builder.AppendLine();
        builder.AppendLine($"- Batch ID: `{batch.BatchId}`");
        builder.AppendLine($"- Operation: `{batch.Operation}`");
        builder.AppendLine("- Status: `" + batch.Status + "`");
        builder.AppendLine($"- Started: `{batch.StartedAt:O}`");
        builder.AppendLine($"- Finished: `{batch.FinishedAt:O}`");
        builder.AppendLine($"- Duration: `{batch.DurationMs}` ms");
        builder.AppendLine($"- Total: `{batch.TotalCount}`");
        builder.AppendLine($"- Succeeded: `{batch.SucceededCount}`");
        builder.AppendLine($"- Consecutive failure limit: `{batch.ConsecutiveFailureLimit}` (0 disables)");
        builder.AppendLine($"- Failure limit reached: `{batch.FailureLimitReached}`; stop reason: `{batch.StopReason ?? "none"}`");
        builder.AppendLine($"- Failed: `{batch.FailedCount}`");
        builder.AppendLine($"- Canceled: `{batch.CanceledCount}`");
        builder.AppendLine($"- Skipped: `{batch.SkippedCount}`");
        builder.AppendLine();
        // Counts failure-index items per category, largest count first, with ties ordered by name
        // ignoring case. For example, three "Timeout", one "b" and one "A" give Timeout 3, A 1, b
        // 1.
        var failureGroups = batch.Items
            .Where(item => ShouldIncludeInFailureIndex(batch, item))
            .GroupBy(item => FailureCategoryClassifier.ClassifyItem(item))
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The whole category section is left out when no item qualifies, so a clean batch shows
        // only the item table.
        if (failureGroups.Length > 0)
        {
            builder.AppendLine("## Failure Categories");
            builder.AppendLine();
            builder.AppendLine("| Category | Count |");
            builder.AppendLine("|---|---:|");
            foreach (var group in failureGroups)
            {
                builder.AppendLine(
                    "| " + Markdown(group.Key) + " | " + group.Count().ToString(CultureInfo.InvariantCulture) + " |");
            }
            builder.AppendLine();
        }

        builder.AppendLine("| # | Status | Category | Input | Outputs | OCR quality | Diagnostic | Error |");
        builder.AppendLine("|---:|---|---|---|---|---|---|---|");
        foreach (var item in batch.Items)
        {
            // The item table adds Outputs and OCR-quality columns to the failure-index columns,
            // with the same name-only and <br> treatment.
            builder.AppendLine(
                "| " + string.Join(" | ",
                    item.Sequence.ToString(CultureInfo.InvariantCulture), Markdown(item.Status), Markdown(FailureCategoryClassifier.ClassifyItem(item)), Markdown(string.Join("<br>", item.InputFiles.Select(Path.GetFileName))), Markdown(item.OutputFiles.Count == 0 ? string.Empty : string.Join("<br>", item.OutputFiles.Select(Path.GetFileName))), Markdown(FormatOcrQuality(item.OcrQualityMetrics)), Markdown(string.IsNullOrWhiteSpace(item.DiagnosticPackagePath) ? string.Empty : Path.GetFileName(item.DiagnosticPackagePath)!), Markdown(item.ErrorMessage ?? string.Empty)) + " |");
        }
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
    }


    /// <summary>
    /// Failed and Canceled items always qualify. Skipped items qualify only when the batch stopped
    /// early, since skips in a batch that ran to its end are not treated as failures. All
    /// comparisons ignore case.
    /// </summary>
    private static bool ShouldIncludeInFailureIndex(
        BatchConversionResult batch,
        BatchConversionItemResult item)
    {
        return string.Equals(item.Status, "Failed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Status, "Canceled", StringComparison.OrdinalIgnoreCase)
            || (batch.StoppedEarly
                && string.Equals(item.Status, "Skipped", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Produces one line per metric, joined with &lt;br&gt;; an empty list gives an empty string.
    /// Mean confidence is shown with three decimals, for example 0.91234 as 0.912, or "n/a" when
    /// ConfidenceAvailable is false.
    /// </summary>
    private static string FormatOcrQuality(IReadOnlyList<OcrQualityMetrics> metrics)
    {
        return string.Join(
            "<br>",
            metrics.Select(metric =>
            {
                var confidence = metric.ConfidenceAvailable
                    ? metric.MeanConfidence.ToString("0.000")
                    : "n/a";
                return $"{metric.Engine}/{metric.Language}: pages={metric.PageCount}, preserved={metric.PreservedPageCount}, ocr={metric.OcrPageCount}, words={metric.WordCount}, confidence={confidence}, low={metric.LowConfidencePageCount}";
            }));
    }

    /// <summary>
    /// A value is quoted only when it holds a quote, comma, CR or LF, and inner quotes are doubled.
    /// For example, a"b,c becomes "a""b,c" while plain text passes through unchanged. The "|" list
    /// separator needs no quoting.
    /// </summary>
    private static string Csv(string value) =>
        value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;

    /// <summary>
    /// Escaping "|" keeps cell text from splitting the table's columns. Turning CR and LF into
    /// spaces keeps each row on one line, so "a|b\r\nc" becomes "a\|b  c".
    /// </summary>
    private static string Markdown(string value) =>
        value.Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
}
