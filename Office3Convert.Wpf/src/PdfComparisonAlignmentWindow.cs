/*
 * Runs PdfComparisonAlignment on a chosen report file in the background, writing into the given
 * output directory, and lists the page pairs it returns. Only one run happens at a time: _cancel
 * is non-null exactly while a run is active. During a run Run and Browse are disabled, Cancel is
 * enabled, and closing the window cancels the run instead of closing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Picks an existing PDF comparison report and runs the page alignment check on it; the aligned
/// pairs are written to a new folder under the output directory and listed here.
/// </summary>
public sealed class PdfComparisonAlignmentWindow : Window
{
    private readonly string _output;
    /// <summary>
    /// Non-null only during a run; the finally block in RunAsync disposes it and sets it back to
    /// null.
    /// </summary>
    private CancellationTokenSource? _cancel;
    public TextBox ReportText { get; } = new() { Width = 520, Margin = new Thickness(4) };
    public Button BrowseButton { get; } = new() { Content = UiText.T("选择比较报告…"), Margin = new Thickness(4) };
    public Button RunButton { get; } = new() { Content = UiText.T("生成对齐辅助"), Margin = new Thickness(4) };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消当前操作"), Margin = new Thickness(4), IsEnabled = false };
    public DataGrid PairsGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 320 };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public PdfComparisonAlignmentWindow(string outputDirectory)
    {
        _output = outputDirectory;
        Title = UiText.T("PDF比较页对齐辅助"); Width = 1000; Height = 560; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.T("读取PDF比较生成的报告（schema1，最多40页），按文字和图像为新旧页配对并估计平移。结果写入输出目录下的新文件夹，原报告保留。"), TextWrapping = TextWrapping.Wrap });
        var row = new WrapPanel(); row.Children.Add(ReportText); row.Children.Add(BrowseButton); row.Children.Add(RunButton); row.Children.Add(CancelButton); root.Children.Add(row);
        root.Children.Add(Status); root.Children.Add(PairsGrid);
        Content = root;
        BrowseButton.Click += (_, _) => { var dialog = new OpenFileDialog { Filter = UiText.T("比较报告|*.json") }; if (dialog.ShowDialog(this) == true) ReportText.Text = dialog.FileName; };
        RunButton.Click += async (_, _) => await RunAsync();
        CancelButton.Click += (_, _) => _cancel?.Cancel();
        // While a run is active, the close is refused and the run is cancelled; the user closes
        // again once it has ended.
        Closing += (_, e) => { if (_cancel is not null) { e.Cancel = true; _cancel.Cancel(); } };
    }

    private async Task RunAsync()
    {
        // A second start while a run is in progress is ignored.
        if (_cancel is not null) return;
        var report = ReportText.Text.Trim();
        // Both the report path and the output directory are required before any state changes.
        if (report.Length == 0 || string.IsNullOrWhiteSpace(_output)) { Status.Text = UiText.T("请选择比较报告并设置输出目录。"); return; }
        _cancel = new CancellationTokenSource(); RunButton.IsEnabled = BrowseButton.IsEnabled = false; CancelButton.IsEnabled = true;
        try
        {
            // The token is copied to a local before the background call, because the finally block
            // nulls the field.
            var token = _cancel.Token;
            // The permission check is inside the try, so a refusal shows in the status line and
            // the buttons are restored.
            IndependentContentPermissions.DemandPdfAlignment(_output);
            var result = await Task.Run(() => PdfComparisonAlignment.Create(report, _output, token), token);
            // The grid shows the pairs of the returned report, with columns generated from their
            // properties.
            PairsGrid.ItemsSource = result.Report.Pairs;
            Status.Text = UiText.T("已生成：") + result.Directory;
        }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消，未提交输出。"); }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally { _cancel.Dispose(); _cancel = null; RunButton.IsEnabled = BrowseButton.IsEnabled = true; CancelButton.IsEnabled = false; }
    }
}
