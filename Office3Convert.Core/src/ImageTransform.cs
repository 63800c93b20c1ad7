/*
 * Validates and applies per-frame image edits: a clockwise quarter-turn rotation, horizontal and
 * vertical flips, cropping in the rotated and flipped space, resizing, and a colour lookup table.
 * Validation runs at two levels, first checking that the options fit the requested conversion
 * operation and then checking each option's ranges and combinations. Apply works backwards from
 * every output pixel. It maps crop coordinates to source pixels, copies only the covering source
 * rectangle as Bgra32, and fills the output with bilinear sampling weighted by alpha. The size
 * limits are checked on the crop and again on the final size.
 */
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using Office3Convert.Contracts;

namespace Office3Convert.Core
{
    public static class ImageTransform
    {
        /// <summary>
        /// Caps each side at 16384 pixels and each frame at 16,000,000 pixels, checked by Validate
        /// and CheckSize.
        /// </summary>
        private const int MaximumDimension = 16384;
        private const long MaximumPixels = 16000000;

        /// <summary>
        /// Lists the only five operations for which transform options are accepted.
        /// </summary>
        public static bool Supports(ConversionOperation operation)
        {
            return operation == ConversionOperation.ImageToPng ||
                operation == ConversionOperation.ImageToJpg ||
                operation == ConversionOperation.ImageToBmp ||
                operation == ConversionOperation.ImageToTiff ||
                operation == ConversionOperation.ImageTiffAssembly;
        }

        /// <summary>
        /// A request without transform options passes untouched. Otherwise the operation must
        /// support transforms, TIFF settings need a TIFF operation, and a JPEG background needs
        /// ImageToJpg; only then are the options themselves checked.
        /// </summary>
        public static void Validate(ConversionRequest request)
        {
            var options = request.ImageTransformOptions;
            if (options == null)
            {
                return;
            }
            if (!Supports(request.Operation))
            {
                throw new ArgumentException(UiText.T("图片尺寸与裁切只用于图片格式转换。"));
            }
            if (options.Tiff != null && request.Operation != ConversionOperation.ImageToTiff &&
                request.Operation != ConversionOperation.ImageTiffAssembly)
            {
                throw new ArgumentException(UiText.T("TIFF压缩及DPI只用于图片转TIFF或多图合成TIFF。"));
            }
            if (options.JpegBackgroundColor != null && request.Operation != ConversionOperation.ImageToJpg)
            {
                throw new ArgumentException(UiText.T("透明合成背景仅用于图片转JPEG。"));
            }
            Validate(options);
        }

        /// <summary>
        /// Checks only what can be known without the image. Crop bounds against the actual picture
        /// are checked in Apply, once the rotated size is known.
        /// </summary>
        public static void Validate(ImageTransformOptions options)
        {
            if (options.ColorAdjustment != null)
            {
                ImageColorAdjustment.Validate(options.ColorAdjustment);
            }
            if (options.Watermark != null)
            {
                ImageWatermark.Validate(options.Watermark);
            }
            if (options.Tiff != null)
            {
                ImageTiffPolicy.Validate(options.Tiff);
            }
            // Rejects CCITT group 4 compression combined with an ICC policy of Preserve.
            if (options.Tiff?.Compression == ImageTiffCompression.Ccitt4 &&
                options.Metadata?.Icc == ImageIccPolicy.Preserve)
            {
                throw new ArgumentException(UiText.T("一位传真/RLE不保留RGB ICC；请明确选择转换sRGB后清除。"));
            }
            if (options.JpegBackgroundColor != null)
            {
                ImageJpegBackground.Validate(options.JpegBackgroundColor);
            }
            if (options.Metadata != null)
            {
                if (!Enum.IsDefined(typeof(ImageExifPolicy), options.Metadata.Exif) ||
                    !Enum.IsDefined(typeof(ImageIccPolicy), options.Metadata.Icc))
                {
                    throw new ArgumentException(UiText.T("图片EXIF/ICC策略无效。"));
                }
            }
            if (!Enum.IsDefined(typeof(ImageResizeMode), options.Mode))
            {
                throw new ArgumentException(UiText.T("图片缩放模式无效。"));
            }
            if (options.RotationDegrees != 0 && options.RotationDegrees != 90 &&
                options.RotationDegrees != 180 && options.RotationDegrees != 270)
            {
                throw new ArgumentException(UiText.T("图片旋转仅支持顺时针0、90、180、270度。"));
            }
            // Width, height and crop sizes are optional, but any value given must lie between 1
            // and 16384.
            foreach (var value in new[] { options.Width, options.Height, options.CropWidth, options.CropHeight })
            {
                if (value.HasValue && (value.Value < 1 || value.Value > MaximumDimension))
                {
                    throw new ArgumentException(UiText.T("图片尺寸须为1～16384像素。"));
                }
            }
            if (options.CropLeft < 0 || options.CropTop < 0 ||
                options.CropLeft > MaximumDimension || options.CropTop > MaximumDimension)
            {
                throw new ArgumentException(UiText.T("裁切起点须为0～16384像素。"));
            }
            // Exact mode needs both sides. Other modes fill a missing side from the aspect ratio
            // in Apply.
            if (options.Mode == ImageResizeMode.Exact && (!options.Width.HasValue || !options.Height.HasValue))
            {
                throw new ArgumentException(UiText.T("指定尺寸模式须同时填写宽和高。"));
            }
        }

        /// <summary>
        /// Returns a new frozen Bgra32 bitmap and does not modify the source. Validation is
        /// repeated here, so a direct caller cannot skip it.
        /// </summary>
        public static BitmapSource Apply(BitmapSource source, ImageTransformOptions options,
            System.Threading.CancellationToken token = default)
        {
            Validate(options);
            token.ThrowIfCancellationRequested();
            var colorLookup = options.ColorAdjustment == null ? null :
                ImageColorAdjustment.Lookup(options.ColorAdjustment);
            // A 90 or 270 degree turn swaps the sides. For example, a 4000x3000 source becomes
            // 3000x4000, and the crop is measured against that oriented size.
            var swaps = options.RotationDegrees == 90 || options.RotationDegrees == 270;
            var orientedWidth = swaps ? source.PixelHeight : source.PixelWidth;
            var orientedHeight = swaps ? source.PixelWidth : source.PixelHeight;
            // A missing crop size extends from the crop origin to the far edge of the oriented
            // image.
            var cropWidth = options.CropWidth ?? orientedWidth - options.CropLeft;
            var cropHeight = options.CropHeight ?? orientedHeight - options.CropTop;
            // The long casts keep origin plus size from overflowing int before it is compared with
            // the oriented bounds.
            if (cropWidth <= 0 || cropHeight <= 0 || options.CropLeft + (long)cropWidth > orientedWidth ||
                options.CropTop + (long)cropHeight > orientedHeight)
            {
                throw new ArgumentException(UiText.T("裁切区域超出EXIF校正、旋转和翻转后的图片边界。"));
            }
            (int X, int Y)[] NearestToOriginal(int x, int y)
            {
                // The flip is undone first, in oriented space, and then the clockwise rotation is
                // undone. For a 90 degree turn of a 4x3 source, oriented (0,0) maps to source
                // (0,2), the bottom-left pixel.
                var flippedX = options.FlipHorizontal ? orientedWidth - 1 - x : x;
                var flippedY = options.FlipVertical ? orientedHeight - 1 - y : y;
                switch (options.RotationDegrees)
                {
                    case 90:
                        return new[] { (flippedY, source.PixelHeight - 1 - flippedX) };
                    case 180:
                        return new[] { (source.PixelWidth - 1 - flippedX, source.PixelHeight - 1 - flippedY) };
                    case 270:
                        return new[] { (source.PixelWidth - 1 - flippedY, flippedX) };
                    default:
                        return new[] { (flippedX, flippedY) };
                }
            }
            // Rotation and flips carry rectangles onto rectangles, so the box around the four
            // mapped crop corners is exactly the source area needed. For a 90 degree full crop of
            // a 4x3 source, the corners become (0,2), (0,0), (3,2) and (3,0), which gives a 4x3
            // box at (0,0).
            var corners = new[]
            {
                NearestToOriginal(options.CropLeft, options.CropTop)[0],
                NearestToOriginal(options.CropLeft + cropWidth - 1, options.CropTop)[0],
                NearestToOriginal(options.CropLeft, options.CropTop + cropHeight - 1)[0],
                NearestToOriginal(options.CropLeft + cropWidth - 1,
                    options.CropTop + cropHeight - 1)[0]
            };
            var left = corners.Min(point => point.X);
            var top = corners.Min(point => point.Y);
            var sourceSelectionWidth = corners.Max(point => point.X) - left + 1;
            var sourceSelectionHeight = corners.Max(point => point.Y) - top + 1;

            var targetWidth = cropWidth;
            var targetHeight = cropHeight;
            if (options.Mode == ImageResizeMode.Exact)
            {
                targetWidth = options.Width.Value;
                targetHeight = options.Height.Value;
            }
            else if (options.Width.HasValue || options.Height.HasValue)
            {
                var scale = Math.Min(options.Width.HasValue ? (double)options.Width.Value / cropWidth : double.PositiveInfinity,
                    options.Height.HasValue ? (double)options.Height.Value / cropHeight : double.PositiveInfinity);
                targetWidth = Math.Max(1, (int)Math.Round(cropWidth * scale));
                targetHeight = Math.Max(1, (int)Math.Round(cropHeight * scale));
                if (options.Width.HasValue)
                {
                    targetWidth = Math.Min(targetWidth, options.Width.Value);
                }
                if (options.Height.HasValue)
                {
                    targetHeight = Math.Min(targetHeight, options.Height.Value);
                }
            }
            // Both the crop and the final size are checked, because either one can exceed the
            // limits.
            CheckSize(cropWidth, cropHeight);
            CheckSize(targetWidth, targetHeight);

            // Converting to Bgra32 gives a fixed layout of 4 bytes per pixel, with B, G, R and A
            // in that order, which the index arithmetic below depends on.
            var converted = source.Format == System.Windows.Media.PixelFormats.Bgra32
                ? source : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var inputStride = checked(sourceSelectionWidth * 4);
            var input = new byte[checked(inputStride * sourceSelectionHeight)];
            converted.CopyPixels(new System.Windows.Int32Rect(left, top, sourceSelectionWidth, sourceSelectionHeight),
                input, inputStride, 0);
            // Converts a crop-space pixel into a byte offset within the copied source box, by
            // mapping it through NearestToOriginal and subtracting the box origin.
            int SourceIndex(int x, int y)
            {
                var mapping = NearestToOriginal(options.CropLeft + x, options.CropTop + y)[0];
                return (mapping.Y - top) * inputStride + (mapping.X - left) * 4;
            }
            var outputStride = checked(targetWidth * 4);
            var output = new byte[checked(outputStride * targetHeight)];
            for (var y = 0; y < targetHeight; y++)
            {
                token.ThrowIfCancellationRequested();
                // Aligns pixel centres and clamps to the crop. Shrinking 4 rows to 2, output row 0
                // samples at 0.5, which blends rows 0 and 1 equally.
                var sourceY = Math.Max(0.0, Math.Min(cropHeight - 1, (y + 0.5) * cropHeight / targetHeight - 0.5));
                var upper = (int)sourceY;
                var bottom = Math.Min(upper + 1, cropHeight - 1);
                var yRatio = sourceY - upper;
                for (var x = 0; x < targetWidth; x++)
                {
                    var sourceX = Math.Max(0.0, Math.Min(cropWidth - 1, (x + 0.5) * cropWidth / targetWidth - 0.5));
                    var leftX = (int)sourceX;
                    var right = Math.Min(leftX + 1, cropWidth - 1);
                    var xRatio = sourceX - leftX;
                    var topLeft = SourceIndex(leftX, upper);
                    var topRight = SourceIndex(right, upper);
                    var bottomLeft = SourceIndex(leftX, bottom);
                    var bottomRight = SourceIndex(right, bottom);
                    // These are the standard bilinear weights of the four neighbours, and they
                    // always sum to 1.
                    var a00 = (1 - xRatio) * (1 - yRatio);
                    var a10 = xRatio * (1 - yRatio);
                    var a01 = (1 - xRatio) * yRatio;
                    var a11 = xRatio * yRatio;
                    var outputOffset = y * outputStride + x * 4;
                    var alpha = input[topLeft + 3] * a00 + input[topRight + 3] * a10 +
                        input[bottomLeft + 3] * a01 + input[bottomRight + 3] * a11;
                    output[outputOffset + 3] = (byte)Math.Round(alpha);
                    for (var channel = 0; channel < 3; channel++)
                    {
                        // Each colour is weighted by its alpha before blending and then divided by
                        // the blended alpha. Without this, the hidden colour of transparent
                        // neighbours would bleed into visible edges.
                        var premultiplied = input[topLeft + channel] * input[topLeft + 3] * a00 +
                            input[topRight + channel] * input[topRight + 3] * a10 +
                            input[bottomLeft + channel] * input[bottomLeft + 3] * a01 +
                            input[bottomRight + channel] * input[bottomRight + 3] * a11;
                        // A fully transparent result gets colour 0, and the colour lookup is
                        // applied only to pixels with some alpha.
                        var resized = alpha == 0 ? (byte)0 : (byte)Math.Round(premultiplied / alpha);
                        output[outputOffset + channel] = alpha != 0 && colorLookup != null ? colorLookup[resized] : resized;
                    }
                }
            }
            // DPI from the TIFF options wins. Otherwise the source DPI is used, swapped for
            // quarter turns to follow the swapped axes.
            var bitmap = BitmapSource.Create(targetWidth, targetHeight,
                options.Tiff?.DpiX ?? (swaps ? source.DpiY : source.DpiX),
                options.Tiff?.DpiY ?? (swaps ? source.DpiX : source.DpiY),
                System.Windows.Media.PixelFormats.Bgra32, null, output, outputStride);
            // Freezing makes the bitmap immutable, so it can be handed to encoders or other
            // threads without further changes.
            bitmap.Freeze();
            token.ThrowIfCancellationRequested();
            return bitmap;
        }

        /// <summary>
        /// Throws when either side exceeds 16384 pixels or the pixel count exceeds 16,000,000. The
        /// long multiplication keeps a 16384x16384 product from overflowing int.
        /// </summary>
        private static void CheckSize(int width, int height)
        {
            if (width > MaximumDimension || height > MaximumDimension ||
                (long)width * height > MaximumPixels)
            {
                throw new ArgumentException(UiText.T("图片处理限每帧1600万像素，宽高不超过16384。"));
            }
        }
    }
}
