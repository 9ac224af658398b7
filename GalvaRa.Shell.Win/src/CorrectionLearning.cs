/*
 * Runs the correction flow for the last dictation and forwards review and desktop calls to an
 * optional launcher. Run takes one of two paths: with no text target, it edits the buffered draft
 * and stores it in the vault; with a text target, RunDaily edits the saved daily text, writes it
 * back, and may also store a quality sample and learn a term. Both paths reset CopyOutcome and
 * RecoveryOutcome first, so the values callers read afterwards describe only the latest run.
 * Non-critical exceptions become status values, and critical ones, as judged by
 * AudioEndpointExceptionPolicy, propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Result of loading a vault entry; Record is left null unless the caller supplies one.
/// </summary>
internal sealed record CorrectionVaultLoadResult(
    CorrectionVaultLoadStatus Status,
    CorrectionVaultRecord? Record = null);

/// <summary>
/// What the correction dialog returns, or null when the user cancels. The request flags are checked
/// against each other in Run and RunDaily, so some combinations are rejected as InvalidCorrection.
/// </summary>
internal sealed record CorrectionEditResult(
    string CorrectedText,
    bool RememberRequested,
    PersonalTermDefinition? TermToRemember = null,
    bool SaveUnchangedRequested = false,
    bool SaveQualitySampleRequested = false,
    bool CopyRequested = false)
{
    /// <summary>
    /// Init-only, so it can only be set in an object initializer and is not part of the positional
    /// constructor.
    /// </summary>
    internal IReadOnlyList<PersonalTermDefinition>? HistoryTerms { get; init; }
}

/// <summary>
/// The default members let implementations that never copy or back up report NotRequested and
/// NotBackedUp without overriding anything.
/// </summary>
internal interface ICorrectionWorkflow
{
    CorrectionCopyOutcome CopyOutcome => CorrectionCopyOutcome.NotRequested;
    CorrectionRecoveryOutcome RecoveryOutcome => CorrectionRecoveryOutcome.NotBackedUp;
    CorrectionWorkflowStatus Run(IWin32Window owner);
}

/// <summary>
/// Review and desktop members do nothing but forward to _review, so with no launcher they return
/// false or do nothing.
/// </summary>
internal sealed class CorrectionWorkflow : ICorrectionWorkflow, ICorrectionReviewLauncher, IDesktopReviewLauncher, IDirectDailyCorrection
{
    private readonly ILastDictationCorrectionBuffer _buffer;
    private readonly ICorrectionVault _vault;
    private readonly ICorrectionDialogService _dialog;
    private readonly IPersonalTermSettingsController? _terms;
    private readonly ICorrectionReviewLauncher? _review;
    private readonly ICorrectionTextTarget? _textTarget;
    private readonly Func<string, bool>? _copyText;
    private readonly CorrectionLearningMemory? _historyLearningMemory;
    private readonly Action<string, object?>? _historyLog;
    public CorrectionCopyOutcome CopyOutcome { get; private set; }
    public CorrectionRecoveryOutcome RecoveryOutcome { get; private set; }
    public bool CanReview => _review?.CanReview == true;
    /// <summary>
    /// Returns null when there is no text target or when reading throws a non-critical exception.
    /// </summary>
    public DailyCorrectionText? ReadDailyText()
    {
        try { return _textTarget?.Read(); }
        catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e)) { return null; }
    }
    /// <summary>
    /// Writes the daily text only if the stored text still matches expected; TrySave returning
    /// false is reported as TextChanged, not as a failure.
    /// </summary>
    public CorrectionWorkflowStatus SaveDailyText(DailyCorrectionText expected, string correctedText)
    {
        ArgumentNullException.ThrowIfNull(expected);
        CopyOutcome = CorrectionCopyOutcome.NotRequested;
        RecoveryOutcome = CorrectionRecoveryOutcome.NotBackedUp;
        // Both outcomes are reset above before this check, so even an early return leaves no stale
        // values from a previous call.
        if (_textTarget is null) return CorrectionWorkflowStatus.Missing;
        if (string.IsNullOrWhiteSpace(correctedText)) return CorrectionWorkflowStatus.InvalidCorrection;
        try
        {
            var saved = _textTarget.TrySave(expected, correctedText);
            // Copied right after the write so that callers, including the dialog callback in
            // RunDaily, can see whether the recovery backup succeeded.
            RecoveryOutcome = _textTarget.RecoveryOutcome;
            return saved
                ? CorrectionWorkflowStatus.TextSaved
                : CorrectionWorkflowStatus.TextChanged;
        }
        catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e)) { return CorrectionWorkflowStatus.TextSaveFailed; }
    }
    public bool IsReviewOpen => _review?.IsReviewOpen == true;
    public bool BlocksDictation => _review?.BlocksDictation == true;
    public bool BlocksExit => _review?.BlocksExit == true;
    public bool TryActivateExisting() => _review?.TryActivateExisting() == true;
    public void CloseReview() => _review?.CloseReview();
    public void Review(IWin32Window owner) => _review?.Review(owner);
    public bool SupportsDesktop => _review is IDesktopReviewLauncher { SupportsDesktop: true };
    /// <summary>
    /// When the text target is a RecentDictationHistory and the dialog supports history, the
    /// history correct and restore actions are replaced with ones backed by a
    /// HistoryCorrectionWorkflow before the actions go to the launcher.
    /// </summary>
    public void ConfigureDesktop(DesktopActions actions)
    {
        if (_review is not IDesktopReviewLauncher launcher)
            return;
        if (_textTarget is RecentDictationHistory correctionHistory
            && _dialog is IHistoryCorrectionDialogService historyDialog)
        {
            var historyWorkflow = new HistoryCorrectionWorkflow(
                correctionHistory,
                historyDialog,
                _terms,
                _copyText,
                _historyLearningMemory,
                _historyLog);
            // Taken into a local before the with-expression, so the lambdas call the original
            // ReadState delegate rather than read the reassigned actions variable.
            var readState = actions.ReadState;
            actions = actions with
            {
                CorrectHistory = (owner, id) => historyWorkflow.Run(
                    owner,
                    id,
                    () => readState().IsDictationBusy),
                RestoreHistoryCorrection = id => readState().IsDictationBusy == false
                    ? historyWorkflow.Restore(id)
                    : new DesktopCommandResult(
                        "Dikte tamamlandıktan sonra geri alabilirsin.",
                        false)
            };
        }
        launcher.ConfigureDesktop(actions);
    }
    public void OpenDesktop(IWin32Window owner)
    { if (_review is IDesktopReviewLauncher l) l.OpenDesktop(owner); }
    public bool TryHandleDesktopRequest(DesktopRequest request)
        => _review is IDesktopReviewLauncher l && l.TryHandleDesktopRequest(request);
    public void StatusChanged()
    { if (_review is IDesktopReviewLauncher l) l.StatusChanged(); }
    public bool DesktopShown => _review is IDesktopReviewLauncher { DesktopShown: true };
    internal CorrectionWorkflow(
        ILastDictationCorrectionBuffer buffer,
        ICorrectionVault vault,
        ICorrectionDialogService dialog,
        IPersonalTermSettingsController? terms = null,
        ICorrectionReviewLauncher? review = null,
        ICorrectionTextTarget? textTarget = null,
        Func<string, bool>? copyText = null,
        CorrectionLearningMemory? historyLearningMemory = null,
        Action<string, object?>? historyLog = null)
    {
        // buffer, vault and dialog are required; every other dependency is optional and checked
        // for null wherever it is used.
        _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        _vault = vault ?? throw new ArgumentNullException(nameof(vault));
        _dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));
        _terms = terms;
        _review = review;
        _textTarget = textTarget;
        _copyText = copyText;
        _historyLearningMemory = historyLearningMemory;
        _historyLog = historyLog;
    }
    public CorrectionWorkflowStatus Run(IWin32Window owner)
    {
        CopyOutcome = CorrectionCopyOutcome.NotRequested;
        RecoveryOutcome = CorrectionRecoveryOutcome.NotBackedUp;
        ArgumentNullException.ThrowIfNull(owner);
        // A text target switches the whole run to the daily path; the buffered draft is then only
        // a possible source for a quality sample.
        if (_textTarget is not null) return RunDaily(owner);
        using var draft = _buffer.CreateDraft();
        if (draft is null)
            return CorrectionWorkflowStatus.Missing;
        CorrectionEditResult? edit;
        try { edit = _dialog.Edit(owner, draft.FinalText); }
        catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e))
        { return CorrectionWorkflowStatus.SaveFailed; }
        if (edit is null)
            return CorrectionWorkflowStatus.Canceled;
        var unchanged = string.Equals(draft.FinalText, edit.CorrectedText, StringComparison.Ordinal);
        // Blank text is always rejected. Unchanged text needs SaveUnchangedRequested, and that
        // flag allows neither changed text nor a term request. For example, an unchanged edit with
        // RememberRequested set is invalid.
        if (string.IsNullOrWhiteSpace(edit.CorrectedText)
            || (unchanged && !edit.SaveUnchangedRequested)
            || (edit.SaveUnchangedRequested
                && (!unchanged || edit.RememberRequested || edit.TermToRemember is not null)))
            return CorrectionWorkflowStatus.InvalidCorrection;
        CorrectionVaultSaveResult? save;
        try
        {
            // A vault that does not implement IUnchangedSampleVault yields a Failed status, which
            // the check below turns into SaveFailed.
            save = unchanged
                ? (_vault as IUnchangedSampleVault)?.SaveUnchanged(draft)
                  ?? new(CorrectionVaultSaveStatus.Failed)
                : _vault.Save(draft, edit.CorrectedText, edit.RememberRequested);
        }
        catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e))
        { return CorrectionWorkflowStatus.SaveFailed; }
        // Success needs both a Saved status and a record id.
        if (save is not { Status: CorrectionVaultSaveStatus.Saved, RecordId: not null })
            return CorrectionWorkflowStatus.SaveFailed;
        // The record is already stored at this point, so failing to clear the buffer is ignored
        // and does not change the result.
        try { _buffer.Forget(draft.GenerationId); }
        catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e))
        { }
        if (unchanged)
            return CorrectionWorkflowStatus.SavedUnchanged;
        if (edit.RememberRequested && _terms is not null)
        {
            var possible = CorrectionTermLearning.Suggest(draft.FinalText, edit.CorrectedText);
            // The term is saved only if it equals what Suggest derives from the same original and
            // corrected text. Because of short-circuiting, CorrectionTermLearning.Save runs only
            // when every earlier check holds.
            var saved = possible is not null
                        && edit.TermToRemember is not null
                        && possible.Canonical == edit.TermToRemember.Canonical
                        && possible.Variants.SequenceEqual(edit.TermToRemember.Variants)
                        && CorrectionTermLearning.Save(_terms, edit.TermToRemember);
            return saved
                ? CorrectionWorkflowStatus.SavedAndRemembered
                : CorrectionWorkflowStatus.SavedTermFailed;
        }
        return CorrectionWorkflowStatus.Saved;
    }
    /// <summary>
    /// Edits the current daily text. The dialog may commit through a callback while open, or the
    /// text is written after it closes.
    /// </summary>
    private CorrectionWorkflowStatus RunDaily(IWin32Window owner)
    {
        DailyCorrectionText? originalText;
        try { originalText = _textTarget!.Read(); }
        catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e))
        { return CorrectionWorkflowStatus.TextSaveFailed; }
        if (originalText is null)
            return CorrectionWorkflowStatus.Missing;
        var dialog = _dialog as IDailyCorrectionDialogService;
        if (dialog is null)
            return CorrectionWorkflowStatus.TextSaveFailed;
        CorrectionDraft? draft = null;
        try { draft = _buffer.CreateDraft(); }
        catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e)) { }
        // Disposes the draft when the method returns, even if CreateDraft failed and draft is
        // null.
        using var _ = draft;
        // The draft can serve as a quality sample only if it has audio and shares a non-empty
        // generation id with the daily text, and its final text equals the daily text's original
        // text.
        var draftMatchesCurrent = draft is not null
            && !draft.Audio16kMono.IsEmpty
            && originalText.GenerationId is { } generationId
            && generationId != Guid.Empty
            && generationId == draft.GenerationId
            && string.Equals(
                originalText.OriginalText,
                draft.FinalText,
                StringComparison.Ordinal);
        // Starts as the read text and is replaced after a partial commit, so a retry's match check
        // compares against what this session wrote.
        var expectedText = originalText;
        CorrectionEditResult? edit;
        var committedInDialog = false;
        var ownPartialCommit = false;
        CorrectionEditResult? committedEdit = null;
        var incrementalCommit = dialog is ICommittingDailyCorrectionDialogService;
        try
        {
            // The callback returns null to accept a proposal, or a message for the dialog to show
            // while the draft stays in place.
            edit = dialog is ICommittingDailyCorrectionDialogService committingDialog
                ? committingDialog.EditDaily(owner, originalText.Text, draftMatchesCurrent, proposed =>
                {
                    // After a full commit, a later proposal is accepted only if it equals the
                    // committed edit by record value equality.
                    if (committedInDialog)
                        return proposed == committedEdit
                            ? null
                            : "Kaydedilen metin değişti. Taslağın burada korunuyor.";
                    if (string.IsNullOrWhiteSpace(proposed.CorrectedText))
                        return "Metin boş olamaz. Taslağın burada korunuyor.";
                    var write = SaveDailyText(expectedText, proposed.CorrectedText);
                    if (write != CorrectionWorkflowStatus.TextSaved)
                        return "Metin kaydedilemedi veya son dikte değişti. Taslağın burada korunuyor; yeni metnin üzerine yazılmadı.";
                    // The text was written but the recovery backup failed, so the commit is marked
                    // partial and the user may try again.
                    if (RecoveryOutcome == CorrectionRecoveryOutcome.Failed)
                    {
                        expectedText = expectedText with { Text = proposed.CorrectedText };
                        ownPartialCommit = true;
                        return "Metin bu oturumda güncellendi; kurtarma yedeği kaydedilemedi. Taslağın burada korunuyor; kaydetmeyi yeniden deneyebilirsin.";
                    }
                    committedInDialog = true;
                    committedEdit = proposed;
                    return null;
                })
                : dialog.EditDaily(owner, originalText.Text, draftMatchesCurrent);
        }
        catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e))
        { return CorrectionWorkflowStatus.TextSaveFailed; }
        // A cancel after a partial commit is not plain Canceled, because the stored text already
        // differs from the original.
        if (edit is null)
        {
            if (!ownPartialCommit)
                return CorrectionWorkflowStatus.Canceled;
            RecoveryOutcome = CorrectionRecoveryOutcome.Failed;
            return CorrectionWorkflowStatus.TextSavedEditingCanceled;
        }
        // Unchanged text is allowed only when something was committed in the dialog or a quality
        // sample was requested.
        if (string.IsNullOrWhiteSpace(edit.CorrectedText)
            || (!committedInDialog && edit.CorrectedText == originalText.Text
                && !edit.SaveQualitySampleRequested))
            return CorrectionWorkflowStatus.InvalidCorrection;
        if (incrementalCommit)
        {
            // With a committing dialog, nothing is written here; the returned edit must be exactly
            // the one the callback committed.
            if (!committedInDialog || edit != committedEdit)
                return CorrectionWorkflowStatus.TextSaveFailed;
        }
        else
        {
            // Any status other than TextSaved is passed straight back to the caller.
            var write = SaveDailyText(originalText, edit.CorrectedText);
            if (write != CorrectionWorkflowStatus.TextSaved)
                return write;
        }
        if (edit.CopyRequested)
        {
            // Starts as Failed and becomes Copied only when the delegate returns true; a missing
            // delegate or an exception leaves it Failed.
            CopyOutcome = CorrectionCopyOutcome.Failed;
            try { if (_copyText?.Invoke(edit.CorrectedText) == true) CopyOutcome = CorrectionCopyOutcome.Copied; }
            catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e)) { }
        }
        var rememberSaved = false;
        if (edit.RememberRequested)
        {
            var possible = CorrectionTermLearning.Suggest(originalText.Text, edit.CorrectedText);
            // The flag becomes true when there is no term store, no suggestion, no requested term,
            // the term differs from the suggestion, or the save returns false.
            rememberSaved = _terms is null
                            || possible is null
                            || edit.TermToRemember is null
                            || possible.Canonical != edit.TermToRemember.Canonical
                            || !possible.Variants.SequenceEqual(edit.TermToRemember.Variants)
                            || !CorrectionTermLearning.Save(_terms, edit.TermToRemember);
        }
        var qualitySaved = false;
        // Covers text that gained one trailing space on insert. For example, original "merhaba",
        // stored "merhaba " and corrected "merhaba " counts as an unchanged sample.
        var oldInserted = originalText.OriginalText is not null
            && originalText.Text == originalText.OriginalText + " "
            && edit.CorrectedText == originalText.Text;
        var sampleUnchanged = draftMatchesCurrent && (draft!.FinalText == edit.CorrectedText || oldInserted);
        // With no matching draft, no sample is attempted, so a requested sample ends as not saved.
        if (edit.SaveQualitySampleRequested && draftMatchesCurrent)
        {
            try
            {
                // If the vault lacks IUnchangedSampleVault, the unchanged branch gives null and
                // qualitySaved stays false.
                var save = sampleUnchanged
                    ? (_vault as IUnchangedSampleVault)?.SaveUnchanged(draft!)
                    : _vault.Save(draft!, edit.CorrectedText, edit.RememberRequested);
                qualitySaved = save is { Status: CorrectionVaultSaveStatus.Saved, RecordId: not null };
            }
            catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e)) { }
            if (qualitySaved)
            {
                // The buffer is cleared only after the sample is stored, so a failed save keeps
                // the draft for another attempt.
                try { _buffer.Forget(draft!.GenerationId); }
                catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e)) { }
            }
        }
        // The branches below use the sample result first, then the term flag, then whether the
        // sample was unchanged.
        if (edit.SaveQualitySampleRequested && !qualitySaved)
            return rememberSaved ? CorrectionWorkflowStatus.SavedQualityAndTermFailed : CorrectionWorkflowStatus.SavedTextQualityFailed;
        if (qualitySaved)
            return rememberSaved ? CorrectionWorkflowStatus.SavedTermFailed
                 : edit.RememberRequested ? CorrectionWorkflowStatus.SavedAndRemembered
                 : sampleUnchanged ? CorrectionWorkflowStatus.SavedUnchanged
                 : CorrectionWorkflowStatus.Saved;
        return rememberSaved ? CorrectionWorkflowStatus.SavedTextAndTerm
                                 : edit.RememberRequested ? CorrectionWorkflowStatus.SavedTextAndRemembered
                                 : CorrectionWorkflowStatus.TextSaved;
    }
}
