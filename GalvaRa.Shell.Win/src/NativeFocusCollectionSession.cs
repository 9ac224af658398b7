/*
 * Tracks which native text field has focus by capturing the foreground target through a backend,
 * reading its identity and committing the result to a shared ownership store under a lease. Every
 * invalidation bumps an epoch counter. Each pass records the epoch at its start and re-checks it
 * under the gate lock before committing, so an invalidation in between discards that pass's work.
 * Poll drives ordinary observations and refreshes, while PollSelection ties a capture to a fresh
 * selection gesture and can return a retry pin when only the epoch was lost. All polling is bound
 * to the first calling thread.
 */
using System.Diagnostics;

namespace GalvaRa.Shell.Win;

internal sealed class NativeFocusCollectionSession : IDisposable
{
    private readonly INativeFocusCollectionBackend backend;
    private readonly NativeFocusOwnershipStore store;
    /// <summary>
    /// When true, every cheap refresh also re-reads the identity, as if the document schedule had
    /// come due.
    /// </summary>
    private readonly bool alwaysFull;
    private readonly TimeProvider _selectionClock;
    /// <summary>
    /// Guards the epoch, dirty and stopped flags, cached identity, subscription token and full-read
    /// timestamps; backend reads and subscriptions run outside it, while store commits run inside
    /// it.
    /// </summary>
    private readonly object _gate;
    /// <summary>
    /// Incremented by every invalidation; a pass commits only if the value it recorded is unchanged
    /// and the session is not stopped.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// Forces the next Poll into a full observation instead of a refresh; it starts true so the
    /// first Poll observes.
    /// </summary>
    private bool _dirty;
    private bool _stopped;
    /// <summary>
    /// Reentrancy flag moved from 0 to 1 by compare-exchange; a second concurrent poll sees 1 and
    /// does no work.
    /// </summary>
    private int _polling;
    /// <summary>
    /// Managed thread id bound by the first CheckOwner call; zero means no thread has polled yet.
    /// </summary>
    private int _ownerThread;
    private NativeFocusIdentity? _identity;
    private IDisposable? _subscription;
    /// <summary>
    /// Names the live subscription; a callback whose captured token no longer equals this one is
    /// ignored.
    /// </summary>
    private object? _subscriptionToken;
    /// <summary>
    /// Selection-clock timestamp of the last committed identity read, meaningful only once _hasFull
    /// is set.
    /// </summary>
    private long _lastFull;
    private bool _hasFull;

    /// <summary>
    /// A null clock falls back to the system clock, which then times both the 500 ms gesture window
    /// and the 850 ms refresh schedule.
    /// </summary>
    public NativeFocusCollectionSession(
        INativeFocusCollectionBackend backend,
        NativeFocusOwnershipStore store,
        TimeProvider? selectionClock = null,
        bool alwaysFull = false)
    {
        this.backend = backend;
        this.store = store;
        this.alwaysFull = alwaysFull;
        _selectionClock = selectionClock ?? TimeProvider.System;
        _gate = new object();
        _dirty = true;
    }

    /// <summary>
    /// Plain selection poll with no pin to honor; any retry pin produced is discarded.
    /// </summary>
    internal NativeFocusCapture? PollSelection(DeliverySelectionGesture gesture)
        => PollSelection(gesture, null, out _);

    /// <summary>
    /// Returns a capture only when the whole chain succeeds for a gesture still inside its
    /// freshness window. With requiredPin set the call is a retry, and retryStillAllowed must
    /// return true at every checkpoint, so a pinned call with a null callback always returns null.
    /// The session is invalidated and its subscription retired up front, so the selection read
    /// starts from a new observation instead of the cached identity.
    /// </summary>
    internal NativeFocusCapture? PollSelection(
        DeliverySelectionGesture gesture,
        NativeFocusSelectionRetryPin? requiredPin,
        out NativeFocusSelectionRetryPin? retryPin,
        Func<bool>? retryStillAllowed = null)
    {
        retryPin = null;
        // A poll of either kind is already running, so this returns null without touching state.
        if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0)
        {
            return null;
        }

        UiaPollStats.Poll(UiaPollTrigger.Selection);
        var succeeded = false;
        try
        {
            CheckOwner();
            if (!SelectionFresh(gesture))
            {
                return null;
            }

            // The null-conditional comparison treats a missing callback as refusal, not
            // permission.
            if (requiredPin is not null && retryStillAllowed?.Invoke() != true)
            {
                return null;
            }

            lock (_gate)
            {
                if (_stopped)
                {
                    return null;
                }
                // Bumps the epoch so no earlier pass or subscription callback can commit over this
                // one.
                InvalidateLocked();
            }
            // Retiring drops the old subscription and cached identity; if disposing it failed, the
            // session is already stopped and this pass gives up.
            if (!RetireSubscription() || !SelectionFresh(gesture)
                || (requiredPin is not null && retryStillAllowed?.Invoke() != true))
            {
                return null;
            }

            long epoch;
            NativeFocusObservationLease? lease;
            lock (_gate)
            {
                if (_stopped || !SelectionFresh(gesture))
                {
                    return null;
                }
                epoch = _epoch;
                _dirty = false;
                // The lease is taken under the gate so it lines up with the epoch recorded just
                // above; a null lease means the store declined.
                lease = store.BeginObservation();
            }

            if (lease is null || !SelectionFresh(gesture))
            {
                return null;
            }

            lock (_gate)
            {
                if (_stopped)
                {
                    return null;
                }
            }

            try
            {
                return PollSelectionCore(gesture, epoch, lease, requiredPin, out retryPin, retryStillAllowed, ref succeeded);
            }
            finally
            {
                // On failure, or when a newer gesture superseded this one while it ran, the
                // session is invalidated so a partial result is not reused.
                if (!succeeded || !gesture.Session.IsLatest(gesture))
                {
                    Invalidate();
                }
            }
        }
        catch (Exception exception)
        {
            // Critical failures stop the session for good and propagate; any other failure
            // invalidates and reports no capture.
            if (IsCritical(exception))
            {
                Stop();
                throw;
            }

            Invalidate();
            return null;
        }
        finally
        {
            // Cleared last, so Dispose's polling check passes only after all of this poll's
            // cleanup has run.
            Volatile.Write(ref _polling, 0);
        }
    }

    /// <summary>
    /// Fresh means the gesture is still its session's latest, names a nonzero window, a positive
    /// process id and a positive timestamp, and less than 500 ms have passed on the selection
    /// clock. A gesture stamped 499 ms ago passes and one stamped 500 ms ago fails, and a timestamp
    /// later than now also fails.
    /// </summary>
    private bool SelectionFresh(DeliverySelectionGesture gesture)
    {
        if (gesture is null || !gesture.Session.IsLatest(gesture) || gesture.RootWindow == 0
            || gesture.ProcessId <= 0 || gesture.PhysicalTimestamp <= 0)
        {
            return false;
        }

        var now = _selectionClock.GetTimestamp();
        return now >= gesture.PhysicalTimestamp
            && _selectionClock.GetElapsedTime(gesture.PhysicalTimestamp, now) < TimeSpan.FromMilliseconds(500);
    }

    /// <summary>
    /// An epoch change while the gesture is still fresh and the session running earns a retry;
    /// staleness or a stop does not.
    /// </summary>
    private bool RetryableEpochLoss(long epoch, DeliverySelectionGesture gesture)
    {
        if (!SelectionFresh(gesture))
            return false;
        lock (_gate)
            return !_stopped && _epoch != epoch;
    }

    /// <summary>
    /// Runs capture, read, subscribe, re-read and re-capture, re-checking the epoch and freshness
    /// between backend calls because each call can take time. The target must match the gesture's
    /// window and process exactly and, on a retry, must equal the pinned target.
    /// </summary>
    private NativeFocusCapture? PollSelectionCore(
        DeliverySelectionGesture gesture,
        long epoch,
        NativeFocusObservationLease lease,
        NativeFocusSelectionRetryPin? requiredPin,
        out NativeFocusSelectionRetryPin? retryPin,
        Func<bool>? retryStillAllowed,
        ref bool succeeded)
    {
        retryPin = null;
        NativeActiveFieldTarget targetObservation;
        var capture = backend.CaptureTarget();
        // Rejects a missing target, non-positive handles, ids or creation ticks, a window or
        // process other than the gesture's, and on a retry any target that differs from the pin.
        if (!capture.HasValue
            || capture.Value.WindowHandle <= 0
            || capture.Value.ProcessId <= 0
            || capture.Value.ProcessCreationTicks <= 0
            || capture.Value.WindowHandle != gesture.RootWindow
            || capture.Value.ProcessId != gesture.ProcessId
            || requiredPin is not null && capture.Value != requiredPin.Value.Target)
        {
            retryPin = null;
            return null;
        }

        targetObservation = capture.Value;
        if (requiredPin is not null && retryStillAllowed?.Invoke() != true)
        {
            retryPin = null;
            return null;
        }

        // An epoch lost at this point puts only the target in the pin, because no identity has
        // been read yet.
        if (!IsCurrent(epoch))
        {
            // Pins are issued only on a first attempt, so a pinned retry that loses the epoch
            // again ends without a new pin.
            if (requiredPin is null && RetryableEpochLoss(epoch, gesture))
            {
                retryPin = new NativeFocusSelectionRetryPin(
                    targetObservation,
                    null,
                    NativeFocusSelectionRetryCause.EpochLostAfterTarget);
            }
            return null;
        }

        var firstIdentity = Read(targetObservation);
        if (!MatchesTarget(firstIdentity, targetObservation)
            || requiredPin is not null && requiredPin.Value.FirstIdentity is { } firstIdentityToken
                && !firstIdentityToken.Matches(firstIdentity))
        {
            retryPin = null;
            return null;
        }

        if (requiredPin is not null && retryStillAllowed?.Invoke() != true)
        {
            retryPin = null;
            return null;
        }
        if (!SelectionFresh(gesture))
        {
            return null;
        }
        if (!IsCurrent(epoch))
        {
            if (requiredPin is null && RetryableEpochLoss(epoch, gesture))
            {
                retryPin = new NativeFocusSelectionRetryPin(
                    targetObservation,
                    firstIdentity,
                    NativeFocusSelectionRetryCause.EpochLostAfterIdentity);
            }
            return null;
        }
        // For a pointer release, the click point must fall inside the field; a backend without
        // point testing cannot confirm this, so the gesture is rejected.
        if (gesture.Kind == DeliverySelectionGestureKind.PointerRelease
            && (backend is not INativeFocusSelectionBackend pointBackend
                || !pointBackend.PointBelongsToField(targetObservation, firstIdentity, gesture.X, gesture.Y)))
        {
            retryPin = null;
            return null;
        }
        if (!SelectionFresh(gesture))
        {
            return null;
        }
        if (!IsCurrent(epoch))
        {
            if (requiredPin is null && RetryableEpochLoss(epoch, gesture))
            {
                retryPin = new NativeFocusSelectionRetryPin(
                    targetObservation,
                    firstIdentity,
                    NativeFocusSelectionRetryCause.EpochLostAfterIdentity);
            }
            return null;
        }

        // A new token per subscription lets the document callback tell whether it still belongs to
        // the current subscription.
        var subscriptionToken = new object();
        bool subscriptionInstalled;
        lock (_gate)
        {
            subscriptionInstalled = IsCurrentLocked(epoch);
            if (subscriptionInstalled)
            {
                _subscriptionToken = subscriptionToken;
            }
        }
        if (!subscriptionInstalled)
        {
            if (requiredPin is null && RetryableEpochLoss(epoch, gesture))
            {
                retryPin = new NativeFocusSelectionRetryPin(
                    targetObservation,
                    firstIdentity,
                    NativeFocusSelectionRetryCause.EpochLostAfterIdentity);
            }
            return null;
        }

        if (requiredPin is not null && retryStillAllowed?.Invoke() != true)
        {
            retryPin = null;
            return null;
        }
        // The subscription is stored before the epoch check, so a later retire still disposes it
        // if this pass is abandoned.
        _subscription = backend.SubscribeDocument(firstIdentity, () => InvalidateSubscription(subscriptionToken));
        if (_subscription is null || !IsCurrent(epoch))
        {
            return null;
        }

        // A second read after subscribing catches a change that landed between the first read and
        // the subscription taking effect.
        var secondIdentity = Read(targetObservation);
        if (!firstIdentity.Matches(secondIdentity))
        {
            return null;
        }

        // Comparing a second capture with the first voids the pass if focus moved to another
        // target during the reads.
        var finalTarget = backend.CaptureTarget();
        if (finalTarget != capture || !IsCurrent(epoch) || !SelectionFresh(gesture))
        {
            return null;
        }
        if (requiredPin is not null && retryStillAllowed?.Invoke() != true)
        {
            retryPin = null;
            return null;
        }
        // The point test repeats against the second identity, the one just re-read after
        // subscribing.
        if (gesture.Kind == DeliverySelectionGestureKind.PointerRelease
            && (backend is not INativeFocusSelectionBackend secondPointBackend
                || !secondPointBackend.PointBelongsToField(targetObservation, secondIdentity, gesture.X, gesture.Y)))
        {
            retryPin = null;
            return null;
        }

        // The final check and the commit share one lock hold, so no invalidation can slip between
        // them.
        lock (_gate)
        {
            if (!IsCurrentLocked(epoch) || !SelectionFresh(gesture))
            {
                retryPin = null;
                return null;
            }
            if (requiredPin is not null && retryStillAllowed?.Invoke() != true)
            {
                retryPin = null;
                return null;
            }
            if (!store.CompleteObservation(
                    lease,
                    firstIdentity,
                    identitySucceeded: true,
                    documentSucceeded: false,
                    selectionAvailable: true,
                    selectionComplete: false))
            {
                retryPin = null;
                return null;
            }
            // Caches the identity the store accepted, so later Poll calls can take the cheap
            // refresh path.
            _identity = firstIdentity;
            MarkFull();
            var selectionCapture = store.CaptureAtSelection(lease, firstIdentity, gesture);
            retryPin = null;
            // Only a non-null store capture counts as success; otherwise the caller's finally
            // block invalidates.
            succeeded = selectionCapture is not null;
            return selectionCapture;
        }
    }
    /// <summary>
    /// Requests a full identity read.
    /// </summary>
    internal void Poll() => Poll(full: true);

    /// <summary>
    /// Ignores calls while another poll runs or after Stop; the stopped check comes before
    /// CheckOwner, so a stopped session neither binds nor checks the thread.
    /// </summary>
    internal void Poll(bool full)
    {
        if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0)
        {
            return;
        }

        try
        {
            lock (_gate)
            {
                if (_stopped)
                {
                    return;
                }
            }

            CheckOwner();
            try
            {
                // As in PollSelection, only critical exceptions escape, and only after the session
                // is stopped.
                PollCore(full);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    Stop();
                    throw;
                }

                Invalidate();
            }
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    /// <summary>
    /// Runs a full observation when the cache is dirty or empty, and otherwise refreshes the cached
    /// identity under a refresh lease. A refresh re-reads the identity when full is requested,
    /// alwaysFull is set, no full read has happened, the clock went backwards or 850 ms have
    /// passed. With the last full read at 0 ms, a cheap poll at 900 ms becomes a document poll.
    /// </summary>
    private void PollCore(bool full)
    {
        long epoch;
        NativeFocusObservationLease? observationLease = null;
        NativeFocusRefreshLease? refreshLease = null;
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }

            epoch = _epoch;
            if (_dirty || _identity is null)
            {
                UiaPollStats.Poll(full ? UiaPollTrigger.ForegroundAll : UiaPollTrigger.ForegroundDirty);
                _dirty = false;
                observationLease = store.BeginObservation();
            }
            else
            {
                var now = _selectionClock.GetTimestamp();
                var scheduled = !_hasFull || now < _lastFull
                    || _selectionClock.GetElapsedTime(_lastFull, now) >= TimeSpan.FromMilliseconds(850);
                var withDocument = full || alwaysFull || scheduled;
                UiaPollStats.Poll(full ? UiaPollTrigger.ForegroundAll :
                    withDocument ? UiaPollTrigger.ForegroundDocument : UiaPollTrigger.ForegroundCheap);
                refreshLease = store.BeginRefresh();
                // Rebinds full so that Refresh re-reads whenever the schedule chose to, not only
                // when the caller asked.
                full = withDocument;
            }

            // A store that grants neither lease leaves the session dirty for the next attempt.
            if (observationLease is null && refreshLease is null)
            {
                InvalidateLocked();
                return;
            }
        }

        if (observationLease is not null)
        {
            // The old subscription and cached identity are dropped first, so a stale callback
            // cannot invalidate the new observation.
            if (!RetireSubscription() || !IsCurrent(epoch))
            {
                return;
            }

            Observe(epoch, observationLease);
            return;
        }

        Refresh(epoch, refreshLease!, full);
    }

    /// <summary>
    /// Follows the same capture, read, subscribe, re-read and re-capture chain as the selection
    /// path, without gesture checks. An epoch change at any step only abandons the pass, because
    /// the invalidation that bumped it also marked the session dirty. A missing target or an
    /// identity mismatch invalidates explicitly.
    /// </summary>
    private void Observe(long epoch, NativeFocusObservationLease lease)
    {
        var capture = backend.CaptureTarget();
        if (!IsCurrent(epoch))
        {
            return;
        }
        if (!capture.HasValue)
        {
            Invalidate();
            return;
        }

        var first = Read(capture.Value);
        if (!IsCurrent(epoch))
        {
            return;
        }
        if (!MatchesTarget(first, capture.Value))
        {
            Invalidate();
            return;
        }

        var subscriptionToken = new object();
        lock (_gate)
        {
            if (!IsCurrentLocked(epoch))
            {
                return;
            }
            _subscriptionToken = subscriptionToken;
        }

        _subscription = backend.SubscribeDocument(first, () => InvalidateSubscription(subscriptionToken));
        if (_subscription is null)
        {
            Invalidate();
            return;
        }

        if (!IsCurrent(epoch))
        {
            return;
        }

        var second = Read(capture.Value);
        if (!IsCurrent(epoch))
        {
            return;
        }
        // The null-forgiving operator is backed by MatchesTarget having already rejected a null
        // first read.
        if (!first!.Matches(second) || backend.CaptureTarget() != capture)
        {
            Invalidate();
            return;
        }

        lock (_gate)
        {
            if (!IsCurrentLocked(epoch))
            {
                return;
            }
            // A rejected commit invalidates, so the next Poll retries the full observation.
            if (store.CompleteObservation(
                    lease,
                    first,
                    identitySucceeded: true,
                    documentSucceeded: false,
                    selectionAvailable: true,
                    selectionComplete: false))
            {
                _identity = first;
                MarkFull();
            }
            else
            {
                InvalidateLocked();
            }
        }
    }

    /// <summary>
    /// Requires the cached identity to still match the current target. A full refresh also re-reads
    /// the identity, and needs the same identity and an unchanged target before renewing the
    /// store's lease.
    /// </summary>
    private void Refresh(long epoch, NativeFocusRefreshLease lease, bool full)
    {
        var capture = backend.CaptureTarget();
        if (!IsCurrent(epoch))
        {
            return;
        }
        if (!capture.HasValue || !MatchesTarget(_identity, capture.Value))
        {
            Invalidate();
            return;
        }

        // Non-null here because MatchesTarget rejects a null identity.
        var identity = _identity!;
        if (full)
        {
            identity = Read(capture.Value);
            if (!IsCurrent(epoch))
            {
                return;
            }
            if (!_identity!.Matches(identity) || backend.CaptureTarget() != capture)
            {
                Invalidate();
                return;
            }
        }

        lock (_gate)
        {
            if (!IsCurrentLocked(epoch))
            {
                return;
            }

            if (!store.CompleteRefresh(
                    lease,
                    identity,
                    identitySucceeded: true,
                    documentSucceeded: false,
                    selectionAvailable: true,
                    selectionComplete: false))
            {
                InvalidateLocked();
                return;
            }

            // Only a refresh that actually re-read the identity restarts the 850 ms schedule.
            if (full)
            {
                MarkFull();
            }
        }
    }

    /// <summary>
    /// Times every backend read, including one that throws, and reports the elapsed ticks to the
    /// poll statistics.
    /// </summary>
    private NativeFocusIdentity? Read(NativeActiveFieldTarget target)
    {
        var stopwatch = Stopwatch.GetTimestamp();
        try
        {
            return backend.Read(target);
        }
        finally
        {
            UiaPollStats.Read(Stopwatch.GetElapsedTime(stopwatch).Ticks);
        }
    }

    private void MarkFull()
    {
        _lastFull = _selectionClock.GetTimestamp();
        _hasFull = true;
    }

    internal void Invalidate()
    {
        lock (_gate)
        {
            InvalidateLocked();
        }
    }

    /// <summary>
    /// Document-change callback; a token that was cleared by a retire or Stop, or replaced by a
    /// newer subscription, turns a late call into a no-op.
    /// </summary>
    private void InvalidateSubscription(object token)
    {
        lock (_gate)
        {
            if (!_stopped && ReferenceEquals(_subscriptionToken, token))
            {
                InvalidateLocked();
            }
        }
    }

    /// <summary>
    /// Bumps the epoch, marks the session dirty and invalidates the store together, so in-flight
    /// passes lose validity at once.
    /// </summary>
    private void InvalidateLocked()
    {
        _epoch++;
        _dirty = true;
        store.Invalidate();
    }

    /// <summary>
    /// Stopping is one-way, since nothing clears _stopped, and clearing the token silences
    /// subscription callbacks.
    /// </summary>
    internal void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            _subscriptionToken = null;
            InvalidateLocked();
        }
    }

    /// <summary>
    /// Stops first, so the session ends stopped even if the owner-thread or in-progress-poll check
    /// then throws; the subscription is disposed only after both checks pass.
    /// </summary>
    public void Dispose()
    {
        Stop();
        if (_ownerThread != 0 && _ownerThread != Environment.CurrentManagedThreadId)
        {
            throw new InvalidOperationException("Dispose must run on the collection owner thread.");
        }

        if (Volatile.Read(ref _polling) != 0)
        {
            throw new InvalidOperationException("Dispose must follow the owner thread's completed Poll.");
        }
        RetireSubscription();
    }

    /// <summary>
    /// Detaches the subscription and clears the cached identity under the gate, then disposes
    /// outside the lock. Any dispose failure stops the session; a critical failure is rethrown and
    /// any other returns false.
    /// </summary>
    private bool RetireSubscription()
    {
        IDisposable? subscription;
        lock (_gate)
        {
            _subscriptionToken = null;
            subscription = _subscription;
            _subscription = null;
            _identity = null;
        }
        try
        {
            subscription?.Dispose();
            return true;
        }
        catch (Exception exception)
        {
            Stop();
            if (IsCritical(exception))
            {
                throw;
            }
            return false;
        }
    }

    private bool IsCurrent(long epoch)
    {
        lock (_gate)
        {
            return IsCurrentLocked(epoch);
        }
    }

    /// <summary>
    /// A stopped session never counts as current, whatever its epoch.
    /// </summary>
    private bool IsCurrentLocked(long epoch) => !_stopped && _epoch == epoch;

    /// <summary>
    /// Binds the session to the first thread that polls; any later poll from another thread throws.
    /// </summary>
    private void CheckOwner()
    {
        var current = Environment.CurrentManagedThreadId;
        if (_ownerThread == 0)
        {
            _ownerThread = current;
        }
        else if (_ownerThread != current)
        {
            throw new InvalidOperationException("Poll must run on the collection owner thread.");
        }
    }

    /// <summary>
    /// The identity must be valid and agree on window handle, process id and process creation
    /// ticks, so a different process reusing the same id does not match.
    /// </summary>
    private static bool MatchesTarget(NativeFocusIdentity? identity, NativeActiveFieldTarget target)
        => identity is not null
           && identity.IsValid
           && identity.WindowHandle == target.WindowHandle
           && identity.ProcessId == target.ProcessId
           && identity.ProcessCreationTicks == target.ProcessCreationTicks;

    /// <summary>
    /// Runtime-fatal exception types count as critical. Every inner exception of an
    /// AggregateException is checked, and any other exception's InnerException chain is followed,
    /// so a wrapped fatal failure still stops the session.
    /// </summary>
    private static bool IsCritical(Exception exception)
        => exception is OutOfMemoryException
           or StackOverflowException
           or AccessViolationException
           or AppDomainUnloadedException
           or BadImageFormatException
           or CannotUnloadAppDomainException
           || exception is AggregateException aggregate && aggregate.InnerExceptions.Any(IsCritical)
           || exception is not AggregateException && exception.InnerException is not null && IsCritical(exception.InnerException);
}
