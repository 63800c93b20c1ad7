/*
 * Formats a DateTimeOffset binding value as local time using the binding's culture. Any other
 * value, including null, becomes an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Office3Convert.Wpf;

public sealed class TaskCenterTimestampConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture) =>
        value is DateTimeOffset timestamp
            ? timestamp.ToLocalTime().ToString(
                "yyyy-MM-dd HH:mm:ss",
                culture)
            : string.Empty;

    /// <summary>
    /// Returning Binding.DoNothing leaves the bound source unchanged, so edits in the target never
    /// flow back.
    /// </summary>
    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture) => Binding.DoNothing;
}
