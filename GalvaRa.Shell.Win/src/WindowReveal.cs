/*
 * Hides a window with the DWM cloak attribute while it is shown and painted, then uncloaks it and
 * returns how long it stayed hidden. Show cloaks the window, arms a fallback reveal after
 * MaximumHidden, runs show and paint, and reveals again in its finally block. A lock and a flag
 * let only the first reveal, from the timer or from finally, uncloak the window and record the
 * time.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace GalvaRa.Shell.Win;

internal sealed class DwmWindowCloak : IWindowCloak
{
    private const int DwmwaCloak = 13;

    private readonly nint _window;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    public DwmWindowCloak(nint window)
    {
        _window = window;
    }

    public void Set(bool hidden)
    {
        var value = hidden ? 1 : 0;
        // The HRESULT is ignored, so a failed cloak or uncloak goes unnoticed.
        DwmSetWindowAttribute(_window, DwmwaCloak, ref value, sizeof(int));
    }
}

internal static class WindowReveal
{
    internal static readonly TimeSpan MaximumHidden = TimeSpan.FromMilliseconds(1500);

    internal static double Show(
        IWindowCloak cloak,
        Action show,
        Action paint,
        Func<TimeSpan, Action, IDisposable>? schedule = null,
        Func<double>? milliseconds = null)
    {
        var start = Stopwatch.GetTimestamp();
        // The default clock reads the captured start, which is reset after the timer is armed, so
        // setup time is not counted.
        milliseconds ??= () => Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        schedule ??= (delay, callback) => new System.Threading.Timer(_ => callback(), null, delay, Timeout.InfiniteTimeSpan);
        var gate = new object();
        var revealed = false;
        var hiddenMs = 0.0;
        void Reveal()
        {
            lock (gate)
            {
                if (revealed)
                {
                    return;
                }

                cloak.Set(false);
                hiddenMs = Math.Max(0, milliseconds());
                revealed = true;
            }
        }

        cloak.Set(true);
        try
        {
            // Disposed when the try block ends. If show and paint take longer than MaximumHidden,
            // the timer reveals first and the finally call does nothing.
            using var recovery = schedule(MaximumHidden, Reveal);
            start = Stopwatch.GetTimestamp();
            show();
            paint();
        }
        finally
        {
            Reveal();
        }

        // Milliseconds from just before show until the first reveal, never negative.
        return hiddenMs;
    }
}
