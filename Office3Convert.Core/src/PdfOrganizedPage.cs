/*
 * Holds one output page: its source page and rotation, or a blank page when Blank is set.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
namespace Office3Convert.Core;
public sealed record PdfOrganizedPage(int SourcePage,int RotationDegrees){public PdfBlankPageSize? Blank{get;init;}public bool IsBlank=>Blank is not null;}
