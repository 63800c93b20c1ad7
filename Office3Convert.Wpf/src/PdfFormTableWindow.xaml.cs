/*
 * Fills a PDF form template once per record of a CSV or XLSX table, through a WPF window with
 * three steps. Load reads the table and inspects the template's form fields, then builds one
 * MappingRow per writable text or checkbox field. Prepare turns the chosen column-to-field pairs
 * into a frozen preview. The Run button passes that preview, its confirmation hash, the tools path
 * and the password to the batch runner. Every long step goes through Work, which allows one
 * operation at a time, owns the cancellation source and refreshes control states, while any edit
 * to an input or mapping drops the preview and unticks the confirmation.
 */
using Office3Convert.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Office3Convert.Wpf;

public sealed class PdfFormTableWindow : Window
{
    /// <summary>
    /// Holds the table read by Load. It is null until Load succeeds and is reset when the template,
    /// data or sheet text changes. Prepare dereferences it with "!", relying on the Preview button
    /// being enabled only while both this and _forms are set.
    /// </summary>
    private PdfFormTableData? _data;
    /// <summary>
    /// Holds the form listing read with the current password. A password change clears it but
    /// leaves _data, so the fields must be loaded again.
    /// </summary>
    private PdfFormListing? _forms;
    /// <summary>
    /// Holds the cancellation source for the running Work call. Each Work call disposes and
    /// replaces it, and Closed disposes the last one.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Set when the user tries to close the window mid-operation. Work then refuses new actions and
    /// closes the window from its finally block.
    /// </summary>
    private bool _closing;
    private readonly string _tools;
    /// <summary>
    /// Non-null only between a successful Prepare and the next Invalidate. Run refuses to start
    /// without it.
    /// </summary>
    public PdfFormTablePreview? Preview { get; private set; }
    public PdfFormTableResult? Result { get; private set; }
    public bool IsWorking { get; private set; }
    public TextBox TemplatePath { get; } = new();
    public TextBox DataPath { get; } = new();
    public TextBox SheetName { get; } = new();
    public TextBox OutputDirectory { get; } = new();
    public PasswordBox Password { get; } = new();
    public Button LoadButton { get; } = new() { Content = UiText.T("1. 载入列与字段"), Margin = new Thickness(4) };
    public Button PreviewButton { get; } = new() { Content = UiText.T("2. 预览映射"), Margin = new Thickness(4) };
    public Button RunButton { get; } = new() { Content = UiText.T("3. 逐行生成PDF（收费）"), Margin = new Thickness(4) };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消"), Margin = new Thickness(4) };
    public CheckBox Confirm { get; } = new() { Content = UiText.T("我已检查当前映射和逐行预览，生成有效行，错误行保留在报告中"), Margin = new Thickness(4) };
    /// <summary>
    /// All three grids come from the Grid factory. Only the mapping grid is editable, so users can
    /// pick columns there.
    /// </summary>
    public DataGrid MappingGrid { get; } = Grid(150, false); public DataGrid PreviewGrid { get; } = Grid(190, true); public DataGrid ResultGrid { get; } = Grid(140, true);
    public TextBox Status { get; } = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0) };
    public ObservableCollection<MappingRow> Mappings { get; } = new();
    /// <summary>
    /// Collects the browse buttons created by File, so Controls can disable them while work runs.
    /// </summary>
    private readonly List<Button> _browse = new();

    public PdfFormTableWindow(string template, string password, string output, string tools)
    {
        _tools = tools;
        Title = UiText.T("表格驱动 PDF 批量填表"); Width = 1040; Height = 880; MinWidth = 760; MinHeight = 600;
        // A null password becomes empty so that the PasswordBox never receives null.
        TemplatePath.Text = template; Password.Password = password ?? ""; OutputDirectory.Text = output;
        var panel = new StackPanel { Margin = new Thickness(12) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = UiText.T("预览免费。仅填写普通单行文本和复选框，未映射字段保持原值。每条记录生成独立PDF，原模板与数据保留。\nCSV为UTF-8；XLSX多工作表须填写名称。数字按存储值显示，日期/格式化编号请先转成文本；公式须先转为值。"), TextWrapping = TextWrapping.Wrap });
        File(UiText.T("PDF模板"), TemplatePath, "PDF|*.pdf"); File(UiText.T("CSV / XLSX数据"), DataPath, UiText.T("表格|*.csv;*.xlsx"));
        panel.Children.Add(new TextBlock { Text = UiText.T("工作表名（CSV留空）") }); panel.Children.Add(SheetName);
        panel.Children.Add(new TextBlock { Text = UiText.T("PDF口令（仅本次使用）") }); panel.Children.Add(Password);
        panel.Children.Add(new TextBlock { Text = UiText.T("输出目录（每批创建新子目录）") }); panel.Children.Add(OutputDirectory);
        var buttons = new WrapPanel();
        foreach (var button in new[] { LoadButton, PreviewButton, RunButton, CancelButton }) buttons.Children.Add(button);
        panel.Children.Add(buttons);
        panel.Children.Add(new TextBlock { Text = UiText.T("为需要填写的字段选择数据列；空选择表示保持原值。") });
        LocalizedLayout.TranslateApplicationHeaders(PreviewGrid); LocalizedLayout.TranslateApplicationHeaders(ResultGrid);
        // Uses explicit columns. The combo column must stay at index 2, because Load reaches it by
        // position and casts it.
        MappingGrid.AutoGenerateColumns = false; MappingGrid.ItemsSource = Mappings;
        MappingGrid.Columns.Add(new DataGridTextColumn { Header = UiText.T("PDF字段"), Binding = new System.Windows.Data.Binding(nameof(MappingRow.Field)), IsReadOnly = true, Width = 300 });
        MappingGrid.Columns.Add(new DataGridTextColumn { Header = UiText.T("类型"), Binding = new System.Windows.Data.Binding(nameof(MappingRow.Type)), IsReadOnly = true, Width = 120 });
        // PropertyChanged pushes each selection into MappingRow.Column immediately, which fires
        // Invalidate at once rather than when the cell loses focus.
        MappingGrid.Columns.Add(new DataGridComboBoxColumn { Header = UiText.T("数据列"), SelectedItemBinding = new System.Windows.Data.Binding(nameof(MappingRow.Column)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 320 });
        panel.Children.Add(MappingGrid);
        panel.Children.Add(Confirm);
        panel.Children.Add(new TextBlock { Text = UiText.T("逐行填写预览（CSV记录号含表头；XLSX为原工作表行号）") });
        panel.Children.Add(PreviewGrid);
        panel.Children.Add(new TextBlock { Text = UiText.T("本次生成结果") });
        panel.Children.Add(ResultGrid);
        panel.Children.Add(Status);
        LoadButton.Click += async (_, _) => await Work(Load); PreviewButton.Click += async (_, _) => await Work(Prepare);
        RunButton.Click += async (_, _) =>
        {
            // io-hardening.md 4.4：WPF 二次确认.
            if (Preview is null || Confirm.IsChecked != true) return;
            await Work(async token =>
            {
                // io-hardening.md 5.5 step 8：用用户点击二次确认按钮前的冻结状态.
                Result = null; ResultGrid.ItemsSource = null;
                // Copies the preview and password into locals, so the background task uses the
                // values seen at click time rather than fields that Invalidate later resets.
                var preview = Preview;
                var password = Password.Password;
                // The Progress object is built inside the Task.Run lambda, on a pool thread with
                // no synchronization context. Its callbacks therefore are not marshalled to the UI
                // thread, so each report posts through Dispatcher.BeginInvoke before touching
                // Status.
                Result = await Task.Run(() => PdfFormTableBatch.RunAsync(preview, preview.ConfirmationSha256, _tools, password, token,
                    new Progress<PdfFormTableRowResult>(row => Dispatcher.BeginInvoke(() =>
                    {
                        Status.Text = UiText.F(FormattableStringFactory.Create("已处理数据行{0}：{1}", row.SourceRow, row.Status));
                    }))));
                ResultGrid.ItemsSource = Result.Rows;
                // Counts rows whose status is exactly "Succeeded". For example, 3 successes among
                // 5 rows reads as 3 of 5.
                Status.Text = UiText.F(FormattableStringFactory.Create("成功{0} / 共{1}行。逐行报告：{2}", Result.Rows.Count(row => row.Status == "Succeeded"), Result.Rows.Count, Result.ReportPath));
                // The preview is consumed, so another run needs a fresh preview and a new
                // confirmation.
                Invalidate();
            });
        };
        // Only signals the token. Work catches the resulting OperationCanceledException.
        CancelButton.Click += (_, _) => _cancel?.Cancel();
        // io-hardening.md 5.5 step 8：输入、口令或映射在预览期间改变都使预览失效.
        foreach (var box in new[] { TemplatePath, DataPath, SheetName })
            box.TextChanged += (_, _) => { _data = null; _forms = null; Mappings.Clear(); Invalidate(); };
        // An output directory change invalidates only the preview; the loaded data and mappings
        // stay usable.
        OutputDirectory.TextChanged += (_, _) => Invalidate();
        Password.PasswordChanged += (_, _) => { _forms = null; Invalidate(); };  // 4.4：PDF 口令变化也清旧预览
        Confirm.Checked += (_, _) => Controls();
        Confirm.Unchecked += (_, _) => Controls();
        // While work runs, the close is cancelled and cancellation requested. Work's finally block
        // calls Close again, and it then passes because IsWorking is false.
        Closing += (_, args) =>
        {
            if (!IsWorking) return;
            args.Cancel = true;
            _closing = true;
            _cancel?.Cancel();
        };
        // Clears the password and releases loaded data after the window is gone.
        Closed += (_, _) => { Password.Clear(); _data = null; _forms = null; Preview = null; Mappings.Clear(); PreviewGrid.ItemsSource = null; _cancel?.Dispose(); };
        Controls();

        // Adds a label and a row in which the browse button docks right and the text box fills the
        // rest. A picked file is written into the box, which fires its TextChanged reset.
        void File(string title, TextBox box, string filter)
        {
            panel.Children.Add(new TextBlock { Text = title });
            var p = new DockPanel(); var b = new Button { Content = UiText.T("选择…"), Margin = new Thickness(4) }; _browse.Add(b);
            b.Click += (_, _) => { var d = new OpenFileDialog { Filter = filter, CheckFileExists = true }; if (d.ShowDialog(this) == true) box.Text = d.FileName; };
            DockPanel.SetDock(b, Dock.Right); p.Children.Add(b); p.Children.Add(box); panel.Children.Add(p);
        }
    }

    private static DataGrid Grid(double height, bool readOnly) => new() { Height = height, IsReadOnly = readOnly, AutoGenerateColumns = true, CanUserAddRows = false, CanUserDeleteRows = false, EnableRowVirtualization = true, EnableColumnVirtualization = true, Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// Leaves _data, _forms and Mappings intact. Unticking Confirm also raises Unchecked, which
    /// refreshes the controls once more.
    /// </summary>
    private void Invalidate() { Preview = null; Confirm.IsChecked = false; PreviewGrid.ItemsSource = null; Controls(); }
    /// <summary>
    /// Derives every enabled state from IsWorking, _data, _forms, Preview and the confirmation
    /// tick. Callers must run it after changing any of these.
    /// </summary>
    private void Controls()
    {
        foreach (var box in new[] { TemplatePath, DataPath, SheetName, OutputDirectory })
            box.IsEnabled = !IsWorking;
        foreach (var browse in _browse)
            browse.IsEnabled = !IsWorking;
        Password.IsEnabled = MappingGrid.IsEnabled = LoadButton.IsEnabled = !IsWorking;
        PreviewButton.IsEnabled = !IsWorking && _data is not null && _forms is not null;
        Confirm.IsEnabled = !IsWorking && Preview is not null;
        RunButton.IsEnabled = !IsWorking && Preview is not null && Confirm.IsChecked == true;
        CancelButton.IsEnabled = IsWorking;
    }
    private async Task Work(Func<CancellationToken, Task> action)
    {
        // Returns silently if an operation is running or a close is pending. Otherwise it marks
        // the window busy and creates a fresh token for this action.
        if (IsWorking || _closing) return; IsWorking = true; Controls(); _cancel?.Dispose(); _cancel = new();
        try { await action(_cancel.Token); }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消；已完成输出与逐行报告保留。"); Invalidate(); }
        catch (Exception ex) { Status.Text = ex.Message; Invalidate(); }
        finally { IsWorking = false; Controls(); if(_closing) Close(); }
    }
    private async Task Load(CancellationToken token)
    {
        // io-hardening.md 5.5 step 3：任何输入、口令、映射候选改变都清旧预览.
        Invalidate(); _data = null; _forms = null; Mappings.Clear();
        // A blank sheet name becomes null, which is the form used for CSV input.
        var path = DataPath.Text.Trim(); var sheet = string.IsNullOrWhiteSpace(SheetName.Text) ? null : SheetName.Text;
        var template = TemplatePath.Text.Trim();
        string password = Password.Password;
        var data = await Task.Run(() => PdfFormTableData.Read(path, sheet, token), token);
        var inspection = await PdfInspectionWorker.InspectAsync(template, password, new PdfInspectionOptions { Mode = PdfInspectionMode.Forms, MaxPages = 10000, MaxTextCharacters = 200_000 }, token, null, null);
        token.ThrowIfCancellationRequested();
        // A partial or unreadable inspection is rejected, so mappings never rest on an incomplete
        // field list.
        if (!inspection.Readable || inspection.Partial || inspection.Forms is null) throw new InvalidDataException(UiText.T("表单字段未完整读取。"));
        // The fields are assigned only after both reads succeed. The leading empty choice means
        // "keep the original value".
        _data = data; _forms = inspection.Forms; var choices = new[] { "" }.Concat(data.Columns).ToArray();
        ((DataGridComboBoxColumn)MappingGrid.Columns[2]).ItemsSource = choices;
        // Only supported, writable Text or CheckBox fields get a mapping row.
        foreach (var field in inspection.Forms.Fields.Where(field => field.Supported && !field.ReadOnly && field.Type is "Text" or "CheckBox"))
        {
            var row = new MappingRow { Field = field.Name, Type = field.Type };
            // Any later column pick on this row invalidates the preview.
            row.PropertyChanged += (_, _) => Invalidate(); Mappings.Add(row);
        }
        Status.Text = UiText.F(FormattableStringFactory.Create("已读取{0}列、{1}条记录、{2}个可选字段。请选择映射，再预览。", data.Columns.Count, data.Records.Count, Mappings.Count));
    }
    private async Task Prepare(CancellationToken token)
    {
        // Commits an open combo edit, so the selection reaches Mappings before the spec is built.
        MappingGrid.CommitEdit(DataGridEditingUnit.Cell, true); MappingGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Rows left on the empty choice are omitted, so their fields keep their template values.
        var spec = new PdfFormTableSpec(1, TemplatePath.Text.Trim(), DataPath.Text.Trim(), string.IsNullOrWhiteSpace(SheetName.Text) ? null : SheetName.Text, OutputDirectory.Text.Trim(), Mappings.Where(row => row.Column.Length > 0).Select(row => new PdfFormTableMapping(row.Column, row.Field)).ToArray());
        var data = _data!; var forms = _forms!; Invalidate();
        // The token only stops Prepare from starting; a running Prepare is not interrupted.
        Preview = await Task.Run(() => PdfFormTableBatch.Prepare(spec, data, forms), token);
        token.ThrowIfCancellationRequested();
        // Flattens the preview into one grid row per field. A record with no fields gets a single
        // placeholder row carrying its error, and a checkbox with no text shows a checked or
        // unchecked label.
        PreviewGrid.ItemsSource = Preview.Rows.SelectMany(row => row.Fields.Count == 0 ? [new { row.SourceRow, Field = "", Value = "", Error = row.Error ?? "" }] : row.Fields.Select(field => new { row.SourceRow, Field = field.Name, Value = field.Text ?? (field.Checked == true ? UiText.T("选中") : UiText.T("未选中")), Error = row.Error ?? "" })).ToArray();
        Status.Text = UiText.F(FormattableStringFactory.Create("预览共{0}条记录，{1}条有错误。源字段长度和外观还会在逐行生成时验证。", Preview.Rows.Count, Preview.Rows.Count(row => row.Error is not null)));
    }
    /// <summary>
    /// The Column setter raises PropertyChanged even when the value is unchanged, and each raise
    /// invalidates the preview through the handler attached in Load.
    /// </summary>
    public sealed class MappingRow : INotifyPropertyChanged { public string Field { get; init; } = ""; public string Type { get; init; } = ""; private string _column = ""; public string Column { get => _column; set { _column = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Column))); } } public event PropertyChangedEventHandler? PropertyChanged; }
}
