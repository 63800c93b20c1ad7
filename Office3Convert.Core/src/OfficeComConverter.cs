/*
 * Converts a batch of input files with Word, Excel or PowerPoint, driven through late-bound COM on
 * a dedicated single-threaded thread. ConvertAsync starts that thread, and Convert looks up the
 * route for the operation and starts one application for the whole batch. Convert then hands each
 * input in turn to the Word, Excel or PowerPoint method, which opens it, writes one reserved
 * output and closes it. Excel and PowerPoint text or RTF output is built here from cell and shape
 * contents rather than saved by Office. COM failures are rewritten with a redacted message, and
 * the application is quit and its COM references released in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core.OfficeAutomation;

/// <summary>
/// Drives Word, Excel or PowerPoint by late-bound COM (no interop assemblies) inside the Worker.
/// Each input is opened read-only without dialogs, macros or recent-file entries, exported or
/// saved to its reserved output, and closed without saving; the application quits in finally.
/// The Office process started here is recorded in the Worker's ownership file, so the host can
/// stop it on timeout or cancel (an out-of-process server is no child of the Worker).
/// </summary>
public sealed class OfficeComConverter
{
    /// <summary>
    /// Picks the automation path: Start sets up each application differently, and Convert
    /// dispatches each input to the matching method.
    /// </summary>
    private enum OfficeApp { Word, Excel, PowerPoint }

    /// <summary>
    /// NotesTxt differs from Txt only for PowerPoint, where it reads the notes page instead of
    /// slide shapes and adds "_notes" to the output name.
    /// </summary>
    private enum Target { Pdf, Doc, Xls, Txt, Rtf, Html, NotesTxt }

    /// <summary>Operation → application and output; names and extensions as ConversionPlanBuilder plans them.</summary>
    private static readonly Dictionary<ConversionOperation, (OfficeApp App, Target Target)> Routes = new()
    {
        [ConversionOperation.WordToPdf] = (OfficeApp.Word, Target.Pdf),
        [ConversionOperation.PdfToDoc] = (OfficeApp.Word, Target.Doc),
        [ConversionOperation.WordToTxt] = (OfficeApp.Word, Target.Txt),
        [ConversionOperation.WordToRtf] = (OfficeApp.Word, Target.Rtf),
        [ConversionOperation.WordToHtml] = (OfficeApp.Word, Target.Html),
        [ConversionOperation.ExcelToPdf] = (OfficeApp.Excel, Target.Pdf),
        [ConversionOperation.PdfToXls] = (OfficeApp.Excel, Target.Xls),
        [ConversionOperation.ExcelToText] = (OfficeApp.Excel, Target.Txt),
        [ConversionOperation.ExcelToRtf] = (OfficeApp.Excel, Target.Rtf),
        [ConversionOperation.ExcelToHtml] = (OfficeApp.Excel, Target.Html),
        [ConversionOperation.PowerPointToPdf] = (OfficeApp.PowerPoint, Target.Pdf),
        [ConversionOperation.PowerPointToText] = (OfficeApp.PowerPoint, Target.Txt),
        [ConversionOperation.PowerPointNotesToText] = (OfficeApp.PowerPoint, Target.NotesTxt),
        [ConversionOperation.PowerPointToRtf] = (OfficeApp.PowerPoint, Target.Rtf),
    };

    /// <summary>
    /// Completes when the STA thread finishes the whole batch; the result lists one output path per
    /// input, in input order.
    /// </summary>
    public Task<IReadOnlyList<string>> ConvertAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
    {
        // Office automation wants a single-threaded apartment; the thread lives for this request.
        var completion = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // RunContinuationsAsynchronously keeps the caller's continuations off this COM thread, so
        // an await does not resume on the thread about to exit.
        var thread = new Thread(() =>
        {
            // Cancellation counts as cancelled only when the token really asked for it; any other
            // OperationCanceledException becomes a fault.
            try { completion.SetResult(Convert(request, log, cancellationToken)); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { completion.SetCanceled(cancellationToken); }
            catch (Exception exception) { completion.SetException(exception); }
        }) { IsBackground = true, Name = "Office COM" };
        // The apartment is set only on Windows, where COM exists; the thread is a background
        // thread, so it does not keep the process alive.
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// Runs entirely on the STA thread; one application instance serves every input, and any
    /// failure stops the batch without returning earlier outputs.
    /// </summary>
    private static IReadOnlyList<string> Convert(ConversionRequest request, Action<string> log, CancellationToken token)
    {
        // Checked before any lookup or Office start, so a request cancelled early never launches
        // an application.
        token.ThrowIfCancellationRequested();
        if (!Routes.TryGetValue(request.Operation, out var route))
            throw new NotSupportedException($"Unsupported operation: {request.Operation}");
        // The ProgID decides which Office class is created and also names the application in log
        // and error messages.
        var progId = request.Operation.RequiredOfficeProgramId();
        // ConversionRequestValidator has already refused the request when this ProgID is not registered.
        var type = Type.GetTypeFromProgID(progId!)!;
        // Refused before Start, so no Office process is brought up for a request that cannot
        // succeed.
        if (route.App == OfficeApp.PowerPoint && !string.IsNullOrEmpty(request.InputPassword))
            throw new ArgumentException("PowerPoint input cannot be opened with an input password; only Word and Excel input passwords are supported.");
        // Collected up front so Translate can strip passwords and other request secrets from any
        // COM message.
        var secrets = ExternalToolLogHelper.GetRequestSecrets(request);
        var outputs = new List<string>();
        dynamic? app = null;
        // Names the file in progress for Translate; it stays null when Start itself fails, so the
        // error then carries no file name.
        string? current = null;
        try
        {
            // Start and Record run once per batch, not per input.
            app = Start(type, route.App, log);
            foreach (var input in request.InputFiles)
            {
                token.ThrowIfCancellationRequested();
                current = input;
                log($"Office COM {progId}: {Path.GetFileName(input)} → {route.Target}.");
                // Each method returns the path it actually wrote, which may differ from the input
                // name through reservation.
                outputs.Add(route.App switch
                {
                    OfficeApp.Word => Word((object)app!, request, input, route.Target, log, token),
                    OfficeApp.Excel => Excel((object)app!, request, input, route.Target, log, token),
                    _ => PowerPoint((object)app!, request, input, route.Target, log, token)
                });
            }
            return outputs;
        }
        catch (COMException exception)
        {
            // Only COMException is rewritten; cancellation, argument and data errors from the
            // helper methods pass through unchanged.
            throw Translate(exception, progId, current, request, secrets);
        }
        finally
        {
            // Quit errors are swallowed so Release still runs and the original exception, if any,
            // is the one that propagates.
            if (app is not null)
            {
                try { app.Quit(); } catch (Exception exception) when (exception is COMException or InvalidComObjectException) { }
                Release(app);
            }
        }
    }

    /// <summary>Starts the application and records the Office process it brought up.</summary>
    private static dynamic Start(Type type, OfficeApp kind, Action<string> log)
    {
        // Process image names as the operating system lists them, used to tell new Office
        // processes from ones already running.
        var image = kind switch { OfficeApp.Word => "WINWORD", OfficeApp.Excel => "EXCEL", _ => "POWERPNT" };
        // The set of IDs is taken just before creation, so Record can treat any process not in it
        // as started by this call.
        var before = Process.GetProcessesByName(image).Select(process => process.Id).ToHashSet();
        // Record runs right after creation and before any property is set, so the process is on
        // record even if the setup below throws.
        dynamic app = Activator.CreateInstance(type)!;
        Record(image, before, log);
        // Invisible, silent, and with macros forced off for every file opened (msoAutomationSecurityForceDisable).
        app.AutomationSecurity = 3;
        // Each application takes a different type for DisplayAlerts, so each has its own branch;
        // Excel also stops screen updates, events and link prompts.
        switch (kind)
        {
            case OfficeApp.Word:
                app.Visible = false;
                app.DisplayAlerts = 0;
                break;
            case OfficeApp.Excel:
                app.Visible = false;
                app.DisplayAlerts = false;
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.AskToUpdateLinks = false;
                break;
            default:
                // PowerPoint gets no Visible assignment here; its presentations are opened with
                // WithWindow false instead.
                app.DisplayAlerts = 1;
                break;
        }
        return app;
    }

    /// <summary>Writes (id, name, start time) of the new Office processes to the Worker's ownership file.</summary>
    private static void Record(string image, HashSet<int> before, Action<string> log)
    {
        // Null when not running inside a Worker, in which case nothing is recorded.
        var path = WorkerProcessContext.OfficeProcessRecordPath;
        if (path is null) return;
        var owned = new List<BatchResourceProcessIdentity>();
        // Each Process object is disposed after use; processes that exit or deny access while
        // their start time is read are skipped.
        foreach (var process in Process.GetProcessesByName(image))
        {
            using (process)
            {
                // Processes that existed before the start are never claimed, so a user's own
                // Office window is not recorded.
                if (before.Contains(process.Id)) continue;
                // The start time is stored in UTC beside the id and name.
                try { owned.Add(new BatchResourceProcessIdentity(process.Id, process.ProcessName, process.StartTime.ToUniversalTime())); }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        // Earlier records are kept and the new ones appended, so the file accumulates every
        // process this Worker has recorded.
        var existing = File.Exists(path) ? JsonSerializer.Deserialize<List<BatchResourceProcessIdentity>>(File.ReadAllText(path)) ?? [] : [];
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(existing.Concat(owned).ToList()));
        // A count of zero is normal when COM attached to an Office process that was already
        // running.
        log(owned.Count == 0 ? $"Office process {image} was already running; none recorded." : $"Recorded Office process {image} ({string.Join(", ", owned.Select(item => item.ProcessId))}).");
    }

    /// <summary>
    /// The suffix is appended to the input's safe stem, so ".pdf", ".txt" and "_notes.txt" all
    /// share one naming path and the request's output policy.
    /// </summary>
    private static string Reserve(ConversionRequest request, string input, string suffix) =>
        PathHelpers.ReserveOutputFilePath(request.OutputDirectory, PathHelpers.SafeFileStem(input) + suffix, request.OutputPolicy);

    /// <summary>
    /// Opens one document read-only, writes one output for the target and always closes the
    /// document without saving.
    /// </summary>
    private static string Word(dynamic app, ConversionRequest request, string input, Target target, Action<string> log, CancellationToken token)
    {
        // Word PDF options matter only for PDF output; other targets ignore them even when they
        // are set.
        var options = target == Target.Pdf ? request.WordPdfOptions : null;
        // The version check runs before the temporary copy and the open, so nothing is touched
        // when it throws.
        if (options is not null) WordPdfExportPolicy.RequireSupportedVersion((object)app.Version, "Word");
        // Word options work on a private copy, so view changes never touch the source or leave lock files beside it.
        using var temporary = SecureTemporaryDirectory.Create("office-word");
        // Without options Word opens the input in place; with options it opens the private copy
        // made below.
        var source = input;
        if (options is not null)
        {
            source = temporary.GetPath("source" + Path.GetExtension(input));
            File.Copy(input, source);
        }
        // The Documents collection is held in its own variable so finally can release that COM
        // reference too.
        dynamic documents = app.Documents;
        dynamic? document = null;
        try
        {
            // A missing password becomes an empty string, which lets Word report a password
            // failure instead of prompting.
            document = documents.Open(FileName: source, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false,
                PasswordDocument: request.InputPassword ?? "", Revert: false, Visible: false, NoEncodingDialog: true);
            // Opening can take long on large files, so cancellation is checked again before any
            // output is reserved.
            token.ThrowIfCancellationRequested();
            string output;
            switch (target)
            {
                // Every branch reserves its output only after the open succeeds, so an unreadable
                // input leaves no reserved name behind.
                case Target.Pdf:
                    output = Reserve(request, input, ".pdf");
                    // With a page selection Word exports the whole document to a temporary file,
                    // and SelectPages then writes the reserved output; otherwise Word writes the
                    // output directly.
                    var pdf = options?.Pages is null ? output : temporary.GetPath("document.pdf");
                    // Defaults to document content only; it stays 0 when no options are given.
                    var item = 0;
                    if (options is not null)
                    {
                        // View settings are changed on the private copy's window and govern what
                        // the export shows.
                        dynamic view = document.ActiveWindow.View;
                        // wdRevisionsViewFinal 0 / wdRevisionsViewOriginal 1; markup shows revision marks and comments.
                        view.RevisionsView = options.RevisionView == WordRevisionView.Original ? 1 : 0;
                        // Comments set to be included turn on revision and comment display even in
                        // Final or Original view, and they also pick the markup export item.
                        view.ShowRevisionsAndComments = options.RevisionView == WordRevisionView.Markup || options.IncludeComments;
                        // wdExportDocumentWithMarkup 7, wdExportDocumentContent 0.
                        item = options.RevisionView == WordRevisionView.Markup || options.IncludeComments ? 7 : 0;
                    }
                    // wdExportFormatPDF 17, wdExportOptimizeForPrint 0, wdExportAllDocument 0.
                    document.ExportAsFixedFormat(OutputFileName: pdf, ExportFormat: 17, OpenAfterExport: false, OptimizeFor: 0, Range: 0,
                        Item: item, IncludeDocProps: true, KeepIRM: true, CreateBookmarks: 0, DocStructureTags: true, BitmapMissingFonts: true, UseISO19005_1: false);
                    // Word exports one From/To range at most, so pages are picked afterwards in written order.
                    if (options?.Pages is { } pages) SelectPages(pdf, output, pages, token);
                    // When Pages is null the export above already wrote the final output.
                    break;
                // Doc and Rtf outputs use SaveAs with the reserved path; the document stays
                // read-only, so the source is not changed.
                case Target.Doc:
                    output = Reserve(request, input, ".doc");
                    document.SaveAs(FileName: output, FileFormat: 0, AddToRecentFiles: false);
                    break;
                // The text output is saved with the Unicode file format and an explicit code page
                // for the encoding.
                case Target.Txt:
                    output = Reserve(request, input, ".txt");
                    // wdFormatUnicodeText 7.
                    document.SaveAs(FileName: output, FileFormat: 7, AddToRecentFiles: false, Encoding: 1200);
                    break;
                // RTF output here comes from Word itself, unlike the Excel and PowerPoint RTF,
                // which RtfBuilder writes.
                case Target.Rtf:
                    output = Reserve(request, input, ".rtf");
                    document.SaveAs(FileName: output, FileFormat: 6, AddToRecentFiles: false);
                    break;
                // Only the .html path is reserved; the companion folder Word writes beside it is
                // not.
                case Target.Html:
                    output = Reserve(request, input, ".html");
                    // wdFormatFilteredHTML 10 writes the page and its <name>_files folder.
                    document.SaveAs(FileName: output, FileFormat: 10, AddToRecentFiles: false);
                    break;
                // Routes only ever pair Word with the targets above, so this case is reached only
                // if Routes gains an entry without a branch here.
                default:
                    throw new NotSupportedException($"Unsupported Word output: {target}");
            }
            // The log names only the file, not the full output path.
            log($"Word wrote {Path.GetFileName(output)}.");
            return output;
        }
        finally
        {
            // wdDoNotSaveChanges 0.
            if (document is not null) { try { document.Close(SaveChanges: 0); } catch (COMException) { } Release(document); }
            // Released after the document, so its child reference is gone before the collection's.
            Release(documents);
        }
    }

    /// <summary>
    /// Opens one workbook read-only, writes one output and closes it without saving, so option
    /// changes made for the export never reach the source.
    /// </summary>
    private static string Excel(dynamic app, ConversionRequest request, string input, Target target, Action<string> log, CancellationToken token)
    {
        // Excel PDF options are applied only for PDF output and require a supported Excel version.
        var options = target == Target.Pdf ? request.ExcelPdfOptions : null;
        if (options is not null) WordPdfExportPolicy.RequireSupportedVersion((object)app.Version, "Excel");
        dynamic workbooks = app.Workbooks;
        dynamic? workbook = null;
        try
        {
            // Links are not updated and no notify or read-only recommendation prompt appears; an
            // absent password becomes an empty string as in Word.
            workbook = workbooks.Open(Filename: input, UpdateLinks: 0, ReadOnly: true, Password: request.InputPassword ?? "",
                IgnoreReadOnlyRecommended: true, Notify: false, AddToMru: false);
            token.ThrowIfCancellationRequested();
            string output;
            switch (target)
            {
                case Target.Pdf:
                    // Options change sheet visibility and page setup in memory before export; a
                    // worksheet name not found throws before anything is exported.
                    if (options is not null) ApplyExcelOptions(workbook, options, token);
                    output = Reserve(request, input, ".pdf");
                    // xlTypePDF 0, xlQualityStandard 0; only visible sheets are published.
                    workbook.ExportAsFixedFormat(Type: 0, Filename: output, Quality: 0, IncludeDocProperties: true, IgnorePrintAreas: false, OpenAfterPublish: false);
                    break;
                // ConflictResolution lets SaveAs replace the file that Reserve has just created.
                case Target.Xls:
                    output = Reserve(request, input, ".xls");
                    // xlExcel8 56, xlLocalSessionChanges 2 (replace the reserved file).
                    workbook.SaveAs(Filename: output, FileFormat: 56, ConflictResolution: 2, AddToMru: false);
                    break;
                case Target.Html:
                    output = Reserve(request, input, ".html");
                    // xlHtml 44.
                    workbook.SaveAs(Filename: output, FileFormat: 44, ConflictResolution: 2, AddToMru: false);
                    break;
                // Text and RTF are built from cell values here; ExcelTables throws before writing
                // when a sheet is too large.
                case Target.Txt:
                    output = Reserve(request, input, ".txt");
                    // UTF-16 text matches the PowerPoint text outputs below.
                    File.WriteAllText(output, ExcelText(workbook, token), Encoding.Unicode);
                    break;
                case Target.Rtf:
                    output = Reserve(request, input, ".rtf");
                    File.WriteAllText(output, ExcelRtf(workbook, token), Encoding.ASCII);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported Excel output: {target}");
            }
            // Reached only after the output was fully written.
            log($"Excel wrote {Path.GetFileName(output)}.");
            return output;
        }
        finally
        {
            // The workbook is closed before the collection reference is released, and close errors
            // are swallowed so release still happens.
            if (workbook is not null) { try { workbook.Close(SaveChanges: false); } catch (COMException) { } Release(workbook); }
            Release(workbooks);
        }
    }

    /// <summary>
    /// Named sheets only (case-insensitive; the rest hidden for the export), then print area,
    /// orientation and fit-to-one-page-wide on each exported sheet. Nothing is saved.
    /// </summary>
    private static void ApplyExcelOptions(dynamic workbook, ExcelPdfExportOptions options, CancellationToken token)
    {
        // Sheet names compare case-insensitively, so "summary" selects a sheet named "Summary"; an
        // empty list means every sheet, and visibility is left as it is.
        var wanted = new HashSet<string>(options.Worksheets, StringComparer.OrdinalIgnoreCase);
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only sheets chosen here get the page setup changes below.
        var exported = new List<dynamic>();
        dynamic sheets = workbook.Sheets;
        // Sheets, unlike Worksheets, also counts chart sheets, so a named chart sheet can be
        // selected too; indexes are 1-based.
        int count = sheets.Count;
        for (int index = 1; index <= count; index++)
        {
            token.ThrowIfCancellationRequested();
            dynamic sheet = sheets.Item(index);
            string name = sheet.Name;
            // For example, with Worksheets ["Summary"] and sheets Summary, Data and Chart, only
            // Summary passes; "Totals" alone would match nothing and throw.
            if (wanted.Count == 0 || wanted.Contains(name))
            {
                found.Add(name);
                // xlSheetVisible -1.
                if (wanted.Count != 0) sheet.Visible = -1;
                exported.Add(sheet);
            }
        }
        // Every requested name must match a sheet; all missing names are listed in one error.
        var missing = wanted.Where(name => !found.Contains(name)).ToArray();
        if (missing.Length > 0) throw new ArgumentException("Excel worksheet not found: " + string.Join(", ", missing));
        // xlSheetHidden 0; done after the wanted sheets are visible, so one sheet always stays visible.
        if (wanted.Count != 0)
            for (int index = 1; index <= count; index++)
            {
                // With Worksheets ["Summary"], Data and Chart are hidden here and Summary stays
                // visible.
                dynamic sheet = sheets.Item(index);
                if (!wanted.Contains((string)sheet.Name)) sheet.Visible = 0;
            }
        // Chart sheets are skipped because they have no print area to set.
        foreach (var sheet in exported)
        {
            // HasPageSetup returns false instead of throwing when a sheet's type cannot be read.
            if (!HasPageSetup(sheet)) continue;
            dynamic setup = sheet.PageSetup;
            // A null print area keeps each sheet's own print area.
            if (options.PrintArea is not null) setup.PrintArea = options.PrintArea;
            // xlPortrait 1, xlLandscape 2; Preserve keeps the sheet's own setting.
            if (options.Orientation != ExcelPrintOrientation.Preserve) setup.Orientation = options.Orientation == ExcelPrintOrientation.Portrait ? 1 : 2;
            // Zoom is turned off so the fit-to settings take effect; height is left unlimited, so
            // a wide sheet spans one page across and as many pages down as needed.
            if (options.FitToOnePageWide) { setup.Zoom = false; setup.FitToPagesWide = 1; setup.FitToPagesTall = false; }
        }
    }

    /// <summary>Worksheets (type -4167) carry a print area; chart sheets do not.</summary>
    private static bool HasPageSetup(dynamic sheet)
    {
        // Binder errors are caught as well because the dynamic call can fail on objects that lack
        // a Type property.
        try { return (int)sheet.Type == -4167; } catch (Exception exception) when (exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return false; }
    }

    /// <summary>Every worksheet's used range as tab-separated text under a "[sheet]" heading.</summary>
    private static string ExcelText(dynamic workbook, CancellationToken token)
    {
        // Output shape: "[Sheet1]", then one tab-joined line per row, then a blank line before the
        // next sheet, all with CRLF endings.
        var text = new StringBuilder();
        foreach (var (name, rows) in ExcelTables((object)workbook, token))
        {
            text.Append('[').Append(name).Append(']').Append("\r\n");
            foreach (var row in rows) text.Append(string.Join("\t", row)).Append("\r\n");
            text.Append("\r\n");
        }
        return text.ToString();
    }

    /// <summary>
    /// Each sheet becomes a bold name paragraph followed by one RTF table of its used range.
    /// </summary>
    private static string ExcelRtf(dynamic workbook, CancellationToken token)
    {
        var rtf = new RtfBuilder();
        foreach (var (name, rows) in ExcelTables((object)workbook, token))
        {
            rtf.Paragraph(name, bold: true);
            rtf.Table(rows);
        }
        return rtf.ToString();
    }

    /// <summary>The displayed values of each worksheet's used range, limited to 1,000,000 cells a sheet.</summary>
    private static List<(string Name, List<string[]> Rows)> ExcelTables(dynamic workbook, CancellationToken token)
    {
        // Sheets are returned in workbook order with their rows, so text and RTF list them the
        // same way.
        var tables = new List<(string, List<string[]>)>();
        // The Worksheets collection holds worksheets only, so chart sheets never appear in text or
        // RTF output.
        dynamic worksheets = workbook.Worksheets;
        int count = worksheets.Count;
        for (int index = 1; index <= count; index++)
        {
            token.ThrowIfCancellationRequested();
            dynamic sheet = worksheets.Item(index);
            dynamic used = sheet.UsedRange;
            // The used range may not start at A1; rows and columns are counted from its own
            // top-left cell.
            int rows = used.Rows.Count, columns = used.Columns.Count;
            // The product is taken as long so large ranges cannot overflow int; 1,000 rows by
            // 1,001 columns is 1,001,000 cells and throws.
            if ((long)rows * columns > 1_000_000) throw new InvalidDataException($"Excel worksheet {sheet.Name} exceeds 1,000,000 cells for text export.");
            // Value2 is read once for the whole range; a one-cell range gives a single value
            // rather than an array, which the grid check below handles.
            object value = used.Value2;
            var table = new List<string[]>(rows);
            for (int row = 1; row <= rows; row++)
            {
                var cells = new string[columns];
                for (int column = 1; column <= columns; column++)
                    cells[column - 1] = System.Convert.ToString(value is object[,] grid ? grid[row, column] : value, CultureInfo.CurrentCulture) ?? "";
                table.Add(cells);
            }
            // The sheet name is taken again after the cells are read.
            tables.Add(((string)sheet.Name, table));
        }
        return tables;
    }

    /// <summary>
    /// PowerPoint PDF options also choose the slides for text and RTF output, because the selection
    /// below runs for every target.
    /// </summary>
    private static string PowerPoint(dynamic app, ConversionRequest request, string input, Target target, Action<string> log, CancellationToken token)
    {
        // A null options object falls back to default options for both the selection and the
        // export.
        var options = request.PowerPointPdfOptions;
        if (options is not null) WordPdfExportPolicy.RequireSupportedVersion((object)app.Version, "PowerPoint");
        dynamic presentations = app.Presentations;
        dynamic? presentation = null;
        try
        {
            // msoTrue -1 / msoFalse 0: read-only, titled, no window.
            presentation = presentations.Open(FileName: input, ReadOnly: -1, Untitled: 0, WithWindow: 0);
            // The slide count and the hidden flags are read once and feed the selection.
            token.ThrowIfCancellationRequested();
            dynamic slides = presentation.Slides;
            // Slide indexes are 1-based in PowerPoint; the hidden list and the selection use
            // 0-based indexes.
            int count = slides.Count;
            var hidden = new List<int>();
            for (int index = 1; index <= count; index++)
                if ((int)slides.Item(index).SlideShowTransition.Hidden == -1) hidden.Add(index - 1);
            // Select returns 0-based slide indexes in output order, which drive every target
            // below.
            var selected = PowerPointPdfExportPolicy.Select(options ?? new PowerPointPdfExportOptions(), count, hidden);
            string output;
            switch (target)
            {
                case Target.Pdf:
                    // The in-memory copy keeps only the selected slides in the selected order, so
                    // slide and handout layouts both follow the selection; nothing is saved.
                    var keep = selected.Select(index => (int)slides.Item(index + 1).SlideID).ToArray();
                    // Deleting from the last slide back keeps the indexes of the slides not yet
                    // visited unchanged.
                    for (int index = count; index >= 1; index--)
                        if (!keep.Contains((int)slides.Item(index).SlideID)) slides.Item(index).Delete();
                    // SlideIDs stay stable while positions change, so each kept slide is found by
                    // ID and moved into place; with keep [id5, id2], id5 ends first and id2
                    // second.
                    for (int position = 0; position < keep.Length; position++) slides.FindBySlideID(keep[position]).MoveTo(position + 1);
                    // Without options, each slide gets its own page.
                    var layout = options?.Layout ?? PowerPointPdfLayout.SlidePerPage;
                    // The reservation comes after the slides are rearranged but before the export
                    // writes to that path.
                    output = Reserve(request, input, ".pdf");
                    // ppFixedFormatTypePDF 2, ppFixedFormatIntentPrint 2, ppPrintAll 1; handout order
                    // ppPrintHandoutHorizontalFirst 2 / VerticalFirst 1.
                    presentation.ExportAsFixedFormat(Path: output, FixedFormatType: 2, Intent: 2, FrameSlides: 0,
                        HandoutOrder: options?.HandoutOrder == PowerPointHandoutOrder.Vertical ? 1 : 2, OutputType: OutputType(layout),
                        PrintHiddenSlides: -1, RangeType: 1, IncludeDocProperties: true, KeepIRMSettings: true, DocStructureTags: true,
                        BitmapMissingFonts: true, UseISO19005_1: false);
                    // PrintHiddenSlides is on, so hidden slides that the selection kept are
                    // exported too.
                    break;
                case Target.Txt:
                case Target.NotesTxt:
                    // Notes output gets its own "_notes" suffix so it never takes the name of a
                    // plain text output of the same input.
                    output = Reserve(request, input, target == Target.NotesTxt ? "_notes.txt" : ".txt");
                    var text = new StringBuilder();
                    foreach (var index in selected)
                    {
                        token.ThrowIfCancellationRequested();
                        dynamic slide = slides.Item(index + 1);
                        // Headings use the slide's original 1-based number, so a selection of
                        // slides 3 and 1 prints "[Slide 3]" before "[Slide 1]".
                        text.Append("[Slide ").Append(index + 1).Append("]\r\n");
                        // Slides with no text or notes still get their heading and a blank line.
                        foreach (string line in target == Target.NotesTxt ? NotesText(slide) : ShapeTexts((System.Collections.IEnumerable)slide.Shapes)) text.Append(line).Append("\r\n");
                        text.Append("\r\n");
                    }
                    File.WriteAllText(output, text.ToString(), Encoding.Unicode);
                    break;
                case Target.Rtf:
                    // Same selection and order as the text output, but tables become RTF tables
                    // instead of tab-joined lines.
                    output = Reserve(request, input, ".rtf");
                    var rtf = new RtfBuilder();
                    foreach (var index in selected)
                    {
                        token.ThrowIfCancellationRequested();
                        dynamic slide = slides.Item(index + 1);
                        rtf.Paragraph("Slide " + (index + 1), bold: true);
                        // The shapes collection is enumerated directly, in its own order.
                        foreach (dynamic shape in (System.Collections.IEnumerable)slide.Shapes)
                        {
                            // -1 is msoTrue here too; any shape that is not a table goes through
                            // ShapeTexts one shape at a time.
                            if ((int)shape.HasTable == -1) rtf.Table((List<string[]>)TableCells(shape.Table));
                            else foreach (var line in ShapeTexts(new object[] { shape })) rtf.Paragraph(line);
                        }
                    }
                    // ASCII is enough because RtfBuilder escapes non-ASCII characters.
                    File.WriteAllText(output, rtf.ToString(), Encoding.ASCII);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported PowerPoint output: {target}");
            }
            // The count is the number of selected slides, which for PDF is also the number of
            // slides exported.
            log($"PowerPoint wrote {Path.GetFileName(output)} ({selected.Count} slide(s)).");
            return output;
        }
        finally
        {
            // Setting Saved to true lets the slides deleted for the PDF be discarded on close
            // without a save.
            if (presentation is not null) { try { presentation.Saved = -1; presentation.Close(); } catch (COMException) { } Release(presentation); }
            Release(presentations);
        }
    }

    /// <summary>ppPrintOutput values: slides 1, one/two/three/four/six/nine-slide handouts 10/2/3/8/4/9.</summary>
    private static int OutputType(PowerPointPdfLayout layout) => layout switch
    {
        PowerPointPdfLayout.SlidePerPage => 1,
        PowerPointPdfLayout.Handout1 => 10,
        PowerPointPdfLayout.Handout2 => 2,
        PowerPointPdfLayout.Handout3 => 3,
        PowerPointPdfLayout.Handout4 => 8,
        PowerPointPdfLayout.Handout6 => 4,
        PowerPointPdfLayout.Handout9 => 9,
        _ => throw new ArgumentException("Unsupported PowerPoint handout layout or order.")
    };

    /// <summary>
    /// Lazy: each shape's COM properties are read only as the caller enumerates.
    /// </summary>
    private static IEnumerable<string> ShapeTexts(System.Collections.IEnumerable shapes)
    {
        foreach (dynamic shape in shapes)
        {
            // A text frame with text takes precedence over a table; shapes with neither are
            // skipped. Paragraph breaks become CRLF, so "A\rB" becomes "A\r\nB".
            if ((int)shape.HasTextFrame == -1 && (int)shape.TextFrame.HasText == -1) yield return ((string)shape.TextFrame.TextRange.Text).Replace('\r', '\n').Replace("\n", "\r\n");
            else if ((int)shape.HasTable == -1) foreach (var row in (List<string[]>)TableCells(shape.Table)) yield return string.Join("\t", row);
        }
    }

    /// <summary>The body placeholder (index 2) of the notes page holds the speaker notes.</summary>
    private static IEnumerable<string> NotesText(dynamic slide)
    {
        // Only placeholders are searched, not every shape on the notes page.
        dynamic placeholders = slide.NotesPage.Shapes.Placeholders;
        for (int index = 1; index <= (int)placeholders.Count; index++)
        {
            // The first body placeholder that has text is returned; an empty one lets the search
            // go on.
            dynamic shape = placeholders.Item(index);
            // ppPlaceholderBody 2.
            if ((int)shape.PlaceholderFormat.Type == 2 && (int)shape.TextFrame.HasText == -1)
                return new[] { ((string)shape.TextFrame.TextRange.Text).Replace('\r', '\n').Replace("\n", "\r\n") };
        }
        // Slides without notes yield no lines, so only their heading appears.
        return Array.Empty<string>();
    }

    /// <summary>
    /// Tables in PowerPoint are 1-based; every cell's text is read through its shape's text frame.
    /// </summary>
    private static List<string[]> TableCells(dynamic table)
    {
        // Rows and columns are read once; every row array has the full column count.
        int rows = table.Rows.Count, columns = table.Columns.Count;
        var result = new List<string[]>(rows);
        for (int row = 1; row <= rows; row++)
        {
            var cells = new string[columns];
            // Cell text is returned as PowerPoint gives it, with its own breaks left unchanged.
            for (int column = 1; column <= columns; column++) cells[column - 1] = (string)table.Cell(row, column).Shape.TextFrame.TextRange.Text;
            result.Add(cells);
        }
        return result;
    }

    /// <summary>Copies the pages of a whole-document PDF in the written selection order (repeats kept).</summary>
    private static void SelectPages(string source, string output, string pages, CancellationToken token)
    {
        // Import mode is what PDFsharp needs to copy pages into another document.
        using var input = PdfReader.Open(source, PdfDocumentOpenMode.Import);
        using var document = new PdfDocument();
        // The parser returns 0-based indexes against the exported page count; repeats and order
        // are kept as written.
        foreach (var index in PdfPageRangeParser.ParsePageIndexes(pages, input.PageCount))
        {
            token.ThrowIfCancellationRequested();
            // Cancellation is checked once per copied page.
            document.AddPage(input.Pages[index]);
        }
        // FileMode.Create replaces the file that Reserve created.
        using var stream = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None);
        // The stream is left open by Save and closed by its own using.
        document.Save(stream, closeStream: false);
    }

    /// <summary>
    /// Gives the failure the wording FailureCategoryClassifier knows (password, policy block,
    /// corrupt input, otherwise Office COM), with the file name and request secrets redacted.
    /// </summary>
    private static Exception Translate(COMException exception, string progId, string? input, ConversionRequest request, IReadOnlyList<string> secrets)
    {
        // Only the file name is used, so the output directory does not appear in the message.
        var file = input is null ? "" : " (" + Path.GetFileName(input) + ")";
        // Line breaks are flattened first so the message stays on one line before redaction.
        var detail = ExternalToolLogHelper.RedactSecrets(exception.Message.Replace('\r', ' ').Replace('\n', ' '), secrets);
        // The HRESULT is shown as eight uppercase hex digits, for example 0x800A03EC.
        var hresult = "0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture);
        // Password wording wins over corruption wording when the message mentions both.
        if (detail.Contains("password", StringComparison.OrdinalIgnoreCase))
            return new InvalidOperationException(string.IsNullOrEmpty(request.InputPassword)
                ? $"Input password is required{file}: {detail}"
                : $"Input password is invalid{file}.", exception);
        // Matches Office's own "corrupt" or "unreadable content" messages regardless of case.
        if (detail.Contains("corrupt", StringComparison.OrdinalIgnoreCase) || detail.Contains("unreadable content", StringComparison.OrdinalIgnoreCase))
            return new InvalidDataException($"Invalid or corrupt Office input{file}: {detail} ({hresult})", exception);
        // Every other COM failure keeps the ProgID, file, redacted detail and HRESULT.
        return new InvalidOperationException($"Office COM {progId} failed{file}: {detail} ({hresult})", exception);
    }

    /// <summary>
    /// Called for every COM object taken in this class, so no runtime wrapper keeps Office alive
    /// after Quit.
    /// </summary>
    private static void Release(object? value)
    {
        // FinalReleaseComObject drops every reference the wrapper holds; non-COM values and
        // non-Windows hosts are left alone.
        if (value is not null && OperatingSystem.IsWindows() && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }

    /// <summary>Minimal RTF: escaped paragraphs and simple equal-width tables.</summary>
    private sealed class RtfBuilder
    {
        /// <summary>
        /// The header sets font 0 to Calibri as the default and the size to 20 half-points (10 pt);
        /// ToString adds the closing brace.
        /// </summary>
        private readonly StringBuilder _text = new(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Calibri;}}\fs20" + "\r\n");

        /// <summary>
        /// \pard\plain resets paragraph and character formatting, so bold never leaks from one
        /// paragraph into the next.
        /// </summary>
        public void Paragraph(string text, bool bold = false) =>
            _text.Append(@"\pard\plain\fs20").Append(bold ? @"\b " : " ").Append(Escape(text)).Append(bold ? @"\b0" : "").Append(@"\par").Append("\r\n");

        /// <summary>
        /// Each row declares its own cells, so rows with different lengths are allowed.
        /// </summary>
        public void Table(IEnumerable<string[]> rows)
        {
            foreach (var row in rows)
            {
                // A row with no cells is skipped, since an RTF row needs at least one cell.
                if (row.Length == 0) continue;
                // The gap of 108 twips is half the space between cells.
                _text.Append(@"\trowd\trgaph108");
                // Cell right edges are in twips at 1800 each, so a three-cell row ends its cells
                // at 1800, 3600 and 5400.
                for (int column = 1; column <= row.Length; column++) _text.Append(@"\clbrdrt\brdrs\clbrdrl\brdrs\clbrdrb\brdrs\clbrdrr\brdrs\cellx").Append(column * 1800);
                // \intbl marks the following text as table content.
                _text.Append(@"\pard\intbl");
                // Each cell's escaped text ends with \cell, in the same order as the cell
                // definitions above.
                foreach (var cell in row) _text.Append(' ').Append(Escape(cell)).Append(@"\cell");
                _text.Append(@"\row").Append("\r\n");
            }
            // An empty non-table paragraph ends the table, so the next paragraph is not drawn
            // inside it.
            _text.Append(@"\pard\par").Append("\r\n");
        }

        /// <summary>
        /// Each call returns a complete document; the builder itself stays open for more content.
        /// </summary>
        public override string ToString() => _text + "}";

        /// <summary>
        /// Makes any string safe inside an RTF group and keeps the output pure ASCII.
        /// </summary>
        private static string Escape(string text)
        {
            // Capacity is only a starting size; escapes can make the result longer.
            var result = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                // Backslash and braces are the RTF control characters and get a backslash; \r is
                // dropped so a CRLF yields a single \line.
                if (ch is '\\' or '{' or '}') result.Append('\\').Append(ch);
                else if (ch == '\r') continue;
                else if (ch is '\n' or '\v') result.Append(@"\line ");
                else if (ch == '\t') result.Append(@"\tab ");
                else if (ch < 0x80) result.Append(ch);
                else result.Append(@"\u").Append((short)ch).Append('?');
            }
            return result.ToString();
        }
    }
}
