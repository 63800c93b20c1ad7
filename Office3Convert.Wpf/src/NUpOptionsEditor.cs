/*
 * Edits the options for N-up PDF layout. `Load` copies an options object into the controls, with
 * null meaning defaults. `Read` parses the controls into a new object and passes it through
 * `PdfNUpPolicy.Layout` before returning it. Numbers are written and parsed with the invariant
 * culture, so the text round-trips whatever the user's locale is.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>N-up sheet grid, paper, margins, reading order and the optional booklet mode; Read checks the layout with PdfNUpPolicy.</summary>
public sealed class NUpOptionsEditor : UserControl
{
    public TextBox ColumnsText { get; } = new() { Width = 50, Margin = new Thickness(4) };
    public TextBox RowsText { get; } = new() { Width = 50, Margin = new Thickness(4) };
    public ComboBox PaperCombo { get; } = new() { ItemsSource = Enum.GetValues(typeof(ImagePdfPaperSize)), Margin = new Thickness(4) };
    public ComboBox OrientationCombo { get; } = new() { ItemsSource = Enum.GetValues(typeof(ImagePdfOrientation)), Margin = new Thickness(4) };
    public ComboBox OrderCombo { get; } = new() { ItemsSource = Enum.GetValues(typeof(PdfNUpReadingOrder)), Margin = new Thickness(4) };
    public TextBox MarginText { get; } = new() { Width = 50, Margin = new Thickness(4) };
    public TextBox GapText { get; } = new() { Width = 50, Margin = new Thickness(4) };
    public CheckBox BookletCheck { get; } = new() { Content = UiText.T("小册子模式（对折装订页序）"), Margin = new Thickness(4) };
    public CheckBox RightToLeftCheck { get; } = new() { Content = UiText.T("右翻（从右向左）"), Margin = new Thickness(4) };
    public CheckBox BackRotateCheck { get; } = new() { Content = UiText.T("背面旋转180度"), Margin = new Thickness(4) };

    public NUpOptionsEditor()
    {
        var panel = new StackPanel(); Content = panel;
        // Adds one `WrapPanel` per call. An empty label adds no `TextBlock`, which suits the check
        // boxes that carry their own text.
        void Row(params (string Label, FrameworkElement Field)[] fields)
        {
            var row = new WrapPanel(); panel.Children.Add(row);
            foreach (var (label, field) in fields) { if (label.Length > 0) row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(field); }
        }
        Row((UiText.T("列"), ColumnsText), (UiText.T("行"), RowsText), (UiText.T("阅读顺序"), OrderCombo));
        Row((UiText.T("纸张"), PaperCombo), (UiText.T("方向"), OrientationCombo));
        Row((UiText.T("页边距mm"), MarginText), (UiText.T("间距mm"), GapText));
        Row(("", BookletCheck), ("", RightToLeftCheck), ("", BackRotateCheck));
        // `Click` fires only on user interaction, not when `Load` sets `IsChecked`, so `Load` sets
        // the enabled state itself.
        BookletCheck.Click += (_, _) => RightToLeftCheck.IsEnabled = BackRotateCheck.IsEnabled = BookletCheck.IsChecked == true;
        // Fills the controls with defaults so `Read` works without a prior `Load`.
        Load(null);
    }

    public void Load(PdfNUpOptions? options)
    {
        options ??= new PdfNUpOptions();
        ColumnsText.Text = options.Columns.ToString(CultureInfo.InvariantCulture); RowsText.Text = options.Rows.ToString(CultureInfo.InvariantCulture);
        PaperCombo.SelectedItem = options.PaperSize; OrientationCombo.SelectedItem = options.Orientation; OrderCombo.SelectedItem = options.ReadingOrder;
        // The "R" format lets a value such as 12.5 show as "12.5" and parse back to the same
        // double.
        MarginText.Text = options.MarginMillimeters.ToString("R", CultureInfo.InvariantCulture); GapText.Text = options.GapMillimeters.ToString("R", CultureInfo.InvariantCulture);
        BookletCheck.IsChecked = options.Booklet is not null;
        // Only a rotation of exactly 180 checks the box. Any other value, such as 90, shows
        // unchecked, and `Read` would then write 0.
        RightToLeftCheck.IsChecked = options.Booklet?.RightToLeft == true; BackRotateCheck.IsChecked = options.Booklet?.BackSideRotationDegrees == 180;
        RightToLeftCheck.IsEnabled = BackRotateCheck.IsEnabled = options.Booklet is not null;
    }

    public PdfNUpOptions Read()
    {
        // `int.Parse` and `double.Parse` throw on text like "abc" or "2.5" for a count, and the
        // enum casts throw if a combo has no selection. `Read` therefore fails rather than
        // returning partial options.
        var options = new PdfNUpOptions
        {
            Columns = int.Parse(ColumnsText.Text, CultureInfo.InvariantCulture), Rows = int.Parse(RowsText.Text, CultureInfo.InvariantCulture),
            PaperSize = (ImagePdfPaperSize)PaperCombo.SelectedItem, Orientation = (ImagePdfOrientation)OrientationCombo.SelectedItem, ReadingOrder = (PdfNUpReadingOrder)OrderCombo.SelectedItem,
            MarginMillimeters = double.Parse(MarginText.Text, CultureInfo.InvariantCulture), GapMillimeters = double.Parse(GapText.Text, CultureInfo.InvariantCulture),
            Booklet = BookletCheck.IsChecked == true ? new PdfBookletOptions { RightToLeft = RightToLeftCheck.IsChecked == true, BackSideRotationDegrees = BackRotateCheck.IsChecked == true ? 180 : 0 } : null
        };
        // The result is discarded; options are returned only if `Layout` completes without
        // throwing.
        PdfNUpPolicy.Layout(options);
        return options;
    }
}
