using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace Office3Convert.Core;

/// <summary>
/// Prepares a rendered page for recognition. Archive looks for a blank page, measures the skew of
/// the text lines and, unless a manual rotation is set, lets the engine pick the upright
/// orientation; None only applies a manual rotation. The source bitmap is left to the caller.
/// </summary>
internal static class OcrPagePreprocessor
{
    private const int AnalysisSize = 1000;

    public static async Task<OcrPreparedPage> PrepareAsync(SKBitmap source, OcrPreprocessingMode mode,
        IOcrEngineAdapter engine, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!Enum.IsDefined(mode)) throw new ArgumentException(UiText.T("OCR预处理模式无效。"));
        int? manual = OcrManualRotationContext.Degrees;
        int orientation = manual ?? 0;
        double deskew = 0;
        bool blank = false;
        if (mode == OcrPreprocessingMode.Archive)
        {
            var (gray, width, height) = Gray(source);
            blank = gray.Count(value => value < 160) < width * height / 500;
            if (!blank)
            {
                deskew = EstimateSkew(gray, width, height, token);
                if (manual is null) orientation = await DetectOrientationAsync(source, deskew, engine, token).ConfigureAwait(false);
            }
        }
        var bitmap = Rotate(source, orientation + deskew);
        var prepared = new OcrPreparedPage(bitmap, source.Width, source.Height, bitmap.Width, bitmap.Height, orientation, deskew, blank);
        // A region render holds only the region, so boxes are moved back into full-page pixels.
        if (OcrRecognitionRegionContext.Region is { } region && region.Width == source.Width && region.Height == source.Height)
            prepared.Rebase(region);
        return prepared;
    }

    /// <summary>Luminance 0..255 of the page scaled to fit AnalysisSize, so large renders cost the same.</summary>
    private static (byte[] Gray, int Width, int Height) Gray(SKBitmap source)
    {
        double scale = Math.Min(1, (double)AnalysisSize / Math.Max(source.Width, source.Height));
        int width = Math.Max(1, (int)(source.Width * scale)), height = Math.Max(1, (int)(source.Height * scale));
        using var small = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(small))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(source, SKRect.Create(width, height));
        }
        var gray = new byte[width * height];
        var pixels = small.Pixels;
        for (var i = 0; i < gray.Length; i++)
            gray[i] = (byte)((pixels[i].Red * 299 + pixels[i].Green * 587 + pixels[i].Blue * 114) / 1000);
        return (gray, width, height);
    }

    /// <summary>
    /// Tries clockwise corrections from -5 to 5 degrees in quarter steps and keeps the one whose
    /// dark pixels fall into the sharpest rows (largest sum of squared row counts).
    /// </summary>
    private static double EstimateSkew(byte[] gray, int width, int height, CancellationToken token)
    {
        var dark = Enumerable.Range(0, gray.Length).Where(i => gray[i] < 128).ToArray();
        double best = 0, bestScore = double.MinValue;
        var rows = new int[width + height + 2];
        for (var step = -20; step <= 20; step++)
        {
            token.ThrowIfCancellationRequested();
            double angle = step / 4.0, radians = angle * Math.PI / 180, sin = Math.Sin(radians), cos = Math.Cos(radians);
            Array.Clear(rows);
            foreach (var i in dark)
            {
                double dx = i % width - width / 2.0, dy = i / width - height / 2.0;
                rows[(int)Math.Round(dx * sin + dy * cos + rows.Length / 2.0)]++;
            }
            double score = rows.Sum(count => (double)count * count);
            if (score > bestScore + 1e-9 || score == bestScore && Math.Abs(angle) < Math.Abs(best)) { bestScore = score; best = angle; }
        }
        return best;
    }

    /// <summary>
    /// Keeps 0 degrees when the engine reads the page well; otherwise the quarter turn with the
    /// best score wins (summed confidence, or the word count when the engine gives no scores).
    /// </summary>
    private static async Task<int> DetectOrientationAsync(SKBitmap source, double deskew, IOcrEngineAdapter engine, CancellationToken token)
    {
        async Task<(double Score, double Mean, int Count)> Score(int degrees)
        {
            using var turned = Rotate(source, degrees + deskew);
            var result = await engine.RecognizeAsync(turned, 300, token).ConfigureAwait(false);
            var words = result.Lines.SelectMany(line => line.Words).Where(word => word.Text.Count(char.IsLetterOrDigit) >= 2).ToArray();
            double mean = words.Length == 0 ? 0 : words.Average(word => word.Confidence);
            return (engine.ProvidesConfidenceScores ? words.Sum(word => word.Confidence) : words.Length, mean, words.Length);
        }
        var upright = await Score(0).ConfigureAwait(false);
        if (upright.Count >= 3 && (!engine.ProvidesConfidenceScores || upright.Mean >= 0.6)) return 0;
        int best = 0; double bestScore = upright.Score;
        foreach (var degrees in new[] { 90, 180, 270 })
        {
            var candidate = await Score(degrees).ConfigureAwait(false);
            if (candidate.Score > bestScore) { best = degrees; bestScore = candidate.Score; }
        }
        return best;
    }

    /// <summary>Rotates clockwise about the centre onto a white canvas large enough for the turned page.</summary>
    private static SKBitmap Rotate(SKBitmap source, double degrees)
    {
        double radians = degrees * Math.PI / 180, sin = Math.Abs(Math.Sin(radians)), cos = Math.Abs(Math.Cos(radians));
        int width = Math.Max(1, (int)Math.Ceiling(source.Width * cos + source.Height * sin - 1e-6));
        int height = Math.Max(1, (int)Math.Ceiling(source.Width * sin + source.Height * cos - 1e-6));
        var target = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(target);
        canvas.Clear(SKColors.White);
        canvas.Translate(width / 2f, height / 2f);
        canvas.RotateDegrees((float)degrees);
        canvas.Translate(-source.Width / 2f, -source.Height / 2f);
        canvas.DrawBitmap(source, 0, 0);
        return target;
    }
}
