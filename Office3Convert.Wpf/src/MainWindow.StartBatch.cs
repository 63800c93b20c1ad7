/*
 * Runs one conversion batch for a chosen mode. Inputs come from the current queue, from a
 * failed-item selection dialog, or from a saved checkpoint. The run then builds a request, checks
 * worker capabilities and product permission, and saves settings and a queue snapshot before
 * starting. The batch runner then converts each item through an executor that checks passwords and
 * uses either the worker process or the in-process engine. Afterward it applies item results to
 * the queue, writes reports and history, and offers password retries. The fields _cancellation,
 * _runControl, _queueCheckpointPath and _savedBatchRecovery are set during a run, and the finally
 * block clears or refreshes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Office3Convert.Core;
using WpfMessageBox = System.Windows.MessageBox;

namespace Office3Convert.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decides how StartBatchAsync picks its inputs. Recovery and RecoveryFailed read the saved
    /// checkpoint, and Failed, LowQualityOcr and OcrReviewSelection filter the queue. Every other
    /// value falls to the default branch of the input switch.
    /// </summary>
    private enum UiBatchMode
    {
        Full,
        Failed,
        LowQualityOcr,
        OcrReviewSelection,
        Recovery,
        RecoveryFailed,
        IncompleteOrFailed,
        Searched,
        Selected,
        ReturnQueue,
        FixedQueue
    }

    /// <summary>
    /// In Failed mode, selectedInputFiles is replaced by the dialog choices. OcrReviewSelection
    /// matches nothing when it is null. In the default branch, null means every queue file.
    /// </summary>
    private async Task StartBatchAsync(
        UiBatchMode mode,
        IReadOnlyCollection<string>? selectedInputFiles = null)
    {
        // Returns silently if the queue is busy or another run holds _batchRunGate. TryEnter
        // yields null in that case, and neither path changes the UI.
        if (IsQueueBusy)
        {
            return;
        }

        using IDisposable? runGuard = _batchRunGate.TryEnter();
        if (runGuard is null)
        {
            return;
        }

        // Each run gets a fresh token source and run control. The finally block disposes and nulls
        // them, so between runs both fields are null.
        _cancellation = new CancellationTokenSource();
        _runControl = new BatchRunControl();
        SetBusy(true);
        StatusText.Text = UiText.T("正在检查运行条件");
        PrepareBatchProgressDisplay();
        // These locals live outside the try so the catch and finally blocks can read them.
        // activePaths limits failure marking to this batch, checkpoint drives the recovery display
        // refresh, and missionPermissionStopped skips the final snapshot save.
        ConversionRequest? request = null;
        HashSet<string>? activePaths = null;
        BatchCheckpointRunOptions? checkpoint = null;
        BatchRecoverySelection? recovery = null;
        IReadOnlyList<BatchRecoveryItem>? recoveryItems = null;
        bool missionPermissionStopped = false;

        try
        {
            try
            {
                if (mode is UiBatchMode.Recovery or UiBatchMode.RecoveryFailed)
                {
                    // With no recorded checkpoint, recovery returns without a message. The finally
                    // block still restores the idle state.
                    if (_queueCheckpointPath is null)
                    {
                        return;
                    }
                    string path = _queueCheckpointPath;
                    // The checkpoint is loaded on the thread pool so the window stays responsive.
                    // The token check right after the await catches a cancel requested while
                    // loading.
                    string workerPath = LegacyBridgeLocator.FindDefault();
                    recovery = await Task.Run(
                        () => BatchRecoverySource.Load(path, workerPath),
                        _cancellation.Token);
                    _cancellation.Token.ThrowIfCancellationRequested();
                    // A busy checkpoint or worker means the batch is still running elsewhere.
                    // Resuming now would run the same items twice.
                    if (recovery.IsBusy)
                    {
                        StatusText.Text = UiText.T(
                            "暂不能续跑");
                        BatchProgressText.Text = UiText.T(
                            "该批次或关联 Worker 仍在运行，请结束后重新检查。");
                        return;
                    }

                    // RecoveryFailed keeps only pending items whose status is Failed. Recovery
                    // keeps every pending item.
                    recoveryItems = mode == UiBatchMode.RecoveryFailed
                        ? recovery.PendingItems.Where(
                            item => item.Status == BatchCheckpointItemStatus.Failed)
                            .ToArray()
                        : recovery.PendingItems;
                    if (recoveryItems.Count == 0)
                    {
                        StatusText.Text = mode == UiBatchMode.RecoveryFailed
                            ? UiText.T("没有可重试的失败项")
                            : UiText.T("没有待续跑项");
                        BatchProgressText.Text = mode == UiBatchMode.RecoveryFailed
                            ? UiText.T(
                            "当前检查点没有仍失败的待跑项；历史中已经修复的失败项不会再次执行。")
                            : UiText.T("所有项已完成，输入与输出指纹已核对。");
                        return;
                    }
                    // The dialog's picks are matched back by Sequence against OriginalSequence.
                    // Example: failed items 3, 7 and 9 with only 7 picked leave recoveryItems
                    // holding item 7 alone.
                    if (mode == UiBatchMode.RecoveryFailed)
                    {
                        var failureSelection = new FailedItemSelectionWindow(
                            recoveryItems.Select(recovery.BuildFailureRetryItem).ToArray(),
                            _cancellation.Token) { Owner = this };
                        if (failureSelection.ShowDialog() != true)
                        {
                            StatusText.Text = UiText.T("已取消选择，尚未重跑。");
                            return;
                        }
                        HashSet<int> sequences = failureSelection.SelectedItems
                            .Select(item => item.Sequence)
                            .ToHashSet();
                        recoveryItems = recoveryItems
                            .Where(item => sequences.Contains(item.OriginalSequence))
                            .ToArray();
                    }
                    // A non-null result means some item still needs a password that is not
                    // available. The text is shown as a hint and nothing starts.
                    string? missingSecrets = GetRecoveryMissingSecrets(
                        recovery,
                        recoveryItems);
                    if (missingSecrets is not null)
                    {
                        AppendLog(missingSecrets, "Warning");
                        RecoveryHintText.Text = missingSecrets;
                        StatusText.Text = UiText.T("待输入密码");
                        return;
                    }
                }
                // Builds the failure dialog, using saved checkpoint items when possible so each
                // entry carries its recorded failure category. If there is no checkpoint file or
                // no item matches, entries are built from the queue entries.
                if (mode == UiBatchMode.Failed)
                {
                    FileQueueItem[] failed = _files
                        .Where(file => file.Status == QueueItemStatus.Failed)
                        .ToArray();
                    BatchCheckpoint? previousCheckpoint = null;
                    string? previous = _queueCheckpointPath;
                    if (previous is not null && File.Exists(previous))
                    {
                        previousCheckpoint = await Task.Run(
                            () => BatchCheckpointStore.Load(previous),
                            _cancellation.Token);
                    }
                    // A checkpoint item matches when any of its input files equals a failed queue
                    // path, ignoring case. A multi-file item is therefore offered when any one of
                    // its sources failed.
                    BatchCheckpointItem[]? failedItems = previousCheckpoint?.Items
                        .Where(item => failed.Any(file =>
                            item.Input.InputFiles.Contains(
                                file.Path,
                                StringComparer.OrdinalIgnoreCase)))
                        .ToArray();
                    var failureSelection = new FailedItemSelectionWindow(
                        failedItems is not null && failedItems.Length > 0
                            ? failedItems.Select(item => new BatchFailureRetryItem(
                                    item.OriginalSequence,
                                    BatchFailureRetryFilter.Category(item.FailureCategory, null),
                                    item.Input))
                                .ToArray()
                            : failed.Select((file, index) =>
                                    CreateQueueFailureRetryItem(file, index))
                                .ToArray(),
                        _cancellation.Token) { Owner = this };
                    if (failureSelection.ShowDialog() != true)
                    {
                        StatusText.Text = UiText.T("已取消选择，尚未重跑。");
                        return;
                    }
                    // The chosen items are flattened to file paths. The switch below keeps only
                    // queue files that are still Failed and appear in this list.
                    selectedInputFiles = failureSelection.SelectedItems
                        .SelectMany(item => item.Input.InputFiles)
                        .ToArray();
                }
                // Paths are compared ignoring case. In the default branch, a null list makes
                // `?.Contains(...) != false` true, so every queue file is kept. Recovery takes its
                // files from the checkpoint items, so files no longer in the queue are still
                // included.
                string[] batchInputFiles = mode switch
                {
                    UiBatchMode.Failed => _files
                        .Where(file => file.Status == QueueItemStatus.Failed
                            && selectedInputFiles!.Contains(
                                file.Path,
                                StringComparer.OrdinalIgnoreCase))
                        .Select(file => file.Path)
                        .ToArray(),
                    UiBatchMode.LowQualityOcr => _files
                        .Where(file => file.HasLowQualityOcr)
                        .Select(file => file.Path)
                        .ToArray(),
                    UiBatchMode.OcrReviewSelection => _files
                        .Where(file => selectedInputFiles?.Contains(
                            file.Path,
                            StringComparer.OrdinalIgnoreCase) == true)
                        .Select(file => file.Path)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray(),
                    UiBatchMode.Recovery or UiBatchMode.RecoveryFailed =>
                        recoveryItems!.SelectMany(item => item.Input.InputFiles)
                            .ToArray(),
                    _ => _files.Select(file => file.Path).Where(path => selectedInputFiles?.Contains(path, StringComparer.OrdinalIgnoreCase) != false).ToArray()
                };
                // An empty input set throws, and the general catch reports it. Because activePaths
                // is still null there, the overload of SetQueueFailed without paths is called.
                if (batchInputFiles.Length == 0)
                {
                    string message = mode == UiBatchMode.Failed
                        ? UiText.T("没有可重试的失败文件。")
                        : mode == UiBatchMode.LowQualityOcr
                            ? UiText.T("没有带置信度评分的低质量 OCR 文件可重试。")
                            : mode == UiBatchMode.OcrReviewSelection
                                ? UiText.T("没有选中的 OCR 复核文件可重试。")
                                : UiText.T("请添加至少一个输入文件。");
                    throw new InvalidOperationException(message);
                }
                // Set early so a failure in request building, capability detection or the
                // permission check marks only this batch's files.
                activePaths = batchInputFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Recovery keeps the request that was saved with the checkpoint and only swaps in
                // the current inputs. Passwords, which are never saved, come from the current UI.
                ConversionRequest currentRequest = recovery is null
                    ? BuildRequest(batchInputFiles)
                    : CopyRequestForInputs(
                        recovery.PendingRequest,
                        batchInputFiles,
                        secretSource: BuildRequest(batchInputFiles));
                request = currentRequest;
                // In recovery the checkpoint's own inputs are reused, keeping their grouping and
                // order. Otherwise inputs are built from the request and file list.
                IReadOnlyList<BatchConversionInput>? pendingInputs =
                    recoveryItems?
                        .Select(item => item.Input)
                        .ToArray();
                IReadOnlyList<BatchConversionInput> batchInputs = pendingInputs
                    ?? BuildBatchInputs(request, batchInputFiles);
                // Recovery keeps its saved worker choice, and a new run follows the checkbox. An
                // operation that RequiresOffice forces the worker either way. Example: saved
                // UseWorker false with an Office-only operation still gives true.
                bool useWorkerProcess = (recovery?.UseWorker
                    ?? UseBridgeCheck.IsChecked == true)
                    || currentRequest.Operation.RequiresOffice();
                // Capabilities are probed where conversion will actually run. Any non-null
                // unavailable reason aborts through the error path.
                CapabilityReport report = useWorkerProcess
                    ? await DetectWorkerCapabilitiesAsync(
                        currentRequest.ToolsDirectory,
                        _cancellation.Token)
                    : DetectCapabilities();
                string? unavailableReason = report.GetUnavailableReason(
                    currentRequest.Operation);
                if (unavailableReason is not null)
                {
                    throw new InvalidOperationException(unavailableReason);
                }
                // A denial other than PaidPermissionRequired is thrown as an error. A
                // paid-permission denial shows a notice, refreshes registration and returns before
                // anything is converted.
                var productPermission = new ProductPermissionService()
                    .Check(currentRequest);
                if (!productPermission.Allowed)
                {
                    if (productPermission.Reason != ProductPermissionService.PaidPermissionRequired)
                    {
                        throw new InvalidOperationException(productPermission.Message);
                    }
                    missionPermissionStopped = true;
                    AppendLog(UiText.T("收费功能尚未执行：")
                        + UiLabels.Operation(currentRequest.Operation), "Warning");
                    var notice = new PaidFeatureNoticeWindow(
                            UiLabels.Operation(currentRequest.Operation))
                    { Owner = this };
                    notice.ShowDialog();
                    RefreshRegistrationStatus();
                    StatusText.Text = UiText.T("未执行，需授权");
                    BatchProgressText.Text = UiText.T("原队列保持；注册后请明确再次开始。");
                    return;
                }
                // The loaded recovery becomes the saved display state only after every pre-run
                // check has passed.
                if (recovery is not null)
                {
                    _savedBatchRecovery = recovery;
                    ApplySavedBatchDisplay();
                    RefreshRecoveryHint();
                }
                // Settings are saved and the output directory is created before the checkpoint
                // options are built. CreateDirectory does nothing if the folder already exists.
                SaveCurrentSettings(currentRequest);
                Directory.CreateDirectory(currentRequest.OutputDirectory);
                _cancellation.Token.ThrowIfCancellationRequested();
                // Recovery restores concurrency, stop-on-error and the failure limit from the
                // checkpoint. A new run parses concurrency and the limit from the UI, and its
                // stop-on-error is always false, so continueOnError is true.
                int parsedMaxConcurrency =
                    recovery?.MaxConcurrency ?? ParseMaxConcurrency();
                bool parsedStopOnError =
                    recovery?.StopOnError ?? false;
                int parsedFailureLimit =
                    recovery?.ConsecutiveFailureLimit
                    ?? ParseConsecutiveFailureLimit();
                // Recovery options cover only the chosen OriginalSequence values. A new run
                // creates fresh options from the request and inputs.
                checkpoint = recovery?.CreateRunOptions(
                        recoveryItems!
                            .Select(item => item.OriginalSequence)
                            .ToArray())
                    ?? BatchCheckpointRunOptions.CreateNew(
                        currentRequest,
                        batchInputs,
                        useWorkerProcess: useWorkerProcess,
                        maxConcurrency: parsedMaxConcurrency,
                        stopOnError: parsedStopOnError,
                        consecutiveFailureLimit: parsedFailureLimit);
                // A new run drops any previously loaded recovery and the failed-only history flag.
                if (recovery is null)
                {
                    _savedBatchRecovery = null;
                    _historyRetryFailedOnly = false;
                }
                // The checkpoint path is recorded before the snapshot, so the snapshot refers to
                // this run's checkpoint. A failed save throws before any item is converted.
                _queueCheckpointPath = checkpoint.CheckpointPath;
                _queueRestoreCanceledWithoutEdits = false;
                if (!SaveQueueSnapshot())
                {
                    throw new IOException(
                        UiText.T("队列快照保存失败，本批次尚未启动。请检查保存目录是否可写。"));
                }
                activePaths = batchInputFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Marks exactly this batch's files as waiting, leaving the other queue entries
                // unchanged.
                SetQueueWaiting(activePaths);
                SetBusy(true);
                AppendLog(mode switch
                {
                    UiBatchMode.Failed =>
                        UiText.F(
                            $"重试失败文件：{UiLabels.Operation(currentRequest.Operation)}（{batchInputFiles.Length} 个文件）。"),
                    UiBatchMode.LowQualityOcr =>
                        UiText.F(
                            $"重试低质量 OCR 文件：{UiLabels.Operation(currentRequest.Operation)}（{batchInputFiles.Length} 个文件）。"),
                    UiBatchMode.OcrReviewSelection =>
                        UiText.F(
                            $"重跑选中的 OCR 复核文件：{UiLabels.Operation(currentRequest.Operation)}（{batchInputFiles.Length} 个文件）。"),
                    UiBatchMode.Recovery =>
                        UiText.F(
                            $"续跑未完成项：{UiLabels.Operation(currentRequest.Operation)}（{batchInputs.Count} 项）；保留已核对完成的结果。"),
                    UiBatchMode.RecoveryFailed =>
                        UiText.F(
                            $"重试检查点中的失败项：{UiLabels.Operation(currentRequest.Operation)}（{batchInputs.Count} 项）；保留其他项目。"),
                    _ =>
                        UiText.F(
                            $"开始批量转换：{UiLabels.Operation(currentRequest.Operation)}（{batchInputFiles.Length} 个文件）。")
                });
                // Progress<T> posts to the context captured at construction, so log lines from
                // background work reach AppendLog on the UI thread.
                var progress = new Progress<string>(AppendLog);
                IProgress<BatchProgress>? batchProgress =
                    BeginBatchProgressDisplay(batchInputs.Count);
                // The lambdas below capture this local, which is not reassigned, rather than
                // activePaths.
                HashSet<string> passwordPaths = activePaths;
                // Maps each batch file in the queue to its queue password. Files that exist only
                // in the checkpoint get no entry, so they have no assigned password.
                Dictionary<string, string?> assignedPasswords =
                    _files
                        .Where(file => passwordPaths.Contains(file.Path))
                        .ToDictionary(
                            file => file.Path,
                            file => file.InputPassword,
                            StringComparer.OrdinalIgnoreCase);
                // Rejects a blank password, and otherwise requires every source file to have an
                // assigned password equal to it by case-sensitive comparison. Example: files A and
                // B with password "x", where A has "x" and B has none, gives false. An empty file
                // list also gives false. The executor throws UnauthorizedAccessException for an
                // item whose password fails this test. Items without a password skip the check,
                // and the worker path is looked up again for each item.
                Func<(string? InputPassword, string[] SourceFiles), bool> acceptsPassword =
                    secret =>
                    {
                        if (string.IsNullOrWhiteSpace(secret.InputPassword))
                        {
                            return false;
                        }
                        return secret.SourceFiles.Length > 0
                            && secret.SourceFiles.All(path =>
                                assignedPasswords.TryGetValue(
                                    path,
                                    out string? assignedPassword)
                                && string.Equals(
                                    assignedPassword,
                                    secret.InputPassword,
                                    StringComparison.Ordinal));
                    };
                // A supplied password is used only if acceptsPassword allows it; the item then
                // converts in the worker or in this process.
                var executor = new ConversionExecutor((itemRequest, itemProgress, token) =>
                    !string.IsNullOrEmpty(itemRequest.InputPassword)
                    && !acceptsPassword((itemRequest.InputPassword, itemRequest.InputFiles.ToArray()))
                        ? throw new UnauthorizedAccessException(UiText.T("密码未分配给该项目的全部源文件。"))
                        : useWorkerProcess
                            ? _bridgeClient.ConvertAsync(itemRequest, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")), itemProgress, token)
                            : _engine.ConvertAsync(itemRequest, itemProgress, token));
                // The item callback marks the matching queue entry as waiting for review rerun
                // through the dispatcher. resumeDecisionReason is set only for the OCR and
                // recovery modes and is null otherwise. The password resolver answers only
                // single-file items, so multi-file items get null.
                BatchConversionResult batchResult =
                    await _batchRunner.RunAsync(
                        currentRequest,
                        executor,
                        progress,
                        item => UiDispatcher(() =>
                            _files.FirstOrDefault(file =>
                                item.InputFiles.Contains(
                                    file.Path,
                                    StringComparer.OrdinalIgnoreCase))
                                    ?.MarkReviewRerunWaiting()),
                        continueOnError:
                            !parsedStopOnError,
                        usedWorkerProcess: useWorkerProcess,
                        maxConcurrency: parsedMaxConcurrency,
                        control: _runControl,
                        logger: _programLog,
                        resumeDecisionReason:
                            mode == UiBatchMode.LowQualityOcr
                                ? "Low-quality OCR retry from WPF queue"
                                : mode == UiBatchMode.OcrReviewSelection
                                    ? "Selected OCR review retry from WPF review center"
                            : mode == UiBatchMode.Recovery
                                ? "Trusted checkpoint recovery from WPF queue"
                                : mode == UiBatchMode.RecoveryFailed
                                    ? "Failed-only trusted checkpoint recovery from WPF task center"
                            : null,
                        cancellationToken: _cancellation.Token,
                        inputPasswordResolver: inputs => inputs.Count == 1
                            && assignedPasswords.TryGetValue(inputs[0], out string? assigned) ? assigned : null,
                        batchInputs: batchInputs,
                        structuredProgress: batchProgress,
                        checkpoint: checkpoint,
                        transientRetries: ParseTransientRetries(),
                        consecutiveFailureLimit: parsedFailureLimit,
                        resourceMonitor: _batchResourceMonitor);
                // Item results are applied before canceled marking, reports and history. History
                // is appended using the report paths just written.
                FinishBatchProgressDisplay(batchResult);
                foreach (BatchConversionItemResult result in batchResult.Items)
                {
                    ApplyBatchItemResult(result);
                }
                if (batchResult.CanceledCount > 0)
                {
                    SetQueueCanceled(activePaths);
                }
                BatchReportPaths reports = BatchReportWriter.Write(
                    currentRequest.OutputDirectory,
                    batchResult);
                string historyPath = ConversionHistoryStore.Append(
                    batchResult,
                    reports);
                AppendLog(UiText.F($"批次结束：{UiLabels.Status(batchResult.Status)}，成功 {batchResult.SucceededCount}/{batchResult.TotalCount}。"));
                AppendLog(UiText.T("批次 JSONL：") + reports.JsonLinesPath);
                AppendLog(UiText.T("批次 CSV：") + reports.CsvPath);
                AppendLog(UiText.T("批次报告：") + reports.MarkdownPath);
                AppendLog(UiText.T("历史已更新：") + historyPath);
                // Password retries are offered only when items failed and the user neither
                // canceled nor asked to stop after the current item. They reuse the same executor,
                // so the same password rule still applies.
                if (batchResult.FailedCount > 0
                    && !_cancellation.IsCancellationRequested
                    && !_runControl.StopAfterCurrentRequested)
                {
                    await RetryPasswordFailuresInteractivelyAsync(
                        currentRequest,
                        batchResult,
                        executor,
                        progress,
                        useWorkerProcess,
                        _cancellation.Token,
                        assignedPasswords);
                }
                // Both counts cover the whole queue after the retries, not just this batch.
                int failedCount = _files.Count(file =>
                    file.Status == QueueItemStatus.Failed);
                if (failedCount > 0)
                {
                    AppendLog(UiText.F(
                        $"失败项 {failedCount} 个，可使用“重试失败项”重新运行。"));
                }
                int pendingOcrReviewCount = _files.Count(file =>
                    file.OcrReviewState == OcrReviewState.Pending);
                if (pendingOcrReviewCount > 0)
                {
                    AppendLog(UiText.F(
                        $"有 {pendingOcrReviewCount} 个文件需要 OCR 复核，可调整 OCR 设置后使用“重试低质量项”。"));
                }
                // Shows completion only when there are no failed queue files, no canceled items
                // and no early stop. Example: a clean batch with an older failure elsewhere in the
                // queue still shows the partial-failure status.
                StatusText.Text = failedCount == 0
                    && batchResult.CanceledCount == 0
                    && !batchResult.StoppedEarly
                    ? UiText.T("已完成")
                    : batchResult.Status == BatchConversionStatus.Canceled
                        ? UiText.T("已取消")
                        : batchResult.Status == BatchConversionStatus.Stopped
                            ? UiText.T("已停止")
                            : UiText.T("已结束，部分失败");
                // Adds the configured consecutive-failure limit to the status when scheduling
                // stopped because of it.
                if (batchResult.FailureLimitReached)
                {
                    StatusText.Text += UiText.F(
                        $"；连续失败达到{batchResult.ConsecutiveFailureLimit}，已停止调度新项目");
                }
            }
            catch (OperationCanceledException)
            {
                // Reached by a cancel anywhere in the try, including the checkpoint load.
                // activePaths may still be null at that point.
                SetQueueCanceled(activePaths);
                AbortBatchProgressDisplay(BatchConversionStatus.Canceled);
                AppendLog(UiText.T("已取消。"));
                StatusText.Text = UiText.T("已取消");
            }
            catch (Exception ex)
            {
                // request is null when the failure happened before the request was built, and
                // TryWriteErrorReport is given it as-is. The message box includes the report path
                // only when a report was written.
                AbortBatchProgressDisplay(BatchConversionStatus.Failed);
                if (activePaths is null)
                {
                    SetQueueFailed(ex.Message);
                }
                else
                {
                    SetQueueFailed(activePaths, ex.Message);
                }
                AppendLog(UiText.T("错误：") + ex.Message, "Error");
                string? errorReport = TryWriteErrorReport(request, ex);
                if (errorReport is not null)
                {
                    AppendLog(UiText.T("错误报告： ") + errorReport);
                }
                WpfMessageBox.Show(
                    this,
                    errorReport is null
                        ? ex.Message
                        : UiText.F($"{ex.Message}{Environment.NewLine}{Environment.NewLine}错误报告：{Environment.NewLine}{errorReport}"),
                    UiText.T("转换失败"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                StatusText.Text = UiText.T("失败");
            }
        }
        finally
        {
            // Runs on every exit, including the early returns in recovery and the permission stop.
            StopBatchProgressDisplay();
            // Reloads the checkpoint after the run so the recovery display shows its final state.
            // Errors here are only logged as warnings, and no token is passed, so a canceled run
            // still refreshes.
            if (checkpoint is not null
                && File.Exists(checkpoint.CheckpointPath))
            {
                try
                {
                    string workerPath = LegacyBridgeLocator.FindDefault();
                    BatchRecoverySelection updatedRecovery =
                        await Task.Run(
                            () => BatchRecoverySource.Load(
                                checkpoint.CheckpointPath,
                                workerPath));
                    _savedBatchRecovery = updatedRecovery;
                    ApplySavedBatchDisplay();
                }
                catch (Exception recoveryDisplayError)
                {
                    AppendLog(
                        UiText.T("批次检查点复核失败：") + recoveryDisplayError.Message,
                        "Warning");
                }
            }
            // Skipping the save after a paid-permission stop leaves the queue exactly as it was
            // before the attempt.
            if (!missionPermissionStopped)
            {
                SaveQueueSnapshot();
            }
            // Teardown disposes the token source, clears the run control, releases the gate, and
            // only then marks the window idle and refreshes its status and hint.
            _cancellation?.Dispose();
            _cancellation = null;
            _runControl = null;
            runGuard.Dispose();
            SetBusy(false);
            RefreshStatus();
            RefreshRecoveryHint();
        }
    }
}
