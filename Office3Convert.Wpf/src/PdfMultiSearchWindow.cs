/*
 * Runs one text query over a fixed set of PDF inputs through PdfMultiSearchService, with a
 * per-file summary grid and a grid of hits for the selected file. Progress reports and the final
 * result both go through Show, which replaces Result and rebuilds the file rows, so ShowHits reads
 * the latest snapshot by row index. A single CancellationTokenSource marks a search in progress:
 * it blocks a second search, backs the cancel button, and makes closing wait until the search has
 * unwound.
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
/// Searches one text across the selected PDFs with PdfMultiSearchService: one row per file (status,
/// hit count) and the hits of the selected file. Sources are only read.
/// </summary>
public sealed class PdfMultiSearchWindow : Window
{
    private readonly PdfMultiSearchInput[] _inputs;
    /// <summary>
    /// _cancel is non-null only while a search runs; _closing records a close requested during one,
    /// so the finally block in SearchAsync can close the window afterwards.
    /// </summary>
    private CancellationTokenSource? _cancel; private bool _closing;
    public PdfMultiSearchResult? Result { get; private set; }
    public TextBox QueryText { get; } = new() { Width = 320, Margin = new Thickness(4) };
    public CheckBox MatchCaseCheck { get; } = new() { Content = UiText.T("区分大小写"), Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
    public Button SearchButton { get; } = new() { Content = UiText.T("检索"), Margin = new Thickness(4), IsDefault = true };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消"), Margin = new Thickness(4), IsEnabled = false };
    public DataGrid FilesGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 200 };
    public DataGrid HitsGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 220 };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public PdfMultiSearchWindow(PdfMultiSearchInput[] inputs)
    {
        _inputs = inputs;
        Title = UiText.T("多文件PDF检索"); Width = 1000; Height = 640; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.F($"在{inputs.Length}份PDF的原生文字中检索；整体最多2分钟，超时的文件标为未开始。"), TextWrapping = TextWrapping.Wrap });
        var row = new WrapPanel(); row.Children.Add(QueryText); row.Children.Add(MatchCaseCheck); row.Children.Add(SearchButton); row.Children.Add(CancelButton); root.Children.Add(row);
        root.Children.Add(Status); root.Children.Add(FilesGrid); root.Children.Add(HitsGrid);
        Content = root;
        SearchButton.Click += async (_, _) => await SearchAsync();
        CancelButton.Click += (_, _) => _cancel?.Cancel();
        FilesGrid.SelectionChanged += (_, _) => ShowHits();
        // Closing mid-search is deferred: this close is refused and the search cancelled, and
        // SearchAsync's finally calls Close again once _cancel is null, when this handler lets it
        // through.
        Closing += (_, e) => { if (_cancel is not null) { e.Cancel = true; _closing = true; _cancel.Cancel(); } };
        // Passwords are dropped once the window is gone.
        Closed += (_, _) => { foreach (var input in _inputs) input.Password = null; };
    }

    private void Show(PdfMultiSearchResult result)
    {
        Result = result;
        // Rows keep the order of result.Files, which ShowHits relies on when it maps the selected
        // index back to a file; no-native-text pages become one comma-joined string such as "3,7".
        FilesGrid.ItemsSource = result.Files.Select(file => new { file.Path, file.Status, file.StopReason, Hits = file.Hits.Count, file.InspectedPages, NoNativeTextPages = string.Join(",", file.NoNativeTextPages) }).ToArray();
        Status.Text = UiText.F($"{result.Files.Count}/{_inputs.Length}份，{result.HitCount}处命中，用时{result.ElapsedMilliseconds}ms") + (result.Partial ? UiText.T("；部分结果") : "");
    }

    private void ShowHits()
    {
        var index = FilesGrid.SelectedIndex;
        // An index outside the current files, such as -1 with nothing selected, clears the hit
        // grid.
        HitsGrid.ItemsSource = Result is { } result && index >= 0 && index < result.Files.Count
            ? result.Files[index].Hits.Select(hit => new { hit.Page, hit.Offset, hit.Context }).ToArray()
            : null;
    }

    private async Task SearchAsync()
    {
        if (_cancel is not null || _closing) return;
        try { PdfTextSearchInspector.ValidateQuery(QueryText.Text); }
        catch (ArgumentException exception) { Status.Text = exception.Message; return; }
        _cancel = new CancellationTokenSource(); SearchButton.IsEnabled = false; CancelButton.IsEnabled = true;
        try
        {
            // Progress created here on the UI thread posts each report back to that thread, so
            // Show can update controls directly.
            var progress = new Progress<PdfMultiSearchResult>(Show);
            Show(await new PdfMultiSearchService().SearchAsync(_inputs, QueryText.Text, MatchCaseCheck.IsChecked == true, null, _cancel.Token, progress));
        }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消。"); }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally { _cancel.Dispose(); _cancel = null; SearchButton.IsEnabled = true; CancelButton.IsEnabled = false; if (_closing) Close(); }
    }
}
