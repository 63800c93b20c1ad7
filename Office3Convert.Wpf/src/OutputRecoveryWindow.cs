/*
 * Lists output transactions found under a root directory and lets the user recover the selected
 * recoverable ones. Loading and Refresh only inspect, through OutputTransactionRecovery.Inspect.
 * Recovery calls OutputTransactionRecovery.Recover with the chosen ids and then inspects again, so
 * the grid shows the state on disk. The _busy flag allows one operation at a time. A single
 * cancellation source, lasting as long as the window, is cancelled when a close is attempted
 * mid-run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class OutputRecoveryWindow : Window
{
    private readonly string _root;
    /// <summary>
    /// Once cancelled it stays cancelled, so RefreshButtons keeps Recover disabled for the rest of
    /// the window's life; it is disposed when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Blocks overlapping refresh and recovery; it is set before and cleared after each awaited
    /// operation on the UI thread.
    /// </summary>
    private bool _busy;

    public DataGrid Transactions { get; } = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        SelectionMode = DataGridSelectionMode.Extended
    };

    public TextBlock Status { get; } = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(8)
    };

    public Button RefreshButton { get; } = new()
    {
        Content = UiText.T("刷新状态"),
        Margin = new Thickness(4)
    };

    public Button RecoverButton { get; } = new()
    {
        Content = UiText.T("恢复选中的可恢复事务"),
        Margin = new Thickness(4)
    };

    public bool IsBusy => _busy;

    public OutputRecoveryWindow(string root)
    {
        // Resolved once, so a relative root is fixed against the current directory at
        // construction.
        _root = Path.GetFullPath(root);
        Title = UiText.T("输出事务恢复");
        Width = 1050;
        Height = 600;

        var layout = new DockPanel { Margin = new Thickness(10) };
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        actions.Children.Add(RefreshButton);
        actions.Children.Add(RecoverButton);
        DockPanel.SetDock(actions, Dock.Top);
        layout.Children.Add(actions);
        DockPanel.SetDock(Status, Dock.Bottom);
        layout.Children.Add(Status);

        foreach (var column in new[]
        {
            (UiText.T("状态"), nameof(RecoveryRow.State)),
            (UiText.T("阶段"), nameof(RecoveryRow.Phase)),
            (UiText.T("所有者进程"), nameof(RecoveryRow.Owner)),
            (UiText.T("原因"), nameof(RecoveryRow.Reason)),
            (UiText.T("目录"), nameof(RecoveryRow.Directory))
        })
        {
            Transactions.Columns.Add(
                new DataGridTextColumn { Header = column.Item1, Binding = new Binding(column.Item2) });
        }

        layout.Children.Add(Transactions);
        Content = layout;
        RefreshButton.Click += async (_, _) => await RefreshAsync();
        RecoverButton.Click += async (_, _) => await RecoverSelectedAsync();
        Transactions.SelectionChanged += (_, _) => RefreshButtons();
        Loaded += async (_, _) => await RefreshAsync();
        Closing += (_, args) =>
        {
            // A close while busy is refused. Cancellation is requested, and the user must close
            // again after the current operation ends.
            if (!_busy) return;
            args.Cancel = true;
            _cancellation.Cancel();
            Status.Text = UiText.T("等待当前事务结束后停止；完成后可关闭。");
        };
        Closed += (_, _) => _cancellation.Dispose();
    }

    public async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        RefreshButtons();
        try
        {
            // Inspection takes no token, so a close request does not interrupt a refresh.
            var inspection = await Task.Run(() => OutputTransactionRecovery.Inspect(_root));
            Transactions.ItemsSource = inspection.Transactions.Select(
                state => new RecoveryRow(state)).ToArray();
            Status.Text = UiText.F($"只读检查：{inspection.Transactions.Count} 项；可恢复 {inspection.Transactions.Count(item => item.CanRecover)} 项。")
                + (inspection.Truncated ? UiText.T("已达1000项读取上限。")
                : UiText.T("活跃、未知或需核查目录保留。载入不会自动恢复。"));
        }
        catch (Exception ex)
        {
            Status.Text = UiText.T("读取失败：") + ex.Message;
        }
        finally
        {
            _busy = false;
            RefreshButtons();
        }
    }

    public async Task RecoverSelectedAsync()
    {
        if (_busy) return;
        // Only selected rows that can recover contribute ids, and their TransactionId is read as
        // present.
        var ids = Transactions.SelectedItems.Cast<RecoveryRow>()
            .Where(row => row.Source.CanRecover)
            .Select(row => row.Source.TransactionId!.Value)
            .ToArray();
        // With nothing recoverable selected, no work starts and the busy state is not entered.
        if (ids.Length == 0) return;
        _busy = true;
        RefreshButtons();
        try
        {
            var result = await Task.Run(() =>
                OutputTransactionRecovery.Recover(_root, ids, _cancellation.Token));
            // Re-inspecting after recovery shows the state on disk instead of inferring it from
            // the recovery result.
            Transactions.ItemsSource = (await Task.Run(() =>
                OutputTransactionRecovery.Inspect(_root))).Transactions
                .Select(state => new RecoveryRow(state)).ToArray();
            // One line per item. Any status other than the three known ones is shown as a recovery
            // failure.
            Status.Text = string.Join(Environment.NewLine, result.Items.Select(item =>
                (item.Status switch
                {
                    "Recovered" => UiText.T("已恢复"),
                    "AlreadyAbsent" => UiText.T("已不存在"),
                    "Protected" => UiText.T("受保护，未处理"),
                    _ => UiText.T("恢复失败")
                }) + "：" + item.Reason));
        }
        catch (OperationCanceledException)
        {
            Status.Text = UiText.T("已停止后续事务；请刷新核对已处理结果。");
        }
        catch (Exception ex)
        {
            Status.Text = UiText.T("恢复失败，未宣称完成：") + ex.Message;
        }
        finally
        {
            _busy = false;
            RefreshButtons();
        }
    }

    private void RefreshButtons()
    {
        RefreshButton.IsEnabled = !_busy;
        // Recover needs an idle window, no requested cancellation and at least one recoverable row
        // in the selection.
        RecoverButton.IsEnabled = !_busy && !_cancellation.IsCancellationRequested
            && Transactions.SelectedItems.Cast<RecoveryRow>().Any(row => row.Source.CanRecover);
    }

    /// <summary>
    /// Read-only grid projection of a transaction state. Unknown states show as unknown and kept;
    /// unknown phases show their raw value.
    /// </summary>
    public sealed class RecoveryRow(OutputTransactionState source)
    {
        public OutputTransactionState Source { get; } = source;
        public string State => Source.State switch
        {
            "Active" => UiText.T("活跃，受保护"),
            "Recoverable" => UiText.T("可恢复"),
            "NeedsReview" => UiText.T("需核查"),
            "Quarantined" => UiText.T("历史隔离"),
            _ => UiText.T("未知，保留")
        };
        public string Phase => Source.Phase switch
        {
            "Staging" => UiText.T("暂存"),
            "Prepared" => UiText.T("准备提交"),
            "Committing" => UiText.T("提交中断"),
            "Committed" => UiText.T("已提交待清理"),
            _ => Source.Phase
        };
        public int? Owner => Source.OwnerProcessId;
        public string Reason => Source.Reason;
        public string Directory => Source.Directory;
    }
}
