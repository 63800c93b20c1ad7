using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public static class BatchReportSummaryReader
{
    public static BatchReportSummary Read(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("Batch summary JSONL path is required.");
        }

        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("Batch summary JSONL was not found.", fullPath);
        }

        var records = new List<BatchSummaryRecord>();
        foreach (var line in File.ReadLines(fullPath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var record = JsonSerializer.Deserialize<BatchSummaryRecord>(line, JsonOptions);
            if (record is not null)
            {
                records.Add(record);
            }
        }

        if (records.Count == 0)
        {
            throw new InvalidOperationException($"Batch summary JSONL had no records: {fullPath}");
        }

        var statusCounts = records
            .GroupBy(record => string.IsNullOrWhiteSpace(record.Status) ? "Unknown" : record.Status, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var errorCategoryCounts = records
            .GroupBy(record => string.IsNullOrWhiteSpace(record.ErrorCategory)
                ? FailureCategoryClassifier.Classify(record.Status, record.ErrorMessage)
                : record.ErrorCategory, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var diagnosticPackages = records
            .Select(record => record.DiagnosticPackagePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var outputByteCount = records
            .SelectMany(record => record.OutputValidationResults)
            .Where(result => result.Bytes.HasValue)
            .Sum(result => result.Bytes!.Value);
        var ocrResults = records
            .SelectMany(record => record.OcrQualityMetrics.Select(metric => new { Record = record, Metric = metric }))
            .ToArray();
        var ocrConfidenceDenominatorWords = ocrResults.Where(result => result.Metric.ConfidenceAvailable).Sum(result => result.Metric.WordCount);
        double? ocrWordWeightedMeanConfidence = ocrConfidenceDenominatorWords == 0
            ? null
            : ocrResults
                .Where(result => result.Metric.ConfidenceAvailable)
                .Sum(result => result.Metric.MeanConfidence * result.Metric.WordCount) / ocrConfidenceDenominatorWords;
        BatchReportOcrSummary? ocrSummary = ocrResults.Length == 0
            ? null
            : new BatchReportOcrSummary(
                ocrResults.Length,
                ocrResults.Count(result => result.Metric.ConfidenceAvailable),
                ocrResults.Sum(result => result.Metric.PageCount),
                ocrResults.Sum(result => result.Metric.PreservedPageCount),
                ocrResults.Sum(result => result.Metric.OcrPageCount),
                ocrResults.Sum(result => result.Metric.LowConfidencePageCount),
                ocrResults.Sum(result => result.Metric.BlankCandidatePageCount),
                ocrResults.Sum(result => result.Metric.RemovedPageCount),
                ocrResults.Sum(result => result.Metric.WordCount),
                ocrWordWeightedMeanConfidence,
                ocrResults.GroupBy(result => result.Metric.Engine.ToString(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase),
                ocrResults.GroupBy(result => result.Metric.Language, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase));
        var lowQualityItems = ocrResults
            .Where(result => result.Metric.ConfidenceAvailable && result.Metric.LowConfidencePageCount > 0)
            .Select(result => new BatchReportLowQualityItem(
                result.Record.Sequence,
                result.Record.InputFiles,
                result.Record.OutputFiles,
                result.Metric.InputFile,
                result.Metric.Engine,
                result.Metric.Language,
                result.Metric.MeanConfidence,
                result.Metric.LowConfidencePageCount))
            .OrderBy(item => item.Sequence)
            .ThenBy(item => item.InputFile, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var failedItems = records
            .Where(record => !string.Equals(record.Status, nameof(BatchItemStatus.Succeeded), StringComparison.OrdinalIgnoreCase))
            .Select(record => new BatchReportFailedItem(
                record.Sequence,
                record.Status,
                string.IsNullOrWhiteSpace(record.ErrorCategory)
                    ? FailureCategoryClassifier.Classify(record.Status, record.ErrorMessage)
                    : record.ErrorCategory,
                record.InputFiles,
                record.ErrorMessage,
                record.DiagnosticPackagePath))
            .ToArray();
        var failureSuggestions = failedItems
            .GroupBy(item => item.ErrorCategory, StringComparer.OrdinalIgnoreCase)
            .Select(group => new FailureSuggestion(group.Key, group.Count(), FailureSuggestionProvider.GetSuggestion(group.Key)))
            .OrderByDescending(item => item.Count)
            .ThenBy(item => item.ErrorCategory, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var summary = new BatchReportSummary(
            2,
            fullPath,
            records[0].BatchId,
            records[0].Operation,
            records.Count,
            statusCounts.GetValueOrDefault(nameof(BatchItemStatus.Succeeded)),
            statusCounts.GetValueOrDefault(nameof(BatchItemStatus.Failed)),
            statusCounts.GetValueOrDefault(nameof(BatchItemStatus.Canceled)),
            statusCounts.GetValueOrDefault(nameof(BatchItemStatus.Skipped)),
            records.Sum(record => Math.Max(0L, record.DurationMs)),
            outputByteCount,
            statusCounts,
            errorCategoryCounts,
            diagnosticPackages,
            failureSuggestions,
            failedItems,
            ocrSummary,
            lowQualityItems)
        {
            ConsecutiveFailureLimit = records.Select(r => r.ConsecutiveFailureLimit).Distinct().Count() == 1
                ? records[0].ConsecutiveFailureLimit
                : null,
            FailureLimitReached = records.Select(r => r.FailureLimitReached).Distinct().Count() == 1
                ? records[0].FailureLimitReached
                : null,
            StopReason = records.Select(r => r.StopReason).Distinct().Count() == 1 ? records[0].StopReason : null
        };

        return summary;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private sealed class BatchSummaryRecord
    {
        public Guid BatchId { get; set; }

        public int Sequence { get; set; }

        public ConversionOperation Operation { get; set; }

        public string Status { get; set; } = string.Empty;

        public long DurationMs { get; set; }

        public List<string> InputFiles { get; set; } = new();

        public List<string> OutputFiles { get; set; } = new();

        public int? ConsecutiveFailureLimit { get; set; }

        public bool? FailureLimitReached { get; set; }

        public string? StopReason { get; set; }

        public string ErrorCategory { get; set; } = string.Empty;

        public string? ErrorMessage { get; set; }

        public string? DiagnosticPackagePath { get; set; }

        public List<ConversionOutputValidationResult> OutputValidationResults { get; set; } = new();

        public List<OcrQualityMetrics> OcrQualityMetrics { get; set; } = new();
    }
}
