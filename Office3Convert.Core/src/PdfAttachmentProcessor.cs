/*
 * Lists, fingerprints and exports files embedded in a PDF, reached through the catalog's
 * embedded-file name tree, its /AF array and page file-attachment annotations. Entries walks all
 * three routes into one numbered list, with a reason attached to any item that cannot be exported.
 * List returns that list with the source SHA256. Export only proceeds when the caller echoes that
 * hash back, decodes the chosen items through DecodeStream, writes attachments.json and then
 * re-checks the folder with ValidateOutput. Snapshot reuses the same walk and decoder to hash
 * attachments without writing files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Office3Convert.Contracts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;

public static class PdfAttachmentProcessor
{
    /// <summary>
    /// Limits shared by listing, decoding and manifest validation; decoded sizes are checked
    /// against both the per-item and the running total cap.
    /// </summary>
    public const int MaxAttachments = 100;
    public const long MaxAttachmentBytes = 32 * 1024 * 1024;
    public const long MaxTotalBytes = 128 * 1024 * 1024;

    /// <summary>
    /// Output extensions allowed for attachments; any other extension marks an entry
    /// UnknownOutputType and fails manifest validation.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".txt", ".doc", ".docx", ".xls", ".xlsx", ".rtf", ".htm", ".html",
          ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };

    internal static bool SupportsExtension(string extension) => Extensions.Contains(extension);

    /// <summary>
    /// SHA256 and byte count of each attachment's decoded stream,
    /// using the same decoder as the export path.
    /// </summary>
    internal static IReadOnlyList<AttachmentSnapshot> Snapshot(PdfDocument document, CancellationToken token)
    {
        var result = new List<AttachmentSnapshot>();
        var total = 0L;
        foreach (var entry in Entries(document, token))
        {
            if (!entry.Info.Exportable) throw new NotSupportedException(UiText.T("原附件含未知类型、损坏结构或不支持的编码，不能验证保留。"));
            using var sha = SHA256.Create();
            using var hashTarget = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write);
            var bytes = DecodeStream(entry.Stream, hashTarget, token, MaxTotalBytes - total);
            // FlushFinalBlock finalises the hash; sha.Hash is only valid after it.
            hashTarget.FlushFinalBlock();
            if (entry.Info.DeclaredBytes is { } declared && declared != bytes)
                throw new InvalidDataException(UiText.T("原附件声明大小与实际字节不符。"));
            total += bytes;
            // The hash becomes lowercase hex without separators, the same 64-character shape
            // ValidateSelection expects.
            result.Add(new AttachmentSnapshot(entry.Info.Name, bytes, BitConverter.ToString(sha.Hash!).Replace("-", "").ToLowerInvariant()));
        }
        return result;
    }

    internal sealed record AttachmentSnapshot(string Name, long Bytes, string Sha256);

    /// <summary>
    /// Options are only legal for a single-input attachment extraction; a request without options
    /// passes untouched.
    /// </summary>
    public static void ValidateOptions(ConversionRequest request)
    {
        var options = request.PdfAttachmentOptions;
        if (options is null) return;
        if (request.Operation != ConversionOperation.ExtractPdfAttachments || request.InputFiles.Count > 1)
            throw new ArgumentException(UiText.T("附件选择只用于单份PDF附件导出。"));
        ValidateSelection(options);
    }

    /// <summary>
    /// Indices must contain 1 to 100 distinct values, each at least 1. The source hash must be
    /// exactly 64 hex characters, so a listing's SHA256 can be echoed back.
    /// </summary>
    private static void ValidateSelection(PdfAttachmentOptions options)
    {
        if (options.Indices is not { Count: >= 1 and <= MaxAttachments } indices
            || indices.Any(i => i < 1) || indices.Distinct().Count() != indices.Count
            || options.SourceSha256 is not { Length: 64 } source || source.Any(c => !Uri.IsHexDigit(c)))
            throw new ArgumentException(UiText.T("须明确选择不重复的附件序号并绑定源PDF的SHA256。"));
    }

    /// <summary>
    /// Guard keeps the file open with FileShare.Read while the fingerprint is taken and the
    /// document is parsed. Writers are therefore shut out between hashing and reading.
    /// </summary>
    public static PdfAttachmentListing List(string path, string? password = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        using var source = Guard(path);
        var sha256 = ConversionInputFingerprint.Capture(path).Sha256;
        using var document = Open(source, password);
        return new PdfAttachmentListing(sha256, Entries(document, token).Select(e => e.Info).ToArray());
    }

    public static void Export(string path, string outputDirectory, PdfAttachmentOptions options,
        string? password, CancellationToken token)
    {
        // Selection is validated again here because Export can be called without ValidateOptions.
        ValidateSelection(options);
        token.ThrowIfCancellationRequested();
        using var source = Guard(path);
        var sourceSha = ConversionInputFingerprint.Capture(path).Sha256;
        // A mismatch means the PDF differs from the one the indices were chosen from, and those
        // indices may now point at other attachments.
        if (!sourceSha.Equals(options.SourceSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiText.T("源PDF已变化，请重新查看并选择附件。"));
        using var document = Open(source, password);
        var all = Entries(document, token);
        // Each requested index must match exactly one entry. The selection keeps the caller's
        // order, and that order is also the order of the manifest items.
        var selected = options.Indices!.Select(index =>
            all.SingleOrDefault(e => e.Info.Index == index) ?? throw new ArgumentException(UiText.T("所选附件序号不存在。")))
            .ToArray();
        if (selected.Length == 0 || selected.Any(e => !e.Info.Exportable))
            throw new NotSupportedException(UiText.T("所选附件包含未知类型、损坏结构或不支持的流编码。"));
        Directory.CreateDirectory(outputDirectory);
        var exports = new List<PdfAttachmentExport>();
        var total = 0L;
        foreach (var entry in selected)
        {
            token.ThrowIfCancellationRequested();
            var output = Path.Combine(outputDirectory, entry.Info.OutputName);
            // For example, with 100 MiB already exported the next item may decode at most min(32
            // MiB, 28 MiB) = 28 MiB. Decode opens its file with CreateNew, so an existing file
            // with that name makes the export fail rather than overwrite it.
            var bytes = Decode(entry.Stream, output, token, MaxTotalBytes - total);
            if (entry.Info.DeclaredBytes is { } declared && declared != bytes)
                throw new InvalidDataException(UiText.T("附件声明大小与解码后的实际大小不符。"));
            // checked turns an overflow of the running total into an exception instead of a
            // wraparound.
            total = checked(total + bytes);
            exports.Add(new PdfAttachmentExport(entry.Info.Index, entry.Info.Name, entry.Info.OutputName, bytes,
                ConversionInputFingerprint.Capture(output).Sha256, entry.Info.Type));
        }
        AtomicFile.WriteAllText(Path.Combine(outputDirectory, "attachments.json"),
            JsonSerializer.Serialize(new PdfAttachmentManifest(1, sourceSha, exports)));
        // The freshly written folder goes through the same checks a later reader would run.
        ValidateOutput(outputDirectory);
    }

    /// <summary>
    /// Trusts nothing in the manifest by itself. It rejects manifests over 1 MiB, versions other
    /// than 1, 0 or more than 100 items, and duplicate indices. It then rehashes every listed file.
    /// </summary>
    public static ConversionOutputValidationResult ValidateOutput(string directory)
    {
        var path = Path.Combine(directory, "attachments.json");
        if (!File.Exists(path) || new FileInfo(path).Length > 1_048_576)
            throw new InvalidDataException(UiText.T("附件清单缺失或超限。"));
        var manifest = JsonSerializer.Deserialize<PdfAttachmentManifest>(File.ReadAllText(path))
            ?? throw new InvalidDataException(UiText.T("附件清单无效。"));
        if (manifest.SchemaVersion != 1 || manifest.Items.Count is < 1 or > MaxAttachments
            || manifest.Items.Select(i => i.Index).Distinct().Count() != manifest.Items.Count)
            throw new InvalidDataException(UiText.T("附件清单项目无效。"));
        var total = 0L;
        foreach (var item in manifest.Items)
        {
            // The output name must equal the name SafeName rebuilds from the item's own index and
            // extension. That rules out paths, traversal and renamed files.
            if (!Extensions.Contains(Path.GetExtension(item.OutputName)) || item.OutputName != SafeName(item.Index, Path.GetExtension(item.OutputName)))
                throw new InvalidDataException(UiText.T("附件输出名不是安全叶文件名。"));
            var file = ConversionInputFingerprint.Capture(Path.Combine(directory, item.OutputName));
            if (file.Length != item.Bytes || file.Sha256 != item.Sha256 || item.Bytes > MaxAttachmentBytes)
                throw new InvalidDataException(UiText.T("附件输出与清单的大小或SHA256不符。"));
            total = checked(total + item.Bytes);
        }
        // The folder must hold exactly the listed files plus attachments.json. For example, 3
        // items require 4 entries, so any extra file or subdirectory fails.
        if (total > MaxTotalBytes || Directory.EnumerateFileSystemEntries(directory).Count() != manifest.Items.Count + 1)
            throw new InvalidDataException(UiText.T("附件目录包含超限或未登记产物。"));
        return new ConversionOutputValidationResult(directory, "PdfAttachments", total, manifest.Items.Count,
            $"Validated {manifest.Items.Count} selected PDF attachment(s) by size and SHA256.");
    }

    /// <summary>
    /// Index 7 with extension ".PDF" gives "attachment_0007.pdf"; the index is padded to four
    /// digits and the extension is lowercased.
    /// </summary>
    private static string SafeName(int index, string extension) =>
        $"attachment_{index:0000}{extension.ToLowerInvariant()}";

    /// <summary>
    /// Sources over 256 MiB are rejected before parsing, and the stream is disposed before the
    /// throw so the handle is not leaked.
    /// </summary>
    private static FileStream Guard(string path)
    {
        var stream = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        if (stream.Length <= 256 * 1024 * 1024) return stream;
        stream.Dispose();
        throw new InvalidDataException(UiText.T("PDF附件读取上限256MiB。"));
    }

    private static PdfDocument Open(Stream source, string? password) =>
        PdfReader.Open(source, password ?? "", PdfDocumentOpenMode.Import);

    /// <summary>
    /// Follows one indirect reference, so later type tests see the referenced object rather than
    /// the reference.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

    private static PdfDictionary? Dictionary(PdfItem? item) => Resolve(item) as PdfDictionary;

    /// <summary>
    /// Numbers entries 1-based in discovery order: first the name tree, then /AF, then annotations
    /// page by page. Indices therefore depend on this traversal order, and Export and the manifest
    /// rely on it staying stable.
    /// </summary>
    private static IReadOnlyList<Entry> Entries(PdfDocument document, CancellationToken token)
    {
        var entries = new List<Entry>();
        var visited = new HashSet<PdfDictionary>();
        var specs = new HashSet<PdfDictionary>();
        var nodes = 0;
        var catalog = (PdfDictionary)document.Internals.Catalog;
        var names = catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles");
        if (names is not null) Visit(names, 0);
        var associated = catalog.Elements.GetArray("/AF");
        if (associated is not null)
        {
            if (associated.Elements.Count > MaxAttachments) throw new InvalidDataException(UiText.T("关联附件数量超限。"));
            foreach (PdfItem? item in associated.Elements)
                Add(Dictionary(item) ?? throw new InvalidDataException(UiText.T("关联附件损坏。")), "");
        }
        if (document.PageCount > 10_000) throw new InvalidDataException(UiText.T("附件注释扫描最多10000页。"));
        foreach (var page in document.Pages)
        {
            token.ThrowIfCancellationRequested();
            var annotations = page.Elements.GetArray("/Annots");
            if (annotations is null) continue;
            if (annotations.Elements.Count > 10_000) throw new InvalidDataException(UiText.T("页面注释数量超限。"));
            foreach (PdfItem? item in annotations.Elements)
            {
                var dictionary = Dictionary(item);
                // Only annotations whose /Subtype is /FileAttachment carry a file specification in
                // /FS; all others are skipped.
                if (dictionary?.Elements.GetName("/Subtype") != "/FileAttachment") continue;
                Add(dictionary.Elements.GetDictionary("/FS") ?? throw new InvalidDataException(UiText.T("附件注释损坏。")), "");
            }
        }
        return entries;

        // Builds one entry per file specification. A specification already in specs is skipped, so
        // one reached through several routes keeps a single index. The name comes from /UF, then
        // /F, then the name-tree key. An empty result has no extension and becomes
        // UnknownOutputType.
        void Add(PdfDictionary specification, string fallback)
        {
            token.ThrowIfCancellationRequested();
            if (!specs.Add(specification)) return;
            if (entries.Count >= MaxAttachments) throw new InvalidDataException(UiText.T("PDF附件最多100项。"));
            var name = specification.Elements.GetString("/UF");
            if (name.Length == 0) name = specification.Elements.GetString("/F");
            if (name.Length == 0) name = fallback;
            if (name.Length > 1024 || name.Any(char.IsControl)) throw new InvalidDataException(UiText.T("附件名称无效或超限。"));
            var ef = specification.Elements.GetDictionary("/EF");
            // The embedded stream is looked up under /EF /UF first, then /EF /F.
            var stream = Dictionary(ef?.Elements["/UF"]) ?? Dictionary(ef?.Elements["/F"]);
            var declaredSize = Resolve(stream?.Elements.GetDictionary("/Params")?.Elements["/Size"]);
            long? size = (declaredSize as PdfInteger)?.Value;
            var extension = Path.GetExtension(name).ToLowerInvariant();
            var subtype = stream?.Elements.GetName("/Subtype").TrimStart('/') ?? "";
            var display = subtype.Length == 0 ? $"extension:{extension}" : subtype;
            // The first failing check sets the reason, and a null reason means exportable. Entries
            // with a missing stream are still stored with a null Stream. Callers must check
            // Exportable before decoding.
            var reason = !Extensions.Contains(extension) ? "UnknownOutputType"
                : stream?.Stream is null ? "MissingEmbeddedStream"
                : declaredSize is not null and not PdfNull and not PdfInteger ? "InvalidDeclaredSize"
                : size is < 0 or > MaxAttachmentBytes ? "DeclaredSizeLimit"
                : SupportedEncoding(stream) ? null : "UnsupportedStreamEncoding";
            entries.Add(new Entry(
                new PdfAttachmentInfo(entries.Count + 1, name, size, display, SafeName(entries.Count + 1, extension),
                    reason is null, reason),
                stream!));
        }

        // Walks the name tree recursively. It fails on depth beyond 16, more than 1000 nodes in
        // total, or a node seen twice, which catches cycles.
        void Visit(PdfDictionary node, int depth)
        {
            token.ThrowIfCancellationRequested();
            if (depth > 16 || ++nodes > 1000 || !visited.Add(node)) throw new InvalidDataException(UiText.T("附件名称树过深、循环或超限。"));
            if (node.Elements.GetArray("/Names") is { } pairs)
            {
                // /Names alternates key and value, so the count must be even. At most 200 elements
                // means at most 100 pairs per node.
                if (pairs.Elements.Count % 2 != 0 || pairs.Elements.Count > 200) throw new InvalidDataException(UiText.T("附件名称树无效或超限。"));
                for (var i = 0; i < pairs.Elements.Count; i += 2)
                {
                    if (Resolve(pairs.Elements[i]) is not PdfString name || Dictionary(pairs.Elements[i + 1]) is not { } spec)
                        throw new InvalidDataException(UiText.T("附件名称树条目无效。"));
                    Add(spec, name.Value);
                }
            }
            if (node.Elements.GetArray("/Kids") is { } kids)
            {
                if (kids.Elements.Count > 1000) throw new InvalidDataException(UiText.T("附件树节点超限。"));
                foreach (PdfItem? item in kids.Elements)
                    Visit(Dictionary(item) ?? throw new InvalidDataException(UiText.T("附件树节点损坏。")), depth + 1);
            }
        }
    }

    /// <summary>
    /// Accepts only unfiltered streams or a single Flate filter, given as a name or a one-element
    /// array, and only with no /DecodeParms. Any predictor or other parameter is rejected.
    /// </summary>
    private static bool SupportedEncoding(PdfDictionary stream)
    {
        if (stream.Elements["/DecodeParms"] is { } parms && Resolve(parms) is not PdfNull) return false;
        var filter = Resolve(stream.Elements["/Filter"]);
        return filter is null or PdfNull ||
               filter is PdfName { Value: "/FlateDecode" or "/Fl" } ||
               (filter is PdfArray { Elements.Count: 1 } array && Resolve(array.Elements[0]) is PdfName { Value: "/FlateDecode" or "/Fl" });
    }

    private static long Decode(PdfDictionary dictionary, string output, CancellationToken token, long remaining)
    {
        using var target = new FileStream(output, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write,
            System.IO.FileShare.None);
        return DecodeStream(dictionary, target, token, remaining);
    }

    /// <summary>
    /// Writes the decoded bytes to target and returns their count. The count is bounded by both
    /// MaxAttachmentBytes and remaining.
    /// </summary>
    internal static long DecodeStream(PdfDictionary dictionary, Stream target,
        CancellationToken token, long remaining)
    {
        if (dictionary.Stream is null || !SupportedEncoding(dictionary)) throw new NotSupportedException(UiText.T("不支持的流编码。"));
        var source = dictionary.Stream.Value;
        if (source.Length > MaxAttachmentBytes) throw new InvalidDataException(UiText.T("附件编码流超限。"));
        var filtered = Resolve(dictionary.Elements["/Filter"]) is not null and not PdfNull;
        // These are the zlib header checks: the compression method must be 8 (deflate), the window
        // field at most 7, and (CMF*256+FLG) divisible by 31. The preset-dictionary bit must be
        // clear. Six bytes are the minimum to hold the 2-byte header and the 4-byte trailer.
        if (filtered && (source.Length < 6 || (source[0] & 0x0F) != 8 || source[0] >> 4 > 7 || ((source[0] << 8) + source[1]) % 31 != 0 || (source[1] & 0x20) != 0))
            throw new InvalidDataException(UiText.T("附件Flate流头损坏或不支持预设词典。"));
        // The 2-byte header and 4-byte Adler-32 trailer are cut off, because DeflateStream reads
        // raw deflate data only.
        using var compressed = filtered ? new MemoryStream(source, 2, source.Length - 6) : new MemoryStream(source);
        using var deflate = filtered ? new System.IO.Compression.DeflateStream(compressed, System.IO.Compression.CompressionMode.Decompress) : null;
        var input = (Stream?)deflate ?? compressed;
        var buffer = new byte[64 * 1024];
        var total = 0L;
        // Adler-32 sums start at low = 1 and high = 0. They are updated per byte modulo 65521 as
        // data is written.
        var low = 1u;
        var high = 0u;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
        {
            token.ThrowIfCancellationRequested();
            total += read;
            // The limit is checked before writing, so target never receives bytes past the cap.
            if (total > Math.Min(MaxAttachmentBytes, remaining))
                throw new InvalidDataException(UiText.T("附件解码大小或总字节超限。"));
            target.Write(buffer, 0, read);
            for (var i = 0; i < read; i++)
            {
                low = (low + buffer[i]) % 65521;
                high = (high + low) % 65521;
            }
        }
        token.ThrowIfCancellationRequested();
        // The trailer stores Adler-32 big-endian as (high << 16) | low. For example, the single
        // byte 0x01 gives low 2, high 2, so the trailer must be 00 02 00 02.
        if (filtered && ((high << 16) | low) != ((uint)source[source.Length - 4] << 24 | (uint)source[source.Length - 3] << 16
                | (uint)source[source.Length - 2] << 8 | source[source.Length - 1]))
            throw new InvalidDataException(UiText.T("附件Flate流校验失败。"));
        return total;
    }

    /// <summary>
    /// Pairs the public info with the raw stream dictionary needed for decoding; Stream is null
    /// when the embedded stream was missing.
    /// </summary>
    private sealed record Entry(PdfAttachmentInfo Info, PdfDictionary Stream);
}
