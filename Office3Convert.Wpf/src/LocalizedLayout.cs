using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public static class LocalizedLayout
{
    private static bool _installed;

    public static void TranslateApplicationHeaders(DataGrid grid) =>
        grid.AutoGeneratingColumn += (_, args) => args.Column.Header = UiText.T(args.PropertyName);

    public static void Install()
    {
        // Keeps the Loaded class handler from being registered more than once.
        if (_installed) return;
        _installed = true;
        EventManager.RegisterClassHandler(
            typeof(Button), FrameworkElement.LoadedEvent, new RoutedEventHandler(PrepareButton));
    }

    private static void PrepareButton(object sender, RoutedEventArgs args)
    {
        // Skips single-character content and buttons with their own template; the template set
        // below also makes any later Loaded event skip this button.
        if (sender is not Button { Content: string { Length: >= 2 } } button ||
            button.ContentTemplate != null) return;
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // A path-less Binding shows the data context, which here is the button's string content.
        text.SetBinding(TextBlock.TextProperty, new Binding());
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        button.ContentTemplate = new DataTemplate { VisualTree = text };
        button.MinHeight = Math.Max(button.MinHeight, 28);
        if (!double.IsNaN(button.Width))
        {
            // A fixed width becomes a minimum, e.g. Width 80 gives MinWidth 80 and automatic
            // width, so a longer translation can widen the button.
            button.MinWidth = Math.Max(button.MinWidth, button.Width);
            button.Width = double.NaN;
        }
        // Automatic height lets wrapped lines make the button taller than the 28 minimum.
        button.Height = double.NaN;
    }
}
