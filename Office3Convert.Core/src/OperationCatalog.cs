/*
 * Builds a fixed table of operation descriptors once, when the class is first used, and answers
 * lookups against it. Small factory methods set the input filter, glob patterns and engine flags
 * shared by a family of operations. Individual entries then adjust single flags with `with`
 * expressions. The operations without an engine handler are appended last. `ByOperation` indexes
 * the same array for `Get`, and `All` exposes it read-only in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>
/// One descriptor per ConversionOperation member, in the order the desktop list shows them. Input
/// patterns, engines and option flags follow what the handlers, validators and policies accept.
/// </summary>
public static class OperationCatalog
{
    /// <summary>
    /// Each filter is a file-dialog string in "description|patterns" form. Its pattern half lists
    /// the same globs as the matching array below (ImageFilter and ImagePatterns both name eight
    /// extensions, for example), so editing one without the other makes the filter text and the
    /// descriptor's pattern list disagree.
    /// </summary>
    private const string PdfFilter = "PDF files (*.pdf)|*.pdf";
    private const string ImageFilter = "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif;*.webp";
    private const string WordFilter = "Word files (*.doc;*.docx)|*.doc;*.docx";
    private const string ExcelFilter = "Excel files (*.xls;*.xlsx)|*.xls;*.xlsx";
    private const string PowerPointFilter = "PowerPoint files (*.ppt;*.pptx)|*.ppt;*.pptx";
    private const string AllFilter = "All files (*.*)|*.*";
    /// <summary>
    /// These are the Office COM ProgIDs handed to descriptors as RequiredOfficeProgramId. They are
    /// used by the Office and PageImages entries and by the PdfToDoc and PdfToXls overrides.
    /// PDF-to-image entries pass null instead.
    /// </summary>
    private const string Word = "Word.Application", Excel = "Excel.Application", PowerPoint = "PowerPoint.Application";

    /// <summary>
    /// Static fields initialize in textual order. These arrays must stay above Descriptors, because
    /// the factory methods read them while the table is built; moved below, they would still be
    /// null and every descriptor would get a null pattern list.
    /// </summary>
    private static readonly string[] PdfPatterns = ["*.pdf"];
    private static readonly string[] ImagePatterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.tif", "*.tiff", "*.gif", "*.webp"];
    private static readonly string[] WordPatterns = ["*.doc", "*.docx"];
    private static readonly string[] ExcelPatterns = ["*.xls", "*.xlsx"];
    private static readonly string[] PowerPointPatterns = ["*.ppt", "*.pptx"];
    /// <summary>
    /// The catch-all pattern is used only by the handler-less entries, together with AllFilter.
    /// </summary>
    private static readonly string[] AllPatterns = ["*.*"];

    /// <summary>
    /// Array order is the list order shown by All. Each `with` copies the factory's descriptor and
    /// overrides only the named properties. An override can also switch a factory flag off:
    /// ComparePdf starts from PdfRender, which sets UsesBuiltInPdfEngine, and ends with that flag
    /// false but the image and text engines on. The `..` spread at the end appends the handler-less
    /// entries after all the others.
    /// </summary>
    private static readonly OperationDescriptor[] Descriptors =
    [
        Pdf(ConversionOperation.MergePdf, "PDF merge") with { SupportsOutputFileName = true, CombinesInputs = true },
        Pdf(ConversionOperation.BurstPdf, "PDF split by page"),
        Pdf(ConversionOperation.ExtractPages, "PDF extract pages") with { SupportsPageRange = true },
        PdfRender(ConversionOperation.ComparePdf, "PDF text and visual comparison") with { UsesBuiltInPdfEngine = false, UsesBuiltInPdfTextEngine = true, CombinesInputs = true },
        Pdf(ConversionOperation.NUpPdf, "PDF N-up imposition") with { SupportsOutputFileName = true, SupportsPageRange = true, CombinesInputs = true },
        Pdf(ConversionOperation.CropPdfMargins, "PDF crop margins") with { SupportsPageRange = true },
        Pdf(ConversionOperation.ImportPdfAttachments, "PDF import attachments"),
        PdfRender(ConversionOperation.PdfRegionToPng, "PDF region to PNG") with { SupportsPageRange = false, SupportsImageGrayscale = true },
        PdfRender(ConversionOperation.PdfRegionToJpg, "PDF region to JPEG") with { SupportsPageRange = false, SupportsImageGrayscale = true, SupportsJpegQuality = true },
        PdfRender(ConversionOperation.PdfToTiff, "PDF to multi-page TIFF") with { SupportsImageGrayscale = true },
        Pdf(ConversionOperation.FlattenPdfForms, "PDF flatten forms"),
        Pdf(ConversionOperation.AddPdfAnnotations, "PDF highlights and text notes"),
        Pdf(ConversionOperation.FillPdfForm, "PDF fill text and checkbox fields"),
        PdfRender(ConversionOperation.RasterRedactPdf, "PDF raster redaction") with { SupportsPageRange = false },
        Pdf(ConversionOperation.EditPdfMetadata, "PDF edit metadata"),
        Pdf(ConversionOperation.EditPdfBookmarks, "PDF edit bookmarks"),
        Pdf(ConversionOperation.NumberPdfPages, "PDF page numbers") with { SupportsWatermark = true },
        Pdf(ConversionOperation.ComposePdfPages, "PDF compose pages across files") with { SupportsOutputFileName = true, SupportsPageRange = true, CombinesInputs = true },
        Pdf(ConversionOperation.OrganizePdfPages, "PDF organize and rotate pages") with { SupportsPageRange = true },
        Pdf(ConversionOperation.EncryptPdf, "PDF encrypt") with { SupportsEncryptionPasswords = true },
        Pdf(ConversionOperation.DecryptPdf, "PDF decrypt"),
        PdfRender(ConversionOperation.CompressPdf, "PDF compress (rasterize)") with { SupportsJpegQuality = true, SupportsImageGrayscale = true },
        Pdf(ConversionOperation.OptimizePdf, "PDF optimize (rewrite structure)") with { SupportsPageRange = true },
        Pdf(ConversionOperation.CleanPdfPages, "PDF remove blank pages") with { UsesBuiltInPdfTextEngine = true, SupportsPageRange = true },
        Pdf(ConversionOperation.CreatePdfTableOfContents, "PDF clickable table of contents"),
        Pdf(ConversionOperation.EditPdfPageLabels, "PDF edit page labels"),
        Pdf(ConversionOperation.ExtractPdfAttachments, "PDF export attachments"),
        PdfText(ConversionOperation.ExtractPdfImages, "PDF extract images"),
        PdfText(ConversionOperation.ExtractPdfTables, "PDF extract tables") with { UsesBuiltInPdfImageEngine = true, SupportsPdfImageDpi = true, SupportsOcrLanguage = true },
        Pdf(ConversionOperation.RotatePdfPages, "PDF rotate pages") with { SupportsPageRange = true, SupportsRotation = true },
        Pdf(ConversionOperation.DeletePdfPages, "PDF delete pages") with { SupportsPageRange = true },
        Pdf(ConversionOperation.WatermarkPdf, "PDF watermark") with { SupportsPageRange = true, SupportsWatermark = true },
        PageImages(ConversionOperation.PdfToPng, "PDF to PNG images", null, PdfFilter, PdfPatterns),
        PageImages(ConversionOperation.PdfToJpg, "PDF to JPG images", null, PdfFilter, PdfPatterns) with { SupportsJpegQuality = true },
        PdfText(ConversionOperation.PdfToText, "PDF extract text") with { SupportsOcrLanguage = true },
        PdfRender(ConversionOperation.PdfOcrText, "PDF OCR to text") with { UsesBuiltInPdfEngine = false, RequiresOcrEngine = true, SupportsOcrLanguage = true },
        PdfRender(ConversionOperation.PdfOcrSearchablePdf, "PDF OCR to searchable PDF") with { UsesBuiltInPdfTextEngine = true, RequiresOcrEngine = true, SupportsJpegQuality = true, SupportsOcrLanguage = true },
        PdfRender(ConversionOperation.PdfOcrDocx, "PDF OCR to Word DOCX") with { UsesBuiltInPdfEngine = false, UsesBuiltInPdfTextEngine = true, RequiresOcrEngine = true, SupportsOcrLanguage = true, SupportsDocxLayout = true },
        Image(ConversionOperation.ImageOcrText, "Image OCR to text") with { RequiresOcrEngine = true, SupportsPageRange = true, SupportsOcrLanguage = true },
        Image(ConversionOperation.ImageOcrSearchablePdf, "Image OCR to searchable PDF") with { UsesBuiltInPdfEngine = true, RequiresOcrEngine = true, SupportsPageRange = true, SupportsOcrLanguage = true },
        PdfText(ConversionOperation.PdfToDocx, "PDF to Word DOCX") with { SupportsDocxLayout = true },
        new(ConversionOperation.PdfToLegacyDoc, "Legacy tool PDF to DOC (RTF compatible)", PdfFilter, PdfPatterns),
        PdfText(ConversionOperation.PdfToDoc, "PDF to Word DOC (binary, needs Word)") with { RequiredOfficeProgramId = Word, SupportsDocxLayout = true },
        PdfText(ConversionOperation.PdfToXls, "PDF to Excel XLS (needs Excel)") with { RequiredOfficeProgramId = Excel },
        Office(ConversionOperation.WordToTxt, "Word to TXT", Word, WordFilter, WordPatterns),
        Office(ConversionOperation.WordToRtf, "Word to RTF", Word, WordFilter, WordPatterns),
        Office(ConversionOperation.ExcelToText, "Excel all worksheets to TXT", Excel, ExcelFilter, ExcelPatterns),
        Office(ConversionOperation.ExcelToRtf, "Excel to RTF tables", Excel, ExcelFilter, ExcelPatterns),
        Office(ConversionOperation.PowerPointToText, "PowerPoint to TXT", PowerPoint, PowerPointFilter, PowerPointPatterns),
        Office(ConversionOperation.PowerPointNotesToText, "PowerPoint speaker notes to TXT", PowerPoint, PowerPointFilter, PowerPointPatterns),
        Office(ConversionOperation.PowerPointToRtf, "PowerPoint to RTF text and tables", PowerPoint, PowerPointFilter, PowerPointPatterns),
        PageImages(ConversionOperation.DocToPng, "Word to PNG images", Word, WordFilter, WordPatterns),
        PageImages(ConversionOperation.DocToJpg, "Word to JPG images", Word, WordFilter, WordPatterns) with { SupportsJpegQuality = true },
        PageImages(ConversionOperation.DocToBmp, "Word to BMP images", Word, WordFilter, WordPatterns) with { UsesBuiltInImageTranscoder = true },
        PageImages(ConversionOperation.XlsToPng, "Excel to PNG images", Excel, ExcelFilter, ExcelPatterns),
        PageImages(ConversionOperation.XlsToJpg, "Excel to JPG images", Excel, ExcelFilter, ExcelPatterns) with { SupportsJpegQuality = true },
        PageImages(ConversionOperation.XlsToBmp, "Excel to BMP images", Excel, ExcelFilter, ExcelPatterns) with { UsesBuiltInImageTranscoder = true },
        PageImages(ConversionOperation.PptToPng, "PowerPoint to PNG images", PowerPoint, PowerPointFilter, PowerPointPatterns),
        PageImages(ConversionOperation.PptToJpg, "PowerPoint to JPG images", PowerPoint, PowerPointFilter, PowerPointPatterns) with { SupportsJpegQuality = true },
        PageImages(ConversionOperation.PptToBmp, "PowerPoint to BMP images", PowerPoint, PowerPointFilter, PowerPointPatterns) with { UsesBuiltInImageTranscoder = true },
        PdfText(ConversionOperation.PdfToXlsx, "PDF to Excel XLSX"),
        new(ConversionOperation.PdfToSwf, "PDF to SWF", PdfFilter, PdfPatterns, RequiresSwfTool: true, SupportsPageRange: true, SupportsJpegQuality: true),
        Office(ConversionOperation.WordToPdf, "Word to PDF", Word, WordFilter, WordPatterns),
        Office(ConversionOperation.WordToHtml, "Word to HTML", Word, WordFilter, WordPatterns),
        Office(ConversionOperation.ExcelToPdf, "Excel to PDF", Excel, ExcelFilter, ExcelPatterns),
        Office(ConversionOperation.ExcelToHtml, "Excel to HTML", Excel, ExcelFilter, ExcelPatterns),
        Office(ConversionOperation.PowerPointToPdf, "PowerPoint to PDF", PowerPoint, PowerPointFilter, PowerPointPatterns),
        Image(ConversionOperation.ImageToPng, "Image to PNG"),
        Image(ConversionOperation.ImageToJpg, "Image to JPG") with { SupportsJpegQuality = true },
        Image(ConversionOperation.ImageToBmp, "Image to BMP"),
        Image(ConversionOperation.ImageToTiff, "Image to TIFF"),
        Image(ConversionOperation.ImageTiffAssembly, "Images to one multi-page TIFF") with { SupportsOutputFileName = true, CombinesInputs = true },
        Image(ConversionOperation.ImagesToPdf, "Images to PDF") with { UsesBuiltInPdfEngine = true, SupportsOutputFileName = true, CombinesInputs = true, SupportsImagePdfLayout = true },
        Image(ConversionOperation.ImagesStitchPng, "Images stitched to PNG") with { SupportsOutputFileName = true, CombinesInputs = true },
        Image(ConversionOperation.ImagesStitchJpeg, "Images stitched to JPEG") with { SupportsOutputFileName = true, SupportsJpegQuality = true, CombinesInputs = true },
        Image(ConversionOperation.ImagesContactSheetPng, "Image contact sheet PNG") with { SupportsOutputFileName = true, CombinesInputs = true },
        Image(ConversionOperation.ImagesContactSheetJpeg, "Image contact sheet JPEG") with { SupportsOutputFileName = true, SupportsJpegQuality = true, CombinesInputs = true },
        .. HandlerLess(
            ConversionOperation.VideoFramesToZip, ConversionOperation.FolderInventory, ConversionOperation.PdfText,
            ConversionOperation.ImageInfo, ConversionOperation.ImageMetadata, ConversionOperation.ArchiveInfo,
            ConversionOperation.FileInfo, ConversionOperation.ExtensionFacade, ConversionOperation.PptToSwf,
            ConversionOperation.RarPackages, ConversionOperation.RarUnpackage, ConversionOperation.InstallMerge,
            ConversionOperation.InstallSplit, ConversionOperation.CopyPdfPages, ConversionOperation.MovePdfPages,
            ConversionOperation.PdfToDocxFinal, ConversionOperation.PdfToDocxEditable, ConversionOperation.PdfToWordEmbeddedImages,
            ConversionOperation.PdfToExcelTypedData, ConversionOperation.PdfToHtml, ConversionOperation.OfficeFileToOneImage,
            ConversionOperation.PdfToImagesRawOneToOne, ConversionOperation.PdfToTextRawOneToOne),
    ];

    /// <summary>
    /// This must come after Descriptors in the file, or ToDictionary would run on a null array.
    /// ToDictionary throws on a repeated key. Listing one operation twice, for example both above
    /// and in HandlerLess, makes the class's static initialization fail, which breaks every use of
    /// All and Get.
    /// </summary>
    private static readonly Dictionary<ConversionOperation, OperationDescriptor> ByOperation =
        Descriptors.ToDictionary(descriptor => descriptor.Operation);

    /// <summary>Every operation once, in desktop-list order.</summary>
    public static IReadOnlyList<OperationDescriptor> All { get; } = Array.AsReadOnly(Descriptors);

    /// <summary>Throws ArgumentOutOfRangeException for a value that is not a defined operation.</summary>
    public static OperationDescriptor Get(ConversionOperation operation) =>
        ByOperation.TryGetValue(operation, out var descriptor)
            ? descriptor
            : throw new ArgumentOutOfRangeException(nameof(operation), operation, "Unknown conversion operation.");

    /// <summary>
    /// Plain PDF-in operations set only the PDF filter, the PDF patterns and the built-in PDF
    /// engine. Page range, output file name and the other options are added per entry with `with`,
    /// as MergePdf and RotatePdfPages do.
    /// </summary>
    private static OperationDescriptor Pdf(ConversionOperation operation, string name) =>
        new(operation, name, PdfFilter, PdfPatterns, UsesBuiltInPdfEngine: true);

    /// <summary>
    /// Text-extraction operations use the PDF text engine and accept a page range but do not set
    /// the PDF engine flag. ExtractPdfTables adds the image engine, DPI and OCR language on top of
    /// this; PdfToDoc and PdfToXls add an Office ProgID.
    /// </summary>
    private static OperationDescriptor PdfText(ConversionOperation operation, string name) =>
        new(operation, name, PdfFilter, PdfPatterns, UsesBuiltInPdfTextEngine: true, SupportsPageRange: true);

    // Pages rendered by the PDF image engine and written back with the PDF engine.
    private static OperationDescriptor PdfRender(ConversionOperation operation, string name) =>
        new(operation, name, PdfFilter, PdfPatterns, UsesBuiltInPdfEngine: true, UsesBuiltInPdfImageEngine: true,
            SupportsPageRange: true, SupportsPdfImageDpi: true);

    // One image per page: PDF pages directly, Office documents through an Office PDF first.
    private static OperationDescriptor PageImages(ConversionOperation operation, string name, string? programId, string filter, string[] patterns) =>
        new(operation, name, filter, patterns, UsesBuiltInPdfImageEngine: true, RequiredOfficeProgramId: programId,
            SupportsPageRange: true, SupportsPdfImageDpi: true, SupportsImageGrayscale: true, SupportsImageFileNamePattern: true);

    /// <summary>
    /// Office conversions carry no built-in engine flag, only the required ProgID. The caller
    /// passes the filter and patterns, so Word entries accept only .doc and .docx, and so on for
    /// Excel and PowerPoint.
    /// </summary>
    private static OperationDescriptor Office(ConversionOperation operation, string name, string programId, string filter, string[] patterns) =>
        new(operation, name, filter, patterns, RequiredOfficeProgramId: programId);

    /// <summary>
    /// Image operations always take the image filter and patterns and the built-in transcoder. OCR
    /// and PDF-building entries add flags such as RequiresOcrEngine or UsesBuiltInPdfEngine through
    /// `with`.
    /// </summary>
    private static OperationDescriptor Image(ConversionOperation operation, string name) =>
        new(operation, name, ImageFilter, ImagePatterns, UsesBuiltInImageTranscoder: true);

    /// <summary>
    /// Handler-less entries accept any file and report HasEngineHandler false. Their display name
    /// is the enum member's ToString, so ConversionOperation.PptToSwf appears as "PptToSwf" rather
    /// than as a readable title. The Select is deferred, but the spread into Descriptors enumerates
    /// it exactly once during initialization, so each entry is created once.
    /// </summary>
    private static IEnumerable<OperationDescriptor> HandlerLess(params ConversionOperation[] operations) =>
        operations.Select(operation => new OperationDescriptor(operation, operation.ToString(), AllFilter, AllPatterns, HasEngineHandler: false));
}
