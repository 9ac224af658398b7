using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The canceled-text offer's window counts quiet time only: while the pointer rests on the
/// dictation capsule the offer is held, and that time is not spent. Holding is sampled whenever
/// the clock is read.
/// </summary>
internal static class UndoOfferClock
{
    private static readonly object Gate = new();
    private static long _heldTicks;
    private static long _heldSince;

    /// <summary>Restarts the count when the offer appears.</summary>
    internal static void Begin()
    {
        lock (Gate)
        {
            _heldTicks = 0;
            _heldSince = PointerOnCapsule() ? Stopwatch.GetTimestamp() : 0;
        }
    }

    internal static bool Held
    {
        get
        {
            lock (Gate) { Sample(Stopwatch.GetTimestamp()); return _heldSince != 0; }
        }
    }

    /// <summary>All the time held since Begin, up to now (a Stopwatch timestamp).</summary>
    internal static TimeSpan HeldFor(long now)
    {
        lock (Gate)
        {
            Sample(now);
            long ticks = _heldTicks + (_heldSince != 0 && now > _heldSince ? now - _heldSince : 0);
            return TimeSpan.FromSeconds((double)ticks / Stopwatch.Frequency);
        }
    }

    /// <summary>A phase clock in seconds less the time held, never below 0.</summary>
    internal static double Counted(double phaseSeconds) =>
        Math.Max(0, phaseSeconds - HeldFor(Stopwatch.GetTimestamp()).TotalSeconds);

    private static void Sample(long now)
    {
        bool held = PointerOnCapsule();
        if (held && _heldSince == 0) _heldSince = now;
        else if (!held && _heldSince != 0)
        {
            _heldTicks += Math.Max(0, now - _heldSince);
            _heldSince = 0;
        }
    }

    private static bool PointerOnCapsule()
    {
        if (!OwnOverlayHitArea.DictationCapsuleVisible) return false;
        Point at = Cursor.Position;
        return OwnOverlayHitArea.Contains(at.X, at.Y);
    }
}

/// <summary>When a canceled dictation earns the offer to bring its words back, and how a cancel
/// is written to the log.</summary>
internal static class CanceledOffer
{
    /// <summary>Less audio than this is not worth offering back.</summary>
    internal const double MinimumSeconds = 1.0;

    /// <summary>A cancel whose audio the coordinator kept, long enough to hold words. While
    /// processing the update carries no audio length, so the recorded length stands in.</summary>
    internal static bool Offers(DictationCoordinatorUpdate update, double stoppedSeconds) =>
        update.Kind == DictationUpdateKind.Canceled
        && update.KeepsCanceledText
        && Math.Max(update.AudioSeconds, stoppedSeconds) >= MinimumSeconds;

    /// <summary>The words came back empty (or failed): there is nothing to offer.</summary>
    internal static bool Withdraws(CanceledDictationText value) => string.IsNullOrWhiteSpace(value.Text);

    internal static object LogLine(string via, TargetGlyph? target, DictationState state, long recordedMs) => new
    {
        via,
        target = target?.ToString(),
        state = state.ToString(),
        recorded_ms = recordedMs,
    };
}
