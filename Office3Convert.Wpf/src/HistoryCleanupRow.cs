/*
 * Wraps a history cleanup batch as a grid row, with a selection flag and display text derived from
 * the batch.
 */
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;
using UiText = Office3Convert.Core.UiText;

namespace Office3Convert.Wpf;

public sealed class HistoryCleanupRow(HistoryCleanupBatch batch)
{
    public HistoryCleanupBatch Batch { get; } = batch;
    public bool Selected { get; set; }
    public string Id => Batch.BatchId.ToString("N");
    public DateTimeOffset Time => Batch.Timestamp;
    public string State => HistoryCleanupWindow.Label(Batch.Status);
    /// <summary>
    /// Only reports whose status is exactly "Eligible" count as cleanable; every other status
    /// counts as kept.
    /// </summary>
    public string Reports => UiText.F($"可清理{Batch.Reports.Count(row => row.Status == "Eligible")}，保留{Batch.Reports.Count(row => row.Status != "Eligible")}");
}
