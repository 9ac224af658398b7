using System;
using System.Collections.Generic;
using System.Diagnostics;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

// Windows target helpers for Paste Learning: classify the paste target and
// detect a terminal-like UIA element.
internal static class LearningTargetClassifier
{
    private static readonly HashSet<string> TerminalProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Wave", "waveterm", "mintty", "putty", "kitty",
        "wezterm", "wezterm-gui", "alacritty", "Tabby", "Hyper",
        "WindowsTerminal", "OpenConsole", "conhost"
    };

    // Detects a terminal-like UIA element (xterm.js helper textarea) so the
    // status reason can say the paste could not be tracked.
    internal static bool IsTerminalElement(string? className) =>
        className is not null && className.Contains("xterm-helper-textarea", StringComparison.OrdinalIgnoreCase);

    // Pure decision table, testable with window class + process name only.
    internal static LearningTargetClass Classify(string windowClass, string processName)
    {
        // Empty class or process name means nothing reliable can be classified.
        if (string.IsNullOrWhiteSpace(windowClass) || string.IsNullOrWhiteSpace(processName))
        {
            // The foreground process exited between snapshot and read.
            return LearningTargetClass.other;
        }

        // Console-style engines are classified as "console", not edit.
        var engine = BackgroundWindows.EngineOfClass(windowClass);
        // Engine check comes before the process list, so a console window class wins whatever
        // process hosts it.
        if (engine is TargetEngine.ConsoleCharacterPost or TargetEngine.ConsoleWriteConsole
            || engine == TargetEngine.CharWindow)
        {
            return LearningTargetClass.console;
        }

        // WezTerm's main window class is checked directly, independent of
        // the process name it runs under.
        if (windowClass is "org.wezfurlong.wezterm" || TerminalProcesses.Contains(processName))
        {
            return LearningTargetClass.console;
        }

        // Browsers are tested before the Chrome_WidgetWin_1 class, since Chromium browsers share
        // that class with Electron apps.
        if (DictationStatisticsApp.IsBrowserProcess(processName))

        {
            return LearningTargetClass.browser;
        }

        // Reached only for non-browser processes, so this class here means an Electron app.
        if (windowClass is "Chrome_WidgetWin_1")

        {
            return LearningTargetClass.electron;
        }

        return LearningTargetClass.other;
    }

    // Reads the live foreground window class + process name, re-validating
    // the process so a recycled PID cannot be classified.
    internal static LearningTargetClass Read(ForegroundTarget target)
    {
        try
        {
            if (target.IsEmpty || target.ProcessId == 0)
            {
                return LearningTargetClass.other;
            }

            // The window's current owner must still be the snapshot PID; a mismatch means the
            // window or PID changed, so it is treated as other.
            BackgroundWindows.Native.GetWindowThreadProcessId(target.WindowHandle, out var pid);
            if (pid != target.ProcessId)
            {
                return LearningTargetClass.other;
            }

            var windowClass = BackgroundWindows.ClassOf(target.WindowHandle);
            // checked throws if the PID does not fit in int; the catch below turns that into
            // other.
            using var process = Process.GetProcessById(checked((int)pid));
            return Classify(windowClass, process.ProcessName);
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            // Any non-critical failure, such as the process exiting mid-read, degrades to other.
            return LearningTargetClass.other;
        }
    }
}
