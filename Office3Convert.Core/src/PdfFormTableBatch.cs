using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

/// <summary>One cell of a CSV/XLSX data row; Error marks a cell that must not be filled in.</summary>
public sealed record PdfFormTableCell(string Text, string? Error = null);

/// <summary>One data row; SourceRow is the CSV record number (header included) or the XLSX row number.</summary>
public sealed record PdfFormTableRecord(int SourceRow, IReadOnlyList<PdfFormTableCell> Cells)
{
    public string? Error { get; init; }
}

/// <summary>Fills the PDF form field Field from the data column Column.</summary>
public sealed record PdfFormTableMapping(string Column, string Field);

/// <summary>
/// The mapping JSON of a table fill: the form template, the data file (and sheet for XLSX), the
/// folder the row outputs go to, and the column-to-field mappings.
/// </summary>
public sealed record PdfFormTableSpec(int SchemaVersion, string TemplatePath, string DataPath, string? SheetName, string OutputDirectory, IReadOnlyList<PdfFormTableMapping> Mappings);

/// <summary>The field updates one data row gives, or the reason the row cannot be filled.</summary>
public sealed record PdfFormTableRowPreview(int SourceRow, IReadOnlyList<PdfFormFieldUpdate> Fields, string? Error);

/// <summary>
/// A checked table fill. ConfirmationSha256 covers the spec, both source hashes and every row;
/// RunAsync fills only with that exact value.
/// </summary>
public sealed record PdfFormTablePreview(PdfFormTableSpec Spec, PdfFormTableData Data, string TemplateSha256, IReadOnlyList<PdfFormTableRowPreview> Rows, string ConfirmationSha256);

/// <summary>Status is Succeeded, Failed, Skipped (row had an error in the preview) or Canceled.</summary>
public sealed record PdfFormTableRowResult(int SourceRow, string Status, string? OutputPath, string? Error);

public sealed record PdfFormTableResult(string ReportPath, IReadOnlyList<PdfFormTableRowResult> Rows)
{
    public bool Succeeded => Rows.Count > 0 && Rows.All(row => row.Status == "Succeeded");
}

/// <summary>
/// Fills one copy of a PDF form per CSV/XLSX data row. Preview is free and writes nothing; each
/// filled row is a paid FillPdfForm conversion, checked like any other.
/// </summary>
public static class PdfFormTableBatch
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Reads a mapping JSON; relative paths are taken from the mapping file's folder.</summary>
    public static PdfFormTableSpec ReadSpec(string path)
    {
        path = Path.GetFullPath(path);
        if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException(UiText.T("映射JSON上限1MiB。"));
        PdfFormTableSpec spec;
        try { spec = JsonSerializer.Deserialize<PdfFormTableSpec>(File.ReadAllText(path), Json) ?? throw new InvalidDataException(UiText.T("映射JSON为空。")); }
        catch (JsonException) { throw new InvalidDataException(UiText.T("映射JSON无效。")); }
        string root = Path.GetDirectoryName(path)!;
        string Anchor(string? value) => string.IsNullOrWhiteSpace(value) ? throw new InvalidDataException(UiText.T("映射须给出模板、数据和输出目录。")) : Path.GetFullPath(value, root);
        return spec with { TemplatePath = Anchor(spec.TemplatePath), DataPath = Anchor(spec.DataPath), OutputDirectory = Anchor(spec.OutputDirectory) };
    }

    /// <summary>Reads the data and the template's form fields (through the inspection Worker), then prepares the rows.</summary>
    public static async Task<PdfFormTablePreview> PreviewAsync(PdfFormTableSpec spec, string? password, CancellationToken token = default)
    {
        var data = await Task.Run(() => PdfFormTableData.Read(spec.DataPath, spec.SheetName, token), token).ConfigureAwait(false);
        var inspection = await PdfInspectionWorker.InspectAsync(spec.TemplatePath, password, new PdfInspectionOptions { Mode = PdfInspectionMode.Forms, MaxPages = 10000, MaxTextCharacters = 200_000 }, token).ConfigureAwait(false);
        if (!inspection.Readable || inspection.Partial || inspection.Forms is null) throw new InvalidDataException(UiText.T("表单字段未完整读取。"));
        return Prepare(spec, data, inspection.Forms);
    }

    /// <summary>
    /// Maps every data row onto field updates. Text fields take the cell text; check boxes accept
    /// 1/0, true/false, yes/no, x or an empty cell (unchecked). A row with any bad cell gets an Error
    /// and is skipped when filling.
    /// </summary>
    public static PdfFormTablePreview Prepare(PdfFormTableSpec spec, PdfFormTableData data, PdfFormListing forms)
    {
        if (spec.SchemaVersion != 1 || string.IsNullOrWhiteSpace(spec.TemplatePath) || string.IsNullOrWhiteSpace(spec.OutputDirectory)) throw new ArgumentException(UiText.T("映射须为schema 1并给出模板和输出目录。"));
        if (!Path.GetFullPath(spec.DataPath).Equals(data.Path, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(UiText.T("数据文件与映射不一致。"));
        if (!ConversionInputFingerprint.Capture(spec.TemplatePath).Sha256.Equals(forms.SourceSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("模板PDF已变化，请重新读取字段。"));
        if (forms.HasXfa || forms.Warnings.Count > 0) throw new NotSupportedException(UiText.T("XFA或不完整字段结构不支持填写。"));
        if (spec.Mappings is null || spec.Mappings.Count is < 1 or > 1000 || spec.Mappings.Select(mapping => mapping.Field).Distinct(StringComparer.Ordinal).Count() != spec.Mappings.Count)
            throw new ArgumentException(UiText.T("请为1～1000个不重复字段选择数据列。"));
        var targets = spec.Mappings.Select(mapping =>
        {
            int column = data.Columns.ToList().IndexOf(mapping.Column);
            var field = forms.Fields.FirstOrDefault(item => item.Name == mapping.Field);
            if (column < 0) throw new ArgumentException(UiText.F($"数据列不存在：{mapping.Column}"));
            if (field is null || !field.Supported || field.ReadOnly || field.Type is not ("Text" or "CheckBox")) throw new ArgumentException(UiText.F($"字段不存在或不支持填写：{mapping.Field}"));
            return (Column: column, Field: field);
        }).ToArray();
        var rows = data.Records.Select(record =>
        {
            var fields = new List<PdfFormFieldUpdate>(); var errors = new List<string>();
            if (record.Error is not null) errors.Add(record.Error);
            foreach (var (column, field) in targets)
            {
                var cell = column < record.Cells.Count ? record.Cells[column] : new PdfFormTableCell("", "缺少单元格");
                if (cell.Error is not null) { errors.Add(data.Columns[column] + "：" + cell.Error); continue; }
                if (field.Type == "Text")
                {
                    if (cell.Text.Any(char.IsControl)) errors.Add(data.Columns[column] + "：多行或控制字符");
                    else fields.Add(new PdfFormFieldUpdate { Name = field.Name, Text = cell.Text });
                }
                else if (Check(cell.Text) is bool value) fields.Add(new PdfFormFieldUpdate { Name = field.Name, Checked = value });
                else errors.Add(data.Columns[column] + "：复选值须为1/0、true/false、yes/no或x");
            }
            return new PdfFormTableRowPreview(record.SourceRow, errors.Count == 0 ? fields : [], errors.Count == 0 ? null : string.Join("；", errors));
        }).ToArray();
        var preview = new PdfFormTablePreview(spec with { TemplatePath = Path.GetFullPath(spec.TemplatePath), DataPath = data.Path }, data, forms.SourceSha256.ToUpperInvariant(), rows, "");
        return preview with { ConfirmationSha256 = Confirmation(preview) };
    }

    /// <summary>
    /// Fills the previewed rows into a new folder under the spec's output directory, one sub-folder
    /// per row, and writes rows.jsonl as it goes. The template and data must be unchanged since the
    /// preview, and each row passes the product permission check before it is filled.
    /// </summary>
    public static async Task<PdfFormTableResult> RunAsync(PdfFormTablePreview preview, string confirmationSha256, string toolsDirectory, string? password, CancellationToken token = default, IProgress<PdfFormTableRowResult>? progress = null)
    {
        if (!string.Equals(Confirmation(preview), confirmationSha256?.Trim(), StringComparison.OrdinalIgnoreCase) || !string.Equals(preview.ConfirmationSha256, confirmationSha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(UiText.T("确认值与预览不符，请重新预览。"));
        if (!ConversionInputFingerprint.Capture(preview.Spec.TemplatePath).Sha256.Equals(preview.TemplateSha256, StringComparison.OrdinalIgnoreCase)
            || !ConversionInputFingerprint.Capture(preview.Data.Path).Sha256.Equals(preview.Data.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException(UiText.T("模板或数据已变化，请重新预览。"));
        // Checked once before any folder is made, and again for every row as it is filled.
        var first = preview.Rows.FirstOrDefault(row => row.Error is null) ?? throw new InvalidDataException(UiText.T("没有可填写的数据行。"));
        ProductPermissionService.DemandCurrent(Request(preview, first, preview.Spec.OutputDirectory, toolsDirectory, password));
        Directory.CreateDirectory(preview.Spec.OutputDirectory);
        string directory = PathHelpers.ReserveOutputDirectoryPath(preview.Spec.OutputDirectory, "table-form-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture), OutputPathPolicy.UniqueName);
        string report = Path.Combine(directory, "rows.jsonl");
        var results = new List<PdfFormTableRowResult>();
        foreach (var row in preview.Rows)
        {
            PdfFormTableRowResult result;
            if (token.IsCancellationRequested) result = new(row.SourceRow, "Canceled", null, null);
            else if (row.Error is not null) result = new(row.SourceRow, "Skipped", null, row.Error);
            else
            {
                var request = Request(preview, row, Path.Combine(directory, "row-" + row.SourceRow.ToString("D7", System.Globalization.CultureInfo.InvariantCulture)), toolsDirectory, password);
                try
                {
                    ProductPermissionService.DemandCurrent(request);
                    Directory.CreateDirectory(request.OutputDirectory);
                    var converted = await new ConversionEngine().ConvertAsync(request, null, token).ConfigureAwait(false);
                    result = converted.Succeeded && converted.OutputFiles.Count == 1
                        ? new(row.SourceRow, "Succeeded", converted.OutputFiles[0], null)
                        : new(row.SourceRow, "Failed", null, converted.LogLines.LastOrDefault() ?? UiText.T("填写未完成。"));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { result = new(row.SourceRow, "Canceled", null, null); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { result = new(row.SourceRow, "Failed", null, exception.Message); }
            }
            results.Add(result);
            File.AppendAllText(report, JsonSerializer.Serialize(result, new JsonSerializerOptions(JsonSerializerDefaults.Web)) + "\n", new UTF8Encoding(false));
            progress?.Report(result);
        }
        return new PdfFormTableResult(report, results);
    }

    private static ConversionRequest Request(PdfFormTablePreview preview, PdfFormTableRowPreview row, string outputDirectory, string toolsDirectory, string? password) => new()
    {
        Operation = ConversionOperation.FillPdfForm, InputFiles = new[] { preview.Spec.TemplatePath }, OutputDirectory = outputDirectory,
        ToolsDirectory = toolsDirectory, InputPassword = password,
        PdfFormFillOptions = new PdfFormFillOptions { SourceSha256 = preview.TemplateSha256, Confirmed = true, Fields = row.Fields }
    };

    private static bool? Check(string text) => text.Trim().ToLowerInvariant() switch
    {
        "1" or "true" or "yes" or "x" => true,
        "0" or "false" or "no" or "" => false,
        _ => null
    };

    private static string Confirmation(PdfFormTablePreview preview)
    {
        var basis = JsonSerializer.Serialize(new { preview.Spec, preview.TemplateSha256, DataSha256 = preview.Data.Sha256, preview.Data.SheetName, preview.Rows }, Json);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)));
    }
}
