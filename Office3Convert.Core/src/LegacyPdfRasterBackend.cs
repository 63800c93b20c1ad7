/*
 * Renders selected PDF pages to JPEG with an external ptj.exe, run inside a temporary folder for
 * each call, then either saves the pages as image files or rebuilds them into an image-only PDF.
 * RenderAsync and CompressAsync each create a Scratch folder and call RasterizeAsync.
 * RasterizeAsync checks and copies the tool assets, writes the chosen pages to input.pdf, runs the
 * tool under a timeout and returns checked page JPEGs paired with 1-based source page numbers.
 * EffectiveDpi feeds the same resolution to the tool and to PDF page sizing, so pages keep their
 * physical size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Office3Convert.Contracts;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;

public sealed class LegacyPdfRasterBackend
{
    private readonly IToolRunner _runner;

    /// <summary>
    /// Win32 call used by GetAsciiPath to get the short form of a path; it returns 0 on failure and
    /// otherwise the length of the text it wrote.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string path, StringBuilder buffer, int length);

    /// <summary>
    /// A null runner falls back to a new ToolRunner, so _runner is never null.
    /// </summary>
    public LegacyPdfRasterBackend(IToolRunner? runner = null) => _runner = runner ?? new ToolRunner();

    /// <summary>
    /// Returns the full output paths in page order. All names are built and checked before the
    /// destination folder is created or any file is written, so a naming error leaves the
    /// destination untouched.
    /// </summary>
    public async Task<IReadOnlyList<string>> RenderAsync(ConversionRequest request, string input, string destination,
        PdfImageFormat format, Action<string> log, CancellationToken cancellationToken)
    {
        using var scratch = new Scratch();
        var pages = await RasterizeAsync(request, input, scratch.Path, log, cancellationToken).ConfigureAwait(false);
        // Every format other than Jpeg gets ".png" here and the PNG encoder in WriteImage, so the
        // extension and the encoding stay in step.
        string extension = format == PdfImageFormat.Jpeg ? ".jpg" : ".png";
        string[] names = pages.Select(page => Path.Combine(destination,
            PdfImageRenderer.BuildPageFileName(request.ImageFileNamePattern, PathHelpers.SafeFileStem(input),
                page.SourceNumber, extension))).ToArray();
        // The comparison ignores case because "Page.png" and "page.png" name the same file on
        // Windows, and the second page would overwrite the first; a pattern that gives two pages
        // one name is rejected outright.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            throw new InvalidOperationException("Image file name pattern produces duplicate outputs; include {page}.");

        Directory.CreateDirectory(destination);
        for (int i = 0; i < pages.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // names[i] belongs to pages[i] because both were built from the same ordered page
            // list.
            WriteImage(pages[i].Path, names[i], format, request.ImageGrayscale, request.JpegQuality);
            // Reports pages done, the total and the source page number; for example, the third of
            // five selected pages, taken from page 9, reports 3, 5 and 9.
            ConversionProgressContext.Report("Rendering", i + 1, pages.Count, pages[i].SourceNumber);
        }

        // The tool only emits JPEG, so a PNG output is a lossless copy of already lossy pixels.
        log("Legacy raster output comes from JPEG pages; PNG wrapping does not restore lossless pixels.");
        return names;
    }

    /// <summary>
    /// Builds a new PDF in which each selected page is one full-page image, writes it to output and
    /// returns that path.
    /// </summary>
    public async Task<string> CompressAsync(ConversionRequest request, string input, string output, Action<string> log,
        CancellationToken cancellationToken)
    {
        using var scratch = new Scratch();
        var pages = await RasterizeAsync(request, input, scratch.Path, log, cancellationToken).ConfigureAwait(false);
        using PdfDocument document = new PdfDocument();
        for (int i = 0; i < pages.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string image = pages[i].Path;
            if (request.ImageGrayscale)
            {
                // The grayscale copy is named by loop index and lives in scratch, so it is deleted
                // with the rest of the intermediate files.
                string gray = Path.Combine(scratch.Path, "gray-" + i + ".jpg");
                WriteImage(image, gray, PdfImageFormat.Jpeg, true, request.JpegQuality);
                image = gray;
            }

            using XImage picture = XImage.FromFile(image);
            PdfPage page = document.AddPage();
            // Converts pixels back to points at the DPI used for rendering; a page rendered 1224
            // pixels wide at 144 DPI becomes 1224 × 72 / 144 = 612 points, its original width.
            page.Width = XUnit.FromPoint(picture.PixelWidth * 72d / EffectiveDpi(request));
            page.Height = XUnit.FromPoint(picture.PixelHeight * 72d / EffectiveDpi(request));
            using XGraphics graphics = XGraphics.FromPdfPage(page);
            graphics.DrawImage(picture, 0, 0, page.Width.Point, page.Height.Point);
        }

        document.Save(output);
        log("Legacy raster compression preserves page appearance; the result does not retain native searchable text.");
        // Raster pages can outgrow a text-based source, so the sizes are compared once the file is
        // saved.
        if (new FileInfo(output).Length >= new FileInfo(input).Length)
            log("Warning: raster PDF output is larger than the source; use PDF optimize to retain vector text.");
        return output;
    }

    /// <summary>
    /// Produces one validated JPEG per selected page, in selection order. Every file lives under
    /// scratch and is valid only until the caller disposes its Scratch.
    /// </summary>
    private async Task<IReadOnlyList<RasterPage>> RasterizeAsync(ConversionRequest request, string input, string scratch,
        Action<string> log, CancellationToken token)
    {
        // A non-null message means the tool assets are missing or do not match, so nothing is
        // extracted or run.
        string? assetError = LegacyPdfRasterSupport.CheckAssets(request.ToolsDirectory);
        if (assetError is not null) throw new InvalidOperationException(assetError);
        // The tool gets an ASCII form of the scratch path, while .NET keeps using the original
        // path; both refer to the same folder.
        string tools = GetAsciiPath(scratch);
        // Each certified asset is copied into the new scratch folder, so the tool runs from a
        // folder holding only this job's files.
        foreach (string file in LegacyPdfRasterSupport.CertifiedAssets.Keys)
            File.Copy(Path.Combine(request.ToolsDirectory, file), Path.Combine(scratch, file));

        // An empty or whitespace-only password opens the file without one.
        using var source = string.IsNullOrWhiteSpace(request.InputPassword)
            ? PdfReader.Open(input, PdfDocumentOpenMode.Import)
            : PdfReader.Open(input, request.InputPassword, PdfDocumentOpenMode.Import);
        // Indexes are zero-based and come back in the order the range gives; with no range, every
        // page is selected.
        var indexes = string.IsNullOrWhiteSpace(request.PageRange)
            ? PdfPageRangeParser.AllPageIndexes(source.PageCount)
            : PdfPageRangeParser.ParsePageIndexes(request.PageRange!, source.PageCount);
        using (var selected = new PdfDocument())
        {
            // PdfSharp stores the version as major × 10 + minor, so 14 writes a PDF 1.4 file.
            selected.Version = 14;
            foreach (int index in indexes)
            {
                token.ThrowIfCancellationRequested();
                selected.AddPage(source.Pages[index]);
            }

            // The tool names its output after this input file, which is why pages are later read
            // back as input-NNN.jpg.
            selected.Save(Path.Combine(scratch, "input.pdf"));
        }

        string raw = Path.Combine(scratch, "raw");
        Directory.CreateDirectory(raw);
        // The linked source fires on caller cancellation or after the timeout, which defaults to
        // 300 seconds when the setting is zero or negative.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(request.WorkerTimeoutSeconds > 0 ? request.WorkerTimeoutSeconds : 300));
        log("Rendering with isolated legacy ptj backend (Win7 compatible).");
        try
        {
            // The output folder carries a trailing backslash, and the JPEG quality is clamped to
            // 1..100 before it is passed.
            var result = await _runner.RunAsync(Path.Combine(tools, "ptj.exe"), new[]
            {
                "-i", Path.Combine(tools, "input.pdf"), "-o", Path.Combine(tools, "raw") + "\\",
                "-r", EffectiveDpi(request).ToString(CultureInfo.InvariantCulture),
                "-q", PlatformCompatibility.Clamp(request.JpegQuality, 1, 100).ToString(CultureInfo.InvariantCulture), "-s"
            }, tools, timeout.Token).ConfigureAwait(false);
            if (!result.Succeeded)
                throw new InvalidOperationException("Legacy PDF renderer failed with exit code " + result.ExitCode + ".");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reaching here means only the linked timeout fired, not the caller's token, so the
            // cancellation is reported as a timeout.
            throw new TimeoutException("Legacy PDF renderer exceeded the configured timeout.");
        }

        // A page count that differs from the selection means pages are missing or extra, so the
        // result is rejected before files are matched one by one.
        if (Directory.GetFiles(raw, "*.jpg").Length != indexes.Count)
            throw new InvalidDataException("Legacy PDF renderer returned an incomplete page set.");
        var pages = new List<RasterPage>();
        for (int i = 0; i < indexes.Count; i++)
        {
            // The position in the selection, not the source page, sets the name; the first
            // selected page is input-001.jpg, even if it was page 7.
            string path = Path.Combine(raw, "input-" + (i + 1).ToString("000", CultureInfo.InvariantCulture) + ".jpg");
            if (!File.Exists(path)) throw new InvalidDataException("Legacy PDF renderer omitted a selected page.");
            using var stream = File.OpenRead(path);
            // Decoding the first frame with OnLoad reads the whole image while the stream is open,
            // proving the file is a readable image with real dimensions.
            var image = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            if (image.PixelWidth <= 0 || image.PixelHeight <= 0)
                throw new InvalidDataException("Legacy renderer returned an invalid image.");
            // The record keeps the scratch path and the 1-based source page, e.g. index 4 becomes
            // page 5.
            pages.Add(new RasterPage(path, indexes[i] + 1));
        }

        return pages;
    }

    /// <summary>
    /// A JPEG without grayscale is copied byte for byte, so quality is ignored. Every other case
    /// decodes the first frame, optionally converts it to 8-bit gray, and re-encodes it as JPEG at
    /// the clamped quality or as PNG, overwriting output.
    /// </summary>
    private static void WriteImage(string input, string output, PdfImageFormat format, bool gray, int quality)
    {
        if (format == PdfImageFormat.Jpeg && !gray) { File.Copy(input, output, true); return; }
        using var stream = File.OpenRead(input);
        var source = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        System.Windows.Media.Imaging.BitmapSource bitmap = source;
        if (gray) bitmap = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap,
            System.Windows.Media.PixelFormats.Gray8, null, 0);
        System.Windows.Media.Imaging.BitmapEncoder encoder =
            format == PdfImageFormat.Jpeg ? new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = PlatformCompatibility.Clamp(quality, 1, 100) } :
            new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var target = File.Create(output);
        encoder.Save(target);
    }

    /// <summary>
    /// Zero or negative gives 144 DPI; anything else is clamped to 36..1200, so 2000 becomes 1200.
    /// </summary>
    private static int EffectiveDpi(ConversionRequest request) =>
        request.PdfImageDpi <= 0 ? 144 : PlatformCompatibility.Clamp(request.PdfImageDpi, 36, 1200);

    /// <summary>
    /// Returns the path unchanged when every character is ASCII; otherwise it asks Windows for the
    /// short path and fails if the call returns 0 or the result still holds non-ASCII characters.
    /// </summary>
    private static string GetAsciiPath(string path)
    {
        if (path.All(c => c < 128)) return path;
        var sb = new StringBuilder(32768);
        if (GetShortPathName(path, sb, sb.Capacity) == 0 || sb.ToString().Any(c => c >= 128))
            throw new InvalidOperationException("The legacy renderer needs an ASCII temporary directory; configure an accessible ASCII TEMP location.");
        return sb.ToString();
    }

    /// <summary>
    /// Path is the scratch JPEG; SourceNumber is the 1-based page number in the source PDF, used
    /// for file names and progress.
    /// </summary>
    private sealed record RasterPage(string Path, int SourceNumber);

    /// <summary>
    /// Owns a folder under the system temp path with a random GUID name, created on construction
    /// and deleted recursively on disposal.
    /// </summary>
    private sealed class Scratch : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Office3LegacyRaster",
            Guid.NewGuid().ToString("N"));

        public Scratch() => Directory.CreateDirectory(Path);

        public void Dispose()
        {
            // Errors during deletion are swallowed so an exception from cleanup cannot replace the
            // result or the exception of the conversion.
            try { Directory.Delete(Path, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
