
namespace GalvaRa.Shell.Win;

/// <summary>
/// Konuşma DURURKEN hedef ile o anki odağın ilişkisi.
/// </summary>
internal static class StopTargetPolicy
{
    /// <summary>
    /// Input on the shell followed within 20 s by a new foreground window counts as the user
    /// launching it.
    /// </summary>
    internal static readonly TimeSpan LaunchWindow = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Input up to 1.5 s before the new window came forward still counts as a deliberate switch.
    /// </summary>
    internal static readonly TimeSpan SwitchWindow = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// Sinyaldeki odak yakalaması, yakalanan hedefle ve fiziksel tuş zaman damgasıyla eşleşiyorsa döndürülür.
    /// </summary>
    internal static (NativeFocusCapture? Focus, NativeFocusCaptureReason Reason) Receipt(HotkeyToggleSignal signal)
    {
        var claim = signal.CapturedTarget;
        var focus = signal.NativeFocusCapture;
        var reason = signal.NativeFocusReason;
        // Yakalamanın kimliği hedefinkiyle (tutamak, süreç) ve zaman damgası sinyalinkiyle AYNI olmak zorunda.
        if (focus is null || focus.Identity is not { IsValid: true } rawIdentity
            || rawIdentity.WindowHandle != claim.WindowHandle
            || claim.ProcessId == 0 || claim.ProcessId > int.MaxValue || rawIdentity.ProcessId != (int)claim.ProcessId
            || signal.PhysicalHookTimestamp <= 0 || focus.PhysicalHookTimestamp != signal.PhysicalHookTimestamp)
        {
            // A mismatch is reported only if a capture existed or was claimed. Otherwise the
            // original reason for having no capture is kept.
            if (focus is not null || reason == NativeFocusCaptureReason.Captured)
            {
                reason = NativeFocusCaptureReason.SignalMismatch;
            }
            return (null, reason);
        }
        return (focus, reason);
    }

    /// <summary>
    /// Durulan hedef ile hedef bileti aynı mı, değilse odağı kullanıcı mı değiştirdi.
    /// </summary>
    internal static StopTargetVerdict Judge(ForegroundTarget ticket, ForegroundTarget stop,
        long sessionStart, long lastInput, long foregroundSince, long? frequency = null, bool inputOnShell = false)
    {
        // All timestamps are Stopwatch ticks. A zero or negative start means no session has begun.
        if (stop.IsEmpty || ticket.IsEmpty || sessionStart <= 0)
        {
            return StopTargetVerdict.Unknown;
        }
        var same = stop.WindowHandle == ticket.WindowHandle && stop.ProcessId == ticket.ProcessId;
        if (same && stop.FocusedControl == ticket.FocusedControl)
        {
            return StopTargetVerdict.Same;
        }
        // Input exactly at the session start does not count as moved.
        var lastInputMoved = lastInput > sessionStart;
        // Aynı pencere, başka iç odak: oturum başladıktan sonra girdi olduysa kullanıcı seçmiştir.
        if (same)
        {
            return lastInputMoved ? StopTargetVerdict.UserChose : StopTargetVerdict.NotChosen;
        }
        // Başka pencere oturumdan önce öne geldiyse ne olduğu bilinmiyor.
        if (foregroundSince <= sessionStart)
        {
            return StopTargetVerdict.Unknown;
        }
        var hz = frequency ?? System.Diagnostics.Stopwatch.Frequency;
        // At 10,000,000 Hz this is 15,000,000 ticks.
        var switchTicks = (long)(SwitchWindow.TotalSeconds * hz);
        if (lastInputMoved && lastInput >= foregroundSince - switchTicks)
        {
            return StopTargetVerdict.UserChose;
        }
        var launchTicks = (long)(LaunchWindow.TotalSeconds * hz);
        // At 10,000,000 Hz the launch limit is 200,000,000 ticks, and the window must come forward
        // at or after the input.
        return lastInputMoved && inputOnShell && foregroundSince >= lastInput && foregroundSince - lastInput <= launchTicks
            ? StopTargetVerdict.UserChose
            : StopTargetVerdict.NotChosen;
    }

    /// <remarks>İki hedef arasındaki ilk farkın adı.</remarks>
    internal static string Diff(ForegroundTarget expected, ForegroundTarget current)
    {
        // Checks run in this order, so only the first difference is named.
        if (current.IsEmpty)
        {
            return "empty";
        }
        if (current.ProcessId != expected.ProcessId)
        {
            return "process";
        }
        if (current.WindowHandle != expected.WindowHandle)
        {
            return "window";
        }
        if (current.FocusedControl != expected.FocusedControl)
        {
            return "control";
        }
        return "none";
    }
}
