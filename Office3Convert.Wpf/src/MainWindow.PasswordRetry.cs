/*
 * Re-runs single-file items from a finished batch that failed for a missing or rejected password,
 * asking the user for a password each time. For each such failure still matched to a queued file,
 * it loops through these steps: prompt, store the password on the queue entry, reload recovery
 * state from the batch checkpoint, save the queue snapshot, and run a one-item batch with the
 * checkpoint's run options. Each attempt's results update the queue, reports and history, and the
 * loop repeats while the new outcome still classifies as a password failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Office3Convert.Core;
using WpfMessageBox = System.Windows.MessageBox;

namespace Office3Convert.Wpf;

public partial class MainWindow : Window
{
    private async Task RetryRetryablePasswordItemsAsync(
        BatchConversionResult batch,
        ConversionRequest request,
        ConversionExecutor executor,
        IProgress<string> progress,
        bool useWorkerProcess,
        CancellationToken cancellationToken)
    {
        foreach (var failed in batch.Items.Where(IsRetryablePasswordFailure))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Items with several inputs are skipped, because the prompt, the queue lookup and the
            // checkpoint match all work on one path.
            if (failed.InputFiles.Count != 1)
            {
                continue;
            }

            var inputPath = failed.InputFiles[0];
            // The queue entry is where the typed password is kept. Failures whose file has left
            // the queue are skipped.
            var current = _files.FirstOrDefault(file => BatchCheckpointStore.PathsEqual(file.InputFullPath, inputPath));
            if (current == null)
            {
                continue;
            }

            var category = Office3Convert.Core.FailureCategoryClassifier.Classify(failed.Status, failed.ErrorMessage);
            // Any other category ends the loop. This includes a different error after a correct
            // password.
            while (category is "PasswordRequired" or "InvalidPassword")
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A stop-after-current request is checked before each prompt, so no new attempt
                // starts once it is set.
                if (_runControl?.StopAfterCurrentRequested ?? false)
                {
                    break;
                }

                // The InvalidPassword flag tells the prompt that an earlier password was rejected.
                var invalidPassword = string.Equals(category, "InvalidPassword", StringComparison.Ordinal);
                var password = PasswordPromptWindow.Prompt(this, inputPath, invalidPassword);
                // Null means the user cancelled. Only this file is abandoned; the outer loop moves
                // on to the next failure.
                if (password == null)
                {
                    AppendLog(UiText.F($"已取消 {Path.GetFileName(inputPath)} 的密码重试。"));
                    break;
                }

                // The password is stored before the checkpoint checks below. It stays on the entry
                // even if one of them throws.
                current.SetInputPassword(password);
                if (_queueCheckpointPath == null)
                {
                    throw new IOException(UiText.T("未找到本批次的检查点，密码重试尚未启动。"));
                }

                var checkpointPath = _queueCheckpointPath;
                var workerPath = LegacyBridgeLocator.FindDefault();
                // Checkpoint selection runs off the UI thread.
                var selected = await Task.Run(
                    () => BatchCheckpointStore.SelectForRecovery(checkpointPath, workerPath),
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // A busy checkpoint belongs to another run, so retrying stops for this file.
                if (selected.IsBusy)
                {
                    AppendLog(UiText.T("该批次仍由另一个运行过程占用，稍后可检查并续跑。"), "Warning");
                    break;
                }

                // SingleOrDefault throws if more than one pending checkpoint item matches this
                // path.
                var selectedInput = selected.PendingItems.SingleOrDefault(item =>
                    item.Input.InputFiles.Count == 1
                    && BatchCheckpointStore.PathsEqual(item.Input.InputFiles[0], inputPath));
                if (selectedInput == null)
                {
                    break;
                }

                // The run options are limited to this item's original sequence, so the resumed run
                // covers only this file.
                var runOptions = selected.CreateRunOptions(new[] { selectedInput.OriginalSequence });
                if (!SaveQueueSnapshot(null))
                {
                    throw new IOException(UiText.T("队列快照保存失败，密码重试尚未启动。"));
                }
                SetQueueWaiting(new HashSet<string>(new[] { inputPath }, StringComparer.OrdinalIgnoreCase));
                AppendLog(UiText.F($"使用内存密码重试 {Path.GetFileName(inputPath)}。"));
                var retryRequest = CopyRequestForInputs(selectedInput.Request, new[] { inputPath }, request.OutputDirectory, request);
                var batchProgress = BeginBatchProgressDisplay(1);
                // The per-item callback marshals to the UI thread, so the queue updates while the
                // run is in progress.
                var result = await _batchRunner.RunAsync(
                    retryRequest,
                    executor,
                    progress,
                    item => Dispatcher.Invoke(new Action(() => ApplyBatchItemResult(item))),
                    true,
                    useWorkerProcess,
                    1,
                    _runControl,
                    _programLog,
                    "Interactive password retry",
                    cancellationToken,
                    choices =>
                    {
                        var answer = MessageBoxResult.None;
                        // Dispatcher.Invoke blocks until the dialog closes, so answer is set
                        // before the return below reads it.
                        Dispatcher.Invoke(new Action(() => answer = WpfMessageBox.Show(
                            this,
                            "Another recoverable embedded document needs confirmation. Convert it?",
                            UiText.T("仅单文件重试"),
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question)));
                        // Only Yes converts; No or closing the dialog gives the skip choice.
                        return answer == MessageBoxResult.Yes ? UiText.T("转换") : UiText.T("跳过");
                    },
                    new[] { selectedInput.Input },
                    batchProgress,
                    runOptions,
                    ParseTransientRetries(),
                    ParseConsecutiveFailureLimit(),
                    _batchResourceMonitor);
                FinishBatchProgressDisplay(result);
                // Results are applied again after the run, on top of the live callback, so the
                // final state is on the queue.
                foreach (var item in result.Items)
                {
                    ApplyBatchItemResult(item);
                }

                var reports = BatchReportWriter.Write(retryRequest.OutputDirectory, result);
                var historyPath = ConversionHistoryStore.Append(result, reports, null);
                AppendLog(UiText.F($"密码重试结束：{UiLabels.Status(result.Status)}。"));
                AppendLog(UiText.T("密码重试报告：") + reports.MarkdownPath);
                AppendLog(UiText.T("历史已更新：") + historyPath);
                // Single expects exactly one item, because the run was given one input.
                var itemResult = result.Items.Single();
                if (string.Equals(itemResult.Status, "Succeeded", StringComparison.Ordinal))
                {
                    break;
                }

                // For example, a second wrong password classifies as InvalidPassword, and the next
                // pass prompts again with the rejected flag set.
                category = Office3Convert.Core.FailureCategoryClassifier.Classify(itemResult.Status, itemResult.ErrorMessage);
            }
        }
    }
}
