using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Repairs the page-image outputs of an item whose result was replaced after a password retry.
/// </summary>
internal static class RetriedItemRepair
{
    static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif", ".webp" };

    /// <summary>
    /// Lists the item's image outputs in page order: the numbers in their names decide, so
    /// "page_2" comes before "page_10" and a name given a free number comes after its page.
    /// Other outputs keep their places.
    /// </summary>
    public static BatchConversionItemResult RenumberImageOutputs(BatchConversionItemResult item)
    {
        static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path));
        static string Key(string path) => Regex.Replace(path, @"\d+", match => match.Value.PadLeft(10, '0'));
        using var images = item.OutputFiles.Where(IsImage).OrderBy(Key, StringComparer.OrdinalIgnoreCase).ToList().GetEnumerator();
        var outputs = item.OutputFiles.Select(path => IsImage(path) && images.MoveNext() ? images.Current : path).ToArray();
        return outputs.SequenceEqual(item.OutputFiles) ? item : With(item, outputs: outputs);
    }

    /// <summary>A copy of the item with the given parts replaced.</summary>
    internal static BatchConversionItemResult With(BatchConversionItemResult item, BatchConversionItemResult? place = null,
        IReadOnlyList<string>? inputFiles = null, string? inputName = null, string? outputDirectory = null,
        IReadOnlyList<string>? outputs = null, IReadOnlyList<ConversionOutputValidationResult>? validations = null) => new()
    {
        BatchId = (place ?? item).BatchId,
        Sequence = (place ?? item).Sequence,
        Operation = item.Operation,
        InputFiles = inputFiles ?? item.InputFiles,
        InputName = inputName ?? item.InputName,
        OutputDirectory = outputDirectory ?? item.OutputDirectory,
        Status = item.Status,
        StartedAt = item.StartedAt,
        FinishedAt = item.FinishedAt,
        DurationMs = item.DurationMs,
        OutputFiles = outputs ?? item.OutputFiles,
        InputFingerprints = item.InputFingerprints,
        RequestFingerprint = item.RequestFingerprint,
        ResumeDecisionReason = item.ResumeDecisionReason,
        OutputValidationResults = validations ?? item.OutputValidationResults,
        OcrQualityMetrics = item.OcrQualityMetrics,
        GifAnimations = item.GifAnimations,
        ConversionAttempts = item.ConversionAttempts,
        ErrorMessage = item.ErrorMessage,
        ErrorCategory = item.ErrorCategory,
        DiagnosticPackagePath = item.DiagnosticPackagePath,
        UsedWorkerProcess = item.UsedWorkerProcess
    };
}
