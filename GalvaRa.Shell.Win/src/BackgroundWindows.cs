using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The pieces of the window picker that are decided apart from Windows: classification, the
/// choice of document surfaces, and a WebView2 host scan. The one fallible seam,
/// <see cref="Native"/>, stays a thin translation of the SDK.
/// </summary>
internal static class BackgroundWindows
{
    /// <summary>
    /// The most usable rows one read collects. The foreground window always counts as one of
    /// them; windows past the cap are only counted.
    /// </summary>
    internal const int MostRows = 17;

    /// <summary>
    /// How many windows one read even looks at. This is independent of <see cref="MostRows"/>
    /// because the cap also bounds work, not only what is drawn: every window read is resolved
    /// against its owner.
    /// </summary>
    internal const int MostRead = 60;

    /// <summary>Rows in the first band of the picker.</summary>
    internal const int RecentRows = 8;

    /// <summary>Rows in the band that fills out below it.</summary>
    internal const int OlderRows = 8;

    /// <summary>The program WebView2 browsers run under, matched case-insensitively.</summary>
    internal const string WebViewProcess = "msedgewebview2.exe";

    /// <summary>
    /// The share of a host's own rectangle a browser window must overlap to be claimed as that
    /// host's: 80 %. A host carries exactly one. When more than one clears the bar, the largest
    /// overlap wins.
    /// </summary>
    internal const double WebViewCover = 0.8;

    /// <summary>EDIT styles, per the Win32 documentation.</summary>
    internal const long EsMultiline = 0x0004, EsPassword = 0x0020, EsReadOnly = 0x0800;

    private const long WsExToolWindow = 0x0000_0080, WsExAppWindow = 0x0004_0000, WsExNoActivate = 0x0800_0000, WsExTopmost = 0x0000_0008;
    private const int DwmwaCloaked = 14;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>
    /// How long a window may go without coming to the front and still be judged recently used.
    /// </summary>
    internal static readonly TimeSpan RecentFor = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Whether a window of this class is listed even when no engine is known for it. Folder
    /// views are not.
    /// </summary>
    internal static bool CountsWhenHidden(string windowClass) => windowClass != "CabinetWClass";

    /// <summary>Which character surface each window class offers, matched exactly.</summary>
    internal static TargetEngine EngineOfClass(string windowClass) => windowClass switch
    {
        "ConsoleWindowClass" => TargetEngine.Console,
        "CASCADIA_HOSTING_WINDOW_CLASS" => TargetEngine.Terminal,
        "OpusApp" => TargetEngine.Word,
        "XLMAIN" => TargetEngine.Excel,
        "Chrome_WidgetWin_1" => TargetEngine.Chromium,
        "SunAwtFrame" or "SunAwtDialog" => TargetEngine.Java,
        "mintty" or "PuTTY" => TargetEngine.CharWindow,
        "Notepad" => TargetEngine.Edit,
        "Notepad++" => TargetEngine.Scintilla,
        _ when windowClass.StartsWith("Qt", StringComparison.Ordinal) && windowClass.Contains("QWindow", StringComparison.Ordinal) => TargetEngine.Qt,
        _ => TargetEngine.None,
    };

    /// <summary>Whether an engine's surface is reached by posting characters to the window.</summary>
    internal static bool SendsCharacters(TargetEngine engine) =>
        engine is TargetEngine.Java or TargetEngine.CharWindow or TargetEngine.Edit or TargetEngine.Scintilla or TargetEngine.Qt or TargetEngine.WebView2;

    /// <summary>
    /// What a row may do. A window that cannot be handed words is shown rather than omitted,
    /// with the one reason that applies first: elevation, then minimized, then unsupported.
    /// </summary>
    internal static PickAvailability Judge(TargetEngine engine, bool minimized, bool? elevated, bool selfElevated, TerminalShellResolution? terminal = null)
    {
        // An unknown elevation is treated as elevated, so a window whose token could not be read
        // is never offered as ready. Elevation is checked before minimized so the one reason shown
        // is the one that would still block after restoring.
        if (elevated is null || (elevated.Value && !selfElevated))
        {
            return PickAvailability.Elevated;
        }

        // Only engines reached by posting characters, or no engine, are refused when minimized;
        // the other engines are not refused here just for being minimized.
        if (minimized && (engine == TargetEngine.None || SendsCharacters(engine)))
        {
            return PickAvailability.Minimized;
        }

        // Reached only when not minimized, so an unknown window that is minimized reads as
        // minimized, not unsupported.
        if (engine == TargetEngine.None)
        {
            return PickAvailability.Unsupported;
        }

        // A terminal with no shell running in it has nothing to type into.
        if (engine == TargetEngine.Terminal && terminal is { Shell: 0 })
        {
            return PickAvailability.NoProgram;
        }

        return PickAvailability.Ready;
    }

    /// <summary>The note a disabled row carries, spoken and drawn alike; "" for an enabled one.</summary>
    internal static string ReasonText(PickAvailability availability) => availability switch
    {
        PickAvailability.Minimized => "simge durumunda — önce pencereyi aç",
        PickAvailability.Elevated => "yönetici penceresi",
        PickAvailability.Unsupported => "bu programa arkadan yazılamıyor",
        PickAvailability.NoProgram => "içinde çalışan program yok",
        _ => string.Empty,
    };

    /// <summary>
    /// Windows the capsule may offer for this run. The shell's windows and the asker's own are
    /// left out. Elevation is asked once per window, and a window whose process start cannot be
    /// read is treated as elevated. Windows past the row or read caps are only counted.
    /// </summary>
    internal static WindowRead List(int ownProcessId, bool selfElevated, IProcessElevationProbe elevation)
    {
        var read = new List<PickableWindow>();
        var foreground = Native.GetForegroundWindow();
        // Created on the first window that needs it, not here.
        ProcessParents? parents = null;
        var rows = 0;
        var reads = 0;
        var beyond = 0;
        foreach (var window in TopWindows())
        {
            if (!IsTaskWindow(window))
            {
                continue;
            }

            Native.GetWindowThreadProcessId(window, out var processId);
            if (processId == 0 || (int)processId == ownProcessId)
            {
                continue;
            }

            var windowClass = ClassOf(window);
            if (ShellSurface.IsClass(windowClass))
            {
                continue;
            }

            var isForeground = window == foreground;
            // Class-only filter before the caps, so skipped folder views cost no read and are not
            // counted as beyond.
            if (!isForeground && EngineOfClass(windowClass) == TargetEngine.None && !BackgroundWindows.CountsWhenHidden(windowClass))
            {
                continue;
            }

            // Once either cap is reached, later windows are still enumerated but only counted;
            // refused rows consume reads but not rows, so up to 60 windows may be resolved while
            // fewer than 17 are usable.
            if (rows >= MostRows || reads >= MostRead)
            {
                beyond++;
                continue;
            }

            reads++;
            OverlayTarget? target;
            try
            {
                // A resolver failure that is not critical drops just this window instead of ending
                // the read.
                target = OverlayTargetResolver.Resolve(window, processId, ownProcessId);
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
                target = null;
            }

            if (target is null)
            {
                continue;
            }

            // A failed probe leaves elevation null, which Judge reports as elevated.
            bool? elevated = elevation.TryGetElevation(processId, out var isElevated) ? isElevated : null;
            var engine = EngineOfClass(windowClass);
            // Child probing is skipped when elevation could not be read, since that row is refused
            // as elevated whatever its engine.
            if (engine == TargetEngine.None && elevated is not null)
            {
                // The process snapshot is taken at most once per read and shared through parents
                // across windows.
                engine = ResolveEngine(window, processId, ref parents);
            }

            // A process start of 0 means the creation time could not be read; that window could
            // not later be told apart from a reused process id, so a ready row is demoted to
            // elevated.
            var start = ProcessStart(processId);
            var availability = Judge(engine, Native.IsIconic(window), elevated, selfElevated);
            if (start == 0 && availability == PickAvailability.Ready)
            {
                availability = PickAvailability.Elevated;
            }

            var console = 0;
            // The terminal's shells are resolved only for a row that is otherwise ready, and Judge
            // runs again with them so an empty terminal becomes NoProgram.
            if (engine == TargetEngine.Terminal && availability == PickAvailability.Ready)
            {
                var terminal = ConsoleInput.ResolveTerminal(window, false);
                console = terminal.Shells;
                availability = Judge(engine, Native.IsIconic(window), elevated, selfElevated, terminal);
            }

            // The foreground window is never refused as unsupported.
            if (isForeground && availability == PickAvailability.Unsupported)
            {
                availability = PickAvailability.Ready;
            }

            var topmost = (Native.GetWindowLongPtrW(window, Native.GwlExStyle) & WsExTopmost) != 0;

            // LastPicked starts false here; LastFirst sets it afterwards.
            read.Add(new PickableWindow(new PickedWindow(window, processId, start, engine, target), availability, isForeground, false, topmost, console));
            // Only ready rows and the foreground count toward MostRows, so refused rows are listed
            // without limiting the usable ones.
            if (availability == PickAvailability.Ready || isForeground)
            {
                rows++;
            }
        }

        return new WindowRead(read, beyond);
    }

    /// <summary>
    /// Shapes a finished read into the bands: the foreground and last picked first, then the
    /// ordinary windows, then windows pinned on top that have not been used lately.
    /// </summary>
    /// <param name="rows">Every window either band may show, foreground included.</param>
    /// <param name="sinceFront">How long ago a window was last in front, if known.</param>
    /// <param name="beyond">Windows the read counted past its caps.</param>
    internal static PickerRows Shape(IReadOnlyList<PickableWindow> rows, Func<nint, TimeSpan?> sinceFront, int beyond = 0)
    {
        var hidden = default(HiddenWindows);
        var recent = new List<PickableWindow>();
        var older = new List<PickableWindow>();
        var onTop = new List<PickableWindow>();
        foreach (var row in rows)
        {
            // Refused rows, except the foreground, are not drawn; only their reasons are gathered
            // into hidden.
            if (row.Availability != PickAvailability.Ready && !row.IsForeground)
            {
                hidden = hidden.With(row.Availability);
                continue;
            }

            if (row.IsForeground || row.LastPicked)
            {
                // The foreground goes to index 0 and the last picked is appended, so the
                // foreground always leads the first band.
                recent.Insert(row.IsForeground ? 0 : recent.Count, row);
                continue;
            }

            (row.Topmost && IdleOnTop(sinceFront(row.Window.Window)) ? onTop : older).Add(row);
        }

        var ordered = new List<PickableWindow>(recent.Count + older.Count + onTop.Count);
        ordered.AddRange(recent);
        ordered.AddRange(older);
        ordered.AddRange(onTop);
        // The bands are cut from one ordered list: items 0 to 7 form the first band, 8 to 15 the
        // second. With 20 rows and beyond 3, rest is 20 - 8 - 8 + 3 = 7.
        var first = ordered.Take(RecentRows).ToList();
        var second = ordered.Skip(RecentRows).Take(OlderRows).ToList();
        var rest = Math.Max(0, ordered.Count - RecentRows - OlderRows);
        // A negative beyond is clamped to 0.
        return new PickerRows(first, second, hidden, rest + Math.Max(0, beyond));
    }

    /// <summary>
    /// Whether a window pinned on top counts as idle: not in front within <see cref="RecentFor"/>,
    /// or never seen in front at all.
    /// </summary>
    private static bool IdleOnTop(TimeSpan? sinceFront) => sinceFront is not { } since || since > RecentFor;

    /// <summary>Whether a row is one of the known Chromium-based code editors.</summary>
    internal static bool IsCodeEditor(PickableWindow row)
    {
        if (row.Window.Engine != TargetEngine.Chromium)
        {
            return false;
        }

        var app = OverlayCapsule.ShortName(row.Window.Name.App);
        return app is "VS Code" or "Cursor" or "Windsurf" or "Antigravity";
    }

    /// <summary>
    /// The folder a code editor's title names: the part before the app's name, or the first of
    /// two parts. Null when the title names none.
    /// </summary>
    internal static string? CodeFolder(string title)
    {
        // Splits on hyphen, em dash and en dash separators. "● app.cs - proj - VS Code" gives
        // three parts, and the second to last, "proj", is the folder; with two parts the first is
        // taken.
        var parts = OverlayTargetLine.Clean(title).Split(new[] { " - ", " — ", " – " }, StringSplitOptions.None);
        var folder = parts.Length switch
        {
            >= 3 => parts[^2],
            2 => parts[0],
            _ => string.Empty,
        };
        // Strips the unsaved marker, then trims again so a space after it does not remain.
        folder = folder.Trim().TrimStart('●').Trim();
        return folder.Length > 0 ? folder : null;
    }

    /// <summary>
    /// Moves the last picked window to the top of the list and marks it, when it is still there
    /// and ready. The foreground window keeps its place and is only marked.
    /// </summary>
    internal static IReadOnlyList<PickableWindow> LastFirst(IReadOnlyList<PickableWindow> rows, PickedWindow? last)
    {
        if (last is null)
        {
            return rows;
        }

        var index = -1;
        // The loop stops at the first match; the process start is compared too, so a window handle
        // or process id reused by a new process does not match.
        for (var i = 0; i < rows.Count && index < 0; i++)
        {
            var window = rows[i].Window;
            if (window.Window == last.Window && window.ProcessId == last.ProcessId && window.ProcessStart == last.ProcessStart)
            {
                index = i;
            }
        }

        // A last pick that is gone or no longer ready leaves the order untouched.
        if (index < 0 || rows[index].Availability != PickAvailability.Ready)
        {
            return rows;
        }

        if (rows[index].IsForeground)
        {
            var marked = new List<PickableWindow>(rows);
            marked[index] = rows[index] with { LastPicked = true };
            return marked;
        }

        // The marked row comes first, followed by every other row in its previous order.
        var moved = new List<PickableWindow>(rows.Count) { rows[index] with { LastPicked = true } };
        for (var i = 0; i < rows.Count; i++)
        {
            if (i != index)
            {
                moved.Add(rows[i]);
            }
        }

        return moved;
    }

    /// <summary>Describes one window as a pick, or null when it cannot be one.</summary>
    internal static PickedWindow? Describe(nint window, uint processId, int ownProcessId, IProcessElevationProbe elevation)
    {
        if (window == 0 || processId == 0 || (int)processId == ownProcessId || !Native.IsWindow(window))
        {
            return null;
        }

        OverlayTarget? target;
        try
        {
            target = OverlayTargetResolver.Resolve(window, processId, ownProcessId);
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            target = null;
        }

        if (target is null)
        {
            return null;
        }

        var engine = EngineOfClass(ClassOf(window));
        // Children are probed only when elevation can be read, mirroring List; the elevation value
        // itself is not used.
        if (engine == TargetEngine.None && elevation.TryGetElevation(processId, out _))
        {
            ProcessParents? parents = null;
            engine = ResolveEngine(window, processId, ref parents);
        }

        return new PickedWindow(window, processId, ProcessStart(processId), engine, target);
    }

    /// <summary>Whether a picked window still exists and belongs to the same process.</summary>
    internal static bool StillSame(PickedWindow picked)
    {
        if (!Native.IsWindow(picked.Window))
        {
            return false;
        }

        Native.GetWindowThreadProcessId(picked.Window, out var processId);
        return processId == picked.ProcessId && ProcessStart(processId) == picked.ProcessStart;
    }

    /// <summary>The engine of a window's class, else the one its children reveal.</summary>
    internal static TargetEngine ResolveEngine(nint window, uint processId, ref ProcessParents? parents)
    {
        var observedParents = parents;
        // A ref parameter cannot be captured by a lambda, so the snapshot goes through a local and
        // is copied back after the probe may have created it.
        var engine = ClassifyEngine(ClassOf(window), () => ProbeEngine(window, processId, ref observedParents));
        parents = observedParents;
        return engine;
    }

    /// <summary>The engine of a class, asking the probe only when the class names none.</summary>
    internal static TargetEngine ClassifyEngine(string windowClass, Func<TargetEngine> probe)
    {
        var engine = EngineOfClass(windowClass);
        return engine == TargetEngine.None ? probe() : engine;
    }

    private static TargetEngine ProbeEngine(nint window, uint processId, ref ProcessParents? parents)
    {
        // Probe order decides the engine when a window holds more than one surface: WebView2
        // first, then Scintilla, then a lone edit control.
        parents ??= ProcessParents.Read();
        if (FindWebView(window, processId, parents) != 0)
        {
            return TargetEngine.WebView2;
        }

        if (FindScintilla(window) != 0)
        {
            return TargetEngine.Scintilla;
        }

        if (FindEdit(window) != 0)
        {
            return TargetEngine.Edit;
        }

        return TargetEngine.None;
    }

    /// <summary>The WebView2 browser window covering a host's client area, or zero.</summary>
    internal static nint FindWebView(nint host, uint hostProcess, ProcessParents? parents = null)
    {
        parents ??= ProcessParents.Read();
        // The host is measured by its client area in screen coordinates, which is what a browser
        // child is expected to cover.
        if (!ClientOnScreen(host, out var hostRect))
        {
            return 0;
        }

        var minimized = Native.IsIconic(host);
        if (minimized)
        {
            return 0;
        }

        var candidates = new List<WebViewCandidate>();
        foreach (var window in TopWindows())
        {
            if (window == host || ClassOf(window) != "Chrome_WidgetWin_1")
            {
                continue;
            }

            Native.GetWindowThreadProcessId(window, out var processId);
            if (processId != 0 && Native.GetWindowRect(window, out var bounds))
            {
                candidates.Add(new WebViewCandidate(window, processId, parents.ParentOf(processId), parents.NameOf(processId), Native.IsWindowVisible(window), bounds));
            }
        }

        // minimized is always false here, since a minimized host returned above.
        return PickWebView(candidates, hostProcess, hostRect, minimized);
    }

    private static bool ClientOnScreen(nint window, out Rect area)
    {
        area = default;
        if (!Native.GetClientRect(window, out var client))
        {
            return false;
        }

        var origin = default(Native.ScreenPoint);
        if (!Native.ClientToScreen(window, ref origin))
        {
            return false;
        }

        // GetClientRect always reports a zero origin, so Right and Bottom are the client width and
        // height added to the screen origin.
        area = new Rect { Left = origin.X, Top = origin.Y, Right = origin.X + client.Right, Bottom = origin.Y + client.Bottom };
        return true;
    }

    /// <summary>
    /// The visible WebView2 window started by the host's process that covers at least
    /// <see cref="WebViewCover"/> of the host, the largest overlap winning; zero if none.
    /// </summary>
    internal static nint PickWebView(IEnumerable<WebViewCandidate> candidates, uint hostProcess, Rect hostRect, bool hostMinimized)
    {
        // Sides are clamped at zero and multiplied in long so an inverted rectangle gives zero
        // area and a large one cannot overflow int.
        var hostArea = (long)Math.Max(0, hostRect.Right - hostRect.Left) * Math.Max(0, hostRect.Bottom - hostRect.Top);
        if (hostMinimized || hostArea <= 0)
        {
            return 0;
        }

        nint best = 0;
        long bestOverlap = 0;
        foreach (var candidate in candidates)
        {
            // A candidate must be a separate, visible msedgewebview2.exe process whose parent is
            // the host's process.
            if (!candidate.Visible
                || candidate.ProcessId == 0
                || candidate.ProcessId == hostProcess
                || candidate.ParentProcessId != hostProcess
                || !string.Equals(candidate.ProcessName, WebViewProcess, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var overlap = Overlap(hostRect, candidate.Bounds);
            // Example: a 1000 × 800 host has area 800000, so a candidate needs at least 640000 of
            // overlap; ties keep the earlier candidate in Z order.
            if (overlap >= hostArea * WebViewCover && overlap > bestOverlap)
            {
                best = candidate.Window;
                bestOverlap = overlap;
            }
        }

        return best;
    }

    /// <summary>The area two rectangles share.</summary>
    internal static long Overlap(Rect a, Rect b)
    {
        long width = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
        long height = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
        // Rectangles that only touch or do not meet share nothing.
        return width <= 0 || height <= 0 ? 0 : width * height;
    }

    /// <summary>The largest visible Scintilla child of a window, or zero.</summary>
    internal static nint FindScintilla(nint top)
    {
        nint best = 0;
        long bestArea = 0;
        foreach (var child in Children(top))
        {
            if (ClassOf(child) != "Scintilla" || !Native.IsWindowVisible(child))
            {
                continue;
            }

            var area = Area(child);
            // Strictly larger wins, so equal areas keep the first child found.
            if (area > bestArea)
            {
                best = child;
                bestArea = area;
            }
        }

        return best;
    }

    /// <summary>
    /// The one visible, enabled, writable multi-line edit child of a window; zero when there is
    /// none or more than one.
    /// </summary>
    internal static nint FindEdit(nint top)
    {
        nint found = 0;
        foreach (var child in Children(top))
        {
            if (!IsEditClass(ClassOf(child)) || !Native.IsWindowVisible(child) || !Native.IsWindowEnabled(child))
            {
                continue;
            }

            var style = Native.GetWindowLongPtrW(child, Native.GwlStyle);
            if ((style & EsMultiline) != 0 && (style & EsReadOnly) == 0 && (style & EsPassword) == 0)
            {
                // A second qualifying edit makes the target ambiguous, so none is returned.
                if (found != 0)
                {
                    return 0;
                }

                found = child;
            }
        }

        return found;
    }

    /// <summary>Whether a class is a Win32, rich or Windows Forms edit control.</summary>
    internal static bool IsEditClass(string windowClass) =>
        windowClass.Equals("Edit", StringComparison.OrdinalIgnoreCase)
        || windowClass.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase)
        || windowClass.StartsWith("WindowsForms10.Edit", StringComparison.OrdinalIgnoreCase)
        || windowClass.StartsWith("WindowsForms10.RichEdit", StringComparison.OrdinalIgnoreCase);

    /// <summary>The first visible child of a class, or zero.</summary>
    internal static nint FindChild(nint top, string windowClass)
    {
        foreach (var child in Children(top))
        {
            if (ClassOf(child) == windowClass && Native.IsWindowVisible(child))
            {
                return child;
            }
        }

        return 0;
    }

    private static bool IsTaskWindow(nint window)
    {
        if (!Native.IsWindowVisible(window))
        {
            return false;
        }

        var exStyle = Native.GetWindowLongPtrW(window, Native.GwlExStyle);
        // An app-window style always lists the window; otherwise tool, no-activate or owned
        // windows are left out, as on the taskbar.
        if ((exStyle & WsExAppWindow) == 0
            && ((exStyle & (WsExToolWindow | WsExNoActivate)) != 0 || Native.GetWindow(window, Native.GwOwner) != 0))
        {
            return false;
        }

        // Cloaked windows are visible by style but not drawn, such as those on other virtual
        // desktops; a failed query keeps the window.
        if (Native.DwmGetWindowAttribute(window, DwmwaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0)
        {
            return false;
        }

        // Untitled windows are never listed.
        return OverlayTargetResolver.RawTitle(window).Length > 0;
    }

    /// <summary>A window's class name, or "" when it cannot be read.</summary>
    internal static string ClassOf(nint window)
    {
        // Class names longer than the 256-character buffer come back truncated.
        Span<char> buffer = stackalloc char[256];
        var length = Native.GetClassNameW(window, ref MemoryMarshal.GetReference(buffer), buffer.Length);
        return length <= 0 ? string.Empty : buffer[..length].ToString();
    }

    private static long Area(nint window)
    {
        if (!Native.GetWindowRect(window, out var rect))
        {
            return 0;
        }

        // Widened to long before multiplying so large windows cannot overflow.
        return (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top);
    }

    /// <summary>Every top-level window, in Z order.</summary>
    internal static List<nint> TopWindows()
    {
        var windows = new List<nint>();
        Native.EnumWindows((window, _) =>
        {
            windows.Add(window);
            return true;
        }, 0);
        return windows;
    }

    /// <summary>A window's descendants, at most 4000 of them.</summary>
    internal static List<nint> Children(nint parent)
    {
        var windows = new List<nint>();
        Native.EnumChildWindows(parent, (window, _) =>
        {
            windows.Add(window);
            // Returning false stops enumeration at 4000 descendants, bounding the walk on very
            // deep trees.
            return windows.Count < 4000;
        }, 0);
        return windows;
    }

    /// <summary>A process's creation time, or 0 when it cannot be read.</summary>
    internal static long ProcessStart(uint processId)
    {
        var process = Native.OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0)
        {
            return 0;
        }

        try
        {
            // A failed query reports 0, the same value List treats as unreadable.
            return Native.GetProcessTimes(process, out var created, out _, out _, out _) ? created : 0;
        }
        finally
        {
            // The handle is closed even when the query fails.
            Native.CloseHandle(process);
        }
    }

    /// <summary>A top-level browser window that may belong to a WebView2 host.</summary>
    internal readonly record struct WebViewCandidate(nint Window, uint ProcessId, uint ParentProcessId, string ProcessName, bool Visible, Rect Bounds);

    /// <summary>A snapshot of every process's parent and executable name.</summary>
    internal sealed class ProcessParents
    {
        private readonly Dictionary<uint, (uint Parent, string Name)> _parents;

        private ProcessParents(Dictionary<uint, (uint Parent, string Name)> parents)
        {
            _parents = parents;
        }

        internal uint ParentOf(uint processId) => _parents.TryGetValue(processId, out var entry) ? entry.Parent : 0;

        internal string NameOf(uint processId) => _parents.TryGetValue(processId, out var entry) ? entry.Name : string.Empty;

        internal static ProcessParents ForTests(Dictionary<uint, (uint Parent, string Name)> parents) => new(parents);

        internal static ProcessParents Read()
        {
            const uint SnapProcess = 2;
            var parents = new Dictionary<uint, (uint Parent, string Name)>();
            var snapshot = Native.CreateToolhelp32Snapshot(SnapProcess, 0);
            // Both 0 and -1 are treated as failure; the empty map then answers parent 0 and name
            // "", which no candidate can match.
            if (snapshot == 0 || snapshot == -1)
            {
                return new ProcessParents(parents);
            }

            try
            {
                // Size must be set before the first call, as the Toolhelp API requires.
                var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
                var more = Native.Process32FirstW(snapshot, ref entry);
                while (more)
                {
                    // Process ids seen more than once keep their last entry.
                    parents[entry.ProcessId] = (entry.ParentProcessId, entry.ExeFile ?? string.Empty);
                    more = Native.Process32NextW(snapshot, ref entry);
                }
            }
            finally
            {
                Native.CloseHandle(snapshot);
            }

            return new ProcessParents(parents);
        }
    }

    internal static class Native
    {
        internal const int GwlStyle = -16;
        internal const int GwlExStyle = -20;
        internal const uint GwOwner = 4;
        internal const uint GwHwndPrev = 3;

        [DllImport("user32.dll", EntryPoint = "EnumWindows", ExactSpelling = true)]
        internal static extern bool EnumWindows(EnumProc callback, nint parameter);

        [DllImport("user32.dll", EntryPoint = "EnumChildWindows", ExactSpelling = true)]
        internal static extern bool EnumChildWindows(nint parent, EnumProc callback, nint parameter);

        [DllImport("user32.dll", EntryPoint = "IsWindow", ExactSpelling = true)]
        internal static extern bool IsWindow(nint window);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible", ExactSpelling = true)]
        internal static extern bool IsWindowVisible(nint window);

        [DllImport("user32.dll", EntryPoint = "IsWindowEnabled", ExactSpelling = true)]
        internal static extern bool IsWindowEnabled(nint window);

        [DllImport("user32.dll", EntryPoint = "IsIconic", ExactSpelling = true)]
        internal static extern bool IsIconic(nint window);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow", ExactSpelling = true)]
        internal static extern nint GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindow", ExactSpelling = true)]
        internal static extern nint GetWindow(nint window, uint command);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
        internal static extern long GetWindowLongPtrW(nint window, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect", ExactSpelling = true)]
        internal static extern bool GetWindowRect(nint window, out Rect rect);

        [DllImport("user32.dll", EntryPoint = "GetClientRect", ExactSpelling = true)]
        internal static extern bool GetClientRect(nint window, out Rect rect);

        [DllImport("user32.dll", EntryPoint = "ClientToScreen", ExactSpelling = true)]
        internal static extern bool ClientToScreen(nint window, ref ScreenPoint point);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", ExactSpelling = true)]
        internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int GetClassNameW(nint window, ref char name, int maxCount);

        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute", ExactSpelling = true)]
        internal static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", ExactSpelling = true, SetLastError = true)]
        internal static extern nint OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll", EntryPoint = "GetProcessTimes", ExactSpelling = true)]
        internal static extern bool GetProcessTimes(nint process, out long created, out long exited, out long kernel, out long user);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", ExactSpelling = true)]
        internal static extern bool CloseHandle(nint handle);

        [DllImport("kernel32.dll", EntryPoint = "CreateToolhelp32Snapshot", ExactSpelling = true, SetLastError = true)]
        internal static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);

        [DllImport("kernel32.dll", EntryPoint = "Process32NextW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);

        internal delegate bool EnumProc(nint window, nint parameter);

        internal struct ScreenPoint
        {
            public int X;
            public int Y;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ProcessEntry
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;

        /// <summary>
        /// Fixed at 260 characters to match the native entry's inline name buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string? ExeFile;
    }

    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
