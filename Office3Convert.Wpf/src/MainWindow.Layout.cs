/*
 * Holds the main window's keyboard shortcuts, its responsive layout, its shutdown handling and its
 * launchers for the PDF and OCR tool windows. Resizing and panel switching both go through
 * UpdateNarrowLayout, which reads the current size and the _narrowSettingsVisible flag. Longer
 * tool actions share _inputImportGate and _inputImportCancellation with the import code, so only
 * one runs at a time and closing the window can cancel it. HasActiveUiWork combines these with the
 * batch gate; closing waits on it, and the tool handlers use it to refuse starting while other
 * work is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Office3Convert.Core;
using Color = System.Windows.Media.Color;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace Office3Convert.Wpf;

public partial class MainWindow
{
    private void QueueSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => RefreshQueueMoveButtons();

    private void RefreshQueueMoveButtons()
    {
        if (MoveUpButton is null || MoveDownButton is null || FilesGrid is null)
            return;
        // Maps each selected row to its queue index and drops rows no longer in _files, which
        // IndexOf reports as -1.
        var selected = FilesGrid.SelectedItems.Cast<FileQueueItem>().Select(file => _files.IndexOf(file)).Where(index => index >= 0).ToHashSet();
        // A move is possible only if some selected item has an unselected neighbour on that side.
        // For example, selection {0,1} disables Move Up, while {2} enables it. Both buttons stay
        // disabled while the queue is busy.
        MoveUpButton.IsEnabled = !IsQueueBusy && selected.Any(index => index > 0 && !selected.Contains(index - 1));
        MoveDownButton.IsEnabled = !IsQueueBusy && selected.Any(index => index < _files.Count - 1 && !selected.Contains(index + 1));
    }
    private void InitializeKeyboardAndLayout()
    {
        WindowUsability.Attach(this);
        // Also listening to the content root's size below covers cases where the client area
        // changes but the window size does not.
        SizeChanged += (_, _) => UpdateNarrowLayout();
        Loaded += (_, _) =>
        {
            UpdateNarrowLayout();
            // Gives keyboard users a starting point only when nothing else has already taken
            // focus.
            if (Keyboard.FocusedElement is null) AddFilesButton.Focus();
        };
        if (Content is FrameworkElement content) content.SizeChanged += (_, _) => UpdateNarrowLayout();
        PreviewKeyDown += (_, args) =>
        {
            var modifiers = Keyboard.Modifiers;
            // With Alt held, or for F10, WPF reports Key.System and puts the real key in
            // SystemKey. The F10 check uses this normalized value, while the Ctrl and plain
            // shortcuts compare args.Key directly.
            var key = args.Key == Key.System ? args.SystemKey : args.Key;
            if (modifiers == ModifierKeys.Control && args.Key == Key.O)
            {
                args.Handled = true;
                // The shortcut is marked handled even when the button is disabled, so the key
                // never reaches the focused control.
                if (AddFilesButton.IsEnabled) AddFilesClick(this, new RoutedEventArgs());
                return;
            }
            if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && args.Key == Key.O)
            {
                args.Handled = true;
                if (AddFolderButton.IsEnabled) AddFolderClick(this, new RoutedEventArgs());
                return;
            }
            if (modifiers == ModifierKeys.Control && args.Key == Key.Return)
            {
                args.Handled = true;
                if (StartButton.IsEnabled) StartClick(this, new RoutedEventArgs());
                return;
            }
            // Escape is consumed only when there is something to cancel; otherwise it still
            // reaches open popups and editors.
            if (modifiers == ModifierKeys.None && args.Key == Key.Escape && CancelButton.IsEnabled)
            {
                args.Handled = true;
                CancelClick(this, new RoutedEventArgs());
                return;
            }
            if (modifiers == ModifierKeys.Control && args.Key == Key.L)
            {
                args.Handled = true;
                // The queue panel is shown first, because in the narrow layout the filter box may
                // sit in a collapsed panel.
                ShowQueuePanel();
                QueueFilterText.Focus();
                return;
            }
            if (modifiers == ModifierKeys.None && key == Key.F10)
            {
                args.Handled = true;
                MainToolsExpander.IsExpanded = !MainToolsExpander.IsExpanded;
                return;
            }
            if (modifiers == ModifierKeys.None && args.Key == Key.F6)
            {
                args.Handled = true;
                if (!IsQueueBusy) SwitchPanelClick(this, new RoutedEventArgs());
                return;
            }
            // Alt+O and Alt+D arrive as system keys, so SystemKey is checked here rather than Key.
            if (modifiers == ModifierKeys.Alt && args.SystemKey is Key.D or Key.O)
            {
                args.Handled = true;
                if (IsQueueBusy) return;
                ShowMainSettingsPane();
                if (args.SystemKey == Key.O) OperationCombo.Focus(); else OutputFolderText.Focus();
            }
        };
        // Gives the named controls accessible names for screen readers. A name that FindName
        // cannot resolve is skipped rather than failing.
        foreach (var pair in new Dictionary<string, string>
        {
            ["OperationCombo"] = UiText.T("转换操作"),
            ["OutputFolderText"] = UiText.T("输出目录"),
            ["OutputNameText"] = UiText.T("输出文件名"),
            ["PageRangeText"] = UiText.T("页范围"),
            ["ToolsFolderText"] = UiText.T("工具目录"),
            ["InputPasswordBox"] = UiText.T("默认输入密码"),
            ["OwnerPasswordBox"] = UiText.T("PDF所有者密码"),
            ["UserPasswordBox"] = UiText.T("PDF打开密码"),
            ["QueueFilterText"] = UiText.T("按文件名筛选队列"),
            ["QueueStatusFilter"] = UiText.T("按状态筛选队列"),
            ["FilesGrid"] = UiText.T("转换文件队列")
        })
            if (FindName(pair.Key) is DependencyObject element)
                System.Windows.Automation.AutomationProperties.SetName(element, pair.Value);
        FooterText.ToolTip = UiText.T("Ctrl+O 添加文件；Ctrl+Shift+O 添加文件夹；Alt+O 转换操作；Alt+D 输出目录；Ctrl+L 筛选队列；F6 切换队列与设置；F10 更多工具；Ctrl+Enter 开始；Esc 取消当前操作。");
    }

    private void UpdateNarrowLayout()
    {
        // Measures the content root when there is one, so the window frame is not counted in the
        // width.
        var availableWidth = Content is FrameworkElement root ? root.ActualWidth : ActualWidth;
        var narrow = availableWidth < 1100;
        // Below 600 pixels of content height, margins shrink and secondary status text is
        // collapsed to save vertical space.
        var shortHeight = Content is FrameworkElement height && height.ActualHeight < 600;
        MainBody.Margin = shortHeight ? new Thickness(4) : new Thickness(20, 18, 20, 18);
        QueueContentGrid.Margin = shortHeight ? new Thickness(4) : new Thickness(18);
        QueueHeading.Margin = new Thickness(0, 0, 0, shortHeight ? 0 : 14);
        QueueActionsBorder.Padding = shortHeight ? new Thickness(8, 2, 8, 2) : new Thickness(12, 9, 12, 9);
        BatchTimingText.Visibility = QueueFilterSummary.Visibility = shortHeight ? Visibility.Collapsed : Visibility.Visible;
        // When the timing line is hidden, its text stays reachable as a tooltip on the progress
        // text.
        BatchProgressText.ToolTip = shortHeight ? BatchTimingText.Text : null;
        QueueSubtitle.Visibility = shortHeight ? Visibility.Collapsed : Visibility.Visible;
        // The expanders are reset only when the narrow threshold is crossed, so a user's manual
        // expand or collapse survives ordinary resizing.
        if (_wasNarrow != narrow)
        {
            MainToolsExpander.IsExpanded = QueueActionsExpander.IsExpanded = !narrow;
            _wasNarrow = narrow;
        }
        HeaderLogo.Visibility = HeaderTitle.Visibility = availableWidth < 800 ? Visibility.Collapsed : Visibility.Visible;
        SwitchPanelButton.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
        // In narrow mode the splitter and settings columns shrink to zero and the settings pane
        // moves into column 0. The queue and settings then take turns there, chosen by
        // _narrowSettingsVisible. For example, at width 950 with settings selected, the drop zone
        // collapses and the settings pane fills the body.
        MainBody.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 14);
        MainBody.ColumnDefinitions[2].Width = new GridLength(narrow ? 0 : 430);
        MainBody.ColumnDefinitions[2].MinWidth = narrow ? 0 : 300;
        Grid.SetColumn(MainSettingsPane, narrow ? 0 : 2);
        // In wide mode both panels are always visible, whatever _narrowSettingsVisible says.
        QueueDropZone.Visibility = narrow && _narrowSettingsVisible ? Visibility.Collapsed : Visibility.Visible;
        MainSettingsPane.Visibility = !narrow || _narrowSettingsVisible ? Visibility.Visible : Visibility.Collapsed;
        MainBodySplitter.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        SwitchPanelButton.Content = _narrowSettingsVisible ? UiText.T("切换到队列 (F6)") : UiText.T("切换到设置 (F6)");
    }
    private void ShowMainSettingsPane() { _narrowSettingsVisible = true; UpdateNarrowLayout(); }
    private void ShowQueuePanel() { _narrowSettingsVisible = false; UpdateNarrowLayout(); }
    private void SwitchPanelClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy)
            return;
        _narrowSettingsVisible = !_narrowSettingsVisible;
        UpdateNarrowLayout();
        // Focus moves into the panel just revealed, so keyboard users are not left on a control
        // that was just hidden.
        if (_narrowSettingsVisible) OperationCombo.Focus(); else FilesGrid.Focus();
    }

    private void InterfaceLanguageClick(object sender, RoutedEventArgs e)
    {
        new LanguageWindow { Owner = this }.ShowDialog();
    }
    /// <summary>
    /// True while a batch or import holds its gate, while a cancellation source is still set, or
    /// while the import task has not finished.
    /// </summary>
    private bool HasActiveUiWork => _batchRunGate.IsBusy || _inputImportGate.IsBusy || _cancellation is not null || _inputImportCancellation is not null || (_inputImportTask is { IsCompleted: false });
    private void MainWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The fast path runs when nothing is active, or on the second Close() call made once the
        // work has stopped. It saves the queue, stops the save timer and clears passwords before
        // the window goes away.
        _scheduleWindow?.Stop();
        if (_allowCloseAfterCancel || !HasActiveUiWork)
        {
            SaveQueueSnapshot(null);
            _queueSaveTimer?.Stop();
            ClearSensitivePasswords();
            return;
        }
        // Otherwise the close is refused for now. _closePending makes repeated close attempts
        // return here instead of starting more waiters.
        e.Cancel = true;
        if (_closePending)
            return;
        _closePending = true;
        // A paused run is resumed before it is cancelled, so it is not left waiting while the
        // window waits for it to stop.
        _runControl?.Resume();
        _cancellation?.Cancel();
        _inputImportCancellation?.Cancel();
        SetBusy(true);
        _ = CloseAfterActiveRunStopsAsync();
    }

    private async Task CloseAfterActiveRunStopsAsync()
    {
        // The configured grace period is clamped to 5–300 seconds, so a setting of 2 waits 5
        // seconds and 600 waits 300.
        var gracePeriod = TimeSpan.FromSeconds(WpfCompatibility.Clamp(_initialSettings.ShutdownGracePeriodSeconds, 5, 300));
        var timer = Stopwatch.StartNew();
        while (HasActiveUiWork && timer.Elapsed < gracePeriod)
        {
            // Polls every 100 ms, but wakes early when a running import task finishes.
            if (_inputImportTask is { IsCompleted: false } importTask)
                await Task.WhenAny(importTask, Task.Delay(100));
            else
                await Task.Delay(100);
        }
        if (!HasActiveUiWork)
        {
            // Setting this flag before calling Close() again lets MainWindowClosing take its fast
            // path instead of cancelling the close once more.
            _allowCloseAfterCancel = true;
            Close();
            return;
        }
        // If the deadline passes, the log records which kind of work was still running, and the
        // process exits with code 2 without the normal close path.
        _programLog.Warning("forced_shutdown", new Dictionary<string, object?>
        {
            ["gracePeriodSeconds"] = gracePeriod.TotalSeconds,
            ["reason"] = _inputImportGate.IsBusy ? "Active queue import did not stop before the shutdown deadline." : "Active conversion did not stop before the shutdown deadline."
        });
        Environment.Exit(2);
    }

    private void ClearSensitivePasswords()
    {
        // Wipes the per-file input passwords as well as the three password boxes.
        foreach (var file in _files) file.SetInputPassword(null);
        InputPasswordBox.Clear(); OwnerPasswordBox.Clear(); UserPasswordBox.Clear();
    }

    private PdfManualTableOptions? BuildPdfManualTableOptions(ConversionOperation operation) =>
        PdfManualTableExtractor.Supports(operation) ? ManualTableEditor.Read() : null;
    private void ManualTablePreviewClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork)
            return;
        // Uses the selected row, or the first queued file if nothing is selected.
        var first = FilesGrid.SelectedItem as FileQueueItem ?? _files.FirstOrDefault();
        if (first is null)
        {
            MessageBox.Show(this, UiText.T("请先添加并选择PDF。"), UiText.T("人工表格区域"));
            return;
        }
        try
        {
            var request = BuildRequest(new[] { first.Path });
            // The file's own password is attached to the request only when it has one.
            if (first.InputPassword is not null)
                request = BridgeJson.ApplySecrets(request, BridgeJson.SerializeSecrets(new ConversionRequest { Operation = request.Operation, InputFiles = request.InputFiles, OutputDirectory = request.OutputDirectory, ToolsDirectory = request.ToolsDirectory, InputPassword = first.InputPassword }));
            var window = new PdfTableRegionWindow(request, UseBridgeCheck.IsChecked == true) { Owner = this };
            // Table regions and any template page range are applied only when the dialog is
            // confirmed.
            if (window.ShowDialog() == true)
            {
                ManualTableEditor.Load(window.SelectedOptions);
                if (window.AppliedTemplatePageRange is { } range)
                    PageRangeText.Text = range;
            }
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, UiText.T("人工表格区域")); }
    }

    private async void LoadMetadataClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        // Falls back to the first PDF only when nothing is selected. A selected non-PDF row shows
        // the prompt instead of being replaced.
        var selected = FilesGrid.SelectedItem as FileQueueItem ?? _files.FirstOrDefault(file => file.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (selected is null || !selected.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase)) { MetadataStatusText.Text = UiText.T("请先选择一份PDF。"); return; }
        // A password stored on the file wins over the default password box.
        try { await LoadPdfMetadataAsync(selected.Path, selected.InputPassword ?? NormalizeSecret(InputPasswordBox.Password)); }
        catch (Exception exception) { MetadataStatusText.Text = exception.Message; }
    }

    /// <summary>
    /// Returns an already completed task when the queue is busy or another import-gate user holds
    /// the lease. Otherwise it stores the cancellation source and task in fields, so closing the
    /// window can cancel and await them.
    /// </summary>
    private Task LoadPdfMetadataAsync(string path, string? password)
    {
        if (IsQueueBusy)
            return Task.CompletedTask;
        var lease = _inputImportGate.TryEnter();
        if (lease is null)
            return Task.CompletedTask;
        var cancellation = new CancellationTokenSource();
        _inputImportCancellation = cancellation;
        return _inputImportTask = LoadPdfMetadataCoreAsync(path, password, lease, cancellation);
    }

    private async Task LoadPdfMetadataCoreAsync(
        string path,
        string? password,
        IDisposable lease,
        CancellationTokenSource cancellation)
    {
        try
        {
            SetBusy(true);
            // Capture the file identity, inspect, then verify the identity again
            // before exposing the values for later editing.
            var fingerprint = await Task.Run(
                () => ConversionInputFingerprint.Capture(path),
                cancellation.Token);
            var result = await PdfInspectionWorker.InspectAsync(
                path,
                password,
                new PdfInspectionOptions { Mode = PdfInspectionMode.Metadata },
                cancellation.Token);
            // Work finished after cancellation or during a pending close is thrown away, and
            // nothing is shown in the editor.
            cancellation.Token.ThrowIfCancellationRequested();
            if (_closePending)
                return;
            // A partial or unreadable inspection is an error rather than a partial result, using
            // the worker's stop reason where it gives one.
            if (!result.Readable || result.Partial || result.Metadata is null)
                throw new IOException(UiText.T("元数据探测未完成：") + (result.StopReason ?? "ParseError"));
            if (!fingerprint.MatchesCurrent())
                throw new IOException(UiText.T("载入元数据期间源文件已变化。"));
            // The editor receives the hash captured before inspection, so the shown metadata stays
            // tied to that exact file content.
            MetadataEditor.Present(result.Metadata, fingerprint.Sha256);
            MetadataStatusText.Text = UiText.T("已载入源元数据，尚未选择修改字段。复杂XML元数据/表单/签名结构会在保存前拒绝。");
        }
        finally
        {
            // The shared field is cleared only if it still holds this run's source, so a newer
            // operation's source is not dropped.
            if (ReferenceEquals(_inputImportCancellation, cancellation))
                _inputImportCancellation = null;
            cancellation.Dispose();
            lease.Dispose();
            // UI updates are skipped once the dispatcher is shutting down, such as after a forced
            // exit begins.
            if (!Dispatcher.HasShutdownStarted)
            {
                SetBusy(false);
                RefreshStatus();
            }
        }
    }

    /// <summary>
    /// The callback checks a queued run before it starts. It detects capabilities through the
    /// worker or the in-process detector, matching the run's UseWorker flag, and throws the
    /// unavailable reason if the run's operation cannot be performed.
    /// </summary>
    private MixedTaskQueueWindow CreateMixedQueueWindow(IReadOnlyList<DesktopTaskImportGroup> groups, CancellationToken token) =>
        new MixedTaskQueueWindow(groups, async (run, taskToken) =>
        {
            var capabilities = run.UseWorker
                ? await DetectWorkerCapabilitiesAsync(run.Request.ToolsDirectory, taskToken)
                : await Task.Run(() => new CapabilityDetector().Detect(ResolveLegacyProjectDirectory(run.Request.ToolsDirectory), run.Request.ToolsDirectory), taskToken);
            if (capabilities.GetUnavailableReason(run.Request.Operation) is { } missing)
                throw new InvalidOperationException(missing);
        }, token, OutputFolderText.Text.Trim(), ToolsFolderText.Text.Trim()) { Owner = this };

    private void CreateMixedQueueClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy)
            return;
        // Holds the import gate and a cancellation source for as long as the modal window is open,
        // so HasActiveUiWork reports it as active.
        var lease = _inputImportGate.TryEnter();
        if (lease is null)
            return;
        // The source is disposed when the method exits, after the finally block has cleared the
        // shared field.
        using var cancellation = new CancellationTokenSource();
        _inputImportCancellation = cancellation;
        try
        {
            SetBusy(true);
            CreateMixedQueueWindow(Array.Empty<DesktopTaskImportGroup>(), cancellation.Token).ShowDialog();
        }
        finally
        {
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
    private void OpenBookletClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork)
            return;
        // The booklet preview gets a request built from every queued path, not just the selected
        // rows.
        try { new PdfBookletWindow(BuildRequest(_files.Select(f => f.Path).ToArray())) { Owner = this }.ShowDialog(); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, UiText.T("小册子页序预览")); }
    }

    private PdfNUpOptions? BuildPdfNUpOptions(ConversionOperation operation) =>
        operation == ConversionOperation.NUpPdf ? NUpEditor.Read() : null;

    private void OpenOcrBenchmarkClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork)
            return;
        IDisposable? lease = null;
        try
        {
            lease = _inputImportGate.TryEnter();
            if (lease is null)
                return;
            SetBusy(true);
            var cli = Path.Combine(AppContext.BaseDirectory, "Office3Convert.Cli.exe");
            new OcrBenchmarkWindow(cli, ToolsFolderText.Text) { Owner = this }.ShowDialog();
        }
        catch (Exception exception)
        {
            AppendLog(exception.Message, "Warning");
        }
        finally
        {
            // SetBusy(false) runs only when the lease was taken, because only then was
            // SetBusy(true) called.
            if (lease is not null)
            {
                lease.Dispose();
                SetBusy(false);
            }
        }
    }

    private void OpenOcrModelsClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork)
            return;
        var toolsDirectory = ToolsFolderText.Text.Trim();
        new OcrLocalModelsWindow(toolsDirectory, null) { Owner = this }.ShowDialog();
    }
    private void RefreshSavedOcrReviewAvailability()
    {
        try
        {
            // The flag is true when the store has at least one saved attempt.
            _hasSavedOcrReview = new OcrReviewStore(null).Load().Attempts.Count > 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Keep this visible even if the store is corrupt, so the window can
            // surface the actionable read error instead of looking unavailable.
            _hasSavedOcrReview = true;
        }
    }
    private async void OpenOcrReviewClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy)
            return;
        try
        {
            // Files with OCR quality metrics from this session are offered for review alongside
            // attempts saved in the store.
            var reviewFiles = _files.Where(file => file.OcrQualityMetrics.Count > 0).ToArray();
            RefreshSavedOcrReviewAvailability();
            if (reviewFiles.Length == 0 && !_hasSavedOcrReview)
            {
                MessageBox.Show(this, UiText.T("请先执行支持 OCR 的转换，识别后的页面质量会显示在这里。"), UiText.T("OCR 复核中心"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var reviewWindow = new OcrReviewWindow(reviewFiles, ParseOcrMinimumConfidence()) { Owner = this };
            if (reviewWindow.ShowDialog() != true || reviewWindow.SelectedRetryPaths.Count == 0)
                return;
            // A page-level retry switches the operation and loads per-page OCR options and the
            // page range before the OCR-support check below, so that check sees the retry
            // operation.
            if (reviewWindow.SelectedPageRetryOptions is { } retryOptions && reviewWindow.SelectedPageRetryOperation is { } retryOperation)
            {
                SelectOperation(retryOperation);
                PerPageOcrEditor.Load(retryOptions);
                PageRangeText.Text = reviewWindow.SelectedPageRetryRange ?? "";
            }
            if (OperationCombo.SelectedItem is not OperationOption selected || !OperationCatalog.Get(selected.Operation).SupportsOcrLanguage)
                throw new InvalidOperationException(UiText.T("请先选择支持 OCR 的操作，再重跑选中的复核文件。"));
            // Chosen paths that are no longer queued are re-added, matching paths without regard
            // to case, so the batch can find them.
            var missingPaths = reviewWindow.SelectedRetryPaths
                .Where(path => !_files.Any(file => string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase)))
                .Select(path => new FileQueueItem(path))
                .ToArray();
            var reviewStore = new OcrReviewStore(null);
            // Attempt ids that exist before the rerun are recorded, so that afterwards only
            // attempts created by this retry are linked to it.
            var previousIds = reviewStore.Load().Attempts.Select(attempt => attempt.AttemptId).ToHashSet(StringComparer.Ordinal);
            // The retry is opened before the batch runs, and the finally block always closes it,
            // even when the batch throws.
            var retryId = reviewStore.BeginRetry(reviewWindow.SelectedRetryEntries);
            foreach (var file in missingPaths)
                _files.Add(file);
            try
            {
                await RunBatchFromUiAsync(UiBatchMode.OcrReviewSelection, reviewWindow.SelectedRetryPaths);
            }
            finally
            {
                var reviewedFiles = _files.Where(file => reviewWindow.SelectedRetryPaths.Contains(file.Path, StringComparer.OrdinalIgnoreCase)).ToArray();
                var retryIds = reviewedFiles
                    .SelectMany(file => file.OcrQualityMetrics)
                    .Select(metric => metric.AttemptId)
                    .Where(id => id is not null && !previousIds.Contains(id))
                    .Cast<string>()
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                // Success needs at least one reviewed file, at least one new attempt id and every
                // reviewed file in Done. For example, two files Done with one new id is Succeeded,
                // any Canceled file gives Canceled, and anything else is Failed.
                var succeeded = reviewedFiles.Length > 0 && retryIds.Length > 0 && reviewedFiles.All(file => file.Status == "Done");
                var result = succeeded ? "Succeeded" : reviewedFiles.Any(file => file.Status == "Canceled") ? "Canceled" : "Failed";
                try
                {
                    reviewStore.FinishRetry(retryId, result, retryIds);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
                {
                    AppendLog(UiText.T("警告：OCR重跑结束，但复核关联结果保存失败：") + exception.Message, "Warning");
                }
            }
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, UiText.T("OCR 复核中心"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
