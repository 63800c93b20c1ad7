/*
 * Shows a window where a scanned two-page spread PDF can be split at a chosen width percentage,
 * previewed and then written out as a new PDF. Edits to the split inputs clear any earlier
 * preview. PreviewAsync fingerprints the source and asks PdfSpreadSplitter for a page plan. When
 * allowed, it also renders one source page with a red split line. It stores the plan with an
 * options snapshot, and GenerateAsync sends exactly that snapshot to the worker. Both operations
 * run through Work, which allows one operation at a time under one cancellation source and defers
 * a window close until the running operation ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Office3Convert.Core;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfImage = System.Windows.Controls.Image;

namespace Office3Convert.Wpf;

public sealed class PdfSpreadSplitWindow : Window
{
    private readonly string _input, _output, _tools; private string? _password;
    /// <summary>
    /// Holds the rendered preview PNGs in unique subfolders and is disposed when the window closes.
    /// </summary>
    private readonly SecureTemporaryDirectory _scratch = SecureTemporaryDirectory.Create("spread-preview");
    /// <summary>
    /// The preview bitmap is registered here; its release callback clears PageImage only if that
    /// bitmap is still the one shown.
    /// </summary>
    private readonly PreviewImageBudget.Scope _budget = new();
    public IReadOnlyList<string> OutputPaths { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// _closing records a close attempt made while busy; Work's finally block calls Close again
    /// once the operation ends.
    /// </summary>
    private CancellationTokenSource? _cancel; private bool _busy, _closing;
    /// <summary>
    /// The options and trimmed range from the last successful preview; GenerateAsync reads these
    /// rather than the live controls, so the output matches what was previewed.
    /// </summary>
    private PdfSpreadSplitOptions? _snapshot; private string _range=string.Empty;
    public bool IsWorking=>_busy; public PdfSpreadSplitPlan? Plan { get; private set; }
    public TextBox FractionText{get;}=new(){Text="50",Width=65,Margin=new Thickness(4)};
    public TextBox PageRangeText{get;}=new(){Width=150,Margin=new Thickness(4),ToolTip=UiText.T("留空处理全部物理页；未选页保持一页，源页顺序保持。")};
    public CheckBox RightToLeft{get;}=new(){Content=UiText.T("先右页后左页"),Margin=new Thickness(4)};
    public CheckBox Confirm{get;}=new(){Content=UiText.T("已核对分割线、输出顺序与尺寸，确认生成新PDF"),Margin=new Thickness(4)};
    public Button PreviewButton{get;}=new(){Content=UiText.T("预览分割线与页序"),Margin=new Thickness(4)};
    public Button GenerateButton{get;}=new(){Content=UiText.T("生成拆分PDF（收费）"),Margin=new Thickness(4),IsEnabled=false};
    public Button CancelButton{get;}=new(){Content=UiText.T("取消当前操作"),Margin=new Thickness(4),IsEnabled=false};
    public DataGrid PagesGrid{get;}=new(){IsReadOnly=true,AutoGenerateColumns=true,Height=170};
    public Canvas Surface{get;}=new(){ClipToBounds=true}; public WpfImage PageImage{get;}=new(){Stretch=System.Windows.Media.Stretch.Fill};
    public TextBlock Status{get;}=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4)};
    public PdfSpreadSplitWindow(string input,string? password,string output,string tools){_input=System.IO.Path.GetFullPath(input);_password=password;_output=System.IO.Path.GetFullPath(output);_tools=tools;Title=UiText.T("扫描双页拆分");Width=1000;Height=820;WindowUsability.Attach(this);
        var root=new DockPanel{Margin=new Thickness(12)}; var top=new StackPanel(); DockPanel.SetDock(top,Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock{Text=UiText.T("按当前裁切及旋转后看到的左右合扫页拆分。分割位置从左向右按宽度百分比计算，两个半页无间隙覆盖原可见页；原件保留。边界外内容仍在PDF中，拆分不用于删除敏感内容。新PDF不加密，需要时再执行PDF加密。"),TextWrapping=TextWrapping.Wrap});
        var row=new WrapPanel(); row.Children.Add(new TextBlock{Text=UiText.T("分割位置%"),VerticalAlignment=VerticalAlignment.Center}); row.Children.Add(FractionText);row.Children.Add(RightToLeft);row.Children.Add(new TextBlock{Text=UiText.T("物理页范围"),VerticalAlignment=VerticalAlignment.Center});row.Children.Add(PageRangeText);row.Children.Add(PreviewButton);row.Children.Add(GenerateButton);row.Children.Add(CancelButton);top.Children.Add(row);
        top.Children.Add(Confirm);top.Children.Add(Status);top.Children.Add(PagesGrid);Surface.Children.Add(PageImage);root.Children.Add(new ScrollViewer{Content=Surface,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Content=root;
        // Any change to the split position, range or direction discards the plan and unticks the
        // confirmation, so a stale preview cannot be generated.
        FractionText.TextChanged+=(_,_)=>Invalidate();PageRangeText.TextChanged+=(_,_)=>Invalidate();RightToLeft.Checked+=(_,_)=>Invalidate();RightToLeft.Unchecked+=(_,_)=>Invalidate();
        // Toggling the confirmation only re-evaluates whether Generate may be enabled.
        Confirm.Checked+=(_,_)=>SetControls();Confirm.Unchecked+=(_,_)=>SetControls();PreviewButton.Click+=async(_,_)=>await PreviewAsync();GenerateButton.Click+=async(_,_)=>await GenerateAsync();
        CancelButton.Click+=(_,_)=>_cancel?.Cancel();
        Closing+=(_,e)=>{if(_busy){e.Cancel=true;_closing=true;_cancel?.Cancel();}};
        Closed+=(_,_)=>{_password=null;PageImage.Source=null;_budget.Dispose();_scratch.Dispose();_cancel?.Dispose();};}
    /// <summary>
    /// Child 0 of Surface is always PageImage, so removing from index 1 strips the split-line
    /// overlay and keeps the image element.
    /// </summary>
    private void Invalidate(){if(_busy)return;Plan=null;_snapshot=null;Confirm.IsChecked=false;PagesGrid.ItemsSource=null;PageImage.Source=null;while(Surface.Children.Count>1)Surface.Children.RemoveAt(1);SetControls();}
    /// <summary>
    /// Generate needs all three conditions: the window is idle, a plan exists, and the confirmation
    /// is ticked.
    /// </summary>
    private void SetControls(){PreviewButton.IsEnabled=Confirm.IsEnabled=RightToLeft.IsEnabled=PageRangeText.IsEnabled=FractionText.IsEnabled=!_busy;CancelButton.IsEnabled=_busy;GenerateButton.IsEnabled=!_busy&&Plan is not null&&Confirm.IsChecked==true;}
    /// <summary>
    /// Calls made while busy or closing are ignored. A cancellation only reports status, while any
    /// other failure also drops the plan, snapshot and confirmation, so Generate stays disabled
    /// until a new preview succeeds.
    /// </summary>
    private async Task Work(Func<CancellationToken,Task> action){if(_busy||_closing)return;_busy=true;SetControls();_cancel?.Dispose();_cancel=new CancellationTokenSource();try{await action(_cancel.Token);}catch(OperationCanceledException){Status.Text=UiText.T("已取消，原件和已有输出保留。");}
        catch(Exception ex){Status.Text=ex.Message;Plan=null;_snapshot=null;Confirm.IsChecked=false;}finally{_busy=false;SetControls();if(_closing)Close();}}
    /// <summary>
    /// The text is parsed with the invariant culture, so "50" gives SplitFraction 0.5. The
    /// fingerprint is taken before planning so that a change to the file during preview can be
    /// detected afterwards.
    /// </summary>
    public Task PreviewAsync()=>Work(async token=>{Plan=null;_snapshot=null;Confirm.IsChecked=false;PageImage.Source=null;if(!double.TryParse(FractionText.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var percentage))throw new ArgumentException(UiText.T("分割位置须为1～99之间的百分比。"));var source=await Task.Run(()=>ConversionInputFingerprint.Capture(_input),token);var options=new PdfSpreadSplitOptions{SourceSha256=source.Sha256,SplitFraction=percentage/100d,RightToLeft=RightToLeft.IsChecked==true};var range=PageRangeText.Text.Trim();var plan=await Task.Run(()=>PdfSpreadSplitter.Preview(_input,options,range,_password,token),token);
        // First throws if every planned page is "Whole". Only that one source page is rendered, at
        // 72 DPI, into a fresh scratch folder, and existing files are rejected.
        var first=plan.Pages.First(page=>page.Side!="Whole");var request=new ConversionRequest{Operation=ConversionOperation.PdfToPng,InputFiles=new[]{_input},OutputDirectory=_scratch.GetPath("source-"+Guid.NewGuid().ToString("N")),ToolsDirectory=_tools,InputPassword=_password,PageRange=first.SourcePage.ToString(CultureInfo.InvariantCulture),PdfImageDpi=72,WorkerTimeoutSeconds=30,OutputPolicy=OutputPathPolicy.Reject};
        // Without PDF-to-image permission, the grid preview still completes without an image.
        // sameWidth adds up the output halves from that source page, which gives the full visible
        // width checked against the image budget before rendering. The line's x is PixelWidth
        // times the fraction; for example, 1224 px at 0.5 gives 612. Single() requires exactly one
        // rendered file.
        var permission=new ProductPermissionService();var imagesAvailable=permission.Check(request).Allowed;ConversionResult result=null!;if(imagesAvailable){var pages=plan.Pages.Where(p=>p.SourcePage==first.SourcePage).ToArray();double sameWidth=pages.Sum(p=>p.Width);PreviewImageBudget.DemandGeometry(sameWidth,first.Height,72);result=await new LegacyBridgeClient().ConvertAsync(request,LegacyBridgeLocator.FindDefault()??throw new FileNotFoundException(UiText.T("Worker不可用。")),cancellationToken:token);var bitmap=PreviewImageBudget.Decode(result.OutputFiles.Single());PageImage.Source=bitmap;Surface.Width=PageImage.Width=bitmap.PixelWidth;Surface.Height=PageImage.Height=bitmap.PixelHeight;while(Surface.Children.Count>1)Surface.Children.RemoveAt(1);var line=new Line{X1=bitmap.PixelWidth*options.SplitFraction,X2=bitmap.PixelWidth*options.SplitFraction,Y1=0,Y2=bitmap.PixelHeight,Stroke=WpfBrushes.Red,StrokeThickness=2,IsHitTestVisible=false};Surface.Children.Add(line);_budget.Register("spread-source",new[]{bitmap},()=>{if(ReferenceEquals(PageImage.Source,bitmap))PageImage.Source=null;},true);}
        // The plan is published only if the operation was not cancelled and the source still
        // matches its fingerprint. Otherwise the IOException reaches Work, which clears the state.
        token.ThrowIfCancellationRequested();if(!source.MatchesCurrent())throw new IOException(UiText.T("源PDF已变化，请重新预览。"));Plan=plan;_snapshot=options;_range=range;PagesGrid.ItemsSource=plan.Pages;Status.Text=UiText.F($"{plan.SourcePageCount}源页 → {plan.Pages.Count}输出页；{(options.RightToLeft?UiText.T("先右后左"):UiText.T("先左后右"))}，分割位置{percentage:0.###}%。")+(imagesAvailable?UiText.F($"图像显示源物理页{first.SourcePage}的实际分割线。"):UiText.T("页序和尺寸预览完成；图像预览需PDF转图片权限。"));});
    /// <summary>
    /// The options are rebuilt from the snapshot with Confirmed set, and the page range is the one
    /// that was previewed. Permission is demanded before the worker runs, with a longer timeout
    /// than the preview.
    /// </summary>
    public Task GenerateAsync()=>Work(async token=>{if(Plan is null||_snapshot is null||Confirm.IsChecked!=true)throw new ArgumentException(UiText.T("请先预览并明确确认。"));var request=new ConversionRequest{Operation=ConversionOperation.CropPdfMargins,InputFiles=new[]{_input},OutputDirectory=_output,ToolsDirectory=_tools,InputPassword=_password,PageRange=_range,PdfCropOptions=new PdfCropOptions{SpreadSplit=new PdfSpreadSplitOptions{SourceSha256=_snapshot.SourceSha256,Confirmed=true,SplitFraction=_snapshot.SplitFraction,RightToLeft=_snapshot.RightToLeft}},WorkerTimeoutSeconds=120};ProductPermissionService.DemandCurrent(request);
        // OutputPaths is set only after the worker returns, so it stays empty if the run fails or
        // is cancelled.
        var result=await new LegacyBridgeClient().ConvertAsync(request,LegacyBridgeLocator.FindDefault()??throw new FileNotFoundException(UiText.T("Worker不可用。")),cancellationToken:token);OutputPaths=result.OutputFiles;Status.Text=UiText.T("已按预览生成拆分PDF：")+string.Join("；",OutputPaths);});
}
