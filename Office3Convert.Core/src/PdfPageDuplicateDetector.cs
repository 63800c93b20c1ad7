/*
 * Scans a single PDF for duplicate pages and supports a save, reload and confirm cycle for the
 * user's choice of pages to delete. ScanAsync opens the file twice: PdfSharp builds an exact
 * content hash per page and PdfPig extracts text to hash. When the renderer is available and the
 * pixel budget allows, it also renders each selected page to a small PNG through the worker. Pages
 * of equal size are then compared pairwise into a PdfPageDuplicateReview. Save and Load persist
 * that review as bounded JSON, and Confirm turns the user's chosen DeletePages into a keep-list
 * string bound to the source hash.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PdfPig = UglyToad.PdfPig.PdfDocument;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
namespace Office3Convert.Core;
/// <summary>
/// Detects only exact content-stream/resource duplicates and lightweight
/// visual duplicates.  Text comparison is reported but never deletes content.
/// </summary>
public static class PdfPageDuplicateDetector
{
    /// <summary>
    /// Caps the pages one scan may compare, so pairwise work stays at most 40*39/2 = 780 pairs;
    /// Validate reuses the same bounds.
    /// </summary>
    public const int MaxSelectedPages = 40;
    public static async Task<PdfPageDuplicateReview> ScanAsync(
        ConversionRequest request, CancellationToken token = default)
    {
        // Cancellation and argument errors pass through unchanged. Every other exception,
        // including the budget and source-changed errors thrown in ScanCoreAsync, surfaces as one
        // InvalidDataException with a generic localized message.
        try { return await ScanCoreAsync(request, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (ArgumentException) { throw; }
        catch { throw new InvalidDataException(UiText.T("重复页检查未完成，原PDF和已有计划保持；请检查文件、页范围或当前运行时能力。")); }
    }
    private static async Task<PdfPageDuplicateReview> ScanCoreAsync(
        ConversionRequest request, CancellationToken token)
    {
        if (request.InputFiles.Count != 1) throw new ArgumentException(UiText.T("重复页检查须单独选择一份PDF。"));
        string input = request.InputFiles.Single();
        // The probe stream stays open with FileShare.Read until the scan ends, so other processes
        // cannot write the file meanwhile; its length also enforces the 256 MiB cap before any
        // parsing.
        using var probe = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (probe.Length > 256L * 1024 * 1024) throw new InvalidDataException(UiText.T("重复页源PDF最多256MiB。"));
        // Captured before parsing so the fingerprint can be rechecked after all pages are
        // processed; the returned hash ties the review to these exact bytes.
        var source = await Task.Run(() => ConversionInputFingerprint.Capture(input), token);
        using var pdf = await Task.Run(() => PdfReader.Open(input, request.InputPassword ?? "", PdfDocumentOpenMode.Import), token);
        if (pdf.PageCount > 10000) throw new InvalidDataException(UiText.T("重复页文档最多10000页。"));
        // Indexes are zero-based; an empty range selects every page, and the 40-page cap below
        // then rejects larger documents unless a range is given.
        int[] selected = string.IsNullOrWhiteSpace(request.PageRange)
            ? Enumerable.Range(0, pdf.PageCount).ToArray()
            : PdfPageRangeParser.ParsePageIndexes(request.PageRange, pdf.PageCount).ToArray();
        if (selected.Length > MaxSelectedPages)
            throw new ArgumentException(UiText.T("每次重复页检查最多40个选定页，请缩小页范围。"));
        using var parsing = new PdfManualTableParsingSource(input, request.InputPassword, token);
        using var text = PdfPig.Open(parsing.Path, new ParsingOptions { Password = request.InputPassword ?? "" });
        // A null reason means PDF-to-PNG rendering is available; otherwise every page gets a
        // visual issue instead of pixels.
        string? unavailable = await Task.Run(
            () => new CapabilityDetector().Detect(AppContext.BaseDirectory, request.ToolsDirectory)
                .GetUnavailableReason(ConversionOperation.PdfToPng), token);
        using var scratch = SecureTemporaryDirectory.Create("page-duplicate-analysis");
        var records = new List<PdfPageDuplicateInfo>(); var pixels = new Dictionary<int, Pixels>();
        long pixelBytes = 0;
        foreach (int index in selected)
        {
            token.ThrowIfCancellationRequested();
            PdfPage page = pdf.Pages[index];
            var geometry = PdfManualTableGeometry.FromPage(page, pdf.PageCount);
            // PdfPig numbers pages from 1. Taking 100,001 words detects an over-budget page
            // without enumerating all of its words.
            Word[] words = text.GetPage(index + 1).GetWords().Take(100_001).ToArray();
            if (words.Length > 100_000) throw new InvalidDataException(UiText.T("单页文本超过检查预算。"));
            string combined = string.Join("\n", words.Select(word => word.Text));
            if (combined.Length > 200_000)
                throw new InvalidDataException(UiText.T("单页文字超过检查预算。"));
            // A page without text gets a null hash, which makes it not text-comparable in the pair
            // loop rather than equal to other empty pages.
            string? textHash = combined.Length == 0 ? null : Hash(Encoding.UTF8.GetBytes(combined));
            string? exact = null, issue = null;
            // A failed signature does not stop the scan; the page is still recorded with a null
            // content hash, so it can never form an ExactContent pair.
            try { exact = ExactSignature(pdf, index, token); }
            catch (InvalidDataException) { issue = "ContentSignatureUnavailable"; }
            // Estimates the rendered size as half the page width times half the height at 4 bytes
            // per pixel. For example, 612x792 gives 306*396 = 121,176 pixels, or 484,704 bytes,
            // charged against the 32 MiB total.
            double estimatedPixelBytes = Math.Ceiling(geometry.Width * .5)
                * Math.Ceiling(geometry.Height * .5) * 4;
            if (unavailable is null && Math.Ceiling(geometry.Width * .5) * Math.Ceiling(geometry.Height * .5) <= 2_000_000
                && pixelBytes + estimatedPixelBytes <= 32L * 1024 * 1024)
            {
                // Renders only this page at 36 DPI into its own scratch subfolder, so the worker
                // output is exactly one PNG.
                var request2 = new ConversionRequest
                {
                    Operation = ConversionOperation.PdfToPng,
                    InputFiles = new[] { input }, InputPassword = request.InputPassword,
                    OutputDirectory = scratch.GetPath($"p{index + 1}"), ToolsDirectory = request.ToolsDirectory,
                    PageRange = (index + 1).ToString(), PdfImageDpi = 36,
                    OutputPolicy = OutputPathPolicy.UniqueName,
                    WorkerTimeoutSeconds = 30
                };
                var result = await new LegacyBridgeClient().ConvertAsync(
                    request2, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")),
                    null, token);
                pixels[index + 1] = await Task.Run(() => ReadPixels(result.OutputFiles.Single()), token);
                // The budget accumulates the real decoded size, not the estimate, so later pages
                // are checked against bytes actually held.
                pixelBytes += pixels[index + 1].Data.Length;
            }
            else if (issue is null)
                issue = unavailable is null ? "VisualBudgetLimit" : "VisualUnavailable";
            records.Add(new PdfPageDuplicateInfo(index + 1, geometry.Width, geometry.Height, exact, textHash, issue));
            exact = null; issue = null;
        }
        // Sorting by page guarantees FirstPage < SecondPage in every pair, which Validate requires
        // when the review is reloaded.
        records = records.OrderBy(record => record.Page).ToList();
        var pairs = new List<PdfPageDuplicatePair>();
        for (int i = 0; i < records.Count; i++) for (int j = i + 1; j < records.Count; j++)
        {
            token.ThrowIfCancellationRequested();
            var first = records[i]; var second = records[j];
            bool textComparable = first.TextSha256 is not null && second.TextSha256 is not null;
            // Pages whose sizes differ by more than 0.001 are never paired at all.
            if (Math.Abs(first.Width - second.Width) > .001 || Math.Abs(first.Height - second.Height) > .001) continue;
            // The checks run in order. An identical content hash wins first. Differing text then
            // yields a DifferentText pair, which Confirm never accepts for deletion. Only equal or
            // unavailable text falls through to the pixel comparison.
            if (first.ContentSha256 is not null && first.ContentSha256 == second.ContentSha256)
                pairs.Add(new(first.Page, second.Page, "ExactContent", null, textComparable));
            else if (textComparable && first.TextSha256 != second.TextSha256)
                pairs.Add(new(first.Page, second.Page, "DifferentText", null, true));
            else if (pixels.TryGetValue(first.Page, out var firstPixels) && pixels.TryGetValue(second.Page, out var secondPixels)
                && Difference(firstPixels, secondPixels, token) is { } difference && difference <= .003)
                pairs.Add(new(first.Page, second.Page, "SuspectedVisual", difference, textComparable));
        }
        token.ThrowIfCancellationRequested();
        // Rechecks the fingerprint taken at the start, so the review never describes bytes that
        // changed during the scan.
        if (!source.MatchesCurrent()) throw new IOException(UiText.T("重复页源已变化，请重新检查。"));
        // DeletePages starts empty; the user fills it before Confirm, which rejects an empty list.
        return new PdfPageDuplicateReview(1, source.Sha256, pdf.PageCount, records, pairs, Array.Empty<int>());
    }
    private sealed record Pixels(int Width, int Height, byte[] Data);
    /// <summary>
    /// Hashes a length-prefixed, canonical walk of the page's contents, resources, annotations and
    /// selected page keys. Recursion depth is capped at 32, node count at 20,000 and hashed bytes
    /// at 32 MiB, and any overrun throws InvalidDataException. References to pages of this document
    /// are hashed as page numbers rather than followed.
    /// </summary>
    internal static string ExactSignature(PdfSharp.Pdf.PdfDocument pdf, int index, CancellationToken token = default)
    {
        PdfPage page = pdf.Pages[index];
        var geometry = PdfManualTableGeometry.FromPage(page, pdf.PageCount);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long bytes = 0; int nodes = 0; var active = new HashSet<PdfItem>();
        var pageReferences = pdf.Pages.Cast<PdfPage>().Select((item, number) => new { item.Reference.ObjectID, Page = number + 1 })
            .ToDictionary(item => item.ObjectID, item => item.Page);
        void Add(byte[] data)
        {
            bytes += data.Length;
            if (bytes > 32L * 1024 * 1024) throw new InvalidDataException("Content signature exceeds 32MiB.");
            digest.AppendData(data);
        }
        // The length prefix keeps scalars unambiguous: "abc" hashes as "3:abc;", so adjacent
        // values cannot merge into the same byte sequence.
        void AddScalar(string value) => Add(Encoding.UTF8.GetBytes(value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value + ";"));
        void Item(PdfItem? item, int depth)
        {
            token.ThrowIfCancellationRequested();
            // The node counter is shared across the whole page, so objects reached through several
            // paths count each time they are visited.
            if (depth > 32 || ++nodes > 20000) throw new InvalidDataException("Content graph exceeds supported limits.");
            if (item is null) { AddScalar("null"); return; }
            if (item is PdfReference reference)
            {
                // Preserve outgoing page links (for example previous/next nav
                // arrows) as a logical target token.  Do not follow the
                // reference or incoming links into unrelated pages.
                if (pageReferences.TryGetValue(reference.ObjectID, out int target))
                    AddScalar("page-reference:" + target.ToString(CultureInfo.InvariantCulture));
                else Item(reference.Value, depth + 1);
                return;
            }
            // The active set holds only the current path and is cleared in finally, so a shared
            // object reached twice is hashed twice, while a true cycle throws.
            if (!active.Add(item)) throw new InvalidDataException("Cyclic content graph cannot be classified as exact.");
            try
            {
                if (item is PdfDictionary dictionary)
                {
                    // Following "/Parent" and "/P" links would compare document
                    // state instead of the selected page, so those edges and
                    // "/Length" are skipped.
                    string[] keys = dictionary.Elements.Keys.Where(k => k is not ("/Parent" or "/P" or "/Length"))
                        .OrderBy(k => k, StringComparer.Ordinal).ToArray();
                    AddScalar("dictionary:" + keys.Length.ToString(CultureInfo.InvariantCulture));
                    foreach (string key in keys) { AddScalar(key); Item(dictionary.Elements[key], depth + 1); }
                    var stream = dictionary.Stream;
                    if (stream is null) AddScalar("stream:null");
                    else { AddScalar("stream:" + stream.Value.Length.ToString(CultureInfo.InvariantCulture)); Add(stream.Value); }
                    AddScalar("dictionary:end"); return;
                }
                if (item is PdfArray array)
                {
                    AddScalar("array:" + array.Elements.Count.ToString(CultureInfo.InvariantCulture));
                    foreach (PdfItem child in array.Elements) Item(child, depth + 1); return;
                }
                if (item is PdfString str) { AddScalar("string"); AddScalar(str.Value); return; }
                if (item is PdfName name) { AddScalar("name"); AddScalar(name.Value); return; }
                if (item is PdfInteger integer) { AddScalar("integer:" + integer.Value.ToString(CultureInfo.InvariantCulture)); return; }
                if (item is PdfReal real) { AddScalar("real:" + real.Value.ToString("R", CultureInfo.InvariantCulture)); return; }
                if (item is PdfBoolean boolean) { AddScalar("boolean:" + boolean.Value.ToString()); return; }
                if (item is PdfNull) { AddScalar("null"); return; }
                throw new InvalidDataException("Unsupported content graph node.");
            }
            finally { active.Remove(item); }
        }
        AddScalar("OFFICE3-PAGE-CONTENT-V1");
        // PageCount is zeroed so the document's page count is kept out of the geometry that is
        // hashed.
        AddScalar(System.Text.Json.JsonSerializer.Serialize(geometry with { PageCount = 0 }));
        Item(page.Contents, 0); Item(page.Resources, 0); Item(page.Elements.GetArray("/Annots"), 0);
        foreach (string key in new[] { "/Group", "/AA", "/Trans", "/Dur", "/Metadata", "/StructParents" })
        { AddScalar(key); Item(page.Elements[key], 0); }
        return PlatformCompatibility.ToHexString(digest.GetHashAndReset());
    }
    private static string Hash(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create(); return PlatformCompatibility.ToHexString(sha.ComputeHash(bytes));
    }
    private static Pixels ReadPixels(string path)
    {
        using FileStream stream = File.OpenRead(path);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var wpfFrame = decoder.Frames[0];
        // Rejects frames above two million pixels before allocating; checked multiplication guards
        // the buffer size.
        if ((long)wpfFrame.PixelWidth * wpfFrame.PixelHeight > 2_000_000)
            throw new InvalidDataException("Visual image exceeds pixel budget.");
        var bgra = new byte[checked(wpfFrame.PixelWidth * wpfFrame.PixelHeight * 4)];
        // Converts any decoded format to Bgra32 so Difference can step through 4-byte pixels.
        new FormatConvertedBitmap(wpfFrame, System.Windows.Media.PixelFormats.Bgra32, null, 0)
            .CopyPixels(bgra, wpfFrame.PixelWidth * 4, 0);
        return new(wpfFrame.PixelWidth, wpfFrame.PixelHeight, bgra);
    }
    /// <summary>
    /// Returns the fraction of pixels whose blue, green or red value differs by more than 8; alpha
    /// is ignored. For example, on a 121,176-pixel page up to 363 changed pixels stays within the
    /// 0.003 threshold.
    /// </summary>
    private static double? Difference(Pixels a, Pixels b, CancellationToken token)
    {
        if (a.Width != b.Width || a.Height != b.Height) return null;
        long changed = 0;
        for (int i = 0; i < a.Data.Length; i += 4)
        {
            // Checks cancellation once per 10,000 pixels to keep the loop cheap.
            if (i % (10000 * 4) == 0) token.ThrowIfCancellationRequested();
            if (Math.Abs(a.Data[i] - b.Data[i]) > 8 ||
                Math.Abs(a.Data[i + 1] - b.Data[i + 1]) > 8 ||
                Math.Abs(a.Data[i + 2] - b.Data[i + 2]) > 8) changed++;
        }
        return (double)changed / (a.Width * a.Height);
    }
    public static void Save(string path, PdfPageDuplicateReview review)
    {
        // Validation comes first, so an invalid review is never written; AtomicFile then replaces
        // the target in one step.
        Validate(review);
        if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(UiText.T("重复页复核使用.json。"));
        string serialized = JsonSerializer.Serialize(review, DesktopTaskImport.JsonOptions);
        if (Encoding.UTF8.GetByteCount(serialized) > 1024 * 1024) throw new InvalidDataException(UiText.T("重复页复核超过1MiB。"));
        AtomicFile.WriteAllText(path, serialized);
    }
    public static PdfPageDuplicateReview Load(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size check runs before deserializing, so oversized files are rejected without being
        // parsed.
        if (stream.Length > 1024 * 1024) throw new InvalidDataException(UiText.T("重复页复核超过1MiB。"));
        var value = JsonSerializer.Deserialize<PdfPageDuplicateReview>(stream, DesktopTaskImport.JsonOptions)
            ?? throw new InvalidDataException(UiText.T("复核为空。"));
        Validate(value); return value;
    }
    /// <summary>
    /// Returns "sha256:&lt;hash&gt;|" plus the kept page numbers. For example, with PageCount 5 and
    /// DeletePages {3}, backed by pair (2,3), it returns "sha256:&lt;hash&gt;|1,2,4,5". Unscanned
    /// pages are always kept.
    /// </summary>
    public static string Confirm(PdfPageDuplicateReview review, string input)
    {
        Validate(review);
        if (!ConversionInputFingerprint.Capture(input).Sha256.Equals(review.SourceSha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException(UiText.T("重复页复核源已变化。"));
        if (review.DeletePages.Count == 0) throw new ArgumentException(UiText.T("请明确选择要删除的候选页。"));
        var deleted = review.DeletePages.ToHashSet();
        // Each deleted page needs an ExactContent or SuspectedVisual pair where exactly one side
        // is deleted, so deleting both pages of a pair alone fails.
        foreach (int page in deleted)
            if (!review.Pairs.Any(pair => pair.Kind is "ExactContent" or "SuspectedVisual" && (pair.FirstPage == page || pair.SecondPage == page)
                && deleted.Contains(pair.FirstPage) != deleted.Contains(pair.SecondPage)))
                throw new ArgumentException(UiText.T("删除页须属于确认的候选对，且至少保留对应一页；文本不同页不在候选内。"));
        int[] keep = Enumerable.Range(1, review.PageCount).Where(page => !deleted.Contains(page)).ToArray();
        // Needed because many pairs could otherwise cover every page of a short document.
        if (keep.Length == 0) throw new ArgumentException(UiText.T("至少保留一页。"));
        return "sha256:" + review.SourceSha256 + "|" + string.Join(",", keep);
    }
    private static void Validate(PdfPageDuplicateReview review)
    {
        // Bounds mirror the scan: one schema version, at most 10,000 document pages, 40 scanned
        // pages, 780 pairs, and no duplicate page or delete entries.
        if (review.SchemaVersion != 1 || !IsSha(review.SourceSha256) || review.PageCount < 1 || review.PageCount > 10000
            || review.Pages is null || review.Pairs is null || review.DeletePages is null
            || review.Pages.Count is < 1 or > MaxSelectedPages || review.Pages.Any(page => page is null) || review.Pairs.Count > 40 * 39 / 2 || review.DeletePages.Count > MaxSelectedPages
            || review.Pages.Select(page => page.Page).Distinct().Count() != review.Pages.Count
            || review.DeletePages.Distinct().Count() != review.DeletePages.Count)
            throw new InvalidDataException(UiText.T("重复页复核版本、源或数量无效。"));
        if (review.Pages.Any(page => page is null || page.Page < 1 || page.Page > review.PageCount
                || page.Width < 1 || page.Height < 1 || double.IsInfinity(page.Width) || double.IsNaN(page.Width) || double.IsInfinity(page.Height) || double.IsNaN(page.Height)
                || (page.ContentSha256 is not null && !IsSha(page.ContentSha256))
                || (page.TextSha256 is not null && !IsSha(page.TextSha256))))
            throw new InvalidDataException(UiText.T("重复页信息无效。"));
        var pages = review.Pages.Select(page => page.Page).ToHashSet();
        if (review.DeletePages.Any(page => !pages.Contains(page))) throw new InvalidDataException(UiText.T("删除页不在已检查范围内。"));
        // Pair rules match what ScanCoreAsync emits: both pages scanned, ascending order, a known
        // kind and a pixel ratio that is null or in [0,1].
        foreach (var pair in review.Pairs)
            if (pair is null || !pages.Contains(pair.FirstPage) || !pages.Contains(pair.SecondPage) || pair.FirstPage >= pair.SecondPage
            || pair.Kind is not ("ExactContent" or "SuspectedVisual" or "DifferentText")
            || pair.ChangedPixelRatio is not (null or (>= 0 and <= 1)))
            throw new InvalidDataException(UiText.T("重复页关系无效。"));
    }
    /// <summary>
    /// Accepts exactly 64 hex digits of either case, the length of a SHA-256 hex string.
    /// </summary>
    internal static bool IsSha(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
