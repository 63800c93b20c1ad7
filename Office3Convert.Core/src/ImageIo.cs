/*
 * Handles image inputs for conversions. It decides which operations need GIF-aware input handling
 * and spots GIFs by extension or by their six-byte signature. It rebuilds each animated GIF frame
 * as a full logical-screen picture, applying the disposal step of the frame before it. It also
 * turns brightness and contrast settings into a byte lookup table, and reads composition sources
 * within size, frame and pixel budgets. GifFrameComposer checks all frame metadata in its
 * constructor, then keeps one canvas across ReadFrame calls, so frames are cheapest to read in
 * ascending order.
 */
using Office3Convert.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Office3Convert.Core;
// Kept apart from GifFrameComposer, whose Color field makes loading that class load the WPF
// imaging assembly: these checks run for every conversion, also where WPF is absent.
internal static class GifInputPolicy {
  /// <summary>
  /// True for transform, contact-sheet and stitch operations, and for images-to-PDF and the two OCR
  /// operations.
  /// </summary>
  internal static bool AppliesTo(ConversionOperation operation) => ImageTransform.Supports(operation) || ImageContactSheetBuilder.Supports(operation) || ImageStitchBuilder.Supports(operation) || operation is ConversionOperation.ImagesToPdf or ConversionOperation.ImageOcrText or ConversionOperation.ImageOcrSearchablePdf;
  /// <summary>
  /// A matching extension is enough. Otherwise the first six bytes must spell one of the two GIF
  /// signatures. A missing file, or one shorter than six bytes, gives false.
  /// </summary>
  internal static bool IsGifInput(string path) {
    if (string.Equals(Path.GetExtension(path), ".gif", StringComparison.OrdinalIgnoreCase)) return true;
    if (!File.Exists(path)) return false;
    byte[] header = new byte[6]; using var stream = File.OpenRead(path); int total = 0;
    // Read may return fewer bytes than asked for, so this loops until the header is full or the
    // stream ends.
    while (total < header.Length) { int read = stream.Read(header, total, header.Length - total); if (read == 0) return false; total += read; }
    string value = Encoding.ASCII.GetString(header); return value is "GIF87a" or "GIF89a";
  }
}
/// <summary>
/// Each composed frame depends on the canvas left by earlier frames. The fields below carry that
/// state from one ReadFrame call to the next.
/// </summary>
internal sealed class GifFrameComposer {
  private readonly BitmapDecoder _decoder;
  private readonly Color _background;
  private byte[] _canvas;
  private byte[] _restore;
  private GifFrameInfo _pending;
  private int _nextFrame;
  public GifFrameComposer(BitmapDecoder decoder, string input) { _decoder = decoder;
    // The logical-screen size comes from the metadata, or from the largest decoded frame when the
    // query is missing or unreadable.
    var metadata = decoder.Metadata; int width = Number(metadata, "/logscrdesc/Width", decoder.Frames.Max(frame => frame.PixelWidth));
    // A 4000×4000 canvas is exactly 16,000,000 pixels and passes; 4001×4000 is rejected.
    int height = Number(metadata, "/logscrdesc/Height", decoder.Frames.Max(frame => frame.PixelHeight)); if (width is < 1 or > 16384 || height is < 1 or > 16384 || ((long)width * height) > 16_000_000) throw new ArgumentException(UiText.T("GIF画布限1600万像素，宽高1～16384。"));
    var frames = new List<GifFrameInfo>(); for (int i = 0; i < decoder.Frames.Count; i++) { var frame = decoder.Frames[i]; var frameMeta = frame.Metadata as BitmapMetadata;
      var data = new GifFrameInfo { FrameNumber = i + 1, Left = Number(frameMeta, "/imgdesc/Left", 0), Top = Number(frameMeta, "/imgdesc/Top", 0), Width = Number(frameMeta, "/imgdesc/Width", frame.PixelWidth), Height = Number(frameMeta, "/imgdesc/Height", frame.PixelHeight),
        Disposal = Number(frameMeta, "/grctlext/Disposal", 0), DelayMilliseconds = checked(Number(frameMeta, "/grctlext/Delay", 0) * 10), HasTransparency = Number(frameMeta, "/grctlext/TransparencyFlag", 0) != 0, UserInputExpected = Number(frameMeta, "/grctlext/UserInputFlag", 0) != 0 };
      if (data.Disposal is < 0 or > 3) throw new NotSupportedException(UiText.T("GIF包含未定义的帧处置方式。"));
      // The pixel copy in ReadFrame uses these metadata sizes as strides and offsets. So the frame
      // must lie inside the canvas and match its decoded size exactly.
      if (data.Left < 0 || data.Top < 0 || data.Width < 1 || data.Height < 1 || data.Left + (long)data.Width > width || data.Top + (long)data.Height > height || data.Width != frame.PixelWidth || data.Height != frame.PixelHeight) throw new InvalidDataException(UiText.T("GIF局部帧区域与画布/解码像素不符。"));
      frames.Add(data); }
    _background = Color.FromArgb(0, 0, 0, 0);
    // The background stays transparent unless no frame uses transparency and a global color table
    // exists. In that case the indexed palette color is used, fully opaque.
    if (!frames.Any(frame => frame.HasTransparency) && Number(metadata, "/logscrdesc/GlobalColorTableFlag", 0) != 0) { var palette = decoder.Palette; int index = Number(metadata, "/logscrdesc/BackgroundColorIndex", 0);
      if (palette == null || index < 0 || index >= palette.Colors.Count) throw new InvalidDataException(UiText.T("GIF全局背景色索引无效。")); var color = palette.Colors[index]; _background = Color.FromArgb(255, color.R, color.G, color.B); }
    Info = new GifAnimationInfo { InputFile = Path.GetFullPath(input), CanvasWidth = width, CanvasHeight = height, BackgroundPolicy = _background.A == 0 ? "Transparent" : "GlobalPalette", Frames = frames };
  }
  public GifAnimationInfo Info { get; }
  public ImageSourceFrame ReadFrame(int index, System.Threading.CancellationToken token, long? maximumPixels) { token.ThrowIfCancellationRequested();
    // The canvas only moves forward. Asking for an earlier frame replays the animation from frame
    // 0.
    if (maximumPixels is { } limit && (limit < 1 || (long)Info.CanvasWidth * Info.CanvasHeight > limit)) throw new ArgumentException(UiText.T("GIF画布超过配置的像素限制。")); if (index < _nextFrame) Reset();
    // The canvas is created lazily and filled with the background. Any failure, cancellation
    // included, resets all state before rethrowing, so a half-drawn canvas is never reused.
    try { if (_canvas == null) { _canvas = new byte[checked(Info.CanvasWidth * Info.CanvasHeight * 4)]; Fill(0, 0, Info.CanvasWidth, Info.CanvasHeight, token); }
      while (_nextFrame <= index) { token.ThrowIfCancellationRequested(); DisposePrevious(token); var info = Info.Frames[_nextFrame];
        // Disposal 3 needs the area under this frame as it was before drawing, so the snapshot is
        // taken first.
        if (info.Disposal == 3) { _restore = new byte[checked(info.Width * info.Height * 4)]; CopyRectangle(info, _canvas, _restore, true, token); }
        var converted = new FormatConvertedBitmap((BitmapSource)_decoder.Frames[_nextFrame], PixelFormats.Bgra32, null, 0); var pixels = new byte[checked(info.Width * info.Height * 4)]; converted.CopyPixels(pixels, info.Width * 4, 0);
        // Only pixels with nonzero alpha are written, and they replace the canvas bytes without
        // blending. Transparent pixels let earlier content show through.
        for (int y = 0; y < info.Height; y++) { token.ThrowIfCancellationRequested(); for (int x = 0; x < info.Width; x++) { int sourceOffset = (y * info.Width + x) * 4; if (pixels[sourceOffset + 3] != 0) Buffer.BlockCopy(pixels, sourceOffset, _canvas, ((info.Top + y) * Info.CanvasWidth + info.Left + x) * 4, 4); } }
        _pending = info; _nextFrame++; }
      // Freezing the bitmap lets it be used from threads other than the one that made it.
      var source = BitmapSource.Create(Info.CanvasWidth, Info.CanvasHeight, 96, 96, PixelFormats.Bgra32, null, _canvas, Info.CanvasWidth * 4); source.Freeze(); token.ThrowIfCancellationRequested();
      return new ImageSourceFrame(index + 1, source) { DelayMilliseconds = Info.Frames[index].DelayMilliseconds, Disposal = Info.Frames[index].Disposal };
    } catch { Reset(); throw; } }
  /// <summary>
  /// The pending frame's disposal runs just before the next frame is drawn. Disposal 2 repaints its
  /// rectangle with the background and 3 puts back the snapshot; 0 and 1 leave the canvas as it is.
  /// </summary>
  private void DisposePrevious(System.Threading.CancellationToken token) { var previous = _pending; if (previous != null) { if (previous.Disposal == 2) Fill(previous.Left, previous.Top, previous.Width, previous.Height, token); else if (previous.Disposal == 3) CopyRectangle(previous, _canvas, _restore ?? throw new InvalidDataException(UiText.T("GIF Previous快照缺失。")), false, token); } _restore = null; _pending = null; }
  /// <summary>
  /// When capture is true, rows are copied from the canvas into the rectangle; when false, the
  /// rectangle is written back into the canvas.
  /// </summary>
  private void CopyRectangle(GifFrameInfo frame, byte[] canvas, byte[] rectangle, bool capture, System.Threading.CancellationToken token) { for (int y = 0; y < frame.Height; y++) { token.ThrowIfCancellationRequested(); int canvasOffset = ((frame.Top + y) * Info.CanvasWidth + frame.Left) * 4; int rectangleOffset = y * frame.Width * 4; if (capture) Buffer.BlockCopy(canvas, canvasOffset, rectangle, rectangleOffset, frame.Width * 4); else Buffer.BlockCopy(rectangle, rectangleOffset, canvas, canvasOffset, frame.Width * 4); } }
  /// <summary>
  /// Bytes are written in Bgra32 order: blue, green, red, alpha.
  /// </summary>
  private void Fill(int left, int top, int width, int height, System.Threading.CancellationToken token) { for (int y = 0; y < height; y++) { token.ThrowIfCancellationRequested(); for (int x = 0; x < width; x++) { int offset = ((top + y) * Info.CanvasWidth + left + x) * 4; _canvas[offset] = _background.B; _canvas[offset + 1] = _background.G; _canvas[offset + 2] = _background.R; _canvas[offset + 3] = _background.A; } } }
  private void Reset() { _canvas = null; _restore = null; _pending = null; _nextFrame = 0; }
  /// <summary>
  /// A missing query, or one that throws a COM, not-supported or argument error, gives the
  /// fallback.
  /// </summary>
  private static int Number(BitmapMetadata metadata, string query, int fallback) {
    try { object value = metadata?.GetQuery(query); return value == null ? fallback : System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture); } catch (Exception exception) when (exception is COMException or NotSupportedException or ArgumentException) { return fallback; }
  }
}
/// <summary>
/// Brightness and contrast must both be finite values in the range −100 to 100.
/// </summary>
public static class ImageColorAdjustment { public static void Validate(ImageColorAdjustmentOptions options) { if (new[] { options.Brightness, options.Contrast }.Any(v => double.IsNaN(v) || double.IsInfinity(v) || v < -100 || v > 100)) throw new ArgumentException(UiText.T("图片亮度和对比度须为-100～100的有限数值。")); }
  /// <summary>
  /// With contrast 50 and brightness 10, gain is 1.5 and offset is 25.5. Input 100 maps to
  /// −27.5×1.5+127.5+25.5 = 111.75, which rounds to 112. Input 200 gives 261.75, which is clamped
  /// to 255.
  /// </summary>
  internal static byte[] Lookup(ImageColorAdjustmentOptions options) { Validate(options); var lookup = new byte[256]; double gain = 1.0 + options.Contrast / 100.0; double offset = options.Brightness * 2.55;
    for (int value = 0; value < lookup.Length; value++) lookup[value] = (byte)Math.Max(0, Math.Min(255, Math.Round((value - 127.5) * gain + 127.5 + offset, MidpointRounding.AwayFromZero))); return lookup; } }
/// <summary>
/// Frame is 1-based, and Count is the number of frames in the file at Path.
/// </summary>
internal sealed record ImageCompositionSource(string Path, int Frame, int Count, int Width, int Height);
internal static class ImageCompositionSources {
  internal const long MaximumSourcePixels = 128_000_000L;
  internal static IReadOnlyList<ImageCompositionSource> Read(IReadOnlyList<string> inputs, System.Threading.CancellationToken token) {
    // The list of inputs must hold between 1 and 4096 paths. The byte and pixel totals add up
    // across all of them.
    if (inputs.Count is < 1 or > 4096) throw new ArgumentException(UiText.T("图片组合须明确选择来源；单次4096来源/帧为安全上限。")); var sources = new List<ImageCompositionSource>(); long bytes = 0, pixels = 0;
    // Each file may be at most 128 MiB, with 256 MiB in total. The frame check keeps the running
    // frame count within 4096 across all files.
    foreach (string input in inputs) { token.ThrowIfCancellationRequested(); long size = new FileInfo(input).Length; if (size > 134_217_728L || (bytes += size) > 268_435_456L) throw new ArgumentException(UiText.T("图片组合来源单文件128MiB、累计256MiB资源安全预算已超限。")); using var reader = ImageFrameReader.Open(input, true); if (reader.FrameCount > 4096 - sources.Count) throw new ArgumentException(UiText.T("图片组合累计4096帧资源安全预算已超限。"));
      // A single frame may have at most 16,000,000 pixels. The checked running total is capped at
      // MaximumSourcePixels.
      for (int item = 0; item < reader.FrameCount; item++) { token.ThrowIfCancellationRequested(); var (width, height) = reader.FrameDimensions(item); pixels = checked(pixels + (long)width * height); if ((long)width * height > 16_000_000 || pixels > MaximumSourcePixels) throw new ArgumentException(UiText.T("图片组合来源每帧1600万、累计1.28亿像素安全预算已超限。")); sources.Add(new ImageCompositionSource(input, item + 1, reader.FrameCount, width, height)); } }
    return sources; }
}
/// <summary>
/// Row and Column give the cell's grid position. Left and Top give its pixel offset on the sheet.
/// </summary>
public sealed record ImageContactSheetCell(string SourcePath, int FrameNumber, int Row, int Column, int Left, int Top, string Caption);
public sealed record ImageContactSheetLayout(int Width, int Height, int Rows, int Columns, IReadOnlyList<ImageContactSheetCell> Cells);
