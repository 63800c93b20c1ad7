/*
 * Holds one conversion report for review: its batch and sequence, input and output files with
 * fingerprints, any error or source issue, and its disposition.
 */
using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>
/// Record equality compares the list members by reference, so equal file lists in separate
/// instances make items unequal.
/// </summary>
public sealed record ReviewCenterItem(
    string Key,
    Guid BatchId,
    int Sequence,
    DateTimeOffset Timestamp,
    ConversionOperation Operation,
    string Kind,
    string ReportPath,
    ConversionInputFingerprint ReportFingerprint,
    IReadOnlyList<string> InputFiles,
    IReadOnlyList<ConversionInputFingerprint> InputFingerprints,
    IReadOnlyList<string> OutputFiles,
    string OutputDirectory,
    string? RequestFingerprint,
    string? CheckpointPath,
    string? Error,
    int LowConfidencePages,
    bool SourcesCurrent,
    string? SourceIssue,
    ReviewDisposition Disposition);
