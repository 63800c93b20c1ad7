/*
 * Lets a user reorder, page by page, the recognized OCR lines of a workspace as blocks, confirm
 * each page's order, then save the order as JSON or export it as text. The constructor builds an
 * OcrReadingOrderDocument from the workspace, pages and attempts, and ShowPage fills the grid from
 * the original OCR result, grouping words by line. Edits live only in Blocks and the confirm
 * checkbox until Flush folds them back into _document through WithPageOrder. Flush runs before
 * each page switch and before each write. WriteAsync sets _working, disables the controls and runs
 * the store call on a worker thread with a cancellation token; a close requested during a write
 * waits until the write ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// OriginalLine is the line key from the original word geometry, Text is the joined words (possibly
/// cut short for display), and WordCount counts every word of the line.
/// </summary>
public sealed record OcrReadingBlockRow(int OriginalLine, string Text, int WordCount);

public sealed class OcrReadingOrderWindow : Window
{
    /// <summary>
    /// True from the start of WriteAsync until its finally block.
    /// </summary>
    public bool IsWorking => _working;
    public string? LastSavedPath { get; private set; }
    public string? LastExportPath { get; private set; }
    public ComboBox PageCombo { get; } = new() { Width = 100, Margin = new Thickness(4) };
    public System.Collections.ObjectModel.ObservableCollection<OcrReadingBlockRow> Blocks { get; } = [];
    public DataGrid BlocksGrid { get; } = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    public CheckBox ConfirmCheck { get; } = new() { Content = UiText.T("明确确认此页当前块顺序"), Margin = new Thickness(4) };
    public Button UpButton { get; } = new() { Content = UiText.T("所选块上移"), Margin = new Thickness(4) };
    public Button DownButton { get; } = new() { Content = UiText.T("所选块下移"), Margin = new Thickness(4) };
    public Button SaveButton { get; } = new() { Content = UiText.T("另存顺序复核JSON…"), Margin = new Thickness(4) };
    public Button ExportButton { get; } = new() { Content = UiText.T("导出顺序TXT（收费）…"), Margin = new Thickness(4) };
    public Button LoadButton { get; } = new() { Content = UiText.T("载入顺序复核…"), Margin = new Thickness(4) };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消当前写入"), Margin = new Thickness(4), IsEnabled = false };
    public TextBlock Status { get; } = new() { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
    public TextBlock QualityText { get; } = new() { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Reassigned with the result of WithPageOrder by Flush, and replaced by LoadFrom; LoadFrom
    /// restores the previous value if the loaded order fails to display.
    /// </summary>
    private OcrReadingOrderDocument _document;
    private readonly string _workspace;
    /// <summary>
    /// Stays 0 until the first ShowPage, and Flush does nothing while it is 0.
    /// </summary>
    private int _page;
    /// <summary>
    /// Raised while ShowPage or the rollback in the page handler sets the selection in code, so
    /// SelectionChanged and Flush ignore those changes.
    /// </summary>
    private bool _loading;
    private bool _working;
    /// <summary>
    /// Set when the window is closed during a write; it refuses new writes, and WriteAsync's
    /// finally then calls Close again.
    /// </summary>
    private bool _closing;
    private CancellationTokenSource? _cancel;

    public OcrReadingOrderWindow(string workspace, IReadOnlyList<int> pages, IReadOnlyDictionary<int, string> attempts)
    {
        // A full path is needed because LoadFrom compares the loaded workspace against this string
        // case-insensitively.
        _workspace = Path.GetFullPath(workspace);
        _document = OcrReadingOrderStore.Create(_workspace, pages, attempts);
        Title = UiText.T("OCR块阅读顺序复核"); Width = 920; Height = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowUsability.Attach(this);
        DockPanel root = new() { Margin = new Thickness(12) }; Content = root;
        StackPanel top = new(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiText.T("当前每个原识别行作为一个块。选择块上下移动，逐页确认后另份导出TXT；块内词内容和顺序保持。原自动正文、词框、评分和识别尝试保持。顺序JSON仅保存索引及绑定，不包含正文。"), TextWrapping = TextWrapping.Wrap });
        WrapPanel buttons = new(); top.Children.Add(buttons);
        buttons.Children.Add(new TextBlock { Text = UiText.T("物理页"), VerticalAlignment = VerticalAlignment.Center });
        buttons.Children.Add(PageCombo);
        foreach (Button b in new[] { UpButton, DownButton, SaveButton, LoadButton, ExportButton, CancelButton })
            buttons.Children.Add(b);
        top.Children.Add(ConfirmCheck); top.Children.Add(QualityText); top.Children.Add(Status);
        BlocksGrid.ItemsSource = Blocks;
        foreach (var c in new[] { (UiText.T("原识别行块"), "OriginalLine", 110), (UiText.T("原词内容"), "Text", 600), (UiText.T("词数"), "WordCount", 80) })
            BlocksGrid.Columns.Add(new DataGridTextColumn { Header = c.Item1, Binding = new System.Windows.Data.Binding(c.Item2), Width = c.Item3, CanUserSort = false });
        root.Children.Add(BlocksGrid);
        PageCombo.ItemsSource = _document.Pages.Select(p => p.Page).ToArray();
        PageCombo.SelectionChanged += (_, _) =>
        {
            // Flush keeps the outgoing page's edits before the new page is shown. On failure the
            // combo is set back to _page with _loading raised, so the handler does not run again.
            if (!_loading && !_working && PageCombo.SelectedItem is int p)
                try { Flush(); ShowPage(p); } catch (Exception ex) { Status.Text = ex.Message; _loading = true; PageCombo.SelectedItem = _page; _loading = false; }
        };
        UpButton.Click += (_, _) => MoveSelected(-1); DownButton.Click += (_, _) => MoveSelected(1);
        SaveButton.Click += (_, _) => ChooseOutput(true); ExportButton.Click += (_, _) => ChooseOutput(false);
        LoadButton.Click += (_, _) =>
        {
            if (_working) return;
            Microsoft.Win32.OpenFileDialog d = new() { Filter = UiText.T("阅读顺序JSON|*.json") };
            if (d.ShowDialog(this) == true)
                try { LoadFrom(d.FileName); } catch (Exception ex) { Status.Text = ex.Message; }
        };
        CancelButton.Click += (_, _) => _cancel?.Cancel();
        // Closing during a write cancels the token and postpones the close until WriteAsync's
        // finally.
        Closing += (_, args) => { if (_working) { args.Cancel = true; _closing = true; _cancel?.Cancel(); } };
        Closed += (_, _) => _cancel?.Dispose();
        // Shows the first requested page, so pages must not be empty.
        ShowPage(pages[0]);
    }

    private void ShowPage(int page)
    {
        PdfPerPageOcrDocument original = OcrReadingOrderStore.ReadOriginal(_document);
        OcrPageBlockOrder current = _document.Pages.Single(p => p.Page == page);
        // Original pages are indexed by page - 1, so page numbers are 1-based. Each group of words
        // sharing a Line value becomes one block.
        Dictionary<int, OcrLocatedWord[]> lines = original.Pages[page - 1].WordGeometry.Words.GroupBy(w => w.Line).ToDictionary(g => g.Key, g => g.ToArray());
        // A line number in the order that has no words in the original is rejected here, before
        // Blocks or _page change.
        if (current.OriginalLineOrder.Any(l => !lines.ContainsKey(l))) throw new InvalidDataException(UiText.T("顺序中的识别行在原结果中没有词。"));
        _loading = true; _page = page; PageCombo.SelectedItem = page; Blocks.Clear();
        // A line number in the order that has no words in the original is rejected above before any
        // state changes, and the page is not shown.
        foreach (int line in current.OriginalLineOrder)
        {
            OcrLocatedWord[] words = lines[line]; string text = string.Join(" ", words.Select(w => w.Text));
            // Text longer than 2048 characters is cut and marked for display only. Flush reads
            // only OriginalLine, so the cut never reaches the document, and WordCount still counts
            // every word.
            Blocks.Add(new(line, text.Length > 2048 ? text.Substring(0, 2048) + UiText.T("…（仅预览截短）") : text, words.Length));
        }
        ConfirmCheck.IsChecked = current.Confirmed;
        OcrQualityMetrics q = original.Pages[page - 1].Quality;
        // Mean confidence shows three decimals, so 0.91234 displays as 0.912.
        QualityText.Text = UiText.F($"原自动词数{q.WordCount} · 原平均置信度{(q.ConfidenceAvailable ? q.MeanConfidence.ToString("0.000") : UiText.T("无评分"))} · 尝试{current.AutomaticAttemptId}。排序不改变评分。");
        _loading = false;
    }
    private void Flush()
    {
        // Skipping while _loading keeps a half-filled Blocks from being written as the page order.
        if (_page > 0 && !_loading)
            _document = OcrReadingOrderStore.WithPageOrder(_document, _page, [.. Blocks.Select(b => b.OriginalLine)], ConfirmCheck.IsChecked == true);
    }
    public void MoveSelected(int direction)
    {
        // Does nothing during a write, for a direction other than -1 or 1, or when no row is
        // selected.
        if (_working || direction is not (-1 or 1) || BlocksGrid.SelectedItem is not OcrReadingBlockRow row) return;
        int old = Blocks.IndexOf(row), next = old + direction;
        // Moving the first row up gives next = -1, and moving the last row down gives next =
        // Count; both leave the order unchanged.
        if (next < 0 || next >= Blocks.Count) return;
        // Reselecting the moved row lets repeated clicks keep moving the same block.
        Blocks.Move(old, next); BlocksGrid.SelectedItem = row;
        // Editing the order invalidates an earlier confirmation for the page.
        ConfirmCheck.IsChecked = false;
    }
    public void LoadFrom(string path)
    {
        if (_working) throw new InvalidOperationException(UiText.T("当前正在写入。"));
        OcrReadingOrderDocument loaded = OcrReadingOrderStore.Load(path);
        // The loaded order must have the same workspace path, ignoring case, and the same page
        // numbers. Both page lists are sorted before comparing, so their order does not matter but
        // duplicates do.
        if (!loaded.WorkspaceDirectory.Equals(_workspace, StringComparison.OrdinalIgnoreCase)
            || !loaded.Pages.Select(p=>p.Page).OrderBy(p=>p).SequenceEqual(_document.Pages.Select(p=>p.Page).OrderBy(p=>p)))
            throw new IOException(UiText.T("顺序复核属于其他工作区或选页。"));
        OcrReadingOrderDocument previous = _document;
        _document = loaded;
        // ShowPage checks the loaded order for the current page against the original; on failure
        // _document is restored before rethrowing. Unflushed edits on the current page are
        // replaced by the loaded order.
        try { ShowPage(_page); } catch { _document = previous; throw; }
        Status.Text = UiText.T("已载入绑定原尝试的顺序复核。");
    }
    /// <summary>
    /// Saving JSON always overwrites; only export accepts another policy.
    /// </summary>
    public Task SaveToAsync(string path) => WriteAsync(path, true, OutputPathPolicy.Overwrite);
    public Task ExportToAsync(string path, OutputPathPolicy policy = OutputPathPolicy.Overwrite) => WriteAsync(path, false, policy);
    /// <summary>
    /// As a click handler this method is async void. WriteAsync catches every exception and shows
    /// it in Status. The dialog opens in the workspace's parent folder.
    /// </summary>
    private async void ChooseOutput(bool save)
    {
        if (_working) return;
        Microsoft.Win32.SaveFileDialog d = new()
        { Title = save ? UiText.T("另存独立顺序复核") : UiText.T("导出独立顺序TXT"), Filter = save ? "JSON|*.json" : "TXT|*.txt", DefaultExt = save ? ".json" : ".txt", AddExtension = true, InitialDirectory = Path.GetDirectoryName(_workspace), FileName = "ocr-reading-order" + (save ? ".json" : ".txt") };
        if (d.ShowDialog(this) == true) await WriteAsync(d.FileName, save, OutputPathPolicy.Overwrite);
    }
    private async Task WriteAsync(string path, bool save, OutputPathPolicy policy)
    {
        // _working is set before any await, so a second click cannot start a concurrent write. The
        // previous token source is disposed and replaced.
        if (_working || _closing) return; _working = true; SetControls(); _cancel?.Dispose(); _cancel = new();
        try
        {
            // Flush makes the written document include the current page's latest order and
            // confirmation. Only export calls DemandOcrWorkspace with the workspace and the target
            // folder; saving JSON does not.
            Flush(); if (!save) IndependentContentPermissions.DemandOcrWorkspace(_workspace, Path.GetDirectoryName(Path.GetFullPath(path)));
            // Save runs synchronously and is wrapped with FromResult, while export awaits
            // ExportTextAsync; Task.Run unwraps either task. The token also lets a cancel before
            // the work starts end the write.
            string written = await Task.Run<string>(() => save ? Task.FromResult(OcrReadingOrderStore.Save(_document, path, _cancel!.Token)) : OcrReadingOrderStore.ExportTextAsync(_document, path, policy, _cancel!.Token), _cancel!.Token);
            if (save) LastSavedPath = written; else LastExportPath = written;
            Status.Text = (save ? UiText.T("已另存顺序复核：") : UiText.T("已导出独立顺序TXT：")) + written;
        }
        catch(OutputAlreadyExistsException x) when (!save && policy == OutputPathPolicy.SkipExisting && File.Exists(x.OutputPath)) { Status.Text = UiText.T("已有结果已跳过：") + x.OutputPath; }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消，原结果保持。"); }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { _working = false; SetControls(); if (_closing) Close(); }
    }
    private void SetControls()
    {
        // Every editing, page and file control is disabled during a write, and Cancel is enabled
        // only then.
        PageCombo.IsEnabled = BlocksGrid.IsEnabled = ConfirmCheck.IsEnabled = UpButton.IsEnabled = DownButton.IsEnabled = SaveButton.IsEnabled = LoadButton.IsEnabled = ExportButton.IsEnabled = !_working;
        CancelButton.IsEnabled = _working;
    }
}
