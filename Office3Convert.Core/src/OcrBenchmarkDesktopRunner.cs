/*
 * Validates an OCR benchmark manifest, runs a bundled PowerShell benchmark script against the
 * confirmed cases through the product CLI, and reads back the script's JSON summary. Preview
 * parses the manifest under size and schema limits and resolves case paths against the manifest's
 * folder; LocalPath rejects network locations. RunAsync repeats Preview and compares the manifest
 * hash with the caller's confirmed preview. It then holds read handles on every input while the
 * script runs and compares fingerprints again before trusting ReadReport. Only after these checks
 * does it write a context ledger of hashes into the output directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>
/// Cer and Wer are the aggregate rates from summary.json and are null when the key is absent or
/// JSON null.
/// </summary>
public sealed record OcrBenchmarkDesktopResult(
    string Directory, int ExitCode, OcrBenchmarkCorpusKind CorpusKind,
    double? Cer, double? Wer, IReadOnlyList<OcrBenchmarkCaseView> Cases);

public static class OcrBenchmarkDesktopRunner
{
    /// <summary>
    /// Throws InvalidDataException for any violation, so a caller never receives a partially parsed
    /// case list.
    /// </summary>
    public static OcrBenchmarkManifestPreview Preview(string manifest)
    {
        manifest = LocalPath(manifest);
        using var stream = new FileStream(manifest, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Length is checked before parsing, so a file over 1,048,576 bytes is rejected without
        // reading its JSON.
        if (stream.Length > 1024 * 1024) throw new InvalidDataException(UiText.T("OCR基准manifest安全上限1MiB。"));
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // The case count must be between 1 and 50 inclusive.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("schemaVersion", out var schema)
            || schema.GetInt32() != 1 || !root.TryGetProperty("cases", out var cases)
            || cases.ValueKind != JsonValueKind.Array || cases.GetArrayLength() is < 1 or > 50)
            throw new InvalidDataException(UiText.T("请选择schemaVersion=1、含1～50用例的明确manifest；缺语料不能认证。"));
        var baseDirectory = Path.GetDirectoryName(manifest)!;
        // Relative paths resolve against the manifest's folder, not the process working directory.
        // Both forms pass through LocalPath, so a case pointing at a share fails here.
        string Resolve(string path) => LocalPath(Path.IsPathRooted(path) ? path : Path.Combine(baseDirectory, path));
        var parsed = new List<OcrBenchmarkInput>(); var seenOutput = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in cases.EnumerateArray())
        {
            string String(string name) => item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()! : throw new InvalidDataException(UiText.T("manifest缺少字段：") + name);
            // Each ID maps to a result folder name, e.g. "scan 01/a" becomes "scan_01_a". Because
            // seenOutput ignores case, IDs "a b" and "A_B" collide and are rejected rather than
            // sharing one folder.
            var id = String("id"); var folder = Regex.Replace(id, "[^A-Za-z0-9._-]", "_");
            if (id is not { Length: >= 1 and <= 80 } || folder is "." or ".." || !seenOutput.Add(folder))
                throw new InvalidDataException(UiText.T("用例ID无效或映射到重复结果目录。"));
            var input = Resolve(String("inputPath")); var reference = Resolve(String("referenceTextPath"));
            // pageRange is optional, and both a missing key and JSON null become an empty string.
            var language = String("language"); var pages = item.TryGetProperty("pageRange", out var p) ? p.GetString() ?? "" : "";
            // Both thresholds are required numbers. They are later checked to be finite and
            // non-negative.
            var cer = item.GetProperty("maxCer").GetDouble(); var wer = item.GetProperty("maxWer").GetDouble();
            // 先完成全部 schema 边界校验，再暴露 manifest。
            if (!Path.GetExtension(input).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(input) || new FileInfo(input).Length > 256 * 1024 * 1024
                || !File.Exists(reference) || new FileInfo(reference).Length > 64 * 1024
                || language is not { Length: >= 1 and <= 80 } || pages.Length > 200
                || !Finite(cer) || !Finite(wer) || cer < 0 || wer < 0)
                throw new InvalidDataException(UiText.T("用例缺源PDF/人工基准或超过安全上限，不能开始；参考文本限64KiB，阈值须为非负有限值。"));
            // Called only so that a malformed range throws during preview; the parsed indexes are
            // not kept.
            if (pages.Length > 0) PdfPageRangeParser.ParsePageIndexes(pages, 10000);
            parsed.Add(new OcrBenchmarkInput(id, input, reference, language, pages, cer, wer));
        }
        // The manifest's SHA-256 becomes the token RunAsync compares to detect edits made after
        // confirmation.
        return new(manifest, ConversionInputFingerprint.Capture(manifest).Sha256, parsed);
    }

    /// <summary>
    /// Requires explicit user confirmation, a pwsh.exe PowerShell, an existing CLI and a new or
    /// empty local output directory.
    /// </summary>
    public static async Task<OcrBenchmarkDesktopResult> RunAsync(
        OcrBenchmarkManifestPreview confirmed, string cli, string powerShell, string tools, string output,
        OcrBenchmarkCorpusKind kind, bool userConfirmed, OcrEnginePreference engine = OcrEnginePreference.Auto,
        int dpi = 144, IToolRunner? runner = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!userConfirmed) throw new InvalidOperationException(UiText.T("请明确确认manifest列出的输入、人工基准文本和语料类型后开始。"));
        // DPI must lie in 36–600 inclusive; the default 144 passes.
        if (!Enum.IsDefined(typeof(OcrBenchmarkCorpusKind), kind) || !Enum.IsDefined(typeof(OcrEnginePreference), engine) || dpi is < 36 or > 600)
            throw new ArgumentException(UiText.T("语料类型、引擎或DPI无效。"));
        cli = LocalPath(cli); powerShell = LocalPath(powerShell); output = LocalPath(output);
        if (!File.Exists(cli) || !File.Exists(powerShell) || !Path.GetFileName(powerShell).Equals("pwsh.exe", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException(UiText.T("基准脚本需要明确可用的CLI及PowerShell7 pwsh.exe；Win7自带PS2不能执行。"));
        // Re-previewing also re-checks file existence and size limits. A manifest edited since
        // confirmation changes the hash and stops the run.
        var current = Preview(confirmed.ManifestPath);
        if (current.ManifestSha256 != confirmed.ManifestSha256) throw new IOException(UiText.T("manifest已变化，请重新预览并确认。"));
        // The manifest comes first, then each case's PDF and reference. Duplicates are dropped
        // case-insensitively, so a reference shared by two cases is opened only once.
        var inputPaths = new[] { current.ManifestPath }.Concat(current.Cases.SelectMany(c => new[] { c.InputPath, c.ReferenceTextPath }))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Example: output "C:\out\" is trimmed to "C:\out", so "C:\out\a.pdf" is refused.
        // "C:\outside\a.pdf" passes because a separator is appended before the prefix test.
        var normalizedOutput = output.TrimEnd(Path.DirectorySeparatorChar);
        if (inputPaths.Any(path => path.StartsWith(normalizedOutput + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || path.Equals(output, StringComparison.OrdinalIgnoreCase))
            || Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
            throw new IOException(UiText.T("请使用全新或空结果目录，不能包含输入或人工基准，不能覆盖以前评测。"));
        // OCR文本独立于普通副本授权。
        foreach (var input in current.Cases)
            IndependentContentPermissions.DemandCurrent(IndependentContentKind.OcrText, input.InputPath, output);
        // After protocol gates; also bounds a hung/non-owned PowerShell process.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source cancels on either the caller's token or ten minutes, whichever comes
        // first.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        // Preview的指纹只是UI快照。真正启动CLI前必须持有每个明确确认过的PDF/人工基准，阻止预览与
        // 进程之间的改名、替换或追加；绝不递归监听或接受未声明文件。
        var guards = new List<FileStream>();
        // The finally block disposes every opened guard, including when opening a later path
        // throws.
        try
        {
            foreach (var path in inputPaths)
                guards.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            // Fingerprints are taken after the guards are open, because FileShare.Read keeps other
            // processes from writing these files until the guards are disposed.
            var fingerprints = ConversionInputFingerprint.Capture(inputPaths);
            using (var scratch = SecureTemporaryDirectory.Create("ocr-benchmark-desktop"))
            {
                var script = scratch.GetPath("Run-OcrBenchmark.ps1");
                using (var source = typeof(OcrBenchmarkDesktopRunner).Assembly.GetManifestResourceStream("Office3Convert.OcrBenchmark.ps1")
                    ?? throw new FileNotFoundException(UiText.T("内置基准脚本缺失。")))
                using (var target = File.Create(script)) source.CopyTo(target);
                // manifest交给真实产品CLI，因此用UTF-8无BOM。
                var config = scratch.GetPath("confirmed-manifest.json");
                // The rewritten manifest carries absolute resolved paths, so the script does not
                // depend on the original manifest folder.
                File.WriteAllText(config, JsonSerializer.Serialize(new { schemaVersion = 1, cases = current.Cases.Select(
                    c => new { id = c.Id, inputPath = c.InputPath, referenceTextPath = c.ReferenceTextPath,
                               language = c.Language, pageRange = c.PageRange, maxCer = c.MaxCer, maxWer = c.MaxWer }) }),
                    new UTF8Encoding(false));
                // ToolsDirectory is made absolute because the process runs with the scratch folder
                // as its working directory.
                var args = new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-File", script,
                    "-ManifestPath", config, "-CliPath", cli, "-OutputDirectory", output, "-Engine", engine.ToString(),
                    "-Preprocessing", "None", "-Dpi", dpi.ToString(CultureInfo.InvariantCulture), "-ToolsDirectory", Path.GetFullPath(tools),
                    "-RequireCaseThresholds" };
                var result = await (runner ?? new ToolRunner())
                    .RunAsync(powerShell, args, scratch.Path, timeout.Token).ConfigureAwait(false);
                // Only exit codes 0, 2 and 3 are accepted, and only together with a summary.json;
                // anything else throws with the code appended.
                if (result.ExitCode is not (0 or 2 or 3) || !File.Exists(Path.Combine(output, "summary.json")))
                    throw new InvalidOperationException(UiText.T("基准脚本未生成有效报告；检查CLI、PowerShell7或缺失语料，不能声称通过。退出码：") + result.ExitCode);
                // CLI完成后，预览时的输入集合必须仍匹配。
                if (!fingerprints.SequenceEqual(ConversionInputFingerprint.Capture(inputPaths)))
                    throw new IOException(UiText.T("评测输入或人工基准已变化，不能复用结果。"));
                // The corpus kind is the caller's declaration and is copied into the result, not
                // read from the report.
                var report = ReadReport(output, result.ExitCode, kind);
                // IDs must match in count and in order, not just as a set.
                if (!report.Cases.Select(c => c.Id).SequenceEqual(current.Cases.Select(c => c.Id)))
                    throw new InvalidDataException(UiText.T("报告用例与明确确认的manifest不匹配。"));
                // Preview摘要不是来源授权；另写独立context ledger。
                var benchmarkContext = new
                {
                    schemaVersion = 1, corpusKind = kind.ToString(), acceptanceEvidence = kind is
                        OcrBenchmarkCorpusKind.UserDeclaredAuthorizedReal,
                    confirmationAggregated = false, manifestSha256 = current.ManifestSha256,
                    benchmarkScriptSha256 = ConversionInputFingerprint.Capture(script).Sha256,
                    cliSha256 = ConversionInputFingerprint.Capture(cli).Sha256,
                    exitCode = result.ExitCode, summarySha256 = ConversionInputFingerprint.Capture(Path.Combine(output, "summary.json")).Sha256
                };
                // Written last, so the ledger exists only for runs that passed every check.
                // acceptanceEvidence is true only for UserDeclaredAuthorizedReal.
                AtomicFile.WriteAllText(Path.Combine(output, "desktop-benchmark-context.json"),
                    JsonSerializer.Serialize(benchmarkContext, DesktopTaskImport.JsonOptions));
                return report;
            }
        }
        finally { guards.ForEach(s => s.Dispose()); }
    }

    /// <summary>
    /// The summary must declare schemaVersion 2 and hold 1–50 cases. Missing required keys throw
    /// from GetProperty.
    /// </summary>
    public static OcrBenchmarkDesktopResult ReadReport(string directory, int exitCode, OcrBenchmarkCorpusKind kind)
    {
        using var stream = new FileStream(Path.Combine(Path.GetFullPath(directory), "summary.json"), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 8 * 1024 * 1024) throw new InvalidDataException(UiText.T("OCR基准汇总超过8MiB。"));
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;
        if (root.GetProperty("schemaVersion").GetInt32() != 2 || root.GetProperty("cases").GetArrayLength() is < 1 or > 50)
            throw new InvalidDataException(UiText.T("基准报告格式无效。"));
        var cases = root.GetProperty("cases").EnumerateArray().Select(c =>
        {
            // Per-case CER and WER go through Number, so a negative or non-finite value rejects
            // the whole report.
            var id = c.GetProperty("id").GetString(); var status = c.GetProperty("status").GetString();
            var pages = c.GetProperty("pageRange").GetString() ?? "";
            var cer = Number(c, "cer"); var wer = Number(c, "wer");
            // The gate stays null when the key is missing or not a JSON boolean, so callers can
            // tell "not reported" from false.
            var gate = c.TryGetProperty("qualityGatePassed", out var gateElement)
                && gateElement.ValueKind is JsonValueKind.True or JsonValueKind.False ? gateElement.GetBoolean() : (bool?)null;
            return new OcrBenchmarkCaseView(id, status, pages, cer, wer, gate,
                c.TryGetProperty("errorMessage", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null);
        }).ToArray();
        return new(Path.GetFullPath(directory), exitCode, kind,
            Number(root, "characterErrorRate"), Number(root, "wordErrorRate"), cases);
    }
    /// <summary>
    /// Used for both manifest thresholds and report metrics.
    /// </summary>
    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Returns the full path; throws ArgumentException for any UNC or network path.
    /// </summary>
    static string LocalPath(string path)
    {
        var full = Path.GetFullPath(path);
        // The UNC prefix catches "\\server\share" paths, and the drive-type test catches mapped
        // letters that point to a share.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network)
            throw new ArgumentException(UiText.T("基准入口仅接受明确选择的本地文件和目录。"));
        return full;
    }
    /// <summary>
    /// Returns null for a missing key or JSON null. A present value must be finite and
    /// non-negative, otherwise the report is rejected.
    /// </summary>
    internal static double? Number(JsonElement element, string key)
    {
        if (!element.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        var number = value.GetDouble(); if (!Finite(number) || number < 0) throw new InvalidDataException(UiText.T("基准指标无效。"));
        return number;
    }
}
