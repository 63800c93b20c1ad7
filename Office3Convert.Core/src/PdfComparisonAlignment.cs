/*
 * Reads a schema-1 PDF comparison report and its per-page PNG previews, pairs old and new physical
 * pages by an edit-distance alignment over page similarity scores, and for each matched pair
 * searches small translations that reduce pixel differences on thumbnails of at most 256 pixels.
 * Every input stream stays open with read-only sharing until Create returns, and a shared
 * cancellation and 30-second check runs throughout. Output is built in a transaction staging
 * folder as JSON, HTML and five review PNGs per pair. It is committed only after every input
 * fingerprint still matches the file on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Media.Imaging;
namespace Office3Convert.Core;
public static class PdfComparisonAlignment
{
    /// <summary>
    /// Camel-case names with case-insensitive reading parse the report, and the same options write
    /// an indented alignment.json.
    /// </summary>
    static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true,WriteIndented=true};
    /// <summary>
    /// Splitting with a null separator array splits on whitespace, and the ordinal set collapses
    /// repeated words, so Score compares distinct tokens only.
    /// </summary>
    sealed record Page(int Number,string Text,Raster? Image){public HashSet<string> Tokens{get;}=new(Text.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries),StringComparer.Ordinal);}
    /// <summary>
    /// Width and Height are the decoded thumbnail size, while SourceWidth and SourceHeight keep the
    /// full PNG size. Data holds Width*4 bytes per row in Bgra32.
    /// </summary>
    sealed record Raster(int Width,int Height,byte[] Data,int SourceWidth=0,int SourceHeight=0); sealed record Difference(long Changed,long Ink,PdfComparisonPixelBounds? Bounds);
    public static PdfAlignmentResult Create(string reportPath,string outputRoot,CancellationToken token=default)
    {
        // Fingerprints are appended in open order, and the report is opened first, so
        // fingerprints[0] always describes the report.
        reportPath=Path.GetFullPath(reportPath);outputRoot=Path.GetFullPath(outputRoot);var clock=Stopwatch.StartNew();var guards=new List<FileStream>();var fingerprints=new List<ConversionInputFingerprint>();
        // The clock starts when Create starts, so the 30-second limit covers decoding, searching
        // and writing together.
        void Check(){token.ThrowIfCancellationRequested();if(clock.Elapsed.TotalSeconds>30)throw new InvalidDataException(UiText.T("对齐辅助检查达到30秒上限，请缩小原比较页范围。"));}
        // The stream joins guards before the size test, so an oversized file is still disposed in
        // the finally block.
        FileStream Open(string path,long maximum){RejectReparse(path);var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);guards.Add(stream);if(stream.Length>maximum)throw new InvalidDataException(UiText.T("比较报告或图像超过辅助检查上限。"));fingerprints.Add(ConversionInputFingerprint.Capture(path));Check();return stream;}
        try
        {
            PdfComparisonReport report=JsonSerializer.Deserialize<PdfComparisonReport>(Open(reportPath,16*1024*1024),Json)??throw new InvalidDataException(UiText.T("比较报告为空。"));
            // The report is accepted only with schema 1, 1 to 40 entries, page numbers from 1 to
            // 10000 and no duplicate page number.
            if(report.SchemaVersion!=1||report.Pages is null||report.Pages.Count is<1 or>40||report.Pages.Any(page=>page is null||page.Page is<1 or>10_000)||report.Pages.Select(page=>page.Page).Distinct().Count()!=report.Pages.Count)throw new InvalidDataException(UiText.T("仅支持schema1原比较报告且最多40个物理页；请在PDF比较时缩小页范围。"));
            string sourceRoot=Path.GetDirectoryName(reportPath)!;
            long imageBytes=0;
            // A null name means the page has no preview. Otherwise the name must be exactly the
            // generated form, e.g. "before-0007.png" for page 7, so only files beside the report
            // are opened.
            Raster? Load(string? name,string side,int pageNumber)
            {
                if(name is null)return null;
                if(name!=string.Format(CultureInfo.InvariantCulture,"{0}-{1:D4}.png",side,pageNumber))throw new InvalidDataException(UiText.T("比较图像引用须为原报告目录内的对应物理页标准PNG文件。"));
                // Each PNG may be up to 64 MiB, and the running total across both sides is capped
                // at 256 MiB.
                var stream=Open(Path.Combine(sourceRoot,name),64*1024*1024);imageBytes+=stream.Length;if(imageBytes>256L*1024*1024)throw new InvalidDataException(UiText.T("图像文件总量超过256MiB。"));
                // The delayed-creation decoder reads only the header, so the 8,000,000-pixel and
                // non-empty checks run before any full decode.
                var metadata=BitmapDecoder.Create(stream,BitmapCreateOptions.DelayCreation,BitmapCacheOption.None).Frames[0];if((long)metadata.PixelWidth*metadata.PixelHeight>8_000_000||metadata.PixelWidth<1||metadata.PixelHeight<1)throw new InvalidDataException(UiText.T("页面图像超过800万像素。"));
                // The header read moved the stream, so it is rewound. OnLoad caching reads all
                // pixels during EndInit, before the stream is disposed.
                stream.Position=0;var decoded=new BitmapImage();decoded.BeginInit();decoded.CacheOption=BitmapCacheOption.OnLoad;decoded.StreamSource=stream;
                // Only the longer side is constrained, so aspect ratio is kept; a 1000x1414 page
                // decodes at height 256 and a width of about 181.
                if(metadata.PixelWidth>=metadata.PixelHeight)decoded.DecodePixelWidth=Math.Min(256,metadata.PixelWidth);else decoded.DecodePixelHeight=Math.Min(256,metadata.PixelHeight);decoded.EndInit();decoded.Freeze();
                // Pixels are converted to Bgra32 with a stride of width*4 to match Pixel's
                // indexing.
                int width=decoded.PixelWidth,height=decoded.PixelHeight;byte[] bytes=new byte[checked(width*height*4)];new FormatConvertedBitmap(decoded,System.Windows.Media.PixelFormats.Bgra32,null,0).CopyPixels(bytes,width*4,0);Check();return new(width,height,bytes,metadata.PixelWidth,metadata.PixelHeight);
            }
            var before=new List<Page>();var after=new List<Page>();long text=0;
            // Entries are read in ascending page order, so the before and after lists are sorted
            // and their indexes, not page numbers, drive the matrices below.
            foreach(var page in report.Pages.OrderBy(page=>page.Page)){Check();if(page.BeforeText is null||page.AfterText is null)throw new InvalidDataException(UiText.T("比较报告文字字段无效。"));
                text+=page.BeforeText.Length+page.AfterText.Length;if(text>8_000_000)throw new InvalidDataException(UiText.T("比较文字量超过800万字符。"));
                // Text is counted for every entry, but a page joins a side only when its exists
                // flag is set.
                if(page.BeforeExists)before.Add(new Page(page.Page,page.BeforeText,Load(page.BeforeImage,"before",page.Page)));if(page.AfterExists)after.Add(new Page(page.Page,page.AfterText,Load(page.AfterImage,"after",page.Page)));}
            // score[i,j] compares before[i] with after[j]; each value lies between 0 and 1.
            var score=new double[before.Count,after.Count];for(int i=0;i<before.Count;i++)for(int j=0;j<after.Count;j++){Check();score[i,j]=Score(before[i],after[j]);}
            var cost=new double[before.Count+1,after.Count+1];var trace=new byte[before.Count+1,after.Count+1];
            // Skipping a page costs 0.55. Trace codes are 0 for matched, 1 for before-only and 2
            // for after-only.
            for(int i=1;i<=before.Count;i++){cost[i,0]=i*.55;trace[i,0]=1;}for(int j=1;j<=after.Count;j++){cost[0,j]=j*.55;trace[0,j]=2;}
            // A match costs 1-score, at most 1, which is below the 1.1 of dropping one page and
            // adding another. On cost ties, matched wins over omitted, and omitted wins over
            // added.
            for(int i=1;i<=before.Count;i++)for(int j=1;j<=after.Count;j++){double matched=cost[i-1,j-1]+1-score[i-1,j-1],omitted=cost[i-1,j]+.55,added=cost[i,j-1]+.55;cost[i,j]=Math.Min(matched,Math.Min(omitted,added));trace[i,j]=cost[i,j]==matched?(byte)0:cost[i,j]==omitted?(byte)1:(byte)2;}
            // Backtracking starts at the far corner; the pre-decrement turns the 1-based table
            // position into the 0-based list index. Reversing restores page order.
            var pairs=new List<(int? Before,int? After)>();int x=before.Count,y=after.Count;while(x>0||y>0){Check();switch(trace[x,y]){case 0:pairs.Add((--x,--y));break;case 1:pairs.Add((--x,null));break;default:pairs.Add((null,--y));break;}}pairs.Reverse();
            RejectReparse(outputRoot);
            using var transaction=new ConversionOutputTransaction(outputRoot,OutputPathPolicy.UniqueName,fingerprints.Select(value=>value.Path));
            string directory=Path.Combine(transaction.StagingDirectory,"pdf-alignment");Directory.CreateDirectory(directory);var aligned=new List<PdfAlignedPair>();
            // Sequence is the 1-based position in the alignment, and it also numbers the review
            // images.
            foreach(var pair in pairs){Check();var previous=pair.Before is int oldValue?before[oldValue]:null;var current=pair.After is int newValue?after[newValue]:null;int sequence=aligned.Count+1;
                double original=previous is not null&&current is not null?score[pair.Before!.Value,pair.After!.Value]:0;
                // Identical non-empty text counts as unique only when that exact text appears on
                // one page of each side.
                bool exactUnique=previous is not null&&current is not null&&previous.Text.Length>0&&previous.Text==current.Text&&before.Count(page=>page.Text==previous.Text)==1&&after.Count(page=>page.Text==current.Text)==1;
                // The best rival score in the pair's row or column, excluding the pair itself, or
                // 0 when there is no other page.
                double candidates=previous is not null&&current is not null?Enumerable.Range(0,after.Count).Where(j=>j!=pair.After!.Value).Select(j=>score[pair.Before!.Value,j]).Concat(Enumerable.Range(0,before.Count).Where(i=>i!=pair.Before!.Value).Select(i=>score[i,pair.After!.Value])).DefaultIfEmpty(0).Max():0;
                // A pair needs a score of at least 0.65 and a lead of at least 0.05. A score of
                // 0.80 against a rival of 0.72 gives VisualTextCandidate, but a rival of 0.77
                // gives Uncertain.
                string status=previous is null?"Added":current is null?"Removed":exactUnique?"UniqueNativeText":original>=.65&&original-candidates>=.05?"VisualTextCandidate":"Uncertain";
                int dx=0,dy=0;string alignmentStatus="Unavailable";long original2=0,alignedBalanced=0;PdfComparisonPixelBounds? gap=null;string? oldImage=null,newImage=null,shifted=null,overlay=null,difference=null;
                // Images are produced only when every present page has a preview and at least one
                // page is present.
                if((previous is null||previous.Image is not null)&&(current is null||current.Image is not null)&&(previous?.Image is not null||current?.Image is not null))
                {var available=previous?.Image??current!.Image!;
                 // An all-white raster of the same size lets added or removed pages be drawn and
                 // compared against a blank page.
                 static Raster White(Raster r)=>new(r.Width,r.Height,Enumerable.Repeat((byte)255,r.Width*r.Height*4).ToArray());
                 var old=previous?.Image??White(available);var recent=current?.Image??White(available);
                 // The full-resolution count is the baseline stored as OriginalChangedPixels. The
                 // stride-4 count is the value the coarse search must beat.
                 var unadjusted=Compare(old,recent,0,0,1);original2=unadjusted.Changed;var adjusted=unadjusted;long coarse=Compare(old,recent,0,0,4).Changed;
                 // Only pages of equal source and thumbnail size with at least 40 ink pixels reach
                 // the translation search.
                 if(previous is null||current is null)alignmentStatus=previous is null?"Added":"Removed";
                 else if(old.SourceWidth!=recent.SourceWidth||old.SourceHeight!=recent.SourceHeight)alignmentStatus="DifferentSourceGeometry";
                 else if(old.Width!=recent.Width||old.Height!=recent.Height||unadjusted.Ink<40)alignmentStatus=old.Width!=recent.Width||old.Height!=recent.Height?"DifferentPreviewGeometry":"LowInkKeepOriginal";
                 else
                 {
                     // The coarse search tries 169 even offsets from -12 to 12 at stride 4. The
                     // strict comparison keeps (0,0) or the earliest offset on ties.
                     for(int yy=-12;yy<=12;yy+=2)for(int xx=-12;xx<=12;xx+=2){Check();long changed=Compare(old,recent,xx,yy,4).Changed;if(changed<coarse){coarse=changed;dx=xx;dy=yy;}}
                     // Refinement starts from the full-resolution result at the coarse best and
                     // tries every offset within 3 of it, clamped to ±12.
                     int bestX=dx,bestY=dy;adjusted=Compare(old,recent,dx,dy,1);
                     for(int yy=Math.Max(-12,bestY-3);yy<=Math.Min(12,bestY+3);yy++)
                         for(int xx=Math.Max(-12,bestX-3);xx<=Math.Min(12,bestX+3);xx++)
                         {Check();var candidate=Compare(old,recent,xx,yy,1);if(candidate.Changed<adjusted.Changed){adjusted=candidate;dx=xx;dy=yy;}}
                     if(dx!=0||dy!=0)
                     {
                         // A shift is kept only if it removes more than a quarter of the changed
                         // pixels and the page match is not Uncertain. For example, 1000
                         // unadjusted pixels need 749 or fewer.
                         if(adjusted.Changed<unadjusted.Changed*.75&&status!="Uncertain")alignmentStatus="TranslationCandidate";
                         else{dx=dy=0;adjusted=unadjusted;alignmentStatus="UncertainKeepOriginal";}
                     }else alignmentStatus="NoTranslation";
                 }
                 // The bounds are in padded canvas coordinates, offset by 12 from the thumbnail.
                 alignedBalanced=adjusted.Changed;gap=adjusted.Bounds;
                 oldImage=string.Format("before-{0:D4}.png", sequence);newImage=string.Format("original-after-{0:D4}.png", sequence);shifted=string.Format("aligned-after-{0:D4}.png", sequence);overlay=string.Format("overlay-{0:D4}.png", sequence);difference=string.Format("difference-{0:D4}.png", sequence);
                 WriteReviewImages(directory,oldImage,newImage,shifted,overlay,difference,old,recent,dx,dy);
                }
                aligned.Add(new PdfAlignedPair(sequence,previous?.Number,current?.Number,status,original,previous==null||current==null||previous.Text!=current.Text,alignmentStatus,dx,dy,original2,alignedBalanced,gap,oldImage,newImage,shifted,overlay,difference));
            }
            // 256 and 12 record the thumbnail limit and the maximum shift used above; the hash is
            // the report's.
            var result=new PdfAlignmentReport(1,fingerprints[0].Sha256,256,12,aligned);
            // The original report is copied beside the HTML so its relative link resolves.
            File.WriteAllText(Path.Combine(directory,"alignment.json"),JsonSerializer.Serialize(result,Json),Encoding.UTF8);File.Copy(reportPath,Path.Combine(directory,"original-comparison.json"));File.WriteAllText(Path.Combine(directory,"alignment.html"),Html(result),Encoding.UTF8);
            // Every input is checked again just before commit, so a file that changed during the
            // run aborts the output.
            Check();foreach(var fingerprint in fingerprints)if(!fingerprint.MatchesCurrent())throw new IOException(UiText.T("原比较报告或图像已变化，请重新检查。"));
            var committed=transaction.Commit(new StagedArtifact<string>(directory));return new(committed.Single(),result);
        }catch(JsonException){throw new InvalidDataException(UiText.T("比较报告JSON无效；未将报告正文写入日志。"));}finally{foreach(var stream in guards)stream.Dispose();}
    }
    /// <summary>
    /// Exact equal non-empty text scores 1. Otherwise 70% of the score comes from token overlap and
    /// 30% from unshifted thumbnail similarity.
    /// </summary>
    static double Score(Page before,Page after)
    {
        // Overlap divides shared tokens by the larger set; 8 shared among 10 and 12 tokens gives
        // 8/12 ≈ 0.667. When both sets are empty, it is 0.
        if(before.Text.Length>0&&before.Text==after.Text)return 1;var left=before.Tokens;var right=after.Tokens;double lexical=left.Count==0&&right.Count==0?0:(double)left.Intersect(right).Count()/Math.Max(left.Count,right.Count);double visual=0;
        // Visual similarity is 1 minus changed/ink at stride 4, or 0.5 when neither page has ink,
        // and it needs equal thumbnail sizes. Pages with no text on either side score at most 0.9.
        if(before.Image is{}a&&after.Image is{}b&&a.Width==b.Width&&a.Height==b.Height){var d=Compare(a,b,0,0,4);visual=d.Ink==0?.5:Math.Max(0,1-(double)d.Changed/d.Ink);}if(before.Text.Length<=0&&after.Text.Length<=0)return visual*.9;return .7*lexical+.3*visual;
    }
    static Difference Compare(Raster a,Raster b,int dx,int dy,int stride)
    {
        // The canvas adds 12 pixels on each side so any shift up to 12 stays inside it. Reads
        // beyond a raster return white.
        int width=Math.Max(a.Width,b.Width)+24,height=Math.Max(a.Height,b.Height)+24;long changed=0,ink=0;int left=width,top=height,right=0,bottom=0;
        // A sample counts as ink when either pixel has any channel below 248. Stride samples every
        // stride-th row and column, so stride 4 sees about one pixel in 16.
        for(int y=0;y<height;y+=stride)for(int x=0;x<width;x+=stride){var one=Pixel(a,x-12,y-12);var two=Pixel(b,x-12-dx,y-12-dy);if(one.Red<248||one.Green<248||one.Blue<248||two.Red<248||two.Green<248||two.Blue<248)ink++;if(Different(one,two)){changed++;left=Math.Min(left,x);top=Math.Min(top,y);right=Math.Max(right,x+1);bottom=Math.Max(bottom,y+1);}}
        return new(changed,ink,changed>0?new(left,top,right,bottom):null);
    }
    /// <summary>
    /// Pixels differ when any one channel differs by more than 16.
    /// </summary>
    static bool Different((byte Red,byte Green,byte Blue) one,(byte Red,byte Green,byte Blue) two)=>Math.Abs(one.Red-two.Red)>16||Math.Abs(one.Green-two.Green)>16||Math.Abs(one.Blue-two.Blue)>16;
    /// <summary>
    /// Outside the raster the pixel is white. Inside, each channel is blended over white by alpha,
    /// so a value of 0 at alpha 128 becomes about 127.
    /// </summary>
    static (byte Red,byte Green,byte Blue) Pixel(Raster image,int x,int y)
    {if(x<0||y<0||x>=image.Width||y>=image.Height)return(255,255,255);int offset=(y*image.Width+x)*4;double alpha=image.Data[offset+3]/255.0;byte Value(int c)=>(byte)Math.Round(image.Data[offset+c]*alpha+255*(1-alpha));return(Value(0),Value(1),Value(2));}
    /// <summary>
    /// Writes, in order, the before page, the unshifted after page, the after page shifted by
    /// dx,dy, a 50% blend of before and shifted, and a difference map.
    /// </summary>
    static void WriteReviewImages(string root,string first,string second,string shifted,string overlay,string difference,Raster a,Raster b,int dx,int dy)
    {
        // The same padded canvas as Compare is used, so stored bounds line up with these images.
        int width=Math.Max(a.Width,b.Width)+24,height=Math.Max(a.Height,b.Height)+24;var images=Enumerable.Range(0,5).Select(_=>new byte[width*height*4]).ToArray();
        for(int y=0;y<height;y++)for(int x=0;x<width;x++)
        {
            var left=Pixel(a,x-12,y-12);var right=Pixel(b,x-12,y-12);var shiftedPixel=Pixel(b,x-12-dx,y-12-dy);bool changed=Different(left,shiftedPixel);
            // In the difference map, changed pixels get 255 only in byte 2, the red channel of
            // Bgra32, and unchanged pixels are grey 220.
            for(int c=0;c<3;c++){int offset=(y*width+x)*4+c;images[0][offset]=c==0?left.Red:c==1?left.Green:left.Blue;images[1][offset]=c==0?right.Red:c==1?right.Green:right.Blue;images[2][offset]=c==0?shiftedPixel.Red:c==1?shiftedPixel.Green:shiftedPixel.Blue;images[3][offset]=(byte)(((c==0?left.Red:c==1?left.Green:left.Blue)+(c==0?shiftedPixel.Red:c==1?shiftedPixel.Green:shiftedPixel.Blue))/2);images[4][offset]=changed?c==2?(byte)255:(byte)0:(byte)220;}
            foreach(var image in images)image[(y*width+x)*4+3]=255;
        }
        string[] names={first,second,shifted,overlay,difference};
        for(int i=0;i<images.Length;i++){var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(System.Windows.Media.Imaging.BitmapSource.Create(width,height,96,96,System.Windows.Media.PixelFormats.Bgra32,null,images[i],width*4)));using var stream=File.Create(Path.Combine(root,names[i]));encoder.Save(stream);}
    }
    /// <summary>
    /// Walks from the full path up through each ancestor and rejects the path if any existing entry
    /// is a reparse point.
    /// </summary>
    static void RejectReparse(string path){for(string? current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException(UiText.T("辅助检查不接受重解析路径。"));}
    static string Html(PdfAlignmentReport report)
    {
        var sb=new StringBuilder("<!doctype html><meta charset='utf-8'><title>PDF对齐复核</title><style>body{font-family:Arial;margin:20px}img{max-width:45%;margin:4px;border:1px solid #aaa}section{border-top:1px solid #aaa;padding:12px}button{margin:6px}</style><h1>页匹配与平移候选复核</h1><p>256像素缩略图，最多12像素平移，像素通道阈值16。候选需人工核对；文字变化始终单独保留，未裁掉平移边缘。原物理页比较完整结果：</p><a href='original-comparison.json'>原始未对齐JSON</a><p>");
        foreach(var pair in report.Pairs)sb.Append(string.Format("<a href='#pair-{0}'>旧{1}/新{2}</a> ",pair.Sequence,pair.BeforePage?.ToString()??"—",pair.AfterPage?.ToString()??"—"));sb.Append("</p>");
        // Both status strings are HTML-encoded; page numbers, counts and shifts are numeric, and
        // image names come from fixed patterns.
        foreach(var pair in report.Pairs){sb.Append(string.Format("<section id='pair-{0}'><h2>旧{1} → 新{2}</h2><p>{3}；文字变化{4}；{5} ({6},{7})；原缩略差异{8} / 对齐后{9}</p>",pair.Sequence,pair.BeforePage?.ToString()??"—",pair.AfterPage?.ToString()??"—",System.Net.WebUtility.HtmlEncode(pair.MatchingStatus),pair.TextChanged,System.Net.WebUtility.HtmlEncode(pair.AlignmentStatus),pair.ShiftX,pair.ShiftY,pair.OriginalChangedPixels,pair.AlignedChangedPixels));
            foreach(var image in new[]{("旧页",pair.BeforeImage),("原新页",pair.OriginalAfterImage),("平移新页",pair.AlignedAfterImage),("50%叠加",pair.OverlayImage),("差异",pair.DifferenceImage)})if(image.Item2 is not null)sb.Append("<figure style='display:inline-block'><figcaption>"+image.Item1+"</figcaption><img src='"+image.Item2+"'></figure>");sb.Append("</section>");}
        return sb.ToString();
    }
}
