using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>App-level Win32 pieces the keyboard hook and the paste injector share.</summary>
internal static class NativeMethods
{
    /// <summary>dwExtraInfo stamped on input this app injects, so its own hook lets that input pass.</summary>
    internal const nuint SENTINEL = 0x4B41_5249;

    internal const int VK_C = 0x43;
    internal const int VK_ESCAPE = 0x1B;

    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern short GetAsyncKeyState(int vKey);

    /// <summary>HOOKPROC for WH_KEYBOARD_LL / WH_MOUSE_LL hooks.</summary>
    internal delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
}
