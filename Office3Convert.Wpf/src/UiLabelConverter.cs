/*
 * Turns values shown in the WPF interface into display labels. UiLabelConverter hands every bound
 * value to EnumValue. EnumValue picks a label by the value's runtime type. It sends operations,
 * OCR review states and capability states on to Operation, ReviewState and CapabilityState, and
 * sends strings to Status. The other helpers are called directly with a stage name, an operation,
 * an import issue, a capability id or an OCR review entry. Nothing keeps state, so the calls can
 * run in any order. Most labels go through Core.UiText.T, but a few engine and paper names are
 * returned as fixed literals.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Office3Convert.Wpf;

/// <summary>
/// A one-way converter: ConvertBack returns Binding.DoNothing, so two-way bindings never write a
/// label back to the source.
/// </summary>
public sealed class UiLabelConverter : IValueConverter
{
    /// <summary>
    /// Ignores targetType, parameter and culture, so the same value gives the same text wherever it
    /// is bound. The result is always a string from EnumValue: a boxed ConversionOperation gets its
    /// operation label, a string such as "Done" goes through Status, and a null source value
    /// becomes an empty string rather than null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        UiLabels.EnumValue(value);
    /// <summary>
    /// Every argument is ignored. The returned Binding.DoNothing tells WPF to leave the source
    /// property unchanged whatever the user types.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>
/// Stateless label lookups, each one a single switch with its own fallback. Unknown operations and
/// review states show their enum name, an unknown capability state gets a generic label, unknown
/// statuses and import issue codes show the raw text, and a null stage gets the processing label.
/// The three OutputPathPolicy labels also appear in Status under the enum member names as strings,
/// so the enum value and its name string show the same text.
/// </summary>
public static class UiLabels
{
    /// <summary>
    /// Each listed member maps to a Chinese label passed through Core.UiText.T; for example,
    /// MergePdf goes to T of "PDF 合并". The discard arm skips T and returns operation.ToString(). A
    /// member with no arm shows its enum name, and a cast number that is no defined member, such as
    /// (ConversionOperation)999, shows "999". Adding a member to the enum without an arm here
    /// therefore shows the raw English identifier. EnumValue also calls this method for boxed
    /// operation values.
    /// </summary>
    public static string Operation(Core.ConversionOperation operation) => operation switch
    {
        Core.ConversionOperation.MergePdf => Core.UiText.T("PDF 合并"),
        Core.ConversionOperation.BurstPdf => Core.UiText.T("PDF 按页拆分"),
        Core.ConversionOperation.ExtractPages => Core.UiText.T("PDF 提取指定页"),
        Core.ConversionOperation.ComparePdf => Core.UiText.T("PDF 文字与视觉差异比较"),
        Core.ConversionOperation.NUpPdf => Core.UiText.T("PDF 多页拼版"),
        Core.ConversionOperation.CropPdfMargins => Core.UiText.T("PDF 手动裁白边"),
        Core.ConversionOperation.ImportPdfAttachments => Core.UiText.T("PDF 导入明确选择的附件"),
        Core.ConversionOperation.PdfRegionToPng => Core.UiText.T("PDF 指定区域导出PNG"),
        Core.ConversionOperation.PdfRegionToJpg => Core.UiText.T("PDF 指定区域导出JPEG"),
        Core.ConversionOperation.PdfToTiff => Core.UiText.T("PDF 导出多页TIFF"),
        Core.ConversionOperation.FlattenPdfForms => Core.UiText.T("PDF 受支持表单扁平化"),
        Core.ConversionOperation.AddPdfAnnotations => Core.UiText.T("PDF 添加高亮与文字备注"),
        Core.ConversionOperation.FillPdfForm => Core.UiText.T("PDF 文本与复选框表单填写"),
        Core.ConversionOperation.RasterRedactPdf => Core.UiText.T("PDF 区域栅格遮盖"),
        Core.ConversionOperation.EditPdfMetadata => Core.UiText.T("PDF 元数据编辑"),
        Core.ConversionOperation.EditPdfBookmarks => Core.UiText.T("PDF 书签编辑"),
        Core.ConversionOperation.NumberPdfPages => Core.UiText.T("PDF 页码与连续编号"),
        Core.ConversionOperation.ComposePdfPages => Core.UiText.T("PDF 跨文件页面编排"),
        Core.ConversionOperation.OrganizePdfPages => Core.UiText.T("PDF 整理页序及旋转"),
        Core.ConversionOperation.EncryptPdf => Core.UiText.T("PDF 加密"),
        Core.ConversionOperation.DecryptPdf => Core.UiText.T("PDF 解密"),
        Core.ConversionOperation.CompressPdf => Core.UiText.T("PDF 压缩（栅格化）"),
        Core.ConversionOperation.OptimizePdf => Core.UiText.T("PDF 优化（重写结构）"),
        Core.ConversionOperation.CleanPdfPages => Core.UiText.T("PDF 删除空白页"),
        Core.ConversionOperation.CreatePdfTableOfContents => Core.UiText.T("PDF 可点击目录页生成"),
        Core.ConversionOperation.EditPdfPageLabels => Core.UiText.T("PDF 逻辑页标签编辑"),
        Core.ConversionOperation.ExtractPdfAttachments => Core.UiText.T("PDF 导出所选附件"),
        Core.ConversionOperation.ExtractPdfImages => Core.UiText.T("PDF 提取图片"),
        Core.ConversionOperation.ExtractPdfTables => Core.UiText.T("PDF 提取表格"),
        Core.ConversionOperation.RotatePdfPages => Core.UiText.T("PDF 旋转页面"),
        Core.ConversionOperation.DeletePdfPages => Core.UiText.T("PDF 删除指定页"),
        Core.ConversionOperation.WatermarkPdf => Core.UiText.T("PDF 添加水印"),
        Core.ConversionOperation.PdfToPng => Core.UiText.T("PDF 转 PNG 图片"),
        Core.ConversionOperation.PdfToJpg => Core.UiText.T("PDF 转 JPG 图片"),
        Core.ConversionOperation.PdfToText => Core.UiText.T("PDF 提取文本"),
        Core.ConversionOperation.PdfOcrText => Core.UiText.T("PDF OCR 转文本"),
        Core.ConversionOperation.PdfOcrSearchablePdf => Core.UiText.T("PDF OCR 生成可搜索 PDF"),
        Core.ConversionOperation.PdfOcrDocx => Core.UiText.T("PDF OCR 转 Word DOCX"),
        Core.ConversionOperation.ImageOcrText => Core.UiText.T("图片 OCR 转文本"),
        Core.ConversionOperation.ImageOcrSearchablePdf => Core.UiText.T("图片 OCR 生成可搜索 PDF"),
        Core.ConversionOperation.PdfToDocx => Core.UiText.T("PDF 转 Word DOCX"),
        Core.ConversionOperation.PdfToLegacyDoc => Core.UiText.T("旧工具 PDF 转 DOC（RTF 兼容）"),
        Core.ConversionOperation.PdfToDoc => Core.UiText.T("PDF 转 Word DOC（二进制，需要 Word）"),
        Core.ConversionOperation.PdfToXls => Core.UiText.T("PDF 转 Excel XLS（需要 Excel）"),
        Core.ConversionOperation.WordToTxt => Core.UiText.T("Word 转文本 TXT"),
        Core.ConversionOperation.WordToRtf => Core.UiText.T("Word 转 RTF"),
        Core.ConversionOperation.ExcelToText => Core.UiText.T("Excel 全部工作表转文本 TXT"),
        Core.ConversionOperation.ExcelToRtf => Core.UiText.T("Excel 转 RTF 表格"),
        Core.ConversionOperation.PowerPointToText => Core.UiText.T("PowerPoint 转文本 TXT"),
        Core.ConversionOperation.PowerPointNotesToText => Core.UiText.T("PowerPoint 演讲者备注转 TXT"),
        Core.ConversionOperation.PowerPointToRtf => Core.UiText.T("PowerPoint 转 RTF 文本和表格"),
        Core.ConversionOperation.DocToPng => Core.UiText.T("Word 转 PNG 图片"),
        Core.ConversionOperation.DocToJpg => Core.UiText.T("Word 转 JPG 图片"),
        Core.ConversionOperation.DocToBmp => Core.UiText.T("Word 转 BMP 图片"),
        Core.ConversionOperation.XlsToPng => Core.UiText.T("Excel 转 PNG 图片"),
        Core.ConversionOperation.XlsToJpg => Core.UiText.T("Excel 转 JPG 图片"),
        Core.ConversionOperation.XlsToBmp => Core.UiText.T("Excel 转 BMP 图片"),
        Core.ConversionOperation.PptToPng => Core.UiText.T("PowerPoint 转 PNG 图片"),
        Core.ConversionOperation.PptToJpg => Core.UiText.T("PowerPoint 转 JPG 图片"),
        Core.ConversionOperation.PptToBmp => Core.UiText.T("PowerPoint 转 BMP 图片"),
        Core.ConversionOperation.PdfToXlsx => Core.UiText.T("PDF 转 Excel XLSX"),
        Core.ConversionOperation.PdfToSwf => Core.UiText.T("PDF 转 SWF"),
        Core.ConversionOperation.WordToPdf => Core.UiText.T("Word 转 PDF"),
        Core.ConversionOperation.WordToHtml => Core.UiText.T("Word 转 HTML"),
        Core.ConversionOperation.ExcelToPdf => Core.UiText.T("Excel 转 PDF"),
        Core.ConversionOperation.ExcelToHtml => Core.UiText.T("Excel 转 HTML"),
        Core.ConversionOperation.PowerPointToPdf => Core.UiText.T("PowerPoint 转 PDF"),
        Core.ConversionOperation.ImageToPng => Core.UiText.T("图片转 PNG"),
        Core.ConversionOperation.ImageToJpg => Core.UiText.T("图片转 JPG"),
        Core.ConversionOperation.ImageToBmp => Core.UiText.T("图片转 BMP"),
        Core.ConversionOperation.ImageToTiff => Core.UiText.T("图片转 TIFF"),
        Core.ConversionOperation.ImageTiffAssembly => Core.UiText.T("多张图片合成多页 TIFF"),
        Core.ConversionOperation.ImagesToPdf => Core.UiText.T("图片合并 PDF"),
        _ => operation.ToString()
    };

    /// <summary>
    /// Order matters: the enum constant patterns are tried before the string case, and a string is
    /// only treated as a status word. Any other value falls back to ToString, and null becomes an
    /// empty string.
    /// </summary>
    public static string EnumValue(object? value) => value switch
    {
        Core.ConversionOperation operation => Operation(operation),
        Core.OutputPathPolicy.UniqueName => Core.UiText.T("自动使用不重名文件名"),
        Core.OutputPathPolicy.Overwrite => Core.UiText.T("覆盖同名输出"),
        Core.OutputPathPolicy.SkipExisting => Core.UiText.T("跳过已有输出"),
        Core.DocxLayoutMode.Compatibility => Core.UiText.T("可编辑段落"),
        Core.DocxLayoutMode.Visual => Core.UiText.T("固定版面"),
        Core.OcrEnginePreference.Auto => Core.UiText.T("自动选择"),
        Core.OcrEnginePreference.Tesseract => "Tesseract OCR",
        Core.OcrEnginePreference.Windows => "Windows OCR",
        Core.OcrEngineKind.Tesseract => "Tesseract OCR",
        Core.OcrEngineKind.Windows => "Windows OCR",
        Core.OcrPreprocessingMode.None => Core.UiText.T("不预处理"),
        Core.OcrPreprocessingMode.Archive => Core.UiText.T("方向识别与纠偏"),
        Core.OcrPdfMode.PreserveOriginal => Core.UiText.T("保留原始页面并添加文字层"),
        Core.OcrPdfMode.RasterizeAll => Core.UiText.T("全部页面栅格化"),
        Core.OcrBlankPagePolicy.Keep => Core.UiText.T("保留空白页"),
        Core.OcrBlankPagePolicy.RemoveConfirmed => Core.UiText.T("删除确认的空白页"),
        Core.OcrQualityPolicy.ReportOnly => Core.UiText.T("仅报告识别质量"),
        Core.OcrQualityPolicy.RequireConfidence => Core.UiText.T("低于阈值时报告失败"),
        Core.OcrReviewState state => ReviewState(state),
        Core.CapabilityState state => CapabilityState(state),
        Core.ImagePdfPaperSize.A4 => "A4",
        Core.ImagePdfPaperSize.A3 => "A3",
        Core.ImagePdfPaperSize.Letter => Core.UiText.T("Letter（美式信纸）"),
        Core.ImagePdfPaperSize.Legal => Core.UiText.T("Legal（美式法律用纸）"),
        Core.ImagePdfPaperSize.FitImage => Core.UiText.T("原图尺寸（按图片 DPI）"),
        Core.ImagePdfOrientation.Automatic => Core.UiText.T("自动（按图片选择）"),
        Core.ImagePdfOrientation.Portrait => Core.UiText.T("纵向"),
        Core.ImagePdfOrientation.Landscape => Core.UiText.T("横向"),
        string text => Status(text),
        _ => value?.ToString() ?? string.Empty
    };

    /// <summary>
    /// Several raw words map to the same label, e.g. "Queued" and "Waiting" both show as waiting;
    /// unknown words pass through, and null becomes empty.
    /// </summary>
    public static string Status(string? value) => value switch
    {
        "Queued" or "Waiting" => Core.UiText.T("等待"),
        "Missing" => Core.UiText.T("文件缺失"),
        "Ready" => Core.UiText.T("就绪"),
        "Running" => Core.UiText.T("运行中"),
        "Done" or "Completed" => Core.UiText.T("已完成"),
        "Succeeded" => Core.UiText.T("成功"),
        "Failed" => Core.UiText.T("失败"),
        "Canceled" => Core.UiText.T("已取消"),
        "Skipped" => Core.UiText.T("已跳过"),
        "Stopped" => Core.UiText.T("已停止"),
        "Canceling" => Core.UiText.T("正在取消"),
        "CompletedWithErrors" => Core.UiText.T("已完成（部分失败）"),
        "Info" => Core.UiText.T("信息"),
        "Warning" => Core.UiText.T("警告"),
        "Error" => Core.UiText.T("错误"),
        "UniqueName" => Core.UiText.T("自动使用不重名文件名"),
        "Overwrite" => Core.UiText.T("覆盖同名输出"),
        "SkipExisting" => Core.UiText.T("跳过已有输出"),
        "Convert" => Core.UiText.T("执行转换"),
        "Blocked" => Core.UiText.T("无法执行"),
        "Create" => Core.UiText.T("创建输出"),
        "Skip" => Core.UiText.T("跳过"),
        _ => value ?? string.Empty
    };

    /// <summary>
    /// A null stage shows the generic processing label rather than an empty cell; an unknown stage
    /// name is shown raw.
    /// </summary>
    public static string Stage(string? value) => value switch
    {
        "Processing" => Core.UiText.T("处理"),
        "Building" => Core.UiText.T("生成文档"),
        "Rendering" => Core.UiText.T("渲染页面"),
        "Extracting" => Core.UiText.T("提取内容"),
        "Ocr" => Core.UiText.T("OCR 识别"),
        "Validating" => Core.UiText.T("校验输出"),
        "Committing" => Core.UiText.T("保存输出"),
        _ => value ?? Core.UiText.T("处理")
    };

    /// <summary>
    /// The filter text is edited by substring replacement, so a description that does not contain
    /// these exact English phrases stays in English; the pattern halves after each pipe are left
    /// untouched by these phrases.
    /// </summary>
    public static string InputFilter(Core.ConversionOperation operation) =>
        Core.OperationInputFilters.GetDialogFilter(operation)
            .Replace("PDF files", "PDF 文件")
            .Replace("Word files", "Word 文件")
            .Replace("Excel files", "Excel 文件")
            .Replace("PowerPoint files", "PowerPoint 文件")
            .Replace("Image files", "图片文件")
            .Replace("All files", "所有文件");

    /// <summary>
    /// Only "ReadFailed" adds the issue's own message after the translated prefix; unknown codes
    /// show the message alone.
    /// </summary>
    public static string QueueImportIssue(Core.QueueInputDiscoveryIssue issue) => issue.Code switch
    {
        "InvalidPath" => Core.UiText.T("输入路径无效"),
        "MissingPath" => Core.UiText.T("未找到文件或目录"),
        "ReparsePoint" => Core.UiText.T("已排除链接或重解析点"),
        "UnsupportedExtension" => Core.UiText.T("当前操作不支持此文件类型"),
        "OutputDirectory" => Core.UiText.T("扫描输入目录时不能包含输出目录"),
        "NoMatches" => Core.UiText.T("目录中没有符合当前操作的文件"),
        "ExcludedDirectory" => Core.UiText.T("已排除输出子目录或链接目录"),
        "ReadFailed" => Core.UiText.T("无法读取输入路径：") + issue.Message,
        _ => issue.Message
    };

    /// <summary>
    /// EnumValue also reaches this method for boxed CapabilityState values. Unlike ReviewState, a
    /// value with no arm does not show its enum name: it falls to a fixed label passed through T.
    /// An undefined numeric value and any member added later therefore both display the same
    /// generic text.
    /// </summary>
    public static string CapabilityState(Core.CapabilityState state) => state switch
    {
        Core.CapabilityState.Available => Core.UiText.T("可用"),
        Core.CapabilityState.Degraded => Core.UiText.T("需注意"),
        Core.CapabilityState.Missing => Core.UiText.T("不可用"),
        _ => Core.UiText.T("未知")
    };

    /// <summary>
    /// The id must match exactly, including the file extension; anything else shows the caller's
    /// fallback text.
    /// </summary>
    public static string CapabilityName(string id, string fallback) => id switch
    {
        "PDFsharp" => Core.UiText.T("PDF 处理引擎（PDFsharp）"),
        "PdfPig" => Core.UiText.T("PDF 文本与表格引擎（PdfPig）"),
        "PDFtoImage" => Core.UiText.T("PDF 图片引擎（PDFtoImage）"),
        "Windows.Media.Ocr" => "Windows OCR",
        "Tesseract.OCR" => "Tesseract OCR",
        "WIC" => Core.UiText.T("图片转换引擎（WIC）"),
        "Office3Convert.LegacyBridge.exe" => Core.UiText.T("Worker 转换进程"),
        "Word.Application" => "Microsoft Word",
        "Excel.Application" => "Microsoft Excel",
        "PowerPoint.Application" => "Microsoft PowerPoint",
        "p2s.exe" => Core.UiText.T("PDF 转 SWF 工具（p2s.exe）"),
        "pdftk.exe" => Core.UiText.T("旧 PDF 工具（pdftk.exe）"),
        "ptj.exe" => Core.UiText.T("旧 PDF 图片工具（ptj.exe）"),
        "office.exe" => Core.UiText.T("旧 Office 工具（office.exe）"),
        "Convert.dll" => Core.UiText.T("旧转换库（Convert.dll）"),
        "PDF2ManyX.ocx" => Core.UiText.T("旧 PDF 控件（PDF2ManyX.ocx）"),
        _ => fallback
    };

    /// <summary>
    /// EnumValue also reaches this method for boxed OcrReviewState values. A value with no arm
    /// returns state.ToString() without going through T, so a member added later shows as its
    /// English identifier. Accepted and PreservedText get separate labels even though both mean the
    /// page text is kept, so the two outcomes stay apart in the review list.
    /// </summary>
    public static string ReviewState(Core.OcrReviewState state) => state switch
    {
        Core.OcrReviewState.Accepted => Core.UiText.T("达到质量阈值"),
        Core.OcrReviewState.PreservedText => Core.UiText.T("保留原有文本"),
        Core.OcrReviewState.LowConfidence => Core.UiText.T("低置信度"),
        Core.OcrReviewState.ConfidenceUnavailable => Core.UiText.T("待复核（无评分）"),
        Core.OcrReviewState.BlankCandidate => Core.UiText.T("疑似空白页"),
        Core.OcrReviewState.Removed => Core.UiText.T("已删除空白页"),
        Core.OcrReviewState.NotProcessed => Core.UiText.T("未处理"),
        _ => state.ToString()
    };

    /// <summary>
    /// Shows only corrections that were actually applied, e.g. rotation 90 and deskew 0.004 give
    /// just the rotation part, because a deskew under 0.01 degrees is treated as none.
    /// </summary>
    public static string Correction(Core.OcrReviewEntry entry)
    {
        // Parts are added in a fixed order, rotation first and then deskew. With rotation 90 and
        // deskew -1.5, the result is the rotation part, the full-width comma "，", then "纠偏
        // -1.50°". Each part's interpolated text goes through Core.UiText.F, not T.
        var values = new System.Collections.Generic.List<string>();
        // Rotation is compared exactly with zero, so any nonzero value, including a negative one,
        // is shown as is without a threshold. Deskew, by contrast, has the 0.01 cutoff below.
        if (entry.AppliedRotationDegrees != 0)
            values.Add(Core.UiText.F($"旋转 {entry.AppliedRotationDegrees}°"));
        // Abs lets negative deskew angles count too; the 0.00 format matches the 0.01 threshold,
        // so a value that passes never prints as 0.00.
        if (Math.Abs(entry.AppliedDeskewDegrees) >= 0.01)
            values.Add(Core.UiText.F($"纠偏 {entry.AppliedDeskewDegrees:0.00}°"));
        // With no corrections, a translated "none" label is returned instead of an empty string.
        return values.Count == 0 ? Core.UiText.T("无") : string.Join("，", values);
    }
}
