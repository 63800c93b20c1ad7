using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UglyToad.PdfPig;

namespace Office3Convert.Core;

/// <summary>
/// What a compression did: sizes, page counts, and whether the text that could be extracted page by
/// page before is still extracted the same afterwards.
/// </summary>
public sealed record PdfCompressionEffect(long InputBytes, long OutputBytes, int InputPages, int OutputPages,
    bool InputHasText, bool ExtractedTextPreserved)
{
    /// <summary>Signed size change relative to the input, e.g. -40 for an output 40 % smaller.</summary>
    public double SizeChangePercent => InputBytes == 0 ? 0 : (OutputBytes - InputBytes) * 100d / InputBytes;
    public bool OutputIsLarger => OutputBytes > InputBytes;

    /// <summary>The output is opened without a password: compression writes an unprotected file.</summary>
    public static PdfCompressionEffect Compare(string input, string output, string? password, CancellationToken token)
    {
        var before = Texts(input, password, token);
        var after = Texts(output, null, token);
        var hasText = before.Any(text => text.Length > 0);
        return new PdfCompressionEffect(new FileInfo(input).Length, new FileInfo(output).Length, before.Count, after.Count,
            hasText, hasText && before.SequenceEqual(after));
    }

    /// <summary>Page texts with whitespace runs collapsed, so only a change of the words counts.</summary>
    private static IReadOnlyList<string> Texts(string path, string? password, CancellationToken token)
    {
        using var document = string.IsNullOrWhiteSpace(password)
            ? PdfDocument.Open(path)
            : PdfDocument.Open(path, new ParsingOptions { Password = password });
        var texts = new List<string>();
        foreach (var page in document.GetPages())
        {
            token.ThrowIfCancellationRequested();
            texts.Add(string.Join(" ", page.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)));
        }
        return texts;
    }
}
