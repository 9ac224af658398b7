/*
 * Turns dictation coordinator updates into tray behaviour: each update kind sets the tray tooltip,
 * writes a log event, updates undo tracking or raises a notice, and terminal kinds close out
 * latency traces for telemetry. The same class also handles tray clicks and taskbar command bytes,
 * which open the home dialog or desktop pages, request exit or an update install, and watch for
 * microphone permission coming back. Delayed notices run as discarded tasks that check
 * `_anchor.IsDisposed` again after they wait. Shared state (`_latencyTraces`, `_terminalLatencies`
 * and the interlocked flags and timestamps) is read with `Volatile` or `Interlocked` where
 * background tasks also touch it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalvaRa.Core;


namespace GalvaRa.Shell.Win;

public sealed partial class TrayContext : ApplicationContext
{
    private void PresentCoordinatorUpdate(DictationCoordinatorUpdate update, TerminalUpdateSnapshot? terminal)
    {
        // Runs for every update kind, before the switch, so target picks are updated even for
        // kinds that have no case below.
        TargetHapRoute.Apply(update, _targetPicks, _targetFeed, false);
        switch (update.Kind)
        {
            case DictationUpdateKind.RecordingArmed:
                _fieldLearning?.Finish();
                // The undo tracker gets the generation id and whether arming happened while an
                // undo offer was showing for that id.
                _undo.DictationArmed(
                    update.Generation?.Id,
                    ArmedDuringOffer(
                        _toggleBridge,
                        update.Generation?.Id,
                        UndoOfferShowing));
                _tray.Text = "KarıncaAI — mikrofon hazırlanıyor";
                _log.Log("record_armed", new { sequence = update.Generation?.Sequence });
                break;
            case DictationUpdateKind.RecordingStarted:
                _tray.Text = $"KarıncaAI — dinliyor (bitirmek için {ActiveHotkeyName})";
                // A timestamp of zero or less means no start request was recorded.
                var startRequested = Volatile.Read(ref _dictationStartRequestedTimestamp);
                // With no recorded request, the bridge's own elapsed time is used; otherwise the
                // time since the request, clamped to zero. Example: a request 180 ms ago gives
                // 180, whatever the bridge reports.
                var actualStartMs = startRequested <= 0
                    ? update.ElapsedMilliseconds
                    : Math.Max(
                        0L,
                        (long)Stopwatch.GetElapsedTime(startRequested).TotalMilliseconds);
                // `input_since_start_ms` is consumed by swapping in -1, so each measurement is
                // logged once; a negative stored value is logged as null.
                _log.Log("record_start", new
                {
                    sequence = update.Generation?.Sequence,
                    actual_start_ms = actualStartMs,
                    bridge_elapsed_ms = update.ElapsedMilliseconds,
                    input_since_start_ms = Interlocked.Exchange(ref _startSinceInputMs, -1) is var isi && isi >= 0 ? isi : (long?)null
                });
                QueueStartTargetDiagnostics(update.Generation);
                break;
            case DictationUpdateKind.ProcessingStarted:
                _tray.Text = "KarıncaAI — yazıya çeviriyor…";
                // When the canceled text is pasted back, only `cancel_undo_paste` is logged and
                // `_undo.Stopped` is not called for this stop.
                if (update.PastesCanceledText)
                {
                    _log.Log("cancel_undo_paste", new { sequence = update.Generation?.Sequence });
                }
                else
                {
                    _undo.Stopped(update.AudioSeconds);
                    // `audio_samples` is derived at 16000 per second: 2.5 s of audio is logged as
                    // 40000 samples and as `audio_sec` 2.5.
                    _log.Log("record_stop", new
                    {
                        audio_samples = (long)Math.Round(update.AudioSeconds * 16000),
                        audio_sec = Math.Round(update.AudioSeconds, 2),
                        sequence = update.Generation?.Sequence
                    });
                }
                if (update.AutoStop != DictationAutoStopReason.None)
                {
                    _log.Log("dictation_auto_stop", new { reason = update.AutoStop.ToString() });
                }
                break;
            case DictationUpdateKind.Completed:
            case DictationUpdateKind.CompletedDegraded:
                // A recovery-save failure takes priority, so at most one of the two notices is
                // raised for a completion.
                if (terminal?.RecoveryFailed == true)
                {
                    _ = Notify(TrayNotificationPolicy.RecoverySaveFailedNotice, TrayNotificationReason.RecoverySaveFailed);
                }
                else if (update.PipelineSafetyCode == "TAIL_LOST")
                {
                    _ = SayAfterWrittenAsync(DictationOverlayNoticeReason.TailLost, update.Placement);
                }
                // `SetIdleTip` only restores the idle tooltip if this generation is still the
                // coordinator's current one.
                SetIdleTip(update.Generation);
                break;
            case DictationUpdateKind.NoText:
            case DictationUpdateKind.TooShort:
                SetIdleTip(update.Generation);
                break;
            case DictationUpdateKind.Canceled:
                _undo.Canceled(update);
                SetIdleTip(update.Generation);
                break;
            case DictationUpdateKind.TimedOut:
                SetIdleTip(update.Generation);
                break;
            case DictationUpdateKind.Failed:
                // Only the `MIC_PERMISSION` error code leads to the settings offer; every failure
                // still restores the idle tip.
                if (update.ErrorCode == "MIC_PERMISSION")
                {
                    OfferMicrophonePermission();
                }
                SetIdleTip(update.Generation);
                break;
            case DictationUpdateKind.IgnoredBusy:
                _log.Log("hotkey_ignored_busy", new { state = update.State.ToString() });
                // A busy press changes no state; it only logs and nudges the overlay.
                _overlay.TryNudge();
                break;
        }
        // A deferred hotkey change waits for an update that `LatencyOutcomeCode` classifies as
        // terminal. The field is cleared before the change is applied, so it is tried once even if
        // `ApplyHotkey` fails.
        if (_deferredHotkey is { } pending && LatencyOutcomeCode(update) is not null)
        {
            _deferredHotkey = null;
            ApplyHotkey(pending);
        }
    }

    private bool ApplyHotkey(DictationHotkey key)
    {
        // On failure, the tooltip keeps the old hotkey name and the change is not queued again.
        var ok = _hotkeyPreference.TrySet(key, out _);
        _log.Log("hotkey_changed", new { hotkey = HotkeyCatalog.LogName(key), ok });
        if (ok)
        {
            RefreshIdleTip();
        }
        return ok;
    }

    internal void ReportTermsStoreOnce()
    {
        if (_termsStoreReported)
        {
            return;
        }
        // The flag is set before the null check, so a missing settings service still uses up the
        // single report.
        _termsStoreReported = true;
        var service = _personalTermSettings;
        if (service is null)
        {
            return;
        }
        var notice = TrayNotificationPolicy.TermsStoreNotice(
            service.LoadStatus,
            service.RequiresStoreRecovery,
            service.WordsInUse);
        var marker = service.LoadStatus == PersonalTermStoreStatus.NewerVersion
            ? "newer"
            : null;
        // The once-only check can suppress the notice only for `NewerVersion`. Other statuses
        // reach the notify step whatever `ShouldShow` returns.
        if (!_noticeOnce.ShouldShow("ShownTermsNotice", marker) &&
            service.LoadStatus == PersonalTermStoreStatus.NewerVersion)
        {
            return;
        }
        // The policy may return no notice, in which case nothing is shown.
        if (notice is { } terms)
        {
            _ = Notify(terms, TrayNotificationReason.TermsStoreNotice);
        }
    }

    internal void ReportModelDamaged()
    {
        if (_anchor.IsDisposed)
        {
            return;
        }
        _ = Notify(
            TrayNotificationPolicy.ModelDamagedNotice,
            TrayNotificationReason.ModelDamaged);
    }

    private void ReportSilenceGuardOnce(TerminalUpdateSnapshot terminal)
    {
        // Runs at most once per tray context, and only when the terminal snapshot reports the
        // speech gate as "unavailable".
        if (_silenceGuardReported || terminal.SpeechGate != "unavailable")
        {
            return;
        }
        _silenceGuardReported = true;
        _log.Log(
            "silence_guard",
            new { speech_gate = "unavailable", worker_speech_gate = terminal.WorkerSpeechGate });
        _ = Notify(
            TrayNotificationPolicy.SilenceGuardUnavailableNotice,
            TrayNotificationReason.SilenceGuardUnavailable);
    }

    private async Task ShowAutoStopNoticeAsync(
        AutoStopCompletion completion,
        DictationCoordinatorUpdate update)
    {
        // Waits until the overlay has been visible for its verified time plus 200 ms. After the
        // wait, both the auto-stop tracker and disposal are checked again, because either can
        // change in the meantime.
        await Task.Delay(OverlayTimePolicy.VerifiedVisible + TimeSpan.FromMilliseconds(200));
        if (!_autoStops.MayShowNotice(completion) || _anchor.IsDisposed)
        {
            return;
        }
        ShowPressNotice(TrayNotificationPolicy.AutoStopNotice(
            completion.Reason,
            update.Kind,
            update.Placement));
    }

    private async Task SayAfterWrittenAsync(
        DictationOverlayNoticeReason reason,
        PlacementOutcomeSummary? outcome)
    {
        // The delay is chosen from the placement outcome before the late note is shown.
        await Task.Delay(TrayNotificationPolicy.NoteAfterWrittenDelay(outcome));
        if (_anchor.IsDisposed)
        {
            return;
        }
        try
        {
            // Only ordinary failures are caught and logged with `shown = false`; exceptions the
            // critical-failure policy rejects are not caught here.
            _notes.SayLate(reason, "engine");
        }
        catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            _log.Log(
                "tray_note",
                new
                {
                    reason = reason.ToString(),
                    language = "engine",
                    shown = false,
                    ui_ready_fallback = false,
                    acknowledged = false,
                    error = ex.GetType().Name
                });
        }
    }

    /// <summary>
    /// Closes a generation's latency trace when the update has a terminal outcome; non-terminal
    /// updates return without side effects.
    /// </summary>
    private void CompleteLatencyTraceIfTerminal(DictationCoordinatorUpdate update)
    {
        var outcome = LatencyOutcomeCode(update);
        if (outcome is not null)
        {
            // Every terminal outcome asks for a standby reconcile after 300 ms, even when no
            // generation or trace exists.
            _micRecorderFactory.RequestStandbyReconcile(
                TimeSpan.FromMilliseconds(300));
        }
        if (outcome is null || update.Generation is not { Id: var id, Sequence: var sequence })
        {
            return;
        }

        // A trace that is missing or already removed writes nothing, which keeps each generation
        // to one telemetry record.
        if (!_latencyTraces.TryRemove(id, out var trace))
        {
            return;
        }
        (trace as DictationLatencyTrace)?.GenerationSequence = sequence;
        // Startup spelling is logged only with a lab capture folder set, a concrete trace, and
        // `Complete` returning true; the completed kinds count as success.
        if (_labCaptureFolder is not null &&
            trace is DictationLatencyTrace measured &&
            _startupSpelling.Complete(measured, _candidatePipeline is not null, update.Kind is DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded))
        {
            LogStartupSpelling();
        }
        if (_activeLatencyTrace?.CorrelationId == id)
        {
            _activeLatencyTrace = null;
        }
        trace.TryMark(DictationLatencyStage.FinalOverlayOutcome, Stopwatch.GetTimestamp());
        // Whether the microphone was live at the last press is passed on as the `warm` flag of the
        // written record.
        var microphoneLive = Volatile.Read(ref _lastPressMicrophoneLive) != 0;
        // Verified outcomes are parked for 250 ms before writing, while fewer than 32 are pending.
        // Other outcomes, and overflow beyond 32, are written at once.
        if (outcome == "Verified" && _terminalLatencies.Count < 32)
        {
            _terminalLatencies[id] = (trace, outcome, microphoneLive);
            _ = FinishTerminalLatencyLaterAsync(id);
        }
        else
        {
            WriteLatency(trace, outcome, microphoneLive);
        }
    }

    private async Task FinishTerminalLatencyLaterAsync(Guid id)
    {
        // `ConfigureAwait(false)` lets the delayed write finish on a pool thread instead of
        // queuing onto the UI thread.
        await Task.Delay(250).ConfigureAwait(false);
        FinishTerminalLatency(id);
    }

    private void FinishTerminalLatency(Guid id)
    {
        // `TryRemove` makes the write happen once, even if this runs more than once for the same
        // id.
        if (_terminalLatencies.TryRemove(id, out var pending))
        {
            WriteLatency(pending.Trace, pending.Outcome, pending.MicrophoneLive);
        }
    }

    private void WriteLatency(
        IDictationLatencyTrace trace,
        string outcomeCode,
        bool warm)
    {
        try
        {
            _telemetryQueue.TryWrite(trace.Complete(outcomeCode, warm));
        }
        catch (InvalidOperationException)
        {
         // Coordinator shutdown closed the queue while a background completion was still finishing.
        }
    }

    /// <summary>
    /// One retirement classification. "Verified" is assigned only for a completed update whose placement
    /// was verified.
    /// </summary>
    internal static string? LatencyOutcomeCode(DictationCoordinatorUpdate update)
    {
        // Example: a Completed update whose placement succeeded but is not Verified maps to
        // "Pending". Kinds without an arm, such as RecordingStarted or IgnoredBusy, map to null,
        // which callers treat as non-terminal.
        return update.Kind switch
        {
            DictationUpdateKind.Completed => (update.Placement is { Status: DictationStatus.Success, Certainty: DeliveryCertainty.Verified }
                ? "Verified"
                : "Pending"),
            DictationUpdateKind.CompletedDegraded => "Pending",
            DictationUpdateKind.NoText or DictationUpdateKind.TooShort => "NoText",
            DictationUpdateKind.Canceled => "Cancelled",
            DictationUpdateKind.TimedOut or DictationUpdateKind.Failed => "Error",
            _ => null
        };
    }

    private void OfferMicrophonePermission()
    {
        var nowMs = Environment.TickCount64;
        var opened = false;
        // Settings are opened at most once per 120 000 ms of `Environment.TickCount64`; the log
        // entry is written either way, with `opened` false when throttled.
        if (nowMs - Interlocked.Read(ref _micPermissionOfferedAt) > 120_000)
        {
            Interlocked.Exchange(ref _micPermissionOfferedAt, nowMs);
            opened = MicPermission.OpenSettings();
        }
        _log.Log("mic_permission", new { denied = true, opened });
        // Only one permission watcher runs at a time; the flag is reset in `finally`, so a failed
        // watch can be started again later.
        if (Interlocked.Exchange(ref _micPermissionWatching, 1) != 0)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // The worker waits only between bounded consent checks; nothing touches Core or the mic here.
                await MicPermissionWatch.RunAsync(
                    MicPermission.Denied,
                    delay => Task.Delay(delay),
                    () => Marshal(() =>
                    {
                        // The callback is marshaled to the UI thread, where the notice is built
                        // from the current hotkey state.
                        var shown = Notify(
                            TrayNotificationPolicy.MicPermissionBackNotice(
                                _hotkeyPreference.Current,
                                _hotkeyLost,
                                RestingAntShown),
                            TrayNotificationReason.MicPermissionBack);
                        _log.Log("mic_permission", new { denied = false, shown });
                    }),
                    300).ConfigureAwait(false);
            }
            catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
            {
                _log.Log("mic_permission", new { denied = "failed", error = ex.GetType().Name });
            }
            finally
            {
                Interlocked.Exchange(ref _micPermissionWatching, 0);
            }
        });
    }

    internal static void CompleteTerminalOperation(
        DictationCoordinatorUpdate update,
        HotkeyToggleCommandGate toggle,
        Action<Guid> clearOwner)
    {
        // Nothing happens unless the update is terminal, carries a generation, and that
        // generation's id is owned by the toggle gate.
        if (!TerminalUpdateEffects.IsTerminal(update.Kind) || update.Generation is not { } generation ||
            !toggle.OwnsOperation(generation.Id))
        {
            return;
        }
        // After the reset, the owner is cleared only if the gate no longer owns this id. If the
        // gate still owns it, the owner record is kept.
        _ = toggle.ResetAfterTerminalUpdate();
        if (!toggle.OwnsOperation(generation.Id))
        {
            clearOwner(generation.Id);
        }
    }

    /// <summary>Only the newest generation may restore Ready; a late terminal update must not clear a fresh offer/recording state.</summary>
    private void SetIdleTip(DictationGeneration? generation)
    {
        // With no current generation, or a matching one, the idle tip is refreshed.
        if (_coordinator.CurrentGeneration is { } live && live != generation)
        {
            return;
        }
        RefreshIdleTip();
    }

    /// <summary>
    /// Busy for home and correction purposes also includes an open quality review, which does not
    /// count as pipeline work.
    /// </summary>
    private bool IsCoordinatorBusy()
        => _qualityReviewOpen || IsDictationPipelineBusy();

    private bool IsDictationPipelineBusy()
        => (_microphoneCheck?.IsActive == true ||
            !_hotkeyToggleGate.IsIdle ||
            _coordinator.State is DictationState.Recording or DictationState.Stopping);

    /// <summary>
    /// Exit uses its own rules: a correction launcher that blocks exit, and a microphone-check
    /// policy that weighs completion and error code instead of `IsActive` alone.
    /// </summary>
    private bool IsExitBusy()
        => (_correctionWorkflow is ICorrectionReviewLauncher correctionLauncher &&
            correctionLauncher.BlocksExit) ||
        !_hotkeyToggleGate.IsIdle ||
        _coordinator.State is DictationState.Recording or DictationState.Stopping ||
        TrayExitPolicy.MicrophoneCheckBlocksExit(
            _microphoneCheck?.IsActive == true,
            _microphoneCheck?.Completion.IsCompleted == true,
            _microphoneCheck?.ReadState().ErrorCode);

    private bool TryRestoreQualityReview(DesktopRequest request = DesktopRequest.Preserve)
    {
        // Returns false only when no review is open, so callers go on to open other windows.
        if (_correctionWorkflow is not ICorrectionReviewLauncher { IsReviewOpen: true } launcher)
        {
            return false;
        }
        try
        {
            // A desktop launcher first gets the chance to route the request to a page; otherwise
            // the existing review window is activated.
            if (launcher is IDesktopReviewLauncher desktop &&
                desktop.TryHandleDesktopRequest(request))
            {
                return true;
            }
            return launcher.TryActivateExisting();
        }
        catch (Exception ex) when (
            ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            // An ordinary failure is shown as a notice and reported as handled (true), so callers
            // do not open another window on top.
            Say(DictationOverlayNoticeReason.TrayWindowFailed, "tray");
            return true;
        }
    }

    internal void HandleTrayMouseClick(MouseButtons button)
    {
        if (button == MouseButtons.Left)
        {
            OpenHome();
        }
    }

    internal void PostDesktopActivation(Action callback)
    {
        // Throws rather than dropping the callback when there is no live window handle;
        // `BeginInvoke` then posts it to the UI thread without waiting.
        if (_anchor.IsDisposed || !_anchor.IsHandleCreated)
        {
            throw new InvalidOperationException("DESKTOP_DISPATCHER_CLOSED");
        }
        _ = _anchor.BeginInvoke(callback);
    }

    internal void RequestOpenDesktop()
    {
        if (_anchor.IsDisposed)
        {
            return;
        }
        OpenHome();
    }

    internal void RequestExitFromCommand()
    {
        if (_anchor.IsDisposed)
        {
            return;
        }
        _log.Log("exit_requested_command", null);
        RequestExit(UpdateOnExit.None, false);
    }

    internal void RequestTaskFromCommand(byte command)
    {
        if (_anchor.IsDisposed)
        {
            return;
        }

        // Command 4 performs the step that fits the coordinator state, and only when a runtime
        // hotkey exists.
        if (command == 4)
        {
            if (_hotkey is { } runtimeHotkey)
            {
                ApplyTrayStep(TaskCommandStep(_coordinator.State), runtimeHotkey);
            }
            return;
        }
        // Command 5 requests an exit that applies the update and restarts, but only when an
        // updater reports a ready version.
        if (command == 5)
        {
            if (_updater?.ReadyVersion is null)
            {
                return;
            }
            _log.Log("update_install_requested", new { source = "taskbar" });
            RequestExit(UpdateOnExit.ApplyAndRestart, false);
            return;
        }

        // Other commands are offset by 16 to a `DesktopRequest`, so command 18 becomes value 2.
        // Undefined values, `Preserve` and `Correction` are ignored.
        var request = (DesktopRequest)(command - 16);
        if (Enum.IsDefined(request) &&
            request != DesktopRequest.Preserve &&
            request != DesktopRequest.Correction)
        {
            OpenDesktopPage(request);
        }
    }

    internal void RequestUpdateCheckFromCommand()
    {
        var updater = _updater;
        if (_anchor.IsDisposed || updater is null)
        {
            return;
        }
        _ = ShowUpdateCheckAsync(updater);
    }

    // The tray's check answers with a notice, as the window's button answers on its page.
    private async Task ShowUpdateCheckAsync(AppUpdater updater) => Notify(new TrayNotice("Güncellemeyi denetle",
        UpdateCheckMessage(await Task.Run(() => updater.AskAsync("request", null)).ConfigureAwait(true))), TrayNotificationReason.UpdateReady);

    private void OpenDesktopPage(DesktopRequest request)
    {
        // An open review takes the request; otherwise the home is opened and the request is routed
        // to the review again afterwards.
        if (TryRestoreQualityReview(request))
        {
            return;
        }
        OpenHome();
        _ = TryRestoreQualityReview(request);
    }

    private void OpenHome()
    {
        // Order of precedence: open review, existing home dialog, desktop launcher, then a new
        // modal home dialog.
        if (TryRestoreQualityReview(DesktopRequest.Preserve))
        {
            return;
        }
        if (_homeForm is not null)
        {
            _homeForm.Activate();
            return;
        }

        if (_correctionWorkflow is IDesktopReviewLauncher desktopLauncher &&
            desktopLauncher.SupportsDesktop)
        {
            try
            {
                desktopLauncher.OpenDesktop(_anchor);
            }
            catch (Exception ex) when (
                ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
            {
                // A failed desktop open shows a notice and still returns, without falling back to
                // the modal dialog.
                Say(DictationOverlayNoticeReason.TrayWindowFailed, "tray");
            }
            return;
        }

        // While dictation or a review is busy, a new home dialog is not opened and nothing is
        // shown.
        if (IsCoordinatorBusy())
        {
            return;
        }
        using var home = new DictationHomeForm(
            _autoPaste?.IsEnabled == true,
            false,
            CorrectionTrayCommand.IsEnabled(_correctionWorkflow),
            _recentDictations.Snapshot().Count,
            _copySource.Count,
            ActiveHotkeyName);
        // `_homeForm` is set for the lifetime of the modal dialog, so re-entrant calls activate it
        // instead of opening a second one.
        _homeForm = home;
        try
        {
            home.ShowDialog();
        }
        finally
        {
            _homeForm = null;
        }

        // The chosen action runs only after the dialog has closed and `_homeForm` has been
        // cleared.
        switch (home.SelectedAction)
        {
            case DictationHomeAction.Correction:
                CorrectLastDictation();
                break;
            case DictationHomeAction.CopyLast:
                CopyLastDictationToClipboard("menu");
                break;
        }
    }

    private void CorrectLastDictation()
    {
        if (TryRestoreQualityReview(DesktopRequest.Correction))
        {
            return;
        }
        // The workflow is told whether the coordinator is busy; a diagnostic code is logged
        // instead of a status, and the method then returns.
        var result = CorrectionTrayCommand.Execute(
            _correctionWorkflow,
            _anchor,
            IsCoordinatorBusy(),
            _criticalFailures);
        if (result.DiagnosticCode is not null)
        {
            _log.Log("correction_workflow", new { status = result.DiagnosticCode });
            return;
        }

        if (result.Status is { } status)
        {
            _log.Log("correction_workflow", new { status = status.ToString() });
        }
    }
}
