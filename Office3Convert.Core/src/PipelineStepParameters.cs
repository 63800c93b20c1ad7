/*
 * Exposes a fixed set of task-spec fields as flat string values for a pipeline-step editor, and
 * writes edited strings back into a new ConversionTaskSpec. Values reads top-level fields by
 * reflection and flattens the optional Excel and split option objects into extra keys. Apply
 * checks the edited keys, patches a JSON copy of the source, rebuilds the nested option objects
 * only when their keys changed, then deserializes and validates the result. Parse and Format are
 * the shared string conversions, both using the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Office3Convert.Core;

public static class PipelineStepParameters
{
    /// <summary>
    /// Each Name must match a public ConversionTaskSpec property, because Values looks it up by
    /// reflection and Apply writes its camel-cased form into the serialized JSON. None of these
    /// names starts with "Excel" or "Split", so the prefix checks in Apply react only to
    /// NestedFields keys.
    /// </summary>
    public static IReadOnlyList<PipelineParameterDefinition> Fields { get; } =
    [
        new("PageRange", "页范围", "基础"),
        new("OcrUserWordsFile", "Tesseract本地词表（UTF-8，每行一词）", "OCR"),
        new("PdfRotationDegrees", "旋转角度", "基础"),
        new("WatermarkText", "水印文字", "基础"),
        new("OutputNamingTemplate", "统一输出命名模板", "输出"),
        new("OutputFileName", "输出文件名", "输出"),
        new("OutputPolicy", "同名输出处理", "输出"),
        new("PdfImageDpi", "PDF转图片清晰度（DPI）", "图片"),
        new("JpegQuality", "JPEG质量（0～100）", "图片"),
        new("ImageGrayscale", "灰度输出", "图片"),
        new("ImageFrameOrder", "免费图片帧顺序（如3,1,end或4-2；留空全部）", "图片"),
        new("ImageFileNamePattern", "分页图片命名模板", "图片"),
        new("ImagePdfPaperSize", "合并图片纸张", "图片合并"),
        new("ImagePdfOrientation", "合并图片方向", "图片合并"),
        new("ImagePdfMarginMillimeters", "合并图片页边距（毫米）", "图片合并"),
        new("DocxLayoutMode", "Word输出布局", "Word"),
        new("OcrLanguage", "OCR语言（如zh-CN或en-US）", "OCR"),
        new("OcrEnginePreference", "OCR识别引擎", "OCR"),
        new("OcrPreprocessingMode", "OCR预处理", "OCR"),
        new("OcrPdfMode", "可搜索PDF页面方式", "OCR"),
        new("OcrBlankPagePolicy", "OCR空白页处理", "OCR"),
        new("OcrQualityPolicy", "OCR质量处理", "OCR"),
        new("OcrMinimumMeanConfidence", "OCR最低平均置信度（0～1）", "OCR"),
        new("UseWorker", "使用隔离Worker", "执行"),
        new("ConsecutiveFailureLimit", "连续失败阈值（0关闭）", "执行"),
        new("TransientRetries", "瞬时占用重试（0～3）", "执行"),
        new("MaxConcurrency", "并发数（1～16）", "执行"),
        new("WorkerTimeoutSeconds", "转换超时（秒，0为不限）", "执行"),
        new("ToolsDirectory", "外部工具目录", "执行")
    ];

    /// <summary>
    /// Flattened keys for ExcelPdfOptions and PdfSplitOptions; these have no ValueType entry and
    /// are assembled by hand in Values and Apply.
    /// </summary>
    private static readonly string[] NestedFields =
    [
        "ExcelEnabled",
        "ExcelWorksheets",
        "ExcelPrintArea",
        "ExcelOrientation",
        "ExcelFitToOnePageWide",
        "SplitEnabled",
        "SplitMode",
        "SplitPagesPerPart",
        "SplitTargetBytes"
    ];

    public static IReadOnlyDictionary<string, string?> Values(ConversionTaskSpec source)
    {
        // The reflected property lookup is null-forgiven, so a Fields name with no matching
        // property throws here.
        var values = Fields.ToDictionary(field => field.Name,
            field => Format(typeof(ConversionTaskSpec).GetProperty(field.Name)!.GetValue(source)), StringComparer.Ordinal);
        // When an option object is null, its keys still get defaults ("False", Preserve, PerPage,
        // 1 page, 1048576 bytes) so the editor always has every nested key.
        values["ExcelEnabled"] = (source.ExcelPdfOptions is not null).ToString();
        // Worksheet names are joined with "\n"; Apply splits on CR and LF, so the round trip keeps
        // the list.
        values["ExcelWorksheets"] = source.ExcelPdfOptions is null
            ? null : string.Join("\n", source.ExcelPdfOptions.Worksheets);
        values["ExcelPrintArea"] = source.ExcelPdfOptions?.PrintArea;
        values["ExcelOrientation"] = (source.ExcelPdfOptions?.Orientation ?? ExcelPrintOrientation.Preserve).ToString();
        values["ExcelFitToOnePageWide"] = (source.ExcelPdfOptions?.FitToOnePageWide ?? false).ToString();
        values["SplitEnabled"] = (source.PdfSplitOptions is not null).ToString();
        values["SplitMode"] = (source.PdfSplitOptions?.Mode ?? PdfSplitMode.PerPage).ToString();
        values["SplitPagesPerPart"] = (source.PdfSplitOptions?.PagesPerPart ?? 1)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        values["SplitTargetBytes"] = (source.PdfSplitOptions?.TargetBytes ?? 1024 * 1024)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        return values;
    }

    public static ConversionTaskSpec Apply(ConversionTaskSpec source,
        IReadOnlyDictionary<string, string?> changes)
    {
        // A spec that already carries any password is refused outright, so secrets never pass
        // through this string dictionary.
        if (new[] { source.InputPassword, source.OwnerPassword, source.UserPassword }
            .Any(value => !string.IsNullOrEmpty(value)))
            throw new InvalidDataException(UiText.T("流程参数不能含密码；请使用独立密码输入框。"));
        // Keys outside Fields and NestedFields, such as input or output directories, are rejected
        // before any change is applied.
        var permitted = Fields.Select(field => field.Name)
            .Concat(NestedFields).ToArray();
        if (changes.Keys.Any(key => !permitted.Contains(key, StringComparer.Ordinal)))
            throw new InvalidDataException(UiText.T("不能编辑输入、输出目录、密码或未支持的流程字段。"));
        // The source is patched as a JSON object, which leaves every field not named in changes
        // exactly as it was serialized.
        var node = JsonSerializer.SerializeToNode(source, DesktopTaskImport.JsonOptions)!.AsObject();
        foreach (var field in Fields.Where(field => changes.TryGetValue(field.Name, out _)))
        {
            object? value;
            // A blank value parses to null and sets the property to JSON null; the exception
            // filter turns bad text, overflow and unsupported types into one message carrying the
            // field label.
            try { value = Parse(changes[field.Name], field.ValueType); }
            catch (Exception error) when (error is FormatException or OverflowException or ArgumentException)
            { throw new InvalidDataException(field.Label + UiText.T("填写无效。")); }
            // Keys are converted to camel case, e.g. "PageRange" becomes "pageRange".
            node[JsonNamingPolicy.CamelCase.ConvertName(field.Name)] = value is null
                ? null : JsonSerializer.SerializeToNode(value, value.GetType(), DesktopTaskImport.JsonOptions);
        }
        // Current values are overlaid with the changes, so editing only "SplitMode" still keeps
        // the existing pages-per-part and target size.
        var values = Values(source).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        foreach (var pair in changes) values[pair.Key] = pair.Value;
        // The Excel object is rebuilt only if some Excel key changed; with ExcelEnabled "False" it
        // becomes null and drops the options.
        if (changes.Keys.Any(key => key.StartsWith("Excel", StringComparison.Ordinal)))
        {
            var excel = bool.Parse(values["ExcelEnabled"] ?? "False") ? new ExcelPdfExportOptions
            {
                Worksheets = (values["ExcelWorksheets"] ?? "")
                    .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries),
                PrintArea = string.IsNullOrWhiteSpace(values["ExcelPrintArea"]) ? null : values["ExcelPrintArea"],
                Orientation = (ExcelPrintOrientation)Parse(values["ExcelOrientation"] ?? "Preserve",
                    typeof(ExcelPrintOrientation))!,
                FitToOnePageWide = bool.Parse(values["ExcelFitToOnePageWide"] ?? "False")
            } : null;
            node["excelPdfOptions"] = excel is null
                ? null : JsonSerializer.SerializeToNode(excel, DesktopTaskImport.JsonOptions);
        }
        // Same rebuild rule as Excel; the "1048576" fallback equals the 1024 * 1024 default
        // written by Values.
        if (changes.Keys.Any(key => key.StartsWith("Split", StringComparison.Ordinal)))
        {
            var split = bool.Parse(values["SplitEnabled"] ?? "False") ? new PdfSplitOptions
            {
                Mode = (PdfSplitMode)Parse(values["SplitMode"] ?? "PerPage", typeof(PdfSplitMode))!,
                PagesPerPart = int.Parse(values["SplitPagesPerPart"] ?? "1",
                    System.Globalization.CultureInfo.InvariantCulture),
                TargetBytes = long.Parse(values["SplitTargetBytes"] ?? "1048576",
                    System.Globalization.CultureInfo.InvariantCulture)
            } : null;
            node["pdfSplitOptions"] = split is null
                ? null : JsonSerializer.SerializeToNode(split, DesktopTaskImport.JsonOptions);
        }
        // The patched JSON is deserialized into a new spec, so the caller's source is left
        // unmodified.
        var spec = JsonSerializer.Deserialize<ConversionTaskSpec>(node.ToJsonString(), DesktopTaskImport.JsonOptions)!;
        // A request built with no inputs and the temp directory exists only to run the boundary
        // checks; their failures propagate and nothing is returned.
        ConversionRequestBoundaryValidator.Validate(spec.ToRequest([], Path.GetTempPath()));
        return spec;
    }

    /// <summary>
    /// IFormattable values such as numbers and enums use the invariant culture, so 0.5 is written
    /// "0.5" rather than with a locale comma.
    /// </summary>
    private static string? Format(object? value)
        => value is IFormattable formattable
            ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
            : value?.ToString();

    private static object? Parse(string? text, Type type)
    {
        // Empty or whitespace text means "not set" for every type, including strings.
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (type == typeof(string)) return text;
        if (type == typeof(bool)) return bool.Parse(text);
        // NumberStyles.Integer allows a sign and surrounding whitespace but no thousands
        // separators, so "1,000" throws FormatException.
        if (type == typeof(int))
            return int.Parse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture);
        if (type == typeof(double))
        {
            var value = double.Parse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture);
            // NaN and infinity are accepted by double.Parse but are refused here as invalid input.
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new FormatException();
            return value;
        }
        if (type.IsEnum)
        {
            // Enum names match case-insensitively; IsDefined then rejects numeric text like "99"
            // that parses to no declared member.
            var value = Enum.Parse(type, text, true);
            if (!Enum.IsDefined(type, value)) throw new FormatException();
            return value;
        }
        throw new ArgumentException("Unsupported parameter type.");
    }
}
