using Office3Convert.Core;

namespace Office3Convert.Tests;

/// <summary>The image option rules the CLI reaches while parsing its --*-json files and --image-frames.</summary>
public class ImageOptionTests
{
    /// <summary>
    /// Builds a minimal request so that operation-dependent checks can be tried by changing only
    /// the fields under test. The JPEG quality defaults to 85.
    /// </summary>
    private static ConversionRequest Request(ConversionOperation operation, string? frames = null, ImageJpegTargetOptions? target = null, int quality = 85) => new()
    {
        Operation = operation, InputFiles = ["a.png"], OutputDirectory = ".", ToolsDirectory = ".",
        ImageFrameOrder = frames, ImageJpegTargetOptions = target, JpegQuality = quality
    };

    [Fact]
    public void FrameOrderKeepsWrittenOrderRangesAndEndAgainstTheRealFrameCount()
    {
        // Written numbers are 1-based, indexes are 0-based, and the written order is kept:
        // "3,1,end" on 5 frames gives 2, 0, 4.
        Assert.Equal([2, 0, 4], ImageFrameSelectionPolicy.Indexes("3,1,end", 5));
        // A descending range runs backwards: 4-2 gives indexes 3, 2, 1.
        Assert.Equal([3, 2, 1], ImageFrameSelectionPolicy.Indexes("4-2", 5));
        // With 3 frames, "end - 1" is the range 3 down to 1, giving 2, 1, 0. The trailing "1" adds
        // 0 again, so spaces are trimmed and duplicates are kept.
        Assert.Equal([2, 1, 0, 0], ImageFrameSelectionPolicy.Indexes(" end - 1 , 1", 3));
        // A blank order means every frame in its natural order.
        Assert.Equal([0, 1], ImageFrameSelectionPolicy.Indexes("  ", 2));
        // Frame 6 does not exist among 5 frames.
        Assert.Throws<ArgumentException>(() => ImageFrameSelectionPolicy.Indexes("6", 5));
        // Each term is valid on its own, but the two together expand to 8000 indexes, which is
        // refused.
        Assert.Throws<ArgumentException>(() => ImageFrameSelectionPolicy.Indexes("1-end,1-end", 4000));
    }

    [Theory]
    [InlineData("0")]
    [InlineData("1-2-3")]
    [InlineData("1-4097")]
    public void FrameOrderSyntaxIsRefusedBeforeAnyImageIsRead(string order) =>
        Assert.Throws<ArgumentException>(() => ImageFrameSelectionPolicy.ValidateSyntax(order));

    [Fact]
    public void FrameOrderBudgetsAndOperationsAreEnforced()
    {
        // Exactly 1024 terms are accepted and 1025 are refused.
        ImageFrameSelectionPolicy.ValidateSyntax(string.Join(",", Enumerable.Repeat("1", 1024)));
        Assert.Throws<ArgumentException>(() => ImageFrameSelectionPolicy.ValidateSyntax(string.Join(",", Enumerable.Repeat("1", 1025))));
        // The input is one term plus padding, 32769 characters in total, yet it is still refused
        // on length alone.
        Assert.Throws<ArgumentException>(() => ImageFrameSelectionPolicy.ValidateSyntax("1" + new string(' ', 32768)));
        // A frame order is accepted for TIFF assembly but refused for ImagesToPdf.
        ImageFrameSelectionPolicy.ValidateRequest(Request(ConversionOperation.ImageTiffAssembly, "2,1"));
        Assert.Throws<ArgumentException>(() => ImageFrameSelectionPolicy.ValidateRequest(Request(ConversionOperation.ImagesToPdf, "2,1")));
    }

    [Fact]
    public void JpegTargetBoundsAndTheQualityCeilingAreChecked()
    {
        // 1024 bytes is accepted as a target, while 1023 is refused.
        ImageJpegTargetEncoder.ValidateOptions(new ImageJpegTargetOptions { TargetBytes = 1024 });
        // The refused cases are a target below 1024, a target of one byte over 128 MiB, a minimum
        // quality of 0, and 1 or 13 attempts.
        foreach (var bad in new[]
                 {
                     new ImageJpegTargetOptions { TargetBytes = 1023 },
                     new ImageJpegTargetOptions { TargetBytes = 128L * 1024 * 1024 + 1 },
                     new ImageJpegTargetOptions { TargetBytes = 50_000, MinimumQuality = 0 },
                     new ImageJpegTargetOptions { TargetBytes = 50_000, MaximumAttempts = 1 },
                     new ImageJpegTargetOptions { TargetBytes = 50_000, MaximumAttempts = 13 },
                 })
            Assert.Throws<ArgumentException>(() => ImageJpegTargetEncoder.ValidateOptions(bad));
        var target = new ImageJpegTargetOptions { TargetBytes = 50_000, MinimumQuality = 40 };
        // The request quality may equal the target's minimum of 40, but 39 falls below it and is
        // refused.
        ImageJpegTargetEncoder.ValidateRequest(Request(ConversionOperation.ImageToJpg, target: target, quality: 40));
        Assert.Throws<ArgumentException>(() => ImageJpegTargetEncoder.ValidateRequest(Request(ConversionOperation.ImageToJpg, target: target, quality: 39)));
        // A size target is refused on a PNG conversion.
        Assert.Throws<ArgumentException>(() => ImageJpegTargetEncoder.ValidateRequest(Request(ConversionOperation.ImageToPng, target: target)));
    }

    [Fact]
    public void StitchAndContactSheetOptionsStayInsideTheirBounds()
    {
        ImageStitchBuilder.ValidateOptions(new ImageStitchOptions());
        // Vertical stitching with end alignment, a cross size of 16384 and a spacing of 128 is
        // accepted.
        ImageStitchBuilder.ValidateOptions(new ImageStitchOptions { Direction = ImageStitchDirection.Vertical, Alignment = ImageStitchAlignment.End, CrossSize = 16384, Spacing = 128 });
        foreach (var bad in new[]
                 {
                     new ImageStitchOptions { CrossSize = 0 }, new ImageStitchOptions { Spacing = 129 },
                     new ImageStitchOptions { Alignment = (ImageStitchAlignment)3 }, new ImageStitchOptions { JpegBackgroundColor = null },
                 })
            Assert.Throws<ArgumentException>(() => ImageStitchBuilder.ValidateOptions(bad));

        ImageContactSheetBuilder.ValidateOptions(new ImageContactSheetOptions());
        // Accepted extremes: 128 columns, 4096 rows, thumbnails 2048 wide and 1 high, and no
        // padding.
        ImageContactSheetBuilder.ValidateOptions(new ImageContactSheetOptions { Columns = 128, Rows = 4096, ThumbnailWidth = 2048, ThumbnailHeight = 1, Padding = 0 });
        foreach (var bad in new[]
                 {
                     new ImageContactSheetOptions { Columns = 0 }, new ImageContactSheetOptions { Rows = 0 },
                     new ImageContactSheetOptions { ThumbnailWidth = 2049 }, new ImageContactSheetOptions { Padding = -1 },
                     new ImageContactSheetOptions { JpegBackgroundColor = "white" },
                 })
            Assert.Throws<ArgumentException>(() => ImageContactSheetBuilder.ValidateOptions(bad));
    }

    [Theory]
    [InlineData(-100, 100, true)]
    [InlineData(0, 100.5, false)]
    public void ColourAdjustmentIsLimitedToFiniteMinus100To100(double brightness, double contrast, bool valid)
    {
        var options = new ImageColorAdjustmentOptions { Brightness = brightness, Contrast = contrast };
        if (valid) ImageColorAdjustment.Validate(options);
        else Assert.Throws<ArgumentException>(() => ImageColorAdjustment.Validate(options));
    }

    [Theory]
    [InlineData("#A0b1C2", true)]
    [InlineData("#GGGGGG", false)]
    public void JpegBackgroundMustBeHashRrggbb(string? color, bool valid)
    {
        // The hex digits may mix upper and lower case, but letters outside 0–9 and A–F are
        // refused.
        if (valid) ImageJpegBackground.Validate(color);
        else Assert.Throws<ArgumentException>(() => ImageJpegBackground.Validate(color));
    }
}
