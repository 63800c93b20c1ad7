/*
 * Two immutable records carry the aggregate results of a conversion batch: one for the batch as a
 * whole, and one, nested inside it through OcrSummary, for OCR page and word statistics. Each
 * record is built through an explicit constructor and can be split back apart by a Deconstruct
 * method that yields the same values in the same order. Because both are records, equality and
 * `with` copies are generated from every property, and `with` copies share the collection
 * instances rather than cloning them.
 */
using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>
/// Sealed, so the compiler-generated equality compares only this exact type and no derived type can
/// add state to it.
/// </summary>
public sealed record BatchReportSummary
{
    public int SchemaVersion { get; init; }
    public string ReportPath { get; init; }
    public Guid BatchId { get; init; }
    public ConversionOperation Operation { get; init; }
    public int TotalCount { get; init; }
    public int SucceededCount { get; init; }
    public int FailedCount { get; init; }
    public int CanceledCount { get; init; }
    public int SkippedCount { get; init; }
    public long DurationMs { get; init; }
    public long TotalOutputBytes { get; init; }
    /// <summary>
    /// Record equality compares these dictionaries and the lists below by reference, so two
    /// summaries with equal but separately built collections are not equal.
    /// </summary>
    public IReadOnlyDictionary<string, int> StatusCounts { get; init; }
    public IReadOnlyDictionary<string, int> ErrorCategoryCounts { get; init; }
    public IReadOnlyList<string> DiagnosticPackages { get; init; }
    public IReadOnlyList<FailureSuggestion> Suggestions { get; init; }
    public IReadOnlyList<BatchReportFailedItem> FailedItems { get; init; }
    public BatchReportOcrSummary OcrSummary { get; init; }
    public IReadOnlyList<BatchReportLowQualityItem> LowQualityItems { get; init; }
    /// <summary>
    /// These three properties appear in neither the constructor nor Deconstruct, so they stay null
    /// unless an object initializer sets them after the constructor call, as in `new
    /// BatchReportSummary(...) { StopReason = ... }`.
    /// </summary>
    public int? ConsecutiveFailureLimit { get; init; }
    public bool? FailureLimitReached { get; init; }
    public string StopReason { get; init; }

    /// <summary>
    /// The parameter names match the property names, so `this.` is what tells the property from the
    /// parameter. Dropping it would turn each line into a self-assignment and leave every property
    /// at its default.
    /// </summary>
    public BatchReportSummary(int SchemaVersion, string ReportPath, Guid BatchId, ConversionOperation Operation, int TotalCount, int SucceededCount, int FailedCount, int CanceledCount, int SkippedCount, long DurationMs, long TotalOutputBytes, IReadOnlyDictionary<string, int> StatusCounts, IReadOnlyDictionary<string, int> ErrorCategoryCounts, IReadOnlyList<string> DiagnosticPackages, IReadOnlyList<FailureSuggestion> Suggestions, IReadOnlyList<BatchReportFailedItem> FailedItems, BatchReportOcrSummary OcrSummary, IReadOnlyList<BatchReportLowQualityItem> LowQualityItems)
    {
        this.SchemaVersion = SchemaVersion;
        this.ReportPath = ReportPath;
        this.BatchId = BatchId;
        this.Operation = Operation;
        this.TotalCount = TotalCount;
        this.SucceededCount = SucceededCount;
        this.FailedCount = FailedCount;
        this.CanceledCount = CanceledCount;
        this.SkippedCount = SkippedCount;
        this.DurationMs = DurationMs;
        this.TotalOutputBytes = TotalOutputBytes;
        this.StatusCounts = StatusCounts;
        this.ErrorCategoryCounts = ErrorCategoryCounts;
        this.DiagnosticPackages = DiagnosticPackages;
        this.Suggestions = Suggestions;
        this.FailedItems = FailedItems;
        this.OcrSummary = OcrSummary;
        this.LowQualityItems = LowQualityItems;
    }

    /// <summary>
    /// Returns the same 18 values in constructor order, so `var (version, path, id, ...) =
    /// summary;` works positionally. The three init-only properties set outside the constructor
    /// cannot be read this way. Adding a constructor parameter without matching it here breaks that
    /// symmetry.
    /// </summary>
    public void Deconstruct(out int SchemaVersion, out string ReportPath, out Guid BatchId, out ConversionOperation Operation, out int TotalCount, out int SucceededCount, out int FailedCount, out int CanceledCount, out int SkippedCount, out long DurationMs, out long TotalOutputBytes, out IReadOnlyDictionary<string, int> StatusCounts, out IReadOnlyDictionary<string, int> ErrorCategoryCounts, out IReadOnlyList<string> DiagnosticPackages, out IReadOnlyList<FailureSuggestion> Suggestions, out IReadOnlyList<BatchReportFailedItem> FailedItems, out BatchReportOcrSummary OcrSummary, out IReadOnlyList<BatchReportLowQualityItem> LowQualityItems)
    {
        SchemaVersion = this.SchemaVersion;
        ReportPath = this.ReportPath;
        BatchId = this.BatchId;
        Operation = this.Operation;
        TotalCount = this.TotalCount;
        SucceededCount = this.SucceededCount;
        FailedCount = this.FailedCount;
        CanceledCount = this.CanceledCount;
        SkippedCount = this.SkippedCount;
        DurationMs = this.DurationMs;
        TotalOutputBytes = this.TotalOutputBytes;
        StatusCounts = this.StatusCounts;
        ErrorCategoryCounts = this.ErrorCategoryCounts;
        DiagnosticPackages = this.DiagnosticPackages;
        Suggestions = this.Suggestions;
        FailedItems = this.FailedItems;
        OcrSummary = this.OcrSummary;
        LowQualityItems = this.LowQualityItems;
    }
}

/// <summary>
/// Holds no back reference to the batch summary. One instance is passed whole into
/// BatchReportSummary's constructor and shared by reference with any `with` copy of that summary.
/// </summary>
public sealed record BatchReportOcrSummary
{
    public int FileCount { get; init; }
    public int ConfidenceFileCount { get; init; }
    public int PageCount { get; init; }
    public int PreservedPageCount { get; init; }
    public int OcrPageCount { get; init; }
    public int LowConfidencePageCount { get; init; }
    public int BlankCandidatePageCount { get; init; }
    public int RemovedPageCount { get; init; }
    public int WordCount { get; init; }
    /// <summary>
    /// Nullable, unlike the integer counts, so code that averages or formats it must handle the
    /// null case rather than assume a number.
    /// </summary>
    public double? WeightedMeanConfidence { get; init; }
    /// <summary>
    /// Keyed by string names with integer tallies. As with the batch summary's dictionaries, record
    /// equality sees only the reference.
    /// </summary>
    public IReadOnlyDictionary<string, int> EngineCounts { get; init; }
    public IReadOnlyDictionary<string, int> LanguageCounts { get; init; }

    /// <summary>
    /// Every property of this record is a constructor parameter. Unlike the batch summary, there is
    /// no init-only extra that an initializer must fill in.
    /// </summary>
    public BatchReportOcrSummary(int FileCount, int ConfidenceFileCount, int PageCount, int PreservedPageCount, int OcrPageCount, int LowConfidencePageCount, int BlankCandidatePageCount, int RemovedPageCount, int WordCount, double? WeightedMeanConfidence, IReadOnlyDictionary<string, int> EngineCounts, IReadOnlyDictionary<string, int> LanguageCounts)
    {
        this.FileCount = FileCount;
        this.ConfidenceFileCount = ConfidenceFileCount;
        this.PageCount = PageCount;
        this.PreservedPageCount = PreservedPageCount;
        this.OcrPageCount = OcrPageCount;
        this.LowConfidencePageCount = LowConfidencePageCount;
        this.BlankCandidatePageCount = BlankCandidatePageCount;
        this.RemovedPageCount = RemovedPageCount;
        this.WordCount = WordCount;
        this.WeightedMeanConfidence = WeightedMeanConfidence;
        this.EngineCounts = EngineCounts;
        this.LanguageCounts = LanguageCounts;
    }

    /// <summary>
    /// Mirrors the constructor's twelve parameters in order, so deconstruction and construction
    /// round-trip every property of this record.
    /// </summary>
    public void Deconstruct(out int FileCount, out int ConfidenceFileCount, out int PageCount, out int PreservedPageCount, out int OcrPageCount, out int LowConfidencePageCount, out int BlankCandidatePageCount, out int RemovedPageCount, out int WordCount, out double? WeightedMeanConfidence, out IReadOnlyDictionary<string, int> EngineCounts, out IReadOnlyDictionary<string, int> LanguageCounts)
    {
        FileCount = this.FileCount;
        ConfidenceFileCount = this.ConfidenceFileCount;
        PageCount = this.PageCount;
        PreservedPageCount = this.PreservedPageCount;
        OcrPageCount = this.OcrPageCount;
        LowConfidencePageCount = this.LowConfidencePageCount;
        BlankCandidatePageCount = this.BlankCandidatePageCount;
        RemovedPageCount = this.RemovedPageCount;
        WordCount = this.WordCount;
        WeightedMeanConfidence = this.WeightedMeanConfidence;
        EngineCounts = this.EngineCounts;
        LanguageCounts = this.LanguageCounts;
    }
}
