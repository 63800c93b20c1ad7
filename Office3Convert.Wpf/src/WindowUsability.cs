/*
 * Adds an attached Enabled property that, when set to true on a Window, fits that window to the
 * screen's work area once it loads. Minimum size and explicit size are capped at the work area
 * less 16 units, and the position is clamped so the window stays inside. Setting the property back
 * to false removes no handler.
 */
using System;
using System.Windows;

namespace Office3Convert.Wpf
{
    public static class WindowUsability
    {
        public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(WindowUsability), new PropertyMetadata(false, Changed));
        public static void SetEnabled(DependencyObject target, bool value) { target.SetValue(EnabledProperty, value); }
        public static bool GetEnabled(DependencyObject target) { return (bool)target.GetValue(EnabledProperty); }
        static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            var window = target as Window;
            // The callback runs only on a value change, so each change to true on a Window adds
            // one more Loaded handler.
            if (window != null && args.NewValue is bool enabled && enabled) Attach(window);
        }
        public static void Attach(Window window)
        {
            window.Loaded += delegate
            {
                var area = SystemParameters.WorkArea;
                // With a 1280-wide work area and MinWidth 1400, the result is min(1400, max(240,
                // 1264)) = 1264; the 240 and 200 floors apply only to very small areas.
                window.MinWidth = Math.Min(window.MinWidth, Math.Max(240, area.Width - 16));
                window.MinHeight = Math.Min(window.MinHeight, Math.Max(200, area.Height - 16));
                // NaN means auto-sized, so the size is left to layout.
                if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, Math.Max(window.MinWidth, area.Width - 16));
                if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, Math.Max(window.MinHeight, area.Height - 16));
                // The outer Max wins, so a window wider than the work area is pinned to its left
                // edge.
                window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - window.ActualWidth));
                window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - window.ActualHeight));
            };
        }
    }
}
