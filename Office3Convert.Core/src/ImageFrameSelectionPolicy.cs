using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>
/// Explicit 1-based frame order for TIFF/GIF inputs, e.g. "3,1,end" or "4-2": items are separated
/// by commas, a range keeps its written direction, and repeats are allowed. Blank keeps every
/// frame in source order. Budgets: 32K characters, 1024 items, 4096 exported frames.
/// </summary>
public static class ImageFrameSelectionPolicy
{
    public const int MaximumLength = 32768;
    public const int MaximumSegments = 1024;
    public const int MaximumFrames = 4096;

    public static bool Supports(ConversionOperation operation) => ImageTransform.Supports(operation);

    public static void ValidateSyntax(string? order)
    {
        if (string.IsNullOrWhiteSpace(order)) return;
        long total = 0;
        foreach (var (first, last) in Parse(order))
        {
            // With "end" on either side the count is known only against a real frame count;
            // Indexes checks the budget again then.
            if (first is { } a && last is { } b) total += Math.Abs((long)a - b) + 1;
            else total++;
            if (total > MaximumFrames) throw new ArgumentException(UiText.T("帧顺序最多导出4096帧。"));
        }
    }

    public static void ValidateRequest(ConversionRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ImageFrameOrder)) return;
        if (!Supports(request.Operation)) throw new ArgumentException(UiText.T("帧顺序只用于图片格式转换或多图合成TIFF。"));
        ValidateSyntax(request.ImageFrameOrder);
    }

    /// <summary>
    /// Zero-based source indexes in export order. "end" is the last frame; a frame number beyond
    /// the count is refused rather than skipped.
    /// </summary>
    public static IReadOnlyList<int> Indexes(string? order, int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        if (string.IsNullOrWhiteSpace(order)) return Enumerable.Range(0, count).ToArray();
        var result = new List<int>();
        foreach (var (first, last) in Parse(order))
        {
            int from = first ?? count, to = last ?? count;
            if (from < 1 || to < 1 || from > count || to > count)
                throw new ArgumentException(UiText.F($"帧顺序超出来源帧数（共{count}帧）。"));
            int step = from <= to ? 1 : -1;
            for (int frame = from; ; frame += step)
            {
                if (result.Count == MaximumFrames) throw new ArgumentException(UiText.T("帧顺序最多导出4096帧。"));
                result.Add(frame - 1);
                if (frame == to) break;
            }
        }
        return result.AsReadOnly();
    }

    /// <summary>The animation record with the 1-based frames actually exported; unchanged for a blank order.</summary>
    public static GifAnimationInfo Describe(GifAnimationInfo animation, string? order)
    {
        if (string.IsNullOrWhiteSpace(order)) return animation;
        return new GifAnimationInfo
        {
            InputFile = animation.InputFile,
            CanvasWidth = animation.CanvasWidth,
            CanvasHeight = animation.CanvasHeight,
            BackgroundPolicy = animation.BackgroundPolicy,
            Frames = animation.Frames,
            ExportedFrameNumbers = Indexes(order, animation.Frames.Count).Select(index => index + 1).ToArray()
        };
    }

    /// <summary>
    /// Per-input conversions with an explicit order must deliver one file per selected frame, or
    /// one TIFF per input holding exactly the selected frames. TIFF assembly checks its own plan.
    /// </summary>
    public static void ValidateOutput(ConversionRequest request, IReadOnlyList<string> paths)
    {
        if (string.IsNullOrWhiteSpace(request.ImageFrameOrder) || !Supports(request.Operation) ||
            request.Operation == ConversionOperation.ImageTiffAssembly) return;
        bool tiff = request.Operation == ConversionOperation.ImageToTiff;
        var expected = new List<int>();
        foreach (var input in request.InputFiles)
        {
            using var reader = ImageFrameReader.Open(input);
            expected.Add(Indexes(request.ImageFrameOrder, reader.FrameCount).Count);
        }
        if (paths.Count != (tiff ? expected.Count : expected.Sum()))
            throw new InvalidDataException(UiText.T("帧顺序输出数量与所选帧不一致。"));
        if (!tiff) return;
        for (int i = 0; i < paths.Count; i++)
        {
            using var output = ImageFrameReader.Open(paths[i]);
            if (output.FrameCount != expected[i]) throw new InvalidDataException(UiText.T("TIFF实际帧数与所选帧顺序不一致。"));
        }
    }

    /// <summary>Each item as (first, last) frame numbers; null stands for "end".</summary>
    private static IEnumerable<(int? First, int? Last)> Parse(string order)
    {
        if (order.Length > MaximumLength) throw new ArgumentException(UiText.T("帧顺序最长32K字符。"));
        var items = order.Split(',');
        if (items.Length > MaximumSegments) throw new ArgumentException(UiText.T("帧顺序最多1024段。"));
        var parsed = new List<(int?, int?)>(items.Length);
        foreach (var raw in items)
        {
            var parts = raw.Split('-');
            if (parts.Length > 2) throw Invalid();
            var first = Frame(parts[0]);
            parsed.Add((first, parts.Length == 2 ? Frame(parts[1]) : first));
        }
        return parsed;

        static int? Frame(string text)
        {
            text = text.Trim();
            if (text.Equals("end", StringComparison.OrdinalIgnoreCase)) return null;
            if (text.Length is 0 or > 9 || !text.All(c => c is >= '0' and <= '9') ||
                !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var frame) || frame < 1) throw Invalid();
            return frame;
        }
        static ArgumentException Invalid() => new(UiText.T("帧顺序须为逗号分隔的1起帧号、end或范围，例如3,1,end或4-2。"));
    }
}
