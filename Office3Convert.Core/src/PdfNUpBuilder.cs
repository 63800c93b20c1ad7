/*
 * Lays pages from one or more input PDFs onto larger sheets in a grid of Columns by Rows cells,
 * optionally in booklet order, and writes the result to output. Each input page is first
 * normalized into a temporary single-input PDF with zero rotation and a media box at the origin,
 * then drawn as an XPdfForm scaled to fit its cell. The selected pages, or the booklet plan's left
 * and right slots, form a flat list that is cut into runs of one sheet each. Bookmarks from each
 * input are remapped to the sheets their pages landed on, and booklet output is reopened to check
 * it against the preview.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Office3Convert.Core;

public static class PdfNUpBuilder
{
    public static void Write(ConversionRequest request, string output, Action<string> log, CancellationToken token)
    { var booklet = request.PdfNUpOptions?.Booklet is not null ? PdfBookletPlanner.Preview(request, token) : null;
      var options = request.PdfNUpOptions ?? new(); var layout = PdfNUpPolicy.Layout(options);
      var forms = new List<XPdfForm>(); var pages = new List<SourcePage>(); var marks = new List<PdfBookmarkOptions>();
      // Declared before the try block, so the forms in the finally block are disposed before the
      // temporary directory is removed.
      using var temp = SecureTemporaryDirectory.Create("pdf-nup");
      try
      { for (var index = 0; index < request.InputFiles.Count; index++)
        { token.ThrowIfCancellationRequested(); var sheet = temp.GetPath($"source-{index}.pdf");
          // A blank or whitespace password opens without a password.
          using var source = string.IsNullOrWhiteSpace(request.InputPassword) ? PdfReader.Open(request.InputFiles[index], PdfDocumentOpenMode.Import) : PdfReader.Open(request.InputFiles[index], request.InputPassword!, PdfDocumentOpenMode.Import);
          marks.Add(PdfBookmarkProcessor.Read(source, token)); using var single = new PdfDocument();
          // Pages are numbered from 1 across each input and collected in input order, so a flat
          // index into pages spans all inputs.
          for (var page = 0; page < source.PageCount; page++) { token.ThrowIfCancellationRequested(); Normalize(single.AddPage(source.Pages[page]), source.Pages[page]); pages.Add(new(index, page + 1)); }
          using (var stream = File.Create(sheet)) single.Save(stream, false);
          // Forms are indexed by input position, which SourcePage.InputIndex later relies on.
          forms.Add(XPdfForm.FromFile(sheet)); }
        var indexes = string.IsNullOrWhiteSpace(request.PageRange) ? PdfPageRangeParser.AllPageIndexes(pages.Count) : booklet is null ? PdfPageRangeParser.ParsePageIndexes(request.PageRange, pages.Count) : PdfBookletPlanner.SelectIndexes(request.PageRange, pages.Count);
        var selected = indexes.Select(index => pages[index]).ToArray(); if (selected.Length == 0) throw new ArgumentException(UiText.T("拼版至少需要一页。"));
        // Each booklet side yields two slots, left then right, from 1-based positions into
        // selected; an empty slot stays null and is left blank.
        var sheetPages = booklet is null ? selected.Cast<SourcePage?>().ToArray() : booklet.Sides.SelectMany(side => new SourcePage?[] { side.LeftSelection is { } left ? selected[left - 1] : null, side.RightSelection is { } right ? selected[right - 1] : null }).ToArray();
        var capacity = options.Columns * options.Rows; using var target = new PdfDocument();
        for (var begin = 0; begin < sheetPages.Length; begin += capacity)
        { token.ThrowIfCancellationRequested(); var sheet = target.AddPage(); sheet.Width = XUnit.FromPoint(layout.WidthPoints); sheet.Height = XUnit.FromPoint(layout.HeightPoints); if (booklet is not null) sheet.Rotate = booklet.Sides[begin / capacity].RotationDegrees;
          using var graphics = XGraphics.FromPdfPage(sheet);
          for (var cell = 0; cell < capacity && begin + cell < sheetPages.Length; cell++)
          { token.ThrowIfCancellationRequested(); var source = sheetPages[begin + cell]; if (source is null) { log($"Booklet sheet side {target.PageCount}, cell {cell + 1}: explicit blank."); continue; } var form = forms[source.InputIndex]; form.PageNumber = source.Page;
            // Columns 3, Rows 2, cell 4: row-major gives column 1, row 1; column-major gives
            // column 2, row 0.
            var column = options.ReadingOrder == PdfNUpReadingOrder.RowMajor ? cell % options.Columns : cell / options.Rows; var row = options.ReadingOrder == PdfNUpReadingOrder.RowMajor ? cell / options.Columns : cell % options.Rows;
            // The smaller ratio keeps the aspect ratio. A 600×800 page in a 200×300 cell scales by
            // 0.333 to 200×266.7 and is centred 16.7 points down in the cell.
            var scale = Math.Min(layout.CellWidthPoints / form.PointWidth, layout.CellHeightPoints / form.PointHeight); var width = form.PointWidth * scale; var height = form.PointHeight * scale;
            var x = layout.MarginPoints + column * (layout.CellWidthPoints + layout.GapPoints) + (layout.CellWidthPoints - width) / 2; var y = layout.MarginPoints + row * (layout.CellHeightPoints + layout.GapPoints) + (layout.CellHeightPoints - height) / 2;
            graphics.DrawImage(form, x, y, width, height); log($"Placed input {source.InputIndex + 1} page {source.Page} on sheet {target.PageCount}, cell {cell + 1}."); ConversionProgressContext.Report("Building", begin + cell + 1, sheetPages.Length, source.Page); } }
        for (var input = 0; input < forms.Count; input++)
        { var pageMap = sheetPages.Select((item, index) => new { item, sheet = index / capacity + 1 }).Where(item => item.item is not null && item.item.InputIndex == input).GroupBy(item => item.item!.Page).ToDictionary(group => group.Key, group => group.First().sheet);
          PdfBookmarkProcessor.Apply(target, PdfBookmarkProcessor.Remap(marks[input], pageMap), token); }
        // The stream is disposed explicitly so the file is closed before it is reopened for the
        // booklet check.
        token.ThrowIfCancellationRequested(); using var outputStream = File.Create(output); target.Save(outputStream, false); outputStream.Dispose();
        // Any mismatch in sheet count or per-sheet rotation with the preview fails the whole run.
        if (booklet is not null) { using var finalDocument = PdfReader.Open(output, PdfDocumentOpenMode.Import); if (finalDocument.PageCount != booklet.Sides.Count) throw new InvalidDataException(UiText.T("小册子页数与预览不一致。")); for (var sheet = 0; sheet < finalDocument.PageCount; sheet++) if (finalDocument.Pages[sheet].Rotate != booklet.Sides[sheet].RotationDegrees) throw new InvalidDataException(UiText.T("小册子正背面旋转与预览不一致。")); }
      }
      finally { foreach (var form in forms) form.Dispose(); }
    }
    internal static void Normalize(PdfPage target, PdfPage source)
    {
        var crop = source.EffectiveCropBoxReadOnly;
        var media = source.MediaBox;
        // The visible area is the intersection of the crop box and the media box.
        var left = Math.Max(crop.X1, media.X1);
        var right = Math.Min(crop.X2, media.X2);
        var bottom = Math.Max(crop.Y1, media.Y1);
        var top = Math.Min(crop.Y2, media.Y2);
        var userUnit = source.Elements.ContainsKey("/UserUnit") ? source.Elements.GetReal("/UserUnit") : 1;
        // Folds any multiple of 90 into 0–270, so −90 becomes 270.
        var rotation = ((source.Rotate % 360) + 360) % 360;
        if (right <= left || top <= bottom || double.IsNaN(userUnit) || double.IsInfinity(userUnit) || userUnit <= 0 || rotation is not (0 or 90 or 180 or 270)) throw new InvalidDataException(UiText.T("拼版源页面边界、单位或旋转无效。"));
        // The matrix moves the visible area to the origin and turns it upright. With rotation 90,
        // a point (x, y) maps to (u·(y−bottom), u·(right−x)).
        double[] ctm = rotation switch
        {
            0 => [userUnit, 0d, 0d, userUnit, -left * userUnit, -bottom * userUnit],
            90 => [0d, -userUnit, userUnit, 0d, -bottom * userUnit, right * userUnit],
            180 => [-userUnit, 0d, 0d, -userUnit, right * userUnit, top * userUnit],
            _ => new[] { 0d, userUnit, -userUnit, 0d, top * userUnit, -left * userUnit }
        };
        // For 90 and 270 degrees the width and height swap.
        var width = rotation is 90 or 270 ? top - bottom : right - left;
        width *= userUnit;
        var height = rotation is 90 or 270 ? right - left : top - bottom;
        height *= userUnit;
        if (double.IsInfinity(width) || double.IsInfinity(height) || width <= 0 || height <= 0) throw new InvalidDataException(UiText.T("拼版源页面尺寸无效。"));
        // Rotation and UserUnit are now baked into the matrix, so they are cleared to avoid
        // applying them twice.
        target.Rotate = 0;
        target.Elements.Remove("/UserUnit");
        var normalized = new PdfRectangle(new XPoint(0, 0), new XPoint(width, height));
        target.MediaBox = normalized;
        target.CropBox = normalized;
        target.TrimBox = normalized;
        target.BleedBox = normalized;
        target.ArtBox = normalized;
        var prefix = target.Contents.PrependContent();
        // The q operator saves the graphics state and cm applies the matrix to the original
        // content. The "R" format with the invariant culture keeps full precision and a dot as the
        // decimal point.
        prefix.CreateStream(Encoding.ASCII.GetBytes("q\n" + string.Join(" ", ctm.Select(value => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture))) + " cm\n"));
        var suffix = target.Contents.AppendContent();
        // The closing Q restores the state saved by the prefix.
        suffix.CreateStream(Encoding.ASCII.GetBytes("\nQ\n"));
    }
    /// <summary>
    /// Identifies one page by input position and 1-based page number.
    /// </summary>
    private sealed record SourcePage(int InputIndex, int Page);
}
