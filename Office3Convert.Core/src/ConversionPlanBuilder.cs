/*
 * Predicts, without converting anything, what a conversion request would write and whether each
 * unit of work would run. Build splits the request into batch items, gives each item a copied
 * request, and sends it through PredictOutputs. PredictOutputs maps the operation to file or
 * folder names and resolves each one through PredictFile or PredictDirectory. All items share one
 * set of occupied paths, so names predicted for earlier items are visible when later ones are
 * resolved. NewOutput checks each path on disk, against the output policy and against tool path
 * limits, and a storage assessment over all output directories can then block every item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>
/// Holds no state between calls: every call to Build starts with a fresh occupied set, so nothing
/// carries over from one plan to the next.
/// </summary>
public static class ConversionPlanBuilder
{
    /// <summary>
    /// Returns one plan item per resolved input, numbered from 1 in resolution order. Each item's
    /// action follows a fixed precedence of Blocked, then Skip, then Convert. An item with one
    /// incompatible output is Blocked even if another of its outputs already exists under
    /// SkipExisting.
    /// </summary>
    public static ConversionPlan Build(
        ConversionRequest request,
        IReadOnlyList<BatchConversionInput>? batchInputs = null)
    {
        // One set is shared by every item and passed into each path resolution, so later items see
        // paths already claimed by earlier ones. Paths that differ only in letter case count as
        // the same.
        var occupied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var resolvedInputs = BatchConversionInputMapper.Resolve(request, batchInputs);
        var items = new List<ConversionPlanItem>();
        for (var index = 0; index < resolvedInputs.Count; index++)
        {
            var resolved = resolvedInputs[index];
            // The copy carries every option of the original but takes this item's input files and
            // output directory, so path prediction works per item.
            var itemRequest = CopyForInputFiles(request, resolved.InputFiles, resolved.OutputDirectory);
            // The naming context covers only this iteration. The using declaration disposes it at
            // the end of the loop body, after this item's outputs have been predicted.
            using var _ = OutputNamingContext.Begin(itemRequest);
            var outputs = PredictOutputs(itemRequest, occupied);
            // Only the first incompatible output supplies the reason shown for the item.
            var blockedOutput = outputs.FirstOrDefault(output => !output.IsCompatible);
            // A single existing output is enough. For example, if a CSV and an XLSX are planned
            // and only the XLSX is present, the whole item is marked Skip. Under any other policy,
            // existing outputs never make the item Skip.
            var wouldSkipExisting = itemRequest.OutputPolicy == OutputPathPolicy.SkipExisting &&
                                    outputs.Any(output => output.Exists);
            // The reason follows the same precedence as the action: the blocking output's issue,
            // else the skip message, else null for Convert. An operation with no predicted outputs
            // yields Convert with an empty output list.
            items.Add(new ConversionPlanItem(
                index + 1,
                resolved.InputFiles,
                outputs,
                blockedOutput is not null ? "Blocked" : wouldSkipExisting ? "Skip" : "Convert",
                blockedOutput?.BlockingIssue ?? (wouldSkipExisting
                    ? "At least one planned output already exists."
                    : null),
                resolved.OutputDirectory,
                resolved.SourceRoot,
                resolved.RelativeInputPaths));
        }

        // Storage is assessed once for the whole plan, over the output directories of every
        // resolved input rather than per item.
        var storage = ConversionStoragePolicy.Assess(
            request,
            resolvedInputs.Select(input => input.OutputDirectory));
        if (storage.IsBlocked)
        {
            // A blocked storage result overrides every item, including ones already marked Skip or
            // Blocked for another reason. The with expression copies each record and changes only
            // the action and the reason.
            items = items.Select(item => item with
            {
                Action = "Blocked",
                Reason = "Disk full: output or temporary volume has no available space."
            }).ToList();
        }

        // Discovery summaries are reduced to one per root directory. Nulls are dropped, roots are
        // compared ignoring case, and the first summary seen for a root is kept.
        return new ConversionPlan(
            3,
            request.Operation,
            request.OutputPolicy.ToString(),
            items,
            resolvedInputs
                .Select(input => input.Discovery)
                .Where(summary => summary is not null)
                .Cast<FolderInputDiscoverySummary>()
                .GroupBy(summary => summary.RootDirectory, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray(),
            storage);
    }

    /// <summary>
    /// Maps the operation to its predicted outputs. Per-page OCR options take precedence when the
    /// operation supports them, and they give a single folder. Otherwise the first switch handles
    /// most operations; its default tests for legacy image operations and otherwise breaks out to
    /// the second switch. An operation neither switch handles returns an empty list. Most cases
    /// name the output after the safe stem of the first input, so they need at least one input
    /// file.
    /// </summary>
    private static IReadOnlyList<ConversionPlanOutput> PredictOutputs(
        ConversionRequest request,
        HashSet<string> occupied)
    {
        if (request.PerPageOcrOptions is not null &&
            PerPageOcrPolicy.Supports(request.Operation))
        {
            return new[]
            {
                PredictDirectory(request, PerPageOcrPolicy.OutputFolderName(request), occupied)
            };
        }

        switch (request.Operation)
        {
            case ConversionOperation.MergePdf:
                // Merge is the one case whose name can come from a timestamp; see
                // GetMergeOutputName.
                return new[]
                {
                    PredictFile(request, GetMergeOutputName(request), occupied)
                };
            case ConversionOperation.ImagesStitchPng:
            case ConversionOperation.ImagesStitchJpeg:
                return PredictStitch(request, occupied);
            case ConversionOperation.ImagesContactSheetJpeg:
            case ConversionOperation.ImagesContactSheetPng:
                return PredictContactSheet(request, occupied);
            case ConversionOperation.ImagesToPdf:
                return new[]
                {
                    PredictFile(request, ImagePdfBuilder.GetOutputFileName(request), occupied)
                };
            case ConversionOperation.BurstPdf:
                // Burst predicts a folder rather than a file; for an input whose safe stem is
                // report, the folder is named report_pages.
                return new[]
                {
                    PredictDirectory(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_pages", occupied)
                };
            case ConversionOperation.ComparePdf:
                return new[]
                {
                    PredictDirectory(request, "pdf-comparison", occupied)
                };
            // An explicit OutputFileName wins and gets .pdf appended unless it already ends in
            // .pdf in any letter case. A blank or whitespace-only name falls back to the stem plus
            // _nup.pdf.
            case ConversionOperation.NUpPdf:
                return new[]
                {
                    PredictFile(
                        request,
                        string.IsNullOrWhiteSpace(request.OutputFileName)
                            ? PathHelpers.SafeFileStem(request.InputFiles[0]) + "_nup.pdf"
                            : EnsureExtension(request.OutputFileName, ".pdf"),
                        occupied)
                };
            case ConversionOperation.CropPdfMargins:
                return new[]
                {
                    PredictFile(
                        request,
                        PathHelpers.SafeFileStem(request.InputFiles[0]) + "_cropped.pdf",
                        occupied)
                };
            case ConversionOperation.PdfRegionToPng:
            case ConversionOperation.PdfRegionToJpg:
                return new[]
                {
                    PredictDirectory(request, PdfRegionImageExporter.FolderName(request), occupied)
                };
            case ConversionOperation.ImportPdfAttachments:
                return new[]
                {
                    PredictFile(
                        request,
                        PathHelpers.SafeFileStem(request.InputFiles[0]) + "_with_attachments.pdf",
                        occupied)
                };
            case ConversionOperation.PdfToTiff:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".tif", occupied)
                };
            case ConversionOperation.FlattenPdfForms:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_flattened.pdf", occupied)
                };
            case ConversionOperation.AddPdfAnnotations:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_annotated.pdf", occupied)
                };
            case ConversionOperation.FillPdfForm:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_filled.pdf", occupied)
                };
            case ConversionOperation.RasterRedactPdf:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_redacted.pdf", occupied)
                };
            case ConversionOperation.EditPdfMetadata:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_metadata.pdf", occupied)
                };
            case ConversionOperation.EditPdfBookmarks:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_bookmarks.pdf", occupied)
                };
            case ConversionOperation.NumberPdfPages:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_numbered.pdf", occupied)
                };
            // Uses the same naming rule as N-up, with _composed.pdf as the fallback.
            case ConversionOperation.ComposePdfPages:
                return new[]
                {
                    PredictFile(
                        request,
                        string.IsNullOrWhiteSpace(request.OutputFileName)
                            ? PathHelpers.SafeFileStem(request.InputFiles[0]) + "_composed.pdf"
                            : EnsureExtension(request.OutputFileName, ".pdf"),
                        occupied)
                };
            case ConversionOperation.OrganizePdfPages:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_organized.pdf", occupied)
                };
            // The page range is folded into the name. For example, stem doc with range 1-3, 5
            // gives doc_pages_1_3__5.pdf, because the hyphen, the comma and the space each become
            // an underscore.
            case ConversionOperation.ExtractPages:
                return new[]
                {
                    PredictFile(
                        request,
                        PathHelpers.SafeFileStem(request.InputFiles[0]) +
                        "_pages_" + NormalizePageRangeForName(request.PageRange) + ".pdf",
                        occupied)
                };
            case ConversionOperation.EncryptPdf:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_encrypted.pdf", occupied)
                };
            case ConversionOperation.DecryptPdf:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_decrypted.pdf", occupied)
                };
            case ConversionOperation.CompressPdf:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_compressed.pdf", occupied)
                };
            case ConversionOperation.OptimizePdf:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_optimized.pdf", occupied)
                };
            case ConversionOperation.CleanPdfPages:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_cleaned.pdf", occupied)
                };
            case ConversionOperation.CreatePdfTableOfContents:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_toc.pdf", occupied)
                };
            case ConversionOperation.EditPdfPageLabels:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_labels.pdf", occupied)
                };
            case ConversionOperation.ExtractPdfAttachments:
                return new[]
                {
                    PredictDirectory(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_attachments", occupied)
                };
            case ConversionOperation.ExtractPdfImages:
                return new[]
                {
                    PredictDirectory(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_images", occupied)
                };
            case ConversionOperation.ExtractPdfTables:
                // Table extraction is the only case here that predicts two files, a CSV and an
                // XLSX with the same stem; both go through the shared occupied set.
                return new ConversionPlanOutput[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_tables.csv", occupied),
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_tables.xlsx", occupied)
                };
            case ConversionOperation.PdfToText:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".txt", occupied)
                };
            case ConversionOperation.PdfOcrText:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_ocr.txt", occupied)
                };
            case ConversionOperation.PdfOcrSearchablePdf:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_searchable.pdf", occupied)
                };
            case ConversionOperation.PdfOcrDocx:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_ocr.docx", occupied)
                };
            case ConversionOperation.ImageOcrText:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_ocr.txt", occupied)
                };
            case ConversionOperation.ImageOcrSearchablePdf:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_searchable.pdf", occupied)
                };
            case ConversionOperation.RotatePdfPages:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_rotated.pdf", occupied)
                };
            case ConversionOperation.DeletePdfPages:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_deleted.pdf", occupied)
                };
            case ConversionOperation.WatermarkPdf:
                return new[]
                {
                    PredictFile(
                        request,
                        PathHelpers.SafeFileStem(request.InputFiles[0]) + "_watermarked.pdf",
                        occupied)
                };
            case ConversionOperation.PdfToPng:
                return new[]
                {
                    PredictDirectory(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_png_pages", occupied)
                };
            case ConversionOperation.PdfToJpg:
                return new[]
                {
                    PredictDirectory(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_jpg_pages", occupied)
                };
            case ConversionOperation.PdfToDocx:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".docx", occupied)
                };
            case ConversionOperation.PdfToLegacyDoc:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".doc", occupied)
                };
            case ConversionOperation.PdfToXlsx:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".xlsx", occupied)
                };
            case ConversionOperation.PdfToDoc:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".doc", occupied)
                };
            case ConversionOperation.PdfToXls:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".xls", occupied)
                };
            case ConversionOperation.PowerPointNotesToText:
                return new[]
                {
                    PredictFile(
                        request,
                        PathHelpers.SafeFileStem(request.InputFiles[0]) + "_notes.txt",
                        occupied)
                };
            // These three source kinds share one naming rule, so for the same stem the Word,
            // PowerPoint and Excel text exports predict the same name.
            case ConversionOperation.WordToTxt:
            case ConversionOperation.PowerPointToText:
            case ConversionOperation.ExcelToText:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".txt", occupied)
                };
            case ConversionOperation.WordToRtf:
            case ConversionOperation.PowerPointToRtf:
            case ConversionOperation.ExcelToRtf:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".rtf", occupied)
                };
            // Legacy image operations produce a folder named after the stem, an underscore, the
            // policy's suffix and then _pages. All other unmatched operations fall through to the
            // second switch.
            default:
                if (LegacyOfficeFormatPolicy.IsImage(request.Operation))
                {
                    return new[]
                    {
                        PredictDirectory(
                            request,
                            PathHelpers.SafeFileStem(request.InputFiles[0]) + "_" + LegacyOfficeFormatPolicy.ImageSuffix(request.Operation) + "_pages",
                            occupied)
                    };
                }

                break;
        }

        // Handles the operations left over from the first switch. Its default yields no outputs,
        // which Build treats as an item with nothing to block or skip.
        switch (request.Operation)
        {
            case ConversionOperation.PdfToSwf:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".swf", occupied)
                };
            case ConversionOperation.ImageToPng:
                // Single-image conversions may predict several files, one per name the transcoder
                // reports.
                return PredictImageOutputs(request, ImageOutputFormat.Png, ".png", occupied);
            case ConversionOperation.ImageToJpg:
                return PredictImageOutputs(request, ImageOutputFormat.Jpeg, ".jpg", occupied);
            case ConversionOperation.ImageToBmp:
                return PredictImageOutputs(request, ImageOutputFormat.Bmp, ".bmp", occupied);
            case ConversionOperation.ImageToTiff:
                return PredictImageOutputs(request, ImageOutputFormat.Tiff, ".tif", occupied);
            case ConversionOperation.ImageTiffAssembly:
                return PredictTiffAssembly(request, occupied);
            case ConversionOperation.WordToPdf:
            case ConversionOperation.ExcelToPdf:
            case ConversionOperation.PowerPointToPdf:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".pdf", occupied)
                };
            case ConversionOperation.WordToHtml:
            case ConversionOperation.ExcelToHtml:
                return new[]
                {
                    PredictFile(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + ".html", occupied)
                };
            default:
                return Array.Empty<ConversionPlanOutput>();
        }
    }

    /// <summary>
    /// Asks the transcoder for the names it would write for the first input, which can be more than
    /// one. If reading the input fails with an I/O, unsupported, format or access error, it falls
    /// back to one name made of the stem plus the given extension. Any other exception propagates
    /// out of Build. Each name is then resolved through PredictFile with the shared occupied set.
    /// </summary>
    private static IReadOnlyList<ConversionPlanOutput> PredictImageOutputs(
        ConversionRequest request,
        ImageOutputFormat outputFormat,
        string extension,
        HashSet<string> occupied)
    {
        IReadOnlyList<string> names;
        try
        {
            names = ImageTranscoder.GetOutputFileNames(
                request.InputFiles[0],
                outputFormat,
                request.ImageFrameOrder);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is NotSupportedException ||
            exception is FormatException ||
            exception is UnauthorizedAccessException)
        {
            names = new[] { PathHelpers.SafeFileStem(request.InputFiles[0]) + extension };
        }

        return names
            .Select(name => PredictFile(request, name, occupied))
            .ToArray();
    }

    /// <summary>
    /// Resolves the file name under the request's output directory using the output policy and the
    /// occupied set, then classifies the resulting path.
    /// </summary>
    private static ConversionPlanOutput PredictFile(
        ConversionRequest request,
        string fileName,
        HashSet<string> occupied)
    {
        var path = PathHelpers.ResolveOutputFilePath(
            request.OutputDirectory,
            fileName,
            request.OutputPolicy,
            false,
            occupied);
        return NewOutput(path, "File", request);
    }

    /// <summary>
    /// Works like PredictFile but for folders: it uses the directory resolver and marks the output
    /// kind as Directory.
    /// </summary>
    private static ConversionPlanOutput PredictDirectory(
        ConversionRequest request,
        string folderName,
        HashSet<string> occupied)
    {
        var path = PathHelpers.ResolveOutputDirectoryPath(
            request.OutputDirectory,
            folderName,
            request.OutputPolicy,
            false,
            occupied);
        return NewOutput(path, "Directory", request);
    }

    /// <summary>
    /// Builds one output entry. A file or a folder at the path counts as existing. The action is
    /// Overwrite or Skip only when the path exists under the matching policy, and Create otherwise;
    /// for example, SkipExisting with nothing on disk gives Create. Any incompatibility replaces
    /// the action with Blocked.
    /// </summary>
    private static ConversionPlanOutput NewOutput(string path, string kind, ConversionRequest request)
    {
        var exists = File.Exists(path) || Directory.Exists(path);
        var action = request.OutputPolicy switch
        {
            OutputPathPolicy.Overwrite when exists => "Overwrite",
            OutputPathPolicy.SkipExisting when exists => "Skip",
            _ => "Create"
        };
        var toolPath = ToolPathPolicy.Assess(request, path, kind);
        // Paths are compared after full-path expansion and ignoring case, so a relative attachment
        // path still matches the absolute output path.
        var targetsSelectedAttachment = PdfAttachmentImporter.Inputs(request)
            .Any(input => string.Equals(Path.GetFullPath(input), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        // An output is compatible only if the tool path check passes and the output does not land
        // on a selected attachment. When both checks fail, the attachment message is the one
        // reported.
        var compatible = toolPath.IsCompatible && !targetsSelectedAttachment;
        return new ConversionPlanOutput(
            path,
            kind,
            exists,
            compatible ? action : "Blocked",
            toolPath.PathLength,
            toolPath.ProjectedToolPathLength,
            toolPath.ToolPathLimit,
            compatible,
            targetsSelectedAttachment
                ? "Output path would overwrite a selected attachment file."
                : toolPath.BlockingIssue);
    }

    /// <summary>
    /// Stitch, contact sheet and TIFF assembly share this shape: the builder's Layout runs on the
    /// request first, and then one file named by that builder is predicted.
    /// </summary>
    private static IReadOnlyList<ConversionPlanOutput> PredictTiffAssembly(
        ConversionRequest request,
        HashSet<string> occupied)
    {
        ImageTiffAssemblyBuilder.Layout(request);
        return new[]
        {
            PredictFile(request, ImageTiffAssemblyBuilder.OutputFileName(request), occupied)
        };
    }

    private static IReadOnlyList<ConversionPlanOutput> PredictStitch(
        ConversionRequest request,
        HashSet<string> occupied)
    {
        ImageStitchBuilder.Layout(request);
        return new[]
        {
            PredictFile(request, ImageStitchBuilder.OutputFileName(request), occupied)
        };
    }

    private static IReadOnlyList<ConversionPlanOutput> PredictContactSheet(
        ConversionRequest request,
        HashSet<string> occupied)
    {
        ImageContactSheetBuilder.Layout(request);
        return new[]
        {
            PredictFile(request, ImageContactSheetBuilder.OutputFileName(request), occupied)
        };
    }

    /// <summary>
    /// Name precedence is an explicit OutputFileName with .pdf ensured; else merged.pdf when a
    /// naming template is set; else merged_ followed by the local date and time to the second. The
    /// last form changes between runs, so two plans built in different seconds predict different
    /// names.
    /// </summary>
    private static string GetMergeOutputName(ConversionRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.OutputFileName))
        {
            return EnsureExtension(request.OutputFileName!, ".pdf");
        }

        if (!string.IsNullOrWhiteSpace(request.OutputNamingTemplate))
        {
            return "merged.pdf";
        }

        return $"merged_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
    }

    /// <summary>
    /// Builds a fresh request that carries the original's options and policy but uses the given
    /// input files and output directory. Any request property not assigned in this initializer
    /// keeps its default in the copy, so an option added to the request must also be copied here
    /// for plans to honor it.
    /// </summary>
    private static ConversionRequest CopyForInputFiles(
        ConversionRequest request,
        IReadOnlyList<string> inputFiles,
        string? outputDirectory)
    {
        return new ConversionRequest
        {
            Operation = request.Operation,
            InputFiles = inputFiles,
            OutputDirectory = outputDirectory,
            ToolsDirectory = request.ToolsDirectory,
            OutputFileName = request.OutputFileName,
            PageRange = request.PageRange,
            InputPassword = request.InputPassword,
            OwnerPassword = request.OwnerPassword,
            UserPassword = request.UserPassword,
            JpegQuality = request.JpegQuality,
            PowerPointPdfOptions = request.PowerPointPdfOptions,
            WordPdfOptions = request.WordPdfOptions,
            ExcelPdfOptions = request.ExcelPdfOptions,
            ImageTransformOptions = request.ImageTransformOptions,
            PerPageOcrOptions = request.PerPageOcrOptions,
            PdfManualTableOptions = request.PdfManualTableOptions,
            PdfDocxReadingOptions = request.PdfDocxReadingOptions,
            DocxFormattingOptions = request.DocxFormattingOptions,
            DocxImageOptions = request.DocxImageOptions,
            OutputNamingTemplate = request.OutputNamingTemplate,
            PdfNUpOptions = request.PdfNUpOptions,
            PdfCropOptions = request.PdfCropOptions,
            PdfBookmarkOptions = request.PdfBookmarkOptions,
            PdfMetadataOptions = request.PdfMetadataOptions,
            PdfRasterRedactionOptions = request.PdfRasterRedactionOptions,
            PdfFormFillOptions = request.PdfFormFillOptions,
            PdfAnnotationOptions = request.PdfAnnotationOptions,
            PdfFormFlattenOptions = request.PdfFormFlattenOptions,
            PdfTiffOptions = request.PdfTiffOptions,
            PdfRegionImageOptions = request.PdfRegionImageOptions,
            PdfAttachmentImportOptions = request.PdfAttachmentImportOptions,
            ImageContactSheetOptions = request.ImageContactSheetOptions,
            ImageStitchOptions = request.ImageStitchOptions,
            ImageJpegTargetOptions = request.ImageJpegTargetOptions,
            PdfWatermarkOptions = request.PdfWatermarkOptions,
            PdfSplitOptions = request.PdfSplitOptions,
            PdfAttachmentOptions = request.PdfAttachmentOptions,
            PdfPageLabelOptions = request.PdfPageLabelOptions,
            PdfTocOptions = request.PdfTocOptions,
            PdfImageDpi = request.PdfImageDpi,
            ImageGrayscale = request.ImageGrayscale,
            ImageFileNamePattern = request.ImageFileNamePattern,
            ImageFrameOrder = request.ImageFrameOrder,
            ImagePdfPaperSize = request.ImagePdfPaperSize,
            ImagePdfOrientation = request.ImagePdfOrientation,
            ImagePdfMarginMillimeters = request.ImagePdfMarginMillimeters,
            PdfRotationDegrees = request.PdfRotationDegrees,
            WatermarkText = request.WatermarkText,
            OcrLanguage = request.OcrLanguage,
            OcrUserWordsFile = request.OcrUserWordsFile,
            OcrEnginePreference = request.OcrEnginePreference,
            OcrPreprocessingMode = request.OcrPreprocessingMode,
            OcrPdfMode = request.OcrPdfMode,
            OcrBlankPagePolicy = request.OcrBlankPagePolicy,
            OcrQualityPolicy = request.OcrQualityPolicy,
            OcrMinimumMeanConfidence = request.OcrMinimumMeanConfidence,
            DocxLayoutMode = request.DocxLayoutMode,
            WorkerTimeoutSeconds = request.WorkerTimeoutSeconds,
            OutputPolicy = request.OutputPolicy
        };
    }

    /// <summary>
    /// Appends the extension unless the name already ends with it, ignoring case. For example,
    /// Report.PDF stays as it is, report becomes report.pdf, and report.txt becomes report.txt.pdf.
    /// </summary>
    private static string EnsureExtension(string fileName, string extension)
    {
        return string.Equals(Path.GetExtension(fileName), extension, StringComparison.OrdinalIgnoreCase)
            ? fileName
            : fileName + extension;
    }

    /// <summary>
    /// Makes a page range usable in a file name by trimming it and turning commas, hyphens and
    /// spaces into underscores. Null gives range, and a whitespace-only value trims to empty and
    /// also gives range.
    /// </summary>
    private static string NormalizePageRangeForName(string? pageRange)
    {
        var normalized = (pageRange ?? "range").Trim()
            .Replace(',', '_')
            .Replace('-', '_')
            .Replace(' ', '_');
        return string.IsNullOrWhiteSpace(normalized) ? "range" : normalized;
    }
}
