/*
 * Shows a read-only, self-refreshing view of a watched folder's backlog. The caller supplies a
 * capture delegate, and Refresh calls it, keeps the result in Snapshot, and fills the summary
 * line, the details line and a three-column grid. Refresh runs once on Loaded, then once a second
 * from the timer, and also whenever the refresh button is clicked. The timer stops on Closed. Any
 * exception from the capture is caught and shown in the summary text instead of escaping.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class WatchedFolderBacklogWindow : Window
{
    private readonly Func<WatchedFolderBacklogSnapshot> _capture;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher it was created on, so Refresh can update
    /// controls directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Snapshot is null after a capture that returned null or threw.
    /// </summary>
    public WatchedFolderBacklogSnapshot? Snapshot { get; private set; }
    public TextBlock Summary { get; } = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4, 8, 4, 8)
    };
    public TextBlock Details { get; } = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4)
    };
    public DataGrid Grid { get; } = new()
    {
        IsReadOnly = true,
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false
    };

    public WatchedFolderBacklogWindow(
        Func<WatchedFolderBacklogSnapshot> capture)
    {
        _capture = capture;
        Title = UiText.T("监视目录积压（只读）");
        Width = 950;
        Height = 580;
        MinWidth = 560;
        MinHeight = 330;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowUsability.Attach(this);
        var panel = new DockPanel { Margin = new Thickness(12) };
        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = UiText.T("显示最近扫描已发现的文件；暂停期间不扫描新文件。查看不会开始转换，关闭此面板不会停止监视。"),
            TextWrapping = TextWrapping.Wrap
        });
        var refresh = new Button
        {
            Content = UiText.T("刷新状态"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(4),
            Padding = new Thickness(8, 5, 8, 5)
        };
        refresh.Click += (_, _) => Refresh();
        header.Children.Add(refresh);
        header.Children.Add(Summary);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        DockPanel.SetDock(Details, Dock.Bottom);
        panel.Children.Add(Details);
        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = UiText.T("文件"),
            Binding = new Binding("Path"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = UiText.T("状态"),
            Binding = new Binding("State"),
            Width = 155
        });
        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = UiText.T("已等待（秒）"),
            Binding = new Binding("WaitingSeconds"),
            Width = 120
        });
        panel.Children.Add(Grid);
        Content = panel;
        _timer.Tick += (_, _) => Refresh();
        // The timer starts only after the first synchronous refresh. Stopping it on Closed keeps
        // ticks from calling the capture delegate for a window that is gone.
        Loaded += (_, _) => { Refresh(); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    public void Refresh()
    {
        try
        {
            // The delegate's result is checked for null below even though the type is
            // non-nullable; a null result shows the "not started" texts.
            Snapshot = _capture();
            var snapshot = Snapshot;
            if (snapshot is null)
            {
                Summary.Text = UiText.T("监视尚未启动，或配置已移除。");
                Details.Text = UiText.T("没有活动扫描数据。");
                Grid.ItemsSource = null;
                return;
            }
            // Running is checked first, so a snapshot that is both stopped and paused is labelled
            // as stopped.
            var state = !snapshot.Running ? UiText.T("已停止（最后已知文件）")
                : snapshot.Paused ? UiText.T("已暂停") : UiText.T("监视中");
            Summary.Text = UiText.F($"{state}；等待稳定{snapshot.WaitingStable}，等待调度{snapshot.WaitingDispatch}，正在处理{snapshot.Processing}。");
            Details.Text = UiText.F($"显示{snapshot.Items.Count}/{snapshot.TotalCount}项；最近扫描：{snapshot.LastScanUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? UiText.T("尚无")}。处理中的等待时长固定为开始处理前的等待。");
            // The anonymous property names must match the column bindings Path, State and
            // WaitingSeconds; a rename would leave a column blank without any error. Any state
            // string not listed falls to the stopped label. For example, 12345 ms becomes 12.345
            // seconds, which rounds to 12.3.
            Grid.ItemsSource = snapshot.Items
                .Select(item => new
                {
                    Path = item.Path,
                    State = item.State switch
                    {
                        "WaitingForStable" => UiText.T("等待稳定"),
                        "WaitingForDispatch" => UiText.T("等待预检／调度"),
                        "Processing" => UiText.T("正在处理"),
                        _ => UiText.T("已停止")
                    },
                    WaitingSeconds = Math.Round(item.WaitingMilliseconds / 1000d, 1)
                })
                .ToArray();
        }
        catch (Exception error)
        {
            // The snapshot and grid are cleared so that rows from an earlier refresh are not shown
            // next to the error message.
            Snapshot = null;
            Grid.ItemsSource = null;
            Summary.Text = UiText.T("状态暂不可用：") + error.Message;
            Details.Text = UiText.T("尚未执行其他操作。");
        }
    }
}
