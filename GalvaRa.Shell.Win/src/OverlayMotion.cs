using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The one motion vocabulary of the overlay and the desktop: three easing curves, time progress,
/// and the small oscillators the scenes use. Windows' "animation effects" setting turns it off.
/// </summary>
internal static class OverlayMotion
{
    /// <summary>Decelerating: things arriving.</summary>
    internal static readonly Curve Enter = new(0.1, 0.9, 0.2, 1.0);
    /// <summary>Accelerating: things leaving.</summary>
    internal static readonly Curve Exit = new(0.7, 0.0, 1.0, 0.5);
    /// <summary>Symmetric ease for changes of size, place and light.</summary>
    internal static readonly Curve Transform = new(0.33, 0.0, 0.67, 1.0);

    private const uint SpiGetClientAreaAnimation = 0x1042;

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, out int value, uint winIni);

    /// <summary>Read on every use, so a change in Windows applies at once; an unanswered query
    /// counts as on.</summary>
    internal static bool AnimationsEnabled =>
        !SystemParametersInfo(SpiGetClientAreaAnimation, 0, out int on, 0) || on != 0;

    /// <summary>0..1 of a span of lengthMs that started at the Stopwatch timestamp from.</summary>
    internal static double Progress(long from, long now, double lengthMs)
    {
        if (lengthMs <= 0) return 1;
        double ms = Stopwatch.GetElapsedTime(from, now).TotalMilliseconds;
        return Math.Clamp(ms / lengthMs, 0, 1);
    }

    internal static float Lerp(float from, float to, double t) => from + (to - from) * (float)t;

    /// <summary>The share of the remaining distance an exponential follow covers in deltaMs, with
    /// a time constant of timeConstantMs.</summary>
    internal static double Follow(double deltaMs, double timeConstantMs) =>
        deltaMs <= 0 ? 0 : timeConstantMs <= 0 ? 1 : 1 - Math.Exp(-deltaMs / timeConstantMs);

    /// <summary>A damped spring from 0 to 1 over 333 ms, overshooting once; 1 from then on.</summary>
    internal static double Spring(double ms)
    {
        if (!(ms > 0)) return 0;
        double t = ms / 333;
        return t >= 1 ? 1 : 1 - Math.Exp(-5 * t) * Math.Cos(2.5 * Math.PI * t);
    }

    /// <summary>One sideways kick: out and back once over 83 ms, 0 outside it.</summary>
    internal static double Kick(double ms) => ms is > 0 and < 83 ? Math.Sin(Math.PI * ms / 83) : 0;

    /// <summary>A slow 0..1 wave with the given period in seconds, 0 at time 0.</summary>
    internal static double Wave(double seconds, double period) =>
        period <= 0 ? 0 : 0.5 - 0.5 * Math.Cos(2 * Math.PI * seconds / period);

    /// <summary>A CSS-style cubic Bézier easing through (0,0), (x1,y1), (x2,y2), (1,1).</summary>
    internal sealed class Curve(double x1, double y1, double x2, double y2)
    {
        /// <summary>Progress outside 0..1 (and NaN) is clamped.</summary>
        internal double Ease(double progress)
        {
            if (!(progress > 0)) return 0;
            if (progress >= 1) return 1;
            // Solve x(t) = progress by bisection (x is monotonic for x1, x2 in 0..1), then read y.
            double low = 0, high = 1, t = progress;
            for (int i = 0; i < 30; i++)
            {
                double x = Axis(t, x1, x2);
                if (Math.Abs(x - progress) < 1e-6) break;
                if (x < progress) low = t; else high = t;
                t = (low + high) / 2;
            }
            return Axis(t, y1, y2);
        }

        private static double Axis(double t, double p1, double p2)
        {
            double u = 1 - t;
            return 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t;
        }
    }
}
