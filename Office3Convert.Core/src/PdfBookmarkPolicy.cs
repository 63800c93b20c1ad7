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

/// <summary>Rules of an editable bookmark plan: bounded size, titles, pages and an unbroken hierarchy.</summary>
public static class PdfBookmarkPolicy
{
    public const int MaximumEntries = 10000;
    public const int MaximumTitleLength = 1000;
    public const int MaximumDepth = 32;

    /// <summary>
    /// Without a page count only the document-independent rules are checked; with one, every page
    /// must exist in that document.
    /// </summary>
    public static void Validate(PdfBookmarkOptions options, int? pageCount = null)
    {
        if (options?.Entries is null) throw new ArgumentException(UiText.T("书签计划为空。"));
        if (options.Entries.Count > MaximumEntries) throw new ArgumentException(UiText.T("书签最多10000项。"));
        foreach (var entry in options.Entries)
        {
            if (entry is null || entry.Title is null || string.IsNullOrWhiteSpace(entry.Title) || entry.Title.Length > MaximumTitleLength)
                throw new ArgumentException(UiText.T("书签标题不能为空且最多1000字符。"));
        }
        ValidateStructure(options.Entries, pageCount);
    }

    /// <summary>
    /// Pages are 1-based; the first entry is top level and each entry is at most one level deeper
    /// than the one before it.
    /// </summary>
    internal static void ValidateStructure(IReadOnlyList<PdfBookmarkEntry> entries, int? pageCount)
    {
        var previousDepth = -1;
        foreach (var entry in entries)
        {
            if (entry.Page < 1 || entry.Page > (pageCount ?? int.MaxValue))
                throw new ArgumentException(UiText.F($"书签“{entry.Title}”的页号{entry.Page}不在文档页范围内。"));
            if (entry.Depth < 0 || entry.Depth > MaximumDepth || entry.Depth > previousDepth + 1)
                throw new ArgumentException(UiText.F($"书签“{entry.Title}”的层级{entry.Depth}无效：层级须从0开始，每项最多比上一项深一级。"));
            previousDepth = entry.Depth;
        }
    }
}
