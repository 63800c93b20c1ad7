/*
 * Moves a chosen set of settings, and the source mappings of pipeline result reports, from one
 * workspace to another through a JSON package. Export reads a settings file and up to 100 reports,
 * validates the package and writes it through a staged output transaction. Preview parses a
 * package, can rebind paths from an old root to a new root, merges the settings into the
 * destination settings and builds the receipt text. Apply rechecks the hashes Preview recorded and
 * commits both files with backups, and LoadImported reads a receipt back and re-probes its paths.
 * Write destinations are checked against package paths by ProtectDestination.
 */
using Office3Convert.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Security.Cryptography;

namespace Office3Convert.Core;

/// <summary>Builds and applies explicit workspace migration without overwriting unrelated settings.</summary>
public static class WorkspaceMetadataMigration
{
    /// <summary>
    /// Size cap in bytes (8 MiB) for a package or receipt file, and for serialized JSON before it
    /// is written.
    /// </summary>
    public const int MaximumBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Cap on source rows summed over all reports of one package, enforced on export and again in
    /// Validate.
    /// </summary>
    public const int MaximumSources = 10000;
    public const string MetadataFileName = "workspace-metadata.json";
    /// <summary>
    /// Copies the shared task-import options, adding indented output and a nesting limit of 32
    /// levels that matches the JsonDocument limit in Parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(DesktopTaskImport.JsonOptions) { WriteIndented = true, MaxDepth = 32 };
    /// <summary>
    /// Exactly these 25 settings keys travel in a package: Export copies only these, Validate
    /// rejects any other key, and the count also caps package.Settings.
    /// </summary>
    private static readonly HashSet<string> AllowedSettings = new(StringComparer.Ordinal)
    { "PreviewCacheMegabytes","OutputDirectory","ToolsDirectory","UseWorkerProcess","JpegQuality","PdfImageDpi",
      "ImageGrayscale","ImagePdfPaperSize","ImagePdfOrientation","ImagePdfMarginMillimeters","TransientRetries","ConsecutiveFailureLimit",
      "MaxConcurrency","PdfRotationDegrees","OcrEnginePreference","OcrPreprocessingMode","OcrPdfMode","OcrBlankPagePolicy","OcrQualityPolicy",
      "OcrMinimumMeanConfidence","DocxLayoutMode","WorkerTimeoutSeconds","ShutdownGracePeriodSeconds","IncludeSubfolders","PreserveDirectoryStructure" };
    /// <summary>
    /// Accepted values of a source row's Status; the ordinal comparer makes the match
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Statuses = new(StringComparer.Ordinal)
    { "Succeeded","Failed","Canceled","Skipped","Completed","Partial","Stopped" };

    /// <summary>
    /// Returns the final path, the counts of settings, reports and source rows, and a flag that is
    /// true when an existing file was left in place under SkipExisting.
    /// </summary>
    public static WorkspaceMetadataExport Export(
        string? settingsPath,
        IReadOnlyList<string> reports,
        string packagePath,
        OutputPathPolicy policy = OutputPathPolicy.UniqueName,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        packagePath = LocalPath(packagePath);
        if (!string.Equals(Path.GetExtension(packagePath), ".json", StringComparison.OrdinalIgnoreCase)
            || !Enum.IsDefined(typeof(OutputPathPolicy), policy))
            throw new ArgumentException(UiText.T("元数据迁移包使用JSON及有效输出策略。"));
        // Up to 100 reports are allowed, and an empty report list is accepted only together with a
        // settings file.
        if (reports is null || reports.Count > 100 || (settingsPath is null && reports.Count == 0))
            throw new ArgumentException(UiText.T("请选择设置文件或1～100份流程结果报告。"));
        Dictionary<string, JsonElement> settings = new(StringComparer.Ordinal);
        List<string> accessed = [];
        if (settingsPath is not null)
        {
            settingsPath = LocalPath(settingsPath);
            accessed.Add(settingsPath);
            int invalidFieldCount;
            int missingFieldCount;
            // The settings file, read with a 1 MiB cap, is normalized and round-tripped through
            // Office3ConvertSettings so the exported values take the typed serializer's form; only
            // the allowed keys are copied out.
            JsonObject sourceSettings = SettingsRecovery.Normalize(
                Read(settingsPath, 1048576),
                out invalidFieldCount,
                out missingFieldCount);
            Office3ConvertSettings normalizedSettings = JsonSerializer.Deserialize<Office3ConvertSettings>(
                sourceSettings.ToJsonString(), SettingsRecovery.Json)!;
            JsonObject publicationSettings = JsonSerializer.SerializeToNode(normalizedSettings, SettingsRecovery.Json)!.AsObject();
            foreach (string key in AllowedSettings)
                settings.Add(key, JsonSerializer.SerializeToElement(publicationSettings[key], Json));
        }
        List<WorkspaceReportMetadata> reportMetadata = [];
        // Report paths are compared case-insensitively, so C:\R\a.json and c:\r\A.json count as
        // the same report.
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        long totalReportBytes = 0;
        int sourceCount = 0;
        foreach (string rawReportPath in reports!)
        {
            token.ThrowIfCancellationRequested();
            string reportPath = LocalPath(rawReportPath);
            if (!paths.Add(reportPath))
                throw new InvalidDataException(UiText.T("同一流程报告不能重复导出。"));
            using FileStream stream = new(reportPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The running total enforces a combined budget: each report may be at most 10 MiB and
            // all together at most 64 MiB, so six 10 MiB reports (60 MiB) pass but a seventh
            // reaches 70 MiB and fails.
            totalReportBytes = totalReportBytes + stream.Length;
            if (stream.Length > 10485760 || totalReportBytes > 67108864)
                throw new InvalidDataException(UiText.T("所选报告超过读取预算。"));
            ConversionPipelineResult report = PipelineResultTrace.Load(reportPath);
            IReadOnlyList<PipelineArtifactRow> rows = PipelineResultTrace.Rows(report);
            sourceCount = sourceCount + rows.Count;
            if (sourceCount > MaximumSources)
                throw new InvalidDataException(UiText.T("来源映射超过10000条。"));
            // Each trace row becomes a source entry; Operation is parsed case-insensitively, and
            // Kind is Input for input rows, LegacyOutput for other rows without an item number,
            // and Output otherwise.
            WorkspaceSourceMetadata[] sources = rows.Select(row => new WorkspaceSourceMetadata(
                row.Step,
                row.Item,
                (ConversionOperation)Enum.Parse(typeof(ConversionOperation), row.Operation, true),
                row.Status,
                row.Reused,
                row.Kind == "Input" ? "Input" : row.Item is null ? "LegacyOutput" : "Output",
                row.Path,
                row.SourceStep,
                row.ParentOutput,
                row.Fingerprint)).ToArray();
            // The hash covers the bytes of the same open stream, rewound by ReadStream; the flag
            // records whether any step lacks a trace.
            reportMetadata.Add(new(report.PipelineId, reportPath, Hash(ReadStream(stream)), stream.Length,
                report.Steps.Any(step => step.Trace is null), sources));
            // Every path read or named here is collected so ProtectDestination can refuse a
            // package path equal to, or inside, any of them.
            accessed.Add(reportPath);
            accessed.AddRange(report.Steps.Select(step => step.ReportPath).Where(value => value is not null).Select(value => AbsolutePath(value!)));
            accessed.AddRange(sources.Select(item => item.OriginalPath));
            accessed.AddRange(sources.Where(item => item.ParentOutput is not null).Select(item => item.ParentOutput!));
        }
        WorkspaceMetadataPackage package = new(1, DateTimeOffset.UtcNow, settings, reportMetadata);
        // The same Validate that ParsePackage runs on import is applied here, so a package failing
        // it is never written.
        Validate(package);
        string json = JsonSerializer.Serialize(package, Json);
        DemandSize(json);
        ProtectDestination(packagePath, accessed);
        // Under SkipExisting an existing file is reported as skipped before any transaction is
        // created.
        if (policy == OutputPathPolicy.SkipExisting && File.Exists(packagePath))
            return new(packagePath, settings.Count, package.Reports.Count, sourceCount, true);
        using ConversionOutputTransaction transaction = new(Path.GetDirectoryName(packagePath)!, policy, accessed);
        string staged = Path.Combine(transaction.StagingDirectory, Path.GetFileName(packagePath));
        AtomicFile.WriteAllText(staged, json);
        // Repeats the local-path and reparse-point check on the destination right before commit,
        // after staging has taken time.
        LocalPath(packagePath);
        token.ThrowIfCancellationRequested();
        try
        {
            return new(transaction.Commit([staged]).Single(), settings.Count, package.Reports.Count, sourceCount, false);
        }
        catch (OutputAlreadyExistsException) when (policy == OutputPathPolicy.SkipExisting)
        {
            return new(packagePath, settings.Count, package.Reports.Count, sourceCount, true);
        }
    }

    /// <summary>
    /// Computes everything Apply needs without writing anything: merged settings text, receipt
    /// text, per-setting before and after values, probed path rows, and hashes of the package and
    /// of both destination files as they are now.
    /// </summary>
    public static WorkspaceMigrationPreview Preview(
        string packagePath,
        string? destinationSettings = null,
        string? oldRoot = null,
        string? newRoot = null,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        packagePath = LocalPath(packagePath);
        destinationSettings = LocalPath(destinationSettings ?? Office3ConvertSettingsStore.DefaultPath);
        // The receipt file always sits beside the destination settings file under a fixed name.
        string destinationMetadata = LocalPath(Path.Combine(Path.GetDirectoryName(destinationSettings)!, MetadataFileName));
        // All three paths must differ case-insensitively, otherwise one write could replace
        // another input.
        if (new[] { packagePath, destinationSettings, destinationMetadata }
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3)
            throw new IOException(UiText.T("迁移包、目标设置和来源映射必须使用不同文件。"));
        if ((oldRoot is null) != (newRoot is null))
            throw new ArgumentException(UiText.T("路径重新绑定必须同时提供旧根目录和新根目录。"));
        if (oldRoot is not null)
        {
            // Both roots lose trailing backslashes so the prefix test in Rebind adds exactly one;
            // the new root must also be local.
            oldRoot = AbsolutePath(oldRoot).TrimEnd('\\');
            newRoot = LocalPath(newRoot!).TrimEnd('\\');
        }
        // Rebinds only a path equal to the old root or under it: with old root C:\Old and new root
        // D:\New, C:\Old\a\b.docx becomes D:\New\a\b.docx, while C:\Older\x.docx stays unchanged
        // because the prefix must end in a backslash.
        string Rebind(string original)
        {
            original = AbsolutePath(original);
            if (oldRoot is null || !original.Equals(oldRoot, StringComparison.OrdinalIgnoreCase)
                && !original.StartsWith(oldRoot + "\\", StringComparison.OrdinalIgnoreCase))
                return original;
            return AbsolutePath(newRoot + original.Substring(oldRoot.Length));
        }
        byte[] packageBytes = Read(packagePath, MaximumBytes);
        WorkspaceMetadataPackage package = ParsePackage(packageBytes);
        // Both original and rebound forms of every report, source and parent path are protected,
        // so neither destination may equal or lie under them.
        string[] protectedPaths = package.Reports.SelectMany(report => new[] { report.OriginalReportPath }.Concat(
            report.Sources.SelectMany(source => source.ParentOutput is null ? (IEnumerable<string>)[source.OriginalPath] : [source.OriginalPath, source.ParentOutput])))
            .SelectMany(path => new[] { AbsolutePath(path), Rebind(path) }).ToArray();
        ProtectDestination(destinationSettings, protectedPaths);
        ProtectDestination(destinationMetadata, protectedPaths);
        byte[]? currentBytes = ReadOptional(destinationSettings, 1048576);
        byte[]? currentReceiptBytes = ReadOptional(destinationMetadata, MaximumBytes);
        // An existing receipt is parsed only to reject a malformed one before it is replaced; its
        // contents are not merged.
        if (currentReceiptBytes is not null) ParseReceipt(currentReceiptBytes);
        int invalidFieldCount;
        int missingFieldCount;
        // Without a destination settings file, merging starts from an object holding only
        // SchemaVersion 1.
        JsonObject updated = currentBytes is null
            ? new JsonObject { ["SchemaVersion"] = 1 }
            : SettingsRecovery.Normalize(currentBytes, out missingFieldCount, out invalidFieldCount);
        List<WorkspaceSettingChange> changes = new();
        List<WorkspacePathPreview> paths = new();
        WorkspacePathPreview PathRow(string role, string original) { token.ThrowIfCancellationRequested();
            string rebound = Rebind(original); return new(role, original, rebound, Probe(rebound)); }
        // Package values replace destination values; string path settings are rebound and also
        // listed as path rows.
        foreach (KeyValuePair<string, JsonElement> entry in package.Settings)
        {
            JsonNode value = JsonNode.Parse(entry.Value.GetRawText())!;
            if (IsPathSetting(entry.Key) && entry.Value.ValueKind == JsonValueKind.String)
            {
                string original = AbsolutePath(entry.Value.GetString()!);
                paths.Add(PathRow("Setting:" + entry.Key, original));
                value = JsonValue.Create(Rebind(original))!;
            }
            // Keys match case-insensitively and the old key is removed first, so the package's
            // spelling replaces a differently cased existing key instead of leaving both.
            string? current = updated.Select(item => item.Key).FirstOrDefault(key => key.Equals(entry.Key, StringComparison.OrdinalIgnoreCase));
            // The before value is a fixed placeholder when the key was absent, and the text null
            // for a JSON null.
            string before = current is null ? "(默认)" : updated[current]?.ToJsonString() ?? "null";
            changes.Add(new(entry.Key, before, value?.ToJsonString() ?? "null"));
            if (current is not null) updated.Remove(current);
            updated[entry.Key] = value;
        }
        foreach (WorkspaceReportMetadata report in package.Reports)
        {
            // Row roles name the report, or its pipeline id, step and kind, with a separate Parent
            // row when a source has a parent output.
            paths.Add(PathRow("Report", report.OriginalReportPath));
            foreach (WorkspaceSourceMetadata source in report.Sources)
            {
                paths.Add(PathRow($"{report.PipelineId}:Step{source.Step}:{source.Kind}", source.OriginalPath));
                if (source.ParentOutput is not null) paths.Add(PathRow($"{report.PipelineId}:Step{source.Step}:Parent", source.ParentOutput));
            }
        }
        // Second protection pass over the probed rows: the settings file is checked against report
        // and source rows only, while the receipt file is also checked against setting-path rows.
        ProtectDestination(destinationSettings, paths.Where(row => !row.Role.StartsWith("Setting:", StringComparison.Ordinal)).SelectMany(row => new[] { row.OriginalPath, row.ReboundPath }));
        ProtectDestination(destinationMetadata, paths.SelectMany(row => new[] { row.OriginalPath, row.ReboundPath }));
        // The merged object is normalized again so the stored settings text has the normalized
        // form.
        JsonObject publicationSettings = SettingsRecovery.Normalize(
            Encoding.UTF8.GetBytes(updated.ToJsonString()), out missingFieldCount, out invalidFieldCount);
        string settingsJson = publicationSettings.ToJsonString(SettingsRecovery.Json);
        // The receipt stores the package hash, the whole package and the path rows; its size is
        // capped like a package.
        string metadataJson = JsonSerializer.Serialize(new WorkspaceMetadataReceipt(
            1, DateTimeOffset.UtcNow, Hash(packageBytes), package, paths.AsReadOnly()), Json);
        DemandSize(metadataJson);
        // Hashes of the current destination files are null when a file does not exist; Apply
        // compares against these exact values.
        return new(packagePath, destinationSettings, destinationMetadata, Hash(packageBytes),
            currentBytes is null ? null : Hash(currentBytes), currentReceiptBytes is null ? null : Hash(currentReceiptBytes),
            settingsJson, metadataJson, changes.AsReadOnly(), paths.AsReadOnly(), package.Reports);
    }

    /// <summary>
    /// Writes what a preview computed, only after explicit confirmation and only if nothing it read
    /// has changed since.
    /// </summary>
    public static WorkspaceMetadataApplied Apply(
        WorkspaceMigrationPreview preview, bool confirmed, CancellationToken token = default)
    {
        if (!confirmed) throw new InvalidOperationException(UiText.T("必须先检查设置差异和路径状态，再明确确认导入。"));
        token.ThrowIfCancellationRequested();
        LocalPath(preview.SettingsPath);
        LocalPath(preview.MetadataPath);
        // Both destination locks are held across the hash check and the commit, so another writer
        // using these locks cannot change the files in between.
        using var settingsLock = SettingsRecovery.Lock(preview.SettingsPath);
        using var metadataLock = SettingsRecovery.Lock(preview.MetadataPath);
        using FileStream packageStream = new(LocalPath(preview.PackagePath), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (packageStream.Length > MaximumBytes) throw new InvalidDataException(UiText.T("迁移包超过8MiB。"));
        byte[]? currentSettings = ReadOptional(preview.SettingsPath, 1048576);
        byte[]? currentMetadata = ReadOptional(preview.MetadataPath, MaximumBytes);
        // Any change since Preview, including a destination file appearing or disappearing, makes
        // the comparison fail and forces a new preview.
        if (Hash(ReadStream(packageStream)) != preview.SourceHash
            || (currentSettings is null ? null : Hash(currentSettings)) != preview.SettingsHash
            || (currentMetadata is null ? null : Hash(currentMetadata)) != preview.MetadataHash)
            throw new IOException(UiText.T("预览后迁移包、目标设置或来源映射已变化，请重新预览。"));
        // The package file joins the report and source paths as protected, with duplicates
        // removed.
        string[] protectedPaths = preview.Paths.Where(row => !row.Role.StartsWith("Setting:", StringComparison.Ordinal))
            .SelectMany(row => new[] { row.OriginalPath, row.ReboundPath }).Append(preview.PackagePath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        ProtectDestination(preview.SettingsPath, protectedPaths);
        ProtectDestination(preview.MetadataPath, protectedPaths);
        using ConversionOutputTransaction transaction = new(Path.GetDirectoryName(preview.SettingsPath)!,
            OutputPathPolicy.Overwrite, protectedPaths);
        // staged lists files for the commit; backups lists the final backup paths returned to the
        // caller.
        List<string> staged = [], backups = [];
        // Copies a file's previous bytes into staging under a name like
        // settings.json.before-workspace-<32 hex digits>.json; a file that did not exist gets no
        // backup.
        void Stage(string target, byte[]? previous)
        {
            if (previous is null) return;
            string backup = $"{target}.before-workspace-{Guid.NewGuid():N}.json";
            string stagedBackup = Path.Combine(transaction.StagingDirectory, Path.GetFileName(backup));
            Directory.CreateDirectory(transaction.StagingDirectory);
            File.WriteAllBytes(stagedBackup, previous);
            staged.Add(stagedBackup);
            backups.Add(backup);
        }
        // Writes new content into staging under the target's own file name, the same pattern
        // Export uses for the package.
        void Text(string target, string content)
        {
            string file = Path.Combine(transaction.StagingDirectory, Path.GetFileName(target));
            AtomicFile.WriteAllText(file, content);
            staged.Add(file);
        }
        // Backups are staged before the new content, and all staged files go to one commit.
        Stage(preview.SettingsPath, currentSettings);
        Stage(preview.MetadataPath, currentMetadata);
        Text(preview.SettingsPath, preview.UpdatedSettings);
        Text(preview.MetadataPath, preview.UpdatedMetadata);
        // Rechecks both destinations for locality and reparse points just before commit.
        LocalPath(preview.SettingsPath);
        LocalPath(preview.MetadataPath);
        token.ThrowIfCancellationRequested();
        transaction.Commit(staged);
        return new(preview.SettingsPath, preview.MetadataPath, backups.AsReadOnly());
    }

    /// <summary>
    /// Returns a receipt whose path rows carry a fresh probe of each rebound path instead of the
    /// stored state; the file is not changed.
    /// </summary>
    public static WorkspaceMetadataReceipt LoadImported(string metadataPath, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        WorkspaceMetadataReceipt receipt = ParseReceipt(Read(LocalPath(metadataPath), MaximumBytes));
        return receipt with {
            Paths = receipt.Paths.Select(path => { token.ThrowIfCancellationRequested(); return path with { State = Probe(path.ReboundPath) }; }).ToArray()
        };
    }

    private static WorkspaceMetadataReceipt ParseReceipt(byte[] bytes)
    {
        WorkspaceMetadataReceipt receipt = Parse<WorkspaceMetadataReceipt>(bytes);
        // The cap of 20102 rows follows from Preview: up to 10000 sources with two rows each (own
        // path and parent), one row for each of up to 100 reports, and two path settings.
        if (receipt.SchemaVersion != 1 || !IsHash(receipt.PackageSha256) || receipt.Paths is null || receipt.Paths.Count > 20102)
            throw new InvalidDataException(UiText.T("已导入工作区元数据格式无效。"));
        Validate(receipt.Package);
        foreach (WorkspacePathPreview row in receipt.Paths)
        {
            // Each row needs a role of at most 100 characters without control characters, a
            // defined state, and paths that pass AbsolutePath.
            if (row is null || row.Role is null || row.Role.Length > 100 || row.Role.Any(char.IsControl) || !Enum.IsDefined(typeof(WorkspacePathState), row.State))
                throw new InvalidDataException(UiText.T("来源路径状态无效。"));
            AbsolutePath(row.OriginalPath); AbsolutePath(row.ReboundPath);
        }
        return receipt;
    }
    private static WorkspaceMetadataPackage ParsePackage(byte[] bytes)
    { WorkspaceMetadataPackage package = Parse<WorkspaceMetadataPackage>(bytes); Validate(package); return package; }
    /// <summary>
    /// Bytes are parsed once for the depth limit and the duplicate-key scan, then deserialized from
    /// the same bytes; a JSON null root is rejected.
    /// </summary>
    private static T Parse<T>(byte[] bytes) where T : class
    {
        using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
        CheckKeys(document.RootElement);
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException(UiText.T("工作区元数据为空。"));
    }
    /// <summary>
    /// Walks objects and arrays recursively; names differing only in letter case count as
    /// duplicates, so {"a":1,"A":2} is rejected at any depth.
    /// </summary>
    private static void CheckKeys(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in node.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException(UiText.T("工作区JSON含重复字段。"));
                CheckKeys(property.Value);
            }
        }
        else if (node.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in node.EnumerateArray()) CheckKeys(item);
    }
    /// <summary>
    /// Shared by export and import; throws on the first broken rule, and a package with neither
    /// settings nor reports is rejected.
    /// </summary>
    private static void Validate(WorkspaceMetadataPackage? package)
    {
        if (package is null || package.SchemaVersion != 1 || package.Settings is null || package.Settings.Count > AllowedSettings.Count
            || package.Reports is null || package.Reports.Count > 100 || (package.Settings.Count == 0 && package.Reports.Count == 0))
            throw new InvalidDataException(UiText.T("工作区迁移包版本或数量无效。"));
        JsonObject probe = new() { ["SchemaVersion"] = 1 };
        foreach (KeyValuePair<string, JsonElement> setting in package.Settings)
        {
            if (!AllowedSettings.Contains(setting.Key))
                throw new InvalidDataException(UiText.T("迁移包包含未获准的配置字段。"));
            // Path settings must be an absolute path string or null; every other setting must be a
            // boolean or a number.
            if (IsPathSetting(setting.Key))
            { if (setting.Value.ValueKind == JsonValueKind.String) AbsolutePath(setting.Value.GetString()); else if (setting.Value.ValueKind != JsonValueKind.Null) throw new InvalidDataException(UiText.T("配置路径类型无效。")); }
            else if (setting.Value.ValueKind is not (JsonValueKind.False or JsonValueKind.True or JsonValueKind.Number))
                throw new InvalidDataException(UiText.T("配置只允许已知数值或布尔量。"));
            probe[setting.Key] = JsonNode.Parse(setting.Value.GetRawText());
        }
        // The settings, gathered into an object with SchemaVersion 1, go through the normalization
        // used for settings files; its field counts are discarded.
        SettingsRecovery.Normalize(Encoding.UTF8.GetBytes(probe.ToJsonString()), out _, out _);
        HashSet<string> reportPaths = new(StringComparer.OrdinalIgnoreCase); int count = 0;
        foreach (WorkspaceReportMetadata report in package.Reports)
        {
            // A report needs a 32-hex-digit pipeline id in GUID N format, a 64-hex-digit hash, a
            // size from 1 byte to 10 MiB and a unique path; count accumulates sources across
            // reports inside this condition.
            if (report is null || !Guid.TryParseExact(report.PipelineId, "N", out _) || !IsHash(report.ReportSha256)
                || report.ReportBytes is < 1 or > 10485760 || report.Sources is null
                || (count = count + report.Sources.Count) > MaximumSources || !reportPaths.Add(report.OriginalReportPath))
                throw new InvalidDataException(UiText.T("流程报告元数据无效。"));
            AbsolutePath(report.OriginalReportPath);
            foreach (WorkspaceSourceMetadata source in report.Sources)
            {
                // Steps run from 1 to 20, an item number when present is at least 1, and a source
                // step when present must be non-negative and earlier than the row's own step.
                if (source is null || source.Step is < 1 or > 20 || source.Item is < 1
                    || !Enum.IsDefined(typeof(ConversionOperation), source.Operation) || !Statuses.Contains(source.Status) || source.Kind is not ("Input" or "Output" or "LegacyOutput")
                    || source.SourceStep is < 0 || source.SourceStep >= source.Step)
                    throw new InvalidDataException(UiText.T("流程来源映射无效。"));
                AbsolutePath(source.OriginalPath); if (source.ParentOutput is not null) AbsolutePath(source.ParentOutput);
                var hash = source.Fingerprint;
                // An optional fingerprint must name one of the two algorithms, carry a
                // 64-hex-digit hash, and report non-negative bytes and at least one file.
                if (hash is not null && (hash.Algorithm is not ("SHA256" or "SHA256-DIRECTORY-V1") || !IsHash(hash.Hash)
                    || hash.Bytes < 0 || hash.FileCount < 1)) throw new InvalidDataException(UiText.T("历史输出指纹无效。"));
            }
        }
    }
    private static bool IsPathSetting(string name) => name is "OutputDirectory" or "ToolsDirectory";
    /// <summary>
    /// Accepts upper- or lower-case hex; Hash itself yields 64 upper-case digits without
    /// separators.
    /// </summary>
    private static bool IsHash(string? text) => text is { Length: 64 } && text.All(Uri.IsHexDigit);
    internal static string Hash(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
    private static void DemandSize(string json) { if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidDataException(UiText.T("工作区元数据超过8MiB。")); }
    /// <summary>
    /// Returns the normalized full path after rejecting null or blank input, more than 2048
    /// characters, control characters and \\?\ or \\.\ prefixes; the root must be a UNC share or a
    /// drive with separator, so C:foo and \foo fail, as does any colon after the root, as in
    /// C:\a.txt:s.
    /// </summary>
    private static string AbsolutePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 2048 || path.Any(char.IsControl)
            || path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
            throw new InvalidDataException(UiText.T("工作区路径无效。"));
        string root = Path.GetPathRoot(path) ?? string.Empty;
        if (string.IsNullOrEmpty(root) || (!root.StartsWith(@"\\", StringComparison.Ordinal)
            && (root.Length != 3 || root[1] != ':' || root[2] is not ('\\' or '/')))
            || path.Substring(root.Length).Contains(':'))
            throw new InvalidDataException(UiText.T("工作区路径必须是完整文件路径。"));
        return Path.GetFullPath(path);
    }
    /// <summary>
    /// Like AbsolutePath but resolves relative input against the current directory first, then
    /// rejects UNC paths and reparse points.
    /// </summary>
    private static string LocalPath(string path)
    { if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException(UiText.T("请选择元数据文件路径。")); string full = AbsolutePath(Path.GetFullPath(path));
      if (full.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidDataException(UiText.T("迁移包和配置读写请选择本地目录。")); DeliveryManifestStore.RejectReparse(full); return full; }
    /// <summary>
    /// Reports a path's state without throwing: UNC paths are not touched, a missing file or
    /// directory counts as Missing, and other I/O or access errors count as unsafe or unavailable.
    /// </summary>
    private static WorkspacePathState Probe(string path)
    { if (path.StartsWith(@"\\", StringComparison.Ordinal)) return WorkspacePathState.RemoteNotChecked; try { DeliveryManifestStore.RejectReparse(path); return (File.GetAttributes(path) & FileAttributes.Directory) == 0 ? WorkspacePathState.AvailableFile : WorkspacePathState.AvailableDirectory; } catch (FileNotFoundException) { return WorkspacePathState.Missing; } catch (DirectoryNotFoundException) { return WorkspacePathState.Missing; } catch (IOException) { return WorkspacePathState.UnsafeOrUnavailable; } catch (UnauthorizedAccessException) { return WorkspacePathState.UnsafeOrUnavailable; } }
    /// <summary>
    /// Throws when the destination equals a source or lies under it: source C:\Work blocks
    /// C:\Work\settings.json but not C:\Workspace\settings.json; a null source fails in
    /// AbsolutePath.
    /// </summary>
    private static void ProtectDestination(string destination, IEnumerable<string?> sources)
    {
        foreach (string? source in sources)
        {
            string full = AbsolutePath(source!);
            if (destination.Equals(full, StringComparison.OrdinalIgnoreCase)
                || destination.StartsWith(full.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                throw new IOException(UiText.T("迁移写入不能覆盖或进入历史报告、来源文件或产物路径。"));
        }
    }
    /// <summary>
    /// A missing file yields null, meaning no prior content; a directory at that path is an error.
    /// </summary>
    private static byte[]? ReadOptional(string path, int limit)
    { if (File.Exists(path)) return Read(path, limit); if (Directory.Exists(path)) throw new IOException(UiText.T("目标文件路径是目录。")); return null; }
    /// <summary>
    /// Rejects empty files and files above the given limit before reading all bytes.
    /// </summary>
    private static byte[] Read(string path, int limit) { LocalPath(path); using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); if (stream.Length is <= 0 or > int.MaxValue || stream.Length > limit) throw new InvalidDataException(UiText.T("元数据文件为空或超限。")); return ReadStream(stream); }
    /// <summary>
    /// Rewinds to the start first, so a stream already read or measured is copied in full.
    /// </summary>
    private static byte[] ReadStream(Stream stream) { stream.Position = 0; using MemoryStream memory = new(); stream.CopyTo(memory); return memory.ToArray(); }
}
