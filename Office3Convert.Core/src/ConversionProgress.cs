/*
 * A progress update naming a stage and its completed units. The total and page number may be
 * unknown.
 */
namespace Office3Convert.Core;

public sealed record ConversionProgress(
    string Stage,
    int CompletedUnits,
    int? TotalUnits = null,
    string Unit = "pages",
    int? PageNumber = null);
