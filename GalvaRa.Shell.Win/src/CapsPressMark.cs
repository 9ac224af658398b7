using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The stamps of a recorded Caps press: EventTime is the hook's
/// KBDLLHOOKSTRUCT time, and Timestamp is the QueryPerformanceCounter stamp
/// taken when the press was recorded.
/// </summary>
internal readonly record struct CapsPressMark(
    long Sequence,
    long Timestamp,
    uint EventTime,
    int? HookLagMs,
    int? CaptureMs);

/// <summary>
/// A 256-slot ring of recent Caps presses written by the hook and read without locks; a slot is
/// reused every 256 presses.
/// </summary>
internal static class CapsPressMarks
{
    private static long _nextSequence;
    private static long _publishedSequence;
    private static long _takenSequence;

    /// <summary>
    /// Slots are allocated up front so Mark never allocates inside the hook callback.
    /// </summary>
    private static readonly Slot[] Slots = Enumerable.Range(0, 256).Select(_ => new Slot()).ToArray();

    private sealed class Slot
    {
        internal int Writer;
        internal long Sequence;
        internal long Timestamp;
        internal uint EventTime;
        internal int Lag;
        internal long Capture;
    }

    /// <summary>
    /// Forces the slot table to be allocated before the hook records presses.
    /// </summary>
    internal static void Initialize() => _ = Slots.Length;

    /// <summary>
    /// Returns the newest unconsumed press at the sole monotonic consumer frontier.
    /// </summary>
    internal static CapsPressMark Take()
    {
        var mark = Read();
        // Sequence 0 means nothing has been published yet or the read lost a race with a writer.
        if (mark.Sequence <= 0)
        {
            return default;
        }
        var observed = Volatile.Read(ref _takenSequence);
        // A press is handed out at most once: the CAS only succeeds for the caller that advances
        // the frontier, and older or equal sequences return default.
        while (mark.Sequence > observed)
        {
            var previous = Interlocked.CompareExchange(ref _takenSequence, mark.Sequence, observed);
            if (previous == observed) return mark;
            observed = previous;
        }
        return default;
    }

    /// <summary>Marks the last visible press consumed without replaying an old hold.</summary>
    internal static void DiscardForTests() => Interlocked.Exchange(ref _takenSequence, Volatile.Read(ref _publishedSequence));

    /// <summary>Stores a hook callback time without touching other heap state.</summary>
    internal static long Mark(uint eventTime)
    {
        var sequence = Interlocked.Increment(ref _nextSequence);
        var slot = Slots[(int)(sequence % Slots.Length)];
        // If another writer still holds this slot, the press is dropped and 0 is returned rather
        // than waiting inside the hook.
        if (Interlocked.CompareExchange(ref slot.Writer, 1, 0) != 0) return 0;
        try
        {
            var tick = Environment.TickCount;
            var timestamp = Stopwatch.GetTimestamp();
            // Both values are millisecond tick counts that wrap, so unchecked subtraction still
            // gives the right lag across a wrap; e.g. tick 5 and eventTime 0xFFFFFFFE give 7.
            var lag = unchecked(tick - (int)eventTime);
            // Zeroing the sequence before writing the fields stops a reader from pairing the new
            // fields with the old sequence.
            Volatile.Write(ref slot.Sequence, 0);
            slot.Timestamp = timestamp;
            slot.EventTime = eventTime;
            slot.Lag = lag < 0 ? -1 : lag; // A negative lag is stored as invalid.
            Volatile.Write(ref slot.Sequence, sequence);
            // The published sequence only moves forward.
            var observed = Volatile.Read(ref _publishedSequence);
            while (sequence > observed)
            {
                var previous = Interlocked.CompareExchange(ref _publishedSequence, sequence, observed);
                if (previous == observed) break;
                observed = previous;
            }
            return sequence;
        }
        finally
        {
            Volatile.Write(ref slot.Writer, 0);
        }
    }

    /// <summary>Packs the matching hook sequence with the elapsed milliseconds since the press.</summary>
    internal static void CompleteCapture(long sequence)
    {
        if (sequence <= 0) return;
        var slot = Slots[(int)(sequence % Slots.Length)];
        if (Volatile.Read(ref slot.Sequence) != sequence) return;
        var elapsed = Math.Max(0L, (Stopwatch.GetTimestamp() - slot.Timestamp) * 1000L / Stopwatch.Frequency);
        // The low 40 bits of the sequence go in the top bits and elapsed+1 in the low 24, so 0
        // means no capture; e.g. sequence 3, 12 ms gives (3 << 24) | 13.
        long value = ((sequence & 0xFFFFFFFFFFL) << 24) | (Math.Min(elapsed, 0xFFFFFEL) + 1);
        Interlocked.Exchange(ref slot.Capture, value);
    }

    /// <summary>
    /// Reads the newest published stamps, retrying once if a writer reuses the slot.
    /// </summary>
    internal static CapsPressMark Read()
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var sequence = Volatile.Read(ref _publishedSequence);
            if (sequence == 0) return default;
            var slot = Slots[(int)(sequence % Slots.Length)];
            // The slot was reused by a newer press; retry with the newer published sequence.
            if (Volatile.Read(ref slot.Sequence) != sequence) continue;
            var timestamp = slot.Timestamp;
            var eventTime = slot.EventTime;
            var lag = slot.Lag;
            var capture = Interlocked.Read(ref slot.Capture);
            // Re-checking both sequences after copying the fields rejects a copy torn by a writer
            // that reused the slot meanwhile.
            if (sequence == Volatile.Read(ref slot.Sequence)
                && sequence == Volatile.Read(ref _publishedSequence))
            {
                var captureSequence = (capture >> 24) & 0xFFFFFFFFFFL;
                // A capture packed for an older sequence in this slot is ignored, as is a zero low
                // field.
                int? captureMs = captureSequence != (sequence & 0xFFFFFFFFFFL) || (capture & 0xFFFFFF) == 0
                    ? null
                    : (int)((capture & 0xFFFFFF) - 1);
                return new CapsPressMark(sequence, timestamp, eventTime, lag >= 0 ? lag : null, captureMs);
            }
        }
        return default;
    }
}
