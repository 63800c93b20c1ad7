/*
 * A WPF control for editing image-stitch options, with two combo boxes for the direction and
 * alignment enums and three text boxes for cross size, spacing and JPEG background. Load copies an
 * options object into the controls, using defaults when given null. Read parses the controls back
 * into a new object and validates it. Changed fires on any selection or text edit so a host can
 * react.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class ImageStitchOptionsEditor : UserControl
{
    /// <summary>
    /// Raised for every combo selection change and text edit, including the ones caused by Load
    /// setting the controls.
    /// </summary>
    public event EventHandler? Changed;
    /// <summary>
    /// ItemsSource holds boxed enum values, so SelectedItem is itself an enum value that Read can
    /// cast back directly.
    /// </summary>
    public ComboBox DirectionCombo { get; } = new() { ItemsSource = Enum.GetValues(typeof(ImageStitchDirection)) };
    public ComboBox AlignmentCombo { get; } = new() { ItemsSource = Enum.GetValues(typeof(ImageStitchAlignment)) };
    public TextBox CrossSizeText { get; } = new();
    public TextBox SpacingText { get; } = new();
    public TextBox BackgroundText { get; } = new();
    public ImageStitchOptionsEditor()
    {
        var panel = new StackPanel();
        Content = panel;
        panel.Children.Add(new TextBlock { Text = UiText.T("独立收费PNG/JPEG长图。队列顺序和每个文件的全部可见帧决定拼接顺序。横截尺寸留空保持原尺寸；填写后等比例统一横向的高或纵向的宽。PNG留白透明；JPEG按明确背景色合成。"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = UiText.T("方向：Horizontal横向 / Vertical纵向") });
        panel.Children.Add(DirectionCombo);
        panel.Children.Add(new TextBlock { Text = UiText.T("横截对齐：Start起点 / Center居中 / End终点") });
        panel.Children.Add(AlignmentCombo);
        Field(UiText.T("横截尺寸（像素，留空保持原尺寸）"), CrossSizeText);
        Field(UiText.T("间距（像素）"), SpacingText);
        Field(UiText.T("JPEG背景 #RRGGBB"), BackgroundText);
        DirectionCombo.SelectionChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        AlignmentCombo.SelectionChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        // Runs after the handlers are attached, but no one can have subscribed yet, so these
        // default-filling edits reach no listener.
        Load(null);
    }
    public void Load(ImageStitchOptions? options)
    {
        var value = options ?? new ImageStitchOptions();
        DirectionCombo.SelectedItem = value.Direction;
        AlignmentCombo.SelectedItem = value.Alignment;
        // A null cross size shows as an empty box, which Read turns back into null.
        CrossSizeText.Text = value.CrossSize?.ToString(CultureInfo.InvariantCulture) ?? "";
        SpacingText.Text = value.Spacing.ToString(CultureInfo.InvariantCulture);
        BackgroundText.Text = value.JpegBackgroundColor;
    }
    public ImageStitchOptions Read()
    {
        int Parse(TextBox field)
        {
            // Invariant culture with NumberStyles.Integer allows a sign and surrounding
            // whitespace, so " -4" gives -4, while "4.0" or "1,000" throws.
            if (!int.TryParse(field.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) throw new ArgumentException(UiText.T("拼接横截尺寸与间距须为整数。"));
            return value;
        }
        var options = new ImageStitchOptions
        {
            Direction = (ImageStitchDirection)DirectionCombo.SelectedItem!,
            Alignment = (ImageStitchAlignment)AlignmentCombo.SelectedItem!,
            CrossSize = string.IsNullOrWhiteSpace(CrossSizeText.Text) ? null : Parse(CrossSizeText),
            Spacing = Parse(SpacingText),
            JpegBackgroundColor = BackgroundText.Text.Trim()
        };
        // Range and colour checks are left to this call, so anything it throws reaches the caller
        // of Read.
        ImageStitchBuilder.ValidateOptions(options);
        return options;
    }
    /// <summary>
    /// Each call appends a label and its box after the existing children, so the order of Field
    /// calls sets the on-screen order.
    /// </summary>
    private void Field(string label, TextBox box)
    {
        ((StackPanel)Content).Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 5, 0, 2) });
        ((StackPanel)Content).Children.Add(box);
        box.TextChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Uses the same parse rule and message as Parse in Read, available to other types in this
    /// assembly.
    /// </summary>
    internal static int Int(TextBox field) { if (!int.TryParse(field.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) throw new ArgumentException(UiText.T("拼接横截尺寸与间距须为整数。")); return value; }
}
