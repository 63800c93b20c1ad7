/*
 * Immutable records carry per-page crop candidates and a review bundling them with a source hash
 * and margin.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>
/// Confirmed is false unless a caller passes it.
/// </summary>
public sealed record PdfAutoCropCandidate(int Page, double PageWidth, double PageHeight, double LeftPoints, double TopPoints, double RightPoints, double BottomPoints, bool Uncertain, string Reason, bool Confirmed = false);

public sealed record PdfAutoCropReview(int SchemaVersion, string SourceSha256, double SafeMarginPoints, IReadOnlyList<PdfAutoCropCandidate> Pages);
