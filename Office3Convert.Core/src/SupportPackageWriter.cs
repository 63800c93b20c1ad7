/*
 * Builds a diagnostic support package in two stages. Preview gathers the selected sections
 * (environment, capabilities, recent logs), serializes a manifest to indented camel-case JSON, and
 * flattens that JSON into display rows. Create(preview, path) writes the manifest and the redacted
 * log text into a new zip archive, and Create(options) runs both stages in one call. Log lines are
 * read newest file first from each file's tail, then each line is rebuilt through a property allow
 * list with per-field value rules. The static JsonOptions is shared by the manifest and by the log
 * redaction, which uses a non-indented copy of it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Office3Convert.Core;

public static class SupportPackageWriter
{
    /// <summary>
    /// Checks the output path before any collection work, so a bad path fails fast. It then runs
    /// the full preview without a cancellation token.
    /// </summary>
    public static SupportPackageResult Create(SupportPackageOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (string.IsNullOrWhiteSpace(options.OutputPath))
        {
            throw new ArgumentException("A support package output path is required.", nameof(options));
        }

        return Create(Preview(options), options.OutputPath);
    }

    public static SupportPackagePreview Preview(
        SupportPackageOptions options,
        CancellationToken cancellationToken = default)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        // A null selection, or one with all three sections switched off, is rejected, so every
        // preview has at least one section.
        if (options.Selection is null || (!options.Selection.Environment && !options.Selection.Capabilities && !options.Selection.Logs))
        {
            throw new ArgumentException("Select at least one support package section.", nameof(options));
        }

        // Zero is allowed and means no lines. ReadRecentLogLines returns an empty list when either
        // cap is 0, so the logs section then reports zero included lines.
        if (options.MaxLogLines is < 0 or > 10000)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxLogLines must be between 0 and 10000.");
        }

        // The upper bound is 10 MiB, which is 10 × 1024 × 1024 = 10485760 bytes, matching the
        // message.
        if (options.MaxLogBytes is < 0 or > 10L * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxLogBytes must be between 0 and 10485760.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var environment = options.Selection.Environment;
        var capabilities = options.Selection.Capabilities;
        // The tools directory feeds both the OCR bundle inspection (environment) and capability
        // detection, so it resolves when either is selected. Relative paths resolve against the
        // current directory.
        var toolsDirectory = environment || capabilities
            ? string.IsNullOrWhiteSpace(options.ToolsDirectory)
                ? LegacyProjectLocator.DefaultToolsDirectory
                : Path.GetFullPath(options.ToolsDirectory)
            : string.Empty;
        // This directory is used only by capability detection. Without an override, it falls back
        // to the running application's base directory.
        var legacyProjectDirectory = capabilities
            ? string.IsNullOrWhiteSpace(options.LegacyProjectDirectory)
                ? AppContext.BaseDirectory
                : Path.GetFullPath(options.LegacyProjectDirectory)
            : string.Empty;
        var logsDirectory = options.Selection.Logs
            ? string.IsNullOrWhiteSpace(options.LogsDirectory)
                ? Office3ConvertPaths.LogsDirectory
                : Path.GetFullPath(options.LogsDirectory)
            : string.Empty;
        // Stays null when the environment section is off. InspectWorker treats null, blank or
        // missing paths as an absent worker.
        var workerPath = environment
            ? string.IsNullOrWhiteSpace(options.WorkerPath)
                ? LegacyBridgeLocator.FindDefault()
                : Path.GetFullPath(options.WorkerPath)
            : null;

        var capabilitySet = !capabilities
            ? []
            : DetectCapabilities(legacyProjectDirectory, toolsDirectory);
        cancellationToken.ThrowIfCancellationRequested();
        var logLines = !options.Selection.Logs
            ? []
            : ReadRecentLogLines(logsDirectory, options.MaxLogLines, options.MaxLogBytes, cancellationToken);
        // The manifest receives only the count of log lines. The redacted text travels separately
        // in the preview and becomes its own archive entry.
        var manifestObject = BuildManifest(toolsDirectory, workerPath, capabilitySet, logLines.Count, options.Selection);
        cancellationToken.ThrowIfCancellationRequested();
        // Serializing and then re-parsing makes the preview rows show exactly the JSON that Create
        // writes to manifest.json.
        var manifest = JsonSerializer.Serialize(manifestObject, JsonOptions);
        var items = new List<SupportPackagePreviewItem>();
        using (var document = JsonDocument.Parse(manifest))
        {
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // These metadata keys get no rows. For the logs section, a fixed content-rule row
                // is appended after this loop instead.
                if (property.Name is "schemaVersion" or "createdAt" or "privacy")
                {
                    continue;
                }

                // Any key other than capabilities and logs (build, environment,
                // officeInstallations, worker, ocrBundle) falls under the environment label.
                var section = property.Name switch
                {
                    "capabilities" => UiText.T("能力"),
                    "logs" => UiText.T("脱敏日志"),
                    _ => UiText.T("环境")
                };
                AddPreviewItems(items, section, property.Name, property.Value);
            }
        }

        if (options.Selection.Logs)
        {
            items.Add(new SupportPackagePreviewItem(
                UiText.T("脱敏日志"),
                UiText.T("内容规则"),
                UiText.T("仅诊断字段；自由文本、正文、注册资料及秘密省略；路径匿名化。")));
        }

        // LogText joins the lines with "\n" and adds a trailing newline, giving JSON Lines; it is
        // empty when no lines were kept. CreatedAt comes from the manifest object, so the preview
        // time matches the serialized createdAt.
        return new SupportPackagePreview(
            manifest,
            logLines.Count > 0 ? string.Join("\n", logLines) + "\n" : string.Empty,
            logLines.Count,
            capabilitySet.Count,
            manifestObject.CreatedAt,
            items);
    }

    /// <summary>
    /// Flattens a JSON value into rows by recursion, building keys like
    /// "ocrBundle.models[0].sha256". An empty array produces one "no records" row and a null
    /// produces a "not obtained" row. An empty object produces no row at all, because its loop adds
    /// nothing.
    /// </summary>
    private static void AddPreviewItems(
        List<SupportPackagePreviewItem> items,
        string section,
        string name,
        JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                AddPreviewItems(items, section, $"{name}.{property.Name}", property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                // The post-increment leaves index equal to the element count after the loop, which
                // the empty-array check below relies on.
                AddPreviewItems(items, section, $"{name}[{index++}]", item);
            }

            if (index == 0)
            {
                items.Add(new SupportPackagePreviewItem(section, name, UiText.T("无记录")));
            }
        }
        else
        {
            items.Add(new SupportPackagePreviewItem(
                section,
                name,
                value.ValueKind == JsonValueKind.Null ? UiText.T("未取得") : value.ToString()));
        }
    }

    /// <summary>
    /// Writes a prepared preview to disk. A name without a .zip extension gets one appended, so
    /// "report" becomes "report.zip" and "report.txt" becomes "report.txt.zip". The final name
    /// comes from PathHelpers.ReserveUniqueFilePath, and the returned result carries that actual
    /// path.
    /// </summary>
    public static SupportPackageResult Create(
        SupportPackagePreview preview,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("A support package output path is required.", nameof(outputPath));
        }

        var fullPath = Path.GetFullPath(outputPath);
        // GetDirectoryName returns null for a root such as "C:\", which has no parent directory to
        // place the file in.
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("The support package output directory could not be resolved.");
        var leaf = Path.GetFileName(fullPath);
        if (!string.Equals(Path.GetExtension(leaf), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            leaf += ".zip";
        }

        cancellationToken.ThrowIfCancellationRequested();
        var actualPath = PathHelpers.ReserveUniqueFilePath(directory, leaf);
        // Any failure, including cancellation, deletes the partly written archive before
        // rethrowing, so callers never receive a stray file path.
        try
        {
            using (var archive = ZipFile.Open(actualPath, ZipArchiveMode.Update))
            {
                AddTextEntry(archive, "manifest.json", preview.Manifest);
                cancellationToken.ThrowIfCancellationRequested();
                // The log entry is written only when lines exist. This matches the manifest, whose
                // logs.entry is null when the count is zero.
                if (preview.IncludedLogLines > 0)
                {
                    AddTextEntry(archive, "logs/recent.jsonl", preview.LogText);
                }
            }

            // This check runs after the archive is disposed, so cancelling here still deletes a
            // complete file.
            cancellationToken.ThrowIfCancellationRequested();
            // The length is read only after the using block has closed the archive, so it includes
            // the fully written zip.
            var info = new FileInfo(actualPath);
            return new SupportPackageResult(actualPath, info.Length, preview.IncludedLogLines, preview.CapabilityCount);
        }
        catch
        {
            TryDelete(actualPath);
            throw;
        }
    }

    /// <summary>
    /// Sections whose selection flag is off are passed as null and dropped from the JSON by their
    /// JsonIgnore attributes. Build info replaces BaseDirectory with a placeholder so the install
    /// location is not written. CreatedAt is local time with its offset.
    /// </summary>
    private static SupportManifest BuildManifest(
        string toolsDirectory,
        string? workerPath,
        IReadOnlyList<SupportCapability> capabilities,
        int includedLogLines,
        SupportPackageSelection selection)
    {
        var build = selection.Environment
            ? Office3BuildInfo.Load() with { BaseDirectory = "<application-directory>" }
            : null;
        return new SupportManifest(
            1,
            DateTimeOffset.Now,
            build,
            selection.Environment
                ? new SupportEnvironment(
                    Environment.OSVersion.VersionString,
                    RuntimeInformation.FrameworkDescription,
                    RuntimeInformation.OSArchitecture.ToString(),
                    RuntimeInformation.ProcessArchitecture.ToString(),
                    Environment.Is64BitOperatingSystem,
                    Environment.Is64BitProcess)
                : null,
            selection.Environment ? DetectOfficeInstallations() : null,
            selection.Capabilities ? capabilities : null,
            selection.Environment ? InspectWorker(workerPath) : null,
            selection.Environment ? InspectOcrBundle(toolsDirectory) : null,
            selection.Logs
                ? new SupportLogSummary(
                    includedLogLines,
                    includedLogLines > 0 ? "logs/recent.jsonl" : null)
                : null,
            new SupportPrivacy(
                true,
                true,
                false,
                "Diagnostic metadata only; log free text, document contents, registration and secrets are omitted."));
    }

    /// <summary>
    /// Maps detector items to serializable records. Any exception collapses into one Degraded entry
    /// that records only the base exception's type name, never its message. For example, a wrapper
    /// around an IOException yields "IOException".
    /// </summary>
    private static IReadOnlyList<SupportCapability> DetectCapabilities(
        string legacyProjectDirectory,
        string toolsDirectory)
    {
        try
        {
            var detector = new CapabilityDetector();
            return detector.Detect(legacyProjectDirectory, toolsDirectory)
                .Items
                .Select(item => new SupportCapability(item.Id, item.Name, item.State))
                .ToArray();
        }
        catch (Exception ex)
        {
            return [
                new SupportCapability(
                    "capability-detection",
                    "Capability detection",
                    CapabilityState.Degraded,
                    ex.GetBaseException().GetType().Name)
            ];
        }
    }

    /// <summary>
    /// A missing worker is reported under a fixed file name with no version or hash. A found worker
    /// reports only its file name, version and SHA-256, never its directory.
    /// </summary>
    private static SupportWorker InspectWorker(string? workerPath)
    {
        if (string.IsNullOrWhiteSpace(workerPath) || !File.Exists(workerPath))
        {
            return new SupportWorker(false, "Office3Convert.LegacyBridge.exe", null, null);
        }

        // The null-forgiving operator is safe here because the guard above has already rejected
        // null and blank paths.
        var fullPath = workerPath!;
        return new SupportWorker(
            true,
            Path.GetFileName(fullPath),
            SafeFileVersion(fullPath),
            ComputeSha256(fullPath));
    }

    /// <summary>
    /// Describes the OCR engine found for the "eng" language. If the executable is absent, it
    /// returns an empty record with null fields and empty lists. Otherwise it hashes the
    /// executable, up to 50 tessdata models and up to 20 license files, each sorted
    /// case-insensitively by name. Hashing reads every file in full, and errors from it are not
    /// caught, so they propagate out of Preview.
    /// </summary>
    private static SupportOcrBundle InspectOcrBundle(string toolsDirectory)
    {
        var availability = TesseractOcrEngineAdapter.GetAvailability(toolsDirectory, "eng");
        if (string.IsNullOrWhiteSpace(availability.ExecutablePath) || !File.Exists(availability.ExecutablePath))
        {
            return new SupportOcrBundle(false, null, null, null, [], [], null);
        }

        var executable = availability.ExecutablePath!;
        var engineDirectory = Path.GetDirectoryName(executable) ?? string.Empty;
        var tessdataDirectory = Path.Combine(engineDirectory, "tessdata");
        var models = Directory.Exists(tessdataDirectory)
            ? Directory.EnumerateFiles(tessdataDirectory, "*.traineddata", SearchOption.TopDirectoryOnly)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .Select(path => new SupportFile(Path.GetFileName(path), new FileInfo(path).Length, ComputeSha256(path)))
                .ToArray()
            : [];
        var licenses = Directory.Exists(engineDirectory)
            ? Directory.EnumerateFiles(engineDirectory, "LICENSE*", SearchOption.TopDirectoryOnly)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .Take(20)
                .Select(path => new SupportFile(Path.GetFileName(path), new FileInfo(path).Length, ComputeSha256(path)))
                .ToArray()
            : [];
        // The lock file is optional; only its hash is recorded, and it is null when the file is
        // absent.
        var lockPath = Path.Combine(engineDirectory, "bundle-lock.json");
        return new SupportOcrBundle(
            availability.Available,
            SafeFileVersion(executable),
            new FileInfo(executable).Length,
            ComputeSha256(executable),
            models,
            licenses,
            File.Exists(lockPath) ? ComputeSha256(lockPath) : null);
    }

    /// <summary>
    /// Probes both registry views for Click-to-Run and for each listed MSI version. Distinct relies
    /// on record value equality, so an identical entry seen through both views appears once.
    /// Versions are compared as text in descending order, then by architecture.
    /// </summary>
    private static IReadOnlyList<SupportOfficeInstallation> DetectOfficeInstallations()
    {
        var installations = new List<SupportOfficeInstallation>();
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            TryAddClickToRunOffice(view, installations);
            foreach (var version in new[] { "16.0", "15.0", "14.0", "12.0" })
            {
                TryAddMsiOffice(view, version, installations);
            }
        }

        return installations
            .Distinct()
            .OrderByDescending(item => item.Version, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Architecture, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Missing registry values become empty strings, and a missing Platform value falls back to the
    /// view's architecture. Every exception is swallowed, so registry access failures simply add no
    /// entry.
    /// </summary>
    private static void TryAddClickToRunOffice(RegistryView view, ICollection<SupportOfficeInstallation> installations)
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
            if (key is null)
            {
                return;
            }

            installations.Add(new SupportOfficeInstallation(
                "ClickToRun",
                key.GetValue("VersionToReport") as string ?? string.Empty,
                key.GetValue("Platform") as string ?? ViewArchitecture(view),
                key.GetValue("ProductReleaseIds") as string ?? string.Empty,
                key.GetValue("UpdateChannel") as string ?? string.Empty));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The presence of the InstallRoot key is the only signal. Product and channel are unknown for
    /// MSI installs and are left empty.
    /// </summary>
    private static void TryAddMsiOffice(
        RegistryView view,
        string version,
        ICollection<SupportOfficeInstallation> installations)
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = machine.OpenSubKey($@"SOFTWARE\Microsoft\Office\{version}\Common\InstallRoot");
            if (key is null)
            {
                return;
            }

            installations.Add(new SupportOfficeInstallation(
                "MSI",
                version,
                ViewArchitecture(view),
                string.Empty,
                string.Empty));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only Registry64 maps to "x64"; every other view value reports "x86".
    /// </summary>
    private static string ViewArchitecture(RegistryView view) =>
        view == RegistryView.Registry64 ? "x64" : "x86";

    /// <summary>
    /// Takes the 10 most recently written .jsonl files, newest first. Each file's tail is reversed
    /// so lines are collected newest to oldest, and the list is reversed at the end into
    /// chronological order. The line cap covers all files together, so if the first file yields 60
    /// of 100 lines, the next file is asked for 40. The byte budget counts redacted text.
    /// </summary>
    private static IReadOnlyList<string> ReadRecentLogLines(
        string logsDirectory,
        int maxLines,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        // A zero cap or a missing directory yields no lines, without touching the file system
        // further.
        if (maxLines == 0 || maxBytes == 0 || !Directory.Exists(logsDirectory))
        {
            return [];
        }

        var result = new List<string>();
        long storedBytes = 0;
        var files = Directory.EnumerateFiles(logsDirectory, "*.jsonl", SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Take(10);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Math.Max keeps the remaining budget from going negative.
            var remainingBytes = Math.Max(0, maxBytes - storedBytes);
            if (remainingBytes == 0)
            {
                break;
            }

            if (result.Count >= maxLines)
            {
                break;
            }

            // The remaining redacted-byte budget also limits the raw bytes read from the file. Raw
            // and redacted sizes differ, so the real check happens per line below.
            foreach (var line in ReadTail(file, maxLines - result.Count, remainingBytes).Reverse())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var redacted = RedactLogLine(line);
                // Each line is counted with its newline, the same shape it takes in LogText. For
                // example, a 99-byte redacted line costs 100 bytes.
                var lineBytes = Encoding.UTF8.GetByteCount(redacted + "\n");
                // This break only ends the current file. The outer loop still moves on to the next
                // file while any budget remains.
                if (storedBytes + lineBytes > maxBytes)
                {
                    break;
                }

                result.Add(redacted);
                storedBytes += lineBytes;
            }
        }

        result.Reverse();
        return result;
    }

    /// <summary>
    /// Opens the file with read, write and delete sharing so a logger can keep appending or
    /// rotating it during the read. The read window is the smallest of the file length, the byte
    /// budget and 1 MiB, so the cast to int cannot overflow. For a 5 MiB file with a 10 MiB budget,
    /// only the last 1 MiB is read.
    /// </summary>
    private static IReadOnlyList<string> ReadTail(string path, int maxLines, long maxBytes)
    {
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var tailBytes = (int)Math.Min(stream.Length, Math.Min(maxBytes, 1024L * 1024));
        stream.Seek(-tailBytes, SeekOrigin.End);
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        // When the seek lands past the start, the first line read is likely partial (possibly with
        // a split UTF-8 character), so it is discarded.
        if (stream.Position > 0)
        {
            reader.ReadLine();
        }

        var queue = new Queue<string>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            queue.Enqueue(line);
            // The queue keeps a sliding window, so only the last maxLines non-blank lines survive.
            while (queue.Count > maxLines)
            {
                queue.Dequeue();
            }
        }

        return queue.ToArray();
    }

    /// <summary>
    /// Parses the line, rebuilds it from the sanitized value, and writes it as compact JSON using a
    /// non-indented copy of the shared options. A line that is not valid JSON is replaced by a
    /// placeholder event whose name is in LogEvents and whose message is redacted.
    /// </summary>
    private static string RedactLogLine(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            return JsonSerializer.Serialize(
                SanitizeJsonValue(document.RootElement, null),
                new JsonSerializerOptions(JsonOptions) { WriteIndented = false });
        }
        catch (JsonException)
        {
            return JsonSerializer.Serialize(new
            {
                schemaVersion = 1,
                eventName = "unstructured_log",
                message = "<redacted>"
            });
        }
    }

    /// <summary>
    /// Redacts the value of any sensitive property, and of every "message" property, whatever its
    /// type, including whole objects. Array elements inherit the parent name, so each entry of
    /// "inputFiles" goes through path redaction. Numbers prefer Int64, then a finite double; NaN,
    /// infinity and JSON null all become null. A root-level string has no property name and ends up
    /// redacted.
    /// </summary>
    private static object? SanitizeJsonValue(JsonElement element, string? propertyName)
    {
        if (IsSensitiveProperty(propertyName) || string.Equals(propertyName, "message", StringComparison.OrdinalIgnoreCase))
        {
            return "<redacted>";
        }

        return element.ValueKind switch
        {
            JsonValueKind.Object => SanitizeLogObject(element),
            JsonValueKind.Array => element.EnumerateArray().Select(item => SanitizeJsonValue(item, propertyName)).ToArray(),
            JsonValueKind.String => IsPathProperty(propertyName)
                ? RedactPath(element.GetString())
                : SanitizeLogString(propertyName, element.GetString() ?? string.Empty),
            JsonValueKind.Number => element.TryGetInt64(out var integer)
                ? integer
                : element.TryGetDouble(out var number) && !double.IsInfinity(number) && !double.IsNaN(number)
                    ? number
                    : null,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };
    }

    /// <summary>
    /// Keeps only properties in the allow list and drops unknown keys completely. Nested objects,
    /// such as "data", are filtered by the same list. The dictionary is case-insensitive, so keys
    /// differing only in case collapse, and the last one wins.
    /// </summary>
    private static Dictionary<string, object?> SanitizeLogObject(JsonElement element)
    {
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            if (LogProperties.Contains(property.Name))
            {
                result[property.Name] = SanitizeJsonValue(property.Value, property.Name);
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps a string only when its field has a rule and the value passes it; everything else,
    /// including numeric fields sent as strings, becomes "&lt;redacted&gt;". Property names are
    /// matched case-insensitively, but level and status values are matched case-sensitively.
    /// </summary>
    private static string SanitizeLogString(string? property, string value)
    {
        var normalized = property?.ToLowerInvariant();
        if (normalized is "event" or "eventname")
        {
            if (LogEvents.Contains(value))
            {
                return value;
            }

            // An unknown event name becomes the first 12 hex digits of its SHA-256 hash. The same
            // name therefore maps to the same token across lines without exposing its text.
            using var hash = SHA256.Create();
            var digest = hash.ComputeHash(Encoding.UTF8.GetBytes(value));
            return $"<event:{BitConverter.ToString(digest).Replace("-", "").Substring(0, 12).ToLowerInvariant()}>";
        }

        if (normalized == "timestamp" && DateTimeOffset.TryParse(value, out var timestamp))
        {
            // A parseable timestamp is rewritten in round-trip "O" format; an unparseable one
            // falls through to redaction.
            return timestamp.ToString("O");
        }

        if (normalized == "level" && value is "Trace" or "Debug" or "Info" or "Warning" or "Error" or "Fatal")
        {
            return value;
        }

        if (normalized == "status" && value is "Pending" or "Running" or "Skipped" or "Succeeded" or "Completed" or "Cancelled" or "Failed")
        {
            return value;
        }

        // Enum.TryParse also accepts numeric text, and IsDefined rejects numbers without a member.
        // A defined numeric value comes back as the member's name.
        if (normalized == "operation" && Enum.TryParse<ConversionOperation>(value, out var operation) && Enum.IsDefined(typeof(ConversionOperation), operation))
        {
            return operation.ToString();
        }

        if (normalized == "product" && value == "office3")
        {
            return value;
        }

        if (normalized == "module" && value is "wpf" or "cli" or "worker" or "core")
        {
            return value;
        }

        // Accepts "dev" or a dotted x.y.z with an optional fourth number and an optional - or +
        // suffix. For example, "1.2.3-beta" is kept, while "1.2" and "v1.2.3" are redacted.
        if (normalized == "version" && value.Length <= 100 && Regex.IsMatch(value, @"^(?:dev|\d+\.\d+\.\d+(?:\.[0-9]+)?(?:[-+][0-9A-Za-z.-]+)?)$"))
        {
            return value;
        }

        return "<redacted>";
    }

    /// <summary>
    /// Uses case-insensitive substring matching, so names like "accessToken" or "licenseCode" count
    /// as sensitive. "productNumber" is the only exact-name match.
    /// </summary>
    private static bool IsSensitiveProperty(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var value = name;
        return value.Contains("password", StringComparison.OrdinalIgnoreCase)
               || value.Contains("token", StringComparison.OrdinalIgnoreCase)
               || value.Contains("secret", StringComparison.OrdinalIgnoreCase)
               || value.Contains("credential", StringComparison.OrdinalIgnoreCase)
               || value.Contains("authorization", StringComparison.OrdinalIgnoreCase)
               || value.Contains("registration", StringComparison.OrdinalIgnoreCase)
               || value.Contains("license", StringComparison.OrdinalIgnoreCase)
               || value.Contains("privateKey", StringComparison.OrdinalIgnoreCase)
               || value.Equals("productNumber", StringComparison.OrdinalIgnoreCase)
               || value.Contains("apiKey", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses case-insensitive suffix matching, such as "inputPath", "outputFiles" or
    /// "toolsDirectory", plus the exact names input and output. SanitizeJsonValue checks
    /// sensitivity before this.
    /// </summary>
    private static bool IsPathProperty(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var value = name;
        return value.EndsWith("Path", StringComparison.OrdinalIgnoreCase)
               || value.EndsWith("Files", StringComparison.OrdinalIgnoreCase)
               || value.EndsWith("Directory", StringComparison.OrdinalIgnoreCase)
               || value.EndsWith("Folder", StringComparison.OrdinalIgnoreCase)
               || value.Equals("input", StringComparison.OrdinalIgnoreCase)
               || value.Equals("output", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only a lowercased extension of 1–8 letters or digits. For example,
    /// "C:\Docs\Report.DOCX" becomes "&lt;path:.docx&gt;", "a.tar.gz" becomes "&lt;path:.gz&gt;",
    /// and a value with no extension becomes "&lt;path&gt;". Values already starting with "&lt;"
    /// are treated as placeholders.
    /// </summary>
    private static string RedactPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        if (path.StartsWith("<", StringComparison.Ordinal))
        {
            return "<path>";
        }

        string extension;
        try
        {
            extension = Path.GetExtension(path);
        }
        catch (ArgumentException)
        {
            return "<path>";
        }

        if (!Regex.IsMatch(extension, @"^\.[a-zA-Z0-9]{1,8}$"))
        {
            return "<path>";
        }

        return $"<path:{extension.ToLowerInvariant()}>";
    }

    /// <summary>
    /// Returns null on any failure, and also when the file carries no version resource.
    /// </summary>
    private static string? SafeFileVersion(string path)
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The hex digest is lowercased so hashes compare consistently. Open and read failures are not
    /// caught here.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return PlatformCompatibility.ToHexString(PlatformCompatibility.ComputeSha256(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Writes UTF-8 without a BOM, so the first JSON line parses cleanly. The writer is disposed
    /// before the entry stream, which flushes the text into the entry.
    /// </summary>
    private static void AddTextEntry(ZipArchive archive, string name, string text)
    {
        using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>
    /// Best-effort cleanup: failures are ignored so the original exception from Create is the one
    /// rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The allow list used by SanitizeLogObject, case-insensitive. "message" is listed so its
    /// presence is kept, but SanitizeJsonValue always replaces its value.
    /// </summary>
    private static readonly HashSet<string> LogProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "schemaVersion", "timestamp", "level", "event", "eventName", "product", "module", "version",
        "processId", "threadId", "sequence", "data", "message", "status", "operation", "attempt",
        "pageCount", "fileCount", "outputCount", "successCount", "failureCount", "skippedCount",
        "durationMs", "elapsedMs", "bytes", "workerTimeoutSeconds",
        "truncated", "originalBytes",
        // Path-like values are redacted recursively but retained as non-secret context.
        "inputPath", "outputPath", "inputFiles", "outputFiles", "outputDirectory", "toolsDirectory",
        // Secret-bearing keys are retained, but their values are always redacted.
        "inputPassword", "ownerPassword", "userPassword", "password", "token", "secret", "apiKey",
        "registrationCode", "registrationName", "licenseCode", "productNumber", "privateKey"
    };

    /// <summary>
    /// Known event names kept verbatim. Matching is ordinal and case-sensitive, so
    /// "Conversion_Started" would be hashed.
    /// </summary>
    private static readonly HashSet<string> LogEvents = new(StringComparer.Ordinal)
    {
        "conversion_started", "conversion_succeeded", "conversion_failed", "conversion_cancelled",
        "batch_started", "batch_completed", "batch_failed", "batch_cancelled",
        "worker_started", "worker_stopped", "application_started", "application_stopped",
        "ui_log", "normal", "unstructured_log"
    };

    /// <summary>
    /// The root manifest. Its declaration order sets the JSON property order, and therefore the
    /// order of preview rows. Null sections are omitted, so an unselected section disappears from
    /// both the file and the preview.
    /// </summary>
    private sealed record SupportManifest(
        int SchemaVersion,
        DateTimeOffset CreatedAt,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        Office3BuildInfo? Build,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        SupportEnvironment? Environment,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<SupportOfficeInstallation>? OfficeInstallations,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<SupportCapability>? Capabilities,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        SupportWorker? Worker,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        SupportOcrBundle? OcrBundle,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        SupportLogSummary? Logs,
        SupportPrivacy Privacy);

    private sealed record SupportEnvironment(
        string OperatingSystem,
        string Framework,
        string OsArchitecture,
        string ProcessArchitecture,
        bool Is64BitOperatingSystem,
        bool Is64BitProcess);

    private sealed record SupportOfficeInstallation(
        string InstallType,
        string Version,
        string Architecture,
        string Products,
        string UpdateChannel);

    /// <summary>
    /// Error is set only by the detection fallback. It has no JsonIgnore, so normal entries
    /// serialize it as null and show a "not obtained" preview row.
    /// </summary>
    private sealed record SupportCapability(
        string Id,
        string Name,
        CapabilityState State,
        string? Error = null);

    private sealed record SupportWorker(bool Exists, string FileName, string? Version, string? Sha256);

    /// <summary>
    /// The nullable fields are null only in the record returned when the executable is missing.
    /// </summary>
    private sealed record SupportOcrBundle(
        bool Available,
        string? Version,
        long? ExecutableBytes,
        string? ExecutableSha256,
        IReadOnlyList<SupportFile> Models,
        IReadOnlyList<SupportFile> Licenses,
        string? LockSha256);

    private sealed record SupportFile(string Name, long Bytes, string Sha256);

    /// <summary>
    /// Entry names the archive entry and is null when no lines were included, matching Create's
    /// decision to skip that entry.
    /// </summary>
    private sealed record SupportLogSummary(int IncludedLines, string? Entry);

    /// <summary>
    /// Fixed declarations written into every manifest, whatever the selection.
    /// </summary>
    private sealed record SupportPrivacy(
        bool PathsRedacted,
        bool SecretsRedacted,
        bool InputFileContentsIncluded,
        string Note);

    /// <summary>
    /// Shared by the manifest and by log redaction. The string enum converter writes names such as
    /// CapabilityState.Degraded as "Degraded" instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };
}
