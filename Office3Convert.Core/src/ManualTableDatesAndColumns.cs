/*
 * Decides which source columns of each reviewed manual-table region are exported, checks those
 * choices, shifts merged ranges onto the kept columns and builds column previews; it also turns
 * strict ISO dates into serial day numbers. Columns supplies the chosen column list that
 * MapMerges, Project and Preview all rely on. Validate checks the plans and then runs MapMerges on
 * every region, so a merge that cannot be remapped fails at validation time. Preview rebuilds raw
 * tables from OriginalCells, passes them through ManualTableReviewStore.Apply and pairs each
 * result with its chosen columns.
 */
namespace Office3Convert.Core;

using System; using System.Collections.Generic; using System.Linq; using System.Globalization; using System.IO; using System.Text.RegularExpressions;
public sealed record ManualTableColumnPlan(int Region,IReadOnlyList<int> Columns);
public sealed record ManualTableColumnPreview(int Region,IReadOnlyList<int> SourceColumns,IReadOnlyList<IReadOnlyList<string>> Rows);
public static class ManualTableColumnPolicy
{
    /// <summary>
    /// A plan for the region wins, in the plan's own order. Without a plan, the result is every
    /// row-1 column number in ascending order. SingleOrDefault throws if two plans name the same
    /// region.
    /// </summary>
    public static IReadOnlyList<int> Columns(ManualTableReviewDocument document,int region)=>document.ColumnPlans?.SingleOrDefault(plan=>plan.Region==region)?.Columns
        ?? document.OriginalCells.Where(c=>c.Region==region&&c.Row==1).OrderBy(c=>c.Column).Select(c=>c.Column).ToArray();
    public static void Validate(ManualTableReviewDocument document)
    {
        IReadOnlyList<ManualTableColumnPlan> plans=document.ColumnPlans??Array.Empty<ManualTableColumnPlan>();
        if(plans.Count>100)throw new InvalidDataException(UiText.T("列导出计划最多100个区域。"));
        HashSet<int> seen=new();
        foreach(ManualTableColumnPlan plan in plans)
        {
            // Each plan must be non-null, name a region not seen before, and list 1 to 100 columns
            // with no repeats. Column order is not checked, so a plan may reorder columns.
            if(plan is null||!seen.Add(plan.Region)||plan.Columns is null||plan.Columns.Count is<1or>100||plan.Columns.Distinct().Count()!=plan.Columns.Count)
                throw new InvalidDataException(UiText.T("区域列计划重复、为空或包含重复列。"));
            int[] available=document.OriginalCells.Where(c=>c.Region==plan.Region&&c.Row==1).Select(c=>c.Column).ToArray();
            // Every chosen column must occur in row 1 of its region. A region with no row-1 cells
            // rejects any plan.
            if(available.Length==0||plan.Columns.Any(c=>!available.Contains(c)))throw new InvalidDataException(UiText.T("所选列不属于明确源区域。"));
        }
        // The mapped ranges are discarded here. The call only makes a bad merge throw.
        foreach(int region in document.OriginalCells.Select(c=>c.Region).Distinct())MapMerges(document,region);
    }
    public static IReadOnlyList<ManualTableMergeRange> MapMerges(ManualTableReviewDocument document,int region)
    {
        IReadOnlyList<int> columns=Columns(document,region);List<ManualTableMergeRange> mapped=new();
        foreach(ManualTableMergeRange range in document.Merges?.Where(m=>m.Region==region)??Array.Empty<ManualTableMergeRange>())
        {
            // Each merged source column becomes its 1-based position in the chosen list, or 0 if
            // it is dropped. With columns [2,3,5], merge 2..3 gives [1,2] and maps to 1..2. Merge
            // 4..5 gives [0,3] and throws. Merge 4..4 gives [0] and is skipped.
            int[] positions=Enumerable.Range(range.FirstColumn,range.LastColumn-range.FirstColumn+1)
                .Select(c=>Array.IndexOf(columns.ToArray(),c)+1).ToArray();
            if(positions.All(p=>p==0))continue;
            if(positions.Any(p=>p==0)||positions.Where((p,i)=>p!=positions[0]+i).Any())
                throw new InvalidDataException(UiText.T("合并范围被部分排除、逆序或分散，不能安全映射；原表保持，请调整列选择或明确合并。"));
            mapped.Add(range with{FirstColumn=positions[0],LastColumn=positions[positions.Length-1]});
        }
        return mapped;
    }
    internal static IReadOnlyList<PdfManualTable> Project(IReadOnlyList<PdfManualTable> tables,ManualTableReviewDocument document)=>
        tables.Select(table=>{IReadOnlyList<int> columns=Columns(document,table.Region);return table with{Rows=table.Rows.Select(row=>(IReadOnlyList<string>)columns.Select(c=>row[c-1]).ToArray()).ToArray()};}).ToArray();
    // Preview exposes only reviewer-selected columns from a complete original rectangle.
    public static IReadOnlyList<ManualTableColumnPreview> Preview(ManualTableReviewDocument document)
    {
        ManualTableReviewStore.Validate(document);
        foreach(var region in document.OriginalCells.GroupBy(c=>c.Region))
        {
            int width=region.Count(c=>c.Row==1);var rows=region.GroupBy(c=>c.Row).OrderBy(g=>g.Key).ToArray();
            // Rows must be numbered 1..n with no gaps. Each row must hold exactly columns
            // 1..width, where width is the row-1 cell count.
            if(width<1||rows.Where((row,index)=>row.Key!=index+1||!row.OrderBy(c=>c.Column).Select(c=>c.Column).SequenceEqual(Enumerable.Range(1,width))).Any())
                throw new InvalidDataException(UiText.T("列预览需要完整连续的原始行列快照。"));
        }
        PdfManualTable[] rawTables=document.OriginalCells.GroupBy(c=>c.Region).Select(region=>new PdfManualTable(region.First().Page,region.Key,
                region.GroupBy(c=>c.Row).OrderBy(g=>g.Key).Select(row=>(IReadOnlyList<string>)row.OrderBy(c=>c.Column).Select(c=>c.Value).ToArray()).ToArray(),
                Enumerable.Range(0,region.Count(c=>c.Row==1)+1).Select(c=>(double)c).ToArray())).ToArray();
        return ManualTableReviewStore.Apply(rawTables,document).Select(table=>new ManualTableColumnPreview(table.Region,Columns(document,table.Region),table.Rows)).ToArray();
    }
}
public static class ManualTableDateRules
{
    public const string Format="yyyy-MM-dd";
    public static bool TryDate(string? value,out string serial)
    {
        serial="";if(value is null||!Regex.IsMatch(value,"^[0-9]{4}-[0-9]{2}-[0-9]{2}$",RegexOptions.CultureInvariant)||
            !DateTime.TryParseExact(value,Format,CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime date)||date.Year<1900)return false;
        // Counts days after 1899-12-31, so 1900-01-01 gives 1. From 1900-03-01 one is added:
        // 1900-02-28 gives 59 and 1900-03-01 gives 61, so 60 is never produced.
        int excel=(date-new DateTime(1899,12,31)).Days;if(date>=new DateTime(1900,3,1))excel++;serial=excel.ToString(CultureInfo.InvariantCulture);return true;
    }
    /// <summary>
    /// The label is built from TryDate, so the preview and the conversion accept exactly the same
    /// strings.
    /// </summary>
    public static string Preview(string? value)=>TryDate(value,out _)?"日期："+value:"文本（非ISO日期/范围不符）";
}
