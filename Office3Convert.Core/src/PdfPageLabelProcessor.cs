/*
 * Reads, previews, checks and writes PDF page labels, kept as ranges that each start a numbering
 * style at a one-based physical page. Read walks the document's /PageLabels number tree into
 * ranges, Preview expands ranges into one label per physical page, and Apply writes them back as a
 * single flat /Nums array. Validate guards every path. Write ties these together: it checks the
 * source fingerprint, applies, saves, then re-reads the output and compares it with the preview.
 * CopyMapped carries labels onto reordered or blank-padded page sets.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
namespace Office3Convert.Core;
/// <summary>
/// One expanded label: the one-based physical page and the text a viewer would show for it.
/// </summary>
public sealed record PdfLogicalPage(int PhysicalPage,string LogicalLabel);
public sealed record PdfPageLabelListing(string SourceSha256,PdfPageLabelOptions Options,IReadOnlyList<PdfLogicalPage> Pages);
public static class PdfPageLabelProcessor {
 /// <summary>
 /// Without a page count, only the 10000 ceiling limits range starts. An empty range list passes;
 /// callers treat it as "no labels".
 /// </summary>
 public static void Validate(PdfPageLabelOptions options,int? pageCount=null) {
  if(options.Ranges is null||options.Ranges.Count>10000||(options.SourceSha256 is {} fp&&(fp.Length!=64||fp.Any(c=>!Uri.IsHexDigit(c)))))
   throw new ArgumentException(UiText.T("页标签区段或源指纹无效。"));
  int previous=0;foreach(var r in options.Ranges){
  // Starts must rise strictly and the first must be page 1, so every page falls in exactly one
  // range. Prefix-only (None) ranges may hold up to 1024 characters, other styles 80.
  if(r.PhysicalPage<=previous||r.PhysicalPage>(pageCount??10000)||(previous==0&&r.PhysicalPage!=1)||r.StartNumber is<1 or>10000||!Enum.IsDefined(typeof(PdfPageLabelStyle),r.Style)||r.Prefix is null||r.Prefix.Length>(r.Style==PdfPageLabelStyle.None?1024:80)||r.Prefix.Any(char.IsControl))throw new ArgumentException(UiText.T("页标签区段须从物理第1页起递增，起始编号1～10000，前缀最多80字符且无控制字符。"));
  previous=r.PhysicalPage;}
 }
 public static void ValidateRequest(ConversionRequest request) { if(request.PdfPageLabelOptions is not {} o)return; if(request.Operation!=ConversionOperation.EditPdfPageLabels)throw new ArgumentException(UiText.T("页标签参数只用于页标签编辑。"));Validate(o); }
 /// <summary>
 /// With ranges (1, LowerRoman) and (4, Decimal), both starting at 1, six pages give i, ii, iii, 1,
 /// 2, 3.
 /// </summary>
 public static IReadOnlyList<PdfLogicalPage> Preview(PdfPageLabelOptions options,int pageCount) {
  if(pageCount is<1 or>10000)throw new ArgumentOutOfRangeException(nameof(pageCount));Validate(options,pageCount);
  // An empty list previews as plain decimals from 1, the same labels Read reports for a document
  // with no label tree.
  var ranges=options.Ranges.Count>0?options.Ranges:new[]{new PdfPageLabelRange(1,PdfPageLabelStyle.Decimal,"",1)};var result=new List<PdfLogicalPage>();int r=0;
  // Ranges are sorted, so r only moves forward. The number counts from the range's own first page:
  // start 5 at physical page 4 gives 6 on page 5.
  for(int page=1;page<=pageCount;page++){while(r+1<ranges.Count&&ranges[r+1].PhysicalPage<=page)r++;var range=ranges[r];result.Add(new(page,range.Prefix+Number(range.Style,range.StartNumber+page-range.PhysicalPage)));}
  return result;
 }
 /// <summary>
 /// Alpha styles repeat one letter: 28 becomes "BB", since (28-1)%26 picks B and (28-1)/26+1 gives
 /// two copies.
 /// </summary>
 static string Number(PdfPageLabelStyle style,int number)=>style switch{PdfPageLabelStyle.Decimal=>number.ToString(CultureInfo.InvariantCulture),PdfPageLabelStyle.UpperRoman=>Roman(number),PdfPageLabelStyle.LowerRoman=>Roman(number).ToLowerInvariant(),PdfPageLabelStyle.UpperAlpha=>new string((char)('A'+((number-1)%26)),(number-1)/26+1),PdfPageLabelStyle.LowerAlpha=>new string((char)('a'+((number-1)%26)),(number-1)/26+1),PdfPageLabelStyle.None=>"",_=>throw new ArgumentOutOfRangeException(nameof(style))};
 /// <summary>
 /// Greedy subtraction over the value table, so 14 becomes X then IV.
 /// </summary>
 static string Roman(int number){var sb=new System.Text.StringBuilder();foreach(var(v,s)in new[]{(1000,"M"),(900,"CM"),(500,"D"),(400,"CD"),(100,"C"),(90,"XC"),(50,"L"),(40,"XL"),(10,"X"),(9,"IX"),(5,"V"),(4,"IV"),(1,"I")})while(number>=v){sb.Append(s);number-=v;}return sb.ToString();}
 /// <summary>
 /// The fingerprint returned in the options lets Write refuse a file that changed after this read.
 /// </summary>
 public static PdfPageLabelListing Read(string path,string? password=null,CancellationToken token=default){token.ThrowIfCancellationRequested();using var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(fs.Length>268435456L)throw new InvalidDataException(UiText.T("页标签PDF读取最多256MiB。"));var fingerprint=ConversionInputFingerprint.Capture(path).Sha256;using var doc=PdfReader.Open(fs,password??string.Empty,PdfDocumentOpenMode.Import);var source=Read(doc,token);return new(fingerprint,new PdfPageLabelOptions{Ranges=source.Ranges,SourceSha256=fingerprint},Preview(source,doc.PageCount));}
 /// <summary>
 /// Depth, node count and a visited set bound the walk and stop reference cycles from recursing
 /// forever.
 /// </summary>
 internal static PdfPageLabelOptions Read(PdfDocument document,CancellationToken token){var pageCount=document.PageCount;if(pageCount is<1 or>10000)throw new InvalidDataException(UiText.T("页标签最多10000物理页。"));var found=new SortedDictionary<int,PdfPageLabelRange>();var visited=new HashSet<PdfDictionary>();int nodes=0;void Walk(PdfDictionary node,int depth){token.ThrowIfCancellationRequested();if(depth>16||++nodes>10000||!visited.Add(node))throw new InvalidDataException(UiText.T("页标签树过深、循环或超限。"));
 // /Nums holds key/value pairs of zero-based page index and label dictionary. Keys become
 // one-based, and a page seen twice, even in another node, is rejected. A missing /St starts
 // counting at 1.
 if(node.Elements.GetArray("/Nums")is{} nums){if(nums.Elements.Count%2!=0||nums.Elements.Count>20000)throw new InvalidDataException(UiText.T("页标签数字树无效。"));for(int i=0;i<nums.Elements.Count;i+=2){token.ThrowIfCancellationRequested();if(Resolve(nums.Elements[i])is not PdfInteger page||Resolve(nums.Elements[i+1])is not PdfDictionary l||page.Value<0||page.Value>=document.PageCount||found.ContainsKey(page.Value+1))throw new InvalidDataException(UiText.T("页标签物理页或区段重复/无效。"));var styleName=l.Elements.GetName("/S");var style=styleName switch{"/D"=>PdfPageLabelStyle.Decimal,"/R"=>PdfPageLabelStyle.UpperRoman,"/r"=>PdfPageLabelStyle.LowerRoman,"/A"=>PdfPageLabelStyle.UpperAlpha,"/a"=>PdfPageLabelStyle.LowerAlpha,""=>PdfPageLabelStyle.None,_=>throw new NotSupportedException(UiText.T("不支持此页标签编号样式。"))};found[page.Value+1]=new(page.Value+1,style,l.Elements.GetString("/P"),l.Elements.ContainsKey("/St")?l.Elements.GetInteger("/St"):1);if(found.Count>10000)throw new InvalidDataException(UiText.T("页标签区段超限。"));}}
 if(node.Elements.GetArray("/Kids")is{} kids){if(kids.Elements.Count>10000)throw new InvalidDataException(UiText.T("页标签树节点超限。"));foreach(var item in kids.Elements)Walk((Resolve(item)as PdfDictionary)??throw new InvalidDataException(UiText.T("页标签树节点损坏。")),depth+1);}}
 // A tree that does not cover page 1 gets a decimal range there, so the result passes Validate's
 // first-page rule.
 if(document.Internals.Catalog.Elements.GetDictionary("/PageLabels")is{} root)Walk(root,0);if(found.Count==0||!found.ContainsKey(1))found[1]=new(1,PdfPageLabelStyle.Decimal,"",1);var result=new PdfPageLabelOptions{Ranges=found.Values.ToArray()};Validate(result,document.PageCount);return result;}
 /// <summary>
 /// Any existing tree is replaced whole by one root with a flat /Nums array. None-style ranges
 /// write only /P, so viewers show the prefix alone.
 /// </summary>
 internal static void Apply(PdfDocument document,PdfPageLabelOptions options){Validate(options,document.PageCount);if(options.Ranges.Count==0){document.Internals.Catalog.Elements.Remove("/PageLabels");return;}var root=new PdfDictionary(document);var nums=new PdfArray(document);foreach(var range in options.Ranges){var label=new PdfDictionary(document);label.Elements["/P"]=new PdfString(range.Prefix,PdfStringEncoding.Unicode);var style=range.Style switch{PdfPageLabelStyle.Decimal=>"/D",PdfPageLabelStyle.UpperRoman=>"/R",PdfPageLabelStyle.LowerRoman=>"/r",PdfPageLabelStyle.UpperAlpha=>"/A",PdfPageLabelStyle.LowerAlpha=>"/a",_=>null};if(style is not null){label.Elements.SetName("/S",style);label.Elements.SetInteger("/St",range.StartNumber);}nums.Elements.Add(new PdfInteger(range.PhysicalPage-1));nums.Elements.Add(label);}root.Elements["/Nums"]=nums;document.Internals.Catalog.Elements["/PageLabels"]=root;}
 /// <summary>
 /// Each output page gets its own prefix-only range whose prefix is the source page's full label,
 /// or a numbered blank marker for negative indices. Nothing is written when the source has no
 /// labels and no page is blank.
 /// </summary>
 internal static void CopyMapped(PdfDocument source,PdfDocument output,IReadOnlyList<int> zeroBasedPages,CancellationToken token){if(!source.Internals.Catalog.Elements.ContainsKey("/PageLabels")&&zeroBasedPages.All(page=>page>=0))return;var labels=Preview(Read(source,token),source.PageCount);var ranges=zeroBasedPages.Select((page,index)=>new PdfPageLabelRange(index+1,PdfPageLabelStyle.None,page<0?"空白-"+(index+1):labels[page].LogicalLabel,1)).ToArray();Apply(output,new PdfPageLabelOptions{Ranges=ranges});}
 /// <summary>
 /// The expected labels come from the options before Apply. After saving, the output is read again
 /// and must match page for page, so a write that did not round-trip fails instead of returning
 /// quietly.
 /// </summary>
 public static void Write(string input,string output,PdfPageLabelOptions options,string? password,Action<string> log,CancellationToken token){token.ThrowIfCancellationRequested();using var source=new FileStream(input,FileMode.Open,FileAccess.Read,FileShare.Read);if(source.Length>268435456L)throw new InvalidDataException(UiText.T("页标签PDF读取最多256MiB。"));if(options.SourceSha256 is {} previewSource&&!previewSource.Equals(ConversionInputFingerprint.Capture(input).Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(UiText.T("载入页标签后源PDF已变化，请重新载入。"));using var doc=PdfReader.Open(source,password??string.Empty,PdfDocumentOpenMode.Modify);var expected=Preview(options,doc.PageCount);int page=doc.PageCount;Apply(doc,options);token.ThrowIfCancellationRequested();using(var fsOut=File.Create(output))doc.Save(fsOut,false);token.ThrowIfCancellationRequested();if(!Read(output,password,token).Pages.SequenceEqual(expected))throw new InvalidDataException(UiText.T("保存后页标签与明确计划不一致。"));log($"Saved {options.Ranges.Count} page-label range(s) on {page} physical page(s).");}
 /// <summary>
 /// Follows one level of indirect reference so the type checks see the stored object.
 /// </summary>
 internal static PdfItem Resolve(PdfItem item)=>item is PdfReference reference?reference.Value:item;
}
