/*
 * Builds a window that previews, then optionally deletes, the intermediate files of one pipeline
 * checkpoint. The preview handler parses the day count and runs
 * PipelineIntermediateCleanup.Preview on a pool thread. It keeps the resulting plan in _plan, and
 * the apply handler later passes that same plan to PipelineIntermediateCleanup.Apply. Invalidate
 * clears the plan and confirmation after any change to the enable box or day count, after any
 * failure, and after each apply. Deleting therefore always needs a fresh preview and a new tick.
 * Work runs one action at a time through _busy and restores the button states afterwards.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Previews which intermediate files of a pipeline checkpoint may be deleted under the chosen
/// retention policy, and deletes the eligible ones only after explicit confirmation. Everything is
/// kept by default.
/// </summary>
public sealed class PipelineCleanupWindow : Window
{
    private readonly string _checkpoint;
    /// <summary>
    /// The last previewed plan, or null whenever no preview may be applied.
    /// </summary>
    private PipelineCleanupPlan? _plan;
    /// <summary>
    /// True while Work runs an action, so clicks that arrive during that time are ignored.
    /// </summary>
    private bool _busy;
    public CheckBox EnabledCheck { get; } = new() { Content = UiText.T("启用清理（默认保留全部中间文件）"), Margin = new Thickness(4) };
    public TextBox DaysText { get; } = new() { Text = "30", Width = 60, Margin = new Thickness(4) };
    public Button PreviewButton { get; } = new() { Content = UiText.T("预览可清理文件"), Margin = new Thickness(4) };
    public CheckBox ConfirmCheck { get; } = new() { Content = UiText.T("已核对列表，确认删除标为可清理的文件"), Margin = new Thickness(4), IsEnabled = false };
    public Button ApplyButton { get; } = new() { Content = UiText.T("删除已确认文件"), Margin = new Thickness(4), IsEnabled = false };
    public DataGrid CandidatesGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 300 };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public PipelineCleanupWindow(string checkpointPath)
    {
        _checkpoint = checkpointPath;
        Title = UiText.T("流程中间文件保留 / 清理"); Width = 900; Height = 560; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.T("检查点：") + checkpointPath, TextWrapping = TextWrapping.Wrap });
        var row = new WrapPanel(); row.Children.Add(EnabledCheck); row.Children.Add(new TextBlock { Text = UiText.T("保留天数"), VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(DaysText); row.Children.Add(PreviewButton); root.Children.Add(row);
        root.Children.Add(Status); root.Children.Add(CandidatesGrid); root.Children.Add(ConfirmCheck); root.Children.Add(ApplyButton);
        Content = root;
        // Any policy change drops the previewed plan, so only a fresh preview can be applied.
        EnabledCheck.Click += (_, _) => Invalidate(); DaysText.TextChanged += (_, _) => Invalidate();
        // Apply is enabled only when nothing runs, the plan has at least one confirmed path and
        // the box is ticked. A plan with 0 confirmed paths keeps it disabled.
        ConfirmCheck.Click += (_, _) => ApplyButton.IsEnabled = !_busy && _plan is { ConfirmedPaths.Count: > 0 } && ConfirmCheck.IsChecked == true;
        PreviewButton.Click += async (_, _) => await Work(async () =>
        {
            // Text that is not an integer, such as "30d", throws here. Work then shows the message
            // and drops any earlier plan.
            if (!int.TryParse(DaysText.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days)) throw new ArgumentException(UiText.T("保留天数须为1～3650，默认保留全部。"));
            var policy = new PipelineCleanupPolicy(EnabledCheck.IsChecked == true, days);
            // The preview runs on a pool thread, which keeps the window responsive while files are
            // examined.
            var plan = await Task.Run(() => PipelineIntermediateCleanup.Preview(_checkpoint, policy));
            _plan = plan; CandidatesGrid.ItemsSource = plan.Candidates;
            Status.Text = UiText.F($"{plan.Status}：{plan.Candidates.Count}个中间文件，其中{plan.ConfirmedPaths.Count}个可清理。");
            // Confirmation is offered only for an enabled policy with something eligible. With
            // cleanup disabled, the candidates are listed but none can be deleted.
            ConfirmCheck.IsEnabled = plan.Policy.Enabled && plan.ConfirmedPaths.Count > 0;
        });
        ApplyButton.Click += async (_, _) => await Work(async () =>
        {
            // Without a plan or a tick, the click deletes nothing.
            if (_plan is null || ConfirmCheck.IsChecked != true) return;
            // The plan is copied to a local so the pool-thread lambda keeps using it even if _plan
            // is cleared meanwhile.
            var plan = _plan;
            var result = await Task.Run(() => PipelineIntermediateCleanup.Apply(plan));
            // The applied plan is dropped, so a second deletion needs a new preview. The grid then
            // shows the per-item results instead of the candidates.
            Invalidate();
            CandidatesGrid.ItemsSource = result.Items;
            Status.Text = UiText.F($"{result.Status}；审计记录：{result.AuditPath}");
        });
    }

    private void Invalidate()
    {
        _plan = null; ConfirmCheck.IsChecked = false; ConfirmCheck.IsEnabled = false; ApplyButton.IsEnabled = false;
    }

    private async Task Work(Func<Task> action)
    {
        if (_busy) return;
        _busy = true; PreviewButton.IsEnabled = ApplyButton.IsEnabled = false;
        // On failure the plan is dropped and the exception message becomes the status. Afterwards
        // Preview is re-enabled, and Apply is re-enabled only if both a plan and the tick survive.
        try { await action(); }
        catch (Exception exception) { Invalidate(); Status.Text = exception.Message; }
        finally { _busy = false; PreviewButton.IsEnabled = true; ApplyButton.IsEnabled = _plan is not null && ConfirmCheck.IsChecked == true; }
    }
}
