/*
 * Tests for whole-document PDF operations: splitting, N-up, cropping (margins, spread split,
 * poster), watermarks and page numbers, metadata and bookmark edits, and conversion to DOCX, XLSX
 * and CSV tables. Pdf builds A4 fixtures with one text line per page, plus an optional
 * three-by-three table and a fixed bookmark tree. Each page's /MediaBox is overwritten to mimic
 * other generators. Some tests call a processor directly; Run goes through ConversionEngine and
 * fails the test with the job's log lines if the job does not succeed. PdfPig and PdfReader read
 * the results back independently of the writers.
 */
using DocumentFormat.OpenXml.Packaging;
using Office3Convert.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Tests;

public sealed class PdfOperationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, so outputs never collide between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("o3c-pdf-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// A4 pages with one text line each; bookmarks "A" (page 1), "B" (page 3) and its child "B1" (page 4).
    /// Boxes as common generators (reportlab) write them: four decimals and no /CropBox.
    /// </summary>
    private string Pdf(string name, int pages, bool bookmarks = false, bool table = false)
    {
        Office3PdfFontResolver.EnsureInitialized();
        var path = Path.Combine(_root, name);
        using var document = new PdfDocument();
        // This font family name only resolves through the resolver set up on the previous line.
        var font = new XFont("Office3ConvertWatermark", 12);
        for (var index = 0; index < pages; index++)
        {
            var page = document.AddPage();
            using (var graphics = XGraphics.FromPdfPage(page))
            {
                // Each page's line carries its 1-based number, which lets the text checks tell
                // pages apart.
                graphics.DrawString($"Page {index + 1} hello world", font, XBrushes.Black, new XPoint(72, 100));
                string[][] cells = [["Name", "Qty", "Price"], ["Item1", "10", "1.50"], ["Item2", "20", "3.00"]];
                // The table flag is part of the loop condition, so cells are drawn only when a
                // table is asked for. Columns sit at x 72, 242 and 412, and rows at y 200, 220 and
                // 240.
                for (var row = 0; table && row < cells.Length; row++)
                    for (var column = 0; column < 3; column++)
                        graphics.DrawString(cells[row][column], font, XBrushes.Black, new XPoint(72 + column * 170, 200 + row * 20));
            }
            // The box PdfSharp wrote is replaced with a four-decimal literal, and no /CropBox is
            // added, so size handling is tested against that form.
            page.Elements["/MediaBox"] = new PdfLiteral("[0 0 595.2756 841.8898]");
        }
        if (bookmarks)
        {
            document.Outlines.Add("A", document.Pages[0]);
            // "B" points at page 3 (index 2), and its child "B1" at page 4 (index 3).
            document.Outlines.Add("B", document.Pages[2]).Outlines.Add("B1", document.Pages[3]);
        }
        document.Save(path);
        return path;
    }

    private static string Text(string pdf, int page)
    {
        // PdfPig reads the output with 1-based page numbers, separately from the PdfSharp writer.
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        return document.GetPage(page).Text;
    }

    private static int Pages(string pdf)
    {
        // Import mode is enough to count pages.
        using var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        return document.PageCount;
    }

    /// <summary>Runs a paid job directly through the engine, behind the product's licence check.</summary>
    private async Task<IReadOnlyList<string>> Run(ConversionOperation operation, string input, string? text = null, string? pages = null,
        PdfWatermarkOptions? watermark = null, DocxLayoutMode layout = DocxLayoutMode.Visual)
    {
        // The output folder name includes the layout, so the two DOCX runs in one test write to
        // separate folders.
        var result = await new ConversionEngine().ConvertAsync(new ConversionRequest
        {
            Operation = operation, InputFiles = [input], OutputDirectory = Path.Combine(_root, operation + "-" + layout), ToolsDirectory = _root,
            WatermarkText = text, PageRange = pages, PdfWatermarkOptions = watermark, DocxLayoutMode = layout
        });
        // If the job fails, its log lines become the assertion message.
        Assert.True(result.Succeeded, string.Join("\n", result.LogLines));
        return result.OutputFiles;
    }

    [Fact]
    public void SplitsEveryNPagesAndAtTopLevelBookmarks()
    {
        var input = Pdf("six.pdf", 6, bookmarks: true);
        // Six pages split four per part give parts of 4 and 2 pages.
        var everyFour = PdfSplitProcessor.Split(input, Path.Combine(_root, "n"), null, new PdfSplitOptions { Mode = PdfSplitMode.PerPage, PagesPerPart = 4 }, _ => { }, default);
        Assert.Equal([4, 2], everyFour.Select(Pages));
        // Top-level bookmarks start parts at pages 1 and 3; the child bookmark on page 4 does not.
        var byBookmarks = PdfSplitProcessor.Split(input, Path.Combine(_root, "b"), null, new PdfSplitOptions { Mode = PdfSplitMode.Bookmark }, _ => { }, default);
        // Parts start at pages 1 and 3, so they hold pages 1–2 and 3–6: 2 and 4 pages.
        Assert.Equal([2, 4], byBookmarks.Select(Pages));
        Assert.Throws<ArgumentException>(() => PdfSplitPolicy.Validate(new PdfSplitOptions { PagesPerPart = 0 }));
        Assert.Throws<ArgumentException>(() => PdfSplitPolicy.Validate(new PdfSplitOptions { Mode = PdfSplitMode.Size, TargetBytes = 10 }));
    }

    [Fact]
    public void NUpPutsFourPagesOnEachSheetAndMovesBookmarksWithThem()
    {
        var input = Pdf("six.pdf", 6, bookmarks: true);
        var output = Path.Combine(_root, "nup.pdf");
        var options = new PdfNUpOptions { Columns = 2, Rows = 2, PaperSize = ImagePdfPaperSize.A4, Orientation = ImagePdfOrientation.Portrait };
        // Six pages on a 2 by 2 grid fill one sheet with four pages and a second sheet with two.
        PdfNUpBuilder.Write(new ConversionRequest { Operation = ConversionOperation.NUpPdf, InputFiles = [input], OutputDirectory = _root, ToolsDirectory = _root, PdfNUpOptions = options }, output, _ => { }, default);
        Assert.Equal(2, Pages(output));
        // The bookmarks on pages 1, 3 and 4 all land on the first sheet, so all three now target
        // page 1.
        Assert.Equal([1, 1, 1], PdfBookmarkProcessor.Inspect(output, null, default).Targets.Select(target => target.PhysicalPage));
        // A grid that leaves no room for a page is refused, as is a booklet that is not two columns.
        Assert.Throws<ArgumentException>(() => PdfNUpPolicy.Layout(new PdfNUpOptions { Columns = 8, Rows = 8, PaperSize = ImagePdfPaperSize.A4, MarginMillimeters = 50 }));
        Assert.Throws<ArgumentException>(() => PdfNUpPolicy.Layout(new PdfNUpOptions { Columns = 2, Rows = 2, PaperSize = ImagePdfPaperSize.A4, Booklet = new PdfBookletOptions() }));
    }

    [Fact]
    public void CropMarginsSpreadSplitAndPosterShapeTheVisiblePages()
    {
        var input = Pdf("two.pdf", 2);
        var output = Path.Combine(_root, "crop.pdf");
        // The range "2" crops only page 2. Its width goes from 595.28 to 595.28 − 72 = 523.28 and
        // its height from 841.89 to 841.89 − 144 = 697.89, rounding to 523 and 698. Page 1 keeps
        // its 595-point width.
        PdfCropProcessor.Write(input, output, new PdfCropOptions { LeftPoints = 36, TopPoints = 72, RightPoints = 36, BottomPoints = 72 }, "2", null, _ => { }, default);
        var sizes = PdfCropProcessor.PageSizes(output);
        Assert.Equal(595, sizes[0].WidthPoints, 0);
        Assert.Equal((523, 698), (Math.Round(sizes[1].WidthPoints), Math.Round(sizes[1].HeightPoints)));
        // A spread split halves both pages; a 2x2 poster of page 1 gives four sheets.
        var sha = ConversionInputFingerprint.Capture(input).Sha256;
        PdfCropProcessor.Write(input, output = Path.Combine(_root, "spread.pdf"), new PdfCropOptions { SpreadSplit = new() { SourceSha256 = sha, Confirmed = true } }, null, null, _ => { }, default);
        // Each 595.28-point page is halved to about 297.6 points, giving four pages that round to
        // 298.
        Assert.Equal([298d, 298, 298, 298], PdfCropProcessor.PageSizes(output).Select(size => Math.Round(size.WidthPoints)));
        // Only page 1 is made into a poster; a 2 by 2 poster gives four sheets.
        PdfCropProcessor.Write(input, output = Path.Combine(_root, "poster.pdf"), new PdfCropOptions { Poster = new() { SourceSha256 = sha, Confirmed = true, PaperSize = ImagePdfPaperSize.A4 } }, "1", null, _ => { }, default);
        Assert.Equal(4, Pages(output));
        // Options that ask for no change are refused.
        Assert.Throws<ArgumentException>(() => PdfCropPolicy.Validate(new PdfCropOptions()));
    }

    [Fact]
    public async Task WatermarkAndPageNumbersAreDrawnOnTheSelectedPages()
    {
        var input = Pdf("three.pdf", 3);
        // With no page range, the watermark text is found on all three pages.
        var marked = (await Run(ConversionOperation.WatermarkPdf, input, "CONFIDENTIAL", watermark: new PdfWatermarkOptions())).Single();
        Assert.All(Enumerable.Range(1, 3), page => Assert.Contains("CONFIDENTIAL", Text(marked, page)));
        // Numbers count the selected pages only, with the watermark text as prefix.
        var numbered = (await Run(ConversionOperation.NumberPdfPages, input, "P", "2-3", PdfWatermarkPolicy.NumberingDefaults())).Single();
        // Page 1 is outside the range "2-3", so it has no "of total" number.
        Assert.DoesNotContain("/ 2", Text(numbered, 1));
        // The first selected page is numbered 1 out of 2 selected pages, with "P" as the prefix.
        Assert.Contains("P1 / 2", Text(numbered, 2));
        Assert.Contains("P2 / 2", Text(numbered, 3));
        // An opacity of 2 is out of range and is refused.
        Assert.Throws<ArgumentException>(() => PdfWatermarkPolicy.Validate(new PdfWatermarkOptions { Opacity = 2 }));
        // A colour name like "red" is refused by validation.
        Assert.Throws<ArgumentException>(() => PdfWatermarkPolicy.Validate(new PdfWatermarkOptions { Color = "red" }));
    }

    [Fact]
    public void MetadataEditKeepsUnsetFieldsAndClearsEmptyOnes()
    {
        var input = Path.Combine(_root, "meta.pdf");
        using (var document = new PdfDocument())
        {
            document.AddPage();
            document.Info.Author = "Ann";
            document.Info.Subject = "Old subject";
            document.Save(input);
        }
        var output = Path.Combine(_root, "edited.pdf");
        // Title is set, Author is given as empty so it is cleared, and Subject is left unset so
        // its old value stays.
        PdfMetadataProcessor.Write(input, output, new PdfMetadataOptions { Title = "New title", Author = "" }, null, _ => { }, default);
        using (var edited = PdfReader.Open(output, PdfDocumentOpenMode.Import))
            Assert.Equal(("New title", "", "Old subject"), (edited.Info.Title, edited.Info.Author, edited.Info.Subject));
        // Options with no fields set are refused as having nothing to change.
        Assert.Throws<ArgumentException>(() => PdfMetadataProcessor.Validate(new PdfMetadataOptions()));
        Assert.Throws<IOException>(() => PdfMetadataProcessor.Write(input, output, new PdfMetadataOptions { Title = "x", ExpectedSourceSha256 = new string('0', 64) }, null, _ => { }, default));
    }

    [Fact]
    public void BookmarksAreReadAppliedAndCleared()
    {
        var input = Pdf("six.pdf", 6, bookmarks: true);
        var source = PdfBookmarkProcessor.Inspect(input, null, default);
        // Depth 0 marks a top-level entry and 1 a child; the ?? 0 only keeps the tuple
        // non-nullable.
        Assert.Equal([("A", 0, 1), ("B", 0, 3), ("B1", 1, 4)], source.Targets.Select(target => (target.Title, target.Depth, target.PhysicalPage ?? 0)));
        // "Inside" takes 1 as its third argument, the same form the validation below refuses when
        // it has no parent entry before it, making it a child of "Start".
        var plan = new PdfBookmarkOptions { Entries = [new("Start", 1), new("Inside", 2, 1), new("End", 6)] };
        var output = Path.Combine(_root, "bookmarks.pdf");
        PdfBookmarkProcessor.Write(input, output, plan, null, _ => { }, default);
        // Reading back the written file and turning it into a plan reproduces the exact entries
        // that were written.
        Assert.Equal(plan.Entries, PdfBookmarkProcessor.Inspect(output, null, default).ToEditablePlan().Entries);
        // An explicit empty plan removes every bookmark.
        PdfBookmarkProcessor.Write(input, output, new PdfBookmarkOptions(), null, _ => { }, default);
        Assert.Empty(PdfBookmarkProcessor.Inspect(output, null, default).Targets);
        // A child without a parent, and a page past the end, are refused.
        Assert.Throws<ArgumentException>(() => PdfBookmarkPolicy.Validate(new PdfBookmarkOptions { Entries = [new("x", 1, 1)] }));
        // Page 7 is refused when the document has only 6 pages.
        Assert.Throws<ArgumentException>(() => PdfBookmarkPolicy.Validate(new PdfBookmarkOptions { Entries = [new("x", 7)] }, 6));
    }

    [Fact]
    public async Task PdfToDocxAndXlsxGiveReadableText()
    {
        var input = Pdf("table.pdf", 1, table: true);
        // Both DOCX layout modes must keep the heading line and the table text readable.
        foreach (var layout in new[] { DocxLayoutMode.Visual, DocxLayoutMode.Compatibility })
        {
            var docx = (await Run(ConversionOperation.PdfToDocx, input, layout: layout)).Single();
            using var word = WordprocessingDocument.Open(docx, false);
            // The body's InnerText joins all run text, so the checks do not depend on how
            // paragraphs or tables are split up.
            var text = word.MainDocumentPart!.Document.Body!.InnerText;
            Assert.Contains("Page 1 hello world", text);
            Assert.Contains("Item2", text);
        }
        // The test only requires that some worksheet contains the table text; it does not name
        // which sheet.
        var xlsx = (await Run(ConversionOperation.PdfToXlsx, input)).Single();
        using var workbook = SpreadsheetDocument.Open(xlsx, false);
        Assert.Contains(workbook.WorkbookPart!.WorksheetParts, sheet => sheet.Worksheet.InnerText.Contains("Item2"));
    }

    [Fact]
    public async Task TablesAreExtractedToCsvRows()
    {
        var input = Pdf("table.pdf", 1, table: true);
        // The job writes other files as well; exactly one of them must be a CSV.
        var csv = (await Run(ConversionOperation.ExtractPdfTables, input)).Single(path => path.EndsWith(".csv", StringComparison.Ordinal));
        var lines = File.ReadAllLines(csv);
        // Page, Table, Row and Confidence come before the three detected columns.
        Assert.Equal("Page,Table,Row,Confidence,Column 1,Column 2,Column 3", lines[0]);
        // The Item2 row ends with its Qty and Price cells, and the price keeps its trailing zero
        // as "3.00".
        Assert.Contains(lines, line => line.EndsWith(",Item2,20,3.00", StringComparison.Ordinal));
    }
}
