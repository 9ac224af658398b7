namespace GalvaRa.Shell.Win;

// Which window the text of a dictation goes to. Mutable and shared across threads, so every
// read and write holds the lock.
//
//   - A sticky window is remembered until it closes or another window takes its place.
//   - Each dictation arms with the target at its start, because its result may arrive long
//     after. While one is open, clicks move the target, and the earlier choices are kept so
//     a closed click target falls back to the one before it.
//   - An explicit pick locks the target; a later click on another window releases the lock.
//
// A window only counts as the same one when the handle, the process id and the process start
// all still match. PIDs are reused and handles too, so the three checks decide it together.
//
// The front window at stop is compared with the front window at start: when they are the same
// window, the stop happened where the dictation began.
internal sealed class TargetPickState
{
    private readonly Func<PickedWindow, bool> _stillSame;
    private Guid _recording;
    private PickedWindow? _picked;
    private StickySource _pickedSource;
    private bool _sealed;
    private bool _stopPrepared;
    private PickedWindow? _sticky;
    private StickySource _stickySource;
    private long _stickyAt;
    private PickedWindow? _locked;
    private LockedTargetIdentity? _lockIdentity;
    private readonly Func<PickedWindow, LockedTargetIdentity?> _identifyLock;
    private readonly Func<LockedTargetIdentity, PickedWindow?> _resolveLock;
    private long _startPressedAt;
    private long _preparingStartAt;
    private PickedWindow? _lastClick;
    private StartTargetDecision? _unlockedStart;
    private PickedWindow? _startFront;
    private bool _stopSameAsStart;
    internal PickedWindow? Locked { get { lock (_gate) return _locked; } }
    internal StartTargetDecision? Decision { get { lock (_gate) return _decisions.GetValueOrDefault(_recording); } }
    internal StartTargetDecision? DecisionOf(Guid id) { lock (_gate) return _decisions.GetValueOrDefault(id); }
    internal bool HasStartDecision(Guid id) { lock (_gate) return _decisions.ContainsKey(id); }
    // Where the words of the armed recording go right now.
    internal StartTargetDecision? RoutingNow() => Decision;
    // The window a menu shows as chosen: the armed recording's target, or while idle the lock or
    // sticky window the next dictation would carry.
    internal PickedWindow? Choice { get { lock (_gate) return _recording != Guid.Empty ? _picked : _locked ?? _sticky; } }
    internal bool TryUnlockFromCap() => Locked is not null && PickChanged(null, true);
    internal bool ChooseFront(PickedWindow window) => PickChanged(window, true);
    // A pick from the capsule. While idle it is kept as the lock the next start reads.
    internal bool PickChanged(PickedWindow? window, bool captureStartRequestIfIdle)
    {
        if (TryChoose(window)) return true;
        var identity = window is null || !captureStartRequestIfIdle ? null : _identifyLock(window);
        bool released;
        lock (_gate)
        {
            if (!captureStartRequestIfIdle || _recording != Guid.Empty) return false;
            released = window is null && _locked is not null;
            _locked = window; _lockIdentity = identity;
            if (window is not null) { _sticky = window; _stickySource = StickySource.Pick; _stickyAt = System.Diagnostics.Stopwatch.GetTimestamp(); _chosenAt = Math.Max(_chosenAt, _stickyAt); }
        }
        if (window is not null) Tell("set", StickySource.Pick, null);
        if (released) Tell("cleared", StickySource.Hap, "lock_released");
        Changed?.Invoke(window);
        return true;
    }
    internal StartTargetDecision PrepareStart(Guid id, HotkeyToggleSignal signal, uint ownProcess)
    {
        // A hook timestamp of zero or less means none was recorded, so the press time falls back
        // to now. Clicks stamped before this moment are later dropped by Stick.
        long pressedAt = signal.PhysicalHookTimestamp > 0 ? signal.PhysicalHookTimestamp : System.Diagnostics.Stopwatch.GetTimestamp();
        // This marks a start as being prepared, so clicks older than the press are refused before
        // Begin has stored a decision.
        lock (_gate) _preparingStartAt = pressedAt;
        try
        {
            var (front, evidence) = StartTargetPolicy.Front(signal, ownProcess);
            return PrepareStart(id, front, signal.CapturedTarget.ProcessId == ownProcess,
                evidence, signal.ForegroundUserInitiated, StartTargetPolicy.Age(signal), pressedAt,
                signal.CapturedTarget.WindowHandle);
        }
        finally { lock (_gate) if (_preparingStartAt == pressedAt) _preparingStartAt = 0; }
    }
    internal StartTargetDecision PrepareStart(Guid id, PickedWindow? front, bool own, bool hasField, bool userArrival = false, long? foregroundAgeMs = null,
        long pressedAt = 0, nint? foregroundRoot = null)
    {
        // A dead lock is replaced by a live window with the same identity before it is read, so a
        // reopened window keeps the lock.
        ResolveLock();
        PickedWindow? locked; long timestamp = pressedAt > 0 ? pressedAt : System.Diagnostics.Stopwatch.GetTimestamp();
        // The lock is read under the gate, but Alive and Decide run outside it because they may
        // query other windows.
        lock (_gate) { _preparingStartAt = timestamp; locked = _locked; }
        bool alive = locked is not null && Alive(locked);
        // This decision ignores any lock. It is kept as the fallback when a pick is released, or
        // when a click moves the target away from a locked start.
        var unlocked = StartTargetPolicy.Decide(null, false, front, own, hasField, userArrival, foregroundAgeMs, null, null);
        var decision = StartTargetPolicy.Decide(locked, alive, front, own, hasField, userArrival, foregroundAgeMs, foregroundRoot, null);
        // Begin may save the previous sealed recording and then reset the state. It must run
        // before the decision is stored for this id.
        Begin(id);
        // If another recording armed meanwhile, or this one is already sealed, the decision is
        // returned but not stored. It would otherwise overwrite state that is no longer this
        // recording's.
        lock (_gate) { _preparingStartAt = 0; if (_recording != id || _sealed) return decision; _startPressedAt = timestamp;
            // A pick or click may have changed the lock while the gate was released, so the
            // decision is taken again against the current lock.
            if (!ReferenceEquals(locked, _locked)) { locked = _locked; alive = locked is not null && Alive(locked);
                decision = StartTargetPolicy.Decide(locked, alive, front, own, hasField, userArrival, foregroundAgeMs, foregroundRoot, null); }
            // The start front is only remembered when the front rule chose it. Stop compares
            // against it.
            _unlockedStart = unlocked; _startFront = decision.Rule == StartTargetRule.front ? decision.Window : null;
            // The preview is bound to this id, so a later recording cannot be refreshed through an
            // old decision.
            decision = decision with { Preview = preview => Preview(id, preview) };
            _decisions[id] = decision; _picked = decision.Window; _pickedSource = decision.Locked ? StickySource.Pick : StickySource.Carried;
        }
        return decision;
    }
    private bool Alive(PickedWindow window)
    { try { return _stillSame(window); } catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { return false; } }
    internal OverlayTarget? Decorate(OverlayTarget? target)
    {
        var decision = Decision;
        if (decision is null) return target;
        // With a decision but no overlay target, a clipboard-only target is created so routing and
        // warnings still show.
        target ??= new OverlayTarget("Pano", null);
        return target with { Routing = decision.Rule, Ambiguous = decision.Warned, Locked = decision.Locked,
            Warning = decision.ClosedLock ? new TargetWarning(ClosedLockWords, ClipboardRest)
                : decision.ClipboardOnly ? new TargetWarning(UnclearWords, ClipboardRest) : target.Warning };
    }
    private readonly object _gate = new();
    // The start decision of each recording, by id.
    private readonly Dictionary<Guid, StartTargetDecision> _decisions = [];
    private readonly List<StartTargetDecision> _beforeClicks = [];

    // Targets of sealed recordings that a newer recording replaced, each taken at most once.
    private readonly Dictionary<Guid, StoppedTarget> _stopped = [];

    internal TargetPickState(Func<PickedWindow, bool>? stillSame = null, Func<PickedWindow, LockedTargetIdentity?>? identifyLock = null,
        Func<LockedTargetIdentity, PickedWindow?>? resolveLock = null)
    {
        _stillSame = stillSame ?? BackgroundWindows.StillSame;
        // When only a custom stillSame is passed, lock identities are neither read nor resolved. A
        // closed lock then stays closed.
        _identifyLock = identifyLock ?? (stillSame is null ? LockedTargetIdentity.Read : _ => null);
        _resolveLock = resolveLock ?? (stillSame is null ? LockedTargetIdentity.Resolve : _ => null);
    }
    private void ResolveLock()
    {
        PickedWindow? old; LockedTargetIdentity? identity; lock (_gate) { old = _locked; identity = _lockIdentity; }
        // Resolution runs only when a lock exists, its window no longer matches and an identity
        // was recorded for it.
        if (old is null || Alive(old) || identity is null) return;
        PickedWindow? replacement; try { replacement = _resolveLock(identity); } catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { return; }
        if (replacement is null || !Alive(replacement)) return;
        // The lock is replaced only if no pick or click changed it while the resolver ran outside
        // the gate.
        lock (_gate) { if (!ReferenceEquals(_locked, old) || !ReferenceEquals(_lockIdentity, identity)) return; _locked = replacement; _sticky = replacement; _stickySource = StickySource.Pick; }
    }
    internal event Action<PickedWindow?>? Changed;
    internal event Action<string, StickySource?, string?>? StickyEvent;
    internal Func<ForegroundTarget, PickedWindow?>? Describe { get; set; }

    internal void Begin(Guid recording)
    {
        // This is read outside the gate because ValidSticky can call Forget, which takes the gate
        // itself.
        var carried = Locked ?? ValidSticky("closed");
        StickySource carriedSource;
        lock (_gate)
        {
            if (_recording == recording) return; // already armed for this recording
            // A sealed recording that is being replaced keeps its target in _stopped. It is marked
            // consumed when it was already taken, since _picked is then null.
            if (_recording != Guid.Empty && _sealed)
                _stopped[_recording] = new StoppedTarget(_picked ?? _taken, _pickedSource, _sealedAt, _picked is null);
            if (_locked is { } locked) carried = locked;
            else if (_sticky is { } sticky && (carried is null || !SameWindow(sticky, carried))) carried = sticky;
            _recording = recording;
            _startFront = null; _stopSameAsStart = false;
            _beforeClicks.Clear();
            _picked = carried;
            _pickedSource = StickySource.Carried;
            carriedSource = _stickySource;
            _sealed = false;
            _stopPrepared = false;
            _sealedAt = 0;
            _taken = null;
            _canceled = null;
        }
        // Every dictation arms here, so this is where a carried target is reported.
        if (carried is not null) Tell("kept", carriedSource, null);
    }

    // Puts the idle state back after a dictation session has ended, so the next overlay opens on
    // the clipboard rather than on the target of a session that is no longer running.
    internal void End()
    {
        lock (_gate) { _recording = Guid.Empty; _startFront = null; _stopSameAsStart = false; _picked = null; _sealed = false; _sealedAt = 0; _taken = null; }
    }

    // Retires one dictation session's records. Sticky is left alone: the target is remembered,
    // not consumed.
    internal void End(Guid recording) { lock (_gate) { _stopped.Remove(recording); _decisions.Remove(recording); if (_recording == recording) End(); } }
    internal void Canceled(Guid recording) { lock (_gate) { if (recording != Guid.Empty && recording == _recording) _canceled = (_picked ?? _taken, System.Diagnostics.Stopwatch.GetTimestamp(), _decisions.GetValueOrDefault(recording)); } }
    internal bool ArmUndo(Guid paste) { lock (_gate) {
        // Undo arms only while idle, for a non-empty id, and only after a cancel was recorded.
        if (paste == Guid.Empty || _recording != Guid.Empty || _canceled is not { } canceled) return false;
        _recording = paste; if (canceled.Decision is { } decision) _decisions[paste] = decision;
        // The restored target is armed already sealed, so clicks cannot move it. The last seal
        // time only ever grows.
        _picked = canceled.Window; _pickedSource = StickySource.Carried; _sealed = true; _sealedAt = canceled.At; _lastSealedAt = Math.Max(_lastSealedAt, canceled.At);
        _taken = null;
        return true; } }
    internal void DisarmUndo(Guid paste) { lock (_gate) { if (paste == Guid.Empty || paste != _recording) return; _decisions.Remove(paste); _recording = Guid.Empty; _picked = null; _sealed = false; _sealedAt = 0; } }
    internal bool Open { get { lock (_gate) return _recording != Guid.Empty && !_sealed; } }

    // An explicit pick is the user's word. While a recording is open it settles the
    // target on the spot.

    internal bool TryChoose(PickedWindow? picked)
    {
        var identity = picked is null ? null : _identifyLock(picked);
        bool fallingBack; // an existing lock is released
        lock (_gate)
        {
            // After seal or a prepared stop, picks are refused. The target the answer uses is
            // final.
            if (_recording == Guid.Empty || _sealed || _stopPrepared) return false;
            fallingBack = picked is null && _locked is not null;
            _picked = picked;
            _beforeClicks.Clear();
            _pickedSource = StickySource.Pick; _locked = picked; _lockIdentity = identity;
            // A recording that already has a start decision takes the pick as its decision.
            if (_decisions.ContainsKey(_recording))
            {
                var local = picked is null
                    ? _unlockedStart ?? new StartTargetDecision(null, StartTargetRule.none, false, false)
                    : new StartTargetDecision(picked, StartTargetRule.@lock, false, false);
                var owner = _recording;
                var updated = local with { Preview = preview => Preview(owner, preview) };
                _decisions[_recording] = updated; _picked = updated.Window;
            }
            if (picked is not null)
            {
                _sticky = picked;
                _stickySource = StickySource.Pick;
                _stickyAt = System.Diagnostics.Stopwatch.GetTimestamp();
                // Clicks stamped before this pick are dropped later. The max keeps the value from
                // moving back.
                _chosenAt = Math.Max(_chosenAt, _stickyAt);
            }
        }
        if (picked is not null) Tell("set", StickySource.Pick, null);
        if (fallingBack) Tell("cleared", StickySource.Hap, "lock_released");
        Changed?.Invoke(Current);
        return true;
    }
    internal void Stick(PickedWindow window, StickySource source, long at = 0)
    {
        bool isNew, advanced, cleared = false;
        if (at <= 0) at = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (_gate)
        {
            // Clicks from before the start press belong to the previous state and are ignored.
            if (source == StickySource.Click && ((_preparingStartAt > 0 && at < _preparingStartAt) || (_decisions.ContainsKey(_recording) && at < _startPressedAt))) return;
            if (source == StickySource.Click)
            {
                // Clicks are only taken in time order after the last pick or click. A click on the
                // locked window itself changes nothing.
                if (at < _chosenAt) return; _chosenAt = at;
                if (_locked is { } current && SameWindow(current, window)) return;
                _lastClick = window;
                // A click that sealed the recording is the paste click, and its arrival can sit below
                // scheduler grain against the seal on a busy system. Ordering it past the seal keeps the
                // picker on the window it actually chose.
                if (at < _lastSealedAt) at = _lastSealedAt + 1;
            }
            // Out-of-order updates are dropped. An equal timestamp is still accepted.
            if (at < _stickyAt) return;
            if (source == StickySource.Click)
            {
                // A click releases the lock. The listener is told when there was a lock, or when
                // the lock had closed.
                cleared = _locked is not null || (_decisions.GetValueOrDefault(_recording)?.ClosedLock == true);
                _locked = null;
            }
            _stickyAt = at;
            isNew = _sticky is null || !SameWindow(_sticky, window);
            _sticky = window;
            _stickySource = source;
            advanced = _recording != Guid.Empty && !_sealed
                && (cleared || _picked is null || !SameWindow(_picked, window));
            if (_recording != Guid.Empty && !_sealed)
            {
                // A written target updates sticky only. The open recording's target stays where it
                // was.
                if (source == StickySource.Written) return; // a written target records where never to put text back
                // A click that moves the target keeps the previous decision, so a closed
                // click target can fall back to it.
                if (source == StickySource.Click && advanced)
                {
                    var before = _decisions.GetValueOrDefault(_recording);
                    // A locked start is not a click fallback, so the unlocked start decision is
                    // kept in its place.
                    if (before?.Rule == StartTargetRule.@lock) before = _unlockedStart;
                    if (before is not null) _beforeClicks.Add(before);
                    // The history holds at most 16 entries. The oldest is dropped first.
                    if (_beforeClicks.Count > 16) _beforeClicks.RemoveAt(0);
                }
                _picked = window;
                _pickedSource = source;
                if (_decisions.ContainsKey(_recording))
                    _decisions[_recording] = new StartTargetDecision(window, StartTargetRule.front, false, false);
            }
        }
        if (cleared) Tell("cleared", StickySource.Click, "lock_released");
        if (isNew) Tell("set", source, null);
        if (advanced) Changed?.Invoke(window);
    }
    internal void MarkWritten(ForegroundTarget front, long at = 0)
    {
        if (front.IsEmpty || Describe is not { } describe) return;
        if (at <= 0) at = System.Diagnostics.Stopwatch.GetTimestamp();
        PickedWindow? window; try { window = describe(front); } catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { return; }
        if (window is not null) Stick(window, StickySource.Written, at);
    }

    // Treats a click on the current sticky window (same handle and process) as a click on it
    // again. Returns false when the click is not on the sticky window.
    internal bool StickAgain(nint window, uint processId, long at)
    {
        PickedWindow? sticky;
        lock (_gate) { sticky = _sticky; }
        if (sticky is null || sticky.Window != window || sticky.ProcessId != processId) return false;
        Stick(sticky, StickySource.Click, at);
        return true;
    }
    internal void Forget(PickedWindow window, string reason)
    {
        bool wasSticky, wasPicked, altered = false;
        lock (_gate)
        {
            wasSticky = _sticky is not null && SameWindow(_sticky, window);
            if (wasSticky) _sticky = null;
            // A closed window is no longer the last click either.
            if (_lastClick is not null && SameWindow(_lastClick, window)) _lastClick = null;
            if (_locked is not null && SameWindow(_locked, window))
            {
                // A closed lock is kept, but its decision is flagged so Decorate warns that the
                // text stays on the clipboard.
                if (_decisions.TryGetValue(_recording, out var decision)) _decisions[_recording] = decision with { ClosedLock = true };
            }
            else
            {
                // An open recording whose click target closed falls back to the window
                // clicked before it, rather than dropping its text.
                wasPicked = !_sealed && _recording != Guid.Empty && _pickedSource == StickySource.Click
                    && _picked is not null && SameWindow(_picked, window);
                if (wasPicked)
                {
                    StartTargetDecision? previous = null;
                    while (_beforeClicks.Count > 0)
                    {
                        var candidate = _beforeClicks[^1];
                        _beforeClicks.RemoveAt(_beforeClicks.Count - 1);
                        // The search walks back from the newest entry and discards as it goes.
                        // Entries for the same window or for a dead window are skipped.
                        if (candidate.Window is { } previousWindow && !SameWindow(previousWindow, window) && Alive(previousWindow)) { previous = candidate; break; }
                    }
                    _picked = previous?.Window;
                    // Memory means more history remains for another fallback. Carried means this
                    // was the last one.
                    _pickedSource = _beforeClicks.Count > 0 ? StickySource.Memory : StickySource.Carried;
                    // With no live earlier choice, the recording has no target and its text stays
                    // on the clipboard.
                    _decisions[_recording] = previous ?? new StartTargetDecision(null, StartTargetRule.none, false, false);
                    // The fallback also becomes sticky, so the next dictation does not lose its
                    // target.
                    if (wasSticky && _picked is not null) { _sticky = _picked; _stickySource = StickySource.Carried; }
                    altered = true;
                }
            }
        }
        if (wasSticky) Tell("cleared", null, reason);
        if (altered) Changed?.Invoke(Current);
    }

    internal void PrepareStop(Guid id, HotkeyToggleSignal signal)
    {
        lock (_gate) { if (id != _recording || _sealed || _stopPrepared) return; }
        var (front, evidence) = StartTargetPolicy.Front(signal, (uint)Environment.ProcessId);
        PrepareStop(id, front, (long)signal.CapturedTarget.ProcessId == Environment.ProcessId,
            evidence, signal.ForegroundUserInitiated, StartTargetPolicy.Age(signal));
    }
    internal void PrepareStop(Guid id, PickedWindow? front, bool own, bool hasField, bool userArrival, long? age)
    {
        UpdateFront(id, front, own, hasField, userArrival, age, true);
    }
    private StartTargetDecision? Preview(Guid id, HotkeyToggleSignal signal)
    {
        lock (_gate) if (id != _recording || _sealed || _stopPrepared) return _decisions.GetValueOrDefault(id);
        var (front, evidence) = StartTargetPolicy.Front(signal, (uint)Environment.ProcessId);
        RefreshPreview(id, front, (long)signal.CapturedTarget.ProcessId == Environment.ProcessId, evidence,
            signal.ForegroundUserInitiated, StartTargetPolicy.Age(signal));
        return DecisionOf(id);
    }
    internal void RefreshPreview(Guid id, PickedWindow? front, bool own, bool hasField, bool userArrival, long? age)
    {
        UpdateFront(id, front, own, hasField, userArrival, age, false);
    }
    internal (bool SameAsStart, string? Rule) StopDiagnostics(Guid id)
    { lock (_gate) return id != _recording || !_stopPrepared ? (false, null) : (_stopSameAsStart, _decisions.GetValueOrDefault(id)?.Rule.ToString()); }
    private void UpdateFront(Guid id, PickedWindow? front, bool own, bool hasField, bool userArrival, long? age, bool stop)
    {
        ResolveLock(); bool changed = false;
        lock (_gate)
        {
            if (id != _recording || _sealed || _stopPrepared) return;
            var locked = _locked; bool alive = _locked is not null && Alive(_locked);
            var decision = StartTargetPolicy.Decide(locked, alive, front, own, hasField, userArrival, age, null, _startFront);
            // Stop counts as at the start only when both fronts exist and are the same window.
            if (stop) _stopSameAsStart = front is not null && _startFront is not null && SameWindow(front, _startFront);
            var previous = _decisions.GetValueOrDefault(id);
            // The preview closure is left out of the comparison, so listeners only hear about real
            // target changes.
            changed = previous is null || previous.Window != decision.Window || previous.Rule != decision.Rule
                || previous.Warned != decision.Warned || previous.ClosedLock != decision.ClosedLock;
            _decisions[id] = decision with { Preview = preview => Preview(id, preview) };
            _picked = decision.Window; _pickedSource = decision.Locked ? StickySource.Pick : StickySource.Carried;
            // Once a stop is prepared, later refreshes and picks are ignored.
            _stopPrepared = stop;
        }
        if (changed) Changed?.Invoke(Current);
    }
    internal void Seal(Guid recording)
    {
        lock (_gate)
        {
            if (recording == Guid.Empty || recording != _recording || _sealed) return;
            _sealed = true;
            // The moment of the answer. Reading this target late must not pick up any pick
            // that came after the answer.
            _sealedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            _lastSealedAt = _sealedAt;
        }
    }

    // What a stop hotkey or the idle shortcut would use right now.
    internal PickedWindow? Current { get { lock (_gate) return _picked; } }
    internal PickedWindow? Sticky { get { lock (_gate) return _sticky; } }
    internal PickedWindow? StickyIfOpen
    {
        get
        {
            var sticky = Sticky;
            if (sticky is null) return null;
            try { return _stillSame(sticky) ? sticky : null; }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { return null; }
        }
    }
    internal PickedWindow? Last => Sticky;
    // Reads one specific dictation's bound target by its id: `Current` only answers for the
    // recording that is armed right now, while a session may be acted on after another one
    // has started.
    internal PickedWindow? Peek(Guid recording)
    {
        lock (_gate)
            return _stopped.TryGetValue(recording, out var old)
                ? (old.Consumed ? null : old.Window)
                : recording != Guid.Empty && recording == _recording ? _picked : null;
    }
    /// <summary>
    /// Unlike Peek, this still answers after the target was taken. It also answers for the current
    /// recording after TakeSealed.
    /// </summary>
    internal PickedWindow? DestinationOf(Guid recording) { lock (_gate) return _stopped.TryGetValue(recording, out var old) ? old.Window : recording != Guid.Empty && recording == _recording ? (_picked ?? _taken) : null; }
    internal PickedWindow? Take(Guid recording) => TakeWithSource(recording).Window;
    internal (PickedWindow? Window, StickySource Source) TakeWithSource(Guid recording) { var taken = TakeSealed(recording); return (taken.Window, taken.Source); }
    internal (PickedWindow? Window, StickySource Source, long At) TakeSealed(Guid recording)
    {
        lock (_gate)
        {
            if (_stopped.TryGetValue(recording, out var old))
            {
                // A stopped target is handed out at most once. Later calls get no window.
                if (old.Consumed) return (null, default, 0);
                _stopped[recording] = old with { Consumed = true };
                return (old.Window, old.Source, old.At);
            }
            if (recording == Guid.Empty || recording != _recording) return (null, default, 0);
            // The taken window is remembered so the destination can still be read afterwards.
            var window = _picked;
            _picked = null;
            _taken = window;
            // A seal time that already exists is kept, so the answer moment is not moved later by
            // taking.
            if (!_sealed) _sealedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            _sealed = true;
            // The max keeps the last seal time monotonic when an undo restored an older seal.
            _lastSealedAt = Math.Max(_lastSealedAt, _sealedAt);
            return (window, _pickedSource, _sealedAt);
        }
    }

    // One window can show up through more than one instance or more than one path, so
    // the handle alone never proves it is the same window. Process start time closes the
    // gap left by PID reuse.
    internal static bool SameWindow(PickedWindow a, PickedWindow b)
        => a.Window == b.Window && a.ProcessId == b.ProcessId && a.ProcessStart == b.ProcessStart;
    // Drops the sticky target once its window is gone, so the next dictation cannot land in a
    // process that merely reused the handle. Called when a dictation arms.
    private PickedWindow? ValidSticky(string reason)
    {
        // The sticky window is read under the gate and checked outside it, because the check may
        // query other windows.
        PickedWindow? sticky; lock (_gate) { sticky = _sticky; } if (sticky is null) return null;
        bool alive; try { alive = _stillSame(sticky); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { alive = false; }
        if (alive) return sticky;
        // Forget also clears the last click and can move the open recording's target back.
        Forget(sticky, reason); return null;
    }
    // Never let a listener fault break the recording.
    private void Tell(string what, StickySource? source, string? reason)
    { try { StickyEvent?.Invoke(what, source, reason); } catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { } }
    internal const string ClosedLockWords = "Sabit pencere kapandı";
    internal const string UnclearWords = "Hedef belirsiz";
    internal const string ClipboardRest = "panoda kalacak";
    private long _sealedAt;
    private long _lastSealedAt;
    private long _chosenAt;
    private PickedWindow? _taken;
    private (PickedWindow? Window, long At, StartTargetDecision? Decision)? _canceled;
    private sealed record StoppedTarget(PickedWindow? Window, StickySource Source, long At, bool Consumed);
}
