/*
 * Pairs figure captions with images on one laid-out PDF page. Associate keeps a caption only when
 * exactly one image fits it by vertical gap, horizontal overlap and centre offset. It then drops
 * images claimed by several captions, counting every rejected caption as uncertain. CanFloat
 * ignores the given caption lines when judging the text beside an image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Office3Convert.Core;

internal sealed record PdfFigureAssociation(PdfDocxImage Image, PdfDocxTextLine Caption, bool Above);

internal sealed record PdfFigureAssociations(IReadOnlyList<PdfFigureAssociation> Confirmed, int Uncertain);

internal static class PdfImageCaptionAssociation
{
    /// <summary>
    /// Requires punctuation, whitespace or line end after the number, so "Figure 12a" does not
    /// count as a caption.
    /// </summary>
    static readonly Regex Prefix = new(@"^(?:图\s*[0-9一二三四五六七八九十]+|(?:Figure|Fig\.)\s*[0-9]+)(?:[.：:\s、-]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static PdfFigureAssociations Associate(PdfDocxLayoutPage page)
    {
        var captions = page.Lines.Where(line => line.Text.Length <= 300 && Prefix.IsMatch(line.Text)).ToArray();
        var associations = new List<PdfFigureAssociation>();
        var uncertain = 0;
        foreach (var caption in captions)
        {
            var choices = new List<PdfFigureAssociation>();
            foreach (var image in page.Images)
            {
                var above = caption.Top <= image.Bottom + 2;
                var below = caption.Bottom >= image.Top - 2;
                if (!above && !below) continue;
                // When both tests hold, the gap runs from the image bottom to the caption top.
                // Example: image Bottom 100, caption Top 95, font 10pt gives a gap of 5, under the
                // limit max(18, 25) = 25.
                var vertical = above ? image.Bottom - caption.Top : caption.Bottom - image.Top;
                var horizontal = Math.Min(caption.Right, image.Right) - Math.Max(caption.Left, image.Left);
                var xDistance = Math.Abs(((caption.Left + caption.Right) - (image.Left + image.Right)) / 2);
                // Also needs an overlap of at least 60% of the narrower width, and centres no more
                // than max(30pt, a quarter of the image width) apart.
                if (vertical < -2 || vertical > Math.Max(18, caption.FontSizePoints * 2.5) ||
                    horizontal < Math.Min(caption.Right - caption.Left, image.Right - image.Left) * .6 ||
                    xDistance > Math.Max(30, (image.Right - image.Left) * .25)) continue;
                choices.Add(new(image, caption, below));
            }
            // A caption with zero fitting images, or with several, is counted as uncertain.
            if (choices.Count == 1) associations.Add(choices[0]);
            else uncertain++;
        }
        var confirmed = new List<PdfFigureAssociation>();
        // An image chosen by two or more captions is discarded, and each of those captions is
        // counted as uncertain.
        foreach (var group in associations.GroupBy(item => item.Image))
        {
            if (group.Count() == 1) confirmed.Add(group.Single());
            else uncertain += group.Count();
        }
        return new(confirmed, uncertain);
    }

    internal static bool CanFloat(PdfDocxLayoutPage page, PdfDocxImage image, IReadOnlyCollection<PdfDocxTextLine> captions)
    {
        if (image.Right - image.Left > page.WidthPoints * .4 || image.Top - image.Bottom > page.HeightPoints * .5) return false;
        // The whole image must lie in the left 45% or the right 45% of the page; on a 600pt page a
        // left-side image needs Right of at most 270.
        var leftSide = image.Right <= page.WidthPoints * .45;
        var rightSide = image.Left >= page.WidthPoints * .55;
        if (!leftSide && !rightSide) return false;
        var beside = page.Lines.Where(line => !captions.Contains(line) && line.Text.Length >= 12 && line.Top > image.Bottom && line.Bottom < image.Top &&
            (leftSide ? line.Left >= image.Right + 8 : line.Right <= image.Left - 8)).ToArray();
        // The image floats only when at least two non-caption lines of 12 or more characters sit
        // in the gap beside it and no non-caption line crosses its box.
        return beside.Length >= 2 && !page.Lines.Any(line => !captions.Contains(line) && line.Top > image.Bottom && line.Bottom < image.Top &&
            line.Left < image.Right && line.Right > image.Left);
    }
}
