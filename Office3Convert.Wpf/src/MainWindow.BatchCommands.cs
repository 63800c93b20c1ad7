/*
 * Runs the window's batch commands: starting, retrying and previewing conversions, retrying
 * password failures interactively, controlling a running batch (cancel, pause, resume, stop after
 * current), exporting logs, tasks and support packages, and keeping the option panels and the file
 * queue in step with the selected operation. The start and retry buttons all go through
 * RunBatchFromUiAsync. It picks the files for the mode, writes a queue snapshot and the start
 * session to disk, and then awaits StartBatchAsync. Preview, task export and the queue-editing
 * handlers return early while IsQueueBusy holds. Preview and both task exports turn the queue into
 * requests through BuildRequest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Text.Json;
using Office3Convert.Core;
using Forms = System.Windows.Forms;

namespace Office3Convert.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Runs every queued file; the mode maps to BatchStartMode.All below.
    /// </summary>
    private async void StartClick(object sender, RoutedEventArgs e) => await RunBatchFromUiAsync(UiBatchMode.Full);
    /// <summary>
    /// Uses IncompleteOrFailed when both the return-queue snapshot path and the queue checkpoint
    /// path are set, so canceled and skipped files run again as well. Otherwise only files whose
    /// last status is Failed are retried.
    /// </summary>
    private async void RetryFailedClick(object sender, RoutedEventArgs e) => await RunBatchFromUiAsync(_returnQueueSnapshotPath is not null && _queueCheckpointPath is not null ? UiBatchMode.IncompleteOrFailed : UiBatchMode.Failed);
    /// <summary>
    /// Re-runs files that succeeded but whose last failure category marks low OCR quality.
    /// </summary>
    private async void RetryLowQualityClick(object sender, RoutedEventArgs e) => await RunBatchFromUiAsync(UiBatchMode.LowQualityOcr);
    /// <summary>
    /// Builds and logs a read-only plan for the whole queue; nothing is converted or written.
    /// </summary>
    private void PreviewClick(object sender, RoutedEventArgs e)
    {
        // No preview while an import or a batch holds the queue.
        if (IsQueueBusy) return;
        try
        {
            // Takes every queued path, whatever the grid selection or the filter shows.
            var selected = _files.Select(file => file.Path).ToArray();
            var request = BuildRequest(selected);
            // An empty request ends in the catch below as a message box rather than as an empty
            // plan.
            if (request.InputFiles.Count == 0) throw new InvalidOperationException(UiText.T("请添加至少一个输入文件。"));
            // The plan is built from the request and from its per-input batch inputs, the same
            // split that the JSONL task export uses.
            var plan = ConversionPlanBuilder.Build(request, BuildBatchInputs(request));
            AppendLog(UiText.T("只读任务计划：尚未生成产物；实际运行另行检查功能权限与环境。生成PDF页图或暂存候选仍按对应转换授权。"));
            AppendLog(UiText.F($"计划：{UiLabels.Operation(plan.Operation)}（{plan.Items.Count} 项），输出策略：{UiLabels.EnumValue(plan.OutputPolicy)}。"));
            var storage = plan.Storage;
            // Storage is optional; its display lines are logged only when the plan has it.
            if (storage is not null) foreach (var line in storage.DisplayLines()) AppendLog(line);
            foreach (var item in plan.Items)
            {
                // The reason is appended after a dash only when it is not blank.
                AppendLog(UiText.F($"计划项 {item.Sequence}：{UiLabels.Status(item.Action)}") + (string.IsNullOrWhiteSpace(item.Reason) ? string.Empty : " - " + item.Reason));
                foreach (var output in item.Outputs) AppendLog("  " + UiLabels.Status(output.Action) + "：" + output.Path);
            }
        }
        catch (Exception exception)
        {
            // Any failure while building the plan shows its raw message here; nothing is logged.
            System.Windows.MessageBox.Show(this, exception.Message, UiText.T("预览失败"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shared path for every start and retry. When selectedInputFiles is given, it narrows the
    /// visible files in the append branch and is passed to StartBatchAsync in place of the computed
    /// file list.
    /// </summary>
    private async Task RunBatchFromUiAsync(UiBatchMode mode, IReadOnlyCollection<string>? selectedInputFiles = null)
    {
        // A click while a batch, an import or a queue recovery load is active does nothing; it is
        // not queued for later.
        if (_cancellation is not null || _inputImportCancellation is not null || _queueRecoveryLoading) return;
        _queueRecoveryLoading = false;
        // Read once, so the append decision and the catch below see the same value even if the
        // field changes during the awaits.
        var executor = _executor;
        // Case-insensitive set of the paths the grid shows now, with the filter applied.
        var searched = new System.Collections.Generic.HashSet<string>(GetVisibleFiles().Select(item => item.Path), StringComparer.OrdinalIgnoreCase);
        // Searched mode refuses when any caller-chosen file is also in the search results. This
        // throw happens before the try, so the catch below does not handle it.
        if (mode == UiBatchMode.Searched && searched.Overlaps(selectedInputFiles ?? Array.Empty<string>())) throw new InvalidOperationException(UiText.T("已搜索的文件与选中文件不能同时处理。"));
        // The three retry variants collapse to Retry; Full and any mode not listed map to All.
        var startMode = mode switch
        {
            UiBatchMode.ReturnQueue => BatchStartMode.ReturnQueue,
            UiBatchMode.FixedQueue => BatchStartMode.FixedQueue,
            UiBatchMode.Selected => BatchStartMode.Selected,
            UiBatchMode.Searched => BatchStartMode.Searched,
            UiBatchMode.Failed or UiBatchMode.IncompleteOrFailed or UiBatchMode.LowQualityOcr => BatchStartMode.Retry,
            _ => BatchStartMode.All
        };
        // A blank output folder stops the start before the session is touched.
        if (string.IsNullOrWhiteSpace(OutputFolderText.Text)) { System.Windows.MessageBox.Show(this, UiText.T("请先选择输出目录。"), UiText.TechnicalWarning("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error); return; }
        string fullOutputDirectory;
        // GetFullPath resolves a relative path against the current directory and throws on a
        // malformed path; that failure is shown and nothing starts.
        try { fullOutputDirectory = Path.GetFullPath(OutputFolderText.Text.Trim()); }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(this, ExceptionText.UserMessage(exception), UiText.TechnicalWarning("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The cached session is reused only when its Path equals the full SessionStatePath (exact,
        // case-sensitive match); otherwise a session is loaded from that file's folder.
        // OutputDirectory is then overwritten with the resolved full path.
        var session = _batchStartSession?.Path == Path.GetFullPath(SessionStatePath) ? _batchStartSession : BatchStartSession.Load(Path.GetDirectoryName(SessionStatePath)!, startMode, OutputFolderText.Text);
        session.Mode = startMode;
        session.OutputDirectory = fullOutputDirectory;
        session.UpdatedUtc = DateTimeOffset.UtcNow;
        _batchStartSession = session;
        // The search keyword is stored only for Searched starts; other modes leave the saved
        // keyword as it was.
        if (startMode == BatchStartMode.Searched) session.SearchKeyword = QueueFilterText.Text;
        // A failed session save is logged and does not block the start.
        try { session.Save(); } catch (Exception exception) { AppendLog(UiText.TechnicalWarning("TASK_PREPARATION_LOG_FAILED") + ": " + exception.Message); }
        try
        {
            // Concurrency and the bridge flag are read from the UI only when no executor exists;
            // with an executor both stay null.
            int? maxConcurrency = executor is null ? ParseMaxConcurrency() : null;
            bool? bridge = executor is null ? UseBridgeCheck.IsChecked == true : null;
            var selectedInputs = selectedInputFiles is null ? null : new HashSet<string>(selectedInputFiles, StringComparer.OrdinalIgnoreCase);
            // New files join the running queue only when an executor exists, it runs one file at a
            // time, the running request's operation matches the selected one, and the mode is
            // ReturnQueue, FixedQueue or Retry. Example: with two concurrent workers, a new batch
            // path is taken instead.
            var canAppendRunningQueue = executor is not null && _currentMaxConcurrency == 1 && _runningRequest?.Operation == GetSelectedOperation()
                && (startMode is BatchStartMode.ReturnQueue or BatchStartMode.FixedQueue or BatchStartMode.Retry);
            string queueRecoveryDirectory;
            IReadOnlyList<FileQueueItem> filesForRequest;
            string? checkpointDirectory;
            if (canAppendRunningQueue)
            {
                // Files the running batch already holds. Their InputIdentity values keep them from
                // being added a second time.
                var previous = _runningSourceInputs ?? Array.Empty<FileQueueItem>();
                var previousIdentity = new HashSet<string>(previous.Select(item => item.InputIdentity), StringComparer.OrdinalIgnoreCase);
                // Retry draws on the visible files, narrowed to the caller's selection when one is
                // given; ReturnQueue and FixedQueue take the whole queue.
                var visible = startMode is not (BatchStartMode.ReturnQueue or BatchStartMode.FixedQueue)
                    ? selectedInputs is null ? GetVisibleFiles() : GetVisibleFiles().Where(item => selectedInputs.Contains(item.Path))
                    : _files;
                // Retry candidates skip files already running. LowQualityOcr takes succeeded files
                // whose category marks low OCR quality. The other retry modes take Failed files,
                // and IncompleteOrFailed also takes Canceled and Skipped ones.
                var retry = startMode is BatchStartMode.Retry
                    ? _files.Where(item => !previousIdentity.Contains(item.InputIdentity) && (mode is UiBatchMode.LowQualityOcr
                        ? item.LastStatus == "Succeeded" && RetryStrategyResolver.HasLowOcrQuality(item.LastFailureCategory)
                        : item.LastStatus == "Failed" || (mode is UiBatchMode.IncompleteOrFailed && item.LastStatus is "Canceled" or "Skipped")))
                    : Enumerable.Empty<FileQueueItem>();
                // The running inputs come first, then new files, deduplicated by InputIdentity
                // with the first occurrence kept. Example: previous A,B; visible B,C; retry C,D
                // gives A,B,C,D.
                filesForRequest = previous.Concat(visible.Concat(retry).Where(item => !previousIdentity.Contains(item.InputIdentity))).GroupBy(item => item.InputIdentity).Select(group => group.First()).ToArray();
                // Because the running inputs are included, this throws only when the running batch
                // has no recorded inputs and nothing new qualifies.
                if (filesForRequest.Count == 0) throw new InvalidOperationException(UiText.T(startMode is BatchStartMode.Retry ? "没有符合重试条件的文件。" : "没有新增文件。"));
                // Any file routed to its own output directory needs a checkpoint folder that
                // carries the per-file map.
                var anyRoutes = filesForRequest.Any(item => item.HasMappedOutputDirectory);
                // A new GUID-named folder under BatchRecoveryRoot is used unless
                // _returnQueueCheckpointPath is set and the compared path differs from
                // _queueCheckpointPath (case-insensitively); in that case the return checkpoint
                // folder is reused. The compared path is the return snapshot when one exists,
                // otherwise the return checkpoint.
                queueRecoveryDirectory = _returnQueueSnapshotPath is null
                    ? _returnQueueCheckpointPath is null
                        ? Path.Combine(BatchRecoveryRoot, Guid.NewGuid().ToString("N"))
                        : _returnQueueCheckpointPath.Equals(_queueCheckpointPath, StringComparison.OrdinalIgnoreCase)
                            ? Path.Combine(BatchRecoveryRoot, Guid.NewGuid().ToString("N"))
                            : _returnQueueCheckpointPath
                    : _returnQueueSnapshotPath.Equals(_queueCheckpointPath, StringComparison.OrdinalIgnoreCase)
                        ? Path.Combine(BatchRecoveryRoot, Guid.NewGuid().ToString("N"))
                        : _returnQueueCheckpointPath ?? Path.Combine(BatchRecoveryRoot, Guid.NewGuid().ToString("N"));
                // Without mapped outputs no checkpoint is passed on, although the queue state is
                // still saved.
                checkpointDirectory = anyRoutes ? queueRecoveryDirectory : null;
                // The queue state is written under the run-lock file name inside the recovery
                // folder. A write failure is only logged, so the run continues without recovery
                // data.
                try { BatchQueueStateStore.Save(Path.Combine(queueRecoveryDirectory, BatchRunLock.FileName), filesForRequest); }
                catch (Exception exception) { AppendLog(UiText.TechnicalWarning("QUEUE_RECOVERY_FAILED") + ": " + exception.Message); }
                // A failed read-back drops the checkpoint, so the run goes ahead without the
                // per-file output map.
                if (anyRoutes)
                {
                    try
                    {
                        // The per-file output map is the queue state written above; it must read back.
                        _ = QueueSnapshotStore.Load(Path.Combine(queueRecoveryDirectory, BatchRunLock.FileName)) ?? throw new FileNotFoundException(UiText.T("队列映射未写入。"));
                    }
                    catch (Exception exception)
                    {
                        AppendLog(UiText.TechnicalWarning("QUEUE_MAP_FAILED") + ": " + exception.Message); checkpointDirectory = null;
                    }
                }
                // With no return snapshot, both branches give queueRecoveryDirectory, since
                // checkpointDirectory is either that folder or null. With a return snapshot the
                // session keeps its earlier value.
                session.QueueSnapshotPath = _returnQueueSnapshotPath is null ? checkpointDirectory is null ? queueRecoveryDirectory : checkpointDirectory : session.QueueSnapshotPath;
                // Not guarded here: a save failure goes to the catch at the end.
                session.Save();
            }
            else
            {
                // Selected, Full, ReturnQueue and FixedQueue all take the whole queue here. A
                // Selected start narrows to its files only through the argument passed to
                // StartBatchAsync.
                filesForRequest = mode switch
                {
                    UiBatchMode.Searched => GetVisibleFiles(),
                    UiBatchMode.Failed => _files.Where(item => item.LastStatus == "Failed").ToArray(),
                    UiBatchMode.IncompleteOrFailed => _files.Where(item => item.LastStatus is "Failed" or "Canceled" or "Skipped").ToArray(),
                    UiBatchMode.LowQualityOcr => _files.Where(item => item.LastStatus == "Succeeded" && RetryStrategyResolver.HasLowOcrQuality(item.LastFailureCategory)).ToArray(),
                    _ => _files.ToArray()
                };
                // Each mode reports its own empty-set message through the catch.
                if (filesForRequest.Count == 0)
                    throw new InvalidOperationException(UiText.T(mode switch
                    {
                        UiBatchMode.Searched => "搜索结果为空。",
                        UiBatchMode.Failed => "没有失败文件。",
                        UiBatchMode.IncompleteOrFailed => "没有未完成或失败的文件。",
                        UiBatchMode.LowQualityOcr => "没有低质量OCR文件。",
                        _ => "没有输入文件。"
                    }));
                // Retry modes also append the files they picked to _batchReturnQueue.
                if (mode is UiBatchMode.Failed or UiBatchMode.IncompleteOrFailed or UiBatchMode.LowQualityOcr)
                    _batchReturnQueue.AddRange(filesForRequest);
                // This branch always writes its snapshot to a new recovery folder.
                queueRecoveryDirectory = Path.Combine(BatchRecoveryRoot, Guid.NewGuid().ToString("N"));
                try { BatchQueueStateStore.Save(Path.Combine(queueRecoveryDirectory, BatchRunLock.FileName), filesForRequest); }
                catch (Exception exception) { AppendLog(UiText.TechnicalWarning("QUEUE_RECOVERY_FAILED") + ": " + exception.Message); }
                // The session points at the new folder even when the snapshot write above failed;
                // this save is not guarded either.
                session.QueueSnapshotPath = queueRecoveryDirectory; session.Save();
                // Same read-back rule as the append branch: the checkpoint is kept only if the
                // written queue state loads back.
                var anyRoutes = filesForRequest.Any(item => item.HasMappedOutputDirectory);
                checkpointDirectory = anyRoutes ? queueRecoveryDirectory : null;
                if (anyRoutes)
                {
                    try
                    {
                        // The per-file output map is the queue state written above; it must read back.
                        _ = QueueSnapshotStore.Load(Path.Combine(queueRecoveryDirectory, BatchRunLock.FileName)) ?? throw new FileNotFoundException(UiText.T("队列映射未写入。"));
                    }
                    catch (Exception exception)
                    {
                        AppendLog(UiText.TechnicalWarning("QUEUE_MAP_FAILED") + ": " + exception.Message);
                        checkpointDirectory = null;
                    }
                }
            }
            // The request holds the chosen paths in the order picked above.
            var request = BuildRequest(filesForRequest.Select(item => item.Path).ToArray());
            // Null when no file has a mapped output or the read-back failed.
            _returnQueueCheckpointPath = checkpointDirectory;
            // Queue-driven starts record the checkpoint folder, or the literal marker
            // "engine-managed" when there is none, overriding the snapshot path set earlier.
            if (startMode is BatchStartMode.ReturnQueue or BatchStartMode.FixedQueue) session.QueueSnapshotPath = checkpointDirectory ?? "engine-managed";
            // The checkpoint path is stored only when a checkpoint folder exists.
            session.QueueCheckpointPath = checkpointDirectory is not null ? checkpointDirectory : null;
            session.Save();
            // Not awaited: the checkpoint sync runs alongside the start, and its result is
            // discarded.
            _ = SyncQueueCheckpointAsync();
            // Every start, retry and resume runs through StartBatchAsync: its permission and
            // capability checks, the paid-feature notice, the checkpoint and the reports. A caller's
            // own selection (OCR review) is kept; otherwise the files chosen above are run.
            await StartBatchAsync(mode, selectedInputFiles ?? request.InputFiles.ToArray());
        }
        catch (Exception exception)
        {
            // With no executor the user sees a message box unless the exception is a stop notice.
            // With an executor the failure is only logged, as a failed standby-plan write.
            if (executor is null)
            {
                if (!IsStopNotice(exception))
                    System.Windows.MessageBox.Show(this, ExceptionText.UserMessage(exception), UiText.TechnicalWarning("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else AppendLog(UiText.T("候补计划写入失败：") + exception.Message);
        }
    }

    /// <summary>
    /// Asks for passwords and re-runs failed password-protected inputs, round after round, until
    /// none are left, the token is canceled or the dialog returns no result. Each round runs in a
    /// temporary folder, moves the outputs into the real output directory, replaces the original
    /// batch entries in place and records the typed password per input in assignedPasswords.
    /// </summary>
    private async Task RetryPasswordFailuresInteractivelyAsync(
        ConversionRequest request,
        BatchConversionResult batch,
        ConversionExecutor executor,
        IProgress<string> progress,
        bool useWorkerProcess,
        CancellationToken cancellationToken,
        IDictionary<string, string?> assignedPasswords)
    {
        // The 200-round cap bounds the loop if wrong passwords keep being entered.
        for (var round = 0; round < 200; round++)
        {
            // Indexes are kept because results are matched to request.InputFiles by position.
            var retryable = batch.Items.Select((item, index) => new { item, index }).Where(value => IsRetryablePasswordFailure(value.item)).ToArray();
            if (retryable.Length == 0 || cancellationToken.IsCancellationRequested) break;
            var inputs = retryable.Select(value => request.InputFiles[value.index]).ToArray();
            // The dialog is opened through the Dispatcher so it is created on the UI thread.
            var code = await Dispatcher.InvokeAsync(() =>
            {
                var dialog = FilePasswordWindow.ForFiles(inputs, reapply: true);
                dialog.Owner = this;
                _ = dialog.ShowDialog();
                return dialog.Result;
            });
            // A null result means the dialog was dismissed; any remaining failures stay as they
            // are.
            if (code is null) break;
            // Each retryable input is repeated code.Count times. Example: two failures and a Count
            // of 2 give A, A, B, B.
            var retryInputs = retryable.SelectMany(value => Enumerable.Repeat(inputs[Array.IndexOf(inputs, request.InputFiles[value.index])], code.Count)).ToArray();
            // A unique temp folder per round keeps retry outputs apart from the real output
            // directory until they are moved.
            var retryDirectory = Path.Combine(Path.GetTempPath(), "Office3Convert", "password-retry-" + Guid.NewGuid().ToString("N"));
            // Declared inside the loop body, so the secret scope is disposed at the end of each
            // round, after the retry run has finished.
            using var retrySecret = code.TransferToScope();
            // The copy keeps every setting but swaps in the retry inputs, the temp folder and the
            // passwords taken from the secret scope.
            var retryRequest = CopyRequestForInputs(request, retryInputs, retryDirectory, retrySecret.ApplyTo(request));
            // The executor accepts a password only for the files it is assigned to: the typed one
            // is assigned to the files listed in the dialog.
            foreach (var input in inputs) assignedPasswords[input] = retryRequest.InputPassword;
            // Resolved once so every moved output lands under the same absolute directory.
            var outputDirectory = Path.GetFullPath(request.OutputDirectory);
            var retryBatch = await _batchRunner.RunAsync(retryRequest,
                executor,
                progress,
                usedWorkerProcess: useWorkerProcess,
                maxConcurrency: _currentMaxConcurrency,
                cancellationToken: cancellationToken);
            // Groups retry results by zero-based Sequence.
            var retryByIndex = retryBatch.Items.GroupBy(item => item.Sequence - 1).ToDictionary(group => group.Key, group => group.ToArray());
            var localOutputIndex = 0;
            // Integer division maps each retry result back to its retryable entry. Example: with
            // Count 2, retry result 3 belongs to retryable[1].
            for (var retryInput = 0; retryInput < retryBatch.Items.Count; retryInput++)
            {
                var originalPosition = retryable[retryInput / code.Count].index;
                var result = batch.Items[originalPosition];
                // The failed attempt's outputs are deleted before its entry is replaced.
                DeleteConvertedOutputFiles(result);
                // The group cursor advances by the group size, so one retry input that produced
                // several results is consumed as a block.
                var localItem = retryByIndex[localOutputIndex];
                localOutputIndex += localItem.Length;
                foreach (var item in localItem) ApplyBatchItemResult(item);
                var original = request.InputFiles[originalPosition];
                // Moves the outputs out of the temp folder and rebuilds the result in the original
                // entry's place.
                var replacement = FinalizePasswordRetryResult(result, retryBatch.Items[retryInput], outputDirectory, Path.GetFileName(original), original);
                // Writes the replacement into the original batch slot through IList, which
                // requires the underlying collection to accept writes. It renumbers image outputs,
                // fills the frame count for PdfToTiff, and applies the result to the queue.
                ApplyBatchItemResult(((IList<BatchConversionItemResult>)batch.Items)[originalPosition] = ReportedPdfImageFrameCount(RetriedItemRepair.RenumberImageOutputs(replacement), request.Operation, ImagePdfPageCount(request.InputFiles[originalPosition], request.OutputDirectory, request.Operation)));
            }
        }
    }
    /// <summary>Deletes the output files an item reported, and then their folders left empty.</summary>
    private static void DeleteConvertedOutputFiles(BatchConversionItemResult item)
    {
        // Only paths that still exist are deleted.
        foreach (var path in item.OutputFiles.Where(File.Exists)) File.Delete(path);
        // Each parent folder is removed only if it still exists, is not the item's own output
        // directory, and is now empty. Only the folders directly holding the outputs are checked;
        // higher folders are left alone.
        foreach (var folder in item.OutputFiles.Select(Path.GetDirectoryName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            if (Directory.Exists(folder) && !BatchCheckpointStore.PathsEqual(folder, item.OutputDirectory) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }
    /// <summary>
    /// Moves a retry's outputs out of its temporary directory into the output directory, each
    /// top-level file or folder under a free name there, and returns the retry's result in the
    /// original entry's place (batch, sequence, input) with the moved paths.
    /// </summary>
    private static BatchConversionItemResult FinalizePasswordRetryResult(BatchConversionItemResult original, BatchConversionItemResult retry, string outputDirectory, string inputName, string inputFile)
    {
        // Caches one target per top-level name, so files under the same retry folder land in the
        // same renamed folder, and the later validation-path mapping returns the same targets.
        var tops = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string Final(string path)
        {
            // Splits the path at the first separator only. Example: "scan\p1.png" gives "scan" and
            // "p1.png"; a file at the top gives one part.
            var parts = Path.GetRelativePath(retry.OutputDirectory, path).Split(Path.DirectorySeparatorChar, 2);
            if (!tops.TryGetValue(parts[0], out var top))
                tops[parts[0]] = top = Directory.Exists(Path.Combine(retry.OutputDirectory, parts[0]))
                    ? PathHelpers.ResolveOutputDirectoryPath(outputDirectory, parts[0], OutputPathPolicy.UniqueName)
                    : PathHelpers.ResolveOutputFilePath(outputDirectory, parts[0], OutputPathPolicy.UniqueName);
            return parts.Length == 1 ? top : Path.Combine(top, parts[1]);
        }
        // ToArray runs every move right away, before the validation paths are remapped.
        var outputs = retry.OutputFiles.Select(path =>
        {
            var target = Final(path);
            // Creates the parent folder first because File.Move does not create missing folders.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(path, target);
            return target;
        }).ToArray();
        // The validation results keep their data; only their paths are remapped with the same
        // cached targets.
        return RetriedItemRepair.With(retry, original, [inputFile], inputName, outputDirectory, outputs,
            retry.OutputValidationResults.Select(result => result with { Path = Final(result.Path) }).ToArray());
    }
    /// <summary>
    /// A PDF rendered into one multi-frame image reports the PDF's page count as that image's
    /// frame count; a count of 0 leaves the item as it is.
    /// </summary>
    private static BatchConversionItemResult ReportedPdfImageFrameCount(BatchConversionItemResult item, ConversionOperation operation, int pageCount) =>
        operation != ConversionOperation.PdfToTiff || pageCount <= 0 ? item : RetriedItemRepair.With(item,
            validations: item.OutputValidationResults.Select(result => result.Kind == "Image" && result.Count is null ? result with { Count = pageCount } : result).ToArray());
    /// <summary>
    /// The page count of a PDF input rendered into one multi-frame image (PdfToTiff); 0 for other
    /// operations and for a PDF that does not open without its password.
    /// </summary>
    private static int ImagePdfPageCount(string inputFile, string outputDirectory, ConversionOperation operation)
    {
        if (operation != ConversionOperation.PdfToTiff) return 0;
        // Any open failure, such as an encrypted, damaged or missing file, gives 0 and leaves the
        // frame count untouched.
        try { using var document = UglyToad.PdfPig.PdfDocument.Open(inputFile); return document.NumberOfPages; }
        catch (Exception) { return 0; }
    }
    /// <summary>
    /// Only items whose status is exactly "Failed" qualify. Their category comes from the
    /// classifier reading the error message, and only the two password categories count.
    /// </summary>
    private static bool IsRetryablePasswordFailure(BatchConversionItemResult item)
    {
        if (!string.Equals(item.Status, "Failed", StringComparison.Ordinal)) return false;
        var category = FailureCategoryClassifier.Classify(item.Status, item.ErrorMessage);
        return category is "PasswordRequired" or "InvalidPassword";
    }
    /// <summary>
    /// Copies the listed settings into a new request. When secretSource is given, all three
    /// passwords come from it, and outputDirectory replaces the output folder when given.
    /// Properties not listed here take their defaults in the copy.
    /// </summary>
    private static ConversionRequest CopyRequestForInputs(ConversionRequest request, IReadOnlyList<string> inputFiles, string? outputDirectory = null, ConversionRequest? secretSource = null) => new()
    {
        Operation = request.Operation,
        InputFiles = inputFiles,
        OutputDirectory = outputDirectory ?? request.OutputDirectory,
        ToolsDirectory = request.ToolsDirectory,
        OutputFileName = request.OutputFileName,
        PageRange = request.PageRange,
        InputPassword = secretSource is null ? request.InputPassword : secretSource.InputPassword,
        OwnerPassword = secretSource is null ? request.OwnerPassword : secretSource.OwnerPassword,
        UserPassword = secretSource is null ? request.UserPassword : secretSource.UserPassword,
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
        OutputNamingTemplate = request.OutputNamingTemplate,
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
        PdfWatermarkOptions = request.PdfWatermarkOptions,
        PdfSplitOptions = request.PdfSplitOptions,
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
        PdfRotationDegrees = request.PdfRotationDegrees,
        WatermarkText = request.WatermarkText,
        OcrLanguage = request.OcrLanguage,
        OcrUserWordsFile = request.OcrUserWordsFile,
        OcrEnginePreference = request.OcrEnginePreference,
        OcrPreprocessingMode = request.OcrPreprocessingMode,
        OcrPdfMode = request.OcrPdfMode,
        OcrBlankPagePolicy = request.OcrBlankPagePolicy,
        OcrQualityPolicy = request.OcrQualityPolicy,
        OcrMinimumMeanConfidence = request.OcrMinimumMeanConfidence,
        DocxLayoutMode = request.DocxLayoutMode,
        WorkerTimeoutSeconds = request.WorkerTimeoutSeconds,
        OutputPolicy = request.OutputPolicy
    };
    /// <summary>
    /// An active import or queue load is canceled first, and the running batch is left alone in
    /// that case.
    /// </summary>
    private void CancelClick(object sender, RoutedEventArgs e)
    {
        var inputCancellation = _inputImportCancellation;
        if (inputCancellation is not null)
        {
            AppendLog(UiText.T(_queueRecoveryLoading ? "已请求取消队列载入。" : "已请求取消导入。"));
            StatusText.Text = UiText.T(_queueRecoveryLoading ? "正在取消载入" : "正在取消导入");
            BatchProgressText.Text = UiText.T(_queueRecoveryLoading
                ? "正在取消队列载入。"
                : "正在取消导入，原队列保持不变。");
            // The button is disabled right after the request so a second click cannot repeat it.
            inputCancellation.Cancel();
            CancelButton.IsEnabled = false;
            return;
        }
        // With no batch running there is nothing to cancel.
        if (_cancellation is null) return;
        AppendLog(UiText.T("已请求取消。"));
        StatusText.Text = UiText.T("正在取消");
        // The tracker is marked first, so the progress display shows the canceling state when the
        // token fires.
        _batchProgressTracker?.SetCancellationRequested();
        RefreshBatchProgressDisplay();
        _cancellation?.Cancel();
    }
    /// <summary>
    /// Pausing only stops new files from being scheduled; files already running finish.
    /// </summary>
    private void PauseClick(object sender, RoutedEventArgs e)
    {
        if (_runControl is null) return;
        // Pause and Resume are toggled so only the valid next action is enabled.
        _runControl.Pause();
        AppendLog(UiText.T("已暂停调度，正在运行的文件会继续处理，新文件等待。"));
        PauseButton.IsEnabled = false;
        ResumeButton.IsEnabled = true;
        StatusText.Text = UiText.T("已暂停调度，运行中的文件继续");
        _batchProgressTracker?.SetSchedulingPaused(true);
        RefreshBatchProgressDisplay();
    }

    private void ResumeClick(object sender, RoutedEventArgs e)
    {
        if (_runControl is null) return;
        _runControl.Resume();
        AppendLog(UiText.T("已恢复调度。"));
        PauseButton.IsEnabled = true;
        ResumeButton.IsEnabled = false;
        StatusText.Text = UiText.T("运行中");
        _batchProgressTracker?.SetSchedulingPaused(false);
        RefreshBatchProgressDisplay();
    }

    /// <summary>
    /// A one-way request: all three run controls are disabled, so it cannot be undone from the UI.
    /// </summary>
    private void StopAfterCurrentClick(object sender, RoutedEventArgs e)
    {
        if (_runControl is null) return;
        _runControl.RequestStopAfterCurrent();
        _batchProgressTracker?.SetStopRequested();
        RefreshBatchProgressDisplay();
        AppendLog(UiText.T("已请求在当前运行文件完成后停止。"));
        StopAfterCurrentButton.IsEnabled = false;
        ResumeButton.IsEnabled = false;
        PauseButton.IsEnabled = false;
    }

    private void OpenOutputClick(object sender, RoutedEventArgs e)
    {
        var directory = OutputFolderText.Text.Trim();
        if (string.IsNullOrWhiteSpace(directory)) return;
        try
        {
            // Creating the folder first lets the shell open an output folder that does not exist
            // yet.
            Directory.CreateDirectory(directory);
            // UseShellExecute opens the folder with the system's default handler.
            Process.Start(new ProcessStartInfo { FileName = directory, UseShellExecute = true });
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(this, ExceptionText.UserMessage(exception), UiText.TechnicalWarning("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportLogClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var outputDirectory = OutputFolderText.Text.Trim();
            if (string.IsNullOrWhiteSpace(outputDirectory)) throw new InvalidOperationException(UiText.T("请先选择输出目录，再导出日志。"));
            // Writes the log text as JSON lines into the output folder and returns the path of the
            // file it created.
            var path = ConversionLogExporter.ExportJsonLinesLog(outputDirectory, LogText.Text);
            AppendLog(UiText.T("日志已导出：") + path);
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(this, exception.Message, UiText.T("导出日志失败"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportSupportPackageClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new SupportPackageWindow(new SupportPackageOptions { ToolsDirectory = ToolsFolderText.Text.Trim() }) { Owner = this };
            dialog.ShowDialog();
            // LastResult stays null when the dialog closes without exporting, and nothing is
            // logged then.
            var result = dialog.LastResult;
            if (result is not null) AppendLog(UiText.T("支持包已导出：") + result.PackagePath);
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(this, exception.Message, UiText.T("导出支持包失败"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportTaskClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        try
        {
            if (_files.Count == 0) throw new InvalidOperationException(UiText.T("请先添加至少一个输入文件，再导出任务。"));
            var outputDirectory = OutputFolderText.Text.Trim();
            if (string.IsNullOrWhiteSpace(outputDirectory)) throw new InvalidOperationException(UiText.T("请先选择输出目录，再导出任务。"));

            // Per-file output mappings count only for operations that keep their inputs separate;
            // JSONL then becomes the default format.
            var hasMappedOutputDirectories = !GetSelectedOperation().CombinesInputs() && _files.Any(file => file.HasMappedOutputDirectory);
            var dialog = new SaveFileDialog
            {
                Title = UiText.T("导出任务 JSON"),
                FileName = hasMappedOutputDirectories ? "tasks.jsonl" : "task.json",
                Filter = UiText.T("任务 JSON (*.json)|*.json|批任务 JSONL (*.jsonl)|*.jsonl|所有文件 (*.*)|*.*"),
                FilterIndex = hasMappedOutputDirectories ? 2 : 1,
                DefaultExt = hasMappedOutputDirectories ? ".jsonl" : ".json",
                AddExtension = true,
                InitialDirectory = Directory.Exists(outputDirectory) ? outputDirectory : Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };
            if (dialog.ShowDialog(this) != true) return;

            Directory.CreateDirectory(Path.GetDirectoryName(dialog.FileName) ?? outputDirectory);
            // The chosen file's extension decides the format, whatever filter is selected.
            if (string.Equals(Path.GetExtension(dialog.FileName), ".jsonl", StringComparison.OrdinalIgnoreCase))
            {
                ExportTaskJsonLines(dialog.FileName);
            }
            else
            {
                // A single JSON task has one output directory, so a queue with mappings is refused
                // here.
                if (hasMappedOutputDirectories) throw new InvalidOperationException(UiText.T("队列包含目录映射，请导出为批任务 JSONL，以保留每个文件的输出目录。"));
                var request = BuildRequest(_files.Select(file => file.Path).ToArray());
                var task = ConversionTaskSpec.FromRequest(
                    request,
                    UseBridgeCheck.IsChecked == true,
                    ParseMaxConcurrency(),
                    false,
                    false,
                    false,
                    null,
                    true,
                    true,
                    ParseTransientRetries(),
                    ParseConsecutiveFailureLimit());
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(task, TaskJsonOptions), new UTF8Encoding(false));
            }

            AppendLog(UiText.T("任务已导出：") + dialog.FileName);
            // The notice is logged whenever any password box or queued file holds a password.
            if (!string.IsNullOrWhiteSpace(InputPasswordBox.Password) || !string.IsNullOrWhiteSpace(OwnerPasswordBox.Password) || !string.IsNullOrWhiteSpace(UserPasswordBox.Password) ||
                _files.Any(file => file.HasInputPassword))
                AppendLog(UiText.T("导出的任务 JSON 已省略密码字段。"));
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(this, exception.Message, UiText.T("导出任务失败"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes one task per batch input, each carrying that input's files and its own output
    /// directory.
    /// </summary>
    private void ExportTaskJsonLines(string path)
    {
        var lines = new List<string>();
        var request = BuildRequest(_files.Select(file => file.Path).ToArray());
        foreach (var batchInput in BuildBatchInputs(request))
        {
            var inputRequest = CopyRequestForInputs(request, batchInput.InputFiles, batchInput.OutputDirectory);
            var task = ConversionTaskSpec.FromRequest(
                inputRequest,
                UseBridgeCheck.IsChecked == true,
                ParseMaxConcurrency(),
                false,
                false,
                false,
                null,
                true,
                true,
                ParseTransientRetries(),
                ParseConsecutiveFailureLimit());
            // Serialized without indentation so each task stays on one line. The shared options
            // are copied rather than changed.
            lines.Add(JsonSerializer.Serialize(task, new JsonSerializerOptions(TaskJsonOptions) { WriteIndented = false }));
        }

        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }
    private void OpenHistoryClick(object sender, RoutedEventArgs e) => OpenTaskCenter(showLogs: false);
    private void OpenLogsClick(object sender, RoutedEventArgs e) => OpenTaskCenter(showLogs: true);

    private void OperationChanged(object sender, RoutedEventArgs e)
    {
        // Ignores selection changes that are not an OperationOption.
        if (OperationCombo.SelectedItem is not OperationOption option) return;
        var capability = OperationCatalog.Get(option.Operation);
        OutputNameText.IsEnabled = capability.SupportsOutputFileName;
        PageRangeText.IsEnabled = capability.SupportsPageRange;
        JpegQualitySlider.IsEnabled = capability.SupportsJpegQuality;
        PdfImageDpiText.IsEnabled = capability.SupportsPdfImageDpi;
        ImageGrayscaleCheck.IsEnabled = capability.SupportsImageGrayscale;
        ImagePatternText.IsEnabled = capability.SupportsImageFileNamePattern;
        OcrLanguageText.IsEnabled = capability.SupportsOcrLanguage;
        OcrUserWordsGroup.IsEnabled = OcrUserWordsPolicy.Supports(capability.Operation);
        OcrEngineCombo.IsEnabled = capability.SupportsOcrLanguage;
        OcrPreprocessingCombo.IsEnabled = capability.SupportsOcrLanguage;
        // These combos depend on fixed operation checks rather than on capability flags.
        OcrPdfModeCombo.IsEnabled = option.Operation == ConversionOperation.PdfOcrSearchablePdf;
        OcrBlankPageCombo.IsEnabled = option.Operation is ConversionOperation.PdfOcrSearchablePdf or ConversionOperation.ImageOcrSearchablePdf or ConversionOperation.PdfOcrDocx;
        OcrQualityPolicyCombo.IsEnabled = capability.SupportsOcrLanguage;
        OcrMinimumConfidenceText.IsEnabled = capability.SupportsOcrLanguage;
        DocxLayoutCombo.IsEnabled = capability.SupportsDocxLayout;
        RotationDegreesText.IsEnabled = capability.SupportsRotation;
        ImageJpegTargetGroup.IsEnabled = capability.Operation == ConversionOperation.ImageToJpg;
        ImageFramesGroup.IsEnabled = ImageFrameSelectionPolicy.Supports(capability.Operation);
        ImageStitchGroup.IsEnabled = ImageStitchBuilder.Supports(capability.Operation);
        ImageContactSheetGroup.IsEnabled = ImageContactSheetBuilder.Supports(capability.Operation);
        ImageTransformOptionsGroup.IsEnabled = ImageTransform.Supports(capability.Operation);
        ImageTransformPreviewButton.Content = capability.Operation == ConversionOperation.ImageTiffAssembly
            ? UiText.T("预览合成TIFF帧清单…")
            : UiText.T("预览所选图片并生成…");
        PerPageOcrOptionsGroup.IsEnabled = PerPageOcrPolicy.Supports(capability.Operation);
        ManualTableOptionsGroup.IsEnabled = PdfManualTableExtractor.Supports(capability.Operation);
        DocxReadingOptionsGroup.IsEnabled = PdfDocxReadingPolicy.Supports(capability.Operation);
        DocxFormattingOptionsGroup.IsEnabled = DocxFormattingPolicy.Supports(capability.Operation);
        DocxImageOptionsGroup.IsEnabled = DocxImagePolicy.Supports(capability.Operation);
        NUpOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.NUpPdf;
        CropOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.CropPdfMargins;
        TocOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.CreatePdfTableOfContents;
        PageLabelOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.EditPdfPageLabels;
        BookmarkOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.EditPdfBookmarks;
        AttachmentImportOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.ImportPdfAttachments;
        RegionImageOptionsGroup.IsEnabled = PdfRegionImageExporter.Supports(capability.Operation);
        PdfTiffOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.PdfToTiff;
        FormFlattenOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.FlattenPdfForms;
        AnnotationOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.AddPdfAnnotations;
        FormFillOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.FillPdfForm;
        RedactionOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.RasterRedactPdf;
        MetadataOptionsGroup.IsEnabled = capability.Operation == ConversionOperation.EditPdfMetadata;
        WatermarkTextBox.IsEnabled = capability.SupportsWatermark;
        var pageNumberMode = capability.Operation == ConversionOperation.NumberPdfPages;
        WatermarkLabel.Text = pageNumberMode ? UiText.T("页码前缀") : UiText.T("水印文字");
        WatermarkOptionsGroup.Header = pageNumberMode ? UiText.T("页码样式与起始编号") : UiText.T("水印图片与样式");
        WatermarkEditor.SetNumberingMode(pageNumberMode);
        WatermarkOptionsGroup.IsEnabled = capability.SupportsWatermark;
        EncryptPanel.IsEnabled = capability.SupportsEncryptionPasswords;
        // The encryption panel is dimmed as well as disabled.
        EncryptPanel.Opacity = capability.SupportsEncryptionPasswords ? 1 : .45;
        ImagePdfLayoutPanel.Visibility = capability.SupportsImagePdfLayout ? Visibility.Visible : Visibility.Collapsed;
        ImagePdfPaperSizeCombo.IsEnabled = capability.SupportsImagePdfLayout;
        ImagePdfOrientationCombo.IsEnabled = capability.SupportsImagePdfLayout;
        ImagePdfMarginText.IsEnabled = capability.SupportsImagePdfLayout;
        // Sorting is turned off and any existing sort is cleared on every operation change, so the
        // grid keeps the queue order.
        FilesGrid.CanUserSortColumns = false;
        FilesGrid.Items.SortDescriptions.Clear();
        // For operations that combine images, the output name is cleared only if it still equals
        // the automatically set one; a name the user typed is kept.
        if (capability.Operation == ConversionOperation.ImagesToPdf ||
            capability.Operation == ConversionOperation.ImageTiffAssembly ||
            ImageContactSheetBuilder.Supports(capability.Operation) ||
            ImageStitchBuilder.Supports(capability.Operation))
        {
            if (string.Equals(OutputNameText.Text, _automaticOutputFileName, StringComparison.Ordinal))
            { OutputNameText.Text = string.Empty; _automaticOutputFileName = null; }
        }
        RefreshStatus();
    }

    private void RefreshCapabilitiesClick(object sender, RoutedEventArgs e) => RefreshCapabilities();

    private async void AddFilesClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        var operation = GetSelectedOperation();
        // The file filter depends on the selected operation.
        var dialog = new OpenFileDialog { Multiselect = true, Filter = UiLabels.InputFilter(operation) };
        if (dialog.ShowDialog(this) != true) return;
        await ImportPathsAsync(dialog.FileNames);
    }

    private async void AddFolderClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        try
        {
            // The WinForms folder dialog is disposable, hence the using.
            using var dialog = new Forms.FolderBrowserDialog { Description = UiText.T("选择包含输入文件的目录") };
            if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
            await ImportPathsAsync([dialog.SelectedPath]);
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(this, exception.Message, UiText.T("添加目录失败"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RemoveFilesClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        // Copied to a list first because removing items changes SelectedItems while it is being
        // enumerated.
        var selected = FilesGrid.SelectedItems.Cast<FileQueueItem>().ToList();
        foreach (var item in selected)
        {
            // Each file's stored password is cleared before the file leaves the queue.
            item.SetInputPassword(null);
            _files.Remove(item);
        }
        RefreshStatus();
    }

    private void ClearFilesClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        // Clears every stored password before the queue is emptied.
        foreach (var file in _files) file.SetInputPassword(null);
        _files.Clear();
        RefreshStatus();
    }
}
