/*
 * Builds and checks the task groups that feed the mixed queue. FromPreset turns a saved preset
 * into a task spec with no files, filling blank directories from the session. Preview rejects
 * passwords, folder scans, run references and out-of-range settings. It then normalizes and
 * deduplicates the chosen absolute paths, checks that each file exists and suits the operation,
 * and freezes the group into a run. The plan built from that run is checked so that no output
 * overwrites a selected input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>冻结的普通任务组预览：单选文件、禁止目录扫描与历史恢复。</summary>
public sealed record DesktopTaskGroupPreview(DesktopTaskImportGroup Group, ConversionPlan Plan);

public static class DesktopTaskGroupDraft
{
    /// <summary>从本地预设套用当前格式；输出目录/工具目录为空则继承用户明确选择的会话值。</summary>
    public static ConversionTaskSpec FromPreset(ConversionPreset preset, string outputDirectory, string toolsDirectory)
    {
        ConversionPresetTransfer.Validate(preset);
        // The preset is edited as a JSON node: the name is dropped, useWorkerProcess is renamed to
        // useWorker (null if absent), directories are filled and the input list is emptied.
        var node = System.Text.Json.JsonSerializer.SerializeToNode(preset, DesktopTaskImport.JsonOptions)!.AsObject();
        node.Remove("name");
        node["useWorker"] = node["useWorkerProcess"]?.DeepClone();
        node.Remove("useWorkerProcess");
        node["outputDirectory"] = string.IsNullOrWhiteSpace(preset.OutputDirectory) ? outputDirectory : preset.OutputDirectory;
        node["toolsDirectory"] = string.IsNullOrWhiteSpace(preset.ToolsDirectory) ? toolsDirectory : preset.ToolsDirectory;
        // The spec starts with no inputs, since the group's files come later through Preview.
        node["inputFiles"] = new System.Text.Json.Nodes.JsonArray();
        return System.Text.Json.JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(), DesktopTaskImport.JsonOptions)!;
    }

    /// <summary>组编辑器契约：显式选择的文件，按相对目录映射到组输出根。</summary>
    public static DesktopTaskGroupPreview Preview(ConversionTaskSpec task, IReadOnlyList<QueueSnapshotItem> items, CancellationToken token = default)
    {
        // A group must hold between 1 and 10000 files.
        if (items.Count is < 1 or > 10000)
        {
            throw new InvalidDataException(UiText.T("每组须明确选择1～10000个输入文件。"));
        }
        if (!string.IsNullOrEmpty(task.InputPassword) || !string.IsNullOrEmpty(task.OwnerPassword) || !string.IsNullOrEmpty(task.UserPassword))
        {
            throw new InvalidDataException(UiText.T("组配置不保存密码，请在混合队列的内存密码框中填写。"));
        }
        // Only an explicit, fully expanded task is accepted: folder input, preset references,
        // retry or resume sources, dry run and stop-on-error are all refused.
        if (task.InputFolder is not null || task.PresetName is not null || task.RetryFailedSource is not null || task.RetryLowQualitySource is not null || task.ResumeSource is not null || task.DryRun == true || task.StopOnError == true)
        {
            throw new InvalidDataException(UiText.T("组编辑需要明确文件及已展开参数，不接受目录扫描或运行引用。"));
        }
        // Null values pass, because a null never matches these relational patterns; Freeze later
        // treats them as 1 concurrency and 0 retries.
        if (task.MaxConcurrency is < 1 or > 16 || task.TransientRetries is < 0 or > 3)
        {
            throw new InvalidDataException(UiText.T("并发须为1～16，瞬态重试须为0～3。"));
        }
        var frozenTask = System.Text.Json.JsonSerializer.Deserialize<ConversionTaskSpec>(
            System.Text.Json.JsonSerializer.Serialize(task, DesktopTaskImport.JsonOptions),
            DesktopTaskImport.JsonOptions)!;
        var snapshot = new List<QueueSnapshotItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            token.ThrowIfCancellationRequested();
            // Rooted paths with short roots are refused, e.g. \docs\a.docx has root \ of length 1,
            // while C:\docs\a.docx has root C:\ of length 3.
            if (item is null || string.IsNullOrWhiteSpace(item.Path) || !Path.IsPathRooted(item.Path)
                || (Path.GetPathRoot(item.Path)?.Length ?? 0) < 3)
            {
                throw new InvalidDataException(UiText.T("请选择完整路径的输入文件。"));
            }
            var canonical = Path.GetFullPath(item.Path);
            // Duplicates are judged after normalization and ignoring case; the same file may still
            // appear in another group.
            if (!seen.Add(canonical))
            {
                throw new InvalidDataException(UiText.T("同一组不能重复选择相同输入；可在不同组使用同一原件。"));
            }
            // Snapshot items keep their other fields and take the normalized path.
            snapshot.Add(item with { Path = canonical });
        }
        var request = frozenTask.ToRequest(snapshot.Select(item => item.Path).ToArray());
        ConversionRequestBoundaryValidator.Validate(request);
        ConversionRequestValidator.ValidateImagePdfLayout(request);
        // Each file must exist on disk now and match the operation's accepted file types.
        var accepts = OperationInputFilters.CreateFilePredicate(request.Operation);
        foreach (var item in snapshot)
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(item.Path) || !accepts(item.Path))
            {
                throw new InvalidDataException(UiText.T("所选文件缺失或类型与操作不匹配，请重新选择。"));
            }
        }
        // The group's spec is rebuilt from the validated request; here a missing worker setting
        // defaults to true.
        var group = new DesktopTaskImportGroup(
            ConversionTaskSpec.FromRequest(
                request,
                frozenTask.UseWorker ?? true,
                frozenTask.MaxConcurrency ?? 1,
                false,
                false,
                false,
                null,
                true,
                true,
                frozenTask.TransientRetries ?? 0,
                frozenTask.ConsecutiveFailureLimit ?? 0),
            new List<QueueSnapshotItem>(snapshot).AsReadOnly());
        // Freezing without passwords is enough to build the output plan for preview.
        var run = DesktopMixedTaskRun.Freeze(group);
        var plan = ConversionPlanBuilder.Build(run.Request, run.Inputs);
        // Outputs are compared to this group's own inputs only; RunAsync repeats the check across
        // all groups.
        if (plan.Items.SelectMany(item => item.Outputs).Any(output => seen.Contains(Path.GetFullPath(output.Path))))
        {
            throw new InvalidDataException(UiText.T("组输出不能覆盖所选输入原件。"));
        }
        token.ThrowIfCancellationRequested();
        return new DesktopTaskGroupPreview(group, plan);
    }
}
