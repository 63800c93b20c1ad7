/*
 * Lets a user pick an inspection mode and page range for one PDF, then runs
 * PdfInspectionWorker.InspectAsync and shows progress, a summary, metadata or list counts, and
 * per-page rows. Controls are built in code and registered in a private name scope so they can be
 * found by name. After a run, a detail button is enabled only when its list in Result is non-null,
 * and clicking it opens a child dialog over Result. IsWorking blocks overlapping runs and text
 * search. A close during a run is postponed: the run is cancelled, and its finally block closes
 * the window.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;
namespace Office3Convert.Wpf;
public sealed class PdfInspectionWindow:Window
{
    /// <summary>
    /// _closing marks a close request made while a run was in progress; _password is cleared once
    /// the window has closed.
    /// </summary>
    private readonly string _input; private readonly string? _workerPath; private string? _password; private CancellationTokenSource? _cancel; private bool _closing;
    private readonly TextBlock _status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(6)};
    private readonly DataGrid _pages=new(){IsReadOnly=true,AutoGenerateColumns=true};
    private readonly TextBlock _metadata=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(6)};
    public bool IsWorking{get;private set;}public PdfInspectionResult? Result{get;private set;}
    public PdfInspectionWindow(string input,string? password=null,string? workerPath=null)
    {_input=input;_password=password;_workerPath=workerPath;
        WindowUsability.Attach(this);
        // RegisterName needs a name scope on the window, because the controls are created in code
        // rather than loaded from XAML.
        NameScope.SetNameScope(this,new NameScope());Title=UiText.T("PDF信息探测：")+System.IO.Path.GetFileName(input);Width=900;Height=650;var root=new DockPanel{Margin=new Thickness(12)};
        var controls=new WrapPanel();DockPanel.SetDock(controls,Dock.Top);root.Children.Add(controls);
        // The item order is matched by index in the start handler: 0 is Full, 1 Metadata, 2
        // Dimensions, 3 Annotations, 4 Forms, 5 Links, 6 Signatures. Reordering the items would
        // silently change which mode runs.
        var mode=new ComboBox{Name="InspectionMode",Width=115,ItemsSource=new[]{UiText.T("完整统计"),UiText.T("仅概要"),UiText.T("页尺寸"),UiText.T("注释清单"),UiText.T("表单字段清单"),UiText.T("链接清单"),UiText.T("签名字段基本信息")},SelectedIndex=0};
        void Add(string label,FrameworkElement field){controls.Children.Add(new TextBlock{Text=label,Margin=new Thickness(6)});controls.Children.Add(field);}
        var first=new TextBox{Name="InspectionFirstPage",Text="1",Width=70};var count=new TextBox{Name="InspectionMaxPages",Text="500",Width=70};
        var start=new Button{Name="InspectionStart",Content=UiText.T("开始探测"),Margin=new Thickness(6)};
        var annotations=new Button{Name="InspectionAnnotations",Content=UiText.T("查看注释与定位…"),IsEnabled=false,Margin=new Thickness(6)};
        var signatures=new Button{Name="InspectionSignatures",Content=UiText.T("查看/导出签名字段基本信息…"),IsEnabled=false,Margin=new Thickness(6)};
        var links=new Button{Name="InspectionLinks",Content=UiText.T("查看/导出链接与定位…"),IsEnabled=false,Margin=new Thickness(6)};
        var forms=new Button{Name="InspectionForms",Content=UiText.T("查看/导出表单清单…"),IsEnabled=false,Margin=new Thickness(6)};
        var cancel=new Button{Name="InspectionCancel",Content=UiText.T("取消"),IsEnabled=false,Margin=new Thickness(6)};
        var search=new Button{Content=UiText.T("全文查找与定位…"),Margin=new Thickness(6)};
        controls.Children.Add(search);
        // The search dialog gets the same input, password and worker path. It is also disabled for
        // the length of a run.
        search.Click+=(_,_)=>{if(!IsWorking)new PdfTextSearchWindow(_input,_password,_workerPath){Owner=this}.ShowDialog();};
        // The search button has no Name, so it is left out of the registered elements.
        foreach(var element in new FrameworkElement[]{mode,first,count,start,cancel,annotations,forms,links,signatures})RegisterName(element.Name,element);
        Add(UiText.T("模式"),mode);Add(UiText.T("起始页"),first);Add(UiText.T("最多页数"),count);
        controls.Children.Add(start);controls.Children.Add(cancel);controls.Children.Add(annotations);
        // Each detail button rechecks its list for null on click, even though its enabled state
        // already follows the same test.
        annotations.Click+=(_,_)=>{if(Result?.Annotations is not null)new PdfAnnotationWindow(Result,_password) { Owner = this }.ShowDialog();};
        controls.Children.Add(signatures);signatures.Click+=(_,_)=>{if(Result?.Signatures is not null)new PdfSignatureInspectionWindow(Result){Owner=this}.ShowDialog();};
        controls.Children.Add(links);links.Click+=(_,_)=>{if(Result?.Links is not null)new PdfLinkWindow(Result,_password) { Owner = this }.ShowDialog();};
        controls.Children.Add(forms);forms.Click+=(_,_)=>{if(Result?.Forms is not null)new PdfFormInspectionWindow(Result){Owner=this}.ShowDialog();};
        DockPanel.SetDock(_status,Dock.Top);root.Children.Add(_status);
        var metadataScroll=new ScrollViewer{Content=_metadata,MaxHeight=160,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        DockPanel.SetDock(metadataScroll,Dock.Top);root.Children.Add(metadataScroll);root.Children.Add(_pages);Content=root;_status.Text=UiText.T("默认最多30秒、文件/Worker工作集256MiB、文字800万字符；统计仅覆盖实际完成的页。不会修改源文件。");
        // Cancel only signals the token; the reset of the controls happens in the start handler's
        // finally block. In that handler, a non-numeric page field makes int.Parse throw and a
        // rejected range makes Validate throw. Both happen before IsWorking is set, so the message
        // goes to the status line and finally re-enables the controls.
        cancel.Click+=(_,_)=>_cancel?.Cancel();start.Click+=async(_,_)=>
        {if(IsWorking||_closing)return;try
        {var options=new PdfInspectionOptions{Mode=mode.SelectedIndex==6?PdfInspectionMode.Signatures:mode.SelectedIndex==5?PdfInspectionMode.Links:mode.SelectedIndex==4?PdfInspectionMode.Forms:mode.SelectedIndex==3?PdfInspectionMode.Annotations:mode.SelectedIndex==2?PdfInspectionMode.Dimensions:mode.SelectedIndex==1?PdfInspectionMode.Metadata:PdfInspectionMode.Full,FirstPage=int.Parse(first.Text,System.Globalization.CultureInfo.InvariantCulture),MaxPages=int.Parse(count.Text,System.Globalization.CultureInfo.InvariantCulture)};options.Validate();_cancel?.Dispose();_cancel=new CancellationTokenSource();IsWorking=true;Result=null;start.IsEnabled=mode.IsEnabled=first.IsEnabled=count.IsEnabled=annotations.IsEnabled=false;forms.IsEnabled=false;links.IsEnabled=false;signatures.IsEnabled=false;cancel.IsEnabled=true;search.IsEnabled=false;_pages.ItemsSource=null;_metadata.Text="";_status.Text=UiText.T("正在探测，可取消…");
        // Progress<T> captured the UI context when it was created, so each report updates _status
        // on the UI thread. A null PageCount is shown with the unknown-count text.
        var progress=new Progress<PdfInspectionResult>(value=>_status.Text=UiText.F($"已完成{value.InspectedPageCount}页 / {value.PageCount?.ToString()??UiText.T("未知")}页，可取消…"));
        // The text area shows one thing, chosen in this order: signature count, link count, form
        // field count, and otherwise the metadata as key/value lines. Null metadata gets a notice,
        // and a null value within it gets the not-set text.
        Result=await PdfInspectionWorker.InspectAsync(_input,_password,options,_cancel.Token,progress,_workerPath);_pages.ItemsSource=Result.Pages;annotations.IsEnabled=Result.Annotations is not null;forms.IsEnabled=Result.Forms is not null;links.IsEnabled=Result.Links is not null;signatures.IsEnabled=Result.Signatures is not null;_metadata.Text=Result.Signatures is not null?UiText.F($"签名字段{Result.Signatures.Fields.Count}个；证书信任/签名有效性未验证。只读基本信息，不签署或读取客户证书/私钥。"):Result.Links is not null?UiText.F($"链接{Result.Links.Items.Count}个。点击清单按钮查看/导出目标；不打开外链，运行日志仅数量与状态。"):Result.Forms is not null?UiText.F($"表单字段{Result.Forms.Fields.Count}个。点击查看/导出按钮复核；字段值只保留在所请求的清单中，不写入运行日志。"):Result.Metadata is null?UiText.T("元数据不可用。"):string.Join(Environment.NewLine,Result.Metadata.Select(static field=>field.Key+"："+(field.Value??UiText.T("未设置"))));
        // A partial result is labelled as such; the stop code is passed through Reason, and any
        // count left null is shown as not counted.
        _status.Text=UiText.F($"{(Result.Partial?UiText.T("Partial（部分结果）"):UiText.T("完成"))}：{Reason(Result.StopReason)}；模式{mode.SelectedItem}，总页数{Result.PageCount?.ToString()??UiText.T("未知")}，起始页{Result.FirstPage}、已完成{Result.InspectedPageCount}页。")+UiText.F($"本范围文字{Result.TextCharacters?.ToString()??UiText.T("未统计")}、词{Result.WordCount?.ToString()??UiText.T("未统计")}、图像{Result.ImageCount?.ToString()??UiText.T("未统计")}。");}catch(OperationCanceledException){_status.Text=UiText.T("已取消，源文件保持。");}catch(Exception exception){_status.Text=exception.Message;}
        finally{IsWorking=false;start.IsEnabled=mode.IsEnabled=first.IsEnabled=count.IsEnabled=true;cancel.IsEnabled=false;search.IsEnabled=true;if(_closing)Close();}};
        // Setting args.Cancel keeps the window open while the run unwinds after cancellation. The
        // finally block sees _closing and calls Close again, and at that point IsWorking is false.
        Closing+=(_,args)=>{if(IsWorking){args.Cancel=true;_closing=true;_cancel?.Cancel();}};Closed+=(_,_)=>{_password=null;_cancel?.Dispose();};
    }
    /// <summary>
    /// A null reason means the chosen mode ran to completion. Any code not listed here is shown as
    /// it is, untranslated.
    /// </summary>
    private static string Reason(string? reason)=>reason switch{null=>UiText.T("完整执行所选模式"),"PageRangeLimit"=>UiText.T("页范围上限"),"TimeLimit"=>UiText.T("时间上限"),"Canceled"=>UiText.T("用户取消"),"FileSizeLimit"=>UiText.T("文件大小上限"),"MemoryLimit"=>UiText.T("Worker工作集上限"),"TextLimit"=>UiText.T("文字数量上限"),"PasswordRequired"=>UiText.T("密码或加密不支持"),"ParseError"=>UiText.T("PDF解析失败"),_=>reason};

}
