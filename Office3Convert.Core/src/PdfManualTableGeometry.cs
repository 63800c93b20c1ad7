/*
 * Loads one page's visible geometry from a PDF and converts points from raw PDF space or PdfPig
 * page space into visible-page units. The visible box is the intersection of MediaBox and CropBox,
 * turned by the page rotation and scaled by UserUnit. PdfManualTableParsingSource gives the parser
 * a file path: the input itself, or a temporary copy in which every UserUnit strictly between 0
 * and 1 is set to 1. Regions are mapped through FromPdfPig, then FromRaw, and are then checked
 * against Width and Height.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Office3Convert.Core;

/// <summary>解析器实际加载的PDF；必要时写出规范化UserUnit的临时副本。</summary>
internal sealed class PdfManualTableParsingSource : IDisposable
{
    /// <summary>
    /// Stays null when the original file is used, so Dispose has nothing to release.
    /// </summary>
    private SecureTemporaryDirectory? _temporary;

    /// <summary>
    /// Starts as the input, so the early return below leaves the caller reading the original file.
    /// </summary>
    public string Path { get; private set; }

    public PdfManualTableParsingSource(string input, string password, CancellationToken token)
    {
        Path = input;
        token.ThrowIfCancellationRequested();
        // 先判定是否需要规范化；无需修改时直接使用原文件。
        using var probe = PdfReader.Open(input, password ?? "", PdfDocumentOpenMode.Import);
        // Only values strictly between 0 and 1 trigger a rewrite: 0.5 is rewritten, while 1, 2 or
        // a missing entry leave the file untouched.
        if (!probe.Pages.Cast<PdfPage>().Any(page => page.Elements.ContainsKey("/UserUnit")
                                                  && page.Elements.GetReal("/UserUnit") is > 0 and < 1))
            return;
        using var document = PdfReader.Open(input, password ?? "", PdfDocumentOpenMode.Modify);
        _temporary = SecureTemporaryDirectory.Create("manual-table-parser");
        try
        {
            foreach (var page in document.Pages)
            {
                token.ThrowIfCancellationRequested();
                if (page.Elements.ContainsKey("/UserUnit") && page.Elements.GetReal("/UserUnit") is > 0 and < 1)
                    page.Elements.SetReal("/UserUnit", 1);
            }
            // Path is switched only after every page is adjusted; if saving or cancellation
            // throws, the catch drops the temporary directory and rethrows, so no half-built
            // source escapes.
            Path = _temporary.GetPath("parser.pdf");
            document.Save(Path); token.ThrowIfCancellationRequested();
        }
        catch { _temporary.Dispose(); _temporary = null; throw; }
    }

    public void Dispose() => _temporary?.Dispose();
}

/// <summary>单页几何快照。</summary>
public sealed record PdfManualTableGeometry(
    double Left, double Bottom, double CropWidth, double CropHeight, double UserUnit, int Rotation, int PageCount)
{
    /// <summary>
    /// Rotation 90 or 270 swaps the axes: a 600×800 crop with rotation 90 and UserUnit 2 gives
    /// Width 1600 and Height 1200.
    /// </summary>
    public double Width => (Rotation is 90 or 270 ? CropHeight : CropWidth) * UserUnit;
    public double Height => (Rotation is 90 or 270 ? CropWidth : CropHeight) * UserUnit;

    public static PdfManualTableGeometry Load(string input, int pageNumber, string? password = null)
    {
        using var stream = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The file size is checked before PDFsharp parses anything.
        if (stream.Length > 256L * 1024 * 1024) throw new InvalidDataException(UiText.T("人工表格源PDF最多256MiB。"));
        using var document = PdfReader.Open(stream, password ?? "", PdfDocumentOpenMode.Import);
        // pageNumber is 1-based; FromPage receives the 0-based page.
        if (document.PageCount > 10_000 || pageNumber < 1 || pageNumber > document.PageCount)
            throw new ArgumentException(UiText.T("人工表格物理页不存在或超过10000页。"));
        return FromPage(document.Pages[pageNumber - 1], document.PageCount);
    }

    /// <summary>从PDFsharp页拷贝几何；返回值不持有PdfPage。</summary>
    internal static PdfManualTableGeometry FromPage(PdfPage page, int pageCount)
    {
        var mediaBox = page.MediaBox;
        // CropBoxReadOnly, because the CropBox getter adds an empty /CropBox to a page that has none.
        var cropBox = page.CropBoxReadOnly;
        // A missing or degenerate crop box falls back to the full media box.
        if (cropBox.Width <= 0 || cropBox.Height <= 0) cropBox = mediaBox;
        // Media 0,0–612,792 and crop 10,10–700,700 intersect to left 10, bottom 10, right 612, top
        // 700, giving a 602×690 visible box.
        double left = Math.Max(mediaBox.X1, cropBox.X1), bottom = Math.Max(mediaBox.Y1, cropBox.Y1);
        double right = Math.Min(mediaBox.X2, cropBox.X2), top = Math.Min(mediaBox.Y2, cropBox.Y2);

        // PDF字典中/UserUnit的规范类型是Real；不得用IntegerValueOrDefault把非整数降级成1。
        double userUnit = page.Elements.ContainsKey("/UserUnit") ? page.Elements.GetReal("/UserUnit") : 1;
        // Brings negative angles into 0–359, so −90 becomes 270.
        int rotation = ((page.Rotate % 360) + 360) % 360;
        var geometry = new PdfManualTableGeometry(
            left, bottom, right - left, top - bottom, userUnit, rotation, pageCount);
        // Boxes that don't overlap give a negative width and fail the check for at least one unit;
        // non-right-angle rotations are rejected here, so FromRaw's default branch is only a
        // guard.
        if (((double[])[left, bottom, right, top, userUnit, geometry.Width, geometry.Height])
                .Any(value => double.IsNaN(value) || double.IsInfinity(value)) || userUnit is < 0.01 or > 100 ||
            rotation is not (0 or 90 or 180 or 270) ||
            geometry.Width is < 1 or > 100_000 || geometry.Height is < 1 or > 100_000)
            throw new InvalidDataException(UiText.T("人工表格可见页几何无效或超过支持范围。"));
        return geometry;
    }

    /// <summary>
    /// Same geometry after a save and reopen: PDFsharp writes reals with three decimals (595.2756
    /// reads back as 595.276), so sizes and UserUnit may differ by up to 0.02, as in the spread and
    /// poster checks; rotation and page count must match exactly.
    /// </summary>
    internal bool Matches(PdfManualTableGeometry other) => Rotation == other.Rotation && PageCount == other.PageCount &&
        Near(Left - other.Left, Bottom - other.Bottom, CropWidth - other.CropWidth, CropHeight - other.CropHeight, UserUnit - other.UserUnit);

    /// <summary>
    /// Each difference is checked on its own, so 595.2756 against 595.276 (0.0004) passes, while a
    /// difference of 0.03 in any one field fails.
    /// </summary>
    internal static bool Near(params double[] differences) => differences.All(difference => Math.Abs(difference) <= .02);

    /// <summary>把PDF原始坐标转换到可见页坐标，并处理页旋转和UserUnit。</summary>
    public (double X, double Y) FromRaw(double x, double y)
    {
        // With rotation 90 and CropWidth 600, the shifted point (100, 50) becomes (50, 500) and is
        // then multiplied by UserUnit.
        x -= Left; y -= Bottom;
        (double Ux, double Uy) = Rotation switch
        {
            0 => (x, y),
            90 => (y, CropWidth - x),
            180 => (CropWidth - x, CropHeight - y),
            270 => (CropHeight - y, x),
            _ => throw new InvalidDataException(UiText.T("旋转角度无效。"))
        };
        return (Ux * UserUnit, Uy * UserUnit);
    }

    /// <summary>把PdfPig页坐标经原始坐标转换到可见页坐标。</summary>
    public (double X, double Y) FromPdfPig(Page page, double x, double y)
    {
        // Undoes PdfPig's crop-relative, rotated coordinates to get raw PDF coordinates, then
        // reuses FromRaw so both sources share one transform.
        var c = page.CropBox.Bounds;
        var raw = page.Rotation.Value switch
        {
            0 => (c.Left + x, c.Bottom + y),
            90 => (c.Right - y, c.Bottom + x),
            180 => (c.Right - x, c.Top - y),
            270 => (c.Left + y, c.Top - x),
            _ => throw new InvalidDataException(UiText.T("解析器页旋转不支持。"))
        };
        return FromRaw(raw.Item1, raw.Item2);
    }

    /// <summary>
    /// Column boundaries are mapped as points on the region's bottom edge, and only the resulting X
    /// is kept.
    /// </summary>
    internal PdfTableRegion MapLegacyRegion(Page page, PdfTableRegion region)
    {
        var (left, bottom) = FromPdfPig(page, region.Left, region.Bottom);
        var (right, top) = FromPdfPig(page, region.Right, region.Top);
        var mapped = new PdfTableRegion
        {
            Page = region.Page, Left = left, Bottom = bottom, Right = right, Top = top,
            ColumnBoundaries = region.ColumnBoundaries.Select(x => FromPdfPig(page, x, region.Bottom).Item1).ToArray()
        };
        // Throws if the mapped region falls outside the visible page.
        ValidateRegion(mapped); return mapped;
    }

    public void ValidateRegion(PdfTableRegion region)
    {
        // Right and top get a 0.001 tolerance for rounding at the page edge; regions with zero
        // width or height are rejected.
        if (region.Left < 0 || region.Bottom < 0 || region.Right > Width + .001 || region.Top > Height + .001
            || region.Left >= region.Right || region.Bottom >= region.Top)
            throw new ArgumentException(UiText.T("人工表格区域超出可见PDF页面边界。"));
    }
}
