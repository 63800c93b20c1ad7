/*
 * Edits manual reading regions for PDF-to-DOCX output as a WPF panel. It has an enable checkbox, a
 * read-only source hash box, a grid of page and coordinate rows with add, remove and reorder
 * buttons, and a confirmation checkbox. Load fills the controls from a PdfDocxReadingOptions, or
 * resets them when given null. Read turns the controls back into options, parsing each text cell
 * with the invariant culture and throwing ArgumentException on bad input. Any change to the rows
 * or their order clears the confirmation, so the user must confirm again after editing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class DocxReadingOptionsEditor : StackPanel
{
    public CheckBox EnabledCheck { get; } = new()
    {
        Content = UiText.T("使用人工阅读区域（仅Editable DOCX）"),
        Margin = new Thickness(4),
    };

    public CheckBox ConfirmedCheck { get; } = new()
    {
        Content = UiText.T("已核对当前PDF及区域顺序，明确应用"),
        Margin = new Thickness(4),
    };

    public TextBox SourceHashText { get; } = new()
    {
        IsReadOnly = true,
        Margin = new Thickness(4),
    };

    /// <summary>
    /// Cells are held as text, so bad entries stay editable until Read parses them. The order of
    /// this collection becomes the order of Regions.
    /// </summary>
    public ObservableCollection<DocxReadingRegionRow> Rows { get; } = [];
    public DataGrid Grid { get; } = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        MinHeight = 100,
        MaxHeight = 200,
    };
    public Button AddButton { get; } = new()
    {
        Content = UiText.T("增加区域"),
        Margin = new Thickness(4),
    };
    public Button RemoveButton { get; } = new()
    {
        Content = UiText.T("删除所选区域"),
        Margin = new Thickness(4),
    };
    public Button UpButton { get; } = new()
    {
        Content = UiText.T("阅读顺序上移"),
        Margin = new Thickness(4),
    };
    public Button DownButton { get; } = new()
    {
        Content = UiText.T("阅读顺序下移"),
        Margin = new Thickness(4),
    };
    /// <summary>
    /// Groups every control below EnabledCheck, so toggling that checkbox enables or disables the
    /// whole block in one step.
    /// </summary>
    private readonly StackPanel _fields = new();

    public DocxReadingOptionsEditor()
    {
        Children.Add(EnabledCheck);
        Children.Add(_fields);
        _fields.Children.Add(new TextBlock
        {
            Text = UiText.T("可见页左下PDF点坐标；同页按下列区域顺序输出。按原生文字行/图片/竖排块的中心归区，不截断原行；区域外内容最后保留。手工页优先阅读顺序，页眉/脚注/图注文字保留正文；未配置页沿原自动推断。区域不可重叠。"), TextWrapping = TextWrapping.Wrap
        });
        _fields.Children.Add(SourceHashText);
        _fields.Children.Add(Grid);
        // Binding paths name DocxReadingRegionRow properties. Each column takes an equal star
        // share of the grid width.
        foreach ((string header, string path) in new[]{(UiText.T("物理页"),"Page"),(UiText.T("左"),"Left"),
            (UiText.T("下"),"Bottom"),(UiText.T("右"),"Right"),(UiText.T("上"),"Top")})
        {
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(path),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        }
        Grid.ItemsSource = Rows;
        var buttons = new WrapPanel();
        foreach (var button in new[]{AddButton,RemoveButton,UpButton,DownButton})
        {
            buttons.Children.Add(button);
        }
        _fields.Children.Add(buttons);
        _fields.Children.Add(ConfirmedCheck);
        // The new row's cells are blank. Read throws on it until its page and coordinates are
        // filled in.
        AddButton.Click += (_,_)=>{ Rows.Add(new DocxReadingRegionRow()); ConfirmedCheck.IsChecked=false; };
        RemoveButton.Click += (_,_)=>
        {
            if (Grid.SelectedItem is DocxReadingRegionRow row) Rows.Remove(row);
            ConfirmedCheck.IsChecked=false;
        };
        UpButton.Click += (_, _) => Move(-1);
        DownButton.Click += (_, _) => Move(1);
        // This event is raised for cancelled cell edits as well as committed ones, so any edit
        // attempt clears the confirmation.
        Grid.CellEditEnding += (_,_)=>ConfirmedCheck.IsChecked=false;
        EnabledCheck.Checked += (_,_)=>_fields.IsEnabled=true;
        EnabledCheck.Unchecked += (_,_)=>_fields.IsEnabled=false;
        // Starts with the feature off: unchecked, disabled, with an empty hash and no rows.
        Load(null);
    }

    /// <summary>
    /// Moves the selected row one step, and only by -1 or 1. For example, the first row with -1
    /// gives a target of -1 and nothing changes, while index 2 of 4 rows with +1 moves to index 3.
    /// The moved row is selected again, so repeated clicks keep moving the same row.
    /// </summary>
    public void Move(int offset)
    {
        if (offset is not -1 and not 1 || Grid.SelectedItem is not DocxReadingRegionRow row)
        {
            return;
        }
        int from=Rows.IndexOf(row), to=from+offset;
        if (to < 0 || to >= Rows.Count)
        {
            return;
        }
        Rows.Move(from,to);
        Grid.SelectedItem=row;
        ConfirmedCheck.IsChecked=false;
    }

    public void Load(PdfDocxReadingOptions? options)
    {
        // A null options value means the feature is off.
        EnabledCheck.IsChecked=options is not null;
        _fields.IsEnabled=options is not null;
        SourceHashText.Text=options?.SourceSha256??"";
        Rows.Clear();
        // Add checks EnabledCheck and clears ConfirmedCheck for each region. The confirmation must
        // therefore be restored after this loop, not before it.
        foreach (var region in options?.Regions??[]) Add(region);
        ConfirmedCheck.IsChecked=options?.Confirmed==true;
    }

    public void Add(PdfDocxReadingRegion region)
    {
        Rows.Add(new DocxReadingRegionRow
        {
            Page=region.Page.ToString(CultureInfo.InvariantCulture),
            Left=Number(region.Left),Bottom=Number(region.Bottom),
            Right=Number(region.Right),Top=Number(region.Top),
        });
        EnabledCheck.IsChecked=true;
        Grid.SelectedItem=Rows.Last();
        ConfirmedCheck.IsChecked=false;
    }

    /// <summary>
    /// Returns null while the feature is disabled. Otherwise, pending cell and row edits are
    /// committed first so a value still being typed is included.
    /// </summary>
    public PdfDocxReadingOptions? Read(bool requireConfirmation=true)
    {
        if (!EnabledCheck.IsChecked.GetValueOrDefault()) return null;
        Grid.CommitEdit(DataGridEditingUnit.Cell,true);
        Grid.CommitEdit(DataGridEditingUnit.Row,true);
        var value=new PdfDocxReadingOptions
        {
            SourceSha256=SourceHashText.Text.Trim(),
            Confirmed=ConfirmedCheck.IsChecked.GetValueOrDefault(),
            Regions=Rows.Select(row=>new PdfDocxReadingRegion
        {
            Page=int.TryParse(row.Page,out var page)?page:throw new ArgumentException(UiText.T("阅读区物理页须为整数。")),
            Left=Coordinate(row.Left),Bottom=Coordinate(row.Bottom),Right=Coordinate(row.Right),Top=Coordinate(row.Top),
        }).ToArray()};
        // Passing false skips ValidateOptions, so unconfirmed or unvalidated options can still be
        // read.
        if (requireConfirmation) PdfDocxReadingPolicy.ValidateOptions(value);
        return value;
    }

    /// <summary>
    /// The round-trip format lets Coordinate parse the shown text back to the same double.
    /// </summary>
    private static string Number(double value)=>value.ToString("R",CultureInfo.InvariantCulture);
    /// <summary>
    /// NumberStyles.Float accepts values such as "12.5", "-3" or "1e2" but rejects "12,5", because
    /// it allows no thousands separators. Any rejected value throws.
    /// </summary>
    private static double Coordinate(string value)=>double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out var parsed)
        ?parsed:throw new ArgumentException(UiText.T("阅读区坐标须使用小数点数值。"));
}
