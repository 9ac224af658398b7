using System.Drawing;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

// The clock on the recording strip. Near the limit the number counts down as time left,
// the color warms from amber to red, and in the last ten seconds the field pulses in
// step with the seconds.
internal static class RecordingClock
{
    internal const string LeftWord = " kaldı";
    /// <summary>
    /// Warming starts three minutes before the limit.
    /// </summary>
    internal static readonly TimeSpan WarmFrom = DictationLimits.Recording - TimeSpan.FromMinutes(3);
    internal static readonly Color Red = Color.FromArgb(255, 242, 92, 76);
    internal static readonly Color TimeRed = Color.FromArgb(255, 242, 142, 124);

    private const double PulseFadeMs = 400;
    private static TimeSpan Limit => DictationLimits.Recording;
    private static TimeSpan CountdownFrom => DictationLimits.Recording - DictationLimits.Warning;

    // How red the strip is: amber holds until WarmFrom, then climbs to full red by the
    // limit, so a recording that is going long warms up instead of snapping.
    internal static double Warmth(long elapsedMilliseconds)
    {
        var from = WarmFrom.TotalMilliseconds;
        return Math.Clamp((elapsedMilliseconds - from) / (Limit.TotalMilliseconds - from), 0, 1);
    }

    internal static bool CountsDown(long elapsedMilliseconds) => elapsedMilliseconds >= CountdownFrom.TotalMilliseconds;

    // Counts the time up until the warning, then the time left down to zero. The
    // limit stops the recording before the timer can reach what it shows.
    internal static string Text(long elapsedMilliseconds)
    {
        if (CountsDown(elapsedMilliseconds))
        {
            // Rounds up so the display reads 0:01 until the last millisecond; clamped to 0–60
            // seconds, so the countdown shows at most one minute.
            var left = Math.Clamp((long)Math.Ceiling((Limit.TotalMilliseconds - elapsedMilliseconds) / 1000), 0, 60);
            return $"{left / 60}:{left % 60:00}{LeftWord}";
        }
        // Rounds up and never shows 0:00, so the first frame reads 0:01; capped at 59:59.
        var seconds = Math.Clamp((Math.Max(0, elapsedMilliseconds) + 999) / 1000, 1, 59 * 60 + 59);
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>
    /// Callers tell the two modes apart from the text alone by this suffix.
    /// </summary>
    internal static bool CountsDownText(string text) => text.EndsWith(LeftWord, StringComparison.Ordinal);

    internal static bool LastTen(long elapsedMilliseconds) => Limit.TotalMilliseconds - elapsedMilliseconds <= 10000;

    // The countdown's beat: red rises over the last tenth of each second and ebbs back
    // over the first 400 ms of the next. Without motion it sits still at zero.
    internal static double Pulse(long elapsedMilliseconds, bool animate)
    {
        if (!animate || !LastTen(elapsedMilliseconds))
        {
            return 0;
        }
        // Keeps the phase in 0–999 even for a negative elapsed time.
        var phase = ((elapsedMilliseconds % 1000) + 1000) % 1000;
        const double rise = PulseFadeMs;
        // 917 ms starts the rise about 83 ms before each whole second, so the peak meets the
        // second tick.
        const double lull = 917;
        if (phase >= lull)
        {
            return OverlayMotion.Enter.Ease((phase - lull) / (1000 - lull));
        }
        return phase < rise ? 1 - OverlayMotion.Transform.Ease(phase / rise) : 0;
    }

    internal static Color Toward(Color from, Color to, double amount)
    {
        // Rounds each channel linearly; alpha always stays that of from.
        static int Mix(int c, int b, double t) => (int)Math.Round(c + (b - c) * t);
        var t = Math.Clamp(amount, 0, 1);
        return Color.FromArgb(from.A, Mix(from.R, to.R, t), Mix(from.G, to.G, t), Mix(from.B, to.B, t));
    }
}
