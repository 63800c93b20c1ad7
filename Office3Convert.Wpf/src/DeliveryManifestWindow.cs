/*
 * Exports a delivery manifest from a batch report, and checks a delivery folder against a
 * manifest, inside one WPF dialog. Each operation runs on a thread-pool task through
 * DeliveryManifestStore. ExportAsync and VerifyAsync share a single cancellation source and a
 * single active-task slot, so only one operation can run at a time, and Busy locks the controls
 * around it. Cancel signals the shared source. Closing the window cancels any running operation
 * and waits for it to end before the close goes through. The outcome of the last run of each
 * operation is kept in LastExport and LastVerification.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Linq;
using Office3Convert.Core;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Wpf;

public sealed class DeliveryManifestWindow:Window
{
    public TextBox ReportText { get; }=new TextBox { Margin=new Thickness(4) };
    public TextBox RootText { get; }=new TextBox { Margin=new Thickness(4) };
    public TextBox ManifestText { get; }=new TextBox { Margin=new Thickness(4) };
    public ComboBox PolicyCombo { get; }=new ComboBox { ItemsSource=Enum.GetValues(typeof(OutputPathPolicy)), SelectedItem=OutputPathPolicy.Overwrite, Margin=new Thickness(4) };
    public Button ExportButton { get; }=new Button { Content=UiText.T("从批次报告导出清单"), Margin=new Thickness(4) };
    public Button VerifyButton { get; }=new Button { Content=UiText.T("只读文件校验（不验签）"), Margin=new Thickness(4) };
    public Button SignatureButton { get; }=new Button { Content=UiText.T("可选签名／验签…"), Margin=new Thickness(4) };
    public Button CancelButton { get; }=new Button { Content=UiText.T("取消"), Margin=new Thickness(4), IsEnabled=false };
    public TextBlock Status { get; }=new TextBlock { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(4) };
    public DataGrid Results { get; }=new DataGrid { AutoGenerateColumns=false, IsReadOnly=true, CanUserAddRows=false };
    /// <summary>
    /// Set only while an operation runs and cleared in its finally block, so Cancel does nothing
    /// when the window is idle.
    /// </summary>
    CancellationTokenSource? _cancellation;
    /// <summary>
    /// Holds the last started background task and is never cleared, so IsBusy relies on that task's
    /// completion state.
    /// </summary>
    Task? _active;
    /// <summary>
    /// Set once closing has begun, which blocks any new operation from starting.
    /// </summary>
    bool _closing;
    /// <summary>
    /// Lets the second Close call, made after waiting for the active task, go through without being
    /// intercepted again.
    /// </summary>
    bool _allowClose;
    public DeliveryManifestExport? LastExport { get; private set; }
    public DeliveryVerification? LastVerification { get; private set; }
    /// <summary>
    /// False when no task has started, or when the last one finished, faulted or was cancelled.
    /// </summary>
    public bool IsBusy=>_active?.IsCompleted==false;

    public DeliveryManifestWindow(string initialRoot)
    {
        Title=UiText.T("交付清单与离线校验"); Width=840; Height=650;
        WindowStartupLocation=WindowStartupLocation.CenterOwner; WindowUsability.Attach(this);
        RootText.Text=initialRoot;
        // Defaults the manifest to a file inside the delivery root, and leaves it blank when the
        // root is empty or whitespace.
        ManifestText.Text=string.IsNullOrWhiteSpace(initialRoot)?"":Path.Combine(initialRoot,"delivery-manifest.json");
        var panel=new DockPanel{Margin=new Thickness(12)};
        Content=panel;
        var fields=new StackPanel(); DockPanel.SetDock(fields,Dock.Top); panel.Children.Add(fields);
        fields.Children.Add(new TextBlock{Text=UiText.T("清单只覆盖成功且经批次验证的产物。记录相对路径、大小、SHA256、已知PDF页数及操作编号。离线校验只读清单与移交目录，可更换根目录，无需原输入或网络。额外未列入的文件不在校验范围内。"),TextWrapping=TextWrapping.Wrap});
        Field(UiText.T("批次JSONL（仅导出时需要）"),ReportText,()=>ChooseFile(ReportText,UiText.T("批次JSONL|*.jsonl")));
        Field(UiText.T("交付根目录"),RootText,()=>{using var d=new System.Windows.Forms.FolderBrowserDialog(); if(d.ShowDialog()==System.Windows.Forms.DialogResult.OK)RootText.Text=d.SelectedPath;});
        Field(UiText.T("清单JSON"),ManifestText,()=>ChooseFile(ManifestText,UiText.T("交付清单|*.json")));
        fields.Children.Add(new TextBlock{Text=UiText.T("清单输出策略")}); fields.Children.Add(PolicyCombo);
        var actions=new WrapPanel(); actions.Children.Add(ExportButton); actions.Children.Add(VerifyButton); actions.Children.Add(SignatureButton); actions.Children.Add(CancelButton);
        // The signature dialog opens modally, and only when no operation is running and the window
        // is not closing.
        SignatureButton.Click+=(_,_)=>{if(!IsBusy&&!_closing)new DeliverySignatureWindow(RootText.Text,ManifestText.Text){Owner=this}.ShowDialog();};
        var save=new Button{Content=UiText.T("选择清单输出位置…"),Margin=new Thickness(4)}; actions.Children.Add(save);
        save.Click+=(_,_)=>{if(IsBusy)return; var dialog=new SaveFileDialog{Filter=UiText.T("交付清单|*.json"),DefaultExt=".json",AddExtension=true}; if(dialog.ShowDialog(this)==true)ManifestText.Text=dialog.FileName;};
        fields.Children.Add(actions); fields.Children.Add(Status);
        // Each tuple pairs a column header with the DeliveryFileCheck property that the column
        // binds to; VerifyAsync fills the grid.
        foreach(var column in new[]{(UiText.T("相对路径"),nameof(DeliveryFileCheck.RelativePath)),(UiText.T("状态"),nameof(DeliveryFileCheck.Status)),(UiText.T("清单字节"),nameof(DeliveryFileCheck.ExpectedBytes)),(UiText.T("实际字节"),nameof(DeliveryFileCheck.ActualBytes)),(UiText.T("已知PDF页数"),nameof(DeliveryFileCheck.PageCount))})
            Results.Columns.Add(new DataGridTextColumn{Header=column.Item1,Binding=new System.Windows.Data.Binding(column.Item2)});
        panel.Children.Add(Results);
        // The awaited method has already written Status and then rethrows, so this handler catches
        // the exception to keep it from escaping the async event handler.
        ExportButton.Click+=async(_,_)=>{try{await ExportAsync();}catch(OperationCanceledException){Status.Text=UiText.T("导出已取消，已有清单保持。");}catch(Exception ex){Status.Text=ex.Message;}};
        VerifyButton.Click+=async(_,_)=>{try{await VerifyAsync();}catch(OperationCanceledException){Status.Text=UiText.T("校验已取消。");}catch(Exception ex){Status.Text=ex.Message;}};
        CancelButton.Click+=(_,_)=>Cancel();
        // On the first close with a task still running, the close is cancelled, the task is
        // awaited with its failure ignored, and Close is called again; _allowClose then makes this
        // handler return at once.
        Closing+=async(_,args)=>{if(_allowClose)return;_closing=true;Cancel();var active=_active;if(active?.IsCompleted==false){args.Cancel=true;try{await active;}catch{} _allowClose=true;Close();}};

        void Field(string label,TextBox input,Action browse)
        {
            fields.Children.Add(new TextBlock{Text=label});
            var row=new DockPanel();
            // Browse clicks are ignored while busy, because these buttons are not disabled by
            // Busy.
            var button=new Button{Content=UiText.T("选择…"),Margin=new Thickness(4)};button.Click+=(_,_)=>{if(!IsBusy)browse();};
            DockPanel.SetDock(button,Dock.Right);row.Children.Add(button);row.Children.Add(input);fields.Children.Add(row);
        }
    }
    /// <summary>
    /// Cancelling the dialog leaves the target text unchanged.
    /// </summary>
    void ChooseFile(TextBox target,string filter){var dialog=new OpenFileDialog{Filter=filter,CheckFileExists=true};if(dialog.ShowDialog(this)==true)target.Text=dialog.FileName;}
    void Busy(bool busy)
    {
        // The action buttons stay disabled once closing has begun, even after Busy(false).
        ExportButton.IsEnabled=VerifyButton.IsEnabled=SignatureButton.IsEnabled=!busy&&!_closing;
        CancelButton.IsEnabled=busy;
        // Inputs are locked so that the UI keeps showing the values the running operation
        // captured.
        ReportText.IsEnabled=RootText.IsEnabled=ManifestText.IsEnabled=PolicyCombo.IsEnabled=!busy;
    }
    public async Task<DeliveryManifestExport> ExportAsync()
    {
        if(IsBusy||_closing)throw new InvalidOperationException(UiText.T("已有交付操作在执行。"));
        // Values are read on the UI thread before Task.Run, since the worker thread cannot touch
        // WPF controls.
        var report=ReportText.Text;var root=RootText.Text;var manifest=ManifestText.Text;var policy=(OutputPathPolicy)PolicyCombo.SelectedItem;
        // The finally block clears _cancellation before this using disposes the source, so Cancel
        // never reaches a disposed source.
        using var cancellation=new CancellationTokenSource();_cancellation=cancellation;LastExport=null;Busy(true);
        Status.Text=UiText.T("正在核对输出与批次指纹…");
        try
        {
            var task=Task.Run(()=>DeliveryManifestStore.ExportFromReport(report,root,manifest,policy,cancellation.Token));
            // The manifest box is replaced with the path that the export reports.
            _active=task;var export=await task;LastExport=export;ManifestText.Text=export.ManifestPath;
            // A skipped export reports only the skip; otherwise the status shows the file count,
            // the byte total and the manifest path.
            Status.Text=export.Skipped?UiText.T("已有清单已跳过。"):UiText.F($"已导出{export.FileCount}文件，{export.Bytes}字节：{export.ManifestPath}");
            return export;
        }catch(Exception ex){Status.Text=ex is OperationCanceledException?UiText.T("导出已取消，已有清单保持。"):ex.Message;throw;}finally{_cancellation=null;Busy(false);}
    }
    public async Task<DeliveryVerification> VerifyAsync()
    {
        if(IsBusy||_closing)throw new InvalidOperationException(UiText.T("已有交付操作在执行。"));
        // Old rows are cleared first, so a failed or cancelled check shows no stale results.
        var manifest=ManifestText.Text;var root=RootText.Text;using var cancellation=new CancellationTokenSource();_cancellation=cancellation;LastVerification=null;Results.ItemsSource=null;Busy(true);Status.Text=UiText.T("正在只读校验清单文件…");
        try
        {
            var task=Task.Run(()=>DeliveryManifestStore.Verify(manifest,root,cancellation.Token,null));
            _active=task;var result=await task;LastVerification=result;Results.ItemsSource=result.Files;
            // The failure message counts every file whose status is not Matched; for example, 10
            // files with 2 mismatches reports 2.
            Status.Text=result.Succeeded?UiText.F($"{result.Files.Count}文件全部匹配。"):UiText.F($"校验未全部通过：{result.Files.Count(file=>file.Status!=DeliveryFileStatus.Matched)}文件需要检查。");
            return result;
        }catch(Exception ex){Status.Text=ex is OperationCanceledException?UiText.T("校验已取消。"):ex.Message;throw;}finally{_cancellation=null;Busy(false);}
    }
    /// <summary>
    /// Does nothing when no operation is running.
    /// </summary>
    public void Cancel()=>_cancellation?.Cancel();
}
