using System;
using System.Diagnostics;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using GalvaRa.AsrProductProtocol;
using System.Linq;
using GalvaRa.Core;
using GalvaRa.Text;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace GalvaRa.Shell.Win;

public sealed partial class TrayContext : Forms.ApplicationContext
{
    private readonly JsonlLogger _log;
    private MemorySnapshot _memory;
    private IdleHeapCompaction _heapCompaction;
    private UiStallWatchdog _stallWatchdog;
    // The dictation domain half of "stalls happen, but a
    // user running a real sentence sees no sign". Re-examined on the same
    // 15-minute cadence `_stallWatchdog` uses.
    private DictationStallState _stallDictation;
    private readonly IProductionAsrStatusSource _asrStatus;
    private readonly ProductionAsrUserCommands _asrCommands;
    private readonly string _logRoot;
    private readonly IPendingPlacementStore _copySource;
    private readonly RecentDictationHistory _recentDictations;
    private readonly ForegroundTicket _foregroundTicket;
    private readonly OverlayTargetFeed _targetFeed;

    private TargetPickState _targetPicks;
    private Action<PickedWindow> _targetPickChanged;

    // The one standing UI-Automation subscription; opened in the
    // constructor off the UI thread, released by `Exit`.
    private Action _windowsMoved;
    private NativeFocusCollector _deliveryIntentCollector;

    private Microsoft.Win32.SessionSwitchEventHandler _sessionSwitch;

    // The menu's recent rows, removable from the overflow child; the one item the first-context rule rewrites.
    private Forms.ToolStripMenuItem _recentMenu;

    // Windows owns paste presentation. Activity, setup,
    // overlay acknowledgement, undo, and diary observe this value but never bypass it,
    // select text, retype, or choose a second paste method.
    private readonly AutoPastePreference _autoPaste;

    // The live-microphone expectation latched when the key goes down, so the finished
    // bubble knows whether the press said the microphone was on. Observation only; never read by
    // delivery.
    private int _lastPressMicrophoneLive;

    // The coordinator's hot path asks this instead of asking ASR.
    private readonly IAsrEngine _engine;
    private readonly TogglePreference _quickStart;
    private readonly TogglePreference _textJournal;
    // A form validates and writes the preference; it never constructs a journal of its own,
    // so the toggle and the writer cannot diverge.
    private readonly TextJournal _textJournalStore;
    private readonly string _labCaptureFolder;
    private TextJournal _termJournalStore;

    private readonly TogglePreference _runElevated;
    private readonly PastedFieldLearning _fieldLearning;

    private readonly TogglePreference _labAudio;

    private Forms.ToolStripMenuItem _retryAsrItem;
    private Forms.ToolStripMenuItem _sleepItem;
    private AppUpdater _updater;

    // The CudaComponentFetcher this very construction built,
    // so it can never differ from the one the tray controller observes.
    private CudaComponentFetcher _cudaFetcher;
    private volatile GalvaRa.Text.TermCorrectionService _termCorrection;
    private TogglePreference _updateCheck;
    private Forms.ToolStripMenuItem _updateItem;
    private Forms.ToolStripSeparator _updateSeparator;

    private readonly NoticeOnce _noticeOnce;

    // The one bubble sender.
    private readonly TrayNoteSender _notes;

    private readonly MicRecorderFactory _micRecorderFactory;
    private readonly ProductionOverlayRuntime _overlay;

    private readonly DictationCoordinator _coordinator;
    private readonly AsyncDictationTelemetryQueue _telemetryQueue;
    private readonly ProcessCriticalFailureRouter _criticalFailures;
    private readonly ICorrectionWorkflow _correctionWorkflow;
    private readonly IPersonalTermSettingsController _personalTermSettings;
    private readonly HotkeyListener _hotkey;

    // ---- The resting ant's taps ----
    private RestingCapsuleForm _resting;
    private Action _capsuleFinish;
    private Action _capsuleCancel;
    private Action _capsuleUndo;
    private Action _capsuleHome;
    private Action _capsuleExit;
    private Action _capsuleResting;
    private Action _capsuleStart;
    private Action _capsuleStop;
    private Action _capsuleMenuCancel;
    private readonly DictationStatistics _statistics;
    private KuralSayaci _ruleCounts;
    private KullaniciKuralPaketi _userRules;

    /// <summary>
    /// The daily self-updating rule pack's one worker.
    /// </summary>
    private KuralPaketiIndirici _ruleDownloader;

    private readonly Forms.NotifyIcon _tray;

    // E yüzeyi ile A disk hattı tray'in ortak alanlarına yayılmıştı; hepsi TrayFeedback altında toplanır.
    private readonly TrayFeedback _feedback;
    private readonly Forms.ContextMenuStrip _trayMenu;
    private readonly Forms.Form _anchor;

    // Cancel, Exit and ExitAndApplyUpdate release resources in the same
    // order through this plan.
    private readonly TrayResourceCleanupPlan _resourceCleanupPlan;

    // Sender-boundary latency reading. Repeats and busy presses
    // reset it to 0 ("no reading") so a later session can never inherit a stale stamp.
    private long _dictationStartRequestedTimestamp;

    private readonly DictationToggleBridge _toggleBridge;

    // The one trace the CoreAudio device-switch observer reports into.
    private IDictationLatencyTrace _activeLatencyTrace;

    /// <summary>
    /// The nonzero presses the Preparing / Restarting guards turned away,
    /// counted here rather than scraped from the coordinator's dispatch report: a press
    /// the guard turns away reaches no dispatch, so the report could never count it.
    /// </summary>
    private long _preparingPresses;
    private long _restartingPresses;

    // The live AnkaAI candidate being driven.
    private YeniHatKabukKoprusu _candidatePipeline;
    private bool _exitPromptOpen;
    private UpdateOnExit? _exitAfterDictation;

    private bool _exitItemFinishes;

    // At most one, while the window may exist; owns its own disposal (see ShowHome).
    private DictationHomeForm _homeForm;
    private readonly HotkeyPreference _hotkeyPreference;
    private readonly MicrophonePreference _microphonePreference;
    private readonly MicrophoneSnapshotReader _microphoneReader;

    // The microphone sentence check.
    private readonly MicrophoneCheckService _microphoneCheck;

    private bool _hotkeyLost;
    private Forms.ToolStripMenuItem _rebindHotkeyItem;

    // The ask's own handler (one hook -- see NativeFocusCollector.FocusRequested).
    private Action<int, int, long, int> _windowClicked;
    private readonly CanceledUndoFlow _undo;

    private Action<WindowsThemeSnapshot> _skinWatch;
    private UserPreferenceChangedEventHandler _skinContrast;

    // Arrived while Busy -> run after the current attempt.
    private DictationHotkey? _deferredHotkey;
    private bool _silenceGuardReported;
    private bool _termsStoreReported;

    private long _micPermissionOfferedAt;
    private int _micPermissionWatching;

    private RecentDictationRemoval _recentRemoval;
    private RemovedTerm _lastRemovedTerm;

    // The note the Terms/Corrections door shows when the records
    // are closed.
    internal const string TermsClosedNote =
        " Kelimelerim şu an kapalı; sayfanın altından açabilirsin.";

    private bool? _elevatedNow;

    private string _appControl;

    // While _coordinator.State is Preparing: when the first press of this session arrived. Null
    // while anything else is on screen.
    private long? _preparingSince;

    private DailyTermLearning _dailyTermLearning;

    private Forms.ToolStripMenuItem _microphoneMenu;

    private int _unexpectedErrorShown;

    /// <summary>
    /// Has the first-launch close-hint been shown? The registry value name it is stored under.
    /// </summary>
    internal const string CloseHintValueName = "CloseHintShown";

    private DesktopExitRequests _exitRequests;
    private bool _exitBegun;
    private bool _exitAskedAgain;

    private bool _elevationOffered;
    private bool _elevationOfferRelaunches;

    internal const string RecentAllLabel = "Tümü…";

    // The single "still preparing" answer every paste command gives -- the copy command reads it.
    internal const string CopyWaitsMessage = "Yazı hazırlanıyor; birazdan kopyalayabilirsin.";

    /// <summary>
    /// Publishes the day's rule counts. Called once from Program.Main.
    /// </summary>
    internal void AttachRuleCounts(KuralSayaci counts) =>
        _ruleCounts = counts;

    /// <summary>
    /// Attaches the bounded usage-learning source. Called once from Program.Main.
    /// </summary>
    internal void AttachUserRules(KullaniciKuralPaketi rules) =>
        _userRules = rules;

    /// <summary>
    /// True only while the correction workflow is a review launcher that reports it blocks
    /// dictation; any other workflow never blocks.
    /// </summary>
    private bool _qualityReviewOpen =>
        // The smart-sentence choice dialog belongs to a correction.
        _correctionWorkflow is ICorrectionReviewLauncher review && review.BlocksDictation;

    /// <summary>
    /// The nonzero presses the Preparing guard has turned away since launch, process-wide.
    /// </summary>
    internal long PreparingPresses => System.Threading.Interlocked.Read(in _preparingPresses);

    /// <summary>
    /// Forwards the startup timestamp so the spelling load can be measured from that origin.
    /// </summary>
    internal void SetStartupSpellingOrigin(long timestamp) => _startupSpelling.SetOrigin(timestamp);

    /// <summary>
    /// Read the same way as PreparingPresses, so a 64-bit count is never seen half-written.
    /// </summary>
    internal long RestartingPresses => System.Threading.Interlocked.Read(in _restartingPresses);
    private string ActiveHotkeyName => HotkeyPreference.DisplayName(CurrentHotkey);

    /// <summary>
    /// Falls back to CapsLock while no hotkey preference exists, so the tip and bubbles always have
    /// a key name to show.
    /// </summary>
    private DictationHotkey CurrentHotkey => _hotkeyPreference?.Current ?? DictationHotkey.CapsLock;

    private void RefreshIdleTip()
    {
        // During Listening and StoppingToFinal the tip belongs to the live session; an idle
        // refresh here would overwrite it mid-dictation.
        if (_coordinator.State is DictationState.Listening or DictationState.StoppingToFinal)
        {
            return;
        }

        // The idle tip carries the lost-hook state and the active key name, so it changes whenever
        // either one does.
        var baseTip = TrayNotificationPolicy.IdleTip(ReadyTrayText(), _hotkeyLost, ActiveHotkeyName);
        // Without an ASR status source only the base tip shows; otherwise the ASR state and its
        // text are combined with it.
        _tray.Text = _asrStatus is null
            ? baseTip
            : TrayNotificationPolicy.TrayTip(
                _asrStatus.Current.State,
                _hotkeyLost,
                baseTip,
                ProductionAsrPresentation.TrayText(_asrStatus.Current));
    }

    private void Say(DictationOverlayNoticeReason reason, string source)
    {
        // A failure while sending a note is logged and swallowed only when the policy calls it
        // ordinary; anything else still propagates.
        try { _notes.Say(reason, source); }
        catch (Exception exception) when (ProcessCriticalFailureCatchPolicy.IsOrdinary(exception, _criticalFailures))
        // One unrelated thrower must never be able to abort
        // the handler that called in. The tray note is best-effort by
        // definition — nobody reads it as state.
        {
            // The log entry records that the note was neither shown, queued nor suppressed, and
            // names the exception type.
            _log.Log("tray_note", new { reason = reason.ToString(), source, shown = false, queued = false, suppressed = false, error = exception.GetType().Name });
        }
    }

    /// <summary>
    /// True only when the resting capsule exists and its preference is on; the lost notice depends
    /// on this value.
    /// </summary>
    private bool RestingAntShown =>
        _resting is not null && RestingCapsulePreference.Read();

    /// <summary>
    /// Applies a hotkey hook notice: shows or hides the rebind item, refreshes the tray tip
    /// and posts the lost or back bubble.
    /// </summary>
    private void OnHookNotice(HotkeyHookNotice notice)
    {
        // Hook notices can still arrive after the anchor form is disposed at exit; touching the
        // menu or tray then would hit disposed controls.
        if (_anchor.IsDisposed)
        {
            return;
        }

        var lost = notice == HotkeyHookNotice.Lost;
        // Set before RefreshIdleTip so the tip it builds already reflects the new hook state.
        _hotkeyLost = lost;
        if (_rebindHotkeyItem is not null)
        {
            // The rebind item is visible only while the hook is lost; it can still be null if the
            // menu has not been built yet.
            _rebindHotkeyItem.Visible = lost;
        }

        RefreshIdleTip();
        if (lost)
        {
            // The notice source may return null to stay silent, in which case no bubble is posted.
            if (_hotkeyNotices.Lost(RestingAntShown) is { } lostNotice)
            {
                Notify(lostNotice, TrayNotificationReason.HotkeyLost);
            }
        }
        else if (_hotkeyNotices.Back(ActiveHotkeyName, _feedback.Withdraw(TrayNotificationReason.HotkeyLost)) is { } backNotice)
        {
            Notify(backNotice, TrayNotificationReason.HotkeyBack);
        }

        // An open desktop review shows hook status too, so it is told to refresh as well.
        if (_correctionWorkflow is IDesktopReviewLauncher review && review.DesktopShown)
        {
            review.StatusChanged();
        }
    }

    /// <summary>
    /// RestartNow runs on the thread pool so the UI thread is not held while the hook is torn down
    /// and set up again; the returned task is not awaited.
    /// </summary>
    private void RebindHotkey() => Task.Run(_hotkey.RestartNow);
}
