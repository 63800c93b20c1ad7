/*
 * Checks optional font and paragraph overrides for editable DOCX output and writes them into an
 * existing Word package. Validate checks that the request is a PDF-to-DOCX conversion in
 * Compatibility layout mode, then checks the option ranges. Apply validates again and then visits
 * the body, headers, footers, footnotes and endnotes. In each of these it rewrites run fonts and
 * sizes first, then paragraph alignment and spacing. Each part is saved after it is changed.
 */
#nullable disable
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Office3Convert.Core;

public static class DocxFormattingPolicy
{
    public static bool Supports(ConversionOperation operation)=>operation is ConversionOperation.PdfToDocx or ConversionOperation.PdfOcrDocx;

    public static void Validate(ConversionRequest request)
    {
        var options=request.DocxFormattingOptions;
        if(options is null)return;
        if(!Supports(request.Operation)||request.DocxLayoutMode!=DocxLayoutMode.Compatibility)
            throw new ArgumentException(UiText.T("字体/段落覆盖只用于Editable DOCX输出。"));
        ValidateOptions(options);
    }

    public static void ValidateOptions(DocxFormattingOptions options)
    {
        // A null value passes; NaN and infinities fail before the range test.
        void Range(double? value,double min,double max,string label){if(value is {} f&&(double.IsNaN(f)||double.IsInfinity(f)||f<min||f>max))throw new ArgumentException(label+UiText.T("超出明确支持范围。"));}
        if(options.FontFamily is {} family&&(string.IsNullOrWhiteSpace(family)||family.Length>128||family.Any(char.IsControl)))throw new ArgumentException(UiText.T("明确字体名称须为1～128字符，不能含控制字符。"));
        Range(options.FontSizePoints,1,144,"字体磅数");
        // Only whole or half points pass, because Word stores sizes in half-points. For example,
        // 10.5 doubles to 21 and passes, while 10.25 doubles to 20.5, which rounds to 20, so it is
        // rejected.
        if(options.FontSizePoints is {} sizeValue&&sizeValue*2!=Math.Round(sizeValue*2))throw new ArgumentException(UiText.T("字体磅数须以0.5递增。"));
        Range(options.ParagraphBeforePoints,0,144,"段前间距");
        Range(options.ParagraphAfterPoints,0,144,"段后间距");
        Range(options.LineSpacingMultiplier,0.5,3,"倍数行距");
        if(options.Alignment is {} alignment&&!Enum.IsDefined(typeof(DocxParagraphAlignment),alignment))throw new ArgumentException(UiText.T("段落对齐类型无效。"));
        // An options object that sets nothing is rejected, so a non-null object always changes
        // something.
        if(options.FontFamily is null&&options.FontSizePoints is null&&options.ParagraphBeforePoints is null&&options.ParagraphAfterPoints is null&&options.LineSpacingMultiplier is null&&options.Alignment is null)
            throw new ArgumentException(UiText.T("请至少明确填写一项字体或段落覆盖。"));
    }

    internal static void Apply(MainDocumentPart main,DocxFormattingOptions options)
    {
        if(options is null)return;
        ValidateOptions(options);
        var roots=new List<OpenXmlElement>{main.Document};
        roots.AddRange(main.HeaderParts.Select(p=>p.Header).OfType<OpenXmlElement>());
        roots.AddRange(main.FooterParts.Select(p=>p.Footer).OfType<OpenXmlElement>());
        if(main.FootnotesPart?.Footnotes is {} f)roots.Add(f);
        if(main.EndnotesPart?.Endnotes is {} e)roots.Add(e);
        foreach(var root in roots)
        {
            // Only runs that have a direct Text child are changed. Runs that hold only drawings,
            // tabs or breaks keep their properties.
            foreach(var run in root.Descendants<Run>().Where(r=>r.Elements<Text>().Any()))
            {
                run.RunProperties??=new RunProperties();
                if(options.FontFamily is {} family)
                {
                    // Old RunFonts are removed before the new one is added, so each run has
                    // exactly one, and the same trimmed name covers all four script slots.
                    run.RunProperties.RemoveAllChildren<RunFonts>();
                    run.RunProperties.AddChild(new RunFonts{Ascii=family.Trim(),HighAnsi=family.Trim(),EastAsia=family.Trim(),ComplexScript=family.Trim()});
                }
                if(options.FontSizePoints is {} size)
                {
                    // The size is written in half-points: 10.5 pt becomes "21". Validation has
                    // already made sure the doubled value is whole.
                    var half=(size*2).ToString("0",System.Globalization.CultureInfo.InvariantCulture);
                    run.RunProperties.RemoveAllChildren<FontSize>();run.RunProperties.RemoveAllChildren<FontSizeComplexScript>();
                    run.RunProperties.AddChild(new FontSize{Val=half});run.RunProperties.AddChild(new FontSizeComplexScript{Val=half});
                }
            }
            // A paragraph counts as soon as any nested Text exists, even one inside a hyperlink or
            // field.
            foreach(var paragraph in root.Descendants<Paragraph>().Where(p=>p.Descendants<Text>().Any()))
            {
                paragraph.ParagraphProperties??=new ParagraphProperties();
                var properties=paragraph.ParagraphProperties;
                if(options.Alignment is {} alignment)
                {
                    properties.RemoveAllChildren<Justification>();
                    // Any enum value other than Left, Center or Right maps to Both, which is full
                    // justification.
                    properties.AddChild(new Justification{Val=alignment switch
                    {
                        DocxParagraphAlignment.Left=>JustificationValues.Left,
                        DocxParagraphAlignment.Center=>JustificationValues.Center,
                        DocxParagraphAlignment.Right=>JustificationValues.Right,
                        _=>JustificationValues.Both
                    }});
                }
                // Skipping here means no empty spacing element is added when only alignment or
                // font options are set.
                if(options.ParagraphBeforePoints is null&&options.ParagraphAfterPoints is null&&options.LineSpacingMultiplier is null)continue;
                // An existing spacing element is reused, so attributes this method doesn't set
                // stay as they were.
                var spacing=properties.SpacingBetweenLines??new SpacingBetweenLines();
                if(options.ParagraphBeforePoints is {} before)
                {
                    spacing.Before=Twips(before);
                    // Line-based and auto spacing are cleared so that the explicit twips value is
                    // the one that applies.
                    spacing.BeforeLines=null;
                    spacing.BeforeAutoSpacing=false;
                }
                if(options.ParagraphAfterPoints is {} after)
                {
                    spacing.After=Twips(after);
                    spacing.AfterLines=null;
                    spacing.AfterAutoSpacing=false;
                }
                if(options.LineSpacingMultiplier is {} multiplier)
                {
                    // Auto line spacing is counted in 240ths of a line: a multiplier of 1.5 gives
                    // "360", and 0.5 gives "120".
                    spacing.Line=Math.Round(multiplier*240,MidpointRounding.AwayFromZero)
                        .ToString("0",System.Globalization.CultureInfo.InvariantCulture);
                    spacing.LineRule=LineSpacingRuleValues.Auto;
                }
                // A null Parent means the spacing element was created above and still has to be
                // attached.
                if(spacing.Parent is null)properties.AddChild(spacing);
            }
            // Every root is saved, including the main Document, because each one is an
            // OpenXmlPartRootElement.
            if(root is OpenXmlPartRootElement partRoot)partRoot.Save();
        }
    }

    /// <summary>
    /// Points are turned into twips at 20 per point, so 12 pt gives "240". Half-twips round away
    /// from zero: 0.025 pt gives "1".
    /// </summary>
    private static string Twips(double points)=>Math.Round(points*20,MidpointRounding.AwayFromZero).ToString("0",System.Globalization.CultureInfo.InvariantCulture);
}
