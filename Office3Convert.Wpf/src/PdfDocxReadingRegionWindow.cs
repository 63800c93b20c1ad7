/*
 * Lets the user mark reading regions on PDF pages and returns them as confirmed
 * PdfDocxReadingOptions. PreviewAsync fingerprints the single source, measures the page, renders
 * it through the worker bridge at 72 DPI into a scratch folder and shows it on the canvas. Mouse
 * drags on the canvas add rows in PDF coordinates, and DrawOverlay redraws the outlines for the
 * page shown. A change to the row list or a new source hash unticks the confirmation; Accept
 * rechecks the fingerprint and validates the regions before returning them.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Office3Convert.Core;
using Rectangle = System.Windows.Shapes.Rectangle;
using WpfImage = System.Windows.Controls.Image;

namespace Office3Convert.Wpf;

/// <summary>
/// Draws the manual DOCX reading regions on a 72-DPI render of one page (one pixel per visible-page
/// PDF point). Regions are read in the order of the list; dragging on the page adds one. Accepting
/// binds the regions to the source PDF's SHA-256 and marks them confirmed.
/// </summary>
public sealed class PdfDocxReadingRegionWindow : Window
{
    /// <summary>
    /// Not readonly because Closed replaces it with the result of BridgeJson.ApplySecrets called
    /// with an empty JSON object.
    /// </summary>
    private ConversionRequest _request;
    /// <summary>
    /// Holds the rendered page images; disposed when the window closes.
    /// </summary>
    private readonly SecureTemporaryDirectory _scratch = SecureTemporaryDirectory.Create("docx-reading-preview");
    private readonly PreviewImageBudget.Scope _budget = new();
    /// <summary>
    /// Non-null only while a preview runs; it blocks a second preview and turns a close request
    /// into a cancel.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Fingerprint from the last successful preview; Accept reuses it, so the regions are bound to
    /// the source as it was when the page was shown.
    /// </summary>
    private ConversionInputFingerprint? _source;
    /// <summary>
    /// Page number and height in points of the shown render, used to flip y between canvas and PDF;
    /// _start holds the drag origin while the button is down.
    /// </summary>
    private int _page; private double _height; private Point? _start;
    public ObservableCollection<DocxReadingRegionRow> Rows { get; } = new();
    public PdfDocxReadingOptions? SelectedOptions { get; private set; }
    public TextBox PageText { get; } = new() { Text = "1", Width = 60, Margin = new Thickness(4) };
    public Button PreviewButton { get; } = new() { Content = UiText.T("显示此页"), Margin = new Thickness(4) };
    public Button RemoveButton { get; } = new() { Content = UiText.T("删除所选区域"), Margin = new Thickness(4) };
    public CheckBox ConfirmCheck { get; } = new() { Content = UiText.T("已核对当前PDF及区域顺序，明确应用"), Margin = new Thickness(4) };
    public Button AcceptButton { get; } = new() { Content = UiText.T("应用到DOCX阅读区域"), Margin = new Thickness(4) };
    public DataGrid Grid { get; } = new() { AutoGenerateColumns = true, CanUserAddRows = false, Height = 150 };
    public Canvas Surface { get; } = new() { Background = Brushes.White, ClipToBounds = true };
    public WpfImage PageImage { get; } = new() { Stretch = Stretch.Fill };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public PdfDocxReadingRegionWindow(ConversionRequest request, PdfDocxReadingOptions? options)
    {
        _request = request;
        Title = UiText.T("DOCX阅读区域"); Width = 1000; Height = 820; WindowUsability.Attach(this);
        // Existing regions become text cells in round-trip format, so an unedited value parses
        // back to the same number.
        foreach (var region in options?.Regions ?? Array.Empty<PdfDocxReadingRegion>())
            Rows.Add(new DocxReadingRegionRow { Page = region.Page.ToString(CultureInfo.InvariantCulture), Left = Number(region.Left), Bottom = Number(region.Bottom), Right = Number(region.Right), Top = Number(region.Top) });
        var root = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiText.T("在页面上拖动框出阅读区域，按列表顺序读取；区域外内容排在最后。坐标为可见页左下角PDF点，同页区域不可重叠。"), TextWrapping = TextWrapping.Wrap });
        var row = new WrapPanel(); row.Children.Add(new TextBlock { Text = UiText.T("物理页"), VerticalAlignment = VerticalAlignment.Center });
        foreach (var element in new FrameworkElement[] { PageText, PreviewButton, RemoveButton, ConfirmCheck, AcceptButton }) row.Children.Add(element);
        top.Children.Add(row); top.Children.Add(Status);
        Grid.ItemsSource = Rows; top.Children.Add(Grid);
        Surface.Children.Add(PageImage);
        root.Children.Add(new ScrollViewer { Content = Surface, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        PreviewButton.Click += async (_, _) => await PreviewAsync();
        // Removing a row unticks the confirmation and redraws the outlines.
        RemoveButton.Click += (_, _) => { if (Grid.SelectedItem is DocxReadingRegionRow selected) { Rows.Remove(selected); ConfirmCheck.IsChecked = false; DrawOverlay(); } };
        // Any grid edit unticks the confirmation; the overlay is redrawn only on the next add,
        // removal or preview.
        Grid.CellEditEnding += (_, _) => ConfirmCheck.IsChecked = false;
        // A drag starts only once a page image is shown; capturing the mouse lets the release
        // register even outside the canvas.
        Surface.MouseLeftButtonDown += (_, args) => { if (PageImage.Source is not null) { _start = args.GetPosition(Surface); Surface.CaptureMouse(); } };
        Surface.MouseLeftButtonUp += (_, args) =>
        {
            if (_start is not { } start) return;
            Surface.ReleaseMouseCapture(); _start = null;
            // Rect normalises the two corners, so a drag in any direction gives a positive width
            // and height.
            var rect = new Rect(start, args.GetPosition(Surface));
            // Clicks, and drags under one point wide or tall, add nothing.
            if (rect.Width < 1 || rect.Height < 1) return;
            // Canvas y grows downwards; PDF y grows upwards from the bottom edge.
            Rows.Add(new DocxReadingRegionRow { Page = _page.ToString(CultureInfo.InvariantCulture), Left = Number(rect.Left), Right = Number(rect.Right), Bottom = Number(_height - rect.Bottom), Top = Number(_height - rect.Top) });
            ConfirmCheck.IsChecked = false; DrawOverlay();
        };
        AcceptButton.Click += (_, _) =>
        {
            try
            {
                // Committing an open cell edit raises CellEditEnding, which unticks the
                // confirmation, so accepting with an edit still open asks for confirmation again.
                Grid.CommitEdit(DataGridEditingUnit.Row, true);
                if (ConfirmCheck.IsChecked != true) throw new ArgumentException(UiText.T("请先核对并明确确认区域。"));
                // Without a preview, the file is fingerprinted now; Single throws unless the
                // request has exactly one input file.
                var fingerprint = _source ?? ConversionInputFingerprint.Capture(_request.InputFiles.Single());
                // A source that no longer matches the fingerprint, for example one edited after
                // the page was shown, is rejected.
                if (!fingerprint.MatchesCurrent()) throw new IOException(UiText.T("源PDF已变化，请重新显示页面。"));
                var result = new PdfDocxReadingOptions
                {
                    SourceSha256 = fingerprint.Sha256, Confirmed = true,
                    Regions = Rows.Select(region => new PdfDocxReadingRegion { Page = int.Parse(region.Page, CultureInfo.InvariantCulture), Left = Parse(region.Left), Bottom = Parse(region.Bottom), Right = Parse(region.Right), Top = Parse(region.Top) }).ToArray()
                };
                // The policy check runs before SelectedOptions is set, so the caller only receives
                // options that passed it.
                PdfDocxReadingPolicy.ValidateOptions(result);
                SelectedOptions = result; DialogResult = true;
            }
            catch (Exception exception) { Status.Text = exception.Message; }
        };
        // Closing during a preview is refused and the preview is cancelled instead.
        Closing += (_, e) => { if (_cancel is not null) { e.Cancel = true; _cancel.Cancel(); } };
        // On close, the request's secrets are replaced, the page image is released, and the budget
        // scope and scratch folder are disposed.
        Closed += (_, _) => { _request = BridgeJson.ApplySecrets(_request, "{}"); PageImage.Source = null; _budget.Dispose(); _scratch.Dispose(); };
    }

    private async Task PreviewAsync()
    {
        // Only one preview runs at a time.
        if (_cancel is not null) return;
        // Accept is disabled during a preview, so it cannot read a half-updated source or page.
        _cancel = new CancellationTokenSource(); PreviewButton.IsEnabled = AcceptButton.IsEnabled = false;
        try
        {
            var token = _cancel.Token;
            // The page is parsed inside the try, so a bad value shows in Status and the buttons
            // are restored.
            if (!int.TryParse(PageText.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var page)) throw new ArgumentException(UiText.T("物理页须为整数。"));
            var input = _request.InputFiles.Single();
            // The fingerprint is taken before rendering, so a change made during the render can be
            // detected afterwards.
            var source = await Task.Run(() => ConversionInputFingerprint.Capture(input), token);
            var (width, height, pages) = await Task.Run(() => PdfManualTableExtractor.PreviewGeometry(input, page, _request.InputPassword), token);
            // The page geometry is checked against the image budget at 72 DPI before anything is
            // rendered.
            PreviewImageBudget.DemandGeometry(width, height, 72);
            // Each page renders into its own scratch subfolder named after the page number; at 72
            // DPI, one pixel equals one point.
            var render = new ConversionRequest
            {
                Operation = ConversionOperation.PdfToPng, InputFiles = new[] { input }, OutputDirectory = _scratch.GetPath("p" + page.ToString(CultureInfo.InvariantCulture)),
                ToolsDirectory = _request.ToolsDirectory, InputPassword = _request.InputPassword, PageRange = page.ToString(CultureInfo.InvariantCulture),
                PdfImageDpi = 72, OutputPolicy = OutputPathPolicy.Overwrite, WorkerTimeoutSeconds = 30
            };
            // Rendering goes through the worker bridge; a missing worker throws
            // FileNotFoundException, which is shown in Status.
            var result = await new LegacyBridgeClient().ConvertAsync(render, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")), null, token);
            // The check below compares the pixel aspect with width over height within 0.01; for
            // example, a 612 by 792 point page has ratio 0.773, so a 612 by 792 render passes and
            // a 792 by 612 render fails.
            BitmapSource image = PreviewImageBudget.Decode(result.OutputFiles.Single());
            // A cancel that arrives during decoding takes effect before the image is shown.
            token.ThrowIfCancellationRequested();
            // A source changed while rendering, or a render whose shape differs from the page,
            // cannot be used to place regions.
            if (!source.MatchesCurrent() || Math.Abs((double)image.PixelWidth / image.PixelHeight - width / height) > .01)
                throw new IOException(UiText.T("源或可见页比例变化，不能框选。"));
            // A source hash that differs from the previously shown one unticks the confirmation.
            if (_source is not null && _source.Sha256 != source.Sha256) ConfirmCheck.IsChecked = false;
            // Registers the image with the budget scope; its callback clears the canvas only while
            // the canvas still shows this image.
            _budget.Register("docx-reading-page", new[] { image }, () => { if (PageImage.Source == image) PageImage.Source = null; }, true);
            // State is updated only after every check passes, so a failed preview leaves the
            // previous page and its coordinates in force.
            _source = source; _page = page; _height = height;
            // Canvas and image are both sized in points, so a canvas position equals a
            // visible-page point.
            Surface.Width = PageImage.Width = width; Surface.Height = PageImage.Height = height; PageImage.Source = image;
            DrawOverlay();
            Status.Text = UiText.F($"第{page}/{pages}页 · {width:0.##}×{height:0.##} 可见页PDF点。");
        }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消。"); }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally { _cancel.Dispose(); _cancel = null; PreviewButton.IsEnabled = AcceptButton.IsEnabled = true; }
    }

    /// <summary>Outlines this page's regions, numbered in reading order.</summary>
    private void DrawOverlay()
    {
        while (Surface.Children.Count > 1) Surface.Children.RemoveAt(Surface.Children.Count - 1);
        // The loop above keeps the first child, which is the page image, and removes the old
        // outlines; with no image shown, nothing is drawn.
        if (PageImage.Source is null) return;
        var order = 0;
        foreach (var row in Rows)
        {
            // The counter advances for skipped rows too, so a label matches the row's list
            // position; for example, the third row is labelled 3 even when row 2 is on another
            // page.
            order++;
            // Rows on other pages, rows with unparsable values and boxes with zero or negative
            // size are skipped.
            if (!int.TryParse(row.Page, NumberStyles.Integer, CultureInfo.InvariantCulture, out var page) || page != _page ||
                !double.TryParse(row.Left, NumberStyles.Float, CultureInfo.InvariantCulture, out var left) || !double.TryParse(row.Right, NumberStyles.Float, CultureInfo.InvariantCulture, out var right) ||
                !double.TryParse(row.Bottom, NumberStyles.Float, CultureInfo.InvariantCulture, out var bottom) || !double.TryParse(row.Top, NumberStyles.Float, CultureInfo.InvariantCulture, out var top) ||
                right <= left || top <= bottom) continue;
            // Outlines and labels ignore hit testing, so they take no mouse input.
            var box = new Rectangle { Width = right - left, Height = top - bottom, Stroke = Brushes.OrangeRed, StrokeThickness = 2, IsHitTestVisible = false };
            // The canvas top is the page height minus the PDF top; for example, Top 692 on a
            // 792-point page is drawn at y 100.
            Canvas.SetLeft(box, left); Canvas.SetTop(box, _height - top); Surface.Children.Add(box);
            var label = new TextBlock { Text = order.ToString(CultureInfo.InvariantCulture), Foreground = Brushes.OrangeRed, FontWeight = FontWeights.Bold, IsHitTestVisible = false };
            Canvas.SetLeft(label, left + 3); Canvas.SetTop(label, _height - top + 2); Surface.Children.Add(label);
        }
    }

    /// <summary>
    /// Round-trip format with the invariant culture keeps the exact double when it passes through
    /// text.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parsing uses the invariant culture, so coordinates need a decimal point; a failure throws a
    /// message that the Accept handler shows in Status.
    /// </summary>
    private static double Parse(string value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
        ? parsed : throw new ArgumentException(UiText.T("阅读区坐标须使用小数点数值。"));
}
