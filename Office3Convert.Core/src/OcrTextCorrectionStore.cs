/*
 * Keeps manual text corrections and literal find-and-replace for a per-page OCR workspace in a
 * separate JSON document, leaving the workspace untouched. Every operation first goes through
 * OcrWorkspace.Read, which refuses the document when the workspace fingerprint, source hash or
 * input path differ from what it stored. WithRevision returns a new document with at most one
 * revision per page, and it drops a revision whose text equals the recognised text again.
 * OcrTextReplace.Preview collects matches together with a hash of each searched page's text; Apply
 * replaces the chosen matches only while those hashes still agree, and stores the results through
 * WithRevision. Saves and exports go through OcrWorkspace.WriteAsync, which stages the file and
 * commits it outside the workspace.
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

/// <summary>
/// Manual text corrections kept apart from an OCR workspace: the workspace, its recognised text
/// and scores never change; the correction document binds to it by path and fingerprint.
/// </summary>
public static class OcrTextCorrectionStore
{
    /// <summary>
    /// Read cap for Load, in bytes.
    /// </summary>
    private const long MaximumBytes = 32L * 1024 * 1024;

    public static OcrTextCorrectionDocument Create(string workspace)
    {
        // The full path is what gets stored and fingerprinted.
        workspace = Path.GetFullPath(workspace);
        // Loading first means a workspace that cannot be read is refused before anything is bound
        // to it.
        var original = PdfPerPageOcrRunner.Load(workspace);
        return new OcrTextCorrectionDocument
        {
            InputFile = original.InputFile, SourceSha256 = original.SourceSha256, WorkspaceDirectory = workspace,
            WorkspaceFingerprint = OcrWorkspace.Fingerprint(workspace)
        };
    }

    /// <summary>Loads the bound workspace, refusing it when it or its source no longer match the document.</summary>
    public static PdfPerPageOcrDocument ReadOriginal(OcrTextCorrectionDocument correction) =>
        OcrWorkspace.Read(correction.WorkspaceDirectory, correction.WorkspaceFingerprint, correction.InputFile, correction.SourceSha256);

    /// <summary>Stores the page's text as its revision; text equal to the recognised text drops the revision.</summary>
    public static OcrTextCorrectionDocument WithRevision(OcrTextCorrectionDocument document, int page, string text)
    {
        // Up to 8,000,000 characters for one page's text.
        if (text is null || text.Length > 8_000_000) throw new ArgumentException(UiText.T("修订正文无效或超过800万字符。"));
        var original = ReadOriginal(document);
        // The page is matched by its Page number, not by its position.
        var source = original.Pages.SingleOrDefault(p => p.Page == page) ?? throw new ArgumentException(UiText.T("校正页不存在。"));
        // Any earlier revision of this page is removed, which keeps one revision per page.
        var revisions = document.Revisions.Where(revision => revision.Page != page).ToList();
        // Uses ordinal equality: if page 2 was recognised as "abc", passing "abc" leaves page 2
        // with no revision, while "abd" stores one.
        if (text != source.Text)
            revisions.Add(new OcrTextRevision { Page = page, Text = text, AutomaticAttemptId = source.Quality?.AttemptId });
        // Revisions are kept sorted by page; numeric review decisions are carried over unchanged.
        return new OcrTextCorrectionDocument
        {
            InputFile = document.InputFile, SourceSha256 = document.SourceSha256, WorkspaceDirectory = document.WorkspaceDirectory,
            WorkspaceFingerprint = document.WorkspaceFingerprint, Revisions = revisions.OrderBy(revision => revision.Page).ToArray(),
            NumericReviewDecisions = document.NumericReviewDecisions
        };
    }

    public static OcrTextCorrectionDocument Load(string path)
    {
        var document = JsonSerializer.Deserialize<OcrTextCorrectionDocument>(OcrWorkspace.ReadText(path, MaximumBytes), DesktopTaskImport.JsonOptions)
            ?? throw new InvalidDataException(UiText.T("校正文档为空。"));
        // Requires schema 1, non-null lists, at most 5,000 numeric decisions, no null revisions or
        // texts, distinct pages, and at most 8,000,000 characters of revision text in total,
        // summed as long.
        if (document.SchemaVersion != 1 || document.Revisions is null || document.NumericReviewDecisions is null ||
            document.NumericReviewDecisions.Count > 5000 || document.Revisions.Any(r => r is null || r.Text is null) ||
            document.Revisions.Select(r => r.Page).Distinct().Count() != document.Revisions.Count ||
            document.Revisions.Sum(r => (long)r.Text.Length) > 8_000_000)
            throw new InvalidDataException(UiText.T("校正文档结构无效。"));
        var original = ReadOriginal(document);
        // The page range can only be checked once the workspace has been read, because PageCount
        // comes from it.
        if (document.Revisions.Any(r => r.Page < 1 || r.Page > original.PageCount))
            throw new InvalidDataException(UiText.T("校正文档页码超出原识别结果。"));
        return document;
    }

    public static Task<string> SaveAsync(OcrTextCorrectionDocument document, string path, OutputPathPolicy policy, CancellationToken token = default)
    {
        // Because the method is not async, a mismatch throws to the caller before any write task
        // starts.
        _ = ReadOriginal(document);
        return OcrWorkspace.WriteAsync(document.WorkspaceDirectory, path, ".json", policy,
            JsonSerializer.Serialize(document, new JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true }), token);
    }

    /// <summary>Writes every physical page, the revision where there is one and the recognised text otherwise.</summary>
    public static Task<string> ExportTextAsync(OcrTextCorrectionDocument document, string path, OutputPathPolicy policy, CancellationToken token = default)
    {
        var original = ReadOriginal(document);
        var text = new StringBuilder();
        // Iterating over the workspace pages rather than the revisions means pages without a
        // revision still appear, with their recognised text.
        foreach (var page in original.Pages)
        {
            token.ThrowIfCancellationRequested();
            var value = document.Revisions.SingleOrDefault(revision => revision.Page == page.Page)?.Text ?? page.Text;
            text.AppendLine($"--- Page {page.Page} ---").AppendLine(value).AppendLine();
        }
        return OcrWorkspace.WriteAsync(document.WorkspaceDirectory, path, ".txt", policy, text.ToString(), token);
    }
}

/// <summary>Literal find and replace over the current text of chosen pages of a correction document.</summary>
public static class OcrTextReplace
{
    /// <summary>
    /// The cap applies to matches across all pages together, not per page.
    /// </summary>
    private const int MaximumMatches = 10_000;

    public static OcrTextReplacePreview Preview(OcrTextCorrectionDocument document, string? pageRange, string find,
        string? replacement, bool matchCase, CancellationToken token = default)
    {
        // An empty search string would match at the same offset forever, because the loop advances
        // by the length of the search string.
        if (string.IsNullOrEmpty(find)) throw new ArgumentException(UiText.T("请输入查找文字。"));
        replacement ??= "";
        var original = OcrTextCorrectionStore.ReadOriginal(document);
        // A blank range means every page; the parser returns zero-based indexes, which are made
        // one-based, deduplicated and sorted below.
        var pages = string.IsNullOrWhiteSpace(pageRange)
            ? PdfPageRangeParser.AllPageIndexes(original.PageCount)
            : PdfPageRangeParser.ParsePageIndexes(pageRange, original.PageCount);
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var matches = new List<OcrTextReplaceMatch>();
        var hashes = new Dictionary<int, string>();
        foreach (var page in pages.Select(index => index + 1).Distinct().OrderBy(page => page))
        {
            var text = Current(document, original, page);
            // Every searched page is hashed, even one with no match, from its current text (the
            // revision if there is one).
            hashes[page] = OcrNumericReviewRules.Hash(text);
            // The search resumes after the end of each match, so matches never overlap: "aa" in
            // "aaa" is found only at 0.
            for (var start = text.IndexOf(find, comparison); start >= 0; start = text.IndexOf(find, start + find.Length, comparison))
            {
                token.ThrowIfCancellationRequested();
                // Checked before adding, so 10,000 matches are allowed and the 10,001st throws.
                if (matches.Count >= MaximumMatches) throw new InvalidDataException(UiText.T("匹配超过1万处，请缩小页范围或查找文字。"));
                // Context reaches up to 20 characters on each side, clamped to the text: a
                // 3-character match at 5 in a 100-character text gives 0..28.
                var before = Math.Max(0, start - 20);
                var after = Math.Min(text.Length, start + find.Length + 20);
                // Before records the text actually matched, which can differ in case from find
                // when the search ignores case; Index is the position that Apply's selection
                // refers to.
                matches.Add(new OcrTextReplaceMatch(matches.Count, page, start, text.Substring(start, find.Length), replacement,
                    text[before..after]));
            }
        }
        return new OcrTextReplacePreview(hashes, matches);
    }

    /// <summary>Applies the chosen matches, only while each page still holds the text the preview saw.</summary>
    public static OcrTextCorrectionDocument Apply(OcrTextCorrectionDocument document, OcrTextReplacePreview preview,
        IReadOnlyList<int> selected, bool confirmed, CancellationToken token = default)
    {
        if (!confirmed) throw new ArgumentException(UiText.T("请确认勾选的匹配后再应用。"));
        // Selected indexes must be non-empty, distinct and within the preview's match list.
        if (preview is null || selected is null || selected.Count == 0 || selected.Distinct().Count() != selected.Count ||
            selected.Any(index => index < 0 || index >= preview.Matches.Count))
            throw new ArgumentException(UiText.T("请至少勾选一处预览匹配。"));
        var original = OcrTextCorrectionStore.ReadOriginal(document);
        // Results accumulate in result, and nothing is returned until every page has passed its
        // hash check.
        var result = document;
        foreach (var page in selected.Select(index => preview.Matches[index]).GroupBy(match => match.Page))
        {
            token.ThrowIfCancellationRequested();
            // Each page appears once in the grouping, so this is still the text of the document
            // passed in.
            var text = Current(result, original, page.Key);
            // A page absent from the preview's hashes, or whose current text hashes differently,
            // is refused as a whole.
            if (!preview.PageTextSha256.TryGetValue(page.Key, out var hash) || OcrNumericReviewRules.Hash(text) != hash)
                throw new IOException(UiText.T("修订已变化，请重新预览匹配。"));
            // Later matches are replaced first, so earlier offsets stay valid.
            foreach (var match in page.OrderByDescending(match => match.Start))
                text = text[..match.Start] + match.After + text[(match.Start + match.Before.Length)..];
            // WithRevision re-reads the workspace; replaced text equal to the recognised text
            // leaves the page with no revision.
            result = OcrTextCorrectionStore.WithRevision(result, page.Key, text);
        }
        return result;
    }

    /// <summary>
    /// The revision text when there is one, otherwise the recognised text, looked up by one-based
    /// position.
    /// </summary>
    private static string Current(OcrTextCorrectionDocument document, PdfPerPageOcrDocument original, int page) =>
        document.Revisions.SingleOrDefault(revision => revision.Page == page)?.Text ?? original.Pages[page - 1].Text;
}

/// <summary>
/// Before is the matched text, After its replacement, Start the offset in the page's current text,
/// and Context the surrounding snippet.
/// </summary>
public sealed record OcrTextReplaceMatch(int Index, int Page, int Start, string Before, string After, string Context);

/// <summary>The matches found, and a hash of each searched page's text so Apply can tell the text is unchanged.</summary>
public sealed record OcrTextReplacePreview(IReadOnlyDictionary<int, string> PageTextSha256, IReadOnlyList<OcrTextReplaceMatch> Matches);

/// <summary>Shared reading and writing of files bound to an OCR workspace.</summary>
internal static class OcrWorkspace
{
    /// <summary>
    /// A workspace is fingerprinted the way the per-page OCR policy fingerprints a previous
    /// workspace.
    /// </summary>
    internal static string Fingerprint(string workspace) =>
        PerPageOcrPolicy.WorkspaceFingerprint(new PerPageOcrOptions { PreviousWorkspaceDirectory = workspace });

    internal static PdfPerPageOcrDocument Read(string workspace, string fingerprint, string inputFile, string sourceSha256)
    {
        // The fingerprint is checked before loading, so a changed workspace is refused without
        // being parsed.
        if (string.IsNullOrWhiteSpace(workspace) || Fingerprint(workspace) != fingerprint)
            throw new IOException(UiText.T("原自动识别工作区已变化，不能套用此文档。"));
        var document = PdfPerPageOcrRunner.Load(workspace);
        // The source hash must match exactly; the input paths are compared as full paths, ignoring
        // case.
        if (document.SourceSha256 != sourceSha256 ||
            !string.Equals(Path.GetFullPath(document.InputFile), Path.GetFullPath(inputFile), StringComparison.OrdinalIgnoreCase))
            throw new IOException(UiText.T("文档与原自动识别结果的源不一致。"));
        return document;
    }

    internal static string ReadText(string path, long maximum)
    {
        using var stream = new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked on the stream's length before anything is read.
        if (stream.Length > maximum) throw new InvalidDataException(UiText.T("文档超过读取上限。"));
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Stages the file and commits it under the output policy, outside the workspace it belongs to.</summary>
    internal static Task<string> WriteAsync(string workspace, string path, string extension, OutputPathPolicy policy, string contents, CancellationToken token) =>
        Task.Run(() =>
        {
            // Cancellation is checked again inside the task, in case it was requested while the
            // task was queued.
            token.ThrowIfCancellationRequested();
            path = Path.GetFullPath(path);
            // The extension must match exactly, ignoring case, for example .json for saves and
            // .txt for exports.
            if (!Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(UiText.F($"请保存为{extension}文件。"));
            OutputNameValidator.ValidateLeaf(Path.GetFileName(path), "output");
            // The trailing separator stops a sibling such as C:\ocr\w2 from counting as inside the
            // workspace C:\ocr\w.
            if (path.StartsWith(Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException(UiText.T("结果须保存在原自动识别工作区之外。"));
            // The transaction receives the workspace's auxiliary inputs along with the output
            // folder and policy.
            using var transaction = new ConversionOutputTransaction(Path.GetDirectoryName(path)!, policy, OcrWorkspace.Inputs(workspace));
            var staged = Path.Combine(transaction.StagingDirectory, Path.GetFileName(path));
            Directory.CreateDirectory(transaction.StagingDirectory);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(staged, contents, new UTF8Encoding(false));
            // Cancellation is checked after staging and before commit, so a cancelled write
            // commits nothing.
            token.ThrowIfCancellationRequested();
            // Returns the single committed path, which the output policy decides.
            return transaction.Commit(new[] { staged }).Single();
        }, token);

    internal static IReadOnlyList<string> Inputs(string workspace) =>
        PerPageOcrPolicy.AuxiliaryInputs(new PerPageOcrOptions { PreviousWorkspaceDirectory = workspace });
}
