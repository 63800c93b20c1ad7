using System.Globalization;

namespace Office3Convert.Core;

/// <summary>
/// Converts Tesseract TSV rows into one stable line structure. Line identity must include
/// block/paragraph/line: reading-order numbers alone can collide across columns or blocks.
/// </summary>
public static class TesseractTsvParser
{
    public static OcrPageResult Parse(string tsv)
    {
        var words = new List<TsvWord>();
        using var reader = new StringReader(tsv ?? string.Empty);
        string? rawLine;
        while ((rawLine = reader.ReadLine()) is not null)
        {
            // The count limit of 12 keeps any tabs inside the text column as part of cells[11], so
            // a word that contains a tab still arrives whole.
            var cells = rawLine.Split(new[] { '\t' }, 12);
            // name(output identifier) description(level 5 is a word) prototype(block, paragraph,
            // line, and bounding-box contract) failure branch(skip non-word and malformed rows).
            if (cells.Length < 12 ||
                !int.TryParse(cells[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) ||
                level != 5 ||
                string.IsNullOrWhiteSpace(cells[11]) ||
                !TryInt(cells[2], out var block) ||
                !TryInt(cells[3], out var paragraph) ||
                !TryInt(cells[4], out var line) ||
                !TryInt(cells[6], out var left) ||
                !TryInt(cells[7], out var top) ||
                !TryInt(cells[8], out var width) ||
                !TryInt(cells[9], out var height))
                continue;
            // A confidence that fails to parse is not a reason to drop the word, and it is
            // recorded as 0. Tesseract writes -1 on non-word rows, but those rows have already
            // been skipped.
            double.TryParse(cells[10], NumberStyles.Float, CultureInfo.InvariantCulture, out var confidence);
            words.Add(new TsvWord(block, paragraph, line,
                new OcrWordResult(cells[11].Trim(), left, top, width, height, confidence)));
        }
        // The grouping key holds all three numbers, so line 0 of block 1 and line 0 of block 2 end
        // up as two lines. Lines and words keep the order in which they first appear in the TSV.
        return new OcrPageResult(words
            .GroupBy(word => new { word.Block, word.Paragraph, word.Line })
            .Select(group => new OcrLineResult(group.Select(word => word.Word).ToArray()))
            .ToArray());
    }

    /// <summary>
    /// Invariant culture keeps the parsing the same whatever the machine's regional settings are.
    /// </summary>
    private static bool TryInt(string value, out int result) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);

    private sealed record TsvWord(int Block, int Paragraph, int Line, OcrWordResult Word);
}
