/*
 * Handles three console commands: a batch report summary, a PDF inspection and output-transaction
 * inspection or recovery. Each gets its data from a Core reader or worker and prints it either as
 * one JSON object or as readable lines. The PDF and transaction handlers return exit code 0 on
 * full success and 2 otherwise. The PDF handler also connects Ctrl+C to the worker's cancellation
 * token.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Runtime.Versioning;
using Office3Convert.Contracts;
using Office3Convert.Core;
using System.Collections.Concurrent;

static partial class Program
{
    /// <summary>
    /// Prints the summary as a JSON object (schema version 1) or as text lines, and returns right
    /// after the JSON. Categories are sorted by count, highest first, with ties broken by key. For
    /// example, {Io:3, Auth:3, Timeout:5} prints Timeout, Auth, Io.
    /// </summary>
    private static void WriteReportSummary(string path, bool jsonOutput)
    {
        var s = BatchReportSummaryReader.Read(path);
        if (jsonOutput) { WriteJson(new { schemaVersion = 1, command = "reportSummary", reportSummary = s }); return; }
        Console.WriteLine("Report: " + s.ReportPath); Console.WriteLine($"Batch: {s.BatchId}"); Console.WriteLine($"Operation: {s.Operation}"); Console.WriteLine($"Succeeded: {s.SucceededCount}/{s.TotalCount}"); Console.WriteLine($"Failed: {s.FailedCount}, Canceled: {s.CanceledCount}, Skipped: {s.SkippedCount}"); Console.WriteLine($"Total output bytes: {s.TotalOutputBytes}");
        if (s.ErrorCategoryCounts.Count > 0) { Console.WriteLine("Categories:"); foreach (var item in s.ErrorCategoryCounts.OrderByDescending(item => item.Value).ThenBy(item => item.Key)) Console.WriteLine($"  {item.Key}: {item.Value}"); }
        if (s.Suggestions.Count > 0) { Console.WriteLine("Suggestions:"); foreach (var item in s.Suggestions) Console.WriteLine($"  {item.ErrorCategory}: {item.Suggestion}"); }
    }
    /// <summary>
    /// Returns 0 only when the report is readable and not partial, otherwise 2. The same test
    /// appears at every return path.
    /// </summary>
    private static async Task<int> WritePdfInspectionAsync(string path, string password, bool jsonOutput, PdfInspectionOptions options)
    {
        // Setting args.Cancel to true stops Ctrl+C from ending the process. Instead the token is
        // cancelled, so the worker can stop and still return a report.
        using var cancellation = new CancellationTokenSource(); ConsoleCancelEventHandler cancel = (_, args) => { args.Cancel = true; cancellation.Cancel(); }; Console.CancelKeyPress += cancel;
        // The finally removes the handler before the using statement disposes the token source, so
        // a later Ctrl+C cannot cancel a disposed source.
        PdfInspectionResult report; try { report = await PdfInspectionWorker.InspectAsync(path, password, options, cancellation.Token).ConfigureAwait(false); } finally { Console.CancelKeyPress -= cancel; }
        if (jsonOutput) { WriteJson(new { schemaVersion = 2, command = "pdfInspection", pdfInspection = report }); return report.Readable && !report.Partial ? 0 : 2; }
        Console.WriteLine("PDF: " + report.Path);
        // The page-label and attachment listings each print their own output and return early,
        // without the general statistics below. The signature, link, form and annotation checks
        // print one count line each and then fall through to those statistics.
        if (report.PageLabels is { } labels)
        {
            Console.WriteLine("Source SHA256: " + labels.SourceSha256);
            foreach (var page in labels.Pages) Console.WriteLine($"Physical {page.PhysicalPage}: {page.LogicalLabel}");
            return report.Readable && !report.Partial ? 0 : 2;
        }
        if (report.Attachments is { } attachmentListing)
        {
            Console.WriteLine("Source SHA256: " + attachmentListing.SourceSha256);
            // DeclaredBytes may be null, which prints as "unknown". Invariant culture keeps the
            // digits free of locale formatting.
            foreach (var attachment in attachmentListing.Items) Console.WriteLine($"{attachment.Index}: {attachment.Name}; declared bytes {attachment.DeclaredBytes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown"}; type {attachment.Type}; exportable {attachment.Exportable}; {attachment.Reason}");
            return report.Readable && !report.Partial ? 0 : 2;
        }
        if (report.Signatures is { } signatures) Console.WriteLine($"Signature fields: {signatures.Fields.Count}; inspected pages {report.InspectedPageCount}; Partial {report.Partial}; Verification: NotVerified. Use --json for explicitly requested field names and locations. No certificate trust or signature validity is verified.");
        if (report.Links is { } links) Console.WriteLine($"Links: {links.Items.Count}; inspected pages {report.InspectedPageCount}; Partial {report.Partial}; Reason {report.StopReason ?? "complete"}. Use --json for explicitly requested targets. No link targets are opened.");
        if (report.Forms is { } forms) Console.WriteLine($"Form fields: {forms.Fields.Count}; inspected pages {report.InspectedPageCount}; Partial {report.Partial}; Reason {report.StopReason ?? "complete"}. Use --json for the explicitly requested field report. Password-field values are omitted.");
        if (report.Annotations is { } annotations) Console.WriteLine($"Annotations: {annotations.Items.Count}; inspected pages {report.InspectedPageCount}; Partial {report.Partial}; Reason {report.StopReason ?? "complete"}. Use --json for the explicitly requested annotation report including supported contents.");
        Console.WriteLine($"Readable: {report.Readable}"); Console.WriteLine($"Password required: {report.EncryptedOrPasswordRequired}");
        Console.WriteLine($"Bytes: {report.Bytes}"); Console.WriteLine($"Mode: {report.Mode}; Partial: {report.Partial}; Reason: {report.StopReason ?? "Complete"}");
        // Text, word and image counts cover only the pages inspected from FirstPage onward, not
        // the whole document.
        Console.WriteLine($"Inspected range: start {report.FirstPage}, completed {report.InspectedPageCount} pages; statistics cover only these pages.");
        Console.WriteLine("Pages: " + (report.PageCount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown"));
        Console.WriteLine("Text characters: " + (report.TextCharacters?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown")); Console.WriteLine("Words: " + (report.WordCount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown"));
        Console.WriteLine("Images: " + (report.ImageCount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown"));
        if (!string.IsNullOrWhiteSpace(report.ErrorMessage)) Console.WriteLine("Error: " + report.ErrorMessage);
        return report.Readable && !report.Partial ? 0 : 2;
    }
    /// <summary>
    /// Every "--json" argument is removed wherever it appears, and exactly two arguments must
    /// remain. For example, ["--json","--recover-transactions","out"] becomes
    /// ["--recover-transactions","out"].
    /// </summary>
    private static int RunTransactionCommand(string[] args)
    {
        var names = args.Where(argument => argument != "--json").ToArray();
        if (names.Length != 2 || names[0] is not ("--inspect-transactions" or "--recover-transactions"))
            throw new ArgumentException("Use --inspect-transactions <output-directory> or --recover-transactions <output-directory>, optionally with --json.");
        // Inspection runs for both commands. Recovery then works from this listing, not from a
        // second scan.
        var inspected = OutputTransactionRecovery.Inspect(names[1]);
        if (names[0] == "--inspect-transactions")
        {
            if (args.Contains("--json")) WriteJson(inspected);
            else foreach (var item in inspected.Transactions) Console.WriteLine($"{item.TransactionId}: {item.State}; {item.Phase}; {item.Reason}; {item.Directory}");
            return 0;
        }
        // Recovery refuses to run on a truncated listing, because transactions past the limit
        // would be missing from the identified set.
        if (inspected.Truncated) throw new IOException("Transaction list exceeded its limit; inspect a narrower output root before recovery.");
        // Only entries with a transaction id are passed to Recover. Entries without an id are not
        // recovered; they are attached to the result as protected entries.
        var identified = inspected.Transactions.Where(item => item.TransactionId is not null).Select(item => item.TransactionId!.Value).ToArray();
        // The with expression copies the recovery result and replaces only ProtectedEntries.
        // CancellationToken.None means Ctrl+C has no handler here.
        var result = OutputTransactionRecovery.Recover(names[1], identified, CancellationToken.None) with
        {
            ProtectedEntries = inspected.Transactions.Where(item => item.TransactionId is null).ToArray()
        };
        if (args.Contains("--json")) WriteJson(result);
        else
        {
            foreach (var item in result.Items) Console.WriteLine($"{item.TransactionId}: {item.Status}; {item.Reason}");
            // ProtectedEntries may be null, so it falls back to an empty collection.
            foreach (var item in result.ProtectedEntries ?? []) Console.WriteLine($"Protected: {item.Directory}; {item.Reason}");
        }
        // The exit code follows only the recovery result's Succeeded flag. Protected entries do
        // not affect it.
        return result.Succeeded ? 0 : 2;
    }
}
