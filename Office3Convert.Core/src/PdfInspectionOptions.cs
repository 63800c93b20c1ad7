/*
 * Holds the mode, search settings and resource limits for a PDF inspection, each with a default,
 * and Validate throws on any out-of-range combination.
 */
using System;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

/// <summary>Explicit resource limits and read options for PDF inspection.</summary>
public sealed record PdfInspectionOptions
{
    public PdfInspectionMode Mode { get; init; }
    /// <summary>
    /// The query is never serialized; the two flags below are omitted when false.
    /// </summary>
    [JsonIgnore]
    public string? SearchQuery { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SearchMatchCase { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SearchIncludeContext { get; init; }
    public int MaxSearchHits { get; init; } = 1000;
    public int FirstPage { get; init; } = 1;
    public int MaxPages { get; init; } = 500;
    public int MaxTextCharacters { get; init; } = 8_000_000;
    public long MaxFileBytes { get; init; } = 256L * 1024 * 1024;
    public int TimeoutMilliseconds { get; init; } = 30_000;
    public long MaxWorkingSetBytes { get; init; } = 256L * 1024 * 1024;

    public void Validate()
    {
        // The query check runs before the limit checks below.
        if (Mode == PdfInspectionMode.Search) PdfTextSearchInspector.ValidateQuery(SearchQuery);
        // Context is allowed only in Search mode. The ranges are 1-1000 hits, 1-10,000 pages, up
        // to 16M characters, up to 1 GiB of file, 100 ms to 5 minutes, and 64 MiB to 2 GiB of
        // working set; FirstPage has no upper bound here.
        if (!Enum.IsDefined(typeof(PdfInspectionMode), Mode) || MaxSearchHits is < 1 or > 1000 ||
            (SearchIncludeContext && Mode != PdfInspectionMode.Search) ||
            FirstPage < 1 || MaxPages is < 1 or > 10_000 || MaxTextCharacters is < 1 or > 16_000_000 ||
            MaxFileBytes is < 1 or > 1L * 1024 * 1024 * 1024 || TimeoutMilliseconds is < 100 or > 300_000 ||
            MaxWorkingSetBytes is < 64L * 1024 * 1024 or > 2_147_483_648L)
            throw new ArgumentOutOfRangeException(nameof(PdfInspectionOptions), "Invalid PDF inspection resource limits.");
    }
}
