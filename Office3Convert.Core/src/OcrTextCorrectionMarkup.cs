/*
 * Defines a versioned correction record for one input file, tied to a source hash and to a
 * workspace directory and fingerprint, holding per-page text revisions that may name an automatic
 * attempt, plus numeric review decisions.
 */
namespace Office3Convert.Core;

using System.Collections.Generic;

public sealed class OcrTextRevision
{
    public int Page { get; init; }
    public string Text { get; init; } = "";
    public string? AutomaticAttemptId { get; init; }
}

public sealed class OcrTextCorrectionDocument
{
    public int SchemaVersion { get; init; } = 1;
    public string InputFile { get; init; } = "";
    public string SourceSha256 { get; init; } = "";
    public string WorkspaceDirectory { get; init; } = "";
    public string WorkspaceFingerprint { get; init; } = "";
    public IReadOnlyList<OcrTextRevision> Revisions { get; init; } = [];
    public IReadOnlyList<OcrNumericReviewDecision> NumericReviewDecisions { get; init; } = [];
}
