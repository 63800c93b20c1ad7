/*
 * Immutable records for a manual table review document: the original cells with their page and
 * bounding box, and corrections keyed by region, row and column, plus optional merge and column
 * data.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Office3Convert.Contracts;

namespace Office3Convert.Core;
public sealed record ManualTableSourceCell(int Page, int Region, int Row, int Column, double Left, double Bottom, double Right, double Top, string Value);
public sealed record ManualTableCellCorrection(int Region, int Row, int Column, string Value, ManualTableCellKind Kind)
{
    /// <summary>
    /// Left out of written JSON when null, so a correction without a number rule has no such
    /// property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManualTableNumberRule? NumberRule { get; init; }
}
public sealed record ManualTableReviewDocument(int SchemaVersion, string SourceSha256, string RegionPlanSha256, PdfManualTableCoordinateSpace CoordinateSpace, IReadOnlyList<ManualTableSourceCell> OriginalCells, IReadOnlyList<ManualTableCellCorrection> Corrections)
{
    /// <summary>
    /// These three init-only lists sit outside the positional constructor and are omitted from
    /// written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ManualTableMergeCandidate> MergeCandidates { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ManualTableMergeRange> Merges { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ManualTableColumnPlan> ColumnPlans { get; init; }
}
