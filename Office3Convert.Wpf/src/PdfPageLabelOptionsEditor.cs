/*
 * Edits page-label ranges as comma-separated text lines and turns them into PdfPageLabelOptions,
 * validated by PdfPageLabelProcessor against the page count when one is known. LoadSource fills
 * the text from a listing read from a PDF and records its hash and page count, which Read passes
 * on and the preview button needs. Load from saved options resets the page count, so preview fails
 * until a source is read again. Editing the text clears the preview, so it never shows labels for
 * stale ranges.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Page-label ranges, one per line: physical page,style,prefix,start number. LoadSource takes the
/// labels read from a PDF and binds the plan to it; the preview then lists the logical label of
/// every physical page through PdfPageLabelProcessor.
/// </summary>
public sealed class PdfPageLabelOptionsEditor : UserControl
{
    private string? _sourceSha256;
    /// <summary>
    /// Null until LoadSource runs; it enables preview and lets Read check ranges against the real
    /// number of pages.
    /// </summary>
    private int? _pageCount;
    public TextBox RangesText { get; } = new() { AcceptsReturn = true, MinHeight = 70, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    public Button PreviewButton { get; } = new() { Content = UiText.T("刷新预览"), Margin = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Left };
    public DataGrid PreviewGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 140 };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap };

    public PdfPageLabelOptionsEditor()
    {
        var panel = new StackPanel(); Content = panel;
        panel.Children.Add(new TextBlock { Text = UiText.T("每行一个区段：物理起始页,样式,前缀,起始编号。样式为 " + string.Join("/", Enum.GetNames(typeof(PdfPageLabelStyle))) + "；首段须从第1页起，页号递增。"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(RangesText); panel.Children.Add(PreviewButton); panel.Children.Add(Status); panel.Children.Add(PreviewGrid);
        PreviewButton.Click += (_, _) =>
        {
            try
            {
                // With no ranges and no bound source, Read returns null, so the preview falls back
                // to empty options.
                var options = Read() ?? new PdfPageLabelOptions();
                PreviewGrid.ItemsSource = PdfPageLabelProcessor.Preview(options, _pageCount ?? throw new InvalidOperationException(UiText.T("请先读取源PDF的页标签。")));
                Status.Text = UiText.F($"共{_pageCount}物理页。");
            }
            catch (Exception exception) { PreviewGrid.ItemsSource = null; Status.Text = exception.Message; }
        };
        RangesText.TextChanged += (_, _) => PreviewGrid.ItemsSource = null;
    }

    /// <summary>Shows the labels read from a PDF and binds the plan to that source.</summary>
    public void LoadSource(PdfPageLabelListing listing)
    {
        // Load runs first because it resets the hash, page count and preview grid; the listing's
        // values are set only after it, so they stay.
        Load(listing.Options);
        _sourceSha256 = listing.SourceSha256; _pageCount = listing.Pages.Count;
        PreviewGrid.ItemsSource = listing.Pages;
    }

    public void Load(PdfPageLabelOptions? options)
    {
        _sourceSha256 = options?.SourceSha256; _pageCount = null; PreviewGrid.ItemsSource = null; Status.Text = "";
        RangesText.Text = options is null ? "" : string.Join(Environment.NewLine, options.Ranges.Select(range =>
            string.Join(",", range.PhysicalPage.ToString(CultureInfo.InvariantCulture), range.Style.ToString(), range.Prefix, range.StartNumber.ToString(CultureInfo.InvariantCulture))));
    }

    /// <summary>Null when no range is entered and no source is bound.</summary>
    public PdfPageLabelOptions? Read()
    {
        var lines = RangesText.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0 && _sourceSha256 is null) return null;
        var options = new PdfPageLabelOptions
        {
            SourceSha256 = _sourceSha256,
            Ranges = lines.Select(line =>
            {
                // A plain split, so a prefix cannot contain a comma: an empty prefix as in
                // "5,style,,1" still gives four parts, but an extra comma fails the count check.
                // The style is trimmed and matched ignoring case, while the prefix is kept exactly
                // as typed, spaces included.
                var parts = line.Split(',');
                if (parts.Length != 4) throw new ArgumentException(UiText.T("每个页标签区段须有 物理起始页,样式,前缀,起始编号 四个值。"));
                return new PdfPageLabelRange(int.Parse(parts[0], CultureInfo.InvariantCulture), Enum.Parse<PdfPageLabelStyle>(parts[1].Trim(), true), parts[2], int.Parse(parts[3], CultureInfo.InvariantCulture));
            }).ToArray()
        };
        PdfPageLabelProcessor.Validate(options, _pageCount);
        return options;
    }
}
