/*
 * Lists one grid row per page of each stored OCR attempt and records reviewer decisions against
 * them. Reload reads the review store, keeps the attempts whose ids appear in the queue files'
 * quality metrics (or every attempt when the history box is ticked), classifies each page, and
 * lets the store decorate it with the saved decision and the current source hash. Decide, the
 * retry actions and the editor buttons all start from the grid selection through Selected; the
 * workspace actions also require one attempt that has a pages.json workspace. The retry actions
 * publish their choice through the Selected* properties and close the dialog with a true result,
 * and every handler runs through Guard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// OCR review centre: one row per page of every recognition attempt in the review history (by
/// default only the attempts of the given queue files), with its confidence against the minimum,
/// the reviewer's decision and the retry state. Decisions are saved through OcrReviewStore. The
/// selected files, or for a per-page workspace the selected pages, can be handed back for a rerun;
/// the text correction, reading order and numeric review windows open on a per-page workspace.
/// </summary>
public sealed class OcrReviewWindow : Window
{
    /// <summary>
    /// Queue items whose quality metrics supply the attempt ids shown by default; Reload also
    /// reuses the queue item whose full path matches an attempt's input file.
    /// </summary>
    private readonly FileQueueItem[] _files;
    /// <summary>
    /// Threshold used for the low-confidence classification in Reload and also recorded into every
    /// entry built there.
    /// </summary>
    private readonly double _minimumConfidence;
    /// <summary>
    /// One store instance serves Reload, Decide and row refresh, so loads, saves and decorations
    /// all go through the same object.
    /// </summary>
    private readonly OcrReviewStore _store = new();
    /// <summary>
    /// Bound as the grid's ItemsSource, so Reload's Clear and Add update the grid directly without
    /// rebinding.
    /// </summary>
    private readonly ObservableCollection<OcrReviewPageRow> _rows = new();
    /// <summary>
    /// Set by RetryFiles for the caller to read once the dialog returns true.
    /// </summary>
    public IReadOnlyList<string> SelectedRetryPaths { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<OcrReviewEntry> SelectedRetryEntries { get; private set; } = Array.Empty<OcrReviewEntry>();
    /// <summary>
    /// These three are filled only by RetryPages, which then calls RetryFiles so the file selection
    /// is set as well.
    /// </summary>
    public PerPageOcrOptions? SelectedPageRetryOptions { get; private set; }
    public ConversionOperation? SelectedPageRetryOperation { get; private set; }
    public string? SelectedPageRetryRange { get; private set; }
    public CheckBox AllHistoryCheck { get; } = new() { Content = UiText.T("显示全部历史识别结果"), Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
    public CheckBox NeedsReviewOnlyCheck { get; } = new() { Content = UiText.T("只看待复核页"), Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Extended selection lets Decide and the retry actions work on several rows at once; the grid
    /// is read-only, so decisions change only through the buttons.
    /// </summary>
    public DataGrid Grid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Extended, Height = 360 };
    /// <summary>
    /// Its text is saved as the note with every row in one Decide call.
    /// </summary>
    public TextBox NoteText { get; } = new() { Width = 320, Margin = new Thickness(4), MaxLength = 2000 };
    public Button ApproveButton { get; } = new() { Content = UiText.T("人工确认所选页"), Margin = new Thickness(4) };
    public Button RerunRequiredButton { get; } = new() { Content = UiText.T("标记需重跑"), Margin = new Thickness(4) };
    public Button RetryFilesButton { get; } = new() { Content = UiText.T("重跑所选文件"), Margin = new Thickness(4) };
    public Button RetryPagesButton { get; } = new() { Content = UiText.T("只重跑所选页"), Margin = new Thickness(4) };
    public Button CorrectionButton { get; } = new() { Content = UiText.T("文字校正…"), Margin = new Thickness(4) };
    public Button ReadingOrderButton { get; } = new() { Content = UiText.T("阅读顺序…"), Margin = new Thickness(4) };
    public Button NumericButton { get; } = new() { Content = UiText.T("数字金额复核…"), Margin = new Thickness(4) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public OcrReviewWindow(FileQueueItem[] files, double minimumConfidence)
    {
        _files = files; _minimumConfidence = minimumConfidence;
        Title = UiText.T("OCR 复核中心"); Width = 1200; Height = 700; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        // The minimum is formatted as a percentage with no decimals, so a minimum of 0.85 is shown
        // as 85 percent.
        root.Children.Add(new TextBlock { Text = UiText.F($"置信度低于{minimumConfidence:P0}、无评分或疑似空白的页需复核。源文件变化后原复核不再适用，须重新识别。"), TextWrapping = TextWrapping.Wrap });
        var filters = new WrapPanel(); filters.Children.Add(AllHistoryCheck); filters.Children.Add(NeedsReviewOnlyCheck); root.Children.Add(filters);
        // Local helper that adds one text column bound by property path; the nameof arguments
        // below keep the paths in step with the row properties.
        void Column(string header, string path) => Grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        Column(UiText.T("文件"), nameof(OcrReviewPageRow.FileName)); Column(UiText.T("页"), nameof(OcrReviewPageRow.PageNumber));
        Column(UiText.T("引擎"), nameof(OcrReviewPageRow.EngineDisplay)); Column(UiText.T("语言"), nameof(OcrReviewPageRow.Language));
        Column(UiText.T("置信度"), nameof(OcrReviewPageRow.ConfidenceDisplay)); Column(UiText.T("词数"), nameof(OcrReviewPageRow.WordCount));
        Column(UiText.T("低置信词"), nameof(OcrReviewPageRow.LowConfidenceWordCount)); Column(UiText.T("自动判断"), nameof(OcrReviewPageRow.ReviewStateDisplay));
        Column(UiText.T("人工复核"), nameof(OcrReviewPageRow.ManualStateDisplay)); Column(UiText.T("校正"), nameof(OcrReviewPageRow.CorrectionDisplay));
        Column(UiText.T("区域"), nameof(OcrReviewPageRow.RegionDisplay)); Column(UiText.T("识别批次"), nameof(OcrReviewPageRow.AttemptDisplay)); Column(UiText.T("备注"), nameof(OcrReviewPageRow.ReviewNote));
        Grid.ItemsSource = _rows; root.Children.Add(Grid);
        var decision = new WrapPanel(); decision.Children.Add(new TextBlock { Text = UiText.T("备注"), VerticalAlignment = VerticalAlignment.Center });
        foreach (var element in new FrameworkElement[] { NoteText, ApproveButton, RerunRequiredButton }) decision.Children.Add(element);
        root.Children.Add(decision);
        var actions = new WrapPanel(); foreach (var button in new[] { RetryFilesButton, RetryPagesButton, CorrectionButton, ReadingOrderButton, NumericButton }) actions.Children.Add(button);
        root.Children.Add(actions); root.Children.Add(Status);
        Content = root;
        // With no queue files the attempt-id set in Reload would be empty and match nothing, so
        // the full history is shown instead.
        AllHistoryCheck.IsChecked = files.Length == 0;
        // Both filters rerun Reload, which rebuilds every row from the store rather than filtering
        // the rows already shown.
        AllHistoryCheck.Click += (_, _) => Guard(Reload); NeedsReviewOnlyCheck.Click += (_, _) => Guard(Reload);
        ApproveButton.Click += (_, _) => Guard(() => Decide(OcrManualReviewState.Approved));
        RerunRequiredButton.Click += (_, _) => Guard(() => Decide(OcrManualReviewState.RerunRequired));
        RetryFilesButton.Click += (_, _) => Guard(RetryFiles);
        RetryPagesButton.Click += (_, _) => Guard(RetryPages);
        // Text correction and numeric review need exactly one selected page of an attempt that has
        // a workspace; SingleWorkspaceRow throws otherwise and Guard shows the message.
        CorrectionButton.Click += (_, _) => Guard(() => { var (workspace, row) = SingleWorkspaceRow(); new OcrTextCorrectionWindow(workspace, row.PageNumber) { Owner = this }.ShowDialog(); });
        NumericButton.Click += (_, _) => Guard(() => { var (workspace, row) = SingleWorkspaceRow(); new OcrNumericReviewWindow(workspace, row.PageNumber) { Owner = this }.ShowDialog(); });
        ReadingOrderButton.Click += (_, _) => Guard(() =>
        {
            var (workspace, rows) = WorkspaceRows();
            // AttemptId is non-null here because WorkspaceRows rejects a null id; ToDictionary
            // throws if the same page number is selected twice, and Guard reports that.
            new OcrReadingOrderWindow(workspace, rows.Select(row => row.PageNumber).ToArray(), rows.ToDictionary(row => row.PageNumber, row => row.Entry.AttemptId!)) { Owner = this }.ShowDialog();
        });
        // Rows are first built when the window loads rather than in the constructor, with any
        // error shown in Status through Guard.
        Loaded += (_, _) => Guard(Reload);
    }

    /// <summary>
    /// Turns any exception from a handler into the status text, so errors such as an empty
    /// selection appear as messages instead of leaving the event handler.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception exception) { Status.Text = exception.Message; }
    }

    /// <summary>Builds one entry per page of each stored attempt, decorated with its saved decision.</summary>
    private void Reload()
    {
        // The store is loaded once per reload, and the same data object is passed to Decorate for
        // every row.
        var data = _store.Load();
        // Attempt ids from the queue files' metrics, with null ids dropped and matched by ordinal,
        // case-sensitive comparison.
        var attemptIds = _files.SelectMany(file => file.OcrQualityMetrics).Select(metric => metric.AttemptId).Where(id => id is not null).ToHashSet(StringComparer.Ordinal);
        // Caches the current SHA-256 per input path, keyed without case, so a file shared by
        // several attempts is fingerprinted only once per reload.
        var currentHashes = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        _rows.Clear();
        // With the history box ticked, every stored attempt is shown; otherwise only attempts
        // whose id belongs to a queue file.
        foreach (var attempt in data.Attempts.Where(attempt => AllHistoryCheck.IsChecked == true || attemptIds.Contains(attempt.AttemptId)))
        {
            if (!currentHashes.TryGetValue(attempt.InputFile, out var current))
            {
                // A source that cannot be read or accessed still gets a cached value, so it is not
                // tried again for its other attempts; other exception types reach Guard.
                try { current = ConversionInputFingerprint.Capture(attempt.InputFile).Sha256; } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { current = ""; }
                currentHashes[attempt.InputFile] = current;
            }
            // Reuses the queue item whose full path equals the attempt's input file, ignoring
            // case; an attempt from the history that is not in the queue gets a new item built
            // from the stored path.
            var source = _files.FirstOrDefault(file => string.Equals(Path.GetFullPath(file.Path), attempt.InputFile, StringComparison.OrdinalIgnoreCase)) ?? new FileQueueItem(attempt.InputFile);
            var metrics = attempt.Metrics;
            foreach (var page in metrics.Pages)
            {
                // The first matching test wins, in this order: removed, preserved text, not OCRed,
                // blank candidate, attempt without confidence, below the minimum, else accepted.
                // For example, with a minimum of 0.8, an OCRed non-blank page scoring 0.75 in a
                // scored attempt becomes LowConfidence, while a removed page is Removed whatever
                // its score.
                var state = page.Removed ? OcrReviewState.Removed : page.PreservedExistingText ? OcrReviewState.PreservedText : !page.OcrPerformed ? OcrReviewState.NotProcessed
                    : page.BlankCandidate ? OcrReviewState.BlankCandidate : !metrics.ConfidenceAvailable ? OcrReviewState.ConfidenceUnavailable
                    : page.MeanConfidence < _minimumConfidence ? OcrReviewState.LowConfidence : OcrReviewState.Accepted;
                // The last argument marks only low-confidence, unscored and blank-candidate pages
                // for review; the retry ids start empty.
                var entry = new OcrReviewEntry(attempt.InputFile, attempt.OutputFiles, page.PageNumber, metrics.Engine, metrics.EngineVersion, metrics.Language, metrics.Dpi,
                    metrics.ConfidenceAvailable, page.MeanConfidence, page.WordCount, page.LowConfidenceWordCount, page.AppliedRotationDegrees, page.AppliedDeskewDegrees,
                    page.PreservedExistingText, page.OcrPerformed, page.BlankCandidate, page.Removed, page.ExtractableWordCount, _minimumConfidence, state,
                    state is OcrReviewState.LowConfidence or OcrReviewState.ConfidenceUnavailable or OcrReviewState.BlankCandidate)
                {
                    SourceSha256 = attempt.SourceSha256, AttemptId = attempt.AttemptId, ManualRotationOverrideDegrees = page.ManualRotationOverrideDegrees,
                    RotationReviewReason = page.RotationReviewReason, RecognitionRegion = page.RecognitionRegion, SegmentationMode = page.SegmentationMode,
                    RetryAttemptIds = Array.Empty<string>()
                };
                // Decorate combines the entry with the saved decision from the loaded data and
                // with the source hash current now.
                var row = new OcrReviewPageRow(source, _store.Decorate(entry, data, current));
                // The needs-review filter is applied after decoration, so it uses NeedsReview as
                // the row computes it from the decorated entry.
                if (NeedsReviewOnlyCheck.IsChecked != true || row.NeedsReview) _rows.Add(row);
            }
        }
        // Both counts cover only the rows kept after filtering.
        Status.Text = UiText.F($"{_rows.Count}页；待复核{_rows.Count(row => row.NeedsReview)}页。");
    }

    /// <summary>
    /// Every selection-based action goes through this method; an empty selection throws, and Guard
    /// turns that into a status message.
    /// </summary>
    private OcrReviewPageRow[] Selected()
    {
        var rows = Grid.SelectedItems.OfType<OcrReviewPageRow>().ToArray();
        return rows.Length > 0 ? rows : throw new ArgumentException(UiText.T("请先选择页。"));
    }

    private void Decide(OcrManualReviewState state)
    {
        foreach (var row in Selected())
        {
            // Every selected row is saved with the same state and note, then redecorated from the
            // store so its displayed decision updates in place.
            _store.Save(row.Entry, state, NoteText.Text);
            row.Refresh(_store.Decorate(row.Entry));
        }
        Status.Text = UiText.T("复核决定已保存。");
    }

    /// <summary>
    /// Keeps every selected entry but collapses the paths, so three pages of one file give one
    /// path; setting DialogResult closes the window.
    /// </summary>
    private void RetryFiles()
    {
        var rows = Selected();
        SelectedRetryEntries = rows.Select(row => row.Entry).ToArray();
        SelectedRetryPaths = rows.Select(row => row.InputFile).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        DialogResult = true;
    }

    /// <summary>
    /// Reruns only the selected pages of one per-page OCR workspace, with the parameters they were
    /// recognised with; the other pages are kept from that workspace.
    /// </summary>
    private void RetryPages()
    {
        // Throws unless all selected rows come from one attempt that has a workspace.
        var (workspace, rows) = WorkspaceRows();
        var document = PdfPerPageOcrRunner.Load(workspace);
        // Page numbers are deduplicated and sorted; for example, a selection of pages 5, 2 and 5
        // gives 2 and 5.
        var pages = rows.Select(row => row.PageNumber).Distinct().OrderBy(page => page).ToArray();
        // Parameters come from the workspace document's own page records, so a selected page that
        // is absent from it adds nothing to Pages.
        SelectedPageRetryOptions = new PerPageOcrOptions { Pages = document.Pages.Where(page => pages.Contains(page.Page)).Select(page => page.Parameters).ToArray(), PreviousWorkspaceDirectory = workspace };
        SelectedPageRetryOperation = document.Operation;
        // The range is the comma-joined sorted list, for example "2,5".
        SelectedPageRetryRange = string.Join(",", pages);
        // RetryFiles then fills the entries and paths and closes the dialog, so the caller
        // receives the page choice and the file choice together.
        RetryFiles();
    }

    /// <summary>The selected rows, which must all be pages of one attempt that left a per-page workspace.</summary>
    private (string Workspace, OcrReviewPageRow[] Rows) WorkspaceRows()
    {
        var rows = Selected();
        // Rejects a selection that mixes attempts, or one whose attempt has no id.
        if (rows.Select(row => row.Entry.AttemptId).Distinct().Count() != 1 || rows[0].Entry.AttemptId is null)
            throw new ArgumentException(UiText.T("请只选择同一识别批次的页。"));
        // The workspace is the first output path of the first selected row that contains a
        // pages.json file.
        var workspace = rows[0].OutputFiles.FirstOrDefault(output => File.Exists(Path.Combine(output, "pages.json")))
            ?? throw new InvalidOperationException(UiText.T("此识别结果没有逐页OCR工作区，只能整文件重跑。"));
        return (workspace, rows);
    }

    private (string Workspace, OcrReviewPageRow Row) SingleWorkspaceRow()
    {
        var (workspace, rows) = WorkspaceRows();
        // Narrows WorkspaceRows to exactly one row and throws for any larger selection.
        return rows.Length == 1 ? (workspace, rows[0]) : throw new ArgumentException(UiText.T("请只选择一页。"));
    }
}
