/*
 * Shows conversion task history and log records in two tabbed grids, loaded a page at a time, with
 * details for the selected task and buttons that reopen its saved workspace or open related files
 * and folders. Filters are read from the controls into a query object, run on the thread pool
 * through TaskCenterDataSource, and the results are written back to the grids on the UI thread.
 * Tasks, logs and task details each have their own cancellation source and generation counter:
 * starting a request cancels the previous one, and a result is applied only if its counter is
 * still current. Refreshing the task list also discards any detail load in progress. Workspace
 * actions go through the caller-supplied delegate, after a check that the workspace may change.
 */
using Office3Convert.Core;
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
using System.Windows.Input;

namespace Office3Convert.Wpf;

public partial class TaskCenterWindow : Window
{
    /// <summary>
    /// Rows requested per query and the step used by the Previous and Next buttons, so from offset
    /// 200 Previous goes to 100 and Next to 300.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Called with the checkpoint path, whether to run, and whether to run only failed items; when
    /// null, the workspace buttons do nothing.
    /// </summary>
    private readonly Func<string, bool, bool, Task>? _openWorkspace;
    /// <summary>
    /// Defaults to a delegate that always returns true when the caller passes none.
    /// </summary>
    private readonly Func<bool> _canChangeWorkspace;
    private readonly string? _historyPath;
    private readonly string? _checkpointDirectory;
    private readonly string? _logsDirectory;
    /// <summary>
    /// Each of the three kinds of request owns one source; a new request cancels and disposes the
    /// old source before creating its own.
    /// </summary>
    private CancellationTokenSource? _taskQueryCancellation;
    private CancellationTokenSource? _logQueryCancellation;
    private CancellationTokenSource? _detailCancellation;
    /// <summary>
    /// Each request increments its counter and keeps the new value; after the await it compares the
    /// two, so a slower, older query that finishes after a newer one is dropped.
    /// </summary>
    private long _taskGeneration;
    private long _logGeneration;
    private long _detailGeneration;
    /// <summary>
    /// Zero-based positions of the first row on the current task and log pages.
    /// </summary>
    private int _taskOffset;
    private int _logOffset;
    /// <summary>
    /// Set when the window closes and checked after every await, so late results never write to the
    /// controls of a closed window.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// True while a workspace is being opened; it keeps a second open from starting before the
    /// first one finishes.
    /// </summary>
    private bool _actionBusy;
    /// <summary>
    /// Details of the task whose details finished loading last; cleared whenever the selection or
    /// the task page changes.
    /// </summary>
    private TaskCenterDetails? _selectedDetails;

    public TaskCenterWindow(
        Func<string, bool, bool, Task>? openWorkspace = null,
        Func<bool>? canChangeWorkspace = null,
        string? historyPath = null,
        string? checkpointDirectory = null,
        string? logsDirectory = null,
        bool showLogs = false)
    {
        InitializeComponent();
        _openWorkspace = openWorkspace;
        _canChangeWorkspace = canChangeWorkspace ?? (() => true);
        _historyPath = historyPath;
        _checkpointDirectory = checkpointDirectory;
        _logsDirectory = logsDirectory;

        // The first option carries a null value, so "all operations" sends no operation filter;
        // one option follows for each catalog entry.
        TaskOperationCombo.ItemsSource = new[] { new FilterOption<ConversionOperation?>(UiText.T("全部操作"), null) }
            .Concat(OperationCatalog.All.Select(item => new FilterOption<ConversionOperation?>(UiLabels.Operation(item.Operation), item.Operation)))
            .ToArray();
        TaskOperationCombo.SelectedIndex = 0;
        // The empty entry means all statuses, and its value is passed on as the Status filter
        // unchanged, so an empty string, not null, reaches the query.
        TaskStatusCombo.ItemsSource = new[] { "", "Queued", "Running", "Succeeded", "Completed", "CompletedWithErrors", "Failed", "Canceled", "Stopped", "Skipped" }
            .Select(value => new FilterOption<string>(value.Length == 0 ? UiText.T("全部状态") : UiLabels.Status(value), value))
            .ToArray();
        TaskStatusCombo.SelectedIndex = 0;
        // Same layout as the status filter, with level names passed through UiLabels.Status for
        // their labels.
        LogLevelCombo.ItemsSource = new[] { "", "Info", "Warning", "Error" }
            .Select(value => new FilterOption<string>(value.Length == 0 ? UiText.T("全部级别") : UiLabels.Status(value), value))
            .ToArray();
        LogLevelCombo.SelectedIndex = 0;
        SelectTab(showLogs);

        // Tasks load first and logs only after that, and the log query is skipped if the window
        // closed while tasks were loading.
        Loaded += async (_, _) =>
        {
            await RefreshTasksAsync();
            if (!_closed)
                await RefreshLogsAsync();
        };
        // The counters are bumped before cancelling, so a continuation that already passed its
        // await still fails the generation check.
        Closed += (_, _) =>
        {
            _closed = true;
            _taskGeneration++;
            _logGeneration++;
            _detailGeneration++;
            CancelAndDispose(ref _taskQueryCancellation);
            CancelAndDispose(ref _logQueryCancellation);
            CancelAndDispose(ref _detailCancellation);
        };
    }

    /// <summary>
    /// Tab index 1 is the log tab and index 0 is the task tab.
    /// </summary>
    public void SelectTab(bool showLogs) => CenterTabs.SelectedIndex = showLogs ? 1 : 0;

    /// <summary>
    /// Paging handlers pass false after setting the offset themselves; every other caller starts
    /// again at the first page.
    /// </summary>
    private async Task RefreshTasksAsync(bool resetPage = true)
    {
        if (_closed) return;
        if (resetPage) _taskOffset = 0;
        var generation = ++_taskGeneration;
        CancelAndDispose(ref _taskQueryCancellation);
        _taskQueryCancellation = new CancellationTokenSource();
        var token = _taskQueryCancellation.Token;
        try
        {
            // Throws when the start date is after the end date; the catch below shows that message
            // in the status bar.
            var (from, to) = GetDateRange(TaskFromDate.SelectedDate, TaskToDate.SelectedDate);
            var query = new TaskCenterQuery
            {
                Text = NullIfEmpty(TaskSearchText.Text),
                Operation = (TaskOperationCombo.SelectedItem as FilterOption<ConversionOperation?>)?.Value,
                Status = (TaskStatusCombo.SelectedItem as FilterOption<string>)?.Value,
                FromUtc = from,
                ToUtcExclusive = to,
                Offset = _taskOffset,
                Limit = PageSize
            };
            CenterStatusText.Text = UiText.T("正在查询任务…");
            // The token goes both to Task.Run and to the query, so a cancel before the work starts
            // or during it ends in OperationCanceledException.
            var page = await Task.Run(() => TaskCenterDataSource.QueryTasks(query, _historyPath, _checkpointDirectory, token), token);
            // A newer query, a cancel or a closed window makes this page stale, so nothing is
            // shown.
            if (_closed || generation != _taskGeneration || token.IsCancellationRequested) return;
            // The grid is about to be refilled, so any detail load still running is cancelled and
            // its generation passed, which stops it from filling the detail pane.
            CancelAndDispose(ref _detailCancellation);
            _detailGeneration++;
            _selectedDetails = null;
            TaskDetailsText.Clear();
            TaskFilesList.ItemsSource = null;
            TaskGrid.ItemsSource = page.Items;
            TaskPreviousButton.IsEnabled = _taskOffset > 0;
            // Next is enabled only while rows remain past this page: offset 100 with 100 rows of
            // 250 gives 200 < 250, enabled; offset 200 with 50 rows gives 250 < 250, disabled.
            TaskNextButton.IsEnabled = _taskOffset + page.Items.Count < page.TotalCount;
            TaskPageText.Text = FormatPage(_taskOffset, page.Items.Count, page.TotalCount);
            CenterStatusText.Text = FormatIssues(page.SkippedRecordCount, page.Issues);
            RefreshActionAvailability();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e)
        {
            // Errors from an outdated or closed query are ignored; cancellations of this query are
            // dropped silently by the filter above.
            if (!_closed && generation == _taskGeneration)
                CenterStatusText.Text = UiText.T("查询任务失败：") + e.Message;
        }
    }

    private async Task RefreshLogsAsync(bool resetPage = true)
    {
        if (_closed) return;
        if (resetPage) _logOffset = 0;
        var generation = ++_logGeneration;
        CancelAndDispose(ref _logQueryCancellation);
        _logQueryCancellation = new CancellationTokenSource();
        var token = _logQueryCancellation.Token;
        try
        {
            // An empty batch box means no batch filter; any other text must parse as a GUID, or
            // the query stops with a message in the status bar.
            Guid? batch = null;
            var batchText = NullIfEmpty(LogBatchIdText.Text);
            if (batchText is not null)
            {
                if (!Guid.TryParse(batchText, out var value))
                    throw new InvalidOperationException(UiText.T("批次编号必须是有效 GUID，或留空查看全部日志。"));
                batch = value;
            }
            var (fromDate, toDate) = GetDateRange(LogFromDate.SelectedDate, LogToDate.SelectedDate);
            var query = new TaskCenterLogQuery
            {
                Text = NullIfEmpty(LogSearchText.Text),
                Level = (LogLevelCombo.SelectedItem as FilterOption<string>)?.Value,
                Module = NullIfEmpty(LogModuleText.Text),
                Event = NullIfEmpty(LogEventText.Text),
                BatchId = batch,
                FromUtc = fromDate,
                ToUtcExclusive = toDate,
                Offset = _logOffset,
                Limit = PageSize
            };
            CenterStatusText.Text = UiText.T("正在查询日志…");
            var page = await Task.Run(() => TaskCenterDataSource.QueryLogs(query, _logsDirectory, token), token);
            // Same staleness check as for tasks, against the log counter.
            if (_closed || generation != _logGeneration || token.IsCancellationRequested) return;
            LogGrid.ItemsSource = page.Items;
            LogDetailsText.Clear();
            LogPreviousButton.IsEnabled = _logOffset > 0;
            // Same rule as the task Next button: enabled only while offset plus rows on this page
            // is below the total.
            LogNextButton.IsEnabled = _logOffset + page.Items.Count < page.TotalCount;
            LogPageText.Text = FormatPage(_logOffset, page.Items.Count, page.TotalCount);
            CenterStatusText.Text = FormatIssues(page.SkippedRecordCount, page.Issues);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e)
        {
            if (!_closed && generation == _logGeneration)
                CenterStatusText.Text = UiText.T("查询日志失败：") + e.Message;
        }
    }

    /// <summary>
    /// Reads and formats the entry's details on the thread pool, because building the file list
    /// checks each path on disk, then shows them only if this row is still selected.
    /// </summary>
    private async Task LoadTaskDetailsAsync(TaskCenterEntry entry)
    {
        var generation = ++_detailGeneration;
        CancelAndDispose(ref _detailCancellation);
        _detailCancellation = new CancellationTokenSource();
        var token = _detailCancellation.Token;
        try
        {
            TaskDetailsText.Text = UiText.T("正在读取任务详情…");
            var result = await Task.Run(() =>
            {
                var details = TaskCenterDataSource.ReadDetails(entry, token);
                // Stops before formatting when cancelled during the read.
                token.ThrowIfCancellationRequested();
                return (details, text: FormatDetails(details), files: GetDetailFiles(details));
            }, token);
            // Apart from the generation and token, the selected row must still be this entry,
            // since the grid may have been refilled or the selection moved while reading.
            if (_closed || generation != _detailGeneration || token.IsCancellationRequested || !ReferenceEquals(TaskGrid.SelectedItem, entry))
                return;
            _selectedDetails = result.details;
            TaskDetailsText.Text = result.text;
            TaskFilesList.ItemsSource = result.files;
            RefreshActionAvailability();
            // The message changes when the data source reported issues; those issues are listed at
            // the end of the detail text.
            CenterStatusText.Text = result.details.Issues.Count == 0
                ? UiText.T("详情已载入。")
                : UiText.T("部分文件或记录无法读取；详情中已列出原因。");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e)
        {
            if (!_closed && generation == _detailGeneration)
                TaskDetailsText.Text = UiText.T("读取详情失败：") + e.Message;
        }
    }

    private async void RefreshTasksClick(object sender, RoutedEventArgs e) => await RefreshTasksAsync();

    private async void RefreshLogsClick(object sender, RoutedEventArgs e) => await RefreshLogsAsync();

    /// <summary>
    /// Clamped at zero so Previous never asks for a negative offset.
    /// </summary>
    private async void TaskPreviousClick(object sender, RoutedEventArgs e)
    {
        _taskOffset = Math.Max(0, _taskOffset - PageSize);
        await RefreshTasksAsync(false);
    }

    /// <summary>
    /// Adds a full page without checking the total; the button is disabled on the last page, and an
    /// offset past the end makes FormatPage report an empty page.
    /// </summary>
    private async void TaskNextClick(object sender, RoutedEventArgs e)
    {
        _taskOffset += PageSize;
        await RefreshTasksAsync(false);
    }

    private async void LogPreviousClick(object sender, RoutedEventArgs e)
    {
        _logOffset = Math.Max(0, _logOffset - PageSize);
        await RefreshLogsAsync(false);
    }

    private async void LogNextClick(object sender, RoutedEventArgs e)
    {
        _logOffset += PageSize;
        await RefreshLogsAsync(false);
    }

    /// <summary>
    /// State from the old row is cleared first; when the selection becomes empty, for example after
    /// the grid is refilled, no details load.
    /// </summary>
    private async void TaskSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedDetails = null;
        TaskFilesList.ItemsSource = null;
        RefreshActionAvailability();
        if (TaskGrid.SelectedItem is TaskCenterEntry entry)
            await LoadTaskDetailsAsync(entry);
    }

    /// <summary>
    /// Builds the log detail text straight from the row in memory, with no query and no await.
    /// </summary>
    private void LogSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LogGrid.SelectedItem is not TaskCenterLogEntry item) return;
        LogDetailsText.Text = UiText.F($"{item.Timestamp:O}\n级别：{UiLabels.Status(item.Level)}；模块：{item.Module}；事件：{item.Event}\n") +
                              UiText.F($"批次：{item.BatchId?.ToString() ?? UiText.T("无关联批次")}；运行标识：{item.RunId}\n") +
                              UiText.F($"来源：{item.SourceFile}:{item.LineNumber}\n\n{item.Message}\n\n{item.DataJson}");
    }

    /// <summary>
    /// Works only when the selected task has a batch id; the other log filters are cleared so only
    /// that batch limits the results, then the log tab opens at page one.
    /// </summary>
    private async void TaskLogsClick(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is not TaskCenterEntry { BatchId: { } batch }) return;
        LogBatchIdText.Text = batch.ToString();
        LogSearchText.Clear();
        LogModuleText.Clear();
        LogEventText.Clear();
        LogLevelCombo.SelectedIndex = 0;
        LogFromDate.SelectedDate = LogToDate.SelectedDate = null;
        SelectTab(true);
        await RefreshLogsAsync();
    }

    /// <summary>
    /// Runs only when no open is in progress, a delegate exists and a task row is selected; later
    /// failures, including the two checks below, end in the status bar.
    /// </summary>
    private async Task OpenSelectedWorkspaceAsync(bool run, bool failedOnly)
    {
        if (_actionBusy || _openWorkspace is null || TaskGrid.SelectedItem is not TaskCenterEntry entry) return;
        try
        {
            if (!_canChangeWorkspace()) throw new InvalidOperationException(UiText.T("当前队列正在运行或载入，请结束后再切换工作区。"));
            if (entry.CheckpointPath is null) throw new InvalidOperationException(UiText.T("该记录没有完整的已保存参数，无法直接续跑。"));
            // The busy flag is set only after both checks pass, and the finally block clears it on
            // every path.
            _actionBusy = true;
            RefreshActionAvailability();
            CenterStatusText.Text = UiText.T("正在载入历史工作区…");
            await _openWorkspace(entry.CheckpointPath, run, failedOnly);
            // The status is not updated if the window closed while the workspace was opening.
            if (!_closed) CenterStatusText.Text = UiText.T("历史工作区已载入；请查看主窗口的结果或密码提示。");
        }
        catch (Exception e)
        {
            if (!_closed) CenterStatusText.Text = UiText.T("操作未完成：") + e.Message;
        }
        finally
        {
            _actionBusy = false;
            RefreshActionAvailability();
        }
    }

    /// <summary>
    /// Loads without running; Resume runs all items; Retry runs only the failed ones.
    /// </summary>
    private async void LoadWorkspaceClick(object sender, RoutedEventArgs e) => await OpenSelectedWorkspaceAsync(false, false);

    private async void ResumeWorkspaceClick(object sender, RoutedEventArgs e) => await OpenSelectedWorkspaceAsync(true, false);

    private async void RetryWorkspaceFailedClick(object sender, RoutedEventArgs e) => await OpenSelectedWorkspaceAsync(true, true);

    /// <summary>
    /// Falls back to the default history and log locations when no path was given to the
    /// constructor.
    /// </summary>
    private async void OpenHistoryFileClick(object sender, RoutedEventArgs e) =>
        await OpenPathAsync(_historyPath ?? ConversionHistoryStore.DefaultPath);

    private async void OpenLogDirectoryClick(object sender, RoutedEventArgs e) =>
        await OpenPathAsync(_logsDirectory ?? Office3ConvertPaths.LogsDirectory, directory: true);

    private async void OpenTaskFileClick(object sender, RoutedEventArgs e)
    {
        if (TaskFilesList.SelectedItem is TaskCenterFileItem item) await OpenPathAsync(item.Path);
    }

    private async void TaskFileDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TaskFilesList.SelectedItem is TaskCenterFileItem item) await OpenPathAsync(item.Path);
    }

    private async void OpenTaskOutputClick(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is TaskCenterEntry entry) await OpenPathAsync(entry.OutputDirectory, directory: true);
    }

    /// <summary>
    /// Checks on the thread pool that the file or folder exists, then opens .jsonl files in Notepad
    /// with the full path in quotes and anything else through the shell by its file association;
    /// any failure becomes a status message.
    /// </summary>
    private async Task OpenPathAsync(string path, bool directory = false)
    {
        try
        {
            var exists = await Task.Run(() => directory ? Directory.Exists(path) : File.Exists(path));
            if (_closed) return;
            if (!exists)
                throw new FileNotFoundException(UiText.T("未找到") + (directory ? UiText.T("文件夹") : UiText.T("文件")) + "：" + path);
            if (!directory && Path.GetExtension(path).Equals(".jsonl", StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(new ProcessStartInfo { FileName = "notepad.exe", Arguments = "\"" + Path.GetFullPath(path) + "\"", UseShellExecute = true });
                return;
            }
            Process.Start(new ProcessStartInfo { FileName = Path.GetFullPath(path), UseShellExecute = true });
        }
        catch (Exception e)
        {
            if (!_closed) CenterStatusText.Text = UiText.T("打开失败：") + e.Message;
        }
    }

    /// <summary>
    /// Turns the inclusive picker dates into a half-open range in UTC: a DateTime without a kind is
    /// taken as local time, so choosing the same day D in both pickers gives local midnight of D up
    /// to local midnight of D+1, each converted to UTC.
    /// </summary>
    private static (DateTimeOffset? From, DateTimeOffset? ToExclusive) GetDateRange(DateTime? from, DateTime? to)
    {
        if (from is { } start && to is { } end && start.Date > end.Date)
            throw new InvalidOperationException(UiText.T("开始日期不能晚于结束日期。"));
        return (from is { } startDate ? new DateTimeOffset(startDate.Date).ToUniversalTime() : null,
                to is { } endDate ? new DateTimeOffset(endDate.Date.AddDays(1)).ToUniversalTime() : null);
    }

    /// <summary>
    /// Builds the plain-text detail pane: batch summary, item records, newer checkpoint states when
    /// they differ in source, saved parameters, then any read issues.
    /// </summary>
    private static string FormatDetails(TaskCenterDetails details)
    {
        var entry = details.Entry;
        var text = new StringBuilder();
        text.AppendLine(UiText.F($"批次：{entry.BatchId?.ToString() ?? UiText.T("尚未启动")}"));
        text.AppendLine(UiText.F($"操作：{UiLabels.Operation(entry.Operation)}；本次状态：{UiLabels.Status(entry.Status)}"));
        text.AppendLine(UiText.F($"本次记录：总计 {entry.TotalCount}，成功 {entry.SucceededCount}，失败 {entry.FailedCount}，取消 {entry.CanceledCount}，跳过 {entry.SkippedCount}"));
        text.AppendLine(UiText.F($"本次耗时：{entry.DurationMs / 1000.0:0.00} 秒；输出目录：{entry.OutputDirectory}"));
        if (!string.IsNullOrEmpty(entry.ErrorSummary)) text.AppendLine(UiText.T("错误摘要：") + entry.ErrorSummary);
        text.AppendLine();
        // A checkpoint-only entry lists the checkpoint's items; otherwise the selected batch's
        // report items come first and the checkpoint's current items follow as a separate section.
        text.AppendLine(entry.IsCheckpointOnly ? UiText.T("检查点当前记录：") : UiText.T("所选批次的报告记录："));
        AppendItems(text, details.Items);
        if (!entry.IsCheckpointOnly && details.CurrentCheckpointItems.Count > 0)
        {
            text.AppendLine();
            text.AppendLine(UiText.T("同一检查点的最新状态（续跑判断会重新核对文件）："));
            AppendItems(text, details.CurrentCheckpointItems);
        }
        text.AppendLine();
        if (details.SavedTask is { } task)
        {
            text.AppendLine(UiText.T("保存的非敏感参数："));
            // The parameters are rebuilt through ConversionTaskSpec.FromRequest with fixed
            // arguments, and the rebuilt spec is serialized instead of the saved task object.
            var safeTask = ConversionTaskSpec.FromRequest(task.ToRequest(), task.UseWorker ?? false, task.MaxConcurrency ?? 1, task.StopOnError ?? false, false, false, null, true, true, consecutiveFailureLimit: task.ConsecutiveFailureLimit ?? 0);
            // Indented, camelCase, nulls omitted and enums written as names.
            text.AppendLine(System.Text.Json.JsonSerializer.Serialize(safeTask, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
            }));
            text.AppendLine(UiText.T("密码没有保存；需要密码的任务请在主窗口重新输入。检查点：") + entry.CheckpointPath);
        }
        else
            text.AppendLine(UiText.T("该记录没有完整的已保存参数；可查看报告和日志。需要重新创建任务才能转换。"));
        // Issues come last, one line each with their source.
        foreach (var issue in details.Issues)
            text.AppendLine(UiText.F($"提示：{issue.Source} — {issue.Message}"));
        return text.ToString();
    }

    /// <summary>
    /// Writes one block per item: sequence, status and seconds, the original sequence when present,
    /// then inputs, output folder, outputs, error, diagnostic package and a password note.
    /// </summary>
    private static void AppendItems(StringBuilder text, IReadOnlyList<TaskCenterItemDetails> items)
    {
        foreach (var item in items)
        {
            text.AppendLine(UiText.F($"{item.Sequence}. {UiLabels.Status(item.Status)}；耗时 {item.DurationMs / 1000.0:0.00} 秒") + (item.OriginalSequence is { } original ? UiText.F($"；原序号 {original}") : string.Empty));
            foreach (var input in item.InputFiles)
                text.AppendLine(UiText.T("  输入：") + input);
            text.AppendLine(UiText.T("  输出目录：") + item.OutputDirectory);
            foreach (var output in item.OutputFiles)
                text.AppendLine(UiText.T("  输出：") + output);
            if (!string.IsNullOrWhiteSpace(item.ErrorMessage))
                text.AppendLine("  " + item.ErrorCategory + "：" + item.ErrorMessage);
            if (!string.IsNullOrWhiteSpace(item.DiagnosticPackagePath))
                text.AppendLine(UiText.T("  失败诊断包：") + item.DiagnosticPackagePath);
            // The note appears when any of the three password flags is set; no secret value is
            // read here.
            if (item.SecretPresence is { } secrets && (secrets.HasInputPassword || secrets.HasOwnerPassword || secrets.HasUserPassword))
                text.AppendLine(UiText.T("  该项需要重新输入密码。"));
        }
    }

    /// <summary>
    /// Collects the report files, each item's inputs, outputs and diagnostic package, then the
    /// checkpoint's latest outputs, in that order and without removing duplicates.
    /// </summary>
    private static IReadOnlyList<TaskCenterFileItem> GetDetailFiles(TaskCenterDetails details)
    {
        var files = new List<TaskCenterFileItem>();
        void Add(string label, string? path)
        {
            // Blank paths are skipped; a file missing at the time of reading stays in the list
            // with a marker in its label.
            if (!string.IsNullOrWhiteSpace(path))
                files.Add(new TaskCenterFileItem(label + (File.Exists(path) ? "" : UiText.T("（文件缺失）")) + "：" + path, path));
        }
        Add(UiText.T("JSONL 报告"), details.Entry.JsonLinesReport);
        Add(UiText.T("CSV 报告"), details.Entry.CsvReport);
        Add(UiText.T("Markdown 报告"), details.Entry.MarkdownReport);
        foreach (var item in details.Items)
        {
            foreach (var input in item.InputFiles) Add(UiText.T("输入"), input);
            foreach (var output in item.OutputFiles) Add(UiText.T("本次输出"), output);
            Add(UiText.T("失败诊断包"), item.DiagnosticPackagePath);
        }
        // Checkpoint-only entries have their items in details.Items already, so the checkpoint
        // section is skipped for them.
        foreach (var item in details.Entry.IsCheckpointOnly ? Array.Empty<TaskCenterItemDetails>() : details.CurrentCheckpointItems)
        {
            foreach (var output in item.OutputFiles) Add(UiText.T("检查点最新输出"), output);
        }
        return files;
    }

    /// <summary>
    /// Offset 100 with 100 rows of 250 shows rows 101 to 200 of 250; zero rows on a non-empty
    /// result means the offset is past the end.
    /// </summary>
    private static string FormatPage(int offset, int count, int total) =>
        total == 0 ? UiText.T("没有匹配记录") : count == 0 ? UiText.F($"本页没有记录，共 {total} 条") : UiText.F($"第 {offset + 1}～{offset + count} 条，共 {total} 条");

    /// <summary>
    /// Reports the count of skipped records and issues, and only the first issue's message.
    /// </summary>
    private static string FormatIssues(int skipped, IReadOnlyList<TaskCenterIssue> issues) =>
        skipped != 0 || issues.Count > 0
            ? UiText.F($"查询完成，跳过 {skipped} 条无效记录；{issues.Count} 项读取提示。") + (issues.Count > 0 ? " " + issues[0].Message : string.Empty)
            : UiText.T("查询完成。");

    /// <summary>
    /// Whitespace-only text becomes null, so an empty search box sends no filter; other text is
    /// trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Does nothing when the field is already null and leaves it null afterwards, so each request
    /// can call it before creating a new source.
    /// </summary>
    private static void CancelAndDispose(ref CancellationTokenSource? cancellation)
    {
        cancellation?.Cancel();
        cancellation?.Dispose();
        cancellation = null;
    }

    /// <summary>
    /// Item of a filter combo box: the label to display and the value placed in the query.
    /// </summary>
    private sealed class FilterOption<T>(string label, T value)
    {
        public string Label { get; } = label;
        public T Value { get; } = value;
    }

    /// <summary>
    /// Row of the task file list: Label is the displayed text with the missing-file marker, Path is
    /// what gets opened.
    /// </summary>
    public sealed class TaskCenterFileItem(string label, string path)
    {
        public string Label { get; } = label;
        public string Path { get; } = path;
    }
}
