/*
 * Exercises the OCR path piece by piece: a Tesseract run from stubs/tools on a page drawn with
 * Skia, Archive preprocessing on a skewed and a blank page, TSV parsing, model package manifests
 * checked against SHA-256 hashes, hOCR and ALTO export from a per-page workspace, and saving
 * review decisions. Package and Workspace build on-disk layouts under unique temporary folders
 * that later tests read back. These layouts tie files together through source hashes and attempt
 * ids.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Office3Convert.Core;
using SkiaSharp;

namespace Office3Convert.Tests;

public class OcrTests
{
    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so each call gets its own folder.
    /// </summary>
    private static string Temp()
    {
        var path = Path.Combine(Path.GetTempPath(), "o3c-ocr-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>stubs/tools: the tesseract.exe stand-in with its real tessdata copy, found above this source file.</summary>
    internal static string StubTools([CallerFilePath] string source = "")
    {
        // CallerFilePath fills source with this file's path at compile time; the loop climbs
        // parent directories and returns the first stubs/tools holding both the executable and the
        // English model, throwing with the setup hint once the root is passed.
        for (var dir = new DirectoryInfo(Path.GetDirectoryName(source)!); dir != null; dir = dir.Parent)
        {
            var tools = Path.Combine(dir.FullName, "stubs", "tools");
            if (File.Exists(Path.Combine(tools, "tesseract.exe")) && File.Exists(Path.Combine(tools, "tessdata", "eng.traineddata"))) return tools;
        }
        throw new InvalidOperationException("stubs/tools has no tessdata: run sh stubs/setup.sh");
    }

    /// <summary>
    /// Lower-case hex of the file's SHA-256, the form the package manifest pins.
    /// </summary>
    private static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    [Fact]
    public async Task TesseractRecognisesAGeneratedPageWithBoxesAndConfidence()
    {
        const string dejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"; // Skia here has no font manager
        var tools = StubTools();
        // A 900 by 220 white page with text at x 60 and baseline y 140 in 64-pixel type; the
        // ranges asserted below are built around those numbers.
        using var page = new SKBitmap(900, 220);
        using (var canvas = new SKCanvas(page))
        using (var font = new SKFont(SKTypeface.FromFile(dejaVu), 64))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("INVOICE 2024", 60, 140, font, paint);
        }

        var engine = OcrEngineSelector.Create(tools, "en-US", OcrEnginePreference.Tesseract, new ToolRunner());
        var result = await engine.RecognizeAsync(page, 300, CancellationToken.None);

        Assert.Equal(OcrEngineKind.Tesseract, engine.Kind);
        var word = result.Lines.SelectMany(line => line.Words).Single(w => w.Text == "INVOICE");
        // The word's left edge must land near the drawn x of 60 and its bottom near the baseline
        // of 140, so boxes come back in bitmap pixels.
        Assert.InRange(word.X, 40, 120);
        Assert.InRange(word.Y + word.Height, 100, 180);
        // Engine confidence is on a 0 to 1 scale here, unlike the raw TSV values checked later.
        Assert.InRange(word.Confidence, 0.5, 1.0);
        // The second drawn word must be on the first recognised line.
        Assert.Contains("2024", result.Lines[0].Text);
    }

    /// <summary>
    /// RecognizeAsync throws, so the preprocessing test passes only if Archive preparation never
    /// asks the engine to recognise anything.
    /// </summary>
    private sealed class NoEngine : IOcrEngineAdapter
    {
        public OcrEngineKind Kind => OcrEngineKind.Tesseract;
        public string DisplayName => "none";
        public string Version => "0";
        public string Language => "eng";
        public bool ProvidesConfidenceScores => true;
        public Task<OcrPageResult> RecognizeAsync(SKBitmap bitmap, int dpi, CancellationToken token) => throw new InvalidOperationException("not expected");
    }

    [Fact]
    public async Task ArchivePreprocessingMeasuresSkewAndFindsBlankPages()
    {
        const string dejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        using var skewed = new SKBitmap(1000, 700);
        using (var canvas = new SKCanvas(skewed))
        using (var font = new SKFont(SKTypeface.FromFile(dejaVu), 36))
        using (var paint = new SKPaint { Color = SKColors.Black })
        {
            canvas.Clear(SKColors.White);
            canvas.RotateDegrees(2, 500, 350); // clockwise, so the correction is -2
            for (var line = 0; line < 8; line++) canvas.DrawText("The quick brown fox jumps over the dog", 40, 100 + line * 70, font, paint);
        }
        using var blank = new SKBitmap(500, 700);
        blank.Erase(SKColors.White);

        using var manual = new OcrManualRotationContext(0); // a manual orientation leaves the engine out
        using var text = await OcrPagePreprocessor.PrepareAsync(skewed, OcrPreprocessingMode.Archive, new NoEngine(), default);
        using var empty = await OcrPagePreprocessor.PrepareAsync(blank, OcrPreprocessingMode.Archive, new NoEngine(), default);

        // The measured correction must be exactly -2, the opposite of the drawn rotation.
        Assert.Equal(-2, text.DeskewDegrees);
        Assert.False(text.BlankCandidate);
        // The all-white page is flagged as a blank candidate while the text page is not.
        Assert.True(empty.BlankCandidate);
        // The rotation was about the centre (500, 350), which stays fixed, so a box at the
        // prepared page's centre must map back near x 500 in the 1000-pixel source.
        var back = text.MapWordToSource(new OcrWordResult("x", text.PreparedWidth / 2.0, text.PreparedHeight / 2.0, 10, 10, 1));
        Assert.InRange(back.X, 495, 505);
    }

    [Fact]
    public void TsvParserKeepsOnlyWordRowsAndSeparatesLinesAcrossBlocks()
    {
        // Row by row: the header and the level-4 line row carry no words; Total has confidence
        // 91.5; the row with an extra column has text a, tab, b and an unparsable confidence; the
        // whitespace word, the row with block x and the four-column row are dropped; Next is in
        // block 2.
        var tsv = string.Join("\n",
            "level\tpage_num\tblock_num\tpar_num\tline_num\tword_num\tleft\ttop\twidth\theight\tconf\ttext",
            "4\t1\t1\t1\t1\t0\t10\t10\t100\t20\t-1\t",
            "5\t1\t1\t1\t1\t1\t10\t10\t40\t20\t91.5\tTotal",
            "5\t1\t1\t1\t1\t2\t60\t10\t40\t20\tbad\ta\tb",
            "5\t1\t1\t1\t1\t3\t110\t10\t40\t20\t80\t   ",
            "5\t1\t2\t1\t1\t1\t10\t50\t40\t20\t75\tNext",
            "5\t1\tx\t1\t1\t1\t10\t50\t40\t20\t75\tBroken",
            "5\t1\t1\t1");

        var result = TesseractTsvParser.Parse(tsv);

        // Two lines result because block 2 starts a new line even though its line number repeats
        // 1.
        Assert.Equal(2, result.Lines.Count);
        Assert.Equal(new[] { "Total", "a\tb" }, result.Lines[0].Words.Select(w => w.Text));
        // A confidence that does not parse becomes 0 instead of failing the page.
        Assert.Equal(0, result.Lines[0].Words[1].Confidence);
        // The parser keeps Tesseract's 0 to 100 value as it is.
        Assert.Equal(91.5, result.Lines[0].Words[0].Confidence);
        Assert.Equal("Next", result.Lines[1].Text);
        // Geometry is taken from left, top, width and height unchanged.
        Assert.Equal((10d, 50d, 40d, 20d), (result.Lines[1].Words[0].X, result.Lines[1].Words[0].Y, result.Lines[1].Words[0].Width, result.Lines[1].Words[0].Height));
    }

    /// <summary>
    /// Writes a model file and its licence into a fresh folder plus a package.json pinning both
    /// hashes; without an argument the model file's real hash is pinned, otherwise the given one is
    /// written.
    /// </summary>
    private static (string Directory, string Manifest, OcrLocalModel Model) Package(string modelHash = "")
    {
        var dir = Temp();
        File.WriteAllText(Path.Combine(dir, "eng.traineddata"), "model bytes");
        File.WriteAllText(Path.Combine(dir, "LICENSE-eng.txt"), "Apache-2.0");
        var model = new OcrLocalModel
        {
            Language = "eng", FileName = "eng.traineddata", Sha256 = modelHash == "" ? Sha(Path.Combine(dir, "eng.traineddata")) : modelHash,
            Version = "4.1", Source = "test", LicenseFile = "LICENSE-eng.txt", LicenseSha256 = Sha(Path.Combine(dir, "LICENSE-eng.txt"))
        };
        var manifest = Path.Combine(dir, "package.json");
        // The manifest is written with the package's own JSON options, so its property names match
        // what Read expects.
        File.WriteAllText(manifest, JsonSerializer.Serialize(new { schemaVersion = 1, models = new[] { model } }, OcrModelPackage.Json));
        return (dir, manifest, model);
    }

    [Fact]
    public void ModelPackageIsReadAndVerifiedAgainstItsPinnedHashes()
    {
        var good = Package();
        var package = OcrModelPackage.Read(good.Manifest);
        // VerifyFiles returns without throwing when both files match their pinned hashes.
        OcrModelPackage.VerifyFiles(good.Directory, package.Models.Single());

        var tampered = Package(new string('0', 64));
        // A manifest pinning a hash other than the model file's own makes VerifyFiles throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => OcrModelPackage.VerifyFiles(tampered.Directory, OcrModelPackage.Read(tampered.Manifest).Models.Single()));
        // Names holding a parent-directory segment are refused by Validate alone, before any file
        // is touched.
        Assert.Throws<InvalidDataException>(() => OcrModelPackage.Validate(good.Model with { Language = "../eng", FileName = "../eng.traineddata" }));
        // An unknown property inserted ahead of schemaVersion makes Read reject the whole
        // manifest, so unknown members are not skipped.
        File.WriteAllText(good.Manifest, File.ReadAllText(good.Manifest).Replace("\"schemaVersion\"", "\"extra\": 1, \"schemaVersion\""));
        Assert.Throws<InvalidDataException>(() => OcrModelPackage.Read(good.Manifest));
    }

    [Fact]
    public void ModelPreviewRefusesALanguageThePackageDoesNotHold()
    {
        var package = Package();
        // Previewing a language the package does not hold throws InvalidDataException whose
        // message names the package.
        var error = Assert.Throws<InvalidDataException>(() => new OcrLocalModelManager().Preview(package.Manifest, ["deu"], StubTools()));
        Assert.Contains("模型包", error.Message);
    }

    /// <summary>A per-page OCR workspace with one recognised page, as PdfPerPageOcrRunner writes it.</summary>
    private static (string Workspace, string Input, string Attempt) Workspace(OcrRecognitionRegion? region = null)
    {
        // Builds the layout the exporter and review store read: the source scan.pdf and, beside
        // it, scan_searchable_pages holding document.pdf and pages.json.
        var root = Temp();
        var input = Path.Combine(root, "scan.pdf");
        File.WriteAllText(input, "%PDF-1.4 source");
        var workspace = Path.Combine(root, "scan_searchable_pages");
        Directory.CreateDirectory(workspace);
        File.WriteAllText(Path.Combine(workspace, "document.pdf"), "%PDF-1.4 output");
        // The source hash and attempt id are repeated in the quality metrics, the document and the
        // word geometry, so every part of the record refers to the same input and run.
        var source = ConversionInputFingerprint.Capture(input).Sha256;
        var attempt = Guid.NewGuid().ToString("N");
        var pageMetrics = new OcrPageQualityMetrics(1, false, true, 2, 0.9, 0, 0, 0, false, false, 2) { RecognitionRegion = region };
        var quality = new OcrQualityMetrics(input, OcrEngineKind.Tesseract, "5", "eng", 300, true, 1, 0, 1, 0, 0, 0, 0, 2, 0.9, 0, 2, [pageMetrics])
        { SourceSha256 = source, AttemptId = attempt };
        var document = new PdfPerPageOcrDocument
        {
            InputFile = input, SourceSha256 = source, Operation = ConversionOperation.PdfOcrSearchablePdf, PageCount = 1,
            DocumentSha256 = ConversionInputFingerprint.Capture(Path.Combine(workspace, "document.pdf")).Sha256,
            Pages = [new PdfPerPageOcrPage
            {
                // The raster is 2550 by 3300 pixels at 300 dpi, an 8.5 by 11 inch page; word boxes
                // are in those raster pixels with confidences from 0 to 1.
                Page = 1, Text = "Total 12.50", Parameters = new OcrPageParameters { Page = 1, Dpi = 300, RecognitionRegion = region }, Quality = quality,
                WordGeometry = new OcrWordGeometry
                {
                    Page = 1, SourceSha256 = source, AttemptId = attempt, RasterWidth = 2550, RasterHeight = 3300, Dpi = 300, ConfidenceAvailable = true,
                    RecognitionRegion = region,
                    Words = [new(0, 0, "Total", 100.5, 200, 150, 40, 0.87), new(0, 1, "12.50", 300, 200, 120.2, 40, 0.93)]
                }
            }]
        };
        File.WriteAllText(Path.Combine(workspace, "pages.json"), JsonSerializer.Serialize(document, DesktopTaskImport.JsonOptions));
        return (workspace, input, attempt);
    }

    [Fact]
    public void LayoutExportsWordBoxesAsHocrAndAlto()
    {
        var ws = Workspace();
        var output = Temp();

        var hocr = OcrLayoutExporter.Export(ws.Workspace, Path.Combine(output, "scan.hocr"), OcrLayoutFormat.Hocr);
        var alto = OcrLayoutExporter.Export(ws.Workspace, Path.Combine(output, "scan.xml"), OcrLayoutFormat.Alto);

        // One page and two words are reported for each format.
        Assert.Equal((1, 2), (hocr.PageCount, hocr.WordCount));
        var html = File.ReadAllText(hocr.OutputPath);
        // hOCR wants whole pixels as left top right bottom: Total starts at 100.5 and ends at
        // 100.5 + 150 = 250.5, and the expected box 100 200 251 240 rounds left down and right up;
        // x_wconf is 0.87 as a percentage.
        Assert.Contains("bbox 100 200 251 240; x_wconf 87", html);
        Assert.Contains(">12.50</span>", html);
        var xml = File.ReadAllText(alto.OutputPath);
        // ALTO keeps the fractional position and the 0 to 1 confidence as they are.
        Assert.Contains("CONTENT=\"Total\" HPOS=\"100.5\" VPOS=\"200\" WIDTH=\"150\" HEIGHT=\"40\" WC=\"0.87\"", xml);
        // A .html path with the ALTO format is refused, so the extension must match the chosen
        // format.
        Assert.Throws<ArgumentException>(() => OcrLayoutExporter.Export(ws.Workspace, Path.Combine(output, "scan.html"), OcrLayoutFormat.Alto));
        // Writing the export inside the workspace folder is refused with IOException.
        Assert.Throws<IOException>(() => OcrLayoutExporter.Export(ws.Workspace, Path.Combine(ws.Workspace, "inside.hocr"), OcrLayoutFormat.Hocr));
    }

    [Fact]
    public void ReviewDecisionIsSavedAndLoadedBackForARegionAttempt()
    {
        var source = Workspace();
        var sha = ConversionInputFingerprint.Capture(source.Input).Sha256;
        // The region is confirmed and bound to the source hash, page, dpi and the same 2550 by
        // 3300 raster as the workspace.
        var region = new OcrRecognitionRegion { SourceSha256 = sha, Confirmed = true, Page = 1, Dpi = 300, RasterWidth = 2550, RasterHeight = 3300, Left = 10, Top = 20, Width = 500, Height = 300 };
        var page = new OcrPageQualityMetrics(1, false, true, 2, 0.4, 2, 0, 0, false, false, 2) { RecognitionRegion = region, SegmentationMode = OcrRegionSegmentationMode.SingleBlock };
        var metrics = new OcrQualityMetrics(source.Input, OcrEngineKind.Tesseract, "5", "eng", 300, true, 1, 0, 1, 0, 0, 0, 0, 2, 0.4, 1, 2, [page])
        { SourceSha256 = sha, AttemptId = source.Attempt };
        var store = new OcrReviewStore(Path.Combine(Temp(), "ocr-review.json"));
        // The attempt's metrics are registered before Save is given an entry with the same source
        // hash and attempt id.
        store.RegisterAttempts([metrics], []);
        var entry = new OcrReviewEntry(source.Input, [], 1, OcrEngineKind.Tesseract, "5", "eng", 300, true, ReviewState: OcrReviewState.LowConfidence)
        { SourceSha256 = sha, AttemptId = source.Attempt, RecognitionRegion = region, SegmentationMode = OcrRegionSegmentationMode.SingleBlock };

        store.Save(entry, OcrManualReviewState.Approved, "checked against the paper copy");
        var data = store.Load();

        Assert.Equal(OcrManualReviewState.Approved, data.Decisions.Single().State);
        // Decorate copies the saved manual state onto the matching entry.
        Assert.Equal(OcrManualReviewState.Approved, store.Decorate(entry, data).ManualReviewState);
        // Dropping the segmentation mode from an entry whose registered attempt used SingleBlock
        // makes Save throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => store.Save(entry with { SegmentationMode = null }, OcrManualReviewState.Approved, "x"));
        // Switching to RerunRequired with a note that reads like a password makes Save throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => store.Save(entry, OcrManualReviewState.RerunRequired, "password: hunter2"));
    }
}
