/*
 * Computes a booklet page-order preview for a conversion request on a background task once the
 * window has loaded, and shows the sheet sides and the selected source pages in two grids whose
 * columns come from the row properties. Closing the window cancels a preview that is still
 * running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Read-only preview of the booklet page order that the current N-up booklet settings give for the
/// queued PDFs. Nothing is written here; the booklet itself is made by the normal batch run.
/// </summary>
public sealed class PdfBookletWindow : Window
{
    private readonly ConversionRequest _request;
    /// <summary>
    /// Cancelled and disposed when the window closes; a preview still running then ends silently
    /// through the cancellation catch.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    public DataGrid SidesGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 220 };
    public DataGrid SourcesGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 160 };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public PdfBookletWindow(ConversionRequest request)
    {
        _request = request;
        Title = UiText.T("小册子页序预览"); Width = 900; Height = 600; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.T("按当前拼版参数和页范围预览每张纸正反面的页序；空位为补白页。此处不生成PDF。"), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(Status);
        root.Children.Add(new TextBlock { Text = UiText.T("纸张正反面") }); root.Children.Add(SidesGrid);
        root.Children.Add(new TextBlock { Text = UiText.T("所选源页") }); root.Children.Add(SourcesGrid);
        Content = root;
        Loaded += async (_, _) => await PreviewAsync();
        Closed += (_, _) => { _cancel.Cancel(); _cancel.Dispose(); };
    }

    private async Task PreviewAsync()
    {
        Status.Text = UiText.T("正在读取来源…");
        try
        {
            // The planner runs off the UI thread; the same token stops a task that has not started
            // and is passed to the planner itself.
            var plan = await Task.Run(() => PdfBookletPlanner.Preview(_request, _cancel.Token), _cancel.Token);
            SidesGrid.ItemsSource = plan.Sides;
            SourcesGrid.ItemsSource = plan.Sources;
            // Each sheet has two sides, so the sheet count is half of Sides; for example, 8 sides
            // give 4 sheets.
            Status.Text = UiText.F($"{plan.SourcePageCount}源页，选中{plan.SelectedPageCount}页，补白{plan.BlankPageCount}页，共{plan.Sides.Count / 2}张纸。");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Status.Text = exception.Message; }
    }
}
