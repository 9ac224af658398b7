/*
 * Tracks, across threads, which delivery session owns the current gesture and whether a selection
 * observed in it may still claim input. The physical input stream can call ProvisionToggle before
 * the delivery thread calls Begin; Begin adopts that provisional session when owner and timestamp
 * match, or else creates a new one, then swaps it into the active slot and registers it by owner.
 * Physical typing and mouse presses advance counters on sessions, so gestures recorded earlier go
 * stale. A session's Observe, Accept and TryClaimFirstInput must run in that order with the same
 * revision, and any typing or new press in between makes the claim fail.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;

namespace GalvaRa.Shell.Win;

// The integration point owns one gesture at a time. Its mutable revision and
// claim answers are intentionally monotonic because UIAutomation may deliver
// keyboard and mouse events on different threads.
internal sealed class DeliveryIntentState
{
    /// <summary>
    /// Sessions by owner id; Close removes an entry but leaves the active slot untouched.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DeliveryIntentSession> _owners = new();
    /// <summary>
    /// Session most recently passed through Begin, replaced atomically so readers see either the
    /// old or the new one.
    /// </summary>
    private DeliveryIntentSession? _active;
    /// <summary>
    /// At most one session started from the physical stream ahead of Begin; cleared when Begin
    /// adopts it, by DismissToggle or by CloseAll.
    /// </summary>
    private ProvisionalStart? _provisional;

    internal DeliveryIntentSession? Get(Guid owner) => _owners.TryGetValue(owner, out var session) ? session : null;
    internal DeliveryIntentSession? Active => Volatile.Read(ref _active);
    internal DeliveryIntentSession? CurrentGestureSession
    {
        get
        {
            // An open, processing active session wins; otherwise a pending provisional session,
            // and only then the active one even if idle or closed.
            var active = Active;
            if (active is not null && !active.IsClosed && active.IsProcessing) return active;
            return Volatile.Read(ref _provisional)?.Session ?? active;
        }
    }

    internal DeliveryIntentSession Begin(Guid owner, long physicalStartTimestamp)
    {
        // Begin throws on bad input, whereas ProvisionToggle silently ignores the same values.
        if (owner == Guid.Empty || physicalStartTimestamp <= 0) throw new ArgumentException("DELIVERY_INTENT_START_INVALID");
        var provisional = Volatile.Read(ref _provisional);
        // Reuse requires both toggle id and timestamp to match, so gestures the provisional
        // session already recorded carry over into the begun session.
        var session = provisional is not null && provisional.ToggleId == owner &&
                      provisional.PhysicalTimestamp == physicalStartTimestamp
            ? provisional.Session
            : new DeliveryIntentSession(owner, physicalStartTimestamp);
        var previous = Interlocked.Exchange(ref _active, session);
        // A replaced session that is still processing stays open and stays registered under its
        // owner.
        if (!ReferenceEquals(previous, session) && previous is not null && !previous.IsProcessing) Close(previous.Owner);
        _owners[owner] = session;
        // The compare-exchange clears the slot only if it still holds the adopted object, so a
        // provisional start installed meanwhile survives.
        if (provisional is not null && ReferenceEquals(session, provisional.Session)) Interlocked.CompareExchange(ref _provisional, null, provisional);
        return session;
    }

    // The global physical-key/mouse stream has an earlier authority than this
    // UIAutomation delivery thread. A released toggle owns selections and
    // physical typing even before the session has begun on this thread.
    internal void ProvisionToggle(Guid toggleId, long physicalTimestamp)
    {
        if (toggleId == Guid.Empty || physicalTimestamp <= 0) return;
        var provisional = Volatile.Read(ref _provisional);
        // A second toggle while one is provisional creates nothing new; it only marks the existing
        // provisional and active sessions as processing.
        if (provisional is not null) { provisional.Session.MarkProcessing(); Active?.MarkProcessing(); return; }
        var active = Active;
        // An open, idle active session takes the toggle instead of a new provisional start.
        if (active is not null && !active.IsClosed && !active.IsProcessing) { active.MarkProcessing(); return; }
        // Installs only into an empty slot; if another thread got there first, the new object is
        // dropped.
        Interlocked.CompareExchange(ref _provisional,
            new ProvisionalStart(toggleId, physicalTimestamp), null);
    }
    /// <summary>
    /// An unknown owner is a no-op.
    /// </summary>
    internal void Close(Guid owner) { if (_owners.TryRemove(owner, out var session)) session.Close(); }
    internal void DismissToggle(Guid toggleId)
    {
        // Only the thread whose compare-exchange removes the matching start closes it, so the
        // session is closed once.
        var provisional = Volatile.Read(ref _provisional);
        if (provisional is not null && provisional.ToggleId == toggleId &&
            ReferenceEquals(Interlocked.CompareExchange(ref _provisional, null, provisional), provisional))
            provisional.Session.Close();
    }
    internal void CloseAll()
    {
        // Keys is a snapshot, so closing while iterating is allowed; active and provisional are
        // closed separately because they may not be in the map.
        foreach (var owner in _owners.Keys) Close(owner);
        Interlocked.Exchange(ref _active, null)?.Close();
        Interlocked.Exchange(ref _provisional, null)?.Session.Close();
    }

    internal void MarkProcessing(Guid owner) => Get(owner)?.MarkProcessing();
    internal void MarkPhysicalStop()
    {
        Active?.MarkProcessing();
    }
    internal void MarkPhysicalTyping()
    {
        // Invalidate concurrent provisional deliveries, then mark the current
        // gesture session as well.
        foreach (var session in _owners.Values)
            if (!ReferenceEquals(session, CurrentGestureSession) && session.IsProcessing) session.MarkPhysicalTyping();
        CurrentGestureSession?.MarkPhysicalTyping();
    }
    internal void MarkPendingMouse()
    {
        // Other processing sessions lose their latest gesture, then the current session does too.
        foreach (var session in _owners.Values)
            if (!ReferenceEquals(session, CurrentGestureSession) && session.IsProcessing) session.MarkPendingSelection();
        CurrentGestureSession?.MarkPendingSelection();
    }
    internal DeliverySelectionGesture? Observe(DeliverySelectionGestureKind kind, long physicalTimestamp,
        int x = 0, int y = 0, long rootWindow = 0, int processId = 0)
    {
        // A provisional session still records the gesture, so Latest survives adoption by Begin,
        // but callers receive it only once that session is active.
        var session = CurrentGestureSession;
        var gesture = session?.Observe(kind, physicalTimestamp, x, y, rootWindow, processId);
        return ReferenceEquals(session, Active) ? gesture : null;
    }

    /// <summary>
    /// Creates its session at once, so Begin can adopt it by matching toggle id and timestamp.
    /// </summary>
    private sealed class ProvisionalStart
    {
        public ProvisionalStart(Guid toggleId, long physicalTimestamp)
        {
            ToggleId = toggleId;
            PhysicalTimestamp = physicalTimestamp;
            Session = new DeliveryIntentSession(toggleId, physicalTimestamp);
        }
        internal Guid ToggleId { get; }
        internal long PhysicalTimestamp { get; }
        internal DeliveryIntentSession Session { get; }
    }
}

/// <summary>
/// Flags are ints so Interlocked can set them; revision counts observations and pending presses,
/// the accepted fields record what Accept last confirmed.
/// </summary>
internal sealed class DeliveryIntentSession
{
    private int _closed;
    private int _processing;
    private int _inputClaimed;
    private long _typingEpoch;
    private long _acceptedTypingEpoch;
    private long _revision;
    private long _acceptedRevision;
    private DeliverySelectionGesture? _latest;
    private NativeFocusIdentity? _selectedRoot;

    internal DeliveryIntentSession(Guid owner, long physicalStartTimestamp)
    {
        Owner = owner;
        PhysicalStartTimestamp = physicalStartTimestamp;
    }

    internal Guid Owner { get; }
    internal long PhysicalStartTimestamp { get; }
    internal long Revision => Volatile.Read(ref _revision);
    internal long AcceptedRevision => Volatile.Read(ref _acceptedRevision);
    internal bool IsClosed => Volatile.Read(ref _closed) != 0;
    internal bool IsProcessing => Volatile.Read(ref _processing) != 0;
    /// <summary>
    /// Example: epochs 0 and 0 give false; typing raises the epoch to 1, giving true until a
    /// gesture taken at epoch 1 is accepted.
    /// </summary>
    internal bool HasManualInput => Volatile.Read(ref _typingEpoch) != Volatile.Read(ref _acceptedTypingEpoch);
    internal bool InputClaimed => Volatile.Read(ref _inputClaimed) != 0;
    internal DeliverySelectionGesture? Latest => Volatile.Read(ref _latest);

    internal void PinSelectedRoot(NativeFocusIdentity identity) =>
        Volatile.Write(ref _selectedRoot, identity);
    /// <summary>
    /// All three identity parts must match, so a reused handle or process id with different
    /// creation ticks does not; no pinned root gives false.
    /// </summary>
    internal bool MatchesSelectedRoot(NativeFocusIdentity identity)
    {
        var root = Volatile.Read(ref _selectedRoot);
        return root is not null && root.IsValid && identity.IsValid &&
               root.WindowHandle == identity.WindowHandle && root.ProcessId == identity.ProcessId &&
               root.ProcessCreationTicks == identity.ProcessCreationTicks;
    }

    internal DeliverySelectionGesture? Observe(DeliverySelectionGestureKind kind, long physicalTimestamp, int x, int y,
        long rootWindow = 0, int processId = 0)
    {
        // Events at or before the session start, including an equal timestamp, are ignored.
        if (IsClosed || InputClaimed || physicalTimestamp <= PhysicalStartTimestamp) return null;
        var revision = Interlocked.Increment(ref _revision);
        var gesture = new DeliverySelectionGesture(this, revision, kind, physicalTimestamp, x, y,
            rootWindow, processId, Volatile.Read(ref _typingEpoch));
        Volatile.Write(ref _latest, gesture);
        // Rechecked because closing or claiming may race the write; Latest is still set, but the
        // caller gets null.
        return IsClosed || InputClaimed ? null : gesture;
    }

    internal void MarkPendingSelection()
    {
        if (IsClosed || InputClaimed) return;
        Interlocked.Increment(ref _revision);
        // Bumping revision and clearing Latest makes any gesture still held fail IsLatest.
        Volatile.Write(ref _latest, null);
    }
    internal bool IsLatest(DeliverySelectionGesture gesture) =>
        !IsClosed && !InputClaimed && ReferenceEquals(gesture.Session, this) &&
        gesture.Revision == Revision && ReferenceEquals(Latest, gesture);
    internal bool Accept(DeliverySelectionGesture gesture)
    {
        // Example: gesture revision 3 at epoch 1; typing after this check raises the epoch to 2,
        // so HasManualInput turns true and the final check returns false.
        if (!IsLatest(gesture) || gesture.TypingEpoch != Volatile.Read(ref _typingEpoch)) return false;
        Volatile.Write(ref _acceptedTypingEpoch, gesture.TypingEpoch);
        Volatile.Write(ref _acceptedRevision, gesture.Revision);
        return IsLatest(gesture) && !HasManualInput;
    }
    /// <summary>
    /// The revision must be both current and the accepted one, so only the last accepted gesture
    /// can prepare.
    /// </summary>
    internal bool CanPrepare(long revision) =>
        !IsClosed && !InputClaimed && !HasManualInput && revision == Revision && revision == AcceptedRevision;
    internal bool TryClaimFirstInput(long revision)
    {
        // The compare-exchange lets one caller claim; a failing recheck afterwards still leaves
        // the claim held, so no later claim succeeds.
        if (!CanPrepare(revision) || Interlocked.CompareExchange(ref _inputClaimed, 1, 0) != 0) return false;
        return !IsClosed && !HasManualInput && revision == Revision && revision == AcceptedRevision;
    }

    // Claims input for whatever currently has focus, without a revision check.
    internal bool TryClaimInputForCurrentFocus()
    {
        // Still refused when closed, on manual input, or after any earlier claim.
        if (IsClosed || HasManualInput || Interlocked.CompareExchange(ref _inputClaimed, 1, 0) != 0) return false;
        return !IsClosed && !HasManualInput;
    }

    /// <summary>
    /// One-way: nothing resets processing.
    /// </summary>
    internal void MarkProcessing() => Interlocked.Exchange(ref _processing, 1);
    internal void MarkPhysicalTyping()
    {
        // Typing counts only while processing, open and unclaimed, so after a claim it no longer
        // affects HasManualInput.
        if (IsProcessing && !IsClosed && !InputClaimed) Interlocked.Increment(ref _typingEpoch);
    }
    /// <summary>
    /// One-way, and the session stays registered in the owner map.
    /// </summary>
    internal void Close() => Interlocked.Exchange(ref _closed, 1);
}
