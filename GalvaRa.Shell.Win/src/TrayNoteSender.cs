using System.Diagnostics;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Sends the tray's short notes to the overlay: shown now when it is free, queued behind what it
/// shows otherwise, and skipped when the same note is already on screen. Each note leaves one log
/// line. Called on the overlay's (UI) thread.
/// </summary>
internal sealed class TrayNoteSender
{
    private readonly ProductionOverlayRuntime _overlay;
    private readonly Action<string, object?> _log;

    internal TrayNoteSender(ProductionOverlayRuntime overlay, Action<string, object?> log)
    {
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    internal void Say(DictationOverlayNoticeReason reason, string source)
    {
        bool suppressed = _overlay.ShowsNotice(reason);
        long now = Stopwatch.GetTimestamp();
        bool shown = !suppressed && _overlay.TryShowNotice(reason, now);
        bool queued = !suppressed && !shown && _overlay.TryQueueNotice(reason, now);
        _log("tray_note", new { reason = reason.ToString(), source, shown, queued, suppressed });
    }

    /// <summary>
    /// A note that follows a finished dictation: queued so it never cuts the written mark short,
    /// logged again when it reaches the screen. When the overlay takes no queue it is shown at once.
    /// </summary>
    internal void SayLate(DictationOverlayNoticeReason reason, string language)
    {
        long now = Stopwatch.GetTimestamp();
        bool queued = _overlay.TryQueueNotice(reason, now, () =>
            _log("tray_note", new { reason = reason.ToString(), language, shown = true, ui_ready_fallback = false, acknowledged = true }));
        bool shown = !queued && _overlay.TryShowNotice(reason, now);
        if (!queued)
            _log("tray_note", new { reason = reason.ToString(), language, shown, ui_ready_fallback = true, acknowledged = shown });
    }
}
