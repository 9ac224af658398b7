using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;
using static Windows.Win32.UI.Input.KeyboardAndMouse.VIRTUAL_KEY;
using static Windows.Win32.UI.WindowsAndMessaging.SEND_MESSAGE_TIMEOUT_FLAGS;

namespace GalvaRa.Shell.Win;

internal sealed class WindowsInputInjector : IInputInjector
{
    /// <summary>
    /// Left and right variants of Ctrl, Alt, Shift and Win; any of these still held would change
    /// how the injected chord is read.
    /// </summary>
    private static readonly int[] PasteModifierKeys =
    [
        (int)VK_LCONTROL, (int)VK_RCONTROL,
        (int)VK_LMENU, (int)VK_RMENU,
        (int)VK_LSHIFT, (int)VK_RSHIFT,
        (int)VK_LWIN, (int)VK_RWIN
    ];

    private readonly Func<INPUT[], InputInjectionResult>? _send;
    private readonly Func<PasteChordKind> _chooseChord;
    private const uint WmCommand = 0x0111;
    private const nuint ConsolePasteCommand = 0xFFF1;

    public WindowsInputInjector()
        => _chooseChord = ChordForForegroundWindow;

    internal WindowsInputInjector(
        Func<INPUT[], InputInjectionResult>? send,
        Func<PasteChordKind>? chooseChord = null)
    {
        _send = send;
        // With an injected sender and no chooser, every paste uses Ctrl+V.
        _chooseChord = chooseChord ?? (() => PasteChordKind.CtrlV);
    }

    public bool ArePasteModifiersReleased()
        => PasteModifierKeys.All(vk => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) == 0);

    public InputInjectionResult SendPasteChord()
    {
        var kind = _chooseChord();
        if (kind == PasteChordKind.ConsoleMenu)
            return SendConsolePaste();
        var chord = CreatePasteChord(kind);
        var result = Send(chord);
        // A partial send leaves keys held down: one accepted input leaves the modifier down, two
        // leave modifier and letter down, three leave only the modifier down. Release them in
        // reverse press order.
        if (result.WasAttempted && result.Accepted is > 0 and < 4)
        {
            var cleanup = result.Accepted == 2
                ? new INPUT[] { Release(chord[1]), Release(chord[0]) }
                : new INPUT[] { Release(chord[0]) };
            Send(cleanup);
        }
        return result;
    }

    private InputInjectionResult Send(INPUT[] inputs)
    {
        if (_send != null)
            return _send(inputs);
        // SendInput reports its failure reason through the per-thread error
        // slot; clear it first so a stale error is never reported.
        Marshal.SetLastPInvokeError(0);
        // Pass the exact prepared span.
        var accepted = PInvoke.SendInput(inputs, Marshal.SizeOf<INPUT>());
        var lastError = Marshal.GetLastPInvokeError();
        return new InputInjectionResult(
            inputs.Length,
            (int)accepted,
            accepted == (uint)inputs.Length ? null : lastError,
            true);
    }

    private InputInjectionResult SendConsolePaste()
    {
        if (_send != null)
            return _send(CreatePasteChord(PasteChordKind.ShiftInsert));
        var target = PInvoke.GetForegroundWindow();
        // With no foreground window nothing is attempted; four matches the chord length so results
        // stay comparable.
        if (target == default)
            return new InputInjectionResult(4, 0, null, false);
        Marshal.SetLastPInvokeError(0);
        var result = PInvoke.SendMessageTimeout(
            target, WmCommand, (WPARAM)ConsolePasteCommand, default,
            SMTO_ABORTIFHUNG, 400, out _);
        var lastError = Marshal.GetLastPInvokeError();
        // A zero result with no error set still counts as delivered, reported as all four inputs
        // accepted.
        return result != default || lastError == 0
            ? new InputInjectionResult(4, 4, null, true)
            : new InputInjectionResult(4, 0, lastError, true);
    }

    internal static INPUT[] CreatePasteChord()
        => CreatePasteChord(PasteChordKind.CtrlV);

    internal static INPUT[] CreatePasteChord(PasteChordKind kind)
    {
        var inputs = new INPUT[4];
        if (kind == PasteChordKind.ShiftInsert)
        {
            // Insert is an extended key, so its events carry the extended flag along with the scan
            // codes.
            inputs[0] = Key(VK_SHIFT, false, 0x2A);
            inputs[1] = Key(VK_INSERT, false, 0x52, true);
            inputs[2] = Key(VK_INSERT, true, 0x52, true);
            inputs[3] = Key(VK_SHIFT, true, 0x2A);
            return inputs;
        }

        inputs[0] = Key(VK_CONTROL, false);
        inputs[1] = Key(VK_V, false);
        inputs[2] = Key(VK_V, true);
        inputs[3] = Key(VK_CONTROL, true);
        return inputs;
    }

    /// <summary>Live delivery profile from the current foreground HWND only.</summary>
    private static PasteChordKind ChordForForegroundWindow()
    {
        var hwnd = PInvoke.GetForegroundWindow();
        // Without a foreground window or class name, fall back to Ctrl+V.
        if (hwnd == default) return PasteChordKind.CtrlV;
        Span<char> buffer = stackalloc char[256];
        var length = PInvoke.GetClassName(hwnd, buffer);
        return length <= 0
            ? PasteChordKind.CtrlV
            : ChordForWindowClass(buffer[..length].ToString());
    }

    /// <summary>
    /// The console class match ignores case and wins over the terminal checks below.
    /// </summary>
    internal static PasteChordKind ChordForWindowClass(string className)
        => className.Equals("ConsoleWindowClass", StringComparison.OrdinalIgnoreCase)
            ? PasteChordKind.ConsoleMenu
            : ChordForOtherWindowClass(className);

    /// <summary>ShiftInsert is legacy terminal support; other windows use
    /// their native Ctrl+V route.</summary>
    private static PasteChordKind ChordForOtherWindowClass(string className)
        => WindowsForegroundProbe.IsTerminalWindowClass(className) ||
           className.Equals("mintty", StringComparison.OrdinalIgnoreCase) ||
           className.Equals("PuTTY", StringComparison.OrdinalIgnoreCase)
            ? PasteChordKind.ShiftInsert
            : PasteChordKind.CtrlV;

    private static INPUT Release(INPUT pressed)
    {
        // INPUT is a struct, so this edits a copy and the pressed entry in the chord stays
        // unchanged.
        var input = pressed;
        input.Anonymous.ki.dwFlags |= KEYBD_EVENT_FLAGS.KEYEVENTF_KEYUP;
        return input;
    }

    private static INPUT Key(VIRTUAL_KEY key, bool keyUp, ushort scan = 0, bool extended = false)
        => new()
        {
            type = INPUT_TYPE.INPUT_KEYBOARD,
            Anonymous = { ki = new KEYBDINPUT
            {
                wVk = key, wScan = scan,
                dwFlags = (keyUp ? KEYBD_EVENT_FLAGS.KEYEVENTF_KEYUP : 0) |
                    (extended ? KEYBD_EVENT_FLAGS.KEYEVENTF_EXTENDEDKEY : 0),
                time = 0, dwExtraInfo = NativeMethods.SENTINEL
            } }
        };
}
