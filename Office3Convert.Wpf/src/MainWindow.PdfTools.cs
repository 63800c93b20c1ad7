/*
 * Runs the main window's PDF helper actions: loading annotations and bookmarks from a queued PDF,
 * binding attachment sources, importing and exporting bookmark plans, opening preview and utility
 * dialogs, and refreshing the environment capability report. Most handlers return early while the
 * queue or other UI work is busy, then pick the selected row or the first queued PDF. They take a
 * lease from _inputImportGate so that only one import-style action runs at a time, and they wrap
 * the work in SetBusy(true/false). The async loads store their token source and task in shared
 * fields, fingerprint the file before inspecting it and refuse results if the file changed
 * meanwhile. Capability refreshes use a generation counter so that only the newest result is
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// The selected row wins even if it is not a PDF; otherwise the first queued file with a PDF
    /// extension (case ignored) is used.
    /// </summary>
    private async void LoadAnnotationClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var item = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(file => file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (item == null)
        {
            AnnotationEditor.Status.Text = UiText.T("请先选择一份PDF。");
            return;
        }
        // TryEnter yields null while another import holds the gate, so the click is then ignored;
        // the lease is handed to the core method, which disposes it.
        var lease = _inputImportGate.TryEnter();
        if (lease == null) return;
        var cancellation = new CancellationTokenSource();
        _inputImportCancellation = cancellation;
        // The token source and the running task are stored in shared fields, and awaiting the task
        // here makes this async void handler finish only after the load.
        _inputImportTask = LoadAnnotationCoreAsync(item, lease, cancellation);
        await _inputImportTask;
    }

    /// <summary>
    /// Owns the lease and the token source it receives and disposes both on every exit path,
    /// including cancellation and failure.
    /// </summary>
    private async Task LoadAnnotationCoreAsync(
        FileQueueItem item, IDisposable lease, CancellationTokenSource cancellation)
    {
        try
        {
            SetBusy(true);
            // Capturing the fingerprint before the inspection lets the later MatchesCurrent check
            // catch a file that was rewritten while it was being inspected.
            var fingerprint = await Task.Run(() => ConversionInputFingerprint.Capture(item.Path), cancellation.Token);
            // The item's own stored password takes precedence over the shared password box, and
            // the limits bound the work to 10000 pages and 200000 text characters.
            var inspection = await PdfInspectionWorker.InspectAsync(item.Path,
                item.InputPassword ?? NormalizeSecret(InputPasswordBox.Password), new PdfInspectionOptions
                {
                    Mode = PdfInspectionMode.Annotations,
                    MaxPages = 10000,
                    MaxTextCharacters = 200000
                }, cancellation.Token);
            // Rechecked after the awaits so that a cancel requested during inspection shows the
            // cancelled status instead of presenting results.
            cancellation.Token.ThrowIfCancellationRequested();
            // Results are dropped while the window is closing, so the editor is not touched.
            if (_closePending)
            {
                return;
            }
            // The mismatch is raised as an IOException so that the general catch writes its
            // message into the editor status.
            if (!fingerprint.MatchesCurrent()) throw new IOException(UiText.T("源PDF已变化，请重新载入。"));
            AnnotationEditor.Present(inspection);
        }
        catch (OperationCanceledException)
        {
            AnnotationEditor.Status.Text = UiText.T("已取消载入。");
        }
        catch (Exception exception)
        {
            // Errors are shown as status text rather than rethrown, because the caller is an async
            // void event handler.
            AnnotationEditor.Status.Text = exception.Message;
        }
        finally
        {
            // The shared field is cleared only if it still points at this load's source, so a
            // newer import's source stays reachable for cancellation.
            if (ReferenceEquals(_inputImportCancellation, cancellation))
            {
                _inputImportCancellation = null;
            }
            cancellation.Dispose();
            lease.Dispose();
            // UI updates are skipped once the dispatcher is shutting down.
            if (!Dispatcher.HasShutdownStarted)
            {
                SetBusy(false);
                RefreshStatus();
            }
        }
    }

    private async void BindAttachmentImportClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var item = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(file =>
                file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        // Unlike the annotation loader, this handler also rejects a selected row whose extension
        // is not PDF.
        if (item is null || !item.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase))
        {
            AppendLog(UiText.T("请先添加并选择一份源PDF。")); return;
        }
        var lease = _inputImportGate.TryEnter(); if (lease is null) return;
        try
        {
            SetBusy(true);
            // Runs on a worker thread: the read-shared stream is used for the size check, which
            // rejects files over 268435456 bytes (256 MiB), and it stays open until Capture
            // returns, because the using declaration ends with the lambda.
            var digest = await Task.Run(() =>
            {
                using var source = new FileStream(
                    item.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (source.Length > 268435456) throw new NotSupportedException(
                    UiText.T("源PDF安全上限256MiB。"));
                return ConversionInputFingerprint.Capture(item.Path).Sha256;
            });
            // The editor receives only the SHA-256 digest of the source, not its path.
            AttachmentImportEditor.BindSource(digest);
            AppendLog(UiText.T(
                "已绑定所选源PDF；请选择本地附件并明确确认，生成前会重新核对内容指纹。"));
        }
        catch (Exception exception) { AppendLog(exception.Message); }
        finally { lease.Dispose(); SetBusy(false); }
    }

    /// <summary>
    /// Shows the attachment picker modally while holding the gate; this handler has no catch, so
    /// exceptions from the dialog leave through the finally.
    /// </summary>
    private void PdfAttachmentsClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var item = FilesGrid.SelectedItem as FileQueueItem ??
            _files.FirstOrDefault(file => file.Extension.Equals("PDF",
                StringComparison.OrdinalIgnoreCase));
        if (item is null || !item.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase))
        {
            AppendLog(UiText.T("请先添加并选择一份PDF。")); return;
        }
        var lease = _inputImportGate.TryEnter(); if (lease is null) return;
        try
        {
            SetBusy(true);
            var dialog = new PdfAttachmentWindow(item.Path,
                item.InputPassword ?? NormalizeSecret(InputPasswordBox.Password))
            { Owner = this };
            // A cancelled dialog returns through the finally, which releases the lease and leaves
            // the previous _attachmentOptions in place.
            if (dialog.ShowDialog() != true) return;
            _attachmentOptions = dialog.Selection;
        }
        finally { lease.Dispose(); SetBusy(false); }
        // Runs only after a confirmed dialog, and after the finally has released the lease and
        // cleared the busy state.
        SelectOperation(ConversionOperation.ExtractPdfAttachments);
        AppendLog(UiText.F(
            $"已明确选择{_attachmentOptions.Indices.Count}个PDF附件，点击开始执行导出。"));
    }

    private void ImportBookmarks(object sender, EventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        using var dialog = new WinForms.OpenFileDialog();
        dialog.Filter = UiText.T("书签CSV/JSON|*.csv;*.json");
        dialog.CheckFileExists = true;
        if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;
        // Any failure while reading or confirming the file is shown in the bookmark status text.
        try { ImportBookmarkFile(dialog.FileName); }
        catch (Exception exception) { BookmarkStatusText.Text = exception.Message; }
    }

    private void ImportBookmarkFile(string path)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var lease = _inputImportGate.TryEnter();
        if (lease is null) return;
        try
        {
            SetBusy(true);
            // Read gets the page count from the last successful bookmark load, which is null when
            // no PDF has been loaded or after ApplyPdfBookmarkOptions.
            var options = PdfBookmarkInterchange.Read(path, _loadedBookmarkPageCount);
            // The editor is replaced only when the confirmation window returns true; otherwise the
            // current plan is kept.
            if (new BookmarkImportWindow(options) { Owner = this }.ShowDialog() == true)
            {
                BookmarkEditor.Load(options);
                BookmarkStatusText.Text = UiText.F(
                    $"已明确导入{options.Entries.Count}项，尚未修改PDF。");
            }
        }
        finally { lease.Dispose(); SetBusy(false); }
    }

    private void ExportBookmarks(object sender, EventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        using var dialog = new WinForms.SaveFileDialog();
        dialog.Filter = UiText.T("书签CSV|*.csv|书签JSON|*.json");
        dialog.DefaultExt = "csv";
        dialog.AddExtension = true;
        if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;
        try { ExportBookmarkFile(dialog.FileName); }
        catch (Exception exception) { BookmarkStatusText.Text = exception.Message; }
    }

    /// <summary>
    /// The current editor plan is validated against the loaded page count before Write is called,
    /// so a plan that Validate rejects throws before anything is exported.
    /// </summary>
    private void ExportBookmarkFile(string path)
    {
        var options = BookmarkEditor.Read();
        PdfBookmarkPolicy.Validate(options, _loadedBookmarkPageCount);
        PdfBookmarkInterchange.Write(path, options);
        BookmarkStatusText.Text = UiText.F(
            $"已导出{options.Entries.Count}项书签计划。");
    }

    /// <summary>
    /// Returns null for any other operation, so only bookmark editing pays for the freshness check.
    /// </summary>
    private PdfBookmarkOptions? BuildPdfBookmarkOptions(ConversionOperation operation)
    {
        if (operation != ConversionOperation.EditPdfBookmarks) return null;
        var source = _loadedBookmarkSource;
        // A null source means the plan did not come from a loaded PDF, so there is nothing to
        // compare; otherwise the PDF the bookmarks came from must still match its fingerprint.
        if (source != null && !source.MatchesCurrent())
        {
            throw new IOException(UiText.T("载入书签后源PDF已变化，请重新载入。"));
        }
        return BookmarkEditor.Read();
    }

    /// <summary>
    /// Clears the source fingerprint and page count, because an applied plan is not tied to a
    /// loaded PDF; later builds skip the freshness check and imports and exports pass a null page
    /// count.
    /// </summary>
    private void ApplyPdfBookmarkOptions(PdfBookmarkOptions options)
    {
        _loadedBookmarkSource = null;
        _loadedBookmarkPageCount = null;
        BookmarkEditor.Load(options);
    }

    private async void LoadBookmarksClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork)
        {
            return;
        }
        var item = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(file =>
                file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (item is null || !item.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase))
        {
            BookmarkStatusText.Text = UiText.T("请先添加并选择一份PDF。"); return;
        }
        try
        {
            await LoadPdfBookmarksAsync(item.Path,
                item.InputPassword ?? NormalizeSecret(InputPasswordBox.Password));
        }
        catch (Exception exception) { BookmarkStatusText.Text = exception.Message; }
    }

    /// <summary>
    /// Returns a completed task instead of throwing when the queue is busy or the gate is held, so
    /// an awaiting caller sees a silent no-op.
    /// </summary>
    private Task LoadPdfBookmarksAsync(string path, string? password)
    {
        if (IsQueueBusy)
        {
            return Task.CompletedTask;
        }
        var lease = _inputImportGate.TryEnter();
        if (lease is null)
        {
            return Task.CompletedTask;
        }
        var cancellation = new CancellationTokenSource();
        _inputImportCancellation = cancellation;
        // The load is stored as _inputImportTask in the same way as the annotation load, sharing
        // the same token-source field.
        return _inputImportTask = LoadPdfBookmarksCoreAsync(
            path, password, lease, cancellation);
    }

    private async Task LoadPdfBookmarksCoreAsync(
        string path, string? password, IDisposable lease, CancellationTokenSource cancellation)
    {
        try
        {
            SetBusy(true);
            var fingerprint = await Task.Run(
                () => ConversionInputFingerprint.Capture(path), cancellation.Token);
            var inspection = await PdfInspectionWorker.InspectAsync(path, password,
                new PdfInspectionOptions { Mode = PdfInspectionMode.Bookmarks, MaxPages = 10000 },
                cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (_closePending)
            {
                return;
            }
            // A partial, unreadable or missing bookmark result is refused rather than loaded as an
            // incomplete plan; the inspector's StopReason is appended to the message.
            if (inspection.Partial || !inspection.Readable || inspection.Bookmarks == null)
            {
                throw new InvalidDataException(UiText.T("书签读取未完成：")
                    + inspection.StopReason);
            }
            if (!fingerprint.MatchesCurrent())
            {
                throw new IOException(UiText.T("载入期间源PDF已变化。"));
            }
            // When some targets cannot be represented, they are listed in the import window for
            // information only and the editor keeps its current plan; the dialog result is
            // ignored.
            if (inspection.Bookmarks.HasUnsupportedTargets)
            {
                var details = new BookmarkImportWindow(inspection.Bookmarks) { Owner = this };
                details.ShowDialog();
                BookmarkStatusText.Text = UiText.T(
                    "不支持目标已单独列出；当前计划保持，未猜测目标页。");
                return;
            }
            var editable = inspection.Bookmarks.ToEditablePlan();
            BookmarkEditor.Load(editable);
            // The fingerprint and page count are recorded only after a successful load and are
            // read later by BuildPdfBookmarkOptions and by bookmark import and export.
            _loadedBookmarkSource = fingerprint;
            _loadedBookmarkPageCount = inspection.Bookmarks.PageCount;
            BookmarkStatusText.Text = UiText.F(
                $"已载入{editable.Entries.Count}项本地书签，尚未生成新PDF。");
        }
        finally
        {
            if (ReferenceEquals(_inputImportCancellation, cancellation))
            {
                _inputImportCancellation = null;
            }
            cancellation.Dispose();
            lease.Dispose();
            if (!Dispatcher.HasShutdownStarted)
            {
                SetBusy(false);
                RefreshStatus();
            }
        }
    }

    private void ApplyProductBranding(string version)
    {
        // Does nothing unless the product policy is enabled; the 172 width and the wrapping keep
        // the tagline within the header title column.
        if (!BatchFolioProductPolicy.Enabled) return;
        Title = "BatchFolio " + version;
        HeaderBrandText.Text = "BatchFolio";
        HeaderLogoText.Text = "BF";
        HeaderTitle.Width = 172;
        HeaderTaglineText.TextWrapping = TextWrapping.Wrap;
        HeaderTaglineText.MaxWidth = 172;
    }

    private void UpdateQualityText()
    {
        // Math.Round uses banker's rounding, so 84.5 shows "84" and 85.5 shows "86"; the invariant
        // culture keeps the digits locale-independent.
        JpegQualityText.Text = ((int)Math.Round(JpegQualitySlider.Value)).ToString(CultureInfo.InvariantCulture);
    }

    private async void RefreshCapabilities()
    {
        // Each call increments the generation and swaps in its own token source, cancelling the
        // previous refresh; a refresh that finishes late sees the newer generation and discards
        // its results.
        var generation = Interlocked.Increment(ref _capabilityRefreshGeneration);
        var cancellation = new CancellationTokenSource();
        Interlocked.Exchange(ref _capabilityRefreshCancellation, cancellation)?.Cancel();
        // Clearing the report marks every operation as not yet checked while detection runs: the
        // environment state is set to false with no reason.
        _activeCapabilityReport = null;
        UpdateOperationAvailability(null);

        var useWorker = UseBridgeCheck.IsChecked == true;
        // In worker mode DetectWorkerCapabilitiesAsync throws when no bridge is found, so the path
        // is not null by the time the status row uses it.
        string? bridgePath = LegacyBridgeLocator.FindDefault();
        try
        {
            var report = useWorker
                ? await DetectWorkerCapabilitiesAsync(ToolsFolderText.Text.Trim(), cancellation.Token)
                : DetectCapabilities();
            var capabilities = report.Items
                .Select(capability => new CapabilityViewItem(capability)).ToList();
            if (useWorker)
            {
                // A second health probe supplies the process architecture and framework
                // description shown in the extra worker row.
                var health = await _workerHealthProbe.ProbeTypedAsync(
                    bridgePath, ToolsFolderText.Text.Trim(), cancellation.Token);
                capabilities.Add(new CapabilityViewItem(new CapabilityStatus(
                    "Office3Convert.LegacyBridge.exe",
                    "Worker process",
                    CapabilityState.Available,
                    bridgePath + " | " + health.ProcessArchitecture + " | "
                        + health.FrameworkDescription)));
            }

            // Results are discarded if a newer refresh started or this one was cancelled; the
            // early return also skips the RefreshStatus call at the end.
            if (generation != Volatile.Read(ref _capabilityRefreshGeneration)
                || cancellation.IsCancellationRequested)
            {
                return;
            }
            _activeCapabilityReport = report;
            UpdateOperationAvailability(report);
            _capabilities.Clear();
            foreach (var capability in capabilities) _capabilities.Add(capability);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            // A failure from a superseded refresh is ignored, so it cannot overwrite the newer
            // refresh's list.
            if (generation != Volatile.Read(ref _capabilityRefreshGeneration)) return;
            _capabilities.Clear();
            _activeCapabilityReport = null;
            UpdateOperationAvailability(null,
                UiText.T("环境检测失败：") + exception.GetBaseException().Message);
            _capabilities.Add(new CapabilityViewItem(new CapabilityStatus(
                "Office3Convert.LegacyBridge.exe",
                "Worker process",
                CapabilityState.Missing,
                exception.GetBaseException().Message)));
        }
        finally
        {
            // The field is reset only if it still holds this call's source, so a newer refresh's
            // source is not lost before this one is disposed.
            Interlocked.CompareExchange(ref _capabilityRefreshCancellation, null, cancellation);
            cancellation.Dispose();
        }
        RefreshStatus();
    }

    /// <summary>
    /// The first argument is true once a report or a failure exists; with a failure, every option
    /// gets the same reason, otherwise each option gets the report's reason for its operation, and
    /// with neither it is (false, null).
    /// </summary>
    private void UpdateOperationAvailability(
        CapabilityReport? report, string? failure = null)
    {
        foreach (var option in OperationCombo.Items.OfType<OperationOption>())
        {
            option.SetEnvironmentState(report != null || failure != null,
                failure ?? report?.GetUnavailableReason(option.Operation));
        }
    }

    /// <summary>
    /// Throws when the bridge is missing, the probe fails, or no capabilities come back;
    /// ConfigureAwait(true) keeps the continuation on the UI context.
    /// </summary>
    private async Task<CapabilityReport> DetectWorkerCapabilitiesAsync(
        string toolsDirectory, CancellationToken cancellationToken)
    {
        var bridgePath = LegacyBridgeLocator.FindDefault()
            ?? throw new InvalidOperationException(
                UiText.T("未找到 Worker 程序，请先构建解决方案。"));
        var health = await _workerHealthProbe.ProbeTypedAsync(
            bridgePath, toolsDirectory, cancellationToken).ConfigureAwait(true);
        if (!health.Succeeded || health.Capabilities == null)
        {
            throw new InvalidOperationException(
                health.CapabilityError ?? UiText.T("Worker 能力检测失败。"));
        }
        return health.Capabilities;
    }

    private async Task<ConversionResult> RunThroughBridgeAsync(
        ConversionRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        string bridgePath = LegacyBridgeLocator.FindDefault()
            ?? throw new InvalidOperationException(
                UiText.T("未找到 Worker 程序，请先构建完整解决方案。"));
        // Fails before any conversion starts when no worker executable is found.
        return await _bridgeClient.ConvertAsync(request, bridgePath, progress, cancellationToken);
    }

    private CapabilityReport DetectCapabilities()
    {
        var toolsDirectory = ToolsFolderText.Text.Trim();
        var legacyProjectDirectory = ResolveLegacyProjectDirectory(toolsDirectory);
        return _capabilityDetector.Detect(legacyProjectDirectory, toolsDirectory);
    }

    /// <summary>
    /// A tools folder named CMD (case ignored) that has a parent maps to that parent, so
    /// "C:\Kit\CMD" gives "C:\Kit"; a blank value or any other name falls back to
    /// AppContext.BaseDirectory.
    /// </summary>
    private static string ResolveLegacyProjectDirectory(string toolsDirectory)
    {
        if (!string.IsNullOrWhiteSpace(toolsDirectory))
        {
            var directory = new DirectoryInfo(toolsDirectory);
            if (string.Equals(directory.Name, "CMD", StringComparison.OrdinalIgnoreCase)
                && directory.Parent != null)
            {
                return directory.Parent.FullName;
            }
        }

        return AppContext.BaseDirectory;
    }

    private void ComparisonAlignmentClick(object sender, RoutedEventArgs args)
    {
        // Only the batch run gate is checked here; the alignment window gets just the output
        // folder.
        if (_batchRunGate.IsBusy) return;
        new PdfComparisonAlignmentWindow(OutputFolderText.Text) { Owner = this }.ShowDialog();
    }

    private void CompressionPreviewClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var item = FilesGrid.SelectedItem as FileQueueItem ??
            _files.FirstOrDefault(file => file.Extension == "PDF");
        if (item == null || item.Extension != "PDF")
        {
            MessageBox.Show(this, UiText.T("请先添加并选择一份PDF。"), UiText.T("压缩预览"));
            return;
        }
        try
        {
            // Passes a snapshot of the current settings; a failure such as ParsePdfImageDpi
            // throwing is shown in a message box instead of opening the dialog.
            var dialog = new PdfCompressionWindow(item.Path, OutputFolderText.Text, ToolsFolderText.Text,
                item.InputPassword ?? NormalizeSecret(InputPasswordBox.Password),
                GetOutputPolicy(), UseBridgeCheck.IsChecked == true,
                ParsePdfImageDpi(), (int)Math.Round(JpegQualitySlider.Value))
            { Owner = this };
            dialog.ShowDialog();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("无法打开压缩预览"));
        }
    }

    private void ContentDuplicatesClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var gate = _inputImportGate.TryEnter();
        if (gate is null) return;
        // The queue is snapshotted so that removals apply only if the queue is unchanged when the
        // dialog returns.
        var snapshot = _files.ToArray();
        var cancellation = new CancellationTokenSource();
        _inputImportCancellation = cancellation;
        try
        {
            SetBusy(true);
            using var dialog = new ContentDuplicateWindow(
                snapshot.Select(file => file.Path).ToArray(), cancellation.Token)
            { Owner = this };
            if (dialog.ShowDialog() != true || _closePending) return;
            // SequenceEqual compares the queue item by item with the snapshot, so any add, remove
            // or reorder made meanwhile aborts the removal.
            if (!_files.SequenceEqual(snapshot)) throw new InvalidOperationException(
                UiText.T("队列已变化，请重新检测重复项。"));
            // Matching ignores case and normalizes each queued path with Path.GetFullPath, so
            // relative and full forms of the same file compare equal.
            var remove = dialog.RemovedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in snapshot.Where(file =>
                remove.Contains(Path.GetFullPath(file.Path))))
            {
                // The stored password is cleared before the item leaves the queue.
                file.SetInputPassword(null);
                _files.Remove(file);
            }
            RefreshStatus();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message,
                UiText.T("内容查重未完成"));
        }
        finally
        {
            if (ReferenceEquals(_inputImportCancellation, cancellation))
            {
                _inputImportCancellation = null;
            }
            cancellation.Dispose();
            gate.Dispose();
            if (!Dispatcher.HasShutdownStarted) SetBusy(false);
        }
    }

    private PdfCropOptions? BuildPdfCropOptions(ConversionOperation operation)
    {
        if (operation != ConversionOperation.CropPdfMargins) return null;
        return CropEditor.Read();
    }

    private void CropPreviewClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var item = FilesGrid.SelectedItem as FileQueueItem ??
            _files.FirstOrDefault(file => file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (item == null || !item.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, UiText.T("请先添加并选择一份PDF。"), UiText.T("裁白边预览"));
            return;
        }
        try
        {
            // BuildRequest reflects the current UI options for this single file.
            var request = BuildRequest(new[] { item.Path });
            if (item.InputPassword != null)
            {
                // When the item has its own password, a minimal request carrying it goes through
                // the bridge secret serialization and is applied onto the built request, so the
                // preview uses the item's password.
                request = BridgeJson.ApplySecrets(request, BridgeJson.SerializeSecrets(new ConversionRequest
                {
                    Operation = request.Operation,
                    InputFiles = request.InputFiles,
                    OutputDirectory = request.OutputDirectory,
                    ToolsDirectory = request.ToolsDirectory,
                    InputPassword = item.InputPassword
                }));
            }
            var dialog = new PdfCropPreviewWindow(request, UseBridgeCheck.IsChecked == true)
            {
                Owner = this
            };
            dialog.ShowDialog();
            // Auto-crop options the preview applied are loaded into the editor; null leaves the
            // editor as it was.
            var detected = dialog.AppliedAutoCropOptions;
            if (detected != null) CropEditor.Load(detected);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("裁白边预览失败"));
        }
    }

    private void DataDirectoryClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork)
        {
            return;
        }
        var gate = _inputImportGate.TryEnter();
        if (gate is null) return;
        try
        {
            SetBusy(true);
            // The gate stays held while the modal window is open, so no import-style action can
            // start meanwhile.
            new DataDirectoryWindow(null, null) { Owner = this }.ShowDialog();
        }
        finally
        {
            gate.Dispose();
            SetBusy(false);
            RefreshStatus();
        }
    }

    private void DeliveryManifestClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var gate = _inputImportGate.TryEnter();
        if (gate is null) return;
        try
        {
            SetBusy(true);
            // The manifest window opens on the current output folder text, and the gate is held
            // until it closes.
            new DeliveryManifestWindow(OutputFolderText.Text) { Owner = this }.ShowDialog();
        }
        finally
        {
            gate.Dispose();
            SetBusy(false);
            RefreshStatus();
        }
    }

    /// <summary>
    /// Returns null for operations that the formatting policy does not support, so the editor is
    /// read only when it applies.
    /// </summary>
    private DocxFormattingOptions? BuildDocxFormattingOptions(ConversionOperation operation)
    {
        if (!DocxFormattingPolicy.Supports(operation)) return null;
        return DocxFormattingEditor.Read();
    }

    private DocxImageOptions? BuildDocxImageOptions(ConversionOperation operation)
    {
        if (!DocxImagePolicy.Supports(operation)) return null;
        return DocxImageEditor.Read();
    }

    private PdfDocxReadingOptions? BuildPdfDocxReadingOptions(
        ConversionOperation operation)
    {
        if (!PdfDocxReadingPolicy.Supports(operation)) return null;
        // The real options demand the editor's confirmation, unlike the preview path below.
        return DocxReadingEditor.Read(requireConfirmation: true);
    }

    private void DocxReadingPreviewClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var item = (FilesGrid.SelectedItem as FileQueueItem)
            ?? _files.FirstOrDefault();
        if (item == null)
        {
            MessageBox.Show(this, UiText.T("请先添加并选择PDF。"),
                UiText.T("DOCX阅读区域"));
            return;
        }
        try
        {
            // The preview reads the options without requiring confirmation, which is given in the
            // preview itself. Building the real options requires it.
            var options = DocxReadingEditor.Read(requireConfirmation: false);
            var request = new ConversionRequest
            {
                Operation = ConversionOperation.PdfToDocx,
                InputFiles = new[] { item.Path },
                OutputDirectory = OutputFolderText.Text.Trim(),
                ToolsDirectory = ToolsFolderText.Text.Trim(),
                InputPassword = item.InputPassword
                    ?? NormalizeSecret(InputPasswordBox.Password)
            };
            var dialog = new PdfDocxReadingRegionWindow(request, options)
            {
                Owner = this
            };
            // The editor is updated only when the region window is confirmed.
            if (dialog.ShowDialog() == true)
            {
                DocxReadingEditor.Load(dialog.SelectedOptions);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("DOCX阅读区域"));
        }
    }

}
