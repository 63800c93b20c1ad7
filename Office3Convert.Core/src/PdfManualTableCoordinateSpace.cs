namespace Office3Convert.Core;

/// <summary>
/// Space of manual table regions. VisiblePdfPig is the visible (crop-box, rotated) page in PDF
/// points as PdfPig reads it, which is also the 72 DPI space of OCR page images. Options without a
/// space hold legacy regions, which PdfManualTableExtractor maps page by page.
/// </summary>
public enum PdfManualTableCoordinateSpace
{
    VisiblePdfPig
}
