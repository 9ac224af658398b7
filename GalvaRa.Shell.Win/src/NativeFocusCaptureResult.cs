namespace GalvaRa.Shell.Win;

/// <summary>Capture-or-reason result.</summary>
internal readonly record struct NativeFocusCaptureResult(
    NativeFocusCapture? Capture, NativeFocusCaptureReason Reason);
