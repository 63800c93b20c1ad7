using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Office3Convert.Core;
using MessageBox = System.Windows.MessageBox;

namespace Office3Convert.Wpf;

/// <summary>
/// The queue's filter, persistence and input handling, the batch state shared by the start
/// paths, and the handlers of the queue and settings controls.
/// </summary>
public partial class MainWindow
{
    // A run is never extended while it executes: RunBatchFromUiAsync returns while a batch holds
    // _cancellation, so these stay unset and every start builds its own executor.
    private ConversionExecutor? _executor;
    private int _currentMaxConcurrency = 1;
    private ConversionRequest? _runningRequest;
    private IReadOnlyList<FileQueueItem>? _runningSourceInputs;

    private BatchStartSession? _batchStartSession;
    private string? _returnQueueCheckpointPath;
    private readonly List<FileQueueItem> _batchReturnQueue = new();

    /// <summary>True while a batch, an import or a queue load holds the queue.</summary>
    private bool IsQueueBusy => _batchRunGate.IsBusy || _inputImportGate.IsBusy || _cancellation is not null || _inputImportCancellation is not null;

    private static string SessionStatePath => Path.Combine(Office3ConvertPaths.AppDataDirectory, BatchStartSession.FileName);

    private static string BatchRecoveryRoot => Path.Combine(Office3ConvertPaths.AppDataDirectory, "batch-recovery");

    private void InitializeQueueFilter()
    {
        _queueView = CollectionViewSource.GetDefaultView(_files);
        _queueView.Filter = item => item is FileQueueItem file && MatchesQueueFilter(file);
        QueueStatusFilter.DisplayMemberPath = "Value";
        QueueStatusFilter.SelectedValuePath = "Key";
        QueueStatusFilter.ItemsSource = new[] { "", "Queued", "Done", "Failed", "Canceled", "Skipped", "Missing" }
            .Select(status => new KeyValuePair<string, string>(status, status.Length == 0 ? UiText.T("全部状态") : UiLabels.Status(status)))
            .ToArray();
        QueueStatusFilter.SelectedIndex = 0;
        // Typing is debounced so a long queue is not refiltered on every keystroke.
        _queueFilterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _queueFilterTimer.Tick += (_, _) =>
        {
            _queueFilterTimer.Stop();
            _queueNameFilter = QueueFilterText.Text.Trim();
            RefreshQueueFilter();
        };
        QueueFilterText.TextChanged += (_, _) =>
        {
            _queueFilterTimer.Stop();
            _queueFilterTimer.Start();
        };
        QueueStatusFilter.SelectionChanged += (_, _) =>
        {
            _queueStatusFilter = QueueStatusFilter.SelectedValue as string ?? "";
            RefreshQueueFilter();
        };
        _files.CollectionChanged += (_, _) => RefreshQueueFilterSummary();
        RefreshQueueFilterSummary();
    }

    private bool MatchesQueueFilter(FileQueueItem file) =>
        (_queueNameFilter.Length == 0 || file.Path.Contains(_queueNameFilter, StringComparison.OrdinalIgnoreCase))
        && (_queueStatusFilter.Length == 0 || string.Equals(file.Status, _queueStatusFilter, StringComparison.Ordinal));

    private void RefreshQueueFilter()
    {
        _queueView?.Refresh();
        RefreshQueueFilterSummary();
    }

    private void RefreshQueueFilterSummary()
    {
        var visible = GetVisibleFiles().Count;
        QueueFilterSummary.Text = visible == _files.Count ? string.Empty : UiText.F($"显示 {visible}/{_files.Count}");
    }

    /// <summary>The rows the name and status filters leave visible, in queue order.</summary>
    private IReadOnlyList<FileQueueItem> GetVisibleFiles() =>
        _queueNameFilter.Length == 0 && _queueStatusFilter.Length == 0 ? _files.ToArray() : _files.Where(MatchesQueueFilter).ToArray();

    /// <summary>
    /// Saves the queue shortly after it changes, and loads the queue saved by the last session.
    /// Until that load ends the saved file is not overwritten.
    /// </summary>
    private void InitializeQueuePersistence()
    {
        _queueSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _queueSaveTimer.Tick += (_, _) =>
        {
            _queueSaveTimer.Stop();
            SaveQueueSnapshot();
        };
        _files.CollectionChanged += QueueFilesChanged;
        if (File.Exists(_queueSnapshotPath))
        {
            _inputImportTask = RestoreQueueSnapshotAsync(_queueSnapshotPath);
        }
        else
        {
            _queuePersistenceReady = true;
            SetBusy(false);
        }
    }

    private void QueueFilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var item in _queueItemSubscriptions.Where(item => !_files.Contains(item)).ToArray())
        {
            item.PropertyChanged -= QueueItemChanged;
            _queueItemSubscriptions.Remove(item);
        }
        foreach (var item in _files.Where(_queueItemSubscriptions.Add)) item.PropertyChanged += QueueItemChanged;
        ScheduleQueueSave();
    }

    private void QueueItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the password requirement is saved with a row; progress and results are not.
        if (e.PropertyName == nameof(FileQueueItem.RequiresInputPassword)) ScheduleQueueSave();
    }

    private void ScheduleQueueSave()
    {
        if (_suppressQueuePersistence || !_queuePersistenceReady) return;
        // An edit makes the current queue the one to keep, even after a canceled load.
        _queueRestoreCanceledWithoutEdits = false;
        _queueSaveTimer?.Stop();
        _queueSaveTimer?.Start();
    }

    /// <summary>
    /// Writes the queue, its task settings without passwords and its checkpoint to the snapshot
    /// file. Returns false when nothing may be written yet (the saved queue is still loading, or a
    /// load was canceled and the queue not edited since) or when the write fails.
    /// </summary>
    private bool SaveQueueSnapshot(string? path = null)
    {
        if (!_queuePersistenceReady || _queueRestoreCanceledWithoutEdits) return false;
        var target = path ?? _queueSnapshotPath;
        try
        {
            ConversionTaskSpec? task;
            try
            {
                var request = BuildRequest(_files.Select(file => file.Path).ToArray());
                task = ConversionTaskSpec.FromRequest(request, UseBridgeCheck.IsChecked == true, ParseMaxConcurrency(),
                    false, false, false, null, IncludeSubfoldersCheck.IsChecked == true, PreserveDirectoryStructureCheck.IsChecked == true,
                    ParseTransientRetries(), ParseConsecutiveFailureLimit());
                _queueSecretPresence = new SecretPresenceOverride(request.InputPassword is not null || _files.Any(file => file.HasInputPassword),
                    request.OwnerPassword is not null, request.UserPassword is not null);
            }
            catch (Exception)
            {
                // Settings that do not parse right now keep the last task that did.
                task = _lastQueueTask;
            }
            QueueSnapshotStore.Save(new QueueSnapshot(task, _files.Select(BatchQueueStateStore.ToSnapshotItem).ToArray(), _queueCheckpointPath), target);
            _lastQueueTask = task;
            _lastQueueSaveError = null;
            return true;
        }
        catch (Exception exception)
        {
            // The same failure is logged once, not on every autosave.
            if (_lastQueueSaveError != exception.Message) AppendLog(UiText.T("队列保存失败：") + exception.Message, "Warning");
            _lastQueueSaveError = exception.Message;
            return false;
        }
    }

    private void SaveQueueSnapshotClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        // An explicit save keeps the current queue even when the last load was canceled.
        _queuePersistenceReady = true;
        _queueRestoreCanceledWithoutEdits = false;
        if (SaveQueueSnapshot()) AppendLog(UiText.T("队列已保存：") + _queueSnapshotPath);
    }

    /// <summary>
    /// Replaces the queue and its settings with a saved snapshot and re-checks the batch it last
    /// started. The snapshot file becomes the one later saves write to. _lastQueueRestoreSucceeded
    /// tells callers whether the queue was replaced.
    /// </summary>
    private async Task RestoreQueueSnapshotAsync(string path)
    {
        _lastQueueRestoreSucceeded = false;
        if (IsQueueBusy) return;
        var lease = _inputImportGate.TryEnter();
        if (lease is null) return;
        var cancellation = new CancellationTokenSource();
        _inputImportCancellation = cancellation;
        _queueRecoveryLoading = true;
        try
        {
            SetBusy(true);
            StatusText.Text = UiText.T("正在载入队列");
            var workerPath = LegacyBridgeLocator.FindDefault();
            var (snapshot, recovery) = await Task.Run(() =>
            {
                var saved = QueueSnapshotStore.Load(path) ?? throw new FileNotFoundException(UiText.T("队列快照不存在：") + path);
                BatchRecoverySelection? selection = null;
                if (saved.CheckpointPath is { } checkpointPath && File.Exists(checkpointPath))
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    selection = BatchRecoverySource.Load(checkpointPath, workerPath);
                }
                return (saved, selection);
            }, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (_closePending || Dispatcher.HasShutdownStarted) return;
            _suppressQueuePersistence = true;
            try
            {
                if (snapshot.Task is { } task) ApplyTaskSpecToUi(task);
                ((BulkObservableCollection<FileQueueItem>)_files).ReplaceAll(snapshot.Items.Select(item =>
                {
                    var file = new FileQueueItem(item.Path, item.SourceRoot, item.RelativeInputPath, item.OutputRelativeDirectory);
                    file.SetInputPasswordRequirement(item.RequiresInputPassword);
                    if (!File.Exists(item.Path)) file.Status = "Missing";
                    return file;
                }).ToArray());
                QueueFilesChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                _queueSnapshotPath = path;
                _queueCheckpointPath = snapshot.CheckpointPath;
                _queueSecretPresence = new SecretPresenceOverride(snapshot.Items.Any(item => item.RequiresInputPassword), false, false);
                // A checkpoint is offered for resuming only while it still describes this queue.
                _savedBatchRecovery = recovery is not null && MatchesQueueRecovery(snapshot, recovery) ? recovery : null;
                ApplySavedBatchDisplay();
            }
            finally { _suppressQueuePersistence = false; }
            _queuePersistenceReady = true;
            _queueRestoreCanceledWithoutEdits = false;
            _lastQueueRestoreSucceeded = true;
            AppendLog(UiText.F($"队列已载入：{_files.Count} 个文件。") + path);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The saved file stays as it was until the queue is edited or saved explicitly.
            _queuePersistenceReady = true;
            _queueRestoreCanceledWithoutEdits = true;
            AppendLog(UiText.T("已取消队列载入，保存的队列保持不变。"));
        }
        catch (Exception exception)
        {
            _queuePersistenceReady = true;
            _queueRestoreCanceledWithoutEdits = true;
            AppendLog(UiText.T("队列载入失败：") + exception.Message, "Warning");
        }
        finally
        {
            if (ReferenceEquals(_inputImportCancellation, cancellation))
            {
                _inputImportCancellation = null;
                _queueRecoveryLoading = false;
            }
            cancellation.Dispose();
            lease.Dispose();
            if (!Dispatcher.HasShutdownStarted)
            {
                SetBusy(false);
                RefreshStatus();
                RefreshRecoveryHint();
            }
        }
    }

    /// <summary>Writes the queue snapshot so it names the checkpoint the queue now belongs to.</summary>
    private Task SyncQueueCheckpointAsync()
    {
        SaveQueueSnapshot();
        return Task.CompletedTask;
    }

    /// <summary>The queue no longer belongs to the batch it was saved with; nothing is offered for resuming.</summary>
    private void DetachSavedBatch(string message)
    {
        _savedBatchRecovery = null;
        _queueCheckpointPath = null;
        _historyRetryFailedOnly = false;
        RecoveryHintText.Text = message;
        RefreshRecoveryHint();
    }

    private void ApplyPdfSplitOptions(PdfSplitOptions? options)
    {
        // No options means fixed groups of one page (see BuildPdfSplitOptions).
        PdfSplitModeCombo.SelectedIndex = (int)(options?.Mode ?? PdfSplitMode.PerPage);
        PdfSplitCountText.Text = (options?.PagesPerPart ?? 1).ToString(CultureInfo.InvariantCulture);
        PdfSplitSizeText.Text = ((options?.TargetBytes ?? 1024L * 1024L) / 1024m).ToString(CultureInfo.InvariantCulture);
    }

    private ImageTransformOptions? BuildImageTransformOptions(ConversionOperation operation) =>
        ImageTransform.Supports(operation) ? ImageTransformEditor.Read() : null;

    /// <summary>A cancellation is a stop the user asked for, not an error to report.</summary>
    private static bool IsStopNotice(Exception exception) => exception is OperationCanceledException;

    /// <summary>Rows of the run still waiting when it was canceled show as canceled.</summary>
    private void SetQueueCanceled(IEnumerable<string>? activePaths)
    {
        if (activePaths is null) return;
        var paths = activePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in _files.Where(file => paths.Contains(file.Path) && file.Status == "Queued"))
        {
            file.Status = "Canceled";
            file.SetProgress(UiLabels.Status("Canceled"), file.ProgressPercent);
        }
        RefreshStatus();
    }

    /// <summary>A failure before any file was chosen marks no row; it is shown as the run's state.</summary>
    private void SetQueueFailed(string message) => BatchProgressText.Text = message;

    /// <summary>Rows of the run that had not finished show the failure.</summary>
    private void SetQueueFailed(IEnumerable<string> activePaths, string message)
    {
        var paths = activePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in _files.Where(file => paths.Contains(file.Path) && file.Status is "Queued"))
        {
            file.Status = "Failed";
            file.Output = message;
            file.SetProgress(UiLabels.Status("Failed"), file.ProgressPercent);
        }
        RefreshStatus();
    }

    /// <summary>A retry choice for a failed row that no checkpoint describes.</summary>
    private BatchFailureRetryItem CreateQueueFailureRetryItem(FileQueueItem file, int index) =>
        new(index + 1,
            BatchFailureRetryFilter.Category(file.LastFailureCategory, file.Output),
            new BatchConversionInput([file.Path], file.ResolveOutputDirectory(OutputFolderText.Text.Trim()), file.SourceRoot,
                string.IsNullOrWhiteSpace(file.RelativeInputPath) ? null : [file.RelativeInputPath]));

    /// <summary>Runs the action on the UI thread; from a worker thread it is queued there.</summary>
    private void UiDispatcher(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Adds files directly and folders through a folder scan that follows the subfolder and
    /// directory-structure choices. The scan runs off the UI thread and can be canceled.
    /// </summary>
    private async Task ImportPathsAsync(IEnumerable<string> paths)
    {
        if (IsQueueBusy) return;
        var list = paths.ToArray();
        AddFiles(list.Where(File.Exists));
        var folders = list.Where(Directory.Exists).ToArray();
        if (folders.Length == 0) return;
        var lease = _inputImportGate.TryEnter();
        if (lease is null) return;
        var cancellation = new CancellationTokenSource();
        _inputImportCancellation = cancellation;
        var task = ImportFoldersAsync(folders, lease, cancellation);
        _inputImportTask = task;
        await task;
    }

    private async Task ImportFoldersAsync(string[] folders, IDisposable lease, CancellationTokenSource cancellation)
    {
        var discoveries = new List<FolderInputDiscoveryResult>();
        try
        {
            SetBusy(true);
            StatusText.Text = UiText.T("正在扫描目录");
            var operation = GetSelectedOperation();
            var output = OutputFolderText.Text.Trim();
            var recursive = IncludeSubfoldersCheck.IsChecked == true;
            var preserve = PreserveDirectoryStructureCheck.IsChecked == true;
            foreach (var folder in folders)
            {
                try
                {
                    discoveries.Add(await Task.Run(() => FolderInputDiscovery.Discover(operation, output,
                        new FolderInputOptions(folder, recursive, preserve), cancellation.Token), cancellation.Token));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    AppendLog(UiText.T("添加目录失败：") + folder + " - " + exception.Message, "Warning");
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            AppendLog(UiText.T("已取消导入，原队列保持不变。"));
            discoveries.Clear();
        }
        finally
        {
            if (ReferenceEquals(_inputImportCancellation, cancellation)) _inputImportCancellation = null;
            cancellation.Dispose();
            lease.Dispose();
        }
        if (Dispatcher.HasShutdownStarted) return;
        SetBusy(false);
        foreach (var discovery in discoveries)
        {
            var added = AddFiles(discovery);
            AppendLog(UiText.F($"已从目录添加 {added} 个文件：{discovery.Summary.RootDirectory}"));
        }
        RefreshStatus();
    }

    private void QueueDropZoneDragOver(object sender, DragEventArgs e)
    {
        e.Effects = !IsQueueBusy && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void QueueDropZoneDrop(object sender, DragEventArgs e)
    {
        if (IsQueueBusy || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;
        try { await ImportPathsAsync(paths); }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("添加文件失败"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void MoveUpClick(object sender, RoutedEventArgs e) => MoveSelectedFiles(-1);

    private void MoveDownClick(object sender, RoutedEventArgs e) => MoveSelectedFiles(1);

    /// <summary>Moves the selected rows one step, keeping their order and the selection.</summary>
    private void MoveSelectedFiles(int direction)
    {
        if (IsQueueBusy) return;
        var selected = FilesGrid.SelectedItems.Cast<FileQueueItem>().ToArray();
        var indexes = selected.Select(file => _files.IndexOf(file)).Where(index => index >= 0).ToArray();
        if (indexes.Length == 0) return;
        var moved = OrderedSelectionMover.Move(_files.ToArray(), indexes, direction);
        ((BulkObservableCollection<FileQueueItem>)_files).ReplaceAll(moved);
        FilesGrid.SelectedItems.Clear();
        foreach (var file in selected) FilesGrid.SelectedItems.Add(file);
        RefreshStatus();
    }

    /// <summary>Gives the selected rows the password typed in the source-password box; it is kept in memory only.</summary>
    private void AssignInputPasswordClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        var selected = FilesGrid.SelectedItems.Cast<FileQueueItem>().ToArray();
        var password = NormalizeSecret(InputPasswordBox.Password);
        if (selected.Length == 0 || password is null)
        {
            MessageBox.Show(this, UiText.T("请先选择文件，并在源文件密码框输入密码。"), UiText.T("文件密码"));
            return;
        }
        foreach (var file in selected) file.SetInputPassword(password);
        AppendLog(UiText.F($"已为 {selected.Length} 个文件设置密码（仅保存在内存中）。"));
        RefreshRecoveryHint();
    }

    private void ClearInputPasswordClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        var selected = FilesGrid.SelectedItems.Cast<FileQueueItem>().ToArray();
        foreach (var file in selected) file.SetInputPassword(null);
        if (selected.Length > 0) AppendLog(UiText.F($"已清除 {selected.Length} 个文件的密码。"));
        RefreshRecoveryHint();
    }

    /// <summary>
    /// Compares the selected images (or the whole queue) and lists exact and suspected visual
    /// duplicates in the log; the queue itself is not changed.
    /// </summary>
    private async void ImageSimilaritiesClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        var selected = FilesGrid.SelectedItems.Cast<FileQueueItem>().Select(file => file.Path).ToArray();
        var paths = selected.Length > 1 ? selected : _files.Select(file => file.Path).ToArray();
        var lease = _inputImportGate.TryEnter();
        if (lease is null) return;
        var cancellation = new CancellationTokenSource();
        _inputImportCancellation = cancellation;
        try
        {
            SetBusy(true);
            StatusText.Text = UiText.T("正在比较图片");
            var scan = await ImageSimilarityDetector.ScanAsync(paths, cancellation.Token);
            AppendLog(UiText.F($"图片相似检查：{scan.Files.Count} 张图片，{scan.Pairs.Count} 对相同或疑似相似；未比较文字与金额。"));
            foreach (var pair in scan.Pairs)
                AppendLog("  " + (pair.Kind == "ExactBytes" ? UiText.T("完全相同") : UiText.T("疑似相似")) + "：" + pair.FirstPath + " ↔ " + pair.SecondPath);
            if (scan.SkippedPaths.Count > 0) AppendLog(UiText.F($"跳过 {scan.SkippedPaths.Count} 个非图片文件。"));
            StatusText.Text = UiText.T("就绪");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            AppendLog(UiText.T("已取消图片比较。"));
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("图片相似检查失败"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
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

    /// <summary>
    /// Opens the image-transform preview for the selected image, or, for TIFF assembly, the frame
    /// list of the whole queue.
    /// </summary>
    private void ImageTransformPreviewClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        try
        {
            var operation = GetSelectedOperation();
            Window window;
            if (operation == ConversionOperation.ImageTiffAssembly)
            {
                if (_files.Count == 0) throw new InvalidOperationException(UiText.T("请添加至少一个输入文件。"));
                window = new ImageTiffAssemblyWindow(BuildRequest(_files.Select(file => file.Path).ToArray()));
            }
            else
            {
                var selected = GetSingleSelectedFile() ?? _files.FirstOrDefault()
                    ?? throw new InvalidOperationException(UiText.T("请先添加并选择一张图片。"));
                window = new ImageTransformPreviewWindow(BuildRequest([selected.Path]), UseBridgeCheck.IsChecked == true);
            }
            window.Owner = this;
            window.ShowDialog();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("图片预览"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ApplyPresetClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var name = GetPresetName();
            var preset = _presets.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.Ordinal))
                ?? throw new InvalidOperationException(UiText.T("未找到该预设：") + name);
            PreviewAndApplyPreset(preset);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("应用预设失败"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SavePresetClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        try
        {
            var name = GetPresetName();
            var path = ConversionPresetStore.SaveOrUpdate(BuildPreset(name));
            RefreshPresets();
            SelectPresetByName(name);
            AppendLog(UiText.T("预设已保存：") + name + " - " + path);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("保存预设失败"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DeletePresetClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        try
        {
            var name = GetPresetName();
            var presets = ConversionPresetStore.Load();
            if (!presets.Any(preset => string.Equals(preset.Name, name, StringComparison.Ordinal))) return;
            if (MessageBox.Show(this, UiText.T("删除预设：") + name + "？", UiText.T("删除预设"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            ConversionPresetStore.Save(presets.Where(preset => !string.Equals(preset.Name, name, StringComparison.Ordinal)).ToArray());
            RefreshPresets();
            PresetCombo.Text = string.Empty;
            AppendLog(UiText.T("预设已删除：") + name);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, UiText.T("删除预设失败"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BrowseOutputFolderClick(object sender, RoutedEventArgs e)
    {
        if (TryPickFolder(OutputFolderText.Text.Trim(), UiText.T("选择输出目录"), out var folder)) OutputFolderText.Text = folder;
    }

    private void BrowseToolsFolderClick(object sender, RoutedEventArgs e)
    {
        if (!TryPickFolder(ToolsFolderText.Text.Trim(), UiText.T("选择工具目录"), out var folder)) return;
        ToolsFolderText.Text = folder;
        // The tools decide what is available, so the environment is checked again.
        RefreshCapabilities();
    }
}
