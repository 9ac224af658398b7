/*
 * Inspects the current foreground window through Win32 calls, to classify it and to bring a saved
 * target window back to the front. The interface's default members return false and "unknown".
 * WindowsForegroundProbe implements them by checking which process owns the foreground window,
 * whether that window is visible, and its extended style and class name. Static helpers classify
 * window class names as text-edit or terminal classes and check the foreground class against a
 * single fixed name.
 */
using System;
using System.Text.RegularExpressions;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace GalvaRa.Shell.Win;

internal interface IForegroundProbe
{
    ForegroundTarget Current();

    // Kendi gizli penceremizden hedefe dönmeyi dener.
    bool TryReturnFromOwnHiddenWindow(ForegroundTarget ticket) => false;

    // Hedef boşken ön plandaki pencerenin türünü söyler.
    string EmptyKind() => "unknown";
}

internal sealed partial class WindowsForegroundProbe : IForegroundProbe
{
    /// <summary>
    /// Matches the whole class name: WindowsForms10, then EDIT, RichEdit20W or RICHEDIT50W, then
    /// ".app.0.", hex digits, "_r" with digits and "_ad" with digits, ignoring case.
    /// NonBacktracking keeps matching time linear.
    /// </summary>
    static readonly Regex WinFormsEditClass = new(
        @"\AWindowsForms10\.(EDIT|RichEdit20W|RICHEDIT50W)\.app\.0\.[0-9a-f]+_r[0-9]+_ad[0-9]+\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    public bool TryReturnFromOwnHiddenWindow(ForegroundTarget ticket)
    {
        if (ticket.IsEmpty)
        {
            return false;
        }

        // Ön plan başka bir sürecinse ya da görünür, etkin kendi penceremiz
        // zaten hedefse dokunmuyoruz.
        var foreground = (nint)PInvoke.GetForegroundWindow();
        // With no foreground window, the ownership checks are skipped and the method goes straight
        // to restoring the ticket's window.
        if (foreground != 0)
        {
            PInvoke.GetWindowThreadProcessId((HWND)foreground, out var foregroundOwner);
            if ((int)foregroundOwner != Environment.ProcessId)
            {
                // A window of another process is in front, so nothing is changed.
                return false;
            }

            // A visible, non-passive window of this process is in front and the ticket also
            // belongs to this process, so nothing is changed.
            if (PInvoke.IsWindowVisible((HWND)foreground) && !IsPassiveOwnWindow((HWND)foreground)
                && (int)ticket.ProcessId == Environment.ProcessId)
            {
                return false;
            }
        }

        var handle = (HWND)ticket.WindowHandle;
        // The saved handle must still exist and be visible, and SetForegroundWindow must succeed,
        // for this to return true.
        return PInvoke.IsWindow(handle) && PInvoke.IsWindowVisible(handle)
            && PInvoke.SetForegroundWindow(handle);
    }

    public string EmptyKind()
    {
        var foreground = (nint)PInvoke.GetForegroundWindow();
        if (foreground == 0)
        {
            return "none";
        }

        PInvoke.GetWindowThreadProcessId((HWND)foreground, out var owner);
        // A window of this process is "own" only if it is visible and has none of the passive
        // style bits; otherwise it is "ownPassive".
        if ((int)owner == Environment.ProcessId)
        {
            return PInvoke.IsWindowVisible((HWND)foreground)
                && !IsPassiveOwnWindow((HWND)foreground)
                ? "own"
                : "ownPassive";
        }

        Span<char> buffer = stackalloc char[256];
        // A length of 0 turns into an empty name, which classifies as "other".
        var length = PInvoke.GetClassName((HWND)foreground, buffer);
        return EmptyKindOfClass(length > 0 ? buffer[..length].ToString() : "");
    }

    /// <summary>
    /// Exact, case-sensitive matches; any unlisted class is "other".
    /// </summary>
    internal static string EmptyKindOfClass(string name) => name switch
    {
        "ApplicationFrameWindow" => "appFrame",
        "Windows.UI.Core.CoreWindow" => "coreWindow",
        "Shell_SecondaryTrayWnd" or "Shell_TrayWnd" or "Progman"
            or "WorkerW" => "shell",
        "XamlExplorerHostIslandWindow" or "MultitaskingViewFrame"
            or "ForegroundStaging" or "TaskSwitcherWnd" => "switcher",
        _ => "other",
    };

    /// <summary>
    /// A window counts as passive when its extended style contains any bit of the mask.
    /// </summary>
    static bool IsPassiveOwnWindow(HWND handle) =>
        (PInvoke.GetWindowLong(handle, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE) & 0x08000080) != 0;

    internal static bool IsNativeTextClass(string name)
    {
        // Klasik Edit, RichEdit20W/RICHEDIT50W, RichEditD2DPT ve WinForms
        // metin kutularının sınıf adları.
        return name.Equals("Edit", StringComparison.OrdinalIgnoreCase)
            || name.Equals("RichEdit20W", StringComparison.OrdinalIgnoreCase)
            || name.Equals("RICHEDIT50W", StringComparison.OrdinalIgnoreCase)
            || name.Equals("RichEditD2DPT", StringComparison.OrdinalIgnoreCase)
            || WinFormsEditClass.IsMatch(name);
    }

    internal static bool IsWordForegroundWindow()
    {
        var handle = (nint)PInvoke.GetForegroundWindow();
        if (handle == 0)
        {
            return false;
        }

        Span<char> buffer = stackalloc char[256];
        var length = PInvoke.GetClassName((HWND)handle, buffer);
        // Exact, case-sensitive comparison; a window with no class name returns false.
        return length > 0
            && buffer[..length].SequenceEqual("OpusApp".AsSpan());
    }

    /// <summary>
    /// Case-insensitive exact match against two class names.
    /// </summary>
    internal static bool IsTerminalWindowClass(string name) =>
        name.Equals("ConsoleWindowClass", StringComparison.OrdinalIgnoreCase)
        || name.Equals("CASCADIA_HOSTING_WINDOW_CLASS", StringComparison.OrdinalIgnoreCase);
}
