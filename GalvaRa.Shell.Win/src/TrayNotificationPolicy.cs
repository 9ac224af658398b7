/*
 * Maps tray notification reasons, dictation and engine states, and word-list store states to the
 * fixed tray and overlay text and pages the shell shows. Its static members hold no state of their
 * own and build each result only from their arguments, with nested conditionals choosing among
 * prebuilt notices or interpolated sentences. MayShowBalloon is the gate that TrayFeedback.Report
 * checks before it shows or holds anything. Tooltip builders keep each tip within TrayTipLimit by
 * falling back to a shorter tip. HotkeyLossNotices is the one stateful piece: two flags pair a
 * single loss notice with at most one matching return notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Tray notice copy and routing: which reasons may balloon, which page a notice
/// opens, and the tray's tooltip and menu lines.
/// </summary>
internal static class TrayNotificationPolicy
{
    /// <summary>
    /// OverlayUnavailableFatal passes by name; any other reason passes only if its underlying
    /// integer value lies in the inclusive range 9 to 21. TrayFeedback.Report returns at once for a
    /// reason that fails here, so such a reason is neither shown nor held.
    /// </summary>
    internal static bool MayShowBalloon(TrayNotificationReason reason) =>
        reason == TrayNotificationReason.OverlayUnavailableFatal
        || (int)reason is >= 9 and <= 21;

    /// <summary>VISIBLE: close must be a visible non-destructive fact (the
    /// taskbar, or the resting ant).</summary>
    internal static TrayNotice WindowClosedNotice(bool restingAnt) => new(
        "KarıncaAI açık kalıyor",
        restingAnt
            ? "Dikte tuşu çalışmaya devam eder. Kapatmak için ekrandaki karıncaya sağ tıkla → Çıkış."
            : "Dikte tuşu çalışmaya devam eder. Kapatmak için görev çubuğundaki KarıncaAI simgesine sağ tıkla → Çıkış (simge ^ içinde olabilir).");

    /// <summary>
    /// Three outcomes: with the hotkey working, the body names the shortcut through
    /// HotkeyCatalog.Phrase; with it lost, it points to the resting ant when one is on screen, and
    /// otherwise asks for a restart.
    /// </summary>
    internal static TrayNotice MicPermissionBackNotice(DictationHotkey key, bool hotkeyLost, bool restingAnt) => new(
        "Mikrofon izni açık",
        !hotkeyLost
            ? $"Dikte etmek için {HotkeyCatalog.Phrase(key)}."
            : restingAnt
                ? "Dikte etmek için ekrandaki karıncaya tıkla."
                : "KarıncaAI'yi kapatıp yeniden aç.");

    /// <summary>The page a notice opens; null when it has none.</summary>
    internal static DesktopRequest? PageFor(TrayNotificationReason? reason) => reason switch
    {
        TrayNotificationReason.TermLearned or TrayNotificationReason.TermsStoreNotice
            => DesktopRequest.Terms,
        TrayNotificationReason.UpdateReady or TrayNotificationReason.ModelDamaged
            or TrayNotificationReason.HotkeyLost or TrayNotificationReason.HotkeyBack
            => DesktopRequest.Preserve,
        TrayNotificationReason.ProcessorEngine
            => DesktopRequest.Settings,
        TrayNotificationReason.OverlayUnavailableFatal
            or TrayNotificationReason.SilenceGuardUnavailable
            or TrayNotificationReason.UnexpectedError
            => DesktopRequest.Help,
        TrayNotificationReason.RecoverySaveFailed
            or TrayNotificationReason.PreviousDictationNeedsAttention
            => DesktopRequest.Recent,
        _ => null,
    };

    /// <summary>The overlay phrase for a tray copy.</summary>
    internal static DictationOverlayNoticeReason CopyNote(bool copied, bool mayDuplicate)
    {
        // A failed copy wins over mayDuplicate: copied false with mayDuplicate true still yields
        // TrayCopyFailed.
        if (!copied) return DictationOverlayNoticeReason.TrayCopyFailed;
        return mayDuplicate
            ? DictationOverlayNoticeReason.TrayCopiedMaybeTwice
            : DictationOverlayNoticeReason.TrayCopied;
    }

    /// <summary>
    /// Chooses the overlay phrase from whether the engine went to sleep.
    /// </summary>
    internal static DictationOverlayNoticeReason SleepNote(bool asleep) => asleep
        ? DictationOverlayNoticeReason.TrayAsleep
        : DictationOverlayNoticeReason.TraySleepFailed;

    /// <summary>
    /// Chooses the overlay phrase from whether the engine became ready.
    /// </summary>
    internal static DictationOverlayNoticeReason EngineNote(bool ready) => ready
        ? DictationOverlayNoticeReason.TrayEngineReady
        : DictationOverlayNoticeReason.TrayEngineFailed;

    /// <summary>How long to wait before a note follows written text: a verified
    /// placement in a target stays visible for its own time, anything else for the
    /// clipboard's, plus a short margin.</summary>
    internal static TimeSpan NoteAfterWrittenDelay(PlacementOutcomeSummary outcome) =>
        (outcome is not null && outcome.Status == PlacementFinalStatus.Success && outcome.TargetKind != "clipboard"
            ? OverlayTimePolicy.VerifiedVisible
            : OverlayTimePolicy.ClipboardVerifiedVisible) + TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// PageFor sends the UnexpectedError reason to the Help page.
    /// </summary>
    internal static readonly TrayNotice UnexpectedErrorNotice = new(
        "Beklenmedik bir sorun oldu",
        "KarıncaAI çalışmaya devam ediyor. Sürerse Yardım > Hata raporu hazırla.");

    /// <summary>
    /// PageFor sends the RecoverySaveFailed reason to the Recent page, where the held text can be
    /// reached.
    /// </summary>
    internal static readonly TrayNotice RecoverySaveFailedNotice = new(
        "Metin diske yazılamadı",
        "Yalnız bellekte duruyor. KarıncaAI'yi kapatmadan önce Ctrl+Alt+C ile al.");

    /// <summary>
    /// The next four notices are the ones TermsStoreNotice picks from the store status and the
    /// recovery flags.
    /// </summary>
    internal static readonly TrayNotice TermsRestoredNotice = new(
        "Kelimelerim yedekten yüklendi",
        "Dosya açılamadı. En son eklediğin ya da sildiğin kelime eksik olabilir.");

    internal static readonly TrayNotice TermsNewerVersionNotice = new(
        "Kelimelerim yalnız okunabilir",
        "Daha yeni bir KarıncaAI sürümüyle kaydedilmiş; dosyan korundu.");

    internal static readonly TrayNotice TermsUnreadableNotice = new(
        "Kelimelerim okunamadı",
        "Listen silinmedi. KarıncaAI'yi kapatıp yeniden aç.");

    internal static readonly TrayNotice TermsLockedNotice = new(
        "Kelimelerim yedekten kullanılıyor",
        "Dosya bu açılışta açılamadı; liste değiştirilemez. KarıncaAI'yi kapatıp yeniden aç.");

    /// <summary>
    /// PageFor sends UpdateReady to the Preserve request.
    /// </summary>
    internal static readonly TrayNotice UpdateReadyNotice = new(
        "Yeni sürüm hazır",
        "Hemen kurmak için KarıncaAI penceresinin altında: Kur ve yeniden başlat (ya da tepsi menüsünde). Kurmazsan çıkışta kurulur.");

    /// <summary>
    /// PageFor sends ProcessorEngine to the Settings page.
    /// </summary>
    internal static readonly TrayNotice ProcessorEngineNotice = new(
        "Dikte işlemcide çalışıyor",
        "Ekran kartı hızlandırması bulunamadı; her dikte 15 sn ya da daha uzun sürebilir. Ayrıntı: Ayarlar > Sistem > Yazıya çevirme.");

    /// <summary>
    /// PageFor sends ModelDamaged to the Preserve request.
    /// </summary>
    internal static readonly TrayNotice ModelDamagedNotice = new(
        "Konuşma modeli bozulmuş",
        "KarıncaAI'yi kapatıp açınca kendini onarır.");

    /// <summary>
    /// IdleTip and ReadyTip compare string.Length, counted in UTF-16 code units, against this limit
    /// and drop their appended part when a tip would be longer.
    /// </summary>
    internal const int TrayTipLimit = 127;

    /// <summary>
    /// PageFor sends SilenceGuardUnavailable to the Help page.
    /// </summary>
    internal static readonly TrayNotice SilenceGuardUnavailableNotice = new(
        "Sessizlik koruması yüklenemedi",
        "Dikte çalışıyor; boş kayıtta nadiren uydurma yazı çıkabilir. Düzelmezse yeniden kur.");

    internal const string HotkeyLostTitle = "Dikte tuşu çalışmıyor";

    /// <summary>
    /// Used by ReadyTip when no other state applies and by TrayTip while the engine sleeps.
    /// </summary>
    internal const string HotkeyLostTip = "KarıncaAI — dikte tuşu çalışmıyor";

    /// <summary>The tray notice for the word list's startup state; null when
    /// nothing needs telling.</summary>
    internal static TrayNotice? TermsStoreNotice(PersonalTermStoreStatus status, bool needsRecovery, bool inUse) => status switch
    {
        PersonalTermStoreStatus.RestoredFromBackup => TermsRestoredNotice,
        PersonalTermStoreStatus.NewerVersion => TermsNewerVersionNotice,
        _ => !needsRecovery ? null : inUse ? TermsLockedNotice : TermsUnreadableNotice,
    };

    /// <summary>
    /// TermsStoreNote uses this whole for the newer-version case and appends a sentence when no
    /// backup copy is in use.
    /// </summary>
    internal const string TermsNewerVersionMessage =
        "Kelimelerin daha yeni bir KarıncaAI sürümüyle kaydedilmiş. Bu sürümde değiştirilemez; dosyan korundu. Yeni sürüme geçince yine düzenleyebilirsin.";

    /// <summary>
    /// TermsStoreNote appends this only when TermsStoreDamaged is true for the status.
    /// </summary>
    internal const string TermsDamagedHint =
        "Yeniden açınca da olmazsa: Yardım > Hata raporu hazırla.";

    internal const string TermsEditClosedReason =
        "Liste şimdilik değiştirilemez; nedeni sayfanın üstünde.";

    /// <summary>The word list page's note for this launch: whether the list still
    /// applies to dictation depends on whether a backup copy is in use.</summary>
    internal static string? TermsStoreNote(PersonalTermStoreStatus status, bool needsRecovery, bool inUse) => needsRecovery
        ? status == PersonalTermStoreStatus.NewerVersion
            ? inUse ? TermsNewerVersionMessage
                    : TermsNewerVersionMessage + " Bu sürümde diktelere de uygulanmıyor."
            : inUse
                ? "Kelimelerinin dosyası bu açılışta açılamadı; son yedeğindeki kelimeler diktelerde kullanılıyor. Liste şimdilik değiştirilemez. KarıncaAI'yi kapatıp yeniden aç."
                : !TermsStoreDamaged(status)
                    ? "Kelimelerin bu açılışta okunamadı; listen silinmedi. Şimdilik diktelere uygulanmıyor ve değiştirilemez. KarıncaAI'yi kapatıp yeniden aç."
                    : $"Kelimelerin bu açılışta okunamadı; listen silinmedi. Şimdilik diktelere uygulanmıyor ve değiştirilemez. KarıncaAI'yi kapatıp yeniden aç. {TermsDamagedHint}"
        : null;

    /// <summary>
    /// Only these two statuses count as damaged; every other status, including NewerVersion,
    /// returns false.
    /// </summary>
    internal static bool TermsStoreDamaged(PersonalTermStoreStatus status) => status is
        PersonalTermStoreStatus.UnreadableRetained or PersonalTermStoreStatus.BackupUnavailable;

    /// <summary>
    /// The sentence differs on whether the list is still applied to dictation this launch.
    /// </summary>
    internal static string TermsLockedEdit(bool inUse) => inUse
        ? "Kelime listesi şu an değiştirilemiyor; listen korunuyor ve diktelerde kullanılıyor."
        : "Kelime listesi şu an değiştirilemiyor; listen silinmedi ama bu açılışta diktelere uygulanmıyor.";

    /// <summary>
    /// The fallback sleeping text used by AsrSleeping for keys that are not tap-style.
    /// </summary>
    internal const string AsrSleepingText = "Uyuyor; dikte tuşuna basınca birkaç saniyede uyanır.";

    /// <summary>
    /// Tap-style keys get a sentence with HotkeyCatalog.VerbWhen spliced in; any other key gets the
    /// fixed AsrSleepingText.
    /// </summary>
    internal static string AsrSleeping(DictationHotkey key) => HotkeyCatalog.IsTap(key)
        ? $"Uyuyor; dikte tuşuna {HotkeyCatalog.VerbWhen(key)} birkaç saniyede uyanır."
        : AsrSleepingText;

    /// <summary>The speech engine's status as a tray sentence.</summary>
    internal static string AsrEngineText(AsrProbeResult probe, bool ready, int? cudaPercent = null,
        CudaFetchProblem? cudaProblem = null, bool sleeping = false,
        DictationHotkey key = DictationHotkey.CapsLock)
    {
        // When not ready the probe is ignored: a sleeping engine gets the wake-up sentence for the
        // key, anything else the preparing sentence.
        if (!ready)
            return sleeping ? AsrSleeping(key) : "Hazırlanıyor.";
        // The download line is added only off ShippedGpu and only when a percent is known or the
        // fetch gave up; e.g. Cpu with percent 40 and no problem gives "İşlemci." followed by the
        // downloading line showing 40. A problem that has not given up, with no percent, falls
        // through to the plain backend text.
        if (probe.Backend != AsrBackend.ShippedGpu
            && (cudaPercent is not null || cudaProblem is { GaveUp: true }))
            return probe.Backend == AsrBackend.Cpu
                ? $"İşlemci. {CudaFetchLine(cudaPercent, cudaProblem)}"
                : $"Ekran kartı: {probe.Device ?? "bilinmiyor"}. {CudaFetchLine(cudaPercent, cudaProblem)}";
        // A backend value outside the three named ones gets the unknown sentence; a missing device
        // name is shown as unknown for the two GPU cases.
        return probe.Backend switch
        {
            AsrBackend.ShippedGpu => probe.Device is { } d
                ? $"NVIDIA ekran kartı: {d}. En hızlı yol."
                : "NVIDIA ekran kartı. En hızlı yol.",
            AsrBackend.GpuMissing => $"Ekran kartı: {probe.Device ?? "bilinmiyor"}. NVIDIA hızlandırması bu bilgisayarda yok ya da çalışmadı; kısa dikte biraz daha uzun sürebilir.",
            AsrBackend.Cpu => "İşlemci. Kullanılabilir ekran kartı bulunamadı; her dikte 15 sn ya da daha uzun sürebilir, eski ya da sanal bilgisayarda 1 dakikayı bulabilir.",
            _ => "Bilinmiyor.",
        };
    }

    /// <summary>The GPU acceleration download's state. A download that gave up
    /// names its cause instead of a percent.</summary>
    internal static string CudaFetchLine(int? percent, CudaFetchProblem? problem)
    {
        // A fetch that gave up shows only its cause and drops the percent; kinds are grouped in
        // pairs, and any unlisted kind gets the generic could-not-write sentence.
        if (problem is { GaveUp: true })
        {
            return problem.Kind switch
            {
                "low_disk" or "disk_full" => "NVIDIA hızlandırması inemedi: diskte yer yetmiyor. Yer açıp KarıncaAI'yi yeniden açınca yeniden dener.",
                "damaged" => "NVIDIA hızlandırması üç kez bozuk indi; KarıncaAI'yi yeniden açınca yeniden dener.",
                "virus" or "missing" => "NVIDIA hızlandırmasını bir güvenlik programı engelledi; KarıncaAI'yi yeniden açınca yeniden dener.",
                _ => "NVIDIA hızlandırması bu bilgisayara yazılamadı; KarıncaAI'yi yeniden açınca yeniden dener.",
            };
        }
        // A null percent is shown as 0.
        var p = $"(%{percent ?? 0})";
        // No problem means the download is running; a problem that has not given up is worded by
        // Kind, and only the blocked and proxy kinds append the HTTP-style Status code when one is
        // set, e.g. Status 403 gives "(kod 403).".
        return problem switch
        {
            null => $"NVIDIA hızlandırması iniyor {p}; bitince kendiliğinden ona geçer.",
            { Kind: "blocked" or "proxy" or "proxy_auth" } => $"NVIDIA hızlandırması bekliyor {p}: ağ bu indirmeye izin vermiyor{(problem.Status is { } code ? $" (kod {code})." : ".")}",
            { Kind: "server" or "secure_channel" } => $"NVIDIA hızlandırması bekliyor {p}: sunucuya şu an ulaşılamıyor; 5 dk'da bir yeniden denenir.",
            _ => $"NVIDIA hızlandırması bekliyor {p}: internete ulaşılamıyor; bağlanınca kendiliğinden devam eder.",
        };
    }

    /// <summary>The three automatic-stop causes in every capture style, plus —
    /// press styles only — the outcome of the released text: sent, partly sent,
    /// or left on the clipboard when it was not placed in a target.</summary>
    internal static DictationOverlayNoticeReason AutoStopNotice(DictationAutoStopReason reason,
        DictationUpdateKind kind, PlacementOutcomeSummary? outcome)
    {
        // Only these two update kinds count as press styles; every other kind skips the placement
        // checks and goes straight to the cause switch.
        var press = kind is DictationUpdateKind.PressSessionStopped or DictationUpdateKind.PressSessionCanceled;
        // A press-style stop whose text was placed and also sent to the clipboard reports
        // AutoStopSent.
        if (press && outcome?.Status == PlacementFinalStatus.Success
            && outcome.Background == BackgroundDeliveryNote.SentAlsoClipboard)
            return DictationOverlayNoticeReason.AutoStopSent;
        // A press-style stop with a successful but partial terminal delivery reports
        // AutoStopPartial.
        if (press && outcome?.Status == PlacementFinalStatus.Success
            && outcome.Background == BackgroundDeliveryNote.TerminalPartial)
            return DictationOverlayNoticeReason.AutoStopPartial;
        // True only when placement succeeded into a target other than the clipboard; a null
        // outcome makes it false.
        var couldNotPlace = outcome?.Status == PlacementFinalStatus.Success && outcome.TargetKind != "clipboard";
        // So a press style with a null outcome, a failed placement or a clipboard-only success
        // reports AutoStopClipboard, while a press-style success into a target without a
        // background note falls to the cause switch.
        if (press && !couldNotPlace) return DictationOverlayNoticeReason.AutoStopClipboard;
        // Any cause besides TimeLimit and Silence is reported as the capture having ended.
        return reason switch
        {
            DictationAutoStopReason.TimeLimit => DictationOverlayNoticeReason.AutoStopTimeLimit,
            DictationAutoStopReason.Silence => DictationOverlayNoticeReason.AutoStopSilence,
            _ => DictationOverlayNoticeReason.AutoStopCaptureEnded,
        };
    }

    /// <summary>True when placement did not succeed and pending text is held in
    /// verified or indeterminate storage.</summary>
    internal static bool HasDurableProtectedTextNeedingAction(
        PlacementOutcomeSummary outcome, int pendingCount, PendingPersistenceStatus persistenceStatus)
        => outcome.Status != PlacementFinalStatus.Success && pendingCount > 0
           && persistenceStatus is PendingPersistenceStatus.Verified
               or PendingPersistenceStatus.Indeterminate;

    /// <summary>The ready tip with the dictation shortcut appended; a tip over the
    /// tray's limit falls back to the ready tip alone.</summary>
    internal static string IdleTip(string readyTip, bool hotkeyLost, string keyName)
    {
        // A lost hotkey or an empty key name leaves the ready tip as it is, so no dead shortcut is
        // advertised.
        if (hotkeyLost || string.IsNullOrEmpty(keyName)) return readyTip;
        // The suffix adds the key name plus 19 characters; a 110-character ready tip with
        // "CapsLock" would reach 137, over the limit, so the ready tip alone is returned.
        var tip = readyTip + " · " + keyName + ": başlat / bitir";
        return tip.Length <= TrayTipLimit ? tip : readyTip;
    }

    internal static string RecoveryMenuText(IReadOnlyList<PendingPlacementItem> items, DateTimeOffset now)
    {
        // An item whose expiry equals now already counts as expired; an empty list counts zero and
        // gives the plain menu text.
        var expired = items.Count(item => item.ExpiresUtc <= now);
        return expired == 0
            ? "Yapıştırılamayan metni kopyala"
            : $"Yapıştırılamayan metni kopyala (24 saati dolan {expired} kayıt)";
    }

    /// <summary>The tray state tip; a lost hotkey is appended when it fits the
    /// tray's limit.</summary>
    internal static string ReadyTip(bool hotkeyLost, bool recoveryUnreadable, bool textWaits)
    {
        // An unreadable recovery store takes precedence over waiting text when both are set.
        var state = recoveryUnreadable ? "KarıncaAI — eski metinler okunamadı"
            : textWaits ? "KarıncaAI — bekleyen metin var" : null;
        // With neither state, a lost hotkey uses the dedicated lost tip instead of the ready tip.
        if (state is null) return hotkeyLost ? HotkeyLostTip : "KarıncaAI — hazır";
        if (!hotkeyLost) return state;
        // The lost-hotkey note is appended to the state only if the result fits TrayTipLimit;
        // otherwise the state tip is kept alone.
        var tip = state + " · dikte tuşu çalışmıyor";
        return tip.Length <= TrayTipLimit ? tip : state;
    }

    /// <summary>
    /// A null or Ready engine shows readyText, which may already carry the lost-hotkey note; a
    /// sleeping engine with a lost hotkey shows the lost tip; every other combination shows
    /// engineText.
    /// </summary>
    internal static string TrayTip(ProductionAsrState? engine, bool hotkeyLost, string readyText, string engineText)
        => engine is null or ProductionAsrState.Ready
            ? readyText
            : hotkeyLost && engine == ProductionAsrState.Sleeping
                ? HotkeyLostTip
                : engineText;

    /// <summary>
    /// An empty string here means the menu shows no shortcut beside the dictate line.
    /// </summary>
    internal static string MenuKey(bool hotkeyLost, string keyName) => hotkeyLost ? "" : keyName;

    /// <summary>
    /// Listening offers an enabled finish line with cancel visible; Finalizing is disabled with no
    /// shortcut but keeps cancel visible; every other state offers start without cancel.
    /// </summary>
    internal static TrayDictateLine DictateLine(DictationState state, bool hotkeyLost, string keyName) => state switch
    {
        DictationState.Listening => new("Dikteyi bitir", true, MenuKey(hotkeyLost, keyName), true),
        DictationState.Finalizing => new("Yazıya çeviriyor…", false, "", true),
        _ => new("Dikteyi başlat", true, MenuKey(hotkeyLost, keyName), false),
    };

    /// <summary>
    /// The status line tells the user to click the resting ant when one is on screen, and to
    /// restart otherwise.
    /// </summary>
    internal static string HotkeyLostStatus(bool restingAnt)
        => HotkeyLostTitle + (restingAnt
            ? " · ekrandaki karıncaya tıklayarak dikte et"
            : " · KarıncaAI'yi kapatıp yeniden aç");

    /// <summary>
    /// The short form of HotkeyLostStatus without the title, with the same choice on restingAnt.
    /// </summary>
    internal static string HotkeyLostThinDetail(bool restingAnt)
        => restingAnt
            ? "Karıncaya tıklayarak dikte et."
            : "KarıncaAI'yi kapatıp yeniden aç.";

    /// <summary>
    /// Returned through HotkeyLossNotices.Lost so the loss balloon appears once per announced loss.
    /// </summary>
    internal static TrayNotice HotkeyLostNotice(bool restingAnt) => new(
        HotkeyLostTitle,
        restingAnt
            ? "Ekrandaki karıncaya tıklayarak dikte edebilirsin. Düzeltmek için KarıncaAI'yi kapatıp yeniden aç."
            : "Düzeltmek için KarıncaAI'yi kapatıp yeniden aç.");

    /// <summary>
    /// Returned through HotkeyLossNotices.Back only after a loss was announced.
    /// </summary>
    internal static TrayNotice HotkeyBackNotice(string keyName) => new(
        "Dikte tuşu yeniden çalışıyor",
        keyName + " ile dikte edebilirsin.");

    /// <summary>
    /// The body quotes the heard variant and the canonical form that will replace it.
    /// </summary>
    internal static TrayNotice TermLearnedNotice(string variant, string canonical) => new(
        "Kelimelerime eklendi",
        $"“{variant}” yerine “{canonical}” yazılacak.");
}

/// <summary>
/// Hotkey loss/return notices: the loss is announced once, and the return only
/// after an announced loss.
/// </summary>
internal sealed class HotkeyLossNotices {
    /// <summary>
    /// Set when Lost returns a notice; cleared only by Back with lostWithdrawn, which lets a later
    /// loss be announced again.
    /// </summary>
    private bool _lostShown;
    /// <summary>
    /// Set when Back returns a notice and not cleared in this class, so one instance returns at
    /// most one return notice.
    /// </summary>
    private bool _backShown;

    /// <summary>The restore notice only if this loss was actually announced; a
    /// withdrawn loss resets without a notice.</summary>
    internal TrayNotice? Back(string keyName, bool lostWithdrawn) {
        // A withdrawn loss clears the loss flag and returns no notice, leaving _backShown
        // unchanged.
        if (lostWithdrawn) { _lostShown = false; return null; }
        // The tuple sets _backShown and yields the notice in one expression; the return notice is
        // given only when a loss was announced and no return notice was given before.
        return _lostShown && !_backShown
            ? (_backShown = true, TrayNotificationPolicy.HotkeyBackNotice(keyName)).Item2
            : null;
    }

    /// <summary>A balloon announces the loss ONCE; later transitions of the same
    /// state get no notice.</summary>
    internal TrayNotice? Lost(bool restingAnt)
        => _lostShown ? null : (_lostShown = true, TrayNotificationPolicy.HotkeyLostNotice(restingAnt)).Item2;
}
