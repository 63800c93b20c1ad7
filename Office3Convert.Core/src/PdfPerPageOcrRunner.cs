/*
 * Runs OCR one physical PDF page at a time and stores the result as a workspace folder holding a
 * combined document and a pages.json record. WriteAsync checks the request and any recognition
 * regions, and can load an earlier workspace through Load. It then walks every page: pages outside
 * the page range are carried over from the earlier result or the source, and selected pages each
 * go through the supplied convert delegate inside scoped rotation, region and segmentation
 * contexts. The combined text or PDF is written first, and its SHA-256 goes into pages.json, which
 * Load later compares against the document file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;

public static class PdfPerPageOcrRunner
{
    /// <summary>
    /// Reads pages.json from a workspace folder and rejects it unless the schema, operation, page
    /// count (1 to 500), numbering and text size all pass. Pages must be numbered exactly
    /// 1..PageCount in order, so an order of 1,3,2 fails SequenceEqual.
    /// </summary>
    public static PdfPerPageOcrDocument Load(string directory)
    {
        var path = Path.Combine(Path.GetFullPath(directory), "pages.json");
        // The size check runs before the file is read, so an oversized file is refused without
        // loading it; WriteAsync enforces the same 32 MiB limit when writing.
        if (new FileInfo(path).Length > 32L * 1024 * 1024)
            throw new InvalidDataException(UiText.T("逐页OCR文档超过32MiB。"));
        var document = JsonSerializer.Deserialize<PdfPerPageOcrDocument>(File.ReadAllText(path),
            DesktopTaskImport.JsonOptions) ??
            throw new InvalidDataException(UiText.T("逐页OCR文档为空。"));
        // Text lengths are summed as long so many large pages cannot overflow an int; the
        // 8,000,000 character cap matches the running total kept in WriteAsync.
        if (document.SchemaVersion != 1 || !PerPageOcrPolicy.Supports(document.Operation) ||
            document.PageCount is < 1 or > 500 || document.Pages == null ||
            document.Pages.Count != document.PageCount ||
            !document.Pages.Select(p => p.Page).SequenceEqual(Enumerable.Range(1, document.PageCount)) ||
            document.Pages.Any(p => p.Text == null || p.Parameters == null) ||
            document.Pages.Sum(p => (long)p.Text!.Length) > 8_000_000)
            throw new InvalidDataException(UiText.T("逐页OCR文档结构无效。"));
        // The combined document must still hash to the DocumentSha256 recorded at write time, so
        // an edited document.txt or document.pdf makes the whole workspace unusable.
        var inputPath = Path.Combine(directory,
            document.Operation == ConversionOperation.PdfOcrText ? "document.txt" : "document.pdf");
        if (ConversionInputFingerprint.Capture(inputPath).Sha256 !=
            document.DocumentSha256)
            throw new IOException(UiText.T("旧OCR文档已变化，不能复用。"));
        foreach (var page in document.Pages)
        {
            // Quality is optional per page, and retained source pages have none. When present it
            // must name the same input and source hash, carry an AttemptId in Guid "N" form (32
            // hex digits), and describe exactly this one page.
            var quality = page.Quality;
            if (quality != null && (quality.InputFile != document.InputFile ||
                quality.SourceSha256 != document.SourceSha256 ||
                !System.Guid.TryParseExact(quality.AttemptId, "N", out _) ||
                quality.Pages.Count != 1 || quality.Pages[0].PageNumber != page.Page))
                throw new InvalidDataException(UiText.T("旧OCR质量记录与源页不匹配。"));
            page.WordGeometry?.Validate(document, page);
        }
        return document;
    }

    /// <summary>
    /// Takes a single-PDF request, runs convert once per selected page into a temporary folder, and
    /// returns the quality records gathered in page order.
    /// </summary>
    internal static async Task<IReadOnlyList<OcrQualityMetrics>> WriteAsync(ConversionRequest request,
        string directory,
        Func<ConversionRequest, Action<OcrQualityMetrics>, CancellationToken, Task<IReadOnlyList<string>>> convert,
        Action<string> log, CancellationToken token)
    {
        PerPageOcrPolicy.Validate(request);
        if (request.InputFiles.Count != 1)
            throw new ArgumentException(UiText.T("逐页OCR结果每次对应一份PDF。"));
        var input = Path.GetFullPath(request.InputFiles[0]);
        // When any page has a recognition region, the source stays open with FileShare.Read for
        // the whole run, so other processes can read it but not write to it while regions are
        // bound to its hash.
        FileStream? pdfLock = request.PerPageOcrOptions.Pages.Any(p => p.RecognitionRegion != null)
            ? new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read) : null;
        try
        {
            // pdfLock is null when no region exists; the lifted comparison is then false and the
            // check is skipped.
            if (pdfLock?.Length > 256L * 1024 * 1024)
                throw new NotSupportedException(UiText.T("区域OCR源PDF安全上限256MiB。"));
            var sourceFingerprint = ConversionInputFingerprint.Capture(input);
            // Two readers open the same file: PdfSharp in import mode for copying pages into the
            // output, and PdfPig for extracting the text of retained pages.
            using var source = string.IsNullOrWhiteSpace(request.InputPassword)
                ? PdfReader.Open(input, PdfDocumentOpenMode.Import)
                : PdfReader.Open(input, request.InputPassword,
                    PdfDocumentOpenMode.Import);
            using var extractor = string.IsNullOrWhiteSpace(request.InputPassword)
                ? UglyToad.PdfPig.PdfDocument.Open(input)
                : UglyToad.PdfPig.PdfDocument.Open(input,
                    new UglyToad.PdfPig.ParsingOptions { Password = request.InputPassword });
            int count = source.PageCount;
            if (count > 500)
                throw new ArgumentException(UiText.T("逐页OCR最多处理500页。"));
            if (request.PerPageOcrOptions.Pages.Any(p => p.Page > count))
                throw new ArgumentException(UiText.T("逐页参数包含不存在的物理页。"));
            // selected holds zero-based page indexes, and an empty range selects every page for
            // recognition.
            var selected = (string.IsNullOrWhiteSpace(request.PageRange)
                ? PdfPageRangeParser.AllPageIndexes(count)
                : PdfPageRangeParser.ParsePageIndexes(request.PageRange, count)).ToHashSet();
            // selectedMap sums the raster area of regions on pages being rerun. A 2480x3508 region
            // adds 8,699,840 pixels, so 14 such pages total about 121.8 million and pass, but a
            // fifteenth reaches about 130.5 million and throws.
            long selectedMap = 0;
            foreach (var parameters in request.PerPageOcrOptions.Pages.Where(p => p.RecognitionRegion != null))
            {
                var region = parameters.RecognitionRegion!;
                if (!string.Equals(region.SourceSha256, sourceFingerprint.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    throw new IOException(UiText.T("OCR选区绑定的源PDF已变化，请重新选择区域。"));
                if (new FileInfo(input).Length > 256L * 1024 * 1024)
                    throw new NotSupportedException(UiText.T("区域OCR源PDF安全上限256MiB。"));
                var geometry = PdfManualTableGeometry.FromPage(source.Pages[parameters.Page - 1], count);
                // The region must match the raster size the page produces now: page size in points
                // times DPI over 72, rounded up. For example, 612 pt at 300 DPI gives 2550 pixels,
                // so a changed DPI or page box is rejected. Dpi is dereferenced with ! here, so
                // region pages are expected to carry a DPI.
                if (Math.Ceiling(geometry.Width * parameters.Dpi!.Value / 72.0) != region.RasterWidth ||
                    Math.Ceiling(geometry.Height * parameters.Dpi!.Value / 72.0) != region.RasterHeight)
                    throw new IOException(UiText.T("选区与当前页几何或DPI不一致，请重新选择区域。"));
                // Regions on pages outside the range still get the hash and geometry checks, but
                // they do not count toward the pixel budget.
                if (selected.Contains(parameters.Page - 1))
                    selectedMap += (long)region.RasterWidth * region.RasterHeight;
                if (selectedMap > 128_000_000L)
                    throw new NotSupportedException(UiText.T("区域OCR累计渲染超过1.28亿像素安全预算。"));
            }
            PdfPerPageOcrDocument? previous = null;
            var previousPath = request.PerPageOcrOptions.PreviousWorkspaceDirectory;
            if (!string.IsNullOrWhiteSpace(previousPath))
            {
                // Load applies its own structural and hash checks; the previous workspace must
                // also match this source hash, path (compared without case), page count and
                // operation.
                previous = Load(previousPath);
                if (previous.SourceSha256 != sourceFingerprint.Sha256 ||
                    !string.Equals(Path.GetFullPath(previous.InputFile), input,
                        StringComparison.OrdinalIgnoreCase) ||
                    previous.PageCount != count || previous.Operation != request.Operation)
                    throw new IOException(UiText.T("旧OCR结果与当前源指纹、页数或操作不一致。"));
                // For pages that carry parameters but are not rerun, the region and segmentation
                // mode must equal what the old result recorded, because the reused text was
                // produced with those settings.
                foreach (var parameters in request.PerPageOcrOptions.Pages.Where(p => p.Page - 1 is var index &&
                    !selected.Contains(index)))
                {
                    if (parameters.RecognitionRegion ==
                        previous.Pages[parameters.Page - 1].Parameters.RecognitionRegion &&
                        parameters.SegmentationMode ==
                        previous.Pages[parameters.Page - 1].Parameters.SegmentationMode)
                        continue;
                    throw new IOException(UiText.T("未重跑页的区域已变化，不能沿用旧识别结果；请将该页加入重跑范围。"));
                }
                // With Overwrite, the output folder is the output directory plus the policy folder
                // name; if that is the previous workspace itself, it would be replaced while still
                // being read, so the run is refused.
                if (request.OutputPolicy == OutputPathPolicy.Overwrite &&
                    string.Equals(Path.GetFullPath(previousPath!), Path.Combine(
                        Path.GetFullPath(request.OutputDirectory), PerPageOcrPolicy.OutputFolderName(request)),
                        StringComparison.OrdinalIgnoreCase))
                    throw new IOException(UiText.T("重跑不能覆盖作为输入的旧结果目录，请使用唯一名称或其他输出目录。"));
            }
            using PdfDocument? previousPdf = previous != null && request.Operation == ConversionOperation.PdfOcrSearchablePdf
                ? PdfReader.Open(Path.Combine(previousPath!, "document.pdf"), PdfDocumentOpenMode.Import) : null;
            // Pages of the previous searchable PDF are copied by index, so its page count must
            // equal the source's.
            if (previousPdf != null && previousPdf.PageCount != count)
                throw new InvalidDataException(UiText.T("旧OCR PDF页数与文档不一致。"));
            // output collects pages in physical order; temporary holds per-page conversion output
            // and is disposed when WriteAsync leaves.
            using var output = new PdfDocument();
            using var temporary = SecureTemporaryDirectory.Create("per-page-ocr");
            var pages = new List<PdfPerPageOcrPage>();
            var quality = new List<OcrQualityMetrics>();
            var aggregate = new StringBuilder();
            // total counts characters across retained and rerun pages together, against the same
            // 8,000,000 cap Load checks.
            long total = 0;
            for (int index = 0; index < count; index++)
            {
                token.ThrowIfCancellationRequested();
                int page = index + 1;
                if (!selected.Contains(index))
                {
                    // A retained page is taken from the previous workspace when one was loaded.
                    // Otherwise it is built from PdfPig's text layer with the effective parameters
                    // and no quality record.
                    var retained = previous?.Pages[index] ?? new PdfPerPageOcrPage
                    {
                        Page = page,
                        Text = extractor.GetPage(page).Text,
                        Parameters = PerPageOcrPolicy.Effective(request, page),
                    };
                    if (request.Operation == ConversionOperation.PdfOcrSearchablePdf)
                    {
                        // Searchable output copies the page from the previous PDF if present, else
                        // from the source. /UserUnit is copied explicitly so the page keeps its
                        // origin's scale factor.
                        var sourcePage = previousPdf?.Pages[index] ?? source.Pages[index];
                        var outputPage = output.AddPage(sourcePage);
                        if (sourcePage.Elements.ContainsKey("/UserUnit"))
                            outputPage.Elements.SetReal("/UserUnit",
                                sourcePage.Elements.GetReal("/UserUnit"));
                    }
                    log(string.Format("Per-page OCR physical page {0}: {1}.", page,
                        previous == null ? "source content retained without recognition" : "prior result retained without recognition"));
                    total += retained.Text.Length;
                    if (total > 8_000_000)
                        throw new InvalidDataException(UiText.T("逐页OCR文字超过800万字符。"));
                    pages.Add(retained);
                    if (retained.Quality != null) quality.Add(retained.Quality);
                    // Each page enters the combined text as a "--- Page N ---" line, its text and
                    // a blank line.
                    aggregate.AppendLine($"--- Page {page} ---").AppendLine(retained.Text).AppendLine();
                    continue;
                }
                // Each selected page becomes its own request writing into a "p<page>" folder
                // inside the temporary directory.
                var pageRequest = PerPageOcrPolicy.ForPage(request, page,
                    temporary.GetPath("p" + page));
                Directory.CreateDirectory(pageRequest.OutputDirectory);
                using var wordCapture = new OcrWordCapture();
                OcrQualityMetrics? capturedQuality = null;
                // convert reports quality through this callback; the local function keeps the last
                // reported value.
                void CaptureQuality(OcrQualityMetrics value) => capturedQuality = value;
                var manualRotation = PerPageOcrPolicy.Effective(request, page).ManualRotationDegrees;
                // These contexts are declared inside the loop body, so they stay in force through
                // the convert call and are disposed at the end of this iteration; their values are
                // read back below through the static members Region and Mode.
                using var rotationContext = new OcrManualRotationContext(manualRotation);
                using var recognitionRegionContext = new OcrRecognitionRegionContext(
                    PerPageOcrPolicy.Effective(request, page).RecognitionRegion);
                using var regionModeContext = new OcrRegionSegmentationContext(
                    PerPageOcrPolicy.Effective(request, page).SegmentationMode);
                var outputFiles = await convert(pageRequest, CaptureQuality, token).ConfigureAwait(false);
                // convert must report exactly one quality page, and it must be this physical page.
                if (capturedQuality == null || capturedQuality.Pages.Count != 1 ||
                    capturedQuality.Pages[0].PageNumber != page)
                    throw new InvalidDataException(UiText.T("OCR未返回对应源页的质量记录。"));
                // Stamps the input path, source hash and a fresh attempt id, which are exactly the
                // fields Load later checks on each page's quality.
                capturedQuality = capturedQuality with
                {
                    InputFile = input,
                    SourceSha256 = sourceFingerprint.Sha256,
                    AttemptId = System.Guid.NewGuid().ToString("N"),
                };
                if (recognitionRegionContext != null)
                {
                    // Copies the region held by the context onto every quality page when one is
                    // set.
                    var region = OcrRecognitionRegionContext.Region;
                    if (region != null)
                        capturedQuality = capturedQuality with {
                            Pages = capturedQuality.Pages.Select(item => item with {
                                RecognitionRegion = region }).ToArray() };
                }
                var regionMode = OcrRegionSegmentationContext.Mode;
                if (regionMode.HasValue) capturedQuality = capturedQuality with {
                    Pages = capturedQuality.Pages.Select(item => item with {
                        SegmentationMode = regionMode.Value }).ToArray() };
                // Records the manual rotation, with a review reason that differs when the page
                // kept its existing text and the rotation therefore was not applied.
                if (manualRotation.HasValue)
                    capturedQuality = capturedQuality with
                    {
                        Pages = capturedQuality.Pages.Select(item => item with
                        {
                            ManualRotationOverrideDegrees = manualRotation,
                            RotationReviewReason = item.PreservedExistingText
                                ? "ManualRotationNotAppliedExistingContentRetained"
                                : "ExplicitManualRotationOverride",
                        }).ToArray(),
                    };
                // Single throws unless convert returned exactly one file.
                var outputPath = outputFiles.Single();
                string text;
                if (request.Operation == ConversionOperation.PdfOcrText)
                {
                    text = File.ReadAllText(outputPath);
                    // Strips the converter's own page header so the combined text carries it only
                    // once; for example "--- Page 3 ---\nabc" becomes "abc".
                    var first = text.IndexOf('\n');
                    if (first >= 0 && text[..first].Trim() == $"--- Page {page} ---")
                        text = text[(first + 1)..];
                }
                else
                {
                    // A searchable page must come back as exactly one PDF page; it is appended to
                    // output, and its text is reread with PdfPig.
                    using var singlePageInput = PdfReader.Open(outputPath, PdfDocumentOpenMode.Import);
                    if (singlePageInput.PageCount != 1)
                        throw new InvalidDataException(UiText.T("选页OCR必须生成一页。"));
                    output.AddPage(singlePageInput.Pages[0]);
                    using var singlePageText = UglyToad.PdfPig.PdfDocument.Open(outputPath);
                    text = singlePageText.GetPage(1).Text;
                }
                var item = new PdfPerPageOcrPage
                {
                    Page = page, Text = text, Parameters = PerPageOcrPolicy.Effective(request, page),
                    Quality = capturedQuality,
                    WordGeometry = wordCapture.Bind(capturedQuality),
                };
                // Word geometry is checked here against a document holding only the source hash;
                // Load later checks it against the full document.
                item.WordGeometry?.Validate(new PdfPerPageOcrDocument
                {
                    SourceSha256 = sourceFingerprint.Sha256,
                }, item);
                log(string.Format("Per-page OCR physical page {0}: dpi={1}, language={2}, preprocessing={3}.",
                    page, item.Parameters.Dpi, capturedQuality.Language, item.Parameters.Preprocessing));
                total += item.Text.Length;
                if (total > 8_000_000)
                    throw new InvalidDataException(UiText.T("逐页OCR文字超过800万字符。"));
                pages.Add(item);
                if (item.Quality != null) quality.Add(item.Quality);
                aggregate.AppendLine($"--- Page {page} ---").AppendLine(item.Text).AppendLine();
            }
            // A last cancellation check and a recheck of the source fingerprint both come before
            // anything is written to directory.
            token.ThrowIfCancellationRequested();
            if (!sourceFingerprint.MatchesCurrent()) throw new IOException(UiText.T("OCR期间源文件已变化。"));
            Directory.CreateDirectory(directory);
            var destination = Path.Combine(directory,
                request.Operation == ConversionOperation.PdfOcrText ? "document.txt" : "document.pdf");
            if (request.Operation == ConversionOperation.PdfOcrText)
                await PlatformCompatibility.WriteAllTextAsync(destination, aggregate.ToString(),
                    Encoding.UTF8, token).ConfigureAwait(false);
            else
            {
                // Pages were copied one by one, so bookmarks are read from the source and applied
                // to the assembled output.
                var bookmarkOptions = PdfBookmarkProcessor.Read(source, token);
                PdfBookmarkProcessor.Apply(output, bookmarkOptions, token);
                output.Save(destination);
            }
            // The document is validated and then hashed, and that hash becomes DocumentSha256,
            // which Load compares on reuse.
            ConversionOutputValidator.Validate(request, [destination]);
            var perPage = new PdfPerPageOcrDocument
            {
                Operation = request.Operation,
                InputFile = input,
                SourceSha256 = sourceFingerprint.Sha256,
                PageCount = count,
                Pages = pages,
                DocumentSha256 = ConversionInputFingerprint.Capture(destination).Sha256,
            };
            var perPageJson = JsonSerializer.Serialize(perPage, new JsonSerializerOptions(
                DesktopTaskImport.JsonOptions) { WriteIndented = true });
            // The limit matches Load's 32 MiB read check. On failure the document file has already
            // been written, but pages.json has not.
            if (Encoding.UTF8.GetByteCount(perPageJson) > 32 * 1024 * 1024)
                throw new InvalidDataException(UiText.T("逐页OCR文档超过32MiB，未交付输出。"));
            await PlatformCompatibility.WriteAllTextAsync(Path.Combine(directory, "pages.json"), perPageJson,
                Encoding.UTF8, token).ConfigureAwait(false);
            return quality;
        }
        finally { pdfLock?.Dispose(); }
    }
}
