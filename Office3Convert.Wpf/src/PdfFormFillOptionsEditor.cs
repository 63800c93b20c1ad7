/*
 * Lets the user choose which PDF form fields to overwrite, edit their single-line text or check
 * state in a grid, and confirm the result before new PDF fill options are produced. Present fills
 * the grid from a listing of the source PDF's fields, and Load restores previously saved options;
 * both go through Replace, which swaps the rows and binds them to the source hash. Editing any row
 * afterwards clears the confirmation box, so the confirmation only ever covers the current values.
 * Read turns the selected rows into validated options, or returns null when none are selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;using System.Windows.Controls;
using EventArgs=System.EventArgs;using EventHandler=System.EventHandler;using Office3Convert.Core;using System.Runtime.CompilerServices;namespace Office3Convert.Wpf{public sealed class PdfFormFillOptionsEditor:UserControl{private bool _loading;private Row[] _rows=System.Array.Empty<Row>();private string? _sourceHash;public IReadOnlyList<Row>Rows=>_rows;public DataGrid FieldsGrid{get;}=new(){AutoGenerateColumns=false,CanUserAddRows=false,MinHeight=180,EnableRowVirtualization=true};public CheckBox ConfirmedCheck{get;}=new(){Content=UiText.T("已复核勾选的填写内容，确认生成新PDF"),Margin=new Thickness(0,5,0,5)};public TextBlock SourceStatus{get;}=new(){TextWrapping=TextWrapping.Wrap};public event EventHandler? Changed;public PdfFormFillOptionsEditor(){var s=new StackPanel();Content=s;s.Children.Add(new TextBlock{Text=UiText.T("只修改勾选字段；普通单行文字或已有Off/唯一选中外观的复选框。密码、只读、多行、富文本、XFA和签名结构不支持。原件保留。"),TextWrapping=TextWrapping.Wrap});s.Children.Add(SourceStatus);s.Children.Add(FieldsGrid);s.Children.Add(ConfirmedCheck);FieldsGrid.Columns.Add(new DataGridCheckBoxColumn{Header=UiText.T("修改"),Binding=new System.Windows.Data.Binding(nameof(Row.Selected)){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged}});FieldsGrid.Columns.Add(new DataGridTextColumn{Header=UiText.T("字段名称"),Binding=new System.Windows.Data.Binding(nameof(Row.Name)),IsReadOnly=true});FieldsGrid.Columns.Add(new DataGridTextColumn{Header=UiText.T("类型"),Binding=new System.Windows.Data.Binding(nameof(Row.Type)),IsReadOnly=true});FieldsGrid.Columns.Add(new DataGridCheckBoxColumn{Header=UiText.T("可填写"),Binding=new System.Windows.Data.Binding(nameof(Row.Supported)),IsReadOnly=true});FieldsGrid.Columns.Add(new DataGridTextColumn{Header=UiText.T("单行文字"),Binding=new System.Windows.Data.Binding(nameof(Row.Text)){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged},Width=new DataGridLength(1,DataGridLengthUnitType.Star)});FieldsGrid.Columns.Add(new DataGridCheckBoxColumn{Header=UiText.T("复选值"),Binding=new System.Windows.Data.Binding(nameof(Row.Checked)){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged},IsThreeState=true});ConfirmedCheck.Checked+=(_,_)=>{if(!_loading)Changed?.Invoke(this,EventArgs.Empty);};ConfirmedCheck.Unchecked+=(_,_)=>{if(!_loading)Changed?.Invoke(this,EventArgs.Empty);};}
 /// <summary>
 /// The _loading flag keeps the ConfirmedCheck handlers and RowChanged from firing while the rows
 /// and check box are reset; Changed is raised once in finally, even if the swap throws. Handlers
 /// are detached from the old rows so edits to them can no longer clear the confirmation.
 /// </summary>
 private void Replace(Row[]rows,string?hash,bool confirmed){_loading=true;try{foreach(var r in _rows)r.PropertyChanged-=RowChanged;_sourceHash=hash;_rows=rows;foreach(var r in rows)r.PropertyChanged+=RowChanged;FieldsGrid.ItemsSource=rows;ConfirmedCheck.IsChecked=confirmed;SourceStatus.Text=hash is null?UiText.T("请先载入所选PDF的表单字段。"):UiText.F($"已绑定源PDF，{rows.Length}个字段；未勾选字段保留。");}finally{_loading=false;Changed?.Invoke(this,EventArgs.Empty);}}
 /// <summary>
 /// Any row property change, including a selection toggle, withdraws the user's confirmation.
 /// </summary>
 private void RowChanged(object? sender,PropertyChangedEventArgs args){if(!_loading){ConfirmedCheck.IsChecked=false;Changed?.Invoke(this,EventArgs.Empty);}}
 /// <summary>
 /// Every setter raises PropertyChanged even when the value is unchanged, so reassigning the same
 /// value still clears the confirmation.
 /// </summary>
 public sealed class Row:INotifyPropertyChanged{public string Name{get;init;}="";public string Type{get;init;}="";public bool Supported{get;init;}public event PropertyChangedEventHandler?PropertyChanged;private bool _selected;public bool Selected{get=>_selected;set{_selected=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Selected)));}}private string? _text;public string? Text{get=>_text;set{_text=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Text)));}}private bool?_checked;public bool?Checked{get=>_checked;set{_checked=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Checked)));}}}
 /// <summary>
 /// A field is fillable only if ReadOnly is exactly false (a null flag fails), the type is Text or
 /// CheckBox, ValueState is Present or Unset, and it has at most one value. A check box with Values
 /// ["Off"] starts unchecked, ["Yes"] starts checked, and no value or several values leave it
 /// indeterminate (null). Rows start unselected and unconfirmed.
 /// </summary>
 public void Present(PdfFormListing source)=>Replace(source.Fields.Select(field=>new Row{Name=field.Name,Type=field.Type,Supported=field.ReadOnly is false&&(field.Type is "Text"or"CheckBox")&&field.ValueState is "Present"or"Unset"&&!(field.Values?.Count>1),Text=field.Type=="Text"?field.Values?.FirstOrDefault()??"":null,Checked=field.Type=="CheckBox"&&field.Values?.Count==1&&field.Values.First() is string v?v!="Off":null}).ToArray(),source.SourceSha256,false);
 /// <summary>
 /// Saved fields carry no type, so a null Text is taken to mean a check box; an empty string stays
 /// a text field. Null options give an empty grid with no source hash.
 /// </summary>
 public void Load(PdfFormFillOptions?options)=>Replace(options?.Fields.Select(field=>new Row{Name=field.Name,Type=field.Text==null?"CheckBox":"Text",Supported=true,Selected=true,Text=field.Text,Checked=field.Checked}).ToArray()??[],options?.SourceSha256,options?.Confirmed??false);
 /// <summary>
 /// Edits still open in the grid are committed first; if that pushes a new value into a row,
 /// RowChanged clears the confirmation before it is read here. Selecting any unsupported row throws
 /// rather than silently skipping it.
 /// </summary>
 public PdfFormFillOptions?Read(){FieldsGrid.CommitEdit(DataGridEditingUnit.Cell,true);FieldsGrid.CommitEdit(DataGridEditingUnit.Row,true);var selected=_rows.Where(row=>row.Selected).ToArray();if(selected.Length==0)return null;if(selected.Any(row=>!row.Supported))throw new ArgumentException(UiText.T("选择了只读或不支持的字段。"));var result=new PdfFormFillOptions{SourceSha256=_sourceHash,Confirmed=ConfirmedCheck.IsChecked.GetValueOrDefault(),Fields=selected.Select(row=>new PdfFormFieldUpdate{Name=row.Name,Text=row.Type=="Text"?row.Text??"":null,Checked=row.Type=="CheckBox"?row.Checked:null}).ToArray()};PdfFormFiller.ValidateOptions(result);return result;}}}
