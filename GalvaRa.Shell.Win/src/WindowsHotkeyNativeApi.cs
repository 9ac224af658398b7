/*
 * Implements the Win32 side of the dictation hotkey: global low-level keyboard and mouse hooks, an
 * out-of-context WinEvent hook, and the message loop of the thread that owns them. All those
 * callbacks arrive through that thread's message queue. So the thread prepares its queue, installs
 * the hooks, then stays in RunMessageLoop until the stop signal is set. Heartbeats are posted into
 * the same queue and are handed to the registered pump instead of being dispatched.
 */
using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The Win32 side of the dictation hooks: low-level keyboard and mouse hooks, the foreground
/// WinEvent hook and the hook thread's message loop with its heartbeat.
/// </summary>
internal sealed class WindowsHotkeyNativeApi :
    IHotkeyNativeApi, IHotkeyMouseHookNativeApi, IHotkeyHeartbeatNativeApi, IHotkeyForegroundEventNativeApi
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    private const uint WM_QUIT = 0x0012;
    private const uint WM_USER = 0x0400;
    private const uint WM_HEARTBEAT = 0x8000 + 0x4B1; // WM_APP range
    private const uint PM_NOREMOVE = 0;
    private const uint PM_REMOVE = 1;
    private const uint QS_ALLINPUT = 0x04FF;
    private const uint MWMO_INPUTAVAILABLE = 0x0004;
    private const uint INFINITE = 0xFFFFFFFF;
    private const uint GA_ROOT = 2;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// Same field order and sizes as the Win32 MSG structure that PeekMessageW fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        internal nint hwnd;
        internal uint message;
        internal nint wParam;
        internal nint lParam;
        internal uint time;
        internal int x;
        internal int y;
        internal uint private_;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, NativeMethods.LowLevelKeyboardProc proc, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, ForegroundEventProc proc,
        uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern bool PeekMessageW(out MSG msg, nint hwnd, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(in MSG msg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessageW(in MSG msg);

    [DllImport("user32.dll")]
    private static extern uint MsgWaitForMultipleObjectsEx(uint count, nint[] handles, uint milliseconds, uint wakeMask, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostThreadMessageW(uint threadId, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    private readonly HotkeyHeartbeat _heartbeat;

    internal WindowsHotkeyNativeApi()
    {
        // Heartbeats are posted as thread messages, so they carry no window handle and must be
        // picked out in the loop.
        _heartbeat = new HotkeyHeartbeat(thread => PostThreadMessageW(thread, WM_HEARTBEAT, 0, 0));
    }

    public int LastError { get; private set; }

    public long HeartbeatVersion => _heartbeat.Version;

    /// <summary>
    /// Peeking with PM_NOREMOVE forces the calling thread's message queue to exist, so thread
    /// messages posted to it can be delivered.
    /// </summary>
    public void PrepareMessageQueue() => PeekMessageW(out _, 0, WM_USER, WM_USER, PM_NOREMOVE);

    public nint Install(NativeMethods.LowLevelKeyboardProc callback) => Hook(WH_KEYBOARD_LL, callback);

    public nint InstallMouse(NativeMethods.LowLevelKeyboardProc callback) => Hook(WH_MOUSE_LL, callback);

    private nint Hook(int kind, NativeMethods.LowLevelKeyboardProc callback)
    {
        // Thread id 0 makes the hook global. The native side keeps only a pointer to the callback
        // delegate, so the caller must keep the delegate referenced while the hook is installed.
        nint hook = SetWindowsHookExW(kind, callback, GetModuleHandleW(null), 0);
        // The error is read at once, before another P/Invoke can overwrite it, and is reset to 0
        // on success.
        LastError = hook == 0 ? Marshal.GetLastPInvokeError() : 0;
        return hook;
    }

    public bool Uninstall(nint hookId) => hookId != 0 && UnhookWindowsHookEx(hookId);

    public nint CallNext(nint hookId, int nCode, nint wParam, nint lParam) => CallNextHookEx(hookId, nCode, wParam, lParam);

    /// <summary>
    /// A negative result means the high, key-down bit is set at the moment of the call.
    /// </summary>
    public bool IsKeyDown(int virtualKey) => NativeMethods.GetAsyncKeyState(virtualKey) < 0;

    /// <summary>
    /// The event range is inclusive, so every system event between foreground change and move-size
    /// end is delivered. Process and thread 0 mean all processes and threads.
    /// </summary>
    public nint InstallForegroundEvent(ForegroundEventProc callback) =>
        SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_MOVESIZEEND, 0, callback, 0, 0, WINEVENT_OUTOFCONTEXT);

    public bool UninstallForegroundEvent(nint hook) => hook != 0 && UnhookWinEvent(hook);

    /// <summary>
    /// A window is identified by its top-level root, the root's process id and that process's
    /// creation time, so a new process that reuses the id gets a different stamp.
    /// </summary>
    public SelectionWindowStamp RootOf(nint hwnd)
    {
        nint root = hwnd == 0 ? 0 : GetAncestor(hwnd, GA_ROOT);
        if (root == 0) return default;
        GetWindowThreadProcessId(root, out uint processId);
        long created = 0;
        // Creation time stays 0 when the id is 0, the process cannot be opened or GetProcessTimes
        // fails; an opened handle is always closed.
        nint process = processId == 0 ? 0 : OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process != 0)
        {
            if (!GetProcessTimes(process, out created, out _, out _, out _)) created = 0;
            CloseHandle(process);
        }

        return new SelectionWindowStamp(root, (int)processId, created);
    }

    public bool IsVisible(long rootWindow) => IsWindowVisible((nint)rootWindow) && !IsIconic((nint)rootWindow);

    public HotkeyHeartbeat.Pump CreateHeartbeatPump() => _heartbeat.CreatePump();

    public bool TryPostHeartbeat(Action acknowledge) => _heartbeat.TryPost(_heartbeat.Current, acknowledge);

    public void RunMessageLoop(WaitHandle stopSignal, Action onReady) => Loop(stopSignal, onReady, null);

    public void RunMessageLoop(WaitHandle stopSignal, Action onReady, HotkeyHeartbeat.Pump pump) => Loop(stopSignal, onReady, pump);

    /// <summary>
    /// Hook callbacks and WinEvents arrive as messages to this thread, so the loop wakes for any
    /// input as well as for the stop signal.
    /// </summary>
    private void Loop(WaitHandle stopSignal, Action onReady, HotkeyHeartbeat.Pump? pump)
    {
        // The pump is registered with this thread's id before onReady, so heartbeats posted from
        // then on reach this queue.
        if (pump is not null) _heartbeat.Register(pump, GetCurrentThreadId());
        bool added = false;
        // The extra reference keeps the stop handle from closing while the native wait uses its
        // raw value, and it is released only if it was taken.
        stopSignal.SafeWaitHandle.DangerousAddRef(ref added);
        try
        {
            nint[] handles = [stopSignal.SafeWaitHandle.DangerousGetHandle()];
            onReady();
            while (true)
            {
                // 0 is the stop signal; WAIT_FAILED ends the loop rather than spinning.
                uint woke = MsgWaitForMultipleObjectsEx(1, handles, INFINITE, QS_ALLINPUT, MWMO_INPUTAVAILABLE);
                if (woke is 0 or 0xFFFFFFFF) return;
                // The inner loop drains every queued message before waiting again.
                // MWMO_INPUTAVAILABLE makes the wait return even for input that was already
                // queued.
                while (PeekMessageW(out MSG msg, 0, 0, 0, PM_REMOVE))
                {
                    if (msg.message == WM_QUIT) return;
                    // A thread message has no window for DispatchMessageW to send it to, so
                    // heartbeats are handled here and skipped.
                    if (msg.hwnd == 0 && msg.message == WM_HEARTBEAT)
                    {
                        if (pump is not null) _heartbeat.Dispatch(pump);
                        continue;
                    }

                    TranslateMessage(in msg);
                    DispatchMessageW(in msg);
                }
            }
        }
        finally
        {
            if (added) stopSignal.SafeWaitHandle.DangerousRelease();
            // The pump is closed however the loop ended, so heartbeats stop being routed to this
            // thread.
            if (pump is not null) _heartbeat.Close(pump);
        }
    }
}
