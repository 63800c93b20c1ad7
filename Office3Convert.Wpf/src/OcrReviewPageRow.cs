/*
 * Wraps one OCR review entry as a bindable list row and turns its fields into display text.
 * Refresh swaps in a new entry and raises PropertyChanged with an empty name, which tells WPF
 * bindings to re-read every property.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

internal sealed class OcrReviewPageRow : INotifyPropertyChanged
{
    public OcrReviewPageRow(FileQueueItem source, OcrReviewEntry entry)
    {
        Source = source;
        Entry = entry;
    }

    public FileQueueItem Source { get; }

    public OcrReviewEntry Entry { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh(OcrReviewEntry entry)
    {
        Entry = entry;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// A source known to be changed overrides the manual state, while an unknown match state falls
    /// through to the manual review label.
    /// </summary>
    public string ManualStateDisplay => Entry.SourceMatches == false ? UiText.T("源已变化/未绑定")
        : Entry.ManualReviewState switch
        {
            OcrManualReviewState.Approved => UiText.T("人工已确认"),
            OcrManualReviewState.RerunRequired => UiText.T("人工要求重跑"),
            _ => UiText.T("人工待复核")
        };

    public string ReviewNote => Entry.ReviewNote ?? "";

    public string AttemptDisplay => Entry.AttemptId ?? UiText.T("旧结果未绑定");

    public string InputFile => Entry.InputFile;
    public IReadOnlyList<string> OutputFiles => Entry.OutputFiles;

    public string FileName => Entry.FileName;

    public int PageNumber => Entry.PageNumber;

    public string EngineDisplay => Entry.EngineDisplay;

    public string Language => Entry.Language;

    /// <summary>
    /// A score is shown only when OCR actually ran and a confidence value exists.
    /// </summary>
    public string ConfidenceDisplay => Entry.ConfidenceAvailable && Entry.OcrPerformed
        ? Entry.ConfidenceDisplay
        : UiText.T("无评分");

    public int WordCount => Entry.WordCount;

    public int LowConfidenceWordCount => Entry.LowConfidenceWordCount;

    public string CorrectionDisplay => UiLabels.Correction(Entry);

    public string RegionDisplay
    {
        get
        {
            var region = Entry.RecognitionRegion;
            // A null region means the whole page; otherwise the text reads like "10,20 · 300×400
            // (300 DPI)".
            return region is null ? UiText.T("整页")
                : $"{region.Left},{region.Top} · {region.Width}×{region.Height} ({region.Dpi} DPI)"
                  + (Entry.SegmentationMode is null ? "" : " · " + Entry.SegmentationMode);
        }
    }

    public string ReviewStateDisplay => UiLabels.ReviewState(Entry.ReviewState);

    public OcrReviewState ReviewState => Entry.ReviewState;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, any source not confirmed as matching needs review;
    /// otherwise an approved entry never does, and other entries do when a rerun was requested or
    /// the entry itself is flagged.
    /// </summary>
    public bool NeedsReview => Entry.SourceMatches != true || Entry.ManualReviewState != OcrManualReviewState.Approved
        && (Entry.ManualReviewState == OcrManualReviewState.RerunRequired || Entry.NeedsReview);
}
