/*
 * Plans and then runs a batch conversion in which every input group gets its own output-conflict
 * action. Preview resolves the groups, checks any supplied decisions, and builds one request per
 * group forced to the Overwrite policy. It rejects outputs that overlap an input or another
 * group's output, and fingerprints every source and auxiliary file into the plan. RunAsync needs
 * confirmation, re-checks authorization and fingerprints, and holds read handles on the sources.
 * It converts each non-skipped row into a private candidate directory, checks the produced names
 * against the preview, and publishes them through an output transaction. OutputNameValidator
 * accepts only bare file or folder names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>逐项输出冲突的预览与确认后执行。</summary>
public static class OutputConflictReview
{
 /// <summary>
 /// The four decision strings, in order: skip, rename, overwrite, new. A decision must use exactly
 /// one of them.
 /// </summary>
 public static readonly string[] Actions=new[]{"跳过","改名","覆盖","新建"};
 /// <summary>
 /// Case-insensitive on every platform, so paths differing only in case count as the same file for
 /// de-duplication and overlap checks.
 /// </summary>
 static readonly StringComparer Paths=StringComparer.OrdinalIgnoreCase;
/// <summary>不创建任何输出目录；连同附属输入进行完整预检。</summary>
 public static OutputConflictPlan Preview(ConversionRequest request,IReadOnlyList<BatchConversionInput>? inputs=null,
IReadOnlyList<OutputConflictDecision>? decisions=null,CancellationToken token=default)
 {
  var groups=BatchConversionInputMapper.Resolve(request,inputs);
  if(groups.Count>1000)throw new InvalidDataException(UiText.T("逐项冲突复核最多1000项，请分批处理。"));
  if(request.Operation is ConversionOperation.WordToHtml or ConversionOperation.ExcelToHtml)
   throw new NotSupportedException(UiText.T("HTML附属文件的完整清单无法提前确定，请使用原批处理输出策略。"));
  // A supplied decision list must cover every group exactly once with sequences from 1 to the
  // group count; with 3 groups the sequences must be exactly 1, 2 and 3.
  if(decisions is not null&&(decisions.Count!=groups.Count||decisions.Select(d=>d.Sequence).Distinct().Count()!=groups.Count||
   decisions.Any(d=>d.Sequence<1||d.Sequence>groups.Count||!Actions.Contains(d.Action))))
   throw new InvalidDataException(UiText.T("每个输入组须有唯一且有效的处理选择。"));
  // Collects watermark, OCR, attachment and table-review inputs plus the main inputs as
  // de-duplicated full paths; these may never be written to and are fingerprinted for later
  // re-checking.
  var sources=PdfWatermarkPolicy.Inputs(request).Concat(ImageWatermark.Inputs(request)).Concat(PerPageOcrPolicy.AuxiliaryInputs(request.PerPageOcrOptions)).Concat(
   OcrUserWordsPolicy.Inputs(request)).Concat(PdfAttachmentImporter.Inputs(request)).Concat(ManualTableReviewStore.Inputs(request)).Concat(request.InputFiles).
   Select(Path.GetFullPath).Distinct(Paths).ToArray();
  var stamps=sources.ToDictionary(path=>path,path=>Stamp(path,token),Paths);
  var rows=new List<OutputConflictRow>();var occupied=new List<string>();
  for(var i=0;i<groups.Count;i++)
  {
   token.ThrowIfCancellationRequested();
   var input=groups[i];
   // The first copy has no rename template, so the default decision reflects the request's normal
   // output names.
   var copy=Copy(request,input.InputFiles,input.OutputDirectory,null);
   var plan=ConversionPlanBuilder.Build(copy).Items.Single();
   // Without explicit decisions, a group whose planned outputs already exist defaults to skip,
   // otherwise to new.
   var decision=decisions?.Single(d=>d.Sequence==i+1)??new OutputConflictDecision(i+1,plan.Outputs.Any(o=>o.Exists)?"跳过":"新建");
   if(decision.Action=="改名"&&string.IsNullOrWhiteSpace(decision.RenameTemplate))
    throw new InvalidDataException(UiText.T("改名需要明确命名模板，例如{name}_副本。"));
   if(decision.Action=="改名")copy=Copy(copy,input.InputFiles,input.OutputDirectory,decision.RenameTemplate);
   // A MergePdf request without a file name or template gets the file name from the first plan
   // written in, so the rebuilt request names its output explicitly.
   if(copy.Operation==ConversionOperation.MergePdf&&string.IsNullOrWhiteSpace(copy.OutputFileName)&&string.IsNullOrWhiteSpace(copy.OutputNamingTemplate))
   {
    var specNode=JsonSerializer.SerializeToNode(ConversionTaskSpec.FromRequest(copy),DesktopTaskImport.JsonOptions)!;
    specNode["outputFileName"]=Path.GetFileName(plan.Outputs.Single().Path);
    copy=System.Text.Json.JsonSerializer.Deserialize<ConversionTaskSpec>(specNode,DesktopTaskImport.JsonOptions)!.ToRequest();
   }
   var outputs=ConversionPlanBuilder.Build(copy).Items.Single().Outputs;
   if(outputs.Count==0||outputs.Any(o=>!o.IsCompatible))throw new NotSupportedException(UiText.T("当前输出无法完整预检，未开始转换。"));
   // Only in the default mode does overlap with an earlier group's outputs quietly turn the
   // decision into skip; with explicit decisions the loop below throws instead.
   if(decisions is null&&outputs.Any(output=>occupied.Any(path=>Within(path,output.Path)||Within(output.Path,path))))
    decision=new OutputConflictDecision(i+1,"跳过");
   foreach(var output in outputs)
   {
    // Checked before the skip test, so even a skipped group may not plan an output inside an
    // input.
    if(sources.Any(source=>Within(output.Path,source)))throw new IOException(UiText.T("输出不能覆盖任一输入或附属原件。"));
    if(decision.Action=="跳过")continue;
    if(decision.Action!="覆盖"&&output.Exists)throw new IOException(UiText.T("新建或改名目标已存在，请重新选择。"));
    // Containment in either direction conflicts, so a folder output and a file inside it clash.
    if(occupied.Any(path=>Within(path,output.Path)||Within(output.Path,path)))
     throw new IOException(UiText.T("多个项目的输出冲突，请改名或跳过。"));
    occupied.Add(output.Path);
   }
   rows.Add(new OutputConflictRow(i+1,copy,input,outputs,decision,token));
  }
  return new OutputConflictPlan(rows.AsReadOnly(),stamps);
 }
/// <summary>单次执行前确认；只有该plan创建的候选成功后发布所选作用域。</summary>
 public static async Task<IReadOnlyList<OutputConflictRowResult>> RunAsync(OutputConflictPlan plan,bool confirmed,
ConversionExecutor executor,bool useWorker=false,CancellationToken token=default,Action<ConversionRequest>? authorize=null,Action<OutputConflictRowResult>? completed=null)
 {
  if(!confirmed)throw new InvalidOperationException(UiText.T("请先预览并明确确认逐项处理选择。"));
  token.ThrowIfCancellationRequested();Validate(plan.Sources,token);
  // 授权须先于候选暂存与执行；传入的授权器替换默认检查，执行前仍再次验证快照。
  Action<ConversionRequest> demand=authorize??ProductPermissionService.DemandCurrent;
  // Every non-skipped row is authorized and re-validated before any file is opened, so a denial
  // stops the whole run before anything converts.
  foreach(var row in plan.Rows.Where(row=>row.Decision.Action!="跳过"))
  {
   demand(row.Request);Validate(row.Stamps,token);
  }
  var opened=new List<FileStream>();var results=new List<OutputConflictRowResult>();
  void Report(OutputConflictRowResult rowResult)
  {
   results.Add(rowResult);
   completed?.Invoke(rowResult);
  }
  try
  {
   // Read handles with FileShare.Read let others read but not write the sources during the run;
   // the following Validate catches changes made between the first check and locking.
   foreach(var source in plan.Sources.Keys)opened.Add(new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read));
   Validate(plan.Sources,token);
   foreach(var row in plan.Rows)
   {
    token.ThrowIfCancellationRequested();
    if(row.Decision.Action=="跳过")
    {
     Report(new OutputConflictRowResult(row.Sequence,"Skipped",Array.Empty<string>(),string.Empty));
     continue;
    }
    demand(row.Request);Validate(row.Stamps,token);
    // Each row runs as a fresh single-item batch with concurrency 1 and no retries.
    var checkpointOptions=BatchCheckpointRunOptions.CreateNew(row.Request,new[]{row.Input},null,
     useWorker,maxConcurrency:1,retryFailed:false,maxRetryAttempts:0);
    var result=await new BatchConversionRunner().RunAsync(row.Request,async(request,progress,cancellation)=>
    {
     demand(row.Request);Validate(plan.Sources,cancellation);Validate(row.Stamps,cancellation);
     using var transaction=new ConversionOutputTransaction(row.Request);
     using var temporary=SecureTemporaryDirectory.Create("output-conflict-candidate");
     var candidate=temporary.GetPath("c");
     // The executor writes only into the candidate directory, never straight into the real output
     // directory.
     var staged=Copy(row.Request,row.Input.InputFiles,candidate,null);
     var converted=await executor(staged,progress,cancellation).ConfigureAwait(false);
     cancellation.ThrowIfCancellationRequested();
     if(!converted.Succeeded||converted.OutputFiles.Count==0)
      throw new IOException(UiText.T("候选转换没有成功输出。"));
     // Maps each output to its top-level entry under the candidate, e.g. candidate/a/b.png becomes
     // candidate/a, and rejects any path that resolves outside the candidate.
     var produced=converted.OutputFiles.Select(path=>
     {
      if(!Within(candidate,Path.GetFullPath(path)))throw new IOException(UiText.T("候选输出离开暂存目录。"));
      var relative=PlatformCompatibility.GetRelativePath(candidate,path);
      return Path.Combine(candidate,relative.Split(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)[0]);
     }).Distinct(Paths).ToArray();
     // The sorted top-level names must equal the previewed output names, so an unexpected or
     // missing output aborts the row.
     if(!produced.Select(Path.GetFileName).OrderBy(name=>name,Paths).SequenceEqual(
      row.Outputs.Select(o=>Path.GetFileName(o.Path)).OrderBy(name=>name,Paths),Paths))
      throw new IOException(UiText.T("实际输出清单与已确认预览不一致，请重新预检。"));
     // Copies into the transaction's staging directory; CopyOutput refuses links and never
     // overwrites an existing file.
     foreach(var path in produced)CopyOutput(path,Path.Combine(transaction.StagingDirectory,Path.GetFileName(path)),cancellation);
     var stagedOutputs=converted.OutputFiles.Select(path=>Path.Combine(transaction.StagingDirectory,PlatformCompatibility.GetRelativePath(candidate,path))).ToArray();
     // The callback re-checks cancellation and fingerprints just before publishing.
     var committed=transaction.Commit(stagedOutputs,()=>
     {
      cancellation.ThrowIfCancellationRequested();Validate(plan.Sources,cancellation);Validate(row.Stamps,cancellation);
     });
     // Validation results are rewritten from candidate paths to the final output directory,
     // keeping their relative layout.
     var stagedResults=converted.OutputValidationResults
      .Select(v=>v with{Path=Path.Combine(row.Input.OutputDirectory,PlatformCompatibility.GetRelativePath(candidate,v.Path))}).ToArray();
     return new ConversionResult(true,committed,converted.LogLines,stagedResults,
      converted.OcrQualityMetrics,converted.GifAnimations);
    },null,null,true,useWorker,1,null,null,null,token,null,new[]{row.Input},null,checkpointOptions).ConfigureAwait(false);
    // Each converted row writes its own report and history entry; skipped rows get neither.
    var report=BatchReportWriter.Write(row.Input.OutputDirectory,result);
    ConversionHistoryStore.Append(result,report);
    var item=result.Items.Single();
    Report(new OutputConflictRowResult(row.Sequence,item.Status,item.OutputFiles,report.JsonLinesPath));
   }
   return results.AsReadOnly();
  }
  finally{foreach(var stream in opened)stream.Dispose();}
 }
 /// <summary>
 /// Round-trips the request through its JSON task spec to build a new request with the given
 /// inputs, directory and template; a null template keeps the request's own.
 /// </summary>
 static ConversionRequest Copy(ConversionRequest request,IReadOnlyList<string> inputs,string directory,string? template)
 {
  var node=JsonSerializer.SerializeToNode(ConversionTaskSpec.FromRequest(request),DesktopTaskImport.JsonOptions)!;
  // preview/commit均固定使用Overwrite策略；唯一性由预览时的冲突检查保证。
  node["outputNamingTemplate"]=template??request.OutputNamingTemplate;node["outputPolicy"]="Overwrite";
  var spec=System.Text.Json.JsonSerializer.Deserialize<ConversionTaskSpec>(node,DesktopTaskImport.JsonOptions)!;
  return spec.ToRequest(inputs.ToArray(),directory,OutputPathPolicy.Overwrite);
 }
 static void CopyOutput(string source,string destination,CancellationToken token)
 {
  // Recurses through directories; File.Copy with overwrite false throws if the destination exists.
  token.ThrowIfCancellationRequested();var attributes=File.GetAttributes(source);
  if((attributes&FileAttributes.ReparsePoint)!=0)throw new IOException(UiText.T("候选输出不能包含链接。"));
  if((attributes&FileAttributes.Directory)==0){File.Copy(source,destination,false);return;}
  Directory.CreateDirectory(destination);
  foreach(var child in Directory.EnumerateFileSystemEntries(source))CopyOutput(child,Path.Combine(destination,Path.GetFileName(child)),token);
 }
 /// <summary>
 /// Builds one fingerprint for a file or directory tree: each entry adds its relative path, then
 /// either a directory marker or length, last-write ticks and SHA-256, separated by NUL, with
 /// children in sorted order, and the whole text is hashed again.
 /// </summary>
 internal static string Stamp(string path,CancellationToken token)
 {
  path=Path.GetFullPath(path);var entries=new System.Text.StringBuilder();int count=0;long bytes=0;
  void Visit(string entry)
  {
   // The budget counts every entry, files and directories alike, across the whole tree.
   token.ThrowIfCancellationRequested();if(++count>10000)throw new IOException(UiText.T("复核目录超过10000项预算。"));
   var attributes=File.GetAttributes(entry);
   if((attributes&FileAttributes.ReparsePoint)!=0)throw new IOException(UiText.T("复核不跟随链接或重解析点。"));
   entries.Append(PlatformCompatibility.GetRelativePath(path,entry)).Append('\0');
   if((attributes&FileAttributes.Directory)!=0)
   {
    entries.Append("D\0");foreach(var child in Directory.EnumerateFileSystemEntries(entry).OrderBy(p=>p,Paths))Visit(child);
    return;
   }
   var info=new FileInfo(entry);bytes+=info.Length;
   // The byte budget is the running total for the tree, not per file.
   if(bytes>256L*1024*1024)throw new IOException(UiText.T("单个复核来源或输出超过256MiB预算。"));
   using var stream=new FileStream(entry,FileMode.Open,FileAccess.Read,FileShare.Read);
   using var sha=SHA256.Create();
   entries.Append(info.Length).Append(':').Append(info.LastWriteTimeUtc.Ticks).Append(':').Append(PlatformCompatibility.ToHexString(sha.ComputeHash(stream))).Append('\0');
  }
  // A missing path gets a fixed stamp, so a later appearance of that path also fails validation.
  if(!File.Exists(path)&&!Directory.Exists(path))return "Missing";
  Visit(path);using var all=SHA256.Create();return PlatformCompatibility.ToHexString(
   all.ComputeHash(System.Text.Encoding.UTF8.GetBytes(entries.ToString())));
 }
 static void Validate(IReadOnlyDictionary<string,string> stamps,CancellationToken token)
 {
  // Any difference, including a file appearing or vanishing, aborts with a request to preview
  // again.
  foreach(var item in stamps)if(item.Value!=Stamp(item.Key,token))throw new IOException(UiText.T("确认后来源或目标已变化，请重新预览。"));
 }
 static bool Within(string root,string path)
 {
  root=Path.GetFullPath(root);path=Path.GetFullPath(path);
  // Appending the separator means root C:\out does not contain C:\out2\x; equal paths count as
  // contained.
  return Paths.Equals(root,path)||path.StartsWith(PlatformCompatibility.TrimEndingDirectorySeparator(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
 }
}
static class OutputNameValidator
{
 public static void ValidateOptionalLeaf(string? name,string parameterName="output file name")
 {
  // An empty or blank name means none was given and is accepted.
  if(string.IsNullOrWhiteSpace(name))return;ValidateLeaf(name??string.Empty,parameterName);
 }
 public static void ValidateLeaf(string name,string parameterName)
 {
  // Rejects rooted names, "." and "..", either separator, and any name Path.GetFileName would
  // change, so "a/b" and "C:\x" both fail.
  if(string.IsNullOrWhiteSpace(name)||Path.IsPathRooted(name)||name is "."or".."||
   name.IndexOf(Path.DirectorySeparatorChar)>=0||name.IndexOf(Path.AltDirectorySeparatorChar)>=0||
   !string.Equals(Path.GetFileName(name),name,StringComparison.Ordinal))
   throw new ArgumentException($"{parameterName} must be a file or folder name, not a path.",parameterName);
 }
}
