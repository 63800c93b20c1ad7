/*
 * Route data for a conditional pipeline: each step's source and extension filter, the saved
 * decision, and a preview row.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;

public sealed class PipelineRoute
{
    public int SourceStep { get; init; }
    /// <summary>
    /// An empty list makes the route unconditional.
    /// </summary>
    public IReadOnlyList<string> InputExtensions { get; init; } = [];
}
// Complete persisted routing result for one step.
public sealed record PipelineRouteTrace(
    int SourceStep, int? SelectedStep, string Reason);

public sealed record PipelineRoutePlan(
    int Step, int SourceStep, int? SelectedStep, string Status,
    bool FanOut = false);
