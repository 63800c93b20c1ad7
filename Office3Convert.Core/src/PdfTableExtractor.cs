/*
 * Turns the chosen PDF pages into table-like rows and writes them to both a CSV and an XLSX file.
 * A page with PdfPig words uses them directly. A page without any is rendered to a bitmap,
 * preprocessed and run through OCR, and its coordinates are flipped to bottom-up so both paths
 * share one layout pipeline. That pipeline groups words into rows by vertical centre, splits rows
 * into cells at wide horizontal gaps, starts a new table at a large vertical gap, and snaps cells
 * to per-table column anchors. The OCR engine and the file bytes are created on the first textless
 * page and reused; quality metrics exist only when OCR ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using SkiaSharp;

namespace Office3Convert.Core;

public sealed class PdfTableExtractor
{
    private readonly IToolRunner _toolRunner;
    /// <summary>
    /// Called with tools directory, language, engine preference and runner to build the OCR engine,
    /// at most once per extraction and only when a page has no native text.
    /// </summary>
    private readonly Func<string, string, OcrEnginePreference, IToolRunner, IOcrEngineAdapter> _ocrEngineFactory;

    public PdfTableExtractor()
        : this(new ToolRunner())
    {
    }

    public PdfTableExtractor(IToolRunner toolRunner)
        : this(toolRunner, OcrEngineSelector.Create)
    {
    }

    /// <summary>
    /// The public constructors fall back to a new ToolRunner and OcrEngineSelector.Create; this
    /// overload lets the engine factory be replaced.
    /// </summary>
    internal PdfTableExtractor(
        IToolRunner toolRunner,
        Func<string, string, OcrEnginePreference, IToolRunner, IOcrEngineAdapter> ocrEngineFactory)
    {
        _toolRunner = toolRunner;
        _ocrEngineFactory = ocrEngineFactory;
    }

    /// <summary>
    /// Both files are written from the same row list; the returned metrics are null when no page
    /// needed OCR.
    /// </summary>
    public async Task<PdfTableExtractionOutput> ExtractAsync(
        string inputFile,
        string outputCsvPath,
        string outputXlsxPath,
        string pageRange,
        string inputPassword,
        string ocrLanguage,
        string toolsDirectory,
        int dpi,
        OcrEnginePreference enginePreference,
        OcrPreprocessingMode preprocessingMode,
        OcrQualityPolicy qualityPolicy,
        double minimumMeanConfidence,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        log($"Extracting PDF tables with PdfPig: {Path.GetFileName(inputFile)}.");

        var (rows, metrics) = await ExtractRowsAsync(
            inputFile,
            pageRange,
            inputPassword,
            ocrLanguage,
            toolsDirectory,
            dpi,
            enginePreference,
            preprocessingMode,
            qualityPolicy,
            minimumMeanConfidence,
            log,
            cancellationToken).ConfigureAwait(false);
        // Failing here, before either writer runs, means an empty result leaves no output files
        // behind.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No native or OCR text rows were found for PDF table extraction.");
        }

        ConversionProgressContext.Report("Building", 0, null, null);
        PdfTableOutputWriter.WriteCsv(outputCsvPath, rows);
        PdfTableOutputWriter.WriteXlsx(outputXlsxPath, rows);
        log($"Created {Path.GetFileName(outputCsvPath)} and {Path.GetFileName(outputXlsxPath)}.");

        return new PdfTableExtractionOutput(new[] { outputCsvPath, outputXlsxPath }, metrics);
    }

    private async Task<(IReadOnlyList<PdfTableRow> Rows, OcrQualityMetrics? Metrics)> ExtractRowsAsync(
        string inputFile,
        string pageRange,
        string inputPassword,
        string ocrLanguage,
        string toolsDirectory,
        int dpi,
        OcrEnginePreference enginePreference,
        OcrPreprocessingMode preprocessingMode,
        OcrQualityPolicy qualityPolicy,
        double minimumMeanConfidence,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        // The password is passed only when non-blank, matching the rule used later when rendering
        // scanned pages.
        using var document = string.IsNullOrWhiteSpace(inputPassword)
            ? PdfDocument.Open(inputFile)
            : PdfDocument.Open(inputFile, new ParsingOptions { Password = inputPassword ?? string.Empty });
        // Indexes are zero-based: PdfPig's GetPage receives index + 1, while PDFtoImage receives
        // the raw index.
        var pageIndexes = string.IsNullOrWhiteSpace(pageRange)
            ? PdfPageRangeParser.AllPageIndexes(document.NumberOfPages)
            : PdfPageRangeParser.ParsePageIndexes(pageRange, document.NumberOfPages);
        var rows = new List<PdfTableRow>();
        var ocrPageMetrics = new List<OcrPageQualityMetrics>();
        IOcrEngineAdapter? ocrEngine = null;
        byte[]? inputBytes = null;
        // Non-positive dpi defaults to 144; other values are clamped, so 20 becomes 36 and 2000
        // becomes 1200. The clamped threshold drives both the per-page low-confidence counts and
        // the quality policy.
        var renderDpi = dpi <= 0 ? 144 : PlatformCompatibility.Clamp(dpi, 36, 1200);
        var lowConfidenceThreshold = PlatformCompatibility.Clamp(minimumMeanConfidence, 0.0, 1.0);

        foreach (var index in pageIndexes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pageNumber = index + 1;
            // One metrics entry is added per page on either path, so its count is the number of
            // pages finished; this report comes before the page's work and the second one after
            // it.
            ConversionProgressContext.Report(
                "Extracting",
                ocrPageMetrics.Count,
                pageIndexes.Count,
                pageNumber);
            // Native words get confidence 1.0 and are sorted top to bottom (PDF y grows upward,
            // hence descending CenterY), then left to right. GroupWordRows assigns each word to
            // the first matching group, so this order decides which row a word joins.
            var words = document.GetPage(pageNumber)
                .GetWords()
                .Where(word => !string.IsNullOrWhiteSpace(word.Text))
                .Select(word => new WordBox(
                    word.Text,
                    word.BoundingBox.Left,
                    word.BoundingBox.Right,
                    word.BoundingBox.Bottom,
                    word.BoundingBox.Top,
                    1.0))
                .OrderByDescending(word => word.CenterY)
                .ThenBy(word => word.Left)
                .ToArray();

            IReadOnlyList<PdfTableRow> pageRows;
            if (words.Length > 0)
            {
                pageRows = BuildTableRows(pageNumber, GroupWordRows(words));
                // A native page records the text as preserved, with zero OCR confidence and no
                // orientation or deskew changes.
                ocrPageMetrics.Add(new OcrPageQualityMetrics(
                    pageNumber,
                    PreservedExistingText: true,
                    OcrPerformed: false,
                    words.Length,
                    0,
                    0,
                    0,
                    0,
                    false,
                    false,
                    words.Length));
            }
            else
            {
                // The image engine is checked only for a page without text, so purely text-based
                // PDFs never need it.
                var imageSupport = PdfImageEngineSupport.GetStatus();
                if (!imageSupport.IsAvailable)
                {
                    throw new InvalidOperationException(
                        $"Page {pageNumber} has no native text. Scanned table OCR requires the PDF image engine: {imageSupport.Details}");
                }

                // Both are filled lazily with ??=, so later scanned pages reuse the same engine
                // and the same in-memory copy of the file.
                ocrEngine ??= _ocrEngineFactory(toolsDirectory, ocrLanguage, enginePreference, _toolRunner);
                inputBytes ??= await PlatformCompatibility.ReadAllBytesAsync(inputFile, cancellationToken)
                    .ConfigureAwait(false);
                var pageIndexInBuffer = index;
                using var sourcePage = PDFtoImage.Conversion.ToImage(
                    inputBytes,
                    pageIndexInBuffer,
                    string.IsNullOrWhiteSpace(inputPassword) ? null : inputPassword,
                    new PDFtoImage.RenderOptions
                    {
                        Dpi = renderDpi,
                        UseTiling = true,
                    });
                // Preprocessing may rotate or deskew the bitmap. Its orientation and deskew are
                // recorded below, and its word mapping is used to return OCR boxes to source-page
                // coordinates.
                using var prepared = await OcrPagePreprocessor
                    .PrepareAsync(sourcePage, preprocessingMode, ocrEngine, cancellationToken)
                    .ConfigureAwait(false);
                var result = await ocrEngine.RecognizeAsync(prepared.Bitmap, renderDpi, cancellationToken)
                    .ConfigureAwait(false);
                pageRows = BuildRowsFromOcrPage(pageNumber, result, prepared);
                var ocrWords = result.Lines.SelectMany(line => line.Words).ToArray();
                // An empty word list gets a mean of 0, because Average throws on an empty
                // sequence.
                var meanConfidence = ocrWords.Length == 0
                    ? 0
                    : ocrWords.Average(word => word.Confidence);
                ocrPageMetrics.Add(new OcrPageQualityMetrics(
                    pageNumber,
                    PreservedExistingText: false,
                    OcrPerformed: true,
                    ocrWords.Length,
                    meanConfidence,
                    LowConfidenceWordCount: ocrWords.Count(word => word.Confidence < lowConfidenceThreshold),
                    prepared.OrientationDegrees,
                    prepared.DeskewDegrees,
                    prepared.BlankCandidate,
                    Removed: false,
                    ExtractableWordCount: ocrWords.Length));
                log($"Native text was absent on page {pageNumber}; OCR supplied {ocrWords.Length} word(s) for table inference.");
            }

            rows.AddRange(pageRows);
            // DefaultIfEmpty(0) keeps Max from throwing when a page produced no rows.
            var maximumCells = pageRows.Select(row => row.Cells.Count).DefaultIfEmpty(0).Max();
            var tables = pageRows.Select(row => row.TableNumber).Distinct().Count();
            // This fixed 0.5 cutoff applies to row confidence and is separate from the caller's
            // OCR word threshold.
            var lowConfidenceRows = pageRows.Count(row => row.Confidence < 0.5);
            log($"Extracted table-like rows from page {pageNumber}: {pageRows.Count} row(s), {tables} table candidate(s), {maximumCells} inferred column(s).");
            if (lowConfidenceRows > 0)
            {
                log($"Warning: PDF table extraction page {pageNumber} has {lowConfidenceRows} low-confidence row(s).");
            }
            ConversionProgressContext.Report(
                "Extracting",
                ocrPageMetrics.Count,
                pageIndexes.Count,
                pageNumber);
        }

        OcrQualityMetrics? extractionMetrics = null;
        // A non-null engine means at least one page went through OCR. The metrics then cover every
        // page, including native-text ones, and the policy is applied before quality is logged.
        if (ocrEngine is not null)
        {
            extractionMetrics = PdfOcrTextExtractor.CreateQualityMetrics(
                inputFile,
                ocrEngine,
                renderDpi,
                ocrPageMetrics,
                lowConfidenceThreshold);
            PdfOcrTextExtractor.EnforceQualityPolicy(extractionMetrics, qualityPolicy, lowConfidenceThreshold);
            PdfOcrTextExtractor.LogQuality(extractionMetrics, log);
        }
        return (rows, extractionMetrics);
    }

    private static IReadOnlyList<PdfTableRow> BuildRowsFromOcrPage(
        int pageNumber,
        OcrPageResult result,
        OcrPreparedPage prepared)
    {
        // Each OCR word is first mapped back onto the unprocessed source page, so the coordinate
        // flip below uses the source height.
        var sourceResult = new OcrPageResult(
            result.Lines.Select(line => new OcrLineResult(line.Words.Select(prepared.MapWordToSource).ToArray())).ToArray());
        return BuildRowsFromOcrPage(pageNumber, sourceResult, prepared.SourceHeight);
    }

    internal static IReadOnlyList<PdfTableRow> BuildRowsFromOcrPage(
        int pageNumber,
        OcrPageResult result,
        int sourceHeight)
    {
        // OCR Y is measured from the top, so it is flipped: with sourceHeight 1000, Y 100 and
        // Height 20, Bottom is 880 and Top is 900. Descending CenterY therefore still means top of
        // page first. Unlike the native path, these words are not pre-sorted.
        var words = result.Lines
            .SelectMany(line => line.Words)
            .Where(word => !string.IsNullOrWhiteSpace(word.Text))
            .Select(word => new WordBox(
                word.Text,
                word.X,
                word.X + word.Width,
                sourceHeight - (word.Y + word.Height),
                sourceHeight - word.Y,
                word.Confidence))
            .ToArray();

        return BuildTableRows(pageNumber, GroupWordRows(words));
    }

    /// <summary>
    /// A word joins the first group whose current mean centre lies within max(3, 0.65 × its
    /// height), for example 6.5 for a word 10 high. The mean is recomputed as words are added, so a
    /// group can drift. The result is ordered top to bottom.
    /// </summary>
    private static IReadOnlyList<List<WordBox>> GroupWordRows(IReadOnlyList<WordBox> words)
    {
        var groups = new List<List<WordBox>>();
        foreach (var word in words)
        {
            var tolerance = Math.Max(3, word.Height * 0.65);
            var target = groups.FirstOrDefault(group =>
                Math.Abs(group.Average(item => item.CenterY) - word.CenterY) <= tolerance);
            if (target is null)
            {
                target = [];
                groups.Add(target);
            }

            target.Add(word);
        }

        return groups
            .OrderByDescending(group => group.Average(word => word.CenterY))
            .Where(group => group.Count > 0)
            .ToArray();
    }

    private static IReadOnlyList<PdfTableRow> BuildTableRows(
        int pageNumber,
        IReadOnlyList<List<WordBox>> rowGroups)
    {
        // Each row keeps its cells, its mean centre and the median word height; rows that end up
        // with no cells are dropped.
        var rawRows = rowGroups
            .Select(group => new RawTableRow(
                SplitCells(group),
                group.Average(word => word.CenterY),
                group.Select(word => word.Height).DefaultIfEmpty(8).Median()))
            .Where(row => row.Cells.Count > 0)
            .ToArray();
        // Anchors are inferred separately for each table, so columns in one table never shift
        // cells in another.
        var tableNumbers = InferTableNumbers(rawRows);
        var regionAnchors = rawRows
            .Select((row, index) => new { Row = row, TableNumber = tableNumbers[index] })
            .GroupBy(entry => entry.TableNumber)
            .ToDictionary(
                group => group.Key,
                group => InferColumnAnchors(group.Select(entry => entry.Row.Cells).ToArray()));

        return rawRows
            .Select((row, index) =>
            {
                var tableNumber = tableNumbers[index];
                var anchors = regionAnchors[tableNumber];
                var values = AlignCells(row.Cells, anchors);
                return new PdfTableRow(
                    pageNumber,
                    tableNumber,
                    GetRowNumberWithinTable(tableNumbers, index),
                    values,
                    CalculateConfidence(values, anchors.Count, row.Cells.Select(cell => cell.Confidence).DefaultIfEmpty(0).Average()));
            })
            .ToArray();
    }

    private static IReadOnlyList<int> InferTableNumbers(IReadOnlyList<RawTableRow> rows)
    {
        if (rows.Count == 0)
        {
            return Array.Empty<int>();
        }

        // The gap threshold is max(24, 2.8 × median row height): a median of 10 gives 28, so
        // centres more than 28 apart start a new table. Numbering starts at 1 and depends on the
        // rows being ordered top to bottom.
        var medianHeight = Math.Max(1, rows.Select(row => row.Height).Median());
        var minimumGap = Math.Max(24, medianHeight * 2.8);
        var numbers = new int[rows.Count];
        var current = 1;
        numbers[0] = current;
        for (var index = 1; index < rows.Count; index++)
        {
            if (rows[index - 1].CenterY - rows[index].CenterY > minimumGap)
            {
                current++;
            }

            numbers[index] = current;
        }

        return numbers;
    }

    /// <summary>
    /// Counts the rows up to and including this index that share its table number, giving a 1-based
    /// row number. Each call rescans from the start.
    /// </summary>
    private static int GetRowNumberWithinTable(IReadOnlyList<int> tableNumbers, int index)
    {
        var tableNumber = tableNumbers[index];
        var rowNumber = 0;
        for (var current = 0; current <= index; current++)
        {
            if (tableNumbers[current] == tableNumber)
            {
                rowNumber++;
            }
        }

        return rowNumber;
    }

    /// <summary>
    /// The result is the product of the share of non-blank cells, a structure factor (0.65 when at
    /// most one column was inferred) and the mean recognition confidence. For example, 3 of 4 cells
    /// filled with recognition 0.9 gives 0.75 × 1.0 × 0.9 = 0.675, rounded to three places.
    /// </summary>
    private static double CalculateConfidence(
        IReadOnlyList<string> cells,
        int inferredColumnCount,
        double recognitionConfidence)
    {
        if (cells.Count == 0)
        {
            return 0;
        }

        var completeness = (double)cells.Count(cell => !string.IsNullOrWhiteSpace(cell)) / cells.Count;
        var structureConfidence = inferredColumnCount <= 1 ? 0.65 : 1.0;
        return Math.Round(
            PlatformCompatibility.Clamp(completeness * structureConfidence * recognitionConfidence, 0.0, 1.0),
            3);
    }

    private static IReadOnlyList<TableCell> SplitCells(List<WordBox> row)
    {
        var words = row.OrderBy(word => word.Left).ToArray();
        if (words.Length == 0)
        {
            return Array.Empty<TableCell>();
        }

        // A new cell starts when a word begins more than max(12, 1.6 × median height) past the
        // cell's right edge; a height of 10 gives 16. Closer words are joined with a space.
        var medianHeight = Math.Max(1, words.Select(word => word.Height).DefaultIfEmpty(8).Median());
        var maximumCellGap = Math.Max(12, medianHeight * 1.6);
        var cells = new List<TableCell>();
        var builder = new StringBuilder(words[0].Text);
        var confidences = new List<double> { words[0].Confidence };
        var cellLeft = words[0].Left;
        var cellRight = words[0].Right;

        for (var index = 1; index < words.Length; index++)
        {
            var word = words[index];
            if (word.Left - cellRight > maximumCellGap)
            {
                cells.Add(new TableCell(builder.ToString(), cellLeft, cellRight, confidences.Average()));
                builder.Clear();
                builder.Append(word.Text);
                confidences.Clear();
                confidences.Add(word.Confidence);
                cellLeft = word.Left;
            }
            else
            {
                builder.Append(' ').Append(word.Text);
                confidences.Add(word.Confidence);
            }

            // Max keeps the furthest right edge seen, so an overlapping wider word earlier in the
            // cell is not undercut.
            cellRight = Math.Max(cellRight, word.Right);
        }

        cells.Add(new TableCell(builder.ToString(), cellLeft, cellRight, confidences.Average()));
        return cells;
    }

    private static IReadOnlyList<double> InferColumnAnchors(IReadOnlyList<IReadOnlyList<TableCell>> rows)
    {
        // Left edges are visited in ascending order. Each one merges into the first anchor within
        // 18 units, moving it to the midpoint, or starts a new anchor. For example, 100, 110, 125
        // gives an anchor at 100, then 105, then a second anchor at 125, since 125 is 20 away from
        // 105.
        var left = rows.SelectMany(row => row).Select(cell => cell.Left).OrderBy(value => value).ToArray();
        if (left.Length == 0)
        {
            return Array.Empty<double>();
        }

        var anchors = new List<double>();
        foreach (var value in left)
        {
            var nearest = anchors.FindIndex(anchor => Math.Abs(anchor - value) <= 18);
            if (nearest < 0)
            {
                anchors.Add(value);
            }
            else
            {
                anchors[nearest] = (anchors[nearest] + value) / 2.0;
            }
        }

        return anchors.OrderBy(value => value).ToArray();
    }

    private static IReadOnlyList<string> AlignCells(
        IReadOnlyList<TableCell> cells,
        IReadOnlyList<double> columnAnchors)
    {
        // With zero or one anchor the cells pass through unchanged, so rows in such a table can
        // differ in length.
        if (columnAnchors.Count <= 1)
        {
            return cells.Select(cell => cell.Text).ToArray();
        }

        // Every row in a multi-anchor table gets exactly one slot per anchor. Cells that snap to
        // the same anchor are joined with a space, and slots that receive nothing stay empty.
        var values = Enumerable.Range(0, columnAnchors.Count).Select(_ => string.Empty).ToArray();
        foreach (var cell in cells)
        {
            var index = NearestAnchorIndex(columnAnchors, cell.Left);
            values[index] = string.IsNullOrWhiteSpace(values[index])
                ? cell.Text
                : values[index] + " " + cell.Text;
        }

        return values;
    }

    /// <summary>
    /// The comparison is strict, so on a tie the lower, leftmost anchor wins.
    /// </summary>
    private static int NearestAnchorIndex(IReadOnlyList<double> anchors, double left)
    {
        var result = 0;
        var bestDistance = double.MaxValue;
        for (var index = 0; index < anchors.Count; index++)
        {
            var distance = Math.Abs(anchors[index] - left);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                result = index;
            }
        }

        return result;
    }

    private sealed record WordBox(
        string Text,
        double Left,
        double Right,
        double Bottom,
        double Top,
        double Confidence)
    {
        /// <summary>
        /// Height is floored at 1, so the row tolerance and the median-based gaps never work from
        /// zero or negative heights.
        /// </summary>
        public double Height => Math.Max(1, Top - Bottom);
        public double CenterY => (Top + Bottom) / 2.0;
    }

    private sealed record TableCell(string Text, double Left, double Right, double Confidence);

    private sealed record RawTableRow(
        IReadOnlyList<TableCell> Cells,
        double CenterY,
        double Height);
}
