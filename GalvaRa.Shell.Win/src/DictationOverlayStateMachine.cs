/*
 * Turns dictation events into the overlay's on-screen state, one immutable snapshot at a time,
 * under a single lock. The inputs are start, stop and cancel acknowledgements, coordinator
 * updates, microphone metrics, pending-recovery projections and clock ticks. Each accepted change
 * replaces the snapshot and raises its Revision, so readers can tell a new snapshot from an old
 * one. Acknowledge calls put up an early screen keyed by a correlation id before the coordinator's
 * generation is known, and Apply later adopts that generation and orders further updates by
 * sequence and phase. Advance must be called repeatedly with the same clock so that timed screens
 * move on, and every screen that times out or is superseded goes through ProjectIdle. ProjectIdle
 * picks the pending screen, a queued notice, a persistence error or hidden, in that order.
 */
using System.Diagnostics;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Holds the current snapshot and the bookkeeping that decides whether an incoming event may
/// replace it. Most methods return true when they replaced the snapshot and false when they refused
/// the input. QueueNotice also returns true when it only stores the reason for later.
/// </summary>
internal sealed class DictationOverlayStateMachine
{
    /// <summary>
    /// All stored timestamps come from this clock or from callers using the same units, and
    /// Stopwatch.GetElapsedTime converts the differences to TimeSpan.
    /// </summary>
    private readonly Func<long> _timestampProvider;
    /// <summary>
    /// Decides when Processing turns into TakingLonger for a given audio length, and learns from
    /// verified completions in ProjectCompletion.
    /// </summary>
    private readonly IProcessingLatencyBudgetProvider _latencyBudget;
    /// <summary>
    /// Supplies the noise floor for ResolveMetricState; when no usable floor is available,
    /// LowSignal is never chosen.
    /// </summary>
    private readonly IOverlayNoiseFloorCalibration _noiseFloorCalibration;
    // The main-process auto-stop signal (time since the last keyboard/mouse
    // input); null in tests, where no countdown can be active.
    private readonly Func<TimeSpan?>? _sinceLastInput;
    // The instant the auto-stop notice saw the user back at their keyboard.
    // Reset whenever a notice or a restored screen starts.
    private long? _returnedTimestamp;
    /// <summary>
    /// Guards every mutable field below; even the Current getter writes under it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Replaced as a whole through `with` or new instances and never changed in place, which is
    /// what lets ShownNotice read it with Volatile.Read outside the lock.
    /// </summary>
    private DictationOverlaySnapshot _current = Hidden(0);
    /// <summary>
    /// Maps the correlation id of each generation that has sent ProcessingStarted but no terminal
    /// update yet to its sequence; Current counts the entries other than the one on screen.
    /// </summary>
    private readonly Dictionary<Guid, long> _processingOwners = [];
    /// <summary>
    /// Last accepted pending projection, starting at revision 0 with no rows and NotConfigured
    /// persistence; NewState, ProjectIdle and WithPending copy its count and status into snapshots.
    /// </summary>
    private DictationOverlayPendingProjection _pending = new(
        0,
        0,
        PendingPersistenceStatus.NotConfigured,
        null,
        null);
    /// <summary>
    /// The generation whose updates currently drive the screen; null between an acknowledged start
    /// and the first event that adopts a matching generation.
    /// </summary>
    private DictationGeneration? _generation;
    /// <summary>
    /// Category of the last processing generation to reach a terminal phase, shown for 3 seconds by
    /// Current; _previousResultAt of 0 means none has been recorded.
    /// </summary>
    private PreviousDictationState _previousResult;
    private long _previousResultAt;
    /// <summary>
    /// Id of the last acknowledged start or adopted generation; while _generation is null it limits
    /// which updates and metrics are accepted.
    /// </summary>
    private Guid? _acknowledgedCorrelationId;
    /// <summary>
    /// Highest phase from Phase (1 to 4) seen for the current generation, 0 when none; ApplyCore
    /// compares incoming phases against it.
    /// </summary>
    private int _latestPhase;
    /// <summary>
    /// Frame count and elapsed time of the last accepted metric; later envelopes must have more
    /// frames and no earlier elapsed time.
    /// </summary>
    private long _lastAcceptedFrames;
    private TimeSpan _lastElapsed;
    /// <summary>
    /// Start of the current timed state; Advance measures each state's visible time from here, so
    /// any step that resets it restarts that state's timer.
    /// </summary>
    private long _stateEnteredTimestamp;
    /// <summary>
    /// Processing start and recorded audio length, kept apart from _stateEnteredTimestamp so the
    /// latency budget is measured from the first processing entry only.
    /// </summary>
    private long _processingAcceptedTimestamp;
    private double _processingAudioSeconds;
    /// <summary>
    /// Set once the processing status text has been shown, so the ProcessingTextAfter step in
    /// Advance fires at most once per processing entry.
    /// </summary>
    private bool _processingTextVisible;
    /// <summary>
    /// Metric elapsed time at which the level first fell to or below the threshold; null while the
    /// level is above it.
    /// </summary>
    private TimeSpan? _lowSignalBandStarted;
    /// <summary>
    /// A pending projection whose screen already timed out; PendingState hides instead of showing
    /// it again while the same projection is current.
    /// </summary>
    private DictationOverlayPendingProjection? _dismissedPending;
    /// <summary>
    /// The cancel conversation: the id whose cancel was acknowledged, the id whose grace lapsed
    /// without confirmation, and the screen the cancel replaced.
    /// </summary>
    private Guid? _cancelAcknowledgedId;
    private Guid? _cancelLapsedId;
    private DictationOverlaySnapshot? _beforeCancel;
    /// <summary>
    /// At most one deferred notice; None means nothing waits, and a later QueueNotice overwrites an
    /// earlier one that has not surfaced yet.
    /// </summary>
    private DictationOverlayNoticeReason _queuedNotice;

    /// <summary>
    /// Every dependency is optional, so tests can build the machine with defaults and inject a
    /// clock.
    /// </summary>
    internal DictationOverlayStateMachine(
        Func<long>? timestampProvider = null,
        IProcessingLatencyBudgetProvider? latencyBudget = null,
        IOverlayNoiseFloorCalibration? noiseFloorCalibration = null,
        Func<TimeSpan?>? sinceLastInput = null)
    {
        _sinceLastInput = sinceLastInput;
        // The default is Stopwatch ticks, so timestamps that callers pass in must come from the
        // same source for the elapsed math to hold.
        _timestampProvider = timestampProvider ?? Stopwatch.GetTimestamp;
        _latencyBudget = latencyBudget ?? new BoundedProcessingLatencyBudgetProvider();
        _noiseFloorCalibration = noiseFloorCalibration ?? UnknownOverlayNoiseFloorCalibration.Instance;
    }

    /// <summary>
    /// The previous-work badge depends on elapsed time (the 3 second window) and on the owner map,
    /// so it is recomputed on each read; the snapshot and its revision change only when the
    /// computed values differ, and otherwise the same instance comes back.
    /// </summary>
    internal DictationOverlaySnapshot Current
    {
        get
        {
            lock (_sync)
            {
                // The DTO Count follows the states this same projection can
                // show, so a polling fallback converges on the state's count.
                var owners = _processingOwners.Count(item =>
                    item.Key != _current.CorrelationId);
                // The badge shows only during the four capture states. Any other processing
                // generation makes it TitleOnly; otherwise the last result shows if it landed less
                // than 3 seconds ago; otherwise None.
                var previous = _current.State is DictationOverlayVisualState.Acknowledged
                    or DictationOverlayVisualState.PreparingSlow
                    or DictationOverlayVisualState.Recording
                    or DictationOverlayVisualState.LowSignal
                    ? owners > 0
                        ? PreviousDictationState.TitleOnly
                        : _previousResultAt > 0 &&
                          Stopwatch.GetElapsedTime(_previousResultAt, _timestampProvider())
                              < TimeSpan.FromSeconds(3)
                            ? _previousResult
                            : PreviousDictationState.None
                    : PreviousDictationState.None;
                // The checked increment throws OverflowException instead of wrapping, so revisions
                // never go backwards.
                if (_current.PreviousWork != previous ||
                    _current.PreviousWorkCount != owners)
                    _current = _current with
                    {
                        Revision = checked(_current.Revision + 1),
                        PreviousWork = previous,
                        PreviousWorkCount = owners
                    };
                return _current;
            }
        }
    }

    /// <summary>
    /// Lock-free read: it returns the notice only while the Notice state is on screen, and None for
    /// every other state.
    /// </summary>
    internal DictationOverlayNoticeReason ShownNotice
    {
        get
        {
            var snapshot = Volatile.Read(ref _current);
            return snapshot.State is DictationOverlayVisualState.Notice
                ? snapshot.Notice
                : DictationOverlayNoticeReason.None;
        }
    }

    /// <summary>
    /// An empty id or a negative timestamp is refused before the lock is taken.
    /// </summary>
    internal bool AcknowledgeStart(OverlayStartAcknowledgement acknowledgement)
    {
        if (acknowledgement.CorrelationId == Guid.Empty ||
            acknowledgement.AcceptedTimestamp < 0)
            return false;
        lock (_sync)
        {
            // A second start while one of the capture states is on screen is refused, so one
            // capture owns the screen at a time.
            if (_current.State is DictationOverlayVisualState.Acknowledged
                or DictationOverlayVisualState.PreparingSlow
                or DictationOverlayVisualState.Recording
                or DictationOverlayVisualState.LowSignal)
                return false;
            var revision = checked(_current.Revision + 1);
            // A new recording admission retires the previous action and the
            // cancel-grace conversation: its status plays out in new terms, and
            // a withdraw that arrives after this point finds no conversation —
            // the recording has already begun.
            _generation = null;
            _cancelAcknowledgedId = null;
            _cancelLapsedId = null;
            _beforeCancel = null;
            // From here until a generation is adopted, ApplyCore, AcknowledgeStop,
            // AcknowledgeCancel and TryApplyMetric accept only this id.
            _acknowledgedCorrelationId = acknowledgement.CorrelationId;
            _latestPhase = 0;
            _lastAcceptedFrames = 0;
            _lastElapsed = TimeSpan.Zero;
            // The accepted timestamp, not the current time, starts the clock, so Advance promotes
            // Acknowledged to PreparingSlow measured from the moment the start was accepted.
            _stateEnteredTimestamp = acknowledgement.AcceptedTimestamp;
            _processingAcceptedTimestamp = 0;
            _processingAudioSeconds = 0;
            _processingTextVisible = false;
            _lowSignalBandStarted = null;
            // With the microphone already live the screen goes straight to Recording with a
            // waveform filled at the first level; otherwise it shows Acknowledged without text
            // until Advance promotes it.
            if (acknowledgement.MicrophoneLive)
            {
                // NaN or infinity becomes 0 and finite values are clamped to [0, 1], so a level of
                // 1.7 shows as 1.
                var firstLevel = float.IsFinite(acknowledgement.LiveLevel)
                    ? Math.Clamp(acknowledgement.LiveLevel, 0, 1)
                    : 0;
                _current = NewState(revision, null, DictationOverlayVisualState.Recording,
                        correlationId: acknowledgement.CorrelationId) with
                {
                    ShowStatusText = true,
                    Waveform = OverlayWaveformFrame.Filled(firstLevel)
                };
                return true;
            }
            _current = NewState(revision, null, DictationOverlayVisualState.Acknowledged,
                    correlationId: acknowledgement.CorrelationId) with
            { ShowStatusText = false };
            return true;
        }
    }

    /// <summary>
    /// An unset reason or a negative timestamp is refused.
    /// </summary>
    internal bool ShowNotice(DictationOverlayNoticeReason reason, long acceptedTimestamp)
    {
        if (reason == DictationOverlayNoticeReason.None || acceptedTimestamp < 0)
            return false;
        lock (_sync)
        {
            // Only over a settled state: the RESULT or NOTICE stays up for its
            // own delay. A capture starting over it wins the screen — the
            // notice is cut short.
            if (_current.State
                is not (DictationOverlayVisualState.Hidden
                    or DictationOverlayVisualState.Verified
                    or DictationOverlayVisualState.Pasted
                    or DictationOverlayVisualState.NoText
                    or DictationOverlayVisualState.Cancelled
                    or DictationOverlayVisualState.Notice))
                return false;
            var revision = checked(_current.Revision + 1);
            _stateEnteredTimestamp = acceptedTimestamp;
            // Cleared so AutoStopNoticeOver looks only for input that arrives after this notice.
            _returnedTimestamp = null;
            // The offer's big window opens when the sentence lands on screen —
            // the announcement arrives on the writer thread, maybe a beat
            // before this state does, and the window must not spend that beat.
            if (reason == DictationOverlayNoticeReason.CanceledUndo)
                UndoOfferClock.Begin();
            // Keeps the last generation sequence but carries no correlation id.
            _current = NewState(revision, _current.GenerationSequence,
                DictationOverlayVisualState.Notice) with { Notice = reason };
            return true;
        }
    }

    /// <summary>
    /// Ends the notice only if the same reason is still showing, so a late end for an older notice
    /// cannot close a newer one.
    /// </summary>
    internal bool EndNotice(DictationOverlayNoticeReason reason)
    {
        lock (_sync)
        {
            if (_current.State != DictationOverlayVisualState.Notice ||
                _current.Notice != reason)
                return false;
            var revision = checked(_current.Revision + 1);
            _current = ProjectIdle(revision, _current.GenerationSequence);
            return true;
        }
    }

    internal bool AcknowledgeStop(DictationGeneration generation, long acceptedTimestamp)
    {
        if (acceptedTimestamp < 0) return false;
        lock (_sync)
        {
            // Adopts the generation when only a start was acknowledged and both the acknowledged
            // id and the screen's id match it; otherwise the equality check below refuses a
            // generation that is not current.
            if (_generation is null &&
                _acknowledgedCorrelationId == generation.Id &&
                _current.CorrelationId == generation.Id)
                _generation = generation;
            if (_generation != generation ||
                _current.State is not (DictationOverlayVisualState.Acknowledged
                    or DictationOverlayVisualState.PreparingSlow
                    or DictationOverlayVisualState.Recording
                    or DictationOverlayVisualState.LowSignal))
                return false;
            var revision = checked(_current.Revision + 1);
            // Raising the phase to 3 makes ApplyCore refuse any later RecordingArmed or
            // RecordingStarted (phases 1 and 2) for this generation.
            _latestPhase = Math.Max(_latestPhase,
                Phase(DictationUpdateKind.ProcessingStarted));
            _stateEnteredTimestamp = acceptedTimestamp;
            _processingAcceptedTimestamp = acceptedTimestamp;
            // The audio length comes from the last metric's elapsed time; 4250 ms gives 4.25
            // seconds for the latency budget, and ProjectProcessing replaces it when the
            // coordinator reports its own figure.
            _processingAudioSeconds = Math.Max(0, _current.ElapsedMilliseconds / 1000.0);
            _processingTextVisible = false;
            _current = NewState(revision, generation.Sequence,
                DictationOverlayVisualState.Processing,
                correlationId: generation.Id) with
            { ShowStatusText = false };
            return true;
        }
    }

    /// <summary>
    /// Unlike a stop, a cancel is also accepted during Processing and TakingLonger.
    /// </summary>
    internal bool AcknowledgeCancel(DictationGeneration generation, long acceptedTimestamp)
    {
        if (acceptedTimestamp < 0) return false;
        lock (_sync)
        {
            if (_generation is null &&
                _acknowledgedCorrelationId == generation.Id &&
                _current.CorrelationId == generation.Id)
                _generation = generation;
            if (_generation != generation ||
                _current.State is not (DictationOverlayVisualState.Acknowledged
                    or DictationOverlayVisualState.PreparingSlow
                    or DictationOverlayVisualState.Recording
                    or DictationOverlayVisualState.LowSignal
                    or DictationOverlayVisualState.Processing
                    or DictationOverlayVisualState.TakingLonger))
                return false;
            var revision = checked(_current.Revision + 1);
            // The pre-cancel screen, kept so a withdrawal inside the grace can
            // return to it.
            _beforeCancel = _current;
            _cancelAcknowledgedId = generation.Id;
            _stateEnteredTimestamp = acceptedTimestamp;
            // AwaitsCancelResult makes Advance hold this screen for up to CancelAckLongest while
            // the confirmation is expected.
            _current = NewState(revision, generation.Sequence,
                    DictationOverlayVisualState.Cancelled,
                    correlationId: generation.Id) with
            { AwaitsCancelResult = true };
            return true;
        }
    }

    internal bool WithdrawCancel(DictationGeneration generation, long nowTimestamp)
    {
        if (nowTimestamp < 0) return false;
        lock (_sync)
        {
            // Needs an acknowledged cancel for this id and a saved screen to return to.
            if (_cancelAcknowledgedId != generation.Id || _beforeCancel is not { } restored)
                return false;
            // Withdrawing inside the grace returns to the exact screen the
            // cancel replaced, on a fresh instance. A conversation that
            // already lapsed, or one whose terminal state has long moved on,
            // finds neither path and the verdict stands.
            var convertedInWindow = _current.State == DictationOverlayVisualState.Cancelled &&
                _current.AwaitsCancelResult &&
                _current.CorrelationId == generation.Id;
            var lapsedTooLate = _cancelLapsedId == generation.Id &&
                _current.State == DictationOverlayVisualState.Hidden;
            // The conversation is cleared before deciding, so any second withdrawal for the same
            // id finds nothing and returns false.
            _cancelAcknowledgedId = null;
            _cancelLapsedId = null;
            _beforeCancel = null;
            if (!convertedInWindow && !lapsedTooLate)
                return false;
            var revision = checked(_current.Revision + 1);
            _stateEnteredTimestamp = nowTimestamp;
            _returnedTimestamp = null;
            // Restores the saved snapshot under a new revision; _generation and _latestPhase are
            // untouched, and the timers restart from nowTimestamp.
            _current = restored with { Revision = revision };
            return true;
        }
    }

    /// <summary>
    /// Queues a notice to surface — immediately when the surface is free, as
    /// soon as it frees otherwise. The recorder's notices are deliberate;
    /// waiting out a RESULT screen is nothing next to losing the words.
    /// </summary>
    internal bool QueueNotice(DictationOverlayNoticeReason reason, long nowTimestamp)
    {
        if (reason == DictationOverlayNoticeReason.None || nowTimestamp < 0)
            return false;
        lock (_sync)
        {
            // Shows at once only when the screen is Hidden; a Pending screen counts as busy, and
            // the reason waits.
            if (_current.State == DictationOverlayVisualState.Hidden)
            {
                var revision = checked(_current.Revision + 1);
                _stateEnteredTimestamp = nowTimestamp;
                _returnedTimestamp = null;
                _current = NewState(revision, _current.GenerationSequence,
                    DictationOverlayVisualState.Notice) with { Notice = reason };
                return true;
            }
            // The queued reason surfaces the next time ProjectIdle runs with no pending rows and
            // no persistence failure.
            _queuedNotice = reason;
            return true;
        }
    }

    /// <summary>
    /// True once the auto-stop notice has claimed its time: past its longest
    /// ceiling outright, or past the visible interval with fresh input seen —
    /// with a hold after the user comes back. A failed signal read degrades
    /// to the visible interval alone.
    /// </summary>
    private bool AutoStopNoticeOver(TimeSpan elapsed, long nowTimestamp)
    {
        if (elapsed >= OverlayTimePolicy.AutoStopNoticeLongest)
            return true;
        TimeSpan? since;
        try
        {
            // The input signal is read on each check; a non-critical exception counts as no
            // signal, while a critical one propagates out of Advance.
            since = _sinceLastInput?.Invoke();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            since = null;
        }
        if (since is null)
            return elapsed >= OverlayTimePolicy.AutoStopNoticeVisible;
        // Input counts as a return only when it came after the notice
        // appeared.
        if (_returnedTimestamp is null && since.Value < elapsed)
            _returnedTimestamp = nowTimestamp;
        // Example: a notice up for 10 seconds whose last input was 4 seconds ago gets its return
        // stamped now; it then closes once the visible interval has passed and
        // AutoStopNoticeAfterReturn has passed since that stamp.
        if (elapsed >= OverlayTimePolicy.AutoStopNoticeVisible &&
            _returnedTimestamp is { } returnedAt &&
            Stopwatch.GetElapsedTime(returnedAt, nowTimestamp) >=
                OverlayTimePolicy.AutoStopNoticeAfterReturn)
            return true;
        return false;
    }

    /// <summary>
    /// A clock tick. The switch takes the first case whose pattern and guard match, and most
    /// branches end in ProjectIdle with a new revision; it returns false when nothing is due.
    /// </summary>
    internal bool Advance(long nowTimestamp)
    {
        if (nowTimestamp < 0) return false;
        lock (_sync)
        {
            // A timestamp earlier than the state's start is refused instead of producing a
            // negative elapsed time.
            if (nowTimestamp < _stateEnteredTimestamp) return false;
            var elapsed = Stopwatch.GetElapsedTime(_stateEnteredTimestamp, nowTimestamp);
            switch (_current.State)
            {
                // Only the state and text change; the correlation id stays, and the clock restarts
                // for the slow-preparation screen.
                case DictationOverlayVisualState.Acknowledged when
                    elapsed >= OverlayTimePolicy.PreparingSlowAfter:
                    {
                        var revision = checked(_current.Revision + 1);
                        _stateEnteredTimestamp = nowTimestamp;
                        _current = _current with
                        {
                            Revision = revision,
                            State = DictationOverlayVisualState.PreparingSlow,
                            ShowStatusText = true
                        };
                        return true;
                    }
                // Measured from _processingAcceptedTimestamp, so a repeated ProcessingStarted that
                // re-projects the screen does not restart the budget.
                case DictationOverlayVisualState.Processing:
                    var processingElapsed = Stopwatch.GetElapsedTime(
                        _processingAcceptedTimestamp, nowTimestamp);
                    // The threshold scales with the recorded audio length through the provider, so
                    // longer recordings may wait longer before TakingLonger.
                    var takingLongerAfter = _latencyBudget.TakingLongerAfter(_processingAudioSeconds);
                    if (processingElapsed >= takingLongerAfter)
                    {
                        var revision = checked(_current.Revision + 1);
                        _stateEnteredTimestamp = nowTimestamp;
                        _processingTextVisible = true;
                        _current = _current with
                        {
                            Revision = revision,
                            State = DictationOverlayVisualState.TakingLonger,
                            ShowStatusText = true
                        };
                        return true;
                    }
                    // Turns on only the status text and stays in Processing.
                    if (!_processingTextVisible &&
                        processingElapsed >= OverlayTimePolicy.ProcessingTextAfter)
                    {
                        var revision = checked(_current.Revision + 1);
                        _processingTextVisible = true;
                        _current = _current with
                        {
                            Revision = revision,
                            ShowStatusText = true
                        };
                        return true;
                    }
                    break;
                // Auto-stop notices take this path only when an input signal exists; without one
                // they fall to the generic NoticeDuration case below.
                case DictationOverlayVisualState.Notice when _sinceLastInput is not null &&
                    OverlayTimePolicy.IsAutoStop(_current.Notice):
                    if (!AutoStopNoticeOver(elapsed, nowTimestamp))
                        return false;
                    {
                        var revision = checked(_current.Revision + 1);
                        _current = ProjectIdle(revision, _current.GenerationSequence);
                        return true;
                    }
                // Example: a notice up for 9 seconds with 4 seconds held counts 5 quiet seconds.
                // While that stays under CanceledUndoVisible, or the clock is held, the tile
                // stays; after that the generic NoticeDuration case decides.
                case DictationOverlayVisualState.Notice when
                    _current.Notice == DictationOverlayNoticeReason.CanceledUndo &&
                    (UndoOfferClock.Held ||
                     elapsed - UndoOfferClock.HeldFor(nowTimestamp)
                     < OverlayTimePolicy.CanceledUndoVisible):
                    // The offer's window counts quiet time, not the moments
                    // the pointer rests on the overlay or its button has
                    // focus — a reader at the button must not have the tile
                    // sent away while the eye is on it — and it counts from
                    // the moment the sentence itself appears. The notice's
                    // own duration behind the window is the bound on how
                    // long the tile may hold.
                    return false;
                case DictationOverlayVisualState.Cancelled when _current.AwaitsCancelResult &&
                    elapsed < OverlayTimePolicy.CancelAckLongest:
                    // Hold the grace window whole: the recorder's confirmation
                    // is still expected.
                    return false;
                case DictationOverlayVisualState.Cancelled when _current.AwaitsCancelResult:
                    // The conversation lapsed with no confirmation. The
                    // verdict stands; a later withdrawal finds the lapse and
                    // still returns to the screen it left.
                    _cancelLapsedId = _current.CorrelationId;
                    {
                        var revision = checked(_current.Revision + 1);
                        _current = ProjectIdle(revision, _current.GenerationSequence);
                        return true;
                    }
                // The result screens share one idle step; each label carries its own visible time.
                case DictationOverlayVisualState.Cancelled when
                    elapsed >= OverlayTimePolicy.CancelledVisible:
                case DictationOverlayVisualState.Verified when
                    elapsed >= (_current.IsClipboardOnlyCompletion ||
                        OverlayTimePolicy.SentToTerminal(_current.Background)
                        ? OverlayTimePolicy.ClipboardVerifiedVisible
                        : OverlayTimePolicy.VerifiedVisible):
                case DictationOverlayVisualState.Pasted when
                    elapsed >= OverlayTimePolicy.VerifiedVisible &&
                    !_current.CheckQueuedBackgroundWrite:
                case DictationOverlayVisualState.Pasted when
                    elapsed >= OverlayTimePolicy.ClipboardVerifiedVisible &&
                    _current.CheckQueuedBackgroundWrite:
                case DictationOverlayVisualState.NoText when
                    elapsed >= (_current.IsMicNoSignal
                        ? OverlayTimePolicy.ErrorVisible
                        : OverlayTimePolicy.NoTextVisible):
                    {
                        var revision = checked(_current.Revision + 1);
                        _current = ProjectIdle(revision, _current.GenerationSequence);
                        return true;
                    }
                // A start that never had a generation adopted times out after
                // UnconfirmedStartVisible instead of showing a capture forever.
                case DictationOverlayVisualState.PreparingSlow
                    or DictationOverlayVisualState.Recording when _generation is null &&
                    elapsed >= OverlayTimePolicy.UnconfirmedStartVisible:
                case DictationOverlayVisualState.Notice when
                    elapsed >= OverlayTimePolicy.NoticeDuration(_current.Notice):
                case DictationOverlayVisualState.Error when
                    elapsed >= OverlayTimePolicy.ErrorVisible &&
                    _current.ErrorReason != DictationOverlayErrorReason.RecoveryPersistence:
                    {
                        var revision = checked(_current.Revision + 1);
                        _current = ProjectIdle(revision, _current.GenerationSequence);
                        return true;
                    }
                case DictationOverlayVisualState.Pending when
                    elapsed >= OverlayTimePolicy.PendingVisible &&
                    !IsPersistenceFailure(_current.PendingPersistenceStatus):
                    // Recovery status yields once it has been visible long
                    // enough. Persistence risk remains safety UI and is
                    // cleared only by an observed safe Recovery load.
                    {
                        var revision = checked(_current.Revision + 1);
                        // The projection is remembered as dismissed, so PendingState hides rather
                        // than re-shows the same projection later.
                        _dismissedPending = _pending;
                        _current = HiddenWithPending(revision, _current.GenerationSequence, _pending);
                        return true;
                    }
            }
            return false;
        }
    }

    /// <summary>
    /// Applies an update without touching the pending projection.
    /// </summary>
    internal bool Apply(DictationCoordinatorUpdate update)
    {
        return ApplyCore(update, null);
    }

    /// <summary>
    /// An invalid projection refuses the whole update, not just the pending part.
    /// </summary>
    internal bool Apply(
        DictationCoordinatorUpdate update,
        DictationOverlayPendingProjection pendingProjection)
    {
        if (!IsValid(pendingProjection)) return false;
        return ApplyCore(update, pendingProjection);
    }

    private bool ApplyCore(
        DictationCoordinatorUpdate update,
        DictationOverlayPendingProjection? pendingProjection)
    {
        // A null update throws; an IgnoredBusy update or one without a generation returns false
        // before the lock is taken.
        ArgumentNullException.ThrowIfNull(update);
        // A refused attempt never owned the surface: nothing is acknowledged
        // and nothing is projected from it. Stopping a capture that this
        // machine was never showing folds into Ignored the same way.
        if (update.Kind == DictationUpdateKind.IgnoredBusy ||
            update.Generation is not { } generation)
            return false;
        var phase = Phase(update.Kind);
        lock (_sync)
        {
            // Runs before the ordering checks, so owner bookkeeping and the previous-result badge
            // update even for updates refused below.
            TrackProcessingUpdate(update, generation, phase);
            // While only a start is acknowledged, updates for any other id are refused.
            if (_generation is null &&
                _acknowledgedCorrelationId is { } acknowledgedCorrelationId)
            {
                if (generation.Id != acknowledgedCorrelationId)
                    return false;
            }
            // A resolved withdrawal is over: whatever converts a confirmed
            // cancel now is the canceled state itself, still replayable on a
            // paired monitor — not a degradation of the in-window withdrawal.
            if (_cancelAcknowledgedId == generation.Id && phase < 4)
                return false;
            // After a lapse the idle screen already stands for the cancel, so a late Canceled is
            // dropped.
            if (_cancelLapsedId == generation.Id &&
                update.Kind == DictationUpdateKind.Canceled)
                return false;
            // The ordering key is (sequence, phase). Example: with latest sequence 7 and phase 3,
            // an update for 7 at phase 2 is refused, the first phase-4 update for 7 is accepted, a
            // second is refused, and any update for sequence 8 is accepted and resets the phase.
            if (_generation is { } latestGeneration)
            {
                if (generation.Sequence < latestGeneration.Sequence)
                    return false;
                if (generation.Sequence == latestGeneration.Sequence &&
                    generation.Id != latestGeneration.Id)
                    return false;
                if (generation.Sequence == latestGeneration.Sequence)
                {
                    // A current-generation phase may advance or repeat. Reject
                    // it only when the complete ordering key says "earlier".
                    if (phase < _latestPhase)
                        return false;
                    if (phase == 4 &&
                        _latestPhase == 4)
                        return false;
                }
            }
            var revision = checked(_current.Revision + 1);
            // The authorized overlay pending source is the replay/reconciliation
            // input. Visual state never infers a row identity or count.
            if (_generation is null || generation.Sequence > _generation.Value.Sequence)
            {
                _generation = generation;
                _acknowledgedCorrelationId = generation.Id;
                _latestPhase = 0;
                _lastAcceptedFrames = 0;
                _lastElapsed = TimeSpan.Zero;
                if (_current.CorrelationId != generation.Id)
                    _stateEnteredTimestamp = _timestampProvider();
            }
            // The pending projection resolves by revision before projecting, so a completion sees
            // the latest counts.
            if (pendingProjection is not null)
                _pending = ResolvePendingCandidate(pendingProjection);
            _latestPhase = Math.Max(_latestPhase, phase);
            _current = Project(update, revision, generation);
            return true;
        }
    }

    /// <summary>
    /// Tracks which generations are still processing and records a result category when one of them
    /// ends.
    /// </summary>
    private void TrackProcessingUpdate(
        DictationCoordinatorUpdate update,
        DictationGeneration generation,
        int phase)
    {
        // ID is authority. A sequence is only audit order, so a stale sink may
        // retain its own owner without making the ordered gesture state earlier.
        if (update.Kind == DictationUpdateKind.ProcessingStarted)
        {
            // A ProcessingStarted from an older sequence is ignored unless that id is already
            // tracked.
            if (_generation is { } current &&
                generation.Sequence < current.Sequence &&
                !_processingOwners.ContainsKey(generation.Id))
                return;
            _processingOwners[generation.Id] = generation.Sequence;
            return;
        }
        // Only an id that was tracked as processing records a result; a terminal update for any
        // other id leaves the badge alone.
        if (phase == 4 && _processingOwners.Remove(generation.Id))
        {
            _previousResultAt = _timestampProvider();
            // Checked in order: a clipboard failure is Failed, a background send is Sent, verified
            // typing into a non-clipboard target is Written, an unverified dispatch is Sent, any
            // other placement is Clipboard, and no placement is Failed.
            _previousResult = update.Kind switch
            {
                DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded =>
                    update.Placement?.Status is PlacementStatus.ClipboardUnavailable
                    or PlacementStatus.ClipboardUnsupported
                    or PlacementStatus.ClipboardChanged
                        ? PreviousDictationState.Failed
                        : update.Placement?.Background is BackgroundDeliveryNote.SentAlsoClipboard
                            or BackgroundDeliveryNote.SentNoClipboard
                            ? PreviousDictationState.Sent
                            : update.Placement is { Status: PlacementStatus.Typed, Certainty: DeliveryCertainty.Verified, TargetKind: not "clipboard" }
                                ? PreviousDictationState.Written
                                : update.Placement?.Status == PlacementStatus.DispatchedUnverified
                                    ? PreviousDictationState.Sent
                                    : update.Placement is not null
                                        ? PreviousDictationState.Clipboard
                                        : PreviousDictationState.Failed,
                DictationUpdateKind.Canceled => PreviousDictationState.Canceled,
                DictationUpdateKind.NoText or DictationUpdateKind.TooShort =>
                    PreviousDictationState.NoText,
                _ => PreviousDictationState.Failed
            };
            // The revision is raised so pollers see the badge change even if ApplyCore then
            // refuses the update.
            _current = _current with { Revision = checked(_current.Revision + 1) };
        }
    }

    /// <summary>
    /// An older revision is refused, the same revision is merged fail-closed, and an unchanged
    /// result returns false without touching the snapshot.
    /// </summary>
    internal bool ApplyPending(DictationOverlayPendingProjection projection)
    {
        if (!IsValid(projection)) return false;
        lock (_sync)
        {
            if (projection.Revision < _pending.Revision) return false;
            var resolved = projection.Revision == _pending.Revision
                ? MergeSameRevisionFailClosed(_pending, projection)
                : projection;
            if (resolved == _pending) return false;
            var revision = checked(_current.Revision + 1);
            _pending = resolved;
            // Capture and processing screens keep their state and only take new counts.
            _current = _current.State switch
            {
                // The terminal word leads the screen. Until the live paste
                // completes, the saved text is reported as plain queue
                // arithmetic — no advice, no button — and the postcheck takes
                // its place once live delivery is confirmed; the result state
                // then shows once, never twice.
                DictationOverlayVisualState.Pasted when _current.CheckQueuedBackgroundWrite =>
                    WithPending(_current, revision) with
                    {
                        PendingReason = resolved.Count > 0 ? PendingReason(resolved) : DictationOverlayPendingReason.None,
                        ErrorReason = IsPersistenceFailure(resolved.PersistenceStatus)
                            ? DictationOverlayErrorReason.RecoveryPersistence
                            : DictationOverlayErrorReason.None
                    },
                DictationOverlayVisualState.Acknowledged or
                    DictationOverlayVisualState.PreparingSlow or
                    DictationOverlayVisualState.Recording or
                    DictationOverlayVisualState.LowSignal or
                    DictationOverlayVisualState.Processing or
                    DictationOverlayVisualState.TakingLonger => WithPending(_current, revision),
                DictationOverlayVisualState.Error when _current.ErrorReason !=
                    DictationOverlayErrorReason.RecoveryPersistence => WithPending(_current, revision),
                _ => ProjectIdle(revision, _current.GenerationSequence)
            };
            return true;
        }
    }

    /// <summary>
    /// Same revision rules as ApplyPending, but a healthy non-empty projection is marked as already
    /// dismissed, so ProjectIdle leaves the overlay hidden with counts instead of raising the
    /// Pending screen.
    /// </summary>
    internal bool PrimeRecoveredPending(DictationOverlayPendingProjection projection)
    {
        if (!IsValid(projection)) return false;
        lock (_sync)
        {
            if (projection.Revision < _pending.Revision) return false;
            var resolved = projection.Revision == _pending.Revision
                ? MergeSameRevisionFailClosed(_pending, projection)
                : projection;
            if (resolved == _pending) return false;
            var revision = checked(_current.Revision + 1);
            _pending = resolved;
            _dismissedPending = resolved.Count > 0 && IsHealthyRecoveredPending(resolved)
                ? resolved
                : null;
            _current = ProjectIdle(revision, _current.GenerationSequence);
            return true;
        }
    }

    internal bool TryApplyMetric(OverlayMetricEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var metrics = envelope.Metrics;
        // Non-finite levels, non-positive frame counts and negative elapsed times are refused
        // before the lock is taken.
        if (!float.IsFinite(metrics.Rms) || !float.IsFinite(metrics.Peak) ||
            metrics.AcceptedFrames <= 0 || metrics.Elapsed < TimeSpan.Zero)
            return false;
        lock (_sync)
        {
            // Adopts the generation from a metric for an acknowledged start that is still showing
            // its own id; LowSignal is not in this list because a screen cannot reach it before a
            // generation is adopted.
            if (_generation is null &&
                _acknowledgedCorrelationId is { } acknowledgedCorrelationId &&
                envelope.Generation.Id == acknowledgedCorrelationId &&
                _current.CorrelationId == acknowledgedCorrelationId &&
                _current.State is DictationOverlayVisualState.Acknowledged
                    or DictationOverlayVisualState.PreparingSlow
                    or DictationOverlayVisualState.Recording)
            {
                _generation = envelope.Generation;
                _latestPhase = 0;
                _lastAcceptedFrames = 0;
                _lastElapsed = TimeSpan.Zero;
            }
            if (_generation != envelope.Generation ||
                _current.State is not (DictationOverlayVisualState.Acknowledged
                    or DictationOverlayVisualState.PreparingSlow
                    or DictationOverlayVisualState.Recording
                    or DictationOverlayVisualState.LowSignal))
                return false;
            // Frames must strictly increase and elapsed time must not go back, so duplicate or
            // reordered envelopes are dropped.
            if (metrics.AcceptedFrames <= _lastAcceptedFrames || metrics.Elapsed < _lastElapsed)
                return false;
            // Example: rms 0.2 with peak 0.15 is refused below, while rms 0.2 with peak 0.5 is
            // accepted with level 0.5.
            var rms = Math.Clamp(metrics.Rms, 0, 1);
            var peak = Math.Clamp(metrics.Peak, 0, 1);
            // A tally's `peak` is by contract the maximum of the frame's
            // absolute samples, so a peak below its own RMS IS the wire lying.
            // The whole envelope is refused, exactly as a non-finite value is
            // refused above.
            if (peak < rms) return false;
            // The measured peak joins the low-signal decision alongside the
            // RMS.
            var level = Math.Max(rms, peak);
            var state = ResolveMetricState(level, metrics.Elapsed);
            var revision = checked(_current.Revision + 1);
            _lastAcceptedFrames = metrics.AcceptedFrames;
            _lastElapsed = metrics.Elapsed;
            _current = _current with
            {
                Revision = revision,
                Rms = rms,
                Peak = peak,
                AcceptedFrames = metrics.AcceptedFrames,
                ElapsedMilliseconds = Math.Max(0, (long)metrics.Elapsed.TotalMilliseconds),
                State = state,
                ShowStatusText = state == DictationOverlayVisualState.LowSignal,
                Waveform = _current.State is DictationOverlayVisualState.Acknowledged or
                    DictationOverlayVisualState.PreparingSlow
                    ? OverlayWaveformFrame.Filled(level)
                    : _current.Waveform.Push(level)
            };
            return true;
        }
    }

    /// <summary>
    /// Without a finite floor in [0, 1] the state is always Recording. Example: floor 0.04 gives
    /// threshold 0.06; a level at or below 0.06 first seen at 2.0 s stays Recording until 3.5 s and
    /// is LowSignal from then on, and any level above 0.06 resets the band.
    /// </summary>
    private DictationOverlayVisualState ResolveMetricState(float level, TimeSpan elapsed)
    {
        if (_noiseFloorCalibration.NoiseFloor is not { } floor ||
            !float.IsFinite(floor) ||
            floor < 0 ||
            floor > 1)
        {
            _lowSignalBandStarted = null;
            return DictationOverlayVisualState.Recording;
        }
        // A floor of 0.8 gives 1.2, clamped to 1, and because the level is already clamped to at
        // most 1, every level then falls in the low band.
        var threshold = Math.Clamp(floor * 1.5f, 0, 1);
        if (level > threshold)
        {
            _lowSignalBandStarted = null;
            return DictationOverlayVisualState.Recording;
        }
        _lowSignalBandStarted ??= elapsed;
        return elapsed - _lowSignalBandStarted.Value >= TimeSpan.FromMilliseconds(1500)
            ? DictationOverlayVisualState.LowSignal
            : DictationOverlayVisualState.Recording;
    }

    /// <summary>
    /// Maps an accepted update to a snapshot; any kind not listed returns the current snapshot as
    /// it is.
    /// </summary>
    private DictationOverlaySnapshot Project(
        DictationCoordinatorUpdate update,
        long revision,
        DictationGeneration generation) => update.Kind switch
        {
            DictationUpdateKind.RecordingArmed => ProjectArmed(revision, generation),
            DictationUpdateKind.RecordingStarted => _current with
            {
                Revision = revision,
                GenerationSequence = generation.Sequence,
                CorrelationId = generation.Id,
                State = DictationOverlayVisualState.Recording,
                PendingReason = DictationOverlayPendingReason.None,
                ErrorReason = DictationOverlayErrorReason.None,
                ShowStatusText = true
            },
            DictationUpdateKind.ProcessingStarted => ProjectProcessing(update, revision, generation),
            DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded =>
                ProjectCompletion(update, revision, generation),
            DictationUpdateKind.NoText or DictationUpdateKind.TooShort or
                DictationUpdateKind.Canceled => ProjectShortTerminal(update.Kind, revision,
                    generation),
            DictationUpdateKind.TimedOut => ProjectError(revision, generation,
                DictationOverlayErrorReason.ProcessingTimeout),
            DictationUpdateKind.Failed => ProjectError(revision, generation,
                ErrorReason(update.ErrorCode)),
            _ => _current
        };

    private DictationOverlaySnapshot ProjectError(
        long revision,
        DictationGeneration generation,
        DictationOverlayErrorReason reason)
    {
        // Restarts the clock so Advance times the error from now.
        _stateEnteredTimestamp = _timestampProvider();
        return NewState(revision, generation.Sequence,
            DictationOverlayVisualState.Error,
            error: reason, correlationId: generation.Id);
    }

    private DictationOverlaySnapshot ProjectArmed(
        long revision,
        DictationGeneration generation)
    {
        // The prepare edge of the SAME generation keeps the slow-preparation
        // clock running. The recorder's Started edge later confirms and meters
        // that generation; it does not manufacture a second arrival.
        if (_current.State is DictationOverlayVisualState.Acknowledged
            or DictationOverlayVisualState.PreparingSlow ||
            (_current.State is DictationOverlayVisualState.Recording
             or DictationOverlayVisualState.LowSignal &&
             _current.CorrelationId == generation.Id))
            return _current with
            {
                Revision = revision,
                GenerationSequence = generation.Sequence,
                CorrelationId = generation.Id
            };
        // Anything else gets a fresh Acknowledged screen with the slow-preparation clock starting
        // now.
        _stateEnteredTimestamp = _timestampProvider();
        return NewState(revision, generation.Sequence,
            DictationOverlayVisualState.Acknowledged,
            correlationId: generation.Id) with { ShowStatusText = false };
    }

    private DictationOverlaySnapshot ProjectProcessing(
        DictationCoordinatorUpdate update,
        long revision,
        DictationGeneration generation)
    {
        // The timers restart only on entry into Processing; a repeat, or the coordinator's update
        // after AcknowledgeStop, keeps them running.
        if (_current.State != DictationOverlayVisualState.Processing)
        {
            _processingAcceptedTimestamp = _timestampProvider();
            _stateEnteredTimestamp = _processingAcceptedTimestamp;
            _processingTextVisible = false;
        }
        // A negative audio length is recorded as 0.
        _processingAudioSeconds = Math.Max(0, update.AudioSeconds);
        return NewState(revision, generation.Sequence,
            DictationOverlayVisualState.Processing,
            correlationId: generation.Id) with
        { ShowStatusText = _processingTextVisible, WritesKeptText = update.PastesCanceledText };
    }

    private DictationOverlaySnapshot ProjectCompletion(
        DictationCoordinatorUpdate update,
        long revision,
        DictationGeneration generation)
    {
        var placement = update.Placement;
        // Only a Completed update with verified typing reaches a result screen; everything else
        // becomes the pending screen below.
        if (update.Kind == DictationUpdateKind.Completed &&
            placement is { Status: PlacementStatus.Typed, Certainty: DeliveryCertainty.Verified })
        {
            // The budget learns only from a non-negative audio length and a positive total time.
            if (update.AudioSeconds >= 0 && update.TotalElapsedMilliseconds > 0)
                _latencyBudget.ObserveVerified(
                    update.AudioSeconds,
                    TimeSpan.FromMilliseconds(update.TotalElapsedMilliseconds));
            var queuedBackgroundWrite = placement.CheckQueuedBackgroundWrite &&
                placement.Evidence == DeliveryEvidence.QueuedOnly;
            // A real unsaved recovery row always wins. Only a queued-only
            // sentence becomes temporary and later selectable from Recovery.
            if (_pending.Count > 0 && placement.Background != BackgroundDeliveryNote.RecoveryFull &&
                !queuedBackgroundWrite)
                return PendingState(revision, generation.Sequence, _pending);
            // Clearing the dismissal means that once this result idles, the pending rows show
            // instead of staying hidden.
            if (queuedBackgroundWrite && _pending.Count > 0)
                _dismissedPending = null;
            _stateEnteredTimestamp = _timestampProvider();
            // A "clipboard+paste" target shows Pasted; every other verified target shows Verified.
            return NewState(revision, generation.Sequence,
                    placement.TargetKind == "clipboard+paste"
                        ? DictationOverlayVisualState.Pasted
                        : DictationOverlayVisualState.Verified,
                    queuedBackgroundWrite && _pending.Count > 0
                        ? PendingReason(_pending)
                        : DictationOverlayPendingReason.None,
                    queuedBackgroundWrite && IsPersistenceFailure(_pending.PersistenceStatus)
                        ? DictationOverlayErrorReason.RecoveryPersistence
                        : DictationOverlayErrorReason.None,
                    generation.Id) with
            {
                IsClipboardOnlyCompletion = placement.TargetKind == "clipboard" &&
                    placement.Background != BackgroundDeliveryNote.SentAlsoClipboard,
                Background = placement.Background,
                CheckQueuedBackgroundWrite = queuedBackgroundWrite
            };
        }
        // Unverified or degraded completions always land on the pending screen. With no rows yet,
        // a one-row projection is made at the current revision from the placement; for example,
        // revision 5 with 0 rows becomes revision 5 with 1 row, which a later same-revision
        // projection merges by taking the larger count.
        var delivered = _pending.Count > 0
            ? _pending
            : new DictationOverlayPendingProjection(_pending.Revision, 1,
                _pending.PersistenceStatus, placement?.Status, placement?.Certainty);
        _pending = delivered;
        var deliveryState = PendingState(revision, generation.Sequence, delivered);
        if (update.Kind != DictationUpdateKind.CompletedDegraded ||
            placement is not { Status: PlacementStatus.Typed, Certainty: DeliveryCertainty.Verified } ||
            placement.TargetKind != "clipboard" ||
            placement.Background != BackgroundDeliveryNote.RecoveryFull)
            return deliveryState;
        // A degraded clipboard-only completion with a full recovery store
        // carries that note on the pending screen.
        return deliveryState with { Background = BackgroundDeliveryNote.RecoveryFull };
    }

    /// <summary>
    /// Cancelled or NoText, timed from now.
    /// </summary>
    private DictationOverlaySnapshot ProjectShortTerminal(
        DictationUpdateKind kind,
        long revision,
        DictationGeneration generation)
    {
        _stateEnteredTimestamp = _timestampProvider();
        // Cancel is the user's own word. Otherwise a recent zero-signal
        // stream reported by the standby health check reclassifies the miss
        // as the microphone's condition instead of too-short audio.
        var micNoSignal = kind != DictationUpdateKind.Canceled &&
            MicStandbyHealth.RecentZeroSignal(_stateEnteredTimestamp);
        return NewState(revision, generation.Sequence,
            kind == DictationUpdateKind.Canceled
                ? DictationOverlayVisualState.Cancelled
                : DictationOverlayVisualState.NoText,
            correlationId: generation.Id) with
        {
            IsTooShort = kind == DictationUpdateKind.TooShort && !micNoSignal,
            IsMicNoSignal = micNoSignal,
            IsMicSilence = micNoSignal && MicStandbyHealth.RecentNumericSilence(_stateEnteredTimestamp)
        };
    }

    /// <summary>
    /// A partial or unverified dispatch certainty takes precedence over the placement status; any
    /// status not listed maps to Other.
    /// </summary>
    private static DictationOverlayPendingReason PendingReason(
        DictationOverlayPendingProjection projection) =>
        projection.LatestDeliveryCertainty == DeliveryCertainty.PartiallyDispatched
            ? DictationOverlayPendingReason.PartiallyDispatched
            : projection.LatestDeliveryCertainty == DeliveryCertainty.DispatchedUnverified
                ? DictationOverlayPendingReason.DispatchedUnverified
                : projection.LatestStatus switch
                {
                    PlacementStatus.ActivationDisabled => DictationOverlayPendingReason.ActivationDisabled,
                    PlacementStatus.UnsafePassword => DictationOverlayPendingReason.UnsafePassword,
                    PlacementStatus.UnsafeElevated => DictationOverlayPendingReason.UnsafeElevated,
                    PlacementStatus.ReadOnly => DictationOverlayPendingReason.ReadOnly,
                    PlacementStatus.InputRejected => DictationOverlayPendingReason.InputRejected,
                    PlacementStatus.VerificationFailed => DictationOverlayPendingReason.VerificationFailed,
                    PlacementStatus.ClipboardUnavailable => DictationOverlayPendingReason.ClipboardUnavailable,
                    PlacementStatus.ClipboardUnsupported => DictationOverlayPendingReason.ClipboardUnsupported,
                    PlacementStatus.ClipboardChanged => DictationOverlayPendingReason.ClipboardChanged,
                    PlacementStatus.DispatchedUnverified => DictationOverlayPendingReason.DispatchedUnverified,
                    PlacementStatus.DeferredToUser => DictationOverlayPendingReason.DeferredToUser,
                    _ => DictationOverlayPendingReason.Other
                };

    /// <summary>
    /// "MIC_PERMISSION" is matched before the general "MIC_" prefix; a null or unlisted code gives
    /// General.
    /// </summary>
    private static DictationOverlayErrorReason ErrorReason(string code) =>
        code switch
        {
            "MIC_PERMISSION" => DictationOverlayErrorReason.MicrophonePermission,
            _ when code is not null && code.StartsWith("MIC_", StringComparison.Ordinal) =>
                DictationOverlayErrorReason.Microphone,
            "PROCESSING_TIMEOUT" => DictationOverlayErrorReason.ProcessingTimeout,
            "TRANSCRIBE" => DictationOverlayErrorReason.Transcription,
            "PIPELINE" => DictationOverlayErrorReason.TextPipeline,
            "RECOVERY_SAVE" => DictationOverlayErrorReason.RecoveryPersistence,
            _ => DictationOverlayErrorReason.General
        };

    /// <summary>
    /// Every kind not listed, including all terminal outcomes, is phase 4.
    /// </summary>
    private static int Phase(DictationUpdateKind kind) => kind switch
    {
        DictationUpdateKind.RecordingArmed => 1,
        DictationUpdateKind.RecordingStarted => 2,
        DictationUpdateKind.ProcessingStarted => 3,
        _ => 4
    };

    /// <summary>
    /// A blank hidden snapshot with no generation, metrics, pending rows or correlation id.
    /// </summary>
    private static DictationOverlaySnapshot Hidden(long revision) => new(
        revision,
        null,
        DictationOverlayVisualState.Hidden,
        0,
        0,
        0,
        0,
        0,
        PendingPersistenceStatus.NotConfigured,
        null,
        DictationOverlayPendingReason.None,
        DictationOverlayErrorReason.None,
        null,
        true,
        default,
        false,
        false);

    /// <summary>
    /// Metrics are zeroed and the pending fields come from _pending; callers adjust text, notices
    /// and flags through `with`.
    /// </summary>
    private DictationOverlaySnapshot NewState(
        long revision,
        long? generationSequence,
        DictationOverlayVisualState state,
        DictationOverlayPendingReason pending = DictationOverlayPendingReason.None,
        DictationOverlayErrorReason error = DictationOverlayErrorReason.None,
        Guid? correlationId = null) => new(
            revision,
            generationSequence,
            state,
            0,
            0,
            0,
            0,
            _pending.Count,
            _pending.PersistenceStatus,
            _pending.LatestDeliveryCertainty,
            pending,
            error,
            correlationId,
            true,
            default,
            false,
            false);

    /// <summary>
    /// Priority order: unsaved rows, then a queued notice (held back during a persistence failure),
    /// then a persistence error, then hidden.
    /// </summary>
    private DictationOverlaySnapshot ProjectIdle(long revision, long? generationSequence)
    {
        if (_pending.Count > 0)
            return PendingState(revision, generationSequence, _pending);
        // The surface is free and nothing is waiting as a row: a deferred
        // notice surfaces now, through the same presentation path as any other.
        if (_queuedNotice != DictationOverlayNoticeReason.None &&
            !IsPersistenceFailure(_pending.PersistenceStatus))
        {
            var queued = _queuedNotice;
            _queuedNotice = DictationOverlayNoticeReason.None;
            _stateEnteredTimestamp = _timestampProvider();
            _returnedTimestamp = null;
            return NewState(revision, generationSequence,
                DictationOverlayVisualState.Notice) with { Notice = queued };
        }
        // A persistence failure with no rows keeps an error screen up, and Advance never times
        // that error out.
        if (IsPersistenceFailure(_pending.PersistenceStatus))
            return NewState(revision, generationSequence,
                DictationOverlayVisualState.Error,
                error: DictationOverlayErrorReason.RecoveryPersistence) with
            {
                GenerationSequence = generationSequence
            };
        return Hidden(revision) with
        {
            PendingPersistenceStatus = _pending.PersistenceStatus
        };
    }

    /// <summary>
    /// A projection equal to the dismissed one stays hidden unless it carries a persistence
    /// failure.
    /// </summary>
    private DictationOverlaySnapshot PendingState(
        long revision,
        long? generationSequence,
        DictationOverlayPendingProjection projection)
    {
        if (projection == _dismissedPending &&
            !IsPersistenceFailure(projection.PersistenceStatus))
            return HiddenWithPending(revision, generationSequence, projection);
        // Restarts the clock so PendingVisible counts from this screen.
        _stateEnteredTimestamp = _timestampProvider();
        return new DictationOverlaySnapshot(
            revision,
            generationSequence,
            DictationOverlayVisualState.Pending,
            0,
            0,
            0,
            0,
            projection.Count,
            projection.PersistenceStatus,
            projection.LatestDeliveryCertainty,
            PendingReason(projection),
            IsPersistenceFailure(projection.PersistenceStatus)
                ? DictationOverlayErrorReason.RecoveryPersistence
                : DictationOverlayErrorReason.None,
            _current.CorrelationId,
            true,
            default,
            false,
            false);
    }

    private DictationOverlaySnapshot HiddenWithPending(
        long revision,
        long? generationSequence,
        DictationOverlayPendingProjection projection) => Hidden(revision) with
        {
            GenerationSequence = generationSequence,
            PendingCount = projection.Count,
            PendingPersistenceStatus = projection.PersistenceStatus,
            PendingDeliveryCertainty = projection.LatestDeliveryCertainty
        };

    private DictationOverlaySnapshot WithPending(
        DictationOverlaySnapshot snapshot,
        long revision) => snapshot with
        {
            Revision = revision,
            PendingCount = _pending.Count,
            PendingPersistenceStatus = _pending.PersistenceStatus,
            PendingDeliveryCertainty = _pending.LatestDeliveryCertainty
        };

    /// <summary>
    /// These three statuses count as persistence failures; the resulting error screens are not
    /// dismissed by time.
    /// </summary>
    private static bool IsPersistenceFailure(PendingPersistenceStatus status) =>
        status is PendingPersistenceStatus.InvalidData
            or PendingPersistenceStatus.IoFailure
            or PendingPersistenceStatus.ProtectionFailure;

    private static bool IsHealthyRecoveredPending(
        DictationOverlayPendingProjection projection) =>
        projection.PersistenceStatus is PendingPersistenceStatus.Safe or PendingPersistenceStatus.CleanupPending;

    /// <summary>
    /// Revision and count must be non-negative, and an empty projection may carry no latest status
    /// or certainty.
    /// </summary>
    private static bool IsValid(DictationOverlayPendingProjection projection) =>
        projection.Revision >= 0 && projection.Count >= 0 &&
        (projection.Count > 0 ||
         projection.LatestStatus is null && projection.LatestDeliveryCertainty is null);

    /// <summary>
    /// The same revision rules as ApplyPending: an older candidate is ignored, a newer one
    /// replaces, and an equal revision merges.
    /// </summary>
    private DictationOverlayPendingProjection ResolvePendingCandidate(
        DictationOverlayPendingProjection candidate)
    {
        if (candidate.Revision < _pending.Revision)
            return _pending;
        if (candidate.Revision != _pending.Revision)
            return candidate;
        return MergeSameRevisionFailClosed(_pending, candidate);
    }

    /// <summary>
    /// Same-revision conflicts keep the riskier value of each part. Example: current {count 2,
    /// Safe, Verified} and candidate {count 1, IoFailure, DispatchedUnverified} merge to {count 2,
    /// IoFailure, DispatchedUnverified}.
    /// </summary>
    private static DictationOverlayPendingProjection MergeSameRevisionFailClosed(
        DictationOverlayPendingProjection current,
        DictationOverlayPendingProjection candidate)
    {
        if (current == candidate)
            return current;
        var persistenceStatus = PersistenceRisk(candidate.PersistenceStatus) >
            PersistenceRisk(current.PersistenceStatus)
                ? candidate.PersistenceStatus
                : current.PersistenceStatus;
        var delivery = DeliveryRisk(candidate) > DeliveryRisk(current)
            ? candidate
            : current;
        return new DictationOverlayPendingProjection(
            current.Revision,
            Math.Max(current.Count, candidate.Count),
            persistenceStatus,
            delivery.LatestStatus,
            delivery.LatestDeliveryCertainty);
    }

    /// <summary>
    /// Ties keep the current projection's delivery fields, because the merge replaces them only on
    /// a strictly higher score.
    /// </summary>
    private static int DeliveryRisk(DictationOverlayPendingProjection projection) =>
        projection.LatestDeliveryCertainty switch
        {
            DeliveryCertainty.PartiallyDispatched => 4,
            DeliveryCertainty.DispatchedUnverified => 3,
            DeliveryCertainty.NotAttempted => 2,
            DeliveryCertainty.Verified => 1,
            _ => 0
        };

    /// <summary>
    /// Every status not listed, such as Safe or NotConfigured, scores 1, so the merge never trades
    /// one of them for another at the same revision.
    /// </summary>
    private static int PersistenceRisk(PendingPersistenceStatus status) => status switch
    {
        PendingPersistenceStatus.IoFailure => 5,
        PendingPersistenceStatus.ProtectionFailure => 4,
        PendingPersistenceStatus.InvalidData => 3,
        PendingPersistenceStatus.CleanupPending => 2,
        _ => 1
    };
}
