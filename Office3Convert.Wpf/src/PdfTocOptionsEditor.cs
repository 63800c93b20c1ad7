/*
 * Edits the options for a generated table-of-contents page: a title, a choice between the source's
 * bookmarks and hand-typed entries, and the source hash carried over from loaded options. Read
 * builds PdfTocOptions from the controls and runs PdfTocProcessor.Validate, so invalid input
 * surfaces as an exception from Read.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Table-of-contents page: its title, and either the source's own bookmarks or explicit entries,
/// one per line: depth,page,title. Read checks the plan with PdfTocProcessor.
/// </summary>
public sealed class PdfTocOptionsEditor : UserControl
{
    private string? _sourceSha256;
    public TextBox TitleText { get; } = new() { Width = 240, Margin = new Thickness(4) };
    public CheckBox UseBookmarksCheck { get; } = new() { Content = UiText.T("使用源PDF现有书签作为目录条目"), Margin = new Thickness(0, 4, 0, 4) };
    public TextBox EntriesText { get; } = new() { AcceptsReturn = true, MinHeight = 70, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    public PdfTocOptionsEditor()
    {
        var panel = new StackPanel(); Content = panel;
        var row = new WrapPanel(); row.Children.Add(new TextBlock { Text = UiText.T("目录标题"), VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(TitleText); panel.Children.Add(row);
        panel.Children.Add(UseBookmarksCheck);
        panel.Children.Add(new TextBlock { Text = UiText.T("不使用书签时，每行一条：层级,物理页,标题（层级0为顶层）。生成新PDF，目录页插在最前，原件保留。"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(EntriesText);
        // The entries box is disabled while bookmarks are chosen because Read then ignores its
        // text; Load sets the same state itself, since Click does not fire when IsChecked is set
        // in code.
        UseBookmarksCheck.Click += (_, _) => EntriesText.IsEnabled = UseBookmarksCheck.IsChecked != true;
        Load(null);
    }

    public void Load(PdfTocOptions? options)
    {
        options ??= new PdfTocOptions();
        _sourceSha256 = options.SourceSha256;
        TitleText.Text = options.Title;
        UseBookmarksCheck.IsChecked = options.UseSourceBookmarks; EntriesText.IsEnabled = !options.UseSourceBookmarks;
        EntriesText.Text = string.Join(Environment.NewLine, options.Entries.Select(entry => string.Join(",", entry.Depth.ToString(CultureInfo.InvariantCulture), entry.Page.ToString(CultureInfo.InvariantCulture), entry.Title)));
    }

    public PdfTocOptions Read()
    {
        var useBookmarks = UseBookmarksCheck.IsChecked == true;
        // With bookmarks chosen, typed lines are neither parsed nor kept, so an invalid line there
        // cannot make Read throw.
        var entries = useBookmarks ? Array.Empty<PdfBookmarkEntry>() : EntriesText.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line =>
        {
            // The title is everything after the second comma, so it may itself contain commas.
            var parts = line.Split(',', 3);
            if (parts.Length != 3) throw new ArgumentException(UiText.T("每条目录须有 层级,物理页,标题 三个值。"));
            // The text columns are depth,page,title, but the values are passed in the order title,
            // page, depth; "1,12,Intro, part A" gives the title "Intro, part A" on page 12 at
            // depth 1.
            return new PdfBookmarkEntry(parts[2], int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[0], CultureInfo.InvariantCulture));
        }).ToArray();
        var options = new PdfTocOptions { SourceSha256 = _sourceSha256, UseSourceBookmarks = useBookmarks, Title = TitleText.Text.Trim(), Entries = entries };
        PdfTocProcessor.Validate(options);
        return options;
    }
}
