/*
 * Provides two editing flows for the review form: correcting a recorded sample's reference text,
 * and correcting the latest dictation text in place. The reference flow goes from
 * BeginReferenceEdit to SaveReferenceAsync or CancelReferenceEdit, and SaveAsync stores the
 * approval; the store calls run on Task.Run and check _closing after the await. The daily flow
 * goes from DailyTextChanged through BeginDailyDraft to SaveDailyEdit, which writes only while the
 * stored text still equals the snapshot the draft started from. The flags _editing, _saving,
 * _closing, _desktopCommandOpen and _dailySaving are shared by both flows and gate every action,
 * and UpdateReferenceActions and RefreshDailyEditor rebuild button state from them.
 */
using System.Drawing;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    /// <summary>
    /// Derives every reference-edit button's visibility and enabled state from the flags. Save also
    /// needs non-blank text of at most 8192 characters that differs ordinally from the stored
    /// corrected text, so retyping the saved text exactly keeps Save disabled.
    /// </summary>
    private void UpdateReferenceActions()
    {
        // Playback and approval controls are hidden while editing, and cancel and save are shown
        // only then.
        _play.Visible = _stop.Visible = Reviewed.Visible = Consent.Visible = SaveApproval.Visible = !_editing;
        _editReference.Enabled = _selection is not null && !_saving && !_closing && !_editing;
        _editReference.Visible = !_editing;
        _cancelReference.Visible = _saveReference.Visible = _editing;
        _cancelReference.Enabled = _editing && !_saving && !_closing;
        _saveReference.Enabled = _editing && !_saving && !_closing && _selection is not null &&
            !string.IsNullOrWhiteSpace(Editor.Text) && Editor.Text.Length <= 8192 &&
            !string.Equals(Editor.Text, _selection.Record.CorrectedText, StringComparison.Ordinal);
    }

    internal void BeginReferenceEdit()
    {
        // Returns silently when any other operation holds the form, so a repeated shortcut does
        // nothing.
        if (_selection is null || _saving || _closing || _editing || _desktopCommandOpen || !CanStartReviewInteraction()) return;
        _editing = true;
        StopSelection();
        // Clears the previous approval state so consent given for the old text cannot carry over
        // to the edited text.
        _saved = false;
        Consent.Checked = false;
        Consent.Enabled = false;
        // Locks the entry list so the selection cannot change under an open edit.
        Entries.Enabled = false;
        Editor.ReadOnly = false;
        UpdateApproval();
        UpdateReferenceActions();
        _status.Text = "Metni duyduğun sözlerle eşleştir. Kaydedince aynı sesle yeni örnek oluşur; eski kayıt korunur.";
        Editor.Focus();
    }

    internal void CancelReferenceEdit()
    {
        if (!_editing || _saving || _closing || _selection is null) return;
        _editing = false;
        Editor.ReadOnly = true;
        // Discards the draft by reloading the record's stored text.
        Editor.Text = _selection.Record.CorrectedText;
        // Reviewed is left as it is; only the list, consent and play are re-enabled.
        Entries.Enabled = Consent.Enabled = _play.Enabled = true;
        UpdateApproval();
        UpdateReferenceActions();
        _status.Text = "Düzeltme iptal edildi. Kayıtlı metin korundu; onay için yeniden dinle.";
    }

    internal async Task SaveReferenceAsync()
    {
        // Checking _saveReference.Enabled applies the length and difference rules from
        // UpdateReferenceActions to shortcut and programmatic calls as well.
        if (!_saveReference.Enabled || !_editing || _selection is null || _saving || _closing ||
            _desktopCommandOpen || !CanStartReviewInteraction()) return;
        // The selection and text are captured before the await, so field changes during the save
        // do not alter what is revised.
        var selected = _selection;
        var reference = Editor.Text;
        // _saving is set before the refresh, so cancel and save are disabled while the revision
        // runs.
        _saving = true;
        Editor.ReadOnly = true;
        UpdateApproval();
        UpdateReferenceActions();
        // The new selection stays in this local until it is adopted, so finally can dispose it if
        // the form closed first.
        QualityReviewSelection? revised = null;
        try
        {
            revised = await Task.Run(() => _store.Revise(selected, reference));
            // On close, the early return reaches finally, which disposes both the unadopted
            // revision and the old selection.
            if (_closing) return;
            // Hands ownership over: the form takes the new selection, the local is cleared so
            // finally skips it, and the old selection is disposed.
            _selection = revised;
            revised = null;
            selected.Dispose();
            _editing = false;
            // The revised sample needs a fresh full playback and a fresh consent before it can be
            // approved.
            _playedFully = _saved = false;
            Reviewed.Checked = Consent.Checked = false;
            Reviewed.Enabled = false;
            Editor.Text = _selection.Record.CorrectedText;
            // The new record goes to the top of the list with the current UTC time and is
            // selected.
            var entry = new QualityReviewEntry(_selection.Record.RecordId, DateTimeOffset.UtcNow);
            Entries.Items.Insert(0, entry);
            Entries.SelectedItem = entry;
            _status.Text = "Düzeltme yeni örnek olarak kaydedildi. Kaydı dinleyip yeni metin için onay ver.";
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // The form stays in editing mode with the typed text, so the user can retry or cancel;
            // exceptions the policy marks critical are not caught.
            if (!_closing) _status.Text = "Düzeltme kaydedilemedi. Metnin burada duruyor; yeniden deneyebilir veya vazgeçebilirsin.";
        }
        finally
        {
            // Non-null only when the form closed during the await, because a successful save
            // clears it.
            revised?.Dispose();
            _saving = false;
            // Dispose skips the selection while _saving is true, so the selection is disposed
            // here.
            if (_closing) selected.Dispose();
            else
            {
                // After a success _editing is false and the editor locks again; after a failure it
                // stays editable and the list stays locked.
                Editor.ReadOnly = !_editing;
                Entries.Enabled = Consent.Enabled = _play.Enabled = !_editing;
                UpdateApproval();
                UpdateReferenceActions();
            }
        }
    }

    internal async Task SaveAsync()
    {
        // Approval requires that no reference edit is open and that SaveApproval is enabled.
        if (!SaveApproval.Enabled || _selection is null || _saving || _closing || _editing || _desktopCommandOpen ||
            !CanStartReviewInteraction()) return;
        var selected = _selection;
        _saving = true;
        // Locks every review control while the approval is written.
        Reviewed.Enabled = Consent.Enabled = Entries.Enabled = _play.Enabled = false;
        UpdateApproval();
        UpdateReferenceActions();
        try
        {
            await Task.Run(() => _store.Approve(selected, true, true, true));
            _saved = true;
            if (!_closing) _status.Text = "Onay bu bilgisayara kaydedildi. Henüz kalite ölçümü çalıştırılmadı.";
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            if (!_closing) _status.Text = "Onay kaydedilemedi. Kayıt değişmiş veya dosyaya erişilemiyor olabilir.";
        }
        finally
        {
            _saving = false;
            // Same ownership handoff as the reference save: Dispose left the selection to this
            // finally.
            if (_closing) selected.Dispose();
            else
            {
                Entries.Enabled = Consent.Enabled = _play.Enabled = true;
                // Reviewed comes back only if the sample was played to the end.
                Reviewed.Enabled = _playedFully;
                UpdateApproval();
                UpdateReferenceActions();
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Once _closing is set, a second call skips this block.
        if (disposing && !_closing)
        {
            // Publishes first visibility only while its timer is still pending, and marks the
            // observation as ended.
            if (_firstVisibilityTimer is not null) _firstVisibility.Publish(FirstVisibilityElapsed, observationEnded: true);
            _firstVisibilityTimer?.Stop();
            _firstVisibilityTimer?.Dispose();
            _firstVisibilityTimer = null;
            _visibleWarmTimer?.Stop();
            _visibleWarmTimer?.Dispose();
            // _closing is set before the player and selection are released, so saves still
            // awaiting see it when they resume.
            _closing = true;
            _selectionVersion++;
            _playVersion++;
            _player.Dispose();
            // A save in progress still uses the selection on a background thread; its finally
            // disposes it instead.
            if (!_saving) _selection?.Dispose();
            _selection = null;
        }

        base.Dispose(disposing);
        // _appearance is released after base.Dispose has disposed the form's child controls.
        if (disposing) _appearance.Dispose();
    }

    /// <summary>
    /// Builds the daily-edit buttons, the scope label and an options row in a fourth card row. Most
    /// controls start hidden, and RefreshDailyEditor decides what is shown.
    /// </summary>
    private void BuildDailyEditor(TableLayoutPanel card, FlowLayoutPanel actions, TableLayoutPanel actionRow)
    {
        _saveDaily = _appearance.Button("Kaydet", primary: false);
        _saveDaily.Name = "save-daily-text";
        _saveDaily.AccessibleDescription = "Buradaki metni ve varsa mevcut kurtarma yedeğini günceller. Hedefteki yazıyı değiştirmez. Ctrl+Enter.";
        _saveAndCopyDaily = _appearance.Button("Kaydet ve kopyala", primary: true);
        _saveAndCopyDaily.Name = "save-copy-daily-text";
        _saveAndCopyDaily.AccessibleDescription = "Düzeltmeyi kaydeder ve başarılıysa aynı metni panoya kopyalar. Hedefteki eski yazıyı değiştirmez.";
        _saveAndCopyDaily.Visible = false;
        _saveAndCopyDaily.Click += (_, _) => SaveAndCopyDailyEdit();
        _cancelDaily = _appearance.Button("Vazgeç", primary: false);
        _cancelDaily.Name = "cancel-daily-edit";
        _saveDaily.Visible = _cancelDaily.Visible = false;
        _saveDaily.Click += (_, _) => SaveDailyEdit();
        _cancelDaily.Click += (_, _) => CancelDailyEdit();
        // Adds save-and-copy, save and cancel to the flow panel in that order.
        actions.Controls.AddRange(new Control[] { _saveAndCopyDaily, _saveDaily, _cancelDaily });
        _undoDaily = _appearance.Button("Düzeltmeyi geri al", primary: false);
        _undoDaily.Name = "undo-daily-correction";
        _undoDaily.Visible = false;
        _undoDaily.AccessibleDescription = "Son kaydettiğin metin düzeltmesini burada ve varsa mevcut kurtarma yedeğinde geri alır. Kelimeleri veya hedefteki yazıyı değiştirmez.";
        _undoDaily.Click += (_, _) => UndoDailyEdit();
        actions.Controls.Add(_undoDaily);
        _dailyScope = _appearance.Label(DailyHint, 9f);
        _dailyScope.Name = "daily-save-scope";
        _dailyScope.ForeColor = _appearance.Muted;
        _dailyScope.Visible = false;
        _dailyScope.Dock = DockStyle.None;
        _dailyScope.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _dailyScope.Margin = new Padding(6, 0, 0, 6);
        actionRow.Controls.Add(_dailyScope, 1, 0);
        // Adds a fourth auto-sized row so that the options row can go at row index 3.
        card.RowCount = 4;
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var optionsRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = Padding.Empty };
        _dailyOptions = _appearance.Button("Kelime öğret / ses örneği sakla…", primary: false);
        _dailyOptions.Name = "daily-options";
        _dailyOptions.Visible = false;
        _dailyOptions.AccessibleDescription = "İsteğe bağlı sesli örnek ve seçilmiş kelime için mevcut düzeltme penceresini açar.";
        _dailyOptions.Click += async (_, _) => await RunDesktopCorrectionAsync();
        optionsRow.Controls.Add(_dailyOptions);
        _dailyTermSummary = _appearance.Label("", 10f);
        _dailyTermSummary.Name = "daily-term-proposal";
        // A height of 0 leaves the height unlimited, so long proposals wrap at 420 pixels.
        _dailyTermSummary.MaximumSize = new Size(420, 0);
        _dailyTermSummary.Margin = new Padding(0, 8, 12, 8);
        _saveDailyTerm = _appearance.Button("Kelimelerime ekle", primary: false);
        _saveDailyTerm.Name = "save-daily-term";
        _saveDailyTerm.AccessibleDescription = "Gösterilen yanlış duyuluşu sonraki diktelerde, bütün programlar için kişisel düzeltme olarak kaydeder.";
        _undoDailyTerm = _appearance.Button("Eklemeyi geri al", primary: false);
        _undoDailyTerm.Name = "undo-daily-term";
        _undoDailyTerm.AccessibleDescription = "Yalnız son kişisel kelime kaydını geri alır. Metin düzeltmesini veya hedefteki yazıyı değiştirmez.";
        _saveDailyTerm.Click += (_, _) => SaveDailyTerm();
        _undoDailyTerm.Click += (_, _) => UndoDailyTerm();
        optionsRow.Controls.AddRange(new Control[] { _dailyTermSummary, _saveDailyTerm, _undoDailyTerm });
        card.Controls.Add(optionsRow, 0, 3);
        // Every text change goes to DailyTextChanged, which ignores changes made while
        // _dailyRefreshingText is set.
        _lastText.TextChanged += (_, _) => DailyTextChanged();
    }

    /// <summary>
    /// Recomputes the daily editor from the desktop state. Outside a draft it follows the latest
    /// dictation; inside one it keeps the snapshot the draft started from.
    /// </summary>
    private void RefreshDailyEditor(DesktopState? state)
    {
        var editorAvailable = _desktopActions?.DailyCorrection is not null;
        // Retargeting needs the state to allow correction, no busy dictation, and no reference
        // edit, save or close in progress.
        var canRetarget = state?.CanCorrect == true && !state.IsDictationBusy && !_closing && !_saving && !_editing;

        DailyCorrectionText? current = state?.Latest is { } latest
            ? new DailyCorrectionText(latest.Id, latest.Text, latest.GenerationId, latest.OriginalText) : null;
        // Undo is bound to the correction it reverses; any newer current text
        // retires that single operation.
        if (_dailyUndo is not null && _dailyUndo.After != current) _dailyUndo = null;
        // Outside a draft the shown text follows the latest entry; the hint is reset only when the
        // entry id changes, so a status about the same entry survives a refresh.
        if (_dailyExpected is null)
        {
            if (_displayedDailyText?.EntryId != state?.Latest?.Id) _dailyScope.Text = DailyHint;
            _displayedDailyText = state?.Latest is { } shown
                ? new DailyCorrectionText(shown.Id, shown.Text, shown.GenerationId, shown.OriginalText) : null;
        }

        var draft = _dailyExpected is not null;
        var readyForHome = StatusSource(state);
        var homeLine = HomeLine(readyForHome, draft);
        if (_homeShortcut.Text != homeLine) _homeShortcut.Text = homeLine;
        if (draft) _liveStatus.Text = _dailyUndoInProgress ? "Geri alma bekliyor" : "Düzenleniyor";
        // BeginDailyDraft sets _desktopCommandOpen, so the draft exemption keeps the draft's own
        // text editable while other commands stay blocked.
        _lastText.ReadOnly = !editorAvailable || !canRetarget || _dailySaving || _dailyUndoInProgress ||
            ((!draft && _displayedDailyText is null) || (_desktopCommandOpen && !draft));
        SetShown(_saveDaily, editorAvailable && draft);
        SetShown(_cancelDaily, draft);
        // A retry after a failed backup may resave unchanged text. Otherwise the text must differ
        // from the snapshot, so typing back the original leaves Save disabled.
        _saveDaily.Enabled = draft && canRetarget && !_dailySaving && !string.IsNullOrWhiteSpace(_lastText.Text) &&
            (_lastText.Text != _dailyExpected!.Text || _dailyRecoveryFailed);
        _saveDaily.Text = _dailyRecoveryFailed ? "Yedeği yeniden dene" : _dailyUndoInProgress ? "Geri almayı yeniden dene" : "Kaydet";
        // While dictation is busy the scope shows the wait note and remembers
        // the text it replaced.
        if (draft && state?.IsDictationBusy == true && !_dailySaving)
        {
            // The replaced text is stored only once, so repeated refreshes while dictation is busy
            // do not store the wait note over it.
            if (_dailyScope.Text != DailySaveWaitsNote)
            {
                _dailyScopeBeforeWait = _dailyScope.Text;
                _dailyScope.Text = DailySaveWaitsNote;
            }
        }
        else if (_dailyScope.Text == DailySaveWaitsNote) _dailyScope.Text = _dailyScopeBeforeWait ?? "Kaydedilmedi  ·  Ctrl+Enter ile kaydet";
        SetShown(_saveAndCopyDaily, editorAvailable && draft && _desktopActions?.CopyRecent is not null);
        // Save-and-copy is offered only for a plain save, not for a backup retry or an undo.
        _saveAndCopyDaily.Enabled = _saveDaily.Enabled && !_dailyRecoveryFailed && !_dailyUndoInProgress;
        _cancelDaily.Enabled = draft && !_dailySaving;
        SetShown(_copyLast, !draft);
        SetShown(_correctRecent, !draft && !editorAvailable);
        // The &= only turns these off during a draft; they are turned back on elsewhere.
        _copyLast.Enabled &= !draft;
        _correctRecent.Enabled &= !draft;
        SetShown(_dailyScope, editorAvailable && (draft || _displayedDailyText is not null));
        // This refresh keeps the options button hidden, but still computes whether it would be
        // usable.
        SetShown(_dailyOptions, false);
        _dailyOptions.Enabled = canRetarget && _displayedDailyText is not null && !_desktopCommandOpen;
        // canUndo is SetShown's result, so a hidden undo button is never enabled.
        var canUndo = SetShown(_undoDaily, editorAvailable && !draft && _dailyUndo is not null);
        _undoDaily.Enabled = canUndo && canRetarget && !_dailySaving && !_desktopCommandOpen;
        RefreshDailyTerms(state, draft);
    }

    /// <summary>
    /// Rebuilds the word-learning proposal and the revert button from the current undo pair and the
    /// term actions.
    /// </summary>
    private void RefreshDailyTerms(DesktopState? state, bool draft)
    {
        // Compares by reference, so only a new undo object resets the proposal;
        // LearnDailyTermAutomatically reuses the same object to keep its saved marker.
        if (!ReferenceEquals(_dailyProposalSource, _dailyUndo))
        {
            _dailyProposalSource = _dailyUndo;
            _dailyTermProposal = _dailyUndo is null ? null : DailyTermLearning.Propose(_dailyUndo.Before, _dailyUndo.After);
            _savedTermProposal = null;
        }

        var actions = _desktopActions?.DailyTerms;
        var revertableAddition = actions?.ReadUndoDescription();
        // Proposals are hidden while a draft is open.
        var proposalAvailable = actions is not null && !draft;
        // Once a proposal is saved, its save button is hidden.
        var showProposal = proposalAvailable && _dailyTermProposal is not null &&
            _savedTermProposal != _dailyTermProposal;
        SetShown(_saveDailyTerm, showProposal);
        var canRun = !_closing && !_saving && !_editing;
        _saveDailyTerm.Enabled = showProposal && canRun && state?.CanEditTerms == true && !_desktopCommandOpen &&
            _savedTermProposal != _dailyTermProposal;
        var showRevert = SetShown(_undoDailyTerm, proposalAvailable && revertableAddition is not null);
        _undoDailyTerm.Enabled = showRevert && canRun && state?.CanEditTerms == true && !_desktopCommandOpen;
        var showLearningSummary = SetShown(_dailyTermSummary, showProposal || showRevert);
        var summary = showProposal
            ? String.Concat("Bundan sonra hep böyle yazılsın mı?", "\n", _dailyTermProposal!.Variant, " → ", _dailyTermProposal.Canonical)
            : revertableAddition is not null ? String.Concat("Eklenen kelime:", "\n", revertableAddition) : "";
        // Adds the revert line only when it describes a different pair than the proposal. If the
        // proposal is a → b and the undo description is also a → b, nothing is added.
        if (showRevert && showProposal && revertableAddition is
            not null && revertableAddition != String.Concat(_dailyTermProposal!.Variant, " → ", _dailyTermProposal.Canonical)) summary += String.Concat("\n", "Geri alınacak:", " ", revertableAddition);
        if (_dailyTermSummary.Text != summary) _dailyTermSummary.Text = summary;
        if (showLearningSummary) SetShown(_dailyOptions, false);
    }

    /// <summary>
    /// Saved and AlreadyPresent both mark the proposal as saved, which hides its button on the next
    /// refresh. The returned text is the message RunDesktopCommand receives.
    /// </summary>
    private void SaveDailyTerm()
    {
        var proposal = _dailyTermProposal;
        var actions = _desktopActions?.DailyTerms;
        if (proposal is null || actions is null || !_saveDailyTerm.Enabled) return;
        RunDesktopCommand(() =>
        {
            var status = actions.Save(proposal);
            if (status is DailyTermChangeStatus.Saved or DailyTermChangeStatus.AlreadyPresent) _savedTermProposal = proposal;
            return status switch
            {
                DailyTermChangeStatus.Saved => "Kelimelerime eklendi; sonraki diktelerde böyle yazılacak.",
                DailyTermChangeStatus.AlreadyPresent => "Bu kelime zaten listende.",
                DailyTermChangeStatus.Conflict => "Metin veya kelime listen değişti; öneri eklenmedi.",
                DailyTermChangeStatus.Unavailable => "Kelime listen şu an kullanılamıyor; eklenmedi.",
                _ => "Kelime eklenemedi. Düzeltmen duruyor; yeniden deneyebilirsin."
            };
        }, whileDictating: true);
    }

    /// <summary>
    /// A successful undo clears the saved marker, so the current proposal can be offered again.
    /// </summary>
    private void UndoDailyTerm()
    {
        var actions = _desktopActions?.DailyTerms;
        if (actions is null || !_undoDailyTerm.Enabled) return;
        RunDesktopCommand(() =>
        {
            var status = actions.Undo();
            if (status == DailyTermChangeStatus.Saved) _savedTermProposal = null;
            return status switch
            {
                DailyTermChangeStatus.Saved => "Eklenen kelime geri alındı.",
                DailyTermChangeStatus.Conflict => "Kelime listen değişti; geri alınmadı.",
                _ => "Geri alınamadı; listen olduğu gibi duruyor. Yeniden deneyebilirsin."
            };
        }, whileDictating: true);
    }

    /// <summary>Enters draft mode only from a user text change of the currently
    /// displayed latest snapshot.</summary>
    private void DailyTextChanged()
    {
        // Ignores programmatic writes, changes during a save, and read-only or unavailable
        // editing.
        if (_dailyRefreshingText || _dailySaving || _closing || _lastText.ReadOnly || _desktopActions?.DailyCorrection is null) return;
        if (_dailyExpected is null)
        {
            // A draft starts only from a real change to the displayed snapshot, and only while no
            // reference edit or other command holds the form.
            if (_displayedDailyText is null || _lastText.Text == _displayedDailyText.Text || _editing || _saving || _desktopCommandOpen) return;
            BeginDailyDraft(_displayedDailyText);
            _desktopMessage.Text = "Önce düzeltmeyi kaydet veya vazgeç.";
        }

        _dailyScope.Text = _dailyRecoveryFailed ? "Kaydedildi, ama yedeği yazılamadı. Yeniden deneyebilirsin." : "Kaydedilmedi  ·  Ctrl+Enter ile kaydet";
        RefreshDesktopState();
    }

    /// <summary>
    /// Sets _desktopCommandOpen, which blocks reference edits, reference saves and approvals until
    /// the draft is released.
    /// </summary>
    private void BeginDailyDraft(DailyCorrectionText expected)
    {
        _dailyExpected = expected;
        _desktopCommandOpen = true;
        _listVersion++;
        if (Entries is not null) Entries.Enabled = false;
        _lastDeliveryStatus.Lead = "Son dikte  ·  düzenleniyor";
    }

    /// <summary>
    /// Reverts the last correction by saving its before-text over its after-text through the normal
    /// save path.
    /// </summary>
    private void UndoDailyEdit()
    {
        var undo = _dailyUndo;
        var actions = _desktopActions?.DailyCorrection;
        if (undo is null || actions is null || !_undoDaily.Enabled || !CanRunDesktopCommand(false)) return;
        try
        {
            // Applies the undo only while the stored text still equals what the correction
            // produced; otherwise the undo is dropped.
            if (actions.Read() != undo.After)
            {
                _dailyUndo = null;
                _desktopMessage.Text = "Metin değişti veya süresi doldu. Geri alma uygulanmadı.";
                RefreshDesktopState();
                return;
            }
            BeginDailyDraft(undo.After);
            _dailyUndoInProgress = true;
            // The flag stops DailyTextChanged from treating this programmatic write as user input.
            _dailyRefreshingText = true;
            try { _lastText.Text = undo.Before.Text; }
            finally { _dailyRefreshingText = false; }
            _dailyScope.Text = "Yalnız bu düzeltme geri alınır.";
            // Runs before SaveDailyEdit, which returns early unless _saveDaily.Enabled is set. If
            // that save fails, the draft stays open and the button offers the undo again.
            RefreshDesktopState();
            SaveDailyEdit();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            _desktopMessage.Text = "Geri alma tamamlanamadı. Yeniden deneyebilirsin.";
        }
    }

    /// <summary>
    /// Uses optimistic concurrency. If the draft expected "hello wrld" and Read still returns that
    /// snapshot, "hello world" is saved and the undo pair is wrlds to world. A newer dictation
    /// makes Read differ, so nothing is written.
    /// </summary>
    private void SaveDailyEdit()
    {
        var expected = _dailyExpected;
        var actions = _desktopActions?.DailyCorrection;
        if (expected is null || actions is null || _dailySaving || !_saveDaily.Enabled || !CanStartReviewInteraction()) return;
        var replacement = _lastText.Text;
        _dailySaving = true;
        try
        {
            if (actions.Read() != expected)
            {
                _desktopMessage.Text = "Son dikte değişti veya süresi doldu. Taslağın burada korunuyor; yeni metnin üzerine kaydedilmedi.";
                // Returning inside try still runs finally, which clears _dailySaving and
                // refreshes.
                return;
            }
            var result = actions.Save(expected, replacement);
            _desktopMessage.Text = result.Message;
            if (result.TextSaved)
            {
                var wasUndo = _dailyUndoInProgress;
                if (wasUndo)
                {
                    _dailyUndo = null;
                    _desktopMessage.Text = result.RecoveryOutcome switch
                    {
                        CorrectionRecoveryOutcome.Saved => "Düzeltme geri alındı.",
                        CorrectionRecoveryOutcome.Failed => "Düzeltme geri alındı, ama yedeği güncellenemedi. Yeniden deneyebilirsin.",
                        _ => "Düzeltme geri alındı. "
                    };
                }
                else if (!String.Equals(expected.Text, replacement, StringComparison.Ordinal))
                {
                    // An undo pair is recorded only when the text changed; a backup-only retry
                    // with identical text records none.
                    _dailyUndo = new DailyUndo(expected, expected with { Text = replacement });
                }
                if (result.RecoveryOutcome == CorrectionRecoveryOutcome.Failed)
                {
                    // Keeps the draft, with the snapshot moved to the saved text, so the next Save
                    // matches Read and retries the backup.
                    _dailyExpected = expected with { Text = replacement };
                    _dailyRecoveryFailed = true;
                    _dailyScope.Text = _dailyUndoInProgress ? "Geri alındı, ama yedeği yazılamadı. Yeniden deneyebilirsin." : "Kaydedildi, ama yedeği yazılamadı. Yeniden deneyebilirsin.";
                    return;
                }
                ReleaseDailyDraft();
                // Word learning is skipped for undos; a null result falls back to the plain saved
                // message.
                var termStatus = wasUndo ? null : LearnDailyTermAutomatically();
                _dailyScope.Text = wasUndo ? _desktopMessage.Text :
                    termStatus ?? (result.RecoveryOutcome == CorrectionRecoveryOutcome.Saved ? "Kaydedildi." : "Kaydedildi. ");
            }
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            _desktopMessage.Text = "Metin kaydedilemedi. Taslağın burada korunuyor; yeniden deneyebilirsin.";
        }
        finally
        {
            _dailySaving = false;
            if (!_closing) RefreshDesktopState();
        }
    }

    /// <summary>
    /// Saves a term proposal right after a correction when the state allows learning from
    /// corrections. Returns the status text, or null when no proposal was made or the save failed.
    /// </summary>
    private string? LearnDailyTermAutomatically()
    {
        var actions = _desktopActions?.DailyTerms;
        if (actions is null || _dailyUndo is not { } source || _lastDesktopState?.LearnFromCorrections != true) return null;
        var proposal = DailyTermLearning.Propose(source.Before, source.After);
        if (proposal is null) return null;
        // Sets the proposal source to this same undo object, so RefreshDailyTerms keeps the saved
        // marker instead of clearing it.
        _dailyProposalSource = source;
        _dailyTermProposal = proposal;
        _savedTermProposal = null;
        try
        {
            if (actions.Save(proposal) is not (DailyTermChangeStatus.Saved or DailyTermChangeStatus.AlreadyPresent)) return null;
            _savedTermProposal = proposal;
            return $"Kaydedildi · Kelimelerime eklendi: {proposal.Variant} → {proposal.Canonical}";
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the draft and, if that releases it, copies the text that was just saved.
    /// </summary>
    private void SaveAndCopyDailyEdit()
    {
        var expected = _dailyExpected;
        var actions = _desktopActions?.DailyCorrection;
        var copy = _desktopActions?.CopyRecent;
        if (!_saveAndCopyDaily.Enabled || expected is null || actions is null || copy is null) return;
        // The expected result is captured before saving, because SaveDailyEdit clears
        // _dailyExpected on success.
        var saved = expected with { Text = _lastText.Text };
        SaveDailyEdit();
        // Copy only the exact saved text; a failed save leaves the draft untouched.
        if (_dailyExpected is not null) return;
        // Copies only if the stored text still equals what was saved; this command does not run
        // while dictation is busy.
        RunDesktopCommand(() => actions.Read() != saved ? "Son dikte değişti; başka bir metin kopyalanmadı." : copy(saved.EntryId), whileDictating: false);
    }
}
