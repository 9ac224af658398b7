namespace GalvaRa.Shell.Win;

/// <summary>The tray's exit rules, apart from the dialogs that ask about them.</summary>
internal static class TrayExitPolicy
{
    /// <summary>Busy work blocks; text still waiting to be pasted needs a confirmation; otherwise exit.</summary>
    internal static TrayExitDecision Evaluate(bool busy, int pending) =>
        busy ? TrayExitDecision.BlockBusy
        : pending > 0 ? TrayExitDecision.ConfirmPending
        : TrayExitDecision.Exit;

    /// <summary>A confirmation holds only when the state taken again still allows an exit.</summary>
    internal static bool CanExitAfterConfirmation(bool confirmed, TrayExitDecision decision) =>
        confirmed && decision is TrayExitDecision.ConfirmPending or TrayExitDecision.Exit;

    /// <summary>Waiting text must have reached the recovery file, unless none is left.</summary>
    internal static bool CanExitWithRecovery(PendingPersistenceStatus persistence, int pending) =>
        pending == 0 || persistence is PendingPersistenceStatus.Success or PendingPersistenceStatus.Verified
            or PendingPersistenceStatus.DirectoryFlushUnavailable or PendingPersistenceStatus.RenameConfirmationUnavailable;

    /// <summary>True when the last recovery read failed, so the file may hold text nobody saw.</summary>
    internal static bool NeedsEmptyRecoveryWarning(PendingPersistenceStatus status) =>
        status is PendingPersistenceStatus.InvalidData or PendingPersistenceStatus.ProtectionFailure
            or PendingPersistenceStatus.IoFailure or PendingPersistenceStatus.DecryptionFailed
            or PendingPersistenceStatus.FailedIoError or PendingPersistenceStatus.FailedBadData
            or PendingPersistenceStatus.FailedUnauthorized or PendingPersistenceStatus.Indeterminate;

    /// <summary>
    /// A running microphone check holds the device, so it blocks exit; one that finished with an
    /// error but could not let go (it stays active) does not keep the program open for ever.
    /// </summary>
    internal static bool MicrophoneCheckBlocksExit(bool active, bool completed, string? errorCode) =>
        active && !(completed && errorCode is not null);
}
