using System.Diagnostics;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace GalvaRa.Shell.Win;

/// <summary>The foreground window and, when known, its focused control; default is "no target".</summary>
internal readonly record struct ForegroundTarget(nint WindowHandle, uint ProcessId)
{
    internal nint FocusedControl { get; init; }
    /// <summary>The focused control is a classic edit/rich-edit box.</summary>
    internal bool IsNativeTextControl { get; init; }
    internal bool IsEmpty => WindowHandle == 0;
}

/// <summary>How the foreground window came forward; spelled as logged.</summary>
internal enum ForegroundArrival
{
    unknown,
    keyboard,
    alt_tab,
    click_desktop,
    click_shell,
    programmatic,
}

internal sealed partial class WindowsForegroundProbe
{
    public ForegroundTarget Current()
    {
        var window = PInvoke.GetForegroundWindow();
        if (window == default) return default;
        var thread = PInvoke.GetWindowThreadProcessId(window, out var processId);
        if (thread == 0 || processId == 0) return default;
        var info = new GUITHREADINFO { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<GUITHREADINFO>() };
        nint focus = PInvoke.GetGUIThreadInfo(thread, ref info) ? (nint)info.hwndFocus : 0;
        var native = false;
        if (focus != 0)
        {
            Span<char> buffer = stackalloc char[256];
            var length = PInvoke.GetClassName((HWND)focus, buffer);
            native = length > 0 && IsNativeTextClass(buffer[..length].ToString());
        }
        return new ForegroundTarget(window, processId) { FocusedControl = focus, IsNativeTextControl = native };
    }
}

/// <summary>Reading of the focus once a paste has been sent: where the caret ended up.</summary>
internal sealed record FinalFocusReading(string Outcome, string? ControlType, int Milliseconds, bool? FocusChanged);

/// <summary>Field safety facts read when the target is ticketed: password, read-only, kind.</summary>
internal sealed record FocusMetadataSnapshot(bool? IsPassword, bool? IsReadOnly, string? ControlType, string? ClassName)
{
    internal string Describe() => $"{ClassName}/{ControlType}/pw={IsPassword}/ro={IsReadOnly}";
}

/// <summary>Identity of the window under a point or in front at the time of a selection gesture.</summary>
internal readonly record struct SelectionWindowStamp(long RootWindow, int ProcessId, long ProcessCreationTicks)
{
    internal bool IsEmpty => RootWindow == 0;
}

/// <summary>Message for a target that will not be written to: the bold words and the rest.</summary>
internal sealed record TargetWarning(string Bold, string Rest);

/// <summary>The routing that needs no caveat on the target line.</summary>
internal static class TargetRouting
{
    internal const StartTargetRule Verified = StartTargetRule.front;
}

internal sealed record StartTargetDecision(PickedWindow? Window, StartTargetRule Rule, bool Warned, bool ClipboardOnly)
{
    /// <summary>A locked window that has since closed: the text stays on the clipboard.</summary>
    internal bool ClosedLock { get; init; }
    internal bool Locked => Rule == StartTargetRule.@lock && !ClosedLock;
    /// <summary>Re-decides for a fresh foreground reading while the recording is still open.</summary>
    internal Func<HotkeyToggleSignal, StartTargetDecision?>? Preview { get; init; }
}

/// <summary>Where a dictation started now would write: the lock, the front window or the clipboard.</summary>
internal static class StartTargetPolicy
{
    /// <summary>A window that came forward by itself this recently is not trusted as the target.</summary>
    internal static readonly TimeSpan Spontaneous = TimeSpan.FromSeconds(1.5);

    internal static (PickedWindow? Front, bool HasField) Front(HotkeyToggleSignal signal, uint ownProcess)
    {
        var target = signal.CapturedTarget;
        var hasField = target.IsNativeTextControl || signal.NativeFocusCapture?.Identity.IsValid == true;
        if (target.IsEmpty || target.ProcessId == ownProcess) return (null, hasField);
        return (BackgroundWindows.Describe(target.WindowHandle, target.ProcessId, (int)ownProcess, new ProcessElevationProbe()),
            hasField);
    }

    /// <summary>How long the foreground window had been in front at the press, in ms; null when unknown.</summary>
    internal static long? Age(HotkeyToggleSignal signal)
    {
        if (signal.ForegroundSince <= 0) return null;
        var at = signal.PhysicalHookTimestamp > 0 ? signal.PhysicalHookTimestamp : Stopwatch.GetTimestamp();
        return at < signal.ForegroundSince ? null : (long)Stopwatch.GetElapsedTime(signal.ForegroundSince, at).TotalMilliseconds;
    }

    internal static StartTargetDecision Decide(PickedWindow? locked, bool alive, PickedWindow? front, bool own,
        bool hasField, bool userArrival, long? foregroundAgeMs, nint? foregroundRoot, PickedWindow? startFront)
    {
        if (locked is not null)
        {
            if (!alive) return new StartTargetDecision(null, StartTargetRule.@lock, true, true) { ClosedLock = true };
            var inFront = front is not null && Same(front, locked) || foregroundRoot == locked.Window;
            return new StartTargetDecision(locked, StartTargetRule.@lock, !inFront && front is not null, false);
        }
        if (own) return startFront is not null
            ? new StartTargetDecision(startFront, StartTargetRule.front, false, false)
            : new StartTargetDecision(null, StartTargetRule.ambiguous_own, true, true);
        if (front is null) return new StartTargetDecision(null, StartTargetRule.none, false, false);
        var spontaneous = !userArrival && foregroundAgeMs is long age && age < Spontaneous.TotalMilliseconds;
        if (spontaneous)
            return startFront is not null && !Same(front, startFront)
                ? new StartTargetDecision(startFront, StartTargetRule.front, false, false)
                : new StartTargetDecision(null, StartTargetRule.ambiguous_spontaneous, true, true);
        return hasField
            ? new StartTargetDecision(front, StartTargetRule.front, false, false)
            : new StartTargetDecision(front, StartTargetRule.ambiguous_no_field, true, false);
    }

    private static bool Same(PickedWindow a, PickedWindow b) =>
        a.Window == b.Window && a.ProcessId == b.ProcessId && a.ProcessStart == b.ProcessStart;
}

internal static class StartTargetDiagnostics
{
    internal static StartTargetSnapshot Snapshot(Guid operation, PickedWindow? sticky, HotkeyToggleSignal signal) =>
        new(operation, sticky, signal.CapturedTarget, default,
            signal.PhysicalHookTimestamp > 0 ? signal.PhysicalHookTimestamp : Stopwatch.GetTimestamp(),
            StartTargetPolicy.Age(signal), signal.ForegroundArrival, 0)
        {
            LastForegroundVisible = signal.LastForegroundVisible,
            LastForegroundSameProgram = signal.LastForegroundSameProgram,
        };

    internal static string Visibility(nint window) =>
        !BackgroundWindows.Native.IsWindow(window) ? "gone"
        : BackgroundWindows.Native.IsIconic(window) ? "minimized"
        : !BackgroundWindows.Native.IsWindowVisible(window) ? "hidden"
        : BackgroundWindows.Native.DwmGetWindowAttribute(window, 14, out var cloaked, sizeof(int)) == 0 && cloaked != 0
            ? "cloaked" : "visible";

    /// <summary>Whether two processes run the same program (same image name); null when either is unknown.</summary>
    internal static bool? SameProgram(uint first, uint second)
    {
        if (first == 0 || second == 0) return null;
        if (first == second) return true;
        try
        {
            using var a = Process.GetProcessById((int)first);
            using var b = Process.GetProcessById((int)second);
            return string.Equals(a.ProcessName, b.ProcessName, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    internal static object Fields(StartTargetSnapshot snapshot, long? sequence, string visibility, StickyWrite? plan,
        bool? samePid, double workerMs, double enqueueMs, long workerStarted) => new
    {
        operation = snapshot.Operation,
        sequence,
        rule = snapshot.Rule.ToString(),
        warned = snapshot.Warned,
        sticky = snapshot.Sticky?.Engine.ToString(),
        visibility,
        plan = plan?.ToString(),
        samePid,
        frontEmpty = snapshot.Front.IsEmpty,
        ticketEmpty = snapshot.Ticket.IsEmpty,
        ticketIsFront = !snapshot.Ticket.IsEmpty && snapshot.Ticket.WindowHandle == snapshot.Front.WindowHandle,
        foregroundAgeMs = snapshot.ForegroundAgeMs,
        arrival = snapshot.Arrival.ToString(),
        lastForegroundVisible = snapshot.LastForegroundVisible,
        lastForegroundSameProgram = snapshot.LastForegroundSameProgram,
        captureMs = Math.Round(snapshot.CaptureMs, 2),
        workerMs = Math.Round(workerMs, 2),
        enqueueMs = Math.Round(enqueueMs, 2),
        queueMs = Math.Round(Stopwatch.GetElapsedTime(snapshot.RequestedAt, workerStarted).TotalMilliseconds, 1),
    };
}
