using System.Diagnostics;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Fresh-evidence authority for a pending Alt+Tab switch. Bookkeeping can
/// finish late; this clock decides whether a change is new enough.
/// </summary>
internal sealed class ForegroundSwitchClock
{
    private ForegroundArrivalTracker _arrival;
    private sealed record ForegroundFact(long Root, long At);

    /// <summary>
    /// Install the arrival tracker. It registers a WinEvent callout and must run
    /// once the message pump can dispatch (from Enabled) and be removed again
    /// (Disabled). A clock without one reports no user arrival.
    /// </summary>
    internal ForegroundSwitchClock WithArrival(ForegroundArrivalTracker arrival)
    {
        Volatile.Write(ref _arrival, arrival);
        return this;
    }

    internal bool UserArrival(long root) => Volatile.Read(ref _arrival)?.UserInitiated(root) == true;

    private long _lineRoot;
    private long _lineProcess;
    private long _lineAt;

    /// <summary>
    /// One user's invocation can create, swap and close the shell several
    /// times quickly. Capture must not convert a previous root's last_input
    /// into evidence for the current invocation.
    /// </summary>
    private int _tracking;
    internal bool IsTracking => Volatile.Read(ref _tracking) != 0;
    internal void StartTracking() => Volatile.Write(ref _tracking, 1);

    /// <summary>
    /// Start one switch transaction and seed its order with the already visible
    /// window under the changed coordinate reality. Capture may finish after
    /// activation; without this a late hook receives a newer timestamp than the
    /// screenshot it is trying to beat.
    /// </summary>
    internal void StartTracking(long rootWindow, long timestamp, bool shell = false,
        bool visible = true, long processId = 0)
    {
        // Explicit preshow uses the same start rule as Alt+Tab. Activation is
        // synchronous, but its WinEvent can arrive before UIA names the window;
        // keep the final wait's ordinary grace window for those already-visible
        // MRU tie candidates.
        long protectedSince = rootWindow == 0 ? 0
            : Math.Max(1, timestamp - Stopwatch.Frequency * 2);
        // If the root was already observed later than the grace start, that later moment is kept.
        // The seed therefore never moves an existing observation earlier.
        foreach (ForegroundFact entry in Volatile.Read(ref _foreground).Entries)
            if (entry.Root == rootWindow) protectedSince = Math.Max(protectedSince, entry.At);
        MarkForeground(protectedSince, rootWindow, shell, visible, processId);
        // Tracking is switched on only after the seed is in the history, so a reader that sees
        // tracking also sees the seeded root.
        Volatile.Write(ref _tracking, 1);
    }
    internal void StopTracking() => Volatile.Write(ref _tracking, 0);

    /// <summary>
    /// The keyboard wake fence must remain monotonic even though notification
    /// bookkeeping can read the system clock again later.
    /// </summary>
    internal void MarkInput(long timestamp)
    {
        // The shell flag is copied from the current foreground before the timestamp is written.
        // This ties the flag to the foreground that was current when the input was recorded.
        Volatile.Write(ref _lastInputOnShell, Volatile.Read(ref _foregroundShell));
        Volatile.Write(ref _lastInput, timestamp);
    }

    /// <summary>Whether the most recent keyboard input reached a shell root.</summary>
    internal bool LastInputOnShell => Volatile.Read(ref _lastInputOnShell) != 0;

    /// <summary>
    /// Remember one window-level foreground change and its observation moment.
    /// Recent history lets a late capture prove an intermediate surface.
    /// </summary>
    internal void MarkForeground(long timestamp, long rootWindow, bool shell = false,
        bool visible = true, long process = 0)
    {
        // These fields are updated even for hidden or own-process windows, which the history below
        // skips.
        Volatile.Write(ref _foregroundShell, shell ? 1 : 0);
        Volatile.Write(ref _foregroundVisible, visible ? 1 : 0);
        Volatile.Write(ref _foregroundProcess, process);
        // Hidden surfaces and this process's own windows arrive in bursts; a
        // hidden popup racing an activation must not push out the MRU
        // evidence that proves the switch.
        if (!visible || rootWindow == 0 ||
            process == Environment.ProcessId)
            return;
        ForegroundHistory snapshot = Volatile.Read(ref _foreground);
        // The new fact goes first, so index 0 is always the most recent root. A root already in
        // the history is moved to the front rather than duplicated. Older entries beyond 16 are
        // dropped. For example, 16 entries plus a new root keep the new one and the 15 newest of
        // the rest.
        var entries = new List<ForegroundFact>(ForegroundCapacity) { new(rootWindow, timestamp) };
        foreach (ForegroundFact entry in snapshot.Entries)
            if (entry.Root != rootWindow && entries.Count < ForegroundCapacity) entries.Add(entry);
        Volatile.Write(ref _foreground,
            new ForegroundHistory(entries.ToArray()));
    }

    internal long LastInput => Volatile.Read(ref _lastInput);
    internal void MarkTab(long timestamp) => Volatile.Write(ref _lastTab, timestamp);
    internal void MarkClick(long timestamp) => Volatile.Write(ref _lastClick, timestamp);

    /// <summary>
    /// Whether a tab or click navigation was observed at or after the timestamp.
    /// </summary>
    internal bool NavigationSince(long timestamp)
    {
        long tab = Volatile.Read(ref _lastTab);
        long click = Volatile.Read(ref _lastClick);
        // A coarse sample tied with the root's creation proves that navigation
        // was observed. Distinct observations must remain chronological, but
        // same timestamp means "not older".
        return (tab != 0 && tab >= timestamp) || (click != 0 && !(click < timestamp));
    }
    internal bool LastForegroundVisible => Volatile.Read(ref _foregroundVisible) != 0;
    internal long LastForegroundProcess => Volatile.Read(ref _foregroundProcess);

    /// <summary>Remember the window and process the line was chosen for.</summary>
    internal void MarkLineChoice(ForegroundTarget target, long timestamp)
    {
        if (target.IsEmpty) return;
        Volatile.Write(ref _lineRoot, target.WindowHandle);
        Volatile.Write(ref _lineProcess, target.ProcessId);
        Volatile.Write(ref _lineAt, timestamp);
    }

    /// <summary>The final proof epoch: the last target whose pixels were sent.</summary>
    private long _shownRoot;
    private long _shownProcess;
    private long _shownAt;

    /// <summary>
    /// Record what was actually presented. Used only to reject late hook/UIA
    /// facts for an older or no-longer-presented target.
    /// </summary>
    internal void MarkLineShown(ForegroundTarget target, long timestamp)
    {
        if (target.IsEmpty) return;
        Volatile.Write(ref _shownRoot, target.WindowHandle);
        Volatile.Write(ref _shownProcess, target.ProcessId);
        Volatile.Write(ref _shownAt, timestamp);
    }

    internal (long Root, long Process, long At) LineShown
    {
        get
        {
            // These fields are read one at a time with no lock, so a concurrent MarkLineShown can
            // yield a tuple that mixes two calls.
            long at = Volatile.Read(ref _shownAt);
            return (Volatile.Read(ref _shownRoot), Volatile.Read(ref _shownProcess), at);
        }
    }

    /// <summary>Timestamp of the choice for these exact target coordinates, or 0.</summary>
    internal long LineChoiceAt(ForegroundTarget target)
    {
        if (target.IsEmpty) return 0;
        long timestamp = Volatile.Read(ref _lineAt);
        // The stored process was written sign-extended from ProcessId, while the comparison
        // zero-extends it. The two agree only for ids below 2^31.
        return Volatile.Read(ref _lineRoot) == target.WindowHandle
            && Volatile.Read(ref _lineProcess) == unchecked((long)target.ProcessId)
                ? timestamp : 0;
    }

    /// <summary>
    /// The foreground observation of the root, provided no newer entry in the
    /// history is still visible; 0 otherwise. An older shell or decoy cannot
    /// masquerade as window evidence.
    /// </summary>
    internal long ForegroundSince(long rootWindow)
    {
        if (!IsTracking || rootWindow == 0) return 0;
        ForegroundHistory snapshot = Volatile.Read(ref _foreground);
        // Entries are ordered newest first, so every index below the match is a newer foreground
        // root than the one asked about.
        int archived = Array.FindIndex(snapshot.Entries, entry => entry.Root == rootWindow);
        if (archived < 0) return 0;
        try
        {
            // A newer root that is still visible means the asked root is no longer the latest
            // surface. Its old observation must then not count as evidence.
            for (int i = 0; i < archived; i++)
                if (WindowVisible(snapshot.Entries[i].Root))
                    return 0;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // A failed visibility probe is treated like a visible newer root. The answer falls
            // back to 0 rather than vouching for the root.
            return 0;
        }
        return snapshot.Entries[archived].At;
    }

    internal string? ForegroundSinceReason(long rootWindow)
    {
        if (!IsTracking)
            return "not_tracking";
        if (rootWindow == 0)
            return "not_in_history";
        ForegroundHistory snapshot = Volatile.Read(ref _foreground);
        int archived = Array.FindIndex(snapshot.Entries, entry => entry.Root == rootWindow);
        if (archived < 0)
            return "not_in_history";
        try
        {
            // This mirrors ForegroundSince step by step, so the reason string matches the point at
            // which that method returns 0.
            for (int i = 0; i < archived; i++)
                if (WindowVisible(snapshot.Entries[i].Root))
                    return "newer_visible";
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return "newer_visible";
        }
        return null;
    }

    /// <summary>Injection boundary for the window-visibility probe.</summary>
    internal Func<long, bool> WindowVisible
    {
        get;
        init;
    } = root => BackgroundWindows.Native.IsWindowVisible((nint)root);

    private sealed record ForegroundHistory(ForegroundFact[] Entries);

    private const int ForegroundCapacity = 16;
    /// <summary>
    /// The history starts empty, so ForegroundSince returns 0 for every root until something is
    /// marked.
    /// </summary>
    private ForegroundHistory _foreground = new(Array.Empty<ForegroundFact>());
    private long _lastInput;
    private int _foregroundShell;
    private int _lastInputOnShell;
    /// <summary>
    /// This starts at 1, so before any foreground is marked, LastForegroundVisible reports true.
    /// </summary>
    private int _foregroundVisible = 1;
    private long _foregroundProcess;
    private long _lastTab;
    private long _lastClick;
}
