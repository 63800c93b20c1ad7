/*
 * Lets the user make a compressed or text-preserving optimized copy of one PDF and compare it with
 * the source, both by measured size and text and by rendered page previews. On load the source is
 * hashed, its page count is read from a metadata inspection, and the window checks whether
 * PDF-to-PNG rendering is available before showing page 1. Every user action runs through RunWork,
 * which allows one operation at a time, owns the shared cancellation source and toggles the
 * controls. Generating validates the inputs, converts, hashes and compares the output, then
 * re-renders the current page. Each preview refresh first re-hashes both files so the images match
 * the files that were compared.
 */
using System; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Threading; using System.Threading.Tasks;
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using Office3Convert.Core;
namespace Office3Convert.Wpf { public partial class PdfCompressionWindow : Window {
 /// <summary>
 /// _scratch holds the rendered preview PNGs and is disposed when the window closes; _previewBudget
 /// tracks the decoded bitmaps currently on screen.
 /// </summary>
 readonly string _input,_output,_tools; string _password; readonly OutputPathPolicy _policy; readonly bool _worker; readonly SecureTemporaryDirectory _scratch=SecureTemporaryDirectory.Create("compression-preview"); readonly PreviewImageBudget.Scope _previewBudget=new PreviewImageBudget.Scope();
 /// <summary>
 /// _busy gates RunWork, and _closing records a close request made while work was running. The two
 /// hashes are Base64 SHA-256 baselines that later steps recheck.
 /// </summary>
 CancellationTokenSource _cancel; bool _busy,_closing,_canPreview; int _pageCount; string _sourceHash,_outputHash; public bool IsWorking=>_busy; public string LastOutput{get;private set;} public PdfCompressionEffect Comparison{get;private set;} public PdfTargetCompressionResult TargetComparison{get;private set;} public int PreviewPage{get;private set;}=1;
 /// <summary>
 /// The load work runs inside RunWork, so it can be cancelled and its errors become status text.
 /// The source is hashed before inspection so that every later check compares against the file as
 /// first opened. A partial or unreadable inspection throws. Without rendering support the method
 /// returns after the page count is set, which leaves generation usable. Closing while busy is
 /// refused and cancellation is requested; RunWork's finally then calls Close again.
 /// </summary>
 public PdfCompressionWindow(string input,string output,string tools,string password,OutputPathPolicy policy,bool worker,int dpi,int quality){_input=input;_output=output;_tools=tools;_password=password;_policy=policy;_worker=worker;InitializeComponent();CompressionDpiText.Text=dpi.ToString(CultureInfo.InvariantCulture);CompressionQualityText.Text=quality.ToString(CultureInfo.InvariantCulture);Loaded+=(_,_)=>RunWork(async token=>{_sourceHash=await Task.Run(()=>Hash(_input),token);var inspection=await PdfInspectionWorker.InspectAsync(_input,_password,new PdfInspectionOptions{Mode=PdfInspectionMode.Metadata},token);token.ThrowIfCancellationRequested();if(inspection.Partial)throw new InvalidDataException(UiText.T("PDF概要探测未完成：")+inspection.StopReason);if(!inspection.Readable||inspection.PageCount is null)throw new InvalidDataException(UiText.T("无法读取PDF，请提供正确密码。"));_pageCount=inspection.PageCount.Value;CompressionPageCountText.Text=UiText.F($"/ {_pageCount} 页");var report=await Task.Run(()=>new CapabilityDetector().Detect(AppContext.BaseDirectory,_tools),token);_canPreview=report.GetUnavailableReason(ConversionOperation.PdfToPng)==null;if(!_canPreview){CompressionStatusText.Text=UiText.T("页面图像预览不可用：")+report.GetUnavailableReason(ConversionOperation.PdfToPng)+UiText.T("。仍可尝试保留文字优化及实际体积比较。");return;}await RefreshPreviewsAsync(1,token);});Closing+=(_,e)=>{if(_busy){e.Cancel=true;_closing=true;_cancel?.Cancel();}};Closed+=(_,_)=>{_previewBudget.Dispose();_password=null;CompressionOriginalImage.Source=null;CompressionOutputImage.Source=null;_cancel?.Dispose();_scratch.Dispose();};}
 /// <summary>
 /// Because this is async void, every exception is caught here. A call made while busy or closing
 /// returns silently, so repeated clicks are ignored. The cancel message depends on whether a new
 /// PDF already exists.
 /// </summary>
 async void RunWork(Func<CancellationToken,Task> action){if(_busy||_closing)return;_busy=true;SetControls(false);_cancel?.Dispose();_cancel=new CancellationTokenSource();try{await action(_cancel.Token);}catch(OperationCanceledException){CompressionStatusText.Text=LastOutput==null?UiText.T("已取消，未完成的输出由事务回滚。"):UiText.T("当前操作已取消，已生成的新PDF保留。");}catch(Exception exception){CompressionStatusText.Text=(LastOutput==null?"":UiText.T("已生成新PDF，后续预览/比对未全部完成："))+exception.Message;}finally{_busy=false;SetControls(true);if(_closing)Close();}}
 /// <summary>
 /// The Cancel button is enabled only while work runs. On a one-page document both Previous and
 /// Next stay disabled, because 1 is neither greater than 1 nor less than 1.
 /// </summary>
 void SetControls(bool enabled){CompressionOptimizeRadio.IsEnabled=enabled;CompressionRasterRadio.IsEnabled=enabled;CompressionDpiText.IsEnabled=enabled;CompressionQualityText.IsEnabled=enabled;CompressionGenerateButton.IsEnabled=enabled;CompressionCancelButton.IsEnabled=!enabled;CompressionTargetCheck.IsEnabled=enabled;CompressionTargetText.IsEnabled=enabled;CompressionPageText.IsEnabled=enabled&&_canPreview;CompressionPageButton.IsEnabled=enabled&&_canPreview;CompressionPreviousButton.IsEnabled=enabled&&_canPreview&&PreviewPage>1;CompressionNextButton.IsEnabled=enabled&&_canPreview&&PreviewPage<_pageCount;}
 /// <summary>
 /// Earlier results are cleared first, so a failed run never leaves an old output or comparison on
 /// screen. If the source bytes differ from the load-time hash, generation stops.
 /// </summary>
 void GenerateClick(object sender,RoutedEventArgs args)=>RunWork(async token=>{LastOutput=null;Comparison=null;TargetComparison=null;_outputHash=null;CompressionOutputImage.Source=null;if(_sourceHash!=null&&await Task.Run(()=>Hash(_input),token)!=_sourceHash)throw new IOException(UiText.T("源PDF已变化，请重新打开压缩预览。"));
  // Target mode accepts 1024 to 536870912 bytes (512 MiB), and it always forces the raster path.
  bool targetMode=CompressionTargetCheck.IsChecked==true;long targetBytes=0;if(targetMode&&(!long.TryParse(CompressionTargetText.Text,out targetBytes)||targetBytes<1024||targetBytes>536870912))throw new ArgumentException(UiText.T("目标体积须为1024～536870912字节。"));
  // The defaults 144 and 85 apply only to optimize mode; in raster mode both fields must parse and
  // fall within their ranges.
  bool raster=targetMode||CompressionRasterRadio.IsChecked==true;int dpi=144,quality=85;if(raster&&(!int.TryParse(CompressionDpiText.Text,out dpi)||dpi<36||dpi>1200||!int.TryParse(CompressionQualityText.Text,out quality)||quality<1||quality>100))throw new ArgumentException(UiText.T("DPI须为36～1200，JPEG质量须为1～100。"));
  var request=new ConversionRequest{Operation=raster?ConversionOperation.CompressPdf:ConversionOperation.OptimizePdf,InputFiles=new[]{_input},OutputDirectory=_output,ToolsDirectory=_tools,InputPassword=_password,OutputPolicy=_policy,PdfImageDpi=dpi,JpegQuality=quality};
  // The permission check happens before any conversion starts; if it throws, RunWork shows the
  // message.
  new ProductPermissionService().Demand(request);CompressionStatusText.Text=UiText.T("正在转换…");
  // Passing ConvertAsync lets the target-size search use the worker when that mode is set.
  // Progress posts each attempt's DPI, quality and size to the status text on the UI thread.
  if(targetMode){var progress=new Progress<PdfCompressionAttempt>(attempt=>CompressionStatusText.Text=UiText.F($"尝试{attempt.Dpi}DPI / 质量{attempt.JpegQuality}：{attempt.Bytes:N0}字节"));var target=await PdfTargetSizeCompressor.CompressAsync(request,targetBytes,ConvertAsync,progress,token);TargetComparison=target;LastOutput=target.OutputPath;}
  else{var result=await ConvertAsync(request,token);LastOutput=result.OutputFiles.Single();}
  // The output hash is stored before comparing and previewing, so later refreshes can detect a
  // changed output. The percent format gives a sign for growth or shrinkage, for example +12.5 or
  // -40.0. The parameters reported as meeting the target are those of the last attempt. The
  // preview stays on the current page.
  var outputHash=await Task.Run(()=>Hash(LastOutput),token);_outputHash=outputHash;Comparison=await Task.Run(()=>PdfCompressionEffect.Compare(_input,LastOutput,_password,token),token);CompressionSummaryText.Text=UiText.F($"实际体积：{Comparison.InputBytes:N0} → {Comparison.OutputBytes:N0} 字节（{Comparison.SizeChangePercent:+0.0;-0.0;0.0}%）。\n")+(Comparison.OutputIsLarger?UiText.T("提示：输出比原文件更大，可改用其他策略或保留原件。\n"):"")+(Comparison.InputHasText?UiText.T("文字保留：")+(Comparison.ExtractedTextPreserved?UiText.T("逐页抽取结果一致。"):UiText.T("未保留一致的可抽取文字。")):UiText.T("原件没有可抽取文字，未声称新增搜索能力。"))+UiText.F($" 页数：{Comparison.InputPages} → {Comparison.OutputPages}。"); if(TargetComparison is not null){var final=TargetComparison.Attempts.Last();CompressionSummaryText.Text+=UiText.F($"\n目标{TargetComparison.TargetBytes:N0}字节，{TargetComparison.Attempts.Count}次尝试；达标参数{final.Dpi}DPI / 质量{final.JpegQuality}。");}if(_canPreview)await RefreshPreviewsAsync(PreviewPage,token);CompressionStatusText.Text=UiText.T("已生成新PDF：")+LastOutput;});
 /// <summary>
 /// A typed page outside 1 to the page count becomes a status error.
 /// </summary>
 void PageClick(object sender,RoutedEventArgs args)=>RunWork(async token=>{if(!int.TryParse(CompressionPageText.Text,out var page)||page<1||page>_pageCount)throw new ArgumentException(UiText.F($"预览页须为1～{_pageCount}。"));await RefreshPreviewsAsync(page,token);});
 void PreviousClick(object sender,RoutedEventArgs args)=>RunWork(token=>RefreshPreviewsAsync(PreviewPage-1,token));void NextClick(object sender,RoutedEventArgs args)=>RunWork(token=>RefreshPreviewsAsync(PreviewPage+1,token));
 /// <summary>
 /// If the output has fewer pages than the requested page, the right-hand image is left empty. The
 /// cancellation check before assignment keeps a cancelled render from replacing the shown pair.
 /// The budget entry "pair" receives a callback that clears both image sources.
 /// </summary>
 async Task RefreshPreviewsAsync(int page,CancellationToken token){if(!_canPreview)throw new InvalidOperationException(UiText.T("当前环境缺少页面图像预览能力。"));if(page<1||page>_pageCount)throw new ArgumentOutOfRangeException(nameof(page));if(_sourceHash!=null&&await Task.Run(()=>Hash(_input),token)!=_sourceHash)throw new IOException(UiText.T("源PDF已变化，请重新打开压缩预览。"));if(LastOutput!=null&&(_outputHash==null||await Task.Run(()=>Hash(LastOutput),token)!=_outputHash))throw new IOException(UiText.T("输出PDF已变化，请重新生成后比较。"));var original=await PreviewAsync(_input,_password,"before",page,token);BitmapSource output=null;if(LastOutput!=null&&Comparison!=null&&page<=Comparison.OutputPages)output=await PreviewAsync(LastOutput,null,"after",page,token);token.ThrowIfCancellationRequested();_previewBudget.Register("pair",output==null?new[]{original}:new[]{original,output},()=>{CompressionOriginalImage.Source=null;CompressionOutputImage.Source=null;},true);CompressionOriginalImage.Source=original;CompressionOutputImage.Source=output;PreviewPage=page;CompressionPageText.Text=page.ToString(CultureInfo.InvariantCulture);CompressionStatusText.Text=UiText.F($"正在查看第{page}页；缩放同时应用于两侧。");}
 /// <summary>
 /// The page is opened with PdfPig first so its size can be checked against the 72 DPI budget
 /// before rendering. The output file is rendered with no password. Each PNG goes to its role's
 /// scratch folder and is deleted once decoded.
 /// </summary>
 async Task<BitmapSource> PreviewAsync(string input,string password,string role,int page,CancellationToken token){await Task.Run(()=>{using var document=string.IsNullOrWhiteSpace(password)?UglyToad.PdfPig.PdfDocument.Open(input):UglyToad.PdfPig.PdfDocument.Open(input,new UglyToad.PdfPig.ParsingOptions{Password=password});var pageInformation=document.GetPage(page);PreviewImageBudget.DemandGeometry(pageInformation.Width,pageInformation.Height,72);},token);var request=new ConversionRequest{Operation=ConversionOperation.PdfToPng,InputFiles=new[]{input},OutputDirectory=_scratch.GetPath(role),ToolsDirectory=_tools,InputPassword=password,PageRange=page.ToString(CultureInfo.InvariantCulture),PdfImageDpi=72,OutputPolicy=OutputPathPolicy.UniqueName,ImageFileNamePattern="selected_{page}"};ProductPermissionService.DemandCurrent(request);var generated=(await Task.Run(()=>new ConversionEngine().ConvertAsync(request,null,token),token)).OutputFiles.Single();var image=PreviewImageBudget.Decode(generated);File.Delete(generated);return image;}
 void CancelClick(object s,RoutedEventArgs e){_cancel?.Cancel();}
 /// <summary>
 /// Hashes the whole file, so any changed byte gives a different value.
 /// </summary>
 static string Hash(string path){using(var crypt=SHA256.Create()){using(var stream=File.OpenRead(path))return Convert.ToBase64String(crypt.ComputeHash(stream));}}
 /// <summary>
 /// Worker mode fails if no default worker is found; otherwise the engine runs on the thread pool.
 /// </summary>
 async Task<ConversionResult> ConvertAsync(ConversionRequest item,CancellationToken cancellation){if(_worker){var bridge=new LegacyBridgeClient();var worker=LegacyBridgeLocator.FindDefault()??throw new FileNotFoundException(UiText.T("Worker不可用。"));return await bridge.ConvertAsync(item,worker,null,cancellation);}return await Task.Run(()=>new ConversionEngine().ConvertAsync(item,null,cancellation),cancellation);}
}}
