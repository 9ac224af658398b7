namespace GalvaRa.Shell.Win;

/// <summary>
/// The latest native field identity the observer published, with its freshness, and the captures
/// handed out from it. A lease ties each observation or refresh to the epoch it started in, so an
/// invalidation in between makes its result count for nothing; each capture is consumed once.
/// </summary>
internal sealed class NativeFocusOwnershipStore(TimeSpan lifetime, TimeProvider clock) : IDisposable
{
    private readonly object _gate = new();
    private object? _lease;
    private NativeFocusIdentity? _published;
    private long _publishedAt;
    private NativeFocusCapture? _issued;
    private NativeFocusCapture? _consumed;
    private bool _disposed;

    internal NativeFocusObservationLease? BeginObservation()
    {
        lock (_gate)
        {
            if (_disposed) return null;
            var lease = new NativeFocusObservationLease();
            _lease = lease;
            return lease;
        }
    }

    /// <summary>A refresh needs a published identity to refresh.</summary>
    internal NativeFocusRefreshLease? BeginRefresh()
    {
        lock (_gate)
        {
            if (_disposed || _published is null) return null;
            var lease = new NativeFocusRefreshLease();
            _lease = lease;
            return lease;
        }
    }

    internal bool CompleteObservation(NativeFocusObservationLease lease, NativeFocusIdentity identity,
        bool identitySucceeded, bool documentSucceeded, bool selectionAvailable, bool selectionComplete)
    {
        lock (_gate)
        {
            if (!Owns(lease) || !identitySucceeded || !identity.IsValid) return Drop();
            if (!identity.Matches(_published)) _issued = null;
            _published = identity;
            _publishedAt = clock.GetTimestamp();
            return true;
        }
    }

    /// <summary>A refresh only renews the same identity; a different one means the field moved.</summary>
    internal bool CompleteRefresh(NativeFocusRefreshLease lease, NativeFocusIdentity identity,
        bool identitySucceeded, bool documentSucceeded, bool selectionAvailable, bool selectionComplete)
    {
        lock (_gate)
        {
            if (!Owns(lease) || !identitySucceeded || !identity.Matches(_published)) return Drop();
            _publishedAt = clock.GetTimestamp();
            return true;
        }
    }

    /// <summary>A capture for a user selection, valid only while the observation that found it is current.</summary>
    internal NativeFocusCapture? CaptureAtSelection(NativeFocusObservationLease lease, NativeFocusIdentity identity,
        DeliverySelectionGesture gesture)
    {
        lock (_gate)
        {
            if (!Owns(lease) || !identity.Matches(_published)) return null;
            _issued = new NativeFocusCapture(identity, gesture.PhysicalTimestamp)
            {
                Origin = NativeFocusCaptureOrigin.UserSelection,
                SelectionRevision = gesture.Revision,
            };
            return _issued;
        }
    }

    /// <summary>The published identity, while fresh and still the capture's field.</summary>
    internal NativeFocusIdentity? ReadCurrentIdentity(NativeFocusCapture capture)
    {
        lock (_gate)
        {
            return !_disposed && Fresh() && capture.Identity.Matches(_published) ? _published : null;
        }
    }

    /// <summary>Consumes the capture once, when the live field is still the captured one.</summary>
    internal bool Consume(NativeFocusCapture capture, NativeFocusIdentity? currentIdentity)
    {
        lock (_gate)
        {
            if (_disposed || ReferenceEquals(_consumed, capture) || !capture.Identity.Matches(currentIdentity)
                || !capture.Identity.Matches(_published) || !Fresh())
                return false;
            _consumed = capture;
            if (ReferenceEquals(_issued, capture)) _issued = null;
            return true;
        }
    }

    internal bool IsCurrentAfterConsume(NativeFocusCapture capture, NativeFocusIdentity? currentIdentity)
    {
        lock (_gate)
        {
            return !_disposed && ReferenceEquals(_consumed, capture) && capture.Identity.Matches(currentIdentity)
                && capture.Identity.Matches(_published);
        }
    }

    internal void Invalidate()
    {
        lock (_gate) Drop();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            Drop();
        }
    }

    private bool Owns(object lease) => !_disposed && ReferenceEquals(_lease, lease);

    private bool Fresh() => _published is not null && clock.GetElapsedTime(_publishedAt) <= lifetime;

    private bool Drop()
    {
        _lease = null;
        _published = null;
        _issued = null;
        return false;
    }
}
