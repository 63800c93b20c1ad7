using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Shows where this session keeps its data (default or portable folder) and can start a new
/// desktop window that keeps all data in a chosen portable folder. The running window keeps its
/// own folder.
/// </summary>
public sealed class DataDirectoryWindow : Window
{
    private readonly string _executable;
    public TextBox DirectoryText { get; } = new() { Width = 460, Margin = new Thickness(4) };
    public Button LaunchButton { get; } = new() { Content = UiText.T("检查可写并以此目录启动新窗口"), Margin = new Thickness(4) };
    public Button HistoryCleanupButton { get; } = new() { Content = UiText.T("历史记录清理…"), Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
    public DataGrid PathsGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 300 };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    /// <param name="executable">Desktop program to start; null means this process's own file.</param>
    /// <param name="directory">Initial portable folder; null means the current one, if any.</param>
    public DataDirectoryWindow(string? executable, string? directory)
    {
        _executable = executable ?? Environment.ProcessPath ?? "Office3Convert.Wpf.exe";
        Title = UiText.T("数据目录"); Width = 820; Height = 520; WindowUsability.Attach(this);
        var paths = PortableDataDirectory.GetPaths();
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.F($"当前模式：{paths.Mode}"), Margin = new Thickness(4) });
        PathsGrid.ItemsSource = typeof(ApplicationDataPaths).GetProperties()
            .Select(property => new { Name = property.Name, Path = property.GetValue(paths)?.ToString() }).ToArray();
        root.Children.Add(PathsGrid);
        root.Children.Add(HistoryCleanupButton);
        root.Children.Add(new TextBlock { Text = UiText.T("便携数据目录（不能位于当前账户数据目录内）"), Margin = new Thickness(4, 8, 4, 0) });
        var row = new WrapPanel(); row.Children.Add(DirectoryText); row.Children.Add(LaunchButton); root.Children.Add(row);
        root.Children.Add(Status);
        Content = root;
        DirectoryText.Text = directory ?? PortableDataDirectory.CurrentDirectory ?? "";
        // History of this data folder is cleaned in its own window, which previews before deleting.
        HistoryCleanupButton.Click += (_, _) => new HistoryCleanupWindow(paths.DataDirectory, paths.Checkpoints) { Owner = this }.ShowDialog();
        LaunchButton.Click += (_, _) =>
        {
            try
            {
                PortableDataDirectory.VerifyWritable(DirectoryText.Text);
                Process.Start(PortableDataDirectory.CreateDesktopLaunch(_executable, DirectoryText.Text))?.Dispose();
                Status.Text = UiText.T("已启动使用便携数据目录的新窗口；当前窗口保持原目录。");
            }
            catch (Exception exception) { Status.Text = exception.Message; }
        };
    }
}
