/*
 * Provides WPF editors that let a user opt in to explicit DOCX formatting and image overrides, and
 * turns their text fields into option objects. Each editor pairs a checkbox with a panel of
 * fields, and the checkbox enables or disables that panel. Load fills the fields from an options
 * object, or clears them when given null. Read converts the text back into options, returning null
 * when the box is unchecked, and passes the result to the Core policy's ValidateOptions before
 * returning it. A separate row class holds a page number and rectangle edges as strings.
 */
namespace Office3Convert.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Office3Convert.Core;

public sealed class DocxFormattingOptionsEditor : StackPanel
{
    /// <summary>
    /// Pairs a nullable alignment with its label; the null entry means keep the original alignment,
    /// and Value doubles as the combo's SelectedValuePath.
    /// </summary>
    private sealed record Choice(DocxParagraphAlignment? Value, string Label);
    public CheckBox EnabledCheck{get;} = new(){Content=UiText.T("明确覆盖DOCX字体/段落（Editable）"),Margin=new(4)};
    public TextBox FamilyText{get;} = new(); public TextBox SizeText{get;} = new();
    public TextBox BeforeText{get;} = new(); public TextBox AfterText{get;} = new();
    public TextBox LineText{get;} = new(); public ComboBox AlignmentCombo{get;} = new();
    private readonly StackPanel _fields = new();
    public DocxFormattingOptionsEditor()
    {
        Children.Add(EnabledCheck);Children.Add(_fields);
        _fields.Children.Add(new TextBlock{Text=UiText.T("只填写需要覆盖的值；留空保持原参数。文字、图片、表格、脚注和图注结构保留。字体显示取决于打开文档的电脑是否具有该字体。"),TextWrapping=TextWrapping.Wrap});
        // Each pair adds its caption and then its box, so captions sit directly above their fields
        // in this order.
        foreach(var(Name,Box)in new[]{(UiText.T("明确字体名称"),FamilyText),(UiText.T("字号（1～144磅，0.5步进）"),SizeText),(UiText.T("段前（0～144磅）"),BeforeText),(UiText.T("段后（0～144磅）"),AfterText),(UiText.T("倍数行距（0.5～3）"),LineText)})
        {
            _fields.Children.Add(new TextBlock{Text=Name});Box.Margin=new(4);_fields.Children.Add(Box);
        }
        AlignmentCombo.ItemsSource=new[]{new Choice(null,UiText.T("沿原对齐")),new Choice(DocxParagraphAlignment.Left,UiText.T("左对齐")),new Choice(DocxParagraphAlignment.Center,UiText.T("居中")),new Choice(DocxParagraphAlignment.Right,UiText.T("右对齐")),new Choice(DocxParagraphAlignment.Justified,UiText.T("两端对齐"))};
        AlignmentCombo.DisplayMemberPath="Label";AlignmentCombo.SelectedValuePath="Value";
        _fields.Children.Add(new TextBlock{Text=UiText.T("段落对齐")});_fields.Children.Add(AlignmentCombo);
        // Calling Load(null) last starts the editor unchecked with its fields disabled; after
        // that, the handlers keep IsEnabled in step with the checkbox.
        EnabledCheck.Checked+=(_,_)=>_fields.IsEnabled=true;EnabledCheck.Unchecked+=(_,_)=>_fields.IsEnabled=false;Load(null);
    }
    public void Load(DocxFormattingOptions options)
    {
        // IsEnabled is also set directly because WPF raises Checked or Unchecked only when
        // IsChecked actually changes.
        EnabledCheck.IsChecked=options!=null;_fields.IsEnabled=options!=null;FamilyText.Text=options?.FontFamily??"";
        SizeText.Text=Value(options?.FontSizePoints);BeforeText.Text=Value(options?.ParagraphBeforePoints);AfterText.Text=Value(options?.ParagraphAfterPoints);LineText.Text=Value(options?.LineSpacingMultiplier);
        // Null options give a null Alignment, which selects the keep-original entry; Single throws
        // if the alignment matches none of the five choices.
        AlignmentCombo.SelectedItem=AlignmentCombo.ItemsSource.Cast<Choice>().Single(c=>c.Value==options?.Alignment);
    }
    public DocxFormattingOptions? Read()
    {
        // Blank text yields null, meaning keep the original value. Parsing uses the invariant
        // culture, so "12.5" gives 12.5, while "12,5" fails and throws ArgumentException.
        double? Parse(TextBox box)=>string.IsNullOrWhiteSpace(box.Text)?null:double.TryParse(box.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var number)?number:throw new ArgumentException(UiText.T("覆盖数值须使用小数点。"));
        // Returning before any parsing means invalid text left in disabled fields is never
        // rejected.
        if(EnabledCheck.IsChecked!=true)return null;
        // A blank font name becomes null rather than an empty string; with no combo selection,
        // Alignment is null.
        var result=new DocxFormattingOptions{FontFamily=string.IsNullOrWhiteSpace(FamilyText.Text)?null:FamilyText.Text.Trim(),FontSizePoints=Parse(SizeText),ParagraphBeforePoints=Parse(BeforeText),ParagraphAfterPoints=Parse(AfterText),LineSpacingMultiplier=Parse(LineText),Alignment=(AlignmentCombo.SelectedItem as Choice)?.Value};DocxFormattingPolicy.ValidateOptions(result);return result;
    }
    /// <summary>
    /// "R" formatting lets Read parse the shown text back to the same double; null shows as empty.
    /// </summary>
    private static string Value(double? value)=>value?.ToString("R",CultureInfo.InvariantCulture)??"";
}
public sealed class DocxImageOptionsEditor : StackPanel
{
    public CheckBox EnabledCheck{get;} = new(){Content=UiText.T("明确DOCX图片策略（Editable）"),Margin=new(4)};
    public TextBox WidthText{get;} = new(); public TextBox HeightText{get;} = new(); public TextBox DpiText{get;} = new(); public TextBox QualityText{get;} = new(); public TextBox BackgroundText{get;} = new(){Text="#FFFFFF"};
    public ComboBox EncodingCombo{get;} = new(); private readonly StackPanel _fields=new();
    public DocxImageOptionsEditor()
    {
        Children.Add(EnabledCheck);Children.Add(_fields);_fields.Children.Add(new TextBlock{Text=UiText.T("显示尺寸保持比例并限制上限；最高DPI按图片像素与Word显示磅数计算，只降采样。保持原编码时，仅降采样需要的新编码为PNG；JPEG需明确质量和不透明背景。原文字、图片数量和来源坐标保持。"),TextWrapping=TextWrapping.Wrap});
        foreach(var(Name,Box)in new[]{(UiText.T("最大显示宽（磅，留空保持）"),WidthText),(UiText.T("最大显示高（磅，留空保持）"),HeightText),(UiText.T("最高有效DPI（36～600，留空保持像素）"),DpiText),(UiText.T("明确JPEG质量（1～100）"),QualityText),(UiText.T("JPEG背景（#RRGGBB）"),BackgroundText)}){_fields.Children.Add(new TextBlock{Text=Name});_fields.Children.Add(Box);}
        // ItemsSource holds the enum's values, so SelectedItem is a boxed DocxImageEncoding, which
        // Read pattern-matches on.
        EncodingCombo.ItemsSource=Enum.GetValues(typeof(DocxImageEncoding));_fields.Children.Add(new TextBlock{Text=UiText.T("明确编码：Preserve原编码 / Png / Jpeg")});_fields.Children.Add(EncodingCombo);EnabledCheck.Checked+=(_,_)=>_fields.IsEnabled=true;EnabledCheck.Unchecked+=(_,_)=>_fields.IsEnabled=false;Load(null);
    }
    public void Load(DocxImageOptions? options)
    {
        // Null options reset the background to #FFFFFF and the encoding to Preserve, so
        // re-enabling starts from those defaults.
        EnabledCheck.IsChecked=options!=null;_fields.IsEnabled=options!=null;WidthText.Text=options?.MaximumWidthPoints?.ToString("R",CultureInfo.InvariantCulture)??"";HeightText.Text=options?.MaximumHeightPoints?.ToString("R",CultureInfo.InvariantCulture)??"";DpiText.Text=options?.MaximumDpi?.ToString(CultureInfo.InvariantCulture)??"";QualityText.Text=options?.JpegQuality?.ToString(CultureInfo.InvariantCulture)??"";BackgroundText.Text=options?.JpegBackgroundColor??"#FFFFFF";EncodingCombo.SelectedItem=options?.Encoding??DocxImageEncoding.Preserve;
    }
    public DocxImageOptions? Read()
    {
        double? Point(TextBox box)=>string.IsNullOrWhiteSpace(box.Text)?null:double.TryParse(box.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var n)?n:throw new ArgumentException(UiText.T("图片磅数须使用小数点数值。"));
        // NumberStyles.Integer rejects decimal text such as "300.0", so it throws instead of
        // truncating.
        int? Integer(TextBox box)=>string.IsNullOrWhiteSpace(box.Text)?null:int.TryParse(box.Text,NumberStyles.Integer,CultureInfo.InvariantCulture,out var n)?n:throw new ArgumentException(UiText.T("DPI/质量须为整数。"));
        if(EnabledCheck.IsChecked!=true)return null;
        // A missing encoding selection throws; the background is only trimmed, so blank text
        // reaches validation as an empty string.
        var result=new DocxImageOptions{MaximumWidthPoints=Point(WidthText),MaximumHeightPoints=Point(HeightText),MaximumDpi=Integer(DpiText),Encoding=EncodingCombo.SelectedItem is DocxImageEncoding e?e:throw new ArgumentException(UiText.T("请选择编码策略。")),JpegQuality=Integer(QualityText),JpegBackgroundColor=BackgroundText.Text.Trim()};DocxImagePolicy.ValidateOptions(result);return result;
    }
}
/// <summary>
/// Edges stay as strings with defaults page 1, left 0, bottom 0, right 400, top 300, so bound cells
/// can hold unparsed input.
/// </summary>
public sealed class DocxReadingRegionRow
{
    public string Page{get;set;}="1";
    public string Left{get;set;}="0";
    public string Bottom{get;set;}="0";
    public string Right{get;set;}="400";
    public string Top{get;set;}="300";
}
