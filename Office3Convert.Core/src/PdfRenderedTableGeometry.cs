/*
 * Records that hold the regions, columns and consumed letters found by vertical text-layout
 * analysis of a PDF page.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;

internal sealed record PdfDocxVerticalRegion(double Left,double Bottom,double Right,double Top,IReadOnlyList<PdfDocxTextLine> Columns);
internal sealed record PdfVerticalAnalysis(IReadOnlyList<PdfDocxVerticalRegion> Regions,HashSet<UglyToad.PdfPig.Content.Letter> Consumed,int UncertainRegions);
