/*
 * Checks that the CLI parser, the operation catalog and the operation extensions agree with the
 * ConversionOperation enum: names parse in any case, each member has one descriptor, and Office
 * and parallel-batch flags match the listed cases.
 */
using Office3Convert.Core;

namespace Office3Convert.Tests;

public class OperationCatalogTests
{
    [Theory]
    [InlineData("pdftotext", true)]
    [InlineData("0", false)]
    [InlineData("MergePdf,BurstPdf", false)]
    public void ParserTakesMemberNamesInAnyCaseButNoNumbers(string? text, bool expected)
    {
        // Numeric text and comma-joined names, both of which Enum.TryParse would accept, are
        // refused here.
        Assert.Equal(expected, CliOperationParser.TryParse(text, out var operation));
        if (expected) Assert.Equal(text, operation.ToString(), ignoreCase: true);
    }

    [Fact]
    public void AllHoldsEveryMemberOnceAndGetRefusesUndefinedValues()
    {
        var members = Enum.GetValues<ConversionOperation>();
        // Enum.GetValues returns members in value order, so sorting the catalog's operations makes
        // this a one-to-one comparison.
        Assert.Equal(members, OperationCatalog.All.Select(descriptor => descriptor.Operation).OrderBy(operation => operation));
        Assert.All(members, operation => Assert.Equal(operation, OperationCatalog.Get(operation).Operation));
        Assert.Throws<ArgumentOutOfRangeException>(() => OperationCatalog.Get((ConversionOperation)9999));
    }

    [Theory]
    [InlineData(ConversionOperation.WordToPdf, "Word.Application")]
    [InlineData(ConversionOperation.PowerPointNotesToText, "PowerPoint.Application")]
    [InlineData(ConversionOperation.PdfToDoc, "Word.Application")]
    [InlineData(ConversionOperation.PdfToLegacyDoc, null)]
    public void OfficeOperationsNameTheirProgId(ConversionOperation operation, string? programId)
    {
        Assert.Equal(programId, OperationCatalog.Get(operation).RequiredOfficeProgramId);
        // RequiresOffice is true exactly where the catalog names a ProgId; PdfToLegacyDoc names
        // none.
        Assert.Equal(programId is not null, operation.RequiresOffice());
    }

    [Theory]
    [InlineData(ConversionOperation.PdfToPng, true)]
    [InlineData(ConversionOperation.MergePdf, false)]
    [InlineData(ConversionOperation.WordToPdf, false)]
    public void OnlyIndependentNonOfficeOperationsBatchInParallel(ConversionOperation operation, bool parallel) =>
        Assert.Equal(parallel, operation.SupportsParallelBatch());
}
