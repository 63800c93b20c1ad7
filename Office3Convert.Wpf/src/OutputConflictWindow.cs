/*
 * Lets the user review, per input, which outputs of a batch conversion already exist, choose skip,
 * overwrite or rename, and then carry out a confirmed plan. A preview runs
 * OutputConflictReview.Preview off the UI thread and fills Rows. Any row edit, and every run,
 * clears Plan and the confirmation, so a run only ever uses a freshly previewed and ticked plan.
 * One CancellationTokenSource at a time marks work in progress, and cancel or close requests
 * cancel it. A close is deferred until that work unwinds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class OutputConflictWindow : Window
{
    private readonly ConversionRequest _request;
    private readonly IReadOnlyList<BatchConversionInput> _inputs;
    /// <summary>
    /// True when the caller asks for the worker or the operation requires Office; conversions then
    /// go through the legacy bridge client instead of the in-process ConversionEngine.
    /// </summary>
    private readonly bool _worker;
    /// <summary>
    /// Non-null exactly while a preview or run is in progress, because IsWorking is derived from
    /// it; each operation creates it first and clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set when a close is requested mid-operation, so the running operation's finally block calls
    /// Close once it has stopped.
    /// </summary>
    private bool _closeAfter;

    public OutputConflictPlan? Plan { get; private set; }
    public bool IsWorking => _cancellation is not null;
    public ObservableCollection<Row> Rows { get; } = [];
    public DataGrid Grid { get; } = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false };
    public Button PreviewButton { get; } = new() { Content = UiText.T("重新预览选择"), Margin = new Thickness(4), Padding = new Thickness(10, 6, 10, 6) };
    public Button RunButton { get; } = new() { Content = UiText.T("执行已确认选择"), Margin = new Thickness(4), Padding = new Thickness(10, 6, 10, 6), IsEnabled = false };
    public CheckBox Confirm { get; } = new() { Content = UiText.T("已核对各项输出，同意所选覆盖／改名／跳过"), Margin = new Thickness(4) };
    public TextBox Status { get; } = new() { IsReadOnly = true, Height = 85, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    public IReadOnlyList<OutputConflictRowResult> Results { get; private set; } = Array.Empty<OutputConflictRowResult>();

    public OutputConflictWindow(ConversionRequest request,
        IReadOnlyList<BatchConversionInput> inputs, bool useWorker)
    {
        _request = request;
        _inputs = inputs;
        _worker = useWorker || request.Operation.RequiresOffice();
        Title = UiText.T("逐项输出冲突处理");
        Width = 1050;
        Height = 650;
        MinWidth = 650;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel();
        top.Children.Add(new TextBlock
        {
            Text = UiText.T("逐项选择跳过、覆盖或改名。改名使用原有模板，例如{name}_副本；同一输入的多个产物作为一个事务组处理。改动选择后须重新预览确认。"),
            TextWrapping = TextWrapping.Wrap
        });
        var actions = new WrapPanel();
        actions.Children.Add(PreviewButton);
        actions.Children.Add(RunButton);
        var cancel = new Button { Content = UiText.T("取消"), Margin = new Thickness(4), Padding = new Thickness(10, 6, 10, 6) };
        // While work is running the button cancels instead of closing; the window then closes only
        // if a close was also requested.
        cancel.Click += (_, _) => { if (IsWorking) _cancellation?.Cancel(); else Close(); };
        actions.Children.Add(cancel);
        top.Children.Add(actions);
        top.Children.Add(Confirm);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        DockPanel.SetDock(Status, Dock.Bottom);
        root.Children.Add(Status);
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("输入"), Binding = new Binding(nameof(Row.Inputs)), IsReadOnly = true, Width = 200 });
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("实际输出"), Binding = new Binding(nameof(Row.Outputs)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        Grid.Columns.Add(new DataGridComboBoxColumn { Header = UiText.T("选择"), ItemsSource = OutputConflictReview.Actions, SelectedItemBinding = new Binding(nameof(Row.Action)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 85 });
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("改名模板（不填扩展名）"), Binding = new Binding(nameof(Row.RenameTemplate)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 170 });
        Grid.ItemsSource = Rows;
        root.Children.Add(Grid);
        Content = root;

        PreviewButton.Click += async (_, _) => await PreviewAsync();
        RunButton.Click += async (_, _) => await RunAsync();
        // Ticking enables Run only if a previewed plan exists and nothing is running; Busy applies
        // the same rule when work ends.
        Confirm.Checked += (_, _) => RunButton.IsEnabled = Plan is not null && !IsWorking;
        Confirm.Unchecked += (_, _) => RunButton.IsEnabled = false;
        // The first preview runs on load with no rows, which is what creates the rows.
        Loaded += async (_, _) => await PreviewAsync();
        Closing += (_, e) =>
        {
            if (IsWorking)
            {
                // A close during work is refused. Cancellation is requested, and _closeAfter makes
                // the operation's finally block close the window after it unwinds.
                e.Cancel = true;
                _closeAfter = true;
                _cancellation?.Cancel();
            }
        };
    }

    /// <summary>
    /// Called by every Row edit and after every run; it drops the plan and the confirmation so an
    /// outdated preview cannot be executed.
    /// </summary>
    private void Invalidate()
    {
        Plan = null;
        Confirm.IsChecked = false;
        RunButton.IsEnabled = false;
    }

    /// <summary>
    /// Locks editing, preview and confirmation while busy; Run comes back only when idle, with a
    /// plan and a ticked confirmation.
    /// </summary>
    private void Busy(bool busy)
    {
        Grid.IsEnabled = PreviewButton.IsEnabled = Confirm.IsEnabled = !busy;
        RunButton.IsEnabled = !busy && Plan is not null && Confirm.IsChecked == true;
    }

    public async Task PreviewAsync()
    {
        if (IsWorking) return;
        // The first call commits the pending cell edit and the second the row edit, so a choice
        // still being edited reaches its Row before decisions are read.
        Grid.CommitEdit();
        Grid.CommitEdit();
        // Decisions are captured before Invalidate. With no rows yet they are null, and Preview
        // chooses the initial actions.
        var decisions = Rows.Count == 0 ? null : Rows.Select(r =>
            new OutputConflictDecision(r.Sequence, r.Action, r.RenameTemplate)).ToArray();
        Invalidate();
        _cancellation = new CancellationTokenSource();
        Busy(true);
        Status.Text = UiText.T("正在核对具体输出和内容指纹…");
        try
        {
            var token = _cancellation.Token;
            var plan = await Task.Run(() => OutputConflictReview.Preview(
                _request, _inputs, decisions, token), token);
            // The first preview builds the rows. Later previews keep the user's choices and update
            // only the output text, using Sequence as a 1-based index: sequence 3 updates Rows[2].
            if (Rows.Count == 0)
                foreach (var row in plan.Rows) Rows.Add(new Row(row, Invalidate));
            else
                foreach (var row in plan.Rows)
                    Rows[row.Sequence - 1].Outputs = Row.Describe(row);
            Plan = plan;
            // Needed because Outputs raises no change notification.
            Grid.Items.Refresh();
            Status.Text = UiText.T("预览完成，尚未修改输出。请核对并勾选确认；来源或目标变化会要求重新预览。");
        }
        catch (OperationCanceledException)
        {
            Status.Text = UiText.T("已取消预览，文件保持。");
        }
        catch (Exception ex)
        {
            Status.Text = UiText.T("预览未通过：") + ex.Message;
        }
        finally
        {
            _cancellation.Dispose();
            _cancellation = null;
            Busy(false);
            if (_closeAfter) Close();
        }
    }

    public async Task RunAsync()
    {
        // Captured locally because the finally block's Invalidate sets Plan to null.
        var plan = Plan;
        if (IsWorking || plan is null || Confirm.IsChecked != true) return;
        _cancellation = new CancellationTokenSource();
        Busy(true);
        var collected = new List<OutputConflictRowResult>();
        Results = Array.Empty<OutputConflictRowResult>();
        try
        {
            // A missing worker throws here before any conversion starts, and the generic catch
            // shows it as a status message.
            var worker = _worker ? LegacyBridgeLocator.FindDefault()
                ?? throw new FileNotFoundException(UiText.T("Worker不可用。")) : null;
            var engine = new ConversionEngine();
            var token = _cancellation.Token;
            Results = await Task.Run(() => OutputConflictReview.RunAsync(
                plan, true, (current, progress, cancellation) => _worker
                    ? new LegacyBridgeClient().ConvertAsync(current, worker, progress, cancellation)
                    : engine.ConvertAsync(current, progress, cancellation), _worker, token, null,
                row => Dispatcher.Invoke(new Action(() =>
                {
                    // Runs on the UI thread through Dispatcher.Invoke, so collected is only
                    // touched there; Results gets a new array snapshot per row instead of exposing
                    // the growing list.
                    collected.Add(row);
                    Results = collected.ToArray();
                    Status.Text = UiText.F($"第{row.Sequence}项：{row.Status}；报告：{row.Report}");
                }))), token);
            // Counts by status string. For example, results Succeeded, Succeeded, Skipped give 2
            // succeeded, 0 failed and 1 skipped; any other status is counted in none of them.
            Status.Text = UiText.F($"处理结束：成功{Results.Count(r => r.Status == "Succeeded")}，失败{Results.Count(r => r.Status == "Failed")}，跳过{Results.Count(r => r.Status == "Skipped")}。逐项报告记录实际结果。");
        }
        catch (OperationCanceledException)
        {
            Status.Text = UiText.T("已取消；已完成产物保留，未提交的候选已回滚。");
        }
        catch (Exception ex)
        {
            Status.Text = UiText.T("未继续执行：") + ex.Message;
        }
        finally
        {
            _cancellation.Dispose();
            _cancellation = null;
            // A plan is run at most once; running more requires a new preview and confirmation.
            Invalidate();
            Busy(false);
            if (_closeAfter) Close();
        }
    }

    /// <summary>
    /// Binding target for one grid row. Setting Action or RenameTemplate invalidates the window's
    /// plan through the callback passed in.
    /// </summary>
    public sealed class Row : System.ComponentModel.INotifyPropertyChanged
    {
        private string _action;

        private readonly Action _invalidate;
        public int Sequence { get; }
        public string Inputs { get; }
        public string Outputs { get; internal set; }

        public string Action
        {
            get => _action;
            set { _action = value; _invalidate(); PropertyChanged?.Invoke(this, new(nameof(Action))); }
        }

        private string _template = UiText.T("{name}_副本");
        public string RenameTemplate
        {
            get => _template;
            set { _template = value; _invalidate(); PropertyChanged?.Invoke(this, new(nameof(RenameTemplate))); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        internal Row(OutputConflictRow row, Action invalidate)
        {
            Sequence = row.Sequence;
            Inputs = string.Join("; ", row.Inputs);
            Outputs = Describe(row);
            // Assigned to the field rather than the property, so building rows during a preview
            // does not invalidate the plan being built.
            _action = row.Decision.Action;
            _invalidate = invalidate;
        }

        /// <summary>
        /// One line per output, prefixed by whether the path already exists or will be created.
        /// </summary>
        internal static string Describe(OutputConflictRow row) =>
            string.Join(Environment.NewLine, row.Outputs.Select(o =>
                (o.Exists ? UiText.T("已存在：") : UiText.T("新建："))
                + o.Path));
    }
}
