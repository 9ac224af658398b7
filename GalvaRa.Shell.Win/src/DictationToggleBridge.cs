using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Routes hotkey toggles and correction pastes into the coordinator, holding the toggle gate's
/// operation id across each await so a result is acted on only while that operation still owns the
/// gate.
/// </summary>
internal sealed class DictationToggleBridge
{
    private readonly DictationCoordinator _coordinator;
    private readonly HotkeyToggleCommandGate _hotkeyToggleGate;
    private readonly ForegroundTicket? _foregroundTicket;
    private readonly ProcessCriticalFailureRouter _criticalFailures;
    private readonly Action<OverlayStartAcknowledgement> _acknowledgeStart;
    private readonly Action<DictationGeneration, long> _acknowledgeStop;
    private readonly Action<long, long, IDictationLatencyTrace> _startObserved;
    private readonly Action<HotkeyToggleSignal, Guid> _recordTicket;

    internal Func<Guid, (bool carried, string kind)>? ReadStopDiagnostics { get; set; }
    private readonly Action<string, object?> _log;
    private readonly Action<bool> _commandFailed;
    private readonly Func<bool>? _offerOpen;
    private readonly Action<Guid>? _retireUnacceptedStart;
    // A plain stop arrives on the WH_KEYBOARD_LL callback while the physical
    // toggle's own start is still awaiting the coordinator. Marking owner L
    // Finishing at that instant made start return STOP, took the StopAsync
    // branch and threw InvalidTransition. Store the facts observed at
    // acceptance time; no extra worker, no OS call on the hook, and the last
    // stop wins.
    private QueuedStop? _queuedStop;
    // A start completing inside DisplayConfirmed delivery is real recording,
    // not the taskbar merely popping. Its ready signal appears after that
    // delivery, so completion-order checks are not an ownership proof. This
    // Operation-bound fact lets the same stack consume that one provisional
    // signal synchronously; every other or later start still needs a new,
    // end-to-end passed offer probe.
    private object? _startDuringOffer;

    /// <summary>
    /// True only when the given generation is the one recorded for a start that began while an
    /// offer was open.
    /// </summary>
    internal bool StartedDuringOffer(Guid? generation) =>
        generation is { } g && Volatile.Read(ref _startDuringOffer) is Guid owner && owner == g;

    internal void ClearQueuedStop() => Interlocked.Exchange(ref _queuedStop, null);

    public DictationToggleBridge(
        DictationCoordinator coordinator,
        HotkeyToggleCommandGate gate,
        ForegroundTicket? ticket,
        ProcessCriticalFailureRouter criticalFailures,
        Action<HotkeyToggleSignal, Guid> recordTicket,
        Action<string, object?> log,
        Action<OverlayStartAcknowledgement> acknowledgeStart,
        Action<DictationGeneration, long> acknowledgeStop,
        Action<long, long, IDictationLatencyTrace> startObserved,
        Action<bool> commandFailed,
        Func<bool>? offerOpen = null,
        Action<Guid>? retireUnacceptedStart = null)
    {
        _recordTicket = recordTicket;
        _log = log;
        _commandFailed = commandFailed;
        _offerOpen = offerOpen;
        _retireUnacceptedStart = retireUnacceptedStart;
        _coordinator = coordinator;
        _hotkeyToggleGate = gate;
        _foregroundTicket = ticket;
        _criticalFailures = criticalFailures;
        _acknowledgeStart = acknowledgeStart;
        _acknowledgeStop = acknowledgeStop;
        _startObserved = startObserved;
    }

    private void RecordForegroundTicket(HotkeyToggleSignal signal, Guid owner) =>
        _recordTicket(signal, owner);

    private void Log(string name, object? detail = null) => _log(name, detail);

    /// <summary>
    /// Null when the event time is unset (zero or less) or later than the press, so a negative or
    /// meaningless age is never logged.
    /// </summary>
    private static long? AgeMs(long eventTimestamp, long pressTimestamp) =>
        eventTimestamp > 0 && pressTimestamp >= eventTimestamp
            ? (long)System.Diagnostics.Stopwatch.GetElapsedTime(
                eventTimestamp,
                pressTimestamp).TotalMilliseconds
            : null;

    /// <summary>A correction is already text; its paste must not wait for recognition.</summary>
    internal async Task<bool> PasteCanceledAsync(
        HotkeyToggleSignal signal,
        string text,
        IDictationLatencyTrace trace)
    {
        var correlationId = signal.CorrelationId;
        // Same refusal the hotkey paths get from this exact predicate. This is
        // the one caller that could still own a generation while the UI already
        // considered the session terminal, and it used to bypass the check.
        if (!_hotkeyToggleGate.IsIdle || _hotkeyToggleGate.RequestToggle(correlationId) != HotkeyToggleAction.Start)
        {
            _foregroundTicket?.Intent.DismissToggle(correlationId);
            return false;
        }

        var operationId = _hotkeyToggleGate.CurrentOperationId;
        DictationGeneration? generation = null;
        try
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            trace.TryMark(DictationLatencyStage.UiAccepted, now);
            // The control path has no physical press of its own; its accepted
            // time is the same completion fact a physical start records.
            _startObserved(signal.PhysicalHookTimestamp, now, trace);
            RecordForegroundTicket(signal, operationId);
            _foregroundTicket?.PrefetchClipboard();
            generation = await _coordinator.PasteCanceledAsync(
                new DictationStartRequest(correlationId, signal.PhysicalHookTimestamp, now, trace),
                text);
        }
        catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            Log("coordinator_command_error", new { Command = "PASTE_CANCELED", Error = ex.GetType().Name });
        }

        // Once the gate has moved on, a later operation owns it, so neither Reset nor a
        // queued-stop clear may touch its state; only the ticket for this operation is released
        // when nothing started.
        if (!_hotkeyToggleGate.OwnsOperation(operationId))
        {
            if (generation is null) _foregroundTicket?.Clear(operationId);
            return generation is not null;
        }

        // A paste that lands directly in Processing is completed through the processing path
        // instead of resetting the gate, which would drop the running generation.
        if (generation is not null &&
            _coordinator.CurrentGeneration == generation &&
            _coordinator.State == DictationState.Processing)
        {
            _hotkeyToggleGate.CompleteStartWhileProcessing(operationId);
            ClearQueuedStop();
            return true;
        }

        // Every other outcome ends this paste operation; success is reported only by whether a
        // generation came back.
        _hotkeyToggleGate.Reset();
        ClearQueuedStop();
        if (generation is null) _foregroundTicket?.Clear(operationId);
        return generation is not null;
    }

    internal async Task HandleAsync(HotkeyToggleSignal signal, IDictationLatencyTrace trace)
    {
        var correlationId = signal.CorrelationId;
        // A key can still reach us after the taskbar has disappeared; only a
        // live target with an idle coordinator may create a new recording.
        if (_hotkeyToggleGate.IsIdle && !_coordinator.CanStartRecording)
        {
            _foregroundTicket?.Intent.DismissToggle(correlationId);
            return;
        }

        var physicalTimestamp = signal.PhysicalHookTimestamp;
        var action = _hotkeyToggleGate.RequestToggle(correlationId);
        if (action == HotkeyToggleAction.Ignore)
        {
            _foregroundTicket?.Intent.DismissToggle(correlationId);
            return;
        }

        var operationId = _hotkeyToggleGate.CurrentOperationId;
        if (action == HotkeyToggleAction.StopAfterStart)
        {
            _foregroundTicket?.Intent.DismissToggle(correlationId);
            // Overwrites any earlier queued stop, so only the latest press is replayed once the
            // start completes and the gate returns Stop.
            Volatile.Write(ref _queuedStop, new QueuedStop(
                operationId,
                signal,
                System.Diagnostics.Stopwatch.GetTimestamp()));
            Log("hotkey_stop_queued");
            return;
        }

        // Kept for the error log below.
        var actionName = action == HotkeyToggleAction.Start ? "START" : "STOP";

        try
        {
            if (action == HotkeyToggleAction.Start)
            {
                ClearQueuedStop();
                var acceptedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                trace.TryMark(DictationLatencyStage.UiAccepted, acceptedTimestamp);
                var request = new DictationStartRequest(
                    correlationId,
                    physicalTimestamp,
                    acceptedTimestamp,
                    trace);
                _startObserved(physicalTimestamp, acceptedTimestamp, trace);
                RecordForegroundTicket(signal, operationId);
                _foregroundTicket?.PrefetchClipboard();

                // Presentation is intentionally before this await. StartAsync does not return
                // until backend admission/microphone start is complete, while the visible
                // transition is transient work and must not become part of recording latency.
                trace.TryMark(DictationLatencyStage.OverlayShowRequested, System.Diagnostics.Stopwatch.GetTimestamp());
                // The only ready delivery legitimately expected in this
                // synchronous spawn is the state kicked by our own present;
                // it is delivered inside that call, before this one runs. This
                // fact has no owner and is demanded exactly once in the
                // existing OnStateChanged stack, so an unrelated or delayed
                // signal is returned unchanged.
                Volatile.Write(ref _startDuringOffer,
                    _offerOpen?.Invoke() == true ? (object)correlationId : null);
                _acknowledgeStart(new OverlayStartAcknowledgement(
                    correlationId,
                    acceptedTimestamp,
                    TransientUiPresented: false,
                    DisplayPresentDurationMs: 0));
                var generation = await _coordinator.StartAsync(request);
                if (generation is null)
                {
                    // A start the coordinator refused is retired before the ownership check, so it
                    // happens even when a later operation now holds the gate.
                    _retireUnacceptedStart?.Invoke(correlationId);
                }
                // The same ownership rule as the paste path: after the await another toggle may
                // own the gate, and completing or resetting it here would corrupt that operation.
                if (!_hotkeyToggleGate.OwnsOperation(operationId))
                {
                    _foregroundTicket?.Clear(operationId);
                    return;
                }
                var isListening = generation is not null &&
                    _coordinator.CurrentGeneration == generation &&
                    _coordinator.State == DictationState.Listening;
                var startedWhileProcessing =
                    generation is not null &&
                    _coordinator.CurrentGeneration == generation &&
                    _coordinator.State == DictationState.Processing;
                // CompleteStart can hand back Stop when a stop was queued meanwhile, which the
                // block below then carries out in this same call.
                action = startedWhileProcessing
                    ? _hotkeyToggleGate.CompleteStartWhileProcessing(operationId)
                    : _hotkeyToggleGate.CompleteStart(operationId, isListening);
                if (!isListening && !startedWhileProcessing)
                {
                    _foregroundTicket?.Clear(operationId);
                }
            }

            if (action == HotkeyToggleAction.Stop)
            {
                actionName = "STOP";
                // Reaching a terminal completion beats any target-page decision: delivery
                // intent must not gate how dictation ends.
                _foregroundTicket?.Intent.DismissToggle(correlationId);
                var state = _coordinator.State;
                if (state != DictationState.Listening)
                {
                    // Processing with our own operation id means the start completed straight into
                    // processing and that start's completion already owns the session, so only the
                    // queued stop is dropped.
                    if (state == DictationState.Processing && _coordinator.CurrentGeneration?.Id == operationId)
                    {
                        // The stop raced our own start and the original
                        // HandleAsync's completion owns delivery. Recording
                        // would mean delivering the same generation twice.
                        ClearQueuedStop();
                        return;
                    }
                    _hotkeyToggleGate.Reset();
                    ClearQueuedStop();
                    _foregroundTicket?.Clear(operationId);
                    Log(
                        "hotkey_toggle_state_mismatch",
                        new { State = DictationState.Listening.ToString(), CoordinatorState = _coordinator.State.ToString() });
                    return;
                }
                var generation = _coordinator.CurrentGeneration!.Value;
                var queued = Interlocked.Exchange(ref _queuedStop, null);
                // A queued stop belongs to the operation that was pending when it arrived; a
                // different owner means this listening session is not the one that stop was aimed
                // at.
                if (queued is not null && queued.Owner != operationId)
                {
                    // Earlier work reset or replaced its owner; that predecessor
                    // must never stop this new recording.
                    return;
                }
                // A replayed stop uses the signal and accepted time captured at the press, not the
                // moment the start finished.
                if (queued is not null) signal = queued.Signal;
                var acceptedAt = queued?.AcceptedAt ?? System.Diagnostics.Stopwatch.GetTimestamp();
                if (_foregroundTicket is not null)
                {
                    var stopped = _foregroundTicket.ApplyPhysicalStop(signal, operationId);
                    var stopRead = ReadStopDiagnostics?.Invoke(operationId) ?? (false, null);
                    Log("stop_target", new
                    {
                        Verdict = stopped.Verdict.ToString(),
                        stopped.Diff,
                        stopped.Adopted,
                        stopped.ByLine,
                        Sticky = stopped.Sticky,
                        signal.LastForegroundVisible,
                        signal.LastForegroundSameProgram,
                        TargetInputAgeMs = AgeMs(signal.LastPhysicalInput, signal.PhysicalHookTimestamp),
                        ForegroundAgeMs = AgeMs(signal.ForegroundSince, signal.PhysicalHookTimestamp),
                        ForegroundAgeUnknown = signal.ForegroundAgeUnknown,
                        // Classification only; stereo never changes `adopted` or correctness.
                        Carried = stopRead.carried,
                        StopKind = stopRead.kind,
                    });
                }
                _foregroundTicket?.PrefetchAtStop();
                _acknowledgeStop(generation, acceptedAt);
                await _coordinator.StopAsync();
            }
            else
            {
                ClearQueuedStop();
            }
        }
        catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            // Only a start that failed is retired; a failed stop has no unaccepted start to undo.
            if (actionName == "START") _retireUnacceptedStart?.Invoke(correlationId);
            _foregroundTicket?.Clear(operationId);
            // A failure after losing ownership must not reset the gate or report a failure for a
            // successor's operation.
            if (!_hotkeyToggleGate.OwnsOperation(operationId))
                return;
            _hotkeyToggleGate.Reset();
            ClearQueuedStop();
            Log("coordinator_command_error", new { Action = actionName, Error = ex.GetType().Name });
            _commandFailed(actionName == "START");
        }
    }

    private sealed record QueuedStop(Guid Owner, HotkeyToggleSignal Signal, long AcceptedAt);
}
