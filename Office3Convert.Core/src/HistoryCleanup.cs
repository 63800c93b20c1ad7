/*
 * Removes old batch records from the history.jsonl file in a data directory, together with the
 * report files those batches wrote, and can put them back from a backup. Preview reads the
 * history, checkpoints and reports under the history gate and gives each batch and report a
 * status. Only "Eligible" rows can be removed. Apply rereads everything twice, with checkpoint
 * leases taken in between, and refuses if anything differs from the preview. It then writes a
 * backup folder and manifest before deleting reports or rewriting the history, and rolls back on
 * failure. PreviewRestore and Restore load that manifest, verify the backed-up copies, and add
 * back only what is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using Office3Convert.Contracts;
using Office3Convert.Core;
namespace Office3Convert.Core;
/// <summary>
/// Stateless: every entry point reads the disk again. The only shared state is the serializer
/// options and the encoding.
/// </summary>
public static class HistoryCleanup
{
    /// <summary>
    /// Options for writing and reading the cleanup manifest: a copy of the import options, with
    /// indented output.
    /// </summary>
    static readonly JsonSerializerOptions Json=new(DesktopTaskImport.JsonOptions){WriteIndented=true};
    /// <summary>
    /// Options for history lines and JSONL report rows: property names match in any case, and enums
    /// may be given as strings.
    /// </summary>
    static readonly JsonSerializerOptions ReadJson=new(){PropertyNameCaseInsensitive=true,Converters={new JsonStringEnumConverter()}};
    /// <summary>
    /// UTF-8 that emits no BOM and throws on invalid bytes instead of replacing them, so a corrupt
    /// history fails the read rather than being rewritten lossily.
    /// </summary>
    static readonly UTF8Encoding Utf8=new(false,true);
    /// <summary>
    /// The result of one Read: the plan, plus the raw text, the split lines, the parsed records and
    /// the protected file identities that Apply needs to rebuild the history and remove reports.
    /// </summary>
    sealed record Context(HistoryCleanupPlan Plan,string Text,string[] Lines,IReadOnlyList<Line> Records,HashSet<string> ProtectedIdentities);
    /// <summary>
    /// Index is the position in the '\n'-split array, counting blank and invalid lines, so Apply
    /// can drop exactly that element.
    /// </summary>
    sealed record Line(int Index,ConversionHistoryRecord Record);
    /// <summary>
    /// The only fields read from each row of a JSONL report; they are used to check its batch and
    /// to protect the files it names.
    /// </summary>
    sealed class ReportSources { public Guid BatchId { get; set; } public List<string> InputFiles { get; set; } = new(); public List<string> OutputFiles { get; set; } = new(); }
    /// <summary>
    /// Builds a cleanup plan for records older than `before`, holding the history gate only while
    /// reading. Nothing is changed on disk.
    /// </summary>
    public static HistoryCleanupPlan Preview(DateTimeOffset before,string? dataDirectory=null,string? checkpointDirectory=null,CancellationToken token=default)
    {
        var root=Root(dataDirectory??Office3ConvertPaths.AppDataDirectory);
        using var gate=HistoryStoreGate.Enter(Path.Combine(root,"history.jsonl"));
        return Read(root,checkpointDirectory??BatchCheckpointStore.DefaultDirectory,before,Array.Empty<string>(),token).Plan;
    }
    /// <summary>
    /// Parses the history, gathers every path that must be protected from checkpoints and reports,
    /// and gives each batch a status. `held` lists checkpoint paths whose lease the caller already
    /// owns, so they are not counted as busy.
    /// </summary>
    static Context Read(string root,string checkpointDirectory,DateTimeOffset before,IReadOnlyCollection<string> held,CancellationToken token)
    {
        // `before` must be set and not in the future; otherwise an ArgumentException is thrown
        // before any file is touched.
        token.ThrowIfCancellationRequested(); if(before==default||before>DateTimeOffset.Now) throw new ArgumentException(UiText.T("请选择当前时间之前的明确清理日期。")); checkpointDirectory=Root(checkpointDirectory);
        // A missing history gives an empty plan with a note and no fingerprint, which ApplyCore
        // then rejects.
        var history=Path.Combine(root,"history.jsonl");OwnedIntermediateFile.RejectReparse(history);if(!File.Exists(history))return new Context(new HistoryCleanupPlan(1,root,checkpointDirectory,before,null,Array.Empty<HistoryCleanupBatch>(),new[]{UiText.T("当前数据目录没有历史文件。")},false),"",Array.Empty<string>(),Array.Empty<Line>(),new());
        // The whole file is read into memory below, so it is capped at 32 MiB.
        if(new FileInfo(history).Length>32L*1024*1024)throw new InvalidDataException(UiText.T("历史超过32MiB预览预算，未执行清理。"));
        // The open stream denies other writers while the file is read, and the snapshot is
        // compared again at the end. A trailing newline yields an extra empty element, so 100000
        // lines split into 100001 parts and still pass.
        using var file=new FileStream(history,FileMode.Open,FileAccess.Read,FileShare.Read);var snapshot=ConversionInputFingerprint.Capture(history);var text=Utf8.GetString(File.ReadAllBytes(history));var raw=text.Split('\n');if(raw.Length>100001)throw new InvalidDataException(UiText.T("历史超过100000行预览预算。"));var records=new List<Line>();var unrecognized=new List<string>();
        for(var i=0;i<raw.Length;i++){token.ThrowIfCancellationRequested();var line=raw[i].TrimStart('\uFEFF');if(string.IsNullOrWhiteSpace(line))continue;
            // A line that fails to parse, or has a schema other than 1, an empty batch id or no
            // timestamp, is skipped and therefore kept in the file. At most 50 such notes are
            // recorded, each with a 1-based line number.
            try{var r=JsonSerializer.Deserialize<ConversionHistoryRecord>(line,ReadJson);if(r is null||r.SchemaVersion!=1||r.BatchId==Guid.Empty||r.Timestamp==default)throw new InvalidDataException();records.Add(new(i,r));}catch(Exception ex) when(ex is JsonException or InvalidDataException){if(unrecognized.Count<50)unrecognized.Add(UiText.T("无效历史行保留：")+(i+1));}}
        // unresolved, once set, protects every batch. active holds batch ids whose checkpoint is
        // leased or running.
        var protectedPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var protectedRoots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var protectedIds=new HashSet<string>(StringComparer.Ordinal);var checkpoints=new Dictionary<Guid,List<string>>();var active=new HashSet<Guid>();var unresolved=false;
        // Records a source or output path as protected. An output that no longer exists, or any
        // existing directory, is protected as a root, so everything beneath it is protected too. A
        // relative path throws, which the callers turn into an unresolved scope or a protected
        // report.
        void Add(string path,bool output=false){if(!Path.IsPathRooted(path))throw new InvalidDataException(UiText.T("来源/产物元数据路径不是绝对路径。"));var full=Path.GetFullPath(path);protectedPaths.Add(full);if(output&&!File.Exists(full))protectedRoots.Add(full);if(Directory.Exists(full))protectedRoots.Add(full);if(protectedPaths.Count>100000)throw new InvalidDataException(UiText.T("保护路径超过100000项预算。"));if(File.Exists(full)||Directory.Exists(full)){OwnedIntermediateFile.RejectReparse(full);protectedIds.Add(OwnedIntermediateFile.Identity(full));}}
        // Links a batch id to each checkpoint that mentions it, without duplicates by
        // case-insensitive path, and marks the batch active when that checkpoint is busy.
        void UseCheckpoint(Guid id,string path,bool busy){if(id==Guid.Empty)return;if(!checkpoints.TryGetValue(id,out var value))checkpoints[id]=value=new();if(!value.Contains(path,StringComparer.OrdinalIgnoreCase))value.Add(path);if(busy)active.Add(id);}
        // Checkpoints come from the store plus any pipeline-checkpoint.json in a record's output
        // directory or its parent. Records bound to another data directory are skipped. Take(1001)
        // is enough to detect more than 1000 checkpoints, and in that case nothing is removable.
        var paths=BatchCheckpointStore.List(checkpointDirectory).Take(1001).ToHashSet(StringComparer.OrdinalIgnoreCase);foreach(var r in records){var d=r.Record.HistoryDataDirectory;if(d!=null&&!SameRoot(d,root))continue;if(!string.IsNullOrWhiteSpace(r.Record.OutputDirectory))foreach(var p in new[]{r.Record.OutputDirectory,Path.GetDirectoryName(Path.GetFullPath(r.Record.OutputDirectory))}){if(p==null)continue;var cp=Path.Combine(p,"pipeline-checkpoint.json");if(File.Exists(cp))paths.Add(cp);}}if(paths.Count>1000){unresolved=true;unrecognized.Add(UiText.T("检查点超过1000项，保留所有历史记录。"));}
        // A lease only counts as busy when it is not one of the caller's own held paths. Pipeline
        // checkpoints add their inputs and step outputs and link the batch ids produced by their
        // steps.
        foreach(var path in paths.Take(1000)){token.ThrowIfCancellationRequested();try{OwnedIntermediateFile.RejectReparse(path);var busy=!held.Contains(path,StringComparer.OrdinalIgnoreCase)&&BatchCheckpointStore.IsLeased(path);if(Path.GetFileName(path)=="pipeline-checkpoint.json"){var cp=PipelineCheckpointStore.Load(path);busy|=cp.Status=="Running";foreach(var input in cp.Spec.InputFiles)Add(input);foreach(var output in cp.Steps.SelectMany(step=>step.Outputs))Add(output.Path,true);foreach(var step in cp.Steps)if(step.Result?.BatchId is{} generated)UseCheckpoint(generated,path,busy);continue;}
                // A batch checkpoint is busy if the checkpoint or any item is Running. All ids in
                // BatchIds and LastBatchId are linked to it.
                var c=BatchCheckpointStore.Load(path);busy|=c.Status=="Running"||c.Items.Any(item=>item.Status=="Running");foreach(var item in c.Items){foreach(var input in item.Input.InputFiles)Add(input);foreach(var output in item.OutputFiles)Add(output,true);}foreach(var id in c.BatchIds)UseCheckpoint(id,path,busy);if(c.LastBatchId is{} last)UseCheckpoint(last,path,busy);}
            catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException){unresolved=true;if(unrecognized.Count<50)unrecognized.Add(UiText.T("检查点不可核验，保留所有记录：")+path);}}
        // Maps each batch id to its report rows. primaryReportVerified holds batches whose
        // JsonLinesReport parsed fully. reportBytes is the running total of report sizes read in
        // this pass.
        var unreadableReports=new Dictionary<Guid,List<HistoryCleanupReport>>();var primaryReportVerified=new HashSet<Guid>();long reportBytes=0;
        // Collects the three named reports plus any fingerprinted paths, without duplicates.
        // Take(11) lets an eleventh report be detected, and it then aborts the whole preview.
        foreach(var line in records){token.ThrowIfCancellationRequested();var r=line.Record;var rows=new List<HistoryCleanupReport>();var reports=new[]{r.JsonLinesReport,r.CsvReport,r.MarkdownReport}.Concat((r.ReportFingerprints??Array.Empty<ConversionInputFingerprint>()).Select(fp=>fp.Path)).Where(path=>!string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).Take(11).ToArray();if(reports.Length>10)throw new InvalidDataException(UiText.T("每批最多10项关联报告。"));foreach(var reportPath in reports){var path=Path.GetFullPath(reportPath);var directory=string.IsNullOrWhiteSpace(r.OutputDirectory)?"":Path.GetFullPath(r.OutputDirectory);string? status=null;ConversionInputFingerprint? fp=null;
            // The first matching check sets the status. Reports of another data directory, legacy
            // reports outside the root, and reports not named for this batch inside its existing
            // output directory are never candidates.
            if(r.HistoryDataDirectory!=null&&!SameRoot(r.HistoryDataDirectory,root))status="ProtectedOtherDataDirectory";
            else if(r.HistoryDataDirectory==null&&!PipelineCheckpointStore.IsUnder(root,path))status="ProtectedLegacyOutsideDataDirectory";
            else if(directory.Length==0||!Directory.Exists(directory)||!PipelineCheckpointStore.IsUnder(directory,path)||!OwnedName(path,r.BatchId))status="ProtectedUnrecognizedReport";
            else if(!File.Exists(path))status="MissingKeepReference";
            // Only reports that passed the path checks are read here: at most 32 MiB each and 128
            // MiB in total. Records bound to a data directory need exactly one stored fingerprint
            // equal to the current one. CSV and Markdown files are only judged by their first 1024
            // characters, which must hold the expected header and the batch id. Any read or parse
            // failure turns into ProtectedUnavailableOrInvalidReport instead of aborting.
            if(status==null){try{OwnedIntermediateFile.RejectReparse(path);var l=new FileInfo(path).Length;if(l>32L*1024*1024||(reportBytes+=l)>128L*1024*1024)throw new InvalidDataException(UiText.T("关联报告超过128MiB读取预算。"));fp=ConversionInputFingerprint.Capture(path);var stored=(r.ReportFingerprints??Array.Empty<ConversionInputFingerprint>()).Where(fingerprint=>BatchCheckpointStore.PathsEqual(fingerprint.Path,path)).ToArray();if(r.HistoryDataDirectory!=null&&(stored.Length!=1||stored[0]!=fp)){status="ChangedOrUnboundReport";}
                // A report with more than one link could be reached through another name, so it is
                // kept.
                if(status==null&&!OwnedIntermediateFile.SingleLink(path))status="ProtectedAliasOrHardlink";
                // Every non-blank row must carry this batch id, and the files it lists become
                // protected. A report with no rows is rejected. Only the record's own
                // JsonLinesReport marks the batch verified; other JSONL files just add protected
                // paths.
                if(status==null&&Path.GetExtension(path).Equals(".jsonl",StringComparison.OrdinalIgnoreCase)){var n=0;foreach(var row in File.ReadLines(path)){token.ThrowIfCancellationRequested();if(string.IsNullOrWhiteSpace(row))continue;if(++n>10000||row.Length>1048576)throw new InvalidDataException(UiText.T("报告行预算超限。"));var source=JsonSerializer.Deserialize<ReportSources>(row,ReadJson)??throw new InvalidDataException();if(source.BatchId!=r.BatchId||source.InputFiles==null||source.OutputFiles==null)throw new InvalidDataException(UiText.T("报告批次无效。"));foreach(var input in source.InputFiles)Add(input);foreach(var output in source.OutputFiles)Add(output,true);}if(n==0)throw new InvalidDataException(UiText.T("空报告。"));if(r.JsonLinesReport!=null&&BatchCheckpointStore.PathsEqual(path,r.JsonLinesReport))primaryReportVerified.Add(r.BatchId);}
                else if(status==null){using var reader=new StreamReader(path);var buffer=new char[1024];var head=new string(buffer,0,reader.ReadBlock(buffer,0,buffer.Length));var header=Path.GetFileName(path).StartsWith("failure-index-",StringComparison.OrdinalIgnoreCase)?"# Office3 Convert Failure Index":"# Office3 Convert Batch Report";if(Path.GetExtension(path).Equals(".csv",StringComparison.OrdinalIgnoreCase)?!head.StartsWith("batch_id,",StringComparison.Ordinal)||!head.Contains(r.BatchId.ToString()):!head.StartsWith(header,StringComparison.Ordinal)||!head.Contains(r.BatchId.ToString()))status="ProtectedUnrecognizedContent";}}catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException){status="ProtectedUnavailableOrInvalidReport";}}
            // Reports that pass every check so far are "Candidate"; their final status is decided
            // once all protected paths are known.
            rows.Add(new(path,directory,status??"Candidate",fp));}
            // A duplicate batch id overwrites earlier rows here, but such batches are protected
            // below anyway.
            unreadableReports[r.BatchId]=rows;}
        // If the history file itself is a listed source or output, or has more than one link,
        // every batch is protected.
        if(protectedPaths.Any(path=>BatchCheckpointStore.PathsEqual(path,history))||protectedIds.Contains(OwnedIntermediateFile.Identity(history))||!OwnedIntermediateFile.SingleLink(history)){unresolved=true;unrecognized.Add(UiText.T("历史文件属于来源/产物或含别名，保留全部记录。"));}
        var duplicates=records.GroupBy(item=>item.Record.BatchId).Where(group=>group.Count()>1).Select(group=>group.Key).ToHashSet();
        var batches=new List<HistoryCleanupBatch>();
        // Only the first 1000 records get plan rows. Status order: unresolved scope, then
        // duplicate id, then active checkpoint, then date. For example, a record stamped exactly
        // at `before` is NotBeforeDate.
        foreach(var line in records.Take(1000)){token.ThrowIfCancellationRequested();var r=line.Record;var status=unresolved?"ProtectedUnverifiedCheckpointScope":duplicates.Contains(r.BatchId)?"ProtectedDuplicateBatch":active.Contains(r.BatchId)?"ProtectedActive":r.Timestamp>=before?"NotBeforeDate":"Eligible";
            // A Candidate becomes Eligible only if the batch's primary JSONL was verified, the
            // file was last written before `before`, and it is not a protected path, under a
            // protected root, or sharing a protected identity. Report status does not depend on
            // batch status.
            var reports=unreadableReports[r.BatchId].Select(row=>row with{Status=row.Status=="Candidate"?(!primaryReportVerified.Contains(r.BatchId)?"ProtectedNoReadableItemReport":row.Fingerprint.LastWriteTimeUtc>=before?"NotBeforeDate":protectedPaths.Any(path=>BatchCheckpointStore.PathsEqual(path,row.Path))||protectedRoots.Any(directory=>PipelineCheckpointStore.IsUnder(directory,row.Path))||protectedIds.Contains(OwnedIntermediateFile.Identity(row.Path))?"ProtectedSourceOrOutput":"Eligible"):row.Status}).ToArray();
            batches.Add(new(r.BatchId,line.Index,r.Timestamp,status,reports,checkpoints.TryGetValue(r.BatchId,out var cps)?cps.ToArray():Array.Empty<string>()));}
        // Any change to the history during the scan aborts the preview.
        if(!snapshot.MatchesCurrent())throw new IOException(UiText.T("历史在预览期间发生变化。"));
        // The final flag reports that more than 1000 records exist and only the first 1000 were
        // listed.
        return new Context(new HistoryCleanupPlan(1,root,checkpointDirectory,before,snapshot,batches,unrecognized,records.Count>1000),text,raw,records,protectedIds);
    }
    /// <summary>
    /// Removes the selected batches described by a plan from Preview.
    /// </summary>
    public static HistoryCleanupResult Apply(HistoryCleanupPlan plan,IReadOnlyList<Guid> selected,CancellationToken token=default)
    {
        return ApplyCore(plan,selected,token,null);
    }
    /// <summary>
    /// Order: validate, take the gate, reread and check eligibility, lease checkpoints, reread with
    /// those leases held, compare with the plan, back up, remove reports, rewrite the history. On
    /// any exception it restores the removed reports, puts history.before back only if the file
    /// still has the post-cleanup hash, records RolledBack or RollbackIncomplete, and rethrows.
    /// afterRemoval receives the running count of removed reports.
    /// </summary>
    internal static HistoryCleanupResult ApplyCore(HistoryCleanupPlan plan,IReadOnlyList<Guid> selected,CancellationToken token,Action<int>? afterRemoval)
    {
        // Needs a fingerprinted plan and 1 to 1000 distinct ids.
        if(plan.SchemaVersion!=1||plan.HistoryFingerprint is null||selected.Count is<1or>1000||selected.Distinct().Count()!=selected.Count)throw new InvalidDataException(UiText.T("请先预览并明确选择1～1000个历史记录。"));
        var root=Root(plan.DataDirectory);var history=Path.Combine(root,"history.jsonl");using var gate=HistoryStoreGate.Enter(history);var leases=new List<FileStream>();string?manifest=null;HistoryCleanupBackup? backup=null;
        var backupReports=new List<HistoryCleanupBackupReport>();
        try{
            // This first reread runs without leases; its fingerprint must equal the plan's, and
            // its rows pick the checkpoints to lease.
            var check=Read(root,plan.CheckpointDirectory,plan.Before,Array.Empty<string>(),token);if(check.Plan.HistoryFingerprint!=plan.HistoryFingerprint)throw new IOException(UiText.T("历史已变化，请重新预览。"));
            var selectedRows=Selected(check.Plan,selected);if(selectedRows.Any(row=>row.Status!="Eligible"))throw new IOException(UiText.T("所选记录正在运行或不满足日期/归属条件。"));
            var cpPaths=selectedRows.SelectMany(row=>row.Checkpoints).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Leases stay held until the finally block, so no batch can start using these
            // checkpoints while its records are removed.
            foreach(var path in cpPaths){token.ThrowIfCancellationRequested();leases.Add(BatchCheckpointStore.AcquireLease(path));}
            // This second reread passes the held paths, so the caller's own leases do not mark the
            // selected batches active.
            var current=Read(root,plan.CheckpointDirectory,plan.Before,cpPaths,token);if(current.Plan.HistoryFingerprint!=plan.HistoryFingerprint)throw new IOException(UiText.T("历史已变化，请重新预览。"));
            var currentRows=Selected(current.Plan,selected);var plannedRows=Selected(plan,selected);
            // Each selected batch must be Eligible both now and in the plan, with every checkpoint
            // leased. Its eligible reports must match the plan in count, path and fingerprint.
            foreach(var row in currentRows){var old=plannedRows.Single(value=>value.BatchId==row.BatchId);if(row.Status!="Eligible"||old.Status!="Eligible"||!row.Checkpoints.All(path=>cpPaths.Contains(path,StringComparer.OrdinalIgnoreCase)))throw new IOException(UiText.T("所选记录正在运行或归属变化，请重新预览。"));if(row.Reports.Count(report=>report.Status=="Eligible")!=old.Reports.Count(report=>report.Status=="Eligible"))throw new IOException(UiText.T("可清理报告清单已变化，请重新预览。"));foreach(var report in old.Reports.Where(report=>report.Status=="Eligible"))if(!row.Reports.Any(now=>now.Path==report.Path&&now.Status=="Eligible"&&now.Fingerprint==report.Fingerprint))throw new IOException(UiText.T("所选报告或保护条件已变化，请重新预览。"));}
            // The backup folder is a fresh GUID under the data directory, which is the layout
            // LoadBackup later requires.
            token.ThrowIfCancellationRequested();var dir=Path.Combine(root,"history-cleanup-backups",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);manifest=Path.Combine(dir,"cleanup.json");File.Copy(history,Path.Combine(dir,"history.before"));
            // Reports shared by several selected batches are backed up and removed once, matching
            // paths without regard to case.
            var ownedReports=currentRows.SelectMany(row=>row.Reports).Where(report=>report.Status=="Eligible").GroupBy(report=>report.Path,StringComparer.OrdinalIgnoreCase).Select(group=>group.First()).ToArray();long reportBytes=0;var reportRows=new List<HistoryCleanupBackupReport>();
            // Backups are named by position (report-0000.bin, report-0001.bin, …), which
            // LoadBackup checks. The copy's hash and the unchanged original are both verified.
            foreach(var report in ownedReports){token.ThrowIfCancellationRequested();reportBytes+=report.Fingerprint.Length;if(reportBytes>128L*1024*1024)throw new InvalidDataException(UiText.T("单次备份报告超过128MiB。"));var name="report-"+reportRows.Count.ToString("D4")+".bin";var backupPath=Path.Combine(dir,name);File.Copy(report.Path,backupPath);if(ConversionInputFingerprint.Capture(backupPath).Sha256!=report.Fingerprint.Sha256||!report.Fingerprint.MatchesCurrent())throw new IOException(UiText.T("报告在备份时变化。"));reportRows.Add(new(report.Path,report.Root,report.Fingerprint,name));}
            // Drops the selected line indexes and keeps the rest, including blank, invalid and
            // trailing empty lines. For example, removing index 0 of "A\nB\nC\n" gives "B\nC\n",
            // with a BOM added back if A carried it.
            var indexes=currentRows.Select(row=>row.LineIndex).ToHashSet();var remaining=string.Join("\n",current.Lines.Where((_,index)=>!indexes.Contains(index)));if(current.Text.StartsWith("\uFEFF",StringComparison.Ordinal)&&!remaining.StartsWith("\uFEFF",StringComparison.Ordinal))remaining="\uFEFF"+remaining;
            // The manifest is saved before anything is deleted, so a failure at any later step can
            // be rolled back or restored from it.
            backup=new HistoryCleanupBackup{DataDirectory=root,HistoryPath=history,HistoryBeforeSha256=plan.HistoryFingerprint.Sha256,HistoryAfterSha256=HashText(remaining),RemovedBatchIds=selected.ToArray(),Reports=reportRows};SaveBackup(manifest,backup);
            // Each successful removal is recorded at once, so the rollback restores exactly the
            // reports that are gone.
            foreach(var report in reportRows){token.ThrowIfCancellationRequested();OwnedIntermediateFile.Remove(report.Path,report.Root,OutputFingerprint(report.Fingerprint),current.ProtectedIdentities,plan.Before.UtcDateTime,token);backupReports.Add(report);afterRemoval?.Invoke(backupReports.Count);}
            // The history must still match the previewed fingerprint right before it is rewritten.
            token.ThrowIfCancellationRequested();if(!plan.HistoryFingerprint.MatchesCurrent())throw new IOException(UiText.T("历史在确认后变化。"));
            AtomicFile.WriteAllText(history,remaining,Utf8);backup.State="Completed";SaveBackup(manifest,backup);return new("Completed",currentRows.Count,backupReports.Count,manifest);
        }
        catch{if(backup is not null&&manifest is not null){var clean=true;foreach(var report in backupReports)try{RestoreFile(Path.GetDirectoryName(manifest)!,report);}catch{clean=false;}try{var current=ConversionInputFingerprint.Capture(history).Sha256;if(current==backup.HistoryAfterSha256)AtomicFile.WriteAllText(history,Utf8.GetString(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(manifest)!,"history.before"))),Utf8);else if(current!=backup.HistoryBeforeSha256)clean=false;}catch{clean=false;}backup.State=clean?"RolledBack":"RollbackIncomplete";try{SaveBackup(manifest,backup);}catch{}}throw;}
        finally{foreach(var value in leases)value.Dispose();}
    }
    /// <summary>
    /// Checks that a manifest belongs to this data directory and that its backups are intact, and
    /// pins the manifest's fingerprint for Restore.
    /// </summary>
    public static HistoryRestorePlan PreviewRestore(string manifestPath,string? dataDirectory=null)
    {
        // Load and verify run again in Restore; this call only shows the counts.
        var root=Root(dataDirectory??Office3ConvertPaths.AppDataDirectory);var backup=LoadBackup(manifestPath,root);VerifyBackupFiles(manifestPath,backup);
        return new HistoryRestorePlan(Path.GetFullPath(manifestPath),ConversionInputFingerprint.Capture(manifestPath),root,backup.RemovedBatchIds.Count,backup.Reports.Count);
    }
    /// <summary>
    /// Puts back the removed reports that are missing and the history lines that are absent. If it
    /// fails, the history is rewritten to its earlier text when still unchanged, and the reports
    /// just copied back are removed again.
    /// </summary>
    public static void Restore(HistoryRestorePlan plan,CancellationToken token=default)
    {
        // A manifest edited after PreviewRestore is refused.
        var root=Root(plan.DataDirectory);var backup=LoadBackup(plan.ManifestPath,root);if(!plan.ManifestFingerprint.MatchesCurrent())throw new IOException(UiText.T("备份清单变化，请重新预览恢复。"));VerifyBackupFiles(plan.ManifestPath,backup);
        var history=Path.Combine(root,"history.jsonl");using var gate=HistoryStoreGate.Enter(history);token.ThrowIfCancellationRequested();if(File.Exists(history)&&new FileInfo(history).Length>32L*1024*1024)throw new InvalidDataException(UiText.T("当前历史超过32MiB恢复预算。"));
        // If the history still has the exact post-cleanup hash, history.before is written back
        // whole.
        var current=File.Exists(history)?Utf8.GetString(File.ReadAllBytes(history)):"";var existing=ReadIds(current);var before=Utf8.GetString(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(plan.ManifestPath)!,"history.before")));var alreadyRemoved=HashText(current)==backup.HistoryAfterSha256;
        // Otherwise only removed batches not already present are appended, taken from
        // history.before without a BOM.
        var lines=before.Split('\n').Where(line=>TryId(line,out var id)&&backup.RemovedBatchIds.Contains(id)&&!existing.Contains(id)).Select(line=>line.TrimStart('\uFEFF')).ToArray();
        // All conflicts are checked before writing, so a failure here leaves the disk untouched.
        foreach(var report in backup.Reports){token.ThrowIfCancellationRequested();if(File.Exists(report.Path)&&ConversionInputFingerprint.Capture(report.Path).Sha256!=report.Fingerprint.Sha256)throw new IOException(UiText.T("原报告位置已有不同文件，恢复未覆盖任何文件。"));if(!Directory.Exists(report.Root))throw new IOException(UiText.T("原报告目录已缺失，未自动重建或改写其他位置。"));}
        var restored=new List<HistoryCleanupBackupReport>();string?writtenHistoryHash=null;
        // Reports already present with the same hash are left as they are.
        try{foreach(var report in backup.Reports){token.ThrowIfCancellationRequested();if(!File.Exists(report.Path)){RestoreFile(Path.GetDirectoryName(plan.ManifestPath)!,report);restored.Add(report);}}
            token.ThrowIfCancellationRequested();
            // Appends with a separating newline. For example, "X" plus lines A and B becomes
            // "X\nA\nB\n".
            var text=alreadyRemoved?before:current+(current.Length>0&&!current.EndsWith("\n",StringComparison.Ordinal)?"\n":"")+string.Join("\n",lines)+(lines.Length==0?"":"\n");
            if(Utf8.GetByteCount(text)>32L*1024*1024)throw new InvalidDataException(UiText.T("恢复后历史超过32MiB预算。"));
            // With nothing to add, the history is not rewritten.
            if(lines.Length>0||alreadyRemoved){AtomicFile.WriteAllText(history,text,Utf8);writtenHistoryHash=HashText(text);}
            backup.State="Restored";SaveBackup(plan.ManifestPath,backup);
        }catch{var rollbackHistory=writtenHistoryHash==null;if(writtenHistoryHash!=null)try{if(ConversionInputFingerprint.Capture(history).Sha256==writtenHistoryHash){AtomicFile.WriteAllText(history,current,Utf8);rollbackHistory=true;}}catch{}if(rollbackHistory)foreach(var report in restored)try{OwnedIntermediateFile.Remove(report.Path,report.Root,OutputFingerprint(report.Fingerprint),Array.Empty<string>(),DateTime.MaxValue,CancellationToken.None);}catch{}throw;}
    }
    /// <summary>
    /// Looks up each id in the plan, in the given order; an unknown id throws.
    /// </summary>
    static IReadOnlyList<HistoryCleanupBatch> Selected(HistoryCleanupPlan plan,IReadOnlyList<Guid> ids)=>ids.Select(id=>plan.Batches.SingleOrDefault(row=>row.BatchId==id)??throw new InvalidDataException(UiText.T("选择不在当前预览中。"))).ToArray();
    /// <summary>
    /// Canonical form of a directory, used to compare data directories.
    /// </summary>
    static string Root(string path){OwnedIntermediateFile.RejectReparse(path);return WatchedFolderGroupStore.CanonicalDirectory(path);}
    /// <summary>
    /// Compares canonical roots without regard to case.
    /// </summary>
    static bool SameRoot(string path,string root)=>string.Equals(Root(path),root,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts only report names carrying this batch id in "N" form, with an optional "_digits"
    /// suffix; for example batch-summary-&lt;id&gt;_2.csv matches.
    /// </summary>
    static bool OwnedName(string path,Guid id)=>Regex.IsMatch(Path.GetFileName(path),"^(?:batch-summary-"+id.ToString("N")+"(?:_\\d+)?\\.(?:jsonl|csv)|batch-report-"+id.ToString("N")+"(?:_\\d+)?\\.md|failure-index-"+id.ToString("N")+"(?:_\\d+)?\\.(?:jsonl|md))$",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
    /// <summary>
    /// Lowercase hex SHA-256 of the text's UTF-8 bytes; a leading BOM character counts as part of
    /// the text.
    /// </summary>
    static string HashText(string text){using var sha=SHA256.Create();return string.Concat(sha.ComputeHash(Utf8.GetBytes(text)).Select(b=>b.ToString("x2")));}
    /// <summary>
    /// Converts an input fingerprint into the output form that OwnedIntermediateFile.Remove
    /// expects.
    /// </summary>
    static ConversionOutputFingerprint OutputFingerprint(ConversionInputFingerprint fp)=>new("SHA256",fp.Sha256,fp.Length,1);
    /// <summary>
    /// Refuses to write a manifest larger than 4 MiB, the same limit LoadBackup reads.
    /// </summary>
    static void SaveBackup(string path,HistoryCleanupBackup backup){var text=JsonSerializer.Serialize(backup,Json);if(Utf8.GetByteCount(text)>4L*1024*1024)throw new InvalidDataException(UiText.T("备份清单超过4MiB。"));AtomicFile.WriteAllText(path,text,Utf8);}
    /// <summary>
    /// Accepts only a cleanup.json that sits directly in a GUID-named folder under this root's
    /// history-cleanup-backups.
    /// </summary>
    static HistoryCleanupBackup LoadBackup(string path,string root)
    {
        path=Path.GetFullPath(path);OwnedIntermediateFile.RejectReparse(path);var dir=Path.GetDirectoryName(path)!;
        if(Path.GetFileName(path)!="cleanup.json"||!Guid.TryParseExact(Path.GetFileName(dir),"N",out _)||!BatchCheckpointStore.PathsEqual(Path.GetDirectoryName(dir)!,Path.Combine(root,"history-cleanup-backups"))||new FileInfo(path).Length>4L*1024*1024)throw new InvalidDataException(UiText.T("请选择当前数据目录内的既有清理备份。"));
        var backup=JsonSerializer.Deserialize<HistoryCleanupBackup>(File.ReadAllText(path),Json)??throw new InvalidDataException(UiText.T("备份清单为空。"));
        // The manifest must name this root and its history.jsonl, with 1 to 1000 distinct removed
        // ids and at most 10000 reports.
        if(backup.SchemaVersion!=1||!SameRoot(backup.DataDirectory,root)||!BatchCheckpointStore.PathsEqual(backup.HistoryPath,Path.Combine(root,"history.jsonl"))||backup.RemovedBatchIds is not{Count:>=1and<=1000}||backup.RemovedBatchIds.Distinct().Count()!=backup.RemovedBatchIds.Count||backup.Reports is null||backup.Reports.Count>10000)throw new InvalidDataException(UiText.T("备份身份或范围无效。"));
        // Each report row must follow the positional backup name, be named for a removed batch,
        // lie under its root and match its fingerprint path.
        for(var i=0;i<backup.Reports.Count;i++){var report=backup.Reports[i];if(report is null||report.Fingerprint is null||report.BackupName!="report-"+i.ToString("D4")+".bin"||!backup.RemovedBatchIds.Any(id=>OwnedName(report.Path,id))||!PipelineCheckpointStore.IsUnder(report.Root,report.Path)||!BatchCheckpointStore.PathsEqual(report.Fingerprint.Path,report.Path))throw new InvalidDataException(UiText.T("备份报告范围无效。"));OwnedIntermediateFile.RejectReparse(report.Root);}
        return backup;
    }
    /// <summary>
    /// Hashes history.before and every report backup against the manifest, with 32 MiB and 128 MiB
    /// caps.
    /// </summary>
    static void VerifyBackupFiles(string manifest,HistoryCleanupBackup backup)
    {
        var dir=Path.GetDirectoryName(Path.GetFullPath(manifest))!;var before=Path.Combine(dir,"history.before");OwnedIntermediateFile.RejectReparse(before);if(new FileInfo(before).Length>32L*1024*1024||ConversionInputFingerprint.Capture(before).Sha256!=backup.HistoryBeforeSha256)throw new IOException(UiText.T("历史备份指纹不符。"));long total=0;
        foreach(var report in backup.Reports){var path=Path.Combine(dir,report.BackupName);OwnedIntermediateFile.RejectReparse(path);total+=new FileInfo(path).Length;if(total>128L*1024*1024||ConversionInputFingerprint.Capture(path).Sha256!=report.Fingerprint.Sha256)throw new IOException(UiText.T("报告备份指纹不符。"));}
    }
    /// <summary>
    /// Copies one backup back to its original path without overwriting; an identical existing file
    /// counts as already restored.
    /// </summary>
    static void RestoreFile(string directory,HistoryCleanupBackupReport report)
    {
        OwnedIntermediateFile.RejectReparse(report.Path);if(File.Exists(report.Path)){if(ConversionInputFingerprint.Capture(report.Path).Sha256!=report.Fingerprint.Sha256)throw new IOException(UiText.T("报告位置已有不同文件，未覆盖。"));return;}
        // The guard stream blocks writers to the backup while it is copied. The copy goes to a
        // temp file in the report's own directory, is verified, gets its original write time, and
        // is then moved into place; File.Move throws if the target has appeared meanwhile. A
        // leftover temp file is deleted.
        var source=Path.Combine(directory,report.BackupName);using var guard=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);var temp=Path.Combine(report.Root,".history-restore-"+Guid.NewGuid().ToString("N")+".tmp");try{File.Copy(source,temp,false);if(ConversionInputFingerprint.Capture(temp).Sha256!=report.Fingerprint.Sha256)throw new IOException(UiText.T("报告恢复指纹不符。"));File.SetLastWriteTimeUtc(temp,report.Fingerprint.LastWriteTimeUtc.UtcDateTime);File.Move(temp,report.Path);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Collects the batch ids of every parseable history line, skipping lines without one.
    /// </summary>
    static HashSet<Guid> ReadIds(string text)=>text.Split('\n').Select(line=>TryId(line,out var id)?id:Guid.Empty).Where(id=>id!=Guid.Empty).ToHashSet();
    /// <summary>
    /// Reads the case-sensitive "batchId" string property. Blank, non-object or malformed lines
    /// return false.
    /// </summary>
    static bool TryId(string line,out Guid id){id=Guid.Empty;try{using var document=JsonDocument.Parse(line.TrimStart('\uFEFF'));return document.RootElement.ValueKind==JsonValueKind.Object&&document.RootElement.TryGetProperty("batchId",out var value)&&value.ValueKind==JsonValueKind.String&&value.TryGetGuid(out id);}catch(JsonException){return false;}}
}
