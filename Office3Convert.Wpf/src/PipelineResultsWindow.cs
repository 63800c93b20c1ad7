/*
 * Shows a read-only WPF view of one recorded pipeline attempt, with its steps in the upper grid
 * and its per-item inputs and outputs in the lower grid. The attempt list combines the attempts
 * read from an optional checkpoint file with the given report path. Picking an attempt reloads
 * both grids through LoadReportAsync. Every selection, button and the Loaded handler go through
 * Run, which allows one operation at a time, disables the controls meanwhile and turns exceptions
 * into a status message. Closing is refused while an operation is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class PipelineResultsWindow : Window
{
    /// <summary>
    /// Receives each resolved path to open. Unless the constructor is given a replacement, it hands
    /// the path to the shell's associated application through UseShellExecute.
    /// </summary>
    private readonly Action<string> _open;
    /// <summary>
    /// Set while the Loaded handler assigns ItemsSource and SelectedItem, so the SelectionChanged
    /// events those assignments raise do not start a second load.
    /// </summary>
    private bool _loading;
    public bool IsWorking { get; private set; }
    public ConversionPipelineResult? Result { get; private set; }
    public ComboBox AttemptsBox { get; } = new() { MinWidth = 350, Margin = new Thickness(4) };
    public DataGrid StepsGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 170 };
    public DataGrid ArtifactsGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true };
    public Button OpenButton { get; } = new() { Content = UiText.T("预览 / 打开所选文件"), Margin = new Thickness(4) };
    public Button FolderButton { get; } = new() { Content = UiText.T("定位所在目录"), Margin = new Thickness(4) };
    public Button ReloadButton { get; } = new() { Content = UiText.T("重读此历史报告"), Margin = new Thickness(4) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public PipelineResultsWindow(string reportPath, string? checkpointPath = null, Action<string>? open = null)
    {
        _open = open ?? (path => Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }));
        WindowUsability.Attach(this);
        Title = UiText.T("流程实测结果与来源追踪"); Width = 1100; Height = 760;
        var root = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiText.T("仅展示所选历史尝试记录的实际步骤与逐项输入/输出，不使用计划估计。复用须源、定义、输入及输出检查点验证；旧报告无映射时明确缺失。打开入口使用系统关联查看器，当前路径存在不代表内容仍符合历史hash。"), TextWrapping = TextWrapping.Wrap });
        var line = new WrapPanel(); foreach (FrameworkElement element in new FrameworkElement[] { AttemptsBox, ReloadButton, OpenButton, FolderButton }) line.Children.Add(element);
        top.Children.Add(line); top.Children.Add(Status); top.Children.Add(StepsGrid);
        root.Children.Add(ArtifactsGrid); Content = root;
        // Only string items trigger a load, and nothing loads while _loading is set.
        AttemptsBox.SelectionChanged += (_, _) => { if (!_loading && AttemptsBox.SelectedItem is string path) Run(() => LoadReportAsync(path)); };
        ReloadButton.Click += (_, _) => { if (Result is not null) Run(() => LoadReportAsync(Result.ReportPath)); }; OpenButton.Click += (_, _) => Run(() => OpenSelectedAsync(false));
        FolderButton.Click += (_, _) => Run(() => OpenSelectedAsync(true));
        Loaded += (_, _) => Run(async () =>
        {
            // Attempts are read on a worker thread, and only when a checkpoint path is given and
            // that file exists. Otherwise the list holds just the report.
            IReadOnlyList<string> attempts = checkpointPath is not null && File.Exists(checkpointPath)
                ? await Task.Run(() => PipelineResultTrace.Attempts(checkpointPath)) : Array.Empty<string>();
            _loading = true;
            try
            {
                // The report is appended as a full path and duplicates are dropped ignoring case.
                // For example, attempts [A, B] where B equals the report's full path give [A, B],
                // not [A, B, B].
                AttemptsBox.ItemsSource = attempts.Concat(new[] { Path.GetFullPath(reportPath) }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                AttemptsBox.SelectedItem = Path.GetFullPath(reportPath);
            }
            finally { _loading = false; }
            await LoadReportAsync(reportPath);
        });
        // Cancels closing while Run is executing an operation.
        Closing += (_, args) => { if (IsWorking) args.Cancel = true; };
    }

    /// <summary>
    /// Clears Result and both grids before loading. If the load fails, the window is then empty
    /// rather than still showing the previous attempt, and ReloadButton does nothing until a load
    /// succeeds.
    /// </summary>
    public async Task LoadReportAsync(string path)
    {
        Result = null;
        ArtifactsGrid.ItemsSource = null;
        StepsGrid.ItemsSource = null;
        Status.Text = UiText.T("只读加载实际尝试…");
        var pipeline = await Task.Run(() => PipelineResultTrace.Load(path));
        var rows = PipelineResultTrace.Rows(pipeline); Result = pipeline; ArtifactsGrid.ItemsSource = rows;
        // A null or unrecognised route reason falls back to the linear-flow text. Mapping says
        // per-item records exist when Trace is set; a conditional skip when only Route is set; and
        // an old report without mapping when neither is set.
        StepsGrid.ItemsSource = pipeline.Steps.Select(step => new
        {
            step.Sequence, step.Operation, Status = step.Status, Reused = step.Reused,
            step.Route?.SourceStep, step.Route?.SelectedStep,
            PathReason = step.Route?.Reason switch { "ForkSelected" => UiText.T("明确多输出，选中此分支"), "ConditionNotMatched" => UiText.T("条件未匹配，未执行"), "FirstMatchingBranch" => UiText.T("首个匹配，选中此分支"), "OtherBranchSelected" => UiText.T("选中另一分支"), "SourceUnavailable" => UiText.T("来源未执行或未成功"), _ => UiText.T("线性流程") },
            Decision = Reason(step.Trace?.DecisionReason),
            Mapping = step.Trace is null
                ? (step.Route is null ? UiText.T("旧报告未记录逐项映射") : UiText.T("条件跳过，无实转映射"))
                : UiText.T("实际批次逐项记录"), step.ReportPath
        }).ToArray();
        Status.Text = UiText.F($"实际尝试{pipeline.PipelineId}：{pipeline.Status}；{pipeline.Steps.Count}个已记录步骤，{rows.Count}条输入/输出。报告：{pipeline.ReportPath}。历史尝试保持只读。");
    }

    public async Task OpenSelectedAsync(bool folder)
    {
        // This exception and any failure below reach Run, which shows its generic status message.
        if (ArtifactsGrid.SelectedItem is not PipelineArtifactRow row) throw new InvalidOperationException(UiText.T("请先选择实际输入或输出。"));
        var target = await Task.Run(() => PipelineResultTrace.ResolveExisting(row, folder));
        // Opening a file, as opposed to its folder, needs an existing directory or an extension in
        // SafeExtensions. For example, "out.exe" is rejected, while "out.PDF" passes because the
        // set ignores case.
        if (!folder && !Directory.Exists(target) && !SafeExtensions.Contains(Path.GetExtension(target)))
            throw new InvalidOperationException(UiText.T("此格式请先定位目录，再使用合适的查看器。"));
        _open(target);
        Status.Text = UiText.F($"已定位实际步骤{row.Step}、项目{(row.Item?.ToString() ?? UiText.T("未知"))}的{row.Kind}：{target}。");
    }

    private static readonly HashSet<string> SafeExtensions = new(StringComparer.OrdinalIgnoreCase) { ".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".txt", ".csv", ".docx", ".xlsx", ".doc", ".xls", ".rtf", ".html" };
    /// <summary>
    /// Maps the recorded decision code to display text. A null or unrecognised code gets the
    /// fallback text for reports that saved no reuse basis.
    /// </summary>
    private static string Reason(string? reason) => reason switch
    {
        "FreshRun" => UiText.T("实际首次执行"), "VerifiedCheckpointBranch" => UiText.T("独立分支定义、输入及全部输出指纹验证后复用"),
        "VerifiedCheckpointPrefix" => UiText.T("原定义、源/步骤输入及全部输出指纹验证后复用"), "SourceChanged" => UiText.T("源变化后重新执行"),
        "DefinitionChanged" => UiText.T("步骤定义变化后执行"), "InputChanged" => UiText.T("步骤输入变化后执行"),
        "OutputMissingOrChanged" => UiText.T("旧输出缺失、变化或无法校验后执行"), "IncompleteStep" => UiText.T("旧步骤未完成后执行"),
        "PriorStepChanged" => UiText.T("前序步骤重新执行后的依赖步骤"), "NoVerifiedOutputs" => UiText.T("无可验证旧输出"), _ => UiText.T("旧报告未保存复用依据")
    };
    /// <summary>
    /// Returns at once while another operation is running, so clicks made meanwhile are dropped
    /// rather than queued. Because the method is async void, every exception is caught here.
    /// FileNotFoundException gets its own message and all others get a generic one. The finally
    /// block re-enables the controls that were disabled on entry.
    /// </summary>
    private async void Run(Func<System.Threading.Tasks.Task> action)
    {
        if (IsWorking) return; IsWorking = true; AttemptsBox.IsEnabled = ReloadButton.IsEnabled = OpenButton.IsEnabled = FolderButton.IsEnabled = ArtifactsGrid.IsEnabled = false;
        try { await action(); }
        catch (FileNotFoundException) { Status.Text = UiText.T("实际报告或输出已缺失；所选历史尝试保持，可重新选择尝试或核对文件。"); }
        catch (Exception) { Status.Text = UiText.T("实际报告或结果无法定位；请核对文件及记录结构。历史未改写。"); }
        finally { IsWorking = false; AttemptsBox.IsEnabled = ReloadButton.IsEnabled = OpenButton.IsEnabled = FolderButton.IsEnabled = ArtifactsGrid.IsEnabled = true; }
    }
}
