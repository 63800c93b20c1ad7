/*
 * Lists the annotations on a bounded page range of a PDF and saves the listing as a JSON report.
 * Inspect walks pages in order. For each annotation it resolves the entry, reads its subtype,
 * text, rectangle and highlight quads through Bounds and QuadPoints, and checks running totals
 * against count, text, geometry, time and report-size limits. Every exit, including normal
 * completion, goes through the local Fail, which snapshots the pages and annotations finished so
 * far. SaveReport later writes such a result to disk.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Office3Convert.Core;
public static class PdfAnnotationInspector
{
    /// <summary>
    /// Caps for the whole run: annotation entries, cumulative contents characters (further capped
    /// by options.MaxTextCharacters), and total quad points.
    /// </summary>
    public const int MaxEntries = 2000, MaxContents = 200000, MaxPoints = 8000;
    internal static PdfInspectionResult Inspect(PdfInspectionResult initial, string password, PdfInspectionOptions options, CancellationToken token, IProgress<PdfInspectionResult> progress)
    {
        var sw=Stopwatch.StartNew(); var pages=new List<PdfPageInspection>(); var items=new List<PdfAnnotationItem>();
        PdfInspectionResult result=initial; string hash="";
        // Starting estimate of the report size: the serialized initial result plus 1024 bytes of
        // headroom, grown per page below.
        int chars=0,points=0,envelope=System.Text.Encoding.UTF8.GetByteCount(System.Text.Json.JsonSerializer.Serialize(initial))+1024;
        try
        {
            using var stream=new FileStream(initial.Path,FileMode.Open,FileAccess.Read,FileShare.Read);
            if(stream.Length>options.MaxFileBytes)return Fail("FileSizeLimit");
            hash=ConversionInputFingerprint.Capture(initial.Path).Sha256;
            // Import mode with an empty password when none is given; a password failure surfaces
            // in the catch.
            using var doc=PdfReader.Open(stream,password??"",PdfDocumentOpenMode.Import);
            result=result with{Readable=true,PageCount=doc.PageCount};
            if(doc.PageCount>10000)return Fail("DocumentPageLimit");
            if(options.FirstPage>doc.PageCount)return Fail("RequestedRangeOutsideDocument");
            // Long arithmetic keeps FirstPage+MaxPages-1 from overflowing. For example, FirstPage
            // 5, MaxPages 10 and 8 pages give last = min(8, 14) = 8.
            int last=(int)Math.Min((long)doc.PageCount,(long)options.FirstPage+options.MaxPages-1);
            for(int pageNumber=options.FirstPage;pageNumber<=last;pageNumber++)
            {
                // Cancellation and timeout are checked before every page and again before every
                // annotation.
                string? reason=Limit(token,sw,options);if(reason is not null)return Fail(reason);
                var page=doc.Pages[pageNumber-1];var geometry=PdfManualTableGeometry.FromPage(page,doc.PageCount);var pageItems=new List<PdfAnnotationItem>();
                var array=page.Elements.GetArray("/Annots");
                for(int i=0;i<(array?.Elements.Count??0);i++)
                {
                    string? stop=Limit(token,sw,options);if(stop is not null)return Fail(stop);
                    // Invalid entries count toward MaxEntries too, since they are added to
                    // pageItems.
                    if(items.Count+pageItems.Count>=MaxEntries)return Fail("AnnotationCountLimit");
                    // Indirect entries are resolved so the dictionary test sees the real object.
                    var item=array!.Elements[i];if(item is PdfReference reference)item=reference.Value!;
                    if(item is not PdfDictionary dictionary){pageItems.Add(new PdfAnnotationItem(pageNumber,i+1,"Unknown","Unknown",false,null,null,Array.Empty<PdfAnnotationPoint>(),geometry.Width,geometry.Height,false,"InvalidAnnotation"));continue;}
                    // Only /Text and /Highlight are treated as textual. Other subtypes keep their
                    // name as the second type field but get "Unknown" as the first and carry no
                    // contents.
                    string raw=dictionary.Elements.GetName("/Subtype");string type=KnownType(raw);bool text=raw=="/Text"||raw=="/Highlight";
                    // A single contents string over 32767 characters, or a running total over
                    // min(MaxContents, MaxTextCharacters), stops the run rather than truncating.
                    string? content=text?dictionary.Elements.GetString("/Contents"):null;if((content?.Length??0)>32767||(long)chars+(content?.Length??0)>Math.Min(MaxContents,options.MaxTextCharacters))return Fail("AnnotationTextLimit");
                    var bounds=Bounds(dictionary,geometry);var quads=raw=="/Highlight"?QuadPoints(dictionary,geometry):(IReadOnlyList<PdfAnnotationPoint>)Array.Empty<PdfAnnotationPoint>();
                    if(points+quads.Count>MaxPoints)return Fail("AnnotationGeometryLimit");
                    // Mask 0x23 tests annotation flag bits 1, 2 and 32, which are Invisible,
                    // Hidden and NoView in the PDF standard.
                    bool hidden=(dictionary.Elements.GetInteger("/F")&0x23)!=0;
                    // The status is chosen in this order: no usable bounds, then hidden, then a
                    // highlight without quads, otherwise Visible.
                    pageItems.Add(new PdfAnnotationItem(pageNumber,i+1,text?type:"Unknown",type,text,content,bounds,quads,geometry.Width,geometry.Height,hidden,bounds is null?"OutsideCropOrInvalidRectangle":hidden?"HiddenOrNoView":raw=="/Highlight"&&quads.Count==0?"RectangleOnly":"Visible"));
                    chars+=content?.Length??0;points+=quads.Count;
                }
                var pageResult=new PdfPageInspection(pageNumber,geometry.Width,geometry.Height,geometry.Rotation.ToString(),0,0,0);
                // Each entry and the page record add their UTF-8 JSON length plus 2 bytes for
                // separators. The page is committed only if the estimate stays within 3145728
                // bytes (3 MiB).
                long envelopeDelta=pageItems.Sum(entry=>System.Text.Encoding.UTF8.GetByteCount(System.Text.Json.JsonSerializer.Serialize(entry))+2L)+System.Text.Encoding.UTF8.GetByteCount(System.Text.Json.JsonSerializer.Serialize(pageResult))+2;
                if(envelope+envelopeDelta>3145728)return Fail("AnnotationReportSizeLimit");
                envelope+=(int)envelopeDelta;
                items.AddRange(pageItems);
                pages.Add(pageResult);
                // Progress receives a partial snapshot whose stop reason is "InProgress".
                progress?.Report(Fail("InProgress"));
            }
            // A null reason marks a complete run. Any range that does not cover page 1 through the
            // last page is reported as PageRangeLimit.
            string full=options.FirstPage==1&&last==doc.PageCount?"":"PageRangeLimit";return Fail(full.Length==0?null:full);
        }
        catch(Exception ex){bool passwordRequired=ex is PdfReaderException&&ex.Message.IndexOf("password",StringComparison.OrdinalIgnoreCase)>=0;return Fail(token.IsCancellationRequested?"Canceled":passwordRequired?"PasswordRequired":"AnnotationParseError") with{EncryptedOrPasswordRequired=passwordRequired,ErrorMessage="PDF annotation inspection failed; only completed pages are listed."};}
        // Builds the returned result from the captured lists and the hash. It is used for success,
        // limits and errors alike; Partial is true whenever a reason is given.
        PdfInspectionResult Fail(string? reason)=>result with{Partial=reason is not null,StopReason=reason,ElapsedMilliseconds=sw.ElapsedMilliseconds,Pages=pages.ToArray(),InspectedPageCount=pages.Count,Annotations=new PdfAnnotationListing(1,hash,items.ToArray())};
    }
    private static string? Limit(CancellationToken token,Stopwatch clock,PdfInspectionOptions options)=>token.IsCancellationRequested?"Canceled":clock.ElapsedMilliseconds<options.TimeoutMilliseconds?null:"TimeLimit";
    /// <summary>
    /// Subtypes not listed here map to "Unknown".
    /// </summary>
    private static string KnownType(string type)=>type switch{"/Text"=>"Text","/Highlight"=>"Highlight","/Link"=>"Link","/Stamp"=>"Stamp","/Widget"=>"Widget","/Popup"=>"Popup","/FreeText"=>"FreeText","/Ink"=>"Ink","/Underline"=>"Underline","/StrikeOut"=>"StrikeOut","/Squiggly"=>"Squiggly","/FileAttachment"=>"FileAttachment",_=>"Unknown"};
    private static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
    internal static PdfAnnotationBounds? Bounds(PdfDictionary annotation,PdfManualTableGeometry geometry)
    {
        // The rectangle is rejected when it lacks exactly four finite numbers or has zero or
        // negative width or height. Any exception also yields null.
        try{var rect=annotation.Elements.GetArray("/Rect");if(rect is null||rect.Elements.Count!=4)return null;double[] raw={rect.Elements.GetReal(0),rect.Elements.GetReal(1),rect.Elements.GetReal(2),rect.Elements.GetReal(3)};if(raw.Any(value=>!Finite(value))||raw[2]<=raw[0]||raw[3]<=raw[1])return null;
        // All four corners are mapped, so the min/max extent holds whatever orientation FromRaw
        // produces. The result is then clamped to the page; for example, x from -20 to 30 on width
        // 100 becomes 0 to 30.
        var points=new[]{geometry.FromRaw(raw[0],raw[1]),geometry.FromRaw(raw[0],raw[3]),geometry.FromRaw(raw[2],raw[1]),geometry.FromRaw(raw[2],raw[3])};double left=Math.Max(0,points.Min(point=>point.X)),right=Math.Min(geometry.Width,points.Max(point=>point.X)),bottom=Math.Max(0,points.Min(point=>point.Y)),top=Math.Min(geometry.Height,points.Max(point=>point.Y));
        // A box that clamping reduces to nothing, such as one lying wholly off the page, returns
        // null.
        return left<right&&bottom<top?new(left,bottom,right,top):null;}catch{return null;}
    }
    private static IReadOnlyList<PdfAnnotationPoint> QuadPoints(PdfDictionary annotation,PdfManualTableGeometry geometry)
    {
        // Quad arrays must hold whole groups of 8 numbers, at most 1024 in total; otherwise no
        // points are returned.
        try{var quadPoints=annotation.Elements.GetArray("/QuadPoints");if(quadPoints is null||quadPoints.Elements.Count<8||quadPoints.Elements.Count%8!=0||quadPoints.Elements.Count>1024)return Array.Empty<PdfAnnotationPoint>();
        // Numbers are read as x/y pairs and each pair is mapped. One non-finite value discards the
        // whole list.
        var result=new List<PdfAnnotationPoint>();for(int i=0;i<quadPoints.Elements.Count;i+=2){double x=quadPoints.Elements.GetReal(i),y=quadPoints.Elements.GetReal(i+1);if(!Finite(x)||!Finite(y))return Array.Empty<PdfAnnotationPoint>();var point=geometry.FromRaw(x,y);result.Add(new(point.X,point.Y));}return result;}catch{return Array.Empty<PdfAnnotationPoint>();}
    }
    public static void SaveReport(string path,PdfInspectionResult result)
    {
        if(result.Mode!=PdfInspectionMode.Annotations||result.Annotations is null)throw new ArgumentException("Select an annotation inspection result.");
        // The full output path is compared case-insensitively with the source path, so the report
        // cannot replace the PDF it describes.
        if(Path.GetFullPath(path).Equals(result.Path,StringComparison.OrdinalIgnoreCase))throw new IOException("Annotation report cannot overwrite its source PDF.");
        if(!Path.GetExtension(path).Equals(".json",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Annotation reports use .json.");
        // The serialized report must fit in 4194304 UTF-8 bytes (4 MiB) before AtomicFile writes
        // it.
        string text=System.Text.Json.JsonSerializer.Serialize(result,DesktopTaskImport.JsonOptions);if(System.Text.Encoding.UTF8.GetByteCount(text)>4194304)throw new InvalidDataException("Annotation report exceeds 4MiB.");AtomicFile.WriteAllText(path,text);
    }
}
