namespace Office3Convert.Core;

/// <summary>
/// Numbering style of a page-label range: PDF /D, /R, /r, /A, /a, or no number (the prefix is the
/// whole label).
/// </summary>
public enum PdfPageLabelStyle
{
    Decimal,
    UpperRoman,
    LowerRoman,
    UpperAlpha,
    LowerAlpha,
    None
}
