/*
 * Keeps a JSON history of OCR attempts, manual page decisions and retry events in one file, by
 * default under the account data directory unless an environment variable gives another path. Load
 * reads and checks the whole file, and rejects it on a bad size, count, identity, region or note.
 * Every write goes through Mutate, which takes a cross-process named mutex derived from the file
 * path, reloads the file, applies one change, re-checks the limits and writes the full history
 * back. Records are only ever appended, so Decorate and FinishRetry read the newest matching
 * decision or retry event to get the current state.
 */
namespace Office3Convert.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;

public sealed class OcrReviewStore
{
    /// <summary>
    /// Ceiling of 10 MiB (10,485,760 bytes), checked against the file length on load and against
    /// the UTF-8 size of the serialized JSON before every write.
    /// </summary>
    private const int MaximumBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Shared by Load and Mutate so the file is read with the same camel-case names and string enum
    /// values it is written with; case-insensitive matching also accepts property names in other
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      Converters = { new JsonStringEnumConverter() } };
    private readonly string _path;

    public static string DefaultPath
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("OFFICE3_OCR_REVIEW_PATH");
            return string.IsNullOrEmpty(configured)
                ? Path.Combine(Office3ConvertPaths.AccountDataDirectory, "ocr-review.json")
                : Path.GetFullPath(configured);
        }
    }
    public OcrReviewStore(string? path = null)
    {
        // Normalized to a full path, and Mutate upper-cases it before hashing, so stores opened
        // with relative or differently cased spellings of one file share one mutex.
        _path = Path.GetFullPath(path ?? DefaultPath);
    }

    public OcrReviewData Load()
    {
        // A missing file reads as an empty history, so the first Mutate starts from empty data and
        // creates the file.
        if (!File.Exists(_path)) return new OcrReviewData();
        var info = new FileInfo(_path);
        // The length is checked before reading so an oversized file is never read into memory.
        if (info.Length > MaximumBytes) throw new InvalidDataException(
            "OCR review history exceeds the supported size; archive it explicitly before continuing.");
        // A JSON literal null deserializes to null, which is rejected here rather than treated as
        // an empty history.
        var data = JsonSerializer.Deserialize<OcrReviewData>(
            File.ReadAllText(_path), JsonOptions)
            ?? throw new InvalidDataException("OCR review history is empty.");
        // Mutate applies the same count caps before writing, so a history this store writes stays
        // loadable.
        if (data.SchemaVersion != 1
            || data.Attempts is null || data.Decisions is null || data.Retries is null
            || data.Attempts.Count > 10000
            || data.Decisions.Count > 50000
            || data.Retries.Count > 20000) throw new InvalidDataException(
            "Invalid OCR review history schema or record count.");
        foreach (var a in data.Attempts)
        {
            ValidateIdentity(a.SourceSha256, a.AttemptId);
            // Metrics carry their own copy of the hash and attempt ID, and both must equal the
            // attempt's; RegisterAttempts keeps them equal by taking all three from the same
            // metric.
            if (a.Metrics is null || a.OutputFiles is null || a.Metrics.Pages is null
                || a.Metrics.SourceSha256 != a.SourceSha256 || a.Metrics.AttemptId != a.AttemptId)
                throw new InvalidDataException("OCR review attempt metadata does not match its identity.");
            foreach (var page in a.Metrics.Pages.Where(p => p.RecognitionRegion is not null))
            {
                var r = page.RecognitionRegion!;
                OcrRecognitionRegionPolicy.Validate(r);
                // The hash is compared ignoring case, while page and DPI must match exactly; for
                // example a region saved at 300 DPI fails against metrics recorded at 200 DPI.
                if (!string.Equals(r.SourceSha256, a.SourceSha256, StringComparison.OrdinalIgnoreCase)
                    || r.Page != page.PageNumber || r.Dpi != a.Metrics.Dpi)
                    throw new InvalidDataException(
                        "OCR region history does not match its source, page or DPI.");
            }
            // Segmentation mode is only valid on a page with a region, with a defined enum value,
            // and for the Tesseract engine, the only one that takes a segmentation mode.
            if (a.Metrics.Pages.Any(page => page.SegmentationMode.HasValue
                && (page.RecognitionRegion is null
                    || !Enum.IsDefined(typeof(OcrRegionSegmentationMode), page.SegmentationMode.Value)
                    || a.Metrics.Engine != OcrEngineKind.Tesseract)))
                throw new InvalidDataException(
                    "OCR segmentation history does not match its region or engine.");
        }
        foreach (var d in data.Decisions)
        {
            ValidateIdentity(d.SourceSha256, d.AttemptId);
            // Decision errors are rethrown as InvalidDataException like the other load failures,
            // and the inner ArgumentException keeps the specific reason.
            try { ValidateNote(d.Note, d.State, d.PageNumber); }
            catch (ArgumentException e) { throw new InvalidDataException(
                "Invalid saved OCR review decision; existing history was preserved.", e); }
        }
        foreach (var r in data.Retries)
        {
            // Retry IDs must be 32-digit GUIDs without hyphens, the form BeginRetry generates.
            if (!Guid.TryParseExact(r.RetryId, "N", out _) || r.Targets is null
                || r.ResultAttemptIds is null
                || !(r.Status is "Requested" or "Succeeded" or "Failed" or "Canceled"))
                throw new InvalidDataException("Invalid OCR retry history.");
        }
        return data;
    }

    /// <summary>
    /// Adds one attempt per metric inside a single locked write; a path and attempt ID pair already
    /// present is skipped, so registering the same metrics again adds nothing.
    /// </summary>
    public void RegisterAttempts(IEnumerable<OcrQualityMetrics> metrics, IReadOnlyList<string> outputs)
    {
        Mutate(data =>
        {
            foreach (var metric in metrics)
            {
                ValidateIdentity(metric.SourceSha256, metric.AttemptId);
                var inputPath = Path.GetFullPath(metric.InputFile);
                if (data.Attempts.Any(a =>
                    SamePath(a.InputFile, inputPath) && a.AttemptId == metric.AttemptId))
                    continue;
                // Links to the newest earlier attempt with the same path and identical source
                // hash; once the file content changes, the hash differs and the chain restarts
                // with no previous ID.
                var previous = data.Attempts.LastOrDefault(a => SamePath(a.InputFile, inputPath)
                    && a.SourceSha256 == metric.SourceSha256);
                var stem = PathHelpers.SafeFileStem(inputPath);
                // Outputs are assigned by file name: with a stem of scan, scan.docx and
                // scan_p2.txt are kept, while scanner.pdf is not.
                var files = outputs.Where(output =>
                        Path.GetFileNameWithoutExtension(output).Equals(stem, StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileNameWithoutExtension(output)
                            .StartsWith(stem + "_", StringComparison.OrdinalIgnoreCase))
                    .Select(Path.GetFullPath).ToArray();
                // Paths are stored in full form, in the copied metrics as well, so later path and
                // identity checks compare normalized values.
                data.Attempts.Add(new OcrReviewAttempt(inputPath, metric.SourceSha256, metric.AttemptId,
                    previous?.AttemptId, DateTimeOffset.UtcNow,
                    metric with { InputFile = inputPath }, files));
            }
        });
    }

    /// <summary>
    /// Appends a decision for one captured page and returns it; a bad identity, page, state or note
    /// throws before any file access.
    /// </summary>
    public OcrReviewDecision Save(OcrReviewEntry entry, OcrManualReviewState state, string note)
    {
        ValidateIdentity(entry.SourceSha256, entry.AttemptId);
        ValidateNote(note, state, entry.PageNumber);
        // The source is hashed twice: this check fails early without taking the lock, and the
        // repeat inside Mutate catches a file that changed while waiting for the mutex.
        if (!MatchesCurrentSource(entry))
            throw new IOException(
                "Source file changed or is unavailable; old review confirmation cannot be reused. Run OCR again.");
        OcrReviewDecision? decision = null;
        Mutate(data =>
        {
            if (!MatchesCurrentSource(entry))
                throw new IOException("Source changed before review could be saved; run OCR again.");
            // The entry must name a stored attempt whose page has an equal region and segmentation
            // mode, so a decision stays bound to the recognition settings that produced that page.
            if (!data.Attempts.Any(a => SamePath(a.InputFile, entry.InputFile)
                && a.AttemptId == entry.AttemptId && a.SourceSha256 == entry.SourceSha256
                && a.Metrics.Pages.Any(p => p.PageNumber == entry.PageNumber
                    && p.RecognitionRegion == entry.RecognitionRegion
                    && p.SegmentationMode == entry.SegmentationMode)))
                throw new InvalidDataException(
                    "No captured OCR attempt exists for this page. Run OCR again to obtain a bound result.");
            decision = new OcrReviewDecision(Path.GetFullPath(entry.InputFile), entry.SourceSha256,
                entry.PageNumber, entry.AttemptId, state, note, DateTimeOffset.UtcNow);
            data.Decisions.Add(decision);
        });
        // Assigned inside the lambda, and reached only when Mutate returned without throwing, so
        // it is set here.
        return decision!;
    }

    /// <summary>
    /// Fills the review fields of an entry from history. Passing data saves one Load per entry when
    /// many entries are decorated, and passing currentSha256 saves rehashing the source file.
    /// </summary>
    public OcrReviewEntry Decorate(OcrReviewEntry entry, OcrReviewData? data = null,
        string? currentSha256 = null)
    {
        data ??= Load();
        // LastOrDefault picks the newest decision for this page, so a later Save overrides an
        // earlier one without removing it.
        var decision = data.Decisions.LastOrDefault(d => SamePath(d.InputFile, entry.InputFile)
            && d.SourceSha256 == entry.SourceSha256 && d.AttemptId == entry.AttemptId
            && d.PageNumber == entry.PageNumber);
        var attempt = data.Attempts.FirstOrDefault(a => SamePath(
            a.InputFile, entry.InputFile) && a.AttemptId == entry.AttemptId
            && a.SourceSha256 == entry.SourceSha256);
        var retry = data.Retries.LastOrDefault(r => r.Targets.Any(t =>
            SamePath(t.InputFile, entry.InputFile) && t.SourceSha256 == entry.SourceSha256
            && t.AttemptId == entry.AttemptId && t.PageNumber == entry.PageNumber));
        // A supplied hash is compared case-sensitively, the same way MatchesCurrentSource compares
        // a freshly captured hash.
        bool sourceMatches = currentSha256 is null
            ? MatchesCurrentSource(entry)
            : string.Equals(currentSha256, entry.SourceSha256, StringComparison.Ordinal);
        // With a matching source, an entry that has no decision reads as Pending; with a changed
        // or unreadable source the state is null, while the last note is still returned.
        var state = sourceMatches
            ? decision?.State ?? OcrManualReviewState.Pending : (OcrManualReviewState?)null;
        return entry with { PreviousAttemptId = attempt?.PreviousAttemptId,
            ManualReviewState = state, ReviewNote = decision?.Note,
            SourceMatches = sourceMatches,
            RetryStatus = retry?.Status, RetryAttemptIds = retry?.ResultAttemptIds };
    }

    /// <summary>
    /// Records a Requested event that lists each selected page and returns its new ID for the later
    /// FinishRetry call.
    /// </summary>
    public string BeginRetry(IEnumerable<OcrReviewEntry> entries)
    {
        var id = Guid.NewGuid().ToString("N");
        var targets = entries.Select(e => new OcrReviewTarget(Path.GetFullPath(e.InputFile),
            e.SourceSha256, e.AttemptId, e.PageNumber)).ToArray();
        // Entries are materialized first, so an empty selection throws before anything is written.
        if (targets.Length == 0) throw new ArgumentException("Select at least one OCR page for retry.");
        Mutate(data => data.Retries.Add(new OcrReviewRetryEvent(id, "Requested", DateTimeOffset.UtcNow,
            targets, Array.Empty<string>())));
        return id;
    }

    /// <summary>
    /// The outcome and the result attempt IDs are checked before the lock is taken.
    /// </summary>
    public void FinishRetry(string id, string status, IReadOnlyList<string> attempts)
    {
        if (status is not ("Succeeded" or "Failed" or "Canceled"))
            throw new ArgumentException("Invalid OCR retry outcome.");

        foreach (var attempt in attempts)
            if (!Guid.TryParseExact(attempt, "N", out _))
                throw new ArgumentException("Invalid retry attempt identity.");
        Mutate(data =>
        {
            // Completion appends a second event with the same ID and copies the request's targets;
            // once any outcome exists, another FinishRetry for that ID throws, so each request
            // gets one outcome.
            var requested = data.Retries.FirstOrDefault(r => r.RetryId == id && r.Status == "Requested")
                ?? throw new InvalidDataException("OCR retry request not found.");
            if (data.Retries.Any(r => r.RetryId == id && r.Status != "Requested"))
                throw new InvalidDataException("OCR retry already has a recorded outcome.");
            data.Retries.Add(new OcrReviewRetryEvent(id, status, DateTimeOffset.UtcNow,
                requested.Targets, attempts));
        });
    }

    /// <summary>
    /// Rehashes the file on disk; a blank stored hash, or an IO or access error during capture,
    /// yields false, while other exceptions propagate.
    /// </summary>
    public static bool MatchesCurrentSource(OcrReviewEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.SourceSha256)) return false;
        try
        {
            return string.Equals(ConversionInputFingerprint.Capture(entry.InputFile).Sha256,
                entry.SourceSha256, StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Serializes writers across processes in the session: the mutex name is the SHA-256 of the
    /// upper-cased path in Base64, with slash and plus swapped for underscore and hyphen.
    /// </summary>
    private void Mutate(Action<OcrReviewData> mutation)
    {
        using var hash = SHA256.Create();
        var name = Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(_path.ToUpperInvariant()))).Replace('/', '_').Replace('+', '-');
        using var mutex = new Mutex(false, "Local\\Office3OcrReview-" + name);
        bool owned = false;
        try
        {
            // Waits up to 5 seconds; an abandoned mutex, left by a holder that ended without
            // releasing it, still grants ownership, so the write goes ahead.
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("OCR review history is busy; try saving again.");
            // Reloading under the lock makes each mutation apply to the latest file, not to a copy
            // that this or another process read earlier.
            var data = Load();
            mutation(data);
            var json = JsonSerializer.Serialize(data, JsonOptions);
            // A failure in the mutation or in these limits throws before the write, so the file
            // keeps its previous content.
            if (Encoding.UTF8.GetByteCount(json) > MaximumBytes
                || data.Attempts.Count > 10000
                || data.Decisions.Count > 50000
                || data.Retries.Count > 20000)
                throw new InvalidDataException(
                    "OCR review history is full; no existing history was removed.");
            AtomicFile.WriteAllText(_path, json, null);
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Requires a hash of exactly 64 lowercase hex digits and a GUID in N form, 32 hex digits
    /// without hyphens; null for either one fails.
    /// </summary>
    private static void ValidateIdentity(string? hash, string? attempt)
    {
        if (hash is null || !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[0-9a-f]{64}$",
            RegexOptions.CultureInvariant) || !Guid.TryParseExact(attempt, "N", out _))
            throw new InvalidDataException("Missing or invalid captured OCR source/attempt identity; run OCR again.");
    }

    /// <summary>
    /// Notes may be empty but not null or longer than 2000 characters, pages start at 1, and the
    /// state must be a defined enum value.
    /// </summary>
    private static void ValidateNote(string? note, OcrManualReviewState state, int page)
    {
        if (note is null || note.Length > 2000 || page < 1
            || !Enum.IsDefined(typeof(OcrManualReviewState), state))
            throw new ArgumentException(
                "Invalid review state, page or note; notes are limited to 2000 characters.");
        // Rejects a note where one of the listed credential words is followed by optional
        // whitespace and a colon, an equals sign or a full-width colon; for example Token: x fails
        // while token x passes.
        if (Regex.IsMatch(note, @"(password|密码|token|secret|api[_-]?key)\s*[:=：]",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw new ArgumentException("Review notes must not contain passwords or keys; write a short review comment only.");
    }

    /// <summary>
    /// Both sides are expanded to full paths and compared ignoring case, so relative and absolute
    /// spellings of one file match.
    /// </summary>
    private static bool SamePath(string first, string second) =>
        string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
}
