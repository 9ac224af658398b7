/*
 * Reasons a tray notification can be raised, covering dictation progress, results, errors, and
 * hotkey or microphone recovery; the default is RoutineReady.
 */
using System.Windows;

namespace GalvaRa.Shell.Win;

internal enum TrayNotificationReason
{
    RoutineReady,
    Recording,
    Processing,
    Verified,
    NoText,
    TooShort,
    OverlayUnavailableFatal,
    ProtectedTextNeedsAction,
    AutoStopped,
    TermLearned,
    SilenceGuardUnavailable,
    TermsStoreNotice,
    UpdateReady,
    ProcessorEngine,
    ModelDamaged,
    WindowClosedHint,
    UnexpectedError,
    HotkeyLost,
    HotkeyBack,
    MicPermissionBack,
    RecoverySaveFailed,
    PreviousDictationNeedsAttention,
}
