namespace GalvaRa.Shell.Win;

/// <summary>SendInput outcome; 0/error (blocked, secure/UIPI, protected).</summary>
internal sealed record InputInjectionResult(
    int Requested,
    int Accepted,
    int? NativeError,
    bool WasAttempted = true,
    bool CleanupWasAttempted = false,
    int CleanupRequested = 0,
    int CleanupAccepted = 0,
    int? CleanupNativeError = null,
    bool ProtocolViolation = false,
    bool BlockedByGuard = false,
    bool CleanupRequired = false,
    bool CleanupBlockedByGuard = false);
