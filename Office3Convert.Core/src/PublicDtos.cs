/*
 * Translates interface text, chooses the interface language and stores that choice, and declares
 * the records that carry OCR benchmark inputs and the report rows shown in the UI. Text goes from
 * a source string to a hashed key and then to per-language JSON catalogs embedded in the assembly.
 * When a key is missing, the lookup falls back to the catalog that ResolveLanguage(null) picks,
 * and then to the source string itself. Configure sets the process-wide language, and UseLanguage
 * can override it for one async call chain. Each string that T or F returns is linked to the
 * template it came from, so GetInvariantTemplate can recover that template later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Office3Convert.Core;

public static class UiText
{
    private sealed class OriginalTemplate(string value)
    {
        public string Value { get; } = value;
    }

    private static readonly AsyncLocal<string?> ScopedLanguage = new();
    /// <summary>
    /// Keys are compared by reference and an entry goes away once its string is collected, so
    /// GetInvariantTemplate finds a template only for the exact instance that T or F returned, not
    /// for an equal copy.
    /// </summary>
    private static readonly ConditionalWeakTable<string, OriginalTemplate> OriginalTemplates = new();
    private static string RememberTemplate(string rendered, string sourceTemplate)
    {
        // GetValue adds an entry only when this instance has none yet, so if one catalog string
        // instance is returned for two different sources, the source recorded first is kept.
        OriginalTemplates.GetValue(rendered, _ => new OriginalTemplate(sourceTemplate));
        return rendered;
    }

    /// <summary>Returns the source/English template for text tagged by UiText.T/F; never overwrite a visible field with this.</summary>
    public static string? GetInvariantTemplate(string? rendered)
        => rendered is not null && OriginalTemplates.TryGetValue(rendered, out var original) ? original.Value : null;
    /// <summary>
    /// Holds "zh-CN" only until Configure runs and replaces it with a resolved code.
    /// </summary>
    private static string _language = "zh-CN";
    /// <summary>
    /// Captured once when the type is first used, so later changes to CurrentUICulture, including
    /// the ones Configure makes, don't change this fallback.
    /// </summary>
    private static readonly string StartupDisplayLanguage = CultureInfo.CurrentUICulture.Name;
    public static IReadOnlyList<UiLanguage> SupportedLanguages { get; } = Array.AsReadOnly<UiLanguage>(
    [
        new("en", "English"),
        new("zh-CN", "简体中文"),
        new("zh-TW", "繁體中文"),
        new("de", "Deutsch"),
        new("fr", "Français"),
        new("es", "Español"),
        new("pt-BR", "Português (Brasil)"),
        new("it", "Italiano"),
        new("ja", "日本語"),
        new("ko", "한국어"),
    ]);
    /// <summary>
    /// Holds one dictionary per resolved language code plus the "Sources" entry; each is loaded on
    /// first use and kept for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Catalogs = new();
    /// <summary>
    /// Caches each source string's key so repeated lookups of the same text skip the SHA-256 work.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Keys = new(StringComparer.Ordinal);
    /// <summary>
    /// A scope from UseLanguage, when present, takes priority over the global setting.
    /// </summary>
    public static string CurrentLanguage => ScopedLanguage.Value ?? _language;
    public static string PreferencePath => Path.Combine(Office3ConvertPaths.AppDataDirectory, "ui-language.json");
    /// <summary>
    /// Traced examples: "zh_HK" becomes "zh-HK", matches no exact code and maps to "zh-TW"; "pt-PT"
    /// reduces to "pt" and maps to "pt-BR"; "de-AT" reduces to "de"; null, "" or an unknown "xx"
    /// all end at "en".
    /// </summary>
    public static string ResolveLanguage(string? requested)
    {
        var requestedName = (requested ?? "").Replace('_', '-');
        if (SupportedLanguages.FirstOrDefault(c => c.Code.Equals(requestedName, StringComparison.OrdinalIgnoreCase)) is { } culture) return culture.Code;
        // Runs before the general "zh" rule so that Traditional Chinese regions are not mapped to
        // "zh-CN".
        if (requestedName.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase) || requestedName.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase) || requestedName.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase)) return "zh-TW";
        if (requestedName.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh-CN";
        var neutral = requestedName.Split('-')[0];
        if (neutral.Equals("pt", StringComparison.OrdinalIgnoreCase)) return "pt-BR";
        return SupportedLanguages.FirstOrDefault(c => c.Code.Equals(neutral, StringComparison.OrdinalIgnoreCase))?.Code ?? "en";
    }

    /// <summary>Loads the saved preference when no language is requested, then falls back to the startup display language.</summary>
    public static string Configure(string? requested = null, string? preferencePath = null)
    {
        // An explicit request skips the saved file entirely; with no request and no readable file,
        // the startup display language decides.
        requested ??= LoadSavedLanguage(preferencePath);
        _language = ResolveLanguage(requested ?? StartupDisplayLanguage);
        var c = CultureInfo.GetCultureInfo(_language);
        // Setting both applies the culture to the current thread and to threads that have not set
        // their own UI culture.
        CultureInfo.CurrentUICulture = c;
        CultureInfo.DefaultThreadCurrentUICulture = c;
        return _language;
    }
    private static string? LoadSavedLanguage(string? preferencePath)
    {
        // Only I/O, access, JSON and invalid-operation failures become null here; any other
        // exception propagates to the caller.
        try
        {
            var path = preferencePath ?? PreferencePath;
            // A missing file, or one larger than 1024 bytes, counts as having no preference rather
            // than as an error.
            if (!File.Exists(path) || new FileInfo(path).Length > 1024) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // The code is returned unresolved, and Configure resolves it afterwards, so an
            // outdated or unsupported saved value still ends at a supported language.
            return doc.RootElement.TryGetProperty("language", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return null; }
    }
    public static void SaveLanguage(string language, string? preferencePath = null)
    {
        // The match is exact and ordinal, which is stricter than ResolveLanguage, so "zh-cn" or
        // "zh_CN" is rejected here; pass a code taken from SupportedLanguages.
        if (!SupportedLanguages.Any(l => l.Code.Equals(language, StringComparison.Ordinal))) throw new ArgumentException("Unsupported interface language.", nameof(language));
        var path = preferencePath ?? PreferencePath;
        // The path is made absolute first so that a bare file name still yields a directory to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writes JSON shaped like {"schemaVersion":1,"language":"de"}, which LoadSavedLanguage
        // reads back through the "language" property.
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(new { schemaVersion = 1, language }));
    }
    /// <summary>
    /// Dispose the returned object to restore the previous scope, innermost scope first; disposing
    /// an outer scope early restores a value that an inner scope had replaced.
    /// </summary>
    public static IDisposable UseLanguage(string language)
    {
        var previous = ScopedLanguage.Value;
        ScopedLanguage.Value = ResolveLanguage(language);
        return new RestoreLanguage(previous);
    }
    private sealed class RestoreLanguage(string? previous) : IDisposable { public void Dispose() => ScopedLanguage.Value = previous; }
    public static string T(string source) => T(source, CurrentLanguage);
    public static string T(string source, string language)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        var key = Keys.GetOrAdd(source, ComputeKey);
        // Looks in the requested language first, then in ResolveLanguage(null), which always
        // yields "en", and finally uses the source text itself; whatever it returns is recorded
        // against the source.
        return RememberTemplate(GetCatalog(language).TryGetValue(key, out var value) ? value : GetCatalog(ResolveLanguage(null)).TryGetValue(key, out value) ? value : source, source);
    }
    /// <summary>Look up a catalog value by <see cref="ComputeKey"/> key for framework-rendered text.</summary>
    public static string ByKey(string key)
    {
        // Uses the same first two steps as T, then falls to the Sources catalog and finally to the
        // key itself; the result is not recorded for GetInvariantTemplate.
        if (GetCatalog(CurrentLanguage).TryGetValue(key, out var value)) return value;
        if (GetCatalog(ResolveLanguage(null)).TryGetValue(key, out value)) return value;
        return Sources.TryGetValue(key, out value) ? value : key;
    }
    public static string F(FormattableString source)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        // Translates the composite format with its {0} placeholders rather than the finished text,
        // so one catalog entry covers every argument value; arguments are formatted with
        // CurrentCulture, not the UI culture, and the untranslated format is what gets recorded.
        return RememberTemplate(string.Format(CultureInfo.CurrentCulture, T(source.Format), source.GetArguments()), source.Format);
    }
    /// <summary>
    /// A warning named by a fixed technical code (e.g. QUEUE_RECOVERY_FAILED): the translated
    /// label with the code kept verbatim, so support can match it whatever the language.
    /// </summary>
    public static string TechnicalWarning(string code) => F($"技术提示 {code}");
    public static string ComputeKey(string source)
    {
        using var sha = SHA256.Create();
        // The key is "t" plus the first 8 hash bytes as lowercase hex, so it is always 17
        // characters long and the same text always gives the same key.
        return "t" + string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(source)).Take(8).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }
    public static IReadOnlyDictionary<string, string> Sources => GetCatalog("Sources");
    public static IReadOnlyDictionary<string, string> GetCatalog(string language)
    {
        // Only the exact ordinal value "Sources" skips resolution; any other value is resolved
        // first, so "de-AT" and "de" share one cached catalog.
        var code = language == "Sources" ? language : ResolveLanguage(language);
        // Under contention GetOrAdd may run this factory more than once, but only one result is
        // stored and returned.
        return Catalogs.GetOrAdd(code, key =>
        {
            var name = key == "Sources" ? "Sources.json" : $"Strings.{key}.json";
            using var stream = typeof(UiText).Assembly.GetManifestResourceStream("BatchFolio.Localization." + name);
            // A missing resource yields an empty dictionary that is cached like a real catalog, so
            // its lookups pass straight to the next fallback.
            if (stream is null) return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
        });
    }
}
/// <summary>Caller-owned paired OCR benchmark fixtures.</summary>
public sealed record OcrBenchmarkInput(
    string Id,
    string InputPath,
    string ReferenceTextPath,
    string Language,
    string? PageRange,
    double MaxCer,
    double MaxWer);

/// <summary>Preview of a benchmark manifest with its SHA-256 checksum and cases.</summary>
public sealed record OcrBenchmarkManifestPreview(
    string ManifestPath,
    string ManifestSha256,
    IReadOnlyList<OcrBenchmarkInput> Cases);

/// <summary>Presentation view of one report case with Chinese CER/WER/quality outcome labels.</summary>
public sealed record OcrBenchmarkCaseView(
    string Id,
    string Status,
    string? PageRange,
    double? Cer,
    double? Wer,
    bool? QualityGatePassed,
    string? ErrorMessage)
{
    /// <summary>CER for UI; a failed case often has no measurable text, which is intentionally shown as unscored.</summary>
    public string CerDisplay => Cer?.ToString("0.0000") ?? "未评分";
    /// <summary>WER for UI; failed runs and absent OCR text do not fabricate a score.</summary>
    public string WerDisplay => Wer?.ToString("0.0000") ?? "未评分";
    /// <summary>Operational and quality-gate status are shown as one Chinese-first outcome.</summary>
    public string OutcomeDisplay => Status == "Passed"
        ? (QualityGatePassed == true ? "运行与质量门通过" : (QualityGatePassed == false ? "运行成功/质量未过" : "运行成功/质量未评分"))
        : "转换失败";
    /// <summary>Failed run or quality-gate violation, suitable for red highlighting.</summary>
    public bool IsFailure => Status != "Passed" || QualityGatePassed != true;
    /// <summary>Blank page range means a whole-document case, not one page, so the UI uses a clear label.</summary>
    public string PageDisplay => string.IsNullOrWhiteSpace(PageRange) ? "整文档（用例级指标）" : PageRange;
}
