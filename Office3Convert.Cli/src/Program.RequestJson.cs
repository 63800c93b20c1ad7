/*
 * Turns CLI options and task files into ConversionRequest objects and back into task JSON, and
 * writes the JSON and text output for dry runs, plans, exported tasks and starter templates. Task
 * files are read with the desktop import's JSON settings, as a single document for --request-json
 * or one task per line for batches, each capped at 10 MiB. BuildRequest makes paths absolute and
 * uses Chosen to drop option blocks still at their defaults. ToTaskSpec turns a request back into
 * a task spec without secrets; task export and dry run both use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Office3Convert.Core;

/// <summary>Version of the CLI's JSON documents that carry a schemaVersion.</summary>
internal static class CliJsonContract
{
    /// <summary>
    /// Dry-run, task-export and template payloads read this constant; BatchResultPayload writes its
    /// own literal 1.
    /// </summary>
    public const int SchemaVersion = 1;
}

internal static partial class Program
{
    /// <summary>
    /// A named record rather than an anonymous type, so WriteDryRunPayload can cast the payload
    /// back and read its fields.
    /// </summary>
    private sealed record CliDryRunPayload(
        int SchemaVersion,
        string Kind,
        ConversionTaskSpec Request,
        IReadOnlyList<string> ResolvedInputs,
        ProductPermissionDecision Permission,
        bool UsesWorker,
        int MaxConcurrency,
        bool StopOnError,
        int TransientRetries,
        int ConsecutiveFailureLimit);

    /// <summary>Writes one JSON document to standard output.</summary>
    private static void WriteJson(object value)
    {
        Console.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
    }

    /// <summary>
    /// Reads one task JSON. Relative paths in it are left as written, so they resolve against the
    /// CLI working directory when the request is built.
    /// </summary>
    private static ConversionTaskSpec LoadTaskSpec(string path)
    {
        // The size check runs before any read; the cap is 10,485,760 bytes. FileInfo.Length throws
        // FileNotFoundException when the file is missing.
        if (new FileInfo(path).Length > 10 * 1024 * 1024) throw new InvalidDataException("Task file exceeds 10 MiB.");
        try
        {
            // A file whose JSON is the literal null deserializes to null and is reported as empty.
            // Parse errors are rethrown with the file path added.
            return JsonSerializer.Deserialize<ConversionTaskSpec>(File.ReadAllText(path), DesktopTaskImport.JsonOptions)
                ?? throw new InvalidDataException("Task file is empty: " + path);
        }
        catch (JsonException error) { throw new InvalidDataException($"Task file is not valid: {path}. {error.Message}", error); }
    }

    /// <summary>Reads a JSONL file with one task per non-blank line.</summary>
    private static IReadOnlyList<ConversionTaskSpec> LoadBatchTaskSpecs(string path)
    {
        // The cap applies to the whole JSONL file, not to each line.
        if (new FileInfo(path).Length > 10 * 1024 * 1024) throw new InvalidDataException("Task file exceeds 10 MiB.");
        var specs = new List<ConversionTaskSpec>();
        // Blank lines are still counted, so an error names the same line number an editor shows.
        var lineNumber = 0;
        foreach (var line in File.ReadLines(path))
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                specs.Add(JsonSerializer.Deserialize<ConversionTaskSpec>(line, DesktopTaskImport.JsonOptions)
                    ?? throw new InvalidDataException($"Line {lineNumber} of {path} is empty."));
            }
            catch (JsonException error) { throw new InvalidDataException($"Line {lineNumber} of {path} is not a valid task. {error.Message}", error); }
        }
        // A file holding only blank lines yields an empty list.
        return specs;
    }

    /// <summary>
    /// Maps the merged options to a request, as the desktop builds one from its form. Paths are
    /// made absolute against the working directory. An option block still at its default values
    /// is not sent, as the desktop sends none for an operation that does not use it (the
    /// validators refuse a block meant for another operation).
    /// </summary>
    private static ConversionRequest BuildRequest(CliOptions options, ConversionOperation operation) => new()
    {
        Operation = operation,
        InputFiles = options.InputFiles.Select(Path.GetFullPath).ToArray(),
        OutputDirectory = Path.GetFullPath(options.OutputDirectory!),
        ToolsDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(options.ToolsDirectory)
            ? LegacyProjectLocator.DefaultToolsDirectory
            : options.ToolsDirectory),
        OutputFileName = options.OutputFileName,
        PageRange = options.PageRange,
        InputPassword = options.InputPassword,
        OwnerPassword = options.OwnerPassword,
        UserPassword = options.UserPassword,
        JpegQuality = options.JpegQuality,
        PowerPointPdfOptions = Chosen(options.PowerPointPdfOptions),
        WordPdfOptions = Chosen(options.WordPdfOptions),
        ExcelPdfOptions = Chosen(options.ExcelPdfOptions),
        ImageTransformOptions = Chosen(options.ImageTransformOptions),
        PerPageOcrOptions = Chosen(options.PerPageOcrOptions),
        PdfManualTableOptions = Chosen(options.PdfManualTableOptions),
        PdfDocxReadingOptions = Chosen(options.PdfDocxReadingOptions),
        DocxFormattingOptions = Chosen(options.DocxFormattingOptions),
        DocxImageOptions = Chosen(options.DocxImageOptions),
        OutputNamingTemplate = options.OutputNamingTemplate,
        PdfNUpOptions = Chosen(options.PdfNUpOptions),
        PdfCropOptions = Chosen(options.PdfCropOptions),
        PdfBookmarkOptions = Chosen(options.PdfBookmarkOptions),
        PdfMetadataOptions = Chosen(options.PdfMetadataOptions),
        PdfRasterRedactionOptions = Chosen(options.PdfRasterRedactionOptions),
        PdfFormFillOptions = Chosen(options.PdfFormFillOptions),
        PdfAnnotationOptions = Chosen(options.PdfAnnotationOptions),
        PdfFormFlattenOptions = Chosen(options.PdfFormFlattenOptions),
        PdfTiffOptions = Chosen(options.PdfTiffOptions),
        PdfRegionImageOptions = Chosen(options.PdfRegionImageOptions),
        PdfAttachmentImportOptions = Chosen(options.PdfAttachmentImportOptions),
        ImageContactSheetOptions = Chosen(options.ImageContactSheetOptions),
        ImageStitchOptions = Chosen(options.ImageStitchOptions),
        ImageJpegTargetOptions = Chosen(options.ImageJpegTargetOptions),
        PdfWatermarkOptions = Chosen(options.PdfWatermarkOptions),
        PdfSplitOptions = Chosen(options.PdfSplitOptions),
        PdfAttachmentOptions = Chosen(options.PdfAttachmentOptions),
        PdfPageLabelOptions = Chosen(options.PdfPageLabelOptions),
        PdfTocOptions = Chosen(options.PdfTocOptions),
        PdfImageDpi = options.PdfImageDpi,
        ImageGrayscale = options.ImageGrayscale,
        ImageFileNamePattern = options.ImageFileNamePattern,
        ImageFrameOrder = options.ImageFrameOrder,
        ImagePdfPaperSize = options.ImagePdfPaperSize,
        ImagePdfOrientation = options.ImagePdfOrientation,
        ImagePdfMarginMillimeters = options.ImagePdfMarginMillimeters,
        PdfRotationDegrees = options.PdfRotationDegrees,
        WatermarkText = options.WatermarkText,
        OcrLanguage = options.OcrLanguage,
        OcrUserWordsFile = options.OcrUserWordsFile,
        OcrEnginePreference = options.OcrEnginePreference,
        OcrPreprocessingMode = options.OcrPreprocessingMode,
        OcrPdfMode = options.OcrPdfMode,
        OcrBlankPagePolicy = options.OcrBlankPagePolicy,
        OcrQualityPolicy = options.OcrQualityPolicy,
        OcrMinimumMeanConfidence = options.OcrMinimumMeanConfidence,
        DocxLayoutMode = options.DocxLayoutMode,
        WorkerTimeoutSeconds = options.WorkerTimeoutSeconds,
        OutputPolicy = options.OutputPolicy
    };

    /// <summary>
    /// A block counts as unset when its JSON under the shared options matches the JSON of a fresh
    /// new T(). For example, crop options built with every default serialize the same as new
    /// PdfCropOptions() and are not sent. Properties the serializer skips do not affect the
    /// comparison, and null stays null.
    /// </summary>
    private static T? Chosen<T>(T? block) where T : class, new() =>
        block is null || JsonSerializer.Serialize(block, JsonOptions) == JsonSerializer.Serialize(new T(), JsonOptions) ? null : block;

    /// <summary>
    /// Besides the request, the spec carries the run settings: worker, concurrency, stop-on-error,
    /// dry run, input folder, recursion, folder layout, retries and failure limit. includeSecrets
    /// is false, so passwords are not included.
    /// </summary>
    private static ConversionTaskSpec ToTaskSpec(ConversionRequest request, CliOptions options) =>
        ConversionTaskSpec.FromRequest(request, options.UseWorker, options.MaxConcurrency, options.StopOnError, options.DryRun,
            includeSecrets: false, options.InputFolder, options.Recursive, options.PreserveDirectoryStructure,
            options.TransientRetries, options.ConsecutiveFailureLimit);

    /// <summary>Saves the resolved request as a task JSON for --request-json; passwords are left out.</summary>
    private static void WriteExportedTaskSpec(string path, ConversionRequest request, CliOptions options)
    {
        // The file is written before the confirmation is printed, so a write failure throws
        // without a message that the task was exported.
        WriteJsonFile(path, ToTaskSpec(request, options));
        if (options.JsonOutput) WriteJson(new { schemaVersion = CliJsonContract.SchemaVersion, command = "taskExported", path = Path.GetFullPath(path) });
        else Console.WriteLine("Exported task (passwords omitted): " + Path.GetFullPath(path));
    }

    /// <summary>
    /// The resolved request as it would run, passwords left out. The request goes through the
    /// validators the engine calls before a run (inputs, tools, option blocks), so what the run
    /// refuses fails here too; the output directory is not created. The permission decision is
    /// reported only; nothing is authorised.
    /// </summary>
    private static object BuildDryRunPayload(ConversionRequest request, CliOptions options)
    {
        // The task spec is built before validation; a validator that refuses the request throws,
        // and no payload is returned.
        var task = ToTaskSpec(request, options);
        ConversionRequestValidator.Validate(request, createOutputDirectory: false);
        ConversionRequestBoundaryValidator.Validate(request);
        // Check returns a decision without demanding it, unlike DemandCurrent in a real run.
        return new CliDryRunPayload(CliJsonContract.SchemaVersion, "dryRun", task, request.InputFiles, new ProductPermissionService().Check(request),
            options.UseWorker, options.MaxConcurrency, options.StopOnError, options.TransientRetries, options.ConsecutiveFailureLimit);
    }

    private static void WriteDryRunPayload(object payload)
    {
        // The cast succeeds only for a payload built by BuildDryRunPayload; any other object
        // throws InvalidCastException.
        var dryRun = (CliDryRunPayload)payload;
        Console.WriteLine($"Dry run: {dryRun.Request.Operation}, {dryRun.ResolvedInputs.Count} input(s) -> {dryRun.Request.OutputDirectory}");
        foreach (var input in dryRun.ResolvedInputs) Console.WriteLine("  " + input);
        Console.WriteLine($"Worker: {dryRun.UsesWorker}; concurrency: {dryRun.MaxConcurrency}; stop on error: {dryRun.StopOnError}; output policy: {dryRun.Request.OutputPolicy}");
        Console.WriteLine($"Permission: {(dryRun.Permission.Allowed ? "allowed" : "refused")} ({dryRun.Permission.Reason}). {dryRun.Permission.Message}");
        Console.WriteLine("The request is valid; nothing was converted. Use --json for every setting.");
    }

    /// <summary>Text form of BuildPlanPayload: each item with its predicted outputs.</summary>
    private static void WritePlanPayload(object payload)
    {
        // Reflection reads a public property named exactly "plan" holding a ConversionPlan, so the
        // payload's own type does not matter; without such a property GetProperty returns null and
        // the access below throws.
        var plan = (ConversionPlan)payload.GetType().GetProperty("plan")!.GetValue(payload)!;
        Console.WriteLine($"Plan: {plan.Operation}, {plan.Items.Count} item(s), output policy {plan.OutputPolicy}.");
        foreach (var item in plan.Items)
        {
            // Item 3 with two inputs and no reason prints as "3. <action>: a.pdf; b.pdf"; a reason
            // is added in parentheses.
            Console.WriteLine($"{item.Sequence}. {item.Action}: {string.Join("; ", item.InputFiles)}{(string.IsNullOrWhiteSpace(item.Reason) ? "" : " (" + item.Reason + ")")}");
            foreach (var output in item.Outputs)
                Console.WriteLine($"   -> {output.Path} [{output.Action}]{(output.BlockingIssue is null ? "" : " " + output.BlockingIssue)}");
        }
        Console.WriteLine("Nothing was converted. Use --json for the full plan.");
    }

    /// <summary>
    /// The values match the CliOptions defaults (quality 85, 144 DPI, concurrency 1, 300-second
    /// timeout).
    /// </summary>
    private static void WriteConfigTemplate(string path, bool jsonOutput) =>
        WriteTemplate(path, JsonSerializer.Serialize(new CliDefaultConfig
        {
            OutputDirectory = "out",
            JpegQuality = 85,
            PdfImageDpi = 144,
            MaxConcurrency = 1,
            WorkerTimeoutSeconds = 300,
            UseWorker = false,
            StopOnError = false,
            OutputPolicy = OutputPathPolicy.UniqueName
        }, TemplateJsonOptions(true)), "configTemplate", jsonOutput);

    /// <summary>
    /// An indented single task, the form --request-json reads.
    /// </summary>
    private static void WriteTaskTemplate(string path, bool jsonOutput) =>
        WriteTemplate(path, JsonSerializer.Serialize(TemplateTask("input.docx", "out"), TemplateJsonOptions(true)), "taskTemplate", jsonOutput);

    /// <summary>
    /// Each task is serialized unindented so it stays on one line, because LoadBatchTaskSpecs
    /// parses each non-blank line as a whole task; indented JSON would spread a task over several
    /// lines.
    /// </summary>
    private static void WriteBatchTemplate(string path, bool jsonOutput) =>
        WriteTemplate(path, string.Join(Environment.NewLine,
            JsonSerializer.Serialize(TemplateTask("first.docx", "out/first"), TemplateJsonOptions(false)),
            JsonSerializer.Serialize(TemplateTask("second.docx", "out/second"), TemplateJsonOptions(false))) + Environment.NewLine,
            "batchTemplate", jsonOutput);

    /// <summary>Templates use a free operation; relative paths resolve against the working directory.</summary>
    private static ConversionTaskSpec TemplateTask(string input, string output) => new()
    {
        Operation = nameof(ConversionOperation.WordToPdf),
        InputFiles = [input],
        OutputDirectory = output
    };

    /// <summary>
    /// A copy of the shared options, so changing it leaves JsonOptions untouched; null fields are
    /// skipped so a template shows only the values it sets.
    /// </summary>
    private static JsonSerializerOptions TemplateJsonOptions(bool indented) => new(JsonOptions)
    {
        WriteIndented = indented,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>A template never replaces an existing file.</summary>
    private static void WriteTemplate(string path, string content, string command, bool jsonOutput)
    {
        var full = Path.GetFullPath(path);
        // An existing file is refused before any directory is created or anything is written.
        if (File.Exists(full)) throw new IOException("Template target already exists: " + full);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(full, content, new System.Text.UTF8Encoding(false));
        if (jsonOutput) WriteJson(new { schemaVersion = CliJsonContract.SchemaVersion, command, path = full });
        else Console.WriteLine("Template written: " + full);
    }
}
