/*
 * Checks each file or folder a conversion reports as output and turns each one into a validation
 * result, failing with an exception at the first problem. Validate first runs the checks owned by
 * the image builders, then rejects duplicate paths and any .docx or .xlsx that fails the
 * structural check, then rejects an empty list. After that it sends each path to ValidatePath,
 * which picks a check by file extension or by the request's operation. It attaches a fingerprint
 * to each result and passes each result's summary to the optional log callback, in the same order
 * as the input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;

namespace Office3Convert.Core;

public static class ConversionOutputValidator
{
    /// <summary>
    /// Returns one result per output path, in input order. Any failed check throws, so callers
    /// never receive a partial list.
    /// </summary>
    public static IReadOnlyList<ConversionOutputValidationResult> Validate(
        ConversionRequest request,
        IReadOnlyList<string> outputPaths,
        Action<string>? log = null)
    {
        ImageJpegTargetEncoder.ValidateOutput(request, outputPaths);
        ImageFrameSelectionPolicy.ValidateOutput(request, outputPaths);
        ImageStitchBuilder.ValidateOutput(request, outputPaths);
        ImageTiffAssemblyBuilder.ValidateOutput(request, outputPaths);
        ImageContactSheetBuilder.ValidateOutput(request, outputPaths);
        // Paths are made absolute before grouping, so "a.pdf" and ".\A.PDF" in the same working
        // folder count as the same path under the case-insensitive comparer.
        var duplicatePath = outputPaths.Select(Path.GetFullPath).GroupBy(path => path, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1);
        if (duplicatePath is not null)
            throw new InvalidDataException("Conversion returned the same output path more than once: " + duplicatePath.Key);

        foreach (var output in outputPaths)
        {
            var extension = Path.GetExtension(output);
            // Only these two extensions get the extra structural check here; every other file type
            // is checked only in ValidateFile.
            var shouldBeOfficePackage =
                string.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase);
            if (shouldBeOfficePackage && !CurrentOutputValidator.IsValid(output))
                throw new InvalidDataException("Output failed structural validation: " + output);
        }
        if (outputPaths.Count == 0)
            throw new InvalidOperationException("Conversion did not produce any output path.");

        var results = new List<ConversionOutputValidationResult>();
        foreach (var path in outputPaths)
        {
            // The record from ValidatePath is copied with Fingerprint set to a fingerprint built
            // from the same path. The per-type checks below all leave that value unset.
            var result = ValidatePath(request, path) with
            {
                Fingerprint = ConversionOutputFingerprintFactory.Create(path)
            };
            results.Add(result);
            if (log is not null)
                log(result.Summary);
        }

        return results;
    }

    /// <summary>
    /// Files are tried before folders. A path that is neither throws FileNotFoundException rather
    /// than returning a result.
    /// </summary>
    private static ConversionOutputValidationResult ValidatePath(
        ConversionRequest request,
        string path)
    {
        if (File.Exists(path))
            return ValidateFile(request, path);
        if (Directory.Exists(path))
        {
            // Folders written by ExtractPdfAttachments have their own check. Every other folder
            // only needs at least one file somewhere beneath it.
            return request.Operation == ConversionOperation.ExtractPdfAttachments
                ? PdfAttachmentProcessor.ValidateOutput(path)
                : ValidateDirectory(path);
        }

        throw new FileNotFoundException("Expected output was not found: " + path, path);
    }

    private static ConversionOutputValidationResult ValidateFile(
        ConversionRequest request,
        string path)
    {
        var fileInfo = new FileInfo(path);
        // Empty files are rejected before the extension is looked at, so even unknown types must
        // hold at least one byte.
        if (fileInfo.Length <= 0)
            throw new InvalidOperationException("Output file is empty: " + path);

        // The extension is lower-cased so that "REPORT.PDF" reaches the ".pdf" case.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension switch
        {
            ".pdf" => ValidatePdf(path, fileInfo.Length, GetOutputPdfPassword(request)),
            ".png" or ".jpg" or ".bmp" or ".tif" or ".jpeg" or ".tiff" =>
                ValidateImage(path, fileInfo.Length),
            ".docx" => ValidateDocx(path, fileInfo.Length),
            ".doc" when !LegacyWordDocumentValidator.IsValid(
                    path,
                    request.Operation == ConversionOperation.PdfToDoc,
                    false) =>
                throw new InvalidDataException(
                    "Legacy Word output has an invalid document structure."),
            ".doc" => new ConversionOutputValidationResult(
                path,
                request.Operation == ConversionOperation.PdfToDoc
                    ? "BinaryWord"
                    : "LegacyWord",
                fileInfo.Length,
                null,
                request.Operation == ConversionOperation.PdfToDoc
                    ? "Validated binary Word DOC compound-file structure."
                    : "Validated legacy Word-compatible document structure (old converter writes RTF under a DOC name).",
                null),
            ".xls" when !LegacyWordDocumentValidator.IsValid(
                path,
                binaryOnly: true,
                spreadsheet: true) => throw new InvalidDataException(
                    "Binary Excel output has an invalid workbook structure."),
            ".xls" => new ConversionOutputValidationResult(
                path,
                "BinaryExcel",
                fileInfo.Length,
                null,
                "Validated binary Excel XLS compound-file structure.",
                null),
            ".rtf" => ValidateRtf(path, fileInfo.Length),
            ".xlsx" => ValidateZipDocument(path, fileInfo.Length),
            _ => new ConversionOutputValidationResult(
                path,
                "File",
                fileInfo.Length,
                null,
                $"Validated output: {Path.GetFileName(path)} ({fileInfo.Length} bytes).",
                null)
        };
    }

    private static ConversionOutputValidationResult ValidateRtf(string path, long bytes)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[5];
        // The file must start with the five ASCII bytes "{\rtf". A file shorter than five bytes
        // fails the read-length test, and a file that passes it must still pass the legacy
        // document check.
        if (stream.Read(header, 0, header.Length) != header.Length ||
            Encoding.ASCII.GetString(header) != "{\\rtf" ||
            !LegacyWordDocumentValidator.IsValid(path, binaryOnly: false, spreadsheet: false))
            throw new InvalidDataException("RTF output has an invalid document structure.");
        return new ConversionOutputValidationResult(
            path,
            "Rtf",
            bytes,
            null,
            "Validated RTF document structure.",
            null);
    }

    private static ConversionOutputValidationResult ValidateDirectory(string path)
    {
        // The count is recursive, so a folder whose only files sit in subfolders still passes. For
        // example, a folder holding just "sub/x.png" counts as 1 file.
        var files = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Count();
        if (files == 0)
            throw new InvalidOperationException("Output directory has no files: " + path);
        return new ConversionOutputValidationResult(
            path,
            "Directory",
            null,
            files,
            $"Validated output directory: {Path.GetFileName(path)} ({files} file(s)).",
            null);
    }

    private static ConversionOutputValidationResult ValidatePdf(
        string path,
        long bytes,
        string? password)
    {
        // A null or blank password opens the PDF without one. Import mode is enough here because
        // only the page count is read.
        using var document = string.IsNullOrWhiteSpace(password)
            ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
            : PdfReader.Open(path, password ?? string.Empty, PdfDocumentOpenMode.Import);
        var pageCount = document.PageCount;
        if (pageCount <= 0)
            throw new InvalidOperationException("Output PDF has no pages: " + path);
        return new ConversionOutputValidationResult(
            path,
            "PDF",
            bytes,
            pageCount,
            $"Validated PDF output: {Path.GetFileName(path)} ({pageCount} page(s), {bytes} bytes).",
            null);
    }

    /// <summary>
    /// The password is used only for EncryptPdf output. In that case the user password is preferred
    /// and the owner password is the fallback, so a request with UserPassword "" and OwnerPassword
    /// "o" opens the PDF with "o".
    /// </summary>
    private static string? GetOutputPdfPassword(ConversionRequest request) =>
        request.Operation != ConversionOperation.EncryptPdf
            ? null
            : string.IsNullOrWhiteSpace(request.UserPassword)
                ? request.OwnerPassword
                : request.UserPassword;

    private static ConversionOutputValidationResult ValidateImage(string path, long bytes)
    {
        using var stream = File.OpenRead(path);
        // OnLoad decodes the pixels while the stream is still open, so the frame sizes can be read
        // after the using block ends.
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
            stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
            throw new InvalidOperationException("Output image could not be decoded: " + path);

        // Only the first frame is measured, so for a multi-page TIFF the summary shows the first
        // page's size.
        var frame = decoder.Frames[0];
        return new ConversionOutputValidationResult(
            path,
            "Image",
            bytes,
            null,
            $"Validated image output: {Path.GetFileName(path)} ({frame.PixelWidth}x{frame.PixelHeight}, {bytes} bytes).",
            null);
    }

    private static ConversionOutputValidationResult ValidateZipDocument(string path, long bytes)
    {
        // For .xlsx this proves only that the ZIP opens and has at least one entry.
        using var archive = ZipFile.OpenRead(path);
        if (archive.Entries.Count == 0)
            throw new InvalidOperationException("Output document package is empty: " + path);

        return new ConversionOutputValidationResult(
            path,
            "ZipDocument",
            bytes,
            archive.Entries.Count,
            $"Validated document output: {Path.GetFileName(path)} ({archive.Entries.Count} package entries, {bytes} bytes).",
            null);
    }

    private static ConversionOutputValidationResult ValidateDocx(string path, long bytes)
    {
        using var document = WordprocessingDocument.Open(path, false);
        // The package is checked against the Office 2010 schema. At most the first 10 error
        // descriptions are kept, joined with " | " in the exception message.
        var schemaErrors = new DocumentFormat.OpenXml.Validation.OpenXmlValidator(
            DocumentFormat.OpenXml.FileFormatVersions.Office2010)
            .Validate(document)
            .Take(10)
            .Select(error => error.Description)
            .ToArray();
        if (schemaErrors.Length > 0)
        {
            throw new InvalidOperationException(
                "Output DOCX is not valid for Word 2010: " + path + ". " + string.Join(" | ", schemaErrors));
        }
        // The file is opened a second time as a plain ZIP just to count its entries for the
        // summary.
        using var archive = ZipFile.OpenRead(path);
        return new ConversionOutputValidationResult(
            path,
            "DOCX",
            bytes,
            archive.Entries.Count,
            $"Validated Word 2010 DOCX output: {Path.GetFileName(path)} ({archive.Entries.Count} package entries, {bytes} bytes).",
            null);
    }
}
