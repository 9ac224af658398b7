using System.Diagnostics;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>One capture meter reading, tagged with the dictation it belongs to.</summary>
internal sealed record OverlayMetricEnvelope(DictationGeneration Generation, AudioCaptureMetrics Metrics);

/// <summary>
/// Hands meter readings from the capture thread to the overlay's tick. One slot: a newer reading
/// replaces one not yet taken, so the overlay always draws the latest level and never a backlog.
/// </summary>
internal sealed class OverlayMetricMailbox : IDisposable
{
    private OverlayMetricEnvelope? _slot;
    private volatile bool _disposed;

    /// <summary>False once disposed. Every accepted reading also feeds LiveVoice.</summary>
    internal bool TryOffer(DictationGeneration generation, AudioCaptureMetrics metrics)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        if (_disposed) return false;
        Volatile.Write(ref _slot, new OverlayMetricEnvelope(generation, metrics));
        LiveVoice.Hear(generation, metrics);
        return true;
    }

    internal bool TryTake(out OverlayMetricEnvelope envelope)
    {
        envelope = Interlocked.Exchange(ref _slot, null)!;
        return envelope is not null && !_disposed;
    }

    public void Dispose()
    {
        _disposed = true;
        Volatile.Write(ref _slot, null);
    }
}

/// <summary>
/// The voice at one moment, each part 0..1 except the clocks: Level as heard now, Body its
/// smoothed loudness, Speaking how surely someone speaks, Onset the strength of a fresh syllable
/// attack; LoopClock runs only while speaking, AxisClock runs faster the fuller the voice (seconds).
/// </summary>
internal readonly record struct VoiceReading(double Level, double Body, double Speaking, double Onset,
    double LoopClock, double AxisClock);

/// <summary>The live voice of the dictation in progress, derived from the capture's meter.</summary>
internal static class LiveVoice
{
    private static readonly object Gate = new();
    private static VoiceReading _reading;
    private static Guid _generation;
    private static TimeSpan _lastElapsed;
    private static long _heardAt;

    internal static void Hear(DictationGeneration generation, AudioCaptureMetrics metrics)
    {
        if (metrics.AcceptedFrames <= 0 || !float.IsFinite(metrics.Rms)) return;
        double level = OverlayLevelScale.ToDisplay(metrics.Rms);
        lock (Gate)
        {
            // A new dictation, or a clock that went back, starts from silence.
            if (generation.Id != _generation || metrics.Elapsed < _lastElapsed)
            {
                _generation = generation.Id;
                _reading = default;
                _lastElapsed = metrics.Elapsed;
            }
            double dt = Math.Min(0.25, (metrics.Elapsed - _lastElapsed).TotalSeconds);
            _lastElapsed = metrics.Elapsed;
            var r = _reading;
            double body = r.Body + (level - r.Body) * OverlayMotion.Follow(dt * 1000, 120);
            double voiced = level > 0.45 ? 1 : 0;
            double speaking = r.Speaking + (voiced - r.Speaking) * OverlayMotion.Follow(dt * 1000, voiced > r.Speaking ? 60 : 400);
            // An attack is the level jumping above its own recent body; it is held and then fades.
            double attack = Math.Clamp((level - r.Body) * 3, 0, 1);
            double onset = Math.Max(attack, r.Onset * (1 - OverlayMotion.Follow(dt * 1000, 150)));
            _reading = new VoiceReading(level, body, speaking, onset,
                r.LoopClock + dt * speaking, r.AxisClock + dt * (0.35 + 0.65 * body));
            _heardAt = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>The latest reading, if one was heard within the last maxAgeMs milliseconds.</summary>
    internal static bool TryRead(double maxAgeMs, out VoiceReading reading)
    {
        lock (Gate)
        {
            reading = _reading;
            return _heardAt != 0 && Stopwatch.GetElapsedTime(_heardAt).TotalMilliseconds <= maxAgeMs;
        }
    }
}
