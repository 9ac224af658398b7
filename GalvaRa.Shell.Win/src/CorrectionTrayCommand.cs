/*
 * Turns the outcome of the last-dictation correction workflow into a tray notification result with
 * a status, a message, an icon and a diagnostic code. Execute checks its guards first, runs the
 * workflow, and maps the returned status to a base result. It then reads the workflow's
 * CopyOutcome and RecoveryOutcome after Run has returned, so those two properties must hold the
 * values of the run that just finished. WithRecovery appends a recovery-backup note only to
 * successful edits. Diagnostic codes from several steps are joined with "+".
 */
using System;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

internal static class CorrectionTrayCommand
{
    internal const string EventName = "correction_workflow";
    internal const string MenuText = "Son dikteyi düzelt...";

    /// <summary>
    /// Returns true exactly when a workflow exists, the same test Execute uses for its
    /// CORRECTION_DISABLED branch.
    /// </summary>
    internal static bool IsEnabled(ICorrectionWorkflow? workflow)
    {
        return workflow is not null;
    }

    /// <summary>
    /// Guards run in a fixed order: argument checks, then a missing workflow, then a busy
    /// coordinator. Only after all three pass is the workflow run and its status mapped.
    /// </summary>
    internal static CorrectionTrayCommandResult Execute(
        ICorrectionWorkflow? workflow,
        IWin32Window owner,
        bool coordinatorBusy,
        ProcessCriticalFailureRouter criticalFailures)
    {
        // These checks come before the workflow test, so a null owner or router throws even when
        // the command is disabled.
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(criticalFailures);

        if (workflow is null)
        {
            // The disabled result has no status, no message and no icon, only a diagnostic code.
            return new CorrectionTrayCommandResult(
                null,
                null,
                ToolTipIcon.None,
                "CORRECTION_DISABLED");
        }

        // Checked before Run, so the correction dialog is never opened while a dictation is in
        // progress.
        if (coordinatorBusy)
        {
            return new CorrectionTrayCommandResult(
                null,
                "Dikte sürerken son dikte düzeltilemez.",
                ToolTipIcon.Warning,
                "CORRECTION_BUSY");
        }

        CorrectionWorkflowStatus status;
        try
        {
            status = workflow.Run(owner);
        }
        catch (Exception exception) when (
            ProcessCriticalFailureCatchPolicy.IsOrdinary(exception, criticalFailures))
        {
            // Only exceptions the policy classes as ordinary are caught and shown as SaveFailed
            // with code QUALITY_SAVE. Any other exception fails the filter and propagates to the
            // caller.
            status = CorrectionWorkflowStatus.SaveFailed;
        }

        // Every status value gets its own base message, icon and code. A value not listed here
        // throws ArgumentOutOfRangeException instead of producing a silent default.
        var baseResult = status switch
        {
            CorrectionWorkflowStatus.Missing => new CorrectionTrayCommandResult(
                status,
                "Bu oturumda düzeltilecek son metin yok. Önce bir dikte oluştur.",
                ToolTipIcon.Info,
                null),
            CorrectionWorkflowStatus.Canceled => new CorrectionTrayCommandResult(
                status,
                null,
                ToolTipIcon.None,
                null),
            CorrectionWorkflowStatus.InvalidCorrection => new CorrectionTrayCommandResult(
                status,
                "Kaydetmek için metni değiştir.",
                ToolTipIcon.Warning,
                null),
            CorrectionWorkflowStatus.Saved => new CorrectionTrayCommandResult(
                status,
                "Düzeltme yalnız bu bilgisayardaki kalite setine eklendi.",
                ToolTipIcon.Info,
                null),
            CorrectionWorkflowStatus.SavedAndLearned => new CorrectionTrayCommandResult(
                status,
                "Kelime öğrenildi. Sonraki diktelerde uygulanacak; Kelimelerim'den silebilirsin.",
                ToolTipIcon.Info,
                null),
            CorrectionWorkflowStatus.SavedUnchanged => new CorrectionTrayCommandResult(
                status,
                "Değişmemiş dikte yerel örnek olarak saklandı. Kalite örnekleri'nden dinleyip onaylayabilirsin.",
                ToolTipIcon.Info,
                null),
            CorrectionWorkflowStatus.SavedLearningFailed => new CorrectionTrayCommandResult(
                status,
                "Düzeltme kaydedildi; kelime öğrenilemedi. Kelimelerim'de sözlüğün açık olduğunu ve eşlemeyi kontrol et.",
                ToolTipIcon.Warning,
                "TERM_LEARNING_FAILED"),
            CorrectionWorkflowStatus.SaveFailed => new CorrectionTrayCommandResult(
                status,
                "Düzeltme kaydedilemedi. Hata kodu: QUALITY_SAVE",
                ToolTipIcon.Error,
                "QUALITY_SAVE"),
            CorrectionWorkflowStatus.TextSaved => new CorrectionTrayCommandResult(
                status,
                "Metin güncellendi. Dikte ekranında Kopyala'ya basarak alabilirsin. Ses kaydedilmedi.",
                ToolTipIcon.Info,
                null),
            CorrectionWorkflowStatus.TextSavedAndLearned => new CorrectionTrayCommandResult(
                status,
                "Metin güncellendi ve kelime öğrenildi. Dikte ekranında Kopyala'ya basarak alabilirsin.",
                ToolTipIcon.Info,
                null),
            CorrectionWorkflowStatus.TextSavedLearningFailed => new CorrectionTrayCommandResult(
                status,
                "Metin güncellendi; kelime öğrenilemedi. Kopyala ile al; kelimeyi Kelimelerim'den kontrol et.",
                ToolTipIcon.Warning,
                "TERM_LEARNING_FAILED"),
            CorrectionWorkflowStatus.TextSavedSampleFailed => new CorrectionTrayCommandResult(
                status,
                "Metin güncellendi; sesli örnek kaydedilemedi. Dikte ekranında Kopyala ile düzeltilmiş metni alabilirsin.",
                ToolTipIcon.Warning,
                "QUALITY_SAVE"),
            CorrectionWorkflowStatus.TextSavedSampleAndLearningFailed => new CorrectionTrayCommandResult(
                status,
                "Metin güncellendi; sesli örnek ve kelime kaydedilemedi. Kopyala ile metni al; kelimeyi Kelimelerim'den kontrol et.",
                ToolTipIcon.Warning,
                "QUALITY_AND_TERM_SAVE"),
            CorrectionWorkflowStatus.TextSaveFailed => new CorrectionTrayCommandResult(
                status,
                "Metin güncellenemedi; son dikte değişmiş veya süresi dolmuş olabilir. Dikte ekranından yeniden Düzelt'i aç.",
                ToolTipIcon.Warning,
                "DAILY_TEXT_SAVE"),
            CorrectionWorkflowStatus.TextSavedEditingCanceled => new CorrectionTrayCommandResult(
                status,
                "Düzenleme kapatıldı. Önceki kaydetme denemesi metni bu oturumda güncelledi; Vazgeç bunu geri almadı. Kurtarma yedeği hatası sürüyor. Panoya kopyalama, ses ve kelime kaydı yapılmadı.",
                ToolTipIcon.Warning,
                "CORRECTION_RECOVERY_SAVE"),
            _ => throw new ArgumentOutOfRangeException(nameof(status)),
        };

        // NotOffered and NotRequested mean no clipboard step took place, so the base message with
        // its "press Copy" hint stays, and only the recovery outcome is appended.
        if (workflow.CopyOutcome is CorrectionCopyOutcome.NotOffered or CorrectionCopyOutcome.NotRequested)
        {
            return WithRecovery(baseResult, workflow.RecoveryOutcome);
        }

        // When a copy step took place, the save statuses for text keep a shorter message that
        // drops the "press Copy" hint, because the copy note added below replaces it. The
        // quality-sample save statuses keep their base message unchanged.
        var copiedMessage = status switch
        {
            CorrectionWorkflowStatus.TextSaved => "Metin güncellendi. Ses kaydedilmedi.",
            CorrectionWorkflowStatus.TextSavedAndLearned => "Metin güncellendi ve kelime öğrenildi.",
            CorrectionWorkflowStatus.TextSavedLearningFailed => "Metin güncellendi; kelime öğrenilemedi. Kelimelerim'den kontrol et.",
            CorrectionWorkflowStatus.TextSavedSampleFailed => "Metin güncellendi; sesli örnek kaydedilemedi.",
            CorrectionWorkflowStatus.TextSavedSampleAndLearningFailed => "Metin güncellendi; sesli örnek ve kelime kaydedilemedi.",
            CorrectionWorkflowStatus.Saved
                or CorrectionWorkflowStatus.SavedAndLearned
                or CorrectionWorkflowStatus.SavedLearningFailed
                or CorrectionWorkflowStatus.SavedUnchanged => baseResult.Message,
            _ => null,
        };
        // Null covers Missing, Canceled, InvalidCorrection, SaveFailed, TextSaveFailed and
        // TextSavedEditingCanceled. None of these counts as a successful edit, so WithRecovery
        // would not change them, and the base result is returned as it is.
        if (copiedMessage is null)
        {
            return baseResult;
        }

        // Any copy outcome that reaches this point other than Copied is reported as unverified.
        var copied = workflow.CopyOutcome == CorrectionCopyOutcome.Copied;
        var copyMessage = copied
            ? " Düzeltilmiş metin panoda — yazacağın yerde Ctrl+V ile yapıştır."
            : " Panoya alındığı doğrulanamadı. Dikte ekranından Kopyala ile yeniden dene.";
        // Example: TextSavedSampleFailed with an unverified copy keeps its short message plus the
        // retry hint. The icon is forced to Warning and the code becomes
        // "QUALITY_SAVE+CORRECTION_COPY_UNVERIFIED". For a verified copy, the icon and code stay
        // as in the base result.
        var result = baseResult with
        {
            Message = copiedMessage + copyMessage,
            Icon = copied ? baseResult.Icon : ToolTipIcon.Warning,
            DiagnosticCode = copied
                ? baseResult.DiagnosticCode
                : baseResult.DiagnosticCode is null
                    ? "CORRECTION_COPY_UNVERIFIED"
                    : baseResult.DiagnosticCode + "+CORRECTION_COPY_UNVERIFIED",
        };
        return WithRecovery(result, workflow.RecoveryOutcome);
    }

    /// <summary>
    /// Adds a note about the on-disk recovery backup, but only to results whose status is a
    /// successful edit. Results reach this method with or without a copy note already added.
    /// </summary>
    private static CorrectionTrayCommandResult WithRecovery(
        CorrectionTrayCommandResult result,
        CorrectionRecoveryOutcome outcome)
    {
        // The nine success statuses match the save statuses in the copiedMessage switch. Failed,
        // canceled and missing outcomes, and a null status, are left alone.
        var editingSucceeded = result.Status is
            CorrectionWorkflowStatus.Saved
                or CorrectionWorkflowStatus.SavedAndLearned
                or CorrectionWorkflowStatus.SavedLearningFailed
                or CorrectionWorkflowStatus.SavedUnchanged
                or CorrectionWorkflowStatus.TextSaved
                or CorrectionWorkflowStatus.TextSavedAndLearned
                or CorrectionWorkflowStatus.TextSavedLearningFailed
                or CorrectionWorkflowStatus.TextSavedSampleFailed
                or CorrectionWorkflowStatus.TextSavedSampleAndLearningFailed;
        if (!editingSucceeded)
        {
            return result;
        }

        // A successful backup only extends the message. The icon and code stay the same, so a
        // Warning set for an unverified copy is kept.
        if (outcome == CorrectionRecoveryOutcome.Saved)
        {
            return result with
            {
                Message = result.Message
                    + " Kurtarma yedeği de güncellendi; ilk kaydın 24 saatlik süresi geçerli.",
            };
        }

        // Recovery outcomes other than Saved and Failed leave the result untouched.
        if (outcome != CorrectionRecoveryOutcome.Failed)
        {
            return result;
        }

        // A failed backup forces Warning and chains its code. Example: an unverified copy of
        // TextSavedSampleFailed followed by this failure ends with
        // "QUALITY_SAVE+CORRECTION_COPY_UNVERIFIED+CORRECTION_RECOVERY_SAVE".
        return result with
        {
            Message = result.Message
                + " Düzeltilmiş metin şu an programda duruyor, fakat diskteki kurtarma yedeği güncellenemedi. Kapatmadan önce metnini başka yere al.",
            Icon = ToolTipIcon.Warning,
            DiagnosticCode = result.DiagnosticCode is null
                ? "CORRECTION_RECOVERY_SAVE"
                : result.DiagnosticCode + "+CORRECTION_RECOVERY_SAVE",
        };
    }
}
