using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalvaRa.Core;
using Velopack;

namespace GalvaRa.Shell.Win;

public sealed partial class TrayContext : ApplicationContext {
    internal void AttachTargetPicks(TargetPickState picks) {
        // The capsule's target is only the menu row — but it is streamed whether the
        // capsule is shown or not, so a held dictation's pick applies while its words
        // come later.
        if (_targetPicks != null || _targetFeed == null || _resting is null) return;
        _targetPicks = picks;
        // The truthful "saved here" signal for a pick chip: after a release the
        // coordinator knows which dictation that release stopped, so a hold can
        // tell whether it stopped one — same moment, no race.
        _toggleBridge.ReadStopDiagnostics = picks.StopDiagnostics;
        // Identity alone is not admission: Control, Enter, and stale menu
        // commands may return it without releasing a gesture. The ticket additionally
        // needs the predecessor's terminal decision, so a double-stop cannot expose
        // the previous window while the new generation is still unreleased.
        if (_foregroundTicket is { } startRequests) {
            startRequests.HasStartDecision = picks.HasStartDecision;
            startRequests.PrepareDestinationAtStop = picks.PrepareStop;
            startRequests.DestinationOf = picks.DestinationOf;
        }
        // "Where will my words go right now?" — settled by the coordinator's ticket
        // and the chip's lock, computed before the label exists. Downgrades NEVER
        // blank the label: a destination that cannot be proven gets shown, struck
        // through once elsewhere in the feed (see OverlayTargetResolver).
        _targetFeed.Routing = picks.RoutingNow;
        _targetFeed.Decorate = picks.Decorate;
        // The capsule's one unlock: the key-cap is exactly where the gesture
        // would have released, so it speaks like every other stop and reveals
        // the rows.
        CapsulePick.Unlock = picks.TryUnlockFromCap;
        // Mirroring, not lock-lite: the feed only ever REPLACES its own target,
        // so a chosen pick outranks every refresh. A window that reappeared is
        // actively mirrored again — today's assignment skipped a renamed or vanished
        // pick because it was already non-empty.
        ProcessElevationProbe elevation = new();
        // The probe, the elevation answer and the process id are read once here and shared by the
        // window list, the sticky wiring and every click below.
        bool selfElevated = ProcessElevationProbe.IsCurrentProcessElevated();
        int ownProcessId = Environment.ProcessId;
        CapsulePick.ListWindows = () => BackgroundWindows.List(ownProcessId, selfElevated, elevation);
        CapsulePick.Current = () => picks.Choice;
        CapsulePick.Choose = window => picks.PickChanged(window, captureStartRequestIfIdle: true);
        // The handler is kept in a field so the same delegate can be unsubscribed later. It runs
        // on the UI thread, and the null-conditional skips it once the resting capsule is gone.
        picks.Changed += _targetPickChanged = window => Marshal(() => _resting?.PickChanged(window));
        // Named windows are what the matrix compares an exe-named identity's
        // destination against: a window named like an exe is only that exe when
        // it owns that exe's documents. Event-driven, like the list itself.
        CapsulePick.Named = () => _targetFeed.NamedWindow;
        // The right-click's first choice: the window frontmost right now, quite
        // possibly one a moment ago. Chosen WITHOUT switching focus — the click
        // already decided.
        CapsulePick.ChooseFront = picks.ChooseFront;
        // A report model that is not a string-keyed dictionary is logged as null fields rather
        // than rejected.
        CapsulePick.Report = model => _log.Log("secenek", model as Dictionary<string, object?>);
        // Moving the pasting window repositions the rows, so they can never hang
        // above a menu that left.
        _hotkey.ForegroundMoved += _windowsMoved = () => Marshal(_resting.PointTargetChanged);
        AttachStickyTarget(picks, elevation, selfElevated, ownProcessId);
    }

    /// Wires sticky destination memory around an already-attached pick state: the
    /// filter that names the reason writes were refused and lets an armed gesture's
    /// issue path reject them, the writability/removal feed, and the click signal
    /// that makes a click on a remembered window count as the user having put the
    /// words there.
    private void AttachStickyTarget(TargetPickState picks, IProcessElevationProbe elevation, bool selfElevated, int ownProcessId) {
        // Describe a function that COMPETES with pressing: every identity read
        // it makes holds the one lock the gesture's own reads need, so the whole
        // body returns null the moment the lock cannot be taken — a release must
        // never wait behind a memory read. The off-lock revalidations use
        // Unverified with it, never the
        // synchronous Undamaged.
        picks.Describe = front => BackgroundWindows.Describe(
            front.WindowHandle, front.ProcessId, ownProcessId, elevation);
        // The source is logged as its name, or null when there is no source.
        picks.StickyEvent += (what, source, reason) => _log.Log("sticky_target",
            new { what, source = source?.ToString(), reason });
        // The field is copied into a local so all three assignments below go to the same feed
        // instance.
        var targetFeed = _targetFeed;
        if (targetFeed != null) {
            // The ticket's address opens writes: the feed often learns of a hold only
            // after its title's ticket already exists, and today nothing RE-SETS the
            // label to permit it — so the change and the memory's first writable
            // result are bound Changed-then-Writable on the capsule's one sequential
            // channel, carrying the very same front/ticket the resolution already has.
            // ticketProbe is continuous and drops the budget to zero while the two
            // readings disagree.
            targetFeed.Writable = (window, front, ticket) => StickyRoute.Check(
                window, front, ticket, (uint)ownProcessId, elevation, selfElevated);
            // Only closure is forgotten here. Writability is re-checked on each call through
            // StickyRoute.Check.
            targetFeed.Closed = window => picks.Forget(window, "closed");
            targetFeed.Warned = write => _log.Log("sticky_target",
                new { what = "unwritable", source = (string?)null, reason = write.ToString() });
        }
        // The gesture could not have reached a window hidden. Overlap can: an
        // always-on-top utility above an editor with stickies (a reported
        // capture, 0057), which the topmost point.
        //
        // Its NARROW twin, beside it: whether that window is a different pick —
        // and selecting its title derives what the destination MEANS, the same
        // signal without the executable's name in it. One handler, one filter,
        // one reading of the pixel. Remembering it costs nothing else today and
        // is what makes that feature exist.
        _hotkey.WindowClicked += _windowClicked = (x, y, root, processId) => {
            // The timestamp is taken on the hook's thread, before the worker is queued. The stick
            // records when the click happened, not when the worker got around to it.
            long at = Stopwatch.GetTimestamp();
            // WindowClicked returns false after one bounded probe, but probe
            // expiry does not stop the child process from completing its pixel
            // read. Only that probe's acknowledged snapshot may be classified.
            long clickMouse = _hotkey.DiagnosticInputAt;
            // The pixel and window reads run off the hook thread and are never awaited. Ordinary
            // exceptions are swallowed, so a failed read only means the click is not counted.
            _ = Task.Run(() => {
                try {
                    // A coordinate can fail, time out, overlap a higher point, or
                    // land on our own windows: each is a way the click is not read,
                    // and the sticky attempt behind it must not vanish.
                    if (processId <= 0) return; // no window under the point at all
                    // The process id is narrowed to uint only after the check above has ruled out
                    // zero and negative values.
                    var facts = StickyClick.Read(x, y, (nint)root, (uint)processId, ownProcessId);
                    _hotkey.RefineDiagnosticClick(clickMouse, root, facts.Hit);
                    bool counted = StickyClick.Counts(facts);
                    // A BAD READING (timed out, or a higher point fades it) is the
                    // case the signal raises: nothing else on the gesture's path
                    // records that the click was not read.
                    if (StickyClick.Slow(facts)) {
                        // Only slow or faded readings are logged. Ordinary clicks leave no line.
                        _log.Log("sticky_click", new { counted, facts.HitTimedOut, facts.HitMs });
                    }
                    if (!counted) return;
                    // The overlap case names its own remedy: an already-addressed pick
                    // is REFRESHED in place — new input, same fate, and the label keeps
                    // explaining the send. Remembering starts ONLY from a
                    // first stick and its own-address placement armed.
                    if (picks.StickAgain((nint)root, (uint)processId, at)) return;
                    var window = BackgroundWindows.Describe((nint)root, (uint)processId, ownProcessId, elevation);
                    // A window that can no longer be described is simply not remembered.
                    if (window != null) picks.Stick(window, StickySource.Click, at);
                } catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { }
            });
        };
    }

    /// Let dictation wait for the speech engine only when a GPU engine is still
    /// expected. VAD-only mode starts from local gesture evidence.
    internal void AllowRecordingWhileEngineStarts(Func<bool> gpuStartExpected) {
        // This must be called after the ASR command object exists; the null-forgiving operator
        // makes no check.
        _asrCommands!.RecordWhilePreparing = gpuStartExpected;
    }

    private void Marshal(Action action) {
        try {
            // Work is posted only when the anchor's handle exists and the caller is off its
            // thread. Before the handle is created, the action runs inline on the caller's thread.
            // Ordinary exceptions from either path are logged, never rethrown.
            if (_anchor.IsHandleCreated && _anchor.InvokeRequired) _anchor.BeginInvoke(action);
            else action();
        } catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures)) {
            _log.Log("marshal_error", new { exception = ex.GetType().Name, operation = "UI_MARSHAL" });
        }
    }

    /// <summary>
    /// Because this is async void, an exception that escaped would go to the synchronization
    /// context. Ordinary failures are caught here instead, and the toggle's correlation is
    /// dismissed so it does not stay pending.
    /// </summary>
    private async void OnToggleRequested(HotkeyToggleSignal signal, IDictationLatencyTrace trace) {
        try {
            await HandleToggleRequestAsync(signal, trace);
        } catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures)) {
            // The dismissal comes before logging and the error report, so the intent is released
            // even if reporting is slow.
            _foregroundTicket?.Intent.DismissToggle(signal.CorrelationId);
            _log.Log("coordinator_command_error", new {
                operation = "TOGGLE",
                exception = ex.GetType().Name
            });
            ReportUnexpectedErrorOnce();
        }
    }

    private bool PressStartsNewDictation() =>
        StartsNewDictation(_hotkeyToggleGate.IsIdle, _coordinator.State);

    /// <summary>
    /// A new dictation starts only when the gate is idle and nothing is recording. An idle gate
    /// during Processing still counts as a start.
    /// </summary>
    internal static bool StartsNewDictation(bool gateIdle, DictationState state) =>
        gateIdle && state != DictationState.Recording;

    /// <summary>
    /// Expiry blocks only presses that would start something new. A press that stops a running
    /// recording is never rejected for expiry.
    /// </summary>
    internal static bool RejectsPressForExpiry(ReleaseState release, bool gateIdle, DictationState state) =>
        release.BlocksNewDictation && StartsNewDictation(gateIdle, state);

    private void QueueReleaseWarning(ReleaseWarning warning) {
        DictationOverlayNoticeReason reason;
        try {
            reason = ReleaseLifetime.NoticeFor(warning);
            // MarkShown runs only from the overlay's callback, so a warning counts as shown only
            // once it is really displayed. A refused queue logs queued=false and leaves the
            // warning unmarked.
            if (!_overlay.TryQueueNotice(reason, Stopwatch.GetTimestamp(), () => {
                _releaseLifetime.MarkShown(warning);
                _log.Log("press_notice", new { reason = reason.ToString(), queued = true });
            }))
                _log.Log("press_notice", new { reason = reason.ToString(), queued = false });
        } catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures)) {
            // The warning itself is logged here because the notice reason may be what failed to
            // compute.
            _log.Log("press_notice", new { reason = warning.ToString(), queued = false });
        }
    }

    private void LogReleaseLifetime() {
        try {
            var state = _releaseLifetime.Evaluate();
            _log.Log("surum_suresi", new {
                daysLeft = state.DaysLeft,
                status = ReleaseLifetime.StatusName(state.Status)
            });
        } catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures)) { }
    }

    private void ReportSuggestionOrProblem() {
        string en = SupportLink.BuildForThisComputer();
        bool browserOpened = SupportLink.Open(en);
        // The clipboard is tried only when the browser did not open, thanks to the short-circuit.
        bool copied = !browserOpened && StaClipboardWriter.Write(en);
        // Never the link: a pasted log is the user's machine description, and the
        // same Log directory names their own Windows folder (SEC-13). Whether the
        // line reached the diary decides the outcome below, nothing else.
        _log.Log("support_link", new {
            opened = browserOpened, copied
        });

        // The capsule says nothing when the browser opened. Otherwise it reports whether the link
        // was copied or could not be delivered at all.
        if (!browserOpened) {
            Say(copied
                ? DictationOverlayNoticeReason.SupportLinkCopied
                : DictationOverlayNoticeReason.SupportLinkUnavailable, "menu");
        }
    }

    /// <summary>
    /// A refused arm is one animated sentence + one attention sound, once,
    /// reusing this app's overlay. A temporary top ring in the
    /// recording state color points at the start key. When overlay
    /// creation is transiently unavailable, do not attach the paused idle
    /// capsule to the refused physical-control surface.
    /// </summary>
    private void ShowPressNotice(DictationOverlayNoticeReason reason) {
        try {
            // The outcome is logged whether or not the overlay showed the notice, so a refused
            // notice still leaves a trace.
            bool overlayShown = _overlay.TryShowNotice(reason, Stopwatch.GetTimestamp());
            _log.Log("press_notice", new { reason = reason.ToString(), queued = overlayShown });
        } catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures)) {
            _log.Log("press_notice", new { reason = reason.ToString(), queued = false });
        }
    }

    /// <summary>
    /// Cancel-press observation against the moment the gesture-start USER
    /// COMMAND entered the coordinator (requestUtc - not key-down - so the
    /// short hold and the tray path are comparable). Once processing has
    /// begun, the recorded length is what the undo flow measured instead.
    /// </summary>
    private long CancelRecordedMs(DictationState state) {
        if (state == DictationState.Processing) {
            // During processing the undo flow's stopped length is used, rounded to whole
            // milliseconds. For example, 1.2346 s becomes 1235 ms.
            return (long)Math.Round(_undo.StoppedSeconds * 1000d);
        }
        // This is a volatile read because the start timestamp is written on another thread. Zero
        // or a negative value means no start was recorded, and the result is 0.
        long started = Volatile.Read(in _dictationStartRequestedTimestamp);
        if (started <= 0)
            return 0;
        return (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
    }

    /// <summary>The longest a canceled-text offer may stay on screen.</summary>
    /// <remarks>
    /// The notice's visible time, plus however long the key was held, plus a
    /// small slack — but never longer than UndoOfferLongest.
    /// </remarks>
    internal static TimeSpan UndoOfferLimit(TimeSpan held)
    {
        // A negative hold counts as zero, so a hold of -3 s adds nothing. The sum is then capped
        // at UndoOfferLongest.
        TimeSpan limit = OverlayTimePolicy.CanceledUndoVisible
            + (held > TimeSpan.Zero ? held : TimeSpan.Zero)
            + UndoOfferSlack;
        // Exactly at the cap, the cap itself is returned.
        return limit < UndoOfferLongest ? limit : UndoOfferLongest;
    }

    /// <summary>
    /// Is a hotkey press the user's undo attempt at this moment? On
    /// the 500 ms discrimination edge a non-press may still be RUNNING, clearing
    /// the offer off-thread; Enter edges on the window thread and cannot race. A
    /// false answer loses only the restore, never the dictation that just began.
    /// </summary>
    internal static bool UndoOfferShowing(long at, long now, TimeSpan held, bool showsNotice) =>
        at != 0 && showsNotice && Stopwatch.GetElapsedTime(at, now) < UndoOfferLimit(held);

    /// <summary>Whether the canceled-text offer is still on screen right now.</summary>
    private bool UndoOfferShowing() {
        long at = _undo.OfferAt;
        // Returns before reading the clock or querying the overlay when no offer was ever made.
        if (at == 0) return false;
        long now = Stopwatch.GetTimestamp();
        return UndoOfferShowing(at, now, UndoOfferClock.HeldFor(now), _overlay.ShowsNotice(DictationOverlayNoticeReason.CanceledUndo));
    }

    /// <summary>
    /// Was the press the tray is arming started while the canceled-text offer
    /// was showing — either as the bridge recorded it for that generation, or
    /// because the offer is on screen at this very instant?
    /// </summary>
    internal static bool ArmedDuringOffer(DictationToggleBridge? bridge, Guid? generation, Func<bool> offerShowingNow) {
        // Either source is enough. A null bridge or an unknown generation falls through to the
        // live check.
        return bridge?.StartedDuringOffer(generation) == true || offerShowingNow();
    }

    /// <summary>
    /// One offer ends — timeout, the user's new press, a record edit, or a
    /// whole dictation.
    /// </summary>
    private void DismissUndoOffer() {
        _undo.Dismiss();
    }

    /// <summary>
    /// Arrives on the native text-process thread, which is
    /// either the shell's message loop or an idle worker — so the notice is
    /// marshalled to the shell thread rather than touching the renderer from
    /// an arbitrary thread.
    /// </summary>
    private void OnCanceledTextReady(CanceledDictationText value)
    {
        Marshal(() => _undo.TextReady(value));
    }

    /// <summary>
    /// The capsule's undo button is a press inside the offer. No eighth edge and
    /// no deferred activation — the same choice the keyboard's Enter makes.
    /// </summary>
    private void OnCapsuleUndo()
    {
        _undo.Undo();
    }

    /// <summary>
    /// The tray's "Dikteyi başlat/durdur" item means what a toggle press means,
    /// forever — sent through the hotkey's own request edge, so a hold
    /// already running has priority and the tray can never steal or double a
    /// gesture. The menu's choice only counts while the state it was shown
    /// for is still the current one.
    /// </summary>
    private void TrayDictate(object? shownAt) {
        // Off-thread with every other press edge, behind the same gate.
        if (_hotkey != null) {
            // The state is read now and compared with the state the menu was shown for. Any change
            // turns the choice into None.
            ApplyTrayStep(TrayDictateStepFor(shownAt, _coordinator.State), _hotkey);
        }
    }

    /// <summary>One tray item's doing, after its recheck passed.</summary>
    internal static void ApplyTrayStep(TrayDictateStep step, ITrayDictationRequests requests) {
        if (step == TrayDictateStep.Start) {
            // The same serialized start edge as a physical hold. Its foreground
            // task may remain unobserved by the synchronous keyboard callback, but
            // the toggle bridge or UI-thread key bindings never wait behind it.
            requests.RequestCapsuleToggle();
        }
        else if (step == TrayDictateStep.Stop) {
            // A running capture always yields to the menu's Dur;
            // Kaydı bırakınca is pipeline-only.
            requests.RequestStopFromMenu();
        }
    }

    /// <summary>What the still-open menu may say THIS instant: the dictation in
    /// progress wins over everything else.</summary>
    internal static TrayDictateStep TaskCommandStep(DictationState state)
        => state == DictationState.Recording ? TrayDictateStep.Stop : TrayDictateStep.Start;

    /// <summary>What a tray choice means given the state the shown surface's
    /// wording was computed from — and what the same iteration computes now.
    /// Only "none" may become a visible rejection, so there it says why.</summary>
    internal static TrayDictateStep TrayDictateStepFor(object? shownAt, DictationState now)
        => shownAt is DictationState showed && showed == now
            ? showed switch {
                DictationState.Recording => TrayDictateStep.Stop,
                DictationState.Processing => TrayDictateStep.None,
                _ => TrayDictateStep.Start
            }
            : TrayDictateStep.None;

    private void OnCapsuleCancel(string via)
    {
        DictationCancelSignal signal;
        // Only a successful reservation proceeds, so a second cancel from the capsule cannot fire
        // while the first is still held.
        if (_coordinator.TryReservePhysicalCancel(out signal))
        {
            OnCancelRequested(signal, via);
        }
    }

    // Cancel must not block publication of an already asynchronous coordinator
    // update; the canceled message remains queued before any later terminal one.
    private void OnCoordinatorUpdated(DictationCoordinatorUpdate update)
    {
        DictationUpdateKind kind = update.Kind;
        // A generation starts on RecordingArmed, RecordingStarted or ProcessingStarted; every other
        // kind but IgnoredBusy ends its recording.
        bool starting = kind is DictationUpdateKind.RecordingArmed or DictationUpdateKind.RecordingStarted or DictationUpdateKind.ProcessingStarted;
        bool recordingEnded = !starting && kind is not DictationUpdateKind.IgnoredBusy;
        // Rule sources are told when a generation starts, and when it ends, on any terminal kind.
        // IgnoredBusy tells them nothing.
        if (update.Generation is DictationGeneration ruleGeneration)
        {
            if (starting)
            {
                _userRules?.DikteBasladi(ruleGeneration.Id);
                _ruleDownloader?.DikteBasladi(ruleGeneration.Id);
            }
            else if (kind is DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded or DictationUpdateKind.NoText or DictationUpdateKind.TooShort or DictationUpdateKind.TimedOut or DictationUpdateKind.Failed or DictationUpdateKind.Canceled)
            {
                _userRules?.DikteBitti(ruleGeneration.Id);
                _ruleDownloader?.DikteBitti(ruleGeneration.Id);
            }
        }
        // Every update with a generation that ends its recording ends the recording notices for that id.
        if (update.Generation is DictationGeneration terminalGeneration && recordingEnded)
            _recordingNotices.RecordingEnded(terminalGeneration.Id);
        // A canceled dictation's destination reservation retires HERE. Checking
        // only inside DestinationOf conflated "a title popup is open right now"
        // with "this generation committed": while a remembered terminal was open,
        // a cancel's disarm stopped at that popup and the reservation survived to
        // mint an armed lease for a save_batch that pastes nowhere. The popup
        // that asked continues on that title's shared ticket, already reserved,
        // so its own DestinationOf still binds without the reservation.
        if (update.Kind == DictationUpdateKind.Canceled && update.Generation is DictationGeneration disarmed)
            _targetPicks?.Canceled(disarmed.Id);
        // Attribution events, in kind order: paste_observed at the write's own
        // kind gate, then the target and resume sides of the title-pop pair. Each
        // is a no-op outside pairs and after a bounded wait.
        TargetHapRoute.UpdateOwnership(update, _targetPicks);
        // Count at the SAME generation key the word count uses:
        // for an unpaired writable result this ticket is still intact here
        // (actual placement is usually a later update; the direct time
        // continuation drains before terminal effects). The print branch
        // consumes the time continuation first, so a stored page cannot
        // count as the locked editor by mere readback.
        if (_statistics != null && update.Kind == DictationUpdateKind.ProcessingStarted
            && update.Generation is { } statGen) {
            // The window is captured while the ticket is still intact. A clipboard-only decision
            // comes first, then a locked destination, then the ticket's own target, and finally
            // default.
            _statisticsWindows[statGen.Id] =
                _targetPicks?.DecisionOf(statGen.Id) is { ClipboardOnly: true }
                    ? (default, true)
                    : _targetPicks?.DestinationOf(statGen.Id) is { } locked
                        // Statistics bills Android Studio's own preference. A chosen target's
                        // product process is its executable, not the launcher's creator.
                        ? (new ForegroundTarget(locked.Window, locked.ProcessId), false)
                        : (_foregroundTicket?.PeekTarget(statGen.Id) ?? default, false);
        }
        if (update.Generation is DictationGeneration gen)
        {
            if (update.Kind == DictationUpdateKind.ProcessingStarted)
                _foregroundTicket?.Intent.MarkProcessing(gen.Id);
            else if (update.Kind is DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded or DictationUpdateKind.NoText or DictationUpdateKind.TooShort or DictationUpdateKind.TimedOut or DictationUpdateKind.Failed or DictationUpdateKind.Canceled)
                _foregroundTicket?.Clear(gen.Id);
            if (update.Kind == DictationUpdateKind.Canceled)
                _targetPicks?.Canceled(gen.Id);
        }
        // The end-sound epoch is taken for the same set of kinds that ended the recording notices
        // above.
        long? recordedStartSound = update.Generation is DictationGeneration generation
            && recordingEnded
            ? DictationSounds.RecordingEnded(generation.Id)
            : null;
        // Only the measured press task may play the canceled-audio end cue; the
        // update callback's async speech completion must not imply residual tone
        // queues have drained.
        if (_resting != null && update.Kind == DictationUpdateKind.ProcessingStarted && !update.PastesCanceledText && recordedStartSound is { } epoch)
            Marshal(() => DictationSounds.PlayEnd(_lookStore.Read().Kind, epoch));
        DictationLatencyTrace? updateTrace = update.Generation is DictationGeneration updateGeneration && _latencyTraces.TryGetValue(updateGeneration.Id, out var tracedWorkflow) ? tracedWorkflow as DictationLatencyTrace : null;
        // The terminal snapshot is captured on the calling thread, before the update is
        // marshalled, so it reflects the coordinator at the moment of the update and not a later
        // state.
        TerminalUpdateSnapshot? terminalSnapshot = TerminalUpdateEffects.IsTerminal(update.Kind)
            ? TerminalUpdateSnapshot.Capture(
                _coordinator,
                _copySource,
                _engine as ISpeechGateStatusSource,
                updateTrace?.TextObservation,
                yeniMetinHatti: _candidatePipeline is not null,
                textProcessEntered: updateTrace?.TextProcessEntered ?? false)
            : null;
        // Hold is queued before the update is applied. Release is queued after it, and it
        // re-checks on the UI thread that no new recording has begun in between.
        if (starting)
            Marshal(_feedback.Hold);
        Marshal(() => ApplyCoordinatorUpdate(update, terminalSnapshot));
        if (recordingEnded)
            // Releasing the hold is the signal that pauses the pill — which only
            // matters while the 500 ms window can still decide. Released EARLIER,
            // the toast's 1 ms poll imports a PAUSED 60 ms tone.
            Marshal(() => { if (_coordinator.State != DictationState.Recording) _feedback.Release(); });
        if (_correctionWorkflow is IDesktopReviewLauncher reviewChanges)
            Marshal(reviewChanges.StatusChanged);
        if (_exitAfterDictation is { } exitPolicy)
            Marshal(() => ContinueExitAfterDictation(update));
    }

    private void OnOverlayFirstRendered(OverlayRenderReceipt receipt) {
        _shellObservations.Mark(ShellObservationKind.VisibleGeneration, receipt.CorrelationId, at: receipt.RenderedTimestamp);
        // One workflow's reservation remains present in its private retention slot until
        // a complete render receipt applies; a resumption/write metric
        // predecessor is retired separately and cannot stomp its answer.
        IDictationLatencyTrace? updateTrace = _latencyTraces.TryGetValue(receipt.CorrelationId, out var tracedWorkflow) ? tracedWorkflow : _terminalLatencies.TryGetValue(receipt.CorrelationId, out var retiredWorkflow) ? retiredWorkflow.Trace : null;
        // A trace stored under this id but carrying a different correlation is ignored rather than
        // marked.
        if (updateTrace is null || updateTrace.CorrelationId != receipt.CorrelationId) return;
        updateTrace.TryMark(DictationLatencyStage.OverlayFirstRendered, receipt.RenderedTimestamp);
        var mappedStage = receipt.State switch {
            DictationOverlayVisualState.Recording or DictationOverlayVisualState.LowSignal => DictationLatencyStage.RecordingVisualRendered,
            DictationOverlayVisualState.Processing or DictationOverlayVisualState.TakingLonger => DictationLatencyStage.ProcessingVisualRendered,
            DictationOverlayVisualState.Pasted => DictationLatencyStage.WrittenVisualRendered,
            _ => (DictationLatencyStage?)null
        };
        if (mappedStage is { } stage)
            updateTrace.TryMark(stage, receipt.RenderedTimestamp);
        // Only the written visual closes the terminal latency. The recording and processing
        // renders merely mark their stages.
        if (mappedStage == DictationLatencyStage.WrittenVisualRendered)
            FinishTerminalLatency(receipt.CorrelationId);
    }

    /// <summary>Credits this generation's outcome to statistics, keyed by its own
    /// generation so later polls or a replacement generation cannot contaminate it.</summary>
    private void CountForStatistics(DictationCoordinatorUpdate update)
    {
        if (_statistics is null || update.Generation is not DictationGeneration generation)
            return;
        try
        {
            switch (update.Kind)
            {
                case DictationUpdateKind.ProcessingStarted:
                    {
                        if (_foregroundTicket != null)
                        {
                            // TryRemove consumes the captured window, so each generation uses it
                            // once. When it is missing, the destination is worked out again here.
                            bool windowKnown = _statisticsWindows.TryRemove(generation.Id, out var removed);
                            bool clipboardOnly = windowKnown
                                ? removed.Clipboard
                                : _targetPicks?.DecisionOf(generation.Id) is { ClipboardOnly: true };
                            ForegroundTarget target = clipboardOnly
                                ? default
                                : !windowKnown
                                    ? _targetPicks?.DestinationOf(generation.Id) is { } locked
                                        // Statistics bills Android Studio's own preference. A chosen target's
                                        // product process is its executable, not the launcher's creator.
                                        ? new ForegroundTarget(locked.Window, locked.ProcessId)
                                        : _foregroundTicket.PeekForDisplay().Target
                                    : removed.Target;
                            // An empty target yields no window and no title, and the app name is
                            // derived from null values.
                            var window = target.IsEmpty
                                ? null
                                : OverlayTargetResolver.Resolve(
                                    target.WindowHandle,
                                    target.ProcessId,
                                    Environment.ProcessId);
                            string? title = window is null
                                ? null
                                : OverlayTargetResolver.RawTitle(target.WindowHandle);
                            _statisticsTargets[generation.Id] = (
                                DictationStatisticsApp.Name(window, title),
                                update.AutoStop == DictationAutoStopReason.Silence,
                                clipboardOnly);
                        }
                    }
                    break;
                case DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded:
                    {
                        bool known = _statisticsTargets.TryGetValue(generation.Id, out var target);
                        string app = known ? target.App : "Öteki";
                        // The recorded word count is preferred. Without it, words are estimated as
                        // characters divided by 6.6, so 66 characters count as 10 words.
                        int words = _recentDictations!.Snapshot().FirstOrDefault(
                                        entry => entry.GenerationId == generation.Id)?.WordCount
                                    ?? (int)Math.Round(update.CharacterCount / 6.6);
                        // Only Delivered or Clipboard placements count as exactly delivered. A
                        // missing placement counts as not delivered.
                        bool exactlyDelivered = update.Placement?.Status is PlacementStatus.Delivered or PlacementStatus.Clipboard;
                        double seconds = DictationStatisticsApp.SpokenSeconds(
                            update.AudioSeconds,
                            known && target.AutoStop);
                        if (known && target.Clipboard)
                            _statistics.RecordClipboard(words, seconds);
                        else
                            _statistics.RecordDelivered(app, words, seconds, exactlyDelivered);
                        // The per-generation entry is dropped once it has been recorded, so a
                        // repeated completion falls back to the "Öteki" app.
                        _statisticsTargets.Remove(generation.Id);
                        break;
                    }
                case DictationUpdateKind.Canceled:
                    _statistics.RecordCancelled();
                    _statisticsTargets.Remove(generation.Id);
                    break;
                case DictationUpdateKind.NoText
                    or DictationUpdateKind.TooShort
                    or DictationUpdateKind.TimedOut
                    or DictationUpdateKind.Failed:
                    _statisticsTargets.Remove(generation.Id);
                    // A capture that ended before processing started may still
                    // hold the window recorded for it; remove that identity here.
                    _statisticsWindows.TryRemove(generation.Id, out _);

                    break;
            }
        }
        catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            _log.Log("statistics_write", new { result = "failed", exception = ex.GetType().Name });
        }
    }

    private void ApplyCoordinatorUpdate(DictationCoordinatorUpdate update, TerminalUpdateSnapshot? terminal)
    {
        // The gate decides whether the update is visible. Accounting and presentation are passed
        // in as separate callbacks.
        _updateGate.Dispatch(update,
            visible => AccountCoordinatorUpdate(update, terminal, visible),
            () => PresentCoordinatorUpdate(update, terminal));
    }

    private void AccountCoordinatorUpdate(DictationCoordinatorUpdate update, TerminalUpdateSnapshot? terminal, bool visibleUpdate)
    {
        // The placement is recorded before statistics run, so both see the same generation's
        // recent entry.
        if (update.Kind is DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded
            && update.Generation is DictationGeneration placed
            && update.Placement is { } placement)
            _recentDictations!.TryRecordPlacement(placed.Id, placement);
        // An ordinary failure inside statistics is logged there and does not stop the steps that
        // follow.
        CountForStatistics(update);
        if (update.Kind is DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded)
            _ruleCounts?.Flush();
        CompleteLatencyTraceIfTerminal(update);
        _runtimeStatus.Observe(update);
        _undo.Finished(update);
        if (_autoStops.Observe(update) is { } autoStop)
        {
            _recentDictations!.TryRecordAutoStop(autoStop.Generation, autoStop.Reason);
            if (visibleUpdate)
                ShowAutoStopNoticeAsync(autoStop, update);
        }
        if (terminal != null)
        {
            TrayNotice? notice = TerminalUpdateEffects.Apply(update, terminal, visibleUpdate,
                (name, fields) => _log.Log(name, fields),
                () => {
                    ReportSilenceGuardOnce(terminal);
                    _memory?.AfterDictation();
                    _heapCompaction?.AfterDictation();
                });
            if (notice is { } hiddenNotice && update.Generation is DictationGeneration noticed)
                NotifyHiddenTerminal(noticed, hiddenNotice);
        }
        // The terminal operation completes last, after accounting, notices and the hidden-terminal
        // report.
        CompleteTerminalOperation(update, _hotkeyToggleGate, id => _foregroundTicket?.Clear(id));
    }
}
