/*
 * A WPF dialog that lets the user choose diagnostic categories, builds a preview snapshot of them
 * on a background thread, shows its items in a read-only grid, and writes exactly that snapshot to
 * a ZIP file. Any checkbox change drops the stored preview, which disables export until a new
 * preview is taken. Both preview and export go through RunAsync, which allows one operation at a
 * time, owns the cancellation source and updates control states before and after. Closing while an
 * operation runs cancels it and closes the window once cleanup finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>本地支持包的显式预览和手动导出界面。创建时即加载选项，关闭时取消正在进行的一次本地操作。</summary>
public sealed class SupportPackageWindow : Window
{
    /// <summary>
    /// Caller-supplied options; each preview copies them with the Selection replaced by the current
    /// checkbox state, so this field itself is never changed.
    /// </summary>
    readonly SupportPackageOptions _options;
    /// <summary>
    /// Non-null only while RunAsync is running, so the Closing handler can cancel the current
    /// operation through it.
    /// </summary>
    CancellationTokenSource? _cancellation = null;
    /// <summary>
    /// Set when the user tries to close during an operation; after that RunAsync refuses new work,
    /// and its finally block closes the window once the operation ends.
    /// </summary>
    bool _closeRequested = false;

    public SupportPackagePreview? Preview { get; private set; }
    public SupportPackageResult? LastResult { get; private set; }
    public bool IsBusy { get; private set; } = false;

    public CheckBox EnvironmentCheck { get; } = new()
    {
        Content = UiText.T("环境、程序版本、Office／Worker／OCR 信息"),
        IsChecked = true,
        Margin = new Thickness(4),
    };
    public CheckBox CapabilitiesCheck { get; } = new()
    {
        Content = UiText.T("能力检测状态"),
        IsChecked = true,
        Margin = new Thickness(4),
    };
    public CheckBox LogsCheck { get; } = new()
    {
        Content = UiText.T("有上限的脱敏诊断日志"),
        IsChecked = true,
        Margin = new Thickness(4),
    };
    public Button PreviewButton { get; } = new()
    {
        Content = UiText.T("检查并预览"),
        Margin = new Thickness(4),
        Padding = new Thickness(12, 6, 12, 6),
    };
    /// <summary>
    /// Starts disabled; Refresh enables it only while a preview is stored and no operation is
    /// running.
    /// </summary>
    public Button ExportButton { get; } = new()
    {
        Content = UiText.T("导出已预览的内容…"),
        IsEnabled = false,
        Margin = new Thickness(4),
        Padding = new Thickness(12, 6, 12, 6),
    };
    public Button CloseButton { get; } = new()
    {
        Content = UiText.T("关闭"),
        Margin = new Thickness(4),
        Padding = new Thickness(12, 6, 12, 6),
    };
    public DataGrid Details { get; } = new()
    {
        IsReadOnly = true,
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        SelectionMode = DataGridSelectionMode.Single,
        Margin = new Thickness(4),
    };
    public TextBlock Status { get; } = new()
    {
        Text = UiText.T("选择要包含的内容，然后检查预览。"),
        Margin = new Thickness(4),
        TextWrapping = TextWrapping.Wrap,
    };

    public SupportPackageWindow(SupportPackageOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        Title = UiText.T("支持包预览与导出");
        Width = 860; Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowUsability.Attach(this);

        var grid = new DockPanel { Margin = new Thickness(12) };
        Content = grid;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        grid.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = UiText.T("仅在本机生成 ZIP。环境和能力仅包含诊断信息；日志省略自由文本、文档正文、注册资料和秘密，路径匿名化。导出使用本次预览的快照；要包含新状态，请重新预览。"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4),
        });
        foreach (var check in new[] { EnvironmentCheck, CapabilitiesCheck, LogsCheck })
        {
            header.Children.Add(check);
        }
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        grid.Children.Add(footer);
        var row = new WrapPanel();
        foreach (var button in new[] { PreviewButton, ExportButton, CloseButton })
        {
            row.Children.Add(button);
        }
        footer.Children.Add(row);
        footer.Children.Add(Status);

        Details.Columns.Add(new DataGridTextColumn
        {
            Header = UiText.T("类别"), Binding = new Binding("Section"), Width = 90,
        });
        Details.Columns.Add(new DataGridTextColumn
        {
            Header = UiText.T("项目"), Binding = new Binding("Name"), Width = new DataGridLength(2, DataGridLengthUnitType.Star),
        });
        Details.Columns.Add(new DataGridTextColumn
        {
            Header = UiText.T("将包含的诊断信息"), Binding = new Binding("Detail"), Width = new DataGridLength(3, DataGridLengthUnitType.Star),
        });
        grid.Children.Add(Details);

        // These values replace the initial IsChecked = true. They are set before the
        // Checked/Unchecked handlers are attached, so loading the options does not trigger
        // InvalidatePreview.
        EnvironmentCheck.IsChecked = options.Selection.Environment;
        CapabilitiesCheck.IsChecked = options.Selection.Capabilities;
        LogsCheck.IsChecked = options.Selection.Logs;
        foreach (var check in new[] { EnvironmentCheck, CapabilitiesCheck, LogsCheck })
        {
            check.Checked += (_, _) => InvalidatePreview();
            check.Unchecked += (_, _) => InvalidatePreview();
        }

        // Exceptions are swallowed here because RunAsync has already shown the message in Status
        // and rethrown it; without the catch the fault would escape this async event handler.
        PreviewButton.Click += async (_, _) => { try { await PreviewAsync(); } catch { /* 错误状态已显示。*/ } };
        ExportButton.Click += async (_, _) =>
        {
            // The button is normally disabled in these states; this check also covers a click that
            // arrives before Refresh has run.
            if (IsBusy || Preview == null) return;
            var dlg = new SaveFileDialog
            {
                Title = UiText.T("导出已预览的支持包"),
                FileName = $"office3-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                Filter = UiText.T("ZIP 压缩包 (*.zip)|*.zip"),
                DefaultExt = ".zip",
                AddExtension = true,
                OverwritePrompt = false,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            };
            // 取消保存对话框保持当前预览；创建和保存结果均显示在本窗口。
            if (dlg.ShowDialog(this) == true)
            {
                try { await ExportAsync(dlg.FileName); }
                catch { /* 错误状态已显示，且失败的导出已清理。*/ }
            }
        };
        CloseButton.Click += (_, _) => Close();
        // While busy, this first close is cancelled and cancellation is signalled instead. When
        // RunAsync's finally block calls Close again, IsBusy is false, so the window then closes.
        Closing += (_, args) =>
        {
            if (!IsBusy) return;
            args.Cancel = true;
            _closeRequested = true;
            _cancellation?.Cancel();
            Status.Text = UiText.T("正在取消，请等待清理完成。");
        };
        // Sets the initial enabled states, for example if options select no categories, Preview
        // stays disabled.
        Refresh();
    }

    /// <summary>用户明确控制的敏感诊断选择；程序不会添加未被请求的分类。</summary>
    SupportPackageSelection Selection() => new()
    {
        Environment = EnvironmentCheck.IsChecked == true,
        Capabilities = CapabilitiesCheck.IsChecked == true,
        Logs = LogsCheck.IsChecked == true,
    };

    /// <summary>源状态或选择改变后，之前的预览不再代表即将导出的内容。</summary>
    void InvalidatePreview()
    {
        Preview = null;
        Details.ItemsSource = null;
        Status.Text = UiText.T("选项已改变，请重新检查并预览。");
        Refresh();
    }

    void Refresh()
    {
        var selection = Selection();
        foreach (var check in new[] { EnvironmentCheck, CapabilitiesCheck, LogsCheck })
        {
            check.IsEnabled = !IsBusy;
        }
        // Preview needs at least one category: with only Logs checked it is enabled; with all
        // three unchecked it is not.
        PreviewButton.IsEnabled = !IsBusy && (selection.Environment || selection.Capabilities || selection.Logs);
        ExportButton.IsEnabled = !IsBusy && Preview != null;
        CloseButton.Content = IsBusy ? UiText.T("取消并关闭") : UiText.T("关闭");
    }

    /// <summary>本地读写放在后台，完成时再回到 UI 更新状态。</summary>
    async Task<T> RunAsync<T>(Func<CancellationToken, T> action, Action<T> completed)
    {
        // Rejecting a second call keeps operations from overlapping on the shared _cancellation
        // field and stops new work from starting after a close request.
        if (IsBusy || _closeRequested) throw new InvalidOperationException(UiText.T("支持包窗口正在处理或关闭。"));
        IsBusy = true;
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        Refresh();
        try
        {
            // The action runs on the thread pool with the token. The await resumes on the calling
            // context, so completed can update controls when RunAsync is started from a UI event.
            var result = await Task.Run(() => action(cancellation.Token));
            completed(result);
            return result;
        }
        catch (Exception ex)
        {
            // Cancellation and failure both end up in Status. The exception is rethrown so that
            // the awaiting caller also sees it.
            Status.Text = ex is OperationCanceledException ? UiText.T("已取消；未完成的导出已清理。")
                : UiText.T("支持包操作失败：") + ex.Message;
            throw;
        }
        finally
        {
            // Cleared in finally, which runs before the using declaration disposes the source, so
            // the Closing handler never cancels a disposed source.
            _cancellation = null;
            IsBusy = false;
            Refresh();
            if (_closeRequested) Close();
        }
    }

    /// <summary>为当前窗口选择生成明细预览；随后发生的选项更改会使其失效。</summary>
    public Task<SupportPackagePreview> PreviewAsync()
    {
        // Captured before the background read, so the completion callback can tell whether the
        // checkboxes changed in the meantime.
        var selection = Selection();
        Preview = null;
        Details.ItemsSource = null;
        Status.Text = UiText.T("正在读取选定诊断信息…");
        return RunAsync(token => SupportPackageWriter.Preview(_options with { Selection = selection }, token), snapshot =>
        {
            // 后台读取期间用户可能更改选择；过期快照不能用于后续导出。
            if (Selection() != selection) { InvalidatePreview(); return; }
            // Reached only when the selection is unchanged, so the stored snapshot matches what
            // the user currently has checked.
            Preview = snapshot;
            Details.ItemsSource = snapshot.Items;
            Status.Text = UiText.F($"快照时间 {snapshot.CapturedAt:yyyy-MM-dd HH:mm:ss}；{snapshot.CapabilityCount} 项能力，{snapshot.IncludedLogLines} 条脱敏日志，未压缩内容 {snapshot.UncompressedBytes:N0} 字节。检查明细后可导出。");
        });
    }
    /// <summary>导出必须与最近一次预览一致，不重新采集后覆盖用户看到的快照。</summary>
    public Task<SupportPackageResult> ExportAsync(string outputPath)
    {
        // Uses the stored snapshot rather than collecting data again, so the package contains what
        // the grid showed. Calling this without a preview throws.
        var snapshot = Preview ?? throw new InvalidOperationException(UiText.T("请先检查并预览所选内容。"));
        Status.Text = UiText.T("正在导出已预览的快照…");
        // Preview is kept after a successful export, so the same snapshot can be exported again to
        // another file without a new preview.
        return RunAsync(token => SupportPackageWriter.Create(snapshot, outputPath, token), result =>
        {
            LastResult = result;
            Status.Text = UiText.T("支持包已保存：") + result.PackagePath + UiText.T("。同名已有文件保持。");
        });
    }
}
