/*
 * Builds the desktop client's command surface by handing tray methods to DesktopActions as
 * delegates, and hosts the personal-term edit path those delegates use. Every term change runs
 * through ChangeTerms: an edit function computes a replacement snapshot from the current one, and
 * a single CompareExchange commits it only if the store still holds that snapshot. RemoveTerm and
 * RestoreTerm share _lastRemovedTerm, so only the most recent successful removal can be undone.
 * LearnFromCorrection runs each learning attempt on _anchor's thread through Invoke and retries
 * while dictation is busy. ReadDesktopState assembles the whole DesktopState snapshot in one call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

/// Keeps the app's tray-resident runtime object graph together while UI projections
/// and behaviors live in owned partial files.
public sealed partial class TrayContext : ApplicationContext
{
    /// The Ant Home's seam. State, recent dictations and corrections still
    /// BELONG to the runtime - the client gets explicit commands that take the
    /// same paths as the ant menu, with no duplicated business rules.
    /// Pure wiring: each Func forwards to an existing Tray method.
    private DesktopActions CreateDesktopActions()
    {
        // The DesktopActions constructor is positional, so argument order must match its
        // parameters exactly. Options whose backing preference or store is absent (for example
        // _quickStart, _textJournal or _statistics being null) are passed as null rather than as a
        // delegate, and the final two arguments are always null.
        return new DesktopActions(
            ReadDesktopState,
            owner =>
            {
                // The busy flag and _criticalFailures are passed in so the correction command can
                // decide on its own whether to run; the outcome is logged before being turned into
                // a client result.
                CorrectionTrayCommandResult result = CorrectionTrayCommand.Execute(_correctionWorkflow, owner, IsDictationPipelineBusy(), _criticalFailures);
                _log.Log("correction_workflow", new { status = result.Status?.ToString(), diagnostic = result.DiagnosticCode });
                // The success flag is true only for the seven listed statuses; any other status,
                // including a null Status, reports false. A null Message falls back to a fixed
                // return message.
                return new DesktopCommandResult(
                    result.Message ?? "Düzeltmeden geri dönüldü.",
                    result.Status is CorrectionWorkflowStatus.Saved
                        or CorrectionWorkflowStatus.SavedUnchanged
                        or CorrectionWorkflowStatus.SavedAndLearned
                        or CorrectionWorkflowStatus.SavedLearningFailed
                        or CorrectionWorkflowStatus.ClippedCapture
                        or CorrectionWorkflowStatus.EmptyCorrectionDiscarded
                        or CorrectionWorkflowStatus.DuplicateSuppressed);
            },
            () =>
            {
                // before is null when _autoPaste is null; the comparison after the toggle is then
                // null == null, so the "could not change" message is returned. It is also returned
                // when the toggle ran but the stored value did not flip, for example true before
                // and true after.
                bool? before = _autoPaste?.IsEnabled;
                ToggleAutoPaste();
                return before == _autoPaste?.IsEnabled
                    ? "Ayar değiştirilemedi; mevcut durum korundu."
                    : "Otomatik yapıştırma tercihin kaydedildi.";
            },
            () =>
            {
                // Unlike auto paste, an unchanged state returns ToggleStartWithWindows's own
                // message r, so the caller sees that method's reason instead of a generic failure
                // text.
                bool before = _startWithWindows.IsEnabled;
                string r = ToggleStartWithWindows();
                return before == _startWithWindows.IsEnabled ? r : "Windows ile başlatma tercihin kaydedildi.";
            },
            id => CopyDesktopRecent(id),
            OpenLogs,
            new DesktopInputActions(
                _microphoneReader.ReadAsync,
                (deviceId, expectedId, verified) =>
                {
                    // The reconcile request is made with a zero delay after every selection
                    // attempt, whatever status TrySelectVerified returned.
                    MicrophonePreferenceStatus status = _microphonePreference.TrySelectVerified(
                        deviceId, expectedId, verified);
                    _micRecorderFactory.RequestStandbyReconcile(TimeSpan.Zero);
                    return status;
                },
                key =>
                {
                    // While the pipeline is busy the new key is only remembered in _deferredHotkey
                    // and true is returned as acceptance. Picking the key that is already current
                    // clears any pending deferral instead of storing it.
                    if (IsDictationPipelineBusy())
                    {
                        _deferredHotkey = key == _hotkeyPreference.Current ? null : key;
                        _log.Log("hotkey_deferred", new { to = HotkeyCatalog.LogName(key) });
                        return true;
                    }

                    // When idle, any earlier deferral is dropped so it cannot be applied later
                    // over this choice, and ApplyHotkey's result is what the client gets.
                    _deferredHotkey = null;
                    return ApplyHotkey(key);
                },
                _criticalFailures.Report,
                onKey => _hotkey.BeginKeyCapture(onKey)),
            _microphoneCheck,
            CreateDailyCorrectionActions(),
            CreateDailyTermActions(),
            () => RetryAsrForDesktopAsync(),
            new DesktopOptionActions(
                _quickStart == null ? null : () => ToggleOptionForDesktop(
                    _quickStart,
                    ToggleQuickStart,
                    on => on
                        ? "Hızlı başlama açıldı; mikrofon hazır bekler."
                        : "Hızlı başlama kapatıldı; mikrofon yalnız dikte sırasında açılır."),
                _textJournal == null ? null : () => ToggleOptionForDesktop(
                    _textJournal,
                    ToggleTextJournal,
                    on => on ? "Metin günlüğü açıldı." : "Metin günlüğü kapatıldı."),
                _runElevated == null ? null : () => ToggleOptionForDesktop(
                    _runElevated,
                    () => ToggleRunElevatedCore(),
                    on => RunElevatedMessage(on)),
                _overlay.IsActive
                    ? () =>
                    {
                        // The finish-sound and resting-capsule options exist only when the overlay
                        // is active; otherwise null is passed for both.
                        DictationSounds.Toggle();
                        return DictationSounds.Enabled ? "Bitiş sesi açıldı." : "Bitiş sesi kapatıldı.";
                    }
                    : null,
                _overlay.IsActive
                    ? () =>
                    {
                        // The stored value is flipped by reading and writing its negation, then
                        // read again to pick the message, so the text follows what Read returns
                        // after the write rather than the intended value.
                        RestingCapsulePreference.Write(!RestingCapsulePreference.Read());
                        _resting?.UpdateResting(visible: true);
                        return RestingCapsulePreference.Read()
                            ? "Boştayken karınca görünecek."
                            : "Karınca yalnız dikte sırasında görünecek.";
                    }
                    : null,
                _fieldLearning == null ? null : () => CorrectionLearningPreference.TryToggle()
                    ? (CorrectionLearningPreference.Enabled
                        ? "Yazdığın yerde düzelttiğin kelimeler öğrenilecek."
                        : "Düzeltmelerin artık okunmayacak.")
                    : "Ayar kaydedilemedi; değişmedi.",
                _labAudio == null ? null : () => ToggleOptionForDesktop(
                    _labAudio,
                    ToggleLabAudio,
                    on => on ? "Dikte sesleri lab için saklanacak." : "Dikte sesleri artık saklanmayacak."),
                () => _updateCheck is { } pref
                    ? ToggleOptionForDesktop(
                        pref,
                        ToggleUpdateCheck,
                        on => on
                            ? "Yeni sürüm olunca arka planda inecek; çıkışta ya da “Kur ve yeniden başlat” ile kurulur."
                            : "Yeni sürüm denetlenmeyecek.")
                    : "Bu kopya kendini güncellemez.",
                () => SpokenNumberPreference.TryToggle()
                    ? (SpokenNumberPreference.Enabled
                        ? "Para, saat, yüzde ve tarihler rakamla yazılacak."
                        : "Sayılar konuştuğun gibi yazılacak.")
                    : "Ayar kaydedilemedi; değişmedi.",
                ToggleTermCorrection,
                _personalTermSettings is not IAtomicPersonalTermSettingsController ? null : ToggleTermsForDesktop,
                ToggleKeepHistory,
                ForgetHistory,
                _textJournalStore == null ? null : OpenTextJournalFolder,
                _textJournalStore == null ? null : () => _textJournalStore.HasFiles(),
                _labCaptureFolder == null ? null : () => LabAudioRecords.CountIn(_labCaptureFolder),
                _runElevated == null ? null : RestartElevatedFromDesktop),
            CreateTermActions(),
            CreateSupportReportAsync,
            CheckUpdatesFromAboutAsync,
            InstallUpdateFromDesktop,
            _statistics == null ? null : _statistics.Snapshot,
            _statistics == null ? null : ClearStatisticsFromDesktop,
            OnHomeClosedByUser,
            RemoveDesktopRecent,
            RestoreDesktopRecent,
            CopyVersionForSupport,
            _statistics == null ? null : RestoreStatisticsFromDesktop,
            null,
            null);
    }

    /// One removal owner for the recent dictations, created on first use.
    private RecentDictationRemoval RecentRemoval
        => _recentRemoval ??= new RecentDictationRemoval(HistoryActions, RefreshRecentDictationMenu);

    /// <summary>
    /// Remove and Restore both go through the lazily created RecentRemoval property, so they act on
    /// one shared RecentDictationRemoval instance.
    /// </summary>
    private DesktopRemoveResult RemoveDesktopRecent(Guid id)
        => RecentRemoval.Remove(id);

    private string RestoreDesktopRecent()
        => RecentRemoval.Restore();

    /// Clears the whole statistics or a day range; a negative count means the
    /// store was locked.
    private int ClearStatisticsFromDesktop(DateOnly? first, DateOnly? last)
    {
        // Clear returns the number of days cleared, or a negative count when the store was locked.
        // The log clamps days with Math.Max, so a locked result logs days 0 and result "locked".
        // Scope is "all" only when both bounds are null; a single null bound still logs "range".
        int cleared = _statistics.Clear(first, last);
        _log.Log("statistics_clear", new
        {
            scope = first is null && last is null ? "all" : "range",
            days = Math.Max(0, cleared),
            result = cleared < 0 ? "locked" : "ok"
        });
        return cleared;
    }

    private int RestoreStatisticsFromDesktop()
    {
        // The result has three meanings: negative means locked, zero means nothing within
        // RestoreWithin to restore, positive is the day count; for example 3 logs days 3 and
        // result "ok".
        int restored = _statistics.RestoreLastClear(DictationStatistics.RestoreWithin);
        _log.Log("statistics_restore", new
        {
            days = Math.Max(0, restored),
            result = restored < 0 ? "locked" : restored == 0 ? "none" : "ok"
        });
        return restored;
    }

    private async Task<string> CheckUpdatesFromAboutAsync()
    {
        // The field is copied into a local so the null check and the lambda use the same
        // reference.
        AppUpdater? updater = _updater;
        if (updater is null)
        {
            return "Bu kopya kendini güncellemez.";
        }

        // Task.Run starts AskAsync off the calling thread; ConfigureAwait(true) resumes on the
        // captured context, so UpdateCheckMessage runs where the caller awaited.
        return UpdateCheckMessage(await Task.Run(() => updater.AskAsync("about", null)).ConfigureAwait(true));
    }

    private string InstallUpdateFromDesktop(Action<string> say)
        => ExitRequests.RequestInstall(say);

    /// <summary>
    /// The string overload wraps the result in an UpdateAnswer with a second argument of 0; both
    /// overloads end in UpdateNotes.Message.
    /// </summary>
    internal static string UpdateCheckMessage(string result)
        => UpdateNotes.Message(new UpdateAnswer(result, 0));

    internal static string UpdateCheckMessage(UpdateAnswer answer)
        => UpdateNotes.Message(answer);

    /// Listens on a session-local event so a developer build can toggle its
    /// developer mode from outside.
    private static void StartDeveloperToggleListener(HotkeyListener hotkey)
    {
        // The named event is auto-reset, so each Set releases one WaitOne and the loop handles one
        // toggle per signal.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, DeveloperAudioMode.ToggleEventName);
        new Thread(() =>
        {
            // The loop has no other exit: it ends only when RequestDeveloperToggle throws
            // ObjectDisposedException. IsBackground keeps this thread from holding the process
            // open at shutdown.
            while (signal.WaitOne())
            {
                try
                {
                    hotkey.RequestDeveloperToggle();
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        })
        {
            IsBackground = true,
            Name = "KarincaAI developer toggle"
        }.Start();
    }

    /// The client's term actions on the SAME path the tray's own edits take:
    /// one atomic compare-and-exchange, no duplicated store or validation rule.
    private DesktopTermActions CreateTermActions()
    {
        // Without an atomic controller no term actions are offered at all; the client receives
        // null.
        if (_personalTermSettings is not IAtomicPersonalTermSettingsController settings)
        {
            return null;
        }

        // The add action runs TryAdd with learning false; a non-null error from TryAdd makes
        // ChangeTerms refuse before any exchange. The success text quotes the trimmed heard and
        // correct words.
        return new DesktopTermActions(
            (heard, correct) => ChangeTerms(
                before =>
                {
                    // Add on the exact snapshot, through the shared
                    // PersonalTermEdits seam.
                    string error = PersonalTermEdits.TryAdd(before.Terms, heard, correct, out System.Collections.Generic.List<PersonalTermDefinition> terms, learning: false);
                    // The with expression keeps every other snapshot field, such as Enabled, and
                    // swaps in a copy of the new term list.
                    return (error, before with { Terms = [.. terms] });
                },
                "Eklendi. Sonraki diktelerde “" + heard.Trim() + "” yerine “" + correct.Trim() + "” yazılır."),
            id => RemoveTerm(id),
            id => RestoreTerm(id));
    }

    /// Desk-side removal. Learned pairs that leave the list are reported to
    /// field learning only after the change was committed.
    private DesktopTermResult RemoveTerm(string id)
    {
        // removing and learnedPairs are filled inside the edit delegate; ChangeTerms calls that
        // delegate once, before the done delegate and before the code after it reads them.
        RemovedTerm? removing = null;
        var learnedPairs = new System.Collections.Generic.List<(string Variant, string Canonical)>();
        DesktopTermResult result = ChangeTerms(before =>
        {
            // A non-null result names a single variant-to-canonical entry leaving the list; only a
            // learned entry is queued for retirement.
            removing = PersonalTermEdits.Removed(before.Terms, id);
            if (removing is not null && PersonalTermEdits.IsLearned(removing.Term))
            {
                learnedPairs.Add((removing.Variant, removing.Term.Canonical));
            }
            else if (removing is null)
            {
                // A whole row leaves: each of its learned variants is retired.
                foreach (PersonalTermDefinition term in before.Terms.Where(t => t.Id == id && PersonalTermEdits.IsLearned(t)))
                {
                    // Every variant of each learned row with this id is queued, pairing it with
                    // the row's canonical word.
                    learnedPairs.AddRange(term.Variants.Select(v => (v, term.Canonical)));
                }
            }

            // The list is computed from the same before snapshot that the learned pairs were read
            // from, so both describe one state.
            string? error = PersonalTermEdits.TryRemove(before.Terms, id, out System.Collections.Generic.List<PersonalTermDefinition> remaining);
            return (error, before with { Terms = [.. remaining] });
        }, () => RemovedDone(removing));
        // A successful removal replaces the undo slot; a failed one clears it, so an earlier
        // removal can no longer be restored after any failed attempt.
        _lastRemovedTerm = result.Changed ? removing : null;
        if (result.Changed)
        {
            // Field learning hears about retired pairs only after the commit succeeded; a refused
            // or unmatched exchange leaves it untouched.
            foreach ((string Variant, string Canonical) in learnedPairs)
            {
                _fieldLearning?.Deleted(Variant, Canonical);
            }
        }
        return result;
    }

    /// Re-add exactly the pair that was taken away. One step back, then gone.
    private DesktopTermResult RestoreTerm(string id)
    {
        // Only the last removed entry can come back, and only when the client asks for the same
        // row id it came from.
        RemovedTerm? removed = _lastRemovedTerm;
        if (removed is null || removed.RowId != id)
        {
            return new DesktopTermResult(false, "Bu silme artık geri alınamıyor.");
        }

        DesktopTermResult result = ChangeTerms(before =>
        {
            string? error = PersonalTermEdits.TryRestore(before.Terms, removed, out System.Collections.Generic.List<PersonalTermDefinition> restored);
            return (error, before with { Terms = [.. restored] });
        }, "Geri alındı.");
        if (result.Changed)
        {
            // The slot is emptied only after a committed restore, so a failed restore can be
            // retried.
            _lastRemovedTerm = null;
        }

        return result;
    }

    /// Change path: the edit computes a replacement snapshot from the current
    /// one, and one compare-and-exchange commits it.
    private DesktopTermResult ChangeTerms(
        System.Func<PersonalTermStoreSnapshot, (string? Error, PersonalTermStoreSnapshot Replacement)> edit,
        string done)
        => ChangeTerms(edit, () => done);

    /// The removal path tells the truth instead of one fixed sentence.
    private DesktopTermResult ChangeTerms(
        System.Func<PersonalTermStoreSnapshot, (string? Error, PersonalTermStoreSnapshot Replacement)> edit,
        System.Func<string> done)
    {
        // Both overloads end here; the string overload wraps its fixed message in a delegate that
        // returns it.
        if (_personalTermSettings is not IAtomicPersonalTermSettingsController settings)
        {
            return new DesktopTermResult(false, "Kelimelerim bu oturumda kullanılamıyor.");
        }

        try
        {
            // While the store needs recovery, every edit is refused.
            if (settings.RequiresStoreRecovery)
            {
                // While the store needs recovery every edit is refused, and the message includes
                // the count from WordsInUse.
                return new DesktopTermResult(false, TrayNotificationPolicy.TermsLockedEdit(settings.WordsInUse));
            }

            // expected is the snapshot the edit reads; CompareExchange commits only if the store
            // still matches it, so a change made in between yields Matched false and nothing is
            // written.
            PersonalTermStoreSnapshot expected = settings.Snapshot;
            (string? error, PersonalTermStoreSnapshot replacement) = edit(expected);
            if (error is not null)
            {
                return new DesktopTermResult(false, error);
            }

            // The exchange is logged with whether it matched, its status, the replacement's term
            // count and Enabled flag, and whether the last backup failed.
            PersonalTermExchangeResult exchange = settings.CompareExchange(expected, replacement);
            _log.Log("term_page_change", new
            {
                matched = exchange.Matched,
                status = exchange.Status.ToString(),
                terms = replacement.Terms.Count,
                enabled = replacement.Enabled,
                backupFailed = settings.LastBackupFailed
            });
            if (!exchange.Matched)
            {
                return new DesktopTermResult(false, "Liste bu arada değişti; yeniden dene.");
            }

            // A matched exchange can still fail to commit; only Committed is reported as changed,
            // and the done text gains a note when the terms are switched off.
            return exchange.Status == PersonalTermCommitStatus.Committed
                ? new DesktopTermResult(true, TermChangeDone(done(), replacement.Enabled))
                : new DesktopTermResult(false, "Kaydedilemedi; önceki liste korundu.");
        }
        catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
        {
            return new DesktopTermResult(false, "Kaydedilemedi; önceki liste korundu.");
        }
    }

    /// A change made while the terms are switched off says so.
    internal static string TermChangeDone(string done, bool enabled)
        => enabled ? done : done + TermsClosedNote;

    /// Named from the entry the removal returned.
    internal static string RemovedDone(RemovedTerm? removed)
        => removed is null
            ? "Silindi."
            : $"Silindi: “{removed.Variant}” → “{removed.Term.Canonical}”.";

    /// Turns the terms on or off through the same change path.
    private string ToggleTermsForDesktop()
    {
        // The edit only flips Enabled and never reports an error; the done text is empty because
        // the message is chosen below from the store.
        DesktopTermResult result = ChangeTerms(
            before => (null, before with { Enabled = !before.Enabled }),
            "");
        if (!result.Changed)
        {
            return result.Message;
        }

        // The snapshot is read again after the commit, so the message reflects the stored Enabled
        // value.
        return _personalTermSettings.Snapshot.Enabled
            ? "Kelimelerim açıldı; sonraki diktelerde uygulanır."
            : "Kelimelerim kapatıldı; liste duruyor, diktelere uygulanmıyor.";
    }

    /// Field learning's ONE voice: add, one exchange, the tray notice - on the
    /// tray thread. True ONLY on a true write; false for every reason it
    /// doesn't happen (deleted pair, locked store, write failure). While a
    /// dictation is busy it waits, retrying every half second up to 240 times.
    private bool LearnFromCorrection(string variant, string canonical)
    {
        // Up to 240 attempts with 500 ms pauses between them bound the wait at about two minutes.
        for (int waited = 0; waited < 240; waited++)
        {
            bool? handled;
            try
            {
                // Without a live handle, Invoke cannot reach the anchor's thread, so learning
                // gives up with false.
                if (_anchor.IsDisposed || !_anchor.IsHandleCreated)
                {
                    return false;
                }

                // Invoke blocks until TryLearnNow has run on the anchor's thread; its bool? result
                // comes back boxed and is cast back, with null meaning busy.
                handled = (bool?)_anchor.Invoke(() => (object?)TryLearnNow(variant, canonical));
            }
            catch (Exception ex) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(ex, _criticalFailures))
            {
                return false;
            }

            // Any decided answer, true or false, ends the loop; only null leads to another
            // attempt.
            if (handled is { } decided)
            {
                return decided;
            }

            // Sleep blocks the calling thread between attempts.
            System.Threading.Thread.Sleep(500);
        }

        return false;
    }

    private bool? TryLearnNow(string variant, string canonical)
    {
        // Busy is the only case that returns null and so makes LearnFromCorrection retry; every
        // other refusal below is a final false.
        if (IsDictationPipelineBusy())
        {
            return null;
        }

        // A pair the user removed is not learned again.
        if (_fieldLearning?.IsDeleted(variant, canonical) == true)
        {
            return false;
        }

        IAtomicPersonalTermSettingsController? settings = _personalTermSettings as IAtomicPersonalTermSettingsController;
        if (settings is null || settings.RequiresStoreRecovery)
        {
            return false;
        }

        PersonalTermStoreSnapshot expected = settings.Snapshot;
        // While the terms are switched off nothing is learned.
        if (!expected.Enabled)
        {
            return false;
        }

        // TryAdd with learning true returns an error string on refusal, which ends the attempt
        // with false.
        if (PersonalTermEdits.TryAdd(
            expected.Terms,
            variant,
            canonical,
            out var terms,
            learning: true) is not null)
        {
            return false;
        }

        // The new entry is marked as learned before the exchange, so a later removal can recognise
        // it and report it to field learning.
        PersonalTermEdits.MarkLearned(terms, expected.Terms, variant);
        // The new snapshot keeps the expected Enabled value and replaces only the term list.
        PersonalTermExchangeResult exchange = settings.CompareExchange(
            expected,
            new PersonalTermStoreSnapshot(expected.Enabled, [.. terms]));
        // Both a mismatched store and a matched but uncommitted write count as no write.
        if (!exchange.Matched || exchange.Status != PersonalTermCommitStatus.Committed)
        {
            return false;
        }

        // The notice is raised only after a committed write.
        Notify(TrayNotificationPolicy.TermLearnedNotice(variant, canonical), TrayNotificationReason.TermLearned);
        return true;
    }

    /// Toggle + message for the client: the message is decided by whether the
    /// switch changed, so a failed write doesn't claim success it didn't have.
    private static string ToggleOptionForDesktop(
        TogglePreference preference,
        System.Action toggle,
        System.Func<bool, string> message)
    {
        // With the example of true before and true after, the failure message is returned and
        // message is never called.
        bool before = preference.IsEnabled;
        toggle();
        return before == preference.IsEnabled
            ? "Ayar değiştirilemedi; mevcut durum korundu."
            : message(preference.IsEnabled);
    }

    /// The one producer of DesktopState.
    private DesktopState ReadDesktopState()
    {
        // When there is no _asrStatus, a Ready transition with no detail stands in, so the later
        // Ready and Sleeping checks have a state to test.
        ProductionAsrTransition transition = _asrStatus?.Current
            ?? new ProductionAsrTransition(0, ProductionAsrState.Ready, false, null);
        ProductionAsrState resting = transition.State;
        var state = _coordinator.State;
        // The first matching arm wins: live listening and transcribing first, then microphone
        // check, busy pipeline, slow preparation, lost hotkey, and finally the engine's own text.
        // For example, Ready with _preparingSince set 25 seconds ago and nothing busy shows the
        // slow-preparation text.
        string status = state switch
        {
            DictationState.Listening => "Dinliyor…",
            DictationState.Transcribing => "Yazıya çeviriyor…",
            _ when _microphoneCheck.IsActive => "Mikrofon kontrolü…",
            _ when IsDictationPipelineBusy() => "Hazırlanıyor…",
            _ when resting == ProductionAsrState.Ready
                && _preparingSince is { } since
                && System.Diagnostics.Stopwatch.GetElapsedTime(since) > TimeSpan.FromSeconds(20)
                => "Dikte hazırlanıyor… birkaç dakika sürebilir",
            _ when _hotkeyLost && resting is ProductionAsrState.Ready or ProductionAsrState.Sleeping
                => TrayNotificationPolicy.HotkeyLostStatus(RestingAntShown),
            _ => ProductionAsrPresentation.StatusText(transition, CurrentHotkey),
        };

        // The controller is read once into a local so every argument below uses the same instance.
        IPersonalTermSettingsController settings = _personalTermSettings;
        // The version is read before the rest of the state is gathered.
        long termsVersion = _recentDictations.Version;
        // Positional constructor; a null argument tells the client the feature is absent.
        // _elevatedNow and _appControl are filled on the first call through ??= and reused
        // afterwards. Each term row is shown as its variants joined by commas, an arrow, then the
        // canonical word.
        return new DesktopState(
            CorrectionTrayCommand.IsEnabled(_correctionWorkflow),
            settings is IAtomicPersonalTermSettingsController
                && !settings.RequiresStoreRecovery,
            _autoPaste?.IsEnabled,
            _startWithWindows.IsEnabled,
            IsDictationPipelineBusy(),
            _recentDictations.Latest(),
            status,
            _hotkeyPreference.Current,
            _hotkeyPreference.HasLoadWarning,
            ProductionAsrPresentation.CanRetry(resting) || resting == ProductionAsrState.Sleeping,
            ProductionAsrPresentation.CanStartDictation(resting),
            _recentDictations.Snapshot(),
            _coordinator.State != DictationState.Transcribing,
            settings?.Snapshot.Terms
                .Select(term => string.Join(", ", term.Variants) + "  →  " + term.Canonical)
                .ToArray(),
            resting == ProductionAsrState.Sleeping,
            _deferredHotkey,
            _quickStart?.IsEnabled,
            _textJournal?.IsEnabled,
            _runElevated?.IsEnabled,
            _elevatedNow ??= ProcessElevationProbe.IsCurrentProcessElevated(),
            _personalTermSettings is null ? null : PersonalTermEdits.Rows(_personalTermSettings.Snapshot.Terms),
            _overlay.IsActive ? DictationSounds.Enabled : null,
            _overlay.IsActive ? RestingCapsulePreference.Read() : null,
            _fieldLearning is null
                ? null
                : CorrectionLearningPreference.Enabled,
            _labAudio?.IsEnabled,
            _updateCheck?.IsEnabled,
            TrayNotificationPolicy.AsrEngineText(
                _engine.Probe,
                resting == ProductionAsrState.Ready,
                _cudaFetcher?.Percent,
                _cudaFetcher?.Problem,
                resting == ProductionAsrState.Sleeping,
                CurrentHotkey),
            SpokenNumberPreference.Enabled,
            _termCorrection is null ? null : TermCorrectionPreference.Enabled,
            _appControl ??= SmartAppControlState.Read(),
            settings is IAtomicPersonalTermSettingsController atomic && !settings.RequiresStoreRecovery
                ? atomic.Snapshot.Enabled
                : null,
            _updater?.ReadyVersion,
            _recentDictations.HasStore ? _recentDictations.IsKept : null,
            settings == null
                ? null
                : TrayNotificationPolicy.TermsStoreNote(
                    settings.LoadStatus,
                    settings.RequiresStoreRecovery,
                    settings.WordsInUse),
            termsVersion,
            _updater?.Stage);
    }

    /// The tray's twin of the page's history switch - the ONE history
    /// mutation path, followed by a menu refresh.
    private string ToggleKeepHistory()
    {
        // The refresh follows the toggle so the tray menu matches the new keep setting.
        string r = HistoryActions().ToggleKeep();
        RefreshRecentDictationMenu();
        return r;
    }
}
