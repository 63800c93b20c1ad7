/*
 * Reads a PDF with PdfSharp in import mode and lists the Link annotations on a requested page
 * range, classifying each target as a local page, URI, remote file or unknown without opening or
 * running anything. Inspect drives the work: for each page and annotation it calls Target, which
 * goes to Local and FindNamed for internal destinations or to UriTarget for URI actions. The
 * shared Limit closure carries cancellation and the time budget into those helpers. Any limit or
 * failure returns a Partial snapshot of the pages already completed. SaveReport later writes that
 * result as JSON, but only if the source's SHA-256 still matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using UglyToad.PdfPig.Content;
using PS = PdfSharp.Pdf;
using PAdvanced = PdfSharp.Pdf.Advanced;
using IO = PdfSharp.Pdf.IO;
namespace Office3Convert.Core;
public static class PdfLinkInspector
{
    /// <summary>
    /// Cap on links across the whole inspection. It counts both committed items and the current
    /// page's pending items.
    /// </summary>
    public const int MaxLinks = 2000;
    /// <summary>
    /// Combined budget for Target and ResolvedUri text. Inspect uses the smaller of this and
    /// options.MaxTextCharacters.
    /// </summary>
    public const int MaxTargetCharacters = 200000;
    /// <summary>
    /// Page is 1-based and set only for LocalPage. ResolvedUri is filled only when an absolute URI
    /// was parsed or a relative one was joined to a declared base. Reason is a short
    /// machine-readable code.
    /// </summary>
    private sealed record Destination(string Kind, string? Target, int? Page, string Reason, string? ResolvedUri = null);
    /// <summary>
    /// Thrown from deep helpers when one string is too long. Inspect catches it and maps it to the
    /// LinkTargetTextLimit stop.
    /// </summary>
    private sealed class TargetLimitException : Exception;
    /// <summary>
    /// Unwraps only one level of indirect reference; a reference that points to another reference
    /// is returned as is.
    /// </summary>
    private static PS.PdfItem Resolve(PS.PdfItem value)=>value is PAdvanced.PdfReference r?r.Value:value;
    private static PS.PdfDictionary? Dictionary(PS.PdfItem value)=>Resolve(value) as PS.PdfDictionary;
    /// <summary>
    /// Names lose their leading slashes, so "/Chap1" and the string "Chap1" compare equal. Text
    /// over 8192 characters throws, while text containing any control character yields null and is
    /// treated as invalid.
    /// </summary>
    private static string? Text(PS.PdfItem value){var item=Resolve(value);string? text=item is PS.PdfString s?s.Value:item is PS.PdfName n?n.Value.TrimStart('/'):null;if(text?.Length>8192)throw new TargetLimitException();return text is null||text.Any(char.IsControl)?null:text;}
    /// <summary>
    /// Tries the catalog's /Dests dictionary first, keyed by "/"+name, then falls back to the
    /// /Names → /Dests name tree. Returns null if neither holds the name.
    /// </summary>
    private static PS.PdfItem? FindNamed(PS.PdfDocument document,string name,CancellationToken token,Func<string?>limit)
    {
        var catalog=document.Internals.Catalog.Elements;
        var direct=catalog.GetDictionary("/Dests");
        if(direct?.Elements["/"+name]is{}item)return item;
        var names=catalog.GetDictionary("/Names")?.Elements.GetDictionary("/Dests");
        var visited=new HashSet<PS.PdfDictionary>();int nodes=0,entries=0;
        return names is null?null:Walk(names,0);
        // Depth-first search of the name tree, bounded at depth 16, 1000 nodes and 10000 key/value
        // entries. The visited set turns a cyclic tree into an error. When Limit reports a stop,
        // this also throws InvalidDataException, which Local reports as a tree failure; Inspect
        // then rechecks Limit and stops. Cancellation through the token escapes as
        // OperationCanceledException instead.
        PS.PdfItem? Walk(PS.PdfDictionary node,int depth)
        {
            token.ThrowIfCancellationRequested();
            if(limit() is not null||depth>16||++nodes>1000||!visited.Add(node))throw new InvalidDataException("Named destination traversal limit.");
            var array=node.Elements.GetArray("/Names");
            // /Names holds alternating key, value items, so an odd count is malformed. Keys are
            // compared exactly after Text normalises them.
            if(array is not null){if(array.Elements.Count%2!=0||array.Elements.Count>20000)throw new InvalidDataException("Invalid destination names.");for(int i=0;i<array.Elements.Count;i+=2){if(++entries>10000)throw new InvalidDataException("Destination count limit.");if(Text(array.Elements[i])==name)return array.Elements[i+1];}}
            var kids=node.Elements.GetArray("/Kids");
            if(kids is null)return null;
            if(kids.Elements.Count>1000)throw new InvalidDataException("Destination node count limit.");
            foreach(var item in kids.Elements){var found=Walk(Dictionary(item)??throw new InvalidDataException("Invalid destination node."),depth+1);if(found is not null)return found;}
            return null;
        }
    }
    /// <summary>
    /// Unwraps step by step, up to 16 times: an action dictionary is replaced by its /D entry, and
    /// a string or name is looked up through FindNamed. This continues until an explicit
    /// destination array appears. For example, "Chap1" → {/D [pageRef /XYZ 0 700 0]} → the array →
    /// LocalPage with that page's number. A name seen twice is reported as cyclic.
    /// </summary>
    private static Destination Local(PS.PdfDocument document,PS.PdfItem value,IReadOnlyDictionary<string,int> pages,CancellationToken token,Func<string?>limit)
    {
        var visited=new HashSet<string>(StringComparer.Ordinal);string? name=null;
        for(int depth=0;depth<16;depth++)
        {
            token.ThrowIfCancellationRequested();value=Resolve(value);
            if(value is PS.PdfDictionary action){value=action.Elements["/D"];continue;}
            if(value is PS.PdfString or PS.PdfName){name=Text(value);if(name is null||!visited.Add(name))return new("Unknown",name,null,"InvalidOrCyclicNamedDestination");try{value=FindNamed(document,name,token,limit);}catch(InvalidDataException){return new("Unknown",name,null,"NamedDestinationLimitOrInvalidTree");}if(value is null)return new("Unknown",name,null,"NamedDestinationMissing");continue;}
            // An explicit destination is a page plus a view name plus up to four numbers, hence 2
            // to 6 elements.
            if(value is not PS.PdfArray destination||destination.Elements.Count is < 2 or > 6)return new("Unknown",name,null,"InvalidLocalDestination");
            // Accepts either an indirect page reference or a page dictionary that carries its own
            // reference. Either way, the object ID string is looked up in the page map Inspect
            // built.
            var page=destination.Elements[0] as PAdvanced.PdfReference??(Resolve(destination.Elements[0]) as PS.PdfDictionary)?.Reference;
            var view=Resolve(destination.Elements[1]) as PS.PdfName;
            return page is null||!pages.TryGetValue(page.ObjectID.ToString(),out int number)
                ?new("Unknown",name,null,"LocalPageReferenceMissing")
                :view?.Value is "/XYZ" or "/Fit" or "/FitH" or "/FitV" or "/FitR" or "/FitB" or "/FitBH" or "/FitBV"
                ?new("LocalPage",name,number,name is null?"DirectPageReference":"ResolvedNamedDestination")
                :new("Unknown",name,null,"UnsupportedDestinationView");
        }
        return new("Unknown",name,null,"DestinationDepthLimit");
    }
    /// <summary>
    /// actionType defaults to "DirectDestination" when there is no /A, and overlong /S names become
    /// "Unknown". Having both /Dest and /A, or an /A that is not a dictionary, is reported instead
    /// of guessed at.
    /// </summary>
    private static Destination Target(PS.PdfDocument document,PS.PdfDictionary annotation,IReadOnlyDictionary<string,int> pages,CancellationToken token,Func<string?>limit,out string actionType)
    {
        var action=Dictionary(annotation.Elements["/A"]);actionType=action?.Elements.GetName("/S")??"DirectDestination";if(actionType.Length>256)actionType="Unknown";
        if(annotation.Elements.ContainsKey("/Dest")&&annotation.Elements.ContainsKey("/A"))return new("Unknown",null,null,"ConflictingDestinationAndAction");
        if(annotation.Elements.ContainsKey("/A")&&action is null)return new("Unknown",null,null,"InvalidActionDictionary");
        var result=action is null?Local(document,annotation.Elements["/Dest"],pages,token,limit):actionType switch{
            "/GoTo"=>Local(document,action.Elements["/D"],pages,token,limit),
            "/URI"=>UriTarget(document,action.Elements["/URI"]),
            "/GoToR"=>(Text(action.Elements["/F"])??Text(Dictionary(action.Elements["/F"])?.Elements["/UF"])??Text(Dictionary(action.Elements["/F"])?.Elements["/F"]))is string file?new("RemoteFile",file,null,"RemoteDestinationNotOpenedOrResolved"):new("Unknown",null,null,"InvalidRemoteFileTarget"),
            _=>new("Unknown",null,null,"UnsupportedActionNotExecuted")};
        // A /Next chain is noted in Reason but not followed.
        return action?.Elements.ContainsKey("/Next")==true?result with{Reason=result.Reason+";AdditionalActionsNotInspectedOrExecuted"}:result;
    }
    /// <summary>
    /// Only a PDF string is accepted as a URI; a name object gives InvalidUriValue. An absolute URI
    /// is normalised, while a relative one is joined to the catalog's /URI /Base when that base is
    /// itself absolute. Normalised forms over 8192 characters throw TargetLimitException.
    /// </summary>
    private static Destination UriTarget(PS.PdfDocument document,PS.PdfItem value)
    {
        if(Resolve(value) is not PS.PdfString||Text(value) is not string uri)return new("Unknown",null,null,"InvalidUriValue");
        if(Uri.TryCreate(uri,UriKind.Absolute,out var absolute)){if(absolute.AbsoluteUri.Length>8192)throw new TargetLimitException();return new("Uri",uri,null,"LiteralUriNotOpened",absolute.AbsoluteUri);}
        var baseEntry=document.Internals.Catalog.Elements.GetDictionary("/URI")?.Elements["/Base"];
        if(Resolve(baseEntry) is PS.PdfString&&Text(baseEntry) is string baseText&&Uri.TryCreate(baseText,UriKind.Absolute,out var baseUri)&&Uri.TryCreate(baseUri,uri,out var resolved)){if(resolved.AbsoluteUri.Length>8192)throw new TargetLimitException();return new("Uri",uri,null,"ResolvedDeclaredBaseUriNotOpened",resolved.AbsoluteUri);}
        return new("Uri",uri,null,"RelativeUriWithoutUsableDeclaredBaseNotResolvedOrOpened");
    }
    internal static PdfInspectionResult Inspect(PdfInspectionResult initial,string? password,PdfInspectionOptions options,CancellationToken token,IProgress<PdfInspectionResult>? progress)
    {
        // documentBytes starts at the serialized size of the initial result plus 1024 bytes of
        // headroom. It is a running estimate checked against the 3 MiB report cap.
        var clock=System.Diagnostics.Stopwatch.StartNew();var items=new List<PdfLinkItem>();var pages=new List<PdfPageInspection>();var result=initial;string hash="";long documentBytes=System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(initial))+1024;int targetChars=0;
        string? Limit()=>token.IsCancellationRequested?"Canceled":clock.ElapsedMilliseconds>=options.TimeoutMilliseconds?"TimeLimit":null;
        // Partial is true exactly when a reason is given, so a null reason marks a complete run.
        // The snapshot reads the lists as they stand, without any half-finished page.
        PdfInspectionResult Partial(string? reason)=>result with{Partial=reason is not null,StopReason=reason,ElapsedMilliseconds=clock.ElapsedMilliseconds,Pages=pages.ToArray(),InspectedPageCount=pages.Count,
            Links=new(1,hash,items.ToArray())};
        // Every exit point inside the try returns Partial. TargetLimitException becomes
        // LinkTargetTextLimit. Other exceptions become Canceled, PasswordRequired when a
        // PdfReaderException message mentions a password, or LinkParseError.
        try
        {
            // The stream stays open with FileShare.Read for the whole run, so other readers are
            // allowed but writers are not.
            using var stream=new FileStream(initial.Path,FileMode.Open,FileAccess.Read,FileShare.Read);
            if(stream.Length>options.MaxFileBytes)return Partial("FileSizeLimit");
            // The fingerprint is taken before parsing and compared again after the last page, to
            // catch a source that changed mid-run.
            var fingerprint=ConversionInputFingerprint.Capture(initial.Path);hash=fingerprint.Sha256;
            using var document=IO.PdfReader.Open(stream,password??"",IO.PdfDocumentOpenMode.Import);
            result=result with{Readable=true,PageCount=document.PageCount};
            if(document.PageCount>10000)return Partial("DocumentPageLimit");
            if(options.FirstPage>document.PageCount)return Partial("RequestedRangeOutsideDocument");
            // Maps each page's object ID string to its 1-based number so destinations can be
            // resolved to page numbers.
            var pageNumbers=Enumerable.Range(0,document.PageCount).ToDictionary(i=>document.Pages[i].Reference.ObjectID.ToString(),i=>i+1);
            // The sum is done in long so a huge MaxPages cannot overflow. For example, FirstPage
            // 3, MaxPages 5 and 6 pages give min(6, 7) = 6.
            int last=(int)Math.Min(document.PageCount,options.FirstPage+(long)options.MaxPages-1);
            for(int page=options.FirstPage;page<=last;page++)
            {
                // Limit is checked both before and after the test hook, so a hook that cancels or
                // stalls stops the run before this page is read.
                var stop=Limit();if(stop is not null)return Partial(stop);PdfInspector.BeforePageForTests?.Invoke(page);var late=Limit();if(late is not null)return Partial(late);
                var pdfPage=document.Pages[page-1];
                var geometry=PdfManualTableGeometry.FromPage(pdfPage,document.PageCount);var pageItems=new List<PdfLinkItem>();
                // An /Annots entry that exists but is not an array stops the run rather than being
                // skipped.
                var annots=pdfPage.Elements.GetArray("/Annots");if(pdfPage.Elements.ContainsKey("/Annots")&&annots is null)return Partial("InvalidAnnotationArray");if(annots?.Elements.Count>10000)return Partial("AnnotationArrayLimit");
                for(int index=0;index<(annots?.Elements.Count??0);index++)
                {
                    var annotationStop=Limit();if(annotationStop is not null)return Partial(annotationStop);
                    // Non-link annotations are skipped, but index+1 still counts every annotation,
                    // so link numbers keep their position in /Annots.
                    var annotation=Dictionary(annots!.Elements[index]);if(annotation is null)return Partial("InvalidAnnotationDictionary");if(annotation.Elements.GetName("/Subtype")!="/Link")continue;
                    if(items.Count+pageItems.Count>=MaxLinks)return Partial("LinkCountLimit");
                    var destination=Target(document,annotation,pageNumbers,token,Limit,out string actionType);
                    var resolutionStop=Limit();if(resolutionStop is not null)return Partial(resolutionStop);
                    int textLength=(destination.Target?.Length??0)+(destination.ResolvedUri?.Length??0);
                    // The link is rejected before it is added, so the committed text never exceeds
                    // the budget.
                    if(targetChars+textLength>Math.Min(MaxTargetCharacters,options.MaxTextCharacters))return Partial("LinkTargetTextLimit");
                    // Mask 35 tests the Invisible (1), Hidden (2) and NoView (32) annotation
                    // flags. A null bounds value means the rectangle is invalid or outside the
                    // crop box.
                    var bounds=PdfAnnotationInspector.Bounds(annotation,geometry);bool hidden=(annotation.Elements.GetInteger("/F")&35)!=0;
                    pageItems.Add(new PdfLinkItem(page,index+1,destination.Kind,actionType,destination.Target,destination.Page,destination.Reason,bounds,geometry.Width,geometry.Height,hidden,
                        bounds is null?"OutsideCropOrInvalidRectangle":hidden?"HiddenOrNoView":"Visible"){ResolvedUri=destination.ResolvedUri});
                    targetChars+=textLength;
                }
                var pageStop=Limit();if(pageStop is not null)return Partial(pageStop);
                var pageInfo=new PdfPageInspection(page,geometry.Width,geometry.Height,geometry.Rotation.ToString(),0,0,0);
                // Estimates this page's share of the report from each serialized item and the page
                // info, adding 2 bytes each for separators.
                long pageBytes=pageItems.Sum(item=>System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(item))+2)+System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(pageInfo))+2;
                const long maxLinkReportBytes=3*1024*1024;
                // A page's links and info are committed together or not at all, so a size stop
                // never leaves a half-listed page.
                if(documentBytes+pageBytes>maxLinkReportBytes)return Partial("LinkReportSizeLimit");
                documentBytes+=pageBytes;
                items.AddRange(pageItems);pages.Add(pageInfo);
                progress?.Report(Partial("InProgress"));
            }
            if(!fingerprint.MatchesCurrent())return Partial("SourceChanged");
            // Any range other than the whole document is marked partial with PageRangeLimit even
            // when every requested page finished.
            return Partial(options.FirstPage!=1||last!=document.PageCount?"PageRangeLimit":null);
        }
        catch(TargetLimitException){return Partial("LinkTargetTextLimit");}catch(Exception exception){bool passwordRequired=exception is IO.PdfReaderException&&exception.Message.IndexOf("password",StringComparison.OrdinalIgnoreCase)>=0;return Partial(token.IsCancellationRequested?"Canceled":passwordRequired?"PasswordRequired":"LinkParseError")with{EncryptedOrPasswordRequired=passwordRequired,ErrorMessage="PDF link inspection failed; only completed pages are listed."};}
    }
    /// <summary>
    /// Requires a Links-mode result, refuses to overwrite its source, and requires a .json target.
    /// The source is re-hashed under a read lease so the export still matches the PDF on disk.
    /// </summary>
    public static void SaveReport(string path,PdfInspectionResult result)
    {
        if(result.Mode!=PdfInspectionMode.Links||result.Links is null)throw new ArgumentException("Select a link inspection result.");
        // Compared case-insensitively against the stored source path after full-path
        // normalisation.
        if(Path.GetFullPath(path).Equals(result.Path,StringComparison.OrdinalIgnoreCase))throw new IOException("Link report cannot overwrite its source PDF.");
        if(!Path.GetExtension(path).Equals(".json",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Link reports use .json.");
        // The lease blocks writers to the source while it is re-hashed and the report is written.
        using var lease=new FileStream(result.Path,FileMode.Open,FileAccess.Read,FileShare.Read);
        if(ConversionInputFingerprint.Capture(result.Path).Sha256!=result.Links.SourceSha256)throw new IOException("Link source changed; inspect it again before export.");
        var text=JsonSerializer.Serialize(result,DesktopTaskImport.JsonOptions);
        const long maxLinkReportBytes=4*1024*1024;
        // Checked on the final serialized text, which uses the import JSON options rather than
        // Inspect's default ones, so the cap here is 4 MiB.
        if(System.Text.Encoding.UTF8.GetByteCount(text)>maxLinkReportBytes)throw new InvalidDataException("Link report exceeds 4MiB.");
        AtomicFile.WriteAllText(path,text);
    }
}
