/*
 * Verdicts from checking a terminal target; a default or unset value reads as NotChecked.
 */
namespace GalvaRa.Shell.Win;

internal enum TerminalTargetVerdict
{
    NotChecked,
    NotConfigured,
    RejectedUnspecified,
    EmptyTarget,
    NativeTextControl,
    FocusedChild,
    RootUnreadable,
    RootProcessMismatch,
    RootClassRejected,
    ImageUnreadable,
    ImageUntrusted,
    Accepted,
}
