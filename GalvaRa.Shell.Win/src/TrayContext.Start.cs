/*
 * Builds the tray application context by wiring the coordinator, overlay, hotkey listener, tray
 * icon and menu, correction workflow and capsule commands to one another, mostly through delegates
 * and events that call back into TrayContext. Each native resource is registered with a
 * construction ledger as soon as it exists, so a failure part way through releases only what was
 * built. The finished context hands those releases to a cleanup plan, which ExitThreadCore and
 * Dispose run at most once through a shared lease. The ICanceledUndoHost members let the undo flow
 * reach the overlay, history, clipboard and toggle bridge.
 */
using System.Diagnostics;
using GalvaRa.Core;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The tray's construction: the parts Program.Main built come in, the rest is built here, every
/// native resource is owned by the construction ledger until the tray is complete, and Exit and
/// Dispose release them through one cleanup plan.
/// </summary>
public sealed partial class TrayContext : ICanceledUndoHost
{
    internal TrayContext(
        JsonlLogger log,
        AppPaths paths,
        ProcessCriticalFailureRouter criticalFailures,
        IAsrEngine engine,
        IProductionAsrStatusSource asrStatus,
        ProductionPlacementBundle placement,
        ForegroundTicket foregroundTicket,
        RecentDictationHistory recentDictations,
        AutoPastePreference autoPaste,
        TogglePreference quickStart,
        TogglePreference textJournal,
        TextJournal textJournalStore,
        TogglePreference runElevated,
        PastedFieldLearning fieldLearning,
        KabukMetinHattiKurulumu text,
        IPersonalTermSettingsController? personalTermSettings,
        ProductionOverlayRuntime overlay,
        IAudioCaptureSessionFactory capture,
        MicRecorderFactory micRecorderFactory,
        AppSettingsStore settings,
        string? labCaptureFolder)
    {
        // The base context's Dispose(true) goes to the ledger so that a failed construction
        // disposes the base as well.
        var resources = new TrayConstructionResources(() => base.Dispose(true));
        try
        {
            _log = log;
            _logRoot = paths.LogRoot;
            _criticalFailures = criticalFailures;
            _engine = engine;
            _asrStatus = asrStatus;
            // Key is read through a lambda, so ASR commands see the hotkey in force at each call,
            // including after a rebind.
            _asrCommands = new ProductionAsrUserCommands(asrStatus) { Key = () => CurrentHotkey };
            _copySource = placement.Pending;
            _foregroundTicket = foregroundTicket;
            _recentDictations = recentDictations;
            _autoPaste = autoPaste;
            _quickStart = quickStart;
            _textJournal = textJournal;
            _textJournalStore = textJournalStore;
            _runElevated = runElevated;
            _fieldLearning = fieldLearning;
            // Field learning saves by calling back into this context's LearnFromCorrection.
            _fieldLearning.Save = LearnFromCorrection;
            _personalTermSettings = personalTermSettings!;
            _labCaptureFolder = labCaptureFolder!;
            // Lab audio exists only when a capture folder was given; otherwise _labAudio and
            // _bench stay null. _bench reads the toggle through a lambda, so later changes to it
            // apply.
            _labAudio = labCaptureFolder is null ? null! : new TogglePreference(new RegistryToggleSettingStore("LabAudio"), false);
            _bench = labCaptureFolder is null ? null : new LabAudioCapture(labCaptureFolder, () => _labAudio.IsEnabled, log.Log);
            _noticeOnce = new NoticeOnce(new RegistryNoticeMemory(), log.Log);
            _statistics = new DictationStatistics(Path.Combine(
                AppPaths.ResolveSafeDescendant(paths.ProductRoot, DictationStatistics.FolderName), DictationStatistics.FileName));
            _hotkeyPreference = new HotkeyPreference(new RegistryHotkeySettingStore());

            _micRecorderFactory = micRecorderFactory;
            // Each disposable part goes to the ledger right after it is created, so a throw in any
            // later step still releases it.
            resources.OwnMicFactory(micRecorderFactory.Dispose);
            _anchor = new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, Text = "KarıncaAI" };
            // Reading Handle creates the anchor's native window now, on the constructing thread,
            // before the hotkey dispatcher, icon follower and stall watchdog receive the anchor.
            _ = _anchor.Handle;
            resources.OwnAnchor(_anchor.Dispose);

            _overlay = overlay;
            resources.OwnOverlay(overlay.Dispose);
            _notes = new TrayNoteSender(overlay, log.Log);
            // The as cast gives null when the selected text pipeline is another type;
            // OnStartObserved checks for null before marking candidate timing.
            _candidatePipeline = (text.Secilen as YeniHatKabukKoprusu)!;
            // This one buffer instance is passed both to the coordinator and to the correction
            // workflow built below.
            var corrections = new LastDictationCorrectionBuffer();
            _coordinator = new DictationCoordinator(capture, engine, text.Pipeline, placement.Placement, placement.Pending,
                DictationCoordinatorOptions.Production, criticalFailures, overlay.Metrics, corrections: corrections)
            {
                LabCapture = _bench,
                SpokenNumbers = text.SpokenNumbers,
                FinishTerms = text.FinishTerms,
                AlfabeLog = alfabe => _log.Log("alfabe", alfabe),
                KeepUnrecognized = (unrecognized, generation) => _recentDictations.AddUnrecognized(unrecognized, generation),
            };
            // Task.Run moves the async disposal off the UI synchronization context before blocking
            // on it, so its continuations never need the blocked thread.
            resources.OwnCoordinator(() => Task.Run(() => _coordinator.DisposeAsync().AsTask()).GetAwaiter().GetResult());
            _telemetryQueue = new AsyncDictationTelemetryQueue(log);
            resources.OwnTelemetry(() => Task.Run(() => _telemetryQueue.DisposeAsync().AsTask()).GetAwaiter().GetResult());
            _undo = new CanceledUndoFlow(this);
            // The lambda reads _undo at call time, and _undo is assigned just above, before any
            // event is wired.
            _coordinator.LeadText = (generation, cancellation) => _undo.LeadFor(generation, cancellation)!;
            _coordinator.CaptureStarting += DictationSounds.RecordingStarting;
            _coordinator.Updated += OnCoordinatorUpdated;
            _coordinator.CanceledTextReady += OnCanceledTextReady;
            _overlay.FirstRendered += OnOverlayFirstRendered;
            // The pending placement must also implement IOverlayPendingProjectionSource. If it
            // does not, the cast throws and the catch below releases everything built so far.
            _overlay.TryAttach(_coordinator, (IOverlayPendingProjectionSource)placement.Pending);

            _correctionWorkflow = new CorrectionWorkflow(corrections, new DpapiCorrectionVault(paths.QualityRoot),
                new CorrectionDialogService(new WinFormsCorrectionDialogModalHost(), enableTermLearning: true), personalTermSettings,
                new LocalCorrectionReviewLauncher(new LocalQualityReviewStore(paths.QualityRoot), log.Log), recentDictations, _writeRecentClipboard,
                historyLog: log.Log);
            _microphonePreference = new MicrophonePreference(settings,
                static () => new NAudioAudioEndpointSnapshotSource(), IsDictationPipelineBusy);
            _microphoneReader = new MicrophoneSnapshotReader(_microphonePreference.GetSnapshot, criticalFailures.Report);
            _microphoneCheck = new MicrophoneCheckService(micRecorderFactory.Create, IsCoordinatorBusy, criticalFailures.Report);

            _targetFeed = new OverlayTargetFeed(
                foregroundTicket.PeekForDisplay,
                new ForegroundSwitchClock(),
                new WindowsForegroundProbe(),
                target => OverlayTargetResolver.Resolve(target.WindowHandle, target.ProcessId, Environment.ProcessId),
                target => _overlay.TryShowTarget(target!),
                Marshal,
                target => OverlayTargetResolver.RawTitle(target.WindowHandle));
            // The last callback drops the latency trace that OnStartObserved stored under the same
            // correlation id.
            _toggleBridge = new DictationToggleBridge(_coordinator, _hotkeyToggleGate, foregroundTicket, criticalFailures,
                RecordForegroundTicket, log.Log,
                acknowledgement => _overlay.TryAcknowledgeStart(acknowledgement),
                (generation, at) => _overlay.TryAcknowledgeStop(generation, at),
                OnStartObserved,
                _ => ReportUnexpectedErrorOnce(),
                UndoOfferShowing,
                correlation => _latencyTraces.TryRemove(correlation, out _));

            // The cancel source reserves a physical cancel on the coordinator and yields null when
            // no reservation is made.
            _hotkey = new HotkeyListener(new ControlHotkeySignalDispatcher(_anchor), () => CurrentHotkey,
                () => _coordinator.TryReservePhysicalCancel(out var cancel) ? cancel : null,
                new WindowsForegroundProbe(), log.Log, UndoOfferShowing);
            resources.OwnHotkey(_hotkey.Dispose);
            _hotkey.ToggleRequested += OnToggleRequested;
            _hotkey.CancelRequested += OnCancelRequested;
            _hotkey.HookNotice += OnHookNotice;
            _hotkey.CopyPendingRequested += () => CopyLastDictationToClipboard("shortcut");
            _hotkey.DismissOfferRequested += DismissUndoOffer;
            _hotkey.ForegroundMoved += _targetFeed.OnForegroundMoved;

            _trayMenu = BuildTrayMenu();
            resources.OwnMenu(_trayMenu.Dispose);
            _tray = new NotifyIcon { ContextMenuStrip = _trayMenu, Text = "KarıncaAI" };
            var icon = new TrayIconFollower(_tray, _anchor);
            // OwnTray receives hiding and disposal as separate delegates, and the icon follower is
            // disposed together with the icon.
            resources.OwnTray(() => _tray.Visible = false, () => { icon.Dispose(); _tray.Dispose(); });
            _feedback = new TrayFeedback(_tray, _noticeOnce);
            _tray.MouseClick += (_, click) => HandleTrayMouseClick(click.Button);
            _tray.BalloonTipClicked += (_, _) => OpenForNotice(_feedback.OnScreen);
            _tray.BalloonTipClosed += (_, _) => _feedback.Closed();
            // The icon becomes visible only after all its handlers are attached.
            _tray.Visible = true;

            _asrStatus.StatusChanged += transition => Marshal(() => ApplyAsrStatus(transition));
            // Each handler on these events is kept in a field because ReleaseSubscriptions must
            // remove the very same delegate instances; a fresh lambda there would remove nothing.
            SystemEvents.SessionSwitch += _sessionSwitch = OnSessionSwitch;
            // The resting capsule exists only with an active overlay, so _resting is null
            // everywhere else.
            if (_overlay.IsActive)
            {
                _resting = new RestingCapsuleForm();
                _resting.UpdateResting(visible: true);
            }
            CapsuleCommands.FinishRequested += _capsuleFinish = () => _hotkey.RequestStopFromMenu();
            CapsuleCommands.StartRequested += _capsuleStart = () => _hotkey.RequestCapsuleToggle();
            CapsuleCommands.StopRequested += _capsuleStop = () => _hotkey.RequestStopFromMenu();
            CapsuleCommands.CancelRequested += _capsuleCancel = () => OnCapsuleCancel("capsule");
            CapsuleCommands.MenuCancelRequested += _capsuleMenuCancel = () => OnCapsuleCancel("menu");
            CapsuleCommands.UndoRequested += _capsuleUndo = OnCapsuleUndo;
            CapsuleCommands.OpenHomeRequested += _capsuleHome = OpenHome;
            CapsuleCommands.ExitRequested += _capsuleExit = () => RequestExit();
            CapsuleCommands.RestingToggleRequested += _capsuleResting = () =>
            {
                // Flips the stored preference, then refreshes the capsule; with no resting capsule
                // only the preference changes.
                RestingCapsulePreference.Write(!RestingCapsulePreference.Read());
                _resting?.UpdateResting(visible: true);
            };

            _stallDictation = new DictationStallState(_coordinator);
            _stallWatchdog = new UiStallWatchdog(_anchor, log.Log, _stallDictation.Sample);
            _memory = new MemorySnapshot(log.Log);
            _heapCompaction = new IdleHeapCompaction();

            // The plan gets the same releases the ledger owned. Subscription release is added to
            // the tray-hiding step, and the base dispose comes last.
            _resourceCleanupPlan = new TrayResourceCleanupPlan(
                _hotkey.Dispose,
                _overlay.Dispose,
                () => Task.Run(() => _coordinator.DisposeAsync().AsTask()).GetAwaiter().GetResult(),
                () => Task.Run(() => _telemetryQueue.DisposeAsync().AsTask()).GetAwaiter().GetResult(),
                _micRecorderFactory.Dispose,
                () => { _tray.Visible = false; ReleaseSubscriptions(); },
                _trayMenu.Dispose,
                () => { icon.Dispose(); _tray.Dispose(); },
                _anchor.Dispose,
                () => base.Dispose(true));
            // Reached only after every step above succeeded, so committing marks construction as
            // complete.
            resources.Commit();
        }
        catch (Exception failure)
        {
            // The ledger receives the failure, releases what it owns and throws, so no partly
            // built context leaves the constructor.
            resources.ThrowAfterCleanup(failure);
        }

        (_correctionWorkflow as IDesktopReviewLauncher)?.ConfigureDesktop(CreateDesktopActions());
        // From here on construction is complete, so these calls may use any part. ApplyAsrStatus
        // with the current status sets the tray's starting state without waiting for a
        // StatusChanged event.
        if (DeveloperSwitches.Enabled) StartDeveloperToggleListener(_hotkey);
        ApplyAsrStatus(_asrStatus.Current);
        LogReleaseLifetime();
        ReportTermsStoreOnce();
    }

    /// <summary>
    /// The menu is built once with fixed item positions, and Opening refreshes text, enablement and
    /// visibility every time it opens.
    /// </summary>
    private ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip();
        var dictate = new ToolStripMenuItem("Dikteyi başlat");
        // The click passes the coordinator state stored in Tag when the menu opened, so it acts on
        // the state the user saw.
        dictate.Click += (_, _) => TrayDictate(dictate.Tag);
        var cancel = new ToolStripMenuItem("Dikteden vazgeç", null, (_, _) => OnCapsuleCancel("menu")) { Visible = false };
        var correct = new ToolStripMenuItem("Son dikteyi düzelt", null, (_, _) => CorrectLastDictation());
        _recentMenu = new ToolStripMenuItem("Son dikteler");
        var copy = new ToolStripMenuItem("Yapıştırılamayan metni kopyala", null,
            (_, _) => CopyLastDictationToClipboard("menu"));
        _microphoneMenu = new ToolStripMenuItem("Mikrofon");
        // This disabled placeholder stays until DropDownOpening fills the real list
        // asynchronously.
        _microphoneMenu.DropDownItems.Add(new ToolStripMenuItem("Mikrofonlar listeleniyor…") { Enabled = false });
        _microphoneMenu.DropDownOpening += async (_, _) => await FillMicrophoneMenuAsync();
        _retryAsrItem = new ToolStripMenuItem("Yeniden dene", null, async (_, _) => await RetryAsrFromTrayAsync()) { Visible = false };
        _sleepItem = new ToolStripMenuItem("Uyut", null, async (_, _) => await ToggleSleepAsync()) { Visible = false };
        _rebindHotkeyItem = new ToolStripMenuItem("Dikte tuşunu yeniden bağla", null, (_, _) => RebindHotkey()) { Visible = false };
        // The update separator and item start unavailable, which also hides them, until Available
        // is set elsewhere.
        _updateSeparator = new ToolStripSeparator { Available = false };
        _updateItem = new ToolStripMenuItem("Kur ve yeniden başlat", null,
            (_, _) => RequestExit(UpdateOnExit.ApplyAndRestart)) { Available = false };
        menu.Items.AddRange(new ToolStripItem[]
        {
            dictate, cancel, correct, _recentMenu, copy, new ToolStripSeparator(),
            _microphoneMenu, _retryAsrItem, _sleepItem, _rebindHotkeyItem, new ToolStripSeparator(),
            new ToolStripMenuItem("Öneri ya da sorun bildir", null, (_, _) => ReportSuggestionOrProblem()),
            new ToolStripMenuItem("Güncellemeyi denetle", null, (_, _) => RequestUpdateCheckFromCommand()),
            _updateSeparator, _updateItem, new ToolStripSeparator(),
            new ToolStripMenuItem("Çıkış", null, (_, _) => RequestExit()),
        });
        menu.Opening += (_, _) =>
        {
            var state = _coordinator.State;
            var line = TrayNotificationPolicy.DictateLine(state, _hotkeyLost, ActiveHotkeyName);
            dictate.Text = line.Text;
            dictate.Enabled = line.Enabled;
            dictate.ShortcutKeyDisplayString = line.Key;
            dictate.Tag = state;
            cancel.Visible = line.CancelVisible;
            correct.Enabled = CorrectionTrayCommand.IsEnabled(_correctionWorkflow);
            // The copy item appears only while pending text exists. Its label is built from the
            // pending items and the current UTC time.
            copy.Visible = _copySource.Count > 0;
            copy.Text = TrayNotificationPolicy.RecoveryMenuText(_copySource.Items, DateTimeOffset.UtcNow);
            RefreshRecentDictationMenu();
        };
        return menu;
    }

    /// <summary>A press the bridge accepted: its trace is kept until the dictation ends.</summary>
    private void OnStartObserved(long physicalTimestamp, long acceptedTimestamp, IDictationLatencyTrace trace)
    {
        // Volatile writes publish the accepted timestamp and the microphone-live flag (1 or 0) to
        // readers on other threads.
        Volatile.Write(ref _dictationStartRequestedTimestamp, acceptedTimestamp);
        Volatile.Write(ref _lastPressMicrophoneLive, _micRecorderFactory.TryGetLiveLevel(out _) ? 1 : 0);
        // The trace stays in _latencyTraces until the toggle bridge's end callback removes it by
        // correlation id, while _activeLatencyTrace always holds the latest one.
        _latencyTraces[trace.CorrelationId] = trace;
        _activeLatencyTrace = trace;
        // A started dictation's trace is handed on to its text processing once Whisper completes.
        if (trace is not DictationLatencyTrace measured) return;
        measured.MarkDictationStarted();
        if (_candidatePipeline is not null) measured.MarkCandidateDictationStarted();
    }

    /// <summary>
    /// Removes the constructor's subscriptions with the stored delegates and disposes parts the
    /// ledger never owned. It runs inside the plan's tray-hiding step.
    /// </summary>
    private void ReleaseSubscriptions()
    {
        SystemEvents.SessionSwitch -= _sessionSwitch;
        CapsuleCommands.FinishRequested -= _capsuleFinish;
        CapsuleCommands.StartRequested -= _capsuleStart;
        CapsuleCommands.StopRequested -= _capsuleStop;
        CapsuleCommands.CancelRequested -= _capsuleCancel;
        CapsuleCommands.MenuCancelRequested -= _capsuleMenuCancel;
        CapsuleCommands.UndoRequested -= _capsuleUndo;
        CapsuleCommands.OpenHomeRequested -= _capsuleHome;
        CapsuleCommands.ExitRequested -= _capsuleExit;
        CapsuleCommands.RestingToggleRequested -= _capsuleResting;
        // _targetPicks and _resting may be null, so both are guarded.
        if (_targetPicks is not null) _targetPicks.Changed -= _targetPickChanged;
        _stallWatchdog.Dispose();
        _stallDictation.Dispose();
        _heapCompaction.Dispose();
        _targetFeed.Dispose();
        _resting?.Dispose();
    }

    /// <summary>Cancel, Exit and ExitAndApplyUpdate all release through the same plan, once.</summary>
    protected override void ExitThreadCore()
    {
        // TryBegin succeeds for only the first caller across this method and Dispose, so a later
        // call goes straight to the base.
        if (_resourceCleanupLease.TryBegin()) _resourceCleanupPlan.Run();
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        // The finalizer path only reaches the base. With disposing true the plan runs once and
        // disposes the base as its last step, so base.Dispose is not called again here.
        if (!disposing) base.Dispose(false);
        else if (_resourceCleanupLease.TryBegin()) _resourceCleanupPlan.Run();
    }

    bool ICanceledUndoHost.ShowNotice(DictationOverlayNoticeReason reason, long at) => _overlay.TryShowNotice(reason, at);

    bool ICanceledUndoHost.EndNotice(DictationOverlayNoticeReason reason) => _overlay.TryEndNotice(reason);

    void ICanceledUndoHost.QueueNotice(DictationOverlayNoticeReason reason, long at) => _overlay.TryQueueNotice(reason, at);

    void ICanceledUndoHost.AddCanceled(string text, Guid generation)
    {
        _recentDictations.AddCanceled(text, generation);
        RefreshRecentDictationMenu();
    }

    void ICanceledUndoHost.RemoveCanceled(Guid generation)
    {
        // The menu is refreshed only when a canceled entry was actually removed.
        if (_recentDictations.RemoveCanceled(generation)) RefreshRecentDictationMenu();
    }

    void ICanceledUndoHost.Log(string name, object data) => _log.Log(name, data);

    /// <summary>The undo's paste goes where the user is now, as a press would.</summary>
    HotkeyToggleSignal? ICanceledUndoHost.CaptureGesture() =>
        new HotkeyToggleSignal(Guid.NewGuid(), Stopwatch.GetTimestamp()) { CapturedTarget = new WindowsForegroundProbe().Current() };

    /// <summary>
    /// The paste gets a new latency trace keyed by the gesture's correlation id, not one kept in
    /// _latencyTraces.
    /// </summary>
    Task<bool> ICanceledUndoHost.PasteAsync(HotkeyToggleSignal gesture, string text) =>
        _toggleBridge.PasteCanceledAsync(gesture, text, new DictationLatencyTrace(gesture.CorrelationId));

    bool ICanceledUndoHost.DictationBusy => IsDictationPipelineBusy();

    bool ICanceledUndoHost.ExitPromptOpen => _exitPromptOpen;

    bool ICanceledUndoHost.WriteClipboard(string text) => _writeRecentClipboard(text);

    void ICanceledUndoHost.DismissGesture(Guid correlationId) => _foregroundTicket.Intent.DismissToggle(correlationId);
}
