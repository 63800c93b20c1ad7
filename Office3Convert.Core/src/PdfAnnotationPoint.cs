namespace Office3Convert.Core;

/// <summary>Kind of annotation the writer adds: a highlight over a region, or a text note.</summary>
public enum PdfAnnotationKind
{
    Highlight,
    Note
}

/// <summary>One highlight quad corner in visible-page points.</summary>
public sealed record PdfAnnotationPoint(double X, double Y);
