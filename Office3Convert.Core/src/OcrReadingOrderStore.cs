/*
 * Builds, checks, saves and exports a reviewed reading order of recognised lines for a per-page
 * OCR workspace, storing only line numbers and never the text. Create takes each chosen page's
 * distinct line numbers from the workspace's word geometry and binds them to that page's attempt.
 * WithPageOrder returns a new document with one page reordered. Load, Save and ExportTextAsync
 * each call ReadOriginal first, which re-reads the workspace and re-checks every page's attempt
 * and line set, so a document whose workspace has changed is refused. Export lists the pages in
 * ascending order and refuses while any page is unconfirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>The reviewed order of one page's recognised lines (blocks), by their original line numbers.</summary>
public sealed class OcrPageBlockOrder
{
    public int Page { get; init; }
    /// <summary>
    /// ReadOriginal refuses the order when this no longer equals the page geometry's AttemptId.
    /// </summary>
    public string AutomaticAttemptId { get; init; } = "";
    /// <summary>
    /// Holds each distinct Line value of the page's words once; only its order may change.
    /// </summary>
    public IReadOnlyList<int> OriginalLineOrder { get; init; } = Array.Empty<int>();
    /// <summary>
    /// ExportTextAsync requires this on every page; WithPageOrder sets it from its own argument.
    /// </summary>
    public bool Confirmed { get; init; }
}

/// <summary>A reading-order review: indexes and bindings only, never the recognised text.</summary>
public sealed class OcrReadingOrderDocument
{
    /// <summary>
    /// Load accepts only 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string InputFile { get; init; } = "";
    public string SourceSha256 { get; init; } = "";
    public string WorkspaceDirectory { get; init; } = "";
    /// <summary>
    /// Compared with the workspace's current fingerprint on every read; a difference refuses the
    /// document.
    /// </summary>
    public string WorkspaceFingerprint { get; init; } = "";
    /// <summary>
    /// Load requires 1 to 500 entries, none null, with distinct page numbers.
    /// </summary>
    public IReadOnlyList<OcrPageBlockOrder> Pages { get; init; } = Array.Empty<OcrPageBlockOrder>();
}

public static class OcrReadingOrderStore
{
    /// <summary>Starts from the recognised line order of each chosen page, bound to the attempt the caller names for it.</summary>
    public static OcrReadingOrderDocument Create(string workspace, IReadOnlyList<int> pages, IReadOnlyDictionary<int, string> attempts)
    {
        // The full path is both what is stored and what is fingerprinted, so later reads resolve
        // the same directory.
        workspace = Path.GetFullPath(workspace);
        var original = PdfPerPageOcrRunner.Load(workspace);
        // Duplicates are found by count: [3, 3] has one distinct value against a count of two, so
        // it is refused.
        if (pages is null || pages.Count is < 1 or > 500 || pages.Distinct().Count() != pages.Count)
            throw new ArgumentException(UiText.T("请选择1～500个不重复的物理页。"));
        var orders = pages.Select(page =>
        {
            // Throws NotSupportedException for a page out of range or one without word geometry.
            var geometry = Geometry(original, page);
            // A null dictionary, a missing entry or an attempt other than the page's current one
            // all refuse the page.
            if (attempts is null || !attempts.TryGetValue(page, out var attempt) || attempt != geometry.AttemptId)
                throw new IOException(UiText.T("所选页属于其他识别批次。"));
            // The starting order is the order in which lines first appear among the words;
            // Confirmed stays false.
            return new OcrPageBlockOrder { Page = page, AutomaticAttemptId = attempt, OriginalLineOrder = Lines(geometry) };
        }).ToArray();
        return new OcrReadingOrderDocument
        {
            InputFile = original.InputFile, SourceSha256 = original.SourceSha256, WorkspaceDirectory = workspace,
            WorkspaceFingerprint = OcrWorkspace.Fingerprint(workspace), Pages = orders
        };
    }

    /// <summary>Loads the bound workspace and checks that every page still has the attempt and lines the order was made from.</summary>
    public static PdfPerPageOcrDocument ReadOriginal(OcrReadingOrderDocument document)
    {
        var original = OcrWorkspace.Read(document.WorkspaceDirectory, document.WorkspaceFingerprint, document.InputFile, document.SourceSha256);
        foreach (var order in document.Pages)
        {
            var geometry = Geometry(original, order.Page);
            // Sorting both sides compares the line sets regardless of order: stored [3, 1, 2]
            // matches geometry lines [1, 2, 3], but [1, 1, 2] does not.
            if (geometry.AttemptId != order.AutomaticAttemptId || order.OriginalLineOrder is null ||
                !order.OriginalLineOrder.OrderBy(line => line).SequenceEqual(Lines(geometry).OrderBy(line => line)))
                throw new IOException(UiText.T("顺序复核与原识别行或批次不一致。"));
        }
        return original;
    }

    /// <summary>Sets one page's order, which must be a rearrangement of the same lines.</summary>
    public static OcrReadingOrderDocument WithPageOrder(OcrReadingOrderDocument document, int page, IReadOnlyList<int> order, bool confirmed)
    {
        // A page missing from the document is refused rather than added.
        var current = document.Pages.SingleOrDefault(p => p.Page == page) ?? throw new ArgumentException(UiText.T("顺序复核没有此页。"));
        // The check runs against the stored original lines, not the workspace; ReadOriginal
        // compares those with the workspace later.
        if (order is null || !order.OrderBy(line => line).SequenceEqual(current.OriginalLineOrder.OrderBy(line => line)))
            throw new ArgumentException(UiText.T("块顺序须包含且仅包含原识别行。"));
        return new OcrReadingOrderDocument
        {
            InputFile = document.InputFile, SourceSha256 = document.SourceSha256, WorkspaceDirectory = document.WorkspaceDirectory,
            WorkspaceFingerprint = document.WorkspaceFingerprint,
            Pages = document.Pages.Select(p => p.Page != page ? p : new OcrPageBlockOrder
            { Page = page, AutomaticAttemptId = p.AutomaticAttemptId, OriginalLineOrder = order.ToArray(), Confirmed = confirmed }).ToArray()
        };
    }

    public static OcrReadingOrderDocument Load(string path)
    {
        // The file is read with an 8 MiB cap.
        var document = JsonSerializer.Deserialize<OcrReadingOrderDocument>(OcrWorkspace.ReadText(path, 8L * 1024 * 1024), DesktopTaskImport.JsonOptions)
            ?? throw new InvalidDataException(UiText.T("顺序复核为空。"));
        if (document.SchemaVersion != 1 || document.Pages is null || document.Pages.Count is < 1 or > 500 ||
            document.Pages.Any(page => page is null) || document.Pages.Select(page => page.Page).Distinct().Count() != document.Pages.Count)
            throw new InvalidDataException(UiText.T("顺序复核结构无效。"));
        // The result is discarded; the call only refuses a document whose workspace, attempts or
        // lines no longer match.
        _ = ReadOriginal(document);
        return document;
    }

    public static string Save(OcrReadingOrderDocument document, string path, CancellationToken token = default)
    {
        // Checked before writing, so a stale document is never saved; the write always overwrites
        // and blocks until it finishes.
        _ = ReadOriginal(document);
        return OcrWorkspace.WriteAsync(document.WorkspaceDirectory, path, ".json", OutputPathPolicy.Overwrite,
            JsonSerializer.Serialize(document, new JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true }), token).GetAwaiter().GetResult();
    }

    /// <summary>Writes the chosen pages in the reviewed block order; every page must have been confirmed.</summary>
    public static Task<string> ExportTextAsync(OcrReadingOrderDocument document, string path, OutputPathPolicy policy, CancellationToken token = default)
    {
        // Checked before the workspace is read, so an unconfirmed page fails fast.
        if (document.Pages.Any(page => !page.Confirmed))
            throw new InvalidOperationException(UiText.T("请逐页确认块顺序后再导出。"));
        var original = ReadOriginal(document);
        var text = new StringBuilder();
        foreach (var order in document.Pages.OrderBy(page => page.Page))
        {
            token.ThrowIfCancellationRequested();
            // ReadOriginal has already matched each page's line set, so every line in the order
            // has an entry here.
            var lines = Geometry(original, order.Page).Words.GroupBy(word => word.Line).ToDictionary(group => group.Key, group => group);
            text.AppendLine($"--- Page {order.Page} ---");
            // Words within a line keep their geometry order and are joined with single spaces.
            foreach (var line in order.OriginalLineOrder) text.AppendLine(string.Join(" ", lines[line].Select(word => word.Text)));
            text.AppendLine();
        }
        return OcrWorkspace.WriteAsync(document.WorkspaceDirectory, path, ".txt", policy, text.ToString(), token);
    }

    /// <summary>
    /// Pages are one-based and looked up by position in original.Pages.
    /// </summary>
    private static OcrWordGeometry Geometry(PdfPerPageOcrDocument original, int page) =>
        (page >= 1 && page <= original.PageCount ? original.Pages[page - 1].WordGeometry : null)
        ?? throw new NotSupportedException(UiText.F($"物理第{page}页缺少真实OCR行/词坐标，不能复核阅读顺序。"));

    /// <summary>
    /// Distinct line numbers in order of first appearance.
    /// </summary>
    private static int[] Lines(OcrWordGeometry geometry) => geometry.Words.Select(word => word.Line).Distinct().ToArray();
}
