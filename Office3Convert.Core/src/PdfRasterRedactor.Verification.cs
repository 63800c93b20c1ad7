using System;
using System.IO;
using System.Linq;
using System.Threading;
using PDFtoImage;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;

public static partial class PdfRasterRedactor
{
    /// <summary>
    /// Reads the written file back and refuses it unless it is an independent raster PDF: the same
    /// page count and visible sizes, no native text, attachments, forms, annotations or document
    /// information fields, and every selected rectangle opaque black when rendered again. (The
    /// XMP packet PDFsharp writes into every new file carries none of the source's metadata.)
    /// </summary>
    private static void Verify(string output, PdfManualTableGeometry[] geometry, PdfRasterRedactionOptions options, int dpi, CancellationToken token)
    {
        var bytes = File.ReadAllBytes(output);
        using (var written = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Import))
        {
            var catalog = written.Internals.Catalog.Elements;
            if (written.PageCount != geometry.Length || catalog.ContainsKey("/AcroForm") ||
                catalog.GetDictionary("/Names")?.Elements.ContainsKey("/EmbeddedFiles") == true ||
                new[] { written.Info.Title, written.Info.Author, written.Info.Subject, written.Info.Keywords }.Any(value => value.Length > 0))
                throw new InvalidDataException(UiText.T("遮盖输出仍含原文档结构、附件、表单或元数据，未交付。"));
            for (var index = 0; index < geometry.Length; index++)
            {
                var page = written.Pages[index];
                if (page.Elements.ContainsKey("/Annots") || Math.Abs(page.Width.Point - geometry[index].Width) > 0.01 || Math.Abs(page.Height.Point - geometry[index].Height) > 0.01)
                    throw new InvalidDataException(UiText.T("遮盖输出页面尺寸或批注与源页不一致，未交付。"));
            }
        }
        using (var text = UglyToad.PdfPig.PdfDocument.Open(bytes))
            if (text.GetPages().Any(page => page.Letters.Count > 0))
                throw new InvalidDataException(UiText.T("遮盖输出仍含可抽取文字，未交付。"));
        foreach (var pageRegions in options.Regions.GroupBy(region => region.Page))
        {
            token.ThrowIfCancellationRequested();
            var g = geometry[pageRegions.Key - 1];
            var (width, height) = PixelSize(g, dpi);
            using var rendered = Conversion.ToImage(bytes, pageRegions.Key - 1, null, new RenderOptions { Dpi = dpi, Width = width, Height = height, UseTiling = true });
            if (rendered.Width != width || rendered.Height != height || rendered.BytesPerPixel != 4)
                throw new InvalidDataException(UiText.T("遮盖校验渲染尺寸与可见页几何不一致。"));
            var pixels = rendered.GetPixelSpan();
            foreach (var region in pageRegions)
            {
                var rect = PixelRect(region, g, width, height);
                // Edge pixels may be resampled when the page image is drawn, so the check covers
                // the rectangle's interior.
                for (var y = Math.Max(0, rect.TopPixel + 1); y < Math.Min(height, rect.BottomPixel - 1); y++)
                    for (var x = Math.Max(0, rect.LeftPixel + 1); x < Math.Min(width, rect.RightPixel - 1); x++)
                    {
                        var offset = y * rendered.RowBytes + x * 4;
                        if (pixels[offset] > 8 || pixels[offset + 1] > 8 || pixels[offset + 2] > 8 || pixels[offset + 3] < 247)
                            throw new InvalidDataException(UiText.F($"第{pageRegions.Key}页遮盖区域在输出中不是不透明黑色，未交付。"));
                    }
            }
        }
    }
}
