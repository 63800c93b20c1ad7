using System;
using System.IO;
using PdfSharp.Pdf;

namespace Office3Convert.Core;

/// <summary>Raster format of rendered PDF pages.</summary>
public enum PdfImageFormat
{
    Png,
    Jpeg
}

/// <summary>Whether the built-in PDFium/Skia renderer can run in this process, and why not.</summary>
public sealed record PdfImageEngineStatus(bool IsAvailable, string Details);

/// <summary>
/// Probes the built-in PDF image engine (PDFtoImage over PDFium and SkiaSharp) once per process
/// by rendering a blank page. Callers fall back to the legacy renderer, or refuse, when it is not
/// available.
/// </summary>
public static class PdfImageEngineSupport
{
    private static readonly Lazy<PdfImageEngineStatus> Status = new(Probe);

    public static PdfImageEngineStatus GetStatus() => Status.Value;

    private static PdfImageEngineStatus Probe()
    {
        try
        {
            byte[] bytes;
            using (var document = new PdfDocument())
            using (var stream = new MemoryStream())
            {
                document.AddPage();
                document.Save(stream, false);
                bytes = stream.ToArray();
            }
            using var bitmap = PDFtoImage.Conversion.ToImage(bytes, 0, null, new PDFtoImage.RenderOptions { Dpi = 18 });
            return bitmap.Width > 0 && bitmap.Height > 0
                ? new PdfImageEngineStatus(true, "PDFium/Skia renderer available.")
                : new PdfImageEngineStatus(false, "PDFium/Skia renderer returned an empty image.");
        }
        catch (Exception exception) when (exception is DllNotFoundException or TypeInitializationException
            or BadImageFormatException or EntryPointNotFoundException or PlatformNotSupportedException
            or InvalidOperationException or NotSupportedException)
        {
            return new PdfImageEngineStatus(false, "PDFium/Skia renderer unavailable: " + exception.GetBaseException().Message);
        }
    }
}
