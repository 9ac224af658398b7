/*
 * Paces reinstalls of the OS hooks. Attempt timestamps older than the ten-minute window are pruned
 * on each call. NextDelay picks a step from the consecutive-failure count, and once three attempts
 * are in the window it waits for the oldest to expire. Died and Failed report Lost at most once
 * until Succeeded resets the failures and reports Back.
 */
using System;
using System.Collections.Generic;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>Budget for reinstalling the OS hooks in one rolling window.</summary>
internal sealed class HotkeyHookRestart
{
    internal static readonly TimeSpan[] DefaultDelays =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30)];
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    internal const int MaxTries = 3;
    internal const int FailuresBeforeLost = 2;

    private readonly TimeSpan[] _delays;
    private readonly object _gate = new();
    private readonly List<uint> _tries = [];
    private int _failures;
    private bool _lostTold;

    internal HotkeyHookRestart(TimeSpan[]? delays = null)
    {
        _delays = delays is { Length: > 0 } ? delays : DefaultDelays;
    }

    internal bool LostTold
    {
        get
        {
            lock (_gate)
            {
                return _lostTold;
            }
        }
    }

    internal TimeSpan NextDelay(uint now)
    {
        lock (_gate)
        {
            Prune(now);
            // With the default delays, failures 0, 1 and 2-or-more give 1 s, 5 s and 30 s.
            var step = _delays[Math.Min(_failures, _delays.Length - 1)];
            if (_tries.Count < MaxTries)
            {
                return step;
            }

            // The window slides on timestamps, not attempt count.
            var wait = Window - TimeSpan.FromMilliseconds((long)unchecked(now - _tries[0]));
            return wait > step ? wait : step;
        }
    }

    internal HotkeyHookNotice Died(uint now)
    {
        lock (_gate)
        {
            Prune(now);
            return _tries.Count >= MaxTries ? TellLost() : HotkeyHookNotice.None;
        }
    }

    internal void Started(uint now)
    {
        lock (_gate)
        {
            Prune(now);
            _tries.Add(now);
        }
    }

    internal HotkeyHookNotice Failed(uint now)
    {
        lock (_gate)
        {
            Prune(now);
            _failures++;
            // Lost is reported after two failures without a success in between, or whenever the
            // window already holds three attempts.
            return _failures >= FailuresBeforeLost || _tries.Count >= MaxTries ? TellLost() : HotkeyHookNotice.None;
        }
    }

    internal HotkeyHookNotice Succeeded()
    {
        lock (_gate)
        {
            _failures = 0;
            if (!_lostTold)
            {
                return HotkeyHookNotice.None;
            }

            _lostTold = false;
            return HotkeyHookNotice.Back;
        }
    }

    private HotkeyHookNotice TellLost()
    {
        // Repeated loss signals stay None until Succeeded clears the flag.
        if (_lostTold)
        {
            return HotkeyHookNotice.None;
        }

        _lostTold = true;
        return HotkeyHookNotice.Lost;
    }

    // Uint elapsed time stays correct across tick wrap; a timestamp from the future reads as expired.
    private void Prune(uint now)
    {
        var window = (uint)Window.TotalMilliseconds;
        _tries.RemoveAll(at => now - at >= window);
    }
}
