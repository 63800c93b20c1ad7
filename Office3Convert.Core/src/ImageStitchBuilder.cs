/*
 * Builds one PNG or JPEG by placing every visible frame of the chosen image files side by side,
 * either left to right or top to bottom. Layout reads each source's size and can scale frames to a
 * shared cross size. It then sums the sizes along the stitch direction, checks the canvas budget,
 * and gives each frame a cell rectangle. Build draws each cell into a zeroed BGRA canvas, opening
 * each source file once. It then encodes the canvas and saves it to a reserved path.
 * ValidateOutput recomputes the layout and checks that the saved image has exactly those
 * dimensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Office3Convert.Core;
/// <summary>
/// Width and Height are the whole canvas in pixels; each cell carries its source path, 1-based
/// frame number, left/top offset on the canvas and its drawn width and height.
/// </summary>
public sealed record ImageStitchLayout(int Width, int Height, IReadOnlyList<ImageStitchCell> Cells);

/// <summary>Exact whole-resource stitch over every visible source frame, left-to-right or top-to-bottom.</summary>
public static class ImageStitchBuilder
{
    /// <summary>
    /// Shared pixel cap for the whole canvas and for each scaled frame; it is also passed as the
    /// decode limit when frames and the output are read back.
    /// </summary>
    public const long MaximumCanvasPixels = 16_000_000;
    public static bool Supports(ConversionOperation operation) => operation is ConversionOperation.ImagesStitchPng or ConversionOperation.ImagesStitchJpeg;

    public static void ValidateOptions(ImageStitchOptions options)
    {
        // A null CrossSize matches neither range pattern, so it passes and means "keep native
        // sizes"; Spacing 0 puts frames edge to edge.
        if (!Enum.IsDefined(typeof(ImageStitchDirection), options.Direction) || !Enum.IsDefined(typeof(ImageStitchAlignment), options.Alignment) ||
            options.CrossSize is < 1 or > 16384 || options.Spacing is < 0 or > 128) throw new ArgumentException(UiText.T("拼接方向/对齐无效，明确横截尺寸须为1～16384、间距0～128像素。"));
        // Required even for the PNG operation, because the options are validated the same way for
        // both.
        if (options.JpegBackgroundColor is null) throw new ArgumentException(UiText.T("请明确JPEG背景颜色。"));
        ImageJpegBackground.Validate(options.JpegBackgroundColor);
    }

    public static void ValidateRequest(ConversionRequest request)
    {
        if (!Supports(request.Operation))
        {
            if (request.ImageStitchOptions is not null) throw new ArgumentException(UiText.T("拼接参数只用于独立收费图片拼接操作。"));
            return;
        }
        // Missing options are validated as defaults, the same object Layout and Build fall back
        // to.
        ValidateOptions(request.ImageStitchOptions ?? new());
        // Called only so that an invalid or mismatched output name throws here.
        OutputFileName(request);
        // The whole stitch always covers all frames, so a page range is rejected rather than
        // silently ignored.
        if (request.InputFiles.Count > 4096 || !string.IsNullOrWhiteSpace(request.PageRange)) throw new ArgumentException(UiText.T("图片拼接包含所选来源的全部可见帧；资源上限4096来源/帧，不接受将被忽略的页范围。"));
    }

    public static string OutputFileName(ConversionRequest request)
    {
        string expected = request.Operation == ConversionOperation.ImagesStitchJpeg ? ".jpg" : ".png", name = string.IsNullOrWhiteSpace(request.OutputFileName) ? "stitched" : request.OutputFileName!;
        OutputNameValidator.ValidateOptionalLeaf(name, "output file name");
        string extension = Path.GetExtension(name);
        // Example: with the JPEG operation, "out" becomes "out.jpg", "out.JPG" is kept as given,
        // and "out.png" throws.
        if (extension.Length != 0 && !extension.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(UiText.T("拼接输出名称后缀须与所选PNG/JPEG操作一致。"));
        return extension.Length == 0 ? name + expected : name;
    }

    public static ImageStitchLayout Layout(ConversionRequest request, CancellationToken token = default)
    {
        ValidateRequest(request);
        // ValidateRequest returns quietly for other operations, so this line is what rejects them
        // here.
        if (!Supports(request.Operation)) throw new ArgumentException(UiText.T("请选择图片拼接操作。"));
        ImageStitchOptions options = request.ImageStitchOptions ?? new();
        IReadOnlyList<ImageCompositionSource> sources = ImageCompositionSources.Read(request.InputFiles, token);
        bool horizontal = options.Direction == ImageStitchDirection.Horizontal;
        (int Width, int Height)[] sizes = sources.Select(source =>
        {
            if (options.CrossSize is not { } cross) return (source.Width, source.Height);
            // The frame's side along the stitch direction keeps its aspect ratio. Example: a
            // 400x200 frame stitched horizontally at cross 100 becomes 200x100; the result is
            // never below 1.
            long scaledWidth = horizontal ? Math.Max(1, (long)Math.Round(source.Width * (double)cross / source.Height, MidpointRounding.AwayFromZero)) : cross;
            long scaledHeight = horizontal ? cross : Math.Max(1, (long)Math.Round(source.Height * (double)cross / source.Width, MidpointRounding.AwayFromZero));
            if (scaledWidth > 16384 || scaledHeight > 16384 || scaledWidth * scaledHeight > MaximumCanvasPixels) throw new ArgumentException(UiText.T("明确横截缩放后的帧超出尺寸/像素安全预算。"));
            return ((int)scaledWidth, (int)scaledHeight);
        }).ToArray();
        // The canvas cross size is the largest frame's cross side; smaller frames leave free space
        // that Alignment distributes.
        int cross = sizes.Max(size => horizontal ? size.Height : size.Width);
        // Example: horizontal widths 200, 150 and 100 with spacing 10 give 450 + 2*10 = 470;
        // spacing is counted only between frames.
        long major = sizes.Sum(size => horizontal ? (long)size.Width : size.Height) + (long)(sources.Count - 1) * options.Spacing;
        long width = horizontal ? major : cross, height = horizontal ? cross : major;
        if (width < 1 || width > 16384 || height < 1 || height > 16384 || width * height > MaximumCanvasPixels) throw new ArgumentException(UiText.T("拼接输出限1600万像素，宽高1～16384；请减少横截尺寸或来源。"));
        List<ImageStitchCell> cells = new(); int offset = 0;
        for (int index = 0; index < sources.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            ImageCompositionSource source = sources[index]; (int itemWidth, int itemHeight) = sizes[index]; int crossFree = cross - (horizontal ? itemHeight : itemWidth);
            // Center uses integer halving, so an odd gap such as 5 puts 2 pixels before the frame
            // and 3 after.
            int crossOffset = options.Alignment == ImageStitchAlignment.Start ? 0 : options.Alignment == ImageStitchAlignment.End ? crossFree : crossFree / 2;
            cells.Add(new(source.Path, source.Frame, horizontal ? offset : crossOffset, horizontal ? crossOffset : offset, itemWidth, itemHeight));
            // The running offset moves past the frame and one spacing gap, matching the sum used
            // for the canvas size.
            offset += (horizontal ? itemWidth : itemHeight) + options.Spacing;
        }
        return new((int)width, (int)height, cells.AsReadOnly());
    }

    public static IReadOnlyList<string> Build(ConversionRequest request, Action<string> log, CancellationToken token)
    {
        ImageStitchLayout layout = Layout(request, token); ImageStitchOptions options = request.ImageStitchOptions ?? new();
        // Checked arithmetic turns size overflow into an exception. The new array is all zero, so
        // spacing and alignment gaps stay fully transparent black in BGRA.
        int stride = checked(layout.Width * 4); byte[] canvas = new byte[checked(stride * layout.Height)]; int rendered = 0;
        // Cells are grouped by path without regard to case, so each file is opened once. Their
        // canvas positions are already fixed, so drawing order does not affect the result;
        // rendered counts across all groups for progress.
        foreach (IGrouping<string, ImageStitchCell> group in layout.Cells.GroupBy(cell => cell.SourcePath, StringComparer.OrdinalIgnoreCase))
        {
            using ImageFrameReader reader = ImageFrameReader.Open(group.Key, true);
            foreach (ImageStitchCell cell in group)
            {
                token.ThrowIfCancellationRequested();
                // FrameNumber is 1-based and the reader is 0-based. The frame is prepared for
                // display with its color contexts, then resized exactly to the cell's planned
                // size.
                BitmapSource resized = ImageTransform.Apply(ImageMetadataPolicy.PreviewDisplay(reader.ReadFrame(cell.FrameNumber - 1, token, MaximumCanvasPixels).Bitmap, reader.ColorContextsForPreview(cell.FrameNumber - 1)), new() { Mode = ImageResizeMode.Exact, Width = cell.Width, Height = cell.Height }, token);
                byte[] pixels = new byte[checked(cell.Width * cell.Height * 4)]; resized.CopyPixels(pixels, cell.Width * 4, 0);
                // Each row lands at (Top + row) * stride + Left * 4. Example: a cell at Left 210
                // on a 470-wide canvas (stride 1880) writes row 3 at byte 5640 + 840 = 6480.
                for (int row = 0; row < cell.Height; row++) { token.ThrowIfCancellationRequested(); Buffer.BlockCopy(pixels, row * cell.Width * 4, canvas, (cell.Top + row) * stride + cell.Left * 4, cell.Width * 4); }
                ConversionProgressContext.Report("Rendering", ++rendered, layout.Cells.Count);
            }
        }
        // Freezing the bitmap makes it read-only before it is encoded.
        BitmapSource stitched = BitmapSource.Create(layout.Width, layout.Height, 96, 96, PixelFormats.Bgra32, null, canvas, stride); stitched.Freeze();
        BitmapEncoder encoder;
        if (request.Operation == ConversionOperation.ImagesStitchJpeg)
        {
            // Only JPEG goes through the background composite with the validated color; the PNG
            // path encodes the BGRA canvas with its alpha as drawn.
            stitched = ImageJpegBackground.Composite(stitched, options.JpegBackgroundColor!, token);
            encoder = new JpegBitmapEncoder { QualityLevel = request.JpegQuality };
        }
        else encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(stitched));
        token.ThrowIfCancellationRequested();
        string target = PathHelpers.ReserveOutputFilePath(request.OutputDirectory, OutputFileName(request), request.OutputPolicy);
        using (FileStream destination = File.Create(target)) encoder.Save(destination);
        token.ThrowIfCancellationRequested();
        log($"Created {Path.GetFileName(target)} ({options.Direction}, {layout.Width}x{layout.Height}, {layout.Cells.Count} visible frames).");
        return [target];
    }

    internal static void ValidateOutput(ConversionRequest request, IReadOnlyList<string> paths)
    {
        if (!Supports(request.Operation)) return;
        ValidateStitchedImage(request, paths);
    }

    // Apart from the check above, so that other operations never load WPF imaging.
    private static void ValidateStitchedImage(ConversionRequest request, IReadOnlyList<string> paths)
    {
        if (paths.Count != 1 || !File.Exists(paths[0])) throw new InvalidDataException(UiText.T("图片拼接必须交付一张独立图片。"));
        // The layout is rebuilt from the request, so the check compares the file against the
        // current sources rather than against values stored by Build.
        ImageStitchLayout layout = Layout(request); using ImageFrameReader output = ImageFrameReader.Open(paths[0]);
        BitmapSource bitmap = output.ReadFrame(0, default, MaximumCanvasPixels).Bitmap;
        if (output.FrameCount != 1 || bitmap.PixelWidth != layout.Width || bitmap.PixelHeight != layout.Height) throw new InvalidDataException(UiText.T("实际拼接尺寸与完整来源计划不一致。"));
    }
}
