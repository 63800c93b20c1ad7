/*
 * Lays out and renders a grid "contact sheet" of image frames, and writes it as a single PNG or
 * JPEG. ValidateRequest and OutputFileName reject bad options and names before any file is read.
 * Layout reads the sources and computes the canvas size and each cell's position. Build calls
 * Layout, decodes each frame through ImageFrameReader into a thumbnail tile, and copies the tiles
 * and optional captions into one shared Bgra32 byte buffer before encoding it. ValidateOutput
 * later rebuilds the same layout and checks that the written file has exactly one frame of the
 * planned size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public static class ImageContactSheetBuilder
{
    /// <summary>
    /// Caps the output canvas area; Build also passes it as the per-frame decode limit.
    /// </summary>
    public const long MaximumCanvasPixels = 16_000_000;
    public const long MaximumSourcePixels = 128_000_000;
    /// <summary>
    /// Height in pixels reserved under each thumbnail when file names are shown; DrawCaption
    /// renders its text strip at this exact height.
    /// </summary>
    public const int CaptionHeight = 20;

    public static bool Supports(ConversionOperation operation) => operation is ConversionOperation.ImagesContactSheetPng or ConversionOperation.ImagesContactSheetJpeg;

    public static void ValidateOptions(ImageContactSheetOptions options)
    {
        // Every bound is inclusive, so for example Columns 128 and Padding 0 both pass.
        if (options.Columns is < 1 or > 128
            || options.Rows is < 1 or > 4096
            || options.ThumbnailWidth is < 1 or > 2048
            || options.ThumbnailHeight is < 1 or > 2048
            || options.Padding is < 0 or > 128)
        {
            throw new ArgumentException(UiText.T("联系表列数1～128，显式行数1～4096，缩略图宽高1～2048，间距0～128像素。"));
        }

        // A null colour is rejected here so that ImageJpegBackground.Validate always receives a
        // value, even for PNG output.
        if (options.JpegBackgroundColor is null)
        {
            throw new ArgumentException(UiText.T("请明确JPEG背景颜色。"));
        }

        ImageJpegBackground.Validate(options.JpegBackgroundColor);
    }

    public static void ValidateRequest(ConversionRequest request)
    {
        if (!Supports(request.Operation))
        {
            // Requests for other operations pass untouched unless they carry contact-sheet
            // options, which are then rejected.
            if (request.ImageContactSheetOptions is not null)
            {
                throw new ArgumentException(UiText.T("联系表参数只用于独立收费联系表操作。"));
            }

            return;
        }

        // Missing options are checked as defaults; OutputFileName is called only so that its
        // exceptions surface, and its result is discarded.
        ValidateOptions(request.ImageContactSheetOptions ?? new());
        OutputFileName(request);
        if (request.InputFiles.Count > 4096)
        {
            throw new ArgumentException(UiText.T("单次4096个来源/帧为资源安全上限。"));
        }

        // Any non-blank page range is refused rather than ignored, because the sheet always takes
        // every frame it is given.
        if (!string.IsNullOrWhiteSpace(request.PageRange))
        {
            throw new ArgumentException(UiText.T("联系表包含所选图片的全部可见帧，不能静默忽略页范围；请先显式抽取需要的图片。"));
        }
    }

    public static string OutputFileName(ConversionRequest request)
    {
        var extension = request.Operation == ConversionOperation.ImagesContactSheetJpeg ? ".jpg" : ".png";
        var name = string.IsNullOrWhiteSpace(request.OutputFileName) ? "contact-sheet" : request.OutputFileName;
        OutputNameValidator.ValidateOptionalLeaf(name, "output file name");
        // The typed extension decides the result: "sheet" becomes "sheet.png" for PNG, "sheet.PNG"
        // is kept as typed, and "sheet.jpg" under PNG throws. A dotted name such as "a.b" counts
        // as having the extension ".b" and also throws.
        var typed = Path.GetExtension(name);
        if (typed.Length is not 0 && !typed.Equals(extension, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(UiText.T("联系表输出名称后缀须与所选PNG/JPEG操作一致。"));
        }

        return typed.Length is not 0 ? name : name + extension;
    }

    public static ImageContactSheetLayout Layout(ConversionRequest request, CancellationToken token = default)
    {
        ValidateRequest(request);
        // ValidateRequest returns quietly for other operations, so this second check is what makes
        // Layout refuse them.
        if (!Supports(request.Operation))
        {
            throw new ArgumentException(UiText.T("请选择联系表操作。"));
        }

        if (request.InputFiles.Count is 0)
        {
            throw new ArgumentException(UiText.T("联系表须明确选择至少一份图片。"));
        }

        var options = request.ImageContactSheetOptions ?? new ImageContactSheetOptions();
        var sources = ImageCompositionSources.Read(request.InputFiles, token);
        // Without explicit Rows this is ceiling division: 10 frames in 4 columns gives (10 + 3) /
        // 4 = 3 rows.
        var rows = options.Rows ?? (sources.Count + options.Columns - 1) / options.Columns;
        // The long product avoids int overflow; explicit rows that are too few throw instead of
        // silently dropping frames.
        if ((long)rows * options.Columns < sources.Count)
        {
            throw new ArgumentException(UiText.T("明确的联系表行列无法容纳全部所选帧，不截断来源。"));
        }

        var caption = options.ShowFileNames ? CaptionHeight : 0;
        // Padding surrounds every cell, so 4 columns of 200 px with 10 px padding give 4*200 +
        // 5*10 = 850 px; captions add to each row's height.
        var rawWidth = (long)options.Columns * options.ThumbnailWidth + (long)(options.Columns + 1) * options.Padding;
        var rawHeight = (long)rows * (options.ThumbnailHeight + caption) + (long)(rows + 1) * options.Padding;
        // Both the per-side 16384 limit and the total-area limit must hold before the casts below
        // are safe.
        if (rawWidth is < 1 or > 16384 || rawHeight is < 1 or > 16384 || rawWidth * rawHeight > MaximumCanvasPixels)
        {
            throw new ArgumentException(UiText.T("联系表输出限1600万像素，宽高1～16384；请减少行列或缩略图尺寸。"));
        }

        var width = (int)rawWidth;
        var height = (int)rawHeight;
        // Cells fill row by row: with 4 columns, index 5 is row 1, column 1, at Left = Padding +
        // (ThumbnailWidth + Padding). Captions replace control characters with spaces, keep at
        // most 255 characters, and add " [frame/count]" only for sources with more than one frame.
        var cells = sources.Select((source, index) => new ImageContactSheetCell(
            source.Path,
            source.Frame,
            index / options.Columns,
            index % options.Columns,
            options.Padding + index % options.Columns * (options.ThumbnailWidth + options.Padding),
            options.Padding + index / options.Columns * (options.ThumbnailHeight + caption + options.Padding),
            options.ShowFileNames ? new string(Path.GetFileName(source.Path).Select(c => char.IsControl(c) ? ' ' : c).Take(255).ToArray()) + (source.Count > 1 ? " [" + source.Frame + "/" + source.Count + "]" : "") : null)).ToArray();
        return new ImageContactSheetLayout(width, height, rows, options.Columns, Array.AsReadOnly(cells));
    }

    public static IReadOnlyList<string> Build(ConversionRequest request, Action<string> log, CancellationToken token)
    {
        var layout = Layout(request, token);
        var options = request.ImageContactSheetOptions ?? new();
        // checked makes an oversized buffer throw instead of wrapping; the row stride is 4 bytes
        // per Bgra32 pixel.
        var stride = checked(layout.Width * 4);
        var pixels = new byte[checked(stride * layout.Height)];
        var completed = 0;
        // Grouping by path (ignoring case) opens each file once for all of its frames, and reuses
        // that reader for every cell.
        foreach (var group in layout.Cells.GroupBy(cell => cell.SourcePath, StringComparer.OrdinalIgnoreCase))
        {
            using var reader = ImageFrameReader.Open(group.Key, ignoreColorProfile: true);
            foreach (var cell in group)
            {
                token.ThrowIfCancellationRequested();
                // Cell frame numbers are one-based, while the reader takes zero-based indexes.
                var decoded = reader.ReadFrame(cell.FrameNumber - 1, token, MaximumCanvasPixels);
                var displayMetadata = ImageMetadataPolicy.PreviewDisplay(decoded.Bitmap, reader.ColorContextsForPreview(cell.FrameNumber - 1));
                var tile = ImageTransform.Apply(displayMetadata, new ImageTransformOptions
                {
                    Width = options.ThumbnailWidth,
                    Height = options.ThumbnailHeight
                }, token);
                var tileBytes = new byte[checked(tile.PixelWidth * tile.PixelHeight * 4)];
                tile.CopyPixels(tileBytes, tile.PixelWidth * 4, 0);
                // Integer halving centres a smaller tile: a 150 px wide tile in a 200 px cell
                // starts 25 px in.
                var x = cell.Left + (options.ThumbnailWidth - tile.PixelWidth) / 2;
                var y = cell.Top + (options.ThumbnailHeight - tile.PixelHeight) / 2;
                for (var row = 0; row < tile.PixelHeight; row++)
                {
                    token.ThrowIfCancellationRequested();
                    // Each tile row is copied into the canvas row at the matching offset, because
                    // the tile and canvas strides differ.
                    Buffer.BlockCopy(tileBytes, row * tile.PixelWidth * 4, pixels, (y + row) * stride + x * 4, tile.PixelWidth * 4);
                }

                if (cell.Caption is not null)
                {
                    DrawCaption(pixels, stride, cell, options, token);
                }

                // Progress counts finished cells across all groups, not per file.
                ConversionProgressContext.Report("Rendering", ++completed, layout.Cells.Count);
            }
        }
        // The shared buffer becomes a frozen 96-dpi Bgra32 bitmap, so it can no longer be changed
        // before encoding.
        var source = BitmapSource.Create(layout.Width, layout.Height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        source.Freeze();
        BitmapEncoder encoder;
        if (request.Operation == ConversionOperation.ImagesContactSheetJpeg)
        {
            // JPEG has no alpha channel, so the canvas is first composited onto the chosen
            // background colour.
            source = ImageJpegBackground.Composite(source, options.JpegBackgroundColor!, token);
            encoder = new JpegBitmapEncoder { QualityLevel = request.JpegQuality };
        }
        else
        {
            encoder = new PngBitmapEncoder();
        }

        encoder.Frames.Add(BitmapFrame.Create(source));
        token.ThrowIfCancellationRequested();
        // The output path is reserved only after rendering is finished and just before the file is
        // written.
        var output = PathHelpers.ReserveOutputFilePath(request.OutputDirectory, OutputFileName(request), request.OutputPolicy);
        using (var stream = File.Create(output))
        {
            encoder.Save(stream);
        }
        token.ThrowIfCancellationRequested();
        log($"Created {Path.GetFileName(output)} ({layout.Columns} columns, {layout.Rows} rows, {layout.Cells.Count} visible frames).");
        return [output];
    }

    /// <summary>
    /// Renders one caption into a bitmap of exactly ThumbnailWidth by CaptionHeight, then copies it
    /// row by row into the strip directly below the cell's thumbnail.
    /// </summary>
    private static void DrawCaption(byte[] pixels, int stride, ImageContactSheetCell cell, ImageContactSheetOptions options, CancellationToken token)
    {
        var text = new FormattedText(cell.Caption!, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Microsoft YaHei"), 12, Brushes.Black, 1)
        {
            MaxTextWidth = options.ThumbnailWidth,
            MaxTextHeight = CaptionHeight,
            Trimming = TextTrimming.CharacterEllipsis
        };
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            // The clip keeps the text inside the caption rectangle, so it cannot spill into
            // neighbouring cells.
            drawing.PushClip(new RectangleGeometry(new Rect(0, 0, options.ThumbnailWidth, CaptionHeight)));
            drawing.DrawText(text, new Point(0, 0));
            drawing.Pop();
        }
        var bitmap = new RenderTargetBitmap(options.ThumbnailWidth, CaptionHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var caption = new byte[options.ThumbnailWidth * CaptionHeight * 4];
        bitmap.CopyPixels(caption, options.ThumbnailWidth * 4, 0);
        for (var row = 0; row < CaptionHeight; row++)
        {
            token.ThrowIfCancellationRequested();
            // The destination row starts at cell.Top + ThumbnailHeight, which is the caption space
            // that Layout added to each row's height.
            Buffer.BlockCopy(caption, row * options.ThumbnailWidth * 4, pixels, (cell.Top + options.ThumbnailHeight + row) * stride + cell.Left * 4, options.ThumbnailWidth * 4);
        }
    }

    /// <summary>
    /// Requests for other operations return before any contact-sheet check runs.
    /// </summary>
    internal static void ValidateOutput(ConversionRequest request, IReadOnlyList<string> paths)
    {
        if (!Supports(request.Operation))
        {
            return;
        }

        ValidateContactSheetImage(request, paths);
    }

    // Apart from the check above, so that other operations never load WPF imaging.
    private static void ValidateContactSheetImage(ConversionRequest request, IReadOnlyList<string> paths)
    {
        // Exactly one existing file must have been produced.
        if (paths.Count is not 1 || !File.Exists(paths[0]))
        {
            throw new InvalidDataException(UiText.T("联系表必须交付一张独立图片。"));
        }

        // Layout is computed again from the request, which re-reads the sources, and the result is
        // compared with the written image.
        var expected = Layout(request);
        using var reader = ImageFrameReader.Open(paths[0]);
        var bitmap = reader.ReadFrame(0, default, MaximumCanvasPixels).Bitmap;
        if (reader.FrameCount is not 1 || bitmap.PixelWidth != expected.Width || bitmap.PixelHeight != expected.Height)
        {
            throw new InvalidDataException(UiText.T("联系表实际行列尺寸与完整来源计划不一致。"));
        }
    }
}
