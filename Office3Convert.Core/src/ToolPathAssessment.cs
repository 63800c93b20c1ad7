/*
 * Immutable result record: path lengths, optional limit, compatibility flag and blocking issue.
 */
namespace Office3Convert.Core
{
    public sealed record ToolPathAssessment(int PathLength, int ProjectedToolPathLength, int? ToolPathLimit, bool IsCompatible, string BlockingIssue);
}
