/*
 * Builds a modal preview dialog entirely in code from a DesktopTaskImportPreview. A read-only,
 * wrapping text box shows a fixed notice followed by the preview's Description. Two buttons set
 * DialogResult to true or false, and that result closes the window when it was opened with
 * ShowDialog. Both buttons are registered by name in a name scope the window creates for itself,
 * so FindName can look them up.
 */
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class TaskImportWindow : Window
{
    public TaskImportWindow(DesktopTaskImportPreview preview)
    {
        Title = UiText.T("导入任务预览");
        Width = 720;
        Height = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new DockPanel { Margin = new Thickness(18) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        // The confirm label depends only on whether MixedGroups is null: null offers replacing the
        // queue, and non-null offers loading a mixed queue.
        var apply = new Button
        {
            Name = "ImportApplyButton",
            Content = preview.MixedGroups is null ? UiText.T("替换队列") : UiText.T("载入混合队列"),
            Padding = new Thickness(16, 7, 16, 7),
            Margin = new Thickness(5)
        };
        var cancel = new Button
        {
            Name = "ImportCancelButton",
            Content = UiText.T("取消"),
            Padding = new Thickness(16, 7, 16, 7),
            Margin = new Thickness(5)
        };
        apply.Click += (_, _) => { DialogResult = true; };
        cancel.Click += (_, _) => { DialogResult = false; };
        // Cancel is added before apply, so in the right-aligned horizontal stack cancel sits to
        // the left of apply.
        buttons.Children.Add(cancel);
        buttons.Children.Add(apply);
        // The buttons are docked to the bottom before the text box is added, so the text box, as
        // the last child, fills the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        panel.Children.Add(new TextBox
        {
            Name = "ImportPreviewText",
            Text = UiText.T("只读配置预览，尚未生成产物。确认只载入参数，不自动开始；收费任务在明确开始时核对授权与环境。\n\n")
                + preview.Description,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = panel;
        // A window built in code has no name scope of its own. Without this call, the RegisterName
        // calls below would find no scope to register into.
        System.Windows.NameScope.SetNameScope(this, new System.Windows.NameScope());
        RegisterName(apply.Name, apply);
        RegisterName(cancel.Name, cancel);
    }
}
