/*
 * Turns the main window's form controls into a ConversionRequest and saves that request's values
 * as settings. Numeric fields are checked by parse helpers that throw InvalidOperationException
 * with a localized message. Batch resource sampling is tied to a generation counter:
 * ResetBatchResources starts a new generation, RequestBatchResourceSample runs at most one
 * background capture at a time and records extra requests in a flag, and SampleBatchResourcesAsync
 * writes results to the UI only if its generation is still current. The click handlers for the
 * review centre, schedules and settings migration check the queue's busy state first, and the
 * review centre and schedules also go through the shared batch run gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Windows.Interop;

namespace Office3Convert.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// When inputFiles is null, every file in _files is used, in list order. Any parse helper that
    /// rejects a field aborts the whole build with an InvalidOperationException, so callers get
    /// either a fully read request or an exception with a user-facing message.
    /// </summary>
    private ConversionRequest BuildRequest(IReadOnlyList<string>? inputFiles = null)
    {
        // A missing selection is an error here, unlike GetSelectedOperation, which falls back to
        // the enum default.
        var option = OperationCombo.SelectedItem as OperationOption
            ?? throw new InvalidOperationException(UiText.T("请选择转换操作。"));

        // Object initializers assign in the order written, so when several fields are invalid the
        // exception comes from the first failing parser in this list. Option blocks selected by an
        // operation test are null when that operation is not chosen, so an editor's Read is called
        // only when its operation is selected.
        var request = new ConversionRequest
        {
            Operation = option.Operation,
            InputFiles = inputFiles ?? _files.Select(file => file.Path).ToList(),
            OutputDirectory = OutputFolderText.Text.Trim(),
            ToolsDirectory = ToolsFolderText.Text.Trim(),
            OutputFileName = OutputNameText.Text.Trim(),
            PageRange = PageRangeText.Text.Trim(),
            InputPassword = NormalizeSecret(InputPasswordBox.Password),
            OwnerPassword = NormalizeSecret(OwnerPasswordBox.Password),
            UserPassword = NormalizeSecret(UserPasswordBox.Password),
            JpegQuality = (int)Math.Round(JpegQualitySlider.Value),
            PowerPointPdfOptions = BuildPowerPointExportOptions(option.Operation),
            WordPdfOptions = BuildWordExportOptions(option.Operation),
            ExcelPdfOptions = BuildExcelPrintOptions(option.Operation),
            ImageTransformOptions = BuildImageTransformOptions(option.Operation),
            PerPageOcrOptions = BuildPerPageOcrOptions(option.Operation),
            PdfManualTableOptions = BuildPdfManualTableOptions(option.Operation),
            PdfDocxReadingOptions = BuildPdfDocxReadingOptions(option.Operation),
            DocxFormattingOptions = BuildDocxFormattingOptions(option.Operation),
            DocxImageOptions = BuildDocxImageOptions(option.Operation),
            OutputNamingTemplate = BuildOutputNamingTemplate(option.Operation),
            PdfNUpOptions = BuildPdfNUpOptions(option.Operation),
            PdfCropOptions = BuildPdfCropOptions(option.Operation),
            PdfBookmarkOptions = BuildPdfBookmarkOptions(option.Operation),
            ImageJpegTargetOptions = option.Operation == ConversionOperation.ImageToJpg ? ImageJpegTargetEditor.Read() : null,
            ImageStitchOptions = ImageStitchBuilder.Supports(option.Operation) ? ImageStitchEditor.Read() : null,
            ImageContactSheetOptions = ImageContactSheetBuilder.Supports(option.Operation) ? ImageContactSheetEditor.Read() : null,
            PdfAttachmentImportOptions = option.Operation == ConversionOperation.ImportPdfAttachments ? AttachmentImportEditor.Read(requireConfirmation: true) : null,
            PdfRegionImageOptions = PdfRegionImageExporter.Supports(option.Operation) ? RegionImageEditor.Read(requireConfirmation: true) : null,
            PdfTiffOptions = option.Operation == ConversionOperation.PdfToTiff ? PdfTiffEditor.Read() : null,
            PdfFormFlattenOptions = option.Operation == ConversionOperation.FlattenPdfForms ? FormFlattenEditor.Read() : null,
            PdfFormFillOptions = option.Operation == ConversionOperation.FillPdfForm ? FormFillEditor.Read() : null, PdfAnnotationOptions = option.Operation == ConversionOperation.AddPdfAnnotations ? AnnotationEditor.Read() : null,
            PdfRasterRedactionOptions = option.Operation == ConversionOperation.RasterRedactPdf ? RedactionEditor.Read(true) : null,
            PdfMetadataOptions = option.Operation == ConversionOperation.EditPdfMetadata ? MetadataEditor.Read() : null,
            PdfWatermarkOptions = BuildPdfWatermarkOptions(option.Operation),
            PdfSplitOptions = BuildPdfSplitOptions(option.Operation),
            PdfAttachmentOptions = option.Operation == ConversionOperation.ExtractPdfAttachments ? _attachmentOptions : null,
            PdfPageLabelOptions = option.Operation == ConversionOperation.EditPdfPageLabels ? PageLabelEditor.Read() : null,
            PdfTocOptions = option.Operation == ConversionOperation.CreatePdfTableOfContents ? TocEditor.Read() : null,
            PdfImageDpi = ParsePdfImageDpi(),
            ImageGrayscale = ImageGrayscaleCheck.IsChecked == true,
            ImageFrameOrder = ImageFrameSelectionPolicy.Supports(option.Operation) && !string.IsNullOrWhiteSpace(ImageFramesText.Text) ? ImageFramesText.Text.Trim() : null,
            ImageFileNamePattern = ImagePatternText.Text.Trim(),
            ImagePdfPaperSize = ImagePdfPaperSizeCombo.SelectedItem as ImagePdfPaperSize? ?? default,
            ImagePdfOrientation = ImagePdfOrientationCombo.SelectedItem as ImagePdfOrientation? ?? default,
            ImagePdfMarginMillimeters = ParseImagePdfMargin(),
            PdfRotationDegrees = ParseRotationDegrees(),
            WatermarkText = string.IsNullOrWhiteSpace(WatermarkTextBox.Text) ? null : WatermarkTextBox.Text.Trim(),
            OcrLanguage = string.IsNullOrWhiteSpace(OcrLanguageText.Text) ? null : OcrLanguageText.Text.Trim(),
            OcrUserWordsFile = OcrUserWordsPolicy.Supports(option.Operation) && !string.IsNullOrWhiteSpace(OcrUserWordsFileText.Text) ? OcrUserWordsFileText.Text.Trim() : null,
            OcrEnginePreference = OcrEngineCombo.SelectedItem as OcrEnginePreference? ?? default,
            OcrPreprocessingMode = OcrPreprocessingCombo.SelectedItem as OcrPreprocessingMode? ?? OcrPreprocessingMode.Archive,
            OcrPdfMode = OcrPdfModeCombo.SelectedItem as OcrPdfMode? ?? default,
            OcrBlankPagePolicy = OcrBlankPageCombo.SelectedItem as OcrBlankPagePolicy? ?? default,
            OcrQualityPolicy = OcrQualityPolicyCombo.SelectedItem as OcrQualityPolicy? ?? default,
            OcrMinimumMeanConfidence = ParseOcrMinimumConfidence(),
            DocxLayoutMode = DocxLayoutCombo.SelectedItem as DocxLayoutMode? ?? default,
            WorkerTimeoutSeconds = ParseWorkerTimeoutSeconds(),
            OutputPolicy = GetOutputPolicy()
        };

        return request;
    }

    /// <summary>
    /// Returns the enum's default value instead of throwing when nothing is selected, so it is safe
    /// to call while the request is still being built.
    /// </summary>
    private ConversionOperation GetSelectedOperation()
        => (OperationCombo.SelectedItem as OperationOption)?.Operation ?? default;

    /// <summary>
    /// Whitespace-only input counts as no password. Any other value is returned untrimmed, so
    /// leading or trailing spaces stay part of the password.
    /// </summary>
    private static string? NormalizeSecret(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Falls back to the enum default when the combo holds nothing or a non-policy item.
    /// </summary>
    private OutputPathPolicy GetOutputPolicy()
        => OutputPolicyCombo.SelectedItem is OutputPathPolicy policy
            ? policy
            : default;

    /// <summary>
    /// Stores the values from the request just built, so preferences match exactly what was run; a
    /// few fields such as concurrency and retries are read straight from the form instead. The
    /// option blocks of operations other than this one keep their stored values.
    /// </summary>
    private void SaveCurrentSettings(ConversionRequest request)
    {
        // While _returnQueueSnapshotPath is set, nothing is written.
        if (_returnQueueSnapshotPath is not null) return;
        // Everything inside this block is caught, including the validation exceptions from
        // ParsePreviewCacheMegabytes, ParseTransientRetries, ParseConsecutiveFailureLimit and
        // ParseMaxConcurrency. Invalid values in those fields therefore only log a warning and
        // skip the save; they do not stop the caller.
        try
        {
            var previous = Office3ConvertSettingsStore.LoadOrDefault();
            // Option blocks are merged by two different rules. Some take the request's block only
            // when its operation matches, and otherwise keep the stored one. Others, such as N-up,
            // bookmarks, watermark, split and table of contents, keep the stored block only when
            // the request's block is null. OutputNamingTemplate is always overwritten, even with
            // null. ShutdownGracePeriodSeconds is clamped to 5..300, so a stored 2 is saved back
            // as 5.
            Office3ConvertSettingsStore.Save(new Office3ConvertSettings
            {
            PreviewCacheMegabytes = ParsePreviewCacheMegabytes(),
                OutputDirectory = request.OutputDirectory,
                ToolsDirectory = request.ToolsDirectory,
                UseWorkerProcess = UseBridgeCheck.IsChecked == true,
                JpegQuality = request.JpegQuality,
                PowerPointPdfOptions = request.Operation is ConversionOperation.PowerPointToPdf or ConversionOperation.PowerPointNotesToText ? request.PowerPointPdfOptions : previous.PowerPointPdfOptions,
                WordPdfOptions = request.Operation == ConversionOperation.WordToPdf ? request.WordPdfOptions : previous.WordPdfOptions,
                ExcelPdfOptions = ExcelPdfExportPolicy.Supports(request.Operation) ? request.ExcelPdfOptions : previous.ExcelPdfOptions,
                ImageTransformOptions = ImageTransform.Supports(request.Operation) ? request.ImageTransformOptions : previous.ImageTransformOptions,
                PerPageOcrOptions = PerPageOcrPolicy.Supports(request.Operation) ? request.PerPageOcrOptions : previous.PerPageOcrOptions,
                PdfManualTableOptions = PdfManualTableExtractor.Supports(request.Operation) ? request.PdfManualTableOptions : previous.PdfManualTableOptions,
                PdfDocxReadingOptions = PdfDocxReadingPolicy.Supports(request.Operation) ? request.PdfDocxReadingOptions : previous.PdfDocxReadingOptions,
                DocxFormattingOptions = DocxFormattingPolicy.Supports(request.Operation) ? request.DocxFormattingOptions : previous.DocxFormattingOptions,
                DocxImageOptions = DocxImagePolicy.Supports(request.Operation) ? request.DocxImageOptions : previous.DocxImageOptions,
                OutputNamingTemplate = request.OutputNamingTemplate,
                PdfNUpOptions = request.PdfNUpOptions ?? previous.PdfNUpOptions,
                PdfCropOptions = request.Operation == ConversionOperation.CropPdfMargins ? request.PdfCropOptions : previous.PdfCropOptions,
                PdfBookmarkOptions = request.PdfBookmarkOptions ?? previous.PdfBookmarkOptions,
                PdfWatermarkOptions = request.PdfWatermarkOptions ?? previous.PdfWatermarkOptions,
                PdfSplitOptions = request.PdfSplitOptions ?? previous.PdfSplitOptions,
                PdfAttachmentOptions = request.Operation == ConversionOperation.ExtractPdfAttachments ? request.PdfAttachmentOptions : previous.PdfAttachmentOptions,
                PdfPageLabelOptions = request.Operation == ConversionOperation.EditPdfPageLabels ? request.PdfPageLabelOptions : previous.PdfPageLabelOptions,
                PdfTocOptions = request.PdfTocOptions ?? previous.PdfTocOptions,
                PdfImageDpi = request.PdfImageDpi,
                ImageGrayscale = request.ImageGrayscale,
                ImageFileNamePattern = request.ImageFileNamePattern,
                ImagePdfPaperSize = request.ImagePdfPaperSize,
                ImagePdfOrientation = request.ImagePdfOrientation,
                ImagePdfMarginMillimeters = request.ImagePdfMarginMillimeters,
                TransientRetries = ParseTransientRetries(),
                ConsecutiveFailureLimit = ParseConsecutiveFailureLimit(),
                MaxConcurrency = ParseMaxConcurrency(),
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
                ShutdownGracePeriodSeconds = WpfCompatibility.Clamp(_initialSettings.ShutdownGracePeriodSeconds, 5, 300),
                IncludeSubfolders = IncludeSubfoldersCheck.IsChecked == true,
                PreserveDirectoryStructure = PreserveDirectoryStructureCheck.IsChecked == true
            });
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the stack trace is dropped.
            AppendLog(UiText.T("警告：设置保存失败：") + ex.Message, "Warning");
        }
    }

    /// <summary>
    /// Accepts 0..10000, and the range message says 0 turns the limit off. Empty text does not
    /// parse, so it throws instead of getting a default.
    /// </summary>
    private int ParseConsecutiveFailureLimit()
    {
        // Invariant culture with NumberStyles.Integer allows a sign and surrounding whitespace but
        // no group separators, so "1,000" fails.
        if (!int.TryParse(
                ConsecutiveFailureLimitText.Text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var limit) || limit is < 0 or > 10000)
            throw new InvalidOperationException(UiText.T("连续失败阈值须为0～10000，0为关闭。"));
        return limit;
    }

    /// <summary>
    /// Accepts only 0..3. Empty text throws because it does not parse.
    /// </summary>
    private int ParseTransientRetries()
    {
        if (!int.TryParse(
                TransientRetriesText.Text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var retries) || retries is < 0 or > 3)
            throw new InvalidOperationException(UiText.T("瞬时占用重试必须是0～3。"));
        return retries;
    }

    /// <summary>
    /// Empty text means 144 DPI. Otherwise the value must be an integer from 36 to 1200 inclusive,
    /// so 35 and 1201 both throw.
    /// </summary>
    private int ParsePdfImageDpi()
    {
        var text = PdfImageDpiText.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) return 144;
        if (!int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var dpi) ||
            dpi < 36 ||
            dpi > 1200)
        {
            throw new InvalidOperationException(UiText.T("图片 DPI 必须是 36～1200 之间的整数。"));
        }

        return dpi;
    }

    /// <summary>
    /// Empty text means a 10 mm margin. A value that is unparsable, NaN, infinite or outside 0..50
    /// throws only when ImagesToPdf is selected. For any other operation it silently becomes 10, so
    /// "abc" with PdfToTiff selected yields 10.
    /// </summary>
    private double ParseImagePdfMargin()
    {
        var text = ImagePdfMarginText.Text.Trim();
        if (text.Length == 0) return 10;
        if (!double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var margin) ||
            double.IsNaN(margin) ||
            double.IsInfinity(margin) ||
            margin < 0 ||
            margin > 50)
        {
            // The margin only matters for ImagesToPdf, so other operations are not blocked by a
            // stale bad value in this field.
            if (GetSelectedOperation() != ConversionOperation.ImagesToPdf) return 10;
            throw new InvalidOperationException(UiText.T("图片合并 PDF 的页边距必须是 0～50 毫米之间的数字。"));
        }

        return margin;
    }

    /// <summary>
    /// Clamps instead of rejecting: 75 becomes 50, -3 becomes 0, and NaN or an infinity becomes the
    /// 10 mm default.
    /// </summary>
    private static double NormalizeImagePdfMargin(double value)
        => double.IsNaN(value) || double.IsInfinity(value)
            ? 10
            : Math.Max(0, Math.Min(50, value));

    /// <summary>
    /// Unlike the other parsers there is no empty-text default, so a blank field throws. The range
    /// is 0 to 1 inclusive; invariant culture means "0,5" fails where "0.5" passes.
    /// </summary>
    private double ParseOcrMinimumConfidence()
    {
        if (!double.TryParse(
                OcrMinimumConfidenceText.Text.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var threshold) ||
            double.IsNaN(threshold) ||
            double.IsInfinity(threshold) ||
            threshold is < 0 or > 1)
            throw new InvalidOperationException(UiText.T("OCR 最低置信度必须是 0～1 之间的数字。"));
        return threshold;
    }

    /// <summary>
    /// Empty text means 1. Otherwise the value must be an integer from 1 to 16.
    /// </summary>
    private int ParseMaxConcurrency()
    {
        var text = MaxConcurrencyText.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) return 1;
        if (!int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var value) ||
            value is < 1 or > 16)
        {
            throw new InvalidOperationException(UiText.T("并发数必须是 1～16 之间的整数。"));
        }

        return value;
    }

    /// <summary>
    /// Empty text gives 0. Otherwise any integer from 0 up to 86 400 seconds, one day, is accepted.
    /// </summary>
    private int ParseWorkerTimeoutSeconds()
    {
        var text = WorkerTimeoutText.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (!int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var seconds) ||
            seconds is < 0 or > 86_400)
        {
            throw new InvalidOperationException(UiText.T("Worker 超时必须是 0～86400 秒之间的整数。"));
        }

        return seconds;
    }

    /// <summary>
    /// Empty text defaults to 90. Any integer is accepted here and then reduced to 0..359 by
    /// NormalizeRotationDegrees.
    /// </summary>
    private int ParseRotationDegrees()
    {
        var text = RotationDegreesText.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) return 90;
        if (!int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var degrees))
        {
            throw new InvalidOperationException(UiText.T("PDF 旋转角度必须是 0、90、180 或 270 度。"));
        }

        return NormalizeRotationDegrees(degrees);
    }

    /// <summary>
    /// Folds any integer onto a quarter turn. 450 becomes 90, 720 becomes 0, and -90 becomes 270:
    /// C# % keeps the sign, so -90 % 360 is -90, and adding 360 gives 270. A value like 45 leaves a
    /// remainder mod 90 and throws.
    /// </summary>
    private static int NormalizeRotationDegrees(int degrees)
    {
        var normalized = degrees % 360;
        if (normalized < 0) normalized += 360;
        if (normalized % 90 != 0)
            throw new InvalidOperationException(UiText.T("PDF 旋转角度必须是 0、90、180 或 270 度。"));

        return normalized;
    }

    /// <summary>
    /// A non-existent initial path is replaced by an empty string, so the dialog opens at its own
    /// default location. On cancel, selectedFolder is set to empty and false is returned. The
    /// dialog is disposed when the method exits.
    /// </summary>
    private static bool TryPickFolder(
        string initialPath,
        string description,
        out string selectedFolder)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = description,
            SelectedPath = Directory.Exists(initialPath)
                ? initialPath
                : string.Empty
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            selectedFolder = string.Empty;
            return false;
        }

        selectedFolder = dialog.SelectedPath;
        return true;
    }

    /// <summary>
    /// Incrementing the generation makes any capture still running discard its result. Clearing the
    /// task and the again-flag means that capture's finally block cannot start another sample. With
    /// begin false, the monitor is disposed and not replaced, so later sample requests do nothing.
    /// </summary>
    private void ResetBatchResources(bool begin = false)
    {
        _batchResourceGeneration++;
        _batchResourceMonitor?.Dispose();
        _batchResourceMonitor = begin ? new BatchResourceMonitor() : null;
        _batchResourceSampleTask = null;
        _batchResourceSampleAgain = false;
        _lastBatchResourceSnapshot = null;
        BatchResourceSummaryText.Text = begin
            ? UiText.T("正在采样当前普通队列批次。")
            : UiText.T("普通队列批次开始后显示；尚无采样。");
        BatchResourceProcessesText.Text = "";
    }

    private void RequestBatchResourceSample()
    {
        // Sampling needs both a monitor and a progress tracker; without either the request is
        // ignored.
        if (_batchResourceMonitor is null || _batchProgressTracker is null) return;
        // If a capture is still running, the request is only recorded. The running sampler's
        // finally block starts one more sample, so a burst of requests leads to a single extra
        // capture.
        if (_batchResourceSampleTask is { IsCompleted: false }) { _batchResourceSampleAgain = true; return; }
        // Monitor, generation and progress are taken now, so the background capture works on this
        // batch's state even if a reset happens meanwhile.
        var monitor = _batchResourceMonitor;
        var generation = _batchResourceGeneration;
        var progress = _batchProgressTracker.Snapshot();
        _batchResourceSampleTask = SampleBatchResourcesAsync(
            monitor, progress, generation);
    }

    private async System.Threading.Tasks.Task SampleBatchResourcesAsync(
        BatchResourceMonitor monitor,
        BatchProgressSnapshot progress,
        int generation)
    {
        try
        {
            // Capture runs on the thread pool. The await resumes on the calling context, which is
            // where the text blocks below are updated.
            var snapshot = await System.Threading.Tasks.Task.Run(
                () => monitor.Capture(progress));
            // A reset during the capture changed the generation, so this result belongs to an
            // earlier batch and is dropped.
            if (generation != _batchResourceGeneration) return;
            _lastBatchResourceSnapshot = snapshot;
            // Any scheduling state not listed, including a new one, is shown as waiting to be
            // scheduled.
            var state = snapshot.SchedulingState switch
            {
                "Finished" => UiText.T("已结束（最后采样）"),
                "CancelRequested" => UiText.T("正在取消"),
                "FailureLimitReached" => UiText.T("失败阈值已触发，等待已调度项目结束"),
                "StopRequested" => UiText.T("停止调度，等待运行项目结束"),
                "Paused" => UiText.T("已暂停调度，运行项目继续"),
                "Running" => UiText.T("运行中"),
                _ => UiText.T("等待调度")
            };
            // A null throughput means no timing sample yet. Otherwise it is shown with two
            // decimals, so 12.345 becomes "12.35".
            var throughput = snapshot.SuccessfulItemsPerMinute is { } itemsPerMinute
                ? itemsPerMinute.ToString("F2", CultureInfo.InvariantCulture) + UiText.T(" 项/分钟")
                : UiText.T("尚无计时样本");
            // Three lines: scheduling state with running and waiting counts, then outcome counts,
            // then throughput with the sample time in local time. A warning is appended when the
            // monitor reports its observation scope was cut off.
            BatchResourceSummaryText.Text = UiText.F($"{state} · 运行 {snapshot.RunningCount} · 等待 {snapshot.WaitingCount}\n") +
                                            UiText.F($"成功 {snapshot.SuccessfulCount} · 失败 {snapshot.FailedCount} · 跳过 {snapshot.SkippedCount} · 取消 {snapshot.CanceledCount}\n") +
                                            UiText.F($"成功吞吐 {throughput}（本批次累计，含暂停时间） · 采样 {snapshot.SampledUtc.ToLocalTime():HH:mm:ss}") +
                                            (snapshot.ScopeLimited ? UiText.T(" · 观察来源达到64项上限，数据不完整") : "");
            BatchResourceProcessesText.Text = string.Join("\n",
                snapshot.Processes.Select(process =>
                {
                    var role = process.Role switch
                    {
                        "Host" => UiText.T("本程序（全部窗口）"),
                        "Worker" => UiText.T("本批次启动的 Worker"),
                        "Tool" => UiText.T("本批次启动的工具"),
                        "Office" => UiText.T("Worker 归属记录中的 Office"),
                        _ => UiText.T("相关进程")
                    };
                    // The PID is shown only when the monitor reports one; otherwise just the
                    // process name appears.
                    var identity = process.ProcessId is null ? process.Name : $"{process.Name} · PID {process.ProcessId}";
                    // Memory figures are shown only for the "Observed" state. Every other state
                    // replaces them with a text explaining why no reading is available, and
                    // unknown states fall back to "sampling unavailable".
                    var stageText = process.State != "Observed"
                        ? process.State switch
                        {
                            "Exited" => UiText.T("已退出"),
                            "IdentityMismatch" => UiText.T("进程身份变化，未读取内存"),
                            "AwaitingOwnership" => UiText.T("等待归属记录"),
                            "OwnershipRejected" => UiText.T("归属核验拒绝"),
                            "OwnershipUnverified" => UiText.T("归属未核验"),
                            _ => UiText.T("采样不可用")
                        }
                        : UiText.F($"工作集 {Memory(process.WorkingSetBytes)} · 专用 {Memory(process.PrivateBytes)}");
                    return $"{role} · {identity}\n  {stageText}";
                }));
        }
        catch
        {
            // Any failure in capture or rendering is swallowed, so sampling never interrupts
            // conversion. The message is shown only if this sample still belongs to the current
            // batch.
            if (generation == _batchResourceGeneration)
                BatchResourceSummaryText.Text = UiText.T("本次资源采样不可用；转换与控制继续。");
        }
        finally
        {
            // Only a current-generation sampler clears the task and runs the queued re-sample. A
            // stale one leaves these fields alone, because ResetBatchResources has already cleared
            // them.
            if (generation == _batchResourceGeneration)
            {
                _batchResourceSampleTask = null;
                if (_batchResourceSampleAgain)
                {
                    _batchResourceSampleAgain = false;
                    RequestBatchResourceSample();
                }
            }
        }
    }

    /// <summary>
    /// Converts bytes to MiB, 1 048 576 bytes each, with one decimal: 157 286 400 becomes "150.0
    /// MiB". A null reading becomes a dash.
    /// </summary>
    private static string Memory(long? bytes) => bytes is null
        ? "—"
        : (bytes.Value / 1048576.0).ToString("F1", CultureInfo.InvariantCulture) + " MiB";

    /// <summary>
    /// Ignored while the queue is busy or another holder has the batch run gate. The lease is
    /// released only when the method exits, after the finally block has cleared busy state. The
    /// gate therefore stays taken for as long as the modal review window is open.
    /// </summary>
    private void ReviewCenterClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy) return;
        using var lease = _batchRunGate.TryEnter();
        if (lease is null) return;
        try
        {
            SetBusy(true);
            var window = new ReviewCenterWindow
            {
                Owner = this
            };
            window.ShowDialog();
        }
        finally
        {
            SetBusy(false);
            RefreshStatus();
        }
    }

    /// <summary>
    /// A visible schedule window is brought to the front instead of opening a second one. A pending
    /// close blocks creating a new window.
    /// </summary>
    private void SchedulesClick(object sender, RoutedEventArgs args)
    {
        if (_scheduleWindow is { IsVisible: true })
        {
            _scheduleWindow.Activate();
            return;
        }
        if (_closePending) return;
        // The factory hands the schedule window a batch gate lease only when the queue is idle and
        // no UI work is active, and null otherwise. The run callback executes the scheduled task.
        _scheduleWindow = new DesktopScheduleWindow(
            () => !IsQueueBusy && !HasActiveUiWork ? _batchRunGate.TryEnter() : null,
            ExecuteScheduledTaskAsync)
        {
            Owner = this
        };
        // Dropping the reference on close lets the next click create a fresh window.
        _scheduleWindow.Closed += (_, _) => _scheduleWindow = null;
        _scheduleWindow.Show();
    }

    private async System.Threading.Tasks.Task<IReadOnlyList<string>> ExecuteScheduledTaskAsync(
        DesktopTaskImportPreview preview, System.Threading.CancellationToken token)
    {
        // The linked source is cancelled by the caller's token. It is also exposed through
        // _cancellation, so cancelling through that field stops this run as well.
        using var cancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            _cancellation = cancellation;
            SetBusy(true);
            AppendLog(UiText.T("开始执行明确启用的桌面定时任务。"));
            return await DesktopScheduler.ExecuteAsync(preview, cancellation.Token);
        }
        finally
        {
            // _cancellation is cleared here, before the using disposes the linked source at method
            // exit, so the field never points at a disposed source after this run.
            _cancellation = null;
            SetBusy(false);
            RefreshStatus();
        }
    }

    /// <summary>
    /// Blocked while the queue or other UI work is active. The migration window receives the
    /// current JPEG quality and output folder.
    /// </summary>
    private void MigrateSettingsClick(object sender, RoutedEventArgs args)
    {
        if (IsQueueBusy || HasActiveUiWork) return;
        var legacy = new SettingsMigrationWindow(
            (int)Math.Round(JpegQualitySlider.Value), OutputFolderText.Text)
        {
            Owner = this
        };
        // Cancelling the dialog changes nothing on the form.
        if (legacy.ShowDialog() != true) return;
        // Settings are reloaded from the store, but only JPEG quality and output folder are
        // applied to the form. A null stored output directory leaves the current folder text
        // unchanged.
        var settings = Office3ConvertSettingsStore.LoadOrDefault();
        JpegQualitySlider.Value = settings.JpegQuality;
        OutputFolderText.Text = settings.OutputDirectory ?? OutputFolderText.Text;
        AppendLog(UiText.T("已应用确认的旧版JPEG质量/输出目录。其他新版设置保留。") +
            (legacy.BackupPath is null ? "" : UiText.T(" 已创建原设置备份。")));
    }
}
