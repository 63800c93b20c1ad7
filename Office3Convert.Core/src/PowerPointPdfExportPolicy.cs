/*
 * Checks PowerPoint export options against the requested operation, then chooses which slides to
 * export. `Validate` returns early when no options are set. `Select` expands or parses the slide
 * range, rejects it if it holds duplicates or more than 10000 entries, then drops hidden slides
 * unless they are included.
 */
namespace Office3Convert.Core;

public static class PowerPointPdfExportPolicy
{
    public static void Validate(ConversionRequest request)
    {
        var options = request.PowerPointPdfOptions;
        if (options is null) return;
        if (request.Operation is not ConversionOperation.PowerPointToPdf and not ConversionOperation.PowerPointNotesToText)
            throw new ArgumentException("PowerPoint options apply to PDF or speaker notes output.");
        // Speaker-notes output must keep the default slide-per-page layout and horizontal order.
        if (request.Operation == ConversionOperation.PowerPointNotesToText && (options.Layout != PowerPointPdfLayout.SlidePerPage || options.HandoutOrder != PowerPointHandoutOrder.Horizontal))
            throw new ArgumentException(UiText.T("演讲者备注只使用选页及隐藏页规则，不能配置讲义布局/顺序。"));
        // `IsDefined` rejects integers cast into either enum that match no declared member.
        if (!Enum.IsDefined(typeof(PowerPointPdfLayout), options.Layout) || !Enum.IsDefined(typeof(PowerPointHandoutOrder), options.HandoutOrder)) throw new ArgumentException("Unsupported PowerPoint handout layout or order.");
        WordPdfExportPolicy.ValidatePages(options.Slides);
    }

    internal static IReadOnlyList<int> Select(
        PowerPointPdfExportOptions options, int count, IReadOnlyCollection<int> hidden)
    {
        var requested = options.Slides is null ? PdfPageRangeParser.AllPageIndexes(count) :
            PdfPageRangeParser.ParsePageIndexes(options.Slides, count);
        if (requested.Count > 10000 || requested.Distinct().Count() != requested.Count)
            throw new ArgumentException("PowerPoint selection must contain at most 10000 distinct slides; repeated slides are unsupported.");
        // If every requested slide is hidden and `IncludeHiddenSlides` is off, for example two
        // requested slides that are both hidden, the result is empty and an exception is thrown.
        var indexes = requested.Where(index => options.IncludeHiddenSlides ||
            !hidden.Contains(index)).ToArray();
        return indexes.Length == 0 ? throw new ArgumentException("PowerPoint selection contains no included slide; enable hidden slides or select another range.") : indexes;
    }
}
