/*
 * Turns rectangles drawn by hand on PDF pages into grids of cell text for Excel and CSV output.
 * Validate checks the region options before anything opens the file. Extract then parses the PDF
 * through a parsing source and takes words either from the page text or from an OCR source. It
 * keeps the words whose centres fall inside each region, groups them into rows by explicit
 * boundaries or by vertical closeness, and splits each row into columns at the column boundaries.
 * Write runs Extract, binds an optional review store to those base tables, runs layout analysis
 * and passes everything to the workbook exporter, writing CSV from the reviewed values when asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Office3Convert.Contracts;

namespace Office3Convert.Core;
public static class PdfManualTableExtractor
{
    /// <summary>
    /// Loads the geometry of one page and returns only its size and the document's page count, for
    /// showing a preview before any region is drawn.
    /// </summary>
    public static (double Width, double Height, int PageCount) PreviewGeometry(string input, int page, string password)
    {
        PdfManualTableGeometry value = PdfManualTableGeometry.Load(input, page, password);
        return (value.Width, value.Height, value.PageCount);
    }
    public static PdfManualTableOptions ToVisibleCoordinates(string input, PdfManualTableOptions options, string? password = null, CancellationToken token = default)
    {
        // Wraps the options in a throwaway PdfToXlsx request only so the region checks run;
        // Validate reads just the operation and the options, so the empty directories do not
        // matter.
        Validate(new ConversionRequest { Operation = ConversionOperation.PdfToXlsx, InputFiles = new[] { input }, OutputDirectory = "", ToolsDirectory = "", PdfManualTableOptions = options });
        // Options already in visible coordinates come back as the same object, and the PDF is
        // never opened.
        if (options.CoordinateSpace == PdfManualTableCoordinateSpace.VisiblePdfPig) return options;
        using Stream sourceLength = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The 256 MiB cap is checked on the raw file before any parsing work starts.
        if (sourceLength.Length > 268435456L) throw new InvalidDataException(UiText.T("人工表格源PDF最多256MiB。"));
        using PdfManualTableParsingSource source = new(input, password, token);
        using PdfDocument pdf = string.IsNullOrWhiteSpace(password) ? PdfDocument.Open(source.Path) : PdfDocument.Open(source.Path, new ParsingOptions { Password = password });
        PdfTableRegion[] regions = options.Regions.Select(region =>
        {
            token.ThrowIfCancellationRequested();
            // Geometry is loaded again for every region, even when several regions share one page,
            // and MapLegacyRegion turns the legacy rectangle into visible-page coordinates.
            PdfManualTableGeometry geometry = PdfManualTableGeometry.Load(input, region.Page, password);
            return geometry.MapLegacyRegion(pdf.GetPage(region.Page), region);
        }).ToArray();
        // The result keeps the source fingerprint and review reference, but OcrSource is not
        // carried over.
        return new PdfManualTableOptions { CoordinateSpace = PdfManualTableCoordinateSpace.VisiblePdfPig, SourceSha256 = options.SourceSha256, Regions = regions, Review = options.Review };
    }
    public static bool Supports(ConversionOperation operation) => operation is ConversionOperation.PdfToXlsx or ConversionOperation.ExtractPdfTables;
    public static void Validate(ConversionRequest request)
    {
        PdfManualTableOptions? options = request.PdfManualTableOptions;
        if (options == null) return;
        // Options are accepted only for the two supported operations and with 1 to 100 regions.
        if (!Supports(request.Operation) || options.Regions == null || options.Regions.Count is < 1 or > 100) throw new ArgumentException(UiText.T("人工表格区域只用于PDF转Excel或提取表格，需1～100个区域。"));
        // A null coordinate space passes; only values outside the defined enum members are
        // rejected.
        if (options.CoordinateSpace is { } coordinateSpace && !Enum.IsDefined(typeof(PdfManualTableCoordinateSpace), coordinateSpace)) throw new ArgumentException(UiText.T("人工表格坐标系统未知。"));
        // A fingerprint must be exactly 64 hex characters, and either letter case is allowed.
        if (options.SourceSha256 is { } sourceSha256 && (sourceSha256.Length != 64 || sourceSha256.Any(value => !Uri.IsHexDigit(value)))) throw new ArgumentException(UiText.T("人工区域的源指纹无效。"));
        PdfManualTableReviewReference? review = options.Review;
        if (review != null && (string.IsNullOrWhiteSpace(review.Path) || review.Sha256 == null || review.Sha256.Length != 64 || review.Sha256.Any(value => !Uri.IsHexDigit(value)))) throw new ArgumentException(UiText.T("单元格复核引用路径或指纹无效。"));
        PdfManualTableOcrReference? ocr = options.OcrSource;
        // An OCR reference must come with visible-page coordinates and a source SHA, so the OCR
        // words can be tied to one exact file.
        if (ocr != null && (string.IsNullOrWhiteSpace(ocr.Directory) || string.IsNullOrWhiteSpace(ocr.Fingerprint) || ocr.Fingerprint.Length > 200 || options.CoordinateSpace != PdfManualTableCoordinateSpace.VisiblePdfPig || options.SourceSha256 == null)) throw new ArgumentException(UiText.T("扫描网格需明确绑定原OCR工作区指纹、原PDF源SHA和可见页坐标。"));
        // Counts only the cells of explicit grids, summed across regions; regions without row
        // boundaries add nothing to it.
        long cells = 0;
        foreach (PdfTableRegion region in options.Regions)
        {
            // Up to 99 interior column boundaries are allowed, which gives at most 100 columns.
            if (region == null || region.Page < 1 || region.ColumnBoundaries == null || region.ColumnBoundaries.Count > 99) throw new ArgumentException(UiText.T("表格页码或列边界无效。"));
            double[] values = new[] { region.Left, region.Bottom, region.Right, region.Top }.Concat(region.ColumnBoundaries).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 100000)) throw new ArgumentException(UiText.T("区域需正宽高；内部列边界须递增且位于区域内。单位为PDF点，原点在左下。"));
            // Comparing the boundaries with their sorted, distinct copy rejects both disorder and
            // duplicates: [50, 50] becomes [50] and no longer matches. Boundaries must also lie
            // strictly between Left and Right.
            if (region.Left >= region.Right || region.Bottom >= region.Top || region.ColumnBoundaries.Any(value => value <= region.Left || value >= region.Right) || !region.ColumnBoundaries.SequenceEqual(region.ColumnBoundaries.OrderBy(value => value).Distinct())) throw new ArgumentException(UiText.T("区域需正宽高；内部列边界须递增且位于区域内。单位为PDF点，原点在左下。"));
            if (region.RowBoundaries is { } rows)
            {
                if (options.CoordinateSpace != PdfManualTableCoordinateSpace.VisiblePdfPig || options.SourceSha256 == null || rows.Count > 199 || rows.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value <= region.Bottom || value >= region.Top) || !rows.SequenceEqual(rows.OrderBy(x => x).Distinct())) throw new ArgumentException(UiText.T("明确行边界须绑定源和可见页坐标，按下到上递增，最多199个内部边界。"));
                // For example, 3 row boundaries and 2 column boundaries give 4 × 3 = 12 cells.
                cells += ((long)rows.Count + 1) * (region.ColumnBoundaries.Count + 1);
                if (cells > 50000) throw new ArgumentException(UiText.T("明确行列网格累计超过50000格安全上限。"));
            }
        }
    }
    internal static IReadOnlyList<PdfManualTable> Extract(ConversionRequest request, Action<string> log, CancellationToken token)
    {
        Validate(request);
        string source = request.InputFiles.Single();
        using Stream sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (sourceStream.Length > 268435456L) throw new InvalidDataException(UiText.T("人工表格源PDF最多256MiB。"));
        // If a fingerprint was stored, the file's current SHA-256 must match it, ignoring case,
        // before any region is trusted to fit the page.
        if (request.PdfManualTableOptions!.SourceSha256 is { } expected && !ConversionInputFingerprint.Capture(source).Sha256.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("人工表格区域对应的源PDF已变化。"));
        using PdfManualTableParsingSource parsingSource = new(source, request.InputPassword, token);
        using PdfDocument pdf = string.IsNullOrWhiteSpace(request.InputPassword) ? PdfDocument.Open(parsingSource.Path) : PdfDocument.Open(parsingSource.Path, new ParsingOptions { Password = request.InputPassword });
        // The parser yields zero-based page indexes, so the check below looks up region.Page - 1.
        HashSet<int> selectedPages = string.IsNullOrWhiteSpace(request.PageRange) ? PdfPageRangeParser.AllPageIndexes(pdf.NumberOfPages).ToHashSet() : PdfPageRangeParser.ParsePageIndexes(request.PageRange, pdf.NumberOfPages).ToHashSet();
        var tables = new List<PdfManualTable>();
        using PdfManualTableOcrSource? ocrSource = PdfManualTableOcrSource.Open(request);
        foreach (PdfTableRegion region in request.PdfManualTableOptions!.Regions)
        {
            token.ThrowIfCancellationRequested();
            if (region.Page > pdf.NumberOfPages || !selectedPages.Contains(region.Page - 1)) throw new ArgumentException(UiText.T("人工表格区域的物理页不存在或不在所选页范围。"));
            Page page = pdf.GetPage(region.Page);
            // Geometry is loaded only for visible coordinates; otherwise the region is in raw
            // PdfPig page units and is checked only against the page width and height.
            PdfManualTableGeometry? geometry = request.PdfManualTableOptions.CoordinateSpace == PdfManualTableCoordinateSpace.VisiblePdfPig ? PdfManualTableGeometry.Load(source, region.Page, request.InputPassword) : null;
            if (geometry == null)
            {
                if (region.Right > page.Width || region.Top > page.Height) throw new ArgumentException(UiText.T("人工表格区域超出PDF页面边界。"));
            }
            else geometry.ValidateRegion(region);
            // In visible space the word centre and all four box corners are mapped, and the new
            // box is taken from the mapped corners' minimum and maximum so it stays axis-aligned.
            // A word is kept only if its centre lies inside the region, edges included, and words
            // are then sorted top to bottom and left to right.
            PdfManualTableWord[] words = ocrSource != null ? ocrSource.Words(region, geometry, token) : page.GetWords().Select(word =>
            {
                UglyToad.PdfPig.Core.PdfRectangle bounds = word.BoundingBox;
                UglyToad.PdfPig.Core.PdfPoint center = bounds.Centroid;
                if (geometry == null) return new PdfManualTableWord(word.Text, center.X, center.Y, bounds.Left, bounds.Height, bounds.Right);
                var mapped = geometry.FromPdfPig(page, center.X, center.Y);
                var corners = new[] { bounds.BottomLeft, bounds.BottomRight, bounds.TopLeft, bounds.TopRight }.Select(point => geometry.FromPdfPig(page, point.X, point.Y)).ToArray();
                return new PdfManualTableWord(word.Text, mapped.X, mapped.Y, corners.Min(point => point.X), corners.Max(point => point.Y) - corners.Min(point => point.Y), corners.Max(point => point.X));
            }).Where(word => !string.IsNullOrWhiteSpace(word.Text) && word.X >= region.Left && word.X <= region.Right && word.Y >= region.Bottom && word.Y <= region.Top).OrderByDescending(word => word.Y).ThenBy(word => word.Left).ToArray();
            if (words.Length == 0) throw new InvalidDataException(UiText.T("人工区域没有可抽取文字；请先生成并复核可搜索PDF，再指定表格区域。"));
            if (words.Length > 100000) throw new InvalidDataException(UiText.T("人工区域超过10万个词，未交付输出。"));
            var rows = new List<List<PdfManualTableWord>>();
            // Adds the bottom and top edges and reverses the list into top-down bands. For
            // example, Bottom 100, boundaries [150, 200] and Top 300 give [300, 200, 150, 100],
            // which is three rows.
            double[]? explicitRows = region.RowBoundaries?.Prepend(region.Bottom).Append(region.Top).Reverse().ToArray();
            // Only the first band includes its top edge, and every band includes its lower edge. A
            // word at exactly Y = 200 therefore lands in the upper band [200, 300].
            if (explicitRows != null) for (int row = 0; row < explicitRows.Length - 1; row++) rows.Add(words.Where(word => word.Y >= explicitRows[row + 1] && (row == 0 ? word.Y <= explicitRows[row] : word.Y < explicitRows[row])).ToList());
            else foreach (PdfManualTableWord word in words)
            {
                // The tolerance is the larger of 3 units scaled by UserUnit and 65% of the word
                // height; a word 10 units tall gets 6.5. Each word joins the first row whose
                // running average Y lies within that tolerance; otherwise it starts a new row.
                double y = word.Y, tolerance = Math.Max(3 * (geometry?.UserUnit ?? 1), word.Height * .65);
                List<PdfManualTableWord>? group = rows.FirstOrDefault(group => Math.Abs(group.Average(item => item.Y) - y) <= tolerance);
                if (group == null) { group = new List<PdfManualTableWord>(); rows.Add(group); }
                group.Add(word);
            }
            double[] edges = new[] { region.Left }.Concat(region.ColumnBoundaries).Append(region.Right).ToArray();
            var rowValues = new List<IReadOnlyList<string>>(); var rowGeometry = new List<PdfManualTableRowGeometry>();
            var wordBoxes = new List<ManualTableWordBox>(); var ocrWords = new List<ManualTableOcrWordSource>();
            // Inferred rows are sorted again by average Y, top first; explicit bands are already
            // in top-down order.
            foreach (List<PdfManualTableWord> row in explicitRows == null ? rows.OrderByDescending(group => group.Average(word => word.Y)) : rows.AsEnumerable())
            {
                token.ThrowIfCancellationRequested();
                // Each column takes the words whose centre X lies in [edge, next edge), and the
                // last column also includes its right edge. Words are joined with spaces from left
                // to right, and an empty column gives an empty string.
                string[] values = Enumerable.Range(0, edges.Length - 1).Select(column => string.Join(" ", row.Where(word => word.X >= edges[column] && (column == edges.Length - 2 ? word.X <= edges[column + 1] : word.X < edges[column + 1])).OrderBy(word => word.Left).Select(word => word.Text))).ToArray();
                rowValues.Add(values);
                // Right after the Add, rowValues.Count is the 1-based row number, so
                // explicitRows[count] is the band's bottom and explicitRows[count - 1] its top.
                // Inferred rows span their words' half-heights, clamped to the region.
                rowGeometry.Add(explicitRows == null ? new PdfManualTableRowGeometry(Math.Max(region.Bottom, row.Min(word => word.Y - word.Height / 2)), Math.Min(region.Top, row.Max(word => word.Y + word.Height / 2))) : new PdfManualTableRowGeometry(explicitRows[rowValues.Count], explicitRows[rowValues.Count - 1]));
                foreach (PdfManualTableWord word in row)
                {
                    int column = Enumerable.Range(0, edges.Length - 1).FirstOrDefault(index => word.X >= edges[index] && (index == edges.Length - 2 ? word.X <= edges[index + 1] : word.X < edges[index + 1]));
                    // Row and column numbers are stored 1-based and match the positions in
                    // rowValues.
                    wordBoxes.Add(new ManualTableWordBox(rowValues.Count, column + 1, word.Left, word.Y - word.Height / 2, word.Right, word.Y + word.Height / 2));
                    if (word.OcrSource != null) ocrWords.Add(word.OcrSource with { GridRow = rowValues.Count, GridColumn = column + 1 });
                }
            }
            // Tables are numbered from 1 in the order of the regions, across all pages.
            tables.Add(new PdfManualTable(region.Page, tables.Count + 1, rowValues, edges) { RowGeometry = rowGeometry, WordBoxes = wordBoxes, OcrWords = ocrWords });
            log($"Manual table region {tables.Count}: physical page {region.Page}, {rowValues.Count} row(s), {edges.Length - 1} column(s). No formulas inferred.");
        }
        return tables;
    }

    internal static void Write(ConversionRequest request, string xlsx, string? csv, Action<string> log, CancellationToken token)
    {
        var baseTables = Extract(request, log, token);
        // Holds the input open with read-only sharing for the whole write, so no other writer can
        // change it while the outputs are built.
        using var inputLock = new FileStream(request.InputFiles.Single(), FileMode.Open, FileAccess.Read, FileShare.Read);
        // The review store is bound to the freshly extracted base tables, and the workbook
        // exporter receives both.
        using var review = ManualTableReviewStore.OpenBound(request, baseTables, token);
        using PdfManualTableParsingSource source = new(request.InputFiles.Single(), request.InputPassword, token);
        var document = new PdfDocxLayoutAnalyzer().Analyze(source.Path, request.PageRange, request.InputPassword, _ => { }, token);
        PdfEditableWorkbookExporter.Write(xlsx, document, log, token, baseTables, review?.Document);
        if (csv != null)
        {
            // CSV rows use the reviewed tables when a review exists. Row numbers restart at 1
            // within each table, and every confidence value is 0.
            PdfTableRow[] rows = (review == null ? baseTables : ManualTableReviewStore.Apply(baseTables, review.Document)).SelectMany(table => table.Rows.Select((row, index) => new PdfTableRow(table.Page, table.Region, index + 1, row, 0))).ToArray();
            PdfTableOutputWriter.WriteCsv(csv, rows);
            log("Manual CSV regions have no automatic confidence score; the confidence field is 0.");
        }
    }
}
