using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GalvaRa.Shell.Win;

/// <summary>Reads whether a process runs with an elevated token.</summary>
internal sealed class ProcessElevationProbe : IProcessElevationProbe
{
    private const uint QueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenElevation = 20;

    public bool TryGetElevation(uint processId, out bool elevated) => TryGetElevationCore(processId, out elevated);

    internal static bool IsCurrentProcessElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
            || TryGetElevationCore((uint)Environment.ProcessId, out var elevated) && elevated;
    }

    /// <summary>False when the process or its token cannot be opened (for example a protected process).</summary>
    internal static bool TryGetElevationCore(uint processId, out bool elevated)
    {
        elevated = false;
        var process = OpenProcess(QueryLimitedInformation, false, processId);
        if (process == 0) return false;
        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token)) return false;
            try
            {
                if (!GetTokenInformation(token, TokenElevation, out var value, sizeof(int), out _)) return false;
                elevated = value != 0;
                return true;
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int informationClass, out int information, int length,
        out int returned);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}

internal enum ElevatedLaunchOutcome
{
    Started,
    Declined,
    Failed,
}

/// <summary>Starts this program again with administrator rights (the UAC prompt decides).</summary>
internal static class ElevatedLaunch
{
    private const int Canceled = 1223;
    private static Process? _last;

    internal static ElevatedLaunchOutcome TryRelaunch(IReadOnlyList<string> arguments)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return ElevatedLaunchOutcome.Failed;
        var start = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        try
        {
            _last = Process.Start(start);
            return ElevatedLaunchOutcome.Started;
        }
        catch (Win32Exception error) when (error.NativeErrorCode == Canceled)
        {
            return ElevatedLaunchOutcome.Declined;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return ElevatedLaunchOutcome.Failed;
        }
    }

    /// <summary>The copy started last, while it is still running.</summary>
    internal static Process? Running => _last is { } process && !HasExited(process) ? process : null;

    private static bool HasExited(Process process)
    {
        try { return process.HasExited; }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException) { return true; }
    }
}

/// <summary>How the exit handoff to the elevated copy can be awaited, for the exit log.</summary>
internal static class HandoffAwaitability
{
    /// <summary>"process" while the started copy can be watched directly, otherwise "arrival" (its own signal).</summary>
    internal static string Label => ElevatedLaunch.Running is null ? "arrival" : "process";
}

/// <summary>Raised when a dictation could not be written because its target runs elevated.</summary>
internal sealed class ElevatedTargetOffer
{
    internal event Action? Needed;

    /// <summary>Fed with each auto-paste report; offers elevation when an elevated target refused the text.</summary>
    internal void Observe(AutoPasteReport report)
    {
        if (report.TargetElevated && !report.Dispatched) Needed?.Invoke();
    }
}
