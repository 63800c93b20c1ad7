/*
 * Builds and drives a WPF panel that edits one pipeline step's ConversionTaskSpec. The constructor
 * creates an Expander for each group of generic fields, plus Excel and split sections and one
 * option sub-editor per Expander, registering the simple controls in _controls by field name. Load
 * pushes spec values into those controls and sub-editors, then enables only the groups the step's
 * operation uses. Apply reads everything back, writes null for any option whose group is disabled,
 * and returns a new spec after calling ToRequest on it. Load must run first: a new Expander is
 * enabled by default, so Apply before Load would read every sub-editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class PipelineParameterEditor : StackPanel
{
    /// <summary>
    /// Field name to input control, compared ordinally. Dictionary.Add throws on a repeated key, so
    /// names from PipelineStepParameters.Fields must not clash with each other or with the Excel
    /// and Split names added here. Set, Get and Control all index this map and throw
    /// KeyNotFoundException for an unregistered name.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _controls = new(StringComparer.Ordinal);
    /// <summary>
    /// Inner panels nested under the Excel and split Expanders after their enable checkbox. Their
    /// IsEnabled follows that checkbox, so the detail fields grey out while the override is off.
    /// </summary>
    private readonly StackPanel _excelFields = new(), _splitFields = new();
    /// <summary>
    /// Option sub-editors, each hosted as the Content of one Expander below. Load and Apply talk to
    /// them only through their Load and Read methods.
    /// </summary>
    private readonly WatermarkOptionsEditor _watermark = new();
    private readonly BookmarkOptionsEditor _bookmarks = new();
    private readonly CropOptionsEditor _crop = new();
    private readonly ImageTransformOptionsEditor _imageTransform = new();
    private readonly PerPageOcrOptionsEditor _perPageOcr = new();
    private readonly DocxImageOptionsEditor _docxImages = new();
    private readonly DocxFormattingOptionsEditor _docxFormatting = new();
    private readonly DocxReadingOptionsEditor _docxReading = new();
    private readonly ManualTableOptionsEditor _manualTables = new();
    private readonly NUpOptionsEditor _nup = new();
    private readonly ImageJpegTargetOptionsEditor _jpegTarget = new();
    private readonly ImageStitchOptionsEditor _stitch = new();
    private readonly ImageContactSheetOptionsEditor _contactSheet = new();
    private readonly PdfAttachmentImportOptionsEditor _attachmentImport = new();
    private readonly PdfRegionImageOptionsEditor _regionImage = new();
    private readonly PdfTiffOptionsEditor _pdfTiff = new();
    private readonly PdfFormFlattenOptionsEditor _formFlatten = new();
    private readonly PdfFormFillOptionsEditor _formFill = new();
    private readonly PdfAnnotationOptionsEditor _annotations = new();
    private readonly PdfRasterRedactionOptionsEditor _redaction = new();
    private readonly PdfMetadataOptionsEditor _metadata = new();
    /// <summary>
    /// Expanders kept as fields because Load toggles their IsEnabled per operation and Apply checks
    /// that flag to decide whether to read the matching sub-editor. The generic group Expanders
    /// made in the loop are not stored and are never toggled.
    /// </summary>
    private readonly Expander _excelGroup, _splitGroup, _watermarkGroup, _bookmarkGroup, _cropGroup,
        _imageTransformGroup, _perPageOcrGroup, _docxImageGroup, _docxFormattingGroup, _docxReadingGroup,
        _manualTableGroup, _nupGroup, _jpegTargetGroup, _stitchGroup, _contactSheetGroup,
        _attachmentImportGroup, _regionImageGroup, _pdfTiffGroup, _formFlattenGroup, _formFillGroup,
        _annotationsGroup, _redactionGroup, _metadataGroup;

    public PipelineParameterEditor()
    {
        // Skips fields whose Group equals the UiText.T("基础") label. GroupBy keeps the order in
        // which each group first appears, so the Expanders follow the order of Fields.
        foreach (var group in PipelineStepParameters.Fields.Where(field => field.Group != UiText.T("基础")).GroupBy(field => field.Group))
        {
            var panel = new StackPanel();
            Children.Add(new Expander { Header = group.Key, Content = panel, Margin = new Thickness(0, 5, 0, 0) });
            // Each field's declared ValueType picks its control in AddField: bool gives a
            // CheckBox, an enum gives a ComboBox, and any other type gives a TextBox.
            foreach (var field in group) AddField(panel, field.Name, field.Label, field.ValueType);
        }

        var excelPanel = new StackPanel();
        _excelGroup = new Expander
        {
            Header = UiText.T("Excel打印（只用于Excel转PDF或图片）"), Content = excelPanel, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_excelGroup);
        // Passing nullable false makes this a two-state CheckBox. Only IsChecked == true enables
        // the Excel detail fields below.
        AddField(excelPanel, "ExcelEnabled", UiText.T("覆盖本步骤的Excel打印设置"), typeof(bool), false);
        excelPanel.Children.Add(_excelFields);
        // The only multiline field, with AcceptsReturn and a taller minimum height, so worksheet
        // names can be typed one per line.
        AddField(_excelFields, "ExcelWorksheets", UiText.T("工作表名称（每行一个；留空为全部）"), typeof(string), true, true);
        AddField(_excelFields, "ExcelPrintArea", UiText.T("打印区域（如A1:D8）"), typeof(string));
        AddField(_excelFields, "ExcelOrientation", UiText.T("打印方向"), typeof(ExcelPrintOrientation));
        AddField(_excelFields, "ExcelFitToOnePageWide", UiText.T("缩放为一页宽"), typeof(bool), false);

        var splitPanel = new StackPanel();
        _splitGroup = new Expander
        {
            Header = UiText.T("PDF拆分规则"), Content = splitPanel, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_splitGroup);
        // Two-state like ExcelEnabled. A Click handler added after the split fields ties
        // _splitFields.IsEnabled to this box, but only for user clicks.
        AddField(splitPanel, "SplitEnabled", UiText.T("使用分组拆分规则"), typeof(bool), false);
        splitPanel.Children.Add(_splitFields);
        AddField(_splitFields, "SplitMode", UiText.T("拆分方式"), typeof(PdfSplitMode));
        // Numeric settings are declared as string, so they get plain TextBoxes, and Get turns an
        // empty box into null.
        AddField(_splitFields, "SplitPagesPerPart", UiText.T("每份页数"), typeof(string));
        AddField(_splitFields, "SplitTargetBytes", UiText.T("每份目标大小（字节）"), typeof(string));
        ((CheckBox)_controls["ExcelEnabled"]).Click += (_, _) => _excelFields.IsEnabled = ((CheckBox)_controls["ExcelEnabled"]).IsChecked == true;
        ((CheckBox)_controls["SplitEnabled"]).Click += (_, _) => _splitFields.IsEnabled = ((CheckBox)_controls["SplitEnabled"]).IsChecked == true;
        // From here on each sub-editor is wrapped in its own Expander and appended in a fixed
        // order. That order is the on-screen order only, since Load and Apply reach the editors by
        // field.
        _watermarkGroup = new Expander
        {
            Header = UiText.T("文字与图片水印"), Content = _watermark, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_watermarkGroup);
        _bookmarkGroup = new Expander
        {
            Header = UiText.T("本地PDF书签"), Content = _bookmarks, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_bookmarkGroup);
        _cropGroup = new Expander
        {
            Header = UiText.T("裁切可见页面边界"), Content = _crop, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_cropGroup);
        _imageTransformGroup = new Expander
        {
            Header = UiText.T("图片尺寸与裁切"), Content = _imageTransform, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_imageTransformGroup);
        _perPageOcrGroup = new Expander
        {
            Header = UiText.T("逐页OCR与选页重跑"), Content = _perPageOcr, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_perPageOcrGroup);
        _docxImageGroup = new Expander
        {
            Header = UiText.T("DOCX明确图片策略"), Content = _docxImages, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_docxImageGroup);
        _docxFormattingGroup = new Expander
        {
            Header = UiText.T("DOCX明确字体和段落"), Content = _docxFormatting, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_docxFormattingGroup);
        _docxReadingGroup = new Expander
        {
            Header = UiText.T("DOCX明确阅读区域"), Content = _docxReading, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_docxReadingGroup);
        _manualTableGroup = new Expander
        {
            Header = UiText.T("人工PDF表格区域"), Content = _manualTables, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_manualTableGroup);
        // N-up layout options, enabled only for NUpPdf.
        _nupGroup = new Expander { Header = UiText.T("PDF多页拼版"), Content = _nup, Margin = new Thickness(0, 5, 0, 0) };
        Children.Add(_nupGroup);
        _jpegTargetGroup = new Expander
        {
            Header = UiText.T("JPEG目标体积（免费参数）"), Content = _jpegTarget, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_jpegTargetGroup);
        // The stitch and contact-sheet groups are enabled through the Supports predicates of their
        // builders rather than a single operation check.
        _stitchGroup = new Expander { Header = UiText.T("图片拼接（收费）"), Content = _stitch, Margin = new Thickness(0, 5, 0, 0) };
        Children.Add(_stitchGroup);
        _contactSheetGroup = new Expander
        {
            Header = UiText.T("图片联系表（收费）"), Content = _contactSheet, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_contactSheetGroup);
        _attachmentImportGroup = new Expander
        {
            Header = UiText.T("PDF明确选择附件导入"), Content = _attachmentImport, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_attachmentImportGroup);
        _regionImageGroup = new Expander
        {
            Header = UiText.T("PDF指定区域图片"), Content = _regionImage, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_regionImageGroup);
        _pdfTiffGroup = new Expander { Header = UiText.T("PDF多页TIFF"), Content = _pdfTiff, Margin = new Thickness(0, 5, 0, 0) };
        Children.Add(_pdfTiffGroup);
        _formFlattenGroup = new Expander
        {
            Header = UiText.T("PDF表单扁平化"), Content = _formFlatten, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_formFlattenGroup);
        _formFillGroup = new Expander
        {
            Header = UiText.T("PDF表单填写"), Content = _formFill, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_formFillGroup);
        _annotationsGroup = new Expander
        {
            Header = UiText.T("PDF高亮与文字备注"), Content = _annotations, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_annotationsGroup);
        _redactionGroup = new Expander
        {
            Header = UiText.T("PDF区域栅格遮盖"), Content = _redaction, Margin = new Thickness(0, 5, 0, 0)
        };
        Children.Add(_redactionGroup);
        _metadataGroup = new Expander { Header = UiText.T("PDF元数据"), Content = _metadata, Margin = new Thickness(0, 5, 0, 0) };
        Children.Add(_metadataGroup);
    }
    /// <summary>
    /// Gives callers direct access to a registered control by field name and throws for an unknown
    /// name.
    /// </summary>
    public FrameworkElement Control(string name) => _controls[name];
    public void Load(ConversionTaskSpec spec)
    {
        // Values supplies name/value strings for the spec. Keys without a registered control are
        // skipped, so any extra values do not throw in Set.
        foreach (var pair in PipelineStepParameters.Values(spec))
            if (_controls.ContainsKey(pair.Key)) Set(pair.Key, pair.Value);
        // The parse result is ignored. When spec.Operation does not parse, operation keeps the
        // enum's default value, and every enable flag below is computed from that value.
        Enum.TryParse<ConversionOperation>(spec.Operation, out var operation);
        // The Excel overrides apply to ExcelToPdf and the three Xls image outputs (Png, Jpg, Bmp)
        // only.
        _excelGroup.IsEnabled = operation is ConversionOperation.ExcelToPdf or ConversionOperation.XlsToPng or ConversionOperation.XlsToJpg or ConversionOperation.XlsToBmp;
        _splitGroup.IsEnabled = operation == ConversionOperation.BurstPdf;
        _watermarkGroup.IsEnabled = operation is ConversionOperation.WatermarkPdf or ConversionOperation.NumberPdfPages;
        // The same editor serves page numbering. For NumberPdfPages the header changes and
        // SetNumberingMode is called before Load, so the editor is in the right mode when it reads
        // the options.
        _watermarkGroup.Header = operation == ConversionOperation.NumberPdfPages ? UiText.T("页码样式与起始编号") : UiText.T("文字与图片水印");
        _watermark.SetNumberingMode(operation == ConversionOperation.NumberPdfPages);
        // Every sub-editor is loaded whether or not its group is enabled. Disabled groups still
        // show the spec's stored values, but Apply will write null for them.
        _watermark.Load(spec.PdfWatermarkOptions);
        _bookmarkGroup.IsEnabled = operation == ConversionOperation.EditPdfBookmarks;
        _bookmarks.Load(spec.PdfBookmarkOptions);
        _cropGroup.IsEnabled = operation == ConversionOperation.CropPdfMargins;
        _crop.Load(spec.PdfCropOptions);
        // The enable decision for this and several later groups belongs to a Supports method in
        // Core, so adding an operation there enables the group here without changes.
        _imageTransformGroup.IsEnabled = ImageTransform.Supports(operation);
        _imageTransform.Load(spec.ImageTransformOptions);
        _perPageOcrGroup.IsEnabled = PerPageOcrPolicy.Supports(operation);
        _perPageOcr.Load(spec.PerPageOcrOptions);
        _manualTableGroup.IsEnabled = PdfManualTableExtractor.Supports(operation);
        _manualTables.Load(spec.PdfManualTableOptions);
        _docxReadingGroup.IsEnabled = PdfDocxReadingPolicy.Supports(operation);
        _docxReading.Load(spec.PdfDocxReadingOptions);
        _docxFormattingGroup.IsEnabled = DocxFormattingPolicy.Supports(operation);
        _docxFormatting.Load(spec.DocxFormattingOptions);
        _docxImageGroup.IsEnabled = DocxImagePolicy.Supports(operation);
        _docxImages.Load(spec.DocxImageOptions);
        _nupGroup.IsEnabled = operation == ConversionOperation.NUpPdf;
        _nup.Load(spec.PdfNUpOptions);
        _jpegTargetGroup.IsEnabled = operation == ConversionOperation.ImageToJpg;
        _jpegTarget.Load(spec.ImageJpegTargetOptions);
        _stitchGroup.IsEnabled = ImageStitchBuilder.Supports(operation);
        _stitch.Load(spec.ImageStitchOptions);
        _contactSheetGroup.IsEnabled = ImageContactSheetBuilder.Supports(operation);
        _contactSheet.Load(spec.ImageContactSheetOptions);
        _attachmentImportGroup.IsEnabled = operation == ConversionOperation.ImportPdfAttachments;
        _attachmentImport.Load(spec.PdfAttachmentImportOptions);
        _regionImageGroup.IsEnabled = PdfRegionImageExporter.Supports(operation);
        _regionImage.Load(spec.PdfRegionImageOptions);
        _pdfTiffGroup.IsEnabled = operation == ConversionOperation.PdfToTiff;
        _pdfTiff.Load(spec.PdfTiffOptions);
        _formFlattenGroup.IsEnabled = operation == ConversionOperation.FlattenPdfForms;
        _formFlatten.Load(spec.PdfFormFlattenOptions);
        _formFillGroup.IsEnabled = operation == ConversionOperation.FillPdfForm;
        _formFill.Load(spec.PdfFormFillOptions);
        _annotationsGroup.IsEnabled = operation == ConversionOperation.AddPdfAnnotations;
        _annotations.Load(spec.PdfAnnotationOptions);
        _redactionGroup.IsEnabled = operation == ConversionOperation.RasterRedactPdf;
        _redaction.Load(spec.PdfRasterRedactionOptions);
        _metadataGroup.IsEnabled = operation == ConversionOperation.EditPdfMetadata;
        _metadata.Load(spec.PdfMetadataOptions);
        // Set changes IsChecked in code, which does not raise Click, so the inner panels are
        // synced here instead. Both false and null (indeterminate) disable them.
        _excelFields.IsEnabled = ((CheckBox)_controls["ExcelEnabled"]).IsChecked == true;
        _splitFields.IsEnabled = ((CheckBox)_controls["SplitEnabled"]).IsChecked == true;
    }
    /// <summary>
    /// Builds a new spec from the current UI and returns it. Any exception from
    /// PipelineStepParameters.Apply, from a sub-editor's Read, or from ToRequest propagates to the
    /// caller.
    /// </summary>
    public ConversionTaskSpec Apply(ConversionTaskSpec spec)
    {
        // Every registered control is read through Get into a name-to-value map. The spec returned
        // by PipelineStepParameters.Apply is then serialized to a JsonObject so that each option
        // property can be replaced by its JSON name.
        var node = JsonSerializer.SerializeToNode(
            PipelineStepParameters.Apply(spec, _controls.Keys.ToDictionary(key => key, Get, StringComparer.Ordinal)),
            DesktopTaskImport.JsonOptions)!.AsObject();
        // A disabled group serializes null, which clears that option in the result even if the
        // input spec had it set. The string keys must match the names JsonOptions produces, or the
        // indexer adds a new key instead of replacing the existing option.
        node["pdfWatermarkOptions"] = JsonSerializer.SerializeToNode(_watermarkGroup.IsEnabled ? _watermark.Read() : null, DesktopTaskImport.JsonOptions);
        node["pdfBookmarkOptions"] = JsonSerializer.SerializeToNode(_bookmarkGroup.IsEnabled ? _bookmarks.Read() : null, DesktopTaskImport.JsonOptions);
        node["pdfCropOptions"] = JsonSerializer.SerializeToNode(_cropGroup.IsEnabled ? _crop.Read() : null, DesktopTaskImport.JsonOptions);
        node["imageTransformOptions"] = JsonSerializer.SerializeToNode(_imageTransformGroup.IsEnabled ? _imageTransform.Read() : null, DesktopTaskImport.JsonOptions);
        node["perPageOcrOptions"] = JsonSerializer.SerializeToNode(_perPageOcrGroup.IsEnabled ? _perPageOcr.Read() : null, DesktopTaskImport.JsonOptions);
        node["docxImageOptions"] = JsonSerializer.SerializeToNode(_docxImageGroup.IsEnabled ? _docxImages.Read() : null, DesktopTaskImport.JsonOptions);
        node["docxFormattingOptions"] = JsonSerializer.SerializeToNode(_docxFormattingGroup.IsEnabled ? _docxFormatting.Read() : null, DesktopTaskImport.JsonOptions);
        // Some editors are read in a stricter mode here (requireConfirmation),
        // so an enabled group whose input is incomplete makes Apply throw instead of saving
        // partial options.
        node["pdfDocxReadingOptions"] = JsonSerializer.SerializeToNode(_docxReadingGroup.IsEnabled ? _docxReading.Read(requireConfirmation: true) : null, DesktopTaskImport.JsonOptions);
        // Manual table regions are read without requireConfirmation, unlike the reading-area
        // editor above.
        node["pdfManualTableOptions"] = JsonSerializer.SerializeToNode(_manualTableGroup.IsEnabled ? _manualTables.Read() : null, DesktopTaskImport.JsonOptions);
        node["pdfNUpOptions"] = JsonSerializer.SerializeToNode(_nupGroup.IsEnabled ? _nup.Read() : null, DesktopTaskImport.JsonOptions);
        node["imageJpegTargetOptions"] = JsonSerializer.SerializeToNode(_jpegTargetGroup.IsEnabled ? _jpegTarget.Read() : null, DesktopTaskImport.JsonOptions);
        node["imageStitchOptions"] = JsonSerializer.SerializeToNode(_stitchGroup.IsEnabled ? _stitch.Read() : null, DesktopTaskImport.JsonOptions);
        node["imageContactSheetOptions"] = JsonSerializer.SerializeToNode(_contactSheetGroup.IsEnabled ? _contactSheet.Read() : null, DesktopTaskImport.JsonOptions);
        // Attachment import, region image and raster redaction also use the stricter read.
        node["pdfAttachmentImportOptions"] = JsonSerializer.SerializeToNode(_attachmentImportGroup.IsEnabled ? _attachmentImport.Read(requireConfirmation: true) : null, DesktopTaskImport.JsonOptions);
        node["pdfRegionImageOptions"] = JsonSerializer.SerializeToNode(_regionImageGroup.IsEnabled ? _regionImage.Read(requireConfirmation: true) : null, DesktopTaskImport.JsonOptions);
        node["pdfTiffOptions"] = JsonSerializer.SerializeToNode(_pdfTiffGroup.IsEnabled ? _pdfTiff.Read() : null, DesktopTaskImport.JsonOptions);
        node["pdfFormFlattenOptions"] = JsonSerializer.SerializeToNode(_formFlattenGroup.IsEnabled ? _formFlatten.Read() : null, DesktopTaskImport.JsonOptions);
        node["pdfFormFillOptions"] = JsonSerializer.SerializeToNode(_formFillGroup.IsEnabled ? _formFill.Read() : null, DesktopTaskImport.JsonOptions);
        node["pdfAnnotationOptions"] = JsonSerializer.SerializeToNode(_annotationsGroup.IsEnabled ? _annotations.Read() : null, DesktopTaskImport.JsonOptions);
        node["pdfRasterRedactionOptions"] = JsonSerializer.SerializeToNode(_redactionGroup.IsEnabled ? _redaction.Read(requireConfirmation: true) : null, DesktopTaskImport.JsonOptions);
        node["pdfMetadataOptions"] = JsonSerializer.SerializeToNode(_metadataGroup.IsEnabled ? _metadata.Read() : null, DesktopTaskImport.JsonOptions);
        // Deserializing the edited node yields a fresh ConversionTaskSpec instance, and that
        // instance is the one returned.
        var updated = JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(), DesktopTaskImport.JsonOptions)!;
        // ToRequest is called with an empty input list, the temp directory and null, and its
        // result is discarded. Its only effect here is that any exception it raises for the new
        // spec stops Apply before returning.
        updated.ToRequest([], Path.GetTempPath(), null);
        return updated;
    }
    /// <summary>
    /// Converts a string back into control state. A TextBox shows null as empty text. A CheckBox
    /// maps blank text to null (indeterminate) and otherwise uses bool.Parse, which throws unless
    /// the text is "True" or "False" in any case.
    /// </summary>
    public void Set(string name, string value)
    {
        switch (_controls[name])
        {
            case TextBox text: text.Text = value ?? ""; break;
            case CheckBox check: check.IsChecked = string.IsNullOrWhiteSpace(value) ? null : bool.Parse(value); break;
            // Single throws unless exactly one Choice matches. For example, "Landscape" matches
            // the entry whose Value is that enum name, and a blank value matches the leading entry
            // whose Value is null.
            case ComboBox combo: combo.SelectedItem = combo.Items.OfType<Choice>().Single(item => item.Value == value || (string.IsNullOrWhiteSpace(value) && item.Value is null)); break;
        }
    }
    /// <summary>
    /// The inverse of Set. Blank text becomes null, and a CheckBox yields "True", "False" or null
    /// via bool.ToString, which bool.Parse in Set reads back. A ComboBox yields the selected
    /// Choice's Value, which is null for the default entry.
    /// </summary>
    public string? Get(string name) => _controls[name] switch
    {
        TextBox text => string.IsNullOrWhiteSpace(text.Text) ? null : text.Text, CheckBox check => check.IsChecked?.ToString(), ComboBox combo => (combo.SelectedItem as Choice)?.Value,
        _ => throw new InvalidOperationException("Unknown step editor.")
    };
    /// <summary>
    /// Creates the control for one field, adds it to the panel and registers it under name.
    /// nullable only affects CheckBoxes (three-state when true), and multiline only affects
    /// TextBoxes.
    /// </summary>
    private void AddField(StackPanel panel, string name, string label, Type type, bool nullable = true, bool multiline = false)
    {
        FrameworkElement control;
        // A CheckBox carries its label as Content, so only non-bool fields get a separate
        // TextBlock caption above the control.
        if (type == typeof(bool)) control = new CheckBox { Content = label, IsThreeState = nullable, Margin = new Thickness(0, 4, 0, 4) };
        else
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 5, 0, 2) });
            if (type.IsEnum)
            {
                // The leading Choice has a null Value and stands for "use the default". Each enum
                // member is stored by its ToString name, which is the string Set compares against
                // and Get returns.
                var choices = new List<Choice> { new(null, UiText.T("默认")) }; foreach (var value in Enum.GetValues(type)) choices.Add(new(value.ToString(), Label(value)));
                // SelectedIndex 0 starts every ComboBox on the null-valued default entry.
                control = new ComboBox { ItemsSource = choices, DisplayMemberPath = nameof(Choice.Label), SelectedIndex = 0 };
            }
            else control = new TextBox { AcceptsReturn = multiline, MinHeight = multiline ? 55 : 25, TextWrapping = TextWrapping.Wrap, ToolTip = UiText.T("留空使用默认值") };
        }
        _controls.Add(name, control); panel.Children.Add(control);
    }
    /// <summary>
    /// Display text for enum members. Excel orientation and split mode members get texts written
    /// here, and all other enum values fall through to UiLabels.EnumValue.
    /// </summary>
    private static string Label(object value) => value switch
    {
        ExcelPrintOrientation.Preserve => UiText.T("保留原方向"),
        ExcelPrintOrientation.Portrait => UiText.T("纵向"),
        ExcelPrintOrientation.Landscape => UiText.T("横向"),
        PdfSplitMode.PerPage => UiText.T("每N页"),
        PdfSplitMode.Bookmark => UiText.T("顶层书签"),
        PdfSplitMode.Size => UiText.T("目标文件大小"),
        _ => UiLabels.EnumValue(value)
    };
    /// <summary>
    /// One ComboBox entry. Value is what Get and Set exchange and is null for the default entry.
    /// Label is what DisplayMemberPath shows.
    /// </summary>
    private sealed record Choice(string? Value, string Label);
}
