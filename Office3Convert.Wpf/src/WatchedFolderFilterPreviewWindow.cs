/*
 * Shows the result of a watched-folder filter preview. The layout has a summary of counts, an
 * export button, a grid of candidate files, and up to 20 issue lines at the bottom. When a spec is
 * passed in, the constructor captures a report once through
 * WatchedFolderPreviewReportWriter.Capture, and ExportReport later writes that stored report.
 * Without a spec, the export button is disabled and ExportReport throws InvalidOperationException.
 * The export button is registered by name in the window's own name scope.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class WatchedFolderFilterPreviewWindow : Window
{
    /// <summary>
    /// The report is captured once in the constructor, so every export writes this same object
    /// rather than a newly captured one.
    /// </summary>
    private readonly WatchedFolderPreviewReport? _report;

    public WatchedFolderFilterPreview Preview { get; }

    /// <summary>
    /// Passes along whatever Export returns. With no stored report, the throw happens before Export
    /// is reached.
    /// </summary>
    public string? ExportReport(string path) =>
        WatchedFolderPreviewReportWriter.Export(
            _report ?? throw new InvalidOperationException(UiText.T("预览没有绑定筛选配置，请重新预览。")),
            path);

    public WatchedFolderFilterPreviewWindow(
        WatchedFolderFilterPreview preview,
        WatchedFolderSpec? spec = null)
    {
        _report = spec is null ? null :
            WatchedFolderPreviewReportWriter.Capture(spec, preview);
        // The name scope must exist before the RegisterName call for the export button.
        NameScope.SetNameScope(this, new System.Windows.NameScope());
        Preview = preview;
        Title = UiText.T("监视筛选元数据预览");
        Width = 950;
        Height = 550;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowUsability.Attach(this);
        var panel = new DockPanel { Margin = new Thickness(14) };
        Content = panel;
        // CandidateCount can differ from the number of displayed items. For example, 40 candidates
        // with 3 shown, 2 of which match, produce those three numbers. When the preview is
        // Partial, a warning that the list is incomplete is appended.
        var summary = new TextBlock
        {
            Text = UiText.F($"本操作候选{preview.CandidateCount}项；展示{preview.Items.Count}项，匹配{preview.Items.Count(item => item.Matches)}项。")
                + (preview.Partial ? UiText.T("预览达到展示限制，不能视为完整清单。") : "")
                + UiText.T("仅核对文件名、大小和修改时间；尚未启动转换。输出子树和重解析目录仍排除。"),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(summary, Dock.Top);
        panel.Children.Add(summary);
        // Only the first 20 issues are listed, one "Code：Path" per line. Further issues are not
        // shown, and MaxHeight limits the block to 100 units.
        var alerts = new TextBlock
        {
            Text = string.Join("\n",
                preview.Issues.Take(20).Select(issue => issue.Code + "：" + issue.Path)),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 100
        };
        // Docking order sets the layout. The summary goes to the top, the alerts to the bottom,
        // and the export button to the top under the summary. The grid, added last, fills the
        // rest.
        DockPanel.SetDock(alerts, Dock.Bottom);
        panel.Children.Add(alerts);
        var export = new Button
        {
            Name = "WatchExportPreviewReportButton",
            Content = UiText.T("导出只读JSON报告"),
            IsEnabled = _report is not null,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 8, 0, 8)
        };
        export.Click += (_, _) =>
        {
            var dialog = new SaveFileDialog
            {
                Title = UiText.T("导出当前筛选预览报告"),
                Filter = UiText.T("只读预览报告|*.json"),
                FileName = "watch-filter-preview.json"
            };
            // ShowDialog returns false or null when the dialog is cancelled or closed, and in that
            // case nothing is written.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            // Export errors are shown in a warning box so they do not escape the click handler.
            // The returned string is not used here.
            try
            {
                ExportReport(dialog.FileName);
            }
            catch (Exception error)
            {
                MessageBox.Show(
                    this,
                    error.Message,
                    UiText.T("报告导出失败"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        };
        RegisterName(export.Name, export);
        DockPanel.SetDock(export, Dock.Top);
        panel.Children.Add(export);
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            ItemsSource = preview.Items
        };
        // Each column binds by property name on the preview item type and takes an equal star
        // share of the grid width.
        foreach (var column in new[]
        {
            (Header: UiText.T("相对文件名"), Binding: "RelativePath"),
            (Header: UiText.T("字节数"), Binding: "Bytes"),
            (Header: UiText.T("修改时间（UTC）"), Binding: "ModifiedAt"),
            (Header: UiText.T("匹配"), Binding: "Matches"),
            (Header: UiText.T("结果"), Binding: "Reason")
        })
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Header,
                Binding = new System.Windows.Data.Binding(column.Binding),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        }
        panel.Children.Add(grid);
    }
}
