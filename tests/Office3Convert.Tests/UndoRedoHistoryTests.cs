/*
 * Records three changes into a history that holds two, then checks that undo returns earlier
 * values newest-first, that the oldest change was dropped, that redo replays, and that a new edit
 * clears redo.
 */
using Office3Convert.Core;

namespace Office3Convert.Tests;

public class UndoRedoHistoryTests
{
    [Fact]
    public void UndoThenRedoWalksTheRecordedChangesAndANewEditDropsRedo()
    {
        var history = new UndoRedoHistory<int>(capacity: 2);
        history.Record(0, 1);
        history.Record(1, 2);
        history.Record(2, 3);

        Assert.True(history.Undo(out var a));
        Assert.Equal(2, a);
        Assert.True(history.Undo(out var b));
        Assert.Equal(1, b);
        Assert.False(history.Undo(out _)); // the oldest change fell out of the capacity

        // Redo replays the most recently undone change and returns its new value, 2.
        Assert.True(history.Redo(out var c));
        Assert.Equal(2, c);
        history.Record(2, 9);
        Assert.False(history.CanRedo);
    }
}
