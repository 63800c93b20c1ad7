/*
 * Restores the window's controls from a saved task spec and checks whether a saved queue snapshot
 * lines up with a batch-recovery checkpoint. It also marks recovered items in the file queue,
 * builds hints about passwords that must be typed again, and opens the region-image and
 * raster-redaction preview dialogs plus the registration or license dialog. The recovery methods
 * share _savedBatchRecovery, _files, _queueSecretPresence and the three password boxes.
 * ApplySavedBatchDisplay and RefreshRecoveryHint read that state, and ResumeSavedBatchAsync hands
 * the actual run to RunBatchFromUiAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Microsoft.Win32;
using Office3Convert.Contracts;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copies every field of the task's request into its control, then the worker, retry and
    /// concurrency settings that live on the task itself.
    /// </summary>
    private void ApplyTaskSpecToUi(ConversionTaskSpec task)
    {
        var request = task.ToRequest();
        // Single throws unless exactly one listed operation option matches the request's
        // operation, so an unknown operation stops the load here.
        OperationCombo.SelectedItem = OperationCombo.Items.OfType<OperationOption>().Single(option => option.Operation == request.Operation);
        OutputFolderText.Text = request.OutputDirectory;
        ToolsFolderText.Text = request.ToolsDirectory;
        OutputNameText.Text = request.OutputFileName ?? string.Empty;
        _automaticOutputFileName = null;
        PageRangeText.Text = request.PageRange ?? string.Empty;
        JpegQualitySlider.Value = request.JpegQuality;
        PdfImageDpiText.Text = request.PdfImageDpi.ToString(CultureInfo.InvariantCulture);
        ApplyExcelPrintOptions(request.ExcelPdfOptions);
        ApplyWordExportOptions(request.WordPdfOptions);
        ApplyPowerPointExportOptions(request.PowerPointPdfOptions);
        ApplyPdfSplitOptions(request.PdfSplitOptions);
        _attachmentOptions = request.PdfAttachmentOptions;
        PageLabelEditor.Load(request.PdfPageLabelOptions);
        TocEditor.Load(request.PdfTocOptions);
        WatermarkEditor.Load(request.PdfWatermarkOptions);
        ApplyPdfBookmarkOptions(request.PdfBookmarkOptions);
        MetadataEditor.Load(request.PdfMetadataOptions);
        RedactionEditor.Load(request.PdfRasterRedactionOptions);
        AnnotationEditor.Load(request.PdfAnnotationOptions);
        FormFillEditor.Load(request.PdfFormFillOptions);
        FormFlattenEditor.Load(request.PdfFormFlattenOptions);
        PdfTiffEditor.Load(request.PdfTiffOptions);
        RegionImageEditor.Load(request.PdfRegionImageOptions);
        ImageFramesText.Text = request.ImageFrameOrder ?? string.Empty;
        ImageJpegTargetEditor.Load(request.ImageJpegTargetOptions);
        ImageStitchEditor.Load(request.ImageStitchOptions);
        ImageContactSheetEditor.Load(request.ImageContactSheetOptions);
        AttachmentImportEditor.Load(request.PdfAttachmentImportOptions);
        CropEditor.Load(request.PdfCropOptions);
        NUpEditor.Load(request.PdfNUpOptions);
        OutputNamingTemplateText.Text = request.OutputNamingTemplate ?? "";
        ManualTableEditor.Load(request.PdfManualTableOptions);
        DocxReadingEditor.Load(request.PdfDocxReadingOptions);
        DocxFormattingEditor.Load(request.DocxFormattingOptions);
        DocxImageEditor.Load(request.DocxImageOptions);
        PerPageOcrEditor.Load(request.PerPageOcrOptions);
        ImageTransformEditor.Load(request.ImageTransformOptions);
        ImageGrayscaleCheck.IsChecked = request.ImageGrayscale;
        ImagePatternText.Text = request.ImageFileNamePattern ?? string.Empty;
        ImagePdfPaperSizeCombo.SelectedItem = request.ImagePdfPaperSize;
        ImagePdfOrientationCombo.SelectedItem = request.ImagePdfOrientation;
        // The "R" round-trip format keeps the double exact when it is shown as text and parsed
        // back.
        ImagePdfMarginText.Text = request.ImagePdfMarginMillimeters.ToString("R", CultureInfo.InvariantCulture);
        RotationDegreesText.Text = request.PdfRotationDegrees.ToString(CultureInfo.InvariantCulture);
        WatermarkTextBox.Text = request.WatermarkText ?? string.Empty;
        OcrLanguageText.Text = request.OcrLanguage ?? string.Empty;
        OcrUserWordsFileText.Text = request.OcrUserWordsFile ?? string.Empty;
        OcrEngineCombo.SelectedItem = request.OcrEnginePreference;
        OcrPreprocessingCombo.SelectedItem = request.OcrPreprocessingMode;
        OcrPdfModeCombo.SelectedItem = request.OcrPdfMode;
        OcrBlankPageCombo.SelectedItem = request.OcrBlankPagePolicy;
        OcrQualityPolicyCombo.SelectedItem = request.OcrQualityPolicy;
        OcrMinimumConfidenceText.Text = request.OcrMinimumMeanConfidence.ToString("R", CultureInfo.InvariantCulture);
        DocxLayoutCombo.SelectedItem = request.DocxLayoutMode;
        OutputPolicyCombo.SelectedItem = request.OutputPolicy;
        WorkerTimeoutText.Text = request.WorkerTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        // UseWorker is nullable, so both null and false leave the box unchecked.
        UseBridgeCheck.IsChecked = task.UseWorker == true;
        // Missing values fall back to 0 retries, a failure limit of 0 and a concurrency of 1.
        TransientRetriesText.Text = (task.TransientRetries ?? 0).ToString(CultureInfo.InvariantCulture);
        ConsecutiveFailureLimitText.Text = (task.ConsecutiveFailureLimit ?? 0).ToString(CultureInfo.InvariantCulture);
        MaxConcurrencyText.Text = (task.MaxConcurrency ?? 1).ToString(CultureInfo.InvariantCulture);
        _lastQueueTask = task;
        UpdateQualityText();
        // Called after every control is set, with this window as sender, as if the operation combo
        // had changed, so operation-dependent UI reacts to the loaded values.
        OperationChanged(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Returns true only when the snapshot's task and the checkpoint agree on fingerprint, output
    /// and tools folders, timeout, worker use and concurrency. Every checkpoint input must also
    /// appear in the queue in strictly increasing order with the expected output folder.
    /// </summary>
    private static bool MatchesQueueRecovery(QueueSnapshot snapshot, BatchRecoverySelection recovery)
    {
        if (snapshot.Task is null)
        {
            return false;
        }

        ConversionRequest taskRequest = snapshot.Task.ToRequest();
        ConversionRequest checkpointRequest = recovery.Checkpoint.TaskSpec.ToRequest();
        // The same override goes to both Compute calls, so the two fingerprints are built under
        // identical secret-presence settings.
        SecretPresenceOverride anySecret = new(false, false, false);
        // On the snapshot side, worker use counts as true when UseWorker is true or the operation
        // requires Office, and that result must equal the recovery's flag. Concurrency defaults to
        // 1 before comparing.
        if (!string.Equals(ConversionRequestFingerprint.Compute(taskRequest, anySecret), ConversionRequestFingerprint.Compute(checkpointRequest, anySecret), StringComparison.Ordinal) ||
            !SameQueuePath(taskRequest.OutputDirectory, checkpointRequest.OutputDirectory) ||
            !SameQueuePath(taskRequest.ToolsDirectory, checkpointRequest.ToolsDirectory) ||
            taskRequest.WorkerTimeoutSeconds != checkpointRequest.WorkerTimeoutSeconds ||
            (snapshot.Task.UseWorker == true || taskRequest.Operation.RequiresOffice()) != recovery.UseWorker ||
            (snapshot.Task.MaxConcurrency ?? 1) != recovery.MaxConcurrency)
        {
            return false;
        }

        // Starts at -1 so an input found at queue index 0 passes the first order check.
        int previousIndex = -1;
        foreach (BatchRecoveryItem recoveryItem in recovery.AllItems)
        {
            foreach (string input in recoveryItem.Input.InputFiles)
            {
                int queueIndex = snapshot.Items.ToList().FindIndex(row => SameQueuePath(row.Path, input));
                // FindIndex gives -1 for an input not in the queue, which is never greater than
                // previousIndex, so a missing input fails. A repeated or out-of-order input fails
                // too: indices 2 then 1 stop at the second input because 1 <= 2.
                if (queueIndex <= previousIndex)
                {
                    return false;
                }

                previousIndex = queueIndex;
                QueueSnapshotItem item = snapshot.Items[queueIndex];
                // Operations that combine inputs write straight into the task's output folder.
                // Otherwise the row's relative folder is joined and normalised, e.g. C:\out plus
                // sub gives C:\out\sub.
                string relativeDirectory = taskRequest.Operation.CombinesInputs()
                    ? taskRequest.OutputDirectory
                    : Path.GetFullPath(Path.Combine(taskRequest.OutputDirectory, item.OutputRelativeDirectory));
                if (!SameQueuePath(relativeDirectory, recoveryItem.Input.OutputDirectory))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Compares two paths after resolving them to full paths and trimming trailing separators,
    /// ignoring case; C:\Out\ and c:\out are equal. Path.GetFullPath throws on an empty or invalid
    /// path.
    /// </summary>
    private static bool SameQueuePath(string left, string right)
    {
        string comparableLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string comparableRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(comparableLeft, comparableRight, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Does nothing without a saved recovery. Otherwise it updates every queue row whose path
    /// matches a recovery item, possibly several rows per item.
    /// </summary>
    private void ApplySavedBatchDisplay()
    {
        BatchRecoverySelection? recovery = _savedBatchRecovery;
        if (recovery is null)
        {
            return;
        }

        foreach (BatchRecoveryItem item in recovery.AllItems)
        {
            // An item counts as completed only when its path is among the recovery's completed
            // items.
            bool completed = recovery.CompletedItems.Any(row => SameQueuePath(row.Path, item.Path));
            foreach (FileQueueItem row in _files.Where(file => SameQueuePath(file.Path, item.Path)))
            {
                // The OR can switch the password requirement on but never off.
                row.SetInputPasswordRequirement(row.RequiresInputPassword || item.Presence.HasInputPassword);
                if (completed)
                {
                    // Completed rows take the recovered outputs and OCR metrics and are shown at
                    // 100 percent.
                    row.Status = "Done";
                    row.SetOutputPaths(item.OutputFiles);
                    // Metrics with a negative page count are dropped before display.
                    row.SetOcrQualityMetrics(item.OcrQualityMetrics.Where(metric => metric.PageCount >= 0).ToArray());
                    row.Output = QueueResultMapper.FormatOutputSummary(item.OutputFiles);
                    row.SetProgress(UiText.T("已完成，输入与输出指纹已核对"), 100);
                }
                else if (row.Status != "Missing")
                {
                    // Rows already marked Missing are left alone. Failed, Canceled and Skipped
                    // keep their status, any other status becomes Queued, and outputs are cleared.
                    row.Status = item.Status is "Failed" or "Canceled" or "Skipped" ? item.Status : "Queued";
                    row.SetProgress(UiText.T("待续跑，需重新检查或尚未完成"), 0);
                    row.SetOutputPaths([]);
                    row.Output = string.Empty;
                }
            }
        }
    }

    /// <summary>
    /// Both controls are checked first, so the method is a no-op when either is null.
    /// </summary>
    private void RefreshRecoveryHint()
    {
        if (RecoveryHintText is null || ResumeSavedBatchButton is null)
        {
            return;
        }

        BatchRecoverySelection? recovery = _savedBatchRecovery;
        // The resume button depends only on the queue being idle and a checkpoint path existing,
        // not on whether a recovery was loaded.
        ResumeSavedBatchButton.IsEnabled = !IsQueueBusy && _queueCheckpointPath is not null;
        // Without a recovery, the hint lists passwords the queue's secret flags or its rows need
        // but whose boxes are empty. When nothing is missing, the existing hint text is left
        // unchanged.
        if (recovery is null)
        {
            List<string> inputPasswordRequirement = [];
            if (_queueSecretPresence.HasInputPassword ||
                _files.Any(file => file.RequiresInputPassword && !file.HasInputPassword) is true)
            {
                if (NormalizeSecret(InputPasswordBox.Password) is null)
                {
                    inputPasswordRequirement.Add(UiText.T("源文件密码"));
                }
            }

            if (_queueSecretPresence.HasOwnerPassword &&
                NormalizeSecret(OwnerPasswordBox.Password) is null)
            {
                inputPasswordRequirement.Add(UiText.T("所有者密码"));
            }

            if (_queueSecretPresence.HasUserPassword &&
                NormalizeSecret(UserPasswordBox.Password) is null)
            {
                inputPasswordRequirement.Add(UiText.T("用户密码"));
            }

            if (inputPasswordRequirement.Count > 0)
            {
                RecoveryHintText.Text = UiText.T("请重新输入") + string.Join("、", inputPasswordRequirement) + UiText.T("，密码没有保存到磁盘。");
            }

            return;
        }

        // Missing secrets are only appended to the counts summary. While the recovery is busy,
        // only the busy message is shown.
        string? secretText = GetRecoveryMissingSecrets(recovery);
        RecoveryHintText.Text = recovery.IsBusy
            ? UiText.T("该批次或关联 Worker 仍在运行，结束后可重新检查续跑。")
            : UiText.F($"已核对完成 {recovery.CompletedItems.Count} 项，待续跑 {recovery.PendingItems.Count} 项；不会自动执行。") +
              (secretText is null ? string.Empty : " " + secretText);
    }

    /// <summary>
    /// Checks the given items, or the pending items when none are given. It returns null when no
    /// password is missing, otherwise one sentence naming each missing password in a fixed order.
    /// </summary>
    private string? GetRecoveryMissingSecrets(
        BatchRecoverySelection recovery,
        IReadOnlyList<BatchRecoveryItem>? selectedItems = null)
    {
        IReadOnlyList<BatchRecoveryItem> inspectedItems = selectedItems ?? recovery.PendingItems;
        List<string> missing = [];
        // The source password is missing when an item's flag is set or any of its inputs is a
        // queued file requiring a password, and the box is empty. A single-input item whose queued
        // file already holds its own password is exempt; multi-input items always need the box.
        if (inspectedItems.Any(item =>
            (item.Presence.HasInputPassword || item.Input.InputFiles.Any(input => _files.Any(file => SameQueuePath(file.Path, input) && file.RequiresInputPassword))) &&
            NormalizeSecret(InputPasswordBox.Password) is null &&
            !(item.Input.InputFiles.Count == 1 && _files.Any(file => SameQueuePath(file.Path, item.Input.InputFiles[0]) && file.HasInputPassword))))
        {
            missing.Add(UiText.T("源文件密码"));
        }

        if (inspectedItems.Any(item => item.Presence.HasOwnerPassword) && NormalizeSecret(OwnerPasswordBox.Password) is null)
        {
            missing.Add(UiText.T("所有者密码"));
        }

        if (inspectedItems.Any(item => item.Presence.HasUserPassword) && NormalizeSecret(UserPasswordBox.Password) is null)
        {
            missing.Add(UiText.T("用户密码"));
        }

        return missing.Count == 0 ? null : UiText.T("请重新输入") + string.Join("、", missing) + UiText.T("，密码没有保存到磁盘。");
    }

    /// <summary>
    /// async void is the event-handler form; exceptions escaping the awaited run are not returned
    /// to any caller.
    /// </summary>
    private async void ResumeSavedBatchClick(object sender, RoutedEventArgs e)
    {
        await ResumeSavedBatchAsync();
    }

    private Task ResumeSavedBatchAsync()
    {
        // _historyRetryFailedOnly picks the failed-only recovery mode instead of the full one.
        return RunBatchFromUiAsync(_historyRetryFailedOnly ? UiBatchMode.RecoveryFailed : UiBatchMode.Recovery);
    }

    /// <summary>
    /// Ignored while the queue or other UI work is busy. The grid selection is used, falling back
    /// to the first queued PDF, and a message is shown when neither exists.
    /// </summary>
    private void RegionImagePreviewClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork)
        {
            return;
        }

        FileQueueItem? selected = FilesGrid.SelectedItem as FileQueueItem;
        selected ??= _files.FirstOrDefault(f => f.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (selected is null)
        {
            MessageBox.Show(this, UiText.T("请先添加并选择一份PDF。"), UiText.T("区域图片"));
            return;
        }

        try
        {
            // The operation falls back to PdfRegionToPng when the combo's selection is not an
            // OperationOption. ParsePdfImageDpi and the editor read run inside the try, so their
            // exceptions reach the message box.
            ConversionRequest request = new()
            {
                Operation = (OperationCombo.SelectedItem as OperationOption)?.Operation ?? ConversionOperation.PdfRegionToPng,
                InputFiles = [selected.Path],
                OutputDirectory = OutputFolderText.Text.Trim(),
                ToolsDirectory = ToolsFolderText.Text.Trim(),
                InputPassword = NormalizeSecret(InputPasswordBox.Password),
                PdfRegionImageOptions = RegionImageEditor.Read(),
                PdfImageDpi = ParsePdfImageDpi()
            };
            // A row with its own stored password gets it onto the request through a secret
            // serialize and apply round-trip on a minimal request carrying only that password.
            if (selected.InputPassword is not null)
            {
                request = BridgeJson.ApplySecrets(request, BridgeJson.SerializeSecrets(new ConversionRequest
                {
                    Operation = request.Operation,
                    InputFiles = request.InputFiles,
                    OutputDirectory = request.OutputDirectory,
                    ToolsDirectory = request.ToolsDirectory,
                    InputPassword = selected.InputPassword
                }));
            }

            PdfRasterRedactionWindow window = new(request) { Owner = this };
            window.ShowDialog();
            // The editor is reloaded only when the dialog exposes applied region options;
            // otherwise its current values stay.
            if (window.AppliedRegionOptions is { } applied)
            {
                RegionImageEditor.Load(applied);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, UiText.T("区域图片复核"));
        }
    }

    /// <summary>
    /// Same flow as the region preview, but the operation is always RasterRedactPdf and the
    /// dialog's AppliedOptions are what feed back into the redaction editor.
    /// </summary>
    private void RedactionPreviewClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork)
        {
            return;
        }

        FileQueueItem? selected = FilesGrid.SelectedItem as FileQueueItem;
        selected ??= _files.FirstOrDefault(f => f.Extension.Equals("PDF", StringComparison.OrdinalIgnoreCase));
        if (selected is null)
        {
            MessageBox.Show(this, UiText.T("请先添加并选择一份PDF。"), UiText.T("栅格遮盖"));
            return;
        }

        try
        {
            ConversionRequest request = new()
            {
                Operation = ConversionOperation.RasterRedactPdf,
                InputFiles = [selected.Path],
                OutputDirectory = OutputFolderText.Text.Trim(),
                ToolsDirectory = ToolsFolderText.Text.Trim(),
                InputPassword = NormalizeSecret(InputPasswordBox.Password),
                PdfRasterRedactionOptions = RedactionEditor.Read(),
                PdfImageDpi = ParsePdfImageDpi()
            };
            if (selected.InputPassword is not null)
            {
                request = BridgeJson.ApplySecrets(request, BridgeJson.SerializeSecrets(new ConversionRequest
                {
                    Operation = request.Operation,
                    InputFiles = request.InputFiles,
                    OutputDirectory = request.OutputDirectory,
                    ToolsDirectory = request.ToolsDirectory,
                    InputPassword = selected.InputPassword
                }));
            }

            PdfRasterRedactionWindow window = new(request) { Owner = this };
            window.ShowDialog();
            if (window.AppliedOptions is { } applied)
            {
                RedactionEditor.Load(applied);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, UiText.T("栅格遮盖复核"));
        }
    }

    /// <summary>
    /// Blocked while the queue is busy. Which dialog opens depends on
    /// BatchFolioProductPolicy.Enabled, and the status is refreshed after it closes however it was
    /// closed.
    /// </summary>
    private void RegistrationClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy)
        {
            return;
        }

        if (BatchFolioProductPolicy.Enabled)
        {
            BatchFolioRegistrationWindow window = new() { Owner = this };
            window.ShowDialog();
        }
        else
        {
            RegistrationWindow window = new() { Owner = this };
            window.ShowDialog();
        }

        RefreshRegistrationStatus();
    }

    /// <summary>
    /// Under the BatchFolio policy the button and edition text come from the license status.
    /// Otherwise they come from the edition info, with the button caption depending on Registered.
    /// </summary>
    private void RefreshRegistrationStatus()
    {
        if (BatchFolioProductPolicy.Enabled)
        {
            BatchFolioLicenseStatus status = new BatchFolioLicenseService().GetStatus();
            RegistrationButton.Content = UiText.T("许可证");
            ProductEditionText.Text = BatchFolioLicensePresentation.Summary(status);
            string explanation = BatchFolioLicensePresentation.Explanation(status);
            RegistrationButton.ToolTip = $"{ProductEditionText.Text}\n{explanation}";
            ProductEditionText.ToolTip = explanation;
            return;
        }

        ProductEditionInfo info = new ProductPermissionService().GetEditionInfo();
        RegistrationButton.Content = info.Registered ? UiText.T("已注册 / 管理") : UiText.T("注册 / 导入");
        RegistrationButton.ToolTip = info.Summary + "\n" + info.Explanation;
        ProductEditionText.Text = info.Summary;
        ProductEditionText.ToolTip = info.Explanation;
    }

    /// <summary>
    /// Returns the trimmed template text, or null when the box is empty or whitespace.
    /// </summary>
    private string? BuildOutputNamingTemplate(ConversionOperation operation)
    {
        if (!string.IsNullOrWhiteSpace(OutputNamingTemplateText.Text))
        {
            return OutputNamingTemplateText.Text.Trim();
        }
        return null;
    }
}
