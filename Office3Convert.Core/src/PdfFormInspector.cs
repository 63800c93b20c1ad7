/*
 * Reads a PDF's AcroForm field tree and reports either the form fields, with decoded values, or
 * only the signature fields, each with its page locations, while enforcing limits on size, count,
 * depth, time and output length. Inspect opens and hashes the file, then the recursive Walk turns
 * the /Fields tree into leaf Field records and maps each widget dictionary to its field. A page
 * scan over the requested range attaches widget locations, and a final pass classifies each field
 * into a report entry. Every return goes through Done, which snapshots the shared lists, and
 * limits or cancellation throw LimitReached to end with a partial result. The two Save methods
 * write a result as JSON only while the source file's hash still matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Runtime.CompilerServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;

namespace Office3Convert.Core;

public static class PdfFormInspector
{
    /// <summary>
    /// MaxFields caps the leaf fields Walk creates, MaxNodes counts field dictionaries and
    /// registered widgets together, MaxDepth caps recursion depth, and MaxCharacters caps the total
    /// of names and values, lowered further by options.MaxTextCharacters.
    /// </summary>
    public const int MaxFields = 2000;
    public const int MaxNodes = 8000;
    public const int MaxDepth = 32;
    public const int MaxCharacters = 200_000;

    /// <summary>
    /// Builds the returned result from initial with record copies. Progress receives a snapshot
    /// after each inspected page.
    /// </summary>
    internal static PdfInspectionResult Inspect(
        PdfInspectionResult initial,
        string password,
        PdfInspectionOptions options,
        CancellationToken token,
        IProgress<PdfInspectionResult>? progress)
    {
        var clock = Stopwatch.StartNew();
        var result = initial;
        // Stays empty if inspection stops before hashing, and the Save methods refuse a result
        // whose hash is empty.
        var hash = "";
        var hasXfa = false;
        var completed = new List<PdfFormFieldInfo>();
        var signatures = new List<PdfSignatureFieldInfo>();
        var warnings = new HashSet<string>(StringComparer.Ordinal);
        // A field dictionary met a second time is skipped with a warning, so a cycle through /Kids
        // cannot recurse without end.
        var seen = new HashSet<PdfDictionary>();
        // Maps each registered widget to the leaf field that owns it; the page scan uses this to
        // attach locations to fields.
        var widgets = new Dictionary<PdfDictionary, Field>();
        var fields = new List<Field>();
        var nodeCount = 0;
        var characters = 0;
        var signaturesOnly = options.Mode == PdfInspectionMode.Signatures;
        var pages = new List<PdfPageInspection>();
        // Running estimate of report size: it starts at 2048, and each entry adds its serialized
        // UTF-8 length plus 2. Entries can therefore add up to 2_095_104 bytes before the
        // 2_097_152 cap stops inspection.
        var rawBytes = 2048;
        try
        {
            Check(token, clock, options);
            using var file = new FileStream(
                initial.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The size check runs before hashing and parsing, so an oversized file is never read
            // in full.
            if (file.Length > options.MaxFileBytes) return Done("FileSizeLimit");
            // The hash is stored in the listing so exports can detect whether the file changed
            // after inspection.
            hash = ConversionInputFingerprint.Capture(initial.Path).Sha256;
            using var document = PdfReader.Open(
                file, password ?? "", PdfDocumentOpenMode.Import);
            // Readable and PageCount are set before the limit checks, so partial results returned
            // below still carry them.
            result = result with { Readable = true, PageCount = document.PageCount };
            if (document.PageCount > 10_000) return Done("DocumentPageLimit");
            if (options.FirstPage > document.PageCount) return Done("RequestedRangeOutsideDocument");
            var acroForm = Resolve(document.Internals.Catalog.Elements["/AcroForm"]);
            if (acroForm is PdfDictionary form)
            {
                hasXfa = form.Elements.ContainsKey("/XFA");
                if (hasXfa) warnings.Add("XfaNotInspected");
                // Without a usable /Fields array no fields are created, but the page scan still
                // runs and reports every widget as an orphan.
                if (Resolve(form.Elements["/Fields"]) is not PdfArray roots)
                    warnings.Add("MissingOrInvalidFieldsArray");
                else
                {
                    // The root count is checked up front; Walk also counts each node against the
                    // same MaxNodes limit.
                    if (roots.Elements.Count > MaxNodes) return Done("FormTreeLimit");
                    foreach (var item in roots.Elements.Items)
                        Walk(item, new Inherited("", "", 0, null), 0);
                }
            }
            else if (acroForm is not null && acroForm is not PdfNull)
                warnings.Add("InvalidAcroForm");
            // The sum is computed as long so that a large MaxPages cannot overflow. For example,
            // FirstPage 3, MaxPages 5 and 6 pages give min(6, 7) = 6.
            var endPage = (int)Math.Min(
                document.PageCount,
                (long)options.FirstPage + options.MaxPages - 1);
            // This counts every annotation entry on the scanned pages, not only widgets. The
            // 20_000 cap is checked before a page's entries are added.
            var widgetOccurrences = 0;
            var locatedWidgets = new HashSet<PdfDictionary>();
            for (var p = options.FirstPage; p <= endPage; p++)
            {
                Check(token, clock, options);
                // A test hook runs between two checks, so a cancellation or delay it causes is
                // noticed before the page is read.
                PdfInspector.BeforePageForTests?.Invoke(p);
                Check(token, clock, options);
                var page = document.Pages[p - 1];
                var geometry = PdfManualTableGeometry.FromPage(page, document.PageCount);
                var annotations = Resolve(page.Elements["/Annots"]) as PdfArray;
                if (page.Elements.ContainsKey("/Annots") && annotations is null) warnings.Add("InvalidPageAnnotations");
                if (annotations is not null)
                {
                    if (widgetOccurrences + annotations.Elements.Count > 20_000)
                        return Done("FormAnnotationLimit");
                    widgetOccurrences += annotations.Elements.Count;
                    foreach (var item in annotations.Elements.Items)
                    {
                        Check(token, clock, options);
                        // Entries that are not dictionaries, or whose /Subtype is not /Widget, are
                        // skipped without a warning.
                        if (Resolve(item) is not PdfDictionary widget || Name(Resolve(widget.Elements["/Subtype"])) != "/Widget") continue;
                        // locatedWidgets lets each widget add at most one location, even when
                        // several pages reference it.
                        if (!widgets.TryGetValue(widget, out var field)) warnings.Add("OrphanWidgetNotInFieldTree");
                        else if (!locatedWidgets.Add(widget)) warnings.Add("RepeatedWidgetPageReference");
                        else
                        {
                            var bounds = Bounds(widget, geometry);
                            var flags = widget.Elements.GetInteger("/F");
                            // Any of the bits in 0x23 marks the location as hidden. The location
                            // is still recorded, and a null bounds takes precedence over hidden in
                            // its status.
                            var hidden = (flags & 0x23) != 0;
                            field.Locations.Add(new(p, bounds, geometry.Width, geometry.Height,
                                hidden, bounds is null ? "OutsideCropOrInvalidRectangle"
                                    : hidden ? "HiddenOrNoView" : "Visible"));
                        }
                    }
                }
                // The three trailing counts are always zero in this inspector.
                pages.Add(new(p, geometry.Width, geometry.Height,
                    geometry.Rotation.ToString(), 0, 0, 0));
                // The snapshot has StopReason "InProgress", so Partial is true until the final
                // Done.
                progress?.Report(Done("InProgress"));
            }
            // When the inspected pages do not cover the whole document, missing locations are
            // expected. The WidgetNotOnPage warning is then skipped, and the final status becomes
            // PageRangeLimit.
            var isRange = options.FirstPage != 1 || endPage != document.PageCount;
            foreach (var field in fields)
            {
                Check(token, clock, options);
                var data = field.Data;
                if (!isRange && field.Locations.Count < field.Widgets.Count)
                    warnings.Add("WidgetNotOnPage");
                // Kind comes from the inherited /FT and /Ff. The 0x10000 bit is tested before
                // 0x8000, so a /Btn with both bits set is reported as PushButton. A /Ch without
                // 0x20000 is a ListBox.
                var kind = data.FieldType switch
                {
                    "/Tx" => "Text",
                    "/Btn" when (data.Flags & 0x10000) != 0 => "PushButton",
                    "/Btn" when (data.Flags & 0x8000) != 0 => "RadioButton",
                    "/Btn" => "CheckBox",
                    "/Ch" when (data.Flags & 0x20000) != 0 => "ComboBox",
                    "/Ch" => "ListBox",
                    "/Sig" => "Signature",
                    _ => "Unknown"
                };
                // Signature and Unknown are the kinds outside this set.
                var suppported = kind is "Text" or "CheckBox" or "RadioButton" or "ComboBox" or "ListBox" or "PushButton";
                // In signature mode only Signature fields produce entries, Unknown fields add a
                // warning, and every other kind is skipped.
                if (signaturesOnly)
                {
                    if (kind == "Signature")
                    {
                        bool? present; string note;
                        // Value may come from an ancestor's /V, since Walk passes values down to
                        // fields that lack one.
                        if (data.Value is null || data.Value is PdfNull)
                        {
                            present = false; note = "Unset";
                        }
                        else if (data.Value is PdfDictionary signatureDictionary)
                        {
                            var type = Resolve(signatureDictionary.Elements["/Type"]);
                            if (type is null || type is PdfNull)
                            {
                                present = true; note = "DictionaryWithoutTypeNotVerified";
                            }
                            else if (type is PdfName typeName
                                && typeName.Value is "/Sig" or "/DocTimeStamp")
                            {
                                present = true; note = "SignatureDictionaryPresentNotVerified";
                            }
                            else
                            {
                                // Null present means the value is neither clearly unset nor
                                // recognisably a signature dictionary.
                                present = null; note = "UnknownSignatureDictionaryType";
                            }
                        }
                        else
                        {
                            present = null; note = "UnknownValueStructure";
                        }
                        // This reason is used only when the field has no located widget.
                        var suppressed = field.Widgets.Count == 0 ? "NoWidget"
                            : isRange ? "OutsideInspectedRangeOrUnmapped" : "WidgetNotOnPage";
                        // Sequence numbers are 1-based and count only emitted entries.
                        var sequence = signatures.Count + 1;
                        var reportedSignature = new PdfSignatureFieldInfo(
                            sequence, data.Name, present, note,
                            (data.Flags & 0x1) != 0, field.Locations.ToArray(),
                            field.Locations.Count == 0 ? suppressed
                                : field.Locations.Count < field.Widgets.Count
                                    ? "SomeWidgetsUnmapped" : "Located",
                            "NotVerified");
                        // An entry is counted before being added, so the entry that crosses the
                        // cap is left out of the report.
                        rawBytes += Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(reportedSignature)) + 2;
                        if (rawBytes > 2_097_152) return Done("FormReportSizeLimit");
                        signatures.Add(reportedSignature);
                    }
                    else if (kind == "Unknown")
                    {
                        warnings.Add("UnknownFieldTypeNotInterpreted");
                    }
                    continue;
                }
                // Strips the leading slash, so "/Tx" becomes "Tx"; any other type becomes
                // "Unknown".
                var base_ = data.FieldType is "/Tx" or "/Btn" or "/Ch" or "/Sig"
                    ? data.FieldType.Substring(1)
                    : "Unknown";
                IReadOnlyList<string>? values = null; string status;
                // The order matters: an unsupported kind, a push button or a text field with bit
                // 0x2000 never reaches value decoding. Those values therefore neither appear nor
                // count against the character budget.
                if (!suppported)
                {
                    status = kind == "Signature" ? "SignatureNotVerified" : "UnsupportedFieldType";
                }
                else if (kind == "PushButton")
                {
                    status = "NoValueForPushButton";
                }
                else if (kind == "Text" && (data.Flags & 0x2000) != 0)
                {
                    status = "PasswordValueOmitted";
                }
                else if (data.Value is null || data.Value is PdfNull)
                {
                    // An unset value reports an empty list, whereas statuses without decoding
                    // report null.
                    values = []; status = "Unset";
                }
                else if (Values(data.Value, kind) is { } decoded)
                {
                    // Each decoded value goes through Add, which can end the whole inspection with
                    // FormTextLimit.
                    foreach (var value in decoded) Add(value);
                    values = decoded; status = "Present";
                }
                else status = "UnsupportedValueType";
                var suppressedReason = field.Widgets.Count == 0 ? "NoWidget"
                    : isRange ? "OutsideInspectedRangeOrUnmapped" : "WidgetNotOnPage";
                var completedSequence = completed.Count + 1;
                var reported = new PdfFormFieldInfo(completedSequence, data.Name, kind,
                    base_, suppported, values, status, (data.Flags & 1) != 0,
                    field.Locations.ToArray(),
                    field.Locations.Count == 0 ? suppressedReason
                        : field.Locations.Count < field.Widgets.Count
                            ? "SomeWidgetsUnmapped" : "Located");
                rawBytes += Encoding.UTF8.GetByteCount(
                    JsonSerializer.Serialize(reported)) + 2;
                if (rawBytes > 2_097_152) return Done("FormReportSizeLimit");
                completed.Add(reported);
            }
            // A null reason means the inspection is complete: the full range was covered and no
            // warning was raised, so Partial is false.
            return Done(isRange ? "PageRangeLimit" : warnings.Count > 0 ? "UnsupportedFormStructure" : null);

            // Null counts as zero characters. For example, with the default cap of 200_000 and
            // 199_990 already used, a 20-character value gives 200_010 and throws. A single value
            // longer than 32_767 throws regardless of the total.
            void Add(string? value)
            {
                if ((value?.Length ?? 0) > 32_767 || characters + (value?.Length ?? 0)
                    > Math.Min(MaxCharacters, options.MaxTextCharacters))
                    throw new LimitReached("FormTextLimit");
                characters += value?.Length ?? 0;
            }
            // A node with any non-widget child is an interior node that only passes inherited data
            // down; otherwise it becomes a leaf Field. expectedParent is null only for roots of
            // /Fields.
            void Walk(PdfItem item, Inherited parent, int depth, PdfDictionary? expectedParent = null)
            {
                Check(token, clock, options);
                // nodeCount is shared with widget registration below, so fields and widgets draw
                // on one budget.
                if (++nodeCount > MaxNodes || depth > MaxDepth) throw new LimitReached("FormTreeLimit");
                if (Resolve(item) is not PdfDictionary node) { warnings.Add("InvalidFieldDictionary"); return; }
                if (!seen.Add(node)) { warnings.Add("RepeatedOrCyclicField"); return; }
                if (expectedParent is not null && Resolve(node.Elements["/Parent"]) != expectedParent)
                    warnings.Add("FieldParentMismatch");
                if (expectedParent is null && node.Elements.ContainsKey("/Parent"))
                    warnings.Add("UnexpectedRootParent");
                var rawName = Resolve(node.Elements["/T"]);
                var name = Text(rawName);
                if (node.Elements.ContainsKey("/T") && name is null) warnings.Add("InvalidFieldName");
                Add(name);
                // For example, parent "a" and name "b" give "a.b". A node with an empty or missing
                // name keeps the parent's full name.
                var fullName = string.IsNullOrEmpty(name) ? parent.Name
                    : string.IsNullOrEmpty(parent.Name) ? name : parent.Name + "." + name;
                if (fullName.Length > 4096) throw new LimitReached("FormNameLimit");
                var rawType = Resolve(node.Elements["/FT"]);
                // /FT is inherited when absent. When present but not a name, Name yields "" and
                // the kind later becomes Unknown.
                var type = node.Elements.ContainsKey("/FT") ? Name(rawType) : parent.FieldType;
                if (node.Elements.ContainsKey("/FT") && rawType is not PdfName) warnings.Add("InvalidFieldType");
                if (node.Elements.ContainsKey("/Ff") && Resolve(node.Elements["/Ff"]) is not PdfInteger)
                    warnings.Add("InvalidFieldFlags");
                var flags = node.Elements.ContainsKey("/Ff")
                    ? node.Elements.GetInteger("/Ff") : parent.Flags;
                // The value is resolved once here and reused by every descendant that lacks its
                // own /V.
                var value = node.Elements.ContainsKey("/V") ? Resolve(node.Elements["/V"]) : parent.Value;
                var inherited = new Inherited(fullName, type, flags, value);
                var kids = Resolve(node.Elements["/Kids"]) as PdfArray;
                if (node.Elements.ContainsKey("/Kids") && kids is null)
                    warnings.Add("InvalidFieldChildren");
                var fieldChildren = new List<PdfItem>();
                var widgetChildren = new List<PdfDictionary>();
                if (kids is not null)
                {
                    if (kids.Elements.Count > MaxNodes) throw new LimitReached("FormTreeLimit");
                    foreach (var kid in kids.Elements.Items)
                    {
                        Check(token, clock, options);
                        // A kid counts as a widget only if it is a widget dictionary without /T,
                        // /FT or /Kids. A widget carrying a /T is walked as a field.
                        if (Resolve(kid) is PdfDictionary child
                            && Name(Resolve(child.Elements["/Subtype"])) == "/Widget"
                            && !child.Elements.ContainsKey("/T")
                            && !child.Elements.ContainsKey("/FT")
                            && !child.Elements.ContainsKey("/Kids"))
                            widgetChildren.Add(child);
                        else fieldChildren.Add(kid);
                    }
                }
                // Widget children of an interior node are not registered here, so the page scan
                // reports them as orphans.
                if (fieldChildren.Count > 0)
                {
                    if (widgetChildren.Count > 0 || Name(Resolve(node.Elements["/Subtype"])) == "/Widget")
                        warnings.Add("MixedFieldAndWidgetChildren");
                    foreach (var child in fieldChildren)
                        Walk(child, inherited, depth + 1, node);
                    return;
                }
                // Only leaves count toward MaxFields; interior nodes do not.
                if (fields.Count >= MaxFields) throw new LimitReached("FormCountLimit");
                if (string.IsNullOrEmpty(fullName)) warnings.Add("MissingFieldName");
                var field = new Field(node, inherited);
                fields.Add(field);
                // A leaf that is itself a widget is its own first widget.
                if (Name(Resolve(node.Elements["/Subtype"])) == "/Widget") field.Widgets.Add(node);
                field.Widgets.AddRange(widgetChildren);
                foreach (var widget in field.Widgets)
                {
                    if (++nodeCount > MaxNodes) throw new LimitReached("FormTreeLimit");
                    // The node's own dictionary is exempt, since it cannot be its own /Parent.
                    if (widget != node && Resolve(widget.Elements["/Parent"]) != node)
                        warnings.Add("WidgetParentMismatch");
                    // When a widget is shared, the first field to claim it keeps it and receives
                    // its locations.
                    if (widgets.ContainsKey(widget)) warnings.Add("WidgetSharedByFields");
                    else widgets.Add(widget, field);
                }
            }
        }
        catch (LimitReached limit) { return Done(limit.Reason); }
        catch (Exception ex)
        {
            // Password detection relies on the reader's message text. A canceled token takes
            // precedence, so any exception after cancellation reports Canceled.
            var encrypted = ex is PdfReaderException && ex.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0;
            return Done(token.IsCancellationRequested ? "Canceled" : encrypted ? "PasswordRequired" : "FormParseError") with
            {
                EncryptedOrPasswordRequired = encrypted,
                ErrorMessage = "PDF form inspection could not be completed; see the partial-result status."
            };
        }
        // Builds a result from the current state. Partial is true whenever a reason is given.
        // Warnings are sorted ordinally so output is stable. Only the listing for the current mode
        // is filled; the other is null.
        PdfInspectionResult Done(string? reason)
        {
            return result with
            {
                Partial = reason is not null,
                StopReason = reason,
                Pages = pages.ToArray(),
                InspectedPageCount = pages.Count,
                ElapsedMilliseconds = clock.ElapsedMilliseconds,
                Forms = signaturesOnly ? null : new PdfFormListing(
                    1, hash, hasXfa, completed.ToArray(),
                    warnings.OrderBy(value => value, StringComparer.Ordinal).ToArray()),
                Signatures = signaturesOnly ? new PdfSignatureListing(
                    1, hash, hasXfa,
                    signatures.ToArray(), warnings.OrderBy(value => value, StringComparer.Ordinal).ToArray(), "NotVerified") : null
            };
        }
    }
    /// <summary>
    /// Follows only one level of indirection.
    /// </summary>
    static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;
    static string? Text(PdfItem? item) => item is PdfString s ? s.Value : item is PdfStringObject o ? o.Value : null;
    /// <summary>
    /// Returns "" for non-names, so a comparison with "/Widget" simply fails instead of throwing.
    /// </summary>
    static string Name(PdfItem? item) => item is PdfName name ? name.Value : "";
    /// <summary>
    /// Returns null when the value shape does not fit the kind, and the caller reports that as
    /// UnsupportedValueType.
    /// </summary>
    static IReadOnlyList<string>? Values(PdfItem item, string type)
    {
        // Check boxes and radio buttons accept only a name, with slashes stripped, so "/Yes"
        // becomes "Yes".
        if (type is "CheckBox" or "RadioButton") return item is PdfName name ? [name.Value.TrimStart('/')] : null;
        if (Text(item) is { } text) return [text];
        // A choice array of more than 1000 items, or one holding any non-string item, is rejected
        // as a whole.
        if (type is "ComboBox" or "ListBox" && item is PdfArray array && array.Elements.Count <= 1000)
        {
            var values = new List<string>();
            foreach (var child in array.Elements.Items)
                if (Text(Resolve(child)) is { } value) values.Add(value); else return null;
            return values;
        }
        return null;
    }
    /// <summary>
    /// Maps all four corners of /Rect through the page geometry, takes their bounding box, and
    /// clips it to 0..Width and 0..Height. It returns null for a malformed or non-finite rectangle,
    /// a zero width or height, an empty clipped box, or any exception.
    /// </summary>
    static PdfAnnotationBounds? Bounds(PdfDictionary widget, PdfManualTableGeometry geometry)
    {
        try
        {
            if (Resolve(widget.Elements["/Rect"]) is not PdfArray rect || rect.Elements.Count != 4) return null;
            var left = rect.Elements.GetReal(0); var bottom = rect.Elements.GetReal(1);
            var right = rect.Elements.GetReal(2); var top = rect.Elements.GetReal(3);
            if (new[] { left, bottom, right, top }.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || left == right || bottom == top) return null;
            var p0 = geometry.FromRaw(left, bottom); var p1 = geometry.FromRaw(left, top);
            var p2 = geometry.FromRaw(right, bottom); var p3 = geometry.FromRaw(right, top);
            var minX = Math.Max(0, new[] { p0.Item1, p1.Item1, p2.Item1, p3.Item1 }.Min());
            var maxX = Math.Min(geometry.Width, new[] { p0.Item1, p1.Item1, p2.Item1, p3.Item1 }.Max());
            var minY = Math.Max(0, new[] { p0.Item2, p1.Item2, p2.Item2, p3.Item2 }.Min());
            var maxY = Math.Min(geometry.Height, new[] { p0.Item2, p1.Item2, p2.Item2, p3.Item2 }.Max());
            // For example, a rectangle lying wholly outside the page clips to minX >= maxX and
            // yields null.
            return minX < maxX && minY < maxY ? new PdfAnnotationBounds(minX, minY, maxX, maxY) : null;
        }
        catch { return null; }
    }
    public static void SaveReport(string path, PdfInspectionResult result)
    {
        // Only a forms-mode result with a listing can be saved here.
        if (result.Mode != PdfInspectionMode.Forms || result.Forms is null)
            throw new ArgumentException("Select a form inspection result.");
        // The comparison is case-insensitive against result.Path as stored.
        if (Path.GetFullPath(path).Equals(result.Path, StringComparison.OrdinalIgnoreCase)) throw new IOException("A form report cannot overwrite its source PDF.");
        if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Form reports use .json.");
        // With the source open under FileShare.Read, other attempts to open it for writing fail
        // until the report has been written.
        using var source = new FileStream(result.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (string.IsNullOrEmpty(result.Forms.SourceSha256) || ConversionInputFingerprint.Capture(result.Path).Sha256 != result.Forms.SourceSha256)
            throw new IOException("The source PDF changed; inspect it again before exporting its form report.");
        var value = JsonSerializer.Serialize(result, DesktopTaskImport.JsonOptions);
        // The cap applies to the full serialized result, which is larger than the entries counted
        // during inspection.
        if (Encoding.UTF8.GetByteCount(value) > 4 * 1024 * 1024) throw new InvalidDataException("Form report exceeds 4MiB.");
        AtomicFile.WriteAllText(path, value);
    }
    /// <summary>
    /// Mirrors SaveReport for signature-mode results, checking the hash stored in the signature
    /// listing.
    /// </summary>
    public static void SaveSignatureReport(string path, PdfInspectionResult result)
    {
        if (result.Mode != PdfInspectionMode.Signatures || result.Signatures is null)
            throw new ArgumentException("Select a signature field inspection result.");
        if (Path.GetFullPath(path).Equals(result.Path, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Signature field report cannot overwrite its source PDF.");
        if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Signature field reports use .json.");
        using var source = new FileStream(result.Path, FileMode.Open,
            FileAccess.Read, FileShare.Read);
        if (string.IsNullOrEmpty(result.Signatures.SourceSha256)
            || ConversionInputFingerprint.Capture(result.Path).Sha256
                != result.Signatures.SourceSha256)
            throw new IOException("Signature field source changed; inspect it again before export.");
        var value = JsonSerializer.Serialize(result, DesktopTaskImport.JsonOptions);
        if (Encoding.UTF8.GetByteCount(value) > 4 * 1024 * 1024)
            throw new InvalidDataException("Signature field report exceeds 4MiB.");
        AtomicFile.WriteAllText(path, value);
    }
    /// <summary>
    /// Cancellation is tested before time. Both throw LimitReached, which Inspect turns into a
    /// partial result.
    /// </summary>
    static void Check(CancellationToken token, Stopwatch clock, PdfInspectionOptions options)
    {
        if (token.IsCancellationRequested) throw new LimitReached("Canceled");
        if (clock.ElapsedMilliseconds >= options.TimeoutMilliseconds) throw new LimitReached("TimeLimit");
    }
    /// <summary>
    /// Carries the stop reason from deep inside Walk or Add up to Inspect's catch.
    /// </summary>
    sealed class LimitReached(string reason) : Exception { public string Reason { get; } = reason; }
    /// <summary>
    /// Values a parent passes to its children: the dotted full name, the field type, flags and
    /// value.
    /// </summary>
    sealed record Inherited(string Name, string FieldType, int Flags, PdfItem? Value);
    /// <summary>
    /// Widgets is filled by Walk and Locations by the page scan, so a field with fewer locations
    /// than widgets has widgets outside the scanned pages or not found on any page.
    /// </summary>
    sealed class Field(PdfDictionary dictionary, Inherited inherited)
    {
        public PdfDictionary Dictionary { get; } = dictionary;
        public Inherited Data { get; } = inherited;
        public List<PdfDictionary> Widgets { get; } = new();
        public List<PdfFormLocation> Locations { get; } = new();
    }
}
