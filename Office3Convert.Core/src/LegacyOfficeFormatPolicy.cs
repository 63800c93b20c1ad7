using System;

namespace Office3Convert.Core;

// Shared routing for legacy Office image operations: which operations produce images,
// the image suffix for each, and the matching image-based PDF operation.
internal static class LegacyOfficeFormatPolicy
{
    // Legacy Office -> image operations, grouped PNG/JPG/BMP per format (Word, Excel, PowerPoint).
    internal static readonly ConversionOperation[] ImageOperations =
    {
        ConversionOperation.DocToPng, ConversionOperation.DocToJpg, ConversionOperation.DocToBmp,
        ConversionOperation.XlsToPng, ConversionOperation.XlsToJpg, ConversionOperation.XlsToBmp,
        ConversionOperation.PptToPng, ConversionOperation.PptToJpg, ConversionOperation.PptToBmp,
    };

    /// <summary>
    /// True only for the nine operations listed in ImageOperations; every other operation,
    /// including the image-based PDF ones, returns false.
    /// </summary>
    internal static bool IsImage(ConversionOperation operation) =>
        Array.IndexOf(ImageOperations, operation) >= 0;

    /// <summary>
    /// Lower-case suffix with no leading dot. Throws NotSupportedException for any operation
    /// outside the nine image operations, so callers should check IsImage first.
    /// </summary>
    internal static string ImageSuffix(ConversionOperation operation) => operation switch
    {
        ConversionOperation.DocToPng or ConversionOperation.XlsToPng or ConversionOperation.PptToPng => "png",
        ConversionOperation.DocToJpg or ConversionOperation.XlsToJpg or ConversionOperation.PptToJpg => "jpg",
        ConversionOperation.DocToBmp or ConversionOperation.XlsToBmp or ConversionOperation.PptToBmp => "bmp",
        _ => throw new NotSupportedException("Not an Office image operation."),
    };

    // Legacy Office image operation -> matching image-based PDF operation.
    internal static ConversionOperation PdfOperation(ConversionOperation operation) => operation switch
    {
        ConversionOperation.DocToPng or ConversionOperation.DocToJpg or ConversionOperation.DocToBmp => ConversionOperation.WordToPdf,
        ConversionOperation.XlsToPng or ConversionOperation.XlsToJpg or ConversionOperation.XlsToBmp => ConversionOperation.ExcelToPdf,
        ConversionOperation.PptToPng or ConversionOperation.PptToJpg or ConversionOperation.PptToBmp => ConversionOperation.PowerPointToPdf,
        _ => throw new NotSupportedException("Not an Office image operation."),
    };
}
