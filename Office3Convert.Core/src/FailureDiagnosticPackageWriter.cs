/*
 * Builds a zip archive in the request's output directory that describes one failed conversion. The
 * archive holds a JSON manifest of request settings and input file details, the exception text,
 * the collected log lines and, when it exists, the output directory's last-error.txt. Write is the
 * entry point: it reserves a path and opens the archive, BuildManifest and BuildInputInfo assemble
 * the manifest, and AddTextEntry stores each text entry. Exception, log and last-error text is
 * passed through ExternalToolLogHelper.RedactSecrets with the request's secrets, and passwords and
 * watermark text appear in the manifest only as set/not-set flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

public static class FailureDiagnosticPackageWriter
{
    /// <summary>
    /// Manifest JSON is indented and uses camelCase keys, and the converter writes enum values as
    /// their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Write(
        Guid batchId,
        int sequence,
        ConversionRequest request,
        IReadOnlyList<string> inputFiles,
        Exception exception,
        IReadOnlyList<string> logLines,
        bool usedWorkerProcess)
    {
        Directory.CreateDirectory(request.OutputDirectory);
        // The N format gives the batch id as 32 hex digits with no hyphens, and 000 pads the
        // sequence, so sequence 7 becomes "007" while 1234 keeps all four digits.
        var fileName = $"failure-diagnostic-{batchId:N}-{sequence:000}.zip";
        // The reserved path, not fileName itself, is where the archive is written and what Write
        // returns.
        var packagePath = PathHelpers.ReserveUniqueFilePath(request.OutputDirectory, fileName);
        // Update mode opens the file if it exists or creates it otherwise. The using block must
        // end before returning so the archive is finalized and readable.
        using (var archive = ZipFile.Open(packagePath, ZipArchiveMode.Update))
        {
            // The secrets are fetched once and applied to every text entry below. BuildManifest
            // fetches them again for the error message it stores.
            var secrets = ExternalToolLogHelper.GetRequestSecrets(request);
            AddTextEntry(archive, "manifest.json", BuildManifest(batchId, sequence, request, inputFiles, exception, usedWorkerProcess));
            AddTextEntry(archive, "error.txt", ExternalToolLogHelper.RedactSecrets(exception.ToString(), secrets));
            AddTextEntry(archive, "log-lines.txt", ExternalToolLogHelper.RedactSecrets(string.Join(Environment.NewLine, logLines), secrets));

            // last-error.txt is read from the output directory on disk. If it is absent, the
            // package simply has no such entry.
            var lastError = Path.Combine(request.OutputDirectory, "last-error.txt");
            if (File.Exists(lastError))
            {
                AddTextEntry(archive, "last-error.txt", ExternalToolLogHelper.RedactSecrets(File.ReadAllText(lastError), secrets));
            }
        }

        return packagePath;
    }

    private static string BuildManifest(Guid batchId, int sequence, ConversionRequest request, IReadOnlyList<string> inputFiles, Exception exception, bool usedWorkerProcess)
    {
        // SchemaVersion is fixed at 2 and CreatedAt is local time with its offset. The flag fields
        // only record whether a value is non-whitespace, so a password of spaces is reported as
        // not set.
        var manifest = new DiagnosticManifest(
            SchemaVersion: 2,
            CreatedAt: DateTimeOffset.Now,
            BatchId: batchId,
            Sequence: sequence,
            Operation: request.Operation,
            OutputDirectory: request.OutputDirectory,
            ToolsDirectory: request.ToolsDirectory,
            PageRange: request.PageRange,
            JpegQuality: request.JpegQuality,
            PdfImageDpi: request.PdfImageDpi,
            ImageGrayscale: request.ImageGrayscale,
            ImageFileNamePattern: request.ImageFileNamePattern,
            ImagePdfPaperSize: request.ImagePdfPaperSize,
            ImagePdfOrientation: request.ImagePdfOrientation,
            ImagePdfMarginMillimeters: request.ImagePdfMarginMillimeters,
            PdfRotationDegrees: request.PdfRotationDegrees,
            WatermarkTextSet: !string.IsNullOrWhiteSpace(request.WatermarkText),
            OcrLanguage: request.OcrLanguage,
            OcrEnginePreference: request.OcrEnginePreference,
            OcrPreprocessingMode: request.OcrPreprocessingMode,
            OcrPdfMode: request.OcrPdfMode,
            OcrBlankPagePolicy: request.OcrBlankPagePolicy,
            OcrQualityPolicy: request.OcrQualityPolicy,
            OcrMinimumMeanConfidence: request.OcrMinimumMeanConfidence,
            DocxLayoutMode: request.DocxLayoutMode,
            WorkerTimeoutSeconds: request.WorkerTimeoutSeconds,
            InputPasswordSet: !string.IsNullOrWhiteSpace(request.InputPassword),
            OwnerPasswordSet: !string.IsNullOrWhiteSpace(request.OwnerPassword),
            UserPasswordSet: !string.IsNullOrWhiteSpace(request.UserPassword),
            UsedWorkerProcess: usedWorkerProcess,
            ErrorType: exception.GetType().FullName ?? exception.GetType().Name,
            ErrorMessage: ExternalToolLogHelper.RedactSecrets(exception.Message, ExternalToolLogHelper.GetRequestSecrets(request)),
            Inputs: inputFiles.Select(BuildInputInfo).ToArray());
        return JsonSerializer.Serialize(manifest, JsonOptions);
    }

    /// <summary>
    /// A missing input still gets an entry with path and name, Exists false and every other field
    /// null, so one vanished file does not stop the package from being written.
    /// </summary>
    private static DiagnosticInputInfo BuildInputInfo(string path)
    {
        if (!File.Exists(path))
        {
            return new DiagnosticInputInfo(path, Path.GetFileName(path), false, null, null, null, null);
        }

        var info = new FileInfo(path);
        // Hashing reads the whole file, so large inputs add time to writing the package.
        return new DiagnosticInputInfo(path, info.Name, true, info.Length, info.CreationTimeUtc, info.LastWriteTimeUtc, ComputeSha256(path));
    }

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Produces lowercase hex, which is 64 characters for a SHA-256 digest.
        return PlatformCompatibility.ToHexString(PlatformCompatibility.ComputeSha256(stream)).ToLowerInvariant();
    }

    private static void AddTextEntry(ZipArchive archive, string name, string text)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        // UTF8Encoding(false) omits the byte order mark. The writer is disposed before the entry
        // stream, which flushes the text into the entry before that stream closes.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(text);
    }

    private static void AddFileEntry(ZipArchive archive, string path, string entryName)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var source = File.OpenRead(path);
        using var target = entry.Open();
        source.CopyTo(target);
    }

    /// <summary>
    /// Each property becomes a camelCase JSON key, and enum-typed properties are serialized as
    /// strings through JsonOptions.
    /// </summary>
    private sealed record DiagnosticManifest(
        int SchemaVersion,
        DateTimeOffset CreatedAt,
        Guid BatchId,
        int Sequence,
        ConversionOperation Operation,
        string OutputDirectory,
        string? ToolsDirectory,
        string PageRange,
        int JpegQuality,
        int PdfImageDpi,
        bool ImageGrayscale,
        string ImageFileNamePattern,
        ImagePdfPaperSize ImagePdfPaperSize,
        ImagePdfOrientation ImagePdfOrientation,
        double ImagePdfMarginMillimeters,
        int PdfRotationDegrees,
        bool WatermarkTextSet,
        string OcrLanguage,
        OcrEnginePreference OcrEnginePreference,
        OcrPreprocessingMode OcrPreprocessingMode,
        OcrPdfMode OcrPdfMode,
        OcrBlankPagePolicy OcrBlankPagePolicy,
        OcrQualityPolicy OcrQualityPolicy,
        double OcrMinimumMeanConfidence,
        DocxLayoutMode DocxLayoutMode,
        int WorkerTimeoutSeconds,
        bool InputPasswordSet,
        bool OwnerPasswordSet,
        bool UserPasswordSet,
        bool UsedWorkerProcess,
        string ErrorType,
        string ErrorMessage,
        IReadOnlyList<DiagnosticInputInfo> Inputs);

    /// <summary>
    /// Bytes, the timestamps and Sha256 are null whenever Exists is false.
    /// </summary>
    private sealed record DiagnosticInputInfo(
        string Path,
        string Name,
        bool Exists,
        long? Bytes,
        DateTime? CreatedUtc,
        DateTime? LastWriteUtc,
        string? Sha256);
}
