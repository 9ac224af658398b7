using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The picked window and what identifies it: the window handle, the process id and start time
/// of the process that owned it, the target engine and the name shown for it.
/// </summary>
internal sealed record PickedWindow(nint Window, uint ProcessId, long ProcessStart,
    TargetEngine Engine, OverlayTarget Name);

/// <summary>
/// One row of the open-windows picker, with its availability and whether it was the foreground
/// window when the list was read.
/// </summary>
internal sealed record PickableWindow(
    PickedWindow Window,
    PickAvailability Availability,
    bool IsForeground,
    bool LastPicked = false,
    bool Topmost = false,
    int Tabs = 0);

/// <summary>
/// One full read of the desktop for the picker: the rows and how many windows lie beyond the cap.
/// </summary>
internal sealed record WindowRead(IReadOnlyList<PickableWindow> Rows, int Beyond = 0);

/// <summary>
/// The picker's whole content: the recent rows, the older rows, the windows that cannot be
/// written to, and how many windows stayed cut off.
/// </summary>
internal sealed record PickerRows(
    IReadOnlyList<PickableWindow> Recent,
    IReadOnlyList<PickableWindow> Older,
    HiddenWindows Hidden,
    int Beyond = 0)
{
    /// <summary>
    /// Both lists are empty and every hidden count is zero, so Total is zero.
    /// </summary>
    internal static readonly PickerRows Empty =
        new([], [], default);

    /// <summary>
    /// The line printed when the cap cut the list.
    /// </summary>
    internal static string BeyondLine(int count) => $"+{count} pencere listeye sığmadı";
}

/// <summary>
/// The windows a write cannot reach, counted by the reason rather than folded into one
/// refusal.
/// </summary>
internal readonly record struct HiddenWindows(int Minimized, int Elevated, int Unsupported, int NoProgram)
{
    internal int Total => Minimized + Elevated + Unsupported + NoProgram;

    /// <summary>
    /// Any availability not listed, including one added later, is counted as Unsupported rather
    /// than being dropped, so Total still matches the hidden rows.
    /// </summary>
    internal HiddenWindows With(PickAvailability availability) => availability switch
    {
        PickAvailability.Minimized => this with { Minimized = Minimized + 1 },
        PickAvailability.Elevated => this with { Elevated = Elevated + 1 },
        PickAvailability.NoProgram => this with { NoProgram = NoProgram + 1 },
        _ => this with { Unsupported = Unsupported + 1 },
    };

    internal string Line => $"+{Total} pencereye buradan yazılamıyor";

    /// <summary>
    /// Reasons with a zero count are left out; when all four are zero this is an empty string.
    /// </summary>
    internal string Reasons
    {
        get
        {
            var parts = new List<string>(4);
            if (Minimized > 0) parts.Add($"{Minimized} simge durumunda");
            if (Elevated > 0) parts.Add($"{Elevated} yönetici");
            if (Unsupported > 0) parts.Add($"{Unsupported} desteklenmeyen program");
            if (NoProgram > 0) parts.Add($"{NoProgram} kapanmış terminal");
            return string.Join(", ", parts);
        }
    }
}

/// <summary>
/// When each window was last in front, by its native handle, remembered for as long as this
/// process runs.  No process name, path or window title is stored beside the handles.
/// </summary>
internal static class WindowRecency
{
    private const int Most = 96;

    private static readonly object Gate = new();
    private static readonly Dictionary<nint, long> Fronts = [];

    internal static void Mark(nint window, long timestamp)
    {
        lock (Gate)
        {
            // Marking the same handle again only moves its timestamp and never adds a second
            // entry.
            Fronts[window] = timestamp;
            if (Fronts.Count <= Most)
                return;

            // Past the cap, first drop handles that no longer name a live window, since a handle
            // can be reused and a dead one would only take up a slot.
            foreach (var gone in Fronts.Keys.Where(key => !BackgroundWindows.Native.IsWindow(key)).ToList())
                Fronts.Remove(gone);
            // If every remaining handle is still live, evict the one in front longest ago until
            // the count is back at Most, so the table never holds more than 96 entries.
            while (Fronts.Count > Most)
                Fronts.Remove(Fronts.MinBy(entry => entry.Value).Key);
        }
    }

    /// <summary>How long ago the window was last in front, or null when it never was.</summary>
    internal static TimeSpan? SinceFront(nint window)
    {
        lock (Gate)
        {
            if (!Fronts.TryGetValue(window, out var timestamp))
                return null;
            // A handle that stopped being a window is forgotten on read, so a later window reusing
            // it does not inherit an old front time.
            if (BackgroundWindows.Native.IsWindow(window))
                return System.Diagnostics.Stopwatch.GetElapsedTime(timestamp);

            Fronts.Remove(window);
            return null;
        }
    }

    internal static int CountForTests
    {
        get { lock (Gate) return Fronts.Count; }
    }

    internal static void ClearForTests()
    {
        lock (Gate) Fronts.Clear();
    }
}
