/*
 * Converts image files into PNG, JPEG, BMP or TIFF outputs with WPF bitmap encoders, one input at
 * a time. Each input is routed either to a direct decode-and-re-encode path or, when transform
 * options are given or the frame reader reports animation info, to a pixel pipeline built on
 * ImageTransform and the metadata and TIFF policies. Both paths work the same way. They select
 * source frames from the frame-order text, derive output names from the selected frame count,
 * reserve each output path, then fill an encoder and save it, either directly or through the JPEG
 * target-size encoder. Non-TIFF formats yield one file per selected frame, while TIFF packs all
 * selected frames into one file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using Office3Convert.Contracts;

namespace Office3Convert.Core
{
    public sealed class ImageTranscoder
    {
        /// <summary>
        /// Inputs are converted in list order and the produced paths are concatenated, so the
        /// result lists every output of the first file before those of the next. Cancellation is
        /// checked before each file, and an exception from any file ends the whole batch.
        /// </summary>
        public IReadOnlyList<string> Transcode(IReadOnlyList<string> inputFiles, string outputDirectory,
            ImageOutputFormat outputFormat, int jpegQuality, OutputPathPolicy outputPolicy,
            Action<string> log, CancellationToken cancellationToken,
            ImageTransformOptions transformOptions = null, string frameOrder = null,
            ImageJpegTargetOptions jpegTarget = null)
        {
            var output = new List<string>();
            foreach (var inputFile in inputFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                output.AddRange(TranscodeOne(inputFile, outputDirectory, outputFormat, jpegQuality,
                    outputPolicy, log, cancellationToken, transformOptions, frameOrder, jpegTarget));
            }
            return output;
        }

        /// <summary>
        /// Predicts output file names without converting. TIFF without a frame order always yields
        /// one file, so that case skips opening the image. Otherwise the decoder is created only to
        /// read the frame count that the selection policy needs.
        /// </summary>
        internal static IReadOnlyList<string> GetOutputFileNames(string inputFile, ImageOutputFormat outputFormat,
            string frameOrder = null)
        {
            WebpInputPolicy.DemandInput(inputFile);
            if (outputFormat == ImageOutputFormat.Tiff && string.IsNullOrWhiteSpace(frameOrder))
            {
                return GetOutputFileNames(inputFile, outputFormat, 1);
            }
            using (var input = File.OpenRead(inputFile))
            {
                var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
                return GetOutputFileNames(inputFile, outputFormat,
                    ImageFrameSelectionPolicy.Indexes(frameOrder, decoder.Frames.Count).Count);
            }
        }

        /// <summary>
        /// Example: for a stem of "scan" and three selected frames, PNG gives scan_page_0001.png
        /// through scan_page_0003.png, while TIFF gives scan.tif. A single selected frame gives
        /// stem plus extension in every format, and zero frames throws InvalidDataException.
        /// </summary>
        private static IReadOnlyList<string> GetOutputFileNames(string inputFile, ImageOutputFormat outputFormat,
            int frameCount)
        {
            if (frameCount == 0)
            {
                throw new InvalidDataException("Image contains no frames: " + inputFile);
            }

            var stem = PathHelpers.SafeFileStem(inputFile);
            var extension = GetExtension(outputFormat);
            if (outputFormat != ImageOutputFormat.Tiff && frameCount != 1)
            {
                return Enumerable.Range(1, frameCount)
                    .Select(index => string.Format("{0}_page_{1:0000}{2}", stem, index, extension)).ToArray();
            }

            return new[] { stem + extension };
        }

        /// <summary>
        /// Returns the paths it wrote for one input. Transform options or animation info send the
        /// input to TranscodeTransformed, which gets a default options object when none was passed;
        /// everything else is re-encoded frame by frame without touching pixels.
        /// </summary>
        private static IReadOnlyList<string> TranscodeOne(string inputFile, string outputDirectory,
            ImageOutputFormat outputFormat, int jpegQuality, OutputPathPolicy outputPolicy,
            Action<string> log, CancellationToken cancellationToken, ImageTransformOptions transformOptions,
            string frameOrder, ImageJpegTargetOptions jpegTarget)
        {
            log("Transcoding image with Windows Imaging Component: " + Path.GetFileName(inputFile) + ".");
            using (var frameReader = ImageFrameReader.Open(inputFile))
            {
                if (transformOptions != null || frameReader.AnimationInfo != null)
                {
                    return TranscodeTransformed(inputFile, outputDirectory, outputFormat, jpegQuality,
                        outputPolicy, log, cancellationToken, transformOptions ?? new ImageTransformOptions(),
                        frameOrder, jpegTarget);
                }
            }
            // OnLoad decodes the frames into memory while the input stream is still open, so the
            // frames stay usable for the encoder until the using block ends.
            using (var input = File.OpenRead(inputFile))
            {
                var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                var sourceIndexes = ImageFrameSelectionPolicy.Indexes(frameOrder, decoder.Frames.Count);
                var outputs = GetOutputFileNames(inputFile, outputFormat, sourceIndexes.Count);
                var files = new List<string>(outputs.Count);
                // The output count comes from GetOutputFileNames: one output per selected frame
                // for non-TIFF formats, and exactly one for TIFF. For TIFF, every selected frame
                // goes into that single encoder in selection order.
                for (var outputIndex = 0; outputIndex < outputs.Count; outputIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Reserves each path just before encoding, so the output path policy sees
                    // names already taken by earlier outputs of this same input.
                    var output = PathHelpers.ReserveOutputFilePath(outputDirectory, outputs[outputIndex],
                        outputPolicy);
                    var encoder = CreateEncoder(outputFormat, jpegQuality);
                    if (outputFormat == ImageOutputFormat.Tiff)
                    {
                        foreach (var sourceIndex in sourceIndexes)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            encoder.Frames.Add(BitmapFrame.Create(decoder.Frames[sourceIndex]));
                        }
                    }
                    else
                    {
                        // For non-TIFF output the output index and the selection index move
                        // together. Output 2 therefore encodes the source frame at
                        // sourceIndexes[1].
                        encoder.Frames.Add(BitmapFrame.Create(decoder.Frames[sourceIndexes[outputIndex]]));
                    }
                    if (jpegTarget != null)
                    {
                        if (outputFormat != ImageOutputFormat.Jpeg)
                        {
                            throw new ArgumentException(UiText.T("目标体积只用于JPEG。"));
                        }
                        // Single() holds here because the JPEG branch adds exactly one frame per
                        // encoder. The target encoder then saves to the path itself, and the plain
                        // encoder is not saved.
                        ImageJpegTargetEncoder.Save(encoder.Frames.Single(), output, jpegQuality,
                            jpegTarget, log, cancellationToken);
                    }
                    else
                    {
                        using (var outputStream = File.Create(output))
                        {
                            encoder.Save(outputStream);
                        }
                    }
                    files.Add(output);
                    // The frame count logged is the full selection for TIFF and 1 otherwise, which
                    // matches what was added to the encoder.
                    log(string.Format("Created {0} ({1} frame(s), output {2}/{3}).", Path.GetFileName(output),
                        outputFormat == ImageOutputFormat.Tiff ? sourceIndexes.Count : 1, outputIndex + 1, outputs.Count));
                    cancellationToken.ThrowIfCancellationRequested();
                }
                return files;
            }
        }

        /// <summary>
        /// This is the pixel path. Each selected frame is read with a pixel cap, passed through
        /// ImageTransform.Apply, and optionally rebuilt with metadata, a background or a watermark,
        /// then prepared for TIFF. The result is encoded, and TIFF outputs are verified after
        /// saving.
        /// </summary>
        private static IReadOnlyList<string> TranscodeTransformed(string inputFile, string directory,
            ImageOutputFormat format, int quality, OutputPathPolicy policy, Action<string> log,
            CancellationToken token, ImageTransformOptions options, string frameOrder,
            ImageJpegTargetOptions jpegTarget)
        {
            ImageTransform.Validate(options);
            if (options.Tiff != null && format != ImageOutputFormat.Tiff)
            {
                throw new ArgumentException(UiText.T("TIFF设置只能用于TIFF输出。"));
            }
            if (options.JpegBackgroundColor != null && format != ImageOutputFormat.Jpeg)
            {
                throw new ArgumentException(UiText.T("透明合成背景仅用于JPEG输出。"));
            }
            // Background colour and watermark are applied inside ImageMetadataPolicy.CreateFrame.
            // For that reason, default metadata options are created when either is set without
            // explicit metadata options, and the frame reader is opened with metadata enabled in
            // that case.
            var metadataOptions = options.Metadata ?? (options.JpegBackgroundColor != null || options.Watermark != null ?
                new ImageMetadataOptions() : null);
            using (var source = ImageFrameReader.Open(inputFile, metadataOptions != null))
            {
                var sourceIndexes = ImageFrameSelectionPolicy.Indexes(frameOrder, source.FrameCount);
                var outputs = GetOutputFileNames(inputFile, format, sourceIndexes.Count);
                var result = new List<string>();
                for (var outputIndex = 0; outputIndex < outputs.Count; outputIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    var target = PathHelpers.ReserveOutputFilePath(directory, outputs[outputIndex], policy);
                    var encoder = CreateEncoder(format, quality);
                    // The cast cannot fail, because options.Tiff with a non-TIFF format has
                    // already thrown above.
                    if (options.Tiff != null)
                    {
                        ((TiffBitmapEncoder)encoder).Compression = ImageTiffPolicy.Compression(options.Tiff);
                    }
                    var frames = format == ImageOutputFormat.Tiff ? sourceIndexes.Count : 1;
                    for (var frameIndex = 0; frameIndex < frames; frameIndex++)
                    {
                        // TIFF walks all selected frames into one file, while other formats take
                        // only the frame belonging to this output.
                        var sourceIndex = sourceIndexes[format == ImageOutputFormat.Tiff ? frameIndex : outputIndex];
                        // Reads with the same 16,000,000 figure that ImageTransform uses as its
                        // per-frame pixel limit.
                        var sourceFrame = source.ReadFrame(sourceIndex, token, 16000000L);
                        var transformed = ImageTransform.Apply(sourceFrame.Bitmap, options, token);
                        var encodedFrame = metadataOptions == null
                            ? BitmapFrame.Create(transformed)
                            : ImageMetadataPolicy.CreateFrame(source, sourceIndex, transformed, format, metadataOptions,
                                log, token, options.JpegBackgroundColor, options.Watermark);
                        encoder.Frames.Add(options.Tiff == null ? encodedFrame :
                            ImageTiffPolicy.PrepareFrame(encodedFrame, options.Tiff, token));
                    }
                    if (jpegTarget != null)
                    {
                        if (format != ImageOutputFormat.Jpeg)
                        {
                            throw new ArgumentException(UiText.T("目标体积只用于JPEG。"));
                        }
                        ImageJpegTargetEncoder.Save(encoder.Frames.Single(), target, quality,
                            jpegTarget, log, token);
                    }
                    else
                    {
                        using (var stream = File.Create(target))
                        {
                            encoder.Save(stream);
                        }
                    }
                    // Re-checks the saved TIFF against the requested settings and the number of
                    // frames written, before the path is reported as created.
                    if (options.Tiff != null)
                    {
                        ImageTiffPolicy.ValidateEncoded(target, options.Tiff, frames, token);
                        log(string.Format("Verified TIFF {0}: {1} frame(s), requested DPI retained.",
                            options.Tiff.Compression, frames));
                    }
                    result.Add(target);
                    log(string.Format("Created {0} ({1} frame(s), output {2}/{3}).",
                        Path.GetFileName(target), frames, outputIndex + 1, outputs.Count));
                    token.ThrowIfCancellationRequested();
                }
                return result;
            }
        }

        /// <summary>
        /// Every call returns a new encoder, because a BitmapEncoder can be saved only once. JPEG
        /// quality is passed through PlatformCompatibility.Clamp with bounds 1 and 100. TIFF starts
        /// with Zip compression, which the transformed path replaces when TIFF options are given.
        /// </summary>
        private static BitmapEncoder CreateEncoder(ImageOutputFormat format, int jpegQuality)
        {
            switch (format)
            {
                case ImageOutputFormat.Png:
                    return new PngBitmapEncoder();
                case ImageOutputFormat.Jpeg:
                    return new JpegBitmapEncoder { QualityLevel = PlatformCompatibility.Clamp(jpegQuality, 1, 100) };
                case ImageOutputFormat.Bmp:
                    return new BmpBitmapEncoder();
                case ImageOutputFormat.Tiff:
                    return new TiffBitmapEncoder { Compression = TiffCompressOption.Zip };
                default:
                    throw new NotSupportedException(string.Format("Unsupported image output format: {0}", format));
            }
        }

        /// <summary>
        /// Covers the same four formats as CreateEncoder. GetOutputFileNames relies on it for every
        /// name, and any other value throws NotSupportedException.
        /// </summary>
        private static string GetExtension(ImageOutputFormat format)
        {
            switch (format)
            {
                case ImageOutputFormat.Png:
                    return ".png";
                case ImageOutputFormat.Jpeg:
                    return ".jpg";
                case ImageOutputFormat.Bmp:
                    return ".bmp";
                case ImageOutputFormat.Tiff:
                    return ".tif";
                default:
                    throw new NotSupportedException(string.Format("Unsupported image output format: {0}", format));
            }
        }
    }
}
