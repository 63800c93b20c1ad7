/*
 * Per-widget record of page, visible bounds, page size, hidden flag and reason.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Office3Convert.Core;


public sealed record PdfFormLocation(
    int Page,
    PdfAnnotationBounds VisibleBounds,
    double PageWidth,
    double PageHeight,
    bool Hidden,
    string Reason);
