/*
 * Keeps one live delivery ticket: a foreground target, an optional metadata task, an optional
 * native focus capture, the owning recording id and a source tag. It also keeps a per-recording
 * stash for tickets set aside when a new recording starts while the previous recording's delivery
 * intent is still processing. Start, stop, selection and sticky paths share one shape: read the
 * owner and the ticket epoch under _gate, build a PreparedPacket outside the lock, then re-check
 * the epoch and owner under the lock and commit only if nothing changed. Every commit and clear
 * bumps the epoch, so the writer that reaches the lock first wins and a slower one drops its
 * packet. Delivery intent sessions decide which recording may adopt a stop target or a selection,
 * and they carry the pinned root. Callers either peek at the ticket or consume it; consuming
 * removes a stashed entry or clears the live ticket, and records its source.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace GalvaRa.Shell.Win
{
    /// <summary>
    /// Holds the delivery target prepared for the current recording.
    /// The recording id is the owner of the prepared packet.
    /// </summary>
    internal sealed class ForegroundTicket
    {
        /// <summary>
        /// Window the next paste is aimed at; default when no ticket is held.
        /// </summary>
        private ForegroundTarget _target;
        /// <summary>
        /// Metadata probe task started by PreparePacketFor; it is handed out unawaited together
        /// with the target.
        /// </summary>
        private Task<FocusMetadataSnapshot?>? _metadata;
        private NativeFocusCapture? _nativeFocusCapture;
        /// <summary>
        /// Owner of the committed ticket; Guid.Empty means either an ownerless ticket from
        /// Record(ForegroundTarget) or no ticket at all.
        /// </summary>
        private Guid _recordingId;
        /// <summary>
        /// Recording whose start packet is being prepared outside the lock. ClearCore and Commit
        /// reset it, so Record's re-check fails if another write landed in between. While it is
        /// set, a checked consume for a different owner is refused.
        /// </summary>
        private Guid _preparingOwner;
        private NativeFocusCaptureReason _nativeFocusReason;
        /// <summary>
        /// Compare-and-set token: ClearCore and DiscardStopTarget increment it, so a packet
        /// prepared against an older value is not committed. Example: a path reads 7, a Clear bumps
        /// it to 8, and the later check sees 8 != 7 and returns without committing.
        /// </summary>
        private long _ticketEpoch;
        /// <summary>
        /// How the live ticket was produced; copied to _consumedSource when the ticket is consumed.
        /// </summary>
        private TicketSource _source;
        private TicketSource _consumedSource;

        /// <summary>
        /// Guards all ticket fields and _stopped. The metadata probe and the delegate callbacks are
        /// invoked outside it.
        /// </summary>
        private readonly object _gate = new();
        private readonly DeliveryIntentState _intent = new();
        /// <summary>
        /// Tickets stashed by Record(signal, id) for a recording whose intent was still processing
        /// when the next recording started. The checked ConsumeWithMetadata consumes them and
        /// RetargetForSticky retargets them.
        /// </summary>
        private readonly Dictionary<Guid, (PreparedPacket Packet, TicketSource Source)> _stopped = new();

        /// <summary>
        /// A null probe means PreparePacketFor never starts a metadata task.
        /// </summary>
        internal ForegroundTicket(IFocusMetadataProbe? metadataProbe = null)
        {
            MetadataProbe = metadataProbe;
        }

        internal IFocusMetadataProbe? MetadataProbe { get; }

        internal DeliveryIntentState Intent { get { return _intent; } }

        internal Action? ClipboardPrefetch { get; set; }

        /// <summary>
        /// Best-effort: exceptions from the callback are swallowed so a failed prefetch does not
        /// interrupt the caller. Exceptions that AudioEndpointExceptionPolicy.IsCritical flags
        /// still propagate.
        /// </summary>
        internal void PrefetchClipboard()
        {
            try
            {
                ClipboardPrefetch?.Invoke();
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
            }
        }

        /// <summary>
        /// Receives the recording id that owned the ticket at the moment of the stop press; this
        /// can be Guid.Empty.
        /// </summary>
        internal Action<Guid>? StopPrefetch { get; set; }
        /// <summary>User stop press: kick the clipboard prefetch and the
        /// stop prefetch for the current recording owner.</summary>
        internal void PrefetchAtStop()
        {
            PrefetchClipboard();
            Guid owner;
            // Only the owner read is locked. The callback runs after the gate is released, and its
            // non-critical exceptions are swallowed like the clipboard ones.
            lock (_gate)
                owner = _recordingId;
            try
            {
                StopPrefetch?.Invoke(owner);
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
            }
        }

        /// <summary>Start capture without a delivery owner. It is committed
        /// only while no delivery intent is active.</summary>
        public void Record(ForegroundTarget target)
        {
            // Closing every intent first leaves the ownerless capture competing only with other
            // start paths. The later Active check refuses it if a new intent began while the
            // packet was being prepared.
            _intent.CloseAll();
            long epoch;
            PreparedPacket packet;
            lock (_gate)
            {
                ClearCore();
                epoch = _ticketEpoch;
            }
            // No capture and a Guid.Empty owner, so the committed ticket is ownerless.
            packet = PreparePacketFor(target, null, Guid.Empty, NativeFocusCaptureReason.Unknown);
            lock (_gate)
            {
                // A changed epoch means another writer committed or cleared in the meantime; an
                // active intent means a session now owns delivery.
                if (_ticketEpoch != epoch || _intent.Active is not null)
                    return;
                Commit(packet, TicketSource.Start);
            }
        }

        /// <summary>
        /// Starts a recording from a hotkey toggle, or cancels with Guid.Empty. First it stashes
        /// the previous owner's ticket if that intent is still processing. It then begins or closes
        /// intents, clears the ticket and marks it as being prepared for recordingId. The packet
        /// built from the signal's captured target is committed only if no other writer intervened.
        /// </summary>
        internal void Record(
            HotkeyToggleSignal signal,
            Guid recordingId)
        {
            lock (_gate)
            {
                if (_recordingId != Guid.Empty)
                {
                    DeliveryIntentSession? priorIntent =
                        _intent.Get(_recordingId);
                    // The stash happens before ClearCore below wipes the live fields, so the
                    // earlier recording's delivery can still consume its own target by id.
                    if (priorIntent is { IsClosed: false, IsProcessing: true })
                    {
                        _stopped[_recordingId] =
                            (new PreparedPacket(
                                _target,
                                _metadata,
                                _nativeFocusCapture,
                                _recordingId,
                                _nativeFocusReason), _source);
                    }
                }
            }

            // A delivery intent begins only for a real physical press;
            // otherwise the other intents are closed.
            DeliveryIntentSession? intent = null;
            if (recordingId != Guid.Empty &&
                signal.PhysicalHookTimestamp > 0L)
            {
                intent = _intent.Begin(
                    recordingId, signal.PhysicalHookTimestamp);
            }
            else if (recordingId == Guid.Empty)
            {
                _intent.CloseAll();
            }
            else
            {
                // A non-physical toggle for a real recording closes only that recording's intent.
                _intent.Close(recordingId);
            }
            // Remembered so a non-physical start can tell whether another session became active
            // while its packet was being prepared.
            DeliveryIntentSession? priorDisplay = _intent.Active;
            long epoch;
            lock (_gate)
            {
                ClearCore();
                _preparingOwner = recordingId;
                epoch = _ticketEpoch;
            }
            // A Guid.Empty toggle only clears, so the ticket stays empty.
            if (recordingId == Guid.Empty)
                return;
            ForegroundTarget target = signal.CapturedTarget;
            (NativeFocusCapture? capture, NativeFocusCaptureReason reason) =
                StopTargetPolicy.Receipt(signal);
            PreparedPacket packet = PreparePacketFor(
                target, capture, recordingId, reason);
            lock (_gate)
            {
                // Commit resets _preparingOwner, so this check also fails if another Record
                // committed first.
                if (_ticketEpoch != epoch ||
                    _preparingOwner != recordingId)
                    return;
                // The commit and the pin travel together: every committed
                // target carries its own pin.
                if (intent is not null && (intent.IsClosed ||
                        (object?)_intent.Active != intent))
                    return;
                // With no intent of its own, a physical press (one where Begin returned none) is
                // not committed. A non-physical toggle is committed only if the active session is
                // still the one seen before preparation.
                if (intent is null &&
                    (signal.PhysicalHookTimestamp > 0L ||
                     (object?)_intent.Active != priorDisplay))
                    return;
                Commit(packet, TicketSource.Start);
                if (capture is not null)
                {
                    // Without an intent, the capture stays on the ticket but no root is pinned.
                    if (intent is null)
                        return;
                    intent.PinSelectedRoot(capture.Identity);
                }
            }
        }

        /// <summary>
        /// When a start decision exists, AdoptStopTarget decides the stop. Otherwise a stop whose
        /// native focus matches the start capture only refreshes the ticket and reports Same as
        /// adopted, and any other stop goes to AdoptStopTarget.
        /// </summary>
        internal StopAdoption ApplyPhysicalStop(
            HotkeyToggleSignal signal,
            Guid recordingId)
        {
            if (HasStartDecision?.Invoke(recordingId) == true)
                return AdoptStopTarget(signal, recordingId);
            if (RefreshFromMatchingStop(signal, recordingId))
                return new StopAdoption(StopTargetVerdict.Same, "none", true);
            return AdoptStopTarget(signal, recordingId);
        }

        internal bool RefreshFromMatchingStop(
            HotkeyToggleSignal signal,
            Guid recordingId)
        {
            if (HasStartDecision?.Invoke(recordingId) == true)
            {
                // With a decided start, the refresh defers to adoption and reports only its
                // Adopted flag.
                return AdoptStopTarget(signal, recordingId).Adopted;
            }
            ForegroundTarget target;
            long epoch;
            lock (_gate)
            {
                // StopMatches reads the live fields, so it is called only while _gate is held.
                if (!StopMatches(signal, recordingId))
                    return false;
                // StopMatches already required the signal's target to equal _target, so only the
                // capture changes. The new capture comes from the stop, with reason Captured.
                target = _target;
                epoch = _ticketEpoch;
            }
            // Prepare OUTSIDE the lock — a metadata probe can be slow.
            PreparedPacket packet = PreparePacketFor(
                target, signal.NativeFocusCapture, recordingId,
                NativeFocusCaptureReason.Captured);
            lock (_gate)
            {
                // Checked again because a commit or clear in between changes the epoch or the
                // fields that StopMatches compares.
                bool refreshed = _ticketEpoch == epoch &&
                    StopMatches(signal, recordingId);
                if (refreshed)
                    Commit(packet, TicketSource.Refresh);
                return refreshed;
            }
        }

        /// <summary>
        /// Sticky destination lookup; a non-null result routes the stop through AdoptStickyStop.
        /// </summary>
        internal Func<Guid, PickedWindow?>? DestinationOf { get; set; }

        /// <summary>
        /// True means the recording's start already decided a destination, which stops a plain stop
        /// capture from becoming the destination.
        /// </summary>
        internal Func<Guid, bool>? HasStartDecision { get; set; }

        internal Action<Guid, HotkeyToggleSignal>?
            PrepareDestinationAtStop { get; set; }

        /// <summary>
        /// The one place a confirmed STOP may alter delivery ownership.
        /// The target is captured from the same physical stop signal.
        /// A newer start callback or start capture wins because the ticket
        /// epoch and session owner act as a compare-and-set token here.
        /// </summary>
        internal StopAdoption AdoptStopTarget(
            HotkeyToggleSignal signal,
            Guid recordingId)
        {
            // Prepare the chosen window's destination facts from this same
            // capture before deciding adoption.
            PrepareDestinationAtStop?.Invoke(recordingId, signal);
            // A dictation-window stop is handled here only while the start is undecided. With a
            // decided start it falls through to the sticky and discard checks.
            if (signal.KeepsDictationWindow &&
                HasStartDecision?.Invoke(recordingId) != true)
            {
                return KeepDictationWindow(signal, recordingId);
            }

            // A sticky destination, when one is known, decides this stop.
            PickedWindow? destination = null;
            try
            {
                // Lookup failures that are not critical are treated as no sticky destination.
                destination = DestinationOf?.Invoke(recordingId);
            }
            catch (Exception exception)
                when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
            }
            if (destination is not null)
                return AdoptStickyStop(signal, recordingId, destination);

            // Once the start has been decided, a stop capture may not
            // become the destination.
            if (HasStartDecision?.Invoke(recordingId) == true)
            {
                // The stop capture's prepared facts are dropped while the owner is kept, and the
                // caller gets NotChosen.
                DiscardStopTarget(recordingId);
                return new StopAdoption(
                    StopTargetVerdict.NotChosen, "none", false);
            }

            ForegroundTarget captured;
            long epoch;
            DeliveryIntentSession? intent;
            lock (_gate)
            {
                intent = _intent.Active;
                // Adoption needs the live ticket to belong to this recording, and the active
                // intent to be owned by it, open and not input-claimed. Otherwise the verdict is
                // Unknown and nothing changes.
                if (recordingId == Guid.Empty ||
                    _recordingId != recordingId ||
                    intent is null ||
                    intent.Owner != recordingId ||
                    intent.IsClosed ||
                    intent.InputClaimed)
                    return new StopAdoption(
                        StopTargetVerdict.Unknown, "none", false);
                captured = _target;
                epoch = _ticketEpoch;
            }
            ForegroundTarget capturedNow = signal.CapturedTarget;

            // The stop's own hook stamp is not passed as evidence.
            StopTargetVerdict verdict = StopTargetPolicy.Judge(
                captured,
                capturedNow,
                intent.PhysicalStartTimestamp,
                signal.LastPhysicalInput,
                signal.ForegroundSince,
                null,
                signal.LastInputOnShell);

            string diff = StopTargetPolicy.Diff(captured, capturedNow);
            // A line choice made after the physical start upgrades any verdict other than Same or
            // UserChose. Example: LineChoiceAt 120 with PhysicalStartTimestamp 100 becomes
            // UserChose with ByLine set; LineChoiceAt 90 does not.
            bool lineAfterPhysicalStart = verdict is not
                (StopTargetVerdict.Same or StopTargetVerdict.UserChose) &&
                signal.LineChoiceAt > intent.PhysicalStartTimestamp;
            if (lineAfterPhysicalStart)
                verdict = StopTargetVerdict.UserChose;
            // Only UserChose leads to adoption; every other verdict returns unadopted with the
            // diff for reporting.
            if (verdict != StopTargetVerdict.UserChose)
            {
                return new StopAdoption(verdict, diff, false);
            }

            // The adoption: one live capture taken now. If the session
            // changed meanwhile, start ownership stays unchanged.
            (NativeFocusCapture? capture, NativeFocusCaptureReason reason) =
                StopTargetPolicy.Receipt(signal);
            PreparedPacket packet = PreparePacketFor(
                capturedNow, capture, recordingId, reason);
            bool adopted = false;
            lock (_gate)
            {
                // A stop still in the queue when the session is canceled
                // must not resurrect that session's target or pin. Close and
                // consumption both retain ownership of cancellation.
                if (_ticketEpoch == epoch &&
                    _recordingId == recordingId &&
                    (object?)_intent.Active == intent &&
                    !intent.IsClosed &&
                    !intent.InputClaimed)
                {
                    Commit(packet, TicketSource.Stop);
                    if (capture is not null)
                    {
                        // The adopted root carries its own pin.
                        intent.PinSelectedRoot(capture.Identity);
                    }

                    adopted = true;
                }
            }
            // Adopted is false when the re-check failed; the verdict and diff still describe what
            // Judge saw.
            return new StopAdoption(verdict, diff, adopted,
                ByLine: lineAfterPhysicalStart);
        }

        /// <summary>
        /// Acts only when recordingId owns the live ticket; Guid.Empty or another owner leaves
        /// everything untouched.
        /// </summary>
        private void DiscardStopTarget(Guid recordingId)
        {
            lock (_gate)
            {
                if (recordingId == Guid.Empty || recordingId != _recordingId)
                    return;
                // A stop-classified capture cannot become pasteable. Clear
                // only the prepared facts; the recording owner is kept.
                _target = default;
                _metadata = null;
                _nativeFocusCapture = null;
                _nativeFocusReason = NativeFocusCaptureReason.Unknown;
                _source = TicketSource.None;
                // Bumping the epoch makes any stop or refresh already preparing against this
                // ticket fail its commit check.
                _ticketEpoch++;
            }
        }

        /// <summary>Applies a verified sticky placement. The held stop's
        /// recording becomes the sticky window's own when that window is
        /// the front of the current target. The original target is checked
        /// again under the ticket lock so a concurrent session switch
        /// cleanly loses.</summary>
        private StopAdoption AdoptStickyStop(
            HotkeyToggleSignal signal,
            Guid recordingId,
            PickedWindow destination)
        {
            ForegroundTarget captured;
            long epoch;
            DeliveryIntentSession? intent;
            lock (_gate)
            {
                intent = _intent.Active;
                if (recordingId == Guid.Empty ||
                    _recordingId != recordingId ||
                    intent is null ||
                    intent.Owner != recordingId ||
                    intent.IsClosed ||
                    intent.InputClaimed)
                    return new StopAdoption(
                        StopTargetVerdict.Unknown, "none", false, Sticky: true);
                captured = _target;
                epoch = _ticketEpoch;
            }

            // The stop signal's target is the candidate. Its diff against the held target is
            // reported whether or not it is adopted.
            ForegroundTarget current = signal.CapturedTarget;
            string diff = StopTargetPolicy.Diff(captured, current);
            // When the sticky window is not in front of the current target, the held ticket is
            // left as it is.
            if (!StickyRoute.IsFront(destination, current))
            {
                // The sticky window is not in front of the current target.
                return new StopAdoption(
                    StopTargetVerdict.NotChosen, diff, false, Sticky: true);
            }

            (NativeFocusCapture? capture, NativeFocusCaptureReason reason) =
                StopTargetPolicy.Receipt(signal);
            PreparedPacket packet = PreparePacketFor(
                current, capture, recordingId, reason);
            bool adopted = false;
            lock (_gate)
            {
                if (_ticketEpoch == epoch &&
                    _recordingId == recordingId &&
                    (object?)_intent.Active == intent &&
                    !intent.IsClosed &&
                    !intent.InputClaimed)
                {
                    Commit(packet, TicketSource.Sticky);
                    if (capture is not null)
                        intent.PinSelectedRoot(capture.Identity);
                    adopted = true;
                }
            }
            // Same when the adopted target equals the held one, otherwise UserChose. Sticky is set
            // even when the re-check lost and Adopted is false.
            return new StopAdoption(
                current == captured
                    ? StopTargetVerdict.Same
                    : StopTargetVerdict.UserChose,
                diff, adopted, Sticky: true);
        }

        /// <summary>Follows a held sticky toggle to the current window.
        /// The packet is prepared outside the lock; the follow commits only
        /// while the ticket still belongs to the same recording, so a start
        /// capture that already won the lock is never overwritten.</summary>
        internal bool RetargetForSticky(
            Guid recordingId,
            ForegroundTarget current)
        {
            // An empty recording id or an empty window is ignored.
            if (recordingId == Guid.Empty || current.IsEmpty)
                return false;
            bool stopped;
            lock (_gate)
            {
                // A stopped recording's stashed packet is retargeted in place.
                stopped = _stopped.TryGetValue(
                    recordingId, out (PreparedPacket Packet, TicketSource Source) held);
                // Nothing changes when the stash already points at the same window handle and
                // process id.
                if (stopped &&
                    held.Packet.Target.WindowHandle ==
                        current.WindowHandle &&
                    held.Packet.Target.ProcessId == current.ProcessId)
                    return false;
            }
            if (stopped)
            {
                // A retargeted packet carries no native capture and reason Unknown, so the earlier
                // capture and its metadata are replaced.
                PreparedPacket repacked = PreparePacketFor(
                        current, null, recordingId,
                        NativeFocusCaptureReason.Unknown);
                lock (_gate)
                {
                    // The stash may have been consumed or cleared while the packet was prepared,
                    // and then the retarget is dropped. This path checks only that the entry is
                    // present, not the epoch.
                    if (!_stopped.ContainsKey(recordingId))
                        return false;
                    _stopped[recordingId] = (repacked, TicketSource.Sticky);
                    return true;
                }
            }
            long epoch;
            lock (_gate)
            {
                // Only this recording's live ticket can follow. The same window handle and process
                // id means there is nothing to do.
                if (_recordingId != recordingId)
                    return false;
                if (_target.WindowHandle == current.WindowHandle &&
                    _target.ProcessId == current.ProcessId)
                    return false;
                epoch = _ticketEpoch;
            }
            var packet = PreparePacketFor(
                current, null, recordingId,
                NativeFocusCaptureReason.Unknown);
            lock (_gate)
            {
                // A start capture or clear that reached the lock first changed the epoch or the
                // owner, so this follow loses.
                if (_ticketEpoch != epoch || _recordingId != recordingId)
                    return false;
                Commit(packet, TicketSource.Sticky);
                return true;
            }
        }

        /// <summary>Stop that keeps the dictation window. The recording is
        /// released only when a line was shown after the physical start for
        /// a root or process other than the captured target; otherwise the
        /// ticket is left untouched.</summary>
        private StopAdoption KeepDictationWindow(
            HotkeyToggleSignal signal,
            Guid recordingId)
        {
            lock (_gate)
            {
                DeliveryIntentSession? intent = _intent.Active;
                // Release requires the usual ownership of the open, unclaimed active intent, plus
                // a line shown after the physical start on a root or process other than the held
                // target. Example: with start 100, LineShownAt 150 on a different root releases;
                // LineShownAt 90 does not.
                if (recordingId == Guid.Empty ||
                    _recordingId != recordingId ||
                    intent is null ||
                    intent.Owner != recordingId ||
                    intent.IsClosed ||
                    intent.InputClaimed ||
                    !(signal.LineShownAt > intent.PhysicalStartTimestamp &&
                        (signal.LineShownRoot != _target.WindowHandle ||
                            signal.LineShownProcess != (long)_target.ProcessId)))
                    return new StopAdoption(StopTargetVerdict.NotChosen,
                        "menu", false);
            }
            // Runs after the gate is released. It closes this recording's intent, drops its stash
            // and clears the ticket if the recording owns it or is preparing it.
            Clear(recordingId);
            return new StopAdoption(StopTargetVerdict.NotChosen,
                "menu-line", false);
        }

        /// <summary>
        /// Called with _gate held. The stop must carry a valid native capture with the same
        /// identity as the start capture and the same captured target. Its positive physical hook
        /// stamp must equal its capture's stamp, so a stop with stamp 0 never matches.
        /// </summary>
        private bool StopMatches(
            HotkeyToggleSignal signal,
            Guid recordingId)
        {
            return recordingId != Guid.Empty &&
                _recordingId == recordingId &&
                _nativeFocusCapture is NativeFocusCapture start &&
                start.Identity is { IsValid: true } &&
                signal.NativeFocusCapture is NativeFocusCapture stop &&
                stop.Identity is { IsValid: true } &&
                start.Identity.Matches(stop.Identity) &&
                signal.CapturedTarget == _target &&
                signal.PhysicalHookTimestamp > 0 &&
                stop.PhysicalHookTimestamp == signal.PhysicalHookTimestamp;
        }

        /// <summary>
        /// Explicit local selection is ownership evidence. It is recorded
        /// only while the gesture is the active session's latest one and
        /// matches the captured root and process.
        /// </summary>
        internal bool TryRecordSelection(
            DeliverySelectionGesture gesture,
            NativeFocusCapture capture,
            ForegroundTarget target)
        {
            // These checks run before any preparation. The capture must be a user selection with
            // this gesture's revision and hook stamp, and its identity must name the target's
            // window and process. The target must be the gesture's root and process, and the
            // gesture must be the latest of the active session. Because && binds tighter than ||,
            // only non-direct gestures must also match the session's selected root.
            if (capture.Origin != NativeFocusCaptureOrigin.UserSelection ||
                capture.SelectionRevision != gesture.Revision ||
                capture.PhysicalHookTimestamp != gesture.PhysicalTimestamp ||
                !capture.Identity.IsValid ||
                capture.Identity.WindowHandle != target.WindowHandle ||
                capture.Identity.ProcessId != (int)target.ProcessId ||
                target.ProcessId == 0 ||
                target.ProcessId > int.MaxValue ||
                target.WindowHandle != gesture.RootWindow ||
                (long)target.ProcessId != gesture.ProcessId ||
                gesture.Kind != DeliverySelectionKind.DirectTarget &&
                    !gesture.Session.MatchesSelectedRoot(capture.Identity) ||
                !ReferenceEquals(_intent.Active, gesture.Session) ||
                !gesture.Session.IsLatest(gesture))
                return false;

            PreparedPacket packet = PreparePacketFor(
                target,
                capture,
                gesture.Session.Owner,
                NativeFocusCaptureReason.Captured);
            bool recorded = false;
            lock (_gate)
            {
                // An ownerless ticket may be taken over by the session owner; a ticket owned by
                // another recording may not.
                if (_recordingId != Guid.Empty &&
                    _recordingId != gesture.Session.Owner)
                    return false;
                // Re-checked because a newer gesture or a session change can arrive while the
                // packet is being prepared.
                if (!ReferenceEquals(_intent.Active, gesture.Session) ||
                    !gesture.Session.IsLatest(gesture))
                    return false;
                Commit(packet, TicketSource.Selection);
                // The commit happens before Accept; the root is pinned, and true returned, only
                // when the session accepts the gesture.
                recorded = gesture.Session.Accept(gesture);
                if (recorded)
                    gesture.Session.PinSelectedRoot(capture.Identity);
            }
            return recorded;
        }

        private PreparedPacket PreparePacketFor(
            ForegroundTarget target,
            NativeFocusCapture? capture,
            Guid recordingId,
            NativeFocusCaptureReason reason)
        {
            // The probe starts only when a probe is set, the target is a native text control and a
            // focused control handle is present. The task is stored unawaited.
            Task<FocusMetadataSnapshot?>? metadata =
                MetadataProbe is not null &&
                target.IsNativeTextControl &&
                target.FocusedControl != 0
                    ? MetadataProbe.CaptureAsync(target)
                    : null;
            return new PreparedPacket(
                target, metadata, capture, recordingId, reason);
        }

        /// <summary>
        /// Callers hold _gate. ClearCore runs first, so each commit also bumps the epoch and resets
        /// _preparingOwner, which invalidates every preparation that read the old epoch.
        /// </summary>
        private void Commit(PreparedPacket packet, TicketSource source)
        {
            ClearCore();
            _source = source;
            _target = packet.Target;
            _metadata = packet.Metadata;
            _nativeFocusCapture = packet.Capture;
            _recordingId = packet.RecordingId;
            _nativeFocusReason = packet.Reason;
        }

        /// <summary>Peek (no dispose, no consume) — callers need the
        /// stop-time capture to cancel its reservation if this session is
        /// canceled mid-paste. A STOPPED recording's stashed capture is
        /// still returned.</summary>
        internal NativeFocusCapture? PeekNativeFocusCapture(Guid recordingId)
        {
            lock (_gate)
            {
                if (recordingId == Guid.Empty)
                    return null;
                DeliveryIntentSession? intent = _intent.Get(recordingId);
                // A stashed entry answers first, and only while its intent exists and can still
                // prepare at its accepted revision.
                if (_stopped.TryGetValue(
                        recordingId, out (PreparedPacket Packet, TicketSource Source) held))
                    return intent is not null && intent.CanPrepare(intent.AcceptedRevision)
                        ? held.Packet.Capture : null;
                if (_recordingId != recordingId)
                    return null;
                // For the live ticket, the capture is returned only to its owner while the owner's
                // intent can prepare.
                return intent is { Owner: Guid owner } &&
                    owner == recordingId &&
                    intent.CanPrepare(intent.AcceptedRevision)
                        ? _nativeFocusCapture
                        : null;
            }
        }

        /// <summary>Destructive consume — never call speculatively.
        /// General path for non-spool callers: metadata task, optional
        /// capture, and the recording owner.</summary>
        public ForegroundTarget Consume() => ConsumeWithMetadata().Target;

        /// <summary>
        /// Consume without an owner check: it never looks at the stash and takes the live ticket
        /// whoever owns it.
        /// </summary>
        internal (ForegroundTarget Target, Task<FocusMetadataSnapshot?>? Metadata,
            NativeFocusCapture? NativeFocusCapture, Guid RecordingId,
            NativeFocusCaptureReason CaptureReason, long IntentRevision)
            ConsumeWithMetadata()
        {
            return ConsumeWithMetadataCore(null);
        }

        /// <summary>Stop-owner checked consume for delivery workers.
        /// A ticket prepared by another recording is never handed to
        /// this paste.</summary>
        internal (ForegroundTarget Target, Task<FocusMetadataSnapshot?>? Metadata,
            NativeFocusCapture? NativeFocusCapture, Guid RecordingId,
            NativeFocusCaptureReason CaptureReason, long IntentRevision)
            ConsumeWithMetadata(Guid recordingId)
        {
            return ConsumeWithMetadataCore(recordingId);
        }

        /// <summary>
        /// Only a checked consume tries the stash first. For a stashed entry, IntentRevision is its
        /// intent's accepted revision, or -1 when no intent is found.
        /// </summary>
        private (ForegroundTarget Target, Task<FocusMetadataSnapshot?>? Metadata,
            NativeFocusCapture? NativeFocusCapture, Guid RecordingId,
            NativeFocusCaptureReason CaptureReason, long IntentRevision)
            ConsumeWithMetadataCore(Guid? recordingId)
        {
            lock (_gate)
            {
                if (recordingId is Guid held &&
                    _stopped.Remove(held, out (PreparedPacket Packet, TicketSource Source) removed))
                {
                    PreparedPacket packet = removed.Packet;
                    DeliveryIntentSession? heldIntent = _intent.Get(held);
                    _consumedSource = removed.Source;
                    return (packet.Target, packet.Metadata,
                        packet.Capture, packet.RecordingId, packet.Reason,
                        heldIntent?.AcceptedRevision ?? -1L);
                }
                // Returns default without clearing anything when another recording is preparing a
                // start packet or owns the ticket. Default means an empty target, null parts,
                // Guid.Empty and revision 0, and LastConsumedSource is left unchanged. An
                // ownerless ticket passes both checks.
                if (recordingId is Guid owner && _preparingOwner != Guid.Empty &&
                    _preparingOwner != owner)
                    return default;
                if (recordingId is Guid checkedOwner && _recordingId != Guid.Empty &&
                    _recordingId != checkedOwner)
                    return default;
                DeliveryIntentSession? intent = _intent.Get(_recordingId);
                // -1 marks a ticket whose recording has no intent of its own.
                long revision = intent?.Owner == _recordingId
                    ? intent.AcceptedRevision : -1L;
                (ForegroundTarget Target, Task<FocusMetadataSnapshot?>? Metadata,
                    NativeFocusCapture? NativeFocusCapture, Guid RecordingId,
                    NativeFocusCaptureReason CaptureReason, long IntentRevision) result =
                    (_target, _metadata, _nativeFocusCapture, _recordingId, _nativeFocusReason, revision);
                _consumedSource = _source;
                // Clearing bumps the epoch, so a packet still being prepared against this ticket
                // cannot be committed afterwards.
                ClearCore();
                return result;
            }
        }

        /// <summary>Peek (no consume) for DISPLAY paths only. An empty
        /// result means no open session owns the current ticket.</summary>
        internal (ForegroundTarget Target, long SessionStart) PeekForDisplay()
        {
            lock (_gate)
            {
                DeliveryIntentSession? intent = _intent.Active;
                // Shows only a ticket owned by the open active session; otherwise (default, 0).
                return intent is { IsClosed: false } && intent.Owner == _recordingId
                    ? (_target, intent.PhysicalStartTimestamp)
                    : (default, 0L);
            }
        }

        /// <summary>Retained target for the stop-owned tolerant path: never
        /// consumes the held target, and returns nothing for a ticket
        /// prepared for another recording.</summary>
        internal ForegroundTarget PeekTarget(Guid recordingId)
        {
            lock (_gate)
            {
                // The stash is checked first, then the live ticket of the same owner. Guid.Empty
                // never matches the live ticket, not even an ownerless one.
                return _stopped.TryGetValue(
                    recordingId, out (PreparedPacket Packet, TicketSource Source) held)
                    ? held.Packet.Target
                    : recordingId != Guid.Empty && _recordingId == recordingId
                        ? _target
                        : default;
            }
        }

        /// <summary>
        /// Source of the last successful consume, whether stashed or live.
        /// </summary>
        internal TicketSource LastConsumedSource
        {
            get { lock (_gate) return _consumedSource; }
        }

        /// <summary>
        /// Full reset: every intent is closed, every stash entry dropped, and the ticket cleared
        /// with its epoch bumped.
        /// </summary>
        public void Clear()
        {
            _intent.CloseAll();
            lock (_gate)
            {
                _stopped.Clear();
                ClearCore();
            }
        }
        /// <summary>
        /// The recording's intent and stash entry are dropped in all cases. The live ticket is
        /// cleared when this recording owns it, or when it is ownerless and no other recording is
        /// preparing one.
        /// </summary>
        internal void ClearForPlacement(Guid recordingId)
        {
            _intent.Close(recordingId);
            lock (_gate)
            {
                _stopped.Remove(recordingId);
                if (_recordingId == recordingId || (_recordingId == Guid.Empty &&
                    (_preparingOwner == Guid.Empty || _preparingOwner == recordingId)))
                    ClearCore();
            }
        }

        internal void Clear(Guid recordingId)
        {
            _intent.Close(recordingId);
            lock (_gate)
            {
                _stopped.Remove(recordingId);
                // Guid.Empty never clears the live ticket here, unlike ClearForPlacement; a
                // recording still preparing its start counts as the owner.
                if (recordingId != Guid.Empty &&
                    (_recordingId == recordingId || _preparingOwner == recordingId))
                    ClearCore();
            }
        }

        /// <summary>
        /// Callers hold _gate. Resets every live ticket field but not the stash or _consumedSource,
        /// and increments the epoch as the invalidation signal.
        /// </summary>
        private void ClearCore()
        {
            _target = default;
            _metadata = null;
            _nativeFocusCapture = null;
            _recordingId = Guid.Empty;
            _preparingOwner = Guid.Empty;
            _nativeFocusReason = NativeFocusCaptureReason.Unknown;
            _source = TicketSource.None;
            _ticketEpoch++;
        }

        /// <summary>
        /// Diff holds StopTargetPolicy.Diff output or one of the literals "none", "menu" or
        /// "menu-line". ByLine marks a verdict upgraded by a line choice, and Sticky marks the
        /// sticky-destination route.
        /// </summary>
        internal readonly record struct StopAdoption(
            StopTargetVerdict Verdict,
            string Diff,
            bool Adopted,
            bool ByLine = false,
            bool Sticky = false);

        /// <summary>
        /// Snapshot of the ticket fields built outside the lock; Commit writes it into the live
        /// fields, and the stash stores it as is.
        /// </summary>
        private sealed record PreparedPacket(
            ForegroundTarget Target,
            Task<FocusMetadataSnapshot?>? Metadata,
            NativeFocusCapture? Capture,
            Guid RecordingId,
            NativeFocusCaptureReason Reason);
    }
}
