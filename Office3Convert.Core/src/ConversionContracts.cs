/*
 * Validates conversion requests and computes a fingerprint for each one, using separate checks for
 * the request's own values and for its environment. ConversionRequestBoundaryValidator passes the
 * request to each feature's validator. It then requires every operation-specific option block to
 * appear only with its own operation, and checks numeric ranges. ConversionRequestValidator checks
 * the surroundings: input files, the legacy SWF tool, Office COM registration and tool
 * compatibility. Its last step may create the output directory. ConversionRequestFingerprint turns
 * the settings into one text payload and hashes it with SHA-256, recording passwords only as
 * present or absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Office3Convert.Core;

internal static class ConversionRequestBoundaryValidator
{
    /// <summary>
    /// Throws on the first rule that fails. The feature validators run first, in the listed order,
    /// so their exceptions take priority over the cross-field checks below. Nothing here looks at
    /// input files or directories.
    /// </summary>
    public static void Validate(ConversionRequest request)
    {
        ImageJpegTargetEncoder.ValidateRequest(request);
        ImageFrameSelectionPolicy.ValidateRequest(request);
        ImageStitchBuilder.ValidateRequest(request);
        ImageTiffAssemblyBuilder.ValidateRequest(request);
        ImageContactSheetBuilder.ValidateRequest(request);
        PdfToTiffWriter.ValidateRequest(request);
        PdfRegionImageExporter.ValidateRequest(request);
        PdfAttachmentImporter.ValidateRequest(request);
        PdfFormFlattener.ValidateRequest(request);
        PdfFormFiller.ValidateRequest(request);
        PdfAnnotationWriter.ValidateRequest(request);
        PdfRasterRedactor.ValidateRequest(request);
        PowerPointPdfExportPolicy.Validate(request);
        WordPdfExportPolicy.Validate(request);
        ExcelPdfExportPolicy.Validate(request);
        PdfSplitPolicy.Validate(request);
        ImageTransform.Validate(request);
        OutputNamingPolicy.Validate(request.OutputNamingTemplate);
        PdfManualTableExtractor.Validate(request);
        PdfDocxReadingPolicy.Validate(request);
        DocxFormattingPolicy.Validate(request);
        DocxImagePolicy.Validate(request);
        PerPageOcrPolicy.Validate(request);
        OcrUserWordsPolicy.Validate(request);
        PdfAttachmentProcessor.ValidateOptions(request);
        PdfTocProcessor.ValidateRequest(request);
        PdfPageLabelProcessor.ValidateRequest(request);
        // ComparePdf only lowers the upper DPI bound to 300. A value below 36 passes this check
        // and is rejected by the general 36–1200 check further down.
        if (request.Operation == ConversionOperation.ComparePdf && request.PdfImageDpi > 300)
        {
            throw new ArgumentException(UiText.T("PDF比较DPI须为36～300。"));
        }
        // Each option block below follows the same pattern: if the block is present, it must
        // belong to its operation, and only then is its content validated.
        PdfNUpOptions? nup = request.PdfNUpOptions;
        if (nup != null)
        {
            if (request.Operation != ConversionOperation.NUpPdf)
            {
                throw new ArgumentException(UiText.T("拼版配置只用于PDF拼版。"));
            }
            // The return value of Layout is discarded; the call is made here for its checks on the
            // options.
            PdfNUpPolicy.Layout(nup);
        }
        PdfCropOptions? crop = request.PdfCropOptions;
        if (crop != null)
        {
            if (request.Operation != ConversionOperation.CropPdfMargins)
            {
                throw new ArgumentException(UiText.T("裁切配置只用于PDF裁白边。"));
            }
            PdfCropPolicy.Validate(crop);
            // Page-bound, spread-split and poster crops tie their settings to one source PDF, so
            // two or more inputs are rejected. Zero inputs pass here and are rejected later by
            // ConversionRequestValidator.
            if ((crop.Pages != null || crop.SpreadSplit != null || crop.Poster != null) && request.InputFiles.Count > 1)
            {
                throw new ArgumentException(UiText.T("源绑定的逐页裁切须单独选择对应的一份PDF。"));
            }
        }
        PdfBookmarkOptions? bookmarks = request.PdfBookmarkOptions;
        if (bookmarks != null)
        {
            if (request.Operation != ConversionOperation.EditPdfBookmarks)
            {
                throw new ArgumentException(UiText.T("书签配置只用于PDF书签操作。"));
            }
            PdfBookmarkPolicy.Validate(bookmarks);
        }
        PdfWatermarkOptions? watermark = request.PdfWatermarkOptions;
        // One watermark/style block serves two operations, WatermarkPdf and NumberPdfPages, so
        // both are accepted here.
        if (watermark != null &&
            request.Operation is not (ConversionOperation.WatermarkPdf or
                                          ConversionOperation.NumberPdfPages))
        {
            throw new ArgumentException(UiText.T("水印/页码样式配置只用于PDF水印或页码操作。"));
        }
        if (watermark != null)
        {
            PdfWatermarkPolicy.Validate(watermark);
        }
        PdfMetadataOptions? metadata = request.PdfMetadataOptions;
        if (metadata != null && request.Operation != ConversionOperation.EditPdfMetadata)
        {
            throw new ArgumentException(UiText.T("元数据参数只用于PDF元数据编辑。"));
        }
        if (metadata != null)
        {
            PdfMetadataProcessor.Validate(metadata);
        }
        // Unlike the other blocks, metadata options are required for their operation:
        // EditPdfMetadata with no fields is rejected instead of running with nothing to change.
        if (request.Operation == ConversionOperation.EditPdfMetadata &&
            request.PdfMetadataOptions == null)
        {
            throw new ArgumentException(UiText.T("请明确输入元数据编辑字段。"));
        }
        OutputNameValidator.ValidateOptionalLeaf(request.OutputFileName, "output file name");
        // The bounds are inclusive: 0 and 100 pass, while -1 and 101 throw.
        if (request.JpegQuality is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(request.JpegQuality), "JPEG quality must be between 0 and 100.");
        }
        if (request.PdfImageDpi is < 36 or > 1200)
        {
            throw new ArgumentOutOfRangeException(nameof(request.PdfImageDpi), "PDF image DPI must be between 36 and 1200.");
        }
        // 86,400 seconds is 24 hours; 0 is inside the accepted range.
        if (request.WorkerTimeoutSeconds is < 0 or > 86_400)
        {
            throw new ArgumentOutOfRangeException(nameof(request.WorkerTimeoutSeconds), "Worker timeout must be between 0 and 86400 seconds.");
        }
        // Rotation is checked only for RotatePdfPages, so other operations may carry any value,
        // including 0.
        if (request.Operation == ConversionOperation.RotatePdfPages &&
            request.PdfRotationDegrees is not (90 or 180 or 270))
        {
            throw new ArgumentOutOfRangeException(
                nameof(request.PdfRotationDegrees),
                "PDF rotation must be 90, 180, or 270 degrees."
            );
        }
    }
}

public static class ConversionRequestFingerprint
{
    /// <summary>
    /// Overload that takes password presence from the request's own password strings.
    /// </summary>
    public static string Compute(ConversionRequest request)
    {
        return Compute(request, (SecretPresenceOverride?)null);
    }

    /// <summary>
    /// Starts with a JSON object of scalar settings, then appends one labeled line for each
    /// non-null option block, then hashes the whole payload. A null block adds nothing, so an
    /// optional block that stays null leaves existing fingerprints unchanged. The labels keep
    /// blocks from different properties apart even if their JSON were identical.
    /// </summary>
    public static string Compute(
        ConversionRequest request,
        SecretPresenceOverride? secretPresenceOverride)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Password text never enters the payload; only whether each password is non-empty does.
        // When secretPresenceOverride supplies a value, that value replaces the check on the
        // request's string. Property order here sets the JSON order, so reordering these lines
        // changes every fingerprint.
        string payload = JsonSerializer.Serialize(new
        {
            request.Operation,
            request.OutputFileName,
            request.PageRange,
            request.JpegQuality,
            request.PdfImageDpi,
            request.ImageGrayscale,
            request.ImageFileNamePattern,
            request.ImagePdfPaperSize,
            request.ImagePdfOrientation,
            request.ImagePdfMarginMillimeters,
            request.PdfRotationDegrees,
            request.WatermarkText,
            request.OcrLanguage,
            request.OcrEnginePreference,
            request.OcrPreprocessingMode,
            request.OcrPdfMode,
            request.OcrBlankPagePolicy,
            request.OcrQualityPolicy,
            request.OcrMinimumMeanConfidence,
            request.DocxLayoutMode,
            request.OutputPolicy,
            HasInputPassword = secretPresenceOverride?.HasInputPassword
                ?? !string.IsNullOrEmpty(request.InputPassword),
            HasOwnerPassword = secretPresenceOverride?.HasOwnerPassword
                ?? !string.IsNullOrEmpty(request.OwnerPassword),
            HasUserPassword = secretPresenceOverride?.HasUserPassword
                ?? !string.IsNullOrEmpty(request.UserPassword)
        });
        if (request.PowerPointPdfOptions != null)
        {
            payload += "\nPowerPointPdfOptions:" +
                JsonSerializer.Serialize(request.PowerPointPdfOptions);
        }
        if (request.WordPdfOptions != null)
        {
            payload += "\nWordPdfOptions:" +
                JsonSerializer.Serialize(request.WordPdfOptions);
        }
        if (request.ExcelPdfOptions != null)
        {
            payload += "\nExcelPdfOptions:" +
                JsonSerializer.Serialize(request.ExcelPdfOptions);
        }
        if (request.ExcelPdfOptions != null)
        {
            payload += "\nExcelPdfOptions:" +
                JsonSerializer.Serialize(request.ExcelPdfOptions);
        }
        if (request.PdfPageLabelOptions != null)
        {
            payload += "\nPdfPageLabelOptions:" +
                JsonSerializer.Serialize(request.PdfPageLabelOptions);
        }
        if (request.PdfTocOptions != null)
        {
            payload += "\nPdfTocOptions:" +
                JsonSerializer.Serialize(request.PdfTocOptions);
        }
        if (request.PdfAttachmentOptions != null)
        {
            payload += "\nPdfAttachmentOptions:" +
                JsonSerializer.Serialize(request.PdfAttachmentOptions);
        }
        if (request.PdfSplitOptions != null)
        {
            payload += "\nPdfSplitOptions:" +
                JsonSerializer.Serialize(request.PdfSplitOptions);
        }
        // The value PdfWatermarkPolicy.ImageFingerprint returns is appended after the options
        // JSON, so the hash can change even when the options themselves serialize the same way.
        if (request.PdfWatermarkOptions != null)
        {
            payload += "\nPdfWatermarkOptions:" +
                JsonSerializer.Serialize(request.PdfWatermarkOptions) +
                "\nWatermarkImage:" +
                PdfWatermarkPolicy.ImageFingerprint(
                    request.PdfWatermarkOptions);
        }
        // Whitespace-only orders are skipped and the rest are trimmed, so " 3,1,2 " and "3,1,2"
        // produce the same fingerprint.
        if (!string.IsNullOrWhiteSpace(request.ImageFrameOrder))
        {
            payload += $"\nImageFrameOrder:v1:{request.ImageFrameOrder.Trim()}";
        }
        if (request.ImageJpegTargetOptions != null)
        {
            payload += "\nImageJpegTargetOptions:v1:" + JsonSerializer.Serialize(
                request.ImageJpegTargetOptions);
        }
        if (request.ImageStitchOptions != null)
        {
            payload += "\nImageStitchOptions:v1:" + JsonSerializer.Serialize(
                request.ImageStitchOptions);
        }
        if (request.ImageContactSheetOptions != null)
        {
            payload += "\nImageContactSheetOptions:v1:" + JsonSerializer.Serialize(
                request.ImageContactSheetOptions);
        }
        if (request.PdfAttachmentImportOptions != null)
        {
            payload += "\nPdfAttachmentImportOptions:v1:" +
                JsonSerializer.Serialize(request.PdfAttachmentImportOptions);
        }
        if (request.PdfRegionImageOptions != null)
        {
            payload += "\nPdfRegionImageOptions:v1:" +
                JsonSerializer.Serialize(request.PdfRegionImageOptions);
        }
        if (request.PdfTiffOptions != null)
        {
            payload += "\nPdfTiffOptions:v1:" + JsonSerializer.Serialize(
                request.PdfTiffOptions);
        }
        if (request.PdfFormFlattenOptions != null)
        {
            payload += "\nPdfFormFlattenOptions:v1:" +
                JsonSerializer.Serialize(request.PdfFormFlattenOptions);
        }
        if (request.PdfAnnotationOptions != null)
        {
            payload += "\nPdfAnnotationOptions:v1:" + JsonSerializer.Serialize(
                request.PdfAnnotationOptions);
        }
        if (request.PdfFormFillOptions != null)
        {
            payload += "\nPdfFormFillOptions:v1:" + JsonSerializer.Serialize(
                request.PdfFormFillOptions);
        }
        if (request.PdfRasterRedactionOptions != null)
        {
            payload += "\nPdfRasterRedactionOptions:v1:" + JsonSerializer.Serialize(
                request.PdfRasterRedactionOptions);
        }
        if (request.PdfMetadataOptions != null)
        {
            payload += "\nPdfMetadataOptions:" + JsonSerializer.Serialize(
                request.PdfMetadataOptions);
        }
        if (request.PdfBookmarkOptions != null)
        {
            payload += "\nPdfBookmarkOptions:" + JsonSerializer.Serialize(
                request.PdfBookmarkOptions);
        }
        if (request.PdfCropOptions != null)
        {
            payload += "\nPdfCropOptions:" + JsonSerializer.Serialize(
                request.PdfCropOptions);
        }
        if (request.PdfNUpOptions != null)
        {
            payload += "\nPdfNUpOptions:" + JsonSerializer.Serialize(
                request.PdfNUpOptions);
        }
        if (request.ImageTransformOptions != null)
        {
            payload += "\nImageTransformOptions:" + JsonSerializer.Serialize(
                request.ImageTransformOptions);
        }
        // Adds a fixed marker when GifInputPolicy applies to the operation and at least one input
        // counts as a GIF. Such a request then hashes differently from the same settings without
        // GIF input.
        if (GifInputPolicy.AppliesTo(request.Operation) &&
            request.InputFiles.Any(GifInputPolicy.IsGifInput))
        {
            payload += "\nGifVisibleFrames:1";
        }
        // The nested image watermark is already part of the transform JSON above. Its asset
        // fingerprint is added as a separate line on top of that.
        ImageWatermarkOptions? transformedImageWatermark =
            request.ImageTransformOptions?.Watermark;
        if (transformedImageWatermark != null)
        {
            payload += "\nImageWatermarkAsset:" +
                ImageWatermark.Fingerprint(transformedImageWatermark);
        }
        if (request.PerPageOcrOptions != null)
        {
            // The workspace fingerprint is joined directly after the options JSON, with no label
            // between them.
            payload += "\nPerPageOcrOptions:" + JsonSerializer.Serialize(
                request.PerPageOcrOptions) + PerPageOcrPolicy.WorkspaceFingerprint(
                request.PerPageOcrOptions);
        }
        if (request.PdfManualTableOptions != null)
        {
            payload += "\nPdfManualTableOptions:" + JsonSerializer.Serialize(
                request.PdfManualTableOptions);
        }
        if (request.PdfDocxReadingOptions != null)
        {
            payload += "\nPdfDocxReadingOptions:" + JsonSerializer.Serialize(
                request.PdfDocxReadingOptions);
        }
        if (request.DocxFormattingOptions != null)
        {
            payload += "\nDocxFormattingOptions:" + JsonSerializer.Serialize(
                request.DocxFormattingOptions);
        }
        if (request.DocxImageOptions != null)
        {
            payload += "\nDocxImageOptions:" + JsonSerializer.Serialize(
                request.DocxImageOptions);
        }
        PdfManualTableReviewReference? manualReview =
            request.PdfManualTableOptions?.Review;
        // The review is added through the fingerprint ManualTableReviewStore derives from the
        // review path, not as the path text itself.
        if (manualReview != null)
        {
            payload += "\nManualTableReviewSha256:" +
                ManualTableReviewStore.Fingerprint(manualReview.Path);
        }
        PdfManualTableOcrReference? manualOcr =
            request.PdfManualTableOptions?.OcrSource;
        if (manualOcr != null)
        {
            payload += "\nManualTableOcrWorkspace:" +
                PdfManualTableOcrSource.Fingerprint(manualOcr);
        }
        if (!string.IsNullOrWhiteSpace(request.OutputNamingTemplate))
        {
            payload += $"\nOutputNamingTemplate:{request.OutputNamingTemplate}";
        }
        // Both the path and the fingerprint OcrUserWordsPolicy derives from it are included, so
        // either one changing alters the hash.
        if (!string.IsNullOrWhiteSpace(request.OcrUserWordsFile))
        {
            payload += $"\nOcrUserWordsFile:{request.OcrUserWordsFile}" +
                $"\nOcrUserWordsSha256:{OcrUserWordsPolicy.Fingerprint(request.OcrUserWordsFile)}";
        }
        // The payload is hashed as UTF-8 bytes. The 32 hash bytes become 64 lowercase hex
        // characters; for example, a byte of 10 is written as "0a".
        using (SHA256 sha = SHA256.Create())
        {
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
            return string.Concat(bytes.Select(value => value.ToString("x2")));
        }
    }
}

/// <summary>
/// Checks the environment a request needs: input files, external tools and COM registration. Its
/// last step creates the output directory, unless the caller only checks (the CLI's dry run).
/// </summary>
public static class ConversionRequestValidator
{
    /// <summary>
    /// Each check throws on failure. The only write is the final CreateDirectory, which is reached
    /// only after every check has passed. WebP and layout checks run before the empty-input check.
    /// </summary>
    public static void Validate(ConversionRequest request, bool createOutputDirectory = true)
    {
        WebpInputPolicy.DemandInputs(request.InputFiles);
        ValidateImagePdfLayout(request);
        // NaN is tested separately because every comparison with NaN is false, so the range test
        // alone would let it through. Exactly 0 and 1 are accepted.
        if (double.IsNaN(request.OcrMinimumMeanConfidence) ||
            double.IsInfinity(request.OcrMinimumMeanConfidence) ||
            request.OcrMinimumMeanConfidence < 0 ||
            request.OcrMinimumMeanConfidence > 1)
        {
            throw new InvalidOperationException("OCR minimum mean confidence must be between 0 and 1.");
        }
        if (request.InputFiles.Count == 0)
        {
            throw new InvalidOperationException("Add at least one input file.");
        }

        // The directory is checked before p2s.exe, so a missing tools directory raises
        // DirectoryNotFoundException rather than FileNotFoundException for the executable.
        if (request.Operation.RequiresSwfTool() && !Directory.Exists(request.ToolsDirectory))
        {
            throw new DirectoryNotFoundException("Tools directory was not found: " + request.ToolsDirectory);
        }

        if (request.Operation.RequiresSwfTool())
        {
            var p2s = Path.Combine(request.ToolsDirectory, "p2s.exe");
            if (!File.Exists(p2s))
            {
                throw new FileNotFoundException("PDF to SWF still requires the legacy p2s.exe tool.", p2s);
            }
        }

        // A null ProgID means the operation needs no Office application. A null type from
        // GetTypeFromProgID means that ProgID is not registered on this machine.
        var progId = request.Operation.RequiredOfficeProgramId();
        if (progId is not null && Type.GetTypeFromProgID(progId) is null)
        {
            throw new InvalidOperationException(progId + " COM automation is not registered.");
        }

        // Every input is checked, and the first missing one throws with its path attached.
        foreach (var input in request.InputFiles)
        {
            if (!File.Exists(input))
            {
                throw new FileNotFoundException("Input file was not found.", input);
            }
        }

        // Reject operations whose behavior depends on tools this build cannot honor
        // before touching the output directory, so a rejected request leaves no trace.
        ToolPathPolicy.DemandCompatible(request);
        if (createOutputDirectory) Directory.CreateDirectory(request.OutputDirectory);
    }

    /// <summary>
    /// Public so the layout rules can be checked on their own. Operations other than ImagesToPdf
    /// return at once without any check.
    /// </summary>
    public static void ValidateImagePdfLayout(ConversionRequest request)
    {
        if (request.Operation != ConversionOperation.ImagesToPdf)
        {
            return;
        }
        // Enum.IsDefined rejects values cast from integers that have no named member in the enum.
        if (!Enum.IsDefined(typeof(ImagePdfPaperSize), request.ImagePdfPaperSize))
        {
            throw new InvalidOperationException("Image PDF paper size is not supported.");
        }
        if (!Enum.IsDefined(typeof(ImagePdfOrientation), request.ImagePdfOrientation))
        {
            throw new InvalidOperationException("Image PDF orientation is not supported.");
        }
        // The margin must be finite and within 0–50 mm inclusive; NaN is caught explicitly for the
        // same reason as the OCR confidence check.
        if (double.IsNaN(request.ImagePdfMarginMillimeters) ||
            double.IsInfinity(request.ImagePdfMarginMillimeters) ||
            request.ImagePdfMarginMillimeters < 0 ||
            request.ImagePdfMarginMillimeters > 50)
        {
            throw new InvalidOperationException("Image PDF margin must be between 0 and 50 millimeters.");
        }
    }
}
