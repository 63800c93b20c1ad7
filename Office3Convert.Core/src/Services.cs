/*
 * Small helpers around conversion runs: an attempt record, a snapshot of which passwords a request
 * carried, a bounded wait for a running operation at shutdown, and path-length checks for the
 * operations listed in RequiresLegacySafePath. The checks project the longest path a run could
 * produce by adding a fixed staging overhead and worst-case file names to the target, then compare
 * it with the 250-character limit. Assess reports the result without throwing. DemandCompatible
 * throws before a run, using the conversion plan, and DemandActualOutputs rechecks the real
 * outputs after a run.
 */
namespace Office3Convert.Core;

/// <summary>
/// Describes one conversion attempt: its timing, status, optional HResult and the delay in
/// milliseconds.
/// </summary>
public sealed record TransientConversionAttempt(
    int Number,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    string Status,
    int? ErrorHResult,
    int DelayMilliseconds);
/// <summary>
/// Keeps only whether each password was non-empty, so the flags can be stored without holding the
/// secret text.
/// </summary>
public sealed record SecretPresenceOverride(
    bool HasInputPassword,
    bool HasOwnerPassword,
    bool HasUserPassword)
{
    public static SecretPresenceOverride Capture(ConversionRequest request)
        => new(
            !string.IsNullOrEmpty(request.InputPassword),
            !string.IsNullOrEmpty(request.OwnerPassword),
            !string.IsNullOrEmpty(request.UserPassword));
}

public sealed class ShutdownCoordinator
{
    /// <summary>
    /// Returns true when the operation is absent or finishes within the grace period and false on
    /// timeout. A zero or negative grace period returns false at once for an unfinished operation.
    /// </summary>
    public async Task<bool> WaitForCompletionAsync(Task activeOperation, TimeSpan gracePeriod, CancellationToken cancellationToken = default)
    {
        if (activeOperation is null || activeOperation.IsCompleted) return true;
        if (gracePeriod <= TimeSpan.Zero) return false;
        var timeout = Task.Delay(gracePeriod, cancellationToken);
        // Cancelling the token ends the delay early, so this branch throws
        // OperationCanceledException instead of reporting a plain timeout.
        if (await Task.WhenAny(activeOperation, timeout).ConfigureAwait(false) != activeOperation) { cancellationToken.ThrowIfCancellationRequested(); return false; }
        // Awaiting the finished operation rethrows any fault or cancellation from it instead of
        // returning true.
        await activeOperation.ConfigureAwait(false); return true;
    }
}

public static class ToolPathPolicy
{
    public const int LegacySafePathLimit = 250;
    /// <summary>
    /// The combined path is 40 characters whatever the separator (5 + 1 + 32 + 1 + 1), so the
    /// overhead is 41 once the separator before it is counted.
    /// </summary>
    internal static int TransactionPathOverhead => Path.Combine(".o3tx", new string('0', 32), "s").Length + 1;

    public static ToolPathAssessment Assess(ConversionRequest request, string path, string kind)
    {
        var full = Path.GetFullPath(path);
        // Operations outside the legacy list still get a projected length, but no limit is applied
        // and they always count as compatible.
        if (!RequiresLegacySafePath(request.Operation)) return new(full.Length, full.Length + TransactionPathOverhead, null, true, null);
        var length = full.Length + TransactionPathOverhead;
        string? issue = null;
        if (string.Equals(kind, "Directory", StringComparison.OrdinalIgnoreCase))
        {
            // For image output the page name is built with int.MaxValue as the page number to get
            // the longest possible name; other operations assume a 64-character name. Example:
            // output C:\out with a non-image operation gives 6 + 41 + 64 + 1 = 112.
            var imageName = request.Operation is ConversionOperation.PdfToPng or ConversionOperation.PdfToJpg || LegacyOfficeFormatPolicy.IsImage(request.Operation)
                ? PdfImageRenderer.BuildPageFileName(request.ImageFileNamePattern, PathHelpers.SafeFileStem(request.InputFiles[0]), int.MaxValue, request.Operation == ConversionOperation.PdfToJpg ? ".jpg" : ".png")
                : new string('x', 64);
            length += imageName.Length + 1;
        }
        else if (request.Operation is ConversionOperation.PdfToXlsx or ConversionOperation.PdfToExcelTypedData) length += 66;
        // Only the first issue is kept, checked in this order: staged output, inputs, private
        // temporary file, SWF tool.
        if (length > LegacySafePathLimit) issue = Issue(length, request.Operation.ToString() + " staged output", full);
        foreach (var input in request.InputFiles)
        {
            var fullInput = Path.GetFullPath(input);
            if (fullInput.Length > LegacySafePathLimit && issue is null) issue = Issue(fullInput.Length, request.Operation.ToString() + " input", fullInput);
        }
        // This branch and the image branch above read InputFiles[0], so they need at least one
        // input file.
        var privatePath = SecureTemporaryDirectory.ProjectPath(request.Operation is ConversionOperation.PdfToDoc or ConversionOperation.PdfToXls || LegacyOfficeFormatPolicy.IsImage(request.Operation) ? PathHelpers.SafeFileStem(request.InputFiles[0]) + ".docx" : "office-process.json");
        if (privatePath.Length > LegacySafePathLimit && issue is null) issue = Issue(privatePath.Length, request.Operation.ToString() + " private temporary file", privatePath);
        if (request.Operation == ConversionOperation.PdfToSwf)
        {
            var p2s = Path.GetFullPath(Path.Combine(request.ToolsDirectory, "p2s.exe"));
            if (p2s.Length > LegacySafePathLimit && issue is null) issue = Issue(p2s.Length, "SWF executable", p2s);
        }
        return new(full.Length, length, LegacySafePathLimit, issue is null, issue);
    }

    public static void DemandCompatible(ConversionRequest request)
    {
        // The plan is built first and only its first incompatible output is reported. Storage is
        // demanded only after every output passes.
        var plan = ConversionPlanBuilder.Build(request, null);
        var blocked = plan.Items.SelectMany(item => item.Outputs).FirstOrDefault(output => !output.IsCompatible);
        // This one message is matched exactly and raised as an IOException; any other blocking
        // issue becomes a PathTooLongException.
        if (blocked?.BlockingIssue == "Output path would overwrite a selected attachment file.")
            throw new IOException(blocked.BlockingIssue);
        if (blocked is not null) throw new PathTooLongException(blocked.BlockingIssue);
        ConversionStoragePolicy.Demand(plan.Storage);
    }

    internal static void DemandToolPath(string path, string role)
    {
        var fullPath = Path.GetFullPath(path);
        // A path of exactly 250 characters passes; one more character throws.
        if (fullPath.Length > LegacySafePathLimit) throw new PathTooLongException(Issue(fullPath.Length, role, fullPath));
    }

    internal static void DemandActualOutputs(ConversionOperation operation, IReadOnlyList<string> outputs)
    {
        if (!RequiresLegacySafePath(operation)) return;
        foreach (var output in outputs)
        {
            DemandToolPath(output, operation + " actual output");
            // Directory outputs are walked recursively, so every generated file under them is held
            // to the same limit.
            if (Directory.Exists(output)) foreach (var resource in Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories)) DemandToolPath(resource, operation + " generated resource");
        }
    }

    private static string Issue(int length, string role, string path) => $"The projected tool path is {length} characters, exceeding the safe {LegacySafePathLimit}-character limit for {role}: {path}";

    /// <summary>
    /// This overload needs no request and uses fixed overheads instead: 107 for a directory and 42
    /// otherwise. Example: a 150-character directory gives 257, which is over the limit, so the
    /// result is incompatible and carries a message.
    /// </summary>
    public static ToolPathAssessment Assess(ConversionOperation operation, string path, string kind)
    {
        var full = Path.GetFullPath(path);
        var length = full.Length + (string.Equals(kind, "Directory", StringComparison.OrdinalIgnoreCase) ? 107 : 42);
        if (!RequiresLegacySafePath(operation) || length <= LegacySafePathLimit) return new(full.Length, length, null, true, null);
        return new(full.Length, length, LegacySafePathLimit,
            false, $"The projected tool path is {length} characters, exceeding the safe {LegacySafePathLimit}-character limit for {operation}: {full}");
    }

    /// <summary>
    /// Operations that need Office qualify, as do the operations listed here.
    /// </summary>
    private static bool RequiresLegacySafePath(ConversionOperation operation)
        => operation.RequiresOffice()
           || operation is ConversionOperation.PdfToDoc or ConversionOperation.PdfToXls
               or ConversionOperation.PdfToLegacyDoc or ConversionOperation.PptToSwf or ConversionOperation.PdfToSwf or ConversionOperation.RarPackages or ConversionOperation.RarUnpackage
               or ConversionOperation.InstallMerge or ConversionOperation.InstallSplit
               or ConversionOperation.CopyPdfPages or ConversionOperation.MovePdfPages
               or ConversionOperation.PdfToDocxFinal or ConversionOperation.PdfToDocxEditable
               or ConversionOperation.PdfToWordEmbeddedImages or ConversionOperation.PdfToXlsx or ConversionOperation.PdfToExcelTypedData or ConversionOperation.PdfToHtml
               or ConversionOperation.MergePdf or ConversionOperation.BurstPdf
               or ConversionOperation.PdfToPng or ConversionOperation.PdfToJpg or ConversionOperation.OfficeFileToOneImage
               or ConversionOperation.PdfToImagesRawOneToOne or ConversionOperation.PdfToTextRawOneToOne;
}
