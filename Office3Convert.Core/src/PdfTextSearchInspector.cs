/*
 * Searches the text of a range of PDF pages for a query and returns a size-bounded report of hits
 * with highlight boxes. Inspect opens the file twice: once with PdfSharp for the page count and
 * geometry, and once with PdfPig for the letters. For each page it groups letters into lines and
 * builds a whitespace-free search string with a parallel list that maps each character back to its
 * letter, then turns every match into one clamped box per line. Each limit, the timeout and
 * cancellation end the run through F, which returns the hits gathered so far with a stop reason.
 * RequireCurrentSource later checks that the file still matches the hash stored in a listing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
namespace Office3Convert.Core;
public static class PdfTextSearchInspector
{
    /// <summary>
    /// Rejects queries that are null, only whitespace, longer than 512 UTF-16 units or hold
    /// non-whitespace control characters; the loop then rejects unpaired surrogates, with ++i
    /// stepping over a valid low half.
    /// </summary>
    public static void ValidateQuery(string query)
    {
        if(query is null || string.IsNullOrWhiteSpace(query) || query.Length>512 || query.Any(c=>char.IsControl(c)&&!char.IsWhiteSpace(c)))throw new ArgumentException(UiText.T("查找内容须为1～512字符的非空普通文字；不回显内容。"));
        for(int i=0;i<query.Length;i++){if(char.IsHighSurrogate(query[i])){if(i+1<query.Length&&char.IsLowSurrogate(query[++i]))continue;throw new ArgumentException(UiText.T("查找文字包含无效Unicode。"));}if(char.IsLowSurrogate(query[i]))throw new ArgumentException(UiText.T("查找文字包含无效Unicode。"));}
    }
    /// <summary>
    /// Hit offsets refer to the file as hashed during the search, so any change to its SHA-256
    /// (compared as case-insensitive hex) invalidates the listing.
    /// </summary>
    public static void RequireCurrentSource(string path,PdfSearchListing listing){if(!ConversionInputFingerprint.Capture(path).Sha256.Equals(listing.SourceSha256,StringComparison.OrdinalIgnoreCase))throw new IOException(UiText.T("源PDF已变化，请重新查找。"));}
    /// <summary>
    /// Takes up to 32 characters on each side of the match, capped at 576 characters from left, and
    /// widens or trims one character so no surrogate pair is split. Example: offsets 100..104 give
    /// left 68, right min(644,137)=137.
    /// </summary>
    private static string Context(string text,IReadOnlyList<IndexedLetter>matched){int start=matched.Min(item=>item.RawOffset);int end=matched.Max(item=>item.RawOffset);int left=Math.Max(0,start-32);int right=Math.Min(text.Length,Math.Min(left+576,end+33));if(left>0&&char.IsLowSurrogate(text[left]))left--;if(right<text.Length&&right>left&&char.IsHighSurrogate(text[right-1]))right--;return text.Substring(left,right-left);}
    internal static PdfInspectionResult Inspect(PdfInspectionResult initial,string? password,PdfInspectionOptions options,CancellationToken token,IProgress<PdfInspectionResult>? progress)
    {
        // Whitespace is removed here because the search string also omits whitespace, so "a b"
        // matches adjacent letters "ab".
        ValidateQuery(options.SearchQuery);string compact=new(options.SearchQuery.Where(c=>!char.IsWhiteSpace(c)).ToArray());
        // size estimates the JSON report: the initial result plus 1024 slack, then each page and
        // hit plus 2 for separators. found counts boxes, not hits.
        Stopwatch clock=Stopwatch.StartNew();List<PdfPageInspection>pages=new();List<PdfSearchHit>hits=new();List<int>empty=new();long size=Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(initial))+1024;int text=0,found=0;var result=initial;string hash="";
        // Partial is true for any non-null reason, including the "InProgress" snapshots sent to
        // progress.
        PdfInspectionResult F(string? reason)=>result with{Partial=reason!=null,StopReason=reason,ElapsedMilliseconds=clock.ElapsedMilliseconds,Pages=pages.ToArray(),InspectedPageCount=pages.Count,Search=new PdfSearchListing(1,hash,hits.ToArray(),empty.ToArray())};
        string? Stop(){if(token.IsCancellationRequested)return"Canceled";return clock.ElapsedMilliseconds>=options.TimeoutMilliseconds?"TimeLimit":null;}
        try
        {
            // FileShare.Read keeps other writers out while the hash is taken and pages are read.
            using var file=new FileStream(initial.Path,FileMode.Open,FileAccess.Read,FileShare.Read);hash=ConversionInputFingerprint.Capture(initial.Path).Sha256;
            using var document=PdfReader.Open(file,password??"",PdfDocumentOpenMode.Import);if(document.PageCount>10000)return F("DocumentPageLimit");
            result=result with{Readable=true,PageCount=document.PageCount};using var tableSource=new PdfManualTableParsingSource(initial.Path,password,token);using var source=UglyToad.PdfPig.PdfDocument.Open(tableSource.Path,new(){Password=password??""});
            if(options.FirstPage>document.PageCount)return F("RequestedRangeOutsideDocument");
            // Long arithmetic avoids int overflow. Example: FirstPage 5, MaxPages 10 on an 8-page
            // file gives last = min(8,14) = 8.
            int last=(int)Math.Min((long)document.PageCount,(long)options.FirstPage+options.MaxPages-1);
            for(int pageNumber=options.FirstPage;pageNumber<=last;pageNumber++)
            {
                // PdfPig pages are 1-based and PdfSharp's Pages collection is 0-based, hence
                // pageNumber-1.
                string? stop=Stop();if(stop!=null)return F(stop);PdfInspector.BeforePageForTests?.Invoke(pageNumber);var page=source.GetPage(pageNumber);var geometry=PdfManualTableGeometry.FromPage(document.Pages[pageNumber-1],document.PageCount);
                var letters=page.Letters.Where(letter=>!string.IsNullOrWhiteSpace(letter.Value)).ToArray();
                // With context enabled, the raw context includes whitespace letters, so both the
                // glyph limit and counted use every letter.
                if(letters.Length>100000||(options.SearchIncludeContext&&page.Letters.Count>100000))return F("PageGlyphLimit");long counted=(options.SearchIncludeContext?page.Letters:(IReadOnlyList<UglyToad.PdfPig.Content.Letter>)letters).Sum(letter=>(long)letter.Value.Length);
                if(text+counted>options.MaxTextCharacters)return F("TextLimit");text+=(int)counted;
                Dictionary<Letter,int>? offsets=null;string context="";
                // Offsets are keyed by reference through LetterIdentity, so each letter object
                // gets its own start position in the raw concatenation.
                if(options.SearchIncludeContext){offsets=new(new LetterIdentity());StringBuilder all=new();foreach(var letter in page.Letters){offsets[letter]=all.Length;all.Append(letter.Value);}context=all.ToString();}
                (double X,double Y) Normalized(UglyToad.PdfPig.Content.Letter letter){var origin=letter.StartBaseLine;return page.Rotation.Value switch{0=>(origin.X,origin.Y),90=>(-origin.Y,origin.X),180=>(-origin.X,-origin.Y),270=>(origin.Y,-origin.X),_=>throw new InvalidDataException()};}
                // Together with Normalized, maps baselines into an upright frame so that reading
                // order is descending Y then ascending X for 0/90/180/270 rotations. Other values
                // throw and end as SearchParseError.
                double EndX(UglyToad.PdfPig.Content.Letter letter){var end=letter.EndBaseLine;return page.Rotation.Value switch{0=>end.X,90=>-end.Y,180=>-end.X,270=>end.Y,_=>throw new InvalidDataException()};}
                var lines=new List<List<UglyToad.PdfPig.Content.Letter>>();
                foreach(var letter in letters.OrderByDescending(letter=>Normalized(letter).Y).ThenBy(letter=>Normalized(letter).X))
                {
                    var stopAfterSlice=Stop();if(stopAfterSlice!=null)return F(stopAfterSlice);
                    double y=Normalized(letter).Y;var line=lines.LastOrDefault();
                    // A letter starts a new line when its Y differs from the line's first letter
                    // by more than max(2, 30% of point size). Example: at 10pt the threshold is 3.
                    if(line==null||Math.Abs(Normalized(line[0]).Y-y)>Math.Max(2,letter.PointSize*.30))lines.Add(line=[]);line.Add(letter);
                }
                StringBuilder normalized=new();List<IndexedLetter?>aligned=[];int lineNumber=0;
                List<UglyToad.PdfPig.Content.Letter>? priorLine=null;
                foreach(var rawLine in lines)
                {
                    UglyToad.PdfPig.Content.Letter[]line=rawLine.OrderBy(letter=>Normalized(letter).X).ToArray();
                    if(priorLine!=null){
                        double gapX=Math.Abs(priorLine.Min(letter=>Normalized(letter).X)-line.Min(letter=>Normalized(letter).X));
                        double gapY=Normalized(priorLine[0]).Y-Normalized(line[0]).Y;
                        // A '\0' separator is inserted when the left edge shifts by more than
                        // max(12, size) or the lines are more than 2.5 sizes apart. ValidateQuery
                        // forbids '\0', so no match can cross it, while ordinary wrapped lines
                        // join and can match across the wrap.
                        if(gapX>Math.Max(12,line[0].PointSize)||gapY>line[0].PointSize*2.5){normalized.Append('\0');aligned.Add(null);}}
                    UglyToad.PdfPig.Content.Letter? prior=null;
                    foreach(var letter in line)
                    {
                        // A gap wider than max(36, 3×size) is treated as a column break: it
                        // inserts a separator and bumps lineNumber so boxes split.
                        if(prior!=null && Normalized(letter).X-EndX(prior)>Math.Max(36,letter.PointSize*3)){normalized.Append('\0');aligned.Add(null);lineNumber++;}
                        // aligned stays index-parallel with normalized. RawOffset is the letter's
                        // context offset plus i, or -1 when offsets is null.
                        for(int i=0;i<letter.Value.Length;i++)if(!char.IsWhiteSpace(letter.Value[i])){normalized.Append(letter.Value[i]);aligned.Add(new(letter,lineNumber,offsets?[letter]+i??-1));}
                        prior=letter;
                    }
                    priorLine=rawLine;
                    lineNumber++;
                }
                var pageInfo=new PdfPageInspection(pageNumber,geometry.Width,geometry.Height,geometry.Rotation.ToString(),(int)counted,0,0);
                // Pages with no visible letters are listed as empty even though they are still
                // counted.
                pages.Add(pageInfo);size+=Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(pageInfo))+2;if(letters.Length==0)empty.Add(pageNumber);
                string haystack=normalized.ToString();StringComparison comparison=options.SearchMatchCase?StringComparison.Ordinal:StringComparison.OrdinalIgnoreCase;
                // Advancing index by one after a match finds overlapping hits. Example: "aa" in
                // "aaa" hits at 0 and 1.
                for(int index=0;index<=haystack.Length-compact.Length;)
                {
                    var stopAfterComparison=Stop();if(stopAfterComparison!=null)return F(stopAfterComparison);
                    // The hit limit only trips when a further match exists, so exactly
                    // MaxSearchHits hits completes normally.
                    int found_at=haystack.IndexOf(compact,index,comparison);if(found_at<0)break;if(hits.Count>=options.MaxSearchHits)return F("SearchHitLimit");
                    var matched=aligned.Skip(found_at).Take(compact.Length).Where(item=>item is not null).Select(item=>item!).ToArray();
                    var boxes=new List<PdfAnnotationBounds>();
                    // Letters are grouped by lineNumber, and each group's corners are converted to
                    // page coordinates and clamped to the page, giving one box per visual line.
                    foreach(var group in matched.GroupBy(item=>item.Line))
                    {
                        var points=group.SelectMany(item=>new[]{item.Letter.BoundingBox.BottomLeft,item.Letter.BoundingBox.BottomRight,item.Letter.BoundingBox.TopLeft,item.Letter.BoundingBox.TopRight}).Select(point=>geometry.FromPdfPig(page,point.X,point.Y)).ToArray();
                        double l=Math.Max(0,points.Min(point=>point.Item1)),r=Math.Min(geometry.Width,points.Max(point=>point.Item1)),b=Math.Max(0,points.Min(point=>point.Item2)),t=Math.Min(geometry.Height,points.Max(point=>point.Item2));
                        if(l<r&&b<t)boxes.Add(new(l,b,r,t));
                    }
                    // A match whose boxes are all degenerate is skipped without counting toward
                    // any limit.
                    if(boxes.Count==0){index=found_at+1;continue;}
                    if(found+boxes.Count>8000)return F("SearchBoundsLimit");
                    var hit=new PdfSearchHit(hits.Count+1,pageNumber,found_at,boxes,geometry.Width,geometry.Height){Context=options.SearchIncludeContext?Context(context,matched):null};
                    // Hit numbers are 1-based. A hit is only added if its serialized size still
                    // fits the 3 MiB budget.
                    int required=Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(hit))+2;if(size+required>3145728L)return F("SearchReportSizeLimit");
                    size+=required;found+=boxes.Count;hits.Add(hit);index=found_at+1;
                }
                progress?.Report(F("InProgress"));
            }
            // No stop reason is given only when the whole document from page 1 to the last page
            // was searched.
            return F(options.FirstPage==1&&last==document.PageCount?null:"PageRangeLimit");
        }
        catch(Exception exception){bool encrypted=exception is UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException||(exception is PdfReaderException&&exception.Message.IndexOf("password",StringComparison.OrdinalIgnoreCase)>=0);return F(token.IsCancellationRequested?"Canceled":encrypted?"PasswordRequired":"SearchParseError") with{EncryptedOrPasswordRequired=encrypted,ErrorMessage=UiText.T("PDF文本查找未完成；仅列出实际获得的命中，不回显查找内容或正文。")};}
    }
    /// <summary>
    /// Line groups a match's boxes; RawOffset indexes the page's raw context string, or is -1.
    /// </summary>
    private sealed record IndexedLetter(Letter Letter,int Line,int RawOffset);
    /// <summary>
    /// Compares letters by reference so that value-equal letters at different positions stay
    /// distinct keys.
    /// </summary>
    private sealed class LetterIdentity:IEqualityComparer<Letter>{public bool Equals(Letter? a,Letter? b)=>ReferenceEquals(a,b);public int GetHashCode(Letter obj)=>RuntimeHelpers.GetHashCode(obj);}
}
