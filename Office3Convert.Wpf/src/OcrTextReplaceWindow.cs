/*
 * A dialog that previews and applies a literal find-and-replace over a page range of an OCR
 * correction document, producing a separate result document. Any change to the inputs discards the
 * current preview. PreviewAsync runs OcrTextReplace.Preview in the background and turns each match
 * into a checkable Row. ApplyAsync sends the indices of the checked matches, plus the confirmation
 * flag, to OcrTextReplace.Apply, then stores ResultDocument and AppliedCount. Both operations go
 * through Work, which allows one at a time, owns the cancellation source, and closes the window
 * after a successful apply or a close request made while busy.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>Page-scoped literal replace with optional case sensitivity; emits a separate correction document.</summary>
public sealed class OcrTextReplaceWindow : Window {
    private readonly OcrTextCorrectionDocument _document;
    /// <summary>
    /// _busy blocks re-entry and disables input; _closing records a close or cancel request made
    /// mid-operation so Work closes afterwards; _applied makes Work close after a successful apply;
    /// _selecting mutes the per-row handlers during select-all.
    /// </summary>
    private bool _busy,_closing,_applied,_selecting;
    /// <summary>
    /// Work replaces this for each operation and disposes the previous one; it is also disposed
    /// when the window closes.
    /// </summary>
    private CancellationTokenSource _cancel;
    public bool IsWorking=>_busy;
    public TextBox PageRangeText{get;}=new(){Width=160,Margin=new(4)};
    public TextBox FindText{get;}=new(){AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Height=55,MaxLength=32767};
    public TextBox ReplaceText{get;}=new(){AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Height=55,MaxLength=32767};
    public CheckBox CaseSensitive{get;}=new(){Content=UiText.T("区分大小写"),IsChecked=true,Margin=new(4)};
    public CheckBox Confirm{get;}=new(){Content=UiText.T("已逐项复核勾选匹配，确认应用到当前人工修订"),Margin=new(4)};
    public Button PreviewButton{get;}=new(){Content=UiText.T("预览匹配"),Margin=new(4)};
    public Button SelectAllButton{get;}=new(){Content=UiText.T("勾选全部预览项"),Margin=new(4)};
    public Button ApplyButton{get;}=new(){Content=UiText.T("应用勾选项"),Margin=new(4),IsEnabled=false};
    public Button CancelButton{get;}=new(){Content=UiText.T("取消并返回"),Margin=new(4)};
    public DataGrid MatchesGrid{get;}=new(){AutoGenerateColumns=false,CanUserAddRows=false,EnableRowVirtualization=true,MinHeight=200};
    public ObservableCollection<Row> Rows{get;}=new();
    public TextBlock Status{get;}=new(){TextWrapping=TextWrapping.Wrap,Margin=new(4)};
    public OcrTextReplacePreview Preview{get;private set;}
    public OcrTextCorrectionDocument ResultDocument{get;private set;}
    public int AppliedCount{get;private set;}
    /// <summary>
    /// Selected raises PropertyChanged on every set, even when the value is unchanged, so the grid
    /// binding and the handler attached in PreviewAsync always see the toggle.
    /// </summary>
    public sealed class Row : System.ComponentModel.INotifyPropertyChanged {
        private bool _selected;
        public OcrTextReplaceMatch Match{get;init;}
        public bool Selected{get=>_selected;set{_selected=value;PropertyChanged?.Invoke(this,new("Selected"));}}
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
    public OcrTextReplaceWindow(OcrTextCorrectionDocument document,int page=1){
        _document=document;PageRangeText.Text=page.ToString();
        Title=UiText.T("OCR修订限定页查找替换");Width=1040;Height=760;WindowUsability.Attach(this);
        var root=new DockPanel{Margin=new(12)};var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
        top.Children.Add(new TextBlock{Text=UiText.T("查找当前人工修订；未修订页使用原自动文字。逐页进行字面匹配，不把分页符合并进正文；支持中文、换行及大小写选项。勾选实际匹配并确认后仅更新当前编辑内容，保存及导出仍需原窗口明确操作。自动原文、评分与尝试不变。"),TextWrapping=TextWrapping.Wrap});
        var row=new WrapPanel();row.Children.Add(new TextBlock{Text=UiText.T("物理页范围（留空全部）"),VerticalAlignment=VerticalAlignment.Center});row.Children.Add(PageRangeText);row.Children.Add(CaseSensitive);
        row.Children.Add(PreviewButton);row.Children.Add(SelectAllButton);row.Children.Add(ApplyButton);row.Children.Add(CancelButton);top.Children.Add(row);
        top.Children.Add(new TextBlock{Text=UiText.T("查找文字")});top.Children.Add(FindText);
        top.Children.Add(new TextBlock{Text=UiText.T("替换文字（可留空删除）")});top.Children.Add(ReplaceText);top.Children.Add(Confirm);top.Children.Add(Status);
        root.Children.Add(MatchesGrid);Content=root;
        // The PropertyChanged trigger writes a checkbox click to Selected at once instead of on
        // cell commit, so Confirm is reset and Apply re-evaluated immediately.
        MatchesGrid.Columns.Add(new DataGridCheckBoxColumn{Header=UiText.T("替换"),Binding=new System.Windows.Data.Binding(nameof(Row.Selected)){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged}});
        foreach(var (path,label) in new[]{("Page",UiText.T("物理页")),("Start",UiText.T("页内起始索引")),("Before",UiText.T("原匹配")),("After",UiText.T("替换为")),("Context",UiText.T("当前上下文"))}){
            MatchesGrid.Columns.Add(new DataGridTextColumn{Header=label,IsReadOnly=true,Binding=new System.Windows.Data.Binding("Match."+path)});}
        MatchesGrid.ItemsSource=Rows;
        // Any input edit drops the preview, so Apply can only use matches computed from the inputs
        // currently shown.
        FindText.TextChanged+=(_,_)=>Invalidate();
        ReplaceText.TextChanged+=(_,_)=>Invalidate();
        PageRangeText.TextChanged+=(_,_)=>Invalidate();
        CaseSensitive.Checked+=(_,_)=>Invalidate();
        CaseSensitive.Unchecked+=(_,_)=>Invalidate();
        Confirm.Checked+=(_,_)=>SetControls();
        Confirm.Unchecked+=(_,_)=>SetControls();
        PreviewButton.Click+=async(_,_)=>await PreviewAsync().ConfigureAwait(true);
        ApplyButton.Click+=async(_,_)=>await ApplyAsync().ConfigureAwait(true);
        // With _selecting set, rows do not each reset Confirm; it is cleared once in finally, so a
        // bulk selection still needs a fresh confirmation.
        SelectAllButton.Click+=(_,_)=>{_selecting=true;try{foreach(var r in Rows)r.Selected=true;}finally{_selecting=false;Confirm.IsChecked=false;SetControls();}};
        // While busy, this cancels instead of closing; Work's finally closes the window once the
        // operation ends.
        CancelButton.Click+=(_,_)=>{if(_busy){_closing=true;_cancel?.Cancel();}else Close();};
        // A close during work is vetoed and turned into a cancellation; the window then closes
        // from Work's finally.
        Closing+=(_,e)=>{if(_busy){e.Cancel=true;_closing=true;_cancel?.Cancel();}};
        Closed+=(_,_)=>_cancel?.Dispose();
        SetControls();
    }
    /// <summary>
    /// Ignored while busy so a running operation's Rows and Preview are not wiped underneath it.
    /// </summary>
    private void Invalidate(){
        if(_busy)return;Preview=null;Rows.Clear();Confirm.IsChecked=false;SetControls();
    }
    private void SetControls(){
        PageRangeText.IsEnabled=FindText.IsEnabled=ReplaceText.IsEnabled=CaseSensitive.IsEnabled=PreviewButton.IsEnabled=MatchesGrid.IsEnabled=Confirm.IsEnabled=!_busy;
        // Apply needs a preview, at least one checked row and a checked Confirm.
        SelectAllButton.IsEnabled=!_busy&&Rows.Count>0;ApplyButton.IsEnabled=!_busy&&Preview!=null&&Rows.Any(r=>r.Selected)&&Confirm.IsChecked==true;
    }
    /// <summary>
    /// Does nothing if busy or a close is pending. Cancellation keeps the current preview, while
    /// any other error clears it and shows the message.
    /// </summary>
    private async Task Work(Func<CancellationToken,Task> action){
        if(_busy||_closing)return;_busy=true;SetControls();_cancel?.Dispose();_cancel=new CancellationTokenSource();
        try{await action(_cancel.Token).ConfigureAwait(true);}catch(OperationCanceledException){Status.Text=UiText.T("已取消，原修订保持。");}catch(Exception ex){Status.Text=ex.Message;Preview=null;Rows.Clear();Confirm.IsChecked=false;}finally{_busy=false;SetControls();if(_applied||_closing)Close();}
    }
    public Task PreviewAsync()=>Work(async token=>{
        Preview=null;Rows.Clear();Confirm.IsChecked=false;var range=PageRangeText.Text;var find=FindText.Text;var replacement=ReplaceText.Text;var matchCase=CaseSensitive.IsChecked==true;
        // Inputs are read on the UI thread before Task.Run. The token check after the await
        // discards a result that arrives after a cancel.
        var preview=await Task.Run(()=>OcrTextReplace.Preview(_document,range,find,replacement,matchCase,token),token).ConfigureAwait(true);token.ThrowIfCancellationRequested();
        Preview=preview;
        // Toggling a row by hand unchecks Confirm, so confirmation must come after the final
        // selection.
        foreach(var match in preview.Matches){var row=new Row{Match=match};row.PropertyChanged+=(_,_)=>{if(!_selecting){Confirm.IsChecked=false;SetControls();}};Rows.Add(row);}
        Status.Text=UiText.F($"{preview.Matches.Count}处匹配，涉及{preview.Matches.Select(m=>m.Page).Distinct().Count()}页；默认全部保留，请逐项勾选。");
    });
    public Task ApplyAsync()=>Work(async token=>{
        if(Preview==null)throw new ArgumentException(UiText.T("请先预览匹配。"));
        // Passes each match's own Index, not its row position in the grid.
        var selected=Rows.Where(r=>r.Selected).Select(r=>r.Match.Index).ToArray();var confirmed=Confirm.IsChecked==true;var preview=Preview;
        var result=await Task.Run(()=>OcrTextReplace.Apply(_document,preview,selected,confirmed,token),token).ConfigureAwait(true);
        // _applied is set only after success; Work's finally then closes the window, leaving
        // ResultDocument and AppliedCount for the caller.
        token.ThrowIfCancellationRequested();ResultDocument=result;AppliedCount=selected.Length;_applied=true;
    });
}
