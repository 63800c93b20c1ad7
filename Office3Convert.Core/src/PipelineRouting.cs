/*
 * Validates and evaluates conditional routing. Each step reads either the original inputs (source
 * 0) or an earlier step's outputs, optionally filtered by file extension. ValidateRoutes checks
 * the route table; SelectedSteps picks the matching branches, which is only the first match unless
 * the source is a fork. Plan walks the steps in order to preview which ones run, giving planned
 * output names to steps that feed later routes. ValidateRequest checks each selected step's
 * request.
 */
namespace Office3Convert.Core;
public static class PipelineRouting
{
    internal static void ValidateRoutes(ConversionPipelineSpec spec)
    {
        var routes = spec.Routes;
        // Reparse points are rejected before canonicalizing, so the output root and the inputs are
        // compared as real locations; an original input under the output root is refused.
        OwnedIntermediateFile.RejectReparse(spec.OutputDirectory); var output = WatchedFolderGroupStore.CanonicalDirectory(spec.OutputDirectory);
        foreach (var input in spec.InputFiles)
        {
            OwnedIntermediateFile.RejectReparse(input);
            if (PipelineCheckpointStore.IsUnder(output, OwnedIntermediateFile.CanonicalFile(input))) throw new InvalidDataException(UiText.T("条件流程原始输入必须位于流程输出根之外，避免后续分支覆盖原件。"));
        }
        if (routes.Count != spec.Steps.Count) throw new InvalidDataException(UiText.T("每个条件流程步骤需要一条对应路线。"));
        var forks = spec.ForkSources;
        // When ForkSources is given, it needs 1 to 20 distinct sources. Each source must be 0 or
        // an existing step, and at least two routes must read from it.
        if (forks is not null && (forks.Count is < 1 or > 20 || forks.Distinct().Count() != forks.Count || forks.Any(source => source < 0 || source >= spec.Steps.Count || routes.Count(route => route is not null && route.SourceStep == source) < 2)))
            throw new InvalidDataException(UiText.T("多输出来源须明确选择，编号不重复，且每个来源至少有两个后续分支。"));
        for (var i = 0; i < routes.Count; i++)
        {
            var route = routes[i];
            // The route at index i belongs to step i+1, so a source of at most i means 0 or an
            // earlier step. There may be at most 16 distinct extensions, each a "." followed by 1
            // to 11 letters or digits.
            if (route is null || route.SourceStep < 0 || route.SourceStep > i || route.InputExtensions is null || route.InputExtensions.Count > 16 || route.InputExtensions.Any(extension => extension is null || extension.Length is < 2 or > 12 || extension[0] != '.' || extension.Skip(1).Any(c => !char.IsLetterOrDigit(c))) || route.InputExtensions.Distinct(StringComparer.OrdinalIgnoreCase).Count() != route.InputExtensions.Count) throw new InvalidDataException(UiText.T("来源只能是0（原始输入）或前面的步骤；条件最多16个明确扩展名，禁止循环或悬空引用。"));
            // For a non-fork source the first matching route wins, so an unconditional route must
            // be the last one from that source; otherwise it would shadow every route after it.
            if (!IsFork(spec, route.SourceStep) && route.InputExtensions.Count == 0 && routes.Skip(i + 1).Any(other => other is not null && other.SourceStep == route.SourceStep)) throw new InvalidDataException(UiText.T("同一来源的无条件分支只能放在最后，避免遮蔽后续规则。"));
        }
    }
    public static int? Select(ConversionPipelineSpec spec, int sourceStep, IReadOnlyList<string> inputs)
    {
        var selected = SelectedSteps(spec, sourceStep, inputs);
        return selected.Count == 0 ? null : selected[0];
    }

    public static bool IsFork(ConversionPipelineSpec spec, int sourceStep) => spec.ForkSources?.Contains(sourceStep) == true;

    /// <summary>
    /// A route matches when it has no extensions or when every input's extension is in its list,
    /// case-insensitively; for example, inputs a.docx and b.pdf do not match a route with only
    /// .docx. It returns 1-based step numbers and returns none for empty inputs.
    /// </summary>
    public static IReadOnlyList<int> SelectedSteps(ConversionPipelineSpec spec, int sourceStep, IReadOnlyList<string> inputs)
    {
        if (inputs.Count == 0) return Array.Empty<int>();
        var selected = spec.Routes.Select((route, index) => (route, index)).Where(pair => pair.route.SourceStep == sourceStep && (pair.route.InputExtensions.Count == 0 || inputs.All(path => pair.route.InputExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)))).Select(pair => pair.index + 1);
        return [.. IsFork(spec, sourceStep) ? selected : selected.Take(1)];
    }

    public static IReadOnlyList<PipelineRoutePlan> Plan(ConversionPipelineSpec spec, Action<ConversionRequest>? authorize = null)
    {
        ConversionPipeline.ValidateStructure(spec);
        if (spec.Routes is null) throw new InvalidDataException(UiText.T("条件预览需要schema 2或3路线。"));
        if (spec.InputFiles.Any(path => !File.Exists(path))) throw new FileNotFoundException(UiText.T("条件流程来源不存在。"));
        // Outputs are keyed by step number, with 0 holding the original inputs.
        var outputs = new Dictionary<int, IReadOnlyList<string>> { [0] = spec.InputFiles }; var rows = new List<PipelineRoutePlan>();
        for (var index = 0; index < spec.Steps.Count; index++)
        {
            var route = spec.Routes[index]; var hasInputs = outputs.TryGetValue(route.SourceStep, out var inputs); var selected = hasInputs ? SelectedSteps(spec, route.SourceStep, inputs!) : []; var match = selected.Contains(index + 1);
            // A step that is not selected records which step won its source; this is null for a
            // fork or when nothing matched.
            int? normalNext = match ? index + 1 : IsFork(spec, route.SourceStep) || selected.Count == 0 ? null : selected[0];
            // A step whose source has no recorded outputs is SkippedDependency; one whose source
            // has outputs but which was not selected is SkippedBranch.
            rows.Add(new(index + 1, route.SourceStep, normalNext, match ? "Selected" : hasInputs ? "SkippedBranch" : "SkippedDependency", IsFork(spec, route.SourceStep)));
            if (!match) continue;
            var request = spec.Steps[index].ToRequest(inputs!.ToArray(), ConversionPipeline.StepDirectory(spec, index));
            ValidateRequest(request, index + 1, route.SourceStep == 0);
            authorize?.Invoke(request);
            // Only steps that later routes read from get outputs, named planned-0, planned-1 and
            // so on from the operation's output extensions, so downstream branches can match on
            // extension without running anything.
            if (spec.Routes.Any(child => child.SourceStep == index + 1)) outputs[index + 1] = ConversionPipeline.OutputExtensions(request.Operation).Select((extension, n) => Path.Combine(request.OutputDirectory, $"planned-{n}{extension}")).ToArray();
        }
        // The preview fails when no step at all was selected.
        return rows.Any(row => row.Status == "Selected") ? rows : throw new InvalidDataException(UiText.T("没有分支匹配整个输入组的文件类型，尚未执行。"));
    }

    /// <summary>
    /// Checks the request against the boundary and image-PDF layout validators, then checks that
    /// every input passes the operation's file filter. A merge over original inputs needs two
    /// files, and the operation must be available with the detected tools, or NotSupportedException
    /// is thrown.
    /// </summary>
    internal static void ValidateRequest(ConversionRequest request, int step, bool original)
    {
        ConversionRequestBoundaryValidator.Validate(request);
        ConversionRequestValidator.ValidateImagePdfLayout(request);
        if (request.InputFiles.Any(path => !OperationInputFilters.CreateFilePredicate(request.Operation)(path))) throw new InvalidDataException(UiText.F($"步骤{step}不接受所选来源的类型。"));
        if (original && request.Operation == ConversionOperation.MergePdf && request.InputFiles.Count < 2) throw new InvalidDataException(UiText.T("PDF合并至少需要两个明确输入。"));
        var reason = new CapabilityDetector().Detect(AppContext.BaseDirectory, request.ToolsDirectory).GetUnavailableReason(request.Operation);
        if (reason is not null) throw new NotSupportedException(UiText.F($"步骤{step}：{reason}"));
    }
}
