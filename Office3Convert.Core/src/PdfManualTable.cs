/*
 * Immutable records describe a table found in a PDF. PdfManualTable holds its page and region
 * numbers, its cell text row by row and a list of edge values. Row geometry, word boxes and OCR
 * words are optional and are attached through init properties.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Office3Convert.Contracts;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.Graphics;
using SkiaSharp;

namespace Office3Convert.Core;

internal sealed record PdfManualTable(
    int Page,
    int Region,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<double> Edges)
{
    /// <summary>
    /// These optional lists default to empty arrays rather than null, so callers can enumerate them
    /// without null checks when the creator sets none.
    /// </summary>
    public IReadOnlyList<PdfManualTableRowGeometry> RowGeometry { get; init; } = Array.Empty<PdfManualTableRowGeometry>();

    public IReadOnlyList<ManualTableWordBox> WordBoxes { get; init; } = Array.Empty<ManualTableWordBox>();

    public IReadOnlyList<ManualTableOcrWordSource> OcrWords { get; init; } = Array.Empty<ManualTableOcrWordSource>();
}

internal sealed record PdfManualTableRowGeometry(double Bottom, double Top);

internal sealed record ManualTableWordBox(
    int Row,
    int Column,
    double Left,
    double Bottom,
    double Right,
    double Top);

internal sealed record PdfManualTableWord(
    string Text,
    double X,
    double Y,
    double Left,
    double Height,
    double Right)
{
    /// <summary>
    /// Stays null unless an object initializer sets it.
    /// </summary>
    public ManualTableOcrWordSource? OcrSource { get; init; }
}
