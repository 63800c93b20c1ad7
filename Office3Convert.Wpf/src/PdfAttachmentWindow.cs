/*
 * Shows a modal window that lists a PDF's attachments and lets the user choose exportable ones.
 * When the window loads, a worker inspection runs in attachment mode and its listing fills the
 * grid. Applying stores the chosen indices with the listing's source hash in Selection, then
 * closes with a true result. A single CancellationTokenSource is cancelled on close, and it is
 * disposed by whichever finishes last: the Closed handler or the load.
 */
using Office3Convert.Core;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Office3Convert.Wpf;

public sealed class PdfAttachmentRow
{
    /// <summary>
    /// Bound two-way to the checkbox column.
    /// </summary>
    public bool Selected { get; set; }
    public PdfAttachmentInfo Info { get; }
    public PdfAttachmentRow(PdfAttachmentInfo info) => Info = info;
}

public sealed class PdfAttachmentWindow : Window
{
    private readonly string _path;
    private readonly string? _password;
    /// <summary>
    /// Stays null unless a complete, readable listing was loaded, which blocks ApplySelection.
    /// </summary>
    private PdfAttachmentListing? _listing;
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Set in the load's finally block, so the Closed handler knows whether it can dispose the
    /// token source.
    /// </summary>
    private bool _loadComplete;
    public PdfAttachmentOptions? Selection { get; private set; }
    public ObservableCollection<PdfAttachmentRow> Rows { get; } = [];
    public DataGrid Grid { get; } = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, ItemsSource = null };
    public Button ApplyButton { get; } = new() { Content = UiText.T("使用所选附件"), IsEnabled = false, MinWidth = 100, Margin = new Thickness(6) };
    public TextBlock Status { get; } = new() { Text = UiText.T("正在读取附件元数据…"), TextWrapping = TextWrapping.Wrap };

    public PdfAttachmentWindow(string path, string? password)
    {
        _path = path; _password = password; Title = UiText.T("PDF附件清单与选择"); Width = 850; Height = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(12) };
        Content = root;
        TextBlock help = new() { Text = UiText.T("默认不选择。导出保留附件字节，使用安全编号文件名。大小是PDF中的声明值，实际大小与SHA256见导出清单。未知类型或不支持编码不能导出。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,8) };
        DockPanel.SetDock(help, Dock.Top); root.Children.Add(help);
        StackPanel footer = new();
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        footer.Children.Add(Status);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        Button cancel = new() { Content = UiText.T("取消"), IsCancel = true, MinWidth = 80, Margin = new Thickness(6) };
        buttons.Children.Add(ApplyButton);
        buttons.Children.Add(cancel);
        footer.Children.Add(buttons);
        Grid.ItemsSource = Rows;
        Grid.Columns.Add(new DataGridCheckBoxColumn { Header = UiText.T("选择"), Binding = new Binding("Selected") { Mode = BindingMode.TwoWay } });
        foreach ((string header, string bindingPath) in new[] { (UiText.T("序号"), "Info.Index"), (UiText.T("名称"), "Info.Name"), (UiText.T("声明字节"), "Info.DeclaredBytes"), (UiText.T("类型"), "Info.Type"), (UiText.T("可导出"), "Info.Exportable"), (UiText.T("限制"), "Info.Reason") }) Grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(bindingPath), IsReadOnly = true });
        root.Children.Add(Grid);
        ApplyButton.Click += (_, _) => ApplySelection();
        Loaded += async (_, _) => await LoadAsync();
        // Disposes here only if loading has finished; otherwise LoadAsync disposes it once the
        // worker returns.
        Closed += (_, _) => { _cancel.Cancel(); if (_loadComplete) _cancel.Dispose(); };
    }

    private async Task LoadAsync()
    {
        try
        {
            PdfInspectionResult result = await PdfInspectionWorker.InspectAsync(_path, _password, new PdfInspectionOptions { Mode = PdfInspectionMode.Attachments }, _cancel.Token, null, null);
            // Skips UI updates if the window closed while the worker was running.
            if (_cancel.IsCancellationRequested) return;
            // Partial or unreadable results are rejected as a whole, so no truncated list is
            // offered for selection.
            if (result.Partial || !result.Readable || result.Attachments is null) { Status.Text = UiText.T("附件读取失败或达到限制：") + result.StopReason; return; }
            _listing = result.Attachments;
            foreach (PdfAttachmentInfo item in _listing.Items) Rows.Add(new PdfAttachmentRow(item));
            Status.Text = UiText.F($"共{Rows.Count}项；勾选后确认，只保存选择。");
            ApplyButton.IsEnabled = Rows.Count > 0;
        }
        catch (Exception) { if (!_cancel.IsCancellationRequested) Status.Text = UiText.T("附件读取失败，请核对文件、Worker或密码。"); }
        finally { _loadComplete = true; if (!IsVisible) _cancel.Dispose(); }
    }

    private void ApplySelection()
    {
        // Commits pending checkbox edits so the Selected values are current.
        Grid.CommitEdit(DataGridEditingUnit.Cell, true); Grid.CommitEdit(DataGridEditingUnit.Row, true);
        PdfAttachmentRow[] selected = Rows.Where(row => row.Selected).ToArray();
        // A single non-exportable row rejects the whole selection instead of being dropped
        // silently.
        if (_listing is null || selected.Length == 0 || selected.Any(row => !row.Info.Exportable)) { Status.Text = UiText.T("请明确选择可导出的附件；不会自动扩大选择。"); return; }
        // The listing's hash ties the chosen indices to the file that was inspected.
        Selection = new PdfAttachmentOptions { Indices = selected.Select(row => row.Info.Index).ToArray(), SourceSha256 = _listing.SourceSha256 };
        // Setting DialogResult closes a window shown with ShowDialog.
        DialogResult = true;
    }
}
