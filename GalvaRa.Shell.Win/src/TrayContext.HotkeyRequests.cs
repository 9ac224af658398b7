/*
 * Handles tray hotkey toggle and cancel requests. A toggle press passes through gates in a fixed
 * order: ASR admission, microphone check, quality review window, exit prompt, release expiry and
 * busy transcription. Each rejection shows a notice or logs, then dismisses the foreground intent
 * for that correlation id. A press that clears every gate is marked forwarded, handed to the
 * toggle bridge, and then any pending release warning is queued. A cancel acknowledges on the
 * overlay only for the current generation, clears gate, queued stop and ticket state when the gate
 * owns that generation, and asks the coordinator to cancel.
 */
using System.Diagnostics;
using System.Text.Json;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

public sealed partial class TrayContext : ApplicationContext
{
    internal enum RecentCopy { Waits, Copied, Failed }
    internal enum TrayDictateStep
    {
        None,
        Start,
        Stop
    }

    private async Task HandleToggleRequestAsync(HotkeyToggleSignal signal, IDictationLatencyTrace trace)
    {
        Guid correlationId = signal.CorrelationId;
        using ShellObservationBuffer.Attempt attempt = _shellObservations.Begin(correlationId);

        // Preparing and Restarting are marked and counted before the Allowed check, so these
        // observations cover every press seen in those states.
        ProductionAsrAdmission admission = _asrCommands.CheckDictationAdmission();
        if (admission.State == ProductionAsrState.Preparing)
            _shellObservations.Mark(ShellObservationKind.Preparing, correlationId, null, false, false, 0d);
        if (admission.State == ProductionAsrState.Restarting)
            _shellObservations.Mark(ShellObservationKind.Restarting, correlationId, null, false, false, 0d);
        if (admission.State == ProductionAsrState.Preparing)
            Interlocked.Increment(ref _preparingPresses);
        if (admission.State == ProductionAsrState.Restarting)
            Interlocked.Increment(ref _restartingPresses);

        if (!admission.Allowed)
        {
            _log.Log("hotkey_ignored_asr_not_ready", new { state = admission.State.ToString() });
            // The press is still rejected here. The wake only prepares the recognizer for a later
            // press.
            if (admission.State == ProductionAsrState.Sleeping)
                WakeAsrAsync();
            // Preparing, Restarting and Sleeping get the "starting" notice. Any other disallowed
            // state gets the "unavailable" notice.
            bool transient = admission.State is ProductionAsrState.Preparing
                or ProductionAsrState.Restarting
                or ProductionAsrState.Sleeping;
            ShowPressNotice(transient
                ? DictationOverlayNoticeReason.AsrStarting
                : DictationOverlayNoticeReason.AsrUnavailable);
            _foregroundTicket?.Intent.DismissToggle(correlationId);
            return;
        }

        if (_microphoneCheck?.IsActive ?? false)
        {
            ShowPressNotice(DictationOverlayNoticeReason.MicrophoneCheckActive);
            _foregroundTicket?.Intent.DismissToggle(correlationId);
            return;
        }

        if (_qualityReviewOpen)
        {
            ShowPressNotice(DictationOverlayNoticeReason.OtherWindowOpen);
            _foregroundTicket?.Intent.DismissToggle(correlationId);
            return;
        }

        if (_exitPromptOpen)
        {
            _log.Log("hotkey_ignored_exit_prompt", null);
            _foregroundTicket?.Intent.DismissToggle(correlationId);
            return;
        }

        ReleaseWarning pendingWarning = ReleaseWarning.None;
        // Release expiry is evaluated only when PressStartsNewDictation returns true, so a press
        // that does not start a dictation is never blocked by expiry.
        if (PressStartsNewDictation())
        {
            ReleaseState release = _releaseLifetime.Evaluate();
            if (release.BlocksNewDictation)
            {
                _log.Log("hotkey_ignored_release_expired", null);
                ShowPressNotice(DictationOverlayNoticeReason.ReleaseExpired);
                _foregroundTicket?.Intent.DismissToggle(correlationId);
                return;
            }
            pendingWarning = release.PendingWarning;
        }

        // While transcribing without room to start recording, the overlay is nudged instead of
        // showing a notice.
        if (_coordinator.State == DictationState.Transcribing && !_coordinator.CanStartRecording)
        {
            _log.Log("hotkey_ignored_busy", new { state = _coordinator.State.ToString() });
            _overlay.TryNudge();
            _foregroundTicket?.Intent.DismissToggle(correlationId);
            return;
        }

        // This is set before the await, so the attempt records forwarding even if the bridge
        // throws. The using disposes the attempt when the method ends.
        attempt.Forwarded = true;
        await _toggleBridge.HandleAsync(signal, trace);
        // The warning is queued only after the bridge has handled the press.
        if (pendingWarning != ReleaseWarning.None)
            QueueReleaseWarning(pendingWarning);
    }

    private async void OnCancelRequested(DictationCancelSignal signal, string via)
    {
        // A signal from an older generation skips the acknowledgement and log but still reaches
        // CancelAsync below.
        if (_coordinator.CurrentGeneration == signal.Generation)
        {
            DictationState stateAtPress = _coordinator.State;
            _overlay.TryAcknowledgeCancel(signal.Generation, System.Diagnostics.Stopwatch.GetTimestamp());
            _log.Log("cancel", CanceledOffer.LogLine(
                via,
                _targetFeed?.ShownKind,
                stateAtPress,
                CancelRecordedMs(stateAtPress)));
        }
        try
        {
            // The gate is reset only when it owns this generation's operation, which leaves a
            // newer operation's gate intact.
            if (_coordinator.CurrentGeneration == signal.Generation
                && _hotkeyToggleGate.OwnsOperation(signal.Generation.Id))
            {
                _hotkeyToggleGate.Reset();
                _toggleBridge.ClearQueuedStop();
                _foregroundTicket?.Clear(signal.Generation.Id);
            }
            await _coordinator.CancelAsync(signal);
        }
        catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            _log.Log("coordinator_command_error", new
            {
                command = "CANCEL",
                exceptionType = ex.GetType().Name
            });
            // Roll back only an acknowledgement that still belongs to this UI adapter.
            bool withdrawn = _overlay.TryWithdrawCancel(
                signal.Generation,
                System.Diagnostics.Stopwatch.GetTimestamp());
            _log.Log("cancel_withdrawn", new { withdrawn });
        }
    }
}
