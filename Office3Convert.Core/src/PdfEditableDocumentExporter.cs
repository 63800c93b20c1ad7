/*
 * Converts a PDF into an editable DOCX or XLSX from the analyzer's native text, image and table
 * results. ExportToDocx checks the options, analyzes the PDF, and may run a second analysis with
 * reading regions whose pages replace the automatic ones. CreateDocx then writes each page through
 * one shared Writer, either as positioned frames and anchored pictures (visual) or as flowing
 * paragraphs, tables and inline pictures. Formatting overrides run only after every page is in the
 * body, just before the save. ExportToXlsx runs the same analysis and passes the result to the
 * workbook exporter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace Office3Convert.Core;

/// <summary>
/// Turns the native text, images and table candidates of a PDF into Word or Excel files. Visual
/// layout places every line and image at its PDF position on pages of the PDF's size; text-priority
/// layout writes flowing paragraphs, tables and pictures in reading order.
/// </summary>
public sealed class PdfEditableDocumentExporter
{
    /// <summary>
    /// Used on all four sides in flow layout, so the content width is the page width minus 108
    /// points; a 612-point page leaves 504 points for text and pictures.
    /// </summary>
    private const double FlowMarginPoints = 54;
    /// <summary>
    /// Both analyses in ExportToDocx run through this one analyzer instance.
    /// </summary>
    private readonly PdfDocxLayoutAnalyzer _analyzer = new();

    /// <summary>
    /// Returns the output path it was given; every option is checked before the PDF is read, so bad
    /// options fail before any analysis work.
    /// </summary>
    public string ExportToDocx(string input, string output, string pageRange, string inputPassword, DocxLayoutMode layout,
        Action<string> log, CancellationToken token, PdfDocxReadingOptions? reading = null,
        DocxFormattingOptions? formatting = null, DocxImageOptions? images = null)
    {
        // Reading regions, formatting overrides and image rules only have meaning for flowing text.
        if ((reading is not null || formatting is not null || images is not null) && layout != DocxLayoutMode.Compatibility)
            throw new ArgumentException(UiText.T("阅读区域、字体段落覆盖和图片策略只用于Editable DOCX输出。"));
        // These checks need no PDF; the source hash of the reading options is compared with the
        // file only later, when each page plan is built.
        if (reading is not null) PdfDocxReadingPolicy.ValidateOptions(reading);
        if (formatting is not null) DocxFormattingPolicy.ValidateOptions(formatting);
        if (images is not null) DocxImagePolicy.ValidateOptions(images);
        log($"Building {layout} DOCX from native PDF text: {Path.GetFileName(input)}.");
        // The null means automatic reading order; whether image rules will be applied is passed on
        // to the analysis.
        var document = _analyzer.Analyze(input, pageRange, inputPassword, log, token, null, images is not null);
        // Pages are matched by page number, and ToDictionary throws if the planned analysis yields
        // one number twice; pages missing from the planned result keep their automatic version.
        if (reading is not null)
        {
            // Pages with regions are read in their manual order; all other pages keep the
            // automatic order.
            var planned = _analyzer.Analyze(input, pageRange, inputPassword, log, token, reading, images is not null)
                .Pages.ToDictionary(page => page.PageNumber);
            document = document with { Pages = document.Pages.Select(page => planned.TryGetValue(page.PageNumber, out var plan) ? plan : page).ToArray() };
        }
        if (document.SkippedImageCount > 0)
            log($"Warning: {document.SkippedImageCount} PDF image(s) use an encoding that cannot be placed in DOCX and were left out.");
        // Formatting and image options go on to the writer, because they act on the finished
        // document and on the analyzed images.
        CreateDocx(output, document, layout, token, log, formatting, images);
        log($"Created {Path.GetFileName(output)} with {document.Pages.Count} page(s).");
        return output;
    }

    /// <summary>
    /// Takes no reading, formatting or image options, so the analyzer runs with its default
    /// arguments.
    /// </summary>
    public string ExportToXlsx(string input, string output, string pageRange, string inputPassword, Action<string> log, CancellationToken token)
    {
        log($"Building XLSX from native PDF text: {Path.GetFileName(input)}.");
        var document = _analyzer.Analyze(input, pageRange, inputPassword, log, token);
        PdfEditableWorkbookExporter.Write(output, document, log, token);
        return output;
    }

    /// <summary>
    /// Throws InvalidDataException when there are no pages. Image rules are applied before any page
    /// is written, so the Writer only sees the images left after the policy.
    /// </summary>
    internal static void CreateDocx(string outputPath, PdfDocxLayoutDocument document, DocxLayoutMode layout, CancellationToken token,
        Action<string>? log, DocxFormattingOptions? formatting, DocxImageOptions? imageOptions)
    {
        if (document.Pages.Count == 0) throw new InvalidDataException(UiText.T("没有可写入DOCX的页面。"));
        if (imageOptions is not null) document = DocxImagePolicy.Apply(document, imageOptions, token);
        // Any layout other than Visual is written as flowing text.
        var visual = layout == DocxLayoutMode.Visual;
        using (var word = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document))
        {
            var main = word.AddMainDocumentPart();
            main.Document = new Document(new Body());
            var body = main.Document.Body!;
            // One Writer serves all pages, so its drawing counter keeps rising and every picture
            // id in the document differs.
            var writer = new Writer(main);
            for (var index = 0; index < document.Pages.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var page = document.Pages[index];
                // Page sizes are clamped to 72–1584 points; a 2000-point-high PDF page becomes a
                // 1584-point Word page (31680 twips).
                var width = Math.Min(1584, Math.Max(72, page.WidthPoints));
                var height = Math.Min(1584, Math.Max(72, page.HeightPoints));
                // Visual pages need the page height to turn PDF y (up from the bottom) into Word
                // positions measured down from the top.
                foreach (var element in visual ? writer.VisualPage(page, height) : writer.FlowPage(page, width - FlowMarginPoints * 2, token))
                    body.Append(element);
                // Visual pages have no margins, because frames and anchors are placed relative to
                // the page edge.
                var margin = visual ? 0 : FlowMarginPoints;
                // A square page (width equal to height) is written as portrait.
                var section = new SectionProperties(
                    new PageSize { Width = Twips(width), Height = Twips(height), Orient = width > height ? PageOrientationValues.Landscape : PageOrientationValues.Portrait },
                    new PageMargin { Top = (int)Twips(margin), Bottom = (int)Twips(margin), Left = Twips(margin), Right = Twips(margin), Header = 0U, Footer = 0U, Gutter = 0U });
                // Each PDF page ends its own section, so every Word page keeps the PDF page size.
                if (index == document.Pages.Count - 1) body.Append(section);
                else body.Append(new Paragraph(new ParagraphProperties(section)));
                log?.Invoke($"Wrote DOCX page {index + 1}/{document.Pages.Count}.");
                // Progress counts written pages and also passes the PDF page number.
                ConversionProgressContext.Report("Writing", index + 1, document.Pages.Count, page.PageNumber);
            }
            // Applied to the whole main part, so it reaches every paragraph and table already
            // written.
            if (formatting is not null) DocxFormattingPolicy.Apply(main, formatting);
            main.Document.Save();
        }
    }

    /// <summary>
    /// 20 twips per point, with negatives clamped to 0; 12.34 points gives 246.8, rounded to 247.
    /// </summary>
    private static uint Twips(double points) => (uint)Math.Round(Math.Max(0, points) * 20);
    /// <summary>
    /// 12700 EMU per point, never below one point, so a 0.2-point image still gets an extent of
    /// 12700.
    /// </summary>
    private static long Emu(double points) => (long)Math.Round(Math.Max(1, points) * 12700);

    /// <summary>Writes the body elements of one page into one main document part.</summary>
    private sealed class Writer
    {
        private readonly MainDocumentPart _main;
        /// <summary>
        /// Pre-incremented before use, so the first drawing gets id 1; the same id names the
        /// drawing, its picture and, for anchors, its stacking order.
        /// </summary>
        private uint _drawingId;

        public Writer(MainDocumentPart main) => _main = main;

        /// <summary>Images behind the text at their PDF place; every line in a frame at its PDF place.</summary>
        public IEnumerable<OpenXmlElement> VisualPage(PdfDocxLayoutPage page, double pageHeight)
        {
            // All page images share one run in one paragraph; each is anchored to the page, so the
            // paragraph's position does not move them.
            if (page.Images.Count > 0)
                yield return new Paragraph(Compact(), new Run(page.Images.Select(image => (OpenXmlElement)Anchor(image, pageHeight)).ToArray()));
            // Vertical region columns are added only when EditableLines exist; otherwise the plain
            // Lines alone are written.
            var lines = (page.EditableLines ?? page.Lines).Concat(page.EditableLines is null ? Enumerable.Empty<PdfDocxTextLine>() : page.VerticalRegions.SelectMany(region => region.Columns));
            foreach (var line in lines)
            {
                // Horizontal lines get 15% extra width plus 4 points of room, in case Word's font
                // measures wider than the PDF text: a 100-point line gets a 119-point frame (2380
                // twips).
                var width = line.IsVerticalText ? line.Right - line.Left + 2 : (line.Right - line.Left) * 1.15 + 4;
                var properties = Compact();
                // Each line gets its own frame anchored to the page; a page 792 high with a line
                // top at 700 puts the frame 92 points (1840 twips) down from the top.
                properties.PrependChild(new FrameProperties
                {
                    Width = Twips(width).ToString(CultureInfo.InvariantCulture),
                    HorizontalPosition = HorizontalAnchorValues.Page,
                    VerticalPosition = VerticalAnchorValues.Page,
                    X = Twips(line.Left).ToString(CultureInfo.InvariantCulture),
                    Y = Twips(pageHeight - line.Top).ToString(CultureInfo.InvariantCulture),
                    Wrap = TextWrappingValues.Around
                });
                yield return new Paragraph(properties, TextRun(line, line.Text));
            }
            // An empty paragraph keeps a page without any content a valid page.
            if (page.Images.Count == 0 && !lines.Any()) yield return new Paragraph();
        }

        /// <summary>Paragraphs, tables, pictures and vertical blocks in reading order.</summary>
        public IEnumerable<OpenXmlElement> FlowPage(PdfDocxLayoutPage page, double contentWidth, CancellationToken token)
        {
            // Letters claimed by vertical columns are written once, as vertical blocks.
            if (page.EditableLines is not null) page = page with { Lines = page.EditableLines, UseVerticalFlow = true };
            // Blocks come back as text lines, tables, images or vertical column groups.
            IReadOnlyList<PdfEditablePageStructure.Block> blocks = PdfEditablePageStructure.Build(page);
            // With a reading plan, blocks are reordered by the region that holds their centre, and
            // blocks outside every region go last.
            if (page.ReadingPlan is { } plan) blocks = plan.Order(blocks, block => (block.Left, block.Bottom, block.Right, block.Top));
            var elements = new List<OpenXmlElement>();
            // Open paragraph and previous line carry state between blocks, so consecutive lines
            // can merge into one paragraph.
            Paragraph? open = null;
            PdfDocxTextLine? previous = null;
            foreach (var block in blocks)
            {
                token.ThrowIfCancellationRequested();
                if (block.Line is { } line)
                {
                    // A line directly under the previous one in the same size continues its paragraph.
                    var size = Math.Max(line.FontSizePoints, previous?.FontSizePoints ?? 0);
                    // Joins only if sizes differ by at most 1 point, the gap from the previous
                    // bottom to this top is between -2 and 0.9 × size, and the line does not start
                    // more than two sizes left of the previous one. At size 12 with previous
                    // bottom 700, a top of 692 (gap 8 ≤ 10.8) joins, while a top of 688 (gap 12)
                    // starts a new paragraph.
                    if (open is not null && previous is not null && Math.Abs(previous.FontSizePoints - line.FontSizePoints) <= 1 &&
                        previous.Bottom - line.Top is >= -2 && previous.Bottom - line.Top <= size * 0.9 && line.Left >= previous.Left - size * 2)
                    {
                        // Each joined line keeps its own run, so font, size and color can differ
                        // within the paragraph.
                        open.Append(TextRun(line, JoinsWithoutSpace(previous.Text, line.Text) ? line.Text : " " + line.Text));
                    }
                    else
                    {
                        // 120 twips is 6 points of space after each paragraph.
                        open = new Paragraph(new ParagraphProperties(new SpacingBetweenLines { After = "120" }), TextRun(line, line.Text));
                        elements.Add(open);
                    }
                    previous = line;
                    continue;
                }
                // Any non-line block breaks the chain, so text after a table or picture always
                // starts a new paragraph.
                open = null;
                previous = null;
                // The column count comes from the column anchors when present, otherwise from the
                // longest row.
                if (block.Rows is { } rows) elements.Add(TableOf(rows, block.ColumnAnchors?.Count ?? rows.Max(row => row.Count)));
                else if (block.Image is { } image)
                {
                    var width = image.RenderWidthPoints ?? image.Right - image.Left;
                    var height = image.RenderHeightPoints ?? image.Top - image.Bottom;
                    // Pictures only shrink to fit, never grow: an 800-point-wide image in 504
                    // points of content width scales by 0.63.
                    var scale = Math.Min(1, contentWidth / Math.Max(1, width));
                    elements.Add(new Paragraph(new Run(Inline(image, width * scale, height * scale))));
                }
                else if (block.VerticalColumns is { } columns) elements.Add(VerticalTable(columns));
            }
            // An empty page still yields one paragraph, so the section has content.
            if (elements.Count == 0) elements.Add(new Paragraph());
            return elements;
        }

        /// <summary>
        /// Zero spacing before and after keeps frame and picture paragraphs from shifting content
        /// down.
        /// </summary>
        private static ParagraphProperties Compact() => new(new SpacingBetweenLines { Before = "0", After = "0" });

        /// <summary>
        /// Rows shorter than the grid are padded with empty cells, and cells past the column count
        /// are not written; every cell gets a paragraph, even an empty one.
        /// </summary>
        private static Table TableOf(IReadOnlyList<IReadOnlyList<PdfDocxTextLine?>> rows, int columns)
        {
            var table = new Table(new TableProperties(new TableWidth { Type = TableWidthUnitValues.Auto, Width = "0" }, Borders()));
            table.Append(new TableGrid(Enumerable.Range(0, columns).Select(_ => new GridColumn()).ToArray()));
            foreach (var row in rows)
            {
                table.Append(new TableRow(Enumerable.Range(0, columns).Select(column =>
                {
                    var line = column < row.Count ? row[column] : null;
                    return new TableCell(line is null ? new Paragraph() : new Paragraph(TextRun(line, line.Text)));
                }).ToArray()));
            }
            return table;
        }

        /// <summary>One row whose cells hold the columns right to left, each written top to bottom.</summary>
        private static Table VerticalTable(IReadOnlyList<PdfDocxTextLine> columns)
        {
            // Each grid column is the text width plus 8 points, and the row is at least as tall as
            // the tallest column plus 8 points.
            var table = new Table(new TableProperties(new TableWidth { Type = TableWidthUnitValues.Auto, Width = "0" }));
            table.Append(new TableGrid(columns.Select(column => new GridColumn { Width = Twips(column.Right - column.Left + 8).ToString(CultureInfo.InvariantCulture) }).ToArray()));
            var row = new TableRow(new TableRowProperties(new TableRowHeight { Val = Twips(columns.Max(column => column.Top - column.Bottom) + 8), HeightType = HeightRuleValues.AtLeast }));
            row.Append(columns.Select(column => new TableCell(new TableCellProperties(new TextDirection { Val = TextDirectionValues.TopToBottomRightToLeft }),
                new Paragraph(TextRun(column, column.Text)))));
            table.Append(row);
            return table;
        }

        /// <summary>
        /// Border size is in eighths of a point, so 4 draws half-point lines.
        /// </summary>
        private static TableBorders Borders() => new(
            new TopBorder { Val = BorderValues.Single, Size = 4 }, new LeftBorder { Val = BorderValues.Single, Size = 4 },
            new BottomBorder { Val = BorderValues.Single, Size = 4 }, new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 });

        /// <summary>
        /// The same font name is set for all four script slots, so Latin and East Asian text both
        /// use it.
        /// </summary>
        private static Run TextRun(PdfDocxTextLine line, string text)
        {
            var font = WordFont(line.FontName);
            // Word sizes are in half-points: 10.5 points becomes 21, with 2 (one point) as the
            // floor.
            var half = Math.Max(2, (int)Math.Round(line.FontSizePoints * 2)).ToString(CultureInfo.InvariantCulture);
            var properties = new RunProperties(new RunFonts { Ascii = font, HighAnsi = font, EastAsia = font, ComplexScript = font });
            if (line.Bold) properties.Append(new Bold());
            if (line.Italic) properties.Append(new Italic());
            // Black is left out, so runs use the default text color.
            if (!string.Equals(line.ColorHex, "000000", StringComparison.OrdinalIgnoreCase)) properties.Append(new Color { Val = line.ColorHex });
            properties.Append(new FontSize { Val = half }, new FontSizeComplexScript { Val = half });
            var run = new Run(properties);
            // Line feeds inside the text become breaks within the run, not new paragraphs.
            var parts = Clean(text).Split('\n');
            for (var index = 0; index < parts.Length; index++)
            {
                if (index > 0) run.Append(new Break());
                run.Append(new Text(parts[index]) { Space = SpaceProcessingModeValues.Preserve });
            }
            return run;
        }

        private Drawing Inline(PdfDocxImage image, double width, double height)
        {
            // Inline pictures flow with the text at the scaled size the caller passes.
            var id = ++_drawingId;
            return new Drawing(new DW.Inline(
                new DW.Extent { Cx = Emu(width), Cy = Emu(height) },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = id, Name = "Picture " + id },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                Graphic(image, id, Emu(width), Emu(height)))
            { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });
        }

        /// <summary>
        /// Anchored pictures use the PDF box size and sit behind text at their page position;
        /// RelativeHeight follows the id, so later pictures stack above earlier ones.
        /// </summary>
        private Drawing Anchor(PdfDocxImage image, double pageHeight)
        {
            var id = ++_drawingId;
            long width = Emu(image.Right - image.Left), height = Emu(image.Top - image.Bottom);
            return new Drawing(new DW.Anchor(
                new DW.SimplePosition { X = 0L, Y = 0L },
                new DW.HorizontalPosition(new DW.PositionOffset(Emu(image.Left).ToString(CultureInfo.InvariantCulture))) { RelativeFrom = DW.HorizontalRelativePositionValues.Page },
                new DW.VerticalPosition(new DW.PositionOffset(Emu(pageHeight - image.Top).ToString(CultureInfo.InvariantCulture))) { RelativeFrom = DW.VerticalRelativePositionValues.Page },
                new DW.Extent { Cx = width, Cy = height },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.WrapNone(),
                new DW.DocProperties { Id = id, Name = "Picture " + id },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                Graphic(image, id, width, height))
            {
                DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U, SimplePos = false,
                RelativeHeight = id, BehindDoc = true, Locked = false, LayoutInCell = true, AllowOverlap = true
            });
        }

        private A.Graphic Graphic(PdfDocxImage image, uint id, long width, long height)
        {
            // Each call adds a new image part, so an image that repeats is stored once per use;
            // types other than JPEG and GIF are stored as PNG parts.
            var part = _main.AddImagePart(image.ContentType switch
            {
                "image/jpeg" => ImagePartType.Jpeg,
                "image/gif" => ImagePartType.Gif,
                _ => ImagePartType.Png
            });
            using (var stream = new MemoryStream(image.Bytes, false)) part.FeedData(stream);
            return new A.Graphic(new A.GraphicData(new PIC.Picture(
                new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = id, Name = "Image " + id + image.Extension },
                    new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(new A.Blip { Embed = _main.GetIdOfPart(part) }, new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties(new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = width, Cy = height }),
                    new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" });
        }
    }

    /// <summary>CJK text wraps without spaces, so lines of it are joined directly.</summary>
    private static bool JoinsWithoutSpace(string before, string after) =>
        before.Length > 0 && after.Length > 0 && before[^1] >= '\u2E80' && after[0] >= '\u2E80';

    /// <summary>Word names for PDF base fonts: "ABCDEF+TimesNewRomanPS-BoldMT" is "Times New Roman".</summary>
    private static string WordFont(string fontName)
    {
        // Only the text before the first hyphen is kept, then one of the suffixes is removed:
        // "TimesNewRomanPSMT" becomes "TimesNewRoman" and then "Times New Roman", and
        // "Arial-BoldMT" becomes "Arial".
        var name = fontName.Split('-')[0];
        // The length guard keeps a name that is only a suffix, such as "MT", from becoming empty.
        foreach (var suffix in new[] { "PSMT", "MT", "PS" })
            if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.Ordinal)) { name = name[..^suffix.Length]; break; }
        return name switch
        {
            "TimesNewRoman" or "Times" => "Times New Roman",
            "CourierNew" or "Courier" => "Courier New",
            "Helvetica" or "" => "Arial",
            _ => name
        };
    }

    /// <summary>Drops characters XML cannot hold (controls other than tab and line breaks, lone surrogates).</summary>
    private static string Clean(string text)
    {
        var builder = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            // Valid surrogate pairs are copied together, so characters outside the Basic
            // Multilingual Plane survive.
            if (char.IsHighSurrogate(c) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1])) { builder.Append(c).Append(text[++index]); continue; }
            // Carriage returns are dropped as controls, so "\r\n" leaves a single line feed and
            // later a single break.
            if (char.IsSurrogate(c) || c is '\uFFFE' or '\uFFFF' || c < ' ' && c is not ('\t' or '\n')) continue;
            builder.Append(c);
        }
        return builder.ToString();
    }
}
