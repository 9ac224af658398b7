/*
 * Records one start and one finish tick for each startup part under a single lock, so Begin, End
 * and the readers may run on different threads. A duration is available only after End.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GalvaRa.Core;

/// <summary>
/// Thread-safe monotonic startup timings. The clock is injectable so timings are
/// deterministic in tests.
/// </summary>
public sealed class StartupWarmTimings
{
    private readonly Func<long> _clock;
    private readonly object _gate = new();
    private readonly Dictionary<StartupWarmPart, (long StartedTicks, long? FinishedTicks)> _parts = new();

    /// <summary>
    /// The injected clock must return Stopwatch-timestamp ticks, because Milliseconds converts the
    /// difference with Stopwatch.GetElapsedTime.
    /// </summary>
    public StartupWarmTimings(Func<long>? clock = null) => _clock = clock ?? Stopwatch.GetTimestamp;

    public void Begin(StartupWarmPart part)
    {
        // TryAdd keeps the first start, so repeated Begin calls for a part are ignored.
        lock (_gate)
            _parts.TryAdd(part, (_clock(), null));
    }

    public void End(StartupWarmPart part)
    {
        lock (_gate)
        {
            long now = _clock();
            // End is ignored for a part never begun, one already finished, or one whose clock has
            // not moved past its start.
            if (_parts.TryGetValue(part, out var value) && value.FinishedTicks is null && now > value.StartedTicks)
                _parts[part] = (value.StartedTicks, now);
        }
    }

    public double? Milliseconds(StartupWarmPart part)
    {
        lock (_gate)
        {
            if (!_parts.TryGetValue(part, out var value) || value.FinishedTicks is not long finished)
                return null;
            return Stopwatch.GetElapsedTime(value.StartedTicks, finished).TotalMilliseconds;
        }
    }

    public (long StartedTicks, long? FinishedTicks)? Stamps(StartupWarmPart part)
    {
        lock (_gate) return _parts.TryGetValue(part, out var value) ? value : null;
    }
}
