/*
 * Searches a list of PDF files one at a time for one query within an overall time budget, adding
 * one result entry for each file reached. Each file is size-checked, hashed with SHA-256, then
 * handed to the inspection delegate in search mode with a timeout clipped to the time left. The
 * local Snapshot function shares the result list, stopwatch and stop string, and progress receives
 * a snapshot after each file. Running out of time, a non-caller cancellation or a resource-limited
 * file ends the batch; listed read or format errors only mark that file Failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace Office3Convert.Core;
public sealed class PdfMultiSearchService
{
    public const int MaximumFiles=128;
    private readonly Func<string,string?,PdfInspectionOptions,CancellationToken,string?,Task<PdfInspectionResult>> _inspect;
    public PdfMultiSearchService():this((path,password,options,token,worker)=>PdfInspectionWorker.InspectAsync(path,password,options,token,null,worker)){}
    /// <summary>
    /// The public constructor binds the delegate to PdfInspectionWorker.InspectAsync and passes the
    /// worker path through.
    /// </summary>
    internal PdfMultiSearchService(Func<string,string?,PdfInspectionOptions,CancellationToken,string?,Task<PdfInspectionResult>> inspect){_inspect=inspect;}
    public async Task<PdfMultiSearchResult> SearchAsync(IReadOnlyList<PdfMultiSearchInput> inputs,string query,bool matchCase=false,PdfMultiSearchOptions? options=null,CancellationToken cancellationToken=default,IProgress<PdfMultiSearchResult>? progress=null,string? workerPath=null)
    {
        options??=new();
        // At most 128 files; an empty query or one over 512 characters is rejected before any file
        // is touched.
        if(inputs.Count==0||inputs.Count>MaximumFiles||string.IsNullOrEmpty(query)||query.Length>512)throw new InvalidDataException();
        // Paths must be non-blank and unique ignoring case, so a.pdf and A.PDF in one request are
        // rejected.
        if(inputs.Any(file=>string.IsNullOrWhiteSpace(file.Path))||inputs.Select(file=>file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=inputs.Count)throw new InvalidDataException();
        var results=new List<PdfMultiSearchFileResult>();var clock=new Stopwatch();clock.Start();var stop="Completed";
        // Copies the list so a reported snapshot is not changed by later files; no stop reason
        // is reported while nothing has stopped the batch.
        PdfMultiSearchResult Snapshot()=>new(1,results.ToArray(),clock.ElapsedMilliseconds,stop=="Completed"?null!:stop);
        foreach(var file in inputs)
        {
            // Caller cancellation is excluded by the catch filter below, so it ends the search
            // with an exception instead of a result.
            cancellationToken.ThrowIfCancellationRequested();
            if(clock.ElapsedMilliseconds>=options.TimeLimitMilliseconds)
            {
                // Reported here because break skips the progress call at the bottom of the loop.
                stop="TimeLimit";results.Add(new(file.Path,"NotStarted",stop,null,"",0,[],[]));progress?.Report(Snapshot());break;
            }
            try
            {
                // A file over MaxFileBytes, or one that cannot be read, reaches the last catch and
                // is recorded as Failed with the exception type name as its reason.
                long size=new FileInfo(file.Path).Length;if(size>options.PerFile.MaxFileBytes)throw new InvalidDataException();
                var hashing=options.TimeLimitMilliseconds-clock.ElapsedMilliseconds;if(hashing<=0){stop="TimeLimit";results.Add(new(file.Path,"NotStarted",stop,null,"",0,[],[]));progress?.Report(Snapshot());break;}
                string digest;using var stream=System.IO.File.OpenRead(file.Path);using(var sha=SHA256.Create())digest=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
                // Each per-file timeout is capped by the time still left overall; the search itself
                // runs in the inspection (Search mode), which needs at least 100 ms.
                // With 10000 ms total and 9400 ms used, a 30000 ms document timeout becomes 600
                // ms.
                var perFile=options.PerFile with{Mode=PdfInspectionMode.Search,SearchQuery=query,SearchMatchCase=matchCase,SearchIncludeContext=true,TimeoutMilliseconds=(int)Math.Min(options.PerFile.TimeoutMilliseconds,Math.Max(0,options.TimeLimitMilliseconds-clock.ElapsedMilliseconds))};
                // Unlike the earlier NotStarted entries, this one keeps size and digest; with
                // 10000 ms total and 9950 ms used, the timeout would be 50 ms.
                if(perFile.TimeoutMilliseconds<100){stop="TimeLimit";results.Add(new(file.Path,"NotStarted",stop,size,digest,0,[],[]));progress?.Report(Snapshot());break;}
                var inspection=await _inspect(file.Path,file.Password,perFile,cancellationToken,workerPath).ConfigureAwait(false);
                var report=new{Completed=inspection.Readable&&!inspection.Partial,StopReason=inspection.StopReason,Hits=inspection.Search?.Hits??[],InspectedPages=inspection.InspectedPageCount,NoNativeTextPages=inspection.Search?.NoNativeTextPages??[]};
                // A stop reason starting with the resource-limit prefix makes a non-completed file
                // ResourceLimited; any other reason makes it Partial.
                string status=report.Completed?"Completed":report.StopReason.StartsWith("Resource limit:",StringComparison.Ordinal)?"ResourceLimited":"Partial";
                // Partial results stopped by the operation iteration or time limit also count as
                // resource limited.
                bool resourceLimited=status=="ResourceLimited"||status=="Partial"&&report.StopReason is "Operation iteration limit reached."or"Operation time limit reached."or"Resource limit:SearchTimeLimit"or"Resource limit:IterationLimit";
                if(resourceLimited)status="ResourceLimited";
                // Any hit with no context, more than 577 context characters, or a page outside 1
                // to MaxPages makes the file Failed with the TextTooLarge reason, which by itself
                // does not stop the batch.
                var hits=report.Hits.Where(hit=>hit.Context==null||hit.Context.Length>577||hit.Page<1||hit.Page>perFile.MaxPages).ToArray();if(hits.Length!=0){status="Failed";report=report with{StopReason="Resource limit:TextTooLarge"};}
                results.Add(new(file.Path,status,report.StopReason,size,digest,report.InspectedPages,report.Hits,report.NoNativeTextPages));
                if(resourceLimited)stop="FileLimit";
            }
            catch(OperationCanceledException)when(!cancellationToken.IsCancellationRequested){stop="TimeLimit";results.Add(new(file.Path,"NotStarted",stop,null,"",0,[],[]));}
            catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or System.IO.InvalidDataException or FormatException or System.Security.SecurityException or ObjectDisposedException)
            {
                results.Add(new(file.Path,"Failed",ex.GetType().Name,null,"",0,[],[]));
            }
            progress?.Report(Snapshot());
            // A resource-limited file or a cancellation not raised by the caller's token changes
            // stop, so the loop ends after this report.
            if(stop!="Completed")break;
        }
        return Snapshot();
    }
}
