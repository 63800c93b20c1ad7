/*
 * Keeps a bounded undo list and a redo stack of before/after pairs. Record appends a change, drops
 * the oldest entries beyond capacity and empties redo; Undo moves the newest change onto redo and
 * returns its Before value; Redo moves it back and returns After. Clear empties both.
 */
using System;
using System.Collections.Generic;

namespace Office3Convert.Core
{
    public sealed class UndoRedoHistory<T>
    {
        private readonly int _capacity;
        private readonly LinkedList<Change> _undo = new LinkedList<Change>();
        private readonly Stack<Change> _redo = new Stack<Change>();

        public UndoRedoHistory(int capacity = 100)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity;
        }

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;
        public void Record(T before, T after)
        {
            _undo.AddLast(new Change(before, after));
            while (_undo.Count > _capacity) _undo.RemoveFirst();
            // A fresh edit starts a new branch, so the changes that could be redone no longer
            // apply.
            _redo.Clear();
        }

        public bool Undo(out T value)
        {
            if (_undo.Last == null)
            {
                value = default!;
                return false;
            }

            var change = _undo.Last.Value;
            _undo.RemoveLast();
            _redo.Push(change);
            value = change.Before;
            return true;
        }

        public bool Redo(out T value)
        {
            if (_redo.Count == 0)
            {
                value = default!;
                return false;
            }

            var change = _redo.Pop();
            _undo.AddLast(change);
            value = change.After;
            return true;
        }

        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
        }

        private sealed record Change(T Before, T After);
    }
}
