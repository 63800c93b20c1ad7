/*
 * Checks each export-option policy: Validate accepts well-formed options for its own operations
 * and throws ArgumentException on malformed ranges, undefined enum values, or options handed to
 * another operation. PowerPoint slide selection and the Office version gate are called directly.
 */
using Office3Convert.Core;

namespace Office3Convert.Tests;

/// <summary>The Word, PowerPoint and Excel export-option policies.</summary>
public class OfficeOptionTests
{
    /// <summary>
    /// Builds a request carrying only the option objects under test; any option not passed stays
    /// null.
    /// </summary>
    private static ConversionRequest Request(ConversionOperation operation, WordPdfExportOptions? word = null,
        PowerPointPdfExportOptions? powerPoint = null, ExcelPdfExportOptions? excel = null) => new()
    {
        Operation = operation, InputFiles = ["a"], OutputDirectory = ".", ToolsDirectory = ".",
        WordPdfOptions = word, PowerPointPdfOptions = powerPoint, ExcelPdfOptions = excel
    };

    [Fact]
    public void WordPagesKeepWrittenOrderAndApplyOnlyToWordPdf()
    {
        // A page list may run backwards (5-2), use end and contain spaces after commas; the markup
        // revision view is accepted.
        WordPdfExportPolicy.Validate(Request(ConversionOperation.WordToPdf, new WordPdfExportOptions { Pages = "5-2, end,7", RevisionView = WordRevisionView.Markup }));
        // Refused: empty or blank text, page 0, an upper bound of 100000, a semicolon separator,
        // an open range and the word last.
        foreach (var pages in new[] { "", " ", "0", "1-100000", "1;2", "2-", "last" })
            Assert.Throws<ArgumentException>(() => WordPdfExportPolicy.Validate(Request(ConversionOperation.WordToPdf, new WordPdfExportOptions { Pages = pages })));
        // 3 is not a defined revision view.
        Assert.Throws<ArgumentException>(() => WordPdfExportPolicy.Validate(Request(ConversionOperation.WordToPdf, new WordPdfExportOptions { RevisionView = (WordRevisionView)3 })));
        // Word options on an Excel operation are refused even when empty.
        Assert.Throws<ArgumentException>(() => WordPdfExportPolicy.Validate(Request(ConversionOperation.ExcelToPdf, new WordPdfExportOptions())));
    }

    [Fact]
    public void HandoutLayoutsAreForSlidesAndNotesKeepTheDefaults()
    {
        // A six-per-page handout with vertical order is valid for PDF export.
        PowerPointPdfExportPolicy.Validate(Request(ConversionOperation.PowerPointToPdf, powerPoint: new() { Layout = PowerPointPdfLayout.Handout6, HandoutOrder = PowerPointHandoutOrder.Vertical }));
        // Notes-to-text takes a slide range but neither a handout layout nor an order.
        PowerPointPdfExportPolicy.Validate(Request(ConversionOperation.PowerPointNotesToText, powerPoint: new() { Slides = "2-end" }));
        Assert.Throws<ArgumentException>(() => PowerPointPdfExportPolicy.Validate(Request(ConversionOperation.PowerPointNotesToText, powerPoint: new() { Layout = PowerPointPdfLayout.Handout2 })));
        Assert.Throws<ArgumentException>(() => PowerPointPdfExportPolicy.Validate(Request(ConversionOperation.PowerPointNotesToText, powerPoint: new() { HandoutOrder = PowerPointHandoutOrder.Vertical })));
        Assert.Throws<ArgumentException>(() => PowerPointPdfExportPolicy.Validate(Request(ConversionOperation.PowerPointToPdf, powerPoint: new() { Layout = (PowerPointPdfLayout)99 })));
        Assert.Throws<ArgumentException>(() => PowerPointPdfExportPolicy.Validate(Request(ConversionOperation.WordToPdf, powerPoint: new())));
    }

    [Fact]
    public void SlideSelectionDropsHiddenSlidesUnlessIncludedAndRefusesRepeats()
    {
        // Select returns zero-based slide indices, and hidden holds zero-based indices too.
        IReadOnlyList<int> Select(PowerPointPdfExportOptions options, int count, params int[] hidden) =>
            PowerPointPdfExportPolicy.Select(options, count, hidden);
        // With 3 slides and index 1 hidden, 3-1 walks 2, 1, 0 and drops the hidden 1, giving [2,
        // 0].
        Assert.Equal([2, 0], Select(new() { Slides = "3-1" }, 3, 1));
        // end-1 with hidden slides included keeps all three, reversed.
        Assert.Equal([2, 1, 0], Select(new() { Slides = "end-1", IncludeHiddenSlides = true }, 3, 1));
        // No range means every slide in order, less the hidden one.
        Assert.Equal([0, 2], Select(new(), 3, 1));
        Assert.Throws<ArgumentException>(() => Select(new() { Slides = "1,1" }, 3));
        // Naming the hidden slide directly without IncludeHiddenSlides is refused rather than
        // silently dropped.
        Assert.Throws<ArgumentException>(() => Select(new() { Slides = "2" }, 3, 1));
    }

    [Fact]
    public void ExcelSheetNamesPrintAreaAndOrientationAreChecked()
    {
        // Sheet names may contain spaces, and a print area may use absolute references and list
        // several areas after commas.
        ExcelPdfExportPolicy.Validate(Request(ConversionOperation.ExcelToPdf, excel: new()
        {
            Worksheets = ["Data", "Summary 2024"], PrintArea = "$A$1:D8, F2", Orientation = ExcelPrintOrientation.Landscape, FitToOnePageWide = true
        }));
        // XlsToPng takes Excel options too, here with Preserve orientation.
        ExcelPdfExportPolicy.Validate(Request(ConversionOperation.XlsToPng, excel: new() { Orientation = ExcelPrintOrientation.Preserve }));
        // Refused: names equal apart from case, a slash in a name, a 32-character name (Excel
        // allows 31), a reversed area, column XFE past the last column XFD, row 1048577 past the
        // last row 1048576, an empty area and an undefined orientation.
        foreach (var bad in new ExcelPdfExportOptions[]
                 {
                     new() { Worksheets = ["Data", "DATA"] }, new() { Worksheets = ["a/b"] }, new() { Worksheets = [new string('x', 32)] },
                     new() { PrintArea = "D8:A1" }, new() { PrintArea = "A1:XFE1" }, new() { PrintArea = "A1:A1048577" }, new() { PrintArea = "" },
                     new() { Orientation = (ExcelPrintOrientation)3 },
                 })
            Assert.Throws<ArgumentException>(() => ExcelPdfExportPolicy.Validate(Request(ConversionOperation.ExcelToPdf, excel: bad)));
        Assert.Throws<ArgumentException>(() => ExcelPdfExportPolicy.Validate(Request(ConversionOperation.WordToPdf, excel: new())));
    }

    [Theory]
    [InlineData("14.0", true)]
    [InlineData("12.0", false)]
    [InlineData("", false)]
    public void PdfSelectionNeedsOffice2010OrLater(string version, bool supported)
    {
        // 14.0 passes; 12.0 and empty text throw NotSupportedException.
        void Check() => WordPdfExportPolicy.RequireSupportedVersion(version, "Word");
        if (supported) Check();
        else Assert.Throws<NotSupportedException>(Check);
    }
}
