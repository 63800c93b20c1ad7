/*
 * Checks and supplies a Tesseract user-word list for OCR conversions. Validate refuses a list for
 * non-OCR operations or under the Windows OCR preference, then reads the list once through
 * ReadWords, which enforces strict UTF-8 and limits on size, word length and word count.
 * OcrUserWordsContext reads the file again when constructed, writes the checked words into a
 * temporary directory, and exposes that copy's path through an AsyncLocal until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>
/// A local Tesseract user-word list: UTF-8, one token per line, at most 2 MiB, 10,000 words and
/// 512 characters a word. Only Tesseract reads it, so other engines are refused.
/// </summary>
public static class OcrUserWordsPolicy
{
    private const long MaximumBytes = 2L * 1024 * 1024;
    private const int MaximumWords = 10_000;
    private const int MaximumWordLength = 512;

    /// <summary>
    /// The five OCR operations that accept a word list.
    /// </summary>
    public static bool Supports(ConversionOperation operation) =>
        operation is ConversionOperation.PdfOcrText or ConversionOperation.PdfOcrSearchablePdf or
            ConversionOperation.PdfOcrDocx or ConversionOperation.ImageOcrText or ConversionOperation.ImageOcrSearchablePdf;

    public static void Validate(ConversionRequest request)
    {
        // A blank setting means no list, and it passes for any operation or engine.
        if (string.IsNullOrWhiteSpace(request.OcrUserWordsFile)) return;
        if (!Supports(request.Operation))
            throw new ArgumentException(UiText.T("自定义词表只用于OCR操作。"));
        if (request.OcrEnginePreference == OcrEnginePreference.Windows)
            throw new NotSupportedException(UiText.T("自定义词表需要Tesseract，Windows OCR不支持。"));
        // The words are discarded; reading them only checks the file.
        _ = ReadWords(request.OcrUserWordsFile!, CancellationToken.None);
    }

    /// <summary>The word list is an input of the conversion, hashed before and after it like the others.</summary>
    public static IReadOnlyList<string> Inputs(ConversionRequest request) =>
        string.IsNullOrWhiteSpace(request.OcrUserWordsFile) ? Array.Empty<string>() : new[] { Path.GetFullPath(request.OcrUserWordsFile!) };

    public static string Fingerprint(string path) => ConversionInputFingerprint.Capture(Path.GetFullPath(path)).Sha256;

    internal static IReadOnlyList<string> ReadWords(string path, CancellationToken token)
    {
        path = Path.GetFullPath(path);
        // The size is checked from the stream's length before anything is decoded.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumBytes) throw new InvalidDataException(UiText.T("自定义词表超过2MiB。"));
        string text;
        try
        {
            // Invalid UTF-8 throws instead of being replaced, and a byte-order mark is detected
            // and skipped.
            using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
            text = reader.ReadToEnd();
        }
        catch (DecoderFallbackException)
        {
            throw new InvalidDataException(UiText.T("自定义词表须为UTF-8文本。"));
        }
        var words = new List<string>();
        // Splitting on '\n' and then trimming also removes '\r', so files with CRLF line endings
        // read the same way.
        foreach (var raw in text.Split('\n'))
        {
            token.ThrowIfCancellationRequested();
            var word = raw.Trim();
            if (word.Length == 0) continue;
            if (word.Length > MaximumWordLength || word.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
                throw new InvalidDataException(UiText.T("自定义词表每行一个词，每词最多512字符且不含空白或控制字符。"));
            words.Add(word);
            // Checked after adding, so exactly 10,000 words pass and the 10,001st throws.
            if (words.Count > MaximumWords) throw new InvalidDataException(UiText.T("自定义词表超过10000个词。"));
        }
        return words;
    }
}

/// <summary>
/// Holds a checked copy of the request's word list for the conversion's async flow; the engine
/// reads WordsPath. Dispose removes the copy and restores the enclosing context.
/// </summary>
internal sealed class OcrUserWordsContext : IDisposable
{
    private static readonly AsyncLocal<OcrUserWordsContext?> Current = new();
    private readonly OcrUserWordsContext? _previous;
    private readonly SecureTemporaryDirectory? _directory;
    private readonly string? _path;

    internal static string? WordsPath => Current.Value?._path;

    internal OcrUserWordsContext(ConversionRequest request, CancellationToken token)
    {
        if (!string.IsNullOrWhiteSpace(request.OcrUserWordsFile))
        {
            // The file is read again here, so the words used are the words checked at this moment.
            var words = OcrUserWordsPolicy.ReadWords(request.OcrUserWordsFile!, token);
            _directory = SecureTemporaryDirectory.Create("ocr-user-words");
            _path = _directory.GetPath("user-words.txt");
            // Joined with '\n', ending in a newline, written without a byte-order mark.
            File.WriteAllText(_path, string.Join("\n", words) + "\n", new UTF8Encoding(false));
        }
        // The enclosing context is saved so that Dispose can restore it.
        _previous = Current.Value;
        Current.Value = this;
    }

    public void Dispose()
    {
        // The enclosing context is restored first, so WordsPath stops pointing at the copy before
        // its directory is removed.
        Current.Value = _previous;
        _directory?.Dispose();
    }
}
