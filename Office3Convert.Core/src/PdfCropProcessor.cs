/*
 * Crops PDF pages by writing a new PDF whose pages carry adjusted crop boxes. When a poster or
 * spread-split option is set, the options are validated and the work is handed to the matching
 * builder. Otherwise, after an optional hash check, every source page is copied. Only the selected
 * pages get a crop box: their visible box, shrunk by margins converted to page units and mapped
 * through the page rotation. Bookmarks read from the source are reapplied before saving. PageSizes
 * uses the same visible-box, rotation and unit helpers to report each page's displayed size in
 * points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>Writes independently cropped output pages from qualified crop contracts.</summary>
public static class PdfCropProcessor
{
    /// <summary>Writes routed cropped pages to an output PDF.</summary>
    public static void Write(string input, string output, PdfCropOptions options, string? range, string? password, Action<string> log, CancellationToken token)
    {
        // Poster options take precedence over spread splitting; each branch validates the options
        // before delegating and returns without cropping.
        PdfPosterOptions? poster = options.Poster;
        if (poster is not null)
        {
            PdfCropPolicy.Validate(options);
            PdfPosterBuilder.Write(input, output, poster, range, password, log, token);
            return;
        }
        PdfSpreadSplitOptions? spread = options.SpreadSplit;
        if (spread is not null)
        {
            PdfCropPolicy.Validate(options);
            PdfSpreadSplitter.Write(input, output, spread, range, password, log, token);
            return;
        }
        PdfCropPolicy.Validate(options);
        using FileStream sourceLock = options.SourceSha256 is null ? null! : new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        string? expectedHash = options.SourceSha256;
        if (expectedHash is not null && !ConversionInputFingerprint.Capture(input).Sha256.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(UiText.T("逐页裁切的源PDF已变化，请重新确认。"));
        }
        using var source = Open(input, password);
        using var target = new PdfSharp.Pdf.PdfDocument();
        // Indexes are zero-based; a blank range selects every page.
        HashSet<int> selected = string.IsNullOrWhiteSpace(range)
            ? Enumerable.Range(0, source.PageCount).ToHashSet()
            : PdfPageRangeParser.ParsePageIndexes(range!, source.PageCount).ToHashSet();
        // Per-page margins are keyed by one-based page number; ToDictionary throws if a page
        // number appears twice.
        Dictionary<int, PdfPageCropMargins>? perPage = options.Pages?.ToDictionary(page => page.Page);
        // Rejects entries past the last page, below 1 (Page - 1 is then never selected) or outside
        // the chosen range.
        if (options.Pages?.Any(page => page.Page > source.PageCount || !selected.Contains(page.Page - 1)) == true)
        {
            throw new ArgumentException(UiText.T("逐页确认范围不存在或不在所选页范围。"));
        }
        // Bookmarks are read from the source here and applied to the target after all pages are
        // copied.
        PdfBookmarkOptions bookmarks = PdfBookmarkProcessor.Read(source, token);
        // Every page is copied, so the output has the same page count; unselected pages keep their
        // original boxes.
        for (int index = 0; index < source.PageCount; index++)
        {
            token.ThrowIfCancellationRequested();
            PdfSharp.Pdf.PdfPage sourcePage = source.Pages[index];
            double unit = UserUnit(sourcePage);
            PdfSharp.Pdf.PdfPage page = target.AddPage(sourcePage);
            // The UserUnit entry is copied explicitly because the margin math below divides by it.
            if (((PdfSharp.Pdf.PdfDictionary)sourcePage).Elements.ContainsKey("/UserUnit"))
                ((PdfSharp.Pdf.PdfDictionary)page).Elements.SetReal("/UserUnit", unit);
            if (!selected.Contains(index))
            {
                ConversionProgressContext.Report("Building", index + 1, source.PageCount, index + 1);
                continue;
            }
            // With a per-page list, selected pages not in it are copied uncropped.
            if (perPage is not null && !perPage.ContainsKey(index + 1))
            {
                ConversionProgressContext.Report("Building", index + 1, source.PageCount, index + 1);
                continue;
            }
            PdfSharp.Pdf.PdfRectangle box = VisibleBox(page);
            int rotation = Rotation(page);
            PdfPageCropMargins margins = perPage is null ? new PdfPageCropMargins(index + 1, options.LeftPoints, options.TopPoints, options.RightPoints, options.BottomPoints) : perPage[index + 1];
            // Margins are in points; dividing by UserUnit gives page units, e.g. 10 points with
            // unit 2 becomes 5.
            double left = margins.LeftPoints / unit, top = margins.TopPoints / unit, right = margins.RightPoints / unit, bottom = margins.BottomPoints / unit;
            double x1 = box.X1, x2 = box.X2, y1 = box.Y1, y2 = box.Y2;
            // Margins are given as the page is viewed and are mapped onto the unrotated box. At 90
            // degrees, the viewed top edge is the box's left side, so the top margin raises x1.
            switch (rotation)
            {
                case 0: x1 += left; x2 -= right; y1 += bottom; y2 -= top; break;
                case 90: x1 += top; x2 -= bottom; y1 += left; y2 -= right; break;
                case 180: x1 += right; x2 -= left; y1 += top; y2 -= bottom; break;
                case 270: x1 += bottom; x2 -= top; y1 += right; y2 -= left; break;
            }
            // At least 1 point, i.e. 1/unit page units, must remain in each direction.
            if (x2 - x1 < 1 / unit || y2 - y1 < 1 / unit)
            {
                throw new ArgumentException(UiText.F($"第{index + 1}页裁切范围无效，须至少保留1点宽和高。"));
            }
            page.CropBox = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(x1, y1), new PdfSharp.Drawing.XPoint(x2, y2));
            log($"Cropped visible page {index + 1}/{source.PageCount}, rotation {rotation}.");
            ConversionProgressContext.Report("Building", index + 1, source.PageCount, index + 1);
        }
        PdfBookmarkProcessor.Apply(target, bookmarks, token);
        token.ThrowIfCancellationRequested();
        // The output file is created only after every page succeeds, so validation errors or
        // cancellation leave no new file.
        using var destination = File.Create(output);
        target.Save(destination, false);
    }

    /// <summary>Reads output page dimensions without mutating the source.</summary>
    public static IReadOnlyList<PdfCropPageSize> PageSizes(string path, string? password = null)
    {
        using var source = Open(path, password);
        // For a 612x792 box rotated 90 with unit 1, this reports 792 wide and 612 tall; sizes are
        // multiplied by UserUnit to give points.
        return Enumerable.Range(0, source.PageCount).Select(index =>
        {
            PdfSharp.Pdf.PdfPage page = source.Pages[index];
            PdfSharp.Pdf.PdfRectangle visible = VisibleBox(page);
            int rotation = Rotation(page);
            double unit = UserUnit(page);
            int one = index + 1;
            return new PdfCropPageSize(one, (rotation is 90 or 270 ? visible.Height : visible.Width) * unit, (rotation is 90 or 270 ? visible.Width : visible.Height) * unit, rotation);
        }).ToArray();
    }

    /// <summary>
    /// Import mode is what lets pages be copied into another document with AddPage; a blank or
    /// whitespace password opens without one.
    /// </summary>
    private static PdfSharp.Pdf.PdfDocument Open(string path, string? password) => string.IsNullOrWhiteSpace(password)
        ? PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)
        : PdfSharp.Pdf.IO.PdfReader.Open(path, password ?? "", PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
    private static int Rotation(PdfSharp.Pdf.PdfPage page)
    {
        // Normalizes negative or large angles, e.g. -90 becomes 270 and 450 becomes 90.
        int value = ((page.Rotate % 360) + 360) % 360;
        if (value is not (0 or 90 or 180 or 270)) throw new NotSupportedException(UiText.T("裁切仅支持0、90、180、270度页面旋转。"));
        return value;
    }
    private static double UserUnit(PdfSharp.Pdf.PdfPage page)
    {
        // A missing UserUnit defaults to 1.
        double value = ((PdfSharp.Pdf.PdfDictionary)page).Elements.ContainsKey("/UserUnit") ? ((PdfSharp.Pdf.PdfDictionary)page).Elements.GetReal("/UserUnit") : 1;
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) throw new InvalidDataException(UiText.T("PDF页面单位无效。"));
        return value;
    }
    private static PdfSharp.Pdf.PdfRectangle VisibleBox(PdfSharp.Pdf.PdfPage page)
    {
        // The visible area is the intersection of the effective crop box and the media box.
        PdfSharp.Pdf.PdfRectangle crop = page.EffectiveCropBoxReadOnly, media = page.MediaBox;
        double left = Math.Max(crop.X1, media.X1), bottom = Math.Max(crop.Y1, media.Y1), right = Math.Min(crop.X2, media.X2), top = Math.Min(crop.Y2, media.Y2);
        if (right <= left || top <= bottom) throw new InvalidDataException(UiText.T("PDF可见页面边界无效。"));
        var visible = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(left, bottom), new PdfSharp.Drawing.XPoint(right, top));
        if (visible.Width <= 0 || visible.Height <= 0) throw new InvalidDataException(UiText.T("PDF可见页面边界无效。"));
        return visible;
    }
}
