/*
 * Edits the JPEG target-size settings as three text boxes. Load shows a target only when options
 * are given, while the minimum quality and attempt count always show, taken from a default
 * ImageJpegTargetOptions when there are none. Read returns null for a blank target. Otherwise it
 * parses all three boxes with the invariant culture and passes the result through
 * ImageJpegTargetEncoder.ValidateOptions. The constructor calls Load(null), so a new editor starts
 * with a blank target and the default limits.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>Target size of each JPEG output; blank target means none. The JPEG quality setting stays the ceiling.</summary>
public sealed class ImageJpegTargetOptionsEditor : UserControl
{
    public TextBox TargetBytesText { get; } = new() { Width = 110, Margin = new Thickness(4) };
    public TextBox MinimumQualityText { get; } = new() { Width = 50, Margin = new Thickness(4) };
    public TextBox MaximumAttemptsText { get; } = new() { Width = 50, Margin = new Thickness(4) };

    public ImageJpegTargetOptionsEditor()
    {
        var panel = new StackPanel(); Content = panel;
        panel.Children.Add(new TextBlock { Text = UiText.T("每个JPEG输出的目标字节数；以JPEG质量为上限逐次降低质量，最多尝试指定次数，不低于最低质量。留空不设目标。"), TextWrapping = TextWrapping.Wrap });
        var row = new WrapPanel(); panel.Children.Add(row);
        row.Children.Add(new TextBlock { Text = UiText.T("目标字节"), VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(TargetBytesText);
        row.Children.Add(new TextBlock { Text = UiText.T("最低质量"), VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(MinimumQualityText);
        row.Children.Add(new TextBlock { Text = UiText.T("最多尝试"), VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(MaximumAttemptsText);
        Load(null);
    }

    public void Load(ImageJpegTargetOptions? options)
    {
        // The default instance supplies the limits shown when no options exist, so those boxes are
        // prefilled even while no target is set.
        var shown = options ?? new ImageJpegTargetOptions();
        TargetBytesText.Text = options is null ? "" : options.TargetBytes.ToString(CultureInfo.InvariantCulture);
        MinimumQualityText.Text = shown.MinimumQuality.ToString(CultureInfo.InvariantCulture);
        MaximumAttemptsText.Text = shown.MaximumAttempts.ToString(CultureInfo.InvariantCulture);
    }

    public ImageJpegTargetOptions? Read()
    {
        // A blank target ends here, so text in the other two boxes is not read or checked.
        if (string.IsNullOrWhiteSpace(TargetBytesText.Text)) return null;
        // long.Parse and int.Parse accept only integer text here; non-numeric or out-of-range text
        // throws before validation.
        var options = new ImageJpegTargetOptions
        {
            TargetBytes = long.Parse(TargetBytesText.Text, CultureInfo.InvariantCulture),
            MinimumQuality = int.Parse(MinimumQualityText.Text, CultureInfo.InvariantCulture),
            MaximumAttempts = int.Parse(MaximumAttemptsText.Text, CultureInfo.InvariantCulture)
        };
        ImageJpegTargetEncoder.ValidateOptions(options);
        return options;
    }
}
