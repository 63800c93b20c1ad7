/*
 * A WPF dialog lets a person review table cells taken from a conversion snapshot. They can edit
 * each cell's text, type and number rule, plan rectangular merges, and choose and reorder columns
 * for a separate export. The review is then saved as a JSON file, or saved and returned as the
 * dialog result. The grids bind to three observable collections: LoadDocument fills them from a
 * document, and ReadDocument turns them back into a validated document built on the unchanged
 * snapshot. Save and load run their store work on a background task under a busy flag, and closing
 * during that work is deferred and turned into a cancellation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class ManualTableCellReviewWindow:Window{
 /// <summary>
 /// _snapshot is the baseline that every loaded or saved document is checked against. _busy and
 /// _closing coordinate a deferred close with the running save or load. _columnPreviewFingerprint
 /// holds the hash of the document as it was when columns were last previewed, or null when no
 /// valid preview exists.
 /// </summary>
 private readonly ManualTableReviewDocument _snapshot;private ConversionRequest _request;private CancellationTokenSource? _cancellation;private bool _busy;private bool _closing;private string? _columnPreviewFingerprint;public PdfManualTableReviewReference? SelectedReview{get;private set;}public bool IsWorking=>_busy;
 public ObservableCollection<ManualTableReviewRow> Rows{get;}=new();
 public ObservableCollection<ManualTableMergeRow> Merges{get;}=new();
 public ObservableCollection<ManualTableExportColumnRow> ExportColumns{get;}=new();
 public DataGrid ColumnGrid{get;}=new(){AutoGenerateColumns=false,CanUserAddRows=false,MinHeight=70,MaxHeight=130};
 public DataGrid ColumnPreviewGrid{get;}=new(){AutoGenerateColumns=true,CanUserAddRows=false,IsReadOnly=true,MaxHeight=140};
 public ComboBox ColumnPreviewRegion{get;}=new(){MinWidth=80};
 /// <summary>
 /// Holds the results of the last successful PreviewColumns call; it is cleared together with the
 /// fingerprint whenever the preview becomes stale.
 /// </summary>
 private IReadOnlyList<ManualTableColumnPreview> _columnPreviews=Array.Empty<ManualTableColumnPreview>();
 public Button ColumnUpButton{get;}=new(){Content=UiText.T("列上移"),Margin=new Thickness(4)};
 public Button ColumnDownButton{get;}=new(){Content=UiText.T("列下移"),Margin=new Thickness(4)};
 public Button PreviewColumnsButton{get;}=new(){Content=UiText.T("预览明确列导出"),Margin=new Thickness(4)};
 public DataGrid MergeGrid{get;}=new(){AutoGenerateColumns=false,CanUserAddRows=false,MinHeight=90,MaxHeight=170};
 public Button ConfirmMergeButton{get;}=new(){Content=UiText.T("明确将候选加入合并计划"),Margin=new Thickness(4)};
 public Button AddMergeButton{get;}=new(){Content=UiText.T("填写明确行列合并"),Margin=new Thickness(4)};
 public Button RemoveMergeButton{get;}=new(){Content=UiText.T("删除所选合并计划"),Margin=new Thickness(4)};
 public DataGrid CandidatesGrid{get;}=new(){AutoGenerateColumns=false,CanUserAddRows=false,IsReadOnly=true,MinHeight=60,MaxHeight=120};
 public DataGrid Grid{get;}=new(){AutoGenerateColumns=false,CanUserAddRows=false};public Button SaveButton{get;}=new(){Content=UiText.T("保存独立修订文件…"),Margin=new Thickness(4)};public Button LoadButton{get;}=new(){Content=UiText.T("载入修订文件…"),Margin=new Thickness(4)};public Button ApplyButton{get;}=new(){Content=UiText.T("保存并明确应用…"),Margin=new Thickness(4)};public Button CancelButton{get;}=new(){Content=UiText.T("取消 / 关闭"),Margin=new Thickness(4)};public TextBlock Status{get;}=new(){TextWrapping=System.Windows.TextWrapping.Wrap};

 /// <summary>
 /// The constructor builds the whole layout in code: the action bar and status text on top, two
 /// expanders for merges and export columns, and the cell grid filling the rest. It then loads the
 /// snapshot itself as the starting document.
 /// </summary>
 public ManualTableCellReviewWindow(ManualTableReviewDocument snapshot,ConversionRequest request){_snapshot=snapshot;_request=request;Title=UiText.T("人工表格单元格复核与修订");Width=1100;Height=700;WindowStartupLocation=WindowStartupLocation.CenterOwner;WindowUsability.Attach(this);var root=new DockPanel{Margin=new Thickness(14)};Content=root;var top=new StackPanel();DockPanel.SetDock(top,System.Windows.Controls.Dock.Top);root.Children.Add(top);top.Children.Add(new TextBlock{Text=UiText.T("原始文字和来源坐标保持；数字类型可明确选择小数/分组规则，右侧预览实际输出。不符合明确规则、前导零和超过15位的值保留文本。未选地区规则沿用原处理；表头保持文本，不生成公式，置信度不改变。保存文件不启动转换，明确应用后再导出。"),TextWrapping=System.Windows.TextWrapping.Wrap});var actions=new WrapPanel();foreach(var b in new[]{SaveButton,LoadButton,ApplyButton,CancelButton})actions.Children.Add(b);top.Children.Add(actions);top.Children.Add(Status);
 var mergePanel=new StackPanel();
 mergePanel.Children.Add(new TextBlock{Text=UiText.T("跨度候选只提示，仍须人工比对原页。明确合并仅支持不重叠矩形；非空值按原行/列顺序以换行组合，原表保留全部值。"),TextWrapping=System.Windows.TextWrapping.Wrap});
 foreach(var c in new[]{(UiText.T("候选范围"),nameof(ManualTableMergeCandidate.Range)),(UiText.T("仍不确定"),nameof(ManualTableMergeCandidate.Uncertain)),(UiText.T("依据/提示"),nameof(ManualTableMergeCandidate.Reason))})CandidatesGrid.Columns.Add(new DataGridTextColumn{Header=c.Item1,Binding=new System.Windows.Data.Binding(c.Item2),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
 mergePanel.Children.Add(CandidatesGrid);
 var mergeActions=new WrapPanel();foreach(var b in new[]{ConfirmMergeButton,AddMergeButton,RemoveMergeButton})mergeActions.Children.Add(b);mergePanel.Children.Add(mergeActions);
 foreach(var c in new[]{(UiText.T("区域"),nameof(ManualTableMergeRow.Region)),(UiText.T("起始行"),nameof(ManualTableMergeRow.FirstRow)),(UiText.T("起始列"),nameof(ManualTableMergeRow.FirstColumn)),(UiText.T("结束行"),nameof(ManualTableMergeRow.LastRow)),(UiText.T("结束列"),nameof(ManualTableMergeRow.LastColumn))})MergeGrid.Columns.Add(new DataGridTextColumn{Header=c.Item1,Binding=new System.Windows.Data.Binding(c.Item2),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
 MergeGrid.ItemsSource=Merges;mergePanel.Children.Add(MergeGrid);
 top.Children.Add(new Expander{Header=UiText.T("合并候选与明确行列计划"),Content=mergePanel});
 // A candidate is only added to the plan when the user confirms it; selecting a candidate alone
 // changes nothing.
 ConfirmMergeButton.Click+=(_,_)=>{if(CandidatesGrid.SelectedItem is ManualTableMergeCandidate candidate)AddMerge(candidate.Range);};
 // Adds a fixed starter range that the user is expected to edit in the merge grid.
 AddMergeButton.Click+=(_,_)=>AddMerge(new ManualTableMergeRange(1,2,1,2,2));
 RemoveMergeButton.Click+=(_,_)=>{if(MergeGrid.SelectedItem is ManualTableMergeRow row)Merges.Remove(row);};
 var columnPanel=new StackPanel();
 columnPanel.Children.Add(new TextBlock{Text=UiText.T("只作用于另份导出，原表和PDF Text保留。勾选列并上下调序后预览；不能部分排除、逆序或拆散一个明确合并范围。"),TextWrapping=System.Windows.TextWrapping.Wrap});
 ColumnGrid.Columns.Add(new DataGridCheckBoxColumn{Header=UiText.T("导出"),Binding=new System.Windows.Data.Binding(nameof(ManualTableExportColumnRow.Included))});
 foreach(var c in new[]{(UiText.T("区域"),nameof(ManualTableExportColumnRow.Region)),(UiText.T("原列"),nameof(ManualTableExportColumnRow.SourceColumn)),(UiText.T("原表头"),nameof(ManualTableExportColumnRow.Header)),(UiText.T("顺序"),nameof(ManualTableExportColumnRow.Order))})ColumnGrid.Columns.Add(new DataGridTextColumn{Header=c.Item1,Binding=new System.Windows.Data.Binding(c.Item2),IsReadOnly=true});
 ColumnGrid.ItemsSource=ExportColumns;columnPanel.Children.Add(ColumnGrid);
 var columnActions=new WrapPanel();foreach(var b in new[]{ColumnUpButton,ColumnDownButton,PreviewColumnsButton})columnActions.Children.Add(b);
 columnActions.Children.Add(new TextBlock{Text=UiText.T("预览区域："),VerticalAlignment=VerticalAlignment.Center});columnActions.Children.Add(ColumnPreviewRegion);columnPanel.Children.Add(columnActions);columnPanel.Children.Add(ColumnPreviewGrid);
 top.Children.Add(new Expander{Header=UiText.T("导出列选择与调序（保留原表）"),Content=columnPanel});
 ColumnPreviewRegion.SelectionChanged+=(_,_)=>RenderColumnPreview();
 ColumnUpButton.Click+=(_,_)=>{if(ColumnGrid.SelectedItem is ManualTableExportColumnRow row)MoveColumn(row,-1);};
 ColumnDownButton.Click+=(_,_)=>{if(ColumnGrid.SelectedItem is ManualTableExportColumnRow row)MoveColumn(row,1);};
 // If the preview fails, all preview state is cleared, so the stale fingerprint cannot later
 // satisfy the check in SaveToAsync.
 PreviewColumnsButton.Click+=(_,_)=>{try{PreviewColumns();}catch(Exception ex){Status.Text=ex.Message;ColumnPreviewGrid.ItemsSource=null;_columnPreviews=Array.Empty<ManualTableColumnPreview>();_columnPreviewFingerprint=null;ColumnPreviewRegion.ItemsSource=null;}};
 // Only the Value column is editable. Value and Original get twice the width of the other columns.
 foreach(var (header,path) in new[]{(UiText.T("页"),nameof(ManualTableReviewRow.Page)),(UiText.T("区域"),nameof(ManualTableReviewRow.Region)),(UiText.T("行"),nameof(ManualTableReviewRow.Row)),(UiText.T("列"),nameof(ManualTableReviewRow.Column)),(UiText.T("来源单元格范围"),nameof(ManualTableReviewRow.Coordinates)),(UiText.T("原始文字"),nameof(ManualTableReviewRow.Original)),(UiText.T("修订文字"),nameof(ManualTableReviewRow.Value))})Grid.Columns.Add(new DataGridTextColumn{Header=header,Binding=new System.Windows.Data.Binding(path),IsReadOnly=path!=nameof(ManualTableReviewRow.Value),Width=new DataGridLength(path==nameof(ManualTableReviewRow.Value)||path==nameof(ManualTableReviewRow.Original)?2:1,DataGridLengthUnitType.Star)});
 var kindChoices=new[]{new{Kind=ManualTableCellKind.Automatic,Name=UiText.T("自动")},new{Kind=ManualTableCellKind.Text,Name=UiText.T("文本")},new{Kind=ManualTableCellKind.Number,Name=UiText.T("数字")},new{Kind=ManualTableCellKind.Date,Name=UiText.T("日期（yyyy-MM-dd）")}};
 // The combo binds Kind to the anonymous item's Kind property and shows its Name.
 Grid.Columns.Add(new DataGridComboBoxColumn{Header=UiText.T("修订类型"),ItemsSource=kindChoices,SelectedValuePath=nameof(ManualTableReviewRow.Kind),DisplayMemberPath="Name",SelectedValueBinding=new System.Windows.Data.Binding(nameof(ManualTableReviewRow.Kind))});
 var ruleChoices=new[]{new{Rule=(ManualTableNumberRule?)null,Name=UiText.T("沿原规则")},new{Rule=(ManualTableNumberRule?)ManualTableNumberRule.DecimalPointNoGrouping,Name=UiText.T("小数点；无分组")},new{Rule=(ManualTableNumberRule?)ManualTableNumberRule.DecimalCommaNoGrouping,Name=UiText.T("小数逗号；无分组")},new{Rule=(ManualTableNumberRule?)ManualTableNumberRule.DecimalPointCommaGrouping,Name=UiText.T("小数点；逗号分组")},new{Rule=(ManualTableNumberRule?)ManualTableNumberRule.DecimalCommaPointGrouping,Name=UiText.T("小数逗号；点分组")},new{Rule=(ManualTableNumberRule?)ManualTableNumberRule.DecimalCommaSpaceGrouping,Name=UiText.T("小数逗号；空格分组")}};
 // A null Rule stands for keeping the original handling, and ReadDocument treats it as no change.
 Grid.Columns.Add(new DataGridComboBoxColumn{Header=UiText.T("数字地区规则"),ItemsSource=ruleChoices,SelectedValuePath="Rule",DisplayMemberPath="Name",SelectedValueBinding=new System.Windows.Data.Binding(nameof(ManualTableReviewRow.NumberRule))});Grid.Columns.Add(new DataGridTextColumn{Header=UiText.T("实际输出预览"),Binding=new System.Windows.Data.Binding(nameof(ManualTableReviewRow.OutputPreview)),IsReadOnly=true,Width=170});Grid.ItemsSource=Rows;root.Children.Add(Grid);LoadDocument(snapshot);SaveButton.Click+=async (_,_)=>await PickSave(false);ApplyButton.Click+=async (_,_)=>await PickSave(true);
 LoadButton.Click+=async (_,_)=>{var dialog=new Microsoft.Win32.OpenFileDialog{Filter=UiText.T("单元格修订|*.json")};if(dialog.ShowDialog(this)==true){try{await LoadFromAsync(dialog.FileName);}catch(Exception ex){Status.Text=ex.Message;}}};
 CancelButton.Click+=(_,_)=>Close();
 // While a save or load is running, closing is cancelled and only recorded; the token is
 // cancelled, and the finally block of that operation calls Close again once the work ends. After
 // the window closes, _request is replaced by the result of BridgeJson.ApplySecrets with an empty
 // JSON object.
 Closing+=(_,args)=>{if(!_busy)return;args.Cancel=true;_closing=true;_cancellation?.Cancel();};Closed+=(_,_)=>_request=BridgeJson.ApplySecrets(_request,"{}");}

 /// <summary>
 /// Pending grid edits are committed first; otherwise a cell still being edited would be missing
 /// from the document.
 /// </summary>
 public ManualTableReviewDocument ReadDocument(){Grid.CommitEdit(DataGridEditingUnit.Cell,true);Grid.CommitEdit(DataGridEditingUnit.Row,true);
  // A row becomes a correction only if its text differs from the original, its kind is not
  // Automatic, or a number rule is set. A row restored to its original state therefore produces no
  // correction.
  var edits=Rows.Where(row=>row.Value!=row.Original||row.Kind!=ManualTableCellKind.Automatic||row.NumberRule.HasValue).Select(row=>new ManualTableCellCorrection(row.Region,row.Row,row.Column,row.Value,row.Kind){NumberRule=row.NumberRule}).ToArray();
  MergeGrid.CommitEdit(DataGridEditingUnit.Cell,true);MergeGrid.CommitEdit(DataGridEditingUnit.Row,true);
  ColumnGrid.CommitEdit(DataGridEditingUnit.Cell,true);ColumnGrid.CommitEdit(DataGridEditingUnit.Row,true);
  // One plan is built per region from the checked columns sorted by Order. A plan is dropped when
  // it matches that region's row-1 columns in ascending order. For example, with header columns
  // 1,2,3, all checked in their original order, the plan [1,2,3] is dropped; unchecking column 2
  // keeps [1,3], and so does any reordering.
  var plans=ExportColumns.GroupBy(row=>row.Region).Select(group=>new ManualTableColumnPlan(group.Key,group.Where(row=>row.Included).OrderBy(row=>row.Order).Select(row=>row.SourceColumn).ToArray())).Where(plan=>!plan.Columns.SequenceEqual(_snapshot.OriginalCells.Where(c=>c.Region==plan.Region&&c.Row==1).OrderBy(c=>c.Column).Select(c=>c.Column))).ToArray();
  // An empty merge list or an empty plan list is stored as null rather than as an empty array.
  var document=_snapshot with{Corrections=edits,Merges=Merges.Count==0?null:Merges.Select(row=>row.Read()).ToArray(),ColumnPlans=plans.Length==0?null:plans};
  ManualTableReviewStore.Validate(document);return document;}
 /// <summary>
 /// The document is validated against the snapshot before any collection is cleared, so a rejected
 /// document leaves the current edits intact. ToDictionary throws if two corrections share the same
 /// region, row and column.
 /// </summary>
 private void LoadDocument(ManualTableReviewDocument document){ManualTableReviewStore.ValidateAgainst(document,_snapshot);var edits=document.Corrections.ToDictionary(edit=>(edit.Region,edit.Row,edit.Column));Rows.Clear();
  // Grid rows always come from OriginalCells; a correction whose cell has no original is never
  // shown.
  foreach(var cell in document.OriginalCells){var row=new ManualTableReviewRow(cell);if(edits.TryGetValue((cell.Region,cell.Row,cell.Column),out var edit)){row.Value=edit.Value;row.Kind=edit.Kind;row.NumberRule=edit.NumberRule;}Rows.Add(row);}
  Merges.Clear();foreach(var merge in document.Merges??Array.Empty<ManualTableMergeRange>())AddMerge(merge);CandidatesGrid.ItemsSource=document.MergeCandidates??Array.Empty<ManualTableMergeCandidate>();
  // Export rows are built from each region's row-1 cells. The columns selected by the policy come
  // first in policy order, followed by the unselected ones. For example, if the policy gives [3,1]
  // and the header has 1,2,3, the order is 3,1,2 with column 2 unchecked.
  ExportColumns.Clear();foreach(var regionGroup in document.OriginalCells.Where(c=>c.Row==1).GroupBy(c=>c.Region)){var selected=ManualTableColumnPolicy.Columns(document,regionGroup.Key).ToArray();var allColumns=selected.Concat(regionGroup.Select(c=>c.Column).Where(c=>!selected.Contains(c))).ToArray();
   // Single throws if a column appears twice in a region's header row or is missing from it. Order
   // is the 1-based position in allColumns.
   foreach(var column in allColumns){var sourceCell=regionGroup.Single(c=>c.Column==column);ExportColumns.Add(new(){Region=regionGroup.Key,SourceColumn=column,Header=sourceCell.Value,Included=selected.Contains(column),Order=Array.IndexOf(allColumns,column)+1});}}
  // Any loaded document invalidates the previous column preview.
  ColumnPreviewGrid.ItemsSource=null;_columnPreviews=Array.Empty<ManualTableColumnPreview>();_columnPreviewFingerprint=null;ColumnPreviewRegion.ItemsSource=null;}
 /// <summary>
 /// Swaps the Order of the row with its neighbour in the same region, sorted by Order. For example,
 /// moving the row with Order 3 by -1 swaps it with Order 2. Moves beyond either end, while busy,
 /// or by anything other than ±1 are ignored. The collection is moved as well so the grid shows the
 /// new order, and the preview is invalidated.
 /// </summary>
 public void MoveColumn(ManualTableExportColumnRow row,int direction){if(_busy||direction is not -1 and not 1)return;ColumnGrid.CommitEdit();var rows=ExportColumns.Where(c=>c.Region==row.Region).OrderBy(c=>c.Order).ToArray();var index=Array.IndexOf(rows,row);var target=index+direction;if(index<0||target<0||target>=rows.Length)return;var other=rows[target];(row.Order,other.Order)=(other.Order,row.Order);var from=ExportColumns.IndexOf(row);var to=ExportColumns.IndexOf(other);ExportColumns.Move(from,to);ColumnGrid.Items.Refresh();ColumnGrid.SelectedItem=row;ColumnPreviewGrid.ItemsSource=null;_columnPreviews=Array.Empty<ManualTableColumnPreview>();_columnPreviewFingerprint=null;ColumnPreviewRegion.ItemsSource=null;}
 /// <summary>
 /// The fingerprint is taken from the same document that produced the preview. Any later change to
 /// corrections, merges or column plans changes the hash, so the save has to be preceded by a new
 /// preview.
 /// </summary>
 public IReadOnlyList<ManualTableColumnPreview> PreviewColumns(){var document=ReadDocument();var previews=ManualTableColumnPolicy.Preview(document);_columnPreviews=previews;_columnPreviewFingerprint=ColumnPreviewFingerprint(document);ColumnPreviewRegion.ItemsSource=previews.Select(p=>p.Region).ToArray();ColumnPreviewRegion.SelectedIndex=0;RenderColumnPreview();Status.Text=string.Join("；",previews.Select(p=>UiText.T("区域")+p.Region+UiText.T("源列顺序：")+string.Join(",",p.SourceColumns)));return previews;}
 /// <summary>
 /// The fingerprint is a Base64 SHA-256 of the document serialized with the shared JSON options.
 /// </summary>
 private static string ColumnPreviewFingerprint(ManualTableReviewDocument document){using var hash=System.Security.Cryptography.SHA256.Create();return Convert.ToBase64String(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(document,DesktopTaskImport.JsonOptions))));}
 /// <summary>
 /// Nothing is drawn unless the selected region has exactly one preview. The table has a 1-based
 /// row number column followed by one string column per exported source column.
 /// </summary>
 private void RenderColumnPreview(){if(ColumnPreviewRegion.SelectedItem is not int region||_columnPreviews.SingleOrDefault(p=>p.Region==region)is not {} preview)return;var table=new System.Data.DataTable();table.Columns.Add(UiText.T("行"),typeof(int));for(var i=1;i<=preview.SourceColumns.Count;i++)table.Columns.Add(UiText.T("输出列")+i,typeof(string));for(var r=0;r<preview.Rows.Count;r++){var row=table.NewRow();row[0]=r+1;for(var c=0;c<preview.Rows[r].Count;c++)row[c+1]=preview.Rows[r][c];table.Rows.Add(row);}
 ColumnPreviewGrid.ItemsSource=table.DefaultView;}
 public void AddMerge(ManualTableMergeRange range){var row=new ManualTableMergeRow{Region=range.Region,FirstRow=range.FirstRow,FirstColumn=range.FirstColumn,LastRow=range.LastRow,LastColumn=range.LastColumn};Merges.Add(row);MergeGrid.SelectedItem=row;}
 /// <summary>
 /// ReadDocument runs on the UI thread because it touches the grids. Only validation, the source
 /// confirmation and the write run on the background task. A path matching any input file, compared
 /// by full path and ignoring case, is rejected. Column plans require a fingerprint match with the
 /// last preview.
 /// </summary>
 public async Task<PdfManualTableReviewReference> SaveToAsync(string path){if(_busy||_closing)throw new InvalidOperationException(UiText.T("已有复核操作执行中。"));if(_request.InputFiles.Any(input=>Path.GetFullPath(input).Equals(Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase)))throw new IOException(UiText.T("修订文件不能覆盖源文件。"));var document=ReadDocument();if(document.ColumnPlans is { Count:>0 }&&_columnPreviewFingerprint!=ColumnPreviewFingerprint(document))throw new InvalidOperationException(UiText.T("列选择或修订已变化，请重新预览明确列导出后保存/应用。"));SetBusy(true);using var cancellation=new CancellationTokenSource();_cancellation=cancellation;try{var reference=await Task.Run(()=>{ManualTableReviewStore.ValidateAgainst(document,_snapshot);ManualTableReviewStore.ConfirmSource(document,_request,cancellation.Token);cancellation.Token.ThrowIfCancellationRequested();return ManualTableReviewStore.Save(path,document);});Status.Text=UiText.F($"已独立保存{document.Corrections.Count}项修订，尚未转换。");return reference;}finally{_cancellation=null;SetBusy(false);if(_closing)Close();}}
 /// <summary>
 /// The file is loaded and confirmed on a background thread. LoadDocument then runs on the UI
 /// thread, and its own snapshot validation can still reject the file.
 /// </summary>
 public async Task LoadFromAsync(string path){if(_busy||_closing)throw new InvalidOperationException(UiText.T("已有复核操作执行中。"));SetBusy(true);using var cancellation=new CancellationTokenSource();_cancellation=cancellation;try{var document=await Task.Run(()=>{var loaded=ManualTableReviewStore.Load(path);ManualTableReviewStore.ConfirmSource(loaded,_request,cancellation.Token);return loaded;});cancellation.Token.ThrowIfCancellationRequested();LoadDocument(document);Status.Text=UiText.T("已载入独立修订，尚未应用到转换。");}finally{_cancellation=null;SetBusy(false);if(_closing)Close();}}
 /// <summary>
 /// If a close was requested during the save, no result is set. Otherwise the reference becomes the
 /// dialog's result and the dialog closes with true.
 /// </summary>
 public async Task ApplyToAsync(string path){var reference=await SaveToAsync(path);if(_closing)return;SelectedReview=reference;DialogResult=true;}
 /// <summary>
 /// Errors from saving are shown in the status text instead of being thrown.
 /// </summary>
 private async Task PickSave(bool apply){var paths=new Microsoft.Win32.SaveFileDialog{Filter=UiText.T("单元格修订|*.json"),FileName="table-cell-review.json"};if(paths.ShowDialog(this)!=true)return;try{if(apply)await ApplyToAsync(paths.FileName);else await SaveToAsync(paths.FileName);}catch(Exception ex){Status.Text=ex.Message;}}
 /// <summary>
 /// Everything that can change the document is disabled while busy. Cancel stays enabled so a close
 /// can still request cancellation.
 /// </summary>
 private void SetBusy(bool value){_busy=value;Grid.IsEnabled=MergeGrid.IsEnabled=CandidatesGrid.IsEnabled=ColumnGrid.IsEnabled=ColumnPreviewRegion.IsEnabled=ColumnUpButton.IsEnabled=ColumnDownButton.IsEnabled=PreviewColumnsButton.IsEnabled=ConfirmMergeButton.IsEnabled=AddMergeButton.IsEnabled=RemoveMergeButton.IsEnabled=SaveButton.IsEnabled=LoadButton.IsEnabled=ApplyButton.IsEnabled=!value;CancelButton.IsEnabled=true;}

}
