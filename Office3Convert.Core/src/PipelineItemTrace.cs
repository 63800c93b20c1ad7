using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>Trace jedné položky v rámci stepu.</summary>
public sealed record PipelineItemTrace(int Sequence, string Status, IReadOnlyList<string> Inputs, IReadOnlyList<PipelineArtifact> Outputs);
