/*
 * Declares the native seams for the hotkey machinery. A heartbeat pump posts acknowledged
 * heartbeats on its own message loop. A hook thread prepares a queue, installs and removes a
 * low-level hook and runs a loop until a stop signal. The rest are a mouse-hook installer,
 * key-state and next-hook calls, and a store for the chosen virtual key.
 */
using System.Threading;

namespace GalvaRa.Shell.Win;

internal interface IHotkeyHeartbeatNativeApi
{
    HotkeyHeartbeat.Pump CreateHeartbeatPump();
    long HeartbeatVersion { get; }
    bool TryPostHeartbeat(Action acknowledge);
    void RunMessageLoop(WaitHandle stopSignal, Action onReady, HotkeyHeartbeat.Pump pump);
}

internal interface IHotkeyHookThreadNativeApi
{
    int LastError { get; }
    void PrepareMessageQueue();
    /// <summary>
    /// Install returns the hook id that Uninstall later takes.
    /// </summary>
    nint Install(NativeMethods.LowLevelKeyboardProc callback);
    void RunMessageLoop(WaitHandle stopSignal, Action onReady);
    bool Uninstall(nint hookId);
}

internal interface IHotkeyMouseHookNativeApi
{
    nint InstallMouse(NativeMethods.LowLevelKeyboardProc callback);
}

internal interface IHotkeyNativeApi : IHotkeyHookThreadNativeApi
{
    nint CallNext(nint hookId, int nCode, nint wParam, nint lParam);
    bool IsKeyDown(int virtualKey);
}

internal interface IHotkeySettingStore
{
    int? Read();
    void Write(int virtualKey);
}

