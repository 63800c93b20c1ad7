/*
 * Shows the annotation list from an earlier PDF inspection, renders the selected annotation's page
 * to PNG through an external worker and outlines it, and exports a JSON report on request. Both
 * actions go through Run, which allows one operation at a time, disables the controls and owns the
 * cancellation source. LocateAsync compares the source file's SHA-256 with the inspection's before
 * rendering and checks the fingerprint again afterwards, so a changed PDF is refused. A close
 * requested during work cancels it and is repeated when the work ends; Closed then drops the
 * password, image budget and scratch directory.
 */
#pragma warning disable CA1416
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Office3Convert.Core;
using Rectangle=System.Windows.Shapes.Rectangle;
using Polygon=System.Windows.Shapes.Polygon;
namespace Office3Convert.Wpf;
/// <summary>桌面端显示PDF注释清单；原PDF保持不变。</summary>
public sealed class PdfAnnotationWindow:Window{
    private readonly PdfInspectionResult _result;private string?_password;
    private readonly SecureTemporaryDirectory _scratch=SecureTemporaryDirectory.Create("annotation-preview");
    private readonly PreviewImageBudget.Scope _budget=new();
    /// <summary>
    /// _closing records a close request made while busy, so Run's finally block can close the
    /// window once the operation ends.
    /// </summary>
    private CancellationTokenSource? _cancel;private bool _closing;
    public bool IsWorking{get;private set;}
    public PdfAnnotationItem? LocatedItem{get;private set;}
    public DataGrid ItemsGrid{get;}=new(){IsReadOnly=true,AutoGenerateColumns=true,Height=200};
    public Canvas Surface{get;}=new(){Background=Brushes.White,ClipToBounds=true};
    public Image PageImage{get;}=new(){Stretch=System.Windows.Media.Stretch.Fill};
    public Button PreviewButton{get;}=new(){Content=UiText.T("定位所选注释页"),Margin=new(4)};
    public Button ExportButton{get;}=new(){Content=UiText.T("明确导出正文JSON报告…"),Margin=new(4)};
    public Button CancelButton{get;}=new(){Content=UiText.T("取消当前预览"),Margin=new(4),IsEnabled=false};
    public TextBlock Status{get;}=new(){Margin=new(4),TextWrapping=TextWrapping.Wrap};

    public PdfAnnotationWindow(PdfInspectionResult result,string? password=null){
        // A null Annotations list means annotation detection was not run, so the window refuses to
        // open.
        if(result.Annotations is null)throw new ArgumentException(UiText.T("请先执行注释探测。"));
        _result=result;_password=password;
        WindowUsability.Attach(this);
        Title=UiText.T("PDF注释清单与页面定位");Width=1000;Height=800;
        DockPanel layout=new(){Margin=new(12)};StackPanel header=new();DockPanel.SetDock(header,Dock.Top);layout.Children.Add(header);
        header.Children.Add(new TextBlock{Text=UiText.T("清单显示页号、类型及可见范围；正文仅在明确导出的报告中。未知类型不解析正文。坐标为裁切/旋转后可见页左下角PDF点。"),TextWrapping=TextWrapping.Wrap});
        WrapPanel actions=new();actions.Children.Add(PreviewButton);actions.Children.Add(ExportButton);actions.Children.Add(CancelButton);header.Children.Add(actions);header.Children.Add(Status);header.Children.Add(ItemsGrid);
        // The rows array keeps the order of Items, which lets the preview handler map a selected
        // row back to its item by position.
        var rows=result.Annotations.Items.Select(item=>new{item.Page,item.Index,item.Type,item.SourceType,item.Supported,item.VisibleBounds,item.Hidden,item.LocationReason}).ToArray();
        ItemsGrid.ItemsSource=rows;
        Surface.Children.Add(PageImage);layout.Children.Add(new ScrollViewer{Content=Surface,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        Content=layout;Status.Text=UiText.F($"{result.Annotations.Items.Count}项，已完成{result.InspectedPageCount}页；{(result.Partial?UiText.T("部分结果：")+result.StopReason:UiText.T("所选范围完整"))}。原PDF及批注保持。");
        // Array.IndexOf compares row references and gives -1 when nothing is selected, which is
        // reported as an error.
        PreviewButton.Click+=(_,_)=>Run(async token=>{int index=Array.IndexOf(rows,ItemsGrid.SelectedItem);if(index<0)throw new ArgumentException(UiText.T("请先选择注释。"));await LocateAsync(result.Annotations.Items[index],token);});
        ExportButton.Click+=(_,_)=>{SaveFileDialog dialog=new(){Filter=UiText.T("注释JSON报告|*.json"),FileName=Path.GetFileNameWithoutExtension(result.Path)+"-annotations.json"};if(dialog.ShowDialog(this)==true)Run(async token=>{await SaveReportAsync(dialog.FileName,token);Status.Text=UiText.T("已明确导出注释正文报告。");});};
        CancelButton.Click+=(_,_)=>_cancel?.Cancel();
        // Closing during work is cancelled once; Run closes again after the operation stops.
        Closing+=(_,args)=>{if(IsWorking){args.Cancel=true;_closing=true;_cancel?.Cancel();}};
        Closed+=(_,_)=>{_password=null;PageImage.Source=null;_budget.Dispose();_scratch.Dispose();_cancel?.Dispose();};
    }
    public async Task SaveReportAsync(string path,CancellationToken token=default){
        token.ThrowIfCancellationRequested();
        // The token is checked before and at the start of the background task, but SaveReport
        // receives no token, so a started save runs to the end.
        await Task.Run(()=>{token.ThrowIfCancellationRequested();PdfAnnotationInspector.SaveReport(path,_result);},token);
    }
    public async Task LocateAsync(PdfAnnotationItem item,CancellationToken token=default){
        if(!_result.Annotations!.Items.Contains(item))throw new ArgumentException(UiText.T("注释不在当前清单。"));
        // Child 0 of Surface is PageImage; only the overlays added after it are removed.
        PageImage.Source=null;LocatedItem=null;
        while(Surface.Children.Count>1)Surface.Children.RemoveAt(Surface.Children.Count-1);
        using FileStream source=new(_result.Path,FileMode.Open,FileAccess.Read,FileShare.Read);var first=await Task.Run(()=>ConversionInputFingerprint.Capture(_result.Path),token);
        if(!first.Sha256.Equals(_result.Annotations.SourceSha256,StringComparison.OrdinalIgnoreCase))throw new IOException(UiText.T("源PDF已变化，请重新探测注释。"));
        // At 72 dpi one pixel equals one PDF point, so the page size in points is the pixel size
        // checked against the budget.
        PreviewImageBudget.DemandGeometry(item.PageWidth,item.PageHeight,72);
        // A GUID in each output folder name keeps repeated renders of the same page apart.
        ConversionRequest request=new(){Operation=ConversionOperation.PdfToPng,InputFiles=[_result.Path],ToolsDirectory=Path.Combine(AppContext.BaseDirectory,"Tools"),
            OutputDirectory=_scratch.GetPath("page"+item.Page+"-"+Guid.NewGuid().ToString("N")),PageRange=item.Page.ToString(),PdfImageDpi=72,InputPassword=_password,
            OutputPolicy=OutputPathPolicy.Reject,WorkerTimeoutSeconds=30};
        var result=await new LegacyBridgeClient().ConvertAsync(request,LegacyBridgeLocator.FindDefault()??throw new FileNotFoundException(UiText.T("Worker不可用。")),null,token);
        // Single requires exactly one output file, matching the one-page range.
        BitmapSource image=PreviewImageBudget.Decode(result.OutputFiles.Single());
        token.ThrowIfCancellationRequested();
        if(!first.MatchesCurrent())throw new IOException(UiText.T("源PDF已变化，请重新探测注释。"));
        // Example: a 612×792 page has ratio 0.773; a render whose ratio differs by more than 0.01
        // is rejected.
        if(Math.Abs(image.PixelWidth/(double)image.PixelHeight-item.PageWidth/item.PageHeight)>.01)throw new InvalidDataException(UiText.T("渲染与可见页比例不一致，不能定位。"));
        // When the budget releases this image, the page and overlays are cleared only if this
        // image is still the one shown.
        _budget.Register("annotation-page",[image],delegate{if(ReferenceEquals(PageImage.Source,image)){PageImage.Source=null;LocatedItem=null;while(Surface.Children.Count>1)Surface.Children.RemoveAt(Surface.Children.Count-1);}},true);
        Surface.Width=PageImage.Width=item.PageWidth;Surface.Height=PageImage.Height=item.PageHeight;PageImage.Source=image;
        // PDF coordinates start at the bottom left and canvas coordinates at the top left, so y is
        // flipped: with page height 792 and b.Top 700, the rectangle's top is at 92.
        if(item.VisibleBounds is{} b){Rectangle rectangle=new(){Width=b.Right-b.Left,Height=b.Top-b.Bottom,Stroke=Brushes.OrangeRed,StrokeThickness=2,IsHitTestVisible=false};Canvas.SetLeft(rectangle,b.Left);Canvas.SetTop(rectangle,item.PageHeight-b.Top);Surface.Children.Add(rectangle);
            // Quad points come in groups of four and an incomplete trailing group is skipped;
            // corners are visited as 0,1,3,2 to trace the quad's outline. Highlights are drawn
            // only when visible bounds exist.
            for(int q=0;q+3<item.HighlightPoints.Count;q+=4){Polygon shape=new(){Stroke=Brushes.RoyalBlue,StrokeThickness=1.5,Fill=new SolidColorBrush(System.Windows.Media.Color.FromArgb(45,255,220,0)),IsHitTestVisible=false};foreach(int point in new[]{0,1,3,2}){var quadPoint=item.HighlightPoints[q+point];shape.Points.Add(new(quadPoint.X,item.PageHeight-quadPoint.Y));}Surface.Children.Add(shape);}}
        LocatedItem=item;Status.Text=UiText.F($"物理页{item.Page}，注释{item.Index}，{item.Type}：{item.LocationReason}。范围标记用于定位，不修改原批注。");
    }
    private async void Run(Func<CancellationToken,Task>action){
        // A second click while busy, or any click after a close request, is ignored.
        if(IsWorking||_closing)return;IsWorking=true;PreviewButton.IsEnabled=ExportButton.IsEnabled=ItemsGrid.IsEnabled=false;CancelButton.IsEnabled=true;_cancel?.Dispose();_cancel=new();
        try{await action(_cancel.Token);}catch(OperationCanceledException){Status.Text=UiText.T("已取消预览。");}
        catch(Exception){Status.Text=UiText.T("注释预览或报告失败；请核对来源是否变化及当前运行时的渲染能力。");}
        finally{IsWorking=false;PreviewButton.IsEnabled=ExportButton.IsEnabled=ItemsGrid.IsEnabled=true;CancelButton.IsEnabled=false;if(_closing)Close();}
    }
}
