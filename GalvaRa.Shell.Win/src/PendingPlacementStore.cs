/*
 * Keeps a lock-guarded, ordered list of pending placement items, newest held item last, capped at
 * 32 rows of which at most 5 may be clipboard-only backups. Most mutations compute the next
 * overlay revision first, snapshot the list, change it, save it through the optional persistence,
 * and restore the snapshot when the save status is not a durable success. They then bump the
 * revision and publish a fresh overlay projection with a volatile write, so
 * CaptureOverlayProjection reads it without the lock. A failed initial load is sticky: saves are
 * skipped until FlushForExit reloads and merges the file.
 */
namespace GalvaRa.Shell.Win;

internal sealed class PendingPlacementStore : IPendingPlacementStore, IOverlayPendingProjectionSource
{
    private const int MaxClipboardBackups = 5;
    /// <summary>
    /// Hard cap on stored rows; HasDispatchRoom, MakeRoomWithHistoryCopies and
    /// TrimClipboardBackupsLocked all measure against it.
    /// </summary>
    private const int MaxPersistedItems = 32;
    private readonly IPendingPlacementPersistence? _persistence;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly TimeSpan _timeToLive;
    private readonly object _sync = new();
    private readonly List<PendingPlacementItem> _ordered = [];
    /// <summary>
    /// Set when the initial or retried load failed; while it is non-null, PersistLocked returns it
    /// instead of saving, so memory never overwrites a file that could not be read.
    /// </summary>
    private PendingPersistenceStatus? _loadFailure;
    /// <summary>
    /// Identity of the published overlay projection; no-op calls return before raising it.
    /// </summary>
    private long _overlayRevision;
    private long _clearFailures;
    private DictationOverlayPendingProjection _overlayProjection;

    /// <summary>
    /// Counts Clear calls whose save failed and whose removal was rolled back.
    /// </summary>
    internal long ClearFailures => Interlocked.Read(ref _clearFailures);

    public PendingPlacementStore(
        IPendingPlacementPersistence? persistence = null,
        Func<DateTimeOffset>? utcNow = null,
        TimeSpan? timeToLive = null)
    {
        _persistence = persistence;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _timeToLive = timeToLive ?? TimeSpan.FromHours(24);
        // A row lives at most 24 hours; zero, negative or longer lifetimes are rejected.
        if (_timeToLive <= TimeSpan.Zero || _timeToLive > TimeSpan.FromHours(24))
            throw new ArgumentOutOfRangeException(nameof(timeToLive));
        // LoadPersisted runs before the object is visible to other threads, which is why it
        // changes _ordered without taking _sync.
        LastPersistenceStatus = persistence is null
            ? PendingPersistenceStatus.NotConfigured
            : LoadPersisted(persistence);
        // Revision 0 marks a store without persistence; a configured store starts at 1 after its
        // load.
        _overlayRevision = persistence is null ? 0 : 1;
        _overlayProjection = BuildOverlayProjectionLocked();
    }

    public PendingPersistenceStatus LastPersistenceStatus { get; private set; }

    internal RecentDictationHistory? CapacityHistory { get; set; }
    internal ITextPlacementService? CapacityFallback { get; set; }

    /// <summary>
    /// Returns true when a hold for this correlation will fit; otherwise lets CapacityHistory try
    /// to free rows through this store and checks again. With no CapacityHistory the second check
    /// sees the same state.
    /// </summary>
    internal bool PrepareForDispatch(Guid correlationId)
    {
        if (HasDispatchRoom(correlationId)) return true;
        CapacityHistory?.MakeRecoveryRoom(this, correlationId);
        return HasDispatchRoom(correlationId);
    }

    private bool HasDispatchRoom(Guid correlationId)
    {
        lock (_sync)
        {
            // Room exists below the cap, when this correlation already has a row that Hold will
            // replace, or at exactly the cap when a backup exists to trim. Example: 32 rows with
            // one backup and a new id; Hold makes 33 and the trim drops the backup, back to 32.
            return _ordered.Count < MaxPersistedItems
                || _ordered.Any(item => item.Request.CorrelationId == correlationId)
                || (_ordered.Count == MaxPersistedItems && _ordered.Any(item => item.IsClipboardOnlyBackup));
        }
    }

    /// <summary>
    /// Evicts the oldest rows by CreatedUtc whose delivered text is in durableTexts, skipping
    /// preserveCorrelationId, until the count is below 32 or no such row is left.
    /// </summary>
    internal void MakeRoomWithHistoryCopies(IReadOnlySet<string> durableTexts, Guid preserveCorrelationId)
    {
        lock (_sync)
        {
            var snapshot = _ordered.ToArray();
            while (_ordered.Count >= MaxPersistedItems)
            {
                var candidate = _ordered
                    .Where(item => item.Request.CorrelationId != preserveCorrelationId
                        && durableTexts.Contains(item.EffectiveDeliveryText))
                    .MinBy(item => item.CreatedUtc);
                if (candidate is null) break;
                _ordered.Remove(candidate);
            }

            // Eviction only shrinks the list, so an unchanged length means nothing was removed and
            // there is nothing to save or publish.
            if (_ordered.Count == snapshot.Length) return;
            // Computed before any change, so a revision overflow throws while the list is still
            // intact.
            var nextRevision = checked(_overlayRevision + 1);
            if (!IsDurableSuccess(PersistLocked())) RestoreLocked(snapshot);
            // Published even after a rollback, so the overlay picks up the new
            // LastPersistenceStatus.
            _overlayRevision = nextRevision;
            PublishOverlayProjectionLocked();
        }
    }

    internal void RemoveExpiredWithHistoryCopies(IReadOnlySet<string> durableTexts)
    {
        lock (_sync)
        {
            var now = _utcNow();
            var snapshot = _ordered.ToArray();
            // Only rows that are both expired and present in durableTexts go; expired rows without
            // a durable copy stay. Zero removals means no save and no revision bump.
            if (_ordered.RemoveAll(item => item.ExpiresUtc <= now && durableTexts.Contains(item.EffectiveDeliveryText)) == 0) return;
            var nextRevision = checked(_overlayRevision + 1);
            if (!IsDurableSuccess(PersistLocked())) RestoreLocked(snapshot);
            _overlayRevision = nextRevision;
            PublishOverlayProjectionLocked();
        }
    }

    public CorrectionRecoveryOutcome SaveCorrection(Guid generationId, string expectedText, string correctedText)
    {
        // A blank generation id or a whitespace-only correction is refused before the lock is
        // taken.
        if (generationId == Guid.Empty || string.IsNullOrWhiteSpace(correctedText)) return CorrectionRecoveryOutcome.Conflict;
        lock (_sync)
        {
            var index = _ordered.FindIndex(item => item.Request.CorrelationId == generationId);
            // Only clipboard-only backups accept corrections; a missing or unresolved row reports
            // NotBackedUp.
            if (index < 0 || !_ordered[index].IsClipboardOnlyBackup) return CorrectionRecoveryOutcome.NotBackedUp;
            var current = _ordered[index];
            // A clipboard-only backup keeps an optional correction, so the row's effective delivered text is the
            // correction when one exists, else the original delivery. The concurrency check compares the text being
            // replaced, not just the original delivery: a lost-correction retry sends the already-saved correction as
            // expectedText, and comparing only DeliveryText would report that idempotent retry as a conflict.
            if (!string.Equals(current.EffectiveDeliveryText, expectedText, StringComparison.Ordinal)) return CorrectionRecoveryOutcome.Conflict;
            var nextRevision = checked(_overlayRevision + 1);
            // The corrected row stays in memory whatever the save returns; there is no snapshot
            // rollback here.
            _ordered[index] = current with { CorrectedText = correctedText };
            var status = PersistLocked();
            _overlayRevision = nextRevision;
            PublishOverlayProjectionLocked();
            // Success maps to Saved, the other durable statuses to SavedNeedsRetry, and anything
            // else to SaveFailed.
            return status == PendingPersistenceStatus.Success
                ? CorrectionRecoveryOutcome.Saved
                : IsDurableSuccess(status) ? CorrectionRecoveryOutcome.SavedNeedsRetry : CorrectionRecoveryOutcome.SaveFailed;
        }
    }

    public PlacementRequest? Latest
    {
        // Hold appends at the end, so the last element is the most recently held row.
        get { lock (_sync) return _ordered.Count == 0 ? null : _ordered[^1].Request; }
    }

    public PendingPlacementItem? LatestItem
    {
        get { lock (_sync) return _ordered.Count == 0 ? null : _ordered[^1]; }
    }

    public IReadOnlyList<PendingPlacementItem> Items
    {
        // Returns a copy so callers can enumerate it without holding the lock.
        get { lock (_sync) return _ordered.ToArray(); }
    }

    public PendingPlacementItem? LatestUnresolvedItem
    {
        // Skips clipboard-only backups, which the overlay count also leaves out.
        get { lock (_sync) return _ordered.LastOrDefault(item => !item.IsClipboardOnlyBackup); }
    }

    public int Count
    {
        get { lock (_sync) return _ordered.Count; }
    }

    /// <summary>
    /// Lock-free read of the last projection published under the lock.
    /// </summary>
    public DictationOverlayPendingProjection CaptureOverlayProjection() => Volatile.Read(ref _overlayProjection);

    public PendingPersistenceStatus FlushForExit()
    {
        lock (_sync)
        {
            var nextRevision = checked(_overlayRevision + 1);
            // Merges a file that failed to load earlier; the snapshot is taken after this step, so
            // a failed save keeps the merged rows.
            RetryFailedLoadLocked();
            var snapshot = _ordered.ToArray();
            // No correlation is preserved here, so any backup may be trimmed.
            TrimClipboardBackupsLocked();
            var status = PersistLocked();
            if (!IsDurableSuccess(status)) RestoreLocked(snapshot);
            _overlayRevision = nextRevision;
            PublishOverlayProjectionLocked();
            return status;
        }
    }

    public void Hold(PlacementRequest request, PlacementOutcome outcome)
    {
        lock (_sync)
        {
            var nextRevision = checked(_overlayRevision + 1);
            // Re-holding an existing correlation keeps its original creation and expiry times but
            // moves the row to the end.
            var existingIndex = _ordered.FindIndex(item => item.Request.CorrelationId == request.CorrelationId);
            DateTimeOffset createdUtc, expiresUtc;
            if (existingIndex >= 0)
            {
                createdUtc = _ordered[existingIndex].CreatedUtc;
                expiresUtc = _ordered[existingIndex].ExpiresUtc;
                _ordered.RemoveAt(existingIndex);
            }
            else
            {
                createdUtc = _utcNow();
                expiresUtc = createdUtc.Add(_timeToLive);
            }
            _ordered.Add(new PendingPlacementItem(request, outcome, createdUtc, expiresUtc));
            // The snapshot already includes the new row, so a failed save rolls back only the
            // trimming, not the hold.
            var snapshot = _ordered.ToArray();
            // The row just held is never trimmed, even when it is itself a backup.
            TrimClipboardBackupsLocked(request.CorrelationId);
            if (!IsDurableSuccess(PersistLocked())) RestoreLocked(snapshot);
            _overlayRevision = nextRevision;
            PublishOverlayProjectionLocked();
        }
    }

    public void Clear(Guid correlationId)
    {
        lock (_sync)
        {
            if (!_ordered.Any(item => item.Request.CorrelationId == correlationId))
                // A retry clear can race with cleanup that has already removed the durable row. Do
                // not bump the overlay identity or schedule another save for a no-op request.
                return;
            var nextRevision = checked(_overlayRevision + 1);
            var snapshot = _ordered.ToArray();
            if (_ordered.RemoveAll(item => item.Request.CorrelationId == correlationId) == 0)
                return;
            if (!IsDurableSuccess(PersistLocked()))
            {
                RestoreLocked(snapshot);
                Interlocked.Increment(ref _clearFailures);
            }
            _overlayRevision = nextRevision;
            PublishOverlayProjectionLocked();
        }
    }

    public PendingPersistenceStatus ClearAll()
    {
        lock (_sync)
        {
            // An empty store saves nothing and reports the previous status.
            if (_ordered.Count == 0) return LastPersistenceStatus;
            var nextRevision = checked(_overlayRevision + 1);
            var snapshot = _ordered.ToArray();
            _ordered.Clear();
            var status = PersistLocked();
            if (!IsDurableSuccess(status)) RestoreLocked(snapshot);
            _overlayRevision = nextRevision;
            PublishOverlayProjectionLocked();
            return status;
        }
    }

    public bool TryResolve(PendingPlacementItem expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        lock (_sync)
        {
            // Resolves only when expected equals the newest row; an older or stale item returns
            // false with no change and no revision bump.
            var index = _ordered.FindIndex(item => item == expected);
            if (index < 0 || index != _ordered.Count - 1) return false;
            var nextRevision = checked(_overlayRevision + 1);
            var snapshot = _ordered.ToArray();
            _ordered.RemoveAt(index);
            if (IsDurableSuccess(PersistLocked()))
            {
                _overlayRevision = nextRevision;
                PublishOverlayProjectionLocked();
                return true;
            }
            // On a failed save the row comes back and false is returned, but the revision still
            // moves so the overlay sees the new status.
            RestoreLocked(snapshot);
            _overlayRevision = nextRevision;
            PublishOverlayProjectionLocked();
            return false;
        }
    }

    /// <summary>
    /// A non-critical exception, or a Conflict, DecryptionFailed or IoFailure status, leaves the
    /// list empty and makes that status sticky. Otherwise the rows are added, trimmed to the caps,
    /// and rewritten when the loader asks for it or trimming removed rows; a failed rewrite
    /// restores the untrimmed rows without setting the sticky failure.
    /// </summary>
    private PendingPersistenceStatus LoadPersisted(IPendingPlacementPersistence persistence)
    {
        PendingPersistenceLoadResult loaded;
        try { loaded = persistence.Load(_utcNow()); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            _loadFailure = PendingPersistenceStatus.IoFailure;
            return PendingPersistenceStatus.IoFailure;
        }
        if (loaded.Status is PendingPersistenceStatus.Conflict or PendingPersistenceStatus.DecryptionFailed or PendingPersistenceStatus.IoFailure)
        {
            _loadFailure = loaded.Status;
            return loaded.Status;
        }

        _ordered.AddRange(loaded.Items);
        var snapshot = _ordered.ToArray();
        var trimmed = TrimClipboardBackupsLocked();
        if (loaded.RequiresRewrite | trimmed)
        {
            try
            {
                var status = persistence.Save(_ordered.ToArray());
                if (!IsDurableSuccess(status))
                {
                    RestoreLocked(snapshot);
                    return status;
                }
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
                RestoreLocked(snapshot);
                return PendingPersistenceStatus.IoFailure;
            }
        }
        // Returns the loader's own status, which can be a non-Success value such as CorruptSkipped
        // even though rows were kept.
        return loaded.Status;
    }

    private PendingPersistenceStatus PersistLocked()
    {
        // Sticky load failure: it is recorded as the last status and nothing is written.
        if (_loadFailure is { } failure) return LastPersistenceStatus = failure;
        // NotConfigured leaves LastPersistenceStatus as the constructor set it.
        if (_persistence is null) return PendingPersistenceStatus.NotConfigured;
        try { LastPersistenceStatus = _persistence.Save(_ordered.ToArray()); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            LastPersistenceStatus = PendingPersistenceStatus.IoFailure;
        }
        return LastPersistenceStatus;
    }

    /// <summary>
    /// Reloads after a sticky failure and clears it only when the file reads as Success,
    /// CorruptSkipped or LimitExceeded and no disk row shares a correlation id with memory.
    /// </summary>
    private void RetryFailedLoadLocked()
    {
        if (_loadFailure is null || _persistence is null) return;
        PendingPersistenceLoadResult loaded;
        try { loaded = _persistence.Load(_utcNow()); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            var failure = LastPersistenceStatus = PendingPersistenceStatus.IoFailure;
            _loadFailure = failure;
            return;
        }

        // A load failure must stay sticky until all rows can be enumerated and relationships
        // revalidated.
        if (loaded.Status != PendingPersistenceStatus.Success && loaded.Status is not (PendingPersistenceStatus.CorruptSkipped or PendingPersistenceStatus.LimitExceeded))
        {
            var failure = LastPersistenceStatus = loaded.Status;
            _loadFailure = failure;
            return;
        }

        // Never let stale memory overwrite an unreadable/disabled file, and never overwrite a
        // valid on-disk row just because its key is absent from this stale in-memory snapshot.
        if (loaded.Items.Any(disk => _ordered.Any(memory => memory.Request.CorrelationId == disk.Request.CorrelationId)))
        {
            var failure = LastPersistenceStatus = PendingPersistenceStatus.Conflict;
            _loadFailure = failure;
            return;
        }
        // Example: disk rows created at 10:00 and 10:05 plus a memory row at 10:02 merge as 10:00,
        // 10:02, 10:05. LastPersistenceStatus is left for the next PersistLocked to set.
        var merged = loaded.Items
            .Concat(_ordered)
            .OrderBy(item => item.CreatedUtc)
            .ToArray();
        RestoreLocked(merged);
        _loadFailure = null;
    }

    private void RestoreLocked(IEnumerable<PendingPlacementItem> snapshot)
    {
        _ordered.Clear();
        _ordered.AddRange(snapshot);
    }

    /// <summary>
    /// Removes backups from the front of the list, which are the oldest held, while there are more
    /// than 5 backups or more than 32 rows. Example: 7 backups among 20 rows drops the first two;
    /// 33 rows with 2 backups drops one. Returns whether any row went.
    /// </summary>
    private bool TrimClipboardBackupsLocked(Guid? preserveCorrelationId = null)
    {
        var backups = _ordered.Count(item => item.IsClipboardOnlyBackup);
        var changed = false;
        while (backups > MaxClipboardBackups || _ordered.Count > MaxPersistedItems)
        {
            var index = _ordered.FindIndex(item => item.IsClipboardOnlyBackup
                && (preserveCorrelationId is not { } id || item.Request.CorrelationId != id));
            // With no removable backup left the loop stops, even above the row cap, because
            // unresolved rows are never evicted here.
            if (index < 0) break;
            _ordered.RemoveAt(index);
            backups--;
            changed = true;
        }
        return changed;
    }

    private DictationOverlayPendingProjection BuildOverlayProjectionLocked()
    {
        // The overlay counts only unresolved rows and reports the status and certainty of the
        // newest of them.
        var visible = _ordered.Where(item => !item.IsClipboardOnlyBackup).ToArray();
        var latest = visible.Length == 0 ? null : visible[^1].Outcome;
        return new DictationOverlayPendingProjection(
            _overlayRevision,
            visible.Length,
            LastPersistenceStatus,
            latest?.Status,
            latest is null ? null : PlacementOutcomeSemantics.Certainty(latest));
    }

    private void PublishOverlayProjectionLocked() => Volatile.Write(ref _overlayProjection, BuildOverlayProjectionLocked());

    /// <summary>
    /// These three statuses count as success: callers keep the in-memory change. Any other status
    /// makes callers restore their snapshot.
    /// </summary>
    private static bool IsDurableSuccess(PendingPersistenceStatus status) =>
        status is PendingPersistenceStatus.Success or PendingPersistenceStatus.RenameConfirmationUnavailable or PendingPersistenceStatus.DirectoryFlushUnavailable;
}
