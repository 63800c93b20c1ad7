/*
 * Builds one multi-page TIFF from the frames of the chosen image files, in the order given by the
 * frame-order expression, with one shared transform applied to each frame. Layout reads each
 * source frame's size and DPI and selects and orders the output frames. It also keeps the summed
 * output pixels under a budget. Build renders frames in that order and opens a reader again only
 * when the source file changes. It records each frame's size, DPI and pixel SHA-256 before saving.
 * It then re-decodes the saved file and compares every frame against those records. ValidateOutput
 * repeats the frame count and size checks from a freshly computed layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public static class ImageTiffAssemblyBuilder
{
    /// <summary>
    /// The budget is summed over all output frames; OutputDimensions separately caps each frame at
    /// 16,000,000 pixels.
    /// </summary>
    public const long MaximumOutputPixels = 64000000L;

    public static void ValidateRequest(ConversionRequest request)
    {
        // Multi-frame TIFF is a derived artifact, not a reversible document
        // conversion. Reject incompatible UI state instead of laundering it
        // into a low-fidelity re-encoding.
        if (request.Operation != ConversionOperation.ImageTiffAssembly)
            return;
        if (!string.IsNullOrWhiteSpace(request.PageRange))
            throw new ArgumentException(UiText.T("多图TIFF使用图片全局帧顺序，不接受PDF页范围。"));
        // Called only so that a bad output name throws during validation.
        OutputFileName(request);
        ImageFrameSelectionPolicy.ValidateSyntax(request.ImageFrameOrder);
        ImageTransform.Validate(request);
    }

    public static string OutputFileName(ConversionRequest request)
    {
        // A whitespace-only name falls back to the default.
        string name = string.IsNullOrWhiteSpace(request.OutputFileName) ? "merged-images.tif" : request.OutputFileName;
        OutputNameValidator.ValidateOptionalLeaf(name, "output file name");
        string extension = Path.GetExtension(name);
        // Example: "scan" becomes "scan.tif", "scan.TIFF" is kept as given, and "scan.png" throws.
        if (extension.Length != 0 && !extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(UiText.T("多图TIFF输出名称只接受.tif或.tiff后缀。"));
        return extension.Length == 0 ? name + ".tif" : name;
    }

    public static ImageTiffAssemblyLayout Layout(ConversionRequest request, CancellationToken token = default)
    {
        // Unlike ValidateRequest, which quietly returns for other operations, Layout refuses them.
        if (request.Operation != ConversionOperation.ImageTiffAssembly)
            throw new ArgumentException(UiText.T("请选择多张图片合成多页TIFF操作。"));
        ValidateRequest(request);
        var sources = new List<ImageTiffAssemblySource>();
        // One reader is kept while consecutive sources share a file; the finally block disposes
        // the last one even on cancellation or error.
        ImageFrameReader? current = null;
        string? currentPath = null;
        try
        {
            foreach (var source in ImageCompositionSources.Read(request.InputFiles, token))
            {
                token.ThrowIfCancellationRequested();
                // The reader is reopened whenever the source file changes, so
                // repeated pages and non-monotonic reorders read the right file.
                if (!string.Equals(currentPath, source.Path, StringComparison.OrdinalIgnoreCase))
                {
                    current?.Dispose(); current = null;
                    current = ImageFrameReader.Open(source.Path, true);
                    currentPath = source.Path;
                }
                // Source frames are 1-based and the reader is 0-based.
                var frame = current.FrameDpi(source.Frame - 1);
                // GlobalFrame is the 1-based position in read order across all files, counted
                // before any reordering.
                sources.Add(new(sources.Count + 1, source.Path, source.Frame, source.Count, source.Width, source.Height, frame.X, frame.Y));
            }
        }
        finally { current?.Dispose(); }
        // Indexes yields zero-based positions into sources, so the output list can reorder entries
        // and can hold fewer entries than were read.
        var output = ImageFrameSelectionPolicy.Indexes(request.ImageFrameOrder, sources.Count).Select(index => sources[index]).ToArray();
        long aggregate = 0;
        foreach (var frame in output)
        {
            token.ThrowIfCancellationRequested();
            var dimensions = OutputDimensions(frame, request.ImageTransformOptions ?? new());
            // Example: four 4000x4000 frames total exactly 64,000,000 and pass, because the test
            // is strictly greater; a fifth such frame throws.
            aggregate += (long)dimensions.Width * dimensions.Height;
            if (aggregate > MaximumOutputPixels) throw new ArgumentException(UiText.T("多图TIFF累计输出超过6400万像素内存安全预算；请减少帧或明确缩小尺寸。"));
        }
        return new(sources.AsReadOnly(), output);
    }

    private static (int Width, int Height) OutputDimensions(ImageTiffAssemblySource frame, ImageTransformOptions options)
    {
        // A quarter turn swaps the sides before cropping. Example: a 3000x2000 frame rotated 90 is
        // treated as 2000x3000.
        int sourceWidth = options.RotationDegrees is 90 or 270 ? frame.Height : frame.Width;
        int sourceHeight = options.RotationDegrees is 90 or 270 ? frame.Width : frame.Height;
        // Without an explicit crop size, the crop runs to the far edge. Example: CropLeft 100 on a
        // width of 2000 leaves 1900.
        int width = options.CropWidth ?? sourceWidth - options.CropLeft;
        int height = options.CropHeight ?? sourceHeight - options.CropTop;
        if (width < 1 || height < 1 || (long)options.CropLeft + width > sourceWidth || (long)options.CropTop + height > sourceHeight)
            throw new ArgumentException(UiText.T("多图TIFF裁切区域超出某一来源帧边界。"));
        // Exact mode takes the requested Width and Height directly, without regard to aspect
        // ratio.
        if (options.Mode == ImageResizeMode.Exact) { width = options.Width!.Value; height = options.Height!.Value; }
        else if (options.Width.HasValue || options.Height.HasValue)
        {
            // A missing bound counts as infinity, so the tighter given bound wins. Example:
            // 1900x3000 with only Width 950 gives factor 0.5, so 950x1500.
            double factor = Math.Min(options.Width.HasValue ? (double)options.Width.Value / width : double.PositiveInfinity, options.Height.HasValue ? (double)options.Height.Value / height : double.PositiveInfinity);
            width = Math.Max(1, (int)Math.Round(width * factor));
            height = Math.Max(1, (int)Math.Round(height * factor));
            // Rounding can land one pixel over a requested bound, so the result is clamped back to
            // it.
            if (options.Width.HasValue) width = Math.Min(width, options.Width.Value);
            if (options.Height.HasValue) height = Math.Min(height, options.Height.Value);
        }
        if (width > 16384 || height > 16384 || (long)width * height > 16000000L)
            throw new ArgumentException(UiText.T("多图TIFF每帧限1600万像素，宽高1～16384。"));
        return (width, height);
    }

    public static IReadOnlyList<string> Build(ConversionRequest request, Action<string> log, CancellationToken token)
    {
        var layout = Layout(request, token);
        var options = request.ImageTransformOptions ?? new();
        // Without TIFF options, Zip compression is used.
        var tiffOptions = options.Tiff ?? new() { Compression = ImageTiffCompression.Zip };
        // Requesting no transform must still refuse TIFF sidecars; an explicit
        // metadata option, including Strip, enters the audited validated path.
        var metadata = options.Metadata ?? (options.Watermark is null ? null : new ImageMetadataOptions());
        var encoder = new TiffBitmapEncoder { Compression = ImageTiffPolicy.Compression(tiffOptions) };
        // Records are added in the same order as encoder frames, so index i later matches decoded
        // frame i.
        var hashes = new List<FrameEvidence>();
        ImageFrameReader? current = null;
        string? currentPath = null;
        try
        {
            foreach (var assembly in layout.Frames)
            {
                token.ThrowIfCancellationRequested();
                if (!string.Equals(currentPath, assembly.SourcePath, StringComparison.OrdinalIgnoreCase))
                {
                    current?.Dispose(); current = null;
                    current = ImageFrameReader.Open(assembly.SourcePath, metadata is not null);
                    currentPath = assembly.SourcePath;
                }
                // Each frame is decoded with a per-frame cap of 16,000,000 pixels and then given
                // the same transform options.
                var transformed = ImageTransform.Apply(current.ReadFrame(assembly.FrameNumber - 1, token, 16000000L).Bitmap, options, token);
                var frame = metadata is null
                    ? BitmapFrame.Create(transformed)
                    : ImageMetadataPolicy.CreateFrame(current, assembly.FrameNumber - 1, transformed, ImageOutputFormat.Tiff, metadata, log, token, watermark: options.Watermark);
                // The evidence is taken after PrepareFrame, so it describes the exact frame handed
                // to the encoder.
                frame = ImageTiffPolicy.PrepareFrame(frame, tiffOptions, token);
                hashes.Add(Evidence(frame, token));
                encoder.Frames.Add(frame);
                ConversionProgressContext.Report("Rendering", hashes.Count, layout.Frames.Count);
            }
        }
        finally { current?.Dispose(); }
        token.ThrowIfCancellationRequested();
        string path = PathHelpers.ReserveOutputFilePath(request.OutputDirectory, OutputFileName(request), request.OutputPolicy);
        using (var stream = File.Create(path))
            encoder.Save(stream);
        token.ThrowIfCancellationRequested();
        // The encoded-file policy check runs with the expected frame count before this method's
        // own pixel comparison.
        ImageTiffPolicy.ValidateEncoded(path, tiffOptions, hashes.Count, token);
        using (var stream = File.OpenRead(path))
        {
            // The pixel format is preserved and the color profile is ignored; Evidence converts to
            // Bgra32 anyway, so the hashes compare like with like.
            var decoded = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.Default);
            if (decoded.Frames.Count != hashes.Count) throw new InvalidDataException(UiText.T("多图TIFF重新解码后的帧数不一致。"));
            for (int i = 0; i < hashes.Count; i++)
            {
                var actual = Evidence(decoded.Frames[i], token);
                // DPI may differ by up to 0.001 to absorb rounding in storage; size and hash must
                // match exactly.
                if (actual.Width != hashes[i].Width || actual.Height != hashes[i].Height ||
                    Math.Abs(actual.DpiX - hashes[i].DpiX) > .001 || Math.Abs(actual.DpiY - hashes[i].DpiY) > .001 ||
                    !actual.Hash.AsSpan().SequenceEqual(hashes[i].Hash))
                    throw new InvalidDataException(UiText.F($"多图TIFF第{i + 1}帧重新解码后的尺寸、DPI或像素不一致，拒绝交付。"));
            }
        }
        log($"Created {Path.GetFileName(path)} ({hashes.Count} ordered frames, {tiffOptions.Compression}; every frame decoded and verified).");
        return new[] { path };
    }

    private static FrameEvidence Evidence(BitmapSource frame, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Checked size arithmetic throws on overflow instead of allocating a wrong-sized buffer.
        var pixels = new byte[checked(frame.PixelWidth * frame.PixelHeight * 4)];
        // Converting to Bgra32 first makes the hash independent of the pixel format each frame was
        // stored in.
        new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, frame.PixelWidth * 4, 0);
        using var sha = System.Security.Cryptography.SHA256.Create();
        byte[] hash = sha.ComputeHash(pixels);
        token.ThrowIfCancellationRequested();
        return new(frame.PixelWidth, frame.PixelHeight, frame.DpiX, frame.DpiY, hash);
    }

    internal static void ValidateOutput(ConversionRequest request, IReadOnlyList<string> paths)
    {
        if (request.Operation != ConversionOperation.ImageTiffAssembly)
            return;
        // Exactly one file must be delivered.
        if (paths.Count != 1) throw new InvalidDataException(UiText.T("多图TIFF必须交付一份文件。"));
        var layout = Layout(request);
        using var tiff = ImageFrameReader.Open(paths[0], true);
        if (tiff.FrameCount != layout.Frames.Count) throw new InvalidDataException(UiText.T("多图TIFF实际帧数与全局帧计划不符。"));
        for (int i = 0; i < layout.Frames.Count; i++)
        {
            // Each frame's expected size comes from the same OutputDimensions calculation that
            // Layout used for the pixel budget.
            var actual = tiff.FrameDimensions(i); var expected = OutputDimensions(layout.Frames[i], request.ImageTransformOptions ?? new());
            if (actual.Width != expected.Width || actual.Height != expected.Height) throw new InvalidDataException(UiText.T("多图TIFF实际尺寸与帧计划不符。"));
        }
    }
    /// <summary>
    /// A frame's size, DPI and SHA-256 of its Bgra32 pixels, taken before saving and compared after
    /// re-decoding.
    /// </summary>
    private sealed record FrameEvidence(int Width, int Height, double DpiX, double DpiY, byte[] Hash);

}
