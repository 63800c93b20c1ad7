using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;

/// <summary>
/// Reads PDF outlines as flat depth-first bookmark plans with physical pages, carries them across
/// page transforms, and writes them back.
/// </summary>
public static class PdfBookmarkProcessor
{
    /// <summary>Lists every outline item with its target page, or null and a kind for targets that are not a local page.</summary>
    public static PdfBookmarkInspection Inspect(string path, string? password, CancellationToken token)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 256L * 1024 * 1024) throw new InvalidDataException(UiText.T("书签PDF读取最多256MiB。"));
        using var document = PdfReader.Open(stream, password ?? string.Empty, PdfDocumentOpenMode.Import);
        return new PdfBookmarkInspection(document.PageCount, Targets(document, token));
    }

    /// <summary>
    /// The editable plan of a loaded document. Items without a local page are left out and the
    /// depth of what follows is closed up, so the plan stays a valid hierarchy.
    /// </summary>
    public static PdfBookmarkOptions Read(PdfDocument document, CancellationToken token) =>
        new() { Entries = Normalize(Targets(document, token).Where(target => target.PhysicalPage is not null)
            .Select(target => new PdfBookmarkEntry(target.Title, target.PhysicalPage!.Value, target.Depth, target.Opened))) };

    /// <summary>
    /// Moves bookmarks to new page numbers (source page to output page). Bookmarks of pages that
    /// are not in the map are dropped.
    /// </summary>
    public static PdfBookmarkOptions Remap(PdfBookmarkOptions options, IReadOnlyDictionary<int, int> pages) =>
        new() { Entries = Normalize(options.Entries.Where(entry => pages.ContainsKey(entry.Page))
            .Select(entry => entry with { Page = pages[entry.Page] })) };

    /// <summary>Appends the plan after any outline items the document already has.</summary>
    public static void Apply(PdfDocument document, PdfBookmarkOptions options, CancellationToken token)
    {
        PdfBookmarkPolicy.ValidateStructure(options.Entries, document.PageCount);
        if (options.Entries.Count == 0) return;
        var parents = new List<PdfOutline>();
        foreach (var entry in options.Entries)
        {
            token.ThrowIfCancellationRequested();
            var siblings = entry.Depth == 0 ? document.Outlines : parents[entry.Depth - 1].Outlines;
            var outline = siblings.Add(entry.Title, document.Pages[entry.Page - 1], entry.Opened);
            if (parents.Count > entry.Depth) parents.RemoveRange(entry.Depth, parents.Count - entry.Depth);
            parents.Add(outline);
        }
    }

    /// <summary>Replaces all bookmarks of a PDF with the plan; an explicit empty plan removes them all.</summary>
    public static void Write(string input, string output, PdfBookmarkOptions options, string? password, Action<string> log, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var document = string.IsNullOrWhiteSpace(password)
            ? PdfReader.Open(input, PdfDocumentOpenMode.Modify)
            : PdfReader.Open(input, password!, PdfDocumentOpenMode.Modify);
        var pageCount = document.PageCount;
        PdfBookmarkPolicy.Validate(options, pageCount);
        document.Internals.Catalog.Elements.Remove("/Outlines");
        Apply(document, options, token);
        token.ThrowIfCancellationRequested();
        using (var stream = File.Create(output)) document.Save(stream, false);
        // The written file is read back so that what is delivered is exactly the plan.
        var written = Inspect(output, password, token).Targets;
        if (written.Count != options.Entries.Count || written.Zip(options.Entries, (target, entry) =>
                target.Title == entry.Title && target.PhysicalPage == entry.Page && target.Depth == entry.Depth).Any(same => !same))
            throw new InvalidDataException(UiText.T("保存后书签与计划不一致，未交付输出。"));
        log($"Wrote {options.Entries.Count} bookmark(s) on {pageCount} page(s).");
    }

    private static IReadOnlyList<PdfBookmarkTarget> Targets(PdfDocument document, CancellationToken token)
    {
        var pages = new Dictionary<int, int>();
        for (var index = 0; index < document.PageCount; index++)
            if (document.Pages[index].Reference is { } reference) pages[reference.ObjectID.ObjectNumber] = index + 1;
        var targets = new List<PdfBookmarkTarget>();
        var visited = new HashSet<PdfDictionary>();
        var root = Resolve(document.Internals.Catalog.Elements["/Outlines"]) as PdfDictionary;
        var named = Resolve(document.Internals.Catalog.Elements["/Dests"]) as PdfDictionary;
        void Walk(PdfDictionary? item, int depth)
        {
            for (; item is not null; item = Resolve(item.Elements["/Next"]) as PdfDictionary)
            {
                token.ThrowIfCancellationRequested();
                // Cycles, runaway nesting and oversized outlines are refused rather than followed.
                if (!visited.Add(item) || depth > PdfBookmarkPolicy.MaximumDepth || targets.Count >= PdfBookmarkPolicy.MaximumEntries)
                    throw new InvalidDataException(UiText.T("PDF书签树循环、过深或超过10000项。"));
                var (page, kind) = Target(item, pages, named);
                var count = item.Elements.ContainsKey("/Count") ? item.Elements.GetInteger("/Count") : 0;
                targets.Add(new PdfBookmarkTarget(targets.Count + 1, item.Elements.GetString("/Title"), depth, page, kind, count >= 0));
                Walk(Resolve(item.Elements["/First"]) as PdfDictionary, depth + 1);
            }
        }
        if (root is not null) Walk(Resolve(root.Elements["/First"]) as PdfDictionary, 0);
        return targets;
    }

    private static (int? Page, string Kind) Target(PdfDictionary item, Dictionary<int, int> pages, PdfDictionary? named)
    {
        var destination = Resolve(item.Elements["/Dest"]);
        if (destination is null && Resolve(item.Elements["/A"]) is PdfDictionary action)
        {
            var type = action.Elements.GetName("/S");
            if (type != "/GoTo") return (null, string.IsNullOrEmpty(type) ? "UnknownAction" : type.TrimStart('/') + "Action");
            destination = Resolve(action.Elements["/D"]);
        }
        if (destination is PdfName or PdfString)
        {
            // Only the document-level /Dests dictionary is looked up; name-tree destinations stay unsupported.
            var key = destination is PdfName name ? name.Value : "/" + ((PdfString)destination).Value;
            destination = named is null ? null : Resolve(named.Elements[key]);
            if (destination is PdfDictionary wrapped) destination = Resolve(wrapped.Elements["/D"]);
            if (destination is not PdfArray) return (null, "NamedDestination");
        }
        if (destination is not PdfArray array || array.Elements.Count == 0) return (null, destination is null ? "NoDestination" : "InvalidDestination");
        return array.Elements[0] is PdfReference reference && pages.TryGetValue(reference.ObjectID.ObjectNumber, out var page)
            ? (page, "LocalPage")
            : (null, "ExternalPage");
    }

    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

    /// <summary>Closes up depth gaps left by dropped items: each entry is at most one level deeper than the one before.</summary>
    private static IReadOnlyList<PdfBookmarkEntry> Normalize(IEnumerable<PdfBookmarkEntry> entries)
    {
        var result = new List<PdfBookmarkEntry>();
        foreach (var entry in entries)
        {
            var depth = Math.Min(entry.Depth, result.Count == 0 ? 0 : result[^1].Depth + 1);
            result.Add(entry with { Depth = depth });
        }
        return result;
    }
}
