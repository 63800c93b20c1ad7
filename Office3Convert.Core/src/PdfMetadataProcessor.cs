/*
 * Edits the four document information fields of a PDF and mirrors them into its XMP packet when
 * the catalog has one. Write validates the options, optionally checks the source hash, opens the
 * file for modification, refuses files with /AcroForm or /Perms, applies Set to each info key and
 * UpdateXmp to the metadata stream, then saves. It then reopens the saved file and compares the
 * four fields with the values it computed in advance. In both places a null option keeps the
 * current value and an empty one removes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;

/// <summary>
/// Edits title, author, subject and keywords. A null field keeps the current value and an empty one
/// clears it; the document information dictionary and a standard XMP packet are kept in step.
/// </summary>
public static class PdfMetadataProcessor
{
    /// <summary>
    /// Counted in UTF-16 characters (string.Length), so a field of 4096 characters passes and one
    /// of 4097 fails.
    /// </summary>
    private const int MaximumFieldLength = 4096;
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Pdf = "http://ns.adobe.com/pdf/1.3/";
    private static readonly XNamespace Xml = XNamespace.Xml;

    public static void Validate(PdfMetadataOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        var fields = new[] { options.Title, options.Author, options.Subject, options.Keywords };
        if (fields.All(value => value is null)) throw new ArgumentException(UiText.T("请明确输入至少一个元数据字段。"));
        // Tab, carriage return and line feed are allowed, but any other control character refuses
        // the whole request.
        if (fields.Any(value => value is not null && (value.Length > MaximumFieldLength || value.Any(c => char.IsControl(c) && c is not ('\t' or '\r' or '\n')))))
            throw new ArgumentException(UiText.T("元数据字段最多4096字符且不能含控制字符。"));
        // The hash may use either letter case, since the later comparison ignores case; a
        // 63-character or non-hex value is refused here.
        if (options.ExpectedSourceSha256 is { } hash && (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c))))
            throw new ArgumentException(UiText.T("元数据源SHA256须为64位十六进制。"));
    }

    public static void Write(string input, string output, PdfMetadataOptions options, string? password, Action<string> log, CancellationToken token)
    {
        Validate(options);
        token.ThrowIfCancellationRequested();
        // This check runs before the PDF is opened, so a changed source fails without any output
        // being written.
        if (options.ExpectedSourceSha256 is { } source && !ConversionInputFingerprint.Capture(input).Sha256.Equals(source, StringComparison.OrdinalIgnoreCase))
            throw new IOException(UiText.T("元数据源PDF已变化，请重新载入。"));
        // A password of only whitespace is treated as no password.
        using var document = string.IsNullOrWhiteSpace(password)
            ? PdfReader.Open(input, PdfDocumentOpenMode.Modify)
            : PdfReader.Open(input, password!, PdfDocumentOpenMode.Modify);
        var catalog = document.Internals.Catalog.Elements;
        // Saving an edited copy would break signatures and can disturb form appearances.
        if (catalog.ContainsKey("/AcroForm") || catalog.ContainsKey("/Perms"))
            throw new NotSupportedException(UiText.T("含表单或签名的PDF暂不支持元数据编辑。"));
        var info = document.Info.Elements;
        // Built before Set runs, so a null option falls back to the value already in the file. A
        // cleared field expects an empty string, so it passes the read-back only if an absent key
        // reads as empty.
        var expected = new[] { options.Title ?? document.Info.Title, options.Author ?? document.Info.Author, options.Subject ?? document.Info.Subject, options.Keywords ?? document.Info.Keywords };
        Set(info, "/Title", options.Title);
        Set(info, "/Author", options.Author);
        Set(info, "/Subject", options.Subject);
        Set(info, "/Keywords", options.Keywords);
        // When /Metadata is missing or is not a stream, only the information dictionary changes.
        if (catalog.GetObject("/Metadata") is PdfDictionary { Stream: { } } metadata) UpdateXmp(metadata, options);
        // This is the last cancellation point; after it the output file is created and written.
        token.ThrowIfCancellationRequested();
        using (var stream = File.Create(output)) document.Save(stream, false);
        // The saved file is read back so that only the requested values are delivered.
        using var check = PdfReader.Open(output, password ?? string.Empty, PdfDocumentOpenMode.Import);
        // The comparison is ordinal and in a fixed order: title, author, subject, keywords.
        if (!new[] { check.Info.Title, check.Info.Author, check.Info.Subject, check.Info.Keywords }.SequenceEqual(expected))
            throw new InvalidDataException(UiText.T("保存后元数据与输入不一致，未交付输出。"));
        log($"Updated PDF metadata of {Path.GetFileName(input)}.");
    }

    private static void Set(PdfDictionary.DictionaryElements info, string key, string? value)
    {
        // Null leaves the key untouched, while an empty string removes the key rather than storing
        // an empty string.
        if (value is null) return;
        if (value.Length == 0) info.Remove(key);
        else info.SetString(key, value);
    }

    /// <summary>Updates dc:title, dc:creator, dc:description and pdf:Keywords; any XMP that cannot be parsed is refused.</summary>
    private static void UpdateXmp(PdfDictionary metadata, PdfMetadataOptions options)
    {
        XDocument xmp;
        try
        {
            // DTDs are prohibited and no resolver is set, so a packet with a DTD fails with
            // XmlException and is refused below.
            using var reader = XmlReader.Create(new MemoryStream(metadata.Stream.UnfilteredValue),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            // Whitespace is preserved so that the packet's existing layout survives the save.
            xmp = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException exception)
        {
            throw new NotSupportedException(UiText.T("PDF的XMP元数据不是可解析的标准XML，未修改。"), exception);
        }
        var rdf = xmp.Descendants(Rdf + "RDF").FirstOrDefault()
                  ?? throw new NotSupportedException(UiText.T("PDF的XMP元数据缺少rdf:RDF，未修改。"));
        // Returns the first rdf:Description, and adds one with an empty rdf:about if none exists.
        XElement Description()
        {
            var found = rdf.Elements(Rdf + "Description").FirstOrDefault();
            if (found is null) rdf.Add(found = new XElement(Rdf + "Description", new XAttribute(Rdf + "about", "")));
            return found;
        }
        // Removes the property from every Description, both as a child element and as an attribute
        // shorthand, so no stale copy remains. It then adds the new element to the first
        // Description only when the value is non-empty.
        void Replace(XNamespace ns, string name, string? value, Func<string, XElement> create)
        {
            if (value is null) return;
            foreach (var description in rdf.Elements(Rdf + "Description"))
            {
                description.Elements(ns + name).Remove();
                description.Attribute(ns + name)?.Remove();
            }
            if (value.Length > 0) Description().Add(create(value));
        }
        // Language alternative with a single x-default item.
        XElement Alternative(string name, string value) => new(Dc + name, new XElement(Rdf + "Alt",
            new XElement(Rdf + "li", new XAttribute(Xml + "lang", "x-default"), value)));
        Replace(Dc, "title", options.Title, value => Alternative("title", value));
        Replace(Dc, "description", options.Subject, value => Alternative("description", value));
        // The whole author string becomes one item of an ordered rdf:Seq; it is not split.
        Replace(Dc, "creator", options.Author, value => new XElement(Dc + "creator", new XElement(Rdf + "Seq", new XElement(Rdf + "li", value))));
        Replace(Pdf, "Keywords", options.Keywords, value => new XElement(Pdf + "Keywords", value));
        var description = rdf.Elements(Rdf + "Description").FirstOrDefault();
        if (description is not null)
        {
            // Declares the dc and pdf prefixes when they are not in scope, so the new elements are
            // written with those prefixes.
            if (description.GetNamespaceOfPrefix("dc") is null) description.SetAttributeValue(XNamespace.Xmlns + "dc", Dc.NamespaceName);
            if (description.GetNamespaceOfPrefix("pdf") is null) description.SetAttributeValue(XNamespace.Xmlns + "pdf", Pdf.NamespaceName);
        }
        using var buffer = new MemoryStream();
        // Written without a byte order mark and without an XML declaration.
        using (var writer = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true }))
            xmp.Save(writer);
        metadata.Stream.Value = buffer.ToArray();
        // The new bytes are plain, uncompressed XML, so the old filter and decode parameters are
        // removed to keep readers from trying to decode them.
        metadata.Elements.Remove("/Filter");
        metadata.Elements.Remove("/DecodeParms");
    }
}
