/*
 * Two WPF surfaces for history maintenance and image contact-sheet settings. The window previews
 * history cleanup for a chosen cutoff date. It then backs up and removes only the rows the user
 * ticked, and can restore such a backup after previewing it. Each action runs HistoryCleanup work
 * on a thread-pool task under a cancellation source made by Begin and disposed by End, which also
 * lock and unlock the controls. Cached plans are dropped whenever their inputs change, so applying
 * or restoring always needs a fresh preview. The editor turns ImageContactSheetOptions into text
 * boxes and back, parsing invariant integers and validating through ImageContactSheetBuilder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Microsoft.Win32;
using Office3Convert.Core;
namespace Office3Convert.Wpf;

/// <summary>
/// _actions holds every button made by Add, so Begin and End can switch them as a group. _closing
/// records a close request that came in while busy. ActiveOperation keeps the task of the last
/// button-started action, since click handlers cannot await it.
/// </summary>
public sealed class HistoryCleanupWindow:Window
{ readonly string _data,_checkpoints;readonly CancellationToken _parent;CancellationTokenSource? _stop;bool _closing;readonly List<Button> _actions=[];readonly TextBox _status=new(){IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Height=100,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},_details=new(){IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Height=130,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};public DatePicker BeforeDate{get;}=new();public TextBox BackupPath{get;}=new();public DataGrid Grid{get;}=new(){AutoGenerateColumns=false,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single};public ObservableCollection<HistoryCleanupRow>Rows{ get;} =[];public HistoryCleanupPlan? Plan{ get;private set;}public HistoryRestorePlan? RestorePlan{ get;private set;}public HistoryCleanupResult? LastCleanup{ get;private set;}public bool LastRestoreSucceeded{ get;private set;}public Task? ActiveOperation{ get;private set;}
 /// <summary>
 /// A source exists only between Begin and End, so this is the one busy flag the action methods
 /// check.
 /// </summary>
 public bool IsBusy=>_stop is not null;
 /// <summary>
 /// Null directories fall back to the app data directory and the default checkpoint store. The
 /// NameScope is set here so Add can register its buttons by name.
 /// </summary>
 public HistoryCleanupWindow(string? dataDirectory=null,string? checkpointDirectory=null,CancellationToken parent=default)
 { _data=dataDirectory??Office3ConvertPaths.AppDataDirectory;_checkpoints=checkpointDirectory??BatchCheckpointStore.DefaultDirectory;_parent=parent;Title=UiText.T("历史记录清理预览");Width=1050;Height=760;WindowStartupLocation=WindowStartupLocation.CenterOwner;WindowUsability.Attach(this);NameScope.SetNameScope(this,new NameScope());var root=new DockPanel{Margin=new Thickness(14)};Content=root;
// Changing the date discards the plan and rows, so a preview for one cutoff can never be applied
// under another.
var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);top.Children.Add(new TextBlock{Text=UiText.T("当前数据目录：")+_data+UiText.T("\n先选择日期预览，再明确勾选记录并备份清理。原件、转换结果、检查点和其他数据目录不清理；未核验归属的报告保留。检查点仍可能出现在任务中心供恢复。"),TextWrapping=TextWrapping.Wrap});top.Children.Add(new TextBlock{Text=UiText.T("清理早于此日期00:00（当前本地时区）的记录；默认未选择")});top.Children.Add(BeforeDate);BeforeDate.SelectedDateChanged+=(_,_)=>{Plan=null;Rows.Clear();};var bar=new WrapPanel();top.Children.Add(bar);
 // Select-all ticks Eligible rows and unticks every other row. Refresh re-reads the rows so the
 // checkbox column shows the new values.
 Add(bar,"HistoryCleanupPreviewButton",UiText.T("只读预览"),()=>ActiveOperation=PreviewAsync());Add(bar,"HistoryCleanupSelectButton",UiText.T("勾选全部可清理项"),()=>{foreach(var row in Rows){row.Selected=row.Batch.Status=="Eligible";}Grid.Items.Refresh();});Add(bar,"HistoryCleanupApplyButton",UiText.T("确认备份并清理勾选项"),()=>ActiveOperation=ApplyAsync());
 // Editing the backup path drops RestorePlan, so restore must be previewed again. The cancel
 // button is not added through Add, so it stays enabled while an operation runs.
 var bottom=new StackPanel();DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);bottom.Children.Add(_details);bottom.Children.Add(new TextBlock{Text=UiText.T("恢复备份：先载入并预览，再确认恢复；保留清理后新增的历史，不覆盖现有不同文件。")});bottom.Children.Add(BackupPath);BackupPath.TextChanged+=(_,_)=>RestorePlan=null;var restore=new WrapPanel();bottom.Children.Add(restore);Add(restore,"HistoryCleanupPickBackupButton",UiText.T("选择本目录清理备份"),PickBackup);Add(restore,"HistoryCleanupRestorePreviewButton",UiText.T("预览备份恢复"),()=>ActiveOperation=PreviewRestoreAsync());Add(restore,"HistoryCleanupRestoreButton",UiText.T("确认恢复此备份"),()=>ActiveOperation=RestoreAsync());var cancel=new Button{Content=UiText.T("取消当前操作"),Margin=new Thickness(3)};cancel.Click+=(_,_)=>_stop?.Cancel();restore.Children.Add(cancel);bottom.Children.Add(_status);
 // The checkbox binding writes back on each click rather than on row commit. Selecting a row lists
 // its reports with their translated status in the details box.
 Grid.Columns.Add(new DataGridCheckBoxColumn{Header=UiText.T("明确勾选"),Binding=new Binding("Selected"){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged},Width=85});foreach(var c in new[]{(UiText.T("批次"),"Id"),(UiText.T("完成时间"),"Time"),(UiText.T("记录状态"),"State"),(UiText.T("关联报告"),"Reports")})Grid.Columns.Add(new DataGridTextColumn{Header=c.Item1,Binding=new Binding(c.Item2),IsReadOnly=true,Width=new DataGridLength(1,DataGridLengthUnitType.Star)});Grid.ItemsSource=Rows;root.Children.Add(Grid);Grid.SelectionChanged+=(_,_)=>{if(Grid.SelectedItem is HistoryCleanupRow selected)_details.Text=UiText.T("批次：")+selected.Id+"\n"+string.Join("\n",selected.Batch.Reports.Select(report=>Label(report.Status)+" · "+report.Path));};
 // A close during work is cancelled and turned into a cancel request; End finishes the close once
 // the task ends.
 Closing+=(_,e)=>{if(IsBusy){e.Cancel=true;_closing=true;_stop?.Cancel();}}; }
 /// <summary>
 /// The date is required and may not be in the future; both checks return before Begin, so nothing
 /// is locked.
 /// </summary>
 public async Task PreviewAsync()
 { if(IsBusy)return;if(BeforeDate.SelectedDate is not {} selected){_status.Text=UiText.T("请先明确选择清理日期。");return;}if(selected.Date>DateTime.Today){_status.Text=UiText.T("清理日期不能晚于今天。");return;}Begin();Plan=null;Rows.Clear();LastCleanup=null;
// The cutoff is local midnight of the chosen day turned into UTC. For example, at UTC+8 it becomes
// 16:00 UTC of the previous day. The status line reports the row count, the eligible count, a
// partial-result note and at most five issues.
try{var before=new DateTimeOffset(DateTime.SpecifyKind(selected.Date,DateTimeKind.Local)).ToUniversalTime();Plan=await Task.Run(()=>HistoryCleanup.Preview(before,_data,_checkpoints,_stop!.Token),_stop.Token);foreach(var batch in Plan.Batches)Rows.Add(new(batch));_status.Text=UiText.F($"只读预览{Rows.Count}项，可清理{Rows.Count(row=>row.Batch.Status=="Eligible")}项；默认全部未勾选。")+(Plan.Partial?UiText.T(" 达到显示预算，当前为部分结果。"):"")+"\n"+string.Join("\n",Plan.Issues.Take(5));}
catch(OperationCanceledException){_status.Text=UiText.T("预览已取消，未执行清理。");}catch(Exception error){_status.Text=UiText.T("预览失败：")+error.Message;}finally{End();}
 }
 /// <summary>
 /// CommitEdit pushes a checkbox still in edit into its row before the ticked ids are read. The
 /// plan is copied first, so later UI changes do not alter what is applied.
 /// </summary>
 public async Task ApplyAsync()
 { if(IsBusy)return;Grid.CommitEdit();var plan=Plan;var ids=Rows.Where(row=>row.Selected).Select(row=>row.Batch.BatchId).ToArray();if(plan is null||ids.Length==0){_status.Text=UiText.T("请先预览并明确勾选要清理的记录。");return;}Begin();LastCleanup=null;
// Setting BackupPath fires its TextChanged handler, which clears RestorePlan. The plan is cleared
// too, so another cleanup needs a new preview.
try{LastCleanup=await Task.Run(()=>HistoryCleanup.Apply(plan,ids,_stop!.Token),_stop.Token);BackupPath.Text=LastCleanup.BackupManifestPath;Plan=null;Rows.Clear();_status.Text=UiText.F($"已备份并清理{LastCleanup.RemovedRecords}条历史、{LastCleanup.RemovedReports}份已核验报告。\n备份：{LastCleanup.BackupManifestPath}");}
catch(OperationCanceledException){_status.Text=UiText.T("清理已取消；请保留备份并重新预览。");}catch(Exception error){_status.Text=UiText.T("清理未完成：")+error.Message+UiText.T("；请保留备份并重新预览。");}finally{End();}
 }
 /// <summary>
 /// The path is trimmed, and a blank one stops the call before any work starts.
 /// </summary>
 public async Task PreviewRestoreAsync()
 { if(IsBusy)return;var path=BackupPath.Text.Trim();if(path.Length==0){_status.Text=UiText.T("请先选择当前数据目录的清理备份。");return;}Begin();RestorePlan=null;LastRestoreSucceeded=false;
// The token is passed only to Task.Run here, so cancelling affects this preview only before the
// task starts.
try{RestorePlan=await Task.Run(()=>HistoryCleanup.PreviewRestore(path,_data),_stop!.Token);_status.Text=UiText.F($"已核验备份：{RestorePlan.Records}条历史、{RestorePlan.Reports}份报告；尚未恢复，现有不同文件不会被覆盖。");}
catch(Exception error){_status.Text=UiText.T("备份预览失败：")+error.Message;}finally{End();}
 }
 /// <summary>
 /// Restore needs a RestorePlan from PreviewRestoreAsync; editing the path in between clears it.
 /// </summary>
 public async Task RestoreAsync()
 { if(IsBusy)return;var plan=RestorePlan;if(plan is null){_status.Text=UiText.T("请先预览要恢复的备份。");return;}Begin();LastRestoreSucceeded=false;
// Cancellation falls into the general catch, leaving LastRestoreSucceeded false. After success,
// the cleanup preview is also cleared because restored records change what it would show.
try{await Task.Run(()=>HistoryCleanup.Restore(plan,_stop!.Token),_stop.Token);LastRestoreSucceeded=true;RestorePlan=null;Plan=null;Rows.Clear();_status.Text=UiText.T("备份恢复完成，清理后新增的历史保留；可重新预览当前记录。");}
catch(Exception error){_status.Text=UiText.T("恢复未完成：")+error.Message;}finally{End();}
 }
 /// <summary>
 /// The source is linked to the parent token, so cancelling the caller also stops the running
 /// operation.
 /// </summary>
 void Begin(){_stop=CancellationTokenSource.CreateLinkedTokenSource(_parent);foreach(var button in _actions)button.IsEnabled=false;Grid.IsEnabled=BeforeDate.IsEnabled=BackupPath.IsEnabled=false;}
 /// <summary>
 /// _stop is cleared before Close, so the Closing handler sees the window as idle and lets the
 /// deferred close go through.
 /// </summary>
 void End(){_stop?.Dispose();_stop=null;foreach(var button in _actions)button.IsEnabled=true;Grid.IsEnabled=BeforeDate.IsEnabled=BackupPath.IsEnabled=true;if(_closing)Close();}
 /// <summary>
 /// The dialog lists only files named cleanup.json and opens in the backup folder under the data
 /// directory.
 /// </summary>
 void PickBackup(){var dialog=new OpenFileDialog{Filter=UiText.T("历史清理备份|cleanup.json"),InitialDirectory=Path.Combine(_data,"history-cleanup-backups")};if(dialog.ShowDialog(this)==true)BackupPath.Text=dialog.FileName;}
 /// <summary>
 /// Exceptions thrown synchronously by an action are shown in the status box. The async actions
 /// catch their own errors inside their try blocks.
 /// </summary>
 void Add(Panel panel,string name,string label,Action action){var button=new Button{Name=name,Content=label,Margin=new Thickness(3),Padding=new Thickness(8,5,8,5)};button.Click+=(_,_)=>{try{action();}catch(Exception error){_status.Text=error.Message;}};panel.Children.Add(button);RegisterName(name,button);_actions.Add(button);}
 /// <summary>
 /// Status codes from a cleanup plan become UI labels; any code not listed gets the generic
 /// cannot-verify label.
 /// </summary>
 public static string Label(string status)=>status switch{"Eligible"=>UiText.T("可清理"),"NotBeforeDate"=>UiText.T("保留：未到日期"),"ProtectedActive"=>UiText.T("保留：仍在运行"),"ProtectedOtherDataDirectory"=>UiText.T("保留：其他数据目录"),"ProtectedLegacyOutsideDataDirectory"=>UiText.T("保留：旧报告归属未核验"),"ChangedOrUnboundReport"=>UiText.T("保留：报告变化或未绑定"),"ProtectedSourceOrOutput"=>UiText.T("保留：来源原件或转换结果"),"ProtectedAliasOrHardlink"=>UiText.T("保留：文件有别名/硬链接"),"MissingKeepReference"=>UiText.T("报告已缺失，保留引用"),"ProtectedNoReadableItemReport"=>UiText.T("保留：缺少可核验项目报告"),"ProtectedUnverifiedCheckpointScope"=>UiText.T("保留：检查点范围无法核验"),"ProtectedDuplicateBatch"=>UiText.T("保留：批次编号重复"),_=>UiText.T("保留：无法核验报告")};
}

/// <summary>
/// Changed fires on every text edit and on each checkbox toggle, with no parsing. Callers use Read
/// to get checked values.
/// </summary>
public sealed class ImageContactSheetOptionsEditor:UserControl
{ public event EventHandler? Changed;public TextBox ColumnsText{get;}=new();public TextBox RowsText{get;}=new();public TextBox WidthText{get;}=new();public TextBox HeightText{get;}=new();public TextBox PaddingText{get;}=new();public TextBox BackgroundText{get;}=new();public CheckBox ShowNamesCheck{get;}=new(){Content=UiText.T("在联系表中明确附文件名和帧号（默认关闭）")};public ImageContactSheetOptionsEditor()
 { var panel=new StackPanel();Content=panel;panel.Children.Add(new TextBlock{Text=UiText.T("收费独立PNG/JPEG联系表。按队列顺序，从左到右逐行放入全部可见帧；不截断、不额外扫描目录。PNG背景透明；JPEG按明确背景色合成。尺寸单位像素，行数留空自动计算。"),TextWrapping=TextWrapping.Wrap});Box(UiText.T("列数"),ColumnsText);Box(UiText.T("行数（留空自动）"),RowsText);Box(UiText.T("每格图片最大宽"),WidthText);Box(UiText.T("每格图片最大高"),HeightText);Box(UiText.T("间距"),PaddingText);Box(UiText.T("JPEG背景 #RRGGBB"),BackgroundText);panel.Children.Add(ShowNamesCheck);ShowNamesCheck.Checked+=(_,_)=>Changed?.Invoke(this,EventArgs.Empty);ShowNamesCheck.Unchecked+=(_,_)=>Changed?.Invoke(this,EventArgs.Empty);Load(null); }
 /// <summary>
 /// A null argument loads default options. A null Rows shows as an empty box, which Read turns back
 /// into null.
 /// </summary>
 public void Load(ImageContactSheetOptions? options){var o=options??new();ColumnsText.Text=o.Columns.ToString(CultureInfo.InvariantCulture);RowsText.Text=o.Rows?.ToString(CultureInfo.InvariantCulture)??"";WidthText.Text=o.ThumbnailWidth.ToString(CultureInfo.InvariantCulture);HeightText.Text=o.ThumbnailHeight.ToString(CultureInfo.InvariantCulture);PaddingText.Text=o.Padding.ToString(CultureInfo.InvariantCulture);ShowNamesCheck.IsChecked=o.ShowFileNames;BackgroundText.Text=o.JpegBackgroundColor;}
 /// <summary>
 /// The first field that is not an integer throws an ArgumentException with a shared message. The
 /// finished options then go to ValidateOptions, which may reject them further.
 /// </summary>
 public ImageContactSheetOptions Read(){int Parse(TextBox field){if(!int.TryParse(field.Text,NumberStyles.Integer,CultureInfo.InvariantCulture,out var value))throw new ArgumentException(UiText.T("联系表行列与尺寸须为整数。"));return value;}var result=new ImageContactSheetOptions{Columns=Parse(ColumnsText),Rows=string.IsNullOrWhiteSpace(RowsText.Text)?null:Parse(RowsText),ThumbnailWidth=Parse(WidthText),ThumbnailHeight=Parse(HeightText),Padding=Parse(PaddingText),ShowFileNames=ShowNamesCheck.IsChecked==true,JpegBackgroundColor=BackgroundText.Text.Trim()};ImageContactSheetBuilder.ValidateOptions(result);return result;}
 /// <summary>
 /// This casts Content to StackPanel, so it works only after the constructor has set Content.
 /// </summary>
 void Box(string label,TextBox box){var panel=(StackPanel)Content;panel.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,5,0,2)});panel.Children.Add(box);box.TextChanged+=(_,_)=>Changed?.Invoke(this,EventArgs.Empty);}
 /// <summary>
 /// Read uses its own local Parse with the same rule; this static copy is reachable from other code
 /// in the assembly.
 /// </summary>
 internal static int Parse(TextBox field){if(!int.TryParse(field.Text,NumberStyles.Integer,CultureInfo.InvariantCulture,out var value))throw new ArgumentException(UiText.T("联系表行列与尺寸须为整数。"));return value;}}
