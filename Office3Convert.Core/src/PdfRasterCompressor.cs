/*
 * Shrinks a PDF by rendering each selected page to a bitmap at a chosen DPI and optionally turning
 * it grey. Each bitmap is encoded as JPEG in a per-call temporary folder and placed on a new page
 * of the same physical size. The whole source is held in memory, and the temporary folder is
 * removed afterwards even on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PDFtoImage;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace Office3Convert.Core
{
    public sealed class PdfRasterCompressor
    {
        private const int DefaultDpi = 144;

        /// <summary>
        /// Returns outputPath; an existing file there is replaced. Quality is clamped to 1–100, and
        /// a blank password counts as none.
        /// </summary>
        public string Compress(
            string inputFile,
            string outputPath,
            string pageRange,
            string inputPassword,
            int jpegQuality,
            int dpi,
            bool grayscale,
            Action<string> log,
            CancellationToken cancellationToken)
        {
            var effectiveDpi = NormalizeDpi(dpi);
            var effectiveJpegQuality = PlatformCompatibility.Clamp(jpegQuality, 1, 100);
            log($"Compressing PDF by rasterizing pages: {Path.GetFileName(inputFile)} at {effectiveDpi} DPI, JPEG quality {effectiveJpegQuality}.");
            var pdfData = File.ReadAllBytes(inputFile);
            var pageCount = Conversion.GetPageCount(pdfData, NormalizePassword(inputPassword));
            IReadOnlyList<int> pageIndexes;
            if (string.IsNullOrWhiteSpace(pageRange))
            {
                pageIndexes = PdfPageRangeParser.AllPageIndexes(pageCount);
            }
            else
            {
                pageIndexes = PdfPageRangeParser.ParsePageIndexes(pageRange ?? string.Empty, pageCount);
            }

            var renderOptions = new RenderOptions
            {
                Dpi = effectiveDpi,
                UseTiling = true
            };
            // A fresh GUID-named folder keeps concurrent calls from writing to the same JPEG
            // paths.
            var tempDirectory = Path.Combine(Path.GetTempPath(), "Office3ConvertPdfCompress", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDirectory);

            try
            {
                using (var outputPdf = new PdfDocument())
                {
                    for (var index = 0; index < pageIndexes.Count; index++)
                    {
                        // Progress is reported before and after each page with the 1-based source
                        // page number, so the count moves from index to index plus one.
                        ConversionProgressContext.Report("Rendering", index, pageIndexes.Count, pageIndexes[index] + 1);
                        cancellationToken.ThrowIfCancellationRequested();
                        var pageIndex = pageIndexes[index];
                        using (var bitmap = Conversion.ToImage(pdfData, (Index)pageIndex, NormalizePassword(inputPassword), renderOptions))
                        using (var processedBitmap = grayscale ? CreateGrayscaleBitmap(bitmap) : null)
                        {
                            var imageToEncode = processedBitmap ?? bitmap;
                            var imagePath = Path.Combine(tempDirectory, $"page_{index + 1:0000}.jpg");
                            SaveJpeg(imageToEncode, imagePath, effectiveJpegQuality);

                            var page = outputPdf.AddPage();
                            // Points are pixels times 72 divided by DPI, which restores the
                            // physical size: 1224 pixels at 144 DPI gives 612 points.
                            page.Width = XUnit.FromPoint(imageToEncode.Width * 72.0 / effectiveDpi);
                            page.Height = XUnit.FromPoint(imageToEncode.Height * 72.0 / effectiveDpi);
                            using (var gfx = XGraphics.FromPdfPage(page))
                            using (var image = XImage.FromFile(imagePath))
                            {
                                gfx.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                            }
                            log($"Compressed page {index + 1}/{pageIndexes.Count}.");
                            ConversionProgressContext.Report("Rendering", index + 1, pageIndexes.Count, pageIndexes[index] + 1);
                        }
                    }

                    using (var output = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // false leaves the stream open for the using block to close.
                        outputPdf.Save(output, false);
                    }
                }
            }
            finally
            {
                TryDeleteDirectory(tempDirectory);
            }

            return outputPath;
        }

        private static string NormalizePassword(string password)
        {
            return string.IsNullOrWhiteSpace(password) ? null : password;
        }

        private static int NormalizeDpi(int dpi)
        {
            // Zero or negative selects 144; other values are clamped to 36–1200, so 2000 becomes
            // 1200.
            return dpi <= 0 ? DefaultDpi : PlatformCompatibility.Clamp(dpi, 36, 1200);
        }

        private static void SaveJpeg(SKBitmap bitmap, string outputPath, int quality)
        {
            using (var output = File.Create(outputPath))
            {
                if (!bitmap.Encode(output, SKEncodedImageFormat.Jpeg, quality))
                {
                    throw new IOException("Could not encode compressed PDF page image: " + outputPath);
                }
            }
        }

        /// <summary>
        /// Weights red, green and blue by the Rec. 709 luma coefficients pixel by pixel, keeping
        /// alpha and the source colour type. The weights sum to 1, so white stays 255.
        /// </summary>
        private static SKBitmap CreateGrayscaleBitmap(SKBitmap source)
        {
            var result = new SKBitmap(source.Width, source.Height, source.ColorType, source.AlphaType);
            for (var y = 0; y < source.Height; y++)
            {
                for (var x = 0; x < source.Width; x++)
                {
                    SKColor color = source.GetPixel(x, y);
                    var gray = (byte)PlatformCompatibility.Clamp(
                        (int)Math.Round(0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue),
                        0,
                        255);
                    result.SetPixel(x, y, new SKColor(gray, gray, gray, color.Alpha));
                }
            }
            return result;
        }

        /// <summary>
        /// Cleanup errors are swallowed so they never replace the result or the exception already
        /// propagating.
        /// </summary>
        private static void TryDeleteDirectory(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch
            {
            }
        }
    }
}
