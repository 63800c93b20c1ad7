/*
 * Holds a conversion plan prepared for output conflict review. Each row keeps its sequence,
 * request, batch input, planned outputs and the decision made for it. Each row also stamps every
 * output path when it is built. The plan pairs its rows with an internal source map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public sealed class OutputConflictRow
{
    public int Sequence { get; }

    /// <summary>
    /// The inputs are read straight from the request rather than stored separately.
    /// </summary>
    public IReadOnlyList<string> Inputs => Request.InputFiles;

    public IReadOnlyList<ConversionPlanOutput> Outputs { get; }

    public OutputConflictDecision Decision { get; }

    internal ConversionRequest Request { get; }

    internal BatchConversionInput Input { get; }

    internal IReadOnlyDictionary<string,string> Stamps { get; }

    internal OutputConflictRow(int sequence, ConversionRequest request, BatchConversionInput input, IReadOnlyList<ConversionPlanOutput> outputs, OutputConflictDecision decision, CancellationToken token)
    {
        Sequence = sequence;
        Request = request;
        Input = input;
        Outputs = outputs;
        Decision = decision;
        // Stamps are taken once, when the row is built, and keyed by output path ignoring case.
        // Two outputs whose paths differ only in case make ToDictionary throw.
        Stamps = outputs.ToDictionary(output => output.Path, output => OutputConflictReview.Stamp(output.Path, token), StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// RenameTemplate defaults to null when no template is supplied.
/// </summary>
public sealed record OutputConflictDecision(int Sequence, string Action, string RenameTemplate = null);
public sealed record OutputConflictRowResult(int Sequence, string Status, IReadOnlyList<string> Outputs, string Report);

public sealed class OutputConflictPlan
{
    public IReadOnlyList<OutputConflictRow> Rows { get; }
    internal IReadOnlyDictionary<string,string> Sources { get; }
    internal OutputConflictPlan(IReadOnlyList<OutputConflictRow> rows, IReadOnlyDictionary<string,string> sources) => (Rows,Sources)=(rows,sources);
}
