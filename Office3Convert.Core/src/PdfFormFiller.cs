/*
 * Fills AcroForm text fields and check boxes in one PDF from a confirmed plan tied to the source's
 * SHA-256, and refuses whenever the structure falls outside a narrow supported subset. Write
 * validates the plan, locks and rehashes the source, and lists its fields through PdfInspector. It
 * then maps field names to dictionaries with Bind before changing any value. Text fields get /V
 * and a newly drawn appearance from TextAppearance; check boxes get /V and /AS set to the single
 * on-state that OnState finds. After saving, the output is listed again and each field's type,
 * read-only flag, placement and value is compared with the original listing.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
namespace Office3Convert.Core;
public static class PdfFormFiller{
    /// <summary>
    /// Checks only the plan itself, not the PDF, and throws ArgumentException on the first rule
    /// broken.
    /// </summary>
    public static void ValidateOptions(PdfFormFillOptions options)
    {
        string hash=options.SourceSha256;
        // The hash must be exactly 64 hex digits in either case, since Write compares it
        // case-insensitively.
        if(hash is not {Length:64} || hash.Any(c=>!Uri.IsHexDigit(c)))throw new ArgumentException(UiText.T("填写计划须绑定源PDF的SHA256。"));
        if(!options.Confirmed)throw new ArgumentException(UiText.T("请明确确认所选表单填写内容。"));
        if(options.Fields is null or {Count:<1 or>1000})throw new ArgumentException(UiText.T("请选择1～1000项表单修改。"));
        long total=0;
        HashSet<string>names=new(StringComparer.Ordinal);
        foreach(PdfFormFieldUpdate update in options.Fields)
        {
            // The Text-null versus Checked-null test requires exactly one of the two: both null or
            // both set fails. Names compare ordinally, so "A" and "a" count as different fields.
            // Rejecting control characters also rejects line breaks, which keeps text single-line.
            if(update is null||string.IsNullOrWhiteSpace(update.Name)||update.Name.Length>4096||!names.Add(update.Name)||update.Text is null==update.Checked is null||update.Text?.Length>32767||(update.Text is not null&&update.Text.Any(char.IsControl)))throw new ArgumentException(UiText.T("每项填写须有唯一字段名及单行文字或明确复选值；不能包含控制字符。"));
            // The running total counts name plus text per update. For example, 1000 updates with a
            // 100-character name and a 100-character text total exactly 200000 and pass, while one
            // more character fails.
            total+=update.Name.Length+(update.Text?.Length??0);if(total>200000)throw new ArgumentException(UiText.T("表单修改文字超过20万字符安全上限。"));
        }
    }
    /// <summary>
    /// Plan options are only accepted together with FillPdfForm, and FillPdfForm requires them. An
    /// empty input list passes this check but makes Single in Write throw.
    /// </summary>
    public static void ValidateRequest(ConversionRequest request)
    {
        if(request.PdfFormFillOptions is not null&&request.Operation!=ConversionOperation.FillPdfForm)throw new ArgumentException(UiText.T("表单填写参数只用于PdfFillForm。"));
        if(request.Operation!=ConversionOperation.FillPdfForm)return;
        ValidateOptions(request.PdfFormFillOptions??throw new ArgumentException(UiText.T("请先载入字段并确认填写计划。")));
        if(request.InputFiles.Count>1||!string.IsNullOrWhiteSpace(request.PageRange))throw new ArgumentException(UiText.T("源绑定表单填写只接受一份完整PDF。"));
    }
    public static void Write(ConversionRequest request,string output,Action<string>log,CancellationToken token)
    {
        ValidateRequest(request);token.ThrowIfCancellationRequested();
        string input=request.InputFiles.Single();PdfFormFillOptions options=request.PdfFormFillOptions!;
        using FileStream pdfLock=new(input,FileMode.Open,FileAccess.Read,FileShare.Read);if(pdfLock.Length>256L*1024*1024)throw new NotSupportedException(UiText.T("表单填写源PDF安全上限256MiB。"));
        // pdfLock is opened with FileShare.Read before hashing, so other writers are shut out. The
        // bytes hashed here are therefore the ones PdfReader later loads from the same stream.
        ConversionInputFingerprint inputState=ConversionInputFingerprint.Capture(input);if(!string.Equals(inputState.Sha256,options.SourceSha256,StringComparison.OrdinalIgnoreCase))throw new IOException(UiText.T("源PDF已变化，请重新载入表单。"));
        PdfFormListing listing=Inspect(input,request.InputPassword,token);if(listing.HasXfa||listing.Warnings.Count>0||listing.Fields.Any(f=>f.Type=="Signature"))throw new NotSupportedException(UiText.T("XFA、签名或不完整字段结构不支持填写，未生成结果。"));
        using PdfDocument document=PdfReader.Open(pdfLock,request.InputPassword??"",PdfDocumentOpenMode.Modify);int pages=document.PageCount;if(pages is<1 or>10000||document.Internals.Catalog.Elements.ContainsKey("/Perms"))throw new NotSupportedException(UiText.T("源页数或签名权限结构不支持填写。"));
        // Bind walks the loaded document, while listing comes from PdfInspector; both are keyed by
        // full field name. The font resolver must be ready before TextAppearance creates its
        // XFont.
        Dictionary<string,Binding>bindings=Bind(document,token);Dictionary<string,string>values=new(StringComparer.Ordinal);Office3PdfFontResolver.EnsureInitialized();
        foreach(PdfFormFieldUpdate update in options.Fields)
        {
            token.ThrowIfCancellationRequested();if(!bindings.TryGetValue(update.Name,out Binding binding))throw new ArgumentException(UiText.T("选择的表单字段不存在。"));
            // Single assumes the listing holds each name once; only fields whose original value
            // state is Present or Unset may be changed.
            string originalState=listing.Fields.Single(f=>f.Name==update.Name).ValueState;if(originalState is not("Present"or"Unset"))throw new NotSupportedException(UiText.T("字段原值结构不支持修改。"));
            // Ff bit 1 is the PDF read-only flag.
            if((binding.Flags&1)!=0||binding.Widgets.Count is <1 or>32)throw new NotSupportedException(UiText.T("只读或缺少受支持Widget的字段不能填写。"));
            if(update.Text is not null)
            {
                // The masked Ff bits are multiline (13), password (14), comb (25) and rich text
                // (26); /RV also marks rich text.
                if(binding.Type!="/Tx"||binding.Value is not(null or PdfNull or PdfString or PdfStringObject)||binding.Field.Elements.ContainsKey("/RV")||(binding.Flags&(1<<12|1<<13|1<<24|1<<25))!=0)throw new NotSupportedException(UiText.T("仅支持普通单行文本字段，不支持密码、多行、梳状或富文本。"));
                // A MaxLength of 0 means no limit here, and the limit is compared against UTF-16
                // length.
                if(binding.MaxLength>0&&update.Text.Length>binding.MaxLength)throw new ArgumentException(UiText.T("填写文字超过源字段长度限制。"));
                binding.Field.Elements.SetString("/V",update.Text);foreach(PdfDictionary widget in binding.Widgets)TextAppearance(document,widget,update.Text,token);values[update.Name]=update.Text;
            }
            else
            {
                if(binding.Type!="/Btn"||(binding.Flags&(1<<15|1<<16))!=0)throw new NotSupportedException(UiText.T("仅支持普通复选框，不支持单选组或按钮。"));
                string[]states=binding.Widgets.Select(widget=>OnState(widget)).Distinct(StringComparer.Ordinal).ToArray();if(states.Length!=1)throw new NotSupportedException(UiText.T("复选框Widget的选中状态不一致。"));
                // With an on-state of "/Yes", Checked true writes "/Yes", anything else writes
                // "/Off", and values stores "Yes" or "Off" to match the reopened listing.
                string state=update.Checked==true?states[0]:"/Off";
                binding.Field.Elements.SetName("/V",state);foreach(PdfDictionary widget in binding.Widgets)widget.Elements.SetName("/AS",state);values[update.Name]=state.TrimStart('/');
            }
            log(string.Format(CultureInfo.InvariantCulture,"Applied form update {0}/{1}.",values.Count,options.Fields.Count));
        }
        // The cancellation check after Save lets a late cancel stop verification, although the
        // output file has already been written.
        token.ThrowIfCancellationRequested();document.Save(output);token.ThrowIfCancellationRequested();
        // The output is listed with the same password, budget and strictness as the source, so a
        // field the writer lost shows up as a count change.
        PdfFormListing final=Inspect(output,request.InputPassword,token);if(final.Fields.Count!=listing.Fields.Count||final.HasXfa||final.Warnings.Count>0)throw new InvalidDataException(UiText.T("保存重开后的字段结构不一致，未发布结果。"));
        foreach(PdfFormFieldInfo original in listing.Fields)
        {
            // Every original field must survive by name with unchanged type, read-only flag and
            // widget locations (within the 0.02 rounding of written reals).
            PdfFormFieldInfo? roundTrip=final.Fields.SingleOrDefault(f=>f.Name==original.Name);if(roundTrip is null||roundTrip.Type!=original.Type||roundTrip.ReadOnly!=original.ReadOnly||roundTrip.Locations.Count!=original.Locations.Count||!roundTrip.Locations.Zip(original.Locations,SameLocation).All(same=>same))throw new InvalidDataException(UiText.T("保存重开后的字段类型、属性或位置发生变化。"));
            // Updated fields must read back as one value equal to what was written, and every
            // untouched field must keep its original value sequence exactly.
            IReadOnlyList<string>after=roundTrip.Values??Array.Empty<string>();if(values.TryGetValue(original.Name,out string? expected)){if(after.Count!=1||after[0]!=expected)throw new InvalidDataException(UiText.T("保存重开后的填写值不一致。"));}else if(!(original.Values??Array.Empty<string>()).SequenceEqual(after))throw new InvalidDataException(UiText.T("未选择字段的值发生变化。"));
        }
        using PdfDocument reopened=PdfReader.Open(output,request.InputPassword??"",PdfDocumentOpenMode.Import);if(reopened.PageCount!=pages||!inputState.MatchesCurrent())throw new IOException(UiText.T("表单页数或源文件发生变化。"));
        log(string.Format(CultureInfo.InvariantCulture,"Verified {0} explicitly updated fields after reopening; {1} pages and all unselected field values retained.",values.Count,pages));
    }
    /// <summary>
    /// Page, hidden flag and reason must match exactly. Page size and bounds only need to be Near,
    /// and bounds may also be absent on both sides.
    /// </summary>
    private static bool SameLocation(PdfFormLocation a,PdfFormLocation b)=>(a.Page,a.Hidden,a.Reason)==(b.Page,b.Hidden,b.Reason)&&PdfManualTableGeometry.Near(a.PageWidth-b.PageWidth,a.PageHeight-b.PageHeight)&&(a.VisibleBounds is{}x&&b.VisibleBounds is{}y?PdfManualTableGeometry.Near(x.Left-y.Left,x.Bottom-y.Bottom,x.Right-y.Right,x.Top-y.Top):a.VisibleBounds==b.VisibleBounds);
    /// <summary>
    /// Any unreadable, partial or form-less result is turned into NotSupportedException so nothing
    /// is filled from an incomplete listing.
    /// </summary>
    private static PdfFormListing Inspect(string input,string? password,CancellationToken token)
    {
        PdfInspectionResult result=PdfInspector.Inspect(input,password,new PdfInspectionOptions{Mode=PdfInspectionMode.Forms,MaxPages=10000,MaxTextCharacters=200000},token);token.ThrowIfCancellationRequested();
        if(!result.Readable||result.Partial||result.Forms is null)throw new NotSupportedException(UiText.T("表单清单未完整读取，未猜测填写。"));
        return result.Forms;
    }
    /// <summary>
    /// Dereferences one level of indirect reference; direct objects pass through unchanged.
    /// </summary>
    private static PdfItem Resolve(PdfItem item)=>item is PdfReference reference?reference.Value:item;
    /// <summary>
    /// Flags, MaxLength, Type and Value are the effective values after inheritance from ancestor
    /// fields.
    /// </summary>
    internal sealed record Binding(PdfDictionary Field,string Name,string Type,int Flags,int MaxLength,PdfItem Value,IReadOnlyList<PdfDictionary>Widgets);
    /// <summary>
    /// Returns terminal fields keyed by fully qualified name and throws on any tree shape it cannot
    /// map unambiguously.
    /// </summary>
    internal static Dictionary<string,Binding>Bind(PdfDocument document,CancellationToken token)
    {
        const int maxFields=8000;const int maxDepth=32;
        PdfArray fields=(document.Internals.Catalog.Elements.GetDictionary("/AcroForm")??throw new ArgumentException(UiText.T("此PDF没有受支持表单。"))).Elements.GetArray("/Fields")??throw new ArgumentException(UiText.T("此PDF没有字段数组。"));
        Dictionary<string,Binding>result=new(StringComparer.Ordinal);HashSet<PdfDictionary>seen=[];int count=0;
        // Recursive walker; count is shared across the whole tree by ref, so the 8000 budget
        // covers every node visited, not each branch.
        static void Visit(PdfItem item,string parent,string inheritedType,int inheritedFlags,int inheritedLength,PdfItem? inheritedValue,int depth,Dictionary<string,Binding>result,HashSet<PdfDictionary>seen,ref int count,int maxFields,int maxDepth,CancellationToken token)
        {
            // seen rejects a dictionary reached twice, which stops both reference cycles and
            // shared kids.
            token.ThrowIfCancellationRequested();if(++count>maxFields||depth>maxDepth||Resolve(item) is not PdfDictionary field||!seen.Add(field))throw new NotSupportedException(UiText.T("字段树重复、无效或超过安全预算。"));
            // An untitled node takes its parent's name. For example, a parent titled "a" with a
            // kid titled "b" yields "a.b", and an untitled kid of "a" is also "a".
            string title=field.Elements.GetString("/T");string name=title.Length==0?parent:parent.Length==0?title:parent+"."+title;string type=field.Elements.ContainsKey("/FT")?field.Elements.GetName("/FT"):inheritedType;
            // Values not set on this node fall back to those passed down from ancestors.
            int flags=field.Elements.ContainsKey("/Ff")?field.Elements.GetInteger("/Ff"):inheritedFlags;int maxLength=field.Elements.ContainsKey("/MaxLen")?field.Elements.GetInteger("/MaxLen"):inheritedLength;PdfItem? value=field.Elements.ContainsKey("/V")?Resolve(field.Elements["/V"]!):inheritedValue;
            // A field whose own Subtype is /Widget is a merged field and widget, so it is its own
            // widget.
            PdfArray? kids=field.Elements.GetArray("/Kids");List<PdfDictionary>widgets=[];List<PdfItem>fieldKids=[];if(field.Elements.GetName("/Subtype")=="/Widget")widgets.Add(field);
            if(kids is not null)foreach(PdfItem kid in kids.Elements.Items)
            {
                if(Resolve(kid) is not PdfDictionary child){fieldKids.Add(kid);continue;}
                // A kid is treated as a pure widget only if it is a /Widget with no /T, /FT or
                // /Kids; every other kid, including non-dictionaries, is recursed into and fails
                // there if invalid.
                if(child.Elements.GetName("/Subtype")=="/Widget"&&!child.Elements.ContainsKey("/T")&&!child.Elements.ContainsKey("/FT")&&!child.Elements.ContainsKey("/Kids"))widgets.Add(child);else fieldKids.Add(kid);
            }
            // A node with field kids is non-terminal and is not itself added.
            if(fieldKids.Count>0){if(widgets.Count>0)throw new NotSupportedException(UiText.T("混合字段/Widget结构不支持修改。"));foreach(PdfItem kid in fieldKids)Visit(kid,name,type,flags,maxLength,value,depth+1,result,seen,ref count,maxFields,maxDepth,token);return;}
            // Terminal fields may end up with zero widgets; Write later rejects those.
            if(name.Length==0||result.ContainsKey(name))throw new NotSupportedException(UiText.T("字段名称缺失或重复。"));result.Add(name,new(field,name,type,flags,maxLength,value,widgets));
        }
        foreach(PdfItem item in fields.Elements.Items)Visit(item,"","",0,0,null,0,result,seen,ref count,maxFields,maxDepth,token);return result;
    }
    private static string OnState(PdfDictionary widget)
    {
        // /N must be a state dictionary, not a single stream, and must contain /Off.
        PdfDictionary? ap=widget.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");if(ap is null||ap.Stream is not null||!ap.Elements.ContainsKey("/Off"))throw new NotSupportedException(UiText.T("复选框须有明确Off和一个选中外观。"));
        string[]states=ap.Elements.Keys.Where(key=>key!="/Off").ToArray();if(states.Length!=1)throw new NotSupportedException(UiText.T("复选框选中状态不唯一。"));
        // Both the off and the on appearance must resolve to Form XObject streams.
        foreach(string state in new[]{"/Off",states[0]}){if(Resolve(ap.Elements[state]!)is not PdfDictionary form||form.Stream is null||form.Elements.GetName("/Subtype")!="/Form")throw new NotSupportedException(UiText.T("复选框外观不是受支持的Form图形流。"));}
        return states[0];
    }
    /// <summary>
    /// The font size starts at min(12, height − 4) and shrinks in proportion if the text is too
    /// wide. For example, in a 100-wide field, text measuring 192 at size 12 scales to 12 × 96 /
    /// 192 = 6, the smallest size allowed.
    /// </summary>
    private static void TextAppearance(PdfDocument document,PdfDictionary widget,string text,CancellationToken token)
    {
        // NaN fails every range test silently, so it is checked explicitly.
        token.ThrowIfCancellationRequested();PdfRectangle rect=widget.Elements.GetRectangle("/Rect");if(rect.Width is<4 or>10000||rect.Height is<4 or>10000||double.IsNaN(rect.Width)||double.IsInfinity(rect.Width)||double.IsNaN(rect.Height)||double.IsInfinity(rect.Height)||widget.Elements.GetDictionary("/MK")?.Elements.GetInteger("/R") is not(null or 0))throw new NotSupportedException(UiText.T("文本Widget矩形或旋转不支持生成外观。"));
        using XForm xform=new(document,new XSize(rect.Width,rect.Height));using(XGraphics g=XGraphics.FromForm(xform)){double size=Math.Min(12,rect.Height-4);XFont font=new("Office3ConvertWatermark",size);XSize measured=g.MeasureString(text,font);if(measured.Width>rect.Width-4&&text.Length>0)size*=(rect.Width-4)/measured.Width;if(size<6)throw new NotSupportedException(UiText.T("文本无法在字段内以至少6点字号完整显示，请缩短文字。"));font=new XFont("Office3ConvertWatermark",size);g.DrawString(text,font,XBrushes.Black,new XRect(2,2,rect.Width-4,rect.Height-4),XStringFormats.TopLeft);}
        // The form is drawn onto a temporary page so PDFsharp registers it as an XObject. The
        // page's only XObject reference becomes the widget's /N appearance, and the page is
        // removed again. The reopened page count in Write confirms no temporary page remains.
        PdfPage page=document.AddPage();page.Width=XUnit.FromPoint(rect.Width);page.Height=XUnit.FromPoint(rect.Height);using(XGraphics pageGraphics=XGraphics.FromPdfPage(page))pageGraphics.DrawImage(xform,0,0,rect.Width,rect.Height);PdfReference reference=page.Resources.Elements.GetDictionary("/XObject")!.Elements.Single().Value as PdfReference??throw new InvalidDataException(UiText.T("无法生成独立字段外观。"));PdfDictionary ap=new(document);ap.Elements["/N"]=reference;widget.Elements["/AP"]=ap;document.Pages.Remove(page);
    }
}
