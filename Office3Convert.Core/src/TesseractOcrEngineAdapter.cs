/*
 * Runs the Tesseract command-line program as an OCR engine. GetAvailability looks for the
 * executable and checks that the local language models it needs are present, and TryCreate builds
 * an adapter only when that check passes. Recognition writes the page image to a temporary PNG,
 * prepares a model runtime directory, and calls the tool through IToolRunner with TSV output.
 * Optional page segmentation and user-word settings come from ambient context values rather than
 * from parameters. The TSV is parsed into lines of words, with confidence rescaled to the range
 * 0..1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace Office3Convert.Core;

public sealed record TesseractAvailability(
    bool Available,
    string? ExecutablePath,
    string Language,
    string Details);

internal sealed class TesseractOcrEngineAdapter : IOcrEngineAdapter
{
    private readonly string _executablePath;
    private readonly IToolRunner _toolRunner;

    private TesseractOcrEngineAdapter(string executablePath, string language, IToolRunner toolRunner)
    {
        // The path is made absolute once, so later version lookups and tool runs do not depend on
        // the current directory.
        _executablePath = Path.GetFullPath(executablePath);
        Language = language;
        _toolRunner = toolRunner;
    }

    public OcrEngineKind Kind => OcrEngineKind.Tesseract;
    public string DisplayName => "Tesseract OCR";
    /// <summary>
    /// Falls back to "unknown" when the executable carries no file version.
    /// </summary>
    public string Version => FileVersionInfo.GetVersionInfo(_executablePath).FileVersion ?? "unknown";
    public string Language { get; }
    public bool ProvidesConfidenceScores => true;

    public static TesseractAvailability GetAvailability(
        string? toolsDirectory,
        string languageTag)
    {
        // The language is normalized before the model check, so the availability result reports
        // the Tesseract code that was actually checked.
        var language = NormalizeLanguage(languageTag);
        var executable = FindExecutable(toolsDirectory);
        if (executable == null)
        {
            return new TesseractAvailability(
                false, null, language,
                "tesseract.exe was not found in Tools, Tools\\Tesseract-OCR, or PATH.");
        }

        string[] requiredModels;
        string? missingModel;
        try
        {
            // Model manifest and compatibility failures of the listed exception kinds are reported
            // as "unavailable" instead of being thrown. Other exception types still propagate.
            requiredModels = new OcrLocalModelManager().ResolvePaths(executable, language, false);
            missingModel = requiredModels.FirstOrDefault(path => !File.Exists(path));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            InvalidDataException or System.Text.Json.JsonException or ArgumentException)
        {
            return new TesseractAvailability(
                false, executable, language,
                "本地OCR模型清单或引擎兼容性校验失败，请在模型管理中复核。");
        }
        if (missingModel != null)
        {
            return new TesseractAvailability(
                false, executable, language,
                "Tesseract language model was not found: " + missingModel);
        }

        return new TesseractAvailability(
            true, executable, language,
            executable + " | models=" + string.Join(";", requiredModels));
    }

    public static TesseractOcrEngineAdapter? TryCreate(
        string? toolsDirectory,
        string languageTag,
        IToolRunner toolRunner)
    {
        var availability = GetAvailability(toolsDirectory, languageTag);
        // Returns null whenever the engine is unavailable, so callers must handle a missing
        // Tesseract.
        return availability.Available
            ? new TesseractOcrEngineAdapter(availability.ExecutablePath!, availability.Language, toolRunner)
            : null;
    }

    public async Task<OcrPageResult> RecognizeAsync(
        SKBitmap bitmap,
        int dpi,
        CancellationToken cancellationToken)
    {
        // The PNG lives in its own temporary directory, which is disposed only after the awaited
        // recognition returns and the tool has finished reading the file.
        using var temporaryDirectory = SecureTemporaryDirectory.Create("tesseract-ocr");
        var inputPath = temporaryDirectory.GetPath("page.png");
        using (var stream = File.Create(inputPath))
        {
            if (!bitmap.Encode(stream, SKEncodedImageFormat.Png, 100))
            {
                throw new IOException("Could not encode rendered PDF page for Tesseract OCR.");
            }
        }

        return await RecognizeFileAsync(inputPath, dpi, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<OcrPageResult> RecognizeFileAsync(
        string inputPath,
        int dpi,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before any temporary directory or model runtime is created.
        cancellationToken.ThrowIfCancellationRequested();
        using var temporaryDirectory = SecureTemporaryDirectory.Create("tesseract-ocr");
        var outputBase = temporaryDirectory.GetPath("result");

        // The prepared model directory stays alive until the method returns, which covers the
        // whole tool run.
        using var models = new OcrLocalModelManager().PrepareRuntime(_executablePath, Language, cancellationToken);
        var arguments = new List<string>
        {
            inputPath,
            outputBase,
            "--tessdata-dir", models.Directory,
            "-l", Language,
            "--dpi", dpi.ToString(CultureInfo.InvariantCulture)
        };

        // 分段模式来自 OCR 区域上下文，仅在显式确认的区域 OCR 中出现。
        if (OcrRegionSegmentationContext.Mode is { } segmentation)
        {
            // The numeric enum value is passed straight to --psm.
            arguments.Add("--psm");
            arguments.Add(((int)segmentation).ToString(CultureInfo.InvariantCulture));
        }

        // 副作用策略：用户词只通过命令行传入本次进程，绝不写入 tessdata/configs、设置或缓存。
        var userWordsPath = OcrUserWordsContext.WordsPath;
        if (userWordsPath != null)
        {
            arguments.Add("--user-words");
            arguments.Add(userWordsPath);
        }
        // The trailing "tsv" config makes Tesseract write outputBase plus ".tsv", which is read
        // back below.
        arguments.Add("tsv");

        var result = await _toolRunner.RunAsync(
            _executablePath,
            arguments,
            temporaryDirectory.Path,
            cancellationToken).ConfigureAwait(false);
        // When a user-word list was used, a failure throws a message built only from the exit
        // code, before the generic check could log tool output.
        if (userWordsPath != null && result.ExitCode != 0)
        {
            throw new InvalidOperationException(UiText.F(
                $"Tesseract识别失败（退出码{result.ExitCode}）；自定义词表内容不写入错误日志。"));
        }
        ExternalToolLogHelper.EnsureToolSucceeded(result, "tesseract.exe", Array.Empty<string>());
        var tsvPath = outputBase + ".tsv";
        if (!File.Exists(tsvPath))
        {
            throw new InvalidOperationException("Tesseract completed without creating TSV output.");
        }

        var parsed = TesseractTsvParser.Parse(File.ReadAllText(tsvPath));
        // Confidence arrives on a 0..100 scale. For example, 87 becomes 0.87, while a negative
        // value clamps to 0 and anything above 100 clamps to 1.
        var lines = parsed.Lines.Select(line => new OcrLineResult(
            line.Words.Select(word => word with
            {
                Confidence = PlatformCompatibility.Clamp(word.Confidence / 100.0, 0.0, 1.0)
            }).ToArray())).ToArray();
        return new OcrPageResult(lines);
    }

    /// <summary>
    /// Returns a Tesseract language code. Examples: null or blank gives "eng", "CHI_SIM" gives
    /// "chi_sim", and any value containing "+" is lowercased as given.
    /// </summary>
    internal static string NormalizeLanguage(string? languageTag)
    {
        if (string.IsNullOrWhiteSpace(languageTag)) return "eng";
        var value = (languageTag ?? string.Empty).Trim();
        if (value.Equals("chi_tra", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("chi_sim", StringComparison.OrdinalIgnoreCase) ||
            value.Contains('+'))
        {
            return value.ToLowerInvariant();
        }

        // Underscores become hyphens for tag matching only, so "zh_TW" matches "zh-TW" and gives
        // "chi_tra+eng".
        var tag = value.Replace('_', '-');
        if (tag.Equals("ja", StringComparison.OrdinalIgnoreCase) ||
            tag.StartsWith("ja-", StringComparison.OrdinalIgnoreCase))
        {
            return "jpn";
        }

        // Traditional Chinese tags are tested before the generic "zh" prefix. Otherwise
        // "zh-Hant-TW" would fall through to "chi_sim+eng".
        if (tag.Equals("zh-TW", StringComparison.OrdinalIgnoreCase) ||
            tag.Equals("zh-HK", StringComparison.OrdinalIgnoreCase) ||
            tag.Equals("zh-MO", StringComparison.OrdinalIgnoreCase) ||
            tag.Equals("zh-CHT", StringComparison.OrdinalIgnoreCase) ||
            tag.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
            tag.StartsWith("zh-Hant-", StringComparison.OrdinalIgnoreCase))
        {
            return "chi_tra+eng";
        }

        if (tag.Equals("en", StringComparison.OrdinalIgnoreCase) ||
            tag.StartsWith("en-", StringComparison.OrdinalIgnoreCase))
        {
            return "eng";
        }

        if (tag.Equals("zh", StringComparison.OrdinalIgnoreCase) ||
            tag.StartsWith("zh-", StringComparison.OrdinalIgnoreCase))
        {
            return "chi_sim+eng";
        }

        // Unrecognized values such as "FRA" are passed through lowercased, giving "fra".
        return value.ToLowerInvariant();
    }

    internal static string? FindExecutable(string? toolsDirectory)
    {
        var candidates = new List<string>();
        // The search order is the tools directory, then its Tesseract-OCR subfolder, then each
        // PATH entry in order. The first file that exists wins.
        if (!string.IsNullOrWhiteSpace(toolsDirectory))
        {
            candidates.Add(Path.Combine(toolsDirectory, "tesseract.exe"));
            candidates.Add(Path.Combine(toolsDirectory, "Tesseract-OCR", "tesseract.exe"));
        }

        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        candidates.AddRange(pathValue
            .Split(Path.PathSeparator)
            .Where(directory => !string.IsNullOrWhiteSpace(directory))
            .Select(directory => Path.Combine(directory.Trim(), "tesseract.exe")));

        return candidates.FirstOrDefault(File.Exists);
    }
}
