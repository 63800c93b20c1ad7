namespace Office3Convert.Core;

/// <summary>
/// Paths that were written for one batch run.
/// </summary>
/// <param name="JsonLinesPath">The JSONL report path.</param>
/// <param name="CsvPath">The CSV report path.</param>
/// <param name="MarkdownPath">The Markdown summary path.</param>
/// <param name="FailureIndexJsonLinesPath">The failure-index JSONL path, if one was written.</param>
/// <param name="FailureIndexMarkdownPath">The failure-index Markdown path, if one was written.</param>
public sealed record BatchReportPaths(
    string JsonLinesPath,
    string CsvPath,
    string MarkdownPath,
    string? FailureIndexJsonLinesPath = null,
    string? FailureIndexMarkdownPath = null);
