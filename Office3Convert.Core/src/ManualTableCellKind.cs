namespace Office3Convert.Core;

/// <summary>How a reviewed cell is written to the workbook; Automatic keeps the original type rules.</summary>
public enum ManualTableCellKind
{
    Automatic,
    Text,
    Number,
    Date
}

/// <summary>
/// Decimal separator and digit grouping a reviewed number cell is read with. The name is written
/// into the exported workbook.
/// </summary>
public enum ManualTableNumberRule
{
    /// <summary>"1234.5"</summary>
    DecimalPointNoGrouping,
    /// <summary>"1234,5"</summary>
    DecimalCommaNoGrouping,
    /// <summary>"1,234.5"</summary>
    DecimalPointCommaGrouping,
    /// <summary>"1.234,5"</summary>
    DecimalCommaPointGrouping,
    /// <summary>"1 234,5" (a no-break space counts as a space)</summary>
    DecimalCommaSpaceGrouping
}
