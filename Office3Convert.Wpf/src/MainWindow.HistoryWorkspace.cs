/*
 * Lets the main window swap the live queue for a history workspace rebuilt from a batch checkpoint
 * and swap back again. It also imports task files, opens tool dialogs, and enables or disables
 * controls as the window's busy state changes. A history switch first saves the current queue. It
 * then takes a lease from _inputImportGate, publishes a cancellation source, and builds a recovery
 * snapshot on a background thread. Once the snapshot is restored, it records the original snapshot
 * path so ReturnOriginalQueueAsync can reload it. Each long operation calls SetBusy(true) at the
 * start and SetBusy(false) plus RefreshStatus in its finally block, and only clears the shared
 * cancellation field if that field still holds its own source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using Microsoft.Win32;
using Office3Convert.Core;
namespace Office3Convert.Wpf;

public partial class MainWindow : Window
{
    private void SettingsRecoveryClick(object sender, RoutedEventArgs args)
    {
        // Does nothing while a run or another UI operation is active. Afterwards it logs only when
        // the dialog reports that settings were actually applied.
        if (IsQueueBusy || HasActiveUiWork) return;
        var window = new SettingsRecoveryWindow { Owner = this };
        window.ShowDialog();
        if (window.Applied) AppendLog(UiText.T("全局设置已显式恢复/迁移，新窗口生效；当前队列参数和内存密码保持。"));
    }
    private void OpenSpreadSplitClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        // A selected row wins even if it is not a PDF; in that case the fallback is skipped and
        // the check below shows the message. The first queued PDF is used only when nothing is
        // selected.
        var selected = FilesGrid.SelectedItem as FileQueueItem
            ?? _files.FirstOrDefault(f => f.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (selected is null || !selected.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, UiText.T("请先选择一份PDF。"), UiText.T("扫描双页拆分"));
            return;
        }
        // A password stored on the file takes precedence over the normalized value typed in the
        // input password box.
        new PdfSpreadSplitWindow(selected.Path, selected.InputPassword ?? NormalizeSecret(InputPasswordBox.Password), OutputFolderText.Text.Trim(), ToolsFolderText.Text.Trim())
        { Owner = this }.ShowDialog();
    }
    private void SetBusy(bool isBusy)
    {
        // Merging in IsQueueBusy means SetBusy(false) still leaves controls disabled while a queue
        // run or load is in progress.
        var busy = isBusy || IsQueueBusy;
        // Pause, resume and stop-after-current need a held batch gate, an existing run control, a
        // cancellation not yet requested, and a window that is not closing.
        var runCanCancel = _batchRunGate.IsBusy && _runControl is not null &&
            _cancellation?.IsCancellationRequested != true && !_closePending;
        StartButton.IsEnabled = !busy && GetSelectedOperationUnavailableReason() is null;
        RetryFailedButton.IsEnabled = !busy && _files.Any(file => string.Equals(file.Status, "Failed", StringComparison.Ordinal));
        RetryLowQualityButton.IsEnabled = !busy && _files.Any(file => file.HasLowQualityOcr);
        OcrReviewButton.IsEnabled = !busy && (_hasSavedOcrReview || _files.Any(file => file.OcrQualityMetrics.Count > 0));
        PreviewButton.IsEnabled = !busy;
        QueueFilterText.IsEnabled = !busy;
        QueueStatusFilter.IsEnabled = !busy;
        OutputRecoveryButton.IsEnabled = !busy;
        InspectPdfButton.IsEnabled = !busy;
        ExportTaskButton.IsEnabled = !busy;
        ImportTaskButton.IsEnabled = !busy;
        CreateMixedQueueButton.IsEnabled = !busy;
        ImportPresetsButton.IsEnabled = ExportPresetsButton.IsEnabled = !busy;
        PipelineButton.IsEnabled = !busy;
        WatchedFolderButton.IsEnabled = !busy;
        RegistrationButton.IsEnabled = !busy;
        MigrateSettingsButton.IsEnabled = !busy;
        SettingsRecoveryButton.IsEnabled = !busy;
        OrganizePagesButton.IsEnabled = !busy;
        ComposePagesButton.IsEnabled = !busy;
        CompressionPreviewButton.IsEnabled = !busy;
        // With _cancellation null, the "?? true" makes the first test false, so Cancel is then
        // enabled only by an import whose token is still uncanceled.
        CancelButton.IsEnabled = !_closePending && (!(_cancellation?.IsCancellationRequested ?? true) || (_inputImportCancellation is { IsCancellationRequested: false }));
        // Pause and Resume are mutually exclusive through IsPaused, and a stop-after-current
        // request disables both of them and itself.
        PauseButton.IsEnabled = runCanCancel && _runControl?.IsPaused != true && _runControl?.StopAfterCurrentRequested != true;
        ResumeButton.IsEnabled = runCanCancel && _runControl?.IsPaused == true && _runControl?.StopAfterCurrentRequested != true;
        StopAfterCurrentButton.IsEnabled = runCanCancel && _runControl?.StopAfterCurrentRequested != true;
        AssignInputPasswordButton.IsEnabled = !busy;
        ClearInputPasswordButton.IsEnabled = !busy;
        AddFolderButton.IsEnabled = !busy;
        AddFilesButton.IsEnabled = !busy;
        RemoveFilesButton.IsEnabled = !busy;
        ContentDuplicatesButton.IsEnabled = !busy;
        ImageSimilaritiesButton.IsEnabled = !busy;
        ClearQueueButton.IsEnabled = !busy;
        IncludeSubfoldersCheck.IsEnabled = !busy;
        PreserveDirectoryStructureCheck.IsEnabled = !busy;
        SettingsPanel.IsEnabled = !busy;
        // The panel's content is disabled directly as well as the panel itself.
        if (SettingsPanel.Content is UIElement settingsContent) settingsContent.IsEnabled = !busy;
        TransientRetriesText.IsEnabled = !busy;
        ConsecutiveFailureLimitText.IsEnabled = !busy;
        QueueDropZone.AllowDrop = !busy;
        // Saving a snapshot also requires the queue to be ready for persistence, and resuming
        // requires a known checkpoint path.
        SaveQueueSnapshotButton.IsEnabled = !busy && _queuePersistenceReady;
        ResumeSavedBatchButton.IsEnabled = !busy && _queueCheckpointPath is not null;
        RefreshQueueMoveButtons();
        RefreshRecoveryHint();
        RefreshWorkspaceControls();
    }
    private string? TryWriteErrorReport(ConversionRequest? request, Exception exception)
    {
        // Without a request there is no output directory to write into, so no report is written
        // and null is returned.
        if (request is null) return null;
        try
        {
            // The report receives the whole visible log, split into lines.
            return ErrorReportWriter.Write(request.OutputDirectory, request, exception, SplitLogLines(LogText.Text));
        }
        catch (Exception writeException)
        {
            // A failed report write is logged and yields null instead of throwing, so the caller's
            // own error handling continues.
            AppendLog(UiText.T("错误报告写入失败：") + writeException.Message, "Error");
            return null;
        }
    }
    private static IEnumerable<string> SplitLogLines(string text)
    {
        // Lazy iterator: lines are read as the caller enumerates, and the reader is disposed when
        // enumeration ends.
        using var reader = new StringReader(text);
        string? line;
        while ((line = reader.ReadLine()) is not null) yield return line;
    }
    private void AppendLog(string line) => AppendLog(line, null);
    private void AppendLog(string line, string? level)
    {
        // The on-screen log is always updated first, whatever happens in the program log
        // afterwards.
        LogText.AppendText(line + Environment.NewLine);
        LogText.ScrollToEnd();
        try
        {
            // With no level, the plain line goes to the program log; with a level, it becomes a
            // structured "ui_log" event carrying the message. Any exception is swallowed so UI
            // logging never throws.
            if (level is null) _programLog.WriteLogLine(line);
            else _programLog.WriteEvent("ui_log", level, new Dictionary<string, object?> { ["message"] = line });
        }
        catch { }
    }

    /// <summary>
    /// Marshals onto the dispatcher with BeginInvoke and is skipped once shutdown has begun. It
    /// writes to LogText directly rather than through AppendLog, so the warning does not trigger
    /// another program-log write.
    /// </summary>
    private void ProgramLogWriteFailed(string error)
    {
        if (Dispatcher.HasShutdownStarted) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            LogText.AppendText(UiText.T("警告：程序日志写入失败：") + error + Environment.NewLine);
            LogText.ScrollToEnd();
        });
    }

    private void RefreshStatus()
    {
        // For example, 3 of 5 capabilities available gives "3/5" in the footer. The unavailable
        // reason is appended only when the selected operation has one.
        var available = _capabilities.Count(item => item.State == CapabilityState.Available);
        var selectionReason = GetSelectedOperationUnavailableReason();
        FooterText.Text = UiText.F($"队列 {_files.Count} 个文件 | 可用能力 {available}/{_capabilities.Count}") +
             (selectionReason is null ? string.Empty : UiText.F($" | 当前操作不可用：{selectionReason}"));
        // Unlike SetBusy, this uses only IsQueueBusy, and it puts the unavailable reason in the
        // Start button's tooltip (null clears it).
        StartButton.IsEnabled = !IsQueueBusy && selectionReason is null;
        StartButton.ToolTip = selectionReason;
        RetryFailedButton.IsEnabled = !IsQueueBusy && _files.Any(file => string.Equals(file.Status, "Failed", StringComparison.Ordinal));
        RetryLowQualityButton.IsEnabled = !IsQueueBusy && _files.Any(file => file.HasLowQualityOcr);
        OcrReviewButton.IsEnabled = !IsQueueBusy && (_hasSavedOcrReview || _files.Any(file => file.OcrQualityMetrics.Count > 0));
        RefreshQueueMoveButtons();
        RefreshWorkspaceControls();
    }

    private string? GetSelectedOperationUnavailableReason()
    {
        // Null means "available": there is no capability report yet or no operation is selected.
        if (_activeCapabilityReport is null || OperationCombo.SelectedItem is not OperationOption option) return null;
        return _activeCapabilityReport.GetUnavailableReason(option.Operation);
    }

    private FileQueueItem? GetSingleSelectedFile() => FilesGrid.SelectedItem as FileQueueItem;

    private void RefreshPresets()
    {
        // Refills the existing collection in place from the store rather than replacing it.
        _presets.Clear();
        foreach (var preset in ConversionPresetStore.Load()) _presets.Add(preset);
    }

    private void OpenTaskCenter(bool showLogs = false, string? historyPath = null, string? checkpointDirectory = null,
        string? logsDirectory = null)
    {
        // Only one task center is kept: a second request reuses it, switching tab and activating
        // it.
        if (_taskCenterWindow is not null)
        {
            _taskCenterWindow.SelectTab(showLogs);
            _taskCenterWindow.Activate();
            return;
        }
        // The task center receives OpenHistoryWorkspaceAsync as its callback plus a predicate
        // saying whether the queue is idle. The Closed handler clears the field so the next call
        // creates a new window.
        var window = new TaskCenterWindow(OpenHistoryWorkspaceAsync, () => !IsQueueBusy, historyPath,
            checkpointDirectory, logsDirectory, showLogs)
        { Owner = this };
        _taskCenterWindow = window;
        window.Closed += (_, _) => _taskCenterWindow = null;
        window.Show();
    }

    private Task OpenHistoryWorkspaceAsync(string checkpointPath, bool startAfterLoad = false, bool failedOnly = false)
    {
        // Throws rather than returning so the caller, such as the task center, can show the
        // message.
        if (IsQueueBusy)
            throw new InvalidOperationException(UiText.T("当前队列正在运行或载入，请结束后再切换历史工作区。"));
        // When already in a history workspace for this same checkpoint, nothing is reloaded. Only
        // the failed-only flag is updated, and the recovery run starts if requested.
        if (_returnQueueSnapshotPath is not null && _queueCheckpointPath is not null &&
            SameQueuePath(_queueCheckpointPath, checkpointPath))
        {
            _historyRetryFailedOnly = failedOnly;
            return startAfterLoad ? RunBatchFromUiAsync(failedOnly ? UiBatchMode.RecoveryFailed : UiBatchMode.Recovery)
                : Task.CompletedTask;
        }
        // The current queue must be saved before it is replaced; if the save fails, the switch is
        // aborted with an IOException.
        if (!SaveQueueSnapshot())
            throw new IOException(UiText.T("当前队列尚未保存，未切换工作区。请先编辑或显式保存当前队列，并检查保存目录是否可写。"));
        // The autosave timer is stopped so it does not save the queue in the middle of the switch.
        _queueSaveTimer?.Stop();
        // A null lease means another import or load holds the gate. The lease is held until the
        // background snapshot build finishes.
        var lease = _inputImportGate.TryEnter() ?? throw new InvalidOperationException(UiText.T("当前队列正在运行或载入。"));
        var cancellation = new CancellationTokenSource();
        // Publishing the source enables the Cancel button through SetBusy, and the
        // recovery-loading flag is raised until the build ends.
        _inputImportCancellation = cancellation;
        _queueRecoveryLoading = true;
        // The task is stored in _inputImportTask so other code can await the pending import.
        return _inputImportTask = OpenHistoryWorkspaceCoreAsync(checkpointPath, startAfterLoad, failedOnly,
            lease, cancellation);
    }

    private async Task OpenHistoryWorkspaceCoreAsync(string checkpointPath, bool startAfterLoad,
        bool failedOnly, IDisposable lease, CancellationTokenSource cancellation)
    {
        // Records an early lease release so the finally block does not dispose the lease a second
        // time.
        var leaseReleased = false;
        // Cancellation is swallowed only when this operation's own source was canceled; any other
        // exception propagates to the caller.
        try
        {
            SetBusy(true);
            StatusText.Text = UiText.T("正在准备历史工作区");
            // When already inside a history workspace, the existing return path is kept, so
            // returning always leads to the queue that was live before the first switch.
            var originalPath = _returnQueueSnapshotPath ?? _queueSnapshotPath;
            var workerPath = LegacyBridgeLocator.FindDefault();
            // The rebuilt queue is saved as recovery-queues/<checkpoint id>.json under app data.
            // The "N" format writes the id as 32 hex digits without hyphens, so reopening the same
            // checkpoint overwrites the same file.
            var path = await Task.Run(() =>
            {
                cancellation.Token.ThrowIfCancellationRequested();
                var rebuilt = TaskCenterDataSource.CreateRecoverySnapshot(checkpointPath, workerPath,
                    cancellation.Token);
                var checkpoint = BatchCheckpointStore.Load(checkpointPath);
                var snapshotPath = Path.Combine(Office3ConvertPaths.AppDataDirectory, "recovery-queues",
                    checkpoint.CheckpointId.ToString("N") + ".json");
                cancellation.Token.ThrowIfCancellationRequested();
                QueueSnapshotStore.Save(rebuilt, snapshotPath);
                return snapshotPath;
            }, cancellation.Token);
            // A cancel that arrives after the background build finishes still stops the restore.
            cancellation.Token.ThrowIfCancellationRequested();
            // If the window is closing, the method returns without restoring; the finally block
            // still cleans up.
            if (_closePending || Dispatcher.HasShutdownStarted) return;
            // The build phase is over, so the cancel token, loading flag and lease are released
            // before the restore. The finally block then sees a different reference and skips its
            // own reset.
            _inputImportCancellation = null;
            _queueRecoveryLoading = false;
            lease.Dispose();
            leaseReleased = true;
            await RestoreQueueSnapshotAsync(path);
            if (_closePending || Dispatcher.HasShutdownStarted) return;
            // The restore reports its outcome through _lastQueueRestoreSucceeded. On failure
            // _returnQueueSnapshotPath stays unchanged, so no workspace switch is recorded.
            if (!_lastQueueRestoreSucceeded)
                throw new InvalidOperationException(UiText.T("历史工作区尚未载入，原队列保持不变。"));
            _returnQueueSnapshotPath = originalPath;
            _historyRetryFailedOnly = failedOnly;
            RefreshWorkspaceControls();
            AppendLog(UiText.T("已切换到历史工作区，原队列保存在：") + originalPath);
            Activate();
            // Failed-only selects RecoveryFailed; otherwise the whole recovery batch runs.
            if (startAfterLoad)
                await RunBatchFromUiAsync(failedOnly ? UiBatchMode.RecoveryFailed : UiBatchMode.Recovery);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally
        {
            if (!leaseReleased) lease.Dispose();
            // Shared state is reset only if it still belongs to this operation, so a newer
            // import's token is not cleared.
            if (ReferenceEquals(_inputImportCancellation, cancellation))
            {
                _inputImportCancellation = null;
                _queueRecoveryLoading = false;
            }
            cancellation.Dispose();
            // UI controls are not touched once dispatcher shutdown has begun.
            if (!Dispatcher.HasShutdownStarted)
            {
                SetBusy(false);
                RefreshStatus();
            }
        }
    }

    private async Task ReturnOriginalQueueAsync()
    {
        if (IsQueueBusy) throw new InvalidOperationException(UiText.T("当前队列正在运行或载入，请结束后再返回原队列。"));
        var path = _returnQueueSnapshotPath;
        if (path is null) return;
        // The history workspace is saved first; if that fails, nothing is switched.
        if (!SaveQueueSnapshot()) throw new IOException(UiText.T("历史工作区保存失败，未切换回原队列。"));
        _queueSaveTimer?.Stop();
        await RestoreQueueSnapshotAsync(path);
        // When the original queue cannot be loaded, the return path is kept, so the user can try
        // again.
        if (!_lastQueueRestoreSucceeded)
            throw new InvalidOperationException(UiText.T("原队列未能载入，当前工作区仍保留。请检查原保存文件，或重新尝试。"));
        _returnQueueSnapshotPath = null;
        _historyRetryFailedOnly = false;
        RefreshWorkspaceControls();
        AppendLog(UiText.T("已返回原队列：") + path);
    }

    private async void ReturnOriginalQueueClick(object sender, RoutedEventArgs e)
    {
        try { await ReturnOriginalQueueAsync(); }
        catch (Exception exception)
        { MessageBox.Show(this, exception.Message, UiText.T("返回原队列失败"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void RefreshWorkspaceControls()
    {
        // Named XAML controls are null until the markup is loaded, so the method returns early in
        // that case.
        if (ReturnOriginalQueueButton is null) return;
        ReturnOriginalQueueButton.IsEnabled = !IsQueueBusy && _returnQueueSnapshotPath is not null;
        ReturnOriginalQueueButton.Visibility = _returnQueueSnapshotPath is null ? Visibility.Collapsed : Visibility.Visible;
        WorkspaceHintText.Text = _returnQueueSnapshotPath is null ? string.Empty :
            UiText.T("历史工作区：使用该批保存的参数；原队列已单独保存，可随时返回。");
        // The task center's actions depend on busy and workspace state, so it is refreshed
        // together with this button.
        _taskCenterWindow?.RefreshActionAvailability();
    }

    private async void ImportTaskClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = UiText.T("导入任务 JSON / JSONL"),
            Filter = UiText.T("任务配置|*.json;*.jsonl")
        };
        // Closing the dialog without choosing a file leaves everything unchanged.
        if (dialog.ShowDialog(this) != true) return;
        try { await ImportTaskFileAsync(dialog.FileName); }
        catch (Exception exception)
        { MessageBox.Show(this, exception.Message, UiText.T("导入任务失败"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private Task ImportTaskFileAsync(string path)
    {
        // Silently does nothing when the queue is busy or the import gate is already held.
        if (IsQueueBusy) return Task.CompletedTask;
        var lease = _inputImportGate.TryEnter();
        if (lease is null) return Task.CompletedTask;
        var cancellation = new CancellationTokenSource();
        _inputImportCancellation = cancellation;
        return _inputImportTask = ImportTaskCoreAsync(path, lease, cancellation);
    }

    private async Task ImportTaskCoreAsync(string path, IDisposable lease, CancellationTokenSource cancellation)
    {
        try
        {
            SetBusy(true);
            var result = await Task.Run(() =>
            {
                // Reads the task file and builds the queue items off the UI thread, with no
                // authorization callback and mixed tasks allowed.
                var preview = DesktopTaskImport.Read(path, cancellation.Token, authorize: null,
                    allowMixed: true);
                var files = preview.Items.Select(item => new FileQueueItem(
                    item.Path, item.SourceRoot, item.RelativeInputPath,
                    item.OutputRelativeDirectory)).ToArray();
                return (preview, files);
            }, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (_closePending) return;
            // The user must confirm the preview; declining returns with the queue untouched, and
            // the finally block still releases the lease.
            var dialog = new TaskImportWindow(result.preview) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            cancellation.Token.ThrowIfCancellationRequested();
            if (_closePending) return;
            // Mixed tasks are handed to the mixed-queue window instead, and the current queue is
            // not modified.
            var groups = result.preview.MixedGroups;
            if (groups is not null)
            {
                CreateMixedQueueWindow(groups, cancellation.Token).ShowDialog();
                return;
            }
            // Persistence is suppressed while the queue is replaced piece by piece, so no
            // intermediate state is saved. One explicit SaveQueueSnapshot follows afterwards.
            _suppressQueuePersistence = true;
            try
            {
                // Passwords are cleared and every secret-presence flag is set to false, which is
                // why the log asks for passwords to be re-entered.
                ClearSensitivePasswords();
                DetachSavedBatch(UiText.T("已导入独立任务配置。"));
                ApplyTaskSpecToUi(result.preview.Task);
                _files.Clear();
                foreach (var item in result.files) _files.Add(item);
                _queueSecretPresence = new SecretPresenceOverride(false, false, false);
                _queuePersistenceReady = true;
                _queueRestoreCanceledWithoutEdits = false;
                // Imported items carry relative output directories, so directory structure is
                // forced on.
                PreserveDirectoryStructureCheck.IsChecked = true;
            }
            finally { _suppressQueuePersistence = false; }
            SaveQueueSnapshot();
            AppendLog(UiText.F($"任务已导入：{result.files.Length}个文件；尚未开始转换，密码需重新输入。"));
        }
        finally
        {
            // Clears the shared token only if it is still this import's own.
            if (ReferenceEquals(_inputImportCancellation, cancellation)) _inputImportCancellation = null;
            cancellation.Dispose();
            lease.Dispose();
            if (!Dispatcher.HasShutdownStarted)
            {
                SetBusy(false);
                RefreshStatus();
            }
        }
    }

    private void OpenTransactionsClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy) return;
        var output = OutputFolderText.Text.Trim();
        // An output directory is required because the recovery window works inside it.
        if (string.IsNullOrWhiteSpace(output))
        {
            MessageBox.Show(this, UiText.T("请先选择输出目录。"), UiText.T("输出事务恢复"));
            return;
        }
        new OutputRecoveryWindow(output) { Owner = this }.ShowDialog();
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // The view model becomes the binding source once base initialization has run.
        DataContext = ViewModel;
    }

    private void WatchedFolderClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        // The batch run gate is held for the dialog's whole lifetime, so the queue counts as busy
        // while watching. The published token lets Cancel stop the watcher.
        using var scope = _batchRunGate.TryEnter();
        if (scope is null) return;
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        try
        {
            SetBusy(true);
            new WatchedFolderGroupWindow(BuildRequest(), UseBridgeCheck.IsChecked == true,
                cancellation.Token) { Owner = this }.ShowDialog();
        }
        catch (Exception exception)
        { MessageBox.Show(this, exception.Message, UiText.T("监视打开失败"),
            MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { _cancellation = null; scope.Dispose(); SetBusy(false); RefreshStatus(); }
    }

    /// <summary>
    /// Watermarking and page numbering share the watermark editor; every other operation gets null.
    /// </summary>
    private PdfWatermarkOptions? BuildPdfWatermarkOptions(ConversionOperation operation) =>
        operation is ConversionOperation.WatermarkPdf or ConversionOperation.NumberPdfPages
            ? WatermarkEditor.Read() : null;

    private WordPdfExportOptions? BuildWordExportOptions(ConversionOperation operation)
    {
        // Null unless the operation is Word to PDF and the export options are switched on.
        if (operation != ConversionOperation.WordToPdf || WordExportEnabledCheck.IsChecked != true) return null;
        var options = new WordPdfExportOptions
        {
            Pages = string.IsNullOrWhiteSpace(WordExportPagesText.Text) ? null : WordExportPagesText.Text.Trim(),
            RevisionView = WordRevisionViewCombo.SelectedItem is WordRevisionView view ? view : WordRevisionView.Final,
            IncludeComments = WordIncludeCommentsCheck.IsChecked == true
        };
        // Validates through a throwaway request with no inputs and "." directories, so invalid
        // options throw here, before any queue request is built.
        WordPdfExportPolicy.Validate(new ConversionRequest
        {
            Operation = operation, InputFiles = Array.Empty<string>(), OutputDirectory = ".", ToolsDirectory = ".", WordPdfOptions = options
        });
        return options;
    }
    /// <summary>
    /// Inverse of BuildWordExportOptions: null unchecks the options and resets the fields to their
    /// defaults.
    /// </summary>
    private void ApplyWordExportOptions(WordPdfExportOptions? options)
    {
        WordExportEnabledCheck.IsChecked = options is not null;
        WordExportPagesText.Text = options?.Pages ?? "";
        WordRevisionViewCombo.SelectedItem = options?.RevisionView ?? WordRevisionView.Final;
        WordIncludeCommentsCheck.IsChecked = options?.IncludeComments ?? false;
    }
    private void WorkspaceMetadataClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        // Holding the input import gate keeps imports and history loads out while the metadata
        // window is open. The finally block releases it.
        var scope = _inputImportGate.TryEnter();
        if (scope is null) return;
        try
        {
            SetBusy(true);
            new WorkspaceMetadataWindow { Owner = this }.ShowDialog();
        }
        finally { scope.Dispose(); SetBusy(false); RefreshStatus(); }
    }
}
