/*
 * Ties a manual-table conversion to an existing per-page OCR workspace and supplies its word boxes
 * in visible-page units. Open returns null when no OCR source is configured. Otherwise it holds
 * read-only streams on the workspace's inputs, compares the workspace fingerprint, loads the
 * workspace, and requires that it was produced from the same input path and SHA-256. Words turns
 * raster pixel boxes into page units scaled by the geometry, keeps words whose centre lies in the
 * region, and tags each with its provenance. Dispose releases the streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>
/// Carries everything needed to trace a word back to the OCR attempt and raster it came from.
/// </summary>
internal sealed record ManualTableOcrWordSource(
    string SourceSha256,
    int Page,
    string AttemptId,
    OcrEngineKind Engine,
    string Language,
    int Dpi,
    int RasterWidth,
    int RasterHeight,
    OcrLocatedWord Word)
{
    /// <summary>
    /// Words leaves GridRow and GridColumn at 0.
    /// </summary>
    public int GridRow { get; init; }
    public int GridColumn { get; init; }
}

/// <summary>转换出现前完成原绑定、证据和可用性校验，并在成功返回后持有读取锁。</summary>
internal sealed class PdfManualTableOcrSource : IDisposable
{
    /// <summary>
    /// Opened with FileShare.Read, so other handles may read these files but cannot open them for
    /// writing while the source is held.
    /// </summary>
    private readonly List<FileStream> _guards = [];
    private PdfPerPageOcrDocument? _document;

    internal static PdfManualTableOcrSource? Open(ConversionRequest request)
    {
        var reference = request.PdfManualTableOptions?.OcrSource;
        if (reference is null) return null;
        var source = new PdfManualTableOcrSource();
        try
        {
            // The streams are opened before the fingerprint is taken, so the content cannot change
            // between the check and later use.
            foreach (var input in Inputs(reference))
                source._guards.Add(new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read));
            if (Fingerprint(reference) != reference.Fingerprint)
                throw new IOException(UiText.T("绑定的原OCR工作区已变化，请重新选择并复核网格。"));
            source._document = PdfPerPageOcrRunner.Load(reference.Directory);
            // 比较源路径和内容指纹，避免拿另一份OCR为当前转换提供词框。
            if (!Path.GetFullPath(source._document.InputFile).Equals(
                    Path.GetFullPath(request.InputFiles.Single()), StringComparison.OrdinalIgnoreCase)
                || source._document.SourceSha256 != ConversionInputFingerprint.Capture(request.InputFiles.Single()).Sha256)
                throw new IOException(UiText.T("OCR工作区与当前原PDF指纹不一致。"));
            // On success the caller owns the streams; any failure above disposes whatever was
            // opened and rethrows.
            return source;
        }
        catch { source.Dispose(); throw; }
    }

    internal PdfManualTableWord[] Words(PdfTableRegion region, PdfManualTableGeometry geometry, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // SingleOrDefault also throws if the workspace lists the same page twice.
        var page = _document!.Pages.SingleOrDefault(p => p.Page == region.Page)
            ?? throw new ArgumentException(UiText.T("OCR工作区没有此物理页。"));
        var words = page.WordGeometry
            ?? throw new NotSupportedException(UiText.T("扫描网格需已有真实OCR词框，不能从原生文字或缺少坐标的结果编造。"));
        // 像素缩放只与光栅宽高有关。
        double scaleX = geometry.Width / words.RasterWidth;
        double scaleY = geometry.Height / words.RasterHeight;
        var recognized = words.RecognitionRegion;
        if (recognized is not null)
        {
            // Raster Y grows downward, so bottom = (RasterHeight − Top − Height) × scaleY flips
            // the box into page units, whose Y grows upward.
            double left = recognized.Left * scaleX, bottom = (words.RasterHeight - recognized.Top - recognized.Height) * scaleY;
            double right = (recognized.Left + recognized.Width) * scaleX, top = (words.RasterHeight - recognized.Top) * scaleY;
            // The grid may overshoot the recognized area by at most 0.01 units on any side.
            if (region.Left < left - .01 || region.Right > right + .01 ||
                region.Bottom < bottom - .01 || region.Top > top + .01)
                throw new ArgumentException(UiText.T("网格超出原区域OCR的确认范围，请先重新识别相应区域。"));
        }
        return words.Words.Select(word =>
        {
            // A word at X 100, Y 200, 50×20 px on a 1000-px-high raster with scale 0.5 gives left
            // 50, bottom 390, width 25, height 10 and centre (62.5, 395).
            double left = word.X * scaleX, targetBottom = (words.RasterHeight - word.Y - word.Height) * scaleY;
            double width = word.Width * scaleX, height = word.Height * scaleY, userY = targetBottom + height / 2;
            double x = left + width / 2;
            // Passes the centre X and Y, the left edge, the height and the right edge.
            return new PdfManualTableWord(word.Text, x, userY, left, height, left + width)
            {
                OcrSource = new ManualTableOcrWordSource(
                    _document!.SourceSha256, region.Page, words.AttemptId, page.Quality.Engine,
                    page.Quality.Language, words.Dpi, words.RasterWidth, words.RasterHeight, word)
            };
        }).Where(word => word.X >= region.Left && word.X <= region.Right && word.Y >= region.Bottom && word.Y <= region.Top)
          .OrderByDescending(word => word.Y).ThenBy(word => word.Left).ToArray();
    }

    /// <summary>
    /// A null reference yields no inputs.
    /// </summary>
    internal static IEnumerable<string> Inputs(PdfManualTableOcrReference? reference)
        => reference is null ? [] : PerPageOcrPolicy.AuxiliaryInputs(new PerPageOcrOptions { PreviousWorkspaceDirectory = reference.Directory });

    internal static string Fingerprint(PdfManualTableOcrReference reference) =>
        PerPageOcrPolicy.WorkspaceFingerprint(new PerPageOcrOptions { PreviousWorkspaceDirectory = reference.Directory });

    /// <summary>
    /// Disposes only the streams already opened, so it also works on a partly opened source.
    /// </summary>
    public void Dispose()
    {
        foreach (var stream in _guards) stream.Dispose();
    }
}
