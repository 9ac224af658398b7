/*
 * Records shell start attempts as a bounded queue plus running totals. Begin marks an attempt as
 * observed and returns an Attempt; disposing that Attempt marks it terminal, and also rejected
 * unless Forwarded was set first. The counters keep counting after old entries are dropped, so the
 * totals can exceed what Capture returns.
 */
using System.Diagnostics;

namespace GalvaRa.Shell.Win;

// The last 128 shell observations, each keyed by its attempt ID.
internal readonly record struct ShellObservation(
    ShellObservationKind Kind,
    Guid Id,
    long At,
    bool First,
    bool Warm,
    double Ms);

internal sealed class ShellObservationBuffer
{
    readonly object gate = new();
    readonly Queue<ShellObservation> items = new();
    long observed;
    long rejected;
    long terminal;

    /// <summary>
    /// The counters are written under gate but read without it; Interlocked.Read keeps the 64-bit
    /// reads whole.
    /// </summary>
    internal long Observed => Interlocked.Read(ref observed);
    internal long Rejected => Interlocked.Read(ref rejected);
    internal long Terminal => Interlocked.Read(ref terminal);

    internal void Mark(ShellObservationKind kind, Guid id,
                       long? at = null, bool first = false, bool warm = false,
                       double ms = 0)
    {
        lock (gate)
        {
            if (kind == ShellObservationKind.AttemptObserved) Interlocked.Increment(ref observed);
            if (kind == ShellObservationKind.StartRejected) Interlocked.Increment(ref rejected);
            if (kind == ShellObservationKind.AttemptTerminal) Interlocked.Increment(ref terminal);
            // The oldest entry is dropped first, so the queue never holds more than 128.
            if (items.Count == 128) items.Dequeue();
            // At defaults to a raw Stopwatch timestamp, not milliseconds.
            items.Enqueue(new(kind, id, at ?? Stopwatch.GetTimestamp(), first, warm, ms));
        }
    }

    internal IReadOnlyList<ShellObservation> Capture()
    {
        // The caller gets a copy and can enumerate it outside the lock.
        lock (gate) return items.ToArray();
    }

    internal Attempt Begin(Guid id) => new(this, id);

    internal sealed class Attempt : IDisposable
    {
        readonly ShellObservationBuffer owner;
        readonly Guid id;
        int ended;
        internal bool Forwarded { get; set; }

        internal Attempt(ShellObservationBuffer owner, Guid id)
        {
            this.owner = owner;
            this.id = id;
            owner.Mark(ShellObservationKind.AttemptObserved, id);
        }

        public void Dispose()
        {
            // Only the first Dispose records anything; later calls return at once.
            if (Interlocked.Exchange(ref ended, 1) != 0) return;
            // Forwarded has to be set before Dispose to avoid a rejection.
            if (!Forwarded)
                owner.Mark(ShellObservationKind.StartRejected, id);
            owner.Mark(ShellObservationKind.AttemptTerminal, id);
        }
    }
}
