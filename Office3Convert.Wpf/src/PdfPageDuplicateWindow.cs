/*
 * Scans a chosen range of physical pages in a single input PDF for duplicate page pairs. It lets
 * the user preview two pages side by side, tick pages to delete, and save or reopen the review as
 * JSON. Each button routes its work through Run, which lets only one action run at a time, owns
 * the one cancellation source, and clears any published selection when an action fails. The review
 * lives in _review plus DeleteRows, and Read merges the two. The source file's SHA-256 is checked
 * before a saved review is reloaded and around each preview. A successful apply publishes
 * SelectedDeletePages and SelectedSourceSha and ends the dialog with a true result. OrganizerPage
 * is a separate bindable row for one page with keep, rotation and thumbnail notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class PdfPageDuplicateWindow : Window
{
    private ConversionRequest _request;
    /// <summary>
    /// Holds the rendered preview PNGs, one subfolder per page named "p" plus the page number; it
    /// is disposed when the window closes.
    /// </summary>
    private readonly SecureTemporaryDirectory _scratch = SecureTemporaryDirectory.Create("page-duplicate-preview");
    /// <summary>
    /// Owns the registration of the two preview bitmaps; it is disposed on Closed.
    /// </summary>
    private readonly PreviewImageBudget.Scope _budget = new();
    /// <summary>
    /// _closing records a close requested during work so that Run's finally can close the window
    /// later; _accepted is set only by a successful apply and makes Run set DialogResult.
    /// </summary>
    private PdfPageDuplicateReview? _review; private CancellationTokenSource? _cancel; private bool _closing; private bool _accepted;
    public bool IsWorking { get; private set; }
    /// <summary>
    /// Stays empty until an apply succeeds, and Run resets it to empty on any failure that is not a
    /// cancellation.
    /// </summary>
    public IReadOnlyList<int> SelectedDeletePages { get; private set; } = Array.Empty<int>();
    public string? SelectedSourceSha { get; private set; }
    public TextBox PageRangeText { get; } = new() { Width = 100, Margin = new Thickness(4) };
    public DataGrid PairsGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 170 };
    public DataGrid DeleteGrid { get; } = new() { AutoGenerateColumns = true, Height = 110 };
    public ObservableCollection<PdfDuplicateDeleteRow> DeleteRows { get; } = new();
    public Button ScanButton { get; } = new() { Content = UiText.T("检查所选源页"), Margin = new Thickness(4) };
    public Button PreviewButton { get; } = new() { Content = UiText.T("预览所选两源页"), Margin = new Thickness(4) };
    public Button SaveButton { get; } = new() { Content = UiText.T("保存独立复核…"), Margin = new Thickness(4) };
    public Button LoadButton { get; } = new() { Content = UiText.T("重开独立复核…"), Margin = new Thickness(4) };
    public Button ApplyButton { get; } = new() { Content = UiText.T("明确应用勾选删除到页面计划"), Margin = new Thickness(4) };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消当前检查"), Margin = new Thickness(4) };
    public Image FirstImage { get; } = new() { Height = 280, Stretch = Stretch.Uniform }; public Image SecondImage { get; } = new() { Height = 280, Stretch = Stretch.Uniform };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public PdfPageDuplicateWindow(ConversionRequest request, int pageCount)
    {
        _request = request;
        WindowUsability.Attach(this);
        Title = UiText.T("重复源页面检查与确认");
        Width = 1100;
        Height = 780;
        // The default range starts at page 1 and ends at min(pageCount, 40): 120 pages gives
        // "1-40", and 5 pages gives "1-5".
        PageRangeText.Text = "1-" + Math.Min(pageCount, 40);
        var root = new DockPanel { Margin = new Thickness(12) };
        var panel = new StackPanel();
        DockPanel.SetDock(panel, Dock.Top);
        root.Children.Add(panel);
        panel.Children.Add(new TextBlock { Text = UiText.T("ExactContent为严格内容/资源/批注签名相同，SuspectedVisual为36DPI疑似相似，DifferentText不作为删除候选。默认全部保留；每个确认候选对至少留一页。检测和应用只修改待生成计划，原PDF保留，生成仍需另行点击。"), TextWrapping = TextWrapping.Wrap });
        var controls = new WrapPanel(); controls.Children.Add(new TextBlock { Text = UiText.T("物理源页（最多40）"), VerticalAlignment = VerticalAlignment.Center });
        foreach (FrameworkElement element in new FrameworkElement[] { PageRangeText, ScanButton, PreviewButton, SaveButton, LoadButton, ApplyButton, CancelButton }) controls.Children.Add(element);
        panel.Children.Add(controls); panel.Children.Add(Status); panel.Children.Add(PairsGrid);
        DeleteGrid.ItemsSource = DeleteRows; panel.Children.Add(DeleteGrid);
        var preview = new Grid(); preview.ColumnDefinitions.Add(new ColumnDefinition()); preview.ColumnDefinitions.Add(new ColumnDefinition());
        preview.Children.Add(FirstImage); Grid.SetColumn(SecondImage, 1); preview.Children.Add(SecondImage); root.Children.Add(preview); Content = root;
        // Clears the previous review, rows and images before awaiting, so a failed scan leaves no
        // stale pairs for Preview, Save or Apply.
        ScanButton.Click += (_, _) => Run(async token =>
        {
            _review = null;
            PairsGrid.ItemsSource = null;
            DeleteRows.Clear();
            FirstImage.Source = null;
            SecondImage.Source = null;
            // The scan gets a fresh request that copies the input, password and directories, and
            // takes the page range from the text box exactly as typed.
            var review = await PdfPageDuplicateDetector.ScanAsync(new() { Operation = ConversionOperation.DeletePdfPages, InputFiles = _request.InputFiles, InputPassword = _request.InputPassword, OutputDirectory = _request.OutputDirectory, ToolsDirectory = _request.ToolsDirectory, PageRange = PageRangeText.Text }, token);
            Load(review);
            // The three counts match Kind against its literal strings, so a pair of any other kind
            // is left out of all three.
            Status.Text = UiText.F($"已检查{_review.Pages.Count}页；严格相同{_review.Pairs.Count(pair => pair.Kind == "ExactContent")}对，疑似{_review.Pairs.Count(pair => pair.Kind == "SuspectedVisual")}对，文本不同{_review.Pairs.Count(pair => pair.Kind == "DifferentText")}对。默认未选择删除。");
        });
        PreviewButton.Click += (_, _) => Run(async token =>
        {
            if (PairsGrid.SelectedItem is not PdfPageDuplicatePair pair) throw new ArgumentException(UiText.T("请先选择源页关系。"));
            await PreviewAsync(pair, token);
        });
        ApplyButton.Click += (_, _) => Run(async token =>
        {
            var review = Read();
            // Single() throws unless the request has exactly one input. The token only stops
            // Task.Run from starting, not a Confirm already running, so cancellation is checked
            // again afterwards. The selection is published only after Confirm returns without
            // throwing.
            _ = await Task.Run(() => PdfPageDuplicateDetector.Confirm(review, _request.InputFiles.Single()), token); token.ThrowIfCancellationRequested();
            SelectedDeletePages = review.DeletePages; SelectedSourceSha = review.SourceSha256; _accepted = true;
        });
        SaveButton.Click += (_, _) => { var dialog = new SaveFileDialog { Filter = UiText.T("重复页复核|*.json"), FileName = "duplicate-page-review.json" }; if (dialog.ShowDialog(this) == true) Run(token => SaveToAsync(dialog.FileName, token)); };
        LoadButton.Click += (_, _) => { var dialog = new OpenFileDialog { Filter = UiText.T("重复页复核|*.json") }; if (dialog.ShowDialog(this) == true) Run(token => LoadFromAsync(dialog.FileName, token)); };
        // Raising the Click event when the window loads starts a scan at once with the default
        // range.
        CancelButton.Click += (_, _) => _cancel?.Cancel(); Loaded += (_, _) => ScanButton.RaiseEvent(new(Button.ClickEvent));
        // A close requested during work is refused and flagged, and the token is cancelled; Run's
        // finally then calls Close once the action unwinds.
        Closing += (_, args) => { if (IsWorking) { args.Cancel = true; _closing = true; _cancel?.Cancel(); } };
        // On close, the request is passed through BridgeJson.ApplySecrets with an empty JSON
        // object, and the images, budget scope, scratch folder and token source are released. The
        // first SetControls call disables Preview, Save and Apply because no review exists yet.
        Closed += (_, _) => { FirstImage.Source = null; SecondImage.Source = null; _request = BridgeJson.ApplySecrets(_request, "{}"); _budget.Dispose(); _scratch.Dispose(); _cancel?.Dispose(); }; SetControls();
    }

    /// <summary>
    /// Builds one delete row per scanned page and pre-ticks a row only if the review's DeletePages
    /// already lists that page, as it does for a reopened review.
    /// </summary>
    private void Load(PdfPageDuplicateReview review)
    {
        _review = review; PairsGrid.ItemsSource = review.Pairs; DeleteRows.Clear();
        foreach (var page in review.Pages) DeleteRows.Add(new(page.Page) { Delete = review.DeletePages.Contains(page.Page) });
    }
    public PdfPageDuplicateReview Read()
    {
        // Both commits are needed so that a checkbox still in edit mode is counted before the rows
        // are read.
        DeleteGrid.CommitEdit(); DeleteGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Returns a copy of _review whose DeletePages holds the ticked rows in grid order, and
        // throws if no scan or load has set a review.
        return (_review ?? throw new InvalidOperationException(UiText.T("请先检查源页。"))) with { DeletePages = DeleteRows.Where(row => row.Delete).Select(row => row.Page).ToArray() };
    }
    public async Task SaveToAsync(string path, CancellationToken token = default)
    {
        // Takes the snapshot on the UI thread, because Read touches the grid, and writes the file
        // on the thread pool.
        var review = Read();
        await Task.Run(() => PdfPageDuplicateDetector.Save(path, review), token);
    }
    public async Task LoadFromAsync(string path, CancellationToken token = default)
    {
        var review = await Task.Run(() => PdfPageDuplicateDetector.Load(path), token);
        // Rejects the file when its recorded SourceSha256 differs from the current input's hash,
        // compared without regard to case; the current state is replaced only after the check
        // passes.
        if (!(await Task.Run(() => ConversionInputFingerprint.Capture(_request.InputFiles.Single()), token)).Sha256.Equals(review.SourceSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("复核源已变化。")); Load(review);
    }
    private async Task PreviewAsync(PdfPageDuplicatePair pair, CancellationToken token)
    {
        FirstImage.Source = null; SecondImage.Source = null;
        using FileStream guard = new(_request.InputFiles.Single(), FileMode.Open, FileAccess.Read, FileShare.Read);
        var source = await Task.Run(() => ConversionInputFingerprint.Capture(_request.InputFiles.Single()), token);
        // Checks that the review still describes this file before rendering, and checks again
        // after rendering with MatchesCurrent.
        if (!source.Sha256.Equals(_review!.SourceSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("源已变化。"));
        // Looks up the page's size in the review, where Single throws if the page was not scanned.
        // The size is checked against the budget at 72 DPI, and one page is rendered to PNG by the
        // worker with a 30-second timeout. Exactly one output file is expected, and it is decoded
        // through the budget.
        async Task<BitmapSource> RenderAsync(int page)
        {
            var info = _review.Pages.Single(item => item.Page == page);
            PreviewImageBudget.DemandGeometry(info.Width, info.Height, 72);
            var request = new ConversionRequest { Operation = ConversionOperation.PdfToPng, InputFiles = _request.InputFiles, InputPassword = _request.InputPassword, OutputDirectory = _scratch.GetPath("p" + page), ToolsDirectory = _request.ToolsDirectory, PageRange = page.ToString(), PdfImageDpi = 72, OutputPolicy = OutputPathPolicy.UniqueName, WorkerTimeoutSeconds = 30 };
            return PreviewImageBudget.Decode((await new LegacyBridgeClient().ConvertAsync(request, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")), null, token)).OutputFiles.Single());
        }
        // The pages render one after the other, and cancellation is checked once both are done.
        var first = await RenderAsync(pair.FirstPage); var second = await RenderAsync(pair.SecondPage); token.ThrowIfCancellationRequested();
        if (!source.MatchesCurrent()) throw new IOException(UiText.T("预览源已变化。"));
        // The release callback clears the images only if FirstImage still shows this pair, so
        // releasing an older pair cannot blank a newer preview.
        _budget.Register("duplicate-pair", new[] { first, second }, () => { if (FirstImage.Source == first) { FirstImage.Source = null; SecondImage.Source = null; } }, pinned: true);
        FirstImage.Source = first; SecondImage.Source = second; Status.Text = UiText.F($"物理源页{pair.FirstPage}与{pair.SecondPage}：{pair.Kind}，请比对后明确选择删除，疑似不会自动删除。");
    }
    private void SetControls()
    {
        // Inputs are locked while work runs, Preview, Save and Apply also need a review, and
        // Cancel is enabled only during work.
        ScanButton.IsEnabled = PageRangeText.IsEnabled = LoadButton.IsEnabled = PairsGrid.IsEnabled = DeleteGrid.IsEnabled = !IsWorking; PreviewButton.IsEnabled = SaveButton.IsEnabled = ApplyButton.IsEnabled = !IsWorking && _review is not null; CancelButton.IsEnabled = IsWorking;
    }
    private async void Run(Func<CancellationToken, Task> action)
    {
        // Clicks that arrive while an action runs or the window is closing are ignored. The
        // previous token source is disposed before a new one replaces it.
        if (IsWorking || _closing) return; IsWorking = true; SetControls(); _cancel?.Dispose(); _cancel = new(); try { await action(_cancel.Token); }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消，原页和计划保持。"); }
        catch (Exception) { SelectedDeletePages = Array.Empty<int>(); SelectedSourceSha = null; Status.Text = UiText.T("检查、预览或确认未完成；请核对候选关系、保留页及源文件。未应用删除。"); }
        finally { IsWorking = false; SetControls(); if (_accepted) DialogResult = true; else if (_closing) Close(); }
    }
}

/// <summary>
/// One page entry that WPF bindings can track: Keep, RotationDegrees and Thumbnail raise
/// PropertyChanged.
/// </summary>
public sealed class OrganizerPage : INotifyPropertyChanged
{
    private bool _keep = true; private int _rotation; private System.Windows.Media.Imaging.BitmapSource? _thumbnail;
    /// <summary>
    /// The single-argument form uses the source page as Id, input index 1 and an empty file name.
    /// </summary>
    public OrganizerPage(int sourcePage) : this(sourcePage, 1, sourcePage, "") { }
    public OrganizerPage(int id, int inputIndex, int sourcePage, string sourceFileName) { Id = id; InputIndex = inputIndex; SourcePage = sourcePage; SourceFileName = sourceFileName; }
    /// <summary>
    /// The blank size is converted from points to millimetres: a width of 595 gives 595 × 25.4 / 72
    /// ≈ 209.903.
    /// </summary>
    public int Id { get; } public int InputIndex { get; } public string SourceFileName { get; } public int SourcePage { get; } public PdfBlankPageSize? Blank { get; init; } public bool IsBlank => Blank is not null; public string PageDescription => IsBlank ? UiText.F($"空白页 {Blank!.Width * 25.4 / 72:0.###} × {Blank.Height * 25.4 / 72:0.###} mm") : UiText.T("源页 ") + SourcePage;
    /// <summary>
    /// Keep notifies only when its value changes, while RotationDegrees notifies on every set, even
    /// when the value is the same.
    /// </summary>
    public bool Keep { get => _keep; set { if (_keep != value) { _keep = value; PropertyChanged?.Invoke(this, new(nameof(Keep))); } } } public int RotationDegrees { get => _rotation; set { _rotation = value; PropertyChanged?.Invoke(this, new(nameof(RotationDegrees))); } }
    public System.Windows.Media.Imaging.BitmapSource? Thumbnail { get => _thumbnail; set { _thumbnail = value; PropertyChanged?.Invoke(this, new(nameof(Thumbnail))); } } public event PropertyChangedEventHandler? PropertyChanged;
}
