/*
 * Lets the user split PDF pages into a poster, preview the plan, confirm it, and then generate the
 * poster through the worker. PreviewAsync reads the fields and asks PdfPosterBuilder for a tile
 * plan. It may also render the first tile's source page into the scratch directory and outline
 * that page's tiles on the image. It then stores the plan, an options snapshot and the page range.
 * GenerateAsync sends only those stored values, so any edit to an input discards them. Both
 * operations run through Work, which allows one at a time and handles cancellation and window
 * closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>Modal controller for raster source/poster preview and fully staged native N-up generation.</summary>
public sealed class PdfPosterWindow : Window
{
    /// <summary>
    /// Input and output are resolved to full paths once, in the constructor.
    /// </summary>
    private readonly string _input, _output, _tools;
    /// <summary>
    /// Passed to every worker request and set to null when the window closes.
    /// </summary>
    private string? _password;
    /// <summary>
    /// _busy is true while Work runs an operation. _closing records a close that was asked for
    /// during an operation, so Work can finish the close afterwards.
    /// </summary>
    private bool _busy, _closing;
    /// <summary>
    /// A new source is made for each Work call, and the previous one is disposed first.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Options taken at the last successful preview. GenerateAsync uses these rather than the
    /// current field values, and Invalidate clears them.
    /// </summary>
    private PdfPosterOptions? _snapshot;
    /// <summary>
    /// Trimmed page-range text from the same preview as _snapshot, reused verbatim by
    /// GenerateAsync.
    /// </summary>
    private string _range="";
    /// <summary>
    /// Holds the rendered source PNG under the "source" subfolder and is disposed when the window
    /// closes.
    /// </summary>
    private readonly SecureTemporaryDirectory _scratch = new();
    private readonly PreviewImageBudget.Scope _budget; public bool IsWorking=>_busy;
    /// <summary>
    /// Non-null only after a preview succeeds and the source still matches its fingerprint. The
    /// Generate button requires it.
    /// </summary>
    public PdfPosterPlan? Plan { get; private set; }
    /// <summary>
    /// Filled with the worker's output files after a successful generation.
    /// </summary>
    public IReadOnlyList<string> OutputPaths { get; private set; } = [];
    public TextBox ColumnsText { get; } = new() { Text="2", Margin=new(0,4,0,4), Width=90 };
    public TextBox RowsText { get; } = new() { Text="2", Margin=new(0,4,0,4), Width=90 };
    public TextBox OverlapText { get; } = new() { Text="10", Margin=new(0,4,0,4), Width=90 };
    public TextBox MarginText { get; } = new() { Text="0", Margin=new(0,4,0,4), Width=90 };
    public TextBox PageRangeText { get; } = new() { Text="all", Margin=new(0,4,0,4), Width=240 };
    public ComboBox PaperCombo { get; } = new() { ItemsSource=Enum.GetValues(typeof(ImagePdfPaperSize)), SelectedItem=ImagePdfPaperSize.A4, Margin=new(0,4,0,4), Width=120 };
    public ComboBox OrientationCombo { get; } = new() { ItemsSource=Enum.GetValues(typeof(ImagePdfOrientation)), SelectedItem=ImagePdfOrientation.Automatic, Margin=new(0,4,0,4), Width=120 };
    public ComboBox OrderCombo { get; } = new() { ItemsSource=Enum.GetValues(typeof(PdfNUpReadingOrder)), SelectedItem=PdfNUpReadingOrder.RowMajor, Margin=new(0,4,0,4), Width=190 };
    public CheckBox MarksCheck { get; } = new() { IsChecked=true, Content=UiText.T("生成拼接裁切标记"), Margin=new(0,4,0,4) };
    public CheckBox Confirm { get; } = new() { Content=UiText.T("已核对范围、纸张、方向、重叠与标记。必须预览后确认。"), Margin=new(0,4,0,4) };
    public Button PreviewButton { get; } = new() { Content=UiText.T("预览计划与源/拼接页图像"), Margin=new(0,4,0,4), Width=230 };
    public Button GenerateButton { get; } = new() { Content=UiText.T("生成新海报PDF"), Margin=new(0,4,0,4), Width=200, IsEnabled=false };
    public Button CancelButton { get; } = new() { Content=UiText.T("取消"), Margin=new(0,4,0,4), Width=100, IsEnabled=false };
    /// <summary>
    /// Columns are added in the constructor and bound by name to the anonymous rows built at the
    /// end of PreviewAsync.
    /// </summary>
    public DataGrid TilesGrid { get; } =new(){IsReadOnly=true,AutoGenerateColumns=false,Height=145};
    /// <summary>
    /// PageImage stays as child 0 of Surface. Tile outlines are added after it, and both Invalidate
    /// and PreviewAsync remove every child from index 1 onward.
    /// </summary>
    public Canvas Surface { get; } = new() { Width=640, Height=420 }; public Image PageImage { get; } = new() { Width=640, Height=420, Stretch=System.Windows.Media.Stretch.Fill };
    public TextBlock Status { get; } = new() { Margin=new(0,6,0,6), TextWrapping=TextWrapping.Wrap };

    public PdfPosterWindow(string input, string? password, string output, string tools)
    {
        _input = Path.GetFullPath(input); _password = password; _output = Path.GetFullPath(output); _tools = tools; _budget = new();
        Title = UiText.T("海报分块"); Width = 1000; Height = 860; WindowUsability.Attach(this);
        var root = new DockPanel { Margin = new Thickness(12) }; var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiText.T("把所选源页放大分块到多张纸，相邻块按重叠量重复以便拼接。先预览计划和图像，核对后确认再生成新PDF；原件保留。"), TextWrapping = TextWrapping.Wrap });
        void Row(params (string Label, FrameworkElement Field)[] fields) { var row = new WrapPanel(); foreach (var (label, field) in fields) { row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 4, 0) }); row.Children.Add(field); } top.Children.Add(row); }
        Row((UiText.T("列"), ColumnsText), (UiText.T("行"), RowsText), (UiText.T("重叠mm"), OverlapText), (UiText.T("页边距mm"), MarginText));
        Row((UiText.T("纸张"), PaperCombo), (UiText.T("方向"), OrientationCombo), (UiText.T("拼接顺序"), OrderCombo), (UiText.T("物理页范围"), PageRangeText));
        top.Children.Add(MarksCheck); top.Children.Add(Confirm);
        var buttons = new WrapPanel(); buttons.Children.Add(PreviewButton); buttons.Children.Add(GenerateButton); buttons.Children.Add(CancelButton); top.Children.Add(buttons);
        top.Children.Add(Status);
        // These names must match the property names of the anonymous row type in PreviewAsync, or
        // the cells stay blank.
        foreach (var column in new[] { "OutputPage", "SourcePage", "Row", "Column", "Left", "Bottom", "Right", "Top", "Scale" })
            TilesGrid.Columns.Add(new DataGridTextColumn { Header = column, Binding = new System.Windows.Data.Binding(column) });
        top.Children.Add(TilesGrid);
        Surface.Children.Add(PageImage);
        root.Children.Add(new ScrollViewer { Content = Surface, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Any edit to a number, a choice or the range discards the preview, so Generate cannot run
        // with settings that were never previewed.
        foreach (var box in new[] { ColumnsText, RowsText, OverlapText, MarginText, PageRangeText }) box.TextChanged += Invalidate_TextChanged;
        foreach (var combo in new[] { PaperCombo, OrientationCombo, OrderCombo }) combo.SelectionChanged += Invalidate_SelectionChanged;
        // The marks change the plan, so either state discards it; the buttons then follow.
        MarksCheck.Checked += Invalidate_Checked; MarksCheck.Unchecked += InvalidateConfirmation_Checked; MarksCheck.Click += MarksChanged;
        // Toggling confirmation only refreshes button states; it does not discard the plan.
        Confirm.Checked += ConfirmChanged; Confirm.Unchecked += ConfirmChanged;
        PreviewButton.Click += Preview_Click; GenerateButton.Click += Generate_Click; CancelButton.Click += Cancel_Click;
        Closing += Window_Closing; Closed += Window_Closed;
        // Sets the starting states: no plan exists yet, so Generate starts disabled.
        Controls();
    }

    /// <summary>
    /// Does nothing while busy, so a preview in progress is not torn down by its own changes.
    /// Otherwise it clears the plan, snapshot, confirmation, grid, image and outlines.
    /// </summary>
    private void Invalidate() { if(_busy)return; Plan=null; _snapshot=null; Confirm.IsChecked=false; TilesGrid.ItemsSource=null; PageImage.Source=null; while(Surface.Children.Count>1)Surface.Children.RemoveAt(1); Controls(); }
    /// <summary>
    /// Inputs and Preview are disabled while busy, and Cancel is enabled only then. Generate needs
    /// not busy, a plan, and Confirm checked.
    /// </summary>
    private void Controls() { foreach(var f in new FrameworkElement[]{ColumnsText,RowsText,OverlapText,MarginText,PageRangeText,PaperCombo,OrientationCombo,OrderCombo,MarksCheck,Confirm,PreviewButton})f.IsEnabled=!_busy; CancelButton.IsEnabled=_busy; GenerateButton.IsEnabled=!_busy&&Plan!=null&&Confirm.IsChecked==true; }
    /// <summary>
    /// Single-flight: a call made while busy or closing returns at once. A cancellation only
    /// reports that output is kept. Any other failure shows its message and drops the plan and
    /// confirmation. The finally block re-enables the inputs and, if a close was deferred, closes
    /// the window again, this time with _busy false.
    /// </summary>
    private async Task Work(Func<CancellationToken,Task> action) { if(_busy||_closing)return; _busy=true; Controls(); _cancel?.Dispose(); _cancel=new(); try{ await action(_cancel.Token); }catch(OperationCanceledException){Status.Text=UiText.T("已取消，原件和已有输出保留。");}catch(Exception e){Status.Text=e.Message;Plan=null;_snapshot=null;Confirm.IsChecked=false;} finally{_busy=false;Controls();if(_closing)Close();} }
    /// <summary>
    /// The fingerprint is captured before the plan is built, and its hash goes into the options.
    /// Parse errors throw ArgumentException, which Work shows in Status.
    /// </summary>
    public Task PreviewAsync() => Work(async token => { Plan=null; Confirm.IsChecked=false; PageImage.Source=null; var source=await Task.Run(()=>ConversionInputFingerprint.Capture(_input), token); var options=new PdfPosterOptions{SourceSha256=source.Sha256,Columns=ParseInt(ColumnsText),Rows=ParseInt(RowsText),PaperSize=(ImagePdfPaperSize)PaperCombo.SelectedItem!,Orientation=(ImagePdfOrientation)OrientationCombo.SelectedItem!,ReadingOrder=(PdfNUpReadingOrder)OrderCombo.SelectedItem!,MarginMillimeters=ParseDouble(MarginText),OverlapMillimeters=ParseDouble(OverlapText),ShowMarks=MarksCheck.IsChecked==true}; var range=PageRangeText.Text.Trim(); var plan=await Task.Run(()=>PdfPosterBuilder.Preview(_input,options,range,_password,token),token); var first=plan.Tiles[0]; var requestedDpi=72; var dpiAccepted=false;
        // Authorization/readback/buffer preflight must not wait for a legacy worker startup.
        foreach(var candidate in new[]{72,36}){ try{PreviewImageBudget.DemandGeometry(first.SourceWidth,first.SourceHeight,candidate);requestedDpi=candidate;dpiAccepted=true;break;}catch(InvalidOperationException){} }
        // Renders just the first tile's source page to PNG in the scratch folder, overwriting any
        // earlier render, with a 30-second worker limit.
        var preview=new ConversionRequest{Operation=ConversionOperation.PdfToPng,InputFiles=[_input],OutputDirectory=_scratch.GetPath("source"),ToolsDirectory=_tools,InputPassword=_password,PageRange=first.SourcePage.ToString(System.Globalization.CultureInfo.InvariantCulture),PdfImageDpi=requestedDpi,OutputPolicy=OutputPathPolicy.Overwrite,WorkerTimeoutSeconds=30}; bool sourceImageShown=false;
        // Any failure other than cancellation here only clears the image, because the plan does
        // not depend on it. Outlines convert PDF points with a bottom-left origin to pixels with a
        // top-left origin. For example, with a tile of Left 0, Right 306, Bottom 396, Top 792 on a
        // 612×792 page drawn as a 306×396 bitmap: width 153, height 198, left 0, top
        // (792−792)/792×396 = 0. The registered callback clears the image only if it still shows
        // this bitmap.
        if(dpiAccepted&&new ProductPermissionService().Check(preview).Allowed){ try{ var rendered=await new LegacyBridgeClient().ConvertAsync(preview,LegacyBridgeLocator.FindDefault()?? throw new FileNotFoundException(UiText.T("Worker不可用。")),cancellationToken:token); var bitmap=PreviewImageBudget.Decode(rendered.OutputFiles.Single()); token.ThrowIfCancellationRequested(); Surface.Width=PageImage.Width=bitmap.PixelWidth; Surface.Height=PageImage.Height=bitmap.PixelHeight; PageImage.Source=bitmap; while(Surface.Children.Count>1)Surface.Children.RemoveAt(1); foreach(var tile in plan.Tiles.Where(t=>t.SourcePage==first.SourcePage).Take(options.Columns*options.Rows)){ var outline=new System.Windows.Shapes.Rectangle{Width=(tile.Right-tile.Left)/tile.SourceWidth*bitmap.PixelWidth,Height=(tile.Top-tile.Bottom)/tile.SourceHeight*bitmap.PixelHeight,Stroke=System.Windows.Media.Brushes.Red,StrokeThickness=1,IsHitTestVisible=false}; Canvas.SetLeft(outline,tile.Left/tile.SourceWidth*bitmap.PixelWidth); Canvas.SetTop(outline,(tile.SourceHeight-tile.Top)/tile.SourceHeight*bitmap.PixelHeight); Surface.Children.Add(outline); } _budget.Register("poster-source",[bitmap],()=>{if(PageImage.Source==bitmap)PageImage.Source=null;},true);sourceImageShown=true;}catch(OperationCanceledException){throw;}catch{PageImage.Source=null;} }
        // The plan is committed only if the source file is unchanged since the fingerprint was
        // taken; otherwise an IOException discards it. Scale is shown multiplied by 100 in the
        // grid.
        token.ThrowIfCancellationRequested(); if(!source.MatchesCurrent())throw new IOException(UiText.T("源PDF已变化，请重新预览。")); Plan=plan;_snapshot=options;_range=range; TilesGrid.ItemsSource=plan.Tiles.Select(t=>new{t.OutputPage,t.SourcePage,t.Row,t.Column,t.Left,t.Bottom,t.Right,t.Top,Scale=t.Scale*100}).ToArray(); Status.Text=UiText.F($"{plan.SelectedPageCount}个所选源页 → {plan.Tiles.Count}打印页，纸张{plan.PaperWidth:0.##}×{plan.PaperHeight:0.##}点，重叠{options.OverlapMillimeters:0.###}mm。")+(sourceImageShown?UiText.F($"图像显示源物理页{first.SourcePage}边界；拼接标记在生成的纸张上。"):UiText.T("图像预览受权限、环境或预算限制，全部页序/尺寸/覆盖计划已完成；原生生成无需栅格化。")); });
    /// <summary>
    /// Builds the request from the stored snapshot and range, not the current fields. The `with`
    /// copy sets Confirmed to true and leaves _snapshot unchanged. The poster runs as a
    /// CropPdfMargins request with a 120-second limit, after DemandCurrent checks permission.
    /// </summary>
    public Task GenerateAsync() => Work(async token => { if(Plan==null||_snapshot==null||Confirm.IsChecked!=true)throw new ArgumentException(UiText.T("请先预览并明确确认。"));var request=new ConversionRequest{Operation=ConversionOperation.CropPdfMargins,InputFiles=[_input],OutputDirectory=_output,ToolsDirectory=_tools,InputPassword=_password,PageRange=_range,PdfCropOptions=new PdfCropOptions{Poster=_snapshot with{Confirmed=true}},WorkerTimeoutSeconds=120}; ProductPermissionService.DemandCurrent(request); var result=await new LegacyBridgeClient().ConvertAsync(request,LegacyBridgeLocator.FindDefault()??throw new FileNotFoundException(UiText.T("Worker不可用。")),cancellationToken:token); OutputPaths=result.OutputFiles;Status.Text=UiText.T("已按计划生成海报PDF：")+string.Join("；",OutputPaths); });

    /// <summary>
    /// Every input change goes through Invalidate, while the confirm and marks clicks only refresh
    /// button states.
    /// </summary>
    private void Invalidate_TextChanged(object s,TextChangedEventArgs e)=>Invalidate(); private void Invalidate_SelectionChanged(object s,SelectionChangedEventArgs e)=>Invalidate(); private void Invalidate_Checked(object s,RoutedEventArgs e)=>Invalidate(); private void InvalidateConfirmation_Checked(object s,RoutedEventArgs e)=>Invalidate(); private void ConfirmChanged(object s,RoutedEventArgs e)=>Controls();private void MarksChanged(object s,RoutedEventArgs e)=>Controls();
    // Async event callbacks expose one awaited operation before the next user action; snapshots are single-flight.
    private async void Preview_Click(object s,RoutedEventArgs e)=>await PreviewAsync();private async void Generate_Click(object s,RoutedEventArgs e)=>await GenerateAsync();private void Cancel_Click(object s,RoutedEventArgs e)=>_cancel?.Cancel();
    // WPF typed/generic sender signatures are fixed; sender is intentionally unused.
    private void Window_Closing(object sender,System.ComponentModel.CancelEventArgs e) { if (_busy) { e.Cancel = true; _closing = true; _cancel?.Cancel(); } }
    /// <summary>
    /// Drops the password and image, then disposes the preview budget, the scratch directory and
    /// the last cancellation source.
    /// </summary>
    private void Window_Closed(object sender,EventArgs e) {_password=null;PageImage.Source=null;_budget.Dispose();_scratch.Dispose();_cancel?.Dispose();}
    /// <summary>
    /// Uses the invariant culture with integer style only, so "2" parses while "2.0" or "two"
    /// throws the ArgumentException that Work shows.
    /// </summary>
    internal static int ParseInt(TextBox field) => int.TryParse(field.Text,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var value)?value:throw new ArgumentException(UiText.T("海报行列须为整数。"));
    /// <summary>
    /// Uses the invariant culture without thousands separators, so "10.5" parses while "10,5"
    /// throws.
    /// </summary>
    internal static double ParseDouble(TextBox field) => double.TryParse(field.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var value)?value:throw new ArgumentException(UiText.T("海报边距和重叠须为有效数值。"));
}
