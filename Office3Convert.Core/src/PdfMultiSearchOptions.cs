namespace Office3Convert.Core;

/// <summary>One explicitly selected PDF; the password is cleared once the search is done.</summary>
public sealed class PdfMultiSearchInput
{
    public string Path { get; init; } = "";
    public string? Password { get; set; }
}

/// <summary>
/// Limits of a multi-PDF search: one overall time budget shared by every file, and the inspection
/// limits each file is searched under (its timeout is further capped by the budget left).
/// </summary>
public sealed class PdfMultiSearchOptions
{
    public long TimeLimitMilliseconds { get; init; } = 120_000;
    public PdfInspectionOptions PerFile { get; init; } = new();
}
