using System;
using System.Threading;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Tracks whether keyboard or mouse input bypassed the hooks and reports silent windows.
/// </summary>
internal sealed class HotkeyHookLiveness
{
    /// <summary>
    /// Input must be newer than the last hook event by more than one second before it counts as
    /// missed.
    /// </summary>
    private const int UnseenMarginMs = 1_000;
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan ReportEvery = TimeSpan.FromMinutes(10);

    private uint _lastKeyboard;
    private uint _lastMouse;

    // A report needs a second, newer input that is still unseen. A batch of moves notifies late, and one
    // poll before the queue drains would look exactly like a dead hook.
    private uint? _suspectInput;

    private uint? _openSince;
    private uint? _reportedAt;

    internal HotkeyHookLiveness(uint now)
    {
        _lastKeyboard = now;
        _lastMouse = now;
    }

    internal void Touch(uint now)
    {
        TouchKeyboard(now);
        TouchMouse(now);
    }

    internal void TouchKeyboard(uint now) => Volatile.Write(ref _lastKeyboard, now);

    internal void TouchMouse(uint now) => Volatile.Write(ref _lastMouse, now);

    private uint LastHook
    {
        get
        {
            var keyboard = Volatile.Read(ref _lastKeyboard);
            var mouse = Volatile.Read(ref _lastMouse);
            // Picks the newer of the two timestamps by signed difference, so tick wrap does not
            // make an old value look newer.
            return unchecked((int)(keyboard - mouse) < 0) ? mouse : keyboard;
        }
    }

    // Uint deltas keep tick wrap and last-hook wrap correct.
    internal bool Unseen(uint lastInput) => unchecked((int)(lastInput - LastHook)) > UnseenMarginMs;

    internal bool Check(uint lastInput, bool hooksCannotSee = false)
    {
        if (hooksCannotSee || !Unseen(lastInput))
        {
            // An invisible window starting later is a fresh separate signal, not two polls of one.
            _suspectInput = null;
            return false;
        }

        // Need a newer input after the first miss, so just starting/resuming input is not evidence.
        if (_suspectInput == null || _suspectInput == lastInput)
        {
            // Records the first missed input; the same value seen again on a later poll is not new
            // evidence.
            _suspectInput ??= lastInput;
            return false;
        }

        // At most one open report at a time, and at most one per ten minutes of input time.
        if (_openSince != null
            || (_reportedAt is { } reportedAt
                && unchecked((int)(lastInput - reportedAt)) < (int)ReportEvery.TotalMilliseconds))
        {
            return false;
        }

        // The silent window opens at the last hook activity, so its length later covers the whole
        // gap.
        _openSince = LastHook;
        _reportedAt = lastInput;
        return true;
    }

    // Length in seconds of the open silent window once a hook sees input again; null while none is closed.
    internal int? SeenAgain()
    {
        if (_openSince is not { } since)
        {
            return null;
        }

        var last = LastHook;
        // No hook event since the report means the window is still open.
        if (last == since)
        {
            return null;
        }

        _openSince = null;
        _suspectInput = null;
        // Example: hooks silent from tick 10000 and seen again at 25500 reports 15 seconds.
        return Math.Max(0, unchecked((int)(last - since)) / UnseenMarginMs);
    }

    internal int QuietSeconds(uint now)
        => Math.Max(0, unchecked((int)(now - LastHook)) / UnseenMarginMs);

    // Keyboard and mouse are separate opinions, so each hook's age is reported on its own.
    internal (int Keyboard, int Mouse) Quiet(uint now)
        => (Math.Max(0, unchecked((int)(now - Volatile.Read(ref _lastKeyboard))) / UnseenMarginMs),
            Math.Max(0, unchecked((int)(now - Volatile.Read(ref _lastMouse))) / UnseenMarginMs));
}
