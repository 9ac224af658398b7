using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Names the app that text is about to go to, by its executable rather than by its window title.
/// </summary>
internal static class OverlayTargetResolver
{
    /// <summary>
    /// Known executables get the name anyone would write, rather than the file's own self-description.
    /// </summary>
    private static readonly Dictionary<string, string> KnownApps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WindowsTerminal"] = "Terminal",
        ["OpenConsole"] = "Terminal",
        ["conhost"] = "Konsol",
        ["cmd"] = "Komut İstemi",
        ["powershell"] = "PowerShell",
        ["pwsh"] = "PowerShell",
        ["WINWORD"] = "Word",
        ["EXCEL"] = "Excel",
        ["POWERPNT"] = "PowerPoint",
        ["OUTLOOK"] = "Outlook",
        ["olk"] = "Outlook",
        ["ONENOTE"] = "OneNote",
        ["chrome"] = "Chrome",
        ["msedge"] = "Edge",
        ["firefox"] = "Firefox",
        ["brave"] = "Brave",
        ["opera"] = "Opera",
        ["Code"] = "VS Code",
        ["Cursor"] = "Cursor",
        ["devenv"] = "Visual Studio",
        ["notepad"] = "Not Defteri",
        ["notepad++"] = "Notepad++",
        ["explorer"] = "Dosya Gezgini",
        ["Teams"] = "Teams",
        ["ms-teams"] = "Teams",
        ["slack"] = "Slack",
        ["Discord"] = "Discord",
        ["WhatsApp"] = "WhatsApp",
        ["Telegram"] = "Telegram",
        ["claude"] = "Claude",
        ["ChatGPT"] = "ChatGPT",
        ["Obsidian"] = "Obsidian",
        ["Antigravity"] = "Antigravity",
        ["Spotify"] = "Spotify",
        ["Zoom"] = "Zoom",
        ["Notion"] = "Notion",
        ["Figma"] = "Figma",
    };

    /// <summary>
    /// Store packages named by the package folder under WindowsApps.
    /// </summary>
    private static readonly Dictionary<string, string> KnownPackages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OpenAI.Codex"] = "Codex",
    };

    /// <summary>
    /// FileVersionInfo reads the file on every call, so the description is cached per executable path.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> DescriptionCache =
        new(StringComparer.OrdinalIgnoreCase);


    /// <summary>
    /// The app's name, falling back to the executable's own description for a program not on the list, then
    /// to the process name.
    /// </summary>
    internal static string AppName(string processName, string? fileDescription)
    {
        if (KnownApps.TryGetValue(processName, out string? known))
        {
            return known;
        }
        string description = (fileDescription ?? string.Empty).Trim();
        // A description over 28 characters, or blank, reads as a sentence rather than a name, so
        // the process name wins.
        return description.Length is > 0 and <= 28 ? description : processName;
    }

    /// <summary>
    /// System hosts whose PE description is not an application name. For Explorer, the window class says
    /// whether the foreground point is the taskbar, the desktop or the window switcher.
    /// </summary>
    private static readonly Dictionary<string, string> ShellHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["StartMenuExperienceHost"] = "Başlat",
        ["SearchHost"] = "Windows arama",
        ["SearchApp"] = "Windows arama",
        ["ShellExperienceHost"] = "Windows",
        ["ShellHost"] = "Windows",
    };

    internal static string? SurfaceName(string processName, string windowClass)
    {
        if (ShellHosts.TryGetValue(processName, out string? host))
        {
            return host;
        }
        if (!processName.Equals("explorer", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return windowClass switch
        {
            "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" => "Görev çubuğu",
            "Progman" or "WorkerW" => "Masaüstü",
            "XamlExplorerHostIslandWindow" or "MultitaskingViewFrame" => "Pencere geçişi",
            _ => null,
        };
    }

    /// <summary>
    /// A known Store package's name, read from its folder name under WindowsApps.
    /// </summary>
    internal static string? PackageName(string path)
    {
        int at = path.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase);
        if (at < 0)
        {
            return null;
        }
        int nameStart = at + @"\WindowsApps\".Length;
        int underscore = path.IndexOf('_', nameStart);
        // The package id ends at the first underscore: "OpenAI.Codex_1.0_x64__abc" yields
        // "OpenAI.Codex"; an underscore right after the folder gives no name.
        return underscore > nameStart
            && KnownPackages.TryGetValue(path[nameStart..underscore], out string? known)
                ? known
                : null;
    }

    /// <summary>
    /// Returns null for a window GalvaRa should not name — its own, or no window, or no process.
    /// A process whose image path cannot be read comes back as an elevated target rather than null.
    /// </summary>
    internal static OverlayTarget? Resolve(nint window, uint processId, int ownProcessId)
    {
        // The process id is compared as int with this app's own, so GalvaRa never names itself as
        // the target.
        if (window == IntPtr.Zero || processId == 0 || (int)processId == ownProcessId)
        {
            return null;
        }
        string title = WindowTitle(window);
        string? path = ImagePath(processId);
        // An unreadable image path usually means a process running with higher rights, so only its
        // title is kept.
        if (path is null)
        {
            return OverlayTarget.Elevated(title.Length > 0 ? title : null);
        }
        // A framed Store app is named by the process behind the frame host.
        if (Path.GetFileNameWithoutExtension(path).Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase))
        {
            // If no hosted child turns up, or its path cannot be read, the frame host's own path
            // stays.
            uint? hosted = HostedProcess(window, processId);
            if (hosted is { } behind && ImagePath(behind) is { } behindPath)
            {
                path = behindPath;
            }
        }
        string executable = Path.GetFileNameWithoutExtension(path);
        // Shell surfaces are checked before packages and descriptions, since Explorer's
        // description is not what the person sees.
        if (SurfaceName(executable, ShellSurface.ClassOf(window)) is { } surface)
        {
            return new OverlayTarget(surface);
        }
        if (PackageName(path) is { } package)
        {
            return new OverlayTarget(package, title.Length > 0 ? title : null, path);
        }
        // A failed version read caches an empty description, so AppName falls back to the process
        // name without reading again.
        string description = DescriptionCache.GetOrAdd(path,
            p => { try { return System.Diagnostics.FileVersionInfo.GetVersionInfo(p).FileDescription ?? string.Empty; } catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { return string.Empty; } });
        string name = AppName(executable, description);
        return new OverlayTarget(name, title.Length > 0 ? title : null, path);
    }

    /// <summary>
    /// The window's caption as GalvaRa may show it.
    /// </summary>
    internal static string WindowTitle(nint window) => OverlayTargetLine.Clean(Title(window));

    /// <summary>
    /// The caption as the window answered it, uncleaned.
    /// </summary>
    internal static string RawTitle(nint window) => Title(window);

    private static string Title(nint window)
    {
        Span<char> buffer = stackalloc char[256];
        // InternalGetWindowText reads the caption without sending a message to the window, so a
        // hung target cannot stall this call; captions past 255 characters are cut.
        int length = Native.InternalGetWindowText(window, ref MemoryMarshal.GetReference(buffer), buffer.Length);
        return length <= 0 ? string.Empty : buffer[..length].ToString().Trim();
    }

    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION, which is granted where ordinary query rights are not.
    /// </summary>
    private static string? ImagePath(uint processId)
    {
        nint process = Native.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            Span<char> buffer = stackalloc char[1024];
            int capacity = buffer.Length;
            // On entry capacity is the buffer size in characters; on success it comes back as the
            // path length, without the terminator.
            return Native.QueryFullProcessImageName(process, 0, ref MemoryMarshal.GetReference(buffer), ref capacity) && capacity > 0
                ? new string(buffer[..capacity])
                : null;
        }
        finally
        {
            // The handle is closed even when the query throws or fails.
            Native.CloseHandle(process);
        }
    }

    /// <summary>
    /// The first child window owned by a process other than the frame's own.
    /// </summary>
    private static uint? HostedProcess(nint frame, uint frameProcess)
    {
        uint found = 0;
        // The callback returns false at the first foreign owner, stopping enumeration so the first
        // match is kept.
        Native.EnumChildWindows(frame, (child, _) =>
        {
            Native.GetWindowThreadProcessId(child, out uint owner);
            if (owner != 0 && owner != frameProcess)
            {
                found = owner;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        // Zero is never a real owner here, so it stands for nothing found.
        return found == 0 ? null : found;
    }

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    private static class Native
    {
        [DllImport("user32.dll", EntryPoint = "InternalGetWindowText", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int InternalGetWindowText(nint window, ref char text, int maxCount);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        internal static extern nint OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern bool QueryFullProcessImageName(nint process, uint flags, ref char path, ref int size);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern bool CloseHandle(nint handle);

        [DllImport("user32.dll", ExactSpelling = true)]
        internal static extern bool EnumChildWindows(nint parent, EnumProc callback, nint parameter);

        [DllImport("user32.dll", ExactSpelling = true)]
        internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);

        internal delegate bool EnumProc(nint window, nint parameter);
    }
}
