/*
 * Decides whether an overlay runs, then drives it through a fixed lifecycle. Prepare returns an
 * inactive runtime when the lease is inactive or the security fuse is already open; otherwise it
 * returns a Prepared runtime bound to the calling thread. TryAttach asks the factory for an owner
 * and relays that owner's first-render event, moving the runtime to Attached. Any failure opens
 * the fuse and faults the runtime. Once attached, each Try method forwards to the owner only on
 * the owner thread and only while the fuse is closed. An exception opens the fuse and returns
 * false, and critical exceptions are rethrown. Dispose moves the runtime to Disposed and releases
 * either the owner or the unused mailbox.
 */
namespace GalvaRa.Shell.Win;

internal static class ProductionOverlayComposition
{
    internal static ProductionOverlayRuntime Prepare(
        IOverlayActivationLease lease,
        IProductionOverlayControllerFactory factory,
        OverlaySecurityFuse? securityFuse = null)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(factory);
        // Without an explicit fuse, the process-wide one is used, so a failure in one runtime also
        // blocks later Prepare calls.
        OverlaySecurityFuse effectiveSecurityFuse = securityFuse ?? OverlaySecurityFuse.ProcessWide;
        // Example: an active lease with a closed fuse gives a Prepared runtime. An inactive lease
        // gives Inactive whatever the fuse state.
        return !lease.IsActive || effectiveSecurityFuse.IsOpen
            ? ProductionOverlayRuntime.Inactive
            : ProductionOverlayRuntime.Prepare(factory, effectiveSecurityFuse);
    }
}

internal sealed class ProductionOverlayRuntime : IDisposable
{
    /// <summary>
    /// The thread that called Prepare. Every mutating call must come from this thread.
    /// </summary>
    private readonly int _ownerThreadId;
    private readonly IProductionOverlayControllerFactory? _factory;
    private readonly OverlaySecurityFuse? _securityFuse;
    private OverlayMetricMailbox? _mailbox;
    private IProductionOverlayOwner? _owner;
    private RuntimeState _state;
    private Action<OverlayRenderReceipt>? _firstRendered;

    /// <summary>
    /// An inactive runtime has no factory, fuse or mailbox. The state checks that open every method
    /// keep those fields from being dereferenced.
    /// </summary>
    internal static ProductionOverlayRuntime Inactive => new();
    private ProductionOverlayRuntime() => _state = RuntimeState.Inactive;

    private ProductionOverlayRuntime(
        IProductionOverlayControllerFactory factory,
        OverlaySecurityFuse securityFuse)
    {
        _ownerThreadId = Environment.CurrentManagedThreadId;
        _factory = factory;
        _securityFuse = securityFuse;
        _mailbox = new OverlayMetricMailbox();
        _state = RuntimeState.Prepared;
    }

    internal static ProductionOverlayRuntime Prepare(
        IProductionOverlayControllerFactory factory,
        OverlaySecurityFuse securityFuse)
        => new(factory, securityFuse);

    internal bool IsActive => _state is RuntimeState.Prepared or RuntimeState.Attached;
    /// <summary>
    /// Returns null unless the runtime is Prepared or Attached, so consumers cannot use a mailbox
    /// that has been disposed.
    /// </summary>
    internal OverlayMetricMailbox? Metrics => IsActive ? _mailbox : null;
    internal event Action<OverlayRenderReceipt>? FirstRendered
    {
        add => _firstRendered += value;
        remove => _firstRendered -= value;
    }

    internal bool TryAttach(
        IDictationOverlayLifecycleSource lifecycle,
        IOverlayPendingProjectionSource pending)
    {
        // This check runs before the thread check, so an unusable runtime returns false from any
        // thread without opening the fuse.
        if (_state is RuntimeState.Inactive or RuntimeState.Faulted or RuntimeState.Disposed)
            return false;
        EnsureOwnerThread();
        // A second attach is refused; the existing owner stays in place.
        if (_state == RuntimeState.Attached)
            return false;
        // If the fuse opened after Prepare, the runtime faults and disposes its mailbox instead of
        // building an owner.
        if (_securityFuse!.IsOpen)
        {
            FaultPreparedRuntime();
            return false;
        }
        try
        {
            ArgumentNullException.ThrowIfNull(lifecycle);
            ArgumentNullException.ThrowIfNull(pending);
            // A factory that returns null is treated like a thrown failure: the fuse opens and the
            // runtime faults.
            IProductionOverlayOwner owner = _factory!.Create(
                    lifecycle,
                    pending,
                    _mailbox!,
                    _securityFuse)
                ?? throw new InvalidOperationException("OVERLAY_FACTORY_RETURNED_NULL");
            // The runtime subscribes its own private relay, not the caller's delegate. Handlers
            // added to FirstRendered before or after attaching are therefore reached through the
            // same subscription.
            owner.FirstRendered += ForwardFirstRendered;
            _owner = owner;
            _state = RuntimeState.Attached;
            return true;
        }
        catch (Exception exception)
        {
            // The fuse opens and the runtime faults before any rethrow, so the state stays
            // consistent even when a critical exception escapes.
            _securityFuse!.Open(exception, nameof(TryAttach));
            FaultPreparedRuntime();
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
                throw;
            return false;
        }
    }

    internal bool TryAcknowledgeStart(OverlayStartAcknowledgement acknowledgement)
    {
        // After a forwarded call has thrown, the state stays Attached, but the open fuse makes
        // every later forwarded call return false.
        if (_state != RuntimeState.Attached)
            return false;
        EnsureOwnerThread();
        if (_securityFuse!.IsOpen)
            return false;
        try
        {
            return _owner!.TryAcknowledgeStart(acknowledgement);
        }
        catch (Exception exception)
        {
            _securityFuse!.Open(exception, nameof(TryAcknowledgeStart));
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
                throw;
            return false;
        }
    }

    internal bool TryShowNotice(
        DictationOverlayNoticeReason reason,
        long acceptedTimestamp)
    {
        if (_state != RuntimeState.Attached)
            return false;
        EnsureOwnerThread();
        if (_securityFuse!.IsOpen)
            return false;
        try
        {
            return _owner!.TryShowNotice(reason, acceptedTimestamp);
        }
        catch (Exception exception)
        {
            _securityFuse!.Open(exception, nameof(TryShowNotice));
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
                throw;
            return false;
        }
    }

    internal bool TryShowTarget(OverlayTarget target)
    {
        if (_state != RuntimeState.Attached)
            return false;
        EnsureOwnerThread();
        if (_securityFuse!.IsOpen)
            return false;
        try
        {
            return _owner!.TryShowTarget(target);
        }
        catch (Exception exception)
        {
            _securityFuse!.Open(exception, nameof(TryShowTarget));
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
                throw;
            return false;
        }
    }

    internal bool TryNudge()
    {
        // Unlike the other forwarding methods, a call from another thread simply returns false; it
        // neither opens the fuse nor throws.
        if (_state != RuntimeState.Attached || Environment.CurrentManagedThreadId != _ownerThreadId)
            return false;
        if (_securityFuse!.IsOpen)
            return false;
        try
        {
            return _owner!.TryNudge();
        }
        catch (Exception exception)
        {
            _securityFuse!.Open(exception, nameof(TryNudge));
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
                throw;
            return false;
        }
    }

    internal bool ShowsNotice(DictationOverlayNoticeReason reason)
    {
        IProductionOverlayOwner? owner;
        // This path makes no thread check and reads the owner with Volatile.Read. A missing owner,
        // or a fuse that is open or absent, gives false.
        if (_state != RuntimeState.Attached || _securityFuse is not { IsOpen: false } ||
            (owner = Volatile.Read(ref _owner)) is null)
            return false;
        // A non-critical failure here returns false without opening the fuse, so a failed query
        // does not disable the overlay.
        try { return owner.ShowsNotice(reason); }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { return false; }
    }

    internal bool TryEndNotice(DictationOverlayNoticeReason reason)
    {
        if (_state != RuntimeState.Attached)
            return false;
        EnsureOwnerThread();
        if (_securityFuse!.IsOpen)
            return false;
        try
        {
            return _owner!.TryEndNotice(reason);
        }
        catch (Exception exception)
        {
            _securityFuse!.Open(exception, nameof(TryEndNotice));
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
                throw;
            return false;
        }
    }

    internal bool TryAcknowledgeStop(GalvaRa.Core.DictationGeneration generation, long acceptedTimestamp)
    {
        if (_state != RuntimeState.Attached)
            return false;
        EnsureOwnerThread();
        if (_securityFuse!.IsOpen)
            return false;
        try
        {
            return _owner!.TryAcknowledgeStop(generation, acceptedTimestamp);
        }
        catch (Exception exception)
        {
            _securityFuse!.Open(exception, nameof(TryAcknowledgeStop));
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
                throw;
            return false;
        }
    }

    internal bool TryWithdrawCancel(GalvaRa.Core.DictationGeneration generation, long nowTimestamp)
    {
        if (_state != RuntimeState.Attached)
            return false;
        EnsureOwnerThread();
        if (_securityFuse!.IsOpen)
            return false;
        try
        {
            return _owner!.TryWithdrawCancel(generation, nowTimestamp);
        }
        catch (Exception exception)
        {
            _securityFuse!.Open(exception, nameof(TryWithdrawCancel));
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
                throw;
            return false;
        }
    }

    internal bool TryAcknowledgeCancel(GalvaRa.Core.DictationGeneration generation, long acceptedTimestamp)
    {
        if (_state != RuntimeState.Attached)
            return false;
        EnsureOwnerThread();
        if (_securityFuse!.IsOpen)
            return false;
        try
        {
            return _owner!.TryAcknowledgeCancel(generation, acceptedTimestamp);
        }
        catch (Exception exception)
        {
            _securityFuse!.Open(exception, nameof(TryAcknowledgeCancel));
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
                throw;
            return false;
        }
    }

    internal bool TryQueueNotice(
        DictationOverlayNoticeReason reason,
        long nowTimestamp,
        Action? shown = null)
    {
        if (_state != RuntimeState.Attached)
            return false;
        EnsureOwnerThread();
        if (_securityFuse!.IsOpen)
            return false;
        try
        {
            // A null callback selects the overload that takes no callback.
            return shown is null
                ? _owner!.TryQueueNotice(reason, nowTimestamp)
                : _owner!.TryQueueNotice(reason, nowTimestamp, shown);
        }
        catch (Exception exception)
        {
            _securityFuse!.Open(exception, nameof(TryQueueNotice));
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
                throw;
            return false;
        }
    }

    public void Dispose()
    {
        // An inactive runtime owns nothing. A second Dispose finds Disposed and returns at once.
        if (_state is RuntimeState.Inactive or RuntimeState.Disposed)
            return;
        EnsureOwnerThread();
        RuntimeState previous = _state;
        // The state is set before cleanup, so a cleanup failure still leaves the runtime disposed.
        _state = RuntimeState.Disposed;
        // The owner and mailbox fields are cleared first, so no other path can reach them during
        // teardown.
        IProductionOverlayOwner? owner = Interlocked.Exchange(ref _owner, null);
        OverlayMetricMailbox? mailbox = Interlocked.Exchange(ref _mailbox, null);
        try
        {
            if (owner is not null)
            {
                owner.FirstRendered -= ForwardFirstRendered;
                owner.Dispose();
            }
            else if (previous is RuntimeState.Prepared or RuntimeState.Faulted)
            {
                // Without an owner, only a Prepared runtime still holds its mailbox. A faulted
                // runtime has already cleared it, so the null-conditional call makes it a no-op.
                mailbox?.Dispose();
            }
        }
        catch
        {
            // Any teardown failure opens the fuse, with no exception attached, and is rethrown.
            _securityFuse?.Open(null, nameof(Dispose));
            throw;
        }
    }

    /// <summary>
    /// Relays the owner's first render to whoever subscribed on this runtime at the time it fires.
    /// </summary>
    private void ForwardFirstRendered(OverlayRenderReceipt receipt)
        => _firstRendered?.Invoke(receipt);

    private void EnsureOwnerThread()
    {
        if (Environment.CurrentManagedThreadId == _ownerThreadId)
            return;
        // A call from the wrong thread opens the fuse before throwing, which disables every later
        // call on this runtime.
        _securityFuse!.Open(null, nameof(EnsureOwnerThread));
        throw new InvalidOperationException("OVERLAY_COMPOSITION_REQUIRES_OWNER_THREAD");
    }

    private void FaultPreparedRuntime()
    {
        if (_state != RuntimeState.Prepared)
        {
            _state = RuntimeState.Faulted;
            return;
        }
        _state = RuntimeState.Faulted;
        // Only a Prepared runtime still holds an unused mailbox, so only that case disposes it
        // here.
        Interlocked.Exchange(ref _mailbox, null)?.Dispose();
    }

    /// <summary>
    /// Legal moves are Prepared to Attached, Prepared to Faulted, and Prepared, Attached or Faulted
    /// to Disposed. Inactive never changes.
    /// </summary>
    private enum RuntimeState
    {
        Inactive,
        Prepared,
        Attached,
        Faulted,
        Disposed
    }
}
