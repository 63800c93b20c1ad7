using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Carries the JPEG quality and output folder held by the older form into the global settings
/// file. Every other setting stays as stored. The write goes through SettingsRecovery's preview
/// and restore, so it is validated and the replaced file is kept as a backup.
/// </summary>
public sealed class SettingsMigrationWindow : Window
{
    private readonly int _jpegQuality;
    private readonly string _outputDirectory;
    public string? BackupPath { get; private set; }
    public CheckBox ConfirmCheck { get; } = new() { Content = UiText.T("确认把上述两项写入全局设置（原设置另存备份）"), Margin = new Thickness(4) };
    public Button ApplyButton { get; } = new() { Content = UiText.T("迁移"), Margin = new Thickness(4), IsEnabled = false };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    public SettingsMigrationWindow(int jpegQuality, string outputDirectory)
    {
        _jpegQuality = jpegQuality; _outputDirectory = outputDirectory?.Trim() ?? "";
        Title = UiText.T("迁移旧版设置"); Width = 640; Height = 320; WindowUsability.Attach(this);
        var current = Office3ConvertSettingsStore.LoadOrDefault();
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.T("只迁移JPEG质量和输出目录，其他新版设置保留。"), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = UiText.F($"JPEG质量：{current.JpegQuality} → {jpegQuality}"), Margin = new Thickness(4) });
        root.Children.Add(new TextBlock { Text = UiText.T("输出目录：") + (current.OutputDirectory ?? UiText.T("未设置")) + " → " + (_outputDirectory.Length == 0 ? UiText.T("未设置") : _outputDirectory), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        root.Children.Add(ConfirmCheck); root.Children.Add(ApplyButton); root.Children.Add(Status);
        Content = root;
        ConfirmCheck.Click += (_, _) => ApplyButton.IsEnabled = ConfirmCheck.IsChecked == true;
        ApplyButton.Click += (_, _) =>
        {
            try { Apply(); DialogResult = true; }
            catch (Exception exception) { Status.Text = exception.Message; }
        };
    }

    private void Apply()
    {
        // The merged settings are staged in a private scratch folder and then restored like any
        // settings file, which checks ranges and the current file's hash.
        var merged = Office3ConvertSettingsStore.LoadOrDefault() with
        {
            JpegQuality = _jpegQuality,
            OutputDirectory = _outputDirectory.Length == 0 ? null : _outputDirectory
        };
        using var scratch = SecureTemporaryDirectory.Create("settings-migration");
        var staged = Path.Combine(scratch.Path, "settings.json");
        File.WriteAllText(staged, JsonSerializer.Serialize(merged));
        BackupPath = SettingsRecovery.Apply(SettingsRecovery.Preview(staged));
    }
}
