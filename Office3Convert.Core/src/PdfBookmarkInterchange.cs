/*
 * Reads and writes bookmark plans as UTF-8 CSV or JSON, with the format chosen by the file
 * extension. Read loads the whole file under a size cap, decodes it strictly, drops a leading byte
 * order mark, then parses either a version-1 JSON plan or a CSV whose header must be exact, and
 * finally runs PdfBookmarkPolicy.Validate. Write validates first, builds the text in the same
 * formats, and checks the byte size before anything is written. Quoted CSV written here can be
 * read back by ParseCsv.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>Bounded UTF-8 CSV/JSON editor interchange.</summary>
public static class PdfBookmarkInterchange
{
    /// <summary>
    /// Applies to the file length on read and to the UTF-8 byte count of generated text on write.
    /// </summary>
    public const int MaxFileBytes = 16 * 1024 * 1024;
    private sealed record JsonPlan(int SchemaVersion, IReadOnlyList<PdfBookmarkEntry> Entries);
    public static PdfBookmarkOptions Read(string path, int? pageCount = null)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Checked before copying, so an oversized file is never buffered.
        if (stream.Length > MaxFileBytes) throw new InvalidDataException(UiText.T("书签导入最多16MiB。"));
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The second argument makes invalid UTF-8 throw instead of becoming replacement
        // characters.
        var text = new UTF8Encoding(false, true).GetString(memory.ToArray());
        // The decoder keeps U+FEFF as a character; without removing it the CSV header would not
        // match "title".
        if (text.StartsWith("\uFEFF", StringComparison.Ordinal)) text = text.Substring(1);
        PdfBookmarkOptions options;
        if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            var plan = JsonSerializer.Deserialize<JsonPlan>(text, DesktopTaskImport.JsonOptions)
                ?? throw new InvalidDataException(UiText.T("书签JSON为空。"));
            if (plan.SchemaVersion != 1) throw new InvalidDataException(UiText.T("书签JSON版本不支持。"));
            options = new PdfBookmarkOptions { Entries = plan.Entries };
        }
        else if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            var rows = ParseCsv(text);
            // The header match is exact and case-sensitive; an empty file gives zero rows and
            // fails here.
            if (rows.Count == 0 || !rows[0].SequenceEqual(new[] { "title", "page", "depth", "opened" }))
                throw new InvalidDataException(UiText.T("CSV列须为title,page,depth,opened。"));
            var entries = new List<PdfBookmarkEntry>();
            foreach (var row in rows.Skip(1))
            {
                // NumberStyles.None rejects signs, spaces and empty text, so "-1", " 2" or a blank
                // depth all fail; a blank line parses as a one-field row and fails the count
                // check.
                if (row.Count != 4 || !int.TryParse(row[1], NumberStyles.None, CultureInfo.InvariantCulture, out var page)
                    || !int.TryParse(row[2], NumberStyles.None, CultureInfo.InvariantCulture, out var depth)
                    || !bool.TryParse(row[3], out var opened))
                    throw new InvalidDataException(UiText.T("书签CSV的页号、层级或展开值无效；层级不能留空。"));
                entries.Add(new PdfBookmarkEntry(row[0], page, depth, opened));
            }
            options = new PdfBookmarkOptions { Entries = entries };
        }
        else throw new ArgumentException(UiText.T("书签只接受.csv或.json文件。"));
        // A null pageCount skips only the upper page bound.
        PdfBookmarkPolicy.Validate(options, pageCount);
        return options;
    }

    public static void Write(string path, PdfBookmarkOptions options)
    {
        // Validating first means an invalid plan never reaches the file.
        PdfBookmarkPolicy.Validate(options);
        string raw;
        if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
            raw = JsonSerializer.Serialize(new JsonPlan(1, options.Entries),
                new JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true });
        else if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            var builder = new StringBuilder("title,page,depth,opened\r\n");
            // Every title is quoted and its quotes are doubled, so a"b is written as "a""b";
            // commas and line breaks in titles survive.
            string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
            foreach (var entry in options.Entries)
                builder.Append(Quote(entry.Title)).Append(',')
                    .Append(entry.Page.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.Depth.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.Opened.ToString().ToLowerInvariant()).Append("\r\n");
            raw = builder.ToString();
        }
        else throw new ArgumentException(UiText.T("书签只导出.csv或.json文件。"));
        if (Encoding.UTF8.GetByteCount(raw) > MaxFileBytes)
            throw new InvalidDataException(UiText.T("书签导出超过16MiB，未覆盖原文件。"));
        AtomicFile.WriteAllText(Path.GetFullPath(path), raw, null);
    }

    /// <summary>
    /// A quote-aware state machine: quoted means inside quotes, closed means a closing quote was
    /// just read, and touched means characters were seen since the last row ended.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> ParseCsv(string text)
    {
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var value = new StringBuilder();
        bool quoted = false, closed = false, touched = false;
        void Field()
        {
            row.Add(value.ToString());
            value.Clear();
            closed = false;
            if (row.Count > 4) throw new InvalidDataException(UiText.T("CSV列数超过4。"));
        }
        void Row()
        {
            Field();
            rows.Add(row.ToArray());
            row.Clear();
            touched = false;
            // 10001 allows the header plus 10000 entries, matching MaximumEntries.
            if (rows.Count > 10001) throw new InvalidDataException(UiText.T("CSV书签最多10000项。"));
        }
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            touched = true;
            if (quoted)
            {
                if (c == '"')
                {
                    if (index + 1 < text.Length && text[index + 1] == '"') { value.Append('"'); index++; }
                    else { quoted = false; closed = true; }
                }
                else value.Append(c);
            }
            else if (c == ',') Field();
            else if (c is '\n' or '\r')
            {
                // CRLF counts as one break, and a lone CR or LF also ends a row.
                if (c == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
                Row();
            }
            else if (c == '"' && value.Length == 0 && !closed) quoted = true;
            else
            {
                if (closed || c == '"') throw new InvalidDataException(UiText.T("CSV引号后包含非法字符或未转义引号。"));
                value.Append(c);
            }
            if (value.Length > 1000) throw new InvalidDataException(UiText.T("CSV单字段超过1000字符。"));
        }
        if (quoted) throw new InvalidDataException(UiText.T("CSV引号未闭合。"));
        // Flushes a last line without a newline; text ending in a newline leaves touched false, so
        // no empty row is added.
        if (touched || row.Count > 0 || value.Length > 0) Row();
        return rows;
    }
}
