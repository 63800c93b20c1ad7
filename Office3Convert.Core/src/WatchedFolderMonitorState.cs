/*
 * Immutable records for a watched folder's backlog snapshot: run and pause flags, capture and
 * last-scan times, per-state counts, and per-path items with state, timestamps and wait time.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Office3Convert.Core
{
    public sealed record WatchedFolderBacklogSnapshot(bool Running, bool Paused, DateTimeOffset CapturedAtUtc, DateTimeOffset? LastScanUtc, int TotalCount, int WaitingStable, int WaitingDispatch, int Processing, IReadOnlyList<WatchedFolderBacklogItem> Items);
    public sealed record WatchedFolderBacklogItem(string Path, string State, DateTimeOffset FirstObservedUtc, DateTimeOffset StateChangedUtc, long WaitingMilliseconds);
}
