/*
 * Searches one PDF for a text by running PdfInspectionWorker in Search mode with context, then
 * lists the hits and names pages that had no native text. The window keeps the input path,
 * optional password and worker path for its lifetime and drops the password when closed. Only one
 * search runs at a time, tracked through _cancel. Before hits are shown, the listing is checked
 * against the input path with PdfTextSearchInspector.RequireCurrentSource; if that throws, the
 * status shows its message instead of hits.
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
/// Finds a text in one PDF through the inspection worker (Search mode) and lists each hit with its
/// page, offset and context. Pages without native text are named, since they cannot be searched.
/// </summary>
public sealed class PdfTextSearchWindow : Window
{
    private readonly string _input; private readonly string? _workerPath; private string? _password;
    private CancellationTokenSource? _cancel; private bool _closing;
    public TextBox QueryText { get; } = new() { Width = 320, Margin = new Thickness(4) };
    public CheckBox MatchCaseCheck { get; } = new() { Content = UiText.T("区分大小写"), Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
    public Button SearchButton { get; } = new() { Content = UiText.T("查找"), Margin = new Thickness(4), IsDefault = true };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消"), Margin = new Thickness(4), IsEnabled = false };
    public DataGrid HitsGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 380 };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public PdfTextSearchWindow(string input, string? password, string? workerPath)
    {
        _input = input; _password = password; _workerPath = workerPath;
        Title = UiText.T("全文查找与定位：") + System.IO.Path.GetFileName(input); Width = 900; Height = 560; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        var row = new WrapPanel(); row.Children.Add(QueryText); row.Children.Add(MatchCaseCheck); row.Children.Add(SearchButton); row.Children.Add(CancelButton); root.Children.Add(row);
        root.Children.Add(Status); root.Children.Add(HitsGrid);
        Content = root;
        SearchButton.Click += async (_, _) => await SearchAsync();
        CancelButton.Click += (_, _) => _cancel?.Cancel();
        // Same deferral as in a running search: the close waits for cancellation, and
        // SearchAsync's finally closes the window once _cancel is null.
        Closing += (_, e) => { if (_cancel is not null) { e.Cancel = true; _closing = true; _cancel.Cancel(); } };
        Closed += (_, _) => _password = null;
    }

    private async Task SearchAsync()
    {
        // Re-entry guard: a click while a search runs, or any click after a close was requested,
        // does nothing.
        if (_cancel is not null || _closing) return;
        try { PdfTextSearchInspector.ValidateQuery(QueryText.Text); }
        catch (ArgumentException exception) { Status.Text = exception.Message; return; }
        _cancel = new CancellationTokenSource(); SearchButton.IsEnabled = false; CancelButton.IsEnabled = true;
        // Old hits are cleared before the run, so a failed or cancelled search leaves an empty
        // grid rather than hits from an earlier query.
        HitsGrid.ItemsSource = null;
        try
        {
            // MaxPages caps the run at 10000 pages; when the result comes back Partial, its stop
            // reason is appended to the status.
            var options = new PdfInspectionOptions { Mode = PdfInspectionMode.Search, SearchQuery = QueryText.Text, SearchMatchCase = MatchCaseCheck.IsChecked == true, SearchIncludeContext = true, MaxPages = 10000 };
            var result = await PdfInspectionWorker.InspectAsync(_input, _password, options, _cancel.Token, null, _workerPath);
            // A result without a search listing becomes an error carrying the worker's stop
            // reason, which the general catch below shows.
            if (result.Search is not { } listing) throw new InvalidOperationException(UiText.T("查找未完成：") + result.StopReason);
            PdfTextSearchInspector.RequireCurrentSource(_input, listing);
            HitsGrid.ItemsSource = listing.Hits.Select(hit => new { hit.Sequence, hit.Page, hit.Offset, hit.Context }).ToArray();
            Status.Text = UiText.F($"{listing.Hits.Count}处命中，已完成{result.InspectedPageCount}页") + (result.Partial ? UiText.T("（部分结果：") + result.StopReason + "）" : "") +
                (listing.NoNativeTextPages.Count > 0 ? UiText.T("；无原生文字页：") + string.Join(",", listing.NoNativeTextPages) : "");
        }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消。"); }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally { _cancel.Dispose(); _cancel = null; SearchButton.IsEnabled = true; CancelButton.IsEnabled = false; if (_closing) Close(); }
    }
}
