namespace Office3Convert.Core;

/// <summary>Word PDF export on a private copy (Office 2010 or later for any selection).</summary>
public sealed class WordPdfExportOptions
{
    /// <summary>Null exports every page; otherwise items such as 1-3,5,end kept in written order.</summary>
    public string? Pages { get; init; }
    public WordRevisionView RevisionView { get; init; }
    public bool IncludeComments { get; init; }
}

/// <summary>Final shows the document with changes accepted, Original with changes rejected, Markup with revision marks.</summary>
public enum WordRevisionView
{
    Final,
    Original,
    Markup
}

/// <summary>PowerPoint PDF export: slide selection, hidden slides and handout layout.</summary>
public sealed class PowerPointPdfExportOptions
{
    /// <summary>Null exports every slide; otherwise the same syntax as Word pages.</summary>
    public string? Slides { get; init; }
    public bool IncludeHiddenSlides { get; init; }
    public PowerPointPdfLayout Layout { get; init; }
    public PowerPointHandoutOrder HandoutOrder { get; init; }
}

/// <summary>One slide per page, or handouts with 1, 2, 3, 4, 6 or 9 slides per page.</summary>
public enum PowerPointPdfLayout
{
    SlidePerPage,
    Handout1,
    Handout2,
    Handout3,
    Handout4,
    Handout6,
    Handout9
}

/// <summary>Handout slide order: across then down, or down then across.</summary>
public enum PowerPointHandoutOrder
{
    Horizontal,
    Vertical
}

/// <summary>Preserve keeps each worksheet's own page setup orientation.</summary>
public enum ExcelPrintOrientation
{
    Preserve,
    Portrait,
    Landscape
}
