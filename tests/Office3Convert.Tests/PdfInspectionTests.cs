/*
 * Tests for the inspector's modes (metadata, bookmarks, attachments, forms, links, search,
 * dimensions) and for multi-file search, delivery manifests, CSV-to-form previews, manual table
 * reviews and number-separator rules. xUnit builds a new instance for each test, so every test
 * gets its own temporary root and the matching Dispose removes it. The Pdf helper draws text with
 * PdfSharp and then runs an optional callback that adds outlines, attachments, links or a form
 * field before the file is saved. The test then reads those same parts back through the product's
 * Core API.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Office3Convert.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Office3Convert.Tests;

public sealed class PdfInspectionTests : IDisposable
{
    /// <summary>
    /// The prefix only labels the folder; the runtime adds a random suffix, so tests running in
    /// parallel never share fixture files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("o3c-inspect-").FullName;

    /// <summary>
    /// The recursive delete also removes report, delivery and output subfolders that tests create
    /// under the root.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Writes a one-page A4 PDF with each (text, x, y) drawn at top-left coordinates in points.</summary>
    private string Pdf(string name, Action<PdfDocument, PdfPage>? extra, params (string Text, double X, double Y)[] texts)
    {
        // This runs before the first XFont is built below, so the drawing step can find a font.
        Office3PdfFontResolver.EnsureInitialized();
        var document = new PdfDocument();
        var page = document.AddPage();
        // The graphics object is disposed before the callback runs and before Save, so the drawn
        // text is already part of the page's content when the callback edits the document.
        using (var graphics = XGraphics.FromPdfPage(page))
            foreach (var (text, x, y) in texts) graphics.DrawString(text, new XFont("Arial", 12), XBrushes.Black, x, y);
        extra?.Invoke(document, page);
        var path = Path.Combine(_root, name);
        document.Save(path);
        return path;
    }

    /// <summary>A single-line text field (field and widget in one dictionary) named "customer".</summary>
    private static void AddTextField(PdfDocument document, PdfPage page)
    {
        // One dictionary serves as both the field and its widget annotation. Its /Rect is in PDF
        // points from the bottom-left, so it spans x 72 to 272 and y 600 to 620, a 200 by 20 box.
        var field = new PdfDictionary(document);
        field.Elements["/Type"] = new PdfName("/Annot");
        field.Elements["/Subtype"] = new PdfName("/Widget");
        field.Elements["/FT"] = new PdfName("/Tx");
        field.Elements["/T"] = new PdfString("customer");
        field.Elements["/Rect"] = new PdfArray(document, new PdfReal(72), new PdfReal(600), new PdfReal(272), new PdfReal(620));
        // Registering the dictionary as an indirect object gives it a Reference, which the
        // null-forgiving uses below depend on.
        document.Internals.AddObject(field);
        // If the page already has an /Annots array, the field is appended to it, so an annotation
        // added earlier, such as the web link in the first test, is kept.
        if (page.Elements.GetArray("/Annots") is { } annotations) annotations.Elements.Add(field.Reference!);
        else page.Elements["/Annots"] = new PdfArray(document, field.Reference!);
        var form = new PdfDictionary(document);
        form.Elements["/Fields"] = new PdfArray(document, field.Reference!);
        document.Internals.AddObject(form);
        // The catalog's /AcroForm lists the widget under /Fields, which lets a form reader find it
        // as a field and not just as a page annotation.
        document.Internals.Catalog.Elements["/AcroForm"] = form.Reference;
    }

    /// <summary>
    /// The query and case flag only matter in Search mode; the other modes pass them through
    /// unused.
    /// </summary>
    private static PdfInspectionResult Inspect(string path, PdfInspectionMode mode, string? query = null, bool matchCase = false) =>
        PdfInspector.Inspect(path, options: new PdfInspectionOptions { Mode = mode, SearchQuery = query, SearchMatchCase = matchCase });

    [Fact]
    public void EachInspectionModeReadsItsOwnPart()
    {
        // A single file carries a title, an outline, an attachment, a link and a field, so each
        // mode can be checked against the same input.
        var path = Pdf("modes.pdf", (document, page) =>
        {
            document.Info.Title = "Quarterly";
            document.Outlines.Add("Chapter 1", page);
            document.AddEmbeddedFile("notes.txt", new MemoryStream("hello"u8.ToArray()));
            // The link rectangle is 100 by 20 points at x 72, y 700.
            page.AddWebLink(new PdfRectangle(new XRect(72, 700, 100, 20)), "https://example.com/");
            AddTextField(document, page);
        }, ("Invoice 42", 72, 100));

        var metadata = Inspect(path, PdfInspectionMode.Metadata);
        // Metadata mode still reports the page count but leaves the per-page list empty.
        Assert.Equal(("Quarterly", 1), (metadata.Metadata!["Title"], metadata.PageCount));
        Assert.Empty(metadata.Pages);
        // PhysicalPage is 1-based: the outline points at the only page, so the value is 1.
        var bookmark = Assert.Single(Inspect(path, PdfInspectionMode.Bookmarks).Bookmarks!.Targets);
        Assert.Equal(("Chapter 1", (int?)1), (bookmark.Title, bookmark.PhysicalPage));
        Assert.Equal("notes.txt", Assert.Single(Inspect(path, PdfInspectionMode.Attachments).Attachments!.Items).Name);
        var field = Assert.Single(Inspect(path, PdfInspectionMode.Forms).Forms!.Fields);
        Assert.Equal(("customer", "Text"), (field.Name, field.Type));
        var link = Assert.Single(Inspect(path, PdfInspectionMode.Links).Links!.Items);
        Assert.Equal(("Uri", "https://example.com/"), (link.Kind, link.Target));
        // Full (the default) counts words; Dimensions walks the same pages without counting.
        Assert.Equal(2, PdfInspector.Inspect(path).WordCount);
        var sizes = Inspect(path, PdfInspectionMode.Dimensions);
        Assert.Equal((1, (int?)null), (sizes.Pages.Count, sizes.WordCount));
    }

    [Fact]
    public void TextSearchIgnoresCaseUnlessMatchCaseIsSet()
    {
        // Both lines contain the query, once with a capital I, which is what separates the two
        // search runs below.
        var path = Pdf("search.pdf", null, ("Invoice 42", 72, 100), ("Paid invoice", 72, 130));

        var loose = Inspect(path, PdfInspectionMode.Search, "invoice");
        Assert.Equal(new[] { 1, 1 }, loose.Search!.Hits.Select(hit => hit.Page));
        Assert.False(loose.Partial);
        // With case matching on, only "Paid invoice" matches, because "Invoice 42" starts with an
        // upper-case letter.
        Assert.Single(Inspect(path, PdfInspectionMode.Search, "invoice", matchCase: true).Search!.Hits);
        // A query made only of whitespace is refused before any search runs.
        Assert.Throws<ArgumentException>(() => Inspect(path, PdfInspectionMode.Search, " "));
    }

    [Fact]
    public async Task MultiSearchFromStdinJsonSearchesEachFileThroughTheWorker()
    {
        var path = Pdf("search.pdf", null, ("Invoice 42", 72, 100), ("Paid invoice", 72, 130));
        var other = Pdf("other.pdf", null, ("Nothing here", 72, 100));
        // The $$ raw string keeps single braces literal for the JSON, and JsonSerializer quotes
        // each path so that backslashes in Windows paths stay valid JSON.
        var request = PdfMultiSearchRequest.ReadStdinJson($$"""{"schemaVersion":1,"query":"invoice","inputs":[{"path":{{JsonSerializer.Serialize(path)}}},{"path":{{JsonSerializer.Serialize(other)}}}]}""");
        var multi = await new PdfMultiSearchService().SearchAsync(request.Inputs, request.Query, request.MatchCase, request.Options);
        // The results follow the input order: search.pdf has the two case-insensitive hits and
        // other.pdf has none.
        Assert.Equal(new[] { 2, 0 }, multi.Files.Select(file => file.Hits.Count));
        Assert.False(multi.Partial);
    }

    [Fact]
    public void DeliveryManifestListsBatchOutputsAndVerifyFindsAChangedFile()
    {
        var delivery = Path.Combine(_root, "delivery");
        Directory.CreateDirectory(delivery);
        var id = Guid.NewGuid();
        var items = new[] { "a", "b" }.Select((name, index) =>
        {
            var output = Path.Combine(delivery, name + ".txt");
            File.WriteAllText(output, "text of " + name);
            var bytes = File.ReadAllBytes(output);
            // The fingerprint is taken from the bytes on disk when the item is built. Verify later
            // compares the delivery folder against this record.
            var fingerprint = new ConversionOutputFingerprint("SHA256", Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length, 1);
            return new BatchConversionItemResult
            {
                BatchId = id, Sequence = index + 1, Operation = ConversionOperation.PdfToText, InputFiles = [name + ".pdf"], InputName = name + ".pdf",
                OutputDirectory = delivery, Status = "Succeeded", StartedAt = DateTimeOffset.Now, FinishedAt = DateTimeOffset.Now, DurationMs = 1,
                OutputFiles = [output], OutputValidationResults = [new ConversionOutputValidationResult(output, "Text", bytes.Length, null, "ok", fingerprint)]
            };
        }).ToArray();
        var batch = new BatchConversionResult(id, ConversionOperation.PdfToText, DateTimeOffset.Now, DateTimeOffset.Now, items, false);
        // The JSON Lines report, not the in-memory batch, is the source for the manifest export.
        var report = BatchReportWriter.Write(Path.Combine(_root, "reports"), batch).JsonLinesPath;
        var manifest = Path.Combine(_root, "manifest.json");

        var exported = DeliveryManifestStore.ExportFromReport(report, delivery, manifest, OutputPathPolicy.UniqueName);
        Assert.Equal((manifest, 2, false), (exported.ManifestPath, exported.FileCount, exported.Skipped));
        Assert.True(DeliveryManifestStore.Verify(manifest, delivery).Succeeded);
        // When the manifest already exists, SkipExisting leaves it alone and reports Skipped
        // instead of writing.
        Assert.True(DeliveryManifestStore.ExportFromReport(report, delivery, manifest, OutputPathPolicy.SkipExisting).Skipped);

        // "text of c" has the same 9 characters as "text of b", so the size still matches and only
        // the hash shows the change.
        File.WriteAllText(Path.Combine(delivery, "b.txt"), "text of c");
        var verification = DeliveryManifestStore.Verify(manifest, delivery);
        Assert.False(verification.Succeeded);
        Assert.Equal(new[] { DeliveryFileStatus.Matched, DeliveryFileStatus.HashMismatch }, verification.Files.Select(file => file.Status));
        // Export refuses outputs that no longer match what the batch recorded.
        Assert.Throws<IOException>(() => DeliveryManifestStore.ExportFromReport(report, delivery, Path.Combine(_root, "again.json"), OutputPathPolicy.UniqueName));
    }

    [Fact]
    public async Task TableFormPreviewMapsEachCsvRowOntoTheFormFields()
    {
        // The template's only field is "customer", which the mapping below targets.
        var template = Pdf("form.pdf", (document, page) => AddTextField(document, page));
        var csv = Path.Combine(_root, "rows.csv");
        // The header has two columns and the last row has three cells, so that row does not fit
        // the header.
        File.WriteAllText(csv, "Name,City\nAda,London\nGrace,New York,extra\n");
        var data = PdfFormTableData.Read(csv);
        var forms = Inspect(template, PdfInspectionMode.Forms).Forms!;
        var spec = new PdfFormTableSpec(1, template, csv, null, Path.Combine(_root, "out"), [new PdfFormTableMapping("Name", "customer")]);

        var preview = PdfFormTableBatch.Prepare(spec, data, forms);
        Assert.Equal(new[] { 2, 3 }, preview.Rows.Select(row => row.SourceRow));
        var filled = Assert.Single(preview.Rows[0].Fields);
        Assert.Equal(("customer", "Ada"), (filled.Name, filled.Text));
        // The malformed row stays in the preview with an error set, and the row before it is
        // unaffected.
        Assert.NotNull(preview.Rows[1].Error);
        // 64 characters is a SHA-256 digest in hex. RunAsync must be given this value back as
        // confirmation.
        Assert.Equal(64, preview.ConfirmationSha256.Length);
        // A mapping whose CSV column is not in the header is refused while the preview is being
        // built.
        Assert.Throws<ArgumentException>(() => PdfFormTableBatch.Prepare(spec with { Mappings = [new("Missing", "customer")] }, data, forms));
        // Filling is paid: without a licence it is refused before any output folder is made.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => PdfFormTableBatch.RunAsync(preview, preview.ConfirmationSha256, _root, null));
        // The refusal message names the paid operation.
        Assert.Contains("FillPdfForm", refused.Message);
        // The output folder must not exist after the refusal.
        Assert.False(Directory.Exists(spec.OutputDirectory));
    }

    [Fact]
    public void CellReviewIsSavedThenAppliedOnlyToTheSameSourceAndRegions()
    {
        // The header row is drawn at y 100 and the data row at y 130, measured from the top, with
        // columns at x 72 and 200.
        var source = Pdf("table.pdf", null, ("Name", 72, 100), ("Qty", 200, 100), ("Apple", 72, 130), ("5", 200, 130));
        // The requests differ only in the region's right edge, which is how the region check is
        // exercised.
        ConversionRequest Request(double right) => new()
        {
            Operation = ConversionOperation.PdfToXlsx, InputFiles = [source], OutputDirectory = _root, ToolsDirectory = _root,
            PdfManualTableOptions = new PdfManualTableOptions
            {
                CoordinateSpace = PdfManualTableCoordinateSpace.VisiblePdfPig,
                Regions = [new PdfTableRegion { Page = 1, Left = 50, Bottom = 650, Right = right, Top = 800, ColumnBoundaries = [150] }]
            }
        };
        // The region runs from y 650 to 800 measured from the bottom. On the roughly 842-point
        // page, text drawn 100 and 130 points from the top sits near 742 and 712, inside the
        // region, and the boundary at 150 falls between the two columns.
        var request = Request(400);

        var created = ManualTableReviewStore.Create(request);
        // Cells come back row by row, left to right.
        Assert.Equal(new[] { "Name", "Qty", "Apple", "5" }, created.OriginalCells.Select(cell => cell.Value));
        var reference = ManualTableReviewStore.Save(Path.Combine(_root, "review.json"), created);
        var reviewed = ManualTableReviewStore.Load(reference);
        // The saved and reloaded review is accepted for the exact request that created it.
        ManualTableReviewStore.ConfirmSource(reviewed, request);

        // Widening the region from 400 to 450 makes the review no longer match, which shows up as
        // an IOException.
        Assert.Throws<IOException>(() => ManualTableReviewStore.ConfirmSource(reviewed, Request(450)));
        File.AppendAllText(source, "\n% changed");
        // Once the file's bytes change, the review is refused even with the original regions.
        Assert.Throws<IOException>(() => ManualTableReviewStore.ConfirmSource(reviewed, request));
    }

    /// <summary>
    /// Each rule reads only its own decimal and grouping marks and returns the value with a point
    /// as the decimal mark and no grouping. The comma-decimal rule with no grouping rejects
    /// "1,234.5".
    /// </summary>
    [Theory]
    [InlineData(ManualTableNumberRule.DecimalPointNoGrouping, "1234.5", "1234.5")]
    [InlineData(ManualTableNumberRule.DecimalPointCommaGrouping, "1,234.5", "1234.5")]
    [InlineData(ManualTableNumberRule.DecimalCommaPointGrouping, "-1.234,5", "-1234.5")]
    [InlineData(ManualTableNumberRule.DecimalCommaSpaceGrouping, "1\u00A0234,5", "1234.5")]
    [InlineData(ManualTableNumberRule.DecimalCommaNoGrouping, "1,234.5", null)]
    public void NumberRulesReadOnlyTheirOwnSeparators(ManualTableNumberRule rule, string text, string? expected)
    {
        // The return value must be true exactly when a result is expected, and the parsed string
        // is checked only in that case.
        Assert.Equal(expected is not null, ManualTableNumberRules.TryNumber(text, rule, out var number));
        if (expected is not null) Assert.Equal(expected, number);
    }
}
