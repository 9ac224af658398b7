/*
 * Coordinates a text placement's right to dispatch native input against a shared commit arbiter,
 * and describes the outcome it produces. PlacementDispatchLease serializes dispatch behind a
 * one-slot semaphore. A primary permit first reserves the Placement commit with the arbiter, then
 * keeps the semaphore held until the returned permit is disposed, so Retire and other permits wait
 * for it. Work done under a primary permit can arm owed cleanup, which cleanup permits later
 * consume one at a time, even after retirement. PlacementOutcomeSemantics derives delivery
 * certainty from an outcome, preferring recorded progress over status.
 */
namespace GalvaRa.Shell.Win;

internal sealed class PlacementDispatchLease
{
    private readonly DictationCommitArbiter _commitArbiter;
    private int _retired;
    /// <summary>
    /// Counts cleanups armed through primary permits and consumed by cleanup permits; its plain
    /// increment and decrement rely on the gate being held by the live permit at the time.
    /// </summary>
    private int _cleanupOwed;
    private int _placementReserved;
    /// <summary>
    /// One slot, held for the whole life of a permit and not just during the checks, so native
    /// dispatch and retirement do not overlap.
    /// </summary>
    private readonly SemaphoreSlim _dispatchGate = new(1, 1);

    public PlacementDispatchLease(DictationCommitArbiter commitArbiter)
    {
        ArgumentNullException.ThrowIfNull(commitArbiter);
        _commitArbiter = commitArbiter;
    }

    /// <summary>
    /// False once retired or once the arbiter owner is PhysicalCancel or Closed; read without the
    /// gate, so it is only a snapshot.
    /// </summary>
    public bool IsActive =>
        Volatile.Read(ref _retired) == 0 &&
        _commitArbiter.Owner is not (DictationCommitOwner.PhysicalCancel or DictationCommitOwner.Closed);

    public bool PhysicalCancelWon => _commitArbiter.Owner == DictationCommitOwner.PhysicalCancel;

    /// <summary>
    /// Returns whether Placement has already committed.
    /// </summary>
    public bool PlacementCommitWon => _commitArbiter.Owner == DictationCommitOwner.PlacementCommit;

    /// <summary>
    /// Attempts the unique visibility/input commit before any text-producing
    /// OS dispatch. A lost Placement race is an idempotent success only for an
    /// existing committed owner. Physical cancel then remains fail-closed,
    /// while cleanup remains available for Placement's protected cleanup path.
    /// </summary>
    public bool TryReservePlacementCommit()
    {
        // Returns without touching the gate, so a caller already holding a primary permit does not
        // wait on the non-reentrant semaphore; _placementReserved is never reset once set.
        if (PlacementCommitWon && Volatile.Read(ref _placementReserved) != 0)
        {
            return true;
        }

        _dispatchGate.Wait();
        try
        {
            if (Volatile.Read(ref _retired) != 0)
            {
                return false;
            }
            if (Volatile.Read(ref _placementReserved) != 0)
            {
                // Reserved earlier: success only if the arbiter still names Placement as owner.
                return PlacementCommitWon;
            }
            if (!_commitArbiter.TryReservePlacementCommit())
            {
                return false;
            }
            Volatile.Write(ref _placementReserved, 1);
            return true;
        }
        finally
        {
            _dispatchGate.Release();
        }
    }

    public PlacementNativeDispatchPermit? TryAcquirePrimaryPermit()
    {
        // On success the gate stays held and passes to the returned permit, so every failure path
        // below must release it itself.
        _dispatchGate.Wait();
        if (Volatile.Read(ref _retired) != 0)
        {
            _dispatchGate.Release();
            return null;
        }

        if (Volatile.Read(ref _placementReserved) == 0)
        {
            if (!_commitArbiter.TryReservePlacementCommit())
            {
                _dispatchGate.Release();
                return null;
            }
            Volatile.Write(ref _placementReserved, 1);
        }
        else if (!PlacementCommitWon)
        {
            _dispatchGate.Release();
            return null;
        }
        return new PlacementNativeDispatchPermit(this, isCleanup: false);
    }

    public PlacementNativeDispatchPermit? TryAcquireCleanupPermit()
    {
        _dispatchGate.Wait();
        // No retirement check here, so cleanup owed by earlier primary dispatch can still run
        // after Retire; one MarkCleanupOwed call allows exactly one cleanup permit.
        if (_cleanupOwed <= 0)
        {
            _dispatchGate.Release();
            return null;
        }

        _cleanupOwed--;
        return new PlacementNativeDispatchPermit(this, isCleanup: true);
    }

    public void Retire()
    {
        _dispatchGate.Wait();
        try
        {
            // Taking the gate first makes Retire wait for any permit still held, and later primary
            // acquirers see the flag under the same gate.
            Volatile.Write(ref _retired, 1);
        }
        finally
        {
            _dispatchGate.Release();
        }
    }

    internal void MarkCleanupOwed() => _cleanupOwed++;
    internal void ReleasePermit() => _dispatchGate.Release();
}

internal sealed class PlacementNativeDispatchPermit : IDisposable
{
    private PlacementDispatchLease? _owner;
    private readonly bool _isCleanup;

    internal PlacementNativeDispatchPermit(PlacementDispatchLease owner, bool isCleanup)
    {
        _owner = owner;
        _isCleanup = isCleanup;
    }

    public void MarkCleanupOwed()
    {
        // Only primary permits may arm cleanup; after Dispose the owner is null and arming throws
        // ObjectDisposedException.
        if (_isCleanup)
        {
            throw new InvalidOperationException("A cleanup permit cannot arm cleanup.");
        }
        (_owner ?? throw new ObjectDisposedException(nameof(PlacementNativeDispatchPermit)))
            .MarkCleanupOwed();
    }

    /// <summary>
    /// The exchange makes a second Dispose a no-op, so the gate is released once per permit.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _owner, null)?.ReleasePermit();
}

internal sealed record PlacementProgress(
    string FullyAcceptedPrefix,
    string AmbiguousSegment,
    string DefinitelyNotAttemptedSuffix,
    DeliveryCertainty Certainty);

/// <summary>Final placement outcome.</summary>
internal sealed record PlacementOutcome(
    PlacementStatus Status,
    int? NativeError,
    string TargetKind,
    InputCleanupDiagnostic? CleanupDiagnostic = null,
    PlacementProgress? Progress = null)
{
    internal BackgroundDeliveryNote? Background { get; init; }
    internal DeliveryEvidence? Evidence { get; init; }
    internal bool CheckQueuedBackgroundWrite { get; init; }
}

internal sealed class PlacementCanceledException : OperationCanceledException
{
    /// <summary>
    /// Passes the inner exception's cancellation token on, while Outcome carries the partial
    /// progress for recovery.
    /// </summary>
    public PlacementCanceledException(
        PlacementOutcome outcome,
        OperationCanceledException innerException)
        : base(
            "Text placement was canceled; recovery progress is available.",
            innerException,
            innerException.CancellationToken)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        Outcome = outcome;
    }

    public PlacementOutcome Outcome { get; }
}

/// <summary>Certainty projection for placement outcomes.</summary>
internal static class PlacementOutcomeSemantics
{
    public static DeliveryCertainty Certainty(PlacementOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Recorded progress overrides the status mapping: Status Verified with progress certainty
        // DispatchedUnverified yields DispatchedUnverified, so IsVerified is then false.
        if (outcome.Progress is not null)
        {
            return outcome.Progress.Certainty;
        }
        // The listed statuses mean nothing was sent; any other status counts as dispatched but
        // unverified.
        return outcome.Status switch
        {
            PlacementStatus.Verified => DeliveryCertainty.Verified,
            PlacementStatus.Empty or PlacementStatus.UnsafePassword
                or PlacementStatus.UnsafeElevated or PlacementStatus.ReadOnly
                or PlacementStatus.ClipboardUnavailable
                or PlacementStatus.ClipboardUnsupported
                or PlacementStatus.ActivationDisabled or PlacementStatus.DeferredToUser
                => DeliveryCertainty.NotAttempted,
            _ => DeliveryCertainty.DispatchedUnverified
        };
    }

    public static bool IsVerified(PlacementOutcome outcome) =>
        outcome.Status == PlacementStatus.Verified &&
        Certainty(outcome) == DeliveryCertainty.Verified;

    /// <summary>
    /// True for anything other than NotAttempted, including Verified, since text may then have
    /// reached the target.
    /// </summary>
    public static bool RequiresDuplicateRiskConfirmation(PlacementOutcome outcome) =>
        Certainty(outcome) != DeliveryCertainty.NotAttempted;
}

internal sealed record InputCleanupDiagnostic(
    bool WasAttempted,
    int Requested,
    int Accepted,
    int? NativeError,
    bool Required = false,
    bool BlockedByGuard = false)
{
    /// <summary>
    /// Requires a required, attempted cleanup with every requested input accepted: Requested 4 with
    /// Accepted 3 fails, and Requested 0 fails even when attempted.
    /// </summary>
    public bool Succeeded => Required && WasAttempted && Requested > 0 && Accepted == Requested;
}
