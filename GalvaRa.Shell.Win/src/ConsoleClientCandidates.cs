/*
 * Builds the candidate list for ConsoleClientResolver. It keeps processes in the console owner's
 * session that started within 10 seconds of the console, orders them by closeness in start time,
 * and returns at most 24.
 */
using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

internal static class ConsoleClientCandidates
{
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern bool K32EnumProcesses([Out] uint[] ids, int size, out int needed);

    internal static IEnumerable<uint> Near(ConsoleIdentity console, Func<bool> withinBudget)
    {
        // Without the owner's session nothing can be compared, so no candidates are returned.
        if (!ProcessIdToSessionId(console.Owner, out var session))
        {
            return [];
        }
        var ids = new uint[4096];
        // Size and needed are in bytes, which is why needed is divided by sizeof(uint) to get the
        // count of filled slots.
        if (!K32EnumProcesses(ids, ids.Length * sizeof(uint), out var needed))
        {
            return [];
        }
        var near = new List<(uint Pid, long Distance)>();
        foreach (var pid in ids.Take(needed / sizeof(uint)))
        {
            // A spent budget keeps the processes gathered so far.
            if (!withinBudget())
            {
                break;
            }
            if (pid == 0 || pid == console.Owner || (int)pid == Environment.ProcessId ||
                !ProcessIdToSessionId(pid, out var processSession) || processSession != session)
            {
                continue;
            }
            var start = BackgroundWindows.ProcessStart(pid);
            // A start time of zero is treated as unknown, and the process is skipped.
            if (start == 0)
            {
                continue;
            }
            // Both values are ticks; a process started 3 s apart gives 30,000,000, which is within
            // the 100,000,000-tick limit.
            var distance = Math.Abs(start - console.Started);
            if (distance <= TimeSpan.FromSeconds(10).Ticks)
            {
                near.Add((pid, distance));
            }
        }
        return near.OrderBy(static item => item.Distance).Take(24)
            .Select(static item => item.Pid).ToArray();
    }
}
