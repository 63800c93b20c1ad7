/*
 * Plans booklet imposition for a PDF n-up request without writing any output. Preview opens each
 * input PDF in order, enforces size, page, form and annotation limits, and collects every page as
 * a 1-based (input, page, file name) entry. It then picks pages through SelectIndexes and pairs
 * them onto sheet sides through Arrange. It finishes by hashing the input fingerprints, options,
 * selection and sides into a fingerprint. PdfBlankPageNode separately parses, validates, formats
 * and adds blank pages given as "prefix:WxH" in PDF points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Security.Cryptography;
using System.Text;

namespace Office3Convert.Core;

public static class PdfBlankPageNode
{
    /// <summary>
    /// Returns false only when the prefix does not match; a matching prefix with a malformed size
    /// throws instead. For example, "blank:595x842" gives 595 by 842. AllowDecimalPoint admits no
    /// sign, exponent or surrounding spaces, and "1x2x3" splits into three parts and is rejected.
    /// </summary>
    public static bool TryParse(string text, string prefix, out PdfBlankPageSize? size)
    {
        size = null;
        if (!text.StartsWith(prefix + ":", StringComparison.OrdinalIgnoreCase)) return false;
        var parts = text.Substring(prefix.Length + 1).Split('x', 'X');
        if (parts.Length != 2
            || !double.TryParse(
                parts[0],
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var width)
            || !double.TryParse(
                parts[1],
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var height))
            throw new ArgumentException(UiText.T("空白页格式为blank:宽x高，末尾配偶数为pad-even:宽x高，单位PDF点。"));
        size = new(width, height);
        Validate(size);
        return true;
    }

    public static void Validate(PdfBlankPageSize size)
    {
        if (double.IsNaN(size.Width) || double.IsInfinity(size.Width) || size.Width < 1
            || size.Width > 10000
            || double.IsNaN(size.Height) || double.IsInfinity(size.Height)
            || size.Height < 1 || size.Height > 10000)
            throw new ArgumentException(UiText.T("空白页宽高须在1～10000 PDF点之间。"));
    }

    /// <summary>
    /// Always writes the "blank:" prefix, whatever prefix TryParse was given. The invariant culture
    /// with "0.########" keeps up to eight decimals and drops trailing zeros, so 595.5 becomes
    /// "595.5" and 842 becomes "842".
    /// </summary>
    public static string Format(PdfBlankPageSize size)
    {
        Validate(size);
        return "blank:" + size.Width.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture) + "x" +
            size.Height.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
    }
    public static PdfPage Add(PdfDocument document, PdfBlankPageSize size, int rotation)
    {
        // Validation comes first so that an invalid size throws before a page is appended to the
        // document.
        Validate(size);
        var page = document.AddPage();
        page.Width = XUnit.FromPoint(size.Width); page.Height = XUnit.FromPoint(size.Height);
        page.Rotate = rotation;
        return page;
    }

    internal static FileStream OpenSource(string input)
    {
        var stream = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 268435456) return stream;
        // The stream is disposed before throwing so an oversized file does not keep its handle
        // open.
        stream.Dispose();
        throw new InvalidDataException(UiText.T("页面编排源PDF最多256MiB。"));
    }
}

/// <summary>
/// LeftSelection and RightSelection are 1-based selection numbers, or null where the slot is a
/// blank padding page.
/// </summary>
public sealed record PdfBookletSide(int Sheet, string Side, int? LeftSelection, int? RightSelection,
    int RotationDegrees);

public sealed record PdfBookletSource(int SelectionNumber, int InputNumber,
    int SourcePage, string FileName);

public sealed record PdfBookletPlan(string Fingerprint, int SourcePageCount, int SelectedPageCount,
    int BlankPageCount, IReadOnlyList<PdfBookletSource> Sources,
    IReadOnlyList<PdfBookletSide> Sides, PdfNUpLayout Layout);

public static class PdfBookletPlanner
{
    public static IReadOnlyList<PdfBookletSide> Arrange(int count, PdfBookletOptions options)
    {
        // Besides rejecting bad input, this check keeps count at 10000 or less, so total and the
        // page numbers below stay small.
        if (count is < 1 or > 10000 || options.BackSideRotationDegrees is not (0 or 180))
            throw new ArgumentException(UiText.T("小册子需要1～10000页，背面旋转只能为0或180度。"));
        // Rounds up to a multiple of four pages per sheet; for example, 5 becomes 8.
        var total = (count + 3) / 4 * 4;
        var result = new List<PdfBookletSide>();
        int? Value(int n) => n <= count ? n : null;
        void Add(int sheet, string side, int left, int right, int rotation)
        {
            if (options.RightToLeft) (left, right) = (right, left);
            result.Add(new(sheet, side, Value(left), Value(right), rotation));
        }

        // For count 5 (total 8), sheet 1 gives Front 8|1 and Back 2|7, and sheet 2 gives Front 6|3
        // and Back 4|5. Numbers 6, 7 and 8 exceed count and become null blanks, and RightToLeft
        // swaps each pair.
        for (var sheet = 0; sheet < total / 4; sheet++)
        {
            Add(sheet + 1, "Front", total - 2 * sheet, 1 + 2 * sheet, 0);
            Add(sheet + 1, "Back", 2 + 2 * sheet, total - 1 - 2 * sheet,
                options.BackSideRotationDegrees);
        }
        return result;
    }

    /// <summary>
    /// Returns indexes into the combined page list of all inputs. An empty or blank range selects
    /// all pages.
    /// </summary>
    internal static IReadOnlyList<int> SelectIndexes(string? range, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(range))
            return PdfPageRangeParser.AllPageIndexes(pageCount);
        if (range!.Length > 32768)
            throw new ArgumentException(UiText.T("小册子页范围最多32768字符。"));
        var parts = range.Split(',');
        if (parts.Length > 1024)
            throw new ArgumentException(UiText.T("小册子页范围最多1024段。"));
        var values = new List<int>();
        // Parts are parsed one by one and appended in order, so this method keeps repeats and the
        // order in which the range lists pages.
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
                throw new ArgumentException(UiText.T("小册子页范围不能包含空段。"));
            var indexes = PdfPageRangeParser.ParsePageIndexes(part, pageCount);
            // Comparing against the remaining room instead of summing keeps the total at most
            // 10000 without overflow.
            if (indexes.Count > 10000 - values.Count)
                throw new ArgumentException(UiText.T("小册子最多10000所选页。"));
            values.AddRange(indexes);
        }
        return values;
    }

    public static PdfBookletPlan Preview(ConversionRequest request,
        CancellationToken token = default)
    {
        var nUp = request.PdfNUpOptions ?? throw new ArgumentException(
            UiText.T("请选择小册子拼版参数。"));
        var booklet = nUp.Booklet ?? throw new ArgumentException(
            UiText.T("请启用小册子模式。"));
        var layout = PdfNUpPolicy.Layout(nUp);
        if (request.Operation != ConversionOperation.NUpPdf
            || request.InputFiles.Count is < 1 or > 128)
            throw new ArgumentException(UiText.T("小册子接受1～128份明确PDF来源。"));
        var sources = new List<(int Input, int Page, string Name)>();
        var facts = new List<ConversionInputFingerprint>();
        long sourceBytes = 0;
        for (var inputIndex = 0; inputIndex < request.InputFiles.Count; inputIndex++)
        {
            token.ThrowIfCancellationRequested();
            var input = request.InputFiles[inputIndex];
            using var file = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The running byte total is checked before the fingerprint is captured and the PDF is
            // parsed, so an input that pushes past 256 MiB is never read.
            sourceBytes += file.Length;
            if (sourceBytes > 268435456)
                throw new NotSupportedException(UiText.T("小册子来源累计最多256MiB。"));
            facts.Add(ConversionInputFingerprint.Capture(input));
            using var document = PdfReader.Open(file, request.InputPassword ?? "", PdfDocumentOpenMode.Import);
            // The page limit is cumulative across inputs, and an input with no pages is rejected.
            if (document.PageCount < 1 || document.PageCount > 10000 - sources.Count)
                throw new NotSupportedException(UiText.T("小册子来源累计最多10000页。"));
            if (document.Internals.Catalog.Elements.ContainsKey("/AcroForm") ||
                document.Internals.Catalog.Elements.ContainsKey("/Perms"))
                throw new NotSupportedException(
                    UiText.T("含表单或签名权限的PDF暂不支持小册子拼版。"));
            for (var index = 0; index < document.PageCount; index++)
            {
            token.ThrowIfCancellationRequested();
            var page = document.Pages[index];
            // The returned geometry is discarded.
            _ = PdfManualTableGeometry.FromPage(page, document.PageCount);
            // A page is rejected unless its /Annots entry is an empty array; an entry that
            // GetArray does not return as an array also fails the pattern.
            if (page.Elements.ContainsKey("/Annots") &&
                (page.Elements.GetArray("/Annots") is not { Elements.Count: 0 }))
                throw new NotSupportedException(
                    UiText.T("含批注或交互内容的页面暂不支持小册子拼版。"));
            sources.Add((inputIndex + 1, index + 1, Path.GetFileName(input)));
            }
        }
        // Each selected index maps back to its source entry, and its position in the selection
        // becomes the 1-based SelectionNumber that Arrange's side numbers refer to.
        var selected = SelectIndexes(
            request.PageRange, sources.Count)
            .Select((index, position) => new PdfBookletSource(
                position + 1, sources[index].Input, sources[index].Page, sources[index].Name))
            .ToArray();
        var sides = Arrange(selected.Length, booklet);
        using var hash = SHA256.Create();
        // The fingerprint is the SHA-256 of the JSON for input facts, options, selection and
        // sides, written as upper-case hex with BitConverter's dashes removed. Blank count is the
        // padding to a multiple of four; for example, 5 selected pages give 3 blanks.
        return new(BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(new { sources = facts, nUp, selected, sides })))).Replace("-", ""),
            sources.Count, selected.Length, (selected.Length + 3) / 4 * 4 - selected.Length,
            selected, sides, layout);
    }
}
