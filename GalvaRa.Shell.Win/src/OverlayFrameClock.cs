namespace GalvaRa.Shell.Win;

/// The one timer frame animation uses, shared by every floating surface.
/// While nobody is subscribed it idles at a long interval.
///
/// It is created on the thread that uses it (the windows are STA by
/// construction), so the single-threaded subscriber set needs no
/// synchronisation.
internal sealed class OverlayFrameClock
{
    internal const int FrameMs = 15;
    /// <summary>
    /// The timer never stops; idling only slows it to one tick a minute.
    /// </summary>
    internal const int IdleMs = 60_000;

    [ThreadStatic]
    private static OverlayFrameClock? _current;
    /// <summary>
    /// Created lazily per thread, since a [ThreadStatic] field initialiser would run on only one
    /// thread.
    /// </summary>
    internal static OverlayFrameClock Current =>
        _current ?? (_current = new OverlayFrameClock());

    private readonly System.Windows.Forms.Timer _timer = new()
    {
        Interval = IdleMs,
    };
    private readonly HashSet<Action<long>> _subscribers = [];

    internal OverlayFrameClock()
    {
        _timer.Tick += Tick;
        _timer.Start();
    }

    internal bool Running => _subscribers.Count > 0;
    internal int Interval => _timer.Interval;
    internal int SubscriberCount => _subscribers.Count;

    internal bool Contains(Action<long> tick) => _subscribers.Contains(tick);

    internal void Subscribe(Action<long> tick)
    {
        // A duplicate subscription changes nothing; the first subscriber switches the timer to
        // frame rate.
        if (!_subscribers.Add(tick)) return;
        if (_subscribers.Count == 1) _timer.Interval = FrameMs;
    }

    internal void Unsubscribe(Action<long> tick)
    {
        if (!_subscribers.Remove(tick)) return;
        if (_subscribers.Count != 0) return;
        _timer.Interval = IdleMs;
        // The last one out ends the frame statistics run.
        OverlayStats.EndFrames();
    }

    private void Tick(object? sender, EventArgs e)
    {
        // Idle ticks, once a minute, do nothing.
        if (_subscribers.Count == 0) return;
        var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        OverlayStats.Frame(timestamp);
        // A subscriber may unsubscribe itself or another one during the tick.
        // Snapshot, and re-check: one removed mid-tick does not get this tick.
        foreach (var tick in _subscribers.ToArray())
            if (_subscribers.Contains(tick)) tick(timestamp);
    }
}
