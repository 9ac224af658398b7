namespace GalvaRa.Shell.Win;

/// <summary>
/// The dictation key as stored in the settings: catalog keys are their virtual-key code, tap keys
/// add <see cref="HotkeyCatalog.TapFlag"/>, custom keys are built by <see cref="HotkeyCatalog.CustomValue"/>.
/// </summary>
internal enum DictationHotkey
{
    PauseKey = 19,
    CapsLock = 20,
    Insert = 45,
    Menu = 93,
    NumpadPlus = 107,
    F7 = 118,
    F9 = 120,
    F12 = 123,
    ScrollLockKey = 145,
    Tap = HotkeyCatalog.TapFlag,
    RightCtrlTap = Tap | 163,
    AltGrTap = Tap | 165,
}

/// <summary>What one keyboard event means to the dictation hook.</summary>
internal enum HotkeySignal
{
    None,
    TogglePressed,
    ToggleReleased,
    CancelRequested,
    CopyPending,
    DismissOffer,
}

/// <summary>A change in whether the keyboard hook still hears the dictation key.</summary>
internal enum HotkeyHookNotice
{
    None,
    Lost,
    Back,
}

/// <summary>What the toggle gate allows one press to do.</summary>
internal enum HotkeyToggleAction
{
    Ignore,
    Start,
    Stop,
    StopAfterStart,
}

/// <summary>One row of the key list: a heading, a key, or the "other key" row.</summary>
internal sealed record HotkeyListItem(string Text, DictationHotkey? Key, bool Header, bool Other)
{
    public override string ToString() => Text;
}

/// <summary>WINEVENTPROC for the foreground and move/size WinEvent hook.</summary>
internal delegate void ForegroundEventProc(
    nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint eventThread, uint eventTime);
