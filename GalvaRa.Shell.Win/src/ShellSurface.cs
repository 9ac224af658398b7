using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The Windows drawing-surface classes that are never an application result.
///
/// The foreground window is identified by its class name, which can be
/// checked against this fixed set at any time, unlike a foreground process
/// image test that is only valid once the windows have finished being built.
/// </summary>
internal static class ShellSurface
{
    /// <summary>
    /// Names are compared ordinally, so the case must match the registered class name exactly.
    /// </summary>
    private static readonly HashSet<string> Classes = new(StringComparer.Ordinal)
    {
        // Taskbars and the surfaces that SWAP rather than vanish:
        // WorkerW/Progman is the desktop WINDOW, and toggling the desktop
        // icons changes which of the two owns the visible desktop.
        // CoreWindow is EVERY Windows.UI.Core surface in the session.
        // XamlExplorerHostIslandWindow is the Snap Assist / Alt+Tab chrome.
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW",
        "Windows.UI.Core.CoreWindow",
        "XamlExplorerHostIslandWindow",
        // The switching surface ITSELF, never an answer.
        "MultitaskingViewFrame",
        // Tray overflow roots owned by the shell.
        "TopLevelWindowForOverflowXamlIsland", "NotifyIconOverflowWindow"
    };

    /// <summary>
    /// The window classes that make up the tray path.
    ///
    /// Deliberately narrower than <see cref="Classes"/>. Every window the tray
    /// creates is a tool window, invisible to both the taskbar and Alt+Tab, so
    /// it never looks like a window the user could have switched away from.
    /// </summary>
    private static readonly HashSet<string> TrayPath = new(StringComparer.Ordinal)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland"
    };

    internal static bool IsClass(string className)
        => Classes.Contains(className);

    /// <summary>
    /// True for the tray surface and the popups it parents.
    /// </summary>
    internal static bool IsTrayPathClass(string? className)
        => className != null && TrayPath.Contains(className);

    internal static bool Is(nint window)
    {
        string? className = ClassOf(window);
        // A handle whose class cannot be read, or a zero handle, is not treated as a shell
        // surface.
        return className != null && IsClass(className);
    }

    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint window, ref char name, int maxCount);

    /// <summary>
    /// The window's class name - the property that identifies a root across
    /// its destroy/recreate. Unlike the process, the title or the foreground
    /// event, it cannot drift after the shot has been taken.
    /// </summary>
    internal static string? ClassOf(nint window)
    {
        if (window == 0) return null;
        // The 64-char buffer covers every name listed above. GetClassNameW truncates a longer name
        // to fit, so such a name could never match the set.
        Span<char> buffer = stackalloc char[64];
        int length = GetClassNameW(window, ref MemoryMarshal.GetReference(buffer), buffer.Length);
        // A length of 0 means the call failed, for example on a destroyed handle. It is reported
        // as null rather than as an empty name.
        return length <= 0 ? null : buffer[..length].ToString();
    }
}
