/*
 * Immutable records describe a planned conversion: a plan holds ordered items, each listing its
 * input files and the outputs it would produce. Optional folder and storage data default to null.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;

public sealed record ConversionPlan(
    int SchemaVersion,
    ConversionOperation Operation,
    string OutputPolicy,
    IReadOnlyList<ConversionPlanItem> Items,
    IReadOnlyList<FolderInputDiscoverySummary>? InputFolders = null,
    ConversionStorageAssessment? Storage = null);

public sealed record ConversionPlanItem(
    int Sequence,
    IReadOnlyList<string> InputFiles,
    IReadOnlyList<ConversionPlanOutput> Outputs,
    string Action,
    string Reason,
    string? OutputDirectory = null,
    string? SourceRoot = null,
    IReadOnlyList<string>? RelativeInputPaths = null);

/// <summary>
/// Without explicit values, path lengths are 0 and ToolPathLimit is null, so the output reads as
/// compatible with no blocking issue.
/// </summary>
public sealed record ConversionPlanOutput(
    string Path,
    string Kind,
    bool Exists,
    string Action,
    int PathLength = 0,
    int ProjectedToolPathLength = 0,
    int? ToolPathLimit = null,
    bool IsCompatible = true,
    string? BlockingIssue = null);
