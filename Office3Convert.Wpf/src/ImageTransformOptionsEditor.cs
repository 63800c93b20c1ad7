/*
 * A WPF panel that edits an optional image-transform options object. Load copies a given options
 * value, or defaults when it is null, into checkboxes, combo boxes and text boxes, and Read builds
 * a fresh options object back from those controls. The color-adjustment, TIFF, watermark and
 * metadata sections each come back as null unless their own checkbox is ticked. Numbers are
 * written and parsed with the invariant culture, so text shown by Load reads back the same way
 * under any locale. Read throws ArgumentException for unparseable text and passes the finished
 * object to ImageTransform.Validate before returning it.
 */
namespace Office3Convert.Wpf;

using System;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

public sealed class ImageTransformOptionsEditor : StackPanel
{
 public CheckBox EnabledCheck { get; } = new CheckBox { Content = UiText.T("启用图片处理"), Margin = new Thickness(4) };
 public CheckBox ColorAdjustmentCheck { get; } = new CheckBox { Content = UiText.T("明确调整图片亮度 / 对比度"), Margin = new Thickness(4) };
 public TextBox BrightnessText { get; } = new TextBox();
 public TextBox ContrastText { get; } = new TextBox();
 /// <summary>
 /// The items are boxed ints, and Read unboxes SelectedItem straight to int, so this combo must
 /// keep a selection and hold only int items.
 /// </summary>
 public ComboBox RotationCombo { get; } = new ComboBox { ItemsSource = new[] { 0, 90, 180, 270 }, SelectedIndex = 0, Margin = new Thickness(4) };
 public CheckBox FlipHorizontalCheck { get; } = new CheckBox { Content = UiText.T("水平翻转"), Margin = new Thickness(4) };
 public CheckBox FlipVerticalCheck { get; } = new CheckBox { Content = UiText.T("垂直翻转"), Margin = new Thickness(4) };
 public CheckBox WatermarkCheck { get; } = new CheckBox { Content = UiText.T("添加图片水印（缩放完成后）"), Margin = new Thickness(4) };
 public CheckBox TiffCheck { get; } = new CheckBox { Content = UiText.T("明确设置TIFF压缩 / DPI（仅TIFF输出）"), Margin = new Thickness(4) };
 /// <summary>
 /// The enum-backed combos list every enum member, and Read casts SelectedItem back to that enum,
 /// so the item type must stay the enum itself.
 /// </summary>
 public ComboBox TiffCompressionCombo { get; } = new ComboBox { ItemsSource = Enum.GetValues(typeof(ImageTiffCompression)), SelectedItem = ImageTiffCompression.Ccitt4, Margin = new Thickness(4) };
 public TextBox TiffDpiXText { get; } = new TextBox();
 public TextBox TiffDpiYText { get; } = new TextBox();
 public TextBox WatermarkText { get; } = new TextBox();
 public TextBox WatermarkImageText { get; } = new TextBox();
 public TextBox WatermarkFontText { get; } = new TextBox();
 public TextBox WatermarkSizeText { get; } = new TextBox();
 public TextBox WatermarkColorText { get; } = new TextBox();
 public TextBox WatermarkOpacityText { get; } = new TextBox();
 public TextBox WatermarkMarginText { get; } = new TextBox();
 public TextBox WatermarkWidthText { get; } = new TextBox();
 public ComboBox WatermarkPositionCombo { get; } = new ComboBox { ItemsSource = Enum.GetValues(typeof(PdfWatermarkPosition)), SelectedItem = PdfWatermarkPosition.BottomRight, Margin = new Thickness(4) };
 /// <summary>
 /// Only Fit and Exact are offered here, not every ImageResizeMode member, and Read casts the
 /// selection back to ImageResizeMode.
 /// </summary>
 public ComboBox ModeCombo { get; } = new ComboBox { ItemsSource = new[] { ImageResizeMode.Fit, ImageResizeMode.Exact }, SelectedIndex = 0, Margin = new Thickness(4) };
 public TextBox WidthText { get; } = new TextBox(); public TextBox HeightText { get; } = new TextBox();
 public TextBox LeftText { get; } = new TextBox(); public TextBox TopText { get; } = new TextBox(); public TextBox CropWidthText { get; } = new TextBox(); public TextBox CropHeightText { get; } = new TextBox();
 public TextBox JpegBackgroundText { get; } = new TextBox();
 public CheckBox MetadataCheck { get; } = new CheckBox { Content = UiText.T("明确设置EXIF / ICC策略"), Margin = new Thickness(4) };
 public ComboBox ExifCombo { get; } = new ComboBox { ItemsSource = Enum.GetValues(typeof(ImageExifPolicy)), SelectedItem = ImageExifPolicy.PreserveSupported, Margin = new Thickness(4) };
 public ComboBox IccCombo { get; } = new ComboBox { ItemsSource = Enum.GetValues(typeof(ImageIccPolicy)), SelectedItem = ImageIccPolicy.Preserve, Margin = new Thickness(4) };
 /// <summary>
 /// Holds every control except EnabledCheck, so one IsEnabled switch on this panel greys out or
 /// restores the whole editor.
 /// </summary>
 private readonly StackPanel _fields = new StackPanel();
 public ImageTransformOptionsEditor()
 {
  // EnabledCheck sits outside _fields, so it stays clickable while everything below it is
  // disabled.
  Children.Add(EnabledCheck); Children.Add(_fields);
  _fields.Children.Add(new TextBlock { Text = UiText.T("顺序：EXIF校正→顺时针旋转→水平/垂直翻转→裁切→缩放。裁切坐标使用旋转、翻转后的图片。Fit保持比例并适合宽高框；Exact使用指定尺寸。尺寸留空表示保留；裁切宽高留空表示到图片边缘。单位：像素。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
  _fields.Children.Add(new TextBlock { Text = UiText.T("顺时针旋转（度）"), Margin = new Thickness(4) });
  _fields.Children.Add(RotationCombo);
  _fields.Children.Add(FlipHorizontalCheck);
  _fields.Children.Add(FlipVerticalCheck);
  _fields.Children.Add(ModeCombo);
  Add(UiText.T("输出宽"), WidthText); Add(UiText.T("输出高"), HeightText); Add(UiText.T("裁切左起点"), LeftText);
  Add(UiText.T("裁切上起点"), TopText); Add(UiText.T("裁切宽"), CropWidthText); Add(UiText.T("裁切高"), CropHeightText);
  _fields.Children.Add(ColorAdjustmentCheck);
  _fields.Children.Add(new TextBlock { Text = UiText.T("亮度和对比度各-100～100，0保留；在缩放后调整RGB，透明通道保持原插值结果。预览与生成共用变换，JPEG沿原有损编码。独立于OCR预处理。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
  Add(UiText.T("亮度（-100～100）"), BrightnessText); Add(UiText.T("对比度（-100～100）"), ContrastText);
  _fields.Children.Add(TiffCheck);
  _fields.Children.Add(new TextBlock { Text = UiText.T("None / Lzw / Zip保留像素；Ccitt3 / Ccitt4 / Rle仅接受不透明纯黑白，不静默降色。DPI留空保留各帧值，填写1～2400；只改变物理分辨率，像素尺寸由上方设置。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
  _fields.Children.Add(TiffCompressionCombo); Add(UiText.T("TIFF水平DPI"), TiffDpiXText); Add(UiText.T("TIFF垂直DPI"), TiffDpiYText);
  _fields.Children.Add(WatermarkCheck);
  _fields.Children.Add(new TextBlock { Text = UiText.T("文字和图片二选一；图片使用绝对路径的单帧文件。超出边距内可用区域时等比例缩小。PNG/TIFF保留透明度；JPEG可填写下方背景色。未另选元数据策略时水印使用sRGB并清EXIF/ICC。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
  Add(UiText.T("水印文字（支持中文）"), WatermarkText); Add(UiText.T("水印图片路径"), WatermarkImageText); Add(UiText.T("水印字体"), WatermarkFontText); Add(UiText.T("水印字号（像素）"), WatermarkSizeText);
  Add(UiText.T("水印颜色 #RRGGBB"), WatermarkColorText); Add(UiText.T("水印透明度 0～1"), WatermarkOpacityText); Add(UiText.T("水印边距（像素）"), WatermarkMarginText); Add(UiText.T("水印图片宽（像素）"), WatermarkWidthText); _fields.Children.Add(WatermarkPositionCombo);
  Add(UiText.T("JPEG背景 #RRGGBB（留空沿旧行为）"), JpegBackgroundText);
  _fields.Children.Add(new TextBlock { Text = UiText.T("仅JPEG使用。按sRGB合成透明/半透明边缘；未另选元数据策略时，清EXIF并转换sRGB后清ICC。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
  _fields.Children.Add(MetadataCheck);
  _fields.Children.Add(new TextBlock { Text = UiText.T("Remove清除EXIF；PreserveSupported保留可表示EXIF（含GPS），仅JPEG/TIFF。ICC Preserve保留单个RGB配置；ConvertToSrgbAndRemove转换sRGB后清除。旧缩略图、MakerNote/XMP和其他未知元数据不复制。未勾选保持旧行为。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
  _fields.Children.Add(ExifCombo);
  _fields.Children.Add(IccCombo);
  // These handlers keep _fields in step with the user's clicks. Load still sets IsEnabled itself,
  // because a checkbox that is already false raises no Unchecked event when set to false again.
  EnabledCheck.Checked += (_, _) => _fields.IsEnabled = true; EnabledCheck.Unchecked += (_, _) => _fields.IsEnabled = false;
  // The checkbox starts unchecked and _fields starts enabled, so this call disables the fields and
  // fills them with default values before first display.
  Load(null);
 }
 /// <summary>
 /// Puts a label TextBlock directly above the text box and gives the box a uniform margin, so the
 /// two always appear as a pair in _fields.
 /// </summary>
 private void Add(string label, TextBox control) { _fields.Children.Add(new TextBlock { Text = label, Margin = new Thickness(4, 5, 4, 2) }); control.Margin = new Thickness(4); _fields.Children.Add(control); }
 /// <summary>
 /// A null argument means transforms are off. The controls still receive default values, so ticking
 /// EnabledCheck later shows sensible starting text.
 /// </summary>
 public void Load(ImageTransformOptions? options)
 {
  EnabledCheck.IsChecked = options is not null; _fields.IsEnabled = options is not null;
  // Blank JPEG background text is what Read turns back into null, so a null color round-trips
  // through Load and Read.
  var value = options ?? new ImageTransformOptions(); ModeCombo.SelectedItem = value.Mode; JpegBackgroundText.Text = value.JpegBackgroundColor ?? "";
  // With no color adjustment, both boxes show 0, and ColorAdjustmentCheck left unticked makes Read
  // ignore them.
  ColorAdjustmentCheck.IsChecked = value.ColorAdjustment is not null; BrightnessText.Text = (value.ColorAdjustment?.Brightness ?? 0D).ToString(System.Globalization.CultureInfo.InvariantCulture); ContrastText.Text = (value.ColorAdjustment?.Contrast ?? 0D).ToString(System.Globalization.CultureInfo.InvariantCulture);
  RotationCombo.SelectedItem = value.RotationDegrees; FlipHorizontalCheck.IsChecked = value.FlipHorizontal; FlipVerticalCheck.IsChecked = value.FlipVertical;
  // Ccitt4 is the fallback, matching the combo's initial selection, so the shown default is the
  // same whether or not Load has run.
  TiffCheck.IsChecked = value.Tiff is not null; TiffCompressionCombo.SelectedItem = value.Tiff?.Compression ?? ImageTiffCompression.Ccitt4;
  TiffDpiXText.Text = value.Tiff?.DpiX?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""; TiffDpiYText.Text = value.Tiff?.DpiY?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
  WatermarkCheck.IsChecked = value.Watermark is not null;
  // Watermark fields take their values from a fresh ImageWatermarkOptions when none is set, so the
  // font, size, color and opacity boxes are never left blank.
  var watermark = value.Watermark ?? new ImageWatermarkOptions(); WatermarkText.Text = watermark.Text ?? ""; WatermarkImageText.Text = watermark.ImagePath ?? "";
  WatermarkFontText.Text = watermark.FontFamily; WatermarkSizeText.Text = watermark.FontSizePixels.ToString(System.Globalization.CultureInfo.InvariantCulture); WatermarkColorText.Text = watermark.Color; WatermarkOpacityText.Text = watermark.Opacity.ToString(System.Globalization.CultureInfo.InvariantCulture); WatermarkMarginText.Text = Format(watermark.MarginPixels); WatermarkWidthText.Text = Format(watermark.ImageWidthPixels); WatermarkPositionCombo.SelectedItem = watermark.Position;
  // Metadata null falls back to PreserveSupported and Preserve, the same values the combos start
  // with.
  MetadataCheck.IsChecked = value.Metadata is not null; ExifCombo.SelectedItem = value.Metadata?.Exif ?? ImageExifPolicy.PreserveSupported; IccCombo.SelectedItem = value.Metadata?.Icc ?? ImageIccPolicy.Preserve;
  WidthText.Text = Format(value.Width); HeightText.Text = Format(value.Height); LeftText.Text = Format(value.CropLeft); TopText.Text = Format(value.CropTop); CropWidthText.Text = Format(value.CropWidth); CropHeightText.Text = Format(value.CropHeight);
 }
 /// <summary>
 /// Returns null when EnabledCheck is off. Otherwise the sections are built from their checkboxes,
 /// and the first parse failure or validation failure throws, with no partial result returned.
 /// </summary>
 public ImageTransformOptions? Read()
 {
  // IsChecked is a nullable bool, so an indeterminate state counts as off, the same as false.
  if (EnabledCheck.IsChecked != true) { return null; }
  // Blank crop left or top becomes 0, while blank width, height, crop width and crop height stay
  // null. For example, empty LeftText with CropWidthText "200" gives CropLeft 0 and CropWidth 200.
  // Blank DPI boxes become null, and JPEG background text is trimmed.
  var value = new ImageTransformOptions { ColorAdjustment = ColorAdjustmentCheck.IsChecked == true ? new ImageColorAdjustmentOptions { Brightness = ParseColorNumber(BrightnessText), Contrast = ParseColorNumber(ContrastText) } : null, Tiff = TiffCheck.IsChecked == true ? new ImageTiffOptions { Compression = (ImageTiffCompression)TiffCompressionCombo.SelectedItem!, DpiX = string.IsNullOrWhiteSpace(TiffDpiXText.Text) ? null : ParseNumber(TiffDpiXText), DpiY = string.IsNullOrWhiteSpace(TiffDpiYText.Text) ? null : ParseNumber(TiffDpiYText) } : null, Watermark = ReadWatermark(), RotationDegrees = (int)RotationCombo.SelectedItem!, FlipHorizontal = FlipHorizontalCheck.IsChecked == true, FlipVertical = FlipVerticalCheck.IsChecked == true, JpegBackgroundColor = string.IsNullOrWhiteSpace(JpegBackgroundText.Text) ? null : JpegBackgroundText.Text.Trim(), Metadata = MetadataCheck.IsChecked == true ? new ImageMetadataOptions { Exif = (ImageExifPolicy)ExifCombo.SelectedItem!, Icc = (ImageIccPolicy)IccCombo.SelectedItem! } : null, Mode = (ImageResizeMode)ModeCombo.SelectedItem!, Width = Parse(WidthText), Height = Parse(HeightText), CropLeft = Parse(LeftText) ?? 0, CropTop = Parse(TopText) ?? 0, CropWidth = Parse(CropWidthText), CropHeight = Parse(CropHeightText) };
  // The object is returned only if Validate finishes without throwing. Any exception it raises
  // reaches the caller of Read.
  ImageTransform.Validate(value); return value;
 }
 /// <summary>
 /// Null becomes empty text, which Parse reads back as null, so optional sizes round-trip
 /// unchanged.
 /// </summary>
 private static string Format(int? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
 /// <summary>
 /// The watermark text keeps its spacing, but the image path, font and color are trimmed. Blank
 /// margin and width fall back to 18 and 144, while font size and opacity must parse or an
 /// exception is thrown.
 /// </summary>
 private ImageWatermarkOptions? ReadWatermark() => WatermarkCheck.IsChecked == true ? new ImageWatermarkOptions { Text = string.IsNullOrWhiteSpace(WatermarkText.Text) ? null : WatermarkText.Text, ImagePath = string.IsNullOrWhiteSpace(WatermarkImageText.Text) ? null : WatermarkImageText.Text.Trim(), FontFamily = WatermarkFontText.Text.Trim(), FontSizePixels = ParseNumber(WatermarkSizeText), Color = WatermarkColorText.Text.Trim(), Opacity = ParseNumber(WatermarkOpacityText), MarginPixels = Parse(WatermarkMarginText) ?? 18, ImageWidthPixels = Parse(WatermarkWidthText) ?? 144, Position = (PdfWatermarkPosition)WatermarkPositionCombo.SelectedItem! } : null;
 /// <summary>
 /// NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding spaces, such as
 /// " -12.5 ", but empty text fails and throws. This method checks no range.
 /// </summary>
 private static double ParseColorNumber(TextBox field) => double.TryParse(field.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : throw new ArgumentException(UiText.T("亮度和对比度须填写-100～100的有效数值。"));
 /// <summary>
 /// Parses the same way as ParseColorNumber, so blank input throws instead of giving a default.
 /// </summary>
 private static double ParseNumber(TextBox field) => double.TryParse(field.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : throw new ArgumentException(UiText.T("水印字号和透明度须填写有效数字。"));
 /// <summary>
 /// Blank text means unset (null). NumberStyles.Integer allows surrounding spaces and a sign, so "
 /// 40 " gives 40, while "12.5" or "1,000" throws.
 /// </summary>
 private static int? Parse(TextBox field) => string.IsNullOrWhiteSpace(field.Text) ? null : int.TryParse(field.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : throw new ArgumentException(UiText.T("图片尺寸与裁切须填写整数像素。"));
}
