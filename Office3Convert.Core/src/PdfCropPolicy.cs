using System;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>Visible size of one page as a viewer shows it (1-based page, rotation applied, in points).</summary>
public sealed record PdfCropPageSize(int Page, double WidthPoints, double HeightPoints, int RotationDegrees);

/// <summary>Checks crop options: uniform margins, confirmed per-page margins, poster or spread split.</summary>
public static class PdfCropPolicy
{
    /// <summary>No PDF page edge may exceed 14400 units, so no margin can either.</summary>
    private const double MaximumMarginPoints = 14400;

    public static void Validate(PdfCropOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (options.SourceSha256 is { } hash && (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c))))
            throw new ArgumentException(UiText.T("裁切源SHA256须为64位十六进制。"));
        if (options.Poster is { } poster) PdfPosterBuilder.Validate(poster);
        if (options.SpreadSplit is { } spread) PdfSpreadSplitter.Validate(spread);
        ValidateMargins(options.LeftPoints, options.TopPoints, options.RightPoints, options.BottomPoints);
        if (options.Pages is { } pages)
        {
            // Per-page margins refer to pages of one confirmed source file.
            if (options.SourceSha256 is null) throw new ArgumentException(UiText.T("逐页裁切须绑定源PDF的SHA256。"));
            if (pages.Count == 0 || pages.Count > 10000) throw new ArgumentException(UiText.T("逐页裁切须含1～10000页。"));
            if (pages.Any(page => page is null || page.Page < 1) || pages.Select(page => page.Page).Distinct().Count() != pages.Count)
                throw new ArgumentException(UiText.T("逐页裁切页号须为不重复的正整数。"));
            foreach (var page in pages) ValidateMargins(page.LeftPoints, page.TopPoints, page.RightPoints, page.BottomPoints);
        }
        else if (options.Poster is null && options.SpreadSplit is null &&
                 options.LeftPoints == 0 && options.TopPoints == 0 && options.RightPoints == 0 && options.BottomPoints == 0)
            throw new ArgumentException(UiText.T("请设置明确的裁切边距。"));
    }

    private static void ValidateMargins(params double[] margins)
    {
        if (margins.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > MaximumMarginPoints))
            throw new ArgumentException(UiText.T("裁切边距须为0～14400点。"));
    }
}
