/*
 * Loads a data table from a UTF-8 CSV file or from one worksheet of an XLSX package, enforcing
 * size limits at each stage. Read checks the file size and takes a SHA-256 fingerprint. It then
 * hands the content to Csv or Xlsx by extension; each returns raw rows tagged with their source
 * row numbers. Read then validates the first row as the header and fits every data row to the
 * header's width. Structural problems throw, while problems in a single cell or row are kept as
 * error text on the cell or record.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Office3Convert.Core;

public sealed record PdfFormTableData(string Path, string Sha256, string SheetName, IReadOnlyList<string> Columns, IReadOnlyList<PdfFormTableRecord> Records)
{
    /// <summary>
    /// MaxRows counts data records only, so the raw row lists may hold MaxRows + 1 entries
    /// including the header.
    /// </summary>
    public const int MaxRows = 1000, MaxColumns = 128, MaxCharacters = 2 * 1000 * 1000; public const long MaxBytes = 16 * 1024 * 1024;
    public static PdfFormTableData Read(string path, string? sheetName = null, CancellationToken token = default)
    {
        path = System.IO.Path.GetFullPath(path); using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The byte limit is checked before any parsing, and the fingerprint is captured from the
        // path rather than from the open stream.
        if (stream.Length > MaxBytes) throw new InvalidDataException(UiText.T("数据文件上限16MiB。")); token.ThrowIfCancellationRequested(); var input = ConversionInputFingerprint.Capture(path).Sha256;
        List<PdfFormTableRecord> rows;
        if (System.IO.Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(sheetName)) throw new ArgumentException(UiText.T("CSV不能指定工作表。"));
            // The throwing UTF-8 decoder rejects invalid byte sequences. Because encoding
            // detection is off, a leading byte order mark is decoded as U+FEFF, which is why the
            // text is trimmed before parsing.
            using var reader = new StreamReader(stream, new UTF8Encoding(false, true), false); var text = reader.ReadToEnd();
            if (text.Length > MaxCharacters) throw new InvalidDataException(UiText.T("表格文字超过200万字符。"));
            rows = Csv(text.TrimStart('\uFEFF'), token);
        }
        else if (System.IO.Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) rows = Xlsx(stream, ref sheetName, token);
        else throw new ArgumentException(UiText.T("数据只支持UTF-8 CSV或XLSX。"));
        // For XLSX, rows without cells are skipped, so a sheet whose first filled row is row 2
        // fails this header check.
        if (rows.Count < 2 || rows[0].SourceRow != 1) throw new InvalidDataException(UiText.T("第1行须为表头，且至少有1行数据。"));
        var columns = rows[0].Cells.Select(cell => cell.Text).ToArray();
        // A header cell that carries an error, such as a formula cell, rejects the whole table.
        if (columns.Length is < 1 or > MaxColumns || rows[0].Cells.Any(cell => cell.Error is not null) || columns.Any(name => string.IsNullOrWhiteSpace(name) || name.Length > 256 || name.Any(char.IsControl)) || columns.Distinct(StringComparer.Ordinal).Count() != columns.Length) throw new InvalidDataException(UiText.T("表头须为1～128个非空、唯一、无控制字符的列名。"));
        // Rows are fitted to the header's width. With 3 columns, a 2-cell row gets one empty cell
        // carrying a missing-cell error. A 4-cell row keeps its 4 cells and gets a row-level error
        // instead.
        var data = rows.Skip(1).Select(row => row.Cells.Count <= columns.Length ? row with { Cells = row.Cells.Concat(Enumerable.Repeat(new PdfFormTableCell("", "缺少单元格"), columns.Length - row.Cells.Count)).ToArray() } : row with { Error = "列数超过表头" }).ToArray();
        // The character total includes the header row as well as the data rows.
        if (data.Length > MaxRows || rows.Sum(row => row.Cells.Sum(cell => cell.Text.Length)) > MaxCharacters) throw new InvalidDataException(UiText.T("数据上限1000行、200万字符。")); return new PdfFormTableData(path, input, sheetName!, Array.AsReadOnly(columns), Array.AsReadOnly(data));
    }
    private static List<PdfFormTableRecord> Csv(string text, CancellationToken token)
    {
        // quoted means the parser is inside a quoted field, and closed means a closing quote was
        // just seen, so only a delimiter may follow. touched records that characters were consumed
        // since the last row ended, so a final line without a newline still becomes a row.
        var rows = new List<PdfFormTableRecord>(); var cells = new List<PdfFormTableCell>(); var value = new StringBuilder(); var quoted = false; var closed = false; var touched = false;
        // Row numbers are list positions starting at 1, so a blank line still counts as a row
        // holding one empty cell.
        void Cell() { cells.Add(new PdfFormTableCell(value.ToString())); value.Clear(); closed = false; if (cells.Count > MaxColumns) throw new InvalidDataException(UiText.T("CSV超过128列。")); }
        void Row() { Cell(); rows.Add(new PdfFormTableRecord(rows.Count + 1, cells.ToArray())); cells.Clear(); touched = false; if (rows.Count > MaxRows + 1) throw new InvalidDataException(UiText.T("CSV超过1000条数据记录。")); }
        for (var i = 0; i < text.Length; i++)
        {
            // Cancellation is polled once every 4096 characters rather than on every character.
            if (i % 4096 == 0) token.ThrowIfCancellationRequested(); var c = text[i]; touched = true;
            // Inside quotes, a doubled quote yields one quote, and commas and line breaks are kept
            // literally. Outside quotes, CRLF ends a row once, and a quote is legal only at the
            // start of a field.
            if (quoted) { if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; } else { quoted = false; closed = true; } } else value.Append(c); }
            else if (c == ',') Cell();
            else if (c is '\r' or '\n') { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; Row(); }
            else if (c == '"' && value.Length == 0 && !closed) quoted = true; else if (closed || c == '"') throw new InvalidDataException(UiText.T("CSV引号结构无效。")); else value.Append(c);
            if (value.Length > 32767) throw new InvalidDataException(UiText.T("单元格超过32767字符。"));
        }
        if (quoted) throw new InvalidDataException(UiText.T("CSV引号未闭合。"));
        // After a trailing newline, touched is false, so "a,b\n" yields one row, not a second
        // empty one.
        if (touched || cells.Count > 0 || value.Length > 0) Row(); return rows;
    }
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static List<PdfFormTableRecord> Xlsx(Stream source, ref string? sheetName, CancellationToken token)
    {
        // The archive stays open on the caller's stream, so disposing it here does not close the
        // stream. Entry count, the total of declared uncompressed lengths and duplicate entry
        // names are all checked before any part is read.
        using var zip = new ZipArchive(source, ZipArchiveMode.Read, true); if (zip.Entries.Count > 512 || zip.Entries.Sum(e => e.Length) > 64 * 1024 * 1024 || zip.Entries.GroupBy(e => e.FullName, StringComparer.Ordinal).Any(g => g.Count() > 1)) throw new InvalidDataException(UiText.T("XLSX部件重复或超过512部件/64MiB解压预算。"));
        // Each part is parsed with DTDs prohibited, no resolver and an 8M-character cap. A missing
        // part throws.
        XDocument Xml(string path) { token.ThrowIfCancellationRequested(); using var entryStream = (zip.GetEntry(path) ?? throw new InvalidDataException(UiText.T("XLSX缺少所需部件。"))).Open(); using var xml = XmlReader.Create(entryStream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8L * 1024 * 1024 }); return XDocument.Load(xml); }
        var book = Xml("xl/workbook.xml").Root?.Element(S + "sheets")?.Elements(S + "sheet").ToArray() ?? Array.Empty<XElement>(); if (book.Length == 0 || book.Select(s => (string?)s.Attribute("name")).Distinct(StringComparer.Ordinal).Count() != book.Length) throw new InvalidDataException(UiText.T("XLSX工作表缺失或重名。"));
        // A named sheet must exist. With no name given, the workbook must contain exactly one
        // sheet.
        var requested = sheetName; var selected = !string.IsNullOrEmpty(requested) ? book.SingleOrDefault(s => (string?)s.Attribute("name") == requested) ?? throw new ArgumentException(UiText.T("指定工作表不存在。")) : book.Length == 1 ? book[0] : throw new ArgumentException(UiText.T("多工作表XLSX须明确指定工作表名。"));
        // The sheet's relationship is found by matching its r:id attribute against the Id values
        // in the workbook relationships.
        sheetName = (string?)selected.Attribute("name"); var links = Xml("xl/_rels/workbook.xml.rels").Root!.Elements().ToArray(); var rel = links.SingleOrDefault(item => (string?)item.Attribute("Id") == (string?)selected.Attribute(R + "id")) ?? throw new InvalidDataException(UiText.T("工作表关系缺失。"));
        var sheet = Xml(Related(rel)); if (sheet.Root?.Name != S + "worksheet" || sheet.Descendants(S + "mergeCell").Any()) throw new InvalidDataException(UiText.T("仅支持普通未合并的工作表。"));
        // The shared-string part is found by a relationship Type ending in /sharedStrings. Without
        // it, the table is empty and any "s" cell gets an index error.
        var sharedRef = links.SingleOrDefault(item => ((string?)item.Attribute("Type"))?.EndsWith("/sharedStrings", StringComparison.Ordinal) == true); var strings = sharedRef is null ? Array.Empty<string>() : Xml(Related(sharedRef)).Root!.Elements(S + "si").Select(Text).ToArray();
        if (strings.Length > 128000 || strings.Sum(value => (long)value.Length) > 2000000) throw new InvalidDataException(UiText.T("共享字符串超过安全预算。"));
        var rows = new List<PdfFormTableRecord>(); var lastRow = 0;
        foreach (var row in sheet.Root.Element(S + "sheetData")?.Elements(S + "row") ?? Array.Empty<XElement>())
        {
            // Row numbers must rise strictly and stay within 1048576, which rejects duplicates and
            // rows out of order.
            token.ThrowIfCancellationRequested(); var cellElements = row.Elements(S + "c").ToArray(); if (cellElements.Length == 0) continue;
            if (!int.TryParse((string?)row.Attribute("r"), out var rowNumber) || rowNumber <= lastRow || rowNumber > 1048576) throw new InvalidDataException(UiText.T("工作表行号无效或重复。")); lastRow = rowNumber;
            var cells = new List<PdfFormTableCell>();
            foreach (var cellElement in cellElements)
            {
                // Column letters decode in base 26, so "AB7" gives 1*26+2 = 28. The limit is
                // checked as the value grows. Lowercase or missing letters leave column 0, which
                // is rejected on the next line.
                var reference = (string?)cellElement.Attribute("r") ?? ""; var column = 0; var index = 0; while (index < reference.Length && reference[index] is >= 'A' and <= 'Z') { column = checked(column * 26 + reference[index++] - 'A' + 1); if (column > MaxColumns) throw new InvalidDataException(UiText.T("XLSX列位置超过128列。")); }
                // Column positions must rise strictly within a row, and the digits must equal the
                // row's own number. Skipped columns are filled with empty cells.
                if (column <= cells.Count || !int.TryParse(reference[index..], out var parsedRow) || parsedRow != rowNumber) throw new InvalidDataException(UiText.T("工作表单元格位置无效或重复。"));
                while (cells.Count < column - 1) cells.Add(new PdfFormTableCell(""));
                var type = (string?)cellElement.Attribute("t") ?? "n"; var value = (string?)cellElement.Element(S + "v") ?? ""; string? error = null;
                // Formula cells drop their cached value. Types "str" and "d" pass through
                // unchanged, while "n" must parse as a finite invariant-culture number.
                if (cellElement.Element(S + "f") is not null) { value = ""; error = "公式单元格须先转为值"; }
                else if (type == "s") { if (!int.TryParse(value, out var si) || si < 0 || si >= strings.Length) error = "共享字符串索引无效"; else value = strings[si]; }
                else if (type == "inlineStr") value = Text(cellElement.Element(S + "is"));
                else if (type == "e") { value = ""; error = "Excel错误值"; }
                else if (type == "b") { if (value is not ("0" or "1")) error = "布尔单元格无效"; }
                else if (type is not ("n" or "str" or "d")) error = "不支持的单元格类型";
                else if (type == "n" && value.Length > 0 && (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || double.IsInfinity(number) || double.IsNaN(number))) error = "数字单元格无效";
                if (value.Length > 32767) throw new InvalidDataException(UiText.T("单元格超过32767字符。")); cells.Add(new PdfFormTableCell(value, error));
            }
            // Rows after the header are padded to the header's width with error-free empty cells.
            // This keeps trailing blank cells that the file left out from turning into
            // missing-cell errors in Read.
            if (rows.Count > 0) while (cells.Count < rows[0].Cells.Count) cells.Add(new PdfFormTableCell(""));
            rows.Add(new PdfFormTableRecord(rowNumber, cells.ToArray())); if (rows.Count > MaxRows + 1) throw new InvalidDataException(UiText.T("XLSX超过1000条非空数据记录。"));
        }
        return rows;
    }
    /// <summary>
    /// A leading slash resolves from the package root, and anything else resolves under xl/. For
    /// example, "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml". External targets, dot
    /// segments, backslashes and colons are rejected.
    /// </summary>
    internal static string Related(XElement relation)
    {
        if ((string?)relation.Attribute("TargetMode") == "External") throw new InvalidDataException(UiText.T("不读取外部工作表或字符串。"));
        var target = (string?)relation.Attribute("Target") ?? ""; target = target.StartsWith("/", StringComparison.Ordinal) ? target[1..] : $"xl/{target}";
        if (target.Split('/').Any(part => part is ".." or ".") || target.Contains('\\') || target.Contains(':')) throw new InvalidDataException(UiText.T("XLSX关系路径无效。")); return target;
    }
    /// <summary>
    /// Joins direct t elements with the t elements inside r runs. Other children, such as phonetic
    /// runs, are ignored.
    /// </summary>
    private static string Text(XElement? element) => element is null ? "" : string.Concat(element.Elements().Where(item => item.Name == S + "t" || item.Name == S + "r").Select(item => item.Name == S + "t" ? item.Value : string.Concat(item.Elements(S + "t").Select(text => text.Value))));
}
