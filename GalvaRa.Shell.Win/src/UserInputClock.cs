using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>How long ago the user last touched the keyboard or mouse, session-wide.</summary>
internal static class UserInputClock
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        internal uint cbSize;
        internal uint dwTime;
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    /// <summary>Tick (GetTickCount domain) of the last input; false when the query failed.</summary>
    internal static bool TryLastInputTick(out uint tick)
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        var ok = GetLastInputInfo(ref info);
        tick = info.dwTime;
        return ok;
    }

    /// <summary>Null when the system did not answer.</summary>
    internal static TimeSpan? SinceLastInput()
    {
        if (!TryLastInputTick(out var tick)) return null;
        // Unsigned subtraction keeps the age right across the 49.7-day tick wrap.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - tick));
    }
}

/// <summary>The Caps Lock toggle light as this thread's keyboard state sees it.</summary>
internal static class CapsLockLight
{
    private const int VK_CAPITAL = 0x14;

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern short GetKeyState(int virtualKey);

    /// <summary>True while Caps Lock is on; reading also refreshes the thread's key-state snapshot.</summary>
    internal static bool Read() => (GetKeyState(VK_CAPITAL) & 1) != 0;
}
