/*
 * MainWindow's constructor builds the main conversion window from settings loaded at startup. It
 * first hooks the shared program log and the Closing and Closed handlers, then reads the settings
 * store and copies each saved value into a combo box, text box or option editor, clamping numeric
 * ranges on the way. Only after every control holds its value does it run the refresh and
 * initialization steps for presets, OCR review, capabilities, status, queue persistence,
 * registration and keyboard layout. The fields hold the window's state for batch runs, input
 * imports, capability refreshes, queue filtering and saving, progress display and resource
 * sampling.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Readonly and assigned once in the constructor, so it always refers to the settings
        /// object loaded at window creation, the source of every control default below.
        /// </summary>
        private readonly Office3Convert.Core.Office3ConvertSettings _initialSettings;
        public Office3Convert.Wpf.ViewModels.MainWindowViewModel ViewModel { get; } = new();
        /// <summary>
        /// Created as a BulkObservableCollection but exposed through the ObservableCollection type;
        /// FilesGrid binds directly to this instance.
        /// </summary>
        private readonly ObservableCollection<FileQueueItem> _files = new BulkObservableCollection<FileQueueItem>();
        private readonly ObservableCollection<CapabilityViewItem> _capabilities = new();
        private readonly ObservableCollection<ConversionPreset> _presets = new();
        private readonly Office3Convert.Core.ConversionEngine _engine = new();
        private readonly Office3Convert.Core.LegacyBridgeClient _bridgeClient = new();
        private readonly Office3Convert.Core.CapabilityDetector _capabilityDetector = new();
        private readonly Office3Convert.Core.WorkerHealthProbe _workerHealthProbe = new();
        private readonly Office3Convert.Core.BatchConversionRunner _batchRunner = new();
        /// <summary>
        /// Batch runs and input imports each get their own ExclusiveRunGate instance, so holding
        /// one gate does not block the other.
        /// </summary>
        private readonly Office3Convert.Core.ExclusiveRunGate _batchRunGate = new();
        /// <summary>
        /// The logger comes from App rather than being created here, so the window only subscribes
        /// to it and must unsubscribe on close.
        /// </summary>
        private readonly Office3Convert.Core.AppJsonlLogger _programLog = App.ProgramLog;
        private readonly Office3Convert.Core.ExclusiveRunGate _inputImportGate = new();

        private Office3Convert.Core.CapabilityReport? _activeCapabilityReport;
        private CancellationTokenSource? _cancellation;
        private Office3Convert.Core.BatchRunControl? _runControl;
        private bool _closePending;
        private bool _allowCloseAfterCancel;
        /// <summary>
        /// Holds the generated default name that was also written into OutputNameText: "merged_"
        /// plus local time in yyyyMMdd_HHmmss form plus ".pdf".
        /// </summary>
        private string? _automaticOutputFileName;

        private Office3Convert.Core.PdfAttachmentOptions _attachmentOptions;

        private int? _loadedBookmarkPageCount;
        private Office3Convert.Core.ConversionInputFingerprint? _loadedBookmarkSource;

        private CancellationTokenSource? _capabilityRefreshCancellation;
        private long _capabilityRefreshGeneration;

        private CancellationTokenSource? _inputImportCancellation;
        private Task? _inputImportTask;

        private bool _narrowSettingsVisible;
        private bool? _wasNarrow;

        private bool _hasSavedOcrReview;
        private BatchProgressTracker _batchProgressTracker;
        private DispatcherTimer? _batchProgressTimer;
        private int _batchProgressGeneration;
        private bool _batchProgressActive;

        private readonly HashSet<FileQueueItem> _queueItemSubscriptions = new();
        private ICollectionView? _queueView;
        private DispatcherTimer? _queueFilterTimer;
        private string _queueNameFilter = "";
        private string _queueStatusFilter = "";
        private string _queueSnapshotPath = QueueSnapshotStore.DefaultPath;
        private string? _queueCheckpointPath;
        private ConversionTaskSpec? _lastQueueTask;
        /// <summary>
        /// All three presence flags start false.
        /// </summary>
        private SecretPresenceOverride _queueSecretPresence = new(false, false, false);
        private bool _queuePersistenceReady;
        private bool _queueRestoreCanceledWithoutEdits;
        private bool _lastQueueRestoreSucceeded;
        private bool _suppressQueuePersistence;
        private DispatcherTimer? _queueSaveTimer;
        private string? _lastQueueSaveError;
        private BatchRecoverySelection? _savedBatchRecovery;
        private bool _queueRecoveryLoading;

        private BatchResourceMonitor _batchResourceMonitor;
        private Task? _batchResourceSampleTask;
        private bool _batchResourceSampleAgain;
        private int _batchResourceGeneration;
        private BatchResourceSnapshot? _lastBatchResourceSnapshot;
        private DesktopScheduleWindow? _scheduleWindow;
        private TaskCenterWindow? _taskCenterWindow;
        private string? _returnQueueSnapshotPath;
        private bool _historyRetryFailedOnly;

        public MainWindow()
        {
            InitializeComponent();
            // The handler is removed on Closed because the App-held logger would otherwise keep a
            // reference to this closed window through the event.
            _programLog.WriteFailed += ProgramLogWriteFailed;
            Closed += (_, _) => _programLog.WriteFailed -= ProgramLogWriteFailed;
            // On close, the progress display is stopped and the batch resource state is reset with
            // a false argument.
            Closed += (_, _) =>
            {
                StopBatchProgressDisplay();
                ResetBatchResources(false);
            };
            // A write failure that happened before this subscription is replayed once from
            // LastError, so it still reaches the window.
            if (_programLog.LastError is { } startupLogError) ProgramLogWriteFailed(startupLogError);
            Closing += MainWindowClosing;
            // LoadWithStatus returns both the settings and an optional Warning; the warning is
            // appended to the log near the end of the constructor.
            var loaded = Office3Convert.Core.Office3ConvertSettingsStore.LoadWithStatus(null);
            _initialSettings = loaded.Settings;
            var build = Office3Convert.Core.Office3BuildInfo.Load();
            Title = UiText.F($"Office3 文档转换 {build.Version}");
            ApplyProductBranding(build.Version);
            // The list controls are bound to their collections before any refresh fills those
            // collections.
            FilesGrid.ItemsSource = _files;
            InitializeQueueFilter();
            CapabilitiesList.ItemsSource = _capabilities;
            PresetCombo.ItemsSource = _presets;
            // Only these three output path policies are offered. UniqueName is the default until
            // settings or a preset change it.
            OutputPolicyCombo.ItemsSource = new[] { OutputPathPolicy.UniqueName, OutputPathPolicy.SkipExisting, OutputPathPolicy.Overwrite };
            OutputPolicyCombo.SelectedItem = OutputPathPolicy.UniqueName;
            DocxLayoutCombo.ItemsSource = new[] { DocxLayoutMode.Compatibility, DocxLayoutMode.Visual };
            DocxLayoutCombo.SelectedItem = _initialSettings.DocxLayoutMode;
            // Enum-backed combos list every value of their enum, so any stored preference has a
            // matching item to select.
            OcrEngineCombo.ItemsSource = Enum.GetValues(typeof(OcrEnginePreference));
            OcrEngineCombo.SelectedItem = _initialSettings.OcrEnginePreference;
            OcrPreprocessingCombo.ItemsSource = Enum.GetValues(typeof(OcrPreprocessingMode));
            OcrPreprocessingCombo.SelectedItem = _initialSettings.OcrPreprocessingMode;
            OcrPdfModeCombo.ItemsSource = Enum.GetValues(typeof(OcrPdfMode));
            OcrPdfModeCombo.SelectedItem = _initialSettings.OcrPdfMode;
            OcrBlankPageCombo.ItemsSource = Enum.GetValues(typeof(OcrBlankPagePolicy));
            OcrBlankPageCombo.SelectedItem = _initialSettings.OcrBlankPagePolicy;
            OcrQualityPolicyCombo.ItemsSource = Enum.GetValues(typeof(OcrQualityPolicy));
            OcrQualityPolicyCombo.SelectedItem = _initialSettings.OcrQualityPolicy;
            ExcelOrientationCombo.ItemsSource = Enum.GetValues(typeof(ExcelPrintOrientation));
            ApplyExcelPrintOptions(_initialSettings.ExcelPdfOptions);
            WordRevisionViewCombo.ItemsSource = Enum.GetValues(typeof(WordRevisionView));
            ApplyWordExportOptions(_initialSettings.WordPdfOptions);
            PowerPointLayoutCombo.ItemsSource = Enum.GetValues(typeof(PowerPointPdfLayout));
            PowerPointHandoutOrderCombo.ItemsSource = Enum.GetValues(typeof(PowerPointHandoutOrder));
            ApplyPowerPointExportOptions(_initialSettings.PowerPointPdfOptions);
            // The split modes are plain localized strings in a fixed order rather than enum
            // values; ApplyPdfSplitOptions chooses the selection from the saved options.
            PdfSplitModeCombo.ItemsSource = new[] { UiText.T("每 N 页"), UiText.T("顶层书签"), UiText.T("目标文件大小") };
            ApplyPdfSplitOptions(_initialSettings.PdfSplitOptions);
            _attachmentOptions = _initialSettings.PdfAttachmentOptions;
            PageLabelEditor.Load(_initialSettings.PdfPageLabelOptions);
            TocEditor.Load(_initialSettings.PdfTocOptions);
            WatermarkEditor.Load(_initialSettings.PdfWatermarkOptions);
            ApplyPdfBookmarkOptions(_initialSettings.PdfBookmarkOptions);
            BookmarkEditor.ImportRequested += ImportBookmarks;
            BookmarkEditor.ExportRequested += ExportBookmarks;
            CropEditor.Load(_initialSettings.PdfCropOptions);
            NUpEditor.Load(_initialSettings.PdfNUpOptions);
            OutputNamingTemplateText.Text = _initialSettings.OutputNamingTemplate ?? "";
            // The preview cache size is clamped to 8–256 MB for both the text box and the image
            // budget, so a stored 512 shows and configures 256, and a stored 0 becomes 8.
            PreviewCacheMegabytesText.Text = WpfCompatibility.Clamp(_initialSettings.PreviewCacheMegabytes, 8, 256).ToString(CultureInfo.InvariantCulture);
            PreviewImageBudget.ConfigureMegabytes(WpfCompatibility.Clamp(_initialSettings.PreviewCacheMegabytes, 8, 256));
            ManualTableEditor.Load(_initialSettings.PdfManualTableOptions);
            DocxReadingEditor.Load(_initialSettings.PdfDocxReadingOptions);
            DocxFormattingEditor.Load(_initialSettings.DocxFormattingOptions);
            DocxImageEditor.Load(_initialSettings.DocxImageOptions);
            PerPageOcrEditor.Load(_initialSettings.PerPageOcrOptions);
            PerPageOcrEditor.RotationPreviewRequested += PreviewPerPageRotation;
            PerPageOcrEditor.RegionRequested += SelectPerPageOcrRegion;
            ImageTransformEditor.Load(_initialSettings.ImageTransformOptions);
            ImagePdfPaperSizeCombo.ItemsSource = Enum.GetValues(typeof(ImagePdfPaperSize));
            ImagePdfPaperSizeCombo.SelectedItem = _initialSettings.ImagePdfPaperSize;
            ImagePdfOrientationCombo.ItemsSource = Enum.GetValues(typeof(ImagePdfOrientation));
            ImagePdfOrientationCombo.SelectedItem = _initialSettings.ImagePdfOrientation;
            // One option is built per catalog entry, pairing its UI label with the operation, and
            // the first entry is preselected.
            OperationCombo.ItemsSource = OperationCatalog.All
                .Select(descriptor => new OperationOption(UiLabels.Operation(descriptor.Operation), descriptor.Operation))
                .ToArray();
            OperationCombo.SelectedIndex = 0;
            // A blank or whitespace-only tools directory falls back to the locator's default
            // folder.
            ToolsFolderText.Text = string.IsNullOrWhiteSpace(_initialSettings.ToolsDirectory) ? LegacyProjectLocator.DefaultToolsDirectory : _initialSettings.ToolsDirectory;
            // With no saved output directory, the default is an "Office3 Convert Output" folder
            // under the user's Personal (Documents) folder.
            OutputFolderText.Text = string.IsNullOrWhiteSpace(_initialSettings.OutputDirectory)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Office3 Convert Output")
                : _initialSettings.OutputDirectory;
            _automaticOutputFileName = $"merged_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            OutputNameText.Text = _automaticOutputFileName;
            // IsChecked is set before the Checked and Unchecked handlers are attached, so loading
            // the saved value does not trigger a refresh; the single initial refresh happens near
            // the end of the constructor.
            UseBridgeCheck.IsChecked = _initialSettings.UseWorkerProcess;
            // After startup, either toggle of the checkbox reruns RefreshCapabilities.
            UseBridgeCheck.Checked += (_, _) => RefreshCapabilities();
            UseBridgeCheck.Unchecked += (_, _) => RefreshCapabilities();
            PdfImageDpiText.Text = _initialSettings.PdfImageDpi.ToString(CultureInfo.InvariantCulture);
            // A blank saved pattern is replaced by page_{page:0000}.
            ImagePatternText.Text = string.IsNullOrWhiteSpace(_initialSettings.ImageFileNamePattern) ? "page_{page:0000}" : _initialSettings.ImageFileNamePattern;
            ImageGrayscaleCheck.IsChecked = _initialSettings.ImageGrayscale;
            ImagePdfMarginText.Text = NormalizeImagePdfMargin(_initialSettings.ImagePdfMarginMillimeters).ToString(CultureInfo.InvariantCulture);
            IncludeSubfoldersCheck.IsChecked = _initialSettings.IncludeSubfolders;
            PreserveDirectoryStructureCheck.IsChecked = _initialSettings.PreserveDirectoryStructure;
            TransientRetriesText.Text = _initialSettings.TransientRetries.ToString(CultureInfo.InvariantCulture);
            ConsecutiveFailureLimitText.Text = _initialSettings.ConsecutiveFailureLimit.ToString(CultureInfo.InvariantCulture);
            // Concurrency is clamped to 1–16, so a stored 40 shows 16 and a stored 0 shows 1; the
            // worker timeout is clamped to 0–86,400 seconds.
            MaxConcurrencyText.Text = WpfCompatibility.Clamp(_initialSettings.MaxConcurrency, 1, 16).ToString(CultureInfo.InvariantCulture);
            WorkerTimeoutText.Text = WpfCompatibility.Clamp(_initialSettings.WorkerTimeoutSeconds, 0, 86_400).ToString(CultureInfo.InvariantCulture);
            RotationDegreesText.Text = NormalizeRotationDegrees(_initialSettings.PdfRotationDegrees).ToString(CultureInfo.InvariantCulture);
            WatermarkTextBox.Text = _initialSettings.WatermarkText ?? string.Empty;
            OcrLanguageText.Text = _initialSettings.OcrLanguage ?? string.Empty;
            OcrUserWordsFileText.Text = _initialSettings.OcrUserWordsFile ?? string.Empty;
            // Mean confidence is clamped to the 0–1 range and shown with two decimals in invariant
            // culture, so a stored 1.5 displays "1.00" and 0.456 displays "0.46".
            OcrMinimumConfidenceText.Text = Math.Max(0, Math.Min(1, _initialSettings.OcrMinimumMeanConfidence)).ToString("0.00",
                CultureInfo.InvariantCulture);
            // The slider value is set before ValueChanged is hooked, so the quality label is
            // filled by the explicit UpdateQualityText call that follows.
            JpegQualitySlider.Value = WpfCompatibility.Clamp(_initialSettings.JpegQuality, 0, 100);
            JpegQualitySlider.ValueChanged += (_, _) => UpdateQualityText();
            UpdateQualityText();
            // The version, commit and build time, followed by the current program log path, open
            // the window's log.
            AppendLog(UiText.F($"版本：{build.Version}；提交：{build.GitCommit}；构建：{build.BuildTime}"));
            AppendLog(UiText.T("程序日志：") + _programLog.CurrentLogPath);
            if (loaded.Warning is { } settingsWarning)
            {
                AppendLog(settingsWarning, "Warning");
            }
            // These steps run only after every control has been filled from settings, so anything
            // they read from the controls already holds the loaded values.
            RefreshPresets();
            RefreshSavedOcrReviewAvailability();
            RefreshCapabilities();
            RefreshStatus();
            InitializeQueuePersistence();
            RefreshRegistrationStatus();
            InitializeKeyboardAndLayout();
        }
    }
}
