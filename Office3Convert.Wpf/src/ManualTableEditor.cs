/*
 * Provides a WPF panel for editing manual PDF table regions. A check box switches between manual
 * regions and automatic inference, and a grid edits region rows stored as strings. Read-only
 * fields show the source fingerprint and the review file, and an editable path selects an OCR
 * workspace. Load fills every control from a PdfManualTableOptions value, or resets them for null.
 * AddRegion appends one region, BindOcrWorkspace records a workspace after hash checks, and Read
 * turns the rows back into options and runs the extractor's validation. Grid cells bind straight
 * to string properties, so number errors surface only when Read parses them.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Editable merge range whose defaults cover rows 2 to 2 and columns 1 to 2 of region 1; Read
/// copies the five numbers into a ManualTableMergeRange without any checks.
/// </summary>
public sealed class ManualTableMergeRow
{
    public int Region { get; set; } = 1;
    public int FirstRow { get; set; } = 2;
    public int FirstColumn { get; set; } = 1;
    public int LastRow { get; set; } = 2;
    public int LastColumn { get; set; } = 2;

    public ManualTableMergeRange Read() => new(Region, FirstRow, FirstColumn, LastRow, LastColumn);
}
/// <summary>
/// Region, SourceColumn and Header are fixed once the row is created, while Included (true by
/// default) and Order (0 by default) stay editable.
/// </summary>
public sealed class ManualTableExportColumnRow
{ public int Region { get; init; } public int SourceColumn { get; init; } public string Header { get; init; } = "";
  public bool Included { get; set; } = true; public int Order { get; set; } }

/// <summary>
/// Every value is kept as text so the grid can hold input that does not yet parse; the defaults
/// describe page 1 with a box from 0,0 to 500,500, no inner columns and the row grid off.
/// </summary>
public sealed class ManualTableRegionRow
{
    public string Page { get; set; } = "1";
    public string Left { get; set; } = "0";
    public string Bottom { get; set; } = "0";
    public string Right { get; set; } = "500";
    public string Top { get; set; } = "500";
    public string Columns { get; set; } = "";
    public bool UseRowGrid { get; set; }
    /// <summary>
    /// This text is only read when UseRowGrid is true; otherwise it is ignored and the region gets
    /// no row boundaries.
    /// </summary>
    public string RowBorders { get; set; } = "";
}

public sealed class ManualTableOptionsEditor : StackPanel
{
    /// <summary>
    /// Holds every control except EnabledCheck, so disabling this panel greys out the editor while
    /// the check box stays usable.
    /// </summary>
    private readonly StackPanel _fields = new();

    /// <summary>
    /// Not shown in the grid; set by Load or BindOcrWorkspace and passed through unchanged by Read.
    /// </summary>
    public PdfManualTableCoordinateSpace? CoordinateSpace { get; set; }
    public PdfManualTableReviewReference? Review { get; set; }
    public PdfManualTableOcrReference? OcrSource { get; set; }
    public TextBox OcrDirectoryText { get; } = new() { Margin = new Thickness(4) };
    public Button BindOcrButton { get; } = new()
    { Content = UiText.T("明确绑定原区域OCR工作区"), Margin = new Thickness(4) };
    public TextBox ReviewPathText { get; } = new()
    { IsReadOnly = true, Margin = new Thickness(4) };
    public CheckBox EnabledCheck { get; } = new()
    { Content = UiText.T("使用人工表格区域（关闭则自动推断）"), Margin = new Thickness(4) };
    public TextBox SourceHashText { get; } = new()
    { IsReadOnly = true, Margin = new Thickness(4) };
    public ObservableCollection<ManualTableRegionRow> Rows { get; } = new();
    public DataGrid Grid { get; } = new()
    { AutoGenerateColumns = false, CanUserAddRows = false, MinHeight = 100, MaxHeight = 230, Margin = new Thickness(4) };

    public ManualTableOptionsEditor()
    {
        Children.Add(EnabledCheck);
        Children.Add(_fields);
        _fields.Children.Add(new TextBlock
        { Text = UiText.T("区域含表头；PDF点坐标，左下为原点。内部列边界按X坐标递增，以逗号分隔。空单元格保留；数值转为数值，不推测公式。扫描区域请先生成并复核可搜索PDF。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        _fields.Children.Add(new TextBlock { Text = UiText.T("新框选坐标按旋转/裁切后的可见页计算，左下为原点，单位为物理PDF点；旧配置保留原坐标规则。"), TextWrapping = TextWrapping.Wrap });
        _fields.Children.Add(new TextBlock { Text = UiText.T("框选源指纹（手工坐标配置可留空）") });
        _fields.Children.Add(SourceHashText);
        _fields.Children.Add(new TextBlock { Text = UiText.T("独立单元格修订文件（修改区域后须重新复核）") });
        _fields.Children.Add(ReviewPathText);
        _fields.Children.Add(new TextBlock { Text = UiText.T("扫描网格可绑定已有区域OCR工作区（含pages.json），保留原词/坐标/真实分数。改变行网格后须重新复核；不自动重识别或推测合并/公式。"), TextWrapping = TextWrapping.Wrap });
        _fields.Children.Add(OcrDirectoryText);
        _fields.Children.Add(BindOcrButton);
        // Errors from binding are shown as the directory box's tooltip instead of propagating;
        // because the checks run before any assignment, a failed bind leaves the earlier binding
        // in place.
        BindOcrButton.Click += (_, _) => { try { BindOcrWorkspace(OcrDirectoryText.Text); } catch (Exception ex) { OcrDirectoryText.ToolTip = ex.Message; } };
        Grid.ItemsSource = Rows;
        // Six text columns bound by property name; the inner-column list gets twice the star width
        // of the others.
        foreach (var column in new (string Header, string Path)[]
        {
            (UiText.T("页"), nameof(ManualTableRegionRow.Page)), (UiText.T("左"), nameof(ManualTableRegionRow.Left)),
            (UiText.T("下"), nameof(ManualTableRegionRow.Bottom)), (UiText.T("右"), nameof(ManualTableRegionRow.Right)),
            (UiText.T("上"), nameof(ManualTableRegionRow.Top)), (UiText.T("内部列X坐标"), nameof(ManualTableRegionRow.Columns))
        }) Grid.Columns.Add(new DataGridTextColumn
        { Header = column.Header, Binding = new System.Windows.Data.Binding(column.Path), Width = new DataGridLength(column.Path == nameof(ManualTableRegionRow.Columns) ? 2 : 1, DataGridLengthUnitType.Star) });
        Grid.Columns.Add(new DataGridCheckBoxColumn { Header = UiText.T("明确行网格"), Binding = new System.Windows.Data.Binding(nameof(ManualTableRegionRow.UseRowGrid)) { Mode = System.Windows.Data.BindingMode.TwoWay }, Width = 95 });
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("内部行Y（下到上）"), Binding = new System.Windows.Data.Binding(nameof(ManualTableRegionRow.RowBorders)), Width = 160 });
        _fields.Children.Add(Grid);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var add = new Button { Content = UiText.T("增加区域"), Margin = new Thickness(4) };
        var remove = new Button { Content = UiText.T("删除所选"), Margin = new Thickness(4) };
        add.Click += (_, _) => Rows.Add(new ManualTableRegionRow());
        // With no region row selected the click does nothing.
        remove.Click += (_, _) => { if (Grid.SelectedItem is ManualTableRegionRow row) Rows.Remove(row); };
        buttons.Children.Add(add); buttons.Children.Add(remove); _fields.Children.Add(buttons);
        EnabledCheck.Checked += (_, _) => _fields.IsEnabled = true;
        EnabledCheck.Unchecked += (_, _) => _fields.IsEnabled = false;
        // Starts in automatic mode with an empty grid and disabled fields.
        Load(null);
    }

    public void Load(PdfManualTableOptions? options)
    {
        // Load replaces all state, so any part missing from options is reset to null or an empty
        // string.
        CoordinateSpace = options?.CoordinateSpace; Review = options?.Review; OcrSource = options?.OcrSource;
        OcrDirectoryText.Text = OcrSource?.Directory ?? ""; ReviewPathText.Text = Review?.Path ?? "";
        // A null options value means automatic inference, so the check box and the field panel are
        // both turned off.
        EnabledCheck.IsChecked = options is not null; _fields.IsEnabled = options is not null;
        SourceHashText.Text = options?.SourceSha256 ?? "";
        Rows.Clear();
        // A null region list is treated as empty.
        foreach (var region in options?.Regions ?? Array.Empty<PdfTableRegion>())
        {
            AddRegion(region);
        }
    }

    public void AddRegion(PdfTableRegion region)
    {
        // For example, column boundaries [100, 250.5] become "100,250.5"; null row boundaries give
        // UseRowGrid false with empty text, while an empty array gives UseRowGrid true with empty
        // text.
        Rows.Add(new ManualTableRegionRow
        {
            Page = region.Page.ToString(CultureInfo.InvariantCulture),
            Left = Format(region.Left), Bottom = Format(region.Bottom), Right = Format(region.Right), Top = Format(region.Top),
            Columns = string.Join(",", region.ColumnBoundaries.Select(Format)),
            UseRowGrid = region.RowBoundaries is not null, RowBorders = string.Join(",", region.RowBoundaries?.Select(Format) ?? [])
        });
        // Adding a region switches to manual mode; setting the check raises Checked, which
        // re-enables the field panel.
        EnabledCheck.IsChecked = true;
        // The newly added region is selected so that a following "remove selected" acts on it.
        Grid.SelectedItem = Rows.Last();
    }

    public void BindOcrWorkspace(string directory)
    {
        // Load failures propagate to the caller; the button handler shows them in the tooltip.
        var document = PdfPerPageOcrRunner.Load(directory);
        // Binding requires the workspace's recorded source hash to match both a fresh fingerprint
        // of its input file and any hash already entered; an empty hash field skips the second
        // check.
        if (ConversionInputFingerprint.Capture(document.InputFile).Sha256 != document.SourceSha256
            || (!string.IsNullOrWhiteSpace(SourceHashText.Text) && SourceHashText.Text != document.SourceSha256))
            throw new IOException(UiText.T("原OCR工作区与当前源指纹不一致。"));
        // The full path is stored, and the text box is set to that same string below so the
        // comparison in Read matches.
        OcrSource = new(Path.GetFullPath(directory), PerPageOcrPolicy.WorkspaceFingerprint(new() { PreviousWorkspaceDirectory = directory }));
        // Binding an OCR workspace switches the coordinate space to the image-decoded 72 DPI space
        // that the OCR results use.
        CoordinateSpace = PdfManualTableCoordinateSpace.VisiblePdfPig;
        // An empty hash field is filled with the workspace's hash, so later edits are compared
        // against it.
        SourceHashText.Text = document.SourceSha256;
        OcrDirectoryText.Text = OcrSource.Directory;
        OcrDirectoryText.ToolTip = UiText.T("已绑定原识别工作区，原结果不修改。");
    }

    public PdfManualTableOptions? Read()
    {
        // Unchecked or indeterminate both mean automatic inference and return null.
        if (EnabledCheck.IsChecked != true) return null;
        // Pending cell and row edits are committed first so that text still being typed into the
        // grid is included in what is read.
        Grid.CommitEdit(DataGridEditingUnit.Cell, true);
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        // A changed OCR path is rejected rather than silently rebound, so the bound workspace only
        // ever changes through BindOcrWorkspace.
        if (OcrSource is not null && !OcrDirectoryText.Text.Equals(OcrSource.Directory, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(UiText.T("OCR工作区路径已改变，请明确重新绑定；清除绑定请重新载入不含OCR来源的参数。"));
        var options = new PdfManualTableOptions
        {
            CoordinateSpace = CoordinateSpace,
            Review = Review,
            OcrSource = OcrSource,
            SourceSha256 = string.IsNullOrWhiteSpace(SourceHashText.Text) ? null : SourceHashText.Text.Trim(),
            Regions = Rows.Select(static row => new PdfTableRegion
            {
                Page = int.TryParse(row.Page, out var page) ? page : throw new ArgumentException(UiText.T("表格页码须为整数。")),
                Left = Parse(row.Left), Bottom = Parse(row.Bottom), Right = Parse(row.Right), Top = Parse(row.Top),
                ColumnBoundaries = row.Columns.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Parse).ToArray(),
                RowBoundaries = row.UseRowGrid ? row.RowBorders.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Parse).ToArray() : null
            }).ToArray()
        };
        // Validation goes through the extractor's own checks with placeholder request fields, so
        // invalid regions throw here instead of at extraction time.
        PdfManualTableExtractor.Validate(new() { Operation = ConversionOperation.ExtractPdfTables, InputFiles = [], OutputDirectory = "", ToolsDirectory = "", PdfManualTableOptions = options });
        return options;
    }

    /// <summary>
    /// Invariant culture with at most three decimals, for example 72.12345 becomes "72.123", and
    /// Parse reads it back with a dot as the decimal separator.
    /// </summary>
    internal static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Any value that fails to parse throws instead of defaulting to zero, so a typo cannot quietly
    /// move a border.
    /// </summary>
    private static double Parse(string value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : throw new ArgumentException(UiText.T("表格坐标须为数值，使用小数点。"));
}
