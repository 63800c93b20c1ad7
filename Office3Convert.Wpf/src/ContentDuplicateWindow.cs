using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Lists the groups of queued files with identical content and lets the user tick the members to
/// remove. The removal lease taken on confirmation keeps the files unchanged until the caller has
/// removed them and disposes this window.
/// </summary>
public sealed class ContentDuplicateWindow : Window, IDisposable
{
    private readonly string[] _paths;
    private readonly CancellationTokenSource _cancel;
    private ContentDuplicateScan? _scan;
    private IDisposable? _lease;
    private bool _busy;
    public ObservableCollection<ContentDuplicateRow> Rows { get; } = new();
    public IReadOnlyList<string> RemovedPaths { get; private set; } = Array.Empty<string>();
    public DataGrid Grid { get; } = new() { AutoGenerateColumns = false, CanUserAddRows = false, Height = 320 };
    public Button RemoveButton { get; } = new() { Content = UiText.T("从队列移除勾选项"), Margin = new Thickness(4), IsEnabled = false };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消"), Margin = new Thickness(4) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public ContentDuplicateWindow(string[] paths, CancellationToken token)
    {
        _paths = paths;
        // A linked source lets the Cancel button stop this window's work without cancelling the
        // caller's token, while the caller's token still stops it.
        _cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        Title = UiText.T("内容查重"); Width = 900; Height = 520; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.T("按完整内容SHA-256查找队列中的重复文件。只从队列移除，磁盘文件保留；每组至少保留一项。"), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(Status);
        Grid.Columns.Add(new DataGridCheckBoxColumn { Header = UiText.T("移除"), Binding = new System.Windows.Data.Binding(nameof(ContentDuplicateRow.Remove)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("组"), Binding = new System.Windows.Data.Binding(nameof(ContentDuplicateRow.Group)), IsReadOnly = true });
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("字节"), Binding = new System.Windows.Data.Binding(nameof(ContentDuplicateRow.Bytes)), IsReadOnly = true });
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("路径"), Binding = new System.Windows.Data.Binding(nameof(ContentDuplicateRow.Path)), IsReadOnly = true });
        Grid.ItemsSource = Rows;
        root.Children.Add(Grid);
        var buttons = new WrapPanel(); buttons.Children.Add(RemoveButton); buttons.Children.Add(CancelButton); root.Children.Add(buttons);
        Content = root;
        RemoveButton.Click += async (_, _) => await ConfirmAsync();
        // While a scan or lease request runs, Cancel only asks it to stop. A later click, once it
        // has stopped, closes the window.
        CancelButton.Click += (_, _) => { if (_busy) _cancel.Cancel(); else Close(); };
        Loaded += async (_, _) => await ScanAsync();
        // Closing is refused while work runs and cancellation is requested instead, so the user
        // has to close again after it ends.
        Closing += (_, e) => { if (_busy) { e.Cancel = true; _cancel.Cancel(); } };
    }

    private async Task ScanAsync()
    {
        _busy = true;
        try
        {
            var progress = new Progress<ContentDuplicateProgress>(p => Status.Text = UiText.F($"已读取{p.CompletedFiles}/{p.TotalFiles}个文件，{p.ReadBytes}字节。"));
            _scan = await ContentDuplicateDetector.ScanAsync(_paths, _cancel.Token, progress);
            // Group numbers start at 1 and follow the order of _scan.Groups. Every member of one
            // group shows the same number.
            int group = 0;
            foreach (var duplicate in _scan.Groups)
            {
                group++;
                foreach (var file in duplicate.Files) Rows.Add(new ContentDuplicateRow { Group = group, Bytes = file.Length, Path = file.Path });
            }
            Status.Text = _scan.Groups.Count == 0 ? UiText.T("未发现内容重复的文件。") : UiText.F($"发现{_scan.Groups.Count}组重复，请勾选要移除的队列项。");
            RemoveButton.IsEnabled = _scan.Groups.Count > 0;
        }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消。"); }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// The ticked paths are revalidated under a read lease that stays held until Dispose, so the
    /// caller removes exactly the files that were checked.
    /// </summary>
    private async Task ConfirmAsync()
    {
        // Clicks are ignored while a scan or lease request runs, and after a scan that failed or
        // was cancelled.
        if (_busy || _scan is null) return;
        // The pending edit is committed so a box ticked just before the click is still counted.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        var remove = Rows.Where(row => row.Remove).Select(row => row.Path).ToArray();
        if (remove.Length == 0) { Status.Text = UiText.T("请先勾选要移除的队列项。"); return; }
        _busy = true; RemoveButton.IsEnabled = false;
        try
        {
            _lease = await ContentDuplicateDetector.AcquireRemovalLeaseAsync(_scan, remove, _cancel.Token);
            RemovedPaths = remove;
            // _busy is cleared before DialogResult because setting it closes the window, and the
            // Closing handler would refuse the close and cancel while _busy is true.
            _busy = false;
            DialogResult = true;
        }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消。"); }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally { _busy = false; RemoveButton.IsEnabled = _scan.Groups.Count > 0; }
    }

    public void Dispose()
    {
        // The lease is released only here, so the caller must dispose this window after it has
        // removed RemovedPaths. A second call finds _lease already null.
        _lease?.Dispose(); _lease = null;
        _cancel.Dispose();
    }
}
