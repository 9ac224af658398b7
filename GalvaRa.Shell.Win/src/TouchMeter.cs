using System.Diagnostics;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Measures how long the desktop window takes to answer a touch: from the input behind it until
/// the message loop next falls idle, that is, until the answer has been laid out and painted.
/// UI thread only. Readings go to Sink when one is set.
/// </summary>
internal static class TouchMeter
{
    // An input older than this did not cause the touch; the reading then starts at Begin.
    private static readonly TimeSpan InputLead = TimeSpan.FromSeconds(1);
    private static (string Name, long Start)? _open;
    private static bool _waiting;

    internal static Action<string, object>? Sink { get; set; }

    /// <summary>A touch caused by the user's latest input.</summary>
    internal static void Begin(string name) => Begin(name, UserInputClock.SinceLastInput());

    /// <summary>A touch whose input arrived sinceInput ago; null when no input caused it.</summary>
    internal static void Begin(string name, TimeSpan? sinceInput)
    {
        long start = Stopwatch.GetTimestamp();
        if (sinceInput is { } lead && lead > TimeSpan.Zero && lead < InputLead)
            start -= (long)(lead.TotalSeconds * Stopwatch.Frequency);
        // A newer touch replaces one still waiting: only the answer to the last one is seen.
        _open = (name, start);
        if (_waiting) return;
        _waiting = true;
        Application.Idle += Settle;
    }

    private static void Settle(object? sender, EventArgs e)
    {
        Application.Idle -= Settle;
        _waiting = false;
        if (_open is { } open) Report(open.Name, open.Start);
        _open = null;
    }

    /// <summary>The start of a touch whose answer comes later, for Record.</summary>
    internal static long Capture() => Stopwatch.GetTimestamp();

    internal static void Record(string name, long start) => Report(name, start);

    /// <summary>How long a window stayed cloaked while it laid itself out before showing.</summary>
    internal static void WindowRevealed(double hiddenMs) =>
        Sink?.Invoke("touch", new { name = "pencere", ms = Math.Round(hiddenMs, 1) });

    private static void Report(string name, long start) =>
        Sink?.Invoke("touch", new { name, ms = Math.Round(Stopwatch.GetElapsedTime(start).TotalMilliseconds, 1) });
}
