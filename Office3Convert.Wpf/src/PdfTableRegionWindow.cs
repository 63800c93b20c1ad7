/*
 * Lets the user mark table regions on one rendered page of a single PDF, add column and row
 * boundaries, and then accept the options, export, save or apply a template, or review extracted
 * cells. The page is rendered at 72 DPI, so canvas units line up with the visible page's PDF
 * points. The canvas Y is flipped against the page height to give bottom-left PDF coordinates. The
 * Editor's rows are the shared state: each edit writes text into a row, and DrawOverlay redraws
 * from Editor.Read(). Long operations go through Run, and CheckSource compares against the
 * fingerprint captured on Loaded.
 */
using Microsoft.Win32;
using Office3Convert.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace Office3Convert.Wpf;

public sealed class PdfTableRegionWindow : Window
{
    /// <summary>
    /// Replaced by ApplyTemplateFrom with a copy carrying the template's page range, so later
    /// export and review use that range.
    /// </summary>
    private ConversionRequest _request;
    /// <summary>
    /// When true, export goes through the bridge worker; otherwise ConversionEngine runs
    /// in-process.
    /// </summary>
    private readonly bool _worker;
    /// <summary>
    /// Holds the preview PNGs, one subfolder per page ("p" plus the page number); disposed when the
    /// window closes.
    /// </summary>
    private readonly SecureTemporaryDirectory _scratch = SecureTemporaryDirectory.Create("table-region-preview");
    private readonly PreviewImageBudget.Scope _budget = new();
    public Canvas Surface { get; } = new() { Background = Brushes.White };
    public Image PageImage { get; } = new() { Stretch = Stretch.Fill };
    public ManualTableOptionsEditor Editor { get; } = new();
    public TextBox PageText { get; } = new() { Text = "1", Width = 50, Margin = new Thickness(4) };
    public Button PreviewButton { get; } = new() { Content = UiText.T("查看物理页（收费）"), Margin = new Thickness(4), Padding = new Thickness(8) };
    public Button ExportButton { get; } = new() { Content = UiText.T("按区域导出（收费）"), Margin = new Thickness(4), Padding = new Thickness(8) };
    public Button AcceptButton { get; } = new() { Content = UiText.T("应用参数回主窗口"), Margin = new Thickness(4), Padding = new Thickness(8) };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消当前操作"), Margin = new Thickness(4), Padding = new Thickness(8) };
    public Button SaveTemplateButton { get; } = new() { Content = UiText.T("保存区域模板…"), Margin = new Thickness(4) };
    public Button ApplyTemplateButton { get; } = new() { Content = UiText.T("模板跨页预览…"), Margin = new Thickness(4) };
    public Button ReviewCellsButton { get; } = new() { Content = UiText.T("提取单元格并复核（收费）…"), Margin = new Thickness(4) };
    public Button ClearReviewButton { get; } = new() { Content = UiText.T("清除修订引用"), Margin = new Thickness(4) };
    public TextBox RowBoundaryText { get; } = new() { Width = 90, Margin = new Thickness(4), ToolTip = UiText.T("可见页左下角物理PDF点Y坐标") };
    public Button AddRowBoundaryButton { get; } = new() { Content = UiText.T("加入明确行Y边界"), Margin = new Thickness(4) };
    public TextBlock Status { get; } = new() { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
    public IReadOnlyList<string> OutputPaths { get; private set; } = Array.Empty<string>();
    public bool IsWorking => _busy;
    /// <summary>
    /// Set only by the accept button, just before DialogResult closes the dialog.
    /// </summary>
    public PdfManualTableOptions? SelectedOptions { get; private set; }
    public string? AppliedTemplatePageRange { get; private set; }
    /// <summary>
    /// Page currently shown; it changes only after a preview fully succeeds. Editor rows are
    /// matched against it as an invariant-culture string.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Index of the column boundary grabbed on left press, or -1 when the drag draws a new region.
    /// </summary>
    private int _moving = -1;
    /// <summary>
    /// Null until Loaded captures it, which keeps the source-dependent buttons disabled (see
    /// SetControls).
    /// </summary>
    private ConversionInputFingerprint? _source;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// _closing marks a close request made while busy; _rendered turns false again if the budget
    /// evicts the shown image.
    /// </summary>
    private bool _busy, _closing, _rendered;
    /// <summary>
    /// Size of the current page in visible PDF points, used to flip Y between canvas and PDF
    /// coordinates.
    /// </summary>
    private double _width, _height;
    private Point? _start;
    public PdfTableRegionWindow(ConversionRequest request, bool worker)
    {
        // Accepts only operations the extractor supports and exactly one input file.
        if (!PdfManualTableExtractor.Supports(request.Operation) || request.InputFiles.Count != 1) throw new ArgumentException(UiText.T("请选择一份PDF用于人工区域。"));
        _request = request; _worker = worker;
        Title = UiText.T("PDF表格区域与行列边界"); Width = 1100; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(12) };
        StackPanel toolbar = new(); DockPanel.SetDock(toolbar, Dock.Top); root.Children.Add(toolbar);
        toolbar.Children.Add(new TextBlock { Text = UiText.T("左键拖出包含表头的区域；右键添加列边界；拖动橙色线调整列。也可直接编辑坐标。预览不生成最终Excel。"), TextWrapping = TextWrapping.Wrap });
        StackPanel controls = new() { Orientation = Orientation.Horizontal };
        foreach (FrameworkElement element in new FrameworkElement[] { PageText, PreviewButton, ExportButton, AcceptButton, CancelButton }) controls.Children.Add(element);
        toolbar.Children.Add(controls); toolbar.Children.Add(Status);
        WrapPanel templateControls = new();
        templateControls.Children.Add(SaveTemplateButton); templateControls.Children.Add(ApplyTemplateButton);
        templateControls.Children.Add(ReviewCellsButton);
        templateControls.Children.Add(ClearReviewButton);
        toolbar.Children.Add(templateControls);
        templateControls.Children.Add(RowBoundaryText);
        templateControls.Children.Add(AddRowBoundaryButton);
        // Invariant culture means "12.5" parses the same under any locale; parse and range errors
        // go to Status instead of escaping the handler.
        AddRowBoundaryButton.Click += (_, _) =>
        {
            try { AddRowBoundary(double.Parse(RowBoundaryText.Text, CultureInfo.InvariantCulture)); }
            catch (Exception ex) { Status.Text = ex.Message; }
        };
        // Builds a request that carries the current bound region by serializing the task spec,
        // replacing pdfManualTableOptions, and deserializing it again. Permission is demanded
        // before any extraction starts.
        ReviewCellsButton.Click += (_, _) => Run(async token =>
        {
            CheckSource();
            JsonObject node = JsonSerializer.SerializeToNode(ConversionTaskSpec.FromRequest(_request, _worker, 1, false, false, true, null, true, true), DesktopTaskImport.JsonOptions)!.AsObject();
            node["pdfManualTableOptions"] = JsonSerializer.SerializeToNode(ReadBound(), DesktopTaskImport.JsonOptions);
            ConversionRequest requestWithRegion = JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(), DesktopTaskImport.JsonOptions)!.ToRequest();
            IndependentContentPermissions.DemandCurrent(IndependentContentKind.PdfSemanticReview, requestWithRegion.InputFiles.Single(), requestWithRegion.OutputDirectory);
            ManualTableReviewDocument document = await Task.Run(() => ManualTableReviewStore.Create(requestWithRegion, token), token);
            PdfManualTableReviewReference? reference = requestWithRegion.PdfManualTableOptions?.Review;
            // When the editor already references a review file, that file is loaded and validated
            // against the freshly created document. It is then used in place of the fresh
            // document, so earlier cell edits carry over.
            if (reference is not null)
            {
                ManualTableReviewDocument existing = await Task.Run(() => ManualTableReviewStore.Load(reference), token);
                ManualTableReviewStore.ValidateAgainst(existing, document);
                document = existing;
            }
            token.ThrowIfCancellationRequested();
            ManualTableCellReviewWindow review = new(document, requestWithRegion) { Owner = this };
            // The source is checked again after the modal dialog, because the PDF may have changed
            // while the dialog was open.
            if (review.ShowDialog() == true && review.SelectedReview is { } selected)
            {
                CheckSource(); Editor.Review = selected; Editor.ReviewPathText.Text = selected.Path;
                Status.Text = UiText.T("已明确绑定单元格修订文件；导出将保留原始表格。");
            }
        });
        // Only drops the reference from the editor; no file is deleted here.
        ClearReviewButton.Click += (_, _) =>
        {
            Editor.Review = null; Editor.ReviewPathText.Text = "";
            Status.Text = UiText.T("已清除修订引用，独立复核文件保留。");
        };
        SaveTemplateButton.Click += (_, _) =>
        {
            SaveFileDialog dialog = new() { Filter = UiText.T("表格模板|*.json"), DefaultExt = ".json", AddExtension = true, FileName = "table-template.json" };
            if (dialog.ShowDialog(this) == true)
            {
                // The template name is the chosen file name without its extension, e.g.
                // "table-template".
                try { SaveTemplateTo(dialog.FileName, Path.GetFileNameWithoutExtension(dialog.FileName)); }
                catch (Exception ex) { Status.Text = ex.Message; }
            }
        };
        ApplyTemplateButton.Click += (_, _) =>
        {
            OpenFileDialog dialog = new() { Filter = UiText.T("表格模板|*.json"), CheckFileExists = true };
            if (dialog.ShowDialog(this) == true)
            {
                try { ApplyTemplateFrom(dialog.FileName); }
                catch (Exception ex) { Status.Text = ex.Message; }
            }
        };
        // The editor docks at the bottom with a capped height; the page scroller is added last, so
        // the DockPanel gives it the remaining space.
        ScrollViewer toolScroller = new() { Content = Editor, MaxHeight = 270, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(toolScroller, Dock.Bottom); root.Children.Add(toolScroller);
        // PageImage must stay the first child of Surface, because DrawOverlay removes every child
        // after index 0.
        Surface.Children.Add(PageImage);
        root.Children.Add(new ScrollViewer { Content = Surface, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root; Editor.Load(request.PdfManualTableOptions);
        PreviewButton.Click += (_, _) => Run(PreviewAsync); CancelButton.Click += (_, _) => _cancellation?.Cancel();
        // Any failure, such as a changed source or missing region, leaves the dialog open and
        // shows the message.
        AcceptButton.Click += (_, _) => { try { CheckSource(); SelectedOptions = ReadBound(); DialogResult = true; } catch (Exception ex) { Status.Text = ex.Message; } };
        // Uses the same JSON round trip as cell review, but demands the product permission on the
        // resulting request before converting.
        ExportButton.Click += (_, _) => Run(async token =>
        {
            CheckSource();
            JsonObject node = JsonSerializer.SerializeToNode(ConversionTaskSpec.FromRequest(_request, _worker, 1, false, false, true, null, true, true), DesktopTaskImport.JsonOptions)!.AsObject();
            node["pdfManualTableOptions"] = JsonSerializer.SerializeToNode(ReadBound(), DesktopTaskImport.JsonOptions);
            ConversionRequest requestWithRegion = JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(), DesktopTaskImport.JsonOptions)!.ToRequest();
            new ProductPermissionService().Demand(requestWithRegion);
            ConversionResult result = _worker
                ? await new LegacyBridgeClient().ConvertAsync(requestWithRegion, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")), null, token)
                : await Task.Run(() => new ConversionEngine().ConvertAsync(requestWithRegion, null, token), token);
            OutputPaths = result.OutputFiles; Status.Text = UiText.T("区域导出已完成：") + string.Join("；", OutputPaths);
        });
        // Ignored while busy or before a page is shown. Only X is tested: with boundaries [100,
        // 200], a press at X=204 grabs index 1, and a press at X=150 gives -1 and starts a new
        // region. Capturing the mouse makes the release arrive even outside the surface.
        Surface.MouseLeftButtonDown += (_, args) =>
        {
            if (_busy || !_rendered) return;
            Point point = args.GetPosition(Surface); PdfTableRegion? region = CurrentRegion();
            _moving = region is null ? -1 : region.ColumnBoundaries.Select((value, index) => (value, index)).Where(item => Math.Abs(item.value - point.X) <= 6).Select(item => item.index).DefaultIfEmpty(-1).First();
            _start = point; Surface.CaptureMouse();
        };
        // A Rect built from two points covers both of them in any drag direction. _moving is reset
        // even when the edit throws.
        Surface.MouseLeftButtonUp += (_, args) =>
        {
            if (_start is not { } start) return;
            Point end = args.GetPosition(Surface); Surface.ReleaseMouseCapture(); _start = null;
            try { if (_moving >= 0) MoveColumnBoundary(_moving, end.X); else SelectRegion(new Rect(start, end)); }
            catch (Exception ex) { Status.Text = ex.Message; }
            _moving = -1;
        };
        Surface.MouseRightButtonUp += (_, args) =>
        {
            if (_busy || !_rendered) return;
            try { AddColumnBoundary(args.GetPosition(Surface).X); } catch (Exception ex) { Status.Text = ex.Message; }
        };
        // The fingerprint is captured first. Options passed in with the request are then converted
        // to visible coordinates before the editor is switched to that space. Finally the page
        // typed in PageText (initially 1) is previewed. Run's final SetControls then enables the
        // source-dependent buttons.
        Loaded += (_, _) => Run(async token =>
        {
            _source = await Task.Run(() => ConversionInputFingerprint.Capture(_request.InputFiles[0]), token);
            PdfManualTableOptions? legacy = _request.PdfManualTableOptions;
            if (legacy is not null)
            {
                PdfManualTableOptions visible = await Task.Run(() =>
                    PdfManualTableExtractor.ToVisibleCoordinates(_request.InputFiles[0], legacy, _request.InputPassword, token), token);
                token.ThrowIfCancellationRequested();
                Editor.Load(visible);
            }
            Editor.CoordinateSpace = PdfManualTableCoordinateSpace.VisiblePdfPig;
            Editor.SourceHashText.Text = _source.Sha256;
            await PreviewAsync(token);
        });
        // A close requested mid-operation is cancelled and deferred; Run's finally block calls
        // Close once the action has unwound.
        Closing += (_, args) => { if (_busy) { args.Cancel = true; _closing = true; _cancellation?.Cancel(); } };
        Closed += (_, _) =>
        {
            _request = BridgeJson.ApplySecrets(_request, "{}");
            // Releases the preview budget scope and the image before disposing the scratch
            // directory that held the rendered files.
            _cancellation?.Dispose(); _budget.Dispose(); PageImage.Source = null; _scratch.Dispose();
        };
        // Runs before any fingerprint exists, so accept, export and template controls start
        // disabled.
        SetControls();
    }

    /// <summary>
    /// Throws when no fingerprint has been captured yet or the file no longer matches it. Callers
    /// invoke it both before and after awaited or modal steps.
    /// </summary>
    private void CheckSource()
    {
        if (_source is null || !_source.MatchesCurrent()) throw new IOException(UiText.T("源PDF已变化，请重新框选区域。"));
    }

    /// <summary>
    /// Refuses to run while busy, and refuses a target whose full path equals the source PDF's,
    /// compared case-insensitively. The template is built from the current page and the hash-bound
    /// options.
    /// </summary>
    public void SaveTemplateTo(string path, string name)
    {
        if (_busy || _closing) throw new InvalidOperationException(UiText.T("请等待当前操作完成。"));
        CheckSource();
        if (Path.GetFullPath(path).Equals(Path.GetFullPath(_request.InputFiles[0]), StringComparison.OrdinalIgnoreCase))
            throw new IOException(UiText.T("模板不能覆盖源PDF。"));
        ManualTableTemplate template = ManualTableTemplateStore.Create(_request.InputFiles[0], _page, name, ReadBound(), _request.InputPassword);
        ManualTableTemplateStore.Save(path, template);
        Status.Text = UiText.F($"已保存{template.Regions.Count}区域模板，尚未应用其他页。");
    }

    /// <summary>
    /// The page range joins the distinct region pages in first-seen order: regions on pages 5, 3, 5
    /// give "5,3". The request is rebuilt with that pageRange through the JSON round trip and then
    /// replaces _request.
    /// </summary>
    public void ApplyTemplateFrom(string path)
    {
        if (_busy || _closing) throw new InvalidOperationException(UiText.T("请等待当前操作完成。"));
        CheckSource();
        ManualTableTemplateWindow preview = new(ManualTableTemplateStore.Load(path), _request.InputFiles[0], _page, _request.InputPassword) { Owner = this };
        if (preview.ShowDialog() != true || preview.Plan is not { } plan) return;
        CheckSource();
        string pageRange = string.Join(",", plan.Regions.Select(region => region.Page).Distinct());
        JsonObject node = JsonSerializer.SerializeToNode(ConversionTaskSpec.FromRequest(_request, _worker, 1, false, false, true, null, true, true), DesktopTaskImport.JsonOptions)!.AsObject();
        node["pageRange"] = pageRange;
        ConversionRequest parsed = JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(), DesktopTaskImport.JsonOptions)!.ToRequest();
        Editor.Load(plan);
        AppliedTemplatePageRange = pageRange;
        _request = parsed;
        DrawOverlay();
        Status.Text = UiText.F($"已明确应用{plan.Regions.Count}区域，新计划绑定当前来源。");
    }

    /// <summary>
    /// Always stamps the visible coordinate space and the captured hash onto the editor's regions.
    /// _source is non-null here because callers run CheckSource first, and it throws when the
    /// fingerprint is missing.
    /// </summary>
    private PdfManualTableOptions ReadBound()
    {
        PdfManualTableOptions options = Editor.Read() ?? throw new ArgumentException(UiText.T("请框选区域并启用人工参数。"));
        return new PdfManualTableOptions
        {
            CoordinateSpace = PdfManualTableCoordinateSpace.VisiblePdfPig,
            Regions = options.Regions,
            SourceSha256 = _source!.Sha256,
            Review = options.Review,
            OcrSource = options.OcrSource
        };
    }

    /// <summary>
    /// y is in visible PDF points measured up from the page bottom and must lie strictly between
    /// Bottom and Top. The explicit NaN check is needed because NaN fails both comparisons.
    /// Example: Bottom 100, Top 400, existing [200]; adding 300 stores "200,300", and adding 200
    /// again changes nothing.
    /// </summary>
    public void AddRowBoundary(double y)
    {
        if (_busy || _closing) throw new InvalidOperationException(UiText.T("请等待当前操作完成。"));
        CheckSource();
        PdfTableRegion region = CurrentRegion() ?? throw new ArgumentException(UiText.T("请先框选区域。"));
        if (y <= region.Bottom || y >= region.Top || double.IsNaN(y) || double.IsInfinity(y))
            throw new ArgumentException(UiText.T("行边界须在区域内部。"));
        // Rows.Last throws when no editor row has the current page's text.
        ManualTableRegionRow row = Editor.Rows.Last(item => item.Page == _page.ToString(CultureInfo.InvariantCulture));
        row.UseRowGrid = true;
        row.RowBorders = string.Join(",", (region.RowBoundaries ?? Array.Empty<double>()).Concat(new[] { y }).OrderBy(x => x).Distinct()
            .Select(ManualTableOptionsEditor.Format));
        // Row properties were changed in place, so the grid needs an explicit refresh to show
        // them.
        Editor.Grid.Items.Refresh(); DrawOverlay();
    }

    /// <summary>
    /// Returns the last region for the current page, the same one the row edits above target by
    /// taking the last matching row.
    /// </summary>
    private PdfTableRegion? CurrentRegion() => Editor.Rows.Count == 0 ? null :
        Editor.Read().Regions.LastOrDefault(region => region.Page == _page);

    /// <summary>
    /// The rectangle is in canvas coordinates with the origin at top-left. It must be at least 1
    /// unit wide and high and lie inside the page. With height 792, canvas top 100 and bottom 300
    /// become Top 692 and Bottom 492.
    /// </summary>
    public void SelectRegion(Rect rectangle)
    {
        CheckSource();
        if (!_rendered || rectangle.Width < 1 || rectangle.Height < 1 || rectangle.Left < 0 || rectangle.Top < 0 ||
            rectangle.Right > _width || rectangle.Bottom > _height) throw new ArgumentException(UiText.T("请在页面内框选正宽高区域。"));
        Editor.AddRegion(new PdfTableRegion { Page = _page, Left = rectangle.Left, Right = rectangle.Right,
            Bottom = _height - rectangle.Bottom, Top = _height - rectangle.Top });
        DrawOverlay();
    }
    public void AddColumnBoundary(double x)
    {
        PdfTableRegion region = CurrentRegion() ?? throw new ArgumentException(UiText.T("请先框选区域。"));
        // The new X is merged, de-duplicated and sorted; UpdateColumns rejects it if it falls
        // outside the region.
        UpdateColumns(region, region.ColumnBoundaries.Concat(new[] { x }).Distinct().OrderBy(value => value).ToArray());
    }

    /// <summary>
    /// After the replacement the list is re-sorted and de-duplicated, so dragging past a neighbour
    /// reorders the boundaries and landing on one merges them. [100, 200] with index 0 moved to 250
    /// becomes [200, 250]; moved to 200 it becomes [200].
    /// </summary>
    public void MoveColumnBoundary(int index, double x)
    {
        PdfTableRegion region = CurrentRegion() ?? throw new ArgumentException(UiText.T("请先框选区域。"));
        double[] columns = region.ColumnBoundaries.ToArray();
        if (index < 0 || index >= columns.Length) throw new ArgumentException(UiText.T("列不存在。"));
        columns[index] = x;
        UpdateColumns(region, columns.Distinct().OrderBy(value => value).ToArray());
    }

    private void UpdateColumns(PdfTableRegion region, IReadOnlyList<double> columns)
    {
        CheckSource();
        // Every boundary must be strictly inside Left and Right; on failure the editor row is left
        // unchanged.
        if (columns.Any(value => value <= region.Left || value >= region.Right)) throw new ArgumentException(UiText.T("列边界须在区域内部。"));
        Editor.Rows.Last(item => item.Page == _page.ToString(CultureInfo.InvariantCulture)).Columns =
            string.Join(",", columns.Select(ManualTableOptionsEditor.Format));
        Editor.Grid.Items.Refresh(); DrawOverlay();
    }

    private void DrawOverlay()
    {
        while (Surface.Children.Count > 1) Surface.Children.RemoveAt(Surface.Children.Count - 1);
        // Only the last region on the current page is drawn, so earlier regions for the same page
        // get no outline.
        PdfTableRegion? region = CurrentRegion(); if (region is null) return;
        Rectangle rectangle = new() { Width = region.Right - region.Left, Height = region.Top - region.Bottom,
            Stroke = Brushes.RoyalBlue, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(25, 50, 80, 230)), IsHitTestVisible = false };
        // Canvas top is the page height minus the region's PDF Top, flipping back to top-left
        // coordinates.
        Canvas.SetLeft(rectangle, region.Left); Canvas.SetTop(rectangle, _height - region.Top); Surface.Children.Add(rectangle);
        foreach (double x in region.ColumnBoundaries)
            Surface.Children.Add(new Line { X1 = x, X2 = x, Y1 = _height - region.Top, Y2 = _height - region.Bottom, Stroke = Brushes.OrangeRed, StrokeThickness = 2, IsHitTestVisible = false });
        // Row boundaries are optional; green lines are drawn at canvas Y = height − y.
        foreach (double y in region.RowBoundaries ?? Array.Empty<double>())
            Surface.Children.Add(new Line { X1 = region.Left, X2 = region.Right, Y1 = _height - y, Y2 = _height - y, Stroke = Brushes.Green, StrokeThickness = 2, IsHitTestVisible = false });
    }

    /// <summary>
    /// Nothing about the shown page changes until geometry, rendering, decoding, the source check
    /// and the aspect check have all succeeded. A failed preview therefore leaves the previous page
    /// and overlay usable.
    /// </summary>
    private async Task PreviewAsync(CancellationToken token)
    {
        CheckSource();
        if (!int.TryParse(PageText.Text, out int page)) throw new ArgumentException(UiText.T("物理页须为整数。"));
        (double width, double height, int pages) = await Task.Run(() => PdfManualTableExtractor.PreviewGeometry(_request.InputFiles[0], page, _request.InputPassword), token);
        PreviewImageBudget.DemandGeometry(width, height, 72);
        // At 72 DPI one rendered pixel corresponds to one PDF point. Overwrite lets a page be
        // previewed again into the same subfolder.
        ConversionRequest render = new() { Operation = ConversionOperation.PdfToPng, InputFiles = _request.InputFiles,
            OutputDirectory = _scratch.GetPath("p" + page.ToString(CultureInfo.InvariantCulture)),
            ToolsDirectory = _request.ToolsDirectory, InputPassword = _request.InputPassword,
            PageRange = page.ToString(CultureInfo.InvariantCulture), PdfImageDpi = 72, OutputPolicy = OutputPathPolicy.Overwrite,
            WorkerTimeoutSeconds = 30 };
        ConversionResult result = await new LegacyBridgeClient().ConvertAsync(render,
            LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")), null, token);
        BitmapSource image = PreviewImageBudget.Decode(result.OutputFiles.Single());
        token.ThrowIfCancellationRequested(); CheckSource();
        // A tolerance of 0.01 on width/height: a 612×792-point page (ratio ≈ 0.7727) needs a
        // rendered image with nearly the same ratio. Otherwise canvas clicks would not map to the
        // page's points.
        if (Math.Abs((double)image.PixelWidth / image.PixelHeight - width / height) > .01)
            throw new InvalidDataException(UiText.T("渲染与可见页几何比例不一致，不能框选。"));
        // If the budget later evicts this image while it is still shown, the image is removed and
        // _rendered cleared, so mouse edits stop instead of acting on a blank page.
        _budget.Register("table-page", new[] { image }, () => { if (PageImage.Source == image) { PageImage.Source = null; _rendered = false; } }, true);
        _page = page; _width = width; _height = height;
        Surface.Width = width; Surface.Height = height; PageImage.Width = width; PageImage.Height = height;
        PageImage.Source = image; _rendered = true; DrawOverlay();
        Status.Text = UiText.F($"第{page}/{pages}页 · {width:0.##}×{height:0.##} 可见页PDF点。");
    }

    /// <summary>
    /// async void, so every exception is caught here and shown in Status. Re-entry is refused while
    /// busy or closing, and each action gets a fresh token source. The previous token source is
    /// disposed first.
    /// </summary>
    private async void Run(Func<CancellationToken, Task> action)
    {
        if (_busy || _closing) return; _busy = true; SetControls();
        _cancellation?.Dispose(); _cancellation = new();
        try { await action(_cancellation.Token); }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消，原件及已有输出保留。"); }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { _busy = false; SetControls(); if (_closing) Close(); }
    }

    /// <summary>
    /// Cancel is the only button enabled while busy. Buttons that bind or use the source hash also
    /// wait for the fingerprint.
    /// </summary>
    private void SetControls()
    {
        Editor.IsEnabled = !_busy; Surface.IsEnabled = !_busy; PageText.IsEnabled = !_busy;
        PreviewButton.IsEnabled = !_busy; AcceptButton.IsEnabled = !_busy && _source is not null;
        ExportButton.IsEnabled = !_busy && _source is not null;
        SaveTemplateButton.IsEnabled = ApplyTemplateButton.IsEnabled = ReviewCellsButton.IsEnabled =
            ClearReviewButton.IsEnabled = RowBoundaryText.IsEnabled = AddRowBoundaryButton.IsEnabled = !_busy && _source is not null;
        CancelButton.IsEnabled = _busy;
    }
}
