/*
 * Edits TIFF output options: a compression choice among all ImageTiffCompression values and
 * optional horizontal and vertical DPI typed as text. Load fills the controls, where null options
 * mean the enum's default and blank DPI. Read parses the controls back and passes the result
 * through ImageTiffPolicy.Validate before returning it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>Compression and optional resolution of the multi-page TIFF made from a PDF; blank DPI keeps each page's own.</summary>
public sealed class PdfTiffOptionsEditor : UserControl
{
    public ComboBox CompressionCombo { get; } = new() { ItemsSource = Enum.GetValues(typeof(ImageTiffCompression)), Margin = new Thickness(4) };
    public TextBox DpiXText { get; } = new() { Width = 60, Margin = new Thickness(4) };
    public TextBox DpiYText { get; } = new() { Width = 60, Margin = new Thickness(4) };

    public PdfTiffOptionsEditor()
    {
        var panel = new StackPanel(); Content = panel;
        panel.Children.Add(new TextBlock { Text = UiText.T("None、Lzw、Zip保留像素；Ccitt3、Ccitt4、Rle只接受不透明黑白页。"), TextWrapping = TextWrapping.Wrap });
        var row = new WrapPanel(); panel.Children.Add(row);
        row.Children.Add(new TextBlock { Text = UiText.T("压缩"), VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(CompressionCombo);
        row.Children.Add(new TextBlock { Text = UiText.T("水平DPI"), VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(DpiXText);
        row.Children.Add(new TextBlock { Text = UiText.T("垂直DPI"), VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(DpiYText);
        Load(null);
    }

    public void Load(ImageTiffOptions? options)
    {
        CompressionCombo.SelectedItem = options?.Compression ?? default(ImageTiffCompression);
        // "R" round-trip formatting with the invariant culture writes 300 as "300" and 72.5 as
        // "72.5", which Read's invariant parse turns back into the same double.
        DpiXText.Text = options?.DpiX?.ToString("R", CultureInfo.InvariantCulture) ?? "";
        DpiYText.Text = options?.DpiY?.ToString("R", CultureInfo.InvariantCulture) ?? "";
    }

    public ImageTiffOptions Read()
    {
        // Blank or whitespace text means no DPI; other text is parsed with the invariant culture,
        // where '.' is the decimal separator, so "72.5" gives 72.5 and unparseable text throws a
        // FormatException.
        static double? Dpi(TextBox box) => string.IsNullOrWhiteSpace(box.Text) ? null : double.Parse(box.Text, CultureInfo.InvariantCulture);
        var options = new ImageTiffOptions { Compression = (ImageTiffCompression)CompressionCombo.SelectedItem, DpiX = Dpi(DpiXText), DpiY = Dpi(DpiYText) };
        ImageTiffPolicy.Validate(options);
        return options;
    }
}
