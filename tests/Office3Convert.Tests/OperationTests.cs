/*
 * Runs catalog operations end to end on inputs generated in a per-instance temporary folder. Pdf,
 * ScannedPdf, Png and Docx write the inputs, and Request builds the job. RunItem passes the job
 * through BatchConversionRunner to ConversionEngine. Pages, Text and Dark read the output back to
 * show the work was done. Host-bound jobs call the engine directly and are checked only for the
 * message naming the missing host.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Office3Convert.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using static Office3Convert.Core.ConversionOperation;

namespace Office3Convert.Tests;

/// <summary>
/// Each operation the catalog offers, run on input made here through the batch runner and the engine
/// as the CLI's executor calls them (behind the licence check); CliTests runs a free one from the CLI.
/// Operations that need WPF imaging, Office or a certified tool stop where that host is needed.
/// </summary>
public sealed class OperationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("o3c-ops-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>A4 pages reading "Page N hello world" for each number in <paramref name="pages"/>, "-" for a blank page, with a generator's boxes.</summary>
    private string Pdf(string name, string pages = "1,2,-,4", Action<PdfDocument>? extra = null)
    {
        // The font resolver is set up before any XFont is created, so the watermark family name
        // resolves.
        Office3PdfFontResolver.EnsureInitialized();
        using var document = new PdfDocument();
        foreach (var number in pages.Split(','))
        {
            var page = document.AddPage();
            // A "-" adds the page but skips drawing, leaving it without text.
            if (number == "-") continue;
            using var graphics = XGraphics.FromPdfPage(page);
            // Text is drawn 100 points below the top, about 742 points above the bottom of an A4
            // page, inside the 720 to 760 band the redaction and annotation cases use.
            graphics.DrawString($"Page {number} hello world", new XFont("Office3ConvertWatermark", 12), XBrushes.Black, 72, 100);
        }
        // Every generated PDF carries a bookmark on its first page.
        document.Outlines.Add("A", document.Pages[0]);
        // extra runs after the pages exist, so it can refer to them.
        extra?.Invoke(document);
        var path = Path.Combine(_root, name);
        document.Save(path);
        return GeneratorBoxes(path);
    }

    /// <summary>Page boxes as common generators (reportlab) write them: A4 to four decimals (PDFsharp writes three) and no /CropBox.</summary>
    private static string GeneratorBoxes(string path)
    {
        // The file is read from an in-memory copy of its bytes, then saved back over the same
        // path.
        using (var document = PdfReader.Open(new MemoryStream(File.ReadAllBytes(path)), PdfDocumentOpenMode.Modify))
        {
            foreach (var page in document.Pages) page.Elements["/MediaBox"] = new PdfLiteral("[0 0 595.2756 841.8898]");
            document.Save(path);
        }
        return path;
    }

    /// <summary>One page holding only a picture of one printed line of four words in 12-point type, as a scanner gives it.</summary>
    private string ScannedPdf()
    {
        using var bitmap = new SKBitmap(1000, 60);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), 48))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("INVOICE 2024 PAID TODAY", 10, 48, font, paint);
        }
        using var png = new MemoryStream(bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        using var document = new PdfDocument();
        using (var graphics = XGraphics.FromPdfPage(document.AddPage()))
            graphics.DrawImage(XImage.FromStream(png), 72, 72, 250, 15);
        var path = Path.Combine(_root, "scan.pdf");
        document.Save(path);
        return path;
    }

    private static void Png(string path)
    {
        using var bitmap = new SKBitmap(40, 30);
        bitmap.Erase(SKColors.Red);
        File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
    }

    private static void Docx(string path)
    {
        using var word = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        // A minimal document with one paragraph reading Hello.
        word.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Hello")))));
    }

    /// <summary>
    /// Hashes through the product's own fingerprint, the same one used to fill the options'
    /// SourceSha256 fields.
    /// </summary>
    private static string Sha(string path) => ConversionInputFingerprint.Capture(path).Sha256;

    /// <summary>Share of dark pixels in a rectangle (points from the bottom left) of a page rendered at 72 dpi.</summary>
    private static double Dark(string pdf, int page, int left, int bottom, int right, int top)
    {
        // At 72 dpi one pixel is one point.
        using var bitmap = PDFtoImage.Conversion.ToImage(File.ReadAllBytes(pdf), page, options: new() { Dpi = 72 });
        // Bitmap rows count down from the top while PDF points count up, so rows run from Height -
        // top to Height - bottom; a pixel whose red channel is below 128 counts as dark, and the
        // result is the mean over the rectangle.
        return (from x in Enumerable.Range(left, right - left) from y in Enumerable.Range(bitmap.Height - top, top - bottom) select bitmap.GetPixel(x, y).Red < 128 ? 1.0 : 0).Average();
    }

    /// <summary>A request with the given init-only settings, e.g. ("PageRange", "2-3").</summary>
    private ConversionRequest Request(ConversionOperation operation, string[] inputs, params (string Property, object? Value)[] settings)
    {
        // Output goes to a folder named after the operation under the root, and the stubs/tools
        // folder serves every request.
        var request = new ConversionRequest
        {
            Operation = operation, InputFiles = inputs, OutputDirectory = Path.Combine(_root, "out-" + operation), ToolsDirectory = OcrTests.StubTools()
        };
        // Reflection can set init-only properties after construction; a misspelt name fails on the
        // null-forgiving access.
        foreach (var (property, value) in settings) typeof(ConversionRequest).GetProperty(property)!.SetValue(request, value);
        return request;
    }

    /// <summary>Runs a paid job as the CLI's executor does, without its licence demand: batch runner, then engine.</summary>
    private static async Task<BatchConversionItemResult> RunItem(ConversionRequest request)
    {
        Directory.CreateDirectory(request.OutputDirectory);
        var engine = new ConversionEngine();
        // The runner calls the engine once per item through the given delegate.
        var batch = await new BatchConversionRunner().RunAsync(request, (item, progress, token) => engine.ConvertAsync(item, progress, token));
        var result = Assert.Single(batch.Items);
        // A failed item shows its ErrorMessage as the assertion message.
        Assert.True(result.Status == "Succeeded", result.ErrorMessage);
        return result;
    }

    private static async Task<IReadOnlyList<string>> Run(ConversionRequest request) => (await RunItem(request)).OutputFiles;

    /// <summary>"N" for each page showing "Page N", "-" for a page without it; PDFs in a folder are read in name order.</summary>
    private static string Pages(string output) => string.Join(",",
        (Directory.Exists(output) ? Directory.GetFiles(output, "*.pdf").Order().ToArray() : [output]).SelectMany(pdf =>
        {
            // A page reads as the number after its first "Page " match, so a sheet carrying
            // several generated pages reads as the first one.
            using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
            return document.GetPages().Select(page => Regex.Match(page.Text, @"Page (\d+)") is { Success: true } match ? match.Groups[1].Value : "-").ToArray();
        }));

    private static string Text(string output)
    {
        // PDFs return their page text joined by newlines, .docx files their body text, and any
        // other file its raw text.
        if (Path.GetExtension(output) == ".pdf")
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(output);
            return string.Join("\n", pdf.GetPages().Select(page => page.Text));
        }
        if (Path.GetExtension(output) != ".docx") return File.ReadAllText(output);
        using var word = WordprocessingDocument.Open(output, false);
        return word.MainDocumentPart!.Document.Body!.InnerText;
    }

    /// <summary>
    /// Expected pages follow the settings below: merge appends b.pdf's 5 and 6; compose takes b's
    /// page 1 turned 90 degrees, then a's page 4; clean drops the blank page; the contents page put
    /// first reads "-"; N-up reads as one sheet showing 1; compress and raster redaction leave no
    /// text PdfPig can read.
    /// </summary>
    [Theory]
    [InlineData(MergePdf, "1,2,-,4,5,6")]
    [InlineData(ComposePdfPages, "5,4")]
    [InlineData(BurstPdf, "1,2,-,4")]
    [InlineData(ExtractPages, "2,-")]
    [InlineData(DeletePdfPages, "1,-,4")]
    [InlineData(RotatePdfPages, "1,2,-,4")]
    [InlineData(OrganizePdfPages, "4,1")]
    [InlineData(OptimizePdf, "2,4")]
    [InlineData(CleanPdfPages, "1,2,4")]
    [InlineData(NUpPdf, "1")]
    [InlineData(EditPdfPageLabels, "1,2,-,4")]
    [InlineData(CreatePdfTableOfContents, "-,1,2,-,4")]
    [InlineData(AddPdfAnnotations, "1,2,-,4")]
    [InlineData(CompressPdf, "-,-,-,-")]
    [InlineData(RasterRedactPdf, "-,-,-,-")]
    public async Task PdfJobWritesItsPdf(ConversionOperation operation, string pages)
    {
        var input = Pdf("a.pdf");
        var sha = Sha(input);
        (string, object?)[] settings = operation switch
        {
            ComposePdfPages => [("PageRange", "2:1@90,1:4")],
            ExtractPages => [("PageRange", "2-3")],
            DeletePdfPages => [("PageRange", "2")],
            RotatePdfPages => [("PageRange", "1")],
            OrganizePdfPages => [("PageRange", "4@90,1")],
            OptimizePdf => [("PageRange", "2,4")],
            NUpPdf => [("PdfNUpOptions", new PdfNUpOptions { PaperSize = ImagePdfPaperSize.A4 })],
            EditPdfPageLabels => [("PdfPageLabelOptions", new PdfPageLabelOptions { Ranges = [new(1, PdfPageLabelStyle.LowerRoman)] })],
            AddPdfAnnotations => [("PdfAnnotationOptions", new PdfAnnotationOptions
                { SourceSha256 = sha, Confirmed = true, Items = [new() { Kind = PdfAnnotationKind.Note, Text = "check", Left = 72, Bottom = 700, Right = 96, Top = 724 },
                    new() { Kind = PdfAnnotationKind.Highlight, Left = 72, Bottom = 735, Right = 200, Top = 750 }] })],
            RasterRedactPdf => [("PdfRasterRedactionOptions", new PdfRasterRedactionOptions
                { SourceSha256 = sha, Confirmed = true, Regions = [new() { Page = 1, Left = 60, Bottom = 720, Right = 300, Top = 760 }] })],
            _ => []
        };
        // Merge and compose take a second file, b.pdf with pages 5 and 6.
        var request = Request(operation, operation is MergePdf or ComposePdfPages ? [input, Pdf("b.pdf", "5,6")] : [input], settings);
        // Every operation yields one output path; for BurstPdf it is a folder.
        var output = Assert.Single(await Run(request));
        Assert.Equal(pages, Pages(output));
        // A burst writes one file per page.
        if (Directory.Exists(output)) { Assert.Equal(4, Directory.GetFiles(output, "*.pdf").Length); return; }
        using var document = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // RotatePdfPages turns only page 1; compose and organize carry the @90 of their first
        // entry; the LowerRoman range from page 1 labels page 4 iv; the annotations come back as
        // Text then Highlight, in the order given.
        Assert.True(operation switch
        {
            RotatePdfPages => (document.Pages[0].Rotate, document.Pages[1].Rotate) == (90, 0),
            ComposePdfPages or OrganizePdfPages => document.Pages[0].Rotate == 90,
            EditPdfPageLabels => PdfPageLabelProcessor.Read(output).Pages[3].LogicalLabel == "iv",
            AddPdfAnnotations => PdfInspector.Inspect(output, options: new() { Mode = PdfInspectionMode.Annotations }).Annotations!.Items.Select(item => item.Type).SequenceEqual(["Text", "Highlight"]),
            // The region is painted over on page 1; page 2's text there is kept.
            RasterRedactPdf => Dark(output, 0, 60, 720, 300, 760) > 0.99 && Dark(output, 1, 60, 720, 300, 760) is > 0 and < 0.5,
            _ => true
        }, operation + " did not do its work");
    }

    [Fact]
    public async Task EncryptedCopyOpensOnlyWithItsPasswordAndDecryptsBack()
    {
        // Without the password the encrypted copy cannot be opened.
        var encrypted = Assert.Single(await Run(Request(EncryptPdf, [Pdf("a.pdf")], ("UserPassword", "s3cret"))));
        Assert.ThrowsAny<Exception>(() => PdfReader.Open(encrypted, PdfDocumentOpenMode.Import));
        var decrypted = Assert.Single(await Run(Request(DecryptPdf, [encrypted], ("InputPassword", "s3cret"))));
        // Decryption restores the same page text in order.
        Assert.Equal("1,2,-,4", Pages(decrypted));
    }

    [Fact]
    public async Task FormIsFilledThenFlattenedIntoPageText()
    {
        // A text field named customer is built by hand: a widget annotation on page 1 at 72,600 to
        // 272,620, listed in the page's /Annots and in the catalog's /AcroForm /Fields.
        var form = Pdf("form.pdf", "1", document =>
        {
            var field = new PdfDictionary(document);
            field.Elements["/Type"] = new PdfName("/Annot");
            field.Elements["/Subtype"] = new PdfName("/Widget");
            field.Elements["/FT"] = new PdfName("/Tx");
            field.Elements["/T"] = new PdfString("customer");
            field.Elements["/Rect"] = new PdfArray(document, new PdfReal(72), new PdfReal(600), new PdfReal(272), new PdfReal(620));
            // Adding the field as an indirect object gives it the Reference both arrays point to.
            document.Internals.AddObject(field);
            document.Pages[0].Elements["/Annots"] = new PdfArray(document, field.Reference!);
            var acroForm = new PdfDictionary(document);
            acroForm.Elements["/Fields"] = new PdfArray(document, field.Reference!);
            document.Internals.AddObject(acroForm);
            document.Internals.Catalog.Elements["/AcroForm"] = acroForm.Reference;
        });
        // The filled form is kept with the generator's boxes, as a viewer that fills it would save it.
        var filled = GeneratorBoxes(Assert.Single(await Run(Request(FillPdfForm, [form], ("PdfFormFillOptions", new PdfFormFillOptions
            { SourceSha256 = Sha(form), Confirmed = true, Fields = [new() { Name = "customer", Text = "Ada Lovelace" }] })))));
        Assert.Equal(["Ada Lovelace"], PdfInspector.Inspect(filled, options: new() { Mode = PdfInspectionMode.Forms }).Forms!.Fields.Single().Values);

        // The flatten job's SourceSha256 is taken from the filled file after its boxes were
        // rewritten, so it matches the bytes the job receives.
        var flat = Assert.Single(await Run(Request(FlattenPdfForms, [filled], ("PdfFormFlattenOptions", new PdfFormFlattenOptions { SourceSha256 = Sha(filled), Confirmed = true }))));
        Assert.Empty(PdfInspector.Inspect(flat, options: new() { Mode = PdfInspectionMode.Forms }).Forms!.Fields);
        // After flattening no fields remain, and the filled value is part of the page text.
        Assert.Contains("Ada Lovelace", Text(flat));
    }

    [Fact]
    public async Task SelectedAttachmentIsExportedWithItsBytes()
    {
        var input = Pdf("attached.pdf", "1", document => document.AddEmbeddedFile("notes.txt", new MemoryStream("hello"u8.ToArray())));
        // Index 1 selects the single embedded file, written as attachment_0001 with its .txt
        // extension kept.
        var folder = Assert.Single(await Run(Request(ExtractPdfAttachments, [input], ("PdfAttachmentOptions", new PdfAttachmentOptions { SourceSha256 = Sha(input), Indices = [1] }))));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "attachment_0001.txt")));
    }

    [Fact]
    public async Task ComparisonReportsTheChangedPageAndWhyPixelsWereNotCompared()
    {
        // old has pages 1 and 2, new has 1 and 3, so only the second page's text differs.
        var folder = Assert.Single(await Run(Request(ComparePdf, [Pdf("old.pdf", "1,2"), Pdf("new.pdf", "1,3")])));
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "comparison.json")));
        var pages = report.RootElement.GetProperty("pages").EnumerateArray().ToArray();
        Assert.Equal([false, true], pages.Select(page => page.GetProperty("textChanged").GetBoolean()));
        // Pixels are read through WPF imaging; without it the report says so instead of giving a verdict.
        if (!OperatingSystem.IsWindows()) Assert.Contains("FileNotFoundException", pages[0].GetProperty("visualIssue").GetString());
    }

    [Theory]
    [InlineData(PdfToText, false, "Page 2 hello world")]
    [InlineData(PdfToText, true, "INVOICE")]
    [InlineData(PdfOcrText, true, "INVOICE")]
    [InlineData(PdfOcrSearchablePdf, true, "INVOICE")]
    [InlineData(PdfOcrDocx, true, "INVOICE")]
    public async Task TextComesFromThePageOrItsPrintedWords(ConversionOperation operation, bool scanned, string expected)
    {
        // The scanned input is drawn with DejaVu Sans, so the test stops early with the setup hint
        // if the font is absent.
        Assert.True(File.Exists("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), "run sh stubs/setup.sh (tesseract, tessdata, DejaVu fonts)");
        // A text PDF gives its own text through PdfToText; a scan gives words only through OCR,
        // even for PdfToText.
        var item = await RunItem(Request(operation, [scanned ? ScannedPdf() : Pdf("a.pdf")], ("OcrLanguage", "en-US")));
        Assert.Contains(expected, Text(Assert.Single(item.OutputFiles)));
        // The one printed line has few dark pixels but words, so unlike the empty page 3 of a.pdf it is no blank candidate: the confidence bar applies.
        Assert.Equal([!scanned], item.OcrQualityMetrics.SelectMany(metrics => metrics.Pages).Where(page => page.OcrPerformed).Select(page => page.BlankCandidate));
    }

    /// <summary>Jobs whose work needs a host this machine lacks; run behind the licence check and the worker hop.</summary>
    [Theory]
    [InlineData(ImagesToPdf, "png", "Image engine (WIC)")]
    [InlineData(ImagesStitchPng, "png", "PresentationCore")]
    [InlineData(PdfToPng, "pdf", "PresentationCore")]
    [InlineData(PdfToTiff, "pdf", "PresentationCore")]
    [InlineData(ExtractPdfImages, "scan", "PresentationCore")]
    [InlineData(DocToPng, "docx", "Word.Application COM automation is not registered")]
    [InlineData(PdfToLegacyDoc, "pdf", "office.exe was not found")]
    public async Task HostBoundJobStopsWhereItsHostIsNeeded(ConversionOperation operation, string kind, string reason)
    {
        // Each kind writes a matching input: a generated PDF, the scanned PDF, a red PNG or a
        // one-paragraph DOCX.
        var input = Path.Combine(_root, "input." + kind);
        if (kind == "pdf") input = Pdf("input.pdf");
        if (kind == "scan") input = ScannedPdf();
        if (kind == "png") Png(input);
        if (kind == "docx") Docx(input);
        // Operations that combine inputs get the same file twice.
        var request = Request(operation, OperationCatalog.Get(operation).CombinesInputs ? [input, input] : [input]);
        Directory.CreateDirectory(request.OutputDirectory);
        // The engine is called directly, and any exception type passes as long as its message
        // names the missing host.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => new ConversionEngine().ConvertAsync(new ConversionJob(request)));
        Assert.Contains(reason, error.Message);
    }
}
