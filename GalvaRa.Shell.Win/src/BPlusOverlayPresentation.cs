/*
 * Maps one overlay snapshot to what the classic strip draws: a glyph, a status line and a clock.
 * From picks the glyph and text from the visual state. It hands Pending, Error and Notice reasons
 * to their own lookups, and NoticeGlyph chooses the glyph for notices. Everything is static and
 * pure, so the same snapshot always gives an equal record, and the caller can compare records to
 * skip repaints. Reasons that no arm names fall back to a generic text or an empty one instead of
 * throwing.
 */
namespace GalvaRa.Shell.Win;

/// <summary>
/// Empty is the glyph for the NoText state and for any state From does not list, so it doubles as
/// the blank strip.
/// </summary>
internal enum BPlusOverlayGlyph
{
    Empty,
    Ring,
    Waveform,
    Spinner,
    Check,
    Protected,
    Cancelled,
    Error,
}

/// <summary>What the classic strip shows for one snapshot: a glyph, a status line and the clock
/// (empty when not recording).</summary>
internal sealed record BPlusOverlayPresentation(BPlusOverlayGlyph Glyph, string StatusText, string ElapsedText)
{
    /// <summary>
    /// Builds the record in one pass. The clock is worked out first, and only the two listening
    /// states use it. All other states pass an empty ElapsedText, so the clock disappears as soon
    /// as recording ends.
    /// </summary>
    internal static BPlusOverlayPresentation From(DictationOverlaySnapshot s)
    {
        // Only Recording and LowSignal get a clock. For example, a Processing snapshot gives an
        // empty string here even if its ElapsedMilliseconds is still nonzero.
        string clock = s.State is DictationOverlayVisualState.Recording or DictationOverlayVisualState.LowSignal
            ? RecordingClock.Text(s.ElapsedMilliseconds) : "";
        // In Recording, ShowStatusText only hides the status word; the waveform glyph and the
        // clock stay. In NoText, IsMicNoSignal is checked before IsTooShort, so a mic with no
        // signal wins over a recording that was too short. IsMicSilence only picks between the two
        // microphone texts. Verified changes its text on IsClipboardOnlyCompletion but keeps the
        // check glyph. An unlisted state gives Empty with blank text and no clock.
        return s.State switch
        {
            DictationOverlayVisualState.Acknowledged => new(BPlusOverlayGlyph.Ring, "Başlıyor…", ""),
            DictationOverlayVisualState.PreparingSlow => new(BPlusOverlayGlyph.Spinner, "Mikrofon açılıyor…", ""),
            DictationOverlayVisualState.Recording => new(BPlusOverlayGlyph.Waveform, s.ShowStatusText ? "Dinliyor" : "", clock),
            DictationOverlayVisualState.LowSignal => new(BPlusOverlayGlyph.Waveform, "Ses çok düşük", clock),
            DictationOverlayVisualState.Processing => new(BPlusOverlayGlyph.Spinner, "Yazıya çevriliyor…", ""),
            DictationOverlayVisualState.TakingLonger => new(BPlusOverlayGlyph.Spinner, "Biraz uzun sürüyor…", ""),
            DictationOverlayVisualState.Verified => new(BPlusOverlayGlyph.Check,
                s.IsClipboardOnlyCompletion ? "Panoya kopyalandı" : "Yazıldı", ""),
            DictationOverlayVisualState.Pasted => new(BPlusOverlayGlyph.Check, "Yapıştırıldı", ""),
            DictationOverlayVisualState.Pending => new(BPlusOverlayGlyph.Protected, Pending(s.PendingReason), ""),
            DictationOverlayVisualState.NoText => new(BPlusOverlayGlyph.Empty,
                s.IsMicNoSignal ? (s.IsMicSilence ? "Mikrofon sessiz" : "Mikrofondan ses gelmiyor")
                : s.IsTooShort ? "Çok kısaydı" : "Söz duyulmadı", ""),
            DictationOverlayVisualState.Cancelled => new(BPlusOverlayGlyph.Cancelled, "İptal edildi", ""),
            DictationOverlayVisualState.Error => new(BPlusOverlayGlyph.Error, Error(s.ErrorReason), ""),
            DictationOverlayVisualState.Notice => new(NoticeGlyph(s.Notice), Notice(s.Notice), ""),
            _ => new(BPlusOverlayGlyph.Empty, "", ""),
        };
    }

    /// <summary>
    /// Several reasons share one message: the three clipboard reasons map to one text, and the
    /// three verification reasons map to another. Any reason not listed, including ones added
    /// later, gets the generic waiting text rather than an empty line.
    /// </summary>
    private static string Pending(DictationOverlayPendingReason reason) => reason switch
    {
        DictationOverlayPendingReason.UnsafePassword => "Parola alanına yazılmadı",
        DictationOverlayPendingReason.UnsafeElevated => "Yönetici penceresine yazılamadı",
        DictationOverlayPendingReason.ReadOnly => "Alan yazmaya kapalı",
        DictationOverlayPendingReason.ActivationDisabled => "Yapıştırma kapalı; metin bekliyor",
        DictationOverlayPendingReason.ClipboardUnavailable or DictationOverlayPendingReason.ClipboardUnsupported
            or DictationOverlayPendingReason.ClipboardChanged => "Pano kullanılamadı; metin bekliyor",
        DictationOverlayPendingReason.DispatchedUnverified or DictationOverlayPendingReason.PartiallyDispatched
            or DictationOverlayPendingReason.VerificationFailed => "Yazıldığı doğrulanamadı",
        DictationOverlayPendingReason.InputRejected => "Pencere yazıyı kabul etmedi",
        DictationOverlayPendingReason.DeferredToUser => "Metin senin için bekliyor",
        _ => "Metin bekliyor",
    };

    /// <summary>
    /// Unlisted error reasons fall back to a generic problem message, so the Error state never
    /// shows an empty status line.
    /// </summary>
    private static string Error(DictationOverlayErrorReason reason) => reason switch
    {
        DictationOverlayErrorReason.Microphone => "Mikrofon açılamadı",
        DictationOverlayErrorReason.MicrophonePermission => "Mikrofon izni kapalı",
        DictationOverlayErrorReason.ProcessingTimeout => "Yazıya çevirme zaman aşımına uğradı",
        DictationOverlayErrorReason.Transcription => "Yazıya çevrilemedi",
        DictationOverlayErrorReason.TextPipeline => "Metin işlenemedi",
        DictationOverlayErrorReason.RecoveryPersistence => "Metin kurtarma için kaydedilemedi",
        _ => "Bir sorun oldu",
    };

    /// <summary>
    /// The arms are tried from the top down. Reasons named in the spinner, check and cancelled arms
    /// keep those glyphs even if IsTrayWarning would also accept them. IsTrayWarning is asked
    /// before the explicit error list, and any reason that no arm matches gets Ring. A new notice
    /// reason needs an entry here as well as a text in Notice.
    /// </summary>
    private static BPlusOverlayGlyph NoticeGlyph(DictationOverlayNoticeReason reason) => reason switch
    {
        DictationOverlayNoticeReason.AsrStarting or DictationOverlayNoticeReason.CanceledWriting => BPlusOverlayGlyph.Spinner,
        DictationOverlayNoticeReason.TrayCopied or DictationOverlayNoticeReason.CanceledCopied
            or DictationOverlayNoticeReason.SupportLinkCopied or DictationOverlayNoticeReason.TrayEngineReady
            or DictationOverlayNoticeReason.AutoStopSent => BPlusOverlayGlyph.Check,
        DictationOverlayNoticeReason.CanceledUndo or DictationOverlayNoticeReason.CanceledEmpty => BPlusOverlayGlyph.Cancelled,
        _ when OverlayTimePolicy.IsTrayWarning(reason) => BPlusOverlayGlyph.Error,
        DictationOverlayNoticeReason.AsrUnavailable or DictationOverlayNoticeReason.CanceledFailed
            or DictationOverlayNoticeReason.SegmentFlushFailed or DictationOverlayNoticeReason.ReleaseExpired
            or DictationOverlayNoticeReason.SupportLinkUnavailable => BPlusOverlayGlyph.Error,
        _ => BPlusOverlayGlyph.Ring,
    };

    /// <summary>
    /// Each reason has exactly one text. An unlisted reason gives an empty string, so the strip
    /// then shows only the glyph from NoticeGlyph with a blank status line.
    /// </summary>
    private static string Notice(DictationOverlayNoticeReason reason) => reason switch
    {
        DictationOverlayNoticeReason.AsrStarting => "Motor başlıyor…",
        DictationOverlayNoticeReason.AsrUnavailable => "Konuşma motoru hazır değil",
        DictationOverlayNoticeReason.AutoStopCaptureEnded => "Mikrofon kapandı; dikte durdu",
        DictationOverlayNoticeReason.AutoStopClipboard => "Dikte durdu; metin panoda",
        DictationOverlayNoticeReason.AutoStopPartial => "Dikte durdu; metnin bir kısmı yazıldı",
        DictationOverlayNoticeReason.AutoStopSent => "Dikte durdu; metin yazıldı",
        DictationOverlayNoticeReason.AutoStopSilence => "Sessizlik yüzünden dikte durdu",
        DictationOverlayNoticeReason.AutoStopTimeLimit => "Süre doldu; dikte durdu",
        DictationOverlayNoticeReason.AutoStoppedAfter15Minutes => "15 dakika sonra dikte durdu",
        DictationOverlayNoticeReason.AutoStoppedAfter30Minutes => "30 dakika sonra dikte durdu",
        DictationOverlayNoticeReason.AutoStoppedAfter8Hours => "8 saat sonra dikte durdu",
        DictationOverlayNoticeReason.AutoStoppedMaxBytes => "Kayıt çok büyüdü; dikte durdu",
        DictationOverlayNoticeReason.AutoStoppedMaxSegments => "Kayıt çok uzadı; dikte durdu",
        DictationOverlayNoticeReason.CanceledCopied => "İptal edilen metin panoya kopyalandı",
        DictationOverlayNoticeReason.CanceledEmpty => "İptal edilen kayıtta söz yoktu",
        DictationOverlayNoticeReason.CanceledFailed => "İptal edilen metin geri getirilemedi",
        DictationOverlayNoticeReason.CanceledParked => "İptal edilen metin son diktelerde",
        DictationOverlayNoticeReason.CanceledRetargeted => "İptal edilen metin başka pencereye yazıldı",
        DictationOverlayNoticeReason.CanceledUndo => "İptal edildi · geri almak için dikte tuşuna bas",
        DictationOverlayNoticeReason.CanceledWriting => "İptal edilen metin yazılıyor…",
        DictationOverlayNoticeReason.DictationStartFailed => "Dikte başlatılamadı",
        DictationOverlayNoticeReason.DictationStopFailed => "Dikte durdurulamadı",
        DictationOverlayNoticeReason.MicrophoneCheckActive => "Mikrofon denemesi sürüyor",
        DictationOverlayNoticeReason.OtherWindowOpen => "Önce açık pencereyi kapat",
        DictationOverlayNoticeReason.PaintLagged => "Ekran geç çizildi; dikte sürüyor",
        DictationOverlayNoticeReason.ReleaseDays14 => "Bu sürüm 14 gün içinde sona eriyor",
        DictationOverlayNoticeReason.ReleaseDays3 => "Bu sürüm 3 gün içinde sona eriyor",
        DictationOverlayNoticeReason.ReleaseExpired => "Bu sürümün süresi doldu",
        DictationOverlayNoticeReason.Released => "Dikte tuşu bırakıldı",
        DictationOverlayNoticeReason.SegmentFlushFailed => "Kayıt diske yazılamadı; dikte durdu",
        DictationOverlayNoticeReason.SilentWhenStoppedShort => "Kısa kayıtta ses duyulmadı",
        DictationOverlayNoticeReason.SupportLinkCopied => "Destek bağlantısı kopyalandı",
        DictationOverlayNoticeReason.SupportLinkUnavailable => "Destek bağlantısı kopyalanamadı",
        DictationOverlayNoticeReason.TailLost => "Son kelimeler kaybolmuş olabilir",
        DictationOverlayNoticeReason.TrayAsleep => "Motor uyudu",
        DictationOverlayNoticeReason.TrayCopied => "Panoya kopyalandı",
        DictationOverlayNoticeReason.TrayCopiedMaybeTwice => "Kopyalandı; iki kez yazılmış olabilir",
        DictationOverlayNoticeReason.TrayCopyFailed => "Kopyalanamadı",
        DictationOverlayNoticeReason.TrayEngineFailed => "Motor başlatılamadı",
        DictationOverlayNoticeReason.TrayEngineReady => "Motor hazır",
        DictationOverlayNoticeReason.TrayMicrophoneFailed => "Mikrofon değiştirilemedi",
        DictationOverlayNoticeReason.TrayNoPending => "Bekleyen metin yok",
        DictationOverlayNoticeReason.TrayNothingToCopy => "Kopyalanacak metin yok",
        DictationOverlayNoticeReason.TraySleepFailed => "Motor uyutulamadı",
        DictationOverlayNoticeReason.TrayWindowFailed => "Pencere açılamadı",
        _ => "",
    };
}
