/*
 * Shows the review items returned by ReviewCenterStore.Query in a grid, optionally only the open
 * ones, and lets the user set a disposition on the selected item or retry it. Refresh, marking and
 * retry all go through Work. Work allows one operation at a time via _cancel, disables the action
 * buttons, and turns cancellation or any exception into status text. Marking writes the
 * disposition and then queries again, so the grid shows the stored state. Passwords are read from
 * their boxes only when a retry starts, and the boxes are cleared when the window closes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Review centre over recent batch reports: failed items and items with low-confidence OCR pages.
/// Each can be marked resolved or dismissed, or retried with its saved parameters into a new
/// folder; passwords the original run used must be entered again and stay in memory only.
/// </summary>
public sealed class ReviewCenterWindow : Window
{
    /// <summary>
    /// Non-null exactly while a Work action runs. It serves as the busy flag and as the source that
    /// the Cancel button and closing signal.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// The last query result. ShowItems filters it in memory, so toggling the open-only box never
    /// touches the store.
    /// </summary>
    public ReviewCenterPage? Page { get; private set; }
    public CheckBox OpenOnlyCheck { get; } = new() { Content = UiText.T("只看未处理项"), IsChecked = true, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
    public Button RefreshButton { get; } = new() { Content = UiText.T("刷新"), Margin = new Thickness(4) };
    /// <summary>
    /// Columns are not generated; the constructor adds one bound column per shown property.
    /// </summary>
    public DataGrid Grid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Single, Height = 340 };
    public Button ResolvedButton { get; } = new() { Content = UiText.T("标记已处理"), Margin = new Thickness(4) };
    public Button DismissedButton { get; } = new() { Content = UiText.T("标记忽略"), Margin = new Thickness(4) };
    public Button ReopenButton { get; } = new() { Content = UiText.T("重新打开"), Margin = new Thickness(4) };
    public Button RetryButton { get; } = new() { Content = UiText.T("按原参数重试到新目录"), Margin = new Thickness(4) };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消"), Margin = new Thickness(4), IsEnabled = false };
    public PasswordBox InputPasswordBox { get; } = new() { Width = 130, Margin = new Thickness(4) };
    public PasswordBox OwnerPasswordBox { get; } = new() { Width = 130, Margin = new Thickness(4) };
    public PasswordBox UserPasswordBox { get; } = new() { Width = 130, Margin = new Thickness(4) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public ReviewCenterWindow()
    {
        Title = UiText.T("复核中心"); Width = 1150; Height = 640; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        var top = new WrapPanel(); top.Children.Add(OpenOnlyCheck); top.Children.Add(RefreshButton); root.Children.Add(top);
        // Binds each column to a ReviewCenterItem property by nameof, so a property rename stays
        // in step with its column.
        void Column(string header, string path) => Grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path) });
        Column(UiText.T("时间"), nameof(ReviewCenterItem.Timestamp)); Column(UiText.T("操作"), nameof(ReviewCenterItem.Operation)); Column(UiText.T("类别"), nameof(ReviewCenterItem.Kind));
        Column(UiText.T("序号"), nameof(ReviewCenterItem.Sequence)); Column(UiText.T("低置信页"), nameof(ReviewCenterItem.LowConfidencePages)); Column(UiText.T("来源"), nameof(ReviewCenterItem.SourceIssue));
        Column(UiText.T("处理状态"), nameof(ReviewCenterItem.Disposition)); Column(UiText.T("错误"), nameof(ReviewCenterItem.Error)); Column(UiText.T("报告"), nameof(ReviewCenterItem.ReportPath));
        root.Children.Add(Grid);
        var marks = new WrapPanel(); foreach (var button in new[] { ResolvedButton, DismissedButton, ReopenButton }) marks.Children.Add(button); root.Children.Add(marks);
        var retry = new WrapPanel();
        foreach (var (label, box) in new[] { (UiText.T("源文件密码"), InputPasswordBox), (UiText.T("PDF权限密码"), OwnerPasswordBox), (UiText.T("PDF打开密码"), UserPasswordBox) })
        { retry.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }); retry.Children.Add(box); }
        retry.Children.Add(RetryButton); retry.Children.Add(CancelButton); root.Children.Add(retry);
        root.Children.Add(Status);
        Content = root;
        RefreshButton.Click += async (_, _) => await RefreshAsync();
        // Only refilters the cached Page; no query runs.
        OpenOnlyCheck.Click += (_, _) => ShowItems();
        ResolvedButton.Click += async (_, _) => await MarkAsync(ReviewDisposition.Resolved);
        DismissedButton.Click += async (_, _) => await MarkAsync(ReviewDisposition.Dismissed);
        ReopenButton.Click += async (_, _) => await MarkAsync(ReviewDisposition.Open);
        RetryButton.Click += async (_, _) => await Work(async token =>
        {
            var item = Selected();
            // An empty box yields null, so an unset password is passed as null rather than as an
            // empty string.
            static string? Secret(PasswordBox box) => box.Password.Length == 0 ? null : box.Password;
            // The retry does not re-query, so the grid keeps its previous items until the next
            // refresh.
            var result = await ReviewCenterStore.RetryAsync(item, Secret(InputPasswordBox), Secret(OwnerPasswordBox), Secret(UserPasswordBox), token);
            Status.Text = UiText.F($"重试完成：{result.Batch.Status}；报告：{result.Reports.MarkdownPath}");
        });
        // Only signals the token; Work's cleanup resets the state once the action stops.
        CancelButton.Click += (_, _) => _cancel?.Cancel();
        Loaded += async (_, _) => await RefreshAsync();
        // Closing during an action is refused and the action is asked to cancel, so the user has
        // to close again after it ends.
        Closing += (_, e) => { if (_cancel is not null) { e.Cancel = true; _cancel.Cancel(); } };
        Closed += (_, _) => { InputPasswordBox.Clear(); OwnerPasswordBox.Clear(); UserPasswordBox.Clear(); };
    }

    /// <summary>
    /// With no selection this throws; inside Work the message becomes the status.
    /// </summary>
    private ReviewCenterItem Selected() => Grid.SelectedItem as ReviewCenterItem ?? throw new ArgumentException(UiText.T("请先选择一项。"));

    private void ShowItems()
    {
        // Before any successful query Page is null and the grid is emptied. With the box unticked
        // every item is shown; ticked, only Open ones are.
        Grid.ItemsSource = Page?.Items.Where(item => OpenOnlyCheck.IsChecked != true || item.Disposition == ReviewDisposition.Open).ToArray();
        // The counts come from the whole page, not the filtered list. A partial page appends its
        // issues joined by semicolons.
        if (Page is { } page)
            Status.Text = UiText.F($"{page.BatchCount}个批次，{page.Items.Count}项需复核。") + (page.Partial ? UiText.T("部分结果：") + string.Join("；", page.Issues) : "");
    }

    private Task RefreshAsync() => Work(async token =>
    {
        // The token is also given to Task.Run, so a cancel that comes before the query starts
        // skips it entirely.
        Page = await Task.Run(() => ReviewCenterStore.Query(token: token), token);
        ShowItems();
    });

    private Task MarkAsync(ReviewDisposition state) => Work(async token =>
    {
        var item = Selected();
        // The disposition is written first, and the re-query below then reads it back from the
        // store.
        await Task.Run(() => ReviewCenterStore.SetDisposition(item, state, null, token), token);
        Page = await Task.Run(() => ReviewCenterStore.Query(token: token), token);
        ShowItems();
    });

    private async Task Work(Func<CancellationToken, Task> action)
    {
        // A second operation started while one runs is silently ignored.
        if (_cancel is not null) return;
        _cancel = new CancellationTokenSource(); CancelButton.IsEnabled = true;
        foreach (var button in new[] { RefreshButton, ResolvedButton, DismissedButton, ReopenButton, RetryButton }) button.IsEnabled = false;
        // Cancellation is caught ahead of the general case, so it reports cancelled instead of an
        // exception message. Every other exception, including a missing selection, shows its own
        // message.
        try { await action(_cancel.Token); }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消。"); }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally
        {
            // Disposing and nulling the source lets the next Work start. All action buttons are
            // re-enabled whatever the outcome.
            _cancel.Dispose(); _cancel = null; CancelButton.IsEnabled = false;
            foreach (var button in new[] { RefreshButton, ResolvedButton, DismissedButton, ReopenButton, RetryButton }) button.IsEnabled = true;
        }
    }
}
