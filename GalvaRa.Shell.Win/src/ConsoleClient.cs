/*
 * Finds the process whose console window is the given one, starting from the console's window,
 * owner pid and start time. Resolve tries the owner first, then the pid cached for this identity,
 * then up to 24 pids from the candidates callback. A pid counts as a match when probe returns
 * console.Window, and a match found among the candidates is cached. When withinBudget returns
 * false the search stops and returns what it has.
 */
namespace GalvaRa.Shell.Win;

/// <summary>
/// Started is part of the cache key, so a reused window handle or owner pid with a different start
/// time misses the cache.
/// </summary>
internal readonly record struct ConsoleIdentity(nint Window, uint Owner, long Started);
internal sealed record ConsoleClientResolution(uint Shell, string Via, int Candidates);

internal sealed class ConsoleClientResolver
{
    private readonly Dictionary<ConsoleIdentity, uint> _cache = [];

    internal ConsoleClientResolution Resolve(
        ConsoleIdentity console,
        Func<uint, nint> probe,
        Func<IEnumerable<uint>> candidates,
        Func<bool>? withinBudget = null)
    {
        // A null budget never cancels.
        static bool Canceled(Func<bool>? budget) => budget?.Invoke() == false;
        // Any zero field makes the identity unusable for probing or caching.
        if (console.Window == 0 || console.Owner == 0 || console.Started == 0)
        {
            return new(Shell: 0, Via: "none", Candidates: 0);
        }
        if (Canceled(withinBudget))
        {
            return new(Shell: 0, Via: "none", Candidates: 0);
        }
        if (probe(console.Owner) == console.Window)
        {
            return new(Shell: console.Owner, Via: "window", Candidates: 0);
        }
        // A cached pid is probed again before use; if it no longer owns the window, the entry is
        // dropped and the search continues.
        if (_cache.TryGetValue(console, out var cached))
        {
            if (!Canceled(withinBudget) && probe(cached) == console.Window)
            {
                return new(Shell: cached, Via: "client_cache", Candidates: 0);
            }
            _cache.Remove(console);
        }
        var evidence = 0;
        foreach (var pid in candidates())
        {
            if (Canceled(withinBudget))
            {
                break;
            }
            // Evidence counts only pids actually probed, so zero and owner pids do not use up the
            // 24.
            if (evidence >= 24)
            {
                break;
            }
            if (pid == 0 || pid == console.Owner)
            {
                continue;
            }
            evidence++;
            if (probe(pid) == console.Window)
            {
                // The whole cache is cleared at 64 entries instead of evicting single entries.
                if (_cache.Count >= 64)
                {
                    _cache.Clear();
                }
                _cache[console] = pid;
                return new(Shell: pid, Via: "client_probe", Candidates: evidence);
            }
        }
        return new(Shell: 0, Via: "none", Candidates: evidence);
    }
}
