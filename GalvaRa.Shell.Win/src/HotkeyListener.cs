/*
 * Watches the user's keyboard, mouse clicks and foreground changes from a dedicated hook thread
 * and turns dictation-key gestures into signals for the shell. Each key goes first to key capture,
 * then to the tap observer and the classifier; anything meant for the shell is posted through the
 * dispatcher. Click and foreground events record when and where the user last acted, so each
 * toggle can carry how the current foreground window arrived. One timer compares heartbeats and
 * system input with hook activity and restarts the thread when the hooks look dead, and a second
 * timer retries a failed install. Starting, restarting and disposing all run under one lock.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The dictation key's low-level keyboard hook (plus the mouse and foreground hooks it reads the
/// user's gestures from), on a thread of its own. Decisions come from
/// <see cref="HotkeyEventClassifier"/>; signals reach the shell through the dispatcher, never
/// inline. Silent or failed hooks are reinstalled on the <see cref="HotkeyHookRestart"/> budget
/// and reported as <see cref="HotkeyHookNotice"/>s.
/// </summary>
internal sealed class HotkeyListener : ITrayDictationRequests, IDisposable
{
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207;
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003, EVENT_SYSTEM_MOVESIZEEND = 0x000B;
    /// <summary>
    /// A foreground change within 500 ms of a click or key is credited to that gesture.
    /// </summary>
    private static readonly TimeSpan ArrivalWindow = TimeSpan.FromMilliseconds(500);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        internal int X;
        internal int Y;
    }

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT point);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    private readonly IHotkeyNativeApi _native;
    private readonly IHotkeySignalDispatcher _dispatcher;
    private readonly IForegroundProbe _probe;
    private readonly Func<DictationHotkey> _selected;
    private readonly Action<string, object?> _log;
    private readonly HotkeyEventClassifier _classifier;
    private readonly HotkeyCapture _capture;
    private readonly HotkeyHookLiveness _liveness = new((uint)Environment.TickCount);
    private readonly HotkeyHookRestart _restart = new();
    /// <summary>
    /// The hook callbacks are kept in fields, so the delegates handed to native code stay reachable
    /// for as long as the hooks may call them.
    /// </summary>
    private readonly NativeMethods.LowLevelKeyboardProc _keyboardProc;
    private readonly NativeMethods.LowLevelKeyboardProc _mouseProc;
    private readonly ForegroundEventProc _foregroundProc;
    private readonly System.Threading.Timer _check;
    private readonly System.Threading.Timer _retry;
    /// <summary>
    /// _lifecycle guards the thread, the stop event and the disposed flag. _foregroundSync guards
    /// the foreground time, root and arrival, which the hook thread writes and which toggles and
    /// RefineDiagnosticClick read.
    /// </summary>
    private readonly object _lifecycle = new();
    private readonly object _foregroundSync = new();
    private readonly uint _ownProcess = (uint)Environment.ProcessId;
    private readonly bool _testInput = DeveloperTestInput.Enabled;

    private Thread? _thread;
    private ManualResetEvent? _stop;
    private nint _keyboardHook;
    private bool _disposed;
    /// <summary>
    /// _heartbeatOwed is true while a posted heartbeat has not yet run on the pump.
    /// _heartbeatVersion is the pump's version seen when that heartbeat was posted.
    /// </summary>
    private bool _heartbeatOwed;
    private long _heartbeatVersion;

    // Gesture facts, written on the hook thread.
    private long _lastKeyAt;
    private bool _lastKeyAlt;
    /// <summary>
    /// _lastKeyAt and _lastClickAt are Stopwatch timestamps that stay zero until the first physical
    /// key or click. Other threads read them through Volatile.
    /// </summary>
    private long _lastClickAt;
    private bool _lastClickOwn;
    private bool _lastInputOnShell;
    private long _foregroundSince;
    private long _foregroundRoot;
    private long _arrivalClick;
    /// <summary>
    /// Stays unknown until the first foreground event. _arrivalClick is the click timestamp the
    /// current arrival was credited to, or zero.
    /// </summary>
    private ForegroundArrival _arrival = ForegroundArrival.unknown;
    private long _diagnosticInputAt;

    internal HotkeyListener(
        IHotkeySignalDispatcher dispatcher,
        Func<DictationHotkey> selectedHotkey,
        Func<DictationCancelSignal?> tryReservePhysicalCancel,
        IForegroundProbe probe,
        Action<string, object?> log,
        Func<bool>? offerOpen = null,
        IHotkeyNativeApi? native = null)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _selected = selectedHotkey ?? throw new ArgumentNullException(nameof(selectedHotkey));
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _native = native ?? new WindowsHotkeyNativeApi();
        _classifier = new HotkeyEventClassifier(tryReservePhysicalCancel, selectedHotkey, offerOpen);
        // Captured keys are reported through the dispatcher's Post, not inline on the hook thread.
        _capture = new HotkeyCapture(dispatcher.Post);
        _keyboardProc = OnKeyboard;
        _mouseProc = OnMouse;
        _foregroundProc = OnForegroundEvent;
        // Created with no due time, so this timer only fires after Run schedules a retry.
        _retry = new System.Threading.Timer(_ => RestartNow());
        lock (_lifecycle) StartThread();
        // The liveness check runs on a thread-pool timer every CheckInterval, first after one full
        // interval.
        _check = new System.Threading.Timer(_ => Check(), null, HotkeyHookLiveness.CheckInterval, HotkeyHookLiveness.CheckInterval);
    }

    /// <summary>A press of the dictation key: the signal captured in the hook, and its latency trace.</summary>
    internal event Action<HotkeyToggleSignal, IDictationLatencyTrace>? ToggleRequested;

    /// <summary>Escape with a reserved cancel; the string says where it came from.</summary>
    internal event Action<DictationCancelSignal, string>? CancelRequested;

    internal event Action<HotkeyHookNotice>? HookNotice;

    /// <summary>Ctrl+Alt+C: copy the text still waiting to be placed.</summary>
    internal event Action? CopyPendingRequested;

    /// <summary>Escape while an offer is open.</summary>
    internal event Action? DismissOfferRequested;

    /// <summary>Another window came forward or a window finished moving; raised on the hook thread.</summary>
    internal event Action? ForegroundMoved;

    /// <summary>A physical click: x, y, root window and its process; raised on the hook thread.</summary>
    internal event Action<int, int, long, int>? WindowClicked;

    /// <summary>Stopwatch time of the last physical click.</summary>
    internal long DiagnosticInputAt => Volatile.Read(ref _diagnosticInputAt);

    /// <summary>Swallows and reports keys to <paramref name="onKey"/> until the handle is disposed.</summary>
    internal IDisposable BeginKeyCapture(Action<HotkeyCaptureKey> onKey) => _capture.Begin(onKey);

    /// <summary>
    /// A click's hit test, read later off the hook thread. A foreground change credited to that
    /// click is not the click's doing when the click landed on another window.
    /// </summary>
    internal void RefineDiagnosticClick(long clickMouse, long root, int? hit)
    {
        lock (_foregroundSync)
        {
            // Ignored when the hit test is unknown, when there was no click, or when the current
            // arrival belongs to a different click, which means a later foreground change has
            // already replaced the record.
            if (hit is null || clickMouse == 0 || _arrivalClick != clickMouse) return;
            if (root != _foregroundRoot) _arrival = ForegroundArrival.programmatic;
        }
    }

    /// <summary>A toggle from outside the keyboard (developer test input).</summary>
    internal void RequestDeveloperToggle()
    {
        // Only this entry throws after disposal; the capsule and menu requests still post their
        // toggle.
        ObjectDisposedException.ThrowIf(_disposed, this);
        RaiseToggle(Stopwatch.GetTimestamp());
    }

    public void RequestCapsuleToggle() => RaiseToggle(Stopwatch.GetTimestamp());

    /// <summary>The menu's stop travels the same toggle edge as a key press.</summary>
    public void RequestStopFromMenu() => RaiseToggle(Stopwatch.GetTimestamp());

    /// <summary>Tears the hooks down and installs them again on a fresh thread.</summary>
    public void RestartNow()
    {
        lock (_lifecycle)
        {
            if (_disposed) return;
            // Press and capture state are cleared while no hook thread is running, so the new
            // hooks start without keys remembered from the old ones.
            StopThread();
            _classifier.ForgetPresses();
            _capture.Forget();
            StartThread();
        }
    }

    public void Dispose()
    {
        lock (_lifecycle)
        {
            if (_disposed) return;
            // _disposed is set and both timers are disposed inside the lock. A check or retry that
            // calls RestartNow afterwards therefore finds _disposed and returns.
            _disposed = true;
            _check.Dispose();
            _retry.Dispose();
            StopThread();
        }
    }

    private void StartThread()
    {
        // Each thread gets its own stop event, captured by the lambda, so a stopped thread keeps
        // waiting on its own event even after _stop points to a new one.
        var stop = new ManualResetEvent(false);
        _stop = stop;
        // A fresh pump owes no heartbeat, so the next check does not blame it for the old pump's
        // silence.
        _heartbeatOwed = false;
        _thread = new Thread(() => Run(stop))
        {
            IsBackground = true,
            Name = "Dictation key hook",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    private void StopThread()
    {
        _stop?.Set();
        // A hung hook thread is abandoned with its stop handle; Windows drops its hooks on its own.
        if (_thread?.Join(TimeSpan.FromSeconds(2)) != false) _stop?.Dispose();
        _thread = null;
        _stop = null;
    }

    private void Run(ManualResetEvent stop)
    {
        uint now = (uint)Environment.TickCount;
        _native.PrepareMessageQueue();
        _restart.Started(now);
        nint keyboard = _native.Install(_keyboardProc);
        // On failure the thread ends at once. The retry timer then calls RestartNow after the
        // delay HotkeyHookRestart gives for this failure.
        if (keyboard == 0)
        {
            _log("hotkey_hook_failed", new { error = _native.LastError });
            Publish(_restart.Failed(now));
            _retry.Change(_restart.NextDelay(now), Timeout.InfiniteTimeSpan);
            return;
        }

        _keyboardHook = keyboard;
        // The mouse and foreground hooks are optional. A native API without those interfaces
        // leaves their handles at zero.
        var mouseApi = _native as IHotkeyMouseHookNativeApi;
        var foregroundApi = _native as IHotkeyForegroundEventNativeApi;
        nint mouse = mouseApi?.InstallMouse(_mouseProc) ?? 0;
        nint foreground = foregroundApi?.InstallForegroundEvent(_foregroundProc) ?? 0;
        // Liveness is counted from the moment of install.
        _liveness.Touch(now);
        try
        {
            // Success is published through the Ready callback handed to the message loop, not at
            // install time.
            void Ready() => Publish(_restart.Succeeded());
            // The loop blocks until stop is set. The finally then removes the hooks on the same
            // thread that installed them.
            if (_native is IHotkeyHeartbeatNativeApi heartbeat)
                heartbeat.RunMessageLoop(stop, Ready, heartbeat.CreateHeartbeatPump());
            else
                _native.RunMessageLoop(stop, Ready);
        }
        finally
        {
            foregroundApi?.UninstallForegroundEvent(foreground);
            _native.Uninstall(mouse);
            _native.Uninstall(keyboard);
        }
    }

    private void Publish(HotkeyHookNotice notice)
    {
        // None is neither logged nor posted.
        if (notice == HotkeyHookNotice.None) return;
        _log("hotkey_hook_notice", new { notice = notice.ToString() });
        _dispatcher.Post(() => HookNotice?.Invoke(notice));
    }

    /// <summary>
    /// Every 15 s: a pump that left the last heartbeat unanswered, or input the system saw and the
    /// hooks did not, means the hooks are gone.
    /// </summary>
    private void Check()
    {
        try
        {
            uint now = (uint)Environment.TickCount;
            if (_native is IHotkeyHeartbeatNativeApi heartbeat)
            {
                // If the heartbeat is still owed from the previous check and the pump's version is
                // unchanged, the pump has not run a posted callback for a whole interval.
                if (Volatile.Read(ref _heartbeatOwed) && heartbeat.HeartbeatVersion == _heartbeatVersion)
                {
                    _log("hotkey_pump_silent", null);
                    Publish(_restart.Died(now));
                    RestartNow();
                    return;
                }

                _heartbeatVersion = heartbeat.HeartbeatVersion;
                Volatile.Write(ref _heartbeatOwed, true);
                // When posting fails nothing is owed, so a failed post alone never triggers a
                // restart.
                if (!heartbeat.TryPostHeartbeat(() => Volatile.Write(ref _heartbeatOwed, false)))
                    Volatile.Write(ref _heartbeatOwed, false);
            }

            // Input that the system recorded while the hooks stayed quiet means the hooks have
            // died. The elevated-foreground flag is passed so the liveness check can take into
            // account input the hooks could not see.
            if (UserInputClock.TryLastInputTick(out uint lastInput) && _liveness.Check(lastInput, ForegroundIsElevated()))
            {
                var (keyboard, mouse) = _liveness.Quiet(now);
                _log("hotkey_hook_silent", new { keyboardQuietS = keyboard, mouseQuietS = mouse });
                Publish(_restart.Died(now));
                RestartNow();
            }
            else if (_liveness.SeenAgain() is { } seconds)
            {
                _log("hotkey_hook_seen_again", new { silentS = seconds });
            }
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            _log("hotkey_check_error", new { error = exception.GetType().Name });
        }
    }

    /// <summary>
    /// Returning 1 swallows the key. If handling throws, the exception is logged and the key passes
    /// on as if it had not been handled.
    /// </summary>
    private nint OnKeyboard(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            try
            {
                if (HandleKey((int)wParam, lParam)) return 1;
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                _log("hotkey_hook_error", new { error = exception.GetType().Name });
            }
        }

        return _native.CallNext(_keyboardHook, code, wParam, lParam);
    }

    /// <summary>True swallows the event.</summary>
    private bool HandleKey(int message, nint lParam)
    {
        // KBDLLHOOKSTRUCT: vkCode, scanCode, flags, time, dwExtraInfo.
        uint vk = (uint)Marshal.ReadInt32(lParam);
        // dwExtraInfo sits at offset 16 on both 32- and 64-bit layouts, after four 4-byte fields.
        uint scan = (uint)Marshal.ReadInt32(lParam, 4);
        uint flags = (uint)Marshal.ReadInt32(lParam, 8);
        uint time = (uint)Marshal.ReadInt32(lParam, 12);
        nuint extra = (nuint)Marshal.ReadIntPtr(lParam, 16);
        // Any key, physical or injected, counts as proof that the keyboard hook is alive.
        _liveness.TouchKeyboard(time);
        var input = new HotkeyEventSnapshot(vk, message, flags, extra,
            _native.IsKeyDown(VK_CONTROL), _native.IsKeyDown(VK_MENU), _native.IsKeyDown(VK_SHIFT),
            _native.IsKeyDown(VK_LWIN) || _native.IsKeyDown(VK_RWIN), _classifier.IsHeld(vk), scan, time);
        bool physical = DeveloperTestInput.Accepted(input.IsInjected, extra, _testInput);
        // An injected key the developer test input accepts counts as the user's own from here on.
        if (physical && input.IsInjected) input = input with { Flags = flags & ~0x12u };
        long now = Stopwatch.GetTimestamp();
        // This is read before the key updates _lastKeyAt, so priorInput is the latest gesture
        // before this one.
        long priorInput = Math.Max(Volatile.Read(ref _lastKeyAt), Volatile.Read(ref _lastClickAt));
        if (physical)
        {
            Volatile.Write(ref _lastKeyAt, now);
            _lastKeyAlt = input.AltDown || vk is VK_MENU or 0xA4 or 0xA5;
        }

        // Key capture sees every key first; a captured key is swallowed and goes nowhere else.
        if (_capture.Observe(vk, scan, flags, input.IsDown, input.IsUp, physical, ForegroundIsOurs)) return true;

        DictationHotkey selected = _selected();
        // Tap hotkeys are watched by their own observer, using the low byte of the selected hotkey
        // value. This runs alongside the classifier below, not instead of it, and only for
        // physical keys.
        if (physical && HotkeyCatalog.IsTap(selected)
            && _classifier.Tap.Observe(input, (uint)selected & 0xFF) == HotkeySignal.TogglePressed)
        {
            RaiseToggle(now, priorInput);
        }

        // Keys the classifier does not need pass through, after updating its held-key state and
        // whether the input landed on the shell.
        if (!_classifier.NeedsClassify(vk, flags))
        {
            if (physical) _classifier.Observe(vk, input.IsDown, input.IsUp);
            if (physical) _lastInputOnShell = ForegroundIsOurs();
            return false;
        }

        HotkeyDecision decision = _classifier.Classify(input);
        switch (decision.Signal)
        {
            case HotkeySignal.TogglePressed:
                RaiseToggle(now, priorInput);
                break;
            // A cancel decision without a reserved signal raises nothing, though the decision may
            // still swallow the key.
            case HotkeySignal.CancelRequested when decision.CancelSignal is { } cancel:
                _dispatcher.Post(() => CancelRequested?.Invoke(cancel, "esc"));
                break;
            case HotkeySignal.CopyPending:
                _dispatcher.Post(() => CopyPendingRequested?.Invoke());
                break;
            case HotkeySignal.DismissOffer:
                _dispatcher.Post(() => DismissOfferRequested?.Invoke());
                break;
        }

        // Only physical keys that reach other windows update _lastInputOnShell.
        if (physical && !decision.Swallow) _lastInputOnShell = ForegroundIsOurs();
        return decision.Swallow;
    }

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            try
            {
                // MSLLHOOKSTRUCT: pt, mouseData, flags, time, dwExtraInfo.
                uint flags = (uint)Marshal.ReadInt32(lParam, 12);
                // Any mouse event, injected or not, marks the mouse hook alive.
                _liveness.TouchMouse((uint)Marshal.ReadInt32(lParam, 16));
                // LLMHF_INJECTED and LLMHF_LOWER_IL_INJECTED: not the user's hand.
                if ((flags & 0x03) == 0 && (int)wParam is WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN)
                    Clicked(Marshal.ReadInt32(lParam), Marshal.ReadInt32(lParam, 4));
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                _log("hotkey_hook_error", new { error = exception.GetType().Name, mouse = true });
            }
        }

        return _native.CallNext(0, code, wParam, lParam);
    }

    private void Clicked(int x, int y)
    {
        long at = Stopwatch.GetTimestamp();
        // Any physical click spoils a tap in progress.
        _classifier.Tap.Spoil();
        nint window = WindowFromPoint(new POINT { X = x, Y = y });
        long root = 0;
        int processId = 0;
        // When RootOf is available, the click is credited to its root window and that window's
        // process. Otherwise the window under the point and its owner process are used.
        if (_native is IHotkeyForegroundEventNativeApi roots && window != 0)
        {
            SelectionWindowStamp stamp = roots.RootOf(window);
            root = stamp.RootWindow;
            processId = stamp.ProcessId;
        }
        else if (window != 0)
        {
            root = window;
            GetWindowThreadProcessId(window, out uint owner);
            processId = (int)owner;
        }

        _lastClickOwn = processId == (int)_ownProcess;
        _lastInputOnShell = _lastClickOwn;
        Volatile.Write(ref _lastClickAt, at);
        Volatile.Write(ref _diagnosticInputAt, at);
        // Raised synchronously on the hook thread, not through the dispatcher.
        WindowClicked?.Invoke(x, y, root, processId);
    }

    private void OnForegroundEvent(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint eventThread, uint eventTime)
    {
        // OBJID_WINDOW only: caret and client objects raise the same events.
        if (idObject != 0) return;
        try
        {
            if (eventType == EVENT_SYSTEM_FOREGROUND)
            {
                long now = Stopwatch.GetTimestamp();
                // Without RootOf, the raw window handle is stored as the root.
                long root = _native is IHotkeyForegroundEventNativeApi roots ? roots.RootOf(hwnd).RootWindow : hwnd;
                lock (_foregroundSync)
                {
                    // Time, root and arrival are written together under the lock, so a toggle
                    // never reads a half-updated set.
                    _foregroundSince = now;
                    _foregroundRoot = root;
                    (_arrival, _arrivalClick) = Arrival(now);
                }
            }

            // A move-size end also raises ForegroundMoved, but only a real foreground change
            // updates the arrival record.
            if (eventType is EVENT_SYSTEM_FOREGROUND or EVENT_SYSTEM_MOVESIZEEND) ForegroundMoved?.Invoke();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            _log("hotkey_hook_error", new { error = exception.GetType().Name, foreground = true });
        }
    }

    /// <summary>The gesture within half a second before the foreground changed, if any.</summary>
    private (ForegroundArrival Arrival, long Click) Arrival(long now)
    {
        long key = Volatile.Read(ref _lastKeyAt);
        long click = Volatile.Read(ref _lastClickAt);
        bool Recent(long at) => at > 0 && Stopwatch.GetElapsedTime(at, now) <= ArrivalWindow;
        // A recent click wins over a key pressed at the same time or earlier. For example, a key
        // 300 ms and a click 100 ms before the change give a click arrival. A key 100 ms and a
        // click 300 ms before give keyboard or alt_tab. Neither within 500 ms gives programmatic.
        if (Recent(click) && click >= key)
            return (_lastClickOwn ? ForegroundArrival.click_shell : ForegroundArrival.click_desktop, click);
        if (Recent(key))
            return (_lastKeyAlt ? ForegroundArrival.alt_tab : ForegroundArrival.keyboard, 0);
        return (ForegroundArrival.programmatic, 0);
    }

    /// <summary>
    /// Used by toggles that do not come from a key, so prior input is simply the latest physical
    /// key or click.
    /// </summary>
    private void RaiseToggle(long hookTimestamp) =>
        RaiseToggle(hookTimestamp, Math.Max(Volatile.Read(ref _lastKeyAt), Volatile.Read(ref _lastClickAt)));

    /// <summary>Everything about the target is read here, at the gesture, not later on the dispatcher.</summary>
    private void RaiseToggle(long hookTimestamp, long priorInput)
    {
        ForegroundTarget target = default;
        try
        {
            // If the probe throws, the default target is sent and the toggle still goes out.
            target = _probe.Current();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            _log("hotkey_probe_error", new { error = exception.GetType().Name });
        }

        long since;
        ForegroundArrival arrival;
        lock (_foregroundSync)
        {
            since = _foregroundSince;
            arrival = _arrival;
        }

        // A zero since means no foreground event has been recorded yet and is reported as an
        // unknown age. Programmatic or unknown arrivals count as not user-initiated.
        var signal = new HotkeyToggleSignal(Guid.NewGuid(), hookTimestamp)
        {
            CapturedTarget = target,
            NativeFocusReason = NativeFocusCaptureReason.StoreUnavailable,
            LastPhysicalInput = priorInput,
            ForegroundSince = since,
            ForegroundAgeUnknown = since == 0 ? "no_foreground_event" : null,
            ForegroundArrival = arrival,
            ForegroundUserInitiated = arrival is not (ForegroundArrival.programmatic or ForegroundArrival.unknown),
            LastInputOnShell = _lastInputOnShell,
            LastForegroundVisible = !target.IsEmpty && IsWindowVisible(target.WindowHandle),
            LastForegroundSameProgram = !target.IsEmpty && target.ProcessId == _ownProcess,
        };
        var trace = new DictationLatencyTrace(signal.CorrelationId);
        // The trace starts at the hook's timestamp, so the measured latency includes the hop
        // through the dispatcher.
        trace.TryMark(DictationLatencyStage.PhysicalHook, hookTimestamp);
        _dispatcher.Post(() => ToggleRequested?.Invoke(signal, trace));
    }

    private bool ForegroundIsOurs()
    {
        nint foreground = GetForegroundWindow();
        return foreground != 0 && GetWindowThreadProcessId(foreground, out uint owner) != 0 && owner == _ownProcess;
    }

    /// <summary>
    /// Low-level hooks do not see input meant for an elevated window while this process is not
    /// elevated; such silence is not a dead hook.
    /// </summary>
    private bool ForegroundIsElevated()
    {
        // When this process is itself privileged, no silence is excused, so false is returned.
        if (Environment.IsPrivilegedProcess) return false;
        nint foreground = GetForegroundWindow();
        // No foreground window, an owner that cannot be read, or this process itself never counts
        // as elevated here.
        if (foreground == 0 || GetWindowThreadProcessId(foreground, out uint owner) == 0 || owner == _ownProcess) return false;
        // A token this process may not even query belongs to a higher integrity level.
        nint process = OpenProcess(0x1000, false, owner);
        // Failing to open the process or its token is taken as elevated.
        if (process == 0) return true;
        try
        {
            if (!OpenProcessToken(process, 0x0008, out nint token)) return true;
            try
            {
                // A failed query counts as not elevated; a successful one returns the elevation
                // flag the token reports.
                return GetTokenInformation(token, 20, out int elevated, sizeof(int), out _) && elevated != 0;
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("advapi32.dll")]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll")]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returned);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
