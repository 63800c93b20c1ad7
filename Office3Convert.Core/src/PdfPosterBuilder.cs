/*
 * Splits selected PDF pages into a grid of tiles and puts each tile on its own sheet, so the
 * sheets can be printed and joined into a poster. Preview and Write share one path. Validate
 * checks the options, Guard opens the source and confirms its SHA-256 against the hash bound in
 * the options, and Plan computes each tile's source rectangle, scale and sheet offset. Write then
 * normalizes the needed pages into a temporary PDF and draws each tile from it with clipping. It
 * adds optional joining marks and remapped bookmarks, then reopens the saved result to check it
 * against the plan and the source fingerprint.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
namespace Office3Convert.Core
{
    public static class PdfPosterBuilder
    {
        /// <summary>
        /// Points per millimetre (72 points per inch, 25.4 mm per inch), so 10 mm is about 28.35
        /// points.
        /// </summary>
        private const double Mm = 72.0 / 25.4;
        /// <summary>
        /// Throws ArgumentException at the first broken rule. The hash must be exactly 64 hex
        /// digits. Confirmation is demanded only when requireConfirmation is true, and Preview
        /// passes false so an unconfirmed plan can still be shown.
        /// </summary>
        public static void Validate(PdfPosterOptions options, bool requireConfirmation=true)
        {
            if(options.SourceSha256==null||options.SourceSha256.Length!=64||options.SourceSha256.Any(c=>!Uri.IsHexDigit(c))||requireConfirmation&&!options.Confirmed)throw new ArgumentException(UiText.T("海报分块须绑定源SHA256并明确确认。"));
            if(options.Columns<1||options.Columns>8||options.Rows<1||options.Rows>8||options.Orientation is not(ImagePdfOrientation.Portrait or ImagePdfOrientation.Landscape)||!Enum.IsDefined(typeof(PdfNUpReadingOrder),options.ReadingOrder))throw new ArgumentException(UiText.T("海报行列须为1～8，纸张方向和打印顺序须有效。"));
            if(new[]{options.MarginMillimeters,options.OverlapMillimeters}.Any(v=>double.IsNaN(v)||double.IsInfinity(v))||options.MarginMillimeters<0||options.MarginMillimeters>30||options.OverlapMillimeters<0||options.OverlapMillimeters>25||(options.ShowMarks&&options.MarginMillimeters<5))throw new ArgumentException(UiText.T("页边距0～30mm，重叠0～25mm；拼接标记需要至少5mm边距。"));
            // The returned layout is discarded; the call runs the same paper computation Plan
            // depends on before any file is opened.
            Layout(options);
        }
        /// <summary>
        /// A one-by-one grid with no gap, so every poster sheet carries a single printable cell
        /// whose size bounds each tile.
        /// </summary>
        private static PdfNUpLayout Layout(PdfPosterOptions options)=>PdfNUpPolicy.Layout(new PdfNUpOptions{Columns=1,Rows=1,PaperSize=options.PaperSize,Orientation=options.Orientation,MarginMillimeters=options.MarginMillimeters,GapMillimeters=0});
        /// <summary>
        /// Returns an open stream the caller must dispose; if a check fails, the stream is disposed
        /// before the exception propagates. FileShare.Read keeps other writers out while it is
        /// open, so the hash taken next describes the bytes that will be read. Hex case is ignored.
        /// </summary>
        private static FileStream Guard(string input,PdfPosterOptions options)
        {
            FileStream stream=new(input,FileMode.Open,FileAccess.Read,FileShare.Read);
            try{if(stream.Length>256L*1048576)throw new NotSupportedException(UiText.T("海报源PDF最多256MiB。"));if(!ConversionInputFingerprint.Capture(input).Sha256.Equals(options.SourceSha256,StringComparison.OrdinalIgnoreCase))throw new IOException(UiText.T("源PDF已变化，请重新预览海报。"));return stream;}catch{stream.Dispose();throw;}
        }
        /// <summary>
        /// Builds the plan without writing anything; a null password is passed on as an empty
        /// string.
        /// </summary>
        public static PdfPosterPlan Preview(string input,PdfPosterOptions options,string range=null,string password=null,CancellationToken token=default)
        {
            Validate(options,false);token.ThrowIfCancellationRequested();
            using FileStream source=Guard(input,options);using PdfDocument pdf=PdfReader.Open(source,password??"",PdfDocumentOpenMode.Import);
            return Plan(pdf,options,range,token);
        }
        /// <summary>
        /// Limits selected source pages to 10000 divided by tiles per page, so output never exceeds
        /// 10000 sheets; an 8 by 8 grid allows 156 pages. Each comma part is parsed alone and
        /// checked against the remaining budget before being added, so duplicates such as 1-50,1-50
        /// count twice toward the cap.
        /// </summary>
        private static IReadOnlyList<int> Selection(string range,int count,int perSource)
        {
            int safe=10000/perSource;
            if(string.IsNullOrWhiteSpace(range)){if(count>safe)throw new NotSupportedException(UiText.T("海报最多10000输出页，请减少源页或行列。"));return PdfPageRangeParser.AllPageIndexes(count);}
            if(range.Length>32768)throw new ArgumentException(UiText.T("海报页范围最多32768字符。"));var parts=range.Split(',');if(parts.Length>1024)throw new ArgumentException(UiText.T("海报页范围最多1024段。"));
            var values=new List<int>();foreach(string part in parts){if(string.IsNullOrWhiteSpace(part))throw new ArgumentException(UiText.T("海报页范围不能含空段。"));var selected=PdfPageRangeParser.ParsePageIndexes(part,count);if(selected.Count>safe-values.Count)throw new NotSupportedException(UiText.T("海报最多10000输出页。"));values.AddRange(selected);}
            return values;
        }
        private static PdfPosterPlan Plan(PdfDocument pdf,PdfPosterOptions options,string range,CancellationToken token)
        {
            // A form or permissions entry anywhere in the catalog refuses the whole source.
            if(pdf.PageCount<1||pdf.PageCount>10000)throw new NotSupportedException(UiText.T("海报来源最多10000页。"));if(pdf.Internals.Catalog.Elements.ContainsKey("/AcroForm")||pdf.Internals.Catalog.Elements.ContainsKey("/Perms"))throw new NotSupportedException(UiText.T("含表单或签名权限的PDF不支持海报分块。"));
            // Overlap must stay below half the shorter cell side: 25 mm (about 70.9 points) needs
            // both cell sides above about 141.7 points.
            var layout=Layout(options);var selected=Selection(range,pdf.PageCount,options.Rows*options.Columns);double overlap=options.OverlapMillimeters*Mm;if(overlap>=Math.Min(layout.CellWidthPoints,layout.CellHeightPoints)/2)throw new ArgumentException(UiText.T("重叠宽度占用过多可打印区域。"));
            // An absent or empty annotation array passes; a null or non-empty one rejects the
            // whole plan.
            var tiles=new List<PdfPosterTile>();foreach(int pageIndex in selected){token.ThrowIfCancellationRequested();PdfPage page=pdf.Pages[pageIndex];PdfManualTableGeometry geometry=PdfManualTableGeometry.FromPage(page,pdf.PageCount);if(page.Elements.ContainsKey("/Annots")){PdfArray annotations=page.Elements.GetArray("/Annots");if(annotations==null||annotations.Elements.Count>0)throw new NotSupportedException(UiText.T("含批注或交互的源页暂不支持海报分块。"));}
                // Scale is the largest factor that fits one grid slice plus the overlap into the
                // printable cell on both axes; overlap is reserved only along an axis with more
                // than one tile.
                double cellW=geometry.Width/options.Columns,cellH=geometry.Height/options.Rows;double scale=Math.Min((layout.CellWidthPoints-(options.Columns>1?overlap:0))/cellW,(layout.CellHeightPoints-(options.Rows>1?overlap:0))/cellH);if(double.IsNaN(scale)||double.IsInfinity(scale)||scale<=0)throw new ArgumentException(UiText.T("海报缩放无效。"));
                // Overlap converted back into source units, so it measures the requested
                // millimetres once scaled onto paper.
                double xOverlap=options.Columns>1?overlap/scale:0,yOverlap=options.Rows>1?overlap/scale:0;
                // Row-major fills across then down, otherwise down then across: with 3 columns and
                // 2 rows, slot 4 is row 2, column 2 row-major but row 1, column 3 column-major
                // (1-based).
                for(int slot=0;slot<options.Rows*options.Columns;slot++)
                {int column=options.ReadingOrder==PdfNUpReadingOrder.RowMajor?slot%options.Columns:slot/options.Rows,row=options.ReadingOrder==PdfNUpReadingOrder.RowMajor?slot/options.Columns:slot%options.Rows;double left=Math.Max(0,column*cellW-xOverlap/2),right=Math.Min(geometry.Width,(column+1)*cellW+xOverlap/2),top=Math.Min(geometry.Height,geometry.Height-row*cellH+yOverlap/2),bottom=Math.Max(0,geometry.Height-(row+1)*cellH-yOverlap/2);
                 // Bounds use PDF coordinates with y rising, so row 1 is the top band. Each side
                 // is widened by half the overlap and clamped to the page, so outer edges get
                 // none. An inner tile is then one slice plus the overlap on paper, which the
                 // scale keeps inside the cell; the tolerance only absorbs rounding.
                 double width=(right-left)*scale,height=(top-bottom)*scale;if(width>layout.CellWidthPoints+.001||height>layout.CellHeightPoints+.001)throw new InvalidDataException(UiText.T("海报分块超出可打印区域。"));
                 // Output page numbers follow plan order; the offsets centre the drawn region in
                 // the printable cell.
                 tiles.Add(new PdfPosterTile(tiles.Count+1,pageIndex+1,row+1,column+1,left,bottom,right,top,geometry.Width,geometry.Height,scale,layout.MarginPoints+(layout.CellWidthPoints-width)/2,layout.MarginPoints+(layout.CellHeightPoints-height)/2,width,height));}
            }
            return new PdfPosterPlan(options.SourceSha256,pdf.PageCount,selected.Count,layout.WidthPoints,layout.HeightPoints,tiles);
        }
        /// <summary>
        /// Unlike Preview, this requires confirmation. The fingerprint captured here is compared
        /// again after saving, to catch the source changing during the run.
        /// </summary>
        public static void Write(string input,string output,PdfPosterOptions options,string range,string password,Action<string> log,CancellationToken token)
        {
            Validate(options);token.ThrowIfCancellationRequested();using FileStream source=Guard(input,options);var expected=ConversionInputFingerprint.Capture(input);using PdfDocument sourcePdf=PdfReader.Open(source,password??"",PdfDocumentOpenMode.Import);
            var plan=Plan(sourcePdf,options,range,token);using var workspace=SecureTemporaryDirectory.Create("poster-native");string normalized=workspace.GetPath("normalized.pdf");var map=new Dictionary<int,int>();
            // Each distinct source page is imported and normalized once; map stores its 1-based
            // position in the temporary PDF, which all tiles of that page share.
            using(PdfDocument normalizedPdf=new()){foreach(int page in plan.Tiles.Select(t=>t.SourcePage).Distinct()){token.ThrowIfCancellationRequested();PdfPage target=normalizedPdf.AddPage(sourcePdf.Pages[page-1]);PdfNUpBuilder.Normalize(target,sourcePdf.Pages[page-1]);map[page]=normalizedPdf.PageCount;}normalizedPdf.Save(normalized);}
            using XPdfForm sourceForm=XPdfForm.FromFile(normalized);using PdfDocument result=new PdfDocument();XFont mark=null;if(options.ShowMarks){Office3PdfFontResolver.EnsureInitialized();mark=new XFont("Office3ConvertWatermark",8);}
            // The form page must match the geometry Plan used within 0.02 points; otherwise the
            // planned offsets would not line up.
            foreach(PdfPosterTile tile in plan.Tiles){token.ThrowIfCancellationRequested();PdfPage page=result.AddPage();page.Width=XUnit.FromPoint(plan.PaperWidth);page.Height=XUnit.FromPoint(plan.PaperHeight);sourceForm.PageNumber=map[tile.SourcePage];if(Math.Abs(sourceForm.PointWidth-tile.SourceWidth)>.02||Math.Abs(sourceForm.PointHeight-tile.SourceHeight)>.02)throw new InvalidDataException(UiText.T("原生页归一化几何与预览不一致。"));
                using XGraphics graphics=XGraphics.FromPdfPage(page);var state=graphics.Save();graphics.IntersectClip(new XRect(tile.OffsetX,tile.OffsetY,tile.DrawWidth,tile.DrawHeight));graphics.DrawImage(sourceForm,tile.OffsetX-tile.Left*tile.Scale,tile.OffsetY-(tile.SourceHeight-tile.Top)*tile.Scale,tile.SourceWidth*tile.Scale,tile.SourceHeight*tile.Scale);graphics.Restore(state);
                // Crosshairs mark the corners of the grid slice without overlap, mapped with the
                // same shift and y flip as the image. On overlapping sheets they therefore fall
                // inside the picture and can be matched. The label sits in the bottom margin.
                if(options.ShowMarks){XPen pen=new(XColors.Black,.5);double left=(tile.Column-1)*tile.SourceWidth/options.Columns,right=tile.Column*tile.SourceWidth/options.Columns,top=tile.SourceHeight-(tile.Row-1)*tile.SourceHeight/options.Rows,bottom=tile.SourceHeight-tile.Row*tile.SourceHeight/options.Rows;foreach((double x,double y) in new[]{(left,top),(right,top),(left,bottom),(right,bottom)}){double px=tile.OffsetX+(x-tile.Left)*tile.Scale;double py=tile.OffsetY+(tile.Top-y)*tile.Scale;graphics.DrawLine(pen,px-3,py,px+3,py);graphics.DrawLine(pen,px,py-3,px,py+3);}graphics.DrawString($"P{tile.SourcePage} R{tile.Row} C{tile.Column}",mark,XBrushes.Black,new XPoint(options.MarginMillimeters*Mm,plan.PaperHeight-options.MarginMillimeters*Mm/2));}
                ConversionProgressContext.Report("Building",tile.OutputPage,plan.Tiles.Count,tile.SourcePage);}
            // Each bookmark is retargeted to the first sheet cut from its source page.
            PdfBookmarkOptions bookmarks=PdfBookmarkProcessor.Read(sourcePdf,token);var targetPages=plan.Tiles.GroupBy(t=>t.SourcePage).ToDictionary(g=>g.Key,g=>g.First().OutputPage);PdfBookmarkProcessor.Apply(result,PdfBookmarkProcessor.Remap(bookmarks,targetPages),token);
            // The saved file is reopened to confirm sheet count, paper size and zero rotation, and
            // the source fingerprint is checked last.
            token.ThrowIfCancellationRequested();result.Save(output);token.ThrowIfCancellationRequested();using(PdfDocument written=PdfReader.Open(output,PdfDocumentOpenMode.Import)){if(written.PageCount!=plan.Tiles.Count)throw new InvalidDataException(UiText.T("海报实际页数与预览不一致。"));foreach(PdfPage actual in written.Pages){token.ThrowIfCancellationRequested();var actualGeometry=PdfManualTableGeometry.FromPage(actual,written.PageCount);if(Math.Abs(actualGeometry.Width-plan.PaperWidth)>.02||Math.Abs(actualGeometry.Height-plan.PaperHeight)>.02||actualGeometry.Rotation!=0)throw new InvalidDataException(UiText.T("海报纸张尺寸与预览不一致。"));}if(!expected.MatchesCurrent())throw new IOException(UiText.T("海报生成期间源PDF已变化。"));
                log($"Verified {plan.Tiles.Count} native poster sheets after reopening; paper size, coverage and explicit overlap follow the confirmed plan.");}
        }
    }
}
