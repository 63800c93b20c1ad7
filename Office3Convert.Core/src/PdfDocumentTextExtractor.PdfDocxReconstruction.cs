/*
 * Immutable records describe one extracted PDF page: positioned, styled text lines, images with
 * their bytes and bounds, and page size, rotation and vector path count. Init-only properties add
 * analysis results such as vertical regions and a reading plan.
 */
using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

internal sealed record PdfDocxTextLine(
    string Text,
    double Left,
    double Bottom,
    double Right,
    double Top,
    string FontName,
    double FontSizePoints,
    bool Bold,
    bool Italic,
    string ColorHex)
{
    public bool IsOcrText { get; init; }

    public bool IsVerticalText { get; init; }
}

internal sealed record PdfDocxImage(
    byte[] Bytes,
    string Extension,
    string ContentType,
    double Left,
    double Bottom,
    double Right,
    double Top)
{
    /// <summary>
    /// Null when no render size was supplied.
    /// </summary>
    public double? RenderWidthPoints { get; init; }

    public double? RenderHeightPoints { get; init; }
}

internal sealed record PdfDocxLayoutPage(
    int PageNumber,
    double WidthPoints,
    double HeightPoints,
    int RotationDegrees,
    IReadOnlyList<PdfDocxTextLine> Lines,
    IReadOnlyList<PdfDocxImage> Images,
    int VectorPathCount)
{
    /// <summary>
    /// Has no initializer, so it stays null unless the creator sets it.
    /// </summary>
    public IReadOnlyList<PdfDocxTextLine> EditableLines { get; init; }

    /// <summary>
    /// Defaults to an empty array, so enumerating it needs no null check when no regions were set.
    /// </summary>
    public IReadOnlyList<PdfDocxVerticalRegion> VerticalRegions { get; init; } = Array.Empty<PdfDocxVerticalRegion>();

    public int UncertainVerticalRegions { get; init; }

    public bool UseVerticalFlow { get; init; }

    public PdfDocxReadingPagePlan? ReadingPlan { get; init; }
}
