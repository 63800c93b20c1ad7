/*
 * Checks and resolves per-page OCR overrides for PDF OCR text and searchable-PDF conversions.
 * Validate rejects malformed page lists before any page runs, and ValidateRotationRuntime adds a
 * runtime check for manual rotation. Effective merges one page's stored overrides with the
 * request-wide OCR settings. ForPage uses those merged values to build a single-page request, so
 * each page can be converted on its own into the folder named by OutputFolderName. AuxiliaryInputs
 * and WorkspaceFingerprint hash the files from a previous workspace so that a change in them can
 * be detected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Office3Convert.Core;

public static class PerPageOcrPolicy
{
    public static bool Supports(ConversionOperation operation) =>
        operation is ConversionOperation.PdfOcrText or ConversionOperation.PdfOcrSearchablePdf;

    /// <summary>Rejects invalid per-page OCR request shapes.</summary>
    public static void Validate(ConversionRequest request)
    {
        // A request without per-page options is valid as it stands, so none of the checks below
        // apply to it.
        var options = request.PerPageOcrOptions;
        if (options == null) return;
        if (!Supports(request.Operation)) throw new ArgumentException(UiText.T("逐页OCR只用于PDF OCR文本或可搜索PDF。"));
        // Blank pages must be kept so that each override's page number still points at the same
        // physical page.
        if (request.OcrBlankPagePolicy != OcrBlankPagePolicy.Keep)
            throw new ArgumentException(UiText.T("逐页OCR需保留空白页，确保页码绑定。"));
        // A null Dpi or Preprocessing passes these range checks, because a comparison pattern
        // never matches null. For example, Dpi = null is accepted while Dpi = 30 is rejected.
        if (options.Pages == null || options.Pages.Count > 500 ||
            options.Pages.Any(page => page == null || page.Page is < 1 or > 500 || page.Dpi is < 36 or > 1200 ||
                page.Language?.Length > 80 || (page.Preprocessing is { } preprocessing && !Enum.IsDefined(typeof(OcrPreprocessingMode), preprocessing))))
            throw new ArgumentException(UiText.T("逐页参数无效：最多500页，DPI为36～1200。"));
        // Duplicate page numbers are rejected here, which keeps the SingleOrDefault lookup in
        // Effective from throwing.
        if (options.Pages.Select(page => page.Page).Distinct().Count() != options.Pages.Count)
            throw new ArgumentException(UiText.T("逐页参数不能重复页码。"));
        if (options.Pages.Any(page =>
                page.ManualRotationDegrees is { } degrees && degrees is not (0 or 90 or 180 or 270)))
            throw new ArgumentException(UiText.T("OCR手动方向只支持0/90/180/270度，留空使用原方向策略。"));
        // A segmentation mode is accepted only together with a recognition region, and the Windows
        // engine rejects it.
        foreach (var page in options.Pages.Where(page => page.SegmentationMode.HasValue))
        {
            if (page.RecognitionRegion == null ||
                !Enum.IsDefined(typeof(OcrRegionSegmentationMode), page.SegmentationMode!.Value))
                throw new ArgumentException(UiText.T("分段参数须用于明确确认的OCR区域，模式须为支持的枚举值。"));
            if (request.OcrEnginePreference == OcrEnginePreference.Windows)
                throw new NotSupportedException(UiText.T("Windows OCR不支持区域分段参数。"));
        }
        // A region must carry the same page and DPI as its override. If page 3 was selected at 300
        // DPI and the override now says 200, the request is rejected.
        foreach (var page in options.Pages.Where(page => page.RecognitionRegion != null))
        {
            OcrRecognitionRegionPolicy.Validate(page.RecognitionRegion!);
            if (page.Dpi == null) throw new ArgumentException(UiText.T("OCR选区必须显式记录对应DPI，不能继承变化的全局DPI。"));
            if (page.Page != page.RecognitionRegion!.Page || page.Dpi != page.RecognitionRegion.Dpi)
                throw new ArgumentException(UiText.T("OCR选区的物理页或DPI已变化，请重新框选。"));
        }
    }

    /// <summary>
    /// Stored values win and request-wide values fill the gaps. A blank stored language falls back
    /// to request.OcrLanguage. Rotation, region and segmentation have no request-level fallback.
    /// </summary>
    public static OcrPageParameters Effective(ConversionRequest request, int page)
    {
        var options = request.PerPageOcrOptions;
        var stored = options?.Pages.SingleOrDefault(value => value.Page == page);
        return new OcrPageParameters
        {
            Page = page,
            Language = !string.IsNullOrWhiteSpace(stored?.Language) ? stored!.Language : request.OcrLanguage,
            Dpi = stored?.Dpi ?? request.PdfImageDpi,
            Preprocessing = stored?.Preprocessing ?? request.OcrPreprocessingMode,
            ManualRotationDegrees = stored?.ManualRotationDegrees,
            RecognitionRegion = stored?.RecognitionRegion,
            SegmentationMode = stored?.SegmentationMode
        };
    }

    /// <summary>Rejects stored per-page overrides on runtimes (e.g. Win7 legacy) where
    /// the Modern image rasterizer is unavailable, so a silently-ignored "manual
    /// orientation" can never masquerade as a honored correction.</summary>
    internal static void ValidateRotationRuntime(ConversionRequest request, bool modernRasterAvailable)
    {
        // This check fails only when the modern rasterizer is missing and at least one page asks
        // for manual rotation.
        if (!modernRasterAvailable && request.PerPageOcrOptions?.Pages.Any(page =>
                page.ManualRotationDegrees.HasValue) == true)
            throw new NotSupportedException(UiText.T("逐页OCR手动方向覆盖需要可用的现代图像引擎；Win7路径不支持此参数。"));
    }
    /// <summary>
    /// The folder name is the first input's safe stem plus "_ocr_pages" for text OCR, or
    /// "_searchable_pages" otherwise.
    /// </summary>
    public static string OutputFolderName(ConversionRequest request) =>
        PathHelpers.SafeFileStem(request.InputFiles[0]) +
        (request.Operation == ConversionOperation.PdfOcrText ? "_ocr_pages" : "_searchable_pages");

    public static IReadOnlyList<string> AuxiliaryInputs(PerPageOcrOptions? options)
    {
        // Without a previous workspace directory the list is empty, and WorkspaceFingerprint then
        // returns an empty string.
        if (string.IsNullOrWhiteSpace(options?.PreviousWorkspaceDirectory)) return Array.Empty<string>();
        var root = Path.GetFullPath(options!.PreviousWorkspaceDirectory!);
        // Only the candidate files that exist are returned, in the fixed order pages.json,
        // document.pdf, document.txt, so the fingerprint order is stable.
        return new[] { Path.Combine(root, "pages.json"), Path.Combine(root, "document.pdf"), Path.Combine(root, "document.txt") }
            .Where(File.Exists).ToArray();
    }

    public static string WorkspaceFingerprint(PerPageOcrOptions? options) =>
        string.Join(";", AuxiliaryInputs(options).Select(path => ConversionInputFingerprint.Capture(path).Sha256));

    internal static ConversionRequest ForPage(ConversionRequest request, int page, string output)
    {
        // The request goes through a JSON round trip so that individual fields can be replaced.
        // Clearing perPageOcrOptions makes the derived request an ordinary single-page conversion,
        // with the merged values written into the global OCR fields.
        var parameters = Effective(request, page);
        var node = JsonSerializer.SerializeToNode(ConversionTaskSpec.FromRequest(
            request, false, 1, false, false, true, null, true, true), DesktopTaskImport.JsonOptions)!.AsObject();
        node["perPageOcrOptions"] = null;
        node["pageRange"] = page.ToString(CultureInfo.InvariantCulture);
        node["pdfImageDpi"] = parameters.Dpi;
        node["ocrLanguage"] = parameters.Language;
        node["ocrPreprocessingMode"] = parameters.Preprocessing!.Value.ToString();
        return JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(), DesktopTaskImport.JsonOptions)!
            .ToRequest(request.InputFiles, output, OutputPathPolicy.Overwrite);
    }
}
