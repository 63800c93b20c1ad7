using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Title, author, subject and keywords. Only ticked fields are written: an unticked field keeps the
/// PDF's value and a ticked empty one clears it. Present shows the source's current values and binds
/// the plan to that source's SHA-256.
/// </summary>
public sealed class PdfMetadataOptionsEditor : UserControl
{
    private string? _sourceSha256;
    private readonly (string Key, CheckBox Change, TextBox Value)[] _fields;

    public PdfMetadataOptionsEditor()
    {
        var panel = new StackPanel(); Content = panel;
        panel.Children.Add(new TextBlock { Text = UiText.T("勾选要修改的字段；未勾选保持原值，勾选后留空即清除。生成新PDF，原件保留。"), TextWrapping = TextWrapping.Wrap });
        _fields = new[] { ("Title", UiText.T("标题")), ("Author", UiText.T("作者")), ("Subject", UiText.T("主题")), ("Keywords", UiText.T("关键词")) }
            .Select(field => (field.Item1, new CheckBox { Content = field.Item2, Width = 80, VerticalAlignment = VerticalAlignment.Center }, new TextBox { Width = 320, Margin = new Thickness(4) })).ToArray();
        foreach (var (_, change, value) in _fields)
        {
            var row = new WrapPanel(); row.Children.Add(change); row.Children.Add(value); panel.Children.Add(row);
            value.TextChanged += (_, _) => { if (value.IsKeyboardFocused) change.IsChecked = true; };
        }
    }

    /// <summary>Shows the source's current values, unticked, and binds the plan to that source.</summary>
    public void Present(IReadOnlyDictionary<string, string> metadata, string sourceSha256)
    {
        _sourceSha256 = sourceSha256;
        foreach (var (key, change, value) in _fields) { value.Text = metadata.TryGetValue(key, out var current) ? current ?? "" : ""; change.IsChecked = false; }
    }

    public void Load(PdfMetadataOptions? options)
    {
        _sourceSha256 = options?.ExpectedSourceSha256;
        var values = new[] { options?.Title, options?.Author, options?.Subject, options?.Keywords };
        for (var index = 0; index < _fields.Length; index++) { _fields[index].Value.Text = values[index] ?? ""; _fields[index].Change.IsChecked = values[index] is not null; }
    }

    /// <summary>Null when no field is ticked and no source is bound; otherwise checked by PdfMetadataProcessor.</summary>
    public PdfMetadataOptions? Read()
    {
        string? Value(int index) => _fields[index].Change.IsChecked == true ? _fields[index].Value.Text : null;
        if (_sourceSha256 is null && _fields.All(field => field.Change.IsChecked != true)) return null;
        var options = new PdfMetadataOptions { Title = Value(0), Author = Value(1), Subject = Value(2), Keywords = Value(3), ExpectedSourceSha256 = _sourceSha256 };
        PdfMetadataProcessor.Validate(options);
        return options;
    }
}
