using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using SkiaSharp;

namespace Office3Convert.Core;

/// <summary>One Tesseract language model in a package manifest or the local catalog, with its licence file.</summary>
public sealed record OcrLocalModel
{
    public string Language { get; init; } = "";
    public string FileName { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public string? Version { get; init; }
    public string? Source { get; init; }
    public string LicenseFile { get; init; } = "";
    public string LicenseSha256 { get; init; } = "";
}

/// <summary>
/// A local model package: a manifest (schemaVersion 1, models) beside the .traineddata and licence
/// files it names, each pinned by SHA-256. Also the checks shared by the model store.
/// </summary>
public sealed class OcrModelPackage
{
    private const long MaximumText = 1024 * 1024;
    private static readonly string[] ModelFields = ["language", "fileName", "sha256", "version", "source", "licenseFile", "licenseSha256"];

    public static JsonSerializerOptions Json { get; } = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public int SchemaVersion { get; init; }
    public IReadOnlyList<OcrLocalModel> Models { get; init; } = Array.Empty<OcrLocalModel>();

    public static OcrModelPackage Read(string path)
    {
        string json = ReadText(path);
        using (var document = JsonDocument.Parse(json))
        {
            Fields(document.RootElement, "schemaVersion", "models");
            if (document.RootElement.GetProperty("models").ValueKind != JsonValueKind.Array)
                throw new InvalidDataException(UiText.T("模型包清单无效。"));
            foreach (var model in document.RootElement.GetProperty("models").EnumerateArray()) Fields(model, ModelFields);
        }
        var package = JsonSerializer.Deserialize<OcrModelPackage>(json, Json) ?? throw new InvalidDataException(UiText.T("模型包清单为空。"));
        if (package.SchemaVersion != 1 || package.Models is null || package.Models.Count is < 1 or > 128)
            throw new InvalidDataException(UiText.T("模型包清单须为schemaVersion=1且含1～128个模型。"));
        foreach (var model in package.Models) Validate(model);
        if (package.Models.Select(model => model.Language).Distinct(StringComparer.Ordinal).Count() != package.Models.Count)
            throw new InvalidDataException(UiText.T("模型包语言重复。"));
        return package;
    }

    /// <summary>Refuses a model whose language, file names or hashes are not well formed.</summary>
    public static void Validate(OcrLocalModel model)
    {
        if (model is null || !LanguageValid(model.Language) || model.FileName != model.Language + ".traineddata" ||
            !HashValid(model.Sha256) || !HashValid(model.LicenseSha256) || !LeafValid(model.LicenseFile) ||
            model.LicenseFile.Equals(model.FileName, StringComparison.OrdinalIgnoreCase) ||
            model.Version?.Length > 200 || model.Source?.Length > 500)
            throw new InvalidDataException(UiText.T("模型清单项无效：语言、文件名、许可或SHA-256不符合要求。"));
    }

    /// <summary>The model and its licence in directory must hash to the values the manifest pins.</summary>
    public static void VerifyFiles(string directory, OcrLocalModel model)
    {
        Validate(model);
        if (Hash(Path.Combine(directory, model.FileName)) != model.Sha256 ||
            Hash(Path.Combine(directory, model.LicenseFile), MaximumText) != model.LicenseSha256)
            throw new InvalidDataException(UiText.T("模型或许可文件与清单SHA-256不一致。"));
    }

    /// <summary>Engine language codes such as eng or chi_sim: lower-case letters, digits and underscores.</summary>
    public static bool LanguageValid(string? language) =>
        language is not null && Regex.IsMatch(language, "^[a-z][a-z0-9_]{1,31}$", RegexOptions.CultureInvariant);

    public static bool HashValid(string? hash) =>
        hash is not null && Regex.IsMatch(hash, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    private static bool LeafValid(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 128 && name == Path.GetFileName(name) &&
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOfAny(['\\', '/', ':']) < 0 && name is not ("." or "..");

    /// <summary>Lower-case SHA-256 of a file no larger than maximum bytes.</summary>
    public static string Hash(string path, long maximum = 134217728)
    {
        using var stream = new FileStream(LocalPath(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maximum) throw new InvalidDataException(UiText.T("文件超过校验大小上限。"));
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static string ReadText(string path)
    {
        using var stream = new FileStream(LocalPath(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumText) throw new InvalidDataException(UiText.T("清单超过1MiB。"));
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
        return reader.ReadToEnd();
    }

    /// <summary>The JSON object must have exactly the named properties, so no field is silently ignored.</summary>
    public static void Fields(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.EnumerateObject().Select(property => property.Name).OrderBy(name => name, StringComparer.Ordinal)
                .SequenceEqual(names.OrderBy(name => name, StringComparer.Ordinal)))
            throw new InvalidDataException(UiText.T("清单字段不符合要求：") + string.Join(",", names));
    }

    /// <summary>
    /// A full local path: network paths are refused, and so is any existing part of the path that
    /// is a reparse point (link or junction), so the store cannot be redirected elsewhere.
    /// </summary>
    public static string LocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException(UiText.T("路径不能为空。"));
        var full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network)
            throw new IOException(UiText.T("本地模型只接受本地路径。"));
        for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException(UiText.T("本地模型路径不能包含链接或重解析点。"));
        return full;
    }
}

/// <summary>Checks that the existing Tesseract really loads a model, by recognising a small blank page with it.</summary>
internal static class OcrModelProbe
{
    public static void Load(string executable, string modelDirectory, string language, CancellationToken token)
    {
        using var scratch = SecureTemporaryDirectory.Create("ocr-model-probe");
        var image = scratch.GetPath("probe.png");
        using (var bitmap = new SKBitmap(200, 60))
        {
            bitmap.Erase(SKColors.White);
            using var stream = File.Create(image);
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        }
        var result = new ToolRunner().RunAsync(executable,
            new[] { image, "stdout", "--tessdata-dir", modelDirectory, "-l", language }, scratch.Path, token).GetAwaiter().GetResult();
        if (result.ExitCode != 0)
            throw new InvalidDataException(UiText.T("现有Tesseract无法载入此模型，原模型保持。"));
    }
}
