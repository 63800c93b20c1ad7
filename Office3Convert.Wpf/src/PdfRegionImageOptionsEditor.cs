/*
 * Edits region image export options as text, one rectangle per line as page,left,bottom,right,top
 * in visible-page PDF points. Load writes options into the controls, and Read parses them back and
 * validates them through the exporter. Any user edit to the rectangle text clears confirmation;
 * Load suppresses that through the _loading flag.
 */
namespace Office3Convert.Wpf;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

public sealed class PdfRegionImageOptionsEditor : UserControl
{
    /// <summary>
    /// Set during Load so that its own text change does not clear the confirmation it restores.
    /// </summary>
    bool _loading;

    public PdfRegionImageOptionsEditor()
    {
        var panel=new StackPanel();
        Content=panel;
        panel.Children.Add(new TextBlock { Text=UiText.T("导出独立PNG/JPEG选区图片，原PDF保留。可先框选，也可编辑矩形：每行 页,左,下,右,上（可见页物理PDF点）。修改矩形后须重新确认。"), TextWrapping=TextWrapping.Wrap });
        panel.Children.Add(SourceHashText); panel.Children.Add(RegionsText); panel.Children.Add(ConfirmedCheck);
        System.Windows.Automation.AutomationProperties.SetName(RegionsText,UiText.T("导出矩形列表"));
        RegionsText.TextChanged += (_,_) => { if (!_loading) ConfirmedCheck.IsChecked=false; };
    }

    public TextBox SourceHashText { get; } = new() { IsReadOnly=true,
        Margin=new Thickness(0,4,0,4) };
    public TextBox RegionsText { get; } = new() { AcceptsReturn=true,MaxLength=131072, MinHeight=70,
        VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
    public CheckBox ConfirmedCheck { get; } = new() {
        Content=UiText.T("已复核所有矩形；确认按所列顺序导出独立区域图片"),
        Margin=new Thickness(0,4,0,4)
    };

    /// <summary>
    /// Null empties all fields. Numbers use the invariant culture and round-trip format, so Read
    /// gets the same doubles back, as in the line "1,50,492,200,692".
    /// </summary>
    public void Load(PdfRegionImageOptions? options)
    {
        _loading=true;
        try {
            SourceHashText.Text=options?.SourceSha256 ?? "";
            RegionsText.Text=options is null ? "" : string.Join(Environment.NewLine,
                options.Regions.Select(r=>string.Join(",",r.Page.ToString(System.Globalization.CultureInfo.InvariantCulture),r.Left.ToString("R",System.Globalization.CultureInfo.InvariantCulture),r.Bottom.ToString("R",System.Globalization.CultureInfo.InvariantCulture),r.Right.ToString("R",System.Globalization.CultureInfo.InvariantCulture),r.Top.ToString("R",System.Globalization.CultureInfo.InvariantCulture))));
            ConfirmedCheck.IsChecked=options?.Confirmed == true;
        } finally { _loading=false; }
    }

    /// <summary>
    /// Blank text returns null rather than options. Lines are split on CR and LF with empty entries
    /// removed, so CRLF endings and blank lines both parse. A line without exactly five
    /// comma-separated values throws ArgumentException, and malformed numbers throw from Parse. The
    /// hash comes from the read-only box, so it is whatever Load put there.
    /// </summary>
    public PdfRegionImageOptions? Read(bool requireConfirmation=true)
    {
        if (string.IsNullOrWhiteSpace(RegionsText.Text)) return null;
        var regions=RegionsText.Text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)
            .Select(line=>{ var p=line.Split(',');
                if (p.Length!=5) throw new ArgumentException(UiText.T("每个导出矩形须有 页,左,下,右,上 五个值。"));
                return new PdfRasterRedactionRegion{Page=int.Parse(p[0],System.Globalization.CultureInfo.InvariantCulture),
                    Left=double.Parse(p[1],System.Globalization.CultureInfo.InvariantCulture),Bottom=double.Parse(p[2],System.Globalization.CultureInfo.InvariantCulture),Right=double.Parse(p[3],System.Globalization.CultureInfo.InvariantCulture),Top=double.Parse(p[4],System.Globalization.CultureInfo.InvariantCulture)}; }).ToArray();
        var options=new PdfRegionImageOptions{SourceSha256=SourceHashText.Text,Confirmed=ConfirmedCheck.IsChecked==true,Regions=regions};
        // requireConfirmation is passed through, so callers can validate a draft before it is
        // confirmed.
        PdfRegionImageExporter.ValidateOptions(options,requireConfirmation);
        return options;
    }
}
