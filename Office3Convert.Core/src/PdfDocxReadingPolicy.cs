using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Office3Convert.Core;

/// <summary>
/// Manual reading order of one page: its regions in the order they are to be read, in
/// visible-page PDF points, and the mapping from parser coordinates to the visible page.
/// </summary>
internal sealed class PdfDocxReadingPagePlan
{
    private readonly PdfManualTableGeometry _geometry;
    private readonly PdfRectangle _crop;
    private readonly int _parserRotation;

    internal PdfDocxReadingPagePlan(int page, IReadOnlyList<PdfDocxReadingRegion> regions, PdfManualTableGeometry geometry, Page parserPage)
    {
        Page = page;
        Regions = regions;
        _geometry = geometry;
        _crop = parserPage.CropBox.Bounds;
        _parserRotation = parserPage.Rotation.Value;
    }

    public int Page { get; }
    public IReadOnlyList<PdfDocxReadingRegion> Regions { get; }

    /// <summary>0-based index of the region holding a parser-space point, or null when it lies outside every region.</summary>
    public int? RegionOf(double x, double y)
    {
        var raw = _parserRotation switch
        {
            90 => (_crop.Right - y, _crop.Bottom + x),
            180 => (_crop.Right - x, _crop.Top - y),
            270 => (_crop.Left + y, _crop.Top - x),
            _ => (_crop.Left + x, _crop.Bottom + y)
        };
        var (visibleX, visibleY) = _geometry.FromRaw(raw.Item1, raw.Item2);
        for (var index = 0; index < Regions.Count; index++)
        {
            var region = Regions[index];
            if (visibleX >= region.Left && visibleX <= region.Right && visibleY >= region.Bottom && visibleY <= region.Top) return index;
        }
        return null;
    }

    /// <summary>
    /// Items in region order (each region keeps the items' own order), then every item outside the
    /// regions. Items are assigned by their centre and never split.
    /// </summary>
    public IReadOnlyList<T> Order<T>(IReadOnlyList<T> items, Func<T, (double Left, double Bottom, double Right, double Top)> bounds)
    {
        var assigned = items.Select(item => { var box = bounds(item); return (Item: item, Region: RegionOf((box.Left + box.Right) / 2, (box.Bottom + box.Top) / 2)); }).ToArray();
        return Enumerable.Range(0, Regions.Count).SelectMany(region => assigned.Where(entry => entry.Region == region))
            .Concat(assigned.Where(entry => entry.Region is null)).Select(entry => entry.Item).ToArray();
    }
}

/// <summary>Checks manual DOCX reading regions and builds the plan of each page that has them.</summary>
public static class PdfDocxReadingPolicy
{
    public const int MaximumRegions = 1000;

    public static bool Supports(ConversionOperation operation) => operation == ConversionOperation.PdfToDocx;

    public static void Validate(ConversionRequest request)
    {
        var options = request.PdfDocxReadingOptions;
        if (options is null) return;
        // Regions are only read by the editable DOCX writer, and they refer to pages of one PDF.
        if (!Supports(request.Operation) || request.DocxLayoutMode != DocxLayoutMode.Compatibility)
            throw new ArgumentException(UiText.T("人工阅读区域只用于Editable DOCX输出。"));
        if (request.InputFiles.Count != 1) throw new ArgumentException(UiText.T("人工阅读区域须单独选择对应的一份PDF。"));
        ValidateOptions(options);
    }

    public static void ValidateOptions(PdfDocxReadingOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (options.SourceSha256 is null || options.SourceSha256.Length != 64 || options.SourceSha256.Any(c => !Uri.IsHexDigit(c)) || !options.Confirmed)
            throw new ArgumentException(UiText.T("阅读区域须绑定源PDF的SHA256并明确确认。"));
        if (options.Regions is null || options.Regions.Count is 0 or > MaximumRegions)
            throw new ArgumentException(UiText.T("阅读区域须为1～1000个。"));
        foreach (var region in options.Regions)
        {
            if (region is null || region.Page is < 1 or > 10000 ||
                new[] { region.Left, region.Bottom, region.Right, region.Top }.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 100000) ||
                region.Right - region.Left < 1 || region.Top - region.Bottom < 1)
                throw new ArgumentException(UiText.T("阅读区域须在可见页内，且宽高至少1点。"));
        }
        foreach (var page in options.Regions.GroupBy(region => region.Page))
        {
            var regions = page.ToArray();
            for (var first = 0; first < regions.Length; first++)
                for (var second = first + 1; second < regions.Length; second++)
                    if (regions[first].Left < regions[second].Right && regions[second].Left < regions[first].Right &&
                        regions[first].Bottom < regions[second].Top && regions[second].Bottom < regions[first].Top)
                        throw new ArgumentException(UiText.F($"第{page.Key}页的阅读区域不可重叠。"));
        }
    }

    internal static PdfDocxReadingPagePlan CreatePagePlan(string inputFile, Page page, PdfDocxReadingOptions options, string? password)
    {
        ValidateOptions(options);
        // The regions were drawn on one exact file; any other content would be read in a guessed order.
        if (!ConversionInputFingerprint.Capture(inputFile).Sha256.Equals(options.SourceSha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException(UiText.T("阅读区域绑定的源PDF已变化，请重新确认区域。"));
        var geometry = PdfManualTableGeometry.Load(inputFile, page.Number, password);
        var regions = options.Regions.Where(region => region.Page == page.Number).ToArray();
        if (regions.Any(region => region.Right > geometry.Width + 0.5 || region.Top > geometry.Height + 0.5))
            throw new ArgumentException(UiText.F($"第{page.Number}页的阅读区域超出可见页。"));
        return new PdfDocxReadingPagePlan(page.Number, regions, geometry, page);
    }
}
