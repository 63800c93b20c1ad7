using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>
/// The resumable state of a pipeline run, kept as pipeline-checkpoint.json in its output folder.
/// </summary>
public sealed class PipelineCheckpoint
{
    public int SchemaVersion { get; set; } = 1;
    public ConversionPipelineSpec Spec { get; set; } = new();
    public IReadOnlyList<PipelineStepCheckpoint> Steps { get; set; } = Array.Empty<PipelineStepCheckpoint>();
    public IReadOnlyList<ConversionInputFingerprint> SourceFingerprints { get; set; } = Array.Empty<ConversionInputFingerprint>();
    public IReadOnlyList<string> AttemptReports { get; set; } = Array.Empty<string>();
    public string Status { get; set; } = "Running";
    public DateTimeOffset UpdatedUtc { get; set; }
}

/// <summary>
/// One step's record: whether passwords were present (never their values), the definition it ran
/// with, its inputs, and the fingerprinted outputs of a succeeded run.
/// </summary>
public sealed class PipelineStepCheckpoint
{
    public int Sequence { get; set; }
    public string Status { get; set; } = "Pending";
    public SecretPresenceOverride Presence { get; set; } = new(false, false, false);
    public string? DefinitionFingerprint { get; set; }
    public PipelineStepResult? Result { get; set; }
    public IReadOnlyList<ConversionInputFingerprint> Inputs { get; set; } = Array.Empty<ConversionInputFingerprint>();
    public IReadOnlyList<PipelineStoredOutput> Outputs { get; set; } = Array.Empty<PipelineStoredOutput>();
}

internal sealed partial class PipelineCheckpointSession
{
    /// <summary>
    /// Leases the checkpoint for the run. A resume keeps the step records of the saved checkpoint
    /// when it has the same inputs and step count, under the current spec, so Reuse compares each
    /// step's saved definition with the current one; otherwise every step starts empty.
    /// </summary>
    public PipelineCheckpointSession(ConversionPipelineSpec spec, bool resume)
    {
        _path = PipelineCheckpointStore.GetPath(spec);
        _resume = resume;
        _reusedOutputLeases = new List<FileStream>();
        _lease = BatchCheckpointStore.AcquireLease(_path);
        try
        {
            PipelineCheckpoint? saved = null;
            if (resume && File.Exists(_path))
            {
                saved = PipelineCheckpointStore.Load(_path);
                if (saved.Steps.Count != spec.Steps.Count
                    || !saved.Spec.InputFiles.Select(Path.GetFullPath).SequenceEqual(spec.InputFiles.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase))
                {
                    _invalidated = "CheckpointDoesNotMatch";
                    saved = null;
                }
            }
            else if (resume) _invalidated = "NoCheckpoint";
            _canReuse = saved is not null;
            _checkpoint = new PipelineCheckpoint
            {
                Spec = spec,
                Steps = saved?.Steps.ToArray() ?? spec.Steps.Select((_, index) => new PipelineStepCheckpoint { Sequence = index + 1 }).ToArray(),
                SourceFingerprints = spec.InputFiles.Select(ConversionInputFingerprint.Capture).ToArray(),
                AttemptReports = saved?.AttemptReports ?? Array.Empty<string>(),
                Status = "Running"
            };
            Save();
        }
        catch
        {
            _lease.Dispose();
            throw;
        }
    }
}
