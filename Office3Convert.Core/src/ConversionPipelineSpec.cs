/*
 * Defines the JSON-serializable shape of a conversion pipeline and its results. A spec lists input
 * files, an output folder and ordered steps, plus optional routes and fork sources. A result holds
 * one step result per run step together with the pipeline status and report path.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

public sealed class ConversionPipelineSpec
{
    /// <summary>
    /// Defaults to 1 when the JSON omits it.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public IReadOnlyList<string> InputFiles { get; init; } = Array.Empty<string>();
    public string OutputDirectory { get; init; } = "";
    public IReadOnlyList<ConversionTaskSpec> Steps { get; init; } = Array.Empty<ConversionTaskSpec>();
    /// <summary>
    /// Routes and ForkSources are left out of written JSON when they are null, so a plain linear
    /// spec serializes without them.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PipelineRoute>? Routes { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? ForkSources { get; init; }
}

/// <summary>
/// Reused defaults to false, so only steps that reuse earlier output need to set it.
/// </summary>
public sealed record PipelineStepResult(
    int Sequence,
    string Operation,
    string Status,
    IReadOnlyList<string> OutputFiles,
    Guid? BatchId,
    string? ReportPath,
    string? Error,
    bool Reused = false)
{
    /// <summary>
    /// Trace and Route are omitted from the JSON when unset.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PipelineStepTrace? Trace { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PipelineRouteTrace? Route { get; init; }
}

public sealed record ConversionPipelineResult(
    string PipelineId,
    string Status,
    IReadOnlyList<PipelineStepResult> Steps,
    string ReportPath);
