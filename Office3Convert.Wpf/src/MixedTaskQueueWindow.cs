/*
 * Lets the user build a queue of task groups from task files, trim it, export it as JSON lines and
 * run it as one batch. `_groups` holds the groups, and `Refresh` rebuilds the grid's `Rows` from
 * it, so row positions always match list positions. A run freezes each group together with the
 * password box contents, then hands the runs, a per-run executor factory, the preflight delegate
 * and UI callbacks to `DesktopMixedTaskQueue.RunAsync`. `_run` is non-null only during a run, and
 * while it is set a second run, removals and closing the window are all blocked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// A queue of independent task groups, each with its own operation and settings, run one after the
/// other by DesktopMixedTaskQueue. Groups come from task files; a task without its own output or
/// tools folder takes the main window's. Passwords stay in this window's memory only.
/// </summary>
public sealed class MixedTaskQueueWindow : Window
{
    /// <summary>
    /// Passed through to the queue runner unchanged; this window never calls it.
    /// </summary>
    private readonly Func<DesktopMixedTaskRun, CancellationToken, Task> _preflight;
    private readonly CancellationToken _token;
    /// <summary>
    /// Fallback folders that `Add` writes into groups which lack their own.
    /// </summary>
    private readonly string _output, _tools;
    /// <summary>
    /// The grid's `SelectedIndex` is used directly as an index into this list, which holds only
    /// because `Refresh` adds rows in list order.
    /// </summary>
    private readonly List<DesktopTaskImportGroup> _groups = new();
    /// <summary>
    /// Shared with the queue runner so the stop button can ask it to stop once the current group
    /// has finished.
    /// </summary>
    private readonly BatchRunControl _control = new();
    private CancellationTokenSource? _run;
    public ObservableCollection<GroupRow> Rows { get; } = new();
    public DataGrid Grid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 260 };
    public Button AddButton { get; } = new() { Content = UiText.T("添加任务文件…"), Margin = new Thickness(4) };
    public Button RemoveButton { get; } = new() { Content = UiText.T("移除所选组"), Margin = new Thickness(4) };
    public Button ExportButton { get; } = new() { Content = UiText.T("导出为任务文件…"), Margin = new Thickness(4) };
    public Button RunButton { get; } = new() { Content = UiText.T("依次执行"), Margin = new Thickness(4) };
    public Button StopButton { get; } = new() { Content = UiText.T("当前组完成后停止"), Margin = new Thickness(4), IsEnabled = false };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消"), Margin = new Thickness(4), IsEnabled = false };
    public PasswordBox InputPasswordBox { get; } = new() { Width = 140, Margin = new Thickness(4) };
    public PasswordBox OwnerPasswordBox { get; } = new() { Width = 140, Margin = new Thickness(4) };
    public PasswordBox UserPasswordBox { get; } = new() { Width = 140, Margin = new Thickness(4) };
    public TextBox LogText { get; } = new() { IsReadOnly = true, Height = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.Wrap };

    public MixedTaskQueueWindow(IReadOnlyList<DesktopTaskImportGroup> groups, Func<DesktopMixedTaskRun, CancellationToken, Task> preflight, CancellationToken token, string output, string tools)
    {
        _preflight = preflight; _token = token; _output = output; _tools = tools;
        Title = UiText.T("混合任务队列"); Width = 1000; Height = 680; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.T("每组按自己的操作和参数独立执行，全部组先核验后才开始；输出不得覆盖任何组的原始输入。密码只保存在本窗口内存中。"), TextWrapping = TextWrapping.Wrap });
        Grid.ItemsSource = Rows; root.Children.Add(Grid);
        var passwords = new WrapPanel();
        foreach (var (label, box) in new[] { (UiText.T("源文件密码"), InputPasswordBox), (UiText.T("PDF权限密码"), OwnerPasswordBox), (UiText.T("PDF打开密码"), UserPasswordBox) })
        { passwords.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }); passwords.Children.Add(box); }
        root.Children.Add(passwords);
        var buttons = new WrapPanel(); foreach (var button in new[] { AddButton, RemoveButton, ExportButton, RunButton, StopButton, CancelButton }) buttons.Children.Add(button); root.Children.Add(buttons);
        root.Children.Add(LogText);
        Content = root;
        // Initial groups go through `Add` so they get the same folder defaults as groups imported
        // later.
        foreach (var group in groups) Add(group);
        AddButton.Click += (_, _) => Guard(() =>
        {
            var dialog = new OpenFileDialog { Filter = UiText.T("任务文件|*.json;*.jsonl") };
            if (dialog.ShowDialog(this) != true) return;
            var preview = DesktopTaskImport.Read(dialog.FileName, _token, null, allowMixed: true);
            // A task file with no mixed groups gives a null `MixedGroups`; its single task and
            // items then become one group.
            foreach (var group in preview.MixedGroups ?? new[] { new DesktopTaskImportGroup(preview.Task, preview.Items) }) Add(group);
        });
        // Ignored when nothing is selected (index -1) or while a run is active.
        RemoveButton.Click += (_, _) => { var index = Grid.SelectedIndex; if (index >= 0 && _run is null) { _groups.RemoveAt(index); Refresh(); } };
        ExportButton.Click += (_, _) => Guard(() =>
        {
            var dialog = new SaveFileDialog { Filter = UiText.T("任务文件|*.jsonl"), FileName = "mixed-queue.jsonl" };
            if (dialog.ShowDialog(this) != true) return;
            // Passwords are never exported: the runs are frozen without them.
            var lines = _groups.SelectMany(group => DesktopMixedTaskRun.Freeze(group).ExportTasks()).Select(task => JsonSerializer.Serialize(task, DesktopTaskImport.JsonOptions));
            AtomicFile.WriteAllText(dialog.FileName, string.Join(Environment.NewLine, lines) + Environment.NewLine);
            Log(UiText.T("已导出：") + dialog.FileName);
        });
        RunButton.Click += async (_, _) => await RunAsync();
        StopButton.Click += (_, _) => { _control.RequestStopAfterCurrent(); StopButton.IsEnabled = false; };
        CancelButton.Click += (_, _) => _run?.Cancel();
        // Closing during a run is refused and the run is cancelled instead, so the user has to
        // close again once it ends.
        Closing += (_, e) => { if (_run is not null) { e.Cancel = true; _run.Cancel(); } };
        Closed += (_, _) => { InputPasswordBox.Clear(); OwnerPasswordBox.Clear(); UserPasswordBox.Clear(); };
    }

    /// <summary>A task without its own output or tools folder takes the main window's.</summary>
    private void Add(DesktopTaskImportGroup group)
    {
        // Round-trips the task through a JSON node so fields can be set by their serialized names;
        // the keys below must match the names `JsonOptions` produces, or the override is lost on
        // deserialization.
        var node = JsonSerializer.SerializeToNode(group.Task, DesktopTaskImport.JsonOptions)!.AsObject();
        // A task with a blank output folder takes the main window's folder. A task with its own
        // folder keeps it, and a blank `_output` leaves the task blank.
        if (string.IsNullOrWhiteSpace(group.Task.OutputDirectory) && !string.IsNullOrWhiteSpace(_output)) node["outputDirectory"] = _output;
        if (string.IsNullOrWhiteSpace(group.Task.ToolsDirectory) && !string.IsNullOrWhiteSpace(_tools)) node["toolsDirectory"] = _tools;
        // `with` builds a new group record around the rewritten task, leaving the imported `group`
        // as it was.
        _groups.Add(group with { Task = node.Deserialize<ConversionTaskSpec>(DesktopTaskImport.JsonOptions)! });
        Refresh();
    }

    private void Refresh()
    {
        // Every row's status goes back to waiting, so adding or removing a group clears the
        // statuses from the last run.
        Rows.Clear();
        for (var index = 0; index < _groups.Count; index++)
            Rows.Add(new GroupRow(index + 1, _groups[index].Task.Operation, _groups[index].Items.Count, _groups[index].Task.OutputDirectory) { Status = UiText.T("等待") });
    }

    /// <summary>
    /// Keeps dialog, import and export errors from escaping the click handlers by writing them to
    /// the log.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception exception) { Log(exception.Message); }
    }

    private void Log(string line) { LogText.AppendText(line + Environment.NewLine); LogText.ScrollToEnd(); }

    /// <summary>
    /// An empty box gives null, so no password is passed at all.
    /// </summary>
    private static string? Secret(PasswordBox box) => box.Password.Length == 0 ? null : box.Password;

    private async Task RunAsync()
    {
        // A second click while running, or a click on an empty queue, does nothing.
        if (_run is not null || _groups.Count == 0) return;
        // Linked, so either the owner's token or the cancel button stops the run.
        _run = CancellationTokenSource.CreateLinkedTokenSource(_token);
        RunButton.IsEnabled = AddButton.IsEnabled = RemoveButton.IsEnabled = ExportButton.IsEnabled = false; StopButton.IsEnabled = CancelButton.IsEnabled = true;
        try
        {
            // Passwords are read once here, so editing the boxes mid-run has no effect. `ToArray`
            // freezes every group before anything runs, so a freeze error reaches the catch below.
            var runs = _groups.Select(group => DesktopMixedTaskRun.Freeze(group, Secret(InputPasswordBox), Secret(OwnerPasswordBox), Secret(UserPasswordBox))).ToArray();
            // Created on the UI thread, so each progress report posts `Log` back to that thread.
            var progress = new Progress<string>(Log);
            var results = await DesktopMixedTaskQueue.RunAsync(runs,
                run => run.UseWorker
                    ? new ConversionExecutor((request, itemProgress, token) => new LegacyBridgeClient().ConvertAsync(request, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")), itemProgress, token))
                    : new ConversionExecutor((request, itemProgress, token) => new ConversionEngine().ConvertAsync(request, itemProgress, token)),
                _preflight,
                status: (sequence, status) => Dispatcher.Invoke(() => { Rows[sequence - 1].Status = status; Grid.Items.Refresh(); }),
                completed: result => Dispatcher.Invoke(() => Log(UiText.F($"第{result.Sequence}组：{result.Batch.Status}"))),
                progress: progress, control: _control, cancellationToken: _run.Token);
            Log(UiText.F($"已执行{results.Count}/{runs.Length}组。"));
        }
        catch (OperationCanceledException) { Log(UiText.T("已取消；已完成的组保留报告。")); }
        catch (Exception exception) { Log(exception.Message); }
        finally
        {
            // Clearing `_run` re-allows running, removing groups and closing the window, whether
            // the run ended by success, error or cancellation.
            _run.Dispose(); _run = null;
            RunButton.IsEnabled = AddButton.IsEnabled = RemoveButton.IsEnabled = ExportButton.IsEnabled = true; StopButton.IsEnabled = CancelButton.IsEnabled = false;
        }
    }

    /// <summary>One group of the queue as shown in the grid.</summary>
    public sealed record GroupRow(int Sequence, string Operation, int Files, string? OutputDirectory)
    {
        /// <summary>
        /// Mutable so the status callback can update a row in place; the record raises no change
        /// notifications, which is why that callback also calls `Grid.Items.Refresh()`.
        /// </summary>
        public string Status { get; set; } = "";
    }
}
