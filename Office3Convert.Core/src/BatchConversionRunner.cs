/*
 * Runs a batch of conversions, one per input group, with a bounded number in flight, and returns
 * one result per group plus an overall status. RunAsync builds a plan and, when checkpointing, a
 * resolved request per group. ScheduleAsync then starts items through ScheduleNext, and each runs
 * ProcessAsync on the thread pool, which calls ProcessItemCoreAsync. The main loop collects
 * whichever task finishes first and calls ScheduleAsync again, so scheduling state is changed only
 * from that loop. Groups that never started are filled in by AddNotStartedItems, and results are
 * sorted by sequence before the batch status is derived.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

/// <summary>
/// Stateless apart from the locals of each RunAsync call, so one instance can serve several
/// batches.
/// </summary>
public sealed class BatchConversionRunner
{
    /// <summary>
    /// 0 means the batch never stops for consecutive failures unless a limit is given.
    /// </summary>
    public const int DefaultConsecutiveFailureLimit = 0;

    /// <summary>
    /// Returns normally for item failures, cancellation seen between items, and the failure limit.
    /// A checkpoint failure is rethrown only after in-flight items settle, and so is cancellation
    /// that arrives during a pause wait.
    /// </summary>
    public async Task<BatchConversionResult> RunAsync(
        ConversionRequest request,
        ConversionExecutor executor,
        IProgress<string>? progress = null,
        Action<BatchConversionItemResult>? itemCompleted = null,
        bool continueOnError = true,
        bool usedWorkerProcess = false,
        int maxConcurrency = 1,
        BatchRunControl? control = null,
        AppJsonlLogger? logger = null,
        string? resumeDecisionReason = null,
        CancellationToken cancellationToken = default,
        Func<IReadOnlyList<string>,string?>? inputPasswordResolver=null,
        IReadOnlyList<BatchConversionInput>? batchInputs=null,
        IProgress<BatchProgress>? structuredProgress=null,
        BatchCheckpointRunOptions? checkpoint=null,
        int transientRetries=0,
        int consecutiveFailureLimit=0,
        BatchResourceMonitor? resourceMonitor=null)
    {
        // One id per run, shared by every item result, log entry, progress report and the
        // checkpoint session.
        var batchId = Guid.NewGuid();
        var startedAt = DateTimeOffset.Now;
        // Guards progressClosed and cancellationReported, because item tasks report progress
        // concurrently from thread-pool threads.
        var progressGate=new object();
        var progressClosed=false;
        var cancellationReported=false;
        // Explicit batchInputs take precedence; otherwise groups are derived from the request.
        IReadOnlyList<BatchConversionInput> inputGroups = batchInputs ?? BatchConversionInputMapper.Resolve(request);
        // With a checkpoint, each group gets its own resolved request. A password from
        // inputPasswordResolver wins over the resolved request's password.
        IReadOnlyList<ConversionRequest>? checkpointRequests = checkpoint is null
            ? null
            : inputGroups.Select((input, index) =>
            {
                var resolved = checkpoint.ResolveRequest(index, request, input);
                return CopyForInputFiles(resolved, input.InputFiles, input.OutputDirectory, inputPasswordResolver?.Invoke(input.InputFiles) ?? resolved.InputPassword);
            }).ToArray();
        // Non-parallel operations always get 1. Otherwise the requested value is clamped between 1
        // and the group count, which is itself at least 1, so 3 groups with 8 requested is bounded
        // by 3.
        int effectiveConcurrency = GetEffectiveConcurrency(request.Operation, inputGroups.Count, maxConcurrency);
        // The resource monitor can only lower the ceiling, because a larger value fails the check
        // below and is ignored.
        int scheduleCeiling = resourceMonitor?.EffectiveConcurrency(effectiveConcurrency) ?? effectiveConcurrency;
        if (scheduleCeiling < effectiveConcurrency)
        {
            logger?.Warning("batch_concurrency_limited", new Dictionary<string, object?>{["requested"]=effectiveConcurrency,["allowed"]=scheduleCeiling});
            effectiveConcurrency=scheduleCeiling;
        }
        // Every structured report goes through here. After a report made with close set, all later
        // reports are dropped, and exceptions from the subscriber are swallowed so they cannot
        // fail an item.
        void Progress(int sequence,IReadOnlyList<string> inputs,string state,ConversionProgress? conversion=null,long? durationMs=null,bool close=false)
        {
            // Monitor locks are reentrant, which lets ReportCancellationRequest call this while
            // already holding progressGate.
            lock(progressGate){if(progressClosed)return;if(close)progressClosed=true;try{structuredProgress?.Report(new BatchProgress(batchId,sequence,inputGroups.Count,inputs,state,conversion,durationMs,effectiveConcurrency));}catch{}}
        }
        // Emits CancelRequested at most once per run, and never after the final report.
        void ReportCancellationRequest()
        {
            lock(progressGate)
            {
                if(progressClosed||cancellationReported)
                    return;
                cancellationReported=true;
                Progress(0,Array.Empty<string>(),"CancelRequested");
            }
        }
        // Checks cancellation first so CancelRequested is reported before the status of the item
        // that observed it.
        void ItemCompleted(BatchConversionItemResult item)
        {
            if(cancellationToken.IsCancellationRequested)
                ReportCancellationRequest();
            Progress(item.Sequence,item.InputFiles,item.Status,durationMs:item.DurationMs);
        }
        void ReportBatchState(string state)=>Progress(0,Array.Empty<string>(),state);
        // Consulted through Reached, TrySchedule and Observe. The limit of 0 is passed through
        // unchanged.
        var failureStop=new BatchFailureStopPolicy(consecutiveFailureLimit);
        // Keeps the first checkpoint exception. The int flag beside it is written with Interlocked
        // and read with Volatile because item tasks set it.
        BatchCheckpointException? checkpointFailure=null;
        int checkpointFailed=0;
        // Canceled on failure-limit or checkpoint failure to break scheduling and pause waits.
        // Items still receive the caller's token, so items already running are not canceled by it.
        using var schedulingCancellation=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var plan = ConversionPlanBuilder.Build(request, inputGroups);
        if (checkpointRequests is not null)
        {
            // Each item is rebuilt from its own resolved request as a one-input plan. Its Sequence
            // is reset to index + 1 so it matches its position in the batch.
            plan = plan with { Items = inputGroups.Select((input, index) => ConversionPlanBuilder.Build(checkpointRequests[index], new[] { input }).Items[0] with { Sequence = index + 1 }).ToArray() };
        }
        // Opened before any item is scheduled, so ItemStarted and ItemCompleted always have a
        // session when checkpointing.
        var checkpointSession=checkpoint?.Store.OpenSession(batchId,startedAt,usedWorkerProcess,plan);
        var items=new List<BatchConversionItemResult>();
        var completedIndexes=new HashSet<int>();
        var running = new List<Task<(int Index, BatchConversionItemResult Item)>>();
        // Next group index to start; it only grows, and groups at or past it have not been
        // scheduled.
        int nextIndex = 0;
        bool stopScheduling = false;
        // Fills free slots until the concurrency limit, the end of the groups, a stop request, the
        // failure limit, a checkpoint failure or cancellation.
        async Task ScheduleAsync()
        {
            while(!stopScheduling && !failureStop.Reached && running.Count < effectiveConcurrency && nextIndex < inputGroups.Count && Volatile.Read(ref checkpointFailed)==0 && !cancellationToken.IsCancellationRequested)
            {
                // A pause wait uses the linked token, so a failure-limit cancel ends the wait
                // quietly via the filter below. A user cancel or checkpoint failure instead
                // propagates out of RunAsync through the outer catch.
                try { await (control?.WaitIfPausedAsync(schedulingCancellation.Token) ?? Task.CompletedTask).ConfigureAwait(false); }
                catch(OperationCanceledException) when(failureStop.Reached && !cancellationToken.IsCancellationRequested&&Volatile.Read(ref checkpointFailed)==0) { stopScheduling=true; break; }
                if(Volatile.Read(ref checkpointFailed)!=0) break;
                if(control?.StopAfterCurrentRequested==true) { stopScheduling = true; break; }
                // The policy may refuse; when it does it has not called ScheduleNext, and no
                // further groups are started.
                if(!failureStop.TrySchedule(ScheduleNext)) { stopScheduling=true; break; }
            }
        }
        // Takes the index before Task.Run so each task captures a distinct, fixed index.
        void ScheduleNext()
        {
            var index = nextIndex++;
            running.Add(Task.Run(()=>ProcessAsync(index)));
        }
        // Returns its index with the result, so the main loop can record which groups finished
        // regardless of completion order.
        async Task<(int Index, BatchConversionItemResult Item)> ProcessAsync(int index)
        {
            try {
                // Items queued before a checkpoint failure fail fast with the same exception
                // instead of converting.
                if(Volatile.Read(ref checkpointFailed)!=0)throw checkpointFailure!;
                // Skip items and items started after cancellation get no Running report.
                if(!cancellationToken.IsCancellationRequested&&plan.Items[index].Action!="Skip")Progress(index+1,inputGroups[index].InputFiles,"Running");
                // The resolver is passed only without a checkpoint, because checkpoint requests
                // already carry the resolved password.
                var item=await ProcessItemCoreAsync(
                    batchId,
                    checkpointRequests?[index]??request,
                    inputGroups[index],
                    plan.Items[index],
                    sequence: index + 1,
                    totalCount: inputGroups.Count,
                    executor,
                    progress,
                    usedWorkerProcess,
                    logger,
                    resumeDecisionReason,
                    cancellationToken,
                    checkpoint==null?inputPasswordResolver:null,
                    value=>Progress(index+1,inputGroups[index].InputFiles,"Progress",value),
                    checkpointSession,
                    transientRetries).ConfigureAwait(false);
                // Recorded to the checkpoint before the failure policy sees the status, so a stop
                // never loses the finished item.
                checkpointSession?.ItemCompleted(item);
                // When Observe reports the limit was just reached, the linked token stops
                // scheduling and any pause wait, while running items finish.
                if(failureStop.Observe(item.Status))
                {
                    schedulingCancellation.Cancel();
                    Progress(0,Array.Empty<string>(),"ConsecutiveFailureLimitReached");
                }
                ItemCompleted(item);
                return (index,item);
            }catch(BatchCheckpointException ex){Interlocked.CompareExchange(ref checkpointFailure,ex,null);Interlocked.Exchange(ref checkpointFailed,1);schedulingCancellation.Cancel();throw;}
        }
        try
        {
            await ScheduleAsync().ConfigureAwait(false);
            while (running.Count > 0)
            {
                // Results are consumed in completion order, not sequence order.
                var completed = await Task.WhenAny(running).ConfigureAwait(false);
                running.Remove(completed);
                // Awaiting the finished task rethrows a checkpoint failure from ProcessAsync.
                var (index, item) = await completed.ConfigureAwait(false);
                completedIndexes.Add(index);
                items.Add(item);
                WriteItemLog(logger, item);
                itemCompleted?.Invoke(item);
                // With continueOnError off, the first Failed item stops new scheduling, but items
                // already running are still drained by this loop.
                if (!continueOnError && string.Equals(item.Status, "Failed", StringComparison.Ordinal))
                {
                    stopScheduling = true;
                }
                await ScheduleAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            // Stops scheduling, then waits for every running item, ignoring their errors, so none
            // outlives RunAsync; the original exception is rethrown.
            schedulingCancellation.Cancel();
            try { await Task.WhenAll(running).ConfigureAwait(false); } catch { }
            throw;
        }
        // Cancellation takes precedence over the failure limit for the final message.
        if(!cancellationToken.IsCancellationRequested&&failureStop.Reached){
            ReportBatchState("ConsecutiveFailureLimitReached");
            progress?.Report(string.Format("Consecutive failure limit reached: {0}. Batch stopped.",consecutiveFailureLimit));
        }else if(cancellationToken.IsCancellationRequested){
            ReportBatchState("CancelCompleted");
            progress?.Report("Cancel request confirmed. Batch stopped.");
        }
        // Unstarted groups become Canceled after cancellation and Skipped otherwise. Only the
        // failure limit gives them a specific reason.
        var skippedStatus=cancellationToken.IsCancellationRequested?"Canceled":"Skipped";
        var skippedReason=failureStop.Reached?"Skipped after the consecutive failure limit was reached.":null;
        AddNotStartedItems(items,completedIndexes,batchId,request,inputGroups,usedWorkerProcess,resumeDecisionReason,skippedStatus,skippedReason);
        // Restores sequence order, since both completed and filled-in items were added out of
        // order.
        items=items.OrderBy(i=>i.Sequence).ToList();
        var finishedAt=DateTimeOffset.Now;
        var succeeded=items.Count(i=>i.Status=="Succeeded");
        var canceled=items.Count(i=>i.Status=="Canceled");
        var skipped=items.Count(i=>i.Status=="Skipped");
        var failed=items.Count(i=>i.Status=="Failed");
        var requestId=checkpointSession?.RequestId??Guid.NewGuid();
        // Precedence is token cancellation, then any Failed, then any Canceled item, then any
        // Skipped, then Completed. For example, one failure plus two skips gives
        // CompletedWithErrors.
        var status=cancellationToken.IsCancellationRequested?"Canceled":failed>0?"CompletedWithErrors":canceled>0?"Canceled":skipped>0?"CompletedWithSkips":"Completed";
        // The checkpoint is completed before the closing report, after which no progress is
        // emitted.
        checkpointSession?.Complete(status);
        Progress(0,Array.Empty<string>(),status,close:true);
        // The seventh argument is true only when scheduling was stopped and at least one item
        // ended Skipped.
        return new BatchConversionResult(batchId, request.Operation, startedAt, finishedAt, items, usedWorkerProcess, stopScheduling && skipped > 0)
        {
            RequestId=requestId,
            MaxConcurrency = effectiveConcurrency,
            ConsecutiveFailureLimit = consecutiveFailureLimit,
            FailureLimitReached = failureStop.Reached
        };
    }

    /// <summary>
    /// Converts one group and folds the outcome into a result. Exceptions inside the main try
    /// become a status; those from the setup steps before it, such as the checkpoint call,
    /// propagate to ProcessAsync.
    /// </summary>
    static async Task<BatchConversionItemResult> ProcessItemCoreAsync(
        Guid batchId,
        ConversionRequest request,
        BatchConversionInput input,
        ConversionPlanItem planItem,
        int sequence,
        int totalCount,
        ConversionExecutor executor,
        IProgress<string>? progress,
        bool usedWorkerProcess,
        AppJsonlLogger? logger,
        string? resumeDecisionReason,
        CancellationToken cancellationToken,
        Func<IReadOnlyList<string>,string?>? inputPasswordResolver,
        Action<ConversionProgress>? structuredProgress,
        BatchCheckpointSession? checkpointSession,
        int transientRetries)
    {
        IReadOnlyList<string> inputFiles = input.InputFiles;
        string inputName = FormatInputName(inputFiles);
        DateTimeOffset itemStartedAt = DateTimeOffset.Now;
        var itemStopwatch = Stopwatch.StartNew();
        string[] outputFiles = Array.Empty<string>();
        ConversionOutputValidationResult[] outputValidationResults = Array.Empty<ConversionOutputValidationResult>();
        OcrQualityMetrics[] ocrQualityMetrics = Array.Empty<OcrQualityMetrics>();
        GifAnimationInfo[] gifAnimations=Array.Empty<GifAnimationInfo>();
        IReadOnlyList<ConversionInputFingerprint> inputFingerprints = Array.Empty<ConversionInputFingerprint>();
        string? requestFingerprint = null;
        var itemLogLines=new List<string>();
        var attempts=new List<TransientConversionAttempt>();
        string? errorMessage = null;
        string? errorCategory = null;
        string? diagnosticPackagePath = null;
        // A resolver's non-null answer wins over the request's password.
        var itemPassword = inputPasswordResolver?.Invoke(inputFiles) ?? request.InputPassword;
        ConversionRequest itemRequest = CopyForInputFiles(request, inputFiles, input.OutputDirectory, itemPassword);
        // These secrets are redacted from progress lines, tool log lines and error messages, and
        // the logging scope below carries them until the result is built.
        var requestSecrets = ExternalToolLogHelper.GetRequestSecrets(itemRequest);
        using (logger?.BeginRun(batchId,requestSecrets))
        {
        progress?.Report($"Batch item {sequence}/{totalCount}: {inputName}");
        logger?.Info("batch_item_started", new Dictionary<string, object?>
        {
            ["batchId"] = batchId,
            ["sequence"] = sequence,
            ["operation"] = request.Operation.ToString(),
            ["inputFiles"] = inputFiles
        });
        checkpointSession?.ItemStarted(sequence,itemRequest);

        string status;
        try
        {
            // A group reached after cancellation becomes Canceled here without fingerprinting or
            // converting.
            cancellationToken.ThrowIfCancellationRequested();
            // Captured before conversion and compared again after it to detect inputs that changed
            // during the run.
            inputFingerprints = ConversionInputFingerprint.Capture(itemRequest.InputFiles);
            requestFingerprint = ConversionRequestFingerprint.Compute(itemRequest);
            // A plan Skip still captures fingerprints, so the skipped result records the input
            // state.
            if(string.Equals(planItem.Action,"Skip",StringComparison.Ordinal)){
                status="Skipped";
                errorMessage=planItem.Reason??"Output already exists; conversion was skipped.";
                itemLogLines.Add(errorMessage);
                progress?.Report(errorMessage);
            }else{
            // Each line is redacted before it is stored, logged or forwarded.
            var itemProgress=new ConversionProgressReporter(
                line =>
                {
                    line = ExternalToolLogHelper.RedactSecrets(line, requestSecrets);
                    itemLogLines.Add(line);
                    logger?.Info("conversion_progress",new Dictionary<string, object?>{["batchId"]=batchId,["sequence"]=sequence,["operation"]=request.Operation.ToString(),["message"]=line});
                    progress?.Report(line);
                },structuredProgress);
            // Besides the main inputs, the auxiliary files returned by these policies are watched,
            // so a retry never runs against altered inputs.
            var retryInputs=PdfWatermarkPolicy.Inputs(itemRequest).Concat(PerPageOcrPolicy.AuxiliaryInputs(itemRequest.PerPageOcrOptions)).Concat(OcrUserWordsPolicy.Inputs(itemRequest)).Concat(PdfAttachmentImporter.Inputs(itemRequest)).ToArray();
            // The baseline is only compared when attempt > 1, which requires retries, so the
            // fallback value is never checked.
            var retryBaseline=transientRetries>0?ConversionInputFingerprint.Capture(retryInputs):inputFingerprints;
            ConversionResult result;
            // At most transientRetries + 1 attempts; each attempt is appended to attempts whatever
            // its outcome.
            for(int attempt=1;;attempt++){
                cancellationToken.ThrowIfCancellationRequested();
                // A changed input ends retrying with an IOException, which the outer handler turns
                // into Failed.
                if(attempt>1&&!retryBaseline.SequenceEqual(ConversionInputFingerprint.Capture(retryInputs)))
                {
                    itemProgress.Report("Transient retry stopped: source or auxiliary input changed.");
                    throw new IOException("An input file changed before transient retry; retry was stopped.");
                }
                var attemptStarted=DateTimeOffset.Now;
                itemProgress.Report($"Conversion attempt {attempt}/{transientRetries+1}.");
                try
                {
                    result=await executor(itemRequest,itemProgress,cancellationToken).ConfigureAwait(false);
                    attempts.Add(new(attempt,attemptStarted,DateTimeOffset.Now,result.Succeeded?"Succeeded":"Failed",default,0));
                    break;
                }
                catch(SafeTransientIOException transient)when(attempt<=transientRetries&&!itemRequest.Operation.RequiresOffice()&&itemRequest.Operation != ConversionOperation.PdfToSwf&&!cancellationToken.IsCancellationRequested)
                {
                    // Doubles from 250 ms, so attempts 1, 2 and 3 wait 250, 500 and 1000 ms.
                    var delay=250*(1<<(attempt-1));
                    attempts.Add(new(attempt,attemptStarted,DateTimeOffset.Now,"TransientFailure",transient.HResult,delay));
                    itemProgress.Report($"Sharing/lock violation after safe rollback; retry {attempt}/{transientRetries} in {delay} ms.");
                    logger?.WriteEvent("conversion_transient_retry","Warning",new Dictionary<string, object?>{["sequence"]=sequence,["attempt"]=attempt,["hResult"]=transient.HResult,["delayMs"]=delay});
                    // Cancellation during this wait escapes the handler and becomes Canceled in
                    // the outer catch.
                    await Task.Delay(delay,cancellationToken).ConfigureAwait(false);
                    continue;
                }
                catch(Exception exception)
                {
                    // Records the attempt, marking cancellation separately, then rethrows to the
                    // outer handlers.
                    attempts.Add(new(attempt,attemptStarted,DateTimeOffset.Now,exception is OperationCanceledException?"Canceled":"Failed",exception.HResult,0));
                    throw;
                }
            }
            var changedInputs=ConversionInputFingerprint.Capture(itemRequest.InputFiles);
            // Rejects a finished conversion whose main inputs changed meanwhile, which makes the
            // item Failed with a diagnostic package.
            if(!inputFingerprints.SequenceEqual(changedInputs))throw new IOException("An input file changed while conversion was running; the result was rejected.");
            outputFiles = result.OutputFiles.ToArray();
            outputValidationResults = result.OutputValidationResults.ToArray();
            ocrQualityMetrics = result.OcrQualityMetrics.ToArray();
            gifAnimations = result.GifAnimations.ToArray();
            // Adds redacted tool lines, skipping lines already captured from progress, so each
            // message appears once.
            itemLogLines.AddRange(result.LogLines.Select(line => ExternalToolLogHelper.RedactSecrets(line, requestSecrets)).Where(line => !itemLogLines.Contains(line, StringComparer.Ordinal)));
            // A result that is not successful is Failed without an exception, so no category or
            // diagnostic package is produced.
            status = result.Succeeded ? "Succeeded" : "Failed";
            }
        }
        catch (OperationCanceledException exception)
        {
            status = "Canceled";
            errorMessage = ExternalToolLogHelper.RedactSecrets(exception.Message, requestSecrets);
        }
        catch (OutputAlreadyExistsException exception)
        {
            // An existing output reported by the executor counts as Skipped, not Failed.
            status = "Skipped";
            errorMessage = ExternalToolLogHelper.RedactSecrets(exception.Message, requestSecrets);
        }
        catch (Exception exception)
        {
            status = "Failed";
            errorCategory = FailureCategoryClassifier.ClassifyException(exception);
            errorMessage = ExternalToolLogHelper.RedactSecrets(exception.Message, requestSecrets);
            // The package is written under the OutputDirectory of the request passed in, not the
            // per-group directory; its failure never changes this item's status.
            diagnosticPackagePath = TryWriteDiagnosticPackage(
                batchId,
                sequence,
                itemRequest,
                inputFiles,
                exception,
                itemLogLines,
                usedWorkerProcess,
                logger,
                request.OutputDirectory);
        }

        DateTimeOffset itemFinishedAt = DateTimeOffset.Now;
        return new BatchConversionItemResult
        {
            BatchId = batchId,
            Sequence = sequence,
            Operation = request.Operation,
            InputFiles = inputFiles,
            InputName = inputName,
            OutputDirectory = itemRequest.OutputDirectory,
            Status = status,
            StartedAt = itemStartedAt,
            FinishedAt = itemFinishedAt,
            DurationMs = itemStopwatch.ElapsedMilliseconds,
            OutputFiles = outputFiles,
            InputFingerprints = inputFingerprints,
            RequestFingerprint = requestFingerprint,
            ResumeDecisionReason = resumeDecisionReason,
            OutputValidationResults = outputValidationResults,
            OcrQualityMetrics = ocrQualityMetrics,
            GifAnimations = gifAnimations,
            ErrorMessage = errorMessage,
            ErrorCategory = errorCategory,
            DiagnosticPackagePath = diagnosticPackagePath,
            UsedWorkerProcess = usedWorkerProcess,
            ConversionAttempts=attempts
        };
        }
    }

    /// <summary>
    /// Adds a zero-duration result for each group whose index is missing from completedIndexes. A
    /// null status adds nothing.
    /// </summary>
    static void AddNotStartedItems(
        List<BatchConversionItemResult> items,
        HashSet<int> completedIndexes,
        Guid batchId,
        ConversionRequest request,
        IReadOnlyList<BatchConversionInput> inputGroups,
        bool usedWorkerProcess,
        string? resumeDecisionReason,
        string? status,
        string? skippedReason = null)
    {
        if (status is null)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.Now;
        for (int index = 0; index < inputGroups.Count; index++)
        {
            if (completedIndexes.Contains(index))
            {
                continue;
            }

            items.Add(new BatchConversionItemResult
            {
                BatchId = batchId,
                Sequence = index + 1,
                Operation = request.Operation,
                InputFiles = inputGroups[index].InputFiles,
                InputName = FormatInputName(inputGroups[index].InputFiles),
                OutputDirectory = inputGroups[index].OutputDirectory,
                Status = status,
                StartedAt = now,
                FinishedAt = now,
                DurationMs = 0,
                OutputFiles = Array.Empty<string>(),
                ResumeDecisionReason = resumeDecisionReason,
                ErrorMessage = status == "Canceled"
                    ? "Canceled before this item started."
                    : skippedReason ?? "Skipped before this item started.",
                DiagnosticPackagePath = null,
                UsedWorkerProcess = usedWorkerProcess
            });
        }
    }

    /// <summary>
    /// Chooses the level from the status. Succeeded is Info, Canceled and Skipped are Warning, and
    /// Failed or any other value is Error.
    /// </summary>
    static void WriteItemLog(AppJsonlLogger? logger, BatchConversionItemResult item)
    {
        if (logger is null)
        {
            return;
        }

        var fields = new Dictionary<string, object?>
        {
            ["batchId"] = item.BatchId,
            ["sequence"] = item.Sequence,
            ["operation"] = item.Operation.ToString(),
            ["inputFiles"] = item.InputFiles,
            ["inputFingerprints"] = item.InputFingerprints,
            ["requestFingerprint"] = item.RequestFingerprint,
            ["status"] = item.Status,
            ["code"] = FailureCategoryClassifier.ClassifyItem(item),
            ["durationMs"] = item.DurationMs,
            ["outputFiles"] = item.OutputFiles,
            ["outputValid"] = item.OutputValid,
            ["outputValidationResults"] = item.OutputValidationResults,
            ["errorMessage"] = item.ErrorMessage,
            ["diagnosticPackagePath"] = item.DiagnosticPackagePath,
            ["usedWorkerProcess"] = item.UsedWorkerProcess
        };

        if (string.Equals(item.Status, "Succeeded", StringComparison.Ordinal))
        {
            logger.Info("batch_item_finished", fields);
        }
        else if (string.Equals(item.Status, "Canceled", StringComparison.Ordinal))
        {
            logger.Warning("batch_item_canceled", fields);
        }
        else if (string.Equals(item.Status, "Skipped", StringComparison.Ordinal))
        {
            logger.Warning("batch_item_skipped", fields);
        }
        else
        {
            logger.Error("batch_item_failed", fields);
        }
    }

    /// <summary>
    /// One file gives its name without directory, so a path ending in report.docx gives
    /// report.docx. Any other count gives text such as 3 file(s), including 0 file(s).
    /// </summary>
    static string FormatInputName(IReadOnlyList<string> inputFiles)
    {
        if (inputFiles.Count == 1)
        {
            return Path.GetFileName(inputFiles[0]);
        }

        return $"{inputFiles.Count} file(s)";
    }

    /// <summary>
    /// Copies the request options for a new input set and output directory. A null password keeps
    /// the source request's password, and any property not assigned here keeps the value the
    /// parameterless constructor gives it.
    /// </summary>
    internal static ConversionRequest CopyForInputFiles(ConversionRequest request, IReadOnlyList<string> inputFiles, string? outputDirectory, string? inputPassword = null)
    {
        return new ConversionRequest
        {
            Operation = request.Operation,
            InputFiles = inputFiles,
            OutputDirectory = outputDirectory,
            ToolsDirectory = request.ToolsDirectory,
            OutputFileName = request.OutputFileName,
            PageRange = request.PageRange,
            InputPassword = inputPassword ?? request.InputPassword,
            OwnerPassword = request.OwnerPassword,
            UserPassword = request.UserPassword,
            JpegQuality = request.JpegQuality,
            PowerPointPdfOptions = request.PowerPointPdfOptions,
            WordPdfOptions = request.WordPdfOptions,
            ExcelPdfOptions = request.ExcelPdfOptions,
            ImageTransformOptions = request.ImageTransformOptions,
            PerPageOcrOptions=request.PerPageOcrOptions,
            PdfManualTableOptions = request.PdfManualTableOptions,
            PdfDocxReadingOptions = request.PdfDocxReadingOptions,
            DocxFormattingOptions = request.DocxFormattingOptions,
            DocxImageOptions = request.DocxImageOptions,
            OutputNamingTemplate = request.OutputNamingTemplate,
            PdfNUpOptions = request.PdfNUpOptions,
            PdfCropOptions = request.PdfCropOptions,
            PdfBookmarkOptions = request.PdfBookmarkOptions,
            PdfMetadataOptions = request.PdfMetadataOptions,
            PdfRasterRedactionOptions=request.PdfRasterRedactionOptions,
            PdfFormFillOptions=request.PdfFormFillOptions,
            PdfAnnotationOptions=request.PdfAnnotationOptions,
            PdfFormFlattenOptions=request.PdfFormFlattenOptions,
            PdfTiffOptions=request.PdfTiffOptions,
            PdfRegionImageOptions = request.PdfRegionImageOptions,
            PdfAttachmentImportOptions = request.PdfAttachmentImportOptions,
            ImageContactSheetOptions = request.ImageContactSheetOptions,
            ImageStitchOptions = request.ImageStitchOptions,
            ImageJpegTargetOptions = request.ImageJpegTargetOptions,
            PdfWatermarkOptions = request.PdfWatermarkOptions,
            PdfSplitOptions = request.PdfSplitOptions,
            PdfAttachmentOptions = request.PdfAttachmentOptions,
            PdfPageLabelOptions = request.PdfPageLabelOptions,
            PdfTocOptions = request.PdfTocOptions,
            PdfImageDpi = request.PdfImageDpi,
            ImageGrayscale = request.ImageGrayscale,
            ImageFileNamePattern = request.ImageFileNamePattern,
            ImageFrameOrder = request.ImageFrameOrder,
            ImagePdfPaperSize = request.ImagePdfPaperSize,
            ImagePdfOrientation = request.ImagePdfOrientation,
            ImagePdfMarginMillimeters = request.ImagePdfMarginMillimeters,
            PdfRotationDegrees = request.PdfRotationDegrees,
            WatermarkText = request.WatermarkText,
            OcrLanguage = request.OcrLanguage,
            OcrUserWordsFile = request.OcrUserWordsFile,
            OcrEnginePreference = request.OcrEnginePreference,
            OcrPreprocessingMode = request.OcrPreprocessingMode,
            OcrPdfMode = request.OcrPdfMode,
            OcrBlankPagePolicy = request.OcrBlankPagePolicy,
            OcrQualityPolicy = request.OcrQualityPolicy,
            OcrMinimumMeanConfidence = request.OcrMinimumMeanConfidence,
            DocxLayoutMode = request.DocxLayoutMode,
            WorkerTimeoutSeconds = request.WorkerTimeoutSeconds,
            OutputPolicy=request.OutputPolicy
        };
    }

    /// <summary>
    /// Never throws; any error while writing is logged as a warning and yields null.
    /// </summary>
    static string? TryWriteDiagnosticPackage(
        Guid batchId,
        int sequence,
        ConversionRequest request,
        IReadOnlyList<string> inputFiles,
        Exception exception,
        IReadOnlyList<string> logLines,
        bool usedWorkerProcess,
        AppJsonlLogger? logger,
        string? diagnosticOutputDirectory)
    {
        try
        {
            // No password is passed, so the copy keeps the password of the request it was given.
            var diagnosticRequest = CopyForInputFiles(request, inputFiles, diagnosticOutputDirectory);
            var packagePath = FailureDiagnosticPackageWriter.Write(
                batchId,
                sequence,
                diagnosticRequest,
                inputFiles,
                exception,
                logLines,
                usedWorkerProcess);
            logger?.Warning("failure_diagnostic_created", new Dictionary<string, object?>
            {
                ["batchId"] = batchId,
                ["sequence"] = sequence,
                ["path"] = packagePath
            });
            return packagePath;
        }
        catch (Exception diagnosticException)
        {
            logger?.Warning("failure_diagnostic_failed", new Dictionary<string, object?>
            {
                ["batchId"] = batchId,
                ["sequence"] = sequence,
                ["message"] = diagnosticException.Message
            });
            return null;
        }
    }

    /// <summary>
    /// Returns 1 for operations without parallel support; otherwise the request is clamped to
    /// between 1 and the group count.
    /// </summary>
    static int GetEffectiveConcurrency(ConversionOperation operation, int inputGroupCount, int requestedMaxConcurrency)
    {
        if (!operation.SupportsParallelBatch())
        {
            return 1;
        }

        return PlatformCompatibility.Clamp(requestedMaxConcurrency, 1, Math.Max(1, inputGroupCount));
    }

    /// <summary>
    /// Calls the handler directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// a captured synchronization context.
    /// </summary>
    private sealed class SynchronousForwardingProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        public SynchronousForwardingProgress(Action<T> handler) => _handler = handler;
        public void Report(T value) => _handler(value);
    }
}
