/*
 * Hands one acknowledgement at a time to whichever message pump is currently registered. Each Pump
 * gets a rising generation from CreatePump. Register, under the lock, makes it current, closes the
 * pump it replaces and bumps Version, while an older or already-closed pump is closed instead.
 * TryPost stores the acknowledgement in the pump's Pending slot and then calls the post delegate
 * with the pump's thread. Dispatch, run by that pump, takes the slot and runs it. Close shuts a
 * pump and clears Current if it held it.
 */
using System;
using System.Threading;

namespace GalvaRa.Shell.Win;

internal sealed class HotkeyHeartbeat
{
    /// <summary>
    /// Sentinel for a shut pump: TryPost's compare-exchange from null fails against it, and
    /// Dispatch never invokes it.
    /// </summary>
    private static readonly Action Closed = () => { };

    internal sealed class Pump
    {
        internal readonly long Generation;
        internal uint Thread;
        internal Action? Pending;

        public Pump(long generation)
        {
            Generation = generation;
        }
    }

    private Func<uint, bool> _post;
    private Pump? _current;
    private long _generation;
    private long _latestGeneration;
    private long _version;

    private readonly object _ownership = new();
    public HotkeyHeartbeat(Func<uint, bool> post)
    {
        _post = post;
    }

    internal Pump? Current => Volatile.Read(ref _current);
    internal long Version => Volatile.Read(ref _version);

    internal Pump CreatePump() => new(Interlocked.Increment(ref _generation));

    internal void Register(Pump mine, uint thread)
    {
        lock (_ownership)
        {
            // Example: pumps 1 and 2 are created, and 2 registers first; when 1 registers later it
            // is closed rather than displacing 2.
            if (mine.Generation < _latestGeneration || ReferenceEquals(Volatile.Read(ref mine.Pending), Closed))
            {
                Interlocked.Exchange(ref mine.Pending, Closed);
                return;
            }

            if (ReferenceEquals(_current, mine))
            {
                return;
            }

            mine.Thread = thread;
            _latestGeneration = mine.Generation;
            var replaced = _current;
            if (replaced != null)
            {
                Interlocked.Exchange(ref replaced.Pending, Closed);
            }

            Volatile.Write(ref _current, mine);
            Interlocked.Increment(ref _version);
        }
    }

    internal bool TryPost(Pump? target, Action acknowledge)
    {
        // Only one acknowledgement can wait per pump, so a second post before Dispatch runs
        // returns false.
        if (target == null || Interlocked.CompareExchange(ref target.Pending, acknowledge, null) != null)
        {
            return false;
        }

        var posted = false;
        try
        {
            return posted = _post(target.Thread);
        }
        finally
        {
            // When the post delegate returns false or throws, the slot is emptied, but only if it
            // still holds this acknowledgement and was not meanwhile set to Closed.
            if (!posted)
            {
                Interlocked.CompareExchange(ref target.Pending, null, acknowledge);
            }
        }
    }

    internal void Dispatch(Pump mine)
    {
        var pending = Volatile.Read(ref mine.Pending);
        // The compare-exchange lets exactly one caller take the action, so it runs at most once
        // even if Close races this read.
        if (pending != null && !ReferenceEquals(pending, Closed)
                            && ReferenceEquals(Interlocked.CompareExchange(ref mine.Pending, null, pending), pending))
        {
            pending();
        }
    }

    internal void Close(Pump mine)
    {
        lock (_ownership)
        {
            Interlocked.Exchange(ref mine.Pending, Closed);
            if (!ReferenceEquals(_current, mine))
            {
                return;
            }

            Volatile.Write(ref _current, null);
            Interlocked.Increment(ref _version);
        }
    }
}
