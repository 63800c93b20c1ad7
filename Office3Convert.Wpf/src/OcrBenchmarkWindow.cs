/*
 * Provides a WPF window for running an OCR benchmark from a manifest JSON. PreviewManifest loads
 * the manifest's case list into _preview and InputsGrid. RunBenchmarkAsync then needs that
 * preview, reads every input control on the UI thread and runs OcrBenchmarkDesktopRunner.RunAsync
 * on the thread pool under a fresh CancellationTokenSource. When the run finishes it fills
 * ResultsGrid, Summary and Status. _active holds the running task, so IsWorking blocks re-entry,
 * and the Closing handler cancels and waits for that task before the window is allowed to close.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Data;
using Office3Convert.Core;

namespace Office3Convert.Wpf
{
    public sealed class OcrBenchmarkWindow : Window
    {
        public OcrBenchmarkDesktopResult Result { get; private set; }
        /// <summary>
        /// Reads _active into a local once, so the null check and IsCompleted test the same task.
        /// The result is false before the first run and after a task completes, faults or is
        /// cancelled.
        /// </summary>
        public bool IsWorking { get { var active = _active; return active != null && !active.IsCompleted; } }
        public TextBox ManifestBox { get; } = new TextBox { Margin = new Thickness(4) };
        public TextBox CliBox { get; } = new TextBox { Margin = new Thickness(4) };
        /// <summary>
        /// ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process; when it is
        /// absent, the code falls back to SpecialFolder.ProgramFiles.
        /// </summary>
        public TextBox PowerShellBox { get; } = new TextBox { Margin = new Thickness(4), Text = System.IO.Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe") };
        public TextBox ToolsBox { get; } = new TextBox { Margin = new Thickness(4) };
        public TextBox OutputBox { get; } = new TextBox { Margin = new Thickness(4) };
        public TextBox DpiBox { get; } = new TextBox { Margin = new Thickness(4), Text = "144", Width = 70 };
        /// <summary>
        /// Item order matters: RunBenchmarkAsync maps index 0 to SyntheticSelfGenerated and any
        /// other index to UserDeclaredAuthorizedReal.
        /// </summary>
        public ComboBox KindCombo { get; } = new ComboBox { ItemsSource = new[] { UiText.T("自建合成验证"), UiText.T("用户声明的真实授权语料（未独立认证）") }, SelectedIndex = 0, Margin = new Thickness(4) };
        /// <summary>
        /// The items are the enum values themselves, so RunBenchmarkAsync can cast SelectedItem
        /// straight back to OcrEnginePreference.
        /// </summary>
        public ComboBox EngineCombo { get; } = new ComboBox { ItemsSource = Enum.GetValues(typeof(OcrEnginePreference)), SelectedItem = OcrEnginePreference.Auto, Margin = new Thickness(4) };
        public CheckBox ConfirmCheck { get; } = new CheckBox { Content = UiText.T("确认读取清单列出的PDF和人工基准文本，并确认当前语料分类"), Margin = new Thickness(4) };
        public Button PreviewButton { get; } = new Button { Content = UiText.T("预览清单（只读元数据）"), Margin = new Thickness(4) };
        public Button RunButton { get; } = new Button { Content = UiText.T("执行基准评测（收费）"), Margin = new Thickness(4) };
        public Button CancelButton { get; } = new Button { Content = UiText.T("取消当前评测"), Margin = new Thickness(4), IsEnabled = false };
        public TextBlock Status { get; } = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
        public TextBlock Summary { get; } = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
        public DataGrid InputsGrid { get; } = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, MinHeight = 110, MaxHeight = 180 };
        public DataGrid ResultsGrid { get; } = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false };
        /// <summary>
        /// Set only by PreviewManifest and reset to null when the manifest path text changes; a
        /// null value makes RunBenchmarkAsync refuse to start.
        /// </summary>
        private OcrBenchmarkManifestPreview _preview;
        /// <summary>
        /// Replaced at each run; the previous source is disposed first, and the last one is
        /// disposed on Closed.
        /// </summary>
        private CancellationTokenSource _cancel;
        private Task _active;
        /// <summary>
        /// Set once closing starts: it blocks new runs and keeps the inputs disabled after the
        /// current run ends.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Lets the second Close call, made after the active task has finished, pass straight
        /// through the Closing handler.
        /// </summary>
        private bool _allowClose;
        public OcrBenchmarkWindow(string cli, string tools)
        {
            CliBox.Text = cli; ToolsBox.Text = tools;
            // The "N" format gives 32 hex digits with no hyphens, so each window proposes a new
            // folder under the user's Documents.
            OutputBox.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Office3-OCR-Benchmark-" + Guid.NewGuid().ToString("N"));
            Title = UiText.T("OCR人工基准评测"); Width = 1100; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowUsability.Attach(this);
            var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
            var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
            top.Children.Add(new TextBlock { Text = UiText.T("明确选择manifest及人工基准后运行现有评测脚本，显示真实CER/WER和失败用例/请求页范围。指标沿脚本空白规范化，包含产品页标题，基准应采用相同格式。多页用例只有用例级指标，不猜测单页错误率或失败页。自建样本不能冒充真实文档质量认证。"), TextWrapping = TextWrapping.Wrap });
            var choose = new Button { Content = UiText.T("选择manifest JSON…"), Margin = new Thickness(4) }; top.Children.Add(choose);
            // ShowDialog returns bool?, so the comparison with true treats both cancel and null as
            // no selection.
            choose.Click += delegate { if (IsWorking) { return; } var d = new OpenFileDialog { Filter = "OCR manifest JSON|*.json" }; if (d.ShowDialog(this) == true) { ManifestBox.Text = d.FileName; } };
            foreach (var tuple in new[] { Tuple.Create(UiText.T("明确清单"), ManifestBox), Tuple.Create(UiText.T("当前CLI路径"), CliBox), Tuple.Create(UiText.T("PowerShell7路径（pwsh.exe；PS2不支持）"), PowerShellBox), Tuple.Create(UiText.T("工具目录"), ToolsBox), Tuple.Create(UiText.T("全新或空结果目录"), OutputBox) })
            {
                top.Children.Add(new TextBlock { Text = tuple.Item1 }); top.Children.Add(tuple.Item2);
            }
            var row = new WrapPanel(); top.Children.Add(row); row.Children.Add(KindCombo); row.Children.Add(EngineCombo); row.Children.Add(new TextBlock { Text = "DPI" }); row.Children.Add(DpiBox);
            row.Children.Add(PreviewButton); row.Children.Add(RunButton); row.Children.Add(CancelButton); top.Children.Add(ConfirmCheck); top.Children.Add(Status); top.Children.Add(InputsGrid); top.Children.Add(Summary);
            root.Children.Add(ResultsGrid);
            // Columns bind by property-name strings on the case items; renaming those properties
            // breaks the binding without an exception.
            foreach (var tuple in new[] { Tuple.Create(UiText.T("用例"), "Id"), Tuple.Create(UiText.T("明确输入PDF"), "InputPath"), Tuple.Create(UiText.T("人工基准路径（预览不读正文）"), "ReferenceTextPath"), Tuple.Create(UiText.T("请求页范围"), "PageRange") }) { InputsGrid.Columns.Add(new DataGridTextColumn { Header = tuple.Item1, Binding = new Binding(tuple.Item2), Width = new DataGridLength(1, DataGridLengthUnitType.Star) }); }
            foreach (var tuple in new[] { Tuple.Create(UiText.T("用例"), "Id"), Tuple.Create(UiText.T("运行/质量门"), "OutcomeDisplay"), Tuple.Create(UiText.T("请求物理页范围"), "PageDisplay"), Tuple.Create("CER", "CerDisplay"), Tuple.Create("WER", "WerDisplay"), Tuple.Create(UiText.T("失败原因"), "ErrorMessage") }) { ResultsGrid.Columns.Add(new DataGridTextColumn { Header = tuple.Item1, Binding = new Binding(tuple.Item2), Width = new DataGridLength(1, DataGridLengthUnitType.Star) }); }
            // Changing the path drops the preview and the confirmation, so a run needs a fresh
            // preview and a fresh check.
            ManifestBox.TextChanged += delegate { _preview = null; ConfirmCheck.IsChecked = false; };
            KindCombo.SelectionChanged += delegate { ConfirmCheck.IsChecked = false; };
            // Exceptions from Preview are shown in Status instead of escaping the click handler.
            PreviewButton.Click += delegate { try { PreviewManifest(); } catch (Exception exception) { Status.Text = exception.Message; } };
            // RunBenchmarkAsync catches its own exceptions, so this async void handler has nothing
            // left to throw.
            RunButton.Click += async delegate { await RunBenchmarkAsync(); };
            CancelButton.Click += delegate { if (_cancel != null) { _cancel.Cancel(); } };
            Closing += async delegate(object _, CancelEventArgs args)
            {
                if (_allowClose) { return; }
                _closing = true; if (_cancel != null) { _cancel.Cancel(); }
                // args.Cancel has to be set before the await, because WPF reads it as soon as the
                // handler yields. After the task ends, with any fault ignored, Close runs again
                // and returns early through _allowClose. When no run is active, the first close
                // simply goes ahead.
                if (IsWorking) { args.Cancel = true; try { await _active; } catch { } _allowClose = true; Close(); }
            };
            Closed += delegate { if (_cancel != null) { _cancel.Dispose(); } };
        }

        public void PreviewManifest()
        {
            if (IsWorking) { return; }
            // If Preview throws, the assignment is skipped, so the earlier preview and grid stay
            // in place.
            _preview = OcrBenchmarkDesktopRunner.Preview(ManifestBox.Text);
            InputsGrid.ItemsSource = _preview.Cases;
            // Clears the confirmation so the user has to confirm again after seeing the new case
            // list.
            ConfirmCheck.IsChecked = false;
            Status.Text = UiText.F($"已预览{_preview.Cases.Count}个用例，仅文件元数据；尚未读取人工基准正文。请核对并明确确认。");
        }

        public async Task RunBenchmarkAsync()
        {
            if (IsWorking || _closing) { return; }
            // Disposes the previous run's source before replacing it; that run has already
            // completed because IsWorking was false.
            if (_cancel != null) { _cancel.Dispose(); }
            _cancel = new CancellationTokenSource();
            // Inputs are locked before validation; the finally block unlocks them even when
            // validation throws.
            SetControls(false);
            try
            {
                if (_preview == null) { throw new InvalidOperationException(UiText.T("请先预览明确选择的manifest。")); }
                bool confirmed = ConfirmCheck.IsChecked == true;
                var kind = KindCombo.SelectedIndex == 0 ? OcrBenchmarkCorpusKind.SyntheticSelfGenerated : OcrBenchmarkCorpusKind.UserDeclaredAuthorizedReal;
                int dpi; if (!int.TryParse(DpiBox.Text, out dpi)) { throw new ArgumentException(UiText.T("DPI须为整数。")); }
                // Control values are captured here on the UI thread, because the Task.Run delegate
                // runs on a pool thread and must not touch WPF controls.
                string cli = CliBox.Text, powershell = PowerShellBox.Text, tools = ToolsBox.Text, output = OutputBox.Text;
                var engine = (OcrEnginePreference)EngineCombo.SelectedItem; var token = _cancel.Token;
                // The local copy keeps the running work on this preview even if _preview is later
                // cleared.
                var preview = _preview;
                // Task.Run given a delegate returning Task<T> unwraps it, so work completes when
                // RunAsync's task completes.
                Task<OcrBenchmarkDesktopResult> work = System.Threading.Tasks.Task.Run(delegate { return OcrBenchmarkDesktopRunner.RunAsync(preview, cli, powershell, tools, output, kind, confirmed, engine, dpi, null, token); });
                // _active is assigned only after validation, so a validation error never puts the
                // window into the working state.
                _active = work;
                // The await resumes on the WPF dispatcher, so the grid and text updates that
                // follow run on the UI thread.
                OcrBenchmarkDesktopResult result = await work;
                Result = result;
                ResultsGrid.ItemsSource = result.Cases;
                // Metrics are shown to four decimals (for example 0.01234 becomes "0.0123"); a
                // null metric shows as not scored. The failure count is given over the total case
                // count.
                Summary.Text = UiText.F($"{(kind == OcrBenchmarkCorpusKind.SyntheticSelfGenerated ? UiText.T("自建合成验证") : UiText.T("用户声明真实授权语料（未独立认证）"))} · CER {(result.Cer.HasValue ? result.Cer.Value.ToString("0.0000") : UiText.T("未评分"))} · WER {(result.Wer.HasValue ? result.Wer.Value.ToString("0.0000") : UiText.T("未评分"))} · 失败/质量未过 {result.Cases.Count(c => c.IsFailure)}/{result.Cases.Count} · 脚本退出码{result.ExitCode}");
                Status.Text = UiText.T("评测已结束，保留实际失败与报告：") + result.Directory;
            }
            catch (OperationCanceledException) { Status.Text = UiText.T("评测已取消或达到10分钟安全超时；已有诊断保留，不标通过。"); }
            catch (Exception exception) { Status.Text = exception.Message; }
            finally { SetControls(!_closing); }
        }

        private void SetControls(bool enabled)
        {
            // One flag drives every input, and Cancel gets its opposite. While closing, the
            // finally block passes false, so the inputs stay locked and Cancel stays enabled.
            ManifestBox.IsEnabled = PreviewButton.IsEnabled = RunButton.IsEnabled = ConfirmCheck.IsEnabled = EngineCombo.IsEnabled = KindCombo.IsEnabled = DpiBox.IsEnabled = OutputBox.IsEnabled = ToolsBox.IsEnabled = PowerShellBox.IsEnabled = CliBox.IsEnabled = enabled; CancelButton.IsEnabled = !enabled;
        }

    }
}
