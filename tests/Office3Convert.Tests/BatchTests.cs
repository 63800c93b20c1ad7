/*
 * xUnit tests that run batches through BatchConversionRunner with a fake executor. They then check
 * reports, history, the review centre, checkpoint resume, failure-retry selection, output
 * transaction rollback, and history cleanup with restore. Each test instance works in its own
 * temporary directory, _root, which Dispose deletes. Inputs writes small fake PDF files there, and
 * Request builds a PdfToText request over them. Executor stands in for the converter: for each
 * input it either throws a chosen exception or writes a .txt output, optionally running a callback
 * afterwards.
 */
using System.Text.Json;
using Office3Convert.Core;

namespace Office3Convert.Tests;

public sealed class BatchTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("o3c-batch-").FullName;

    /// <summary>
    /// Removes everything a test wrote, including the out, data and checkpoints subfolders.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string[] Inputs(params string[] names) => names.Select(name =>
    {
        var path = Path.Combine(_root, name);
        // Each file's content ends with its own name, so no two inputs are identical.
        File.WriteAllText(path, "%PDF-1.4 " + name);
        return path;
    }).ToArray();

    /// <summary>
    /// ToolsDirectory points at _root; the fake executor never reads it.
    /// </summary>
    private ConversionRequest Request(string output, IReadOnlyList<string> inputs) => new()
    {
        Operation = ConversionOperation.PdfToText,
        InputFiles = inputs,
        OutputDirectory = output,
        ToolsDirectory = _root
    };

    /// <summary>
    /// Writes "&lt;stem&gt;.txt" for every input, or throws the exception chosen for that input.
    /// </summary>
    private static ConversionExecutor Executor(Func<string, Exception?>? failure = null, Action? afterOutput = null) => (request, progress, token) =>
    {
        // Only the first input's file name is passed to the failure choice; a null result lets the
        // conversion go ahead.
        if (failure?.Invoke(Path.GetFileName(request.InputFiles[0])) is { } error) throw error;
        // For example, input a.pdf gives out/a.txt.
        var output = Path.Combine(request.OutputDirectory, Path.GetFileNameWithoutExtension(request.InputFiles[0]) + ".txt");
        File.WriteAllText(output, "text");
        // The callback runs after the output exists; the resume test uses it to cancel mid-batch.
        afterOutput?.Invoke();
        return Task.FromResult(new ConversionResult(true, [output], []));
    };

    [Fact]
    public async Task BatchWithOneFailedInputReportsItAndRecordsHistory()
    {
        var output = Path.Combine(_root, "out");
        Directory.CreateDirectory(output);
        // With a.pdf converting and b.pdf throwing, the batch ends CompletedWithErrors with one
        // success and one failure.
        var inputs = Inputs("a.pdf", "b.pdf");
        var batch = await new BatchConversionRunner().RunAsync(Request(output, inputs),
            Executor(name => name == "b.pdf" ? new InvalidDataException("damaged") : null));

        Assert.Equal("CompletedWithErrors", batch.Status);
        Assert.False(batch.Succeeded);
        Assert.Equal((1, 1), (batch.SucceededCount, batch.FailedCount));
        var reports = BatchReportWriter.Write(output, batch);
        // Each JSON Lines row is parsed on its own, and the rows follow input order.
        var rows = File.ReadAllLines(reports.JsonLinesPath).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal(new[] { "Succeeded", "Failed" }, rows.Select(row => row.GetProperty("status").GetString()));
        Assert.Equal("damaged", rows[1].GetProperty("errorMessage").GetString());
        // A failure index report is written because the batch has a failure.
        Assert.NotNull(reports.FailureIndexJsonLinesPath);

        var history = Path.Combine(_root, "data", "history.jsonl");
        ConversionHistoryStore.Append(batch, reports, history);
        // One appended batch gives exactly one history record.
        var record = Assert.Single(ConversionHistoryStore.LoadRecent(path: history));
        Assert.Equal((batch.BatchId, "CompletedWithErrors", 2, 1), (record.BatchId, record.Status, record.TotalCount, record.FailedCount));
        Assert.Equal(reports.JsonLinesPath, record.JsonLinesReport);
        // The error summary pairs the file name with its message.
        Assert.Contains("b.pdf: damaged", record.ErrorSummary);
    }

    [Fact]
    public async Task ReviewCenterListsFailedItemsAndKeepsDispositionsBoundToCurrentSources()
    {
        var output = Path.Combine(_root, "out");
        Directory.CreateDirectory(output);
        var inputs = Inputs("a.pdf", "b.pdf");
        var batch = await new BatchConversionRunner().RunAsync(Request(output, inputs),
            Executor(name => name == "b.pdf" ? new InvalidDataException("damaged") : null));
        var history = Path.Combine(_root, "data", "history.jsonl");
        ConversionHistoryStore.Append(batch, BatchReportWriter.Write(output, batch), history);
        var dispositions = Path.Combine(_root, "data", "review.json");
        // Each call re-reads the store from the test's own history, disposition and checkpoint
        // paths.
        ReviewCenterPage Query() => ReviewCenterStore.Query(history, dispositions, Path.Combine(_root, "checkpoints"));

        var item = Assert.Single(Query().Items);
        // Only the failed b.pdf appears. Its source is unchanged, so it is current and still Open.
        Assert.Equal((inputs[1], "Failed", "damaged", true, ReviewDisposition.Open), (item.InputFiles.Single(), item.Kind, item.Error, item.SourcesCurrent, item.Disposition));
        ReviewCenterStore.SetDisposition(item, ReviewDisposition.Resolved, dispositions);
        // The Resolved disposition survives a fresh query.
        Assert.Equal(ReviewDisposition.Resolved, Assert.Single(Query().Items).Disposition);

        // A changed source is reported and can no longer be settled.
        File.AppendAllText(inputs[1], " edited");
        var changed = Assert.Single(Query().Items);
        Assert.False(changed.SourcesCurrent);
        // Settling an item whose source changed throws IOException.
        Assert.Throws<IOException>(() => ReviewCenterStore.SetDisposition(changed, ReviewDisposition.Dismissed, dispositions));
    }

    [Fact]
    public async Task InterruptedCheckpointResumesOnlyThePendingItem()
    {
        var output = Path.Combine(_root, "out");
        Directory.CreateDirectory(output);
        var inputs = Inputs("a.pdf", "b.pdf");
        var request = Request(output, inputs);
        // One group per input gives two items, with sequences 1 and 2.
        var groups = inputs.Select(input => new BatchConversionInput([input], output)).ToArray();
        var checkpoint = BatchCheckpointRunOptions.CreateNew(request, groups, Path.Combine(_root, "checkpoints"));
        using var interrupt = new CancellationTokenSource();
        var converted = new List<string>();
        // Records each converted name, then cancels right after the first output is written, so
        // b.pdf never starts.
        ConversionExecutor executor = (r, p, t) => { converted.Add(Path.GetFileName(r.InputFiles[0])); return Executor(afterOutput: interrupt.Cancel)(r, p, t); };

        var first = await new BatchConversionRunner().RunAsync(request, executor, cancellationToken: interrupt.Token, batchInputs: groups, checkpoint: checkpoint);
        // The run stops as Canceled with a.pdf completed and b.pdf pending.
        Assert.Equal("Canceled", first.Status);
        var recovery = BatchRecoverySource.Load(checkpoint.CheckpointPath, null);
        // Nothing holds the checkpoint once the run has ended.
        Assert.False(recovery.IsBusy);
        Assert.Equal(1, Assert.Single(recovery.CompletedItems).OriginalSequence);
        var pending = Assert.Single(recovery.PendingItems);
        Assert.Equal(2, pending.OriginalSequence);

        // The resumed run uses the plain executor, which does not record names, and is given only
        // the pending item.
        var resumed = await new BatchConversionRunner().RunAsync(recovery.PendingRequest, Executor(),
            batchInputs: [pending.Input], checkpoint: recovery.CreateRunOptions([pending.OriginalSequence]));
        Assert.Equal("Succeeded", resumed.Status);
        // Only the first run recorded names, and it converted a.pdf alone.
        Assert.Equal(new[] { "a.pdf" }, converted);
        var after = BatchRecoverySource.Load(checkpoint.CheckpointPath, null);
        Assert.Empty(after.PendingItems);
        // The checkpoint now lists two batch ids, one for the first run and one for the resumed
        // run.
        Assert.Equal(2, after.Checkpoint.BatchIds.Count);
    }

    [Fact]
    public async Task RetryFailedSelectsOnlyTheFilteredCategory()
    {
        var output = Path.Combine(_root, "out");
        Directory.CreateDirectory(output);
        var inputs = Inputs("a.pdf", "b.pdf", "c.pdf");
        // a.pdf succeeds, b.pdf times out and c.pdf is denied, giving two failures in different
        // categories.
        var batch = await new BatchConversionRunner().RunAsync(Request(output, inputs), Executor(name => name switch
        {
            "b.pdf" => new TimeoutException("slow"),
            "c.pdf" => new UnauthorizedAccessException("denied"),
            _ => null
        }));
        var report = BatchReportWriter.Write(output, batch).JsonLinesPath;

        // Filtering on the Timeout category selects only b.pdf.
        var selection = BatchRetrySource.LoadFailedItems(report, new BatchFailureRetryFilter { Categories = [FailureCategoryClassifier.Timeout] });
        Assert.Equal(new[] { inputs[1] }, selection.InputFiles);
        // The retry keeps the original output folder as a full path.
        Assert.Equal(Path.GetFullPath(output), Assert.Single(selection.BatchInputs).OutputDirectory);
        // An empty filter selects both failures.
        Assert.Equal(2, BatchRetrySource.LoadFailedItems(report, new BatchFailureRetryFilter()).InputFiles.Count);
        // An unknown category name is rejected.
        Assert.Throws<ArgumentException>(() => BatchRetrySource.LoadFailedItems(report, new BatchFailureRetryFilter { Categories = ["NoSuchCategory"] }));
        // Output folders that share only the drive or file-system root are rooted there.
        var root = Path.GetPathRoot(_root)!;
        Assert.Equal(root, BatchConversionInputMapper.ResolveReportedOutputRoot(report, [Path.Combine(root, "o3c-a"), Path.Combine(root, "o3c-b")]));
    }

    [Fact]
    public void InterruptedPublishIsRolledBackToTheOriginal()
    {
        var output = Path.Combine(_root, "out");
        var final = Path.Combine(output, "report.txt");
        Directory.CreateDirectory(output);
        File.WriteAllText(final, "original");
        var id = Guid.NewGuid();
        // The transaction folder is out/.o3tx/ followed by the id in 32-digit form.
        var transaction = Path.Combine(output, ".o3tx", id.ToString("N"));
        var manifest = ConversionTransactionRecovery.Initialize(id, output, transaction, Path.Combine(transaction, "s"));
        var item = new ConversionTransactionManifestItem
        {
            StagedPath = Path.Combine(transaction, "s", "report.txt"),
            FinalPath = final,
            BackupPath = Path.Combine(transaction, "b", "0000-report.txt"),
            HadOriginal = true
        };
        manifest.Items = [item];
        // The manifest is saved in the Committing phase before the crash is simulated.
        manifest.Phase = ConversionTransactionPhase.Committing;
        ConversionTransactionRecovery.Save(manifest);
        // The commit stopped after moving the original to its backup and the new output in.
        Directory.CreateDirectory(Path.GetDirectoryName(item.BackupPath)!);
        File.Move(final, item.BackupPath);
        File.WriteAllText(final, "half-published");
        // As first saved, the transaction is reported Active rather than recoverable.
        Assert.Equal("Active", Assert.Single(OutputTransactionRecovery.Inspect(output).Transactions).State);

        manifest.OwnerProcessId = int.MaxValue; // an owner that no longer runs
        ConversionTransactionRecovery.Save(manifest);
        var state = Assert.Single(OutputTransactionRecovery.Inspect(output).Transactions);
        Assert.True(state.CanRecover);
        Assert.Equal(("Recoverable", "Committing"), (state.State, state.Phase));
        // Recovery is asked for this transaction id only.
        var result = OutputTransactionRecovery.Recover(output, [id]);

        Assert.True(result.Succeeded);
        // The original content is back in place, and the transaction folder is gone.
        Assert.Equal("original", File.ReadAllText(final));
        Assert.False(Directory.Exists(transaction));
    }

    [Fact]
    public async Task HistoryCleanupRemovesAnOldBatchAndRestoreBringsItBack()
    {
        var data = Path.Combine(_root, "data");
        var output = Path.Combine(_root, "out");
        Directory.CreateDirectory(output);
        Directory.CreateDirectory(Path.Combine(_root, "checkpoints"));
        var batch = await new BatchConversionRunner().RunAsync(Request(output, Inputs("a.pdf")), Executor());
        var reports = BatchReportWriter.Write(output, batch);
        var history = Path.Combine(data, "history.jsonl");
        ConversionHistoryStore.Append(batch, reports, history);
        // A short pause separates the batch's recorded time from the Now given to Preview.
        await Task.Delay(20);

        // The preview covers the data folder and checkpoints; the single batch and its JSON Lines
        // report are both Eligible.
        var plan = HistoryCleanup.Preview(DateTimeOffset.Now, data, Path.Combine(_root, "checkpoints"));
        var row = Assert.Single(plan.Batches);
        Assert.Equal((batch.BatchId, "Eligible"), (row.BatchId, row.Status));
        Assert.Contains(row.Reports, report => report.Path == reports.JsonLinesPath && report.Status == "Eligible");
        // Only the listed batch id is cleaned, which removes its history line and its report file.
        var cleaned = HistoryCleanup.Apply(plan, [batch.BatchId]);
        Assert.Equal("Completed", cleaned.Status);
        Assert.DoesNotContain(batch.BatchId.ToString(), File.ReadAllText(history));
        Assert.False(File.Exists(reports.JsonLinesPath));

        var restore = HistoryCleanup.PreviewRestore(cleaned.BackupManifestPath, data);
        // The restore preview finds one history record and as many reports as the cleanup removed.
        Assert.Equal((1, cleaned.RemovedReports), (restore.Records, restore.Reports));
        HistoryCleanup.Restore(restore);
        // After restoring, the history record and the report file are both back.
        Assert.Equal(batch.BatchId, Assert.Single(ConversionHistoryStore.LoadRecent(path: history)).BatchId);
        Assert.True(File.Exists(reports.JsonLinesPath));
    }
}
