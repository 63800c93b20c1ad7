/*
 * Edits a PDF annotation plan as comma-separated text lines and converts it to and from
 * PdfAnnotationOptions. Present binds the plan to an inspected source by its SHA-256. Load fills
 * the fields from saved options and restores their confirmation. Read parses the lines and has
 * PdfAnnotationWriter validate them. Any user edit to the lines unticks the confirmation.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Highlights and text notes to add to one PDF, one per line: kind,page,left,bottom,right,top,text
/// (visible-page PDF points). Present binds the plan to the inspected source; any edit clears the
/// confirmation.
/// </summary>
public sealed class PdfAnnotationOptionsEditor : UserControl
{
    /// <summary>
    /// True while Load writes ItemsText, so that change does not untick the confirmation being
    /// restored.
    /// </summary>
    private bool _loading;
    public TextBox SourceHashText { get; } = new() { IsReadOnly = true, Margin = new Thickness(0, 4, 0, 4) };
    public TextBox ItemsText { get; } = new() { AcceptsReturn = true, MaxLength = 262144, MinHeight = 70, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    public CheckBox ConfirmedCheck { get; } = new() { Content = UiText.T("已核对批注位置和文字；确认生成含新批注的独立PDF"), Margin = new Thickness(0, 4, 0, 4) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap };

    public PdfAnnotationOptionsEditor()
    {
        var panel = new StackPanel(); Content = panel;
        panel.Children.Add(new TextBlock { Text = UiText.T("每行一项：类型(Highlight/Note),页,左,下,右,上,文字。坐标为可见页左下角PDF点；原件保留，已有批注不变。"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Status); panel.Children.Add(SourceHashText); panel.Children.Add(ItemsText); panel.Children.Add(ConfirmedCheck);
        ItemsText.TextChanged += (_, _) => { if (!_loading) ConfirmedCheck.IsChecked = false; };
    }

    /// <summary>Binds the plan to an inspected source; its existing annotations are only counted.</summary>
    public void Present(PdfInspectionResult result)
    {
        // A result without an annotation listing is rejected.
        var listing = result.Annotations ?? throw new ArgumentException(UiText.T("请先执行注释探测。"));
        // An unreadable or partial listing is refused, with the stop reason added to the message.
        if (!result.Readable || result.Partial) throw new InvalidOperationException(UiText.T("批注清单未完整读取：") + result.StopReason);
        // Binding resets the confirmation, so the user must check the plan again against this
        // source.
        SourceHashText.Text = listing.SourceSha256; ConfirmedCheck.IsChecked = false;
        Status.Text = UiText.F($"已绑定源PDF，现有{listing.Items.Count}项批注；尚未确认。");
    }

    public void Load(PdfAnnotationOptions? options)
    {
        _loading = true;
        try
        {
            SourceHashText.Text = options?.SourceSha256 ?? "";
            // Coordinates use round-trip format and the invariant culture, so Read parses back the
            // same values; line breaks in the text become spaces so each item stays on one line.
            ItemsText.Text = options is null ? "" : string.Join(Environment.NewLine, options.Items.Select(item => string.Join(",", item.Kind.ToString(),
                item.Page.ToString(CultureInfo.InvariantCulture), item.Left.ToString("R", CultureInfo.InvariantCulture), item.Bottom.ToString("R", CultureInfo.InvariantCulture),
                item.Right.ToString("R", CultureInfo.InvariantCulture), item.Top.ToString("R", CultureInfo.InvariantCulture), item.Text.Replace("\r", " ").Replace("\n", " "))));
            // The confirmation is restored only when the saved options are marked confirmed.
            ConfirmedCheck.IsChecked = options?.Confirmed == true;
            Status.Text = options is null ? UiText.T("请载入源PDF。") : "";
        }
        finally { _loading = false; }
    }

    /// <summary>Null when no item is entered; otherwise checked by PdfAnnotationWriter.</summary>
    public PdfAnnotationOptions? Read()
    {
        // Blank text means no plan, not an error.
        if (string.IsNullOrWhiteSpace(ItemsText.Text)) return null;
        // Splitting on both characters leaves an empty entry between CR and LF, and
        // RemoveEmptyEntries drops it together with any blank lines.
        var items = ItemsText.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line =>
        {
            // The text is everything after the sixth comma, so it may itself contain commas.
            var parts = line.Split(',', 7);
            // For example, "Note,1,10,20,30,40,Hi, there" splits into seven parts whose last part
            // is "Hi, there"; a line with fewer than six commas fails here.
            if (parts.Length != 7) throw new ArgumentException(UiText.T("每项批注须有 类型,页,左,下,右,上,文字 七个值。"));
            // Kind is trimmed and matched ignoring case; the numbers use the invariant culture and
            // so need a decimal point, and the text is kept untrimmed.
            return new PdfAnnotationUpdate
            {
                Kind = Enum.Parse<PdfAnnotationKind>(parts[0].Trim(), true), Page = int.Parse(parts[1], CultureInfo.InvariantCulture),
                Left = double.Parse(parts[2], CultureInfo.InvariantCulture), Bottom = double.Parse(parts[3], CultureInfo.InvariantCulture),
                Right = double.Parse(parts[4], CultureInfo.InvariantCulture), Top = double.Parse(parts[5], CultureInfo.InvariantCulture), Text = parts[6]
            };
        }).ToArray();
        var options = new PdfAnnotationOptions { SourceSha256 = SourceHashText.Text, Confirmed = ConfirmedCheck.IsChecked == true, Items = items };
        // The writer's check may throw; the options are returned only if they pass it.
        PdfAnnotationWriter.ValidateOptions(options);
        return options;
    }
}
