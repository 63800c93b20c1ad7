/*
 * Reads a batch-summary JSONL report, or a history file that points to one, and turns part of its
 * rows into new batch inputs for three reruns: failed items that pass a category and sequence
 * filter, succeeded items with low OCR confidence, and canceled or skipped items to resume. Each
 * path calls BatchReportSource.Read, which validates the rows and sorts them, then filters them
 * and calls BatchReportSource.Inputs to rebuild one input group per row under a common output
 * root. Resuming has a second step, MatchCurrentRequest, which checks the current request against
 * the fingerprints recorded in the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

/// <summary>
/// Which failed items of a report to retry: an item must match both lists, and an empty list
/// matches everything.
/// </summary>
public sealed class BatchFailureRetryFilter
{
    /// <summary>
    /// Both lists default to empty, which means no restriction, and can only be set at
    /// construction.
    /// </summary>
    public IReadOnlyList<string> Categories { get; init; } = [];
    public IReadOnlyList<int> Sequences { get; init; } = [];

    /// <summary>
    /// Throws at the first problem it finds, with a message that names the CLI option.
    /// </summary>
    public void Validate()
    {
        foreach (var category in Categories)
        {
            if (string.IsNullOrWhiteSpace(category))
                throw new ArgumentException("--retry-categories contains an empty category.");
            // Category() replaces a stored None with a classified category, so a None filter is
            // refused alongside unknown names.
            if (!FailureCategoryClassifier.IsKnownCategory(category) || category == FailureCategoryClassifier.None)
                throw new ArgumentException("Unknown failure category: " + category);
        }
        // Duplicates are found with ordinal comparison, the same comparison Matches uses, so "Ocr"
        // and "ocr" count as two entries.
        if (Categories.Distinct(StringComparer.Ordinal).Count() != Categories.Count)
            throw new ArgumentException("--retry-categories lists a category twice.");
        if (Sequences.Any(sequence => sequence < 1))
            throw new ArgumentException("--retry-sequences values must be 1 or greater.");
        if (Sequences.Distinct().Count() != Sequences.Count)
            throw new ArgumentException("--retry-sequences lists a sequence twice.");
    }

    /// <summary>
    /// Example: Categories [A] with empty Sequences matches every failed item of category A,
    /// whatever its sequence. Both lists empty match every item.
    /// </summary>
    public bool Matches(string category, int sequence) =>
        (Categories.Count == 0 || Categories.Contains(category, StringComparer.Ordinal)) &&
        (Sequences.Count == 0 || Sequences.Contains(sequence));

    /// <summary>
    /// The category a failed item is filtered by: the one stored with it when known, otherwise
    /// one classified from its message.
    /// </summary>
    public static string Category(string? storedCategory, string? errorMessage) =>
        !string.IsNullOrWhiteSpace(storedCategory) && FailureCategoryClassifier.IsKnownCategory(storedCategory!) && storedCategory != FailureCategoryClassifier.None
            ? storedCategory!
            : FailureCategoryClassifier.Classify("Failed", errorMessage ?? string.Empty);
}

/// <summary>
/// A failed item offered for retry, keyed by its original sequence.
/// </summary>
public sealed record BatchFailureRetryItem(int Sequence, string Category, BatchConversionInput Input);

/// <summary>
/// InputFiles flattens every group's files in row order. OutputDirectory is the common root of all
/// the groups.
/// </summary>
public sealed record BatchRetrySelection(
    ConversionOperation Operation,
    IReadOnlyList<string> InputFiles,
    string OutputDirectory,
    IReadOnlyList<BatchConversionInput> BatchInputs);

/// <summary>
/// SourceReportPath is the resolved summary report. When a history file was given, it differs from
/// the path that was passed in.
/// </summary>
public sealed record BatchLowQualityRetrySelection(
    string SourceReportPath,
    ConversionOperation Operation,
    IReadOnlyList<string> InputFiles,
    string OutputDirectory,
    IReadOnlyList<BatchConversionInput> BatchInputs);

/// <summary>
/// RequestFingerprints are the settings fingerprints recorded in the report; DecisionReason says
/// why the pending items may run again and is written to the new report.
/// </summary>
public sealed record BatchResumeSelection(
    ConversionOperation Operation,
    IReadOnlyList<string> InputFiles,
    string OutputDirectory,
    IReadOnlyList<BatchConversionInput> BatchInputs,
    IReadOnlyList<string> RequestFingerprints,
    string? DecisionReason = null);

/// <summary>
/// Reads the rows of a batch-summary JSONL report. A history.jsonl path stands for the summary
/// report of its latest batch.
/// </summary>
internal static class BatchReportSource
{
    /// <summary>
    /// The cap applies to every file opened through ReadLines, whether a history file or a report.
    /// </summary>
    private const long MaxBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Case-insensitive names let camelCase report fields bind to Row's properties. The enum
    /// converter reads Operation from its name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    internal sealed class Row
    {
        public Guid BatchId { get; set; }
        public int Sequence { get; set; }
        public ConversionOperation Operation { get; set; }
        public string Status { get; set; } = string.Empty;
        public List<string> InputFiles { get; set; } = [];
        public string OutputDirectory { get; set; } = string.Empty;
        public string? RequestFingerprint { get; set; }
        public string? ErrorCategory { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Kept as raw JSON elements so IsLowQuality can look for properties by name without a
        /// typed schema.
        /// </summary>
        public List<JsonElement> OcrQualityMetrics { get; set; } = [];
    }

    /// <summary>
    /// Every row is checked first, then the whole report. The result is sorted by sequence and is
    /// never empty, so callers can safely read rows[0].
    /// </summary>
    internal static (string Path, IReadOnlyList<Row> Rows) Read(string path)
    {
        var fullPath = ResolveReport(path);
        var rows = new List<Row>();
        foreach (var line in ReadLines(fullPath))
        {
            // A line holding JSON null is refused here. A line that is not JSON throws from the
            // deserializer.
            var row = JsonSerializer.Deserialize<Row>(line, Json) ?? throw new InvalidDataException("The batch report has an empty row.");
            // A row without a sequence deserializes to 0 and fails the check for values below 1.
            if (row.Sequence < 1 || row.InputFiles is null || row.InputFiles.Count == 0 || row.InputFiles.Any(string.IsNullOrWhiteSpace) || string.IsNullOrWhiteSpace(row.OutputDirectory))
                throw new InvalidDataException("The batch report row " + row.Sequence + " is incomplete.");
            rows.Add(row);
        }
        if (rows.Count == 0) throw new InvalidDataException("The batch report has no items: " + fullPath);
        if (rows.Select(row => row.BatchId).Distinct().Count() != 1 || rows.Select(row => row.Operation).Distinct().Count() != 1)
            throw new InvalidDataException("The batch report mixes batches or operations.");
        if (rows.Select(row => row.Sequence).Distinct().Count() != rows.Count)
            throw new InvalidDataException("The batch report repeats a sequence.");
        return (fullPath, rows.OrderBy(row => row.Sequence).ToArray());
    }

    /// <summary>
    /// Builds one batch group per row under the deepest folder that holds every row's output.
    /// </summary>
    internal static (IReadOnlyList<string> Files, string Root, IReadOnlyList<BatchConversionInput> Inputs) Inputs(string reportPath, IReadOnlyList<Row> rows)
    {
        // The three public loaders refuse empty selections before they get here.
        if (rows.Count == 0) throw new InvalidOperationException("The report has no items to run again.");
        // The root comes from the report path and every selected row's output directory, not from
        // all the rows in the report.
        var root = BatchConversionInputMapper.ResolveReportedOutputRoot(reportPath, rows.Select(row => row.OutputDirectory));
        // Each group keeps its own absolute output directory, so items still write where they did
        // in the reported batch.
        var inputs = rows.Select(row => new BatchConversionInput(row.InputFiles.ToArray(), Path.GetFullPath(row.OutputDirectory))).ToArray();
        return (inputs.SelectMany(input => input.InputFiles).ToArray(), root, inputs);
    }

    /// <summary>
    /// The first non-blank line decides the kind of file. Without a jsonLinesReport property the
    /// file is the report itself. Otherwise it is a history file: every line is scanned, the last
    /// string value wins, and that path is resolved once more with allowHistory false. A history
    /// that names another history is therefore refused instead of followed. A relative report path
    /// resolves against the current directory.
    /// </summary>
    private static string ResolveReport(string path, bool allowHistory = true)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath)) throw new FileNotFoundException("The batch report was not found.", fullPath);
        var first = ReadLines(fullPath).FirstOrDefault() ?? throw new InvalidDataException("The report is empty: " + fullPath);
        // A first line that is not JSON throws here, before any row is read.
        using var document = JsonDocument.Parse(first);
        // HasProperty is false for anything but an object, so a first line that is an array is
        // taken as a report.
        if (!HasProperty(document.RootElement, "jsonLinesReport")) return fullPath;
        if (!allowHistory) throw new InvalidDataException("The history names another history file instead of a batch report.");
        // A history file: the last record that names a summary report wins.
        string? report = null;
        foreach (var line in ReadLines(fullPath))
        {
            // A record whose jsonLinesReport is not a string, such as null, is passed over and
            // does not clear a path found earlier.
            using var record = JsonDocument.Parse(line);
            foreach (var property in record.RootElement.EnumerateObject())
                if (property.Name.Equals("jsonLinesReport", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
                    report = property.Value.GetString();
        }
        if (string.IsNullOrWhiteSpace(report)) throw new InvalidDataException("The history has no batch with a summary report.");
        return ResolveReport(report!, allowHistory: false);
    }

    private static bool HasProperty(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.EnumerateObject().Any(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The size is checked when the method is called, because it is not an iterator. The lines are
    /// read lazily on each enumeration, and each enumeration opens the file again. A leading BOM is
    /// trimmed from each line, and blank lines are dropped.
    /// </summary>
    private static IEnumerable<string> ReadLines(string path)
    {
        if (new FileInfo(path).Length > MaxBytes) throw new InvalidDataException("The report exceeds 32 MiB.");
        return File.ReadLines(path).Select(line => line.TrimStart('\uFEFF')).Where(line => !string.IsNullOrWhiteSpace(line));
    }

}

public static class BatchRetrySource
{
    /// <summary>
    /// Selects the report's failed items that pass the filter.
    /// </summary>
    public static BatchRetrySelection LoadFailedItems(string path, BatchFailureRetryFilter filter)
    {
        // The filter is validated before the report is opened, so a bad option fails without
        // touching the file.
        filter.Validate();
        var (report, rows) = BatchReportSource.Read(path);
        // Status must equal the enum name exactly, so "failed" written in lowercase would not
        // count.
        var failed = rows.Where(row => row.Status == nameof(BatchItemStatus.Failed)).ToArray();
        if (failed.Length == 0) throw new InvalidOperationException("The report has no failed items to retry.");
        var selected = failed.Where(row => filter.Matches(BatchFailureRetryFilter.Category(row.ErrorCategory, row.ErrorMessage), row.Sequence)).ToArray();
        // This is a different error from the one above: the report has failures, but the filter
        // excludes all of them.
        if (selected.Length == 0) throw new InvalidOperationException("No failed item matches the retry filter.");
        var (files, root, inputs) = BatchReportSource.Inputs(report, selected);
        return new(rows[0].Operation, files, root, inputs);
    }
}

public static class BatchLowQualityRetrySource
{
    /// <summary>
    /// Selects succeeded items whose OCR reported confidence and found low-confidence pages.
    /// </summary>
    public static BatchLowQualityRetrySelection LoadItems(string path)
    {
        var (report, rows) = BatchReportSource.Read(path);
        // Example: a metric {"confidenceAvailable":true,"lowConfidencePageCount":2} selects the
        // item. A count of 0, a false or missing confidenceAvailable, or a fractional count does
        // not. One such metric is enough.
        var selected = rows.Where(row => row.Status == nameof(BatchItemStatus.Succeeded) && row.OcrQualityMetrics.Any(IsLowQuality)).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("The report has no low-quality OCR items to retry.");
        var (files, root, inputs) = BatchReportSource.Inputs(report, selected);
        return new(report, rows[0].Operation, files, root, inputs);
    }

    private static bool IsLowQuality(JsonElement metric) =>
        metric.ValueKind == JsonValueKind.Object &&
        metric.EnumerateObject().Any(p => p.Name.Equals("confidenceAvailable", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.True) &&
        metric.EnumerateObject().Any(p => p.Name.Equals("lowConfidencePageCount", StringComparison.OrdinalIgnoreCase) && p.Value.TryGetInt32(out var count) && count > 0);
}

public static class BatchResumeSource
{
    /// <summary>
    /// Pending items are those that were canceled or skipped before they finished.
    /// </summary>
    public static BatchResumeSelection LoadPendingItems(string path)
    {
        var (report, rows) = BatchReportSource.Read(path);
        // Succeeded and failed rows are never resumed.
        var pending = rows.Where(row => row.Status is nameof(BatchItemStatus.Canceled) or nameof(BatchItemStatus.Skipped)).ToArray();
        if (pending.Length == 0) throw new InvalidOperationException("The report has no pending items to resume.");
        var (files, root, inputs) = BatchReportSource.Inputs(report, pending);
        // Fingerprints are gathered from every row, not only the pending ones. Blank values are
        // dropped and duplicates are removed with ordinal comparison, so the list is empty when no
        // row recorded one.
        var fingerprints = rows.Select(row => row.RequestFingerprint).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!).Distinct(StringComparer.Ordinal).ToArray();
        return new(rows[0].Operation, files, root, inputs, fingerprints);
    }

    /// <summary>
    /// Resuming needs the current settings to equal those the report's batch ran with; a report
    /// whose items never started records none, and then the resume is marked unverified.
    /// </summary>
    public static BatchResumeSelection MatchCurrentRequest(BatchResumeSelection selection, ConversionRequest request)
    {
        // The operation is checked first, so a mismatch is refused even when no fingerprints were
        // recorded.
        if (request.Operation != selection.Operation)
            throw new InvalidOperationException("The resume report was written for " + selection.Operation + ", not " + request.Operation + ".");
        if (selection.RequestFingerprints.Count == 0)
            return selection with { DecisionReason = "ResumeSettingsUnverified" };
        var current = ConversionRequestFingerprint.Compute(request);
        // Matching any one recorded fingerprint is enough, so a report holding two distinct
        // fingerprints accepts either set of settings.
        if (!selection.RequestFingerprints.Contains(current, StringComparer.Ordinal))
            throw new InvalidOperationException("The current settings or passwords differ from the report's batch; resume was refused.");
        return selection with { DecisionReason = "ResumeSettingsMatched" };
    }
}
