/*
 * Edits four uniform crop margins as text boxes and turns them back into crop options. Load keeps
 * the whole options object it is given, fills the boxes from its margins and sets a note about any
 * per-page, poster or spread-split settings. Read parses the boxes and copies the kept Pages,
 * SourceSha256, Poster and SpreadSplit onto the new options, so those settings survive margin
 * edits. The constructor calls Load(null), so the boxes start at "0" and nothing is kept.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Uniform crop margins in PDF points. Per-page margins confirmed in the auto-crop review, and the
/// poster or spread-split settings those windows make, are kept from Load as they are and shown only
/// as a note; editing the four margins does not drop them.
/// </summary>
public sealed class CropOptionsEditor : UserControl
{
    private PdfCropOptions? _loaded;
    public TextBox LeftText { get; } = new() { Width = 70, Margin = new Thickness(4) };
    public TextBox TopText { get; } = new() { Width = 70, Margin = new Thickness(4) };
    public TextBox RightText { get; } = new() { Width = 70, Margin = new Thickness(4) };
    public TextBox BottomText { get; } = new() { Width = 70, Margin = new Thickness(4) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap };

    public CropOptionsEditor()
    {
        var panel = new StackPanel(); Content = panel;
        panel.Children.Add(new TextBlock { Text = UiText.T("统一裁切边距（PDF点，1英寸=72点）；生成新PDF，原件保留，边界外内容仍在文件中。"), TextWrapping = TextWrapping.Wrap });
        var row = new WrapPanel(); panel.Children.Add(row);
        foreach (var (label, box) in new[] { (UiText.T("左"), LeftText), (UiText.T("上"), TopText), (UiText.T("右"), RightText), (UiText.T("下"), BottomText) })
        {
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(box);
        }
        panel.Children.Add(Status);
        Load(null);
    }

    public void Load(PdfCropOptions? options)
    {
        _loaded = options;
        LeftText.Text = Format(options?.LeftPoints); TopText.Text = Format(options?.TopPoints);
        RightText.Text = Format(options?.RightPoints); BottomText.Text = Format(options?.BottomPoints);
        ShowNote();
    }

    /// <summary>Null when nothing is set; otherwise the options after PdfCropPolicy's checks.</summary>
    public PdfCropOptions? Read()
    {
        double left = Parse(LeftText), top = Parse(TopText), right = Parse(RightText), bottom = Parse(BottomText);
        // Null only when all four margins are zero and the kept options have no Pages, Poster or
        // SpreadSplit. A null _loaded matches every "not" pattern. For example, all-blank boxes
        // with loaded Pages still return options, so the confirmed per-page crop is not lost.
        if (left == 0 && top == 0 && right == 0 && bottom == 0 && _loaded is not { Pages: not null } and not { Poster: not null } and not { SpreadSplit: not null }) return null;
        var options = new PdfCropOptions
        {
            LeftPoints = left, TopPoints = top, RightPoints = right, BottomPoints = bottom,
            Pages = _loaded?.Pages, SourceSha256 = _loaded?.SourceSha256, Poster = _loaded?.Poster, SpreadSplit = _loaded?.SpreadSplit
        };
        PdfCropPolicy.Validate(options);
        return options;
    }

    private void ShowNote()
    {
        // Only one note shows. Pages takes precedence over Poster, and Poster over SpreadSplit;
        // with none of them the status is empty.
        Status.Text = _loaded?.Pages is { } pages ? UiText.F($"另有{pages.Count}页已确认的逐页裁切（绑定源PDF）。")
            : _loaded?.Poster is not null ? UiText.T("另含海报分割设置。")
            : _loaded?.SpreadSplit is not null ? UiText.T("另含双页拆分设置。") : "";
    }

    /// <summary>
    /// "R" with the invariant culture writes a round-trippable number with a dot decimal, so Parse
    /// reads back the same value; a missing margin shows as "0".
    /// </summary>
    private static string Format(double? value) => (value ?? 0).ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// A blank box counts as 0. Text that is not an invariant float throws ArgumentException
    /// carrying the range message, so Read stops before PdfCropPolicy.Validate runs.
    /// </summary>
    private static double Parse(TextBox box) => string.IsNullOrWhiteSpace(box.Text) ? 0
        : double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value
        : throw new ArgumentException(UiText.T("裁切边距须为0～14400点。"));
}
