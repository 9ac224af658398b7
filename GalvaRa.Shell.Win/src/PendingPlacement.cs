/*
 * Declares byte protection for pending placements and a persistence seam. That seam loads against
 * the current UTC time and saves a list of items, both reporting through PendingPersistenceStatus.
 */
namespace GalvaRa.Shell.Win;

internal interface IPendingDataProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}

internal interface IPendingPlacementPersistence
{
    PendingPersistenceLoadResult Load(DateTimeOffset utcNow);
    PendingPersistenceStatus Save(IReadOnlyList<PendingPlacementItem> items);
}

/// <summary>
/// NotConfigured is the zero value, not Success. Safe, WriteFailed, ReadFailed and
/// StorageUnavailable are aliases of Success, IoFailure, InvalidData and ProtectionFailure, at
/// values 1, 7, 5 and 6.
/// </summary>
internal enum PendingPersistenceStatus
{
    NotConfigured,
    Success,
    CleanupPending,
    Missing,
    Expired,
    InvalidData,
    ProtectionFailure,
    IoFailure,
    Conflict,
    DecryptionFailed,
    CorruptSkipped,
    LimitExceeded,
    DirectoryFlushUnavailable,
    RenameConfirmationUnavailable,
    FailedIoError,
    FailedBadData,
    FailedUnauthorized,
    Verified,
    Indeterminate,
    Safe = Success,
    WriteFailed = IoFailure,
    ReadFailed = InvalidData,
    StorageUnavailable = ProtectionFailure,
}
