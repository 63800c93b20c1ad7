using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Shows the BatchFolio licence status and imports a licence file or pasted licence text through
/// BatchFolioLicenseService. The window only shows the service's answer; it decides nothing itself.
/// </summary>
public sealed class BatchFolioRegistrationWindow : Window
{
    private readonly BatchFolioLicenseService _service = new();
    public TextBlock SummaryText { get; } = new() { FontWeight = FontWeights.Bold, Margin = new Thickness(4) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    public TextBox LicenseText { get; } = new() { AcceptsReturn = true, Height = 160, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    public Button ImportTextButton { get; } = new() { Content = UiText.T("导入粘贴的许可"), Margin = new Thickness(4) };
    public Button ImportFileButton { get; } = new() { Content = UiText.T("导入许可文件…"), Margin = new Thickness(4) };

    public BatchFolioRegistrationWindow()
    {
        Title = UiText.T("BatchFolio 许可"); Width = 640; Height = 440; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(SummaryText); root.Children.Add(Status);
        root.Children.Add(new TextBlock { Text = UiText.T("许可文本"), Margin = new Thickness(4, 8, 4, 0) }); root.Children.Add(LicenseText);
        var row = new WrapPanel(); row.Children.Add(ImportTextButton); row.Children.Add(ImportFileButton); root.Children.Add(row);
        Content = root;
        // The window opens on the stored status, before any import has run.
        Show(_service.GetStatus());
        ImportTextButton.Click += (_, _) => Import(() => _service.ImportText(LicenseText.Text));
        ImportFileButton.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = UiText.T("许可文件|*.*") };
            // The filter takes any extension; the service decides whether the file is a licence.
            if (dialog.ShowDialog(this) == true) Import(() => _service.ImportFile(dialog.FileName));
        };
    }

    private void Import(Func<BatchFolioLicenseStatus> import)
    {
        // On failure only the explanation line shows the error, and the summary keeps the last
        // good status. The finally step empties the box whether or not the import worked, so
        // pasted licence text never stays on screen.
        try { Show(import()); }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally { LicenseText.Clear(); }
    }

    private void Show(BatchFolioLicenseStatus status)
    {
        SummaryText.Text = BatchFolioLicensePresentation.Summary(status);
        Status.Text = BatchFolioLicensePresentation.Explanation(status);
    }
}
