/*
 * Builds a WPF window that edits and runs a DesktopScheduler. The form turns a saved task file
 * into a disabled schedule entry, and the buttons enable, disable or reload entries. A one-second
 * DispatcherTimer calls PulseAsync, which hands the scheduler the injected acquire and execute
 * delegates. The scheduler persists records through a save callback bound to the schedules path,
 * and its notices are buffered and shown in the status box. Only one pulse runs at a time, and
 * closing stops everything while holding the close back until the running pulse finishes.
 */
using Office3Convert.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Office3Convert.Wpf;

public sealed class DesktopScheduleWindow : Window
{
    private readonly string _storePath;
    /// <summary>
    /// Passed unchanged to Scheduler.PumpAsync on each pulse; the window itself never calls it.
    /// </summary>
    private readonly Func<IDisposable> _acquire;
    private readonly Func<DesktopTaskImportPreview, CancellationToken, Task<IReadOnlyList<string>>> _execute;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// One token source for the whole window lifetime: Stop cancels it and Closed disposes it, so
    /// pulses cannot resume after a stop.
    /// </summary>
    private readonly CancellationTokenSource _stop;
    /// <summary>
    /// Capped at 2000 entries by the Notice handler, which drops the oldest entry first.
    /// </summary>
    private readonly List<DesktopScheduleNotice> _notices;
    /// <summary>
    /// Set when Closing was cancelled because a pulse was still running; PulseCoreAsync's finally
    /// block then re-issues Close.
    /// </summary>
    private bool _closePending;
    /// <summary>
    /// Set only by Stop and never cleared, so after a stop PulseAsync starts no new pulse.
    /// </summary>
    private bool _stopping;
    /// <summary>
    /// Set when the constructor's initial Reload throws. It blocks AddFromForm until a later Reload
    /// succeeds, so adding through the scheduler's save callback cannot replace a store that could
    /// not be read.
    /// </summary>
    private bool _configurationProtected;
    public DesktopScheduler Scheduler { get; }
    public DataGrid Grid { get; }
    public TextBox TaskFileText { get; }
    public TextBox NameText { get; }
    public TextBox DueText { get; }
    public TextBox GraceText { get; }
    public ComboBox FrequencyCombo { get; }
    public TextBox TimeZoneText { get; }
    public ComboBox MissedPolicyCombo { get; }
    public TextBox StatusText { get; }
    public IReadOnlyList<DesktopScheduleNotice> Notices => _notices;
    /// <summary>
    /// The latest pulse task; used both to allow only one pulse at a time and to defer closing.
    /// </summary>
    public Task? PulseTask { get; private set; }
    public DesktopScheduleWindow(Func<IDisposable> acquire, Func<DesktopTaskImportPreview, CancellationToken, Task<IReadOnlyList<string>>> execute)
    {
        Grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, Height = 180 };
        TaskFileText = new TextBox();
        NameText = new TextBox { Text = UiText.T("PDF或图片任务") };
        // Defaults to five minutes from now, in the same exact "yyyy-MM-dd HH:mm:ss zzz" format
        // that AddFromForm parses back, with the offset written like +08:00.
        DueText = new TextBox { Text = DateTimeOffset.Now.AddMinutes(5).ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) };
        // Parsed with int.Parse in AddFromForm; this window does not check the range given in its
        // label.
        GraceText = new TextBox { Text = "300" };
        // AddFromForm maps the index this way: 0 gives no recurrence (one-off), 1 gives "Daily"
        // and 2 gives "Weekly".
        FrequencyCombo = new ComboBox
        {
            ItemsSource = new[] { UiText.T("一次"), UiText.T("每日"), UiText.T("每周（首次执行的星期）") },
            SelectedIndex = 0
        };
        TimeZoneText = new TextBox { Text = TimeZoneInfo.Local.Id };
        // Index 0 maps to "Skip" and 1 to "RunOnce"; the value is read only when FrequencyCombo is
        // not at index 0.
        MissedPolicyCombo = new ComboBox
        {
            ItemsSource = new[] { UiText.T("超过宽限跳过"), UiText.T("错过只补一次，再跳到未来") },
            SelectedIndex = 0
        };
        StatusText = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _stop = new CancellationTokenSource();
        _notices = new List<DesktopScheduleNotice>();
        // A window built in code has no name scope of its own, and Add's RegisterName call needs
        // one.
        _acquire = acquire; _execute = execute; NameScope.SetNameScope(this, new NameScope());
        _storePath = Office3ConvertPaths.SchedulesPath;
        Scheduler = new DesktopScheduler(records => DesktopScheduler.Save(_storePath, records));
        Title = UiText.T("桌面定时批处理（执行收费）"); Width = 900; Height = 790; WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowUsability.Attach(this);
        StackPanel panel = new() { Margin = new Thickness(14) };
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        panel.Children.Add(new TextBlock
        {
            Text = UiText.T("一次/每日/每周计划，仅在已登录桌面及本窗口保持打开时运行，载入后全部停用。周期按首次执行时刻在指定时区的钟点重复；夏令时不存在的钟点跳过，重复钟点只执行一次。错过可跳过或只补一次，失败后停用。关闭窗口停止计划；Office COM和密码任务不接受。"),
            TextWrapping = TextWrapping.Wrap
        });
        foreach ((string label, TextBox input) in new[] { (UiText.T("名称"), NameText), (UiText.T("已保存任务JSON/JSONL"), TaskFileText), (UiText.T("执行时间（含时区）"), DueText), (UiText.T("错过宽限秒数（0～3600）"), GraceText) })
        {
            panel.Children.Add(new TextBlock { Text = label });
            panel.Children.Add(input);
        }
        panel.Children.Add(new TextBlock { Text = UiText.T("周期") });
        panel.Children.Add(FrequencyCombo);
        panel.Children.Add(new TextBlock { Text = UiText.T("周期时区ID（例如China Standard Time；首次时刻的钟点将换算到此时区）") });
        panel.Children.Add(TimeZoneText);
        panel.Children.Add(new TextBlock { Text = UiText.T("周期错过策略") });
        panel.Children.Add(MissedPolicyCombo);
        // The dialog only fills in the path; the file is read and validated later by Prepare in
        // AddFromForm.
        Add(panel, "ScheduleBrowseButton", UiText.T("选择任务文件"), () =>
        {
            using var dialog = new WinForms.OpenFileDialog
            {
                Filter = UiText.T("任务JSON|*.json;*.jsonl"),
                CheckFileExists = true
            };
            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                TaskFileText.Text = dialog.FileName;
            }
        });
        Add(panel, "ScheduleAddButton", UiText.T("预览任务并添加停用计划"), AddFromForm);
        // Binding paths are built with nameof. For one-off entries Recurrence is null, so the
        // nested Frequency path shows an empty cell.
        foreach ((string title, string path) in new[] { (UiText.T("名称"), nameof(DesktopScheduleEntry.Definition) + ".Name"), (UiText.T("下次执行"), nameof(DesktopScheduleEntry.NextDueAt)), (UiText.T("周期"), nameof(DesktopScheduleEntry.Definition) + "." + nameof(DesktopScheduleDefinition.Recurrence) + "." + nameof(DesktopScheduleRecurrence.Frequency)), (UiText.T("已启用"), nameof(DesktopScheduleEntry.Enabled)), (UiText.T("状态"), nameof(DesktopScheduleEntry.Status)), (UiText.T("最近发生时刻"), nameof(DesktopScheduleEntry.LastOccurrence)), (UiText.T("已消耗时间"), nameof(DesktopScheduleEntry.ConsumedAt)) })
        {
            Grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(path) });
        }
        panel.Children.Add(Grid);
        var actions = new WrapPanel();
        panel.Children.Add(actions);
        // Selected throws when no row is chosen; Add's click wrapper shows that message in
        // StatusText.
        Add(actions, "ScheduleEnableButton", UiText.T("明确启用所选计划（收费）"), () => { var entry = Selected(); Scheduler.Enable(entry.Definition.Id); Refresh(entry.Definition.Id); StatusText.Text = UiText.T("已明确启用；到点执行，主队列忙时等待。"); });
        Add(actions, "ScheduleDisableButton", UiText.T("停用所选计划"), () => { var entry = Selected(); Scheduler.Disable(entry.Definition.Id); Refresh(entry.Definition.Id); StatusText.Text = UiText.T("计划已停用；若正在转换，已请求取消。"); });
        Add(actions, "ScheduleReloadButton", UiText.T("重新载入（全部停用）"), Reload);
        panel.Children.Add(StatusText);
        // Each notice replaces the status text with its status, reason and report lines, then
        // refreshes the grid while keeping the notified entry selected.
        Scheduler.Notice += notice =>
        {
            _notices.Add(notice);
            if (_notices.Count > 2000)
            {
                _notices.RemoveAt(0);
            }
            StatusText.Text = UiText.F($"计划结果：{notice.Status}\n{notice.Reason}\n") + string.Join("\n", notice.Reports);
            Refresh(notice.Id);
        };
        // Ticks that arrive while a pulse is running get the existing PulseTask back from
        // PulseAsync, so slow runs never overlap.
        _timer.Tick += async (_, _) => await PulseAsync(DateTimeOffset.Now);
        try { Reload(); }
        catch (Exception) { _configurationProtected = true; StatusText.Text = UiText.T("计划配置无法读取；未启用任何计划，原配置受保护，修复配置后再载入。"); }
        // The timer starts only after the window has loaded, so no pulse fires during
        // construction.
        Loaded += (_, _) => _timer.Start();
        // Stop runs first so no new pulse can begin. If one is still running, the close is
        // cancelled and retried from PulseCoreAsync.
        Closing += (_, args) => { Stop(); if (PulseTask is { IsCompleted: false }) { args.Cancel = true; _closePending = true; } };
        Closed += (_, _) => _stop.Dispose();
    }
    private DesktopScheduleEntry Selected() => Grid.SelectedItem as DesktopScheduleEntry ?? throw new ArgumentException(UiText.T("请先选择计划。"));
    /// <summary>
    /// Steps run in order: the protected check, then the full path, then Prepare, then parsing. A
    /// parse failure in the due time or grace (FormatException) reaches Add's wrapper, which
    /// overwrites the preview status with the error message.
    /// </summary>
    private void AddFromForm()
    {
        if (_configurationProtected)
            throw new InvalidOperationException(UiText.T("现有计划配置无效或版本不支持，不能覆盖；请先修复并重新载入。"));
        string path = Path.GetFullPath(TaskFileText.Text.Trim());
        ScheduledTaskPreparation prepared = DesktopScheduler.Prepare(path);
        StatusText.Text = UiText.F($"操作：{prepared.Preview.Task.Operation}；输入{prepared.Preview.Items.Count}项；输出：{prepared.Preview.Task.OutputDirectory}。已添加为停用，需另行启用。");
        // Example: FrequencyCombo at 2 and MissedPolicyCombo at 1 give Recurrence("Weekly", the
        // trimmed time zone text, "RunOnce"); FrequencyCombo at 0 passes null and the other two
        // inputs are ignored.
        var definition = new DesktopScheduleDefinition(Guid.NewGuid().ToString("N"), NameText.Text.Trim(), path, DateTimeOffset.ParseExact(DueText.Text.Trim(), "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture), int.Parse(GraceText.Text, CultureInfo.InvariantCulture), FrequencyCombo.SelectedIndex == 0 ? null : new DesktopScheduleRecurrence(FrequencyCombo.SelectedIndex == 1 ? "Daily" : "Weekly", TimeZoneText.Text.Trim(), MissedPolicyCombo.SelectedIndex == 0 ? "Skip" : "RunOnce"));
        DesktopScheduleEntry entry = Scheduler.Add(definition);
        Refresh(entry.Definition.Id);
    }
    /// <summary>
    /// Refused while the scheduler is running. A missing store file loads as an empty list, and the
    /// protected flag clears only after Load returns without throwing.
    /// </summary>
    private void Reload()
    {
        if (Scheduler.IsRunning)
            throw new InvalidOperationException(UiText.T("执行期间不能重新载入。"));
        Scheduler.Load(File.Exists(_storePath) ? DesktopScheduler.Read(_storePath) : Array.Empty<DesktopScheduleSaved>());
        _configurationProtected = false;
        Refresh();
        StatusText.Text = UiText.T("配置已载入，所有计划停用；不会自动运行。");
    }
    /// <summary>
    /// The order matters: the flag blocks new pulses, the timer stops its ticks, every entry is
    /// disabled, and then the cancel signals any running pulse.
    /// </summary>
    public void Stop()
    {
        _stopping = true;
        _timer.Stop();
        Scheduler.DisableAll();
        _stop.Cancel();
    }
    /// <summary>
    /// Returns the running task instead of starting a second one. After Stop it returns the last
    /// task, or a completed task if no pulse ever ran.
    /// </summary>
    public Task PulseAsync(DateTimeOffset now)
    {
        if (_stopping || PulseTask is { IsCompleted: false })
            return PulseTask ?? Task.CompletedTask;
        return PulseTask = PulseCoreAsync(now);
    }
    private async Task PulseCoreAsync(DateTimeOffset now)
    {
        // The scheduler's first callback argument is dropped; only the preview and token reach
        // _execute.
        try { await Scheduler.PumpAsync(now, _acquire, (_, preview, token) => _execute(preview, token), _stop.Token); }
        catch (Exception)
        {
            // Any failure from pumping or saving disables every entry rather than leaving some
            // enabled in an unknown state.
            Scheduler.DisableAll();
            StatusText.Text = UiText.T("计划状态保存或执行失败，已停用全部计划；原记录保留。");
        }
        finally
        {
            Refresh();
            if (_closePending)
                Dispatcher.BeginInvoke(new Action(Close));
        }
    }
    /// <summary>
    /// Keeps the row selected by Id, defaulting to the current selection. Clearing ItemsSource
    /// first forces the grid to rebuild even when Entries returns the same collection instance.
    /// </summary>
    private void Refresh(string? id = null)
    {
        id ??= (Grid.SelectedItem as DesktopScheduleEntry)?.Definition.Id;
        Grid.ItemsSource = null;
        Grid.ItemsSource = Scheduler.Entries;
        Grid.SelectedItem = Scheduler.Entries.FirstOrDefault(entry => entry.Definition.Id == id);
    }
    /// <summary>
    /// Registers the button under its name and routes any exception from the action into
    /// StatusText, so a failed action never escapes the click handler.
    /// </summary>
    private void Add(Panel panel, string name, string label, Action action)
    {
        var button = new Button { Name = name, Content = label, Margin = new Thickness(4) };
        RegisterName(name, button);
        button.Click += (_, _) => { try { action(); } catch (Exception error) { StatusText.Text = error.Message; } };
        panel.Children.Add(button);
    }
}
