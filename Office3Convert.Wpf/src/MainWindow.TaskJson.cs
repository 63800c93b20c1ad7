/*
 * Holds shared JSON settings and hands each batch item result to the window's UI thread before it
 * is applied.
 */
using Office3Convert.Contracts;
using Office3Convert.Core;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Office3Convert.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes indented JSON with camelCase property names and enums as their names instead of
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions TaskJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    private void ApplyBatchItemResultOnDispatcher(BatchConversionItemResult item)
    {
        // Invoke blocks the calling thread until the UI update finishes, so results are applied
        // one at a time on the dispatcher thread.
        Dispatcher.Invoke(() => ApplyBatchItemResult(item));
    }
}
