using System;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>
/// Strictly mutually exclusive non-reentrant gate. A contender receives no lease while
/// any current owner remains active; dispose exactly once releases ownership.
/// </summary>
public sealed class ExclusiveRunGate
{
    /// <summary>
    /// 0 means free and 1 means held; only TryEnter sets it and only a lease clears it.
    /// </summary>
    private int _active;

    /// <summary>Whether another unit will be denied until the current lease is disposed.</summary>
    public bool IsBusy => Volatile.Read(ref _active) != 0;

    /// <summary>Acquire one lease. Null means the caller must not start the workload.</summary>
    public IDisposable? TryEnter() => Interlocked.CompareExchange(ref _active, 1, 0) == 0 ? new Lease(this) : null;

    private sealed class Lease : IDisposable
    {
        private readonly ExclusiveRunGate owner;
        private int _disposed;

        public Lease(ExclusiveRunGate owner)
        {
            this.owner = owner;
        }

        public void Dispose()
        {
            // A second Dispose of the same lease must not release a gate that a later caller now
            // holds.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Volatile.Write(ref owner._active, 0);
            }
        }
    }
}
