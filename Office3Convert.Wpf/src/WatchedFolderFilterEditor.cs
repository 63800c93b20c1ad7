/*
 * Presents six labelled text boxes in a vertical stack for editing watched-folder filters. Load
 * fills the boxes from a filters object, or blanks them all when given null. Read parses the boxes
 * back. Name rules are read one per line, sizes must be non-negative integers, and times are
 * parsed by WatchedFolderFilterPolicy.ParseTime. Read returns null when nothing is set; otherwise
 * it builds a WatchedFolderFilters and passes it to WatchedFolderFilterPolicy.Validate. Parse
 * failures surface as exceptions for the caller to handle.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class WatchedFolderFilterEditor : StackPanel
{
    public TextBox IncludeNamesText { get; } = new()
    {
        AcceptsReturn = true,
        Height = 45,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    public TextBox ExcludeNamesText { get; } = new()
    {
        AcceptsReturn = true,
        Height = 45,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    /// <summary>
    /// A limit of 20 characters leaves room for all 19 digits of long.MaxValue.
    /// </summary>
    public TextBox MinimumBytesText { get; } = new() { MaxLength = 20 };
    public TextBox MaximumBytesText { get; } = new() { MaxLength = 20 };
    public TextBox NotBeforeText { get; } = new() { MaxLength = 64 };
    public TextBox NotAfterText { get; } = new() { MaxLength = 64 };

    public WatchedFolderFilterEditor()
    {
        Add(UiText.T("包含文件名（每行一条，*任意字符、?一个Unicode字符；留空全部）"),
            IncludeNamesText);
        Add(UiText.T("排除文件名（排除优先，不写目录路径）"), ExcludeNamesText);
        Add(UiText.T("最小字节数（包含边界；留空不限）"), MinimumBytesText);
        Add(UiText.T("最大字节数（包含边界；留空不限）"), MaximumBytesText);
        Add(UiText.T("修改时间下界（ISO时间含时区，如2026-10-10T12:00:00+08:00；留空不限）"),
            NotBeforeText);
        Add(UiText.T("修改时间上界（包含边界）"), NotAfterText);
    }

    /// <summary>
    /// Each label is placed directly above its field, and the field's margin is set here rather
    /// than in its initializer.
    /// </summary>
    private void Add(string label, TextBox field)
    {
        Children.Add(new TextBlock
        {
            Text = label,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(3)
        });
        field.Margin = new Thickness(3);
        Children.Add(field);
    }

    public WatchedFolderFilters? Read()
    {
        // Splitting on both CR and LF handles Windows line endings; trimming, then dropping
        // blanks, removes whitespace-only lines. For example, "*.docx\r\n  \r\n a?.xlsx " gives
        // ["*.docx", "a?.xlsx"].
        static string[] Rules(string value) => value
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(rule => rule.Trim())
            .Where(rule => rule.Length > 0)
            .ToArray();
        var include = Rules(IncludeNamesText.Text);
        var exclude = Rules(ExcludeNamesText.Text);
        var minimum = Bytes(MinimumBytesText.Text);
        var maximum = Bytes(MaximumBytesText.Text);
        var notBefore = Time(NotBeforeText.Text);
        var notAfter = Time(NotAfterText.Text);
        // When every box is empty, null is returned rather than a filters object with all values
        // unset.
        if (include.Length + exclude.Length == 0 && minimum is null
            && maximum is null && notBefore is null && notAfter is null)
        {
            return null;
        }
        var filters = new WatchedFolderFilters
        {
            IncludeNames = include,
            ExcludeNames = exclude,
            MinimumBytes = minimum,
            MaximumBytes = maximum,
            ModifiedNotBefore = notBefore,
            ModifiedNotAfter = notAfter
        };
        // Validation runs only on a filters object that has at least one rule or bound.
        WatchedFolderFilterPolicy.Validate(filters);
        return filters;
    }

    public void Load(WatchedFolderFilters? filters)
    {
        // Rules are joined with "\n", and Read splits on both "\r" and "\n", so Load followed by
        // Read yields the same rule list.
        IncludeNamesText.Text = string.Join("\n", filters?.IncludeNames ?? Array.Empty<string>());
        ExcludeNamesText.Text = string.Join("\n", filters?.ExcludeNames ?? Array.Empty<string>());
        MinimumBytesText.Text = filters?.MinimumBytes?.ToString(CultureInfo.InvariantCulture) ?? "";
        MaximumBytesText.Text = filters?.MaximumBytes?.ToString(CultureInfo.InvariantCulture) ?? "";
        // The "o" round-trip format keeps the offset and fractional seconds, so the text parses
        // back to the same instant.
        NotBeforeText.Text = filters?.ModifiedNotBefore?.ToString("o", CultureInfo.InvariantCulture) ?? "";
        NotAfterText.Text = filters?.ModifiedNotAfter?.ToString("o", CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Blank text means no limit. NumberStyles.None rejects signs, group separators and inner
    /// whitespace, and TryParse fails on overflow, so "-5", "1,000" and values above long.MaxValue
    /// all throw ArgumentException.
    /// </summary>
    private static long? Bytes(string value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : long.TryParse(value.Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : throw new ArgumentException(UiText.T("文件大小填写非负整数字节数。"));

    /// <summary>
    /// Handling of blank text, accepted formats and errors all come from
    /// WatchedFolderFilterPolicy.ParseTime.
    /// </summary>
    private static DateTimeOffset? Time(string value) =>
        WatchedFolderFilterPolicy.ParseTime(value);
}
