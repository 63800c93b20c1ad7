/*
 * Turns JSON log data and free text into a copy with secrets and local paths masked. Sanitize
 * walks a JsonElement recursively. It redacts a whole value when its property name looks
 * sensitive, fingerprints strings under path-like names, and passes other strings to RedactText.
 * RedactText first strips caller-supplied secret strings, then bearer tokens, key=value secrets
 * and CLI secret flags, and finally replaces any path-shaped text with the same fingerprint
 * RedactPath produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Office3Convert.Core;

// Account/licence tokens plus local path shapes are redacted here before
// the package is exported.
internal static class LogDataSanitizer
{
    /// <summary>
    /// Group 1 keeps the key and its separator, or the CLI flag and its spacing. The value after
    /// it, whether double-quoted, single-quoted or bare up to whitespace, comma or semicolon, is
    /// replaced. For example, "api_key: abc" becomes "api_key: &lt;redacted&gt;". Each regex throws
    /// RegexMatchTimeoutException after 100 ms.
    /// </summary>
    private static readonly Regex SecretPattern = new(
        "(?i)(\\b(?:\\w*password|\\w*token|secret|api[-_]?key|authorization|credential|registration[-_]?code|license[-_]?code|product[-_]?number|registration[-_]?name)\\b[\"']?\\s*[:=]\\s*|--(?:input-password|owner-password|user-password|password|token|api-key)\\s+)(?:\"[^\"\\r\\n]*\"|'[^'\\r\\n]*'|[^\\s,;]+)",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    private static readonly Regex BearerPattern = new(
        @"(?i)\bBearer\s+[A-Za-z0-9._~+/=-]+",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Matches a drive root such as "C:\" or a UNC "\\" prefix and runs on through spaces. It stops
    /// at a line break, tab, quote, angle bracket, pipe, semicolon, comma or ")".
    /// </summary>
    private static readonly Regex PathPattern = new(
        @"(?i)(?:[a-z]:[\\/]|\\\\)[^\r\n\t""'<>|;,)]*",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    public static object? Sanitize(JsonElement element, IReadOnlyList<string> secrets, string? propertyName = null)
    {
        // Underscores and hyphens are dropped first, so "api_key" and "registration-code" match
        // "apikey" and "registrationCode". A matching name redacts the value whatever its kind,
        // even a whole object or array.
        var property = (propertyName ?? string.Empty).Replace("_", "").Replace("-", "");
        if (property.Contains("password", StringComparison.OrdinalIgnoreCase)
            || property.Contains("token", StringComparison.OrdinalIgnoreCase)
            || property.Contains("secret", StringComparison.OrdinalIgnoreCase)
            || property.Contains("credential", StringComparison.OrdinalIgnoreCase)
            || property.Contains("authorization", StringComparison.OrdinalIgnoreCase)
            || property.Contains("apikey", StringComparison.OrdinalIgnoreCase)
            || property.Equals("registrationCode", StringComparison.OrdinalIgnoreCase)
            || property.Equals("licenseCode", StringComparison.OrdinalIgnoreCase)
            || property.Equals("productNumber", StringComparison.OrdinalIgnoreCase)
            || property.Equals("registrationName", StringComparison.OrdinalIgnoreCase)
            || property.Equals("watermarkText", StringComparison.OrdinalIgnoreCase))
        {
            return "<redacted>";
        }
        // Array items inherit the parent's property name, so each string in "inputFiles" gets path
        // treatment. Numbers are cloned so they stay usable after the source JsonDocument is
        // disposed. Null and undefined become null.
        return element.ValueKind switch
        {
            JsonValueKind.Object => element.EnumerateObject()
                .ToDictionary(property => property.Name, property => Sanitize(property.Value, secrets, property.Name)),
            JsonValueKind.Array => element.EnumerateArray().Select(item => Sanitize(item, secrets, propertyName)).ToArray(),
            JsonValueKind.String => IsPathProperty(property)
                ? RedactPath(element.GetString() ?? string.Empty)
                : RedactText(element.GetString() ?? string.Empty, secrets),
            JsonValueKind.Number => element.Clone(),
            JsonValueKind.True => true, JsonValueKind.False => false, _ => null
        };
    }

    public static string RedactText(string text, IReadOnlyList<string>? secrets = null)
    {
        var result = ExternalToolLogHelper.RedactSecrets(text, secrets ?? Array.Empty<string>());
        // A bearer token goes before the key patterns, which would take only the word "Bearer" of
        // "Authorization: Bearer abc" and leave the token itself.
        result = BearerPattern.Replace(result, "Bearer <redacted>");
        // "$1" puts back the captured key or flag, so only the value becomes "<redacted>".
        result = SecretPattern.Replace(result, "$1<redacted>");
        // Each path match is fingerprinted in place, so the same path in text and in a path
        // property yields the same token.
        return PathPattern.Replace(result, match => RedactPath(match.Value));
    }

    /// <summary>
    /// Receives the already-normalised name, so "output_path" arrives as "outputpath" and matches
    /// the "Path" suffix.
    /// </summary>
    private static bool IsPathProperty(string name) =>
        name.EndsWith("Path", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("Paths", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("Directory", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("Folder", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("Files", StringComparison.OrdinalIgnoreCase)
        || name.Equals("inputName", StringComparison.OrdinalIgnoreCase)
        || name.Equals("input", StringComparison.OrdinalIgnoreCase)
        || name.Equals("output", StringComparison.OrdinalIgnoreCase);

    private static string RedactPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        // A 12-hex fingerprint of the path plus a short extension, if any.
        using var hash = System.Security.Cryptography.SHA256.Create();
        // The path is upper-cased before hashing, so "C:\A.docx" and "c:\a.docx" give one
        // fingerprint. Only the first 12 hex characters of the SHA-256 digest are kept, and they
        // are lower-cased.
        var digest = System.BitConverter.ToString(
                hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path.ToUpperInvariant())))
            .Replace("-", string.Empty).Substring(0, 12).ToLowerInvariant();
        var extension = System.IO.Path.GetExtension(path);
        // An extension is kept only when it is 1 to 8 letters or digits after the dot. For example
        // ".docx" survives, while ".my ext" or a bare "." becomes empty.
        if (!Regex.IsMatch(extension, @"^\.[a-zA-Z0-9]{1,8}$")) extension = string.Empty;
        return "<path:" + digest + extension.ToLowerInvariant() + ">";
    }
}
