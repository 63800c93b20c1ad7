/*
 * Lets the user pick which failed batch items to retry. The window wraps each item in a
 * FailedItemSelectionRow and builds one checkbox per distinct category. The grid view shows only
 * rows whose category box is checked, and toggling a category refreshes that filter. Apply keeps
 * rows that are both ticked and in a checked category, stores them in SelectedItems and sets
 * DialogResult; if there are none, it only shows a status message. A cancellation token closes the
 * window through its dispatcher, and the registration is disposed when the window closes.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class FailedItemSelectionRow : INotifyPropertyChanged
{
    /// <summary>
    /// Rows start unselected.
    /// </summary>
    private bool _selected;
    public BatchFailureRetryItem Item { get; init; } = null!;
    public int Sequence => Item.Sequence;
    public string Category => Item.Category;
    public string Inputs => string.Join("; ", Item.Input.InputFiles);
    public string Output => Item.Input.OutputDirectory;
    public bool Selected
    {
        get => _selected;
        set
        {
            _selected = value;
            // Raising the change lets the checkbox column show values set from code.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class FailedItemSelectionWindow : Window
{
    private readonly IReadOnlyList<FailedItemSelectionRow> _rows;
    private readonly ICollectionView _view;
    private readonly CancellationTokenRegistration _cancel;
    public DataGrid Rows { get; } = new() { AutoGenerateColumns = false, CanUserAddRows = false };
    public IReadOnlyDictionary<string, CheckBox> Categories { get; }
    public Button ApplyButton { get; } = new()
    {
        Content = UiText.T("确认仅重跑勾选项目"),
        Margin = new Thickness(4),
    };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    public IReadOnlyList<BatchFailureRetryItem> SelectedItems { get; private set; } = [];
    public FailedItemSelectionWindow(
        IReadOnlyList<BatchFailureRetryItem> items,
        CancellationToken token = default)
    {
        // Built once, so a row keeps its Selected value while filtered out of view.
        _rows = items.Select(item => new FailedItemSelectionRow { Item = item }).ToArray();
        _view = CollectionViewSource.GetDefaultView(_rows);
        Title = UiText.T("选择本轮失败重试项");
        Width = 1000;
        Height = 650;
        MinWidth = 600;
        MinHeight = 440;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        WindowUsability.Attach(this);
        var root = new DockPanel { Margin = new Thickness(12) };
        Content = root;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock
        {
            Text = UiText.T("先勾选失败类别，再勾选具体项目。只重跑两者同时选中的项目；原报告和其他项目保持。密码未保存，必要时须重新输入。"), TextWrapping = TextWrapping.Wrap
        });
        var categoryPanel = new WrapPanel();
        // Distinct ensures the dictionary keys are unique. Every row's category is a key, so the
        // lookups in the filter and in Apply find an entry.
        Categories = items.Select(item=>item.Category).Distinct().OrderBy(value=>value)
            .ToDictionary(value=>value,value=>new CheckBox { Content=value, Margin=new Thickness(4) });
        foreach(var pair in Categories)
        {
            categoryPanel.Children.Add(pair.Value);
            pair.Value.Checked+=(_,_)=>_view.Refresh();
            pair.Value.Unchecked+=(_,_)=>_view.Refresh();
        }
        top.Children.Add(categoryPanel);
        // No category starts checked, so the grid is empty until the user ticks one.
        _view.Filter = value=>value is FailedItemSelectionRow row && Categories[row.Category].IsChecked==true;
        _view.Refresh();
        var bottom = new WrapPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(ApplyButton);
        var cancel = new Button { Content = UiText.T("取消并保留"), Margin = new Thickness(4) };
        bottom.Children.Add(cancel);
        DockPanel.SetDock(Status, Dock.Bottom);
        root.Children.Add(Status);
        Rows.ItemsSource = _view;
        // Writes each tick to Selected at once, instead of waiting for the cell edit to be
        // committed.
        Rows.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = UiText.T("本轮重跑"), Binding =
                new Binding(nameof(FailedItemSelectionRow.Selected))
                { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
        });
        foreach ((string header,string path) in new[]{(UiText.T("原序号"),nameof(FailedItemSelectionRow.Sequence)),
            (UiText.T("类别"),nameof(FailedItemSelectionRow.Category)),
            (UiText.T("输入"),nameof(FailedItemSelectionRow.Inputs)),
            (UiText.T("输出目录"),nameof(FailedItemSelectionRow.Output))})
        {
            Rows.Columns.Add(new DataGridTextColumn
            {
                Header=header,Binding=new Binding(path),IsReadOnly=true,
                Width=new DataGridLength(1,DataGridLengthUnitType.Star)
            });
        }
        root.Children.Add(Rows);
        ApplyButton.Click += (_, _) => Apply();
        cancel.Click += (_,_)=>Close();
        // The token callback may run on another thread, so Close is queued on the window's
        // dispatcher. An already cancelled token runs the callback at once.
        _cancel=token.Register(()=>Dispatcher.BeginInvoke(Close));
        // Disposing the registration stops the callback once the window is gone.
        Closed+=(_,_)=>_cancel.Dispose();
        Status.Text = UiText.F($"{items.Count}个失败项目；默认尚未选择类别或项目。");
    }

    public void Apply()
    {
        // Commits pending edits so the most recent checkbox click is counted.
        Rows.CommitEdit();
        Rows.CommitEdit(DataGridEditingUnit.Row,true);
        // A row ticked earlier whose category was then unchecked is left out, even though it is
        // still marked Selected.
        var chosen=_rows.Where(row=>row.Selected && Categories[row.Category].IsChecked==true)
            .Select(row => row.Item).ToArray();
        if (chosen.Length == 0) { Status.Text = UiText.T("请明确选择失败类别及至少一个项目。"); return; }
        SelectedItems = chosen;
        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }
}
