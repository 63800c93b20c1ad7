using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>Trace jednoho stepu pipeline.</summary>
public sealed record PipelineStepTrace(int SchemaVersion, string DecisionReason, IReadOnlyList<PipelineInputSource> Inputs, IReadOnlyList<PipelineItemTrace> Items);
