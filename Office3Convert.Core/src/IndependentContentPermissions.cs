using System;
using System.IO;

namespace Office3Convert.Core;

/// <summary>Content produced outside a conversion (OCR text, corrections, reviews) that still falls under a paid operation.</summary>
public enum IndependentContentKind
{
    OcrText,
    CorrectionTxt,
    CorrectionPdf,
    PdfSemanticReview,
    PdfToTableReview
}

/// <summary>
/// Puts independently produced content behind the same product permission check as the
/// conversion it comes from, so a review or export cannot stand in for a paid conversion.
/// </summary>
public static class IndependentContentPermissions
{
    public static void DemandCurrent(IndependentContentKind kind, string inputFile, string? outputDirectory)
    {
        ConversionOperation operation = kind switch
        {
            IndependentContentKind.OcrText or IndependentContentKind.CorrectionTxt => ConversionOperation.PdfOcrText,
            IndependentContentKind.CorrectionPdf => ConversionOperation.PdfOcrSearchablePdf,
            IndependentContentKind.PdfSemanticReview or IndependentContentKind.PdfToTableReview => ConversionOperation.ExtractPdfTables,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        Demand(operation, inputFile, outputDirectory);
    }

    /// <summary>Content taken from an OCR workspace needs the permission of the OCR that made it.</summary>
    public static void DemandOcrWorkspace(string workspace, string? outputDirectory)
    {
        var document = PdfPerPageOcrRunner.Load(workspace);
        Demand(document.Operation, document.InputFile, outputDirectory);
    }

    /// <summary>An alignment review extends a PDF comparison; its output folder stands as the request's file.</summary>
    public static void DemandPdfAlignment(string outputDirectory) =>
        Demand(ConversionOperation.ComparePdf, Path.GetFullPath(outputDirectory), outputDirectory);

    private static void Demand(ConversionOperation operation, string inputFile, string? outputDirectory) =>
        ProductPermissionService.DemandCurrent(new ConversionRequest
        {
            Operation = operation,
            InputFiles = new[] { Path.GetFullPath(inputFile) },
            OutputDirectory = string.IsNullOrWhiteSpace(outputDirectory) ? "" : Path.GetFullPath(outputDirectory),
            ToolsDirectory = ""
        });
}
