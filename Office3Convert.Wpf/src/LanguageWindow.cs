/*
 * Shows a fixed-width dialog for choosing the interface language from the supported list and
 * saving it. Saving only persists the choice and does not change the running interface. IO,
 * permission and argument failures during save are reported in the status line instead of escaping
 * the click handler.
 */
using System;
using System.IO;
using Office3Convert.Core;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Office3Convert.Wpf;

public sealed class LanguageWindow : Window
{
    public LanguageWindow()
    {
        Title = UiText.T("界面语言");
        Width = 470;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = UiText.T("界面语言"), FontSize = 20, Margin = new Thickness(0, 0, 0, 16) });
        // Items display their native name but select by code, so SelectedValue starts at the
        // current language code and the save handler reads a code back.
        var chooser = new ComboBox
        {
            ItemsSource = UiText.SupportedLanguages,
            DisplayMemberPath = "NativeName",
            SelectedValuePath = "Code",
            SelectedValue = UiText.CurrentLanguage,
            MinHeight = 34
        };
        // Gives UI automation a stable identifier for the combo box.
        chooser.SetValue(AutomationProperties.AutomationIdProperty, "InterfaceLanguage");
        panel.Children.Add(chooser);
        panel.Children.Add(new TextBlock
        {
            Text = UiText.T("语言选择将在下次启动后生效。当前队列不会自动关闭。"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 16)
        });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(status);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var save = new Button
        {
            Content = UiText.T("保存"),
            Padding = new Thickness(16, 7, 16, 7),
            Margin = new Thickness(0, 0, 10, 0),
            IsDefault = true
        };
        save.Click += (_, _) =>
        {
            try
            {
                // The selected code is cast to string; an empty selection passes null to
                // SaveLanguage.
                UiText.SaveLanguage((string)chooser.SelectedValue, null);
                status.Text = UiText.T("语言设置已保存，下次启动生效。");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Errors outside the three caught types still propagate out of the click handler.
                status.Text = UiText.T("无法保存语言设置，请检查数据目录权限。");
            }
        };
        // IsCancel lets Escape close the dialog as well as the button.
        var close = new Button { Content = UiText.T("关闭"), Padding = new Thickness(16, 7, 16, 7), IsCancel = true };
        close.Click += (_, _) => Close();
        buttons.Children.Add(save);
        buttons.Children.Add(close);
        panel.Children.Add(buttons);
        Content = panel;
    }
}
