/*
 * Opens a PDF with PdfPig, picks the pages to export, and turns each one into a layout page that
 * holds its text lines, images, vertical-text regions, path count and an optional reading plan.
 * Text goes through three stages: GroupLines clusters letters by baseline into LineGroup objects,
 * SplitLine cuts each cluster at wide horizontal gaps, and BuildLine turns each piece into one
 * line of text with spaces inferred from the gaps. Image extraction can enforce size budgets.
 * Three counters are passed by ref through every page, so skipped images and budget totals add up
 * across the whole document.
 */
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Office3Convert.Core;

/// <summary>
/// The class has no fields and every helper is static, so one instance can serve any number of
/// Analyze calls.
/// </summary>
internal sealed class PdfDocxLayoutAnalyzer
{
    /// <summary>
    /// When reading options are given, only pages that have at least one reading region are
    /// analyzed, but progress totals still use the full page-range count.
    /// </summary>
    public PdfDocxLayoutDocument Analyze(
        string inputFile,
        string pageRange,
        string? inputPassword,
        Action<string> log,
        CancellationToken cancellationToken,
        PdfDocxReadingOptions? reading = null,
        bool enforceImageBudget = false)
    {
        // A blank or whitespace password opens the file without ParsingOptions, and any other
        // value is passed to the parser.
        using var document = string.IsNullOrWhiteSpace(inputPassword)
            ? PdfDocument.Open(inputFile)
            : PdfDocument.Open(inputFile, new ParsingOptions { Password = inputPassword ?? string.Empty });
        // Page indexes are zero-based, while region pages and reported page numbers are one-based,
        // hence the +1 and -1 conversions below.
        var pageIndexes = string.IsNullOrWhiteSpace(pageRange)
            ? PdfPageRangeParser.AllPageIndexes(document.NumberOfPages)
            : PdfPageRangeParser.ParsePageIndexes(pageRange, document.NumberOfPages);
        var pages = new List<PdfDocxLayoutPage>(pageIndexes.Count);
        // Region.Page is one-based, so a region on page 3 must find index 2 in the selected range,
        // or the call throws before any page is read.
        if (reading is not null && reading.Regions.Any(region => !pageIndexes.Contains(region.Page - 1)))
        {
            throw new ArgumentException(UiText.T("阅读区物理页必须在明确导出的页范围内。"));
        }
        // These counters live outside the loop, so the image budgets apply to the whole document
        // and not to each page separately.
        var skippedImages = 0;
        long leasedPixels = 0;
        long leasedBytes = 0;
        // Example: range 1-5 with regions on pages 2 and 4 gives analyzed indexes 1 and 3, while
        // pageIndexes.Count stays 5 for progress and logging.
        var analyzedPageIndexes = reading is null
            ? pageIndexes
            : pageIndexes.Where(pageIndex => reading.Regions.Any(region => region.Page == pageIndex + 1)).ToArray();
        foreach (var pageIndex in analyzedPageIndexes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pageNumber = pageIndex + 1;
            // Progress is reported before the page with the count done so far and again after it
            // with the count incremented, so it advances once per analyzed page.
            ConversionProgressContext.Report("Extracting", pages.Count, pageIndexes.Count, pageNumber);
            log($"Analyzing PDF layout page {pages.Count + 1}/{pageIndexes.Count}.");
            var page = document.GetPage(pageNumber);
            var images = ExtractImages(page, ref skippedImages, cancellationToken, enforceImageBudget, ref leasedPixels, ref leasedBytes);
            var vertical = PdfVerticalTextAnalyzer.Analyze(page.Letters);
            // EditableLines stays null when vertical analysis consumed no letters. Otherwise it
            // holds horizontal lines built only from the unconsumed letters, while the Lines
            // argument below still groups every letter on the page.
            var editableLines = vertical.Consumed.Count == 0
                ? null
                : GroupLines(page.Letters.Where(letter => !vertical.Consumed.Contains(letter)).ToArray());
            // Width and height are floored at 1, so a degenerate page box never yields a zero
            // dimension.
            pages.Add(new PdfDocxLayoutPage(
                pageNumber,
                Math.Max(1, page.Width),
                Math.Max(1, page.Height),
                page.Rotation.Value,
                GroupLines(page.Letters),
                images,
                page.Paths.Count)
            {
                VerticalRegions = vertical.Regions,
                UncertainVerticalRegions = vertical.UncertainRegions,
                EditableLines = editableLines,
                ReadingPlan = reading is not null && reading.Regions.Any(region => region.Page == pageNumber)
                    ? PdfDocxReadingPolicy.CreatePagePlan(inputFile, page, reading, inputPassword)
                    : null
            });
            ConversionProgressContext.Report("Extracting", pages.Count, pageIndexes.Count, pageNumber);
        }

        // The skipped count covers only images whose bytes could not be turned into a supported
        // format. Images over budget throw instead.
        return new PdfDocxLayoutDocument(pages, skippedImages);
    }

    /// <summary>
    /// Letters are sorted top to bottom, because PDF y grows upward, and left to right. Letters
    /// with empty values are dropped before sorting.
    /// </summary>
    private static IReadOnlyList<PdfDocxTextLine> GroupLines(IReadOnlyList<Letter> letters)
    {
        var rows = letters
            .Where(letter => !string.IsNullOrEmpty(letter.Value))
            .OrderByDescending(letter => letter.StartBaseLine.Y)
            .ThenBy(letter => letter.StartBaseLine.X)
            .ToArray();
        var groups = new List<LineGroup>();
        foreach (var letter in rows)
        {
            // Tolerance scales with font size: a 12-point letter joins a group within 3.6 points
            // of its baseline, and a 5-point letter gets the floor of 2.
            var tolerance = Math.Max(2, NormalizePointSize(letter.PointSize) * 0.3);
            // The first matching group wins. Its BaselineY is a running average, so it can drift
            // as letters join it.
            var group = groups.FirstOrDefault(item => Math.Abs(item.BaselineY - letter.StartBaseLine.Y) <= tolerance);
            if (group is null)
            {
                group = new LineGroup(letter.StartBaseLine.Y);
                groups.Add(group);
            }

            group.Add(letter);
        }

        // Groups are sorted again because averaging can change their order, and lines that come
        // out whitespace-only are dropped.
        return groups
            .OrderByDescending(group => group.BaselineY)
            .SelectMany(SplitLine)
            .Where(line => !string.IsNullOrWhiteSpace(line.Text))
            .ToArray();
    }

    /// <summary>
    /// Expects a non-empty list, since ordered[0] is read. The letters are concatenated top to
    /// bottom with no inferred spacing, the bounds are the union of the letter boxes, and the first
    /// letter supplies the font and colour.
    /// </summary>
    internal static PdfDocxTextLine BuildVerticalColumn(IReadOnlyList<Letter> letters)
    {
        var ordered = letters.OrderByDescending(letter => letter.StartBaseLine.Y).ToArray();
        var first = ordered[0];
        var fontName = NormalizeFontName(first.FontName);
        return new PdfDocxTextLine(
            string.Concat(ordered.Select(letter => letter.Value)),
            ordered.Min(letter => letter.BoundingBox.Left),
            ordered.Min(letter => letter.BoundingBox.Bottom),
            ordered.Max(letter => letter.BoundingBox.Right),
            ordered.Max(letter => letter.BoundingBox.Top),
            fontName,
            Median(ordered.Select(letter => NormalizePointSize(letter.PointSize)).ToArray()),
            fontName.IndexOf("bold", StringComparison.OrdinalIgnoreCase) >= 0,
            fontName.IndexOf("italic", StringComparison.OrdinalIgnoreCase) >= 0,
            GetColorHex(first))
        {
            IsVerticalText = true
        };
    }

    /// <summary>
    /// The split threshold is the larger of 24 and 2.5 times the previous letter's size. At 12
    /// points that is 30, and at 8 points the floor of 24 applies.
    /// </summary>
    private static IEnumerable<PdfDocxTextLine> SplitLine(LineGroup group)
    {
        var current = new LineGroup(group.BaselineY);
        Letter? previous = null;
        foreach (var letter in group.Letters.OrderBy(letter => letter.StartBaseLine.X))
        {
            // The gap is measured from the farther of the previous letter's baseline end and its
            // box's right edge.
            var gap = previous is null
                ? 0
                : letter.StartBaseLine.X - Math.Max(previous.EndBaseLine.X, previous.BoundingBox.Right);
            if (previous is not null && gap > Math.Max(24, NormalizePointSize(previous.PointSize) * 2.5))
            {
                yield return BuildLine(current);
                current = new LineGroup(group.BaselineY);
            }

            current.Add(letter);
            previous = letter;
        }

        // Yields the last segment only if it holds letters.
        if (current.Letters.Count > 0)
        {
            yield return BuildLine(current);
        }
    }

    /// <summary>
    /// Each space unit is the larger of 1.5 and a quarter of the point size. At 12 points the unit
    /// is 3, so a gap of 7 exceeds 2.1 and adds round(7/3) = 2 spaces, with at most 8 spaces per
    /// gap.
    /// </summary>
    private static PdfDocxTextLine BuildLine(LineGroup group)
    {
        var letters = group.Letters.OrderBy(letter => letter.StartBaseLine.X).ToArray();
        var builder = new StringBuilder();
        Letter? previous = null;
        foreach (var letter in letters)
        {
            // No space is inferred when one is already present on either side of the join.
            if (previous is not null && !EndsWithWhitespace(builder) && !StartsWithWhitespace(letter.Value))
            {
                var gap = letter.StartBaseLine.X - Math.Max(previous.EndBaseLine.X, previous.BoundingBox.Right);
                var unit = Math.Max(1.5, NormalizePointSize(previous.PointSize) * 0.25);
                if (gap > unit * 0.7)
                {
                    builder.Append(' ', Math.Min(8, Math.Max(1, (int)Math.Round(gap / unit))));
                }
            }

            // CR and LF become spaces, so each line's text stays on one line.
            builder.Append(letter.Value.Replace('\r', ' ').Replace('\n', ' '));
            previous = letter;
        }

        // The first non-whitespace letter supplies the font and colour, falling back to the first
        // letter of the line.
        var significantLetters = letters.Where(letter => !string.IsNullOrWhiteSpace(letter.Value)).ToArray();
        var first = significantLetters.FirstOrDefault() ?? letters[0];
        // The horizontal extent also includes the baseline endpoints, so advance widths beyond the
        // glyph box still count.
        var left = letters.Min(letter => Math.Min(letter.BoundingBox.Left, letter.StartBaseLine.X));
        var right = letters.Max(letter => Math.Max(letter.BoundingBox.Right, letter.EndBaseLine.X));
        var bottom = letters.Min(letter => letter.BoundingBox.Bottom);
        var top = letters.Max(letter => letter.BoundingBox.Top);
        // With no significant letters, Median returns 10.
        var pointSize = Median(significantLetters.Select(letter => NormalizePointSize(letter.PointSize)).ToArray());
        var fontName = NormalizeFontName(first.FontName);
        // Trailing spaces are trimmed, and the box is kept at least 1 point wide and 1 point tall.
        return new PdfDocxTextLine(
            builder.ToString().TrimEnd(),
            left,
            bottom,
            Math.Max(left + 1, right),
            Math.Max(bottom + 1, top),
            fontName,
            pointSize,
            fontName.IndexOf("bold", StringComparison.OrdinalIgnoreCase) >= 0,
            fontName.IndexOf("italic", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fontName.IndexOf("oblique", StringComparison.OrdinalIgnoreCase) >= 0,
            GetColorHex(first));
    }

    /// <summary>
    /// Budget checks run on the declared sample sizes and the raw stream before any conversion, and
    /// the converted bytes are checked afterwards.
    /// </summary>
    private static IReadOnlyList<PdfDocxImage> ExtractImages(Page page, ref int skippedImages, CancellationToken cancellationToken, bool enforceImageBudget, ref long totalPixels, ref long totalBytes)
    {
        var images = new List<PdfDocxImage>();
        foreach (var image in page.GetImages())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (enforceImageBudget)
            {
                // The product is computed as a long, so 16384 by 16384 cannot overflow.
                var pixels = (long)image.WidthInSamples * image.HeightInSamples;
                // Because of short-circuiting, totalPixels grows only when the earlier tests pass.
                // A 4000 by 4000 image is exactly 16,000,000 pixels and passes, eight of them
                // reach 128,000,000 without exceeding it, and a ninth throws.
                if (image.WidthInSamples is < 1 or > 16384 ||
                    image.HeightInSamples is < 1 or > 16384 ||
                    pixels > 16_000_000 ||
                    (totalPixels += pixels) > 128_000_000 ||
                    image.RawMemory.Length > 128L * 1024 * 1024)
                {
                    throw new InvalidDataException(UiText.T("DOCX图片在解码前超过像素/编码安全预算。"));
                }
            }
            // An image in an unsupported format is counted and skipped, and extraction continues.
            if (!TryGetImageBytes(image, out var bytes, out var extension, out var contentType))
            {
                skippedImages++;
                continue;
            }
            // totalBytes increases only when the single-image limit passes. The running total may
            // reach 256 MiB but not exceed it.
            if (enforceImageBudget && (bytes.Length > 128L * 1024 * 1024 || (totalBytes += bytes.Length) > 256L * 1024 * 1024))
            {
                throw new InvalidDataException(UiText.T("DOCX图片提取编码超过单图128MiB/累计256MiB预算。"));
            }

            // Image boxes are kept at least 1 point wide and tall, just like text lines.
            var bounds = image.BoundingBox;
            images.Add(new PdfDocxImage(
                bytes,
                extension,
                contentType,
                bounds.Left,
                bounds.Bottom,
                Math.Max(bounds.Left + 1, bounds.Right),
                Math.Max(bounds.Bottom + 1, bounds.Top)));
        }

        return images;
    }

    /// <summary>
    /// PdfPig's PNG conversion is tried first. Otherwise the raw stream is kept as is when its
    /// leading bytes match one of the three prefixes below, and the extension and MIME type follow
    /// from the branch taken.
    /// </summary>
    private static bool TryGetImageBytes(IPdfImage image, out byte[] bytes, out string extension, out string contentType)
    {
        if (image.TryGetPng(out var png))
        {
            bytes = png;
            extension = ".png";
            contentType = "image/png";
            return true;
        }

        // The raw memory is copied to an array, so the prefix test and the returned bytes share
        // one buffer.
        var memory = image.RawMemory.ToArray();
        if (HasPrefix(memory, 0xFF, 0xD8, 0xFF))
        {
            bytes = memory;
            extension = ".jpg";
            contentType = "image/jpeg";
            return true;
        }

        if (HasPrefix(memory, 0x89, 0x50, 0x4E, 0x47))
        {
            bytes = memory;
            extension = ".png";
            contentType = "image/png";
            return true;
        }

        if (HasPrefix(memory, 0x47, 0x49, 0x46, 0x38))
        {
            bytes = memory;
            extension = ".gif";
            contentType = "image/gif";
            return true;
        }

        // On failure every out value is empty, and the caller uses only the false return.
        bytes = Array.Empty<byte>();
        extension = string.Empty;
        contentType = string.Empty;
        return false;
    }

    /// <summary>
    /// A buffer shorter than the prefix never matches.
    /// </summary>
    private static bool HasPrefix(byte[] bytes, params byte[] prefix)
    {
        if (bytes.Length < prefix.Length)
        {
            return false;
        }

        for (var index = 0; index < prefix.Length; index++)
        {
            if (bytes[index] != prefix[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Example: RGB (1, 0.5, 0) becomes FF, 80, 00, giving "FF8000". Any exception during the
    /// conversion falls back to black.
    /// </summary>
    private static string GetColorHex(Letter letter)
    {
        try
        {
            var (red, green, blue) = letter.Color.ToRGBValues();
            return $"{ToColorByte(red):X2}{ToColorByte(green):X2}{ToColorByte(blue):X2}";
        }
        catch
        {
            return "000000";
        }
    }

    /// <summary>
    /// Example: "/ABCDEF+Times,Bold" becomes "Times-Bold". A plus sign in the last position is left
    /// in place, and a blank name becomes Arial.
    /// </summary>
    private static string NormalizeFontName(string? fontName)
    {
        if (string.IsNullOrWhiteSpace(fontName))
        {
            return "Arial";
        }

        var name = fontName.Trim().TrimStart('/');
        var plus = name.IndexOf('+');
        if (plus >= 0 && plus < name.Length - 1)
        {
            name = name[(plus + 1)..];
        }

        return name.Replace(',', '-');
    }

    /// <summary>
    /// NaN, infinite and non-positive sizes become 10. Other sizes are clamped to the range 1 to
    /// 200.
    /// </summary>
    private static double NormalizePointSize(double pointSize)
        => double.IsNaN(pointSize) || double.IsInfinity(pointSize) || pointSize <= 0
            ? 10
            : Math.Max(1, Math.Min(200, pointSize));

    /// <summary>
    /// The value is clamped to the range 0 to 1 before scaling, so 0.5 gives 127.5, which rounds to
    /// 128.
    /// </summary>
    private static int ToColorByte(double value)
        => (int)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);

    /// <summary>
    /// An empty list gives 10. An even count averages the two middle values, so 9, 10, 12 and 14
    /// give 11.
    /// </summary>
    private static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 10;
        }

        var ordered = values.OrderBy(value => value).ToArray();
        var middle = ordered.Length / 2;
        return ordered.Length % 2 == 1
            ? ordered[middle]
            : (ordered[middle - 1] + ordered[middle]) / 2;
    }

    private static bool EndsWithWhitespace(StringBuilder builder)
        => builder.Length > 0 && char.IsWhiteSpace(builder[^1]);

    private static bool StartsWithWhitespace(string text)
        => text.Length > 0 && char.IsWhiteSpace(text[0]);

    /// <summary>
    /// BaselineY starts at the seed baseline. After the first Add it becomes the mean of the added
    /// letters' baselines only, so the seed no longer counts.
    /// </summary>
    private sealed class LineGroup
    {
        private double _baselineTotal;

        public LineGroup(double baselineY)
        {
            BaselineY = baselineY;
        }

        public List<Letter> Letters { get; } = new();
        public double BaselineY { get; private set; }

        public void Add(Letter letter)
        {
            Letters.Add(letter);
            _baselineTotal += letter.StartBaseLine.Y;
            BaselineY = _baselineTotal / Letters.Count;
        }
    }
}

/// <summary>
/// Pages holds only the analyzed pages, in range order.
/// </summary>
internal sealed record PdfDocxLayoutDocument(
    IReadOnlyList<PdfDocxLayoutPage> Pages,
    int SkippedImageCount);
