using System;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// A worker update's terminal presentation state, captured ATOMICALLY on the
/// coordinator lane. Providers and text services run outside that lane,
/// so reading their live properties at the Notify handler could attach one
/// update's degradation labels / persistence status to ANOTHER update's
/// completion — e.g. a user's manual clipboard copy, or a queued worker
/// sharing this `SpeechService`, finishing in between. Capturing before the
/// handler is queued keeps the evidence the finishing update actually
/// produced; a later dictation can only repace from its own snapshot.
///
/// The snapshot deliberately omits the overlay's live preview
/// (`SpeechService.LastSpeechTextObservation`): that is producer-lane
/// progress UX, recaptured per frame — a missing snapshot must still reach
/// the shared terminal effects, and the known coalesced-worker-frame gap
/// behind this is a separate finding.
internal sealed record TerminalUpdateSnapshot(
DictationStageTimings? Stages = null,
ProcessingTimeoutReport? Timeout = null,
PendingPersistenceStatus Persistence = PendingPersistenceStatus.Success,
string? SpeechGate = null,
string? WorkerSpeechGate = null,
bool Rescored = false,
string? RescoreIssue = null,
bool Retried = false,
YeniHatIzleme? TextObservation = null,
bool YeniHatSecili = false,
bool TextProcessEntered = false)
{
    /// <summary>
    /// Reads every live provider property in one call on the coordinator lane, so the record holds
    /// one update's evidence; a null speech source yields null gates and false rescore and retry
    /// flags.
    /// </summary>
    internal static TerminalUpdateSnapshot Capture(
        DictationCoordinator coordinator, IPendingPlacementStore copySource, ISpeechGateStatusSource? speech,
        YeniHatIzleme? textObservation = null, bool yeniMetinHatti = false,
        bool textProcessEntered = false)
        => new(
            coordinator.LastStageTimings,
            coordinator.LastTimeout,
            copySource.LastPersistenceStatus,
            speech?.LastSpeechGateStatus,
            speech?.WorkerSpeechGate,
            speech?.LastRescored ?? false,
            speech?.LastRescoreIssue,
            speech?.LastRetried ?? false,
            textObservation,
            yeniMetinHatti,
            textProcessEntered);

    /// A completed dictation whose recovery record still failed to persist:
    /// the same result visibility as any terminal dictation failure.
    internal bool RecoveryFailed => Persistence is
        PendingPersistenceStatus.FailedIoError or PendingPersistenceStatus.FailedBadData or PendingPersistenceStatus.FailedUnauthorized;
}

/// The shared side effect of a worker
/// (dictation) terminal update — diagnostics, the processing-timeout path
/// split, and the single main-owner overlay path — used by BOTH the initial
/// dictation update and the deterministic shortcut-during-processing fixture's
/// completion. Both read the SAME captured <see cref="TerminalUpdateSnapshot"/>,
/// so the user-visible result label and every diagnostic state the identical
/// update evidence; neither reads the producer/provider thread's live
/// `SpeechService` properties.
internal static class TerminalUpdateEffects
{
    /// <summary>
    /// Only these kinds end a dictation; any other kind makes Apply log nothing and, if superseded,
    /// HiddenNotice returns null for it.
    /// </summary>
    internal static bool IsTerminal(DictationUpdateKind kind)
        => kind is DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded
            or DictationUpdateKind.TooShort or DictationUpdateKind.NoText
            or DictationUpdateKind.Canceled or DictationUpdateKind.TimedOut or DictationUpdateKind.Failed;

    /// Applies a terminal update's diagnostics and overlay presentation.
    /// `visibleUpdate` is the coordinator's monotonic decision — `false` once a
    /// newer generation exists (including a mid-flight queue replacement), in
    /// which case only the hidden background-delivery notice fires and no
    /// tray/overlay notice or auto-hide runs (F1). Returns the tray notice the
    /// background path shows (if any), for the caller to own.
    internal static TrayNotice? Apply(
        DictationCoordinatorUpdate update, TerminalUpdateSnapshot snapshot, bool visibleUpdate,
        Action<string, object?> log, Action afterCompleted)
    {
        // Logging runs for every terminal kind whether or not the update is still visible, so a
        // superseded update's diagnostics are never lost.
        switch (update.Kind)
        {
            case DictationUpdateKind.Completed:
            case DictationUpdateKind.CompletedDegraded:
                // The success path always logs this milestone; the Failed branch logs it only when
                // a transcript existed, so the same milestone is never logged twice.
                log("stop_to_transcript", new { elapsedMs = update.ElapsedMilliseconds });
                // Stage timings may be null; each derived field then logs as null rather than
                // failing.
                var tdCompleted = snapshot.Stages;
                log("pipeline_timing", new
                {
                    processingMs = update.ElapsedMilliseconds,
                    placementMs = update.PlacementElapsedMilliseconds,
                    totalElapsedMs = update.TotalElapsedMilliseconds,
                    transcriptReady = update.TranscriptReady,
                    waitMs = tdCompleted?.WaitMs,
                    asrMs = tdCompleted?.AsrMs,
                    textMs = tdCompleted?.TextMs,
                    numbersMs = tdCompleted?.NumbersMs,
                    termMs = tdCompleted?.TermMs,
                    budgetMs = tdCompleted?.BudgetMs,
                    // Observability only. These travel inside the
                    // snapshot taken with this same producer turn.
                    yeniHat = snapshot.YeniHatSecili ? "yeni" : "eski",
                    termRoundtrip = "r168-k1/1",
                    textProcessEntered = snapshot.TextProcessEntered ? 1 : 0,
                    textLayersMs = snapshot.TextObservation?.KatmanMs,
                    textLayers = snapshot.TextObservation?.Katmanlar,
                    expectedTextLayers = snapshot.TextObservation?.Beklenen,
                    receiptMs = snapshot.TextObservation?.MakbuzMs,
                    receiptError = snapshot.TextObservation?.MakbuzHata,
                });
                // rtf is processing seconds over audio seconds, with audio floored at 0.01 s so
                // zero audio cannot divide by zero; 2500 ms over 5 s of audio gives 0.5.
                log("transcribed", new
                {
                    processingMs = update.ElapsedMilliseconds,
                    characters = update.CharacterCount,
                    tailDegraded = update.UsedSafePipelineFallback,
                    pipelineSafetyCode = update.PipelineSafetyCode,
                    rescored = snapshot.Rescored,
                    rescoreIssue = snapshot.RescoreIssue,
                    speechGate = snapshot.SpeechGate,
                    retried = snapshot.Retried,
                    asrBackend = tdCompleted?.Backend,
                    tdPieces = tdCompleted?.Pieces,
                    tdTailMs = tdCompleted?.TailMs,
                    rtf = Math.Round(
                        update.ElapsedMilliseconds / 1000.0
                        / Math.Max(update.AudioSeconds, 0.01), 3),
                });
                // The caller's completion hook runs after the timing and transcript lines and
                // before placement and persistence lines, so the log order reflects this.
                afterCompleted();
                if (update.Placement is { } placement)
                {
                    log("placement", new
                    {
                        status = placement.Status.ToString(),
                        nativeError = placement.NativeError,
                        targetKind = placement.TargetKind,
                    });
                }
                // A completed result whose recovery record failed is still logged as a persistence
                // error, matching the Failed path's RECOVERY_SAVE line.
                if (snapshot.RecoveryFailed)
                    log("pending_persistence_error", new { code = "RECOVERY_SAVE", status = snapshot.Persistence.ToString() });
                break;
            case DictationUpdateKind.TooShort:
                // Rounded to two decimals, so 0.4567 s logs as 0.46.
                log("too_short", new { audioSeconds = Math.Round(update.AudioSeconds, 2) });
                break;
            case DictationUpdateKind.NoText:
                log("stop_to_transcript", new { elapsedMs = update.ElapsedMilliseconds });
                log("no_text", new { processingMs = update.ElapsedMilliseconds, code = update.ErrorCode });
                break;
            case DictationUpdateKind.Canceled:
                // Timing logs only when a total elapsed time was recorded; a cancel before any
                // processing logs no pipeline_timing.
                Timing(update, snapshot, log);
                log("dictation_cancelled", new { Seq = update.Generation?.Sequence, keepsCanceledText = update.KeepsCanceledText });
                break;
            case DictationUpdateKind.TimedOut:
                Timing(update, snapshot, log);
                // The timeout detail line needs both an elapsed total and a captured report; the
                // generic error line below always logs.
                if (update.TotalElapsedMilliseconds > 0 && snapshot.Timeout is { } timeout)
                    log("processing_timeout", TrayContext.ProcessingTimeoutLine(timeout));
                log("error", new { code = "PROCESSING_TIMEOUT" });
                break;
            case DictationUpdateKind.Failed:
                // A transcript that EXISTED before a post-success failure is
                // still "stop reached the transcript". `Completed`'s own
                // `stop_to_transcript` owns the normal success path;
                // `TranscriptReady` gates THIS so a pre-transcript failure
                // never logs the same milestone.
                if (update.TotalElapsedMilliseconds > 0 && update.TranscriptReady)
                    log("stop_to_transcript", new { elapsedMs = update.ElapsedMilliseconds });
                // Logged after the milestone so a post-transcript failure reads as milestone,
                // timing, then error.
                Timing(update, snapshot, log);
                log("error", new { code = update.ErrorCode });
                // The persistence status comes from the snapshot, not the live store, so it
                // belongs to this update.
                if (update.ErrorCode == "RECOVERY_SAVE")
                    log("pending_persistence_error", new { code = "RECOVERY_SAVE", status = snapshot.Persistence.ToString() });
                break;
        }

        // Blocking UI (tray/overlay) is shown only when this terminal still
        // owns the only active dictation (F1). A superseded terminal's effect
        // is only the hidden background/file notice, which never steals
        // focus or repaces the overlay.
        if (!visibleUpdate)
            return HiddenNotice(update, snapshot);
        return null;
    }

    /// <summary>
    /// Same fields as the success-path pipeline_timing, minus stage timings; skipped when no total
    /// elapsed time was recorded.
    /// </summary>
    private static void Timing(DictationCoordinatorUpdate update, TerminalUpdateSnapshot snapshot, Action<string, object?> log)
    {
        if (update.TotalElapsedMilliseconds > 0)
        {
            log("pipeline_timing", new
            {
                processingMs = update.ElapsedMilliseconds,
                placementMs = update.PlacementElapsedMilliseconds,
                totalElapsedMs = update.TotalElapsedMilliseconds,
                transcriptReady = update.TranscriptReady,
                yeniHat = snapshot.YeniHatSecili ? "yeni" : "eski",
                termRoundtrip = "r168-k1/1",
                textProcessEntered = snapshot.TextProcessEntered ? 1 : 0,
                textLayersMs = snapshot.TextObservation?.KatmanMs,
                textLayers = snapshot.TextObservation?.Katmanlar,
                expectedTextLayers = snapshot.TextObservation?.Beklenen,
                receiptMs = snapshot.TextObservation?.MakbuzMs,
                receiptError = snapshot.TextObservation?.MakbuzHata,
            });
        }
    }

    /// The hidden background/file delivery notice for a terminal update whose
    /// own delivery owns it: failures, cancels, OR a late success.
    internal static TrayNotice? HiddenNotice(DictationCoordinatorUpdate update, TerminalUpdateSnapshot snapshot)
    {
        // Success kinds return a notice only for a recovery failure, a lost tail or a placement
        // failure; a fully delivered success returns null.
        if (update.Kind is DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded)
        {
            var tailLost = update.PipelineSafetyCode == "TAIL_LOST";
            // A failed recovery save outranks placement and tail notices, because the text then
            // exists only in memory.
            if (snapshot.RecoveryFailed)
            {
                return new TrayNotice(
                    "Önceki metin diske yazılamadı",
                    tailLost
                        ? "Son saniyeler de eksik. Metin yalnız bellekte; kapatmadan Önceki dikteler'den al."
                        : "Metin yalnız bellekte. KarıncaAI'yi kapatmadan Önceki dikteler'den al.");
            }

            // All-or-refuse. Only the complete background success
            // may claim delivery; absent/refused/partial outcomes tell the user
            // to use history rather than leaking an internal target.
            PlacementOutcomeSummary? placement = update.Placement;
            BackgroundDeliveryNote? background = placement?.Background;
            // Only these two background notes count as a complete background success and suppress
            // every placement notice.
            bool successClipboard =
                background is BackgroundDeliveryNote.SentAlsoClipboard
                    or BackgroundDeliveryNote.SentNoClipboard;
            // A clipboard session that reported OK without a background success is treated as
            // undelivered.
            bool previousTextSent = placement is not null
                && placement.Status == PlacementStatus.SessionOk
                && placement.TargetKind == "clipboard"
                && !successClipboard;
            // status separates "may be partly written" from "not written at all", so the user is
            // told to check before re-typing.
            bool status = placement is { } p
                && (p.Status is PlacementStatus.DispatchedUnverified or PlacementStatus.VerificationFailed
                    || p.HasProgress
                    || p.Background == BackgroundDeliveryNote.TerminalPartial);
            // No placement summary means no placement failure; a lost tail then still gets its own
            // notice.
            bool placementFailure = !successClipboard && update.Placement is { } terminalPlacement
                && (previousTextSent
                    || terminalPlacement.Status != PlacementStatus.SessionOk
                    || terminalPlacement.Background is BackgroundDeliveryNote.TerminalRefused
                        or BackgroundDeliveryNote.TerminalPartial);
            // A lost tail gets its own title and its body still reflects the placement outcome, so
            // both facts reach the user.
            if (tailLost)
            {
                return new TrayNotice("Önceki diktenin son saniyeleri eksik",
                    placementFailure
                        ? status
                            ? "Metin kısmen yazılmış olabilir. Önceki dikteler'den al ve kontrol et."
                            : "Metin hedefe yazılamadı. Önceki dikteler'den al ve kontrol et."
                        : "Son saniyeler yazıya çevrilemedi. Metni Önceki dikteler'den kontrol et.");
            }
            if (placementFailure)
            {
                if (!status)
                    return new TrayNotice("Önceki metin hedefe yazılamadı", "Metni Önceki dikteler'den alıp istediğin yere yapıştır.");
                return new TrayNotice("Önceki metnin yazıldığını kontrol et", "Metin yazılmış olabilir. Yeniden yazmadan önce Önceki dikteler'den kontrol et.");
            }
            return null;
        }

        // Checked before the kind switch so this failure shows the persistence notice rather than
        // the generic failure text.
        if (update.Kind == DictationUpdateKind.Failed && update.ErrorCode == "RECOVERY_SAVE")
        {
            return new TrayNotice(
                "Önceki metin diske yazılamadı",
                "Metin yalnız bellekte. KarıncaAI'yi kapatmadan Önceki dikteler'den al.");
        }

        // Canceled and any other kind fall to null, so a superseded cancel shows no notice.
        return update.Kind switch
        {
            DictationUpdateKind.TooShort => new TrayNotice("Önceki dikte çok kısaydı", "Yazıya çevrilecek kadar ses alınamadı; yeniden dikte et."),
            DictationUpdateKind.NoText => new TrayNotice("Önceki diktede ses algılanmadı", "Metin oluşmadı. Mikrofonu kontrol edip yeniden dikte et."),
            DictationUpdateKind.TimedOut => new TrayNotice(
                "Önceki dikte zaman aşımına uğradı",
                update.TranscriptReady
                    ? "Hazır metin için Önceki dikteler'i kontrol et. Otomatik yeniden yazılmaz."
                    : "Metin oluşmadı; yeniden dikte et."),
            DictationUpdateKind.Failed => new TrayNotice(
                "Önceki dikte tamamlanamadı",
                update.ErrorCode == "MIC_PERMISSION"
                    ? "Mikrofon izni kapalı. Windows ayarlarından mikrofon iznini aç."
                    : update.TranscriptReady
                        ? "Hazır metin için Önceki dikteler'i kontrol et."
                        : "Metin oluşmadı; yeniden dikte et."),
            _ => null,
        };
    }
}
