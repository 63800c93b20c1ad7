/*
 * Inspects a PDF in-process with bounded work. Inspect builds a starting result via Initial and
 * rejects oversized files. It then hands links, search, forms or signatures, and annotations to
 * their own inspectors, and reads bookmarks, page labels or attachments in a single call.
 * Remaining modes open the document with PdfPig, record truncated metadata and walk a page range,
 * counting characters, words and images in Full mode. Cancellation and elapsed time are checked
 * before each page and during each word or image walk, and every page-loop exit goes through a
 * local Stop that snapshots the pages finished so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Exceptions;

namespace Office3Convert.Core;

/// <summary>Inspects untrusted PDF content in a bounded, timeout-limited manner.</summary>
public static class PdfInspector
{
    /// <summary>
    /// Hook invoked with each page number just before that page is loaded, when set.
    /// </summary>
    internal static Action<int>? BeforePageForTests;
    /// <summary>Inspects an original PDF without writing to it.</summary>
    public static PdfInspectionResult Inspect(
        string path,
        string? password = null,
        PdfInspectionOptions? options = null,
        CancellationToken cancellationToken = default,
        IProgress<PdfInspectionResult>? progress = null)
    {
        options ??= new();
        options.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        var result = Initial(path, options);
        Stopwatch clock = Stopwatch.StartNew();
        if (result.Bytes > options.MaxFileBytes)
            return result with { StopReason = "FileSizeLimit" };
        if (options.Mode == PdfInspectionMode.Links)
            return PdfLinkInspector.Inspect(result, password, options, cancellationToken, progress);
        if (options.Mode == PdfInspectionMode.Search)
            return PdfTextSearchInspector.Inspect(result, password, options, cancellationToken, progress);
        if (options.Mode is PdfInspectionMode.Forms or PdfInspectionMode.Signatures)
            return PdfFormInspector.Inspect(result, password, options, cancellationToken, progress);
        if (options.Mode == PdfInspectionMode.Annotations)
            return PdfAnnotationInspector.Inspect(result, password, options, cancellationToken, progress);
        if (options.Mode == PdfInspectionMode.Bookmarks)
        {
            try
            {
                // Cancellation maps to Canceled; any other failure maps to a fixed reason and
                // message without the exception's details.
                var bookmarks = PdfBookmarkProcessor.Inspect(result.Path, password, cancellationToken);
                return result with
                {
                    Readable = true, Partial = false, StopReason = null, Bookmarks = bookmarks, PageCount = bookmarks.PageCount,
                    ElapsedMilliseconds = clock.ElapsedMilliseconds
                };
            }
            catch (OperationCanceledException) { return result with { StopReason = "Canceled" }; }
            catch { return result with { StopReason = "BookmarkParseError", ErrorMessage = "PDF bookmark inspection failed or exceeded supported limits." }; }
        }
        if (options.Mode == PdfInspectionMode.PageLabels)
        {
            try
            {
                var labels = PdfPageLabelProcessor.Read(result.Path, password, cancellationToken);
                return result with
                {
                    Readable = true, Partial = false, StopReason = null, PageLabels = labels, PageCount = labels.Pages.Count,
                    ElapsedMilliseconds = clock.ElapsedMilliseconds
                };
            }
            catch (OperationCanceledException) { return result with { StopReason = "Canceled" }; }
            catch { return result with { StopReason = "PageLabelParseError", ErrorMessage = "PDF page label inspection failed or exceeded supported limits." }; }
        }
        if (options.Mode == PdfInspectionMode.Attachments)
        {
            try
            {
                var attachments = PdfAttachmentProcessor.List(result.Path, password, cancellationToken);
                return result with
                {
                    Readable = true, Partial = false, StopReason = null, Attachments = attachments,
                    ElapsedMilliseconds = clock.ElapsedMilliseconds
                };
            }
            catch (OperationCanceledException) { return result with { StopReason = "Canceled" }; }
            catch { return result with { StopReason = "AttachmentParseError", ErrorMessage = "PDF attachment inspection failed or exceeded supported limits." }; }
        }
        var pages = new List<PdfPageInspection>();
        // Running totals that are only increased after a page passes every limit, so a page
        // stopped midway adds nothing.
        int characters = 0, words = 0, images = 0;
        // Builds a result from the pages finished so far; totals are reported only for Full mode
        // on a readable document, otherwise they are null.
        PdfInspectionResult Stop(bool partial, string? reason) => result with
        {
            Pages = pages.ToArray(), InspectedPageCount = pages.Count, Partial = partial, StopReason = reason,
            TextCharacters = result.Readable && options.Mode == PdfInspectionMode.Full ? characters : null,
            WordCount = result.Readable && options.Mode == PdfInspectionMode.Full ? words : null,
            ImageCount = result.Readable && options.Mode == PdfInspectionMode.Full ? images : null,
            ElapsedMilliseconds = clock.ElapsedMilliseconds
        };
        // Cancellation takes precedence over the time limit.
        string? Limit()
        {
            if (cancellationToken.IsCancellationRequested) return "Canceled";
            return clock.ElapsedMilliseconds >= options.TimeoutMilliseconds ? "TimeLimit" : null;
        }
        try
        {
            // PdfPig parsing has no cooperative token in this release. Outer cancellation and wall-clock checks stop page processing;
            // operating-system resource limits closely bound process-level parsing. The optional Worker provides hard termination.
            using var document = string.IsNullOrWhiteSpace(password)
                ? PdfDocument.Open(result.Path)
                : PdfDocument.Open(result.Path, new ParsingOptions { Password = password });
            // Readable is set only once opening succeeds; if opening throws, the catch reports the
            // Initial values.
            result = result with
            {
                Readable = true, PageCount = document.NumberOfPages,
                Metadata = new Dictionary<string, string?>
                {
                    ["Title"] = LimitMetadata(document.Information.Title), ["Author"] = LimitMetadata(document.Information.Author),
                    ["Subject"] = LimitMetadata(document.Information.Subject), ["Keywords"] = LimitMetadata(document.Information.Keywords),
                    ["Creator"] = LimitMetadata(document.Information.Creator), ["Producer"] = LimitMetadata(document.Information.Producer),
                    ["CreationDate"] = LimitMetadata(document.Information.CreationDate), ["ModifiedDate"] = LimitMetadata(document.Information.ModifiedDate)
                }
            };
            // First progress report: metadata and page count but zero pages, reason InProgress.
            progress?.Report(Stop(true, "InProgress"));
            string? limit = Limit();
            if (limit is not null) return Stop(true, limit);
            if (document.NumberOfPages < 1) return Stop(true, "NoPages") with { ErrorMessage = "PDF has no usable pages." };
            // Metadata mode stops after opening and counts as complete.
            if (options.Mode == PdfInspectionMode.Metadata) return Stop(false, null);
            if (options.FirstPage > document.NumberOfPages) return Stop(true, "RequestedRangeOutsideDocument");
            // Computed in long so FirstPage + MaxPages cannot overflow int; with FirstPage 5,
            // MaxPages 10 and 12 pages, last is min(12, 14) = 12.
            int last = (int)Math.Min(document.NumberOfPages, (long)options.FirstPage + options.MaxPages - 1);
            for (int pageNumber = options.FirstPage; pageNumber <= last; pageNumber++)
            {
                limit = Limit();
                if (limit is not null) return Stop(true, limit);
                BeforePageForTests?.Invoke(pageNumber);
                Page page = document.GetPage(pageNumber);
                // Only Full mode counts text, as the trimmed length of the page text; other modes
                // record 0.
                int text = options.Mode == PdfInspectionMode.Full ? (page.Text?.Trim().Length ?? 0) : 0;
                // Checked before the page is added; with 990 characters so far, a 20-character
                // page and a limit of 1000, the method stops and the page is not recorded.
                if ((long)characters + text > options.MaxTextCharacters) return Stop(true, "TextLimit");
                int pageWords = 0, pageImages = 0;
                if (options.Mode == PdfInspectionMode.Full)
                {
                    foreach (var _ in page.GetWords())
                    {
                        limit = Limit();
                        if (limit is not null) return Stop(true, limit);
                        // A single page may hold up to 1,000,000 words; the next word stops
                        // inspection.
                        if (++pageWords > 1_000_000) return Stop(true, "PageWordLimit");
                    }
                    foreach (var _ in page.GetImages())
                    {
                        limit = Limit();
                        if (limit is not null) return Stop(true, limit);
                        // A single page may hold up to 100,000 images before inspection stops.
                        if (++pageImages > 100_000) return Stop(true, "PageImageLimit");
                    }
                }
                limit = Limit();
                if (limit is not null) return Stop(true, limit);
                characters += text;
                // Overflow throws here and is reported as ParseError by the catch below.
                words = checked(words + pageWords);
                images = checked(images + pageImages);
                pages.Add(new PdfPageInspection(pageNumber, page.Width, page.Height, page.Rotation.ToString(),
                    text, pageWords, pageImages));
                progress?.Report(Stop(true, "InProgress"));
            }
            // Partial when the range did not start at page 1 or ended early; with FirstPage 1,
            // MaxPages 10 and 30 pages, last is 10 and the reason is PageRangeLimit.
            bool partial = options.FirstPage != 1 || last != document.NumberOfPages;
            return Stop(partial, partial ? "PageRangeLimit" : null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Encryption is detected on the exception or its inner exception; any other failure is
            // ParseError, while OperationCanceledException propagates to the caller.
            bool encrypted = ex is PdfDocumentEncryptedException || ex.InnerException is PdfDocumentEncryptedException;
            return Stop(true, encrypted ? "PasswordRequired" : "ParseError") with
            {
                EncryptedOrPasswordRequired = encrypted, ErrorMessage = encrypted ? "PDF password or encryption is unsupported." : "PDF parsing failed; statistics cover only completed pages."
            };
        }
    }
    /// <summary>
    /// Resolves the full path and returns a not-started, partial result carrying the file length
    /// and the requested mode and first page; throws for a blank path or a missing file.
    /// </summary>
    internal static PdfInspectionResult Initial(string path, PdfInspectionOptions options)
    {
        // Empty metadata is valid for an encrypted or otherwise unopened PDF.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("PDF path is required.", nameof(path));
        var full = Path.GetFullPath(path);
        var info = new FileInfo(full);
        if (!info.Exists) throw new FileNotFoundException("PDF file was not found.", full);
        return new PdfInspectionResult(2, full, true, false, false,
            info.Length, null, null, null, null, Array.Empty<PdfPageInspection>(), null) { Mode = options.Mode, Partial = true, FirstPage = options.FirstPage, StopReason = "NotStarted" };
    }

    /// <summary>
    /// Values over 4096 characters keep their first 4096 characters plus a fixed suffix marking the
    /// cut; null and shorter values pass unchanged.
    /// </summary>
    private static string? LimitMetadata(string? value) => value is null || value.Length <= 4096 ? value : value.Substring(0, 4096) + "…（仅显示前4096字符）";
}
