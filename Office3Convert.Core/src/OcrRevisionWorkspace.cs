/*
 * Builds a corrected searchable PDF from an OCR per-page workspace by rendering each source page
 * to PNG, placing it as a full-page image and overlaying a near-invisible text layer that holds
 * the revised text, or the original OCR text when a page has no revision. The PDF is saved to a
 * staging directory, its text layer is re-extracted with PdfPig and compared with the expected
 * text ignoring whitespace, then validated and only then committed through the output transaction.
 * Source files stay open with read sharing for the whole export. A second class picks an OCR
 * engine adapter, returning Tesseract when it can be created and otherwise throwing an exception
 * that says why no engine fits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Office3Convert.Core;

public static class OcrCorrectedPdfExporter
{
    public static async Task<string> ExportAsync(OcrTextCorrectionDocument correction, string path, string toolsDirectory, string? inputPassword = null, OutputPathPolicy policy = OutputPathPolicy.UniqueName, CancellationToken token = default, IProgress<string>? progress = null)
    {
        token.ThrowIfCancellationRequested();
        path = Path.GetFullPath(path);
        OutputNameValidator.ValidateLeaf(Path.GetFileName(path), "corrected searchable PDF");
        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(UiText.T("修订可搜索PDF须保存为PDF。"));
        // The separator appended to the workspace path keeps a sibling such as C:\w2\a.pdf from
        // matching workspace C:\w, while anything under C:\w\ is refused.
        if (path.StartsWith(Path.GetFullPath(correction.WorkspaceDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("新PDF须放在原自动识别工作区之外。"));
        ToolPathPolicy.DemandCompatible(new ConversionRequest { Operation = ConversionOperation.PdfOcrSearchablePdf, InputFiles = new[] { correction.InputFile }, OutputDirectory = Path.GetDirectoryName(path)!, ToolsDirectory = toolsDirectory, OutputFileName = Path.GetFileName(path), InputPassword = inputPassword });
        // The input PDF comes first, followed by the workspace's auxiliary inputs; duplicates are
        // dropped case-insensitively, so the same file is neither opened twice nor passed twice to
        // the transaction.
        string[] sources = new[] { correction.InputFile }.Concat(PerPageOcrPolicy.AuxiliaryInputs(new PerPageOcrOptions { PreviousWorkspaceDirectory = correction.WorkspaceDirectory })).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        List<FileStream> streams = new();
        try
        {
            // FileShare.Read lets others read these files but refuses writers until the streams
            // are disposed in the finally block.
            foreach (string file in sources) streams.Add(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read));
            PdfPerPageOcrDocument document = OcrTextCorrectionStore.ReadOriginal(correction);
            IReadOnlyList<PdfCropPageSize> inputSizes = PdfCropProcessor.PageSizes(correction.InputFile, inputPassword);
            // Page sizes are indexed by page number below, so a count mismatch would either
            // misplace sizes or index past the list.
            if (inputSizes.Count != document.PageCount) throw new IOException(UiText.T("源PDF页数与工作区不一致。"));
            using SecureTemporaryDirectory working = SecureTemporaryDirectory.Create("corrected-searchable");
            using ConversionOutputTransaction transaction = new(Path.GetDirectoryName(path)!, policy, sources);
            string staged = Path.Combine(transaction.StagingDirectory, Path.GetFileName(path));
            Directory.CreateDirectory(transaction.StagingDirectory);
            Office3PdfFontResolver.EnsureInitialized();
            using PdfSharp.Pdf.PdfDocument output = new();
            foreach (PdfPerPageOcrPage page in document.Pages)
            {
                token.ThrowIfCancellationRequested(); progress?.Report(UiText.F($"生成修订可搜索PDF：第{page.Page}/{document.PageCount}页。"));
                // SingleOrDefault throws if two revisions name the same page, so at most one
                // revision per page is accepted.
                string text = correction.Revisions.SingleOrDefault(revision => revision.Page == page.Page)?.Text ?? page.Text;
                if (text.Length > 100_000) throw new InvalidDataException(UiText.T("单页修订正文超过10万字符，请改用TXT或分段整理。"));
                // Pages whose parameters carry no DPI are rendered at 144.
                int dpi = page.Parameters.Dpi ?? 144;
                PdfCropPageSize source = inputSizes[page.Page - 1];
                // Pixel area is width and height in points scaled by dpi/72; an A4 page of 595 by
                // 842 points at 144 DPI gives about 1190 × 1684, roughly 2.0 million pixels, while
                // the same page at 600 DPI gives about 34.8 million and is rejected.
                if (source.WidthPoints * dpi / 72d * source.HeightPoints * dpi / 72d > 16_000_000d) throw new InvalidDataException(UiText.T("修订PDF单页渲染超过1600万像素，请降低逐页工作区DPI后重新生成。"));
                ConversionEngine engine = new();
                // A new engine renders just this page into the temporary directory, and Single
                // below requires exactly one PNG from it.
                ConversionResult rendered = await engine.ConvertAsync(new ConversionRequest { Operation = ConversionOperation.PdfToPng, InputFiles = new[] { correction.InputFile }, OutputDirectory = working.Path, ToolsDirectory = toolsDirectory, InputPassword = inputPassword, PageRange = page.Page.ToString(CultureInfo.InvariantCulture), PdfImageDpi = dpi, OutputPolicy = OutputPathPolicy.UniqueName }, null, token).ConfigureAwait(false);
                using var image = XImage.FromFile(rendered.OutputFiles.Single());
                PdfPage target = output.AddPage();
                target.Width = XUnit.FromPoint(source.WidthPoints);
                target.Height = XUnit.FromPoint(source.HeightPoints);
                using var graphics = XGraphics.FromPdfPage(target);
                // The bitmap is stretched to the page size in points, so its pixel density follows
                // the chosen DPI, not the page size.
                graphics.DrawImage(image, 0, 0, target.Width.Point, target.Height.Point);
                DrawText(graphics, text, target.Width.Point, target.Height.Point, token);
            }
            token.ThrowIfCancellationRequested(); output.Save(staged);
            // The check looks pages up by their workspace page number and repeats the text
            // selection from the drawing loop, so a glyph that the font cannot carry through
            // extraction fails the export before anything is published.
            using (UglyToad.PdfPig.PdfDocument check = UglyToad.PdfPig.PdfDocument.Open(staged))
                foreach (PdfPerPageOcrPage page in document.Pages)
                {
                    token.ThrowIfCancellationRequested();
                    string expected = correction.Revisions.SingleOrDefault(revision => revision.Page == page.Page)?.Text ?? page.Text;
                    if (ByValue(check.GetPage(page.Page).Text) != ByValue(expected)) throw new InvalidDataException(UiText.T("修订文字层抽取核验失败，未发布PDF；请检查不支持字符或改用TXT。"));
                }
            ConversionOutputValidator.Validate(new ConversionRequest { Operation = ConversionOperation.PdfOcrSearchablePdf, InputFiles = new[] { correction.InputFile }, OutputDirectory = transaction.StagingDirectory, ToolsDirectory = toolsDirectory }, new[] { staged });
            // The original workspace is read again and the result discarded; if that read throws,
            // the export stops before the commit.
            _ = OcrTextCorrectionStore.ReadOriginal(correction);
            token.ThrowIfCancellationRequested();
            // Commit receives only the staged file, and Single expects it to report exactly one
            // final path.
            return transaction.Commit(new[] { staged }).Single();
        }
        finally { foreach (FileStream stream in streams) stream.Dispose(); }
    }
    /// <summary>
    /// Tries font sizes from largest to smallest and draws with the first one whose wrapped lines
    /// fit the page height, throwing when even 2 points does not fit.
    /// </summary>
    private static void DrawText(XGraphics graphics, string text, double width, double height, CancellationToken token)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Text is drawn at x and y offset 4, so the 8-point reduction leaves a 4-point margin on
        // each side.
        double margin = 8, available = width - margin, availableHeight = height - margin;
        if (available <= 0 || availableHeight <= 0) throw new InvalidDataException(UiText.T("源PDF可见页面过小，无法放入修订文字层。"));
        foreach (double candidateFont in new[] { 10d, 8, 6, 4, 2 })
        {
            token.ThrowIfCancellationRequested();
            XFont candidate = new("Office3ConvertOcr", candidateFont);
            List<string> candidateLines = new(); StringBuilder line = new();
            // CRLF and lone CR both become a single newline, so each source line break yields
            // exactly one row.
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            for (int index = 0; index < normalized.Length; index++)
            {
                char c = normalized[index]; token.ThrowIfCancellationRequested();
                if (c == '\n') { candidateLines.Add(line.ToString()); line.Clear(); continue; }
                string item = c == '\t' ? "    " : c.ToString();
                // Wrapping is per character: the line is measured together with the next
                // character, and once the width would pass the limit the current line is closed,
                // but a line always keeps at least one character even if that character alone is
                // too wide.
                if (line.Length > 0 && graphics.MeasureString(line.ToString() + item, candidate).Width > available) { candidateLines.Add(line.ToString()); line.Clear(); }
                line.Append(item);
            }
            candidateLines.Add(line.ToString());
            // At 10 points a row is 12.5 points high, so an 842-point page with 834 points
            // available holds 66 rows (825 points) before the next smaller size is tried.
            double rowHeight = candidateFont * 1.25;
            if (candidateLines.Count * rowHeight > availableHeight) continue;
            // An alpha of 1 out of 255 leaves the glyphs practically invisible over the page image
            // while keeping them in the content stream for search and extraction.
            XSolidBrush brush = new(XColor.FromArgb(1, 0, 0, 0));
            for (int i = 0; i < candidateLines.Count; i++) { token.ThrowIfCancellationRequested(); graphics.DrawString(candidateLines[i], candidate, brush, new XRect(4, 4 + i * rowHeight, available, rowHeight), XStringFormats.TopLeft); }
            return;
        }
        throw new InvalidDataException(UiText.T("修订正文不能安全容纳在原页大小中，请导出TXT或精简本页文字。"));
    }
    /// <summary>
    /// Removes every whitespace character, so line wrapping, tab expansion and spacing differences
    /// introduced by drawing do not affect the comparison.
    /// </summary>
    internal static string ByValue(string value) => new(value.Where(character => !char.IsWhiteSpace(character)).ToArray());
}

public static class OcrEngineSelector
{
    /// <summary>
    /// Tesseract wins whenever it is available; Windows is chosen only without it, and null means
    /// neither can be used.
    /// </summary>
    public static OcrEngineKind? SelectPreferredEngine(bool windowsAvailable, bool tesseractAvailable) => tesseractAvailable ? OcrEngineKind.Tesseract : windowsAvailable ? OcrEngineKind.Windows : null;

    public static bool IsAvailable(string toolsDirectory, string languageTag)
        => TesseractOcrEngineAdapter.GetAvailability(toolsDirectory, languageTag).Available;

    public static IOcrEngineAdapter Create(string toolsDirectory, string languageTag, IToolRunner toolRunner)
        => Create(toolsDirectory, languageTag, OcrEnginePreference.Auto, toolRunner);

    public static IOcrEngineAdapter Create(string toolsDirectory, string languageTag, OcrEnginePreference preference, IToolRunner toolRunner)
    {
        if (!Enum.IsDefined(typeof(OcrEnginePreference), preference))
            throw new InvalidOperationException("The OCR engine preference is invalid.");
        TesseractOcrEngineAdapter? tesseract = TesseractOcrEngineAdapter.TryCreate(toolsDirectory, languageTag, toolRunner);
        // This test precedes the Windows preference check, so with region segmentation active an
        // explicit Windows request gets NotSupportedException rather than
        // InvalidOperationException.
        if (OcrRegionSegmentationContext.Mode.HasValue && (preference == OcrEnginePreference.Windows || tesseract is null))
            throw new NotSupportedException(UiText.T("区域分段只支持可用的Tesseract，不能使用或回退到Windows OCR。"));
        // Reaching this point with a Windows preference always throws; this method never returns a
        // Windows adapter.
        if (preference == OcrEnginePreference.Windows)
            throw new InvalidOperationException("The explicitly requested Windows OCR engine is unavailable on this runtime.");
        if (preference == OcrEnginePreference.Tesseract)
            return tesseract ?? throw new InvalidOperationException("The explicitly requested Tesseract OCR engine is unavailable: " + TesseractOcrEngineAdapter.GetAvailability(toolsDirectory, languageTag).Details);
        if (tesseract != null) return tesseract;
        // In Auto mode without Tesseract, a configured user-words path turns the failure into
        // NotSupportedException; otherwise the generic unavailable error follows with Tesseract's
        // details.
        if (OcrUserWordsContext.WordsPath != null)
            throw new NotSupportedException(UiText.T("自定义词表需要可用的Tesseract；不能回退到不支持词表的引擎。"));
        TesseractAvailability availability = TesseractOcrEngineAdapter.GetAvailability(toolsDirectory, languageTag);
        throw new InvalidOperationException("No OCR engine is available. Windows OCR could not satisfy the requested language, and Tesseract is unavailable: " + availability.Details);
    }
}

/// <summary>
/// Carries the output path, format, page and word counts, a skipped flag and the source SHA-256 of
/// one layout export; being a record, two results compare equal when all fields match.
/// </summary>
public sealed record OcrLayoutExportResult(string OutputPath, OcrLayoutFormat Format, int PageCount, int WordCount, bool Skipped, string SourceSha256);

public sealed record OcrLayoutPreview(int PageCount, int WordCount, string SourceSha256);
