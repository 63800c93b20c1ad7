namespace Office3Convert.Wpf;

/// <summary>
/// One source page of the duplicate review. Only Delete can be edited; every page starts kept.
/// </summary>
public sealed class PdfDuplicateDeleteRow
{
    public PdfDuplicateDeleteRow(int page) => Page = page;

    public int Page { get; }
    public bool Delete { get; set; }
}
