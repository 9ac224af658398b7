namespace GalvaRa.Shell.Win;

/// <summary>
/// Durable proof that a Hold Caps hook saw a physical top-level TOGGLE press and
/// wanted the shell dispatcher to receive it. The low-level hook returns before the
/// dispatcher owns the signal, so teardown deliberately does not consider this a
/// delivered shell command.
/// </summary>
/// <remarks>
/// The target is captured by the native hook before it reaches the dispatcher.
/// Reading the foreground after dispatcher delay is silently wrong because a click
/// or Alt+Tab may already have changed it.
/// </remarks>
public readonly record struct HotkeyToggleSignal(
    Guid CorrelationId,
    long PhysicalHookTimestamp)
{
    /// <summary>
    /// The foreground window as the hook saw it at the keystroke; consumers use this rather than
    /// re-reading the foreground on the dispatcher thread.
    /// </summary>
    internal ForegroundTarget CapturedTarget { get; init; }

    /// <summary>
    /// The native focus answer captured in the same hook callback, if any.
    /// </summary>
    internal NativeFocusCapture NativeFocusCapture { get; init; }

    /// <summary>Why the hook has no native focus answer.</summary>
    internal NativeFocusCaptureReason NativeFocusReason { get; init; } = NativeFocusCaptureReason.Unknown;

    /// <summary>
    /// The last physical input at the keystroke, as the hook saw it; 0 when
    /// the idle query failed.
    /// </summary>
    internal long LastPhysicalInput { get; init; }

    /// <summary>
    /// When the entry foreground took its subject (hook stamp domain), or 0
    /// when the arrival cannot be dated.
    /// </summary>
    internal long ForegroundSince { get; init; }

    /// <summary>
    /// Why the foreground's age is unknown; null when the age is valid.
    /// </summary>
    internal string? ForegroundAgeUnknown { get; init; }

    /// <summary>Whether the entry input is the shell's own.</summary>
    internal bool LastInputOnShell { get; init; }

    /// <summary>How the entry foreground arrived.</summary>
    internal ForegroundArrival ForegroundArrival { get; init; } = ForegroundArrival.unknown;

    /// <summary>Whether the entry foreground arrived by user action.</summary>
    internal bool ForegroundUserInitiated { get; init; }

    /// <summary>When the shell's line choice landed (hook stamp).</summary>
    internal long LineChoiceAt { get; init; }

    /// <summary>The entry foreground's visibility at hook time.</summary>
    internal bool LastForegroundVisible { get; init; }

    /// <summary>Whether the last live foreground belongs to the shell's own program.</summary>
    internal bool LastForegroundSameProgram { get; init; }

    /// <summary>Whether the hook saw a Caps press that keeps the dictation window.</summary>
    internal bool KeepsDictationWindow { get; init; }

    /// <summary>The root of the foreground when the dictation line was shown; 0 when not shown.</summary>
    internal long LineShownRoot { get; init; } = 0;

    /// <summary>
    /// The process of the foreground when the dictation line was shown; 0 when not shown.
    /// </summary>
    internal long LineShownProcess { get; init; } = 0;

    /// <summary>
    /// When the dictation line was shown (hook stamp domain); 0 when not shown.
    /// </summary>
    internal long LineShownAt { get; init; } = 0;
}
