/*
 * A WPF dialog for one input PDF that gets page-by-page whitespace crop suggestions and draws each
 * suggested box over a rendering of the page. It hands back crop options only after the user ticks
 * rows and presses Apply. Every button action goes through Run, which allows one operation at a
 * time, creates a fresh cancellation source, toggles the controls and turns failures into a status
 * message. The loaded review (_review) and the editable Rows are the shared state: detection or
 * reopening a saved JSON review fills both, and Read merges the edited rows back for Save and
 * Apply. Loading and previewing first compare the input file's current SHA-256 with the one stored
 * in the review.
 */
using Microsoft.Win32;
using Office3Convert.Core;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ControlImage = System.Windows.Controls.Image;

namespace Office3Convert.Wpf;

public sealed class PdfAutoCropWindow : Window
{
    private ConversionRequest _request;
    private PdfAutoCropReview? _review;
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Set when the user tries to close during an operation; Run then refuses new actions and calls
    /// Close from its finally block.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Set only after Confirm returns and no cancellation is pending; Run's finally block then sets
    /// DialogResult to true, which ends the dialog.
    /// </summary>
    private bool _accepted;
    /// <summary>
    /// Per-page PNG renderings for previews go under this directory, which is disposed in the
    /// Closed handler.
    /// </summary>
    private readonly SecureTemporaryDirectory _scratch = SecureTemporaryDirectory.Create("auto-crop-preview");
    private readonly PreviewImageBudget.Scope _budget = new();
    public ObservableCollection<PdfAutoCropRow> Rows { get; } = new();
    /// <summary>
    /// Columns are generated from PdfAutoCropRow's public properties, and the grid stays editable
    /// so the user can tick confirmed pages.
    /// </summary>
    public DataGrid CandidateGrid { get; } = new() { IsReadOnly = false, AutoGenerateColumns = true, Height = 220 };
    public TextBox SafeMarginText { get; } = new() { Text = "3", Width = 60, Margin = new Thickness(4) };
    public Button DetectButton { get; } = new() { Content = UiText.T("检测所选页建议"), Margin = new Thickness(4) };
    public Button PreviewButton { get; } = new() { Content = UiText.T("查看所选原页与建议框"), Margin = new Thickness(4) };
    public Button ApplyButton { get; } = new() { Content = UiText.T("明确应用勾选页到裁切预览"), Margin = new Thickness(4) };
    public Button SaveButton { get; } = new() { Content = UiText.T("保存独立复核…"), Margin = new Thickness(4) };
    public Button LoadButton { get; } = new() { Content = UiText.T("重开独立复核…"), Margin = new Thickness(4) };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消当前操作"), Margin = new Thickness(4) };
    public Canvas Surface { get; } = new() { Background = Brushes.White, ClipToBounds = true };
    public ControlImage PageImage { get; } = new() { Stretch = Stretch.Fill };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    public bool IsWorking { get; private set; }
    /// <summary>
    /// Set only by Apply and cleared by a new detection or by any failure other than cancellation;
    /// a caller reads it after the dialog returns true.
    /// </summary>
    public PdfCropOptions? SelectedOptions { get; private set; }

    public PdfAutoCropWindow(ConversionRequest request)
    {
        _request = request;
        WindowUsability.Attach(this);
        Title = UiText.T("逐页白边建议与裁切确认");
        Width = 1100; Height = 800;
        var root = new DockPanel { Margin = new Thickness(12) };
        var panel = new StackPanel();
        DockPanel.SetDock(panel, Dock.Top);
        root.Children.Add(panel);
        panel.Children.Add(new TextBlock { Text = UiText.T("建议仅供比对原页，不自动应用。保留安全留边及可识别文字/批注范围；空白、不确定或不可渲染页保持原边界。最多50个选定页，每页200万像素。只勾选已逐页核对的建议，然后在裁切预览中另行生成新PDF。"), TextWrapping = TextWrapping.Wrap });
        var toolbar = new WrapPanel();
        toolbar.Children.Add(new TextBlock { Text = UiText.T("安全留边（毫米）"), VerticalAlignment = VerticalAlignment.Center });
        foreach (FrameworkElement item in new FrameworkElement[] { SafeMarginText, DetectButton, PreviewButton, SaveButton, LoadButton, ApplyButton, CancelButton })
            toolbar.Children.Add(item);
        panel.Children.Add(toolbar);
        panel.Children.Add(Status);
        CandidateGrid.ItemsSource = Rows;
        panel.Children.Add(CandidateGrid);
        Surface.Children.Add(PageImage);
        root.Children.Add(new ScrollViewer { Content = Surface, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // Rows, review, preview and earlier options are reset before the margin is parsed, so a
        // bad margin leaves an empty grid. Invariant parsing with NumberStyles.Float accepts "2.5"
        // and rejects "2,5".
        DetectButton.Click += (_, _) => Run(async token =>
        {
            Rows.Clear(); _review = null; ClearPreview();
            SelectedOptions = null;
            if (!double.TryParse(SafeMarginText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double margin))
                throw new ArgumentException(UiText.T("安全留边须为毫米数值。"));
            Load(await PdfAutoCropDetector.DetectAsync(_request, margin, token));
            Status.Text = UiText.F($"已检测{Rows.Count}页，默认均未确认；请逐页查看，不确定页保持。");
        });
        PreviewButton.Click += (_, _) => Run(async token =>
        {
            if (CandidateGrid.SelectedItem is not PdfAutoCropRow row) throw new ArgumentException(UiText.T("请先选择一页。"));
            await PreviewAsync(row, token);
        });
        ApplyButton.Click += (_, _) => Run(async token =>
        {
            // Read commits pending grid edits, so the ticks being confirmed are the ones on
            // screen.
            var document = Read();
            // The token only stops Confirm from starting; once it runs, Confirm itself is not
            // cancelled.
            var options = await Task.Run(() => PdfAutoCropDetector.Confirm(document, _request.InputFiles.Single(), _request.InputPassword), token);
            SelectedOptions = options;
            // A cancel pressed during confirmation throws here, so _accepted stays false and the
            // dialog stays open.
            token.ThrowIfCancellationRequested();
            _accepted = true;
        });
        // The file dialog opens before Run is called; if an operation is already running, Run
        // returns at once and the chosen path is ignored.
        SaveButton.Click += (_, _) => { var d = new SaveFileDialog { Filter = UiText.T("白边复核|*.json"), FileName = "auto-crop-review.json" }; if (d.ShowDialog(this) == true) Run(async token => { await SaveToAsync(d.FileName, token); Status.Text = UiText.T("已保存复核；未生成PDF。"); }); };
        LoadButton.Click += (_, _) => { var d = new OpenFileDialog { Filter = UiText.T("白边复核|*.json") }; if (d.ShowDialog(this) == true) Run(async token => { await LoadFromAsync(d.FileName, token); Status.Text = UiText.T("已重开复核，尚未应用或生成。"); }); };
        CancelButton.Click += (_, _) => _cancel?.Cancel();
        // Raising Click on load starts detection as soon as the window appears.
        Loaded += (_, _) => DetectButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Closing during work is refused once, and the operation is cancelled; Run's finally block
        // then calls Close again with IsWorking false, so the close goes through.
        Closing += (_, args) => { if (IsWorking) { args.Cancel = true; _closing = true; _cancel?.Cancel(); } };
        Closed += (_, _) =>
        {
            // On close the request is reassigned through ApplySecrets, and the preview image,
            // budget scope, scratch directory and token source are released.
            _request = BridgeJson.ApplySecrets(_request, "{}");
            PageImage.Source = null; _budget.Dispose(); _scratch.Dispose(); _cancel?.Dispose();
        };
        SetControls();
    }

    private void Load(PdfAutoCropReview review)
    {
        _review = review; Rows.Clear();
        foreach (var candidate in review.Pages) Rows.Add(new PdfAutoCropRow(candidate));
        ClearPreview();
    }

    public PdfAutoCropReview Read()
    {
        // The first call commits the cell being edited and the second commits its row, so a
        // half-finished edit is included.
        CandidateGrid.CommitEdit(); CandidateGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The with-expression keeps the review's other properties, such as SourceSha256, and
        // replaces Pages with the rows read back in grid order.
        return (_review ?? throw new InvalidOperationException(UiText.T("请先检测或重开复核。"))) with
        {
            Pages = Rows.Select(row => row.Read()).ToArray()
        };
    }

    public async Task SaveToAsync(string path, CancellationToken token = default)
    {
        var document = Read();
        await Task.Run(() => PdfAutoCropDetector.Save(path, document), token);
    }
    public async Task LoadFromAsync(string path, CancellationToken token = default)
    {
        var review = await Task.Run(() => PdfAutoCropDetector.Load(path), token);
        var fingerprint = await Task.Run(() => ConversionInputFingerprint.Capture(_request.InputFiles.Single()), token);
        // A review whose stored hash differs from the current input file (hex compared ignoring
        // case) is rejected before any row is shown.
        if (!fingerprint.Sha256.Equals(review.SourceSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("复核源不符，请重新检测。"));
        Load(review);
    }

    private async Task PreviewAsync(PdfAutoCropRow row, CancellationToken token)
    {
        ClearPreview();
        // Opening the file with FileShare.Read stops other processes from writing to it while the
        // hash check and rendering run.
        using var guard = new FileStream(_request.InputFiles.Single(), FileMode.Open, FileAccess.Read, FileShare.Read);
        var fingerprint = await Task.Run(() => ConversionInputFingerprint.Capture(_request.InputFiles.Single()), token);
        if (!fingerprint.Sha256.Equals(_review!.SourceSha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException(UiText.T("源已变化，请重新检测。"));
        // At 72 DPI one PDF point renders as one pixel, so a 612×792-point page becomes about
        // 612×792 pixels and the canvas can use point coordinates directly.
        PreviewImageBudget.DemandGeometry(row.PageWidth, row.PageHeight, 72);
        // Only this page is rendered, into its own scratch subfolder, with unique file names and a
        // 30-second worker limit.
        var request = new ConversionRequest
        {
            Operation = ConversionOperation.PdfToPng, InputFiles = _request.InputFiles, InputPassword = _request.InputPassword, ToolsDirectory = _request.ToolsDirectory,
            OutputDirectory = _scratch.GetPath("p" + row.Page), PageRange = row.Page.ToString(CultureInfo.InvariantCulture), PdfImageDpi = 72,
            OutputPolicy = OutputPathPolicy.UniqueName, WorkerTimeoutSeconds = 30
        };
        var result = await new LegacyBridgeClient().ConvertAsync(request, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")), null, token);
        var image = PreviewImageBudget.Decode(result.OutputFiles.Single());
        token.ThrowIfCancellationRequested();
        // The file must still match the captured fingerprint, and the image ratio must be within
        // 0.01 of the page ratio. For a 612×792 page (0.773), an 820-pixel-high image (0.746)
        // fails.
        if (!fingerprint.MatchesCurrent() || Math.Abs((double)image.PixelWidth / image.PixelHeight - row.PageWidth / row.PageHeight) > .01)
            throw new IOException(UiText.T("源或可见页比例变化，不能定位建议。"));
        // If the budget later evicts this image, the callback clears the preview only when this
        // image is still the one shown.
        _budget.Register("auto-crop-page", new[] { image }, () => { if (PageImage.Source == image) ClearPreview(); }, true);
        Surface.Width = PageImage.Width = row.PageWidth; Surface.Height = PageImage.Height = row.PageHeight;
        PageImage.Source = image;
        // The box is the page minus the four crops: a 612-point-wide page with 36 points cut left
        // and right gives a box 540 wide placed at x = 36.
        var box = new Rectangle { Width = row.PageWidth - row.LeftPoints - row.RightPoints, Height = row.PageHeight - row.TopPoints - row.BottomPoints, Stroke = Brushes.OrangeRed, StrokeThickness = 2, IsHitTestVisible = false };
        Canvas.SetLeft(box, row.LeftPoints); Canvas.SetTop(box, row.TopPoints); Surface.Children.Add(box);
        Status.Text = UiText.F($"第{row.Page}页：{(row.Uncertain ? UiText.T("保持原边界：") : UiText.T("建议需人工确认："))}{row.Reason}。");
    }
    private void ClearPreview()
    {
        // Child 0 is PageImage, added in the constructor; only the overlay boxes after it are
        // removed.
        PageImage.Source = null;
        while (Surface.Children.Count > 1) Surface.Children.RemoveAt(Surface.Children.Count - 1);
    }
    private void SetControls()
    {
        SafeMarginText.IsEnabled = DetectButton.IsEnabled = CandidateGrid.IsEnabled = LoadButton.IsEnabled = !IsWorking;
        // Preview, Save and Apply all need a loaded review, because each reads _review.
        PreviewButton.IsEnabled = SaveButton.IsEnabled = ApplyButton.IsEnabled = !IsWorking && _review != null;
        CancelButton.IsEnabled = IsWorking;
    }
    private async void Run(Func<CancellationToken, Task> action)
    {
        // Run is async void, so a request made while busy or closing is dropped without a message.
        if (IsWorking || _closing) return;
        // The previous token source is disposed only here or on close, so Cancel always targets
        // the current operation.
        IsWorking = true; SetControls(); _cancel?.Dispose(); _cancel = new CancellationTokenSource();
        try { await action(_cancel.Token); }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消，未应用方案或生成PDF。"); }
        catch (Exception)
        {
            // Cancellation goes to the earlier catch, which keeps SelectedOptions; every other
            // failure clears them.
            SelectedOptions = null;
            Status.Text = UiText.T("检测、预览或确认未完成；请核对源文件、逐页确认状态及当前运行时能力。不确定页保持原边界。");
        }
        finally { IsWorking = false; SetControls(); if (_accepted) DialogResult = true; else if (_closing) Close(); }
    }
}
