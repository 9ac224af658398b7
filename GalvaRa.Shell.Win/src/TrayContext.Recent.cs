using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

public sealed partial class TrayContext
{
    // Null when no lab folder is configured.
    private readonly LabAudioCapture? _bench;
    private readonly DictationRuntimeStatus _runtimeStatus = new();
    private readonly ElevatedRestart _elevator = new();

    /// <summary>While the dictation's text is being made and pasted, the clipboard belongs to the paste.</summary>
    internal static bool CopyWaitsForPaste(DictationState state) => state == DictationState.Processing;

    internal static RecentCopy CopyRecent(DictationState state, string text, Func<string, bool> write) =>
        CopyWaitsForPaste(state) ? RecentCopy.Waits : write(text) ? RecentCopy.Copied : RecentCopy.Failed;

    /// <summary>
    /// "Son dikteyi kopyala": the text that could not be written comes first, otherwise the newest
    /// dictation.
    /// </summary>
    private void CopyLastDictationToClipboard(string source)
    {
        var latest = _recentDictations.Latest();
        var pending = PendingPlacementCopy.SelectShortcutRecovery(_copySource, latest is not null);
        CopyFromTray(pending?.EffectiveDeliveryText ?? latest?.Text,
            pending is not null && PendingPlacementCopy.RequiresDuplicateRiskConfirmation(pending), source);
    }

    private void CopyFromTray(string? text, bool mayDuplicate, string source)
    {
        if (text is null) { Say(DictationOverlayNoticeReason.TrayNothingToCopy, source); return; }
        var copied = CopyRecent(_coordinator.State, text, _writeRecentClipboard);
        if (copied == RecentCopy.Waits) _overlay.TryNudge();
        else Say(TrayNotificationPolicy.CopyNote(copied == RecentCopy.Copied, mayDuplicate), source);
    }

    /// <summary>
    /// Rebuilds the recent rows: the newest dictations, each copied by a click, then the way to the
    /// whole list.
    /// </summary>
    private void RefreshRecentDictationMenu()
    {
        var menu = _recentMenu;
        if (menu is null || menu.IsDisposed) return;
        var entries = _recentDictations.Snapshot();
        var now = DateTimeOffset.Now;
        menu.DropDownItems.Clear();
        foreach (var entry in entries.Take(RecentDictationHistory.DefaultCapacity))
            menu.DropDownItems.Add(RecentDictationLabel.For(entry, now), null,
                (_, _) => CopyFromTray(entry.Text, false, "menu"));
        if (entries.Count > 0) menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(RecentAllLabel, null, (_, _) => OpenDesktopPage(DesktopRequest.Recent));
    }

    /// <summary>A removed dictation takes its waiting copies along; copies of dictations still listed stay.</summary>
    private void ForgetWaitingCopies(RecentDictationEntry entry)
    {
        var others = _recentDictations.Snapshot()
            .Where(other => other.Id != entry.Id && other.GenerationId is not null)
            .Select(other => other.GenerationId!.Value).ToHashSet();
        WaitingCopyEraser.Forget(_copySource, entry, others);
        RefreshIdleTip();
    }

    private bool HasPreparingDictation => IsDictationPipelineBusy();

    /// <summary>
    /// The exit an elevated restart hands over to: the tray's own, so waiting text and a running
    /// dictation are protected as on any exit; its end starts the elevated copy.
    /// </summary>
    private void ExternalExitHandoff() => RequestExit();

    /// <summary>The started copy waits for this one to leave; the log says whether it is still there to take over.</summary>
    private void WakeHandoffArrivalWatcher(bool reached) =>
        _log.Log("handoff_arrival", new { reached, waiting = ElevatedLaunch.Running is not null });
}
