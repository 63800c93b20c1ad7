/*
 * Manages imported Tesseract language models kept beside the traineddata files that ship with an
 * existing engine. List merges bundled models, checked against an optional bundle lock, with
 * managed models recorded in active.json. Preview validates a package selection and records hashes
 * of the package, the engine and the catalog. Apply reruns Preview, requires the same result, then
 * copies each model through a temporary directory, probes it with the engine and commits by
 * rewriting active.json. ResolvePaths and PrepareRuntime turn a plus-joined language string into
 * the model files for one recognition run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>
/// All mutable state lives on disk under StoreDirectory: active.json, one objects/&lt;id&gt;
/// directory per imported model, history snapshots of earlier catalogs, and the import.guard lock
/// file.
/// </summary>
public sealed class OcrLocalModelManager {
    /// <summary>
    /// The probe receives the executable path, the directory holding the copied model, the language
    /// and the token. Apply calls it before the model enters the store, so an exception from it
    /// aborts that import.
    /// </summary>
    private readonly Action<string, string, string, CancellationToken> _probe;

    public OcrLocalModelManager()
        : this(DefaultDirectory, OcrModelProbe.Load) {
    }

    /// <summary>
    /// Lets callers supply another store root and probe; the public constructor passes
    /// DefaultDirectory and OcrModelProbe.Load.
    /// </summary>
    internal OcrLocalModelManager(string directory,
                                  Action<string, string, string, CancellationToken> probe) {
        StoreDirectory = OcrModelPackage.LocalPath(directory);
        _probe = probe;
    }

    public static string DefaultDirectory =>
        Path.Combine(Office3ConvertPaths.AppDataDirectory, "ocr-models");

    public string StoreDirectory { get; }

    private string CatalogPath => Path.Combine(StoreDirectory, "active.json");
    /// <summary>
    /// Returns an empty string when active.json is absent. A preview taken before the first import
    /// therefore still matches Apply's recheck, unless a catalog appears in the meantime.
    /// </summary>
    private string CatalogHash() {
        return File.Exists(CatalogPath)
            ? OcrModelPackage.Hash(CatalogPath, 1048576)
            : "";
    }

    /// <summary>
    /// A missing catalog reads as schema 1 with no models. Otherwise the JSON must carry
    /// schemaVersion and models and hold at most 128 entries. Each entry needs an N-format GUID
    /// object id (32 hex digits, no hyphens), an engine hash that passes HashValid, and a model
    /// that passes Validate. Any breach throws InvalidDataException instead of returning a partial
    /// catalog.
    /// </summary>
    private OcrModelCatalog ReadCatalog() {
        if (!File.Exists(CatalogPath)) {
            return new OcrModelCatalog(1, Array.Empty<OcrStoredModel>());
        }
        string json = OcrModelPackage.ReadText(CatalogPath);
        using var document = JsonDocument.Parse(json);
        OcrModelPackage.Fields(document.RootElement, "schemaVersion", "models");
        var value = JsonSerializer.Deserialize<OcrModelCatalog>(json, OcrModelPackage.Json)
                    ?? throw new InvalidDataException();
        if (value.SchemaVersion != 1 || value.Models == null || value.Models.Count > 128) {
            throw new InvalidDataException(UiText.T("本地模型启用清单无效。"));
        }
        var languages = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stored in value.Models) {
            if (stored == null ||
                    !Guid.TryParseExact(stored.ObjectId, "N", out _) ||
                    !OcrModelPackage.HashValid(stored.EngineSha256)) {
                throw new InvalidDataException(UiText.T("本地模型对象无效。"));
            }
            OcrModelPackage.Validate(stored.Model);
            // Ordinal uniqueness here is what lets Apply, PrepareRuntime and ResolvePaths key
            // dictionaries by language without a duplicate-key failure.
            if (!languages.Add(stored.Model.Language)) {
                throw new InvalidDataException(UiText.T("本地模型语言重复。"));
            }
        }
        return value;
    }

    /// <summary>
    /// The id is a fresh GUID for each import. A re-import of the same language therefore lands in
    /// a new directory and does not overwrite the one the current catalog points to.
    /// </summary>
    private string ObjectDirectory(OcrStoredModel model) =>
        OcrModelPackage.LocalPath(Path.Combine(StoreDirectory, "objects", model.ObjectId));

    /// <summary>
    /// Accepts either the tesseract.exe path itself or a folder. For a folder D it tries
    /// D\tesseract.exe, then D\Tesseract-OCR\tesseract.exe, and returns the first that exists; if
    /// neither exists it throws FileNotFoundException.
    /// </summary>
    private static string Executable(string tools) {
        tools = OcrModelPackage.LocalPath(tools);
        string[] candidates = Path.GetFileName(tools)
            .Equals("tesseract.exe", StringComparison.OrdinalIgnoreCase)
            ? new[] { tools }
            : new[] {
                Path.Combine(tools, "tesseract.exe"),
                Path.Combine(tools, "Tesseract-OCR", "tesseract.exe")
            };
        return OcrModelPackage.LocalPath(candidates.FirstOrDefault(File.Exists) ??
                throw new FileNotFoundException(
                    UiText.T("所选目录没有现有Tesseract；本功能不下载或安装引擎。")));
    }

    /// <summary>
    /// Builds one item per language. Bundled tessdata files are added first, then managed catalog
    /// entries, which replace a bundled item of the same language. The result is sorted by language
    /// with ordinal comparison.
    /// </summary>
    public OcrModelInventory List(string toolsDirectory) {
        string executable = Executable(toolsDirectory);
        string executableDirectory = Path.GetDirectoryName(executable)!;
        string baseline = Path.Combine(executableDirectory, "tessdata");
        var items = new Dictionary<string, OcrModelInventoryItem>(StringComparer.Ordinal);
        string? source = null;
        var expected = new Dictionary<string, string>(StringComparer.Ordinal);
        // The lock file is optional. When present, its distributionSource and its
        // files[].path/sha256 pairs let bundled files be marked as verified. Entries lacking
        // either property are skipped, and a null path or hash becomes an empty string.
        string bundleLock = Path.Combine(executableDirectory, "bundle-lock.json");
        if (File.Exists(bundleLock)) {
            using var document = JsonDocument.Parse(OcrModelPackage.ReadText(bundleLock));
            if (document.RootElement.TryGetProperty("distributionSource", out var value)) {
                source = value.GetString();
            }
            if (document.RootElement.TryGetProperty("files", out var files) &&
                    files.ValueKind == JsonValueKind.Array) {
                foreach (var file in files.EnumerateArray()) {
                    if (file.TryGetProperty("path", out var path) &&
                            file.TryGetProperty("sha256", out var sha)) {
                        expected[path.GetString() ?? ""] = sha.GetString() ?? "";
                    }
                }
            }
        }
        if (Directory.Exists(baseline)) {
            OcrModelPackage.LocalPath(baseline);
            // Taking 129 files is enough to detect more than 128 without enumerating a huge
            // directory; exactly 128 passes.
            string[] files = Directory.EnumerateFiles(baseline, "*.traineddata",
                                                     SearchOption.TopDirectoryOnly)
                        .Take(129)
                        .ToArray();
            if (files.Length > 128) {
                throw new InvalidDataException(UiText.T("现有模型超过128份查看预算。"));
            }
            foreach (string file in files) {
                string language = Path.GetFileNameWithoutExtension(file);
                // Files whose base name is not a valid language identifier are skipped rather than
                // rejected.
                if (!OcrModelPackage.LanguageValid(language)) {
                    continue;
                }
                string hash = OcrModelPackage.Hash(file);
                bool known = expected.TryGetValue(
                        "tessdata/" + Path.GetFileName(file), out string? sha256);
                items[language] = new OcrModelInventoryItem(
                        language, file, null,
                        known && hash == sha256 ? source : null, hash,
                        known ? hash == sha256 ? "BundledHashVerified" : "BundledHashMismatch"
                              : "ProvenanceUnknown", false);
            }
        }
        OcrModelCatalog catalog = ReadCatalog();
        // The engine is hashed only when there is at least one managed model to compare against.
        string engineHash = catalog.Models.Count == 0 ? "" : OcrModelPackage.Hash(executable);
        foreach (OcrStoredModel stored in catalog.Models) {
            OcrLocalModel model = stored.Model;
            string path = Path.Combine(ObjectDirectory(stored), model.FileName);
            string fingerprint = "Ready";
            string actualHash = "";
            // A failing hash or file verification marks the item ManagedFileInvalid instead of
            // failing the whole listing; only IO, access and data errors are caught. EngineChanged
            // means the files verified, but the model was imported under a tesseract.exe with
            // another hash.
            try {
                actualHash = OcrModelPackage.Hash(path);
                OcrModelPackage.VerifyFiles(ObjectDirectory(stored), model);
                if (stored.EngineSha256 != engineHash) {
                    fingerprint = "EngineChanged";
                }
            } catch (Exception exception) when (exception is IOException or
                                               UnauthorizedAccessException or
                                               InvalidDataException) {
                fingerprint = "ManagedFileInvalid";
            }
            items[model.Language] = new OcrModelInventoryItem(
                    model.Language, path, model.Version, model.Source, actualHash,
                    fingerprint, true);
        }
        return new OcrModelInventory(executable, StoreDirectory,
                items.Values.OrderBy(item => item.Language, StringComparer.Ordinal)
                        .ToArray());
    }

    /// <summary>
    /// Writes nothing. Requires 1 to 8 distinct valid languages, each found in the package and
    /// verified against its files beside the package. The model file sizes added up must stay
    /// within 512 MiB (536870912 bytes). Each change records the hash and version currently listed
    /// for that language, or null when none is listed.
    /// </summary>
    public OcrModelImportPreview Preview(string packagePath, IReadOnlyList<string> languages,
                                         string toolsDirectory) {
        packagePath = OcrModelPackage.LocalPath(packagePath);
        if (languages == null || languages.Count is < 1 or > 8 ||
                languages.Any(language => !OcrModelPackage.LanguageValid(language)) ||
                languages.Distinct(StringComparer.Ordinal).Count() != languages.Count) {
            throw new InvalidDataException(UiText.T("须明确选择1～8个不重复的模型语言。"));
        }
        OcrModelPackage package = OcrModelPackage.Read(packagePath);
        OcrModelInventory current = List(toolsDirectory);
        string packageDirectory = Path.GetDirectoryName(packagePath)!;
        var changes = new List<OcrModelChange>();
        long selectedBytes = 0;
        foreach (string language in languages) {
            OcrLocalModel model = package.Models.SingleOrDefault(
                       item => item.Language == language) ??
                   throw new InvalidDataException(UiText.T("所选语言不在模型包中。"));
            OcrModelPackage.VerifyFiles(packageDirectory, model);
            selectedBytes += new FileInfo(Path.Combine(packageDirectory, model.FileName)).Length;
            // Checked after each addition. For example, three 200 MiB models fail on the third
            // (600 MiB), before any later language is looked at.
            if (selectedBytes > 512L * 1048576L) {
                throw new InvalidDataException(UiText.T("所选模型累计超过512MiB。"));
            }
            OcrModelInventoryItem? existing = current.Models.FirstOrDefault(
                    item => item.Language == language);
            changes.Add(new OcrModelChange(model, existing?.Sha256, existing?.Version));
        }
        // The preview fixes the package hash, the executable path and hash, the store directory
        // and the catalog hash. Apply compares all of these to detect change between preview and
        // apply.
        return new OcrModelImportPreview(1, packagePath,
                OcrModelPackage.Hash(packagePath, 1048576), current.Executable,
                OcrModelPackage.Hash(current.Executable), StoreDirectory, CatalogHash(),
                changes);
    }

    /// <summary>
    /// Rejects a path that does not end in .json, already exists, or lies inside the package
    /// folder, the store or the engine folder (case-insensitive prefix test). CreateNew with
    /// FileShare.None writes the file only once, and Flush(true) forces it to disk.
    /// </summary>
    public static void SavePreview(string path, OcrModelImportPreview preview) {
        path = OcrModelPackage.LocalPath(path);
        if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || File.Exists(path) ||
                path.StartsWith(Path.GetDirectoryName(preview.PackagePath)! + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(preview.StoreDirectory + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(Path.GetDirectoryName(preview.Executable)! + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)) {
            throw new IOException(UiText.T("预览文件须为包、模型存储和引擎目录外的全新JSON。"));
        }
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(preview, OcrModelPackage.Json));
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                                          FileShare.None);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(true);
    }

    /// <summary>
    /// Only deserializes. Apply does the checking by rebuilding the preview and comparing the two.
    /// </summary>
    public static OcrModelImportPreview ReadPreview(string path) =>
        JsonSerializer.Deserialize<OcrModelImportPreview>(
                OcrModelPackage.ReadText(path), OcrModelPackage.Json) ??
        throw new InvalidDataException(UiText.T("模型预览为空。"));

    /// <summary>
    /// Runs the synchronous import on a thread-pool thread; a token that is already cancelled keeps
    /// it from starting.
    /// </summary>
    public Task<OcrModelInventory> ApplyAsync(OcrModelImportPreview preview,
                                              CancellationToken token = default) =>
        Task.Run(() => Apply(preview, token), token);

    private OcrModelInventory Apply(OcrModelImportPreview preview,
                                    CancellationToken token) {
        // A preview made against a different StoreDirectory, or with a change lacking a model, is
        // refused before anything is created.
        if (preview == null || preview.SchemaVersion != 1 ||
                preview.StoreDirectory != StoreDirectory || preview.Changes == null ||
                preview.Changes.Any(change => change?.Model == null)) {
            throw new InvalidDataException(UiText.T("模型预览无效或属于其他数据目录。"));
        }
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(StoreDirectory);
        OcrModelPackage.LocalPath(StoreDirectory);
        // Keeping import.guard open with FileShare.None for the whole method stops a second Apply
        // on the same store: its open fails with an IOException until this stream is disposed.
        using var importGuard = new FileStream(
                OcrModelPackage.LocalPath(Path.Combine(StoreDirectory, "import.guard")),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string executableDirectory = Path.GetDirectoryName(preview.Executable)!;
        // Recomputes the preview from its own package path, languages and engine folder and
        // requires identical serialized JSON. Any change to the package, engine, catalog or listed
        // models since the preview therefore aborts before copying.
        OcrModelImportPreview current = Preview(preview.PackagePath,
                                               preview.Changes.Select(change => change.Model.Language).ToArray(),
                                               executableDirectory);
        if (JsonSerializer.Serialize(current, OcrModelPackage.Json) !=
                JsonSerializer.Serialize(preview, OcrModelPackage.Json)) {
            throw new InvalidDataException(UiText.T("模型包、引擎或启用状态已变化，请重新预览。"));
        }
        // created tracks object directories made in this call. Unless committed is set after the
        // catalog write, the finally block deletes them, leaving the previous catalog in place.
        var created = new List<string>();
        bool committed = false;
        try {
            var storedModels = ReadCatalog().Models.ToDictionary(
                    item => item.Model.Language, StringComparer.Ordinal);
            foreach (OcrModelChange change in preview.Changes) {
                token.ThrowIfCancellationRequested();
                OcrLocalModel model = change.Model;
                // Each model is first copied into its own temporary directory and verified there,
                // so the probe and the later store copies read that copy, not the package folder.
                // The license is capped at 1 MiB and the model at CopyVerified's default of 128
                // MiB.
                using var temporary = SecureTemporaryDirectory.Create("ocr-model-import");
                CopyVerified(Path.Combine(Path.GetDirectoryName(preview.PackagePath)!,
                                         model.FileName),
                             temporary.GetPath(model.FileName), model.Sha256, token);
                CopyVerified(Path.Combine(Path.GetDirectoryName(preview.PackagePath)!,
                                         model.LicenseFile),
                             temporary.GetPath(model.LicenseFile), model.LicenseSha256, token,
                             1048576);
                OcrModelPackage.VerifyFiles(temporary.Path, model);
                // The probe runs before any object directory exists, so a model the engine rejects
                // leaves nothing behind in the store.
                _probe(preview.Executable, temporary.Path, model.Language, token);
                token.ThrowIfCancellationRequested();
                // The stored record pins the engine hash taken at preview time. ResolvePaths later
                // refuses this model if tesseract.exe hashes differently.
                var stored = new OcrStoredModel(Guid.NewGuid().ToString("N"),
                                                preview.ExecutableSha256, model,
                                                DateTimeOffset.UtcNow);
                string objectDirectory = ObjectDirectory(stored);
                Directory.CreateDirectory(objectDirectory);
                created.Add(objectDirectory);
                CopyVerified(temporary.GetPath(model.FileName),
                             Path.Combine(objectDirectory, model.FileName), model.Sha256, token);
                CopyVerified(temporary.GetPath(model.LicenseFile),
                             Path.Combine(objectDirectory, model.LicenseFile),
                             model.LicenseSha256, token, 1048576);
                // Replaces any earlier entry for the language in the in-memory catalog; the
                // earlier object directory stays on disk.
                storedModels[model.Language] = stored;
            }
            // Matches ReadCatalog's 128-entry limit, so the catalog written below can be read
            // back.
            if (storedModels.Count > 128) {
                throw new InvalidDataException(UiText.T("启用模型超过128份预算。"));
            }
            // Second check, after the slow copies. If the catalog, package or engine changed
            // during the import, the exception leaves committed false and the new objects are
            // deleted.
            if (CatalogHash() != preview.CatalogSha256 ||
                    OcrModelPackage.Hash(preview.PackagePath, 1048576) != preview.PackageSha256 ||
                    OcrModelPackage.Hash(preview.Executable) != preview.ExecutableSha256) {
                throw new InvalidDataException(UiText.T("导入期间源清单、引擎或启用状态变化，原模型保持。"));
            }
            token.ThrowIfCancellationRequested();
            // The current catalog is saved under history with a new GUID file name before it is
            // replaced.
            if (File.Exists(CatalogPath)) {
                string history = Path.Combine(StoreDirectory, "history");
                Directory.CreateDirectory(history);
                OcrModelPackage.LocalPath(history);
                AtomicFile.WriteAllText(Path.Combine(history, Guid.NewGuid().ToString("N") + ".json"),
                                         OcrModelPackage.ReadText(CatalogPath));
            }
            // List still reads the old catalog at this point. Each changed language is therefore
            // overwritten with its new stored entry, reported as Ready with the package's expected
            // hash.
            var inventoryItems = List(executableDirectory).Models.ToDictionary(
                    item => item.Language, StringComparer.Ordinal);
            foreach (OcrModelChange change in preview.Changes) {
                OcrStoredModel stored = storedModels[change.Model.Language];
                inventoryItems[stored.Model.Language] = new OcrModelInventoryItem(
                        stored.Model.Language,
                        Path.Combine(ObjectDirectory(stored), stored.Model.FileName),
                        stored.Model.Version, stored.Model.Source, stored.Model.Sha256,
                        "Ready", true);
            }
            var after = new OcrModelInventory(preview.Executable, StoreDirectory,
                    inventoryItems.Values.OrderBy(item => item.Language, StringComparer.Ordinal)
                            .ToArray());
            token.ThrowIfCancellationRequested();
            // Writing active.json is the single commit step; everything before it can be undone by
            // deleting the created directories.
            AtomicFile.WriteAllText(CatalogPath,
                                     JsonSerializer.Serialize(new OcrModelCatalog(1,
                                             storedModels.Values.OrderBy(item => item.Model.Language,
                                                                        StringComparer.Ordinal)
                                                     .ToArray()), OcrModelPackage.Json));
            committed = true;
            return after;
        } finally {
            if (!committed) {
                foreach (string directory in created) {
                    try {
                        OcrModelPackage.LocalPath(directory);
                        // Deletion is limited to directories under StoreDirectory. IO and access
                        // errors during cleanup are swallowed, so the exception that caused the
                        // rollback is the one that propagates.
                        if (directory.StartsWith(StoreDirectory + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase)) {
                            Directory.Delete(directory, true);
                        }
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {
                    }
                }
            }
        }
    }

    /// <summary>
    /// The destination is opened with CreateNew, so an existing file raises an IOException. The
    /// source must be between 1 byte and maximum bytes (default 134217728, 128 MiB). Data is copied
    /// in 64 KiB blocks with a cancellation check per block, flushed to disk, then hashed; a null
    /// expected value skips the comparison.
    /// </summary>
    internal static void CopyVerified(string source, string destination, string? expected,
                                     CancellationToken token, long maximum = 134217728) {
        source = OcrModelPackage.LocalPath(source);
        destination = OcrModelPackage.LocalPath(destination);
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                                          FileShare.Read))
        using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                                           FileShare.None)) {
            if (input.Length < 1 || input.Length > maximum) {
                throw new InvalidDataException(UiText.T("模型文件大小无效。"));
            }
            var buffer = new byte[65536];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                token.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
            }
            output.Flush(true);
        }
        if (expected != null && OcrModelPackage.Hash(destination, maximum) != expected) {
            throw new InvalidDataException(UiText.T("模型复制校验失败，原模型保持。"));
        }
    }

    /// <summary>
    /// Splits a plus-joined string such as "eng+deu". If no name is in the catalog, it returns
    /// tessdata/eng.traineddata and tessdata/deu.traineddata under the engine folder, without
    /// validating the names. Otherwise at most 8 valid names are allowed. Unmanaged names still map
    /// to tessdata; managed ones need the recorded engine hash to match, and must pass file
    /// verification when verify is true.
    /// </summary>
    internal string[] ResolvePaths(string executable, string language, bool verify) {
        OcrModelCatalog catalog = ReadCatalog();
        string[] names = language.Split('+');
        var managed = catalog.Models.Where(entry => names.Contains(entry.Model.Language))
                .ToDictionary(entry => entry.Model.Language, StringComparer.Ordinal);
        if (managed.Count == 0) {
            return names.Select(name => Path.Combine(Path.GetDirectoryName(executable)!,
                                                     "tessdata", name + ".traineddata"))
                    .ToArray();
        }
        if (names.Length > 8 || names.Any(name => !OcrModelPackage.LanguageValid(name))) {
            throw new InvalidDataException(UiText.T("托管模型组合仅支持1～8个明确的语言标识。"));
        }
        string engineHash = OcrModelPackage.Hash(executable);
        return names.Select(name => {
            if (!managed.TryGetValue(name, out var stored)) {
                return Path.Combine(Path.GetDirectoryName(executable)!,
                                    "tessdata", name + ".traineddata");
            }
            if (stored.EngineSha256 != engineHash) {
                throw new InvalidDataException(
                        UiText.T("Tesseract引擎已变化，请重新预览导入以验证模型兼容性。"));
            }
            if (verify) {
                OcrModelPackage.VerifyFiles(ObjectDirectory(stored), stored.Model);
            }
            return Path.Combine(ObjectDirectory(stored), stored.Model.FileName);
        }).ToArray();
    }

    /// <summary>
    /// When every resolved path is in the engine's own tessdata, that folder is used directly and
    /// there is nothing to dispose. Otherwise every model is copied into one temporary directory,
    /// along with a configs/tsv file that enables TSV output, and the returned object owns that
    /// directory.
    /// </summary>
    internal OcrRuntimeModels PrepareRuntime(string executable, string language,
                                            CancellationToken token) {
        string[] paths = ResolvePaths(executable, language, true);
        string baseline = Path.Combine(Path.GetDirectoryName(executable)!, "tessdata");
        if (paths.All(path => string.Equals(Path.GetDirectoryName(path), baseline,
                                            StringComparison.OrdinalIgnoreCase))) {
            return new OcrRuntimeModels(baseline, null);
        }
        SecureTemporaryDirectory directory = SecureTemporaryDirectory.Create("ocr-model-runtime");
        try {
            // The catalog is read again and keyed by object file path. A managed path resolved
            // earlier but missing now means the catalog changed between the two reads, so the run
            // aborts. Managed copies are hash-checked; bundled ones are copied without a check.
            var hashes = ReadCatalog().Models.ToDictionary(
                    entry => Path.Combine(ObjectDirectory(entry), entry.Model.FileName),
                    entry => entry.Model.Sha256,
                    StringComparer.OrdinalIgnoreCase);
            foreach (string source in paths.Distinct(StringComparer.OrdinalIgnoreCase)) {
                bool baselineModel = string.Equals(Path.GetDirectoryName(source), baseline,
                                                   StringComparison.OrdinalIgnoreCase);
                if (!baselineModel && !hashes.ContainsKey(source)) {
                    throw new IOException(UiText.T("模型启用状态变化，请重试识别。"));
                }
                CopyVerified(source, directory.GetPath(Path.GetFileName(source)), baselineModel ? null : hashes[source],
                             token);
            }
            Directory.CreateDirectory(Path.Combine(directory.Path, "configs"));
            File.WriteAllText(Path.Combine(directory.Path, "configs", "tsv"),
                                     "tessedit_create_tsv 1\n");
            return new OcrRuntimeModels(directory.Path, directory);
        } catch {
            directory.Dispose();
            throw;
        }
    }
}

/// <summary>
/// Dispose releases the temporary directory only when PrepareRuntime created one; for the plain
/// tessdata case it does nothing.
/// </summary>
internal sealed class OcrRuntimeModels(string directory, SecureTemporaryDirectory? temporary) : IDisposable {
    public string Directory { get; } = directory;

    public void Dispose() => temporary?.Dispose();
}
