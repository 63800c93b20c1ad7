/*
 * Edits raster redaction options as text, with one rectangle per line. Load fills the fields
 * without touching the confirmation logic. Any later edit to the rectangles clears the
 * confirmation box. Read parses the lines back into regions and hands them to
 * PdfRasterRedactor.ValidateOptions before returning them.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>Engine-exact editor for a new standalone rasterized PDF plaintext; requires explicit visual review/confirmation.</summary>
public sealed class PdfRasterRedactionOptionsEditor : UserControl
{
    /// <summary>
    /// Read-only, so its value changes only through Load.
    /// </summary>
    public TextBox SourceHashText{get;}=new(){IsReadOnly=true,Margin=new(0,4,0,4)};
    public TextBox RegionsText{get;}=new(){AcceptsReturn=true,MaxLength=131072,MinHeight=70,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    public CheckBox ConfirmedCheck{get;}=new(){Content=UiText.T("已复核所有矩形；确认整份PDF失去文字层、矢量、附件和交互内容"),Margin=new(0,4,0,4)};
    /// <summary>
    /// True only during Load, so that filling RegionsText does not clear a confirmation that was
    /// loaded.
    /// </summary>
    private bool _loading;
    public PdfRasterRedactionOptionsEditor() { var panel=new StackPanel(); Content=panel; panel.Children.Add(new TextBlock{Text=UiText.T("生成独立栅格PDF，原件保留。可先框选，也可编辑矩形：每行 页,左,下,右,上（可见页物理PDF点）。修改矩形后须重新确认。"),TextWrapping=System.Windows.TextWrapping.Wrap}); panel.Children.Add(SourceHashText); panel.Children.Add(RegionsText); panel.Children.Add(ConfirmedCheck); System.Windows.Automation.AutomationProperties.SetName(RegionsText,UiText.T("遮盖矩形列表")); RegionsText.TextChanged += (_,_)=>{if(!_loading)ConfirmedCheck.IsChecked=false;};}
    /// <summary>
    /// A null argument empties both fields and unchecks confirmation. Coordinates use the "R"
    /// round-trip format so that Read parses the same doubles back.
    /// </summary>
    public void Load(PdfRasterRedactionOptions? options){ _loading=true; try{SourceHashText.Text=options?.SourceSha256??"";RegionsText.Text=options==null?"":string.Join(Environment.NewLine,options.Regions.Select(r=>string.Join(",",new[]{r.Page.ToString(CultureInfo.InvariantCulture),r.Left.ToString("R",CultureInfo.InvariantCulture),r.Bottom.ToString("R",CultureInfo.InvariantCulture),r.Right.ToString("R",CultureInfo.InvariantCulture),r.Top.ToString("R",CultureInfo.InvariantCulture)})));ConfirmedCheck.IsChecked=options?.Confirmed==true;}finally{_loading=false;}}
    /// <summary>
    /// Blank text returns null without validation. Splitting on both CR and LF and dropping empty
    /// entries handles CRLF and blank lines. Each line needs exactly five comma fields:
    /// "1,72,72,200,100" becomes page 1, Left 72, Bottom 72, Right 200, Top 100. A malformed number
    /// throws from Parse, and requireConfirmation is passed through to the validator.
    /// </summary>
    public PdfRasterRedactionOptions? Read(bool requireConfirmation = true){ if(string.IsNullOrWhiteSpace(RegionsText.Text))return null;var regions=RegionsText.Text.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries).Select(line=>{var parts=line.Split(',');if(parts.Length!=5)throw new ArgumentException(UiText.T("每个遮盖矩形须有 页,左,下,右,上 五个值。"));return new PdfRasterRedactionRegion{Page=int.Parse(parts[0],CultureInfo.InvariantCulture),Left=double.Parse(parts[1],CultureInfo.InvariantCulture),Bottom=double.Parse(parts[2],CultureInfo.InvariantCulture),Right=double.Parse(parts[3],CultureInfo.InvariantCulture),Top=double.Parse(parts[4],CultureInfo.InvariantCulture)};}).ToArray();var options=new PdfRasterRedactionOptions{SourceSha256=SourceHashText.Text,Confirmed=ConfirmedCheck.IsChecked==true,Regions=regions};PdfRasterRedactor.ValidateOptions(options,requireConfirmation);return options;}}
