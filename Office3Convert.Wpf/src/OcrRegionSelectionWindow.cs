/*
 * Shows one PDF page rendered at a chosen DPI and lets the user pick an OCR region on it in raster
 * pixels, by dragging on the preview or typing into four boxes. On load it fingerprints the
 * source, asks the inspection worker for the page size, checks size limits, renders the page
 * through the bridge, decodes it and checks that the pixel size and the fingerprint still match.
 * Both drags and typed edits feed the same boxes, and every edit redraws the red outline and
 * clears the confirmation tick. Accept validates the region and checks the fingerprint again
 * before it sets Region and closes the dialog.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class OcrRegionSelectionWindow : Window
{
    /// <summary>
    /// _source stays null until the load captures it, so Accept cannot pass the fingerprint check
    /// before then; _password is cleared when the window closes.
    /// </summary>
    readonly string _input; readonly string _tools; readonly int _page; readonly int _dpi; string? _password; ConversionInputFingerprint? _source;
    readonly CancellationTokenSource _cancel = new(); readonly PreviewImageBudget.Scope _budget = new();
    readonly Canvas _canvas = new(); readonly System.Windows.Controls.Image _image = new() { Stretch = Stretch.Fill };
    readonly Rectangle _outline = new() { Stroke = Brushes.Red, StrokeThickness = 2, IsHitTestVisible = false };
    public TextBox LeftBox { get; } = new() { Text = "0", Width = 70 };
    public TextBox TopBox { get; } = new() { Text = "0", Width = 70 };
    public TextBox WidthBox { get; } = new() { Text = "1", Width = 70 };
    public TextBox HeightBox { get; } = new() { Text = "1", Width = 70 };
    public CheckBox ConfirmCheck { get; } = new() { Content = UiText.T("确认仅识别红框内的内容"), Margin = new Thickness(6) };
    public Button AcceptButton { get; } = new() { Content = UiText.T("使用此识别区域"), IsEnabled = false, Margin = new Thickness(6) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
    public BitmapSource? PreviewImage { get; private set; }
    public OcrRecognitionRegion? Region { get; private set; }
    /// <summary>
    /// _start is the drag anchor in canvas units; _scale is display pixels per raster pixel;
    /// _loaded tells Closed whether LoadAsync has finished.
    /// </summary>
    Point? _start; double _scale; bool _loaded;

    public OcrRegionSelectionWindow(string input, int page, int dpi, string? password, string tools)
    {
        _input = input; _page = page; _dpi = dpi; _password = password; _tools = tools;
        // The range check runs after the fields are assigned, so a bad page or DPI throws before
        // any UI is built.
        if (page < 1 || dpi is < 36 or > 1200) throw new ArgumentException(UiText.T("页号或DPI无效。"));
        Title = UiText.F($"OCR识别区域 · 物理页{page} · {dpi} DPI");
        Width=850; Height=680; WindowStartupLocation=WindowStartupLocation.CenterOwner; WindowUsability.Attach(this);
        var root = new DockPanel { Margin = new Thickness(10) }; Content = root;
        var bottom = new StackPanel { };
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        bottom.Children.Add(new TextBlock { Text = UiText.T("在页面上拖出矩形，或填写可见原页左上角像素坐标。区域随DPI、源文件和页尺寸绑定；重新运行会保存独立尝试。"), TextWrapping=TextWrapping.Wrap });
        var grid=new WrapPanel(); bottom.Children.Add(grid);
        // Typing in any box redraws the outline, and through UpdateOutline also clears the
        // confirmation tick.
        foreach(var (label,box) in new[]{(UiText.T("左"),LeftBox),(UiText.T("上"),TopBox),(UiText.T("宽"),WidthBox),(UiText.T("高"),HeightBox)}) { grid.Children.Add(new TextBlock{Text=label,Margin=new Thickness(6)}); grid.Children.Add(box); box.TextChanged += (_,_)=>UpdateOutline(); }
        bottom.Children.Add(ConfirmCheck); bottom.Children.Add(Status);
        var actions=new WrapPanel(); bottom.Children.Add(actions); actions.Children.Add(AcceptButton); actions.Children.Add(new Button{Content=UiText.T("取消"),IsCancel=true,Margin=new Thickness(6)});
        _canvas.Children.Add(_image); _canvas.Children.Add(_outline); root.Children.Add(new ScrollViewer{Content=_canvas,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        // Capturing the mouse lets the button-up reach the canvas even if the pointer is released
        // outside it.
        _canvas.MouseLeftButtonDown += (_,args)=>{_start=args.GetPosition(_canvas);_canvas.CaptureMouse();};
        _canvas.MouseLeftButtonUp += (_,args)=>
        {
            // A release without a matching press, or before the preview exists, is ignored.
            if(_start is not {}s || PreviewImage is null) return; var e=args.GetPosition(_canvas); _start=null; _canvas.ReleaseMouseCapture();
            // Canvas points are divided by _scale to get raster pixels; left and top round down
            // and right and bottom round up, so every partly covered pixel is included. At _scale
            // 0.5, X from 50 to 100.2 gives left 100, right ceil(200.4)=201, width 101.
            int left=Math.Max(0,Math.Min(PreviewImage.PixelWidth-1,(int)Math.Floor(Math.Min(s.X,e.X)/_scale)));
            int top=Math.Max(0,Math.Min(PreviewImage.PixelHeight-1,(int)Math.Floor(Math.Min(s.Y,e.Y)/_scale)));
            // Right and bottom stay at least one pixel past left and top, so the region is never
            // empty, and never beyond the raster edge.
            int right=Math.Max(left+1,Math.Min(PreviewImage.PixelWidth,(int)Math.Ceiling(Math.Max(s.X,e.X)/_scale)));
            int bottomEdge=Math.Max(top+1,Math.Min(PreviewImage.PixelHeight,(int)Math.Ceiling(Math.Max(s.Y,e.Y)/_scale)));
            LeftBox.Text=left.ToString(CultureInfo.InvariantCulture);TopBox.Text=top.ToString(CultureInfo.InvariantCulture);
            // Each box assignment fires TextChanged, so the outline is redrawn from these values.
            WidthBox.Text=(right-left).ToString(CultureInfo.InvariantCulture);HeightBox.Text=(bottomEdge-top).ToString(CultureInfo.InvariantCulture);ConfirmCheck.IsChecked=false;
        };
        AcceptButton.Click += (_,_)=>
        {
            try
            {
                // A non-integer box or a failed validation throws, and its message is shown in
                // Status while the dialog stays open.
                var r=ReadRegion(); OcrRecognitionRegionPolicy.Validate(r);
                // The source is checked again at accept time, so a file changed after the preview
                // loaded is rejected.
                if(_source?.MatchesCurrent()!=true) throw new IOException(UiText.T("源文件已变化，请重新框选。"));
                Region=r; DialogResult=true;
            }
            catch(Exception error){Status.Text=error.Message;}
        };
        // The cancellation source is disposed here only if loading has finished; otherwise
        // LoadAsync disposes it in its finally block once the window is no longer visible.
        Loaded += async (_,_)=>await LoadAsync(); Closed += (_,_)=>{_cancel.Cancel();_password=null;_budget.Dispose();if(_loaded)_cancel.Dispose();};
    }
    OcrRecognitionRegion ReadRegion()
    {
        // Box text is parsed as an invariant-culture integer.
        static int Number(TextBox box){if(!int.TryParse(box.Text,NumberStyles.Integer,CultureInfo.InvariantCulture,out var value))throw new ArgumentException(UiText.T("选区坐标须填写整数。"));return value;}
        // The raster size is 0 when no preview is loaded.
        return new() { SourceSha256=_source?.Sha256??"", Confirmed=ConfirmCheck.IsChecked==true, Page=_page,Dpi=_dpi,RasterWidth=PreviewImage?.PixelWidth??0,RasterHeight=PreviewImage?.PixelHeight??0,
            Left=Number(LeftBox),Top=Number(TopBox),Width=Number(WidthBox),Height=Number(HeightBox)};
    }
    void UpdateOutline()
    {
        // Any edit clears the tick, so the user must confirm again after a change.
        if(PreviewImage is null) return; ConfirmCheck.IsChecked=false;
        try
        {
            // Confirmed is forced true, so the outline's visibility depends only on the
            // coordinates and not on the checkbox.
            var draft=ReadRegion() with{Confirmed=true}; OcrRecognitionRegionPolicy.Validate(draft);
            Canvas.SetLeft(_outline,draft.Left*_scale);Canvas.SetTop(_outline,draft.Top*_scale);_outline.Width=draft.Width*_scale;_outline.Height=draft.Height*_scale;_outline.Visibility=Visibility.Visible;
        }
        catch(ArgumentException) {_outline.Visibility=Visibility.Collapsed;}
    }
    /// <summary>
    /// Cancellation is swallowed silently; other errors are shown in Status unless the window is
    /// already cancelling, and _loaded is always set on exit.
    /// </summary>
    async Task LoadAsync()
    {
        try
        {
            var token=_cancel.Token;
            if(!new CapabilityDetector().Detect(AppContext.BaseDirectory,_tools).IsAvailable("PDFtoImage")) throw new NotSupportedException(UiText.T("区域预览需要Modern图像引擎；Win7路径未解禁。"));
            // The source stays open with read sharing until the render finishes; files over 256
            // MiB are refused.
            using var source=new FileStream(_input,FileMode.Open,FileAccess.Read,FileShare.Read);
            if(source.Length>256L*1024*1024) throw new NotSupportedException(UiText.T("区域OCR源PDF安全上限256MiB。"));
            _source=ConversionInputFingerprint.Capture(_input);
            var inspection=await PdfInspectionWorker.InspectAsync(_input,_password,new() { Mode=PdfInspectionMode.Full,FirstPage=_page,MaxPages=1},token,null,null);
            if(!inspection.Readable || inspection.Pages.Count!=1) throw new InvalidDataException(UiText.T("无法取得所选页尺寸。"));
            var page=inspection.Pages[0];
            PreviewImageBudget.DemandGeometry(page.Width,page.Height,_dpi);
            // Page size in points at 72 per inch becomes pixels: 612×792 pt at 300 DPI gives
            // 2550×3300, about 8.4 million pixels, within the 16 million limit.
            double width=Math.Ceiling(page.Width*_dpi/72d),height=Math.Ceiling(page.Height*_dpi/72d);
            if(width>16384 || height>16384 || width*height>16_000_000) throw new NotSupportedException(UiText.T("OCR选区预览单页限1600万像素。"));
            using var temp=SecureTemporaryDirectory.Create("ocr-region-preview");
            // Only this one page is rendered to PNG, into a temporary directory that is removed by
            // the using scope.
            var request=new ConversionRequest { Operation=ConversionOperation.PdfToPng,InputFiles=[_input],OutputDirectory=temp.Path,ToolsDirectory=_tools,PageRange=_page.ToString(CultureInfo.InvariantCulture),PdfImageDpi=_dpi,InputPassword=_password,WorkerTimeoutSeconds=30 };
            if(LegacyBridgeLocator.FindDefault() is not {} bridge) throw new FileNotFoundException(UiText.T("Worker不可用。"));
            var result=await new LegacyBridgeClient().ConvertAsync(request,bridge,null,token);
            // If the window closed while the conversion ran, the method stops here before the
            // image is decoded.
            token.ThrowIfCancellationRequested();
            // Single throws unless the bridge produced exactly one output file.
            var image=PreviewImageBudget.Decode(result.OutputFiles.Single());
            // The decoded size must equal the size computed from the inspected page.
            if(image.PixelWidth!=width || image.PixelHeight!=height || !_source.MatchesCurrent()) throw new IOException(UiText.T("渲染尺寸或源文件变化，未保存区域。"));
            // When the budget releases the image, the callback clears both the displayed source
            // and PreviewImage.
            _budget.Register("region",[image],()=>{_image.Source=null;PreviewImage=null;},true);
            PreviewImage=image;
            // Wide pages are scaled down to 760 display pixels, so 2550 px gives a scale of about
            // 0.298; narrower pages stay at 1:1.
            _image.Source=image; _scale=Math.Min(1,760d/image.PixelWidth); _canvas.Width=_image.Width=image.PixelWidth*_scale; _canvas.Height=_image.Height=image.PixelHeight*_scale;
            // Left and top keep their initial 0, so the default region is the whole page.
            WidthBox.Text=image.PixelWidth.ToString(CultureInfo.InvariantCulture);HeightBox.Text=image.PixelHeight.ToString(CultureInfo.InvariantCulture);
            AcceptButton.IsEnabled=true;UpdateOutline();Status.Text=UiText.T("已绑定原页尺寸，请选择并确认识别区域。");
        }
        catch(OperationCanceledException) {}
        catch(Exception error) {if(!_cancel.IsCancellationRequested) Status.Text=UiText.T("预览未完成：")+error.Message;}
        finally {_loaded=true;if(!IsVisible)_cancel.Dispose();}
    }
}
