/*
 * Lists the settings backups from SettingsRecovery.List and previews either a chosen backup or a
 * browsed JSON file with SettingsRecovery.Preview. It restores that preview with
 * SettingsRecovery.Apply. The preview is held in _preview. Clear drops it and resets confirmation
 * before every new preview, after every restore and on any restore failure. Restore can therefore
 * only act on the preview currently shown and ticked. Applied tells the caller whether a restore
 * happened.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Lists the settings backups beside the settings file, previews a chosen backup (or any settings
/// file) through SettingsRecovery and restores it only after confirmation. The replaced file is kept
/// as a backup; secrets in the source are dropped.
/// </summary>
public sealed class SettingsRecoveryWindow : Window
{
    /// <summary>
    /// The object Apply consumes; null means nothing may be restored.
    /// </summary>
    private SettingsRestorePreview? _preview;
    /// <summary>
    /// Set only after SettingsRecovery.Apply returns, and never reset.
    /// </summary>
    public bool Applied { get; private set; }
    public DataGrid BackupsGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 220, SelectionMode = DataGridSelectionMode.Single };
    public Button PreviewButton { get; } = new() { Content = UiText.T("预览所选备份"), Margin = new Thickness(4) };
    public Button BrowseButton { get; } = new() { Content = UiText.T("预览其他设置文件…"), Margin = new Thickness(4) };
    public CheckBox ConfirmCheck { get; } = new() { Content = UiText.T("已核对预览，确认以此替换当前全局设置（当前设置另存备份）"), Margin = new Thickness(4), IsEnabled = false };
    public Button ApplyButton { get; } = new() { Content = UiText.T("恢复"), Margin = new Thickness(4), IsEnabled = false };
    public TextBox PreviewText { get; } = new() { IsReadOnly = true, Height = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.Wrap };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public SettingsRecoveryWindow()
    {
        Title = UiText.T("设置恢复"); Width = 900; Height = 680; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.T("当前设置：") + Office3ConvertSettingsStore.DefaultPath, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(BackupsGrid);
        var row = new WrapPanel(); row.Children.Add(PreviewButton); row.Children.Add(BrowseButton); root.Children.Add(row);
        root.Children.Add(Status); root.Children.Add(PreviewText); root.Children.Add(ConfirmCheck); root.Children.Add(ApplyButton);
        Content = root;
        // The list is loaded before the handlers are wired. A listing failure becomes status text,
        // and the window still opens.
        Refresh();
        // Only entries whose CanRestore is true are previewed; any other selection, or none, shows
        // a hint instead.
        PreviewButton.Click += (_, _) => { if (BackupsGrid.SelectedItem is SettingsBackupEntry { CanRestore: true } entry) Preview(entry.Path); else Status.Text = UiText.T("请选择可恢复的备份。"); };
        BrowseButton.Click += (_, _) => { var dialog = new OpenFileDialog { Filter = UiText.T("设置文件|*.json") }; if (dialog.ShowDialog(this) == true) Preview(dialog.FileName); };
        // Apply needs both a current preview and the tick.
        ConfirmCheck.Click += (_, _) => ApplyButton.IsEnabled = _preview is not null && ConfirmCheck.IsChecked == true;
        ApplyButton.Click += (_, _) =>
        {
            // Without a preview or a tick, the click restores nothing.
            if (_preview is null || ConfirmCheck.IsChecked != true) return;
            try
            {
                var backup = SettingsRecovery.Apply(_preview);
                Applied = true;
                // When Apply returns no backup path, only the success text is shown.
                Status.Text = UiText.T("已恢复，新窗口生效。") + (backup is null ? "" : UiText.T("原设置备份：") + backup);
                // The preview and tick are cleared, so the same preview cannot be applied twice,
                // and the backup list is reloaded.
                Clear(); Refresh();
            }
            catch (Exception exception) { Clear(); Status.Text = exception.Message; }
        };
    }

    private void Refresh()
    {
        try { BackupsGrid.ItemsSource = SettingsRecovery.List(); }
        catch (Exception exception) { Status.Text = exception.Message; }
    }

    private void Clear()
    {
        _preview = null; PreviewText.Text = ""; ConfirmCheck.IsChecked = false; ConfirmCheck.IsEnabled = ApplyButton.IsEnabled = false;
    }

    private void Preview(string path)
    {
        // Clearing first means a failed preview leaves nothing from an earlier preview that could
        // be applied.
        Clear();
        try
        {
            _preview = SettingsRecovery.Preview(path);
            // The box shows the preview's UpdatedJson, not the raw text of the chosen file.
            PreviewText.Text = _preview.UpdatedJson;
            ConfirmCheck.IsEnabled = true;
            // Reports the source version, how many secret-type fields were removed and where the
            // result would be written.
            Status.Text = UiText.F($"来源版本{_preview.SourceVersion}，已移除{_preview.RemovedSecretCount}个密钥类字段。") + UiText.T("目标：") + _preview.DestinationPath;
        }
        catch (Exception exception) { Status.Text = exception.Message; }
    }
}
