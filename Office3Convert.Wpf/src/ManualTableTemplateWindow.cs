/*
 * A dialog that previews applying a manual table template to user-chosen physical pages and
 * returns the resulting plan only after an explicit Apply. The preview runs on a background task.
 * Editing the page text discards any preview shown. Apply confirms the source through
 * ManualTableTemplateStore before setting Plan and DialogResult. Closing cancels a running preview
 * and waits for it to finish before the window really closes, and the password is cleared once the
 * window has closed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class ManualTableTemplateWindow : Window
{
    private readonly ManualTableTemplate _template;
    private readonly string _input;
    private string? _password;
    private CancellationTokenSource? _cancellation;
    private Task? _active;
    /// <summary>
    /// _closing records that a close was requested, so a late preview result is dropped.
    /// _allowClose lets the second Close call, issued after the running task ends, pass straight
    /// through the Closing handler.
    /// </summary>
    private bool _closing, _allowClose;

    public TextBox PagesText { get; } = new() { Margin = new Thickness(4) };
    public Button PreviewButton { get; } = new() { Content = UiText.T("预览所选物理页"), Margin = new Thickness(4) };
    public Button ApplyButton { get; } = new() { Content = UiText.T("明确替换当前区域计划"), Margin = new Thickness(4), IsEnabled = false };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消 / 关闭"), Margin = new Thickness(4) };
    public DataGrid Pages { get; } = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    public ManualTableTemplatePreview? Preview { get; private set; }
    public PdfManualTableOptions? Plan { get; private set; }
    /// <summary>
    /// A null _active counts as idle, so the window is busy only while a started preview task has
    /// not completed.
    /// </summary>
    public bool IsBusy => _active is { IsCompleted: false };

    public ManualTableTemplateWindow(ManualTableTemplate template, string input, int currentPage, string? password)
    {
        _template = template; _input = input; _password = password; PagesText.Text = currentPage.ToString(CultureInfo.InvariantCulture);
        Title = UiText.T("表格模板跨页应用预览"); Width = 760; Height = 470;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowUsability.Attach(this);
        var root = new DockPanel { Margin = new Thickness(12) };
        Content = root;
        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiText.F($"模板：{template.Name} · {template.Regions.Count}区域。输入明确物理页，如1-3或3,1。几何不符请调整，当前计划在明确应用前保持。"), TextWrapping = TextWrapping.Wrap });
        top.Children.Add(PagesText);
        var row = new WrapPanel(); row.Children.Add(PreviewButton); row.Children.Add(ApplyButton); row.Children.Add(CancelButton); top.Children.Add(row);
        top.Children.Add(Status);
        foreach (var column in new (string Header, string Path)[]{
            (UiText.T("物理页"), nameof(ManualTableTemplatePageResult.Page)), (UiText.T("宽（PDF点）"), nameof(ManualTableTemplatePageResult.Width)),
            (UiText.T("高（PDF点）"), nameof(ManualTableTemplatePageResult.Height)), (UiText.T("结果"), nameof(ManualTableTemplatePageResult.Reason)) })
            Pages.Columns.Add(new DataGridTextColumn { Header = column.Header, Binding = new System.Windows.Data.Binding(column.Path) });
        root.Children.Add(Pages);
        // Any edit invalidates the displayed preview, so Apply can never use a plan computed for
        // different pages.
        PagesText.TextChanged += (_, _) => { Preview = null; ApplyButton.IsEnabled = false; Pages.ItemsSource = null; };
        PreviewButton.Click += async (_, _) => { try { await PreviewAsync(); } catch (OperationCanceledException) { Status.Text = UiText.T("已取消预览。"); } catch (Exception ex) { Status.Text = ex.Message; } };
        // ConfirmSource runs before Plan is assigned. If it throws, Plan stays unset, Apply is
        // disabled and the dialog stays open showing the message.
        ApplyButton.Click += (_, _) => { try { var preview = Preview ?? throw new InvalidOperationException(UiText.T("请先预览。")); ManualTableTemplateStore.ConfirmSource(preview, _input); Plan = preview.Plan; DialogResult = true; } catch (Exception ex) { ApplyButton.IsEnabled = false; Status.Text = ex.Message; } };
        CancelButton.Click += (_, _) => Close();
        Closing += async (_, args) =>
        {
            if (_allowClose) return;
            // Cancel is requested before the handler's first await, so the running preview sees it
            // while the close is still pending.
            _closing = true; _cancellation?.Cancel();
            if (_active is { IsCompleted: false } task)
            {
                // Setting Cancel keeps the window open. This must happen before the await, because
                // the event handler returns to WPF at that point.
                args.Cancel = true;
                // Failures of the awaited task are ignored here because the window is closing
                // regardless.
                try { await task; } catch { }
                _allowClose = true; Close();
            }
        };
        Closed += (_, _) => _password = null;
    }

    public async Task<ManualTableTemplatePreview> PreviewAsync()
    {
        if (IsBusy || _closing) throw new InvalidOperationException(UiText.T("已有预览在执行。"));
        // Parsed indexes are turned into one-based page numbers by adding one, so index 0 becomes
        // page 1. A parse failure throws before any state or control is changed.
        var numbers = PdfPageRangeParser.ParsePageIndexes(PagesText.Text, 10000).Select(static index => index + 1).ToArray();
        // The finally block clears _cancellation before the using declaration disposes the source,
        // so Closing never cancels a disposed source.
        using var cancellation = new CancellationTokenSource(); _cancellation = cancellation; Preview = null; Plan = null; ApplyButton.IsEnabled = false;
        PreviewButton.IsEnabled = PagesText.IsEnabled = false; Status.Text = UiText.T("正在比较所选页面几何与当前来源…");
        try
        {
            var task = Task.Run(() => ManualTableTemplateStore.Preview(_template, _input, numbers, _password, cancellation.Token));
            // If a close started while the task ran, the result is discarded by raising
            // cancellation instead of updating the grid.
            _active = task; var result = await task; if (_closing) throw new OperationCanceledException();
            Preview = result; Pages.ItemsSource = result.Pages; ApplyButton.IsEnabled = result.CanApply;
            Status.Text = result.CanApply
                ? (result.SameOrigin ? UiText.T("同来源几何匹配，仍需明确应用。") : UiText.T("新来源几何匹配，将重新绑定当前hash；仍需本次明确应用。"))
                : UiText.T("所选页存在几何差异，未生成可应用计划，请调整区域或选择页面。");
            return result;
        }
        catch (Exception ex)
        {
            // The status is set and the exception is rethrown to the caller. Afterwards the
            // finally block re-enables the input controls unless the window is closing.
            Status.Text = ex is OperationCanceledException ? UiText.T("已取消预览。") : ex.Message; throw;
        }
        finally { _cancellation = null; PreviewButton.IsEnabled = PagesText.IsEnabled = !_closing; }
    }
}
