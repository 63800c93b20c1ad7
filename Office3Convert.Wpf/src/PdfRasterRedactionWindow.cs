/*
 * Lets the user drag rectangles on a rendered PDF page and turns them into a confirmed region
 * list, either for raster redaction or for region image export, depending on the request's
 * operation. On load it fingerprints the single input file. It then restores earlier regions whose
 * stored hash matches and renders the chosen page through a worker conversion at 72 DPI, so canvas
 * units equal PDF points. Drags go through AddRectangle, which flips Y into bottom-up PDF
 * coordinates, and DrawOverlay flips them back for display. All async work goes through Run, which
 * allows one task at a time with a shared cancellation source. Apply rechecks the file, validates
 * and closes, leaving the result in AppliedOptions or AppliedRegionOptions.
 */
namespace Office3Convert.Wpf;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading;
using System.Globalization;
using Office3Convert.Core;
using WpfPoint = System.Windows.Point;

public sealed class PdfRasterRedactionWindow : Window
{
    ConversionRequest _request;
    /// <summary>
    /// True when the operation is a region image export; it selects the texts, the overlay colour
    /// and which options Apply builds.
    /// </summary>
    readonly bool _regionExport;
    readonly SecureTemporaryDirectory _scratch;
    /// <summary>
    /// Captured on load; CheckSource compares it with the file before each preview and apply, and
    /// its hash tags the produced options.
    /// </summary>
    ConversionInputFingerprint? _source;
    CancellationTokenSource? _cancellation;
    /// <summary>
    /// Drag origin in canvas coordinates, set on mouse down and cleared on mouse up; null means no
    /// drag is in progress.
    /// </summary>
    WpfPoint? _start;
    /// <summary>
    /// _busy blocks input and re-entry while a task runs, _closing records a close requested during
    /// a task, and _rendered says a page image and its size are in place.
    /// </summary>
    bool _busy, _closing, _rendered;
    /// <summary>
    /// Size in PDF points of the page shown, with _page as its physical page number; used for
    /// clamping, flipping and filtering regions.
    /// </summary>
    double _width, _height;
    int _page;

    public bool IsWorking => _busy;
    public PdfRegionImageOptions? AppliedRegionOptions { get; private set; }


    public PdfRasterRedactionOptions? AppliedOptions { get; private set; }

    /// <summary>
    /// Holds the registered preview image and is disposed when the window closes.
    /// </summary>
    readonly PreviewImageBudget.Scope _budget = new();
    readonly List<PdfRasterRedactionRegion> _regions = new();

    public Canvas Surface { get; } = new() { Background=Brushes.White };
    public Image PageImage { get; } = new() { Stretch=Stretch.Fill };
    public TextBox PageText { get; } = new() { Text="1", Width=50, Margin=new Thickness(4) };
    public Button PreviewButton { get; } = new() { Content=UiText.T("查看页并框选"), Margin=new Thickness(4) };
    public Button ClearButton { get; } = new() { Content=UiText.T("清空全部矩形"), Margin=new Thickness(4) };
    public Button ApplyButton { get; } = new() { Content=UiText.T("应用已确认计划"), Margin=new Thickness(4) };
    public Button CancelButton { get; } = new() { Content=UiText.T("取消读取"), Margin=new Thickness(4) };
    public CheckBox ConfirmedCheck { get; } = new() { Content=UiText.T("已复核选区，确认文字、矢量、附件及交互全部丢失") };
    public TextBlock Status { get; } = new() { TextWrapping=TextWrapping.Wrap };

    public PdfRasterRedactionWindow(ConversionRequest request)
    {
        _regionExport = PdfRegionImageExporter.Supports(request.Operation);
        if (_regionExport) ConfirmedCheck.Content=UiText.T("已复核选区，确认导出独立区域图片，原PDF保留");
        // Exactly one input is accepted because the fingerprint and every preview read
        // InputFiles[0].
        if (request.InputFiles.Count != 1)
            throw new ArgumentException(UiText.T("框选遮盖接受一份PDF。"));
        ProductPermissionService.DemandCurrent(request);
        // Rendered preview pages are written here; it is disposed in the Closed handler.
        _scratch=SecureTemporaryDirectory.Create("raster-redaction-preview");

        _request = request;
        Title = _regionExport
            ? UiText.T("PDF区域图片框选复核")
            : UiText.T("PDF区域栅格遮盖复核");
        Width = 950; Height = 680; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new DockPanel { Margin = new Thickness(10) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        body.Children.Add(top);
        top.Children.Add(new TextBlock { Text = _regionExport
            ? UiText.T("在页面上拖动框选。绿色区域按所列顺序导出独立PNG/JPEG，原PDF保留。修改选区后须重新确认。")
            : UiText.T("在页面上拖动框选。所有页会生成新的栅格图像PDF，原件保留；黑色矩形内像素删除。支持Modern渲染器，生成前请逐页复核。"),
            TextWrapping=TextWrapping.Wrap });
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in new FrameworkElement[] {
            PageText, PreviewButton, ClearButton, ApplyButton, CancelButton })
            bar.Children.Add(item);
        top.Children.Add(bar);
        top.Children.Add(ConfirmedCheck);
        top.Children.Add(Status);
        Surface.Children.Add(PageImage);
        body.Children.Add(new ScrollViewer { Content = Surface,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto });
        Content = body;
        PreviewButton.Click += (_, _) => Run(PreviewAsync);
        // Clearing unchecks confirmation, so an emptied plan must be confirmed again.
        ClearButton.Click += (_, _) => { _regions.Clear(); ConfirmedCheck.IsChecked=false; DrawOverlay(); };
        CancelButton.Click += (_, _) => _cancellation?.Cancel();
        // Apply rechecks the file and validates with confirmation required; any failure only shows
        // its message and the window stays open.
        ApplyButton.Click += (_, _) => {
            try {
                CheckSource();
                if (_regionExport)
                {
                    var regionOptions=new PdfRegionImageOptions{
                        SourceSha256=_source!.Sha256,
                        Confirmed=ConfirmedCheck.IsChecked==true,
                        Regions=_regions.ToArray() };
                    PdfRegionImageExporter.ValidateOptions(regionOptions,true);
                    AppliedRegionOptions=regionOptions;
                    Close();
                    return;
                }
                var options=new PdfRasterRedactionOptions{
                    SourceSha256=_source!.Sha256,
                    Confirmed=ConfirmedCheck.IsChecked==true,
                    Regions=_regions.ToArray() };
                PdfRasterRedactor.ValidateOptions(options,true);
                AppliedOptions=options;
                Close();
            } catch(Exception exception){ Status.Text=exception.Message; }
        };
        // Presses are ignored while busy or before a page is shown; capturing the mouse lets the
        // release arrive even when it happens outside the canvas.
        Surface.MouseLeftButtonDown += (_, e) => {
            if (_busy || !_rendered) return;
            _start=e.GetPosition(Surface);
            Surface.CaptureMouse();
        };
        Surface.MouseLeftButtonUp += (_, e) => {
            // A release with no recorded press is ignored.
            if (_start is not WpfPoint start) return;
            _start=null; Surface.ReleaseMouseCapture();
            AddRectangle(start,e.GetPosition(Surface));
        };
        // On first show, fingerprints off the UI thread, restores regions whose saved hash matches
        // case-insensitively, then renders the page in PageText, which starts at 1.
        Loaded += (_,_) => Run(async token => {
            _source=await Task.Run(()=>ConversionInputFingerprint.Capture(_request.InputFiles[0]), token);
            if (_request.PdfRasterRedactionOptions is {} restored
                && string.Equals(restored.SourceSha256,_source.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                _regions.AddRange(restored.Regions);
            if (_regionExport && _request.PdfRegionImageOptions is {} restoredRegion
                && string.Equals(restoredRegion.SourceSha256,_source.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                _regions.AddRange(restoredRegion.Regions);
            await PreviewAsync(token);
        });
        // A close during a task is deferred: the task is cancelled, and Run's finally calls Close
        // again once _busy is false.
        Closing += (_, e) => { if (_busy) { _closing=true; _cancellation?.Cancel(); e.Cancel=true; } };
        Closed += (_, _) => { _request=BridgeJson.ApplySecrets(_request,"{}"); _cancellation?.Dispose(); PageImage.Source=null; _budget.Dispose(); _scratch.Dispose(); };
    }

    /// <summary>
    /// Turns a drag into a PDF rectangle: X is clamped to 0..width, and Y is clamped and flipped so
    /// that bottom is below top. On a 612×792 page, a drag from (50,100) to (200,300) gives left
    /// 50, right 200, top 692 and bottom 492. Drags with zero width or height are dropped, and any
    /// addition clears confirmation.
    /// </summary>
    public void AddRectangle(WpfPoint start, WpfPoint finish)
    {
        if (!_rendered || _busy) return;
        static double Clamp(double value,double max)=>Math.Max(0,Math.Min(max,value));
        var left=Clamp(Math.Min(start.X,finish.X),_width);
        var right=Clamp(Math.Max(start.X,finish.X),_width);
        var top=_height-Clamp(Math.Min(start.Y,finish.Y),_height);
        var bottom=_height-Clamp(Math.Max(start.Y,finish.Y),_height);
        if (right<=left || top<=bottom) return;
        // The limit of 1000 counts regions on all pages together.
        if (_regions.Count==1000)
        { Status.Text=UiText.T("矩形已达到1000项安全上限。"); return; }
        _regions.Add(new PdfRasterRedactionRegion{ Page=_page,
            Left=left,Bottom=bottom,Right=right,Top=top });
        ConfirmedCheck.IsChecked=false; DrawOverlay();
        Status.Text=UiText.F($"共{_regions.Count}个矩形，请复核后明确确认。");
    }
    /// <summary>
    /// Child 0 is PageImage, so everything after it is removed and redrawn for the current page
    /// only. Canvas top is height minus region top, which undoes the flip: top 692 on a 792 page is
    /// drawn at 100.
    /// </summary>
    void DrawOverlay()
    {
        while (Surface.Children.Count>1) Surface.Children.RemoveAt(1);
        foreach (var region in _regions.Where(r=>r.Page==_page))
        {
            var rectangle=new Rectangle{ Width=region.Right-region.Left, Height=region.Top-region.Bottom,
                Fill=_regionExport ? Brushes.LimeGreen : Brushes.Black,
                Opacity=_regionExport ? .30 : 1, IsHitTestVisible=false };
            Canvas.SetLeft(rectangle,region.Left); Canvas.SetTop(rectangle,_height-region.Top);
            Surface.Children.Add(rectangle);
        }
    }

    /// <summary>
    /// Throws when no fingerprint has been taken yet or the file no longer matches it.
    /// </summary>
    void CheckSource()
    {
        if (_source is null || !_source.MatchesCurrent())
            throw new IOException(UiText.T("源PDF已变化，请关闭并重新框选。"));
    }
    /// <summary>
    /// Reads the page geometry and renders that one page at 72 DPI into the scratch directory with
    /// a worker conversion. It then decodes the single output and shows it sized in PDF points.
    /// </summary>
    async Task PreviewAsync(CancellationToken token)
    {
        CheckSource();
        // A non-integer page throws; Run shows the message as status.
        if (!int.TryParse(PageText.Text,out var page))
            throw new ArgumentException(UiText.T("物理页须为整数。"));
        var geometry=await Task.Run(()=>PdfManualTableGeometry.Load(
            _request.InputFiles[0],page,_request.InputPassword),token);
        PreviewImageBudget.DemandGeometry(geometry.Width,geometry.Height,72);
        // For region export the preview operation comes from the exporter; otherwise the page is
        // rendered as PNG.
        var request=new ConversionRequest{
            Operation=_regionExport
                ? PdfRegionImageExporter.PreviewOperation(_request.Operation)
                : ConversionOperation.PdfToPng,
            InputFiles=_request.InputFiles,
            OutputDirectory=_scratch.GetPath($"page{page}"),
            ToolsDirectory=_request.ToolsDirectory,InputPassword=_request.InputPassword,
            PageRange=page.ToString(CultureInfo.InvariantCulture),PdfImageDpi=72,
            OutputPolicy=OutputPathPolicy.UniqueName,WorkerTimeoutSeconds=30 };
        var result=await new LegacyBridgeClient().ConvertAsync(request,LegacyBridgeLocator.FindDefault()
            ?? throw new FileNotFoundException(UiText.T("Worker不可用。")),null,token);
        // Single throws unless the worker produced exactly one file.
        var image=PreviewImageBudget.Decode(result.OutputFiles.Single());
        // Cancellation and the file are checked again because either may change while the worker
        // runs.
        token.ThrowIfCancellationRequested(); CheckSource();
        // The pixel aspect must match the page geometry within 0.01 so that drawn points line up
        // with the image; a 612×792 page has a ratio of about 0.773.
        if (Math.Abs(image.PixelWidth/(double)image.PixelHeight-geometry.Width/geometry.Height)>0.01)
            throw new InvalidDataException(UiText.T("渲染与可见页几何比例不一致，不能框选。"));
        // The release callback clears the image only if it is still the one shown, and then marks
        // the page unrendered so that dragging stops.
        _budget.Register("redaction-page",new[]{image},() => {
            if (ReferenceEquals(PageImage.Source,image)) { PageImage.Source=null; _rendered=false; }
        },true);
        // Page state changes only after every check has passed.
        _page=page;_width=geometry.Width;_height=geometry.Height;
        Surface.Width=PageImage.Width=_width; Surface.Height=PageImage.Height=_height;
        PageImage.Source=image; _rendered=true; DrawOverlay();
        Status.Text=UiText.F($"第{page}/{geometry.PageCount}页，{_width:0.##}×{_height:0.##}可见页PDF点，共{_regions.Count}个矩形。");
    }
    /// <summary>
    /// Runs one async action at a time with a fresh cancellation source. Cancellation and errors
    /// become status text, and a close requested during the run happens in finally.
    /// </summary>
    async void Run(Func<CancellationToken,Task> action)
    {
        if (_busy || _closing) return;
        _busy=true; Controls(); _cancellation?.Dispose(); _cancellation=new CancellationTokenSource();
        try { await action(_cancellation.Token); }
        catch(OperationCanceledException){ Status.Text=UiText.T("已取消读取。"); }
        catch(Exception exception){ Status.Text=exception.Message; }
        finally { _busy=false; Controls(); if (_closing) Close(); }
    }
    /// <summary>
    /// While busy only Cancel is enabled; otherwise every control except Cancel is enabled.
    /// </summary>
    void Controls()
    {
        PreviewButton.IsEnabled=ClearButton.IsEnabled=
            ApplyButton.IsEnabled=PageText.IsEnabled=ConfirmedCheck.IsEnabled=!_busy;
        CancelButton.IsEnabled=_busy;
    }
}
