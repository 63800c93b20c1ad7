/*
 * Lets a user hand-correct per-page OCR text while the automatic results stay untouched. Edits
 * live in the text box until FlushPage folds them into an immutable correction document as a
 * revision for the current page. Switching pages, find-and-replace and every write flush first.
 * Saving as JSON, TXT export and searchable PDF export run on a worker task. While one runs, _busy
 * disables the controls and a close request is deferred until the write finishes.
 */
using System; using System.ComponentModel; using System.IO; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using Microsoft.Win32; using Office3Convert.Core;
namespace Office3Convert.Wpf { public sealed class OcrTextCorrectionWindow : Window { OcrTextCorrectionDocument _document; PdfPerPageOcrDocument _original; int _page; bool _loading; bool _busy; bool _closing;
    public bool IsWorking => _busy; public string LastSavedPath { get; private set; } public string LastExportPath { get; private set; } public string LastPdfExportPath { get; private set; }
    /// <summary>
    /// MaxLength caps one page's editor text at 8,000,000 characters.
    /// </summary>
    public ComboBox PageCombo { get; } = new ComboBox{Width=80,Margin=new Thickness(4)}; public TextBox TextEditor { get; } = new TextBox{AcceptsReturn=true,AcceptsTab=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxLength=8000000,MinHeight=260}; public TextBlock QualityText { get; } = new TextBlock{Margin=new Thickness(4),TextWrapping=TextWrapping.Wrap}; public TextBlock Status { get; } = new TextBlock{Margin=new Thickness(4),TextWrapping=TextWrapping.Wrap};
    public Button FindReplaceButton { get; } = new Button{Content=UiText.T("限定页查找替换…"),Margin=new Thickness(4),Padding=new Thickness(12)}; public Button SaveButton { get; } = new Button{Content=UiText.T("保存校正文档…"),Margin=new Thickness(4),Padding=new Thickness(12)};
    public Button ExportButton { get; } = new Button{Content=UiText.T("导出修订TXT（收费）…"),Margin=new Thickness(4),Padding=new Thickness(12)}; public Button ExportPdfButton { get; } = new Button{Content=UiText.T("生成修订可搜索PDF（收费）…"),Margin=new Thickness(4),Padding=new Thickness(12)};
    /// <summary>
    /// The password is read only for PDF export and is cleared when the window closes.
    /// </summary>
    public PasswordBox SourcePassword { get; } = new PasswordBox{Width=150,Margin=new Thickness(4),ToolTip=UiText.T("仅在原PDF已加密时填写，密码只保留在本窗口内存。")};
    public Button LoadButton { get; } = new Button{Content=UiText.T("载入校正文档…"),Margin=new Thickness(4),Padding=new Thickness(12)}; public Button CancelButton { get; } = new Button{Content=UiText.T("取消当前写入"),Margin=new Thickness(4),Padding=new Thickness(12),IsEnabled=false};
    /// <summary>
    /// The page must lie within 1 to the original's page count; for a 5-page source, 0 or 6 throws
    /// before any control is built.
    /// </summary>
    public OcrTextCorrectionWindow(string workspace,int page=1){ _document=OcrTextCorrectionStore.Create(workspace);_original=OcrTextCorrectionStore.ReadOriginal(_document);if(page<1||page>_original.PageCount)throw new ArgumentException(UiText.T("校正页不存在。"));Title=UiText.T("OCR文字人工校正");Width=880;Height=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;WindowUsability.Attach(this);
      var root=new DockPanel{Margin=new Thickness(12)}; var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);root.Children.Add(top); top.Children.Add(new TextBlock{Text=UiText.T("修订正文保存到独立校正文档，可重新载入；导出TXT包含全部物理页。自动识别原文、质量评分和尝试记录保持原样。"),TextWrapping=TextWrapping.Wrap});var controls=new WrapPanel();controls.Children.Add(new TextBlock{Text=UiText.T("物理页"),VerticalAlignment=VerticalAlignment.Center});controls.Children.Add(PageCombo);controls.Children.Add(FindReplaceButton);controls.Children.Add(SaveButton);controls.Children.Add(LoadButton);controls.Children.Add(ExportButton);controls.Children.Add(ExportPdfButton);controls.Children.Add(CancelButton);top.Children.Add(controls);var sourcePasswordPanel=new WrapPanel();sourcePasswordPanel.Children.Add(new TextBlock{Text=UiText.T("原PDF输入密码（仅加密源需要）"),VerticalAlignment=VerticalAlignment.Center});sourcePasswordPanel.Children.Add(SourcePassword);top.Children.Add(sourcePasswordPanel);top.Children.Add(new TextBlock{Text=UiText.T("修订PDF会将原页按逐页DPI栅格化为图像，另建近似位置的搜索文字层；原矢量/交互内容不会保留到新PDF。原源、工作区与自动评分保持。"),TextWrapping=TextWrapping.Wrap});top.Children.Add(QualityText); top.Children.Add(Status);
      // If flushing or showing fails, the combo is set back to _page under _loading, so the
      // restore does not fire this handler again.
      root.Children.Add(TextEditor); Content=root;PageCombo.ItemsSource=Enumerable.Range(1,_original.PageCount).ToArray();PageCombo.SelectionChanged+=delegate{if(!_loading&&!_busy&&PageCombo.SelectedItem is int selected)try{FlushPage();ShowPage(selected);}catch(Exception e){Status.Text=e.Message;_loading=true;PageCombo.SelectedItem=_page;_loading=false;}};ShowPage(page);
      // The original is read from the changed document before either field is assigned, so a
      // failed read leaves the current document in place.
      FindReplaceButton.Click+=delegate{ if(_busy)return; try{FlushPage();var dialog=new OcrTextReplaceWindow(_document,_page){Owner=this};dialog.ShowDialog();var changed=dialog.ResultDocument;if(changed!=null){var original=OcrTextCorrectionStore.ReadOriginal(changed);_document=changed;_original=original;ShowPage(_page);Status.Text=UiText.F($"已应用{dialog.AppliedCount}处替换，尚未保存；可继续复核并明确保存或导出。");}}catch(Exception e){Status.Text=e.Message;}};
      // Save and TXT export go through ChooseOutput with Overwrite, and the PDF dialog does too,
      // while ExportPdfToAsync defaults to Reject when called directly.
      SaveButton.Click+=delegate{ChooseOutput(true);};ExportButton.Click+=delegate{ChooseOutput(false);};ExportPdfButton.Click+=async delegate{ if(_busy)return; var save=new SaveFileDialog{Title=UiText.T("生成独立修订可搜索PDF"),Filter="PDF (*.pdf)|*.pdf",DefaultExt=".pdf",AddExtension=true,FileName=Path.GetFileNameWithoutExtension(_document.InputFile)+"_corrected_searchable.pdf",InitialDirectory=Path.GetDirectoryName(_document.WorkspaceDirectory)}; if(save.ShowDialog(this)==true)await ExportPdfToAsync(save.FileName,Path.Combine(AppContext.BaseDirectory,"Tools"),SourcePassword.Password,OutputPathPolicy.Overwrite);};LoadButton.Click+=delegate{ if(_busy)return; var open=new OpenFileDialog{Title=UiText.T("载入OCR校正文档"),Filter=UiText.T("校正文档 (*.json)|*.json")}; if(open.ShowDialog(this)==true){try{LoadFrom(open.FileName);}catch(Exception e){Status.Text=e.Message;}}};
      // A close during a write is cancelled and marked with _closing; the write's finally block
      // then calls Close again once _busy is false.
      CancelButton.Click+=delegate{_cancellation?.Cancel();};Closing+=delegate(object sender,CancelEventArgs args){ if(_busy){args.Cancel=true;_closing=true;_cancellation?.Cancel();}};Closed+=delegate{SourcePassword.Clear();_cancellation?.Dispose();};}
    /// <summary>
    /// This is replaced for each write and stays null until the first one, hence the
    /// null-conditional calls.
    /// </summary>
    System.Threading.CancellationTokenSource _cancellation;
    /// <summary>
    /// _loading stays set while the combo and editor are updated, so SelectionChanged and FlushPage
    /// ignore these programmatic changes. A saved revision wins over the original text. Page 3
    /// reads _original.Pages[2], and SingleOrDefault throws if two revisions share a page.
    /// </summary>
    void ShowPage(int page){ _loading=true;_page=page;PageCombo.SelectedItem=page;TextEditor.Text=_document.Revisions.SingleOrDefault(revision=>revision.Page==page)?.Text ?? _original.Pages[page-1].Text; var q=_original.Pages[page-1].Quality;QualityText.Text=q==null?UiText.T("此页未执行自动OCR；原生文字或空页没有OCR评分。"):UiText.F($"第{page}页 · 原自动词数 {q.WordCount} · 原平均置信度 {(q.ConfidenceAvailable?q.MeanConfidence.ToString("0.000"):UiText.T("无评分"))} · 尝试 {q.AttemptId}。修订不改变原分数。");_loading=false;}
    /// <summary>
    /// Before the first ShowPage, _page is 0 and nothing is flushed.
    /// </summary>
    void FlushPage(){ if(_page>0&&!_loading)_document=OcrTextCorrectionStore.WithRevision(_document,_page,TextEditor.Text);}
    /// <summary>
    /// The current editor text is not flushed; it is replaced by the loaded document's text for the
    /// same page. Workspaces are compared ignoring case.
    /// </summary>
    public void LoadFrom(string path){ if(_busy)throw new InvalidOperationException(UiText.T("正在写入校正文档。"));var loaded=OcrTextCorrectionStore.Load(path);if(!string.Equals(loaded.WorkspaceDirectory,_document.WorkspaceDirectory,StringComparison.OrdinalIgnoreCase))throw new IOException(UiText.T("校正文档属于另一份自动识别结果，请从对应的复核记录打开。"));_document=loaded;_original=OcrTextCorrectionStore.ReadOriginal(loaded);ShowPage(_page);LastSavedPath=Path.GetFullPath(path);Status.Text=UiText.T("校正文档已载入。");}
    public Task SaveToAsync(string path,OutputPathPolicy policy=OutputPathPolicy.Overwrite)=>WriteAsync(path,policy,true);
    /// <summary>
    /// Text export uses Reject by default, while saving uses Overwrite.
    /// </summary>
    public Task ExportToAsync(string path,OutputPathPolicy policy=OutputPathPolicy.Reject)=>WriteAsync(path,policy,false);
    /// <summary>
    /// The call returns without doing anything if a write is running or a close is pending.
    /// Progress is created here on the UI thread, so worker messages update Status there. Writing a
    /// PDF requires a permission check on the input file and the target folder.
    /// </summary>
    public async Task ExportPdfToAsync(string path,string toolsDirectory,string inputPassword=null,OutputPathPolicy policy=OutputPathPolicy.Reject){ if(_busy||_closing)return;_busy=true;SetControls();_cancellation?.Dispose();_cancellation=new System.Threading.CancellationTokenSource(); try{ FlushPage(); IndependentContentPermissions.DemandCurrent(IndependentContentKind.CorrectionPdf,_document.InputFile,Path.GetDirectoryName(Path.GetFullPath(path))); var progress=new Progress<string>(message=>Status.Text=message); LastPdfExportPath=await Task.Run(()=>OcrCorrectedPdfExporter.ExportAsync(_document,path,toolsDirectory,inputPassword,policy,_cancellation.Token,progress),_cancellation.Token); Status.Text=UiText.T("修订可搜索PDF已生成：")+LastPdfExportPath; }catch(OperationCanceledException){Status.Text=UiText.T("已取消，已有PDF保持。");}catch(Exception e){Status.Text=e.Message;}finally{_busy=false;SetControls();if(_closing)Close();} }
    /// <summary>
    /// The file name comes from the input file's name; input.pdf becomes input_correction.json or
    /// input_corrected.txt in the workspace's parent folder.
    /// </summary>
    async void ChooseOutput(bool document){ if(_busy)return; var save=new SaveFileDialog{Title=document?UiText.T("保存独立校正文档"):UiText.T("导出修订TXT"),Filter=document?UiText.T("校正文档 (*.json)|*.json"):UiText.T("文本 (*.txt)|*.txt"),DefaultExt=document?".json":".txt",AddExtension=true,FileName=Path.GetFileNameWithoutExtension(_document.InputFile)+(document?"_correction.json":"_corrected.txt"),InitialDirectory=Path.GetDirectoryName(_document.WorkspaceDirectory)}; if(save.ShowDialog(this)==true)await WriteAsync(save.FileName,OutputPathPolicy.Overwrite,document);}
    /// <summary>
    /// The flag picks JSON save or TXT export; only the TXT export needs the permission check. The
    /// returned path goes to LastSavedPath or LastExportPath.
    /// </summary>
    async Task WriteAsync(string path,OutputPathPolicy policy,bool document){ if(_busy||_closing)return;_busy=true;SetControls();_cancellation?.Dispose();_cancellation=new System.Threading.CancellationTokenSource(); try{ FlushPage(); if(!document)IndependentContentPermissions.DemandCurrent(IndependentContentKind.CorrectionTxt,_document.InputFile,Path.GetDirectoryName(Path.GetFullPath(path))); var written=await Task.Run(()=>document?OcrTextCorrectionStore.SaveAsync(_document,path,policy,_cancellation.Token):OcrTextCorrectionStore.ExportTextAsync(_document,path,policy,_cancellation.Token),_cancellation.Token);if(document)LastSavedPath=written;else LastExportPath=written;Status.Text=(document?UiText.T("校正文档已保存："):UiText.T("修订TXT已导出："))+written;}catch(OperationCanceledException){Status.Text=UiText.T("已取消，已有文件保留。");}catch(Exception e){Status.Text=e.Message;}finally{_busy=false;SetControls();if(_closing)Close();} }
    /// <summary>
    /// While busy, only Cancel stays enabled and the editor is read-only, so the flushed text
    /// cannot drift from what is being written.
    /// </summary>
    void SetControls(){FindReplaceButton.IsEnabled=!_busy;PageCombo.IsEnabled=!_busy;TextEditor.IsReadOnly=_busy;SaveButton.IsEnabled=!_busy;ExportButton.IsEnabled=!_busy;ExportPdfButton.IsEnabled=!_busy;SourcePassword.IsEnabled=!_busy;LoadButton.IsEnabled=!_busy;CancelButton.IsEnabled=_busy;}}
}
