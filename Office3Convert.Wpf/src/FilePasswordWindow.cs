using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Asks once for the open password of files whose conversion failed for a missing or wrong
/// password. Result is null when cancelled; otherwise it holds the entered password until it is
/// moved into a request scope for the retry.
/// </summary>
public sealed class FilePasswordWindow : Window
{
    public PasswordBox PasswordBox { get; } = new() { Margin = new Thickness(4) };
    public FilePasswordSecret? Result { get; private set; }

    private FilePasswordWindow(string[] inputs, bool reapply)
    {
        Title = UiText.T("输入文件密码"); Width = 560; Height = 360; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = reapply ? UiText.F($"以下{inputs.Length}个文件需要打开密码；输入的密码将用于重新尝试全部这些文件，只保存在内存中。") : UiText.F($"以下{inputs.Length}个文件需要打开密码；密码只保存在内存中。"), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new ListBox { ItemsSource = Array.ConvertAll(inputs, Path.GetFileName), Height = 150, Margin = new Thickness(4) });
        root.Children.Add(PasswordBox);
        var ok = new Button { Content = UiText.T("重试"), IsDefault = true, Margin = new Thickness(4) };
        var cancel = new Button { Content = UiText.T("取消"), IsCancel = true, Margin = new Thickness(4) };
        var row = new WrapPanel(); row.Children.Add(ok); row.Children.Add(cancel); root.Children.Add(row);
        Content = root;
        ok.Click += (_, _) =>
        {
            if (PasswordBox.Password.Length == 0) return;
            Result = new FilePasswordSecret(PasswordBox.Password);
            PasswordBox.Clear();
            DialogResult = true;
        };
        Closed += (_, _) => PasswordBox.Clear();
    }

    public static FilePasswordWindow ForFiles(string[] inputs, bool reapply) => new(inputs, reapply);
}

/// <summary>The entered password; TransferToScope hands it over once and forgets it here.</summary>
public sealed class FilePasswordSecret
{
    private string? _password;
    internal FilePasswordSecret(string password) => _password = password;
    /// <summary>Number of passwords to try for each file; the dialog takes one.</summary>
    public int Count => 1;
    public FilePasswordScope TransferToScope()
    {
        var scope = new FilePasswordScope(_password ?? throw new InvalidOperationException(UiText.T("密码已转交。")));
        _password = null;
        return scope;
    }
}

/// <summary>Holds the password for one retry round until disposed.</summary>
public sealed class FilePasswordScope : IDisposable
{
    private string? _password;
    internal FilePasswordScope(string password) => _password = password;
    /// <summary>A copy of the request whose input password is this one; the PDF passwords stay.</summary>
    public ConversionRequest ApplyTo(ConversionRequest request) => BridgeJson.ApplySecrets(request,
        System.Text.Json.JsonSerializer.Serialize(new { InputPassword = _password ?? throw new ObjectDisposedException(nameof(FilePasswordScope)), request.OwnerPassword, request.UserPassword }));
    public void Dispose() => _password = null;
}
