using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>What happens when fronts and backs have different page counts.</summary>
public enum PdfDuplexTailPolicy
{
    /// <summary>Unequal counts are refused.</summary>
    Reject,
    /// <summary>The pages left over from the longer input follow the interleaved pairs.</summary>
    Append
}

/// <summary>
/// Interleaves two separately scanned inputs (input 1 fronts, input 2 backs) into front, back,
/// front, back. Plan text: <c>duplex:forward|reverse:reject|append</c>; reverse means the backs
/// were scanned last page first.
/// </summary>
public static class PdfDuplexInterleave
{
    private const string Prefix = "duplex:";

    public static bool IsPlan(string plan) => plan is not null && plan.Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>False for any plan that is not a duplex plan; a duplex plan that is malformed throws.</summary>
    public static bool TryParse(string plan, IReadOnlyList<int> pageCounts, out IReadOnlyList<PdfComposedPage> pages)
    {
        pages = Array.Empty<PdfComposedPage>();
        if (!IsPlan(plan)) return false;
        var parts = plan.Trim().Split(':');
        if (parts.Length != 3) throw new ArgumentException(UiText.T("正反交错计划须为duplex:forward|reverse:reject|append。"));
        bool reverse = parts[1].Trim().ToLowerInvariant() switch
        {
            "forward" => false,
            "reverse" => true,
            _ => throw new ArgumentException(UiText.T("正反交错计划须为duplex:forward|reverse:reject|append。"))
        };
        var tail = parts[2].Trim().ToLowerInvariant() switch
        {
            "reject" => PdfDuplexTailPolicy.Reject,
            "append" => PdfDuplexTailPolicy.Append,
            _ => throw new ArgumentException(UiText.T("正反交错计划须为duplex:forward|reverse:reject|append。"))
        };
        pages = Build(pageCounts, reverse, tail);
        return true;
    }

    public static IReadOnlyList<PdfComposedPage> Build(IReadOnlyList<int> pageCounts, bool reverseBacks, PdfDuplexTailPolicy tail)
    {
        if (pageCounts is null || pageCounts.Count != 2 || pageCounts[0] < 1 || pageCounts[1] < 1)
            throw new ArgumentException(UiText.T("正反交错须有两份非空PDF：正面组和反面组。"));
        if (!Enum.IsDefined(typeof(PdfDuplexTailPolicy), tail))
            throw new ArgumentException(UiText.T("正反交错尾页规则无效。"));
        int fronts = pageCounts[0], backs = pageCounts[1];
        if (fronts != backs && tail == PdfDuplexTailPolicy.Reject)
            throw new ArgumentException(UiText.F($"正面{fronts}页与反面{backs}页数量不同；如需保留多出的尾页请选择追加。"));
        if (fronts + backs > 10000) throw new ArgumentException(UiText.T("输出页面最多10000页。"));
        var pages = new List<PdfComposedPage>(fronts + backs);
        for (var index = 0; index < Math.Max(fronts, backs); index++)
        {
            if (index < fronts) pages.Add(new PdfComposedPage(1, index + 1, 0));
            if (index < backs) pages.Add(new PdfComposedPage(2, reverseBacks ? backs - index : index + 1, 0));
        }
        return pages;
    }
}
