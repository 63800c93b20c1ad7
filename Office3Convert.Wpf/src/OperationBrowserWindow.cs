/*
 * Shows the given operations in a list filtered by a case-insensitive substring of their display
 * names, with the highlighted operation's input filter shown underneath. The list opens on the
 * current operation; a double-click or the default button stores the highlighted one in
 * SelectedOperation and closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Searchable list of the operations the main window offers; choosing one sets SelectedOperation
/// and closes the dialog. The input filter of the highlighted operation comes from OperationCatalog.
/// </summary>
public sealed class OperationBrowserWindow : Window
{
    /// <summary>
    /// Snapshot of the options; Filter always works from this full array, not from the list
    /// currently shown.
    /// </summary>
    private readonly OperationOption[] _options;
    public ConversionOperation? SelectedOperation { get; private set; }
    public TextBox SearchText { get; } = new() { Margin = new Thickness(0, 4, 0, 4) };
    public ListBox List { get; } = new() { DisplayMemberPath = nameof(OperationOption.DisplayName), Height = 360 };
    public TextBlock Details { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
    public Button SelectButton { get; } = new() { Content = UiText.T("选择此操作"), Margin = new Thickness(4), IsDefault = true };

    public OperationBrowserWindow(IEnumerable<OperationOption> options, ConversionOperation? current)
    {
        _options = options.ToArray();
        Title = UiText.T("浏览全部操作"); Width = 560; Height = 560; WindowUsability.Attach(this);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = UiText.T("输入名称筛选") });
        root.Children.Add(SearchText); root.Children.Add(List); root.Children.Add(Details); root.Children.Add(SelectButton);
        Content = root;
        // Filter runs before the preselection and before the handlers are attached, so the current
        // operation can be selected in the full list.
        Filter();
        // This is null when current is null or not among the options, and then nothing is
        // highlighted.
        List.SelectedItem = _options.FirstOrDefault(option => option.Operation == current);
        SearchText.TextChanged += (_, _) => Filter();
        List.SelectionChanged += (_, _) => ShowDetails();
        List.MouseDoubleClick += (_, _) => Choose();
        SelectButton.Click += (_, _) => Choose();
        ShowDetails();
    }

    private void Filter()
    {
        var text = SearchText.Text.Trim();
        // The search text is trimmed, so an empty or blank search shows every option.
        List.ItemsSource = _options.Where(option => text.Length == 0 || option.DisplayName.Contains(text, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    private void ShowDetails() => Details.Text = List.SelectedItem is OperationOption option
        ? UiText.T("输入文件：") + OperationCatalog.Get(option.Operation).DialogFilter
        : "";

    private void Choose()
    {
        // With nothing highlighted, a double-click or the button does nothing and the dialog stays
        // open.
        if (List.SelectedItem is not OperationOption option) return;
        SelectedOperation = option.Operation;
        DialogResult = true;
    }
}
