namespace Office3Convert.Core;

/// <summary>
/// Every conversion job the program offers, in the order the desktop list shows them. Members are
/// named as the engine's handler table names them. Where that name does not say what the job
/// does, the member's comment does. The free list and the legacy-path list also name jobs that
/// no handler holds; the engine refuses those as it refuses any operation without a handler.
/// </summary>
public enum ConversionOperation
{
    MergePdf,
    BurstPdf,
    ExtractPages,
    ComparePdf,
    NUpPdf,
    CropPdfMargins,
    ImportPdfAttachments,
    PdfRegionToPng,
    PdfRegionToJpg,
    PdfToTiff,
    FlattenPdfForms,
    AddPdfAnnotations,
    FillPdfForm,
    RasterRedactPdf,
    EditPdfMetadata,
    EditPdfBookmarks,
    NumberPdfPages,
    ComposePdfPages,
    OrganizePdfPages,
    EncryptPdf,
    DecryptPdf,
    CompressPdf,
    OptimizePdf,
    CleanPdfPages,
    CreatePdfTableOfContents,
    EditPdfPageLabels,
    ExtractPdfAttachments,
    ExtractPdfImages,
    ExtractPdfTables,
    RotatePdfPages,
    DeletePdfPages,
    WatermarkPdf,
    PdfToPng,
    PdfToJpg,
    PdfToText,
    PdfOcrText,
    PdfOcrSearchablePdf,
    PdfOcrDocx,
    ImageOcrText,
    ImageOcrSearchablePdf,
    PdfToDocx,
    PdfToLegacyDoc,
    /// <summary>PDF to binary Word DOC (through Word).</summary>
    PdfToDoc,
    /// <summary>PDF to binary Excel XLS (through Excel).</summary>
    PdfToXls,
    WordToTxt,
    WordToRtf,
    /// <summary>Excel, all worksheets, to TXT.</summary>
    ExcelToText,
    /// <summary>Excel to RTF tables.</summary>
    ExcelToRtf,
    /// <summary>PowerPoint to TXT.</summary>
    PowerPointToText,
    /// <summary>PowerPoint speaker notes to TXT (&lt;stem&gt;_notes.txt).</summary>
    PowerPointNotesToText,
    /// <summary>PowerPoint to RTF text and tables.</summary>
    PowerPointToRtf,
    DocToPng,
    DocToJpg,
    DocToBmp,
    XlsToPng,
    XlsToJpg,
    XlsToBmp,
    PptToPng,
    PptToJpg,
    PptToBmp,
    PdfToXlsx,
    PdfToSwf,
    WordToPdf,
    /// <summary>Word to HTML (with a &lt;stem&gt;_files folder).</summary>
    WordToHtml,
    ExcelToPdf,
    /// <summary>Excel to HTML (with a &lt;stem&gt;_files folder).</summary>
    ExcelToHtml,
    PowerPointToPdf,
    ImageToPng,
    ImageToJpg,
    ImageToBmp,
    ImageToTiff,
    /// <summary>Several images into one multi-page TIFF.</summary>
    ImageTiffAssembly,
    ImagesToPdf,
    /// <summary>Images stitched into one PNG (direction is an option).</summary>
    ImagesStitchPng,
    /// <summary>Images stitched into one JPEG (direction is an option).</summary>
    ImagesStitchJpeg,
    ImagesContactSheetPng,
    /// <summary>Contact sheet written as JPEG.</summary>
    ImagesContactSheetJpeg,

    // Named only by the public free list; no handler holds them.
    VideoFramesToZip,
    FolderInventory,
    PdfText,
    ImageInfo,
    ImageMetadata,
    ArchiveInfo,
    FileInfo,
    ExtensionFacade,

    // Named only by ToolPathPolicy's legacy-path list; no handler holds them.
    PptToSwf,
    RarPackages,
    RarUnpackage,
    InstallMerge,
    InstallSplit,
    CopyPdfPages,
    MovePdfPages,
    PdfToDocxFinal,
    PdfToDocxEditable,
    PdfToWordEmbeddedImages,
    PdfToExcelTypedData,
    PdfToHtml,
    OfficeFileToOneImage,
    PdfToImagesRawOneToOne,
    PdfToTextRawOneToOne,
}
