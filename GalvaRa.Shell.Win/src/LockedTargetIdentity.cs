/*
 * Captures a picked window's identity as process name, window class and engine role, and later
 * finds the one visible top-level window that matches it again. Read checks the window with
 * BackgroundWindows.StillSame, then reads the process name and window class. Resolve walks the
 * top-level windows, drops the ones that cannot match, builds a candidate for each survivor and
 * reads its identity. Unique then accepts the result only if all matches are the same window.
 * Failures that AudioEndpointExceptionPolicy does not class as critical produce null instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Record equality compares strings case-sensitively, so callers compare identities with Matches,
/// where the process name ignores case.
/// </summary>
sealed record LockedTargetIdentity(string ProcessName, string WindowClass, TargetEngine Role)
{
    internal static LockedTargetIdentity? Read(PickedWindow window)
    {
        try
        {
            // If StillSame reports false, the process is never opened and null is returned.
            if (!BackgroundWindows.StillSame(window))
            {
                return null;
            }
            // The checked cast throws for IDs above int.MaxValue, and the catch below turns that
            // into null.
            using var process = Process.GetProcessById(checked((int)window.ProcessId));
            var processName = process.ProcessName;
            var windowClass = BackgroundWindows.ClassOf(window.Window);
            // An identity is only built when both the name and the class are non-empty.
            return processName.Length is 0 || windowClass.Length is 0
                ? null
                : new LockedTargetIdentity(processName, windowClass, window.Engine);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return null;
        }
    }

    internal bool Matches(LockedTargetIdentity other) =>
        string.Equals(ProcessName, other.ProcessName, StringComparison.OrdinalIgnoreCase)
        && string.Equals(WindowClass, other.WindowClass, StringComparison.Ordinal)
        && Role == other.Role;

    /// <summary>
    /// Returns the match only when every matching candidate is the same window by SameWindow. For
    /// example, with matches A and C that are different windows, it returns null on reaching C. No
    /// match at all also gives null.
    /// </summary>
    internal static PickedWindow? Unique(
        LockedTargetIdentity identity,
        IEnumerable<(PickedWindow Window, LockedTargetIdentity Identity)> candidates)
    {
        PickedWindow? selected = null;
        foreach (var candidate in candidates)
        {
            if (!identity.Matches(candidate.Identity))
            {
                continue;
            }
            if (selected is not null && !TargetPickState.SameWindow(selected, candidate.Window))
            {
                return null;
            }
            selected = candidate.Window;
        }
        return selected;
    }

    internal static PickedWindow? Resolve(LockedTargetIdentity identity)
    {
        var candidates = new List<(PickedWindow Window, LockedTargetIdentity Identity)>();
        BackgroundWindows.ProcessParents? processParents = null;
        try
        {
            // Invisible windows, PID 0, this app's own process and class mismatches are skipped
            // before the process is opened.
            foreach (var value in BackgroundWindows.TopWindows())
            {
                if (!BackgroundWindows.Native.IsWindowVisible(value))
                {
                    continue;
                }
                BackgroundWindows.Native.GetWindowThreadProcessId(value, out var pid);
                if (pid is 0 || pid == (uint)Environment.ProcessId
                    || !string.Equals(BackgroundWindows.ClassOf(value), identity.WindowClass, StringComparison.Ordinal))
                {
                    continue;
                }
                // A start value of 0 is treated as unreadable, so the window is skipped.
                var start = BackgroundWindows.ProcessStart(pid);
                if (start == 0)
                {
                    continue;
                }
                // processParents is passed by ref so its lookup state carries over from one window
                // to the next.
                var engine = BackgroundWindows.ResolveEngine(value, pid, ref processParents);
                var candidate = new PickedWindow(value, pid, start, engine, new OverlayTarget("Hedef pencere"));
                // Read checks the window again and may return null, which drops the candidate.
                var candidateIdentity = Read(candidate);
                if (candidateIdentity is not null)
                {
                    candidates.Add((candidate, candidateIdentity));
                }
            }
            var selected = Unique(identity, candidates);
            // StillSame is checked again because the chosen window may have changed since it was
            // enumerated.
            return selected is not null && BackgroundWindows.StillSame(selected) ? selected : null;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return null;
        }
    }
}
