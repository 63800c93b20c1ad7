/*
 * Renders one PDF page turned clockwise by a chosen right angle, to preview a manual OCR
 * orientation override. On load, LoadAsync checks for the image engine and reads the page's size.
 * It then renders that page to PNG at 144 DPI through the bridge worker into a temporary
 * directory, and decodes and rotates the image. The result is registered with the window's budget
 * scope, which is disposed on close.
 */
using System; using System.IO; using System.Linq; using System.Windows;
using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using Office3Convert.Core;
namespace Office3Convert.Wpf {
public sealed class OcrRotationPreviewWindow : Window {
    readonly string _path, _tools;
    int _page;
    int _degrees;
    string _password;
    bool _loaded;
    readonly PreviewImageBudget.Scope _budget = new PreviewImageBudget.Scope();
    public BitmapSource PreviewImage { get; private set; }
    public OcrRotationPreviewWindow(string path,int page,int degrees,string password,string tools){
        // Only exact right angles pass, so a value such as 45 or -90 throws before any field is
        // set.
        switch(degrees){case 0: case 90: case 180: case 270: break; default: throw new ArgumentException(UiText.T("请选择明确的0/90/180/270度覆盖。"));}
        _path=path;_page=page;_degrees=degrees;_password=password;_tools=tools;Title=UiText.F($"OCR手动方向预览 · 物理页 {page} · 顺时针 {degrees}°");
        Width=650;Height=560;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        WindowUsability.Attach(this); var panel=new DockPanel();Content=panel;DockPanel.SetDock(Status,Dock.Bottom);panel.Children.Add(Status);panel.Children.Add(Image);
        // If loading has finished, Closed disposes the cancellation source; otherwise the finally
        // block in LoadAsync does, once the window is no longer visible.
        Loaded+=async(_,_)=>{await LoadAsync();};Closed+=delegate{ _cancel.Cancel();_password=null;_budget.Dispose();if(_loaded)_cancel.Dispose();};
    }
    readonly System.Threading.CancellationTokenSource _cancel=new System.Threading.CancellationTokenSource();
    public Image Image{get;} = new Image{Stretch=Stretch.Uniform}; public TextBlock Status{get;} = new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(6)};
    /// <summary>
    /// A cancelled load returns quietly, and other errors reach Status only while the window is
    /// still open.
    /// </summary>
    async System.Threading.Tasks.Task LoadAsync(){
        try{
            var token=_cancel.Token; var detected=new CapabilityDetector().Detect(AppContext.BaseDirectory,_tools);
            if(!detected.IsAvailable("PDFtoImage")) throw new NotSupportedException(UiText.T("手动方向预览需要现代图像引擎；Win7路径未解禁。"));
            // Opening the source first fails fast on an unreadable file; the temporary directory
            // is removed when the block exits.
            using(File.OpenRead(_path)){ using(var temporary=SecureTemporaryDirectory.Create("manual-rotation-preview")){
                var inspection=await PdfInspectionWorker.InspectAsync(_path,_password,new PdfInspectionOptions{Mode=PdfInspectionMode.Dimensions,FirstPage=_page,MaxPages=1},token);
                if(!inspection.Readable||inspection.Pages.Count!=1)throw new InvalidDataException(UiText.T("无法取得所选物理页尺寸。"));
                // The size is checked at the same 144 DPI used for rendering, so an oversized page
                // throws before the worker starts.
                var page=inspection.Pages[0]; PreviewImageBudget.DemandGeometry(page.Width,page.Height,144);
                var request=new ConversionRequest{Operation=ConversionOperation.PdfToPng,InputFiles=new[]{_path},OutputDirectory=temporary.Path,ToolsDirectory=_tools,PageRange=_page.ToString(System.Globalization.CultureInfo.InvariantCulture),PdfImageDpi=144,InputPassword=_password,WorkerTimeoutSeconds=30};
                var worker=LegacyBridgeLocator.FindDefault()??throw new FileNotFoundException(UiText.T("Worker不可用。"));
                var result=await new LegacyBridgeClient().ConvertAsync(request,worker,null,token); token.ThrowIfCancellationRequested();
                // Single throws unless the worker wrote exactly one file.
                var image=PreviewImageBudget.Decode(result.OutputFiles.Single());
                var rotated=new TransformedBitmap(image,new RotateTransform(_degrees));rotated.Freeze();
                _budget.Register("manual-page",new[]{image,rotated},delegate{Image.Source=null;PreviewImage=null;},true);
                PreviewImage=rotated;Image.Source=rotated; Status.Text=UiText.F($"物理页{_page}，手动顺时针{_degrees}°。仅预览方向；Archive自动纠偏及识别结果以实际报告为准。");
            }} }catch(OperationCanceledException){ return; }catch(Exception e){ if(!_cancel.IsCancellationRequested)Status.Text=UiText.T("预览未完成：")+e.Message; } finally{ _loaded=true; if(!IsVisible)_cancel.Dispose(); }
    }
}}
