/*
 * Runs the tray's user-facing actions: first-close hints, history erasure, speech-engine sleep,
 * wake and retry, daily term and correction hooks, clipboard copies, the microphone submenu,
 * notices and the support report. Most actions return a message string or call Say or Notify
 * instead of throwing. Ordinary exceptions, as judged by
 * ProcessCriticalFailureCatchPolicy.IsOrdinary against _criticalFailures, are logged by type name
 * and turned into a fallback result, while other exceptions propagate. The members share
 * _asrStatus, _feedback, _log and the coordinator state, and ApplyAsrStatus is where engine
 * transitions update menu items and trigger the once-only processor notice.
 */
using System.Diagnostics;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

public sealed partial class TrayContext
{
    /// <summary>
    /// Shows the close hint only once. The registry toggle is written before Notify, so a failed
    /// notice still counts as shown. A read or write that fails with an IO, access or security
    /// error skips the notice, so no hint appears while the value cannot be stored.
    /// </summary>
    private void OnHomeClosedByUser()
    {
        // Once the anchor is disposed, nothing is read, written or shown.
        if (_anchor.IsDisposed) return;
        var store = new RegistryToggleSettingStore(CloseHintValueName);
        try
        {
            if (store.Read() == true) return;
            store.Write(true);
        }
        catch (Exception kod) when (kod is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return;
        }
        Notify(TrayNotificationPolicy.WindowClosedNotice(RestingAntShown), TrayNotificationReason.WindowClosedHint);
    }

    /// <summary>
    /// Refreshes the recent-dictation menu after Forget so the cleared entries disappear from it,
    /// then passes Forget's message through.
    /// </summary>
    private string ForgetHistory()
    {
        var result = HistoryActions().Forget();
        RefreshRecentDictationMenu();
        return result;
    }

    /// <summary>
    /// Built anew on every call, so the lambdas read current journal state when HistoryPrivacy
    /// invokes them. The first predicate is true when a text journal store exists and either
    /// journaling is on or files remain on disk. The _labAudio flag is captured as a bool at
    /// construction.
    /// </summary>
    private HistoryPrivacy HistoryActions() => new(
        _recentDictations,
        DictationHistoryPreference.TrySet,
        AskHistory,
        () => _textJournalStore is not null && (_textJournal?.IsEnabled == true
                                                || _textJournalStore.HasFiles()),
        () => _textJournal?.IsEnabled == true,
        EraseJournals,
        (name, detail) => _log.Log(name, detail),
        IsDictationPipelineBusy,
        _labAudio is not null,
        ForgetWaitingCopies);

    /// <summary>
    /// Passes the text and term journal stores, with nulls dropped, and gives the deletes one
    /// second to finish.
    /// </summary>
    private int? EraseJournals() => EraseJournals(
        new[] { _textJournalStore, _termJournalStore }.Where(static journal => journal is not null),
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Starts DeleteAll on every journal before waiting, so the deletes run concurrently. It
    /// returns 0 when there are no journals, the largest task result when all tasks finish within
    /// the wait (results 3 and 5 give 5), and null on timeout or when WaitAll throws because a task
    /// faulted.
    /// </summary>
    internal static int? EraseJournals(IEnumerable<TextJournal> journals, TimeSpan wait)
    {
        var erases = journals.OfType<TextJournal>().Select(journal => journal.DeleteAll()).ToArray();
        if (erases.Length == 0) return 0;
        try
        {
            return Task.WaitAll(erases, wait) ? erases.Max(task => task.Result) : null;
        }
        catch (AggregateException)
        {
            return null;
        }
    }

    /// <summary>
    /// The extra checkbox (question.AlsoJournal) starts checked. Both the confirmation and the
    /// checkbox state are returned.
    /// </summary>
    private HistoryAnswer AskHistory(HistoryQuestion question)
    {
        var answer = KarincaPromptForm.AskWithChoice(
            question.Caption, question.Message, question.Accept, question.AlsoJournal, alsoDefaultChecked: true);
        return new(answer.Confirmed, answer.Checked);
    }

    /// <summary>
    /// If TryToggle fails, the preference is unchanged. The term corrector is warmed only when the
    /// toggle leaves correction enabled, before the enabled message is returned.
    /// </summary>
    private string ToggleTermCorrection()
    {
        if (!TermCorrectionPreference.TryToggle()) return "Ayar kaydedilemedi; değişmedi.";
        if (!TermCorrectionPreference.Enabled) return "Terimler duyulduğu gibi yazılacak.";
        _termCorrection?.Warm();
        return "İngilizce terimler düzeltilecek.";
    }

    private void ApplyAsrStatus(ProductionAsrTransition transition)
    {
        // Keeps the timestamp of the first Preparing transition: a repeated Preparing keeps the
        // stored value through ??, and any other state clears it. For example, Preparing at t1 and
        // again at t2 still holds t1.
        _preparingSince = transition.State == ProductionAsrState.Preparing ? _preparingSince ?? Stopwatch.GetTimestamp() : null;
        if (_retryAsrItem is not null)
        {
            // The retry item is shown only for states CanRetry accepts, and its Enabled value
            // mirrors Available.
            _retryAsrItem.Visible = ProductionAsrPresentation.CanRetry(transition.State);
            _retryAsrItem.Enabled = _retryAsrItem.Available;
        }
        if (_sleepItem is not null)
        {
            // The sleep item appears only when the engine is Ready or Sleeping, and its label
            // flips between wake and sleep for those two states.
            _sleepItem.Visible = transition.State is ProductionAsrState.Ready or ProductionAsrState.Sleeping;
            _sleepItem.Text = transition.State == ProductionAsrState.Sleeping ? "Uyandır" : "Uyut";
        }
        RefreshIdleTip();

        // Runs on every Ready transition, and _noticeOnce decides whether the notice actually
        // appears.
        if (transition.State == ProductionAsrState.Ready) ReportProcessorEngineOnce();
    }

    private void ReportProcessorEngineOnce()
    {
        // The value handed to ShouldShow is "cpu" only for the CPU backend and null otherwise.
        // _noticeOnce judges the stored key against it.
        var cpu = _engine.Probe.Backend == AsrBackend.Cpu;
        if (_noticeOnce.ShouldShow("ShownProcessorNotice", cpu ? "cpu" : null))
            Notify(TrayNotificationPolicy.ProcessorEngineNotice, TrayNotificationReason.ProcessorEngine);
    }

    /// <summary>
    /// The tip depends on three inputs: a lost hotkey, a failed pending-copy persistence status,
    /// and whether any waiting copies remain.
    /// </summary>
    private string ReadyTrayText() => TrayNotificationPolicy.ReadyTip(
        _hotkeyLost,
        IsPersistenceFailure(_copySource.LastPersistenceStatus),
        _copySource.Count > 0);

    /// <summary>
    /// A sleeping engine is woken instead of retried. Otherwise RetryAsync runs, readiness is
    /// logged and the retry's own message is returned. Ordinary failures log only the exception
    /// type and return the fixed retry prompt.
    /// </summary>
    private async Task<string> RetryAsrForDesktopAsync()
    {
        if (_asrStatus?.Current.State == ProductionAsrState.Sleeping) return await WakeAsrAsync();
        try
        {
            var retry = await _asrCommands.RetryAsync();
            _log.Log("asr_manual_retry", new { ready = retry.Status == ProductionAsrManualRetryStatus.Ready });
            return retry.Message;
        }
        catch (Exception kod) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(kod, _criticalFailures))
        {
            _log.Log("asr_manual_retry", new { ready = false, kod = kod.GetType().Name });
            return "Dikte hazırlanamadı. Yeniden deneyebilirsin.";
        }
    }

    /// <summary>
    /// ready stays false when there is no status object or when WakeAsync throws an ordinary
    /// exception, and that choice selects the returned message.
    /// </summary>
    private async Task<string> WakeAsrAsync()
    {
        var ready = false;
        try
        {
            ready = _asrStatus is not null && await _asrStatus.WakeAsync();
            _log.Log("asr_wake", new { ready });
        }
        catch (Exception kod) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(kod, _criticalFailures))
        {
            _log.Log("asr_wake", new { ready = false, kod = kod.GetType().Name });
        }
        return ready ? "KarıncaAI uyandı. Konuşmaya başlayabilirsin." : "Dikte hazırlanamadı. Yeniden deneyebilirsin.";
    }

    /// <summary>
    /// When the engine is sleeping, it wakes it and announces the state reread after the wake.
    /// Otherwise sleeping is refused while the coordinator is busy or a microphone check is active,
    /// with the overlay nudged instead. asleep stays false if SleepAsync throws.
    /// </summary>
    private async Task ToggleSleepAsync()
    {
        if (_asrStatus is null) return;
        if (_asrStatus.Current.State == ProductionAsrState.Sleeping)
        {
            await WakeAsrAsync();
            Say(TrayNotificationPolicy.EngineNote(_asrStatus.Current.State == ProductionAsrState.Ready), "tray");
            return;
        }
        if (IsCoordinatorBusy() || _microphoneCheck?.IsActive == true) { _overlay.TryNudge(); return; }
        var asleep = false;
        try
        {
            asleep = await _asrStatus.SleepAsync();
            _log.Log("asr_sleep", new { asleep });
        }
        catch (Exception kod) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(kod, _criticalFailures))
        {
            _log.Log("asr_sleep", new { asleep = false, kod = kod.GetType().Name });
        }
        Say(TrayNotificationPolicy.SleepNote(asleep), "tray");
    }

    /// <summary>
    /// The message returned by the retry is discarded. The tray announces only whether the engine
    /// is Ready after the retry.
    /// </summary>
    private async Task RetryAsrFromTrayAsync()
    {
        await RetryAsrForDesktopAsync();
        Say(TrayNotificationPolicy.EngineNote(_asrStatus?.Current.State == ProductionAsrState.Ready),
            "tray");
    }

    /// <summary>
    /// Returns null unless the personal term settings implement the atomic controller.
    /// DailyTermLearning is created once and cached, so Undo and UndoDescription work against the
    /// state left by earlier Save calls.
    /// </summary>
    private DesktopDailyTermActions? CreateDailyTermActions()
    {
        var terms = _personalTermSettings as IAtomicPersonalTermSettingsController;
        if (terms is null) return null;
        var learning = _dailyTermLearning ??= new DailyTermLearning(terms, _recentDictations);
        // No undo description (null) means nothing can be taken back.
        return new DesktopDailyTermActions(learning.Save, learning.Undo, () => learning.UndoDescription!);
    }

    /// <summary>
    /// Returns null when the correction workflow lacks direct daily access. Read yields null while
    /// the dictation pipeline is busy or the read fails ordinarily. Save refuses during dictation
    /// and reports NotBackedUp so the draft stays in the editor.
    /// </summary>
    private DesktopDailyCorrectionActions? CreateDailyCorrectionActions()
    {
        var daily = _correctionWorkflow as IDirectDailyCorrection;
        if (daily is null) return null;

        return new DesktopDailyCorrectionActions(
            Read: () =>
            {
                if (IsDictationPipelineBusy()) return null;
                try { return daily.ReadDailyText(); }
                catch (Exception error) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(error, _criticalFailures))
                { return null; }
            },
            Save: (expected, corrected) =>
            {
                if (IsDictationPipelineBusy())
                    return new DesktopDailyCorrectionResult(
                        false,
                        CorrectionRecoveryOutcome.NotBackedUp,
                        "Dikte tamamlandıktan sonra kaydedebilirsin. Taslağın burada korunuyor.");
                try
                {
                    var status = daily.SaveDailyText(expected, corrected);
                    // Read right after SaveDailyText, so the logged and returned outcome belongs
                    // to this save.
                    var recovery = _correctionWorkflow.RecoveryOutcome;
                    _log.Log("correction_workflow", new { status = status.ToString(),
                                                          recovery = recovery.ToString() });
                    var saved = status == CorrectionWorkflowStatus.TextSaved;
                    // An unsaved text always gets the failure message whatever the recovery
                    // outcome. A saved text with a Failed recovery warns that the backup was not
                    // written but still reports saved as true. Every other recovery outcome reads
                    // as plain success.
                    var message = !saved
                        ? "Metin kaydedilemedi veya son dikte değişti. Taslağın burada korunuyor."
                        : recovery == CorrectionRecoveryOutcome.Saved ? "Kaydedildi."
                        : recovery == CorrectionRecoveryOutcome.Failed ? "Kaydedildi, ama yedeği yazılamadı. Yeniden deneyebilirsin."
                        : "Kaydedildi.";
                    return new DesktopDailyCorrectionResult(saved, recovery, message);
                }
                catch (Exception error) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(error, _criticalFailures))
                {
                    // An ordinary exception during the save is reported as not saved and
                    // NotBackedUp, with the draft kept.
                    return new DesktopDailyCorrectionResult(
                        false,
                        CorrectionRecoveryOutcome.NotBackedUp,
                        "Metin kaydedilemedi. Taslağın burada korunuyor.");
                }
            });
    }

    /// <summary>
    /// Checks the paste wait before looking anything up. The lookup searches a snapshot by id, so
    /// an entry removed meanwhile yields the no-longer-listed message. CopyRecent can still answer
    /// Waits.
    /// </summary>
    private string CopyDesktopRecent(Guid id)
    {
        if (CopyWaitsForPaste(_coordinator.State)) return CopyWaitsMessage;
        var item = _recentDictations.Snapshot().FirstOrDefault(entry => entry.Id == id);
        if (item is null) return "Bu dikte artık listede yok.";
        var copied = CopyRecent(_coordinator.State, item.Text, _writeRecentClipboard);
        return copied switch
        {
            RecentCopy.Waits => CopyWaitsMessage,
            RecentCopy.Copied => "Panoya kopyalandı; Ctrl+V ile yapıştır.",
            _ => "Metin kopyalanamadı. Yeniden dene.",
        };
    }

    /// <summary>
    /// After the await, the menu is rechecked because it may have been disposed meanwhile. A failed
    /// read leaves the existing items untouched.
    /// </summary>
    private async Task FillMicrophoneMenuAsync()
    {
        MicrophonePreferenceSnapshot snapshot;
        try { snapshot = await _microphoneReader!.ReadAsync(); }
        catch (Exception kod) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(kod, _criticalFailures))
        {
            _log.Log("mic_menu_error", new { kod = kod.GetType().Name });
            return;
        }
        var menu = _microphoneMenu;
        if (menu is null || menu.IsDisposed) return;
        menu.DropDownItems.Clear();
        foreach (var option in snapshot.Options)
        {
            // Device ids are matched ordinally. An option is enabled only if it is available,
            // changes are allowed and it is not already selected, so clicking the current device
            // does nothing.
            var selected = StringComparer.Ordinal.Equals(option.DeviceId, snapshot.SelectedDeviceId);
            var item = new ToolStripMenuItem(option.DisplayName) { Checked = selected };
            item.Enabled = option.IsAvailable && snapshot.CanChange && !selected;
            // The click captures the snapshot that was shown, so the choice is verified against
            // what the user saw.
            item.Click += (_, _) => ChooseMicrophoneFromTray(option.DeviceId, snapshot);
            menu.DropDownItems.Add(item);
        }
        // An empty list gets a disabled placeholder item. Otherwise, when changes are locked, a
        // disabled note is added after the devices.
        if (snapshot.Options.Count == 0)
        {
            var empty = new ToolStripMenuItem("Mikrofon bulunamadı") { Enabled = false };
            menu.DropDownItems.Add(empty);
        }
        else if (!snapshot.CanChange)
        {
            var locked = new ToolStripMenuItem("Dikte bitince değiştirilebilir") { Enabled = false };
            menu.DropDownItems.Add(locked);
        }
    }

    private void ChooseMicrophoneFromTray(string deviceId, MicrophonePreferenceSnapshot shown)
    {
        // Passes the shown selection as the expected current device so TrySelectVerified can
        // detect a change underneath. The standby reconcile is requested immediately whatever the
        // status.
        var status = _microphonePreference!.TrySelectVerified(deviceId, shown.SelectedDeviceId, shown);
        _micRecorderFactory!.RequestStandbyReconcile(TimeSpan.Zero);
        _log.Log("mic_choice", new { from = "tray", status = status.ToString() });
        // Only Selected and Unchanged count as success; any other status shows the tray microphone
        // failure notice.
        if (status is not (MicrophonePreferenceStatus.Selected or MicrophonePreferenceStatus.Unchanged))
            Say(DictationOverlayNoticeReason.TrayMicrophoneFailed, "tray");
    }

    internal void ReportUnexpectedErrorOnce()
    {
        // Interlocked.Exchange lets only the first caller across threads see 0 and show the
        // notice. The flag is never reset here, so later calls return at once.
        if (Interlocked.Exchange(ref _unexpectedErrorShown, 1) != 0) return;
        Notify(TrayNotificationPolicy.UnexpectedErrorNotice, TrayNotificationReason.UnexpectedError);
    }

    private bool Notify(TrayNotice notice, TrayNotificationReason reason)
    {
        // Returns false only when Report throws an ordinary exception, which is logged under the
        // FEEDBACK tag.
        try { _feedback.Report(reason, notice); return true; }
        catch (Exception kod) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(kod, _criticalFailures))
        {
            _log.Log("feedback_error", new { kod = kod.GetType().Name, where = "FEEDBACK" });
            return false;
        }
    }

    private void NotifyHiddenTerminal(DictationGeneration generation, TrayNotice notice)
    {
        // Ties the notice to the generation id, and a failure is only logged.
        try { _feedback.ReportTerminal(generation.Id, notice); }
        catch (Exception kod) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(kod, _criticalFailures))
        { _log.Log("feedback_error", new { kod = kod.GetType().Name, where = "FEEDBACK" }); }
    }

    private void OpenForNotice(TrayNotificationReason? reason)
    {
        var page = TrayNotificationPolicy.PageFor(reason);
        // Feedback is marked closed before the page check, so a click is acknowledged even when no
        // page maps to the reason or the anchor is gone.
        _feedback.Closed();
        _log.Log("notice_click", new { reason = reason?.ToString() ?? "none", page = page?.ToString() ?? "none" });
        if (page is null || _anchor.IsDisposed) return;
        if (page is DesktopRequest.Home) OpenHome();
        else OpenDesktopPage(page.Value);
    }

    /// <summary>
    /// Maps the timeout report field by field onto a camel-case anonymous object for the log.
    /// </summary>
    internal static object ProcessingTimeoutLine(ProcessingTimeoutReport timeout) => new
    {
        audioMs = timeout.AudioMs,
        pieces = timeout.Pieces,
        pieceFailed = timeout.PieceFailed,
        backend = timeout.Backend,
        gateWaitMs = timeout.GateWaitMs,
        budgetMs = timeout.BudgetMs,
        transcriptReady = timeout.TranscriptReady,
    };

    /// <summary>
    /// Only write, read and storage-unavailable statuses count as failures; every other status does
    /// not.
    /// </summary>
    private static bool IsPersistenceFailure(PendingPersistenceStatus status) =>
        status is PendingPersistenceStatus.WriteFailed
            or PendingPersistenceStatus.ReadFailed
            or PendingPersistenceStatus.StorageUnavailable;

    private bool OpenLogs()
    {
        try
        {
            // The folder is opened through the shell, and any Process handle returned is disposed
            // immediately, with ?. covering a null return.
            Process.Start(new ProcessStartInfo(_logRoot) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception kod) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(kod, _criticalFailures))
        { _log.Log("open_logs_error", new { kod = kod.GetType().Name, where = "OPEN_LOGS" }); return false; }
    }

    /// <summary>
    /// Returns false without a text journal store. The directory is created first so the shell
    /// always has a folder to open.
    /// </summary>
    private bool OpenTextJournalFolder()
    {
        if (_textJournalStore is null) return false;
        try
        {
            Directory.CreateDirectory(_textJournalStore.Directory);
            Process.Start(new ProcessStartInfo(_textJournalStore.Directory) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception kod) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(kod, _criticalFailures))
        { _log.Log("open_logs_error", new { kod = kod.GetType().Name,
                                             where = "OPEN_TEXT_JOURNAL" }); return false; }
    }

    /// <summary>
    /// Built once and cached in _exitRequests. Most arguments are lambdas that read current state
    /// at each use, but PostTo(_anchor) is evaluated only at construction.
    /// </summary>
    private DesktopExitRequests ExitRequests => _exitRequests ??= new(new(
        () => _updater is not null,
        () => _microphoneMenu is not null,
        () => _termJournalStore is not null,
        () => _bench?.AutoSaveEnabled == true,
        () => _runtimeStatus.LastSafe is not null || _runtimeStatus.LastDetail is not null || _copySource.Count > 0,
        () => _elevator.ProbeCanPrompt() || _elevatedNow == true,
        () => _elevator.RestartElevated(ExternalExitHandoff),
        level => RequestExit(level),
        () => HasPreparingDictation,
        DesktopExitRequests.PostTo(_anchor),
        (name, detail) => _log.Log(name, detail),
        () => HandoffAwaitability.Label,
        reached => WakeHandoffArrivalWatcher(reached),
        () => _updater?.DismissForExit() ?? Task.FromResult(true)));

    private string RestartElevatedFromDesktop(Action<string> say) => ExitRequests.RequestRestart(say);

    /// <summary>
    /// Gathers the install folder (parent of the log root), channel, installed version and
    /// elevation, then builds the report on the thread pool so the UI thread is not blocked. The
    /// report goes into a Destek folder beside the logs.
    /// </summary>
    private async Task<string> CreateSupportReportAsync()
    {
        try
        {
            var install = Path.GetDirectoryName(_logRoot);
            var channel = AppUpdater.ReadChannel();
            var updateVersion = _updater?.InstalledVersion;
            // The elevation probe runs only while _elevatedNow is null, and its result is cached
            // there.
            var elevated = _elevatedNow ?? (_elevatedNow = ProcessElevationProbe.IsCurrentProcessElevated()).Value;
            var facts = SupportReport.MachineFacts(install, channel, updateVersion, elevated);
            var source = new SupportReport.Source(
                _logRoot,
                Path.Combine(Path.GetDirectoryName(_logRoot)!, "Destek"),
                () => facts,
                SupportReport.WindowsCrashes,
                SupportReport.MachinePrivateWords());
            var made = Stopwatch.StartNew();
            var result = await Task.Run(() => SupportReport.Create(source, DateTimeOffset.Now));
            bool shown;
            try
            {
                // Explorer's /select highlights the new file. A failure here only changes the note
                // and the logged folder status, not the report itself.
                Process.Start(new ProcessStartInfo(SystemTools.Explorer, $"/select,\"{result.Path}\"") { UseShellExecute = false })?.Dispose();
                shown = true;
            }
            catch (Exception kod) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(kod, _criticalFailures))
            { shown = false; }
            _log.Log("support_report", new { status = "created", result.LogLines, result.DroppedValues, result.Crashes,
                ms = made.ElapsedMilliseconds, folder = shown ? "ok" : "failed" });
            return SupportReportMadeNote(shown, Path.GetFileName(result.Path), "https://support.example/destek");
        }
        catch (Exception kod) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(kod, _criticalFailures))
        {
            _log.Log("support_report", new { status = "failed", kod = kod.GetType().Name });
            // Any ordinary failure before this point returns a message that points to the manual
            // route to the logs folder.
            return "Hata raporu hazırlanamadı. Kayıtların klasörünü Ayarlar > Sorun giderme > Hata kayıtları > Klasörü aç ile açabilirsin.";
        }
    }

    /// <summary>
    /// A non-empty address adds a sending line, and null or empty falls back to a note that the
    /// file waits in the Destek folder. When the folder was not shown, the note spells out the
    /// file's path under KarincaAI-Veri\Destek, for example ending in Destek\x.zip for fileName
    /// "x.zip".
    /// </summary>
    internal static string SupportReportMadeNote(bool shown, string fileName, string? address)
    {
        var where = address is { Length: > 0 }
            ? $" Bu dosyayı {address} adresine gönderebilirsin."
            : " Destek adresi yakında Yardım'da olacak; dosya o zamana dek Destek klasöründe durur.";
        return shown
            ? "Hata raporu hazırlandı; dosya açılan klasörde seçili." + where
            : $"Hata raporu hazırlandı ama klasör açılamadı. Dosya: KarincaAI-Veri\\Destek\\{fileName}.{where}";
    }

    /// <summary>
    /// Builds the version line from the informational version, update channel and OS version. It
    /// then copies it through the same CopyRecent gate, so a pending paste makes it wait, and only
    /// Copied is logged as ok.
    /// </summary>
    private string CopyVersionForSupport()
    {
        var text = QualityReviewForm.VersionForSupport(
            QualityReviewForm.OwnInformationalVersion(),
            AppUpdater.ReadChannel(),
            Environment.OSVersion.Version);
        var copied = CopyRecent(_coordinator.State, text, StaClipboardWriter.Write);
        _log.Log("version_copy", new { ok = copied == RecentCopy.Copied });
        return copied switch
        {
            RecentCopy.Waits => CopyWaitsMessage,
            RecentCopy.Copied => "Sürüm bilgisi panoya kopyalandı.",
            _ => "Sürüm bilgisi kopyalanamadı. Yeniden dene.",
        };
    }
}
