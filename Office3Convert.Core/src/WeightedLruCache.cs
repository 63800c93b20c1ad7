using System;
using System.Collections.Generic;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>
/// A byte budget shared by entries of different cost. Adding an entry evicts the least recently
/// used entries that are neither pinned nor selected until it fits; pinned and selected entries
/// stay. An entry's release action runs when it is evicted or removed.
/// </summary>
public sealed class WeightedLruCache<TKey> where TKey : notnull
{
    private sealed class Entry(TKey key, long cost, Action release, bool pinned)
    {
        public TKey Key { get; } = key;
        public long Cost { get; } = cost;
        public Action Release { get; } = release;
        public bool Pinned { get; } = pinned;
        public bool Selected { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<TKey, LinkedListNode<Entry>> _entries = new();
    // Most recently used entries sit at the end.
    private readonly LinkedList<Entry> _order = new();
    private long _capacity;
    private long _bytes;
    private long _evictions;

    public WeightedLruCache(long capacityBytes)
    {
        if (capacityBytes <= 0) throw new ArgumentOutOfRangeException(nameof(capacityBytes));
        _capacity = capacityBytes;
    }

    public long Bytes { get { lock (_gate) return _bytes; } }
    public long Capacity { get { lock (_gate) return _capacity; } }
    public int Count { get { lock (_gate) return _entries.Count; } }
    public long Evictions { get { lock (_gate) return _evictions; } }

    /// <summary>A smaller budget evicts at once what no longer fits, as far as eviction may.</summary>
    public void Configure(long capacityBytes)
    {
        if (capacityBytes <= 0) throw new ArgumentOutOfRangeException(nameof(capacityBytes));
        List<Action> released;
        lock (_gate)
        {
            _capacity = capacityBytes;
            released = EvictUntil(0);
        }
        foreach (var release in released) release();
    }

    /// <summary>
    /// Returns false, adding nothing and releasing nothing of the new entry, when it cannot fit
    /// even after every evictable entry is gone. An entry under the same key is replaced.
    /// </summary>
    public bool TryAdd(TKey key, long cost, Action release, bool pinned = false)
    {
        if (cost < 0) throw new ArgumentOutOfRangeException(nameof(cost));
        ArgumentNullException.ThrowIfNull(release);
        var released = new List<Action>();
        lock (_gate)
        {
            // An entry under the same key gives way to the new one, so its cost counts as free.
            _entries.TryGetValue(key, out var existing);
            var freeable = _order.Where(entry => existing?.Value == entry || (!entry.Pinned && !entry.Selected)).Sum(entry => entry.Cost);
            if (_bytes - freeable + cost > _capacity) return false;
            if (existing is not null)
            {
                RemoveNode(existing);
                released.Add(existing.Value.Release);
            }
            released.AddRange(EvictUntil(cost));
            _entries[key] = _order.AddLast(new Entry(key, cost, release, pinned));
            _bytes += cost;
        }
        ReleaseOutside(released);
        return true;
    }

    /// <summary>Marks the entry as just used; a selected entry is not evicted until unselected.</summary>
    public void Touch(TKey key, bool selected)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var node)) return;
            node.Value.Selected = selected;
            _order.Remove(node);
            _order.AddLast(node);
        }
    }

    public void Remove(TKey key)
    {
        Action? release = null;
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var node))
            {
                RemoveNode(node);
                release = node.Value.Release;
            }
        }
        release?.Invoke();
    }

    private List<Action> EvictUntil(long incoming)
    {
        var released = new List<Action>();
        var node = _order.First;
        while (node is not null && _bytes + incoming > _capacity)
        {
            var next = node.Next;
            if (!node.Value.Pinned && !node.Value.Selected)
            {
                RemoveNode(node);
                released.Add(node.Value.Release);
                _evictions++;
            }
            node = next;
        }
        return released;
    }

    private void RemoveNode(LinkedListNode<Entry> node)
    {
        _order.Remove(node);
        _entries.Remove(node.Value.Key);
        _bytes -= node.Value.Cost;
    }

    // Release actions run outside the lock, so one that touches the cache cannot deadlock.
    private static void ReleaseOutside(List<Action> released)
    {
        foreach (var release in released) release();
    }
}
