/*
 * Keeps an index file that links watched-folder conversions to their batch-summary reports, and
 * rebuilds per-file execution statistics from that index and the receipt file. TryRecord appends
 * one hashed reference per batch, rewriting the whole index atomically, and returns an error code
 * instead of throwing. Read re-checks every reference and report hash, turns entries that fail
 * into traces carrying an issue code, then counts receipts and how many have no matching valid
 * trace. Both directions confine every path to the spec's output directory and refuse reparse
 * points, and reads are capped by size, a total byte budget and a five-second clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
namespace Office3Convert.Core;
public static class WatchedFolderStatistics
{
    /// <summary>
    /// Limits shared by writing and reading: the record count, the index and receipt file size, and
    /// the size of a single report.
    /// </summary>
    public const int MaxRecords = 10000, MaxIndexBytes = 10 * 1024 * 1024, MaxReportBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Total bytes one Read call may load across the index, all reports and the receipts before
    /// Guard aborts it.
    /// </summary>
    const long MaxReadBytes = 64L * 1024 * 1024;
    public static string GetIndexPath(WatchedFolderSpec spec)
    {
        // The index sits beside the receipt file, with the receipt marker in the file name swapped
        // for the statistics marker.
        var rp = WatchedFolderRunner.GetReceiptPath(spec); var d = Path.GetDirectoryName(rp);
        return Path.Combine(d, Path.GetFileName(rp).Replace(".office3-watch-receipts-", ".office3-watch-statistics-"));
    }
    public static WatchedFolderStatisticsSnapshot ReadGroupProfile(WatchedFolderProfile profile, CancellationToken token = default)
    {
        // Resolves the single profile against the current directory through the group store, so
        // relative paths resolve the same way as for a group.
        var resolved = WatchedFolderGroupStore.Resolve(new WatchedFolderGroupSpec { Profiles = new[] { profile } }, Directory.GetCurrentDirectory());
        return Read(resolved.Profiles.Single().Spec, token);
    }
    /// <summary>
    /// Returns null on success, otherwise a short error code; any exception, including a path or
    /// size check, collapses to StatisticsRecordUnavailable.
    /// </summary>
    internal static string? TryRecord(WatchedFolderSpec spec, string input, string sourceHash, Guid batchId, string reportPath)
    {
        try
        {
            // Both the index and the report must sit under the output directory and pass the
            // reparse-point walk before anything is read.
            var index = GetIndexPath(spec); var root = Path.GetFullPath(spec.OutputDirectory); DemandPath(index, root); DemandPath(reportPath, root);
            // The report's hash is stored so that Read can later detect a report that has changed
            // or been replaced.
            var bytes = ReadBytes(reportPath, MaxReportBytes);
            var entry = new WatchedFolderStatisticsReference(batchId, Path.GetFullPath(input), sourceHash, Path.GetFullPath(reportPath), Hash(bytes));
            ValidateReference(entry, spec);
            var current = File.Exists(index) ? ReadIndex(ReadBytes(index, MaxIndexBytes)) : new WatchedFolderStatisticsIndex(1, Array.Empty<WatchedFolderStatisticsReference>());
            // A batch id may appear only once; a second record for the same batch is refused
            // rather than overwriting the first.
            if (current.Records.Any(r => r.BatchId == batchId)) return "StatisticsDuplicateBatch";
            if (current.Records.Count >= MaxRecords) return "StatisticsRecordLimit";
            // The whole index is serialized again with the new entry appended, and its size is
            // checked before it is written.
            var value = new WatchedFolderStatisticsIndex(1, current.Records.Append(entry).ToArray()); var text = JsonSerializer.Serialize(value, DesktopTaskImport.JsonOptions);
            if (Encoding.UTF8.GetByteCount(text) > MaxIndexBytes) return "StatisticsSizeLimit";
            AtomicFile.WriteAllText(index, text);
            return null;
        }
        catch (Exception) { return "StatisticsRecordUnavailable"; }
    }
    public static WatchedFolderStatisticsSnapshot Read(WatchedFolderSpec spec, CancellationToken token = default)
    {
        var receiptPath = WatchedFolderRunner.GetReceiptPath(spec); var indexPath = GetIndexPath(spec);
        // Counts stay null unless the receipt file parses and passes validation, so callers can
        // tell "unknown" from zero.
        var traces = new List<WatchedFolderExecutionTrace>(); var exceptions = new List<string>(); int? success = null, failed = null, remaining = null;
        var clock = Stopwatch.StartNew(); long readBytes = 0, duration = 0;
        // Called before and after each read, so the clock and the byte budget are checked
        // throughout the loop and not only at the start.
        void Guard()
        {
            token.ThrowIfCancellationRequested();
            if (clock.Elapsed.TotalSeconds > 5 || readBytes > MaxReadBytes) throw new InvalidDataException("StatisticsReadLimit");
        }
        byte[] GuardedRead(string path, int maximum) { Guard(); DemandPath(path, spec.OutputDirectory); var bytes = ReadBytes(path, maximum); readBytes += bytes.Length; Guard(); return bytes; }
        try
        {
            Guard(); DemandPath(receiptPath, spec.OutputDirectory); DemandPath(indexPath, spec.OutputDirectory);
            if (!File.Exists(indexPath)) exceptions.Add("NoStatisticsIndex_HistoricalAttemptsUnknown");
            else
            {
                // An index holding exactly MaxRecords entries is reported, because TryRecord
                // refuses any further batch once that count is reached.
                var index = ReadIndex(GuardedRead(indexPath, MaxIndexBytes)); var batches = new HashSet<Guid>(); if (index.Records.Count == MaxRecords) exceptions.Add("StatisticsRecordLimit");
                foreach (var entry in index.Records)
                {
                    Guard(); WatchedFolderExecutionTrace trace;
                    try
                    {
                        // A repeated batch id keeps only its first trace and is reported once,
                        // since exceptions are made distinct at the end.
                        ValidateReference(entry, spec); if (!batches.Add(entry.BatchId)) { exceptions.Add("DuplicateBatchReference"); continue; }
                        var reportBytes = GuardedRead(entry.ReportPath, MaxReportBytes); if (Hash(reportBytes) != entry.ReportSha256) throw new InvalidDataException();
                        // The checked sum turns an overflow into an exception, so that entry is
                        // recorded as an invalid report instead of wrapping.
                        trace = ReadReport(reportBytes, entry, spec); duration = checked(duration + trace.DurationMs!.Value); traces.Add(trace);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception) { traces.Add(new WatchedFolderExecutionTrace(entry?.BatchId ?? Guid.Empty, entry?.InputFile ?? "", entry?.SourceSha256 ?? "", entry?.ReportPath ?? "", null, null, null, null, "ReportMissingChangedOrInvalid")); }
                }
            }
            if (!File.Exists(receiptPath)) exceptions.Add("ReceiptFileMissing");
            else
            {
                var receipts = JsonSerializer.Deserialize<List<WatchedFolderReceipt>>(GuardedRead(receiptPath, MaxIndexBytes), DesktopTaskImport.JsonOptions) ?? throw new InvalidDataException();
                // A single bad receipt rejects the whole file: an unknown status, a malformed
                // hash, an input outside the input directory or inside the output directory, or
                // two receipts for the same full path compared case-insensitively.
                if (receipts.Count > MaxRecords || receipts.Any(r => r is null || r.Status is not ("Succeeded" or "Failed") || !IsHash(r.SourceSha256) || !Within(r.InputFile, spec.InputDirectory) || Within(r.InputFile, spec.OutputDirectory)) || receipts.Select(r => Path.GetFullPath(r.InputFile)).Distinct(StringComparer.OrdinalIgnoreCase).Count() != receipts.Count) throw new InvalidDataException();
                success = receipts.Count(r => r.Status == "Succeeded"); failed = receipts.Count - success.Value;
                // Only traces without an issue count as linked; a Skipped report is matched as
                // Failed, and Canceled reports never match a receipt.
                var linked = new HashSet<string>(traces.Where(r => r.Issue is null).Select(r => Key(r.InputFile, r.SourceSha256, r.Status == "Skipped" ? "Failed" : r.Status!)), StringComparer.Ordinal);
                // Example: a Succeeded receipt for c:\in\a.docx is linked only if a valid trace
                // has the same path, hash and Succeeded status.
                remaining = receipts.Count(receipt => !linked.Contains(Key(receipt.InputFile, receipt.SourceSha256, receipt.Status)));
                Guard();
            }
        }
        catch (OperationCanceledException) { exceptions.Add("Canceled"); }
        catch (Exception) { exceptions.Add(clock.Elapsed.TotalSeconds > 5 || readBytes > MaxReadBytes ? "StatisticsReadLimit" : "StatisticsMetadataUnavailable"); }
        return new WatchedFolderStatisticsSnapshot(receiptPath, indexPath, traces.ToArray(), success, failed, remaining, exceptions.Distinct().ToArray());
    }
    /// <summary>
    /// Accepts only schema version 1 with a non-null list of at most MaxRecords entries, none of
    /// them null.
    /// </summary>
    static WatchedFolderStatisticsIndex ReadIndex(byte[] bytes) { var value = JsonSerializer.Deserialize<WatchedFolderStatisticsIndex>(bytes, DesktopTaskImport.JsonOptions) ?? throw new InvalidDataException(); if (value.SchemaVersion != 1 || value.Records is null || value.Records.Count > MaxRecords || value.Records.Any(r => r is null)) throw new InvalidDataException(); return value; }
     static WatchedFolderExecutionTrace ReadReport(byte[] bytes, WatchedFolderStatisticsReference entry, WatchedFolderSpec spec)
     {
        using var doc = JsonDocument.Parse(bytes); var root = doc.RootElement;
        // The whole report must parse as a single JSON object with no repeated property names, the
        // entry's batch id, sequence 1 and the spec's operation.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != root.EnumerateObject().Count() || root.GetProperty("batchId").GetGuid() != entry.BatchId || root.GetProperty("sequence").GetInt32() != 1 || !string.Equals(root.GetProperty("operation").GetString(), spec.Task.Operation, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
        var inputs = root.GetProperty("inputFiles"); if (inputs.GetArrayLength() != 1 || !string.Equals(Path.GetFullPath(inputs[0].GetString()!), entry.InputFile, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
        // The report's output directory may equal the spec's output directory or lie below it.
        var output = Path.GetFullPath(root.GetProperty("outputDirectory").GetString()!); if (!output.Equals(Path.GetFullPath(spec.OutputDirectory), StringComparison.OrdinalIgnoreCase) && !Within(output, spec.OutputDirectory)) throw new InvalidDataException();
        // The fingerprint is computed again from the current task and this single input, so a
        // report written under different task settings does not match.
        var fingerprint = ConversionRequestFingerprint.Compute(spec.Task.ToRequest(new[] { entry.InputFile }, output));
        if (root.GetProperty("requestFingerprint").GetString() != fingerprint) throw new InvalidDataException();
        string status = root.GetProperty("status").GetString()!; long d = root.GetProperty("durationMs").GetInt64(); var started = root.GetProperty("startedAt").GetDateTimeOffset(); var finished = root.GetProperty("finishedAt").GetDateTimeOffset();
        if (status is not ("Succeeded" or "Failed" or "Canceled" or "Skipped") || d < 0 || finished < started) throw new InvalidDataException();
        return new WatchedFolderExecutionTrace(entry.BatchId, entry.InputFile, entry.SourceSha256, entry.ReportPath, status, d, started, finished, null);
     }
     /// <summary>
     /// The report's file name must begin with "batch-summary-" followed by the batch id as 32 hex
     /// digits, and end in .jsonl.
     /// </summary>
     static void ValidateReference(WatchedFolderStatisticsReference entry, WatchedFolderSpec spec) { if (entry.BatchId == Guid.Empty || !IsHash(entry.SourceSha256) || !IsHash(entry.ReportSha256) || !Path.IsPathRooted(entry.InputFile) || !Within(entry.InputFile, spec.InputDirectory) || Within(entry.InputFile, spec.OutputDirectory) || !Path.GetFileName(entry.ReportPath).StartsWith("batch-summary-" + entry.BatchId.ToString("N"), StringComparison.OrdinalIgnoreCase) || !Path.GetExtension(entry.ReportPath).Equals(".jsonl", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(); DemandPath(entry.ReportPath, spec.OutputDirectory); }
     /// <summary>
     /// The length is checked again after copying because the file is opened with shared access and
     /// may grow between the two checks.
     /// </summary>
     static byte[] ReadBytes(string path, int maximum) { using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); if (f.Length > maximum) throw new InvalidDataException(); using var m = new MemoryStream(); f.CopyTo(m); if (m.Length > maximum) throw new InvalidDataException(); return m.ToArray(); }
     /// <summary>
     /// Accepts only 64 lowercase hex digits, the form that Hash produces; uppercase hex is
     /// rejected.
     /// </summary>
     static bool IsHash(string? value) => value is { Length: 64 } && value.All(c => "0123456789abcdef".Contains(c));
     static string Hash(byte[] bytes) { using var sha = SHA256.Create(); return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2"))); }
     /// <summary>
     /// The trailing separator makes the test strict: with root c:\out, c:\out\a passes, but
     /// c:\output\a and c:\out itself do not.
     /// </summary>
     static bool Within(string path, string root) { var file = Path.GetFullPath(path); var full = Path.GetFullPath(root).TrimEnd('\\', '/'); return file.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
     /// <summary>
     /// Walks from the path up to the drive root, so a link or junction in any existing ancestor,
     /// not only the file itself, is refused.
     /// </summary>
     static void DemandPath(string path, string root) { if (!Path.IsPathRooted(path) || !Within(path, root)) throw new InvalidDataException(); for (var p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p)) if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(); }
     /// <summary>
     /// Example: c:\in\a.docx, its hash and Succeeded give "C:\IN\A.DOCX|hash|Succeeded"; the path
     /// is upper-cased to match case-insensitively.
     /// </summary>
     internal static string Key(string input, string sha, string status) => Path.GetFullPath(input).ToUpperInvariant() + "|" + sha + "|" + status;
}
