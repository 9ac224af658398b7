namespace GalvaRa.Shell.Win;

/// <summary>What the desktop's exit commands need from the tray, as callbacks.</summary>
/// <param name="RestartElevated">Hands the tray's exit over to an elevated copy; false when the handoff did not begin.</param>
/// <param name="ApplyOnExit">Ends the tray so the downloaded update applies at this level.</param>
/// <param name="Post">Runs an action on the tray's thread; false when the tray is gone.</param>
/// <param name="WakeArrivalWatcher">Wakes the watcher that waits for the new copy; true when one was started.</param>
/// <param name="DismissUpdate">Lets the updater settle before exit; false when the update cannot apply now.</param>
internal sealed record DesktopExitHooks(
    Func<bool> UpdaterPresent,
    Func<bool> MicrophoneMenuPresent,
    Func<bool> TermJournalPresent,
    Func<bool> BenchAutoSave,
    Func<bool> HoldsRecoverable,
    Func<bool> CanElevate,
    Func<bool> RestartElevated,
    Action<UpdateOnExit> ApplyOnExit,
    Func<bool> PreparingDictation,
    Func<Action, bool> Post,
    Action<string, object?> Log,
    Func<string> HandoffLabel,
    Action<bool> WakeArrivalWatcher,
    Func<Task<bool>> DismissUpdate);

/// <summary>
/// The desktop's "install and restart" and "restart as administrator": both end this process, so
/// both refuse while a dictation is being prepared. An elevated restart is held as pending until
/// the tray's own exit asks for it (StartPendingRestart); a refused prompt keeps the tray running.
/// </summary>
internal sealed class DesktopExitRequests
{
    private const string Busy = "Dikte hazırlanıyor; bitince yeniden dene.";
    private readonly DesktopExitHooks _hooks;
    private Action<string>? _restartSay;

    internal DesktopExitRequests(DesktopExitHooks hooks) => _hooks = hooks ?? throw new ArgumentNullException(nameof(hooks));

    /// <summary>Posts onto the anchor's thread while the anchor lives.</summary>
    internal static Func<Action, bool> PostTo(Control anchor) => action =>
    {
        if (anchor.IsDisposed || !anchor.IsHandleCreated) return false;
        try
        {
            anchor.BeginInvoke(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    };

    internal string RequestInstall(Action<string> say)
    {
        if (!_hooks.UpdaterPresent()) return "Bu kopya kendini güncellemez.";
        if (_hooks.PreparingDictation()) return Busy;
        _hooks.Log("update_install_requested", new { source = "desktop" });
        _hooks.DismissUpdate().ContinueWith(settled =>
        {
            var ready = settled.IsCompletedSuccessfully && settled.Result;
            _hooks.Post(() =>
            {
                if (ready && !_hooks.PreparingDictation()) _hooks.ApplyOnExit(UpdateOnExit.ApplyAndRestart);
                else say("Güncelleme şu an kurulamadı; çıkışta yeniden denenecek.");
            });
        }, TaskScheduler.Default);
        return "Güncelleme kuruluyor; KarıncaAI kapanıp yeniden açılacak.";
    }

    internal string RequestRestart(Action<string> say)
    {
        if (!_hooks.CanElevate()) return "Yönetici izni şu an istenemiyor.";
        if (_hooks.PreparingDictation()) return Busy;
        _restartSay = say;
        _hooks.Log("restart_elevated_requested", new
        {
            handoff = _hooks.HandoffLabel(),
            updater = _hooks.UpdaterPresent(),
            microphones = _hooks.MicrophoneMenuPresent(),
            termJournal = _hooks.TermJournalPresent(),
            benchAutoSave = _hooks.BenchAutoSave(),
            recoverable = _hooks.HoldsRecoverable(),
        });
        if (_hooks.RestartElevated()) return "";
        _restartSay = null;
        return "Yönetici izniyle yeniden açılamadı; KarıncaAI açık kaldı.";
    }

    /// <summary>
    /// Called by the tray's exit just before it ends: starts the elevated copy a restart request
    /// left pending. False keeps the tray running (the prompt was refused or the start failed).
    /// An update applied at this exit restarts the program itself, so no second copy is started.
    /// </summary>
    internal bool StartPendingRestart(UpdateOnExit update)
    {
        var say = _restartSay;
        if (say is null) return true;
        _restartSay = null;
        if (update == UpdateOnExit.ApplyAndRestart && _hooks.UpdaterPresent())
        {
            _hooks.Log("restart_elevated", new { result = "update_restarts" });
            return true;
        }
        var outcome = ElevatedLaunch.TryRelaunch([]);
        _hooks.Log("restart_elevated", new { result = outcome.ToString(), handoff = _hooks.HandoffLabel() });
        _hooks.WakeArrivalWatcher(outcome == ElevatedLaunchOutcome.Started);
        if (outcome == ElevatedLaunchOutcome.Started) return true;
        say(outcome == ElevatedLaunchOutcome.Declined
            ? "Windows onayı verilmedi; KarıncaAI açık kaldı."
            : "Yönetici izniyle açılamadı; KarıncaAI açık kaldı.");
        return false;
    }
}
