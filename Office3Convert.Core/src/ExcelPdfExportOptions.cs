/*
 * Excel-to-PDF settings for print area, orientation, one-page-wide fit and selected worksheets.
 */
namespace Office3Convert.Core;

public sealed class ExcelPdfExportOptions
{
    public string? PrintArea { get; init; }
    public ExcelPrintOrientation Orientation { get; init; }
    public bool FitToOnePageWide { get; init; }
    public IReadOnlyList<string> Worksheets { get; init; } = [];
}
