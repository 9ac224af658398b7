/*
 * Captures the foreground root window as a target (window, process id, process start time) and
 * checks later whether the focus still points at it. It also reads the focus after a paste within
 * a fixed time budget, classifying whether the window or control changed. It recognises
 * web-content hosts by window class, counts UI Automation polls and read time, and declares the
 * types for a terminal's focused field: a validator interface, a candidate identity and a node
 * snapshot.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>The foreground root window and its process epoch, as the native focus readers trust it.</summary>
internal sealed class WindowsNativeFocusBoundary : INativeFocusBoundary
{
    private const uint GaRoot = 2;

    public NativeActiveFieldTarget? Capture()
    {
        // GetAncestor with GaRoot climbs from the foreground window to its top-level root, so the
        // target is the whole window and not one of its children.
        var window = GetAncestor(GetForegroundWindow(), GaRoot);
        // No capture when there is no foreground window, when the owning thread cannot be read, or
        // when the process id comes back as 0.
        if (window == 0 || GetWindowThreadProcessId(window, out var processId) == 0 || processId == 0) return null;
        // The process start time goes into the target with the id, so a later process that reuses
        // the same id gives a different target; a start of 0 or less means it could not be read.
        var started = BackgroundWindows.ProcessStart(processId);
        return started <= 0 ? null : new NativeActiveFieldTarget(window, (int)processId, started);
    }

    /// <summary>
    /// Takes a fresh capture and compares it with the given target.
    /// </summary>
    public bool Matches(NativeActiveFieldTarget target) => Capture() == target;

    /// <summary>
    /// The handle must be a descendant of the target's root window and must also belong to the
    /// target's process.
    /// </summary>
    public bool IsChildWindow(long windowHandle, NativeActiveFieldTarget target) =>
        windowHandle != 0 && IsChild((nint)target.WindowHandle, (nint)windowHandle)
        && GetWindowThreadProcessId((nint)windowHandle, out var processId) != 0 && processId == target.ProcessId;

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll")] private static extern bool IsChild(nint parent, nint window);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
}

/// <summary>Reads where the focus is after a paste, bounded in time so a hung target cannot stall placement.</summary>
internal static class BoundedFinalFocusProbe
{
    internal static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(250);

    internal static IFinalFocusProbe CreateWindows() => new Probe(new WindowsForegroundProbe());

    private sealed class Probe(IForegroundProbe foreground) : IFinalFocusProbe
    {
        public async Task<FinalFocusReading> ReadAsync(ForegroundTarget target, CancellationToken cancellationToken = default)
        {
            var started = Stopwatch.GetTimestamp();
            // The foreground read runs on the thread pool, so a hung target only delays the await
            // below, not the caller's thread.
            var read = Task.Run(foreground.Current, cancellationToken);
            // If the 250 ms delay finishes first, the answer is "timeout" with the time spent; the
            // read task is left running and its result is never used.
            if (await Task.WhenAny(read, Task.Delay(Budget, cancellationToken)).ConfigureAwait(false) != read)
                return new FinalFocusReading("timeout", null, (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds, null);
            var now = await read.ConfigureAwait(false);
            var ms = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if (now.IsEmpty) return new FinalFocusReading("none", null, ms, null);
            // The window and process are compared first, so a change of both window and control
            // counts as "window"; with the same window but a different focused control the result
            // is "control".
            var outcome = now.WindowHandle != target.WindowHandle || now.ProcessId != target.ProcessId ? "window"
                : now.FocusedControl != target.FocusedControl ? "control" : "same";
            // The last value is true for every outcome except "same".
            return new FinalFocusReading(outcome, now.IsNativeTextControl ? "edit" : now.FocusedControl == 0 ? "none" : "other",
                ms, outcome != "same");
        }
    }
}

/// <summary>Windows that host web content (browsers, Electron and WebView2 apps).</summary>
internal static class WebContentHost
{
    internal static bool Of(ForegroundTarget target)
    {
        if (target.IsEmpty) return false;
        var top = BackgroundWindows.ClassOf(target.WindowHandle);
        var focus = target.FocusedControl == 0 ? "" : BackgroundWindows.ClassOf(target.FocusedControl);
        // The root window's class is checked against two names and the focused control's against
        // three.
        return top is "Chrome_WidgetWin_1" or "MozillaWindowClass"
            || focus is "Chrome_RenderWidgetHostHWND" or "Chrome_WidgetWin_1" or "MozillaWindowClass";
    }
}

/// <summary>Lab counters of UI Automation polls by trigger and of time spent reading.</summary>
internal static class UiaPollStats
{
    /// <summary>
    /// One counter per enum value, indexed by the trigger's integer value, so the values must run
    /// from 0 up to the count minus 1.
    /// </summary>
    private static readonly long[] Polls = new long[Enum.GetValues<UiaPollTrigger>().Length];
    private static long _reads;
    private static long _readTicks;

    internal static void Poll(UiaPollTrigger trigger) => Interlocked.Increment(ref Polls[(int)trigger]);

    internal static void Read(long elapsedTicks)
    {
        // Both adds are atomic, but the count and the tick total are not updated together, so a
        // reader may see one without the other.
        Interlocked.Increment(ref _reads);
        Interlocked.Add(ref _readTicks, elapsedTicks);
    }
}

/// <summary>Checks a native focus capture against the live field before the paste is sent.</summary>
internal interface INativeFocusDeliveryValidator
{
    Task<NativeFocusIdentity?> ValidateAsync(NativeFocusCapture capture, CancellationToken cancellationToken = default);
    bool Consume(NativeFocusCapture capture, NativeFocusIdentity? currentIdentity);
    bool IsCurrentAfterConsume(NativeFocusCapture capture, NativeFocusIdentity? currentIdentity);
}

/// <summary>A terminal's focused text field as a candidate identity (anchor = field).</summary>
internal sealed class TerminalFieldCandidate(long rootWindowHandle, int processId, long processCreationTicks,
    int[] rootRuntimeId, int[] fieldRuntimeId)
    : NativeFocusIdentity(rootWindowHandle, processId, processCreationTicks, rootRuntimeId, fieldRuntimeId,
        fieldRuntimeId, NativeFocusKind.TerminalText)
{
    /// <summary>
    /// The field runtime id is passed to the base twice: once as the field and once as the anchor.
    /// </summary>
    internal long RootWindowHandle => WindowHandle;
    /// <summary>Not yet confirmed by a selection read.</summary>
    internal bool CandidateOnly => true;
}

/// <summary>Snapshot of one UI Automation node on a terminal's focus path.</summary>
internal sealed record TerminalFieldNode(
    int ProcessId,
    int[] RuntimeId,
    long? WindowHandle,
    int ControlType,
    TerminalFieldClassCategory ClassCategory,
    TerminalFieldWindowRelation WindowRelation,
    bool? HasKeyboardFocus,
    bool? IsEnabled,
    bool? IsPassword,
    bool? HasTextPattern,
    bool OwnedWindow);
