/*
 * Backs the main window's preset handling, preview cache budget, file queue and batch progress
 * display. A preset is copied field by field into the window's controls, clamped to fixed ranges.
 * Batch runs follow a fixed order. PrepareBatchProgressDisplay shows an indeterminate bar.
 * BeginBatchProgressDisplay creates the tracker, the one-second timer and a progress callback.
 * FinishBatchProgressDisplay or AbortBatchProgressDisplay then writes the final state and stops
 * both. The tracker's snapshots drive the batch text and bar and each running queue row, while
 * batch item results set each row's final status and outputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null folder and name fields in the preset keep the current text, but a null page range,
    /// frame order or watermark text clears its box. Numeric values are clamped before display, so
    /// a stored concurrency of 40 shows as 16 and a DPI of 10 shows as 36.
    /// </summary>
    private void ApplyPreset(ConversionPreset preset)
    {
        if (IsQueueBusy) return;
        SelectOperation(preset.Operation);
        ToolsFolderText.Text = preset.ToolsDirectory ?? ToolsFolderText.Text;
        OutputFolderText.Text = preset.OutputDirectory ?? OutputFolderText.Text;
        OutputNameText.Text = preset.OutputFileName ?? OutputNameText.Text;
        // Cleared only after the output name box has been set from the preset.
        _automaticOutputFileName = null;
        PageRangeText.Text = preset.PageRange ?? string.Empty;
        JpegQualitySlider.Value = WpfCompatibility.Clamp(preset.JpegQuality, 0, 100);
        PdfImageDpiText.Text = WpfCompatibility.Clamp(preset.PdfImageDpi, 36, 1200).ToString(CultureInfo.InvariantCulture);
        ApplyExcelPrintOptions(preset.ExcelPdfOptions);
        ApplyWordExportOptions(preset.WordPdfOptions);
        ApplyPowerPointExportOptions(preset.PowerPointPdfOptions);
        ApplyPdfSplitOptions(preset.PdfSplitOptions);
        _attachmentOptions = preset.PdfAttachmentOptions;
        PageLabelEditor.Load(preset.PdfPageLabelOptions);
        TocEditor.Load(preset.PdfTocOptions);
        WatermarkEditor.Load(preset.PdfWatermarkOptions);
        ApplyPdfBookmarkOptions(preset.PdfBookmarkOptions);
        MetadataEditor.Load(preset.PdfMetadataOptions);
        RedactionEditor.Load(preset.PdfRasterRedactionOptions);
        AnnotationEditor.Load(preset.PdfAnnotationOptions);
        FormFillEditor.Load(preset.PdfFormFillOptions);
        FormFlattenEditor.Load(preset.PdfFormFlattenOptions);
        PdfTiffEditor.Load(preset.PdfTiffOptions);
        RegionImageEditor.Load(preset.PdfRegionImageOptions);
        ImageFramesText.Text = preset.ImageFrameOrder ?? string.Empty;
        ImageJpegTargetEditor.Load(preset.ImageJpegTargetOptions);
        ImageStitchEditor.Load(preset.ImageStitchOptions);
        ImageContactSheetEditor.Load(preset.ImageContactSheetOptions);
        AttachmentImportEditor.Load(preset.PdfAttachmentImportOptions);
        CropEditor.Load(preset.PdfCropOptions);
        NUpEditor.Load(preset.PdfNUpOptions);
        OutputNamingTemplateText.Text = preset.OutputNamingTemplate ?? "";
        ManualTableEditor.Load(preset.PdfManualTableOptions);
        DocxReadingEditor.Load(preset.PdfDocxReadingOptions);
        DocxFormattingEditor.Load(preset.DocxFormattingOptions);
        DocxImageEditor.Load(preset.DocxImageOptions);
        PerPageOcrEditor.Load(preset.PerPageOcrOptions);
        ImageTransformEditor.Load(preset.ImageTransformOptions);
        ImageGrayscaleCheck.IsChecked = preset.ImageGrayscale;
        // Combo selections are set from the preset's values directly; a value not among the items
        // simply leaves no matching selection.
        ImagePdfPaperSizeCombo.SelectedItem = preset.ImagePdfPaperSize;
        ImagePdfOrientationCombo.SelectedItem = preset.ImagePdfOrientation;
        ImagePdfMarginText.Text = NormalizeImagePdfMargin(preset.ImagePdfMarginMillimeters)
            .ToString(CultureInfo.InvariantCulture);
        // A blank pattern falls back to the default four-digit page pattern rather than leaving
        // the box empty.
        ImagePatternText.Text = string.IsNullOrWhiteSpace(preset.ImageFileNamePattern)
            ? "page_{page:0000}"
            : preset.ImageFileNamePattern;
        UseBridgeCheck.IsChecked = preset.UseWorkerProcess;
        TransientRetriesText.Text = preset.TransientRetries.ToString(CultureInfo.InvariantCulture);
        ConsecutiveFailureLimitText.Text = preset.ConsecutiveFailureLimit
            .ToString(CultureInfo.InvariantCulture);
        MaxConcurrencyText.Text = WpfCompatibility.Clamp(preset.MaxConcurrency, 1, 16)
            .ToString(CultureInfo.InvariantCulture);
        WorkerTimeoutText.Text = WpfCompatibility.Clamp(preset.WorkerTimeoutSeconds, 0, 86400)
            .ToString(CultureInfo.InvariantCulture);
        RotationDegreesText.Text = NormalizeRotationDegrees(preset.PdfRotationDegrees)
            .ToString(CultureInfo.InvariantCulture);
        WatermarkTextBox.Text = preset.WatermarkText ?? string.Empty;
        OcrLanguageText.Text = preset.OcrLanguage ?? string.Empty;
        OcrUserWordsFileText.Text = preset.OcrUserWordsFile ?? string.Empty;
        OcrEngineCombo.SelectedItem = preset.OcrEnginePreference;
        OcrPreprocessingCombo.SelectedItem = preset.OcrPreprocessingMode;
        OcrPdfModeCombo.SelectedItem = preset.OcrPdfMode;
        OcrBlankPageCombo.SelectedItem = preset.OcrBlankPagePolicy;
        OcrQualityPolicyCombo.SelectedItem = preset.OcrQualityPolicy;
        // Confidence is limited to 0..1 and shown with two decimals, so 1.234 becomes "1.00" and
        // -0.2 becomes "0.00".
        OcrMinimumConfidenceText.Text = Math.Max(0d, Math.Min(1d, preset.OcrMinimumMeanConfidence))
            .ToString("0.00", CultureInfo.InvariantCulture);
        DocxLayoutCombo.SelectedItem = preset.DocxLayoutMode;
        // Runs after every control holds the preset's values, so the operation handler and quality
        // text see the complete preset.
        SelectPresetByName(preset.Name);
        UpdateQualityText();
        OperationChanged(this, new RoutedEventArgs());
    }
    /// <summary>
    /// Matches the preset name case-insensitively. The combo text is set even when no preset
    /// matches, so an unsaved name still shows.
    /// </summary>
    private void SelectPresetByName(string name)
    {
        var selected = _presets.FirstOrDefault(item =>
            string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        if (selected is not null) PresetCombo.SelectedItem = selected;
        PresetCombo.Text = name;
    }
    /// <summary>
    /// Selects the first operation item whose operation matches. When none matches, the current
    /// selection is kept.
    /// </summary>
    private void SelectOperation(ConversionOperation operation)
    {
        if (IsQueueBusy) return;
        foreach (var option in OperationCombo.Items.OfType<OperationOption>())
            if (option.Operation == operation) { OperationCombo.SelectedItem = option; return; }
    }
    /// <summary>
    /// Writes low-level program diagnostics without preventing the current conversion
    /// from staging and committing its output.
    /// </summary>
    private void TryWriteProgramEvent(string eventName, IReadOnlyDictionary<string, object?> data)
    {
        // Logs a copy of the data, and any logging exception is swallowed so diagnostics cannot
        // interrupt a conversion.
        try { _programLog.Info(eventName, new Dictionary<string, object?>(data)); }
        catch { }
    }
    /// <summary>
    /// Exports the whole preset list to the chosen file. Failures are shown in a warning box
    /// instead of being thrown.
    /// </summary>
    private void ExportPresetsClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        var dialog = new SaveFileDialog
        {
            Title = UiText.T("导出当前预设（无密码）"),
            Filter = UiText.T("预设交换JSON|*.json"),
            FileName = "office3-presets.json"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            ConversionPresetTransfer.Export(_presets.ToArray(), dialog.FileName);
            AppendLog(UiText.T("预设已导出；不含密码，不自动执行转换。"));
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, UiText.T("导出预设失败"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Errors from reading, previewing or applying the file are shown in a warning box.
    /// </summary>
    private void ImportPresetsClick(object sender, RoutedEventArgs e)
    {
        if (IsQueueBusy) return;
        var dialog = new OpenFileDialog
        {
            Title = UiText.T("导入预设（先预览）"),
            Filter = UiText.T("预设交换JSON|*.json")
        };
        if (dialog.ShowDialog(this) != true) return;
        try { ImportPresetsFile(dialog.FileName); }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, UiText.T("导入预设失败"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Only one import can run at a time: when the gate cannot be entered, the call returns without
    /// doing anything.
    /// </summary>
    private void ImportPresetsFile(string path)
    {
        if (IsQueueBusy) return;
        using var gate = _inputImportGate.TryEnter();
        if (gate is null) return;
        try
        {
            SetBusy(true);
            var preview = ConversionPresetTransfer.Preview(path);
            var window = new PresetImportWindow(preview) { Owner = this };
            // Nothing is written when the user cancels the preview window or a window close is
            // pending. Only the decisions made in that window are applied.
            if (window.ShowDialog() != true || _closePending) return;
            ConversionPresetTransfer.Apply(preview, window.Decisions);
            RefreshPresets();
            AppendLog(UiText.T("预设已按明确选择导入；未改变当前转换参数或开始执行。"));
        }
        finally
        {
            gate.Dispose();
            SetBusy(false);
            RefreshStatus();
        }
    }
    /// <summary>
    /// Accepts only an invariant-culture integer from 8 to 256. "64" is returned, while "300", "7"
    /// or "64.5" throw with the range message.
    /// </summary>
    private int ParsePreviewCacheMegabytes()
    {
        if (!int.TryParse(PreviewCacheMegabytesText.Text, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var megabytes)
            || megabytes is < 8 or > 256)
            throw new ArgumentException(UiText.T("预览缓存预算须为8～256MiB。"));
        return megabytes;
    }
    private void ApplyPreviewBudgetClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy) return;
        try
        {
            var megabytes = ParsePreviewCacheMegabytes();
            // The new budget is applied to the shared preview cache first and then saved. A parse
            // error stops both steps.
            PreviewImageBudget.ConfigureMegabytes(megabytes);
            Office3ConvertSettingsStore.SavePreviewCacheBudget(megabytes);
            AppendLog(UiText.F($"共享预览位图预算：{megabytes}MiB；当前保留 {PreviewImageBudget.Bytes:N0} 字节。转换质量参数不变。"));
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, UiText.T("预览预算"));
        }
    }
    /// <summary>
    /// Shows an indeterminate bar while run conditions are checked, before the number of work items
    /// is known.
    /// </summary>
    private void PrepareBatchProgressDisplay()
    {
        StopBatchProgressDisplay();
        _batchProgressTracker = null;
        ResetBatchResources(begin: false);
        BatchProgressText.Text = UiText.T("正在检查运行条件");
        BatchTimingText.Text = UiText.T("已用时 — · 剩余时间估算中");
        BatchProgressBar.Value = 0;
        BatchProgressBar.IsIndeterminate = true;
    }
    /// <summary>
    /// Each call bumps nothing itself but captures the current generation after
    /// StopBatchProgressDisplay has incremented it. A callback from an earlier batch then fails the
    /// generation check and is dropped.
    /// </summary>
    private IProgress<BatchProgress> BeginBatchProgressDisplay(int totalCount)
    {
        StopBatchProgressDisplay();
        _batchProgressTracker = new BatchProgressTracker(totalCount);
        ResetBatchResources(begin: true);
        // Pause and stop-after-current requests made before the batch began are copied into the
        // new tracker, so the first display already reflects them.
        _batchProgressTracker.SetSchedulingPaused(_runControl?.IsPaused == true);
        if (_runControl?.StopAfterCurrentRequested == true)
            _batchProgressTracker.SetStopRequested();
        _batchProgressActive = true;
        var generation = _batchProgressGeneration;
        // The timer is created once and reused. Removing the handler before adding it keeps it
        // attached exactly once across repeated batches.
        _batchProgressTimer ??= new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromSeconds(1) };
        _batchProgressTimer.Tick -= BatchProgressTick;
        _batchProgressTimer.Tick += BatchProgressTick;
        _batchProgressTimer.Start();
        RefreshBatchProgressDisplay();
        RequestBatchResourceSample();
        // Progress<T> posts callbacks to the context captured here, so tracker updates and redraws
        // happen on the UI thread.
        return new Progress<BatchProgress>(value =>
        {
            if (!_batchProgressActive || generation != _batchProgressGeneration) return;
            if (_batchProgressTracker?.Apply(value) == true) RefreshBatchProgressDisplay();
        });
    }
    /// <summary>
    /// Replays every item's final status and duration into the tracker, then a batch-finished
    /// marker with sequence 0. The last redraw and resource sample therefore show completed counts
    /// before the timer stops.
    /// </summary>
    private void FinishBatchProgressDisplay(BatchConversionResult result)
    {
        if (_batchProgressTracker is null) return;
        foreach (var item in result.Items)
        {
            _batchProgressTracker.Apply(new BatchProgress(
                result.BatchId, item.Sequence, result.TotalCount, item.InputFiles,
                item.Status, null, item.DurationMs));
        }
        _batchProgressTracker.Apply(new BatchProgress(result.BatchId, 0, result.TotalCount,
            Array.Empty<string>(), "BatchFinished"));
        RefreshBatchProgressDisplay();
        RequestBatchResourceSample();
        StopBatchProgressDisplay();
    }
    /// <summary>
    /// Incrementing the generation invalidates every progress callback handed out so far, even ones
    /// already queued on the dispatcher.
    /// </summary>
    private void StopBatchProgressDisplay()
    {
        _batchProgressActive = false;
        _batchProgressGeneration++;
        if (_batchProgressTimer is not null)
        {
            _batchProgressTimer.Stop();
            _batchProgressTimer.Tick -= BatchProgressTick;
        }
        BatchProgressBar.IsIndeterminate = false;
    }
    /// <summary>
    /// Marks the tracker finished only when a batch id has been recorded. Elapsed time falls back
    /// to zero when no tracker exists, so the text reads "00:00:00".
    /// </summary>
    private void AbortBatchProgressDisplay(string state)
    {
        var snapshot = _batchProgressTracker?.Snapshot();
        if (snapshot?.BatchId is { } batchId)
            _batchProgressTracker!.Apply(new BatchProgress(
                batchId, 0, snapshot.TotalCount, Array.Empty<string>(), "BatchFinished"));
        BatchProgressText.Text = UiLabels.Status(state);
        BatchTimingText.Text = UiText.F($"已用时 {FormatProgressTime(snapshot?.Elapsed ?? TimeSpan.Zero)} · 剩余时间 —");
        RequestBatchResourceSample();
        StopBatchProgressDisplay();
    }
    private void BatchProgressTick(object? sender, EventArgs e)
    {
        RefreshBatchProgressDisplay();
        RequestBatchResourceSample();
    }
    private void RefreshBatchProgressDisplay()
    {
        if (_batchProgressTracker is null) return;
        var snapshot = _batchProgressTracker.Snapshot();
        // Only one control note is shown, in priority order: cancel, failure limit, stop after
        // current, then paused scheduling. A finished batch shows none.
        var controls = snapshot.Finished ? string.Empty
            : snapshot.CancelRequested ? UiText.T(" · 正在取消")
            : snapshot.FailureLimitReached ? UiText.T(" · 连续失败阈值已触发，等待已调度项目结束")
            : snapshot.StopRequested ? UiText.T(" · 当前运行文件结束后停止")
            : snapshot.SchedulingPaused ? UiText.T(" · 已暂停调度，运行中的文件继续")
            : string.Empty;
        BatchProgressText.Text = UiText.F(
            $"已结束 {snapshot.FinishedCount}/{snapshot.TotalCount} · 运行中 {snapshot.RunningCount} · 等待 {snapshot.QueuedCount}")
            + controls;
        BatchProgressBar.IsIndeterminate = false;
        // The bar tracks finished items only; for example, 3 of 8 finished gives 37.5. Zero total
        // shows 0 instead of dividing by zero.
        BatchProgressBar.Value = snapshot.TotalCount > 0
            ? 100.0 * snapshot.FinishedCount / snapshot.TotalCount : 0;
        // An estimate is labelled by scope, either the current stage or the average file time.
        // Without an estimate, a dash appears when the batch is cancelling, stopping or paused,
        // because no estimate is expected then.
        var remaining = snapshot.Finished ? "—"
            : snapshot.EstimatedRemaining is TimeSpan value
                ? UiText.F($"约 {FormatProgressTime(value)}（{(snapshot.EstimateScope == "stage" ? UiText.T("当前阶段") : UiText.T("文件平均耗时"))}）")
            : snapshot.CancelRequested || snapshot.StopRequested || snapshot.SchedulingPaused
                ? "—" : UiText.T("估算中");
        BatchTimingText.Text = UiText.F(
            $"已用时 {FormatProgressTime(snapshot.Elapsed)} · 剩余时间 {remaining}");
        // Running work items are mapped back to queue rows by input path, ignoring case. Rows
        // already in a final status keep their result and are not reset to running.
        foreach (var workItem in snapshot.Items.Where(item => item.State == "Running"))
        {
            var inputs = new HashSet<string>(workItem.InputFiles, StringComparer.OrdinalIgnoreCase);
            foreach (var @file in _files.Where(@file => inputs.Contains(@file.Path)))
            {
                if (workItem.State != "Running") continue;
                if (@file.Status is "Done" or "Failed" or "Canceled" or "Skipped") continue;
                @file.Status = "Running";
                var conversion = workItem.Conversion;
                var stage = UiLabels.Stage(conversion?.Stage ?? "Processing");
                // Shows a unit count such as "12/40" pages or files only when the total is known
                // and positive. An unknown unit name is shown as given.
                var units = conversion?.TotalUnits is { } totalUnits && totalUnits > 0
                    ? $" {conversion.CompletedUnits}/{totalUnits} {(conversion.Unit == "pages" ? UiText.T("页") : conversion.Unit == "files" ? UiText.T("个文件") : conversion.Unit)}" : string.Empty;
                var page = conversion?.PageNumber is { } imported && imported > 0
                    ? UiText.F($"（源页 {conversion.PageNumber}）") : string.Empty;
                // The row becomes indeterminate when the total unit count is missing or not
                // positive, and its percent is 0.
                var percent = conversion?.TotalUnits is { } knownTotal && knownTotal > 0
                    ? 100.0 * conversion.CompletedUnits / knownTotal : 0;
                @file.SetProgress(stage + units + page + " · " + FormatProgressTime(workItem.Elapsed),
                    percent, conversion?.TotalUnits is not { } knownSize || knownSize <= 0);
            }
        }
    }
    /// <summary>
    /// Hours come from TotalHours, so runs past a day keep counting; 1 day 2 h 5 min 9 s formats as
    /// "26:05:09".
    /// </summary>
    private static string FormatProgressTime(TimeSpan elapsed) =>
        $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    /// <summary>
    /// Skips paths that do not exist as files and any path already queued, comparing
    /// case-insensitively. A duplicate inside the same call is also added only once.
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        if (IsQueueBusy) return;
        var existing = _files.Select(@file => @file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths.Where(File.Exists))
            if (existing.Add(path)) _files.Add(new FileQueueItem(path));
        RefreshStatus();
    }
    /// <summary>
    /// Returns how many items were actually added, after removing duplicates. The relative
    /// directory is recorded only when the discovery preserves folder structure; otherwise output
    /// goes flat into the output folder.
    /// </summary>
    private int AddFiles(FolderInputDiscoveryResult discovery)
    {
        if (IsQueueBusy) return 0;
        var existing = _files.Select(@file => @file.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var item in discovery.Items)
        {
            if (!existing.Add(item.InputFile)) continue;
            _files.Add(new FileQueueItem(item.InputFile, discovery.Summary.RootDirectory,
                item.RelativePath, discovery.Summary.PreserveDirectoryStructure
                    ? item.RelativeDirectory : string.Empty));
            added++;
        }
        RefreshStatus();
        return added;
    }
    private IReadOnlyList<BatchConversionInput> BuildBatchInputs(
        ConversionRequest request, IReadOnlyCollection<string>? selectedPaths = null)
    {
        // With no selection every queued file is used. Otherwise files are filtered by a
        // case-insensitive path match.
        var selectedFiles = selectedPaths is null ? _files.ToArray() : _files
            .Where(file => selectedPaths.Contains(file.Path, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        // Validation runs before either branch, so a bad output folder fails even for combining
        // operations.
        ValidateFolderOutputBoundary(selectedFiles, request.OutputDirectory!);
        // Combining operations produce a single input built from the request's own input list and
        // output folder, not from the selected queue files.
        if (request.Operation.CombinesInputs())
            return [new BatchConversionInput(request.InputFiles, request.OutputDirectory!)];
        // Otherwise each file gets its own input with its resolved output folder. A blank relative
        // path is passed as null.
        return selectedFiles.Select(file => new BatchConversionInput(
            [file.Path],
            file.ResolveOutputDirectory(request.OutputDirectory!),
            file.SourceRoot,
            string.IsNullOrWhiteSpace(file.RelativeInputPath)
                ? null : [file.RelativeInputPath])).ToArray();
    }
    /// <summary>
    /// Checks only files that came from a folder scan. Trailing separators are trimmed, so
    /// "C:\out\" and "C:\out" compare as equal.
    /// </summary>
    private static void ValidateFolderOutputBoundary(
        IEnumerable<FileQueueItem> files, string outputDirectory)
    {
        var output = Path.GetFullPath(outputDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        foreach (var file in files.Where(file => !string.IsNullOrWhiteSpace(file.SourceRoot)))
        {
            var inputRoot = Path.GetFullPath(file.SourceRoot!)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(inputRoot, output, StringComparison.OrdinalIgnoreCase))
                throw new IOException(UiText.T("输出目录不能与队列中的输入目录相同。"));
            // Rejects an output folder nested in a scanned root only when a queued file lies
            // inside it. With root C:\in and output C:\in\out, C:\in\out\a.docx throws while
            // C:\in\a.docx passes.
            if (output.StartsWith(inputRoot + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)
                && IsSameOrChild(file.Path, output))
                throw new IOException(UiText.T("扫描后输出目录已发生变化，并包含队列中的输入文件，请移除后重新添加该目录。"));
        }
    }
    /// <summary>
    /// Expects root to be already full and trimmed. Appending the separator stops C:\in\outer from
    /// counting as a child of C:\in\out.
    /// </summary>
    private static bool IsSameOrChild(string candidate, string root)
    {
        var fullCandidate = Path.GetFullPath(candidate);
        return string.Equals(fullCandidate, root, StringComparison.OrdinalIgnoreCase)
            || fullCandidate.StartsWith(root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }
    private void SetQueueWaiting(ISet<string>? activePaths = null)
    {
        // A null set resets every row, because the null-conditional result is not false. A
        // non-null set resets only the rows whose paths it contains.
        foreach (var @file in _files.Where(@file => activePaths?.Contains(@file.Path) != false))
        {
            @file.Status = "Queued";
            @file.SetProgress(UiText.T("等待中"), 0);
            @file.Output = string.Empty;
            @file.SetOutputPaths([]);
            @file.SetOcrQualityMetrics([]);
        }
    }
    private void ApplyBatchItemResult(BatchConversionItemResult item)
    {
        if (item.OcrQualityMetrics.Count > 0) RefreshSavedOcrReviewAvailability();
        var inputSet = item.InputFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var @file in _files.Where(file => inputSet.Contains(file.Path)))
        {
            // Any status other than succeeded, canceled or skipped is shown as failed.
            @file.Status = item.Status switch
            {
                "Succeeded" => "Done",
                "Canceled" => "Canceled",
                "Skipped" => "Skipped",
                _ => "Failed"
            };
            // Successful rows jump to 100 percent. Other outcomes keep the last reported percent
            // so the bar shows how far the file got.
            @file.SetProgress(UiLabels.Status(@file.Status) + " · "
                + FormatProgressTime(TimeSpan.FromMilliseconds(item.DurationMs)),
                @file.Status == "Done" ? 100 : @file.ProgressPercent);
            @file.SetOutputPaths(item.OutputFiles);
            // OCR metrics are kept only for files belonging to this item's inputs.
            @file.SetOcrQualityMetrics(item.OcrQualityMetrics
                .Where(metrics => inputSet.Contains(metrics.InputFile)).ToArray());
            // Success shows the output summary. Failure shows the error message, or the status
            // label when there is none.
            @file.Output = item.Status == "Succeeded"
                ? QueueResultMapper.FormatOutputSummary(item.OutputFiles)
                : item.ErrorMessage ?? UiLabels.Status(item.Status);
        }
        RefreshStatus();
    }
    /// <summary>
    /// Marks every queued row done. A row with no matched outputs shows the total output count
    /// instead, as combined results may not map to each input.
    /// </summary>
    private void SetQueueCompleted(ConversionRequest request, ConversionResult result)
    {
        var outputsByInput = QueueResultMapper.MatchOutputsToInputs(request, result.OutputFiles);
        foreach (var @file in _files)
        {
            @file.Status = "Done";
            @file.Output = outputsByInput.TryGetValue(@file.Path, out var outputs)
                && outputs.Count > 0
                    ? QueueResultMapper.FormatOutputSummary(outputs)
                    : UiText.F($"{result.OutputFiles.Count} 个输出");
        }
    }
}
