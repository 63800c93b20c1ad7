/*
 * Flattens a PDF's interactive form by drawing each widget's normal appearance into its page as a
 * Form XObject, then removing those widgets and the /AcroForm entry. Several checks run before any
 * change is made. The options must carry a 64-hex-digit source hash and an explicit confirmation,
 * and the request must name one whole PDF. A fresh forms inspection must show only located,
 * visible text or checkbox fields. Write binds widgets to fields through PdfFormFiller.Bind,
 * rewrites each page, saves, and then reopens and reinspects the output. Appearance picks the
 * stream to draw for each widget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;

/// <summary>Destructively records visible AcroForm widgets into ordinary PDF content and removes the form.</summary>
public static class PdfFormFlattener
{
    public static void ValidateOptions(PdfFormFlattenOptions options)
    {
        string hash = options.SourceSha256;
        // Rejects a null hash, any length other than 64, or any non-hex character. Case is not
        // checked here because the comparison in Write ignores case.
        if (hash is not { Length: 64 } || hash.Any(static c => !Uri.IsHexDigit(c)))
        {
            throw new ArgumentException(UiText.T("扁平化计划须绑定源PDF的SHA256。"));
        }

        if (!options.Confirmed)
        {
            throw new ArgumentException(UiText.T("请复核表单外观并明确确认移除可编辑表单。"));
        }
    }

    public static void ValidateRequest(ConversionRequest request)
    {
        // Flatten options attached to any other operation are an error rather than being silently
        // ignored.
        if (request.PdfFormFlattenOptions is not null && request.Operation != ConversionOperation.FlattenPdfForms)
        {
            throw new ArgumentException(UiText.T("扁平化参数只用于PdfFlattenForms。"));
        }

        if (request.Operation != ConversionOperation.FlattenPdfForms)
        {
            return;
        }

        // Missing options throw here; present options go through the hash and confirmation checks.
        ValidateOptions(request.PdfFormFlattenOptions ?? throw new ArgumentException(UiText.T("请先载入复核并确认表单扁平化。")));
        // A page range or extra inputs would break the binding between the whole source file and
        // its single reviewed hash.
        if (request.InputFiles.Count > 1 || !string.IsNullOrWhiteSpace(request.PageRange))
        {
            throw new ArgumentException(UiText.T("源绑定扁平化接受一份完整PDF。"));
        }
    }

    public static PdfFormListing ValidatePreview(PdfInspectionResult inspection)
    {
        PdfFormListing? forms = inspection.Forms;
        // The preview fails if it is unreadable or partial, has no fields, uses XFA, or reports
        // warnings. It also fails if any field is not Text/CheckBox, has a value state other than
        // Present/Unset, is not Located, or has any hidden location.
        if (!inspection.Readable || inspection.Partial || forms is null || forms.Fields.Count == 0 || forms.HasXfa || forms.Warnings.Count > 0 ||
            forms.Fields.Any(field => field.Type is not ("Text" or "CheckBox") || field.ValueState is not ("Present" or "Unset") || field.LocationState != "Located" ||
                field.Locations.Any(location => location.Hidden)))
        {
            throw new NotSupportedException(UiText.T("仅支持完整定位且可见的普通文本/复选框；XFA、签名、未知字段和不完整结构不支持扁平化。"));
        }

        return forms;
    }

    public static void Write(ConversionRequest request, string output, Action<string> log, System.Threading.CancellationToken token)
    {
        ValidateRequest(request);
        token.ThrowIfCancellationRequested();
        string input = request.InputFiles.Single();
        using FileStream checkSource = new(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The stream stays open with FileShare.Read and is the one the document is loaded from, so
        // writers are blocked between the hash check and the load. The limit of 268,435,456 bytes
        // is 256 MiB.
        if (checkSource.Length > 268_435_456)
        {
            throw new NotSupportedException(UiText.T("扁平化源PDF安全上限256MiB。"));
        }
        // Captured before loading; MatchesCurrent near the end uses it to prove the source file
        // did not change during the run.
        ConversionInputFingerprint inputFingerprint = ConversionInputFingerprint.Capture(input);
        if (!string.Equals(inputFingerprint.Sha256, request.PdfFormFlattenOptions!.SourceSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(UiText.T("源PDF与已复核扁平化计划不一致。"));
        }
        // The live file is inspected again rather than trusting the earlier preview; its field
        // count is reported in the final log.
        PdfFormListing previewForms = ValidatePreview(PdfInspector.Inspect(input, request.InputPassword, new PdfInspectionOptions
        {
            Mode = PdfInspectionMode.Forms,
            MaxPages = 10_000,
            MaxTextCharacters = 200_000
        }, token));
        token.ThrowIfCancellationRequested();
        using PdfDocument document = PdfReader.Open(checkSource, request.InputPassword ?? "", PdfDocumentOpenMode.Modify);
        int inputPageCount = document.PageCount;
        // A /Perms entry in the catalog or more than 10000 pages stops the run before anything is
        // modified.
        if (inputPageCount > 10000 || ((PdfDictionary)document.Internals.Catalog).Elements.ContainsKey("/Perms"))
        {
            throw new NotSupportedException(UiText.T("页数或签名权限结构不支持扁平化。"));
        }
        Dictionary<string, PdfFormFiller.Binding> fields = PdfFormFiller.Bind(document, token);
        // Keyed by the widget dictionary object, so a widget shared by two fields is caught at Add
        // time.
        Dictionary<PdfDictionary, PdfFormFiller.Binding> widgets = new();
        foreach (PdfFormFiller.Binding binding in fields.Values)
        {
            // Rejects fields with zero or more than 32 widgets, types other than /Tx or /Btn, any
            // flag bit in the 0x0301B000 mask, or a text value that is neither null nor a string.
            if (binding.Widgets.Count is < 1 or > 32 || binding.Type is not ("/Tx" or "/Btn") || (binding.Flags & 0x0301B000) != 0 ||
                (binding.Type == "/Tx" && binding.Value is not null and not PdfNull and not PdfString and not PdfStringObject))
            {
                throw new NotSupportedException(UiText.T("只支持普通单行文本及复选框，不猜测复杂字段外观。"));
            }

            foreach (PdfDictionary widget in binding.Widgets)
            {
                if (widgets.ContainsKey(widget))
                {
                    throw new NotSupportedException(UiText.T("Widget被多个字段重复引用。"));
                }

                widgets.Add(widget, binding);
            }
        }
        // Page geometry is recorded before any edit so the reopened output can be compared page by
        // page.
        PdfManualTableGeometry[] inputGeometry = document.Pages.Cast<PdfPage>().Select(p => PdfManualTableGeometry.FromPage(p, inputPageCount)).ToArray();
        int processed = 0;
        for (int pageIndex = 0; pageIndex < inputPageCount; pageIndex++)
        {
            token.ThrowIfCancellationRequested();
            PdfPage page = document.Pages[pageIndex];
            PdfArray? annots = ((PdfDictionary)page).Elements.GetArray("/Annots");
            if (annots is null)
            {
                continue;
            }
            // Collects the kept entries in their original order: non-dictionary items and
            // annotations not bound as widgets. This array replaces /Annots.
            PdfArray remaining = new(document);
            StringBuilder operations = new();
            foreach (PdfItem item in annots.Elements.Items)
            {
                token.ThrowIfCancellationRequested();
                if (Resolve(item) is not PdfDictionary annotation || !widgets.TryGetValue(annotation, out PdfFormFiller.Binding? binding))
                {
                    remaining.Elements.Add(item);
                    continue;
                }
                PdfDictionary appearance = Appearance(annotation, binding);
                PdfRectangle rect = annotation.Elements.GetRectangle("/Rect");
                PdfRectangle box = appearance.Elements.GetRectangle("/BBox");
                // Both rectangles must be finite with positive size, and Rect may be at most 10000
                // units on a side, since BBox widths are used as divisors below.
                if (new[] { rect.X1, rect.Y1, rect.X2, rect.Y2, box.X1, box.Y1, box.X2, box.Y2 }.Any(value => double.IsNaN(value) || double.IsInfinity(value)) ||
                    rect.Width <= 0 || rect.Height <= 0 || box.Width <= 0 || box.Height <= 0 || rect.Width > 10000 || rect.Height > 10000)
                {
                    throw new NotSupportedException(UiText.T("字段外观边界无效或超过安全范围。"));
                }
                PdfDictionary resources = page.Elements.GetDictionary("/Resources") ??
                    (PdfDictionary)(page.Elements["/Resources"] = new PdfDictionary(document));
                PdfDictionary xobjects = resources.Elements.GetDictionary("/XObject") ??
                    (PdfDictionary)(resources.Elements["/XObject"] = new PdfDictionary(document));
                // The name uses the running count across all pages and grows by "x" until it is
                // unused on this page, e.g. a taken /Office3Flat3 becomes /Office3Flat3x.
                string resource = "/Office3Flat" + processed.ToString(CultureInfo.InvariantCulture);
                while (xobjects.Elements.ContainsKey(resource))
                {
                    resource += "x";
                }
                // An inline appearance dictionary must become an indirect object before /XObject
                // can reference it.
                if (appearance.Reference is null)
                {
                    document.Internals.AddObject(appearance);
                }
                xobjects.Elements[resource] = appearance.Reference!;
                // Maps BBox onto Rect. For Rect (100,200)-(300,220) and BBox (0,0)-(100,10): sx=2,
                // sy=2, tx=100, ty=200. Appearance only allows an identity /Matrix, so this is the
                // whole placement.
                double sx = rect.Width / box.Width;
                double sy = rect.Height / box.Height;
                double tx = rect.X1 - box.X1 * sx;
                double ty = rect.Y1 - box.Y1 * sy;
                // q/Q keeps each widget's transform from affecting the next, and widgets are drawn
                // in /Annots order.
                operations.Append("q ").Append(Number(sx)).Append(" 0 0 ").Append(Number(sy)).Append(' ')
                    .Append(Number(tx)).Append(' ').Append(Number(ty)).Append(" cm ").Append(resource).Append(" Do Q\n");
                processed++;
            }
            // The operators go into a new content stream appended after the existing ones, so
            // appearances paint over the page content.
            if (operations.Length > 0)
            {
                ((PdfDictionary)page.Contents.AppendContent()).CreateStream(Encoding.ASCII.GetBytes(operations.ToString()));
            }
            // An emptied /Annots is removed instead of being left as an empty array.
            if (remaining.Elements.Count == 0)
            {
                ((PdfDictionary)page).Elements.Remove("/Annots");
            }
            else
            {
                ((PdfDictionary)page).Elements["/Annots"] = remaining;
            }
            // processed is cumulative, so this shows the total so far, not a per-page count.
            log($"Flattened page {pageIndex + 1}/{inputPageCount}; {processed} widget(s) processed.");
        }
        // A bound widget missing from every page leaves the count short, and one listed twice
        // makes it too high; either way nothing is published.
        if (processed != widgets.Count)
        {
            throw new NotSupportedException(UiText.T("存在未定位或重复的Widget，未发布结果。"));
        }
        ((PdfDictionary)document.Internals.Catalog).Elements.Remove("/AcroForm");
        // The form entry has just been removed from the catalog, as the last change before saving.
        token.ThrowIfCancellationRequested();
        document.Save(output);
        token.ThrowIfCancellationRequested();

        using PdfDocument verified = PdfReader.Open(output, request.InputPassword ?? "", PdfDocumentOpenMode.Import);
        // Reopens the saved file and requires the same page count, the same page geometry (within
        // the 0.02 rounding of written reals), no /AcroForm and no remaining /Widget annotation.
        if (verified.PageCount != inputPageCount ||
            ((PdfDictionary)verified.Internals.Catalog).Elements.ContainsKey("/AcroForm") ||
            !verified.Pages.Cast<PdfPage>().Select(p => PdfManualTableGeometry.FromPage(p, inputPageCount)).Zip(inputGeometry, (a, b) => a.Matches(b)).All(same => same) ||
            verified.Pages.Cast<PdfPage>().SelectMany(p => (((PdfDictionary)p).Elements.GetArray("/Annots")?.Elements.Items) ?? Array.Empty<PdfItem>())
                .Any(item => Resolve(item) as PdfDictionary is { } annotation && annotation.Elements.GetName("/Subtype") == "/Widget"))
        {
            throw new InvalidDataException(UiText.T("扁平化重开验证失败：页几何或交互Widget仍不一致。"));
        }
        // A second, independent inspection of the saved file, this time without a text limit.
        PdfInspectionResult flattenedInspection = PdfInspector.Inspect(output, request.InputPassword, new PdfInspectionOptions
        {
            Mode = PdfInspectionMode.Forms,
            MaxPages = 10_000
        }, token);
        // When Forms is null, the comparison null != 0 is true, so a missing form listing also
        // fails verification.
        if (!flattenedInspection.Readable || flattenedInspection.Partial || flattenedInspection.Forms?.Fields.Count != 0 || !inputFingerprint.MatchesCurrent())
        {
            throw new InvalidDataException(UiText.T("扁平化仍含字段或源已变化。"));
        }
        log($"Verified native flattening of {previewForms.Fields.Count} field(s), {processed} widget(s); source preserved, interactive form removed.");

        // Writes at most eight decimals in invariant culture without exponent notation, e.g. 2
        // gives "2" and 0.125 gives "0.125".
        string Number(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
    }

    private static PdfItem? Resolve(PdfItem? item)
    {
        // Follows a single indirect reference; direct items are returned unchanged.
        return item is PdfReference reference ? reference.Value : item;
    }

    private static PdfDictionary Appearance(PdfDictionary widget, PdfFormFiller.Binding binding)
    {
        // The widget needs /AP with a dictionary /N, whether stored inline or by reference.
        PdfDictionary normal = Resolve(widget.Elements.GetDictionary("/AP")?.Elements["/N"]) as PdfDictionary ??
            throw new NotSupportedException(UiText.T("缺少受支持的正常外观。"));
        if (binding.Type == "/Btn")
        {
            // A checkbox value that is not a name counts as /Off. /AS must equal the value, and /N
            // must hold a dictionary for that state, which becomes the drawn stream.
            string value = binding.Value is PdfName name ? name.Value : "/Off";
            string current = widget.Elements.GetName("/AS");
            if (current != value || Resolve(normal.Elements[current]) is not PdfDictionary selected)
            {
                throw new NotSupportedException(UiText.T("复选值与可见外观状态不一致。"));
            }
            normal = selected;
        }
        // Only a Form XObject with a stream can be referenced through Do.
        if (normal.Stream is null || normal.Elements.GetName("/Subtype") != "/Form")
        {
            throw new NotSupportedException(UiText.T("字段外观不是Form图形流。"));
        }
        PdfArray? matrix = normal.Elements.GetArray("/Matrix");
        // Accepts no /Matrix or exactly [1 0 0 1 0 0]. Non-numeric entries become NaN, never
        // match, and so are rejected.
        if (matrix is not null && (matrix.Elements.Count != 6 || matrix.Elements.Items.Select(item => item switch
        {
            PdfInteger integer => (double)integer.Value,
            PdfReal real => real.Value,
            _ => double.NaN
        }).Where((value, index) => value != new[] { 1, 0, 0, 1, 0, 0 }[index]).Any()))
        {
            throw new NotSupportedException(UiText.T("非单位外观变换不支持扁平化，未猜测位置。"));
        }
        return normal;
    }
}
