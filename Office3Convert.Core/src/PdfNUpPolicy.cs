using System;

namespace Office3Convert.Core;

/// <summary>Order in which source pages fill the cells of one sheet.</summary>
public enum PdfNUpReadingOrder
{
    RowMajor,
    ColumnMajor
}

/// <summary>Sheet size, margin, gap and cell size of an N-up grid, all in points.</summary>
public sealed record PdfNUpLayout(double WidthPoints, double HeightPoints, double MarginPoints, double GapPoints,
    double CellWidthPoints, double CellHeightPoints);

/// <summary>
/// Checks N-up options and computes the sheet grid. Computing the layout is the check: any
/// impossible combination throws.
/// </summary>
public static class PdfNUpPolicy
{
    private const double PointsPerMillimeter = 72.0 / 25.4;

    public static PdfNUpLayout Layout(PdfNUpOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (options.Columns < 1 || options.Columns > 8 || options.Rows < 1 || options.Rows > 8)
            throw new ArgumentException(UiText.T("拼版行列须为1～8。"));
        if (!Enum.IsDefined(typeof(PdfNUpReadingOrder), options.ReadingOrder) || !Enum.IsDefined(typeof(ImagePdfOrientation), options.Orientation))
            throw new ArgumentException(UiText.T("拼版纸张方向和阅读顺序须有效。"));
        if (!Finite(options.MarginMillimeters) || !Finite(options.GapMillimeters) || options.MarginMillimeters < 0 || options.MarginMillimeters > 50 ||
            options.GapMillimeters < 0 || options.GapMillimeters > 50)
            throw new ArgumentException(UiText.T("拼版页边距和间距须为0～50mm。"));
        (double width, double height) = options.PaperSize switch
        {
            ImagePdfPaperSize.A4 => (595.2755905511812, 841.8897637795277),
            ImagePdfPaperSize.A3 => (841.8897637795277, 1190.5511811023623),
            ImagePdfPaperSize.Letter => (612d, 792d),
            ImagePdfPaperSize.Legal => (612d, 1008d),
            _ => throw new ArgumentException(UiText.T("拼版纸张须为A4、A3、Letter或Legal。"))
        };
        // Without an explicit orientation, a grid wider than tall gets a landscape sheet.
        var landscape = options.Orientation == ImagePdfOrientation.Landscape ||
            options.Orientation != ImagePdfOrientation.Portrait && options.Columns > options.Rows;
        if (landscape) (width, height) = (height, width);
        if (options.Booklet is { } booklet &&
            (options.Columns != 2 || options.Rows != 1 || !landscape || booklet.BackSideRotationDegrees is not (0 or 180)))
            throw new ArgumentException(UiText.T("小册子须为横向两列一行，背面旋转只能为0或180度。"));
        var margin = options.MarginMillimeters * PointsPerMillimeter;
        var gap = options.GapMillimeters * PointsPerMillimeter;
        var cellWidth = (width - margin * 2 - gap * (options.Columns - 1)) / options.Columns;
        var cellHeight = (height - margin * 2 - gap * (options.Rows - 1)) / options.Rows;
        // A cell narrower than 36 points (half an inch) cannot show a readable page.
        if (!(cellWidth >= 36) || !(cellHeight >= 36))
            throw new ArgumentException(UiText.T("页边距和间距过大，拼版单元格不足36磅。"));
        return new PdfNUpLayout(width, height, margin, gap, cellWidth, cellHeight);
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
