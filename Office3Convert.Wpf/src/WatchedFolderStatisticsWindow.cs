/*
 * Shows read-only statistics for one watched-folder profile in a window built entirely in code: a
 * header with explanatory text, refresh and cancel buttons, a summary text block and a record
 * grid. RefreshAsync runs when the window loads and on each refresh click. It reads a snapshot on
 * a thread-pool task, either for the whole profile group or for the profile's spec alone, then
 * fills the grid and summary. The cancel button, the Closed handler and the running read share one
 * CancellationTokenSource, which exists only during a read. The _closed flag keeps a late result
 * or error from touching the window.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Office3Convert.Core;

namespace Office3Convert.Wpf
{
    /// <summary>Background, cancelable statistics for one watched-folder profile.</summary>
    public sealed class WatchedFolderStatisticsWindow : Window
    {
        private readonly WatchedFolderProfile _profile;
        /// <summary>
        /// Chooses the reader: true calls ReadGroupProfile with the whole profile, false calls Read
        /// with only its Spec.
        /// </summary>
        private readonly bool _grouped;
        private readonly TextBlock _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
        private readonly DataGrid _records = new DataGrid
        {
            IsReadOnly = true,
            CanUserAddRows = false,
            AutoGenerateColumns = false,
            EnableRowVirtualization = true
        };
        private readonly Button _refresh = new Button { Name = "WatchStatsRefreshButton", Content = UiText.T("刷新统计"), Margin = new Thickness(6) };
        /// <summary>
        /// Created at the start of each read and disposed and nulled in its finally block, so the
        /// null-conditional Cancel calls do nothing when no read is running.
        /// </summary>
        private CancellationTokenSource _cancel;
        private bool _closed;

        public WatchedFolderStatisticsWindow(WatchedFolderProfile profile, bool grouped = true)
        {
            _profile = profile;
            _grouped = grouped;
            Title = Core.UiText.T("监视统计 · ") + profile.Name;
            Width = 1100; Height = 650; WindowUsability.Attach(this);
            // RegisterName needs a name scope on this window, and there is no XAML to supply one,
            // so the buttons and grid get their names only through this scope.
            NameScope.SetNameScope(this, new NameScope());
            var panel = new DockPanel { Margin = new Thickness(12) };
            Content = panel;
            var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
            header.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = UiText.T(
                "当前配置已记录的执行尝试；成功、失败、取消、跳过分别统计。耗时是报告记录的处理时间之和，可能包括等待，不是监视总时长。\n" +
                "按输入/输出目录、转换参数和Worker模式归档；名称、筛选条件变化不会清空旧记录。旧收据只保留每个文件的最新结果，不能还原历史总次数或耗时。只读查看不会启动监视、重试或转换。") });
            var buttons = new WrapPanel();
            header.Children.Add(buttons);
            buttons.Children.Add(_refresh); RegisterName(_refresh.Name, _refresh);
            var cancelRead = new Button { Name = "WatchStatsCancelButton", Content = UiText.T("取消读取"), Margin = new Thickness(6) };
            buttons.Children.Add(cancelRead);
            RegisterName(cancelRead.Name, cancelRead);
            cancelRead.Click += (_, _) => _cancel?.Cancel();
            header.Children.Add(_summary);

            // Each pair holds the column header text and the binding path into the record items.
            string[][] columns =
            {
                new[] { UiText.T("结果"), "Status" }, new[] { UiText.T("耗时毫秒"), "DurationMs" },
                new[] { UiText.T("开始时间"), "StartedAt" }, new[] { UiText.T("结束时间"), "FinishedAt" },
                new[] { UiText.T("源文件"), "InputFile" }, new[] { UiText.T("报告路径"), "ReportPath" },
                new[] { UiText.T("批次ID"), "BatchId" }, new[] { UiText.T("未核验原因"), "Issue" }
            };
            foreach (var item in columns)
            {
                _records.Columns.Add(new DataGridTextColumn { Header = item[0], Binding = new Binding(item[1]), MaxWidth = 350 });
            }
            _records.Name = "WatchStatsRecords"; RegisterName(_records.Name, _records);
            panel.Children.Add(_records);
            // RefreshTask holds the latest call's task; while a read is running, the new call
            // returns at once because of the IsWorking guard.
            _refresh.Click += (_, _) => RefreshTask = RefreshAsync();
            Loaded += (_, _) => RefreshTask = RefreshAsync();
            // Cancels any running read; the flag makes its result or error be discarded instead of
            // shown.
            Closed += (_, _) => { _closed = true; _cancel?.Cancel(); };
        }

        public bool IsWorking { get; private set; }
        public WatchedFolderStatisticsSnapshot Snapshot { get; private set; }
        public System.Threading.Tasks.Task RefreshTask { get; private set; }

        public async System.Threading.Tasks.Task RefreshAsync()
        {
            // Allows only one read at a time and no new read once the window has closed.
            if (IsWorking || _closed) return;
            // Clears the old snapshot and grid first, so a failed or running read never leaves
            // stale data on screen.
            IsWorking = true; _refresh.IsEnabled = false; Snapshot = null;
            _records.ItemsSource = null;
            _summary.Text = UiText.T("正在读取统计和核对报告…");
            _cancel = new CancellationTokenSource();
            try
            {
                var token = _cancel.Token;
                // The token is copied before the lambda so the worker never reads the _cancel
                // field, which the finally block nulls.
                var result = await System.Threading.Tasks.Task.Run(() => _grouped
                    ? WatchedFolderStatistics.ReadGroupProfile(_profile, token)
                    : WatchedFolderStatistics.Read(_profile.Spec, token));
                // The window may have closed while the worker ran; its result is then dropped.
                if (_closed) return;
                Snapshot = result;
                _records.ItemsSource = result.Records;
                _summary.Text = UiText.F($"已核验：成功{result.Succeeded}，失败{result.Failed}，取消{result.Canceled}，跳过{result.Skipped}；已知耗时合计{result.KnownDurationMs}毫秒。\n") +
                    UiText.F($"最新去重收据：成功{Count(result.LatestSucceededReceipts)}，失败{Count(result.LatestFailedReceipts)}；旧/未关联收据{Count(result.UnlinkedReceipts)}（历史次数与耗时未知）。\n") +
                    UiText.F($"{(result.Partial ? UiText.T("部分数据，不能视为完整历史。") : UiText.T("当前索引核验完成；未记录的历史不在统计范围。"))}{string.Join("；", result.Issues)}\n收据：{result.ReceiptPath}\n统计索引：{result.IndexPath}");
            }
            catch (Exception)
            {
                // Every exception from the read lands here, including any thrown after
                // cancellation, so a canceled read shows the same message as a failure.
                if (!_closed) _summary.Text = Core.UiText.T("统计无法读取，未改变监视配置或历史。请检查目录及报告是否可用。");
            }
            finally { _cancel.Dispose(); _cancel = null; IsWorking = false; _refresh.IsEnabled = true; }
        }

        /// <summary>
        /// Turns an optional count into text: 12 becomes "12" in invariant culture, and null
        /// becomes the localized unknown label.
        /// </summary>
        internal static string Count(int? value)
        {
            return value?.ToString(CultureInfo.InvariantCulture) ?? Core.UiText.T("未知");
        }
    }
}
