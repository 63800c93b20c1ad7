using System;
using System.Collections.Generic;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>Physical-page bookmark target from a parsed source PDF.</summary>
/// <param name="Sequence">Source order.</param>
/// <param name="Title">Exact source title.</param>
/// <param name="Depth">Displayed hierarchy depth.</param>
/// <param name="PhysicalPage">Page, or null for unsupported targets.</param>
/// <param name="TargetKind">Target category.</param>
/// <param name="Opened">Whether the source outline item was expanded.</param>
public sealed record PdfBookmarkTarget(int Sequence, string Title, int Depth,
    int? PhysicalPage, string TargetKind, bool Opened);

/// <summary>Source bookmark targets and their editable subset.</summary>
public sealed record PdfBookmarkInspection(int PageCount,
    IReadOnlyList<PdfBookmarkTarget> Targets)
{
    /// <summary>
    /// True when any target has no physical page; one such target is enough to block the whole
    /// editable plan.
    /// </summary>
    public bool HasUnsupportedTargets => Targets.Any(target => target.PhysicalPage is null);
    public PdfBookmarkOptions ToEditablePlan()
    {
        // Refuses rather than dropping or remapping unsupported targets, so the exported plan
        // never points at a guessed page.
        if (HasUnsupportedTargets)
            throw new NotSupportedException(UiText.T("源PDF含不支持的书签目标，未将其猜测成其他页。"));
        var plan = new PdfBookmarkOptions
        {
            Entries = Targets.Select(target => new PdfBookmarkEntry(
                target.Title, target.PhysicalPage!.Value, target.Depth, target.Opened)).ToArray()
        };
        // Validates against the source page count, so every page must fall within the parsed
        // document.
        PdfBookmarkPolicy.Validate(plan, PageCount);
        return plan;
    }
}
