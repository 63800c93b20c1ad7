/*
 * Shows the link items of an inspection result that already carries link data in a read-only grid,
 * and saves that result as a JSON report through PdfLinkInspector.SaveReport. The constructor
 * builds the layout, fills the grid and status line once, and wires the export button. After that,
 * only the status text changes, after each export attempt.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Lists the links of a link inspection (page, kind, action, target and visible bounds) and exports
/// them as the inspector's JSON report. The source PDF is not changed.
/// </summary>
public sealed class PdfLinkWindow : Window
{
    private readonly PdfInspectionResult _result;
    public DataGrid ItemsGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 380 };
    public Button ExportButton { get; } = new() { Content = UiText.T("导出链接JSON报告…"), Margin = new Thickness(4) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public PdfLinkWindow(PdfInspectionResult result, string? password = null)
    {
        // A result without link data can be neither listed nor exported, so construction fails at
        // once instead of showing an empty grid.
        if (result.Links is null) throw new ArgumentException(UiText.T("请先执行链接探测。"));
        _result = result;
        Title = UiText.T("PDF链接清单"); Width = 1000; Height = 560; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.T("清单显示页号、类型、动作、目标及可见范围；坐标为可见页左下角PDF点。链接不会被打开。"), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(ExportButton); root.Children.Add(Status); root.Children.Add(ItemsGrid);
        Content = root;
        ItemsGrid.ItemsSource = result.Links.Items;
        Status.Text = UiText.F($"{result.Links.Items.Count}项，已完成{result.InspectedPageCount}页；{(result.Partial ? UiText.T("部分结果：") + result.StopReason : UiText.T("所选范围完整"))}。");
        ExportButton.Click += async (_, _) =>
        {
            // The suggested name is the source name without its extension plus "-links.json", so
            // "report.pdf" gives "report-links.json".
            var dialog = new SaveFileDialog { Filter = UiText.T("链接JSON报告|*.json"), FileName = Path.GetFileNameWithoutExtension(result.Path) + "-links.json" };
            if (dialog.ShowDialog(this) != true) return;
            // The report is written on a thread-pool thread so the window stays responsive; any
            // exception from writing ends up as its message in the status line.
            try { await Task.Run(() => PdfLinkInspector.SaveReport(dialog.FileName, _result)); Status.Text = UiText.T("已导出链接报告。"); }
            catch (Exception exception) { Status.Text = exception.Message; }
        };
    }
}
