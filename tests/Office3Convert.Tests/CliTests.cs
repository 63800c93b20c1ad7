/*
 * Runs the built command-line program as a child process and checks its exit code and printed text
 * for most of its commands. Every test gets a fresh temporary root, because xUnit builds a new
 * instance per test. That root is the process's working directory, its data folder (passed as
 * --data-dir) and the home of every input and output. Cli launches one run and returns the exit
 * code with stdout and stderr joined. Pdf writes small but structurally valid PDFs by hand, with a
 * correct cross-reference table, so the PDF, table-template and form commands have real input.
 */
using System.Diagnostics;
using System.Text;
using Office3Convert.Core;

namespace Office3Convert.Tests;

// Each job runs the built Office3Convert.Cli as a process, as a user would, with its data folder
// (--data-dir) and every input inside the test's own folder.
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// Directory.CreateTempSubdirectory makes a new, uniquely named folder under the system temp
    /// path, so no two tests share files or a data folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("o3c-cli-").FullName;

    /// <summary>
    /// Deletes the whole tree, including the data folder, outputs, reports and any checkpoint the
    /// CLI left behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Names may contain subfolders such as "tools/tessdata"; Path.Combine joins them under the
    /// root.
    /// </summary>
    private string P(string name) => Path.Combine(_root, name);

    private (int Code, string Text) Cli(string? stdin, params string[] args)
    {
        // The executable is looked up beside the test assembly, with the .exe suffix only on
        // Windows. Setting the working directory to the root means that any path the CLI resolves
        // against the current directory stays inside the test folder.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Office3Convert.Cli.exe" : "Office3Convert.Cli"))
        { WorkingDirectory = _root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // --data-dir is placed before the test's own arguments, so every run uses the test's
        // private data folder. ArgumentList passes each item as one argument, so paths containing
        // spaces need no quoting.
        foreach (var arg in new[] { "--data-dir", P("data") }.Concat(args)) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard input is always written and then closed, even when it is empty. A command that
        // reads stdin therefore sees end of input instead of waiting forever.
        process.StandardInput.Write(stdin ?? "");
        process.StandardInput.Close();
        // Stderr is drained asynchronously while stdout is read on this thread. Reading both
        // streams synchronously one after the other could hang if the child filled the stderr pipe
        // while the test was still blocked on stdout.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Stdout comes first, then stderr, so assertions find a message on either stream but
        // cannot tell which stream printed it.
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>
    /// Returns the full path, so the call can be used inline as a command-line argument or as a
    /// JSON value.
    /// </summary>
    private string Write(string name, string text) { File.WriteAllText(P(name), text); return P(name); }

    // A hand-written PDF (no font files needed): one page per text, plus optional extra objects.
    private string Pdf(string name, string[] pages, string catalogExtra = "", string pageExtra = "", params string[] extra)
    {
        // The position in this list fixes the object number: entry i becomes object i+1. The
        // catalog is 1 and the page tree is 2. Page i is object 3+2i, its content stream is 4+2i,
        // and the shared font is 3+2·pages.Length. For two pages that gives pages 3 and 5, streams
        // 4 and 6, font 7, and extra objects from 8.
        var objects = new List<string> { $"<< /Type /Catalog /Pages 2 0 R {catalogExtra} >>", $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{3 + 2 * i} 0 R"))}] /Count {pages.Length} >>" };
        foreach (var text in pages)
        {
            // The text goes unescaped into a PDF literal string, so callers pass plain words
            // without parentheses or backslashes. The page draws it in 24-point F1 at (72, 760).
            var content = $"BT /F1 24 Tf 72 760 Td ({text}) Tj ET";
            // Before this Add, objects.Count is the number of objects already listed, so this page
            // becomes object Count+1 and the stream added next is Count+2. For the first page
            // Count is 2, giving page 3 and stream 4. The MediaBox is A4 (595 × 842 points), and
            // pageExtra is spliced into the page dictionary.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents {objects.Count + 2} 0 R /Resources << /Font << /F1 {3 + 2 * pages.Length} 0 R >> >> {pageExtra} >>");
            // /Length takes the character count, which equals the byte count only while the text
            // is ASCII.
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        // The font is added last among the generated objects so it lands on the 3+2·pages.Length
        // number that every page already references.
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        // Extra objects follow the font, numbered from 4+2·pages.Length, which is why callers can
        // hard-code references to them.
        objects.AddRange(extra);
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each offset is recorded before its object is appended. StringBuilder length counts
        // characters, and File.WriteAllText writes UTF-8 without a BOM, so these are true byte
        // offsets for ASCII content.
        foreach (var item in objects) { offsets.Add(pdf.Length); pdf.Append($"{offsets.Count} 0 obj\n{item}\nendobj\n"); }
        var xref = pdf.Length;
        // Every xref entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, the flag,
        // then a space and a newline. Entry 0 is the free-list head with generation 65535, and one
        // in-use entry per object follows in object-number order.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(offset => $"{offset:D10} 00000 n \n")));
        // /Size counts object 0 as well, hence Count+1. /Root points to catalog object 1, and
        // startxref gives the byte position of the xref keyword.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Write(name, pdf.ToString());
    }

    /// <summary>
    /// Always writes a.pdf, so calling it twice in one test overwrites the same file and returns
    /// the same path. Both page texts contain "invoice" in one letter case or the other.
    /// </summary>
    private string TwoPagePdf() => Pdf("a.pdf", ["Invoice one", "Second invoice"]);

    /// <summary>
    /// Each row gives the expected exit code, a substring expected somewhere in the combined
    /// output, and then the arguments. The first row passes no arguments at all.
    /// </summary>
    [Theory]
    [InlineData(64, "Operations:")]
    [InlineData(0, "\"kind\": \"version\"", "--version", "--json")]
    [InlineData(0, "\"mode\": \"Portable\"", "--show-data-paths", "--json")]
    [InlineData(0, "\"isFree\": true", "--list-operations", "--json")]
    [InlineData(0, "| Unsupported operation: FileInfo", "--list-operations")]
    [InlineData(0, "PDF engine (PDFsharp)", "--list-capabilities")]
    [InlineData(0, "Worker status: Available", "--check-worker")]
    [InlineData(0, "\"command\": \"editionStatus\"", "--edition-status", "--json")]
    [InlineData(3, "\"registered\": false", "--license-status", "--json")]
    [InlineData(0, "\"transactions\": []", "--inspect-transactions", ".", "--json")]
    [InlineData(1, "Unknown argument: --bogus", "--bogus")]
    public void InformationCommandsAnswer(int code, string expected, params string[] args)
    {
        var (exit, text) = Cli(null, args);

        // Checking the text before the code means that a failing row shows its output in the
        // assertion message, not only a mismatched number.
        Assert.Contains(expected, text);
        Assert.Equal(code, exit);
    }

    [Fact]
    public void LicenceImportIsRefusedAndSupportPackageIsWritten()
    {
        // The text on stdin is not a licence, so the import exits 3 and still reports an
        // unregistered state.
        var import = Cli("not a licence", "--import-batchfolio-license-stdin", "--json");
        Assert.Equal(3, import.Code);
        Assert.Contains("\"registered\": false", import.Text);
        Assert.Equal(0, Cli(null, "--create-support-package", P("diag.zip")).Code);
        Assert.True(File.Exists(P("diag.zip")));
    }

    [Fact]
    public void TemplatesAreWrittenOnceAndTheTaskTemplateIsAValidTask()
    {
        // Each init command writes a template at its own path. The task template is then reused,
        // together with the config template, in the plan below.
        Assert.Equal(0, Cli(null, "--init-config", P("config.json")).Code);
        Assert.Equal(0, Cli(null, "--init-task", P("task.json")).Code);
        Assert.Equal(0, Cli(null, "--init-batch", P("tasks.jsonl")).Code);
        // The batch template is a JSON-lines file with exactly two lines.
        Assert.Equal(2, File.ReadAllLines(P("tasks.jsonl")).Length);

        // The task template already exists at this path, so a second --init-task exits 1 instead
        // of replacing it.
        Assert.Equal(1, Cli(null, "--init-task", P("task.json")).Code);
        var plan = Cli(null, "--config", P("config.json"), "--request-json", P("task.json"), "--plan", "--json");
        Assert.Equal(0, plan.Code);
        Assert.Contains("\"operation\": \"WordToPdf\"", plan.Text);
    }

    [Fact]
    public void DryRunRefusesWhatTheRunRefuses()
    {
        // Backslashes are doubled so Windows paths remain valid JSON strings, and the doubled
        // braces are escapes inside the interpolated string. The request pairs PdfText with
        // pdfNUpOptions.
        Write("nup.json", $"{{\"operation\":\"PdfText\",\"inputFiles\":[\"{TwoPagePdf().Replace("\\", "\\\\")}\"],\"outputDirectory\":\"out\",\"pdfNUpOptions\":{{\"columns\":2,\"rows\":1}}}}");

        // The dry run exits 1 with the same refusal message that is expected from a real run on
        // these options.
        var dryRun = Cli(null, "--request-json", P("nup.json"), "--dry-run");
        Assert.Equal(1, dryRun.Code);
        Assert.Contains("拼版配置只用于PDF拼版。", dryRun.Text);
        // A missing input file is already reported by the dry run, before any conversion would
        // start.
        Assert.Contains("Input file was not found.", Cli(null, "--operation", "PdfText", "--input", P("none.pdf"), "--output", P("out"), "--dry-run").Text);
    }

    [Fact]
    public void PaidConversionIsRefusedBeforeAnythingIsWritten()
    {
        // PdfToText is licence-gated, so the run stops with exit 1 and the unlock instructions.
        var (code, text) = Cli(null, "--operation", "PdfToText", "--input", TwoPagePdf(), "--output", P("out"));

        Assert.Equal(1, code);
        Assert.Contains(ProductPermissionService.PaidUnlockInstructions, text);
        // The refusal comes before the output folder is created.
        Assert.False(Directory.Exists(P("out")));
    }

    [Fact]
    public void FreeConversionReportFeedsSummaryAndRetry()
    {
        // The .docx file holds plain text, so the Word conversion cannot succeed.
        Write("memo.docx", "not really Word");

        // A run with a failed item exits 2 but still writes one batch-summary-*.jsonl report into
        // the output folder. Single() also fails the test if there is not exactly one report.
        Assert.Equal(2, Cli(null, "--operation", "WordToPdf", "--input", P("memo.docx"), "--output", P("out")).Code);
        var report = Directory.GetFiles(P("out"), "batch-summary-*.jsonl").Single();
        Assert.Contains("\"failedCount\": 1", Cli(null, "--summarize-report", report, "--json").Text);
        // The retry is limited to failures in the OfficeCom category and only plans into a new
        // folder. Because memo.pdf appears under "again", the failed item must have been
        // classified as OfficeCom.
        var retry = Cli(null, "--retry-failed", report, "--retry-categories", "OfficeCom", "--output", P("again"), "--plan");
        Assert.Equal(0, retry.Code);
        Assert.Contains(Path.Combine(P("again"), "memo.pdf"), retry.Text);
    }

    [Fact]
    public void ExportedTaskPlansAndDryRunsWithoutConverting()
    {
        // --export-request writes the task to t.json and exits 0 without converting anything.
        Assert.Equal(0, Cli(null, "--operation", "PdfToText", "--input", TwoPagePdf(), "--output", P("out"), "--export-request", P("t.json")).Code);

        var plan = Cli(null, "--request-json", P("t.json"), "--plan");
        // The plan maps input a.pdf to output a.txt in the exported output folder.
        Assert.Contains(Path.Combine(P("out"), "a.txt"), plan.Text);
        // A password may start with "-"; it is taken as the value and never shown.
        var dryRun = Cli(null, "--operation", "PdfToText", "--input", TwoPagePdf(), "--output", P("out"), "--password", "-abc123", "--dry-run", "--json");
        // Even though the JSON reports "allowed": false, the dry run itself exits 0.
        Assert.Equal(0, dryRun.Code);
        Assert.Contains("\"allowed\": false", dryRun.Text);
        Assert.DoesNotContain("abc123", dryRun.Text);
        // Export, plan and dry run together never create the output folder.
        Assert.False(Directory.Exists(P("out")));
    }

    [Fact]
    public void BatchJsonPlansEveryTaskAndRunsEachBehindTheLicence()
    {
        // The task's relative "out" folder is resolved by the CLI.
        var task = $"{{\"operation\":\"PdfToText\",\"inputFiles\":[\"{TwoPagePdf().Replace("\\", "\\\\")}\"],\"outputDirectory\":\"out\"}}";
        // A blank line separates the two tasks, yet the plan still counts exactly two, so empty
        // lines are not treated as tasks.
        Write("tasks.jsonl", task + "\n\n" + task + "\n");

        var plan = Cli(null, "--batch-json", P("tasks.jsonl"), "--plan", "--json");
        Assert.Equal(0, plan.Code);
        Assert.Contains("\"taskCount\": 2", plan.Text);
        var run = Cli(null, "--batch-json", P("tasks.jsonl"), "--json");
        // The real run exits 1, counts both tasks as completed, and carries a cliError entry for
        // the licence refusal.
        Assert.Equal(1, run.Code);
        Assert.Contains("\"completedCount\": 2", run.Text);
        Assert.Contains("\"type\": \"cliError\"", run.Text);
        // A task without its own output folder takes the one typed on the command line.
        Write("bare.jsonl", task.Replace(",\"outputDirectory\":\"out\"", ""));
        Assert.Contains(Path.Combine(P("typed"), "a.txt"), Cli(null, "--batch-json", P("bare.jsonl"), "--output", P("typed"), "--plan").Text);
    }

    [Fact]
    public void PdfInspectionSearchAndBookmarkExportRunThroughTheWorker()
    {
        var pdf = TwoPagePdf();

        Assert.Contains("Pages: 2", Cli(null, "--inspect-pdf", pdf).Text);
        // "Invoice one" and "Second invoice" give two hits for the lower-case query, so matching
        // ignores letter case.
        Assert.Contains("2 hits", Cli(null, "--search-pdf", pdf, "--search-query", "invoice").Text);
        // The stdin form takes a JSON request with a schema version, the query and a list of input
        // paths.
        Assert.Contains("hits: 2", Cli($"{{\"schemaVersion\":1,\"query\":\"invoice\",\"inputs\":[{{\"path\":\"{pdf.Replace("\\", "\\\\")}\"}}]}}", "--search-pdfs-stdin").Text);
        Assert.Equal(0, Cli(null, "--bookmarks-from-pdf", pdf, "--export-bookmarks", P("plan.csv")).Code);
        Assert.True(File.Exists(P("plan.csv")));
    }

    [Fact]
    public void TableTemplateIsSavedAndMatchesPagesOfTheSameSize()
    {
        var pdf = TwoPagePdf();
        // The region on page 1 spans x 50–500 and y 600–800, which covers the text drawn at (72,
        // 760). VisiblePdfPig names the coordinate space of those numbers.
        Write("manual.json", $"{{\"operation\":\"PdfToXlsx\",\"inputFiles\":[\"{pdf.Replace("\\", "\\\\")}\"],\"outputDirectory\":\"out\",\"pdfManualTableOptions\":{{\"coordinateSpace\":\"VisiblePdfPig\",\"regions\":[{{\"page\":1,\"left\":50,\"bottom\":600,\"right\":500,\"top\":800}}]}}}}");

        Assert.Equal(0, Cli(null, "--save-table-template", P("template.json"), "--request-json", P("manual.json"), "--template-page", "1").Code);
        // Both pages share the same A4 MediaBox, so the template saved from page 1 matches pages 1
        // and 2.
        var preview = Cli(null, "--preview-table-template", P("template.json"), "--input", pdf, "--template-pages", "1-2");
        Assert.Equal(0, preview.Code);
        Assert.Contains("Every selected page matches", preview.Text);
    }

    [Fact]
    public void TableFormPreviewListsRowsAndFillingIsPaid()
    {
        // A one-page form: the page is object 3, the content stream is 4, Helvetica is 5 and the
        // extra field widget is 6. The catalog's AcroForm lists field 6 and maps /Helv to font 5,
        // the page's /Annots points at 6, and flag 4 marks the widget as printable.
        var form = Pdf("form.pdf", ["Name:"], "/AcroForm << /Fields [6 0 R] /DA (/Helv 0 Tf 0 g) /DR << /Font << /Helv 5 0 R >> >> >>", "/Annots [6 0 R]",
            "<< /FT /Tx /T (Name) /V () /Type /Annot /Subtype /Widget /Rect [72 700 300 720] /P 3 0 R /F 4 /DA (/Helv 12 Tf 0 g) >>");
        Write("rows.csv", "name\nAlice\n");
        // The map ties the CSV column "name" to the form field "Name", with the template, data and
        // output folder given as absolute paths.
        var map = Write("map.json", $"{{\"schemaVersion\":1,\"templatePath\":\"{form.Replace("\\", "\\\\")}\",\"dataPath\":\"{P("rows.csv").Replace("\\", "\\\\")}\",\"outputDirectory\":\"{P("filled").Replace("\\", "\\\\")}\",\"mappings\":[{{\"column\":\"name\",\"field\":\"Name\"}}]}}");

        var preview = Cli(null, "--preview-table-form", map);
        Assert.Equal(0, preview.Code);
        Assert.Contains("Alice", preview.Text);
        // The preview prints a 64-hex-digit SHA-256 that must be echoed back with --confirm. If
        // the pattern does not match, Value is the empty string.
        var confirmation = System.Text.RegularExpressions.Regex.Match(preview.Text, "\"confirmationSha256\": \"([0-9A-Fa-f]{64})\"").Groups[1].Value;
        var fill = Cli(null, "--fill-table-form", map, "--confirm", confirmation);
        // Even with a confirmation, filling is licence-gated and exits 1.
        Assert.Equal(1, fill.Code);
        Assert.Contains(ProductPermissionService.PaidUnlockInstructions, fill.Text);
    }

    [Fact]
    public void OcrModelsAreListedFromTheToolsFolder()
    {
        // The tools folder holds an empty executable stub and one model file. These are enough for
        // listing, since nothing is run.
        Directory.CreateDirectory(P("tools/tessdata"));
        Write("tools/tesseract.exe", "");
        Write("tools/tessdata/eng.traineddata", "model");

        // The language reported in the JSON is "eng", the model file's name without its extension.
        var (code, text) = Cli(null, "--list-ocr-models", "--tools", P("tools"), "--json");
        Assert.Equal(0, code);
        Assert.Contains("\"language\": \"eng\"", text);
    }

    [Fact]
    public void PipelinePlansReadsItsReportAndRunsOnlyWithALicence()
    {
        // The pipeline has one PdfToText step and writes into the "run" folder.
        var pipeline = Write("pipeline.json", $"{{\"schemaVersion\":1,\"inputFiles\":[\"{TwoPagePdf().Replace("\\", "\\\\")}\"],\"outputDirectory\":\"{P("run").Replace("\\", "\\\\")}\",\"steps\":[{{\"operation\":\"PdfToText\"}}]}}");
        // Write does not create folders, so "run" must exist before the report is placed in it.
        Directory.CreateDirectory(P("run"));
        // A hand-made failed report with a fresh pipeline id. Its reportPath points to its own
        // file.
        var report = Write("run/report.json", $"{{\"pipelineId\":\"{Guid.NewGuid():N}\",\"status\":\"Failed\",\"reportPath\":\"{P("run/report.json").Replace("\\", "\\\\")}\",\"steps\":[{{\"sequence\":1,\"operation\":\"PdfToText\",\"status\":\"Failed\",\"outputFiles\":[]}}]}}");

        // The plan lists steps numbered from 1.
        Assert.Contains("1. PdfToText", Cli(null, "--pipeline-json", pipeline, "--plan").Text);
        Assert.Contains(ProductPermissionService.PaidUnlockInstructions, Cli(null, "--pipeline-json", pipeline).Text);
        // The report summary shows each step's operation with its status.
        Assert.Contains("PdfToText: Failed", Cli(null, "--pipeline-report", report).Text);
        // A checkpoint as a run leaves it, with nothing yet eligible for cleanup.
        var spec = System.Text.Json.JsonSerializer.Deserialize<ConversionPipelineSpec>(File.ReadAllText(pipeline), DesktopTaskImport.JsonOptions)!;
        PipelineCheckpointStore.Open(spec, resume: false).Dispose();
        Assert.Contains("Cleanup preview", Cli(null, "--pipeline-cleanup-preview", PipelineCheckpointStore.GetPath(spec)).Text);
    }

    [Fact]
    public void DeliveryManifestIsExportedFromAReportAndVerified()
    {
        Directory.CreateDirectory(P("root"));
        // The content "%PDF-1.4 delivered" is 18 ASCII bytes, matching the size recorded in the
        // validation result.
        var output = Write("root/letter.pdf", "%PDF-1.4 delivered");
        // One report row with schema version 3, holding a validation result with the file's path,
        // kind, size and a fingerprint taken from the file as it is now.
        var row = new { schemaVersion = 3, batchId = Guid.NewGuid(), sequence = 1, operation = "WordToPdf", status = "Succeeded",
            outputValidationResults = new[] { new ConversionOutputValidationResult(output, "File", 18, null, null, ConversionOutputFingerprintFactory.Create(output)) } };
        // Web defaults give camelCase property names, the casing used in report JSONL.
        Write("report.jsonl", System.Text.Json.JsonSerializer.Serialize(row, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)));

        Assert.Equal(0, Cli(null, "--export-delivery-manifest", P("manifest.json"), "--delivery-report", P("report.jsonl"), "--delivery-root", P("root")).Code);
        Assert.Equal(0, Cli(null, "--verify-delivery-manifest", P("manifest.json"), "--delivery-root", P("root")).Code);
        // Appending changes both the size and the content, so verification against the manifest
        // now exits 2.
        File.AppendAllText(output, " changed");
        Assert.Equal(2, Cli(null, "--verify-delivery-manifest", P("manifest.json"), "--delivery-root", P("root")).Code);
    }

    [Fact]
    public void PaidReviewsAndComparisonsAreRefused()
    {
        var pdf = TwoPagePdf();
        Write("manual.json", $"{{\"operation\":\"PdfToXlsx\",\"inputFiles\":[\"{pdf.Replace("\\", "\\\\")}\"],\"outputDirectory\":\"out\",\"pdfManualTableOptions\":{{\"coordinateSpace\":\"VisiblePdfPig\",\"regions\":[{{\"page\":1,\"left\":50,\"bottom\":600,\"right\":500,\"top\":800}}]}}}}");
        Write("organize.json", $"{{\"operation\":\"OrganizePdfPages\",\"inputFiles\":[\"{pdf.Replace("\\", "\\\\")}\"],\"outputDirectory\":\"out\",\"pageRange\":\"1,2\"}}");

        // A cell review over a manual-table request is licence-gated.
        Assert.Contains(ProductPermissionService.PaidUnlockInstructions, Cli(null, "--create-cell-review", P("review.json"), "--request-json", P("manual.json")).Text);
        // The comparison file is only an empty JSON object; what is checked is the refusal text.
        Assert.Contains(ProductPermissionService.PaidUnlockInstructions, Cli(null, "--align-pdf-comparison", Write("comparison.json", "{}"), "--output", P("aligned")).Text);
        // The duplicate scan fails whole, leaving the source as it was; the dual-OCR comparison
        // reports itself unavailable.
        Assert.Contains("重复页检查未完成", Cli(null, "--page-duplicate-review", P("duplicates.json"), "--request-json", P("organize.json")).Text);
        // Page 1 at 300 dpi in en-US, with results going to the "ocr" folder.
        Assert.Contains("双OCR引擎仅支持Modern", Cli(null, "--compare-ocr-engines", pdf, "--ocr-compare-page", "1", "--ocr-compare-dpi", "300", "--ocr-compare-language", "en-US", "--output", P("ocr")).Text);
    }
}
