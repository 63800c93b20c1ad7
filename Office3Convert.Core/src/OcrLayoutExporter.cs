/*
 * Exports stored OCR word geometry from a workspace as hOCR or ALTO XML. Open guards the workspace
 * files and validates the document, the page selection, the recognition-attempt binding and size
 * limits, then returns a disposable Source. Preview and Export both work from that Source. Export
 * writes into a transaction's staging directory through BoundedOutput and re-parses the staged
 * file. Only after that does it commit the file to the final path.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading;
using System.Globalization; using System.Text; using System.Xml;
namespace Office3Convert.Core;
public static class OcrLayoutExporter
{
 /// <summary>
 /// Used both as the byte cap enforced by BoundedOutput and as MaxCharactersInDocument when the
 /// staged file is re-read.
 /// </summary>
 public const long MaxOutputBytes=64L*1024*1024;
 const string HocrNs="http://www.w3.org/1999/xhtml", AltoNs="http://www.loc.gov/standards/alto/ns-v4#";
 public static OcrLayoutPreview Preview(string workspace,IReadOnlyList<int>? pages=null,IReadOnlyDictionary<int,string>?expectedAttempts=null,CancellationToken token=default)
 {using var src=Open(workspace,pages,expectedAttempts,token);return new(src.Pages.Count,src.Pages.Sum(page=>page.Words.Count),src.Document.SourceSha256);}
 public static OcrLayoutExportResult Export(string workspace,string output,OcrLayoutFormat format,OutputPathPolicy policy=OutputPathPolicy.UniqueName,IReadOnlyList<int>? pages=null,IReadOnlyDictionary<int,string>?expectedAttempts=null,CancellationToken token=default)
 {
  token.ThrowIfCancellationRequested();
  // Enum.IsDefined also rejects integers cast to either enum that match no named member.
  if (!Enum.IsDefined(typeof(OcrLayoutFormat),format)||!Enum.IsDefined(typeof(OutputPathPolicy),policy))throw new ArgumentException(UiText.T("布局格式或输出策略无效。"));
  // The root's trailing separator is trimmed so the prefix test below can append exactly one
  // separator.
  output=Path.GetFullPath(output);var root=Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar);RejectReparse(output);
  // Appending a separator keeps a sibling such as "C:\ws2\a.xml" allowed when the workspace is
  // "C:\ws", while "C:\ws\a.xml" is rejected.
  if (output.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException(UiText.T("布局结果必须保存在OCR工作区之外。"));
  // ALTO requires .xml, and hOCR accepts .hocr or .html; the ternary's else branch needs both hOCR
  // tests to fail before it throws.
  var ext=Path.GetExtension(output);if(format==OcrLayoutFormat.Alto?!ext.Equals(".xml",StringComparison.OrdinalIgnoreCase):!ext.Equals(".hocr",StringComparison.OrdinalIgnoreCase)&&!ext.Equals(".html",StringComparison.OrdinalIgnoreCase))throw new ArgumentException(UiText.T("ALTO使用.xml，hOCR使用.hocr或.html。"));OutputNameValidator.ValidateLeaf(Path.GetFileName(output),"output");
  // Open runs first because the source input path needed for the overwrite check comes from the
  // loaded document.
  using var source=Open(workspace,pages,expectedAttempts,token);if(output.Equals(Path.GetFullPath(source.Document.InputFile),StringComparison.OrdinalIgnoreCase))throw new IOException(UiText.T("布局导出不能覆盖源文件。"));var words=source.Pages.Sum(page=>page.Words.Count);
  // SkipExisting returns before any staging, reporting the existing file as skipped without
  // opening a transaction.
  if(policy==OutputPathPolicy.SkipExisting&&File.Exists(output))return Result(output,true);
  // The staged file keeps the output's leaf name, and the transaction receives the paths of the
  // guarded source files.
  using var tx=new ConversionOutputTransaction(Path.GetDirectoryName(output)!,policy,source.Paths);var staged=Path.Combine(tx.StagingDirectory,Path.GetFileName(output));Directory.CreateDirectory(tx.StagingDirectory);
  // CreateNew fails if the staged name already exists. The writer is disposed before BoundedOutput
  // and the file stream, so its final flush still passes through the size cap.
  using(var stream=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var bounded=new BoundedOutput(stream,token))using(var w=XmlWriter.Create(bounded,new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=true,NewLineHandling=NewLineHandling.Entitize}))
   if(format==OcrLayoutFormat.Hocr)WriteHocr(w,source,token);else WriteAlto(w,source,token);
  // Reading the whole staged file with DTDs prohibited and no resolver confirms it is well-formed
  // XML; any failure throws before Commit is reached.
  using(XmlReader r=XmlReader.Create(staged,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=MaxOutputBytes})){while(r.Read())token.ThrowIfCancellationRequested();}
  // A file that appears between the existence check and the commit still counts as skipped under
  // SkipExisting; under other policies the exception propagates.
  token.ThrowIfCancellationRequested();try{return Result(tx.Commit([staged],null).Single(),false);}catch(OutputAlreadyExistsException)when(policy==OutputPathPolicy.SkipExisting){return Result(output,true);}
  // Captures format, source and words, so the skipped and committed paths report identical counts.
  OcrLayoutExportResult Result(string path,bool skipped)=>new(path,format,source.Pages.Count,words,skipped,source.Document.SourceSha256);
 }
 /// <summary>
 /// Walks from the full path up through each parent until GetDirectoryName returns null at the
 /// root; components that do not exist yet are skipped.
 /// </summary>
 static void RejectReparse(string path){for(var cur=Path.GetFullPath(path);!string.IsNullOrEmpty(cur);cur=Path.GetDirectoryName(cur))if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new IOException(UiText.T("布局路径不能包含重解析点。"));}
 /// <summary>
 /// Holds the validated document, the selected page geometries and read-shared guard streams that
 /// keep other writers out of the source files while they stay open.
 /// </summary>
 sealed class Source:IDisposable{public PdfPerPageOcrDocument Document{get;set;}=null!;public IReadOnlyList<OcrWordGeometry>Pages{get;set;}=Array.Empty<OcrWordGeometry>();public List<FileStream>Guards{get;}=[];public List<string>Paths{get;}=[];
  /// <summary>
  /// The stream is added to Guards before the length check, so Dispose still closes it when the
  /// limit throws.
  /// </summary>
  public void Guard(string path,long limit){path=Path.GetFullPath(path);RejectReparse(path);var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);Guards.Add(s);Paths.Add(path);if(s.Length>limit)throw new InvalidDataException(UiText.T("布局来源超过读取限制。"));}
  public void Dispose(){foreach(var s in Guards)s.Dispose();}}
 static Source Open(string workspace,IReadOnlyList<int>? selected,IReadOnlyDictionary<int,string>?attempts,CancellationToken token)
 {
  token.ThrowIfCancellationRequested();var guards=new Source();
  try{
   // The first Load only identifies the input file and operation; the operation decides whether
   // document.txt or document.pdf is guarded.
   guards.Guard(Path.Combine(workspace,"pages.json"),32L*1024*1024);var document=PdfPerPageOcrRunner.Load(workspace);guards.Guard(document.InputFile,256L*1024*1024);guards.Guard(Path.Combine(workspace,document.Operation==ConversionOperation.PdfOcrText?"document.txt":"document.pdf"),256L*1024*1024);
   // Reloading after every guard is held means the data used for export is read while those files
   // cannot be written. The stored hash must be 64 hex characters and match a fresh fingerprint of
   // the input.
   document=PdfPerPageOcrRunner.Load(workspace);if(document.SourceSha256.Length!=64||document.SourceSha256.Any(c=>!Uri.IsHexDigit(c))||ConversionInputFingerprint.Capture(document.InputFile).Sha256!=document.SourceSha256)throw new IOException(UiText.T("源PDF已变化，不能导出旧OCR布局。"));
   // Without a selection, every page is used. For example, with PageCount 3, [2,2] fails as a
   // duplicate and [4] fails as out of range. A supplied attempts map needs exactly one key for
   // each selected page.
   var numbers=selected??Enumerable.Range(1,document.PageCount).ToArray();if(numbers.Count==0||numbers.Count>500||numbers.Distinct().Count()!=numbers.Count||numbers.Any(p=>p<1||p>document.PageCount))throw new ArgumentException(UiText.T("布局页范围无效或重复。"));if(attempts!=null&&(attempts.Count!=numbers.Count||numbers.Any(p=>!attempts.ContainsKey(p))))throw new ArgumentException(UiText.T("识别批次绑定必须覆盖全部所选页。"));
   long chars=0;int word=0;var pagesOut=new List<OcrWordGeometry>();
   // Output follows the order of document.Pages, not the order of the selection.
   foreach(var page in document.Pages.Where(page=>numbers.Contains(page.Page))){
    token.ThrowIfCancellationRequested();var geo=page.WordGeometry??throw new NotSupportedException(UiText.F($"物理第{page.Page}页缺少真实OCR行/词坐标，不能导出布局。"));
    if(attempts!=null&&attempts[page.Page]!=geo.AttemptId)throw new IOException(UiText.T("所选布局属于其他识别批次。"));
    // Width and height must each be from 1 to 100000 pixels, and DPI from 36 to 1200.
    if(geo.RasterWidth is<1 or>100000||geo.RasterHeight is<1 or>100000||geo.Dpi is<36 or>1200)throw new InvalidDataException(UiText.T("布局图像尺寸或DPI超限。"));
    // The word and character counters run across all selected pages. Only right and bottom edges
    // are checked: with RasterWidth 1000, X 990 and Width 20 give 1010 and throw.
    foreach(var entry in geo.Words){token.ThrowIfCancellationRequested();chars+=entry.Text.Length;if(++word>200_000||chars>8_000_000||entry.Line>200_000||entry.X+entry.Width>geo.RasterWidth||entry.Y+entry.Height>geo.RasterHeight)throw new InvalidDataException(UiText.T("布局词数、文字或坐标范围超限。"));
     // Rejecting characters XML cannot represent here keeps the writers from failing partway
     // through the output.
     try{XmlConvert.VerifyXmlChars(entry.Text);}catch(XmlException){throw new InvalidDataException(UiText.T("识别文字含XML不支持的字符，未替换现有结果。"));}}
    pagesOut.Add(geo);
   }
   guards.Document=document;guards.Pages=pagesOut;return guards;
  }
  catch{guards.Dispose();throw;}
 }
 /// <summary>
 /// Round-trip format with invariant culture always uses '.' as the decimal separator.
 /// </summary>
 static string Number(double number)=>number.ToString("R",CultureInfo.InvariantCulture);
 /// <summary>
 /// Returns the union rectangle of the words; Min and Max throw on an empty sequence, so callers
 /// pass only non-empty groups.
 /// </summary>
 static (double X,double Y,double Right,double Bottom) Box(IEnumerable<OcrLocatedWord>words)
 {var a=words.ToArray();return(a.Min(w=>w.X),a.Min(w=>w.Y),a.Max(w=>w.X+w.Width),a.Max(w=>w.Y+w.Height));}
 /// <summary>
 /// Edges are widened to whole pixels: (10.4, 5.6, 20.1, 9.0) becomes "bbox 10 5 21 9".
 /// </summary>
 static string Bbox((double X,double Y,double Right,double Bottom)box)=>FormattableString.Invariant($"bbox {Math.Floor(box.X)} {Math.Floor(box.Y)} {Math.Ceiling(box.Right)} {Math.Ceiling(box.Bottom)}");
 static void WriteHocr(XmlWriter writer,Source source,CancellationToken token)
 {
  void Start(string element)=>writer.WriteStartElement(element,HocrNs);void Meta(string name,string value){Start("meta");writer.WriteAttributeString("name",name);writer.WriteAttributeString("content",value);writer.WriteEndElement();}
  void Node(string element,string kind,string id,string title){Start(element);writer.WriteAttributeString("class",kind);writer.WriteAttributeString("id",id);writer.WriteAttributeString("title",title);}
  // The x_wconf capability is advertised if at least one selected page reports available
  // confidence.
  writer.WriteStartDocument();Start("html");Start("head");Start("title");writer.WriteString("OCR layout");writer.WriteEndElement();Meta("ocr-system","Office3Convert");Meta("ocr-capabilities","ocr_page ocr_line ocrx_word ocrp_bbox ocrp_ppageno ocrp_scan_res"+(source.Pages.Any(p=>p.ConfidenceAvailable)?" ocrp_x_wconf":""));Meta("office3-source-sha256",source.Document.SourceSha256);writer.WriteEndElement();Start("body");
  // ppageno is zero-based, so page 1 writes "ppageno 0". GroupBy keeps lines in the order their
  // first word appears.
  foreach(var page in source.Pages){token.ThrowIfCancellationRequested();Node("div","ocr_page",$"page_{page.Page}",FormattableString.Invariant($"bbox 0 0 {page.RasterWidth} {page.RasterHeight}; ppageno {page.Page-1}; scan_res {page.Dpi} {page.Dpi}"));writer.WriteAttributeString("data-ocr-attempt",page.AttemptId);foreach(var line in page.Words.GroupBy(word=>word.Line)){Node("span","ocr_line",$"line_{page.Page}_{line.Key}",Bbox(Box(line)));
   // hOCR confidence is scaled to a percentage, so 0.5 becomes "x_wconf 50". A space is written
   // after each word so the text stays readable.
   foreach(var entry in line){token.ThrowIfCancellationRequested();string title=Bbox((entry.X,entry.Y,entry.X+entry.Width,entry.Y+entry.Height));if(entry.Confidence.HasValue)title+="; x_wconf "+Number(entry.Confidence.Value*100);Node("span","ocrx_word",$"word_{page.Page}_{entry.Index}",title);writer.WriteString(entry.Text);writer.WriteEndElement();writer.WriteString(" ");}
   writer.WriteEndElement();writer.WriteString("\n");}writer.WriteEndElement();
  }writer.WriteEndElement();writer.WriteEndElement();writer.WriteEndDocument();
 }
 static void WriteAlto(XmlWriter writer,Source source,CancellationToken token)
 {
  void Start(string element)=>writer.WriteStartElement(element,AltoNs);void Text(string name,string value){Start(name);writer.WriteString(value);writer.WriteEndElement();}void BoxAttrs((double X,double Y,double Right,double Bottom) value){writer.WriteAttributeString("HPOS",Number(value.X));writer.WriteAttributeString("VPOS",Number(value.Y));writer.WriteAttributeString("WIDTH",Number(value.Right-value.X));writer.WriteAttributeString("HEIGHT",Number(value.Bottom-value.Y));}
  // Adds one Processing entry per selected page, and each Page links to its entry through
  // PROCESSINGREFS.
  writer.WriteStartDocument();Start("alto");writer.WriteAttributeString("xmlns","xlink",null,"http://www.w3.org/1999/xlink");writer.WriteAttributeString("SCHEMAVERSION","4.2");Start("Description");Text("MeasurementUnit","pixel");Start("sourceImageInformation");Text("fileName",Path.GetFileName(source.Document.InputFile));Text("fileIdentifier","sha256:"+source.Document.SourceSha256);writer.WriteEndElement();foreach(var page in source.Pages){Start("Processing");writer.WriteAttributeString("ID",$"processing_{page.Page}");Text("processingStepDescription","Export recognized source-page geometry; attempt="+page.AttemptId);Text("processingStepSettings",FormattableString.Invariant($"dpi={page.Dpi}; coordinateSystem={page.CoordinateSystem}; sourceSha256={page.SourceSha256}"));writer.WriteEndElement();}writer.WriteEndElement();
  // PrintSpace covers the full raster. A TextBlock is written only for pages with words because
  // Box needs a non-empty set. ALTO WIDTH and HEIGHT are derived as Right-X and Bottom-Y, and WC
  // keeps the unscaled confidence.
  Start("Layout");foreach(var page in source.Pages){token.ThrowIfCancellationRequested();Start("Page");writer.WriteAttributeString("ID",$"page_{page.Page}");writer.WriteAttributeString("PHYSICAL_IMG_NR",page.Page.ToString(CultureInfo.InvariantCulture));writer.WriteAttributeString("PROCESSINGREFS",$"processing_{page.Page}");writer.WriteAttributeString("WIDTH",Number(page.RasterWidth));writer.WriteAttributeString("HEIGHT",Number(page.RasterHeight));Start("PrintSpace");BoxAttrs((0,0,page.RasterWidth,page.RasterHeight));if(page.Words.Count>0){Start("TextBlock");writer.WriteAttributeString("ID",$"block_{page.Page}");BoxAttrs(Box(page.Words));foreach(var line in page.Words.GroupBy(word=>word.Line)){Start("TextLine");writer.WriteAttributeString("ID",$"line_{page.Page}_{line.Key}");BoxAttrs(Box(line));foreach(var entry in line){token.ThrowIfCancellationRequested();Start("String");writer.WriteAttributeString("ID",$"word_{page.Page}_{entry.Index}");writer.WriteAttributeString("CONTENT",entry.Text);BoxAttrs((entry.X,entry.Y,entry.X+entry.Width,entry.Y+entry.Height));if(entry.Confidence.HasValue)writer.WriteAttributeString("WC",Number(entry.Confidence.Value));writer.WriteEndElement();}writer.WriteEndElement();}writer.WriteEndElement();}writer.WriteEndElement();writer.WriteEndElement();}writer.WriteEndElement();writer.WriteEndElement();writer.WriteEndDocument();
 }
 sealed class BoundedOutput:Stream
 {
  /// <summary>
  /// Each write checks the inner stream's current length plus the pending count against
  /// MaxOutputBytes before writing anything. Cancellation is checked on every write and flush.
  /// </summary>
  Stream inner;CancellationToken token;public BoundedOutput(Stream inner,CancellationToken token){this.inner=inner;this.token=token;}public override bool CanRead=>false;public override bool CanSeek=>false;public override bool CanWrite=>true;public override long Length=>inner.Length;public override long Position{get=>inner.Position;set=>throw new NotSupportedException();}public override void Flush(){token.ThrowIfCancellationRequested();inner.Flush();}public override void Write(byte[] buffer,int offset,int count){token.ThrowIfCancellationRequested();if(inner.Length+count>MaxOutputBytes)throw new InvalidDataException(UiText.T("布局输出超过64MiB，未替换现有结果。"));inner.Write(buffer,offset,count);}public override int Read(byte[] buffer,int offset,int count)=>throw new NotSupportedException();public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();public override void SetLength(long value)=>throw new NotSupportedException();
 }
}
