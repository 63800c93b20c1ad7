/*
 * Edits per-page OCR overrides in a grid of text-cell rows and converts them to and from
 * PerPageOcrOptions. Load switches the feature on whenever options are given and keeps their
 * previous workspace directory, which Read carries back unchanged. Read returns null while the
 * check box is off. Rotation preview and region selection are not done here: those buttons only
 * raise RotationPreviewRequested and RegionRequested for a subscriber.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Per-page OCR overrides: one row per physical page with its language, DPI, preprocessing, manual
/// rotation and, for a confirmed recognition region, the segmentation mode. Rotation preview and
/// region selection are raised as events for the main window, which knows the source PDF.
/// </summary>
public sealed class PerPageOcrOptionsEditor : UserControl
{
    /// <summary>
    /// Kept only to be passed back out by Read; nothing in the grid edits it.
    /// </summary>
    private string? _previousWorkspace;
    public ObservableCollection<OcrPageParameterRow> Rows { get; } = new();
    public CheckBox EnabledCheck { get; } = new() { Content = UiText.T("使用逐页OCR参数（空白页须保留）"), Margin = new Thickness(0, 4, 0, 4) };
    public DataGrid Grid { get; } = new() { AutoGenerateColumns = false, CanUserAddRows = false, MinHeight = 120, SelectionMode = DataGridSelectionMode.Single };
    public Button AddButton { get; } = new() { Content = UiText.T("添加页"), Margin = new Thickness(4) };
    public Button RemoveButton { get; } = new() { Content = UiText.T("删除所选页"), Margin = new Thickness(4) };
    public Button RotationButton { get; } = new() { Content = UiText.T("预览所选页方向"), Margin = new Thickness(4) };
    public Button RegionButton { get; } = new() { Content = UiText.T("框选所选页识别区域…"), Margin = new Thickness(4) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap };
    public event EventHandler? RotationPreviewRequested;
    public event EventHandler? RegionRequested;

    public PerPageOcrOptionsEditor()
    {
        var panel = new StackPanel(); Content = panel;
        panel.Children.Add(EnabledCheck);
        panel.Children.Add(new TextBlock { Text = UiText.T("页号1～500；留空的格沿用全局设置。方向只可0/90/180/270。识别区域绑定页号与DPI，改动后须重新框选。"), TextWrapping = TextWrapping.Wrap });
        // Each column binds by property name to OcrPageParameterRow; only the region summary
        // column is read-only, since it is computed from RecognitionRegion.
        void Column(string header, string path, bool readOnly = false) => Grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path), IsReadOnly = readOnly });
        Column(UiText.T("页"), nameof(OcrPageParameterRow.Page)); Column(UiText.T("语言"), nameof(OcrPageParameterRow.Language)); Column("DPI", nameof(OcrPageParameterRow.Dpi));
        Column(UiText.T("预处理"), nameof(OcrPageParameterRow.Preprocessing)); Column(UiText.T("方向"), nameof(OcrPageParameterRow.Rotation));
        Column(UiText.T("分段"), nameof(OcrPageParameterRow.Segmentation)); Column(UiText.T("识别区域"), nameof(OcrPageParameterRow.RegionSummary), true);
        Grid.ItemsSource = Rows;
        panel.Children.Add(Grid);
        var row = new WrapPanel(); foreach (var button in new[] { AddButton, RemoveButton, RotationButton, RegionButton }) row.Children.Add(button); panel.Children.Add(row);
        panel.Children.Add(Status);
        // A new row gets the count plus one as its page: with three rows it is "4", even if a row
        // for page 4 already exists.
        AddButton.Click += (_, _) => Rows.Add(new OcrPageParameterRow { Page = (Rows.Count + 1).ToString(CultureInfo.InvariantCulture) });
        RemoveButton.Click += (_, _) => { if (Grid.SelectedItem is OcrPageParameterRow selected) Rows.Remove(selected); };
        RotationButton.Click += (_, _) => RotationPreviewRequested?.Invoke(this, EventArgs.Empty);
        RegionButton.Click += (_, _) => RegionRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Load(PerPageOcrOptions? options)
    {
        EnabledCheck.IsChecked = options is not null;
        _previousWorkspace = options?.PreviousWorkspaceDirectory;
        Rows.Clear();
        foreach (var page in options?.Pages ?? Array.Empty<OcrPageParameters>()) Rows.Add(OcrPageParameterRow.From(page));
        Status.Text = _previousWorkspace is null ? "" : UiText.T("重跑所选页；其余页沿用上次OCR工作区：") + _previousWorkspace;
    }

    /// <summary>Null when per-page OCR is off; blank cells become null (use the global setting).</summary>
    public PerPageOcrOptions? Read()
    {
        if (EnabledCheck.IsChecked != true) return null;
        // Commits any cell still being edited, so a value typed but not yet confirmed reaches its
        // row before the rows are read.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Row parsing throws on bad text, such as a non-numeric page or an unknown preprocessing
        // name, so Read fails as a whole rather than skipping that row.
        return new PerPageOcrOptions { Pages = Rows.Select(row => row.Read()).ToArray(), PreviousWorkspaceDirectory = _previousWorkspace };
    }
}

/// <summary>One editable row of the per-page OCR grid; cells are text so a blank cell means "not set".</summary>
public sealed class OcrPageParameterRow
{
    public string Page { get; set; } = "";
    public string? Language { get; set; }
    public string? Dpi { get; set; }
    public string? Preprocessing { get; set; }
    public string? Rotation { get; set; }
    public string? Segmentation { get; set; }
    public OcrRecognitionRegion? RecognitionRegion { get; set; }
    /// <summary>
    /// Empty when no region is set; otherwise it names the page and DPI the region was selected at.
    /// </summary>
    public string RegionSummary => RecognitionRegion is { } region ? UiText.F($"第{region.Page}页 {region.Dpi}DPI") : "";

    /// <summary>
    /// Turns stored parameters into cell text with invariant digits and enum names, the inverse of
    /// Read, so a loaded plan reads back the same.
    /// </summary>
    internal static OcrPageParameterRow From(OcrPageParameters page) => new()
    {
        Page = page.Page.ToString(CultureInfo.InvariantCulture), Language = page.Language, Dpi = page.Dpi?.ToString(CultureInfo.InvariantCulture),
        Preprocessing = page.Preprocessing?.ToString(), Rotation = page.ManualRotationDegrees?.ToString(CultureInfo.InvariantCulture),
        Segmentation = page.SegmentationMode?.ToString(), RecognitionRegion = page.RecognitionRegion
    };

    internal OcrPageParameters Read()
    {
        // Blank or whitespace cells become null, meaning no override, and other text is trimmed: "
        // 300 " becomes Dpi 300, and "" leaves Dpi null.
        static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        static int? Number(string? value) => Text(value) is { } text ? int.Parse(text, CultureInfo.InvariantCulture) : null;
        // Page alone has no blank case, so an empty page cell makes int.Parse throw; enum names
        // are matched ignoring case.
        return new OcrPageParameters
        {
            Page = int.Parse(Page, CultureInfo.InvariantCulture), Language = Text(Language), Dpi = Number(Dpi),
            Preprocessing = Text(Preprocessing) is { } mode ? Enum.Parse<OcrPreprocessingMode>(mode, true) : null,
            ManualRotationDegrees = Number(Rotation), RecognitionRegion = RecognitionRegion,
            SegmentationMode = Text(Segmentation) is { } segmentation ? Enum.Parse<OcrRegionSegmentationMode>(segmentation, true) : null
        };
    }
}
