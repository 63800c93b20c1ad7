/*
 * Adds user-selected local files as embedded attachments to one PDF and writes the result to a new
 * output path. Options are checked first: each selected file and the source PDF carry a SHA-256
 * recorded when the user confirmed them. Write checks those hashes again while holding the files
 * open. It takes snapshots of the existing attachments, the page content streams and the
 * embedded-files name tree, appends the new entries and saves. It then reopens the output and
 * proves that the attachments and page rows match what was expected.
 */
using Office3Convert.Contracts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Office3Convert.Core;

public static class PdfAttachmentImporter
{
    /// <summary>
    /// Holds the text raised when the output path would overwrite one of the chosen attachment
    /// files.
    /// </summary>
    internal const string OutputCollisionMessage = "Output path would overwrite a selected attachment file.";
    /// <summary>
    /// Returns the paths of the chosen attachment files, or an empty sequence when the request has
    /// no attachment options.
    /// </summary>
    internal static IEnumerable<string> Inputs(ConversionRequest request) => request.PdfAttachmentImportOptions?.Files.Select(file => file.Path) ?? Array.Empty<string>();
    /// <summary>
    /// A hash is accepted only as exactly 64 hex digits, in either case.
    /// </summary>
    private static bool HashValid(string? hash) => hash?.Length == 64 && hash.All(Uri.IsHexDigit);
    /// <summary>
    /// Checks option shape only and reads no file contents; passing false for requireConfirmation
    /// skips the Confirmed flag but still requires a valid source hash.
    /// </summary>
    public static void ValidateOptions(PdfAttachmentImportOptions options, bool requireConfirmation = true)
    {
        if (!HashValid(options.SourceSha256) || requireConfirmation && !options.Confirmed) throw new ArgumentException(UiText.T("附件导入须绑定源PDF指纹并明确确认选择。"));
        // The pattern fails on a null Files list as well as on counts outside 1 to 100.
        if (options.Files is not { Count: >= 1 and <= 100 }) throw new ArgumentException(UiText.T("请明确选择1～100个本地附件。"));
        HashSet<string> paths=new(StringComparer.OrdinalIgnoreCase), names=new(StringComparer.OrdinalIgnoreCase);
        // For each file, the path and name must have the same supported extension. Duplicates are
        // found by full path and by NFC-normalized name, both ignoring case, so "A.pdf" and
        // "a.pdf" conflict.
        foreach(var file in options.Files){if(file is null||!HashValid(file.Sha256))throw new ArgumentException(UiText.T("附件须有确认时的SHA256。"));ValidateLocalPath(file.Path);ValidateName(file.Name);if(!PdfAttachmentProcessor.SupportsExtension(Path.GetExtension(file.Path))||!string.Equals(Path.GetExtension(file.Path),Path.GetExtension(file.Name),StringComparison.OrdinalIgnoreCase))throw new NotSupportedException(UiText.T("附件类型不支持或名称改变了文件类型。"));if(!paths.Add(Path.GetFullPath(file.Path))||!names.Add(file.Name.Normalize(NormalizationForm.FormC)))throw new ArgumentException(UiText.T("不能重复选择文件或使用冲突附件名。"));}
    }
    public static void ValidateRequest(ConversionRequest request)
    {
        // Attachment options are rejected on any other operation, so they cannot leak into a
        // different conversion.
        if(request.PdfAttachmentImportOptions is not null&&request.Operation!=ConversionOperation.ImportPdfAttachments)throw new ArgumentException(UiText.T("附件导入参数只用于PdfImportAttachments。"));
        if(request.Operation!=ConversionOperation.ImportPdfAttachments)return;
        ValidateOptions(request.PdfAttachmentImportOptions??throw new ArgumentException(UiText.T("请先明确选择并确认附件。")));
        // The import is tied to one whole PDF, so a page range is refused.
        if(request.InputFiles.Count>1||!string.IsNullOrWhiteSpace(request.PageRange))throw new ArgumentException(UiText.T("源绑定附件导入只接受一份完整PDF。"));
    }
    /// <summary>
    /// Builds a confirmed selection entry: the full path, the display name (defaulting to the file
    /// name) and the SHA-256 that Write later compares against.
    /// </summary>
    public static PdfAttachmentImportFile InspectSelectedFile(string path, string? name=null)
    {
        ValidateLocalPath(path);DemandNoReparse(path);name??=Path.GetFileName(path);ValidateName(name);
        if(!PdfAttachmentProcessor.SupportsExtension(Path.GetExtension(path)))throw new NotSupportedException(UiText.T("不支持的附件类型。"));
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // 32L<<20 is 33,554,432 bytes, the same per-file cap that Write enforces.
        if(stream.Length>32L<<20)throw new NotSupportedException(UiText.T("单个附件安全上限32MiB。"));
        // The hash is captured while this stream is open with FileShare.Read, so other writers
        // cannot open the file during hashing.
        var fp=ConversionInputFingerprint.Capture(path);
        PdfAttachmentImportFile file=new()
        {
            Path=Path.GetFullPath(path),Name=name,
            Sha256=fp.Sha256
        };
        // A custom name must keep the source extension; for example "x.pdf" cannot be renamed
        // "x.txt".
        if(!string.Equals(Path.GetExtension(path),Path.GetExtension(name),StringComparison.OrdinalIgnoreCase))throw new ArgumentException(UiText.T("附件名称不能改变类型。"));
        return file;
    }
    private static void ValidateName(string name)
    {
        OutputNameValidator.ValidateLeaf(name,"attachment name");
        // Rejects names with control or invalid file-name characters, names ending in a dot or
        // space, names longer than 255 characters and names with unsupported extensions.
        if(name.Length>255||name.Any(char.IsControl)||(name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)||name.EndsWith(".")||name.EndsWith(" ")||!PdfAttachmentProcessor.SupportsExtension(Path.GetExtension(name)))throw new ArgumentException(UiText.T("附件名须为受支持类型的安全叶文件名，最多255字符。"));
        // The stem is the text before the first dot, so "NUL.backup.pdf" is tested as "NUL".
        string stem=Path.GetFileNameWithoutExtension(name).Split('.')[0];
        // COM and LPT are blocked only with exactly one digit: "COM1.pdf" is rejected, "COM10.pdf"
        // passes.
        if(new[]{"CON","PRN","AUX","NUL"}.Contains(stem,StringComparer.OrdinalIgnoreCase)||(stem.Length==4&&(stem.StartsWith("COM",StringComparison.OrdinalIgnoreCase)||stem.StartsWith("LPT",StringComparison.OrdinalIgnoreCase))&&stem[3] is >= '0' and <= '9'))throw new ArgumentException(UiText.T("附件名不能使用设备名称。"));
    }
    private static void ValidateLocalPath(string path)
    {
        // Requires a drive-letter form such as "C:\dir\a.pdf" with 3 to 240 characters. UNC paths
        // fail the first-character test. A later colon (stream syntax) or a "." or ".." segment is
        // refused.
        if(string.IsNullOrWhiteSpace(path)||path.Length>240||path.Length<3||!char.IsLetter(path[0])||path[1]!=':'||path[2] is not('\\'or'/')||path.Substring(2).Contains(':')||path.Substring(2).Split('\\','/').Any(part=>part is "."or".."))throw new ArgumentException(UiText.T("附件只接受明确的本地绝对文件路径，不接受UNC、设备路径或相对路径。"));
    }
    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null, and
    /// throws if any existing entry on the way is a reparse point.
    /// </summary>
    private static void DemandNoReparse(string path){var item=Path.GetFullPath(path);for(;!string.IsNullOrEmpty(item);item=Path.GetDirectoryName(item))if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new IOException(UiText.T("附件路径不能经过重解析点。"));}
    /// <summary>
    /// Follows one level of indirect reference; direct objects are returned unchanged.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? value) => value is PdfReference reference ? reference.Value : value;
    private static PdfDictionary? Dictionary(PdfItem? value) => Resolve(value) as PdfDictionary;
    /// <summary>
    /// Flattens the catalog's embedded-files name tree into key to value-item pairs, keeping each
    /// value unresolved so existing references can be reused when the tree is rebuilt.
    /// </summary>
    private static Dictionary<string,PdfItem?> NameTree(PdfDocument document,CancellationToken token)
    {
        // The visited set and node counter are shared across the recursion, so cycles and
        // oversized trees are caught from any branch.
        var result=new Dictionary<string,PdfItem?>(StringComparer.Ordinal);var visited=new HashSet<PdfDictionary>();int nodes=0;
        void Visit(PdfDictionary node,int depth)
        {
            // Depth is capped at 16, total nodes at 1000, and reaching a node a second time counts
            // as a cycle.
            token.ThrowIfCancellationRequested();if(depth>16||++nodes>1000||!visited.Add(node))throw new InvalidDataException(UiText.T("附件名称树过深、循环或超限。"));
            // A node whose /Names or /Kids entry is not an array, or that has both entries, is
            // treated as corrupt rather than skipped.
            if((node.Elements.ContainsKey("/Names")&&node.Elements.GetArray("/Names")is null)||(node.Elements.ContainsKey("/Kids")&&node.Elements.GetArray("/Kids")is null)||(node.Elements.ContainsKey("/Names")&&node.Elements.ContainsKey("/Kids")))throw new InvalidDataException(UiText.T("原附件名称树数组结构损坏。"));
            if(node.Elements.GetArray("/Names") is {} names)
            {
                // Entries alternate key and value, so the count must be even; 200 elements means
                // at most 100 pairs per leaf.
                if(names.Elements.Count%2!=0||names.Elements.Count>200)throw new InvalidDataException(UiText.T("附件名称树条目无效。"));
                for(int i=0;i<names.Elements.Count;i+=2)
                {
                    // Each value must resolve to a dictionary, and keys must be unique by ordinal
                    // comparison across the whole tree.
                    if(Resolve(names.Elements[i]) is not PdfString key||Dictionary(names.Elements[i+1])is null||result.ContainsKey(key.Value))throw new InvalidDataException(UiText.T("附件名称树键无效或重复。"));
                    result.Add(key.Value,names.Elements[i+1]);if(result.Count>100)throw new InvalidDataException(UiText.T("附件名称树超过100项。"));
                }
            }
            if(node.Elements.GetArray("/Kids") is {} kids){if(kids.Elements.Count>1000)throw new InvalidDataException(UiText.T("附件名称树节点超限。"));foreach(var kid in kids.Elements)Visit(Dictionary(kid)??throw new InvalidDataException(UiText.T("附件名称树节点损坏。")),depth+1);}
        }
        // A /Names entry, or an /EmbeddedFiles entry inside it, that exists but is not a
        // dictionary is rejected.
        var catalog=(PdfDictionary)document.Internals.Catalog;var rootNames=catalog.Elements.GetDictionary("/Names");if((catalog.Elements.ContainsKey("/Names")&&rootNames is null)||rootNames?.Elements.ContainsKey("/EmbeddedFiles")==true&&rootNames.Elements.GetDictionary("/EmbeddedFiles")is null)throw new InvalidDataException(UiText.T("原附件名称目录结构损坏。"));
        // With no embedded-files tree the result is empty, and Write builds one from scratch.
        if(((PdfDictionary)document.Internals.Catalog).Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles") is { } root)Visit(root,0);return result;
    }
    /// <summary>
    /// Produces one fingerprint row per page, compared after saving to show that page content was
    /// not changed.
    /// </summary>
    private static string[] PageSnapshot(PdfDocument document,CancellationToken token)
    {
        long total=0;List<string> rows=[];
        foreach(PdfPage page in document.Pages)
        {
            // Each row starts with the JSON of the page geometry from PdfManualTableGeometry.
            token.ThrowIfCancellationRequested();StringBuilder row=new(JsonSerializer.Serialize(PdfManualTableGeometry.FromPage(page,document.PageCount)));
            var item=Resolve(((PdfDictionary)page).Elements["/Contents"]);
            // /Contents may be an array, a single stream, or absent or null, which gives zero
            // parts.
            PdfItem[] parts=item is PdfArray array?array.Elements.Cast<PdfItem>().ToArray():item is null or PdfNull?[]:[item];
            if(parts.Length>1000)throw new NotSupportedException(UiText.T("页面内容流数量超限。"));
            foreach(var part in parts)
            {
                var stream=Dictionary(part)??throw new InvalidDataException(UiText.T("页面内容流损坏。"));var value=stream.Stream?.Value??throw new InvalidDataException(UiText.T("页面缺少内容流。"));total+=value.Length;
                // The limits are 32 MiB per stream and 128 MiB across the whole document.
                if(value.Length>32L<<20||total>128L<<20)throw new NotSupportedException(UiText.T("原始页面内容流超过32MiB/合计128MiB安全预算。"));
                // Appends "|length:hash:filter:decodeparms" per stream, where the hash is
                // BitConverter's dash-separated hex of SHA-256 over the stored bytes.
                using var sha=SHA256.Create();row.Append('|').Append(value.Length).Append(':').Append(BitConverter.ToString(sha.ComputeHash(value))).Append(':').Append(stream.Elements["/Filter"]).Append(':').Append(stream.Elements["/DecodeParms"]);
            }
            rows.Add(row.ToString());
        }
        return rows.ToArray();
    }
    public static void Write(ConversionRequest request, string output, Action<string> log, CancellationToken token)
    {
        // The options are validated again here, so callers cannot skip ValidateRequest.
        ValidateRequest(request);token.ThrowIfCancellationRequested();var original=request.InputFiles.Single();var options=request.PdfAttachmentImportOptions!;using var source=new FileStream(original,FileMode.Open,FileAccess.Read,FileShare.Read);
        if(source.Length>256L<<20)throw new NotSupportedException(UiText.T("附件导入源PDF安全上限256MiB。"));var startFp=ConversionInputFingerprint.Capture(original);
        // The source must still have the hash the user confirmed, or the import stops before
        // parsing.
        if(!string.Equals(startFp.Sha256,options.SourceSha256,StringComparison.OrdinalIgnoreCase))throw new IOException(UiText.T("源PDF已变化，请重新确认附件导入。"));
        // A null password is passed as an empty string; Modify mode allows objects to be added and
        // the document saved.
        using var document=PdfReader.Open(source,request.InputPassword??"",PdfDocumentOpenMode.Modify);
        // Documents with fewer than 1 or more than 10000 pages are refused, as are those whose
        // catalog has /AcroForm or /Perms.
        if(document.PageCount is < 1 or > 10000 || ((PdfDictionary)document.Internals.Catalog).Elements.ContainsKey("/AcroForm") || ((PdfDictionary)document.Internals.Catalog).Elements.ContainsKey("/Perms"))throw new NotSupportedException(UiText.T("源页数、表单或签名权限结构不支持附件导入。"));
        var existing=PdfAttachmentProcessor.Snapshot(document,token);var pages=PageSnapshot(document,token);var tree=NameTree(document,token);
        // Names from the attachment snapshot and the tree keys are compared after NFC
        // normalization and ignoring case, matching ValidateOptions.
        HashSet<string> used=new(existing.Select(row=>row.Name.Normalize(NormalizationForm.FormC)).Concat(tree.Keys.Select(name=>name.Normalize(NormalizationForm.FormC))),StringComparer.OrdinalIgnoreCase);
        // Existing names must be distinct, and both existing counts plus the new files must stay
        // within 100.
        if(existing.Select(row=>row.Name).Distinct(StringComparer.Ordinal).Count()!=existing.Count||existing.Count+options.Files.Count>100||tree.Count+options.Files.Count>100)throw new NotSupportedException(UiText.T("原附件名称冲突或合计超过100项。"));
        // The byte total starts from the existing attachments, so the 128 MiB budget covers old
        // and new data together.
        var snapshots=existing.ToList();List<FileStream> streams=[];List<ConversionInputFingerprint> outputFingerprints=[];long total=existing.Sum(row=>row.Bytes);
        try
        {
            // Every file is opened and its hash checked before any object is added to the
            // document.
            foreach(var file in options.Files)
            {
                token.ThrowIfCancellationRequested();DemandNoReparse(file.Path);if(string.Equals(Path.GetFullPath(file.Path),Path.GetFullPath(original),StringComparison.OrdinalIgnoreCase)||string.Equals(Path.GetFullPath(file.Path),Path.GetFullPath(output),StringComparison.OrdinalIgnoreCase))throw new ArgumentException(UiText.T("不能把源PDF或目标输出作为新增附件。"));if(!used.Add(file.Name.Normalize(NormalizationForm.FormC)))throw new ArgumentException(UiText.T("新增附件名与原附件或其他选择冲突。"));
                // Streams stay open with FileShare.Read until the finally block, so the hashed
                // content cannot be rewritten before it is read.
                var input=new FileStream(file.Path,FileMode.Open,FileAccess.Read,FileShare.Read);streams.Add(input);total+=input.Length;if(input.Length>32L<<20||total>128L<<20)throw new NotSupportedException(UiText.T("附件每个32MiB、原附件及新增合计128MiB安全预算已超限。"));var currentFp=ConversionInputFingerprint.Capture(file.Path);outputFingerprints.Add(currentFp);
                if(!string.Equals(currentFp.Sha256,file.Sha256,StringComparison.OrdinalIgnoreCase))throw new IOException(UiText.T("已选择的附件内容变化，请重新选择确认。"));
            }
            for(int index=0;index<options.Files.Count;index++)
            {
                // The checked cast cannot overflow under the 32 MiB cap. A read of 0 before the
                // buffer is full means the file became shorter, and the import stops.
                token.ThrowIfCancellationRequested();var file=options.Files[index];var input=streams[index];byte[] data=new byte[checked((int)input.Length)];int offset=0;while(offset<data.Length){token.ThrowIfCancellationRequested();int read=input.Read(data,offset,data.Length-offset);if(read==0)throw new EndOfStreamException();offset+=read;}
                PdfDictionary embedded=new(document);embedded.Elements.SetName("/Type","/EmbeddedFile");embedded.CreateStream(data);document.Internals.AddObject(embedded);PdfDictionary parameters=new(document);parameters.Elements.SetInteger("/Size",data.Length);embedded.Elements["/Params"]=parameters;
                // /F and /UF both carry the Unicode name, and the /EF entries for both point to
                // the same embedded stream.
                PdfDictionary filespec=new(document);filespec.Elements.SetName("/Type","/Filespec");filespec.Elements["/F"]=new PdfString(file.Name,PdfStringEncoding.Unicode);filespec.Elements["/UF"]=new PdfString(file.Name,PdfStringEncoding.Unicode);PdfDictionary ef=new(document);ef.Elements["/F"]=ef.Elements["/UF"]=embedded.Reference;filespec.Elements["/EF"]=ef;document.Internals.AddObject(filespec);
                // The expected row uses the hash that was checked against the confirmed selection.
                tree.Add(file.Name,filespec.Reference);snapshots.Add(new(file.Name,data.Length,outputFingerprints[index].Sha256));log($"Prepared attachment {index+1}/{options.Files.Count}; {data.Length} bytes.");
            }
            // The existing /Names dictionary is reused or created. /EmbeddedFiles is replaced by a
            // single root holding every old and new entry, so any earlier /Kids layout is
            // flattened.
            PdfDictionary names=((PdfDictionary)document.Internals.Catalog).Elements.GetDictionary("/Names")??new PdfDictionary(document);((PdfDictionary)document.Internals.Catalog).Elements["/Names"]=names;PdfDictionary root=new(document);PdfArray array=new(document);
            // Keys are written in ordinal order, because a name tree is searched by sorted keys.
            foreach(var pair in tree.OrderBy(pair=>pair.Key,StringComparer.Ordinal)){array.Elements.Add(new PdfString(pair.Key,PdfStringEncoding.Unicode));array.Elements.Add(pair.Value);}root.Elements["/Names"]=array;names.Elements["/EmbeddedFiles"]=root;
            token.ThrowIfCancellationRequested();document.Save(output);token.ThrowIfCancellationRequested();
            // The output is reopened read-only. Attachments are compared sorted by name and page
            // rows in order, then the source and attachment fingerprints must still match the
            // files on disk. These checks run after Save, so a failure leaves the written output
            // on disk.
            using var verified=PdfReader.Open(output,PdfDocumentOpenMode.Import);var after=PdfAttachmentProcessor.Snapshot(verified,token);if(!snapshots.OrderBy(row=>row.Name,StringComparer.Ordinal).SequenceEqual(after.OrderBy(row=>row.Name,StringComparer.Ordinal))||!pages.AsSpan().SequenceEqual(PageSnapshot(verified,token)))throw new InvalidDataException(UiText.T("新PDF附件字节、名称或页面内容不一致。"));if(!startFp.MatchesCurrent()||outputFingerprints.Any(fingerprint=>!fingerprint.MatchesCurrent()))throw new IOException(UiText.T("源PDF或已选择附件在导入期间变化。"));log($"Verified attachment PDF: {options.Files.Count} new, {existing.Count} original; source pages and all bounded decoded attachment bytes retained.");
        }
        finally{foreach(var input in streams)input.Dispose();}
    }
}
