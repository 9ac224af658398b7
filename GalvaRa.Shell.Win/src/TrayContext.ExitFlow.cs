using System.Diagnostics;
using GalvaRa.Core;
using GalvaRa.Core.Text;
using GalvaRa.Text;
using GalvaRa.Text.YeniHat;
using Windows.Win32;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

public sealed partial class TrayContext : ApplicationContext
{
    // The panel close button, Esc or the tray Quit all come here. Two cases:
    // - nothing important is happening → KarıncaAI closes (text still waiting
    //   to be pasted is saved to disk first);
    // - a dictation is still finishing → we DO NOT close and DO NOT discard
    //   it. We open the dialog the user can choose: finish the dictation and
    //   put the text where they were dictating, or wait until the paste is
    //   done, then close.
    //
    // Any other busy state returns early.
    private void RequestExit(UpdateOnExit update = UpdateOnExit.None, bool finishDictation = false)
    {
        // A second request while any prompt of this class is showing is dropped, so two dialogs
        // never stack and the first answer is never overridden.
        if (_exitPromptOpen)
        {
            _log.Log("exit_ignored_prompt_open", null);
            return;
        }
        var decision = TrayExitPolicy.Evaluate(IsExitBusy(), _copySource.Count);
        switch (decision)
        {
            case TrayExitDecision.BlockBusy:
                _log.Log("exit_blocked", new { state = _coordinator.State.ToString(), pending = _copySource.Count });
                if (OnlyDictationBlocksExit())
                {
                    // Dictation on its own. There are two very different moments:
                    //  - Still recording: a single click can stop it and hand the
                    //    text over. Someone pressing exit has already decided they
                    //    are done, so asking "are you sure?" merely costs them the
                    //    words they spoke; a dictation cannot be resumed later.
                    //  - Already transcribing: there is no recording to lose and
                    //    the shortcut key does nothing. Two buttons make sense here.
                    bool recording = _coordinator.State == DictationState.Listening;
                    // With finishDictation set and recording in progress, the dialog is skipped
                    // and the stop happens at once; during transcription the user is always asked.
                    if (!finishDictation || !recording)
                    {
                        var choice = ShowExitMessage(
                            recording
                                ? "Dikte bitirilir, yazı dikteye başladığın yere gider; sonra KarıncaAI kapanır."
                                : "Dikte yazıya çevriliyor. Yazı yerine gidince KarıncaAI kapanır.",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1,
                            recording ? "Dikte sürüyor" : "Dikte bitiyor",
                            recording ? "Dikteyi bitir ve çık" : "Bitince çık", "Vazgeç");
                        if (choice != DialogResult.Yes) return;
                    }
                    BeginExitAfterDictation(update);
                    return;
                }
                bool dictating = _coordinator.State == DictationState.Listening;
                _ = ShowExitMessage(
                    dictating
                        ? "Önce dikteyi bitir ya da Esc ile iptal et; sonra çıkabilirsin."
                        : "Bir işlem sürüyor. Bitince yeniden dene.",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    caption: dictating ? "Dikte sürüyor" : "Şu an çıkılamıyor");
                return;

            case TrayExitDecision.ConfirmPending:
                {
                    int confirmedPending = _copySource.Count;
                    // The decision is taken again from the same pending count that is logged, so a
                    // change between the first check and here blocks the exit rather than closing
                    // over a different state.
                    var confirmed = TrayExitPolicy.Evaluate(IsExitBusy(), confirmedPending);
                    if (!TrayExitPolicy.CanExitAfterConfirmation(true, confirmed))
                    {
                        _log.Log("exit_blocked_after_confirmation", new
                        {
                            state = _coordinator.State.ToString(),
                            pending = confirmedPending,
                            decision = confirmed.ToString(),
                        });
                        _ = ShowExitMessage("Durum değişti. Biraz sonra yeniden dene.",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning,
                            caption: "Şu an çıkılamıyor");
                        return;
                    }

                    PendingPersistenceStatus persistence;
                    int flushedPending;
                    try
                    {
                        // Pending text must reach disk before the process ends; a failed flush
                        // keeps the program open so the text stays reachable from the tray.
                        persistence = _copySource.FlushForExit();
                    }
                    catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
                    {
                        _log.Log("exit_recovery_save_failed", new
                        {
                            pending = _copySource.Count,
                            exception = ex.GetType().Name,
                            result = "EXCEPTION",
                        });
                        // veriyi korumaya odaklan, bir şey atıp düşmeye değil.
                        _ = ShowExitMessage(
                            "Kurtarma kopyası diske kaydedilemedi; program açık ve metin burada kaldı. "
                            + "Tepsideki “Yapıştırılamayan metni kopyala” ile başka yere al, sonra yeniden çık.",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // The count is read again after the flush because flushing can change it; the
                    // recovery check and the log both use this value.
                    flushedPending = _copySource.Count;

                    if (!TrayExitPolicy.CanExitWithRecovery(persistence, flushedPending))
                    {
                        _log.Log("exit_recovery_save_failed", new
                        {
                            pending = flushedPending,
                            persistence = persistence.ToString(),
                        });
                        _ = ShowExitMessage(
                            "Kurtarma kopyası diske kaydedilemedi; program açık ve metin burada kaldı. "
                            + "Tepsideki “Yapıştırılamayan metni kopyala” ile başka yere al, sonra yeniden çık.",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    _log.Log("exit_confirmed_pending", new
                    {
                        before = confirmedPending,
                        after = flushedPending,
                        persistence = persistence.ToString(),
                        decision = confirmed.ToString(),
                    });
                    // A false return keeps the program running, so the updater is not told and no
                    // exit state is set.
                    if (!ExitRequests.StartPendingRestart(update)) return;
                    _updater?.BeforeExit(update);
                    // Set before ExitThreadCore so the rest of the shutdown can see that an exit
                    // is already under way.
                    _exitBegun = true;
                    _recentDictations.Clear();
                    ExitThreadCore();
                    return;
                }

            case TrayExitDecision.Exit:
                // Reached only when the exit is otherwise allowed; the extra question applies when
                // the last recovery read left it unknown whether text exists.
                if (TrayExitPolicy.NeedsEmptyRecoveryWarning(_copySource.LastPersistenceStatus))
                {
                    // Okundu ama dolu olup olmadığı bilinmiyor. Atıp düşmek yanlış çünkü
                    // kurtarma yolu dolu olabilir: sessizce kapanınca o pano kaybolurdu.
                    // Şimdi kapatmadan önce sorar.
                    if (ShowExitMessage(
                        "Kurtarma alanı okunamadı; içinde metin olup olmadığı doğrulanamadı. Diskteki kurtarma dosyalarına dokunulmadan kapatılır.",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2,
                        caption: "KarıncaAI kapatılsın mı?",
                        accept: "Kapat") != DialogResult.Yes)
                    {
                        return;
                    }

                    // The dialog can stay open a long time, so the state is evaluated again before
                    // closing on the user's answer.
                    var recheck = TrayExitPolicy.Evaluate(IsExitBusy(), _copySource.Count);
                    if (recheck != TrayExitDecision.Exit)
                    {
                        // Kullanıcı düşünürken durum değişmiş: bir kez daha sor.
                        // Sonsuz döngü olmasın diye yalnız bir kez yeniden giriyoruz;
                        // dönüşte karar zaten engelleyici ya da onay gerektiriyor.
                        _log.Log("exit_state_changed", new { retrying = !_exitAskedAgain });
                        // The flag allows one nested retry only; the finally clears it so the next
                        // separate request can retry again.
                        if (_exitAskedAgain) return;
                        _exitAskedAgain = true;
                        try
                        {
                            RequestExit(update, finishDictation);
                        }
                        finally
                        {
                            _exitAskedAgain = false;
                        }
                        return;
                    }

                    _log.Log("exit_unverified_recovery_accepted", new
                    {
                        persistence = _copySource.LastPersistenceStatus.ToString(),
                    });
                }

                _log.Log("exit_requested", null);
                if (!ExitRequests.StartPendingRestart(update)) return;

                _updater?.BeforeExit(update);
                _exitBegun = true;
                _recentDictations.Clear();
                ExitThreadCore();
                return;

            default:
                _log.Log("exit_blocked_invalid_decision", null);
                _ = ShowExitMessage("Biraz sonra yeniden dene.", MessageBoxButtons.OK, MessageBoxIcon.Warning, caption: "Şu an çıkılamıyor");
                return;
        }
    }

    /// <summary>
    /// True only while listening or inserting, when no correction review is blocking exit and the
    /// microphone check is not blocking; any other busy reason needs the plain warning instead.
    /// </summary>
    private bool OnlyDictationBlocksExit()
    {
        var state = _coordinator.State;
        if ((state == DictationState.Listening || state == DictationState.Inserting)
            && _correctionWorkflow is not ICorrectionReviewLauncher { BlocksExit: true })
        {
            return !TrayExitPolicy.MicrophoneCheckBlocksExit(
                _microphoneCheck?.IsActive == true,
                _microphoneCheck?.Completion.IsCompleted == true,
                _microphoneCheck?.ReadState().ErrorCode);
        }
        return false;
    }

    private void BeginExitAfterDictation(UpdateOnExit update)
    {
        // Storing the mode arms ContinueExitAfterDictation; it stays null otherwise, so dictation
        // updates never trigger an exit on their own.
        _exitAfterDictation = update;
        _log.Log("exit_after_dictation", new { state = _coordinator.State.ToString() });
        if (_coordinator.State == DictationState.Listening)
        {
            // While listening, the stop goes through the same path as the menu, and the exit
            // continues when the coordinator reports the result.
            _hotkey?.RequestStopFromMenu();
        }
        else if (_coordinator.State != DictationState.Inserting)
        {
            // Neither listening nor inserting means the dictation already ended, so the exit
            // continues at once with no update to wait for.
            ContinueExitAfterDictation(null);
        }
    }

    private void ContinueExitAfterDictation(DictationCoordinatorUpdate? update)
    {
        // Nothing armed means no exit is waiting on this dictation.
        if (_exitAfterDictation is not UpdateOnExit mode) return;
        // An idle, failed, timed-out or canceled outcome drops the pending exit instead of closing, so the
        // user can react to the failure first.
        if (update?.Kind is DictationUpdateKind.Idle or DictationUpdateKind.Failed or DictationUpdateKind.TimedOut
            or DictationUpdateKind.Canceled)
        {
            _exitAfterDictation = null;
            _log.Log("exit_after_dictation_dropped", new { kind = update.Kind.ToString() });
            return;
        }
        // Updates that are not terminal return while keeping the exit armed; a null update comes
        // only from the direct call and goes straight on.
        if (update is not null && update.Kind is not (DictationUpdateKind.Completed
            or DictationUpdateKind.CompletedDegraded or DictationUpdateKind.NoText
            or DictationUpdateKind.TooShort)) return;
        // Cleared before the async step so a later update cannot start a second exit wait.
        _exitAfterDictation = null;
        _ = FinishExitAfterDictationAsync(mode);
    }

    // The last dictation has been handed over. Right after that our own copy
    // can still be pending on the clipboard, so the exit waits a bounded
    // time for the work and the clipboard restores to settle first.
    private async Task FinishExitAfterDictationAsync(UpdateOnExit update)
    {
        try
        {
            // At most 100 rounds of 100 ms, about 10 seconds; RequestExit runs even if still busy
            // and then shows its own busy handling.
            for (int i = 0; i < 100 && IsExitBusy(); i++)
            {
                await Task.Delay(100);
            }
            // Waiting a bounded amount for the clipboard hand-back; whether it
            // finished in time is only logged.
            bool settled = await PasteClipboardKeeper.WhenRestoresDoneAsync(TimeSpan.FromSeconds(5));
            _log.Log("exit_after_dictation_ready", new { busyAfterWait = IsExitBusy(), settled });
            // The tray may have been torn down during the awaits; no dialog is shown on a disposed
            // anchor.
            if (_anchor.IsDisposed) return;
            RequestExit(update);
        }
        catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            _log.Log("exit_after_dictation_error", new { exception = ex.GetType().Name });
        }
    }

    /// <summary>Çıkış mesajı.</summary>
    private DialogResult ShowExitMessage(string message, MessageBoxButtons buttons, MessageBoxIcon icon,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
        string? caption = null, string? accept = null, string? decline = null)
    {
        // Marks a prompt as open for the whole modal call so re-entrant exit and elevation
        // requests return early.
        _exitPromptOpen = true;
        try
        {
            return KarincaPromptForm.Show(
                caption ?? (icon == MessageBoxIcon.Error ? "Bir sorun oldu" : buttons == MessageBoxButtons.YesNo ? "Emin misin?" : "Şu an yapılamıyor"),
                message, buttons, defaultButton, accept, decline);
        }
        catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            _log.Log("exit_prompt_error", new { exception = ex.GetType().Name });
            // A failed prompt counts as None, which every caller treats as not confirmed, so a
            // broken dialog never closes the program.
            return DialogResult.None;
        }
        finally
        {
            _exitPromptOpen = false;
        }
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs args)
    {
        if (args.Reason == SessionSwitchReason.SessionLock)
            _deliveryIntentCollector?.SetLocked(true);
        else if (args.Reason == SessionSwitchReason.SessionUnlock)
            _deliveryIntentCollector?.SetLocked(false);
    }
    private void RecordForegroundTicket(HotkeyToggleSignal signal, Guid operationId)
    {
        long queuedAt = Stopwatch.GetTimestamp();
        // Caps the table at 32 entries by dropping the first key, so starts that never reach
        // diagnostics cannot grow it without limit.
        if (_startTargets.Count >= 32) _startTargets.Remove(_startTargets.Keys.First());
        var startTarget = StartTargetDiagnostics.Snapshot(operationId, _targetPicks?.Sticky, signal);
        var pick = _targetPicks;
        if (pick is not null)
        {
            StartTargetDecision decision;
            try { decision = pick.PrepareStart(operationId, signal, (uint)Environment.ProcessId); }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
                // A supplier fault cannot become a dictation failure. Keep
                // the picked target blocked, but every unrelated path usable.
                decision = pick.PrepareStart(operationId, null, false, true);
            }
            startTarget = startTarget with { Rule = decision.Rule, Warned = decision.Warned };
        }
        _startTargets[operationId] = startTarget with { CaptureMs = Stopwatch.GetElapsedTime(queuedAt).TotalMilliseconds };
        // -1 marks an unknown interval: no physical input seen, or the input time comes after the
        // hook time, which would give a negative span.
        Volatile.Write(ref _startSinceInputMs,
            signal.LastPhysicalInput <= 0 || signal.PhysicalHookTimestamp < signal.LastPhysicalInput
                ? -1 : (long)Stopwatch.GetElapsedTime(
                    signal.LastPhysicalInput, signal.PhysicalHookTimestamp).TotalMilliseconds);
        if (_foregroundTicket is null) return;
        try
        {
            _foregroundTicket.Record(signal, operationId);
            if (_startTargets.TryGetValue(operationId, out var recorded))
            {
                _startTargets[operationId] = recorded with { Ticket = _foregroundTicket.PeekTarget(operationId) };
            }
            var latestGesture = _foregroundTicket.Intent.Active?.Latest;
            if (latestGesture is not null)
                _deliveryIntentCollector?.ObserveSelection(latestGesture);
        }
        catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            // A partially recorded ticket is cleared so a later delivery does not use it.
            _foregroundTicket.Clear(operationId);
            _log.Log("foreground_ticket_failed", new { exception = ex.GetType().Name });
        }
    }

    private void QueueStartTargetDiagnostics(DictationGeneration? generation)
    {
        long queuedAt = Stopwatch.GetTimestamp();
        // The snapshot is removed from the table when found, so each start is logged once; without
        // an id an empty snapshot is logged.
        var snapshot = generation is { } startedGeneration
            && _startTargets.Remove(startedGeneration.Id, out var found)
            ? found
            : StartTargetDiagnostics.Snapshot(generation?.Id ?? Guid.Empty, null, default);
        // Written after the task is queued, so the worker may read -1 if it logs before this
        // write.
        double enqueueMs = -1;
        _ = Task.Run(() =>
        {
            long workerStarted = Stopwatch.GetTimestamp();
            StickyWrite? plan = null;
            bool? samePid = null;
            string visibility = snapshot.Sticky is null ? "absent" : "unknown";
            try
            {
                if (snapshot.Sticky is { } sticky)
                {
                    visibility = StartTargetDiagnostics.Visibility(sticky.Window);
                    plan = StickyRoute.Check(sticky, snapshot.Front,
                        snapshot.Ticket, (uint)Environment.ProcessId,
                        new ProcessElevationProbe(),
                        ProcessElevationProbe.IsCurrentProcessElevated());
                    samePid = StartTargetDiagnostics.SameProgram(
                        sticky.ProcessId, snapshot.Front.ProcessId);
                }
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
                // Diagnostics only; a failure here never touches insertion.
            }
            double workerMs = Stopwatch.GetElapsedTime(workerStarted).TotalMilliseconds;
            _log.Log("start_target", StartTargetDiagnostics.Fields(snapshot,
                generation?.Sequence, visibility, plan, samePid,
                workerMs, Volatile.Read(in enqueueMs), workerStarted));
        });
        // Measures only the cost of queuing the worker on the calling thread.
        Volatile.Write(ref enqueueMs, Stopwatch.GetElapsedTime(queuedAt).TotalMilliseconds);
    }
    private void ToggleAutoPaste()
    {
        if (_autoPaste is null) return;
        var changed = _autoPaste.TryToggle(out var enabled);
        _log.Log("auto_paste_toggle", new { enabled, changed });
    }

    /// <summary>"Hızlı Başla" — ilk konuşmada KarıncaAI konuşmayı daha başlar başlamaz yakalar.</summary>
    private void ToggleQuickStart()
    {
        if (_quickStart is null) return;
        var changed = _quickStart.TryToggle(out var enabled);
        _log.Log("quick_start_toggle", new { enabled, changed });
        // Standby is a retained Recorder property: arm it while this choice
        // is open, release it the moment the choice closes.
        _micRecorderFactory.RequestStandbyReconcile(TimeSpan.Zero);
    }

    /// <summary>"Konuşma Defteri".</summary>
    private void ToggleTextJournal()
    {
        if (_textJournal is null) return;
        var changed = _textJournal.TryToggle(out var enabled);
        _log.Log("text_journal_toggle", new { enabled, changed });
        // Turning the journal off is the user's clearest "forget this" signal;
        // the entries go now rather than at the next launch.
        _textJournalStore?.PruneNow();
    }

    /// <summary>Attaches the update engine and, when given, the rule package downloader.</summary>
    /// <param name="ruleDirectory">null → rule packages stay off</param>
    internal void AttachUpdater(IUpdateEngine engine, TogglePreference check, string? ruleDirectory = null)
    {
        // Attaching twice is ignored; the first engine and preference stay in place.
        if (_anchor.IsDisposed || _updater is not null) return;
        _updateCheck = check;
        _updater = new AppUpdater(
            engine,
            IsExitBusy,
            () => _updateCheck.IsEnabled,
            (name, detail) => _log.Log(name, detail),
            // The thread pool does not own a tray; its work has to be marshaled
            // onto the tray thread before the menu item can be touched.
            version => Marshal(() => OnUpdateReady(version)),
            withdrawn: () => Marshal(OnUpdateWithdrawn));
        if (ruleDirectory is not null)
        {
            _ruleDownloader = new KuralPaketiIndirici(
                ruleDirectory, AppUpdater.ReadChannel(),
                () => check.IsEnabled, () => engine.IsInstalled,
                () => KuralPaketi.Default.Surum,
                (name, detail) => _log.Log(name, detail));
        }
    }

    /// <summary>Yönetici penceresine yazma izni teklifini bağlar.</summary>
    internal void AttachElevatedOffer(ElevatedTargetOffer offer, bool relaunch)
    {
        if (_anchor.IsDisposed) return;
        _elevationOfferRelaunches = relaunch;
        offer.Needed += () =>
        {
            try
            {
                // Teklif tepsi iş parçacığında açılır.
                if (_anchor.IsHandleCreated && !_anchor.IsDisposed)
                    _anchor.BeginInvoke(OfferElevation);
            }
            catch (InvalidOperationException)
            {
                // The tray message loop may be unwinding while a worker retires.
            }
        };
    }

    private void OfferElevation()
    {
        if (_elevationOffered || _anchor.IsDisposed || _runElevated is null || _exitPromptOpen) return;
        // The elevation probe result is cached after the first call; an already elevated process
        // never sees the offer.
        if (_elevatedNow ??= ProcessElevationProbe.IsCurrentProcessElevated()) return;
        // Set before the prompt so the offer appears at most once per run, whatever the answer.
        _elevationOffered = true;
        DialogResult choice;
        // Shares the exit prompt flag so an exit request and this offer never show at the same
        // time.
        _exitPromptOpen = true;
        try
        {
            choice = KarincaPromptForm.Show(
                "Bu pencereye yazmak için izin gerekiyor",
                "Konuştuğun pencere yönetici olarak açılmış. KarıncaAI'nin oraya yazabilmesi için senin bir kez izin vermen gerekiyor.\r\n\r\n"
                + "“İzin ver”e bas; Windows bir soru soracak, “Evet”e bas. KarıncaAI birkaç saniyede yeniden açılır ve bir daha sormaz.\r\n\r\n"
                + "Söylediğin metin kaybolmadı: panoda duruyor. O pencereye tıklayıp Ctrl+V ile yapıştırabilirsin.",
                MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button2, accept: "İzin ver", decline: "Şimdi değil");
        }
        catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            _log.Log("elevation_offer", new { outcome = "PromptFailed", exception = ex.GetType().Name });
            return;
        }
        finally
        {
            _exitPromptOpen = false;
        }
        if (choice != DialogResult.Yes)
        {
            _log.Log("elevation_offer", new { outcome = "NotNow" });
            return;
        }
        // A developer copy does not relaunch itself.
        if (!_elevationOfferRelaunches)
        {
            _log.Log("elevation_offer", new { outcome = "DeveloperCopy" });
            return;
        }
        var preexisting = _runElevated.IsEnabled;
        // The preference is saved before relaunching so the elevated copy starts with it on; a
        // failed save stops here.
        if (!preexisting && !_runElevated.TryToggle(out _))
        {
            _log.Log("elevation_offer", new { outcome = "SettingNotSaved" });
            return;
        }
        var outcome = ElevatedLaunch.TryRelaunch(["--background"]);
        _log.Log("elevation_offer", new { outcome = outcome.ToString() });
        // Goes through RequestExit so pending text and busy dictation get the same protection as a
        // user exit.
        if (outcome == ElevatedLaunchOutcome.Started) { RequestExit(); return; }
        // Roll back only the preference turned on during this offer.
        if (!preexisting) _runElevated.TryToggle(out _);
    }

    /// <summary>Attaches the term correction service and starts its warmup.</summary>
    internal void AttachTermCorrection(TermCorrectionService service,
        TextJournal? journal = null)
    {
        // Only the thread that owns the tray attaches this result; do not call
        // it from a worker thread.
        if (_anchor.IsDisposed || _termCorrection is not null) return;
        _termCorrection = service;
        _termJournalStore = journal;
        service.Warm();
        // Records in the background when spelling became ready; it never
        // writes text.
        if (_labCaptureFolder is not null) ObserveStartupSpellingAsync(service);
        // When a candidate pipeline exists its warmup replaces the rule package warmup below.
        var candidate = _candidatePipeline;
        if (candidate is not null)
        {
            // Warmup runs in the background so the first press does not pay
            // the cold start.
            _ = Task.Run(async () =>
            {
                await candidate.StartupWarmAsync(service).ConfigureAwait(false);
                _log.Log("text_warmup", new
                {
                    completed = candidate.WarmupCompleted,
                    spellingReady = candidate.SpellingReady,
                    failures = candidate.WarmupFailures,
                    personalPrefix = candidate.PersonalPrefixWarmups,
                });
            });
            return;
        }
        if (TermRulesV4Preference.Enabled)
        {
            // Kural paketini önceden ısıtır; hata sessizce yutulur.
            _ = Task.Run(() =>
            {
                try { KuralPaketi.Default.WarmUp("Kodeks ile elelem denedim."); }
                catch (Exception ex)
                    when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { }
            });
        }
    }

    /// <summary>Records whether old and new spelling are ready well before a
    /// human dictation. Runs in the background only.</summary>
    private async Task ObserveStartupSpellingAsync(TermCorrectionService service)
    {
        try
        {
            await service.Warm().ConfigureAwait(false);
            if (YeniU8Araci.Al(service).Hazir)
            {
                _startupSpelling.Ready(Stopwatch.GetTimestamp());
            }
            LogStartupSpelling();
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            LogStartupSpelling();
        }
    }

    private void LogStartupSpelling()
    {
        var counts = new { old = _startupSpelling.OldCount, candidate = _startupSpelling.CandidateCount, readyMs = _startupSpelling.ReadyMs };
        // Logging is moved onto the thread pool; a failure to queue it is ignored.
        try { ThreadPool.QueueUserWorkItem(_ => _log.Log("startup_spelling", counts)); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { }
    }
    internal void AttachCudaFetcher(Func<Func<bool>, CudaComponentFetcher> create)
    {
        if (_anchor.IsDisposed || _cudaFetcher is not null) return;
        var waiting = Stopwatch.StartNew();
        // The fetcher waits while dictation runs, or while input was seen in the last 20 seconds,
        // but for at most 30 minutes in all.
        _cudaFetcher = create(() => IsDictationPipelineBusy()
            || CudaSwitchShouldWait(UserInputClock.SinceLastInput(), waiting.Elapsed));
        _cudaFetcher.Start();
    }

    /// <summary>
    /// Unknown input time does not cause a wait. For example, 10 s since input after 5 minutes
    /// waiting returns true; after 31 minutes it returns false.
    /// </summary>
    internal static bool CudaSwitchShouldWait(TimeSpan? sinceInput, TimeSpan waited)
        => waited < TimeSpan.FromMinutes(30) && sinceInput is { } idle
        && idle < TimeSpan.FromSeconds(20);

    private void OnUpdateWithdrawn()
    {
        if (_anchor.IsDisposed || _updateItem is null) return;
        _updateItem.Available = false;
        if (_updateSeparator is not null) _updateSeparator.Available = false;
        TaskbarJumpList.ShowUpdate(false);
        // A null version resets the once-per-version notice, so the same version can notify again
        // if it returns.
        _noticeOnce.ShouldShow("ShownUpdateNotice", null);
    }

    private void OnUpdateReady(string version)
    {
        if (_anchor.IsDisposed || _updateItem is null) return;
        _updateItem.Available = true;
        if (_updateSeparator is not null) _updateSeparator.Available = true;
        TaskbarJumpList.ShowUpdate(true);
        // If the settings window is in front of us, it already knows.
        if (_correctionWorkflow is IDesktopReviewLauncher shown && shown.DesktopShown)
        {
            shown.StatusChanged();
            return;
        }
        // Once per version: the menu item still carries the news every time
        // the menu is opened.
        if (!_noticeOnce.ShouldShow("ShownUpdateNotice", version)) return;
        Notify(TrayNotificationPolicy.UpdateReadyNotice, TrayNotificationReason.UpdateReady);
    }

    private void ToggleUpdateCheck()
    {
        if (_updateCheck is null) return;
        var changed = _updateCheck.TryToggle(out var enabled);
        _log.Log("update_check_toggle", new { enabled, changed });
    }

    private void ToggleLabAudio()
    {
        if (_labAudio is null) return;
        var changed = _labAudio.TryToggle(out var enabled);
        _log.Log("lab_audio_toggle", new { enabled, changed });
    }

    private bool? ToggleRunElevatedCore()
    {
        if (_runElevated is null) return null;
        var changed = _runElevated.TryToggle(out var enabled);
        var elevated = ProcessElevationProbe.IsCurrentProcessElevated();
        // Registration happens only when turned on in an elevated process with a known path;
        // turning off always tries deletion; no change does neither.
        string? task = changed
            ? (enabled ? elevated ? Environment.ProcessPath is { } path
                  ? ElevatedTask.EnsureRegistered(path).ToString() : null : null
                  : ElevatedTask.TryDelete().ToString())
            : null;
        _log.Log("run_elevated_toggle", new { enabled, changed, elevated, task });
        // Null means nothing changed, so callers can tell a failed toggle from a turned off
        // setting.
        return changed ? enabled : null;
    }

    private static string RunElevatedMessage(bool enabled)
        => enabled
            ? (ProcessElevationProbe.IsCurrentProcessElevated()
               ? "Açık. KarıncaAI yönetici izniyle çalışıyor; yönetici pencerelerine de yazar."
               : "Açıldı. Bir sonraki açılışta Windows bir kez onay sorar; sonraki açılışlarda sormaz.")
            : (ProcessElevationProbe.IsCurrentProcessElevated()
               ? "Kapatıldı. Bir sonraki açılışta normal yetkiyle başlar."
               : "Kapatıldı.");

    private string ToggleStartWithWindows()
    {
        var result = _startWithWindows.Toggle();
        // Reads the state after the toggle so the log records what actually holds, even if the
        // toggle failed.
        var enabledNow = _startWithWindows.IsEnabled;
        _log.Log("autostart_toggle", new { result = result.ToString(), enabled = enabledNow });
        return result switch
        {
            StartWithWindowsResult.Enabled => "KarıncaAI Windows ile birlikte başlayacak.",
            StartWithWindowsResult.Disabled => "Windows ile başlatma kapatıldı.",
            StartWithWindowsResult.WorkerMissing =>
                "Açılamadı: KarıncaAI'nin bir dosyası eksik; yeniden kurman gerekebilir.",
            StartWithWindowsResult.ExecutableMissing =>
                "Açılamadı: KarıncaAI'nin program dosyası bulunamadı; yeniden kurman gerekebilir.",
            _ => "Ayar değiştirilemedi; mevcut durum korundu.",
        };
    }
}
