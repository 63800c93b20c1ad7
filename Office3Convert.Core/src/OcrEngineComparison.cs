/*
 * Records one page's OCR word coordinates inside a scope, and defines the records for comparing
 * Windows and Tesseract OCR on a page. Creating an OcrWordCapture makes it the ambient capture for
 * the current async flow. Report, called during recognition, stores words there, Bind returns them
 * stamped with quality identifiers, and Dispose restores the enclosing scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
namespace Office3Convert.Core;
internal sealed class OcrWordCapture : IDisposable
{
    /// <summary>
    /// AsyncLocal keeps the innermost scope per async flow; nested scopes chain through _previous.
    /// </summary>
    private static readonly AsyncLocal<OcrWordCapture?> Current = new();
    private readonly OcrWordCapture? _previous; private OcrWordGeometry? _captured;
    internal OcrWordCapture() { _previous = Current.Value; Current.Value = this; }
    internal static bool IsActive => Current.Value is not null;
    internal static void Report(int page, OcrPageResult result, IOcrEngineAdapter engine, int width, int height, int dpi, int rotation, double deskew)
    {
        var capture = Current.Value; if (capture is null) return;
        // A scope holds exactly one page, so a second Report into it throws.
        if (capture._captured is not null) throw new InvalidDataException(UiText.T("逐页OCR词坐标重复。"));
        var words = new List<OcrLocatedWord>();
        for (var line = 0; line < result.Lines.Count; line++) foreach (var item in result.Lines[line].Words)
        { if (words.Count >= 200_000) throw new InvalidDataException(UiText.T("单页OCR词坐标超过20万个。")); words.Add(new(line, words.Count, item.Text, item.X, item.Y, item.Width, item.Height, engine.ProvidesConfidenceScores ? item.Confidence : null)); }
        capture._captured = new OcrWordGeometry{Page=page,RasterWidth=width,RasterHeight=height,Dpi=dpi,AppliedRotationDegrees=rotation,AppliedDeskewDegrees=deskew,
            ConfidenceAvailable=engine.ProvidesConfidenceScores,Words=words,RecognitionRegion=OcrRecognitionRegionContext.Region,SegmentationMode=OcrRegionSegmentationContext.Mode};
    }
    /// <summary>
    /// Returns null if nothing was reported. Otherwise it returns a copy, with a null hash or
    /// attempt id stored as an empty string.
    /// </summary>
    internal OcrWordGeometry? Bind(OcrQualityMetrics quality) { var g=_captured; return g is null ? null : new(){Page=g.Page,SourceSha256=quality.SourceSha256??"",AttemptId=quality.AttemptId??"",RasterWidth=g.RasterWidth,RasterHeight=g.RasterHeight,Dpi=g.Dpi,AppliedRotationDegrees=g.AppliedRotationDegrees,AppliedDeskewDegrees=g.AppliedDeskewDegrees,ConfidenceAvailable=g.ConfidenceAvailable,Words=g.Words,RecognitionRegion=g.RecognitionRegion,SegmentationMode=g.SegmentationMode}; }
    /// <summary>
    /// Scopes must be disposed in reverse creation order, or the wrong scope becomes current.
    /// </summary>
    public void Dispose() => Current.Value = _previous;
}

public sealed record OcrEngineComparisonAvailability(bool Available, string Reason);
public sealed record OcrEngineComparisonAttempt(OcrEngineKind Engine, string Workspace, string WorkspaceFingerprint,
    string AttemptId, int WordCount, double? MeanConfidence);
public sealed record OcrEngineComparisonResult(string InputFile, string SourceSha256, int Page, int Dpi,
    string Language, OcrEngineComparisonAttempt Windows, OcrEngineComparisonAttempt Tesseract)
{ public int SchemaVersion { get; init; } = 1; }
