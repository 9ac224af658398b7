using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace GalvaRa.Shell.Win;

internal sealed class RecentDictationHistory : ICorrectionTextTarget
{
    public const int DefaultCapacity = 10;
    public const int LongCapacity = 10_000;
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromHours(24);
    public static readonly TimeSpan LongRetention = TimeSpan.FromDays(90);
    internal static readonly TimeSpan LockedRetry = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Equal to the default retention, so canceled entries outlive normal ones only when keeping
    /// has stretched the overall retention.
    /// </summary>
    internal static readonly TimeSpan CanceledRetention = DefaultRetention;
    private readonly TimeProvider _clock;
    private readonly int _capacity;
    private readonly TimeSpan _retention;
    private LinkedList<RecentDictationEntry> _entries = [];
    private Dictionary<Guid, StoredDictation> _stored = [];
    private Dictionary<Guid, long> _orders = [];
    private DiskChange? _diskChanges;
    private long _diskRevision;
    private long _nextOrder;
    private SortedSet<LinkedListNode<RecentDictationEntry>> _canceled = NewCanceledIndex();
    private readonly object _gate = new();
    private readonly Action<string>? _textJournal;
    private IPendingPlacementStore? _recovery;
    private DictationHistoryWriter? _writer;
    private bool _kept;
    private bool _storeDeferred;
    internal bool RestoreFirstEnabled { get; }

    /// <summary>
    /// Orders canceled nodes oldest first, so Min is the next to expire. Equal capture times fall
    /// back to the id, so two distinct nodes never compare equal and the set never drops one as a
    /// duplicate.
    /// </summary>
    private static SortedSet<LinkedListNode<RecentDictationEntry>> NewCanceledIndex() =>
        new(Comparer<LinkedListNode<RecentDictationEntry>>.Create(
            (a, b) =>
            {
                var byTime = a.Value.CapturedAt.CompareTo(b.Value.CapturedAt);
                return byTime == 0 ? a.Value.Id.CompareTo(b.Value.Id) : byTime;
            }));
    // Bumped on every observable change (including expiry pruning), so the
    // snapshot cache can never serve stale rows. Starts at 1: 0 means 'unset'.
    private long _version = 1;
    private HistoryReadState? _diskHeld;
    private DateTimeOffset _readAgainAt;
    private long _era;
    private (long Version, RecentDictationEntry[] Entries)? _snapshot;
    // True after a load that pruned or capped — the disk file then needs the
    // same trim, which one save does.
    private bool _trimmedOnLoad;
    internal long Version
    {
        get
        {
            lock (_gate)
            {
                PruneExpired(_clock.GetUtcNow());
                return _version;
            }
        }
    }

    private void Changed()
    {
        _version++;
        _snapshot = null;
    }

    // Set while the newest read could not be proven complete; null otherwise.
    internal HistoryReadState? DiskHeld
    {
        get { lock (_gate) return _diskHeld; }
    }

    public bool IsKept
    {
        get { lock (_gate) return _kept; }
    }

    public bool HasStore
    {
        get { lock (_gate) return _writer is not null; }
    }

    /// <summary>
    /// Keeping raises the bound to at least LongCapacity; a larger capacity given to the
    /// constructor is never lowered.
    /// </summary>
    private int Capacity => _kept ? Math.Max(_capacity, LongCapacity) : _capacity;

    /// <summary>
    /// Keeping can only lengthen retention; a constructor value above LongRetention stays as it is.
    /// </summary>
    private TimeSpan Retention => _kept && LongRetention > _retention ? LongRetention : _retention;

    internal void AttachStore(DictationHistoryFile file, bool keep)
        => AttachStore(file, keep ? KeepHistoryState.On : KeepHistoryState.Off);

    internal void AttachStore(DictationHistoryFile file, KeepHistoryState state)
    {
        ArgumentNullException.ThrowIfNull(file);
        lock (_gate)
        {
            if (_writer is not null) throw new InvalidOperationException("History store is already configured.");
            _writer = new DictationHistoryWriter(file);
            switch (state)
            {
                case KeepHistoryState.Off:
                    _kept = false;
                    _writer.OfferDelete();  // the explicit forgetting path from a previous kept run
                    break;
                case KeepHistoryState.Unknown:
                    // The choice could not be read, and deleting on that basis would destroy the
                    // words of someone who opted in. Defer: load nothing, rewrite nothing, answer
                    // no question from an empty list.
                    _kept = false;
                    _storeDeferred = true;
                    break;
                default:
                    _kept = true;
                    LoadFrom(_writer);
                    break;
            }
        }
    }

    private void LoadFrom(DictationHistoryWriter store, bool persistTrim = true)
    {
        var seen = new HashSet<Guid>(_entries.Select(entry => entry.Id));
        var stored = store.Load();  // one file read, shared with the recovery guard below
        // Copies are gathered only while no recovery store is attached, and only from a fully
        // loaded read; AttachRecovery consumes them and then clears them.
        _loadedRecoveryCopies.Clear();
        if (_recovery is null && store.LastRead == HistoryReadState.Loaded)
            foreach (var item in stored) _loadedRecoveryCopies.TryAdd(item.Id, item.Text);
        // Locked and Corrupt both mean words may exist that were not read; any other state clears
        // the hold.
        _diskHeld = store.LastRead is HistoryReadState.Locked or HistoryReadState.Corrupt
            ? store.LastRead
            : null;
        if (_diskHeld == HistoryReadState.Locked) _readAgainAt = _clock.GetUtcNow() + LockedRetry;
        var added = 0;
        // Newest-first order is checked, not trusted: an out-of-order file is sorted
        // before the entries and their orders are taken from it.
        var sorted = true;
        // One descending pass: for example, times 5, 3, 4 stop at index 2 and the file is sorted
        // before use.
        for (var i = 1; i < stored.Count; i++) if (stored[i - 1].At < stored[i].At) { sorted = false; break; }
        var stale = new Dictionary<Guid, StoredDictation>();
        IEnumerable<StoredDictation> ordered = sorted ? stored : stored.OrderByDescending(stored => stored.At);
        foreach (var item in ordered)
        {
            // Skips ids already in memory, so a reload never duplicates an entry that was added
            // before the file was read.
            if (!seen.Add(item.Id)) continue;
            _entries.AddLast(new RecentDictationEntry(
                item.Id, item.Text, item.At, DictationWordCount.Count(item.Text), null,
                item.Text, null, item.Text, DictationAutoStopReason.None, false, item.Unrecognized, item.FirstText, item.CorrectionPairs));
            added++;
        }

        // Orders follow the list as the user sees it, newest highest.
        var rank = _entries.Count;
        foreach (var entry in _entries)
        {
            _orders[entry.Id] = rank--;
            // Canceled entries never enter the disk root; they live only in memory.
            if (!entry.Canceled) stale[entry.Id] = Stored(entry);
        }
        _nextOrder = _entries.Count;
        _stored = stale;
        _diskChanges = null;
        _diskRevision++;
        if (added > 0) Changed();
        var before = _entries.Count;
        Trim(_clock.GetUtcNow());
        // Recorded before the save below, so a later caller can tell the load itself shrank the
        // list.
        _trimmedOnLoad = _entries.Count < before;
        // ...and the disk is then shrunk to match, so a trimmed copy does not come back
        // on the next launch — but never over a file whose read was held back.
        if (persistTrim && _trimmedOnLoad && _kept && !_diskHeld.HasValue
            && store.LastRead == HistoryReadState.Loaded)
            Persist();
    }

    // Disabled keeps forgetting: stored words are already on disk, so turning
    // the option off must delete that file, not pretend the words are private.
    internal void SetKeep(bool keep)
    {
        lock (_gate)
        {
            if (keep && !_kept)
            {
                // Only add from here on; what is already on disk never left the machine.
                var current = new Dictionary<Guid, StoredDictation>();
                foreach (var entry in _entries)
                    if (!entry.Canceled) current[entry.Id] = Stored(entry);
                _stored = current;
                _diskChanges = null;
                _diskRevision++;
            }
            _kept = keep;
            // A deferred history loads the moment the setting is known to be on.
            if (keep && _storeDeferred && _writer is not null) LoadFrom(_writer);
            _storeDeferred = false;
            if (!keep)  // forgetting also forgets which of these words survived a relaunch
            {
                _loadedRecoveryCopies.Clear();
                _diskHeld = null;
                // Bumping the era makes every RemovedDictation taken before this point refuse to
                // Restore.
                _era++;
                _stored = [];
                _diskChanges = null;
                _diskRevision++;
            }
            Trim(_clock.GetUtcNow());
            if (keep) Persist();
            else _writer?.OfferDelete();
        }
    }

    // User-chosen forgetting of one visible list: everything, memory and disk.
    internal void Forget()
    {
        lock (_gate)
        {
            _entries.Clear();
            _orders.Clear();
            _stored = [];
            _canceled.Clear();
            _diskChanges = null;
            _diskRevision++;
            _storeDeferred = false;  // forgetting an undecided list is still forgetting it
            _diskHeld = null;
            // Bumping the era stops any earlier delete from being undone into the emptied list.
            _era++;
            Changed();
            _writer?.OfferDelete();
        }
    }

    internal RemovedDictation? Remove(Guid id)
    {
        lock (_gate)
        {
            PruneExpired(_clock.GetUtcNow());
            for (var node = _entries.First; node is not null; node = node.Next)
            {
                if (node.Value.Id != id) continue;
                RemoveNode(node);
                Changed();
                // Canceled entries were never on disk, so removing one needs no save.
                if (!node.Value.Canceled) Persist();
                return new RemovedDictation(node.Value, _era);
            }
            return null;
        }
    }

    internal bool Restore(RemovedDictation removed)
    {
        ArgumentNullException.ThrowIfNull(removed);
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            PruneExpired(now);
            var entry = removed.Entry;
            // A reset, retention, or the same line already back means there is
            // nothing of this delete left to undo.
            if (removed.Era != _era || Expired(entry, now) || _entries.Any(e => e.Id == entry.Id)) return false;

            LinkedListNode<RecentDictationEntry>? before = _entries.First;
            while (before is not null && before.Value.CapturedAt >= entry.CapturedAt) before = before.Next;
            var node = before is null ? _entries.AddLast(entry) : _entries.AddBefore(before, entry);
            // The restored entry gets a fresh order, not the one it had before it was removed.
            Remember(node);
            Changed();
            Trim(now);
            // Trim can drop the restored entry straight away when the list is full and it is the
            // oldest; that counts as a failed restore.
            if (!_entries.Any(e => e.Id == entry.Id)) return false;
            if (!entry.Canceled) Persist();
            return true;
        }
    }

    internal bool Flush(TimeSpan wait)
    {
        DictationHistoryWriter? store;
        // The flush waits outside the gate: a pending save takes _gate itself, so waiting while
        // holding it could stall that save.
        lock (_gate) { PruneExpired(_clock.GetUtcNow()); store = _writer; }
        return store?.Flush(wait) ?? true;
    }

    private StoredDictation Stored(RecentDictationEntry entry) =>
        new(entry.Id, entry.Text, entry.CapturedAt, entry.Unrecognized, entry.FirstText, entry.CorrectionPairs)
        { Order = _orders.GetValueOrDefault(entry.Id) };

    private void Remember(LinkedListNode<RecentDictationEntry> node)
    {
        // A burst stamps equal times; a node behind an equal one means the users
        // order runs backward from it, so it continues below instead of jumping
        // to the top.
        _orders[node.Value.Id] = node.Previous is { } before && before.Value.CapturedAt == node.Value.CapturedAt
            ? _orders[before.Value.Id] - 1
            : ++_nextOrder;
        // Canceled entries are tracked for their shorter expiry and are never recorded as disk
        // changes.
        if (node.Value.Canceled) { _canceled.Add(node); return; }
        RecordChange(node.Value.Id, Stored(node.Value));
    }

    private void RecordChange(Guid id, StoredDictation? entry)
    {
        // While not kept, changes are not chained; SetKeep rebuilds the root from memory when
        // keeping is turned on.
        if (!_kept) return;
        // The chain is newest-first; each link points to the change made before it.
        _diskChanges = new DiskChange(id, entry, _diskChanges);
        _diskRevision++;
    }

    private void RemoveNode(LinkedListNode<RecentDictationEntry> node)
    {
        _entries.Remove(node);
        // The order is dropped with the entry, so Stored falls back to order 0 if the entry is
        // later saved without Remember.
        _orders.Remove(node.Value.Id);
        if (node.Value.Canceled) { _canceled.Remove(node); return; }
        RecordChange(node.Value.Id, null);
    }

    private void Persist()
    {
        if (!_kept || _writer is null) return;
        // After a locked read, the next save reads the file again, but only once a few
        // seconds have passed: another writer can hold the file for longer than one save.
        if (_diskHeld == HistoryReadState.Locked && _clock.GetUtcNow() >= _readAgainAt)
            LoadFrom(_writer);
        // Only an actual read ends the hold; until then the save must not overwrite the file.
        var mayWrite = !_diskHeld.HasValue;
        // Root, chain and revision are captured together under the gate; the save runs later on
        // the writer, off this lock.
        var root = _stored;
        var changes = _diskChanges;
        var revision = _diskRevision;
        _writer.Offer(() => {
            var bulk = root.ToDictionary(pair => pair.Key, pair => pair.Value);
            // Replays the changes oldest first, so a later edit or removal of the same id wins.
            foreach (var change in Chain(changes))
            {
                if (change.Entry is null) bulk.Remove(change.Id);
                else bulk[change.Id] = change.Entry;
            }
            var current = bulk;
            // Newest first; entries with the same time keep the user's order through Order,
            // highest first.
            var stale = current.Values.OrderByDescending(entry => entry.At).ThenByDescending(entry => entry.Order).ToArray();
            lock (_gate)
            {
                // An edit made since this snapshot was taken keeps its own changes;
                // only an unchanged revision adopts the result as the new root.
                if (revision == _diskRevision) { _stored = current; _diskChanges = null; }
            }
            return stale;
        }, mayWrite);
    }

    private static List<DiskChange> Chain(DiskChange? changes)
    {
        var stack = new Stack<DiskChange>();
        // Pushing while walking newest-to-oldest and then enumerating the stack yields oldest
        // first.
        for (var node = changes; node is not null; node = node.Previous) stack.Push(node);
        return [.. stack];
    }

    private sealed record DiskChange(Guid Id, StoredDictation? Entry, DiskChange? Previous);

    private void Trim(DateTimeOffset now)
    {
        // Oldest entries go first once the list is over its capacity.
        while (_entries.Count > Capacity) { RemoveNode(_entries.Last!); Changed(); }
        PruneExpired(now);
    }

    public CorrectionRecoveryOutcome RecoveryOutcome { get; private set; }

    internal void AttachRecovery(IPendingPlacementStore recovery)
    {
        lock (_gate)
        {
            if (_recovery is not null && !ReferenceEquals(_recovery, recovery))
                throw new InvalidOperationException("History recovery is already configured.");
            _recovery = recovery ?? throw new ArgumentNullException(nameof(recovery));
            if (recovery is PendingPlacementStore concrete)
                concrete.CapacityHistory = this;
            // Pruning here is allowed only when the list came from a fully read, kept file; a held
            // or deferred read could hide copies that the pending placements still need.
            if (_kept && _diskHeld is null && recovery is PendingPlacementStore store)
            {
                PruneExpired(_clock.GetUtcNow());
                // Only entries whose text still matches the copy loaded from disk count as complete.
                var complete = _entries
                    .Where(entry => !entry.Canceled && !entry.Unrecognized &&
                        _loadedRecoveryCopies.TryGetValue(entry.Id, out var loaded) &&
                        string.Equals(loaded, entry.Text, StringComparison.Ordinal))
                    .Select(entry => entry.Text)
                    .ToHashSet(StringComparer.Ordinal);
                store.RemoveExpiredWithHistoryCopies(complete);
            }
            // The loaded copies serve one attach only and never outlive it.
            _loadedRecoveryCopies.Clear();
        }
    }

    // Makes room in the pending placements from complete history copies. Only a fully
    // flushed file that was read without a hold can serve as that copy.
    internal void MakeRecoveryRoom(PendingPlacementStore pending, Guid correlationId)
    {
        DictationHistoryWriter? writer;
        lock (_gate)
        {
            if (!_kept || _diskHeld is not null) return;
            writer = _writer;
        }
        // Flushed outside the gate for the same reason as Flush; on timeout no room is made.
        if (writer is null || !writer.Flush(TimeSpan.FromSeconds(2))) return;
        lock (_gate)
        {
            // Everything is checked again after the wait: keeping, the hold or the writer may have
            // changed during the flush.
            if (!_kept || _diskHeld is not null || !ReferenceEquals(writer, _writer) ||
                !writer.TryGetDurableEntries(out var durable)) return;
            PruneExpired(_clock.GetUtcNow());
            // A durable copy counts only while the same text is still on file under that id.
            var current = _entries.Where(entry => !entry.Canceled && !entry.Unrecognized)
                .ToDictionary(entry => entry.Id, entry => entry.Text);
            var complete = durable.Where(entry => current.TryGetValue(entry.Id, out var presented) &&
                    string.Equals(presented, entry.Text, StringComparison.Ordinal))
                .Select(entry => entry.Text).ToHashSet(StringComparer.Ordinal);
            pending.MakeRoomWithHistoryCopies(complete, correlationId);
        }
    }

    public RecentDictationHistory(TimeProvider clock, int capacity = DefaultCapacity,
        TimeSpan? retention = null, Action<string>? textJournal = null, bool? restoreFirst = null)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _textJournal = textJournal;
        RestoreFirstEnabled = restoreFirst ?? false;
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _clock = clock;
        _capacity = capacity;
        _retention = retention ?? DefaultRetention;
    }

    public void Add(string text, Guid? generationId = null, string? originalText = null)
        => Add(text, generationId, originalText, canceled: false);

    public void AddCanceled(string text, Guid generationId)
        => Add(text, generationId, originalText: null, canceled: true);

    public void AddUnrecognized(string text, Guid generationId)
        => Add(text, generationId, originalText: null, canceled: false, unrecognized: true);

    private void Add(string text, Guid? generationId, string? originalText, bool canceled, bool unrecognized = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        lock (_gate)
        {
            var capturedAt = _clock.GetUtcNow();
            // Guid.Empty counts as no generation, so placement, auto-stop and cancel lookups can
            // never match it.
            var node = _entries.AddFirst(new RecentDictationEntry(
                Guid.NewGuid(), text, capturedAt, DictationWordCount.Count(text),
                generationId is null || generationId == Guid.Empty ? null : generationId, originalText ?? text, null, text,
                DictationAutoStopReason.None, canceled, unrecognized, null, null));
            Remember(node);
            Changed();
            Trim(capturedAt);
            if (!canceled) Persist();
        }
        // The journal stays append-only; canceled dictations never reach it.
        if (!canceled) _textJournal?.Invoke(text);
    }

    internal bool RemoveCanceled(Guid generationId)
    {
        if (generationId == Guid.Empty) return false;
        lock (_gate)
        {
            for (var node = _entries.First; node is not null; node = node.Next)
            {
                if (!node.Value.Canceled || node.Value.GenerationId != generationId) continue;
                RemoveNode(node);
                Changed();
                Persist();
                return true;
            }
            return false;
        }
    }

    internal bool TryRecordPlacement(Guid generationId, PlacementOutcomeSummary outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        if (generationId == Guid.Empty) return false;
        lock (_gate)
        {
            PruneExpired(_clock.GetUtcNow());
            var current = _entries.First;
            while (current is not null && current.Value.GenerationId != generationId) current = current.Next;
            // Only the first placement outcome is kept; a second report for the same generation is
            // refused.
            if (current is null || current.Value.Placement is not null) return false;
            current.Value = current.Value with { Placement = outcome };
            Changed();
            return true;
        }
    }

    internal bool TryRecordAutoStop(Guid generationId, DictationAutoStopReason reason)
    {
        if (generationId == Guid.Empty || reason == DictationAutoStopReason.None) return false;
        lock (_gate)
        {
            PruneExpired(_clock.GetUtcNow());
            var current = _entries.First;
            while (current is not null && current.Value.GenerationId != generationId)
                current = current.Next;
            if (current is null) return false;
            // Unlike placement, a later auto-stop reason replaces an earlier one.
            current.Value = current.Value with { AutoStop = reason };
            Changed();
            return true;
        }
    }

    public IReadOnlyList<RecentDictationEntry> Snapshot()
    {
        lock (_gate)
        {
            PruneExpired(_clock.GetUtcNow());
            // The version is bumped only when a capture joins, leaves or is edited,
            // so an equal version means equal contents and the cached copy is reused.
            if (_snapshot is not { } cached || cached.Version != _version)
            {
                cached = (_version, [.. _entries]);
                _snapshot = cached;
            }
            return cached.Entries;
        }
    }

    public RecentDictationEntry? Latest()
    {
        lock (_gate)
        {
            PruneExpired(_clock.GetUtcNow());
            return _entries.First?.Value;
        }
    }

    public DailyCorrectionText? Read()
    {
        var latest = Latest();
        return latest is null ? null
            : new DailyCorrectionText(latest.Id, latest.Text, latest.GenerationId, latest.OriginalText);
    }

    public bool TrySave(DailyCorrectionText expected, string correctedText) =>
        TrySaveCore(expected, correctedText, latestOnly: true);

    // Looks an entry up by id: identical texts would make a content match pick
    // whichever copy came first in the list.
    internal DailyCorrectionText? ReadEntry(Guid id)
    {
        lock (_gate)
        {
            PruneExpired(_clock.GetUtcNow());
            var entry = _entries.FirstOrDefault(e => e.Id == id);
            return entry is null ? null : new DailyCorrectionText(entry.Id, entry.Text, entry.GenerationId, entry.OriginalText);
        }
    }

    // The bounded history path (Correct dictation). restoreEnabled comes from
    // the caller's settings; without it the history's own default applies.
    internal bool TrySaveEntry(DailyCorrectionText expected, string correctedText,
        bool? restoreEnabled = null)
        => TrySaveCore(expected, correctedText, latestOnly: false, historyCorrection: true,
            restoreEnabled: restoreEnabled ?? RestoreFirstEnabled);

    private bool TrySaveCore(DailyCorrectionText expected, string correctedText, bool latestOnly,
        bool historyCorrection = false, bool restoreEnabled = true)
    {
        RecoveryOutcome = CorrectionRecoveryOutcome.NotBackedUp;
        ArgumentNullException.ThrowIfNull(expected);
        if (string.IsNullOrWhiteSpace(correctedText)) return false;

        lock (_gate)
        {
            PruneExpired(_clock.GetUtcNow());
            var node = _entries.First;
            if (!latestOnly) while (node is not null && node.Value.Id != expected.EntryId) node = node.Next;
            if (node is null) return false;
            var current = node.Value;
            // Record equality on id, text, generation and original text: any edit since the caller
            // read the entry makes the save fail.
            if (new DailyCorrectionText(current.Id, current.Text, current.GenerationId, current.OriginalText) != expected)
                return false;
            if (current.GenerationId is { } generation && _recovery is not null)
            {
                // The backup is updated before memory; on a conflict the entry stays untouched.
                RecoveryOutcome = _recovery.SaveCorrection(generation, current.Text, correctedText);
                if (RecoveryOutcome == CorrectionRecoveryOutcome.Conflict) return false;
            }

            node.Value = current with
            {
                Text = correctedText,
                WordCount = DictationWordCount.Count(correctedText),
                FirstText = !historyCorrection || restoreEnabled
                    ? (historyCorrection && current.Text != correctedText ? current.FirstText ?? current.Text : current.FirstText)
                    : null,
                CorrectionPairs = historyCorrection && !restoreEnabled ? null : current.CorrectionPairs
            };
            if (!node.Value.Canceled) RecordChange(node.Value.Id, Stored(node.Value));
            Changed();
            Persist();
            return true;
        }
    }

    // Restore-first support: learn runs only after text and slot still belong
    // to the same entry version (edits and trim are excluded by the gate).
    internal bool LearnForEntry(Guid id, string text,
        Func<HistoryLearnedPair?> learn, bool? restoreEnabled = null)
    {
        var restore = restoreEnabled ?? RestoreFirstEnabled;
        lock (_gate)
        {
            PruneExpired(_clock.GetUtcNow());
            var node = _entries.First;
            while (node is not null && node.Value.Id != id) node = node.Next;
            // With restore on, learning needs a restore slot; text equality makes sure the pair
            // matches the text the caller saw.
            if (node is null || node.Value.Text != text ||
                (restore && node.Value.FirstText is null)) return false;
            var pair = learn();
            if (pair is null) return false;
            // With restore off, the learning itself counts as success but the pair is not kept for
            // rollback.
            if (!restore) return true;
            node.Value = node.Value with
            {
                CorrectionPairs = (node.Value.CorrectionPairs ?? [])
                    .Append(pair).ToArray()
            };
            if (!node.Value.Canceled) RecordChange(id, Stored(node.Value));
            Changed();
            Persist();
            return true;
        }
    }

    // Steps the entry back to its first text. The learned pairs are removed first:
    // if that fails, the current text and the slot stay as they are. Only on
    // success is the first text restored and the slot consumed.
    internal bool RestoreFirst(Guid id,
        Func<IReadOnlyList<HistoryLearnedPair>, bool> removeLearned)
    {
        lock (_gate)
        {
            PruneExpired(_clock.GetUtcNow());
            var node = _entries.First;
            while (node is not null && node.Value.Id != id) node = node.Next;
            var first = node?.Value.FirstText;
            if (first is null) return false;
            var current = node!.Value;
            if (current.GenerationId is { } generation && _recovery is not null)
            {
                // The backup is moved to the first text before the learned pairs are removed, so a
                // conflict leaves everything untouched.
                RecoveryOutcome = _recovery.SaveCorrection(generation, current.Text, first);
                if (RecoveryOutcome == CorrectionRecoveryOutcome.Conflict) return false;
            }
            bool removed;
            // A failing callback counts as not removed unless the exception is critical, which
            // still propagates.
            try { removed = removeLearned(current.CorrectionPairs ?? []); }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            { removed = false; }
            if (!removed)
            {
                // Tries to move the backup back. If that conflicts, the backup now holds the first
                // text, so the entry takes the first text as well to keep both in step, and the
                // restore slot stays.
                if (current.GenerationId is { } failedGeneration && _recovery is not null &&
                    _recovery.SaveCorrection(failedGeneration, first, current.Text) == CorrectionRecoveryOutcome.Conflict)
                {
                    node.Value = current with { Text = first, WordCount = DictationWordCount.Count(first) };
                    if (!node.Value.Canceled) RecordChange(id, Stored(node.Value));
                    Changed();
                    Persist();
                }
                return false;
            }
            node.Value = current with
            {
                Text = first,
                WordCount = DictationWordCount.Count(first),
                FirstText = null,
                CorrectionPairs = null
            };
            if (!node.Value.Canceled) RecordChange(id, Stored(node.Value));
            Changed();
            Persist();
            return true;
        }
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                PruneExpired(_clock.GetUtcNow());
                return _entries.Count;
            }
        }
    }

    // null when the saved list answers the question better than an empty one.
    internal int? CountForQuestion(bool keptOnly)
    {
        lock (_gate)
        {
            // A held read or an undecided setting may hide saved words, so an empty-looking list
            // is not reported as zero.
            if (_diskHeld.HasValue || _storeDeferred) return null;  // words exist; the read missed them
            PruneExpired(_clock.GetUtcNow());
            // Every canceled entry in the list is also in _canceled, so the difference counts the
            // kept ones.
            return keptOnly ? _entries.Count - _canceled.Count : _entries.Count;
        }
    }

    public void Clear()
    {
        // Nothing async may outlive the reset: a pending trip carrying the old
        // words would write them back exactly when the user asked for silence.
        Flush(TimeSpan.FromSeconds(2));
        lock (_gate)
        {
            _entries.Clear();
            _orders.Clear();
            _stored = [];
            _canceled.Clear();
            _diskChanges = null;
            _diskRevision++;
            // Clear leaves _kept and the disk file as they are, unlike Forget, but still blocks
            // undoing earlier deletes.
            _era++;
            Changed();
        }
    }

    private void PruneExpired(DateTimeOffset now)
    {
        var before = _diskRevision;
        // Last is the oldest entry, so pruning stops at the first one still within retention.
        while (_entries.Last is { Value.CapturedAt: var capturedAt } last && now - capturedAt > Retention)
        {
            RemoveNode(last);
            Changed();
        }
        // A line can expire while its disk copy still says otherwise; the next
        // load would resurrect it. Only a real removal writes.
        if (_diskRevision != before) Persist();

        // Canceled retention is never longer than normal retention, so past
        // the normal expiry everything left in them is already gone.
        if (Retention <= CanceledRetention) return;

        // Walks _canceled from its oldest entry, which can sit anywhere in the list, and stops at
        // the first one still inside CanceledRetention.
        while (_canceled.Min is { Value.CapturedAt: var capturedAt } canceled && now - capturedAt > CanceledRetention)
        {
            RemoveNode(canceled);
            Changed();
        }
    }

    private bool Expired(RecentDictationEntry entry, DateTimeOffset now) =>
        now - entry.CapturedAt > Retention || (entry.Canceled && now - entry.CapturedAt > CanceledRetention);

    /// <summary>
    /// Filled only by LoadFrom; maps id to the text as read from disk.
    /// </summary>
    private readonly Dictionary<Guid, string> _loadedRecoveryCopies = [];
}
