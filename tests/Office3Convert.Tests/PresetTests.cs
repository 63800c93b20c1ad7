/*
 * Tests for saving and loading presets through a JSON store, previewing watched-folder filters,
 * weekly schedule calculation, resuming a pipeline from its checkpoint, and previewing cleanup of
 * intermediate step outputs. xUnit builds a new instance of the class for each test, so each test
 * gets its own temporary folder, and Dispose removes it afterwards. Every file a test needs is
 * created under that folder through Write, and any nested directories it needs are created along
 * the way.
 */
using System.Text.Json;
using Office3Convert.Core;

namespace Office3Convert.Tests;

/// <summary>Presets, watched-folder filters, schedules, pipeline resume and cleanup.</summary>
public class PresetTests : IDisposable
{
    /// <summary>
    /// Each instance creates a unique temporary directory, so tests that write the same relative
    /// names never see each other's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("o3c-preset-").FullName;

    /// <summary>
    /// The delete is recursive, so it also removes the nested inputs, step folders and checkpoints
    /// the tests leave behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Roots the relative path in the test folder and creates any missing parent directories, so
    /// paths such as "in/keep.pdf" or "run/step-01-BurstPdf/out.pdf" can be written directly. It
    /// returns the full path so callers can pass it on as an input.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void PresetIsSavedLoadedAndAppliedOntoATask()
    {
        var store = Path.Combine(_folder, "presets.json");
        ConversionPresetStore.SaveOrUpdate(new ConversionPreset { Name = "Scans", Operation = ConversionOperation.BurstPdf, JpegQuality = 70, UseWorkerProcess = true }, store);

        var loaded = Assert.Single(ConversionPresetStore.Load(store));
        // Tuple equality checks all three stored fields in a single assert, after the round trip
        // through the file.
        Assert.Equal((ConversionOperation.BurstPdf, 70, true), (loaded.Operation, loaded.JpegQuality, loaded.UseWorkerProcess));

        // The current preset sets only Operation, so its JpegQuality is whatever the preview
        // reports for an unset preset; the assert below expects "85" for it.
        var preview = ConversionPresetApplication.Preview(new ConversionPreset { Name = "current", Operation = ConversionOperation.BurstPdf }, loaded);
        // The predicate overload requires exactly one change for jpegQuality; changes to other
        // fields may also be present.
        var change = Assert.Single(preview.Changes, item => item.Field == "jpegQuality");
        Assert.Equal(("85", "70"), (change.CurrentValue, change.AppliedValue));
        Assert.Equal("Scans", preview.EffectivePreset.Name);

        // The draft stores the operation as the enum's name string and stores quality and worker
        // use as nullable values, which is why the expected tuple casts them.
        var task = DesktopTaskGroupDraft.FromPreset(loaded, _folder, _folder);
        Assert.Equal((nameof(ConversionOperation.BurstPdf), (int?)70, (bool?)true), (task.Operation, task.JpegQuality, task.UseWorker));
        Assert.Equal(_folder, task.OutputDirectory);
    }

    [Fact]
    public void FilterPreviewShowsEachCandidateWithItsDecision()
    {
        // Three candidates with one failing reason each: keep.pdf passes every filter, skip-me.pdf
        // matches the exclude pattern because "??" covers exactly "me", and empty.pdf is below
        // MinimumBytes of 1.
        Write("in/keep.pdf", "%PDF");
        Write("in/skip-me.pdf", "%PDF");
        Write("in/empty.pdf", "");
        var spec = new WatchedFolderSpec
        {
            InputDirectory = Path.Combine(_folder, "in"), OutputDirectory = Path.Combine(_folder, "out"),
            Task = new ConversionTaskSpec { Operation = nameof(ConversionOperation.BurstPdf) },
            Filters = new WatchedFolderFilters { IncludeNames = ["*.PDF"], ExcludeNames = ["skip-??.pdf"], MinimumBytes = 1 }
        };

        var preview = WatchedFolderFilterPolicy.Preview(spec);

        // All three files are counted as candidates, including those that fail a filter; each one
        // carries its own Matches decision.
        Assert.Equal(3, preview.CandidateCount);
        Assert.False(preview.Partial);
        Assert.Equal(new[] { "keep.pdf" }, preview.Items.Where(item => item.Matches).Select(item => item.RelativePath));
        // The file holds the four characters "%PDF", so the reported size is 4 bytes.
        Assert.Equal(4, preview.Items.Single(item => item.Matches).Bytes);
    }

    [Fact]
    public void WeeklyScheduleIsDueOnTheNextSameWeekdayStrictlyAfter()
    {
        var due = new DateTimeOffset(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);
        var definition = new DesktopScheduleDefinition(Guid.NewGuid().ToString("N"), "weekly", Path.Combine(_folder, "t.json"),
            due, 60, new DesktopScheduleRecurrence("Weekly", "UTC"));

        // Asked from three days before the due time, the next occurrence is the due time itself.
        Assert.Equal(due, DesktopScheduleCalendar.Next(definition, due.AddDays(-3)));
        // Asked at exactly the due time, the result must be strictly later, so it moves on to the
        // same weekday seven days on.
        Assert.Equal(due.AddDays(7), DesktopScheduleCalendar.Next(definition, due));
        // The with-expression copies the definition and changes only the recurrence; "Hourly" is
        // rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => DesktopScheduleCalendar.Next(definition with { Recurrence = new("Hourly", "UTC") }, due));
    }

    [Fact]
    public async Task PipelineResumeReusesTheFinishedStep()
    {
        // Starts behind the licence gate: ConversionPipeline's host authorization callback takes its
        // place, and the executor writes placeholder outputs instead of converting.
        var spec = new ConversionPipelineSpec
        {
            InputFiles = [Write("source.pdf", "%PDF")], OutputDirectory = Path.Combine(_folder, "run"),
            Steps = [new ConversionTaskSpec { Operation = "BurstPdf" }, new ConversionTaskSpec { Operation = "MergePdf" }]
        };
        // calls records each operation that reaches the executor. failMerge makes MergePdf throw
        // during the first run only.
        var calls = new List<string>();
        var failMerge = true;
        // A fake executor that writes its outputs into the request's output directory and returns
        // their paths: two pages for BurstPdf and one merged file for MergePdf.
        ConversionExecutor executor = (request, _, _) =>
        {
            calls.Add(request.Operation.ToString());
            if (request.Operation == ConversionOperation.MergePdf && failMerge) throw new InvalidDataException("merge failed");
            string[] outputs = request.Operation == ConversionOperation.BurstPdf ? ["p1.pdf", "p2.pdf"] : ["merged.pdf"];
            Directory.CreateDirectory(request.OutputDirectory);
            foreach (var name in outputs) File.WriteAllText(Path.Combine(request.OutputDirectory, name), "%PDF " + name);
            return Task.FromResult(new ConversionResult(true, outputs.Select(name => Path.Combine(request.OutputDirectory, name)).ToArray(), []));
        };

        // First run: BurstPdf succeeds, then MergePdf throws, so the pipeline ends Failed after
        // storing the first step's result.
        var first = await ConversionPipeline.RunAsync(spec, executor: executor, authorize: _ => { });
        failMerge = false;
        // Clearing calls leaves only what the resumed run executes.
        calls.Clear();
        // With the same spec and resume enabled, the finished BurstPdf step is taken from the
        // checkpoint instead of being run again.
        var resumed = await ConversionPipeline.RunAsync(spec, executor: executor, authorize: _ => { }, resume: true);

        Assert.Equal("Failed", first.Status);
        Assert.Equal("Succeeded", resumed.Status);
        Assert.True(resumed.Steps[0].Reused);
        // Only MergePdf reached the executor, which proves the first step was reused.
        Assert.Equal(new[] { "MergePdf" }, calls);
    }

    [Fact]
    public void CleanupPreviewKeepsEverythingUnlessEnabledAndOldEnough()
    {
        var output = Path.Combine(_folder, "run");
        var spec = new ConversionPipelineSpec
        {
            InputFiles = [Write("source.pdf", "%PDF")], OutputDirectory = output,
            Steps = [new ConversionTaskSpec { Operation = "BurstPdf" }, new ConversionTaskSpec { Operation = "MergePdf" }]
        };
        // Builds a succeeded checkpoint step whose output sits in a "step-NN-Operation" folder and
        // is backdated ten days. The recorded SHA256 hash and length are taken from the written
        // file, so they match what is on disk.
        PipelineStepCheckpoint Step(int sequence, string operation)
        {
            // The ":00" format pads the sequence to two digits, so step 1 writes
            // "run/step-01-BurstPdf/out.pdf".
            var file = Write($"run/step-{sequence:00}-{operation}/out.pdf", "%PDF" + sequence);
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-10));
            return new PipelineStepCheckpoint
            {
                Sequence = sequence, Status = "Succeeded", Inputs = [],
                Result = new PipelineStepResult(sequence, operation, "Succeeded", [file], null, null, null),
                Outputs = [new PipelineStoredOutput(file, new ConversionOutputFingerprint("SHA256",
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))), new FileInfo(file).Length, 1))]
            };
        }
        // A finished checkpoint with both steps and a fingerprint of the real source file, written
        // where the pipeline's output directory is.
        var checkpoint = new PipelineCheckpoint
        {
            Spec = spec, Steps = [Step(1, "BurstPdf"), Step(2, "MergePdf")], Status = "Succeeded",
            SourceFingerprints = [ConversionInputFingerprint.Capture(spec.InputFiles[0])]
        };
        var path = Path.Combine(output, "pipeline-checkpoint.json");
        File.WriteAllText(path, JsonSerializer.Serialize(checkpoint, DesktopTaskImport.JsonOptions));

        // With no policy, the single candidate, the first step's output, is kept by default and
        // nothing is confirmed for deletion. The last step's output is never a candidate here.
        var kept = PipelineIntermediateCleanup.Preview(path);
        Assert.Equal("KeepDefault", Assert.Single(kept.Candidates).Status);
        Assert.Empty(kept.ConfirmedPaths);

        // Cleanup is enabled but needs files older than 30 days; the file is 10 days old, so it is
        // reported as TooRecent.
        var enabled = PipelineIntermediateCleanup.Preview(path, new PipelineCleanupPolicy(true, 30));
        Assert.Equal("TooRecent", Assert.Single(enabled.Candidates).Status);
        // With a 7-day threshold the 10-day-old file qualifies, so its path is confirmed for
        // deletion.
        var eligible = PipelineIntermediateCleanup.Preview(path, new PipelineCleanupPolicy(true, 7));
        Assert.Equal(Path.Combine(output, "step-01-BurstPdf", "out.pdf"), Assert.Single(eligible.ConfirmedPaths));
    }
}
