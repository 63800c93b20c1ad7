/*
 * Builds and checks delivery manifests, which list each delivered file by a root-relative path
 * with its size and SHA-256. ExportFromReport reads a version 3 batch JSONL report, recomputes the
 * fingerprints of succeeded outputs, expands folder outputs into their files, hashes the files in
 * ordinal path order and writes the manifest through the output path policy. Load reads a manifest
 * within limits on size, count, hash format and duplicate paths. Verify loads a manifest and
 * compares each listed file under a delivery root. Resolve and RejectReparse check paths before
 * they are opened.
 */
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>What verification found for one manifest entry under the delivery root.</summary>
public enum DeliveryFileStatus
{
    Matched,
    Missing,
    /// <summary>
    /// Reported from the length alone; such a file is never hashed.
    /// </summary>
    SizeMismatch,
    HashMismatch
}

/// <summary>Outcome of checking a manifest signature against a trusted key fingerprint.</summary>
public enum DeliverySignatureStatus
{
    /// <summary>The key is the trusted one and the signature covers the manifest bytes.</summary>
    Valid,
    UntrustedKey,
    ManifestMismatch,
    SignatureMismatch
}

/// <summary>
/// Unsigned delivery manifests: export from a batch report (only outputs that still match the
/// fingerprints the batch recorded, relative to a delivery root) and offline verification of the
/// delivered files against the manifest.
/// </summary>
public static class DeliveryManifestStore
{
    /// <summary>
    /// A manifest may be at most 16 MiB and a report at most 64 MiB. Both Load and ExportFromReport
    /// enforce these limits, so a manifest Export writes can always be loaded.
    /// </summary>
    private const long MaxManifestBytes = 16 * 1024 * 1024, MaxReportBytes = 64L * 1024 * 1024;
    private const int MaxFiles = 100_000;
    /// <summary>
    /// Based on DesktopTaskImport.JsonOptions, indented for output, with nesting capped at 16
    /// levels so deeper JSON fails to parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(DesktopTaskImport.JsonOptions) { WriteIndented = true, MaxDepth = 16 };
    /// <summary>
    /// Web defaults give camel-case, case-insensitive property names, and the converter reads enums
    /// written as names, which matches the batch report's field style.
    /// </summary>
    private static readonly JsonSerializerOptions ReportJson = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    /// <summary>
    /// Only the fields export needs are read; any other properties on a report line are ignored.
    /// </summary>
    private sealed record ReportRow(int SchemaVersion, Guid BatchId, int Sequence, ConversionOperation Operation, string Status, IReadOnlyList<ConversionOutputValidationResult>? OutputValidationResults);

    /// <summary>Refuses a path when it, or a folder above it, is a link, junction or other reparse point.</summary>
    public static void RejectReparse(string path) => OwnedIntermediateFile.RejectReparse(path);

    /// <summary>The full path of a manifest entry; refuses rooted names, "..", "." and stream names, and anything outside the root.</summary>
    public static string Resolve(string deliveryRoot, string relativePath)
    {
        // Example: "a/b.pdf" passes, but "a//b", "./a", "a\b", "C:x" and "../x" are refused. The
        // ':' test blocks both drive prefixes and stream names, and since backslashes are refused,
        // manifests can only use '/'.
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath.Length > 1024 || Path.IsPathRooted(relativePath) || relativePath.Contains(':') || relativePath.Contains('\\')
            || relativePath.Split('/').Any(part => part.Length == 0 || part is "." or ".."))
            throw new InvalidDataException(UiText.T("清单文件相对路径无效。"));
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(deliveryRoot));
        string full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // After full-path normalization this prefix test is a second guard. A root that still ends
        // in a separator, such as a drive root, is used as it is so that no doubled separator
        // appears.
        if (!full.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(UiText.T("清单文件不在交付根目录内。"));
        return full;
    }

    public static DeliveryManifest Load(string manifestPath)
    {
        manifestPath = Path.GetFullPath(manifestPath); RejectReparse(manifestPath);
        using var stream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty and oversized files are refused before any parsing.
        if (stream.Length is < 1 or > MaxManifestBytes) throw new InvalidDataException(UiText.T("交付清单为空或超过16MiB。"));
        DeliveryManifest manifest;
        try { manifest = JsonSerializer.Deserialize<DeliveryManifest>(stream, Json) ?? throw new InvalidDataException(UiText.T("交付清单为空。")); }
        catch (JsonException) { throw new InvalidDataException(UiText.T("交付清单JSON无效。")); }
        // Paths are compared ignoring case, so "A.pdf" and "a.pdf" count as duplicates. A hash
        // must be exactly 64 hex digits, in either case.
        if (manifest.SchemaVersion != 1 || manifest.Files is null || manifest.Files.Count is < 1 or > MaxFiles
            || manifest.Files.Any(file => file is null || file.Bytes < 0 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(Uri.IsHexDigit) || file.Operations is null)
            || manifest.Files.Select(file => file.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count)
            throw new InvalidDataException(UiText.T("交付清单格式无效。"));
        // Paths are resolved against a placeholder root built from the manifest path, so only the
        // relative-path rules are tested here; Verify resolves each path again against the real
        // root.
        foreach (var file in manifest.Files) Resolve(manifestPath + ".root", file.RelativePath);
        return manifest;
    }

    /// <summary>Reads every listed file under the root; nothing is written.</summary>
    public static DeliveryVerification Verify(string manifestPath, string deliveryRoot, CancellationToken token = default, IProgress<DeliveryFileCheck>? progress = null)
    {
        var manifest = Load(manifestPath);
        string root = Path.GetFullPath(deliveryRoot); RejectReparse(root);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(UiText.T("交付根目录不存在。"));
        var checks = new List<DeliveryFileCheck>();
        foreach (var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            // A listed path that runs through a link throws and ends verification instead of
            // becoming a status.
            string path = Resolve(root, file.RelativePath); RejectReparse(path);
            DeliveryFileCheck check;
            if (!File.Exists(path)) check = new(file.RelativePath, DeliveryFileStatus.Missing, file.Bytes, null, file.PageCount);
            else
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The size is checked first, so hashing runs only on files of the recorded length.
                // Example: a file recorded at 1000 bytes that holds 999 gives SizeMismatch with
                // actual 999 and is not hashed. Hashes are compared ignoring case.
                check = stream.Length != file.Bytes ? new(file.RelativePath, DeliveryFileStatus.SizeMismatch, file.Bytes, stream.Length, file.PageCount)
                    : new(file.RelativePath, PlatformCompatibility.ToHexString(PlatformCompatibility.ComputeSha256(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase) ? DeliveryFileStatus.Matched : DeliveryFileStatus.HashMismatch, file.Bytes, stream.Length, file.PageCount);
            }
            // Progress is reported once per file, in manifest order, as each check completes.
            checks.Add(check); progress?.Report(check);
        }
        return new DeliveryVerification(checks);
    }

    /// <summary>
    /// Lists the outputs of the succeeded items of a version 3 batch JSONL report. Every output must
    /// lie under the delivery root and still match the fingerprint the batch recorded, else nothing
    /// is written. The manifest is placed by the output policy; SkipExisting leaves one that exists.
    /// </summary>
    public static DeliveryManifestExport ExportFromReport(string reportPath, string deliveryRoot, string manifestPath, OutputPathPolicy policy, CancellationToken token = default)
    {
        reportPath = Path.GetFullPath(reportPath); RejectReparse(reportPath);
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(deliveryRoot)); RejectReparse(root);
        manifestPath = Path.GetFullPath(manifestPath); RejectReparse(manifestPath);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(UiText.T("交付根目录不存在。"));
        if (!Path.GetExtension(manifestPath).Equals(".json", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(UiText.T("交付清单使用.json文件。"));
        // Oversized reports are refused before any line is read.
        if (new FileInfo(reportPath).Length > MaxReportBytes) throw new InvalidDataException(UiText.T("批次报告超过64MiB。"));
        var files = new Dictionary<string, (string Path, List<DeliveryOperationRef> Operations, int? Pages)>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadLines(reportPath))
        {
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(line)) continue;
            ReportRow row;
            try { row = JsonSerializer.Deserialize<ReportRow>(line, ReportJson) ?? throw new InvalidDataException(UiText.T("批次报告行为空。")); }
            catch (JsonException) { throw new InvalidDataException(UiText.T("批次报告JSON无效。")); }
            // A row of any other version aborts the whole export, even after earlier rows were
            // accepted, and nothing has been written by then.
            if (row.SchemaVersion != 3) throw new InvalidDataException(UiText.T("交付清单只接受第3版批次JSONL报告。"));
            // Only the exact, case-sensitive status "Succeeded" contributes files.
            if (row.Status != "Succeeded") continue;
            foreach (var output in row.OutputValidationResults ?? [])
            {
                string path = Path.GetFullPath(output.Path); RejectReparse(path);
                // The fingerprint is recomputed from disk now, so an output changed since the
                // batch, or one with no recorded fingerprint, aborts the export.
                if (output.Fingerprint is null || ConversionOutputFingerprintFactory.Create(path) != output.Fingerprint) throw new IOException(UiText.T("输出与批次记录的指纹不符：") + path);
                // A folder output contributes every file beneath it, sorted ordinally; a file
                // output contributes only itself.
                var members = Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).OrderBy(item => item, StringComparer.Ordinal).ToArray() : [path];
                foreach (var member in members)
                {
                    // A member outside the root gives a relative path starting with "..", which
                    // Resolve refuses, aborting the export.
                    string relative = Path.GetRelativePath(root, member).Replace(Path.DirectorySeparatorChar, '/');
                    Resolve(root, relative);
                    // A file reached by several rows gets one entry with their operations
                    // gathered. Its page count comes from the first row that lists it, and only
                    // when the member is the output itself and that output's kind is "PDF".
                    if (!files.TryGetValue(relative, out var entry)) files[relative] = entry = (member, [], member == path && output.Kind == "PDF" ? output.Count : null);
                    entry.Operations.Add(new DeliveryOperationRef(row.BatchId, row.Sequence, row.Operation));
                }
            }
        }
        // No deliverable file, or more than 100,000 of them, aborts the export.
        if (files.Count is < 1 or > MaxFiles) throw new InvalidDataException(UiText.T("批次报告没有可交付的成功输出。"));
        if (files.Values.Any(file => file.Path.Equals(manifestPath, StringComparison.OrdinalIgnoreCase))) throw new IOException(UiText.T("清单不能覆盖交付文件。"));
        // Entries are sorted ordinally by relative path, so manifest order is stable. ToArray
        // makes every file get hashed here, before anything is written.
        var listed = files.OrderBy(file => file.Key, StringComparer.Ordinal).Select(file =>
        {
            token.ThrowIfCancellationRequested();
            RejectReparse(file.Value.Path);
            using var stream = new FileStream(file.Value.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return new DeliveryFile(file.Key, stream.Length, PlatformCompatibility.ToHexString(PlatformCompatibility.ComputeSha256(stream)), file.Value.Pages, file.Value.Operations);
        }).ToArray();
        var json = JsonSerializer.Serialize(new DeliveryManifest(1, DateTimeOffset.UtcNow, listed), Json);
        // The size cap is checked on the serialized text, so Load will accept whatever is written.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxManifestBytes) throw new InvalidDataException(UiText.T("交付清单超过16MiB。"));
        token.ThrowIfCancellationRequested();
        string target;
        // When the policy refuses because a manifest already exists, the export returns the
        // requested path with true in its last field and writes nothing.
        try { target = PathHelpers.ReserveOutputFilePath(Path.GetDirectoryName(manifestPath)!, Path.GetFileName(manifestPath), policy); }
        catch (OutputAlreadyExistsException) { return new DeliveryManifestExport(manifestPath, listed.Length, listed.Sum(file => file.Bytes), true); }
        // The target chosen by the policy may differ from manifestPath, and the returned result
        // carries the path actually written.
        AtomicFile.WriteAllText(target, json);
        return new DeliveryManifestExport(target, listed.Length, listed.Sum(file => file.Bytes), false);
    }
}
