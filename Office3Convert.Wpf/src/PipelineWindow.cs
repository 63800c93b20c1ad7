/*
 * Edits and runs a multi-step conversion pipeline in a WPF window: an ordered list of step specs,
 * optional conditional routes and fork sources, and per-step passwords. The lists _steps, _routes
 * and _stepSecrets are kept index-aligned by every add, remove, move and load. The selected step's
 * edits stay in the editor controls until SaveSelected writes them back, so every method that
 * reads or reshapes the lists calls it first. _loading suppresses selection and mode handlers
 * while the lists are rewritten. Step specs never carry input files, output folders or passwords;
 * passwords live only in memory and are copied for each run.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Collections.ObjectModel; using System.Text.Json.Nodes; using System.IO; using System.Windows; using System.Windows.Controls; using Microsoft.Win32; using Office3Convert.Core; using System.Globalization; using System.Text.Json;
namespace Office3Convert.Wpf; public sealed class PipelineWindow:Window{IReadOnlyList<string>_inputs;readonly ObservableCollection<ConversionTaskSpec>_steps=new();readonly List<PipelineRoute>_routes=new();readonly CancellationTokenSource _cancellation;CancellationTokenSource? _activeRunCancellation;int _selected=-1;bool _running,_loading,_closeRequested;public ConversionPipelineResult? LastResult{get;private set;}
/// <summary>
/// When checked, BuildSpec includes routes and fork sources and the route boxes are enabled; when
/// unchecked, the spec is schema 1 with no routes.
/// </summary>
public CheckBox ConditionalCheck{get;}=new(){Content=UiText.T("条件流程：同一来源按顺序只选首个匹配分支")};
/// <summary>
/// Route source of the selected step: 0 means the original inputs and n means step n, counted from
/// 1; SaveSelected parses it with the invariant culture.
/// </summary>
public TextBox RouteSourceText{get;}=new(){Text="0"};
public TextBox RouteExtensionsText{get;}=new();
public TextBox ForkSourcesText{get;}=new();
/// <summary>
/// One entry per step at the same index as _steps; the constructor's entry holds the request's
/// passwords, added steps start with nulls, and entries are disposed when replaced, removed,
/// reloaded or on close.
/// </summary>
readonly List<PipelineStepSecrets>_stepSecrets=new();
/// <summary>
/// _editing holds every edit control and is disabled during a run, so steps cannot change while the
/// pipeline executes.
/// </summary>
readonly PasswordBox _inputPassword=new();readonly PasswordBox _ownerPassword=new();readonly PasswordBox _userPassword=new();readonly StackPanel _editing=new();
readonly ListBox _list=new(){Height=125,DisplayMemberPath=nameof(ConversionTaskSpec.Operation)};
readonly ComboBox _operation=new(){DisplayMemberPath=nameof(OperationOption.DisplayName)};
readonly TextBox _output=new();readonly TextBox _pageRange=new();readonly TextBox _rotation=new();readonly TextBox _watermark=new();
/// <summary>
/// Loaded from a step in SelectStep and applied back onto the rebuilt spec in SaveSelected.
/// </summary>
readonly PipelineParameterEditor _parameters=new();
readonly TextBox _status=new(){IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Height=150};
/// <summary>
/// The outer cancellation source is kept, and each run links a child source to it, so either the
/// caller or the close button can stop a run.
/// </summary>
public PipelineWindow(ConversionRequest request,bool useWorker,CancellationTokenSource cancellation,int transientRetries=0){_inputs=request.InputFiles.ToArray();_stepSecrets.Add(new(request.InputPassword,request.OwnerPassword,request.UserPassword));_cancellation=cancellation;Title=UiText.T("多步骤转换流程（执行收费）");Width=760;Height=750;WindowStartupLocation=WindowStartupLocation.CenterOwner;
 var content=new StackPanel{Margin=new Thickness(18)};Content=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
 content.Children.Add(new TextBlock{Text=UiText.T("前一步输出按顺序进入下一步；失败/取消停止依赖步骤。保存文件不包含密码。"),TextWrapping=TextWrapping.Wrap});content.Children.Add(_editing);
 // If SelectStep throws (for example on an unparsable rotation), _selected still holds the
 // previous index, so the selection is set back to it under _loading to avoid a second save
 // attempt.
 _editing.Children.Add(new TextBlock{Text=UiText.T("流程输出目录")});_output.Text=request.OutputDirectory;_editing.Children.Add(_output);_list.ItemsSource=_steps;_list.SelectionChanged+=(_,_)=>{try{SelectStep();}catch(Exception ex){_status.Text=UiText.T("参数无效：")+ex.Message;_loading=true;try{_list.SelectedIndex=_selected;}finally{_loading=false;}}};_editing.Children.Add(_list);_operation.ItemsSource=OperationCatalog.All.Select(d=>new OperationOption(UiLabels.Operation(d.Operation),d.Operation)).ToArray();_operation.SelectedIndex=0;_editing.Children.Add(_operation);
 var buttons=new StackPanel{Orientation=Orientation.Horizontal};_editing.Children.Add(buttons);
 Add(buttons,"PipelineAddStepButton",UiText.T("添加步骤"),AddStep);Add(buttons,"PipelineRemoveStepButton",UiText.T("删除所选"),RemoveStep);Add(buttons,"PipelineUpButton",UiText.T("上移"),()=>Move(-1));Add(buttons,"PipelineDownButton",UiText.T("下移"),()=>Move(1));
 _editing.Children.Add(new TextBlock{Text=UiText.T("所选步骤参数：页范围、旋转角度、水印")});_editing.Children.Add(_pageRange);_editing.Children.Add(_rotation);_editing.Children.Add(_watermark);_editing.Children.Add(ConditionalCheck);_editing.Children.Add(new TextBlock { Text=UiText.T("条件来源：0为原始输入，其他为前方步骤编号。扩展名用逗号分隔，如.pdf,.png；整组输入都须匹配。空条件为同来源最后的兜底，不支持脚本。"),TextWrapping=TextWrapping.Wrap });_editing.Children.Add(RouteSourceText);_editing.Children.Add(RouteExtensionsText);
 _editing.Children.Add(new TextBlock{Text=UiText.T("明确多输出来源（可空）：0表示原始输入，其他为步骤编号，逗号分隔。每个所选来源的所有匹配分支都会依次执行，未填写的来源仍只选首条。每个多输出来源至少配置两个后续分支。"),TextWrapping=TextWrapping.Wrap});_editing.Children.Add(ForkSourcesText);
 ConditionalCheck.Checked+=(_,_)=>RoutingModeChanged();ConditionalCheck.Unchecked+=(_,_)=>RoutingModeChanged();
 _editing.Children.Add(new TextBlock { Text=UiText.T("更多参数（留空或默认沿用程序默认值）"),Margin=new Thickness(0,8,0,4)});_editing.Children.Add(_parameters);
 _editing.Children.Add(new TextBlock{Text=UiText.T("所选步骤密码（仅内存保存，载入后重新输入）")});
 _editing.Children.Add(new TextBlock{Text=UiText.T("源文件密码")});_editing.Children.Add(_inputPassword);_editing.Children.Add(new TextBlock{Text=UiText.T("PDF权限密码")});_editing.Children.Add(_ownerPassword);_editing.Children.Add(new TextBlock{Text=UiText.T("PDF打开密码")});_editing.Children.Add(_userPassword);
 var file=new StackPanel{Orientation=Orientation.Horizontal};_editing.Children.Add(file);Add(file,"PipelineSaveButton",UiText.T("保存流程"),PickSave);Add(file,"PipelineLoadButton",UiText.T("载入流程"),PickLoad);Add(file,"PipelinePreviewButton",UiText.T("检查流程"),ShowPreview);Add(file,"PipelineRunButton",UiText.T("开始流程（收费）"),()=>RunAsync());Add(file,"PipelineResumeButton",UiText.T("检查并续跑（收费）"),()=>RunAsync(true));Add(file,"PipelineCheckpointLoadButton",UiText.T("载入检查点"),PickCheckpoint);
 // Shows the last run's report and passes the checkpoint next to it only if that file exists,
 // otherwise null.
 Add(file,"PipelineResultsButton",UiText.T("最近实测结果 / 来源"),() => { var result=LastResult ?? throw new InvalidOperationException(UiText.T("请先运行流程，或打开历史实测报告。")); string checkpoint=Path.Combine(Path.GetDirectoryName(result.ReportPath)!,"pipeline-checkpoint.json"); new PipelineResultsWindow(result.ReportPath,File.Exists(checkpoint)?checkpoint:null){Owner=this}.ShowDialog(); });
 Add(file,"PipelineHistoricalReportButton",UiText.T("打开历史实测报告…"),() => { var dialog=new OpenFileDialog { Filter=UiText.T("流程实测报告|pipeline-*.json") }; if(dialog.ShowDialog(this)==true) new PipelineResultsWindow(dialog.FileName,Path.Combine(Path.GetDirectoryName(dialog.FileName)!,"pipeline-checkpoint.json")){Owner=this}.ShowDialog(); });
 Add(file,"PipelineCleanupButton",UiText.T("中间文件保留 / 清理"),() => new PipelineCleanupWindow(Path.Combine(_output.Text.Trim(),"pipeline-checkpoint.json")){Owner=this}.ShowDialog());
 // While running, this button only cancels the active run; the window closes only when idle.
 var close=new Button{Content=UiText.T("取消运行 / 关闭"),Padding=new Thickness(12,6,12,6),Margin=new Thickness(5)};close.Click+=(_,_)=>{if(_running)_activeRunCancellation?.Cancel();else Close();};content.Children.Add(close);content.Children.Add(_status);
 // The first step reads the original inputs (source 0); later default routes use SourceStep equal
 // to their index, which chains each step to the one before it.
 _routes.Add(new PipelineRoute { SourceStep=0 });
 // The request's files and passwords are stripped by AsStep; its passwords are already held in
 // _stepSecrets[0].
 _steps.Add(AsStep(ConversionTaskSpec.FromRequest(request,useWorker,1,false,false,false,null,true,true,transientRetries)));_list.SelectedIndex=0;
 Closed+=(_,_)=>{ClearSecretBoxes();foreach(var s in _stepSecrets) s.Dispose();_stepSecrets.Clear();};
 // Closing during a run is deferred: the close is cancelled, remembered in _closeRequested, and
 // RunAsync's finally block calls Close once the run ends.
 Closing+=(_,e)=>{if(_running){e.Cancel=true;_closeRequested=true;_activeRunCancellation?.Cancel();}};
}
/// <summary>
/// Round-trips the spec through a JSON node and nulls six properties by their serialized names, so
/// saved and run steps take inputs and output from the pipeline level and passwords from the step
/// secrets.
/// </summary>
public static ConversionTaskSpec AsStep(ConversionTaskSpec spec){var node=JsonSerializer.SerializeToNode(spec,DesktopTaskImport.JsonOptions)!.AsObject();foreach(string name in new[]{"inputFiles","inputFolder","outputDirectory","inputPassword","ownerPassword","userPassword"})node[name]=null;return JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(),DesktopTaskImport.JsonOptions)!;}
/// <summary>
/// SaveSelected runs first so unsaved editor text is included; the schema is 1 without conditions,
/// 2 with routes, or 3 when fork sources are also set, e.g. checked with forks "0,2" gives version
/// 3.
/// </summary>
public ConversionPipelineSpec BuildSpec(){SaveSelected();var forks=ReadForks();return new(){SchemaVersion=ConditionalCheck.IsChecked==true?forks.Count>0?3:2:1,InputFiles=_inputs,OutputDirectory=_output.Text.Trim(),Steps=_steps.ToArray(),Routes=ConditionalCheck.IsChecked==true?_routes.ToArray():null,ForkSources=forks.Count>0?forks:null};}
/// <summary>
/// Splits on commas or semicolons and parses each number, throwing on non-numeric text; e.g. " 1;
/// 3" gives [1,3], and duplicates are kept.
/// </summary>
IReadOnlyList<int>ReadForks(){if(ConditionalCheck.IsChecked!=true)return Array.Empty<int>();return ForkSourcesText.Text.Split(new[]{',',';'},StringSplitOptions.RemoveEmptyEntries).Select(value=>int.Parse(value.Trim(),CultureInfo.InvariantCulture)).ToArray();}
public void SaveTo(string path)=>ConversionPipeline.Save(path,BuildSpec());public void LoadFrom(string path)=>LoadSpec(ConversionPipeline.Load(path));
/// <summary>
/// Saved files hold no passwords, so every loaded step gets empty secrets. Setting _selected to -1
/// stops SaveSelected from writing old editor text into the new steps, and setting the checkbox
/// under _loading keeps RoutingModeChanged from replacing the loaded routes. Without saved routes,
/// a chain is generated. Selecting index 0 after _loading is cleared fills the editors.
/// </summary>
void LoadSpec(ConversionPipelineSpec spec){if(_running)throw new InvalidOperationException(UiText.T("流程运行中不能载入。"));ClearSecretBoxes();foreach(var secret in _stepSecrets)secret.Dispose();_stepSecrets.Clear();_loading=true;try{_inputs=spec.InputFiles;_output.Text=spec.OutputDirectory;_selected=-1;_steps.Clear();_routes.Clear();_routes.AddRange(spec.Routes??spec.Steps.Select((_,index)=>new PipelineRoute { SourceStep=index }).ToArray());ConditionalCheck.IsChecked=spec.Routes is not null;ForkSourcesText.Text=string.Join(",",spec.ForkSources??Array.Empty<int>());foreach(var step in spec.Steps){_stepSecrets.Add(new(null,null,null));_steps.Add(step);}_list.SelectedIndex=-1;}finally{_loading=false;}_list.SelectedIndex=0;_status.Text=UiText.T("已载入，尚未执行。各步骤密码需重新输入。");}
/// <summary>
/// The secrets are copied before the run so that editing or disposing the window's entries cannot
/// affect it, and the copies are disposed afterwards. The callback serializes the secrets for a
/// step index. Each summary line shows sequence, operation and status, a reuse mark, and the
/// route's source and selected step when routing applies.
/// </summary>
public async Task RunAsync(bool resume=false) {if(_running)return;try{ConversionPipelineSpec spec=BuildSpec();ConversionPipeline.Validate(spec);_running=true;_editing.IsEnabled=false;LastResult=null;using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);_activeRunCancellation=cancellation;var secrets=_stepSecrets.Select(secret=>new PipelineStepSecrets(secret.InputPassword,secret.OwnerPassword,secret.UserPassword)).ToArray();try{LastResult=await ConversionPipeline.RunAsync(spec,new Progress<string>(m=>_status.Text=m),cancellation.Token,index=>secrets[index].Serialize(),null,null,resume);}finally{foreach(var secret in secrets)secret.Dispose();}_status.Text=UiText.F($"流程状态：{UiLabels.Status(LastResult.Status)}\n")+string.Join("\n",LastResult.Steps.Select(step=>{string value=$"{step.Sequence}. {step.Operation}: {RouteStatus(step.Status)}";string secondary=step.Reused?UiText.T("（已验证复用）"):""; var route=step.Route; return value+secondary+(route is null?"":UiText.F($"；来源{route.SourceStep}，选中步骤{(route.SelectedStep?.ToString() ?? UiText.T("无"))}"));}))+UiText.T("\n报告：")+LastResult.ReportPath;}
catch(Exception ex){_status.Text=UiText.T("流程失败：")+ex.Message;}finally{_activeRunCancellation=null;_running=false;_editing.IsEnabled=true;if(_closeRequested)Close();}}
/// <summary>
/// The new route's source equals the current step count, so with three steps the added fourth step
/// reads step 3; the tools folder is taken from the first step, or the default when there are none.
/// </summary>
void AddStep(){SaveSelected();var operation=((OperationOption)_operation.SelectedItem!).Operation;_routes.Add(new PipelineRoute{SourceStep=_steps.Count});_stepSecrets.Add(new(null,null,null));_steps.Add(AsStep(ConversionTaskSpec.FromRequest(new ConversionRequest{Operation=operation,InputFiles=Array.Empty<string>(),OutputDirectory=_output.Text,ToolsDirectory=_steps.FirstOrDefault()?.ToolsDirectory??LegacyProjectLocator.DefaultToolsDirectory},true,1,false,false,false,null,true,true)));_list.SelectedIndex=_steps.Count-1;}
/// <summary>
/// Reorders by index map: with three steps, moving index 2 up gives order [0,2,1], and a route that
/// read step 3 (old index 2) now reads map[2]+1 = 2, while source 0 is unchanged. In conditional
/// mode the current and the moved definitions are both validated, so an invalid move throws before
/// anything changes. Secrets move with their steps, and SelectStep is called directly because
/// _selected is -1 and the editors must reload.
/// </summary>
void Move(int delta){SaveSelected();int from=_list.SelectedIndex,to=from+delta;if(from<0||to<0||to>=_steps.Count)return;if(ConditionalCheck.IsChecked==true)ConversionPipeline.ValidateDefinition(BuildSpec());var forks=ReadForks();var order=Enumerable.Range(0,_steps.Count).ToList();order.RemoveAt(from);order.Insert(to,from);var map=order.Select((old,index)=>(old,index)).ToDictionary(pair=>pair.old,pair=>pair.index);var routes=ConditionalCheck.IsChecked==true?order.Select(old=>new PipelineRoute{SourceStep=_routes[old].SourceStep==0?0:map[_routes[old].SourceStep-1]+1,InputExtensions=_routes[old].InputExtensions}).ToArray():order.Select((_,index)=>new PipelineRoute{SourceStep=index}).ToArray();var movedForks=forks.Select(source=>source==0?0:map[source-1]+1).ToArray();if(ConditionalCheck.IsChecked==true)ConversionPipeline.ValidateDefinition(new(){SchemaVersion=movedForks.Length>0?3:2,InputFiles=_inputs,OutputDirectory=_output.Text,Steps=order.Select(old=>_steps[old]).ToArray(),Routes=routes,ForkSources=movedForks.Length>0?movedForks:null});_loading=true;try{var secret=_stepSecrets[from];_stepSecrets.RemoveAt(from);_stepSecrets.Insert(to,secret);_steps.Move(from,to);_routes.Clear();_routes.AddRange(routes);ForkSourcesText.Text=string.Join(",",movedForks);_selected=-1;}finally{_loading=false;}_list.SelectedIndex=to;SelectStep();}
/// <summary>
/// Saves the previous step before switching. An unset rotation is shown as 90, and because
/// SaveSelected always writes the rotation back, merely visiting a step stores that value.
/// </summary>
void SelectStep(){if(_loading)return;SaveSelected();_selected=_list.SelectedIndex;if(_selected<0){ClearSecretBoxes();return;}var step=_steps[_selected];_pageRange.Text=step.PageRange??"";_rotation.Text=(step.PdfRotationDegrees??90).ToString(CultureInfo.InvariantCulture);_watermark.Text=step.WatermarkText??"";var secrets=_stepSecrets[_selected];_inputPassword.Password=secrets.InputPassword??"";_ownerPassword.Password=secrets.OwnerPassword??"";_userPassword.Password=secrets.UserPassword??"";_parameters.Load(step);RouteSourceText.Text=_routes[_selected].SourceStep.ToString(CultureInfo.InvariantCulture);RouteExtensionsText.Text=string.Join(",",_routes[_selected].InputExtensions);RouteSourceText.IsEnabled=RouteExtensionsText.IsEnabled=ForkSourcesText.IsEnabled=ConditionalCheck.IsChecked==true;}
/// <summary>
/// Skips when loading or when there is no valid selection. Routes are rewritten only in conditional
/// mode, with trimmed extensions, where an empty list is the fallback branch. Step fields are
/// patched through a JSON node: a blank page range or watermark becomes null, and the rotation is
/// parsed and always written, throwing on blank text.
/// </summary>
void SaveSelected(){if(_loading||_selected<0||_selected>=_steps.Count)return;if(ConditionalCheck.IsChecked==true)_routes[_selected]=new PipelineRoute{SourceStep=int.Parse(RouteSourceText.Text,CultureInfo.InvariantCulture),InputExtensions=RouteExtensionsText.Text.Split(new[]{',',';'},StringSplitOptions.RemoveEmptyEntries).Select(value=>value.Trim()).ToArray()};var node=JsonSerializer.SerializeToNode(_steps[_selected],DesktopTaskImport.JsonOptions)!.AsObject();node["pageRange"]=string.IsNullOrWhiteSpace(_pageRange.Text)?null:_pageRange.Text.Trim();node["watermarkText"]=string.IsNullOrWhiteSpace(_watermark.Text)?null:_watermark.Text;node["pdfRotationDegrees"]=int.Parse(_rotation.Text,CultureInfo.InvariantCulture);
 // The old secret is disposed before it is replaced. Replacing an item in the observable
 // collection can change the list selection, so the index is restored under _loading.
 var spec=_parameters.Apply(JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(),DesktopTaskImport.JsonOptions)!);_stepSecrets[_selected].Dispose();_stepSecrets[_selected]=new(_inputPassword.Password,_ownerPassword.Password,_userPassword.Password);var selected=_list.SelectedIndex;_loading=true;try{_steps[_selected]=spec;_list.SelectedIndex=selected;}finally{_loading=false;}}
/// <summary>
/// Without routes, the preview shows the validation messages. With routes, each plan row (steps
/// counted from 1) shows its operation, status, source, whether it is a fan-out source, and the
/// selected step or none.
/// </summary>
void ShowPreview(){try{var plan=BuildSpec();_status.Text=plan.Routes is null?string.Join("\n",ConversionPipeline.Validate(plan)):string.Join("\n",PipelineRouting.Plan(plan).Select(row=>UiText.F($"{row.Step}. {UiLabels.Operation(plan.Steps[row.Step-1].ToRequest(Array.Empty<string>(),plan.OutputDirectory).Operation)}：{RouteStatus(row.Status)}；来源{row.SourceStep}，{(row.FanOut?UiText.T("多输出匹配步骤"):UiText.T("首个匹配步骤"))}{(row.SelectedStep?.ToString() ?? UiText.T("无"))}")));}catch(Exception ex){_status.Text=UiText.T("检查失败：")+ex.Message;}}
/// <summary>
/// Four routing statuses get their own labels; any other status falls through to the general status
/// label.
/// </summary>
static string RouteStatus(string status)=>status switch{"Selected"=>UiText.T("预览选中"),"SkippedBranch"=>UiText.T("未选分支，未执行"),"SkippedDependency"=>UiText.T("来源步骤未执行或未成功"),"SkippedCanceled"=>UiText.T("取消后未执行"),_=>UiLabels.Status(status)};
/// <summary>
/// Turning conditions on discards earlier conditions: forks are cleared and routes reset to a plain
/// chain. Turning them off only disables the boxes and leaves the routes, which BuildSpec then
/// omits.
/// </summary>
void RoutingModeChanged(){if(_loading)return;RouteSourceText.IsEnabled=RouteExtensionsText.IsEnabled=ForkSourcesText.IsEnabled=ConditionalCheck.IsChecked==true;if(ConditionalCheck.IsChecked==true){ForkSourcesText.Clear();_routes.Clear();_routes.AddRange(_steps.Select((_,index)=>new PipelineRoute{SourceStep=index}));if(_selected>=0){RouteSourceText.Text=_routes[_selected].SourceStep.ToString(CultureInfo.InvariantCulture);RouteExtensionsText.Clear();}}}
/// <summary>
/// Steps are counted from 1 in routes, so removing index 1 means source 2 is referenced. In
/// conditional mode, removal is refused while any route reads that step. Sources and forks above it
/// shift down by one (4 becomes 3), and the result is validated when steps remain. The selection
/// then moves to the same index or the new last one, or -1 when the list is empty.
/// </summary>
void RemoveStep(){int selected=_list.SelectedIndex;if(selected<0)return;SaveSelected();if(ConditionalCheck.IsChecked==true&&_routes.Any(route=>route.SourceStep==selected+1))throw new InvalidOperationException(UiText.T("有步骤引用所选来源，请先调整依赖再删除。"));int[] movedForks=ReadForks().Select(source=>source>selected+1?source-1:source).ToArray();var routes=_routes.Where((_,index)=>index!=selected).Select((route,index)=>ConditionalCheck.IsChecked==true?new PipelineRoute{SourceStep=route.SourceStep>selected+1?route.SourceStep-1:route.SourceStep,InputExtensions=route.InputExtensions}:new PipelineRoute{SourceStep=index}).ToArray();if(ConditionalCheck.IsChecked==true&&_steps.Count>1)ConversionPipeline.ValidateDefinition(new(){SchemaVersion=movedForks.Length>0?3:2,InputFiles=_inputs,OutputDirectory=_output.Text,Steps=_steps.Where((_,index)=>index!=selected).ToArray(),Routes=routes,ForkSources=movedForks.Length>0?movedForks:null});_loading=true;try{_selected=-1;_stepSecrets[selected].Dispose();_stepSecrets.RemoveAt(selected);_steps.RemoveAt(selected);_routes.Clear();_routes.AddRange(routes);ForkSourcesText.Text=string.Join(",",movedForks);_list.SelectedIndex=-1;ClearSecretBoxes();}finally{_loading=false;}_list.SelectedIndex=Math.Min(selected,_steps.Count-1);}
/// <summary>
/// Add wraps every button action so that exceptions show in the status box, and it registers each
/// button name in a name scope created on first use; a name registered twice throws. LoadCheckpoint
/// reuses LoadSpec with the spec stored in the checkpoint.
/// </summary>
void ClearSecretBoxes(){_inputPassword.Clear();_ownerPassword.Clear();_userPassword.Clear();}void PickSave(){var dlg=new SaveFileDialog{Filter=UiText.T("转换流程|*.json"),FileName="pipeline.json"};if(dlg.ShowDialog(this)==true)try{SaveTo(dlg.FileName);_status.Text=UiText.T("流程已保存，不含密码。");}catch(Exception ex){_status.Text=ex.Message;}}void PickLoad(){var dlg=new OpenFileDialog{Filter=UiText.T("转换流程|*.json")};if(dlg.ShowDialog(this)==true)try{LoadFrom(dlg.FileName);}catch(Exception ex){_status.Text=ex.Message;}}public void LoadCheckpoint(string path)=>LoadSpec(PipelineCheckpointStore.Load(path).Spec);void PickCheckpoint(){var dlg=new OpenFileDialog{Filter=UiText.T("流程检查点|pipeline-checkpoint.json"),FileName="pipeline-checkpoint.json"};if(dlg.ShowDialog(this)==true)try{LoadCheckpoint(dlg.FileName);_status.Text=UiText.T("已载入检查点参数，尚未执行；待运行步骤的密码需重新输入。");}catch(Exception ex){_status.Text=ex.Message;}}void Add(Panel panel,string name,string text,Action action){var button=new Button{Name=name,Content=text,Padding=new Thickness(10,6,10,6),Margin=new Thickness(3)};button.Click+=(_,_)=>{try{action();}catch(Exception ex){_status.Text=ex.Message;}};panel.Children.Add(button);if(NameScope.GetNameScope(this)==null)NameScope.SetNameScope(this,new NameScope());RegisterName(name,button);}}
