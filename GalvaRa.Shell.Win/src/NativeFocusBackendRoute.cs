namespace GalvaRa.Shell.Win;

/// <summary>Bounded side-effect-free backend selector for native element roots.</summary>
internal static class NativeFocusBackendRoute
{
    /// <summary>
    /// Only a trusted terminal verdict reads terminal text; any verdict other than Trusted or
    /// Other, including unknown values, is rejected.
    /// </summary>
    internal static NativeFocusReadRoute Select(NativeTerminalRootVerdict verdict)
        => verdict switch
        {
            NativeTerminalRootVerdict.Trusted => NativeFocusReadRoute.TerminalText,
            NativeTerminalRootVerdict.Other => NativeFocusReadRoute.EditDocument,
            _ => NativeFocusReadRoute.Reject
        };
}
