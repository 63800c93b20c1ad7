/*
 * Two WPF windows for OCR work: one lists, previews and imports local Tesseract language models
 * through OcrLocalModelManager, the other flags numeric OCR fragments for manual revision and
 * saves them as a separate correction document. In the models window, a single Run method serves
 * three modes (list, preview, apply) off the UI thread. The IsWorking flag and one shared
 * CancellationTokenSource govern which controls are enabled and how the window closes. An import
 * needs a preview built from the current inputs and a positive confirmation. The review window
 * replaces its document with each accepted or loaded one, then reanalyzes so decided candidates
 * disappear.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Window for inspecting and importing Tesseract models; the public properties expose state and
/// controls so callers can read the outcome of each run.
/// </summary>
public sealed class OcrLocalModelsWindow : Window
{
    /// <summary>
    /// Gate consulted before an import; the caller may pass its own, otherwise a Yes/No message box
    /// listing the preview's languages is used.
    /// </summary>
    private readonly Func<OcrModelImportPreview, bool> _confirm;
    /// <summary>
    /// One source per run: disposed and replaced when a run starts, cancelled by the cancel button
    /// or a close attempt, disposed when the window closes.
    /// </summary>
    private CancellationTokenSource? _cancel;
    private readonly OcrLocalModelManager _manager = new();
    /// <summary>
    /// Set when the user tries to close during a run; Run's finally block then calls Close again
    /// once the work has ended.
    /// </summary>
    private bool _closing;

    public bool IsWorking { get; private set; }
    public string? LastError { get; private set; }
    public OcrModelImportPreview? Preview { get; private set; }
    public OcrModelInventory? Inventory { get; private set; }

    private readonly Button _browseEngine = new() { Content = UiText.T("选择现有引擎…") };
    private readonly Button _browsePackage = new() { Content = UiText.T("选择本地包…") };
    public TextBox Tools { get; } = new() { Width = 650 };
    public TextBox Package { get; } = new() { Width = 650 };
    public TextBox Languages { get; } = new() { Width = 280 };
    public Button RefreshButton { get; } = new() { Content = UiText.T("查看现有模型") };
    public Button PreviewButton { get; } = new() { Content = UiText.T("预览所选语言") };
    /// <summary>
    /// Starts disabled and is re-enabled only by Controls, and only while a preview exists and no
    /// run is active.
    /// </summary>
    public Button ApplyButton { get; } = new() { Content = UiText.T("确认并导入"), IsEnabled = false };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消"), IsEnabled = false };
    public DataGrid InventoryGrid { get; } = Grid(220);
    /// <summary>
    /// A NaN height lets this grid size itself to its content and the dock space, unlike the fixed
    /// 220-pixel inventory grid.
    /// </summary>
    public DataGrid PreviewGrid { get; } = Grid(double.NaN);
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public OcrLocalModelsWindow(string toolsDirectory,
        Func<OcrModelImportPreview, bool>? confirm = null)
    {
        _confirm = confirm ?? (preview => MessageBox.Show(
            this, UiText.F($"将启用以下语言模型：{string.Join(", ", preview.Changes.Select(change => change.Model.Language))}。\n每个模型通过当前Tesseract实际加载后才生效，原始模型保留。"),
            UiText.T("确认模型导入"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
        WindowUsability.Attach(this);
        Title = UiText.T("OCR本地模型");
        Width = 1120; Height = 760;
        Tools.Text = toolsDirectory;
        var root = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiText.T("管理本地Tesseract语言模型。Windows OCR语言由系统管理。请选择带版本、来源、SHA-256和许可证正文的本地模型包。"), TextWrapping = TextWrapping.Wrap });
        Row(top, new TextBlock { Text = UiText.T("现有引擎目录：") }, Tools, _browseEngine, RefreshButton);
        foreach (var column in new[] {
            Column(UiText.T("语言"), nameof(OcrModelInventoryItem.Language), 90),
            Column(UiText.T("模型声明版本"), nameof(OcrModelInventoryItem.Version), 140),
            Column(UiText.T("来源"), nameof(OcrModelInventoryItem.Source), 260),
            Column("SHA-256", nameof(OcrModelInventoryItem.Sha256), 250),
            Column(UiText.T("状态"), nameof(OcrModelInventoryItem.Status), 180) }) InventoryGrid.Columns.Add(column);
        top.Children.Add(InventoryGrid);
        Row(top, new TextBlock { Text = UiText.T("模型包清单：") }, Package, _browsePackage);
        Row(top, new TextBlock { Text = UiText.T("明确选择语言（逗号分隔）：") }, Languages, PreviewButton, ApplyButton, CancelButton);
        top.Children.Add(new TextBlock { Text = UiText.T("导入保存在当前数据目录，只启用列出的语言。模型版本与许可由包提供；旧模型未提供的信息显示为未知。"), TextWrapping = TextWrapping.Wrap });
        top.Children.Add(Status);
        foreach (var column in new[] {
            Column(UiText.T("语言"),"Model.Language",90), Column(UiText.T("新版本"),"Model.Version",130),
            Column(UiText.T("来源"),"Model.Source",250), Column(UiText.T("许可证"),"Model.LicenseId",120),
            Column(UiText.T("新SHA-256"),"Model.Sha256",250), Column(UiText.T("原SHA-256"),"PreviousSha256",250) }) PreviewGrid.Columns.Add(column);
        root.Children.Add(PreviewGrid);
        Content = root;
        // Only the directory containing the chosen tesseract.exe is kept, because the manager
        // works with the engine directory.
        _browseEngine.Click += (_,_) => { var d = new OpenFileDialog { Filter = "Tesseract|tesseract.exe", CheckFileExists = true }; if (d.ShowDialog(this) == true) Tools.Text = Path.GetDirectoryName(d.FileName)!; };
        _browsePackage.Click += (_,_) => { var d = new OpenFileDialog { Filter = UiText.T("本地模型清单|*.json"), CheckFileExists = true }; if (d.ShowDialog(this) == true) Package.Text = d.FileName; };
        // Outside a run, any edit to the inputs drops the preview and disables import, so an
        // import never uses a preview built from different tools, package or languages.
        foreach (var box in new[] { Tools, Package, Languages }) box.TextChanged += (_, _) => { if (!IsWorking) { Preview = null; PreviewGrid.ItemsSource = null; ApplyButton.IsEnabled = false; } };
        // Run modes are 0 to list existing models, 1 to preview the package, and 2 to apply the
        // previewed import.
        RefreshButton.Click += (_,_) => Run(0); PreviewButton.Click += (_,_) => Run(1); ApplyButton.Click += (_,_) => Run(2); CancelButton.Click += (_,_) => _cancel?.Cancel();
        // A close during work is refused, remembered and turned into a cancellation request; the
        // window closes itself after Run finishes.
        Closing += (_, args) => { if (IsWorking) { args.Cancel = true; _closing = true; _cancel?.Cancel(); } };
        Closed += (_, _) => _cancel?.Dispose();
        Status.Text = UiText.T("点击查看现有模型，或选择本地包和语言后预览。");
    }

    private static DataGrid Grid(double height) => new()
    { Height = height, AutoGenerateColumns = false, IsReadOnly = true, EnableRowVirtualization = true };
    private static DataGridTextColumn Column(string name, string path, double width) => new()
    { Header = name, Width = width, Binding = new Binding(path) };
    /// <summary>
    /// Brings enabled states in line with IsWorking and Preview; it is called before and after each
    /// run.
    /// </summary>
    private void Controls()
    {
        foreach (var control in new Control[] { Tools, Package, Languages, _browseEngine, _browsePackage, RefreshButton, PreviewButton })
            control.IsEnabled = !IsWorking;
        ApplyButton.IsEnabled = !IsWorking && Preview is not null;
        CancelButton.IsEnabled = IsWorking;
    }
    private void ShowInventory(OcrModelInventory value)
    {
        Inventory = value;
        // Projects items to anonymous rows whose property names match the column bindings, showing
        // a "not provided" text for missing version or source.
        InventoryGrid.ItemsSource = value.Models.Select(item => new { item.Language, Version = item.Version ?? UiText.T("未提供"), Source = item.Source ?? UiText.T("未提供"), item.Sha256, item.Status }).ToArray();
    }
    /// <summary>
    /// Async void because it is an event target; all visible results go to Status, and LastError
    /// records the type and message of a handled failure.
    /// </summary>
    private async void Run(int mode)
    {
        // Guards against re-entry from a second click and against starting new work after a close
        // was requested.
        if (IsWorking || _closing) return;
        // Captures the preview up front so the value shown in the confirmation is the same one
        // passed to ApplyAsync.
        var selected = Preview;
        // Returns before any state changes when there is nothing to import or the user declines.
        if (mode == 2 && (selected is null || !_confirm(selected))) return;
        var tools = Tools.Text.Trim(); var package = Package.Text.Trim();
        // Splits on commas and trims without dropping blanks, so "eng, chi_sim," yields "eng",
        // "chi_sim" and an empty entry; checking is left to the manager.
        var languages = Languages.Text.Split(',').Select(item => item.Trim()).ToArray();
        LastError = null; IsWorking = true; Controls();
        // Disposes the previous run's source before creating a fresh one, so a cancellation from
        // an earlier run cannot affect this one.
        _cancel?.Dispose(); _cancel = new CancellationTokenSource();
        Status.Text = mode == 2 ? UiText.T("正在校验并实际加载所选模型，可取消…") : UiText.T("正在读取本地模型资料…");
        try
        {
            // The token given to Task.Run only stops the task from starting; a List call already
            // running is not interrupted by it.
            if (mode == 0) { ShowInventory(await Task.Run(() => _manager.List(tools), _cancel.Token)); Status.Text = UiText.F($"现有{Inventory!.Models.Count}个语言模型。存储：{_manager.StoreDirectory}"); return; }
            if (mode == 1)
            {
                // Clears the old preview first, so a failed or cancelled preview leaves none
                // behind and import stays disabled.
                Preview = null; PreviewGrid.ItemsSource = null;
                Preview = await Task.Run(() => _manager.Preview(package, languages, tools), _cancel.Token); PreviewGrid.ItemsSource = Preview.Changes;
                Status.Text = UiText.F($"预览{Preview.Changes.Count}个所选语言；模型和许可证哈希已核对，导入时还将验证实际加载。");
                return;
            }
            // After a successful import the preview is cleared, so another import requires a new
            // preview and confirmation.
            ShowInventory(await _manager.ApplyAsync(selected!, _cancel.Token)); Preview = null; PreviewGrid.ItemsSource = null;
            Status.Text = UiText.T("所选模型已通过加载验证并启用。原始模型与未选择语言保持。");
        }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消，启用状态保持。"); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or InvalidOperationException or JsonException or System.ComponentModel.Win32Exception)
        { LastError = exception.GetType().Name + ": " + exception.Message; Preview = null; PreviewGrid.ItemsSource = null; Status.Text = UiText.T("操作未完成：") + exception.Message + UiText.T(" 请重新预览后再导入。"); }
        finally { IsWorking = false; Controls(); if (_closing) Close(); }
    }
    /// <summary>
    /// Lays the controls out in one wrapping row, overwriting each control's margin with a uniform
    /// horizontal gap.
    /// </summary>
    private static void Row(StackPanel root, params FrameworkElement[] controls)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 5, 0, 5) };
        foreach (var control in controls) { control.Margin = new Thickness(4, 0, 4, 0); row.Children.Add(control); }
        root.Children.Add(row);
    }
}

/// <summary>
/// Window for reviewing numeric OCR candidates on one source page and recording manual revisions in
/// a correction document that is saved separately.
/// </summary>
public sealed class OcrNumericReviewWindow : Window
{
    /// <summary>
    /// Replaced whenever a revision is accepted or a document is loaded; its decisions decide which
    /// candidates Analyze still shows.
    /// </summary>
    private OcrTextCorrectionDocument _document;
    private readonly int _page;
    /// <summary>
    /// True only while a save runs; it blocks analysis, accepting, loading and closing until the
    /// write completes.
    /// </summary>
    private bool _busy;

    public string? LastSavedPath { get; private set; }
    public OcrTextCorrectionDocument Document => _document;

    private static CheckBox Option(string name, bool value) => new()
    { Content = name, IsChecked = value, Margin = new Thickness(4) };
    public CheckBox Amounts { get; } = Option(UiText.T("金额"), true);
    public CheckBox Decimals { get; } = Option(UiText.T("分隔符"), true);
    public CheckBox Dates { get; } = Option(UiText.T("无效日期"), true);
    public CheckBox Confusable { get; } = Option(UiText.T("数字与字母易混"), true);
    public CheckBox LowConfidence { get; } = Option(UiText.T("低置信数字词"), true);
    /// <summary>
    /// Parsed with the invariant culture, so "0.6" is accepted while "0,6" fails.
    /// </summary>
    public TextBox Threshold { get; } = new() { Text = "0.600", Width = 80, Margin = new Thickness(4) };
    public DataGrid Candidates { get; } = new() { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Single };
    public TextBox Replacement { get; } = new() { Margin = new Thickness(4), MaxLength = 10000 };
    public Button ApplyButton { get; } = new() { Content = UiText.T("接受明确输入的人工修订"), Margin = new Thickness(4) };
    public Button SaveButton { get; } = new() { Content = UiText.T("保存独立校正文档…"), Margin = new Thickness(4) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    /// <summary>
    /// Starts from a new correction document for the workspace and runs one analysis before the
    /// window is shown.
    /// </summary>
    public OcrNumericReviewWindow(string workspace, int page)
    {
        _document = OcrTextCorrectionStore.Create(workspace); _page = page;
        Title = UiText.F($"OCR数字金额复核 · 源页{page}"); Width = 900; Height = 600; MinWidth = 600; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowUsability.Attach(this);
        var panel = new DockPanel { Margin = new Thickness(12) };
        Content = panel;
        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiText.T("规则提示需要核对的候选，不判断真实金额或编号。金额默认均需核对，多个分隔符可能只是合法千分位。原自动结果与分数保持。"), TextWrapping = TextWrapping.Wrap });
        var options = new WrapPanel();
        foreach (var option in new[] { Amounts, Decimals, Dates, Confusable, LowConfidence }) options.Children.Add(option);
        options.Children.Add(new TextBlock { Text = UiText.T("低分阈值"), VerticalAlignment = VerticalAlignment.Center });
        options.Children.Add(Threshold);
        var analyze = new Button { Content = UiText.T("按当前规则分析"), Margin = new Thickness(4) }; options.Children.Add(analyze);
        top.Children.Add(options);
        var load = new Button { Content = UiText.T("载入已有校正文档…"), Margin = new Thickness(4) }; top.Children.Add(load);
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); panel.Children.Add(bottom);
        bottom.Children.Add(new TextBlock { Text = UiText.T("先选候选，对照原件后明确输入修订。保存后可在文字校正窗口载入，再导出TXT或可搜索PDF。"), TextWrapping = TextWrapping.Wrap });
        bottom.Children.Add(Replacement);
        var actions = new WrapPanel(); actions.Children.Add(ApplyButton); actions.Children.Add(SaveButton); bottom.Children.Add(actions);
        bottom.Children.Add(Status);
        foreach (var column in new[] {
            (UiText.T("原识别片段"), nameof(OcrNumericReviewCandidate.Fragment)), (UiText.T("需核对原因"), nameof(OcrNumericReviewCandidate.RuleDisplay)),
            (UiText.T("实际置信度"), nameof(OcrNumericReviewCandidate.ConfidenceDisplay)), (UiText.T("文字位置"), nameof(OcrNumericReviewCandidate.Start))}) Candidates.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new Binding(column.Item2), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        panel.Children.Add(Candidates);
        System.Windows.Automation.AutomationProperties.SetName(Replacement, UiText.T("明确输入人工修订文字"));
        // Changing the selection clears the replacement box, so text typed for one candidate is
        // not accepted for another.
        analyze.Click += (_,_) => Analyze(); ApplyButton.Click += (_,_) => ApplySelected(); Candidates.SelectionChanged += (_,_) => Replacement.Text = "";
        load.Click += (_,_) => { var d = new OpenFileDialog { Filter = UiText.T("校正文档 (*.json)|*.json") }; if (d.ShowDialog(this) == true) try { LoadFrom(d.FileName); } catch (Exception ex) { Status.Text = ex.Message; } };
        // Suggests the input file name plus a fixed suffix and starts in the workspace's parent
        // directory.
        SaveButton.Click += async (_,_) => { var d = new SaveFileDialog { Filter = UiText.T("校正文档 (*.json)|*.json"), AddExtension = true, DefaultExt = ".json", FileName = Path.GetFileNameWithoutExtension(_document.InputFile) + "_numeric_correction.json", InitialDirectory = Path.GetDirectoryName(_document.WorkspaceDirectory) }; if (d.ShowDialog(this) == true) await SaveToAsync(d.FileName); };
        Closing += (_, args) => { if (_busy) { args.Cancel = true; Status.Text = UiText.T("正在保存，请待写入完成。"); } };
        Analyze();
    }

    /// <summary>
    /// Reads the original OCR result, applies the rules enabled by the checkboxes and the
    /// threshold, and hides every candidate whose Id already has a decision in the document.
    /// </summary>
    public void Analyze()
    {
        if (_busy) return;
        try
        {
            // An unparsable threshold becomes an exception that the catch below turns into an
            // empty list and a status message.
            if (!double.TryParse(Threshold.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) throw new ArgumentException(UiText.T("阈值须为0～1。"));
            var original = OcrTextCorrectionStore.ReadOriginal(_document);
            Candidates.ItemsSource = OcrNumericReviewRules.Analyze(original, _page, new OcrNumericReviewOptions
            {
                Amounts = Amounts.IsChecked == true, Decimals = Decimals.IsChecked == true, Dates = Dates.IsChecked == true,
                ConfusableDigits = Confusable.IsChecked == true, LowConfidenceNumbers = LowConfidence.IsChecked == true, ConfidenceThreshold = value
            }).Where(candidate => !_document.NumericReviewDecisions.Any(decision => decision.CandidateId == candidate.Id)).ToArray();
            // Shows counts of open candidates and of recorded revisions.
            Status.Text = UiText.F($"{Candidates.Items.Count} 条待核对候选；{_document.NumericReviewDecisions.Count} 次人工修订。没有词分数时显示不可用。");
        }
        catch (Exception exception) { Candidates.ItemsSource = null; Status.Text = exception.Message; }
    }
    /// <summary>
    /// Accept returns a new document; the Analyze call that follows removes the accepted candidate
    /// from the list.
    /// </summary>
    public void ApplySelected()
    {
        if (_busy) return;
        try
        {
            if (Candidates.SelectedItem is not OcrNumericReviewCandidate candidate) throw new ArgumentException(UiText.T("请先选择候选。"));
            // If Accept throws, the assignment never happens and the previous document stays in
            // place.
            _document = OcrNumericReviewRules.Accept(_document, candidate, Replacement.Text);
            Analyze();
            // Set after Analyze so the saved-revision message replaces the counts that Analyze
            // wrote.
            Status.Text = UiText.T("人工修订已暂存；请保存独立校正文档。原自动结果与评分保持。");
        }
        catch (Exception exception) { Status.Text = exception.Message; }
    }
    /// <summary>
    /// Throws instead of writing to Status; the load button handler catches and shows the message.
    /// </summary>
    public void LoadFrom(string path)
    {
        if (_busy) throw new InvalidOperationException(UiText.T("正在保存。"));
        var loaded = OcrTextCorrectionStore.Load(path);
        // The workspace paths are compared case-insensitively, so a document from a different
        // recognition result is refused.
        if (!string.Equals(loaded.WorkspaceDirectory, _document.WorkspaceDirectory, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("校正文档属于其他识别结果。"));
        _document = loaded; Analyze();
    }
    /// <summary>
    /// Disables the whole window content during the write and always restores it, whether the save
    /// succeeds or fails.
    /// </summary>
    public async Task SaveToAsync(string path)
    {
        if (_busy) return;
        _busy = true; ((UIElement)Content).IsEnabled = false;
        try { LastSavedPath = await Task.Run(() => OcrTextCorrectionStore.SaveAsync(_document, path, OutputPathPolicy.Overwrite)); Status.Text = UiText.T("校正文档已保存：") + LastSavedPath; }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally { _busy = false; ((UIElement)Content).IsEnabled = true; }
    }
}
