/*
 * Decides which operations accept Excel print settings and rejects settings Excel could not
 * honour. Sheet names and every comma-separated print-area range are checked before conversion,
 * and Validate does nothing when no options are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Office3Convert.Core;

public static class ExcelPdfExportPolicy
{
    public static bool Supports(ConversionOperation operation) => operation is ConversionOperation.ExcelToPdf or
        ConversionOperation.XlsToPng or
        ConversionOperation.XlsToJpg or
        ConversionOperation.XlsToBmp;

    public static void Validate(ConversionRequest request)
    {
        var options = request.ExcelPdfOptions;
        if (options is null)
        {
            return;
        }

        // Print settings attached to any other operation are refused rather than ignored.
        if (!Supports(request.Operation)) throw new ArgumentException("Excel print settings apply only to Excel PDF/image export.");
        if (!Enum.IsDefined(typeof(ExcelPrintOrientation), options.Orientation)) throw new ArgumentException("Invalid Excel print orientation.");
        if (options.Worksheets is null) throw new ArgumentException("Excel worksheet list cannot be null.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in options.Worksheets)
        {
            // Names follow Excel's sheet-name limits: at most 31 characters, none of []:*?/\ or
            // control characters, and no duplicates ignoring case, so "Sheet1" and "sheet1" clash.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 31 || name.IndexOfAny("[]:*?/\\".ToCharArray()) >= 0 ||
                name.Any(char.IsControl) || !names.Add(name)) throw new ArgumentException("Invalid or duplicate Excel worksheet name.");
        }

        // A null print area means no area was requested, but an empty or blank one is rejected
        // below.
        if (options.PrintArea is null) return;
        if (string.IsNullOrWhiteSpace(options.PrintArea) || options.PrintArea.Length > 4096)
            throw new ArgumentException("Excel print area requires bounded A1 cell ranges.");
        foreach (var rangeText in options.PrintArea.Split(','))
        {
            // Each trimmed piece is a cell or a corner pair, each corner with an optional $ before
            // its letters and row; rows have no leading zero and at most seven digits.
            var match = System.Text.RegularExpressions.Regex.Match(rangeText.Trim(), @"^\$?([A-Za-z]{1,3})\$?([1-9][0-9]{0,6})(?::\$?([A-Za-z]{1,3})\$?([1-9][0-9]{0,6}))?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!match.Success) throw new ArgumentException("Excel print area must use A1 ranges, for example A1:D8.");
            var letters1 = Column(match.Groups[1].Value);
            var rows1 = int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            // A single cell such as B3 is treated as the range B3:B3.
            var letters2 = match.Groups[3].Success ? Column(match.Groups[3].Value) : letters1;
            var rows2 = match.Groups[4].Success ? int.Parse(match.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture) : rows1;
            // Corners must run top-left to bottom-right and stay within Excel's 16384 columns and
            // 1048576 rows.
            if (letters1 > letters2 || rows1 > rows2 || letters2 > 16384 || rows2 > 1048576)
                throw new ArgumentException("Excel print area is reversed or outside worksheet bounds.");
        }
    }

    /// <summary>
    /// Letters are read as base-26 digits with A = 1: "AB" gives 0*26+1 = 1, then 1*26+2 = 28.
    /// </summary>
    internal static int Column(string text) => text.ToUpperInvariant().Aggregate(0, (total, ch) => total * 26 + (ch - 'A' + 1));
}
