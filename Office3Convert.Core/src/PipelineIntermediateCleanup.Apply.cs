using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>
/// Intermediate files are the outputs of steps that a later step reads. Sources and the outputs
/// of final steps are never candidates; with the default policy every file is kept.
/// </summary>
public static partial class PipelineIntermediateCleanup
{
    private static PreviewState PreviewLeased(string path, PipelineCleanupPolicy policy, CancellationToken token)
    {
        var checkpoint = PipelineCheckpointStore.Load(path);
        var checkpointSha256 = ConversionInputFingerprint.Capture(path).Sha256;
        var spec = checkpoint.Spec;
        bool Intermediate(int index) => spec.Routes is null
            ? index < spec.Steps.Count - 1
            : spec.Routes.Any(route => route.SourceStep == index + 1);
        // Sources and final outputs are protected by path and by file identity, so a hard link
        // to one of them under an intermediate name is kept too.
        var protectedPaths = spec.InputFiles.Select(Path.GetFullPath)
            .Concat(checkpoint.Steps.Where((_, index) => !Intermediate(index)).SelectMany(step => step.Outputs).Select(output => Path.GetFullPath(output.Path)))
            .ToArray();
        var protectedIdentities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in protectedPaths.Where(File.Exists)) protectedIdentities.Add(OwnedIntermediateFile.Identity(item));
        var cutoff = DateTime.UtcNow.AddDays(-policy.MinimumAgeDays);
        var candidates = new List<PipelineCleanupCandidate>();
        for (var index = 0; index < checkpoint.Steps.Count; index++)
        {
            if (!Intermediate(index)) continue;
            foreach (var output in checkpoint.Steps[index].Outputs)
            {
                token.ThrowIfCancellationRequested();
                var file = Path.GetFullPath(output.Path);
                var exists = File.Exists(file);
                string status = Directory.Exists(file) ? "ProtectedDirectory"
                    : !exists ? "Missing"
                    : protectedPaths.Contains(file, StringComparer.OrdinalIgnoreCase) || protectedIdentities.Contains(OwnedIntermediateFile.Identity(file)) ? "ProtectedSourceOrOutput"
                    : !ConversionOutputFingerprintFactory.Matches(file, output.Fingerprint) ? "ChangedKeep"
                    : !policy.Enabled ? "KeepDefault"
                    : File.GetLastWriteTimeUtc(file) > cutoff ? "TooRecent"
                    : "Eligible";
                candidates.Add(new PipelineCleanupCandidate(index + 1, file, exists ? new FileInfo(file).Length : 0, status, output.Fingerprint));
            }
        }
        var planStatus = checkpoint.Status == "Running" ? "ProtectedActiveOrUnwritable" : policy.Enabled ? "Previewed" : "KeepAll";
        if (planStatus == "ProtectedActiveOrUnwritable")
            candidates = candidates.Select(candidate => candidate with { Status = candidate.Status == "Eligible" ? "ProtectedActive" : candidate.Status }).ToList();
        var plan = new PipelineCleanupPlan(1, path, checkpointSha256, policy, planStatus, candidates,
            candidates.Where(candidate => candidate.Status == "Eligible").Select(candidate => candidate.Path).ToArray());
        return new PreviewState(plan, checkpoint, protectedIdentities);
    }

    /// <summary>
    /// Deletes the plan's confirmed files that are still eligible in a fresh preview of the same,
    /// unchanged checkpoint, and writes an audit beside the checkpoint.
    /// </summary>
    public static PipelineCleanupResult Apply(PipelineCleanupPlan plan, CancellationToken token = default)
    {
        if (plan.SchemaVersion != 1 || plan.CheckpointSha256 is null || plan.Policy is null || !plan.Policy.Enabled
            || plan.ConfirmedPaths is null || plan.ConfirmedPaths.Count == 0)
            throw new InvalidDataException(UiText.T("请先启用清理并预览，确认至少一个可清理文件。"));
        ValidatePolicy(plan.Policy);
        var path = Path.GetFullPath(plan.CheckpointPath);
        if (Path.GetFileName(path) != "pipeline-checkpoint.json")
            throw new InvalidDataException(UiText.T("请选择既有流程pipeline-checkpoint.json。"));
        OwnedIntermediateFile.RejectReparse(path);
        using var lease = BatchCheckpointStore.AcquireLease(path);
        var current = PreviewLeased(path, plan.Policy, token);
        if (current.Plan.CheckpointSha256 != plan.CheckpointSha256)
            throw new IOException(UiText.T("流程检查点在预览后发生变化，请重新预览。"));
        var cutoff = DateTime.UtcNow.AddDays(-plan.Policy.MinimumAgeDays);
        var items = new List<PipelineCleanupItem>();
        foreach (var confirmed in plan.ConfirmedPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            var previewed = plan.Candidates.FirstOrDefault(candidate => string.Equals(candidate.Path, confirmed, StringComparison.OrdinalIgnoreCase));
            var now = current.Plan.Candidates.FirstOrDefault(candidate => string.Equals(candidate.Path, confirmed, StringComparison.OrdinalIgnoreCase));
            if (previewed is null || now is null || previewed.Status != "Eligible" || now.Status != "Eligible" || previewed.Fingerprint != now.Fingerprint)
            {
                items.Add(new PipelineCleanupItem(confirmed, "SkippedChanged", 0));
                continue;
            }
            try
            {
                OwnedIntermediateFile.Remove(now.Path, ConversionPipeline.StepDirectory(current.Checkpoint.Spec, now.Step - 1),
                    now.Fingerprint, current.ProtectedIdentities, cutoff, token);
                items.Add(new PipelineCleanupItem(now.Path, "Deleted", now.Bytes));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                items.Add(new PipelineCleanupItem(now.Path, "Failed", 0));
            }
        }
        var status = items.All(item => item.Status == "Deleted") ? "Completed" : "Partial";
        var audit = Path.Combine(Path.GetDirectoryName(path)!, "pipeline-cleanup-" + Guid.NewGuid().ToString("N") + ".json");
        AtomicFile.WriteAllText(audit, JsonSerializer.Serialize(new { schemaVersion = 1, appliedUtc = DateTimeOffset.UtcNow, plan, status, items }, Json));
        return new PipelineCleanupResult(status, items, audit);
    }
}
