/*
 * Opens the main window's PDF, OCR, pipeline, form and preset tools as modal dialogs, and turns
 * control values into option objects for conversion requests. Most handlers return at once while
 * IsQueueBusy is true, and many also while HasActiveUiWork is true. Single-file tools use the
 * grid's selected item, or else the first queue item with a PDF extension, and pass that item's
 * own input password or else the normalized shared password box value. Handlers that keep the main
 * window locked while a dialog is open take a lease from _inputImportGate or _batchRunGate, call
 * SetBusy(true), and release the lease and call SetBusy(false) on the way out. BuildPreset
 * snapshots a request built from the whole queue, and PreviewAndApplyPreset compares fingerprints
 * of these snapshots to detect changes made during its confirmation dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public partial class MainWindow : Window
{
    private void ChooseOcrUserWordsClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var dialog = new OpenFileDialog
        {
            Title = UiText.T("选择本地Tesseract词表"),
            Filter = UiText.T("UTF-8词表 (*.txt)|*.txt|所有文件 (*.*)|*.*")
        };
        // The path box is written only when the dialog returns true; cancelling or closing it
        // keeps whatever path was there before.
        if (dialog.ShowDialog(this) == true) OcrUserWordsFileText.Text = dialog.FileName;
    }

    private void BrowseOperationsClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy) return;
        var window = new OperationBrowserWindow(
            OperationCombo.Items.OfType<OperationOption>(),
            (OperationCombo.SelectedItem as OperationOption)?.Operation
        ) { Owner = this };
        window.ShowDialog();
        // Busy state is checked again after the modal dialog closes, so a choice is dropped if the
        // queue became busy meanwhile; a null SelectedOperation also leaves the combo unchanged.
        if (!IsQueueBusy && window.SelectedOperation is { } operation)
            SelectOperation(operation);
    }

    private void OutputConflictsClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        // If another batch run holds the gate, TryEnter gives null and the click does nothing; the
        // using declaration releases the lease when the method exits, after the finally block
        // below.
        using var runLease = _batchRunGate.TryEnter();
        if (runLease is null) return;
        try
        {
            // The request covers every queue path, not only the selected rows.
            var request = BuildRequest(_files.Select(file => file.Path).ToArray());
            // Validation failures throw so the catch block shows them as a warning box; an empty
            // queue never reaches the conflict window.
            if (request.InputFiles.Count == 0)
                throw new InvalidOperationException(UiText.T("请先添加输入文件。"));
            // Batch inputs are built with null as the second argument, so any item with its own
            // input password stops the review before the window opens.
            if (_files.Any(file => file.HasInputPassword))
                throw new InvalidOperationException(UiText.T("此复核入口使用组默认输入密码；逐文件密码队列请先分组处理。"));
            var batchInputs = BuildBatchInputs(request, null);
            // SetBusy(true) comes after all checks, but the finally block still calls
            // SetBusy(false) and RefreshStatus when a check throws first.
            SetBusy(true);
            var window = new OutputConflictWindow(request, batchInputs, UseBridgeCheck.IsChecked == true)
            { Owner = this };
            window.ShowDialog();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("输出冲突复核"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
            RefreshStatus();
        }
    }

    /// <summary>
    /// Being async void, this handler must catch every exception itself; nothing above it can
    /// observe a faulted task.
    /// </summary>
    private async void LoadPageLabelsClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var file = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(item => item.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        // The extension is checked again because the selected item may be a non-PDF file even
        // though the fallback only picks PDFs.
        if (file is null || !file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase))
        {
            PageLabelStatusText.Text = UiText.T("请先添加并选择一份PDF。");
            return;
        }
        // The lease is not disposed here: ownership passes to LoadPageLabelsCoreAsync, which
        // releases it in its finally block. A null lease means another input import is running,
        // and the click is ignored before any token source exists.
        var inputLease = _inputImportGate.TryEnter();
        if (inputLease is null) return;
        var cts = new CancellationTokenSource();
        // The token source is published in the shared field before the load starts; the core
        // method later clears the field only if it still refers to this same source.
        _inputImportCancellation = cts;
        try
        {
            // The task is stored in _inputImportTask before it is awaited, so the field refers to
            // the load while it is in flight.
            await (_inputImportTask = LoadPageLabelsCoreAsync(
                file.Path,
                file.InputPassword ?? NormalizeSecret(InputPasswordBox.Password),
                inputLease,
                cts));
        }
        catch (Exception)
        {
            // Any failure, including cancellation through the token, ends up as the same generic
            // status message; the exception details are not shown.
            PageLabelStatusText.Text = UiText.T("读取页标签失败，请核对PDF、密码或Worker。");
        }
    }

    private async Task LoadPageLabelsCoreAsync(
        string path,
        string? password,
        IDisposable lease,
        CancellationTokenSource cancellation)
    {
        try
        {
            SetBusy(true);
            // Reads only the page-label tree, capped at 10000 pages.
            var result = await PdfInspectionWorker.InspectAsync(
                path,
                password,
                new PdfInspectionOptions
                {
                    Mode = PdfInspectionMode.PageLabels,
                    MaxPages = 10000
                },
                cancellation.Token);
            // A partial or unreadable result, or one without labels, leaves the editor's current
            // content untouched and reports the worker's stop reason instead.
            if (result.Partial || !result.Readable || result.PageLabels is null)
            {
                PageLabelStatusText.Text = UiText.T("页标签读取未完成：") + result.StopReason;
                return;
            }

            PageLabelEditor.LoadSource(result.PageLabels);
            PageLabelStatusText.Text = UiText.T("已读取。编辑区段并刷新预览后点击开始，生成独立PDF。");
        }
        finally
        {
            // Cleanup order: dispose the token source, clear the shared field only if a newer
            // import has not replaced it, release the gate lease, and touch the UI only when the
            // dispatcher is not shutting down, since the window may be closing.
            cancellation.Dispose();
            if (ReferenceEquals(_inputImportCancellation, cancellation))
                _inputImportCancellation = null;
            lease.Dispose();
            if (!Dispatcher.HasShutdownStarted)
            {
                SetBusy(false);
                RefreshStatus();
            }
        }
    }

    private void ComposePagesClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var selected = FilesGrid.SelectedItems.Cast<FileQueueItem>().ToArray();
        // Sources are taken from _files in queue order, not in the order rows were clicked, so
        // file numbers in the organizer match queue positions.
        var sources = _files.Where(selected.Contains).ToArray();
        // Needs at least two selected items, and every one must be a PDF; a single PDF goes
        // through OrganizePagesClick instead.
        if (sources.Length < 2 || sources.Any(item => !item.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, UiText.T("请在队列中选择至少两份PDF，文件编号按队列顺序。"), UiText.T("跨PDF页面编排"));
            return;
        }
        // Each file's effective password is its own or the shared box value; Distinct treats null
        // as one value. Example: three files without their own password and one shared box value
        // give one entry, which becomes passwords[0].
        var passwords = sources
            .Select(item => item.InputPassword ?? NormalizeSecret(InputPasswordBox.Password))
            .Distinct()
            .ToArray();
        if (passwords.Length > 1)
        {
            MessageBox.Show(
                this,
                UiText.T("本次编排的PDF须使用同一个输入密码；可先分别解密到新文件。"),
                UiText.T("跨PDF页面编排"));
            return;
        }
        var window = new PdfPageOrganizerWindow(
            sources.Select(item => item.Path).ToArray(),
            OutputFolderText.Text,
            ToolsFolderText.Text,
            passwords[0],
            GetOutputPolicy(),
            UseBridgeCheck.IsChecked == true) { Owner = this };
        window.ShowDialog();
    }

    private void OrganizePagesClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var file = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(item => item.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (file is null || !file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, UiText.T("请先添加并选择一份PDF。"), UiText.T("PDF页面整理"));
            return;
        }
        var window = new PdfPageOrganizerWindow(
            file.Path,
            OutputFolderText.Text,
            ToolsFolderText.Text,
            file.InputPassword ?? NormalizeSecret(InputPasswordBox.Password),
            GetOutputPolicy(),
            UseBridgeCheck.IsChecked == true)
        { Owner = this };
        window.ShowDialog();
    }

    private void PdfMultiSearchClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var selected = FilesGrid.SelectedItems.OfType<FileQueueItem>().ToArray();
        // Requires an explicit selection of 1 to 128 PDFs; unlike the single-file tools there is
        // no fallback to the first PDF in the queue.
        if (selected.Length is < 1 or > 128 || selected.Any(file => !file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, UiText.T("请在队列中明确选中1～128份PDF，再打开多文件检索。"), UiText.T("多文件PDF检索"));
            return;
        }
        // The shared password is normalized once and used for every selected file that has no
        // password of its own.
        var password = NormalizeSecret(InputPasswordBox.Password);
        var window = new PdfMultiSearchWindow(
            selected.Select(file => new PdfMultiSearchInput { Path = file.Path, Password = file.InputPassword ?? password }).ToArray())
        { Owner = this };
        window.ShowDialog();
    }

    private void InspectPdfClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var file = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(item => item.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (file is null || !file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, UiText.T("请先添加并选择一份PDF。"), UiText.T("PDF信息探测"));
            return;
        }
        var window = new PdfInspectionWindow(
            file.Path,
            file.InputPassword ?? NormalizeSecret(InputPasswordBox.Password),
            null)
        { Owner = this };
        window.ShowDialog();
    }

    private PdfSplitOptions? BuildPdfSplitOptions(ConversionOperation operation)
    {
        // Only BurstPdf uses split options; every other operation leaves them null on the request.
        if (operation != ConversionOperation.BurstPdf)
        {
            return null;
        }

        // The combo index is cast straight to the enum, so the combo's item order must follow the
        // order in which PdfSplitMode declares its values.
        var mode = (PdfSplitMode)PdfSplitModeCombo.SelectedIndex;
        // The count box is parsed only in PerPage mode and throws FormatException on text that is
        // not an integer; other modes get 1.
        var count = mode == PdfSplitMode.PerPage
            ? int.Parse(PdfSplitCountText.Text, System.Globalization.CultureInfo.InvariantCulture)
            : 1;
        // In Size mode the text is multiplied by 1024 and truncated: "2.5" gives 2560 and "0.3"
        // gives 307. Other modes get 1048576.
        var targetBytes = mode == PdfSplitMode.Size
            ? (long)(decimal.Parse(PdfSplitSizeText.Text, System.Globalization.CultureInfo.InvariantCulture) * 1024m)
            : 1024L * 1024L;
        var splitOptions = new PdfSplitOptions
        {
            Mode = mode,
            PagesPerPart = count,
            TargetBytes = targetBytes
        };
        // Validate runs before the PerPage shortcut below, so even the default-like case must pass
        // the policy's checks.
        PdfSplitPolicy.Validate(splitOptions);
        // PerPage with one page per part returns null, which leaves the request without split
        // options just as operations other than BurstPdf do.
        return splitOptions.Mode == PdfSplitMode.PerPage && splitOptions.PagesPerPart == 1
            ? null
            : splitOptions;
    }

    private void SelectPerPageOcrRegion(object sender, EventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var file = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(item => item.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (file is null || PerPageOcrEditor.Grid.SelectedItem is not OcrPageParameterRow row)
        {
            AppendLog(UiText.T("请先选择源PDF与逐页参数行。"));
            return;
        }
        IDisposable? runLease = null;
        try
        {
            // Thrown argument errors are caught below and written to the log as warnings instead
            // of a message box.
            if (PerPageOcrEditor.EnabledCheck.IsChecked != true)
                throw new ArgumentException(UiText.T("请启用逐页OCR参数。"));
            // Commits the pending cell edit and then the row edit so that row.Page and row.Dpi
            // hold what the user has just typed before they are parsed.
            PerPageOcrEditor.Grid.CommitEdit(DataGridEditingUnit.Cell, true);
            PerPageOcrEditor.Grid.CommitEdit(DataGridEditingUnit.Row, true);
            // A blank or non-numeric page throws here and is logged; no lease has been taken yet.
            var page = int.Parse(row.Page, System.Globalization.CultureInfo.InvariantCulture);
            // A blank DPI falls back to the general PDF image DPI from ParsePdfImageDpi.
            var dpi = string.IsNullOrWhiteSpace(row.Dpi)
                ? ParsePdfImageDpi()
                : int.Parse(row.Dpi, System.Globalization.CultureInfo.InvariantCulture);
            // The lease is taken only after parsing, and the finally block releases it and clears
            // the busy state only when it was actually acquired.
            runLease = _inputImportGate.TryEnter();
            if (runLease is null) return;
            SetBusy(true);
            var window = new OcrRegionSelectionWindow(
                file.Path,
                page,
                dpi,
                file.InputPassword ?? NormalizeSecret(InputPasswordBox.Password),
                ToolsFolderText.Text)
            { Owner = this };
            if (window.ShowDialog() == true)
            {
                // On confirmation the resolved DPI is written back too, so a blank DPI becomes
                // explicit and the stored region stays tied to the resolution it was drawn at.
                row.RecognitionRegion = window.Region;
                row.Dpi = dpi.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Refresh redraws the grid so the edited row shows the new region and DPI.
                PerPageOcrEditor.Grid.Items.Refresh();
            }
        }
        catch (Exception exception)
        {
            AppendLog(exception.Message, "Warning");
        }
        finally
        {
            if (runLease is not null) { runLease.Dispose(); SetBusy(false); }
        }
    }

    private PerPageOcrOptions? BuildPerPageOcrOptions(ConversionOperation operation)
    {
        // Unsupported operations get null; for supported ones the editor's Read result is returned
        // as is, and that result can itself be null.
        if (!PerPageOcrPolicy.Supports(operation)) return null;
        return PerPageOcrEditor.Read();
    }

    private void PreviewPerPageRotation(object sender, EventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var file = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(item => item.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (file is null || PerPageOcrEditor.Grid.SelectedItem is not OcrPageParameterRow row)
        {
            AppendLog(UiText.T("请先选择源PDF及逐页参数行。"));
            return;
        }
        IDisposable? runLease = null;
        try
        {
            // A null result from Read (per-page parameters disabled) is reported as an argument
            // error.
            var options = PerPageOcrEditor.Read()
                ?? throw new ArgumentException(UiText.T("请启用逐页OCR参数。"));
            var page = int.Parse(row.Page, System.Globalization.CultureInfo.InvariantCulture);
            // Single throws unless exactly one parameter entry has this page number, and a null
            // manual rotation is rejected, because a preview needs a fixed 0, 90, 180 or 270
            // degree angle.
            var rotation = options.Pages.Single(parameter => parameter.Page == page).ManualRotationDegrees
                ?? throw new ArgumentException(UiText.T("请选择明确的0/90/180/270度以预览覆盖。"));
            runLease = _inputImportGate.TryEnter();
            if (runLease is null) return;
            SetBusy(true);
            var window = new OcrRotationPreviewWindow(
                file.Path,
                page,
                rotation,
                file.InputPassword ?? NormalizeSecret(InputPasswordBox.Password),
                ToolsFolderText.Text)
            { Owner = this };
            window.ShowDialog();
        }
        catch (Exception exception)
        {
            AppendLog(exception.Message, "Warning");
        }
        finally
        {
            if (runLease is not null) { runLease.Dispose(); SetBusy(false); }
        }
    }

    private void PipelineClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        using var runLease = _batchRunGate.TryEnter();
        if (runLease is null) return;
        // The token source is handed to the pipeline window and published in _cancellation for as
        // long as the dialog is open.
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        try
        {
            SetBusy(true);
            var request = BuildRequest();
            var window = new PipelineWindow(request, UseBridgeCheck.IsChecked == true, cancellation, ParseTransientRetries())
            { Owner = this };
            window.ShowDialog();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("流程打开失败"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The shared field is cleared before the source is disposed by its using declaration,
            // then the lease is released and the busy state reset.
            _cancellation = null;
            runLease.Dispose();
            SetBusy(false);
            RefreshStatus();
        }
    }

    private void OpenPosterClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var file = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(f => f.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (file is null || !file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, UiText.T("请先选择一份PDF。"), UiText.T("海报分块"));
            return;
        }
        // Folder paths are trimmed before they go to the poster window, unlike the organizer
        // windows, which receive the raw text.
        var poster = new PdfPosterWindow(
            file.Path,
            file.InputPassword ?? NormalizeSecret(InputPasswordBox.Password),
            OutputFolderText.Text.Trim(),
            ToolsFolderText.Text.Trim())
        {
            Owner = this
        };
        poster.ShowDialog();
    }

    /// <summary>
    /// Opens the table-driven form filling for the selected PDF as template: one filled copy per
    /// data row, written under the output folder.
    /// </summary>
    private void OpenFormTableClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var file = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(f => f.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        // The window opens even without a PDF: the template path is then an empty string, and the
        // password falls back to the shared box value.
        new PdfFormTableWindow(
            file is not null && file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase) ? file.Path : "",
            file?.InputPassword ?? NormalizeSecret(InputPasswordBox.Password),
            OutputFolderText.Text.Trim(),
            ToolsFolderText.Text.Trim())
        { Owner = this }.ShowDialog();
    }

    private PowerPointPdfExportOptions? BuildPowerPointExportOptions(ConversionOperation operation)
    {
        // Options exist only for the two PowerPoint operations and only while the enable box is
        // checked; otherwise the request carries null.
        if (operation is not (ConversionOperation.PowerPointToPdf or ConversionOperation.PowerPointNotesToText)
            || PowerPointExportEnabledCheck.IsChecked != true)
        {
            return null;
        }
        // A blank slide box means null (no slide selection). Notes-to-text always uses one slide
        // per page in horizontal order, whatever the combos show; the combos' values are used only
        // for PDF export.
        var options = new PowerPointPdfExportOptions
        {
            Slides = string.IsNullOrWhiteSpace(PowerPointSlidesText.Text)
                ? null
                : PowerPointSlidesText.Text.Trim(),
            IncludeHiddenSlides = PowerPointHiddenCheck.IsChecked == true,
            Layout = operation == ConversionOperation.PowerPointNotesToText
                ? PowerPointPdfLayout.SlidePerPage
                : PowerPointLayoutCombo.SelectedItem is PowerPointPdfLayout layout
                    ? layout
                    : PowerPointPdfLayout.SlidePerPage,
            HandoutOrder = operation == ConversionOperation.PowerPointNotesToText
                ? PowerPointHandoutOrder.Horizontal
                : PowerPointHandoutOrderCombo.SelectedItem is PowerPointHandoutOrder order
                    ? order
                    : PowerPointHandoutOrder.Horizontal
        };
        // The policy validates a whole ConversionRequest, so the options are wrapped in a minimal
        // request with no inputs and placeholder directories; any exception it throws reaches the
        // caller.
        PowerPointPdfExportPolicy.Validate(new ConversionRequest
        {
            Operation = operation,
            InputFiles = Array.Empty<string>(),
            OutputDirectory = ".",
            ToolsDirectory = ".",
            PowerPointPdfOptions = options
        });
        return options;
    }

    private void ApplyPowerPointExportOptions(PowerPointPdfExportOptions? options)
    {
        // Reverses BuildPowerPointExportOptions: null unchecks the enable box and resets every
        // control to its default.
        PowerPointExportEnabledCheck.IsChecked = options is not null;
        PowerPointSlidesText.Text = options?.Slides ?? "";
        PowerPointHiddenCheck.IsChecked = options?.IncludeHiddenSlides ?? false;
        PowerPointLayoutCombo.SelectedItem = options?.Layout ?? PowerPointPdfLayout.SlidePerPage;
        PowerPointHandoutOrderCombo.SelectedItem = options?.HandoutOrder ?? PowerPointHandoutOrder.Horizontal;
    }

    private bool PreviewAndApplyPreset(ConversionPreset preset)
    {
        if (IsQueueBusy) return false;
        // Snapshot of the current settings taken before the dialog; the preview records its
        // fingerprint.
        var currentPreset = BuildPreset(UiText.T("当前参数"));
        var preview = ConversionPresetApplication.Preview(currentPreset, preset);
        // A null lease means other input work is running, and the preset is not applied.
        var inputLease = _inputImportGate.TryEnter();
        if (inputLease is null) return false;
        bool proceed;
        try
        {
            SetBusy(true);
            var window = new PresetApplicationWindow(preview) { Owner = this };
            proceed = window.ShowDialog() == true;
        }
        finally
        {
            inputLease.Dispose();
            SetBusy(false);
            RefreshStatus();
        }
        if (!proceed) return false;
        // If a window close was requested while the dialog was open, the preset is not applied.
        if (_closePending) return false;
        // Settings are fingerprinted again after the dialog; any change since the preview throws,
        // and the exception reaches the caller because this part is outside the try block.
        var latestFingerprint = ConversionPresetApplication.Fingerprint(BuildPreset(UiText.T("当前参数")));
        if (latestFingerprint != preview.CurrentFingerprint)
            throw new InvalidOperationException(UiText.T("当前参数在预览后发生变化，请重新加载预设。"));
        // Applies the preview's effective preset, not the raw preset passed in; conversion is not
        // started here.
        ApplyPreset(preview.EffectivePreset);
        AppendLog(UiText.T("预设参数已按差异预览确认应用；尚未开始转换。"));
        return true;
    }

    private string GetPresetName()
    {
        // Text typed in the combo wins; the selected preset's name is used only when the text is
        // blank, and a blank result throws.
        var name = PresetCombo.Text.Trim();
        if (string.IsNullOrWhiteSpace(name) && PresetCombo.SelectedItem is ConversionPreset selected)
            name = selected.Name;
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException(UiText.T("请输入预设名称。"));
        return name;
    }

    private ConversionPreset BuildPreset(string name)
    {
        // Built from every queue path, so the request and preset reflect all queued files, and its
        // fingerprint in PreviewAndApplyPreset covers every field copied here.
        var request = BuildRequest(_files.Select(file => file.Path).ToArray());
        // Most values come from the request, but the worker-process choice, retries, failure limit
        // and concurrency are read from their own controls. A field added here also changes what
        // PreviewAndApplyPreset counts as a change.
        return new ConversionPreset
        {
            Name = name,
            Operation = request.Operation,
            ToolsDirectory = request.ToolsDirectory,
            OutputDirectory = request.OutputDirectory,
            OutputFileName = request.OutputFileName,
            PageRange = request.PageRange,
            JpegQuality = request.JpegQuality,
            PowerPointPdfOptions = request.PowerPointPdfOptions,
            WordPdfOptions = request.WordPdfOptions,
            ExcelPdfOptions = request.ExcelPdfOptions,
            ImageTransformOptions = request.ImageTransformOptions,
            PerPageOcrOptions = request.PerPageOcrOptions,
            PdfManualTableOptions = request.PdfManualTableOptions,
            PdfDocxReadingOptions = request.PdfDocxReadingOptions,
            DocxFormattingOptions = request.DocxFormattingOptions,
            DocxImageOptions = request.DocxImageOptions,
            DocxLayoutMode = request.DocxLayoutMode,
            OutputNamingTemplate = request.OutputNamingTemplate,
            PdfRotationDegrees = request.PdfRotationDegrees,
            WatermarkText = request.WatermarkText,
            PdfWatermarkOptions = request.PdfWatermarkOptions,
            PdfSplitOptions = request.PdfSplitOptions,
            PdfNUpOptions = request.PdfNUpOptions,
            PdfCropOptions = request.PdfCropOptions,
            PdfBookmarkOptions = request.PdfBookmarkOptions,
            PdfMetadataOptions = request.PdfMetadataOptions,
            PdfRasterRedactionOptions = request.PdfRasterRedactionOptions,
            PdfFormFillOptions = request.PdfFormFillOptions,
            PdfAnnotationOptions = request.PdfAnnotationOptions,
            PdfFormFlattenOptions = request.PdfFormFlattenOptions,
            PdfTiffOptions = request.PdfTiffOptions,
            PdfRegionImageOptions = request.PdfRegionImageOptions,
            PdfAttachmentImportOptions = request.PdfAttachmentImportOptions,
            ImageContactSheetOptions = request.ImageContactSheetOptions,
            ImageStitchOptions = request.ImageStitchOptions,
            ImageJpegTargetOptions = request.ImageJpegTargetOptions,
            PdfAttachmentOptions = request.PdfAttachmentOptions,
            PdfPageLabelOptions = request.PdfPageLabelOptions,
            PdfTocOptions = request.PdfTocOptions,
            PdfImageDpi = request.PdfImageDpi,
            ImageGrayscale = request.ImageGrayscale,
            ImageFileNamePattern = request.ImageFileNamePattern,
            ImageFrameOrder = request.ImageFrameOrder,
            ImagePdfPaperSize = request.ImagePdfPaperSize,
            ImagePdfOrientation = request.ImagePdfOrientation,
            ImagePdfMarginMillimeters = request.ImagePdfMarginMillimeters,
            UseWorkerProcess = UseBridgeCheck.IsChecked == true,
            TransientRetries = ParseTransientRetries(),
            ConsecutiveFailureLimit = ParseConsecutiveFailureLimit(),
            MaxConcurrency = ParseMaxConcurrency(),
            OcrLanguage = request.OcrLanguage,
            OcrUserWordsFile = request.OcrUserWordsFile,
            OcrEnginePreference = request.OcrEnginePreference,
            OcrPreprocessingMode = request.OcrPreprocessingMode,
            OcrPdfMode = request.OcrPdfMode,
            OcrBlankPagePolicy = request.OcrBlankPagePolicy,
            OcrQualityPolicy = request.OcrQualityPolicy,
            OcrMinimumMeanConfidence = request.OcrMinimumMeanConfidence,
            WorkerTimeoutSeconds = request.WorkerTimeoutSeconds
        };
    }

}
