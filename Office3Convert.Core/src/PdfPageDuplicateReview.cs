/*
 * Holds the result of a duplicate-page check on one PDF as an immutable record: per-page data,
 * matched page pairs and page numbers chosen for deletion.
 */
using System.Collections.Generic;
using PdfSharpPdfDocument = PdfSharp.Pdf.PdfDocument;
using PdfSharpPdfPage = PdfSharp.Pdf.PdfPage;
using PdfSharpPdfReader = PdfSharp.Pdf.IO.PdfReader;
using PdfSharpPdfDocumentOpenMode = PdfSharp.Pdf.IO.PdfDocumentOpenMode;

namespace Office3Convert.Core;

/// <summary>
/// Record equality compares the lists by reference, so reviews with equal contents in separate list
/// instances are unequal.
/// </summary>
public sealed record PdfPageDuplicateReview(
    int SchemaVersion,
    string SourceSha256,
    int PageCount,
    IReadOnlyList<PdfPageDuplicateInfo> Pages,
    IReadOnlyList<PdfPageDuplicatePair> Pairs,
    IReadOnlyList<int> DeletePages);
