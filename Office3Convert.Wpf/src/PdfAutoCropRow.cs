/*
 * Wraps an auto-crop candidate for grid display. Its page and margin values are read-only
 * pass-throughs, and only Confirmed is editable. Read returns the candidate with the edited
 * Confirmed value.
 */
using Office3Convert.Core;
using System.Windows;
using System.Windows.Controls;

namespace Office3Convert.Wpf;

public sealed class PdfAutoCropRow
{
    private readonly PdfAutoCropCandidate _originalCandidate;
    public PdfAutoCropRow(PdfAutoCropCandidate candidate)
    {
        _originalCandidate = candidate;
        Confirmed = _originalCandidate.Confirmed;
    }
    public int Page => _originalCandidate.Page;
    public double PageWidth => _originalCandidate.PageWidth;
    public double PageHeight => _originalCandidate.PageHeight;
    public double LeftPoints => _originalCandidate.LeftPoints;
    public double TopPoints => _originalCandidate.TopPoints;
    public double RightPoints => _originalCandidate.RightPoints;
    public double BottomPoints => _originalCandidate.BottomPoints;
    public bool Uncertain => _originalCandidate.Uncertain;
    public string Reason => _originalCandidate.Reason;
    public bool Confirmed { get; set; }
    /// <summary>
    /// Builds a copy with a with expression. All other values come from the original candidate, so
    /// grid edits can only change Confirmed.
    /// </summary>
    public PdfAutoCropCandidate Read() => _originalCandidate with { Confirmed = Confirmed };
}
