/*
 * Hosts a desktop window that edits a watched-folder configuration and either runs it or, in
 * configuration-only mode, hands it back as SelectedSpec. Each action reads the current form
 * through BuildSpec, checks it with WatchedFolderRunner.Validate, and then runs, previews, saves
 * or returns that spec. The _previewing flag, RunningTask and _closeRequested are shared by the
 * preview, run and close paths, so that loading, applying presets and closing wait until work
 * ends. Both closing handlers cancel the close and request a stop. The matching finally block then
 * calls Close again once the work has unwound.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;
public sealed class WatchedFolderWindow : Window
{
    /// <summary>
    /// Task template that BuildSpec copies and merges with the operation picker and parameter
    /// editor. It is replaced when an operation changes, a preset is applied or a spec is loaded.
    /// </summary>
    ConversionTaskSpec _template;
    readonly CancellationToken _parentToken;
    WatchedFolderRunner? _runner;
    CancellationTokenSource? _stop;
    bool _closeRequested;
    /// <summary>
    /// The stable-wait box is parsed with int.Parse in BuildSpec, so non-numeric text throws there.
    /// The Add button wrapper shows that error in the status box.
    /// </summary>
    readonly TextBox _input = new(), _output = new(), _stable = new() { Text = "1500" };
    readonly StackPanel _settings = new();
    readonly CheckBox _recursive = new() { Content = UiText.T("包括子目录"), IsChecked = true };
    readonly PipelineParameterEditor _parameters;
    readonly ComboBox _operation;
    /// <summary>
    /// Set while code assigns _operation.SelectedValue, so the SelectionChanged handler ignores
    /// that change instead of rebuilding the template from itself.
    /// </summary>
    bool _loadingOperation;
    readonly TextBox _status = new()
    {
        IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 200
    };
    public WatchedFolderFilterEditor Filters { get; } = new();
    CancellationTokenSource? _previewStop;
    bool _previewing;
    WatchedFolderFilterPreviewWindow? _previewWindow;
    public bool IsPreviewing => _previewing;
    public WatchedFolderFilterPreview? LastFilterPreview { get; private set; }
    public WatchedFolderSpec? SelectedSpec { get; private set; }
    public ComboBox? PresetPicker { get; private set; }
    public Task? RunningTask { get; private set; }
    readonly List<WatchedFolderNotice> _notices = new();
    public IReadOnlyList<WatchedFolderNotice> Notices => _notices;
    /// <summary>
    /// Returns null when no runner exists, which is any time monitoring is not running.
    /// </summary>
    public WatchedFolderBacklogSnapshot? CaptureBacklog() => _runner?.CaptureBacklog(500);
    /// <summary>
    /// Not editable in the form. It keeps its initial value until LoadSpec copies it from a loaded
    /// spec, and BuildSpec and ApplyPreset write it back unchanged.
    /// </summary>
    int _poll = 500;
    public WatchedFolderWindow(ConversionRequest request, bool useWorker, CancellationToken parentToken, bool configurationOnly = false)
    {
        // The request's operation and options become the starting task. The input directory is
        // taken from the folder of the first input file, or left empty when there are no inputs.
        _template = PipelineWindow.AsStep(ConversionTaskSpec.FromRequest(request, useWorker));
        _parentToken = parentToken;
        Title = UiText.T("监视文件夹自动转换（执行收费）"); Width = 760; Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _input.Text = request.InputFiles.Count == 0 ? "" : Path.GetDirectoryName(request.InputFiles[0]) ?? "";
        _output.Text = request.OutputDirectory;
        var root = new StackPanel { Margin = new Thickness(18) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(new TextBlock { Text = UiText.T("仅在当前已登录桌面运行；关闭窗口停止监视。只处理PDF/图片，等待写入结束，不监视输出子目录。"), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(_settings);
        _settings.Children.Add(new TextBlock { Text = UiText.T("输入目录（包括子目录）") });
        _settings.Children.Add(_input);
        _settings.Children.Add(_recursive);
        Add(_settings, "WatchBrowseInputButton", UiText.T("选择输入目录"), () => Browse(_input));
        if (configurationOnly)
        {
            Title = UiText.T("独立监视配置（执行收费）");
            Height = 760;
            // Offers only operations that act on one input at a time, do not require Office, and
            // have at least one folder search pattern with a PDF or image extension. The extension
            // comparison ignores case.
            _operation = new ComboBox
            {
                DisplayMemberPath = "Name",
                SelectedValuePath = "Operation",
                ItemsSource = Enum.GetValues(typeof(ConversionOperation))
                    .Cast<ConversionOperation>()
                    .Where(operation => !operation.CombinesInputs() && !OperationCatalog.Get(operation).RequiresOffice &&
                        OperationInputFilters.GetFolderSearchPatterns(operation).Any(pattern =>
                            new[] { ".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif" }
                            .Contains(Path.GetExtension(pattern), StringComparer.OrdinalIgnoreCase)))
                    .Select(operation => new { Operation = operation, Name = UiLabels.Operation(operation) })
                    .ToArray()
            };
            // Enum.Parse ignores case here, but it throws if the template's operation string names
            // no enum member.
            _operation.SelectedValue = (ConversionOperation)Enum.Parse(typeof(ConversionOperation), _template.Operation, true);
            _settings.Children.Add(new TextBlock { Text = UiText.T("本配置转换操作") });
            _settings.Children.Add(_operation);
            _parameters = new PipelineParameterEditor();
            _parameters.Load(_template);
            _settings.Children.Add(new ScrollViewer { Content = _parameters, MaxHeight = 250, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            PresetPicker = new ComboBox { ItemsSource = ConversionPresetStore.Load(), DisplayMemberPath = "Name", MinWidth = 220 };
            _settings.Children.Add(new TextBlock { Text = UiText.T("将明确选择的预设参数复制到本配置（不会自动执行）") });
            _settings.Children.Add(PresetPicker);
            // The lambda runs only on a click, and by then PresetPicker has been assigned above,
            // so the null-forgiving access is sound.
            Add(_settings, "WatchApplyPresetButton", UiText.T("复制所选预设"), () =>
            {
                if (PresetPicker.SelectedItem is not ConversionPreset preset)
                    throw new InvalidOperationException(UiText.T("请先选择预设。"));
                ApplyPreset(preset);
            });
            // A new operation is applied by serialising the edited task to JSON, replacing its
            // "operation" property and deserialising again. Parameters that both operations share
            // survive the switch, and the editor is then reloaded for the new operation.
            _operation.SelectionChanged += (_,_) =>
            {
                if (_loadingOperation || _operation.SelectedValue is not ConversionOperation operation) return;
                try
                {
                    var node = JsonSerializer.SerializeToNode(_parameters.Apply(_template), DesktopTaskImport.JsonOptions)!.AsObject();
                    node["operation"] = operation.ToString();
                    _template = JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(), DesktopTaskImport.JsonOptions)!;
                    _parameters.Load(_template);
                }
                catch (Exception ex)
                {
                    _status.Text = ex.Message;
                    _loadingOperation = true;
                    try { _operation.SelectedValue = (ConversionOperation)Enum.Parse(typeof(ConversionOperation), _template.Operation, true); }
                    finally { _loadingOperation = false; }
                }
            };
        }
        _settings.Children.Add(new TextBlock { Text = UiText.T("输出目录") });
        _settings.Children.Add(_output);
        Add(_settings, "WatchBrowseOutputButton", UiText.T("选择输出目录"), () => Browse(_output));
        _settings.Children.Add(new TextBlock { Text = UiText.T("稳定等待时间（毫秒）；加密文件请在普通队列手动处理") });
        _settings.Children.Add(_stable);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        _settings.Children.Add(actions);
        Add(actions, "WatchSaveButton", UiText.T("保存配置"), PickSave);
        Add(actions, "WatchLoadButton", UiText.T("载入配置"), PickLoad);
        var filters = new StackPanel();
        filters.Children.Add(Filters);
        // The handler becomes an async void delegate, so exceptions raised after the first await
        // never reach the try/catch in Add. It needs its own catch to report them.
        Add(filters, "WatchPreviewFiltersButton", UiText.T("预览当前筛选"), async () =>
        {
            try { await PreviewFiltersAsync(true); }
            catch (Exception ex) { _status.Text = ex.Message; }
        });
        _settings.Children.Add(new Expander { Header = UiText.T("文件名 / 大小 / 修改时间筛选"), Content = filters });
        // While a preview runs, closing is deferred. The preview is cancelled and its dialog
        // closed, and the finally block in PreviewFiltersAsync calls Close again once _previewing
        // is false.
        Closing += (_, e) =>
        {
            if (!_previewing) return;
            e.Cancel = true;
            _closeRequested = true;
            _previewStop?.Cancel();
            _previewWindow?.Close();
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        root.Children.Add(buttons);
        if (configurationOnly)
        {
            Add(buttons, "WatchApplyConfigButton", UiText.T("明确保存到监视组"), () =>
            {
                var spec = BuildSpec();
                WatchedFolderRunner.Validate(spec);
                SelectedSpec = spec;
                DialogResult = true;
            });
            Add(buttons, "WatchCancelConfigButton", UiText.T("取消"), Close);
            root.Children.Add(_status);
            // Configuration-only windows stop here, so they have no start, pause, resume, retry or
            // stop buttons and no second closing handler. FindName("WatchStartButton") finds
            // nothing in this mode.
            return;
        }
        Add(buttons, "WatchStartButton", UiText.T("开始监视（收费）"), () =>
        {
            // Ignores clicks while a run is unfinished or a preview is active, so only one runner
            // exists at a time.
            if (RunningTask is { IsCompleted: false } || _previewing) return;
            RunningTask = RunAsync();
        });
        Add(buttons, "WatchPauseButton", UiText.T("暂停新任务"), () => { _runner?.Pause(); _status.Text = UiText.T("已暂停：正在执行的任务允许结束。"); });
        Add(buttons, "WatchResumeButton", UiText.T("恢复（收费）"), () => { _runner?.Resume(); _status.Text = UiText.T("已恢复监视。"); });
        Add(buttons, "WatchRetryButton", UiText.T("重试失败（收费）"), () => { _runner?.RetryFailed(); _status.Text = UiText.T("已请求重试失败源文件。"); });
        // Cancels both the run and any preview. The runner decides how in-flight conversions end.
        Add(buttons, "WatchStopButton", UiText.T("停止"), () => { _stop?.Cancel(); _previewStop?.Cancel(); _status.Text = UiText.T("正在停止：不会启动新任务。"); });
        // Statistics are shown for a throwaway profile that wraps the current form under a fresh
        // Guid, so nothing about a saved profile is changed.
        Add(root, "WatchStatisticsButton", UiText.T("当前配置统计（只读）"), () => new WatchedFolderStatisticsWindow(new WatchedFolderProfile(Guid.NewGuid(), UiText.T("当前配置"), BuildSpec()), false) { Owner = this }.ShowDialog());
        Add(root, "WatchBacklogButton", UiText.T("当前配置积压（只读）"), () => new WatchedFolderBacklogWindow(CaptureBacklog) { Owner = this }.Show());
        root.Children.Add(_status);
        Add(root, "WatchOpenOutputButton", UiText.T("打开输出目录"), () => { if (Directory.Exists(_output.Text)) Process.Start(new ProcessStartInfo(_output.Text) { UseShellExecute = true }); });
        // An unfinished run defers closing in the same way as a preview. RunAsync's finally block
        // then posts Close once the runner has returned.
        Closing += (_, e) =>
        {
            if (RunningTask is { IsCompleted: false }) { e.Cancel = true; _closeRequested = true; _stop?.Cancel(); }
        };
    }
    /// <summary>
    /// In configuration-only mode the template's operation is swapped through JSON for the picker's
    /// value, and then the editor's parameters are applied on top. In run mode the template is used
    /// as is.
    /// </summary>
    public WatchedFolderSpec BuildSpec()
    {
        var task = _template;
        if (_parameters is not null && _operation?.SelectedValue is ConversionOperation operation)
        {
            var node = JsonSerializer.SerializeToNode(task, DesktopTaskImport.JsonOptions)!.AsObject();
            node["operation"] = operation.ToString();
            task = _parameters.Apply(JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(), DesktopTaskImport.JsonOptions)!);
        }
        return new WatchedFolderSpec
        {
            InputDirectory = _input.Text.Trim(), OutputDirectory = _output.Text.Trim(), Task = task,
            Recursive = _recursive.IsChecked == true, StableMilliseconds = int.Parse(_stable.Text, CultureInfo.InvariantCulture), PollMilliseconds = _poll,
            Filters = Filters.Read()
        };
    }
    /// <summary>
    /// Presets may only be copied into the configuration editor while it is idle. The whole
    /// candidate spec is validated before _template or the output box change, so a rejected preset
    /// leaves the form untouched.
    /// </summary>
    public void ApplyPreset(ConversionPreset preset)
    {
        if (_parameters is null || _operation is null || RunningTask is { IsCompleted: false } ||
            _previewing)
            throw new InvalidOperationException(UiText.T("请在停用的配置编辑窗口应用预设。"));
        var draft = DesktopTaskGroupDraft.FromPreset(
            preset, _output.Text, _template.ToolsDirectory ?? "");
        var template = PipelineWindow.AsStep(draft);
        // The preset's own output directory wins, and the output box is used only when the preset
        // gives none.
        var output = draft.OutputDirectory ?? _output.Text;
        WatchedFolderRunner.Validate(new WatchedFolderSpec
        {
            InputDirectory = _input.Text.Trim(),
            OutputDirectory = output,
            Task = template,
            Recursive = _recursive.IsChecked == true,
            StableMilliseconds = int.Parse(_stable.Text, CultureInfo.InvariantCulture),
            PollMilliseconds = _poll,
            Filters = Filters.Read()
        });
        _template = template;
        _output.Text = output;
        // Guarded so the programmatic selection below does not trigger the JSON rebuild in the
        // SelectionChanged handler.
        _loadingOperation = true;
        try
        {
            _operation.SelectedValue = (ConversionOperation)Enum.Parse(typeof(ConversionOperation), template.Operation, true);
            _parameters.Load(template);
        }
        finally { _loadingOperation = false; }
        _status.Text = UiText.T("预设参数已复制，尚未执行；请检查筛选、输出目录及参数后再明确保存。");
    }
    public void SaveTo(string path) => WatchedFolderRunner.Save(path, BuildSpec());
    public void LoadFrom(string path)
    {
        if (RunningTask is { IsCompleted: false } || _previewing)
            throw new InvalidOperationException(UiText.T("运行或预览中不能载入。"));
        LoadSpec(WatchedFolderRunner.Load(path));
    }
    /// <summary>
    /// Validation runs before any field is touched, so an invalid spec leaves the form as it was.
    /// Any earlier preview result is cleared because it described the old filters.
    /// </summary>
    public void LoadSpec(WatchedFolderSpec spec)
    {
        if (RunningTask is { IsCompleted: false } || _previewing)
            throw new InvalidOperationException(UiText.T("运行或预览中不能载入。"));
        WatchedFolderRunner.Validate(spec);
        _recursive.IsChecked = spec.Recursive;
        _input.Text = spec.InputDirectory; _output.Text = spec.OutputDirectory;
        _stable.Text = spec.StableMilliseconds.ToString(CultureInfo.InvariantCulture);
        _poll = spec.PollMilliseconds;
        _template = spec.Task; _status.Text = UiText.T("配置已载入，尚未启动。");
        // The parameter editor and operation picker exist only in configuration-only mode, hence
        // the null checks.
        _parameters?.Load(_template);
        if (_operation is not null)
        {
            _loadingOperation = true;
            try { _operation.SelectedValue = (ConversionOperation)Enum.Parse(typeof(ConversionOperation), _template.Operation, true); }
            finally { _loadingOperation = false; }
        }
        Filters.Load(spec.Filters);
        LastFilterPreview = null;
    }
    /// <summary>
    /// Previews which files the current filters select without starting any conversion.
    /// </summary>
    public async Task PreviewFiltersAsync(bool showWindow = false)
    {
        // The guard and validation come before _previewing is set, so a failure at this point
        // needs no cleanup.
        if (_previewing || RunningTask is { IsCompleted: false })
            throw new InvalidOperationException(UiText.T("请先结束当前监视或预览。"));
        LastFilterPreview = null;
        var spec = BuildSpec();
        WatchedFolderRunner.Validate(spec);
        _previewing = true;
        _settings.IsEnabled = false;
        // Linked to the window's parent token, so cancelling that token also cancels the preview.
        // Clicking stop or closing the window cancels only this source.
        _previewStop = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
        // Cancellation can fire from another thread, so closing the preview dialog is posted
        // through the Dispatcher. The registration is undone when the method leaves.
        using var cancellation = _previewStop.Token.Register(() =>
            Dispatcher.BeginInvoke(new Action(() => _previewWindow?.Close())));
        // FindName returns null for the button that does not exist in the current mode, which the
        // type pattern skips.
        if (FindName("WatchStartButton") is Button startButton) startButton.IsEnabled = false;
        if (FindName("WatchApplyConfigButton") is Button applyButton) applyButton.IsEnabled = false;
        try
        {
            var preview = await Task.Run(
                () => WatchedFolderFilterPolicy.Preview(spec, _previewStop.Token),
                _previewStop.Token);
            // A preview that completes just as cancellation arrives is still discarded, and a
            // pending close also counts as cancellation.
            _previewStop.Token.ThrowIfCancellationRequested();
            if (_closeRequested) throw new OperationCanceledException();
            LastFilterPreview = preview;
            _status.Text = UiText.F(
                $"筛选候选{preview.CandidateCount}项，展示匹配{preview.Items.Count(item => item.Matches)}项，尚未转换。");
            if (showWindow)
            {
                _previewWindow = new WatchedFolderFilterPreviewWindow(preview, spec)
                {
                    Owner = this
                };
                // ShowDialog blocks here until the dialog closes, so _previewing stays true and
                // the settings stay disabled while it is open.
                try { _previewWindow.ShowDialog(); }
                finally { _previewWindow = null; }
            }
        }
        catch (OperationCanceledException)
        {
            _status.Text = UiText.T("筛选预览已取消，未启动转换。");
        }
        catch (Exception ex)
        {
            _status.Text = UiText.T("筛选预览失败：") + ex.Message;
        }
        finally
        {
            // The preview source is disposed and the flag cleared before Close, so the closing
            // handler then lets the window close.
            _previewStop.Dispose(); _previewStop = null; _previewing = false;
            _settings.IsEnabled = true;
            if (FindName("WatchStartButton") is Button enabledStartButton) enabledStartButton.IsEnabled = true;
            if (FindName("WatchApplyConfigButton") is Button enabledApplyButton) enabledApplyButton.IsEnabled = true;
            if (_closeRequested) Close();
        }
    }
    async Task RunAsync()
    {
        try
        {
            var spec = BuildSpec();
            WatchedFolderRunner.Validate(spec);
            // Linked to the parent token, so a parent cancel also shows up as _stop being
            // cancelled. That is what the exception filter below checks.
            _stop = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
            _runner = new();
            _settings.IsEnabled = false;
            ((Button)FindName("WatchStartButton")).IsEnabled = false;
            _status.Text = UiText.T("正在监视：") + UiLabels.Operation((ConversionOperation)Enum.Parse(typeof(ConversionOperation), _template.Operation, true));
            // The Progress instance is created on the UI thread, so each notice callback runs
            // there and can touch _notices and _status without locking.
            await _runner.RunAsync(spec, new Progress<WatchedFolderNotice>(notice =>
            {
                _notices.Add(notice);
                // Keeps at most 2000 notices by dropping the oldest. The status box shows only the
                // last 15, for example notices 1986 to 2000 when the list is full.
                if (_notices.Count > 2000) _notices.RemoveAt(0);
                _status.Text = string.Join("\n", _notices.Skip(Math.Max(0, _notices.Count - 15)).Select(n => Path.GetFileName(n.InputFile) + "：" + Label(n.Status) + (n.Error is null ? "" : "（" + n.Error + "）") + (n.ReportPath is null ? "" : UiText.T("\n报告：") + n.ReportPath)));
            }), _stop.Token);
            _status.Text += UiText.T("\n监视已停止。");
        }
        catch (OperationCanceledException) when (_stop?.IsCancellationRequested == true)
        {
            _status.Text += UiText.T("\n监视已停止。");
        }
        catch (Exception ex) { _status.Text = UiText.T("监视失败：") + ex.Message; }
        finally
        {
            // Runs even when BuildSpec or Validate threw, which re-enables the form. The start
            // button is cast directly because RunAsync is reachable only from that button, which
            // exists only outside configuration-only mode.
            _runner = null; _stop?.Dispose(); _stop = null;
            _settings.IsEnabled = true;
            ((Button)FindName("WatchStartButton")).IsEnabled = true;
            // Close is posted rather than called, so it runs after this method has finished and
            // RunningTask reports completion.
            if (_closeRequested) Dispatcher.BeginInvoke(new Action(Close));
        }
    }
    /// <summary>
    /// Maps runner status strings to display text, and any status not listed shows as a generic
    /// notice.
    /// </summary>
    static string Label(string status) => status switch
    {
        "Running" => UiText.T("转换中"),
        "Succeeded" => UiText.T("已完成"),
        "Failed" => UiText.T("已失败"),
        "Canceled" => UiText.T("已取消"),
        _ => UiText.T("提示")
    };
    /// <summary>
    /// Starts the folder browser at the box's current folder only when that folder exists, and
    /// changes the box only when the user confirms.
    /// </summary>
    static void Browse(TextBox target)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        { SelectedPath = Directory.Exists(target.Text) ? target.Text : "", Description = UiText.T("选择目录") };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) target.Text = dialog.SelectedPath;
    }
    void PickSave() { var d = new SaveFileDialog { Filter = UiText.T("监视配置|*.json"), FileName = "watch.json" }; if (d.ShowDialog(this) == true) SaveTo(d.FileName); }
    void PickLoad() { var d = new OpenFileDialog { Filter = UiText.T("监视配置|*.json") }; if (d.ShowDialog(this) == true) LoadFrom(d.FileName); }
    /// <summary>
    /// Every button action goes through this wrapper, so an exception thrown synchronously appears
    /// in the status box instead of escaping the click handler.
    /// </summary>
    void Add(Panel panel, string name, string text, Action action)
    {
        var button = new Button { Name = name, Content = text, Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(3) };
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { _status.Text = ex.Message; } };
        panel.Children.Add(button);
        // The window is built in code, so it has no name scope until the first button creates one.
        // RegisterName then makes each button reachable through FindName, and a repeated name
        // would throw.
        if (NameScope.GetNameScope(this) is null) NameScope.SetNameScope(this, new NameScope());
        RegisterName(name, button);
    }
}
