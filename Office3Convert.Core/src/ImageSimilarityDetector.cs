/*
 * Finds images that are byte-identical or visually near-identical, then guards the removal of
 * chosen duplicates. ScanAsync keeps only known image extensions, enforces count, byte and pixel
 * budgets, and fingerprints the files through ContentDuplicateDetector. On a background task it
 * decodes each single-frame image into a 32x32 thumbnail and compares every pair. Fingerprints are
 * rechecked against the files on disk before decoding, after decoding and at the end, so a source
 * that changes aborts the scan. AcquireRemovalLeaseAsync takes a finished scan and the paths to
 * drop, and holds read-shared handles on every involved file until the returned lease is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Office3Convert.Contracts;

namespace Office3Convert.Core
{
    /// <summary>
    /// Kind is "ExactBytes" with both measures zero, or "SuspectedVisual" with the measured
    /// thumbnail mean difference and changed-pixel ratio.
    /// </summary>
    public sealed record ImageSimilarityPair(string FirstPath, string SecondPath, string Kind,
        double MeanChannelDifference, double ChangedPixelRatio);

    public sealed record ImageSimilarityScan(IReadOnlyList<ImageSimilarityFile> Files,
        IReadOnlyList<ImageSimilarityPair> Pairs, IReadOnlyList<string> SkippedPaths)
    {
        /// <summary>
        /// The same constant for every scan: only bytes and pixels are compared.
        /// </summary>
        public string SemanticStatus => "TextAndAmountsNotCompared";
    }

    public static class ImageSimilarityDetector
    {
        private const int ThumbnailSize = 32;
        /// <summary>
        /// Inputs with any other extension are never decoded and come back in SkippedPaths;
        /// matching ignores case.
        /// </summary>
        private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif", ".webp"];
        public static async Task<ImageSimilarityScan> ScanAsync(IEnumerable<string> paths, CancellationToken token = default)
        {
            // Paths that differ only in letter case count as one file.
            var all = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var inputs = all.Where(path => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)).ToArray();
            // Pair work grows quadratically: 256 images already give 256*255/2 = 32,640
            // comparisons.
            if (inputs.Length > 256)
                throw new ArgumentException(UiText.T("相似复核单次256张图片为成对比较资源安全预算，请明确缩小选择。"));
            // Shared 256 MiB byte budget. A file over 128 MiB throws before any subtraction;
            // otherwise three 100 MiB files drive the budget to -44 MiB on the third and throw.
            long remaining = 256L * 1024 * 1024;
            foreach (string input in inputs)
            {
                token.ThrowIfCancellationRequested();
                long length = new FileInfo(input).Length;
                if (length > 128L * 1024 * 1024 || (remaining -= length) < 0)
                    throw new ArgumentException(UiText.T("相似复核来源单文件128MiB/累计256MiB安全预算已超限。"));
            }
            // The order of hashes.Files sets the order of files, and so which path appears first
            // in each pair.
            var hashes = await ContentDuplicateDetector.ScanAsync(inputs, token).ConfigureAwait(false);
            return await Task.Run(() =>
            {
                var files = new List<ImageSimilarityFile>();
                var thumbnails = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                long decoded = 0;
                foreach (var fingerprint in hashes.Files)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // The handle is opened before the fingerprint check and shares only reads,
                        // so the content that was verified cannot be rewritten while it is
                        // decoded.
                        using var source = File.Open(fingerprint.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        if (!fingerprint.MatchesCurrent()) throw new IOException(UiText.T("相似复核源已变化，请重新检测。"));
                        using var reader = ImageFrameReader.Open(fingerprint.Path, true);
                        // Multi-frame images get zero dimensions and no thumbnail, so they can
                        // only match as exact bytes.
                        if (reader.FrameCount != 1)
                        {
                            files.Add(new(fingerprint, 0, 0, reader.FrameCount, "MultiFrameNotCompared"));
                            continue;
                        }
                        var dimensions = reader.FrameDimensions(0);
                        long pixels = (long)dimensions.Width * dimensions.Height;
                        // Both budgets throw an exception that is not caught below, so the whole
                        // scan fails. Four 4000x4000 images reach exactly 64,000,000 and pass; a
                        // fifth makes 80,000,000 and throws.
                        if (pixels > 16000000 || (decoded += pixels) > 64000000)
                            throw new ArgumentException(UiText.T("相似复核每图1600万、累计6400万像素安全预算已超限。"));
                        var decodeFrame = reader.ReadFrame(0, token, 16000000);
                        var decoded_ = decodeFrame.Bitmap;
                        var normalized = ImageMetadataPolicy.PreviewDisplay(decoded_, reader.ColorContextsForPreview(0));
                        // Exact mode stretches to 32x32 regardless of aspect ratio, and
                        // compositing onto white makes transparent areas compare as white.
                        var thumb = ImageJpegBackground.Composite(ImageTransform.Apply(normalized,
                            new ImageTransformOptions { Mode = ImageResizeMode.Exact, Width = ThumbnailSize, Height = ThumbnailSize }, token),
                            "#FFFFFF", token);
                        // Four bytes per pixel with a 128-byte stride; the comparison reads only
                        // the first three of each pixel.
                        var bytes = new byte[ThumbnailSize * ThumbnailSize * 4];
                        thumb.CopyPixels(bytes, ThumbnailSize * 4, 0);
                        thumbnails.Add(fingerprint.Path, bytes);
                        files.Add(new(fingerprint, dimensions.Width, dimensions.Height, 1));
                        // Second check catches a change made while the frame was being read.
                        if (!fingerprint.MatchesCurrent()) throw new IOException(UiText.T("相似复核源已变化，请重新检测。"));
                    }
                    catch (Exception exception) when (exception is NotSupportedException or COMException or FormatException)
                    {
                        // Only these decode failures are tolerated; the file stays listed with
                        // zero dimensions and no thumbnail, so it can still match by exact bytes.
                        // Other exceptions end the scan.
                        files.Add(new(fingerprint, 0, 0, 0, "DecodeUnavailable"));
                    }
                }
                var pairs = new List<ImageSimilarityPair>();
                for (int first = 0; first < files.Count; first++)
                {
                    for (int second = first + 1; second < files.Count; second++)
                    {
                        token.ThrowIfCancellationRequested();
                        var a = files[first];
                        var b = files[second];
                        // Exact bytes are tested first, so identical files pair even when
                        // undecodable. Otherwise both need thumbnails and aspect ratios within 1%:
                        // 1920x1080 against 1280x720 gives a quotient of 1.0 and is compared,
                        // while 1920x1080 against 1920x1200 gives about 1.111 and is not.
                        if (a.Fingerprint.Length == b.Fingerprint.Length &&
                            a.Fingerprint.Sha256 == b.Fingerprint.Sha256)
                            pairs.Add(new(a.Fingerprint.Path, b.Fingerprint.Path, "ExactBytes", 0, 0));
                        else if (thumbnails.TryGetValue(a.Fingerprint.Path, out var left) &&
                                 thumbnails.TryGetValue(b.Fingerprint.Path, out var right) &&
                                 Math.Abs(((double)a.Width / a.Height) /
                                 ((double)b.Width / b.Height) - 1) <= 0.01)
                        {
                            long total = 0; int changed = 0;
                            for (int pixel = 0; pixel < ThumbnailSize * ThumbnailSize; pixel++)
                            {
                                // Cancellation is polled once every 256 pixels, four times per
                                // pair.
                                if ((pixel & 255) == 0) token.ThrowIfCancellationRequested();
                                bool materiallyDifferent = false;
                                for (int channel = 0; channel < 3; channel++)
                                {
                                    int difference = Math.Abs(left[pixel * 4 + channel] - right[pixel * 4 + channel]);
                                    total += difference;
                                    // A pixel counts as changed when any one of its three channels
                                    // differs by more than 16.
                                    materiallyDifferent |= difference > 16;
                                }
                                if (materiallyDifferent) changed++;
                            }
                            // Averaged over 3,072 channel values, and the ratio over 1,024 pixels.
                            double mean = (double)total / (ThumbnailSize * ThumbnailSize * 3);
                            double ratio = (double)changed / (ThumbnailSize * ThumbnailSize);
                            // The 3% limit allows at most 30 changed pixels: 30/1024 is about
                            // 0.029, while 31/1024 is about 0.030 and fails.
                            if (mean <= 2 && ratio <= .03)
                                pairs.Add(new(a.Fingerprint.Path, b.Fingerprint.Path, "SuspectedVisual", mean, ratio));
                        }
                    }
                }
                token.ThrowIfCancellationRequested();
                // Covers every fingerprinted file, including multi-frame and undecodable ones.
                if (hashes.Files.Any(file => !file.MatchesCurrent()))
                    throw new IOException(UiText.T("相似复核源已变化，请重新检测。"));
                // Skipped paths are the normalized inputs that failed the extension filter.
                return new ImageSimilarityScan(files.AsReadOnly(), pairs.AsReadOnly(),
                    all.Except(inputs, StringComparer.OrdinalIgnoreCase).ToArray());
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Owns the handles from AcquireRemovalLeaseAsync; disposing it releases all of them.
        /// </summary>
        private sealed class Lease(IReadOnlyList<FileStream> guards) : IDisposable
        {
            public void Dispose() { foreach (var guard in guards) guard.Dispose(); }
        }

        public static async Task<IDisposable> AcquireRemovalLeaseAsync(
            ImageSimilarityScan scan, IReadOnlyCollection<string> paths, bool confirmed,
            CancellationToken token = default)
        {
            // Without explicit confirmation nothing is checked or locked.
            if (!confirmed) throw new ArgumentException(UiText.T("须逐张复核并明确确认仅移除队列项；相似不证明文字或金额一致。"));
            var remove = paths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A count mismatch means two given paths normalize to the same file, even if they
            // differ only in case.
            if (remove.Count == 0 || remove.Count != paths.Count)
                throw new ArgumentException(UiText.T("请明确选择不重复的移除路径。"));
            // A removed candidate is valid only when one specifically reviewed
            // retained counterpart compares it directly. A missing direct edge
            // is not approval, even if an intermediary would otherwise chain.
            foreach (string path in remove)
            {
                // With pairs A-B and B-C, removing B and C fails for C, because its only partner B
                // is also being removed.
                if (!scan.Pairs.Any(pair =>
                    (pair.FirstPath.Equals(path, StringComparison.OrdinalIgnoreCase) &&
                        !remove.Contains(pair.SecondPath)) ||
                    (pair.SecondPath.Equals(path, StringComparison.OrdinalIgnoreCase) &&
                        !remove.Contains(pair.FirstPath))))
                    throw new ArgumentException(UiText.T(
                        "每个移除项必须有直接匹配且保留的候选，不能仅凭传递相似移除整组。"));
            }
            // Removed files plus every partner from any pair that touches them, so the retained
            // counterparts are locked too.
            var involved = scan.Pairs
                .Where(pair => remove.Contains(pair.FirstPath) || remove.Contains(pair.SecondPath))
                .SelectMany(pair => new[] { pair.FirstPath, pair.SecondPath })
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var guards = new List<FileStream>();
            try
            {
                foreach (var file in scan.Files.Where(file => involved.Contains(file.Fingerprint.Path)))
                {
                    token.ThrowIfCancellationRequested();
                    // The handle is opened before re-hashing, so the file cannot change between
                    // the check and the lease; the fresh fingerprint must equal the scanned one.
                    guards.Add(new(file.Fingerprint.Path, FileMode.Open, FileAccess.Read, FileShare.Read));
                    var verified = await ContentDuplicateDetector.ScanAsync([file.Fingerprint.Path], token).ConfigureAwait(false);
                    if (verified.Files.Single() != file.Fingerprint)
                        throw new IOException(UiText.T("候选原件已变化，未移除队列项；请重新检测。"));
                }
                token.ThrowIfCancellationRequested();
                return new Lease(guards);
            }
            catch
            {
                // On any failure, handles already taken are released before rethrowing, so no file
                // stays locked.
                foreach (var guard in guards) guard.Dispose();
                throw;
            }
        }
    }
}
