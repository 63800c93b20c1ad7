/*
 * A WPF window that manages a group of watched-folder profiles. While nothing runs, it lets the
 * user add, edit, reorder, load and save profiles; it then starts, pauses, resumes, retries and
 * stops them one at a time through a WatchedFolderGroupRunner that is built on first start. Every
 * edit first runs WatchedFolderGroupStore.Validate on the prospective group, and the edits that
 * change the group call ResetRunner, so the next start builds a fresh runner from the current
 * spec. A 200 ms timer copies runner states into the grid rows and locks the editing panel while
 * work, closing or a routing preview is active. Closing waits until running profiles are stopped
 * or a preview is canceled, and cancelling the parent token closes the window.
 */
#pragma warning disable CA1031
using Office3Convert.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace Office3Convert.Wpf;

public sealed class WatchedFolderGroupWindow : Window
{
    private ConversionRequest _request;
    /// <summary>
    /// The timer only drives Refresh. Profiles is the grid's ItemsSource. _name supplies the name
    /// for a profile being added or edited, and it follows the grid selection.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) }; private readonly StackPanel _editing = new(); private readonly TextBox _name = new() { Text = UiText.T("监视配置"), MaxLength = 80, MinWidth = 180 }; public CheckBox OrderedRoutingCheck { get; } = new() { Content = UiText.T("同一输入目录按列表顺序分流（第一条匹配生效）") }; public ObservableCollection<WatchedFolderProfileRow> Profiles { get; } = []; public DataGrid Grid { get; } = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly TextBox _status = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; private readonly bool _worker;
    /// <summary>
    /// _notices keeps the runner's progress notices, capped at 2000 in Start, and the status box
    /// shows its tail.
    /// </summary>
    private readonly CancellationToken _parentToken; private readonly CancellationTokenRegistration _parentRegistration; private readonly List<WatchedFolderGroupNotice> _notices = new();
    private WatchedFolderGroupRunner? _runner;
    /// <summary>
    /// _closing is set once a close begins and is never cleared. _allowClose lets the deferred
    /// second Close pass straight through. _previewing blocks edits and starts. _loadingRouting
    /// stops ChangeRouting from reacting when code itself sets the checkbox.
    /// </summary>
    private bool _closing; private bool _allowClose; private bool _previewing; private bool _loadingRouting; private CancellationTokenSource? _routingPreviewStop; public WatchedFolderRoutingPreview? LastRoutingPreview { get; private set; }
    public bool IsWorking => _runner?.IsRunning == true;
    public IReadOnlyList<WatchedFolderGroupNotice> Notices => _notices;
    /// <summary>
    /// Before any runner exists, every row reports "Idle", so StartAll treats every profile as
    /// startable.
    /// </summary>
    public IReadOnlyList<WatchedFolderProfileState> States => _runner?.States ?? Profiles.Select(row => new WatchedFolderProfileState(row.Profile.Id, "Idle")).ToArray();

    public WatchedFolderGroupWindow(ConversionRequest request, bool useWorker, CancellationToken parentToken)
    {
        _request = request; _worker = useWorker; _parentToken = parentToken; Title = UiText.T("多个监视目录（执行收费）"); Width = 1050; Height = 680; WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowUsability.Attach(this);
        var root = new DockPanel { Margin = new Thickness(14) }; Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = UiText.T("最多16个独立配置；各自操作、输出和去重记录。载入后须明确启动，转换依次执行；暂停或停止只影响所选配置。关闭窗口停止全部监视。"), TextWrapping = TextWrapping.Wrap }); header.Children.Add(_editing);
        // The routing checkbox is inserted at index 0, so it appears above the name box even
        // though it is added later.
        _editing.Children.Add(_name); var actions = new WrapPanel(); _editing.Children.Add(actions); _editing.Children.Insert(0, OrderedRoutingCheck);
        // Both toggle directions go through ChangeRouting, which may flip the checkbox back if the
        // new mode fails validation.
        OrderedRoutingCheck.Checked += (_, _) => ChangeRouting(); OrderedRoutingCheck.Unchecked += (_, _) => ChangeRouting();
        Add(actions, "GroupAddButton", UiText.T("添加并设置"), () => Edit(null));
        Add(actions, "GroupEditButton", UiText.T("编辑所选"), () => Edit(Selected()));
        Add(actions, "GroupRemoveButton", UiText.T("移除所选"), Remove);
        Add(actions, "GroupSaveButton", UiText.T("保存监视组"), PickSave);
        Add(actions, "GroupLoadButton", UiText.T("载入监视组"), PickLoad);
        Add(actions, "GroupLoadSingleButton", UiText.T("添加单目录配置"), PickSingle);
        // The single-folder window is opened modally and its result is not read back into the
        // group. It is only reachable while the group is editable.
        Add(actions, "GroupLegacyWatchButton", UiText.T("单目录模式"), () => { DemandEditable(); new WatchedFolderWindow(_request, _worker, _parentToken, false) { Owner = this }.ShowDialog(); }); Add(actions, "GroupRouteUpButton", UiText.T("规则上移"), () => MoveSelected(-1)); Add(actions, "GroupRouteDownButton", UiText.T("规则下移"), () => MoveSelected(1)); Add(actions, "GroupRoutePreviewButton", UiText.T("预览规则命中"), async () => await PreviewRoutesAsync(true));
        _editing.Children.Add(new TextBlock { Text = UiText.T("分流模式须使用同一输入目录及目录外的独立输出；文件名/大小/时间筛选在各规则设置中编辑，类型由操作决定。所有已配置规则参与顺序匹配，命中未启动规则的文件不会转交后续规则。"), TextWrapping = TextWrapping.Wrap });
        var monitor = new WrapPanel(); header.Children.Add(monitor);
        Add(monitor, "GroupStatisticsButton", UiText.T("所选统计（只读）"), () => new WatchedFolderStatisticsWindow(Selected().Profile, true) { Owner = this }.ShowDialog());
        // The id is captured when the button is clicked, but _runner is read each time the backlog
        // window calls the delegate. After a ResetRunner the delegate therefore yields null.
        Add(monitor, "GroupBacklogButton", UiText.T("所选积压（只读）"), () => { var id = Selected().Profile.Id; new WatchedFolderBacklogWindow(() => _runner?.CaptureBacklog(id, 500)) { Owner = this }.Show(); });
        Add(monitor, "GroupStartButton", UiText.T("启动所选（收费）"), StartSelected);
        Add(monitor, "GroupStartAllButton", UiText.T("明确启动全部（收费）"), StartAll);
        // These four buttons do nothing when no runner exists yet. Selected() throws when no row
        // is chosen, and Add's handler shows that message in the status box.
        Add(monitor, "GroupPauseButton", UiText.T("暂停所选"), () => _runner?.Pause(Selected().Profile.Id));
        Add(monitor, "GroupResumeButton", UiText.T("恢复所选（收费）"), () => _runner?.Resume(Selected().Profile.Id));
        Add(monitor, "GroupRetryButton", UiText.T("重试所选失败（收费）"), () => _runner?.RetryFailed(Selected().Profile.Id));
        Add(monitor, "GroupStopButton", UiText.T("停止所选"), () => _runner?.Stop(Selected().Profile.Id));
        var footer = new StackPanel { }; DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer); footer.Children.Add(_status);
        // The stop task is discarded, so the click returns at once while the profiles stop in the
        // background.
        Add(footer, "GroupStopAllButton", UiText.T("停止全部"), () => _ = StopAllAsync());
        // Each column binds by property name to WatchedFolderProfileRow and shares the width
        // equally.
        foreach (var (title, binding) in new (string, string)[] { (UiText.T("名称"), "Name"), (UiText.T("操作"), "Operation"), (UiText.T("输入目录"), "Input"), (UiText.T("输出目录"), "Output"), (UiText.T("状态"), "State") })
            Grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(binding), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        Grid.ItemsSource = Profiles; root.Children.Add(Grid);
        // Copying the row's name into _name means that editing a profile keeps its name unless the
        // user types a new one.
        Grid.SelectionChanged += (_, _) => { if (Grid.SelectedItem is WatchedFolderProfileRow row) _name.Text = row.Name; };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // The cancellation callback can run on another thread, so Close is posted to the
        // dispatcher.
        _parentRegistration = parentToken.Register(() => Dispatcher.BeginInvoke(Close)); Closing += async (_, args) =>
                                                                                                    {
                                                                                                        // The second pass, triggered by the deferred Close
                                                                                                        // below, must not be cancelled again.
                                                                                                        if (_allowClose)
                                                                                                            return;
                                                                                                        _closing = true;
                                                                                                        Refresh();
                                                                                                        // A running preview is cancelled and the close is
                                                                                                        // refused for now. PreviewRoutesAsync's finally
                                                                                                        // block sees _closing and closes the window itself.
                                                                                                        if (_previewing)
                                                                                                        {
                                                                                                            args.Cancel = true;
                                                                                                            _routingPreviewStop?.Cancel();
                                                                                                            return;
                                                                                                        }
                                                                                                        if (!IsWorking)
                                                                                                            return;
                                                                                                        // Cancel must be set before the await, because the
                                                                                                        // Closing event has finished with its args once the
                                                                                                        // handler yields.
                                                                                                        args.Cancel = true;
                                                                                                        await StopAllAsync();
                                                                                                        _allowClose = true;
                                                                                                        Close();
                                                                                                    };
        // This releases the timer, the parent-token registration and the runner, then replaces
        // _request with BridgeJson.ApplySecrets applied to an empty JSON object.
        Closed += (_, _) =>
                {
                    _timer.Stop();
                    _parentRegistration.Dispose();
                    _runner?.Dispose();
                    _request = BridgeJson.ApplySecrets(_request, "{}");
                };
    }

    public void AddProfile(WatchedFolderProfile profile)
    {
        DemandEditable();
        // The whole prospective group, including the new profile, is validated first. If Validate
        // throws, nothing changes and the runner is kept.
        WatchedFolderGroupStore.Validate(WithProfiles(Profiles.Select(row => row.Profile).Append(profile).ToArray()));
        ResetRunner();
        var row = new WatchedFolderProfileRow(profile);
        Profiles.Add(row);
        Grid.SelectedItem = row;
    }
    /// <summary>
    /// The checkbox picks both the ordered-routing flag and the schema version written with it.
    /// </summary>
    private WatchedFolderGroupSpec WithProfiles(IReadOnlyList<WatchedFolderProfile> profiles) => new() { SchemaVersion = OrderedRoutingCheck.IsChecked == true ? WatchedFolderGroupStore.OrderedSchemaVersion : WatchedFolderGroupStore.SchemaVersion, OrderedRouting = OrderedRoutingCheck.IsChecked == true, Profiles = profiles };
    public WatchedFolderGroupSpec BuildSpec() => WithProfiles([.. Profiles.Select(row => row.Profile)]);
    /// <summary>
    /// Only the profile specs and the routing flag are saved. Runtime states stay with the runner.
    /// </summary>
    public void SaveTo(string path) { DemandEditable(); WatchedFolderGroupStore.Save(path, BuildSpec()); _status.Text = UiText.T("监视组已保存，启动状态不写入配置。"); }
    public void LoadFrom(string path)
    {
        // Load runs before ResetRunner, so a file that fails to load leaves the current group and
        // runner untouched.
        DemandEditable(); var spec = WatchedFolderGroupStore.Load(path); ResetRunner();
        // The guard keeps ChangeRouting from validating the new flag against the old profiles and
        // possibly reverting it.
        _loadingRouting = true;
        try { OrderedRoutingCheck.IsChecked = spec.OrderedRouting; }
        finally { _loadingRouting = false; }
        Profiles.Clear();
        foreach (var profile in spec.Profiles)
            Profiles.Add(new(profile));
        // After a load the first profile is selected, or nothing when the group is empty.
        Grid.SelectedIndex = Profiles.Count > 0 ? 0 : -1; _status.Text = UiText.T("监视组已载入，所有配置尚未启动。");
    }
    public void StartSelected() => Start(Selected().Profile.Id);
    /// <summary>
    /// States are matched by raw state name, so profiles that are Paused, Monitoring or converting
    /// are skipped. ToDictionary throws if two profiles share an id.
    /// </summary>
    private void StartAll()
    {
        var states = States.ToDictionary(state => state.Id);
        foreach (var row in Profiles)
            if (states[row.Profile.Id].State is "Idle" or "Stopped" or "Failed")
                Start(row.Profile.Id);
    }
    /// <summary>
    /// The first start freezes the spec into the runner. Later edits must call ResetRunner, which
    /// is also why DemandEditable refuses edits while anything runs.
    /// </summary>
    private void Start(Guid id)
    {
        if (_closing)
            throw new InvalidOperationException(UiText.T("窗口正在关闭。"));
        if (_previewing)
            throw new InvalidOperationException(UiText.T("请先结束规则预览。"));
        // The Progress instance is created on the UI thread, so its callback runs there and can
        // touch _notices and _status directly.
        _runner ??= new(BuildSpec(), new Progress<WatchedFolderGroupNotice>(notice =>
        {
            _notices.Add(notice);
            // Once the list passes 2000 entries, the oldest notice is dropped.
            if (_notices.Count > 2000)
                _notices.RemoveAt(0);
            // The status box shows the last 12 notices. With 30 notices, 18 are skipped and
            // notices 19 to 30 are joined, each optionally followed by its report path.
            _status.Text = string.Join("\n", _notices.Skip(Math.Max(0, _notices.Count - 12)).Select(value => value.Name + " · " + Path.GetFileName(value.Notice.InputFile) + "：" + Label(value.Notice.Status) + (value.Notice.ReportPath == null ? "" : UiText.T("\n报告：") + value.Notice.ReportPath)));
        }));
        _runner.Start(id, _parentToken); Refresh();
    }
    public async Task StopAllAsync() { if (_runner is not null) await _runner.StopAllAsync(); Refresh(); }
    /// <summary>
    /// A null row means a new profile with a fresh Guid. An existing row keeps its Id, so the
    /// runner's state lookup still matches it.
    /// </summary>
    private void Edit(WatchedFolderProfileRow? row)
    {
        DemandEditable();
        var window = new WatchedFolderWindow(_request, _worker, _parentToken, true) { Owner = this };
        if (row != null)
        {
            window.LoadSpec(row.Profile.Spec);
        }
        if (window.ShowDialog() != true || window.SelectedSpec is not { } spec)
        {
            return;
        }
        var profile = new WatchedFolderProfile(row?.Profile.Id ?? Guid.NewGuid(), _name.Text.Trim(), spec);
        // The row being edited is excluded by reference, so its old profile is not validated
        // alongside its replacement.
        WatchedFolderGroupStore.Validate(WithProfiles([.. Profiles.Where(value => !ReferenceEquals(value, row)).Select(value => value.Profile), profile]));
        ResetRunner();
        if (row is null)
        {
            // AddProfile repeats the editability check, the validation and ResetRunner before
            // appending, and it selects the new row.
            AddProfile(profile);
        }
        else
        {
            // The row is replaced by a new object at the same index, and the selection is restored
            // to it.
            var index = Profiles.IndexOf(row); Profiles[index] = new(profile); Grid.SelectedIndex = index;
        }
    }
    private void Remove()
    {
        DemandEditable(); var row = Selected(); ResetRunner(); Profiles.Remove(row);
    }
    /// <summary>
    /// Disposing the runner discards every profile's run state and the last routing preview. All
    /// rows then show the not-started label until a new start.
    /// </summary>
    private void ResetRunner()
    {
        _runner?.Dispose();
        _runner = null;
        LastRoutingPreview = null;
        foreach (var row in Profiles)
        {
            row.State = UiText.T("未启动");
        }
    }
    /// <summary>
    /// This throws when no profile row is selected. Button handlers turn that into a status
    /// message.
    /// </summary>
    private WatchedFolderProfileRow Selected() => Grid.SelectedItem as WatchedFolderProfileRow ?? throw new InvalidOperationException(UiText.T("请选择一个监视配置。"));
    private void DemandEditable()
    {
        if (IsWorking || _closing || _previewing)
            throw new InvalidOperationException(UiText.T("请先停止所有配置或结束预览，再编辑或载入监视组。"));
    }
    /// <summary>
    /// The editing panel is locked whenever work, closing or a preview is in progress. Rows that
    /// the runner does not report keep their previous text.
    /// </summary>
    private void Refresh()
    {
        _editing.IsEnabled = !IsWorking && !_closing && !_previewing;
        if (_runner is null)
            return;
        var states = _runner.States.ToDictionary(value => value.Id);
        foreach (var row in Profiles)
            if (states.TryGetValue(row.Profile.Id, out var state))
                row.State = Label(state.State) + (state.Error == null ? "" : "：" + state.Error);
    }
    /// <summary>
    /// Runner state names are mapped to display text. "Converting" and "Running" share one label,
    /// and an unknown name is shown as it is.
    /// </summary>
    private static string Label(string value) => value switch
    { "Idle" => UiText.T("未启动"), "Monitoring" => UiText.T("监视中"), "Waiting" => UiText.T("等待转换"), "Converting" or "Running" => UiText.T("转换中"), "Paused" => UiText.T("已暂停"), "Stopping" => UiText.T("停止中"), "Stopped" => UiText.T("已停止"), "Succeeded" => UiText.T("已完成"), "Failed" => UiText.T("已失败"), "Canceled" => UiText.T("已取消"), _ => value };
    /// <summary>
    /// When the new routing mode fails the editability check or validation, the checkbox is flipped
    /// back under the guard so this handler is not entered again, and the error is shown.
    /// </summary>
    private void ChangeRouting()
    {
        if (_loadingRouting) return;
        try
        {
            DemandEditable();
            WatchedFolderGroupStore.Validate(BuildSpec());
            ResetRunner();
        }
        catch (Exception ex)
        {
            _loadingRouting = true;
            try
            {
                OrderedRoutingCheck.IsChecked = OrderedRoutingCheck.IsChecked != true;
            }
            finally
            {
                _loadingRouting = false;
            }
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// A move past either end is a no-op that keeps the runner. For example, index 0 with offset -1
    /// gives target -1 and returns early.
    /// </summary>
    public void MoveSelected(int offset)
    {
        DemandEditable();
        var row = Selected();
        var index = Profiles.IndexOf(row);
        var target = index + offset;
        if (target < 0 || target >= Profiles.Count)
            return;
        ResetRunner();
        Profiles.Move(index, target);
        Grid.SelectedItem = row;
    }

    /// <summary>
    /// The spec is captured before the background work starts. The token source is linked to the
    /// parent token, so cancelling the parent or closing the window cancels the preview.
    /// </summary>
    public async Task PreviewRoutesAsync(bool show = false)
    {
        DemandEditable();
        var spec = BuildSpec();
        LastRoutingPreview = null;
        _previewing = true;
        _routingPreviewStop = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
        Refresh();
        try
        {
            var token = _routingPreviewStop.Token;
            var preview = await Task.Run(() => WatchedFolderRouting.Preview(spec, token), token);
            // A cancellation that arrives just as the preview finishes is still treated as
            // cancelled, so no stale result is stored or shown.
            token.ThrowIfCancellationRequested();
            LastRoutingPreview = preview;
            _status.Text = UiText.F($"候选{preview.CandidateCount}项，命中{preview.MatchedCount}项，显示{preview.Items.Count}项；尚未转换。多条匹配只执行第一条。");
            if (show)
            {
                // The snapshot grid reads from a copied array of anonymous rows, so it does not
                // change after it opens. Operation names are parsed case-insensitively into
                // ConversionOperation for their display labels.
                var grid = new DataGrid
                {
                    IsReadOnly = true,
                    AutoGenerateColumns = true,
                    CanUserAddRows = false,
                    ItemsSource = preview.Items.Select(item => new
                    {
                        item.InputFile,
                        item.MatchCount,
                        item.RuleNumber,
                        RuleName = item.RuleName ?? UiText.T("未命中"),
                        Operation = item.Operation is null ? "" : UiLabels.Operation((ConversionOperation)Enum.Parse(typeof(ConversionOperation), item.Operation, true)),
                        item.OutputDirectory
                    }).ToArray()
                };
                LocalizedLayout.TranslateApplicationHeaders(grid);
                new Window { Title = UiText.T("规则命中预览（只读快照）"), Width = 1000, Height = 550, Owner = this, Content = grid, WindowStartupLocation = WindowStartupLocation.CenterOwner }.Show();
            }
        }
        catch (OperationCanceledException)
        {
            _status.Text = UiText.T("规则预览已取消，未执行转换。");
        }
        catch (Exception ex)
        {
            _status.Text = UiText.T("规则预览失败：") + ex.Message;
        }
        finally
        {
            // The preview flags are cleared here on every outcome. If a close was deferred while
            // the preview ran, the close is completed now.
            _routingPreviewStop.Dispose(); _routingPreviewStop = null;
            _previewing = false;
            Refresh();
            if (_closing)
            {
                _allowClose = true; Close();
            }
        }
    }
    private void PickSave() { var dialog = new SaveFileDialog { Filter = UiText.T("监视组|*.json"), FileName = "watch-group.json" }; if (dialog.ShowDialog(this) == true) SaveTo(dialog.FileName); }
    private void PickLoad() { var dialog = new OpenFileDialog { Filter = UiText.T("监视组|*.json") }; if (dialog.ShowDialog(this) == true) LoadFrom(dialog.FileName); }
    /// <summary>
    /// The single-folder spec gets a fresh Guid and the current name box text, then goes through
    /// AddProfile's validation.
    /// </summary>
    private void PickSingle() { var dialog = new OpenFileDialog { Filter = UiText.T("单目录监视配置|*.json") }; if (dialog.ShowDialog(this) == true) AddProfile(new(Guid.NewGuid(), _name.Text.Trim(), WatchedFolderRunner.Load(dialog.FileName))); }
    /// <summary>
    /// Each button is registered by name in the window's NameScope, which is created on first use.
    /// Registering the same name twice would throw.
    /// </summary>
    private void Add(Panel parent, string name, string text, Action action)
    {
        var button = new Button { Name = name, Content = text, Margin = new(3), Padding = new(7, 5, 7, 5) }; parent.Children.Add(button);
        if (NameScope.GetNameScope(this) is null) NameScope.SetNameScope(this, new NameScope()); RegisterName(name, button);
        // Exceptions that an action throws synchronously are shown in the status box instead of
        // escaping the click handler.
        button.Click += (_, __) => { try { action(); } catch (Exception ex) { _status.Text = ex.Message; } };
    }
}
