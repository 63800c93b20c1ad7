/*
 * Saves and checks a JSON checkpoint for a multi-step conversion pipeline, so that a later run can
 * reuse the results of earlier steps. PipelineCheckpointStore finds the checkpoint in the output
 * directory. It loads the checkpoint with size, schema and structure checks, and hashes each
 * step's definition. A session then tracks each step: Reuse decides whether a stored result still
 * holds, Begin marks a step Running, End or RecordSkip records how it ended, and Finish closes the
 * attempt. Each of these state changes writes the whole checkpoint back to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>
/// Pairs an output's full path with the fingerprint taken when the step succeeded.
/// </summary>
public sealed record PipelineStoredOutput(string Path, ConversionOutputFingerprint Fingerprint);

public static class PipelineCheckpointStore
{
    /// <summary>
    /// The checkpoint name is fixed inside the full output directory. Load compares against this
    /// path, so a checkpoint copied elsewhere is rejected.
    /// </summary>
    public static string GetPath(ConversionPipelineSpec spec) => Path.Combine(Path.GetFullPath(spec.OutputDirectory), "pipeline-checkpoint.json");

    public static PipelineCheckpoint Load(string path)
    {
        path = Path.GetFullPath(path);
        // The size is checked before reading, so a huge file is never loaded into memory.
        // FileInfo.Length throws if the file does not exist.
        if (new FileInfo(path).Length > 10L*1024L*1024L) throw new InvalidDataException("Pipeline checkpoint exceeds 10 MiB.");
        var checkpoint = JsonSerializer.Deserialize<PipelineCheckpoint>(File.ReadAllText(path), DesktopTaskImport.JsonOptions) ?? throw new InvalidDataException("Empty pipeline checkpoint.");
        if (checkpoint.SchemaVersion != 1 || checkpoint.Spec is null || checkpoint.Steps is null || checkpoint.SourceFingerprints is null || checkpoint.AttemptReports is null) throw new InvalidDataException("Invalid pipeline checkpoint.");
        ConversionPipeline.ValidateStructure(checkpoint.Spec);
        // The counts must agree with the saved spec: a spec with 3 inputs and 2 steps needs
        // exactly 3 source fingerprints and 2 step entries.
        if (!BatchCheckpointStore.PathsEqual(path, GetPath(checkpoint.Spec)) || checkpoint.SourceFingerprints.Count != checkpoint.Spec.InputFiles.Count || checkpoint.Steps.Count != checkpoint.Spec.Steps.Count || checkpoint.SourceFingerprints.Any(item => item is null)) throw new InvalidDataException("Pipeline checkpoint location or structure does not match its saved parameters.");
        for (var i = 0; i < checkpoint.Steps.Count; i++)
        {
            var step = checkpoint.Steps[i];
            // Sequence is 1-based, so the entry at index 0 must say 1. Each step may list at most
            // 10,000 outputs.
            if (step is null || step.Sequence != i+1 || step.Inputs is null || step.Outputs is null || step.Presence is null || step.Outputs.Count > 10_000 || step.Inputs.Any(item => item is null)) throw new InvalidDataException("Invalid pipeline checkpoint step.");
            var directory = ConversionPipeline.StepDirectory(checkpoint.Spec, i);
            if (step.Outputs.Any(output => output is null || output.Fingerprint is null || !IsUnder(directory, output.Path))) throw new InvalidDataException("Checkpoint outputs must remain inside their step directory.");
            // For a succeeded step, the result's output files, made into full paths, must equal
            // the stored output paths in the same order, ignoring case.
            if (step.Result is not null && (step.Result.Sequence != i+1 || !string.Equals(step.Result.Operation, checkpoint.Spec.Steps[i].Operation, StringComparison.OrdinalIgnoreCase) || step.Result.Status != step.Status || step.Result.OutputFiles is null || (step.Status == "Succeeded" && !step.Result.OutputFiles.Select(Path.GetFullPath).SequenceEqual(step.Outputs.Select(output=>output.Path), StringComparer.OrdinalIgnoreCase)))) throw new InvalidDataException("Checkpoint step result does not match its captured outputs.");
            // When routes are defined, each recorded result must carry a route whose source step
            // matches the spec's route at the same index.
            if (checkpoint.Spec.Routes is not null && step.Result is not null && (step.Result.Route is null || step.Result.Route.SourceStep != checkpoint.Spec.Routes[i].SourceStep)) throw new InvalidDataException("Checkpoint route trace differs from its definition.");
        }
        return checkpoint;
    }

    /// <summary>
    /// Trailing separators are trimmed, so "C:\out\" and "C:\out" match. The separator is added
    /// before StartsWith, so "C:\out2\a" is not treated as inside "C:\out". Comparison ignores
    /// case.
    /// </summary>
    internal static bool IsUnder(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(path);
        return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the hex SHA-256 of the step's JSON joined with the watermark image and OCR workspace
    /// fingerprints, so a change to any of these changes the hash.
    /// </summary>
    internal static string Definition(ConversionTaskSpec step)
    {
        using var sha = SHA256.Create();
        return PlatformCompatibility.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(step, DesktopTaskImport.JsonOptions) + PdfWatermarkPolicy.ImageFingerprint(step.PdfWatermarkOptions) + PerPageOcrPolicy.WorkspaceFingerprint(step.PerPageOcrOptions))));
    }

    /// <summary>
    /// Adds the serialized routes, and the fork sources when present, unhashed after the step hash.
    /// Any routing change therefore alters every step's definition string.
    /// </summary>
    internal static string Definition(ConversionPipelineSpec spec, int index)
        => Definition(spec.Steps[index]) + "|" + JsonSerializer.Serialize(spec.Routes, DesktopTaskImport.JsonOptions) + (spec.ForkSources is null ? "" : "|" + JsonSerializer.Serialize(spec.ForkSources, DesktopTaskImport.JsonOptions));

    internal static PipelineCheckpointSession Open(ConversionPipelineSpec spec, bool resume) => new(spec, resume);
}

internal sealed partial class PipelineCheckpointSession : IDisposable
{
    private readonly string _path;
    private readonly FileStream _lease;
    /// <summary>
    /// Read handles on reused outputs, kept open until Dispose. With FileShare.Read, other writers
    /// are denied while they are open.
    /// </summary>
    private readonly List<FileStream> _reusedOutputLeases;
    private readonly PipelineCheckpoint _checkpoint;
    /// <summary>
    /// Once false, Reuse stops checking stored steps and returns the resume reason instead.
    /// </summary>
    private bool _canReuse;
    private readonly bool _resume;
    /// <summary>
    /// The first invalidation reason. Later steps report it instead of a generic one.
    /// </summary>
    private string? _invalidated;
    public string? DecisionReason { get; private set; }
    /// <summary>
    /// The reasons are checked in order. If the step is not succeeded or has no result, it gives
    /// IncompleteStep. If the fingerprint differs, DefinitionChanged. If the input count, full path
    /// order or current contents differ, InputChanged. If there are no outputs, NoVerifiedOutputs.
    /// When reuse is already off, a resume run gets _invalidated or PriorStepChanged, and a fresh
    /// run gets FreshRun.
    /// </summary>
    public PipelineStepResult? Reuse(int index, IReadOnlyList<string> inputs)
    {
        var old = _checkpoint.Steps[index];
        var reason = _canReuse ? old.Status != "Succeeded" || old.Result is null ? "IncompleteStep" : old.DefinitionFingerprint != (_checkpoint.Spec.Routes is null ? PipelineCheckpointStore.Definition(_checkpoint.Spec.Steps[index]) : PipelineCheckpointStore.Definition(_checkpoint.Spec, index)) ? "DefinitionChanged" : old.Inputs.Count != inputs.Count || !old.Inputs.Select(item=>item.Path).SequenceEqual(inputs.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase) || old.Inputs.Any(item=>!item.MatchesCurrent()) ? "InputChanged" : old.Outputs.Count == 0 ? "NoVerifiedOutputs" : null : _resume ? _invalidated ?? "PriorStepChanged" : "FreshRun";
        // Without fork sources, the first step that cannot be reused turns off reuse for all later
        // steps. With fork sources, each branch step is judged on its own.
        if (reason is not null) {DecisionReason = reason; if (_checkpoint.Spec.ForkSources is null) {_invalidated ??= "PriorStepChanged"; _canReuse = false;} return null;}
        // If any file is missing, locked or unreadable, the handles opened so far are released.
        // The step then reports OutputMissingOrChanged with the same invalidation as above.
        var leases = new List<FileStream>();
        try {
            foreach (var output in old.Outputs)
            {
                EnsureNoReparse(output.Path);
                // An output may be a file or a directory. A directory expands to every file
                // beneath it, and each file is opened for reading before the fingerprint check.
                foreach (var file in File.Exists(output.Path) ? new[]{output.Path} : Directory.GetFiles(output.Path, "*", SearchOption.AllDirectories)) { EnsureNoReparse(file); leases.Add(new(file, FileMode.Open, FileAccess.Read, FileShare.Read)); }
                if (!ConversionOutputFingerprintFactory.Matches(output.Path, output.Fingerprint)) throw new IOException("Output fingerprint changed.");
            }
            // Handles are kept only after every output has matched.
            _reusedOutputLeases.AddRange(leases);
            DecisionReason = _checkpoint.Spec.ForkSources is null ? "VerifiedCheckpointPrefix" : "VerifiedCheckpointBranch";
            // Returns a copy marked Reused, with the trace's reason replaced by the reuse
            // decision.
            return old.Result! with { Reused = true, Trace = old.Result.Trace is null ? null : old.Result.Trace with { DecisionReason = DecisionReason } };
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { foreach (var item in leases) item.Dispose(); DecisionReason = "OutputMissingOrChanged"; if (_checkpoint.Spec.ForkSources is null) {_invalidated ??= "PriorStepChanged"; _canReuse = false;} return null; }
    }
    public void Begin(int index, ConversionRequest request)
    {
        var old = _checkpoint.Steps[index];
        var presence = SecretPresenceOverride.Capture(request);
        // A password given in the earlier run must be supplied again. For example, if the stored
        // HasOwnerPassword is true and the new request has none, the step throws.
        if ((old.Presence.HasInputPassword && !presence.HasInputPassword) || (old.Presence.HasOwnerPassword && !presence.HasOwnerPassword) || (old.Presence.HasUserPassword && !presence.HasUserPassword)) throw new InvalidOperationException($"Step {index + 1} requires passwords to be entered again.");
        // A step that runs again can produce new outputs, so in a linear pipeline no later step
        // may be reused.
        if (_checkpoint.Spec.ForkSources is null) _canReuse = false;
        var steps = _checkpoint.Steps.ToArray();
        // A fresh entry replaces the old one, dropping its outputs and result. It is saved as
        // Running before the step executes, so an interrupted step later counts as IncompleteStep.
        steps[index] = new PipelineStepCheckpoint { Sequence = index + 1, Status = "Running", Presence = presence, DefinitionFingerprint = _checkpoint.Spec.Routes is null ? PipelineCheckpointStore.Definition(_checkpoint.Spec.Steps[index]) : PipelineCheckpointStore.Definition(_checkpoint.Spec, index), Inputs = request.InputFiles.Select(ConversionInputFingerprint.Capture).ToArray() };
        _checkpoint.Steps = steps;
        Save();
    }
    public void End(int index, PipelineStepResult result)
    {
        var checkpoint = _checkpoint.Steps[index];
        checkpoint.Status = result.Status; checkpoint.Result = result;
        // Outputs are fingerprinted only on success. Other statuses store an empty list.
        checkpoint.Outputs = result.Status == "Succeeded" ? result.OutputFiles.Select(path => new PipelineStoredOutput(Path.GetFullPath(path), ConversionOutputFingerprintFactory.Create(path))).ToArray() : Array.Empty<PipelineStoredOutput>();
        Save();
    }
    public void RecordSkip(int index, PipelineStepResult result)
    {
        var steps = _checkpoint.Steps.ToArray();
        // Keeps the earlier password flags so that a later Begin still demands them.
        steps[index] = new PipelineStepCheckpoint { Sequence = index + 1, Status = result.Status, Result = result, Presence = steps[index].Presence };
        _checkpoint.Steps = steps;
        Save();
    }
    /// <summary>
    /// Adds the report to the earlier ones rather than replacing them.
    /// </summary>
    public void Finish(string status, string report) { _checkpoint.Status = status; _checkpoint.AttemptReports = _checkpoint.AttemptReports.Concat(new[]{report}).ToArray(); Save(); }
    private void Save() { _checkpoint.UpdatedUtc = DateTimeOffset.UtcNow; AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(_checkpoint, new JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true })); }
    /// <summary>
    /// Checks the path and every ancestor up to the root for reparse points, and every subdirectory
    /// when the path is a directory. The IOException it throws, or one from a missing path, is
    /// caught by Reuse.
    /// </summary>
    private static void EnsureNoReparse(string path) { for (var value = Path.GetFullPath(path); !string.IsNullOrEmpty(value); value = Path.GetDirectoryName(value)!) if ((File.GetAttributes(value) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse output cannot be trusted for pipeline resume."); if (Directory.Exists(path)) foreach (var value in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories)) if ((File.GetAttributes(value) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse output cannot be trusted for pipeline resume."); }
    public void Dispose() { foreach (var item in _reusedOutputLeases) item.Dispose(); _lease.Dispose(); }
}

public sealed record PipelineCleanupCandidate(int Step, string Path, long Bytes, string Status, ConversionOutputFingerprint Fingerprint);
/// <summary>
/// Cleanup is off by default, and candidates must be at least 30 days old.
/// </summary>
public sealed record PipelineCleanupPolicy(bool Enabled = false, int MinimumAgeDays = 30);
