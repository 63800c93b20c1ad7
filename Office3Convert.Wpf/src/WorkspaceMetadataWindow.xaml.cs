/*
 * Exports settings and pipeline source mappings into a metadata package, previews importing a
 * package into target settings with an optional old-to-new root remap, applies a confirmed
 * preview, and lists mappings stored beside the target settings, all through
 * WorkspaceMetadataMigration. Each operation reads its inputs from text fields on the UI thread,
 * then goes through RunAsync, which runs the work on the thread pool with a cancellation token,
 * tracks the task in _active and restores the controls afterwards. Editing any field clears the
 * held Preview and unchecks the confirmation, so Apply runs only a preview the user has just
 * confirmed. Closing while work runs cancels it and delays the close until the task ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class WorkspaceMetadataWindow : Window
{
    /// <summary>
    /// Last started operation; it is never cleared, so IsBusy tests whether it has completed rather
    /// than whether it is set.
    /// </summary>
    private Task? _active;
    /// <summary>
    /// Set only inside RunAsync and nulled in its finally before the using disposes the source, so
    /// Cancel and Closing reach only a live source.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// _closing blocks new operations and browsing once a close has begun; _allowClose lets the
    /// delayed second Close pass the Closing handler.
    /// </summary>
    private bool _closing, _allowClose;

    public WorkspaceMigrationPreview? Preview { get; private set; }
    public WorkspaceMetadataExport? LastExport { get; private set; }
    public WorkspaceMetadataApplied? LastApplied { get; private set; }
    public bool IsBusy => _active is { IsCompleted: false };

    /// <summary>
    /// Shared shape of the three result grids: read-only, with columns generated from the
    /// properties of whatever rows are bound.
    /// </summary>
    private static DataGrid Grid() => new()
    { IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false };
    public TextBox SettingsSourceText { get; } = new()
    { Margin = new Thickness(3), Text = Office3ConvertSettingsStore.DefaultPath };
    public TextBox ReportsText { get; } = new()
    { Margin = new Thickness(3), AcceptsReturn = true, Height = 52, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    public TextBox PackageText { get; } = new() { Margin = new Thickness(3) };
    public TextBox TargetSettingsText { get; } = new()
    { Margin = new Thickness(3), Text = Office3ConvertSettingsStore.DefaultPath };
    public TextBox OldRootText { get; } = new() { Margin = new Thickness(3) };
    public TextBox NewRootText { get; } = new() { Margin = new Thickness(3) };
    public Button ExportButton { get; } = new()
    { Content = UiText.T("导出所选元数据"), Margin = new Thickness(4) };
    public Button PreviewButton { get; } = new()
    { Content = UiText.T("预览导入与路径绑定"), Margin = new Thickness(4) };
    public Button ApplyButton { get; } = new()
    { Content = UiText.T("应用已确认的预览"), Margin = new Thickness(4), IsEnabled = false };
    public Button LoadButton { get; } = new()
    { Content = UiText.T("查看目标已有来源映射"), Margin = new Thickness(4) };
    public Button CancelButton { get; } = new()
    { Content = UiText.T("取消"), Margin = new Thickness(4), IsEnabled = false };
    public CheckBox ConfirmCheck { get; } = new()
    { Content = UiText.T("已检查设置差异和路径状态，确认写入目标设置及来源映射"), Margin = new Thickness(4) };
    public TextBlock Status { get; } = new()
    { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
    public DataGrid SettingsGrid { get; } = Grid();
    public DataGrid PathsGrid { get; } = Grid();
    public DataGrid SourcesGrid { get; } = Grid();

    public WorkspaceMetadataWindow()
    {
        Title = UiText.T("工作区元数据迁移"); Width = 1080; Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowUsability.Attach(this);

        // Children dock in the order added: the command panel at the bottom, the field list at the
        // top, and the tabs, added last, fill the remaining space.
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var command = new StackPanel(); DockPanel.SetDock(command, Dock.Bottom); root.Children.Add(command);
        command.Children.Add(ConfirmCheck);
        var buttons = new WrapPanel();
        foreach (var button in new[] { ExportButton, PreviewButton, ApplyButton, LoadButton, CancelButton }) buttons.Children.Add(button);
        command.Children.Add(buttons); command.Children.Add(Status);

        var fields = new StackPanel();
        var fieldScroll = new ScrollViewer
        { Content = fields, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(fieldScroll, Dock.Top); root.Children.Add(fieldScroll);
        fields.Children.Add(new TextBlock
        { Text = UiText.T("导出所选设置的数值/布尔/枚举及输出、工具目录，并保存所选流程结果中的来源映射。正文、复核文字、自由文本参数、注册资料和凭据不进入迁移包。导入先预览，历史报告保持原样；存在路径不代表内容仍符合历史指纹。导入当前设置后，请重新打开主窗口使用。"), TextWrapping = TextWrapping.Wrap });
        Field(UiText.T("导出设置JSON（留空则只导出流程映射）"), SettingsSourceText, () => Open(SettingsSourceText, false));
        Field(UiText.T("导出流程结果JSON（每行一份，可多选）"), ReportsText, () => Open(ReportsText, true));
        Field(UiText.T("迁移包JSON（导出或导入）"), PackageText, () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            { Filter = UiText.T("元数据迁移JSON|*.json"), AddExtension = true, DefaultExt = ".json", OverwritePrompt = false };
            if (dialog.ShowDialog(this) == true) PackageText.Text = dialog.FileName;
        });
        Field(UiText.T("目标设置JSON（导入时使用；原文件会备份）"), TargetSettingsText, () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            { Filter = UiText.T("设置JSON|*.json"), AddExtension = true, DefaultExt = ".json", OverwritePrompt = false };
            if (dialog.ShowDialog(this) == true) TargetSettingsText.Text = dialog.FileName;
        });
        Field(UiText.T("旧根目录（可选，与新根目录成对填写）"), OldRootText, () => Folder(OldRootText));
        Field(UiText.T("新根目录（本地；只改引用，不复制原文和输出）"), NewRootText, () => Folder(NewRootText));

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = UiText.T("设置差异"), Content = SettingsGrid });
        tabs.Items.Add(new TabItem { Header = UiText.T("路径状态与绑定"), Content = PathsGrid });
        tabs.Items.Add(new TabItem { Header = UiText.T("历史来源映射"), Content = SourcesGrid });
        root.Children.Add(tabs);

        foreach (var field in new[] { SettingsSourceText, ReportsText, PackageText, TargetSettingsText, OldRootText, NewRootText })
            field.TextChanged += (_, _) => Invalidate();
        ConfirmCheck.Checked += (_, _) => UpdateApply();
        ConfirmCheck.Unchecked += (_, _) => UpdateApply();
        // Exceptions are discarded here; failures raised inside RunAsync have already been written
        // to Status before being rethrown.
        ExportButton.Click += async (_, _) =>
        { try { await ExportAsync(); } catch { } };
        PreviewButton.Click += async (_, _) =>
        { try { await PreviewAsync(); } catch { } };
        ApplyButton.Click += async (_, _) =>
        { try { await ApplyAsync(); } catch { } };
        LoadButton.Click += async (_, _) =>
        { try { await LoadAsync(); } catch { } };
        // Only signals the token; the work ends when it observes the token, and RunAsync then
        // reports the cancellation.
        CancelButton.Click += (_, _) => _cancellation?.Cancel();
        Closing += async (_, e) =>
        {
            // Second pass, raised by the Close call below once the pending task has finished, so
            // the window now closes normally.
            if (_allowClose) return;
            _closing = true; _cancellation?.Cancel();
            var pending = _active;
            if (pending is { IsCompleted: false })
            {
                // Must be set before the first await, because the handler returns to WPF at that
                // await and the close is decided then.
                e.Cancel = true;
                // The task's outcome is ignored; the close is retried only after the background
                // work has ended.
                try { await pending; } catch { }
                _allowClose = true;
                Close();
            }
        };

        void Field(string label, TextBox field, Action browse)
        {
            fields.Children.Add(new TextBlock { Text = label });
            var row = new DockPanel();
            var button = new Button { Content = UiText.T("选择…"), Margin = new Thickness(3) };
            // Busy() disables the text fields but not these browse buttons, so this guard keeps a
            // dialog from changing a field mid-operation.
            button.Click += (_, _) => { if (!IsBusy && !_closing) browse(); };
            DockPanel.SetDock(button, Dock.Right); row.Children.Add(button); row.Children.Add(field); fields.Children.Add(row);
        }
    }

    private void Open(TextBox field, bool multiple)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "JSON|*.json", Multiselect = multiple, CheckFileExists = true };
        // Multiple picks are joined one per line, the format ExportAsync splits ReportsText on.
        if (dialog.ShowDialog(this) == true) field.Text = string.Join(Environment.NewLine, dialog.FileNames);
    }
    private static void Folder(TextBox field)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) field.Text = dialog.SelectedPath;
    }
    private void Invalidate()
    {
        // Unchecking raises Unchecked, which calls UpdateApply; the explicit call below covers the
        // case where the box was already clear.
        Preview = null; ConfirmCheck.IsChecked = false;
        SettingsGrid.ItemsSource = PathsGrid.ItemsSource = SourcesGrid.ItemsSource = null;
        UpdateApply();
    }
    /// <summary>
    /// Apply needs all four conditions: no running task, no close in progress, a held preview and a
    /// ticked confirmation.
    /// </summary>
    private void UpdateApply() => ApplyButton.IsEnabled = !IsBusy && !_closing && Preview is not null && ConfirmCheck.IsChecked == true;
    private void Busy(bool busy)
    {
        // Export, Preview and Load stay disabled after the work ends if a close has begun, since
        // the Closing handler is about to close the window.
        ExportButton.IsEnabled = PreviewButton.IsEnabled = LoadButton.IsEnabled = !busy && !_closing;
        // The confirmation box is frozen while busy, so its state cannot change during an apply.
        CancelButton.IsEnabled = busy; ConfirmCheck.IsEnabled = !busy;
        foreach (var field in new[] { SettingsSourceText, ReportsText, PackageText, TargetSettingsText, OldRootText, NewRootText })
            field.IsEnabled = !busy;
        // Uses the busy argument rather than IsBusy because RunAsync calls Busy(true) before
        // _active is assigned, when IsBusy would still read false.
        ApplyButton.IsEnabled = !busy && !_closing && Preview is not null && ConfirmCheck.IsChecked == true;
    }
    private async Task<T> RunAsync<T>(Func<CancellationToken, T> action, Action<T> completed)
    {
        if (IsBusy || _closing) throw new InvalidOperationException(UiText.T("已有工作区操作正在进行。"));
        using var cancel = new CancellationTokenSource();
        // LastApplied is cleared for every operation, so it describes only an apply that was the
        // most recent operation and succeeded.
        _cancellation = cancel; LastApplied = null; Busy(true);
        Status.Text = UiText.T("正在处理元数据…");
        try
        {
            // The action runs on the thread pool, which is why callers read control values
            // beforehand; the await resumes on the UI thread, so completed may touch controls.
            var task = Task.Run(() => action(cancel.Token)); _active = task;
            var result = await task; completed(result); return result;
        }
        catch (Exception ex)
        {
            // The message is shown, then rethrown so the returned task faults for awaiting
            // callers; an exception from completed is handled the same way.
            Status.Text = ex is OperationCanceledException ? UiText.T("操作已取消。") : ex.Message; throw;
        }
        finally { _cancellation = null; Busy(false); }
    }

    public Task<WorkspaceMetadataExport> ExportAsync()
    {
        // A blank settings path becomes null.
        var settings = Null(SettingsSourceText.Text);
        // Each non-empty line is one report path: "a.json\r\nb.json" splits into a.json, an empty
        // entry that is dropped, and b.json, giving two paths.
        var reports = ReportsText.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim()).ToArray();
        var package = PackageText.Text;
        // LastExport is cleared first so a failed or cancelled export leaves it null.
        Invalidate(); LastExport = null;
        return RunAsync(token => WorkspaceMetadataMigration.Export(
            settings, reports, package, OutputPathPolicy.Reject, token), result =>
        {
            // Writing PackageText raises TextChanged and so Invalidate again, which finds nothing
            // new to clear.
            LastExport = result; PackageText.Text = result.PackagePath;
            Status.Text = UiText.F(
                $"已导出{result.SettingCount}项非敏感设置、{result.ReportCount}份报告的{result.SourceCount}条来源映射；未复制正文或原报告。");
        });
    }
    public Task<WorkspaceMigrationPreview> PreviewAsync()
    {
        var package = PackageText.Text;
        var target = TargetSettingsText.Text;
        var oldRoot = Null(OldRootText.Text);
        var newRoot = Null(NewRootText.Text);
        // The old preview is dropped before the run, so a failed preview leaves Apply disabled.
        Invalidate();
        return RunAsync(token => WorkspaceMetadataMigration.Preview(package, target, oldRoot, newRoot, token), result =>
        {
            // Invalidate cleared the confirmation before the run, so the user must tick it again
            // after seeing these grids.
            Preview = result; SettingsGrid.ItemsSource = result.Settings; PathsGrid.ItemsSource = result.Paths;
            ShowSources(result.Reports);
            // Missing paths count alone; UnsafeOrUnavailable and RemoteNotChecked together count as not checked.
            Status.Text = UiText.F(
                $"只读预览：{result.ReportCount}份历史报告，{result.Paths.Count(path => path.State is WorkspacePathState.Missing)}个路径缺失，{result.Paths.Count(path => path.State is WorkspacePathState.UnsafeOrUnavailable or WorkspacePathState.RemoteNotChecked)}个路径未核对。确认前不写入。");
        });
    }
    public Task<WorkspaceMetadataApplied> ApplyAsync()
    {
        // Through the button this cannot throw, because Apply is enabled only while a preview is
        // held.
        var preview = Preview ?? throw new InvalidOperationException(UiText.T("请先预览。"));
        // The checkbox state is captured now because the worker thread cannot read the control.
        var confirmed = ConfirmCheck.IsChecked == true;
        // No Invalidate runs first, so a failed or cancelled apply keeps the preview and
        // confirmation, and Apply becomes clickable again for a retry.
        return RunAsync(token => WorkspaceMetadataMigration.Apply(preview, confirmed, token), result =>
        {
            // Invalidate after success discards the applied preview, so the same preview cannot be
            // applied twice.
            LastApplied = result; Invalidate();
            Status.Text = UiText.F(
                $"已导入并保留{result.BackupPaths.Count}份旧文件备份。来源映射：{result.MetadataPath}。重新打开主窗口后使用导入的设置，当前队列未改动。");
        });
    }
    public Task<WorkspaceMetadataReceipt> LoadAsync()
    {
        // The mapping file sits beside the target settings: for C:\cfg\settings.json it is
        // C:\cfg\workspace-metadata.json; a relative path is first resolved against the current
        // directory.
        var metadata = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(TargetSettingsText.Text))!,
            "workspace-metadata.json");
        Invalidate();
        // Only PathsGrid and SourcesGrid are filled; Preview stays null, so Apply remains disabled
        // after a load.
        return RunAsync(token => WorkspaceMetadataMigration.LoadImported(metadata, token), result =>
        {
            PathsGrid.ItemsSource = result.Paths;
            ShowSources(result.Package.Reports);
            Status.Text = UiText.F(
                $"已读取{result.Package.Reports.Count}份历史来源映射并更新路径存在状态；没有验证文件正文或修改原报告。");
        });
    }
    /// <summary>
    /// One row per source, each carrying its report's PipelineId and MappingIncomplete; reports
    /// with 3 and 0 sources give 3 rows, and the grid takes its columns from the anonymous type's
    /// properties.
    /// </summary>
    private void ShowSources(IReadOnlyList<WorkspaceReportMetadata> reports) => SourcesGrid.ItemsSource = reports
        .SelectMany(report => report.Sources.Select(source => new
        {
            report.PipelineId, report.MappingIncomplete, source.Step, source.Item, source.Operation,
            source.Status, source.Reused, source.Kind, source.OriginalPath, source.SourceStep, source.ParentOutput
        })).ToArray();
    /// <summary>
    /// Blank or whitespace-only text becomes null; other text is trimmed, so " C:\root " becomes
    /// "C:\root".
    /// </summary>
    private static string? Null(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
