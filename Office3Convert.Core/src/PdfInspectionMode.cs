namespace Office3Convert.Core;

/// <summary>
/// What PdfInspector reads. Full is the default: every page in the range with its size and the
/// text, word and image counts. The names are the CLI's --inspect-mode values and go into the
/// Worker request and the JSON report by name.
/// </summary>
public enum PdfInspectionMode
{
    /// <summary>Page walk with sizes and text, word and image counts.</summary>
    Full,
    /// <summary>Document information and page count only; no page is walked.</summary>
    Metadata,
    /// <summary>Page walk with sizes and rotation only, no counts.</summary>
    Dimensions,
    Attachments,
    PageLabels,
    Bookmarks,
    Annotations,
    Forms,
    Links,
    /// <summary>Signature fields (read through the form inspector), never their validity.</summary>
    Signatures,
    /// <summary>Native text search for SearchQuery; only --search-pdf and the multi-search use it.</summary>
    Search
}
