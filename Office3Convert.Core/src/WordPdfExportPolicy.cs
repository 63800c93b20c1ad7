/*
 * Checks Word-to-PDF export options before conversion by rejecting misplaced options, an unknown
 * revision view or a malformed page selection, and checks an application version value before PDF
 * page selection.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
namespace Office3Convert.Core;
public static class WordPdfExportPolicy
{
    public static void Validate(ConversionRequest request)
    {
        var options = request.WordPdfOptions;
        // Requests without Word PDF options need no checks.
        if (options is null) return;
        if (request.Operation != ConversionOperation.WordToPdf) throw new ArgumentException("Word PDF options apply only to WordToPdf.");
        if (!Enum.IsDefined(typeof(WordRevisionView), options.RevisionView)) throw new ArgumentException("Invalid Word revision view.");
        ValidatePages(options.Pages);
    }
    internal static void ValidatePages(string? pages)
    {
        if (pages is null) return;
        if (string.IsNullOrWhiteSpace(pages) || pages.Length > 4096) throw new ArgumentException("Pages requires a bounded selection such as 1-3,5,end.");
        // Each comma item is a page from 1 to 99999 or "end", optionally followed by a range end;
        // "1-3,5,end" passes, while "0" or "3-" fail, and "5-2" is accepted as written.
        foreach (var item in pages.Split(','))
            if (!Regex.IsMatch(item.Trim(), @"^(?:[1-9][0-9]{0,4}|end)(?:\s*-\s*(?:[1-9][0-9]{0,4}|end))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) throw new ArgumentException("Pages must contain positive pages or end, separated by commas; ranges retain their written order.");
    }
    internal static void RequireSupportedVersion(object value, string program)
    {
        // Rejects a value that does not parse as an invariant-culture number or that is below 14.
        if (!double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var version) || version < 14) throw new NotSupportedException(program + " PDF selection requires Microsoft Office 2010 or later with fixed-format export; this Office version is unsupported.");
    }
}
