/*
 * Asks for one file's open password in a modal dialog and hands it back through the static Prompt
 * method, with an optional warning that the previous entry was wrong.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>Modal prompt for the open password of one file; Prompt returns null when cancelled.</summary>
public sealed class PasswordPromptWindow : Window
{
    public PasswordBox PasswordBox { get; } = new() { Margin = new Thickness(4) };
    /// <summary>
    /// Copied from the box only when OK is pressed with a non-empty password, and read by Prompt
    /// after the dialog closes.
    /// </summary>
    private string? _password;

    private PasswordPromptWindow(string path, bool invalidPassword)
    {
        Title = UiText.T("输入文件密码"); Width = 480; Height = 220; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        if (invalidPassword) root.Children.Add(new TextBlock { Text = UiText.T("上次输入的密码不正确。"), Foreground = System.Windows.Media.Brushes.Firebrick, Margin = new Thickness(4) });
        root.Children.Add(new TextBlock { Text = UiText.T("请输入打开密码：") + Path.GetFileName(path), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        root.Children.Add(PasswordBox);
        var ok = new Button { Content = UiText.T("确定"), IsDefault = true, Margin = new Thickness(4) };
        var cancel = new Button { Content = UiText.T("取消"), IsCancel = true, Margin = new Thickness(4) };
        var row = new WrapPanel(); row.Children.Add(ok); row.Children.Add(cancel); root.Children.Add(row);
        Content = root;
        // An empty password leaves the dialog open, so Prompt never returns an empty string.
        ok.Click += (_, _) => { if (PasswordBox.Password.Length == 0) return; _password = PasswordBox.Password; DialogResult = true; };
        // The box is cleared on close; Prompt returns the copy already held in _password.
        Closed += (_, _) => PasswordBox.Clear();
        Loaded += (_, _) => PasswordBox.Focus();
    }

    public static string? Prompt(Window owner, string path, bool invalidPassword)
    {
        var window = new PasswordPromptWindow(path, invalidPassword) { Owner = owner };
        // Cancel, Escape or closing the window give a result other than true, so Prompt returns
        // null.
        return window.ShowDialog() == true ? window._password : null;
    }
}
