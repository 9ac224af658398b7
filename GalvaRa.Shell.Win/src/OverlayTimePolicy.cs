/*
 * Holds the overlay's timing constants and decides how long each notice reason stays visible.
 * NoticeDuration checks its arms in order: explicit cancel reasons, then the release-style
 * notices, then IsAutoStop, then IsTrayWarning. Anything left gets the 2.5 s NoticeVisible
 * default. Because the first matching arm wins, a reason listed in two groups takes the earlier
 * group's duration. TakingLongerBeforeCalibration is also the fallback budget that
 * BoundedProcessingLatencyBudgetProvider returns.
 */
namespace GalvaRa.Shell.Win;

internal static class OverlayTimePolicy
{
    internal static readonly TimeSpan PreparingSlowAfter = TimeSpan.FromMilliseconds(300);
    internal static readonly TimeSpan ProcessingTextAfter = TimeSpan.FromMilliseconds(350);
    /// <summary>
    /// Returned as the taking-longer threshold when a length class has fewer than 20 samples or the
    /// audio length fits no class.
    /// </summary>
    internal static readonly TimeSpan TakingLongerBeforeCalibration = TimeSpan.FromSeconds(5);

    internal static readonly TimeSpan VerifiedVisible = TimeSpan.FromMilliseconds(1100);
    internal static readonly TimeSpan ClipboardVerifiedVisible = TimeSpan.FromSeconds(4);
    internal static readonly TimeSpan PendingVisible = TimeSpan.FromSeconds(4);
    internal static readonly TimeSpan NoTextVisible = TimeSpan.FromSeconds(2.5);
    internal static readonly TimeSpan CancelledVisible = TimeSpan.FromMilliseconds(500);
    internal static readonly TimeSpan ErrorVisible = TimeSpan.FromSeconds(4);
    internal static readonly TimeSpan NoticeVisible = TimeSpan.FromMilliseconds(2500);
    internal static readonly TimeSpan AutoStopNoticeVisible = TimeSpan.FromSeconds(8);
    internal static readonly TimeSpan AutoStopNoticeAfterReturn = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan AutoStopNoticeLongest = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan CanceledUndoVisible = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan CanceledResultVisible = TimeSpan.FromSeconds(4);
    internal static readonly TimeSpan CancelAckLongest = TimeSpan.FromMilliseconds(3500);
    /// <summary>
    /// NoticeDuration returns this for CanceledWriting, the longest duration any reason maps to.
    /// </summary>
    internal static readonly TimeSpan CanceledWritingLongest = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan CanceledParkedVisible = TimeSpan.FromMilliseconds(2500);
    internal static readonly TimeSpan ReleaseNoticeVisible = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Lists 14 reasons, both informational and warning. Only nine of them are in IsTrayWarning and
    /// get 4 s. TrayCopied, TrayNothingToCopy, TrayNoPending, TrayAsleep and TrayEngineReady match
    /// no earlier arm, so NoticeDuration gives them the 2.5 s default.
    /// </summary>
    internal static readonly DictationOverlayNoticeReason[] TrayNotes = new[]
    {
        DictationOverlayNoticeReason.TrayCopied,
        DictationOverlayNoticeReason.TrayCopiedMaybeTwice,
        DictationOverlayNoticeReason.TrayNothingToCopy,
        DictationOverlayNoticeReason.TrayNoPending,
        DictationOverlayNoticeReason.TrayCopyFailed,
        DictationOverlayNoticeReason.TrayAsleep,
        DictationOverlayNoticeReason.TrayEngineReady,
        DictationOverlayNoticeReason.TraySleepFailed,
        DictationOverlayNoticeReason.TrayEngineFailed,
        DictationOverlayNoticeReason.TrayMicrophoneFailed,
        DictationOverlayNoticeReason.TrayWindowFailed,
        DictationOverlayNoticeReason.DictationStartFailed,
        DictationOverlayNoticeReason.DictationStopFailed,
        DictationOverlayNoticeReason.TailLost,
    };

    internal static readonly TimeSpan UnconfirmedStartVisible = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Traced examples: CanceledEmpty gives 4 s, PaintLagged 6 s, SegmentFlushFailed 8 s through
    /// IsAutoStop, and TrayCopyFailed 4 s through IsTrayWarning. The `_ when` arms let this switch
    /// call the helper predicates, and they run only after the constant patterns above have missed.
    /// </summary>
    internal static TimeSpan NoticeDuration(DictationOverlayNoticeReason reason) => reason switch
    {
        DictationOverlayNoticeReason.CanceledUndo => CanceledUndoVisible,
        DictationOverlayNoticeReason.CanceledCopied or
            DictationOverlayNoticeReason.CanceledEmpty or
            DictationOverlayNoticeReason.CanceledFailed => CanceledResultVisible,
        DictationOverlayNoticeReason.CanceledWriting => CanceledWritingLongest,
        DictationOverlayNoticeReason.CanceledParked => CanceledParkedVisible,
        _ when reason is DictationOverlayNoticeReason.Released or
            DictationOverlayNoticeReason.PaintLagged or
            DictationOverlayNoticeReason.SilentWhenStoppedShort => ReleaseNoticeVisible,
        _ when IsAutoStop(reason) => AutoStopNoticeVisible,
        _ when IsTrayWarning(reason) => ErrorVisible,
        _ => NoticeVisible,
    };

    /// <summary>
    /// These nine reasons show for ErrorVisible (4 s), unless an earlier arm in NoticeDuration
    /// matches first.
    /// </summary>
    internal static bool IsTrayWarning(DictationOverlayNoticeReason reason) => reason is
        DictationOverlayNoticeReason.TrayCopiedMaybeTwice or
        DictationOverlayNoticeReason.TrayCopyFailed or
        DictationOverlayNoticeReason.TraySleepFailed or
        DictationOverlayNoticeReason.TrayEngineFailed or
        DictationOverlayNoticeReason.TrayMicrophoneFailed or
        DictationOverlayNoticeReason.TrayWindowFailed or
        DictationOverlayNoticeReason.DictationStartFailed or
        DictationOverlayNoticeReason.DictationStopFailed or
        DictationOverlayNoticeReason.TailLost;

    /// <summary>
    /// Covers time and size limits and also SegmentFlushFailed, so a failed segment flush shows for
    /// AutoStopNoticeVisible (8 s) like the other auto-stops.
    /// </summary>
    internal static bool IsAutoStop(DictationOverlayNoticeReason reason) => reason is
        DictationOverlayNoticeReason.AutoStoppedAfter15Minutes or
        DictationOverlayNoticeReason.AutoStoppedAfter30Minutes or
        DictationOverlayNoticeReason.AutoStoppedAfter8Hours or
        DictationOverlayNoticeReason.AutoStoppedMaxSegments or
        DictationOverlayNoticeReason.AutoStoppedMaxBytes or
        DictationOverlayNoticeReason.SegmentFlushFailed;

    /// <summary>
    /// True only for SentAlsoClipboard and SentNoClipboard; every other note counts as not sent to
    /// the terminal.
    /// </summary>
    internal static bool SentToTerminal(BackgroundDeliveryNote note)
        => note is BackgroundDeliveryNote.SentAlsoClipboard
            or BackgroundDeliveryNote.SentNoClipboard;
}
