/*
 * Adds planned note and highlight annotations to one complete PDF, then proves the result by
 * reopening it. ValidateRequest and ValidateOptions gate the request before Write runs. Write
 * checks the source's size and SHA-256 against the confirmed plan, and Inspect takes stock of the
 * existing annotations. For each planned item, Write appends an annotation with its own appearance
 * stream to the page's /Annots array, then saves the file unencrypted. The saved output is then
 * reinspected: existing annotations, each new annotation, page geometry and the unchanged source
 * file are all checked before success is logged.
 */
using Office3Convert.Contracts;
using PdfSharp.Pdf.IO;
using PdfSharp;
using PdfSharp.Pdf;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
namespace Office3Convert.Core;
public static class PdfAnnotationWriter{
/// <summary>
/// Coordinates are visible-page points from the lower-left corner, each within 0–100000 and
/// strictly ordered. Control characters other than tab, newline and carriage return are rejected,
/// and a note needs non-whitespace text. The total text length is summed in a checked long and
/// capped at 100000 characters.
/// </summary>
public static void ValidateOptions(PdfAnnotationOptions options){if(options.SourceSha256==null||options.SourceSha256.Length!=64||options.SourceSha256.Any(c=>!Uri.IsHexDigit(c))||!options.Confirmed)throw new ArgumentException(UiText.T("请载入源PDF并明确确认批注计划。"));if(options.Items is null||options.Items.Count<1||options.Items.Count>1000)throw new ArgumentException(UiText.T("请选择1～1000项批注。"));if(options.Items.Any(i=>i is null||i.Page<1||i.Page>10000||!Enum.IsDefined(typeof(PdfAnnotationKind),i.Kind)||new[]{i.Left,i.Bottom,i.Right,i.Top}.Any(v=>double.IsNaN(v)||double.IsInfinity(v)||v<0||v>100000)||i.Left>=i.Right||i.Bottom>=i.Top||i.Text is null||i.Text.Length>32767||i.Text.Any(c=>char.IsControl(c)&&c is not ('\t' or '\n' or '\r'))||(i.Kind==PdfAnnotationKind.Note&&string.IsNullOrWhiteSpace(i.Text))))throw new ArgumentException(UiText.T("批注须有有效物理页、可见页矩形及文字备注；坐标使用左下角物理点。"));long content=0;foreach(var i in options.Items)checked{content+=i.Text.Length;}if(content>100000)throw new ArgumentException(UiText.T("批注计划文字最多10万字符。"));}
/// <summary>
/// Annotation options on any other operation are rejected. For AddPdfAnnotations they are required,
/// and only one input with no page range passes, because item page numbers refer to the whole
/// document.
/// </summary>
public static void ValidateRequest(ConversionRequest request){if(request.PdfAnnotationOptions is not null&&request.Operation!=ConversionOperation.AddPdfAnnotations)throw new ArgumentException(UiText.T("批注参数只用于PdfAddAnnotations。"));if(request.Operation!=ConversionOperation.AddPdfAnnotations)return;ValidateOptions(request.PdfAnnotationOptions??throw new ArgumentException(UiText.T("请先确认批注计划。")));if(request.InputFiles.Count>1||!string.IsNullOrWhiteSpace(request.PageRange))throw new ArgumentException(UiText.T("批注计划只绑定一份完整PDF。"));}
/// <summary>
/// An unreadable, partial or annotation-less inspection throws, so no output is produced that could
/// not be fully compared afterwards.
/// </summary>
private static PdfInspectionResult Inspect(string path,string? password,CancellationToken token){var r=PdfInspector.Inspect(path,password,new PdfInspectionOptions{Mode=PdfInspectionMode.Annotations,MaxPages=10000,MaxTextCharacters=200000},token);token.ThrowIfCancellationRequested();if(!r.Readable||r.Partial||r.Annotations is null)throw new NotSupportedException(UiText.T("批注清单未完整读取，不生成修改结果。"));return r;}
/// <summary>
/// Single() also throws when InputFiles is empty, a case ValidateRequest does not reject.
/// </summary>
public static void Write(ConversionRequest request,string output,Action<string>log,CancellationToken token){ValidateRequest(request);token.ThrowIfCancellationRequested();string source=request.InputFiles.Single();var options=request.PdfAnnotationOptions!;
// The stream stays open with FileShare.Read until Write ends, keeping other writers out while
// PdfReader parses it. 256L<<20 is 268435456 bytes.
using var source0=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);if(source0.Length>256L<<20)throw new NotSupportedException(UiText.T("批注源PDF最多256MiB。"));
// The same fingerprint is checked again by MatchesCurrent at the very end.
var fp=ConversionInputFingerprint.Capture(source);if(!fp.Sha256.Equals(options.SourceSha256,StringComparison.OrdinalIgnoreCase))throw new IOException(UiText.T("源PDF已变化，请重新确认批注。"));
// The combined budget of 2000 annotations and 200000 characters matches what the later
// reinspection of the output, limited to 200000 text characters, can read completely.
var oldBefore=Inspect(source,request.InputPassword,token);if(oldBefore.Annotations!.Items.Count+options.Items.Count>2000||oldBefore.Annotations.Items.Sum(i=>(long)(i.Contents?.Length??0))+options.Items.Sum(i=>(long)i.Text.Length)>200000L)throw new NotSupportedException(UiText.T("新旧批注合计超过可完整核验的安全预算。"));
using var document=PdfReader.Open(source0,request.InputPassword??"",PdfDocumentOpenMode.Modify);if(document.Internals.Catalog.Elements.ContainsKey("/AcroForm")||document.Internals.Catalog.Elements.ContainsKey("/Perms"))throw new NotSupportedException(UiText.T("表单或签名权限结构暂不支持添加批注。"));
// Geometry is captured before any edit and serves both the coordinate mapping and the final
// comparison with the saved pages.
var geometry=document.Pages.Cast<PdfPage>().Select(page=>PdfManualTableGeometry.FromPage(page,document.PageCount)).ToArray();
foreach(var a in options.Items){token.ThrowIfCancellationRequested();if(a.Page>document.PageCount)throw new ArgumentException(UiText.T("批注物理页不存在。"));var page=document.Pages[a.Page-1];var g=geometry[a.Page-1];if(a.Right>g.Width||a.Top>g.Height)throw new ArgumentException(UiText.T("批注矩形超出裁切与旋转后的可见页。"));
// Undoes UserUnit scaling, then rotation inside the crop box, then shifts by the crop origin.
// Example: Rotation 90, UserUnit 1, CropWidth 600, crop origin (0,0): visible (100,50) becomes
// (600-50,100) = (550,100).
static(double x,double y)Physical(double x,double y,PdfManualTableGeometry geometry){x/=geometry.UserUnit;y/=geometry.UserUnit;(double x,double y) r=geometry.Rotation==0?(x,y):geometry.Rotation==90?(geometry.CropWidth-y,x):geometry.Rotation==180?(geometry.CropWidth-x,geometry.CropHeight-y):(y,geometry.CropHeight-x);return(r.x+geometry.Left,r.y+geometry.Bottom);}
// All four corners are mapped because rotation changes which corner is lowest or leftmost. Their
// order (top-left, top-right, bottom-left, bottom-right) is reused for QuadPoints.
var p=new[]{Physical(a.Left,a.Top,g),Physical(a.Right,a.Top,g),Physical(a.Left,a.Bottom,g),Physical(a.Right,a.Bottom,g)};var left=p.Min(v=>v.x);var bottom=p.Min(v=>v.y);var width=p.Max(v=>v.x)-left;var height=p.Max(v=>v.y)-bottom;
// /F 4 sets the Print flag. /NM receives a fresh GUID-based name per annotation.
var annotation=new PdfDictionary(document);annotation.Elements.SetName("/Type","/Annot");annotation.Elements.SetName("/Subtype",a.Kind==PdfAnnotationKind.Note?"/Text":"/Highlight");annotation.Elements.SetRectangle("/Rect",new PdfRectangle(new PdfSharp.Drawing.XPoint(left,bottom),new PdfSharp.Drawing.XPoint(left+width,bottom+height)));annotation.Elements.SetString("/Contents",a.Text);annotation.Elements.SetInteger("/F",4);annotation.Elements.SetString("/NM","Office3-"+Guid.NewGuid().ToString("N"));
// A highlight gets eight reals, x and y for each corner. A note gets the /Note icon name instead.
if(a.Kind==PdfAnnotationKind.Highlight){var q=new PdfArray(document);foreach(var pnt in p){q.Elements.Add(new PdfReal(pnt.x));q.Elements.Add(new PdfReal(pnt.y));}annotation.Elements["/QuadPoints"]=q;}else annotation.Elements.SetName("/Name","/Note");
// The appearance form's BBox starts at its own origin and has the rectangle's size.
var ap=new PdfDictionary(document);ap.Elements.SetName("/Type","/XObject");ap.Elements.SetName("/Subtype","/Form");ap.Elements.SetInteger("/FormType",1);ap.Elements.SetRectangle("/BBox",new PdfRectangle(new PdfSharp.Drawing.XPoint(),new PdfSharp.Drawing.XPoint(width,height)));
// Highlights fill at 0.35 alpha with Multiply blending so page content stays visible beneath.
// Notes fill opaquely.
var opacity=new PdfDictionary(document);opacity.Elements.SetReal("/ca",a.Kind==PdfAnnotationKind.Highlight?.35:1);opacity.Elements.SetReal("/CA",1);opacity.Elements.SetName("/BM","/Multiply");var states=new PdfDictionary(document);states.Elements["/GS"]=opacity;var resources=new PdfDictionary(document);resources.Elements["/ExtGState"]=states;ap.Elements["/Resources"]=resources;
// Yellow fill (1 1 0 rg) over the box. Notes add a 0.5-wide black stroked border.
var content="q /GS gs 1 1 0 rg 0 0 "+F(width)+" "+F(height)+" re f";if(a.Kind==PdfAnnotationKind.Note)content+=" 0 0 0 RG 0.5 w 0 0 "+F(width)+" "+F(height)+" re S";
ap.CreateStream(Encoding.ASCII.GetBytes(content+" Q\n"));document.Internals.AddObject(ap);
var normal=new PdfDictionary(document);normal.Elements["/N"]=ap.Reference;annotation.Elements["/AP"]=normal;document.Internals.AddObject(annotation);
// New annotations are appended after the existing entries. The per-page verification below depends
// on this order.
var existing=page.Elements.GetArray("/Annots");if(existing is null){existing=new PdfArray(document);page.Elements["/Annots"]=existing;}existing.Elements.Add(annotation.Reference);}
// Encryption is removed, which is why the output is reinspected without a password.
document.SecurityHandler.SetEncryptionToNoneAndResetPasswords();token.ThrowIfCancellationRequested();document.Save(output);token.ThrowIfCancellationRequested();
var after=Inspect(output,null,token);int expected=oldBefore.Annotations!.Items.Count+options.Items.Count;if(after.PageCount!=oldBefore.PageCount||after.Annotations!.Items.Count!=expected)throw new InvalidDataException(UiText.T("保存重开后的页数或批注数不一致。"));
// On each page, the earlier annotations must come first and serialize identically to before. The
// planned items follow in plan order and are matched by type (Note reads back as "Text"),
// contents, not hidden, bounds within 0.02 points, and four highlight points.
foreach(var page in Enumerable.Range(1,geometry.Length)){var add=oldBefore.Annotations.Items.Where(i=>i.Page==page).ToArray();var all=after.Annotations.Items.Where(i=>i.Page==page).ToArray();if(JsonSerializer.Serialize(add)!=JsonSerializer.Serialize(all.Take(add.Length).ToArray()))throw new InvalidDataException(UiText.T("原有批注发生变化。"));var added=options.Items.Where(i=>i.Page==page).ToArray();for(int i=0;i<added.Length;i++){var found=all[add.Length+i];var wanted=added[i];if(found.Type!=(wanted.Kind==PdfAnnotationKind.Note?"Text":wanted.Kind.ToString())||found.Contents!=wanted.Text||found.Hidden||found.VisibleBounds is not{} b||Math.Abs(b.Left-wanted.Left)>.02||Math.Abs(b.Bottom-wanted.Bottom)>.02||Math.Abs(b.Right-wanted.Right)>.02||Math.Abs(b.Top-wanted.Top)>.02||(wanted.Kind==PdfAnnotationKind.Highlight&&found.HighlightPoints.Count!=4))throw new InvalidDataException(UiText.T("新增批注类型、内容或可见页位置校验失败。"));}}
// Each page's geometry is compared again on a separate import-mode reopen, so a change to boxes,
// rotation or UserUnit beyond the 0.02 rounding of written reals is caught.
using var after2=PdfReader.Open(output,PdfDocumentOpenMode.Import);for(int i=0;i<geometry.Length;i++)if(!PdfManualTableGeometry.FromPage(after2.Pages[i],geometry.Length).Matches(geometry[i]))throw new InvalidDataException(UiText.T("批注输出页面几何变化。"));if(!fp.MatchesCurrent())throw new IOException(UiText.T("源文件发生变化。"));log($"Verified {options.Items.Count} new annotations after reopening; existing annotations and {geometry.Length} page geometries retained. Independent PDF output is unencrypted.");}
/// <summary>
/// The round-trip format with invariant culture keeps '.' as the decimal separator in content
/// streams, whatever the current culture.
/// </summary>
internal static string F(double v)=>v.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
}
