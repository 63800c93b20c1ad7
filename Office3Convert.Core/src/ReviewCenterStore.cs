/*
 * Builds a review list of batch conversion items that did not succeed or had low-confidence OCR
 * pages, keeps a disposition per item in a JSON file, and reruns a chosen item from its saved
 * checkpoint. Query reads recent history and each batch's JSON-lines report, checks current source
 * files against the recorded fingerprints, and keys each item by a SHA-256 of report path, batch
 * id and sequence. SetDisposition and RetryAsync both start with Guard, which holds read-shared
 * handles on the report and inputs and rechecks their fingerprints, so other writers are refused
 * while the work runs. Disposition writes from different processes are serialized by a named mutex
 * derived from the file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Office3Convert.Contracts;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace Office3Convert.Core;

public static class ReviewCenterStore
{
    /// <summary>
    /// Cap on the total bytes of source files opened while verifying one item; SourceIssue stops as
    /// soon as the running sum would pass it.
    /// </summary>
    private const long SourceBudget = 256L*1024*1024;
    /// <summary>
    /// Case-insensitive camelCase with enums as strings, used both for report lines and for reading
    /// and writing the disposition file.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new JsonSerializerOptions{PropertyNameCaseInsensitive=true,PropertyNamingPolicy=JsonNamingPolicy.CamelCase,Converters={new System.Text.Json.Serialization.JsonStringEnumConverter()}};
    public static string DefaultPath => System.IO.Path.Combine(Office3ConvertPaths.AppDataDirectory,"review-dispositions.json");
    /// <summary>
    /// Validates the state, holds Guard handles, then under the per-path mutex loads all entries,
    /// replaces the one for this item's key and rewrites the whole file atomically.
    /// </summary>
    public static void SetDisposition(ReviewCenterItem item,ReviewDisposition state,string? path=null,System.Threading.CancellationToken token=default)
    {
        if(!Enum.IsDefined(typeof(ReviewDisposition),state))throw new ArgumentOutOfRangeException(nameof(state));
        using var reviewGuard=Guard(item,token);
        var specified=path??DefaultPath;var full=System.IO.Path.GetFullPath(specified);
        // The mutex name hashes the upper-cased full path, so differently cased spellings of one
        // path share a lock. An abandoned mutex still counts as acquired; after 5 seconds without
        // it the call fails with IOException.
        using var mutex=new Mutex(false,"Local\\Office3.Review."+Hash(full.ToUpperInvariant()));bool entered=false;try{entered=mutex.WaitOne(TimeSpan.FromSeconds(5));}catch(AbandonedMutexException){entered=true;}
        if(!entered)throw new IOException(UiText.T("复核状态正由另一窗口更新，请稍后重试。"));
        try{token.ThrowIfCancellationRequested();
        // The entry is added before the count check, so adding a 10001st key throws and the file
        // stays as it was; replacing an existing key never grows the count.
        var rows=Load(full);rows[item.Key]=new ReviewDispositionEntry(item.Key,state,DateTimeOffset.UtcNow);if(rows.Count>10000)throw new InvalidDataException(UiText.T("复核状态超过10000项，原状态保留。"));
        // Sorting by key keeps the file contents independent of dictionary order.
        AtomicFile.WriteAllText(full,JsonSerializer.Serialize(rows.Values.OrderBy(entry=>entry.Key),Json));
        }finally{if(entered)mutex.ReleaseMutex();}
    }
    /// <summary>
    /// Reruns one review item from its checkpoint's saved task spec with freshly supplied
    /// passwords, then writes a report and a history entry for the new run.
    /// </summary>
    public static async Task<DesktopMixedTaskResult> RetryAsync(ReviewCenterItem item,string? inputPassword=null,string? ownerPassword=null,string? userPassword=null,System.Threading.CancellationToken token=default,ConversionExecutor? executor=null,Action<ConversionRequest>? authorize=null,string? historyPath=null)
    {
        token.ThrowIfCancellationRequested();using var guard=Guard(item,token);
        if(item.CheckpointPath==null)throw new InvalidOperationException(UiText.T("此报告没有可核对的完整参数，请通过普通队列明确重建任务。"));
        using var checkpointLease=BatchCheckpointStore.AcquireLease(item.CheckpointPath);
        var checkpoint=BatchCheckpointStore.Load(item.CheckpointPath);
        // The checkpoint must still name this batch, either among its batch ids or as its last
        // batch id.
        if(!checkpoint.BatchIds.Contains(item.BatchId)&&checkpoint.LastBatchId!=item.BatchId)throw new InvalidDataException(UiText.T("保存参数不再属于此批次。"));
        // A transaction still in progress on any output directory in the checkpoint blocks the
        // retry.
        var checkpointBusyReason=BatchRecoverySource.GetTransactionBusyReason(checkpoint.Items.Select(entry=>entry.Input.OutputDirectory));if(checkpointBusyReason!=null)throw new IOException(checkpointBusyReason);
        // Exactly one checkpoint entry must match on inputs (in order, case-insensitive), input
        // fingerprints, output directory, operation and request fingerprint; zero or several
        // matches throw at the next step.
        var matches=checkpoint.Items.Where(entry=>entry.Input.InputFiles.SequenceEqual(item.InputFiles,StringComparer.OrdinalIgnoreCase)
            &&entry.InputFingerprints.SequenceEqual(item.InputFingerprints)
            &&BatchCheckpointStore.PathsEqual(entry.Input.OutputDirectory,item.OutputDirectory)
            &&entry.TaskSpec.ToRequest(resolvedInputs:null,outputDirectory:null,outputPolicy:null).Operation==item.Operation
            &&ConversionRequestFingerprint.Compute(entry.TaskSpec.ToRequest(resolvedInputs:null,outputDirectory:null,outputPolicy:null),entry.Presence)==item.RequestFingerprint).ToArray();
        if(matches.Length!=1)throw new InvalidDataException(UiText.T("原项目参数或指纹不唯一或已变化，请通过普通队列重建。"));
        var original=matches[0];
        // The checkpoint records only whether each password was present, so every password the
        // original run had must be passed in again.
        if((original.Presence.HasInputPassword&&string.IsNullOrEmpty(inputPassword))||
           (original.Presence.HasOwnerPassword&&string.IsNullOrEmpty(ownerPassword))||
           (original.Presence.HasUserPassword&&string.IsNullOrEmpty(userPassword)))
            throw new InvalidOperationException(UiText.T("原任务需要密码，请重新输入；密码仅保存在本窗口内存中。"));
        // Each retry writes into a fresh uniquely named subfolder under Reject, so earlier
        // outputs are never overwritten.
        var output=System.IO.Path.Combine(item.OutputDirectory,"review-retry-"+Guid.NewGuid().ToString("N"));
        // Passwords reach ApplySecrets as a JSON object with the properties inputPassword,
        // ownerPassword and userPassword; unset ones serialize as null.
        var request=BridgeJson.ApplySecrets(original.TaskSpec.ToRequest(item.InputFiles.ToArray(),output,OutputPathPolicy.Reject),JsonSerializer.Serialize(new{inputPassword,ownerPassword,userPassword}));
        ConversionRequestBoundaryValidator.Validate(request);
        (authorize??ProductPermissionService.DemandCurrent)(request);
        var reason=new CapabilityDetector().Detect(AppContext.BaseDirectory,request.ToolsDirectory).GetUnavailableReason(request.Operation);
        if(reason!=null)throw new NotSupportedException(reason);
        // A worker is used when the checkpoint ran with one or the operation requires Office.
        var useWorker=checkpoint.UseWorker||request.Operation.RequiresOffice();
        // A supplied executor replaces both choices. The worker lookup runs only when the executor
        // is invoked, so a missing worker fails during the run, not here.
        var actual=executor??(useWorker
            ?new ConversionExecutor((r,p,t)=>new LegacyBridgeClient().ConvertAsync(r,LegacyBridgeLocator.FindDefault()??throw new FileNotFoundException(UiText.T("Worker不可用。")),p,t))
            :new ConversionExecutor((r,p,t)=>new ConversionEngine().ConvertAsync(r,p,t)));
        var result=await new BatchConversionRunner().RunAsync(request,new ConversionExecutor((r,p,t)=>
        {
            (authorize??ProductPermissionService.DemandCurrent)(r);
            return actual(r,p,t);
        }),usedWorkerProcess:useWorker,cancellationToken:token).ConfigureAwait(false);
        // The report goes into the new retry folder before the history entry is appended with its
        // paths.
        var paths=BatchReportWriter.Write(output,result);ConversionHistoryStore.Append(result,paths,historyPath);
        return new DesktopMixedTaskResult(item.Sequence,result,paths);
    }
    /// <summary>
    /// Opens the report and each distinct input (case-insensitive) with read sharing, then checks
    /// the report and input fingerprints. On any failure every stream opened so far is closed and
    /// the exception rethrown; on success the returned object closes them on Dispose.
    /// </summary>
    public static IDisposable Guard(ReviewCenterItem item,System.Threading.CancellationToken token=default)
    {
        var streams=new List<FileStream>();
        try{streams.Add(OpenRead(item.ReportPath));
            // The fingerprint is compared after the stream is open, so the content checked is the
            // content held against writers.
            if(!item.ReportFingerprint.MatchesCurrent())throw new IOException(UiText.T("原报告变化，请重新刷新复核列表。"));
            foreach(var path in item.InputFiles.Distinct(StringComparer.OrdinalIgnoreCase)){token.ThrowIfCancellationRequested();streams.Add(OpenRead(path));}
            // measured starts at zero here, so the 256 MiB budget applies per item.
            long measured=0;var issue=SourceIssue(item.InputFiles,item.InputFingerprints,ref measured,token);
            if(issue!=null)throw new IOException(issue);
            return new ReadGuards(streams);}
        catch{foreach(var s in streams)s.Dispose();throw;}
    }
    /// <summary>
    /// Lists the items of recent batches that need a look: failed, canceled or skipped items and
    /// items with low-confidence OCR pages, read from each batch's JSON-lines report. A report that
    /// is missing or unreadable becomes an issue and the page is marked partial.
    /// </summary>
    public static ReviewCenterPage Query(string? historyPath=null,string? dispositionPath=null,string? checkpointDirectory=null,int maxBatches=200,System.Threading.CancellationToken token=default)
    {
        // An oversized or invalid disposition file makes Query throw instead of returning a
        // partial page.
        var dispositions=Load(dispositionPath);var issues=new List<string>();var items=new List<ReviewCenterItem>();
        var batches=ConversionHistoryStore.LoadRecent(maxBatches,historyPath);
        // Checkpoints are matched to batches by id, so a retry can find the saved parameters.
        var checkpoints=new List<(string Path,BatchCheckpoint Checkpoint)>();
        // Unreadable or malformed checkpoints are skipped without an issue; only a failure to list
        // the directory is reported.
        try{foreach(var path in BatchCheckpointStore.List(checkpointDirectory??BatchCheckpointStore.DefaultDirectory)){try{checkpoints.Add((path,BatchCheckpointStore.Load(path)));}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException||ex is JsonException||ex is InvalidDataException){}}}
        catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){issues.Add(ex.Message);}
        foreach(var batch in batches)
        {
            token.ThrowIfCancellationRequested();
            if(batch.JsonLinesReport is not {} report||!System.IO.File.Exists(report)){issues.Add(UiText.F($"批次{batch.BatchId:N}的报告缺失。"));continue;}
            try
            {
                var fingerprint=ConversionInputFingerprint.Capture(report);
                // Reports over 16 MiB are rejected before any line is read.
                if(fingerprint.Length>16*1024*1024)throw new InvalidDataException(UiText.T("批次报告超过16MiB。"));
                // The first checkpoint naming the batch wins; with none, Path is null and
                // RetryAsync later refuses the item.
                var checkpoint=checkpoints.FirstOrDefault(c=>c.Checkpoint.BatchIds.Contains(batch.BatchId)||c.Checkpoint.LastBatchId==batch.BatchId).Path;
                foreach(var line in System.IO.File.ReadLines(report).Where(line=>!string.IsNullOrWhiteSpace(line)))
                {
                    var row=JsonSerializer.Deserialize<ReportRow>(line,Json)??throw new InvalidDataException(UiText.T("批次报告行为空。"));
                    var lowPages=(row.OcrQualityMetrics??[]).Sum(metric=>metric.LowConfidencePageCount);
                    // Any status other than "Succeeded" (any case) counts as failed; a succeeded
                    // row is listed only when it has at least one low-confidence page, under the
                    // status "LowOcrConfidence".
                    var failed=!string.Equals(row.Status,"Succeeded",StringComparison.OrdinalIgnoreCase);
                    if(!failed&&lowPages==0)continue;
                    var inputs=row.InputFiles??[];var inputFingerprints=row.InputFingerprints??[];long measured=0;
                    // A source problem does not drop the item; it is still listed, carrying the
                    // issue text and a false flag.
                    var issue=SourceIssue(inputs,inputFingerprints,ref measured,token);
                    // Report path (upper-cased), batch id in "N" format and invariant sequence are
                    // joined with '|' and hashed to 64 lowercase hex characters, the form Load
                    // accepts.
                    var key=Hash(System.IO.Path.GetFullPath(report).ToUpperInvariant()+"|"+row.BatchId.ToString("N")+"|"+row.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    items.Add(new ReviewCenterItem(key,row.BatchId,row.Sequence,batch.Timestamp,row.Operation,failed?row.Status:"LowOcrConfidence",report,fingerprint,inputs,inputFingerprints,
                        row.OutputFiles??[],row.OutputDirectory??batch.OutputDirectory,row.RequestFingerprint,checkpoint,row.ErrorMessage,lowPages,issue==null,issue,
                        dispositions.TryGetValue(key,out var entry)?entry.State:ReviewDisposition.Open));
                }
            }
            catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException||ex is JsonException||ex is InvalidDataException){issues.Add(UiText.F($"批次{batch.BatchId:N}的报告不可读取：")+ex.Message);}
        }
        // The page is partial when any issue was recorded or the history limit was reached, since
        // older batches may have been cut off.
        return new ReviewCenterPage(items,issues,batches.Count,issues.Count>0||batches.Count>=maxBatches);
    }
    /// <summary>
    /// Returns null only when every input has a fingerprint for the same full path at the same
    /// position, every file opens, the running total stays within SourceBudget and every
    /// fingerprint still matches; otherwise returns the text of the first problem found.
    /// </summary>
    private static string? SourceIssue(IReadOnlyList<string> inputs,IReadOnlyList<ConversionInputFingerprint> fingerprints,ref long bytes,System.Threading.CancellationToken token)
    {
        if(fingerprints.Count!=inputs.Count||fingerprints.Where((fp,index)=>fp==null||!string.Equals(System.IO.Path.GetFullPath(fp.Path),System.IO.Path.GetFullPath(inputs[index]),StringComparison.OrdinalIgnoreCase)).Any())
            return UiText.T("原报告缺少完整源指纹，复核状态不复用。");
        // Example: with 200 MiB already counted, a 100 MiB file would make 300 MiB, over 256 MiB,
        // so checking stops before that file's fingerprint is compared.
        foreach(var fp in fingerprints){token.ThrowIfCancellationRequested();try{using var s=OpenRead(fp.Path);var n=s.Length;if(n<0||bytes+n>SourceBudget)return UiText.T("源核验超过256MiB预算，请缩小复核范围。");bytes+=n;if(!fp.MatchesCurrent())return UiText.T("来源已变化或不可读取，原复核状态不复用。");}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){return UiText.T("来源缺失或不可读取，原复核状态不复用。");}}
        return null;
    }
    private static FileStream OpenRead(string path)
    {
        // Walks from the full path up to the root and refuses if any existing component is a
        // reparse point; components that do not exist are passed over.
        var cur=System.IO.Path.GetFullPath(path);while(cur!=null){if((System.IO.File.Exists(cur)||System.IO.Directory.Exists(cur))&&(System.IO.File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new IOException(UiText.T("复核不跟随重解析路径。"));cur=System.IO.Path.GetDirectoryName(cur);}
        return new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
    }
    private static Dictionary<string,ReviewDispositionEntry> Load(string? path)
    {
        // A missing file means no dispositions yet.
        path??=DefaultPath;if(!System.IO.File.Exists(path))return new Dictionary<string,ReviewDispositionEntry>();
        if(new System.IO.FileInfo(path).Length>4*1024*1024)throw new InvalidDataException(UiText.T("复核状态超过4MiB。"));
        // The whole file is rejected for more than 10000 rows, a null row, a key that is not 64
        // lowercase hex characters, an undefined state or a duplicate key; no partial result is
        // returned.
        var rows=JsonSerializer.Deserialize<List<ReviewDispositionEntry>>(System.IO.File.ReadAllText(path),Json)??throw new InvalidDataException(UiText.T("复核状态为空。"));if(rows.Count>10000||rows.Any(row=>row==null||row.Key==null||row.Key.Length!=64||row.Key.Any(c=>!"0123456789abcdef".Contains(c))||!Enum.IsDefined(typeof(ReviewDisposition),row.State))||rows.Select(row=>row.Key).Distinct().Count()!=rows.Count)throw new InvalidDataException(UiText.T("复核状态无效，原文件保留。"));return rows.ToDictionary(row=>row.Key);
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters.
    /// </summary>
    private static string Hash(string text){using var sha=SHA256.Create();return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b=>b.ToString("x2")));}
    private sealed class ReadGuards:IDisposable{private List<FileStream> s;public ReadGuards(List<FileStream> streams){s=streams;}public void Dispose(){foreach(var item in s)item.Dispose();}}
    /// <summary>
    /// Shape of one line in a batch's JSON-lines report; list properties may deserialize as null,
    /// and Query substitutes empty lists.
    /// </summary>
    private sealed class ReportRow
    {
        public Guid BatchId{get;set;}
        public int Sequence{get;set;}
        public ConversionOperation Operation{get;set;}
        public string Status{get;set;}
        public List<string> InputFiles{get;set;}
        public List<ConversionInputFingerprint> InputFingerprints{get;set;}
        public List<string> OutputFiles{get;set;}
        public string? OutputDirectory{get;set;}
        public string RequestFingerprint{get;set;}
        public string? ErrorMessage{get;set;}
        public List<OcrQualityMetrics> OcrQualityMetrics{get;set;}
    }
}
