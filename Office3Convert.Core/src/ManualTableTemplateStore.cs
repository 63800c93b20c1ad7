/*
 * Stores the manual table regions drawn on one page as a JSON template and lays them over other
 * pages of a PDF whose visible size matches. Create and Load both run Validate, which checks the
 * template's own fields and then passes its regions through the extractor's validation. Save and
 * Load both cap the JSON at 1 MiB. Preview measures each chosen page and builds a plan only when
 * every page fits, tying it to the source's SHA-256. ConfirmSource checks that hash again, so a
 * plan made before the source changed is refused.
 */
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>One physical page of a template preview: its visible size and whether the template fits.</summary>
public sealed record ManualTableTemplatePageResult(int Page, double Width, double Height, bool Matches, string Reason);

/// <summary>
/// A template laid over chosen pages of a source. Plan is null unless every page matches the
/// template's visible geometry; it is bound to SourceSha256, which ConfirmSource checks again.
/// </summary>
public sealed record ManualTableTemplatePreview(string SourceSha256, bool SameOrigin, IReadOnlyList<ManualTableTemplatePageResult> Pages, PdfManualTableOptions? Plan)
{
    public bool CanApply => Plan is not null;
}

/// <summary>
/// Saves the manual table regions of one page as a reusable template (visible-page PDF points) and
/// lays it over other pages whose visible geometry is the same.
/// </summary>
public static class ManualTableTemplateStore
{
    private const long MaxBytes = 1024 * 1024;
    /// <summary>
    /// Half a PDF point, used both for page-size matching and for region bounds: a 595.3 x 841.9
    /// template fits a 595.0 x 842.2 page (differences 0.3), but not a 596.0-wide one (0.7).
    /// </summary>
    private const double Tolerance = 0.5;

    public static ManualTableTemplate Create(string input, int page, string name, PdfManualTableOptions options, string? password = null)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200) throw new ArgumentException(UiText.T("模板名称须为1～200字符。"));
        if (options.CoordinateSpace != PdfManualTableCoordinateSpace.VisiblePdfPig) throw new ArgumentException(UiText.T("模板只保存可见页坐标的区域。"));
        // Regions keep their original Page value; Preview later rewrites it for each target page.
        var regions = options.Regions.Where(region => region.Page == page).ToArray();
        if (regions.Length == 0) throw new ArgumentException(UiText.T("所选物理页没有人工区域。"));
        // The source hash is kept as the template's origin, which Preview compares to report
        // SameOrigin.
        string sha = ConversionInputFingerprint.Capture(input).Sha256;
        var template = new ManualTableTemplate(1, name.Trim(), sha, PdfManualTableGeometry.Load(input, page, password), regions);
        Validate(template, input);
        return template;
    }

    public static void Save(string path, ManualTableTemplate template)
    {
        if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(UiText.T("表格模板使用.json文件。"));
        var json = JsonSerializer.Serialize(template, new JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true });
        // The size is measured in UTF-8 bytes before writing, so Save never writes a template that
        // Load's 1 MiB limit would reject.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new InvalidDataException(UiText.T("表格模板超过1MiB。"));
        AtomicFile.WriteAllText(path, json);
    }

    public static ManualTableTemplate Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before parsing, so an oversized file is never read.
        if (stream.Length > MaxBytes) throw new InvalidDataException(UiText.T("表格模板超过1MiB。"));
        ManualTableTemplate template;
        // A JSON literal null deserializes to null and is reported as empty; only JsonException is
        // remapped, so the empty-template error passes through unchanged.
        try { template = JsonSerializer.Deserialize<ManualTableTemplate>(stream, DesktopTaskImport.JsonOptions) ?? throw new InvalidDataException(UiText.T("表格模板为空。")); }
        catch (JsonException) { throw new InvalidDataException(UiText.T("表格模板JSON无效。")); }
        Validate(template, path);
        return template;
    }

    /// <summary>
    /// Reads each page's visible geometry; the template fits a page when width and height agree
    /// within half a point. Nothing is applied here.
    /// </summary>
    public static ManualTableTemplatePreview Preview(ManualTableTemplate template, string input, IReadOnlyList<int> pages, string? password = null, CancellationToken token = default)
    {
        Validate(template, input);
        // Both 0 and 101 pages are refused, and so is a repeated page such as [3, 3].
        if (pages.Count is < 1 or > 100 || pages.Distinct().Count() != pages.Count) throw new ArgumentException(UiText.T("请选择1～100个不重复的物理页。"));
        // The hash is taken before any page is read and again after all of them, so a file that
        // changes during preview is caught.
        string sha = ConversionInputFingerprint.Capture(input).Sha256;
        var results = new List<ManualTableTemplatePageResult>();
        foreach (int page in pages)
        {
            token.ThrowIfCancellationRequested();
            var geometry = PdfManualTableGeometry.Load(input, page, password);
            // Width and height are compared separately, so a page whose sides are swapped does not
            // match.
            bool matches = Math.Abs(geometry.Width - template.Geometry.Width) <= Tolerance && Math.Abs(geometry.Height - template.Geometry.Height) <= Tolerance;
            results.Add(new(page, geometry.Width, geometry.Height, matches, matches ? UiText.T("几何匹配") : UiText.T("可见页尺寸与模板不同")));
        }
        PdfManualTableOptions? plan = null;
        // The plan is all-or-nothing: one mismatching page leaves it null, but every page's result
        // is still returned.
        if (results.All(result => result.Matches))
        {
            plan = new PdfManualTableOptions
            {
                CoordinateSpace = PdfManualTableCoordinateSpace.VisiblePdfPig, SourceSha256 = sha,
                Regions = pages.SelectMany(page => template.Regions.Select(region => new PdfTableRegion
                {
                    Page = page, Left = region.Left, Bottom = region.Bottom, Right = region.Right, Top = region.Top,
                    ColumnBoundaries = region.ColumnBoundaries, RowBoundaries = region.RowBoundaries
                })).ToArray()
            };
            // The built plan passes through the same extractor validation used when extracting.
            PdfManualTableExtractor.Validate(Request(input, plan));
        }
        if (!ConversionInputFingerprint.Capture(input).Sha256.Equals(sha, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("源PDF已变化，请重新预览。"));
        return new(sha, sha.Equals(template.OriginSourceSha256, StringComparison.OrdinalIgnoreCase), results, plan);
    }

    /// <summary>Refuses to apply a preview once the source differs from the one it was made on.</summary>
    public static void ConfirmSource(ManualTableTemplatePreview preview, string input)
    {
        // A preview with no plan cannot be confirmed, whatever the state of the source.
        if (preview.Plan is null) throw new InvalidOperationException(UiText.T("预览没有可应用计划。"));
        if (!ConversionInputFingerprint.Capture(input).Sha256.Equals(preview.SourceSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("源PDF已变化，请重新预览。"));
    }

    private static void Validate(ManualTableTemplate template, string input)
    {
        // Right and Top may exceed the template page by at most Tolerance; the origin hash must be
        // exactly 64 hex digits.
        if (template.SchemaVersion != 1 || string.IsNullOrWhiteSpace(template.Name) || template.Name.Length > 200 || template.Geometry is null || template.Regions is null
            || template.OriginSourceSha256 is not { Length: 64 } origin || origin.Any(value => !Uri.IsHexDigit(value))
            || template.Geometry.Width is not (>= 1 and <= 100_000) || template.Geometry.Height is not (>= 1 and <= 100_000)
            || template.Regions.Any(region => region is null || region.Right > template.Geometry.Width + Tolerance || region.Top > template.Geometry.Height + Tolerance))
            throw new InvalidDataException(UiText.T("表格模板无效或区域超出模板页面。"));
        // The template's own origin hash, not the current input's, is given as SourceSha256.
        PdfManualTableExtractor.Validate(Request(input, new PdfManualTableOptions { CoordinateSpace = PdfManualTableCoordinateSpace.VisiblePdfPig, SourceSha256 = origin, Regions = template.Regions }));
    }

    /// <summary>
    /// A PDF-to-XLSX request with empty output and tools folders, built only to carry the options
    /// into the extractor's validation.
    /// </summary>
    private static ConversionRequest Request(string input, PdfManualTableOptions options) =>
        new() { Operation = ConversionOperation.PdfToXlsx, InputFiles = new[] { input }, OutputDirectory = "", ToolsDirectory = "", PdfManualTableOptions = options };
}
