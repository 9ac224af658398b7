using System.Diagnostics;
using System.Drawing;

namespace GalvaRa.Shell.Win;

/// <summary>
/// One sampled animation state; IsComplete is true only when both fade and morph have reached 1.
/// </summary>
internal readonly record struct BPlusOverlayMotionFrame(
    double FadeProgress,
    double MorphProgress,
    Size LogicalSize,
    bool IsComplete);

/// <summary>
/// CysaVio motion language. Appearance fades over 167 ms. Width and height
/// are interpolated independently: height takes 210 ms and the accompanying
/// width 210 ms after a 40 ms delay, both with the same transform easing.
/// There are no springs, bounces, directional slides, gradients or
/// iridescent treatments.
/// </summary>
internal sealed class BPlusOverlayMotion
{
    internal static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(167);
    internal static readonly TimeSpan MorphDuration = TimeSpan.FromMilliseconds(250);
    // Height takes 210 ms; width follows 40 ms later and completes after 250 ms.
    private const double MorphStepMs = 210.0;

    private readonly IOverlayMotionSettings _settings;
    private readonly Func<long> _timestampProvider;
    private long _startedTimestamp;
    private Size _from;
    private Size _to;
    private bool _fadeIn;
    private double _fadeFrom;

    internal BPlusOverlayMotion(IOverlayMotionSettings settings, Func<long>? timestampProvider = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _timestampProvider = timestampProvider ?? Stopwatch.GetTimestamp;
    }

    internal BPlusOverlayMotionFrame Current
    {
        get
        {
            // With animations off, the frame jumps straight to the target size, fully shown and
            // complete.
            if (!_settings.AnimationsEnabled)
            {
                return new BPlusOverlayMotionFrame(1.0, 1.0, _to, true);
            }

            var elapsed = Stopwatch.GetElapsedTime(_startedTimestamp, _timestampProvider());
            var elapsedMs = elapsed.TotalMilliseconds;
            var fade = _fadeIn ? OverlayMotion.Enter.Ease(Progress(elapsed, FadeDuration)) : 1.0;
            // Fade resumes from _fadeFrom instead of 0. For example, fadeFrom 0.4 at eased
            // progress 0.5 shows 0.4 + 0.6 × 0.5 = 0.7.
            var shownFade = fade >= 1.0 ? 1.0 : _fadeFrom + (1.0 - _fadeFrom) * fade;
            // An unchanged axis counts as finished, so it never holds back the combined morph
            // progress.
            var heightRaw = _from.Height == _to.Height ? 1.0 : OverlayMotion.Transform.Ease(elapsedMs / MorphStepMs);
            // Width waits 40 ms, then completes at 250 ms. elapsedMs - 40 maps
            // progress into the (210 ms long) interval [0, 1].
            var widthRaw = _from.Width == _to.Width ? 1.0 : OverlayMotion.Transform.Ease((elapsedMs - 40.0) / MorphStepMs);
            // Overall progress is the latest of the staggered leaves.
            var morph = Math.Min(heightRaw, widthRaw);
            var size = new Size(
                Interpolate(_from.Width, _to.Width, widthRaw),
                Interpolate(_from.Height, _to.Height, heightRaw));
            return new BPlusOverlayMotionFrame(shownFade, morph, size, shownFade >= 1.0 && morph >= 1.0);
        }
    }

    /// <summary>
    /// Restarts the clock. fadeFrom is clamped to [0, 1] so the shown opacity stays in range.
    /// </summary>
    internal void Start(Size from, Size to, bool fadeIn, double fadeFrom = 0.0)
    {
        _from = from;
        _to = to;
        _fadeIn = fadeIn;
        _fadeFrom = Math.Clamp(fadeFrom, 0.0, 1.0);
        _startedTimestamp = _timestampProvider();
    }

    internal void Retarget(Size to, bool fadeIn)
    {
        // Retargeting to the same size keeps the running animation and its start time, so repeated
        // calls do not restart it.
        if (_to == to)
        {
            return;
        }

        // The new animation starts from the size and opacity shown now, so the overlay does not
        // jump. A fade still in progress keeps fading in.
        var current = Current;
        Start(current.LogicalSize, to, fadeIn || current.FadeProgress < 1.0, current.FadeProgress);
    }

    private static double Progress(TimeSpan elapsed, TimeSpan duration)
        => duration <= TimeSpan.Zero ? 1.0 : Math.Clamp(elapsed.TotalMilliseconds / duration.TotalMilliseconds, 0.0, 1.0);

    internal static double EaseOutCubic(double progress)
    {
        var value = 1.0 - Math.Clamp(progress, 0.0, 1.0);
        return 1.0 - value * value * value;
    }

    private static int Interpolate(int from, int to, double progress)
        => checked((int)Math.Round(from + (to - from) * progress));
}
