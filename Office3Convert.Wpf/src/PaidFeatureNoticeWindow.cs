using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Tells the user that a paid operation was not run, with the edition the permission service reports
/// and its unlock instructions. The registration button opens the same licence window as the main
/// window; whether anything unlocks is decided by the licence services alone.
/// </summary>
public sealed class PaidFeatureNoticeWindow : Window
{
    public PaidFeatureNoticeWindow(string operationLabel)
    {
        Title = UiText.T("收费功能"); Width = 560; Height = 340; WindowUsability.Attach(this);
        var edition = new ProductPermissionService().GetEditionInfo();
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.T("收费功能尚未执行：") + operationLabel, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        root.Children.Add(new TextBlock { Text = edition.Summary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        root.Children.Add(new TextBlock { Text = UiText.F($"免费操作{ProductPermissionService.FreeOperations.Count}项可继续使用：") + string.Join("、", ProductPermissionService.FreeOperations.Select(UiLabels.Operation)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        root.Children.Add(new TextBlock { Text = ProductPermissionService.PaidUnlockInstructions, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        var register = new Button { Content = UiText.T("注册 / 导入许可…"), Margin = new Thickness(4) };
        var close = new Button { Content = UiText.T("关闭"), Margin = new Thickness(4), IsCancel = true };
        var row = new WrapPanel(); row.Children.Add(register); row.Children.Add(close); root.Children.Add(row);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        register.Click += (_, _) =>
        {
            Window window = BatchFolioProductPolicy.Enabled ? new BatchFolioRegistrationWindow() : new RegistrationWindow();
            window.Owner = this;
            window.ShowDialog();
        };
        close.Click += (_, _) => Close();
    }
}
