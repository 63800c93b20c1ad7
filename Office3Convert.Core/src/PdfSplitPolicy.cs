using System;

namespace Office3Convert.Core;

/// <summary>
/// Split rule. The order is fixed: the desktop casts its combo index (every N pages, top-level
/// bookmarks, target size) to this enum.
/// </summary>
public enum PdfSplitMode
{
    PerPage,
    Bookmark,
    Size
}

/// <summary>Checks split options before a split runs or a task is saved.</summary>
public static class PdfSplitPolicy
{
    public const int MaximumPagesPerPart = 10000;
    public const long MinimumTargetBytes = 1024;

    public static void Validate(ConversionRequest request)
    {
        if (request.PdfSplitOptions is not { } options) return;
        // Options for another operation are refused rather than ignored.
        if (request.Operation != ConversionOperation.BurstPdf)
            throw new ArgumentException(UiText.T("拆分配置只用于PDF拆分。"));
        Validate(options);
    }

    public static void Validate(PdfSplitOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (!Enum.IsDefined(typeof(PdfSplitMode), options.Mode))
            throw new ArgumentException(UiText.T("拆分方式无效。"));
        if (options.PagesPerPart < 1 || options.PagesPerPart > MaximumPagesPerPart)
            throw new ArgumentException(UiText.T("每份页数须为1～10000。"));
        if (options.Mode == PdfSplitMode.Size && options.TargetBytes < MinimumTargetBytes)
            throw new ArgumentException(UiText.T("目标文件大小须至少1KB。"));
    }
}
