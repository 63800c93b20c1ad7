/*
 * Defines the records for a cleanup plan, per-path results and pipeline input sources, and builds
 * or reloads plans for a pipeline checkpoint. Preview validates the policy and the path, then
 * holds a lease on the checkpoint for the whole of PreviewLeased, so the plan is built while the
 * file is locked. LoadPlan reads a serialized plan back using the same indented JSON options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Office3Convert.Core;

public sealed record PipelineCleanupPlan(
    int SchemaVersion,
    string CheckpointPath,
    string? CheckpointSha256,
    PipelineCleanupPolicy Policy,
    string Status,
    IReadOnlyList<PipelineCleanupCandidate> Candidates,
    IReadOnlyList<string> ConfirmedPaths);
public sealed record PipelineCleanupItem(
    string Path,
    string Status,
    long Bytes);
public sealed record PipelineCleanupResult(
    string Status,
    IReadOnlyList<PipelineCleanupItem> Items,
    string? AuditPath);
public sealed record PipelineInputSource(string Path, int? SourceStep, string? ParentOutput);

public static partial class PipelineIntermediateCleanup
{
    private static readonly JsonSerializerOptions Json = new(DesktopTaskImport.JsonOptions) { WriteIndented = true };

    private sealed record PreviewState(
        PipelineCleanupPlan Plan,
        PipelineCheckpoint Checkpoint,
        HashSet<string> ProtectedIdentities);

    public static PipelineCleanupPlan Preview(
        string path,
        PipelineCleanupPolicy? policy = null,
        CancellationToken token = default)
    {
        policy ??= new(false, 30);
        ValidatePolicy(policy);
        path = Path.GetFullPath(path);
        OwnedIntermediateFile.RejectReparse(path);
        if (Path.GetFileName(path) != "pipeline-checkpoint.json" || !File.Exists(path))
            throw new InvalidDataException(UiText.T("请选择既有流程pipeline-checkpoint.json。"));
        token.ThrowIfCancellationRequested();
        FileStream lease;
        try { lease = BatchCheckpointStore.AcquireLease(path); }
        catch (BatchCheckpointException)
        {
            // If the lease cannot be taken, Preview returns an empty schema-1 plan with status
            // ProtectedActiveOrUnwritable and no checksum instead of throwing.
            return new(1, path, null, policy, "ProtectedActiveOrUnwritable",
                Array.Empty<PipelineCleanupCandidate>(), Array.Empty<string>());
        }
        // The lease is disposed only after PreviewLeased returns, so the checkpoint stays locked
        // while the plan is computed.
        using (lease) return PreviewLeased(path, policy, token).Plan;
    }
    private static void ValidatePolicy(PipelineCleanupPolicy policy)
    {
        if (policy.MinimumAgeDays is < 1 or > 3650)
            throw new ArgumentException(UiText.T("保留天数须为1～3650，默认保留全部。"));
    }

    public static PipelineCleanupPlan LoadPlan(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The cap of 1,048,576 bytes is checked on the stream length before deserializing, and a
        // JSON null becomes an error rather than a null plan.
        if (stream.Length > 1024 * 1024) throw new InvalidDataException(UiText.T("清理计划超过1MiB。"));
        return JsonSerializer.Deserialize<PipelineCleanupPlan>(stream, Json)
               ?? throw new InvalidDataException(UiText.T("清理计划为空。"));
    }
}
