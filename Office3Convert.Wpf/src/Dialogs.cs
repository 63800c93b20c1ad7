/*
 * Keeps a hand-edited PDF bookmark plan as a flat list of rows, where each row's Depth places it
 * in the tree, and turns that list into validated PdfBookmarkOptions. The editor's add, add-child
 * and delete actions keep each bookmark's subtree as a contiguous run of deeper rows. Import and
 * export only raise events for the host to handle. The preview window shows either a bookmark plan
 * that can be applied or a read-only list of source targets. The duplicate row type notifies bound
 * grids when its Remove flag changes.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Office3Convert.Core;
namespace Office3Convert.Wpf;
// 手工书签编辑及CSV/JSON的显式导入导出请求。界面仅产生编辑计划。
public sealed class BookmarkEditorRow { public string Title { get; set; } = UiText.T("新书签"); public int Page { get; set; } = 1; public int Depth { get; set; } public bool Opened { get; set; } = true; }
public sealed class BookmarkOptionsEditor : StackPanel
{
    /// <summary>
    /// Tells "no plan" apart from an empty plan. Load sets it for any non-null options, and every
    /// add, add-child or delete sets it, so deleting all rows still gives an empty plan instead of
    /// an error from Read.
    /// </summary>
    private bool _hasPlan;
    public ObservableCollection<BookmarkEditorRow> Rows { get; } = new();
    public DataGrid Grid { get; } = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, Height = 200, SelectionMode = DataGridSelectionMode.Single };
    public Button AddButton { get; } = new() { Content = UiText.T("添加顶层"), Margin = new Thickness(4) };
    public Button ChildButton { get; } = new() { Content = UiText.T("添加子书签"), Margin = new Thickness(4) };
    public Button DeleteButton { get; } = new() { Content = UiText.T("删除及其子项"), Margin = new Thickness(4) };
    public Button ImportButton { get; } = new() { Content = UiText.T("导入CSV / JSON"), Margin = new Thickness(4) };
    public Button ExportButton { get; } = new() { Content = UiText.T("导出CSV / JSON"), Margin = new Thickness(4) };
    public TextBlock DescriptionText { get; } = new() { Text = UiText.T("此计划替换新PDF的全部书签；先载入原书签可保留现有项。编辑名称、目标物理页及层级，层级0为顶层；删除最后一项将明确清除全部书签。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    public event EventHandler? ImportRequested; public event EventHandler? ExportRequested;
    public BookmarkOptionsEditor()
    {
        Children.Add(DescriptionText);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal }; buttons.Children.Add(AddButton); buttons.Children.Add(ChildButton); buttons.Children.Add(DeleteButton); Children.Add(buttons); buttons.Children.Add(ImportButton); buttons.Children.Add(ExportButton);
        ImportButton.Click += (_, _) => ImportRequested?.Invoke(this, EventArgs.Empty); ExportButton.Click += (_, _) => ExportRequested?.Invoke(this, EventArgs.Empty);
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("名称"), Binding = new Binding(nameof(BookmarkEditorRow.Title)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("页"), Binding = new Binding(nameof(BookmarkEditorRow.Page)), Width = 45 });
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("层级"), Binding = new Binding(nameof(BookmarkEditorRow.Depth)), Width = 45 });
        Grid.Columns.Add(new DataGridCheckBoxColumn { Header = UiText.T("展开"), Binding = new Binding(nameof(BookmarkEditorRow.Opened)), Width = 50 });
        Grid.ItemsSource = Rows; Children.Add(Grid);
        AddButton.Click += (_, _) => { _hasPlan = true; var row = new BookmarkEditorRow(); Rows.Add(row); Grid.SelectedItem = row; };
        // The new child goes after the whole subtree of the selected row, found by scanning
        // forward while rows are deeper. For depths [0,1,2,0] with row 0 selected, the index moves
        // from 1 to 3, so the child is inserted at 3 with depth 1 and the parent's page.
        ChildButton.Click += (_, _) => { if (Grid.SelectedItem is not BookmarkEditorRow selected) return; var index = Rows.IndexOf(selected) + 1; while (index < Rows.Count && Rows[index].Depth > selected.Depth) ++index; var child = new BookmarkEditorRow { Depth = selected.Depth + 1, Page = selected.Page }; Rows.Insert(index, child); Grid.SelectedItem = child; _hasPlan = true; };
        // Removes the range from the selected row up to, but not including, the next row at the
        // same or a shallower depth, working backwards so the remaining indices stay valid. For
        // depths [0,1,1,0] with row 0 selected, rows 0 to 2 are removed.
        DeleteButton.Click += (_, _) => { if (Grid.SelectedItem is not BookmarkEditorRow selected) return; var start = Rows.IndexOf(selected); var end = start + 1; while (end < Rows.Count && Rows[end].Depth > selected.Depth) ++end; for (var i = end - 1; i >= start; --i) Rows.RemoveAt(i); _hasPlan = true; };
    }
    /// <summary>
    /// CancelEdit drops any half-typed cell before the rows are replaced. Null options clear the
    /// grid and leave no plan, while options with no entries still count as a plan.
    /// </summary>
    public void Load(PdfBookmarkOptions? options) { Grid.CancelEdit(); Rows.Clear(); _hasPlan = options != null; foreach (var entry in options?.Entries ?? Array.Empty<PdfBookmarkEntry>()) Rows.Add(new() { Title = entry.Title, Page = entry.Page, Depth = entry.Depth, Opened = entry.Opened }); }
    /// <summary>
    /// Pending cell and row edits are committed first, so text still being typed reaches the rows.
    /// A failed commit, such as a page value that is not a number, throws instead of reading stale
    /// values. PdfBookmarkPolicy.Validate runs last and can also reject the plan.
    /// </summary>
    public PdfBookmarkOptions Read()
    { if (!_hasPlan) throw new ArgumentException(UiText.T("请先载入书签或添加顶层书签，再明确保存计划。")); if (!Grid.CommitEdit(DataGridEditingUnit.Cell, true) || !Grid.CommitEdit(DataGridEditingUnit.Row, true)) throw new ArgumentException(UiText.T("书签表格含无效输入，请先修正。")); var options = new PdfBookmarkOptions { Entries = Rows.Select(row => new PdfBookmarkEntry(row.Title, row.Page, row.Depth, row.Opened)).ToArray() }; PdfBookmarkPolicy.Validate(options, null); return options; }
}
/// <summary>书签导入替换预览，或源书签目标的只读清单。</summary>
public sealed class BookmarkImportWindow : Window
{
    public Button ApplyButton { get; } = new() { Content = UiText.T("明确替换当前书签计划"), Margin = new Thickness(6), MinWidth = 150 };
    public DataGrid Grid { get; } = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false };
    public PdfBookmarkOptions? Plan { get; }
    /// <summary>
    /// Turns a plan into rows for display: each entry gets sequence index+1 and target kind
    /// "LocalPage", so entry 0 is shown as sequence 1.
    /// </summary>
    public BookmarkImportWindow(PdfBookmarkOptions plan) : this(new PdfBookmarkInspection(0, plan.Entries.Select((item, index) => new PdfBookmarkTarget(index + 1, item.Title, item.Depth, item.Page, "LocalPage", item.Opened)).ToArray()), plan) { }
    public BookmarkImportWindow(PdfBookmarkInspection inspection) : this(inspection, null) { }
    /// <summary>
    /// A null plan selects the read-only list mode. This sets the window title and info text and
    /// disables the apply button.
    /// </summary>
    private BookmarkImportWindow(PdfBookmarkInspection inspection, PdfBookmarkOptions? plan)
    { Plan = plan; Title = plan == null ? UiText.T("源书签目标清单（只读）") : UiText.T("书签导入替换预览"); Width = 780; Height = 470; WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowUsability.Attach(this); var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var info = new TextBlock { Text = plan == null ? UiText.T("不支持的目标单独标明，当前编辑计划保持不变。未猜测本地跳转或层级。") : UiText.F($"将用{plan.Entries.Count}项替换当前计划；物理页、层级、中文和标题按表格显示。取消保持原计划。"), TextWrapping = TextWrapping.Wrap }; DockPanel.SetDock(info, Dock.Top); root.Children.Add(info);
        // Apply sets DialogResult to true, which closes the dialog and tells the caller to use
        // Plan.
        var buttons = new WrapPanel(); DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons); ApplyButton.IsEnabled = plan != null; ApplyButton.Click += (_, _) => DialogResult = true; buttons.Children.Add(ApplyButton);
        // Because IsCancel is set, Escape or this button closes the dialog without applying the
        // plan, so the current plan stays as it was.
        var cancel = new Button { Content = UiText.T("取消 / 关闭"), IsCancel = true, Margin = new Thickness(6), MinWidth = 90 }; buttons.Children.Add(cancel);
        // Every column is a text column, so Opened is shown as text rather than as a checkbox.
        foreach (var column in new[] { (UiText.T("序号"), nameof(PdfBookmarkTarget.Sequence)), (UiText.T("标题"), nameof(PdfBookmarkTarget.Title)), (UiText.T("层级"), nameof(PdfBookmarkTarget.Depth)), (UiText.T("物理页"), nameof(PdfBookmarkTarget.PhysicalPage)), (UiText.T("目标类型"), nameof(PdfBookmarkTarget.TargetKind)), (UiText.T("展开"), nameof(PdfBookmarkTarget.Opened)) }) Grid.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new Binding(column.Item2) });
        Grid.ItemsSource = inspection.Targets; root.Children.Add(Grid);
    }
}

/// <summary>内容重复名单的可编辑删除列。</summary>
public sealed class ContentDuplicateRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool _remove;
    public int Group { get; init; }
    /// <summary>
    /// The change is announced on every set, even when the value is the same, so a bound grid also
    /// picks up changes made from code.
    /// </summary>
    public bool Remove { get => _remove; set { _remove = value; PropertyChanged?.Invoke(this, new(nameof(Remove))); } }
    public long Bytes { get; init; }
    public string Path { get; init; } = "";
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
