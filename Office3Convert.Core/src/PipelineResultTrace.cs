/*
 * Builds, validates and reads the per-step provenance records of a conversion pipeline report.
 * Capture turns a step's inputs and batch result into a trace. The trace links each input to the
 * earlier step output that contains it, and each item output to its fingerprint. Load reads a
 * report from disk and rejects it unless its identity, step order, routes, output locations, input
 * provenance and item mappings all agree. Rows flattens a loaded report into one row per input or
 * output, Attempts lists the earlier report files a checkpoint records, and ResolveExisting maps a
 * row back to a path on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Office3Convert.Core;

public static class PipelineResultTrace
{
    /// <summary>
    /// Walks each input's full path and every parent directory, collecting those that are preceding
    /// outputs. With previousStep 0 the input is its own origin: source 0 and parent equal to
    /// itself. Otherwise it is attributed only when exactly one preceding output contains it. For
    /// example, C:\o\step-01-X\a\b.pdf with preceding output C:\o\step-01-X\a gets source
    /// previousStep and parent ...\a, while zero or two nested matches leave both null.
    /// </summary>
    internal static PipelineStepTrace Capture(
        IReadOnlyList<string> inputs,
        IReadOnlyList<string> preceding,
        int previousStep,
        BatchConversionResult batch,
        string reason)
    {
        // Paths are made full and compared case-insensitively, so relative and absolute spellings
        // of one output still match.
        var precedingPaths = new HashSet<string>(
            preceding.Select(Path.GetFullPath),
            StringComparer.OrdinalIgnoreCase);
        var sources = inputs.Select(path =>
        {
            var full = Path.GetFullPath(path);
            var ancestors = new List<string>();
            // The input itself is tested first, so an input that is exactly a preceding output
            // also matches; the loop ends when GetDirectoryName yields null or empty at the root.
            for (var directory = full;
                 !string.IsNullOrEmpty(directory);
                 directory = Path.GetDirectoryName(directory))
            {
                if (precedingPaths.Contains(directory)) ancestors.Add(directory);
            }
            var matches = ancestors.ToArray();
            return new PipelineInputSource(
                full,
                previousStep == 0
                    ? 0
                    : matches.Length == 1 ? previousStep : null,
                previousStep == 0
                    ? full
                    : matches.Length == 1 ? Path.GetFullPath(matches[0]) : null);
        }).ToArray();
        // Each output takes the fingerprint of the validation result with an equal path, or null
        // when there is none.
        var items = batch.Items.Select(item => new PipelineItemTrace(
            item.Sequence,
            item.Status,
            item.InputFiles.Select(Path.GetFullPath).ToArray(),
            item.OutputFiles.Select(path => new PipelineArtifact(
                Path.GetFullPath(path),
                item.OutputValidationResults.FirstOrDefault(value =>
                    BatchCheckpointStore.PathsEqual(value.Path, path))
                    ?.Fingerprint)).ToArray())).ToArray();
        return new PipelineStepTrace(1, reason, sources, items);
    }
    public static ConversionPipelineResult Load(string path)
    {
        path = Path.GetFullPath(path);
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked before deserializing, so an oversized file is rejected without being
        // parsed.
        if (stream.Length > 10L * 1024 * 1024)
        {
            throw new InvalidDataException("Pipeline report exceeds 10MiB.");
        }
        var result = JsonSerializer.Deserialize<ConversionPipelineResult>(
            stream,
            DesktopTaskImport.JsonOptions)
            ?? throw new InvalidDataException("Empty pipeline report.");
        // The report must name the very file it was loaded from and carry an "N" format GUID (32
        // hex digits with no dashes), and it must have 1 to 20 steps.
        if (!Guid.TryParseExact(result.PipelineId, "N", out _) ||
            !BatchCheckpointStore.PathsEqual(path, result.ReportPath) ||
            result.Steps is null ||
            result.Steps.Count is < 1 or > 20)
        {
            throw new InvalidDataException(
                "Invalid pipeline report identity or steps.");
        }
        var directory = Path.GetDirectoryName(path)!;
        for (var index = 0; index < result.Steps.Count; index++)
        {
            // Steps must be numbered 1..n in list order, and the operation must parse
            // case-insensitively to a defined enum member; IsDefined also rejects numeric strings
            // outside the enum.
            var step = result.Steps[index]!;
            if (step is null ||
                step.Sequence != index + 1 ||
                !Enum.TryParse<ConversionOperation>(
                    step.Operation, true, out var operation) ||
                !Enum.IsDefined(typeof(ConversionOperation), operation) ||
                step.OutputFiles is null ||
                step.OutputFiles.Count > 10000)
            {
                throw new InvalidDataException("Invalid pipeline result step.");
            }
            // A route may take its source only from step 0 or an earlier step; its selected step
            // must lie in range and its reason must come from the fixed set. A succeeded step must
            // have selected itself.
            if (step.Route is { } route &&
                (route.SourceStep < 0 || route.SourceStep > index ||
                 route.SelectedStep is { } selected &&
                     (selected < 1 || selected > result.Steps.Count) ||
                 route.Reason is not ("SourceUnavailable" or
                     "FirstMatchingBranch" or "OtherBranchSelected" or
                     "ForkSelected" or "ConditionNotMatched") ||
                 step.Status == "Succeeded" &&
                 route.SelectedStep != step.Sequence))
            {
                throw new InvalidDataException("Invalid pipeline route trace.");
            }
            // This is the step's own folder beside the report; for example, step 3 with operation
            // MergePdf gives "step-03-MergePdf". Every output must be rooted and lie under it.
            var folder = Path.Combine(
                directory, $"step-{index + 1:00}-{step.Operation}");
            if (step.OutputFiles.Any(output =>
                    string.IsNullOrWhiteSpace(output) ||
                    !Path.IsPathRooted(output) ||
                    !PipelineCheckpointStore.IsUnder(folder, output)))
            {
                throw new InvalidDataException(
                    "Pipeline outputs escaped the step directory.");
            }
            // Steps without a trace are accepted here; Rows shows them with a legacy label.
            if (step.Trace is not { } trace) continue;
            if (trace.SchemaVersion != 1 ||
                trace.Inputs is null || trace.Items is null ||
                trace.Inputs.Count > 10000 || trace.Items.Count > 10000 ||
                !Reasons.Contains(trace.DecisionReason))
            {
                throw new InvalidDataException(
                    "Invalid pipeline trace version or limits.");
            }
            // A source step must be earlier than this step, and any parent output must be rooted.
            if (trace.Inputs.Any(input =>
                    input is null || !Path.IsPathRooted(input.Path) ||
                    input.SourceStep is { } source &&
                        (source < 0 || source >= step.Sequence) ||
                    input.ParentOutput is { } invalid &&
                        !Path.IsPathRooted(invalid)))
            {
                throw new InvalidDataException(
                    "Invalid pipeline input provenance.");
            }
            foreach (var input in trace.Inputs)
            {
                // Source 0 is allowed only when the step reads original inputs, either as the
                // unrouted first step or through a route whose source is 0. Its parent must then
                // equal the input path, which matches what Capture writes when previousStep is 0.
                if (input.SourceStep == 0 &&
                    (((step.Route is null && index != 0) ||
                      (step.Route is not null && step.Route.SourceStep != 0)) ||
                     input.ParentOutput is null ||
                     !BatchCheckpointStore.PathsEqual(
                         input.Path, input.ParentOutput)))
                {
                    throw new InvalidDataException(
                        "Invalid original pipeline source.");
                }
                // A positive source must be the step's expected source: the route's source, or for
                // an unrouted step the previous step, whose sequence equals index. The parent must
                // be one of that step's outputs, and the input must lie under it; an input with a
                // null source passes without these checks.
                if (input.SourceStep is > 0 &&
                    input.SourceStep == (step.Route?.SourceStep ?? index) &&
                    input.ParentOutput is not null &&
                    result.Steps[input.SourceStep.Value - 1].OutputFiles.Contains(
                        input.ParentOutput,
                        StringComparer.OrdinalIgnoreCase) &&
                    PipelineCheckpointStore.IsUnder(
                        input.ParentOutput, input.Path))
                {
                    continue;
                }
                if (input.SourceStep is > 0)
                {
                    throw new InvalidDataException(
                        "Input does not match its preceding output.");
                }
            }
            // Item sequences must be positive and unique, and every path an item reads must be one
            // of the trace's inputs.
            var itemSequences = new HashSet<int>();
            var sourcePaths = new HashSet<string>(
                trace.Inputs.Select(input => input.Path),
                StringComparer.OrdinalIgnoreCase);
            foreach (var item in trace.Items)
            {
                if (item is null ||
                    item.Sequence < 1 ||
                    !itemSequences.Add(item.Sequence) ||
                    item.Inputs is null || item.Outputs is null ||
                    item.Inputs.Count > 10000 || item.Outputs.Count > 10000 ||
                    item.Inputs.Any(input => !sourcePaths.Contains(input)))
                {
                    throw new InvalidDataException(
                        "Invalid pipeline item mapping.");
                }
                foreach (var output in item.Outputs)
                {
                    if (output is null ||
                        !step.OutputFiles.Contains(
                            output.Path, StringComparer.OrdinalIgnoreCase) ||
                        !PipelineCheckpointStore.IsUnder(folder, output.Path))
                    {
                        throw new InvalidDataException(
                            "Invalid pipeline output mapping.");
                    }
                    // A fingerprint needs a known algorithm and a 64-character hex hash (the hex
                    // length of SHA-256). Its byte count must not be negative and its file count
                    // must be at least one.
                    if (output.Fingerprint is { } fingerprint &&
                        (fingerprint.Algorithm is not ("SHA256" or
                             "SHA256-DIRECTORY-V1") ||
                         fingerprint.Hash is not { Length: 64 } ||
                         fingerprint.Hash.Any(c => !Uri.IsHexDigit(c)) ||
                         fingerprint.Bytes < 0 || fingerprint.FileCount < 1))
                    {
                        throw new InvalidDataException(
                            "Invalid pipeline output fingerprint.");
                    }
                }
            }
            // The item outputs, joined in item order, must equal the step's OutputFiles in order
            // and count, so no output can be missing, duplicated or reordered.
            var outputsFromTrace = trace.Items
                .SelectMany(item => item.Outputs!)
                .Select(output => output!.Path);
            if (!outputsFromTrace.SequenceEqual(
                    step.OutputFiles, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Pipeline trace outputs differ from the actual step result.");
            }
        }
        return result;
    }

    /// <summary>
    /// Gives one row per item input and per item output; a step without a trace gives only output
    /// rows, with no item number and no provenance.
    /// </summary>
    public static IReadOnlyList<PipelineArtifactRow> Rows(
        ConversionPipelineResult result)
    {
        var rows = new List<PipelineArtifactRow>();
        foreach (var step in result.Steps)
        {
            if (step.Trace is null)
            {
                foreach (var output in step.OutputFiles)
                {
                    rows.Add(new PipelineArtifactRow(
                        step.Sequence, null, step.Operation, step.Status,
                        step.Reused, "Output (legacy mapping unavailable)",
                        output, null, null, null));
                }
                continue;
            }
            // When the same input path appears more than once, the first entry is used; a path not
            // found gives a row with null provenance.
            var inputsByPath = step.Trace.Inputs
                .GroupBy(input => input.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.OrdinalIgnoreCase);
            foreach (var item in step.Trace.Items)
            {
                foreach (var input in item.Inputs)
                {
                    var source = inputsByPath.TryGetValue(
                        input, out var value) ? value : null;
                    rows.Add(new PipelineArtifactRow(
                        step.Sequence, item.Sequence, step.Operation,
                        item.Status, step.Reused, "Input", input,
                        source?.SourceStep, source?.ParentOutput, null));
                }
                foreach (var output in item.Outputs)
                {
                    rows.Add(new PipelineArtifactRow(
                        step.Sequence, item.Sequence, step.Operation,
                        item.Status, step.Reused, "Output", output.Path,
                        null, null, output.Fingerprint));
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// Each attempt report must be rooted, sit in the checkpoint file's own directory and be named
    /// pipeline-&lt;"N" GUID&gt;; the extension is not checked.
    /// </summary>
    public static IReadOnlyList<string> Attempts(string checkpointPath)
    {
        var paused = PipelineCheckpointStore.Load(checkpointPath);
        if (paused.AttemptReports.Count > 10000)
        {
            throw new InvalidDataException("Too many pipeline attempts.");
        }
        var expectedParent = Path.GetDirectoryName(
            Path.GetFullPath(checkpointPath))!;
        foreach (var report in paused.AttemptReports)
        {
            var name = Path.GetFileNameWithoutExtension(report);
            if (!Path.IsPathRooted(report) ||
                !BatchCheckpointStore.PathsEqual(
                    Path.GetDirectoryName(report), expectedParent) ||
                !name.StartsWith("pipeline-", StringComparison.Ordinal) ||
                !Guid.TryParseExact(name.Substring("pipeline-".Length), "N", out _))
            {
                throw new InvalidDataException(
                    "Invalid historical pipeline report location.");
            }
        }
        return paused.AttemptReports.ToArray();
    }
    public static string ResolveExisting(
        PipelineArtifactRow row, bool folder = false)
    {
        // A missing file or directory throws FileNotFoundException before any attributes are read.
        var path = Path.GetFullPath(row.Path);
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException(
                UiText.T("实际结果已缺失，请核对所选历史尝试或重新运行。"));
        }
        // The path and every ancestor up to the root are checked, so a symbolic link or junction
        // anywhere along it throws.
        for (var candidate = path;
             !string.IsNullOrEmpty(candidate);
             candidate = Path.GetDirectoryName(candidate))
        {
            if ((File.GetAttributes(candidate)
                 & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(
                    UiText.T("结果路径含重解析点，无法可靠定位。"));
            }
        }
        // With folder set, a directory is returned as-is and a file is replaced by its parent
        // directory.
        if (!folder) return path;
        if (!Directory.Exists(path)) return Path.GetDirectoryName(path)!;
        return path;
    }

    /// <summary>
    /// These are the accepted trace DecisionReason values; the comparison is ordinal, so case must
    /// match exactly.
    /// </summary>
    private static readonly HashSet<string> Reasons = new(StringComparer.Ordinal)
    {
        "FreshRun", "SourceChanged", "PriorStepChanged", "IncompleteStep",
        "DefinitionChanged", "InputChanged", "NoVerifiedOutputs",
        "OutputMissingOrChanged", "VerifiedCheckpointPrefix",
        "VerifiedCheckpointBranch"
    };
}
