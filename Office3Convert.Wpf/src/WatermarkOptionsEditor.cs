/*
 * Provides a WPF panel for editing PdfWatermarkOptions, used either for a watermark or, in
 * numbering mode, for page-number styling with a start number. The constructor builds an enable
 * check box above a field panel of labelled inputs. Load fills the inputs from an options object,
 * or from defaults when given null. Read turns them back into options, parsing numbers with the
 * invariant culture and throwing ArgumentException on bad input. An unchecked box maps to null in
 * both directions, and SetNumberingMode switches which inputs are shown or enabled.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;
using Microsoft.Win32;

namespace Office3Convert.Wpf
{
    public sealed class WatermarkOptionsEditor : StackPanel
    {
        public CheckBox EnableCheck { get; } = new CheckBox { Content = UiText.T("启用指定水印样式（图片优先于文字）"), Margin = new Thickness(4) };
        public TextBox ImagePathText { get; } = new TextBox();
        readonly Button _imageBrowse;
        public ComboBox PositionCombo { get; } = new ComboBox();
        public TextBox FontSizeText { get; } = new TextBox();
        public TextBox ColorText { get; } = new TextBox();
        public TextBox OpacityText { get; } = new TextBox();
        public TextBox AngleText { get; } = new TextBox();
        public TextBox MarginText { get; } = new TextBox();
        public TextBox ImageWidthText { get; } = new TextBox();
        public TextBox StartNumberText { get; } = new TextBox();
        public CheckBox IncludePageCountCheck { get; } = new CheckBox { Content = UiText.T("显示本次选中页总数"), Margin = new Thickness(4) };
        readonly StackPanel _fields = new StackPanel();
        readonly StackPanel _numberFields = new StackPanel();
        /// <summary>
        /// Current mode: Load picks its defaults from it, and Read drops any image path while it is
        /// true.
        /// </summary>
        bool _numbering;

        public WatermarkOptionsEditor()
        {
            Children.Add(EnableCheck); Children.Add(_fields);
            Add(UiText.T("图片路径（留空使用水印文字）"), ImagePathText);
            _imageBrowse = new Button { Content = UiText.T("选择水印图片…"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4) };
            _imageBrowse.Click += delegate
            {
                var d = new OpenFileDialog { Filter = UiText.T("图片|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"), CheckFileExists = true };
                if (d.ShowDialog(Window.GetWindow(this)) == true) ImagePathText.Text = d.FileName;
            };
            _fields.Children.Add(_imageBrowse);
            _numberFields.Children.Add(new TextBlock { Text = UiText.T("起始编号（0～1000000；按选中页连续递增）"), Margin = new Thickness(4) });
            _numberFields.Children.Add(StartNumberText);
            _numberFields.Children.Add(IncludePageCountCheck);
            _fields.Children.Add(_numberFields);
            // Each item is a KeyValuePair, so DisplayMemberPath "Value" shows the label and
            // SelectedValuePath "Key" yields the enum value that Read pattern-matches.
            PositionCombo.ItemsSource = new Dictionary<PdfWatermarkPosition, string>
            { { PdfWatermarkPosition.TopLeft, UiText.T("左上") }, { PdfWatermarkPosition.TopCenter, UiText.T("顶部居中") }, { PdfWatermarkPosition.TopRight, UiText.T("右上") }, { PdfWatermarkPosition.MiddleLeft, UiText.T("左侧居中") }, { PdfWatermarkPosition.Center, UiText.T("页面中心") }, { PdfWatermarkPosition.MiddleRight, UiText.T("右侧居中") }, { PdfWatermarkPosition.BottomLeft, UiText.T("左下") }, { PdfWatermarkPosition.BottomCenter, UiText.T("底部居中") }, { PdfWatermarkPosition.BottomRight, UiText.T("右下") } };
            PositionCombo.DisplayMemberPath = "Value"; PositionCombo.SelectedValuePath = "Key";
            Add(UiText.T("位置"), PositionCombo); Add(UiText.T("字号（点）"), FontSizeText); Add(UiText.T("文字颜色（#RRGGBB）"), ColorText);
            Add(UiText.T("透明度（0～1）"), OpacityText); Add(UiText.T("角度（-180～180度）"), AngleText); Add(UiText.T("页边距（点）"), MarginText);
            Add(UiText.T("图片宽度（点；保持纵横比）"), ImageWidthText);
            // Click fires only on user clicks, so Load sets _fields.IsEnabled itself when it
            // changes IsChecked in code.
            EnableCheck.Click += delegate { _fields.IsEnabled = EnableCheck.IsChecked == true; };
            // _numbering already starts false, so no reload happens here; the Load(null) that
            // follows fills watermark defaults and leaves the box unchecked.
            SetNumberingMode(false);
            Load(null);
        }

        /// <summary>
        /// Appends the label and then the control to _fields, so the order of calls is the
        /// on-screen order: image path, browse button, number fields, then the style inputs.
        /// </summary>
        void Add(string label, FrameworkElement control) { _fields.Children.Add(new TextBlock { Text = label, Margin = new Thickness(4, 5, 4, 2) }); control.Margin = new Thickness(4); _fields.Children.Add(control); }
        public void SetNumberingMode(bool numbering)
        {
            // The old mode must be compared before it is overwritten.
            bool changed = _numbering != numbering; _numbering = numbering; _numberFields.Visibility = numbering ? Visibility.Visible : Visibility.Collapsed;
            ImagePathText.IsEnabled = !numbering; _imageBrowse.IsEnabled = !numbering; EnableCheck.Content = numbering ? UiText.T("启用指定页码样式与起始编号") : UiText.T("启用指定水印样式（图片优先于文字）");
            // Defaults are reloaded only when the mode really switches while the editor is
            // disabled, so values the user has enabled are kept; switching to numbering with the
            // box unchecked loads NumberingDefaults.
            if (changed && EnableCheck.IsChecked != true) Load(null);
        }
        public void Load(PdfWatermarkOptions options)
        {
            // Null means disabled, but the inputs are still filled with defaults so that ticking
            // the box shows usable values.
            EnableCheck.IsChecked = options != null; _fields.IsEnabled = options != null; options = options ?? (_numbering ? PdfWatermarkPolicy.NumberingDefaults() : new PdfWatermarkOptions());
            ImagePathText.Text = options.ImagePath ?? ""; PositionCombo.SelectedValue = options.Position; ColorText.Text = options.Color;
            FontSizeText.Text = Format(options.FontSizePoints); OpacityText.Text = Format(options.Opacity); AngleText.Text = Format(options.AngleDegrees);
            MarginText.Text = Format(options.MarginPoints); ImageWidthText.Text = Format(options.ImageWidthPoints);
            StartNumberText.Text = options.StartNumber.ToString(CultureInfo.InvariantCulture); IncludePageCountCheck.IsChecked = options.IncludePageCount;
        }
        public PdfWatermarkOptions Read()
        {
            // Mirrors Load(null): a disabled editor yields null and skips all parsing.
            if (EnableCheck.IsChecked != true) return null;
            // The start number is parsed before the options object is built, so its error is
            // reported ahead of any position or number error.
            if (!int.TryParse(StartNumberText.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int start)) throw new System.ArgumentException(UiText.T("页码起始编号须为整数。"));
            // ImagePath is null in numbering mode or when blank; otherwise the trimmed text is
            // made absolute against the process's current directory. A missing position selection
            // throws instead of falling back to a default.
            var o = new PdfWatermarkOptions
            {
                StartNumber = start, IncludePageCount = IncludePageCountCheck.IsChecked == true,
                ImagePath = _numbering || string.IsNullOrWhiteSpace(ImagePathText.Text) ? null : Path.GetFullPath(ImagePathText.Text.Trim()),
                Position = PositionCombo.SelectedValue is PdfWatermarkPosition p ? p : throw new System.ArgumentException(UiText.T("请选择水印位置。")),
                FontSizePoints = Parse(FontSizeText), Color = ColorText.Text.Trim(), Opacity = Parse(OpacityText), AngleDegrees = Parse(AngleText), MarginPoints = Parse(MarginText), ImageWidthPoints = Parse(ImageWidthText)
            };
            // Policy validation may throw, so an invalid object is never returned.
            PdfWatermarkPolicy.Validate(o); return o;
        }
        /// <summary>
        /// Uses the invariant culture so that Parse reads back exactly what Load wrote.
        /// </summary>
        static string Format(double value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// The invariant culture means "0.35" parses on every locale, while a comma decimal such as
        /// "0,35" is rejected.
        /// </summary>
        static double Parse(TextBox control) { if (!double.TryParse(control.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) throw new System.ArgumentException(UiText.T("水印数值须使用小数点，例如0.35。")); return v; }
    }
}
